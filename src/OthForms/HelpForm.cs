/*
 * A Windows Forms help window that shows, searches and opens sections of a SQLite knowledge base
 * through SQLiteAIKnowledgeBase. A constructor or ConfigureKnowledgeBase stores a path and an
 * optional prompt handler. On Load, or on reconfiguration after Load, ReloadKnowledgeBase disposes
 * any open base, resolves the path, opens the base, enables the controls and builds a contents
 * tree that groups chunks by document and nests documents by parent id. Choosing a tree node or a
 * search result loads the chunk by id and renders its Markdown-like text as plain text. "Ask AI"
 * builds a prompt and sends it to the handler, then the AskAiRequested event, then the clipboard;
 * the base is disposed when the form closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ElveBex.AI;

namespace ElveBex.OthForms
{
    /// <summary>
    /// Окно поиска и просмотра SQLite-базы знаний модельного комплекса.
    /// Форма обертка над SQLiteAIKnowledgeBase:
    /// - вкладка "Оглавление" строится по kb_chunks с audience = human;
    /// - вкладка "Поиск" использует kb_search с audience = human;
    /// - просмотр раздела идет через kb_get_chunk;
    /// - кнопка "Спросить ИИ" формирует промпт и передает его обработчику ИИ.
    /// </summary>
    public class HelpForm : Form
    {
        /// <summary>
        /// The path exactly as the caller passed it. Each reload resolves it again into
        /// knowledgeBasePath, so a folder given here is re-probed for kb.sqlite every time.
        /// </summary>
        private string explicitKnowledgeBasePath;
        /// <summary>
        /// Optional target for prompts. When it is null, AskAiButton_Click falls back to the
        /// AskAiRequested event and then to the clipboard.
        /// </summary>
        private Action<string> aiPromptHandler;
        /// <summary>
        /// Becomes true in HelpForm_Load. It lets ConfigureKnowledgeBase reload at once only after
        /// the form has loaded; before that, Load performs the first reload itself.
        /// </summary>
        private bool formLoaded;
        /// <summary>
        /// Owned by the form and disposed by CloseKnowledgeBase on every reload and when the form
        /// closes. It stays null when the path is empty or the file is missing. It can also be
        /// non-null with IsAvailable false.
        /// </summary>
        private SQLiteAIKnowledgeBase knowledgeBase;
        /// <summary>
        /// The resolved path, used only in status texts.
        /// </summary>
        private string knowledgeBasePath;
        /// <summary>
        /// The last chunk that OpenChunk loaded successfully. BuildAiPrompt reads it, and
        /// ReloadKnowledgeBase resets it so a prompt never refers to a chunk from a previous base.
        /// </summary>
        private AIKnowledgeBaseChunk currentChunk;

        public HelpForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Удобный конструктор для вызова окна кнопкой или контекстным меню С#.
        /// </summary>
        public HelpForm(string knowledgeBasePath)
            : this()
        {
            // This runs before Load, so formLoaded is still false and the call only stores the
            // path; Load opens the base.
            ConfigureKnowledgeBase(knowledgeBasePath);
        }

        /// <summary>
        /// Конструктор с обработчиком связки «найденный раздел -> ИИ».
        /// aiPromptHandler получает готовый промпт, который ссылается на
        /// инструменты kb_search и kb_get_chunk.
        /// </summary>
        public HelpForm(string knowledgeBasePath, Action<string> aiPromptHandler)
            : this()
        {
            // As with the one-argument constructor, the values are only stored here and Load
            // performs the first reload.
            ConfigureKnowledgeBase(knowledgeBasePath, aiPromptHandler);
        }

        /// <summary>
        /// Запасной вариант: если aiPromptHandler не передан в конструкторе,
        /// форма сгенерирует промпт и поднимет событие.
        /// </summary>
        public event EventHandler<HelpAiPromptEventArgs> AskAiRequested;

        /// <summary>
        /// Passing null replaces any handler set earlier, so this overload also detaches a
        /// previously configured prompt handler.
        /// </summary>
        public void ConfigureKnowledgeBase(string knowledgeBasePath)
        {
            ConfigureKnowledgeBase(knowledgeBasePath, null);
        }

        public void ConfigureKnowledgeBase(string knowledgeBasePath, Action<string> aiPromptHandler)
        {
            explicitKnowledgeBasePath = knowledgeBasePath;
            this.aiPromptHandler = aiPromptHandler;

            // Before Load, nothing is reloaded, because Load will do it. Inside the designer,
            // nothing is opened at all.
            if (formLoaded && !IsInDesignMode())
            {
                ReloadKnowledgeBase();
            }
        }

        private void HelpForm_Load(object sender, EventArgs e)
        {
            // The flag is set before the design-mode check, so a later ConfigureKnowledgeBase call
            // is still guarded by its own IsInDesignMode test.
            formLoaded = true;

            if (IsInDesignMode())
            {
                return;
            }

            ReloadKnowledgeBase();
        }

        private void HelpForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            CloseKnowledgeBase();
        }

        /// <summary>
        /// The old base is disposed first so its connection is released before a new one opens. The
        /// current chunk, tree and result list are cleared so no item from the previous base stays
        /// clickable. The search text box keeps its text.
        /// </summary>
        private void ReloadKnowledgeBase()
        {
            CloseKnowledgeBase();
            currentChunk = null;
            ContentsTreeView.Nodes.Clear();
            SearchResultsListView.Items.Clear();

            // InitializeKnowledgeBase can leave the base null or unavailable. LoadContents checks
            // for both and then leaves the tree empty.
            InitializeKnowledgeBase();
            LoadContents();
        }

        private void CloseKnowledgeBase()
        {
            if (knowledgeBase != null)
            {
                knowledgeBase.Dispose();
                knowledgeBase = null;
            }
        }

        private void InitializeKnowledgeBase()
        {
            // ResolveKnowledgeBasePath returns null for a blank path and otherwise a file path,
            // which may or may not exist, so both checks below are needed.
            knowledgeBasePath = ResolveKnowledgeBasePath(explicitKnowledgeBasePath);

            if (string.IsNullOrWhiteSpace(knowledgeBasePath))
            {
                SetUnavailableState("Путь к базе знаний не передан. Откройте справку через HelpForm(string knowledgeBasePath) или HelpForm(string knowledgeBasePath, Action<string> aiPromptHandler).");
                return;
            }

            if (!File.Exists(knowledgeBasePath))
            {
                SetUnavailableState("Файл базы знаний не найден: " + knowledgeBasePath);
                return;
            }

            // These limits go to the library. RunSearch later asks for 30 results, which lies
            // between the default of 10 and the maximum of 50 set here.
            knowledgeBase = new SQLiteAIKnowledgeBase(new AIKnowledgeBaseOptions
            {
                DatabasePath = knowledgeBasePath,
                DefaultResultLimit = 10,
                MaximumResultLimit = 50,
                MaximumChunkCharacters = 12000
            });

            if (!knowledgeBase.IsAvailable)
            {
                SetUnavailableState("База знаний недоступна: " + knowledgeBasePath);
                return;
            }

            // The designer creates these five controls disabled. They are enabled only on this
            // fully successful path; every failure path calls SetUnavailableState, which disables
            // them again.
            SearchTextBox.Enabled = true;
            SearchButton.Enabled = true;
            ClearSearchButton.Enabled = true;
            AskAiButton.Enabled = true;
            CopyButton.Enabled = true;
            StatusLabel.Text = "База знаний: " + knowledgeBasePath;
        }

        /// <summary>
        /// The message goes to both the status line and the content area, so the reason stays
        /// visible even though every action button is disabled.
        /// </summary>
        private void SetUnavailableState(string message)
        {
            SearchTextBox.Enabled = false;
            SearchButton.Enabled = false;
            ClearSearchButton.Enabled = false;
            AskAiButton.Enabled = false;
            CopyButton.Enabled = false;
            StatusLabel.Text = message;
            TitleLabel.Text = "Справочник недоступен";
            ContentRichTextBox.Text = message;
        }

        private void LoadContents()
        {
            ContentsTreeView.Nodes.Clear();

            if (knowledgeBase == null || !knowledgeBase.IsAvailable)
            {
                return;
            }

            // Only chunks for the "human" audience are listed. Failures are reported through
            // LastError rather than by exceptions, so LastError is checked right after the call.
            var items = knowledgeBase.GetContents("human", null);

            if (!string.IsNullOrWhiteSpace(knowledgeBase.LastError))
            {
                ShowKnowledgeBaseError("Ошибка загрузки оглавления: " + knowledgeBase.LastError);
                return;
            }

            // Оглавление строится по документам: разделы группируются по document_id.
            // Документы сортируются по nav_order; если nav_order одинаков,
            // порядок определяется названием документа — title.
            //
            // Дерево строится по любой глубине: кто указан в parent_id, тот и родитель.
            var documents = items
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.DocumentId))
                .GroupBy(item => item.DocumentId, StringComparer.OrdinalIgnoreCase)
                .Select(group => CreateDocumentNodeInfo(group.Key, group.ToList()))
                .OrderBy(info => info.NavOrder)
                .ThenBy(info => info.Title, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            // The groups were formed with the same case-insensitive comparer, so the keys are
            // already distinct and ToDictionary cannot hit a duplicate key.
            var documentById = documents.ToDictionary(info => info.DocumentId, StringComparer.OrdinalIgnoreCase);
            var nodeByDocumentId = new Dictionary<string, TreeNode>(StringComparer.OrdinalIgnoreCase);

            // Сначала создаем все узлы документов без привязки к родителю,
            // чтобы порядок и уровень определялись только полями БД parent_id/nav_order/title.
            foreach (var info in documents)
            {
                var node = new TreeNode(info.Title);
                // CreateDocumentNodeInfo receives only non-null items from a non-empty group, so
                // RootItem is set here. Selecting a document node therefore opens its root chunk.
                node.Tag = info.RootItem;
                nodeByDocumentId[info.DocumentId] = node;
            }

            // Теперь присоединяем документы к указанным parent_id.
            // Корнем считается любой документ, у которого parent_id пустой или ссылается
            // на документ, отсутствующий в текущем составе базы знаний.
            foreach (var info in documents)
            {
                // Documents are attached in their sorted order, so siblings under one parent, and
                // the roots, keep the NavOrder-then-title order. A parent that comes later in the
                // list can still receive children first, because a TreeNode holds children before
                // it is placed in the tree.
                var node = nodeByDocumentId[info.DocumentId];
                string parentId = (info.ParentId ?? string.Empty).Trim();

                // Example: A has no parent, B has parent "A" and C has parent "b". The tree
                // becomes A > B > C, because ids compare case-insensitively and CanAttachToParent
                // has already checked the chain for cycles.
                if (CanAttachToParent(info.DocumentId, parentId, documentById) && nodeByDocumentId.ContainsKey(parentId))
                {
                    nodeByDocumentId[parentId].Nodes.Add(node);
                }
                else
                {
                    ContentsTreeView.Nodes.Add(node);
                }
            }

            // Разделы документа добавляются внутрь узла документа.
            // Чанк, который уже использован как корневой (заголовок совпадает с названием документа
            // или первый по порядку), повторно не добавляется.
            foreach (var info in documents)
            {
                var documentNode = nodeByDocumentId[info.DocumentId];

                // Section nodes are added after all child documents are attached, so inside a
                // document node the child documents come first and its sections follow, ordered by
                // ChunkOrder.
                foreach (var item in info.Items.OrderBy(value => value.ChunkOrder))
                {
                    if (item == null || string.IsNullOrWhiteSpace(item.ChunkId))
                    {
                        continue;
                    }

                    // The root chunk is already shown by the document node itself, so it would
                    // otherwise appear twice.
                    if (info.RootItem != null && string.Equals(item.ChunkId, info.RootItem.ChunkId, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var child = new TreeNode(GetHeadingNodeText(item));
                    child.Tag = item;
                    documentNode.Nodes.Add(child);
                }
            }

            if (ContentsTreeView.Nodes.Count > 0)
            {
                // Setting SelectedNode raises AfterSelect, which opens the first document's root
                // chunk as soon as the contents load.
                ContentsTreeView.SelectedNode = ContentsTreeView.Nodes[0];
                ContentsTreeView.Nodes[0].EnsureVisible();
            }

            // items.Count counts every returned contents item, including items skipped for having
            // no document id, so it can exceed the number of sections in the tree.
            StatusLabel.Text = "Документов в справочнике: " + documents.Count + ". Разделов: " + items.Count + ". База знаний: " + knowledgeBasePath;
        }

        /// <summary>
        /// Items are sorted by ChunkOrder. The first one supplies the title, parent id, section id
        /// and NavOrder. The root is the first chunk whose heading equals its document title, or
        /// else the first chunk. Example: chunk 1 "Overview" and chunk 2 "Import" in a document
        /// titled "Import" give root chunk 2, with the title taken from chunk 1. The value 100 and
        /// the generic title apply only to an empty list.
        /// </summary>
        private static HelpDocumentNodeInfo CreateDocumentNodeInfo(string documentId, List<AIKnowledgeBaseContentsItem> items)
        {
            List<AIKnowledgeBaseContentsItem> ordered = (items ?? new List<AIKnowledgeBaseContentsItem>())
                .Where(item => item != null)
                .OrderBy(item => item.ChunkOrder)
                .ToList();

            AIKnowledgeBaseContentsItem first = ordered.FirstOrDefault();
            AIKnowledgeBaseContentsItem root = ordered.FirstOrDefault(IsDocumentRootItem) ?? first;

            return new HelpDocumentNodeInfo
            {
                DocumentId = documentId ?? string.Empty,
                Title = first == null ? "Раздел справки" : GetDocumentNodeText(first),
                ParentId = first == null ? null : first.ParentId,
                SectionId = first == null ? null : first.SectionId,
                NavOrder = first == null ? 100 : first.NavOrder,
                RootItem = root,
                Items = ordered
            };
        }

        /// <summary>
        /// The parent is rejected if it is blank, the same document, or absent from the dictionary.
        /// Otherwise the ancestor chain is walked. The walk returns false when an id repeats and
        /// true when the chain ends in a blank parent or an unknown id. Example: A has parent B and
        /// B has parent A; for A, the visited ids are A and B, then A repeats, so A becomes a root,
        /// and B also fails for the same reason. A document below a cycle, such as D with parent A,
        /// is also shown as a root.
        /// </summary>
        private static bool CanAttachToParent(string documentId, string parentId, IDictionary<string, HelpDocumentNodeInfo> documents)
        {
            if (string.IsNullOrWhiteSpace(parentId)
                || string.Equals(documentId, parentId, StringComparison.OrdinalIgnoreCase)
                || documents == null
                || !documents.ContainsKey(parentId))
            {
                return false;
            }

            // Защита от циклических ссылок в БД: A -> B -> A или A -> A.
            // При такой ошибке дерево все равно покажет оба документа,
            // но не пытается вложить их друг в друга.
            HashSet<string> visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The starting document is marked as visited, so a chain that leads back to it counts
            // as a cycle.
            visited.Add(documentId ?? string.Empty);
            string cursor = parentId;

            while (!string.IsNullOrWhiteSpace(cursor))
            {
                if (!visited.Add(cursor))
                {
                    return false;
                }

                HelpDocumentNodeInfo parentInfo;
                if (!documents.TryGetValue(cursor, out parentInfo))
                {
                    // The chain leads to an id that is not loaded. That ancestor would be a root,
                    // so attaching is still acyclic.
                    return true;
                }

                cursor = (parentInfo.ParentId ?? string.Empty).Trim();
            }

            return true;
        }

        private static string GetDocumentNodeText(AIKnowledgeBaseContentsItem item)
        {
            // Falls back from the title to the document id and then to a generic label, so a node
            // text is never blank.
            string text = string.IsNullOrWhiteSpace(item.DocumentTitle) ? item.DocumentId : item.DocumentTitle;
            return string.IsNullOrWhiteSpace(text) ? "Раздел справки" : text;
        }

        private static string GetHeadingNodeText(AIKnowledgeBaseContentsItem item)
        {
            // Section nodes prefer the heading and fall back to the document title.
            if (!string.IsNullOrWhiteSpace(item.Heading))
            {
                return item.Heading;
            }

            return string.IsNullOrWhiteSpace(item.DocumentTitle) ? "Раздел справки" : item.DocumentTitle;
        }

        private static bool IsDocumentRootItem(AIKnowledgeBaseContentsItem item)
        {
            // A chunk is a document root when its trimmed heading equals its trimmed document
            // title, ignoring case. Example: heading " Import " with title "import" matches.
            return item != null
                && !string.IsNullOrWhiteSpace(item.Heading)
                && !string.IsNullOrWhiteSpace(item.DocumentTitle)
                && string.Equals(item.Heading.Trim(), item.DocumentTitle.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private void ContentsTreeView_AfterSelect(object sender, TreeViewEventArgs e)
        {
            // Document nodes carry their root chunk and section nodes carry their own item, so
            // every node with a tag opens a chunk by id.
            AIKnowledgeBaseContentsItem item = e.Node == null ? null : e.Node.Tag as AIKnowledgeBaseContentsItem;

            if (item != null)
            {
                OpenChunk(item.ChunkId);
            }
        }

        private void SearchButton_Click(object sender, EventArgs e)
        {
            RunSearch();
        }

        private void SearchTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                // SuppressKeyPress keeps the Enter key from reaching the single-line text box,
                // where it would make the default beep.
                e.SuppressKeyPress = true;
                RunSearch();
            }
        }

        private void ClearSearchButton_Click(object sender, EventArgs e)
        {
            // Only the query and the list are cleared. The open chunk and currentChunk stay, so
            // "Ask AI" can still build a prompt from the open section.
            SearchTextBox.Clear();
            SearchResultsListView.Items.Clear();
            StatusLabel.Text = "Поиск очищен. База знаний: " + knowledgeBasePath;
        }

        private void RunSearch()
        {
            if (knowledgeBase == null || !knowledgeBase.IsAvailable)
            {
                return;
            }

            // The list is cleared only after the empty-query check, so an empty query leaves the
            // previous results in place.
            string query = SearchTextBox.Text == null ? string.Empty : SearchTextBox.Text.Trim();

            if (string.IsNullOrWhiteSpace(query))
            {
                StatusLabel.Text = "Введите текст для поиска.";
                SearchTextBox.Focus();
                return;
            }

            SearchResultsListView.Items.Clear();

            // A limit of 30 is within the base's maximum of 50 set in InitializeKnowledgeBase.
            var results = knowledgeBase.Search(new AIKnowledgeBaseSearchRequest
            {
                Query = query,
                Audience = "human",
                // Форма явно ищет только среди чанков, помеченных для показа в справке.
                ShowInHelp = true,
                Limit = 30
            });

            // The list was cleared before the call, so after an error it stays empty and the
            // message explains why.
            if (!string.IsNullOrWhiteSpace(knowledgeBase.LastError))
            {
                ShowKnowledgeBaseError("Ошибка поиска: " + knowledgeBase.LastError);
                return;
            }

            foreach (var result in results)
            {
                // The row text falls back from the heading to the document title. The result
                // object goes into Tag so that a selection or a double-click can reach its
                // ChunkId.
                string title = string.IsNullOrWhiteSpace(result.Heading) ? result.DocumentTitle : result.Heading;
                var item = new ListViewItem(title);
                item.SubItems.Add(result.DocumentTitle ?? string.Empty);
                item.SubItems.Add(GetSourceStatusText(result.SourceStatus));
                item.Tag = result;
                SearchResultsListView.Items.Add(item);
            }

            string statusText = "Найдено разделов: " + results.Count;

            if (!string.IsNullOrWhiteSpace(knowledgeBase.LastWarning))
            {
                statusText += ". " + knowledgeBase.LastWarning;
            }

            StatusLabel.Text = statusText;

            if (SearchResultsListView.Items.Count > 0)
            {
                // Selecting the first row raises SelectedIndexChanged, which opens that chunk.
                // Select moves focus to the list so the arrow keys work at once.
                SearchResultsListView.Items[0].Selected = true;
                SearchResultsListView.Select();
            }
        }

        private void SearchResultsListView_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (SearchResultsListView.SelectedItems.Count == 0)
            {
                return;
            }

            AIKnowledgeBaseChunk result = SearchResultsListView.SelectedItems[0].Tag as AIKnowledgeBaseChunk;

            if (result != null)
            {
                // The chunk is loaded again by id through OpenChunk, so the title, text and
                // currentChunk come from the same path that the tree uses.
                OpenChunk(result.ChunkId);
            }
        }

        private void SearchResultsListView_DoubleClick(object sender, EventArgs e)
        {
            if (SearchResultsListView.SelectedItems.Count > 0)
            {
                OpenSearchResultInContents(SearchResultsListView.SelectedItems[0].Tag as AIKnowledgeBaseChunk);
            }
        }

        /// <summary>
        /// The contents tree is searched depth-first from each root. If the chunk is not in the
        /// tree, nothing happens and the Search tab stays active. When it is found, setting
        /// SelectedNode raises AfterSelect and the chunk opens again.
        /// </summary>
        private void OpenSearchResultInContents(AIKnowledgeBaseChunk chunk)
        {
            if (chunk == null)
            {
                return;
            }

            foreach (TreeNode root in ContentsTreeView.Nodes)
            {
                TreeNode found = FindNodeByChunkId(root, chunk.ChunkId);

                if (found != null)
                {
                    NavigationTabControl.SelectedTab = ContentsTabPage;
                    ContentsTreeView.SelectedNode = found;
                    found.EnsureVisible();
                    return;
                }
            }
        }

        /// <summary>
        /// A preorder walk that returns the first node whose tag has the given ChunkId, ignoring
        /// case. A document node matches through its root chunk before any of its children are
        /// checked.
        /// </summary>
        private TreeNode FindNodeByChunkId(TreeNode node, string chunkId)
        {
            AIKnowledgeBaseContentsItem item = node.Tag as AIKnowledgeBaseContentsItem;

            if (item != null && string.Equals(item.ChunkId, chunkId, StringComparison.OrdinalIgnoreCase))
            {
                return node;
            }

            foreach (TreeNode child in node.Nodes)
            {
                TreeNode found = FindNodeByChunkId(child, chunkId);

                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        private void OpenChunk(string chunkId)
        {
            // Only null is checked here. Callers reach this method from the tree or the result
            // list, which are filled only when the base is available.
            if (knowledgeBase == null || string.IsNullOrWhiteSpace(chunkId))
            {
                return;
            }

            AIKnowledgeBaseChunk chunk = knowledgeBase.GetChunk(chunkId);

            if (chunk == null)
            {
                // The library's LastError is preferred when it is set; otherwise the message
                // reports the missing chunk id.
                ShowKnowledgeBaseError(string.IsNullOrWhiteSpace(knowledgeBase.LastError)
                    ? "Раздел справочника не найден: " + chunkId
                    : knowledgeBase.LastError);
                return;
            }

            currentChunk = chunk;
            TitleLabel.Text = BuildTitle(chunk);
            ContentRichTextBox.Text = BuildDisplayText(chunk);
            // The caret is moved to the start so that each newly opened section shows from its
            // top.
            ContentRichTextBox.SelectionStart = 0;
            ContentRichTextBox.SelectionLength = 0;
            StatusLabel.Text = "Открыт раздел: " + (chunk.Heading ?? chunk.ChunkId);
        }

        private static string BuildTitle(AIKnowledgeBaseChunk chunk)
        {
            string title = chunk.DocumentTitle ?? string.Empty;

            // Example: title "Import" with heading "Files" gives "Import / Files"; heading
            // "import" is equal when case is ignored, so it gives just "Import".
            if (!string.IsNullOrWhiteSpace(chunk.Heading) && !string.Equals(title, chunk.Heading, StringComparison.OrdinalIgnoreCase))
            {
                title += " / " + chunk.Heading;
            }

            return title;
        }

        private static string BuildDisplayText(AIKnowledgeBaseChunk chunk)
        {
            if (chunk == null)
            {
                return string.Empty;
            }

            // The document title is passed so that FormatHelpContent can drop a leading heading
            // that only repeats the title already shown in TitleLabel.
            string content = FormatHelpContent(chunk.Content, chunk.DocumentTitle);
            return content;
        }

        /// <summary>
        /// Справка пишется в Markdown-подобном формате, но в RichTextBox markdown-синтаксис виден
        /// как технический шум. Поэтому здесь делается безопасное текстовое форматирование:
        /// - заголовки "## 1. ..." становятся обычными заголовками;
        /// - markdown-таблицы становятся табличными строками;
        /// - списки заменяются маркером •;
        /// - технические имена ValCode/ShortName/MeasureIdnt/Unit заменяются понятными названиями.
        /// </summary>
        private static string FormatHelpContent(string content, string documentTitle)
        {
            // Line endings are normalized to "\n" so that one split handles CRLF, CR and LF input.
            string text = (content ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n');
            string[] lines = text.Split(new[] { '\n' }, StringSplitOptions.None);
            StringBuilder sb = new StringBuilder();
            bool skippingDocumentTitle = false;
            bool inFence = false;

            foreach (string rawLine in lines)
            {
                string line = rawLine ?? string.Empty;
                string trimmed = line.Trim();

                // Fence lines are never output; they only switch inFence on and off. Lines inside
                // a fence skip list, inline and field-name rewriting, but the heading and table
                // checks below run before that test and apply inside fences too.
                if (trimmed.StartsWith("```", StringComparison.Ordinal))
                {
                    inFence = !inFence;

                    if (sb.Length > 0 && sb[sb.Length - 1] != '\n')
                    {
                        sb.AppendLine();
                    }

                    continue;
                }

                // A heading is 1 to 6 '#' characters followed by whitespace and text. Example: "##
                // 1. Import" gives "1. Import", underlined with 9 '─' characters; the underline is
                // capped at 70.
                Match heading = Regex.Match(trimmed, @"^#{1,6}\s+(.+)$");

                if (heading.Success)
                {
                    string headingText = CleanupInlineMarkdown(heading.Groups[1].Value);

                    // Only the first heading can be skipped, because the flag becomes true after
                    // any heading. A title-matching heading that appears later is kept.
                    if (!skippingDocumentTitle && !string.IsNullOrWhiteSpace(documentTitle) &&
                        string.Equals(headingText, documentTitle, StringComparison.OrdinalIgnoreCase))
                    {
                        skippingDocumentTitle = true;
                        continue;
                    }

                    if (sb.Length > 0)
                    {
                        sb.AppendLine();
                    }

                    sb.AppendLine(headingText);
                    sb.AppendLine(new string('─', Math.Min(headingText.Length, 70)));
                    skippingDocumentTitle = true;
                    continue;
                }

                // Table separator rows such as "| --- | :---: |" are dropped. The pattern needs at
                // least two dash cells, so a lone "---" line is not matched and passes through as
                // text.
                if (Regex.IsMatch(trimmed, @"^\|?\s*:?-{3,}:?\s*(\|\s*:?-{3,}:?\s*)+\|?$"))
                {
                    continue;
                }

                if (trimmed.StartsWith("|", StringComparison.Ordinal) && trimmed.EndsWith("|", StringComparison.Ordinal))
                {
                    // Example: "| Код | Описание |" becomes "Код    Описание". Cells get inline
                    // cleanup but not the field-name replacement applied to ordinary lines.
                    string[] cells = trimmed.Trim('|').Split('|');
                    sb.AppendLine(string.Join("    ", cells.Select(cell => CleanupInlineMarkdown(cell.Trim())).ToArray()));
                    continue;
                }

                if (!inFence)
                {
                    // A leading "-", "*" or "+" followed by a space becomes "• ", and the
                    // indentation is kept.
                    line = Regex.Replace(line, @"^(\s*)[-*+]\s+", "$1• ");
                    line = CleanupInlineMarkdown(line);
                    line = ReplaceTechnicalFieldNames(line);
                }

                sb.AppendLine(line.TrimEnd());
            }

            // The final Trim removes the blank lines that headings and fences add at the start or
            // the end.
            return sb.ToString().Trim();
        }

        private static string CleanupInlineMarkdown(string value)
        {
            string result = value ?? string.Empty;
            // "[text](target)" keeps only "text". After that, bold markers and backticks are
            // removed; single "*" and "_" characters stay.
            result = Regex.Replace(result, @"\[([^\]]+)\]\([^\)]+\)", "$1");
            result = result.Replace("**", string.Empty).Replace("__", string.Empty);
            result = result.Replace("`", string.Empty);
            return result.TrimEnd();
        }

        private static string ReplaceTechnicalFieldNames(string value)
        {
            string result = value ?? string.Empty;
            // Matching is case-sensitive, which is why "MeasureIdnt" and "measureIdnt" each need
            // their own call. The replacement texts contain no Latin names, so a later call cannot
            // rewrite an earlier result.
            result = ReplaceWholeWord(result, "ValCode", "Код");
            result = ReplaceWholeWord(result, "ShortName", "Наименование");
            result = ReplaceWholeWord(result, "LongName", "Полное наименование");
            result = ReplaceWholeWord(result, "MeasureIdnt", "Идентификатор");
            result = ReplaceWholeWord(result, "measureIdnt", "Идентификатор");
            result = ReplaceWholeWord(result, "MeasureType", "Тип");
            result = ReplaceWholeWord(result, "SortNumber", "Порядок");
            result = ReplaceWholeWord(result, "Unit", "Единица измерения");
            result = ReplaceWholeWord(result, "Filter", "Отбор");
            result = ReplaceWholeWord(result, "AreaCode", "Область данных");
            return result;
        }

        private static string ReplaceWholeWord(string value, string technicalName, string displayName)
        {
            // The lookarounds reject a match next to a Latin or Cyrillic letter, a digit or an
            // underscore. "ValCode," is replaced, but "ValCodes" and "ValCode_1" are not.
            // Regex.Escape makes the name match literally.
            return Regex.Replace(
                value ?? string.Empty,
                @"(?<![A-Za-zА-Яа-я0-9_])" + Regex.Escape(technicalName) + @"(?![A-Za-zА-Яа-я0-9_])",
                displayName,
                RegexOptions.CultureInvariant);
        }

        private static string GetSourceStatusText(string sourceStatus)
        {
            if (string.IsNullOrWhiteSpace(sourceStatus))
            {
                return string.Empty;
            }

            // The comparison is exact and case-sensitive. Any unknown status is shown unchanged,
            // and a blank status gives an empty column.
            switch (sourceStatus)
            {
                case "new_code":
                    return "новый интерфейс";
                case "project_rule":
                    return "правило проекта";
                case "generated":
                    return "сформировано";
                case "mixed":
                    return "сводный материал";
                default:
                    return sourceStatus;
            }
        }

        private void CopyButton_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(ContentRichTextBox.Text))
            {
                return;
            }

            // The formatted text shown in the box is copied, not the raw Markdown of the chunk.
            Clipboard.SetText(ContentRichTextBox.Text);
            StatusLabel.Text = "Текст раздела скопирован в буфер обмена.";
        }

        private void AskAiButton_Click(object sender, EventArgs e)
        {
            string prompt = BuildAiPrompt();

            // BuildAiPrompt has already set the status hint when it returns null, so this only
            // stops.
            if (string.IsNullOrWhiteSpace(prompt))
            {
                return;
            }

            // Only one target is used, in order: the handler, then the event, then the clipboard
            // with a message box.
            if (aiPromptHandler != null)
            {
                aiPromptHandler(prompt);
                StatusLabel.Text = "Запрос передан в ИИ.";
                return;
            }

            // The delegate is copied to a local variable so that a subscriber removed between the
            // null check and the call cannot cause a null invocation.
            EventHandler<HelpAiPromptEventArgs> handler = AskAiRequested;

            if (handler != null)
            {
                handler(this, new HelpAiPromptEventArgs(prompt));
                StatusLabel.Text = "Запрос передан в ИИ.";
                return;
            }

            Clipboard.SetText(prompt);
            StatusLabel.Text = "Обработчик ИИ не подключен. Промпт скопирован в буфер обмена.";
            MessageBox.Show("Обработчик окна ИИ не подключен. Готовый промпт скопирован в буфер обмена.", "Справочник АЭТ", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private string BuildAiPrompt()
        {
            // Non-empty search text always wins; the open section is used as the question only
            // when the box is empty. When both exist, the prompt carries the typed question plus
            // the open section's details.
            string query = SearchTextBox.Text == null ? string.Empty : SearchTextBox.Text.Trim();

            if (string.IsNullOrWhiteSpace(query) && currentChunk != null)
            {
                // Example: with an empty box and an open section "Import", the question becomes
                // "Объясни раздел справочника: Import". It falls back to the document title when
                // the heading is null.
                query = "Объясни раздел справочника: " + (currentChunk.Heading ?? currentChunk.DocumentTitle);
            }

            if (string.IsNullOrWhiteSpace(query))
            {
                StatusLabel.Text = "Введите вопрос в строке поиска или выберите раздел справочника.";
                return null;
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Ответь пользователю по справочнику модельного комплекса АЭТ.");
            sb.AppendLine("Используй локальную базу знаний через инструменты kb_search/kb_get_chunk и не изменяй модель.");
            sb.AppendLine("Вопрос пользователя: " + query);

            if (currentChunk != null)
            {
                sb.AppendLine();
                sb.AppendLine("Открытый раздел справочника:");
                sb.AppendLine("Документ: " + (currentChunk.DocumentTitle ?? string.Empty));
                sb.AppendLine("Раздел: " + (currentChunk.Heading ?? string.Empty));
                // The ChunkId lets the receiver fetch the exact open section again with
                // kb_get_chunk.
                sb.AppendLine("ChunkId: " + (currentChunk.ChunkId ?? string.Empty));
            }

            return sb.ToString();
        }

        private void ShowKnowledgeBaseError(string message)
        {
            StatusLabel.Text = message;
            // Used for library errors. It always sets the status line and shows a warning box,
            // unlike SetUnavailableState, which writes into the content area.
            MessageBox.Show(message, "Справочник АЭТ", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private bool IsInDesignMode()
        {
            // LicenseManager.UsageMode also covers designer hosting in cases where DesignMode is
            // not yet true.
            return DesignMode || LicenseManager.UsageMode == LicenseUsageMode.Designtime;
        }

        private static string ResolveKnowledgeBasePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            // Surrounding spaces and quotes are stripped, so a pasted path such as
            // "C:\kb\kb.sqlite" in quotes still resolves.
            string cleaned = path.Trim().Trim('"');

            if (File.Exists(cleaned))
            {
                return Path.GetFullPath(cleaned);
            }

            // A folder is searched for kb.sqlite directly inside it first, and then for
            // elvebex_kb\kb.sqlite.
            if (Directory.Exists(cleaned))
            {
                string processDb = Path.Combine(cleaned, "kb.sqlite");

                if (File.Exists(processDb))
                {
                    return Path.GetFullPath(processDb);
                }

                string projectHelperDb = Path.Combine(cleaned, "elvebex_kb", "kb.sqlite");

                if (File.Exists(projectHelperDb))
                {
                    return Path.GetFullPath(projectHelperDb);
                }
            }

            // A path that matches nothing is returned cleaned but unresolved.
            // InitializeKnowledgeBase then reports that file as not found.
            return cleaned;
        }

        protected override void Dispose(bool disposing)
        {
            // Only designer components are released here. The knowledge base is disposed in
            // HelpForm_FormClosed.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out the fixed 360-pixel navigation panel with the Contents and Search tabs, plus
        /// the content panel with the title, read-only text and bottom buttons. It wires every
        /// event handler used above. The search controls and both bottom buttons start disabled
        /// until InitializeKnowledgeBase enables them.
        /// </summary>
        private void InitializeComponent()
        {
            this.MainSplitContainer = new System.Windows.Forms.SplitContainer();
            this.NavigationTabControl = new System.Windows.Forms.TabControl();
            this.ContentsTabPage = new System.Windows.Forms.TabPage();
            this.ContentsTreeView = new System.Windows.Forms.TreeView();
            this.SearchTabPage = new System.Windows.Forms.TabPage();
            this.SearchResultsListView = new System.Windows.Forms.ListView();
            this.SearchHeadingColumnHeader = new System.Windows.Forms.ColumnHeader();
            this.SearchDocumentColumnHeader = new System.Windows.Forms.ColumnHeader();
            this.SearchSourceColumnHeader = new System.Windows.Forms.ColumnHeader();
            this.SearchTopPanel = new System.Windows.Forms.Panel();
            this.ClearSearchButton = new System.Windows.Forms.Button();
            this.SearchButton = new System.Windows.Forms.Button();
            this.SearchTextBox = new System.Windows.Forms.TextBox();
            this.SearchLabel = new System.Windows.Forms.Label();
            this.ContentPanel = new System.Windows.Forms.Panel();
            this.ContentRichTextBox = new System.Windows.Forms.RichTextBox();
            this.TitleLabel = new System.Windows.Forms.Label();
            this.BottomPanel = new System.Windows.Forms.Panel();
            this.StatusLabel = new System.Windows.Forms.Label();
            this.CopyButton = new System.Windows.Forms.Button();
            this.AskAiButton = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.MainSplitContainer)).BeginInit();
            this.MainSplitContainer.Panel1.SuspendLayout();
            this.MainSplitContainer.Panel2.SuspendLayout();
            this.MainSplitContainer.SuspendLayout();
            this.NavigationTabControl.SuspendLayout();
            this.ContentsTabPage.SuspendLayout();
            this.SearchTabPage.SuspendLayout();
            this.SearchTopPanel.SuspendLayout();
            this.ContentPanel.SuspendLayout();
            this.BottomPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // MainSplitContainer
            // 
            this.MainSplitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.MainSplitContainer.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
            this.MainSplitContainer.Location = new System.Drawing.Point(0, 0);
            this.MainSplitContainer.Name = "MainSplitContainer";
            // 
            // MainSplitContainer.Panel1
            // 
            this.MainSplitContainer.Panel1.Controls.Add(this.NavigationTabControl);
            this.MainSplitContainer.Panel1.Padding = new System.Windows.Forms.Padding(8);
            // 
            // MainSplitContainer.Panel2
            // 
            this.MainSplitContainer.Panel2.Controls.Add(this.ContentPanel);
            this.MainSplitContainer.Panel2.Controls.Add(this.BottomPanel);
            this.MainSplitContainer.Panel2.Padding = new System.Windows.Forms.Padding(0, 8, 8, 8);
            this.MainSplitContainer.Size = new System.Drawing.Size(1120, 720);
            this.MainSplitContainer.SplitterDistance = 360;
            this.MainSplitContainer.TabIndex = 0;
            // 
            // NavigationTabControl
            // 
            this.NavigationTabControl.Controls.Add(this.ContentsTabPage);
            this.NavigationTabControl.Controls.Add(this.SearchTabPage);
            this.NavigationTabControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.NavigationTabControl.Location = new System.Drawing.Point(8, 8);
            this.NavigationTabControl.Name = "NavigationTabControl";
            this.NavigationTabControl.SelectedIndex = 0;
            this.NavigationTabControl.Size = new System.Drawing.Size(344, 704);
            this.NavigationTabControl.TabIndex = 0;
            // 
            // ContentsTabPage
            // 
            this.ContentsTabPage.Controls.Add(this.ContentsTreeView);
            this.ContentsTabPage.Location = new System.Drawing.Point(4, 25);
            this.ContentsTabPage.Name = "ContentsTabPage";
            this.ContentsTabPage.Padding = new System.Windows.Forms.Padding(6);
            this.ContentsTabPage.Size = new System.Drawing.Size(336, 675);
            this.ContentsTabPage.TabIndex = 0;
            this.ContentsTabPage.Text = "Оглавление";
            this.ContentsTabPage.UseVisualStyleBackColor = true;
            // 
            // ContentsTreeView
            // 
            this.ContentsTreeView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ContentsTreeView.HideSelection = false;
            this.ContentsTreeView.Location = new System.Drawing.Point(6, 6);
            this.ContentsTreeView.Name = "ContentsTreeView";
            this.ContentsTreeView.Size = new System.Drawing.Size(324, 663);
            this.ContentsTreeView.TabIndex = 0;
            this.ContentsTreeView.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.ContentsTreeView_AfterSelect);
            // 
            // SearchTabPage
            // 
            this.SearchTabPage.Controls.Add(this.SearchResultsListView);
            this.SearchTabPage.Controls.Add(this.SearchTopPanel);
            this.SearchTabPage.Location = new System.Drawing.Point(4, 25);
            this.SearchTabPage.Name = "SearchTabPage";
            this.SearchTabPage.Padding = new System.Windows.Forms.Padding(6);
            this.SearchTabPage.Size = new System.Drawing.Size(336, 675);
            this.SearchTabPage.TabIndex = 1;
            this.SearchTabPage.Text = "Поиск";
            this.SearchTabPage.UseVisualStyleBackColor = true;
            // 
            // SearchResultsListView
            // 
            this.SearchResultsListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.SearchHeadingColumnHeader,
            this.SearchDocumentColumnHeader,
            this.SearchSourceColumnHeader});
            this.SearchResultsListView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.SearchResultsListView.FullRowSelect = true;
            this.SearchResultsListView.HideSelection = false;
            this.SearchResultsListView.Location = new System.Drawing.Point(6, 84);
            this.SearchResultsListView.MultiSelect = false;
            this.SearchResultsListView.Name = "SearchResultsListView";
            this.SearchResultsListView.Size = new System.Drawing.Size(324, 585);
            this.SearchResultsListView.TabIndex = 1;
            this.SearchResultsListView.UseCompatibleStateImageBehavior = false;
            this.SearchResultsListView.View = System.Windows.Forms.View.Details;
            this.SearchResultsListView.SelectedIndexChanged += new System.EventHandler(this.SearchResultsListView_SelectedIndexChanged);
            this.SearchResultsListView.DoubleClick += new System.EventHandler(this.SearchResultsListView_DoubleClick);
            // 
            // SearchHeadingColumnHeader
            // 
            this.SearchHeadingColumnHeader.Text = "Раздел";
            this.SearchHeadingColumnHeader.Width = 180;
            // 
            // SearchDocumentColumnHeader
            // 
            this.SearchDocumentColumnHeader.Text = "Документ";
            this.SearchDocumentColumnHeader.Width = 170;
            // 
            // SearchSourceColumnHeader
            // 
            this.SearchSourceColumnHeader.Text = "Источник";
            this.SearchSourceColumnHeader.Width = 110;
            // 
            // SearchTopPanel
            // 
            this.SearchTopPanel.Controls.Add(this.ClearSearchButton);
            this.SearchTopPanel.Controls.Add(this.SearchButton);
            this.SearchTopPanel.Controls.Add(this.SearchTextBox);
            this.SearchTopPanel.Controls.Add(this.SearchLabel);
            this.SearchTopPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.SearchTopPanel.Location = new System.Drawing.Point(6, 6);
            this.SearchTopPanel.Name = "SearchTopPanel";
            this.SearchTopPanel.Size = new System.Drawing.Size(324, 78);
            this.SearchTopPanel.TabIndex = 0;
            // 
            // ClearSearchButton
            // 
            this.ClearSearchButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.ClearSearchButton.Enabled = false;
            this.ClearSearchButton.Location = new System.Drawing.Point(215, 44);
            this.ClearSearchButton.Name = "ClearSearchButton";
            this.ClearSearchButton.Size = new System.Drawing.Size(106, 28);
            this.ClearSearchButton.TabIndex = 3;
            this.ClearSearchButton.Text = "Очистить";
            this.ClearSearchButton.UseVisualStyleBackColor = true;
            this.ClearSearchButton.Click += new System.EventHandler(this.ClearSearchButton_Click);
            // 
            // SearchButton
            // 
            this.SearchButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.SearchButton.Enabled = false;
            this.SearchButton.Location = new System.Drawing.Point(106, 44);
            this.SearchButton.Name = "SearchButton";
            this.SearchButton.Size = new System.Drawing.Size(103, 28);
            this.SearchButton.TabIndex = 2;
            this.SearchButton.Text = "Найти";
            this.SearchButton.UseVisualStyleBackColor = true;
            this.SearchButton.Click += new System.EventHandler(this.SearchButton_Click);
            // 
            // SearchTextBox
            // 
            this.SearchTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.SearchTextBox.Enabled = false;
            this.SearchTextBox.Location = new System.Drawing.Point(3, 19);
            this.SearchTextBox.Name = "SearchTextBox";
            this.SearchTextBox.Size = new System.Drawing.Size(318, 22);
            this.SearchTextBox.TabIndex = 1;
            this.SearchTextBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this.SearchTextBox_KeyDown);
            // 
            // SearchLabel
            // 
            this.SearchLabel.AutoSize = true;
            this.SearchLabel.Location = new System.Drawing.Point(0, 0);
            this.SearchLabel.Name = "SearchLabel";
            this.SearchLabel.Size = new System.Drawing.Size(175, 16);
            this.SearchLabel.TabIndex = 0;
            this.SearchLabel.Text = "Поиск по базе знаний";
            // 
            // ContentPanel
            // 
            this.ContentPanel.Controls.Add(this.ContentRichTextBox);
            this.ContentPanel.Controls.Add(this.TitleLabel);
            this.ContentPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ContentPanel.Location = new System.Drawing.Point(0, 8);
            this.ContentPanel.Name = "ContentPanel";
            this.ContentPanel.Size = new System.Drawing.Size(748, 642);
            this.ContentPanel.TabIndex = 0;
            // 
            // ContentRichTextBox
            // 
            this.ContentRichTextBox.BackColor = System.Drawing.SystemColors.Window;
            this.ContentRichTextBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.ContentRichTextBox.DetectUrls = true;
            this.ContentRichTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ContentRichTextBox.Font = new System.Drawing.Font("Segoe UI", 10F);
            this.ContentRichTextBox.Location = new System.Drawing.Point(0, 44);
            this.ContentRichTextBox.Name = "ContentRichTextBox";
            this.ContentRichTextBox.ReadOnly = true;
            this.ContentRichTextBox.Size = new System.Drawing.Size(748, 598);
            this.ContentRichTextBox.TabIndex = 1;
            this.ContentRichTextBox.Text = "";
            // 
            // TitleLabel
            // 
            this.TitleLabel.Dock = System.Windows.Forms.DockStyle.Top;
            this.TitleLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold);
            this.TitleLabel.Location = new System.Drawing.Point(0, 0);
            this.TitleLabel.Name = "TitleLabel";
            this.TitleLabel.Size = new System.Drawing.Size(748, 44);
            this.TitleLabel.TabIndex = 0;
            this.TitleLabel.Text = "Справочник модельного комплекса";
            this.TitleLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // BottomPanel
            // 
            this.BottomPanel.Controls.Add(this.StatusLabel);
            this.BottomPanel.Controls.Add(this.CopyButton);
            this.BottomPanel.Controls.Add(this.AskAiButton);
            this.BottomPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.BottomPanel.Location = new System.Drawing.Point(0, 650);
            this.BottomPanel.Name = "BottomPanel";
            this.BottomPanel.Size = new System.Drawing.Size(748, 62);
            this.BottomPanel.TabIndex = 1;
            // 
            // StatusLabel
            // 
            this.StatusLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.StatusLabel.Location = new System.Drawing.Point(3, 35);
            this.StatusLabel.Name = "StatusLabel";
            this.StatusLabel.Size = new System.Drawing.Size(742, 24);
            this.StatusLabel.TabIndex = 2;
            this.StatusLabel.Text = "";
            this.StatusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // CopyButton
            // 
            this.CopyButton.Enabled = false;
            this.CopyButton.Location = new System.Drawing.Point(177, 3);
            this.CopyButton.Name = "CopyButton";
            this.CopyButton.Size = new System.Drawing.Size(154, 29);
            this.CopyButton.TabIndex = 1;
            this.CopyButton.Text = "Копировать текст";
            this.CopyButton.UseVisualStyleBackColor = true;
            this.CopyButton.Click += new System.EventHandler(this.CopyButton_Click);
            // 
            // AskAiButton
            // 
            this.AskAiButton.Enabled = false;
            this.AskAiButton.Location = new System.Drawing.Point(3, 3);
            this.AskAiButton.Name = "AskAiButton";
            this.AskAiButton.Size = new System.Drawing.Size(168, 29);
            this.AskAiButton.TabIndex = 0;
            this.AskAiButton.Text = "Спросить ИИ";
            this.AskAiButton.UseVisualStyleBackColor = true;
            this.AskAiButton.Click += new System.EventHandler(this.AskAiButton_Click);
            // 
            // HelpForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1120, 720);
            this.Controls.Add(this.MainSplitContainer);
            this.MinimumSize = new System.Drawing.Size(920, 560);
            this.Name = "HelpForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Справочник модельного комплекса";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.HelpForm_FormClosed);
            this.Load += new System.EventHandler(this.HelpForm_Load);
            this.MainSplitContainer.Panel1.ResumeLayout(false);
            this.MainSplitContainer.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.MainSplitContainer)).EndInit();
            this.MainSplitContainer.ResumeLayout(false);
            this.NavigationTabControl.ResumeLayout(false);
            this.ContentsTabPage.ResumeLayout(false);
            this.SearchTabPage.ResumeLayout(false);
            this.SearchTopPanel.ResumeLayout(false);
            this.SearchTopPanel.PerformLayout();
            this.ContentPanel.ResumeLayout(false);
            this.BottomPanel.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        private System.Windows.Forms.SplitContainer MainSplitContainer;
        private System.Windows.Forms.TabControl NavigationTabControl;
        private System.Windows.Forms.TabPage ContentsTabPage;
        private System.Windows.Forms.TreeView ContentsTreeView;
        private System.Windows.Forms.TabPage SearchTabPage;
        private System.Windows.Forms.Panel SearchTopPanel;
        private System.Windows.Forms.TextBox SearchTextBox;
        private System.Windows.Forms.Label SearchLabel;
        private System.Windows.Forms.Button SearchButton;
        private System.Windows.Forms.Button ClearSearchButton;
        private System.Windows.Forms.ListView SearchResultsListView;
        private System.Windows.Forms.ColumnHeader SearchHeadingColumnHeader;
        private System.Windows.Forms.ColumnHeader SearchDocumentColumnHeader;
        private System.Windows.Forms.ColumnHeader SearchSourceColumnHeader;
        private System.Windows.Forms.Panel ContentPanel;
        private System.Windows.Forms.RichTextBox ContentRichTextBox;
        private System.Windows.Forms.Label TitleLabel;
        private System.Windows.Forms.Panel BottomPanel;
        private System.Windows.Forms.Button AskAiButton;
        private System.Windows.Forms.Button CopyButton;
        private System.Windows.Forms.Label StatusLabel;
        /// <summary>
        /// Nothing is added to this container, so it stays null and Dispose skips it.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// A per-document summary built by CreateDocumentNodeInfo. Title, ParentId, SectionId and
        /// NavOrder come from the first chunk by ChunkOrder, RootItem is the chunk the document
        /// node opens, and Items holds every chunk, sorted.
        /// </summary>
        private sealed class HelpDocumentNodeInfo
        {
            public string DocumentId { get; set; }
            public string Title { get; set; }
            public string ParentId { get; set; }
            public string SectionId { get; set; }
            public int NavOrder { get; set; }
            public AIKnowledgeBaseContentsItem RootItem { get; set; }
            public List<AIKnowledgeBaseContentsItem> Items { get; set; }
        }
    }
}
