/*
 * Plain data holders with public get/set properties and no behaviour beyond one computed flag. A
 * ZenviVoGnObjectReference sits at the centre: search results wrap one, and object info wraps one
 * together with its load status, parent, ancestors, children and optional JSON sections. Measure
 * info nests area dictionaries and formulas; each formula nests selections, and each selection
 * nests rules. The two page types carry offset, limit, total and more-results fields next to an
 * error string and a list of values, and the availability type reports flags plus a reason.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace ElveBex.DraroTro
{
    public sealed class ZenviVoGnObjectReference
    {
        public string ObjectId { get; set; }
        public string ObjectType { get; set; }
        public int GnType { get; set; }
        public string GnTypeName { get; set; }
        public string Name { get; set; }
        public string FullName { get; set; }
        public string FormulaIdent { get; set; }
        public string DictionaryCode { get; set; }
        public string ParentId { get; set; }
        public long SortNumber { get; set; }
        public string Path { get; set; }
        public int State { get; set; }
        public bool IsDeleted { get; set; }
        public int ActiveChildCount { get; set; }
        /// <summary>
        /// Computed on each read and never stored: true only when ActiveChildCount is above zero,
        /// so a count of 0 or a negative value gives false. There is no setter, so change
        /// ActiveChildCount to change this result.
        /// </summary>
        public bool HasChildren { get { return ActiveChildCount > 0; } }
    }

    public sealed class ZenviVoGnSearchResult
    {
        /// <summary>
        /// Stays null until assigned, so readers of a search result should check it before use.
        /// </summary>
        public ZenviVoGnObjectReference Object { get; set; }
        public int Score { get; set; }
        public string MatchedBy { get; set; }
        public bool IsExact { get; set; }
    }

    public sealed class ZenviVoGnObjectInfo
    {
        public ZenviVoGnObjectReference Object { get; set; }
        public ZenviVoGnObjectLoadInfo LoadStatus { get; set; }
        public ZenviVoGnObjectReference Parent { get; set; }
        /// <summary>
        /// Ancestors and Children start as empty lists, so items can be added without a null check.
        /// The public setters still allow them to be replaced with null.
        /// </summary>
        public List<ZenviVoGnObjectReference> Ancestors { get; set; } = new List<ZenviVoGnObjectReference>();
        public List<ZenviVoGnObjectReference> Children { get; set; } = new List<ZenviVoGnObjectReference>();

        /// <summary>
        /// The JObject sections have no initializer and stay null unless assigned, so code reading
        /// them must handle null.
        /// </summary>
        public JObject ObjectDescription { get; set; }
        public JObject ObjectProperties { get; set; }
        public JObject GeneralAttributes { get; set; }

        public JObject Dictionary { get; set; }
        public JObject RelatedData { get; set; }
        public JObject DeleteImpact { get; set; }
    }

    public sealed class ZenviVoGnObjectLoadInfo
    {
        public bool Requested { get; set; }
        public bool IsRequired { get; set; }
        public bool WasAlreadyLoaded { get; set; }
        public bool Attempted { get; set; }
        public bool IsLoaded { get; set; }
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        /// <summary>
        /// Nullable with no default value, so it stays null until a load time is assigned.
        /// </summary>
        public DateTime? LastLoadedTime { get; set; }
    }

    public sealed class ZenviVoDictionaryValuesPage
    {
        public string DictionaryCode { get; set; }
        public string DictionaryName { get; set; }
        public bool IsLoaded { get; set; }
        public JObject Structure { get; set; }

        /// <summary>
        /// These paging fields are set independently: nothing here derives HasMore from Offset,
        /// Limit and TotalCount, so whoever fills the page must keep them consistent.
        /// </summary>
        public int Offset { get; set; }
        public int Limit { get; set; }
        public int TotalCount { get; set; }
        public bool HasMore { get; set; }

        /// <summary>
        /// Error and Values are separate properties, and neither one clears or checks the other.
        /// </summary>
        public string Error { get; set; }

        public List<JObject> Values { get; set; } = new List<JObject>();
    }

    public sealed class ZenviVoModelMeasureInfo
    {
        public string ValCode { get; set; }
        public string ShortName { get; set; }
        public string LongName { get; set; }
        public string MeasureIdnt { get; set; }
        public string MeasureType { get; set; }
        public long SortNumber { get; set; }
        public string Unit { get; set; }
        public string Filter { get; set; }
        public string AreaCode { get; set; }
        public ZenviVoGnObjectReference Area { get; set; }
        public string SheetCode { get; set; }
        public string WorkbookIdnt { get; set; }
        public string SheetIdnt { get; set; }
        public int State { get; set; }
        public bool IsDeleted { get; set; }
        /// <summary>
        /// This is a stored number, not Formulas.Count, so it can differ from the list's size
        /// unless both are kept in step.
        /// </summary>
        public int FormulaCount { get; set; }

        /// <summary>
        /// Both nested lists start empty rather than null.
        /// </summary>
        public List<ZenviVoModelAreaDictionaryInfo> AreaDictionaries { get; set; } = new List<ZenviVoModelAreaDictionaryInfo>();
        public List<ZenviVoModelMeasureFormulaInfo> Formulas { get; set; } = new List<ZenviVoModelMeasureFormulaInfo>();
    }

    public sealed class ZenviVoModelAreaDictionaryInfo
    {
        public string DicCode { get; set; }
        public string Axis { get; set; }
        public int AxisIndex { get; set; }
        public string HierCode { get; set; }
        /// <summary>
        /// A stored count that is not tied to any collection in this type.
        /// </summary>
        public int RuleCount { get; set; }
    }

    public sealed class ZenviVoModelMeasureFormulaInfo
    {
        public int IList { get; set; }
        public long SessionUniqueKey { get; set; }
        public string Formula { get; set; }
        public string Comments { get; set; }
        public int IExtHeader { get; set; }
        public bool IsHierarchyFormula { get; set; }

        public List<ZenviVoModelFormulaSelectionInfo> Selections { get; set; } = new List<ZenviVoModelFormulaSelectionInfo>();
        /// <summary>
        /// Uses the default string comparer, so key lookups are case-sensitive and ordinal, and
        /// keys differing only in letter case are treated as separate entries.
        /// </summary>
        public Dictionary<string, bool> IsAggregate { get; set; } = new Dictionary<string, bool>();
    }

    public sealed class ZenviVoModelFormulaSelectionInfo
    {
        public string DicCode { get; set; }
        public string HierCode { get; set; }
        public int FinSort { get; set; }

        /// <summary>
        /// Starts as an empty list, so a selection with no rules yields an empty enumeration rather
        /// than null.
        /// </summary>
        public List<ZenviVoModelFormulaSelectionRuleInfo> Rules { get; set; } = new List<ZenviVoModelFormulaSelectionRuleInfo>();
    }

    public sealed class ZenviVoModelFormulaSelectionRuleInfo
    {
        public string Action { get; set; }
        public string OperationType { get; set; }
        public bool IsIcl { get; set; }
        public string HierCode { get; set; }
        public int ArgInd { get; set; }
        public string ArgCode { get; set; }
        public int QuanElements { get; set; }
        /// <summary>
        /// Unlike the other lists in this file, this one has no initializer, so it is null until
        /// assigned and must be checked before enumerating.
        /// </summary>
        public List<string> Values { get; set; }
        public string SelCode { get; set; }
        public string SortAD { get; set; }
        public bool HasExpression { get; set; }
    }

    public sealed class ZenviVoModelMeasuresPage
    {
        public string RequestedAreaIdentifier { get; set; }
        public string AreaCode { get; set; }
        public string AreaFormulaIdent { get; set; }
        public string AreaName { get; set; }
        public string AreaMatchedBy { get; set; }

        public int Offset { get; set; }
        public int Limit { get; set; }
        public int TotalCount { get; set; }
        public bool HasMore { get; set; }

        public string Error { get; set; }

        public List<ZenviVoModelMeasureInfo> Values { get; set; } = new List<ZenviVoModelMeasureInfo>();
    }

    public sealed class ZenviVoDictionaryValuesAvailability
    {
        public string DictionaryCode { get; set; }
        public int ErrorCode { get; set; }
        /// <summary>
        /// Each flag is stored on its own: IsAvailable is not computed from IsStructureReady,
        /// IsTablesConfigured or ErrorCode, so the code that fills the object decides how they
        /// relate.
        /// </summary>
        public bool IsAvailable { get; set; }
        public bool IsNewObject { get; set; }
        public bool IsStructureReady { get; set; }
        public bool IsTablesConfigured { get; set; }
        public string Reason { get; set; }
    }
}
