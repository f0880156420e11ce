/*
 * Puts versionParametersEditor above a panel with OK and Cancel, gives it the attribute list and
 * WorkingValue in the constructor, and switches it to edit mode. On OK, the result is the same
 * WorkingValue object that was handed to the editor, so the caller gets whatever the editor wrote
 * into it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ElveBex.DraroTro;

namespace ElveBex.ZENVIVONavigator.Versions
{
    /// <summary>
    /// Dialog around versionParametersEditor for the values of the version parameters. It edits a
    /// copy of the version value; ResultVersionParametersValue is the edited copy after OK and
    /// null after Cancel or Esc.
    /// </summary>
    public class VersionParametersEditorForm : Form
    {
        private readonly ZenviVoDicValue WorkingValue;

        public ZenviVoDicValue ResultVersionParametersValue { get; private set; } = null;

        private versionParametersEditor ParametersEditor;
        private Panel BottomPanel;
        private Button OkButton;
        private Button CancelButton2;

        public VersionParametersEditorForm(List<ZenviVoObjectAttributeHierarchy> AttrList, ZenviVoDicValue VersionParametersValue)
        {
            // A null input starts from a new empty value, so OK never yields a null result.
            WorkingValue = VersionParametersValue != null ? VersionParametersValue.Clone() : new ZenviVoDicValue();
            InitializeComponent();
            ParametersEditor.VersionParametersEditor_Set(AttrList, WorkingValue);
            ParametersEditor.EditMode = true;
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            // Validation moves the value still being typed into AttrVals.
            ValidateChildren();
            ResultVersionParametersValue = WorkingValue;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void InitializeComponent()
        {
            ParametersEditor = new versionParametersEditor();
            BottomPanel = new Panel();
            OkButton = new Button();
            CancelButton2 = new Button();
            BottomPanel.SuspendLayout();
            SuspendLayout();
            ParametersEditor.Dock = DockStyle.Fill;
            ParametersEditor.Name = "ParametersEditor";
            ParametersEditor.CancelEditRequested += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            OkButton.Text = "OK";
            OkButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            OkButton.Location = new Point(384, 8);
            OkButton.Size = new Size(90, 26);
            OkButton.Name = "OkButton";
            OkButton.Click += OkButton_Click;
            CancelButton2.Text = "Отмена";
            CancelButton2.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            CancelButton2.Location = new Point(480, 8);
            CancelButton2.Size = new Size(90, 26);
            CancelButton2.Name = "CancelButton2";
            CancelButton2.DialogResult = DialogResult.Cancel;
            BottomPanel.Dock = DockStyle.Bottom;
            BottomPanel.Size = new Size(580, 42); // the form's width before the right-anchored buttons are added
            BottomPanel.Name = "BottomPanel";
            BottomPanel.Controls.Add(OkButton);
            BottomPanel.Controls.Add(CancelButton2);
            CancelButton = CancelButton2;
            ClientSize = new Size(580, 360);
            Controls.Add(ParametersEditor);
            Controls.Add(BottomPanel);
            Text = "Параметры версии";
            Name = "VersionParametersEditorForm";
            BottomPanel.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
