/*
 * Hosts a page browser for a Wiki.js site: the user enters a base URL, API token, locale and
 * optional path prefix, then lists or searches pages and reads the selected one as plain text.
 * List and search results are bound into the list view, and selecting an entry loads that page's
 * detail, which fills the read-only fields and content box. The same detail becomes a help string
 * pushed into a HelpProvider for this control and all its children, so F1 or the help button can
 * show it as a popup. Every network call runs through one busy wrapper that blocks overlapping
 * calls, toggles the buttons and reports exceptions in the error box.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ElveBex.Manuals
{
    public partial class ManualsControl : UserControl
    {
        /// <summary>
        /// One connection object is kept for the control's lifetime; its BaseUrl and ApiToken are
        /// copied from the text boxes before each call, so edits take effect on the next request.
        /// </summary>
        private readonly WikijsConnection _wikiConnection = new WikijsConnection();
        /// <summary>
        /// Set only inside RunBusyAsync; while true, any further list, search or content request
        /// returns without doing anything.
        /// </summary>
        private bool _isBusy;
        private bool _loadedOnce;
        /// <summary>
        /// Last loaded page detail, or null after the preview is cleared.
        /// </summary>
        private WikiPageDetail _currentPage;
        /// <summary>
        /// Plain-text help built from the current page; empty means no help is available and the
        /// help button and ShowHelp flags are turned off.
        /// </summary>
        private string _currentHelpText = string.Empty;

        public ManualsControl()
        {
            InitializeComponent();
            // Defaults are assigned after InitializeComponent so the designer's controls exist,
            // and before ConfigureControl, which wires the events that read them.
            AutoLoadOnFirstShow = true;
            AutoBindSelectedPageToHelpProvider = true;
            ShowHelpPopupOnF1 = true;
            MaxHelpTextLength = 4000;
            ConfigureControl();
        }

        [Browsable(true)]
        [Category("Wiki.js")]
        [Description("Базовый адрес Wiki.js, например https://wiki.company.local")]
        public string WikiBaseUrl
        {
            get => WikiUrlTextBox.Text;
            // Null is stored as an empty string, so the getter never returns null.
            set => WikiUrlTextBox.Text = value ?? string.Empty;
        }

        [Browsable(true)]
        [Category("Wiki.js")]
        [Description("API token для доступа к GraphQL API Wiki.js")]
        public string ApiToken
        {
            get => ApiTokenTextBox.Text;
            set => ApiTokenTextBox.Text = value ?? string.Empty;
        }

        [Browsable(true)]
        [Category("Wiki.js")]
        [Description("Локаль страниц Wiki.js. Обычно ru или en")]
        [DefaultValue("ru")]
        public string Locale
        {
            get => LocaleTextBox.Text;
            // Null or whitespace falls back to "ru"; any other value is trimmed, so "  en "
            // becomes "en".
            set => LocaleTextBox.Text = string.IsNullOrWhiteSpace(value) ? "ru" : value.Trim();
        }

        [Browsable(true)]
        [Category("Wiki.js")]
        [Description("Необязательный префикс пути для ограничения списка страниц, например manuals")]
        public string PathPrefix
        {
            get => PathPrefixTextBox.Text;
            set => PathPrefixTextBox.Text = value ?? string.Empty;
        }

        [Browsable(true)]
        [Category("Wiki.js")]
        [Description("Автоматически загружать список страниц при первом отображении control")]
        [DefaultValue(true)]
        public bool AutoLoadOnFirstShow { get; set; }

        [Browsable(true)]
        [Category("Help")]
        [Description("Автоматически записывать выбранную инструкцию в HelpProvider как контекстную справку")]
        [DefaultValue(true)]
        public bool AutoBindSelectedPageToHelpProvider { get; set; }

        [Browsable(true)]
        [Category("Help")]
        [Description("Показывать popup-справку по F1 / запросу справки на контроле")]
        [DefaultValue(true)]
        public bool ShowHelpPopupOnF1 { get; set; }

        [Browsable(true)]
        [Category("Help")]
        [Description("Максимальная длина текста, который передается в HelpProvider")]
        [DefaultValue(4000)]
        public int MaxHelpTextLength { get; set; }

        /// <summary>
        /// When set, it replaces the control's own HelpProvider as the target of help bindings.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public HelpProvider ExternalHelpProvider { get; set; }

        /// <summary>
        /// Control the popup is anchored to and that receives the help string first; a null or
        /// disposed value falls back to this control.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Control HelpTargetControl { get; set; }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        internal WikiPageDetail CurrentPage => _currentPage;

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string CurrentHelpText => _currentHelpText;

        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Skipped in the designer so opening the form there does not try to reach the wiki.
            if (DesignMode)
            {
                return;
            }

            // Auto-load only happens once and only when URL and token are both filled in; if they
            // are empty at load time the flag stays false and no request is made.
            if (AutoLoadOnFirstShow && !_loadedOnce && CanConnect())
            {
                // The flag is set before awaiting so a second OnLoad during the request cannot
                // start another load.
                _loadedOnce = true;
                await LoadPagesAsync();
            }
        }

        private void ConfigureControl()
        {
            Locale = "ru";
            // Masks the token as it is typed.
            ApiTokenTextBox.UseSystemPasswordChar = true;
            PagesListView.FullRowSelect = true;
            PagesListView.MultiSelect = false;
            PagesListView.HideSelection = false;
            PagesListView.View = View.Details;
            ContentRichTextBox.DetectUrls = true;
            // Overrides the designer's WordWrap false, so content lines wrap.
            ContentRichTextBox.WordWrap = true;

            // The designer already adds three columns, so these defaults apply only if that column
            // list is empty.
            if (PagesListView.Columns.Count == 0)
            {
                PagesListView.Columns.Add("Заголовок", 220);
                PagesListView.Columns.Add("Путь", 220);
                PagesListView.Columns.Add("Описание", 260);
            }

            SearchTextBox.KeyDown += SearchTextBox_KeyDown;
            WikiUrlTextBox.KeyDown += ConnectionTextBox_KeyDown;
            ApiTokenTextBox.KeyDown += ConnectionTextBox_KeyDown;
            LocaleTextBox.KeyDown += ConnectionTextBox_KeyDown;
            PathPrefixTextBox.KeyDown += ConnectionTextBox_KeyDown;

            // F1 handling is attached to the control itself and to the list and detail boxes; the
            // connection and search boxes are not subscribed directly.
            HelpRequested += AnyControl_HelpRequested;
            PagesListView.HelpRequested += AnyControl_HelpRequested;
            ContentRichTextBox.HelpRequested += AnyControl_HelpRequested;
            SelectedTitleTextBox.HelpRequested += AnyControl_HelpRequested;
            SelectedPathTextBox.HelpRequested += AnyControl_HelpRequested;
            SelectedDescriptionTextBox.HelpRequested += AnyControl_HelpRequested;
            SelectedUpdatedTextBox.HelpRequested += AnyControl_HelpRequested;
        }

        private bool CanConnect()
        {
            // Locale and path prefix are not checked because the locale always has a fallback and
            // the prefix is optional.
            return !string.IsNullOrWhiteSpace(WikiBaseUrl) && !string.IsNullOrWhiteSpace(ApiToken);
        }

        private async void SearchButton_Click(object sender, EventArgs e)
        {
            await SearchAsync();
        }

        private async void LoadAllButton_Click(object sender, EventArgs e)
        {
            await LoadPagesAsync();
        }

        private async void RefreshButton_Click(object sender, EventArgs e)
        {
            // Refresh repeats whichever view is showing: a search when the search box has text,
            // otherwise the full list.
            if (!string.IsNullOrWhiteSpace(SearchTextBox.Text))
            {
                await SearchAsync();
            }
            else
            {
                await LoadPagesAsync();
            }
        }

        private async void PagesListView_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (PagesListView.SelectedItems.Count == 0)
            {
                return;
            }

            // Each item's Tag holds the list entry set by BindPages; an item without one is
            // ignored.
            var selectedItem = PagesListView.SelectedItems[0].Tag as WikiPageListItem;
            if (selectedItem == null)
            {
                return;
            }

            await LoadPageContentAsync(selectedItem);
        }

        private void OpenInBrowserButton_Click(object sender, EventArgs e)
        {
            // The URL is built from the path shown in the details, so nothing opens until a page
            // has been displayed.
            var path = SelectedPathTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(WikiBaseUrl))
            {
                return;
            }

            var url = WikijsConnection.BuildPageUrl(WikiBaseUrl, path);
            try
            {
                // If starting the URL directly throws, the second attempt asks the shell to open
                // it; only a failure of that attempt is shown to the user.
                System.Diagnostics.Process.Start(url);
            }
            catch
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
                    {
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, "Не удалось открыть страницу", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        private void ShowHelpButton_Click(object sender, EventArgs e)
        {
            ShowHelpPopup();
        }

        /// <summary>
        /// Switches help output to a host-supplied provider and target, then immediately re-applies
        /// the current help text to them.
        /// </summary>
        public void AttachHelpProvider(HelpProvider helpProvider, Control helpTargetControl = null)
        {
            ExternalHelpProvider = helpProvider;
            HelpTargetControl = helpTargetControl;
            ApplyCurrentPageToHelpProvider();
        }

        public async Task ReloadAsync()
        {
            await LoadPagesAsync();
        }

        public void ShowHelpPopup()
        {
            // Does nothing until a page has produced help text.
            if (string.IsNullOrWhiteSpace(_currentHelpText))
            {
                return;
            }

            var control = ResolveHelpTargetControl();
            var popupLocation = GetPopupLocation(control);
            Help.ShowPopup(control, _currentHelpText, popupLocation);
        }

        private async Task LoadPagesAsync()
        {
            if (!EnsureConnectionSettings())
            {
                return;
            }

            // BindPages runs inside this busy section and selects the first item, which raises
            // SelectedIndexChanged; that handler's content load returns early because _isBusy is
            // still true.
            await RunBusyAsync(async () =>
            {
                SetStatus("Загрузка списка страниц...");
                ApplyConnectionSettings();
                var pages = await _wikiConnection.GetPagesAsync(Locale, NormalizePrefix(PathPrefix));
                BindPages(pages);
                SetStatus($"Загружено страниц: {pages.Count}");
            });

            // Hence the selected page's content is loaded here, after the busy flag has been
            // cleared.
            if (PagesListView.SelectedItems.Count > 0)
            {
                await LoadPageContentAsync(PagesListView.SelectedItems[0].Tag as WikiPageListItem);
            }
        }

        private async Task SearchAsync()
        {
            if (!EnsureConnectionSettings())
            {
                return;
            }

            var query = SearchTextBox.Text.Trim();
            // An empty or whitespace query falls back to loading the full list.
            if (string.IsNullOrWhiteSpace(query))
            {
                await LoadPagesAsync();
                return;
            }

            // Same busy-section and first-item selection sequence as LoadPagesAsync, with search
            // results instead of the full list.
            await RunBusyAsync(async () =>
            {
                SetStatus("Поиск по Wiki.js...");
                ApplyConnectionSettings();
                var pages = await _wikiConnection.SearchPagesAsync(query, Locale, NormalizePrefix(PathPrefix));
                BindPages(pages);
                SetStatus($"Найдено страниц: {pages.Count}");
            });

            if (PagesListView.SelectedItems.Count > 0)
            {
                await LoadPageContentAsync(PagesListView.SelectedItems[0].Tag as WikiPageListItem);
            }
        }

        private async Task LoadPageContentAsync(WikiPageListItem page)
        {
            if (page == null)
            {
                return;
            }

            // clearErrors is false so an error already shown, such as from the list load, stays
            // visible; a new failure still replaces it through ShowError.
            await RunBusyAsync(async () =>
            {
                SetStatus("Загрузка содержимого страницы...");
                ApplyConnectionSettings();
                var detail = await _wikiConnection.GetPageAsync(page, Locale);
                ShowPage(detail);
                SetStatus($"Открыта страница: {detail.Title}");
            }, clearErrors: false);
        }

        private void ApplyConnectionSettings()
        {
            _wikiConnection.BaseUrl = WikiBaseUrl;
            _wikiConnection.ApiToken = ApiToken;
        }

        /// <summary>
        /// Shows a message box and returns false when URL or token is missing, so callers stop
        /// before any request.
        /// </summary>
        private bool EnsureConnectionSettings()
        {
            if (!CanConnect())
            {
                MessageBox.Show(this,
                    "Укажите URL Wiki.js и API token.",
                    "Недостаточно параметров подключения",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Wraps every network call: one action at a time, buttons disabled and wait cursor shown
        /// during it, exceptions caught and written to the error box rather than rethrown.
        /// </summary>
        private async Task RunBusyAsync(Func<Task> action, bool clearErrors = true)
        {
            // A call made while another is running is dropped, not queued.
            if (_isBusy)
            {
                return;
            }

            try
            {
                _isBusy = true;
                SetBusyState(true);
                if (clearErrors)
                {
                    ErrorTextBox.Clear();
                }

                await action();
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
            finally
            {
                // Runs even when the action throws, so the control never stays locked in the busy
                // state.
                _isBusy = false;
                SetBusyState(false);
            }
        }

        private void BindPages(IList<WikiPageListItem> pages)
        {
            // BeginUpdate and EndUpdate keep the list from redrawing for every added row.
            PagesListView.BeginUpdate();
            try
            {
                PagesListView.Items.Clear();

                foreach (var page in pages)
                {
                    // Null title, path or description become empty strings; the entry itself is
                    // kept in Tag for later content loads.
                    var item = new ListViewItem(page.Title ?? string.Empty)
                    {
                        Tag = page
                    };
                    item.SubItems.Add(page.Path ?? string.Empty);
                    item.SubItems.Add(page.Description ?? string.Empty);
                    PagesListView.Items.Add(item);
                }
            }
            finally
            {
                PagesListView.EndUpdate();
            }

            // Selecting the first row and focusing the list gives the user an immediate current
            // page; an empty result clears the preview instead.
            if (PagesListView.Items.Count > 0)
            {
                PagesListView.Items[0].Selected = true;
                PagesListView.Select();
            }
            else
            {
                ClearPagePreview();
                SetStatus("Страницы не найдены.");
            }
        }

        private void ShowPage(WikiPageDetail detail)
        {
            // Stored before the null check, so a null detail also resets the current page.
            _currentPage = detail;

            if (detail == null)
            {
                ClearPagePreview();
                return;
            }

            var normalizedContent = NormalizeWikiContent(detail.Content);
            var normalizedDescription = NormalizeWikiContent(detail.Description);

            SelectedTitleTextBox.Text = detail.Title ?? string.Empty;
            SelectedPathTextBox.Text = detail.Path ?? string.Empty;
            // Shown as day.month.year with 24-hour time and seconds; a missing timestamp leaves
            // the box empty.
            SelectedUpdatedTextBox.Text = detail.UpdatedAt.HasValue
                ? detail.UpdatedAt.Value.ToString("dd.MM.yyyy HH:mm:ss")
                : string.Empty;
            SelectedDescriptionTextBox.Text = normalizedDescription;
            ContentRichTextBox.Text = normalizedContent;

            // Help text must be built before it is applied, and the browser button state follows
            // the new path text.
            BuildHelpText(detail, normalizedContent, normalizedDescription);
            ApplyCurrentPageToHelpProvider();
            UpdateOpenInBrowserButtonState();
        }

        private void BuildHelpText(WikiPageDetail detail, string normalizedContent, string normalizedDescription)
        {
            // Title, prefixed path, description and content are joined by a blank line, and null
            // or whitespace parts are dropped; a page with only a title yields just the title.
            var parts = new[]
            {
                detail.Title,
                string.IsNullOrWhiteSpace(detail.Path) ? null : $"Путь: {detail.Path}",
                string.IsNullOrWhiteSpace(normalizedDescription) ? null : normalizedDescription,
                normalizedContent
            };

            var helpText = string.Join(
                Environment.NewLine + Environment.NewLine,
                parts.Where(part => !string.IsNullOrWhiteSpace(part)));

            // Runs the joined text through normalization again, which also collapses extra blank
            // lines between parts.
            helpText = NormalizeWikiContent(helpText);

            // Example: with the limit at 4000 and a 5000-character text, the first 4000 characters
            // are kept and a new line with "..." is appended.
            if (MaxHelpTextLength > 0 && helpText.Length > MaxHelpTextLength)
            {
                helpText = helpText.Substring(0, MaxHelpTextLength) + Environment.NewLine + "...";
            }

            _currentHelpText = helpText;
        }

        private void ApplyCurrentPageToHelpProvider()
        {
            // When auto-binding is off, nothing is written to any provider and the help button
            // state is left unchanged here.
            if (!AutoBindSelectedPageToHelpProvider)
            {
                return;
            }

            var helpProvider = GetActiveHelpProvider();
            var primaryTarget = ResolveHelpTargetControl();
            var helpString = _currentHelpText ?? string.Empty;
            var showHelp = !string.IsNullOrWhiteSpace(helpString);

            // The target gets the string first, then every nested child, so F1 anywhere inside the
            // control finds the same help; empty text sets ShowHelp to false on all of them.
            helpProvider.SetHelpString(primaryTarget, helpString);
            helpProvider.SetShowHelp(primaryTarget, showHelp);

            foreach (var childControl in EnumerateAllControls(this))
            {
                helpProvider.SetHelpString(childControl, helpString);
                helpProvider.SetShowHelp(childControl, showHelp);
            }

            ShowHelpButton.Enabled = showHelp;
        }

        private HelpProvider GetActiveHelpProvider()
        {
            return ExternalHelpProvider ?? ManualsHelpProvider;
        }

        private Control ResolveHelpTargetControl()
        {
            if (HelpTargetControl != null && !HelpTargetControl.IsDisposed)
            {
                return HelpTargetControl;
            }

            return this;
        }

        /// <summary>
        /// Depth-first and lazy: each control is yielded before its own children, at any nesting
        /// depth.
        /// </summary>
        private static IEnumerable<Control> EnumerateAllControls(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;

                foreach (var nestedChild in EnumerateAllControls(child))
                {
                    yield return nestedChild;
                }
            }
        }

        private void ClearPagePreview()
        {
            // Clearing the help text and re-applying it turns off help on all bound controls and
            // disables the help and browser buttons.
            _currentPage = null;
            _currentHelpText = string.Empty;

            SelectedTitleTextBox.Clear();
            SelectedPathTextBox.Clear();
            SelectedUpdatedTextBox.Clear();
            SelectedDescriptionTextBox.Clear();
            ContentRichTextBox.Clear();

            ApplyCurrentPageToHelpProvider();
            UpdateOpenInBrowserButtonState();
        }

        private void ShowError(Exception ex)
        {
            SetStatus("Ошибка");
            // Only the message is shown, not the stack trace or inner exceptions.
            ErrorTextBox.Text = ex.Message;
        }

        private void SetStatus(string text)
        {
            StatusLabel.Text = text;
        }

        private void SetBusyState(bool isBusy)
        {
            UseWaitCursor = isBusy;

            SearchButton.Enabled = !isBusy;
            LoadAllButton.Enabled = !isBusy;
            RefreshButton.Enabled = !isBusy;
            // The help button is re-enabled after busy work only if help text exists.
            ShowHelpButton.Enabled = !isBusy && !string.IsNullOrWhiteSpace(_currentHelpText);
            UpdateOpenInBrowserButtonState(notBusy: !isBusy);
        }

        private void UpdateOpenInBrowserButtonState(bool notBusy = true)
        {
            // The browser button depends only on the displayed path, not on _currentPage.
            OpenInBrowserButton.Enabled = notBusy && !string.IsNullOrWhiteSpace(SelectedPathTextBox.Text);
        }

        private static string NormalizePrefix(string prefix)
        {
            // Null stands for no prefix; otherwise spaces and slashes at both ends are removed, so
            // "  /manuals/ " becomes "manuals".
            if (string.IsNullOrWhiteSpace(prefix))
            {
                return null;
            }

            return prefix.Trim().Trim('/');
        }

        private async void SearchTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                // Suppressing the key press stops the Enter key from reaching the text box.
                e.SuppressKeyPress = true;
                await SearchAsync();
            }
        }

        /// <summary>
        /// Enter in any connection field reloads the full list with the current settings.
        /// </summary>
        private async void ConnectionTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                await LoadPagesAsync();
            }
        }

        private void AnyControl_HelpRequested(object sender, HelpEventArgs hlpevent)
        {
            // Unhandled requests fall through to the normal help handling when popups are off or
            // no page text exists.
            if (!ShowHelpPopupOnF1 || string.IsNullOrWhiteSpace(_currentHelpText))
            {
                return;
            }

            // Sender is the subscribed control, so the popup appears over the control that had
            // focus.
            var control = sender as Control ?? ResolveHelpTargetControl();
            var popupLocation = hlpevent.MousePos;

            // A request without a mouse position carries Point.Empty; a point inside the control
            // is used instead.
            if (popupLocation == Point.Empty)
            {
                popupLocation = GetPopupLocation(control);
            }

            Help.ShowPopup(control, _currentHelpText, popupLocation);
            // Marking it handled stops the request from being passed on to parent controls.
            hlpevent.Handled = true;
        }

        private static Point GetPopupLocation(Control target)
        {
            if (target == null)
            {
                throw new ArgumentNullException(nameof(target));
            }

            // One eighth of the size with a minimum of 16 pixels: a 400x200 control gives (50,
            // 25), an 80x60 control gives (16, 16), then converted to screen coordinates.
            var localPoint = new Point(
                Math.Max(16, target.Width / 8),
                Math.Max(16, target.Height / 8));

            return target.PointToScreen(localPoint);
        }

        /// <summary>
        /// Converts wiki HTML or Markdown to plain text for the text boxes and help popup; null or
        /// whitespace input returns an empty string.
        /// </summary>
        private static string NormalizeWikiContent(string source)
        {
            if (string.IsNullOrWhiteSpace(source))
            {
                return string.Empty;
            }

            // Entities are decoded before the tag rules, so text that was encoded as "&lt;p&gt;"
            // is treated as a tag from here on.
            var text = WebUtility.HtmlDecode(source);

            // Line endings are unified to \n first so the line-anchored Markdown rules below see
            // one kind of break.
            text = text.Replace("\r\n", "\n").Replace('\r', '\n');

            // Breaks and closing block tags become new lines, list items get a bullet, then every
            // remaining tag is removed.
            text = Regex.Replace(text, @"<br\s*/?>", Environment.NewLine, RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"</(p|div|li|h\d|tr|table)>", Environment.NewLine, RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<li[^>]*>", "• ", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<[^>]+>", string.Empty, RegexOptions.Singleline);

            // Images are handled before links, since the link rule would otherwise match the
            // bracket part and leave the "!" behind; "![logo](x.png)" becomes an image placeholder
            // holding "logo".
            text = Regex.Replace(text, @"!\[(.*?)\]\((.*?)\)", "[Изображение: $1]", RegexOptions.Singleline);
            // "[Docs](/a)" becomes "Docs (/a)".
            text = Regex.Replace(text, @"\[(.*?)\]\((.*?)\)", "$1 ($2)", RegexOptions.Singleline);

            // Removes heading marks and quote marks at line starts, so "## Title" becomes "Title".
            text = Regex.Replace(text, @"^\s{0,3}#{1,6}\s*", string.Empty, RegexOptions.Multiline);
            text = Regex.Replace(text, @"^\s{0,3}>\s?", string.Empty, RegexOptions.Multiline);
            // Both bulleted and numbered items become bullets, so "1. Step" becomes "• Step".
            text = Regex.Replace(text, @"^\s*[-*+]\s+", "• ", RegexOptions.Multiline);
            text = Regex.Replace(text, @"^\s*\d+\.\s+", "• ", RegexOptions.Multiline);

            // Fenced blocks keep their inner text without the fences; any stray backticks, bold,
            // underline and strikethrough markers are removed next.
            text = Regex.Replace(text, "(```.*?```)", m => StripCodeFence(m.Value), RegexOptions.Singleline);
            text = text.Replace("```", string.Empty).Replace("`", string.Empty);
            text = text.Replace("**", string.Empty)
                       .Replace("__", string.Empty)
                       .Replace("~~", string.Empty);
            // Table cell separators become spaces, so a row reads as space-separated cells.
            text = text.Replace("|", " ");

            // Runs of three or more new lines shrink to one blank line.
            text = Regex.Replace(text, @"\n{3,}", "\n\n");

            return text.Trim().Replace("\n", Environment.NewLine);
        }

        /// <summary>
        /// Removes one fence from each end and trims, so a block with ``` then "x = 1" then ``` on
        /// separate lines becomes "x = 1".
        /// </summary>
        private static string StripCodeFence(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var text = value.Trim();
            if (text.StartsWith("```", StringComparison.Ordinal))
            {
                text = text.Substring(3);
            }

            if (text.EndsWith("```", StringComparison.Ordinal))
            {
                text = text.Substring(0, text.Length - 3);
            }

            return text.Trim();
        }
    }
}
