/*
 * Decides whether a dictionary's physical database tables and views still match its saved
 * description, and rebuilds them when they do not. DicTableSet2Opn finds the dictionary's entry in
 * the General model, opens the shared loader connection if needed, asks NeedTablesSet whether
 * setup is required, runs DicTableSet2 and records the outcome in IsTablesConfigured. The check
 * and the rebuild both start from a schema rebuilt by BuildDicTableSet2SchemaFromSavedDescription,
 * and both compare it with an old description. DicTableSetDescriptionCore remembers that old
 * description per dictionary code before it builds a new one, and DicTableSet2 clears it only
 * after every schema step succeeds. Results travel as integer codes plus a message: 7015 for
 * missing inputs, 7017 when no tables can be found and 1002 when the connection is closed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;

namespace ElveBex.DraroTro
{
    internal partial class MShLoader
    {
        // Сохранение значений таблиц справочника
        public int SaveDataTableValues(MShDicValue DataTableDV, out string ErrMessage)
        {
            // Always returns 0. Its only effect is clearing attribute slot 10 of the given value,
            // and a null value is accepted and left alone.
            int RetCode = 0;
            ErrMessage = null;

            // Сбрасываем информацию о загруженных данных на листе (если было задано)
            if (DataTableDV != null)
                DataTableDV.AttrVals[10] = null;

            return RetCode;
        }

        public int DicValueSave(MShDictionary Dic, bool IsDBGenKeyCode, bool IsKeepCode, DateTime DtSave, string Lang, out string ErrMessage)
        {
            // Passes null for the sixth argument and true for the last argument of DicValueSave2
            // and returns its code and message unchanged.
            return DicValueSave2(Dic, IsDBGenKeyCode, IsKeepCode, DtSave, Lang, null, out ErrMessage, true);
        }

        #region Автоматическая настройка табличных объектов показателя СУПРАВОЧНИК

        // Флаг использования генерации физических таблиц справочника.
        // Назначение: отдельная точка включения нового механизма DicTableSet2.
        public bool IsDicTableGeneratorEnabled()
        {
            try
            {
                // The setting is read by name. A missing setting, or a value that
                // Convert.ToBoolean cannot parse (for example "yes"), throws, and the catch turns
                // that into false.
                object EnabledVal = Properties.Settings.Default["DicTableGenerator"];

                // Null and DBNull both mean disabled. A stored string "True" or a boolean true
                // enables the generator.
                return EnabledVal != null && EnabledVal != DBNull.Value && Convert.ToBoolean(EnabledVal);
            }
            catch
            {
                return false;
            }
        }

        public int DicTableSet2Opn(MShFullModel FModel, MShDictionary Dic, out string ErrMessage)
        {
            int RetCode = 0;
            ErrMessage = null;

            // A null dictionary fails with 7015 before the model is read or any connection is
            // touched.
            if (Dic == null)
            {
                RetCode = 7015;
                ErrMessage = "Не задан справочник для создания таблиц";
                return RetCode;
            }

            MShDicValue DicDV = null;
            // Looks for the General entry whose ValCode equals Dic.ObjCode using a case-sensitive
            // comparison. Any exception here, for example from a null FModel, is swallowed and
            // leaves DicDV null, and a null DicDV forces the setup to run rather than be skipped.
            try
            {
                if (FModel.Model != null && FModel.Model.General != null && FModel.Model.General.Values != null)
                    DicDV = FModel.Model.General.Values.Find(g => g != null && g.ValCode != null && g.ValCode.Equals(Dic.ObjCode));
            }
            catch
            {
            }

            // When the shared loader is closed, it is opened only for this call and closed again
            // afterwards. Otherwise the already open connection is used and left open.
            if (!Globals.ThisAddIn.Loader.IsOpen)
            {
                using (Globals.ThisAddIn.Loader.OpenDB(out RetCode, out ErrMessage))
                {
                    try
                    {
                        // Setup runs only when the open succeeded and either no General entry was
                        // found or NeedTablesSet reports a difference. If OpenDB fails, its own
                        // RetCode and ErrMessage are what this method returns.
                        if (RetCode == 0 && (DicDV == null || NeedTablesSet(FModel, DicDV)))
                            RetCode = DicTableSet2(FModel, Dic, true, out ErrMessage);
                    }
                    catch (Exception e)
                    {
                        RetCode = 7015;
                        ErrMessage = "Ошибка настройки физических таблиц справочника: " + e.Message;
                    }
                    // ErrMessage is passed by ref, so closing the connection may change the
                    // message produced by the setup.
                    Globals.ThisAddIn.Loader.CloseDB(ref ErrMessage);
                }
                GC.Collect();
                GC.Collect();
            }
            else
            {
                try
                {
                    if (DicDV == null || NeedTablesSet(FModel, DicDV))
                        RetCode = DicTableSet2(FModel, Dic, true, out ErrMessage);
                }
                catch (Exception e)
                {
                    RetCode = 7015;
                    ErrMessage = "Ошибка настройки физических таблиц справочника: " + e.Message;
                }
            }

            // The flag becomes true whenever RetCode stays 0, and that includes the case where
            // NeedTablesSet found nothing to change. Any error code, such as 7015, sets it to
            // false.
            if (DicDV != null)
                DicDV.IsTablesConfigured = RetCode == 0;

            return RetCode;
        }

        // Определить, нужно выполнять настройку табличных объектов (таблиц и представлений)
        // Если есть отличия от табличных объектов, созданных по описанию, то НАДО. Иначе - НЕ НАДО.
        public bool NeedTablesSet(MShFullModel FModel, MShDicValue DicDV)
        {
            // A missing entry or a blank code means there is nothing to configure, so the answer
            // is "not needed".
            if (DicDV == null || string.IsNullOrWhiteSpace(DicDV.ValCode))
                return false;

            bool NeedSet = true;
            // Remembers whether the connection was already open, so that the finally block closes
            // only a connection this call opened itself.
            bool WasOpen = IsOpen;
            int LocalRetCode = 0;
            string LocalErrMessage = null;

            try
            {
                if (!WasOpen)
                {
                    // If the connection cannot be opened, the answer is "needed". The finally
                    // block still runs on this early return.
                    OpenDB(out LocalRetCode, out LocalErrMessage);
                    if (LocalRetCode != 0)
                        return true;
                }

                NeedSet = NeedTablesSetCore(FModel, DicDV);
            }
            catch
            {
                // Any exception during the comparison is treated as a difference, so an unreadable
                // state never blocks a rebuild.
                NeedSet = true;
            }
            finally
            {
                if (!WasOpen && IsOpen)
                    CloseDB(ref LocalErrMessage);
            }

            return NeedSet;
        }

        private bool NeedTablesSetCore(MShFullModel FModel, MShDicValue DicDV)
        {
            // Without a live connection the actual objects cannot be inspected, so setup is
            // reported as needed.
            if (!IsOpen || LoaderDbConnection == null)
                return true;

            if (FModel == null || FModel.Model == null || FModel.Model.General == null || FModel.Model.Dictionaries == null)
                return true;

            // A General entry with no matching dictionary in the model means there is nothing to
            // build, so the answer is false. This differs from the other missing-data cases, which
            // answer true.
            if (!FModel.Model.Dictionaries.TryGetValue(DicDV.ValCode, out MShDictionary Dic) || Dic == null)
                return false;

            // If the saved description cannot produce at least one table, the state is treated as
            // needing setup.
            if (BuildDicTableSet2SchemaFromSavedDescription(FModel, Dic, DicDV, out DicTableSet2Schema Schema, out string ErrMessage) != 0
                || Schema == null || Schema.Tables == null || Schema.Tables.Count == 0)
            {
                return true;
            }

            // Prefers the old description remembered by DicTableSetDescriptionCore. Without one,
            // the current saved description serves as the old one, so obsolete-object checks find
            // only objects outside that description.
            if (!TryGetDicTableSet2OldDescription(Dic.ObjCode, out List<MShDicTableName> OldTables, out List<DicTableSet2Field> OldFields))
            {
                OldTables = GetDicTableSet2OldTables(Dic, DicDV);
                OldFields = CollectDicTableSet2ManagedFields(FModel, Dic, DicDV, OldTables);
            }

            return NeedTablesSetBySchema(Dic, DicDV, Schema, OldTables, OldFields);
        }

        private bool NeedTablesSetBySchema(MShDictionary Dic, MShDicValue DicDV,
                                           DicTableSet2Schema Schema,
                                           List<MShDicTableName> OldTables,
                                           List<DicTableSet2Field> OldFields)
        {
            // Every schema table must exist as a TABLE and contain every expected field. The first
            // missing table or column ends the check with true.
            foreach (MShDicTableName DicTable in Schema.Tables)
            {
                if (DicTable == null || string.IsNullOrWhiteSpace(DicTable.TableName))
                    return true;

                int RetCode = IsObjExists("TABLE", DicTable.TableName, out bool Exists, out string ErrMessage);
                if (RetCode != 0 || !Exists)
                    return true;

                List<string> ActualColumns = GetTableCOlumns(DicTable.TableName);
                if (ActualColumns == null)
                    return true;

                // Collects this table's expected fields, matching table names case-insensitively
                // and keeping only the first field of each name. Two entries named "Code" and
                // "CODE" are therefore checked once.
                var ExpectedFields = Schema.Fields
                    .Where(f => f != null && !string.IsNullOrWhiteSpace(f.TableName)
                        && !string.IsNullOrWhiteSpace(f.FieldName)
                        && f.TableName.Equals(DicTable.TableName, StringComparison.OrdinalIgnoreCase))
                    .GroupBy(f => f.FieldName, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First())
                    .ToList();

                foreach (DicTableSet2Field Field in ExpectedFields)
                {
                    bool FieldExists = ActualColumns.Any(c => c != null && c.Equals(Field.FieldName, StringComparison.OrdinalIgnoreCase));
                    if (!FieldExists)
                        return true;
                }
            }

            // New objects are checked first. Objects left over from the old description are
            // checked only when all new tables and columns are present.
            if (NeedTablesSetObsoleteObjectsExists(Schema, OldTables, OldFields))
                return true;

            // Attribute slot 2 defaults to 0. Views are not checked when it is 6, which matches
            // DicTableSet2, where CreateOrReplaceViews is skipped for the same value.
            int KeyType = GetIntAttrVal(DicDV, 2, 0);
            if (KeyType != 6 && NeedTablesSetViews(Dic, Schema))
                return true;

            return false;
        }

        // Есть ли в БД объекты, которые относились к старому описанию справочника,
        // но не входят в новое описание. Такие объекты не должны оставаться в схеме.
        // Назначение: изменения набора показателей и состава таблиц должны синхронизировать не только
        // новые таблицы/колонки, но и устаревшие таблицы/колонки/представления.
        // Вход: новая схема таблиц, старые таблицы из сохраненного описания и старые управляемые поля.
        // Выход: true - есть хотя бы один устаревший объект, который нужно будет обработать.
        private bool NeedTablesSetObsoleteObjectsExists(DicTableSet2Schema Schema,
                                                        List<MShDicTableName> OldTables,
                                                        List<DicTableSet2Field> OldFields)
        {
            // With no schema tables there is nothing to compare against, so the result is true.
            if (Schema == null || Schema.Tables == null)
                return true;

            if (OldTables != null)
            {
                foreach (MShDicTableName OldTable in OldTables)
                {
                    if (OldTable == null || string.IsNullOrWhiteSpace(OldTable.TableName))
                        continue;

                    // An old table is obsolete when no new table has the same name, compared
                    // case-insensitively. If that table, or its "<table>Hist" view, still exists,
                    // the result is true. An error from IsObjExists also gives true.
                    bool ExistsInNewSchema = Schema.Tables.Any(t => t != null
                        && !string.IsNullOrWhiteSpace(t.TableName)
                        && t.TableName.Equals(OldTable.TableName, StringComparison.OrdinalIgnoreCase));

                    if (ExistsInNewSchema)
                        continue;

                    if (IsObjExists("TABLE", OldTable.TableName, out bool OldTableExists, out string ErrMessage) != 0 || OldTableExists)
                        return true;

                    // For example, if old table "Prod2" is gone from the schema but a "Prod2Hist"
                    // view is still in the database, this check returns true.
                    string OldHistName = OldTable.TableName + "Hist";
                    if (IsObjExists("VIEW", OldHistName, out bool OldHistExists, out ErrMessage) != 0 || OldHistExists)
                        return true;
                }

                // The old load view is named after the first old table plus "Ld" and is checked
                // only when that name differs from the new LdViewName. For example, old base
                // "DicA" gives "DicALd"; if the new name is "DicBLd" and "DicALd" still exists,
                // the result is true.
                if (OldTables.Count > 0 && OldTables[0] != null && !string.IsNullOrWhiteSpace(OldTables[0].TableName))
                {
                    string OldLdViewName = OldTables[0].TableName + "Ld";
                    if (!string.IsNullOrWhiteSpace(OldLdViewName) && !string.IsNullOrWhiteSpace(Schema.LdViewName)
                        && !OldLdViewName.Equals(Schema.LdViewName, StringComparison.OrdinalIgnoreCase))
                    {
                        if (IsObjExists("VIEW", OldLdViewName, out bool OldLdViewExists, out string ErrMessage) != 0 || OldLdViewExists)
                            return true;
                    }
                }
            }

            // An old field is obsolete when no new field has the same table and field name. If its
            // table no longer exists the field is skipped, because the dropped table already
            // covers it. If the column is still present, the result is true.
            if (OldFields != null)
            {
                foreach (DicTableSet2Field OldField in OldFields)
                {
                    if (OldField == null || string.IsNullOrWhiteSpace(OldField.TableName) || string.IsNullOrWhiteSpace(OldField.FieldName))
                        continue;

                    bool FieldExistsInNewSchema = Schema.Fields != null && Schema.Fields.Any(f => f != null
                        && !string.IsNullOrWhiteSpace(f.TableName)
                        && !string.IsNullOrWhiteSpace(f.FieldName)
                        && f.TableName.Equals(OldField.TableName, StringComparison.OrdinalIgnoreCase)
                        && f.FieldName.Equals(OldField.FieldName, StringComparison.OrdinalIgnoreCase));

                    if (FieldExistsInNewSchema)
                        continue;

                    if (IsObjExists("TABLE", OldField.TableName, out bool TableExists, out string ErrMessage) != 0)
                        return true;

                    if (!TableExists)
                        continue;

                    List<string> Columns = GetTableCOlumns(OldField.TableName);
                    // A table whose columns cannot be read is treated as needing setup.
                    if (Columns == null)
                        return true;

                    if (Columns.Any(c => c != null && c.Equals(OldField.FieldName, StringComparison.OrdinalIgnoreCase)))
                        return true;
                }
            }

            return false;
        }

        private bool NeedTablesSetViews(MShDictionary Dic, DicTableSet2Schema Schema)
        {
            // An empty schema cannot be matched by any views, so they are reported as needing
            // creation.
            if (Schema == null || Schema.Tables == null || Schema.Tables.Count == 0)
                return true;

            foreach (MShDicTableName DicTable in Schema.Tables)
            {
                if (DicTable == null || string.IsNullOrWhiteSpace(DicTable.TableName))
                    return true;

                // Each table needs a "<table>Hist" view with VrCode. LangCode is also required,
                // but only on the first table and only when the dictionary filters by language.
                // Every schema field of that table is required too.
                string HistViewName = DicTable.TableName + "Hist";
                int RetCode = IsObjExists("VIEW", HistViewName, out bool Exists, out string ErrMessage);
                if (RetCode != 0 || !Exists)
                    return true;

                List<string> ExpectedColumns = new List<string>();
                ExpectedColumns.Add("VrCode");
                if (Schema.Tables.IndexOf(DicTable) == 0 && Dic != null && Dic.IsFilterLang)
                    ExpectedColumns.Add("LangCode");

                ExpectedColumns.AddRange(Schema.Fields
                    .Where(f => f != null && !string.IsNullOrWhiteSpace(f.TableName)
                        && !string.IsNullOrWhiteSpace(f.FieldName)
                        && f.TableName.Equals(DicTable.TableName, StringComparison.OrdinalIgnoreCase))
                    .Select(f => f.FieldName));

                if (!DbObjectHasColumns(HistViewName, ExpectedColumns))
                    return true;
            }

            // The load view must have a name and must exist.
            if (string.IsNullOrWhiteSpace(Schema.LdViewName))
                return true;

            if (IsObjExists("VIEW", Schema.LdViewName, out bool LdExists, out string LdErrMessage) != 0 || !LdExists)
                return true;

            // The load view must expose VrCode, LangCode when the dictionary filters by language,
            // the base table's code field, and every non-base field from all tables.
            var ExpectedLdColumns = new List<string>();
            ExpectedLdColumns.Add("VrCode");
            if (Dic != null && Dic.IsFilterLang)
                ExpectedLdColumns.Add("LangCode");
            if (Schema.Tables[0] != null && !string.IsNullOrWhiteSpace(Schema.Tables[0].CodeFieldName))
                ExpectedLdColumns.Add(Schema.Tables[0].CodeFieldName);
            ExpectedLdColumns.AddRange(Schema.Fields
                .Where(f => f != null && !f.IsBaseField && !string.IsNullOrWhiteSpace(f.FieldName))
                .Select(f => f.FieldName));

            if (!DbObjectHasColumns(Schema.LdViewName, ExpectedLdColumns))
                return true;

            return false;
        }

        private bool DbObjectHasColumns(string ObjectName, IEnumerable<string> ExpectedColumns)
        {
            // A blank name or unreadable columns count as "columns missing", which callers turn
            // into a need for setup.
            if (string.IsNullOrWhiteSpace(ObjectName))
                return false;

            List<string> Columns = GetTableCOlumns(ObjectName);
            if (Columns == null)
                return false;

            // Actual column names are compared case-insensitively and blank names are ignored.
            var ActualColumns = new HashSet<string>(Columns.Where(c => !string.IsNullOrWhiteSpace(c)),
                StringComparer.OrdinalIgnoreCase);

            // This is a subset test, so extra columns in the object do not matter. For example,
            // expected {VrCode, Name} and actual {VRCODE, NAME, Extra} gives true. A null expected
            // list also gives true.
            if (ExpectedColumns == null)
                return true;

            return ExpectedColumns
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .All(c => ActualColumns.Contains(c));
        }

        // Сформировать (заново) описание табличных объектов для справочника Dic
        public int DicTableSetDescription(string DicCode, out string ErrMessage)
        {
            int RetCode = 0;
            ErrMessage = null;
            if (string.IsNullOrEmpty(DicCode)) { RetCode = 7015; ErrMessage = "Не задан справочник для формирования описания таблиц"; return RetCode; }
            // The dictionary is resolved from the add-in's RepositoryDev model by its code. A
            // missing model or code gives 7015 together with the code in the message.
            MShFullModel FModel = Globals.ThisAddIn.RepositoryDev;
            if (FModel == null || FModel.Model == null || FModel.Model.Dictionaries == null
                || !FModel.Model.Dictionaries.TryGetValue(DicCode, out MShDictionary DicObj) || DicObj == null)
            {
                RetCode = 7015; ErrMessage = "Справочник не найден: " + DicCode; return RetCode;
            }
            return DicTableSetDescription(FModel, DicObj, out ErrMessage);
        }

        public int DicTableSetDescription(MShFullModel FModel, MShDictionary Dic, out string ErrMessage)
        {
            // The built schema is discarded here; only the code and message reach the caller.
            return DicTableSetDescriptionCore(FModel, Dic, out DicTableSet2Schema Schema, out ErrMessage);
        }

        public int DicTableSetDescription(MShFullModel FModel, MShDictionary Dic, string ChangedGnCode,
                                          string OldFormulaIdent, bool MarkChangedState, out string ErrMessage)
        {
            return DicTableSetDescriptionCore(FModel, Dic, out DicTableSet2Schema Schema, out ErrMessage,
                ChangedGnCode, OldFormulaIdent, MarkChangedState);
        }

        public int DicTableSetDescription(MShFullModel FModel, MShDictionary Dic, MShDicValue ChangedGnValue,
                                          bool MarkChangedState, out string ErrMessage)
        {
            // Passes the changed value's code as ChangedGnCode and also hands over the value
            // itself, with no old formula identifier.
            string ChangedGnCode = ChangedGnValue == null ? null : ChangedGnValue.ValCode;
            return DicTableSetDescriptionCore(FModel, Dic, out DicTableSet2Schema Schema, out ErrMessage,
                ChangedGnCode, null, MarkChangedState, ChangedGnValue);
        }

        private int DicTableSetDescriptionCore(MShFullModel FModel, MShDictionary Dic, out DicTableSet2Schema Schema,
                                               out string ErrMessage, string ChangedGnCode = null,
                                               string OldFormulaIdent = null, bool MarkChangedState = false,
                                               MShDicValue ChangedGnValue = null)
        {
            int RetCode = 0;
            ErrMessage = null;
            Schema = null;

            // Every input is checked up front, and each missing piece returns 7015 without
            // touching the remembered description.
            if (FModel == null || FModel.Model == null || FModel.Model.General == null || Dic == null)
            {
                RetCode = 7015;
                ErrMessage = "Не задана модель или справочник для формирования описания таблиц";
                return RetCode;
            }

            MShDictionary GModel = FModel.Model.General;
            // The General entry is matched case-sensitively on the dictionary's ObjCode. Without
            // it there is no saved description to compare against, so the call fails with 7015.
            MShDicValue DicDV = GModel.Values.Find(g => g != null && g.ValCode != null && g.ValCode.Equals(Dic.ObjCode));
            if (DicDV == null)
            {
                RetCode = 7015;
                ErrMessage = "Не найден объект справочника в General: " + Dic.ObjCode;
                return RetCode;
            }

            // Старое описание нужно во время формирования нового описания по словарю Dic.
            var OldTables = GetDicTableSet2OldTables(Dic, DicDV);
            // Old tables and managed fields are taken from the saved state before the new schema
            // is built. They are stored under Dic.ObjCode, and NeedTablesSetCore and DicTableSet2
            // later read them as the old objects. DicTableSet2 clears them only after a fully
            // successful run.
            var OldFields = CollectDicTableSet2ManagedFields(FModel, Dic, DicDV, OldTables);
            RememberDicTableSet2OldDescription(Dic.ObjCode, OldTables, OldFields);

            Schema = BuildDicTableSet2Schema(FModel, Dic, DicDV, OldTables, ChangedGnCode, OldFormulaIdent,
                MarkChangedState, ChangedGnValue);
            // A schema with no tables returns 7017, but the Schema out value may still be set.
            if (Schema == null || Schema.Tables == null || Schema.Tables.Count == 0)
            {
                RetCode = 7017;
                ErrMessage = "Не удалось определить таблицы справочника";
                return RetCode;
            }

            return RetCode;
        }

        // Создать (заново) таблицы (и представления) для справочника DicCode
        public int DicTableSet2(string DicCode, out string ErrMessage)
        {
            int RetCode = 0;
            ErrMessage = null;
            if (string.IsNullOrEmpty(DicCode)) { RetCode = 7015; ErrMessage = "Не задан справочник для создания таблиц"; return RetCode; }
            // Resolves the dictionary the same way as DicTableSetDescription(string) and always
            // saves settings by passing true.
            MShFullModel FModel = Globals.ThisAddIn.RepositoryDev;
            if (FModel == null || FModel.Model == null || FModel.Model.Dictionaries == null
                || !FModel.Model.Dictionaries.TryGetValue(DicCode, out MShDictionary DicObj) || DicObj == null)
            {
                RetCode = 7015; ErrMessage = "Справочник не найден: " + DicCode; return RetCode;
            }
            return DicTableSet2(FModel, DicObj, true, out ErrMessage);
        }

        // Создать (заново) таблицы (и представления) для справочника Dic
        public int DicTableSet2(MShFullModel FModel, MShDictionary Dic, bool IsSaveSettings, out string ErrMessage)
        {
            int RetCode = 0;
            ErrMessage = null;

            // This overload does not open the database itself and fails with 1002 when no
            // connection is open. DicTableSet2Opn is the entry point that opens one.
            if (!IsOpen || LoaderDbConnection == null)
            {
                RetCode = 1002;
                ErrMessage = "БД не открыта";
                return RetCode;
            }

            if (FModel == null || FModel.Model == null || FModel.Model.General == null || Dic == null)
            {
                RetCode = 7015;
                ErrMessage = "Не задана модель или справочник для создания таблиц";
                return RetCode;
            }

            MShDictionary GModel = FModel.Model.General;
            // The General entry holds the saved description; without it the call fails with 7015
            // before any schema work.
            MShDicValue DicDV = GModel.Values.Find(g => g != null && g.ValCode != null && g.ValCode.Equals(Dic.ObjCode));
            if (DicDV == null)
            {
                RetCode = 7015;
                ErrMessage = "Не найден объект справочника в General: " + Dic.ObjCode;
                return RetCode;
            }

            // Перед модификацией табличных объектов запоминаем, какие объекты относились к ранее сформированному описанию, чтобы удалить устаревшие
            if (!TryGetDicTableSet2OldDescription(Dic.ObjCode, out List<MShDicTableName> OldTables, out List<DicTableSet2Field> OldFields))
            {
                OldTables = GetDicTableSet2OldTables(Dic, DicDV);
                OldFields = CollectDicTableSet2ManagedFields(FModel, Dic, DicDV, OldTables);
            }

            // The new target schema comes from the saved description only, and any error from it
            // stops the call before any database change.
            RetCode = BuildDicTableSet2SchemaFromSavedDescription(FModel, Dic, DicDV, out DicTableSet2Schema Schema, out ErrMessage);
            if (RetCode != 0)
                return RetCode;

            // Attribute slot 2 defaults to 0. The value 6 later suppresses view creation.
            int KeyType = GetIntAttrVal(DicDV, 2, 0);

            // If the model transaction cannot be suspended, the call returns before any object is
            // dropped or created.
            RetCode = SuspendModelTransactionForAccessSchemaChange(out bool TransactionWasSuspended, out ErrMessage);
            if (RetCode != 0)
                return RetCode;

            try
            {
                // Сначала удаляем представления, так как они могут зависеть от таблиц/колонок, удаляемых далее.
                RetCode = DropDicTableSet2Views(OldTables, Schema.Tables, out ErrMessage);
                // Each later step runs only while RetCode is 0, so the first failing step stops
                // the chain. New tables and columns are ensured before obsolete tables are
                // dropped, and views are recreated last, against the final tables.
                if (RetCode == 0)
                    RetCode = EnsureDicTableSet2Tables(Schema, OldTables, OldFields, Dic.IsFilterVers, out ErrMessage);

                if (RetCode == 0)
                    RetCode = DropDicTableSet2ObsoleteTables(OldTables, Schema.Tables, out ErrMessage);

                if (RetCode == 0 && KeyType != 6)
                    RetCode = CreateOrReplaceViews(Dic, Schema, out ErrMessage);

                // The remembered old description is kept after a failure. A later NeedTablesSet or
                // DicTableSet2 then still sees the objects that were due for removal.
                if (RetCode == 0)
                    ClearDicTableSet2OldDescription(Dic.ObjCode);
            }
            finally
            {
                // The transaction is resumed even when a step threw. A resume error replaces only
                // a success code, and the messages are joined. For example, 7017 with "A" plus a
                // failing resume with "B" gives 7017 and "A; B".
                int ResumeRetCode = ResumeModelTransactionAfterAccessSchemaChange(TransactionWasSuspended, out string ResumeErrMessage);
                if (ResumeRetCode != 0)
                {
                    if (RetCode == 0)
                        RetCode = ResumeRetCode;
                    if (string.IsNullOrWhiteSpace(ErrMessage))
                        ErrMessage = ResumeErrMessage;
                    else if (!string.IsNullOrWhiteSpace(ResumeErrMessage))
                        ErrMessage += "; " + ResumeErrMessage;
                }
            }

            return RetCode;
        }

        // Построить схему DicTableSet2 из уже сохраненного описания справочника.
        // Назначение: DicTableSet2 должен выполнять только SQL-реализацию схемы и не формировать описание заново.
        private int BuildDicTableSet2SchemaFromSavedDescription(MShFullModel FModel, MShDictionary Dic,
                                                                MShDicValue DicDV, out DicTableSet2Schema Schema,
                                                                out string ErrMessage)
        {
            int RetCode = 0;
            ErrMessage = null;
            Schema = null;

            if (FModel == null || FModel.Model == null || FModel.Model.General == null || Dic == null || DicDV == null)
            {
                RetCode = 7015;
                ErrMessage = "Не задана модель или справочник для применения описания таблиц";
                return RetCode;
            }

            // Tables come from the saved description, and the first entry must have a name,
            // because it becomes the base table.
            var Tables = GetDicTableSet2OldTables(Dic, DicDV);
            if (Tables == null || Tables.Count == 0 || Tables[0] == null || string.IsNullOrWhiteSpace(Tables[0].TableName))
            {
                RetCode = 7017;
                ErrMessage = "Не найдено сохраненное описание таблиц справочника: " + Dic.ObjCode;
                return RetCode;
            }

            Schema = new DicTableSet2Schema();
            // Blank entries are dropped, and each kept table enters the schema through Clone().
            Schema.Tables = Tables
                .Where(t => t != null && !string.IsNullOrWhiteSpace(t.TableName))
                .Select(t => t.Clone())
                .ToList();

            if (Schema.Tables.Count == 0)
            {
                RetCode = 7017;
                ErrMessage = "Не найдено сохраненное описание таблиц справочника: " + Dic.ObjCode;
                return RetCode;
            }

            // The first table is the base table, and it supplies the code-field fallback and the
            // default view name.
            MShDicTableName BaseTable = Schema.Tables[0];
            Schema.BaseTableName = BaseTable.TableName;
            // Each property takes the first non-empty candidate from FirstNotEmpty: the dictionary
            // property, then a General attribute slot (6 to 9), then a derived default. For
            // example, empty TableName and slot 6 with base "DicProd" give LdViewName "DicProdLd".
            // KeyType finally falls back to "TEXT"; DescFieldName has no default and may stay
            // empty.
            Schema.LdViewName = FirstNotEmpty(new string[] { Dic.TableName, GetStringAttrVal(DicDV, 6), BaseTable.TableName + "Ld" });
            Schema.KeyCode = FirstNotEmpty(new string[] { Dic.KeyCodeFieldName, GetStringAttrVal(DicDV, 7), BaseTable.CodeFieldName });
            Schema.KeyType = FirstNotEmpty(new string[] { Dic.KeyCodeFieldType, GetStringAttrVal(DicDV, 8), BaseTable.CodeFieldType, "TEXT" });
            Schema.DescFieldName = FirstNotEmpty(new string[] { Dic.DescFieldName, GetStringAttrVal(DicDV, 9) });

            // Each table gets its code, language, begin-date and end-date fields as base fields.
            // On the first table the code and date fields are tagged "DIC:...", on the others
            // "T:<table>:...". The language field is always tagged per table.
            for (int i = 0; i < Schema.Tables.Count; i++)
            {
                MShDicTableName DicTable = Schema.Tables[i];
                AddDicTableSet2Field(Schema.Fields, DicTable.TableName, DicTable.CodeFieldName, DicTable.CodeFieldType,
                    i == 0 ? "DIC:CODE" : "T:" + DicTable.TableName + ":CODE", true);
                AddDicTableSet2Field(Schema.Fields, DicTable.TableName, DicTable.LangFieldName, "TEXT",
                    "T:" + DicTable.TableName + ":LANG", true);
                AddDicTableSet2Field(Schema.Fields, DicTable.TableName, DicTable.BegDateFieldName, "DATE",
                    i == 0 ? "DIC:BEGDATE" : "T:" + DicTable.TableName + ":BEGDATE", true);
                AddDicTableSet2Field(Schema.Fields, DicTable.TableName, DicTable.EndDateFieldName, "DATE",
                    i == 0 ? "DIC:ENDDATE" : "T:" + DicTable.TableName + ":ENDDATE", true);
            }

            MShDictionary GModel = FModel.Model.General;
            // Child values of the dictionary are processed, skipping nulls, the dictionary's own
            // entry and deleted values.
            List<MShDicValue> DicValues = GetDicTableSet2ChildValues(FModel, Dic);
            foreach (MShDicValue DV in DicValues)
            {
                if (DV == null || DV.ValCode == null || DV.ValCode.Equals(Dic.ObjCode) || DV.State == MShDicValue.DicValueState.Deleted)
                    continue;

                // Slot 2 gives the entry type, and slot 11 the saved table name, which wins over
                // the name from the model description.
                int EntType = GetIntAttrVal(DV, 2, 0);
                string TableName = GetStringAttrVal(DV, 11);

                // Type 11 adds a parent field and a sort field, tagged "H:<code>:PARENT" and
                // "H:<code>:SORT". The parent type falls back to the schema key type and then
                // "TEXT", the sort type to "INTEGER". Saved attribute slots take priority over the
                // hierarchy description.
                if (EntType == 11)
                {
                    MShObjectAttributeHierarchy IH = FindDicTableSet2HierarchyDescription(Dic, DV);
                    TableName = FirstNotEmpty(new string[] { TableName, IH == null ? null : IH.ObjTableName });

                    string ParentFieldName = FirstNotEmpty(new string[] { GetStringAttrVal(DV, VersionParameterCount), IH == null ? null : IH.ObjFieldName });
                    string ParentValType = FirstNotEmpty(new string[] { GetStringAttrVal(DV, 13), IH == null ? null : IH.ObjectValType, Schema.KeyType, "TEXT" });
                    string SortFieldName = FirstNotEmpty(new string[] { GetStringAttrVal(DV, 14), IH == null ? null : IH.SortNumbFieldName });
                    string SortFieldType = FirstNotEmpty(new string[] { GetStringAttrVal(DV, 15), IH == null ? null : IH.SortNumbFieldType, "INTEGER" });

                    AddDicTableSet2Field(Schema.Fields, TableName, ParentFieldName,
                        ResolveDicTableSet2SavedFieldType(GModel, DV, Schema.KeyType, ParentValType),
                        "H:" + DV.ValCode + ":PARENT", false);
                    AddDicTableSet2Field(Schema.Fields, TableName, SortFieldName, SortFieldType,
                        "H:" + DV.ValCode + ":SORT", false);
                }
                else
                {
                    // Every other type adds one attribute field tagged "A:<code>:ATTR". Its field
                    // name and type come from saved slots first, then from the attribute
                    // description, and the type defaults to "TEXT".
                    MShObjectAttributeHierarchy AD = FindDicTableSet2AttributeDescription(Dic, DV);
                    TableName = FirstNotEmpty(new string[] { TableName, AD == null ? null : AD.ObjTableName });

                    string AttrFieldName = FirstNotEmpty(new string[] { GetStringAttrVal(DV, VersionParameterCount), AD == null ? null : AD.ObjFieldName });
                    string ValType = FirstNotEmpty(new string[] { GetStringAttrVal(DV, 13), AD == null ? null : AD.ObjectValType, "TEXT" });
                    AddDicTableSet2Field(Schema.Fields, TableName, AttrFieldName,
                        ResolveDicTableSet2SavedFieldType(GModel, DV, Schema.KeyType, ValType),
                        "A:" + DV.ValCode + ":ATTR", false);
                }
            }

            // The description field goes into the table of an already collected field with the
            // same name (compared case-insensitively), or into the base table. It is added as
            // TEXT, non-base, with the tag "DIC:DESC".
            if (!string.IsNullOrWhiteSpace(Schema.DescFieldName))
            {
                string DescTableName = null;
                string DescFieldName = Schema.DescFieldName;
                var DescField = Schema.Fields.Find(f => f != null && f.FieldName != null && f.FieldName.Equals(DescFieldName, StringComparison.OrdinalIgnoreCase));
                if (DescField != null)
                    DescTableName = DescField.TableName;

                if (string.IsNullOrWhiteSpace(DescTableName))
                    DescTableName = Schema.Tables[0].TableName;

                AddDicTableSet2Field(Schema.Fields, DescTableName, Schema.DescFieldName, "TEXT", "DIC:DESC", false);
            }

            return RetCode;
        }

        #endregion
    }
}
