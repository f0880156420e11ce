/*
 * Writes edited model data to the loader's database: the changed values of a dictionary, a sheet
 * area's attributes and its axis dictionary links, new general rows whose keys the database
 * generates, and named entries in a model configuration table. The dictionary, area and link saves
 * run inside a loader transaction. When no transaction is current they begin one, then commit it
 * or roll it back themselves; otherwise they join the caller's and leave the commit to the caller.
 * The public methods return 0 on success or a numeric error code and put the reason in ErrMessage,
 * so callers are expected to test the return value rather than catch exceptions. All SQL uses
 * positional "?" placeholders, so every command's parameters must be added in exactly the order of
 * its placeholders.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace ElveBex.DraroTro
{
    internal partial class MShLoader
    {
        /// <summary>
        /// Prepares one retire command and one insert command per add table, plus an optional
        /// in-place update for the first table, then makes two passes over Dic.Values. The first
        /// pass retires the stored rows of every changed value, and the second inserts the current
        /// rows. Returns 0 when every insert succeeded and, if this call owns the transaction, the
        /// commit succeeded. With ChangeState the value states are accepted after an owned commit
        /// only.
        /// </summary>
        public int DicValueSave2(MShDictionary Dic, bool IsDBGenKeyCode, bool IsKeepCode, DateTime DtSave, string Lang, Dictionary<string, string> GnListForSave, out string ErrMessage, bool ChangeState = true)
        {
            int ret = 0;
            ErrMessage = null;
            // Checked before any transaction is opened, so a null dictionary or an empty table
            // list returns 1013 without touching the database.
            if (!(Dic != null && Dic.AddDvTables != null && Dic.AddDvTables.Count > 0))
            {
                ret = 1013;
                ErrMessage = "У справочника не настроены таблицы";
                return (ret);
            }
            // Validation also runs before the transaction; when it fails, ErrMessage holds the
            // validator's text and the method returns 7015.
            if (IsUserDictionaryForHierarchyValidation(Dic))
            {
                if (!ValidateUserDictionaryHierarchyValues(Dic, out ErrMessage))
                    return (7015);
            }
            int DvTableCount = Dic.AddDvTables.Count();
            // These arrays are all indexed by the table's position j in AddDvTables; slots of
            // tables skipped below stay null, and the later loops test for that null.
            DbCommand[] cmdDvUpd = new DbCommand[DvTableCount];
            DbCommand[] cmdDvIns = new DbCommand[DvTableCount];
            DbCommand cmdKeepCode = null;
            DbCommand cmdIdentity = null;
            DbParameter[] pDvUpdCode = new DbParameter[DvTableCount];
            DbParameter[] pDvInsCode = new DbParameter[DvTableCount];
            // For each table, each insert parameter is paired with the field that supplies its
            // value, in the order the parameter was added, which is also the order of its column
            // in the INSERT.
            List<(DbParameter p, MShDicTableField f_tf)>[] pDvInsOtherFields = new List<(DbParameter, MShDicTableField)>[DvTableCount];
            // The keep-code set (update command, its field parameters, and its SET and WHERE code
            // and date parameters) exists only for the first table and only when IsKeepCode is
            // set.
            List<(DbParameter p, MShDicTableField f_tf)> pKeepCodeEditFields = null;
            DbParameter pKeepCodeEditCode = null;
            DbParameter pKeepCodeWhereCode = null;
            DbParameter pKeepCodeWhereDate = null;
            // Per table, these flags pick how an old row is retired: close its end date, set its
            // deleted flag, or delete it outright, in that order of preference.
            bool[] CanChangeEDate = new bool[DvTableCount];
            bool[] CanChangeIsDel = new bool[DvTableCount];
            List<string> ValueInsertErrors = new List<string>();
            string DebugValCode = null;
            // Only a call that began the transaction commits or rolls it back; inside a caller's
            // transaction, failures are reported through the return code alone.
            bool OwnsTransaction = CurrentTransaction == null;

            if(OwnsTransaction)
            { 
                ret = BeginLoaderTransaction(out ErrMessage);
                if (ret != 0) 
                    return (ret);
            }
            try
            {
            try
            {
                // The identity query is prepared once; it is run right after each first-table
                // insert to read the key the database generated.
                if (IsDBGenKeyCode)
                { 
                    cmdIdentity = CreateCommand();
                    cmdIdentity.CommandText = GetLastIdentitySql();
                }
            for (int j = 0; j < DvTableCount; j++)
            {
                string TableName = Dic.AddDvTables[j].TableName;
                // A table with no name, code field or code type gets no commands, so neither pass
                // writes to it.
                if (TableName == null || Dic.AddDvTables[j].CodeFieldName == null || Dic.AddDvTables[j].CodeFieldType == null)
                    continue;
                cmdDvUpd[j] = CreateCommand();
                cmdDvIns[j] = CreateCommand();
                pDvInsOtherFields[j] = new List<(DbParameter p, MShDicTableField f_tf)>();
                if (IsKeepCode && j == 0)
                {
                    cmdKeepCode = CreateCommand();
                    pKeepCodeEditFields = new List<(DbParameter p, MShDicTableField f_tf)>();
                }
                    CanChangeEDate[j] = !string.IsNullOrWhiteSpace(Dic.AddDvTables[j].EndDateFieldName);
                CanChangeIsDel[j] = !string.IsNullOrWhiteSpace(Dic.AddDvTables[j].IsDeletedFieldName);
                // End-date retire: rows of this code whose end date is at or after DtSave get
                // DtSave as their end date, so history stays in the table. Parameters go in as new
                // end date, compared date, code, then the language added below.
                if (CanChangeEDate[j])
                    {
                        cmdDvUpd[j].CommandText = "Update " + TableName + " Set " + Dic.AddDvTables[j].EndDateFieldName + " = ? Where " + Dic.AddDvTables[j].EndDateFieldName + ">= ? and " + Dic.AddDvTables[j].CodeFieldName + " = ?";
                        if (Dic.AddDvTables[j].IsLang && Dic.AddDvTables[j].LangFieldName != null)
                            cmdDvUpd[j].CommandText += " and " + Dic.AddDvTables[j].LangFieldName + " = ?";
                        
                        var pEdDt1 = CreateParameter(); SetParameterValue(pEdDt1, "DATETIME", DtSave); cmdDvUpd[j].Parameters.Add(pEdDt1);
                        var pEdDt2 = CreateParameter(); SetParameterValue(pEdDt2, "DATETIME", DtSave); cmdDvUpd[j].Parameters.Add(pEdDt2);
                        pDvUpdCode[j] = CreateParameter(); SetParameterDbType(pDvUpdCode[j], Dic.AddDvTables[j].CodeFieldType, null); cmdDvUpd[j].Parameters.Add(pDvUpdCode[j]);
                    }
                    else if(CanChangeIsDel[j])
                    {
                        // Deleted-flag retire: every row of this code (and language, if the table
                        // is per language) is marked with 1.
                        cmdDvUpd[j].CommandText = "Update " + TableName + " Set " + Dic.AddDvTables[j].IsDeletedFieldName + " = 1 Where " + Dic.AddDvTables[j].CodeFieldName + " = ?";
                        if (Dic.AddDvTables[j].IsLang && Dic.AddDvTables[j].LangFieldName != null)
                            cmdDvUpd[j].CommandText += " and " + Dic.AddDvTables[j].LangFieldName + " = ?";
                        pDvUpdCode[j] = CreateParameter();SetParameterDbType(pDvUpdCode[j], Dic.AddDvTables[j].CodeFieldType, null); cmdDvUpd[j].Parameters.Add(pDvUpdCode[j]);
                    }
                    else
                    { 
                        // Without an end-date or deleted-flag field, the old rows are deleted.
                        cmdDvUpd[j].CommandText = "delete from " + TableName + " Where " + Dic.AddDvTables[j].CodeFieldName + " = ?";
                        // The model's tables hold a copy per version; the save rewrites the development one (0) only.
                        if (Dic.ObjCode == "MShGeneral" || Dic.ObjCode == ElveBex.Properties.Settings.Default.MeasuresCode)
                            cmdDvUpd[j].CommandText += " and VersionCode = 0";
                        if (Dic.AddDvTables[j].IsLang && Dic.AddDvTables[j].LangFieldName != null)
                            cmdDvUpd[j].CommandText += " and " + Dic.AddDvTables[j].LangFieldName + " = ?";
                        pDvUpdCode[j] = CreateParameter();SetParameterDbType(pDvUpdCode[j], Dic.AddDvTables[j].CodeFieldType, null); cmdDvUpd[j].Parameters.Add(pDvUpdCode[j]);
                    }
                    // The language condition is the last placeholder in all three retire texts, so
                    // its parameter is added after the code parameter.
                    if (Dic.AddDvTables[j].IsLang && Dic.AddDvTables[j].LangFieldName != null)
                    {
                        var pUpdLang = CreateParameter(); SetParameterValue(pUpdLang, "TEXT", Lang ?? string.Empty); cmdDvUpd[j].Parameters.Add(pUpdLang);
                    }
                    List<string> FieldsInsert = new List<string>();
                List<string> ParamsInsert = new List<string>();
                if (!(j == 0 && IsDBGenKeyCode)) //if the key of the first table will retrieved by GEN Id - we don't include it to INSERT SQL
                {
                    FieldsInsert.Add(Dic.AddDvTables[j].CodeFieldName);
                    ParamsInsert.Add("?");
                        pDvInsCode[j] = CreateParameter(); SetParameterDbType(pDvInsCode[j], Dic.AddDvTables[j].CodeFieldType, null); cmdDvIns[j].Parameters.Add(pDvInsCode[j]);
                }
                // Only fields with a nonzero DimValue whose AddDVTableName equals this table's
                // name (a case-sensitive comparison) become insert columns.
                foreach (MShDicTableField f_tf in Dic.DicTableFields)
                {
                    if (f_tf.DimValue == 0) //Display and Description fields will saving into gen tables
                        continue;
                    if (f_tf.AddDVTableName == null || !TableName.Equals(f_tf.AddDVTableName)) 
                        continue;
                    // A repeated FieldName keeps the first parameter and column but swaps in the
                    // later field, so the column appears once and the last matching field supplies
                    // its value.
                    int pFieldIndex = pDvInsOtherFields[j].FindIndex((p) => p.f_tf.FieldName.Equals(f_tf.FieldName));
                    if (pFieldIndex < 0)
                    {
                        FieldsInsert.Add(f_tf.FieldName);
                        ParamsInsert.Add("?");                        
                            var p1 = CreateParameter(); SetParameterDbType(p1, f_tf.TypeValue, null); cmdDvIns[j].Parameters.Add(p1);
                            pDvInsOtherFields[j].Add((p1, f_tf));
                    }
                    else
                    {
                            pDvInsOtherFields[j][pFieldIndex] = (pDvInsOtherFields[j][pFieldIndex].p, f_tf);
                    }
                        // The same fields, with the same dedup rule, form the SET list of the
                        // keep-code update for the first table.
                        if (IsKeepCode && j == 0)
                        {
                            pFieldIndex = pKeepCodeEditFields.FindIndex((p) => p.f_tf.FieldName.Equals(f_tf.FieldName));
                            if (pFieldIndex < 0)
                            {
                                var p2 = CreateParameter(); SetParameterDbType(p2, f_tf.TypeValue, null); cmdKeepCode.Parameters.Add(p2);
                                pKeepCodeEditFields.Add((p2, f_tf));
                            }
                            else
                            {
                                pKeepCodeEditFields[pFieldIndex] = (pKeepCodeEditFields[pFieldIndex].p, f_tf);
                            }
                        }
                    
                }
                // The language column and then the begin-date column come after the field columns,
                // in the same order as their parameters; both take fixed values (Lang or an empty
                // string, and DtSave).
                if (Dic.AddDvTables[j].IsLang && Dic.AddDvTables[j].LangFieldName != null)
                {
                    FieldsInsert.Add(Dic.AddDvTables[j].LangFieldName);
                    ParamsInsert.Add("?");
                        var pInsLang = CreateParameter(); SetParameterValue(pInsLang, "TEXT", Lang ?? string.Empty); cmdDvIns[j].Parameters.Add(pInsLang);
                }
                if (Dic.AddDvTables[j].BegDateFieldName != null && Dic.AddDvTables[j].BegDateFieldName.Trim().Length > 0)
                {
                    FieldsInsert.Add(Dic.AddDvTables[j].BegDateFieldName);
                    ParamsInsert.Add("?");
                        var p3 = CreateParameter(); SetParameterValue(p3, "DATETIME", DtSave); cmdDvIns[j].Parameters.Add(p3);
                }
                    // The text is assembled only now, after all columns are known, so the
                    // placeholders line up with the parameters added above.
                    cmdDvIns[j].CommandText = "INSERT INTO " + TableName + " (" + string.Join(", ", FieldsInsert) + ") VALUES (" + string.Join(", ", ParamsInsert) + ")";
                    
                    // Keep-code update: SET code, fields, language WHERE code, end date. The field
                    // parameters were added during the field loop, so the new-code parameter is
                    // inserted at index 0 to come first in the SET list, ahead of them.
                    if (IsKeepCode && j == 0)
                    {
                        List<string> EditFields = new List<string>();
                        if (!IsDBGenKeyCode)
                        {
                            EditFields.Add(Dic.AddDvTables[j].CodeFieldName + " = ?");
                            // With database-generated keys the code column is left out of the SET
                            // list, so the row keeps its key.
                            pKeepCodeEditCode = CreateParameter(); SetParameterDbType(pKeepCodeEditCode, Dic.AddDvTables[j].CodeFieldType, null); cmdKeepCode.Parameters.Insert(0, pKeepCodeEditCode);
                        }
                        foreach (var p in pKeepCodeEditFields)
                            EditFields.Add(p.f_tf.FieldName + " = ?");
                        if (Dic.AddDvTables[j].IsLang && Dic.AddDvTables[j].LangFieldName != null)
                        {
                            EditFields.Add(Dic.AddDvTables[j].LangFieldName + " = ?");
                            var pKeepLang = CreateParameter(); SetParameterValue(pKeepLang, "TEXT", Lang ?? string.Empty); cmdKeepCode.Parameters.Add(pKeepLang);
                        }
                        string SQLWhere = Dic.AddDvTables[j].CodeFieldName + " = ?";
                        pKeepCodeWhereCode = CreateParameter(); SetParameterDbType(pKeepCodeWhereCode, Dic.AddDvTables[j].CodeFieldType, null); cmdKeepCode.Parameters.Add(pKeepCodeWhereCode);
                        // When the table has an end date, only rows still open at DtSave are
                        // updated, matching the rows the end-date retire would close.
                        if (CanChangeEDate[j])
                        {
                            SQLWhere += " AND " + Dic.AddDvTables[j].EndDateFieldName + " >= ?";
                            pKeepCodeWhereDate = CreateParameter(); SetParameterDbType(pKeepCodeWhereDate, "DATETIME", DtSave); cmdKeepCode.Parameters.Add(pKeepCodeWhereDate);
                        }
                        

                        cmdKeepCode.CommandText = "UPDATE " + TableName + " SET " + string.Join(", ", EditFields) + " WHERE " + SQLWhere;
                    }
                
            }
                // First pass: values in Normal state, or not picked by GnListForSave, are skipped.
                // The stored code from GetStoredValCode chooses the rows to retire, and a value
                // with no stored code has nothing to retire.
                foreach (var dr in Dic.Values)//Deleting of Records
                    {
                        if (dr.State == MShDicValue.DicValueState.Normal)
                            continue;
                        if (!IsDicValueSelectedForSave(dr, GnListForSave, out string GnValueKey))
                            continue;
                        string LoaderCode = GetStoredValCode(dr);
                        for (int j = 0; j < DvTableCount && ret == 0; j++)
                        { if (cmdDvUpd[j] == null) continue;
                        // New and Deleted values are retired in every table. Edited ones only
                        // where IsEditStateForTable says so, except the first table under
                        // IsKeepCode, which is updated in place instead.
                        if (!(dr.State == MShDicValue.DicValueState.New || dr.State == MShDicValue.DicValueState.Deleted || (IsEditStateForTable(dr.State, j) && !(j == 0 && IsKeepCode))) || string.IsNullOrEmpty(LoaderCode))
                            continue;
                        SetParameterValue(pDvUpdCode[j], Dic.AddDvTables[j].CodeFieldType, LoaderCode);
                        cmdDvUpd[j].ExecuteNonQuery();
                        // With generated keys, the value's entry in GnListForSave is cleared once
                        // its old first-table row is gone; the insert pass sets it to the new key
                        // if one is returned.
                        if (j == 0 && IsDBGenKeyCode && GnListForSave != null && GnValueKey != null)
                            GnListForSave[GnValueKey] = null;
                    }
                }
                //Inserting of new Records
                foreach (var dr in Dic.Values)
                {
                    // Recorded so the outer catch can prefix its message with the value that was
                    // being written; before this pass the prefix is null.
                    DebugValCode = dr.ValCode;
                    if (dr.State == MShDicValue.DicValueState.Normal)
                        continue;
                        if (!IsDicValueSelectedForSave(dr, GnListForSave, out string GnValueKey))
                            continue;
                        // A failed insert does not stop the pass: its message is collected, the
                        // value's remaining tables are still tried, and all failures are reported
                        // together after the pass.
                        bool InsertSucceeded = true;
                    for (int j = 0; j < DvTableCount && ret == 0; j++)
                    { if (cmdDvIns[j] == null) continue;
                        //attention! j==0 - means that we insert in the table where the all presentation fields such as Display and Description in Main Dictionary 
                        if (!(dr.State == MShDicValue.DicValueState.New || (IsEditStateForTable(dr.State, j) && !(j == 0 && IsKeepCode))))
                            continue;
                        // This parameter is null for the first table when the database makes the
                        // key.
                        if (pDvInsCode[j] != null) 
                            SetParameterValue(pDvInsCode[j], Dic.AddDvTables[j].CodeFieldType, dr.ValCode);//If the tables were NOT got a key from gen_Id 
                        for (int i = 0; i < pDvInsOtherFields[j].Count(); i++) // For all fields
                        {
                            string err;
                            // The per-field error text is not used; a null value is sent as
                            // DBNull.
                            object pValue = GetDicTableFieldDbValue(pDvInsOtherFields[j][i].f_tf, dr, out err);
                            SetParameterDbType(pDvInsOtherFields[j][i].p, pDvInsOtherFields[j][i].f_tf.TypeValue, pValue);
                            pDvInsOtherFields[j][i].p.Value = pValue == null ? DBNull.Value : pValue;
                        }
                            try
                            {
                                cmdDvIns[j].ExecuteNonQuery();
                                // The first table is inserted before the others, so once the
                                // generated key replaces dr.ValCode, the tables at j greater than
                                // 0 are inserted under the new key.
                                if (j == 0 && IsDBGenKeyCode) // get Generated value and replace temp code by real one
                                {
                                    var scalarResult = cmdIdentity.ExecuteScalar();
                                    dr.ValCode = (scalarResult == null || scalarResult == DBNull.Value) ? null : Convert.ToString(scalarResult);
                                    if (GnListForSave != null && GnValueKey != null && !string.IsNullOrEmpty(dr.ValCode))//We should update the key
                                        GnListForSave[GnValueKey] = dr.ValCode;
                                }
                            }
                            catch (Exception ex2)
                            {

                                InsertSucceeded = false;
                                ValueInsertErrors.Add(dr.ValCode + ": " + ex2.Message);
                            }
                        

                    }
                        // The in-place update runs only for values edited in the first table whose
                        // inserts all succeeded. WHERE uses the stored code and SET uses the
                        // current one, so a value whose code changed is renamed in its existing
                        // row.
                        if (IsEditStateForTable(dr.State, 0) && IsKeepCode && InsertSucceeded && cmdKeepCode != null)
                        {
                            if (!IsDBGenKeyCode)
                                SetParameterValue(pKeepCodeEditCode, Dic.AddDvTables[0].CodeFieldType,dr.ValCode);
                            SetParameterValue(pKeepCodeWhereCode, Dic.AddDvTables[0].CodeFieldType,GetStoredValCode(dr));
                            if (pKeepCodeWhereDate != null)
                                SetParameterValue(pKeepCodeWhereDate, "DATETIME", DtSave);
                            for (int i = 0; i < pKeepCodeEditFields.Count(); i++) // For all fields
                            {
                                string err2;
                                object pValue = GetDicTableFieldDbValue(pKeepCodeEditFields[i].f_tf, dr, out err2);
                                SetParameterDbType(pKeepCodeEditFields[i].p, pKeepCodeEditFields[i].f_tf.TypeValue, pValue);
                                pKeepCodeEditFields[i].p.Value = pValue == null ? DBNull.Value : pValue;
                            }
                            cmdKeepCode.ExecuteNonQuery();
                        }

                    }
                    // Any collected insert failure turns the whole save into 1053, which also
                    // rolls back an owned transaction below.
                    if (ValueInsertErrors.Count > 0)
                    {
                        ret = 1053;
                        ErrMessage = "Ошибка вставки нового элемента: " + string.Join(Environment.NewLine, ValueInsertErrors);
                    }
                    if (ret == 0)
                    {
                        // With a caller's transaction, nothing is committed and the states are
                        // left unchanged, so the caller must call AcceptDictionaryValueChanges
                        // itself after its own commit.
                        if (OwnsTransaction)
                        {
                            var commitRet = CommitLoaderTransaction(out string CommitErr);
                            if (commitRet != 0)
                            {
                                ret = commitRet;
                                ErrMessage = CommitErr;
                            }
                            else if (ChangeState)
                            {
                                AcceptDictionaryValueChanges(Dic);
                            }
                        }
                    }
                    else if (OwnsTransaction)
                    {
                        RollbackLoaderTransaction(out _);
                    }
                }
            catch (Exception ex)
            {
                    // Any exception while building or running commands returns 1001; the message
                    // is DebugValCode, a colon, then the exception text.
                    if (OwnsTransaction)
                    {
                        RollbackLoaderTransaction(out _);
                    }
                    ret = 1001;
                ErrMessage = DebugValCode + ":" + ex.Message;
            }


                    }
            finally
            { 
                // Commands are disposed on every exit; an owned transaction still open at this
                // point is rolled back.
                for (int j = 0; j < DvTableCount; j++)
                {
                    if (cmdDvUpd[j] != null)
                        cmdDvUpd[j].Dispose();
                    if (cmdDvIns[j] != null)
                        cmdDvIns[j].Dispose();
                }
                if (cmdKeepCode != null) cmdKeepCode.Dispose();
                if (cmdIdentity != null) cmdIdentity.Dispose();
                if (OwnsTransaction && CurrentTransaction != null)
                {
                    RollbackLoaderTransaction(out _);
                }
            }
            return (ret);
        }

        /// <summary>
        /// Gives every remaining value Normal state and copies ValCode into LoadedValCode, so the
        /// next save treats them as unchanged and retires rows by their current code. Values in
        /// Deleted state are removed from the list; null entries are left as they are.
        /// </summary>
        public void AcceptDictionaryValueChanges(MShDictionary Dic)
        {
            if (Dic == null || Dic.Values == null) return;
            foreach (MShDicValue dv in Dic.Values)
                if (dv != null && dv.State != MShDicValue.DicValueState.Deleted)
                {
                    dv.State = MShDicValue.DicValueState.Normal;
                    dv.LoadedValCode = dv.ValCode;
                }
            Dic.Values.RemoveAll(dv => dv != null && dv.State == MShDicValue.DicValueState.Deleted);
        }

        /// <summary>
        /// Replaces the area's version 0 attribute row: a delete of any existing row, then a single
        /// insert, both in one transaction. A null area returns 0 without touching the database.
        /// </summary>
        public int SaveArea(MShArea ar, int SortNum, out string ErrMessage)
        {
            int ret = 0;
            ErrMessage = null;
            if (ar == null)
                return ret;
            if (!IsOpen)
            {
                ret = 1002;
                ErrMessage = "БД не открыта";
                return ret;
            }
            bool OwnsTransaction = false;
            // Every JSON text is produced before the try block, so an exception thrown during
            // serialization reaches the caller instead of becoming code 1003.
            var ARParam = ar.ArParameters.ToJson();
            var MFrmls = ar.MeasFrmlsDtFrmts_ToJson();
            var ARAxisXFilter = ar.AxisX.FilterExpression == null ? null : ar.AxisX.FilterExpression.ToJson();
            var ARAxisYFilter = ar.AxisY.FilterExpression == null ? null : ar.AxisY.FilterExpression.ToJson();
            var ARAxisXFormatRules = ar.AxisX.FormatRules_ToJson();
            var ARAxisYFormatRules = ar.AxisY.FormatRules_ToJson();
            var ARAxisXExtHeaders = ar.AxisX.ExtHeaders_ToJson();
            var ARAxisYExtHeaders = ar.AxisY.ExtHeaders_ToJson();
            var ARAxisFormatRules = ar.AxisFormatRules_ToJson();
            try
            {

                if(CurrentTransaction == null)
                {
                    ret = BeginLoaderTransaction(out ErrMessage);
                    if (ret != 0) 
                        return (ret);
                    OwnsTransaction = true;
                }
                using (var cmd2 = CreateCommand())
                {
                    cmd2.CommandText = "DELETE FROM MSHShtArAttr Where VersionCode=0 and ShtArAttrRef = ?";
                    var pAreaRef2 = CreateParameter();
                    // ObjCode must be an integer string: it is converted to Int32 here and Int64
                    // for the insert, and a value that does not convert throws, which becomes code
                    // 1003.
                    pAreaRef2.Value = Convert.ToInt32(ar.ObjCode);
                    cmd2.Parameters.Add(pAreaRef2);
                    cmd2.ExecuteNonQuery();
                }

                using (var cmd1 = CreateCommand())
                {
                    // The parameters below follow this column list: reference, parameters, X and Y
                    // filters, X and Y format rules, measure formulas, X and Y extra headers, axis
                    // format rules. That is why the formulas are added after the format rules.
                    cmd1.CommandText = "insert into MSHShtArAttr (VersionCode, ShtArAttrRef, ShtArParameters, ShtArFilterExpressionX, ShtArFilterExpressionY, ShtArFormatRulesX, ShtArFormatRulesY, ShtArMeasFormulas, ShtArExtHeaderX, ShtArExtHeaderY, ShtArAxisFormatRules) values(0, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)";
                    
                    var pAreaRef = CreateParameter();
                    
                    pAreaRef.Value = Convert.ToInt64(ar.ObjCode);
                    cmd1.Parameters.Add(pAreaRef);


                    // A null JSON text presumably goes in as a null column, as the helper's name
                    // indicates, leaving that column empty in the new row.
                    AddNullableTextParameter(cmd1, ARParam);

                    AddNullableTextParameter(cmd1, ARAxisXFilter);
                    AddNullableTextParameter(cmd1, ARAxisYFilter);
                    AddNullableTextParameter(cmd1, ARAxisXFormatRules);
                    AddNullableTextParameter(cmd1, ARAxisYFormatRules);
                    AddNullableTextParameter(cmd1, MFrmls);
                    AddNullableTextParameter(cmd1, ARAxisXExtHeaders);
                    AddNullableTextParameter(cmd1, ARAxisYExtHeaders);
                    AddNullableTextParameter(cmd1, ARAxisFormatRules);
                    cmd1.ExecuteNonQuery();
    }

                // When the commit fails, its code is returned and the rollback's message, if any,
                // is appended to the commit's.
                if (OwnsTransaction)
                {
                    ret = CommitLoaderTransaction(out ErrMessage);
                    if (ret != 0)
                    {
                        RollbackLoaderTransaction(out string RollbackSaveErr);
                        AppendRollbackError(ref ErrMessage, RollbackSaveErr);
                        return ret;
                    }
                }
            }
            catch (Exception ex)
            {
                ret = 1003;
                ErrMessage = ex.Message;
                if (OwnsTransaction)
                {
                    RollbackLoaderTransaction(out string RollbackErr);
                    AppendRollbackError(ref ErrMessage, RollbackErr);
                }
            }
            finally
            {
                // Any failure that leaves this call's own transaction open is rolled back here.
                if (OwnsTransaction && ret != 0 && CurrentTransaction != null)
                {
                    RollbackLoaderTransaction(out string RollbackErr);
                    AppendRollbackError(ref ErrMessage, RollbackErr);
                }
            }
            return (ret);
        }

        /// <summary>
        /// Removes an area's version 0 attribute row. It opens no transaction of its own, and any
        /// exception is returned as 1005.
        /// </summary>
        public int DeleteAreaAttr(int AreaCode, out string ErrMessage)
        {
            int ret = 0;
            ErrMessage = null;
            using (var cmd = CreateCommand())
            {
                try
                {
                    cmd.CommandText = "DELETE FROM MSHShtArAttr Where VersionCode=0 and ShtArAttrRef = ?";
                    var pAreaRef = CreateParameter();
                    pAreaRef.Value = AreaCode;
                    cmd.Parameters.Add(pAreaRef);
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    ret = 1005;
                    ErrMessage = ex.Message;
                }
            }
            return (ret);
        }

        /// <summary>
        /// Replaces the area's version 0 link rows with one row per axis dictionary, X axis first,
        /// then Y, inside one transaction. A null area returns 0, and any exception returns 1004.
        /// </summary>
        public int SaveAreaDictionaries(MShArea Ar, out string ErrMessage)
        {
            int ret = 0;
            ErrMessage = null;
            if (Ar == null)
                return ret;
            if (!IsOpen)
            {
                ret = 1002;
                ErrMessage = "БД не открыта";
                return ret;
            }
            bool OwnsTransaction = false;
            try
            {
                if (CurrentTransaction == null)
                {
                    ret = BeginLoaderTransaction(out ErrMessage);
                    if (ret != 0)
                        return (ret);
                    OwnsTransaction = true;
                }
                using (var cmd2 = CreateCommand())
                {
                    // The area's link rows of version 0 are replaced together, X-axis dictionaries first
                    // and then Y.
                    cmd2.CommandText = "Delete from MSHShtArLinks Where VersionCode=0 and ShtArLinkRef = ?";
                    var pAreaParam = CreateParameter();
                    pAreaParam.Value = Convert.ToInt32(Ar.ObjCode);
                    cmd2.Parameters.Add(pAreaParam);
                    cmd2.ExecuteNonQuery();
                }

                using (var cmd = CreateCommand())
                {
                    cmd.CommandText = "insert into MSHShtArLinks (VersionCode, ShtArLinkRef, ShtArLinkDicRef, ShtArLinkDicLocation, ShtArLinkDicSortNum, ShtArLinkSelection, ShtArLinkDicFormat, ShtArLinkDicAddValues) values(0, ?, ?, ?, ?, ?, ?, ?)";

                    for (int i = 0; i < Ar.AxisX.Dics.Count; i++)
                    {
                        // One insert command is reused; its parameters are cleared and rebuilt for
                        // each row.
                        cmd.Parameters.Clear();
                        var SelDic = Ar.AxisX.Dics[i];
                        var Sel = SelDic.Selection == null ? null : SelDic.Selection.ToJson();
                        var DSc = SelDic.DicFormat == null ? null : SelDic.DicFormat.ToJson();
                        var DAdd = SelDic.DicAddValues == null ? null : SelDic.DicAddValues.ToJson();

                        var pAreaParam = CreateParameter();
                        pAreaParam.Value = Convert.ToInt64(Ar.ObjCode);

                       
                        cmd.Parameters.Add(pAreaParam);
                        var pDicParam = CreateParameter();
                        // Selection.DicCode is read even when Selection is null, so a dictionary
                        // without a selection throws here and the save ends with 1004.
                        pDicParam.Value = Convert.ToInt64(SelDic.Selection.DicCode);
                        cmd.Parameters.Add(pDicParam);
                        var pAxis = CreateParameter();
                        pAxis.Value = "X";
                        cmd.Parameters.Add(pAxis);
                        var pSortNum = CreateParameter();
                        // The sort number is the dictionary's position on the X axis, starting at
                        // 0.
                        pSortNum.Value = Convert.ToInt64(i);
                        cmd.Parameters.Add(pSortNum);
                        AddNullableTextParameter(cmd, Sel);
                        AddNullableTextParameter(cmd, DSc);
                        AddNullableTextParameter(cmd, DAdd);
                        cmd.ExecuteNonQuery();
                    }
                    for (int i = 0; i < Ar.AxisY.Dics.Count; i++)
                    {
                        
                        cmd.Parameters.Clear();
                        var SelDic = Ar.AxisY.Dics[i];
                        var Sel = SelDic.Selection == null ? null : SelDic.Selection.ToJson();
                        var DSc = SelDic.DicFormat == null ? null : SelDic.DicFormat.ToJson();
                        var DAdd = SelDic.DicAddValues == null ? null : SelDic.DicAddValues.ToJson();

                        var pAreaParam = CreateParameter();
                        pAreaParam.Value = Convert.ToInt64(Ar.ObjCode);


                        cmd.Parameters.Add(pAreaParam);
                        var pDicParam = CreateParameter();
                        pDicParam.Value = Convert.ToInt64(SelDic.Selection.DicCode);
                        cmd.Parameters.Add(pDicParam);
                        var pAxis = CreateParameter();
                        pAxis.Value = "Y";
                        cmd.Parameters.Add(pAxis);
                        var pSortNum = CreateParameter();
                        // Y numbers continue after the X ones. For example, with 2 X and 3 Y
                        // dictionaries, X rows get 0 and 1 and Y rows get 2, 3 and 4.
                        pSortNum.Value = Convert.ToInt64(Ar.AxisX.Dics.Count + i);
                        cmd.Parameters.Add(pSortNum);
                        AddNullableTextParameter(cmd, Sel);
                        AddNullableTextParameter(cmd, DSc);
                        AddNullableTextParameter(cmd, DAdd);
                        cmd.ExecuteNonQuery();
                    }
                }
                // As in SaveArea, a failed commit is rolled back and returns the commit's code.
                if (OwnsTransaction)
                {
                    ret = CommitLoaderTransaction(out ErrMessage);
                    if (ret != 0)
                    {
                        RollbackLoaderTransaction(out string RollbackSaveErr);
                        AppendRollbackError(ref ErrMessage, RollbackSaveErr);
                        return ret;
                    }
                }
            }
            catch (Exception ex)
            {
                ret = 1004;
                ErrMessage = ex.Message;
                if (OwnsTransaction)
                {
                    RollbackLoaderTransaction(out string RollbackErr);
                    AppendRollbackError(ref ErrMessage, RollbackErr);
                }
            }
            finally
            {
                if (OwnsTransaction && ret != 0 && CurrentTransaction != null)
                {
                    RollbackLoaderTransaction(out string RollbackErr);
                    AppendRollbackError(ref ErrMessage, RollbackErr);
                }
            }
            return (ret);
        }

        /// <summary>
        /// Removes all version 0 link rows of the area. It opens no transaction of its own, and any
        /// exception is returned as 1004.
        /// </summary>
        public int DeleteAreaDictionaries(int AreaCode, out string ErrMessage)
        {
            int ret = 0;
            ErrMessage = null;
            using (var cmd = CreateCommand())
            {
                try
                {
                    cmd.CommandText = "Delete from MSHShtArLinks Where VersionCode=0 and ShtArLinkRef = ?";
                    var pAreaRef = CreateParameter();
                    pAreaRef.Value = Convert.ToInt32(AreaCode);
                    cmd.Parameters.Add(pAreaRef);
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    ret = 1004;
                    ErrMessage = ex.Message;
                }
            }
            return (ret);
        }

        /// <summary>
        /// Inserts one MSHGeneral row per new value with its short name, type and the current time.
        /// After each insert it reads the generated key, maps the value's old code to it in
        /// GnMapping, moves the old code into LoadedValCode and sets ValCode to the new key. Rows
        /// are written without a transaction of this method's own.
        /// </summary>
        public int AddGnStep1(List<MShDicValue> NewGnList, Dictionary<string, string> GnMapping, out string ErrMessage)
        {
            int ret = 0;
            ErrMessage = null;
            if (IsOpen)
            {
                try
                {
                    string NewValCode;
                    using (var cmd = CreateCommand())
                    using (var cmdLastId = CreateCommand())
                    {
                        cmd.CommandText = "insert into MSHGeneral (GnStartName, GnType, GnBegDate) values(?, ?, ?)";
                        var pName = CreateParameter();
                        SetParameterDbType(pName, "TEXT", null);
                        cmd.Parameters.Add(pName);
                        var pGtype = CreateParameter();
                        SetParameterDbType(pGtype, "INTEGER", null);
                        cmd.Parameters.Add(pGtype);
                        var pDate = CreateParameter();
                        SetParameterDbType(pDate, "DATETIME", null);
                        cmd.Parameters.Add(pDate);

                        // The identity query must run right after each insert, on the same
                        // connection, to return that row's key.
                        cmdLastId.CommandText = GetLastInsertedIdentitySql();
                        for (int i = 0; i < NewGnList.Count; i++)
                        {
                            pName.Value = NewGnList[i].GetShortName();
                            pGtype.Value = NewGnList[i].GetGnType();
                            pDate.Value = DateTime.Now;
                            cmd.ExecuteNonQuery();
                            var scalarResult = cmdLastId.ExecuteScalar();
                            // A missing key stops the loop with 9052; values before it stay
                            // inserted and remapped, and later ones are not inserted.
                            if (scalarResult == null || scalarResult == DBNull.Value)
                            {
                                ret = 9052;
                                ErrMessage = "Не удалось получить код после вставки строки в таблицу БД";
                                break;
                            }
                            NewValCode = Convert.ToString(scalarResult);
                            // The mapping is keyed by the old code, so a repeated old code keeps
                            // only its last new key.
                            GnMapping[NewGnList[i].ValCode] = NewValCode;
                            NewGnList[i].LoadedValCode = NewGnList[i].ValCode;
                            NewGnList[i].ValCode = NewValCode;
                        }
                    }
                }
                catch (Exception ex)
                {
                    ret = 1005;
                    ErrMessage = ex.Message;
                }
            }
            else
            {
                ret = 1002;
                ErrMessage = "БД не открыта";
            }
            return (ret);
        }

        private string GetLastInsertedIdentitySql()
        {
            if (DbEngine == MShDbEngine.SQLite)
                return "SELECT last_insert_rowid()";
            return "SELECT @@IDENTITY";
        }

        /// <summary>
        /// Reports in IsExists whether MSHModelConfig exists and creates it only when
        /// CreateIfMissing is set. A failed existence check returns its code with IsExists false,
        /// and IsExists becomes true only after a successful create.
        /// </summary>
        private int EnsureModelConfigTable(bool CreateIfMissing, out bool IsExists, out string ErrMessage)
        {
            int ret = 0;
            ErrMessage = null;
            IsExists = false;
            ret = IsObjExists("TABLE", "MSHModelConfig", out IsExists, out ErrMessage);
            if (ret != 0 || IsExists || !CreateIfMissing)
                return ret;
            ret = RunSQL("CREATE TABLE MSHModelConfig (ConfigName TEXT(255), ConfigValue LONGTEXT)", out ErrMessage);
            if (ret == 0)
                IsExists = true;
            return ret;
        }

        /// <summary>
        /// Reads one configuration value by name. A missing table or a missing row is not an error:
        /// the method returns 0 with ConfigValue null. A blank name returns 7015, a closed database
        /// 1002, and an exception 1001.
        /// </summary>
        public int ModelConfigValueLoad(string ConfigName, out string ConfigValue, out string ErrMessage)
        {
            int ret = 0;
            ConfigValue = null;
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
            try
            {
                bool ConfigTableExists;
                // The table is never created when loading; a missing table simply means there is
                // no value.
                ret = EnsureModelConfigTable(false, out ConfigTableExists, out ErrMessage);
                if (ret != 0 || !ConfigTableExists)
                    return ret;
                using (var cmd = CreateCommand())
                {
                    cmd.CommandText = "SELECT ConfigValue FROM MSHModelConfig WHERE ConfigName = ?";
                    var pName = CreateParameter();
                    SetParameterValue(pName, "TEXT", ConfigName);
                    cmd.Parameters.Add(pName);
                    object scalarResult = cmd.ExecuteScalar();
                    if (scalarResult != null && scalarResult != DBNull.Value)
                        ConfigValue = Convert.ToString(scalarResult);
                }
            }
            catch (Exception ex)
            {
                ret = 1001;
                ErrMessage = ex.Message;
            }
            return ret;
        }

        /// <summary>
        /// Saves through ModelConfigValueSave. When the database is closed, it opens it just for
        /// this call, saves only if the open returned 0, and closes it afterwards. When it is
        /// already open, it saves on the current connection.
        /// </summary>
        public int ModelConfigValueSaveOpn(string ConfigName, string ConfigValue, out string ErrMessage)
        {
            int ret = 0;
            ErrMessage = null;
            if (!IsOpen)
            {
                using (this.OpenDB(out ret, out ErrMessage))
                {
                    try
                    {
                        if (ret == 0)
                            ret = ModelConfigValueSave(ConfigName, ConfigValue, out ErrMessage);
                    }
                    catch (Exception ex)
                    {
                        ret = 1001;
                        ErrMessage = ex.Message;
                    }
                    // CloseDB runs even after a save failure, since the catch above keeps the
                    // exception inside the using block.
                    CloseDB(ref ErrMessage);
                }
                System.GC.Collect();
                System.GC.Collect();
            }
            else
                ret = ModelConfigValueSave(ConfigName, ConfigValue, out ErrMessage);
            return ret;
        }
    }
}
