/*
 * Holds the settings of one extended header line: its name, index flag, filter expression and
 * editability, plus display and formatting options shown in a property grid with localized
 * captions. Each grid property reads and writes a public backing field. Copy and Clone produce
 * independent copies, and ChangeCodes passes code maps on to the filter expression.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using static ElveBex.DraroTro.DefaultFunctions;
using System.ComponentModel;
using ElveBex.ResourcesLang;

namespace ElveBex.DraroTro
{
    [Serializable()]
    public class MSHExtHeader
    {
        /// <summary>
        /// Browsable(false) keeps these four settings out of the property grid; only the properties
        /// with localized attributes below are shown there.
        /// </summary>
        [Browsable(false)]
        public string ExtHeaderName { get; set; } = null;

        [Browsable(false)]
        public bool IsIndex { get; set; } = false;

        [Browsable(false)]
        public MShFilterExpression Expression { get; set; } = null;

        [Browsable(false)]
        public bool IsEditable { get; set; } = true;

                
        /// <summary>
        /// Public backing field for IsExtHeaderName; the property only forwards to it, so setting
        /// either one has the same effect.
        /// </summary>
        public bool prop_IsExtHeaderName = false;
        [ReadOnly(false)]
        [LocalizedDescription("ExtHeadProp_IsExtHeaderName_Desc", typeof(ForPropertyGrid))]
        [LocalizedCategory("ExtHeadCat_Display", typeof(ForPropertyGrid))]
        [LocalizedDisplayName("ExtHeadProp_IsExtHeaderName", typeof(ForPropertyGrid))]
        public bool IsExtHeaderName
        {
            get { return prop_IsExtHeaderName; }
            set { prop_IsExtHeaderName = value; }
        }

        public System.Drawing.Font prop_ExtHeaderFont = null;
        [ReadOnly(false)]
        [LocalizedDescription("ExtHeadProp_ExtHeaderFont_Desc", typeof(ForPropertyGrid))]
        [LocalizedCategory("ExtHeadCat_Formatting", typeof(ForPropertyGrid))]
        [LocalizedDisplayName("ExtHeadProp_ExtHeaderFont", typeof(ForPropertyGrid))]
        public System.Drawing.Font ExtHeaderFont
        {
            set { prop_ExtHeaderFont = value; }
            get { return prop_ExtHeaderFont; }
        }

        /// <summary>
        /// Color.Empty by default, which means no font colour has been chosen.
        /// </summary>
        public System.Drawing.Color prop_ExtHeaderFontColor = System.Drawing.Color.Empty;
        [ReadOnly(false)]
        [LocalizedDescription("ExtHeadProp_ExtHeaderFontColor_Desc", typeof(ForPropertyGrid))]
        [LocalizedCategory("ExtHeadCat_Formatting", typeof(ForPropertyGrid))]
        [LocalizedDisplayName("ExtHeadProp_ExtHeaderFontColor", typeof(ForPropertyGrid))]
        public System.Drawing.Color ExtHeaderFontColor
        {
            get { return prop_ExtHeaderFontColor; }
            set { prop_ExtHeaderFontColor = value; }
        }

        /// <summary>
        /// Starts from the shared label background colour rather than Empty.
        /// </summary>
        public System.Drawing.Color prop_ExtHeaderBackColor = DefaultColor.BackColorLabels;
        [ReadOnly(false)]
        [LocalizedDescription("ExtHeadProp_ExtHeaderBackColor_Desc", typeof(ForPropertyGrid))]
        [LocalizedCategory("ExtHeadCat_Formatting", typeof(ForPropertyGrid))]
        [LocalizedDisplayName("ExtHeadProp_ExtHeaderBackColor", typeof(ForPropertyGrid))]
        public System.Drawing.Color ExtHeaderBackColor
        {
            get { return prop_ExtHeaderBackColor; }
            set { prop_ExtHeaderBackColor = value; }
        }

        public string prop_ExtHeaderNumberFormat = null;
        [ReadOnly(false)]
        [LocalizedDescription("ExtHeadProp_ExtHeaderNumberFormat_Desc", typeof(ForPropertyGrid))]
        [LocalizedCategory("ExtHeadCat_Formatting", typeof(ForPropertyGrid))]
        [LocalizedDisplayName("ExtHeadProp_ExtHeaderNumberFormat", typeof(ForPropertyGrid))]
        public string ExtHeaderNumberFormat
        {
            get { return prop_ExtHeaderNumberFormat; }
            set { prop_ExtHeaderNumberFormat = value; }
        }

        /// <summary>
        /// Copies every setting into Dest. Expression and ExtHeaderFont are cloned, so Dest does
        /// not share those objects with this instance, and a null stays null. The rest are colours,
        /// which are value types, or strings, which are immutable, so plain assignment is enough.
        /// </summary>
        public void Copy(MSHExtHeader Dest)
        {
            Dest.ExtHeaderName = ExtHeaderName;
            Dest.IsIndex = IsIndex;
            Dest.Expression = Expression == null ? null : Expression.Clone();
            Dest.IsEditable = IsEditable;

            Dest.IsExtHeaderName = IsExtHeaderName;
            Dest.ExtHeaderFont = ExtHeaderFont == null ? null : (System.Drawing.Font)ExtHeaderFont.Clone();
            Dest.ExtHeaderFontColor = ExtHeaderFontColor;
            Dest.ExtHeaderBackColor = ExtHeaderBackColor;
            Dest.ExtHeaderNumberFormat = ExtHeaderNumberFormat;
        }

        /// <summary>
        /// Returns a new instance filled by Copy, so it is exactly as deep as Copy.
        /// </summary>
        public MSHExtHeader Clone()
        {
            MSHExtHeader New = new MSHExtHeader();

            Copy(New);

            return New;
        }

        /// <summary>
        /// Returns false when there is no expression; otherwise returns whatever the expression's
        /// own ChangeCodes reports for GnMp and MeasMp.
        /// </summary>
        public bool ChangeCodes(Dictionary<string, string> GnMp, Dictionary<string, string> MeasMp)
        {
            bool res = false;

            if (Expression != null) res = Expression.ChangeCodes(GnMp, MeasMp);

            return res;
        }

    }
}
