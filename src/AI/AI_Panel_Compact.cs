/*
 * A compact chat panel for the AI assistant that renders one history entry at a time and turns
 * every user command into an event; it keeps no conversation logic of its own. The host pushes
 * state in through the Set methods (role title, themes, models, thinking mode, current entry,
 * pending files, busy and status), and user actions come back out through the events. While those
 * methods write to combo boxes and the checkbox, the shared _updatingControls flag stops the
 * change handlers from echoing host updates back as user choices. The prompt box shows placeholder
 * text that is stored as its real Text, so every read goes through IsPromptPlaceholder. During
 * streaming, FillConversationText may record _progressRanges, and UpdateRequestProgress then
 * patches those ranges in place instead of redrawing the whole box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ElveBex.AI
{
    public partial class AI_Panel_Compact : UserControl
    {
        /// <summary>
        /// True only while host-driven updates write control values, so SelectedIndexChanged and
        /// CheckedChanged handlers return without raising ThemeChanged, ModelChanged or
        /// ThinkingModeChanged.
        /// </summary>
        private bool _updatingControls;
        /// <summary>
        /// The entry on screen; UpdateRequestProgress matches progress against its Id and writes
        /// the streamed text into its Response.
        /// </summary>
        private AIPanelHistoryEntry _currentEntry;
        /// <summary>
        /// Non-null only after FillConversationText rendered a Thinking entry through
        /// AIProgressRichTextUpdater; every redraw resets it first.
        /// </summary>
        private AIProgressTextRanges _progressRanges;
        /// <summary>
        /// Compared ordinally with the box text, so a prompt typed to match it exactly is treated
        /// as empty.
        /// </summary>
        private const string PromptPlaceholder = "Спросите ИИ";

        public AI_Panel_Compact()
        {
            InitializeComponent();

            ConfigureCommandLabel(ExpandLabel);
            ConfigureCommandLabel(PrevLabel);
            ConfigureCommandLabel(NextLabel);
            ConfigureCommandLabel(CopyCurrentLabel);
            ConfigureCommandLabel(AddFileLabel);
            ConfigureCommandLabel(CopyPromptLabel);
            ConfigureCommandLabel(SendLabel);
            ConfigureCommandLabel(StopLabel);
            ConfigureCommandLabel(NewThemeLabel);
            ConfigureCommandLabel(ClearContextLabel);
            ConfigureCommandLabel(LLMSetupLabel);

            RequestTextBox.Enter += RequestTextBox_Enter;
            RequestTextBox.Leave += RequestTextBox_Leave;
            RequestTextBox.KeyDown += RequestTextBox_KeyDown;
            RequestTextBox.ShortcutRequested += RequestTextBox_ShortcutRequested;
            // Grey because the designer starts the box with the placeholder text, so the control
            // opens in placeholder state.
            RequestTextBox.ForeColor = SystemColors.ControlDarkDark;
            ConversationRichTextBox.DetectUrls = true;
        }
        /// <summary>
        /// Matches the title by case-insensitive substring in a fixed order, and the first match
        /// wins; a title containing both the administration and development words shows
        /// administration mode. A null or blank title falls back to user mode, and any other
        /// unmatched title is shown unchanged.
        /// </summary>
        public void SetRoleTitle(string title)
        {
            if (RoleTitleLabel == null)
                return;

            var value = title ?? string.Empty;
            if (value.IndexOf("Администрирование", StringComparison.OrdinalIgnoreCase) >= 0)
                RoleTitleLabel.Text = "Режим администрирование";
            else if (value.IndexOf("Разработка", StringComparison.OrdinalIgnoreCase) >= 0)
                RoleTitleLabel.Text = "Режим разработка";
            else if (value.IndexOf("пользователя", StringComparison.OrdinalIgnoreCase) >= 0)
                RoleTitleLabel.Text = "Режим пользователя";
            else if (value.IndexOf("Информационный", StringComparison.OrdinalIgnoreCase) >= 0)
                RoleTitleLabel.Text = "Информационный режим";
            else
                RoleTitleLabel.Text = string.IsNullOrWhiteSpace(title) ? "Режим пользователя" : title;
        }

        /// <summary>
        /// Raised by the label click handlers after a null check, so a command with no subscriber
        /// does nothing.
        /// </summary>
        public event EventHandler ExpandRequested;
        public event EventHandler<string> ThemeChanged;
        public event EventHandler PreviousRequested;
        public event EventHandler NextRequested;
        public event EventHandler CopyCurrentRequested;
        public event EventHandler AttachFileRequested;
        public event EventHandler CopyPromptRequested;
        public event EventHandler SendRequested;
        public event EventHandler StopRequested;
        public event EventHandler NewThemeRequested;
        public event EventHandler ClearContextRequested;
        public event EventHandler LLMSetupRequested;
        /// <summary>
        /// Carries the new checked state; ModelChanged carries the chosen AIModelChoice.Id.
        /// </summary>
        public event Action<object, bool> ThinkingModeChanged;
        public event Action<object, string> ModelChanged;

        /// <summary>
        /// The box is checked only if thinking is enabled and tokens are not minimized, and
        /// editable only if tokens are not minimized and no request runs; for example enabled=true
        /// with minimizeTokens=true gives unchecked and disabled.
        /// </summary>
        public void SetThinkingMode(bool enabled, bool minimizeTokens, bool requestRunning)
        {
            _updatingControls = true;
            try
            {
                ThinkingCheckBox.Checked = enabled && !minimizeTokens;
                ThinkingCheckBox.Enabled = !minimizeTokens && !requestRunning;
            }
            finally
            {
                _updatingControls = false;
            }
        }

        private void ThinkingCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            // Changes made while the box is disabled are ignored as well as host-driven ones.
            if (_updatingControls || !ThinkingCheckBox.Enabled)
                return;

            ThinkingModeChanged?.Invoke(this, ThinkingCheckBox.Checked);
        }

        /// <summary>
        /// A null list binds as empty; a blank currentTheme leaves whatever selection the data
        /// binding made.
        /// </summary>
        public void SetThemes(List<string> themes, string currentTheme)
        {
            _updatingControls = true;
            ThemeComboBox.DataSource = themes ?? new List<string>();

            if (!string.IsNullOrWhiteSpace(currentTheme))
            {
                ThemeComboBox.SelectedItem = currentTheme;
            }

            _updatingControls = false;
        }
        /// <summary>
        /// Refills the list, then selects the first item whose Id equals activeProfileId ignoring
        /// case; with no match nothing is selected. The list is enabled only when idle and holding
        /// more than one model, so a single model is never user-selectable.
        /// </summary>
        public void SetModels(List<AIModelChoice> models, string activeProfileId, bool requestRunning)
        {
            _updatingControls = true;
            ActiveLLMComboBox.BeginUpdate();
            try
            {
                ActiveLLMComboBox.Items.Clear();

                if (models != null)
                {
                    foreach (var model in models)
                        ActiveLLMComboBox.Items.Add(model);
                }

                for (var i = 0; i < ActiveLLMComboBox.Items.Count; i++)
                {
                    // The cast holds because only AIModelChoice objects were just added.
                    var item = (AIModelChoice)ActiveLLMComboBox.Items[i];
                    if (string.Equals(item.Id, activeProfileId, StringComparison.OrdinalIgnoreCase))
                    {
                        ActiveLLMComboBox.SelectedIndex = i;
                        break;
                    }
                }

                ActiveLLMComboBox.Enabled = !requestRunning && ActiveLLMComboBox.Items.Count > 1;
            }
            finally
            {
                ActiveLLMComboBox.EndUpdate();
                _updatingControls = false;
            }
        }

        private void ActiveLLMComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_updatingControls || !ActiveLLMComboBox.Enabled)
                return;

            // No selection after a refill gives null here, and no event is raised.
            var item = ActiveLLMComboBox.SelectedItem as AIModelChoice;
            if (item != null)
                ModelChanged?.Invoke(this, item.Id);
        }
        /// <summary>
        /// The numbers are shown as passed, so 2 and 5 give "2 / 5"; the full redraw also drops any
        /// progress ranges of the previous entry.
        /// </summary>
        public void SetCurrentEntry(AIPanelHistoryEntry entry, int currentNumber, int totalCount)
        {
            _currentEntry = entry;
            SliderLabel.Text = $"{currentNumber} / {totalCount}";
            FillConversationText(entry);
        }

        public void UpdateRequestProgress(string entryId, AIRequestProgressView progress)
        {
            // Progress for an entry other than the one on screen is dropped, such as when the user
            // has paged away.
            if (_currentEntry == null || progress == null || !string.Equals(_currentEntry.Id, entryId, StringComparison.Ordinal))
                return;

            // Stored on the entry so a later full redraw shows the latest streamed text.
            _currentEntry.Response = progress.FullText ?? string.Empty;
            // Without recorded ranges the entry is redrawn in full, and FillConversationText may
            // then set up ranges if the entry is Thinking and its text parses.
            if (_progressRanges == null)
            {
                FillConversationText(_currentEntry);
                return;
            }

            AIProgressRichTextUpdater.Update(ConversationRichTextBox, _progressRanges, progress, SystemColors.ControlText);
        }

        public void SetPendingFiles(List<string> fileNames)
        {
            if (fileNames == null || fileNames.Count == 0)
            {
                FilesLabel.Text = "Файлы не добавлены";
            }
            else
            {
                // Shows at most three names and adds an ellipsis only beyond three; five files a
                // to e show "a, b, c...", exactly three show no ellipsis.
                FilesLabel.Text = $"Файлы: {string.Join(", ", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Take(fileNames, 3)))}{(fileNames.Count > 3 ? "..." : string.Empty)}";
            }
        }

        /// <summary>
        /// The Stop command is visible only while busy, and the prompt box is locked so the text
        /// being sent cannot change.
        /// </summary>
        public void SetBusy(bool busy)
        {
            SendLabel.Enabled = !busy;
            SendLabel.Text = busy ? "Выполняется..." : "Отправить";
            StopLabel.Visible = busy;
            StopLabel.Enabled = busy;
            RequestTextBox.Enabled = !busy;
        }

        public void SetExecutionStatus(string statusText, bool busy)
        {
            // The tooltip repeats the formatted status line.
            ExecutionStatusLabel.Text = AIExecutionStatusText.Format(statusText, busy);
            ExecutionStatusLabel.ToolTipText = ExecutionStatusLabel.Text;
            ExecutionProgressBar.Visible = busy;
            // Keeps the Send, Stop and prompt state in step with the status; the model list then
            // reapplies the same more-than-one-item rule as SetModels.
            SetBusy(busy);
            ActiveLLMComboBox.Enabled = !busy && ActiveLLMComboBox.Items.Count > 1;
        }

        public string GetPromptText()
        {
            // Returns an empty string while the placeholder is shown, so callers never send the
            // placeholder itself.
            return IsPromptPlaceholder() ? string.Empty : RequestTextBox.Text;
        }

        public void ClearPrompt()
        {
            RequestTextBox.Text = PromptPlaceholder;
            RequestTextBox.ForeColor = SystemColors.ControlDarkDark;
        }

        public void SetPromptText(string prompt)
        {
            // A null or blank prompt restores the placeholder instead of showing whitespace.
            if (string.IsNullOrWhiteSpace(prompt))
            {
                ClearPrompt();
                return;
            }

            RequestTextBox.Text = prompt;
            RequestTextBox.ForeColor = SystemColors.WindowText;
            RequestTextBox.SelectionStart = RequestTextBox.TextLength;
            // The caret sits at the end before focus; the Enter handler keeps the text because it
            // no longer equals the placeholder.
            RequestTextBox.Focus();
        }

        public void AppendPromptText(string prompt)
        {
            if (string.IsNullOrWhiteSpace(prompt))
            {
                return;
            }

            // The placeholder is removed first so it never becomes part of the appended prompt.
            if (IsPromptPlaceholder())
            {
                RequestTextBox.Clear();
            }

            // A blank line separates the new text only from real existing text; existing "A" plus
            // " B " gives A, two line breaks, then B, since the appended prompt is trimmed.
            if (!string.IsNullOrWhiteSpace(RequestTextBox.Text))
            {
                RequestTextBox.AppendText(Environment.NewLine + Environment.NewLine);
            }

            RequestTextBox.ForeColor = SystemColors.WindowText;
            RequestTextBox.AppendText(prompt.Trim());
            RequestTextBox.Focus();
        }

        public void FocusPrompt()
        {
            RequestTextBox.Focus();
        }

        /// <summary>
        /// Lays out a bold heading, the italic prompt and a blank line, then either the error in
        /// dark red or the answer; a non-blank ErrorText hides any response.
        /// </summary>
        private void FillConversationText(AIPanelHistoryEntry entry)
        {
            ConversationRichTextBox.Clear();
            _progressRanges = null;

            if (entry == null)
            {
                ConversationRichTextBox.Text = "Запросов в текущей теме пока нет.";
                return;
            }

            AppendStyled("Запрос:" + Environment.NewLine, FontStyle.Bold, Color.RoyalBlue);
            AppendStyled(entry.Prompt ?? string.Empty, FontStyle.Italic, SystemColors.ControlText);
            AppendStyled(Environment.NewLine + Environment.NewLine, FontStyle.Regular, SystemColors.ControlText);

            if (!string.IsNullOrWhiteSpace(entry.ErrorText))
            {
                AppendStyled("Ошибка:" + Environment.NewLine, FontStyle.Bold, Color.DarkRed);
                AppendStyled(entry.ErrorText, FontStyle.Regular, Color.DarkRed);
            }
            else
            {
                AppendStyled("Ответ:" + Environment.NewLine, FontStyle.Bold, Color.DarkGreen);

                // A Thinking entry whose response parses as progress is drawn through the updater
                // so later updates can patch it; everything else is rendered as markdown.
                if (entry.State == AIRequestState.Thinking
                    && AIProgressRichTextUpdater.TryParse(entry.Response, out var progress))
                {
                    _progressRanges = AIProgressRichTextUpdater.Append(
                        ConversationRichTextBox,
                        progress,
                        SystemColors.ControlText);
                }
                else
                {
                    AIMarkdownRichTextRenderer.AppendMarkdown(
                        ConversationRichTextBox,
                        entry.Response ?? string.Empty,
                        SystemColors.ControlText);
                }
            }

            // Scrolls to the top so a long answer opens at its start; moving focus here makes the
            // prompt box raise Leave, which restores the placeholder when it is blank.
            ConversationRichTextBox.SelectionStart = 0;
            ConversationRichTextBox.ScrollToCaret();
            ConversationRichTextBox.Focus();
        }

        private void AppendStyled(string text, FontStyle style, Color color)
        {
            // A zero-length selection at the end makes the font and colour apply only to the text
            // appended next.
            ConversationRichTextBox.SelectionStart = ConversationRichTextBox.TextLength;
            ConversationRichTextBox.SelectionLength = 0;
            // The font stays with the box: a text box may keep the font object of its runs (Mono does).
            var font = new Font(ConversationRichTextBox.Font, style);
            ConversationRichTextBox.SelectionFont = font;
            ConversationRichTextBox.SelectionColor = color;
            ConversationRichTextBox.AppendText(text ?? string.Empty);

            // Resets the selection style so later appends do not inherit this run's style.
            ConversationRichTextBox.SelectionFont = ConversationRichTextBox.Font;
            ConversationRichTextBox.SelectionColor = ConversationRichTextBox.ForeColor;
        }

        private void RequestTextBox_Enter(object sender, EventArgs e)
        {
            ActivatePromptEditor();
        }

        private void RequestTextBox_Leave(object sender, EventArgs e)
        {
            // Whitespace-only input counts as empty and is replaced by the placeholder.
            if (string.IsNullOrWhiteSpace(RequestTextBox.Text))
            {
                RequestTextBox.Text = PromptPlaceholder;
                RequestTextBox.ForeColor = SystemColors.ControlDarkDark;
            }
        }

        private void RequestTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Return is always consumed: only Alt alone inserts a new line, and plain, Ctrl or
            // Shift with Enter all send.
            if (e.KeyCode == Keys.Return)
            {
                e.SuppressKeyPress = true;
                e.Handled = true;
                ProcessPromptShortcut(e.Alt && !e.Control && !e.Shift
                    ? AIRequestShortcut.NewLine
                    : AIRequestShortcut.Send);
            }
            else if (!e.Control && !e.Alt && !e.Shift)
            {
                ActivatePromptEditor();
            }
        }

        private void RequestTextBox_ShortcutRequested(object sender, AIRequestShortcutEventArgs e)
        {
            // Shortcuts reported by AIRequestTextBox go through the same path as Return.
            ProcessPromptShortcut(e.Shortcut);
        }

        private void ProcessPromptShortcut(AIRequestShortcut shortcut)
        {
            // The line break replaces the current selection at the caret, after any placeholder is
            // cleared.
            if (shortcut == AIRequestShortcut.NewLine)
            {
                ActivatePromptEditor();
                RequestTextBox.SelectedText = Environment.NewLine;
            }
            else if (!IsPromptPlaceholder()
                && !string.IsNullOrWhiteSpace(RequestTextBox.Text)
                && SendRequested != null)
            {
                SendRequested(this, EventArgs.Empty);
            }
        }

        private bool IsPromptPlaceholder()
        {
            return string.Equals(RequestTextBox.Text, PromptPlaceholder, StringComparison.Ordinal);
        }

        private void ActivatePromptEditor()
        {
            // Only placeholder text is cleared; real text is left intact.
            if (!IsPromptPlaceholder())
                return;

            RequestTextBox.Clear();
            RequestTextBox.ForeColor = SystemColors.WindowText;
        }

        private void ConfigureCommandLabel(Label label)
        {
            // Each label lights up on hover and goes back to transparent on leave.
            label.MouseEnter += (a, b) => { label.BackColor = Color.AliceBlue; };
            label.MouseLeave += (a, b) => { label.BackColor = Color.Transparent; };
        }

        private void ThemeComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_updatingControls)
                return;

            if (ThemeChanged == null)
            {
            }
            else ThemeChanged(this, ThemeComboBox.Text);
        }

        private void ExpandLabel_Click(object sender, EventArgs e)
        {
            if (ExpandRequested != null) ExpandRequested(this, EventArgs.Empty);
        }

        private void PrevLabel_Click(object sender, EventArgs e)
        {
            if (PreviousRequested != null) PreviousRequested(this, EventArgs.Empty);
        }

        private void NextLabel_Click(object sender, EventArgs e)
        {
            if (NextRequested != null) NextRequested(this, EventArgs.Empty);
        }

        private void CopyCurrentLabel_Click(object sender, EventArgs e)
        {
            if (CopyCurrentRequested != null) CopyCurrentRequested(this, EventArgs.Empty);
        }

        private void AddFileLabel_Click(object sender, EventArgs e)
        {
            if (AttachFileRequested != null) AttachFileRequested(this, EventArgs.Empty);
        }

        private void CopyPromptLabel_Click(object sender, EventArgs e)
        {
            if (CopyPromptRequested != null) CopyPromptRequested(this, EventArgs.Empty);
        }

        private void SendLabel_Click(object sender, EventArgs e)
        {
            // Raised even when the prompt is empty or shows the placeholder; GetPromptText then
            // returns an empty string.
            if (SendRequested != null) SendRequested(this, EventArgs.Empty);
        }

        private void StopLabel_Click(object sender, EventArgs e)
        {
            // Clickable only while SetBusy has made the label visible.
            if (StopRequested != null) StopRequested(this, EventArgs.Empty);
        }

        private void NewThemeLabel_Click(object sender, EventArgs e)
        {
            if (NewThemeRequested != null) NewThemeRequested(this, EventArgs.Empty);
        }

        private void ClearContextLabel_Click(object sender, EventArgs e)
        {
            if (ClearContextRequested != null) ClearContextRequested(this, EventArgs.Empty);
        }

        private void LLMSetupLabel_Click(object sender, EventArgs e)
        {
            if (LLMSetupRequested != null) LLMSetupRequested(this, EventArgs.Empty);
        }
    }
}
