/*
 * Holds the serializable settings that control how dictionary-based axes are formatted and which
 * dictionary fields they show, edited in a property grid with localized labels.
 * ZenviVoAxisFormatRule is one formatting rule: scope flags, font, colors and number format, tied
 * to an optional selection and filter expression. DicSelFrm pairs a dictionary selection with a
 * ZenviVoArDicFormat, which holds the ordered list of ZenviVoDicField entries plus hierarchy and
 * header styling. Each type's Copy/Clone gives the copy its own clones of nested selections,
 * expressions, field lists and fonts instead of sharing them. ChangeCodes passes code mappings
 * down to the nested objects and reports whether any changed; ZenviVoDicField turns a field choice
 * into SQL column text and display strings for a dictionary the caller supplies.
 */
using ElveBex.ResourcesLang;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Text;

namespace ElveBex.DraroTro
{
    /// <summary>
    /// One formatting rule: which parts it applies to (header, extra header, data) and the font,
    /// colors, number format and block flag it sets. The rule's target is given by RuleSelection
    /// and RuleExpression.
    /// </summary>
    [Serializable]
    public class ZenviVoAxisFormatRule
    {
        /// <summary>
        /// Hidden from the property grid, like the other members here marked Browsable(false);
        /// these are set from code, not by the grid user.
        /// </summary>
        [Browsable(false)]
        public bool IsX { get; set; } = true;
        [Browsable(false)]
        public string RuleName { get; set; } = null;
        /// <summary>
        /// A public field, not a property, so property-grid reflection never lists it even without
        /// the Browsable attribute; GetDesc shows it next to the rule name.
        /// </summary>
        [Browsable(false)]
        public int SortNumber = 0;
        [Browsable(false)]
        public ZenviVoSelection RuleSelection { get; set; } = null;
        [Browsable(false)]
        public ZenviVoFilterExpression RuleExpression { get; set; } = null;

        /// <summary>
        /// Each grid-visible property reads and writes a private backing member, and its label,
        /// category and description are looked up by key in the ForPropertyGrid resources.
        /// </summary>
        [LocalizedDisplayName("AxisFProp_IsHeader", typeof(ForPropertyGrid))]
        [LocalizedCategory("AxisFCat_ApplyScope", typeof(ForPropertyGrid))]
        [LocalizedDescription("AxisFProp_IsHeader_Desc", typeof(ForPropertyGrid))]
        [ReadOnly(false)]
        public bool IsHeader { get { return prop_IsHeader; } set { prop_IsHeader = value; } }
        private bool prop_IsHeader { get; set; } = false;
        [LocalizedDisplayName("AxisFProp_HeaderInd", typeof(ForPropertyGrid))]
        [LocalizedCategory("AxisFCat_ApplyScope", typeof(ForPropertyGrid))]
        [LocalizedDescription("AxisFProp_HeaderInd_Desc", typeof(ForPropertyGrid))]
        [ReadOnly(false)]
        public int HeaderInd { get { return prop_HeaderInd; } set { prop_HeaderInd = value; } }
        private int prop_HeaderInd { get; set; } = 0;
        [LocalizedDisplayName("AxisFProp_IsExtHeader", typeof(ForPropertyGrid))]
        [LocalizedCategory("AxisFCat_ApplyScope", typeof(ForPropertyGrid))]
        [LocalizedDescription("AxisFProp_IsExtHeader_Desc", typeof(ForPropertyGrid))]
        [ReadOnly(false)]
        public bool IsExtHeader { get { return prop_IsExtHeader; } set { prop_IsExtHeader = value; } }
        private bool prop_IsExtHeader { get; set; } = false;
        [LocalizedDisplayName("AxisFProp_IsData", typeof(ForPropertyGrid))]
        [LocalizedCategory("AxisFCat_ApplyScope", typeof(ForPropertyGrid))]
        [LocalizedDescription("AxisFProp_IsData_Desc", typeof(ForPropertyGrid))]
        [ReadOnly(false)]
        public bool IsData { get { return prop_IsData; } set { prop_IsData = value; } }
        private bool prop_IsData { get; set; } = true;
        [LocalizedDisplayName("AxisFProp_Font", typeof(ForPropertyGrid))]
        [LocalizedCategory("AxisFCat_FormatParams", typeof(ForPropertyGrid))]
        [LocalizedDescription("AxisFProp_Font_Desc", typeof(ForPropertyGrid))]
        [ReadOnly(false)]
        public Font Font { get { return prop_Font; } set { prop_Font = value; } }
        /// <summary>
        /// Left null when no font is set; Copy keeps the null rather than creating a default font.
        /// </summary>
        private Font prop_Font;
        [LocalizedDisplayName("AxisFProp_FontColor", typeof(ForPropertyGrid))]
        [LocalizedCategory("AxisFCat_FormatParams", typeof(ForPropertyGrid))]
        [LocalizedDescription("AxisFProp_FontColor_Desc", typeof(ForPropertyGrid))]
        [ReadOnly(false)]
        public Color FontColor { get { return prop_FontColor; } set { prop_FontColor = value; } }
        /// <summary>
        /// An unset Color field holds the default struct value, which equals Color.Empty.
        /// </summary>
        private Color prop_FontColor;
        [LocalizedDisplayName("AxisFProp_BackColor", typeof(ForPropertyGrid))]
        [LocalizedCategory("AxisFCat_FormatParams", typeof(ForPropertyGrid))]
        [LocalizedDescription("AxisFProp_BackColor_Desc", typeof(ForPropertyGrid))]
        [ReadOnly(false)]
        public Color BackColor { get { return prop_BackColor; } set { prop_BackColor = value; } }
        private Color prop_BackColor;
        [LocalizedDisplayName("AxisFProp_IsBlock", typeof(ForPropertyGrid))]
        [LocalizedCategory("AxisFCat_DataAccess", typeof(ForPropertyGrid))]
        [LocalizedDescription("AxisFProp_IsBlock_Desc", typeof(ForPropertyGrid))]
        [ReadOnly(false)]
        public bool IsBlock { get { return prop_IsBlock; } set { prop_IsBlock = value; } }
        private bool prop_IsBlock = false;
        [LocalizedDisplayName("AxisFProp_NumberFormat", typeof(ForPropertyGrid))]
        [LocalizedCategory("AxisFCat_FormatParams", typeof(ForPropertyGrid))]
        [LocalizedDescription("AxisFProp_NumberFormat_Desc", typeof(ForPropertyGrid))]
        [ReadOnly(false)]
        public string NumberFormat { get { return prop_NumberFormat; } set { prop_NumberFormat = value; } }
        private string prop_NumberFormat = null;

        /// <summary>
        /// Defaults to -1. Excluded from binary serialization, but Copy still carries it over, so a
        /// clone made in the same session keeps the same key.
        /// </summary>
        [NonSerialized]
        [Browsable(false)]
        public long SessionUniqueKey = -1;

        /// <summary>
        /// Example: RuleName "Totals" and SortNumber 3 give "Totals [№:3]"; a null RuleName adds
        /// nothing to the concatenation, giving " [№:3]".
        /// </summary>
        public string GetDesc() { return RuleName + " [№:" + SortNumber.ToString() + "]"; }

        /// <summary>
        /// Overwrites every member of the destination. Selection and expression are cloned and the
        /// Font is cloned, because Font is a disposable GDI+ object and sharing one would let
        /// disposal on one rule affect the other. Colors are value types and strings are immutable,
        /// so plain assignment is enough for them.
        /// </summary>
        public void Copy(ZenviVoAxisFormatRule FrmtRuleDest)
        {
            FrmtRuleDest.IsX = IsX;
            FrmtRuleDest.RuleName = RuleName;
            FrmtRuleDest.SortNumber = SortNumber;
            if (RuleSelection == null) FrmtRuleDest.RuleSelection = null;
            else FrmtRuleDest.RuleSelection = RuleSelection.Clone();
            if (RuleExpression == null) FrmtRuleDest.RuleExpression = null;
            else FrmtRuleDest.RuleExpression = RuleExpression.Clone();
            FrmtRuleDest.IsHeader = IsHeader;
            FrmtRuleDest.HeaderInd = HeaderInd;
            FrmtRuleDest.IsExtHeader = IsExtHeader;
            FrmtRuleDest.IsData = IsData;
            FrmtRuleDest.Font = Font != null ? (Font)Font.Clone() : null;
            FrmtRuleDest.FontColor = FontColor;
            FrmtRuleDest.BackColor = BackColor;
            FrmtRuleDest.IsBlock = IsBlock;
            FrmtRuleDest.NumberFormat = NumberFormat;
            FrmtRuleDest.SessionUniqueKey = SessionUniqueKey;
        }

        /// <summary>
        /// All of the new instance's defaults are overwritten by Copy, so the result matches this
        /// rule member for member.
        /// </summary>
        public ZenviVoAxisFormatRule Clone()
        {
            ZenviVoAxisFormatRule FormatDest = new ZenviVoAxisFormatRule();
            Copy(FormatDest);
            return FormatDest;
        }

        /// <summary>
        /// Serialization errors are swallowed, so callers get null instead of an exception and must
        /// check for it.
        /// </summary>
        public string ToJson()
        {
            string Json_Result = null;

            //сериализуем объект в JSON представление
            try { Json_Result = JsonConvert.SerializeObject(this); }
            catch
            {
            }
            return Json_Result;
        }

        /// <summary>
        /// Uses |= rather than ||, so both nested objects are remapped even after the first reports
        /// a change. The result is true if either reported a change, and false when both are null.
        /// </summary>
        public bool ChangeCodes(Dictionary<string, string> GnMp, Dictionary<string, string> MeasMp)
        {
            bool IsChanged = false;
            if (RuleSelection != null)
                IsChanged |= RuleSelection.ChangeCodes(GnMp, MeasMp);
            if (RuleExpression != null)
                IsChanged |= RuleExpression.ChangeCodes(GnMp, MeasMp);
            return IsChanged;
        }
    }

    /// <summary>
    /// Selection starts out null while DicFormat starts as an empty format, so the field-listing
    /// methods need a Selection assigned first.
    /// </summary>
    [Serializable]
    public class DicSelFrm
    {
        public ZenviVoSelection Selection { get; set; }
        public ZenviVoArDicFormat DicFormat { get; set; } = new ZenviVoArDicFormat();
        public ZenviVoDimAddValuesParameters DicAddValues { get; set; }
        public bool IsRefresh { get; set; }

        /// <summary>
        /// Looks the dictionary up in the model by Selection.DicCode. A null Selection fails here
        /// with NullReferenceException.
        /// </summary>
        public ZenviVoDictionary GetDictionary(ZenviVoFullModel FModel)
        {
            return FModel.Model.Dictionaries[Selection.DicCode];
        }

        /// <summary>
        /// Writes one description per configured field, each ending in a line break, resolved
        /// against the dictionary the Selection points to. It returns an empty string when
        /// DicFields is empty.
        /// </summary>
        public string GetDicFields(ZenviVoFullModel FModel)
        {
            StringBuilder SBuilder = new StringBuilder();
            ZenviVoDictionary dic = FModel.Model.Dictionaries[Selection.DicCode];
            foreach (ZenviVoDicField f in DicFormat.DicFields)
                SBuilder.AppendLine(f.GetDescription(dic));
            return SBuilder.ToString();
        }

        /// <summary>
        /// Overwrites all four members of Dest. A null member in the source becomes null in Dest,
        /// including DicFormat, which otherwise always has a value.
        /// </summary>
        public void Copy(DicSelFrm Dest)
        {
            Dest.Selection = Selection == null ? null : Selection.Clone();
            Dest.DicFormat = DicFormat == null ? null : DicFormat.Clone();
            Dest.DicAddValues = DicAddValues == null ? null : DicAddValues.Clone();
            Dest.IsRefresh = IsRefresh;
        }

        /// <summary>
        /// Builds the same member-by-member copy as Copy, but into a new instance.
        /// </summary>
        public DicSelFrm Clone()
        {
            return new DicSelFrm
            {
                Selection = Selection == null ? null : Selection.Clone(),
                DicFormat = DicFormat == null ? null : DicFormat.Clone(),
                DicAddValues = DicAddValues == null ? null : DicAddValues.Clone(),
                IsRefresh = IsRefresh
            };
        }

        /// <summary>
        /// When IsMeas is set, the selection is re-pointed at AreaCode and the code maps are not
        /// applied to it. That step is not counted in the result, so the return value then reflects
        /// only DicAddValues. Otherwise the maps are applied to the selection and to the added
        /// values, and either can set the flag.
        /// </summary>
        public bool ChangeCodes(Dictionary<string, string> GnMp, Dictionary<string, string> MeasMp, bool IsMeas, string AreaCode)
        {
            bool IsChanged = false;
            if (IsMeas && Selection != null)
                Selection.SetMeasAreaSelection(AreaCode);
            else if (Selection != null)
                IsChanged |= Selection.ChangeCodes(GnMp, MeasMp);

            if (DicAddValues != null)
                IsChanged |= DicAddValues.ChangeCodes(GnMp, MeasMp);

            return IsChanged;
        }

    }

    /// <summary>
    /// Field list and styling for one dictionary axis: hierarchy behaviour (shift, drill, lock node
    /// data), header labels and wrap, and fonts and colors for headers, nodes and node data.
    /// </summary>
    [Serializable]
    public class ZenviVoArDicFormat
    {
        /// <summary>
        /// Order matters to callers: GetDicFields lists descriptions in this order. The list is
        /// hidden from the grid and edited elsewhere.
        /// </summary>
        [Browsable(false)]
        public List<ZenviVoDicField> DicFields { get; set; } = new List<ZenviVoDicField>();

        [LocalizedDisplayName("ArDicFProp_IsNodeShift", typeof(ForPropertyGrid))]
        [LocalizedCategory("ArDicFCat_HierarchyWork", typeof(ForPropertyGrid))]
        [LocalizedDescription("ArDicFProp_IsNodeShift_Desc", typeof(ForPropertyGrid))]
        [ReadOnly(false)]
        public bool IsNodeShift { get { return prop_IsNodeShift; } set { prop_IsNodeShift = value; } }
        /// <summary>
        /// Both hierarchy options shown here default to enabled; the lock and header options
        /// default to disabled.
        /// </summary>
        private bool prop_IsNodeShift = true;
        [LocalizedDisplayName("ArDicFProp_IsDrill", typeof(ForPropertyGrid))]
        [LocalizedCategory("ArDicFCat_HierarchyWork", typeof(ForPropertyGrid))]
        [LocalizedDescription("ArDicFProp_IsDrill_Desc", typeof(ForPropertyGrid))]
        [ReadOnly(false)]
        public bool IsDrill { get { return prop_IsDrill; } set { prop_IsDrill = value; } }
        private bool prop_IsDrill = true;
        [LocalizedDisplayName("ArDicFProp_IsLockNodeData", typeof(ForPropertyGrid))]
        [LocalizedCategory("ArDicFCat_HierarchyWork", typeof(ForPropertyGrid))]
        [LocalizedDescription("ArDicFProp_IsLockNodeData_Desc", typeof(ForPropertyGrid))]
        [ReadOnly(false)]
        public bool IsLockNodeData { get { return prop_IsLockNodeData; } set { prop_IsLockNodeData = value; } }
        private bool prop_IsLockNodeData { get; set; } = false;
        [LocalizedDisplayName("ArDicFProp_IsHdFieldsLabel", typeof(ForPropertyGrid))]
        [LocalizedCategory("ArDicFCat_HeaderOutput", typeof(ForPropertyGrid))]
        [LocalizedDescription("ArDicFProp_IsHdFieldsLabel_Desc", typeof(ForPropertyGrid))]
        [ReadOnly(false)]
        public bool IsHdFieldsLabel { get; set; } = false;
        [LocalizedDisplayName("ArDicFProp_IsWrap", typeof(ForPropertyGrid))]
        [LocalizedCategory("ArDicFCat_HeaderFormatting", typeof(ForPropertyGrid))]
        [LocalizedDescription("ArDicFProp_IsWrap_Desc", typeof(ForPropertyGrid))]
        [ReadOnly(false)]
        public bool IsWrap { get { return prop_IsWrap; } set { prop_IsWrap = value; } }
        private bool prop_IsWrap = false;
        [LocalizedDisplayName("ArDicFProp_HeaderFont", typeof(ForPropertyGrid))]
        [LocalizedCategory("ArDicFCat_HeaderFormatting", typeof(ForPropertyGrid))]
        [LocalizedDescription("ArDicFProp_HeaderFont_Desc", typeof(ForPropertyGrid))]
        [ReadOnly(false)]
        public Font HeaderFont { get { return prop_HeaderFont; } set { prop_HeaderFont = value; } }
        private Font prop_HeaderFont = null;
        [LocalizedDisplayName("ArDicFProp_HeaderFontColor", typeof(ForPropertyGrid))]
        [LocalizedCategory("ArDicFCat_HeaderFormatting", typeof(ForPropertyGrid))]
        [LocalizedDescription("ArDicFProp_HeaderFontColor_Desc", typeof(ForPropertyGrid))]
        [ReadOnly(false)]
        public Color HeaderFontColor { get { return prop_HeaderFontColor; } set { prop_HeaderFontColor = value; } }
        /// <summary>
        /// Color.Empty, with IsEmpty true, marks that no color has been assigned.
        /// </summary>
        private Color prop_HeaderFontColor = Color.Empty;
        [LocalizedDisplayName("ArDicFProp_NodeFont", typeof(ForPropertyGrid))]
        [LocalizedCategory("ArDicFCat_HeaderFormatting", typeof(ForPropertyGrid))]
        [LocalizedDescription("ArDicFProp_NodeFont_Desc", typeof(ForPropertyGrid))]
        [ReadOnly(false)]
        public Font NodeFont { get { return prop_NodeFont; } set { prop_NodeFont = value; } }
        private Font prop_NodeFont = null;
        [LocalizedDisplayName("ArDicFProp_NodeFontColor", typeof(ForPropertyGrid))]
        [LocalizedCategory("ArDicFCat_HeaderFormatting", typeof(ForPropertyGrid))]
        [LocalizedDescription("ArDicFProp_NodeFontColor_Desc", typeof(ForPropertyGrid))]
        [ReadOnly(false)]
        public Color NodeFontColor { get { return prop_NodeFontColor; } set { prop_NodeFontColor = value; } }
        private Color prop_NodeFontColor { get; set; } = Color.Empty;
        [LocalizedDisplayName("ArDicFProp_NodeBackColor", typeof(ForPropertyGrid))]
        [LocalizedCategory("ArDicFCat_HeaderFormatting", typeof(ForPropertyGrid))]
        [LocalizedDescription("ArDicFProp_NodeBackColor_Desc", typeof(ForPropertyGrid))]
        [ReadOnly(false)]
        public Color NodeBackColor { get { return prop_NodeBackColor; } set { prop_NodeBackColor = value; } }
        private Color prop_NodeBackColor { get; set; } = Color.Empty;
        [LocalizedDisplayName("ArDicFProp_NodeDataFont", typeof(ForPropertyGrid))]
        [LocalizedCategory("ArDicFCat_HeaderFormatting", typeof(ForPropertyGrid))]
        [LocalizedDescription("ArDicFProp_NodeDataFont_Desc", typeof(ForPropertyGrid))]
        [ReadOnly(false)]
        public Font NodeDataFont { get { return prop_NodeDataFont; } set { prop_NodeDataFont = value; } }
        private Font prop_NodeDataFont = null;
        [LocalizedDisplayName("ArDicFProp_NodeDataFontColor", typeof(ForPropertyGrid))]
        [LocalizedCategory("ArDicFCat_HeaderFormatting", typeof(ForPropertyGrid))]
        [LocalizedDescription("ArDicFProp_NodeDataFontColor_Desc", typeof(ForPropertyGrid))]
        [ReadOnly(false)]
        public Color NodeDataFontColor { get { return prop_NodeDataFontColor; } set { prop_NodeDataFontColor = value; } }
        private Color prop_NodeDataFontColor { get; set; } = Color.Empty;
        [LocalizedDisplayName("ArDicFProp_NodeDataBackColor", typeof(ForPropertyGrid))]
        [LocalizedCategory("ArDicFCat_HeaderFormatting", typeof(ForPropertyGrid))]
        [LocalizedDescription("ArDicFProp_NodeDataBackColor_Desc", typeof(ForPropertyGrid))]
        [ReadOnly(false)]
        public Color NodeDataBackColor { get { return prop_NodeDataBackColor; } set { prop_NodeDataBackColor = value; } }
        private Color prop_NodeDataBackColor { get; set; } = Color.Empty;

        /// <summary>
        /// Each field is cloned through ZenviVoDicField.Clone, so editing the destination's list or
        /// its fields leaves this format unchanged. Fonts are cloned for the same reason as in
        /// ZenviVoAxisFormatRule.Copy.
        /// </summary>
        public void CopyTo(ZenviVoArDicFormat Dest)
        {
            Dest.DicFields = DicFields == null ? null : DicFields.Select(x => x.Clone()).ToList();
            Dest.IsNodeShift = IsNodeShift;
            Dest.IsDrill = IsDrill;
            Dest.IsLockNodeData = IsLockNodeData;
            Dest.IsHdFieldsLabel = IsHdFieldsLabel;
            Dest.IsWrap = IsWrap;
            Dest.HeaderFont = HeaderFont == null ? null : (Font)HeaderFont.Clone();
            Dest.HeaderFontColor = HeaderFontColor;
            Dest.NodeFont = NodeFont == null ? null : (Font)NodeFont.Clone();
            Dest.NodeFontColor = NodeFontColor;
            Dest.NodeBackColor = NodeBackColor;
            Dest.NodeDataFont = NodeDataFont == null ? null : (Font)NodeDataFont.Clone();
            Dest.NodeDataFontColor = NodeDataFontColor;
            Dest.NodeDataBackColor = NodeDataBackColor;
        }

        public ZenviVoArDicFormat Clone()
        {
            ZenviVoArDicFormat FormatDest = new ZenviVoArDicFormat();
            CopyTo(FormatDest);
            return FormatDest;
        }

        /// <summary>
        /// Like ZenviVoAxisFormatRule.ToJson, returns null when serialization throws.
        /// </summary>
        public string ToJson()
        {
            string Json_Result = null;

            //сериализуем объект в JSON представление
            try { Json_Result = JsonConvert.SerializeObject(this); }
            catch
            {
            }
            return Json_Result;
        }
    }

    /// <summary>
    /// One output column of a dictionary. FieldType selects the key code or an attribute, and
    /// AttrInd indexes Dic.AttrList, with -1 meaning no attribute. The methods below check AttrInd
    /// &gt;= 0 before indexing.
    /// </summary>
    [Serializable]
    public class ZenviVoDicField
    {
        public string FieldType { get; set; } = "CODE";
        public int AttrInd { get; set; } = -1;
        public string ReplacementHdFieldName { get; set; } = null;
        private string ReplacementStr_Prop;
        /// <summary>
        /// Setting this rebuilds ReplacementDict from scratch, so old pairs never survive a new
        /// value. Example: "A: One; B:Two;;C" splits on ';' with empty parts dropped into "A: One",
        /// " B:Two" and "C". "C" has no ':' and is skipped, giving {A: "One", B: "Two"}. Text after
        /// a second ':' is ignored, and a repeated code keeps its last value.
        /// </summary>
        public string ReplacementStr
        {
            get { return ReplacementStr_Prop; }
            set {
                ReplacementStr_Prop = value;
                ReplacementDict.Clear();
                if (!string.IsNullOrEmpty(value))
                {
                    string[] splitted = value.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string s in splitted)
                    {
                        string[] pair = s.Split(new char[] { ':' });
                        if (pair.Length < 2) continue;
                        string code = pair[0].Trim();
                        string r_str = pair[1].Trim();
                        if (!string.IsNullOrEmpty(code))
                            ReplacementDict[code] = r_str;
                    }
                }
            }
        }

        /// <summary>
        /// Derived data, rebuilt by the ReplacementStr setter and marked NonSerialized so binary
        /// serialization leaves it out.
        /// </summary>
        [NonSerialized]
        public Dictionary<string, string> ReplacementDict = new Dictionary<string, string>();

        /// <summary>
        /// Returns "&lt;Dic.FormulaIdent&gt;.&lt;column&gt; as \"&lt;alias&gt;\"". Example:
        /// FormulaIdent "d1", KeyCodeFieldName "KC", ObjName "Region", FieldType "CODE" and no
        /// replacement name give d1.KC as "Region_CODE". When DicOrig is given, its key column name
        /// is read through Dic's FormulaIdent, except in the default branch, which always uses
        /// Dic's own. The ?? falls back only on null, so an empty ReplacementHdFieldName yields an
        /// empty alias.
        /// </summary>
        public string GetRepSqlPart(ZenviVoDictionary Dic, ZenviVoDictionary DicOrig = null)
        {
            string Result;
            switch (FieldType)
            {
                case "CODE":
                case "CODE_DATE":
                    Result = Dic.FormulaIdent + "." + (DicOrig != null ? DicOrig.KeyCodeFieldName : Dic.KeyCodeFieldName) + 
                        " as \"" + (ReplacementHdFieldName ?? Dic.ObjName + "_" + FieldType.Replace(' ', '_')) + "\"";
                    break;
                case "ATTRIBUTE":
                case "ATTRIBUTE_G":
                    // With an attribute index, the column is that attribute's FormulaIdent.
                    // Without one, it falls back to the key code column, like the CODE case.
                    if (AttrInd >= 0)
                        Result = Dic.FormulaIdent + "." + Dic.AttrList[AttrInd].FormulaIdent +
                            " as \"" + (ReplacementHdFieldName ?? Dic.ObjName + "_ " + Dic.AttrList[AttrInd].ObjName.Replace(' ', '_'))+ "\"";
                    else
                        Result = Dic.FormulaIdent + "." + (DicOrig != null ? DicOrig.KeyCodeFieldName : Dic.KeyCodeFieldName) + " as \""
                            + (ReplacementHdFieldName ?? Dic.ObjName + "_ " + FieldType.Replace(' ', '_')) + "\"";
                    break;
                default:
                    Result = Dic.FormulaIdent + "." + Dic.KeyCodeFieldName + " as \""
                        + (ReplacementHdFieldName ?? Dic.ObjName + "_ " + FieldType.Replace(' ', '_')) + "\"";
                    break;
            }

            return Result;
        }

        /// <summary>
        /// Unlike GetRepSqlPart, this treats an empty replacement name as absent. Example with
        /// ObjName "Region": "CODE" gives "CODE (Region)", an attribute named "Name" gives "Name
        /// (Region)", and any other type with AttrInd -1 gives "Region". Only an exact "CODE" takes
        /// the first branch, so "CODE_DATE" falls through to the AttrInd test.
        /// </summary>
        public string GenerateFieldName(ZenviVoDictionary Dic)
        {
            return !string.IsNullOrEmpty(ReplacementHdFieldName) ? ReplacementHdFieldName : FieldType.Equals("CODE") ? "CODE (" + Dic.ObjName + ")" :
                AttrInd >= 0 ? Dic.AttrList[AttrInd].ObjName + " (" + Dic.ObjName + ")" : Dic.ObjName;
        }

        public string GetDescription(ZenviVoDictionary Dic)
        {
            // Finds FieldType by ObjCode in the fixed field-type list. The first two list entries
            // are described by their name alone. Later entries also need an attribute and get its
            // name appended in single quotes. An unknown type, or a later type with AttrInd -1,
            // yields "<>".
            int found_i = ZENVIVOFixesValues.DimFieldTypeList.FindIndex(f => f.ObjCode.Equals(FieldType));
            if (found_i >= 0 && found_i <= 1) return ZENVIVOFixesValues.DimFieldTypeList[found_i].ObjName;
            else if (found_i >= 0 && AttrInd >= 0) return ZENVIVOFixesValues.DimFieldTypeList[found_i].ObjName + " '" + Dic.AttrList[AttrInd].ObjName + "'";
            else return "<>";
        }

        /// <summary>
        /// Assigning ReplacementStr already rebuilds the clone's dictionary. That dictionary is
        /// then replaced with a key-by-key copy of this field's dictionary, so the clone starts
        /// with the same entries but never shares the instance.
        /// </summary>
        public ZenviVoDicField Clone()
        {
            ZenviVoDicField FieldDest = new ZenviVoDicField();

            FieldDest.FieldType = FieldType;
            FieldDest.AttrInd = AttrInd;
            FieldDest.ReplacementStr = ReplacementStr;
            FieldDest.ReplacementHdFieldName = ReplacementHdFieldName;
            FieldDest.ReplacementDict = ReplacementDict == null ? null : ReplacementDict.ToDictionary(r => r.Key, r => r.Value);

            return FieldDest;
        }
    }
}
