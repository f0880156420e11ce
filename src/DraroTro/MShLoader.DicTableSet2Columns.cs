/*
 * Creates and upgrades the "Set 2" dictionary tables and their views for either SQLite or the
 * other engine. It sends generated SQL through RunSQL and reports each step as an int code, 0
 * meaning success, with ErrMessage set by the step that failed. CreateDicTableSet2Table builds a
 * missing table; for an existing one it delegates to EnsureDicTableSet2BaseColumns, which adds the
 * missing key, language and date columns and backfills null dates. When a field moves between
 * tables, CopyDicTableSet2MovedColumnData first inserts the missing owner rows into the target and
 * only then copies the values, matching rows on key and, where both sides have them, on language
 * and dates. DropDicTableSet2ObsoleteColumns removes columns that left the field list, and on
 * SQLite falls back to rebuilding the table through a temporary copy. CreateOrReplaceViews then
 * builds one Hist view per table and a combined view that left-joins them all to the first table.
 */
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using NLog;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace ElveBex.DraroTro
{
    internal partial class MShLoader
    {
        /// <summary>
        /// Returns 0 or the first nonzero code, from either the existence check or the SQL run.
        /// IsMain selects the layout. The main table takes its code type from CodeFieldType and a
        /// UNIQUE constraint on the code column alone, so it holds one row per code. A set table
        /// takes the code type from KeyType, gets its own counter column and only a non-unique
        /// index on the code, so several of its rows may share one code.
        /// </summary>
        private int CreateDicTableSet2Table(MShDicTableName DicTable, bool IsMain, string KeyType, out string ErrMessage)
        {
            ErrMessage = null;
            int Code;
            bool Exists;
            // The existence check must succeed before either branch runs; if it fails, its code is
            // returned and nothing is created.
            Code = IsObjExists("TABLE", DicTable.TableName, out Exists, out ErrMessage);
            if (Code != 0)
                return Code;

            // An existing table is never recreated. It is upgraded in place instead, so repeated
            // loads add only what is missing.
            if (Exists)
                return EnsureDicTableSet2BaseColumns(DicTable, IsMain, KeyType, out ErrMessage);

            List<string> Columns = new List<string>();
            if (IsMain)
            {
                Columns.Add(Q(DicTable.CodeFieldName) + " " + ToSqlFieldType(DicTable.CodeFieldType));
                if (DicTable.IsLang && !string.IsNullOrWhiteSpace(DicTable.LangFieldName))
                    Columns.Add(Q(DicTable.LangFieldName) + " TEXT(255) DEFAULT \"RUS\"");
                if (!string.IsNullOrWhiteSpace(DicTable.BegDateFieldName))
                    Columns.Add(Q(DicTable.BegDateFieldName) + " DATE DEFAULT " + GetDicTableSet2BegDateDefaultSql());
                if (!string.IsNullOrWhiteSpace(DicTable.EndDateFieldName))
                    Columns.Add(Q(DicTable.EndDateFieldName) + " DATE DEFAULT " + GetDicTableSet2EndDateDefaultSql());
                // The constraint name is built from the table name, e.g. Goods_KeyCodeConstraint
                // for table Goods. Language and date columns are not part of it.
                Columns.Add("CONSTRAINT " + Q(DicTable.TableName + "_KeyCodeConstraint") + " UNIQUE (" + Q(DicTable.CodeFieldName) + ")");
                Code = RunSQL("CREATE TABLE " + Q(DicTable.TableName) + "(" + string.Join(", ", Columns) + ")", out ErrMessage);
            }
            else
            {
                // The counter column is named after the table, e.g. GoodsID for table Goods.
                Columns.Add(Q(DicTable.TableName + "ID") + " COUNTER");
                Columns.Add(Q(DicTable.CodeFieldName) + " " + ToSqlFieldType(KeyType));
                if (DicTable.IsLang && !string.IsNullOrWhiteSpace(DicTable.LangFieldName))
                    Columns.Add(Q(DicTable.LangFieldName) + " TEXT(255) DEFAULT \"RUS\"");
                if (!string.IsNullOrWhiteSpace(DicTable.BegDateFieldName))
                    Columns.Add(Q(DicTable.BegDateFieldName) + " DATE DEFAULT " + GetDicTableSet2BegDateDefaultSql());
                if (!string.IsNullOrWhiteSpace(DicTable.EndDateFieldName))
                    Columns.Add(Q(DicTable.EndDateFieldName) + " DATE DEFAULT " + GetDicTableSet2EndDateDefaultSql());
                Code = RunSQL("CREATE TABLE " + Q(DicTable.TableName) + "(" + string.Join(", ", Columns) + ")", out ErrMessage);
                // The index is created only after CREATE TABLE succeeds. SQLite index names are
                // database-wide, so there the name carries the table prefix (Goods_RefIndex). The
                // other engine uses the plain name RefIndex on each table, which is the form
                // DropDicTableSet2Column drops.
                if (Code == 0)
                    Code = RunSQL("CREATE INDEX " + (DbEngine == MShDbEngine.SQLite ? Q(DicTable.TableName + "_RefIndex") : "RefIndex") + " ON " + Q(DicTable.TableName) + "(" + Q(DicTable.CodeFieldName) + ")", out ErrMessage);
            }
            return Code;
        }

        /// <summary>
        /// Дополняет уже существующую таблицу Set 2 обязательными служебными/временными колонками.
        /// </summary>
        private int EnsureDicTableSet2BaseColumns(MShDicTableName DicTable, bool IsMain, string KeyType, out string ErrMessage)
        {
            int Code = 0;
            ErrMessage = null;

            // Mirrors the create branch for an existing table: the code column uses CodeFieldType
            // on the main table and KeyType otherwise. Only columns are added here; the counter
            // column, the unique constraint and RefIndex of the create branch are not. Each step
            // stops at the first nonzero code.
            Code = AddDicTableSet2ColumnIfMissing(DicTable.TableName, DicTable.CodeFieldName, IsMain ? DicTable.CodeFieldType : KeyType, out ErrMessage);
            if (Code != 0)
                return Code;

            if (DicTable.IsLang && !string.IsNullOrWhiteSpace(DicTable.LangFieldName))
            {
                // Unlike the date columns below, existing rows get no language value written into
                // this column.
                Code = AddDicTableSet2ColumnIfMissing(DicTable.TableName, DicTable.LangFieldName, "TEXT", out ErrMessage);
                if (Code != 0)
                    return Code;
            }

            if (!string.IsNullOrWhiteSpace(DicTable.BegDateFieldName))
            {
                Code = EnsureDicTableSet2DateColumn(DicTable.TableName, DicTable.BegDateFieldName, false, out ErrMessage);
                if (Code != 0)
                    return Code;
            }

            if (!string.IsNullOrWhiteSpace(DicTable.EndDateFieldName))
            {
                Code = EnsureDicTableSet2DateColumn(DicTable.TableName, DicTable.EndDateFieldName, true, out ErrMessage);
                if (Code != 0)
                    return Code;
            }

            return Code;
        }

        /// <summary>
        /// Adds the date column if it is absent, then fills each null in it with the same default
        /// the create branch uses. A null date would fail both comparisons in the Hist view filter
        /// and hide the row from every version.
        /// </summary>
        private int EnsureDicTableSet2DateColumn(string TableName, string FieldName, bool IsEndDate, out string ErrMessage)
        {
            int Code = AddDicTableSet2ColumnIfMissing(TableName, FieldName, "DATE", out ErrMessage);
            if (Code != 0)
                return Code;

            // Runs even when the column already existed, so nulls left in older data are filled
            // too. Where there are no nulls it changes nothing.
            Code = RunSQL("UPDATE " + Q(TableName) +
                          " SET " + Q(FieldName) + " = " + (IsEndDate ? GetDicTableSet2EndDateDefaultSql() : GetDicTableSet2BegDateDefaultSql()) +
                          " WHERE " + Q(FieldName) + " IS NULL", out ErrMessage);
            return Code;
        }

        /// <summary>
        /// The returned text is embedded both in DEFAULT clauses and in UPDATE statements, so it
        /// must stay a valid expression in each context on each engine.
        /// </summary>
        private string GetDicTableSet2BegDateDefaultSql()
        {
            return DbEngine == MShDbEngine.SQLite ? "CURRENT_TIMESTAMP" : "Now()";
        }

        /// <summary>
        /// A quoted date literal on SQLite and a DateSerial call otherwise; both give the same
        /// fixed end date.
        /// </summary>
        private string GetDicTableSet2EndDateDefaultSql()
        {
            return DbEngine == MShDbEngine.SQLite ? "'2999-12-31'" : "DateSerial(2999,12,31)";
        }

        /// <summary>
        /// Returns 0 and does nothing when the table or field name is blank. Returns 1044 with a
        /// message when the column list cannot be read. Names compare case-insensitively, so a
        /// field "code" matches an existing "CODE" and nothing is added; ALTER TABLE runs only when
        /// no column matches.
        /// </summary>
        private int AddDicTableSet2ColumnIfMissing(string TableName, string FieldName, string FieldType, out string ErrMessage)
        {
            int Code = 0;
            ErrMessage = null;

            if (string.IsNullOrWhiteSpace(TableName) || string.IsNullOrWhiteSpace(FieldName))
                return Code;

            List<string> Columns = GetTableCOlumns(TableName);
            if (Columns == null)
            {
                Code = 1044;
                ErrMessage = "Ошибка получения списка полей таблицы " + TableName;
                return Code;
            }

            if (!Columns.Any(c => c != null && c.Equals(FieldName, StringComparison.OrdinalIgnoreCase)))
                Code = RunSQL("ALTER TABLE " + Q(TableName) + " ADD COLUMN " + Q(FieldName) + " " + ToSqlFieldType(FieldType), out ErrMessage);

            return Code;
        }

        /// <summary>
        /// Copies one column into another within the same table, filling only rows where the target
        /// is null, so repeated runs never overwrite values already there. Unlike
        /// AddDicTableSet2ColumnIfMissing, blank names, an unreadable column list or a missing
        /// source or target column all return 0 with no change.
        /// </summary>
        private int CopyDicTableSet2ColumnData(string TableName, string OldFieldName, string NewFieldName, out string ErrMessage)
        {
            int Code = 0;
            ErrMessage = null;

            if (string.IsNullOrWhiteSpace(TableName) || string.IsNullOrWhiteSpace(OldFieldName) || string.IsNullOrWhiteSpace(NewFieldName))
                return Code;

            List<string> Columns = GetTableCOlumns(TableName);
            if (Columns == null)
                return Code;

            bool OldExists = Columns.Any(c => c != null && c.Equals(OldFieldName, StringComparison.OrdinalIgnoreCase));
            bool NewExists = Columns.Any(c => c != null && c.Equals(NewFieldName, StringComparison.OrdinalIgnoreCase));
            if (OldExists && NewExists)
                Code = RunSQL("UPDATE " + Q(TableName) + " SET " + Q(NewFieldName) + " = " + Q(OldFieldName) + " WHERE " + Q(NewFieldName) + " IS NULL", out ErrMessage);

            return Code;
        }

        /// <summary>
        /// Переносит значения поля при его перемещении в другую таблицу Set 2.
        /// </summary>
        private int CopyDicTableSet2MovedColumnData(MShLoader.DicTableSet2Schema Schema, List<MShDicTableName> OldTables, DicTableSet2Field OldField, DicTableSet2Field NewField, out string ErrMessage)
        {
            // Every precondition that fails returns the current code: a null schema or field, a
            // blank name, a missing table, column list, column, table definition or key column.
            // That code is 0 unless an existence check itself failed, so a move that cannot be
            // carried out is skipped rather than reported as an error.
            MShDicTableName OldTable;
            MShDicTableName NewTable;
            int Code = 0;
            ErrMessage = null;

            if (Schema == null || OldField == null || NewField == null ||
                string.IsNullOrWhiteSpace(OldField.TableName) || string.IsNullOrWhiteSpace(OldField.FieldName) ||
                string.IsNullOrWhiteSpace(NewField.TableName) || string.IsNullOrWhiteSpace(NewField.FieldName))
                return Code;

            bool OldTableExists;
            Code = IsObjExists("TABLE", OldField.TableName, out OldTableExists, out ErrMessage);
            if (Code != 0 || !OldTableExists)
                return Code;

            bool NewTableExists;
            Code = IsObjExists("TABLE", NewField.TableName, out NewTableExists, out ErrMessage);
            if (Code != 0 || !NewTableExists)
                return Code;

            List<string> OldColumns = GetTableCOlumns(OldField.TableName);
            List<string> NewColumns = GetTableCOlumns(NewField.TableName);
            if (OldColumns == null || NewColumns == null)
                return Code;

            bool OldFieldExists = OldColumns.Any(c => c != null && c.Equals(OldField.FieldName, StringComparison.OrdinalIgnoreCase));
            bool NewFieldExists = NewColumns.Any(c => c != null && c.Equals(NewField.FieldName, StringComparison.OrdinalIgnoreCase));
            if (!OldFieldExists || !NewFieldExists)
                return Code;

            // The source definition is looked up in OldTables and the target definition in the
            // current Schema.Tables. Each side is therefore matched using the key, language and
            // date field names from its own schema.
            OldTable = FindDicTableSet2OldTable(OldTables, OldField.TableName);
            NewTable = FindDicTableSet2OldTable(Schema.Tables, NewField.TableName);

            if (OldTable == null || NewTable == null || string.IsNullOrWhiteSpace(OldTable.CodeFieldName) || string.IsNullOrWhiteSpace(NewTable.CodeFieldName))
                return Code;

            // Both owner key columns must physically exist, because the insert and the update pair
            // rows on them.
            bool OldOwnerKeyExists = OldColumns.Any(c => c != null && c.Equals(OldTable.CodeFieldName, StringComparison.OrdinalIgnoreCase));
            bool NewOwnerKeyExists = NewColumns.Any(c => c != null && c.Equals(NewTable.CodeFieldName, StringComparison.OrdinalIgnoreCase));
            if (!OldOwnerKeyExists || !NewOwnerKeyExists)
                return Code;

            // Перед копированием поля вставляем отсутствующие записи-владельцы в новую таблицу.
            // Иначе UPDATE ничего не найдет и данные поля не перенесутся.
            Code = InsertDicTableSet2MissingMovedRows(OldTable, NewTable, OldColumns, NewColumns, out ErrMessage);
            // An insert failure returns before the update runs.
            if (Code != 0)
                return Code;

            Code = UpdateDicTableSet2MovedColumn(OldTable, NewTable, OldField, NewField, OldColumns, NewColumns, out ErrMessage);
            return Code;
        }

        /// <summary>
        /// Вставляет записи-владельцы в новую таблицу, если записи с таким ключом и(или) языком
        /// и(или) датами начала-окончания пока отсутствуют.
        /// </summary>
        private int InsertDicTableSet2MissingMovedRows(MShDicTableName OldTable, MShDicTableName NewTable, List<string> OldColumns, List<string> NewColumns, out string ErrMessage)
        {
            // Builds three parallel pieces: the target column list, the source expressions in the
            // same order, and the NOT EXISTS match condition. Each optional part is appended to
            // all three together so their positions stay aligned. Example: if only the target has
            // a language column, it inserts (key, language) from (source key, 'RUS') and skips
            // keys already present with language 'RUS'.
            int Code = 0;
            ErrMessage = null;

            string OldKeyAlias = AC("S", OldTable.CodeFieldName);
            string NewKeyAlias = AC("T", NewTable.CodeFieldName);
            string InsertColumns = Q(NewTable.CodeFieldName);
            string SelectColumns = OldKeyAlias;
            string ExistsCondition = NewKeyAlias + " = " + OldKeyAlias;

            if (NewTable.IsLang && !string.IsNullOrWhiteSpace(NewTable.LangFieldName) &&
                NewColumns.Any(c => c != null && c.Equals(NewTable.LangFieldName, StringComparison.OrdinalIgnoreCase)))
            {
                InsertColumns += ", " + Q(NewTable.LangFieldName);
                // With no usable language column on the source, every copied owner row gets the
                // constant 'RUS', the same value the create branch uses as the column default.
                string OldLangExpr = "'RUS'";
                if (OldTable.IsLang && !string.IsNullOrWhiteSpace(OldTable.LangFieldName) &&
                    OldColumns.Any(c => c != null && c.Equals(OldTable.LangFieldName, StringComparison.OrdinalIgnoreCase)))
                    OldLangExpr = AC("S", OldTable.LangFieldName);
                SelectColumns += ", " + OldLangExpr;
                ExistsCondition += " AND " + AC("T", NewTable.LangFieldName) + " = " + OldLangExpr;
            }

            // Dates are copied and matched only when both tables have both begin and end columns.
            // Otherwise the date columns are left out of the insert, and matching uses the key,
            // plus language where it applies.
            bool NewHasDates = !string.IsNullOrWhiteSpace(NewTable.BegDateFieldName) && NewColumns.Any(c => c != null && c.Equals(NewTable.BegDateFieldName, StringComparison.OrdinalIgnoreCase)) &&
                               !string.IsNullOrWhiteSpace(NewTable.EndDateFieldName) && NewColumns.Any(c => c != null && c.Equals(NewTable.EndDateFieldName, StringComparison.OrdinalIgnoreCase));
            bool OldHasDates = !string.IsNullOrWhiteSpace(OldTable.BegDateFieldName) && OldColumns.Any(c => c != null && c.Equals(OldTable.BegDateFieldName, StringComparison.OrdinalIgnoreCase)) &&
                               !string.IsNullOrWhiteSpace(OldTable.EndDateFieldName) && OldColumns.Any(c => c != null && c.Equals(OldTable.EndDateFieldName, StringComparison.OrdinalIgnoreCase));
            if (NewHasDates && OldHasDates)
            {
                InsertColumns += ", " + Q(NewTable.BegDateFieldName) + ", " + Q(NewTable.EndDateFieldName);
                SelectColumns += ", " + AC("S", OldTable.BegDateFieldName) + ", " + AC("S", OldTable.EndDateFieldName);
                ExistsCondition += " AND " + AC("T", NewTable.BegDateFieldName) + " = " + AC("S", OldTable.BegDateFieldName);
                ExistsCondition += " AND " + AC("T", NewTable.EndDateFieldName) + " = " + AC("S", OldTable.EndDateFieldName);
            }

            // DISTINCT collapses source rows that repeat the same key, language and date
            // combination, and rows with a null source key are skipped. NOT EXISTS leaves owners
            // that are already present alone, so rerunning the insert adds no duplicates.
            string InsertSql = "INSERT INTO " + Q(NewTable.TableName) + " (" + InsertColumns + ") " +
                               "SELECT DISTINCT " + SelectColumns + " FROM " + Q(OldTable.TableName) + " AS S " +
                               "WHERE " + OldKeyAlias + " IS NOT NULL " +
                               "AND NOT EXISTS (SELECT 1 FROM " + Q(NewTable.TableName) + " AS T WHERE " + ExistsCondition + ")";
            Code = RunSQL(InsertSql, out ErrMessage);
            return Code;
        }

        private int UpdateDicTableSet2MovedColumn(MShDicTableName OldTable, MShDicTableName NewTable, DicTableSet2Field OldField, DicTableSet2Field NewField, List<string> OldColumns, List<string> NewColumns, out string ErrMessage)
        {
            // Condition pairs source and target rows; AssignCondition is the same pairing plus a
            // non-null source value. Both are always extended in step. Language has three cases:
            // if both sides have a language column, the two must be equal; if only the target has
            // one, only target rows with 'RUS' receive values; if only the source has one, only
            // source rows with 'RUS' supply them.
            int Code = 0;
            ErrMessage = null;

            string OldKeyAlias = AC("S", OldTable.CodeFieldName);
            string NewKeyAlias = AC("T", NewTable.CodeFieldName);
            string Condition = OldKeyAlias + " = " + NewKeyAlias;
            string AssignCondition = Condition + " AND " + AC("S", OldField.FieldName) + " IS NOT NULL";

            if (NewTable.IsLang && !string.IsNullOrWhiteSpace(NewTable.LangFieldName) &&
                NewColumns.Any(c => c != null && c.Equals(NewTable.LangFieldName, StringComparison.OrdinalIgnoreCase)))
            {
                if (OldTable.IsLang && !string.IsNullOrWhiteSpace(OldTable.LangFieldName) &&
                    OldColumns.Any(c => c != null && c.Equals(OldTable.LangFieldName, StringComparison.OrdinalIgnoreCase)))
                {
                    Condition += " AND " + AC("S", OldTable.LangFieldName) + " = " + AC("T", NewTable.LangFieldName);
                    AssignCondition += " AND " + AC("S", OldTable.LangFieldName) + " = " + AC("T", NewTable.LangFieldName);
                }
                else
                {
                    Condition += " AND " + AC("T", NewTable.LangFieldName) + " = 'RUS'";
                    AssignCondition += " AND " + AC("T", NewTable.LangFieldName) + " = 'RUS'";
                }
            }
            else if (OldTable.IsLang && !string.IsNullOrWhiteSpace(OldTable.LangFieldName) &&
                     OldColumns.Any(c => c != null && c.Equals(OldTable.LangFieldName, StringComparison.OrdinalIgnoreCase)))
            {
                Condition += " AND " + AC("S", OldTable.LangFieldName) + " = 'RUS'";
                AssignCondition += " AND " + AC("S", OldTable.LangFieldName) + " = 'RUS'";
            }

            // Dates narrow the match only when both tables have both date columns. This mirrors
            // the insert step, so the owner rows inserted there are the rows matched here.
            bool NewHasOldDates = !string.IsNullOrWhiteSpace(NewTable.BegDateFieldName) && NewColumns.Any(c => c != null && c.Equals(NewTable.BegDateFieldName, StringComparison.OrdinalIgnoreCase)) &&
                                  !string.IsNullOrWhiteSpace(NewTable.EndDateFieldName) && NewColumns.Any(c => c != null && c.Equals(NewTable.EndDateFieldName, StringComparison.OrdinalIgnoreCase));
            bool OldHasOldDates = !string.IsNullOrWhiteSpace(OldTable.BegDateFieldName) && OldColumns.Any(c => c != null && c.Equals(OldTable.BegDateFieldName, StringComparison.OrdinalIgnoreCase)) &&
                                  !string.IsNullOrWhiteSpace(OldTable.EndDateFieldName) && OldColumns.Any(c => c != null && c.Equals(OldTable.EndDateFieldName, StringComparison.OrdinalIgnoreCase));
            if (NewHasOldDates && OldHasOldDates)
            {
                Condition += " AND " + AC("S", OldTable.BegDateFieldName) + " = " + AC("T", NewTable.BegDateFieldName);
                Condition += " AND " + AC("S", OldTable.EndDateFieldName) + " = " + AC("T", NewTable.EndDateFieldName);
                AssignCondition += " AND " + AC("S", OldTable.BegDateFieldName) + " = " + AC("T", NewTable.BegDateFieldName);
                AssignCondition += " AND " + AC("S", OldTable.EndDateFieldName) + " = " + AC("T", NewTable.EndDateFieldName);
            }

            string UpdateSql;
            // SQLite's UPDATE is written without a join, so the value comes from a correlated
            // subquery. LIMIT 1 picks a single row when several source rows match, and EXISTS
            // limits the update to target rows that have a non-null source value.
            if (DbEngine == MShDbEngine.SQLite)
            {
                string ValueSql = "SELECT " + AC("S", OldField.FieldName) + " FROM " + Q(OldTable.TableName) + " AS S WHERE " + AssignCondition + " LIMIT 1";
                UpdateSql = "UPDATE " + Q(NewTable.TableName) + " AS T SET " + Q(NewField.FieldName) + " = (" + ValueSql + ")" +
                            " WHERE " + AC("T", NewField.FieldName) + " IS NULL AND EXISTS (SELECT 1 FROM " + Q(OldTable.TableName) + " AS S WHERE " + AssignCondition + ")";
            }
            else
            {
                // In both forms only target cells that are still null are filled, so values
                // already in the new column are kept over the moved data.
                UpdateSql = "UPDATE " + Q(NewTable.TableName) + " AS T INNER JOIN " + Q(OldTable.TableName) + " AS S ON " + Condition +
                            " SET " + AC("T", NewField.FieldName) + " = " + AC("S", OldField.FieldName) +
                            " WHERE " + AC("T", NewField.FieldName) + " IS NULL AND " + AC("S", OldField.FieldName) + " IS NOT NULL";
            }
            Code = RunSQL(UpdateSql, out ErrMessage);
            return Code;
        }

        /// <summary>
        /// Drops columns of TableName that appear in OldFields for this table but whose name
        /// appears nowhere in NewFields. The keep test matches field names across all tables in
        /// NewFields, not per table, so a field that moved to another table under the same name is
        /// kept here. Null OldFields or an unreadable column list return 0, and the first failed
        /// drop stops the loop.
        /// </summary>
        private int DropDicTableSet2ObsoleteColumns(string TableName, List<DicTableSet2Field> OldFields, List<DicTableSet2Field> NewFields, out string ErrMessage)
        {
            int Code = 0;
            ErrMessage = null;

            if (OldFields == null || string.IsNullOrWhiteSpace(TableName))
                return Code;

            List<string> Columns = GetTableCOlumns(TableName);
            if (Columns == null)
                return Code;

            // Grouping by name case-insensitively leaves one entry per column, so a column listed
            // twice is dropped only once.
            List<DicTableSet2Field> OldTableFields = OldFields
                .Where(f => f != null && f.TableName != null && f.TableName.Equals(TableName, StringComparison.OrdinalIgnoreCase))
                .GroupBy(f => f.FieldName, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();

            foreach (DicTableSet2Field OldField in OldTableFields)
            {
                if (OldField == null || string.IsNullOrWhiteSpace(OldField.FieldName))
                    continue;

                bool KeepField = NewFields != null && NewFields.Any(f => f != null && f.FieldName != null && f.FieldName.Equals(OldField.FieldName, StringComparison.OrdinalIgnoreCase));
                bool FieldExists = Columns.Any(c => c != null && c.Equals(OldField.FieldName, StringComparison.OrdinalIgnoreCase));
                if (KeepField || !FieldExists)
                    continue;

                Code = DropDicTableSet2Column(TableName, OldField.FieldName, out ErrMessage);
                if (Code != 0)
                    return Code;

                // Keeps the cached column list in step with the table after each successful drop.
                Columns.RemoveAll(c => c != null && c.Equals(OldField.FieldName, StringComparison.OrdinalIgnoreCase));
            }

            return Code;
        }

        private int DropDicTableSet2Column(string TableName, string FieldName, out string ErrMessage)
        {
            // The results of the index drops are ignored, so a missing index never blocks the
            // column drop.
            int Code;

            // Перед удалением поля удаляем служебный индекс RefIndex.
            if (DbEngine == MShDbEngine.SQLite)
                RunSQL("DROP INDEX IF EXISTS " + Q(TableName + "_RefIndex"), out _);
            else
                RunSQL("DROP INDEX RefIndex ON " + Q(TableName), out _);

            // If the direct DROP COLUMN fails on SQLite, the table is rebuilt without the column
            // instead. When the rebuild fails without its own message, the first error message is
            // reported. On the other engine the DROP COLUMN result is returned as is.
            Code = RunSQL("ALTER TABLE " + Q(TableName) + " DROP COLUMN " + Q(FieldName), out ErrMessage);
            if (Code != 0 && DbEngine == MShDbEngine.SQLite)
            {
                string FirstErrMessage = ErrMessage;
                Code = RebuildSqliteTableWithoutColumn(TableName, FieldName, out ErrMessage);
                if (Code != 0 && string.IsNullOrWhiteSpace(ErrMessage))
                    ErrMessage = FirstErrMessage;
            }
            return Code;
        }

        /// <summary>
        /// Recreates a SQLite table without one column: it copies the other columns into a
        /// temporary table, drops the original and renames the copy. Each kept column keeps its
        /// declared type (TEXT if none is declared), NOT NULL and default value. Any primary-key
        /// column is redeclared as INTEGER PRIMARY KEY.
        /// </summary>
        private int RebuildSqliteTableWithoutColumn(string TableName, string FieldName, out string ErrMessage)
        {
            int Code = 0;
            ErrMessage = null;

            System.Data.DataTable Dt;
            Code = SQLToDataTable("PRAGMA table_info(" + Q(TableName) + ")", out Dt, out ErrMessage);
            // A failed query keeps its own code. A successful query with no rows, which table_info
            // returns for an unknown table, maps to 1044.
            if (Code != 0 || Dt == null || Dt.Rows.Count == 0)
                return (Code == 0) ? 1044 : Code;

            List<string> KeepColumns = new List<string>();
            List<string> ColumnDefs = new List<string>();
            foreach (DataRow Row in Dt.Rows)
            {
                string ColumnName = Convert.ToString(Row["name"]);
                if (ColumnName.Equals(FieldName, StringComparison.OrdinalIgnoreCase))
                    continue;

                string ColumnType = Convert.ToString(Row["type"]);
                string NotNull = Convert.ToString(Row["notnull"]);
                string DefaultValue = Convert.ToString(Row["dflt_value"]);
                string PkPos = Convert.ToString(Row["pk"]);

                KeepColumns.Add(ColumnName);
                string Def = Q(ColumnName) + " " + (string.IsNullOrWhiteSpace(ColumnType) ? "TEXT" : ColumnType);
                if (PkPos != null && PkPos != "0")
                    Def = Q(ColumnName) + " INTEGER PRIMARY KEY";
                if (NotNull == "1")
                    Def += " NOT NULL";
                if (!string.IsNullOrWhiteSpace(DefaultValue))
                    Def += " DEFAULT " + DefaultValue;
                ColumnDefs.Add(Def);
            }

            System.Data.DataTable IdxDt;
            // Only unique indexes that come from a UNIQUE constraint (origin "u") are carried
            // over, written as table-level UNIQUE clauses with their columns in seqno order. A
            // constraint that includes the dropped column is left out. Other indexes are not
            // recreated.
            if (SQLToDataTable("PRAGMA index_list(" + Q(TableName) + ")", out IdxDt, out _) == 0 && IdxDt != null)
            {
                foreach (DataRow IdxRow in IdxDt.Rows)
                {
                    if (Convert.ToString(IdxRow["unique"]) != "1" || Convert.ToString(IdxRow["origin"]) != "u")
                        continue;
                    System.Data.DataTable ColDt;
                    if (SQLToDataTable("PRAGMA index_info(" + Q(Convert.ToString(IdxRow["name"])) + ")", out ColDt, out _) != 0 || ColDt == null)
                        continue;
                    List<string> UniqueColumns = ColDt.Rows.Cast<DataRow>().OrderBy(r => Convert.ToInt32(r["seqno"])).Select(r => Convert.ToString(r["name"])).ToList();
                    if (UniqueColumns.Count > 0 && !UniqueColumns.Any(c => c.Equals(FieldName, StringComparison.OrdinalIgnoreCase)))
                        ColumnDefs.Add("UNIQUE (" + string.Join(", ", UniqueColumns.Select(c => Q(c))) + ")");
                }
            }

            // When the dropped column was the only one, the table cannot be rebuilt, since CREATE
            // TABLE needs at least one column.
            if (KeepColumns.Count == 0)
            {
                ErrMessage = "Нельзя удалить последнее поле таблицы " + TableName;
                return 1044;
            }

            // The tick count makes the temporary name unlikely to clash with an existing table.
            string TempName = "__tmp_" + TableName + "_" + DateTime.Now.Ticks.ToString();
            string Columns = string.Join(", ", KeepColumns.Select(c => Q(c)));

            // The steps run in order and each stops on failure. A failure before DROP TABLE leaves
            // the original table intact, possibly with the temporary table beside it.
            Code = RunSQL("CREATE TABLE " + Q(TempName) + "(" + string.Join(", ", ColumnDefs) + ")", out ErrMessage);
            if (Code != 0) return Code;

            Code = RunSQL("INSERT INTO " + Q(TempName) + "(" + Columns + ") SELECT " + Columns + " FROM " + Q(TableName), out ErrMessage);
            if (Code != 0) return Code;

            Code = RunSQL("DROP TABLE " + Q(TableName), out ErrMessage);
            if (Code != 0) return Code;

            Code = RunSQL("ALTER TABLE " + Q(TempName) + " RENAME TO " + Q(TableName), out ErrMessage);
            return Code;
        }

        /// <summary>
        /// Each view is named after its table with "Hist" appended, and the table at index 0 is
        /// treated as the main one. The combined view reads these Hist views by those names, so it
        /// is built last, under Schema.LdViewName. The loop stops at the first failing view. An
        /// empty table list yields no combined SQL, and the method returns 0.
        /// </summary>
        private int CreateOrReplaceViews(MShDictionary Dic, MShLoader.DicTableSet2Schema Schema, out string ErrMessage)
        {
            int Code = 0;
            ErrMessage = null;

            foreach (MShDicTableName DicTable in Schema.Tables)
            {
                string HistSql = BuildDicTableSet2HistSql(Dic, Schema, DicTable, Schema.Tables.IndexOf(DicTable) == 0);
                Code = CreateOrReplaceView(DicTable.TableName + "Hist", HistSql, out ErrMessage);
                if (Code != 0)
                    return Code;
            }

            string LdSql = BuildDicTableSet2LdSql(Dic, Schema);
            if (!string.IsNullOrWhiteSpace(LdSql))
                Code = CreateOrReplaceView(Schema.LdViewName, LdSql, out ErrMessage);
            return Code;
        }

        /// <summary>
        /// Cross-joins the table with MSHVersions (VersionsJoined is fixed to true). For the main
        /// table under language filtering it also joins MSHLanguages. It then keeps rows whose
        /// dates bracket the version date: a row with begin B and end E appears for each version
        /// with B &lt;= VrDate &lt; E, so a version dated exactly E no longer sees it.
        /// </summary>
        private string BuildDicTableSet2HistSql(MShDictionary Dic, MShLoader.DicTableSet2Schema Schema, MShDicTableName DicTable, bool IsMain)
        {
            string TableName = DicTable.TableName;
            string SelectSql = "SELECT ";
            string FromSql = " FROM " + Q(TableName);
            string WhereSql = null;
            bool VersionsJoined = true;
            // Languages are joined only for the main table; set tables have their language matched
            // in the combined view instead.
            bool GroupLanguageEnabled = IsMain && Dic.IsFilterLang;

            if (VersionsJoined)
            {
                SelectSql += "MSHVersions.VrCode";
                FromSql += ", MSHVersions";
            }

            if (GroupLanguageEnabled)
            {
                SelectSql += ", MSHLanguages.LangCode";
                FromSql += ", MSHLanguages";
            }

            SelectSql += ", " + Q(TableName) + ".*";

            // Without both date field names there is no date filter, so every row repeats under
            // every version.
            if (!string.IsNullOrWhiteSpace(DicTable.BegDateFieldName) && !string.IsNullOrWhiteSpace(DicTable.EndDateFieldName))
                WhereSql = Q(TableName) + "." + Q(DicTable.BegDateFieldName) + "<=MSHVersions.VrDate AND " + Q(TableName) + "." + Q(DicTable.EndDateFieldName) + ">MSHVersions.VrDate";

            // Pairs each row only with its own LangCode from MSHLanguages, and applies only while
            // GroupLanguageEnabled is true.
            if (DicTable.IsLang && !string.IsNullOrWhiteSpace(DicTable.LangFieldName) && GroupLanguageEnabled)
            {
                string LangSql = "MSHLanguages.LangCode=" + Q(TableName) + "." + Q(DicTable.LangFieldName);
                WhereSql = string.IsNullOrWhiteSpace(WhereSql) ? LangSql : WhereSql + " AND " + LangSql;
            }

            // With no conditions the query has no WHERE clause and stays a plain cross join.
            return SelectSql + FromSql + (string.IsNullOrWhiteSpace(WhereSql) ? null : " WHERE " + WhereSql);
        }

        /// <summary>
        /// Starts from the main table's Hist view and selects its VrCode, its LangCode when
        /// languages are filtered, and its key. Each further Hist view is left-joined on key and
        /// VrCode, nesting the earlier joins in parentheses. With tables A, B and C this gives
        /// ((AHist) LEFT JOIN BHist ON ...) LEFT JOIN CHist ON ....
        /// </summary>
        private string BuildDicTableSet2LdSql(MShDictionary Dic, MShLoader.DicTableSet2Schema Schema)
        {
            if (Schema == null || Schema.Tables == null || Schema.Tables.Count == 0)
                return null;

            // Index 0 is taken as the main table, matching the IsMain choice in
            // CreateOrReplaceViews.
            MShDicTableName MainTable = Schema.Tables[0];
            string MainAlias = MainTable.TableName + "Hist";
            string SelectSql = QC(MainAlias, "VrCode");
            if (Dic.IsFilterLang) SelectSql += ", " + QC(MainAlias, "LangCode");
            SelectSql += ", " + QC(MainAlias, MainTable.CodeFieldName);

            string FromSql = Q(MainAlias);
            for (int I = 1; I < Schema.Tables.Count; I++)
            {
                MShDicTableName SetTable = Schema.Tables[I];
                string SetAlias = SetTable.TableName + "Hist";
                // The set key is compared with the main key for the same VrCode, so a set row
                // joins only its owner in that version. The left join keeps main rows that have no
                // matching set row.
                FromSql = "(" + FromSql + ") LEFT JOIN " + Q(SetAlias) +
                          " ON (" + QC(MainAlias, MainTable.CodeFieldName) + " = " + QC(SetAlias, SetTable.CodeFieldName) + ")" +
                          " AND (" + QC(MainAlias, "VrCode") + " = " + QC(SetAlias, "VrCode") + ")";
                // The main view has a LangCode column only when Dic.IsFilterLang is set, which
                // this condition also requires.
                if (SetTable.IsLang && !string.IsNullOrWhiteSpace(SetTable.LangFieldName) && Dic.IsFilterLang)
                    FromSql += " AND (" + QC(MainAlias, "LangCode") + " = " + QC(SetAlias, SetTable.LangFieldName) + ")";
            }

            // Base fields are excluded here; the version, language and key columns come from the
            // main view above. Fields repeated under the same table and name collapse to one, and
            // each field is read from its own table's Hist view.
            List<DicTableSet2Field> Fields = Schema.Fields
                .Where(f => f != null && !f.IsBaseField && !string.IsNullOrWhiteSpace(f.TableName) && !string.IsNullOrWhiteSpace(f.FieldName))
                .GroupBy(f => f.TableName + "." + f.FieldName, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();
            foreach (DicTableSet2Field Field in Fields)
                SelectSql += ", " + QC(Field.TableName + "Hist", Field.FieldName);

            return "SELECT " + SelectSql + " FROM " + FromSql;
        }
    }
}
