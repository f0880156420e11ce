namespace ElveBex.AI
{
    partial class AI_Panel_Compact
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.RootPanel = new System.Windows.Forms.Panel();
            this.HistoryHeaderPanel = new System.Windows.Forms.TableLayoutPanel();
            this.RoleTitleLabel = new System.Windows.Forms.Label();
            this.MainSplitContainer = new System.Windows.Forms.SplitContainer();
            this.ConversationPanel = new System.Windows.Forms.Panel();
            this.ConversationRichTextBox = new System.Windows.Forms.RichTextBox();
            this.SliderPanel = new System.Windows.Forms.Panel();
            this.CopyCurrentLabel = new System.Windows.Forms.Label();
            this.NextLabel = new System.Windows.Forms.Label();
            this.SliderLabel = new System.Windows.Forms.Label();
            this.PrevLabel = new System.Windows.Forms.Label();
            this.RequestPanel = new System.Windows.Forms.Panel();
            this.RequestTextBox = new AIRequestTextBox();
            this.RequestCommandsPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.AddFileLabel = new System.Windows.Forms.Label();
            this.CopyPromptLabel = new System.Windows.Forms.Label();
            this.SendLabel = new System.Windows.Forms.Label();
            this.StopLabel = new System.Windows.Forms.Label();
            this.FilesLabel = new System.Windows.Forms.Label();
            this.BottomCommandsPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.NewThemeLabel = new System.Windows.Forms.Label();
            this.ClearContextLabel = new System.Windows.Forms.Label();
            this.LLMSetupLabel = new System.Windows.Forms.Label();
            this.ModelAndThinkingLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
            this.ActiveLLMCaptionLabel = new System.Windows.Forms.Label();
            this.ActiveLLMComboBox = new System.Windows.Forms.ComboBox();
            this.ThinkingCheckBox = new System.Windows.Forms.CheckBox();
            this.ExecutionStatusStrip = new System.Windows.Forms.StatusStrip();
            this.ExecutionStatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.ExecutionProgressBar = new System.Windows.Forms.ToolStripProgressBar();
            this.TopicPanel = new System.Windows.Forms.Panel();
            this.ThemeComboBox = new System.Windows.Forms.ComboBox();
            this.ThemeCaptionLabel = new System.Windows.Forms.Label();
            this.ExpandLabel = new System.Windows.Forms.Label();
            this.RootPanel.SuspendLayout();
            this.HistoryHeaderPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.MainSplitContainer)).BeginInit();
            this.MainSplitContainer.Panel1.SuspendLayout();
            this.MainSplitContainer.Panel2.SuspendLayout();
            this.MainSplitContainer.SuspendLayout();
            this.ConversationPanel.SuspendLayout();
            this.SliderPanel.SuspendLayout();
            this.RequestPanel.SuspendLayout();
            this.RequestCommandsPanel.SuspendLayout();
            this.BottomCommandsPanel.SuspendLayout();
            this.ExecutionStatusStrip.SuspendLayout();
            this.TopicPanel.SuspendLayout();
            this.ModelAndThinkingLayoutPanel.SuspendLayout();
            this.SuspendLayout();

            // 
            // RootPanel
            // 
            this.RootPanel.BackColor = System.Drawing.SystemColors.Window;
            this.RootPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.RootPanel.Controls.Add(this.MainSplitContainer);
            this.RootPanel.Controls.Add(this.BottomCommandsPanel);
            this.RootPanel.Controls.Add(this.ExecutionStatusStrip);
            this.RootPanel.Controls.Add(this.TopicPanel);
            this.RootPanel.Controls.Add(this.HistoryHeaderPanel);
            this.RootPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.RootPanel.Location = new System.Drawing.Point(0, 0);
            this.RootPanel.Name = "RootPanel";
            this.RootPanel.Size = new System.Drawing.Size(540, 520);
            this.RootPanel.TabIndex = 0;

            // 
            // HistoryHeaderPanel
            // 
            this.HistoryHeaderPanel.BackColor = System.Drawing.SystemColors.Control;
            this.HistoryHeaderPanel.ColumnCount = 1;
            this.HistoryHeaderPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100f));
            this.HistoryHeaderPanel.Controls.Add(this.RoleTitleLabel, 0, 0);
            this.HistoryHeaderPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.HistoryHeaderPanel.Location = new System.Drawing.Point(0, 0);
            this.HistoryHeaderPanel.Margin = new System.Windows.Forms.Padding(0);
            this.HistoryHeaderPanel.Name = "HistoryHeaderPanel";
            this.HistoryHeaderPanel.Padding = new System.Windows.Forms.Padding(8, 0, 8, 0);
            this.HistoryHeaderPanel.RowCount = 1;
            this.HistoryHeaderPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100f));
            this.HistoryHeaderPanel.Size = new System.Drawing.Size(538, 27);
            this.HistoryHeaderPanel.TabIndex = 6;

            // 
            // RoleTitleLabel
            // 
            this.RoleTitleLabel.BackColor = System.Drawing.SystemColors.Control;
            this.RoleTitleLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.RoleTitleLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f, System.Drawing.FontStyle.Bold);
            this.RoleTitleLabel.Location = new System.Drawing.Point(8, 0);
            this.RoleTitleLabel.Margin = new System.Windows.Forms.Padding(0);
            this.RoleTitleLabel.Name = "RoleTitleLabel";
            this.RoleTitleLabel.Size = new System.Drawing.Size(522, 27);
            this.RoleTitleLabel.TabIndex = 1;
            this.RoleTitleLabel.Text = "Режим разработка";
            this.RoleTitleLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // MainSplitContainer
            // 
            this.MainSplitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.MainSplitContainer.Location = new System.Drawing.Point(0, 91);
            this.MainSplitContainer.Name = "MainSplitContainer";
            this.MainSplitContainer.Orientation = System.Windows.Forms.Orientation.Horizontal;
            this.MainSplitContainer.Panel1.Controls.Add(this.ConversationPanel);
            this.MainSplitContainer.Panel2.Controls.Add(this.RequestPanel);
            this.MainSplitContainer.Size = new System.Drawing.Size(538, 373);
            this.MainSplitContainer.SplitterDistance = 243;
            this.MainSplitContainer.TabIndex = 3;

            // 
            // ConversationPanel
            // 
            this.ConversationPanel.Controls.Add(this.ConversationRichTextBox);
            this.ConversationPanel.Controls.Add(this.SliderPanel);
            this.ConversationPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ConversationPanel.Location = new System.Drawing.Point(0, 0);
            this.ConversationPanel.Name = "ConversationPanel";
            this.ConversationPanel.Padding = new System.Windows.Forms.Padding(8, 0, 8, 4);
            this.ConversationPanel.Size = new System.Drawing.Size(538, 260);
            this.ConversationPanel.TabIndex = 0;

            // 
            // ConversationRichTextBox
            // 
            this.ConversationRichTextBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.ConversationRichTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ConversationRichTextBox.Location = new System.Drawing.Point(8, 28);
            this.ConversationRichTextBox.Name = "ConversationRichTextBox";
            this.ConversationRichTextBox.ReadOnly = true;
            this.ConversationRichTextBox.Size = new System.Drawing.Size(522, 228);
            this.ConversationRichTextBox.TabIndex = 1;
            this.ConversationRichTextBox.Text = "";

            // 
            // SliderPanel
            // 
            this.SliderPanel.Controls.Add(this.CopyCurrentLabel);
            this.SliderPanel.Controls.Add(this.NextLabel);
            this.SliderPanel.Controls.Add(this.SliderLabel);
            this.SliderPanel.Controls.Add(this.PrevLabel);
            this.SliderPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.SliderPanel.Location = new System.Drawing.Point(8, 0);
            this.SliderPanel.Name = "SliderPanel";
            this.SliderPanel.Size = new System.Drawing.Size(522, 28);
            this.SliderPanel.TabIndex = 0;

            // 
            // CopyCurrentLabel
            // 
            this.CopyCurrentLabel.AutoSize = true;
            this.CopyCurrentLabel.Location = new System.Drawing.Point(204, 7);
            this.CopyCurrentLabel.Cursor = System.Windows.Forms.Cursors.Hand;
            this.CopyCurrentLabel.ForeColor = System.Drawing.Color.RoyalBlue;
            this.CopyCurrentLabel.Name = "CopyCurrentLabel";
            this.CopyCurrentLabel.Padding = new System.Windows.Forms.Padding(4, 2, 4, 2);
            this.CopyCurrentLabel.Size = new System.Drawing.Size(151, 20);
            this.CopyCurrentLabel.TabIndex = 3;
            this.CopyCurrentLabel.Text = "Копировать текущий";
            this.CopyCurrentLabel.Click += new System.EventHandler(this.CopyCurrentLabel_Click);

            // 
            // NextLabel
            // 
            this.NextLabel.AutoSize = false;
            this.NextLabel.Cursor = System.Windows.Forms.Cursors.Hand;
            this.NextLabel.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left;
            this.NextLabel.ForeColor = System.Drawing.Color.RoyalBlue;
            this.NextLabel.Margin = new System.Windows.Forms.Padding(0);
            this.NextLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9f, System.Drawing.FontStyle.Bold);
            this.NextLabel.Location = new System.Drawing.Point(131, 1);
            this.NextLabel.Name = "NextLabel";
            this.NextLabel.Padding = new System.Windows.Forms.Padding(0);
            this.NextLabel.Size = new System.Drawing.Size(34, 26);
            this.NextLabel.TabIndex = 2;
            this.NextLabel.Text = "▶";
            this.NextLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.NextLabel.Click += new System.EventHandler(this.NextLabel_Click);

            // 
            // SliderLabel
            // 
            this.SliderLabel.AutoSize = false;
            this.SliderLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9f, System.Drawing.FontStyle.Bold);
            this.SliderLabel.Location = new System.Drawing.Point(46, 2);
            this.SliderLabel.Name = "SliderLabel";
            this.SliderLabel.Size = new System.Drawing.Size(82, 24);
            this.SliderLabel.TabIndex = 1;
            this.SliderLabel.Text = "1 / 1";
            this.SliderLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;

            // 
            // PrevLabel
            // 
            this.PrevLabel.AutoSize = false;
            this.PrevLabel.Cursor = System.Windows.Forms.Cursors.Hand;
            this.PrevLabel.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left;
            this.PrevLabel.ForeColor = System.Drawing.Color.RoyalBlue;
            this.PrevLabel.Margin = new System.Windows.Forms.Padding(0);
            this.PrevLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9f, System.Drawing.FontStyle.Bold);
            this.PrevLabel.Location = new System.Drawing.Point(8, 1);
            this.PrevLabel.Name = "PrevLabel";
            this.PrevLabel.Padding = new System.Windows.Forms.Padding(0);
            this.PrevLabel.Size = new System.Drawing.Size(34, 26);
            this.PrevLabel.TabIndex = 0;
            this.PrevLabel.Text = "◀";
            this.PrevLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.PrevLabel.Click += new System.EventHandler(this.PrevLabel_Click);

            // 
            // RequestPanel
            // 
            this.RequestPanel.Controls.Add(this.RequestTextBox);
            this.RequestPanel.Controls.Add(this.RequestCommandsPanel);
            this.RequestPanel.Controls.Add(this.FilesLabel);
            this.RequestPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.RequestPanel.Location = new System.Drawing.Point(0, 0);
            this.RequestPanel.Name = "RequestPanel";
            this.RequestPanel.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
            this.RequestPanel.Size = new System.Drawing.Size(538, 152);
            this.RequestPanel.TabIndex = 0;

            // 
            // RequestTextBox
            // 
            this.RequestTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.RequestTextBox.AcceptsReturn = true;
            this.RequestTextBox.Location = new System.Drawing.Point(8, 4);
            this.RequestTextBox.Multiline = true;
            this.RequestTextBox.Name = "RequestTextBox";
            this.RequestTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.RequestTextBox.Size = new System.Drawing.Size(522, 84);
            this.RequestTextBox.TabIndex = 0;
            this.RequestTextBox.Text = "Спросите ИИ";

            // 
            // RequestCommandsPanel
            // 
            this.RequestCommandsPanel.Controls.Add(this.AddFileLabel);
            this.RequestCommandsPanel.Controls.Add(this.CopyPromptLabel);
            this.RequestCommandsPanel.Controls.Add(this.SendLabel);
            this.RequestCommandsPanel.Controls.Add(this.StopLabel);
            this.RequestCommandsPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.RequestCommandsPanel.Location = new System.Drawing.Point(8, 88);
            this.RequestCommandsPanel.Name = "RequestCommandsPanel";
            this.RequestCommandsPanel.Size = new System.Drawing.Size(522, 30);
            this.RequestCommandsPanel.TabIndex = 1;

            // 
            // AddFileLabel
            // 
            this.AddFileLabel.AutoSize = true;
            this.AddFileLabel.Location = new System.Drawing.Point(3, 0);
            this.AddFileLabel.Cursor = System.Windows.Forms.Cursors.Hand;
            this.AddFileLabel.ForeColor = System.Drawing.Color.RoyalBlue;
            this.AddFileLabel.Name = "AddFileLabel";
            this.AddFileLabel.Padding = new System.Windows.Forms.Padding(4, 6, 4, 4);
            this.AddFileLabel.Size = new System.Drawing.Size(116, 26);
            this.AddFileLabel.TabIndex = 0;
            this.AddFileLabel.Text = "Добавить файл";
            this.AddFileLabel.Click += new System.EventHandler(this.AddFileLabel_Click);

            // 
            // CopyPromptLabel
            // 
            this.CopyPromptLabel.AutoSize = true;
            this.CopyPromptLabel.Location = new System.Drawing.Point(125, 0);
            this.CopyPromptLabel.Cursor = System.Windows.Forms.Cursors.Hand;
            this.CopyPromptLabel.ForeColor = System.Drawing.Color.RoyalBlue;
            this.CopyPromptLabel.Name = "CopyPromptLabel";
            this.CopyPromptLabel.Padding = new System.Windows.Forms.Padding(4, 6, 4, 4);
            this.CopyPromptLabel.Size = new System.Drawing.Size(143, 26);
            this.CopyPromptLabel.TabIndex = 1;
            this.CopyPromptLabel.Text = "Копировать запрос";
            this.CopyPromptLabel.Click += new System.EventHandler(this.CopyPromptLabel_Click);

            // 
            // SendLabel
            // 
            this.SendLabel.AutoSize = true;
            this.SendLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f, System.Drawing.FontStyle.Bold);
            this.SendLabel.Location = new System.Drawing.Point(274, 0);
            this.SendLabel.Cursor = System.Windows.Forms.Cursors.Hand;
            this.SendLabel.ForeColor = System.Drawing.Color.RoyalBlue;
            this.SendLabel.Name = "SendLabel";
            this.SendLabel.Padding = new System.Windows.Forms.Padding(4, 6, 4, 4);
            this.SendLabel.Size = new System.Drawing.Size(96, 27);
            this.SendLabel.TabIndex = 2;
            this.SendLabel.Text = "Отправить";
            this.SendLabel.Click += new System.EventHandler(this.SendLabel_Click);

            // 
            // StopLabel
            // 
            this.StopLabel.AutoSize = true;
            this.StopLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f, System.Drawing.FontStyle.Bold);
            this.StopLabel.ForeColor = System.Drawing.Color.DarkRed;
            this.StopLabel.Location = new System.Drawing.Point(376, 0);
            this.StopLabel.Cursor = System.Windows.Forms.Cursors.Hand;
            this.StopLabel.ForeColor = System.Drawing.Color.RoyalBlue;
            this.StopLabel.Name = "StopLabel";
            this.StopLabel.Padding = new System.Windows.Forms.Padding(4, 6, 4, 4);
            this.StopLabel.Size = new System.Drawing.Size(91, 27);
            this.StopLabel.TabIndex = 3;
            this.StopLabel.Text = "Остановить";
            this.StopLabel.Visible = false;
            this.StopLabel.Click += new System.EventHandler(this.StopLabel_Click);

            // 
            // FilesLabel
            // 
            this.FilesLabel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.FilesLabel.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            this.FilesLabel.Location = new System.Drawing.Point(8, 118);
            this.FilesLabel.Name = "FilesLabel";
            this.FilesLabel.Size = new System.Drawing.Size(522, 30);
            this.FilesLabel.TabIndex = 2;
            this.FilesLabel.Text = "Файлы не добавлены";
            this.FilesLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            // 
            // BottomCommandsPanel
            // 
            this.BottomCommandsPanel.Controls.Add(this.NewThemeLabel);
            this.BottomCommandsPanel.Controls.Add(this.ClearContextLabel);
            this.BottomCommandsPanel.Controls.Add(this.LLMSetupLabel);
            this.BottomCommandsPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.BottomCommandsPanel.Location = new System.Drawing.Point(0, 464);
            this.BottomCommandsPanel.Name = "BottomCommandsPanel";
            this.BottomCommandsPanel.Padding = new System.Windows.Forms.Padding(8, 4, 0, 0);
            this.BottomCommandsPanel.Size = new System.Drawing.Size(538, 32);
            this.BottomCommandsPanel.TabIndex = 4;

            // 
            // NewThemeLabel
            // 
            this.NewThemeLabel.AutoSize = true;
            this.NewThemeLabel.Location = new System.Drawing.Point(11, 4);
            this.NewThemeLabel.Cursor = System.Windows.Forms.Cursors.Hand;
            this.NewThemeLabel.ForeColor = System.Drawing.Color.RoyalBlue;
            this.NewThemeLabel.Name = "NewThemeLabel";
            this.NewThemeLabel.Padding = new System.Windows.Forms.Padding(4);
            this.NewThemeLabel.Size = new System.Drawing.Size(91, 24);
            this.NewThemeLabel.TabIndex = 0;
            this.NewThemeLabel.Text = "Новая тема";
            this.NewThemeLabel.Click += new System.EventHandler(this.NewThemeLabel_Click);

            // 
            // ClearContextLabel
            // 
            this.ClearContextLabel.AutoSize = true;
            this.ClearContextLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f, System.Drawing.FontStyle.Bold);
            this.ClearContextLabel.Location = new System.Drawing.Point(108, 4);
            this.ClearContextLabel.Cursor = System.Windows.Forms.Cursors.Hand;
            this.ClearContextLabel.ForeColor = System.Drawing.Color.RoyalBlue;
            this.ClearContextLabel.Name = "ClearContextLabel";
            this.ClearContextLabel.Padding = new System.Windows.Forms.Padding(4);
            this.ClearContextLabel.Size = new System.Drawing.Size(139, 24);
            this.ClearContextLabel.TabIndex = 1;
            this.ClearContextLabel.Text = "Очистить контекст";
            this.ClearContextLabel.Click += new System.EventHandler(this.ClearContextLabel_Click);

            // 
            // LLMSetupLabel
            // 
            this.LLMSetupLabel.AutoSize = true;
            this.LLMSetupLabel.Location = new System.Drawing.Point(253, 4);
            this.LLMSetupLabel.Cursor = System.Windows.Forms.Cursors.Hand;
            this.LLMSetupLabel.ForeColor = System.Drawing.Color.RoyalBlue;
            this.LLMSetupLabel.Name = "LLMSetupLabel";
            this.LLMSetupLabel.Padding = new System.Windows.Forms.Padding(4);
            this.LLMSetupLabel.Size = new System.Drawing.Size(110, 24);
            this.LLMSetupLabel.TabIndex = 2;
            this.LLMSetupLabel.Text = "Настройка LLM";
            this.LLMSetupLabel.Click += new System.EventHandler(this.LLMSetupLabel_Click);
            // ThinkingCheckBox
            this.ThinkingCheckBox.AutoSize = true;
            this.ThinkingCheckBox.Checked = true;
            this.ThinkingCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
            this.ThinkingCheckBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ThinkingCheckBox.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.ThinkingCheckBox.Name = "ThinkingCheckBox";
            this.ThinkingCheckBox.Text = "Размышления";
            this.ThinkingCheckBox.UseVisualStyleBackColor = true;
            this.ThinkingCheckBox.CheckedChanged += new System.EventHandler(this.ThinkingCheckBox_CheckedChanged);

            // ActiveLLMCaptionLabel
            this.ActiveLLMCaptionLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ActiveLLMCaptionLabel.Margin = new System.Windows.Forms.Padding(0);
            this.ActiveLLMCaptionLabel.Name = "ActiveLLMCaptionLabel";
            this.ActiveLLMCaptionLabel.TabIndex = 3;
            this.ActiveLLMCaptionLabel.Text = "Модель:";
            this.ActiveLLMCaptionLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            // ActiveLLMComboBox
            this.ActiveLLMComboBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ActiveLLMComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.ActiveLLMComboBox.FormattingEnabled = true;
            this.ActiveLLMComboBox.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.ActiveLLMComboBox.Name = "ActiveLLMComboBox";
            this.ActiveLLMComboBox.TabIndex = 4;
            this.ActiveLLMComboBox.SelectedIndexChanged += new System.EventHandler(this.ActiveLLMComboBox_SelectedIndexChanged);

            // ModelAndThinkingLayoutPanel
            this.ModelAndThinkingLayoutPanel.ColumnCount = 4;
            this.ModelAndThinkingLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 58f));
            this.ModelAndThinkingLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100f));
            this.ModelAndThinkingLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 20f));
            this.ModelAndThinkingLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 145f));
            this.ModelAndThinkingLayoutPanel.Controls.Add(this.ActiveLLMCaptionLabel, 0, 0);
            this.ModelAndThinkingLayoutPanel.Controls.Add(this.ActiveLLMComboBox, 1, 0);
            this.ModelAndThinkingLayoutPanel.Controls.Add(this.ThinkingCheckBox, 3, 0);
            this.ModelAndThinkingLayoutPanel.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.ModelAndThinkingLayoutPanel.Location = new System.Drawing.Point(8, 34);
            this.ModelAndThinkingLayoutPanel.Name = "ModelAndThinkingLayoutPanel";
            this.ModelAndThinkingLayoutPanel.RowCount = 1;
            this.ModelAndThinkingLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100f));
            this.ModelAndThinkingLayoutPanel.Size = new System.Drawing.Size(522, 28);
            this.ModelAndThinkingLayoutPanel.TabIndex = 4;
            // 
            // ExecutionStatusStrip
            // 
            this.ExecutionStatusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[]
            {
            this.ExecutionStatusLabel,
            this.ExecutionProgressBar});
            this.ExecutionStatusStrip.Location = new System.Drawing.Point(0, 496);
            this.ExecutionStatusStrip.Name = "ExecutionStatusStrip";
            this.ExecutionStatusStrip.ShowItemToolTips = true;
            this.ExecutionStatusStrip.Size = new System.Drawing.Size(538, 22);
            this.ExecutionStatusStrip.SizingGrip = false;
            this.ExecutionStatusStrip.TabIndex = 5;

            // 
            // ExecutionStatusLabel
            // 
            this.ExecutionStatusLabel.Name = "ExecutionStatusLabel";
            this.ExecutionStatusLabel.Size = new System.Drawing.Size(523, 17);
            this.ExecutionStatusLabel.Spring = true;
            this.ExecutionStatusLabel.Text = "Текущие действия: Готово";
            this.ExecutionStatusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // ExecutionProgressBar
            // 
            this.ExecutionProgressBar.MarqueeAnimationSpeed = 30;
            this.ExecutionProgressBar.Name = "ExecutionProgressBar";
            this.ExecutionProgressBar.Size = new System.Drawing.Size(100, 16);
            this.ExecutionProgressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.ExecutionProgressBar.Visible = false;

            // 
            // TopicPanel
            // 
            this.TopicPanel.Controls.Add(this.ModelAndThinkingLayoutPanel);
            this.TopicPanel.Controls.Add(this.ExpandLabel);
            this.TopicPanel.Controls.Add(this.ThemeComboBox);
            this.TopicPanel.Controls.Add(this.ThemeCaptionLabel);
            this.TopicPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.TopicPanel.Location = new System.Drawing.Point(0, 27);
            this.TopicPanel.Name = "TopicPanel";
            this.TopicPanel.Padding = new System.Windows.Forms.Padding(8, 6, 8, 4);
            this.TopicPanel.Size = new System.Drawing.Size(538, 64);
            this.TopicPanel.TabIndex = 2;

            // 
            // ThemeComboBox
            // 
            this.ThemeComboBox.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.ThemeComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.ThemeComboBox.FormattingEnabled = true;
            this.ThemeComboBox.Location = new System.Drawing.Point(58, 6);
            this.ThemeComboBox.Name = "ThemeComboBox";
            this.ThemeComboBox.Size = new System.Drawing.Size(398, 24);
            this.ThemeComboBox.TabIndex = 1;
            this.ThemeComboBox.SelectedIndexChanged += new System.EventHandler(this.ThemeComboBox_SelectedIndexChanged);

            // 
            // ThemeCaptionLabel
            // 
            this.ThemeCaptionLabel.Font = System.Drawing.SystemFonts.DefaultFont;
            this.ThemeCaptionLabel.AutoSize = false;
            this.ThemeCaptionLabel.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left;
            this.ThemeCaptionLabel.Location = new System.Drawing.Point(8, 6);
            this.ThemeCaptionLabel.Name = "ThemeCaptionLabel";
            this.ThemeCaptionLabel.Size = new System.Drawing.Size(50, 24);
            this.ThemeCaptionLabel.TabIndex = 0;
            this.ThemeCaptionLabel.Text = "Тема:";
            this.ThemeCaptionLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            // 
            // ExpandLabel
            // 
            this.ExpandLabel.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.ExpandLabel.AutoSize = true;
            this.ExpandLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9f, System.Drawing.FontStyle.Bold);
            this.ExpandLabel.Location = new System.Drawing.Point(468, 4);
            this.ExpandLabel.Cursor = System.Windows.Forms.Cursors.Hand;
            this.ExpandLabel.ForeColor = System.Drawing.Color.RoyalBlue;
            this.ExpandLabel.Name = "ExpandLabel";
            this.ExpandLabel.Padding = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.ExpandLabel.Size = new System.Drawing.Size(58, 24);
            this.ExpandLabel.TabIndex = 3;
            this.ExpandLabel.Text = "□ ▣";
            this.ExpandLabel.Click += new System.EventHandler(this.ExpandLabel_Click);

            // 
            // AI_Panel_Compact
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.RootPanel);
            this.Name = "AI_Panel_Compact";
            this.Size = new System.Drawing.Size(540, 520);
            this.HistoryHeaderPanel.ResumeLayout(false);
            this.RootPanel.ResumeLayout(false);
            this.MainSplitContainer.Panel1.ResumeLayout(false);
            this.MainSplitContainer.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.MainSplitContainer)).EndInit();
            this.MainSplitContainer.ResumeLayout(false);
            this.ConversationPanel.ResumeLayout(false);
            this.SliderPanel.ResumeLayout(false);
            this.SliderPanel.PerformLayout();
            this.RequestPanel.ResumeLayout(false);
            this.RequestPanel.PerformLayout();
            this.RequestCommandsPanel.ResumeLayout(false);
            this.RequestCommandsPanel.PerformLayout();
            this.BottomCommandsPanel.ResumeLayout(false);
            this.BottomCommandsPanel.PerformLayout();
            this.ExecutionStatusStrip.ResumeLayout(false);
            this.ExecutionStatusStrip.PerformLayout();
            this.TopicPanel.ResumeLayout(false);
            this.ModelAndThinkingLayoutPanel.ResumeLayout(false);
            this.ModelAndThinkingLayoutPanel.PerformLayout();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Panel RootPanel;
        private System.Windows.Forms.TableLayoutPanel HistoryHeaderPanel;
        private System.Windows.Forms.Label RoleTitleLabel;
        private System.Windows.Forms.Label ExpandLabel;
        private System.Windows.Forms.Panel TopicPanel;
        private System.Windows.Forms.ComboBox ThemeComboBox;
        private System.Windows.Forms.Label ThemeCaptionLabel;
        private System.Windows.Forms.SplitContainer MainSplitContainer;
        private System.Windows.Forms.Panel ConversationPanel;
        private System.Windows.Forms.RichTextBox ConversationRichTextBox;
        private System.Windows.Forms.Panel SliderPanel;
        private System.Windows.Forms.Label PrevLabel;
        private System.Windows.Forms.Label SliderLabel;
        private System.Windows.Forms.Label NextLabel;
        private System.Windows.Forms.Label CopyCurrentLabel;
        private System.Windows.Forms.Panel RequestPanel;
        private AIRequestTextBox RequestTextBox;
        private System.Windows.Forms.FlowLayoutPanel RequestCommandsPanel;
        private System.Windows.Forms.Label AddFileLabel;
        private System.Windows.Forms.Label CopyPromptLabel;
        private System.Windows.Forms.Label SendLabel;
        private System.Windows.Forms.Label StopLabel;
        private System.Windows.Forms.Label FilesLabel;
        private System.Windows.Forms.FlowLayoutPanel BottomCommandsPanel;
        private System.Windows.Forms.Label NewThemeLabel;
        private System.Windows.Forms.Label ClearContextLabel;
        private System.Windows.Forms.Label LLMSetupLabel;
        private System.Windows.Forms.TableLayoutPanel ModelAndThinkingLayoutPanel;
        private System.Windows.Forms.Label ActiveLLMCaptionLabel;
        private System.Windows.Forms.ComboBox ActiveLLMComboBox;
        private System.Windows.Forms.CheckBox ThinkingCheckBox;
        private System.Windows.Forms.StatusStrip ExecutionStatusStrip;
        private System.Windows.Forms.ToolStripStatusLabel ExecutionStatusLabel;
        private System.Windows.Forms.ToolStripProgressBar ExecutionProgressBar;
    }
}
