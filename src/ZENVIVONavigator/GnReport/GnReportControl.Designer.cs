namespace ElveBex.ZENVIVONavigator.GnReport
{
    partial class GnReportControl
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
            this.ReportAvailableOperations = new ElveBex.ZENVIVONavigator.GnDescription.AvailableOperations();
            this.ReportGnDescriptionControl = new ElveBex.ZENVIVONavigator.GnDescription.GnDescriptionControl();
            this.SuspendLayout();
            // 
            // ReportAvailableOperations
            // 
            this.ReportAvailableOperations.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ReportAvailableOperations.Location = new System.Drawing.Point(0, 184);
            this.ReportAvailableOperations.Name = "ReportAvailableOperations";
            this.ReportAvailableOperations.Size = new System.Drawing.Size(760, 216);
            this.ReportAvailableOperations.TabIndex = 1;
            // 
            // ReportGnDescriptionControl
            // 
            this.ReportGnDescriptionControl.Dock = System.Windows.Forms.DockStyle.Top;
            this.ReportGnDescriptionControl.ExistingFormulaIdentifiers = null;
            this.ReportGnDescriptionControl.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.ReportGnDescriptionControl.FormulaIdentMaxLength = 20;
            this.ReportGnDescriptionControl.Location = new System.Drawing.Point(0, 0);
            this.ReportGnDescriptionControl.Margin = new System.Windows.Forms.Padding(0);
            this.ReportGnDescriptionControl.MinimumSize = new System.Drawing.Size(360, 184);
            this.ReportGnDescriptionControl.Name = "ReportGnDescriptionControl";
            this.ReportGnDescriptionControl.Padding = new System.Windows.Forms.Padding(4);
            this.ReportGnDescriptionControl.Size = new System.Drawing.Size(760, 184);
            this.ReportGnDescriptionControl.TabIndex = 0;
            // 
            // GnReportControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.ReportAvailableOperations);
            this.Controls.Add(this.ReportGnDescriptionControl);
            this.Name = "GnReportControl";
            this.Size = new System.Drawing.Size(760, 400);
            this.ResumeLayout(false);

        }

        #endregion

        private ElveBex.ZENVIVONavigator.GnDescription.AvailableOperations ReportAvailableOperations;
        private ElveBex.ZENVIVONavigator.GnDescription.GnDescriptionControl ReportGnDescriptionControl;
    }
}
