// Stand-in for VSTO (Microsoft.Office.Tools, Microsoft.Office.Tools.Excel,
// Microsoft.VisualStudio.Tools.Applications.Runtime): the add-in base class and its lifecycle, task panes, the factory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StartupObjectAttribute : Attribute
    {
        public StartupObjectAttribute(int index) { }
    }

    /// <summary>The data cache of a document (AddInBase.DataHost is null for an add-in).</summary>
    public interface ICachedDataProvider
    {
        bool IsCacheInitialized { get; }
        void FillCachedData(object hostItem);
        void StartCaching(object hostItem, string memberName);
        void StopCaching(object hostItem, string memberName);
        bool IsCached(object hostItem, string memberName);
        bool NeedsFill(object hostItem, string memberName);
    }
}

namespace Microsoft.Office.Tools
{
    /// <summary>
    /// Base of ThisAddIn. The host runs the lifecycle as Office does: RunInitialize, RunInitializeDataBindings,
    /// (ribbons are made), RunFinishInitialization (its OnStartup raises Startup); at the end RunShutdown (Shutdown).
    /// </summary>
    public abstract class AddInBase
    {
        private readonly object factory;
        private readonly IServiceProvider serviceProvider;

        protected AddInBase(object factory, IServiceProvider serviceProvider, string primaryCookie, string identifier)
        {
            this.factory = factory;
            this.serviceProvider = serviceProvider;
        }

        public Microsoft.VisualStudio.Tools.Applications.Runtime.ICachedDataProvider DataHost => null;

        public event EventHandler Startup;
        public event EventHandler Shutdown;

        protected virtual void Initialize() { }
        protected virtual void InitializeDataBindings() { }
        protected virtual void FinishInitialization() { }
        protected virtual void OnStartup() => Startup?.Invoke(this, EventArgs.Empty);
        protected virtual void OnShutdown() => Shutdown?.Invoke(this, EventArgs.Empty);
        protected virtual object RequestComAddInAutomationService() => null;

        public void BeginInit() { }
        public void EndInit() { }

        /// <summary>The host object (the Excel Application): from the service provider, else the factory's.</summary>
        protected T GetHostItem<T>(Type type, string cookie)
        {
            object o = serviceProvider?.GetService(type);
            if (o == null && factory is Excel.ApplicationFactory f) o = f.Application;
            return (T)o;
        }

        // ---- host hooks ----
        public void RunInitialize() => Initialize();
        public void RunInitializeDataBindings() => InitializeDataBindings();
        public void RunFinishInitialization() => FinishInitialization();
        public void RunShutdown() => OnShutdown();
    }

    /// <summary>A task pane showing a user control; the host docks it and shows it while Visible is true.</summary>
    public class CustomTaskPane : IDisposable
    {
        private bool visible;

        internal CustomTaskPane(UserControl control, string title, object window) { Control = control; Title = title; Window = window; }

        public UserControl Control { get; }
        public string Title { get; }
        /// <summary>The Excel window the pane belongs to (late-bound, as in VSTO).</summary>
        public dynamic Window { get; }
        public int Width { get; set; } = 300;
        public Microsoft.Office.Core.MsoCTPDockPositionRestrict DockPositionRestrict { get; set; }

        public Microsoft.Office.Core.MsoCTPDockPosition DockPosition { get; set; } = Microsoft.Office.Core.MsoCTPDockPosition.msoCTPDockPositionRight;

        public bool Visible
        {
            get => visible;
            set { if (visible == value) return; visible = value; VisibleChanged?.Invoke(this, EventArgs.Empty); }
        }

        public event EventHandler VisibleChanged;

        public void Dispose() => Control?.Dispose();
    }

    public class CustomTaskPaneCollection : IEnumerable<CustomTaskPane>, IDisposable
    {
        private readonly List<CustomTaskPane> panes = new List<CustomTaskPane>();

        /// <summary>Host: raised after a pane is added or removed.</summary>
        public event EventHandler Changed;

        public CustomTaskPane Add(UserControl control, string title, object window)
        {
            var pane = new CustomTaskPane(control, title, window);
            panes.Add(pane);
            Changed?.Invoke(this, EventArgs.Empty);
            return pane;
        }

        public bool Remove(CustomTaskPane customTaskPane)
        {
            if (!panes.Remove(customTaskPane)) return false;
            customTaskPane.Visible = false;
            customTaskPane.Dispose();
            Changed?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public void BeginInit() { }
        public void EndInit() { }
        public void Dispose() { foreach (CustomTaskPane p in panes.ToList()) Remove(p); }
        public IEnumerator<CustomTaskPane> GetEnumerator() => panes.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Smart tags (not used beyond being made, initialised and disposed).</summary>
    public class SmartTagCollection : IDisposable
    {
        public void BeginInit() { }
        public void EndInit() { }
        public void Dispose() { }
    }
}

namespace Microsoft.Office.Tools.Excel
{
    /// <summary>The VSTO factory the add-in is made with (Globals.Factory); made by the host with the Excel Application.</summary>
    public class ApplicationFactory
    {
        private readonly Microsoft.Office.Tools.Ribbon.RibbonFactory ribbonFactory = new Microsoft.Office.Tools.Ribbon.RibbonFactory();

        public ApplicationFactory(Microsoft.Office.Interop.Excel.Application application) { Application = application; }

        public Microsoft.Office.Interop.Excel.Application Application { get; }
        /// <summary>Host: the task pane collections the add-in made (usually one).</summary>
        public List<Microsoft.Office.Tools.CustomTaskPaneCollection> TaskPaneCollections { get; } = new List<Microsoft.Office.Tools.CustomTaskPaneCollection>();

        public Microsoft.Office.Tools.Ribbon.RibbonFactory GetRibbonFactory() => ribbonFactory;

        public Microsoft.Office.Tools.CustomTaskPaneCollection CreateCustomTaskPaneCollection(object hostItemProvider, IServiceProvider serviceProvider,
            string primaryCookie, string identifier, object containerComponent)
        {
            var c = new Microsoft.Office.Tools.CustomTaskPaneCollection();
            TaskPaneCollections.Add(c);
            return c;
        }

        public Microsoft.Office.Tools.SmartTagCollection CreateSmartTagCollection(object hostItemProvider, IServiceProvider serviceProvider,
            string primaryCookie, string identifier, object containerComponent) => new Microsoft.Office.Tools.SmartTagCollection();
    }
}

namespace Microsoft.Office.Tools.Excel.Extensions
{
    /// <summary>Namespace kept for the add-in's using line (VSTO's extension methods are not used).</summary>
    public static class ExtensionsPlaceholder { }
}
