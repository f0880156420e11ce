/*
 * Lists the files of one log folder, newest first, and shows the text of the selected file in a
 * read-only monospace box. Building the list selects the newest file, and that selection loads the
 * file's text. The refresh button reloads the list the same way. Read errors are shown in the text
 * box and not raised.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ElveBex
{
    /// <summary>
    /// Shows the log files of the log folder (Settings.PathLog), newest first, and the text of the
    /// file selected. Files are read shared, so a log being written can be viewed.
    /// </summary>
    public class LogsForm : Form
    {
        /// <summary>
        /// The folder may be null or missing; the form then shows an empty list and a message.
        /// </summary>
        private readonly string PathLog;

        private SplitContainer LogsSplitContainer;
        private ListBox FilesListBox;
        private TextBox LogTextBox;
        private Button RefreshButton;

        public LogsForm(string PathLog)
        {
            this.PathLog = PathLog;
            InitializeComponent();
            Text = "Журналы: " + (PathLog ?? string.Empty);
            RefreshFiles();
        }

        /// <summary>
        /// Names of the files in the folder, newest first; empty when the folder is not set or
        /// does not exist.
        /// </summary>
        private static string[] GetLogFiles(string PathLog)
        {
            if (string.IsNullOrWhiteSpace(PathLog) || !Directory.Exists(PathLog)) return new string[0];
            // Every file directly in the folder is listed, whatever its extension and without
            // subfolders. Only names are kept, and they are joined back to the folder path when a
            // file is read.
            return new DirectoryInfo(PathLog).GetFiles()
                .OrderByDescending(f => f.LastWriteTime)
                .Select(f => f.Name)
                .ToArray();
        }

        private static string ReadLogFile(string FilePath)
        {
            // Sharing read-write and delete lets the form open a file that another process is
            // still writing or may delete. The reader detects the encoding from a byte-order mark
            // if the file has one.
            using (FileStream stream = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (StreamReader reader = new StreamReader(stream, true))
                return reader.ReadToEnd();
        }

        private void RefreshFiles()
        {
            FilesListBox.Items.Clear();
            FilesListBox.Items.AddRange(GetLogFiles(PathLog));
            LogTextBox.Clear();
            // Setting index 0 raises SelectedIndexChanged, which loads the newest file.
            if (FilesListBox.Items.Count > 0) FilesListBox.SelectedIndex = 0;
            else LogTextBox.Text = "Файлы журналов не найдены";
        }

        private void FilesListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // After the list is cleared nothing is selected, so there is no file to read.
            if (FilesListBox.SelectedItem == null) return;
            try
            {
                LogTextBox.Text = ReadLogFile(Path.Combine(PathLog, (string)FilesListBox.SelectedItem));
                // The caret moves to the end so the latest entries are in view.
                LogTextBox.SelectionStart = LogTextBox.TextLength;
                LogTextBox.ScrollToCaret();
            }
            catch (Exception ex)
            {
                // A file deleted or locked after the list was built shows its error message here.
                LogTextBox.Text = ex.Message;
            }
        }

        /// <summary>
        /// In the left panel, the button is added after the list, so it takes the bottom edge and
        /// the list fills the space above it.
        /// </summary>
        private void InitializeComponent()
        {
            LogsSplitContainer = new SplitContainer();
            FilesListBox = new ListBox();
            LogTextBox = new TextBox();
            RefreshButton = new Button();
            ((System.ComponentModel.ISupportInitialize)LogsSplitContainer).BeginInit();
            LogsSplitContainer.Panel1.SuspendLayout();
            LogsSplitContainer.Panel2.SuspendLayout();
            LogsSplitContainer.SuspendLayout();
            SuspendLayout();
            FilesListBox.Dock = DockStyle.Fill;
            FilesListBox.IntegralHeight = false;
            FilesListBox.Name = "FilesListBox";
            FilesListBox.SelectedIndexChanged += FilesListBox_SelectedIndexChanged;
            RefreshButton.Dock = DockStyle.Bottom;
            RefreshButton.Text = "Обновить";
            RefreshButton.Name = "RefreshButton";
            RefreshButton.Click += (s, e) => RefreshFiles();
            LogTextBox.Dock = DockStyle.Fill;
            LogTextBox.Multiline = true;
            LogTextBox.ReadOnly = true;
            LogTextBox.ScrollBars = ScrollBars.Both;
            LogTextBox.WordWrap = false;
            LogTextBox.Font = new Font("Consolas", 9F);
            LogTextBox.Name = "LogTextBox";
            LogsSplitContainer.Dock = DockStyle.Fill;
            LogsSplitContainer.Name = "LogsSplitContainer";
            LogsSplitContainer.Panel1.Controls.Add(FilesListBox);
            LogsSplitContainer.Panel1.Controls.Add(RefreshButton);
            LogsSplitContainer.Panel2.Controls.Add(LogTextBox);
            ClientSize = new Size(900, 540);
            Controls.Add(LogsSplitContainer);
            StartPosition = FormStartPosition.CenterScreen;
            Name = "LogsForm";
            LogsSplitContainer.Panel1.ResumeLayout(false);
            LogsSplitContainer.Panel2.ResumeLayout(false);
            LogsSplitContainer.Panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)LogsSplitContainer).EndInit();
            LogsSplitContainer.ResumeLayout(false);
            ResumeLayout(false);
            // The divider is placed once the container has the form's size: set earlier, it is scaled with it.
            PerformLayout();
            LogsSplitContainer.SplitterDistance = 220;
        }
    }
}
