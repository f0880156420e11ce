/*
 * A WinForms user control that edits one dictionary selection (MShSelection): an ordered list of
 * rules, each with an action and an operation type, plus a hierarchy code, with a tree preview of
 * the result and its node count. SetSelection must be called first; it stores the model,
 * dictionary and selection that every handler then reads and changes in place. Choosing a rule row
 * swaps a type-specific editor into RControlPanel, and editor callbacks write back into the
 * matching rule. Saved selections of the dictionary can be added, replaced, renamed, removed,
 * applied, copied to and pasted from the clipboard as JSON, and written through the add-in loader.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using ElveBex.DraroTro;
using ElveBex.OthForms;

using static System.Net.Mime.MediaTypeNames;


namespace ElveBex.SelectorElem
{
    public partial class SelectControl : System.Windows.Forms.UserControl
    {
        /// <summary>
        /// Model passed to SetSelection; the tree view, the editors and the loader call all take
        /// it.
        /// </summary>
        MShFullModel FModel = null;
        /// <summary>
        /// Dictionary looked up by Sel.DicCode in SetSelection; a failed lookup leaves it null
        /// because TryGetValue sets its out value.
        /// </summary>
        MShDictionary Dic = null;
        /// <summary>
        /// Passed to the expression editor and used to enable BDButton.
        /// </summary>
        bool IsRepModel = true;
        string WrkBookCode = null;
        /// <summary>
        /// The caller's selection object; rule edits, hierarchy changes, Apply and Paste all modify
        /// it in place rather than a copy.
        /// </summary>
        MShSelection Sel = null;
        /// <summary>
        /// The editor now hosted in RControlPanel, so it can be removed before another one is
        /// added.
        /// </summary>
        Control CurRTypeControl = null;
        /// <summary>
        /// Rule editors below are created on first use and then reused for every later rule of the
        /// same kind.
        /// </summary>
        ListDV RListDV = null;
        HierDV RHierDV = null;
        RelDV RRelDV = null;
        AttrConditions RAttrCond = null;
        ExprDV RExprDV = null;
        ComboBox SelComboBox = null;

        /// <summary>
        /// Guard read by SelComboBox_SelectedIndexChanged; it is switched off while a rule is
        /// loaded so that rebinding the combo does not overwrite the rule's SelCode.
        /// </summary>
        bool IsEventOn = true;
        /// <summary>
        /// Separate list holding the same items as Dic.SavedSelection in the same order; the list
        /// box binds to it, and handlers use the list box index as an index into
        /// Dic.SavedSelection, so both must be rebuilt together.
        /// </summary>
        List<MShSelection> SavedSelectiondList = null;

        public SelectControl()
        {
            InitializeComponent();

            // Both combos are bound to the fixed lists, so a combo's SelectedIndex is also an
            // index into ActionList or RTypeList, which the change handlers rely on.
            RActionComboBox.DataSource = MSHFixesValues.ActionList;
            RActionComboBox.ValueMember = "ObjCode";
            RActionComboBox.DisplayMember = "ObjName";

            RTypeComboBox.DataSource = MSHFixesValues.RTypeList;
            RTypeComboBox.ValueMember = "ObjCode";
            RTypeComboBox.DisplayMember = "ObjName";
        }

        /// <summary>
        /// Loads a selection into the control. With IsRulesOnly true (as used by Apply and Paste)
        /// the saved-selection list is left alone and only rules, hierarchy and result are
        /// refreshed. If Sel is null or its dictionary is not in the model, only BDButton is
        /// updated.
        /// </summary>
        public void SetSelection(MShFullModel FMdl, MShSelection Sl, bool IsRulesOnly, string WrkBkCode)
        {
            FModel = FMdl;
            WrkBookCode = WrkBkCode;
            Sel = Sl;

            MShObject Action = null;
            MShObject RType = null;
            bool IsFirst = true;

            // Dic is assigned by this TryGetValue, so it is valid only inside this block.
            if (Sel != null && FModel.Model.Dictionaries.TryGetValue(Sel.DicCode, out Dic))
            {
                RulesListBox.Items.Clear();

                foreach (SelectionRule Rl in Sel.Rules)
                {
                    Action = MSHFixesValues.ActionList.Find(x => x.ObjCode.Equals(Rl.Action));
                    RType = MSHFixesValues.RTypeList.Find(x => x.ObjCode.Equals(Rl.OperationType));

                    // Each row reads "action name: type name"; row i is meant to describe
                    // Sel.Rules[i].
                    if (Action != null && RType != null) RulesListBox.Items.Add(Action.ObjName + ": " + RType.ObjName);
                    // Selecting row 0 fires RulesListBox_SelectedIndexChanged, which builds the
                    // editor for the first rule.
                    if (IsFirst)
                    {
                        RulesListBox.SelectedIndex = 0;
                        IsFirst = false;
                    }
                }

                if (Dic.HierList != null)
                {
                    // Binding DataSource fires HierComboBox_SelectedIndexChanged, which can
                    // overwrite Sel.HierCode with the first item's code, so the code is saved here
                    // and restored right after binding.
                    string SelHierCode = Sel.HierCode;

                    HierComboBox.DataSource = Dic.HierList;
                    HierComboBox.ValueMember = "ObjCode";
                    HierComboBox.DisplayMember = "ObjName";

                    Sel.HierCode = SelHierCode;
                    // A null code leaves the combo with nothing selected, meaning no hierarchy is
                    // applied.
                    if (Sel.HierCode != null) HierComboBox.SelectedValue = Sel.HierCode;
                    else HierComboBox.SelectedIndex = -1;
                }

                if (!IsRulesOnly)
                {
                    // Built only on the first call; later calls reuse the existing list.
                    if (SavedSelectiondList == null) SavedSelectiondList = Dic.SavedSelection.Select(s => s).ToList();
                    SavedSelectionListBox.DataSource = SavedSelectiondList;

                    SavedSelectionListBox.ValueMember = "ObjCode";
                    SavedSelectionListBox.DisplayMember = "ObjName";
                }

                // The preview is rebuilt from the model, dictionary and selection, then its count
                // is shown and all nodes are expanded.
                ResultDmTreeView.DmTreeView_Set(FModel, Dic, Sel, true);
                ResultQuantValLabel.Text = ResultDmTreeView.GetNodeCount(true).ToString();
                ResultDmTreeView.ExpandAll();
            }

            BDButton.Enabled = IsRepModel;
        }

        /// <summary>
        /// Returns the number of entries in Sel.Status, or 0 when there is no selection or no
        /// status yet.
        /// </summary>
        public int GetElemCount()
        {
            return (Sel != null && Sel.Status != null) ? Sel.Status.Count() : 0;
        }

        /// <summary>
        /// Shows the editor matching the selected rule's operation type and fills it from that
        /// rule. IsEventOn is saved and restored rather than set to true, so a nested call leaves
        /// the outer caller's setting intact.
        /// </summary>
        private void RulesListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            SelectionRule Rl;
            MShObject RType;
            var LastIsEventOn = IsEventOn;
            IsEventOn = false;

            if (RulesListBox.SelectedIndex >= 0)
            {
                // Only one editor is hosted at a time; the old one is detached but kept for reuse.
                if (CurRTypeControl != null) RControlPanel.Controls.Remove(CurRTypeControl);

                CurRTypeControl = null;
                Rl = Sel.Rules[RulesListBox.SelectedIndex];
                // Setting these items fires the action and type combo handlers; they compare with
                // the rule first, so they do not write the same value back or change the row text.
                RActionComboBox.SelectedItem = MSHFixesValues.ActionList.Find(x => x.ObjCode.Equals(Rl.Action));
                RType = MSHFixesValues.RTypeList.Find(x => x.ObjCode.Equals(Rl.OperationType));
                RTypeComboBox.SelectedItem = RType;

                switch (RType.ObjCode)
                {
                    // ALL needs no parameters, so the panel stays empty.
                    case "ALL":
                        break;
                    case "LIST":
                        if (RListDV == null)
                        {
                            RListDV = new ListDV();
                            RListDV.AutoSize = true;
                            RListDV.Dock = System.Windows.Forms.DockStyle.Fill;
                            RListDV.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
                            RListDV.Location = new System.Drawing.Point(3, 237);
                            RListDV.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
                            RListDV.Name = "RListDV";
                            RListDV.Size = new System.Drawing.Size(426, 436);
                            RListDV.TabIndex = 2;

                            // The list editor reports changes through OnUpdate; RListDV_OnUpdate
                            // stores them in the selected rule's Values.
                            RListDV.OnUpdate += new Action<List<string>>(RListDV_OnUpdate);

                        }
                        // The currently chosen hierarchy code, or null when none is chosen, is
                        // passed along with the rule's stored values.
                        RListDV.SetDVList(FModel, Sel.DicCode, HierComboBox.SelectedItem != null ? ((MShObject)HierComboBox.SelectedItem).ObjCode : null,
                                                                Sel.Rules[RulesListBox.SelectedIndex].Values);
                        RControlPanel.Controls.Add(RListDV);
                        CurRTypeControl = RListDV;
                        break;
                    case "HIERARCHY":
                    case "PARENTS":
                    case "CHILDS":
                    case "ANCESTORS":
                    case "DESCENDANTS":
                    case "TOPANCESTORS":
                    case "BUTTOMDESCENDANTS":
                    // Both spellings map to the same hierarchy editor, so rules saved with either
                    // code still open.
                    case "BOTTOMDESCENDANTS":
                        if (RHierDV == null)
                        {
                            RHierDV = new HierDV();
                            RHierDV.AutoSize = true;
                            RHierDV.Dock = System.Windows.Forms.DockStyle.Fill;
                            RHierDV.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
                            RHierDV.Location = new System.Drawing.Point(3, 237);
                            RHierDV.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
                            RHierDV.Name = "RHierDV";
                            RHierDV.Size = new System.Drawing.Size(426, 436);
                            RHierDV.TabIndex = 2;
                        }
                        RControlPanel.Controls.Add(RHierDV);
                        CurRTypeControl = RHierDV;
                        RHierDV.SetHierDV(FModel, Sel.DicCode, Sel.Rules[RulesListBox.SelectedIndex]);
                        // Plain HIERARCHY rules have the parameter group disabled; the other
                        // hierarchy-related types enable it.
                        if (RType.ObjCode.Equals("HIERARCHY")) RHierDV.ParameterGroupBoxEnable(false);
                        else RHierDV.ParameterGroupBoxEnable(true);
                        break;
                    case "RELATION":
                        if (RRelDV == null)
                        {
                            RRelDV = new RelDV();
                            RRelDV.AutoSize = true;
                            RRelDV.Dock = System.Windows.Forms.DockStyle.Fill;
                            RRelDV.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
                            RRelDV.Location = new System.Drawing.Point(3, 237);
                            RRelDV.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
                            RRelDV.Name = "RRelDV";
                            RRelDV.Size = new System.Drawing.Size(426, 436);
                            RRelDV.TabIndex = 2;
                        }
                        RControlPanel.Controls.Add(RRelDV);
                        CurRTypeControl = RRelDV;
                        RRelDV.SetRelDV(FModel, Sel.DicCode, Sel.Rules[RulesListBox.SelectedIndex]);
                        break;
                    case "ATTRIBUTECONDITIONS":
                        if (RAttrCond == null)
                        {
                            RAttrCond = new AttrConditions();
                            RAttrCond.AutoSize = true;
                            RAttrCond.Dock = System.Windows.Forms.DockStyle.Fill;
                            RAttrCond.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
                            RAttrCond.Location = new System.Drawing.Point(3, 237);
                            RAttrCond.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
                            RAttrCond.Name = "RAttrCond";
                            RAttrCond.Size = new System.Drawing.Size(426, 436);
                            RAttrCond.TabIndex = 2;
                        }
                        RControlPanel.Controls.Add(RAttrCond);
                        CurRTypeControl = RAttrCond;
                        RAttrCond.SetAttrConditions(Sel.DicCode, Sel.Rules[RulesListBox.SelectedIndex]);
                        break;
                    case "EXPRESSION":
                        if (RExprDV == null)
                        {
                            RExprDV = new ExprDV();
                            RExprDV.AutoSize = true;
                            RExprDV.Dock = System.Windows.Forms.DockStyle.Fill;
                            RExprDV.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
                            RExprDV.Location = new System.Drawing.Point(3, 237);
                            RExprDV.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
                            RExprDV.Name = "RExprDV";
                            RExprDV.Size = new System.Drawing.Size(426, 436);
                            RExprDV.TabIndex = 2;

                            // Edits to the filter expression come back through OnChangeExprRef and
                            // are stored by RExprDV_ChangeExprRef.
                            RExprDV.OnChangeExprRef += new Action<MShFilterExpression>(RExprDV_ChangeExprRef);

                        }
                        RControlPanel.Controls.Add(RExprDV);
                        CurRTypeControl = RExprDV;
                        // The expression editor is limited to this selection's single dictionary
                        // and receives the rule's current expression.
                        RExprDV.ExprDVSet(FModel, IsRepModel, WrkBookCode, new List<string> { Sel.DicCode },
                                            Sel.Rules[RulesListBox.SelectedIndex].FltrExpression);
                        break;
                    case "SELECTION":
                        if (SelComboBox == null)
                        {
                            SelComboBox = new ComboBox();
                            SelComboBox.AutoSize = true;
                            SelComboBox.Dock = System.Windows.Forms.DockStyle.Fill;
                            SelComboBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
                            SelComboBox.Location = new System.Drawing.Point(3, 237);
                            SelComboBox.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
                            SelComboBox.Name = "SelComboBox";
                            SelComboBox.Size = new System.Drawing.Size(426, 436);
                            SelComboBox.TabIndex = 2;
                        }
                        else SelComboBox.DataSource = null;

                        RControlPanel.Controls.Add(SelComboBox);
                        CurRTypeControl = SelComboBox;
                        // Saved selections of the dictionary sorted by name; this ordering is also
                        // the combo's index order.
                        List<MShSelection> SelList = Dic.SavedSelection.OrderBy(s => s.ObjName).ToList();
                        SelComboBox.DataSource = SelList;
                        SelComboBox.ValueMember = "ObjCode";
                        SelComboBox.DisplayMember = "ObjName";
                        // This runs each time a SELECTION rule is shown, so the handler is
                        // subscribed again on every visit.
                        SelComboBox.SelectedIndexChanged += new System.EventHandler(SelComboBox_SelectedIndexChanged);

                        if (RulesListBox.SelectedIndex >= 0 && RulesListBox != null &&
                            Sel.Rules[RulesListBox.SelectedIndex] != null &&
                            Sel.Rules[RulesListBox.SelectedIndex].SelCode != null)
                        {
                            // The rule's SelCode is matched against the sorted list; if no saved
                            // selection has that code, nothing is selected.
                            int ind = SelList.FindIndex(s => s.ObjCode.Equals(Sel.Rules[RulesListBox.SelectedIndex].SelCode));
                            if (ind >= 0) SelComboBox.SelectedIndex = ind;
                            else SelComboBox.SelectedItem = null;
                        }
                        else SelComboBox.SelectedItem = null;
                        break;
                }
            }

            IsEventOn = LastIsEventOn;
        }

        /// <summary>
        /// Writes the chosen action into the selected rule and refreshes its row text. The write
        /// happens only when the code differs, so a programmatic selection that matches the rule is
        /// a no-op.
        /// </summary>
        private void RActionComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            int RLstBxInd = RulesListBox.SelectedIndex;
            int RAcCbInd = RActionComboBox.SelectedIndex;

            if (RLstBxInd >= 0 && RAcCbInd >= 0)
            {
                // RAcCbInd indexes ActionList directly because the combo is bound to that list.
                if (Sel.Rules[RLstBxInd].Action != MSHFixesValues.ActionList[RAcCbInd].ObjCode)
                {
                    Sel.Rules[RLstBxInd].Action = MSHFixesValues.ActionList[RAcCbInd].ObjCode;
                    MShObject RType = MSHFixesValues.RTypeList.Find(x => x.ObjCode.Equals(Sel.Rules[RLstBxInd].OperationType));
                    RulesListBox.Items[RLstBxInd] = MSHFixesValues.ActionList[RAcCbInd].ObjName + ": " + RType.ObjName;
                }
            }
            
        }

        /// <summary>
        /// Writes the chosen operation type into the selected rule and refreshes its row text. The
        /// editor panel is not rebuilt here; it follows the new type the next time
        /// RulesListBox_SelectedIndexChanged runs.
        /// </summary>
        private void RTypeComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            int RLstBxInd = RulesListBox.SelectedIndex;
            int RtCbInd = RTypeComboBox.SelectedIndex;

            var LastIsEventOn = IsEventOn;
            IsEventOn = false;

            if (RLstBxInd >= 0 && RtCbInd >= 0)
            {
                if (Sel.Rules[RLstBxInd].OperationType != MSHFixesValues.RTypeList[RtCbInd].ObjCode)
                {
                    Sel.Rules[RLstBxInd].OperationType = MSHFixesValues.RTypeList[RtCbInd].ObjCode;

                    MShObject RAction = MSHFixesValues.ActionList.Find(x => x.ObjCode.Equals(Sel.Rules[RLstBxInd].Action));
                    RulesListBox.Items[RLstBxInd] = RAction.ObjName + ": " + MSHFixesValues.RTypeList[RtCbInd].ObjName;
                }
            }

            IsEventOn = LastIsEventOn;
        }

        /// <summary>
        /// Appends a new LIST rule and selects it, which makes RulesListBox_SelectedIndexChanged
        /// open the list editor. The first rule of a selection gets no Action code; any later rule
        /// starts with ADD.
        /// </summary>
        private void AddRuleButton_Click(object sender, EventArgs e)
        {
            if (Sel != null)
            {
                SelectionRule Rl;

                if (Sel.Rules.Count() > 0)
                {
                    Rl = new SelectionRule
                    {
                        Action = "ADD",
                        OperationType = "LIST"
                    };
                    Sel.Rules.Add(Rl);
                }
                else
                {
                    Rl = new SelectionRule
                    {
                        OperationType = "LIST"
                    };
                    Sel.Rules.Add(Rl);
                }

                MShObject Action = MSHFixesValues.ActionList.Find(x => x.ObjCode.Equals(Rl.Action));
                MShObject RType = MSHFixesValues.RTypeList.Find(x => x.ObjCode.Equals(Rl.OperationType));

                RulesListBox.Items.Add(Action.ObjName + ": " + RType.ObjName);
                int cnt = RulesListBox.Items.Count;

                RulesListBox.SelectedIndex = cnt - 1;
            }
        }

        /// <summary>
        /// Asks for confirmation, then removes the selected rule from both the list box and
        /// Sel.Rules and picks a neighbouring row.
        /// </summary>
        private void RemoveRuleButton_Click(object sender, EventArgs e)
        {
            int indx;
            int cnt = RulesListBox.Items.Count;

            if (Sel != null && (indx = RulesListBox.SelectedIndex) >= 0 &&
                MessageBox.Show("Удалить выделенное правило?", "Предупреждение", MessageBoxButtons.YesNo, MessageBoxIcon.Stop) == DialogResult.Yes)
            {
                RulesListBox.Items.RemoveAt(indx);

                // The following row takes the freed index; if the last row was removed, the
                // previous one is chosen. With 3 rules, removing index 0 selects 0 and removing
                // index 2 selects 1. When the only rule is removed, nothing is selected.
                if (cnt > 1)
                {
                    if ((cnt - 1) > indx) RulesListBox.SelectedIndex = indx;
                    else RulesListBox.SelectedIndex = indx - 1;
                }

                // Setting SelectedIndex above ran the handler while Sel.Rules still held the
                // removed rule, so the handler is called again now that both lists match.
                Sel.Rules.RemoveAt(indx);
                RulesListBox_SelectedIndexChanged(sender, e);
            }
        }

        /// <summary>
        /// Moves the selected rule one place earlier in Sel.Rules and in the list box together,
        /// keeping row i paired with rule i; index 0 cannot move up.
        /// </summary>
        private void UpRuleButton_Click(object sender, EventArgs e)
        {
            int indx;

            if (Sel != null && (indx = RulesListBox.SelectedIndex) > 0)
            {
                SelectionRule Rl = Sel.Rules[indx];
                Sel.Rules.RemoveAt(indx);
                Sel.Rules.Insert(indx - 1, Rl);

                string RlName = (string)RulesListBox.Items[indx];
                RulesListBox.Items.RemoveAt(indx);
                RulesListBox.Items.Insert(indx - 1, RlName);

                RulesListBox.SelectedIndex = indx - 1;
            }
        }

        /// <summary>
        /// Moves the selected rule one place later; the last row (cnt - 1) cannot move down. Rule
        /// and row text move in step, and the selection follows the moved row.
        /// </summary>
        private void DownRuleButton_Click(object sender, EventArgs e)
        {
            int indx;
            int cnt = RulesListBox.Items.Count;

            if (Sel != null && (indx = RulesListBox.SelectedIndex) >= 0 && indx < (cnt - 1))
            {
                SelectionRule Rl = Sel.Rules[indx];
                Sel.Rules.RemoveAt(indx);
                Sel.Rules.Insert(indx + 1, Rl);

                string RlName = (string)RulesListBox.Items[indx];
                RulesListBox.Items.RemoveAt(indx);
                RulesListBox.Items.Insert(indx + 1, RlName);

                RulesListBox.SelectedIndex = indx + 1;
            }
        }

        /// <summary>
        /// Saves a copy of the current selection as a new named saved selection. The dialog fills
        /// the name and formula identifier on a clone whose name and identifier were cleared. The
        /// entry is rejected if another saved selection has the same name, or the same non-null
        /// formula identifier.
        /// </summary>
        private void AddSavedSelButton_Click(object sender, EventArgs e)
        {
            MShSelection CurSel;

            if (Sel != null)
            {
                CurSel = Sel.Clone();
                CurSel.ObjName = null;
                CurSel.FormulaIdent = null;

                SavedSelection SavSelFrm = new SavedSelection("Ввод наименования отбора", CurSel);
                SavSelFrm.ShowDialog();

                if (SavSelFrm.IsUpdate && CurSel.ObjName != null && CurSel.ObjName.Count() > 0)
                {

                    if ((CurSel.ObjName == null || CurSel.ObjName.Count() == 0) ||
                        Dic.SavedSelection.FindIndex(s => s.ObjName.Equals(CurSel.ObjName) ||
                        (CurSel.FormulaIdent != null && s.FormulaIdent != null && s.FormulaIdent.Equals(CurSel.FormulaIdent))) >= 0)

                        MShMessage.MShError(7007, "Ошибка ввода имени или идентификатора формулы", "ERROR");

                    else
                    {
                        // The code comes from the name's hash; if that code is already taken, "_"
                        // is appended to the current code and it is hashed again until it is
                        // unique. If the name hashes to "123" and "123" exists, the next try is
                        // the hash of "123_".
                        CurSel.ObjCode = CurSel.ObjName.GetHashCode().ToString();

                        while (Dic.SavedSelection.FindIndex(ss => ss.ObjCode.Equals(CurSel.ObjCode)) >= 0)
                            CurSel.ObjCode = (CurSel.ObjCode + "_").GetHashCode().ToString();

                        // A further clone is stored, so the stored entry and CurSel are separate
                        // objects.
                        Dic.SavedSelection.Add(CurSel.Clone());

                        // The saved list is kept sorted by name, and DicSyncGn is called after
                        // each change to it.
                        Dic.SavedSelection = Dic.SavedSelection.OrderBy(x => x.ObjName).ToList();
                        Dic.DicSyncGn(FModel);

                        // The binding is cleared, the mirror list is rebuilt from the re-sorted
                        // dictionary list, and the new entry is selected by its code.
                        SavedSelectionListBox.DataSource = null;

                        SavedSelectiondList = Dic.SavedSelection.Select(s => s).ToList();
                        SavedSelectionListBox.DataSource = SavedSelectiondList;
                        SavedSelectionListBox.ValueMember = "ObjCode";
                        SavedSelectionListBox.DisplayMember = "ObjName";
                        SavedSelectionListBox.SelectedValue = CurSel.ObjCode;
                    }
                }
            }
        }

        /// <summary>
        /// Overwrites the chosen saved selection with a clone of the current one while keeping its
        /// code and name. Name and order stay the same, so the list box is not rebound.
        /// </summary>
        private void ReplaceSavedSelButton_Click(object sender, EventArgs e)
        {
            int indx = SavedSelectionListBox.SelectedIndex;

            if (indx >= 0 &&
                MShMessage.Question("Заменить сохраненный отбор: '" + Dic.SavedSelection[indx].ObjName + "' ?", "Предупреждение"))
            {
                MShSelection CurSel = Sel.Clone();
                CurSel.ObjCode = Dic.SavedSelection[indx].ObjCode;
                CurSel.ObjName = Dic.SavedSelection[indx].ObjName;
                Dic.SavedSelection[indx] = CurSel;
                Dic.DicSyncGn(FModel);
            }
        }

        /// <summary>
        /// The rename dialog edits the stored saved selection directly. TempSel is cloned
        /// beforehand and copied onto CurSel when the new name or formula identifier is empty or
        /// clashes with another entry. The entry's own code is excluded from the clash check.
        /// </summary>
        private void RenameSavedSelButton_Click(object sender, EventArgs e)
        {
            int indx = SavedSelectionListBox.SelectedIndex;

            if (indx >= 0)
            {
                String Capt = "Переименование отбора";
                MShSelection CurSel = Dic.SavedSelection[indx];
                SavedSelection SavSelFrm = new SavedSelection(Capt, CurSel);
                MShSelection TempSel = CurSel.Clone();
                SavSelFrm.ShowDialog();

                if (SavSelFrm.IsUpdate)
                {
                    string SelObjCode = Dic.SavedSelection[indx].ObjCode;

                    if ((CurSel.ObjName == null || CurSel.ObjName.Count() == 0) ||
                        Dic.SavedSelection.FindIndex(s => s.ObjCode != SelObjCode && 
                        (s.ObjName.Equals(CurSel.ObjName) || (CurSel.FormulaIdent != null && s.FormulaIdent != null && s.FormulaIdent.Equals(CurSel.FormulaIdent)))) >= 0)
                    {
                        MShMessage.MShError(7007, "Ошибка ввода имени или идентификатора формулы", "ERROR");
                        TempSel.Copy(CurSel);
                    }
                    else
                    {
                        // The name may have changed, so the list is re-sorted, synced, rebound and
                        // the renamed entry is reselected by its code.
                        Dic.SavedSelection = Dic.SavedSelection.OrderBy(x => x.ObjName).ToList();
                        Dic.DicSyncGn(FModel);

                        SavedSelectionListBox.DataSource = null;

                        SavedSelectiondList = Dic.SavedSelection.Select(s => s).ToList();
                        SavedSelectionListBox.DataSource = SavedSelectiondList;
                        SavedSelectionListBox.ValueMember = "ObjCode";
                        SavedSelectionListBox.DisplayMember = "ObjName";
                        SavedSelectionListBox.SelectedValue = SelObjCode;
                    }
                }
            }
        }

        /// <summary>
        /// After deletion the same index is reselected, which is now the next entry, or the
        /// previous one if the last was removed. With 3 entries, deleting index 2 selects 1;
        /// deleting the only entry sets -1, meaning nothing is selected.
        /// </summary>
        private void RemoveSavedSelButton_Click(object sender, EventArgs e)
        {
            int indx = SavedSelectionListBox.SelectedIndex;

            if (indx >= 0 &&
                MShMessage.Question("Удалить сохраненный отбор: '" + Dic.SavedSelection[indx].ObjName + "' ?", "Предупреждение"))
            {
                Dic.SavedSelection.RemoveAt(indx);
                Dic.DicSyncGn(FModel);

                SavedSelectionListBox.DataSource = null;

                SavedSelectiondList = Dic.SavedSelection.Select(s => s).ToList();
                SavedSelectionListBox.DataSource = SavedSelectiondList;
                SavedSelectionListBox.ValueMember = "ObjCode";
                SavedSelectionListBox.DisplayMember = "ObjName";

                if (SavedSelectionListBox.Items.Count > indx)
                    SavedSelectionListBox.SelectedIndex = indx;
                else
                    SavedSelectionListBox.SelectedIndex = indx - 1;
            }
        }

        /// <summary>
        /// Loads the chosen saved selection into Sel after confirmation. The current DicCode is
        /// kept so the selection stays bound to this control's dictionary, and the display is
        /// refreshed in rules-only mode so the saved list is not rebound.
        /// </summary>
        private void ApplyButton_Click(object sender, EventArgs e)
        {
            int indx = SavedSelectionListBox.SelectedIndex;

            if (indx >= 0 &&
                MShMessage.Question("Применить сохраненный отбор: '" + Dic.SavedSelection[indx].ObjName + "' ?", "Предупреждение"))
            {
                string SelDicCode = Sel.DicCode;

                Dic.SavedSelection[indx].Copy(Sel);

                if (!Sel.DicCode.Equals(SelDicCode)) Sel.DicCode = SelDicCode;

                SetSelection(FModel, Sel, true, WrkBookCode);
            }
        }

        /// <summary>
        /// Enter commits text typed into the hierarchy combo. Empty text clears the hierarchy.
        /// Otherwise the text must match a hierarchy name exactly, and an unknown name also clears
        /// the code. The preview and count are then rebuilt, and marking the key handled stops the
        /// combo's default Enter handling.
        /// </summary>
        private void HierComboBox_OnKeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == '\r')
            {
                if (HierComboBox.Text == null || HierComboBox.Text.Count() == 0)
                {
                    HierComboBox.SelectedIndex = -1;
                    Sel.HierCode = null;
                }

                else
                {
                    var indx = Dic.HierList.FindIndex(h => h.ObjName.Equals(HierComboBox.Text));
                    if (indx < 0) Sel.HierCode = null;
                    else Sel.HierCode = Dic.HierList[indx].ObjCode;
                }

                ResultDmTreeView.DmTreeView_Set(FModel, Dic, Sel, true);
                ResultQuantValLabel.Text = ResultDmTreeView.GetNodeCount(true).ToString();

                e.Handled = true;
            }
        }

        /// <summary>
        /// A chosen item with a non-empty code that differs from Sel.HierCode sets the code and
        /// rebuilds the preview. No item, or an empty code, clears a previously set hierarchy. If
        /// nothing changed, the tree is not rebuilt.
        /// </summary>
        private void HierComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (HierComboBox.SelectedItem != null && ((MShObject)HierComboBox.SelectedItem).ObjCode.Length > 0)
            {
                if (!((MShObject)HierComboBox.SelectedItem).ObjCode.Equals(Sel.HierCode))
                {
                    Sel.HierCode = ((MShObject)HierComboBox.SelectedItem).ObjCode;
                    ResultDmTreeView.DmTreeView_Set(FModel, Dic, Sel, true);
                    ResultQuantValLabel.Text = ResultDmTreeView.GetNodeCount(true).ToString();
                }
            }
            else if (Sel.HierCode != null)
            {
                Sel.HierCode = null;
                ResultDmTreeView.DmTreeView_Set(FModel, Dic, Sel, true);
                ResultQuantValLabel.Text = ResultDmTreeView.GetNodeCount(true).ToString();
            }
        }

        /// <summary>
        /// Refreshes the tree with its current settings and recounts nodes, for example after rule
        /// edits, which do not update the preview by themselves.
        /// </summary>
        private void ResultRefreshButton_Click(object sender, EventArgs e)
        {
            ResultDmTreeView.DmTreeView_Refresh();
            ResultQuantValLabel.Text = ResultDmTreeView.GetNodeCount(true).ToString();
        }

        /// <summary>
        /// Passes the model, the index of the General value whose ValCode equals the dictionary
        /// code, and today's date to the add-in loader. A non-zero return is shown as an error with
        /// the text the loader returns in Capt; zero shows a success message.
        /// </summary>
        private void BDButton_Click(object sender, EventArgs e)
        {
            int code;
            string Capt;

            code = Globals.ThisAddIn.Loader.SaveGnAttrOpn(FModel.Model, FModel.Model.General.Values.FindIndex(g => g.ValCode.Equals(Dic.ObjCode)), DateTime.Today, out Capt);
            if (code != 0) MShMessage.MShError(code, Capt, "ERROR");
            else MShMessage.Information("Отборы справочника сохранены!", "Успешная операция");
        }

        /// <summary>
        /// Stores the expression reported by the expression editor in the selected rule.
        /// </summary>
        private void RExprDV_ChangeExprRef(MShFilterExpression NewExpr)
        {
            if (RulesListBox.SelectedIndex >= 0) Sel.Rules[RulesListBox.SelectedIndex].FltrExpression = NewExpr;
        }

        /// <summary>
        /// Stores the value list reported by the list editor in the selected rule.
        /// </summary>
        private void RListDV_OnUpdate(List<string> Values)
        {
            if (RulesListBox.SelectedIndex >= 0) Sel.Rules[RulesListBox.SelectedIndex].Values = Values;
        }

        /// <summary>
        /// Writes the chosen saved selection's code into the selected SELECTION rule, or null when
        /// nothing is chosen. Calls made while IsEventOn is false, during rule loading, are
        /// ignored.
        /// </summary>
        private void SelComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (IsEventOn && RulesListBox.SelectedIndex >= 0 && Sel.Rules != null)
            {
                if (SelComboBox.SelectedIndex >= 0)
                    Sel.Rules[RulesListBox.SelectedIndex].SelCode = ((MShSelection)SelComboBox.SelectedItem).ObjCode;
                else
                    Sel.Rules[RulesListBox.SelectedIndex].SelCode = null;
            }
        }

        private void CopyButton_Click(object sender, EventArgs e)
        {
            // The clipboard is cleared even when there is no selection, so an older text cannot be
            // pasted back as if it were this one.
            string JSel = Sel != null ? Sel.ToJson() : null;

            Clipboard.Clear();
            if (JSel != null) Clipboard.SetText(JSel);
        }

        /// <summary>
        /// Reads a selection serialized as JSON from the clipboard and accepts it only when its
        /// DicCode matches the current one. It is then copied onto Sel and redisplayed in
        /// rules-only mode.
        /// </summary>
        private void PastButton_Click(object sender, EventArgs e)
        {
            if (Clipboard.ContainsText())
            {
                string json = Clipboard.GetText();
                // Any exception, such as non-JSON text or a null result from deserializing empty
                // text, is reported as the clipboard holding no selection.
                try
                {
                    MShSelection TmpSel = Newtonsoft.Json.JsonConvert.DeserializeObject<MShSelection>(json);

                    if (TmpSel.DicCode != null && TmpSel.DicCode.Equals(Sel.DicCode))
                    {
                        TmpSel.Copy(Sel);
                        SetSelection(FModel, Sel, true, WrkBookCode);
                    }
                    else MShMessage.MShError(0, "Невозможно вставить отбор из-за несоответствия справочников", "ERROR");
                }
                catch
                {
                    MShMessage.Information("В буфере обмена отсутствует отбор", "Сообщение");
                }
            }
        }

        /// <summary>
        /// Shows the formula identifier of the chosen saved selection in the read-only box, or
        /// clears the box when nothing is chosen.
        /// </summary>
        private void SavedSelectionListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (SavedSelectionListBox.SelectedItem != null)
            {
                MShSelection s = (MShSelection)SavedSelectionListBox.SelectedItem;
                SvSelIdntTextBox.Text = s.FormulaIdent;
            }
            else SvSelIdntTextBox.Text = null;
        }

    }
}
