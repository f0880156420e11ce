using System;
using System.Drawing;
using System.Windows.Forms;
using ElveBex.DraroTro;

namespace ElveBex.OthForms
{
    /// <summary>
    /// Shows the progress text of a Python run while it lasts. With a task id the run is the Web
    /// service task, whose progress is streamed from "{taskmonitor}/{taskId}"; in local mode the
    /// Python process is started here and its output shown. ErrCode and ErrMessage hold the result
    /// of the run when the window closes.
    /// </summary>
    public class StatMonitor : Form
    {
        private readonly ZenviVoPython Py;
        private readonly string TaskId;
        private readonly bool IsLocal;
        private bool IsRunning;

        private TextBox MonitorTextBox;
        private Button CloseButton;

        public int ErrCode { get; private set; } = 0;
        public string ErrMessage { get; private set; } = null;

        public StatMonitor(string Title, ZenviVoPython Py, string TaskId, bool IsLocal)
        {
            this.Py = Py;
            this.TaskId = TaskId;
            this.IsLocal = IsLocal;
            InitializeComponent();
            Text = Title;
        }

        public void AppendText(string Text)
        {
            MonitorTextBox.AppendText(Text);
        }

        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            IsRunning = true;
            CloseButton.Enabled = false;
            (int ErrCode, string ErrMessage) Res;
            try
            {
                if (IsLocal)
                {
                    Res = await Py.StartPythonProcess(this);
                }
                else
                {
                    if (Py.PyParameters == null || !Py.PyParameters.TryGetValue("taskmonitor", out string TaskMonitor)) TaskMonitor = "taskmonitor";
                    Res = await RestAPIWebPy.RestRunMonitor($"{TaskMonitor}/{TaskId}", this);
                }
            }
            catch (Exception ex)
            {
                Res = (1001, ex.Message);
            }
            ErrCode = Res.ErrCode;
            ErrMessage = Res.ErrMessage;
            IsRunning = false;
            CloseButton.Enabled = true;
            if (ErrCode == 0) Close();
            else AppendText(Environment.NewLine + ErrMessage + Environment.NewLine);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The window stays until the run has ended.
            if (IsRunning && e.CloseReason == CloseReason.UserClosing) e.Cancel = true;
            base.OnFormClosing(e);
        }

        private void InitializeComponent()
        {
            MonitorTextBox = new TextBox();
            CloseButton = new Button();
            SuspendLayout();
            MonitorTextBox.Dock = DockStyle.Fill;
            MonitorTextBox.Multiline = true;
            MonitorTextBox.ReadOnly = true;
            MonitorTextBox.ScrollBars = ScrollBars.Both;
            MonitorTextBox.Font = new Font("Consolas", 9F);
            MonitorTextBox.Name = "MonitorTextBox";
            CloseButton.Dock = DockStyle.Bottom;
            CloseButton.Text = "Закрыть";
            CloseButton.Name = "CloseButton";
            CloseButton.Click += (s, e) => Close();
            ClientSize = new Size(640, 400);
            Controls.Add(MonitorTextBox);
            Controls.Add(CloseButton);
            StartPosition = FormStartPosition.CenterScreen;
            Name = "StatMonitor";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
