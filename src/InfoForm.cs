/*
 * Builds a plain-text summary of the add-in and its current setup and shows it in a read-only box.
 * The text comes from the assembly name and version, the add-in's client parameters, the
 * repository setting and the result storage. Every source is reached through null checks, so the
 * summary can be built before the add-in is set. With auto-close on, a timer closes the window 5
 * seconds after it appears.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace ElveBex
{
    /// <summary>
    /// Information about the add-in and the workplace it is set up for: version, role, language,
    /// repository, log folder and result storage. With IsAutoClose the window closes by itself
    /// after a few seconds.
    /// </summary>
    public class InfoForm : Form
    {
        private readonly bool IsAutoClose;
        private TextBox InfoTextBox;
        private Button CloseButton;
        private Timer AutoCloseTimer;

        public InfoForm(bool IsAutoClose)
        {
            this.IsAutoClose = IsAutoClose;
            InitializeComponent();
            InfoTextBox.Text = GetInfoText();
        }

        /// <summary>
        /// The lines shown: one "name: value" line per item, an item without value shows "—".
        /// </summary>
        public static string GetInfoText()
        {
            AssemblyName assembly = typeof(InfoForm).Assembly.GetName();
            // If the add-in or its parameters are null, the role, language, file and folder lines
            // all show "—".
            var parameters = Globals.ThisAddIn?.ClntParameters;
            StringBuilder text = new StringBuilder();
            AddLine(text, "Программа", assembly.Name + " " + assembly.Version);
            AddLine(text, "Роль", parameters?.Role);
            AddLine(text, "Язык", parameters?.Language?.ObjName);
            AddLine(text, "Тип репозитория", Properties.Settings.Default.RepositoryDB);
            AddLine(text, "Файл репозитория", parameters?.RepositoryFile);
            AddLine(text, "Каталог журналов", parameters?.PathLog);
            MSHData.MSHStorage storage = null;
            // The storage is looked up only when a development repository exists. The result of
            // the lookup is not checked, so the line shows whatever storage it returned, or "—"
            // when that is null.
            if (Globals.ThisAddIn?.RepositoryDev != null) Globals.ThisAddIn.TryGetStorage(Globals.ThisAddIn.RepositoryDev, out storage, out _);
            AddLine(text, "Хранилище результатов", storage?.DBCode);
            return text.ToString();
        }

        private static void AddLine(StringBuilder text, string name, string value)
        {
            // An empty or whitespace-only value prints "—", so every item always gets a line.
            text.Append(name).Append(": ").AppendLine(string.IsNullOrWhiteSpace(value) ? "—" : value);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The timer starts here and not in the constructor, so the 5 seconds count from when
            // the window becomes visible.
            if (IsAutoClose) AutoCloseTimer.Start();
        }

        /// <summary>
        /// The Close button is both the accept and the cancel button, so Enter and Esc close the
        /// form. Each timer tick stops the timer before closing, so Close runs once.
        /// </summary>
        private void InitializeComponent()
        {
            InfoTextBox = new TextBox();
            CloseButton = new Button();
            AutoCloseTimer = new Timer();
            SuspendLayout();
            InfoTextBox.Dock = DockStyle.Fill;
            InfoTextBox.Multiline = true;
            InfoTextBox.ReadOnly = true;
            InfoTextBox.ScrollBars = ScrollBars.Vertical;
            InfoTextBox.Name = "InfoTextBox";
            CloseButton.Dock = DockStyle.Bottom;
            CloseButton.Text = "Закрыть";
            CloseButton.Name = "CloseButton";
            CloseButton.DialogResult = DialogResult.OK;
            AutoCloseTimer.Interval = 5000;
            AutoCloseTimer.Tick += (s, e) => { AutoCloseTimer.Stop(); Close(); };
            AcceptButton = CloseButton;
            CancelButton = CloseButton;
            ClientSize = new Size(520, 240);
            Controls.Add(InfoTextBox);
            Controls.Add(CloseButton);
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Информация";
            Name = "InfoForm";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
