namespace ElveBex.SelectorElem
{
    partial class SelectControl
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SelectControl));
            this.RightPanel = new System.Windows.Forms.Panel();
            this.ResultGroupBox = new System.Windows.Forms.GroupBox();
            this.ResultDmTreeView = new ElveBex.DraroTro.DmTreeView();
            this.ResultButtomPanel = new System.Windows.Forms.Panel();
            this.ResultQuantValLabel = new System.Windows.Forms.Label();
            this.ResultQuantLabel = new System.Windows.Forms.Label();
            this.SvdSelPaddingPanel = new System.Windows.Forms.Panel();
            this.SortComboBox = new System.Windows.Forms.ComboBox();
            this.SortLabel = new System.Windows.Forms.Label();
            this.HierComboBox = new System.Windows.Forms.ComboBox();
            this.HierLabel = new System.Windows.Forms.Label();
            this.SavedSelectionGroupBox = new System.Windows.Forms.GroupBox();
            this.BDButton = new System.Windows.Forms.Button();
            this.RemoveSavedSelButton = new System.Windows.Forms.Button();
            this.RenameSavedSelButton = new System.Windows.Forms.Button();
            this.ReplaceSavedSelButton__ = new System.Windows.Forms.Button();
            this.SavedSelectionListBox = new System.Windows.Forms.ListBox();
            this.MidPanel = new System.Windows.Forms.Panel();
            this.CopyButton = new System.Windows.Forms.Button();
            this.PastButton = new System.Windows.Forms.Button();
            this.ResultRefreshButton = new System.Windows.Forms.Button();
            this.ApplyButton = new System.Windows.Forms.Button();
            this.AddSavedSelButton = new System.Windows.Forms.Button();
            this.RulesGroupBox = new System.Windows.Forms.GroupBox();
            this.RControlPanel = new System.Windows.Forms.Panel();
            this.RButtonPanel = new System.Windows.Forms.Panel();
            this.RTypeComboBox = new System.Windows.Forms.ComboBox();
            this.RTypeLabel = new System.Windows.Forms.Label();
            this.RActionComboBox = new System.Windows.Forms.ComboBox();
            this.RActionLabel = new System.Windows.Forms.Label();
            this.UpRuleButton = new System.Windows.Forms.Button();
            this.DownRuleButton = new System.Windows.Forms.Button();
            this.RemoveRuleButton = new System.Windows.Forms.Button();
            this.AddRuleButton = new System.Windows.Forms.Button();
            this.RulesListBox = new System.Windows.Forms.ListBox();
            this.SvSelIdntTextBox = new System.Windows.Forms.TextBox();
            this.RightPanel.SuspendLayout();
            this.ResultGroupBox.SuspendLayout();
            this.ResultButtomPanel.SuspendLayout();
            this.SvdSelPaddingPanel.SuspendLayout();
            this.SavedSelectionGroupBox.SuspendLayout();
            this.MidPanel.SuspendLayout();
            this.RulesGroupBox.SuspendLayout();
            this.RButtonPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // RightPanel
            // 
            this.RightPanel.Controls.Add(this.SvSelIdntTextBox);
            this.RightPanel.Controls.Add(this.ResultGroupBox);
            this.RightPanel.Controls.Add(this.SvdSelPaddingPanel);
            this.RightPanel.Controls.Add(this.SavedSelectionGroupBox);
            resources.ApplyResources(this.RightPanel, "RightPanel");
            this.RightPanel.Name = "RightPanel";
            // 
            // ResultGroupBox
            // 
            this.ResultGroupBox.Controls.Add(this.ResultDmTreeView);
            this.ResultGroupBox.Controls.Add(this.ResultButtomPanel);
            resources.ApplyResources(this.ResultGroupBox, "ResultGroupBox");
            this.ResultGroupBox.Name = "ResultGroupBox";
            this.ResultGroupBox.TabStop = false;
            // 
            // ResultDmTreeView
            // 
            resources.ApplyResources(this.ResultDmTreeView, "ResultDmTreeView");
            this.ResultDmTreeView.Name = "ResultDmTreeView";
            // 
            // ResultButtomPanel
            // 
            this.ResultButtomPanel.Controls.Add(this.ResultQuantValLabel);
            this.ResultButtomPanel.Controls.Add(this.ResultQuantLabel);
            resources.ApplyResources(this.ResultButtomPanel, "ResultButtomPanel");
            this.ResultButtomPanel.Name = "ResultButtomPanel";
            // 
            // ResultQuantValLabel
            // 
            resources.ApplyResources(this.ResultQuantValLabel, "ResultQuantValLabel");
            this.ResultQuantValLabel.Name = "ResultQuantValLabel";
            // 
            // ResultQuantLabel
            // 
            resources.ApplyResources(this.ResultQuantLabel, "ResultQuantLabel");
            this.ResultQuantLabel.Name = "ResultQuantLabel";
            // 
            // SvdSelPaddingPanel
            // 
            this.SvdSelPaddingPanel.Controls.Add(this.SortComboBox);
            this.SvdSelPaddingPanel.Controls.Add(this.SortLabel);
            this.SvdSelPaddingPanel.Controls.Add(this.HierComboBox);
            this.SvdSelPaddingPanel.Controls.Add(this.HierLabel);
            resources.ApplyResources(this.SvdSelPaddingPanel, "SvdSelPaddingPanel");
            this.SvdSelPaddingPanel.Name = "SvdSelPaddingPanel";
            // 
            // SortComboBox
            // 
            resources.ApplyResources(this.SortComboBox, "SortComboBox");
            this.SortComboBox.FormattingEnabled = true;
            this.SortComboBox.Name = "SortComboBox";
            // 
            // SortLabel
            // 
            resources.ApplyResources(this.SortLabel, "SortLabel");
            this.SortLabel.Name = "SortLabel";
            // 
            // HierComboBox
            // 
            this.HierComboBox.FormattingEnabled = true;
            resources.ApplyResources(this.HierComboBox, "HierComboBox");
            this.HierComboBox.Name = "HierComboBox";
            this.HierComboBox.SelectedIndexChanged += new System.EventHandler(this.HierComboBox_SelectedIndexChanged);
            this.HierComboBox.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.HierComboBox_OnKeyPress);
            // 
            // HierLabel
            // 
            resources.ApplyResources(this.HierLabel, "HierLabel");
            this.HierLabel.Name = "HierLabel";
            // 
            // SavedSelectionGroupBox
            // 
            this.SavedSelectionGroupBox.Controls.Add(this.BDButton);
            this.SavedSelectionGroupBox.Controls.Add(this.RemoveSavedSelButton);
            this.SavedSelectionGroupBox.Controls.Add(this.RenameSavedSelButton);
            this.SavedSelectionGroupBox.Controls.Add(this.ReplaceSavedSelButton__);
            this.SavedSelectionGroupBox.Controls.Add(this.SavedSelectionListBox);
            resources.ApplyResources(this.SavedSelectionGroupBox, "SavedSelectionGroupBox");
            this.SavedSelectionGroupBox.Name = "SavedSelectionGroupBox";
            this.SavedSelectionGroupBox.TabStop = false;
            // 
            // BDButton
            // 
            resources.ApplyResources(this.BDButton, "BDButton");
            this.BDButton.Image = global::ElveBex.Properties.Resources.save;
            this.BDButton.Name = "BDButton";
            this.BDButton.UseVisualStyleBackColor = true;
            this.BDButton.Click += new System.EventHandler(this.BDButton_Click);
            // 
            // RemoveSavedSelButton
            // 
            resources.ApplyResources(this.RemoveSavedSelButton, "RemoveSavedSelButton");
            this.RemoveSavedSelButton.Name = "RemoveSavedSelButton";
            this.RemoveSavedSelButton.UseVisualStyleBackColor = true;
            this.RemoveSavedSelButton.Click += new System.EventHandler(this.RemoveSavedSelButton_Click);
            // 
            // RenameSavedSelButton
            // 
            resources.ApplyResources(this.RenameSavedSelButton, "RenameSavedSelButton");
            this.RenameSavedSelButton.Name = "RenameSavedSelButton";
            this.RenameSavedSelButton.UseVisualStyleBackColor = true;
            this.RenameSavedSelButton.Click += new System.EventHandler(this.RenameSavedSelButton_Click);
            // 
            // ReplaceSavedSelButton__
            // 
            resources.ApplyResources(this.ReplaceSavedSelButton__, "ReplaceSavedSelButton__");
            this.ReplaceSavedSelButton__.Name = "ReplaceSavedSelButton__";
            this.ReplaceSavedSelButton__.UseVisualStyleBackColor = true;
            this.ReplaceSavedSelButton__.Click += new System.EventHandler(this.ReplaceSavedSelButton_Click);
            // 
            // SavedSelectionListBox
            // 
            resources.ApplyResources(this.SavedSelectionListBox, "SavedSelectionListBox");
            this.SavedSelectionListBox.FormattingEnabled = true;
            this.SavedSelectionListBox.Name = "SavedSelectionListBox";
            this.SavedSelectionListBox.SelectedIndexChanged += new System.EventHandler(this.SavedSelectionListBox_SelectedIndexChanged);
            // 
            // MidPanel
            // 
            this.MidPanel.Controls.Add(this.CopyButton);
            this.MidPanel.Controls.Add(this.PastButton);
            this.MidPanel.Controls.Add(this.ResultRefreshButton);
            this.MidPanel.Controls.Add(this.ApplyButton);
            this.MidPanel.Controls.Add(this.AddSavedSelButton);
            resources.ApplyResources(this.MidPanel, "MidPanel");
            this.MidPanel.Name = "MidPanel";
            // 
            // CopyButton
            // 
            resources.ApplyResources(this.CopyButton, "CopyButton");
            this.CopyButton.Image = global::ElveBex.Properties.Resources.CopyButtom;
            this.CopyButton.Name = "CopyButton";
            this.CopyButton.UseVisualStyleBackColor = true;
            this.CopyButton.Click += new System.EventHandler(this.CopyButton_Click);
            // 
            // PastButton
            // 
            resources.ApplyResources(this.PastButton, "PastButton");
            this.PastButton.Image = global::ElveBex.Properties.Resources.PastButtom;
            this.PastButton.Name = "PastButton";
            this.PastButton.UseVisualStyleBackColor = true;
            this.PastButton.Click += new System.EventHandler(this.PastButton_Click);
            // 
            // ResultRefreshButton
            // 
            resources.ApplyResources(this.ResultRefreshButton, "ResultRefreshButton");
            this.ResultRefreshButton.Name = "ResultRefreshButton";
            this.ResultRefreshButton.UseVisualStyleBackColor = true;
            this.ResultRefreshButton.Click += new System.EventHandler(this.ResultRefreshButton_Click);
            // 
            // ApplyButton
            // 
            resources.ApplyResources(this.ApplyButton, "ApplyButton");
            this.ApplyButton.Name = "ApplyButton";
            this.ApplyButton.UseVisualStyleBackColor = true;
            this.ApplyButton.Click += new System.EventHandler(this.ApplyButton_Click);
            // 
            // AddSavedSelButton
            // 
            resources.ApplyResources(this.AddSavedSelButton, "AddSavedSelButton");
            this.AddSavedSelButton.Name = "AddSavedSelButton";
            this.AddSavedSelButton.UseVisualStyleBackColor = true;
            this.AddSavedSelButton.Click += new System.EventHandler(this.AddSavedSelButton_Click);
            // 
            // RulesGroupBox
            // 
            this.RulesGroupBox.Controls.Add(this.RControlPanel);
            this.RulesGroupBox.Controls.Add(this.RButtonPanel);
            this.RulesGroupBox.Controls.Add(this.RulesListBox);
            resources.ApplyResources(this.RulesGroupBox, "RulesGroupBox");
            this.RulesGroupBox.Name = "RulesGroupBox";
            this.RulesGroupBox.TabStop = false;
            // 
            // RControlPanel
            // 
            resources.ApplyResources(this.RControlPanel, "RControlPanel");
            this.RControlPanel.Name = "RControlPanel";
            // 
            // RButtonPanel
            // 
            this.RButtonPanel.Controls.Add(this.RTypeComboBox);
            this.RButtonPanel.Controls.Add(this.RTypeLabel);
            this.RButtonPanel.Controls.Add(this.RActionComboBox);
            this.RButtonPanel.Controls.Add(this.RActionLabel);
            this.RButtonPanel.Controls.Add(this.UpRuleButton);
            this.RButtonPanel.Controls.Add(this.DownRuleButton);
            this.RButtonPanel.Controls.Add(this.RemoveRuleButton);
            this.RButtonPanel.Controls.Add(this.AddRuleButton);
            resources.ApplyResources(this.RButtonPanel, "RButtonPanel");
            this.RButtonPanel.Name = "RButtonPanel";
            // 
            // RTypeComboBox
            // 
            this.RTypeComboBox.FormattingEnabled = true;
            resources.ApplyResources(this.RTypeComboBox, "RTypeComboBox");
            this.RTypeComboBox.Name = "RTypeComboBox";
            this.RTypeComboBox.SelectedIndexChanged += new System.EventHandler(this.RTypeComboBox_SelectedIndexChanged);
            // 
            // RTypeLabel
            // 
            resources.ApplyResources(this.RTypeLabel, "RTypeLabel");
            this.RTypeLabel.Name = "RTypeLabel";
            // 
            // RActionComboBox
            // 
            this.RActionComboBox.FormattingEnabled = true;
            resources.ApplyResources(this.RActionComboBox, "RActionComboBox");
            this.RActionComboBox.Name = "RActionComboBox";
            this.RActionComboBox.SelectedIndexChanged += new System.EventHandler(this.RActionComboBox_SelectedIndexChanged);
            // 
            // RActionLabel
            // 
            resources.ApplyResources(this.RActionLabel, "RActionLabel");
            this.RActionLabel.Name = "RActionLabel";
            // 
            // UpRuleButton
            // 
            this.UpRuleButton.Image = global::ElveBex.Properties.Resources.Up2;
            resources.ApplyResources(this.UpRuleButton, "UpRuleButton");
            this.UpRuleButton.Name = "UpRuleButton";
            this.UpRuleButton.UseVisualStyleBackColor = true;
            this.UpRuleButton.Click += new System.EventHandler(this.UpRuleButton_Click);
            // 
            // DownRuleButton
            // 
            this.DownRuleButton.Image = global::ElveBex.Properties.Resources.Down;
            resources.ApplyResources(this.DownRuleButton, "DownRuleButton");
            this.DownRuleButton.Name = "DownRuleButton";
            this.DownRuleButton.UseVisualStyleBackColor = true;
            this.DownRuleButton.Click += new System.EventHandler(this.DownRuleButton_Click);
            // 
            // RemoveRuleButton
            // 
            resources.ApplyResources(this.RemoveRuleButton, "RemoveRuleButton");
            this.RemoveRuleButton.Name = "RemoveRuleButton";
            this.RemoveRuleButton.UseVisualStyleBackColor = true;
            this.RemoveRuleButton.Click += new System.EventHandler(this.RemoveRuleButton_Click);
            // 
            // AddRuleButton
            // 
            resources.ApplyResources(this.AddRuleButton, "AddRuleButton");
            this.AddRuleButton.Name = "AddRuleButton";
            this.AddRuleButton.UseVisualStyleBackColor = true;
            this.AddRuleButton.Click += new System.EventHandler(this.AddRuleButton_Click);
            // 
            // RulesListBox
            // 
            resources.ApplyResources(this.RulesListBox, "RulesListBox");
            this.RulesListBox.FormattingEnabled = true;
            this.RulesListBox.Name = "RulesListBox";
            this.RulesListBox.SelectedIndexChanged += new System.EventHandler(this.RulesListBox_SelectedIndexChanged);
            // 
            // SvSelIdntTextBox
            // 
            resources.ApplyResources(this.SvSelIdntTextBox, "SvSelIdntTextBox");
            this.SvSelIdntTextBox.Name = "SvSelIdntTextBox";
            this.SvSelIdntTextBox.ReadOnly = true;
            // 
            // SelectControl
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.RulesGroupBox);
            this.Controls.Add(this.MidPanel);
            this.Controls.Add(this.RightPanel);
            this.Name = "SelectControl";
            this.RightPanel.ResumeLayout(false);
            this.RightPanel.PerformLayout();
            this.ResultGroupBox.ResumeLayout(false);
            this.ResultButtomPanel.ResumeLayout(false);
            this.ResultButtomPanel.PerformLayout();
            this.SvdSelPaddingPanel.ResumeLayout(false);
            this.SvdSelPaddingPanel.PerformLayout();
            this.SavedSelectionGroupBox.ResumeLayout(false);
            this.MidPanel.ResumeLayout(false);
            this.RulesGroupBox.ResumeLayout(false);
            this.RButtonPanel.ResumeLayout(false);
            this.RButtonPanel.PerformLayout();
            this.ResumeLayout(false);

        }

        private System.Windows.Forms.Panel RightPanel;
        private System.Windows.Forms.Panel MidPanel;
        private System.Windows.Forms.Button AddSavedSelButton;
        private System.Windows.Forms.GroupBox RulesGroupBox;
        private System.Windows.Forms.Panel RControlPanel;
        private System.Windows.Forms.Panel RButtonPanel;
        private System.Windows.Forms.ComboBox RTypeComboBox;
        private System.Windows.Forms.Label RTypeLabel;
        private System.Windows.Forms.ComboBox RActionComboBox;
        private System.Windows.Forms.Label RActionLabel;
        private System.Windows.Forms.Button UpRuleButton;
        private System.Windows.Forms.Button DownRuleButton;
        private System.Windows.Forms.Button RemoveRuleButton;
        private System.Windows.Forms.Button AddRuleButton;
        private System.Windows.Forms.ListBox RulesListBox;
        private System.Windows.Forms.GroupBox ResultGroupBox;
        private System.Windows.Forms.Panel SvdSelPaddingPanel;
        private System.Windows.Forms.GroupBox SavedSelectionGroupBox;
        private System.Windows.Forms.ListBox SavedSelectionListBox;
        private System.Windows.Forms.Button ApplyButton;
        private System.Windows.Forms.Button ReplaceSavedSelButton__;
        private System.Windows.Forms.Button RenameSavedSelButton;
        private System.Windows.Forms.Button RemoveSavedSelButton;
        private System.Windows.Forms.Label HierLabel;
        private System.Windows.Forms.ComboBox HierComboBox;
        private System.Windows.Forms.ComboBox SortComboBox;
        private System.Windows.Forms.Label SortLabel;
        private System.Windows.Forms.Button ResultRefreshButton;
        private System.Windows.Forms.Button BDButton;
        private System.Windows.Forms.Panel ResultButtomPanel;
        private ElveBex.DraroTro.DmTreeView ResultDmTreeView;
        private System.Windows.Forms.Label ResultQuantValLabel;
        private System.Windows.Forms.Label ResultQuantLabel;
        private System.Windows.Forms.Button CopyButton;
        private System.Windows.Forms.Button PastButton;
        private System.Windows.Forms.TextBox SvSelIdntTextBox;
    }
}
