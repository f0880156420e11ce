using System;
using System.Drawing;
using System.Windows.Forms;

namespace ElveBex.OthForms
{
    /// <summary>
    /// Вход во внешний ресурс (Web-сервис, БД): сервер (строка соединения), пользователь и пароль.
    /// После ShowDialog при IsEnter = true введенные значения в Server, User, Password.
    /// </summary>
    public class ExternLogin : Form
    {
        public bool IsEnter { get; private set; } = false;
        public string Server { get; private set; }
        public string User { get; private set; }
        public string Password { get; private set; }

        private TextBox ServerTextBox;
        private TextBox UserTextBox;
        private TextBox PasswordTextBox;
        private Button EnterButton;
        private Button CancelBtn;

        public ExternLogin(string Server, string User, string Password = null)
        {
            this.Server = Server;
            this.User = User;
            this.Password = Password;
            InitializeComponent();
            ServerTextBox.Text = Server ?? string.Empty;
            UserTextBox.Text = User ?? string.Empty;
            PasswordTextBox.Text = Password ?? string.Empty;
            // The cursor goes to the first empty field.
            ActiveControl = string.IsNullOrEmpty(Server) ? ServerTextBox : string.IsNullOrEmpty(User) ? UserTextBox : PasswordTextBox;
        }

        private void EnterButton_Click(object sender, EventArgs e)
        {
            Server = ServerTextBox.Text;
            User = UserTextBox.Text;
            Password = PasswordTextBox.Text;
            IsEnter = true;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            IsEnter = false;
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void InitializeComponent()
        {
            ServerTextBox = new TextBox();
            UserTextBox = new TextBox();
            PasswordTextBox = new TextBox { UseSystemPasswordChar = true };
            EnterButton = new Button { Text = "Войти" };
            CancelBtn = new Button { Text = "Отмена" };

            Label ServerLabel = new Label { Text = "Сервер:", Location = new Point(12, 15), AutoSize = true };
            Label UserLabel = new Label { Text = "Пользователь:", Location = new Point(12, 45), AutoSize = true };
            Label PasswordLabel = new Label { Text = "Пароль:", Location = new Point(12, 75), AutoSize = true };

            ServerTextBox.Location = new Point(110, 12);
            ServerTextBox.Size = new Size(300, 22);
            UserTextBox.Location = new Point(110, 42);
            UserTextBox.Size = new Size(300, 22);
            PasswordTextBox.Location = new Point(110, 72);
            PasswordTextBox.Size = new Size(300, 22);

            EnterButton.Location = new Point(234, 108);
            EnterButton.Size = new Size(85, 27);
            EnterButton.Click += EnterButton_Click;
            CancelBtn.Location = new Point(325, 108);
            CancelBtn.Size = new Size(85, 27);
            CancelBtn.Click += CancelButton_Click;

            Controls.AddRange(new Control[] { ServerLabel, UserLabel, PasswordLabel, ServerTextBox, UserTextBox, PasswordTextBox, EnterButton, CancelBtn });
            AcceptButton = EnterButton;
            CancelButton = CancelBtn;
            ClientSize = new Size(424, 147);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Вход";
        }
    }
}
