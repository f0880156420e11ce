/*
 * Shows a modal dialog that writes an API key into a named environment variable for both the
 * current user and the running process, and hands back only the variable name, never the key.
 * ShowEditor creates the dialog with an optional prefilled name and shows it modally. The write
 * button validates the input and writes both scopes. If that succeeds, it stores the name and
 * closes with OK; cancelling or closing the window makes ShowEditor return null.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ElveBex.AI
{
    public class LLMEnvironmentKeyDialog : Form
    {
        private Label variableLabel;
        private TextBox variableTextBox;
        private Label keyLabel;
        private TextBox keyTextBox;
        private Button writeButton;
        private Button cancelButton;

        public string VariableName { get; private set; }

        public LLMEnvironmentKeyDialog() : this(null)
        {
        }

        private IContainer components = null;

        public LLMEnvironmentKeyDialog(string initialVariable)
        {
            InitializeComponent();
            // A null initial name becomes an empty box, so validation later sees an empty string
            // rather than null.
            variableTextBox.Text = initialVariable ?? string.Empty;
        }

        private void writeButton_Click(object sender, EventArgs e)
        {
            var variable = variableTextBox.Text.Trim();
            var key = keyTextBox.Text;
            // Names that are blank, contain '=' (the name/value separator in an environment block)
            // or contain a NUL character are rejected, as are blank keys. The dialog stays open so
            // the user can correct them.
            if (string.IsNullOrWhiteSpace(variable) || variable.IndexOf('=') >= 0 || variable.IndexOf('\0') >= 0 || string.IsNullOrWhiteSpace(key))
            {
                MessageBox.Show(this, "Укажите корректное имя переменной и непустой ключ.", "API-ключ", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                // The User scope persists across sessions, while the Process write lets this
                // running process see the key without restarting. If either call throws, the catch
                // shows the error and the dialog remains open.
                Environment.SetEnvironmentVariable(variable, key, EnvironmentVariableTarget.User);
                Environment.SetEnvironmentVariable(variable, key, EnvironmentVariableTarget.Process);
                VariableName = variable;
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Не удалось записать переменную: " + ex.Message, "API-ключ", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        public static string ShowEditor(IWin32Window owner, string initialVariable)
        {
            using (var dialog = new LLMEnvironmentKeyDialog(initialVariable))
                return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.VariableName : null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.variableLabel = new System.Windows.Forms.Label();
            this.variableTextBox = new System.Windows.Forms.TextBox();
            this.keyLabel = new System.Windows.Forms.Label();
            this.keyTextBox = new System.Windows.Forms.TextBox();
            this.writeButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.SuspendLayout();

            variableLabel.AutoSize = true; variableLabel.Location = new Point(16, 15);
            variableLabel.Text = "Имя переменной среды текущего пользователя:";
            variableTextBox.Location = new Point(16, 38); variableTextBox.Size = new Size(452, 23);
            variableTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            keyLabel.AutoSize = true; keyLabel.Location = new Point(16, 77);
            keyLabel.Text = "Значение API-ключа (не сохраняется в профиле LLM):";
            keyTextBox.Location = new Point(16, 100); keyTextBox.Size = new Size(452, 23);
            keyTextBox.UseSystemPasswordChar = true;
            keyTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            writeButton.Location = new Point(294, 149); writeButton.Size = new System.Drawing.Size(90,30); writeButton.Text = "Записать";
            writeButton.Click += new EventHandler(writeButton_Click);
            cancelButton.DialogResult = DialogResult.Cancel; cancelButton.Location = new Point(390, 149); cancelButton.Size = new System.Drawing.Size(78,30);
            cancelButton.Text = "Отмена";
            AcceptButton = writeButton; CancelButton = cancelButton;
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(484, 197);
            this.Controls.Add(variableLabel); this.Controls.Add(variableTextBox); this.Controls.Add(keyLabel);
            this.Controls.Add(keyTextBox); this.Controls.Add(writeButton); this.Controls.Add(cancelButton);
            this.FormBorderStyle = FormBorderStyle.FixedDialog; this.MaximizeBox = false; this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Name = "LLMEnvironmentKeyDialog"; this.Text = "API-ключ LLM — переменная Windows";
            this.ResumeLayout(false); this.PerformLayout();
        }
    }
}
