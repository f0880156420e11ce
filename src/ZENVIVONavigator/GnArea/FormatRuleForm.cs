using System;
using System.Drawing;
using System.Windows.Forms;
using ElveBex.DraroTro;
using ElveBex.MSHNavigator.GnArea;

namespace ElveBex.ZENVIVONavigator.GnArea
{
    /// <summary>
    /// Dialog around AxisFormatRuleControl for creating or editing one axis formatting rule of an
    /// area. The control edits the rule passed in (a new rule when it is null). AxisFormatRule is
    /// the edited rule after OK and null after Cancel.
    /// </summary>
    public class FormatRuleForm : Form
    {
        public ZenviVoAxisFormatRule AxisFormatRule { get; private set; } = null;

        private AxisFormatRuleControl FormatRuleControl;
        private Panel BottomPanel;
        private Button OkButton;
        private Button CancelButton2;

        public FormatRuleForm(ZenviVoFullModel FModel, ZenviVoArea Area, ZenviVoAxisFormatRule Rule, string WrkBkCode)
        {
            InitializeComponent();
            // A null Rule only changes the title here. It is still passed to the control
            // unchanged, and the control then edits a new rule.
            Text = Rule == null ? "Новое правило форматирования" : "Правило форматирования";
            FormatRuleControl.AxisFormatRuleControl_Set(FModel, Rule, Area, WrkBkCode);
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            // The control's values are written into the rule before it is read on the next line,
            // so AxisFormatRule holds the edits made in the dialog.
            FormatRuleControl.ApplyControlValuesToRule();
            AxisFormatRule = FormatRuleControl.AxisFormatRule;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void InitializeComponent()
        {
            FormatRuleControl = new AxisFormatRuleControl();
            BottomPanel = new Panel();
            OkButton = new Button();
            CancelButton2 = new Button();
            BottomPanel.SuspendLayout();
            SuspendLayout();
            FormatRuleControl.Dock = DockStyle.Fill;
            FormatRuleControl.Name = "FormatRuleControl";
            OkButton.Text = "OK";
            OkButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            OkButton.Location = new Point(604, 8);
            OkButton.Size = new Size(90, 26);
            OkButton.Name = "OkButton";
            OkButton.Click += OkButton_Click;
            CancelButton2.Text = "Отмена";
            CancelButton2.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            CancelButton2.Location = new Point(700, 8);
            CancelButton2.Size = new Size(90, 26);
            CancelButton2.Name = "CancelButton2";
            CancelButton2.DialogResult = DialogResult.Cancel;
            BottomPanel.Dock = DockStyle.Bottom;
            BottomPanel.Size = new Size(800, 42); // the form's width before the right-anchored buttons are added
            BottomPanel.Name = "BottomPanel";
            BottomPanel.Controls.Add(OkButton);
            BottomPanel.Controls.Add(CancelButton2);
            CancelButton = CancelButton2;
            ClientSize = new Size(800, 560);
            Controls.Add(FormatRuleControl);
            Controls.Add(BottomPanel);
            StartPosition = FormStartPosition.CenterParent;
            Name = "FormatRuleForm";
            BottomPanel.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
