using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElveBex.DraroTro;
using ElveBex.MSHData;
using ElveBex.ZENVIVOReporting;

namespace ElveBex
{
    /// <summary>
    /// Management of the result storage of the development model (MSHStorage): the connection
    /// used as storage is chosen from the client's connections, or a local SQLite storage file is
    /// created next to the repository; the storage can be switched off, checked, its structure
    /// updated, its versions synchronised and its dictionaries refreshed.
    /// </summary>
    public class StorageManager : Form
    {
        private Label StorageLabel;
        private ComboBox ConnectionsComboBox;
        private Button ApplyButton;
        private Button CreateSQLiteButton;
        private Button DisableButton;
        private Button CheckButton;
        private Button StructureButton;
        private Button VersionsButton;
        private Button DictionariesButton;
        private TextBox StatusTextBox;

        public StorageManager()
        {
            InitializeComponent();
            RefreshState();
        }

        private MSHStorage GetStorage(out string ErrMessage)
        {
            ErrMessage = null;
            if (Globals.ThisAddIn == null || Globals.ThisAddIn.RepositoryDev == null)
            {
                ErrMessage = "Не загружен репозиторий разработки";
                return null;
            }
            Globals.ThisAddIn.TryGetStorage(Globals.ThisAddIn.RepositoryDev, out MSHStorage storage, out ErrMessage);
            return storage;
        }

        private void RefreshState()
        {
            MSHStorage storage = GetStorage(out string ErrMessage);
            ConnectionsComboBox.Items.Clear();
            var connections = Globals.ThisAddIn?.ClntParameters?.DBConParameters;
            if (connections != null)
                foreach (var parameters in connections.Where(p => p != null && !string.IsNullOrWhiteSpace(p.DBCode)))
                {
                    int index = ConnectionsComboBox.Items.Add(new StorageConnectionListItem(parameters));
                    if (storage != null && string.Equals(parameters.DBCode, storage.DBCode, StringComparison.OrdinalIgnoreCase))
                        ConnectionsComboBox.SelectedIndex = index;
                }
            StorageLabel.Text = storage != null && storage.IsStorage()
                ? "Хранилище результатов: " + storage.DBCode
                : "Хранилище результатов не подключено";
            bool isStorage = storage != null && storage.IsStorage();
            DisableButton.Enabled = CheckButton.Enabled = StructureButton.Enabled = VersionsButton.Enabled = DictionariesButton.Enabled = isStorage;
            if (ErrMessage != null) ShowStatus(ErrMessage);
        }

        private void ShowStatus(string Text)
        {
            StatusTextBox.AppendText(DateTime.Now.ToLongTimeString() + " " + Text + Environment.NewLine);
        }

        /// <summary>
        /// Runs one storage action, reports its result and refreshes the window.
        /// </summary>
        private void RunAction(string Name, Func<MSHStorage, (int Code, string Message)> Action)
        {
            MSHStorage storage = GetStorage(out string ErrMessage);
            if (storage == null)
            {
                ShowStatus(Name + ": " + ErrMessage);
                return;
            }
            (int Code, string Message) result;
            Cursor = Cursors.WaitCursor;
            try
            {
                result = Action(storage);
            }
            catch (Exception ex)
            {
                result = (1001, ex.Message);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
            ShowStatus(Name + ": " + (result.Code == 0 ? "выполнено" : "ошибка " + result.Code + " " + result.Message));
            RefreshState();
        }

        private void ApplyButton_Click(object sender, EventArgs e)
        {
            if (!(ConnectionsComboBox.SelectedItem is StorageConnectionListItem item)) return;
            RunAction("Подключение хранилища " + item.Parameters.DBCode, storage =>
            {
                storage.DBCode = item.Parameters.DBCode;
                int rc = storage.SaveStorageSetup(out string err);
                if (rc == 0) rc = storage.UpdateStorageStructureOpn(Globals.ThisAddIn.RepositoryDev, out err);
                return (rc, err);
            });
        }

        private void CreateSQLiteButton_Click(object sender, EventArgs e)
        {
            RunAction("Создание SQLite-хранилища", storage => (storage.CreateSQLiteStorageConnection(out string err), err));
        }

        private void DisableButton_Click(object sender, EventArgs e)
        {
            if (!MShMessage.Question("Отключить хранилище результатов?", "Подтверждение")) return;
            RunAction("Отключение хранилища", storage => (storage.DisableStorage(out string err), err));
        }

        private void CheckButton_Click(object sender, EventArgs e)
        {
            RunAction("Проверка подключения", storage => (storage.CheckStorageConnection(out string err), err));
        }

        private void StructureButton_Click(object sender, EventArgs e)
        {
            RunAction("Обновление структуры", storage => (storage.UpdateStorageStructureOpn(Globals.ThisAddIn.RepositoryDev, out string err), err));
        }

        private void VersionsButton_Click(object sender, EventArgs e)
        {
            RunAction("Синхронизация версий", storage => (storage.SyncStorageVersionsOpn(out string err), err));
        }

        private void DictionariesButton_Click(object sender, EventArgs e)
        {
            RunAction("Обновление справочников", storage => (storage.RefreshDictionariesOpn(Globals.ThisAddIn.RepositoryAdmin, out string err), err));
        }

        private static Button CreateButton(string Name, string Text, int Top, EventHandler Click)
        {
            Button button = new Button();
            button.Name = Name;
            button.Text = Text;
            button.Location = new Point(12, Top);
            button.Size = new Size(220, 26);
            button.Click += Click;
            return button;
        }

        private void InitializeComponent()
        {
            StorageLabel = new Label();
            ConnectionsComboBox = new ComboBox();
            StatusTextBox = new TextBox();
            SuspendLayout();
            StorageLabel.AutoSize = true;
            StorageLabel.Location = new Point(12, 12);
            StorageLabel.Name = "StorageLabel";
            ConnectionsComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            ConnectionsComboBox.Location = new Point(12, 36);
            ConnectionsComboBox.Size = new Size(440, 21);
            ConnectionsComboBox.Name = "ConnectionsComboBox";
            ApplyButton = CreateButton("ApplyButton", "Подключить выбранное", 66, ApplyButton_Click);
            CreateSQLiteButton = CreateButton("CreateSQLiteButton", "Создать SQLite-хранилище", 96, CreateSQLiteButton_Click);
            DisableButton = CreateButton("DisableButton", "Отключить хранилище", 126, DisableButton_Click);
            CheckButton = CreateButton("CheckButton", "Проверить подключение", 156, CheckButton_Click);
            StructureButton = CreateButton("StructureButton", "Обновить структуру", 186, StructureButton_Click);
            VersionsButton = CreateButton("VersionsButton", "Синхронизировать версии", 216, VersionsButton_Click);
            DictionariesButton = CreateButton("DictionariesButton", "Обновить справочники", 246, DictionariesButton_Click);
            StatusTextBox.Location = new Point(240, 66);
            StatusTextBox.Size = new Size(212, 206);
            StatusTextBox.Multiline = true;
            StatusTextBox.ReadOnly = true;
            StatusTextBox.ScrollBars = ScrollBars.Vertical;
            StatusTextBox.Name = "StatusTextBox";
            ClientSize = new Size(464, 284);
            Controls.AddRange(new Control[] { StorageLabel, ConnectionsComboBox, ApplyButton, CreateSQLiteButton, DisableButton, CheckButton, StructureButton, VersionsButton, DictionariesButton, StatusTextBox });
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Хранилище результатов";
            Name = "StorageManager";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
