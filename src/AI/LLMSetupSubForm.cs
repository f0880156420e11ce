/*
 * Edits a list of LLM connection profiles and one shared knowledge-base path in a working copy,
 * and writes them back to an LLMProfileStore only when SaveSettings succeeds. The list box
 * selection decides both which profile the editor shows and which profile is the current LLM, so
 * the two ids normally move together. Every switch, add, save, test or validate first flushes the
 * editor text into the profile it was showing, through SaveEditorToProfile. The _updatingControls
 * flag is raised around each programmatic change to the list, text boxes or checkbox, so that
 * their event handlers ignore changes the code makes itself. A store must be supplied, by
 * constructor or InitializeStore, before any profiles are loaded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace ElveBex.AI
{
    public partial class LLMSetupSubForm : UserControl
    {
        /// <summary>
        /// Working copy of the profiles; edits and deletions change it directly and reach the store
        /// only through ReplaceAll in SaveSettings.
        /// </summary>
        private readonly List<LLMProfile> _profiles = new List<LLMProfile>();
        private LLMProfileStore _store;
        /// <summary>
        /// Reentrancy guard: while true, the list, text box and checkbox handlers return early, so
        /// programmatic updates do not flush the editor or overwrite profile values.
        /// </summary>
        private bool _updatingControls;
        /// <summary>
        /// Id of the profile whose values are currently in the editor; SaveEditorToProfile writes
        /// the editor text back to this profile.
        /// </summary>
        private string _selectedProfileId;
        private string _activeProfileId;
        /// <summary>
        /// Knowledge-base path as last loaded or saved, used only to decide whether to show the
        /// restart notice after saving.
        /// </summary>
        private string _originalKnowledgeBasePath;

        public LLMSetupSubForm()
        {
            InitializeComponent();
            InitializeHelpToolTips();
        }

        /// <summary>
        /// The designer part never assigns components, so it is created here; adding the tooltip to
        /// it means Dispose releases the tooltip together with the form.
        /// </summary>
        private void InitializeHelpToolTips()
        {
            if (components == null)
                components = new System.ComponentModel.Container();

            var tooltip = new ToolTip(components)
            {
                InitialDelay = 400,
                ReshowDelay = 120,
                AutoPopDelay = 20000,
                ShowAlways = true
            };

            tooltip.SetToolTip(ProfilesListBox,
                "Выделенная строка определяет текущую LLM для ИИ-помощника АЭТ и профиль для редактирования.");
            tooltip.SetToolTip(NameTextBox,
                "Понятное название профиля для выбора в списке.");
            tooltip.SetToolTip(BaseUrlTextBox,
                "Адрес сервера LLM. Например, базовый URL API выбранного провайдера.");
            tooltip.SetToolTip(ApiUrlTextBox,
                "Путь к методу чата в API LLM, обычно chat/completions.");
            tooltip.SetToolTip(ModelTextBox,
                "Имя или идентификатор модели, как его указывает провайдер LLM.");
            tooltip.SetToolTip(ApiKeyEnvironmentTextBox,
                "Необязательное имя переменной окружения с API-ключом. Оставьте пустым для LLM без авторизации; сам секрет сюда не вводится.");
            tooltip.SetToolTip(CheckEnvironmentButton,
                "Проверить наличие заданной переменной окружения.");
            tooltip.SetToolTip(AddEnvironmentButton,
                "Открыть диалог добавления переменной окружения с API-ключом.");
            tooltip.SetToolTip(KnowledgeBasePathTextBox,
                "Выберите существующий файл базы знаний АЭТ. Он используется всеми профилями LLM.");
            tooltip.SetToolTip(BrowseKnowledgeBaseButton,
                "Выбрать файл базы знаний на компьютере.");
            tooltip.SetToolTip(TestLLMButton,
                "Отправить проверочный запрос текущей LLM и проверить её ответ.");
            tooltip.SetToolTip(MinimizeTokensCheckBox,
                "Использовать режим уменьшения объёма передаваемых в LLM данных, если он предусмотрен.");
        }

        /// <summary>
        /// Chains to the parameterless constructor so the designer controls exist before
        /// LoadProfiles fills them.
        /// </summary>
        public LLMSetupSubForm(LLMProfileStore store) : this()
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
            LoadProfiles();
        }

        /// <summary>
        /// Binds a control built with the parameterless constructor to a store; calling it again
        /// reloads from the store and discards unsaved edits.
        /// </summary>
        public void InitializeStore(LLMProfileStore store)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
            LoadProfiles();
        }

        /// <summary>
        /// Flushes the editor, then compares the knowledge-base path (case-sensitive), the active
        /// id (case-insensitive) and the whole profile list serialized to JSON, so any changed
        /// property or changed order counts as pending. A change only in the letter case of the
        /// path counts here but does not trigger the restart notice in SaveSettings.
        /// </summary>
        public bool HasPendingChanges()
        {
            if (_store == null) return false;
            SaveEditorToProfile(_selectedProfileId);
            var parameters = _store.GetParameters();
            var savedKnowledgeBasePath = parameters?.KnowledgeBasePath;
            var editorKnowledgeBasePath = (KnowledgeBasePathTextBox.Text ?? string.Empty).Trim();
            if (!string.Equals(savedKnowledgeBasePath ?? string.Empty, editorKnowledgeBasePath, StringComparison.Ordinal)
                || !string.Equals(parameters?.ActiveProfileId ?? string.Empty, _activeProfileId ?? string.Empty,
                    StringComparison.OrdinalIgnoreCase))
                return true;

            var saved = JToken.FromObject(parameters?.Profiles ?? new List<LLMProfile>());
            var current = JToken.FromObject(_profiles);
            return !JToken.DeepEquals(saved, current);
        }

        /// <summary>
        /// With allowIncomplete true, profile validation and the knowledge-base file check are both
        /// skipped, so for example an empty path or a profile without a model is still written to
        /// the store.
        /// </summary>
        public bool SaveSettings(bool allowIncomplete = false)
        {
            if (_store == null)
                return false;

            SaveEditorToProfile(_selectedProfileId);
            var error = allowIncomplete ? null : ValidateProfiles();
            if (!string.IsNullOrWhiteSpace(error))
            {
                MessageBox.Show(this, error, "Настройка LLM", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            var knowledgeBasePath = (KnowledgeBasePathTextBox.Text ?? string.Empty).Trim();
            if (!allowIncomplete && (string.IsNullOrWhiteSpace(knowledgeBasePath) || !File.Exists(knowledgeBasePath)))
            {
                MessageBox.Show(this, "Укажите существующий файл базы знаний.",
                    "Настройка LLM", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                KnowledgeBasePathTextBox.Focus();
                return false;
            }

            _store.ReplaceAll(_profiles, _activeProfileId, knowledgeBasePath);
            // The comparison ignores case, so C:\KB.sqlite and c:\kb.sqlite count as the same file
            // and show no notice.
            if (!string.Equals(_originalKnowledgeBasePath ?? string.Empty, knowledgeBasePath, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this, "Новая база знаний будет подключена при следующем запуске АЭТ.",
                    "Настройка LLM", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            _originalKnowledgeBasePath = knowledgeBasePath;
            return true;
        }

        /// <summary>
        /// Runs the same checks as a full save, then sends a health check to the current profile;
        /// it returns true only when the LLM answers, and it never writes to the store.
        /// </summary>
        public async Task<bool> ValidateConfigurationAsync()
        {
            if (_store == null)
                return false;

            SaveEditorToProfile(_selectedProfileId);
            var error = ValidateProfiles();
            if (!string.IsNullOrWhiteSpace(error))
            {
                MessageBox.Show(this, error, "Настройка ИИ", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            var knowledgeBasePath = (KnowledgeBasePathTextBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(knowledgeBasePath) || !File.Exists(knowledgeBasePath))
            {
                MessageBox.Show(this, "Выберите существующий файл базы знаний.",
                    "Настройка ИИ", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                KnowledgeBasePathTextBox.Focus();
                return false;
            }

            TestLLMButton.Enabled = false;
            try
            {
                // A fresh client with default configuration is built for each check and then
                // configured from the working-copy profile, so unsaved edits are what gets tested.
                using (var client = new AIClient(new AIClientConfig(), null))
                {
                    client.ApplyLLMProfile(FindProfile(_activeProfileId));
                    if (await client.HealthCheckAsync()) return true;
                }
                MessageBox.Show(this, "Текущая LLM не ответила на проверочный запрос. Раздел не может быть завершён.",
                    "Настройка ИИ", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Ошибка проверки LLM: " + ex.Message,
                    "Настройка ИИ", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                TestLLMButton.Enabled = true;
            }
            return false;
        }

        public bool HasStore => _store != null;
        /// <summary>
        /// Replaces the working copy with the store's profiles; if the stored active id matches no
        /// profile, the first profile becomes active. The selected id is cleared first so a later
        /// flush cannot write old editor text into a newly loaded profile; with an empty list
        /// SelectProfile is skipped and the editor is not reloaded.
        /// </summary>
        private void LoadProfiles()
        {
            _selectedProfileId = null;
            _profiles.Clear();
            _profiles.AddRange(_store.GetProfiles());
            _activeProfileId = _store.ActiveProfileId;
            if (FindProfile(_activeProfileId) == null && _profiles.Count > 0)
                _activeProfileId = _profiles[0].Id;
            var parameters = _store.GetParameters();
            _originalKnowledgeBasePath = parameters?.KnowledgeBasePath;
            KnowledgeBasePathTextBox.Text = _originalKnowledgeBasePath ?? string.Empty;

            RefreshProfileLists(_activeProfileId);
            if (_profiles.Count > 0)
                SelectProfile(_activeProfileId);
            UpdateTokenMinimizationCheckBox();
        }

        /// <summary>
        /// The outgoing profile is flushed before the ids change, because afterwards the editor
        /// would be written into the newly selected profile instead.
        /// </summary>
        private void ProfilesListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_updatingControls)
                return;

            SaveEditorToProfile(_selectedProfileId);
            if (ProfilesListBox.SelectedItem is LLMProfile profile)
            {
                _selectedProfileId = profile.Id;
                _activeProfileId = profile.Id;
            }
            else
            {
                _selectedProfileId = null;
                _activeProfileId = null;
            }
            LoadProfileToEditor(ProfilesListBox.SelectedItem as LLMProfile);
            UpdateTokenMinimizationCheckBox();
        }

        /// <summary>
        /// Writes straight into the active profile, since SaveEditorToProfile does not copy this
        /// flag; a change is therefore kept in the working copy at once.
        /// </summary>
        private void MinimizeTokensCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            if (_updatingControls)
                return;

            var selectedProfile = FindProfile(_activeProfileId);
            if (selectedProfile != null)
                selectedProfile.MinimizeTokens = MinimizeTokensCheckBox.Checked;
        }

        /// <summary>
        /// Disables the checkbox when no profile is active; the guard stops setting Checked from
        /// re-entering the handler above.
        /// </summary>
        private void UpdateTokenMinimizationCheckBox()
        {
            var selectedProfile = FindProfile(_activeProfileId);
            _updatingControls = true;
            try
            {
                MinimizeTokensCheckBox.Enabled = selectedProfile != null;
                MinimizeTokensCheckBox.Checked = selectedProfile != null && selectedProfile.MinimizeTokens;
            }
            finally
            {
                _updatingControls = false;
            }
        }

        /// <summary>
        /// The current editor is flushed before the new profile takes over the editor. The new
        /// profile gets a 32-digit hex GUID id and an empty Base URL and Model, so ValidateProfiles
        /// rejects it until those are filled in.
        /// </summary>
        private void AddProfileButton_Click(object sender, EventArgs e)
        {
            SaveEditorToProfile(_selectedProfileId);
            var profile = new LLMProfile
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = "Новая LLM",
                BaseUrl = string.Empty,
                ApiUrl = "chat/completions",
                Model = string.Empty,
                ApiKeyEnvironmentVariable = "ELVEBEX_AI_API_KEY",
                MinimizeTokens = false
            };
            _profiles.Add(profile);
            _activeProfileId = profile.Id;
            RefreshProfileLists(profile.Id);
            SelectProfile(profile.Id);
            NameTextBox.Focus();
            NameTextBox.SelectAll();
        }

        /// <summary>
        /// The last remaining profile cannot be deleted. After removal the neighbour at the same
        /// position is selected, or the new last one: deleting index 2 of 3 gives Math.Min(2, 1) =
        /// 1, while deleting index 0 of 3 selects the former index 1, now at 0.
        /// </summary>
        private void DeleteProfileButton_Click(object sender, EventArgs e)
        {
            var profile = FindProfile(_selectedProfileId);
            if (profile == null) return;
            if (_profiles.Count <= 1)
            {
                MessageBox.Show("Должен остаться хотя бы один профиль LLM.",
                    "Настройка LLM", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var answer = MessageBox.Show("Удалить профиль '" + profile.Name + "'?",
                "Настройка LLM", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (answer != DialogResult.Yes) return;

            var index = _profiles.IndexOf(profile);
            _profiles.Remove(profile);
            var nextIndex = Math.Min(index, _profiles.Count - 1);
            var nextProfileId = _profiles[nextIndex].Id;
            _activeProfileId = nextProfileId;
            // SelectProfile below assigns both ids again for the chosen neighbour.
            _selectedProfileId = null;
            RefreshProfileLists(nextProfileId);
            SelectProfile(nextProfileId);
        }

        private void CheckEnvironmentButton_Click(object sender, EventArgs e)
        {
            UpdateApiKeyStatus(true);
        }

        /// <summary>
        /// Skipped while the editor is being filled; LoadProfileToEditor refreshes the status once
        /// itself when it finishes.
        /// </summary>
        private void ApiKeyEnvironmentTextBox_TextChanged(object sender, EventArgs e)
        {
            if (!_updatingControls) UpdateApiKeyStatus(false);
        }

        /// <summary>
        /// Opens the file dialog at the current path when there is one; a relative path is resolved
        /// against the process's working directory.
        /// </summary>
        private void BrowseKnowledgeBaseButton_Click(object sender, EventArgs e)
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = "Выбор базы знаний ИИ";
                dialog.Filter = "SQLite база знаний (*.sqlite)|*.sqlite|Все файлы (*.*)|*.*";
                dialog.CheckFileExists = true;
                dialog.Multiselect = false;
                var currentPath = (KnowledgeBasePathTextBox.Text ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(currentPath))
                {
                    try
                    {
                        // GetFullPath throws on malformed paths; the empty catch just lets the
                        // dialog open at its default location.
                        var fullPath = Path.GetFullPath(currentPath);
                        dialog.InitialDirectory = Path.GetDirectoryName(fullPath);
                        dialog.FileName = Path.GetFileName(fullPath);
                    }
                    catch
                    {
                    }
                }

                if (dialog.ShowDialog(this) == DialogResult.OK)
                    KnowledgeBasePathTextBox.Text = dialog.FileName;
            }
        }

        /// <summary>
        /// A null profile clears the fields and disables the settings group; Delete is enabled only
        /// when at least two profiles exist, matching the check in DeleteProfileButton_Click.
        /// </summary>
        private void LoadProfileToEditor(LLMProfile profile)
        {
            _updatingControls = true;
            try
            {
                var hasProfile = profile != null;
                SettingsGroupBox.Enabled = hasProfile;
                DeleteProfileButton.Enabled = hasProfile && _profiles.Count > 1;
                NameTextBox.Text = profile?.Name ?? string.Empty;
                BaseUrlTextBox.Text = profile?.BaseUrl ?? string.Empty;
                ApiUrlTextBox.Text = profile?.ApiUrl ?? string.Empty;
                ModelTextBox.Text = profile?.Model ?? string.Empty;
                ApiKeyEnvironmentTextBox.Text = profile?.ApiKeyEnvironmentVariable ?? string.Empty;
            }
            finally
            {
                _updatingControls = false;
            }
            UpdateApiKeyStatus(false);
        }

        /// <summary>
        /// Copies trimmed editor text into the profile with that id; a null or unknown id does
        /// nothing. MinimizeTokens is not touched here, because its handler writes it directly.
        /// </summary>
        private void SaveEditorToProfile(string profileId)
        {
            var profile = FindProfile(profileId);
            if (profile == null) return;
            profile.Name = (NameTextBox.Text ?? string.Empty).Trim();
            profile.BaseUrl = (BaseUrlTextBox.Text ?? string.Empty).Trim();
            profile.ApiUrl = (ApiUrlTextBox.Text ?? string.Empty).Trim();
            profile.Model = (ModelTextBox.Text ?? string.Empty).Trim();
            profile.ApiKeyEnvironmentVariable = (ApiKeyEnvironmentTextBox.Text ?? string.Empty).Trim();
        }

        private string ValidateProfiles()
        {
            if (_profiles.Count == 0)
                return "Добавьте хотя бы один профиль LLM.";
            if (FindProfile(_activeProfileId) == null)
                return "Выберите текущую LLM в списке «Настроенные LLM».";
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var profile in _profiles)
            {
                if (string.IsNullOrWhiteSpace(profile.Name)) return "У каждого профиля должно быть наименование.";
                if (!names.Add(profile.Name.Trim())) return "Наименования профилей LLM должны быть уникальными: " + profile.Name;
                Uri uri;
                if (string.IsNullOrWhiteSpace(profile.BaseUrl) || !Uri.TryCreate(profile.BaseUrl, UriKind.Absolute, out uri)
                    || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                    return "Для профиля «" + profile.Name + "» задайте корректный HTTP/HTTPS Base URL.";
                if (string.IsNullOrWhiteSpace(profile.ApiUrl)) return "Для профиля «" + profile.Name + "» задайте Chat API URL.";
                if (string.IsNullOrWhiteSpace(profile.Model)) return "Для профиля «" + profile.Name + "» задайте Model.";
            }
            return null;
        }

        /// <summary>
        /// Resetting DataSource to null before binding the same list again makes the list box
        /// re-read the list, so added and removed profiles appear. The guard stops the selection
        /// events raised by rebinding from flushing the editor or changing the ids.
        /// </summary>
        private void RefreshProfileLists(string preferredSelectionId)
        {
            _updatingControls = true;
            try
            {
                ProfilesListBox.DataSource = null;
                ProfilesListBox.DataSource = _profiles;
                var selected = FindProfile(preferredSelectionId);
                if (selected != null) ProfilesListBox.SelectedItem = selected;
            }
            finally
            {
                _updatingControls = false;
            }
        }

        /// <summary>
        /// Selects the profile in the list under the guard and then does by hand what the selection
        /// handler would do, without flushing first; callers flush the editor themselves before
        /// calling. An unknown id leaves everything unchanged.
        /// </summary>
        private void SelectProfile(string profileId)
        {
            var profile = FindProfile(profileId);
            if (profile == null) return;
            _updatingControls = true;
            try { ProfilesListBox.SelectedItem = profile; }
            finally { _updatingControls = false; }
            _selectedProfileId = profile.Id;
            _activeProfileId = profile.Id;
            LoadProfileToEditor(profile);
            UpdateTokenMinimizationCheckBox();
        }

        /// <summary>
        /// Ids match ignoring case; a null or blank id always yields null.
        /// </summary>
        private LLMProfile FindProfile(string profileId)
        {
            if (string.IsNullOrWhiteSpace(profileId)) return null;
            return _profiles.FirstOrDefault(p => string.Equals(p.Id, profileId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Tests the active profile from the working copy after flushing the editor, so unsaved
        /// settings are tried. The button is disabled while the request runs and re-enabled in
        /// finally, even when the check throws.
        /// </summary>
        private async void TestLLMButton_Click(object sender, EventArgs e)
        {
            SaveEditorToProfile(_selectedProfileId);
            var profile = FindProfile(_activeProfileId);
            if (profile == null)
            {
                MessageBox.Show(this, "Выберите текущую LLM.", "Проверка LLM");
                return;
            }
            TestLLMButton.Enabled = false;
            try
            {
                using (var client = new AIClient(new AIClientConfig(), null))
                {
                    client.ApplyLLMProfile(profile);
                    var ok = await client.HealthCheckAsync();
                    MessageBox.Show(this, ok ? "Выбранная LLM ответила на проверочный запрос." : "LLM не ответила. Проверьте адрес, ключ и модель.", "Проверка LLM", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Проверка LLM", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { TestLLMButton.Enabled = true; }
        }
        /// <summary>
        /// The status is refreshed explicitly because TextChanged does not fire when the dialog
        /// returns the name already in the box, for example after creating a value for that same
        /// variable.
        /// </summary>
        private void AddEnvironmentButton_Click(object sender, EventArgs e)
        {
            var created = LLMEnvironmentKeyDialog.ShowEditor(this, ApiKeyEnvironmentTextBox.Text);
            if (!string.IsNullOrWhiteSpace(created)) { ApiKeyEnvironmentTextBox.Text = created; UpdateApiKeyStatus(false); }
        }

        /// <summary>
        /// An empty variable name means no authorization and is shown in green; otherwise the
        /// variable counts as found only if it resolves to a non-blank value, which is never
        /// displayed. The message box appears only when the user presses the check button.
        /// </summary>
        private void UpdateApiKeyStatus(bool showMessage)
        {
            var name = (ApiKeyEnvironmentTextBox.Text ?? string.Empty).Trim();
            var value = LLMApiKeyResolver.Resolve(name);
            var exists = !string.IsNullOrWhiteSpace(value);
            ApiKeyStatusLabel.Text = string.IsNullOrWhiteSpace(name) ? "Ключ не требуется (без авторизации)" : exists ? "Переменная найдена" : "Переменная не найдена";
            ApiKeyStatusLabel.ForeColor = exists || string.IsNullOrWhiteSpace(name) ? Color.DarkGreen : Color.DarkRed;
            if (showMessage) MessageBox.Show(string.IsNullOrWhiteSpace(name) ? "Имя переменной не задано. Запросы к LLM будут отправляться без API-ключа." : exists ? "Переменная окружения Windows найдена. Значение ключа в интерфейсе не отображается." : "Переменная окружения Windows '" + name + "' не найдена.", "API key", MessageBoxButtons.OK, exists || string.IsNullOrWhiteSpace(name) ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
    }
}
