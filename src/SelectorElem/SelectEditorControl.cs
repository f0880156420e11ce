/*
 * Edits the ordered rule list of one selection. A list box shows each rule as "action name: type
 * name", two combo boxes edit the selected rule's action and type, and a panel below holds one
 * editor picked by the rule type. SetSelection stores the model and selection and fills the list;
 * the handlers read Sel.Rules directly, so it has to be called with a selection before they are
 * used. Each editor is created the first time it is needed and reused after that, and its
 * callbacks write into the selected rule and raise OnSelectionChanged. The add, remove and move
 * buttons change the list box items and Sel.Rules at the same index, and copy/paste moves the
 * whole selection through the clipboard as JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using ElveBex.DraroTro;

using Newtonsoft.Json;

namespace ElveBex.SelectorElem
{
  public partial class SelectEditorControl : UserControl
  {
    /// <summary>
    /// Model given to SetSelection; Dic is looked up in its Dictionaries, and it is passed on to
    /// the list, hierarchy, relation and expression editors.
    /// </summary>
    MShFullModel FModel = null;

    /// <summary>
    /// Only read where it is passed to ExprDVSet, so the expression editor always gets true from
    /// this control.
    /// </summary>
    bool IsRepModel = true;
    /// <summary>
    /// Optional code from SetSelection, forwarded to the expression editor and passed back to
    /// SetSelection when a pasted selection is reloaded.
    /// </summary>
    string WrkBookCode = null;

    /// <summary>
    /// Selection being edited; the handlers change its rules in place instead of working on a copy.
    /// </summary>
    MShSelection Sel = null;
    /// <summary>
    /// Filled by TryGetValue in SetSelection using Sel.DicCode; its SavedSelection list feeds the
    /// combo box of the SELECTION rule type.
    /// </summary>
    MShDictionary Dic = null;

    // *********** RULES *********************
    Control CurRTypeControl = null;
    /// <summary>
    /// Editors for each rule type are created on first use and kept; only the one in
    /// CurRTypeControl is in RControlPanel at a time.
    /// </summary>
    ListDV RListDV = null;
    HierDV RHierDV = null;
    RelDV RRelDV = null;
    AttrConditions RAttrCond = null;
    ExprDV RExprDV = null;
    ComboBox SelComboBox = null;

    /// <summary>
    /// Cleared while RulesListBox_SelectedIndexChanged and RTypeComboBox_SelectedIndexChanged set
    /// controls from code, and restored to its saved value afterwards. Only
    /// SelComboBox_SelectedIndexChanged checks it, so reloading the saved-selection combo does not
    /// overwrite the rule's SelCode.
    /// </summary>
    bool IsEventOn = true;

    // Список ранее сохраненных отборов для текущего справочника
    List<MShSelection> SavedSelectiondList = null;

    /// <summary>
    /// Index last read by RulesListBox_SelectedIndexChanged, -1 until a rule is selected; every
    /// OnSelectionChanged call passes this value.
    /// </summary>
    int RuleSelectedInd = -1;
    /// <summary>
    /// The empty delegate lets the event be raised with no subscribers without a null check.
    /// </summary>
    public event Action<int> OnSelectionChanged = delegate (int a) { };

    /// <summary>
    /// Binds both combo boxes to the fixed lists, showing ObjName and using ObjCode as the value.
    /// If binding raises their SelectedIndexChanged handlers, those do nothing because RulesListBox
    /// has no selection yet.
    /// </summary>
    public SelectEditorControl()
    {
      InitializeComponent();

      RActionComboBox.DataSource = MSHFixesValues.ActionList;
      RActionComboBox.ValueMember = "ObjCode";
      RActionComboBox.DisplayMember = "ObjName";

      RTypeComboBox.DataSource = MSHFixesValues.RTypeList;
      RTypeComboBox.ValueMember = "ObjCode";
      RTypeComboBox.DisplayMember = "ObjName";
    }

    /// <summary>
    /// Rebuilds the list box text from Sel.Rules; nothing is cleared or refilled when Sel is null
    /// or its dictionary code is not in the model.
    /// </summary>
    public void SetSelection(MShFullModel FMdl, MShSelection Sl, string WrkBkCode = null)
    {
      FModel = FMdl;
      WrkBookCode = WrkBkCode;
      Sel = Sl; ;

      // элементы списка
      if (Sel != null)
        if (FModel.Model.Dictionaries.TryGetValue(Sel.DicCode, out Dic))
        {
          // Обновление списка правил
          RulesListBox.Items.Clear();
          // Selects index 0 once, on the first pass where the list has an item; selecting it
          // raises RulesListBox_SelectedIndexChanged, which loads the editor. If the first rule
          // gets no item, index 0 is selected after the second rule is added.
          bool isfrstind = true;
          foreach (SelectionRule r in Sel.Rules)
          {
            MShObject actionobj = MSHFixesValues.ActionList.Find(
                        x => x.ObjCode.Equals(r.Action));
            MShObject rtypeobj = MSHFixesValues.RTypeList.Find(
                        x => x.ObjCode.Equals(r.OperationType));

            // A rule whose action or type code is not in the fixed lists gets no list box line.
            if (actionobj != null && rtypeobj != null)
              RulesListBox.Items.Add(actionobj.ObjName + ": " + rtypeobj.ObjName);

            if(isfrstind && RulesListBox.Items.Count > 0)
            {
              RulesListBox.SelectedIndex = 0;
              isfrstind = false;
            }
          }
        }
    }

    /// <summary>
    /// Swaps the editor panel to the selected rule. It sets both combo boxes from the rule; their
    /// handlers then find equal codes and change nothing.
    /// </summary>
    private void RulesListBox_SelectedIndexChanged(object sender, EventArgs e)
    {
      bool isEventOn = IsEventOn;
      IsEventOn = false;

      // RuleSelectedInd is updated even when the selection is cleared, so the event at the end is
      // raised with -1.
      if ((RuleSelectedInd = RulesListBox.SelectedIndex) >= 0)
      {
        // Only takes the old editor out of the panel; the instance stays in its field for reuse.
        if (CurRTypeControl != null)
          RControlPanel.Controls.Remove(CurRTypeControl);
        CurRTypeControl = null;

        SelectionRule Rl = Sel.Rules[RulesListBox.SelectedIndex];
        RActionComboBox.SelectedItem = MSHFixesValues.ActionList.Find(
                       x => x.ObjCode.Equals(Rl.Action));
        MShObject rtp = MSHFixesValues.RTypeList.Find(
                       x => x.ObjCode.Equals(Rl.OperationType));
        RTypeComboBox.SelectedItem = rtp;

        #region SELECTIONRULETYPES
        switch (rtp.ObjCode)
        {
          // ALL needs no parameters, so the panel is left empty.
          case "ALL":
            break;
          case "LIST":
            {
              // OnUpdate is attached only when the editor is created, so reusing it does not add
              // more handlers.
              if (RListDV == null)
              {
                this.RListDV = new ListDV();
                this.RListDV.AutoSize = true;
                this.RListDV.Dock = System.Windows.Forms.DockStyle.Fill;
                this.RListDV.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
                this.RListDV.Location = new System.Drawing.Point(3, 237);
                this.RListDV.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
                this.RListDV.Name = "RListDV";
                this.RListDV.Size = new System.Drawing.Size(426, 436);
                this.RListDV.TabIndex = 2;
                this.RListDV.OnUpdate += new System.Action<List<string>>(this.RListDV_OnUpdate);
              }

              // The editor gets the rule's Values list, and edits come back through
              // RListDV_OnUpdate.
              RListDV.SetDVList(FModel, Sel.DicCode, null, Sel.Rules[RulesListBox.SelectedIndex].Values);
              RControlPanel.Controls.Add(this.RListDV);
              CurRTypeControl = this.RListDV;
            }
            break;
          case "HIERARCHY":
          case "PARENTS":
          case "CHILDS":
          case "ANCESTORS":
          case "DESCENDANTS":
          case "TOPANCESTORS":
          case "BUTTOMDESCENDANTS":
          case "BOTTOMDESCENDANTS":
            {
              if (RHierDV == null)
              {
                this.RHierDV = new HierDV();
                this.RHierDV.AutoSize = true;
                this.RHierDV.Dock = System.Windows.Forms.DockStyle.Fill;
                this.RHierDV.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
                this.RHierDV.Location = new System.Drawing.Point(3, 237);
                this.RHierDV.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
                this.RHierDV.Name = "RHierDV";
                this.RHierDV.Size = new System.Drawing.Size(426, 436);
                this.RHierDV.TabIndex = 2;
                
                this.RHierDV.OnUpdate += new System.Action(this.SelectionChanged);
              }
              RControlPanel.Controls.Add(this.RHierDV);
              CurRTypeControl = this.RHierDV;

              this.RHierDV.SetHierDV(FModel, Sel.DicCode, Sel.Rules[RulesListBox.SelectedIndex]);
              // The parameter group is disabled only for HIERARCHY and enabled for the other codes
              // in this group.
              if(rtp.ObjCode.Equals("HIERARCHY"))
                this.RHierDV.ParameterGroupBoxEnable(false);
              else
                this.RHierDV.ParameterGroupBoxEnable(true);
            }
            break;
          case "RELATION":
            {
              if (RRelDV == null)
              {
                this.RRelDV = new RelDV();
                this.RRelDV.AutoSize = true;
                this.RRelDV.Dock = System.Windows.Forms.DockStyle.Fill;
                this.RRelDV.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
                this.RRelDV.Location = new System.Drawing.Point(3, 237);
                this.RRelDV.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
                this.RRelDV.Name = "RRelDV";
                this.RRelDV.Size = new System.Drawing.Size(426, 436);
                this.RRelDV.TabIndex = 2;
                this.RRelDV.OnUpdate += new System.Action(this.SelectionChanged);
              }
              RControlPanel.Controls.Add(this.RRelDV);
              CurRTypeControl = this.RRelDV;

              // The relation editor gets the whole rule, not just one of its fields.
              this.RRelDV.SetRelDV(FModel, Sel.DicCode, Sel.Rules[RulesListBox.SelectedIndex]);
            }
            break;
          case "ATTRIBUTECONDITIONS":
            {
              if (RAttrCond == null)
              {
                this.RAttrCond = new AttrConditions();
                this.RAttrCond.AutoSize = true;
                this.RAttrCond.Dock = System.Windows.Forms.DockStyle.Fill;
                this.RAttrCond.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
                this.RAttrCond.Location = new System.Drawing.Point(3, 237);
                this.RAttrCond.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
                this.RAttrCond.Name = "RAttrCond";
                this.RAttrCond.Size = new System.Drawing.Size(426, 436);
                this.RAttrCond.TabIndex = 2;
                this.RAttrCond.OnUpdate += new System.Action(this.SelectionChanged);
              }
              RControlPanel.Controls.Add(this.RAttrCond);
              CurRTypeControl = this.RAttrCond;

              // Only the dictionary code and the rule are passed; the model is not.
              this.RAttrCond.SetAttrConditions(Sel.DicCode, Sel.Rules[RulesListBox.SelectedIndex]);
            }
            break;
          case "EXPRESSION":
            {
              if (RExprDV == null)
              {
                this.RExprDV = new ExprDV();
                this.RExprDV.AutoSize = true;
                this.RExprDV.Dock = System.Windows.Forms.DockStyle.Fill;
                this.RExprDV.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
                this.RExprDV.Location = new System.Drawing.Point(3, 237);
                this.RExprDV.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
                this.RExprDV.Name = "RExprDV";
                this.RExprDV.Size = new System.Drawing.Size(426, 436);
                this.RExprDV.TabIndex = 2;
                // ChangeExprRef replaces the rule's expression object through
                // RExprDV_ChangeExprRef, while OnUpdate only raises OnSelectionChanged.
                this.RExprDV.OnChangeExprRef += new Action<MShFilterExpression>(this.RExprDV_ChangeExprRef);
                this.RExprDV.OnUpdate += new System.Action(this.SelectionChanged); 
              }
              RControlPanel.Controls.Add(this.RExprDV);
              CurRTypeControl = this.RExprDV;

              // The single dictionary code is wrapped in a one-element list.
              RExprDV.ExprDVSet(FModel, IsRepModel, WrkBookCode,
                new List<string> { Sel.DicCode }, Sel.Rules[RulesListBox.SelectedIndex].FltrExpression);
            }
            break;
          case "SELECTION":
            { 
              // On reuse the old DataSource is cleared before the new sorted list is bound.
              if(SelComboBox == null)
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
              else
                SelComboBox.DataSource = null;

              RControlPanel.Controls.Add(this.SelComboBox);
              CurRTypeControl = SelComboBox;

              var SavedSelection = Dic.SavedSelection;
              // Sorted by name, so combo index numbers follow SSList order, not the order in
              // Dic.SavedSelection.
              var SSList = SavedSelection.OrderBy(s => s.ObjName).ToList();
              SelComboBox.DataSource = SSList;
              SelComboBox.ValueMember = "ObjCode";
              SelComboBox.DisplayMember = "ObjName";

              // Выделить сохранненый отбор
              SelComboBox.SelectedIndexChanged += new EventHandler(this.SelComboBox_SelectedIndexChanged);

              // Selects the saved selection whose ObjCode equals the rule's SelCode, otherwise
              // clears the choice. For example, with SSList sorted as A, B and a SelCode equal to
              // B's code, index 1 is selected. IsEventOn is false here, so these changes are not
              // written back.
              if (RulesListBox.SelectedIndex >= 0&& RulesListBox != null 
                && Sel.Rules[RulesListBox.SelectedIndex] != null
                && Sel.Rules[RulesListBox.SelectedIndex].SelCode != null)
              {
                int ssind;
                if ((ssind = 
                  SSList.FindIndex(s => s.ObjCode.Equals(Sel.Rules[RulesListBox.SelectedIndex].SelCode))) >= 0)
                  SelComboBox.SelectedIndex = ssind;
                else
                  SelComboBox.SelectedItem = null;
              }
              else
                SelComboBox.SelectedItem = null;
            }
            break;
        }
        #endregion SELECTIONRULES
      }

      // Restores the saved flag rather than setting it to true, so an outer caller that had
      // cleared it still has it cleared.
      IsEventOn = isEventOn;
      OnSelectionChanged(RuleSelectedInd);
    }

    /// <summary>
    /// Adapts the editors' parameterless OnUpdate to OnSelectionChanged with the current rule
    /// index.
    /// </summary>
    private void SelectionChanged()
    {
      OnSelectionChanged(RuleSelectedInd);
    }

    /// <summary>
    /// Writes only when the code really changes, then rebuilds that list line with the new action
    /// name and the existing type name.
    /// </summary>
    private void RActionComboBox_SelectedIndexChanged(object sender, EventArgs e)
    {
      int RLstBxInd = RulesListBox.SelectedIndex;
      int CmbBxInd = RActionComboBox.SelectedIndex;

      if (RLstBxInd >= 0 && CmbBxInd >= 0 && 
        Sel.Rules[RLstBxInd].Action != MSHFixesValues.ActionList[CmbBxInd].ObjCode)
      {
        Sel.Rules[RLstBxInd].Action = MSHFixesValues.ActionList[CmbBxInd].ObjCode;
        MShObject rtypeobj = MSHFixesValues.RTypeList.Find(
                      x => x.ObjCode.Equals(Sel.Rules[RLstBxInd].OperationType));
        RulesListBox.Items[RLstBxInd] = MSHFixesValues.ActionList[CmbBxInd].ObjName + ": " + rtypeobj.ObjName;
      }
    }

    /// <summary>
    /// Updates the selected rule's type code and its list line while IsEventOn is off; an unchanged
    /// code writes nothing.
    /// </summary>
    private void RTypeComboBox_SelectedIndexChanged(object sender, EventArgs e)
    {
      int RLstBxInd = RulesListBox.SelectedIndex;
      int CmbBxInd = RTypeComboBox.SelectedIndex;

      bool isEventOn = IsEventOn;
      IsEventOn = false;
      if (RLstBxInd >= 0 && CmbBxInd >= 0 && 
        Sel.Rules[RLstBxInd].OperationType != MSHFixesValues.RTypeList[CmbBxInd].ObjCode)
      {
        Sel.Rules[RLstBxInd].OperationType = MSHFixesValues.RTypeList[CmbBxInd].ObjCode;
        MShObject actionobj = MSHFixesValues.ActionList.Find(
                      x => x.ObjCode.Equals(Sel.Rules[RLstBxInd].Action));
        RulesListBox.Items[RLstBxInd] = actionobj.ObjName + ": " + MSHFixesValues.RTypeList[CmbBxInd].ObjName;
      }
      IsEventOn = isEventOn;
    }

    /// <summary>
    /// The first rule is added without an Action value and later ones get ADD; every new rule is of
    /// type LIST. Selecting the new last line loads its editor.
    /// </summary>
    private void AddRuleButton_Click(object sender, EventArgs e)
    {
      if(Sel != null)
      {
        SelectionRule Rl;
        if (Sel.Rules.Count() > 0)
          Sel.Rules.Add(Rl = new SelectionRule { Action = "ADD", OperationType = "LIST" });
        else
          Sel.Rules.Add(Rl = new SelectionRule { OperationType = "LIST" });

        MShObject actionobj = MSHFixesValues.ActionList.Find(
                      x => x.ObjCode.Equals(Rl.Action));
        MShObject rtypeobj = MSHFixesValues.RTypeList.Find(
                      x => x.ObjCode.Equals(Rl.OperationType));

        RulesListBox.Items.Add(actionobj.ObjName + ": " + rtypeobj.ObjName);
        // Item count after the add, so the new line is at count - 1.
        int ruleind = RulesListBox.Items.Count;
        RulesListBox.SelectedIndex = ruleind - 1;
      }
    }

    /// <summary>
    /// The size is taken before the line is removed. With 3 rules, removing index 2 selects 1, and
    /// removing index 0 selects the new index 0. With a single rule, nothing is selected
    /// afterwards.
    /// </summary>
    private void RemoveRuleButton_Click(object sender, EventArgs e)
    {
      int ind;
      int sz = RulesListBox.Items.Count;

      if (Sel != null && (ind = RulesListBox.SelectedIndex) >= 0 && 
        MessageBox.Show("Удалить выделенное правило?", "Предупреждение",
          MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes)
      {
        // SelectedIndex is set before the rule leaves Sel.Rules, so a handler run then sees the
        // old list; the direct call below reloads from the updated list.
        RulesListBox.Items.RemoveAt(ind);
        if(sz > 1)
        {
          if (sz - 1 > ind)
            RulesListBox.SelectedIndex = ind;
          else
            RulesListBox.SelectedIndex = ind - 1;
        }
        Sel.Rules.RemoveAt(ind);

        // Так как после удаления выдеяленным остается не правильное
        RulesListBox_SelectedIndexChanged(sender, e);
      }
    }

    /// <summary>
    /// Index 0 can't move up. For example, the rule at index 2 swaps with index 1 in both Sel.Rules
    /// and the list box, and index 1 becomes selected.
    /// </summary>
    private void UpRuleButton_Click(object sender, EventArgs e)
    {
      int ind;

      if(Sel != null && (ind = RulesListBox.SelectedIndex) > 0)
      {
        SelectionRule Rl = Sel.Rules[ind];
        Sel.Rules.RemoveAt(ind);
        Sel.Rules.Insert(ind - 1, Rl);

        string slistbox = (string)RulesListBox.Items[ind];
        RulesListBox.Items.RemoveAt(ind);
        RulesListBox.Items.Insert(ind - 1, slistbox);

        RulesListBox.SelectedIndex = ind - 1;
      }
    }

    /// <summary>
    /// The last line can't move down; otherwise the rule swaps with the next one in both lists, and
    /// the selection follows it.
    /// </summary>
    private void DownRuleButton_Click(object sender, EventArgs e)
    {
      int ind;
      int sz = RulesListBox.Items.Count;
      if (Sel != null && (ind = RulesListBox.SelectedIndex) >= 0 && ind < sz - 1)
      {
        SelectionRule Rl = Sel.Rules[ind];
        Sel.Rules.RemoveAt(ind);
        Sel.Rules.Insert(ind + 1, Rl);

        string slistbox = (string)RulesListBox.Items[ind];
        RulesListBox.Items.RemoveAt(ind);
        RulesListBox.Items.Insert(ind + 1, slistbox);

        RulesListBox.SelectedIndex = ind + 1;
      }
    }

    /// <summary>
    /// Replaces the whole expression object of the selected rule and then raises
    /// OnSelectionChanged.
    /// </summary>
    private void RExprDV_ChangeExprRef(MShFilterExpression NewExpr)
    {
      int ind;
      if ((ind = RulesListBox.SelectedIndex) >= 0) Sel.Rules[ind].FltrExpression = NewExpr;

      OnSelectionChanged(RuleSelectedInd);
    }

    /// <summary>
    /// Stores the list from the editor as the rule's Values, replacing the old list object.
    /// </summary>
    private void RListDV_OnUpdate(List<string> Values)
    {
      int ind;
      if ((ind = RulesListBox.SelectedIndex) >= 0) Sel.Rules[ind].Values = Values;

      OnSelectionChanged(RuleSelectedInd);
    }

    /// <summary>
    /// Ignored while IsEventOn is false. Otherwise it stores the chosen saved selection's ObjCode
    /// as the rule's SelCode, or null when nothing is chosen.
    /// </summary>
    private void SelComboBox_SelectedIndexChanged(object sender, EventArgs e)
    {
      int ind;

      if (IsEventOn && (ind = RulesListBox.SelectedIndex) >= 0 && Sel.Rules != null)
      {
        if (SelComboBox.SelectedIndex >= 0)
          Sel.Rules[ind].SelCode = ((MShSelection)SelComboBox.SelectedItem).ObjCode;
        else
          Sel.Rules[ind].SelCode = null;

        OnSelectionChanged(RuleSelectedInd);
      }
    }

    /// <summary>
    /// The clipboard is cleared even when there is no selection, so older text does not stay there.
    /// </summary>
    private void CopyButton_Click(object sender, EventArgs e)
    {
      string ToClip = Sel == null ? null : Sel.ToJson();
      Clipboard.Clear();
      if (ToClip != null) Clipboard.SetText(ToClip);
    }

    /// <summary>
    /// Text is accepted only if it deserializes and has the same DicCode as the current selection.
    /// SFromClip.Copy(Sel) is called, and the editor is then reloaded from Sel through
    /// SetSelection. Any exception in the try block, such as bad JSON, ends in the same message
    /// that no selection is in the clipboard.
    /// </summary>
    private void PastButton_Click(object sender, EventArgs e)
    {
      if (Clipboard.ContainsText())
      {
        string s = Clipboard.GetText();

        try
        {
          MShSelection SFromClip = JsonConvert.DeserializeObject<MShSelection>(s);

          if (SFromClip.DicCode != null && SFromClip.DicCode.Equals(Sel.DicCode))
          {
            SFromClip.Copy(Sel);
            SetSelection(FModel, Sel, WrkBookCode);
          }
          else
            MShMessage.MShError(0, "Невозможно вставить отбор из-за несоответствия справочников", "ERROR");
        }
        catch
        {
          MShMessage.Information("В буфере обмена отсутствует отбор", "Сообщение");
        }
      }
    }
  }
}
