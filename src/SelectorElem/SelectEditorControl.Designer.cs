namespace ElveBex.SelectorElem
{
  partial class SelectEditorControl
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
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SelectEditorControl));
      this.CopyButton = new System.Windows.Forms.Button();
      this.PastButton = new System.Windows.Forms.Button();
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
      this.RulesGroupBox.SuspendLayout();
      this.RButtonPanel.SuspendLayout();
      this.SuspendLayout();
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
      this.RButtonPanel.Controls.Add(this.PastButton);
      this.RButtonPanel.Controls.Add(this.CopyButton);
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
      resources.ApplyResources(this.RTypeComboBox, "RTypeComboBox");
      this.RTypeComboBox.FormattingEnabled = true;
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
      resources.ApplyResources(this.RActionComboBox, "RActionComboBox");
      this.RActionComboBox.FormattingEnabled = true;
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
      // SelectEditorControl
      // 
      resources.ApplyResources(this, "$this");
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.Controls.Add(this.RulesGroupBox);
      this.Name = "SelectEditorControl";
      this.RulesGroupBox.ResumeLayout(false);
      this.RButtonPanel.ResumeLayout(false);
      this.RButtonPanel.PerformLayout();
      this.ResumeLayout(false);
    }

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
    private System.Windows.Forms.Button CopyButton;
    private System.Windows.Forms.Button PastButton;
  }
}
