namespace ElveBex.ZENVIVONavigator.GnSheet
{
    partial class GnSheetControl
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

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.DescGnSheetControl = new ElveBex.ZENVIVONavigator.GnDescription.GnDescriptionControl();
            this.GnSheetSplitContainer = new System.Windows.Forms.SplitContainer();
            this.AreasGroupBox = new System.Windows.Forms.GroupBox();
            this.AreasListView = new System.Windows.Forms.ListView();
            this.GnSheetSplitContainer2 = new System.Windows.Forms.SplitContainer();
            this.GnSheetAvailableOperations = new ElveBex.ZENVIVONavigator.GnDescription.AvailableOperations();
            this.GnPropertyGrid = new System.Windows.Forms.PropertyGrid();
            ((System.ComponentModel.ISupportInitialize)(this.GnSheetSplitContainer)).BeginInit();
            this.GnSheetSplitContainer.Panel1.SuspendLayout();
            this.GnSheetSplitContainer.Panel2.SuspendLayout();
            this.GnSheetSplitContainer.SuspendLayout();
            this.AreasGroupBox.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.GnSheetSplitContainer2)).BeginInit();
            this.GnSheetSplitContainer2.Panel1.SuspendLayout();
            this.GnSheetSplitContainer2.Panel2.SuspendLayout();
            this.GnSheetSplitContainer2.SuspendLayout();
            this.SuspendLayout();
            // 
            // DescGnSheetControl
            // 
            this.DescGnSheetControl.Dock = System.Windows.Forms.DockStyle.Top;
            this.DescGnSheetControl.ExistingFormulaIdentifiers = null;
            this.DescGnSheetControl.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.DescGnSheetControl.FormulaIdentMaxLength = 20;
            this.DescGnSheetControl.Location = new System.Drawing.Point(0, 0);
            this.DescGnSheetControl.Margin = new System.Windows.Forms.Padding(0);
            this.DescGnSheetControl.MinimumSize = new System.Drawing.Size(360, 184);
            this.DescGnSheetControl.Name = "DescGnSheetControl";
            this.DescGnSheetControl.Padding = new System.Windows.Forms.Padding(4);
            this.DescGnSheetControl.Size = new System.Drawing.Size(1062, 184);
            this.DescGnSheetControl.TabIndex = 1;
            // 
            // GnSheetSplitContainer
            // 
            this.GnSheetSplitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.GnSheetSplitContainer.Location = new System.Drawing.Point(0, 184);
            this.GnSheetSplitContainer.Name = "GnSheetSplitContainer";
            this.GnSheetSplitContainer.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // GnSheetSplitContainer.Panel1
            // 
            this.GnSheetSplitContainer.Panel1.Controls.Add(this.AreasGroupBox);
            // 
            // GnSheetSplitContainer.Panel2
            // 
            this.GnSheetSplitContainer.Panel2.Controls.Add(this.GnSheetSplitContainer2);
            this.GnSheetSplitContainer.Size = new System.Drawing.Size(1062, 690);
            this.GnSheetSplitContainer.SplitterDistance = 203;
            this.GnSheetSplitContainer.TabIndex = 2;
            // 
            // AreasGroupBox
            // 
            this.AreasGroupBox.Controls.Add(this.AreasListView);
            this.AreasGroupBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.AreasGroupBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.AreasGroupBox.Location = new System.Drawing.Point(0, 0);
            this.AreasGroupBox.Name = "AreasGroupBox";
            this.AreasGroupBox.Size = new System.Drawing.Size(1062, 203);
            this.AreasGroupBox.TabIndex = 1;
            this.AreasGroupBox.TabStop = false;
            this.AreasGroupBox.Text = "Области данных (таблицы)";
            // 
            // AreasListView
            // 
            this.AreasListView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.AreasListView.HideSelection = false;
            this.AreasListView.Location = new System.Drawing.Point(3, 20);
            this.AreasListView.Name = "AreasListView";
            this.AreasListView.Size = new System.Drawing.Size(1056, 180);
            this.AreasListView.TabIndex = 0;
            this.AreasListView.UseCompatibleStateImageBehavior = false;
            // 
            // GnSheetSplitContainer2
            // 
            this.GnSheetSplitContainer2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.GnSheetSplitContainer2.Location = new System.Drawing.Point(0, 0);
            this.GnSheetSplitContainer2.Name = "GnSheetSplitContainer2";
            this.GnSheetSplitContainer2.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // GnSheetSplitContainer2.Panel1
            // 
            this.GnSheetSplitContainer2.Panel1.Controls.Add(this.GnSheetAvailableOperations);
            // 
            // GnSheetSplitContainer2.Panel2
            // 
            this.GnSheetSplitContainer2.Panel2.Controls.Add(this.GnPropertyGrid);
            this.GnSheetSplitContainer2.Size = new System.Drawing.Size(1062, 483);
            this.GnSheetSplitContainer2.SplitterDistance = 174;
            this.GnSheetSplitContainer2.TabIndex = 0;
            // 
            // GnSheetAvailableOperations
            // 
            this.GnSheetAvailableOperations.Dock = System.Windows.Forms.DockStyle.Fill;
            this.GnSheetAvailableOperations.Location = new System.Drawing.Point(0, 0);
            this.GnSheetAvailableOperations.Name = "GnSheetAvailableOperations";
            this.GnSheetAvailableOperations.Size = new System.Drawing.Size(1062, 174);
            this.GnSheetAvailableOperations.TabIndex = 2;
            // 
            // GnPropertyGrid
            // 
            this.GnPropertyGrid.Dock = System.Windows.Forms.DockStyle.Fill;
            this.GnPropertyGrid.Location = new System.Drawing.Point(0, 0);
            this.GnPropertyGrid.Name = "GnPropertyGrid";
            this.GnPropertyGrid.Size = new System.Drawing.Size(1062, 305);
            this.GnPropertyGrid.TabIndex = 1;
            // 
            // GnSheetControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.GnSheetSplitContainer);
            this.Controls.Add(this.DescGnSheetControl);
            this.Name = "GnSheetControl";
            this.Size = new System.Drawing.Size(1062, 874);
            this.GnSheetSplitContainer.Panel1.ResumeLayout(false);
            this.GnSheetSplitContainer.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.GnSheetSplitContainer)).EndInit();
            this.GnSheetSplitContainer.ResumeLayout(false);
            this.AreasGroupBox.ResumeLayout(false);
            this.GnSheetSplitContainer2.Panel1.ResumeLayout(false);
            this.GnSheetSplitContainer2.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.GnSheetSplitContainer2)).EndInit();
            this.GnSheetSplitContainer2.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private ElveBex.ZENVIVONavigator.GnDescription.GnDescriptionControl DescGnSheetControl;
        private System.Windows.Forms.SplitContainer GnSheetSplitContainer;
        private System.Windows.Forms.GroupBox AreasGroupBox;
        private System.Windows.Forms.ListView AreasListView;
        private System.Windows.Forms.SplitContainer GnSheetSplitContainer2;
        private ElveBex.ZENVIVONavigator.GnDescription.AvailableOperations GnSheetAvailableOperations;
        private System.Windows.Forms.PropertyGrid GnPropertyGrid;
    }
}
