/*
 * Shows a modal window with a caption, one text box pre-filled with an initial name, and OK and
 * Cancel buttons, and returns the trimmed entry through TryGetName.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ElveBex.AI
{
    internal sealed class AITopicNameDialog : Form
    {
        private readonly TextBox nameTextBox;

        /// <summary>
        /// The layout is fixed-size with absolute positions. Each button's DialogResult closes the
        /// form, and AcceptButton and CancelButton map Enter to OK and Escape to Cancel.
        /// </summary>
        private AITopicNameDialog(string title, string caption, string initialName)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(390, 112);

            var label = new Label();
            label.AutoSize = true;
            label.Location = new Point(12, 14);
            label.Text = caption;

            nameTextBox = new TextBox();
            nameTextBox.Location = new Point(12, 36);
            nameTextBox.Size = new Size(366, 23);
            nameTextBox.Text = initialName ?? string.Empty;

            Button okButton = new Button();
            okButton.Text = "ОК";
            okButton.DialogResult = DialogResult.OK;
            okButton.Location = new Point(222, 74);
            okButton.Size = new Size(75, 26);

            Button cancelButton = new Button();
            cancelButton.Text = "Отмена";
            cancelButton.DialogResult = DialogResult.Cancel;
            cancelButton.Location = new Point(303, 74);
            cancelButton.Size = new Size(75, 26);

            Controls.Add(label);
            Controls.Add(nameTextBox);
            Controls.Add(okButton);
            Controls.Add(cancelButton);
            AcceptButton = okButton;
            CancelButton = cancelButton;
        }

        /// <summary>
        /// Returns false, leaving result null, when the user cancels or leaves only whitespace.
        /// Otherwise result is the trimmed text, so "  Notes " yields "Notes".
        /// </summary>
        public static bool TryGetName(string title, string caption, string initialName, out string result)
        {
            result = null;
            // The text is read inside the using block, before the form and its text box are
            // disposed.
            using (var dialog = new AITopicNameDialog(title, caption, initialName))
            {
                if (dialog.ShowDialog() != DialogResult.OK)
                    return false;

                string value = dialog.nameTextBox.Text == null ? string.Empty : dialog.nameTextBox.Text.Trim();
                if (string.IsNullOrWhiteSpace(value))
                    return false;

                result = value;
                return true;
            }
        }
    }
}
