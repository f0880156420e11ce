namespace ElveBex.SelectorElem
{
    partial class ListDV
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button AddButton;
        private System.Windows.Forms.Button RemoveButton;
        private System.Windows.Forms.Button UpButton;
        private System.Windows.Forms.Button Down;
        private System.Windows.Forms.GroupBox ButtonGroupBox;
        private System.Windows.Forms.TreeView DVTreeView;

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ListDV));
            this.AddButton = new System.Windows.Forms.Button();
            this.RemoveButton = new System.Windows.Forms.Button();
            this.Down = new System.Windows.Forms.Button();
            this.UpButton = new System.Windows.Forms.Button();
            this.ButtonGroupBox = new System.Windows.Forms.GroupBox();
            this.DVTreeView = new System.Windows.Forms.TreeView();
            this.ButtonGroupBox.SuspendLayout();
            this.SuspendLayout();
            // 
            // AddButton
            // 
            resources.ApplyResources(this.AddButton, "AddButton");
            this.AddButton.Name = "AddButton";
            this.AddButton.UseVisualStyleBackColor = true;
            this.AddButton.Click += new System.EventHandler(this.AddButton_Click);
            // 
            // RemoveButton
            // 
            resources.ApplyResources(this.RemoveButton, "RemoveButton");
            this.RemoveButton.Name = "RemoveButton";
            this.RemoveButton.UseVisualStyleBackColor = true;
            this.RemoveButton.Click += new System.EventHandler(this.RemoveButton_Click);
            // 
            // Down
            // 
            resources.ApplyResources(this.Down, "Down");
            this.Down.Image = global::ElveBex.Properties.Resources.Down;
            this.Down.Name = "Down";
            this.Down.UseVisualStyleBackColor = true;
            this.Down.Click += new System.EventHandler(this.Down_Click);
            // 
            // UpButton
            // 
            resources.ApplyResources(this.UpButton, "UpButton");
            this.UpButton.Image = global::ElveBex.Properties.Resources.Up2;
            this.UpButton.Name = "UpButton";
            this.UpButton.UseVisualStyleBackColor = true;
            this.UpButton.Click += new System.EventHandler(this.UpButton_Click);
            // 
            // ButtonGroupBox
            // 
            resources.ApplyResources(this.ButtonGroupBox, "ButtonGroupBox");
            this.ButtonGroupBox.Controls.Add(this.AddButton);
            this.ButtonGroupBox.Controls.Add(this.UpButton);
            this.ButtonGroupBox.Controls.Add(this.Down);
            this.ButtonGroupBox.Controls.Add(this.RemoveButton);
            this.ButtonGroupBox.Name = "ButtonGroupBox";
            this.ButtonGroupBox.TabStop = false;
            // 
            // DVTreeView
            // 
            resources.ApplyResources(this.DVTreeView, "DVTreeView");
            this.DVTreeView.Name = "DVTreeView";
            // 
            // ListDV
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.DVTreeView);
            this.Controls.Add(this.ButtonGroupBox);
            this.Name = "ListDV";
            this.ButtonGroupBox.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion
    }
}
