// Stand-in for Office core (Microsoft.Office.Core): command bars (the cell context menu), document properties,
// custom XML parts and the Mso enums the add-in uses, with Office's numbers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Core
{
    public enum MsoCTPDockPosition { msoCTPDockPositionLeft = 0, msoCTPDockPositionRight = 2 }
    public enum MsoCTPDockPositionRestrict { msoCTPDockPositionRestrictNone = 0, msoCTPDockPositionRestrictNoChange = 1 }
    public enum MsoDocProperties { msoPropertyTypeString = 4 }
    public enum MsoControlType { msoControlButton = 1 }
    public enum RibbonControlSize { RibbonControlSizeLarge = 1 }

    public delegate void _CommandBarButtonEvents_ClickEventHandler(CommandBarButton Ctrl, ref bool CancelDefault);

    /// <summary>The application's command bars; a bar is made on first use of its name (e.g. "Cell", the cell context menu).</summary>
    public class CommandBars
    {
        private readonly List<CommandBar> bars = new List<CommandBar>();
        public CommandBar this[object Index]
        {
            get
            {
                if (!(Index is string name)) return bars[Convert.ToInt32(Index) - 1];
                CommandBar bar = bars.FirstOrDefault(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase));
                if (bar == null) { bar = new CommandBar(name); bars.Add(bar); }
                return bar;
            }
        }
    }

    public class CommandBar
    {
        internal CommandBar(string name) { Name = name; Controls = new CommandBarControls(); }
        internal string Name { get; }
        public CommandBarControls Controls { get; }
        /// <summary>Back to the built-in menu: the controls added by add-ins go away.</summary>
        public void Reset() => Controls.list.Clear();
    }

    public class CommandBarControls : IEnumerable
    {
        internal readonly List<CommandBarControl> list = new List<CommandBarControl>();
        /// <summary>Adds a button (the only control type the stand-in makes) before 1-based position Before, else at the end.</summary>
        public CommandBarControl Add([Optional] object Type, [Optional] object Id, [Optional] object Parameter, [Optional] object Before, [Optional] object Temporary)
        {
            var b = new CommandBarButton();
            if (Before is int i && i >= 1 && i <= list.Count) list.Insert(i - 1, b); else list.Add(b);
            return b;
        }
        public IEnumerator GetEnumerator() => list.ToList().GetEnumerator();
    }

    public class CommandBarControl
    {
        internal CommandBarControl() { }
        public string Caption { get; set; }
        public bool BeginGroup { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
        /// <summary>Host: the user chose this menu entry.</summary>
        public virtual void Execute() { }
    }

    public class CommandBarButton : CommandBarControl
    {
        internal CommandBarButton() { }
        public event _CommandBarButtonEvents_ClickEventHandler Click;
        /// <summary>Host: the user chose this menu entry; raises Click.</summary>
        public override void Execute()
        {
            bool cancel = false;
            Click?.Invoke(this, ref cancel);
        }
    }

    public class DocumentProperty
    {
        internal DocumentProperty() { }
        public string Name { get; set; }
        public dynamic Value { get; set; }
    }

    /// <summary>A workbook's custom document properties (1-based, or by name).</summary>
    public class DocumentProperties : IEnumerable
    {
        internal readonly List<DocumentProperty> list = new List<DocumentProperty>();
        public int Count => list.Count;
        [System.Runtime.CompilerServices.IndexerName("_Default")] public DocumentProperty this[object Index] => Item(Index);
        public DocumentProperty Item(object Index)
        {
            if (Index is string n)
                return list.FirstOrDefault(p => string.Equals(p.Name, n, StringComparison.OrdinalIgnoreCase))
                    ?? throw new ArgumentException("Invalid property name: " + n);
            int i = Convert.ToInt32(Index);
            if (i < 1 || i > list.Count) throw new ArgumentException("Invalid property index: " + i);
            return list[i - 1];
        }
        public DocumentProperty Add(string Name, bool LinkToContent, [Optional] object Type, [Optional] object Value, [Optional] object LinkSource)
        {
            if (list.Any(p => string.Equals(p.Name, Name, StringComparison.OrdinalIgnoreCase)))
                throw new COMException("A property with this name already exists.", unchecked((int)0x80004005));
            var p = new DocumentProperty { Name = Name, Value = Value is System.Reflection.Missing ? null : Value };
            list.Add(p);
            return p;
        }
        public IEnumerator GetEnumerator() => list.ToList().GetEnumerator();
    }

    public class CustomXMLPart
    {
        internal readonly CustomXMLParts owner;
        internal CustomXMLPart(CustomXMLParts owner, string id, string xml) { this.owner = owner; Id = id; XML = xml; }
        public string Id { get; }
        public string XML { get; }
        public void Delete() => owner.list.Remove(this);
    }

    /// <summary>A workbook's custom XML parts, each with an id "{GUID}".</summary>
    public class CustomXMLParts
    {
        internal readonly List<CustomXMLPart> list = new List<CustomXMLPart>();
        public CustomXMLPart Add([Optional] object XML, [Optional] object SchemaCollection)
        {
            string xml = XML as string ?? "";
            try { System.Xml.Linq.XDocument.Parse(xml); }
            catch (System.Xml.XmlException e) { throw new COMException("The XML is not valid: " + e.Message, unchecked((int)0x80004005)); }
            var part = new CustomXMLPart(this, "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}", xml);
            list.Add(part);
            return part;
        }
        internal void Load(string id, string xml) => list.Add(new CustomXMLPart(this, id, xml));
        /// <summary>The part with that id, or null.</summary>
        public CustomXMLPart SelectByID(string Id) => list.FirstOrDefault(p => string.Equals(p.Id, Id, StringComparison.OrdinalIgnoreCase));
    }
}
