namespace ElveBex.SelectorElem
    {
    partial class DicHeadersFields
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DicHeadersFields));
            this.DimFieldsDataGridView = new System.Windows.Forms.DataGridView();
            this.FieldTypeColumn = new System.Windows.Forms.DataGridViewComboBoxColumn();
            this.AttribyteColumn = new System.Windows.Forms.DataGridViewComboBoxColumn();
            this.FixValsColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.FixNameHdFields = new System.Windows.Forms.DataGridViewTextBoxColumn();
            ((System.ComponentModel.ISupportInitialize)(this.DimFieldsDataGridView)).BeginInit();
            this.SuspendLayout();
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
            // DicHeadersFields
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.DimFieldsDataGridView);
            this.Name = "DicHeadersFields";
            ((System.ComponentModel.ISupportInitialize)(this.DimFieldsDataGridView)).EndInit();
            this.ResumeLayout(false);

            }

        #endregion

        private System.Windows.Forms.DataGridView DimFieldsDataGridView;
        private System.Windows.Forms.DataGridViewComboBoxColumn FieldTypeColumn;
        private System.Windows.Forms.DataGridViewComboBoxColumn AttribyteColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn FixValsColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn FixNameHdFields;
        }
    }
