namespace ElveBex.SelectorElem
{
    partial class ExprDV
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ElveBex.SelectorElem.ExprDV));
            this.ButtomPanel = new System.Windows.Forms.Panel();
            this.DicsComboBox = new System.Windows.Forms.ComboBox();
            this.QDRButton = new System.Windows.Forms.Button();
            this.FixValueTypeComboBox = new System.Windows.Forms.ComboBox();
            this.DeleteButton = new System.Windows.Forms.Button();
            this.RefreshButton = new System.Windows.Forms.Button();
            this.NewButton = new System.Windows.Forms.Button();
            this.DataComboBox = new System.Windows.Forms.ComboBox();
            this.DicValueComboBox2 = new System.Windows.Forms.ComboBox();
            this.DicValueComboBox1 = new System.Windows.Forms.ComboBox();
            this.FixValueTextBox = new System.Windows.Forms.TextBox();
            this.OperationComboBox = new System.Windows.Forms.ComboBox();
            this.DataRadioButton = new System.Windows.Forms.RadioButton();
            this.DicValueRadioButton = new System.Windows.Forms.RadioButton();
            this.FixValueRadioButton = new System.Windows.Forms.RadioButton();
            this.OperationRadioButton = new System.Windows.Forms.RadioButton();
            this.ExprGroupBox = new System.Windows.Forms.GroupBox();
            this.ExprTreeView = new System.Windows.Forms.TreeView();
            this.ButtomPanel.SuspendLayout();
            this.ExprGroupBox.SuspendLayout();
            this.SuspendLayout();
            // 
            // ButtomPanel
            // 
            this.ButtomPanel.Controls.Add(this.DicsComboBox);
            this.ButtomPanel.Controls.Add(this.QDRButton);
            this.ButtomPanel.Controls.Add(this.FixValueTypeComboBox);
            this.ButtomPanel.Controls.Add(this.DeleteButton);
            this.ButtomPanel.Controls.Add(this.RefreshButton);
            this.ButtomPanel.Controls.Add(this.NewButton);
            this.ButtomPanel.Controls.Add(this.DataComboBox);
            this.ButtomPanel.Controls.Add(this.DicValueComboBox2);
            this.ButtomPanel.Controls.Add(this.DicValueComboBox1);
            this.ButtomPanel.Controls.Add(this.FixValueTextBox);
            this.ButtomPanel.Controls.Add(this.OperationComboBox);
            this.ButtomPanel.Controls.Add(this.DataRadioButton);
            this.ButtomPanel.Controls.Add(this.DicValueRadioButton);
            this.ButtomPanel.Controls.Add(this.FixValueRadioButton);
            this.ButtomPanel.Controls.Add(this.OperationRadioButton);
            resources.ApplyResources(this.ButtomPanel, "ButtomPanel");
            this.ButtomPanel.Name = "ButtomPanel";
            // 
            // DicsComboBox
            // 
            this.DicsComboBox.FormattingEnabled = true;
            resources.ApplyResources(this.DicsComboBox, "DicsComboBox");
            this.DicsComboBox.Name = "DicsComboBox";
            this.DicsComboBox.SelectedIndexChanged += new System.EventHandler(this.DicsComboBox_SelectedIndexChanged);
            // 
            // QDRButton
            // 
            resources.ApplyResources(this.QDRButton, "QDRButton");
            this.QDRButton.Image = global::ElveBex.Properties.Resources.measure;
            this.QDRButton.Name = "QDRButton";
            this.QDRButton.UseVisualStyleBackColor = true;
            this.QDRButton.Click += new System.EventHandler(this.QDRButton_Click);
            // 
            // FixValueTypeComboBox
            // 
            this.FixValueTypeComboBox.FormattingEnabled = true;
            resources.ApplyResources(this.FixValueTypeComboBox, "FixValueTypeComboBox");
            this.FixValueTypeComboBox.Name = "FixValueTypeComboBox";
            this.FixValueTypeComboBox.SelectedIndexChanged += new System.EventHandler(this.FixValueTypeComboBox_SelectedIndexChanged);
            // 
            // DeleteButton
            // 
            resources.ApplyResources(this.DeleteButton, "DeleteButton");
            this.DeleteButton.Name = "DeleteButton";
            this.DeleteButton.UseVisualStyleBackColor = true;
            this.DeleteButton.Click += new System.EventHandler(this.DeleteButton_Click);
            // 
            // RefreshButton
            // 
            resources.ApplyResources(this.RefreshButton, "RefreshButton");
            this.RefreshButton.Name = "RefreshButton";
            this.RefreshButton.UseVisualStyleBackColor = true;
            this.RefreshButton.Click += new System.EventHandler(this.RefreshButton_Click);
            // 
            // NewButton
            // 
            resources.ApplyResources(this.NewButton, "NewButton");
            this.NewButton.Name = "NewButton";
            this.NewButton.UseVisualStyleBackColor = true;
            this.NewButton.Click += new System.EventHandler(this.NewButton_Click);
            // 
            // DataComboBox
            // 
            this.DataComboBox.FormattingEnabled = true;
            resources.ApplyResources(this.DataComboBox, "DataComboBox");
            this.DataComboBox.Name = "DataComboBox";
            this.DataComboBox.SelectedIndexChanged += new System.EventHandler(this.DataComboBox_SelectedIndexChanged);
            // 
            // DicValueComboBox2
            // 
            this.DicValueComboBox2.FormattingEnabled = true;
            resources.ApplyResources(this.DicValueComboBox2, "DicValueComboBox2");
            this.DicValueComboBox2.Name = "DicValueComboBox2";
            this.DicValueComboBox2.SelectedIndexChanged += new System.EventHandler(this.DicValueComboBox2_SelectedIndexChanged);
            // 
            // DicValueComboBox1
            // 
            this.DicValueComboBox1.FormattingEnabled = true;
            resources.ApplyResources(this.DicValueComboBox1, "DicValueComboBox1");
            this.DicValueComboBox1.Name = "DicValueComboBox1";
            this.DicValueComboBox1.SelectedIndexChanged += new System.EventHandler(this.DicValueComboBox1_SelectedIndexChanged);
            // 
            // FixValueTextBox
            // 
            resources.ApplyResources(this.FixValueTextBox, "FixValueTextBox");
            this.FixValueTextBox.Name = "FixValueTextBox";
            this.FixValueTextBox.TextChanged += new System.EventHandler(this.FixValueTextBox_TextChanged);
            // 
            // OperationComboBox
            // 
            this.OperationComboBox.FormattingEnabled = true;
            resources.ApplyResources(this.OperationComboBox, "OperationComboBox");
            this.OperationComboBox.Name = "OperationComboBox";
            this.OperationComboBox.SelectedIndexChanged += new System.EventHandler(this.OperationComboBox_SelectedIndexChanged);
            // 
            // DataRadioButton
            // 
            resources.ApplyResources(this.DataRadioButton, "DataRadioButton");
            this.DataRadioButton.Name = "DataRadioButton";
            this.DataRadioButton.UseVisualStyleBackColor = true;
            this.DataRadioButton.CheckedChanged += new System.EventHandler(this.DataRadioButton_CheckedChanged);
            // 
            // DicValueRadioButton
            // 
            resources.ApplyResources(this.DicValueRadioButton, "DicValueRadioButton");
            this.DicValueRadioButton.Name = "DicValueRadioButton";
            this.DicValueRadioButton.UseVisualStyleBackColor = true;
            this.DicValueRadioButton.CheckedChanged += new System.EventHandler(this.DicValueRadioButton_CheckedChanged);
            // 
            // FixValueRadioButton
            // 
            resources.ApplyResources(this.FixValueRadioButton, "FixValueRadioButton");
            this.FixValueRadioButton.Name = "FixValueRadioButton";
            this.FixValueRadioButton.UseVisualStyleBackColor = true;
            this.FixValueRadioButton.CheckedChanged += new System.EventHandler(this.FixValueRadioButton_CheckedChanged);
            // 
            // OperationRadioButton
            // 
            resources.ApplyResources(this.OperationRadioButton, "OperationRadioButton");
            this.OperationRadioButton.Checked = true;
            this.OperationRadioButton.Name = "OperationRadioButton";
            this.OperationRadioButton.TabStop = true;
            this.OperationRadioButton.UseVisualStyleBackColor = true;
            this.OperationRadioButton.CheckedChanged += new System.EventHandler(this.OperationRadioButton_CheckedChanged);
            // 
            // ExprGroupBox
            // 
            this.ExprGroupBox.Controls.Add(this.ExprTreeView);
            this.ExprGroupBox.Controls.Add(this.ButtomPanel);
            resources.ApplyResources(this.ExprGroupBox, "ExprGroupBox");
            this.ExprGroupBox.Name = "ExprGroupBox";
            this.ExprGroupBox.TabStop = false;
            // 
            // ExprTreeView
            // 
            this.ExprTreeView.AllowDrop = true;
            resources.ApplyResources(this.ExprTreeView, "ExprTreeView");
            this.ExprTreeView.FullRowSelect = true;
            this.ExprTreeView.HideSelection = false;
            this.ExprTreeView.Name = "ExprTreeView";
            this.ExprTreeView.ItemDrag += new System.Windows.Forms.ItemDragEventHandler(this.ExprTreeView_ItemDrag);
            this.ExprTreeView.BeforeSelect += new System.Windows.Forms.TreeViewCancelEventHandler(this.ExprTreeView_BeforeSelect);
            this.ExprTreeView.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.ExprTreeView_AfterSelect);
            this.ExprTreeView.DragDrop += new System.Windows.Forms.DragEventHandler(this.ExprTreeView_DragDrop);
            this.ExprTreeView.DragEnter += new System.Windows.Forms.DragEventHandler(this.ExprTreeView_DragEnter);
            // 
            // $this
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.ExprGroupBox);
            this.Name = "ExprDV";
            this.ButtomPanel.ResumeLayout(false);
            this.ButtomPanel.PerformLayout();
            this.ExprGroupBox.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.Panel ButtomPanel;
        private System.Windows.Forms.RadioButton DicValueRadioButton;
        private System.Windows.Forms.RadioButton FixValueRadioButton;
        private System.Windows.Forms.RadioButton OperationRadioButton;
        private System.Windows.Forms.RadioButton DataRadioButton;
        private System.Windows.Forms.ComboBox OperationComboBox;
        private System.Windows.Forms.TextBox FixValueTextBox;
        private System.Windows.Forms.Button RefreshButton;
        private System.Windows.Forms.Button NewButton;
        private System.Windows.Forms.ComboBox DataComboBox;
        private System.Windows.Forms.ComboBox DicValueComboBox2;
        private System.Windows.Forms.ComboBox DicValueComboBox1;
        private System.Windows.Forms.Button DeleteButton;
        private System.Windows.Forms.ComboBox FixValueTypeComboBox;
        private System.Windows.Forms.Button QDRButton;
        private System.Windows.Forms.ComboBox DicsComboBox;
        private System.Windows.Forms.GroupBox ExprGroupBox;
        private System.Windows.Forms.TreeView ExprTreeView;
    }
}
