/*
 * Shows the selection's values from a dictionary as tree nodes, either flat or nested by one of
 * the dictionary's hierarchies. DmTreeView_Set stores the model, dictionary, selection and the
 * flag for appending codes, picks the hierarchy, then rebuilds the nodes. Each node's Name is the
 * value code and its Text is the value's name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace ElveBex.DraroTro
{
    internal class DmTreeView : TreeView
    {
        ZenviVoSelection Sel = null;
        ZenviVoDictionary Dic = null;
        ZenviVoFullModel FModel = null;
        /// <summary>
        /// Index into Dic.HierList of the hierarchy used for nesting; -1 means a flat list.
        /// </summary>
        int HierInd = 0;
        bool IsCodeAddToName = false;

        public void DmTreeView_Set(ZenviVoFullModel FMdl, ZenviVoDictionary Dc, ZenviVoSelection Sl, bool IsCodeAddToNm)
        {
            IsCodeAddToName = false;
            FModel = FMdl;
            Sel = Sl;
            Dic = Dc;
            IsCodeAddToName = IsCodeAddToNm;
            // Yields -1 when the selection has no HierCode or no hierarchy matches it, so Refresh
            // builds a flat list.
            HierInd = Sel.HierCode != null ? Dic.HierList.FindIndex(h => h.ObjCode.Equals(Sel.HierCode)) : -1;
            DmTreeView_Refresh();
        }

        public void DmTreeView_Refresh()
        {                        
            int i = 0;
            Nodes.Clear();
            if (Dic is null || Dic.Values is null) return;
            List<ZenviVoDicValue> Dvs = Dic.Values;
            Sel.limit(FModel, true, null); 
            if (Sel.Status is null || Dvs is null) return;
            if (HierInd < 0)
            {
                // o indexes Dvs and s is the code; with the flag set, the Text becomes the name
                // followed by " [s]".
                foreach ((int o, string s) in Sel.Status) Nodes.Add(new TreeNode { Name = s, Text = Dvs[o].ValName + (IsCodeAddToName ? " [" + s + "]" : "") });
                return;
            }
            int k;
            int n = Sel.Status.Count();
            // ns lines up with Status positions, so the index FindIndex returns also locates the
            // parent's node.
            TreeNode[] ns = new TreeNode[n];
            for (int m = 0; m < n; m++) ns[m] = null;            
            foreach ((int o, string s) in Sel.Status)
            {
                string Parent = Dvs[o].HierLinks[HierInd].Item2;
                if (Parent == null) 
                    Nodes.Add(ns[i] = new TreeNode { Name = s, Text = Dvs[o].ValName + (IsCodeAddToName ? " [" + s + "]" : "") });                
                else
                {
                    // Looks up the parent by code; with duplicate codes the first match wins.
                    k = Sel.Status.FindIndex(x => x.Item2.Equals(Parent));
                    if (k < 0) 
                        Nodes.Add(ns[i] = new TreeNode { Name = s, Text = Dvs[o].ValName + (IsCodeAddToName ? " [" + s + "]" : "") });
                    else
                    {
                        // A parent that comes later in Status has no node yet, so its child goes
                        // to the root: for Status (0,"A"),(1,"B") with B's parent "A", B nests
                        // under A, but in reverse order B stays at the root.
                        if (ns[k] != null)
                            ns[k].Nodes.Add(ns[i] = new TreeNode { Name = s, Text = Dvs[o].ValName + (IsCodeAddToName ? " [" + s + "]" : "") });
                        else
                            Nodes.Add(ns[i] = new TreeNode { Name = s, Text = Dvs[o].ValName + (IsCodeAddToName ? " [" + s + "]" : "") });
                    }
                }
                i++;
            }
        }
    }
}
