namespace ElveBex.AI
{
    partial class AI_Panel_Full
    {
        /// <summary>
        /// Обязательная переменная конструктора.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Panel ModePanel;
        private System.Windows.Forms.Label CompactLabel;
        private System.Windows.Forms.SplitContainer RootSplitContainer;
        private System.Windows.Forms.Panel LeftPanel;
        private System.Windows.Forms.Label RequestsCaptionLabel;
        private System.Windows.Forms.ListBox RequestsListBox;
        private System.Windows.Forms.Panel RightPanel;
        private System.Windows.Forms.Panel TopicPanel;
        private System.Windows.Forms.TableLayoutPanel TopicLayoutPanel;
        private System.Windows.Forms.ComboBox ThemeComboBox;
        private System.Windows.Forms.Label ThemeCaptionLabel;
        private System.Windows.Forms.Label ActiveLLMCaptionLabel;
        private System.Windows.Forms.ComboBox ActiveLLMComboBox;
        private System.Windows.Forms.TableLayoutPanel LLMAndThinkingPanel;
        private System.Windows.Forms.CheckBox ThinkingCheckBox;
        private System.Windows.Forms.FlowLayoutPanel TopicCommandsPanel;
        private System.Windows.Forms.Label NewThemeLabel;
        private System.Windows.Forms.Label EditThemeLabel;
        private System.Windows.Forms.Label DeleteThemeLabel;
        private System.Windows.Forms.Label ClearContextLabel;
        private System.Windows.Forms.Label LLMSetupLabel;
        private System.Windows.Forms.SplitContainer MainSplitContainer;
        private System.Windows.Forms.Panel ConversationPanel;
        private System.Windows.Forms.RichTextBox ConversationRichTextBox;
        private System.Windows.Forms.FlowLayoutPanel ConversationCommandsPanel;
        private System.Windows.Forms.Label CopyCurrentLabel;
        private System.Windows.Forms.Panel RequestPanel;
        private System.Windows.Forms.FlowLayoutPanel RequestCommandsPanel;
        private System.Windows.Forms.Label AddFileLabel;
        private System.Windows.Forms.Label CopyPromptLabel;
        private System.Windows.Forms.Label SendLabel;
        private System.Windows.Forms.Label StopLabel;
        private System.Windows.Forms.Label FilesLabel;
        private AIRequestTextBox RequestTextBox;
        private System.Windows.Forms.StatusStrip ExecutionStatusStrip;
        private System.Windows.Forms.ToolStripStatusLabel ExecutionStatusLabel;
        private System.Windows.Forms.ToolStripProgressBar ExecutionProgressBar;

        /// <summary>
        /// Освободить все используемые ресурсы.
        /// </summary>
        /// <param name="disposing">истинно, если управляемый ресурс должен быть удален; иначе ложно.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Код, автоматически созданный конструктором компонентов

        /// <summary>
        /// Требуемый метод для поддержки конструктора — не изменяйте 
        /// содержимое этого метода с помощью редактора кода.
        /// </summary>
        private void InitializeComponent()
        {
            this.ModePanel = new System.Windows.Forms.Panel();
            this.CompactLabel = new System.Windows.Forms.Label();
            this.RootSplitContainer = new System.Windows.Forms.SplitContainer();
            this.LeftPanel = new System.Windows.Forms.Panel();
            this.RequestsListBox = new System.Windows.Forms.ListBox();
            this.RequestsCaptionLabel = new System.Windows.Forms.Label();
            this.RightPanel = new System.Windows.Forms.Panel();
            this.MainSplitContainer = new System.Windows.Forms.SplitContainer();
            this.ConversationPanel = new System.Windows.Forms.Panel();
            this.ConversationRichTextBox = new System.Windows.Forms.RichTextBox();
            this.ConversationCommandsPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.CopyCurrentLabel = new System.Windows.Forms.Label();
            this.RequestPanel = new System.Windows.Forms.Panel();
            this.RequestTextBox = new AIRequestTextBox();
            this.RequestCommandsPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.AddFileLabel = new System.Windows.Forms.Label();
            this.CopyPromptLabel = new System.Windows.Forms.Label();
            this.SendLabel = new System.Windows.Forms.Label();
            this.StopLabel = new System.Windows.Forms.Label();
            this.FilesLabel = new System.Windows.Forms.Label();
            this.ExecutionStatusStrip = new System.Windows.Forms.StatusStrip();
            this.ExecutionStatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.ExecutionProgressBar = new System.Windows.Forms.ToolStripProgressBar();
            this.TopicPanel = new System.Windows.Forms.Panel();
            this.TopicLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
            this.ThemeCaptionLabel = new System.Windows.Forms.Label();
            this.ThemeComboBox = new System.Windows.Forms.ComboBox();
            this.TopicCommandsPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.NewThemeLabel = new System.Windows.Forms.Label();
            this.EditThemeLabel = new System.Windows.Forms.Label();
            this.DeleteThemeLabel = new System.Windows.Forms.Label();
            this.ClearContextLabel = new System.Windows.Forms.Label();
            this.LLMSetupLabel = new System.Windows.Forms.Label();
            this.ActiveLLMCaptionLabel = new System.Windows.Forms.Label();
            this.ActiveLLMComboBox = new System.Windows.Forms.ComboBox();
            this.LLMAndThinkingPanel = new System.Windows.Forms.TableLayoutPanel();
            this.ThinkingCheckBox = new System.Windows.Forms.CheckBox();
            this.ModePanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.RootSplitContainer)).BeginInit();
            this.RootSplitContainer.Panel1.SuspendLayout();
            this.RootSplitContainer.Panel2.SuspendLayout();
            this.RootSplitContainer.SuspendLayout();
            this.LeftPanel.SuspendLayout();
            this.RightPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.MainSplitContainer)).BeginInit();
            this.MainSplitContainer.Panel1.SuspendLayout();
            this.MainSplitContainer.Panel2.SuspendLayout();
            this.MainSplitContainer.SuspendLayout();
            this.ConversationPanel.SuspendLayout();
            this.ConversationCommandsPanel.SuspendLayout();
            this.RequestPanel.SuspendLayout();
            this.RequestCommandsPanel.SuspendLayout();
            this.ExecutionStatusStrip.SuspendLayout();
            this.TopicPanel.SuspendLayout();
            this.TopicLayoutPanel.SuspendLayout();
            this.TopicCommandsPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // ModePanel
            // 
            this.ModePanel.Controls.Add(this.CompactLabel);
            this.ModePanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.ModePanel.Location = new System.Drawing.Point(0, 0);
            this.ModePanel.Name = "ModePanel";
            this.ModePanel.Padding = new System.Windows.Forms.Padding(8, 4, 8, 2);
            this.ModePanel.Size = new System.Drawing.Size(736, 32);
            this.ModePanel.TabIndex = 0;
            // 
            // CompactLabel
            // 
            this.CompactLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.CompactLabel.AutoSize = true;
            this.CompactLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold);
            this.CompactLabel.Location = new System.Drawing.Point(666, 4);
            this.CompactLabel.Name = "CompactLabel";
            this.CompactLabel.Padding = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.CompactLabel.Size = new System.Drawing.Size(43, 24);
            this.CompactLabel.TabIndex = 1;
            this.CompactLabel.Text = "▣ □";
            this.CompactLabel.Click += new System.EventHandler(this.CompactLabel_Click);
            // 
            // RootSplitContainer
            // 
            this.RootSplitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.RootSplitContainer.Location = new System.Drawing.Point(0, 0);
            this.RootSplitContainer.Name = "RootSplitContainer";
            // 
            // RootSplitContainer.Panel1
            // 
            this.RootSplitContainer.Panel1.Controls.Add(this.LeftPanel);
            // 
            // RootSplitContainer.Panel2
            // 
            this.RootSplitContainer.Panel2.Controls.Add(this.RightPanel);
            this.RootSplitContainer.Size = new System.Drawing.Size(1000, 700);
            this.RootSplitContainer.SplitterDistance = 260;
            this.RootSplitContainer.TabIndex = 1;
            // 
            // LeftPanel
            // 
            this.LeftPanel.Controls.Add(this.RequestsListBox);
            this.LeftPanel.Controls.Add(this.RequestsCaptionLabel);
            this.LeftPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.LeftPanel.Location = new System.Drawing.Point(0, 0);
            this.LeftPanel.Name = "LeftPanel";
            this.LeftPanel.Padding = new System.Windows.Forms.Padding(8);
            this.LeftPanel.Size = new System.Drawing.Size(260, 700);
            this.LeftPanel.TabIndex = 0;
            // 
            // RequestsListBox
            // 
            this.RequestsListBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.RequestsListBox.FormattingEnabled = true;
            this.RequestsListBox.ItemHeight = 16;
            this.RequestsListBox.Location = new System.Drawing.Point(8, 32);
            this.RequestsListBox.Name = "RequestsListBox";
            this.RequestsListBox.Size = new System.Drawing.Size(244, 660);
            this.RequestsListBox.TabIndex = 1;
            this.RequestsListBox.SelectedIndexChanged += new System.EventHandler(this.RequestsListBox_SelectedIndexChanged);
            // 
            // RequestsCaptionLabel
            // 
            this.RequestsCaptionLabel.Dock = System.Windows.Forms.DockStyle.Top;
            this.RequestsCaptionLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold);
            this.RequestsCaptionLabel.Location = new System.Drawing.Point(8, 8);
            this.RequestsCaptionLabel.Name = "RequestsCaptionLabel";
            this.RequestsCaptionLabel.Size = new System.Drawing.Size(244, 24);
            this.RequestsCaptionLabel.TabIndex = 0;
            this.RequestsCaptionLabel.Text = "Выполненные запросы";
            this.RequestsCaptionLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // RightPanel
            // 
            this.RightPanel.Controls.Add(this.MainSplitContainer);
            this.RightPanel.Controls.Add(this.TopicCommandsPanel);
            this.RightPanel.Controls.Add(this.ExecutionStatusStrip);
            this.RightPanel.Controls.Add(this.TopicPanel);
            this.RightPanel.Controls.Add(this.ModePanel);
            this.RightPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.RightPanel.Location = new System.Drawing.Point(0, 0);
            this.RightPanel.Name = "RightPanel";
            this.RightPanel.Size = new System.Drawing.Size(736, 700);
            this.RightPanel.TabIndex = 0;
            // 
            // MainSplitContainer
            // 
            this.MainSplitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.MainSplitContainer.Location = new System.Drawing.Point(0, 100);
            this.MainSplitContainer.Name = "MainSplitContainer";
            this.MainSplitContainer.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // MainSplitContainer.Panel1
            // 
            this.MainSplitContainer.Panel1.Controls.Add(this.ConversationPanel);
            // 
            // MainSplitContainer.Panel2
            // 
            this.MainSplitContainer.Panel2.Controls.Add(this.RequestPanel);
            this.MainSplitContainer.Size = new System.Drawing.Size(736, 542);
            this.MainSplitContainer.SplitterDistance = 350;
            this.MainSplitContainer.TabIndex = 2;
            // 
            // ConversationPanel
            // 
            this.ConversationPanel.Controls.Add(this.ConversationRichTextBox);
            this.ConversationPanel.Controls.Add(this.ConversationCommandsPanel);
            this.ConversationPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ConversationPanel.Location = new System.Drawing.Point(0, 0);
            this.ConversationPanel.Name = "ConversationPanel";
            this.ConversationPanel.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
            this.ConversationPanel.Size = new System.Drawing.Size(736, 381);
            this.ConversationPanel.TabIndex = 0;
            // 
            // ConversationRichTextBox
            // 
            this.ConversationRichTextBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.ConversationRichTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ConversationRichTextBox.Location = new System.Drawing.Point(8, 34);
            this.ConversationRichTextBox.Name = "ConversationRichTextBox";
            this.ConversationRichTextBox.ReadOnly = true;
            this.ConversationRichTextBox.Size = new System.Drawing.Size(720, 343);
            this.ConversationRichTextBox.TabIndex = 1;
            this.ConversationRichTextBox.Text = "";
            // 
            // ConversationCommandsPanel
            // 
            this.ConversationCommandsPanel.Controls.Add(this.CopyCurrentLabel);
            this.ConversationCommandsPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.ConversationCommandsPanel.Location = new System.Drawing.Point(8, 4);
            this.ConversationCommandsPanel.Name = "ConversationCommandsPanel";
            this.ConversationCommandsPanel.Size = new System.Drawing.Size(720, 30);
            this.ConversationCommandsPanel.TabIndex = 0;
            // 
            // CopyCurrentLabel
            // 
            this.CopyCurrentLabel.AutoSize = true;
            this.CopyCurrentLabel.Location = new System.Drawing.Point(3, 0);
            this.CopyCurrentLabel.Name = "CopyCurrentLabel";
            this.CopyCurrentLabel.Padding = new System.Windows.Forms.Padding(4, 6, 4, 4);
            this.CopyCurrentLabel.Size = new System.Drawing.Size(151, 26);
            this.CopyCurrentLabel.TabIndex = 0;
            this.CopyCurrentLabel.Text = "Копировать текущий";
            this.CopyCurrentLabel.Click += new System.EventHandler(this.CopyCurrentLabel_Click);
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
            this.RequestPanel.Size = new System.Drawing.Size(736, 189);
            this.RequestPanel.TabIndex = 0;
            // 
            // RequestTextBox
            // 
            this.RequestTextBox.AcceptsReturn = true;
            this.RequestTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.RequestTextBox.Location = new System.Drawing.Point(8, 4);
            this.RequestTextBox.Multiline = true;
            this.RequestTextBox.Name = "RequestTextBox";
            this.RequestTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.RequestTextBox.Size = new System.Drawing.Size(720, 90);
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
            this.RequestCommandsPanel.Location = new System.Drawing.Point(8, 94);
            this.RequestCommandsPanel.Name = "RequestCommandsPanel";
            this.RequestCommandsPanel.Size = new System.Drawing.Size(720, 30);
            this.RequestCommandsPanel.TabIndex = 1;
            // 
            // AddFileLabel
            // 
            this.AddFileLabel.AutoSize = true;
            this.AddFileLabel.Location = new System.Drawing.Point(3, 0);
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
            this.SendLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold);
            this.SendLabel.Location = new System.Drawing.Point(274, 0);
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
            this.StopLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold);
            this.StopLabel.ForeColor = System.Drawing.Color.DarkRed;
            this.StopLabel.Location = new System.Drawing.Point(376, 0);
            this.StopLabel.Name = "StopLabel";
            this.StopLabel.Padding = new System.Windows.Forms.Padding(4, 6, 4, 4);
            this.StopLabel.Size = new System.Drawing.Size(104, 27);
            this.StopLabel.TabIndex = 3;
            this.StopLabel.Text = "Остановить";
            this.StopLabel.Visible = false;
            this.StopLabel.Click += new System.EventHandler(this.StopLabel_Click);
            // 
            // FilesLabel
            // 
            this.FilesLabel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.FilesLabel.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            this.FilesLabel.Location = new System.Drawing.Point(8, 124);
            this.FilesLabel.Name = "FilesLabel";
            this.FilesLabel.Size = new System.Drawing.Size(720, 24);
            this.FilesLabel.TabIndex = 2;
            this.FilesLabel.Text = "Файлы не добавлены";
            this.FilesLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // ExecutionStatusStrip
            // 
            this.ExecutionStatusStrip.ImageScalingSize = new System.Drawing.Size(20, 20);
            this.ExecutionStatusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.ExecutionStatusLabel,
            this.ExecutionProgressBar});
            this.ExecutionStatusStrip.Location = new System.Drawing.Point(0, 674);
            this.ExecutionStatusStrip.Name = "ExecutionStatusStrip";
            this.ExecutionStatusStrip.ShowItemToolTips = true;
            this.ExecutionStatusStrip.Size = new System.Drawing.Size(736, 26);
            this.ExecutionStatusStrip.SizingGrip = false;
            this.ExecutionStatusStrip.TabIndex = 3;
            // 
            // ExecutionStatusLabel
            // 
            this.ExecutionStatusLabel.Name = "ExecutionStatusLabel";
            this.ExecutionStatusLabel.Size = new System.Drawing.Size(721, 20);
            this.ExecutionStatusLabel.Spring = true;
            this.ExecutionStatusLabel.Text = "Текущие действия: Готово";
            this.ExecutionStatusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // ExecutionProgressBar
            // 
            this.ExecutionProgressBar.MarqueeAnimationSpeed = 30;
            this.ExecutionProgressBar.Name = "ExecutionProgressBar";
            this.ExecutionProgressBar.Size = new System.Drawing.Size(100, 18);
            this.ExecutionProgressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.ExecutionProgressBar.Visible = false;
            // 
            // TopicPanel
            // 
            this.TopicPanel.Controls.Add(this.TopicLayoutPanel);
            this.TopicPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.TopicPanel.Location = new System.Drawing.Point(0, 32);
            this.TopicPanel.Name = "TopicPanel";
            this.TopicPanel.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
            this.TopicPanel.Size = new System.Drawing.Size(736, 68);
            this.TopicPanel.TabIndex = 1;
            // 
            // TopicLayoutPanel
            // 
            this.TopicLayoutPanel.ColumnCount = 2;
            this.TopicLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 70F));
            this.TopicLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.TopicLayoutPanel.Controls.Add(this.ThemeCaptionLabel, 0, 0);
            this.TopicLayoutPanel.Controls.Add(this.ThemeComboBox, 1, 0);
            this.TopicLayoutPanel.Controls.Add(this.ActiveLLMCaptionLabel, 0, 1);
            this.TopicLayoutPanel.Controls.Add(this.LLMAndThinkingPanel, 1, 1);
            this.TopicLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.TopicLayoutPanel.Location = new System.Drawing.Point(8, 4);
            this.TopicLayoutPanel.Margin = new System.Windows.Forms.Padding(0);
            this.TopicLayoutPanel.Name = "TopicLayoutPanel";
            this.TopicLayoutPanel.RowCount = 2;
            this.TopicLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            this.TopicLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            this.TopicLayoutPanel.Size = new System.Drawing.Size(720, 60);
            this.TopicLayoutPanel.TabIndex = 0;
            // 
            // ThemeCaptionLabel
            // 
            this.ThemeCaptionLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ThemeCaptionLabel.Location = new System.Drawing.Point(0, 0);
            this.ThemeCaptionLabel.Margin = new System.Windows.Forms.Padding(0);
            this.ThemeCaptionLabel.Name = "ThemeCaptionLabel";
            this.ThemeCaptionLabel.Size = new System.Drawing.Size(50, 30);
            this.ThemeCaptionLabel.TabIndex = 0;
            this.ThemeCaptionLabel.Text = "Тема:";
            this.ThemeCaptionLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // ThemeComboBox
            // 
            this.ThemeComboBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ThemeComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.ThemeComboBox.FormattingEnabled = true;
            this.ThemeComboBox.Location = new System.Drawing.Point(50, 3);
            this.ThemeComboBox.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.ThemeComboBox.Name = "ThemeComboBox";
            this.ThemeComboBox.Size = new System.Drawing.Size(290, 24);
            this.ThemeComboBox.TabIndex = 1;
            this.ThemeComboBox.SelectedIndexChanged += new System.EventHandler(this.ThemeComboBox_SelectedIndexChanged);
            // 
            // TopicCommandsPanel
            // 
            this.TopicCommandsPanel.Controls.Add(this.NewThemeLabel);
            this.TopicCommandsPanel.Controls.Add(this.EditThemeLabel);
            this.TopicCommandsPanel.Controls.Add(this.DeleteThemeLabel);
            this.TopicCommandsPanel.Controls.Add(this.ClearContextLabel);
            this.TopicCommandsPanel.Controls.Add(this.LLMSetupLabel);
            this.TopicCommandsPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.TopicCommandsPanel.Location = new System.Drawing.Point(0, 642);
            this.TopicCommandsPanel.Margin = new System.Windows.Forms.Padding(0);
            this.TopicCommandsPanel.Padding = new System.Windows.Forms.Padding(8, 2, 0, 0);
            this.TopicCommandsPanel.Name = "TopicCommandsPanel";
            this.TopicCommandsPanel.Size = new System.Drawing.Size(736, 32);
            this.TopicCommandsPanel.TabIndex = 2;
            this.TopicCommandsPanel.WrapContents = false;
            // 
            // NewThemeLabel
            // 
            this.NewThemeLabel.AutoSize = true;
            this.NewThemeLabel.Location = new System.Drawing.Point(3, 0);
            this.NewThemeLabel.Name = "NewThemeLabel";
            this.NewThemeLabel.Padding = new System.Windows.Forms.Padding(4, 6, 4, 4);
            this.NewThemeLabel.Size = new System.Drawing.Size(56, 26);
            this.NewThemeLabel.TabIndex = 0;
            this.NewThemeLabel.Text = "Новая";
            this.NewThemeLabel.Click += new System.EventHandler(this.NewThemeLabel_Click);
            // 
            // EditThemeLabel
            // 
            this.EditThemeLabel.AutoSize = true;
            this.EditThemeLabel.Location = new System.Drawing.Point(65, 0);
            this.EditThemeLabel.Name = "EditThemeLabel";
            this.EditThemeLabel.Padding = new System.Windows.Forms.Padding(4, 6, 4, 4);
            this.EditThemeLabel.Size = new System.Drawing.Size(85, 26);
            this.EditThemeLabel.TabIndex = 1;
            this.EditThemeLabel.Text = "Переимен.";
            this.EditThemeLabel.Click += new System.EventHandler(this.EditThemeLabel_Click);
            // 
            // DeleteThemeLabel
            // 
            this.DeleteThemeLabel.AutoSize = true;
            this.DeleteThemeLabel.Location = new System.Drawing.Point(156, 0);
            this.DeleteThemeLabel.Name = "DeleteThemeLabel";
            this.DeleteThemeLabel.Padding = new System.Windows.Forms.Padding(4, 6, 4, 4);
            this.DeleteThemeLabel.Size = new System.Drawing.Size(70, 26);
            this.DeleteThemeLabel.TabIndex = 2;
            this.DeleteThemeLabel.Text = "Удалить";
            this.DeleteThemeLabel.Click += new System.EventHandler(this.DeleteThemeLabel_Click);
            // 
            // ClearContextLabel
            // 
            this.ClearContextLabel.AutoSize = true;
            this.ClearContextLabel.Location = new System.Drawing.Point(232, 0);
            this.ClearContextLabel.Name = "ClearContextLabel";
            this.ClearContextLabel.Padding = new System.Windows.Forms.Padding(4, 6, 4, 4);
            this.ClearContextLabel.Size = new System.Drawing.Size(139, 26);
            this.ClearContextLabel.TabIndex = 3;
            this.ClearContextLabel.Text = "Очистить контекст";
            this.ClearContextLabel.Click += new System.EventHandler(this.ClearContextLabel_Click);
            // 
            // LLMSetupLabel
            // 
            this.LLMSetupLabel.AutoSize = true;
            this.LLMSetupLabel.Location = new System.Drawing.Point(377, 0);
            this.LLMSetupLabel.Name = "LLMSetupLabel";
            this.LLMSetupLabel.Padding = new System.Windows.Forms.Padding(4, 6, 4, 4);
            this.LLMSetupLabel.Size = new System.Drawing.Size(110, 26);
            this.LLMSetupLabel.TabIndex = 4;
            this.LLMSetupLabel.Text = "Настройка LLM";
            this.LLMSetupLabel.Click += new System.EventHandler(this.LLMSetupLabel_Click);
            // 
            // ActiveLLMCaptionLabel
            // 
            this.ActiveLLMCaptionLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ActiveLLMCaptionLabel.Location = new System.Drawing.Point(0, 30);
            this.ActiveLLMCaptionLabel.Margin = new System.Windows.Forms.Padding(0);
            this.ActiveLLMCaptionLabel.Name = "ActiveLLMCaptionLabel";
            this.ActiveLLMCaptionLabel.Size = new System.Drawing.Size(70, 30);
            this.ActiveLLMCaptionLabel.TabIndex = 3;
            this.ActiveLLMCaptionLabel.Text = "Модель:";
            this.ActiveLLMCaptionLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // LLMAndThinkingPanel
            // 
            this.LLMAndThinkingPanel.ColumnCount = 3;
            this.LLMAndThinkingPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.LLMAndThinkingPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.LLMAndThinkingPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 145F));
            this.LLMAndThinkingPanel.Controls.Add(this.ActiveLLMComboBox, 0, 0);
            this.LLMAndThinkingPanel.Controls.Add(this.ThinkingCheckBox, 2, 0);
            this.LLMAndThinkingPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.LLMAndThinkingPanel.Margin = new System.Windows.Forms.Padding(0);
            this.LLMAndThinkingPanel.RowCount = 1;
            this.LLMAndThinkingPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.LLMAndThinkingPanel.Name = "LLMAndThinkingPanel";
            // 
            // ThinkingCheckBox
            // 
            this.ThinkingCheckBox.AutoSize = true;
            this.ThinkingCheckBox.Checked = true;
            this.ThinkingCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
            this.ThinkingCheckBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ThinkingCheckBox.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.ThinkingCheckBox.Name = "ThinkingCheckBox";
            this.ThinkingCheckBox.Text = "Размышления";
            this.ThinkingCheckBox.UseVisualStyleBackColor = true;
            this.ThinkingCheckBox.CheckedChanged += new System.EventHandler(this.ThinkingCheckBox_CheckedChanged);
            // 
            // ActiveLLMComboBox
            // 
            this.ActiveLLMComboBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ActiveLLMComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.ActiveLLMComboBox.FormattingEnabled = true;
            this.ActiveLLMComboBox.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.ActiveLLMComboBox.Name = "ActiveLLMComboBox";
            this.ActiveLLMComboBox.TabIndex = 4;
            this.ActiveLLMComboBox.SelectedIndexChanged += new System.EventHandler(this.ActiveLLMComboBox_SelectedIndexChanged);
            // 
            // AI_Panel_Full
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.RootSplitContainer);
            this.Name = "AI_Panel_Full";
            this.Size = new System.Drawing.Size(1000, 700);
            this.ModePanel.ResumeLayout(false);
            this.ModePanel.PerformLayout();
            this.RootSplitContainer.Panel1.ResumeLayout(false);
            this.RootSplitContainer.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.RootSplitContainer)).EndInit();
            this.RootSplitContainer.ResumeLayout(false);
            this.LeftPanel.ResumeLayout(false);
            this.RightPanel.ResumeLayout(false);
            this.RightPanel.PerformLayout();
            this.MainSplitContainer.Panel1.ResumeLayout(false);
            this.MainSplitContainer.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.MainSplitContainer)).EndInit();
            this.MainSplitContainer.ResumeLayout(false);
            this.ConversationPanel.ResumeLayout(false);
            this.ConversationCommandsPanel.ResumeLayout(false);
            this.ConversationCommandsPanel.PerformLayout();
            this.RequestPanel.ResumeLayout(false);
            this.RequestPanel.PerformLayout();
            this.RequestCommandsPanel.ResumeLayout(false);
            this.RequestCommandsPanel.PerformLayout();
            this.ExecutionStatusStrip.ResumeLayout(false);
            this.ExecutionStatusStrip.PerformLayout();
            this.TopicPanel.ResumeLayout(false);
            this.TopicLayoutPanel.ResumeLayout(false);
            this.TopicLayoutPanel.PerformLayout();
            this.TopicCommandsPanel.ResumeLayout(false);
            this.TopicCommandsPanel.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion
    }
}
