namespace ElveBex.SelectorElem
{
    partial class AttrConditions
    {
        /// <summary> 
        /// Требуется переменная конструктора.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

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

        #region Код, автоматически созданный в конструкторе компонентов

        /// <summary> 
        /// Обязательный метод для поддержки конструктора - не изменяйте 
        /// содержимое этого метода с помощью редактора кода.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AttrConditions));
            this.Cond1Label = new System.Windows.Forms.Label();
            this.Cond1AttrComboBox = new System.Windows.Forms.ComboBox();
            this.Cond1Panel = new System.Windows.Forms.Panel();
            this.Cond1ParamTextBox = new System.Windows.Forms.TextBox();
            this.Cond1OperComboBox = new System.Windows.Forms.ComboBox();
            this.NoneRadioButton = new System.Windows.Forms.RadioButton();
            this.AndRadioButton = new System.Windows.Forms.RadioButton();
            this.OrRadioButton = new System.Windows.Forms.RadioButton();
            this.SepPanel = new System.Windows.Forms.Panel();
            this.Cond2Label = new System.Windows.Forms.Label();
            this.Cond2AttrComboBox = new System.Windows.Forms.ComboBox();
            this.Cond2ParamTextBox = new System.Windows.Forms.TextBox();
            this.Cond2OperComboBox = new System.Windows.Forms.ComboBox();
            this.panel1 = new System.Windows.Forms.Panel();
            this.Cond1Panel.SuspendLayout();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // Cond1Label
            // 
            resources.ApplyResources(this.Cond1Label, "Cond1Label");
            this.Cond1Label.Name = "Cond1Label";
            // 
            // Cond1AttrComboBox
            // 
            this.Cond1AttrComboBox.FormattingEnabled = true;
            resources.ApplyResources(this.Cond1AttrComboBox, "Cond1AttrComboBox");
            this.Cond1AttrComboBox.Name = "Cond1AttrComboBox";
            // 
            // Cond1Panel
            // 
            this.Cond1Panel.Controls.Add(this.Cond1ParamTextBox);
            this.Cond1Panel.Controls.Add(this.Cond1OperComboBox);
            resources.ApplyResources(this.Cond1Panel, "Cond1Panel");
            this.Cond1Panel.Name = "Cond1Panel";
            // 
            // Cond1ParamTextBox
            // 
            resources.ApplyResources(this.Cond1ParamTextBox, "Cond1ParamTextBox");
            this.Cond1ParamTextBox.Name = "Cond1ParamTextBox";
            // 
            // Cond1OperComboBox
            // 
            this.Cond1OperComboBox.FormattingEnabled = true;
            resources.ApplyResources(this.Cond1OperComboBox, "Cond1OperComboBox");
            this.Cond1OperComboBox.Name = "Cond1OperComboBox";
            // 
            // NoneRadioButton
            // 
            resources.ApplyResources(this.NoneRadioButton, "NoneRadioButton");
            this.NoneRadioButton.Name = "NoneRadioButton";
            this.NoneRadioButton.TabStop = true;
            this.NoneRadioButton.UseVisualStyleBackColor = true;
            // 
            // AndRadioButton
            // 
            resources.ApplyResources(this.AndRadioButton, "AndRadioButton");
            this.AndRadioButton.Name = "AndRadioButton";
            this.AndRadioButton.TabStop = true;
            this.AndRadioButton.UseVisualStyleBackColor = true;
            // 
            // OrRadioButton
            // 
            resources.ApplyResources(this.OrRadioButton, "OrRadioButton");
            this.OrRadioButton.Name = "OrRadioButton";
            this.OrRadioButton.TabStop = true;
            this.OrRadioButton.UseVisualStyleBackColor = true;
            // 
            // SepPanel
            // 
            resources.ApplyResources(this.SepPanel, "SepPanel");
            this.SepPanel.Name = "SepPanel";
            // 
            // Cond2Label
            // 
            resources.ApplyResources(this.Cond2Label, "Cond2Label");
            this.Cond2Label.Name = "Cond2Label";
            // 
            // Cond2AttrComboBox
            // 
            this.Cond2AttrComboBox.FormattingEnabled = true;
            resources.ApplyResources(this.Cond2AttrComboBox, "Cond2AttrComboBox");
            this.Cond2AttrComboBox.Name = "Cond2AttrComboBox";
            // 
            // Cond2ParamTextBox
            // 
            resources.ApplyResources(this.Cond2ParamTextBox, "Cond2ParamTextBox");
            this.Cond2ParamTextBox.Name = "Cond2ParamTextBox";
            // 
            // Cond2OperComboBox
            // 
            this.Cond2OperComboBox.FormattingEnabled = true;
            resources.ApplyResources(this.Cond2OperComboBox, "Cond2OperComboBox");
            this.Cond2OperComboBox.Name = "Cond2OperComboBox";
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.Cond2ParamTextBox);
            this.panel1.Controls.Add(this.Cond2OperComboBox);
            resources.ApplyResources(this.panel1, "panel1");
            this.panel1.Name = "panel1";
            // 
            // AttrConditions
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.Cond2AttrComboBox);
            this.Controls.Add(this.Cond2Label);
            this.Controls.Add(this.SepPanel);
            this.Controls.Add(this.OrRadioButton);
            this.Controls.Add(this.AndRadioButton);
            this.Controls.Add(this.NoneRadioButton);
            this.Controls.Add(this.Cond1Panel);
            this.Controls.Add(this.Cond1AttrComboBox);
            this.Controls.Add(this.Cond1Label);
            this.Name = "AttrConditions";
            this.Cond1Panel.ResumeLayout(false);
            this.Cond1Panel.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion

        private System.Windows.Forms.Label Cond1Label;
        private System.Windows.Forms.ComboBox Cond1AttrComboBox;
        private System.Windows.Forms.Panel Cond1Panel;
        private System.Windows.Forms.TextBox Cond1ParamTextBox;
        private System.Windows.Forms.ComboBox Cond1OperComboBox;
        private System.Windows.Forms.RadioButton NoneRadioButton;
        private System.Windows.Forms.RadioButton AndRadioButton;
        private System.Windows.Forms.RadioButton OrRadioButton;
        private System.Windows.Forms.Panel SepPanel;
        private System.Windows.Forms.Label Cond2Label;
        private System.Windows.Forms.ComboBox Cond2AttrComboBox;
        private System.Windows.Forms.TextBox Cond2ParamTextBox;
        private System.Windows.Forms.ComboBox Cond2OperComboBox;
        private System.Windows.Forms.Panel panel1;
    }
}
