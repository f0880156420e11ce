/*
 * Hosts an LLMSetupSubForm editor above a row of buttons; the store constructor hands the store to
 * that editor after the layout is built.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace ElveBex.AI
{
    public class LLMSetup : Form
    {
        private LLMSetupSubForm llmEditor;
        private Button InputSetupButton;
        private Button CancelSetupButton;
        private TableLayoutPanel layout;
        private FlowLayoutPanel buttons;
        private System.ComponentModel.IContainer components = null;

        public LLMSetup() { InitializeComponent(); }

        public LLMSetup(LLMProfileStore store) : this() { llmEditor.InitializeStore(store); }

        private void InputSetupButton_Click(object sender, EventArgs e)
        {
            // The form closes with OK only when the editor reports a successful save; otherwise it
            // stays open with the edits kept.
            if (!llmEditor.SaveSettings(false)) return;
            DialogResult = DialogResult.OK;
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.layout = new TableLayoutPanel();
            this.buttons = new FlowLayoutPanel();
            this.llmEditor = new LLMSetupSubForm();
            this.InputSetupButton = new Button();
            this.CancelSetupButton = new Button();
            this.layout.SuspendLayout(); this.buttons.SuspendLayout(); this.SuspendLayout();
            this.layout.Dock = DockStyle.Fill; this.layout.ColumnCount = 1;
            this.layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.layout.RowCount = 2; this.layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46F));
            this.layout.Controls.Add(this.llmEditor, 0, 0); this.layout.Controls.Add(this.buttons, 0, 1);
            this.llmEditor.Dock = DockStyle.Fill; this.buttons.Dock = DockStyle.Fill;
            this.buttons.FlowDirection = FlowDirection.RightToLeft;
            this.buttons.Controls.Add(this.CancelSetupButton); this.buttons.Controls.Add(this.InputSetupButton);
            this.InputSetupButton.Text = "Ввод"; this.InputSetupButton.Size = new Size(90, 30); this.InputSetupButton.Click += this.InputSetupButton_Click;
            this.CancelSetupButton.Text = "Отмена"; this.CancelSetupButton.Size = new Size(90, 30); this.CancelSetupButton.DialogResult = DialogResult.Cancel;
            this.AcceptButton = this.InputSetupButton; this.CancelButton = this.CancelSetupButton;
            this.Controls.Add(this.layout);
            this.ClientSize = new Size(930, 620); this.MinimumSize = new Size(780, 540);
            this.Name = "LLMSetup"; this.Text = "Настройка LLM";
            this.StartPosition = FormStartPosition.CenterParent;
            this.layout.ResumeLayout(false); this.buttons.ResumeLayout(false); this.ResumeLayout(false);
        }
    }
}
