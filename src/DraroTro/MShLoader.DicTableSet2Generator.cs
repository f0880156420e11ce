/*
 * Helpers that describe a dictionary's storage tables and fields and keep general-object
 * attributes in step with that description. Old table and field lists are kept per dictionary code
 * in two caches. RememberDicTableSet2OldDescription fills them only the first time,
 * TryGetDicTableSet2OldDescription hands out copies, and ClearDicTableSet2OldDescription drops
 * them. CollectDicTableSet2ManagedFields builds the managed field list from the old tables, the
 * dictionary's children in the general hierarchy and its description field, using the
 * attribute-slot readers defined here. Other members resolve field types, write attribute values
 * with change marking, and build bracket-quoted SQL names. GetInsertableTableColumns reads a
 * table's column schema through the open connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Newtonsoft.Json;

namespace ElveBex.DraroTro
{
	internal partial class MShLoader
	{
		/// <summary>
		/// Saves the general attribute row of each schema child, all with one shared timestamp. A
		/// null schema or child selection returns 0 without saving. A tuple that does not resolve
		/// in the general dictionary is skipped. The first nonzero SaveGnAttr result stops the loop
		/// and is returned with its message.
		/// </summary>
		private int SaveDicTableSet2Settings(MShFullModel FModel, DicTableSet2Schema Schema, out string ErrMessage)
		{
			int Result = 0;
			ErrMessage = null;

			if (Schema == null || Schema.GnChild == null || Schema.GnChild.Status == null) return Result;

			DateTime DtSave = DateTime.Now;
			foreach (var Child in Schema.GnChild.Status)
			{
				int GnInd = FModel.Model.General.GetDicValInd(Child);
				if (GnInd < 0) continue;

				Result = SaveGnAttr(FModel.Model, GnInd, DtSave, out ErrMessage);
				if (Result != 0) return Result;
			}

			return Result;
		}

		/// <summary>
		/// Only the first description remembered for a code is stored; later calls keep it until
		/// ClearDicTableSet2OldDescription removes it. Deep copies are stored, so later edits to
		/// the caller's lists do not change the cache.
		/// </summary>
		private void RememberDicTableSet2OldDescription(string DicCode, List<MShDicTableName> OldTables,
			List<DicTableSet2Field> OldFields)
		{
			if (string.IsNullOrWhiteSpace(DicCode)) return;

			if (!DicTableSet2OldTablesCache.ContainsKey(DicCode))
				DicTableSet2OldTablesCache[DicCode] = CloneDicTableSet2Tables(OldTables);

			if (!DicTableSet2OldFieldsCache.ContainsKey(DicCode))
				DicTableSet2OldFieldsCache[DicCode] = CloneDicTableSet2Fields(OldFields);
		}

		/// <summary>
		/// Succeeds if either cache has the code. A missing side comes back as an empty list,
		/// because cloning a null list yields an empty one. Both lists are fresh copies, so callers
		/// may modify them.
		/// </summary>
		private bool TryGetDicTableSet2OldDescription(string DicCode, out List<MShDicTableName> OldTables,
			out List<DicTableSet2Field> OldFields)
		{
			OldTables = null;
			OldFields = null;

			if (string.IsNullOrWhiteSpace(DicCode)) return false;

			bool HasTables = DicTableSet2OldTablesCache.TryGetValue(DicCode, out OldTables);
			bool HasFields = DicTableSet2OldFieldsCache.TryGetValue(DicCode, out OldFields);
			if (!HasTables && !HasFields) return false;

			OldTables = CloneDicTableSet2Tables(OldTables);
			OldFields = CloneDicTableSet2Fields(OldFields);
			return true;
		}

		private void ClearDicTableSet2OldDescription(string DicCode)
		{
			if (string.IsNullOrWhiteSpace(DicCode)) return;

			DicTableSet2OldTablesCache.Remove(DicCode);
			DicTableSet2OldFieldsCache.Remove(DicCode);
		}

		/// <summary>
		/// Null entries are dropped and each table is copied with its own Clone, so the result
		/// shares no table objects with the input.
		/// </summary>
		private List<MShDicTableName> CloneDicTableSet2Tables(List<MShDicTableName> Tables)
		{
			return
				Tables == null ? new List<MShDicTableName>() : Tables.Where(t => t != null).Select(t => t.Clone()).ToList();
		}

		/// <summary>
		/// Copies the five properties into new objects. A null list gives an empty list rather than
		/// null.
		/// </summary>
		private List<DicTableSet2Field> CloneDicTableSet2Fields(List<DicTableSet2Field> Fields)
		{
			if (Fields == null) return new List<DicTableSet2Field>();

			return Fields.Where(f => f != null).Select(f => new DicTableSet2Field
			{
				TableName = f.TableName, FieldName = f.FieldName, FieldType = f.FieldType, RoleKey = f.RoleKey,
				IsBaseField = f.IsBaseField
			}).ToList();
		}

		/// <summary>
		/// The result is never null. Malformed JSON in attribute slot 10, or JSON that deserializes
		/// to null, ends as an empty list.
		/// </summary>
		private List<MShDicTableName> GetDicTableSet2OldTables(MShDictionary Dic, MShDicValue DicDV)
		{
			// Priority 1: existing runtime metadata.
			List<MShDicTableName> Result = null;
			if (Dic != null && Dic.AddDvTables != null && Dic.AddDvTables.Count > 0)
				Result = Dic.AddDvTables.Where(t => t != null).Select(t => t.Clone()).ToList();

			// Priority 2: persisted JSON from the dictionary value attributes.
			if ((Result == null || Result.Count == 0) && DicDV != null &&
			    GetStringAttrVal(DicDV, 10) != null)
			{
				// Any deserialization failure is swallowed so that a bad stored value reads the
				// same as no stored tables.
				try
				{
					Result = JsonConvert.DeserializeObject<List<MShDicTableName>>(
						GetStringAttrVal(DicDV, 10));
				}
				catch
				{
					Result = null;
				}
			}

			return Result ?? new List<MShDicTableName>();
		}

		/// <summary>
		/// Builds the flat list of fields the dictionary owns, in three passes: base columns of
		/// each old table, columns of child attributes and hierarchies, then the description field.
		/// There is no de-duplication, so a column reached twice appears twice.
		/// </summary>
		private List<DicTableSet2Field> CollectDicTableSet2ManagedFields(MShFullModel FModel, MShDictionary Dic,
			MShDicValue DicDV, List<MShDicTableName> OldTables)
		{
			List<DicTableSet2Field> Fields = new List<DicTableSet2Field>();
			MShDictionary General = FModel.Model.General;

			if (OldTables != null)
				for (int TableInd = 0; TableInd < OldTables.Count; TableInd++)
				{
					MShDicTableName Tbl = OldTables[TableInd];
					if (Tbl == null || string.IsNullOrWhiteSpace(Tbl.TableName)) continue;

					// Only the first table uses DIC role keys for code and dates. For a second
					// table named Goods the code key is T:Goods:CODE. The language field always
					// gets a T key. Blank field names are dropped by AddDicTableSet2Field.
					AddDicTableSet2Field(Fields, Tbl.TableName, Tbl.CodeFieldName, Tbl.CodeFieldType,
						TableInd == 0 ? "DIC:CODE" : "T:" + Tbl.TableName + ":CODE", true);
					AddDicTableSet2Field(Fields, Tbl.TableName, Tbl.LangFieldName, "TEXT",
						"T:" + Tbl.TableName + ":LANG", true);
					AddDicTableSet2Field(Fields, Tbl.TableName, Tbl.BegDateFieldName, "DATE",
						TableInd == 0 ? "DIC:BEGDATE" : "T:" + Tbl.TableName + ":BEGDATE", true);
					AddDicTableSet2Field(Fields, Tbl.TableName, Tbl.EndDateFieldName, "DATE",
						TableInd == 0 ? "DIC:ENDDATE" : "T:" + Tbl.TableName + ":ENDDATE", true);
				}

			string GenHierCode = null;
			// A failing or empty setting falls back to the built-in hierarchy code below.
			try
			{
				GenHierCode = ElveBex.Properties.Settings.Default.GnHierCode;
			}
			catch
			{
			}

			if (string.IsNullOrWhiteSpace(GenHierCode)) GenHierCode = "MShGenHier";

			// Selects the dictionary's children in the general hierarchy; limit must run before
			// Status is read.
			var ParentSel = new MShSelection(General.ObjCode, new SelectionRule
			{
				Action = "TO",
				OperationType = "CHILDS",
				IsIcl = true,
				HierCode = GenHierCode,
				Values = new List<string> { Dic.ObjCode }
			});
			ParentSel.limit(FModel, true, null);
			foreach (var ChildTuple in ParentSel.Status)
			{
				MShDicValue Child = General.GetDicVal(ChildTuple);
				// The dictionary's own entry is skipped, and so is any child whose slot 11 gives
				// no table.
				if (Child == null || Child.ValCode == null || Child.ValCode.Equals(Dic.ObjCode)) continue;

				string ObjTable = GetStringAttrVal(Child, 11);
				if (string.IsNullOrWhiteSpace(ObjTable)) continue;

				int Group = GetIntAttrVal(Child, 2, 0);

				// Group 11 children add a parent field and a sort field under H role keys. Every
				// other group adds one field under an A role key.
				if (Group == 11)
				{
					AddDicTableSet2Field(Fields, ObjTable, GetStringAttrVal(Child, VersionParameterCount),
						GetStringAttrVal(Child, 13), "H:" + Child.ValCode + ":PARENT", false);
					AddDicTableSet2Field(Fields, ObjTable, GetStringAttrVal(Child, 14),
						GetStringAttrVal(Child, 15), "H:" + Child.ValCode + ":SORT", false);
				}
				else
				{
					AddDicTableSet2Field(Fields, ObjTable, GetStringAttrVal(Child, VersionParameterCount),
						GetStringAttrVal(Child, 13), "A:" + Child.ValCode + ":ATTR", false);
				}
			}

			// The description field name comes from the runtime dictionary first, then from slot
			// 9. Its table is taken from an already collected field with the same name, compared
			// without case, else from the first old table. If neither exists, the field is
			// silently not added.
			string DescFieldName = FirstNotEmpty(Dic.DescFieldName, GetStringAttrVal(DicDV, 9));
			if (!string.IsNullOrWhiteSpace(DescFieldName))
			{
				string DescTableName = null;
				DicTableSet2Field DescField = Fields.Find(f =>
					f != null && f.FieldName != null && f.FieldName.Equals(DescFieldName,
						StringComparison.OrdinalIgnoreCase));
				if (DescField != null) DescTableName = DescField.TableName;
				if (string.IsNullOrWhiteSpace(DescTableName) && OldTables != null && OldTables.Count > 0)
					DescTableName = OldTables[0].TableName;

				AddDicTableSet2Field(Fields, DescTableName, DescFieldName, "TEXT", "DIC:DESC", false);
			}

			return Fields;
		}

		/// <summary>
		/// Uses the same hierarchy-code fallback and child selection as
		/// CollectDicTableSet2ManagedFields. Here, only null values are filtered out.
		/// </summary>
		private List<MShDicValue> GetDicTableSet2ChildValues(MShFullModel FModel, MShDictionary Dic)
		{
			List<MShDicValue> Result = new List<MShDicValue>();
			if (FModel == null || FModel.Model == null || FModel.Model.General == null || Dic == null) return Result;

			MShDictionary General = FModel.Model.General;
			string GenHierCode = null;
			try
			{
				GenHierCode = ElveBex.Properties.Settings.Default.GnHierCode;
			}
			catch
			{
			}

			if (string.IsNullOrWhiteSpace(GenHierCode)) GenHierCode = "MShGenHier";

			var ParentSel = new MShSelection(General.ObjCode, new SelectionRule
			{
				Action = "TO",
				OperationType = "CHILDS",
				IsIcl = true,
				HierCode = GenHierCode,
				Values = new List<string> { Dic.ObjCode }
			});
			ParentSel.limit(FModel, true, null);

			foreach (var ChildTuple in ParentSel.Status)
			{
				MShDicValue Child = General.GetDicVal(ChildTuple);
				if (Child != null) Result.Add(Child);
			}

			return Result;
		}

		/// <summary>
		/// Returns null whenever the index lookup fails or the list is missing, so callers need
		/// only a null check.
		/// </summary>
		private MShObjectAttributeHierarchy FindDicTableSet2AttributeDescription(MShDictionary Dic, MShDicValue GnVal)
		{
			int Ind = FindAttributeIndex(Dic, GnVal);
			return Ind < 0 || Dic == null || Dic.AttrList == null ? null : Dic.AttrList[Ind];
		}

		private MShObjectAttributeHierarchy FindDicTableSet2HierarchyDescription(MShDictionary Dic, MShDicValue GnVal)
		{
			int Ind = FindHierarchyIndex(Dic, GnVal);
			return Ind < 0 || Dic == null || Dic.HierList == null ? null : Dic.HierList[Ind];
		}

		/// <summary>
		/// A type that is empty becomes TEXT. Non-relation types are returned as given. A RELATION
		/// type is replaced by slot 8 of the dictionary named in slot 4, then by KeyType, then by
		/// TEXT. If that dictionary is not found, GetStringAttrVal(null) yields null and KeyType
		/// wins.
		/// </summary>
		private string ResolveDicTableSet2SavedFieldType(MShDictionary General, MShDicValue GnVal, string KeyType,
			string FieldType)
		{
			string ResolvedFieldType = FirstNotEmpty(FieldType, "TEXT");
			if (!NormalizeFieldType(ResolvedFieldType).Equals("RELATION")) return ResolvedFieldType;

			string RelDicCode = GetStringAttrVal(GnVal, 4);
			if (string.IsNullOrWhiteSpace(RelDicCode) || General == null || General.Values == null)
				return FirstNotEmpty(KeyType, "TEXT");

			MShDicValue RelatedDic = General.Values.Find(v =>
				v != null && v.ValCode != null && v.ValCode.Equals(RelDicCode));
			string ResolvedKeyType =
				FirstNotEmpty(GetStringAttrVal(RelatedDic, 8), KeyType,
					"TEXT");
			return ResolvedKeyType;
		}

		/// <summary>
		/// The first entry matching either the object code or the slot 3 formula identifier is
		/// chosen. Both comparisons are ordinal and case-sensitive.
		/// </summary>
		private int FindAttributeIndex(MShDictionary Dic, MShDicValue GnVal)
		{
			if (Dic == null || Dic.AttrList == null || GnVal == null) return -1;

			string ObjCode = GnVal.ValCode;
			string Ident = GetStringAttrVal(GnVal, 3);
			return Dic.AttrList.FindIndex(a => a != null && ((ObjCode != null && a.ObjCode != null && a.ObjCode.Equals(ObjCode)) ||
			                                                 (Ident != null && a.FormulaIdent != null &&
			                                                  a.FormulaIdent.Equals(Ident))));
		}

		private int FindHierarchyIndex(MShDictionary Dic, MShDicValue GnVal)
		{
			if (Dic == null || Dic.HierList == null || GnVal == null) return -1;

			string ObjCode = GnVal.ValCode;
			string Ident = GetStringAttrVal(GnVal, 3);
			return Dic.HierList.FindIndex(h => h != null && ((ObjCode != null && h.ObjCode != null && h.ObjCode.Equals(ObjCode)) ||
			                                                 (Ident != null && h.FormulaIdent != null &&
			                                                  h.FormulaIdent.Equals(Ident))));
		}

		/// <summary>
		/// Same relation resolution as ResolveDicTableSet2SavedFieldType, but the starting type is
		/// read from the value's slot 13 rather than passed in.
		/// </summary>
		private string ResolveDicTableSet2FieldType(MShDictionary General, MShDicValue GnVal, string KeyType)
		{
			if (GnVal == null) return "TEXT";

			string ObjValType = FirstNotEmpty(GetStringAttrVal(GnVal, 13),
				"TEXT");
			if (!NormalizeFieldType(ObjValType).Equals("RELATION")) return ObjValType;

			string RelDicCode = GetStringAttrVal(GnVal, 4);
			if (string.IsNullOrWhiteSpace(RelDicCode) || General == null || General.Values == null)
				return FirstNotEmpty(KeyType, "TEXT");

			MShDicValue RelatedDic = General.Values.Find(v =>
				v != null && v.ValCode != null && v.ValCode.Equals(RelDicCode));
			return FirstNotEmpty(GetStringAttrVal(RelatedDic, 8), KeyType,
				"TEXT");
		}

		/// <summary>
		/// An explicit slot 17 flag decides first. An integer counts as true only when it is 1, so
		/// 2 gives false; true or false text is parsed as a boolean. Any other text falls through
		/// to the IsLang flag of the old table named in slot 11.
		/// </summary>
		private bool IsDicTableSet2LangAttribute(MShDicValue GnVal, List<MShDicTableName> OldTables)
		{
			string ExplicitFlag = GetStringAttrVal(GnVal, 17);
			if (!string.IsNullOrWhiteSpace(ExplicitFlag))
			{
				int FlagVal;
				if (int.TryParse(ExplicitFlag, out FlagVal)) return FlagVal == 1;

				bool BoolVal;
				if (bool.TryParse(ExplicitFlag, out BoolVal)) return BoolVal;
			}

			string OldTableName = GetStringAttrVal(GnVal, 11);
			if (string.IsNullOrWhiteSpace(OldTableName) || OldTables == null) return false;

			MShDicTableName Tbl = OldTables.Find(t =>
				t != null && t.TableName != null && t.TableName.Equals(OldTableName, StringComparison.OrdinalIgnoreCase));
			return Tbl != null && Tbl.IsLang;
		}

		private MShDicTableName FindDicTableSet2OldTable(List<MShDicTableName> Tables, string TableName)
		{
			if (Tables == null || string.IsNullOrWhiteSpace(TableName)) return null;
			return Tables.Find(t => t != null && t.TableName != null && t.TableName.Equals(TableName,
				StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// Entries with a blank table or field name are ignored. Names are trimmed and an empty
		/// type becomes TEXT.
		/// </summary>
		private void AddDicTableSet2Field(List<DicTableSet2Field> Fields, string TableName, string FieldName,
			string FieldType, string RoleKey, bool IsBaseField)
		{
			if (Fields == null || string.IsNullOrWhiteSpace(TableName) || string.IsNullOrWhiteSpace(FieldName)) return;

			Fields.Add(new DicTableSet2Field
			{
				TableName = TableName.Trim(),
				FieldName = FieldName.Trim(),
				FieldType = FirstNotEmpty(FieldType, "TEXT"),
				RoleKey = RoleKey,
				IsBaseField = IsBaseField
			});
		}

		/// <summary>
		/// Returns the first value that is not null or whitespace, trimmed, so ("  ", " A ") gives
		/// "A". Null comes back if none qualifies.
		/// </summary>
		private string FirstNotEmpty(params string[] Values)
		{
			if (Values == null) return null;
			foreach (string Val in Values)
				if (!string.IsNullOrWhiteSpace(Val))
					return Val.Trim();
			return null;
		}

		/// <summary>
		/// Null, DBNull, an out-of-range index and whitespace all read as null, so callers can
		/// chain the result into FirstNotEmpty.
		/// </summary>
		private string GetStringAttrVal(MShDicValue GnVal, int Index)
		{
			if (GnVal == null || GnVal.AttrVals == null || Index < 0 ||
			    Index >= GnVal.AttrVals.Length || GnVal.AttrVals[Index] == null ||
			    GnVal.AttrVals[Index] == DBNull.Value) return null;
			string Val = Convert.ToString(GnVal.AttrVals[Index]);
			return string.IsNullOrWhiteSpace(Val) ? null : Val.Trim();
		}

		/// <summary>
		/// A missing or non-numeric slot returns DefaultValue, since int.TryParse fails on null.
		/// </summary>
		private int GetIntAttrVal(MShDicValue GnVal, int Index, int DefaultValue)
		{
			string Val = GetStringAttrVal(GnVal, Index);
			int IntVal;
			return int.TryParse(Val, out IntVal) ? IntVal : DefaultValue;
		}

		/// <summary>
		/// ("Cust", "Name") gives "CustName". A blank identifier returns only the trimmed suffix,
		/// and a null suffix counts as empty.
		/// </summary>
		private string GetDicTableSet2GeneratedFieldName(string Identifier, string Suffix)
		{
			string Prefix = FirstNotEmpty(Identifier);
			string Suffix2 = Suffix == null ? string.Empty : Suffix.Trim();
			if (string.IsNullOrWhiteSpace(Prefix)) return Suffix2;
			return Prefix + Suffix2;
		}

		/// <summary>
		/// Priority order: the changed value during an auto refresh when the codes match, then the
		/// runtime hierarchy or attribute entry matched by code without case, then slot 3, then the
		/// code itself. A hierarchy type with no HierList falls through to the AttrList search.
		/// </summary>
		private string GetDicTableSet2ActualObjectIdent(MShDictionary Dic, MShDicValue GnVal, MShDicValue ChangedGnValue,
			bool IsCurrentAutoRefresh, int GnType)
		{
			if (IsCurrentAutoRefresh && ChangedGnValue != null &&
			    IsSameCode(ChangedGnValue.ValCode, GnVal == null ? null : GnVal.ValCode))
				return FirstNotEmpty(GetStringAttrVal(ChangedGnValue, 3),
					ChangedGnValue.ValCode);

			if (Dic != null)
			{
				if (GnType == (int)MSHGnTypes.UserHierarchy && Dic.HierList != null)
				{
					MShObjectAttributeHierarchy RuntimeHier = Dic.HierList.Find(x => x != null &&
					                                                                 (GnVal != null &&
					                                                                  GnVal.ValCode != null &&
					                                                                  x.ObjCode != null &&
					                                                                  x.ObjCode
						                                                                  .Equals(GnVal.ValCode,
							                                                                  StringComparison
								                                                                  .OrdinalIgnoreCase)));
					if (RuntimeHier != null)
						return FirstNotEmpty(RuntimeHier.FormulaIdent,
							GnVal == null ? null : GetStringAttrVal(GnVal, 3),
							GnVal == null ? null : GnVal.ValCode);
				}
				else if (Dic.AttrList != null)
				{
					MShObjectAttributeHierarchy RuntimeAttr = Dic.AttrList.Find(x => x != null &&
					                                                                 (GnVal != null &&
					                                                                  GnVal.ValCode != null &&
					                                                                  x.ObjCode != null &&
					                                                                  x.ObjCode
						                                                                  .Equals(GnVal.ValCode,
							                                                                  StringComparison
								                                                                  .OrdinalIgnoreCase)));
					if (RuntimeAttr != null)
						return FirstNotEmpty(RuntimeAttr.FormulaIdent,
							GnVal == null ? null : GetStringAttrVal(GnVal, 3),
							GnVal == null ? null : GnVal.ValCode);
				}
			}

			return FirstNotEmpty(GetStringAttrVal(GnVal, 3),
				GnVal == null ? null : GnVal.ValCode);
		}

		/// <summary>
		/// Table, field and type are overwritten even when null, but an empty FormulaIdent keeps
		/// the existing one.
		/// </summary>
		private void SyncDicTableSet2AttributeDescription(MShDictionary Dic, MShDicValue GnVal, string FormulaIdent,
			string TableName, string FieldName, string FieldType)
		{
			int Ind = FindAttributeIndex(Dic, GnVal);
			if (Ind < 0 || Dic == null || Dic.AttrList == null) return;

			MShObjectAttributeHierarchy HieringObj = Dic.AttrList[Ind];
			if (HieringObj == null) return;

			HieringObj.FormulaIdent = FirstNotEmpty(FormulaIdent, HieringObj.FormulaIdent);
			HieringObj.ObjTableName = TableName;
			HieringObj.ObjFieldName = FieldName;
			HieringObj.ObjectValType = FieldType;
		}

		/// <summary>
		/// Parent columns go into the shared ObjFieldName and ObjectValType properties, and sort
		/// columns into their own properties. FormulaIdent is kept when the new value is empty.
		/// </summary>
		private void SyncDicTableSet2HierarchyDescription(MShDictionary Dic, MShDicValue GnVal, string FormulaIdent,
			string TableName, string ParentFieldName, string ParentFieldType, string SortFieldName, string SortFieldType)
		{
			int Ind = FindHierarchyIndex(Dic, GnVal);
			if (Ind < 0 || Dic == null || Dic.HierList == null) return;

			MShObjectAttributeHierarchy HieringObj = Dic.HierList[Ind];
			if (HieringObj == null) return;

			HieringObj.FormulaIdent = FirstNotEmpty(FormulaIdent, HieringObj.FormulaIdent);
			HieringObj.ObjTableName = TableName;
			HieringObj.ObjFieldName = ParentFieldName;
			HieringObj.ObjectValType = ParentFieldType;
			HieringObj.SortNumbFieldName = SortFieldName;
			HieringObj.SortNumbFieldType = SortFieldType;
		}

		/// <summary>
		/// The actual value is written and marked separately only when it is a different instance,
		/// so one object is never written twice.
		/// </summary>
		private void SetGeneratedAttrValForStoredAndActual(MShFullModel FModel, MShDicValue StoredGnVal,
			MShDicValue ActualGnVal, int Index, object Value, bool MarkChangedState)
		{
			SetGeneratedAttrVal(FModel, StoredGnVal, Index, Value, MarkChangedState);
			if (ActualGnVal != null && !ReferenceEquals(StoredGnVal, ActualGnVal))
				SetGeneratedAttrVal(FModel, ActualGnVal, Index, Value, MarkChangedState);
		}

		private void SetGeneratedAttrVal(MShFullModel FModel, MShDicValue GnVal, int Index, object Value,
			bool MarkChangedState)
		{
			bool Changed = SetAttrVal(GnVal, Index, Value);
			if (Changed && MarkChangedState) MarkGeneralAttributesTableChanged(FModel, GnVal);
		}

		/// <summary>
		/// Edition state is set before the try block. Failures while flagging the general object
		/// for update are swallowed.
		/// </summary>
		private void MarkGeneralAttributesTableChanged(MShFullModel FModel, MShDicValue GnVal)
		{
			if (GnVal == null) return;
			GnVal.SetEditionState(2);
			try
			{
				MSHGeneralObjects GeneralObjects =
					FModel != null && FModel.Model != null ? FModel.Model.General : null;
				if (GeneralObjects != null && GeneralObjects.UpdateStatuses != null &&
				    !string.IsNullOrWhiteSpace(GnVal.ValCode))
					GeneralObjects.UpdateStatuses.SetUpdate(GnVal.ValCode,
						new MSHUpdateObject[] { MSHUpdateObject.GeneralObject });
			}
			catch
			{
			}
		}

		/// <summary>
		/// Values are compared by their string form with ordinal comparison, and null and DBNull
		/// count as equal. An old 5 and a new "5" therefore count as unchanged, and the old object
		/// stays in the slot. True is returned only when the slot is written.
		/// </summary>
		private bool SetAttrVal(MShDicValue GnVal, int Index, object Value)
		{
			if (GnVal == null || GnVal.AttrVals == null || Index < 0 ||
			    Index >= GnVal.AttrVals.Length) return false;

			object OldValue = GnVal.AttrVals[Index];
			string OldStr = OldValue == null || ReferenceEquals(OldValue, DBNull.Value)
				? null
				: Convert.ToString(OldValue);
			string NewStr = Value == null || ReferenceEquals(Value, DBNull.Value)
				? null
				: Convert.ToString(Value);
			if (string.Equals(OldStr, NewStr, StringComparison.Ordinal)) return false;

			GnVal.AttrVals[Index] = Value;
			return true;
		}

		/// <summary>
		/// Two blank codes are never the same. Non-blank codes compare without case.
		/// </summary>
		private bool IsSameCode(string Code1, string Code2)
		{
			return !string.IsNullOrWhiteSpace(Code1) && !string.IsNullOrWhiteSpace(Code2) &&
			       Code1.Equals(Code2, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Keeps a name the user set, but follows an identifier change when the current name equals
		/// the old generated one. Example: current CustCode, old CustCode and new ClientCode give
		/// ClientCode. A blank current name takes DefaultName, else the new generated name.
		/// </summary>
		private string ResolveGeneratedNameAfterIdentifierChange(string CurrentName, string OldGeneratedName,
			string NewGeneratedName, string DefaultName)
		{
			string Current = FirstNotEmpty(CurrentName);
			string Default = FirstNotEmpty(DefaultName, NewGeneratedName);
			string Generated = FirstNotEmpty(NewGeneratedName, Default);
			if (string.IsNullOrWhiteSpace(Current)) return Default;
			if (!string.IsNullOrWhiteSpace(OldGeneratedName) &&
			    Current.Equals(OldGeneratedName.Trim(), StringComparison.OrdinalIgnoreCase)) return Generated;
			return Current;
		}

		/// <summary>
		/// Renames only a field that exactly equals the old identifier plus a known suffix. With
		/// old Cust, new Client and current CustName, the result is ClientName. Any other name is
		/// returned unchanged, and so is the trimmed current name when either identifier is blank.
		/// </summary>
		private string ResolveDictionaryDescriptionFieldAfterIdentifierChange(string CurrentName,
			string OldDictionaryIdent, string NewDictionaryIdent)
		{
			string Current = FirstNotEmpty(CurrentName);
			if (string.IsNullOrWhiteSpace(Current) || string.IsNullOrWhiteSpace(OldDictionaryIdent) ||
			    string.IsNullOrWhiteSpace(NewDictionaryIdent)) return Current;

			string[] KnownSuffixes = new string[]
			{
				"StartName", "Name", "Desc",
				"Description"
			};

			foreach (string Suffix in KnownSuffixes)
			{
				string OldDescName = OldDictionaryIdent.Trim() + Suffix;
				if (Current.Equals(OldDescName, StringComparison.OrdinalIgnoreCase))
					return NewDictionaryIdent.Trim() + Suffix;
			}

			return Current;
		}

		/// <summary>
		/// A trailing Ld is cut without regard to case, so ItemsLd gives Items. A name that is just
		/// Ld stays as it is. This reverses GetLdViewNameFromTables.
		/// </summary>
		private string GetBaseTableNameFromDictionaryTableName(string TableName)
		{
			if (string.IsNullOrWhiteSpace(TableName)) return null;
			string Result = TableName.Trim();
			if (Result.EndsWith("Ld", StringComparison.OrdinalIgnoreCase) && Result.Length > 2)
				return Result.Substring(0, Result.Length - 2);
			return Result;
		}

		private string GetLdViewNameFromTables(List<MShDicTableName> Tables)
		{
			return Tables == null || Tables.Count == 0 || Tables[0] == null || string.IsNullOrWhiteSpace(Tables[0].TableName)
				? null
				: Tables[0].TableName + "Ld";
		}

		/// <summary>
		/// The duplicate check ignores case, and the value is stored as given, without trimming.
		/// </summary>
		private void AddUniqueString(List<string> Values, string Value)
		{
			if (Values == null || string.IsNullOrWhiteSpace(Value)) return;
			if (!Values.Any(v => v != null && v.Equals(Value, StringComparison.OrdinalIgnoreCase))) Values.Add(Value);
		}

		/// <summary>
		/// Already bracketed names pass through. Otherwise a closing bracket is doubled, so a]b
		/// becomes [a]]b]. Blank names are returned untouched.
		/// </summary>
		private string Q(string Name)
		{
			if (string.IsNullOrWhiteSpace(Name)) return Name;
			Name = Name.Trim();
			if (Name.StartsWith("[") && Name.EndsWith("]")) return Name;
			return "[" + Name.Replace("]", "]]") + "]";
		}

		private string QC(string TableName, string FieldName)
		{
			return Q(TableName) + "." + Q(FieldName);
		}

		/// <summary>
		/// Only the field is quoted; the alias is inserted as given.
		/// </summary>
		private string AC(string AliasName, string FieldName)
		{
			return AliasName + "." + Q(FieldName);
		}

		/// <summary>
		/// Reverses Q, so [a]]b] becomes a]b. This lets bracketed schema names be compared with
		/// plain names.
		/// </summary>
		private string NormalizeIdentifierName(string Name)
		{
			if (string.IsNullOrWhiteSpace(Name)) return Name;
			Name = Name.Trim();
			if (Name.StartsWith("[") && Name.EndsWith("]") && Name.Length > 1)
				Name = Name.Substring(1, Name.Length - 2).Replace("]]", "]");
			return Name;
		}

		/// <summary>
		/// Reads only the column schema by running a query that returns no rows, with syntax chosen
		/// per engine. Auto-increment columns and columns whose unquoted name is in ExcludedColumns
		/// are left out. The raw schema name is what gets added. On any exception the result is
		/// null and ErrMessage carries the message.
		/// </summary>
		private List<string> GetInsertableTableColumns(string TableName, HashSet<string> ExcludedColumns,
			out string ErrMessage)
		{
			ErrMessage = null;
			List<string> Columns = new List<string>();

			try
			{
				string LimitSql = DbEngine == MShDbEngine.SQLite
					? "SELECT * FROM " + Q(TableName) + " LIMIT 0"
					: "SELECT TOP 1 * FROM " + Q(TableName) + " WHERE 1=0";

				using (DbCommand LimitCmd = CreateCommand())
				{
					LimitCmd.CommandText = _dbProvider.TransformSql(LimitSql);
					using (DbDataReader Reader = LimitCmd.ExecuteReader(CommandBehavior.SchemaOnly))
					{
						DataTable Schema = Reader.GetSchemaTable();
						if (Schema != null)
						{
							foreach (DataRow Row in Schema.Rows)
							{
								string ColName = Convert.ToString(Row["ColumnName"]);
								if (string.IsNullOrWhiteSpace(ColName)) continue;

								bool IsAuto = false;
								if (Schema.Columns.Contains("IsAutoIncrement") &&
								    Row["IsAutoIncrement"] != null &&
								    !ReferenceEquals(Row["IsAutoIncrement"], DBNull.Value))
									IsAuto = Convert.ToBoolean(Row["IsAutoIncrement"]);

								string NormalizedColName = NormalizeIdentifierName(ColName);
								if (!IsAuto && !ExcludedColumns.Contains(NormalizedColName)) Columns.Add(ColName);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				ErrMessage = ex.Message;
				return null;
			}

			return Columns;
		}

		/// <summary>
		/// A blank type, TEXT, STRING or RELATION gives TEXT(255). MEMO and LONGTEXT give MEMO, and
		/// BOOL and YESNO give BOOLEAN. Any other normalized type is passed through as is.
		/// </summary>
		private string ToSqlFieldType(string FieldType)
		{
			string NormalizedType = NormalizeFieldType(FieldType);
			if (string.IsNullOrWhiteSpace(NormalizedType)) return "TEXT(255)";
			if (NormalizedType.Equals("TEXT") ||
			    NormalizedType.Equals("STRING")) return "TEXT(255)";
			if (NormalizedType.Equals("MEMO") ||
			    NormalizedType.Equals("LONGTEXT")) return "MEMO";
			if (NormalizedType.Equals("BOOL") ||
			    NormalizedType.Equals("YESNO")) return "BOOLEAN";
			if (NormalizedType.Equals("RELATION")) return "TEXT(255)";
			return NormalizedType;
		}

		// Костыль из-за того, что винформы путешествуют по разным потокам
		// и вызывают ошибку
		public int SaveGnAttrOpn(MShModel Model, int GnInd, DateTime DtSave, out string ErrMessage)
		{
			// Works through the add-in's global loader, not this instance. The save runs only if
			// opening succeeded, and an exception becomes -1 with its message. CloseDB runs inside
			// the using block and gets ErrMessage by reference, so it can replace that message.
			int Result;
			using (Globals.ThisAddIn.Loader.OpenDB(out Result, out ErrMessage))
			{
				try
				{
					if (Result == 0)
						Result = Globals.ThisAddIn.Loader.SaveGnAttr(Model, GnInd, DtSave, out ErrMessage);
				}
				catch (Exception ex)
				{
					Result = -1;
					ErrMessage = ex.Message;
				}

				Globals.ThisAddIn.Loader.CloseDB(ref ErrMessage);
			}

			GC.Collect();
			GC.Collect();
			return Result;
		}
	}
}
