/*
 * A user control that shows an ordered list of dictionary value codes as a tree, nesting each
 * value under its parent when a hierarchy is chosen. SetDVList stores the model, dictionary,
 * hierarchy index and code list, then builds the tree. The buttons add values picked in a SelectDV
 * dialog, remove a node, or move the selected node among its siblings. After each edit,
 * UpdateDVList refills the shared Values list with a pre-order walk of the tree and raises
 * OnUpdate with it. SetDVList must run first, because the add button does nothing while Dic is
 * null.
 */
using ElveBex.DraroTro;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace ElveBex.SelectorElem
{
    public partial class ListDV : UserControl
    {
        private DraroTro.MShFullModel FModel = null;
        private DraroTro.MShDictionary Dic = null;
        private List<string> Values = null;
        /// <summary>
        /// Index into Dic.HierList and into each value's HierLinks; -1 means the values are shown
        /// as a flat list.
        /// </summary>
        private int HierInd = -1;
        /// <summary>
        /// Starts with an empty handler, so the control can raise the event even when nothing has
        /// subscribed.
        /// </summary>
        public event Action<List<string>> OnUpdate = (List<string> a) => { };
        public ListDV()
        {
            InitializeComponent();
        }
        public void SetDVList(DraroTro.MShFullModel FMdl, string DicCode, string HierCode, List<string> Vls)
        {
            FModel = FMdl;
            // When DicCode is not found, the tree, Values and HierInd keep their earlier contents,
            // but FModel has already been replaced.
            if (FModel.Model.Dictionaries.TryGetValue(DicCode, out Dic))
            {
                // Values keeps the caller's list itself, so UpdateDVList later clears and refills
                // that same list object.
                Values = Vls;
                if (HierCode != null)
                    HierInd = Dic.HierList.FindIndex(h => h.ObjCode.Equals(HierCode));
                else
                    HierInd = -1;
                DVTreeView.Nodes.Clear();
                if (Values != null && Dic != null)
                {
                    int Count = Values.Count();
                    TreeNode Curr;
                    string Parent;

                    int ParInd;
                    // TN[i] holds the node built for Values[i], so a child finds its parent by
                    // that parent's position in Values.
                    TreeNode[] TN = new TreeNode[Count];
                    for (int a = 0; a < Count; a++) TN[a] = null;

                    int InDic;
                    MShDicValue Val;
                    for (int i = 0; i < Count; i++)
                    {
                        // Codes missing from the dictionary get no node, and their TN slot stays
                        // null.
                        InDic = Dic.Values.FindIndex(x => x.ValCode.Equals(Values[i]));
                        if (InDic >= 0)
                        {
                            Val = Dic.Values[InDic];
                            if (HierInd < 0)
                                DVTreeView.Nodes.Add(new TreeNode { Name = Val.ValCode, Text = Val.ValName });
                            else
                            {
                                Parent = Val.HierLinks[HierInd].Item2;
                                if (Parent == null)
                                    DVTreeView.Nodes.Add(TN[i] = new TreeNode { Name = Val.ValCode, Text = Val.ValName });
                                else
                                {
                                    // A parent is only attached to if it appeared earlier in
                                    // Values. For Values = [B, A] with A the parent of B, TN[1] is
                                    // still null when B is handled, so B becomes a root.
                                    ParInd = Values.FindIndex(x => x.Equals(Parent));
                                    if (ParInd >= 0 && TN[ParInd] != null)
                                        TN[ParInd].Nodes.Add(TN[i] = new TreeNode { Name = Val.ValCode, Text = Val.ValName });
                                    else
                                        DVTreeView.Nodes.Add(TN[i] = new TreeNode { Name = Val.ValCode, Text = Val.ValName });
                                }
                                
                            }
                        }
                    }
                }
            }
        }
        public void UpdateDVList()
        {
            if (Values == null)
                    Values = new List<string>();
            else
                Values.Clear();
            // Without a dictionary the walk is bounded by the tree's own node count.
            int Length = Dic != null ? Dic.Values.Count() : DVTreeView.GetNodeCount(true);
            // Roots are seeded in reverse and children are pushed last-to-first, so pops follow
            // display order. Roots A (child A1) and B yield A, A1, B.
            Stack<TreeNode> Trav = new Stack<TreeNode>(DVTreeView.Nodes.Cast<TreeNode>().Reverse());
            while (Trav.Count() > 0)
            {
                TreeNode N = Trav.Pop();
                Values.Add(N.Name);
                for (int i = N.Nodes.Count - 1; i >= 0; i--)
                    Trav.Push(N.Nodes[i]);
                // Stops once the pending nodes outnumber Length; codes already added stay in
                // Values.
                if (Trav.Count() > Length)
                {
                    break;
                }
            }
            OnUpdate(Values);
        }
        private void AddButton_Click(object sender, EventArgs e)
        {
            if (Dic != null)
            {
                MShSelection sel = new MShSelection(Dic.ObjCode);
                // Asks the dialog for values within the chosen hierarchy, or for all values when
                // the list is flat.
                sel.Rules.Add(new SelectionRule { OperationType = HierInd >= 0 ? "HIERARCHY" : "ALL", HierCode = HierInd >= 0 ? Dic.HierList[HierInd].ObjCode : null });
                SelectDV selD = new SelectDV(FModel, sel, HierInd, true, false);
                selD.ShowDialog();
                // Only a non-null Selected result changes the tree.
                if (selD.Selected != null)
                {
                    string Par;
                    int Count;
                    int InDic;
                    TreeNode Tn;
                    TreeNode[] TNCh = new TreeNode[DVTreeView.GetNodeCount(true)];
                    TreeNode[] TNF;
                    foreach (MShDicValue Val in selD.Selected)
                    {
                        // Skips any value already present at any depth, so a code appears at most
                        // once.
                        if (DVTreeView.Nodes.Find(Val.ValCode, true).Count() <= 0)
                        {
                            if (HierInd < 0)
                                DVTreeView.Nodes.Add(new TreeNode { Name = Val.ValCode, Text = Val.ValName });
                            else
                            {
                                Count = 0;
                                // Collects the current root nodes whose hierarchy parent is the
                                // new value; these are adopted under it below.
                                TNCh = new TreeNode[DVTreeView.Nodes.Count];
                                foreach(TreeNode Tns in DVTreeView.Nodes)
                                {
                                    InDic = Dic.Values.FindIndex(x => x.ValCode.Equals(Tns.Name));
                                    if (InDic >= 0 && Dic.Values[InDic].HierLinks[HierInd].Item2 != null && Dic.Values[InDic].HierLinks[HierInd].Item2.Equals(Val.ValCode))
                                        TNCh[Count++] = Tns;
                                }
                                Par = Val.HierLinks[HierInd].Item2;
                                // Uses the first node found for the parent code at any depth.
                                // Without one, the new value becomes a root.
                                if (Par != null && (TNF = DVTreeView.Nodes.Find(Par, true)) != null && TNF.Count() > 0)
                                {
                                    TNF[0].Nodes.Add(Tn = new TreeNode { Name = Val.ValCode, Text = Val.ValName });
                                }
                                else
                                    DVTreeView.Nodes.Add(Tn = new TreeNode { Name = Val.ValCode, Text = Val.ValName });
                                for( int i = 0; i < Count; i++)
                                {
                                    // The clone carries the whole subtree. It is attached under
                                    // the new node after the original root is removed.
                                    TreeNode Children = (TreeNode)TNCh[i].Clone();
                                    DVTreeView.Nodes.Remove(TNCh[i]);
                                    Tn.Nodes.Add(Children);
                                }
                            }

                        }
                    }
                    UpdateDVList();
                }
            }
        }

        private void RemoveButton_Click(object sender, EventArgs e)
        {
            TreeNode tn;
            if ((tn = DVTreeView.SelectedNode) != null)
            {
                if (HierInd >= 0)
                {
                    // In hierarchy mode the node's direct children, with their subtrees, are
                    // copied to root level before the node itself is removed, so only the selected
                    // value leaves the list.
                    foreach (TreeNode tnf in tn.Nodes)
                        DVTreeView.Nodes.Add((TreeNode)tnf.Clone());
                    if (tn.Parent != null) tn.Parent.Nodes.Remove(tn);
                    else DVTreeView.Nodes.Remove(tn);
                }
                else
                    DVTreeView.Nodes.Remove(tn);
                UpdateDVList();
            }
        }

        private void UpButton_Click(object sender, EventArgs e)
        {
            TreeNode tn;
            if ((tn = DVTreeView.SelectedNode) != null)
            {
                // The clone is what gets reinserted, and it is reselected because the original
                // node is detached by RemoveAt.
                TreeNode tnclone = (TreeNode)tn.Clone();
                TreeNode tnpar = tn.Parent;
                if (tnpar != null)
                {
                    int i = tnpar.Nodes.IndexOf(tn);
                    // For siblings [A, B, C] with B selected, i = 1: removing B gives [A, C], and
                    // inserting at 0 gives [B, A, C]. At index 0 nothing moves, but the list is
                    // still republished.
                    if (i > 0)
                    {
                        tnpar.Nodes.RemoveAt(i);
                        tnpar.Nodes.Insert(i - 1, tnclone);
                        DVTreeView.SelectedNode = tnclone;
                    }
                }
                else
                {
                    // Root-level nodes are moved the same way within the tree's own Nodes
                    // collection.
                    if (DVTreeView.Nodes.Contains(tn))
                    {
                        int i = DVTreeView.Nodes.IndexOf(tn);
                        if (i > 0)
                        {
                            DVTreeView.Nodes.RemoveAt(i);
                            DVTreeView.Nodes.Insert(i - 1, tnclone);
                            DVTreeView.SelectedNode = tnclone;
                        }
                    }
                }
                // Runs whether or not the node moved, so OnUpdate fires on every click that has a
                // selection.
                UpdateDVList();
            }
        }

        private void Down_Click(object sender, EventArgs e)
        {
            TreeNode tn;
            if ((tn = DVTreeView.SelectedNode) != null)
            {
                TreeNode tnclone = (TreeNode)tn.Clone();
                TreeNode tnpar = tn.Parent;
                if (tnpar != null)
                {
                    int i = tnpar.Nodes.IndexOf(tn);
                    int c = tnpar.Nodes.Count;
                    // For [A, B, C] with B at i = 1: removing B gives [A, C], and inserting at 2
                    // gives [A, C, B]. The last sibling stays where it is.
                    if ((i + 1) < c)
                    {
                        tnpar.Nodes.RemoveAt(i);
                        tnpar.Nodes.Insert(i + 1, tnclone);
                        DVTreeView.SelectedNode = tnclone;
                    }
                }
                else
                {
                    if (DVTreeView.Nodes.Contains(tn))
                    {
                        int i = DVTreeView.Nodes.IndexOf(tn);
                        int c = DVTreeView.Nodes.Count;
                        if ((i + 1) < c)
                        {
                            DVTreeView.Nodes.RemoveAt(i);
                            DVTreeView.Nodes.Insert(i + 1, tnclone);
                            DVTreeView.SelectedNode = tnclone;
                        }
                    }
                }
                // Publishes the new order, and raises OnUpdate even when the node was already
                // last.
                UpdateDVList();
            }
        }
    }
}
