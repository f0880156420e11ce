/*
 * Shows the values of a model's General dictionary as a hierarchy in a WinForms tree, with an icon
 * and a context menu chosen by each value's type. GTVRefresh resolves the model and limits a
 * selection. It then builds nodes by linking each row to its parent's node and fills two lookup
 * maps that GetGN, GetSelectedGN, SetSelectedGN and GnNodeRefresh later read. Menus come from the
 * per-type MenuItemConfig lists passed to GnTreeView2Set and are rebuilt by GnTreeViewInit. When a
 * menu opens, each item's visibility is checked again against the selected value. A right-click
 * selects its node first, so the menu acts on the node that was clicked.
 */
using ElveBex.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security;
using System.Windows.Forms;

namespace ElveBex.DraroTro
{
    public class GnTreeView2 : TreeView
    {
        /// <summary>
        /// Model being shown. When it is null, ResolveModel falls back to the add-in repository,
        /// and GTVRefresh replaces it with whatever model it resolved.
        /// </summary>
        private ZenviVoFullModel FModel;
        /// <summary>
        /// Selection that decides which rows appear. Its first rule's HierCode picks the hierarchy.
        /// When it is null, GTVRefresh creates a default hierarchy selection.
        /// </summary>
        private ZenviVoSelection GnSel = null;
        private string Lang = Properties.Settings.Default.Language;
        /// <summary>
        /// Filled only by GTVRefresh, which clears it first. GetGN and GetSelectedGN read it before
        /// falling back to the node's Tag.
        /// </summary>
        private readonly Dictionary<TreeNode, ZenviVoDicValue> NodeToGn = new Dictionary<TreeNode, ZenviVoDicValue>();
        /// <summary>
        /// Lookup is case-insensitive. If two rows have codes that differ only by case, the row
        /// added later replaces the earlier one.
        /// </summary>
        private readonly Dictionary<string, TreeNode> GnCodeToNode = new Dictionary<string, TreeNode>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Menu lists keyed by value type. When it is null, RebuildContextMenus builds no menus, so
        /// nodes get no context menu.
        /// </summary>
        private Dictionary<ZENVIVOGnTypes, List<MenuItemConfig>> SetupGnMenu = null;
        /// <summary>
        /// Menus created and owned by this control. They are disposed on every rebuild, so nodes
        /// must be given the new instances.
        /// </summary>
        private readonly Dictionary<ZENVIVOGnTypes, ContextMenuStrip> GnMenu = new Dictionary<ZENVIVOGnTypes, ContextMenuStrip>();

        public GnTreeView2() : base()
        {
            this.AllowDrop = true;
            HideSelection = false;
            // Makes a right-click select its node before the node's context menu opens. Opening
            // and Click both act on the selected node.
            this.NodeMouseClick += GnTreeView2_NodeMouseClick;
            EnsureImageList();
        }
        /// <summary>
        /// Replaces the model and drops the selection so the next GTVRefresh builds a default one.
        /// Existing nodes stay as they are until GTVRefresh runs.
        /// </summary>
        public void SetModel(ZenviVoFullModel FMdl, string Lang, DateTime DtSave)
        {
            FModel = FMdl;
            this.Lang = Lang;
            GnSel = null;
        }
        /// <summary>
        /// Rebuilds the menus from SetupGnMenu and gives the existing nodes the new menus.
        /// </summary>
        public void GnTreeViewInit(int Vid)
        {
            this.AllowDrop = true;
            HideSelection = false;
            EnsureImageList();
            // Must run before the loop below, because the loop reads GnMenu and the menus the
            // nodes held were just disposed.
            RebuildContextMenus();
            foreach (KeyValuePair<TreeNode, ZenviVoDicValue> kvp in NodeToGn)
                ApplyNodeMenuAndImage(kvp.Key, FModel?.Model?.General, kvp.Value);
        }

        /// <summary>
        /// Stores the model, selection and menu setup, then rebuilds the menus. It does not rebuild
        /// nodes; GTVRefresh does that.
        /// </summary>
        public void GnTreeView2Set(ZenviVoFullModel FMdl, Dictionary<ZENVIVOGnTypes, List<MenuItemConfig>> SetupGnMenu = null, ZenviVoSelection GnSel = null)
        {
            FModel = FMdl;
            this.GnSel = GnSel;
            this.SetupGnMenu = SetupGnMenu;
            GnTreeViewInit(2);
        }

        private static bool IsDesignTime()
        {
            return LicenseManager.UsageMode == LicenseUsageMode.Designtime;
        }

        /// <summary>
        /// Order is: the stored model, then null in the designer, then the add-in repository. Any
        /// exception from that lookup gives null.
        /// </summary>
        private ZenviVoFullModel ResolveModel()
        {
            if (FModel != null)
                return FModel;

            if (IsDesignTime())
                return null;

            try
            {
                return Globals.ThisAddIn?.RepositoryDev;
            }
            catch
            {
                return null;
            }
        }

        private void EnsureImageList()
        {
            // A list that already holds images is kept. These keys are the ones
            // ApplyNodeMenuAndImage passes to SetNodeImage.
            if (ImageList != null && ImageList.Images.Count > 0)
                return;

            try
            {
                ImageList imageList = new ImageList();
                imageList.Images.Add("Folder", Resources.folder);
                imageList.Images.Add("WorkBook", Resources.table_excel);
                imageList.Images.Add("Sheet", Resources.Sheet);
                imageList.Images.Add("Dictionary", Resources.Dictionary);
                imageList.Images.Add("DictionaryCopy", Resources.DictionaryCopy);
                imageList.Images.Add("Hierarchy", Resources.Hierarchy);
                imageList.Images.Add("Export", Resources.Export);
                imageList.Images.Add("Import", Resources.Import2);
                imageList.Images.Add("Area", Resources.Area);
                imageList.Images.Add("Attribute", Resources.Attribute);
                imageList.Images.Add("TableData", Resources.TblData);
                imageList.Images.Add("Python", Resources.Py);
                imageList.Images.Add("Task", Resources._123);
                imageList.Images.Add("ExportWb", Resources.ExportWb);
                imageList.Images.Add("ImportWb", Resources.ImportWb);
                imageList.Images.Add("GrpOperations", Resources.GrpOperations);
                imageList.Images.Add("Copy", Resources.Copy);
                imageList.Images.Add("ImportFile", Resources.ImportFile);
                imageList.Images.Add("ExportFile", Resources.ExportFile);
                imageList.Images.Add("ImportExcel", Resources.ImportExcel);
                imageList.Images.Add("Report", Resources.Report);
                ImageList = imageList;
            }
            catch
            {
                // Keep the tree usable in designer/runtime even if one resource is unavailable.
                ImageList = new ImageList();
            }
        }

        /// <summary>
        /// One ContextMenuStrip is made per type. Null or empty lists and null items are skipped.
        /// Each item's Tag keeps its config for Opening and Click.
        /// </summary>
        private void RebuildContextMenus()
        {
            foreach (ContextMenuStrip oldMenu in GnMenu.Values)
                oldMenu?.Dispose();
            GnMenu.Clear();

            if (SetupGnMenu == null)
                return;

            foreach (KeyValuePair<ZENVIVOGnTypes, List<MenuItemConfig>> kvp in SetupGnMenu)
            {
                if (kvp.Value == null || kvp.Value.Count == 0)
                    continue;

                ContextMenuStrip menu = new ContextMenuStrip();
                menu.Opening += GnContextMenu_Opening;

                foreach (MenuItemConfig item in kvp.Value)
                {
                    if (item == null)
                        continue;

                    if (item.IsSeparator)
                    {
                        menu.Items.Add(new ToolStripSeparator());
                        continue;
                    }

                    ToolStripMenuItem mi = new ToolStripMenuItem(item.Text);
                    mi.Enabled = item.Enabled;
                    mi.Tag = item;
                    mi.Click += GnMenuItem_Click;
                    menu.Items.Add(mi);
                }

                // A type whose list held only null items gets no menu. A list of only separators
                // still gets one, but Opening cancels it.
                if (menu.Items.Count > 0)
                    GnMenu[kvp.Key] = menu;
                else
                    menu.Dispose();
            }
        }

        /// <summary>
        /// Cancels the menu when nothing is selected. Separators are always shown, and each item is
        /// shown only if its config allows the selected value. An item is enabled only if it is
        /// visible and its config is enabled.
        /// </summary>
        private void GnContextMenu_Opening(object sender, CancelEventArgs e)
        {
            ZenviVoDicValue selectedGn = GetSelectedGN();
            if (selectedGn == null)
            {
                e.Cancel = true;
                return;
            }

            ContextMenuStrip menu = sender as ContextMenuStrip;
            bool hasVisibleItem = false;

            if (menu != null)
            {
                foreach (ToolStripItem item in menu.Items)
                {
                    ToolStripMenuItem mi = item as ToolStripMenuItem;
                    if (mi == null)
                    {
                        item.Visible = true;
                        continue;
                    }

                    MenuItemConfig cfg = mi.Tag as MenuItemConfig;
                    bool visible = cfg == null || cfg.IsVisibleFor(selectedGn);
                    mi.Visible = visible;
                    mi.Enabled = visible && (cfg == null || cfg.Enabled);
                    if (visible)
                        hasVisibleItem = true;
                }
            }

            // Example: a menu with a separator and one item whose predicate rejects the value has
            // no visible menu item, so it is cancelled.
            if (!hasVisibleItem)
                e.Cancel = true;
        }

        private void GnMenuItem_Click(object sender, EventArgs e)
        {
            ToolStripMenuItem mi = sender as ToolStripMenuItem;
            MenuItemConfig cfg = mi != null ? mi.Tag as MenuItemConfig : null;
            ZenviVoDicValue selectedGn = GetSelectedGN();

            // The rules are checked again at click time, so an action never runs for a value its
            // config rejects.
            if (cfg == null || !cfg.Enabled || !cfg.IsVisibleFor(selectedGn))
                return;

            cfg.Invoke(selectedGn);
        }

        private void GnTreeView2_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            if (e != null && e.Button == MouseButtons.Right && e.Node != null)
                SelectedNode = e.Node;
        }

        /// <summary>
        /// Lazy depth-first walk that yields each node before its children.
        /// </summary>
        public IEnumerable<TreeNode> AllNodes(TreeNodeCollection nodes)
        {
            foreach (TreeNode node in nodes)
            {
                yield return node;
                foreach (var child in AllNodes(node.Nodes))
                    yield return child;
            }
        }
        /// <summary>
        /// Rebuilds the whole tree from the selection. If IsExpandAll is true, every node is
        /// expanded afterwards.
        /// </summary>
        public void GTVRefresh(bool IsExpandAll)
        {
            string Parent;
            ZenviVoFullModel RModel = ResolveModel();
            // With no model or General dictionary, the method returns and the existing nodes are
            // kept.
            if (RModel?.Model == null || RModel.Model.General == null)
                return;
            FModel = RModel;
            EnsureImageList();

            var General = FModel.Model.General;
            if (GnSel == null)
                GnSel = new ZenviVoSelection(General.ObjCode, new SelectionRule { Action = "TO", OperationType = "HIERARCHY", HierCode = Properties.Settings.Default.GnHierCode });
            // The selection is limited against the model on every refresh. It supplies the row
            // list that Status yields below.
            GnSel.limit(FModel, true);

            List<ZenviVoDicValue> GnVals = General.Values;
            int Kn = GnVals.Count();
            NodeToGn.Clear();
            GnCodeToNode.Clear();

            this.SuspendLayout();
            this.Nodes.Clear();

            // The lookup is case-sensitive. If no hierarchy matches, or there are no values, the
            // tree is left empty, since the nodes were already cleared.
            int HierIdx = General.HierList.FindIndex(x => x.ObjCode.Equals(GnSel.Rules[0].HierCode));
            if (Kn > 0 && HierIdx >= 0)
            {
                // Indexed by row in General.Values, so a parent's node can be found from the
                // parent's row.
                TreeNode[] vsNodesTV = new TreeNode[Kn];
                ZenviVoDicValue GnVal;
                int u = -1;

                foreach ((int Row, string Status) in GnSel.Status)
                {
                    GnVal = GnVals[Row];
                    string strId = BuildNodeText(General, GnVal);

                    // A string in this hierarchy link is the parent's code; any other value makes
                    // the row a root.
                    if (GnVal.HierLinks[HierIdx].Item2 is string)
                    {
                        Parent = GnVal.HierLinks[HierIdx].Item2;
                        // Finds the first value whose code equals the parent code, matched
                        // case-sensitively. If that row has no node yet, the child is added at the
                        // root. Example: row 5 names row 2 as its parent. It becomes row 2's child
                        // only if row 2 came earlier in Status; otherwise it sits at the root.
                        u = GnVals.FindIndex(x => x.ValCode.Equals(Parent));
                        if (u < 0 || u >= vsNodesTV.Length || vsNodesTV[u] == null)
                            vsNodesTV[Row] = this.Nodes.Add(Convert.ToString(Row), strId);
                        else
                            vsNodesTV[Row] = vsNodesTV[u].Nodes.Add(Convert.ToString(Row), strId);
                    }
                    else
                        vsNodesTV[Row] = this.Nodes.Add(Convert.ToString(Row), strId);

                    vsNodesTV[Row].Tag = GnVal;
                    NodeToGn[vsNodesTV[Row]] = GnVal;
                    GnCodeToNode[GnVal.ValCode] = vsNodesTV[Row];
                    ApplyNodeMenuAndImage(vsNodesTV[Row], General, GnVal);
                }

                if (IsExpandAll)
                    this.ExpandAll();
            }

            this.ResumeLayout(false);
        }

        /// <summary>
        /// Uses the name, or the code in angle brackets when the name is null. For types 3 and 5 it
        /// appends the name of the value whose code is in AttrVals[4]. Example: "Sales" with
        /// AttrVals[4] "X1", where X1 is named "Book", gives "Sales &lt;Book&gt;". A null reference
        /// gives "Sales &lt;&gt;", and a code that matches nothing adds nothing.
        /// </summary>
        private string BuildNodeText(ZenviVoDictionary General, ZenviVoDicValue GnVal)
        {
            if (GnVal == null)
                return string.Empty;

            string nodeText = GnVal.ValName ?? $"<{GnVal.ValCode}>";
            if (!TryGetGnType(GnVal, out int type))
                return nodeText;

            if ((type == 3 || type == 5))
            {
                if (GnVal.AttrVals[4] == null)
                    nodeText += " <>";
                else
                {
                    ZenviVoDicValue Val;
                    if ((Val = General.Values.Find(d => d.ValCode.Equals(Convert.ToString(GnVal.AttrVals[4])))) != null)
                        nodeText += " <" + Val.ValName + ">";
                }
            }
            return nodeText;
        }

        /// <summary>
        /// A value with no readable type leaves the node's menu and image unchanged. A type with no
        /// built menu clears the node's menu. A type not listed in the switch keeps the images it
        /// had.
        /// </summary>
        private void ApplyNodeMenuAndImage(TreeNode node, ZenviVoDictionary General, ZenviVoDicValue GnVal)
        {
            if (node == null || !TryGetGnType(GnVal, out int type))
                return;

            if (GnMenu != null && GnMenu.TryGetValue((ZENVIVOGnTypes)type, out ContextMenuStrip selectedMenu) && selectedMenu != null)
                node.ContextMenuStrip = selectedMenu;
            else
                node.ContextMenuStrip = null;

            switch (type)
            {
                case (int)ZENVIVOGnTypes.Folder:
                case (int)ZENVIVOGnTypes.Views:
                    SetNodeImage(node, "Folder");
                    break;
                case (int)ZENVIVOGnTypes.Workbooks:
                case (int)ZENVIVOGnTypes.Values:
                    SetNodeImage(node, "WorkBook");
                    break;
                case (int)ZENVIVOGnTypes.Worksheets:
                case (int)ZENVIVOGnTypes.Value:
                    SetNodeImage(node, "Sheet");
                    break;
                case (int)ZENVIVOGnTypes.Model:
                case (int)ZENVIVOGnTypes.FullModel:
                    SetNodeImage(node, "Dictionary");
                    break;
                case (int)ZENVIVOGnTypes.ValueSet:
                    SetNodeImage(node, "Area");
                    break;
                case (int)ZENVIVOGnTypes.Attributes:
                case (int)ZENVIVOGnTypes.Attribute:
                    SetNodeImage(node, "Hierarchy");
                    break;
                case (int)ZENVIVOGnTypes.Import:
                    SetNodeImage(node, "Import");
                    break;
                case (int)ZENVIVOGnTypes.Export:
                    SetNodeImage(node, "Export");
                    break;
                case (int)ZENVIVOGnTypes.Distribution:
                    SetNodeImage(node, "Attribute");
                    break;
                case (int)ZENVIVOGnTypes.TableData:
                    SetNodeImage(node, "TableData");
                    break;
                case (int)ZENVIVOGnTypes.PythonCode:
                    SetNodeImage(node, "Python");
                    break;
                case (int)ZENVIVOGnTypes.PythonTask:
                    SetNodeImage(node, "Task");
                    break;
                case (int)ZENVIVOGnTypes.ImportWb:
                    SetNodeImage(node, "ImportWb");
                    break;
                case (int)ZENVIVOGnTypes.ExportWb:
                    SetNodeImage(node, "ExportWb");
                    break;
                case (int)ZENVIVOGnTypes.GrpOperations:
                    SetNodeImage(node, "GrpOperations");
                    break;
                case (int)ZENVIVOGnTypes.Copy:
                    SetNodeImage(node, "Copy");
                    break;
                case (int)ZENVIVOGnTypes.ImportFile:
                    SetNodeImage(node, "ImportFile");
                    break;
                case (int)ZENVIVOGnTypes.ExportFile:
                    SetNodeImage(node, "ExportFile");
                    break;
                case (int)ZENVIVOGnTypes.ImportExcel:
                    SetNodeImage(node, "ImportExcel");
                    break;
                case (int)ZENVIVOGnTypes.ModelCopy:
                    SetNodeImage(node, "DictionaryCopy");
                    break;
                case (int)ZENVIVOGnTypes.ReportWord:
                    SetNodeImage(node, "Report");
                    break;
            }
        }

        /// <summary>
        /// Reads the type from AttrVals[2]. It returns false, leaving gnType at 0, when the value
        /// is missing or cannot be converted to an int.
        /// </summary>
        private static bool TryGetGnType(ZenviVoDicValue value, out int gnType)
        {
            gnType = 0;
            try
            {
                if (value == null || value.AttrVals == null || value.AttrVals.Length <= 2 || value.AttrVals[2] == null)
                    return false;

                gnType = Convert.ToInt32(value.AttrVals[2]);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void SetNodeImage(TreeNode node, string imageKey)
        {
            // Both keys are set so the icon stays the same when the node is selected.
            node.ImageKey = imageKey;
            node.SelectedImageKey = imageKey;
        }
        /// <summary>
        /// Updates one node's text, menu and icon without rebuilding the tree; the node is not
        /// moved even if its parent changed. An unknown code is ignored. Without a General
        /// dictionary only the plain name is set.
        /// </summary>
        public void GnNodeRefresh(string GnCode)
        {
            if (GnCodeToNode.TryGetValue(GnCode, out TreeNode Node) && NodeToGn.TryGetValue(Node, out ZenviVoDicValue GnVal) && GnVal != null)
            {
                ZenviVoFullModel Model = ResolveModel();
                ZenviVoDictionary General = Model?.Model?.General;
                Node.Text = General == null ? (GnVal.ValName ?? $"<{GnVal.ValCode}>") : BuildNodeText(General, GnVal);
                Node.Tag = GnVal;

                if (General != null)
                    ApplyNodeMenuAndImage(Node, General, GnVal);
            }
        }
        /// <summary>
        /// Blank codes return null. If the map has no entry for the node, the node's Tag is used.
        /// </summary>
        public ZenviVoDicValue GetGN(string gnCode)
        {
            if (string.IsNullOrWhiteSpace(gnCode))
                return null;

            if (GnCodeToNode.TryGetValue(gnCode, out TreeNode Node) && Node != null)
            {
                if (NodeToGn.TryGetValue(Node, out ZenviVoDicValue GnVal))
                    return GnVal;
                return Node.Tag as ZenviVoDicValue;
            }
            return null;
        }

        /// <summary>
        /// Reads the map first, then the node's Tag. It returns null when nothing is selected.
        /// </summary>
        public ZenviVoDicValue GetSelectedGN()
        {
            ZenviVoDicValue GnVal = null;
            if (SelectedNode != null && NodeToGn.TryGetValue(SelectedNode, out GnVal))
                return GnVal;
            return SelectedNode?.Tag as ZenviVoDicValue;
        }

        /// <summary>
        /// Selects the node and scrolls it into view. A null or unknown code leaves the selection
        /// unchanged.
        /// </summary>
        public void SetSelectedGN(string GnCode)
        {
            if (GnCode != null && GnCodeToNode.TryGetValue(GnCode, out TreeNode Node))
            {
                SelectedNode = Node;
                Node.EnsureVisible();
            }
        }

    }

    /// <summary>
    /// One context-menu entry: its label, whether it is enabled, whether it is a separator,
    /// visibility rules and the action to run.
    /// </summary>
    public class MenuItemConfig
    {
        public string Text { get; set; } = "";

        public string OperationCode { get; set; }

        public bool Enabled { get; set; } = true;

        public bool IsSeparator { get; set; } = false;

        // Optional refinement by GN value
        public string VisibleForGnCode { get; set; }

        // Predicate that defines whether the operation is visible
        public Func<ZenviVoDicValue, bool> VisiblePredicate { get; set; }

        // Executed action
        public Action Action { get; set; }
        /// <summary>
        /// When set, it is used instead of Action and receives the selected value.
        /// </summary>
        public Action<ZenviVoDicValue> ObjectAction { get; set; }

        /// <summary>
        /// A null value is never visible. When VisibleForGnCode is set, the value's code must match
        /// it ignoring case. VisiblePredicate then decides, and a missing predicate allows the
        /// item. Example: VisibleForGnCode "abc" matches code "ABC", and a predicate returning
        /// false still hides the item.
        /// </summary>
        public bool IsVisibleFor(ZenviVoDicValue selectedGn)
        {
            if (selectedGn == null)
                return false;

            if (!string.IsNullOrWhiteSpace(VisibleForGnCode))
            {
                if (string.IsNullOrWhiteSpace(selectedGn.ValCode) || !string.Equals(selectedGn.ValCode, VisibleForGnCode, StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            return VisiblePredicate == null || VisiblePredicate(selectedGn);
        }

        /// <summary>
        /// Only one action runs: ObjectAction when it is set, otherwise Action if it is not null.
        /// </summary>
        public void Invoke(ZenviVoDicValue selectedGn)
        {
            if (ObjectAction != null)
                ObjectAction(selectedGn);
            else
                Action?.Invoke();
        }
    }
}
