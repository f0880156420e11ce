using System.Windows.Forms;

namespace ElveBex.Manuals
{
    partial class ManualsControl
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            RootTableLayoutPanel = new TableLayoutPanel();
            ConnectionTableLayoutPanel = new TableLayoutPanel();
            WikiUrlLabel = new Label();
            WikiUrlTextBox = new TextBox();
            ApiTokenLabel = new Label();
            ApiTokenTextBox = new TextBox();
            LocaleLabel = new Label();
            LocaleTextBox = new TextBox();
            PathPrefixLabel = new Label();
            PathPrefixTextBox = new TextBox();
            SearchLabel = new Label();
            SearchTextBox = new TextBox();
            SearchButton = new Button();
            LoadAllButton = new Button();
            RefreshButton = new Button();
            OpenInBrowserButton = new Button();
            ShowHelpButton = new Button();
            MainSplitContainer = new SplitContainer();
            PagesListView = new ListView();
            PageTitleColumnHeader = new ColumnHeader();
            PagePathColumnHeader = new ColumnHeader();
            PageDescriptionColumnHeader = new ColumnHeader();
            PageDetailsTableLayoutPanel = new TableLayoutPanel();
            SelectedTitleLabel = new Label();
            SelectedTitleTextBox = new TextBox();
            SelectedPathLabel = new Label();
            SelectedPathTextBox = new TextBox();
            SelectedUpdatedLabel = new Label();
            SelectedUpdatedTextBox = new TextBox();
            SelectedDescriptionLabel = new Label();
            SelectedDescriptionTextBox = new TextBox();
            ContentLabel = new Label();
            ContentRichTextBox = new RichTextBox();
            ErrorTextBox = new TextBox();
            StatusStrip = new StatusStrip();
            StatusLabel = new ToolStripStatusLabel();
            ManualsHelpProvider = new HelpProvider();
            RootTableLayoutPanel.SuspendLayout();
            ConnectionTableLayoutPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)MainSplitContainer).BeginInit();
            MainSplitContainer.Panel1.SuspendLayout();
            MainSplitContainer.Panel2.SuspendLayout();
            MainSplitContainer.SuspendLayout();
            PageDetailsTableLayoutPanel.SuspendLayout();
            StatusStrip.SuspendLayout();
            SuspendLayout();
            // 
            // RootTableLayoutPanel
            // 
            RootTableLayoutPanel.ColumnCount = 1;
            RootTableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            RootTableLayoutPanel.Controls.Add(ConnectionTableLayoutPanel, 0, 0);
            RootTableLayoutPanel.Controls.Add(MainSplitContainer, 0, 1);
            RootTableLayoutPanel.Controls.Add(ErrorTextBox, 0, 2);
            RootTableLayoutPanel.Controls.Add(StatusStrip, 0, 3);
            RootTableLayoutPanel.Dock = DockStyle.Fill;
            RootTableLayoutPanel.Location = new System.Drawing.Point(0, 0);
            RootTableLayoutPanel.Name = "RootTableLayoutPanel";
            RootTableLayoutPanel.RowCount = 4;
            RootTableLayoutPanel.RowStyles.Add(new RowStyle());
            RootTableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            RootTableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
            RootTableLayoutPanel.RowStyles.Add(new RowStyle());
            RootTableLayoutPanel.Size = new System.Drawing.Size(1120, 760);
            RootTableLayoutPanel.TabIndex = 0;
            // 
            // ConnectionTableLayoutPanel
            // 
            ConnectionTableLayoutPanel.AutoSize = true;
            ConnectionTableLayoutPanel.ColumnCount = 8;
            ConnectionTableLayoutPanel.ColumnStyles.Add(new ColumnStyle());
            ConnectionTableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40F));
            ConnectionTableLayoutPanel.ColumnStyles.Add(new ColumnStyle());
            ConnectionTableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35F));
            ConnectionTableLayoutPanel.ColumnStyles.Add(new ColumnStyle());
            ConnectionTableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70F));
            ConnectionTableLayoutPanel.ColumnStyles.Add(new ColumnStyle());
            ConnectionTableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            ConnectionTableLayoutPanel.Controls.Add(WikiUrlLabel, 0, 0);
            ConnectionTableLayoutPanel.Controls.Add(WikiUrlTextBox, 1, 0);
            ConnectionTableLayoutPanel.Controls.Add(ApiTokenLabel, 2, 0);
            ConnectionTableLayoutPanel.Controls.Add(ApiTokenTextBox, 3, 0);
            ConnectionTableLayoutPanel.Controls.Add(LocaleLabel, 4, 0);
            ConnectionTableLayoutPanel.Controls.Add(LocaleTextBox, 5, 0);
            ConnectionTableLayoutPanel.Controls.Add(PathPrefixLabel, 6, 0);
            ConnectionTableLayoutPanel.Controls.Add(PathPrefixTextBox, 7, 0);
            ConnectionTableLayoutPanel.Controls.Add(SearchLabel, 0, 1);
            ConnectionTableLayoutPanel.Controls.Add(SearchTextBox, 1, 1);
            ConnectionTableLayoutPanel.Controls.Add(SearchButton, 2, 1);
            ConnectionTableLayoutPanel.Controls.Add(LoadAllButton, 3, 1);
            ConnectionTableLayoutPanel.Controls.Add(RefreshButton, 4, 1);
            ConnectionTableLayoutPanel.Controls.Add(OpenInBrowserButton, 5, 1);
            ConnectionTableLayoutPanel.Controls.Add(ShowHelpButton, 6, 1);
            ConnectionTableLayoutPanel.Dock = DockStyle.Fill;
            ConnectionTableLayoutPanel.Location = new System.Drawing.Point(3, 3);
            ConnectionTableLayoutPanel.Name = "ConnectionTableLayoutPanel";
            ConnectionTableLayoutPanel.Padding = new Padding(6);
            ConnectionTableLayoutPanel.RowCount = 2;
            ConnectionTableLayoutPanel.RowStyles.Add(new RowStyle());
            ConnectionTableLayoutPanel.RowStyles.Add(new RowStyle());
            ConnectionTableLayoutPanel.Size = new System.Drawing.Size(1114, 73);
            ConnectionTableLayoutPanel.TabIndex = 0;
            // 
            // WikiUrlLabel
            // 
            WikiUrlLabel.Anchor = AnchorStyles.Left;
            WikiUrlLabel.AutoSize = true;
            WikiUrlLabel.Location = new System.Drawing.Point(9, 12);
            WikiUrlLabel.Name = "WikiUrlLabel";
            WikiUrlLabel.Size = new System.Drawing.Size(76, 16);
            WikiUrlLabel.TabIndex = 0;
            WikiUrlLabel.Text = "URL Wiki.js";
            // 
            // WikiUrlTextBox
            // 
            WikiUrlTextBox.Dock = DockStyle.Fill;
            WikiUrlTextBox.Location = new System.Drawing.Point(91, 9);
            WikiUrlTextBox.Name = "WikiUrlTextBox";
            WikiUrlTextBox.Size = new System.Drawing.Size(275, 22);
            WikiUrlTextBox.TabIndex = 1;
            // 
            // ApiTokenLabel
            // 
            ApiTokenLabel.Anchor = AnchorStyles.Left;
            ApiTokenLabel.AutoSize = true;
            ApiTokenLabel.Location = new System.Drawing.Point(372, 12);
            ApiTokenLabel.Name = "ApiTokenLabel";
            ApiTokenLabel.Size = new System.Drawing.Size(64, 16);
            ApiTokenLabel.TabIndex = 2;
            ApiTokenLabel.Text = "API token";
            // 
            // ApiTokenTextBox
            // 
            ApiTokenTextBox.Dock = DockStyle.Fill;
            ApiTokenTextBox.Location = new System.Drawing.Point(443, 9);
            ApiTokenTextBox.Name = "ApiTokenTextBox";
            ApiTokenTextBox.Size = new System.Drawing.Size(240, 22);
            ApiTokenTextBox.TabIndex = 3;
            // 
            // LocaleLabel
            // 
            LocaleLabel.Anchor = AnchorStyles.Left;
            LocaleLabel.AutoSize = true;
            LocaleLabel.Location = new System.Drawing.Point(689, 12);
            LocaleLabel.Name = "LocaleLabel";
            LocaleLabel.Size = new System.Drawing.Size(48, 16);
            LocaleLabel.TabIndex = 4;
            LocaleLabel.Text = "Locale";
            // 
            // LocaleTextBox
            // 
            LocaleTextBox.Dock = DockStyle.Fill;
            LocaleTextBox.Location = new System.Drawing.Point(776, 9);
            LocaleTextBox.Name = "LocaleTextBox";
            LocaleTextBox.Size = new System.Drawing.Size(64, 22);
            LocaleTextBox.TabIndex = 5;
            LocaleTextBox.Text = "ru";
            // 
            // PathPrefixLabel
            // 
            PathPrefixLabel.Anchor = AnchorStyles.Left;
            PathPrefixLabel.AutoSize = true;
            PathPrefixLabel.Location = new System.Drawing.Point(846, 12);
            PathPrefixLabel.Name = "PathPrefixLabel";
            PathPrefixLabel.Size = new System.Drawing.Size(69, 16);
            PathPrefixLabel.TabIndex = 6;
            PathPrefixLabel.Text = "Path prefix";
            // 
            // PathPrefixTextBox
            // 
            PathPrefixTextBox.Dock = DockStyle.Fill;
            PathPrefixTextBox.Location = new System.Drawing.Point(934, 9);
            PathPrefixTextBox.Name = "PathPrefixTextBox";
            PathPrefixTextBox.Size = new System.Drawing.Size(171, 22);
            PathPrefixTextBox.TabIndex = 7;
            // 
            // SearchLabel
            // 
            SearchLabel.Anchor = AnchorStyles.Left;
            SearchLabel.AutoSize = true;
            SearchLabel.Location = new System.Drawing.Point(9, 42);
            SearchLabel.Name = "SearchLabel";
            SearchLabel.Size = new System.Drawing.Size(47, 16);
            SearchLabel.TabIndex = 8;
            SearchLabel.Text = "Поиск";
            // 
            // SearchTextBox
            // 
            SearchTextBox.Dock = DockStyle.Fill;
            SearchTextBox.Location = new System.Drawing.Point(91, 37);
            SearchTextBox.Name = "SearchTextBox";
            SearchTextBox.Size = new System.Drawing.Size(275, 22);
            SearchTextBox.TabIndex = 9;
            // 
            // SearchButton
            // 
            SearchButton.AutoSize = true;
            SearchButton.Location = new System.Drawing.Point(372, 37);
            SearchButton.Name = "SearchButton";
            SearchButton.Size = new System.Drawing.Size(65, 27);
            SearchButton.TabIndex = 10;
            SearchButton.Text = "Найти";
            SearchButton.UseVisualStyleBackColor = true;
            SearchButton.Click += SearchButton_Click;
            // 
            // LoadAllButton
            // 
            LoadAllButton.AutoSize = true;
            LoadAllButton.Location = new System.Drawing.Point(443, 37);
            LoadAllButton.Name = "LoadAllButton";
            LoadAllButton.Size = new System.Drawing.Size(112, 27);
            LoadAllButton.TabIndex = 11;
            LoadAllButton.Text = "Загрузить все";
            LoadAllButton.UseVisualStyleBackColor = true;
            LoadAllButton.Click += LoadAllButton_Click;
            // 
            // RefreshButton
            // 
            RefreshButton.AutoSize = true;
            RefreshButton.Location = new System.Drawing.Point(689, 37);
            RefreshButton.Name = "RefreshButton";
            RefreshButton.Size = new System.Drawing.Size(81, 27);
            RefreshButton.TabIndex = 12;
            RefreshButton.Text = "Обновить";
            RefreshButton.UseVisualStyleBackColor = true;
            RefreshButton.Click += RefreshButton_Click;
            // 
            // OpenInBrowserButton
            // 
            OpenInBrowserButton.AutoSize = true;
            OpenInBrowserButton.Location = new System.Drawing.Point(776, 37);
            OpenInBrowserButton.Name = "OpenInBrowserButton";
            OpenInBrowserButton.Size = new System.Drawing.Size(64, 27);
            OpenInBrowserButton.TabIndex = 13;
            OpenInBrowserButton.Text = "Открыть в браузере";
            OpenInBrowserButton.UseVisualStyleBackColor = true;
            OpenInBrowserButton.Click += OpenInBrowserButton_Click;
            // 
            // ShowHelpButton
            // 
            ShowHelpButton.AutoSize = true;
            ShowHelpButton.Enabled = false;
            ShowHelpButton.Location = new System.Drawing.Point(846, 37);
            ShowHelpButton.Name = "ShowHelpButton";
            ShowHelpButton.Size = new System.Drawing.Size(82, 27);
            ShowHelpButton.TabIndex = 14;
            ShowHelpButton.Text = "Справка";
            ShowHelpButton.UseVisualStyleBackColor = true;
            ShowHelpButton.Click += ShowHelpButton_Click;
            // 
            // MainSplitContainer
            // 
            MainSplitContainer.Dock = DockStyle.Fill;
            MainSplitContainer.Location = new System.Drawing.Point(3, 82);
            MainSplitContainer.Name = "MainSplitContainer";
            // 
            // MainSplitContainer.Panel1
            // 
            MainSplitContainer.Panel1.Controls.Add(PagesListView);
            // 
            // MainSplitContainer.Panel2
            // 
            MainSplitContainer.Panel2.Controls.Add(PageDetailsTableLayoutPanel);
            MainSplitContainer.Size = new System.Drawing.Size(1114, 597);
            MainSplitContainer.SplitterDistance = 510;
            MainSplitContainer.TabIndex = 1;
            // 
            // PagesListView
            // 
            PagesListView.Columns.AddRange(new ColumnHeader[] { PageTitleColumnHeader, PagePathColumnHeader, PageDescriptionColumnHeader });
            PagesListView.Dock = DockStyle.Fill;
            PagesListView.FullRowSelect = true;
            PagesListView.GridLines = true;
            PagesListView.HideSelection = false;
            PagesListView.Location = new System.Drawing.Point(0, 0);
            PagesListView.MultiSelect = false;
            PagesListView.Name = "PagesListView";
            PagesListView.Size = new System.Drawing.Size(510, 597);
            PagesListView.TabIndex = 0;
            PagesListView.UseCompatibleStateImageBehavior = false;
            PagesListView.View = View.Details;
            PagesListView.SelectedIndexChanged += PagesListView_SelectedIndexChanged;
            // 
            // PageTitleColumnHeader
            // 
            PageTitleColumnHeader.Text = "Заголовок";
            PageTitleColumnHeader.Width = 180;
            // 
            // PagePathColumnHeader
            // 
            PagePathColumnHeader.Text = "Путь";
            PagePathColumnHeader.Width = 170;
            // 
            // PageDescriptionColumnHeader
            // 
            PageDescriptionColumnHeader.Text = "Описание";
            PageDescriptionColumnHeader.Width = 220;
            // 
            // PageDetailsTableLayoutPanel
            // 
            PageDetailsTableLayoutPanel.ColumnCount = 2;
            PageDetailsTableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110F));
            PageDetailsTableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            PageDetailsTableLayoutPanel.Controls.Add(SelectedTitleLabel, 0, 0);
            PageDetailsTableLayoutPanel.Controls.Add(SelectedTitleTextBox, 1, 0);
            PageDetailsTableLayoutPanel.Controls.Add(SelectedPathLabel, 0, 1);
            PageDetailsTableLayoutPanel.Controls.Add(SelectedPathTextBox, 1, 1);
            PageDetailsTableLayoutPanel.Controls.Add(SelectedUpdatedLabel, 0, 2);
            PageDetailsTableLayoutPanel.Controls.Add(SelectedUpdatedTextBox, 1, 2);
            PageDetailsTableLayoutPanel.Controls.Add(SelectedDescriptionLabel, 0, 3);
            PageDetailsTableLayoutPanel.Controls.Add(SelectedDescriptionTextBox, 1, 3);
            PageDetailsTableLayoutPanel.Controls.Add(ContentLabel, 0, 4);
            PageDetailsTableLayoutPanel.Controls.Add(ContentRichTextBox, 0, 5);
            PageDetailsTableLayoutPanel.Dock = DockStyle.Fill;
            PageDetailsTableLayoutPanel.Location = new System.Drawing.Point(0, 0);
            PageDetailsTableLayoutPanel.Name = "PageDetailsTableLayoutPanel";
            PageDetailsTableLayoutPanel.RowCount = 6;
            PageDetailsTableLayoutPanel.RowStyles.Add(new RowStyle());
            PageDetailsTableLayoutPanel.RowStyles.Add(new RowStyle());
            PageDetailsTableLayoutPanel.RowStyles.Add(new RowStyle());
            PageDetailsTableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 56F));
            PageDetailsTableLayoutPanel.RowStyles.Add(new RowStyle());
            PageDetailsTableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            PageDetailsTableLayoutPanel.Size = new System.Drawing.Size(600, 597);
            PageDetailsTableLayoutPanel.TabIndex = 0;
            // 
            // SelectedTitleLabel
            // 
            SelectedTitleLabel.Anchor = AnchorStyles.Left;
            SelectedTitleLabel.AutoSize = true;
            SelectedTitleLabel.Location = new System.Drawing.Point(3, 6);
            SelectedTitleLabel.Name = "SelectedTitleLabel";
            SelectedTitleLabel.Size = new System.Drawing.Size(77, 16);
            SelectedTitleLabel.TabIndex = 0;
            SelectedTitleLabel.Text = "Заголовок";
            // 
            // SelectedTitleTextBox
            // 
            SelectedTitleTextBox.Dock = DockStyle.Fill;
            SelectedTitleTextBox.Location = new System.Drawing.Point(113, 3);
            SelectedTitleTextBox.Name = "SelectedTitleTextBox";
            SelectedTitleTextBox.ReadOnly = true;
            SelectedTitleTextBox.Size = new System.Drawing.Size(484, 22);
            SelectedTitleTextBox.TabIndex = 1;
            // 
            // SelectedPathLabel
            // 
            SelectedPathLabel.Anchor = AnchorStyles.Left;
            SelectedPathLabel.AutoSize = true;
            SelectedPathLabel.Location = new System.Drawing.Point(3, 34);
            SelectedPathLabel.Name = "SelectedPathLabel";
            SelectedPathLabel.Size = new System.Drawing.Size(39, 16);
            SelectedPathLabel.TabIndex = 2;
            SelectedPathLabel.Text = "Путь";
            // 
            // SelectedPathTextBox
            // 
            SelectedPathTextBox.Dock = DockStyle.Fill;
            SelectedPathTextBox.Location = new System.Drawing.Point(113, 31);
            SelectedPathTextBox.Name = "SelectedPathTextBox";
            SelectedPathTextBox.ReadOnly = true;
            SelectedPathTextBox.Size = new System.Drawing.Size(484, 22);
            SelectedPathTextBox.TabIndex = 3;
            // 
            // SelectedUpdatedLabel
            // 
            SelectedUpdatedLabel.Anchor = AnchorStyles.Left;
            SelectedUpdatedLabel.AutoSize = true;
            SelectedUpdatedLabel.Location = new System.Drawing.Point(3, 62);
            SelectedUpdatedLabel.Name = "SelectedUpdatedLabel";
            SelectedUpdatedLabel.Size = new System.Drawing.Size(81, 16);
            SelectedUpdatedLabel.TabIndex = 4;
            SelectedUpdatedLabel.Text = "Обновлено";
            // 
            // SelectedUpdatedTextBox
            // 
            SelectedUpdatedTextBox.Dock = DockStyle.Fill;
            SelectedUpdatedTextBox.Location = new System.Drawing.Point(113, 59);
            SelectedUpdatedTextBox.Name = "SelectedUpdatedTextBox";
            SelectedUpdatedTextBox.ReadOnly = true;
            SelectedUpdatedTextBox.Size = new System.Drawing.Size(484, 22);
            SelectedUpdatedTextBox.TabIndex = 5;
            // 
            // SelectedDescriptionLabel
            // 
            SelectedDescriptionLabel.Anchor = AnchorStyles.Left;
            SelectedDescriptionLabel.AutoSize = true;
            SelectedDescriptionLabel.Location = new System.Drawing.Point(3, 104);
            SelectedDescriptionLabel.Name = "SelectedDescriptionLabel";
            SelectedDescriptionLabel.Size = new System.Drawing.Size(72, 16);
            SelectedDescriptionLabel.TabIndex = 6;
            SelectedDescriptionLabel.Text = "Описание";
            // 
            // SelectedDescriptionTextBox
            // 
            SelectedDescriptionTextBox.Dock = DockStyle.Fill;
            SelectedDescriptionTextBox.Location = new System.Drawing.Point(113, 87);
            SelectedDescriptionTextBox.Multiline = true;
            SelectedDescriptionTextBox.Name = "SelectedDescriptionTextBox";
            SelectedDescriptionTextBox.ReadOnly = true;
            SelectedDescriptionTextBox.ScrollBars = ScrollBars.Vertical;
            SelectedDescriptionTextBox.Size = new System.Drawing.Size(484, 50);
            SelectedDescriptionTextBox.TabIndex = 7;
            // 
            // ContentLabel
            // 
            ContentLabel.Anchor = AnchorStyles.Left;
            ContentLabel.AutoSize = true;
            ContentLabel.Location = new System.Drawing.Point(3, 140);
            ContentLabel.Name = "ContentLabel";
            ContentLabel.Size = new System.Drawing.Size(90, 16);
            ContentLabel.TabIndex = 8;
            ContentLabel.Text = "Содержимое";
            // 
            // ContentRichTextBox
            // 
            PageDetailsTableLayoutPanel.SetColumnSpan(ContentRichTextBox, 2);
            ContentRichTextBox.Dock = DockStyle.Fill;
            ContentRichTextBox.Font = new System.Drawing.Font("Consolas", 10F);
            ContentRichTextBox.Location = new System.Drawing.Point(3, 159);
            ContentRichTextBox.Name = "ContentRichTextBox";
            ContentRichTextBox.ReadOnly = true;
            ContentRichTextBox.Size = new System.Drawing.Size(594, 435);
            ContentRichTextBox.TabIndex = 9;
            ContentRichTextBox.Text = "";
            ContentRichTextBox.WordWrap = false;
            // 
            // ErrorTextBox
            // 
            ErrorTextBox.BackColor = System.Drawing.SystemColors.Info;
            ErrorTextBox.Dock = DockStyle.Fill;
            ErrorTextBox.ForeColor = System.Drawing.Color.Maroon;
            ErrorTextBox.Location = new System.Drawing.Point(3, 685);
            ErrorTextBox.Multiline = true;
            ErrorTextBox.Name = "ErrorTextBox";
            ErrorTextBox.ReadOnly = true;
            ErrorTextBox.ScrollBars = ScrollBars.Vertical;
            ErrorTextBox.Size = new System.Drawing.Size(1114, 46);
            ErrorTextBox.TabIndex = 2;
            // 
            // StatusStrip
            // 
            StatusStrip.ImageScalingSize = new System.Drawing.Size(20, 20);
            StatusStrip.Items.AddRange(new ToolStripItem[] { StatusLabel });
            StatusStrip.Location = new System.Drawing.Point(0, 734);
            StatusStrip.Name = "StatusStrip";
            StatusStrip.Size = new System.Drawing.Size(1120, 26);
            StatusStrip.TabIndex = 3;
            StatusStrip.Text = "statusStrip1";
            // 
            // StatusLabel
            // 
            StatusLabel.Name = "StatusLabel";
            StatusLabel.Size = new System.Drawing.Size(121, 20);
            StatusLabel.Text = "Готово к работе";
            // 
            // ManualsControl
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(RootTableLayoutPanel);
            Name = "ManualsControl";
            Size = new System.Drawing.Size(1120, 760);
            RootTableLayoutPanel.ResumeLayout(false);
            RootTableLayoutPanel.PerformLayout();
            ConnectionTableLayoutPanel.ResumeLayout(false);
            ConnectionTableLayoutPanel.PerformLayout();
            MainSplitContainer.Panel1.ResumeLayout(false);
            MainSplitContainer.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)MainSplitContainer).EndInit();
            MainSplitContainer.ResumeLayout(false);
            PageDetailsTableLayoutPanel.ResumeLayout(false);
            PageDetailsTableLayoutPanel.PerformLayout();
            StatusStrip.ResumeLayout(false);
            StatusStrip.PerformLayout();
            ResumeLayout(false);
        }

        #endregion

        private TableLayoutPanel RootTableLayoutPanel;
        private TableLayoutPanel ConnectionTableLayoutPanel;
        private Label WikiUrlLabel;
        private TextBox WikiUrlTextBox;
        private Label ApiTokenLabel;
        private TextBox ApiTokenTextBox;
        private Label LocaleLabel;
        private TextBox LocaleTextBox;
        private Label PathPrefixLabel;
        private TextBox PathPrefixTextBox;
        private Label SearchLabel;
        private TextBox SearchTextBox;
        private Button SearchButton;
        private Button LoadAllButton;
        private Button RefreshButton;
        private Button OpenInBrowserButton;
        private Button ShowHelpButton;
        private SplitContainer MainSplitContainer;
        private ListView PagesListView;
        private ColumnHeader PageTitleColumnHeader;
        private ColumnHeader PagePathColumnHeader;
        private ColumnHeader PageDescriptionColumnHeader;
        private TableLayoutPanel PageDetailsTableLayoutPanel;
        private Label SelectedTitleLabel;
        private TextBox SelectedTitleTextBox;
        private Label SelectedPathLabel;
        private TextBox SelectedPathTextBox;
        private Label SelectedUpdatedLabel;
        private TextBox SelectedUpdatedTextBox;
        private Label SelectedDescriptionLabel;
        private TextBox SelectedDescriptionTextBox;
        private Label ContentLabel;
        private RichTextBox ContentRichTextBox;
        private TextBox ErrorTextBox;
        private StatusStrip StatusStrip;
        private ToolStripStatusLabel StatusLabel;
        private HelpProvider ManualsHelpProvider;
    }
}
