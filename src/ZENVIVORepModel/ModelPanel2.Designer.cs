namespace ElveBex.ZENVIVORepModel
{
    partial class ModelPanel2
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ModelPanelTabControl = new System.Windows.Forms.TabControl();
            this.DevelopmentTabPage = new System.Windows.Forms.TabPage();
            this.DevelopmentSplitContainer = new System.Windows.Forms.SplitContainer();
            this.DevGeneralObjectsSplitContainer = new System.Windows.Forms.SplitContainer();
            this.DevGeneralObjectsGroupBox = new System.Windows.Forms.GroupBox();
            this.DevelopmentGnTreeView = new DraroTro.GnTreeView2();
            this.VersionParametersAndOperationsSplitContainer = new System.Windows.Forms.SplitContainer();
            this.VersionParametersUserControl = new ElveBex.ZENVIVONavigator.Versions.VersionParametersUserControl();
            this.DevGnObjectsOperationsHistGroupBox = new System.Windows.Forms.GroupBox();
            this.DevExecOperationsListView = new System.Windows.Forms.ListView();
            this.DevBottomPanel = new System.Windows.Forms.Panel();
            this.DevelopmentToolStrip = new System.Windows.Forms.ToolStrip();
            this.DevEditSaveToolStripButton = new System.Windows.Forms.ToolStripButton();
            this.DevSaveAllToolStripButton = new System.Windows.Forms.ToolStripButton();
            this.DevUndoOperationToolStripButton = new System.Windows.Forms.ToolStripButton();
            this.DevUndoAllOperationsToolStripButton = new System.Windows.Forms.ToolStripButton();
            this.DevMainToolStripSeparator = new System.Windows.Forms.ToolStripSeparator();
            this.DevAddBookToolStripButton = new System.Windows.Forms.ToolStripButton();
            this.DevAddDictionaryToolStripButton = new System.Windows.Forms.ToolStripButton();
            this.DevSecondToolStripSeparator = new System.Windows.Forms.ToolStripSeparator();
            this.PreviewToolStripLabel = new System.Windows.Forms.ToolStripLabel();
            this.SheetPreviewToolStripButton = new System.Windows.Forms.ToolStripButton();
            this.SheetsPreviewToolStripButton = new System.Windows.Forms.ToolStripButton();
            this.AreaPreviewToolStripButton = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.DevFormulaSearchToolStripButton = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.ReloadToolStripButton = new System.Windows.Forms.ToolStripButton();
            this.ManagmentTabPage = new System.Windows.Forms.TabPage();
            this.ManagSplitContainer = new System.Windows.Forms.SplitContainer();
            this.VersFilesSplitContainer = new System.Windows.Forms.SplitContainer();
            this.VersParametersGroupBox = new System.Windows.Forms.GroupBox();
            this.VersionParametersEditorMNG = new ElveBex.ZENVIVONavigator.Versions.versionParametersEditor();
            this.versParameterTopPanel = new System.Windows.Forms.Panel();
            this.VersionNameTextBox = new System.Windows.Forms.TextBox();
            this.VersionCodeLabel = new System.Windows.Forms.Label();
            this.FilesGroupBox = new System.Windows.Forms.GroupBox();
            this.FilesListView = new System.Windows.Forms.ListView();
            this.WorkbookName = new System.Windows.Forms.ColumnHeader();
            this.DicValue = new System.Windows.Forms.ColumnHeader();
            this.Status = new System.Windows.Forms.ColumnHeader();
            this.File = new System.Windows.Forms.ColumnHeader();
            this.BaseFile = new System.Windows.Forms.ColumnHeader();
            this.FilesSelectionPanel = new System.Windows.Forms.Panel();
            this.FilesClearSelectionLabel = new System.Windows.Forms.Label();
            this.FilesSelectAllLabel = new System.Windows.Forms.Label();
            this.FilesPathLabel = new System.Windows.Forms.Label();
            this.FilesTopPanel = new System.Windows.Forms.Panel();
            this.ExecuteButton = new System.Windows.Forms.Button();
            this.VersionBaseComboBox = new System.Windows.Forms.ComboBox();
            this.FileCloseRadioButton = new System.Windows.Forms.RadioButton();
            this.FileSyncRadioButton = new System.Windows.Forms.RadioButton();
            this.FileSaveRadioButton = new System.Windows.Forms.RadioButton();
            this.FileCreateRadioButton = new System.Windows.Forms.RadioButton();
            this.FileCreateFromRadioButton = new System.Windows.Forms.RadioButton();
            this.FileOpenRadioButton = new System.Windows.Forms.RadioButton();
            this.TaskGroupBox = new System.Windows.Forms.GroupBox();
            this.TDataDictinarySplitContainer = new System.Windows.Forms.SplitContainer();
            this.TDataGroupBox = new System.Windows.Forms.GroupBox();
            this.TDataListBox = new System.Windows.Forms.ListBox();
            this.DictionaryGroupBox = new System.Windows.Forms.GroupBox();
            this.DictionaryListBox = new System.Windows.Forms.ListBox();
            this.ManagmenToolStrip = new System.Windows.Forms.ToolStrip();
            this.VersionToolStripLabel = new System.Windows.Forms.ToolStripLabel();
            this.VersionStripComboBox = new System.Windows.Forms.ToolStripComboBox();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.NewVersionToolStripButton = new System.Windows.Forms.ToolStripButton();
            this.ParameterEditorToolStripButton = new System.Windows.Forms.ToolStripButton();
            this.VersionCancelToolStripButton = new System.Windows.Forms.ToolStripButton();
            this.VersionEditorToolStripButton = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
            this.RefreshModelToolStripButton = new System.Windows.Forms.ToolStripButton();
            this.SaveDictionariesToStorageToolStripButton = new System.Windows.Forms.ToolStripButton();
            this.ExecuteButtonToolTip = new System.Windows.Forms.ToolTip(this.components);
            this.ModelPanelTabControl.SuspendLayout();
            this.DevelopmentTabPage.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.DevelopmentSplitContainer)).BeginInit();
            this.DevelopmentSplitContainer.Panel2.SuspendLayout();
            this.DevelopmentSplitContainer.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.DevGeneralObjectsSplitContainer)).BeginInit();
            this.DevGeneralObjectsSplitContainer.Panel1.SuspendLayout();
            this.DevGeneralObjectsSplitContainer.Panel2.SuspendLayout();
            this.DevGeneralObjectsSplitContainer.SuspendLayout();
            this.DevGeneralObjectsGroupBox.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.VersionParametersAndOperationsSplitContainer)).BeginInit();
            this.VersionParametersAndOperationsSplitContainer.Panel1.SuspendLayout();
            this.VersionParametersAndOperationsSplitContainer.Panel2.SuspendLayout();
            this.VersionParametersAndOperationsSplitContainer.SuspendLayout();
            this.DevGnObjectsOperationsHistGroupBox.SuspendLayout();
            this.DevelopmentToolStrip.SuspendLayout();
            this.ManagmentTabPage.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.ManagSplitContainer)).BeginInit();
            this.ManagSplitContainer.Panel1.SuspendLayout();
            this.ManagSplitContainer.Panel2.SuspendLayout();
            this.ManagSplitContainer.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.VersFilesSplitContainer)).BeginInit();
            this.VersFilesSplitContainer.Panel1.SuspendLayout();
            this.VersFilesSplitContainer.Panel2.SuspendLayout();
            this.VersFilesSplitContainer.SuspendLayout();
            this.VersParametersGroupBox.SuspendLayout();
            this.versParameterTopPanel.SuspendLayout();
            this.FilesGroupBox.SuspendLayout();
            this.FilesSelectionPanel.SuspendLayout();
            this.FilesTopPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.TDataDictinarySplitContainer)).BeginInit();
            this.TDataDictinarySplitContainer.Panel1.SuspendLayout();
            this.TDataDictinarySplitContainer.Panel2.SuspendLayout();
            this.TDataDictinarySplitContainer.SuspendLayout();
            this.TDataGroupBox.SuspendLayout();
            this.DictionaryGroupBox.SuspendLayout();
            this.ManagmenToolStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // ModelPanelTabControl
            // 
            this.ModelPanelTabControl.Controls.Add(this.DevelopmentTabPage);
            this.ModelPanelTabControl.Controls.Add(this.ManagmentTabPage);
            this.ModelPanelTabControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ModelPanelTabControl.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.ModelPanelTabControl.Location = new System.Drawing.Point(0, 0);
            this.ModelPanelTabControl.Name = "ModelPanelTabControl";
            this.ModelPanelTabControl.SelectedIndex = 0;
            this.ModelPanelTabControl.Size = new System.Drawing.Size(702, 749);
            this.ModelPanelTabControl.TabIndex = 0;
            // 
            // DevelopmentTabPage
            // 
            this.DevelopmentTabPage.Controls.Add(this.DevelopmentSplitContainer);
            this.DevelopmentTabPage.Controls.Add(this.DevBottomPanel);
            this.DevelopmentTabPage.Controls.Add(this.DevelopmentToolStrip);
            this.DevelopmentTabPage.Location = new System.Drawing.Point(4, 27);
            this.DevelopmentTabPage.Name = "DevelopmentTabPage";
            this.DevelopmentTabPage.Padding = new System.Windows.Forms.Padding(3);
            this.DevelopmentTabPage.Size = new System.Drawing.Size(694, 718);
            this.DevelopmentTabPage.TabIndex = 0;
            this.DevelopmentTabPage.Text = "Разработка модели";
            this.DevelopmentTabPage.UseVisualStyleBackColor = true;
            // 
            // DevelopmentSplitContainer
            // 
            this.DevelopmentSplitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.DevelopmentSplitContainer.Location = new System.Drawing.Point(3, 44);
            this.DevelopmentSplitContainer.Name = "DevelopmentSplitContainer";
            // 
            // DevelopmentSplitContainer.Panel2
            // 
            this.DevelopmentSplitContainer.Panel2.Controls.Add(this.DevGeneralObjectsSplitContainer);
            this.DevelopmentSplitContainer.Size = new System.Drawing.Size(688, 643);
            this.DevelopmentSplitContainer.SplitterDistance = 352;
            this.DevelopmentSplitContainer.TabIndex = 2;
            // 
            // DevGeneralObjectsSplitContainer
            // 
            this.DevGeneralObjectsSplitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.DevGeneralObjectsSplitContainer.Location = new System.Drawing.Point(0, 0);
            this.DevGeneralObjectsSplitContainer.Name = "DevGeneralObjectsSplitContainer";
            this.DevGeneralObjectsSplitContainer.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // DevGeneralObjectsSplitContainer.Panel1
            // 
            this.DevGeneralObjectsSplitContainer.Panel1.Controls.Add(this.DevGeneralObjectsGroupBox);
            // 
            // DevGeneralObjectsSplitContainer.Panel2
            // 
            this.DevGeneralObjectsSplitContainer.Panel2.Controls.Add(this.VersionParametersAndOperationsSplitContainer);
            this.DevGeneralObjectsSplitContainer.Size = new System.Drawing.Size(332, 643);
            this.DevGeneralObjectsSplitContainer.SplitterDistance = 422;
            this.DevGeneralObjectsSplitContainer.TabIndex = 0;
            // 
            // DevGeneralObjectsGroupBox
            // 
            this.DevGeneralObjectsGroupBox.Controls.Add(this.DevelopmentGnTreeView);
            this.DevGeneralObjectsGroupBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.DevGeneralObjectsGroupBox.Location = new System.Drawing.Point(0, 0);
            this.DevGeneralObjectsGroupBox.Name = "DevGeneralObjectsGroupBox";
            this.DevGeneralObjectsGroupBox.Size = new System.Drawing.Size(332, 422);
            this.DevGeneralObjectsGroupBox.TabIndex = 0;
            this.DevGeneralObjectsGroupBox.TabStop = false;
            this.DevGeneralObjectsGroupBox.Text = "Объекты модели";
            // 
            // DevelopmentGnTreeView
            // 
            this.DevelopmentGnTreeView.AllowDrop = true;
            this.DevelopmentGnTreeView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.DevelopmentGnTreeView.HideSelection = false;
            this.DevelopmentGnTreeView.ImageIndex = 0;
            this.DevelopmentGnTreeView.Location = new System.Drawing.Point(3, 20);
            this.DevelopmentGnTreeView.Name = "DevelopmentGnTreeView";
            this.DevelopmentGnTreeView.SelectedImageIndex = 0;
            this.DevelopmentGnTreeView.Size = new System.Drawing.Size(326, 399);
            this.DevelopmentGnTreeView.TabIndex = 0;
            this.DevelopmentGnTreeView.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.DevelopmentGnTreeView_AfterSelect);
            // 
            // VersionParametersAndOperationsSplitContainer
            // 
            this.VersionParametersAndOperationsSplitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.VersionParametersAndOperationsSplitContainer.Location = new System.Drawing.Point(0, 0);
            this.VersionParametersAndOperationsSplitContainer.Name = "VersionParametersAndOperationsSplitContainer";
            this.VersionParametersAndOperationsSplitContainer.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // VersionParametersAndOperationsSplitContainer.Panel1
            // 
            this.VersionParametersAndOperationsSplitContainer.Panel1.Controls.Add(this.VersionParametersUserControl);
            // 
            // VersionParametersAndOperationsSplitContainer.Panel2
            // 
            this.VersionParametersAndOperationsSplitContainer.Panel2.Controls.Add(this.DevGnObjectsOperationsHistGroupBox);
            this.VersionParametersAndOperationsSplitContainer.Size = new System.Drawing.Size(332, 217);
            this.VersionParametersAndOperationsSplitContainer.SplitterDistance = 85;
            this.VersionParametersAndOperationsSplitContainer.TabIndex = 0;
            // 
            // VersionParametersUserControl
            // 
            this.VersionParametersUserControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.VersionParametersUserControl.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.VersionParametersUserControl.Location = new System.Drawing.Point(0, 0);
            this.VersionParametersUserControl.Name = "VersionParametersUserControl";
            this.VersionParametersUserControl.Size = new System.Drawing.Size(332, 85);
            this.VersionParametersUserControl.TabIndex = 0;
            // 
            // DevGnObjectsOperationsHistGroupBox
            // 
            this.DevGnObjectsOperationsHistGroupBox.Controls.Add(this.DevExecOperationsListView);
            this.DevGnObjectsOperationsHistGroupBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.DevGnObjectsOperationsHistGroupBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.DevGnObjectsOperationsHistGroupBox.Location = new System.Drawing.Point(0, 0);
            this.DevGnObjectsOperationsHistGroupBox.Name = "DevGnObjectsOperationsHistGroupBox";
            this.DevGnObjectsOperationsHistGroupBox.Size = new System.Drawing.Size(332, 128);
            this.DevGnObjectsOperationsHistGroupBox.TabIndex = 0;
            this.DevGnObjectsOperationsHistGroupBox.TabStop = false;
            this.DevGnObjectsOperationsHistGroupBox.Text = "Не сохраненные операции";
            // 
            // DevExecOperationsListView
            // 
            this.DevExecOperationsListView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.DevExecOperationsListView.HideSelection = false;
            this.DevExecOperationsListView.Location = new System.Drawing.Point(3, 19);
            this.DevExecOperationsListView.Name = "DevExecOperationsListView";
            this.DevExecOperationsListView.Size = new System.Drawing.Size(326, 106);
            this.DevExecOperationsListView.TabIndex = 0;
            this.DevExecOperationsListView.UseCompatibleStateImageBehavior = false;
            // 
            // DevBottomPanel
            // 
            this.DevBottomPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.DevBottomPanel.Location = new System.Drawing.Point(3, 687);
            this.DevBottomPanel.Name = "DevBottomPanel";
            this.DevBottomPanel.Size = new System.Drawing.Size(688, 28);
            this.DevBottomPanel.TabIndex = 1;
            // 
            // DevelopmentToolStrip
            // 
            this.DevelopmentToolStrip.AutoSize = false;
            this.DevelopmentToolStrip.BackColor = System.Drawing.SystemColors.Control;
            this.DevelopmentToolStrip.CanOverflow = false;
            this.DevelopmentToolStrip.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.DevelopmentToolStrip.ImageScalingSize = new System.Drawing.Size(32, 32);
            this.DevelopmentToolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.DevEditSaveToolStripButton,
            this.DevSaveAllToolStripButton,
            this.DevUndoOperationToolStripButton,
            this.DevUndoAllOperationsToolStripButton,
            this.DevMainToolStripSeparator,
            this.DevAddBookToolStripButton,
            this.DevAddDictionaryToolStripButton,
            this.DevSecondToolStripSeparator,
            this.PreviewToolStripLabel,
            this.SheetPreviewToolStripButton,
            this.SheetsPreviewToolStripButton,
            this.AreaPreviewToolStripButton,
            this.toolStripSeparator1,
            this.DevFormulaSearchToolStripButton,
            this.toolStripSeparator2,
            this.ReloadToolStripButton});
            this.DevelopmentToolStrip.Location = new System.Drawing.Point(3, 3);
            this.DevelopmentToolStrip.Name = "DevelopmentToolStrip";
            this.DevelopmentToolStrip.Padding = new System.Windows.Forms.Padding(2);
            this.DevelopmentToolStrip.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
            this.DevelopmentToolStrip.Size = new System.Drawing.Size(688, 41);
            this.DevelopmentToolStrip.TabIndex = 0;
            this.DevelopmentToolStrip.Text = "DevelopmentToolStrip";
            // 
            // DevEditSaveToolStripButton
            // 
            this.DevEditSaveToolStripButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.DevEditSaveToolStripButton.Image = global::ElveBex.Properties.Resources.dev_edit;
            this.DevEditSaveToolStripButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.DevEditSaveToolStripButton.Margin = new System.Windows.Forms.Padding(0, 1, 2, 1);
            this.DevEditSaveToolStripButton.Name = "DevEditSaveToolStripButton";
            this.DevEditSaveToolStripButton.Overflow = System.Windows.Forms.ToolStripItemOverflow.Never;
            this.DevEditSaveToolStripButton.Padding = new System.Windows.Forms.Padding(1);
            this.DevEditSaveToolStripButton.Size = new System.Drawing.Size(38, 35);
            this.DevEditSaveToolStripButton.Text = "Редактировать";
            this.DevEditSaveToolStripButton.ToolTipText = "Редактировать";
            // 
            // DevSaveAllToolStripButton
            // 
            this.DevSaveAllToolStripButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.DevSaveAllToolStripButton.Enabled = false;
            this.DevSaveAllToolStripButton.Image = global::ElveBex.Properties.Resources.dev_save_all;
            this.DevSaveAllToolStripButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.DevSaveAllToolStripButton.Margin = new System.Windows.Forms.Padding(0, 1, 2, 1);
            this.DevSaveAllToolStripButton.Name = "DevSaveAllToolStripButton";
            this.DevSaveAllToolStripButton.Overflow = System.Windows.Forms.ToolStripItemOverflow.Never;
            this.DevSaveAllToolStripButton.Padding = new System.Windows.Forms.Padding(1);
            this.DevSaveAllToolStripButton.Size = new System.Drawing.Size(38, 35);
            this.DevSaveAllToolStripButton.Text = "Сохранить все";
            this.DevSaveAllToolStripButton.ToolTipText = "Сохранить все";
            // 
            // DevUndoOperationToolStripButton
            // 
            this.DevUndoOperationToolStripButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.DevUndoOperationToolStripButton.Image = global::ElveBex.Properties.Resources.dev_undo;
            this.DevUndoOperationToolStripButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.DevUndoOperationToolStripButton.Margin = new System.Windows.Forms.Padding(0, 1, 2, 1);
            this.DevUndoOperationToolStripButton.Name = "DevUndoOperationToolStripButton";
            this.DevUndoOperationToolStripButton.Overflow = System.Windows.Forms.ToolStripItemOverflow.Never;
            this.DevUndoOperationToolStripButton.Padding = new System.Windows.Forms.Padding(1);
            this.DevUndoOperationToolStripButton.Size = new System.Drawing.Size(38, 35);
            this.DevUndoOperationToolStripButton.Text = "Отменить операцию";
            this.DevUndoOperationToolStripButton.ToolTipText = "Отменить операцию";
            // 
            // DevUndoAllOperationsToolStripButton
            // 
            this.DevUndoAllOperationsToolStripButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.DevUndoAllOperationsToolStripButton.Enabled = false;
            this.DevUndoAllOperationsToolStripButton.Image = global::ElveBex.Properties.Resources.dev_undo_all;
            this.DevUndoAllOperationsToolStripButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.DevUndoAllOperationsToolStripButton.Margin = new System.Windows.Forms.Padding(0, 1, 2, 1);
            this.DevUndoAllOperationsToolStripButton.Name = "DevUndoAllOperationsToolStripButton";
            this.DevUndoAllOperationsToolStripButton.Overflow = System.Windows.Forms.ToolStripItemOverflow.Never;
            this.DevUndoAllOperationsToolStripButton.Padding = new System.Windows.Forms.Padding(1);
            this.DevUndoAllOperationsToolStripButton.Size = new System.Drawing.Size(38, 35);
            this.DevUndoAllOperationsToolStripButton.Text = "Отменить все";
            this.DevUndoAllOperationsToolStripButton.ToolTipText = "Отменить все";
            // 
            // DevMainToolStripSeparator
            // 
            this.DevMainToolStripSeparator.Margin = new System.Windows.Forms.Padding(1, 0, 3, 0);
            this.DevMainToolStripSeparator.Name = "DevMainToolStripSeparator";
            this.DevMainToolStripSeparator.Size = new System.Drawing.Size(6, 37);
            // 
            // DevAddBookToolStripButton
            // 
            this.DevAddBookToolStripButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.DevAddBookToolStripButton.Image = global::ElveBex.Properties.Resources.dev_add_book;
            this.DevAddBookToolStripButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.DevAddBookToolStripButton.Margin = new System.Windows.Forms.Padding(0, 1, 2, 1);
            this.DevAddBookToolStripButton.Name = "DevAddBookToolStripButton";
            this.DevAddBookToolStripButton.Overflow = System.Windows.Forms.ToolStripItemOverflow.Never;
            this.DevAddBookToolStripButton.Padding = new System.Windows.Forms.Padding(1);
            this.DevAddBookToolStripButton.Size = new System.Drawing.Size(38, 35);
            this.DevAddBookToolStripButton.Text = "Добавить книгу";
            this.DevAddBookToolStripButton.ToolTipText = "Добавить книгу";
            // 
            // DevAddDictionaryToolStripButton
            // 
            this.DevAddDictionaryToolStripButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.DevAddDictionaryToolStripButton.Image = global::ElveBex.Properties.Resources.dev_add_dictionary;
            this.DevAddDictionaryToolStripButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.DevAddDictionaryToolStripButton.Margin = new System.Windows.Forms.Padding(0, 1, 2, 1);
            this.DevAddDictionaryToolStripButton.Name = "DevAddDictionaryToolStripButton";
            this.DevAddDictionaryToolStripButton.Overflow = System.Windows.Forms.ToolStripItemOverflow.Never;
            this.DevAddDictionaryToolStripButton.Padding = new System.Windows.Forms.Padding(1);
            this.DevAddDictionaryToolStripButton.Size = new System.Drawing.Size(38, 35);
            this.DevAddDictionaryToolStripButton.Text = "Справочник";
            this.DevAddDictionaryToolStripButton.ToolTipText = "Добавить пользовательский справочник";
            // 
            // DevSecondToolStripSeparator
            // 
            this.DevSecondToolStripSeparator.Name = "DevSecondToolStripSeparator";
            this.DevSecondToolStripSeparator.Size = new System.Drawing.Size(6, 37);
            // 
            // PreviewToolStripLabel
            // 
            this.PreviewToolStripLabel.Name = "PreviewToolStripLabel";
            this.PreviewToolStripLabel.Size = new System.Drawing.Size(80, 34);
            this.PreviewToolStripLabel.Text = "Просмотр";
            // 
            // SheetPreviewToolStripButton
            // 
            this.SheetPreviewToolStripButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.SheetPreviewToolStripButton.Image = global::ElveBex.Properties.Resources.dev_show_sheet;
            this.SheetPreviewToolStripButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.SheetPreviewToolStripButton.Name = "SheetPreviewToolStripButton";
            this.SheetPreviewToolStripButton.Size = new System.Drawing.Size(36, 34);
            this.SheetPreviewToolStripButton.Text = "toolStripButton1";
            this.SheetPreviewToolStripButton.ToolTipText = "Показать лист";
            this.SheetPreviewToolStripButton.Click += new System.EventHandler(this.SheetPreviewToolStripButton_Click);
            // 
            // SheetsPreviewToolStripButton
            // 
            this.SheetsPreviewToolStripButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.SheetsPreviewToolStripButton.Image = global::ElveBex.Properties.Resources.dev_show_sheets;
            this.SheetsPreviewToolStripButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.SheetsPreviewToolStripButton.Name = "SheetsPreviewToolStripButton";
            this.SheetsPreviewToolStripButton.Size = new System.Drawing.Size(36, 34);
            this.SheetsPreviewToolStripButton.Text = "Показать листы";
            this.SheetsPreviewToolStripButton.Click += new System.EventHandler(this.SheetsPreviewToolStripButton_Click);
            // 
            // AreaPreviewToolStripButton
            // 
            this.AreaPreviewToolStripButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.AreaPreviewToolStripButton.Image = global::ElveBex.Properties.Resources.dev_show_table;
            this.AreaPreviewToolStripButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.AreaPreviewToolStripButton.Name = "AreaPreviewToolStripButton";
            this.AreaPreviewToolStripButton.Size = new System.Drawing.Size(36, 34);
            this.AreaPreviewToolStripButton.Text = "Просмотр области";
            this.AreaPreviewToolStripButton.Click += new System.EventHandler(this.AreaPreviewToolStripButton_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(6, 37);
            // 
            // DevFormulaSearchToolStripButton
            // 
            this.DevFormulaSearchToolStripButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.DevFormulaSearchToolStripButton.Image = global::ElveBex.Properties.Resources.FormulaSearching;
            this.DevFormulaSearchToolStripButton.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.DevFormulaSearchToolStripButton.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.DevFormulaSearchToolStripButton.Name = "DevFormulaSearchToolStripButton";
            this.DevFormulaSearchToolStripButton.Size = new System.Drawing.Size(29, 34);
            this.DevFormulaSearchToolStripButton.ToolTipText = "Поиск формулы";
            this.DevFormulaSearchToolStripButton.Click += new System.EventHandler(this.DevFormulaSearchToolStripButton_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(6, 37);
            // 
            // ReloadToolStripButton
            // 
            this.ReloadToolStripButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.ReloadToolStripButton.Image = global::ElveBex.Properties.Resources.ReloadBD;
            this.ReloadToolStripButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.ReloadToolStripButton.Name = "ReloadToolStripButton";
            this.ReloadToolStripButton.Size = new System.Drawing.Size(36, 34);
            this.ReloadToolStripButton.Text = "Перегрузить из БД";
            this.ReloadToolStripButton.ToolTipText = "Перегрузить из БД";
            // 
            // ManagmentTabPage
            // 
            this.ManagmentTabPage.Controls.Add(this.ManagSplitContainer);
            this.ManagmentTabPage.Controls.Add(this.ManagmenToolStrip);
            this.ManagmentTabPage.Location = new System.Drawing.Point(4, 27);
            this.ManagmentTabPage.Name = "ManagmentTabPage";
            this.ManagmentTabPage.Padding = new System.Windows.Forms.Padding(3);
            this.ManagmentTabPage.Size = new System.Drawing.Size(694, 718);
            this.ManagmentTabPage.TabIndex = 1;
            this.ManagmentTabPage.Text = "Управление моделью";
            this.ManagmentTabPage.UseVisualStyleBackColor = true;
            // 
            // ManagSplitContainer
            // 
            this.ManagSplitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ManagSplitContainer.Location = new System.Drawing.Point(3, 42);
            this.ManagSplitContainer.Name = "ManagSplitContainer";
            this.ManagSplitContainer.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // ManagSplitContainer.Panel1
            // 
            this.ManagSplitContainer.Panel1.Controls.Add(this.VersFilesSplitContainer);
            // 
            // ManagSplitContainer.Panel2
            // 
            this.ManagSplitContainer.Panel2.Controls.Add(this.TDataDictinarySplitContainer);
            this.ManagSplitContainer.Size = new System.Drawing.Size(688, 673);
            this.ManagSplitContainer.SplitterDistance = 468;
            this.ManagSplitContainer.TabIndex = 1;
            // 
            // VersFilesSplitContainer
            // 
            this.VersFilesSplitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.VersFilesSplitContainer.Location = new System.Drawing.Point(0, 0);
            this.VersFilesSplitContainer.Name = "VersFilesSplitContainer";
            this.VersFilesSplitContainer.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // VersFilesSplitContainer.Panel1
            // 
            this.VersFilesSplitContainer.Panel1.Controls.Add(this.VersParametersGroupBox);
            // 
            // VersFilesSplitContainer.Panel2
            // 
            this.VersFilesSplitContainer.Panel2.Controls.Add(this.FilesGroupBox);
            this.VersFilesSplitContainer.Panel2.Controls.Add(this.TaskGroupBox);
            this.VersFilesSplitContainer.Size = new System.Drawing.Size(688, 468);
            this.VersFilesSplitContainer.SplitterDistance = 68;
            this.VersFilesSplitContainer.TabIndex = 0;
            // 
            // VersParametersGroupBox
            // 
            this.VersParametersGroupBox.Controls.Add(this.VersionParametersEditorMNG);
            this.VersParametersGroupBox.Controls.Add(this.versParameterTopPanel);
            this.VersParametersGroupBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.VersParametersGroupBox.Location = new System.Drawing.Point(0, 0);
            this.VersParametersGroupBox.Name = "VersParametersGroupBox";
            this.VersParametersGroupBox.Size = new System.Drawing.Size(688, 68);
            this.VersParametersGroupBox.TabIndex = 0;
            this.VersParametersGroupBox.TabStop = false;
            this.VersParametersGroupBox.Text = "Версия, общие параметры";
            // 
            // VersionParametersEditorMNG
            // 
            this.VersionParametersEditorMNG.Dock = System.Windows.Forms.DockStyle.Fill;
            this.VersionParametersEditorMNG.EditMode = false;
            this.VersionParametersEditorMNG.Location = new System.Drawing.Point(3, 47);
            this.VersionParametersEditorMNG.Name = "VersionParametersEditorMNG";
            this.VersionParametersEditorMNG.Size = new System.Drawing.Size(682, 18);
            this.VersionParametersEditorMNG.TabIndex = 1;
            // 
            // versParameterTopPanel
            // 
            this.versParameterTopPanel.Controls.Add(this.VersionNameTextBox);
            this.versParameterTopPanel.Controls.Add(this.VersionCodeLabel);
            this.versParameterTopPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.versParameterTopPanel.Location = new System.Drawing.Point(3, 20);
            this.versParameterTopPanel.Name = "versParameterTopPanel";
            this.versParameterTopPanel.Size = new System.Drawing.Size(682, 27);
            this.versParameterTopPanel.TabIndex = 0;
            // 
            // VersionNameTextBox
            // 
            this.VersionNameTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.VersionNameTextBox.Location = new System.Drawing.Point(60, 0);
            this.VersionNameTextBox.Name = "VersionNameTextBox";
            this.VersionNameTextBox.ReadOnly = true;
            this.VersionNameTextBox.Size = new System.Drawing.Size(622, 24);
            this.VersionNameTextBox.TabIndex = 2;
            // 
            // VersionCodeLabel
            // 
            this.VersionCodeLabel.Dock = System.Windows.Forms.DockStyle.Left;
            this.VersionCodeLabel.Location = new System.Drawing.Point(0, 0);
            this.VersionCodeLabel.Name = "VersionCodeLabel";
            this.VersionCodeLabel.Size = new System.Drawing.Size(60, 27);
            this.VersionCodeLabel.TabIndex = 1;
            this.VersionCodeLabel.Text = "[]";
            this.VersionCodeLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // FilesGroupBox
            // 
            this.FilesGroupBox.Controls.Add(this.FilesListView);
            this.FilesGroupBox.Controls.Add(this.FilesSelectionPanel);
            this.FilesGroupBox.Controls.Add(this.FilesPathLabel);
            this.FilesGroupBox.Controls.Add(this.FilesTopPanel);
            this.FilesGroupBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.FilesGroupBox.Location = new System.Drawing.Point(0, 0);
            this.FilesGroupBox.Name = "FilesGroupBox";
            this.FilesGroupBox.Size = new System.Drawing.Size(688, 296);
            this.FilesGroupBox.TabIndex = 1;
            this.FilesGroupBox.TabStop = false;
            this.FilesGroupBox.Text = "Подготовка расчетных модулей (файлов)";
            this.FilesGroupBox.UseCompatibleTextRendering = true;
            // 
            // FilesListView
            // 
            this.FilesListView.CheckBoxes = true;
            this.FilesListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.WorkbookName,
            this.DicValue,
            this.Status,
            this.File,
            this.BaseFile});
            this.FilesListView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.FilesListView.HideSelection = false;
            this.FilesListView.Location = new System.Drawing.Point(3, 157);
            this.FilesListView.Name = "FilesListView";
            this.FilesListView.Size = new System.Drawing.Size(682, 112);
            this.FilesListView.TabIndex = 2;
            this.FilesListView.UseCompatibleStateImageBehavior = false;
            this.FilesListView.View = System.Windows.Forms.View.Details;
            // 
            // WorkbookName
            // 
            this.WorkbookName.Text = "Модуль (книга)";
            this.WorkbookName.Width = 150;
            // 
            // DicValue
            // 
            this.DicValue.Text = "Для (ЗнСпр)";
            // 
            // Status
            // 
            this.Status.Text = "Статус";
            this.Status.Width = 100;
            // 
            // File
            // 
            this.File.Text = "Файл";
            this.File.Width = 200;
            // 
            // BaseFile
            // 
            this.BaseFile.Text = "Основание";
            this.BaseFile.Width = 200;
            // 
            // FilesSelectionPanel
            // 
            this.FilesSelectionPanel.Controls.Add(this.FilesClearSelectionLabel);
            this.FilesSelectionPanel.Controls.Add(this.FilesSelectAllLabel);
            this.FilesSelectionPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.FilesSelectionPanel.Location = new System.Drawing.Point(3, 269);
            this.FilesSelectionPanel.Name = "FilesSelectionPanel";
            this.FilesSelectionPanel.Size = new System.Drawing.Size(682, 24);
            this.FilesSelectionPanel.TabIndex = 3;
            // 
            // FilesClearSelectionLabel
            // 
            this.FilesClearSelectionLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.FilesClearSelectionLabel.Cursor = System.Windows.Forms.Cursors.Hand;
            this.FilesClearSelectionLabel.ForeColor = System.Drawing.SystemColors.HotTrack;
            this.FilesClearSelectionLabel.Location = new System.Drawing.Point(306, 0);
            this.FilesClearSelectionLabel.Name = "FilesClearSelectionLabel";
            this.FilesClearSelectionLabel.Size = new System.Drawing.Size(376, 24);
            this.FilesClearSelectionLabel.TabIndex = 1;
            this.FilesClearSelectionLabel.Text = "Снять все выделение";
            this.FilesClearSelectionLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.FilesClearSelectionLabel.Click += new System.EventHandler(this.FilesClearSelectionLabel_Click);
            // 
            // FilesSelectAllLabel
            // 
            this.FilesSelectAllLabel.Cursor = System.Windows.Forms.Cursors.Hand;
            this.FilesSelectAllLabel.ForeColor = System.Drawing.SystemColors.HotTrack;
            this.FilesSelectAllLabel.Location = new System.Drawing.Point(0, 0);
            this.FilesSelectAllLabel.Name = "FilesSelectAllLabel";
            this.FilesSelectAllLabel.Size = new System.Drawing.Size(306, 24);
            this.FilesSelectAllLabel.TabIndex = 0;
            this.FilesSelectAllLabel.Text = "Выделить все";
            this.FilesSelectAllLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.FilesSelectAllLabel.Click += new System.EventHandler(this.FilesSelectAllLabel_Click);
            // 
            // FilesPathLabel
            // 
            this.FilesPathLabel.Dock = System.Windows.Forms.DockStyle.Top;
            this.FilesPathLabel.Location = new System.Drawing.Point(3, 132);
            this.FilesPathLabel.Name = "FilesPathLabel";
            this.FilesPathLabel.Size = new System.Drawing.Size(682, 25);
            this.FilesPathLabel.TabIndex = 1;
            this.FilesPathLabel.Text = "C:\\...";
            this.FilesPathLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // FilesTopPanel
            // 
            this.FilesTopPanel.Controls.Add(this.ExecuteButton);
            this.FilesTopPanel.Controls.Add(this.VersionBaseComboBox);
            this.FilesTopPanel.Controls.Add(this.FileCloseRadioButton);
            this.FilesTopPanel.Controls.Add(this.FileSyncRadioButton);
            this.FilesTopPanel.Controls.Add(this.FileSaveRadioButton);
            this.FilesTopPanel.Controls.Add(this.FileCreateRadioButton);
            this.FilesTopPanel.Controls.Add(this.FileCreateFromRadioButton);
            this.FilesTopPanel.Controls.Add(this.FileOpenRadioButton);
            this.FilesTopPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.FilesTopPanel.Location = new System.Drawing.Point(3, 20);
            this.FilesTopPanel.Name = "FilesTopPanel";
            this.FilesTopPanel.Size = new System.Drawing.Size(682, 112);
            this.FilesTopPanel.TabIndex = 0;
            // 
            // ExecuteButton
            // 
            this.ExecuteButton.BackColor = System.Drawing.Color.Transparent;
            this.ExecuteButton.FlatAppearance.BorderSize = 0;
            this.ExecuteButton.FlatAppearance.MouseDownBackColor = System.Drawing.SystemColors.ControlDark;
            this.ExecuteButton.FlatAppearance.MouseOverBackColor = System.Drawing.SystemColors.ControlLight;
            this.ExecuteButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.ExecuteButton.Location = new System.Drawing.Point(4, 8);
            this.ExecuteButton.Name = "ExecuteButton";
            this.ExecuteButton.Size = new System.Drawing.Size(ExecuteButtonImageSize, ExecuteButtonImageSize);
            this.ExecuteButton.TabIndex = 8;
            this.ExecuteButton.TabStop = false;
            this.ExecuteButtonToolTip.SetToolTip(this.ExecuteButton, "Выполнить действия с выделенными модулями");
            this.ExecuteButton.UseVisualStyleBackColor = false;
            // 
            // VersionBaseComboBox
            // 
            this.VersionBaseComboBox.BackColor = System.Drawing.SystemColors.Control;
            this.VersionBaseComboBox.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this.VersionBaseComboBox.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.VersionBaseComboBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.VersionBaseComboBox.ForeColor = System.Drawing.SystemColors.ControlText;
            this.VersionBaseComboBox.FormattingEnabled = true;
            this.VersionBaseComboBox.Location = new System.Drawing.Point(211, 74);
            this.VersionBaseComboBox.Name = "VersionBaseComboBox";
            this.VersionBaseComboBox.Size = new System.Drawing.Size(388, 24);
            this.VersionBaseComboBox.TabIndex = 7;
            // 
            // FileCloseRadioButton
            // 
            this.FileCloseRadioButton.Appearance = System.Windows.Forms.Appearance.Button;
            this.FileCloseRadioButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.FileCloseRadioButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.FileCloseRadioButton.Location = new System.Drawing.Point(79, 72);
            this.FileCloseRadioButton.Name = "FileCloseRadioButton";
            this.FileCloseRadioButton.Size = new System.Drawing.Size(116, 28);
            this.FileCloseRadioButton.TabIndex = 5;
            this.FileCloseRadioButton.Text = "Закрыть";
            this.FileCloseRadioButton.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.FileCloseRadioButton.UseVisualStyleBackColor = true;
            // 
            // FileSyncRadioButton
            // 
            this.FileSyncRadioButton.Appearance = System.Windows.Forms.Appearance.Button;
            this.FileSyncRadioButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.FileSyncRadioButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.FileSyncRadioButton.Location = new System.Drawing.Point(408, 12);
            this.FileSyncRadioButton.Name = "FileSyncRadioButton";
            this.FileSyncRadioButton.Size = new System.Drawing.Size(191, 28);
            this.FileSyncRadioButton.TabIndex = 4;
            this.FileSyncRadioButton.Text = "Синхронизировать";
            this.FileSyncRadioButton.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.FileSyncRadioButton.UseVisualStyleBackColor = true;
            // 
            // FileSaveRadioButton
            // 
            this.FileSaveRadioButton.Appearance = System.Windows.Forms.Appearance.Button;
            this.FileSaveRadioButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.FileSaveRadioButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.FileSaveRadioButton.Location = new System.Drawing.Point(79, 42);
            this.FileSaveRadioButton.Name = "FileSaveRadioButton";
            this.FileSaveRadioButton.Size = new System.Drawing.Size(116, 28);
            this.FileSaveRadioButton.TabIndex = 3;
            this.FileSaveRadioButton.Text = "Сохранить";
            this.FileSaveRadioButton.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.FileSaveRadioButton.UseVisualStyleBackColor = true;
            // 
            // FileCreateRadioButton
            // 
            this.FileCreateRadioButton.Appearance = System.Windows.Forms.Appearance.Button;
            this.FileCreateRadioButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.FileCreateRadioButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.FileCreateRadioButton.Location = new System.Drawing.Point(211, 12);
            this.FileCreateRadioButton.Name = "FileCreateRadioButton";
            this.FileCreateRadioButton.Size = new System.Drawing.Size(191, 28);
            this.FileCreateRadioButton.TabIndex = 2;
            this.FileCreateRadioButton.Text = "Создать";
            this.FileCreateRadioButton.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.FileCreateRadioButton.UseVisualStyleBackColor = true;
            // 
            // FileCreateFromRadioButton
            // 
            this.FileCreateFromRadioButton.Appearance = System.Windows.Forms.Appearance.Button;
            this.FileCreateFromRadioButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.FileCreateFromRadioButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.FileCreateFromRadioButton.Location = new System.Drawing.Point(211, 42);
            this.FileCreateFromRadioButton.Name = "FileCreateFromRadioButton";
            this.FileCreateFromRadioButton.Size = new System.Drawing.Size(388, 28);
            this.FileCreateFromRadioButton.TabIndex = 1;
            this.FileCreateFromRadioButton.Text = "Создать на  основании версии";
            this.FileCreateFromRadioButton.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.FileCreateFromRadioButton.UseVisualStyleBackColor = true;
            // 
            // FileOpenRadioButton
            // 
            this.FileOpenRadioButton.Appearance = System.Windows.Forms.Appearance.Button;
            this.FileOpenRadioButton.Checked = true;
            this.FileOpenRadioButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.FileOpenRadioButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.FileOpenRadioButton.Location = new System.Drawing.Point(79, 12);
            this.FileOpenRadioButton.Name = "FileOpenRadioButton";
            this.FileOpenRadioButton.Size = new System.Drawing.Size(116, 28);
            this.FileOpenRadioButton.TabIndex = 0;
            this.FileOpenRadioButton.TabStop = true;
            this.FileOpenRadioButton.Text = "Открыть";
            this.FileOpenRadioButton.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.FileOpenRadioButton.UseVisualStyleBackColor = true;
            this.FileOpenRadioButton.CheckedChanged += new System.EventHandler(this.FileOpenRadioButton_CheckedChanged);
            // 
            // TaskGroupBox
            // 
            this.TaskGroupBox.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.TaskGroupBox.Location = new System.Drawing.Point(0, 296);
            this.TaskGroupBox.Name = "TaskGroupBox";
            this.TaskGroupBox.Size = new System.Drawing.Size(688, 100);
            this.TaskGroupBox.TabIndex = 2;
            this.TaskGroupBox.TabStop = false;
            this.TaskGroupBox.Text = "Загрузки, расчеты и другие задания";
            // 
            // TDataDictinarySplitContainer
            // 
            this.TDataDictinarySplitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.TDataDictinarySplitContainer.Location = new System.Drawing.Point(0, 0);
            this.TDataDictinarySplitContainer.Name = "TDataDictinarySplitContainer";
            // 
            // TDataDictinarySplitContainer.Panel1
            // 
            this.TDataDictinarySplitContainer.Panel1.Controls.Add(this.TDataGroupBox);
            // 
            // TDataDictinarySplitContainer.Panel2
            // 
            this.TDataDictinarySplitContainer.Panel2.Controls.Add(this.DictionaryGroupBox);
            this.TDataDictinarySplitContainer.Size = new System.Drawing.Size(688, 201);
            this.TDataDictinarySplitContainer.SplitterDistance = 243;
            this.TDataDictinarySplitContainer.TabIndex = 0;
            // 
            // TDataGroupBox
            // 
            this.TDataGroupBox.Controls.Add(this.TDataListBox);
            this.TDataGroupBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.TDataGroupBox.Location = new System.Drawing.Point(0, 0);
            this.TDataGroupBox.Name = "TDataGroupBox";
            this.TDataGroupBox.Size = new System.Drawing.Size(243, 201);
            this.TDataGroupBox.TabIndex = 0;
            this.TDataGroupBox.TabStop = false;
            this.TDataGroupBox.Text = "Табличные данные";
            // 
            // TDataListBox
            // 
            this.TDataListBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.TDataListBox.FormattingEnabled = true;
            this.TDataListBox.ItemHeight = 18;
            this.TDataListBox.Location = new System.Drawing.Point(3, 20);
            this.TDataListBox.Name = "TDataListBox";
            this.TDataListBox.Size = new System.Drawing.Size(237, 178);
            this.TDataListBox.TabIndex = 0;
            // 
            // DictionaryGroupBox
            // 
            this.DictionaryGroupBox.Controls.Add(this.DictionaryListBox);
            this.DictionaryGroupBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.DictionaryGroupBox.Location = new System.Drawing.Point(0, 0);
            this.DictionaryGroupBox.Name = "DictionaryGroupBox";
            this.DictionaryGroupBox.Size = new System.Drawing.Size(441, 201);
            this.DictionaryGroupBox.TabIndex = 0;
            this.DictionaryGroupBox.TabStop = false;
            this.DictionaryGroupBox.Text = "Справочники";
            // 
            // DictionaryListBox
            // 
            this.DictionaryListBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.DictionaryListBox.FormattingEnabled = true;
            this.DictionaryListBox.ItemHeight = 18;
            this.DictionaryListBox.Location = new System.Drawing.Point(3, 20);
            this.DictionaryListBox.Name = "DictionaryListBox";
            this.DictionaryListBox.Size = new System.Drawing.Size(435, 178);
            this.DictionaryListBox.TabIndex = 1;
            // 
            // ManagmenToolStrip
            // 
            this.ManagmenToolStrip.ImageScalingSize = new System.Drawing.Size(32, 32);
            this.ManagmenToolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.VersionToolStripLabel,
            this.VersionStripComboBox,
            this.toolStripSeparator3,
            this.NewVersionToolStripButton,
            this.ParameterEditorToolStripButton,
            this.VersionCancelToolStripButton,
            this.VersionEditorToolStripButton,
            this.toolStripSeparator4,
            this.RefreshModelToolStripButton,
            this.SaveDictionariesToStorageToolStripButton});
            this.ManagmenToolStrip.Location = new System.Drawing.Point(3, 3);
            this.ManagmenToolStrip.Name = "ManagmenToolStrip";
            this.ManagmenToolStrip.Size = new System.Drawing.Size(688, 39);
            this.ManagmenToolStrip.TabIndex = 0;
            this.ManagmenToolStrip.Text = "toolStrip1";
            // 
            // VersionToolStripLabel
            // 
            this.VersionToolStripLabel.Name = "VersionToolStripLabel";
            this.VersionToolStripLabel.Size = new System.Drawing.Size(59, 36);
            this.VersionToolStripLabel.Text = "Версия";
            // 
            // VersionStripComboBox
            // 
            this.VersionStripComboBox.Name = "VersionStripComboBox";
            this.VersionStripComboBox.Size = new System.Drawing.Size(121, 39);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(6, 39);
            // 
            // NewVersionToolStripButton
            // 
            this.NewVersionToolStripButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.NewVersionToolStripButton.Image = global::ElveBex.Properties.Resources.NewVersion;
            this.NewVersionToolStripButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.NewVersionToolStripButton.Name = "NewVersionToolStripButton";
            this.NewVersionToolStripButton.Size = new System.Drawing.Size(36, 36);
            this.NewVersionToolStripButton.Text = "Новая версия";
            this.NewVersionToolStripButton.ToolTipText = "Новая версия";
            // 
            // ParameterEditorToolStripButton
            // 
            this.ParameterEditorToolStripButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.ParameterEditorToolStripButton.Image = global::ElveBex.Properties.Resources.dev_edit;
            this.ParameterEditorToolStripButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.ParameterEditorToolStripButton.Name = "ParameterEditorToolStripButton";
            this.ParameterEditorToolStripButton.Size = new System.Drawing.Size(36, 36);
            this.ParameterEditorToolStripButton.Text = "Изменение параметров";
            this.ParameterEditorToolStripButton.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
            this.ParameterEditorToolStripButton.ToolTipText = "Изменение параметров";
            // 
            // VersionCancelToolStripButton
            // 
            this.VersionCancelToolStripButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.VersionCancelToolStripButton.Enabled = false;
            this.VersionCancelToolStripButton.Image = global::ElveBex.Properties.Resources.VersionCancel;
            this.VersionCancelToolStripButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.VersionCancelToolStripButton.Name = "VersionCancelToolStripButton";
            this.VersionCancelToolStripButton.Size = new System.Drawing.Size(36, 36);
            this.VersionCancelToolStripButton.Text = "Отменить редактирование";
            this.VersionCancelToolStripButton.ToolTipText = "Отменить редактирование";
            // 
            // VersionEditorToolStripButton
            // 
            this.VersionEditorToolStripButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.VersionEditorToolStripButton.Image = global::ElveBex.Properties.Resources.VersionsEditor;
            this.VersionEditorToolStripButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.VersionEditorToolStripButton.Name = "VersionEditorToolStripButton";
            this.VersionEditorToolStripButton.Size = new System.Drawing.Size(36, 36);
            this.VersionEditorToolStripButton.Text = "Редактор версий";
            this.VersionEditorToolStripButton.ToolTipText = "Редактор версий";
            // 
            // toolStripSeparator4
            // 
            this.toolStripSeparator4.Name = "toolStripSeparator4";
            this.toolStripSeparator4.Size = new System.Drawing.Size(6, 39);
            // 
            // RefreshModelToolStripButton
            // 
            this.RefreshModelToolStripButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.RefreshModelToolStripButton.Image = global::ElveBex.Properties.Resources.CopyToVersion;
            this.RefreshModelToolStripButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.RefreshModelToolStripButton.Name = "RefreshModelToolStripButton";
            this.RefreshModelToolStripButton.Size = new System.Drawing.Size(36, 36);
            this.RefreshModelToolStripButton.Text = "Обновление модели версии";
            this.RefreshModelToolStripButton.ToolTipText = "Обновление модели версии";
            // 
            // SaveDictionariesToStorageToolStripButton
            // 
            this.SaveDictionariesToStorageToolStripButton.Enabled = false;
            this.SaveDictionariesToStorageToolStripButton.Image = global::ElveBex.Properties.Resources.dictionary_storage;
            this.SaveDictionariesToStorageToolStripButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.SaveDictionariesToStorageToolStripButton.Name = "SaveDictionariesToStorageToolStripButton";
            this.SaveDictionariesToStorageToolStripButton.Overflow = System.Windows.Forms.ToolStripItemOverflow.Never;
            this.SaveDictionariesToStorageToolStripButton.Size = new System.Drawing.Size(36, 36);
            this.SaveDictionariesToStorageToolStripButton.ToolTipText = "Записать элементы справочников выбранной версии в хранилище";
            // 
            // ModelPanel2
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.ModelPanelTabControl);
            this.Name = "ModelPanel2";
            this.Size = new System.Drawing.Size(702, 749);
            this.ModelPanelTabControl.ResumeLayout(false);
            this.DevelopmentTabPage.ResumeLayout(false);
            this.DevelopmentSplitContainer.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.DevelopmentSplitContainer)).EndInit();
            this.DevelopmentSplitContainer.ResumeLayout(false);
            this.DevGeneralObjectsSplitContainer.Panel1.ResumeLayout(false);
            this.DevGeneralObjectsSplitContainer.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.DevGeneralObjectsSplitContainer)).EndInit();
            this.DevGeneralObjectsSplitContainer.ResumeLayout(false);
            this.DevGeneralObjectsGroupBox.ResumeLayout(false);
            this.VersionParametersAndOperationsSplitContainer.Panel1.ResumeLayout(false);
            this.VersionParametersAndOperationsSplitContainer.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.VersionParametersAndOperationsSplitContainer)).EndInit();
            this.VersionParametersAndOperationsSplitContainer.ResumeLayout(false);
            this.DevGnObjectsOperationsHistGroupBox.ResumeLayout(false);
            this.DevelopmentToolStrip.ResumeLayout(false);
            this.DevelopmentToolStrip.PerformLayout();
            this.ManagmentTabPage.ResumeLayout(false);
            this.ManagmentTabPage.PerformLayout();
            this.ManagSplitContainer.Panel1.ResumeLayout(false);
            this.ManagSplitContainer.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.ManagSplitContainer)).EndInit();
            this.ManagSplitContainer.ResumeLayout(false);
            this.VersFilesSplitContainer.Panel1.ResumeLayout(false);
            this.VersFilesSplitContainer.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.VersFilesSplitContainer)).EndInit();
            this.VersFilesSplitContainer.ResumeLayout(false);
            this.VersParametersGroupBox.ResumeLayout(false);
            this.versParameterTopPanel.ResumeLayout(false);
            this.versParameterTopPanel.PerformLayout();
            this.FilesGroupBox.ResumeLayout(false);
            this.FilesSelectionPanel.ResumeLayout(false);
            this.FilesTopPanel.ResumeLayout(false);
            this.TDataDictinarySplitContainer.Panel1.ResumeLayout(false);
            this.TDataDictinarySplitContainer.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.TDataDictinarySplitContainer)).EndInit();
            this.TDataDictinarySplitContainer.ResumeLayout(false);
            this.TDataGroupBox.ResumeLayout(false);
            this.DictionaryGroupBox.ResumeLayout(false);
            this.ManagmenToolStrip.ResumeLayout(false);
            this.ManagmenToolStrip.PerformLayout();
            this.ResumeLayout(false);

        }
        

        #endregion
        
    }
}
