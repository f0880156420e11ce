/*
 * A modal dialog for editing an axis filter expression. It works on a clone of the axis's
 * expression and passes that clone to the embedded ExprDV editor. Whenever the editor raises
 * OnChangeExprRef, the handler replaces the working copy. Enter copies the working expression to
 * ResultFilterExpression, sets IsEnter and closes the dialog. Cancel closes it and leaves both
 * fields at their defaults.
 */
using ElveBex.DraroTro;
using ElveBex.SelectorElem;
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;


namespace ElveBex.ZENVIVONavigator.GnArea
{
    public class AxisFilterForm : Form
    {
        /// <summary>
        /// Stays false unless Enter was pressed, so callers check it after the dialog closes before
        /// reading ResultFilterExpression.
        /// </summary>
        public bool IsEnter = false;

        ZenviVoFullModel FModel;
        public ZenviVoFilterExpression ResultFilterExpression = null;

        ZenviVoFilterExpression WrkFilterExpression;

        private System.ComponentModel.IContainer components = null;


        public AxisFilterForm(ZenviVoFullModel FModel, ZenviVoAxis Axis, string WrkBkCode, string AxisName = null)
        {
            InitializeComponent();
            FilterExprDV.OnChangeExprRef += FilterExprDV_OnChangeExprRef;

            this.FModel = FModel;
            // A null filter stays null; otherwise the clone keeps edits away from
            // Axis.FilterExpression until the caller applies the result.
            WrkFilterExpression = Axis.FilterExpression == null ? null : Axis.FilterExpression.Clone();

            if (AxisName != null) FilterLabel.Text = AxisName;

            // Passes the dictionary code of each axis selection, in the axis's order, to the
            // editor.
            FilterExprDV.ExprDVSet(FModel, true, WrkBkCode, Axis.Dics.Select(x => x.Selection.DicCode).ToList(), WrkFilterExpression);
        }

        private void FilterExprDV_OnChangeExprRef(ZenviVoFilterExpression ChngFilterExpression)
        {
            WrkFilterExpression = ChngFilterExpression;
        }



        private void CancelButton_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void EnterButton_Click(object sender, EventArgs e)
        {
            IsEnter = true;
            // This can be null when the axis had no filter and the editor raised no change.
            ResultFilterExpression = WrkFilterExpression;

            this.Close();
        }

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


        private void InitializeComponent()
        {
            BottomPanel = new System.Windows.Forms.Panel();
            EnterButton = new System.Windows.Forms.Button();
            CancelButton = new System.Windows.Forms.Button();
            TopPanel = new System.Windows.Forms.Panel();
            FilterLabel = new System.Windows.Forms.Label();
            FilterExprDV = new ExprDV();
            BottomPanel.SuspendLayout();
            TopPanel.SuspendLayout();
            SuspendLayout();
            // 
            // BottomPanel
            // 
            BottomPanel.Controls.Add(EnterButton);
            BottomPanel.Controls.Add(CancelButton);
            BottomPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            BottomPanel.Location = new System.Drawing.Point(0, 402);
            BottomPanel.Name = "BottomPanel";
            BottomPanel.Size = new System.Drawing.Size(800, 48);
            BottomPanel.TabIndex = 3;
            // 
            // EnterButton
            // 
            EnterButton.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            EnterButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 204);
            EnterButton.Location = new System.Drawing.Point(528, 8);
            EnterButton.Name = "EnterButton";
            EnterButton.Size = new System.Drawing.Size(122, 28);
            EnterButton.TabIndex = 1;
            EnterButton.Text = "Ввод";
            EnterButton.UseVisualStyleBackColor = true;
            EnterButton.Click += new System.EventHandler(this.EnterButton_Click);
            // 
            // CancelButton
            // 
            CancelButton.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            CancelButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 204);
            CancelButton.Location = new System.Drawing.Point(666, 8);
            CancelButton.Name = "CancelButton";
            CancelButton.Size = new System.Drawing.Size(122, 28);
            CancelButton.TabIndex = 0;
            CancelButton.Text = "Отмена";
            CancelButton.UseVisualStyleBackColor = true;
            CancelButton.Click += new System.EventHandler(this.CancelButton_Click);
            // 
            // TopPanel
            // 
            TopPanel.Controls.Add(FilterLabel);
            TopPanel.Dock = System.Windows.Forms.DockStyle.Top;
            TopPanel.Location = new System.Drawing.Point(0, 0);
            TopPanel.Name = "TopPanel";
            TopPanel.Size = new System.Drawing.Size(800, 29);
            TopPanel.TabIndex = 4;
            // 
            // FilterLabel
            // 
            FilterLabel.AutoSize = true;
            FilterLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 204);
            FilterLabel.Location = new System.Drawing.Point(12, 5);
            FilterLabel.Name = "FilterLabel";
            FilterLabel.Size = new System.Drawing.Size(124, 18);
            FilterLabel.TabIndex = 0;
            FilterLabel.Text = "Фильтр по оси";
            // 
            // FilterExprDV
            // 
            FilterExprDV.Dock = System.Windows.Forms.DockStyle.Fill;
            FilterExprDV.Location = new System.Drawing.Point(0, 29);
            FilterExprDV.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            FilterExprDV.Name = "FilterExprDV";
            FilterExprDV.Size = new System.Drawing.Size(800, 373);
            FilterExprDV.TabIndex = 5;
            // 
            // AxisFilterForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(800, 450);
            Controls.Add(FilterExprDV);
            Controls.Add(TopPanel);
            Controls.Add(BottomPanel);
            Name = "AxisFilterForm";
            Text = "Редактор фильтра";
            BottomPanel.ResumeLayout(false);
            TopPanel.ResumeLayout(false);
            TopPanel.PerformLayout();
            ResumeLayout(false);
        }

        private Panel BottomPanel;
        private Button EnterButton;
        private Button CancelButton;
        private Panel TopPanel;
        private Label FilterLabel;
        private ExprDV FilterExprDV;
    }
}
