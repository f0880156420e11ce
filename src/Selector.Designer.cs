namespace ElveBex
{
	partial class Selector
	{
		/// <summary>
		/// Обязательная переменная конструктора.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.Button EnterButton;
		private System.Windows.Forms.Button CancelButton;
		private System.Windows.Forms.Panel ButtonPanel;
		private System.Windows.Forms.TabControl SelTabControl;
		private System.Windows.Forms.TabPage DVTabPage;
		private System.Windows.Forms.TabPage AttributesTabPage;
		private System.Windows.Forms.TabPage AddValueTabPage;
		private SelectorElem.SelectControl Tab1SelectControl;
		private System.Windows.Forms.Label DimFieldsLabel;
		private System.Windows.Forms.DataGridView DimFieldsDataGridView;
		private System.Windows.Forms.Panel AttrTabPanel;
		private System.Windows.Forms.PropertyGrid DimFrmPropertyGrid;
		private System.Windows.Forms.Label FormatLabel;
		private System.Windows.Forms.CheckBox IdAddDicValueCheckBox;
		private System.Windows.Forms.Panel AddDVTopPanel;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label AttrParametersLabel;
		private System.Windows.Forms.Panel AddDVLeftPanel;
		private System.Windows.Forms.Panel AddDVAttrPanel;
		private System.Windows.Forms.ListBox AttributesListBox;
		private System.Windows.Forms.ListBox HierarchyListBox;
		private System.Windows.Forms.CheckBox IsHierVisibleCheckBox;
		private System.Windows.Forms.CheckBox IsAttrVisibleCheckBox;
		private System.Windows.Forms.CheckBox IsAttrDefValeuCheckBox;
		private System.Windows.Forms.CheckBox isHierDefValueCheckBox;
		private System.Windows.Forms.Panel AddDVAttrTopPanel;
		private SelectorElem.ExprDV AddDVAttrExprDV;
		private System.Windows.Forms.ComboBox AddDVParentComboBox;
		private System.Windows.Forms.RadioButton DefValueDataRadioButton;
		private System.Windows.Forms.RadioButton HierParentRadioButton;
		private System.Windows.Forms.CheckBox IsAutoDVCodeCheckBox;
		private System.Windows.Forms.Label DVCodeLabel;
		private System.Windows.Forms.ComboBox DefValueDataComboBox;
		private System.Windows.Forms.DataGridViewComboBoxColumn FieldTypeColumn;
		private System.Windows.Forms.DataGridViewComboBoxColumn AttribyteColumn;
		private System.Windows.Forms.DataGridViewTextBoxColumn FixValsColumn;
		private System.Windows.Forms.DataGridViewTextBoxColumn FixNameHdFields;

		/// <summary>
		/// Освободить все используемые ресурсы.
		/// </summary>
		/// <param name="disposing">истинно, если управляемый ресурс должен быть удален; иначе ложно.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

        /// <summary>
        /// This method is required for Windows Forms designer support.
        /// Do not change the method contents inside the source code editor. The Forms designer might
        /// not be able to load this method if it was changed manually.
        /// </summary>
        private void InitializeComponent()
        {
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Selector));
			this.EnterButton = new System.Windows.Forms.Button();
			this.CancelButton = new System.Windows.Forms.Button();
			this.ButtonPanel = new System.Windows.Forms.Panel();
			this.SelTabControl = new System.Windows.Forms.TabControl();
			this.DVTabPage = new System.Windows.Forms.TabPage();
			this.Tab1SelectControl = new ElveBex.SelectorElem.SelectControl();
			this.AttributesTabPage = new System.Windows.Forms.TabPage();
			this.DimFrmPropertyGrid = new System.Windows.Forms.PropertyGrid();
			this.FormatLabel = new System.Windows.Forms.Label();
			this.AttrTabPanel = new System.Windows.Forms.Panel();
			this.DimFieldsDataGridView = new System.Windows.Forms.DataGridView();
			this.FieldTypeColumn = new System.Windows.Forms.DataGridViewComboBoxColumn();
			this.AttribyteColumn = new System.Windows.Forms.DataGridViewComboBoxColumn();
			this.FixValsColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.FixNameHdFields = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.DimFieldsLabel = new System.Windows.Forms.Label();
			this.AddValueTabPage = new System.Windows.Forms.TabPage();
			this.AddDVAttrPanel = new System.Windows.Forms.Panel();
			this.AddDVAttrExprDV = new ElveBex.SelectorElem.ExprDV();
			this.AddDVAttrTopPanel = new System.Windows.Forms.Panel();
			this.AttrParametersLabel = new System.Windows.Forms.Label();
			this.IsAttrDefValeuCheckBox = new System.Windows.Forms.CheckBox();
			this.AttributesListBox = new System.Windows.Forms.ListBox();
			this.IsAttrVisibleCheckBox = new System.Windows.Forms.CheckBox();
			this.AddDVLeftPanel = new System.Windows.Forms.Panel();
			this.DefValueDataComboBox = new System.Windows.Forms.ComboBox();
			this.IsAutoDVCodeCheckBox = new System.Windows.Forms.CheckBox();
			this.DVCodeLabel = new System.Windows.Forms.Label();
			this.AddDVParentComboBox = new System.Windows.Forms.ComboBox();
			this.DefValueDataRadioButton = new System.Windows.Forms.RadioButton();
			this.HierParentRadioButton = new System.Windows.Forms.RadioButton();
			this.isHierDefValueCheckBox = new System.Windows.Forms.CheckBox();
			this.label1 = new System.Windows.Forms.Label();
			this.IsHierVisibleCheckBox = new System.Windows.Forms.CheckBox();
			this.HierarchyListBox = new System.Windows.Forms.ListBox();
			this.AddDVTopPanel = new System.Windows.Forms.Panel();
			this.IdAddDicValueCheckBox = new System.Windows.Forms.CheckBox();
			this.ButtonPanel.SuspendLayout();
			this.SelTabControl.SuspendLayout();
			this.DVTabPage.SuspendLayout();
			this.AttributesTabPage.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.DimFieldsDataGridView)).BeginInit();
			this.AddValueTabPage.SuspendLayout();
			this.AddDVAttrPanel.SuspendLayout();
			this.AddDVAttrTopPanel.SuspendLayout();
			this.AddDVLeftPanel.SuspendLayout();
			this.AddDVTopPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// EnterButton
			// 
			resources.ApplyResources(this.EnterButton, "EnterButton");
			this.EnterButton.Name = "EnterButton";
			this.EnterButton.UseVisualStyleBackColor = true;
			this.EnterButton.Click += new System.EventHandler(this.EnterButton_Click);
			// 
			// CancelButton
			// 
			resources.ApplyResources(this.CancelButton, "CancelButton");
			this.CancelButton.Name = "CancelButton";
			this.CancelButton.Tag = "Ы";
			this.CancelButton.UseVisualStyleBackColor = true;
			this.CancelButton.Click += new System.EventHandler(this.CancelButton_Click);
			// 
			// ButtonPanel
			// 
			this.ButtonPanel.Controls.Add(this.EnterButton);
			this.ButtonPanel.Controls.Add(this.CancelButton);
			resources.ApplyResources(this.ButtonPanel, "ButtonPanel");
			this.ButtonPanel.Name = "ButtonPanel";
			// 
			// SelTabControl
			// 
			this.SelTabControl.Controls.Add(this.DVTabPage);
			this.SelTabControl.Controls.Add(this.AttributesTabPage);
			this.SelTabControl.Controls.Add(this.AddValueTabPage);
			resources.ApplyResources(this.SelTabControl, "SelTabControl");
			this.SelTabControl.Name = "SelTabControl";
			this.SelTabControl.SelectedIndex = 0;
			// 
			// DVTabPage
			// 
			this.DVTabPage.Controls.Add(this.Tab1SelectControl);
			resources.ApplyResources(this.DVTabPage, "DVTabPage");
			this.DVTabPage.Name = "DVTabPage";
			this.DVTabPage.UseVisualStyleBackColor = true;
			// 
			// Tab1SelectControl
			// 
			resources.ApplyResources(this.Tab1SelectControl, "Tab1SelectControl");
			this.Tab1SelectControl.Name = "Tab1SelectControl";
			// 
			// AttributesTabPage
			// 
			this.AttributesTabPage.Controls.Add(this.DimFrmPropertyGrid);
			this.AttributesTabPage.Controls.Add(this.FormatLabel);
			this.AttributesTabPage.Controls.Add(this.AttrTabPanel);
			this.AttributesTabPage.Controls.Add(this.DimFieldsDataGridView);
			this.AttributesTabPage.Controls.Add(this.DimFieldsLabel);
			resources.ApplyResources(this.AttributesTabPage, "AttributesTabPage");
			this.AttributesTabPage.Name = "AttributesTabPage";
			this.AttributesTabPage.UseVisualStyleBackColor = true;
			// 
			// DimFrmPropertyGrid
			// 
			resources.ApplyResources(this.DimFrmPropertyGrid, "DimFrmPropertyGrid");
			this.DimFrmPropertyGrid.Name = "DimFrmPropertyGrid";
			// 
			// FormatLabel
			// 
			resources.ApplyResources(this.FormatLabel, "FormatLabel");
			this.FormatLabel.Name = "FormatLabel";
			// 
			// AttrTabPanel
			// 
			resources.ApplyResources(this.AttrTabPanel, "AttrTabPanel");
			this.AttrTabPanel.Name = "AttrTabPanel";
			// 
			// DimFieldsDataGridView
			// 
			this.DimFieldsDataGridView.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			this.DimFieldsDataGridView.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.FieldTypeColumn,
            this.AttribyteColumn,
            this.FixValsColumn,
            this.FixNameHdFields});
			resources.ApplyResources(this.DimFieldsDataGridView, "DimFieldsDataGridView");
			this.DimFieldsDataGridView.Name = "DimFieldsDataGridView";
			this.DimFieldsDataGridView.RowTemplate.Height = 24;
			this.DimFieldsDataGridView.CellValueChanged += new System.Windows.Forms.DataGridViewCellEventHandler(this.DimFieldsDataGridView_CellValueChanged);
			this.DimFieldsDataGridView.RowsRemoved += new System.Windows.Forms.DataGridViewRowsRemovedEventHandler(this.DimFieldsDataGridView_RowsRemoved);
			// 
			// FieldTypeColumn
			// 
			this.FieldTypeColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
			resources.ApplyResources(this.FieldTypeColumn, "FieldTypeColumn");
			this.FieldTypeColumn.Name = "FieldTypeColumn";
			// 
			// AttribyteColumn
			// 
			this.AttribyteColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
			resources.ApplyResources(this.AttribyteColumn, "AttribyteColumn");
			this.AttribyteColumn.Name = "AttribyteColumn";
			// 
			// FixValsColumn
			// 
			this.FixValsColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
			resources.ApplyResources(this.FixValsColumn, "FixValsColumn");
			this.FixValsColumn.Name = "FixValsColumn";
			// 
			// FixNameHdFields
			// 
			resources.ApplyResources(this.FixNameHdFields, "FixNameHdFields");
			this.FixNameHdFields.Name = "FixNameHdFields";
			// 
			// DimFieldsLabel
			// 
			resources.ApplyResources(this.DimFieldsLabel, "DimFieldsLabel");
			this.DimFieldsLabel.Name = "DimFieldsLabel";
			// 
			// AddValueTabPage
			// 
			this.AddValueTabPage.Controls.Add(this.AddDVAttrPanel);
			this.AddValueTabPage.Controls.Add(this.AddDVLeftPanel);
			this.AddValueTabPage.Controls.Add(this.AddDVTopPanel);
			resources.ApplyResources(this.AddValueTabPage, "AddValueTabPage");
			this.AddValueTabPage.Name = "AddValueTabPage";
			this.AddValueTabPage.UseVisualStyleBackColor = true;
			// 
			// AddDVAttrPanel
			// 
			this.AddDVAttrPanel.Controls.Add(this.AddDVAttrExprDV);
			this.AddDVAttrPanel.Controls.Add(this.AddDVAttrTopPanel);
			resources.ApplyResources(this.AddDVAttrPanel, "AddDVAttrPanel");
			this.AddDVAttrPanel.Name = "AddDVAttrPanel";
			// 
			// AddDVAttrExprDV
			// 
			resources.ApplyResources(this.AddDVAttrExprDV, "AddDVAttrExprDV");
			this.AddDVAttrExprDV.Name = "AddDVAttrExprDV";
			// 
			// AddDVAttrTopPanel
			// 
			this.AddDVAttrTopPanel.Controls.Add(this.AttrParametersLabel);
			this.AddDVAttrTopPanel.Controls.Add(this.IsAttrDefValeuCheckBox);
			this.AddDVAttrTopPanel.Controls.Add(this.AttributesListBox);
			this.AddDVAttrTopPanel.Controls.Add(this.IsAttrVisibleCheckBox);
			resources.ApplyResources(this.AddDVAttrTopPanel, "AddDVAttrTopPanel");
			this.AddDVAttrTopPanel.Name = "AddDVAttrTopPanel";
			// 
			// AttrParametersLabel
			// 
			resources.ApplyResources(this.AttrParametersLabel, "AttrParametersLabel");
			this.AttrParametersLabel.Name = "AttrParametersLabel";
			// 
			// IsAttrDefValeuCheckBox
			// 
			resources.ApplyResources(this.IsAttrDefValeuCheckBox, "IsAttrDefValeuCheckBox");
			this.IsAttrDefValeuCheckBox.Name = "IsAttrDefValeuCheckBox";
			this.IsAttrDefValeuCheckBox.UseVisualStyleBackColor = true;
			this.IsAttrDefValeuCheckBox.CheckedChanged += new System.EventHandler(this.IsAttrDefValeuCheckBox_CheckedChanged);
			// 
			// AttributesListBox
			// 
			this.AttributesListBox.FormattingEnabled = true;
			resources.ApplyResources(this.AttributesListBox, "AttributesListBox");
			this.AttributesListBox.Name = "AttributesListBox";
			this.AttributesListBox.SelectedIndexChanged += new System.EventHandler(this.AttributesListBox_SelectedIndexChanged);
			// 
			// IsAttrVisibleCheckBox
			// 
			resources.ApplyResources(this.IsAttrVisibleCheckBox, "IsAttrVisibleCheckBox");
			this.IsAttrVisibleCheckBox.Name = "IsAttrVisibleCheckBox";
			this.IsAttrVisibleCheckBox.UseVisualStyleBackColor = true;
			this.IsAttrVisibleCheckBox.CheckedChanged += new System.EventHandler(this.IsAttrVisibleCheckBox_CheckedChanged);
			// 
			// AddDVLeftPanel
			// 
			this.AddDVLeftPanel.Controls.Add(this.DefValueDataComboBox);
			this.AddDVLeftPanel.Controls.Add(this.IsAutoDVCodeCheckBox);
			this.AddDVLeftPanel.Controls.Add(this.DVCodeLabel);
			this.AddDVLeftPanel.Controls.Add(this.AddDVParentComboBox);
			this.AddDVLeftPanel.Controls.Add(this.DefValueDataRadioButton);
			this.AddDVLeftPanel.Controls.Add(this.HierParentRadioButton);
			this.AddDVLeftPanel.Controls.Add(this.isHierDefValueCheckBox);
			this.AddDVLeftPanel.Controls.Add(this.label1);
			this.AddDVLeftPanel.Controls.Add(this.IsHierVisibleCheckBox);
			this.AddDVLeftPanel.Controls.Add(this.HierarchyListBox);
			resources.ApplyResources(this.AddDVLeftPanel, "AddDVLeftPanel");
			this.AddDVLeftPanel.Name = "AddDVLeftPanel";
			// 
			// DefValueDataComboBox
			// 
			this.DefValueDataComboBox.FormattingEnabled = true;
			resources.ApplyResources(this.DefValueDataComboBox, "DefValueDataComboBox");
			this.DefValueDataComboBox.Name = "DefValueDataComboBox";
			this.DefValueDataComboBox.SelectedIndexChanged += new System.EventHandler(this.DefValueDataComboBox_SelectedIndexChanged);
			// 
			// IsAutoDVCodeCheckBox
			// 
			resources.ApplyResources(this.IsAutoDVCodeCheckBox, "IsAutoDVCodeCheckBox");
			this.IsAutoDVCodeCheckBox.Name = "IsAutoDVCodeCheckBox";
			this.IsAutoDVCodeCheckBox.UseVisualStyleBackColor = true;
			this.IsAutoDVCodeCheckBox.CheckedChanged += new System.EventHandler(this.IsAutoDVCodeCheckBox_CheckedChanged);
			// 
			// DVCodeLabel
			// 
			resources.ApplyResources(this.DVCodeLabel, "DVCodeLabel");
			this.DVCodeLabel.Name = "DVCodeLabel";
			// 
			// AddDVParentComboBox
			// 
			resources.ApplyResources(this.AddDVParentComboBox, "AddDVParentComboBox");
			this.AddDVParentComboBox.FormattingEnabled = true;
			this.AddDVParentComboBox.Name = "AddDVParentComboBox";
			this.AddDVParentComboBox.SelectedIndexChanged += new System.EventHandler(this.AddDVParentComboBox_SelectedIndexChanged);
			// 
			// DefValueDataRadioButton
			// 
			resources.ApplyResources(this.DefValueDataRadioButton, "DefValueDataRadioButton");
			this.DefValueDataRadioButton.Name = "DefValueDataRadioButton";
			this.DefValueDataRadioButton.TabStop = true;
			this.DefValueDataRadioButton.UseVisualStyleBackColor = true;
			this.DefValueDataRadioButton.CheckedChanged += new System.EventHandler(this.DefValueDataRadioButton_CheckedChanged);
			// 
			// HierParentRadioButton
			// 
			resources.ApplyResources(this.HierParentRadioButton, "HierParentRadioButton");
			this.HierParentRadioButton.Name = "HierParentRadioButton";
			this.HierParentRadioButton.TabStop = true;
			this.HierParentRadioButton.UseVisualStyleBackColor = true;
			this.HierParentRadioButton.CheckedChanged += new System.EventHandler(this.HierParentRadioButton_CheckedChanged);
			// 
			// isHierDefValueCheckBox
			// 
			resources.ApplyResources(this.isHierDefValueCheckBox, "isHierDefValueCheckBox");
			this.isHierDefValueCheckBox.Name = "isHierDefValueCheckBox";
			this.isHierDefValueCheckBox.UseVisualStyleBackColor = true;
			this.isHierDefValueCheckBox.CheckedChanged += new System.EventHandler(this.isHierDefValueCheckBox_CheckedChanged);
			// 
			// label1
			// 
			resources.ApplyResources(this.label1, "label1");
			this.label1.Name = "label1";
			// 
			// IsHierVisibleCheckBox
			// 
			resources.ApplyResources(this.IsHierVisibleCheckBox, "IsHierVisibleCheckBox");
			this.IsHierVisibleCheckBox.Name = "IsHierVisibleCheckBox";
			this.IsHierVisibleCheckBox.UseVisualStyleBackColor = true;
			this.IsHierVisibleCheckBox.CheckedChanged += new System.EventHandler(this.IsHierVisibleCheckBox_CheckedChanged);
			// 
			// HierarchyListBox
			// 
			this.HierarchyListBox.FormattingEnabled = true;
			resources.ApplyResources(this.HierarchyListBox, "HierarchyListBox");
			this.HierarchyListBox.Name = "HierarchyListBox";
			this.HierarchyListBox.SelectedIndexChanged += new System.EventHandler(this.HierarchyListBox_SelectedIndexChanged);
			// 
			// AddDVTopPanel
			// 
			this.AddDVTopPanel.Controls.Add(this.IdAddDicValueCheckBox);
			resources.ApplyResources(this.AddDVTopPanel, "AddDVTopPanel");
			this.AddDVTopPanel.Name = "AddDVTopPanel";
			// 
			// IdAddDicValueCheckBox
			// 
			resources.ApplyResources(this.IdAddDicValueCheckBox, "IdAddDicValueCheckBox");
			this.IdAddDicValueCheckBox.Name = "IdAddDicValueCheckBox";
			this.IdAddDicValueCheckBox.UseVisualStyleBackColor = true;
			this.IdAddDicValueCheckBox.CheckedChanged += new System.EventHandler(this.IdAddDicValueCheckBox_CheckedChanged);
			// 
			// Selector
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.SelTabControl);
			this.Controls.Add(this.ButtonPanel);
			this.Name = "Selector";
			this.ButtonPanel.ResumeLayout(false);
			this.SelTabControl.ResumeLayout(false);
			this.DVTabPage.ResumeLayout(false);
			this.DVTabPage.PerformLayout();
			this.AttributesTabPage.ResumeLayout(false);
			this.AttributesTabPage.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.DimFieldsDataGridView)).EndInit();
			this.AddValueTabPage.ResumeLayout(false);
			this.AddDVAttrPanel.ResumeLayout(false);
			this.AddDVAttrTopPanel.ResumeLayout(false);
			this.AddDVAttrTopPanel.PerformLayout();
			this.AddDVLeftPanel.ResumeLayout(false);
			this.AddDVLeftPanel.PerformLayout();
			this.AddDVTopPanel.ResumeLayout(false);
			this.AddDVTopPanel.PerformLayout();
			this.ResumeLayout(false);

        }
    }
}
