/*
 * Shows the General dictionary entries listed in a selection's Status as a WinForms tree. Each
 * entry is placed under the node of the parent code that its category hierarchy link names. When
 * measure view is on, measures are hung under the nodes that their category attribute points to.
 * MeasTreeViewSet must run first: it stores the model and selection, loads the images and performs
 * the first refresh. The lookup, selection and search methods then resolve nodes through the
 * shared TrNodes index rather than through the tree.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ElveBex.ZENVIVOData;
using ElveBex.Properties;

namespace ElveBex.ZENVIVOData
{
    /// <summary>
    /// Tree of model objects from General, with measures hung under their category. A node's Name
    /// is the object code, or "#MSHMeas#" plus the measure code. TrNodes maps that name to the
    /// node, its type and, for measures, the value.
    /// </summary>
    partial class MeasTreeView : TreeView
    {
        /// <summary>
        /// Reference model set by MeasTreeViewSet; MTVRefresh reads General, Dictionaries and
        /// Measures from its Model without a null check, so the setter must run before any refresh.
        /// </summary>
        private ZenviVoFullModel FModel = null;
        /// <summary>
        /// True when the model passed to MeasTreeViewSet equals Globals.ThisAddIn.RepositoryDev.
        /// </summary>
        private bool IsRepModel = true;

        /// <summary>
        /// Created on the first refresh and never cleared afterwards, so a later refresh overwrites
        /// the entries for codes it adds again. ObjType holds the integer from AttrVals[2], or
        /// ObjType.Measures for measure nodes. DV is filled only for measures.
        /// </summary>
        Dictionary<string, (TreeNode Nd, int ObjType, ZenviVoDicValue DV)> TrNodes = null;

        /// <summary>
        /// Supplies the (Id, Code) pairs that become tree nodes; with a null selection a refresh
        /// only clears the tree.
        /// </summary>
        private ZenviVoSelection MeasSel;
        /// <summary>
        /// When false, the refresh builds only the General entries and skips the measure pass.
        /// </summary>
        private bool IsMeasView;
        public void MeasTreeViewSet(ZenviVoFullModel FMdl, ZenviVoSelection MeasSel, bool IsMeasView)
        {
            FModel = FMdl;                                                         // Опорная модель
            IsRepModel = FMdl == Globals.ThisAddIn.RepositoryDev;
            this.MeasSel = MeasSel;
            this.IsMeasView = IsMeasView;

            // A new ImageList is built on each call; the string keys added here are the values
            // MTVRefresh writes into ImageKey and SelectedImageKey.
            ImageList = new ImageList();
            ImageList.Images.Add("Folder", Resources.folder);
            ImageList.Images.Add("WorkBook", Resources.table_excel);
            ImageList.Images.Add("Sheet", Resources.Sheet);
            ImageList.Images.Add("Area", Resources.Area);
            ImageList.Images.Add("TableData", Resources.TblData);
            ImageList.Images.Add("Measure", Resources.measure);

            MTVRefresh();
        }

        public void MTVRefresh()
        {
            // ilevel is the position of the hierarchy whose ObjCode equals
            // Settings.Default.GnHierCode; it indexes each entry's HierLinks to find the parent
            // code, and -1 (not found) skips building.
            ZenviVoDictionary AllSheets = FModel.Model.General;

            // Привязка к категориям
            int ilevel = AllSheets.HierList.FindIndex(x => x.ObjCode.Equals(Settings.Default.GnHierCode));

            // Layout stays suspended while the nodes are cleared and rebuilt, and is resumed after
            // ExpandAll at the end.
            SuspendLayout();
            Nodes.Clear();

            if (TrNodes == null) TrNodes = new Dictionary<string, (TreeNode Nd, int ObjType, ZenviVoDicValue DV)>();

            // If General is empty, the hierarchy level is missing or there is no selection, the
            // tree is simply left empty.
            if (AllSheets != null && AllSheets.Values.Count() > 0 && ilevel >= 0 && MeasSel != null)
            {
                // Формируем выборку
                MeasSel.limit(FModel, true);

                (TreeNode Nd, int ObjType, ZenviVoDicValue DV) P;
                ZenviVoDicValue GV;
                string mch;
                TreeNode CurNode;
                int dTp;
                ZenviVoDictionary Dic_;
                // An entry becomes a child only if its parent code is already a key in TrNodes, so
                // parents should come before their children in Status; otherwise the child lands
                // at the root.
                foreach ((int Id, string Code) in MeasSel.Status)
                {
                    GV = AllSheets.Values[Id];
                    // Item2 of the hierarchy link is the parent code. The node goes to the root
                    // when that code is null or unknown, otherwise under the parent's node.
                    // Convert.ToInt32 turns a null AttrVals[2] into 0.
                    if ((mch = GV.HierLinks[ilevel].Item2) == null || !TrNodes.TryGetValue(GV.HierLinks[ilevel].Item2, out P))
                        TrNodes[Code] = ((Nodes.Add(System.Convert.ToString(Code), GV.ValName)), System.Convert.ToInt32(GV.AttrVals[2]), null);
                    else
                        TrNodes[Code] = ((P.Nd.Nodes.Add(System.Convert.ToString(Code), GV.ValName)), System.Convert.ToInt32(GV.AttrVals[2]), null);

                    CurNode = (TreeNode)TrNodes[Code].Nd;
                    // A null type attribute leaves the node with no image key and no suffix.
                    if (GV.AttrVals[2] != null)
                    {
                        switch (dTp = System.Convert.ToInt32(GV.AttrVals[2]))
                        {
                            // BoldData and SourcePages, like any unlisted type, get no image key.
                            case (int)ObjType.BoldData:
                                break;
                            case (int)ObjType.SourcePages:
                                break;
                            case (int)ObjType.Category:
                            case (int)ObjType.Regions:
                                CurNode.ImageKey = "Folder";
                                CurNode.SelectedImageKey = "Folder";
                                break;
                            case (int)ObjType.SourceFile:
                            case (int)ObjType.WorkBook:
                                CurNode.ImageKey = "WorkBook";
                                CurNode.SelectedImageKey = "WorkBook";
                                // A WorkBook's text gets the name of the dictionary whose code is
                                // in AttrVals[4]. Example: AttrVals[4] "D1" naming dictionary
                                // "Sales" turns "Book" into "Book <Sales>"; a null attribute gives
                                // " <>" and an unknown code gives " < ??? >".
                                if (dTp == (int)ObjType.WorkBook)
                                {
                                    if (GV.AttrVals[4] == null) { CurNode.Text += " <>"; }
                                    else if (FModel.Model.Dictionaries.TryGetValue(System.Convert.ToString(GV.AttrVals[4]), out Dic_)) { CurNode.Text += " <" + Dic_.ObjName + ">"; }
                                    else { CurNode.Text += " < ??? >"; }
                                }
                                break;
                            case (int)ObjType.SheetExcel:
                            case (int)ObjType.SourceSheet:
                                CurNode.ImageKey = "Sheet";
                                CurNode.SelectedImageKey = "Sheet";
                                // A SourceSheet uses the same lookup, but unlike a WorkBook it
                                // also shows " < ??? >" when the attribute is null.
                                if (dTp == (int)ObjType.SourceSheet)
                                {
                                    if (GV.AttrVals[4] == null) { CurNode.Text += " < ??? >"; }
                                    else if (FModel.Model.Dictionaries.TryGetValue(System.Convert.ToString(GV.AttrVals[4]), out Dic_)) { CurNode.Text += " <" + Dic_.ObjName + ">"; }
                                    else { CurNode.Text += " < ??? >"; }
                                }
                                break;
                            case (int)ObjType.Area2:
                                CurNode.ImageKey = "Area";
                                CurNode.SelectedImageKey = "Area";
                                break;
                            case (int)ObjType.LAData:
                                CurNode.ImageKey = "TableData";
                                CurNode.SelectedImageKey = "TableData";
                                break;
                        }
                    }
                }


                //  Добавляем меры
                if (IsMeasView)
                {
                    // Each measure's AttrVals[2], as a string, is the key of the node it hangs
                    // under. Measures whose key has no node are left out, so measures of entries
                    // outside the selection do not appear.
                    foreach (ZenviVoDicValue V in FModel.Model.Measures.Values)
                    {
                        // Привязка к категории / раздел Справочники
                        if (TrNodes.TryGetValue(System.Convert.ToString(V.AttrVals[2]), out P))
                        {
                            // The "#MSHMeas#" prefix keeps measure keys apart from object codes in
                            // both TrNodes and the node Name; AttrVals[1] is the shown text.
                            TrNodes["#MSHMeas#" + V.ValCode] = ((P.Nd.Nodes.Add("#MSHMeas#" + V.ValCode, (string)V.AttrVals[1])), (int)ObjType.Measures, V);
                            CurNode = (TreeNode)TrNodes["#MSHMeas#" + V.ValCode].Nd;
                            CurNode.ImageKey = "Measure";
                            CurNode.SelectedImageKey = "Measure";
                        }
                    }
                }
            }
            // Every level is expanded on each refresh, so earlier collapse state is lost.
            ExpandAll();
            ResumeLayout(false);
        }

        /// <summary>
        /// Climbs from nd through its parents while each node's Name is a TrNodes key, recording
        /// the workbook, sheet and area nodes on the path and the measure value. Each out stays
        /// null if that kind is not met, and a higher match overwrites a lower one. Example: a
        /// measure under Area under Sheet under WorkBook fills all four outs.
        /// </summary>
        public void GetNodeVals(TreeNode nd, out TreeNode WrkBkNd, out TreeNode SheetNd, out TreeNode AreaNd, out ZenviVoDicValue DV)
        {
            WrkBkNd = null; SheetNd = null; AreaNd = null; DV = null;
            while (nd != null && TrNodes != null && TrNodes.TryGetValue(nd.Name, out (TreeNode Nd, int ObjType, ZenviVoDicValue DV) P))
            {
                // Types with bare breaks, and any unlisted type, record nothing, but the climb
                // still continues.
                switch (P.ObjType)
                {
                    case (int)ObjType.SourceFile:
                    case (int)ObjType.WorkBook:
                        WrkBkNd = nd;
                        break;
                    case (int)ObjType.SheetExcel:
                    case (int)ObjType.SourceSheet:
                        SheetNd = nd;
                        break;
                    case (int)ObjType.Area2:
                    case (int)ObjType.LAData:
                        AreaNd = nd;
                        break;
                    case (int)ObjType.Measures:
                        DV = P.DV;
                        break;
                    case (int)ObjType.BoldData:
                        break;
                    case (int)ObjType.Regions:
                        break;
                    case (int)ObjType.SourcePages:
                        break;
                    case (int)ObjType.WorkBook2:
                        break;
                    case (int)ObjType.Dictionaries:
                        break;
                }
                nd = nd.Parent;
            }
        }
        /// <summary>
        /// Returns the selected node's measure value, or null when nothing is selected or the
        /// selection is not a measure; TrNodes must already exist, so a refresh must have run.
        /// </summary>
        public ZenviVoDicValue GetMeasDV()
        {
            ZenviVoDicValue R = null;
            if (SelectedNode != null && TrNodes.TryGetValue(SelectedNode.Name, out (TreeNode Nd, int ObjType, ZenviVoDicValue DV) P) && P.ObjType == (int)ObjType.Measures) R = P.DV;
            return R;
        }

        /// <summary>
        /// Selects the node of the measure with this code; a null or unknown code leaves the
        /// selection as it was.
        /// </summary>
        public void SelectedNodeSet(string MeasCode)
        {
            if (MeasCode != null && TrNodes.TryGetValue("#MSHMeas#" + MeasCode, out (TreeNode Nd, int ObjType, ZenviVoDicValue DV) P) && P.ObjType == (int)ObjType.Measures) SelectedNode = P.Nd;
        }

        /// <summary>
        /// Walks the tree depth-first from the first root and selects the first measure node whose
        /// text, or whose AttrVals[6] as a string, contains SearchText by case-sensitive ordinal
        /// match. Each search starts at the top, so repeating it finds the same node; empty text or
        /// no match leaves the selection unchanged.
        /// </summary>
        public void MeasSeachByNameIdnt(string SearchText)
        {
            if (!string.IsNullOrEmpty(SearchText))
            {
                (TreeNode Nd, int ObjType, ZenviVoDicValue DV) P;
                foreach (TreeNode N in AllNodes(Nodes))
                    if (N.Text != null && N.Name != null && TrNodes.TryGetValue(N.Name, out P) && P.ObjType == (int)ObjType.Measures &&
                          (N.Text.Contains(SearchText) || P.DV.AttrVals[6] != null && System.Convert.ToString(P.DV.AttrVals[6]).Contains(SearchText)))
                    { SelectedNode = N; break; }
            }
        }

        /// <summary>
        /// Yields each node before its descendants, recursing lazily through every level.
        /// </summary>
        IEnumerable<TreeNode> AllNodes(TreeNodeCollection nodes)
        {
            foreach (TreeNode n in nodes)
            {
                yield return n;
                foreach (var c in AllNodes(n.Nodes)) yield return c;
            }
        }
    }
}
