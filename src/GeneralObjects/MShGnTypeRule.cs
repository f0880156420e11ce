/*
 * Keeps a table of which operation codes are allowed for each node type, optionally narrowed by a
 * node code. MShGnTypeRule holds one case-insensitive set of trimmed codes. MShGnTypeRuleRegistry
 * keys these rules by type plus trimmed code, where a null code means the generic rule for the
 * type. The registry constructor fills default delete, special and create rules through the same
 * registration methods that callers use. Queries merge the generic rule with the code-specific
 * one, and registration only ever adds codes, so calls can come in any order.
 */
namespace ElveBex.GeneralObjects
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using ElveBex.DraroTro;

	public class MShGnTypeRule
	{
		public MSHGnTypes GnType { get; set; }
		public string GnCode { get; set; }
		/// <summary>
		/// Compared with OrdinalIgnoreCase, so "Open" and "open" are one entry; the setter is
		/// private but the set itself stays mutable for anyone holding the rule.
		/// </summary>
		public HashSet<string> AllowedOperationCodes { get; private set; }

		public MShGnTypeRule()
		{
			AllowedOperationCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		}

		/// <summary>
		/// A null array is ignored; each code is trimmed and blank entries are skipped, so passing
		/// " a ", "A" and "" leaves a single entry "a".
		/// </summary>
		public void AddAllowedOperations(params string[] operationCodes)
		{
			if (operationCodes == null)
				return;

			foreach (string item in operationCodes)
			{
				string normalized = NormalizeOperationCode(item);
				if (string.IsNullOrWhiteSpace(normalized))
					continue;

				AllowedOperationCodes.Add(normalized);
			}
		}

		/// <summary>
		/// Null or blank input returns false before the lookup, since blanks are never stored.
		/// </summary>
		public bool ContainsOperation(string operationCode)
		{
			string normalized = NormalizeOperationCode(operationCode);
			return !string.IsNullOrWhiteSpace(normalized) &&
				AllowedOperationCodes.Contains(normalized);
		}

		private static string NormalizeOperationCode(string operationCode)
		{
			return string.IsNullOrWhiteSpace(operationCode)
				? null
				: operationCode.Trim();
		}
	}

	public class MShGnTypeRuleRegistry
	{
		/// <summary>
		/// The key is the type with the trimmed code, or null for the generic rule; tuple equality
		/// compares the code part ordinally and case-sensitively, unlike operation codes.
		/// </summary>
		private readonly Dictionary<(MSHGnTypes GnType, string GnCode), MShGnTypeRule> _rules;

		public MShGnTypeRuleRegistry()
		{
			_rules = new Dictionary<(MSHGnTypes GnType, string GnCode), MShGnTypeRule>();
			RegisterDefaultRules();
		}

		/// <summary>
		/// Each step only adds to sets, so their order does not change the result;
		/// SystemDictionary, for example, gets its generic rule from the special step even though
		/// the delete step skips it.
		/// </summary>
		private void RegisterDefaultRules()
		{
			RegisterDefaultDeleteRules();
			RegisterDefaultSpecialOperationRules();
			RegisterDefaultCreateOperationRules();
		}

		private void RegisterDefaultDeleteRules()
		{
			// Every enum value except the three system types gets its delete code on the generic
			// rule, so SystemHierarchy and SystemFolder get no generic rule unless a settings code
			// used below is blank.
			foreach (MSHGnTypes gnType in Enum.GetValues(typeof(MSHGnTypes)))
			{
				if (gnType == MSHGnTypes.SystemHierarchy ||
					gnType == MSHGnTypes.SystemFolder ||
					gnType == MSHGnTypes.SystemDictionary)
				{
					continue;
				}

				RegisterAllowedOperations(
					gnType,
					null,
					MShGnOperationsRegistrar.GetDeleteOperationCode(gnType));
			}
		}

		private void RegisterDefaultSpecialOperationRules()
		{
			RegisterAllowedOperations(
				MSHGnTypes.UserDictionary,
				null,
				MShGnOperationsRegistrar.GetEditValuesOperationCode(),
				MShGnOperationsRegistrar.GetLoadValuesOperationCode(),
				MShGnOperationsRegistrar.GetAddSavedSelectionOperationCode(),
				MShGnOperationsRegistrar.GetEditSavedSelectionOperationCode(),
				MShGnOperationsRegistrar.GetDeleteSavedSelectionOperationCode());

			RegisterAllowedOperations(
				MSHGnTypes.SystemDictionary,
				null,
				MShGnOperationsRegistrar.GetAddSavedSelectionOperationCode(),
				MShGnOperationsRegistrar.GetEditSavedSelectionOperationCode(),
				MShGnOperationsRegistrar.GetDeleteSavedSelectionOperationCode());

			RegisterAllowedOperations(
				MSHGnTypes.WorkbookWithDic,
				null,
				MShGnOperationsRegistrar.GetDefineSelectionOperationCode(MSHGnTypes.WorkbookWithDic));

			RegisterAllowedOperations(
				MSHGnTypes.WorksheetWithDic,
				null,
				MShGnOperationsRegistrar.GetDefineSelectionOperationCode(MSHGnTypes.WorksheetWithDic));

			RegisterAllowedOperations(
				MSHGnTypes.ActionGroup,
				null,
				MShGnOperationsRegistrar.GetDefineSelectionOperationCode(MSHGnTypes.ActionGroup));

			RegisterAllowedOperations(
				MSHGnTypes.DBImport,
				null,
				MShGnOperationsRegistrar.GetConfigureExternalDataMappingOperationCode(MSHGnTypes.DBImport),
				MShGnOperationsRegistrar.GetLoadTableDataValuesOperationCode(MSHGnTypes.DBImport));

			RegisterAllowedOperations(
				MSHGnTypes.DBExport,
				null,
				MShGnOperationsRegistrar.GetConfigureExternalDataMappingOperationCode(MSHGnTypes.DBExport));

			RegisterAllowedOperations(
				MSHGnTypes.PythonProgramm,
				null,
				MShGnOperationsRegistrar.GetConfigureExternalDataMappingOperationCode(MSHGnTypes.PythonProgramm));

			RegisterAllowedOperations(
				MSHGnTypes.WebImport,
				null,
				MShGnOperationsRegistrar.GetConfigureExternalDataMappingOperationCode(MSHGnTypes.WebImport),
				MShGnOperationsRegistrar.GetLoadTableDataValuesOperationCode(MSHGnTypes.WebImport));

			RegisterAllowedOperations(
				MSHGnTypes.WebExport,
				null,
				MShGnOperationsRegistrar.GetConfigureExternalDataMappingOperationCode(MSHGnTypes.WebExport));

			RegisterAllowedOperations(
				MSHGnTypes.FileImport,
				null,
				MShGnOperationsRegistrar.GetConfigureExternalDataMappingOperationCode(MSHGnTypes.FileImport),
				MShGnOperationsRegistrar.GetLoadTableDataValuesOperationCode(MSHGnTypes.FileImport));

			RegisterAllowedOperations(
				MSHGnTypes.FileExport,
				null,
				MShGnOperationsRegistrar.GetConfigureExternalDataMappingOperationCode(MSHGnTypes.FileExport));

			RegisterAllowedOperations(
				MSHGnTypes.ExcelImport,
				null,
				MShGnOperationsRegistrar.GetConfigureExternalDataMappingOperationCode(MSHGnTypes.ExcelImport));

			RegisterAllowedOperations(
				MSHGnTypes.Copy,
				null,
				MShGnOperationsRegistrar.GetConfigureCopyProfileOperationCode());

			RegisterAllowedOperations(
				MSHGnTypes.Report,
				null,
				MShGnOperationsRegistrar.GetConfigureReportOperationCode());

			RegisterAllowedOperations(
				MSHGnTypes.Area,
				null,
				MShGnOperationsRegistrar.GetDefineAreaDictionariesOperationCode(),
				MShGnOperationsRegistrar.GetEditAreaMeasuresOperationCode(),
				MShGnOperationsRegistrar.GetSetAreaHorizontalFilterOperationCode(),
				MShGnOperationsRegistrar.GetSetAreaVerticalFilterOperationCode());

			// TableData gets the same four area codes as Area plus open and save; each type keeps
			// its own set, so editing one list leaves the other unchanged.
			RegisterAllowedOperations(
				MSHGnTypes.TableData,
				null,
				MShGnOperationsRegistrar.GetOpenTableDataOperationCode(),
				MShGnOperationsRegistrar.GetSaveTableDataOperationCode(),
				MShGnOperationsRegistrar.GetDefineAreaDictionariesOperationCode(),
				MShGnOperationsRegistrar.GetEditAreaMeasuresOperationCode(),
				MShGnOperationsRegistrar.GetSetAreaHorizontalFilterOperationCode(),
				MShGnOperationsRegistrar.GetSetAreaVerticalFilterOperationCode());
		}

		/// <summary>
		/// Parent rules list create codes for allowed child types. SystemFolder rules hang on
		/// settings codes, so its children depend on which folder it is: with ModelCode it may
		/// create UserFolder, Workbook and WorkbookWithDic, while with TaskCode it may create only
		/// Task. A blank setting would fall back to the generic SystemFolder rule and apply to
		/// every such folder, and two settings with the same value would merge into one rule.
		/// </summary>
		private void RegisterDefaultCreateOperationRules()
		{
			RegisterAllowedCreateOperations(
				MSHGnTypes.SystemFolder,
				Properties.Settings.Default.ModelCode,
				MSHGnTypes.UserFolder,
				MSHGnTypes.Workbook,
				MSHGnTypes.WorkbookWithDic);

			RegisterAllowedCreateOperations(
				MSHGnTypes.SystemFolder,
				Properties.Settings.Default.TaskCode,
				MSHGnTypes.Task);

			RegisterAllowedCreateOperations(
				MSHGnTypes.SystemFolder,
				Properties.Settings.Default.GnTableDataGroupCode,
				MSHGnTypes.TableData);

			// Dictionary children are registered under both system types with the same code, so
			// either node carrying DictionaryCode allows them.
			RegisterAllowedCreateOperations(
				MSHGnTypes.SystemDictionary,
				Properties.Settings.Default.DictionaryCode,
				MSHGnTypes.UserDictionary,
				MSHGnTypes.UserDictionaryAlias);

			RegisterAllowedCreateOperations(
				MSHGnTypes.SystemFolder,
				Properties.Settings.Default.DictionaryCode,
				MSHGnTypes.UserDictionary,
				MSHGnTypes.UserDictionaryAlias);

			RegisterAllowedCreateOperations(
				MSHGnTypes.UserFolder,
				null,
				MSHGnTypes.UserFolder,
				MSHGnTypes.Workbook,
				MSHGnTypes.WorkbookWithDic);

			RegisterAllowedCreateOperations(
				MSHGnTypes.Workbook,
				null,
				MSHGnTypes.Worksheet,
				MSHGnTypes.WorksheetWithDic,
				MSHGnTypes.Report);

			RegisterAllowedCreateOperations(
				MSHGnTypes.WorkbookWithDic,
				null,
				MSHGnTypes.Worksheet,
				MSHGnTypes.WorksheetWithDic,
				MSHGnTypes.Report);

			RegisterAllowedCreateOperations(
				MSHGnTypes.Worksheet,
				null,
				MSHGnTypes.Area);

			RegisterAllowedCreateOperations(
				MSHGnTypes.WorksheetWithDic,
				null,
				MSHGnTypes.Area);

			RegisterAllowedCreateOperations(
				MSHGnTypes.UserDictionary,
				null,
				MSHGnTypes.UserHierarchy,
				MSHGnTypes.DicAttribute);

			RegisterAllowedCreateOperations(
				MSHGnTypes.TableData,
				null,
				MSHGnTypes.DBImport,
				MSHGnTypes.WebImport,
				MSHGnTypes.FileImport);

			RegisterAllowedCreateOperations(
				MSHGnTypes.Task,
				null,
				MSHGnTypes.ActionGroup,
				MSHGnTypes.DBImport,
				MSHGnTypes.DBExport,
				MSHGnTypes.PythonProgramm,
				MSHGnTypes.WebImport,
				MSHGnTypes.WebExport,
				MSHGnTypes.Copy,
				MSHGnTypes.FileImport,
				MSHGnTypes.FileExport,
				MSHGnTypes.ExcelImport);

			RegisterAllowedCreateOperations(
				MSHGnTypes.ActionGroup,
				null,
				MSHGnTypes.DBImport,
				MSHGnTypes.DBExport,
				MSHGnTypes.PythonProgramm,
				MSHGnTypes.WebImport,
				MSHGnTypes.WebExport,
				MSHGnTypes.Copy,
				MSHGnTypes.FileImport,
				MSHGnTypes.FileExport,
				MSHGnTypes.ExcelImport);
		}

		/// <summary>
		/// Registers on the generic rule. A call with a single string after the type binds to the
		/// overload below instead, so that string becomes the gnCode and no operation is added.
		/// </summary>
		public void RegisterAllowedOperations(
			MSHGnTypes gnType,
			params string[] operationCodes)
		{
			RegisterAllowedOperations(gnType, null, operationCodes);
		}

		/// <summary>
		/// Creates the rule even when no codes are given, which is enough for HasOperationRules to
		/// report it.
		/// </summary>
		public void RegisterAllowedOperations(
			MSHGnTypes gnType,
			string gnCode,
			params string[] operationCodes)
		{
			MShGnTypeRule rule = GetOrCreateRule(gnType, gnCode);
			rule.AddAllowedOperations(operationCodes);
		}

		public void RegisterAllowedCreateOperations(
			MSHGnTypes parentType,
			string parentGnCode,
			params MSHGnTypes[] childTypes)
		{
			// Returns before touching the table, so an empty child list creates no rule.
			if (childTypes == null || childTypes.Length == 0)
				return;

			List<string> operationCodes = new List<string>();
			foreach (MSHGnTypes childType in childTypes)
				operationCodes.Add(MShGnOperationsRegistrar.GetCreateOperationCode(childType));

			RegisterAllowedOperations(parentType, parentGnCode, operationCodes.ToArray());
		}

		/// <summary>
		/// Returns a sorted, read-only copy of the merged set, so later registrations do not change
		/// a list already returned.
		/// </summary>
		public IReadOnlyCollection<string> GetAllowedOperationCodes(
			MSHGnTypes gnType,
			string gnCode)
		{
			return new List<string>(
				GetMergedAllowedOperationCodes(gnType, gnCode).OrderBy(
					operationCode => operationCode,
					StringComparer.OrdinalIgnoreCase)).AsReadOnly();
		}

		public IReadOnlyCollection<string> GetAllowedOperationCodes(MSHGnTypes gnType)
		{
			return GetAllowedOperationCodes(gnType, null);
		}

		/// <summary>
		/// A null or blank operation code normalizes to null, which is never stored, so the answer
		/// is false.
		/// </summary>
		public bool IsOperationAllowed(
			MSHGnTypes gnType,
			string gnCode,
			string operationCode)
		{
			return GetMergedAllowedOperationCodes(gnType, gnCode)
				.Contains(NormalizeOperationCode(operationCode));
		}

		/// <summary>
		/// True when a rule exists even if its set is empty; GetRule normalizes the code, and a
		/// blank code checks only the generic rule.
		/// </summary>
		public bool HasOperationRules(MSHGnTypes gnType, string gnCode)
		{
			return GetRule(gnType, null) != null ||
				(!string.IsNullOrWhiteSpace(gnCode) && GetRule(gnType, gnCode) != null);
		}

		/// <summary>
		/// Returns null when no rule exists. The rule returned is the stored object, so adding
		/// codes to it changes the registry's later answers.
		/// </summary>
		public MShGnTypeRule GetRule(MSHGnTypes gnType, string gnCode)
		{
			MShGnTypeRule rule;
			_rules.TryGetValue(BuildKey(gnType, gnCode), out rule);
			return rule;
		}

		/// <summary>
		/// Unions the generic and code-specific sets into a fresh set. For example, Area with any
		/// code yields delete plus the four area codes from the generic rule, while SystemFolder
		/// with TaskCode yields only the create code for Task.
		/// </summary>
		private HashSet<string> GetMergedAllowedOperationCodes(
			MSHGnTypes gnType,
			string gnCode)
		{
			HashSet<string> operationCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

			MShGnTypeRule genericRule = GetRule(gnType, null);
			if (genericRule != null)
				operationCodes.UnionWith(genericRule.AllowedOperationCodes);

			string normalizedGnCode = NormalizeGnCode(gnCode);
			if (!string.IsNullOrWhiteSpace(normalizedGnCode))
			{
				MShGnTypeRule specificRule = GetRule(gnType, normalizedGnCode);
				if (specificRule != null)
					operationCodes.UnionWith(specificRule.AllowedOperationCodes);
			}

			return operationCodes;
		}

		/// <summary>
		/// The lookup and the stored rule both use the normalized code, so " x " and "x" reach the
		/// same rule, whose GnCode reads "x".
		/// </summary>
		private MShGnTypeRule GetOrCreateRule(MSHGnTypes gnType, string gnCode)
		{
			(MSHGnTypes GnType, string GnCode) key = BuildKey(gnType, gnCode);
			MShGnTypeRule rule;
			if (!_rules.TryGetValue(key, out rule))
			{
				rule = new MShGnTypeRule
				{
					GnType = gnType,
					GnCode = NormalizeGnCode(gnCode)
				};
				_rules[key] = rule;
			}

			return rule;
		}

		private (MSHGnTypes GnType, string GnCode) BuildKey(
			MSHGnTypes gnType,
			string gnCode)
		{
			return (gnType, NormalizeGnCode(gnCode));
		}

		/// <summary>
		/// Null, empty and whitespace all map to null, the generic key.
		/// </summary>
		private static string NormalizeGnCode(string gnCode)
		{
			return string.IsNullOrWhiteSpace(gnCode)
				? null
				: gnCode.Trim();
		}

		private static string NormalizeOperationCode(string operationCode)
		{
			return string.IsNullOrWhiteSpace(operationCode)
				? null
				: operationCode.Trim();
		}
	}
}
