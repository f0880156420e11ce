namespace ElveBex.ZENVIVORepModel
{
    partial class FrmlSrch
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
            this.TopPanel = new System.Windows.Forms.Panel();
            this.SrchTextBox = new System.Windows.Forms.TextBox();
            this.TopTopPanel = new System.Windows.Forms.Panel();
            this.TopRightPanel = new System.Windows.Forms.Panel();
            this.SrchButton = new System.Windows.Forms.Button();
            this.BottomPanel = new System.Windows.Forms.Panel();
            this.CloseButton = new System.Windows.Forms.Button();
            this.GoButton = new System.Windows.Forms.Button();
            this.FrmlSchLst = new ElveBex.ZENVIVORepModel.FrmlSchLst();
            this.TopPanel.SuspendLayout();
            this.TopRightPanel.SuspendLayout();
            this.BottomPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // TopPanel
            // 
            this.TopPanel.Controls.Add(this.SrchTextBox);
            this.TopPanel.Controls.Add(this.TopTopPanel);
            this.TopPanel.Controls.Add(this.TopRightPanel);
            this.TopPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.TopPanel.Location = new System.Drawing.Point(0, 0);
            this.TopPanel.Name = "TopPanel";
            this.TopPanel.Size = new System.Drawing.Size(1295, 46);
            this.TopPanel.TabIndex = 0;
            // 
            // SrchTextBox
            // 
            this.SrchTextBox.Dock = System.Windows.Forms.DockStyle.Top;
            this.SrchTextBox.Location = new System.Drawing.Point(0, 11);
            this.SrchTextBox.Name = "SrchTextBox";
            this.SrchTextBox.Size = new System.Drawing.Size(1164, 24);
            this.SrchTextBox.TabIndex = 2;
            // 
            // TopTopPanel
            // 
            this.TopTopPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.TopTopPanel.Location = new System.Drawing.Point(0, 0);
            this.TopTopPanel.Name = "TopTopPanel";
            this.TopTopPanel.Size = new System.Drawing.Size(1164, 11);
            this.TopTopPanel.TabIndex = 1;
            // 
            // TopRightPanel
            // 
            this.TopRightPanel.Controls.Add(this.SrchButton);
            this.TopRightPanel.Dock = System.Windows.Forms.DockStyle.Right;
            this.TopRightPanel.Location = new System.Drawing.Point(1164, 0);
            this.TopRightPanel.Name = "TopRightPanel";
            this.TopRightPanel.Size = new System.Drawing.Size(131, 46);
            this.TopRightPanel.TabIndex = 0;
            // 
            // SrchButton
            // 
            this.SrchButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.SrchButton.Image = global::ElveBex.Properties.Resources.Search;
            this.SrchButton.Location = new System.Drawing.Point(32, 5);
            this.SrchButton.Name = "SrchButton";
            this.SrchButton.Size = new System.Drawing.Size(75, 31);
            this.SrchButton.TabIndex = 0;
            this.SrchButton.UseVisualStyleBackColor = true;
            this.SrchButton.Click += new System.EventHandler(this.SrchButton_Click);
            // 
            // BottomPanel
            // 
            this.BottomPanel.Controls.Add(this.CloseButton);
            this.BottomPanel.Controls.Add(this.GoButton);
            this.BottomPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.BottomPanel.Location = new System.Drawing.Point(0, 529);
            this.BottomPanel.Name = "BottomPanel";
            this.BottomPanel.Size = new System.Drawing.Size(1295, 68);
            this.BottomPanel.TabIndex = 1;
            // 
            // CloseButton
            // 
            this.CloseButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.CloseButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.CloseButton.Location = new System.Drawing.Point(1164, 18);
            this.CloseButton.Name = "CloseButton";
            this.CloseButton.Size = new System.Drawing.Size(119, 32);
            this.CloseButton.TabIndex = 1;
            this.CloseButton.Text = "Закрыть";
            this.CloseButton.UseVisualStyleBackColor = true;
            this.CloseButton.Click += new System.EventHandler(this.CloseButton_Click);
            // 
            // GoButton
            // 
            this.GoButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.GoButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.GoButton.Location = new System.Drawing.Point(1035, 18);
            this.GoButton.Name = "GoButton";
            this.GoButton.Size = new System.Drawing.Size(119, 32);
            this.GoButton.TabIndex = 0;
            this.GoButton.Text = "Перейти";
            this.GoButton.UseVisualStyleBackColor = true;
            this.GoButton.Click += new System.EventHandler(this.GoButton_Click);
            // 
            // FrmlSchLst
            // 
            this.FrmlSchLst.Dock = System.Windows.Forms.DockStyle.Fill;
            this.FrmlSchLst.FullRowSelect = true;
            this.FrmlSchLst.GridLines = true;
            this.FrmlSchLst.HideSelection = false;
            this.FrmlSchLst.Location = new System.Drawing.Point(0, 46);
            this.FrmlSchLst.Name = "FrmlSchLst";
            this.FrmlSchLst.Size = new System.Drawing.Size(1295, 483);
            this.FrmlSchLst.TabIndex = 2;
            this.FrmlSchLst.UseCompatibleStateImageBehavior = false;
            this.FrmlSchLst.View = System.Windows.Forms.View.Details;
            // 
            // FrmlSrch
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 18F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1295, 597);
            this.Controls.Add(this.FrmlSchLst);
            this.Controls.Add(this.BottomPanel);
            this.Controls.Add(this.TopPanel);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.Name = "FrmlSrch";
            this.Text = "Поиск";
            this.TopPanel.ResumeLayout(false);
            this.TopPanel.PerformLayout();
            this.TopRightPanel.ResumeLayout(false);
            this.BottomPanel.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Panel TopPanel;
        private System.Windows.Forms.TextBox SrchTextBox;
        private System.Windows.Forms.Panel TopTopPanel;
        private System.Windows.Forms.Panel TopRightPanel;
        private System.Windows.Forms.Button SrchButton;
        private System.Windows.Forms.Panel BottomPanel;
        private System.Windows.Forms.Button CloseButton;
        private System.Windows.Forms.Button GoButton;
        private FrmlSchLst FrmlSchLst;
    }
}
