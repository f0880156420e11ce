/*
 * Builds the storage layout for a dictionary kept as a set of tables, creates that layout in the
 * database and removes it again. BuildDicTableSet2Schema starts from the dictionary's value in the
 * General dictionary and reads its children along a hierarchy. From them it derives a base table
 * plus optional link, attribute and language-attribute tables, each with role-tagged fields. It
 * writes the generated names back into the child values and into the dictionary, then calls
 * BuildDicTableSet2TableFields for the field descriptors. EnsureDicTableSet2Tables creates or
 * extends the tables, copies data for renamed or moved fields, and only then drops obsolete
 * columns. The drop helpers remove views before tables, and they run inside the loader's current
 * transaction when their names say so.
 */
using System;
using System.Collections.Generic; 
using Microsoft.Data.Sqlite;
using System.Data.Common;
using Npgsql;
using NpgsqlTypes;
using System.Data;
using System.Linq;
using NLog;
using static System.Net.Mime.MediaTypeNames;
using ElveBex;
using RestSharp;
using Newtonsoft.Json.Linq;
using ElveBex.Properties;
using Newtonsoft.Json;

namespace ElveBex.DraroTro
{
    internal partial class MShLoader
    {
        /// <summary>
        /// Returns null when no base table name can be found, and otherwise returns a schema whose
        /// Tables list always starts with the base table. It rewrites several members of Dic and
        /// generated attributes of DicDV and of its children, so calling it changes model state
        /// even when the schema is discarded. ChangedGnCode and ChangedGnValue let a General value
        /// that has been edited but not yet stored take the place of the stored one.
        /// MarkChangedState additionally forces generated names to be rebuilt instead of reusing
        /// stored ones.
        /// </summary>
        private DicTableSet2Schema BuildDicTableSet2Schema(
            MShFullModel FModel,
            MShDictionary Dic,
            MShDicValue DicDV,
            List<MShDicTableName> OldTables,
            string ChangedGnCode = null,
            string OldFormulaIdent = null,
            bool MarkChangedState = false,
            MShDicValue ChangedGnValue = null)
        {
            MShDictionary General = FModel.Model.General;
            DicTableSet2Schema Schema = new DicTableSet2Schema();
            // This is set before the null-return check below, so it stays true even when no schema
            // is built.
            Dic.IsFilterVers = true;

            // The edited value is used only when it belongs to this dictionary's own code;
            // otherwise attributes come from the stored DicDV. This choice does not depend on
            // MarkChangedState.
            MShDicValue GnSourceDV = ChangedGnValue != null && IsSameCode(ChangedGnCode, DicDV.ValCode) ? ChangedGnValue : DicDV;
            // Priority order is: the edited value's attribute 3, then the current FormulaIdent,
            // then the stored attribute 3, then a name derived from Dic.TableName. For example,
            // with no edit and FormulaIdent "Goods", the base name is "Goods".
            string BaseTableName = FirstNotEmpty(
                IsSameCode(ChangedGnCode, DicDV.ValCode) ? GetStringAttrVal(GnSourceDV, 3) : null,
                Dic.FormulaIdent,
                GetStringAttrVal(DicDV, 3),
                GetBaseTableNameFromDictionaryTableName(Dic.TableName));
            if (string.IsNullOrWhiteSpace(BaseTableName))
                return null;

            BaseTableName = BaseTableName.Trim();
            // Unlike GnSourceDV, forced regeneration of names also requires MarkChangedState.
            Boolean IsChangedGn = MarkChangedState && IsSameCode(ChangedGnCode, DicDV.ValCode);
            Dic.ObjCode = DicDV.ValCode;
            Dic.ObjName = FirstNotEmpty(IsChangedGn ? GetStringAttrVal(GnSourceDV, 0) : null, Dic.ObjName, GetStringAttrVal(DicDV, 0));
            Dic.ObjFullName = FirstNotEmpty(IsChangedGn ? GetStringAttrVal(GnSourceDV, 1) : null, Dic.ObjFullName, GetStringAttrVal(DicDV, 1));
            // Storing the trimmed base name here makes it the second-priority source on the next
            // build of the same dictionary.
            Dic.FormulaIdent = BaseTableName;
            // Only the first old table is taken as the previous base table, so its field names are
            // reused for the key and the date columns.
            MShDicTableName OldTableNames = OldTables != null && OldTables.Count > 0 ? OldTables[0] : null;

            // For a changed value, the key field name is always regenerated and stored names are
            // ignored. Otherwise the first non-empty name is kept, from the dictionary, then
            // attribute 7, then the old base table, then a generated name.
            string KeyCode = IsChangedGn ? GetDicTableSet2GeneratedFieldName(BaseTableName, "Code")
                : FirstNotEmpty(Dic.KeyCodeFieldName, GetStringAttrVal(DicDV, 7), OldTableNames == null ? null : OldTableNames.CodeFieldName, GetDicTableSet2GeneratedFieldName(BaseTableName, "Code"));
            // The key type falls back to "TEXT" when no source gives one. The link and attribute
            // tables below reuse it for their reference column.
            string KeyType = FirstNotEmpty(Dic.KeyCodeFieldType, GetStringAttrVal(DicDV, 8), OldTableNames == null ? null : OldTableNames.CodeFieldType, "TEXT");

            Schema.BaseTableName = BaseTableName;
            Schema.LdViewName = BaseTableName + "Ld";
            Schema.KeyCode = KeyCode;
            Schema.KeyType = KeyType;

            // This table must be added first, because other code treats Schema.Tables[0] as the
            // base table. That includes the key field in BuildDicTableSet2TableFields and the
            // IsBase flag in EnsureDicTableSet2Tables.
            MShDicTableName BaseTable = new MShDicTableName
            {
                TableName = BaseTableName,
                CodeFieldName = KeyCode,
                CodeFieldType = KeyType,
                BegDateFieldName = FirstNotEmpty(OldTableNames == null ? null : OldTableNames.BegDateFieldName, "BegDate"),
                EndDateFieldName = FirstNotEmpty(OldTableNames == null ? null : OldTableNames.EndDateFieldName, "EndDate"),
                IsLang = false,
                LangFieldName = null
            };
            Schema.Tables.Add(BaseTable);
            // The role keys attached to fields, such as "DIC:CODE", are what
            // EnsureDicTableSet2Tables matches between old and new fields to decide where data
            // must be copied.
            AddDicTableSet2Field(Schema.Fields, BaseTableName, KeyCode, KeyType, "DIC:CODE", true);
            AddDicTableSet2Field(Schema.Fields, BaseTableName, BaseTable.BegDateFieldName, "DATE", "DIC:BEGDATE", true);
            AddDicTableSet2Field(Schema.Fields, BaseTableName, BaseTable.EndDateFieldName, "DATE", "DIC:ENDDATE", true);

            string GnHierCode = null;
            // A failure to read the setting is swallowed, so the default hierarchy code below is
            // used instead.
            try { GnHierCode = ElveBex.Properties.Settings.Default.GnHierCode; } catch { }
            if (string.IsNullOrWhiteSpace(GnHierCode)) GnHierCode = "MShGenHier";

            // Selects the children of this dictionary's code in the General dictionary along the
            // chosen hierarchy. Both loops below skip an entry equal to the dictionary's own code.
            Schema.GnChild = new MShSelection(General.ObjCode, new SelectionRule
            {
                Action = "TO",
                OperationType = "CHILDS",
                IsIcl = true,
                HierCode = GnHierCode,
                Values = new List<string> { Dic.ObjCode }
            });
            Schema.GnChild.limit(FModel, true, null);

            Boolean HasLink = false;
            Boolean HasAttr = false;
            Boolean HasLangAttr = false;
            List<MShDicValue> ChildValues = new List<MShDicValue>();
            // First pass: this only collects the live children and decides which extra tables are
            // needed. Missing or deleted values are dropped here, so the second pass and
            // BuildDicTableSet2TableFields never see them. An edited child replaces its stored
            // copy, so the choice of table follows the unsaved attributes.
            foreach (var ElValue in Schema.GnChild.Status)
            {
                MShDicValue ChildDV = General.GetDicVal(ElValue);
                if (ChildDV == null || ChildDV.State == MShDicValue.DicValueState.Deleted) continue;
                if (ChangedGnValue != null && IsSameCode(ChangedGnValue.ValCode, ChildDV.ValCode)) ChildDV = ChangedGnValue;
                ChildValues.Add(ChildDV);
                if (ChildDV.ValCode != null && ChildDV.ValCode.Equals(Dic.ObjCode)) continue;
                // Attribute 2 chooses the kind. Kind 11 marks a link (hierarchy) child, and any
                // other kind goes to the language or plain attribute table.
                int Kind = GetIntAttrVal(ChildDV, 2, 0);
                if (Kind == 11) HasLink = true;
                else if (IsDicTableSet2LangAttribute(ChildDV, OldTables)) HasLangAttr = true;
                else HasAttr = true;
            }

            // With base "Goods", these names are "Goods_Link", "Goods_Attr" and "Goods_AttrLang".
            string LinkBase = BaseTableName + "_Link";
            string AttrBase = BaseTableName + "_Attr";
            string AttrLangBase = BaseTableName + "_AttrLang";
            // An extra table is added only when at least one child needs it, so Schema.Tables
            // holds the base table followed by any of the link, attribute and language tables, in
            // that order.
            if (HasLink)
            {
                MShDicTableName Old = FindDicTableSet2OldTable(OldTables, LinkBase);
                Schema.Tables.Add(new MShDicTableName
                {
                    TableName = LinkBase,
                    CodeFieldName = IsChangedGn ? GetDicTableSet2GeneratedFieldName(KeyCode, "Ref") : FirstNotEmpty(Old == null ? null : Old.CodeFieldName, GetDicTableSet2GeneratedFieldName(KeyCode, "Ref")),
                    CodeFieldType = KeyType,
                    BegDateFieldName = FirstNotEmpty(Old == null ? null : Old.BegDateFieldName, "BegDate"),
                    EndDateFieldName = FirstNotEmpty(Old == null ? null : Old.EndDateFieldName, "EndDate"),
                    IsLang = false,
                    LangFieldName = null
                });
            }
            if (HasAttr)
            {
                MShDicTableName Old = FindDicTableSet2OldTable(OldTables, AttrBase);
                Schema.Tables.Add(new MShDicTableName
                {
                    TableName = AttrBase,
                    CodeFieldName = IsChangedGn ? GetDicTableSet2GeneratedFieldName(KeyCode, "Ref") : FirstNotEmpty(Old == null ? null : Old.CodeFieldName, GetDicTableSet2GeneratedFieldName(KeyCode, "Ref")),
                    CodeFieldType = KeyType,
                    BegDateFieldName = FirstNotEmpty(Old == null ? null : Old.BegDateFieldName, "BegDate"),
                    EndDateFieldName = FirstNotEmpty(Old == null ? null : Old.EndDateFieldName, "EndDate"),
                    IsLang = false,
                    LangFieldName = null
                });
            }
            // Only the language table carries a language column; its name defaults to "LangRef"
            // unless an old table of the same name had one.
            if (HasLangAttr)
            {
                MShDicTableName Old = FindDicTableSet2OldTable(OldTables, AttrLangBase);
                Schema.Tables.Add(new MShDicTableName
                {
                    TableName = AttrLangBase,
                    CodeFieldName = IsChangedGn ? GetDicTableSet2GeneratedFieldName(KeyCode, "Ref") : FirstNotEmpty(Old == null ? null : Old.CodeFieldName, GetDicTableSet2GeneratedFieldName(KeyCode, "Ref")),
                    CodeFieldType = KeyType,
                    BegDateFieldName = FirstNotEmpty(Old == null ? null : Old.BegDateFieldName, "BegDate"),
                    EndDateFieldName = FirstNotEmpty(Old == null ? null : Old.EndDateFieldName, "EndDate"),
                    IsLang = true,
                    LangFieldName = FirstNotEmpty(Old == null ? null : Old.LangFieldName, "LangRef")
                });
            }
            Dic.IsFilterLang = HasLangAttr;

            // These are looked up in the new schema, not in the old tables. A null here means the
            // table was not created, and children of that kind are then skipped.
            MShDicTableName LinkTable = FindDicTableSet2OldTable(Schema.Tables, LinkBase);
            MShDicTableName AttrTable = FindDicTableSet2OldTable(Schema.Tables, AttrBase);
            MShDicTableName LangTable = FindDicTableSet2OldTable(Schema.Tables, AttrLangBase);
            string DescFieldName = null;

            // Second pass: fixes each child's column names and types, writes them back into the
            // child's attributes 11 to 15, and records the fields with their role keys.
            foreach (MShDicValue ChildDV in ChildValues)
            {
                if (ChildDV.ValCode != null && ChildDV.ValCode.Equals(Dic.ObjCode)) continue;
                int Kind = GetIntAttrVal(ChildDV, 2, 0);
                bool ChildIsChanged = MarkChangedState && IsSameCode(ChangedGnCode, ChildDV.ValCode);
                string ActualIdent = GetDicTableSet2ActualObjectIdent(Dic, ChildDV, ChangedGnValue, ChildIsChanged, Kind);

                if (Kind == 11)
                {
                    if (LinkTable == null) continue;
                    // A changed child always gets regenerated parent and sort field names.
                    // Otherwise the names stored in attributes 12 and 14 are kept when they are
                    // present.
                    string ParentField = ChildIsChanged ? GetDicTableSet2GeneratedFieldName(ActualIdent, "_Parent") : FirstNotEmpty(GetStringAttrVal(ChildDV, 12), GetDicTableSet2GeneratedFieldName(ActualIdent, "_Parent"));
                    string ParentType = FirstNotEmpty(GetStringAttrVal(ChildDV, 13), "TEXT");
                    string SortField = ChildIsChanged ? GetDicTableSet2GeneratedFieldName(ActualIdent, "_SortNumb") : FirstNotEmpty(GetStringAttrVal(ChildDV, 14), GetDicTableSet2GeneratedFieldName(ActualIdent, "_SortNumb"));
                    string SortType = FirstNotEmpty(GetStringAttrVal(ChildDV, 15), "INTEGER");
                    // Attribute 11 receives the table name, 12 and 13 the parent field and type,
                    // and 14 and 15 the sort field and type. BuildDicTableSet2TableFields reads
                    // them back.
                    SetGeneratedAttrVal(FModel, ChildDV, 11, LinkTable.TableName, MarkChangedState);
                    SetGeneratedAttrVal(FModel, ChildDV, 12, ParentField, MarkChangedState);
                    SetGeneratedAttrVal(FModel, ChildDV, 13, ParentType, MarkChangedState);
                    SetGeneratedAttrVal(FModel, ChildDV, 14, SortField, MarkChangedState);
                    SetGeneratedAttrVal(FModel, ChildDV, 15, SortType, MarkChangedState);
                    SyncDicTableSet2HierarchyDescription(Dic, ChildDV, ActualIdent, LinkTable.TableName, ParentField, ParentType, SortField, SortType);
                    // Every link child adds the shared code and date columns again under its own
                    // role key. EnsureDicTableSet2Tables keeps only the first entry for each
                    // column name.
                    AddDicTableSet2Field(Schema.Fields, LinkTable.TableName, LinkTable.CodeFieldName, KeyType, "H:" + ChildDV.ValCode + ":CODE", true);
                    AddDicTableSet2Field(Schema.Fields, LinkTable.TableName, LinkTable.BegDateFieldName, "DATE", "T:" + LinkTable.TableName + ":BEGDATE", true);
                    AddDicTableSet2Field(Schema.Fields, LinkTable.TableName, LinkTable.EndDateFieldName, "DATE", "T:" + LinkTable.TableName + ":ENDDATE", true);
                    AddDicTableSet2Field(Schema.Fields, LinkTable.TableName, ParentField, ParentType, "H:" + ChildDV.ValCode + ":PARENT", false);
                    AddDicTableSet2Field(Schema.Fields, LinkTable.TableName, SortField, SortType, "H:" + ChildDV.ValCode + ":SORT", false);
                    continue;
                }

                // The same test as in the first pass is repeated here, so the child lands in the
                // table that was created for it.
                MShDicTableName TargetTable = IsDicTableSet2LangAttribute(ChildDV, OldTables) ? LangTable : AttrTable;
                if (TargetTable == null) continue;
                // As for links, a changed child gets a regenerated field name, while any other
                // child keeps the name stored in attribute 12.
                string AttrField = ChildIsChanged ? GetDicTableSet2GeneratedFieldName(ActualIdent, "_Attr") : FirstNotEmpty(GetStringAttrVal(ChildDV, 12), GetDicTableSet2GeneratedFieldName(ActualIdent, "_Attr"));
                string AttrType = FirstNotEmpty(GetStringAttrVal(ChildDV, 13), "TEXT");
                SetGeneratedAttrVal(FModel, ChildDV, 11, TargetTable.TableName, MarkChangedState);
                SetGeneratedAttrVal(FModel, ChildDV, 12, AttrField, MarkChangedState);
                SetGeneratedAttrVal(FModel, ChildDV, 13, AttrType, MarkChangedState);
                SyncDicTableSet2AttributeDescription(Dic, ChildDV, ActualIdent, TargetTable.TableName, AttrField, AttrType);
                AddDicTableSet2Field(Schema.Fields, TargetTable.TableName, TargetTable.CodeFieldName, KeyType, "A:" + ChildDV.ValCode + ":CODE", true);
                if (TargetTable.IsLang) AddDicTableSet2Field(Schema.Fields, TargetTable.TableName, TargetTable.LangFieldName, "TEXT", "A:" + ChildDV.ValCode + ":LANG", true);
                AddDicTableSet2Field(Schema.Fields, TargetTable.TableName, TargetTable.BegDateFieldName, "DATE", "T:" + TargetTable.TableName + ":BEGDATE", true);
                AddDicTableSet2Field(Schema.Fields, TargetTable.TableName, TargetTable.EndDateFieldName, "DATE", "T:" + TargetTable.TableName + ":ENDDATE", true);
                // The column type is resolved here by ResolveDicTableSet2FieldType. The AttrType
                // written into attribute 13 above is taken from the attribute or "TEXT" instead.
                AddDicTableSet2Field(Schema.Fields, TargetTable.TableName, AttrField, ResolveDicTableSet2FieldType(General, ChildDV, KeyType), "A:" + ChildDV.ValCode + ":ATTR", false);
                // The description field is the first attribute field in child order. It stays null
                // when the dictionary has no attribute children.
                if (DescFieldName == null) DescFieldName = AttrField;
            }

            Schema.DescFieldName = DescFieldName;
            Dic.TableName = Schema.LdViewName;
            Dic.KeyCodeFieldName = KeyCode;
            Dic.KeyCodeFieldType = KeyType;
            Dic.DescFieldName = DescFieldName;
            // Clones are stored, so later edits to the schema's tables or fields do not reach the
            // dictionary.
            Dic.AddDvTables = Schema.Tables.Select(t => t.Clone()).ToList();
            Schema.DicTableFields = BuildDicTableSet2TableFields(Dic, ChildValues, Schema, General);
            Dic.DicTableFields = Schema.DicTableFields.Select(tf => tf.Clone()).ToList();

            // Each generated value is written to both the stored value and the edited value, when
            // they differ, and attribute 10 receives the whole table list serialized as JSON.
            SetGeneratedAttrValForStoredAndActual(FModel, DicDV, GnSourceDV, 6, Schema.LdViewName, MarkChangedState);
            SetGeneratedAttrValForStoredAndActual(FModel, DicDV, GnSourceDV, 7, KeyCode, MarkChangedState);
            SetGeneratedAttrValForStoredAndActual(FModel, DicDV, GnSourceDV, 8, KeyType, MarkChangedState);
            SetGeneratedAttrValForStoredAndActual(FModel, DicDV, GnSourceDV, 9, DescFieldName, MarkChangedState);
            SetGeneratedAttrValForStoredAndActual(FModel, DicDV, GnSourceDV, 10, JsonConvert.SerializeObject(Schema.Tables), MarkChangedState);
            return Schema;
        }

        /// <summary>
        /// Produces one key field, then one field for each hierarchy parent and sort column and for
        /// each attribute column, and finally the description field. It depends on attributes 11 to
        /// 15 having been written by the second pass of BuildDicTableSet2Schema, which calls it
        /// after that pass.
        /// </summary>
        private List<MShDicTableField> BuildDicTableSet2TableFields(
            MShDictionary Dic,
            List<MShDicValue> ChildValues,
            DicTableSet2Schema Schema,
            MShDictionary General)
        {
            List<MShDicTableField> Fields = new List<MShDicTableField>();
            List<int> HierIndList = new List<int>();
            // Hierarchy indices are gathered only when the dictionary has a hierarchy list.
            // Children not found in it, which give a negative index, and repeated indices are left
            // out.
            if (Dic.HierList != null)
            {
                foreach (MShDicValue ChildDV in ChildValues)
                {
                    if (ChildDV == null || ChildDV.ValCode == null || ChildDV.ValCode.Equals(Dic.ObjCode)) continue;
                    if (GetIntAttrVal(ChildDV, 2, 0) != 11) continue;
                    int HierInd = FindHierarchyIndex(Dic, ChildDV);
                    if (HierInd >= 0 && !HierIndList.Contains(HierInd)) HierIndList.Add(HierInd);
                }
            }

            // For example, link children at hierarchy indices 0 and 2 give HierIndList [0, 2] and
            // HierLinkParam [0, 0]. With no link children, both lists are null.
            MShDicTableField KeyField = new MShDicTableField
            {
                FieldName = Schema.KeyCode,
                TypeValue = Schema.KeyType,
                AddDVTableName = Schema.Tables[0].TableName,
                TableType = (int)EnumMShDicTableType.Base,
                DimValue = 0,
                ArgumentsIndex = -1,
                HierIndList = HierIndList.Count > 0 ? HierIndList.Select(h => h).ToList() : null,
                HierLinkParam = HierIndList.Count > 0 ? HierIndList.Select(h => 0).ToList() : null
            };
            Fields.Add(KeyField);

            foreach (MShDicValue ChildDV in ChildValues)
            {
                if (ChildDV == null || ChildDV.ValCode == null || ChildDV.ValCode.Equals(Dic.ObjCode)) continue;
                int Kind = GetIntAttrVal(ChildDV, 2, 0);
                string AddDVTableName = GetStringAttrVal(ChildDV, 11);
                // A parent column is tagged with link parameter 1 and a sort column with 2. A
                // child with no hierarchy index adds no fields at all.
                if (Kind == 11)
                {
                    int HierInd = FindHierarchyIndex(Dic, ChildDV);
                    if (HierInd < 0) continue;
                    string ParentField = GetStringAttrVal(ChildDV, 12);
                    // The parent type falls back first to the key type and then to "TEXT".
                    string ParentType = FirstNotEmpty(GetStringAttrVal(ChildDV, 13), Schema.KeyType, "TEXT");
                    string SortField = GetStringAttrVal(ChildDV, 14);
                    string SortType = FirstNotEmpty(GetStringAttrVal(ChildDV, 15), "INTEGER");
                    if (!string.IsNullOrWhiteSpace(ParentField)) Fields.Add(new MShDicTableField { FieldName = ParentField, TypeValue = ParentType, AddDVTableName = AddDVTableName, TableType = (int)EnumMShDicTableType.bigHier, DimValue = -1, ArgumentsIndex = -1, HierIndList = new List<int> { HierInd }, HierLinkParam = new List<int> { 1 } });
                    if (!string.IsNullOrWhiteSpace(SortField)) Fields.Add(new MShDicTableField { FieldName = SortField, TypeValue = SortType, AddDVTableName = AddDVTableName, TableType = (int)EnumMShDicTableType.bigHier, DimValue = -1, ArgumentsIndex = -1, HierIndList = new List<int> { HierInd }, HierLinkParam = new List<int> { 2 } });
                    continue;
                }

                int AttrInd = FindAttributeIndex(Dic, ChildDV);
                // An attribute child that is not found in Dic.AttrList adds no field, and AttrInd
                // is stored as ArgumentsIndex.
                if (AttrInd < 0) continue;
                string AttrField = GetStringAttrVal(ChildDV, 12);
                string AttrType = FirstNotEmpty(GetStringAttrVal(ChildDV, 13), Dic.AttrList[AttrInd].ObjectValType, "TEXT");
                if (!string.IsNullOrWhiteSpace(AttrField)) Fields.Add(new MShDicTableField { FieldName = AttrField, TypeValue = AttrType, AddDVTableName = AddDVTableName, TableType = (int)EnumMShDicTableType.bigAttr, DimValue = 2, ArgumentsIndex = AttrInd, HierIndList = null, HierLinkParam = null });
            }

            // The description field is placed in the table where BuildDicTableSet2Schema recorded
            // that column, or in the base table when no match is found. It counts as Base only
            // when that table is the base table. For example, a description column recorded in
            // "Goods_Attr" becomes bigAttr.
            if (!string.IsNullOrWhiteSpace(Schema.DescFieldName))
            {
                string AddDVTableName = null;
                DicTableSet2Field DescSourceField = Schema.Fields.Find(f => f != null && f.FieldName != null && f.FieldName.Equals(Schema.DescFieldName, StringComparison.OrdinalIgnoreCase));
                if (DescSourceField != null) AddDVTableName = DescSourceField.TableName;
                if (string.IsNullOrWhiteSpace(AddDVTableName)) AddDVTableName = Schema.Tables[0].TableName;
                Fields.Add(new MShDicTableField { FieldName = Schema.DescFieldName, TypeValue = "TEXT", AddDVTableName = AddDVTableName, TableType = AddDVTableName.Equals(Schema.Tables[0].TableName, StringComparison.OrdinalIgnoreCase) ? (int)EnumMShDicTableType.Base : (int)EnumMShDicTableType.bigAttr, DimValue = 1, ArgumentsIndex = -1, HierIndList = null, HierLinkParam = null });
            }
            return Fields;
        }

        /// <summary>
        /// Collects the load views of both the old and new table sets plus a "Hist" view for every
        /// table, such as "GoodsHist" and "Goods_AttrHist". It drops each one and stops at the
        /// first failure, returning that error.
        /// </summary>
        private int DropDicTableSet2Views(List<MShDicTableName> OldTables, List<MShDicTableName> NewTables, out string ErrMessage)
        {
            int Result = (int)EnumDbErrors.NoError;
            ErrMessage = null;
            List<string> ViewNames = new List<string>();
            AddUniqueString(ViewNames, GetLdViewNameFromTables(OldTables));
            AddUniqueString(ViewNames, GetLdViewNameFromTables(NewTables));
            if (OldTables != null)
            {
                foreach (MShDicTableName Table in OldTables)
                    if (Table != null && !string.IsNullOrWhiteSpace(Table.TableName))
                        AddUniqueString(ViewNames, Table.TableName + "Hist");
            }
            if (NewTables != null)
            {
                foreach (MShDicTableName Table in NewTables)
                    if (Table != null && !string.IsNullOrWhiteSpace(Table.TableName))
                        AddUniqueString(ViewNames, Table.TableName + "Hist");
            }

            foreach (string ViewName in ViewNames)
            {
                Result = DropViewIfExists(ViewName, out ErrMessage);
                if (Result != (int)EnumDbErrors.NoError) return Result;
            }
            return Result;
        }

        /// <summary>
        /// SQLite drops with IF EXISTS in one statement. Other engines first check existence with
        /// IsObjExists, so a missing view is not an error. This runs through RunSQL, not the
        /// current-transaction variant.
        /// </summary>
        private int DropViewIfExists(string ViewName, out string ErrMessage)
        {
            int Result = (int)EnumDbErrors.NoError;
            ErrMessage = null;
            if (string.IsNullOrWhiteSpace(ViewName)) return Result;
            if (DbEngine == MShDbEngine.SQLite) return RunSQL("DROP VIEW IF EXISTS " + Q(ViewName), out ErrMessage);

            Boolean Exists;
            Result = IsObjExists("VIEW", ViewName, out Exists, out ErrMessage);
            if (Result != (int)EnumDbErrors.NoError) return Result;
            if (Exists) Result = RunSQL("DROP VIEW " + Q(ViewName), out ErrMessage);
            return Result;
        }

        /// <summary>
        /// A blank name or blank SQL is a successful no-op. After a failed CREATE, it runs a plain
        /// DROP VIEW once and, if that succeeds, tries the CREATE once more. The message returned
        /// is the last non-empty one, or else the first CREATE error.
        /// </summary>
        private int CreateOrReplaceView(string ViewName, string ViewSql, out string ErrMessage)
        {
            int Result = (int)EnumDbErrors.NoError;
            ErrMessage = null;
            if (string.IsNullOrWhiteSpace(ViewName) || string.IsNullOrWhiteSpace(ViewSql))
                return Result;

            Result = DropViewIfExists(ViewName, out ErrMessage);
            if (Result != (int)EnumDbErrors.NoError) return Result;

            string CreateSql = "CREATE VIEW " + Q(ViewName) + " AS " + ViewSql;
            Result = RunSQL(CreateSql, out ErrMessage);
            if (Result == (int)EnumDbErrors.NoError) return Result;

            string FirstErrMessage = ErrMessage;
            string CleanupErrMessage;
            int CleanupResult = RunSQL("DROP VIEW " + Q(ViewName), out CleanupErrMessage);
            if (CleanupResult == (int)EnumDbErrors.NoError)
            {
                Result = RunSQL(CreateSql, out ErrMessage);
                if (Result == (int)EnumDbErrors.NoError) return Result;
            }
            if (string.IsNullOrWhiteSpace(ErrMessage)) ErrMessage = FirstErrMessage;
            return Result;
        }

        /// <summary>
        /// Drops every old table whose name, compared without case, is not among the new tables.
        /// Nothing is done when OldTables is null.
        /// </summary>
        private int DropDicTableSet2ObsoleteTables(List<MShDicTableName> OldTables, List<MShDicTableName> NewTables, out string ErrMessage)
        {
            int Result = (int)EnumDbErrors.NoError;
            ErrMessage = null;
            if (OldTables == null) return Result;

            List<string> TableNames = new List<string>();
            foreach (MShDicTableName OldTable in OldTables)
            {
                if (OldTable == null || string.IsNullOrWhiteSpace(OldTable.TableName)) continue;
                Boolean IsCurrent = NewTables != null && NewTables.Any(t => t != null && !string.IsNullOrWhiteSpace(t.TableName) && t.TableName.Equals(OldTable.TableName, StringComparison.OrdinalIgnoreCase));
                if (IsCurrent) continue;
                AddUniqueString(TableNames, OldTable.TableName);
            }

            // The loop walks backwards, so tables listed after the base table are dropped before
            // it. The index drop is attempted first, and its result is ignored.
            for (int i = TableNames.Count - 1; i >= 0; i--)
            {
                string TableName = TableNames[i];
                DropDicTableSet2RefIndexBestEffort(TableName);
                Result = DropTableIfExistsInCurrentTransaction(TableName, out ErrMessage);
                if (Result != (int)EnumDbErrors.NoError) return Result;
            }
            return Result;
        }

        private void DropDicTableSet2RefIndexBestEffort(string TableName)
        {
            if (string.IsNullOrWhiteSpace(TableName)) return;
            string IgnoredErrMessage;
            // The index name and statement differ by engine: SQLite drops "<table>_RefIndex" with
            // IF EXISTS, and other engines drop "RefIndex" on the table itself.
            if (DbEngine == MShDbEngine.SQLite) RunSQLInCurrentTransaction("DROP INDEX IF EXISTS " + Q(TableName + "_RefIndex"), out IgnoredErrMessage);
            else RunSQLInCurrentTransaction("DROP INDEX RefIndex ON " + Q(TableName), out IgnoredErrMessage);
        }

        /// <summary>
        /// Removes all views and then all tables recorded for the dictionary. A null dictionary is
        /// a successful no-op and a closed database returns NotOpen. It starts, commits and rolls
        /// back its own transaction only when no transaction is already open. Inside a caller's
        /// transaction, it leaves commit and rollback to that caller.
        /// </summary>
        public int DeleteDictionaryTablesAndViews(MShDictionary Dic, out string ErrMessage)
        {
            int Result = (int)EnumDbErrors.NoError;
            ErrMessage = null;
            if (Dic == null) return Result;
            if (!IsOpen)
            {
                Result = (int)EnumDbErrors.NotOpen;
                ErrMessage = "БД не открыта";
                return Result;
            }

            Boolean OwnsTransaction = false;
            try
            {
                if (CurrentTransaction == null)
                {
                    Result = BeginLoaderTransaction(out ErrMessage);
                    if (Result != (int)EnumDbErrors.NoError) return Result;
                    OwnsTransaction = true;
                }

                // Only the tables stored in Dic.AddDvTables are removed, after entries without a
                // name are filtered out. A dictionary with none still has its views dropped.
                List<MShDicTableName> Tables = Dic.AddDvTables == null ? new List<MShDicTableName>() : Dic.AddDvTables.Where(t => t != null && !string.IsNullOrWhiteSpace(t.TableName)).ToList();
                List<string> ViewNames = new List<string>();
                // Dic.TableName is included because BuildDicTableSet2Schema points it at the load
                // view.
                AddUniqueString(ViewNames, Dic.TableName);
                AddUniqueString(ViewNames, GetLdViewNameFromTables(Tables));
                foreach (MShDicTableName Table in Tables) AddUniqueString(ViewNames, Table.TableName + "Hist");

                // Views are dropped before tables.
                foreach (string ViewName in ViewNames)
                {
                    Result = DropViewIfExistsInCurrentTransaction(ViewName, out ErrMessage);
                    // Throwing sends every failure through the catch block, which keeps this
                    // non-zero Result and message and performs the rollback.
                    if (Result != (int)EnumDbErrors.NoError) throw new Exception(ErrMessage);
                }

                List<string> TableNames = new List<string>();
                foreach (MShDicTableName Table in Tables) AddUniqueString(TableNames, Table.TableName);
                // The reverse order drops the extra tables before the base table, which is stored
                // first.
                for (int i = TableNames.Count - 1; i >= 0; i--)
                {
                    Result = DropTableIfExistsInCurrentTransaction(TableNames[i], out ErrMessage);
                    if (Result != (int)EnumDbErrors.NoError) throw new Exception(ErrMessage);
                }

                if (OwnsTransaction)
                {
                    Result = CommitLoaderTransaction(out ErrMessage);
                    if (Result != (int)EnumDbErrors.NoError)
                    {
                        string RollbackErrMessage;
                        RollbackLoaderTransaction(out RollbackErrMessage);
                        AppendRollbackError(ref ErrMessage, RollbackErrMessage);
                        return Result;
                    }
                }
            }
            catch (Exception Ex)
            {
                // An exception from a helper that set no error code is reported as ExecSQL, and
                // the exception text is used only when no message was set.
                if (Result == (int)EnumDbErrors.NoError) Result = (int)EnumDbErrors.ExecSQL;
                ErrMessage = string.IsNullOrWhiteSpace(ErrMessage) ? Ex.Message : ErrMessage;
                if (OwnsTransaction)
                {
                    string RollbackErrMessage;
                    RollbackLoaderTransaction(out RollbackErrMessage);
                    AppendRollbackError(ref ErrMessage, RollbackErrMessage);
                }
            }
            finally
            {
                // Any unsuccessful exit that still leaves this call's own transaction open is rolled back here.
                if (OwnsTransaction && Result != (int)EnumDbErrors.NoError && CurrentTransaction != null)
                {
                    string RollbackErrMessage;
                    RollbackLoaderTransaction(out RollbackErrMessage);
                    AppendRollbackError(ref ErrMessage, RollbackErrMessage);
                }
            }
            return Result;
        }

        /// <summary>
        /// Same as DropViewIfExists, except that the statement runs in the loader's current
        /// transaction.
        /// </summary>
        private int DropViewIfExistsInCurrentTransaction(string ViewName, out string ErrMessage)
        {
            int Result = (int)EnumDbErrors.NoError;
            ErrMessage = null;
            if (string.IsNullOrWhiteSpace(ViewName)) return Result;
            if (DbEngine == MShDbEngine.SQLite) return RunSQLInCurrentTransaction("DROP VIEW IF EXISTS " + Q(ViewName), out ErrMessage);
            Boolean Exists;
            Result = IsObjExists("VIEW", ViewName, out Exists, out ErrMessage);
            if (Result != (int)EnumDbErrors.NoError) return Result;
            if (Exists) Result = RunSQLInCurrentTransaction("DROP VIEW " + Q(ViewName), out ErrMessage);
            return Result;
        }

        /// <summary>
        /// SQLite uses DROP TABLE IF EXISTS, while other engines check with IsObjExists first, so a
        /// missing table counts as success.
        /// </summary>
        private int DropTableIfExistsInCurrentTransaction(string TableName, out string ErrMessage)
        {
            int Result = (int)EnumDbErrors.NoError;
            ErrMessage = null;
            if (string.IsNullOrWhiteSpace(TableName)) return Result;
            if (DbEngine == MShDbEngine.SQLite) return RunSQLInCurrentTransaction("DROP TABLE IF EXISTS " + Q(TableName), out ErrMessage);
            Boolean Exists;
            Result = IsObjExists("TABLE", TableName, out Exists, out ErrMessage);
            if (Result != (int)EnumDbErrors.NoError) return Result;
            if (Exists) Result = RunSQLInCurrentTransaction("DROP TABLE " + Q(TableName), out ErrMessage);
            return Result;
        }

        /// <summary>
        /// First pass: for each schema table in order, it creates the table when it is missing or
        /// ensures its base columns, adds any missing field columns, and copies data for fields
        /// whose role moved. Second pass: it drops obsolete columns. It returns at the first
        /// failure without undoing earlier steps.
        /// </summary>
        private int EnsureDicTableSet2Tables(DicTableSet2Schema Schema, List<MShDicTableName> OldTables, List<DicTableSet2Field> OldFields, Boolean IsFilterVers, out string ErrMessage)
        {
            int Result = (int)EnumDbErrors.NoError;
            ErrMessage = null;
            List<List<DicTableSet2Field>> NewFieldsByTable = new List<List<DicTableSet2Field>>();
            for (int TableIndex = 0; TableIndex < Schema.Tables.Count && Result == (int)EnumDbErrors.NoError; TableIndex++)
            {
                MShDicTableName DicTable = Schema.Tables[TableIndex];
                Boolean IsBase = TableIndex == 0;
                Boolean TableExists;
                Result = IsObjExists("TABLE", DicTable.TableName, out TableExists, out ErrMessage);
                if (Result != (int)EnumDbErrors.NoError) return Result;
                if (!TableExists) Result = CreateDicTableSet2Table(DicTable, IsBase, Schema.KeyType, out ErrMessage);
                else Result = EnsureDicTableSet2BaseColumns(DicTable, IsBase, Schema.KeyType, out ErrMessage);
                if (Result != (int)EnumDbErrors.NoError) return Result;

                // Fields are grouped by name without case, and only the first of each group is
                // kept. For example, two link children both list the link table's code column, and
                // only the first role key is used for matching.
                List<DicTableSet2Field> NewFields = Schema.Fields
                    .Where(f => f != null && f.TableName != null && f.TableName.Equals(DicTable.TableName, StringComparison.OrdinalIgnoreCase))
                    .GroupBy(f => f.FieldName, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First())
                    .ToList();
                NewFieldsByTable.Add(NewFields);
                foreach (DicTableSet2Field NewField in NewFields)
                {
                    Result = AddDicTableSet2ColumnIfMissing(DicTable.TableName, NewField.FieldName, NewField.FieldType, out ErrMessage);
                    if (Result != (int)EnumDbErrors.NoError) return Result;
                    // An old field matches when it has the same role key but lives in a different
                    // table or under a different name. An unchanged field needs no copy. For
                    // example, role "A:x:ATTR" moving from column "Old" to "New" in the same table
                    // is copied within that table, and a move across tables uses the moved-data
                    // copy.
                    DicTableSet2Field OldField = OldFields == null ? null : OldFields.Find(f => f != null && !string.IsNullOrWhiteSpace(f.RoleKey) && f.RoleKey.Equals(NewField.RoleKey, StringComparison.OrdinalIgnoreCase) && f.TableName != null && f.FieldName != null && (!f.TableName.Equals(NewField.TableName, StringComparison.OrdinalIgnoreCase) || !f.FieldName.Equals(NewField.FieldName, StringComparison.OrdinalIgnoreCase)));
                    if (OldField != null)
                    {
                        if (OldField.TableName.Equals(NewField.TableName, StringComparison.OrdinalIgnoreCase)) Result = CopyDicTableSet2ColumnData(DicTable.TableName, OldField.FieldName, NewField.FieldName, out ErrMessage);
                        else Result = CopyDicTableSet2MovedColumnData(Schema, OldTables, OldField, NewField, out ErrMessage);
                        if (Result != (int)EnumDbErrors.NoError) return Result;
                    }
                }
            }
            // Obsolete columns are dropped only after every table has its new columns and its data
            // has been copied. Dropping earlier would lose the values of renamed or moved fields.
            for (int TableIndex = 0; TableIndex < Schema.Tables.Count && Result == (int)EnumDbErrors.NoError; TableIndex++)
            {
                MShDicTableName DicTable = Schema.Tables[TableIndex];
                List<DicTableSet2Field> NewFields = NewFieldsByTable[TableIndex];
                // The saved per-table field lists give this call the same deduplicated new fields
                // that the first pass used.
                Result = DropDicTableSet2ObsoleteColumns(DicTable.TableName, OldFields, NewFields, out ErrMessage);
                if (Result != (int)EnumDbErrors.NoError) return Result;
            }
            return Result;
        }
    }
}
