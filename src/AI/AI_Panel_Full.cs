/*
 * A WinForms user control for an AI chat: a list of past requests on the left, and on the right
 * the theme and model pickers, the conversation text, the prompt box and a status strip. It holds
 * no chat logic of its own. The host pushes state in through the Set* and prompt methods and
 * learns of user actions through the public events. The _updatingControls flag keeps programmatic
 * changes to the pickers and list from echoing back as events. SetEntries rebuilds the whole
 * conversation and records where each entry starts; UpdateRequestProgress then patches one
 * streaming entry in place and moves the recorded offsets of the entries after it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ElveBex.AI
{
    public partial class AI_Panel_Full : UserControl
    {
        /// <summary>
        /// Win32 SendMessage, used only by ScrollToEntry to read the rich text box's first visible
        /// line and to scroll it by whole lines.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Gray hint text for the prompt box, matching the designer's initial text; the prompt
        /// counts as empty whenever its text equals this string exactly (ordinal).
        /// </summary>
        private const string PromptPlaceholder = "Спросите ИИ";
        /// <summary>
        /// Edit-control message codes passed to SendMessage, named for the first-visible-line query
        /// and the line-scroll command.
        /// </summary>
        private const int EmGetFirstVisibleLine = 0x0ce;
        private const int EmLineScroll = 0x0b6;

        /// <summary>
        /// True while code itself changes the combo boxes, list box or checkbox, so their change
        /// handlers return without raising events to the host.
        /// </summary>
        private bool _updatingControls;
        /// <summary>
        /// Shallow copy of the list last given to SetEntries; its indexes match the list box and
        /// _entryStartPositions. The entry objects are shared with the caller, and
        /// UpdateRequestProgress writes Response into them.
        /// </summary>
        private List<AIPanelHistoryEntry> _entriesSnapshot = new List<AIPanelHistoryEntry>();
        /// <summary>
        /// Character offset of each entry's "Запрос:" header in ConversationRichTextBox, one per
        /// entry in order; filled by FillConversationText and shifted by UpdateRequestProgress.
        /// </summary>
        private readonly List<int> _entryStartPositions = new List<int>();
        /// <summary>
        /// Text ranges of entries drawn as live progress, keyed by entry Id with ordinal
        /// comparison; emptied on every full rebuild.
        /// </summary>
        private readonly Dictionary<string, AIProgressTextRanges> _progressRangesByEntryId = new Dictionary<string, AIProgressTextRanges>(StringComparer.Ordinal);

        public AI_Panel_Full()
        {
            // The designer must build the controls first. Command labels then get a hand cursor,
            // blue text and a hover highlight, and the prompt box starts in the gray placeholder
            // color.
            InitializeComponent();
            ConfigureCommandLabel(CompactLabel);
            ConfigureCommandLabel(NewThemeLabel);
            ConfigureCommandLabel(EditThemeLabel);
            ConfigureCommandLabel(DeleteThemeLabel);
            ConfigureCommandLabel(ClearContextLabel);
            ConfigureCommandLabel(LLMSetupLabel);
            ThemeCaptionLabel.Font = SystemFonts.DefaultFont;
            ClearContextLabel.Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold);
            ConfigureCommandLabel(CopyCurrentLabel);
            ConfigureCommandLabel(AddFileLabel);
            ConfigureCommandLabel(CopyPromptLabel);
            ConfigureCommandLabel(SendLabel);
            ConfigureCommandLabel(StopLabel);
            RequestTextBox.Enter += RequestTextBox_Enter;
            RequestTextBox.Leave += RequestTextBox_Leave;
            RequestTextBox.KeyDown += RequestTextBox_KeyDown;
            RequestTextBox.ShortcutRequested += RequestTextBox_ShortcutRequested;
            RequestTextBox.ForeColor = SystemColors.ControlDarkDark;
            ConversationRichTextBox.DetectUrls = true;
        }

        /// <summary>
        /// A hidden switch is also disabled, so it cannot be clicked.
        /// </summary>
        public void SetCompactModeAvailable(bool available)
        {
            CompactLabel.Visible = available;
            CompactLabel.Enabled = available;
        }

        /// <summary>
        /// Raised to the host; EntrySelected carries the list box index, which can be -1 when the
        /// selection is cleared, and ThemeChanged carries the displayed theme text.
        /// </summary>
        public event EventHandler CompactRequested;
        public event EventHandler<string> ThemeChanged;
        public event EventHandler<int> EntrySelected;
        public event EventHandler CopyCurrentRequested;
        public event EventHandler AttachFileRequested;
        public event EventHandler CopyPromptRequested;
        public event EventHandler SendRequested;
        public event EventHandler StopRequested;
        public event EventHandler NewThemeRequested;
        public event EventHandler EditThemeRequested;
        public event EventHandler DeleteThemeRequested;
        public event EventHandler ClearContextRequested;
        public event EventHandler LLMSetupRequested;
        public event Action<object, bool> ThinkingModeChanged;
        public event Action<object, string> ModelChanged;

        /// <summary>
        /// The box shows thinking as on only if it is enabled and tokens are not minimized, and the
        /// user can edit it only when neither minimizeTokens nor requestRunning is set. Example:
        /// minimizeTokens true gives unchecked and disabled whatever the other flags are.
        /// </summary>
        public void SetThinkingMode(bool enabled, bool minimizeTokens, bool requestRunning)
        {
            _updatingControls = true;
            try
            {
                ThinkingCheckBox.Checked = !minimizeTokens && enabled;
                ThinkingCheckBox.Enabled = !minimizeTokens && !requestRunning;
            }
            finally
            {
                _updatingControls = false;
            }
        }

        private void ThinkingCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            // Skips changes made by the setters and any change while the box is locked.
            if (_updatingControls || !ThinkingCheckBox.Enabled)
                return;
            ThinkingModeChanged?.Invoke(this, ThinkingCheckBox.Checked);
        }

        /// <summary>
        /// Binding a DataSource moves the selection and fires SelectedIndexChanged; the flag keeps
        /// that from raising ThemeChanged. A null list binds as empty, and a blank currentTheme
        /// leaves whatever selection the binding made.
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
        /// Refills the model list and selects the first item whose Id equals activeProfileId,
        /// ignoring case. The box is usable only when no request runs and there are at least two
        /// models, so a single model cannot be switched away from.
        /// </summary>
        public void SetModels(List<AIModelChoice> models, string activeProfileId, bool requestRunning)
        {
            _updatingControls = true;
            ActiveLLMComboBox.BeginUpdate();
            try
            {
                ActiveLLMComboBox.Items.Clear();
                if (models != null)
                    foreach (AIModelChoice item in models)
                        ActiveLLMComboBox.Items.Add(item);

                // Reads the items back from the box, so the index assigned matches the box's own
                // order.
                for (int index = 0; index < ActiveLLMComboBox.Items.Count; index++)
                {
                    AIModelChoice candidate = (AIModelChoice)ActiveLLMComboBox.Items[index];
                    if (string.Equals(candidate.Id, activeProfileId, StringComparison.OrdinalIgnoreCase))
                    {
                        ActiveLLMComboBox.SelectedIndex = index;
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
            // The 'as' cast skips any item that is not an AIModelChoice; an empty selection raises
            // nothing.
            AIModelChoice selected = ActiveLLMComboBox.SelectedItem as AIModelChoice;
            if (selected != null)
                ModelChanged?.Invoke(this, selected.Id);
        }

        /// <summary>
        /// An out-of-range selectedIndex becomes -1, meaning no selection. For example, index 5
        /// with three entries selects nothing and shows the top of the text.
        /// </summary>
        public void SetEntries(List<AIPanelHistoryEntry> entries, int selectedIndex)
        {
            _entriesSnapshot = entries == null ? new List<AIPanelHistoryEntry>() : entries.ToList();
            int normalizedSelectedIndex = selectedIndex >= 0 && selectedIndex < _entriesSnapshot.Count ? selectedIndex : -1;
            _updatingControls = true;
            RequestsListBox.BeginUpdate();
            try
            {
                // The source is set to null before rebinding so the list box rebinds even when
                // given a list again.
                RequestsListBox.DataSource = null;
                RequestsListBox.DataSource = _entriesSnapshot;
                RequestsListBox.SelectedIndex = -1;
                if (normalizedSelectedIndex >= 0)
                    RequestsListBox.SelectedItem = _entriesSnapshot[normalizedSelectedIndex];
            }
            finally
            {
                RequestsListBox.EndUpdate();
                _updatingControls = false;
            }

            // The text is rebuilt after the list, so the start offsets that ScrollToEntry reads
            // match the new entries.
            FillConversationText(_entriesSnapshot);
            if (normalizedSelectedIndex >= 0)
                ScrollToEntry(normalizedSelectedIndex);
            else
            {
                ConversationRichTextBox.SelectionStart = 0;
                ConversationRichTextBox.SelectionLength = 0;
                ConversationRichTextBox.ScrollToCaret();
            }
        }

        /// <summary>
        /// Only scrolls the conversation; it leaves the list box selection alone. An entry not in
        /// the snapshot gives -1, which ScrollToEntry ignores.
        /// </summary>
        public void SetCurrentEntry(AIPanelHistoryEntry entry)
        {
            int index = FindEntryIndex(entry);
            ScrollToEntry(index);
        }

        /// <summary>
        /// Applies one streaming update. The full text is stored in the shared entry, so a later
        /// rebuild shows it. An entry with no recorded progress ranges gets a full rebuild.
        /// Otherwise the updater rewrites its block in place and returns the change in length, and
        /// every later offset moves by that much. Example: if entry 1 of 4 grows by 40 characters,
        /// the start offsets of entries 2 and 3 and any progress ranges with EntryIndex above 1 all
        /// move by +40.
        /// </summary>
        public void UpdateRequestProgress(string entryId, AIRequestProgressView progress)
        {
            if (string.IsNullOrWhiteSpace(entryId) || progress == null)
                return;
            int index = FindEntryIndexById(entryId);
            if (index < 0)
                return;
            AIPanelHistoryEntry entry = _entriesSnapshot[index];
            if (entry != null)
                entry.Response = progress.FullText ?? string.Empty;

            AIProgressTextRanges ranges;
            if (!_progressRangesByEntryId.TryGetValue(entryId, out ranges))
            {
                FillConversationText(_entriesSnapshot);
                // After the rebuild the entry may now have ranges (state Thinking and a parseable
                // response); if not, the scroll call just returns.
                ScrollProgressLastLineIntoView(entryId);
                return;
            }

            int shift = AIProgressRichTextUpdater.Update(ConversationRichTextBox, ranges, progress, SystemColors.ControlText);
            // Scrolls before the zero-shift return, so the view follows the block even when its
            // length is unchanged.
            ScrollProgressLastLineIntoView(entryId);
            if (shift == 0)
                return;
            for (int entryIndex = index + 1; entryIndex < _entryStartPositions.Count; entryIndex++)
                _entryStartPositions[entryIndex] += shift;
            foreach (AIProgressTextRanges otherRanges in _progressRangesByEntryId.Values)
                if (otherRanges != null && otherRanges.EntryIndex > index)
                    otherRanges.Shift(shift);
        }

        /// <summary>
        /// Puts the caret at the end of the entry's progress block and scrolls to it. The index is
        /// clamped to the text length; for example BlockEnd 1200 with 1150 characters of text gives
        /// 1150.
        /// </summary>
        private void ScrollProgressLastLineIntoView(string entryId)
        {
            AIProgressTextRanges ranges;
            if (string.IsNullOrWhiteSpace(entryId) || !_progressRangesByEntryId.TryGetValue(entryId, out ranges) || ranges == null)
                return;
            int targetIndex = Math.Max(0, Math.Min(ranges.BlockEnd, ConversationRichTextBox.TextLength));
            ConversationRichTextBox.SelectionStart = targetIndex;
            ConversationRichTextBox.SelectionLength = 0;
            ConversationRichTextBox.ScrollToCaret();
        }

        /// <summary>
        /// Lists at most five names, with "..." after them when there are more. Seven files, for
        /// example, show the first five and then "...".
        /// </summary>
        public void SetPendingFiles(List<string> fileNames)
        {
            if (fileNames == null || fileNames.Count == 0)
            {
                FilesLabel.Text = "Файлы не добавлены";
                return;
            }

            FilesLabel.Text = "Файлы: " + string.Join(", ", fileNames.Take(5).ToArray()) + (fileNames.Count > 5 ? "..." : string.Empty);
        }

        /// <summary>
        /// While busy, Send is disabled and relabeled, Stop is shown and enabled, and the prompt
        /// box is locked.
        /// </summary>
        public void SetBusy(bool busy)
        {
            SendLabel.Enabled = !busy;
            SendLabel.Text = busy ? "Выполняется..." : "Отправить";
            StopLabel.Visible = busy;
            StopLabel.Enabled = busy;
            RequestTextBox.Enabled = !busy;
        }

        /// <summary>
        /// The tooltip repeats the full status text, since the strip shows item tooltips. The model
        /// box then gets the same rule as in SetModels: disabled while busy or when there are fewer
        /// than two models.
        /// </summary>
        public void SetExecutionStatus(string statusText, bool busy)
        {
            ExecutionStatusLabel.Text = AIExecutionStatusText.Format(statusText, busy);
            ExecutionStatusLabel.ToolTipText = ExecutionStatusLabel.Text;
            ExecutionProgressBar.Visible = busy;
            SetBusy(busy);
            ActiveLLMComboBox.Enabled = !busy && ActiveLLMComboBox.Items.Count > 1;
        }

        /// <summary>
        /// Returns an empty string while the placeholder is shown, never the hint text itself.
        /// </summary>
        public string GetPromptText()
        {
            return IsPromptPlaceholder() ? string.Empty : RequestTextBox.Text;
        }

        public void ClearPrompt()
        {
            RequestTextBox.Text = PromptPlaceholder;
            RequestTextBox.ForeColor = SystemColors.ControlDarkDark;
        }

        /// <summary>
        /// A blank prompt restores the placeholder. Otherwise the caret goes to the end and the box
        /// takes focus; the Enter handler leaves the text alone because it is no longer the
        /// placeholder.
        /// </summary>
        public void SetPromptText(string prompt)
        {
            if (string.IsNullOrWhiteSpace(prompt))
            {
                ClearPrompt();
                return;
            }
            RequestTextBox.Text = prompt;
            RequestTextBox.ForeColor = SystemColors.WindowText;
            RequestTextBox.SelectionStart = RequestTextBox.TextLength;
            RequestTextBox.Focus();
        }

        public void FocusPrompt()
        {
            RequestTextBox.Focus();
        }

        /// <summary>
        /// Adds trimmed text after a blank line; the placeholder is cleared first so it is not
        /// kept. Example: existing "A" plus "  B " gives "A", two line breaks, then "B".
        /// </summary>
        public void AppendPromptText(string prompt)
        {
            if (string.IsNullOrWhiteSpace(prompt))
                return;
            if (IsPromptPlaceholder())
                RequestTextBox.Clear();
            if (!string.IsNullOrWhiteSpace(RequestTextBox.Text))
                RequestTextBox.AppendText(Environment.NewLine + Environment.NewLine);
            RequestTextBox.ForeColor = SystemColors.WindowText;
            RequestTextBox.AppendText(prompt.Trim());
            RequestTextBox.Focus();
        }

        /// <summary>
        /// Rebuilds the whole conversation and resets the offsets and progress ranges together, so
        /// they always describe the current text. An empty list shows a hint and records no
        /// offsets, so every ScrollToEntry index is then ignored.
        /// </summary>
        private void FillConversationText(IList<AIPanelHistoryEntry> entries)
        {
            ConversationRichTextBox.SuspendLayout();
            try
            {
                ConversationRichTextBox.Clear();
                _entryStartPositions.Clear();
                _progressRangesByEntryId.Clear();
                if (entries == null || entries.Count == 0)
                {
                    ConversationRichTextBox.Text = "Задайте новый вопрос ИИ.";
                    return;
                }

                for (int index = 0; index < entries.Count; index++)
                {
                    AIPanelHistoryEntry entry = entries[index];
                    if (index > 0)
                        AppendStyled(Environment.NewLine + new string('─', 48) + Environment.NewLine + Environment.NewLine, FontStyle.Regular, SystemColors.ControlDark);

                    // Recorded after the separator, so scrolling to an entry lands on its header
                    // rather than on the rule above it.
                    _entryStartPositions.Add(ConversationRichTextBox.TextLength);
                    AppendStyled("Запрос:" + Environment.NewLine, FontStyle.Bold, Color.RoyalBlue);
                    AppendStyled(entry == null ? string.Empty : entry.Prompt ?? string.Empty, FontStyle.Italic, SystemColors.ControlText);
                    AppendStyled(Environment.NewLine + Environment.NewLine, FontStyle.Regular, SystemColors.ControlText);

                    if (entry != null && !string.IsNullOrWhiteSpace(entry.ErrorText))
                    {
                        AppendStyled("Ошибка:" + Environment.NewLine, FontStyle.Bold, Color.DarkRed);
                        AppendStyled(entry.ErrorText, FontStyle.Regular, Color.DarkRed);
                    }
                    else
                    {
                        AppendStyled("Ответ:" + Environment.NewLine, FontStyle.Bold, Color.DarkGreen);
                        AIRequestProgressView progress;
                        // Only entries in the Thinking state whose response the progress updater
                        // can parse are drawn as an updatable block. Their ranges are kept only
                        // when the entry has a non-blank Id; every other response goes through the
                        // markdown renderer.
                        if (entry != null && entry.State == AIRequestState.Thinking && AIProgressRichTextUpdater.TryParse(entry.Response, out progress))
                        {
                            AIProgressTextRanges ranges = AIProgressRichTextUpdater.Append(ConversationRichTextBox, progress, SystemColors.ControlText);
                            ranges.EntryIndex = index;
                            if (!string.IsNullOrWhiteSpace(entry.Id))
                                _progressRangesByEntryId[entry.Id] = ranges;
                        }
                        else
                            AIMarkdownRichTextRenderer.AppendMarkdown(ConversationRichTextBox, entry == null ? string.Empty : entry.Response ?? string.Empty, SystemColors.ControlText);
                    }
                }

                // Adds about a screen of blank lines plus two, so even the last entry's header can
                // be scrolled to the top. Example: client height 340 and font height 17 give
                // 340/17+2 = 22 newlines; the Max calls prevent division by zero.
                int linesToAdd = Math.Max(1, ConversationRichTextBox.ClientSize.Height / Math.Max(1, ConversationRichTextBox.Font.Height) + 2);
                AppendStyled(new string('\n', linesToAdd), FontStyle.Regular, SystemColors.ControlText);
            }
            finally
            {
                // Runs even after the early return for an empty list.
                ConversationRichTextBox.ResumeLayout();
            }
        }

        private int FindEntryIndex(AIPanelHistoryEntry entry)
        {
            if (entry == null)
                return -1;
            return FindEntryIndexById(entry.Id, entry);
        }

        private int FindEntryIndexById(string entryId)
        {
            return FindEntryIndexById(entryId, null);
        }

        /// <summary>
        /// Returns the index of the first entry that is the same object as referenceEntry, or whose
        /// non-blank Id equals entryId (ordinal); returns -1 if none does.
        /// </summary>
        private int FindEntryIndexById(string entryId, AIPanelHistoryEntry referenceEntry)
        {
            for (int index = 0; index < _entriesSnapshot.Count; index++)
            {
                AIPanelHistoryEntry candidate = _entriesSnapshot[index];
                if (ReferenceEquals(candidate, referenceEntry) ||
                    (candidate != null && !string.IsNullOrWhiteSpace(candidate.Id) && string.Equals(candidate.Id, entryId, StringComparison.Ordinal)))
                {
                    return index;
                }
            }
            return -1;
        }

        private void ScrollToEntry(int index)
        {
            if (index < 0 || index >= _entryStartPositions.Count)
                return;

            int targetIndex = _entryStartPositions[index];
            int targetLine = ConversationRichTextBox.GetLineFromCharIndex(targetIndex);
            ConversationRichTextBox.SelectionStart = targetIndex;
            ConversationRichTextBox.SelectionLength = 0;
            ConversationRichTextBox.ScrollToCaret();

            // The line messages need a window handle; if none can be created, the caret scroll
            // above is all that happens.
            if (!ConversationRichTextBox.IsHandleCreated)
                ConversationRichTextBox.CreateControl();
            if (!ConversationRichTextBox.IsHandleCreated)
                return;

            int firstVisibleLine = SendMessage(ConversationRichTextBox.Handle, EmGetFirstVisibleLine, IntPtr.Zero, IntPtr.Zero).ToInt32();
            int linesToScroll = targetLine - firstVisibleLine;
            if (linesToScroll != 0)
            {
                SendMessage(ConversationRichTextBox.Handle, EmLineScroll, IntPtr.Zero, new IntPtr(linesToScroll));
            }
        }

        /// <summary>
        /// Sets the formatting at the end of the text, appends, then restores the box defaults so
        /// the next append does not inherit this style.
        /// </summary>
        private void AppendStyled(string text, FontStyle style, Color color)
        {
            ConversationRichTextBox.SelectionStart = ConversationRichTextBox.TextLength;
            ConversationRichTextBox.SelectionLength = 0;
            // The font stays with the box: a text box may keep the font object of its runs (Mono does).
            Font font = new Font(ConversationRichTextBox.Font, style);
            ConversationRichTextBox.SelectionFont = font;
            ConversationRichTextBox.SelectionColor = color;
            ConversationRichTextBox.AppendText(text ?? string.Empty);
            ConversationRichTextBox.SelectionFont = ConversationRichTextBox.Font;
            ConversationRichTextBox.SelectionColor = ConversationRichTextBox.ForeColor;
        }

        private void RequestTextBox_Enter(object sender, EventArgs e)
        {
            ActivatePromptEditor();
        }

        private void RequestTextBox_Leave(object sender, EventArgs e)
        {
            // Whitespace-only text also counts as empty and is replaced by the placeholder.
            if (string.IsNullOrWhiteSpace(RequestTextBox.Text))
            {
                RequestTextBox.Text = PromptPlaceholder;
                RequestTextBox.ForeColor = SystemColors.ControlDarkDark;
            }
        }

        /// <summary>
        /// Alt+Enter alone inserts a line break; Enter alone or with Ctrl or Shift sends.
        /// SuppressKeyPress stops the box from adding its own line break. Any other key pressed
        /// without modifiers clears the placeholder before the character arrives.
        /// </summary>
        private void RequestTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                e.SuppressKeyPress = true;
                e.Handled = true;
                ProcessPromptShortcut(e.Alt && !e.Control && !e.Shift ? AIRequestShortcut.NewLine : AIRequestShortcut.Send);
                return;
            }
            if (!e.Control && !e.Alt && !e.Shift)
                ActivatePromptEditor();
        }

        /// <summary>
        /// Shortcuts reported by AIRequestTextBox take the same path as the Enter key.
        /// </summary>
        private void RequestTextBox_ShortcutRequested(object sender, AIRequestShortcutEventArgs e)
        {
            ProcessPromptShortcut(e.Shortcut);
        }

        /// <summary>
        /// NewLine replaces the selection with a line break. Send is raised only when real
        /// non-blank text exists and a handler is attached.
        /// </summary>
        private void ProcessPromptShortcut(AIRequestShortcut shortcut)
        {
            if (shortcut == AIRequestShortcut.NewLine)
            {
                ActivatePromptEditor();
                RequestTextBox.SelectedText = Environment.NewLine;
            }
            else if (!IsPromptPlaceholder() && !string.IsNullOrWhiteSpace(RequestTextBox.Text) && SendRequested != null)
                SendRequested(this, EventArgs.Empty);
        }

        private bool IsPromptPlaceholder()
        {
            return string.Equals(RequestTextBox.Text, PromptPlaceholder, StringComparison.Ordinal);
        }

        /// <summary>
        /// Does nothing unless the placeholder is shown; it then empties the box and switches to
        /// the normal text color.
        /// </summary>
        private void ActivatePromptEditor()
        {
            if (!IsPromptPlaceholder())
                return;
            RequestTextBox.Clear();
            RequestTextBox.ForeColor = SystemColors.WindowText;
        }

        /// <summary>
        /// The hover handlers capture the label, so each one recolors only its own label.
        /// </summary>
        private void ConfigureCommandLabel(Label label)
        {
            label.Cursor = Cursors.Hand;
            label.ForeColor = Color.RoyalBlue;
            label.MouseEnter += delegate { label.BackColor = Color.AliceBlue; };
            label.MouseLeave += delegate { label.BackColor = Color.Transparent; };
        }

        private void CompactLabel_Click(object sender, EventArgs e)
        {
            if (CompactRequested != null) CompactRequested(this, EventArgs.Empty);
        }

        /// <summary>
        /// Passes the displayed theme text rather than the index.
        /// </summary>
        private void ThemeComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_updatingControls || ThemeChanged == null) return;
            ThemeChanged(this, ThemeComboBox.Text);
        }

        /// <summary>
        /// Scrolls the conversation before notifying the host; a cleared selection passes -1, which
        /// ScrollToEntry ignores.
        /// </summary>
        private void RequestsListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_updatingControls) return;
            ScrollToEntry(RequestsListBox.SelectedIndex);
            if (EntrySelected != null) EntrySelected(this, RequestsListBox.SelectedIndex);
        }

        /// <summary>
        /// This and the click handlers below only forward the click to the matching event and do
        /// nothing when no handler is attached.
        /// </summary>
        private void NewThemeLabel_Click(object sender, EventArgs e)
        {
            if (NewThemeRequested != null) NewThemeRequested(this, EventArgs.Empty);
        }

        private void EditThemeLabel_Click(object sender, EventArgs e)
        {
            if (EditThemeRequested != null) EditThemeRequested(this, EventArgs.Empty);
        }

        private void DeleteThemeLabel_Click(object sender, EventArgs e)
        {
            if (DeleteThemeRequested != null) DeleteThemeRequested(this, EventArgs.Empty);
        }

        private void ClearContextLabel_Click(object sender, EventArgs e)
        {
            if (ClearContextRequested != null) ClearContextRequested(this, EventArgs.Empty);
        }

        private void LLMSetupLabel_Click(object sender, EventArgs e)
        {
            if (LLMSetupRequested != null) LLMSetupRequested(this, EventArgs.Empty);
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

        /// <summary>
        /// Unlike the keyboard path, the Send label raises SendRequested without checking the
        /// prompt text.
        /// </summary>
        private void SendLabel_Click(object sender, EventArgs e)
        {
            if (SendRequested != null) SendRequested(this, EventArgs.Empty);
        }

        /// <summary>
        /// StopLabel is visible and enabled only while SetBusy(true) is in effect.
        /// </summary>
        private void StopLabel_Click(object sender, EventArgs e)
        {
            if (StopRequested != null) StopRequested(this, EventArgs.Empty);
        }
    }
}
