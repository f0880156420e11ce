using System;
using System.ComponentModel;
using System.IO;
using System.Media;
using System.Text;
using System.Windows.Forms;

namespace ElveBex.AI
{
    /// <summary>
    /// Сохраняет историю диалога для каждого репозитория сразу после любого изменения рабочей области.
    /// </summary>
    public sealed class AIWorkspaceHistoryStore : IDisposable
    {
        private const string DefaultFolderName = @"LANMERO\AIHistory";
        private readonly AIWorkspace workspace;
        private readonly Func<string> repositoryFileProvider;
        private readonly string storageDirectory;
        private bool disposed;
        private string activeRepositoryFileName;
        private string lastReportedPersistenceError;

        /// <summary>
        /// Создает хранилище и подписывает его на изменения рабочей области.
        /// </summary>
        public AIWorkspaceHistoryStore(
            AIWorkspace workspace,
            Func<string> repositoryFileProvider,
            string historyDirectory = null)
        {
            this.workspace = workspace ?? throw new ArgumentNullException("workspace");
            this.repositoryFileProvider = repositoryFileProvider ?? throw new ArgumentNullException("repositoryFileProvider");
            // A null or blank directory falls back to LANMERO\AIHistory under the local
            // application data folder.
            storageDirectory = string.IsNullOrWhiteSpace(historyDirectory)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), DefaultFolderName)
                : historyDirectory;
            // Every workspace change saves the history. The subscription is removed in Dispose.
            workspace.WorkspaceChanged += Workspace_WorkspaceChanged;
        }

        /// <summary>
        /// Возвращает имя файла текущего репозитория.
        /// </summary>
        public string ActiveRepositoryFileName
        {
            get { return activeRepositoryFileName; }
        }

        /// <summary>
        /// Показывает, есть ли сейчас открытый репозиторий для истории.
        /// </summary>
        public bool HasActiveRepository
        {
            get { return !string.IsNullOrWhiteSpace(activeRepositoryFileName); }
        }

        /// <summary>
        /// Возвращает полный путь к файлу истории текущего репозитория.
        /// </summary>
        public string ActiveHistoryPath
        {
            get { return HasActiveRepository ? GetHistoryPath(activeRepositoryFileName) : null; }
        }

        /// <summary>
        /// Возвращает последнюю ошибку сохранения или чтения истории.
        /// </summary>
        public string LastError { get; private set; }

        /// <summary>
        /// Сообщает, что диалог не удалось сохранить в файл истории.
        /// </summary>
        public event EventHandler<AIHistoryPersistenceErrorEventArgs> PersistenceError;

        /// <summary>
        /// Переключает историю на текущий репозиторий, загружая сохраненный файл при смене источника.
        /// </summary>
        public bool ActivateCurrentRepository()
        {
            ThrowIfDisposed();

            // Only the file name is kept, so repository files with the same name in different
            // folders share one history file.
            string currentRepositoryFileName = GetRepositoryFileName();
            if (string.IsNullOrWhiteSpace(currentRepositoryFileName))
            {
                // История хранится отдельными JSON-файлами, поэтому без источника точки восстановления нет.
                if (string.IsNullOrWhiteSpace(LastError))
                    LastError = "Не задан Globals.ThisAddIn.ClntParameters.RepositoryFile.";
                return false;
            }

            // The same file name with different letter case is the same repository, so nothing is
            // reloaded and the result is false. True means the history source changed.
            if (string.Equals(activeRepositoryFileName, currentRepositoryFileName, StringComparison.OrdinalIgnoreCase))
                return false;

            // The old conversation is saved under the previous name before the switch; after the
            // name changes, the save would write it into the new repository's file.
            SaveActiveHistory();
            activeRepositoryFileName = currentRepositoryFileName;
            workspace.RestoreConversationStore(ReadHistory(currentRepositoryFileName));
            // A failed read leaves LastError set and restores an empty store. Skipping the save
            // then keeps the unreadable file on disk instead of replacing it with empty history.
            if (string.IsNullOrWhiteSpace(LastError))
                SaveActiveHistory();
            return true;
        }

        /// <summary>
        /// Явно записывает текущий диалог в файл истории.
        /// </summary>
        // The workspace changes on the UI thread and on the request's thread: one save at a time (one .tmp file).
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public bool SaveActiveHistory()
        {
            // Returns false without touching LastError, so callers cannot tell this case from a
            // failed write.
            if (disposed || string.IsNullOrWhiteSpace(activeRepositoryFileName))
                return false;

            try
            {
                Directory.CreateDirectory(storageDirectory);
                string historyPath = GetHistoryPath(activeRepositoryFileName);
                // Writing to a temporary file first means a failure during writing leaves the
                // existing history file untouched.
                string temporaryPath = historyPath + ".tmp";
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(
                    workspace.ConversationStore,
                    Newtonsoft.Json.Formatting.Indented);
                // Written as UTF-8 without a byte order mark. Encoding.UTF8 reads it back either
                // way.
                File.WriteAllText(temporaryPath, json, new UTF8Encoding(false));

                // File.Move throws when the target exists, so an existing file is overwritten by
                // copy and the temporary file is then deleted.
                if (File.Exists(historyPath))
                {
                    File.Copy(temporaryPath, historyPath, true);
                    File.Delete(temporaryPath);
                }
                else
                {
                    File.Move(temporaryPath, historyPath);
                }

                LastError = null;
                // Clearing this lets the same error text be reported again if it comes back after
                // a successful save.
                lastReportedPersistenceError = null;
                return true;
            }
            catch (Exception exception)
            {
                // Failures never throw to the caller. A leftover temporary file is overwritten on
                // the next save.
                LastError = exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Сохраняет историю и снимает подписку с рабочей области.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            // Saving must run before disposed is set, because SaveActiveHistory returns false once
            // the store is disposed.
            SaveActiveHistory();
            workspace.WorkspaceChanged -= Workspace_WorkspaceChanged;
            disposed = true;
        }

        private void Workspace_WorkspaceChanged(object sender, EventArgs e)
        {
            bool saved = SaveActiveHistory();
            // The event fires once for each distinct error text, so an error that repeats on every
            // change is reported only once.
            if (!saved && !string.IsNullOrWhiteSpace(LastError)
                && !string.Equals(lastReportedPersistenceError, LastError, StringComparison.Ordinal))
            {
                lastReportedPersistenceError = LastError;
                // Copying to a local keeps a handler removed on another thread from causing a null
                // call.
                EventHandler<AIHistoryPersistenceErrorEventArgs> handler = PersistenceError;
                if (handler != null)
                    handler(this, new AIHistoryPersistenceErrorEventArgs(LastError));
            }
        }

        private AIPanelConversationStore ReadHistory(string repositoryFileName)
        {
            try
            {
                string historyPath = GetHistoryPath(repositoryFileName);
                if (!File.Exists(historyPath))
                {
                    // A missing file is not an error: the repository simply starts with empty
                    // history.
                    LastError = null;
                    return CreateEmptyStore();
                }

                string json = File.ReadAllText(historyPath, Encoding.UTF8);
                AIPanelConversationStore store = Newtonsoft.Json.JsonConvert.DeserializeObject<AIPanelConversationStore>(json);
                LastError = null;
                // Deserializing the JSON text "null" yields null, which is replaced by an empty
                // store.
                return store ?? CreateEmptyStore();
            }
            catch (Exception exception)
            {
                LastError = exception.Message;
                return CreateEmptyStore();
            }
        }

        private string GetRepositoryFileName()
        {
            try
            {
                string repositoryPath = repositoryFileProvider();
                if (string.IsNullOrWhiteSpace(repositoryPath))
                    return null;
                string fileName = Path.GetFileName(repositoryPath.Trim());
                return string.IsNullOrWhiteSpace(fileName) ? null : fileName;
            }
            catch (Exception exception)
            {
                // A failing provider is treated as "no repository", and its message becomes
                // LastError.
                LastError = exception.Message;
                return null;
            }
        }

        private string GetHistoryPath(string repositoryFileName)
        {
            // For example, "a:b.xlsx" becomes "a_b.xlsx.ai-history.json" in the storage directory.
            return Path.Combine(storageDirectory, SanitizeFileName(repositoryFileName) + ".ai-history.json");
        }

        private static AIPanelConversationStore CreateEmptyStore()
        {
            return new AIPanelConversationStore
            {
                LastRole = AIRoleGroup.Information,
                LastThemeName = "Основная"
            };
        }

        private static string SanitizeFileName(string value)
        {
            StringBuilder result = new StringBuilder(value.Length);
            char[] invalidChars = Path.GetInvalidFileNameChars();
            foreach (char character in value)
            {
                // Each invalid character becomes one underscore, so the length is unchanged.
                // Different names can still map to the same file.
                result.Append(Array.IndexOf(invalidChars, character) >= 0 ? '_' : character);
            }
            return result.ToString();
        }

        private void ThrowIfDisposed()
        {
            if (disposed) throw new ObjectDisposedException("AIWorkspaceHistoryStore");
        }
    }

    /// <summary>
    /// Передает пользователю текст ошибки записи истории AI.
    /// </summary>
    public sealed class AIHistoryPersistenceErrorEventArgs : EventArgs
    {
        /// <summary>
        /// Создает аргументы события ошибки истории.
        /// </summary>
        public AIHistoryPersistenceErrorEventArgs(string errorText)
        {
            ErrorText = errorText;
        }

        /// <summary>
        /// Возвращает текст полученной ошибки.
        /// </summary>
        public string ErrorText { get; private set; }
    }

    public class AI_Panel : UserControl
    {
        private Panel ContentPanel;

        /// <summary>
        /// Показывает компактное окно обмена и передает запрос полного окна оболочке.
        /// </summary>
        public AI_Panel()
        {
            InitializeComponent();
            CompactPanel = new AI_Panel_Compact();
            CompactPanel.Dock = DockStyle.Fill;
            ContentPanel.Controls.Add(CompactPanel);
            CompactPanel.ExpandRequested += CompactPanel_ExpandRequested;
        }

        /// <summary>
        /// Возникает, когда пользователь открывает полное окно AI.
        /// </summary>
        public event EventHandler FullRequested;

        /// <summary>
        /// Возвращает компактное окно обмена.
        /// </summary>
        public AI_Panel_Compact CompactPanel { get; private set; }

        /// <summary>
        /// Добавляет текст в активное поле компактного окна.
        /// </summary>
        public void AppendPromptText(string text)
        {
            CompactPanel.AppendPromptText(text);
        }

        /// <summary>
        /// Возвращает текст из активного поля компактного окна.
        /// </summary>
        public string GetActivePromptText()
        {
            return CompactPanel.GetPromptText();
        }

        /// <summary>
        /// Очищает активное поле компактного окна.
        /// </summary>
        public void ClearActivePrompt()
        {
            CompactPanel.ClearPrompt();
        }

        private void CompactPanel_ExpandRequested(object sender, EventArgs e)
        {
            EventHandler handler = FullRequested;
            // Re-raised with the panel as sender, so listeners never see the compact control.
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Освобождает компоненты формы.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Формирует элементы управления формы.
        /// </summary>
        private void InitializeComponent()
        {
            ContentPanel = new Panel();
            SuspendLayout();
            // 
            // ContentPanel
            // 
            ContentPanel.Dock = DockStyle.Fill;
            ContentPanel.Location = new System.Drawing.Point(0, 0);
            ContentPanel.Name = "ContentPanel";
            ContentPanel.Size = new System.Drawing.Size(760, 580);
            ContentPanel.TabIndex = 0;
            // 
            // AI_Panel
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(ContentPanel);
            MinimumSize = new System.Drawing.Size(360, 260);
            Name = "AI_Panel";
            Size = new System.Drawing.Size(760, 580);
            ResumeLayout(false);
        }
    }
}
