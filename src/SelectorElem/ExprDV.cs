/*
 * Edits a tree of filter expressions in a WinForms control: each tree node's Name is a GUID that
 * maps through ExprList to an MShFilterExpression, and the bottom panel shows that node's kind
 * (operation, fixed value, data or data slice, dictionary value) through radio buttons and combo
 * boxes. ExprDVSet must be called before use; it binds the model, dictionaries and root
 * expression, builds the tree and fills the data list. Selecting a node loads its fields into the
 * controls through ExprObject_Init, and the New and Refresh buttons read the controls back through
 * FltrExpressionUpdate into a fresh expression that is then added as a child or copied over the
 * selected one. The IsEvent flag mutes handler side effects while code sets controls, and
 * IsReqUpdate marks edits not yet applied so a selection change can ask before discarding them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.InteropServices;

using ElveBex.DraroTro;
using ElveBex.MSHData;
using ElveBex.ZENVIVONavigator.GnArea;

namespace ElveBex.SelectorElem
{
    public partial class ExprDV : UserControl
    {
	    /// <summary>
	    /// Raised when the root expression object is replaced, with the new root or null after the
	    /// root is deleted; the empty default handler lets the code invoke it without a null check.
	    /// </summary>
	    public event Action<MShFilterExpression> OnChangeExprRef = a => { };
	    /// <summary>
	    /// Raised after any change to the tree has been applied by New, Refresh or Delete; it also
	    /// starts with an empty handler so it can be invoked directly.
	    /// </summary>
	    public event Action OnUpdate = () => {};

        /// <summary>
        /// Model set by ExprDVSet; nearly every method reads FModel.Model, so the control is
        /// unusable until ExprDVSet has run.
        /// </summary>
        MShFullModel FModel = null;
        bool IsRepModel = true;
        string WrkBookCode = null;

        /// <summary>
        /// True once the user changes any input after a node was loaded; cleared by AfterSelect,
        /// New, Refresh and Delete, and checked by BeforeSelect to warn before the edits are lost.
        /// </summary>
        bool IsReqUpdate = false;

        MShFilterExpression TopExpr;
        /// <summary>
        /// Lookup from a node's Name (the expression's __GUID) to the expression itself, which is
        /// how every tree handler finds the object behind a node.
        /// </summary>
        Dictionary<string,MShFilterExpression> ExprList = new Dictionary<string,MShFilterExpression>();
        /// <summary>
        /// Dictionaries the expressions may refer to, in the order given to ExprDVSet; DicsComboBox
        /// indexes and DicIndInit are positions in this list.
        /// </summary>
        List<MShDictionary> ExprDics = new List<MShDictionary>();
      

        /// <summary>
        /// While false, control event handlers skip their side effects, so code can set controls
        /// without marking edits or cascading into other controls; each handler that clears it
        /// restores it before returning.
        /// </summary>
        bool IsEvent = true;

        /// <summary>
        /// Per-data-code dictionary lists that DicsComboBox_SetSource tries before building a
        /// one-element list from the model.
        /// </summary>
        Dictionary<string, List<MShDictionary>> DataDicsCash = new Dictionary<string, List<MShDictionary>>();
        /// <summary>
        /// Working data slice edited by the QDR dialog; ExprObject_Init loads it from a type-4
        /// expression and FltrExpressionUpdate copies it back into the expression.
        /// </summary>
        MShMeasureQDR WrkQDR = new MShMeasureQDR();
        /// <summary>
        /// Items behind DataComboBox; entry 0 is the synthetic data-slice item, so index 0 always
        /// means an expression of type 4 and any higher index a data code.
        /// </summary>
        List<MShData> DataComboBoxLst;


        public ExprDV()
        {
            InitializeComponent();

            // Operation and value-type combos start with no selection so an unselected operation
            // can be reported by FltrExpressionUpdate.
            OperationComboBox.DataSource = MSHFixesValues.ExprOperationList;
            OperationComboBox.ValueMember = "ObjCode"; OperationComboBox.DisplayMember = "ObjName";
            OperationComboBox.SelectedItem = null;

            FixValueTypeComboBox.DataSource = MSHFixesValues.ExprValueTypeList;
            FixValueTypeComboBox.ValueMember = "ObjCode"; FixValueTypeComboBox.DisplayMember = "ObjName";
            FixValueTypeComboBox.SelectedItem = null;

            // The order of these seven items is part of the DimValParInd encoding: indexes 0 and 1
            // are stored as themselves, 2 selects an attribute (1000 + attribute index) and 3 to 6
            // select a hierarchy (1000 * (index - 1) + hierarchy index).
            DicValueComboBox1.Items.Add(new MShObject() { ObjCode = "CODE", ObjName = "Код" });
            DicValueComboBox1.Items.Add(new MShObject() { ObjCode = "INDEX", ObjName = "Номер в справочнике" });
            DicValueComboBox1.Items.Add(new MShObject() { ObjCode = "ATTRIBUTE", ObjName = "Атрибут"});
            DicValueComboBox1.Items.Add(new MShObject() { ObjCode = "ISNODE_STATUS", ObjName = "Проверка узлового элемента по выборке" });
            DicValueComboBox1.Items.Add(new MShObject() { ObjCode = "ISNODE_NOSTATUS", ObjName = "Проверка узлового элемента по всем значениям" });
            DicValueComboBox1.Items.Add(new MShObject() { ObjCode = "PARENT", ObjName = "Родитель" });
            DicValueComboBox1.Items.Add(new MShObject() { ObjCode = "PROGENITOR", ObjName = "Прародитель" });
            DicValueComboBox1.ValueMember = "ObjCode"; DicValueComboBox1.DisplayMember = "ObjName";


            // Only the tree accepts drops, so drag and drop can only move nodes within the tree.
            AllowDrop = false;
            ExprGroupBox.AllowDrop = false;
            ExprTreeView.AllowDrop = true;

        }

        /// <summary>
        /// Binds the model and root expression and rebuilds everything shown; DicsCode null keeps
        /// the previous ExprDics, while a list replaces it.
        /// </summary>
        public void ExprDVSet(MShFullModel FMdl, bool IsRepModel, string WrkBkCode, List<string> DicsCode, MShFilterExpression TopExpr)
        {
            FModel = FMdl;
            this.IsRepModel = IsRepModel;
            this.TopExpr = TopExpr;
            WrkBookCode = WrkBkCode;

            // Events stay muted for the whole setup so filling the combos does not mark the
            // expression as edited.
            IsEvent = false;


            MShDictionary D;
            if (DicsCode != null)
            {
                ExprDics.Clear();
                foreach (var Dc in DicsCode) 
                {
                    // An unknown dictionary code ends setup at once with events re-enabled; the
                    // tree and combos are then not rebuilt.
                    if (FModel.Model.Dictionaries.TryGetValue(Dc, out D)) ExprDics.Add(D);
                    else { IsEvent = true; return; }
                }
            }

            // The root is initialised against one selection per dictionary, each limited through
            // Sel.limit, which is the same input New and Refresh build for fresh expressions.
            if (ExprDics.Count > 0 && TopExpr != null) 
            {
                List<MShSelection> SelLst = new List<MShSelection>();
                MShSelection Sel;
                foreach (var Sd in ExprDics)
                {
                    Sel = new MShSelection(Sd.ObjCode, new SelectionRule());
                    Sel.limit(FModel, true);
                    SelLst.Add(Sel);
                }

                TopExpr.FilterExpressionInit(FModel, new MSHIncomeDics(FModel, SelLst, (null, null), (null, null)), null);
            }

            ExprTreeView.Nodes.Clear();
            // Rebuilding the tree also refills ExprList and assigns GUIDs to expressions that lack
            // one.
            ExprDVSet_TreeViewGen(TopExpr, ExprTreeView.Nodes);

            DicValueComboBox1.SelectedItem = null;

            DicValueComboBox2.DataSource = null;
            DicValueComboBox2.ValueMember = "ObjCode"; DicValueComboBox2.DisplayMember = "ObjName";



            // Data entries with DataType 2 are left out of the list; the rest are shown sorted by
            // name.
            var dorg = from w in FModel.Model.Data where w.Value.DataType != 2 orderby w.Value.ObjName select w;
            var dd = dorg.ToList();

            DataComboBoxLst = new List<MShData>();

            // The data-slice pseudo entry goes first so its index is 0, which DataRadioButton,
            // DataComboBox and FltrExpressionUpdate all rely on.
            DataComboBoxLst.Add(new MShData() { ObjCode = "#MSH#_QDR", ObjName = "СРЕЗ ДАННЫХ" });

            foreach (var d in dd) DataComboBoxLst.Add(d.Value);

            DataComboBox.DataSource = DataComboBoxLst;
            DataComboBox.ValueMember = "ObjCode"; DataComboBox.DisplayMember = "ObjName";
            DataComboBox.SelectedItem = null;


            IsEvent = true;
        }

        /// <summary>
        /// Adds one node per expression, depth first, with the GUID as node key and the expression
        /// description as text; a null expression adds nothing.
        /// </summary>
        void ExprDVSet_TreeViewGen(MShFilterExpression Expr, TreeNodeCollection Nodes)
        {
            if (Expr != null)
            {
                // An existing GUID is kept so nodes built again for the same expression map to the
                // same ExprList entry.
                Expr.__GUID = Expr.__GUID == null ? Guid.NewGuid().ToString() : Expr.__GUID;
                ExprList[Expr.__GUID] = Expr;
                var Node = Nodes.Add(Expr.__GUID, Expr.GetExprDesc(FModel.Model));
                foreach (var Ex in Expr.ExprArg) ExprDVSet_TreeViewGen(Ex, Node.Nodes);
            }
        }

        /// <summary>
        /// With unapplied edits on a selected node, the user chooses between dropping them (the
        /// flag is cleared) and cancelling the selection change.
        /// </summary>
        private void ExprTreeView_BeforeSelect(object sender, TreeViewCancelEventArgs e)
        {
            if (IsReqUpdate && ExprTreeView.SelectedNode != null)
            {
                if (MShMessage.Question("Данные выражения изменены, но не обновлены. Если продолжить, то они будут потеряны. Продолжить?", "Предупреждение")) IsReqUpdate = false;
                else e.Cancel = true;
            }
        }

        /// <summary>
        /// Loads the selected node into the panel, or resets every input when there is no selection
        /// or the node is not in ExprList; events stay muted so loading does not count as an edit.
        /// </summary>
        private void ExprTreeView_AfterSelect(object sender, TreeViewEventArgs e)
        {
            IsEvent = false;

            MShFilterExpression Expr;
            if (ExprTreeView.SelectedNode!=null && ExprList.TryGetValue(ExprTreeView.SelectedNode.Name, out Expr)) ExprObject_Init(Expr);
            else
            {
                OperationRadioButton.Checked = true;
                OperationComboBox.SelectedItem = null;

                FixValueTextBox.Text = null;
                FixValueTypeComboBox.SelectedItem = null;

                DicsComboBox.SelectedItem = null;
                DicValueComboBox1.SelectedItem = null;
                DicValueComboBox2.SelectedItem = null;
                DataComboBox.SelectedItem = null;
                DicsComboBox.DataSource = null;
                DicValueComboBox2.DataSource = null;


            }
            
            IsEvent = true;
            IsReqUpdate = false;
        }

        /// <summary>
        /// Maps an expression onto the panel: ExprType picks the radio button (0 operation, 1 fixed
        /// value, 2 dictionary value, 3 to 6 data), then for type 2, or type 3 whose data has a
        /// dictionary, the dictionary and DimValParInd are decoded into the three dictionary
        /// combos.
        /// </summary>
        void ExprObject_Init(MShFilterExpression Expr)
        {
            int r;
            string dic = null;

            if (Expr.ExprType == 0)
            {
                OperationRadioButton.Checked = true;
                // Combo indexes line up with MSHFixesValues.ExprOperationList because that list is
                // the combo's data source.
                if (Expr.OperationID != null)  OperationComboBox.SelectedIndex = MSHFixesValues.ExprOperationList.FindIndex(x => x.ObjCode.Equals(Expr.OperationID));
                else OperationComboBox.SelectedItem = null;

                FixValueTextBox.Text = null;
                FixValueTypeComboBox.SelectedItem = null;

                DataComboBox.SelectedItem = null;
            }
            else if (Expr.ExprType == 1)
            {
                FixValueRadioButton.Checked = true;
                OperationComboBox.SelectedItem = null;

                FixValueTextBox.Text = Convert.ToString(Expr.Value);
                FixValueTypeComboBox.SelectedIndex = MSHFixesValues.ExprValueTypeList.FindIndex(x => {
                    return x.ObjCode.Equals(Expr.ValType);
                });

                DataComboBox.SelectedItem = null;
            }
            else if (Expr.ExprType == 3 || Expr.ExprType == 4 || Expr.ExprType==5 || Expr.ExprType == 6)
            {
                DataRadioButton.Checked = true;
                OperationComboBox.SelectedItem = null;

                FixValueTextBox.Text = null;
                FixValueTypeComboBox.SelectedItem = null;

                // Type 4 is shown as data-slice entry 0 and its stored slice is copied into WrkQDR
                // for the QDR dialog; other data types select their data code, and dic is taken
                // from that data's dictionary.
                if (Expr.ExprType==4)
                {
                    
                    DataComboBox.SelectedIndex = 0;
                    Expr.QDR.Copy(WrkQDR);
                }
                else if (Expr.DataCode!=null && (r=DataComboBoxLst.FindIndex(x => x.ObjCode.Equals(Expr.DataCode)))>=0)
                {
                    DataComboBox.SelectedIndex = r;
                    dic = ((MShData)DataComboBox.SelectedItem).DicCode;
                }
            }
            else if (Expr.ExprType == 2)
            {
                DicValueRadioButton.Checked = true;
                OperationComboBox.SelectedItem = null;
                FixValueTextBox.Text = null;
                FixValueTypeComboBox.SelectedItem = null;
                DataComboBox.SelectedItem = null;
            }

            // Type 3 shows only the data's own dictionary; type 2 picks from ExprDics, taking the
            // only one when there is one, or the one named by DicCode when there are several.
            if (Expr.ExprType == 2 || (Expr.ExprType == 3 && dic != null))
            {
                if (Expr.ExprType == 3) DicsComboBox_SetSource (dic);
                else
                {
                    if (ExprDics.Count == 1) DicsComboBox_SetSource(null, 0);
                    else if (ExprDics.Count > 1 && Expr.DicCode != null) DicsComboBox_SetSource (null, ExprDics.FindIndex(d=>d.ObjCode.Equals(Expr.DicCode)));
                    else DicsComboBox.DataSource = null;
                }

                // Decodes DimValParInd by thousands: 0 and 1 are code and index, below 2000 an
                // attribute, then four hierarchy modes per thousand; for example 3002 falls below
                // 4000, so item 4 is selected with hierarchy index 3002 - 3000 = 2.
                int DimVal = Expr.GetDimValParInd();

                MShDictionary D;
                if (DicsComboBox.DataSource != null && DicsComboBox.SelectedIndex>=0)
                {
                    
                    D = (MShDictionary)DicsComboBox.SelectedItem;
                    
                   if (DimVal == 0)
                    {
                        DicValueComboBox1.SelectedIndex = 0;
                        DicValueComboBox2.DataSource = null;
                    }
                    else if (DimVal == 1)
                    {
                        DicValueComboBox1.SelectedIndex = 1;
                        DicValueComboBox2.DataSource = null;
                    } 
                    else if (DimVal < 2000)
                    {
                        // A negative DimVal also lands here, selecting attribute mode with no
                        // attribute chosen since DimVal - 1000 is below zero.
                        DicValueComboBox1.SelectedIndex = 2;
                        DicValueComboBox2.DataSource = D.AttrList;
                        DicValueComboBox2.ValueMember = "ObjCode"; DicValueComboBox2.DisplayMember = "ObjName";
                        if (DimVal - 1000 >= 0) DicValueComboBox2.SelectedIndex = DimVal - 1000;
                        else DicValueComboBox2.SelectedItem = null;
                    }
                    else if (DimVal < 3000)
                    {
                        DicValueComboBox1.SelectedIndex = 3;
                        DicValueComboBox2.DataSource = D.HierList;
                        DicValueComboBox2.ValueMember = "ObjCode"; DicValueComboBox2.DisplayMember = "ObjName";
                        if (DimVal - 2000 >= 0) DicValueComboBox2.SelectedIndex = DimVal - 2000;
                        else DicValueComboBox2.SelectedItem = null;
                    }
                    else if (DimVal < 4000)
                    {
                        DicValueComboBox1.SelectedIndex = 4;
                        DicValueComboBox2.DataSource = D.HierList;
                        DicValueComboBox2.ValueMember = "ObjCode"; DicValueComboBox2.DisplayMember = "ObjName";
                        if (DimVal - 3000 >= 0) DicValueComboBox2.SelectedIndex = DimVal - 3000;
                        else DicValueComboBox2.SelectedItem = null;
                    }
                    else if (DimVal < 5000)
                    {
                        DicValueComboBox1.SelectedIndex = 5;
                        DicValueComboBox2.DataSource = D.HierList;
                        DicValueComboBox2.ValueMember = "ObjCode"; DicValueComboBox2.DisplayMember = "ObjName";
                        if (DimVal - 4000 >= 0) DicValueComboBox2.SelectedIndex = DimVal - 4000;
                        else DicValueComboBox2.SelectedItem = null;
                    }
                    else if (DimVal < 6000)
                    {
                        DicValueComboBox1.SelectedIndex = 6;
                        DicValueComboBox2.DataSource = D.HierList;
                        DicValueComboBox2.ValueMember = "ObjCode"; DicValueComboBox2.DisplayMember = "ObjName";
                        if (DimVal - 5000 >= 0) DicValueComboBox2.SelectedIndex = DimVal - 5000;
                        else DicValueComboBox2.SelectedItem = null;
                    }
                }
                else
                {
                    if (DicValueComboBox2.DataSource != null) DicValueComboBox2.DataSource = null;
                    DicValueComboBox1.SelectedItem = null;
                }
            }
            else
            {
                if (DicsComboBox.DataSource!=null) DicsComboBox.DataSource = null;
                if (DicValueComboBox2.DataSource!=null) DicValueComboBox2.DataSource = null;
                DicValueComboBox1.SelectedItem = null;
            }
        }

        /// <summary>
        /// With a null code binds ExprDics and selects Ind, or the first dictionary when Ind is
        /// negative and the list is not empty; with a code binds that data's dictionary list and
        /// selects its first entry.
        /// </summary>
        void DicsComboBox_SetSource(string DicCode, int Ind=-1)
        {
            if (DicCode==null)
            {
                // Rebinding happens only when the source object differs, so re-entering with the
                // same list keeps the current binding; setting null first makes the combo drop the
                // old list before the new one is bound.
                if (DicsComboBox.DataSource != (object)ExprDics)
                {
                    DicsComboBox.DataSource = null;
                    DicsComboBox.DataSource = ExprDics;
                    DicsComboBox.ValueMember = "ObjCode"; DicsComboBox.DisplayMember = "ObjName";
                }
                Ind = Ind >= 0 ? Ind : ExprDics.Count > 0 ? 0 : -1;
                if (Ind >= 0) DicsComboBox.SelectedIndex = Ind;
            }
            else
            {
                List<MShDictionary> DL;

                // Without a cached list the dictionary is looked up with the indexer, so a DicCode
                // absent from the model throws.
                if (DataDicsCash.TryGetValue(DicCode, out DL)==false) DL = new List<MShDictionary> () { FModel.Model.Dictionaries[DicCode] };

                if (DicsComboBox.DataSource != (object)DL)
                {
                    DicsComboBox.DataSource = null; 
                    DicsComboBox.DataSource = DL;
                    DicsComboBox.ValueMember = "ObjCode"; DicsComboBox.DisplayMember = "ObjName";
                }
                DicsComboBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Leaving operation mode clears its combo with events muted; the enabled state follows
        /// Checked even when events are muted, so loading a node also updates which inputs can be
        /// used.
        /// </summary>
        private void OperationRadioButton_CheckedChanged(object sender, EventArgs e)
        {
            if (IsEvent)
            {
                if (!OperationRadioButton.Checked)
                {
                    IsEvent = false;
                    OperationComboBox.SelectedItem = null;
                    IsEvent = true;
                }
                IsReqUpdate = true;
            }
            OperationComboBox.Enabled = OperationRadioButton.Checked;
        }

        private void OperationComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (IsEvent) IsReqUpdate = true;
        }

        private void FixValueRadioButton_CheckedChanged(object sender, EventArgs e)
        {
            if (IsEvent)
            {
                if (!FixValueRadioButton.Checked)
                {
                    IsEvent = false;
                    FixValueTextBox.Text = null;
                    FixValueTypeComboBox.SelectedItem = null;
                    IsEvent = true;
                    
                }
                IsReqUpdate = true;
            }
            FixValueTextBox.Enabled = FixValueRadioButton.Checked;
            FixValueTypeComboBox.Enabled = FixValueRadioButton.Checked;
        }



        /// <summary>
        /// Typing a value with no type chosen preselects type index 1, and clearing the text clears
        /// the type.
        /// </summary>
        private void FixValueTextBox_TextChanged(object sender, EventArgs e)
        {
            if (IsEvent)
            {
                if (FixValueTextBox.Text != null && FixValueTextBox.Text.Length > 0) 
                {
                    if (FixValueTypeComboBox.SelectedIndex < 0) 
                    {
                        FixValueTypeComboBox.SelectedIndex = 1;
                    }
                }
                else FixValueTypeComboBox.SelectedItem = null;
                IsReqUpdate = true;

            }
        }

        private void FixValueTypeComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (IsEvent) IsReqUpdate = true;
        }

        /// <summary>
        /// Choosing data mode preselects the data-slice entry; leaving it clears the data choice,
        /// and the dictionary combos too unless dictionary mode is the new choice.
        /// </summary>
        private void DataRadioButton_CheckedChanged(object sender, EventArgs e)
        {
            if (IsEvent)
            {
                bool saveIsEvent = IsEvent;
                IsEvent = false;

                if (DataRadioButton.Checked)
                {
                    DataComboBox.SelectedIndex = 0;
                }
                else
                {
                    DataComboBox.SelectedItem = null;
                    if (!DicValueRadioButton.Checked)
                    {
                       if (DicsComboBox.DataSource!=null) DicsComboBox.DataSource = null;
                       DicValueComboBox1.SelectedItem = null;
                    }
                    if (DicValueComboBox2.DataSource!=null) DicValueComboBox2.DataSource = null;
                }

                IsEvent = saveIsEvent;
                IsReqUpdate = true;
            }
	        
	        DataComboBox.Enabled = DataRadioButton.Checked;

	        // The QDR button is usable only for the data-slice entry, index 0.
	        QDRButton.Enabled = DataRadioButton.Checked && DataComboBox.SelectedIndex == 0;
	        
            // Level 3 recomputes all three dictionary combos because the dictionary choice depends
            // on the radio buttons and the data picked.
            Comboboxes3_Enabled (3);
	    }

        /// <summary>
        /// A data entry with a dictionary shows that dictionary in DicsComboBox; the data slice and
        /// data without a dictionary clear it.
        /// </summary>
        private void DataComboBox_SelectedIndexChanged(Object sender, EventArgs e)
        {
            if (IsEvent)
            {
                string dic = null;
                IsEvent = false;
                if (DataComboBox.SelectedItem != null && (dic=((MShData)DataComboBox.SelectedItem).DicCode) != null) DicsComboBox_SetSource(dic);
                else DicsComboBox.DataSource = null;
                IsEvent = true;
                IsReqUpdate = true;
            }
            
            
            
                // This runs even with events muted, so the QDR button also follows programmatic
                // selection changes.
                if (DataComboBox.SelectedIndex >= 0) 
	                QDRButton.Enabled = DataComboBox.SelectedIndex == 0;
                else QDRButton.Enabled = false;
            
            Comboboxes3_Enabled(3);
        }

        /// <summary>
        /// The dialog edits WrkQDR; a null QDRResult keeps the previous working slice, and the
        /// change marks an edit only while events are live.
        /// </summary>
        private void QDRButton_Click(System.Object sender, System.EventArgs e)
        {
            QDRForm Frm = new QDRForm(FModel, WrkBookCode, WrkQDR, true, true);

            Frm.ShowDialog();

            if (Frm.QDRResult != null) WrkQDR = Frm.QDRResult;

            if (IsEvent) IsReqUpdate = true;
        }

        /// <summary>
        /// Dictionary mode binds ExprDics and selects its first entry; leaving it unbinds both
        /// dictionary lists and clears the value kind.
        /// </summary>
        private void DicValueRadioButton_CheckedChanged(object sender, EventArgs e)
        {
            if (IsEvent)
            {
                bool saveIsEvent = IsEvent;
                IsEvent = false;

                if (DicValueRadioButton.Checked) DicsComboBox_SetSource(null);
                else
                {
                    DicsComboBox.DataSource = null;
                    DicValueComboBox1.SelectedItem = null;
                    DicValueComboBox2.DataSource = null;
                }

                IsEvent = saveIsEvent;
                IsReqUpdate = true;
            }
            Comboboxes3_Enabled (3);
        }

        /// <summary>
        /// When the chosen dictionary's code equals the measures code setting, attribute mode is
        /// selected and its handler is run with events live so it loads the attribute list and
        /// preselects MeasureIdnt; any other dictionary clears the value kind.
        /// </summary>
        private void DicsComboBox_SelectedIndexChanged(Object sender, EventArgs e)
        {
            if (IsEvent)
            {
                IsReqUpdate = true;
                bool saveIsEvent = IsEvent;
                IsEvent = false;

                if (ExprDics!=null && DicsComboBox.SelectedIndex>=0 && ExprDics[DicsComboBox.SelectedIndex].ObjCode.Equals (Properties.Settings.Default.MeasuresCode))
                {
                    DicValueComboBox1.SelectedIndex = 2;
                    IsEvent = saveIsEvent;
                    DicValueComboBox1_SelectedIndexChanged(DicValueComboBox1, EventArgs.Empty);
                    IsEvent = false;
                }
                else DicValueComboBox1.SelectedItem = null;

                IsEvent = saveIsEvent;

                
            }
        }

        /// <summary>
        /// Fills the second combo to match the value kind: nothing for code and index, the
        /// dictionary's attributes for item 2, its hierarchies for items 3 to 6.
        /// </summary>
        private void DicValueComboBox1_SelectedIndexChanged(Object sender, EventArgs e)
        {
            if (IsEvent)
            {
                IsEvent = false;

                MShDictionary D = (MShDictionary)DicsComboBox.SelectedItem;
                int Ind;

                if (D!=null && (Ind=DicValueComboBox1.SelectedIndex)>=0)
                {
                    if (Ind <= 1) DicValueComboBox2.DataSource = null;
                    else if (Ind == 2) // из атрибутов
                    {
                        DicValueComboBox2.DataSource = D.AttrList;
                        DicValueComboBox2.ValueMember = "ObjCode"; DicValueComboBox2.DisplayMember = "ObjName";
                        
                        int r = D.AttrList.FindIndex(ob => ob.ObjCode != null && ob.ObjCode.Equals("MeasureIdnt"));
                        if (r >= 0) DicValueComboBox2.SelectedIndex = r;
                        else DicValueComboBox2.SelectedItem = null;
                    }                    
                    else
                    {
                        DicValueComboBox2.DataSource = D.HierList;
                        DicValueComboBox2.ValueMember = "ObjCode"; DicValueComboBox2.DisplayMember = "ObjName";
                        DicValueComboBox2.SelectedItem = null;
                    }
                }
                else DicValueComboBox2.DataSource = null;


                IsEvent = true;
                IsReqUpdate = true;
            }
            // Level 1 only updates the second combo, which is enabled for attribute and hierarchy
            // kinds (index 2 and above).
            Comboboxes3_Enabled(1);
        }

        private void DicValueComboBox2_SelectedIndexChanged(Object sender, EventArgs e)
        {
            if (IsEvent) IsReqUpdate = true;
        }

        /// <summary>
        /// Enables the dictionary combos in a cascade: lev 3 starts at the dictionary, 2 at the
        /// value kind, 1 at the attribute or hierarchy list, and each level reads the one above.
        /// </summary>
        private void Comboboxes3_Enabled(int lev)
        {
            if (lev >= 3) // Справочник
                DicsComboBox.Enabled = DicValueRadioButton.Checked || (DataRadioButton.Checked && DataComboBox.SelectedItem!=null  && ((MShData)DataComboBox.SelectedItem).DicCode!=null);

            if (lev >= 2) DicValueComboBox1.Enabled = DicsComboBox.Enabled;
            
            if (lev >= 1) DicValueComboBox2.Enabled = DicValueComboBox1.Enabled && DicValueComboBox1.SelectedIndex>=2;
        }

        /// <summary>
        /// Builds a new expression from the panel and inserts it: as the root when there is none,
        /// otherwise under the selected node, or under the first root node when nothing is
        /// selected.
        /// </summary>
        private void NewButton_Click(System.Object sender, System.EventArgs e)
        {
            MShFilterExpression NewExpr = new MShFilterExpression();
            List<MShSelection> SelLst = new List<MShSelection>();
            MShSelection Sel;
            foreach (var Sd in ExprDics)
            {
                Sel = new MShSelection(Sd.ObjCode, new SelectionRule());
                Sel.limit(FModel, true);
                SelLst.Add(Sel);
            }

            NewExpr.FilterExpressionInit(FModel, new MSHIncomeDics(FModel, SelLst, (null, null), (null, null)), null);

            // A nonzero result means FltrExpressionUpdate already showed the error, so nothing is
            // added.
            if (FltrExpressionUpdate(NewExpr) == 0)
            {
                // Cleared before the new node is selected so BeforeSelect does not ask about the
                // edits just applied; AfterSelect then reloads the panel from the new expression.
                IsReqUpdate = false;
                NewExpr.__GUID = Guid.NewGuid().ToString();
                ExprList[NewExpr.__GUID] = NewExpr;
                TreeNode Tnd;
                if (TopExpr == null) 
                { 
                    TopExpr = NewExpr;
	                OnChangeExprRef(TopExpr);

                    Tnd=ExprTreeView.Nodes.Add(NewExpr.__GUID, NewExpr.GetExprDesc(FModel.Model)); 
                }
                else
                {
                    TreeNode Tnd_P;
                    if ((Tnd_P = ExprTreeView.SelectedNode) != null) 
                    {
                        ExprList[Tnd_P.Name].ExprArg.Add(NewExpr);
                        Tnd=Tnd_P.Nodes.Add(NewExpr.__GUID, NewExpr.GetExprDesc(FModel.Model)); 
                    }
                    else 
                    {
                        TopExpr.ExprArg.Add(NewExpr); 
                        Tnd = ExprTreeView.Nodes[0].Nodes.Add(NewExpr.__GUID, NewExpr.GetExprDesc(FModel.Model)); 
                    }
                }
                if (Tnd != null) ExprTreeView.SelectedNode = Tnd;
                OnUpdate ();
            }
        }

        /// <summary>
        /// Rebuilds the selected expression from the panel into a fresh object and copies it onto
        /// the existing one, so the tree node and ExprList keep the same object and only the node
        /// text is refreshed.
        /// </summary>
        private void RefreshButton_Click(System.Object sender, System.EventArgs e)
        {
            TreeNode Tnd;
            MShFilterExpression UpdExpr;

            if ((Tnd = ExprTreeView.SelectedNode) != null && ExprList.TryGetValue(Tnd.Name, out UpdExpr))
            {
                IsReqUpdate = false;
                MShFilterExpression NewExpr = new MShFilterExpression();
                List<MShSelection> SelLst = new List<MShSelection>();
                MShSelection Sel;
                foreach (var Sd in ExprDics)
                {
                    Sel = new MShSelection(Sd.ObjCode, new SelectionRule());
                    Sel.limit(FModel, true);
                    SelLst.Add(Sel);
                }

                NewExpr.FilterExpressionInit(FModel, new MSHIncomeDics(FModel, SelLst, (null, null), (null, null)), null);

                // The data-slice branch of FltrExpressionUpdate uses Copy with the target as
                // argument, so here NewExpr's content is copied into UpdExpr.
                if (FltrExpressionUpdate(NewExpr) == 0) 
                {
                    NewExpr.Copy(UpdExpr, true);
                    Tnd.Text = UpdExpr.GetExprDesc(FModel.Model);
	                OnUpdate ();
                }
            }
        }

        /// <summary>
        /// After confirmation, a child is removed from its parent's arguments and from the tree,
        /// while deleting the root clears TopExpr and raises OnChangeExprRef with null.
        /// </summary>
        private void DeleteButton_Click(System.Object sender, System.EventArgs e)
        {
            TreeNode Tnd;
            MShFilterExpression DelExpr;

            if ((Tnd = ExprTreeView.SelectedNode) != null && ExprList.TryGetValue(Tnd.Name, out DelExpr))
            {
                if (System.Windows.Forms.MessageBox.Show("Удалить выделенное выражение?","Предупреждение", MessageBoxButtons.YesNo, MessageBoxIcon.Hand)== System.Windows.Forms.DialogResult.Yes)
                {
                    IsReqUpdate = false;
                    TreeNode TndParent;
                    if ((TndParent=Tnd.Parent)!=null) 
                    {
                        MShFilterExpression ExParent;
                        if (ExprList.TryGetValue(TndParent.Name, out ExParent)) ExParent.ExprArg.Remove(DelExpr);
                        TndParent.Nodes.Remove(Tnd);
                    }
                    else
                    {
                        TopExpr = null;
	                    OnChangeExprRef(TopExpr);
                        ExprTreeView.Nodes.Remove(Tnd);
                    }
	                OnUpdate ();
                }
            }
        }

        /// <summary>
        /// Writes the panel's inputs into Expr and returns 0, or shows an error and returns its
        /// code (3001 to 3009); fields not used by the chosen kind are reset so stale values from
        /// another kind do not remain.
        /// </summary>
        private int FltrExpressionUpdate(MShFilterExpression Expr)
        {
            int retv = 0;
            int Ind;
            string dic = null;

            if (OperationRadioButton.Checked)
            {
                if ((Ind=OperationComboBox.SelectedIndex)>=0) 
                {
                    Expr.ExprType = 0;
                    Expr.OperationID = MSHFixesValues.ExprOperationList[Ind].ObjCode;
                    Expr.Value = null;
                    Expr.ValType = null;
                    Expr.DicCode = null;
                    Expr.DimValParInd = -1;
                    Expr.AttrHierCode = null;
                    Expr.DataCode = null;
                }
                else MShMessage.MShError(retv = 3001, "Не выбрана операция");
            }
            else if (FixValueRadioButton.Checked)
            {
                if (FixValueTextBox.Text != null && FixValueTextBox.Text.Length > 0) 
                {
                    Expr.ExprType = 1;
                    Expr.Value = FixValueTextBox.Text;
                    if ((Ind = FixValueTypeComboBox.SelectedIndex) >= 0) Expr.ValType = MSHFixesValues.ExprValueTypeList[Ind].ObjCode;
                    else
                    {
                        Expr.ValType = MSHFixesValues.ExprValueTypeList[0].ObjCode;
                        FixValueTypeComboBox.SelectedIndex = 1;
                    }
                    Expr.OperationID = null;
                    Expr.DicCode = null;
                    Expr.DimValParInd = -1;
                    Expr.AttrHierCode = null;
                    Expr.DataCode = null;
                    
                }
                else MShMessage.MShError(retv = 3002, "Не веедено фиксированное значение");
            }
            else if (DataRadioButton.Checked)
            {
                if ((Ind = DataComboBox.SelectedIndex) >= 0)
                {
                    // Entry 0 is the data slice: the working slice is copied into the expression,
                    // which gets its own QDR object first if it has none.
                    if (Ind == 0) // Срез данных
                    {
                        Expr.ExprType = 4;
                        if (Expr.QDR == null) Expr.QDR = new MShMeasureQDR();
                        WrkQDR.Copy(Expr.QDR);

                        Expr.DicCode = null;
                    }
                    else
                    {
                        Expr.ExprType = 3;
                        Expr.DataCode = DataComboBoxLst[Ind].ObjCode;
                        dic = ((MShData)DataComboBox.SelectedItem).DicCode;
                        Expr.DicCode = dic;
                    }

                    Expr.OperationID = null;
                    Expr.Value = null;
                    Expr.ValType = null;
                    Expr.DimValParInd = -1;
                    Expr.AttrHierCode = null;
                }
                else MShMessage.MShError(retv = 3005, "Не выбраны данные");
            }
            else if (DicValueRadioButton.Checked)
            {
                Expr.ExprType = 2;
                Expr.OperationID = null;
                Expr.Value = null;
                Expr.ValType = null;
                Expr.DataCode = null;
                Expr.DimValParInd = -1;
                Expr.AttrHierCode = null;

                // DicCode comes from ExprDics by combo index, and with several dictionaries
                // DicIndInit is its position among the expression's income dictionaries, otherwise
                // 0.
                Expr.DicCode = DicsComboBox.SelectedIndex >= 0 ? ExprDics[DicsComboBox.SelectedIndex].ObjCode : null;

                if (ExprDics.Count > 1 && Expr.IncomeDics.IncomeDics!=null) Expr.DicIndInit = Expr.IncomeDics.IncomeDics.FindIndex(d=>d.ObjCode.Equals(Expr.DicCode));
                else Expr.DicIndInit = 0;
            }

            // Only dictionary values and data with a dictionary need a value kind; code and index
            // need no second choice, while attributes and hierarchies do.
            if (Expr.ExprType == 2 || (Expr.ExprType == 3 && dic != null))
            {
                if (DicsComboBox.SelectedIndex >= 0)
                {
                    if ((Ind = DicValueComboBox1.SelectedIndex) >= 0) 
                    {
                       
                        if (Ind<=1 || DicValueComboBox2.SelectedIndex >=0) 
                        {
                            if (Ind <= 1) 
	                        {
	                            Expr.DimValParInd = Ind;
	                            Expr.AttrHierCode = null;	                            
	                        }
	                        else if (Ind == 2) // из атрибутов
	                        {
	                            // Encodes the choice read back by ExprObject_Init; for example
	                            // kind 5 with hierarchy 3 gives 1000 * 4 + 3 = 4003, decoded as
	                            // below 5000, kind 5, hierarchy 4003 - 4000 = 3.
	                            Expr.DimValParInd = 1000 + DicValueComboBox2.SelectedIndex;
                                Expr.AttrHierCode = ((MShDictionary)DicsComboBox.SelectedItem).AttrList[DicValueComboBox2.SelectedIndex].FormulaIdent;
	                        }                            
	                        else 
	                        {
	                            Expr.DimValParInd = 1000 * (Ind - 1) + DicValueComboBox2.SelectedIndex;
	                            Expr.AttrHierCode = ((MShDictionary)DicsComboBox.SelectedItem).HierList[DicValueComboBox2.SelectedIndex].FormulaIdent;
	                        }	                       	
                        }
	                    else MShMessage.MShError(retv = 3004, "Не выбран атрибут / иерархия справочника");
                    }
		            else MShMessage.MShError(retv = 3003, "Не выбран тип значения справочника");
                }
                else MShMessage.MShError(retv = 3009, "Не выбран справочник");
            }

            return retv;
        }

        /// <summary>
        /// Validates the whole tree through CheckArgs on the root, where 0 means no errors, and
        /// reports code 3008 when no root exists.
        /// </summary>
        private void CheckExprButton_Click(System.Object sender, System.EventArgs e)
        {
            if (TopExpr != null) 
            {
                int Er;
                string ErStr;
                if ((Er=TopExpr.CheckArgs(out ErStr, true))==0) System.Windows.Forms.MessageBox.Show ("Ошибки не найдены");
                else MShMessage.MShError(Er, ErStr); 
            }
            else MShMessage.MShError(3008, "Выражение не задано");
        }

        /// <summary>
        /// Dragging passes the TreeNode itself as the drag data, which DragDrop reads back by type.
        /// </summary>
        private void ExprTreeView_ItemDrag(Object sender, ItemDragEventArgs e)
        {
            DoDragDrop(e.Item, DragDropEffects.Move);
        }

        private void ExprTreeView_DragEnter(Object sender, DragEventArgs e)
        {
            e.Effect = DragDropEffects.Move;
        }

        /// <summary>
        /// Drop coordinates are screen based, so they are converted to tree client coordinates
        /// before finding the target node.
        /// </summary>
        private void ExprTreeView_DragDrop(Object sender, DragEventArgs e)
        {
            System.Drawing.Point pt = ExprTreeView.PointToClient(new System.Drawing.Point(e.X, e.Y));
            TreeNode Node = ExprTreeView.GetNodeAt(pt);
            TreeNode MvNode = (TreeNode)e.Data.GetData(typeof(TreeNode));

            // The first root node cannot be moved, and the target may not be the moved node or any
            // node below it, which would create a cycle.
            if (MvNode!=null && Node!=null && !MvNode.Equals(ExprTreeView.Nodes[0]) && !IsInside(MvNode, Node))
            {
                TreeNode ParentNode = MvNode.Parent;
                MvNode.Remove();
                Node.Nodes.Add(MvNode);
                Node.Expand();

                // The expression tree is updated to match the node move: the moved expression
                // leaves its old parent's arguments and is appended to the target's.
                MShFilterExpression ParentExpr = ExprList[ParentNode.Name];
                MShFilterExpression MvExpr = ExprList[MvNode.Name];
                MShFilterExpression NewParentExpr = ExprList[Node.Name];

                ParentExpr.ExprArg.Remove(MvExpr);
                NewParentExpr.ExprArg.Add(MvExpr);
            }
        }

        /// <summary>
        /// Returns true when TVI_chk is TVI itself or any node in its subtree, searching depth
        /// first and stopping at the first match.
        /// </summary>
        bool IsInside(TreeNode TVI, TreeNode TVI_chk)
        {
            bool chk = false;

            if (!(chk = TVI.Equals(TVI_chk)))
            {
                foreach (TreeNode TVI_N in TVI.Nodes) if (chk = IsInside(TVI_N, TVI_chk)) break;
                
            }
            return chk;
        }






    }
}
