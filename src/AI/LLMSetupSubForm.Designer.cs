using System.Windows.Forms;

namespace ElveBex.AI
{
    partial class LLMSetupSubForm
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
            MainTableLayoutPanel = new TableLayoutPanel();
            ActiveProfilePanel = new TableLayoutPanel();
            ActiveProfileCaptionLabel = new Label();
            MinimizeTokensCheckBox = new CheckBox();
            TestLLMButton = new Button();
            MainSplitContainer = new SplitContainer();
            ProfilesGroupBox = new GroupBox();
            ProfilesListBox = new ListBox();
            ProfileButtonsPanel = new TableLayoutPanel();
            AddProfileButton = new Button();
            DeleteProfileButton = new Button();
            SettingsGroupBox = new GroupBox();
            SettingsTableLayoutPanel = new TableLayoutPanel();
            NameCaptionLabel = new Label();
            NameTextBox = new TextBox();
            BaseUrlCaptionLabel = new Label();
            BaseUrlTextBox = new TextBox();
            ApiUrlCaptionLabel = new Label();
            ApiUrlTextBox = new TextBox();
            ModelCaptionLabel = new Label();
            ModelTextBox = new TextBox();
            ApiKeyEnvironmentCaptionLabel = new Label();
            ApiKeyEnvironmentPanel = new TableLayoutPanel();
            ApiKeyEnvironmentTextBox = new TextBox();
            CheckEnvironmentButton = new Button();
            AddEnvironmentButton = new Button();
            ApiKeyStatusCaptionLabel = new Label();
            ApiKeyStatusLabel = new Label();
            ApiTypeCaptionLabel = new Label();
            ApiTypeLabel = new Label();
            EnvironmentHintLabel = new Label();
            BottomPanel = new TableLayoutPanel();
            KnowledgeBaseCaptionLabel = new Label();
            KnowledgeBasePathTextBox = new TextBox();
            BrowseKnowledgeBaseButton = new Button();
            MainTableLayoutPanel.SuspendLayout();
            ActiveProfilePanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)MainSplitContainer).BeginInit();
            MainSplitContainer.Panel1.SuspendLayout();
            MainSplitContainer.Panel2.SuspendLayout();
            MainSplitContainer.SuspendLayout();
            ProfilesGroupBox.SuspendLayout();
            ProfileButtonsPanel.SuspendLayout();
            SettingsGroupBox.SuspendLayout();
            SettingsTableLayoutPanel.SuspendLayout();
            ApiKeyEnvironmentPanel.SuspendLayout();
            BottomPanel.SuspendLayout();
            SuspendLayout();
            // 
            // MainTableLayoutPanel
            // 
            MainTableLayoutPanel.ColumnCount = 1;
            MainTableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            MainTableLayoutPanel.Controls.Add(ActiveProfilePanel, 0, 0);
            MainTableLayoutPanel.Controls.Add(MainSplitContainer, 0, 1);
            MainTableLayoutPanel.Controls.Add(BottomPanel, 0, 2);
            MainTableLayoutPanel.Dock = DockStyle.Fill;
            MainTableLayoutPanel.Location = new System.Drawing.Point(0, 0);
            MainTableLayoutPanel.Name = "MainTableLayoutPanel";
            MainTableLayoutPanel.Padding = new Padding(8);
            MainTableLayoutPanel.RowCount = 3;
            MainTableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            MainTableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            MainTableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            MainTableLayoutPanel.Size = new System.Drawing.Size(840, 570);
            MainTableLayoutPanel.TabIndex = 0;
            // 
            // ActiveProfilePanel
            // 
            ActiveProfilePanel.ColumnCount = 3;
            ActiveProfilePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            ActiveProfilePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190F));
            ActiveProfilePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130F));
            ActiveProfilePanel.Controls.Add(ActiveProfileCaptionLabel, 0, 0);
            ActiveProfilePanel.Controls.Add(MinimizeTokensCheckBox, 1, 0);
            ActiveProfilePanel.Controls.Add(TestLLMButton, 2, 0);
            ActiveProfilePanel.Dock = DockStyle.Fill;
            ActiveProfilePanel.Location = new System.Drawing.Point(11, 11);
            ActiveProfilePanel.Name = "ActiveProfilePanel";
            ActiveProfilePanel.RowCount = 1;
            ActiveProfilePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            ActiveProfilePanel.Size = new System.Drawing.Size(818, 36);
            ActiveProfilePanel.TabIndex = 0;
            // 
            // ActiveProfileCaptionLabel
            // 
            ActiveProfileCaptionLabel.Dock = DockStyle.Fill;
            ActiveProfileCaptionLabel.Location = new System.Drawing.Point(3, 0);
            ActiveProfileCaptionLabel.Name = "ActiveProfileCaptionLabel";
            ActiveProfileCaptionLabel.Size = new System.Drawing.Size(109, 36);
            ActiveProfileCaptionLabel.TabIndex = 0;
            ActiveProfileCaptionLabel.Text = "Текущая LLM — выделенная в списке";
            ActiveProfileCaptionLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // MinimizeTokensCheckBox
            // 
            MinimizeTokensCheckBox.AutoSize = true;
            MinimizeTokensCheckBox.Dock = DockStyle.Fill;
            MinimizeTokensCheckBox.Location = new System.Drawing.Point(521, 3);
            MinimizeTokensCheckBox.Name = "MinimizeTokensCheckBox";
            MinimizeTokensCheckBox.Size = new System.Drawing.Size(184, 30);
            MinimizeTokensCheckBox.TabIndex = 2;
            MinimizeTokensCheckBox.Text = "Минимизация токенов";
            MinimizeTokensCheckBox.UseVisualStyleBackColor = true;
            MinimizeTokensCheckBox.CheckedChanged += MinimizeTokensCheckBox_CheckedChanged;
            // 
            // TestLLMButton
            // 
            TestLLMButton.Dock = DockStyle.Fill;
            TestLLMButton.Location = new System.Drawing.Point(711, 3);
            TestLLMButton.Name = "TestLLMButton";
            TestLLMButton.Size = new System.Drawing.Size(104, 30);
            TestLLMButton.TabIndex = 3;
            TestLLMButton.Text = "Проверить LLM";
            TestLLMButton.Click += TestLLMButton_Click;
            // 
            // MainSplitContainer
            // 
            MainSplitContainer.Dock = DockStyle.Fill;
            MainSplitContainer.FixedPanel = FixedPanel.Panel1;
            MainSplitContainer.Location = new System.Drawing.Point(11, 53);
            MainSplitContainer.Name = "MainSplitContainer";
            MainSplitContainer.Panel1.Controls.Add(ProfilesGroupBox);
            MainSplitContainer.Panel2.Controls.Add(SettingsGroupBox);
            MainSplitContainer.Size = new System.Drawing.Size(818, 464);
            MainSplitContainer.SplitterDistance = 170;
            MainSplitContainer.TabIndex = 1;
            // 
            // ProfilesGroupBox
            // 
            ProfilesGroupBox.Controls.Add(ProfilesListBox);
            ProfilesGroupBox.Controls.Add(ProfileButtonsPanel);
            ProfilesGroupBox.Dock = DockStyle.Fill;
            ProfilesGroupBox.Location = new System.Drawing.Point(0, 0);
            ProfilesGroupBox.Name = "ProfilesGroupBox";
            ProfilesGroupBox.Padding = new Padding(8);
            ProfilesGroupBox.Size = new System.Drawing.Size(245, 464);
            ProfilesGroupBox.TabIndex = 0;
            ProfilesGroupBox.TabStop = false;
            ProfilesGroupBox.Text = "Настроенные LLM";
            // 
            // ProfilesListBox
            // 
            ProfilesListBox.Dock = DockStyle.Fill;
            ProfilesListBox.FormattingEnabled = true;
            ProfilesListBox.ItemHeight = 16;
            ProfilesListBox.Location = new System.Drawing.Point(8, 23);
            ProfilesListBox.Name = "ProfilesListBox";
            ProfilesListBox.Size = new System.Drawing.Size(229, 393);
            ProfilesListBox.TabIndex = 0;
            ProfilesListBox.SelectedIndexChanged += ProfilesListBox_SelectedIndexChanged;
            // 
            // ProfileButtonsPanel
            // 
            ProfileButtonsPanel.ColumnCount = 2;
            ProfileButtonsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            ProfileButtonsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            ProfileButtonsPanel.Controls.Add(AddProfileButton, 0, 0);
            ProfileButtonsPanel.Controls.Add(DeleteProfileButton, 1, 0);
            ProfileButtonsPanel.Dock = DockStyle.Bottom;
            ProfileButtonsPanel.Location = new System.Drawing.Point(8, 416);
            ProfileButtonsPanel.Name = "ProfileButtonsPanel";
            ProfileButtonsPanel.RowCount = 1;
            ProfileButtonsPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            ProfileButtonsPanel.Size = new System.Drawing.Size(229, 40);
            ProfileButtonsPanel.TabIndex = 1;
            // 
            // AddProfileButton
            // 
            AddProfileButton.Dock = DockStyle.Fill;
            AddProfileButton.Location = new System.Drawing.Point(3, 3);
            AddProfileButton.Name = "AddProfileButton";
            AddProfileButton.Size = new System.Drawing.Size(108, 34);
            AddProfileButton.TabIndex = 0;
            AddProfileButton.Text = "Добавить";
            AddProfileButton.UseVisualStyleBackColor = true;
            AddProfileButton.Click += AddProfileButton_Click;
            // 
            // DeleteProfileButton
            // 
            DeleteProfileButton.Dock = DockStyle.Fill;
            DeleteProfileButton.Location = new System.Drawing.Point(117, 3);
            DeleteProfileButton.Name = "DeleteProfileButton";
            DeleteProfileButton.Size = new System.Drawing.Size(109, 34);
            DeleteProfileButton.TabIndex = 1;
            DeleteProfileButton.Text = "Удалить";
            DeleteProfileButton.UseVisualStyleBackColor = true;
            DeleteProfileButton.Click += DeleteProfileButton_Click;
            // 
            // SettingsGroupBox
            // 
            SettingsGroupBox.Controls.Add(SettingsTableLayoutPanel);
            SettingsGroupBox.Dock = DockStyle.Fill;
            SettingsGroupBox.Location = new System.Drawing.Point(0, 0);
            SettingsGroupBox.Name = "SettingsGroupBox";
            SettingsGroupBox.Padding = new Padding(10);
            SettingsGroupBox.Size = new System.Drawing.Size(569, 464);
            SettingsGroupBox.TabIndex = 0;
            SettingsGroupBox.TabStop = false;
            SettingsGroupBox.Text = "Параметры подключения";
            // 
            // SettingsTableLayoutPanel
            // 
            SettingsTableLayoutPanel.AutoScroll = true;
            SettingsTableLayoutPanel.ColumnCount = 2;
            SettingsTableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 185F));
            SettingsTableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            SettingsTableLayoutPanel.Controls.Add(NameCaptionLabel, 0, 0);
            SettingsTableLayoutPanel.Controls.Add(NameTextBox, 1, 0);
            SettingsTableLayoutPanel.Controls.Add(BaseUrlCaptionLabel, 0, 1);
            SettingsTableLayoutPanel.Controls.Add(BaseUrlTextBox, 1, 1);
            SettingsTableLayoutPanel.Controls.Add(ApiUrlCaptionLabel, 0, 2);
            SettingsTableLayoutPanel.Controls.Add(ApiUrlTextBox, 1, 2);
            SettingsTableLayoutPanel.Controls.Add(ModelCaptionLabel, 0, 3);
            SettingsTableLayoutPanel.Controls.Add(ModelTextBox, 1, 3);
            SettingsTableLayoutPanel.Controls.Add(ApiKeyEnvironmentCaptionLabel, 0, 4);
            SettingsTableLayoutPanel.Controls.Add(ApiKeyEnvironmentPanel, 1, 4);
            SettingsTableLayoutPanel.Controls.Add(ApiKeyStatusCaptionLabel, 0, 5);
            SettingsTableLayoutPanel.Controls.Add(ApiKeyStatusLabel, 1, 5);
            SettingsTableLayoutPanel.Controls.Add(ApiTypeCaptionLabel, 0, 6);
            SettingsTableLayoutPanel.Controls.Add(ApiTypeLabel, 1, 6);
            SettingsTableLayoutPanel.Controls.Add(EnvironmentHintLabel, 0, 7);
            SettingsTableLayoutPanel.Dock = DockStyle.Fill;
            SettingsTableLayoutPanel.Location = new System.Drawing.Point(10, 25);
            SettingsTableLayoutPanel.Name = "SettingsTableLayoutPanel";
            SettingsTableLayoutPanel.RowCount = 8;
            SettingsTableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            SettingsTableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            SettingsTableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            SettingsTableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            SettingsTableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            SettingsTableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            SettingsTableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            SettingsTableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            SettingsTableLayoutPanel.Size = new System.Drawing.Size(549, 429);
            SettingsTableLayoutPanel.TabIndex = 0;
            // 
            // NameCaptionLabel
            // 
            NameCaptionLabel.Dock = DockStyle.Fill;
            NameCaptionLabel.Location = new System.Drawing.Point(3, 0);
            NameCaptionLabel.Name = "NameCaptionLabel";
            NameCaptionLabel.Size = new System.Drawing.Size(179, 38);
            NameCaptionLabel.TabIndex = 0;
            NameCaptionLabel.Text = "Наименование:";
            NameCaptionLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // NameTextBox
            // 
            NameTextBox.Dock = DockStyle.Fill;
            NameTextBox.Location = new System.Drawing.Point(188, 8);
            NameTextBox.Margin = new Padding(3, 8, 3, 3);
            NameTextBox.Name = "NameTextBox";
            NameTextBox.Size = new System.Drawing.Size(358, 22);
            NameTextBox.TabIndex = 1;
            // 
            // BaseUrlCaptionLabel
            // 
            BaseUrlCaptionLabel.Dock = DockStyle.Fill;
            BaseUrlCaptionLabel.Location = new System.Drawing.Point(3, 38);
            BaseUrlCaptionLabel.Name = "BaseUrlCaptionLabel";
            BaseUrlCaptionLabel.Size = new System.Drawing.Size(179, 38);
            BaseUrlCaptionLabel.TabIndex = 2;
            BaseUrlCaptionLabel.Text = "Base URL:";
            BaseUrlCaptionLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // BaseUrlTextBox
            // 
            BaseUrlTextBox.Dock = DockStyle.Fill;
            BaseUrlTextBox.Location = new System.Drawing.Point(188, 46);
            BaseUrlTextBox.Margin = new Padding(3, 8, 3, 3);
            BaseUrlTextBox.Name = "BaseUrlTextBox";
            BaseUrlTextBox.Size = new System.Drawing.Size(358, 22);
            BaseUrlTextBox.TabIndex = 3;
            // 
            // ApiUrlCaptionLabel
            // 
            ApiUrlCaptionLabel.Dock = DockStyle.Fill;
            ApiUrlCaptionLabel.Location = new System.Drawing.Point(3, 76);
            ApiUrlCaptionLabel.Name = "ApiUrlCaptionLabel";
            ApiUrlCaptionLabel.Size = new System.Drawing.Size(179, 38);
            ApiUrlCaptionLabel.TabIndex = 4;
            ApiUrlCaptionLabel.Text = "Chat API URL:";
            ApiUrlCaptionLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // ApiUrlTextBox
            // 
            ApiUrlTextBox.Dock = DockStyle.Fill;
            ApiUrlTextBox.Location = new System.Drawing.Point(188, 84);
            ApiUrlTextBox.Margin = new Padding(3, 8, 3, 3);
            ApiUrlTextBox.Name = "ApiUrlTextBox";
            ApiUrlTextBox.Size = new System.Drawing.Size(358, 22);
            ApiUrlTextBox.TabIndex = 5;
            // 
            // ModelCaptionLabel
            // 
            ModelCaptionLabel.Dock = DockStyle.Fill;
            ModelCaptionLabel.Location = new System.Drawing.Point(3, 114);
            ModelCaptionLabel.Name = "ModelCaptionLabel";
            ModelCaptionLabel.Size = new System.Drawing.Size(179, 38);
            ModelCaptionLabel.TabIndex = 6;
            ModelCaptionLabel.Text = "Model:";
            ModelCaptionLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // ModelTextBox
            // 
            ModelTextBox.Dock = DockStyle.Fill;
            ModelTextBox.Location = new System.Drawing.Point(188, 122);
            ModelTextBox.Margin = new Padding(3, 8, 3, 3);
            ModelTextBox.Name = "ModelTextBox";
            ModelTextBox.Size = new System.Drawing.Size(358, 22);
            ModelTextBox.TabIndex = 7;
            // 
            // ApiKeyEnvironmentCaptionLabel
            // 
            ApiKeyEnvironmentCaptionLabel.Dock = DockStyle.Fill;
            ApiKeyEnvironmentCaptionLabel.Location = new System.Drawing.Point(3, 152);
            ApiKeyEnvironmentCaptionLabel.Name = "ApiKeyEnvironmentCaptionLabel";
            ApiKeyEnvironmentCaptionLabel.Size = new System.Drawing.Size(179, 42);
            ApiKeyEnvironmentCaptionLabel.TabIndex = 8;
            ApiKeyEnvironmentCaptionLabel.Text = "Переменная API key:";
            ApiKeyEnvironmentCaptionLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // ApiKeyEnvironmentPanel
            // 
            ApiKeyEnvironmentPanel.ColumnCount = 3;
            ApiKeyEnvironmentPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            ApiKeyEnvironmentPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 105F));
            ApiKeyEnvironmentPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 105F));
            ApiKeyEnvironmentPanel.Controls.Add(ApiKeyEnvironmentTextBox, 0, 0);
            ApiKeyEnvironmentPanel.Controls.Add(CheckEnvironmentButton, 1, 0);
            ApiKeyEnvironmentPanel.Controls.Add(AddEnvironmentButton, 2, 0);
            ApiKeyEnvironmentPanel.Dock = DockStyle.Fill;
            ApiKeyEnvironmentPanel.Location = new System.Drawing.Point(185, 152);
            ApiKeyEnvironmentPanel.Margin = new Padding(0);
            ApiKeyEnvironmentPanel.Name = "ApiKeyEnvironmentPanel";
            ApiKeyEnvironmentPanel.RowCount = 1;
            ApiKeyEnvironmentPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            ApiKeyEnvironmentPanel.Size = new System.Drawing.Size(364, 42);
            ApiKeyEnvironmentPanel.TabIndex = 9;
            // 
            // ApiKeyEnvironmentTextBox
            // 
            ApiKeyEnvironmentTextBox.Dock = DockStyle.Fill;
            ApiKeyEnvironmentTextBox.Location = new System.Drawing.Point(3, 9);
            ApiKeyEnvironmentTextBox.Margin = new Padding(3, 9, 3, 3);
            ApiKeyEnvironmentTextBox.Name = "ApiKeyEnvironmentTextBox";
            ApiKeyEnvironmentTextBox.Size = new System.Drawing.Size(148, 22);
            ApiKeyEnvironmentTextBox.TabIndex = 0;
            ApiKeyEnvironmentTextBox.TextChanged += ApiKeyEnvironmentTextBox_TextChanged;
            // 
            // CheckEnvironmentButton
            // 
            CheckEnvironmentButton.Location = new System.Drawing.Point(157, 6);
            CheckEnvironmentButton.Margin = new Padding(3, 6, 3, 3);
            CheckEnvironmentButton.Name = "CheckEnvironmentButton";
            CheckEnvironmentButton.Size = new System.Drawing.Size(88, 30);
            CheckEnvironmentButton.TabIndex = 1;
            CheckEnvironmentButton.Text = "Проверить";
            CheckEnvironmentButton.UseVisualStyleBackColor = true;
            CheckEnvironmentButton.Click += CheckEnvironmentButton_Click;
            // 
            // AddEnvironmentButton
            // 
            AddEnvironmentButton.Dock = DockStyle.Fill;
            AddEnvironmentButton.Location = new System.Drawing.Point(262, 3);
            AddEnvironmentButton.Name = "AddEnvironmentButton";
            AddEnvironmentButton.Size = new System.Drawing.Size(99, 36);
            AddEnvironmentButton.TabIndex = 2;
            AddEnvironmentButton.Text = "Добавить...";
            AddEnvironmentButton.Click += AddEnvironmentButton_Click;
            // 
            // ApiKeyStatusCaptionLabel
            // 
            ApiKeyStatusCaptionLabel.Dock = DockStyle.Fill;
            ApiKeyStatusCaptionLabel.Location = new System.Drawing.Point(3, 194);
            ApiKeyStatusCaptionLabel.Name = "ApiKeyStatusCaptionLabel";
            ApiKeyStatusCaptionLabel.Size = new System.Drawing.Size(179, 38);
            ApiKeyStatusCaptionLabel.TabIndex = 10;
            ApiKeyStatusCaptionLabel.Text = "Статус API key:";
            ApiKeyStatusCaptionLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // ApiKeyStatusLabel
            // 
            ApiKeyStatusLabel.Dock = DockStyle.Fill;
            ApiKeyStatusLabel.Location = new System.Drawing.Point(188, 194);
            ApiKeyStatusLabel.Name = "ApiKeyStatusLabel";
            ApiKeyStatusLabel.Size = new System.Drawing.Size(358, 38);
            ApiKeyStatusLabel.TabIndex = 11;
            ApiKeyStatusLabel.Text = "Не проверено";
            ApiKeyStatusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // ApiTypeCaptionLabel
            // 
            ApiTypeCaptionLabel.Dock = DockStyle.Fill;
            ApiTypeCaptionLabel.Location = new System.Drawing.Point(3, 232);
            ApiTypeCaptionLabel.Name = "ApiTypeCaptionLabel";
            ApiTypeCaptionLabel.Size = new System.Drawing.Size(179, 38);
            ApiTypeCaptionLabel.TabIndex = 12;
            ApiTypeCaptionLabel.Text = "Тип API:";
            ApiTypeCaptionLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // ApiTypeLabel
            // 
            ApiTypeLabel.Dock = DockStyle.Fill;
            ApiTypeLabel.Location = new System.Drawing.Point(188, 232);
            ApiTypeLabel.Name = "ApiTypeLabel";
            ApiTypeLabel.Size = new System.Drawing.Size(358, 38);
            ApiTypeLabel.TabIndex = 13;
            ApiTypeLabel.Text = "OpenAI Compatible (chat/completions)";
            ApiTypeLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // EnvironmentHintLabel
            // 
            EnvironmentHintLabel.AutoSize = true;
            SettingsTableLayoutPanel.SetColumnSpan(EnvironmentHintLabel, 2);
            EnvironmentHintLabel.Dock = DockStyle.Fill;
            EnvironmentHintLabel.Location = new System.Drawing.Point(3, 278);
            EnvironmentHintLabel.Margin = new Padding(3, 8, 3, 3);
            EnvironmentHintLabel.Name = "EnvironmentHintLabel";
            EnvironmentHintLabel.Size = new System.Drawing.Size(543, 148);
            EnvironmentHintLabel.TabIndex = 14;
            EnvironmentHintLabel.Text = "API-ключ хранится в переменной окружения Windows. Укажите имя переменной, проверьте наличие ключа или создайте его кнопкой «Добавить...».";
            // 
            // BottomPanel
            // 
            BottomPanel.ColumnCount = 4;
            BottomPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 115F));
            BottomPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            BottomPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 175F));
            BottomPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100F));
            BottomPanel.Controls.Add(KnowledgeBaseCaptionLabel, 0, 0);
            BottomPanel.Controls.Add(KnowledgeBasePathTextBox, 1, 0);
            BottomPanel.Controls.Add(BrowseKnowledgeBaseButton, 3, 0);
            BottomPanel.Dock = DockStyle.Fill;
            BottomPanel.Location = new System.Drawing.Point(11, 523);
            BottomPanel.Name = "BottomPanel";
            BottomPanel.RowCount = 2;
            BottomPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            BottomPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 0F));
            BottomPanel.Size = new System.Drawing.Size(818, 36);
            BottomPanel.TabIndex = 2;
            // 
            // KnowledgeBaseCaptionLabel
            // 
            KnowledgeBaseCaptionLabel.Dock = DockStyle.Fill;
            KnowledgeBaseCaptionLabel.Location = new System.Drawing.Point(3, 0);
            KnowledgeBaseCaptionLabel.Name = "KnowledgeBaseCaptionLabel";
            KnowledgeBaseCaptionLabel.Size = new System.Drawing.Size(109, 38);
            KnowledgeBaseCaptionLabel.TabIndex = 2;
            KnowledgeBaseCaptionLabel.Text = "База знаний:";
            KnowledgeBaseCaptionLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // KnowledgeBasePathTextBox
            // 
            BottomPanel.SetColumnSpan(KnowledgeBasePathTextBox, 2);
            KnowledgeBasePathTextBox.Dock = DockStyle.Fill;
            KnowledgeBasePathTextBox.Location = new System.Drawing.Point(118, 7);
            KnowledgeBasePathTextBox.Margin = new Padding(3, 7, 3, 3);
            KnowledgeBasePathTextBox.Name = "KnowledgeBasePathTextBox";
            KnowledgeBasePathTextBox.Size = new System.Drawing.Size(597, 22);
            KnowledgeBasePathTextBox.TabIndex = 2;
            // 
            // BrowseKnowledgeBaseButton
            // 
            BrowseKnowledgeBaseButton.Location = new System.Drawing.Point(721, 4);
            BrowseKnowledgeBaseButton.Margin = new Padding(3, 4, 3, 3);
            BrowseKnowledgeBaseButton.Name = "BrowseKnowledgeBaseButton";
            BrowseKnowledgeBaseButton.Size = new System.Drawing.Size(94, 30);
            BrowseKnowledgeBaseButton.TabIndex = 3;
            BrowseKnowledgeBaseButton.Text = "Изменить...";
            BrowseKnowledgeBaseButton.UseVisualStyleBackColor = true;
            BrowseKnowledgeBaseButton.Click += BrowseKnowledgeBaseButton_Click;
            // 
            // LLMSetupSubForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(MainTableLayoutPanel);
            Name = "LLMSetupSubForm";
            Size = new System.Drawing.Size(840, 570);
            MainTableLayoutPanel.ResumeLayout(false);
            ActiveProfilePanel.ResumeLayout(false);
            ActiveProfilePanel.PerformLayout();
            MainSplitContainer.Panel1.ResumeLayout(false);
            MainSplitContainer.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)MainSplitContainer).EndInit();
            MainSplitContainer.ResumeLayout(false);
            ProfilesGroupBox.ResumeLayout(false);
            ProfileButtonsPanel.ResumeLayout(false);
            SettingsGroupBox.ResumeLayout(false);
            SettingsTableLayoutPanel.ResumeLayout(false);
            SettingsTableLayoutPanel.PerformLayout();
            ApiKeyEnvironmentPanel.ResumeLayout(false);
            ApiKeyEnvironmentPanel.PerformLayout();
            BottomPanel.ResumeLayout(false);
            BottomPanel.PerformLayout();
            ResumeLayout(false);
        }

        private TableLayoutPanel MainTableLayoutPanel;
        private TableLayoutPanel ActiveProfilePanel;
        private SplitContainer MainSplitContainer;
        private GroupBox ProfilesGroupBox;
        private ListBox ProfilesListBox;
        private TableLayoutPanel ProfileButtonsPanel;
        private Button AddProfileButton;
        private Button DeleteProfileButton;
        private GroupBox SettingsGroupBox;
        private TableLayoutPanel SettingsTableLayoutPanel;
        private Label NameCaptionLabel;
        private TextBox NameTextBox;
        private Label BaseUrlCaptionLabel;
        private TextBox BaseUrlTextBox;
        private Label ApiUrlCaptionLabel;
        private TextBox ApiUrlTextBox;
        private Label ModelCaptionLabel;
        private TextBox ModelTextBox;
        private Label ApiKeyEnvironmentCaptionLabel;
        private TableLayoutPanel ApiKeyEnvironmentPanel;
        private TextBox ApiKeyEnvironmentTextBox;
        private Button CheckEnvironmentButton;
        private Label ApiKeyStatusCaptionLabel;
        private Label ApiKeyStatusLabel;
        private Label ApiTypeCaptionLabel;
        private Label ApiTypeLabel;
        private Label EnvironmentHintLabel;
        private TableLayoutPanel BottomPanel;
        private Label ActiveProfileCaptionLabel;
        private CheckBox MinimizeTokensCheckBox;
        private Label KnowledgeBaseCaptionLabel;
        private TextBox KnowledgeBasePathTextBox;
        private Button BrowseKnowledgeBaseButton;
        private Button TestLLMButton;
        private Button AddEnvironmentButton;
    }
}
