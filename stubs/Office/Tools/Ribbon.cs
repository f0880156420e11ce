// Stand-in for VSTO ribbons (Microsoft.Office.Tools.Ribbon): the designer's controls keep what they are given
// (Label, Image, Visible, Enabled, Checked, Items...) so a host can show them; PerformClick raises Click.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;

namespace Microsoft.Office.Tools.Ribbon
{
    public enum RibbonControlIdType { Office = 1 }

    public delegate void RibbonControlEventHandler(object sender, RibbonControlEventArgs e);
    public delegate void RibbonUIEventHandler(object sender, RibbonUIEventArgs e);

    public class RibbonControlEventArgs : EventArgs
    {
        public RibbonControlEventArgs(RibbonControl control) { Control = control; }
        public RibbonControl Control { get; }
    }

    public class RibbonUIEventArgs : EventArgs { }

    public class RibbonControlId
    {
        public RibbonControlIdType ControlIdType { get; set; }
    }

    /// <summary>Base of ribbon tabs, groups and controls.</summary>
    public abstract class RibbonComponent : Component
    {
        private static int nextId;
        /// <summary>
        /// The Id is made here from the type name and a process-wide counter, for example
        /// RibbonButton_3. In VSTO the runtime assigns control ids.
        /// </summary>
        protected RibbonComponent() { Id = "Ribbon" + GetType().Name.Replace("Ribbon", "") + "_" + ++nextId; }

        public string Id { get; }
        public string Name { get; set; }

        /// <summary>Host: raised when something shown (Label, Image, Visible, Enabled, Checked, Items) changes.</summary>
        public event EventHandler Changed;
        protected void OnChanged() => Changed?.Invoke(this, EventArgs.Empty);

        public void SuspendLayout() { }
        public void ResumeLayout(bool performLayout) { }
        public void PerformLayout() { }
    }

    public abstract class RibbonControl : RibbonComponent
    {
        private string label;
        private bool visible = true, enabled = true;

        public string Label { get => label; set { label = value; OnChanged(); } }
        public bool Visible { get => visible; set { visible = value; OnChanged(); } }
        public bool Enabled { get => enabled; set { enabled = value; OnChanged(); } }
    }

    /// <summary>Items of a group or menu; adding/removing raises the owner's Changed.</summary>
    public class RibbonControlList : System.Collections.ObjectModel.Collection<RibbonControl>
    {
        private readonly Action changed;
        internal RibbonControlList(Action changed) { this.changed = changed; }
        protected override void InsertItem(int index, RibbonControl item) { base.InsertItem(index, item); changed(); }
        protected override void RemoveItem(int index) { base.RemoveItem(index); changed(); }
        protected override void ClearItems() { base.ClearItems(); changed(); }
        protected override void SetItem(int index, RibbonControl item) { base.SetItem(index, item); changed(); }
    }

    public class RibbonButton : RibbonControl
    {
        private Image image;
        public Image Image { get => image; set { image = value; OnChanged(); } }
        public bool ShowImage { get; set; }
        public Microsoft.Office.Core.RibbonControlSize ControlSize { get; set; }
        public event RibbonControlEventHandler Click;
        /// <summary>Host: the user clicked the button.</summary>
        public virtual void PerformClick() => Click?.Invoke(this, new RibbonControlEventArgs(this));
    }

    public class RibbonToggleButton : RibbonControl
    {
        private Image image;
        private bool isChecked;
        public Image Image { get => image; set { image = value; OnChanged(); } }
        public bool ShowImage { get; set; }
        public Microsoft.Office.Core.RibbonControlSize ControlSize { get; set; }
        public bool Checked { get => isChecked; set { isChecked = value; OnChanged(); } }
        public event RibbonControlEventHandler Click;
        /// <summary>Host: the user clicked the toggle: Checked flips, then Click is raised.</summary>
        public void PerformClick()
        {
            Checked = !Checked;
            Click?.Invoke(this, new RibbonControlEventArgs(this));
        }
    }

    public class RibbonLabel : RibbonControl { }

    public class RibbonMenu : RibbonControl
    {
        private Image image;
        public RibbonMenu() { Items = new RibbonControlList(OnChanged); }
        public Image Image { get => image; set { image = value; OnChanged(); } }
        public bool ShowImage { get; set; }
        /// <summary>Items can change at run time (true) or only while the ribbon is made.</summary>
        public bool Dynamic { get; set; }
        /// <summary>
        /// This list accepts changes at any time and raises Changed even when Dynamic is false,
        /// whereas VSTO lets a menu's items change at run time only when Dynamic is true.
        /// </summary>
        public IList<RibbonControl> Items { get; }
    }

    public class RibbonGroup : RibbonComponent
    {
        private string label;
        private bool visible = true;
        public RibbonGroup() { Items = new RibbonControlList(OnChanged); }
        public string Label { get => label; set { label = value; OnChanged(); } }
        public bool Visible { get => visible; set { visible = value; OnChanged(); } }
        public IList<RibbonControl> Items { get; }
    }

    public class RibbonTab : RibbonComponent
    {
        private string label;
        public RibbonControlId ControlId { get; } = new RibbonControlId();
        public string Label { get => label; set { label = value; OnChanged(); } }
        public IList<RibbonGroup> Groups { get; } = new List<RibbonGroup>();
    }

    /// <summary>Makes the ribbon controls and keeps the ribbons made with it.</summary>
    public class RibbonFactory
    {
        /// <summary>Host: the ribbons made with this factory.</summary>
        public List<RibbonBase> Ribbons { get; } = new List<RibbonBase>();

        public RibbonTab CreateRibbonTab() => new RibbonTab();
        public RibbonGroup CreateRibbonGroup() => new RibbonGroup();
        public RibbonButton CreateRibbonButton() => new RibbonButton();
        public RibbonToggleButton CreateRibbonToggleButton() => new RibbonToggleButton();
        public RibbonMenu CreateRibbonMenu() => new RibbonMenu();
        public RibbonLabel CreateRibbonLabel() => new RibbonLabel();
    }

    public class RibbonBase : Component
    {
        public RibbonBase(RibbonFactory factory)
        {
            Factory = factory;
            factory.Ribbons.Add(this);
        }

        public RibbonFactory Factory { get; }
        public string Name { get; set; }
        public string RibbonType { get; set; }
        public IList<RibbonTab> Tabs { get; } = new List<RibbonTab>();

        public event RibbonUIEventHandler Load;
        /// <summary>Host: the ribbon is shown (Office's Load).</summary>
        public void PerformLoad() => Load?.Invoke(this, new RibbonUIEventArgs());

        public void SuspendLayout() { }
        public void ResumeLayout(bool performLayout) { }
    }

    /// <summary>Base of the generated ThisRibbonCollection (Globals.Ribbons).</summary>
    public class RibbonCollectionBase : IEnumerable<RibbonBase>
    {
        private readonly RibbonFactory factory;
        public RibbonCollectionBase(RibbonFactory factory) { this.factory = factory; }
        protected T GetRibbon<T>() where T : RibbonBase => factory.Ribbons.OfType<T>().FirstOrDefault();
        public IEnumerator<RibbonBase> GetEnumerator() => factory.Ribbons.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
