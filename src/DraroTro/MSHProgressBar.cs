using System;
using System.Drawing;
using System.Windows.Forms;

namespace ElveBex.DraroTro
{
    /// <summary>
    /// Контроллер показа окна прогресса длительных операций с кнопкой отмены.
    /// <para>Start показывает окно, SetAction выводит текущее действие, IsCanceling сообщает о нажатии "Отмена",
    /// Hide/Unhide прячут окно на время модальных диалогов, Stop закрывает окно.</para>
    /// Операции идут в потоке интерфейса, поэтому окно немодальное, а события окна обрабатываются
    /// при каждом вызове SetAction/IsCanceling (Application.DoEvents); цикл сообщений не нужен.
    /// </summary>
    public class MSHProgressBar
    {
        private ProgressForm Frm = null;
        private bool IsStarted = false;
        private bool IsCancel = false;

        /// <summary>Код операции, переданный в Start</summary>
        public int Mode { get; private set; } = -1;
        /// <summary>Текущее действие, переданное в SetAction</summary>
        public string Action { get; private set; } = null;

        /// <summary>
        /// Запуск показа прогресса операции
        /// </summary>
        /// <param name="Mode">Код операции</param>
        /// <param name="Caption">Заголовок окна (null - заголовок по умолчанию)</param>
        public void Start(int Mode, string Caption = null)
        {
            this.Mode = Mode;
            Action = null;
            IsCancel = false;
            IsStarted = true;
            FormRun(f =>
            {
                f.Text = string.IsNullOrEmpty(Caption) ? "Выполнение операции" : Caption;
                f.ActionLabel.Text = string.Empty;
                f.CancelBtn.Enabled = true;
                f.Show();
            });
            DoEvents();
        }

        /// <summary>
        /// Вывод текущего действия операции
        /// </summary>
        /// <param name="Stage">Этап (код) операции или объект, выполняющий действие</param>
        /// <param name="Action">Текст действия</param>
        public void SetAction(object Stage, string Action)
        {
            this.Action = Action;
            if (IsStarted)
                FormRun(f => f.ActionLabel.Text = Action ?? string.Empty);
            DoEvents();
        }

        /// <summary>
        /// Признак того, что пользователь запросил отмену операции
        /// </summary>
        public bool IsCanceling()
        {
            DoEvents();
            return IsCancel;
        }

        /// <summary>
        /// Прячет окно (например, на время модального диалога)
        /// </summary>
        public void Hide()
        {
            FormRun(f => f.Hide());
        }

        /// <summary>
        /// Снова показывает окно, спрятанное Hide, если операция не остановлена
        /// </summary>
        public void Unhide()
        {
            if (IsStarted)
                FormRun(f => f.Show());
            DoEvents();
        }

        /// <summary>
        /// Окончание операции: окно закрывается
        /// </summary>
        public void Stop()
        {
            IsStarted = false;
            Action = null;
            FormRun(f => f.Hide());
        }

        private void Cancel_Click(object sender, EventArgs e)
        {
            IsCancel = true;
            FormRun(f =>
            {
                f.CancelBtn.Enabled = false;
                f.ActionLabel.Text = "Прерывание операции...";
            });
        }

        /// <summary>
        /// The window is an aid only: when it can't be created or shown (no display), the operation
        /// goes on without it.
        /// </summary>
        private void FormRun(System.Action<ProgressForm> Act)
        {
            try
            {
                if (Frm == null || Frm.IsDisposed)
                {
                    Frm = new ProgressForm();
                    Frm.CancelBtn.Click += Cancel_Click;
                    Frm.FormClosing += (s, e) =>
                    {
                        // Closing the window by the user is a cancel request; the window stays for
                        // the next Start.
                        if (e.CloseReason == CloseReason.UserClosing)
                        {
                            e.Cancel = true;
                            if (IsStarted) Cancel_Click(s, e);
                        }
                    };
                }
                Act(Frm);
                if (Frm.Visible) Frm.Refresh();
            }
            catch (Exception)
            {
            }
        }

        private void DoEvents()
        {
            if (Frm != null && !Frm.IsDisposed && Frm.Visible)
                Application.DoEvents();
        }

        private class ProgressForm : Form
        {
            public readonly Label ActionLabel = new Label();
            public readonly ProgressBar Bar = new ProgressBar();
            public readonly Button CancelBtn = new Button();

            public ProgressForm()
            {
                FormBorderStyle = FormBorderStyle.FixedDialog;
                StartPosition = FormStartPosition.CenterScreen;
                ShowInTaskbar = false;
                MaximizeBox = false;
                MinimizeBox = false;
                TopMost = true;
                ClientSize = new Size(420, 110);

                ActionLabel.Location = new Point(12, 10);
                ActionLabel.Size = new Size(396, 32);
                ActionLabel.AutoEllipsis = true;

                Bar.Location = new Point(12, 46);
                Bar.Size = new Size(396, 18);
                Bar.Style = ProgressBarStyle.Marquee;
                Bar.MarqueeAnimationSpeed = 30;

                CancelBtn.Text = "Отмена";
                CancelBtn.Location = new Point(320, 74);
                CancelBtn.Size = new Size(88, 26);

                Controls.Add(ActionLabel);
                Controls.Add(Bar);
                Controls.Add(CancelBtn);
                CancelButton = CancelBtn;
            }
        }
    }
}
