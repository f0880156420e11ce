using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;
using ElveBex.ZENVIVONavigator.GnDescription;

namespace ElveBex.ZENVIVONavigator.GnArea
{
    partial class AreaTabControl
    {
        private void InitializeComponent()
        {
            DataGridViewCellStyle dataGridViewCellStyle1 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle2 = new DataGridViewCellStyle();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(AreaTabControl));
            this.TopTableLayoutPanel = new TableLayoutPanel();
            this.FormulaRadioButton = new RadioButton();
            this.FormatRadioButton = new RadioButton();
            this.StructureRadioButton = new RadioButton();
            this.TabControl = new HiddenTabsTabControl();
            this.StructureTabPage = new TabPage();
            this.StructureSplitContainer = new SplitContainer();
            this.MeasuresOperationsSplitContainer = new SplitContainer();
            this.MeasuresGroupBox = new GroupBox();
            this.MeasuresStrListView = new ListView();
            this.MeasureNameColumnHeader = ((ColumnHeader)(new ColumnHeader()));
            this.MeasureIdntColumnHeader = ((ColumnHeader)(new ColumnHeader()));
            this.MeasureTypeColumnHeader = ((ColumnHeader)(new ColumnHeader()));
            this.AreaAvailableOperations = new GnDescription.AvailableOperations();
            this.DictionariesGroupBox = new GroupBox();
            this.DicXYSplitContainer = new SplitContainer();
            this.AxisXareaDictionariesControl = new AreaDictionariesControl();
            this.DicXLabel = new Label();
            this.DicXRightPanel = new Panel();
            this.DicXFilterButton = new Button();
            this.AxisYareaDictionariesControl = new AreaDictionariesControl();
            this.DicsYLabel = new Label();
            this.DicYRightPanel = new Panel();
            this.DicYFilterButton = new Button();
            this.StructureBottomPanel = new Panel();
            this.DicFieldsGroupBox = new GroupBox();
            this.DimFieldsDataGridView = new DataGridView();
            this.FieldTypeColumn = new DataGridViewComboBoxColumn();
            this.AttribyteColumn = new DataGridViewComboBoxColumn();
            this.FixValsColumn = new DataGridViewTextBoxColumn();
            this.FixNameHdFields = new DataGridViewTextBoxColumn();
            this.AreaGnDescriptionControl = new GnDescriptionControl();
            this.FormatTabPage = new TabPage();
            this.FormatSplitContainer = new SplitContainer();
            this.DictionaryRulesSplitContainer = new SplitContainer();
            this.AreaDicPropertiresGroupBox = new GroupBox();
            this.ArDicPropertyGrid = new PropertyGrid();
            this.AreaDicListBox = new ListBox();
            this.AxisFormatRulesGroupBox = new GroupBox();
            this.AxisFormatRulesListView = new ListView();
            this.AxisXY = ((ColumnHeader)(new ColumnHeader()));
            this.FormatRuleName = ((ColumnHeader)(new ColumnHeader()));
            this.AreaPropertyGrid = new PropertyGrid();
            this.FormulaTabPage = new TabPage();
            this.FormulaSplitContainer = new SplitContainer();
            this.FormulaMeasuresS1plitContainer2 = new SplitContainer();
            this.FormMeasuresListView = new ListView();
            this.MeasureDataFormat = new DataFormat();
            this.LevelPanel = new Panel();
            this.LevelTextBox = new TextBox();
            this.LevelLabel = new Label();
            this.FormulasGroupBox = new GroupBox();
            this.FormulasButtomSlitContainer = new SplitContainer();
            this.FormulasDataGridView = new DataGridView();
            this.FormulaEditorButtonColumn = new DataGridViewButtonColumn();
            this.Formula = new DataGridViewTextBoxColumn();
            this.iExtHeader = new DataGridViewTextBoxColumn();
            this.FormulasButtomPanel = new Panel();
            this.FormulaDiscriptionTextBox = new TextBox();
            this.FormulaDiscriptionLabel = new Label();
            this.FormulaSelectionsGroupBox = new GroupBox();
            this.FormulaSelectionsListView = new ListView();
            this.DictionaryCode = ((ColumnHeader)(new ColumnHeader()));
            this.DictionaryIdentificator = ((ColumnHeader)(new ColumnHeader()));
            this.DictionaryName = ((ColumnHeader)(new ColumnHeader()));
            this.QuantityArea = ((ColumnHeader)(new ColumnHeader()));
            this.QuantitySet = ((ColumnHeader)(new ColumnHeader()));
            this.HierarchyName = ((ColumnHeader)(new ColumnHeader()));
            this.Aggregate = ((ColumnHeader)(new ColumnHeader()));
            this.First3Values = ((ColumnHeader)(new ColumnHeader()));
            this.MeasFormulaTopPanel = new Panel();
            this.FiltrDicValComboBox = new ComboBox();
            this.FiltrDicComboBox = new ComboBox();
            this.FormulaFilterCheckBox = new CheckBox();
            this.FormulaTopPanel = new Panel();
            this.CellFillOn = new CheckBox();
            this.SearchButton = new Button();
            this.MeasuresLabel = new Label();
            this.AreaPropertiesGroupBox = new GroupBox();
            this.DimAxisSplitContainer = new SplitContainer();
            this.DictionaryPropertiesGroupBox = new GroupBox();
            this.DictionariesPropertyGrid = new PropertyGrid();
            this.DictionariesListBox = new ListBox();
            this.splitter1 = new Splitter();
            this.splitContainer1 = new SplitContainer();
            this.TopTableLayoutPanel.SuspendLayout();
            this.TabControl.SuspendLayout();
            this.StructureTabPage.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.StructureSplitContainer)).BeginInit();
            this.StructureSplitContainer.Panel1.SuspendLayout();
            this.StructureSplitContainer.Panel2.SuspendLayout();
            this.StructureSplitContainer.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.MeasuresOperationsSplitContainer)).BeginInit();
            this.MeasuresOperationsSplitContainer.Panel1.SuspendLayout();
            this.MeasuresOperationsSplitContainer.Panel2.SuspendLayout();
            this.MeasuresOperationsSplitContainer.SuspendLayout();
            this.MeasuresGroupBox.SuspendLayout();
            this.DictionariesGroupBox.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.DicXYSplitContainer)).BeginInit();
            this.DicXYSplitContainer.Panel1.SuspendLayout();
            this.DicXYSplitContainer.Panel2.SuspendLayout();
            this.DicXYSplitContainer.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.AxisXareaDictionariesControl)).BeginInit();
            this.DicXRightPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.AxisYareaDictionariesControl)).BeginInit();
            this.DicYRightPanel.SuspendLayout();
            this.StructureBottomPanel.SuspendLayout();
            this.DicFieldsGroupBox.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.DimFieldsDataGridView)).BeginInit();
            this.FormatTabPage.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.FormatSplitContainer)).BeginInit();
            this.FormatSplitContainer.Panel1.SuspendLayout();
            this.FormatSplitContainer.Panel2.SuspendLayout();
            this.FormatSplitContainer.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.DictionaryRulesSplitContainer)).BeginInit();
            this.DictionaryRulesSplitContainer.Panel1.SuspendLayout();
            this.DictionaryRulesSplitContainer.Panel2.SuspendLayout();
            this.DictionaryRulesSplitContainer.SuspendLayout();
            this.AreaDicPropertiresGroupBox.SuspendLayout();
            this.AxisFormatRulesGroupBox.SuspendLayout();
            this.FormulaTabPage.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.FormulaSplitContainer)).BeginInit();
            this.FormulaSplitContainer.Panel1.SuspendLayout();
            this.FormulaSplitContainer.Panel2.SuspendLayout();
            this.FormulaSplitContainer.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.FormulaMeasuresS1plitContainer2)).BeginInit();
            this.FormulaMeasuresS1plitContainer2.Panel1.SuspendLayout();
            this.FormulaMeasuresS1plitContainer2.Panel2.SuspendLayout();
            this.FormulaMeasuresS1plitContainer2.SuspendLayout();
            this.LevelPanel.SuspendLayout();
            this.FormulasGroupBox.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.FormulasButtomSlitContainer)).BeginInit();
            this.FormulasButtomSlitContainer.Panel1.SuspendLayout();
            this.FormulasButtomSlitContainer.Panel2.SuspendLayout();
            this.FormulasButtomSlitContainer.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.FormulasDataGridView)).BeginInit();
            this.FormulasButtomPanel.SuspendLayout();
            this.FormulaSelectionsGroupBox.SuspendLayout();
            this.MeasFormulaTopPanel.SuspendLayout();
            this.FormulaTopPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.DimAxisSplitContainer)).BeginInit();
            this.DimAxisSplitContainer.SuspendLayout();
            this.DictionaryPropertiesGroupBox.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.SuspendLayout();
            // 
            // TopTableLayoutPanel
            // 
            this.TopTableLayoutPanel.AutoSize = true;
            this.TopTableLayoutPanel.ColumnCount = 3;
            this.TopTableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33333F));
            this.TopTableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33333F));
            this.TopTableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33334F));
            this.TopTableLayoutPanel.Controls.Add(this.FormulaRadioButton, 2, 0);
            this.TopTableLayoutPanel.Controls.Add(this.FormatRadioButton, 1, 0);
            this.TopTableLayoutPanel.Controls.Add(this.StructureRadioButton, 0, 0);
            this.TopTableLayoutPanel.Dock = DockStyle.Top;
            this.TopTableLayoutPanel.Location = new System.Drawing.Point(0, 0);
            this.TopTableLayoutPanel.Name = "TopTableLayoutPanel";
            this.TopTableLayoutPanel.RowCount = 1;
            this.TopTableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.TopTableLayoutPanel.Size = new System.Drawing.Size(739, 34);
            this.TopTableLayoutPanel.TabIndex = 3;
            // 
            // FormulaRadioButton
            // 
            this.FormulaRadioButton.Appearance = Appearance.Button;
            this.FormulaRadioButton.AutoSize = true;
            this.FormulaRadioButton.Dock = DockStyle.Fill;
            this.FormulaRadioButton.FlatStyle = FlatStyle.Popup;
            this.FormulaRadioButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.FormulaRadioButton.Location = new System.Drawing.Point(495, 3);
            this.FormulaRadioButton.Name = "FormulaRadioButton";
            this.FormulaRadioButton.Size = new System.Drawing.Size(241, 28);
            this.FormulaRadioButton.TabIndex = 2;
            this.FormulaRadioButton.TabStop = true;
            this.FormulaRadioButton.Text = "Формулы";
            this.FormulaRadioButton.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.FormulaRadioButton.UseVisualStyleBackColor = true;
            // 
            // FormatRadioButton
            // 
            this.FormatRadioButton.Appearance = Appearance.Button;
            this.FormatRadioButton.AutoSize = true;
            this.FormatRadioButton.Dock = DockStyle.Fill;
            this.FormatRadioButton.FlatStyle = FlatStyle.Popup;
            this.FormatRadioButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.FormatRadioButton.Location = new System.Drawing.Point(249, 3);
            this.FormatRadioButton.Name = "FormatRadioButton";
            this.FormatRadioButton.Size = new System.Drawing.Size(240, 28);
            this.FormatRadioButton.TabIndex = 1;
            this.FormatRadioButton.TabStop = true;
            this.FormatRadioButton.Text = "Форматирование";
            this.FormatRadioButton.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.FormatRadioButton.UseVisualStyleBackColor = true;
            // 
            // StructureRadioButton
            // 
            this.StructureRadioButton.Appearance = Appearance.Button;
            this.StructureRadioButton.AutoSize = true;
            this.StructureRadioButton.Checked = true;
            this.StructureRadioButton.Dock = DockStyle.Fill;
            this.StructureRadioButton.FlatStyle = FlatStyle.Popup;
            this.StructureRadioButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.StructureRadioButton.Location = new System.Drawing.Point(3, 3);
            this.StructureRadioButton.Name = "StructureRadioButton";
            this.StructureRadioButton.Size = new System.Drawing.Size(240, 28);
            this.StructureRadioButton.TabIndex = 0;
            this.StructureRadioButton.TabStop = true;
            this.StructureRadioButton.Text = "Структура";
            this.StructureRadioButton.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.StructureRadioButton.UseVisualStyleBackColor = true;
            // 
            // TabControl
            // 
            this.TabControl.Controls.Add(this.StructureTabPage);
            this.TabControl.Controls.Add(this.FormatTabPage);
            this.TabControl.Controls.Add(this.FormulaTabPage);
            this.TabControl.Dock = DockStyle.Fill;
            this.TabControl.Location = new System.Drawing.Point(0, 34);
            this.TabControl.Name = "TabControl";
            this.TabControl.SelectedIndex = 0;
            this.TabControl.Size = new System.Drawing.Size(739, 914);
            this.TabControl.TabIndex = 4;
            // 
            // StructureTabPage
            // 
            this.StructureTabPage.Controls.Add(this.StructureSplitContainer);
            this.StructureTabPage.Controls.Add(this.AreaGnDescriptionControl);
            this.StructureTabPage.Location = new System.Drawing.Point(4, 27);
            this.StructureTabPage.Name = "StructureTabPage";
            this.StructureTabPage.Padding = new Padding(3);
            this.StructureTabPage.Size = new System.Drawing.Size(731, 883);
            this.StructureTabPage.TabIndex = 0;
            this.StructureTabPage.Text = "Структура";
            this.StructureTabPage.UseVisualStyleBackColor = true;
            // 
            // StructureSplitContainer
            // 
            this.StructureSplitContainer.Dock = DockStyle.Fill;
            this.StructureSplitContainer.Location = new System.Drawing.Point(3, 210);
            this.StructureSplitContainer.Name = "StructureSplitContainer";
            this.StructureSplitContainer.Orientation = Orientation.Horizontal;
            // 
            // StructureSplitContainer.Panel1
            // 
            this.StructureSplitContainer.Panel1.Controls.Add(this.MeasuresOperationsSplitContainer);
            // 
            // StructureSplitContainer.Panel2
            // 
            this.StructureSplitContainer.Panel2.Controls.Add(this.DictionariesGroupBox);
            this.StructureSplitContainer.Size = new System.Drawing.Size(725, 670);
            this.StructureSplitContainer.SplitterDistance = 221;
            this.StructureSplitContainer.TabIndex = 3;
            // 
            // MeasuresOperationsSplitContainer
            // 
            this.MeasuresOperationsSplitContainer.Dock = DockStyle.Fill;
            this.MeasuresOperationsSplitContainer.Location = new System.Drawing.Point(0, 0);
            this.MeasuresOperationsSplitContainer.Name = "MeasuresOperationsSplitContainer";
            // 
            // MeasuresOperationsSplitContainer.Panel1
            // 
            this.MeasuresOperationsSplitContainer.Panel1.Controls.Add(this.MeasuresGroupBox);
            // 
            // MeasuresOperationsSplitContainer.Panel2
            // 
            this.MeasuresOperationsSplitContainer.Panel2.Controls.Add(this.AreaAvailableOperations);
            this.MeasuresOperationsSplitContainer.Size = new System.Drawing.Size(725, 221);
            this.MeasuresOperationsSplitContainer.SplitterDistance = 356;
            this.MeasuresOperationsSplitContainer.TabIndex = 0;
            // 
            // MeasuresGroupBox
            // 
            this.MeasuresGroupBox.Controls.Add(this.MeasuresStrListView);
            this.MeasuresGroupBox.Dock = DockStyle.Fill;
            this.MeasuresGroupBox.Location = new System.Drawing.Point(0, 0);
            this.MeasuresGroupBox.Name = "MeasuresGroupBox";
            this.MeasuresGroupBox.Size = new System.Drawing.Size(356, 221);
            this.MeasuresGroupBox.TabIndex = 1;
            this.MeasuresGroupBox.TabStop = false;
            this.MeasuresGroupBox.Text = "Показатели (переменные)";
            // 
            // MeasuresStrListView
            // 
            this.MeasuresStrListView.Columns.AddRange(new ColumnHeader[] {
            this.MeasureNameColumnHeader,
            this.MeasureIdntColumnHeader,
            this.MeasureTypeColumnHeader});
            this.MeasuresStrListView.Dock = DockStyle.Fill;
            this.MeasuresStrListView.HideSelection = false;
            this.MeasuresStrListView.Location = new System.Drawing.Point(3, 20);
            this.MeasuresStrListView.Name = "MeasuresStrListView";
            this.MeasuresStrListView.Size = new System.Drawing.Size(350, 198);
            this.MeasuresStrListView.TabIndex = 1;
            this.MeasuresStrListView.UseCompatibleStateImageBehavior = false;
            // 
            // MeasureNameColumnHeader
            // 
            this.MeasureNameColumnHeader.Text = "Наименование";
            this.MeasureNameColumnHeader.Width = 200;
            // 
            // MeasureIdntColumnHeader
            // 
            this.MeasureIdntColumnHeader.Text = "Идентификатор";
            // 
            // MeasureTypeColumnHeader
            // 
            this.MeasureTypeColumnHeader.Text = "Тип";
            // 
            // AreaAvailableOperations
            // 
            this.AreaAvailableOperations.Dock = DockStyle.Fill;
            this.AreaAvailableOperations.Location = new System.Drawing.Point(0, 0);
            this.AreaAvailableOperations.Name = "AreaAvailableOperations";
            this.AreaAvailableOperations.Size = new System.Drawing.Size(365, 221);
            this.AreaAvailableOperations.TabIndex = 2;
            // 
            // DictionariesGroupBox
            // 
            this.DictionariesGroupBox.Controls.Add(this.DicXYSplitContainer);
            this.DictionariesGroupBox.Controls.Add(this.StructureBottomPanel);
            this.DictionariesGroupBox.Dock = DockStyle.Fill;
            this.DictionariesGroupBox.Location = new System.Drawing.Point(0, 0);
            this.DictionariesGroupBox.Name = "DictionariesGroupBox";
            this.DictionariesGroupBox.Size = new System.Drawing.Size(725, 445);
            this.DictionariesGroupBox.TabIndex = 0;
            this.DictionariesGroupBox.TabStop = false;
            this.DictionariesGroupBox.Text = "Справочники (измерения)";
            // 
            // DicXYSplitContainer
            // 
            this.DicXYSplitContainer.Dock = DockStyle.Fill;
            this.DicXYSplitContainer.Location = new System.Drawing.Point(3, 20);
            this.DicXYSplitContainer.Name = "DicXYSplitContainer";
            this.DicXYSplitContainer.Orientation = Orientation.Horizontal;
            // 
            // DicXYSplitContainer.Panel1
            // 
            this.DicXYSplitContainer.Panel1.Controls.Add(this.AxisXareaDictionariesControl);
            this.DicXYSplitContainer.Panel1.Controls.Add(this.DicXLabel);
            this.DicXYSplitContainer.Panel1.Controls.Add(this.DicXRightPanel);
            // 
            // DicXYSplitContainer.Panel2
            // 
            this.DicXYSplitContainer.Panel2.Controls.Add(this.AxisYareaDictionariesControl);
            this.DicXYSplitContainer.Panel2.Controls.Add(this.DicsYLabel);
            this.DicXYSplitContainer.Panel2.Controls.Add(this.DicYRightPanel);
            this.DicXYSplitContainer.Size = new System.Drawing.Size(719, 297);
            this.DicXYSplitContainer.SplitterDistance = 134;
            this.DicXYSplitContainer.TabIndex = 1;
            // 
            // AxisXareaDictionariesControl
            // 
            this.AxisXareaDictionariesControl.AreaGnCode = null;
            this.AxisXareaDictionariesControl.AreaLikeGnType = ZENVIVOGnTypes.Area;
            this.AxisXareaDictionariesControl.AxisKey = null;
            this.AxisXareaDictionariesControl.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.AxisXareaDictionariesControl.ColumnHeadersVisible = false;
            this.AxisXareaDictionariesControl.Dock = DockStyle.Fill;
            this.AxisXareaDictionariesControl.EditMode = DataGridViewEditMode.EditProgrammatically;
            this.AxisXareaDictionariesControl.GnEditMode = false;
            this.AxisXareaDictionariesControl.Location = new System.Drawing.Point(0, 17);
            this.AxisXareaDictionariesControl.MultiSelect = false;
            this.AxisXareaDictionariesControl.Name = "AxisXareaDictionariesControl";
            this.AxisXareaDictionariesControl.ReadOnly = true;
            dataGridViewCellStyle1.Alignment = DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle1.BackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            dataGridViewCellStyle1.ForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle1.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle1.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle1.WrapMode = DataGridViewTriState.False;
            this.AxisXareaDictionariesControl.RowHeadersDefaultCellStyle = dataGridViewCellStyle1;
            this.AxisXareaDictionariesControl.RowHeadersWidth = 51;
            this.AxisXareaDictionariesControl.RowTemplate.Height = 24;
            this.AxisXareaDictionariesControl.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.AxisXareaDictionariesControl.Size = new System.Drawing.Size(641, 117);
            this.AxisXareaDictionariesControl.TabIndex = 4;
            // 
            // DicXLabel
            // 
            this.DicXLabel.AutoSize = true;
            this.DicXLabel.Dock = DockStyle.Top;
            this.DicXLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.DicXLabel.Location = new System.Drawing.Point(0, 0);
            this.DicXLabel.Name = "DicXLabel";
            this.DicXLabel.Size = new System.Drawing.Size(113, 17);
            this.DicXLabel.TabIndex = 1;
            this.DicXLabel.Text = "По горизонтали";
            // 
            // DicXRightPanel
            // 
            this.DicXRightPanel.Controls.Add(this.DicXFilterButton);
            this.DicXRightPanel.Dock = DockStyle.Right;
            this.DicXRightPanel.Location = new System.Drawing.Point(641, 0);
            this.DicXRightPanel.Name = "DicXRightPanel";
            this.DicXRightPanel.Size = new System.Drawing.Size(78, 134);
            this.DicXRightPanel.TabIndex = 0;
            // 
            // DicXFilterButton
            // 
            this.DicXFilterButton.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) 
            | AnchorStyles.Left) 
            | AnchorStyles.Right)));
            this.DicXFilterButton.FlatAppearance.BorderColor = System.Drawing.SystemColors.ControlDark;
            this.DicXFilterButton.FlatAppearance.MouseDownBackColor = System.Drawing.SystemColors.ControlDark;
            this.DicXFilterButton.FlatAppearance.MouseOverBackColor = System.Drawing.SystemColors.ControlLight;
            this.DicXFilterButton.FlatStyle = FlatStyle.Flat;
            this.DicXFilterButton.Image = global::ElveBex.Properties.Resources.Filter2;
            this.DicXFilterButton.Location = new System.Drawing.Point(10, 10);
            this.DicXFilterButton.Name = "DicXFilterButton";
            this.DicXFilterButton.Size = new System.Drawing.Size(55, 111);
            this.DicXFilterButton.TabIndex = 0;
            this.DicXFilterButton.UseVisualStyleBackColor = true;
            // 
            // AxisYareaDictionariesControl
            // 
            this.AxisYareaDictionariesControl.AreaGnCode = null;
            this.AxisYareaDictionariesControl.AreaLikeGnType = ZENVIVOGnTypes.Area;
            this.AxisYareaDictionariesControl.AxisKey = null;
            this.AxisYareaDictionariesControl.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.AxisYareaDictionariesControl.ColumnHeadersVisible = false;
            this.AxisYareaDictionariesControl.Dock = DockStyle.Fill;
            this.AxisYareaDictionariesControl.EditMode = DataGridViewEditMode.EditProgrammatically;
            this.AxisYareaDictionariesControl.GnEditMode = false;
            this.AxisYareaDictionariesControl.Location = new System.Drawing.Point(0, 17);
            this.AxisYareaDictionariesControl.MultiSelect = false;
            this.AxisYareaDictionariesControl.Name = "AxisYareaDictionariesControl";
            this.AxisYareaDictionariesControl.ReadOnly = true;
            dataGridViewCellStyle2.Alignment = DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle2.BackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle2.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            dataGridViewCellStyle2.ForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle2.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle2.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle2.WrapMode = DataGridViewTriState.False;
            this.AxisYareaDictionariesControl.RowHeadersDefaultCellStyle = dataGridViewCellStyle2;
            this.AxisYareaDictionariesControl.RowHeadersWidth = 51;
            this.AxisYareaDictionariesControl.RowTemplate.Height = 24;
            this.AxisYareaDictionariesControl.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.AxisYareaDictionariesControl.Size = new System.Drawing.Size(641, 142);
            this.AxisYareaDictionariesControl.TabIndex = 5;
            // 
            // DicsYLabel
            // 
            this.DicsYLabel.AutoSize = true;
            this.DicsYLabel.Dock = DockStyle.Top;
            this.DicsYLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.DicsYLabel.Location = new System.Drawing.Point(0, 0);
            this.DicsYLabel.Name = "DicsYLabel";
            this.DicsYLabel.Size = new System.Drawing.Size(99, 17);
            this.DicsYLabel.TabIndex = 2;
            this.DicsYLabel.Text = "По вертикали";
            // 
            // DicYRightPanel
            // 
            this.DicYRightPanel.Controls.Add(this.DicYFilterButton);
            this.DicYRightPanel.Dock = DockStyle.Right;
            this.DicYRightPanel.Location = new System.Drawing.Point(641, 0);
            this.DicYRightPanel.Name = "DicYRightPanel";
            this.DicYRightPanel.Size = new System.Drawing.Size(78, 159);
            this.DicYRightPanel.TabIndex = 1;
            // 
            // DicYFilterButton
            // 
            this.DicYFilterButton.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) 
            | AnchorStyles.Left) 
            | AnchorStyles.Right)));
            this.DicYFilterButton.FlatAppearance.BorderColor = System.Drawing.SystemColors.ControlDark;
            this.DicYFilterButton.FlatAppearance.MouseDownBackColor = System.Drawing.SystemColors.ControlDark;
            this.DicYFilterButton.FlatAppearance.MouseOverBackColor = System.Drawing.SystemColors.ControlLight;
            this.DicYFilterButton.FlatStyle = FlatStyle.Flat;
            this.DicYFilterButton.Image = global::ElveBex.Properties.Resources.Filter2;
            this.DicYFilterButton.Location = new System.Drawing.Point(11, 24);
            this.DicYFilterButton.Name = "DicYFilterButton";
            this.DicYFilterButton.Size = new System.Drawing.Size(55, 111);
            this.DicYFilterButton.TabIndex = 1;
            this.DicYFilterButton.UseVisualStyleBackColor = true;
            // 
            // StructureBottomPanel
            // 
            this.StructureBottomPanel.Controls.Add(this.DicFieldsGroupBox);
            this.StructureBottomPanel.Dock = DockStyle.Bottom;
            this.StructureBottomPanel.Location = new System.Drawing.Point(3, 317);
            this.StructureBottomPanel.Name = "StructureBottomPanel";
            this.StructureBottomPanel.Size = new System.Drawing.Size(719, 125);
            this.StructureBottomPanel.TabIndex = 0;
            // 
            // DicFieldsGroupBox
            // 
            this.DicFieldsGroupBox.Controls.Add(this.DimFieldsDataGridView);
            this.DicFieldsGroupBox.Dock = DockStyle.Fill;
            this.DicFieldsGroupBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.DicFieldsGroupBox.Location = new System.Drawing.Point(0, 0);
            this.DicFieldsGroupBox.Name = "DicFieldsGroupBox";
            this.DicFieldsGroupBox.Size = new System.Drawing.Size(719, 125);
            this.DicFieldsGroupBox.TabIndex = 0;
            this.DicFieldsGroupBox.TabStop = false;
            this.DicFieldsGroupBox.Text = "Отображаемые поля";
            // 
            // DimFieldsDataGridView
            // 
            this.DimFieldsDataGridView.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.DimFieldsDataGridView.Columns.AddRange(new DataGridViewColumn[] {
            this.FieldTypeColumn,
            this.AttribyteColumn,
            this.FixValsColumn,
            this.FixNameHdFields});
            this.DimFieldsDataGridView.Dock = DockStyle.Fill;
            this.DimFieldsDataGridView.Location = new System.Drawing.Point(3, 19);
            this.DimFieldsDataGridView.Name = "DimFieldsDataGridView";
            this.DimFieldsDataGridView.RowHeadersWidth = 24;
            this.DimFieldsDataGridView.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing;
            this.DimFieldsDataGridView.RowTemplate.Height = 24;
            this.DimFieldsDataGridView.Size = new System.Drawing.Size(891, 129);
            this.DimFieldsDataGridView.TabIndex = 5;
            // 
            // FieldTypeColumn
            // 
            this.FieldTypeColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            this.FieldTypeColumn.HeaderText = "Вид";
            this.FieldTypeColumn.MinimumWidth = 6;
            this.FieldTypeColumn.Name = "FieldTypeColumn";
            // 
            // AttribyteColumn
            // 
            this.AttribyteColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            this.AttribyteColumn.HeaderText = "Атрибут";
            this.AttribyteColumn.MinimumWidth = 6;
            this.AttribyteColumn.Name = "AttribyteColumn";
            // 
            // FixValsColumn
            // 
            this.FixValsColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            this.FixValsColumn.HeaderText = "Фиксированные значения";
            this.FixValsColumn.MinimumWidth = 6;
            this.FixValsColumn.Name = "FixValsColumn";
            // 
            // FixNameHdFields
            // 
            this.FixNameHdFields.HeaderText = "Название поля";
            this.FixNameHdFields.MinimumWidth = 6;
            this.FixNameHdFields.Name = "FixNameHdFields";
            this.FixNameHdFields.Width = 125;
            // 
            // AreaGnDescriptionControl
            // 
            this.AreaGnDescriptionControl.Dock = DockStyle.Top;
            this.AreaGnDescriptionControl.ExistingFormulaIdentifiers = null;
            this.AreaGnDescriptionControl.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.AreaGnDescriptionControl.FormulaIdentMaxLength = 20;
            this.AreaGnDescriptionControl.Location = new System.Drawing.Point(3, 3);
            this.AreaGnDescriptionControl.Margin = new Padding(0);
            this.AreaGnDescriptionControl.MinimumSize = new System.Drawing.Size(405, 207);
            this.AreaGnDescriptionControl.Name = "AreaGnDescriptionControl";
            this.AreaGnDescriptionControl.Padding = new Padding(4);
            this.AreaGnDescriptionControl.Size = new System.Drawing.Size(725, 207);
            this.AreaGnDescriptionControl.TabIndex = 1;
            // 
            // FormatTabPage
            // 
            this.FormatTabPage.Controls.Add(this.FormatSplitContainer);
            this.FormatTabPage.Location = new System.Drawing.Point(4, 27);
            this.FormatTabPage.Name = "FormatTabPage";
            this.FormatTabPage.Padding = new Padding(3);
            this.FormatTabPage.Size = new System.Drawing.Size(731, 883);
            this.FormatTabPage.TabIndex = 1;
            this.FormatTabPage.Text = "Форматирование";
            this.FormatTabPage.UseVisualStyleBackColor = true;
            // 
            // FormatSplitContainer
            // 
            this.FormatSplitContainer.Dock = DockStyle.Fill;
            this.FormatSplitContainer.Location = new System.Drawing.Point(3, 3);
            this.FormatSplitContainer.Name = "FormatSplitContainer";
            this.FormatSplitContainer.Orientation = Orientation.Horizontal;
            // 
            // FormatSplitContainer.Panel1
            // 
            this.FormatSplitContainer.Panel1.Controls.Add(this.DictionaryRulesSplitContainer);
            // 
            // FormatSplitContainer.Panel2
            // 
            this.FormatSplitContainer.Panel2.Controls.Add(this.AreaPropertyGrid);
            this.FormatSplitContainer.Size = new System.Drawing.Size(725, 877);
            this.FormatSplitContainer.SplitterDistance = 391;
            this.FormatSplitContainer.TabIndex = 0;
            // 
            // DictionaryRulesSplitContainer
            // 
            this.DictionaryRulesSplitContainer.Dock = DockStyle.Fill;
            this.DictionaryRulesSplitContainer.Location = new System.Drawing.Point(0, 0);
            this.DictionaryRulesSplitContainer.Name = "DictionaryRulesSplitContainer";
            this.DictionaryRulesSplitContainer.Orientation = Orientation.Horizontal;
            // 
            // DictionaryRulesSplitContainer.Panel1
            // 
            this.DictionaryRulesSplitContainer.Panel1.Controls.Add(this.AreaDicPropertiresGroupBox);
            // 
            // DictionaryRulesSplitContainer.Panel2
            // 
            this.DictionaryRulesSplitContainer.Panel2.Controls.Add(this.AxisFormatRulesGroupBox);
            this.DictionaryRulesSplitContainer.Size = new System.Drawing.Size(725, 391);
            this.DictionaryRulesSplitContainer.SplitterDistance = 242;
            this.DictionaryRulesSplitContainer.TabIndex = 0;
            // 
            // AreaDicPropertiresGroupBox
            // 
            this.AreaDicPropertiresGroupBox.Controls.Add(this.ArDicPropertyGrid);
            this.AreaDicPropertiresGroupBox.Controls.Add(this.AreaDicListBox);
            this.AreaDicPropertiresGroupBox.Dock = DockStyle.Fill;
            this.AreaDicPropertiresGroupBox.Location = new System.Drawing.Point(0, 0);
            this.AreaDicPropertiresGroupBox.Name = "AreaDicPropertiresGroupBox";
            this.AreaDicPropertiresGroupBox.Size = new System.Drawing.Size(725, 242);
            this.AreaDicPropertiresGroupBox.TabIndex = 0;
            this.AreaDicPropertiresGroupBox.TabStop = false;
            this.AreaDicPropertiresGroupBox.Text = "Параметры для заголовков";
            // 
            // ArDicPropertyGrid
            // 
            this.ArDicPropertyGrid.Dock = DockStyle.Fill;
            this.ArDicPropertyGrid.Location = new System.Drawing.Point(180, 20);
            this.ArDicPropertyGrid.Name = "ArDicPropertyGrid";
            this.ArDicPropertyGrid.Size = new System.Drawing.Size(542, 219);
            this.ArDicPropertyGrid.TabIndex = 1;
            // 
            // AreaDicListBox
            // 
            this.AreaDicListBox.Dock = DockStyle.Left;
            this.AreaDicListBox.FormattingEnabled = true;
            this.AreaDicListBox.ItemHeight = 18;
            this.AreaDicListBox.Location = new System.Drawing.Point(3, 20);
            this.AreaDicListBox.Name = "AreaDicListBox";
            this.AreaDicListBox.Size = new System.Drawing.Size(177, 219);
            this.AreaDicListBox.TabIndex = 0;
            // 
            // AxisFormatRulesGroupBox
            // 
            this.AxisFormatRulesGroupBox.Controls.Add(this.AxisFormatRulesListView);
            this.AxisFormatRulesGroupBox.Dock = DockStyle.Fill;
            this.AxisFormatRulesGroupBox.Location = new System.Drawing.Point(0, 0);
            this.AxisFormatRulesGroupBox.Name = "AxisFormatRulesGroupBox";
            this.AxisFormatRulesGroupBox.Size = new System.Drawing.Size(725, 145);
            this.AxisFormatRulesGroupBox.TabIndex = 0;
            this.AxisFormatRulesGroupBox.TabStop = false;
            this.AxisFormatRulesGroupBox.Text = "Правила форматирования по осям";
            // 
            // AxisFormatRulesListView
            // 
            this.AxisFormatRulesListView.Columns.AddRange(new ColumnHeader[] {
            this.AxisXY,
            this.FormatRuleName});
            this.AxisFormatRulesListView.Dock = DockStyle.Fill;
            this.AxisFormatRulesListView.HideSelection = false;
            this.AxisFormatRulesListView.Location = new System.Drawing.Point(3, 20);
            this.AxisFormatRulesListView.Name = "AxisFormatRulesListView";
            this.AxisFormatRulesListView.Size = new System.Drawing.Size(719, 122);
            this.AxisFormatRulesListView.TabIndex = 1;
            this.AxisFormatRulesListView.UseCompatibleStateImageBehavior = false;
            // 
            // AxisXY
            // 
            this.AxisXY.Text = "Применение к оси";
            this.AxisXY.Width = 120;
            // 
            // FormatRuleName
            // 
            this.FormatRuleName.Text = "Наименование";
            this.FormatRuleName.Width = 200;
            // 
            // AreaPropertyGrid
            // 
            this.AreaPropertyGrid.Dock = DockStyle.Fill;
            this.AreaPropertyGrid.Location = new System.Drawing.Point(0, 0);
            this.AreaPropertyGrid.Name = "AreaPropertyGrid";
            this.AreaPropertyGrid.Size = new System.Drawing.Size(725, 482);
            this.AreaPropertyGrid.TabIndex = 0;
            // 
            // FormulaTabPage
            // 
            this.FormulaTabPage.Controls.Add(this.FormulaSplitContainer);
            this.FormulaTabPage.Controls.Add(this.FormulaTopPanel);
            this.FormulaTabPage.Location = new System.Drawing.Point(4, 27);
            this.FormulaTabPage.Name = "FormulaTabPage";
            this.FormulaTabPage.Padding = new Padding(3);
            this.FormulaTabPage.Size = new System.Drawing.Size(731, 883);
            this.FormulaTabPage.TabIndex = 2;
            this.FormulaTabPage.Text = "Формулы";
            this.FormulaTabPage.UseVisualStyleBackColor = true;
            // 
            // FormulaSplitContainer
            // 
            this.FormulaSplitContainer.Dock = DockStyle.Fill;
            this.FormulaSplitContainer.Location = new System.Drawing.Point(3, 37);
            this.FormulaSplitContainer.Name = "FormulaSplitContainer";
            this.FormulaSplitContainer.Orientation = Orientation.Horizontal;
            // 
            // FormulaSplitContainer.Panel1
            // 
            this.FormulaSplitContainer.Panel1.Controls.Add(this.FormulaMeasuresS1plitContainer2);
            // 
            // FormulaSplitContainer.Panel2
            // 
            this.FormulaSplitContainer.Panel2.Controls.Add(this.FormulasGroupBox);
            this.FormulaSplitContainer.Size = new System.Drawing.Size(725, 843);
            this.FormulaSplitContainer.SplitterDistance = 292;
            this.FormulaSplitContainer.TabIndex = 1;
            // 
            // FormulaMeasuresS1plitContainer2
            // 
            this.FormulaMeasuresS1plitContainer2.Dock = DockStyle.Fill;
            this.FormulaMeasuresS1plitContainer2.Enabled = false;
            this.FormulaMeasuresS1plitContainer2.Location = new System.Drawing.Point(0, 0);
            this.FormulaMeasuresS1plitContainer2.Name = "FormulaMeasuresS1plitContainer2";
            // 
            // FormulaMeasuresS1plitContainer2.Panel1
            // 
            this.FormulaMeasuresS1plitContainer2.Panel1.Controls.Add(this.FormMeasuresListView);
            // 
            // FormulaMeasuresS1plitContainer2.Panel2
            // 
            this.FormulaMeasuresS1plitContainer2.Panel2.Controls.Add(this.MeasureDataFormat);
            this.FormulaMeasuresS1plitContainer2.Panel2.Controls.Add(this.LevelPanel);
            this.FormulaMeasuresS1plitContainer2.Size = new System.Drawing.Size(725, 292);
            this.FormulaMeasuresS1plitContainer2.SplitterDistance = 473;
            this.FormulaMeasuresS1plitContainer2.TabIndex = 0;
            // 
            // FormMeasuresListView
            // 
            this.FormMeasuresListView.Dock = DockStyle.Fill;
            this.FormMeasuresListView.HideSelection = false;
            this.FormMeasuresListView.Location = new System.Drawing.Point(0, 0);
            this.FormMeasuresListView.Name = "FormMeasuresListView";
            this.FormMeasuresListView.Size = new System.Drawing.Size(473, 292);
            this.FormMeasuresListView.TabIndex = 0;
            this.FormMeasuresListView.UseCompatibleStateImageBehavior = false;
            // 
            // MeasureDataFormat
            // 
            this.MeasureDataFormat.Dock = DockStyle.Fill;
            this.MeasureDataFormat.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.MeasureDataFormat.Location = new System.Drawing.Point(0, 0);
            this.MeasureDataFormat.Name = "MeasureDataFormat";
            this.MeasureDataFormat.Size = new System.Drawing.Size(248, 264);
            this.MeasureDataFormat.TabIndex = 1;
            // 
            // LevelPanel
            // 
            this.LevelPanel.Controls.Add(this.LevelTextBox);
            this.LevelPanel.Controls.Add(this.LevelLabel);
            this.LevelPanel.Dock = DockStyle.Bottom;
            this.LevelPanel.Location = new System.Drawing.Point(0, 264);
            this.LevelPanel.Name = "LevelPanel";
            this.LevelPanel.Size = new System.Drawing.Size(248, 28);
            this.LevelPanel.TabIndex = 0;
            // 
            // LevelTextBox
            // 
            this.LevelTextBox.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) 
            | AnchorStyles.Right)));
            this.LevelTextBox.Location = new System.Drawing.Point(157, 2);
            this.LevelTextBox.Name = "LevelTextBox";
            this.LevelTextBox.Size = new System.Drawing.Size(88, 24);
            this.LevelTextBox.TabIndex = 1;
            // 
            // LevelLabel
            // 
            this.LevelLabel.AutoSize = true;
            this.LevelLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.LevelLabel.Location = new System.Drawing.Point(4, 4);
            this.LevelLabel.Name = "LevelLabel";
            this.LevelLabel.Size = new System.Drawing.Size(153, 18);
            this.LevelLabel.TabIndex = 0;
            this.LevelLabel.Text = "Отступ в заголовках";
            // 
            // FormulasGroupBox
            // 
            this.FormulasGroupBox.Controls.Add(this.FormulasButtomSlitContainer);
            this.FormulasGroupBox.Controls.Add(this.MeasFormulaTopPanel);
            this.FormulasGroupBox.Dock = DockStyle.Fill;
            this.FormulasGroupBox.Location = new System.Drawing.Point(0, 0);
            this.FormulasGroupBox.Name = "FormulasGroupBox";
            this.FormulasGroupBox.Size = new System.Drawing.Size(725, 547);
            this.FormulasGroupBox.TabIndex = 0;
            this.FormulasGroupBox.TabStop = false;
            this.FormulasGroupBox.Text = "Формулы (для показателей)";
            // 
            // FormulasButtomSlitContainer
            // 
            this.FormulasButtomSlitContainer.Dock = DockStyle.Fill;
            this.FormulasButtomSlitContainer.Location = new System.Drawing.Point(3, 51);
            this.FormulasButtomSlitContainer.Name = "FormulasButtomSlitContainer";
            this.FormulasButtomSlitContainer.Orientation = Orientation.Horizontal;
            // 
            // FormulasButtomSlitContainer.Panel1
            // 
            this.FormulasButtomSlitContainer.Panel1.Controls.Add(this.FormulasDataGridView);
            this.FormulasButtomSlitContainer.Panel1.Controls.Add(this.FormulasButtomPanel);
            // 
            // FormulasButtomSlitContainer.Panel2
            // 
            this.FormulasButtomSlitContainer.Panel2.Controls.Add(this.FormulaSelectionsGroupBox);
            this.FormulasButtomSlitContainer.Size = new System.Drawing.Size(719, 493);
            this.FormulasButtomSlitContainer.SplitterDistance = 253;
            this.FormulasButtomSlitContainer.TabIndex = 1;
            // 
            // FormulasDataGridView
            // 
            this.FormulasDataGridView.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.FormulasDataGridView.Columns.AddRange(new DataGridViewColumn[] {
            this.FormulaEditorButtonColumn,
            this.Formula,
            this.iExtHeader});
            this.FormulasDataGridView.Dock = DockStyle.Fill;
            this.FormulasDataGridView.Location = new System.Drawing.Point(0, 0);
            this.FormulasDataGridView.Name = "FormulasDataGridView";
            this.FormulasDataGridView.RowHeadersWidth = 51;
            this.FormulasDataGridView.RowTemplate.Height = 24;
            this.FormulasDataGridView.SelectionMode = DataGridViewSelectionMode.RowHeaderSelect;
            this.FormulasDataGridView.Size = new System.Drawing.Size(719, 222);
            this.FormulasDataGridView.TabIndex = 1;
            // 
            // FormulaEditorButtonColumn
            // 
            this.FormulaEditorButtonColumn.FlatStyle = FlatStyle.Standard;
            this.FormulaEditorButtonColumn.HeaderText = "";
            this.FormulaEditorButtonColumn.MinimumWidth = 28;
            this.FormulaEditorButtonColumn.Name = "FormulaEditorButtonColumn";
            this.FormulaEditorButtonColumn.ReadOnly = true;
            this.FormulaEditorButtonColumn.Resizable = DataGridViewTriState.False;
            this.FormulaEditorButtonColumn.ToolTipText = "Открыть многострочный редактор формулы";
            this.FormulaEditorButtonColumn.Width = 28;
            // 
            // Formula
            // 
            this.Formula.HeaderText = "Формула";
            this.Formula.MinimumWidth = 6;
            this.Formula.Name = "Formula";
            this.Formula.Width = 600;
            // 
            // iExtHeader
            // 
            this.iExtHeader.HeaderText = "Заг";
            this.iExtHeader.MinimumWidth = 6;
            this.iExtHeader.Name = "iExtHeader";
            this.iExtHeader.Width = 125;
            // 
            // FormulasButtomPanel
            // 
            this.FormulasButtomPanel.Controls.Add(this.FormulaDiscriptionTextBox);
            this.FormulasButtomPanel.Controls.Add(this.FormulaDiscriptionLabel);
            this.FormulasButtomPanel.Dock = DockStyle.Bottom;
            this.FormulasButtomPanel.Location = new System.Drawing.Point(0, 222);
            this.FormulasButtomPanel.Name = "FormulasButtomPanel";
            this.FormulasButtomPanel.Size = new System.Drawing.Size(719, 31);
            this.FormulasButtomPanel.TabIndex = 0;
            // 
            // FormulaDiscriptionTextBox
            // 
            this.FormulaDiscriptionTextBox.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) 
            | AnchorStyles.Right)));
            this.FormulaDiscriptionTextBox.Location = new System.Drawing.Point(98, 3);
            this.FormulaDiscriptionTextBox.Name = "FormulaDiscriptionTextBox";
            this.FormulaDiscriptionTextBox.Size = new System.Drawing.Size(618, 24);
            this.FormulaDiscriptionTextBox.TabIndex = 1;
            // 
            // FormulaDiscriptionLabel
            // 
            this.FormulaDiscriptionLabel.AutoSize = true;
            this.FormulaDiscriptionLabel.Location = new System.Drawing.Point(8, 6);
            this.FormulaDiscriptionLabel.Name = "FormulaDiscriptionLabel";
            this.FormulaDiscriptionLabel.Size = new System.Drawing.Size(84, 18);
            this.FormulaDiscriptionLabel.TabIndex = 0;
            this.FormulaDiscriptionLabel.Text = "Пояснение";
            // 
            // FormulaSelectionsGroupBox
            // 
            this.FormulaSelectionsGroupBox.Controls.Add(this.FormulaSelectionsListView);
            this.FormulaSelectionsGroupBox.Dock = DockStyle.Fill;
            this.FormulaSelectionsGroupBox.Location = new System.Drawing.Point(0, 0);
            this.FormulaSelectionsGroupBox.Name = "FormulaSelectionsGroupBox";
            this.FormulaSelectionsGroupBox.Size = new System.Drawing.Size(719, 236);
            this.FormulaSelectionsGroupBox.TabIndex = 0;
            this.FormulaSelectionsGroupBox.TabStop = false;
            this.FormulaSelectionsGroupBox.Text = "Область применения формулы";
            // 
            // FormulaSelectionsListView
            // 
            this.FormulaSelectionsListView.Columns.AddRange(new ColumnHeader[] {
            this.DictionaryCode,
            this.DictionaryIdentificator,
            this.DictionaryName,
            this.QuantityArea,
            this.QuantitySet,
            this.HierarchyName,
            this.Aggregate,
            this.First3Values});
            this.FormulaSelectionsListView.Dock = DockStyle.Fill;
            this.FormulaSelectionsListView.HideSelection = false;
            this.FormulaSelectionsListView.Location = new System.Drawing.Point(3, 20);
            this.FormulaSelectionsListView.Name = "FormulaSelectionsListView";
            this.FormulaSelectionsListView.Size = new System.Drawing.Size(713, 213);
            this.FormulaSelectionsListView.TabIndex = 0;
            this.FormulaSelectionsListView.UseCompatibleStateImageBehavior = false;
            // 
            // DictionaryCode
            // 
            this.DictionaryCode.Text = "Код";
            this.DictionaryCode.Width = 0;
            // 
            // DictionaryIdentificator
            // 
            this.DictionaryIdentificator.Text = "Идентификатор";
            // 
            // DictionaryName
            // 
            this.DictionaryName.Text = "Наименование";
            this.DictionaryName.Width = 150;
            // 
            // QuantityArea
            // 
            this.QuantityArea.Text = "Кол.обл.";
            this.QuantityArea.Width = 50;
            // 
            // QuantitySet
            // 
            this.QuantitySet.Text = "Кол.отбор";
            this.QuantitySet.Width = 50;
            // 
            // HierarchyName
            // 
            this.HierarchyName.Text = "Иерархия";
            // 
            // Aggregate
            // 
            this.Aggregate.Text = "Агр";
            this.Aggregate.Width = 20;
            // 
            // First3Values
            // 
            this.First3Values.Text = "Значения";
            // 
            // MeasFormulaTopPanel
            // 
            this.MeasFormulaTopPanel.Controls.Add(this.FiltrDicValComboBox);
            this.MeasFormulaTopPanel.Controls.Add(this.FiltrDicComboBox);
            this.MeasFormulaTopPanel.Controls.Add(this.FormulaFilterCheckBox);
            this.MeasFormulaTopPanel.Dock = DockStyle.Top;
            this.MeasFormulaTopPanel.Location = new System.Drawing.Point(3, 20);
            this.MeasFormulaTopPanel.Name = "MeasFormulaTopPanel";
            this.MeasFormulaTopPanel.Size = new System.Drawing.Size(719, 31);
            this.MeasFormulaTopPanel.TabIndex = 0;
            // 
            // FiltrDicValComboBox
            // 
            this.FiltrDicValComboBox.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) 
            | AnchorStyles.Right)));
            this.FiltrDicValComboBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.FiltrDicValComboBox.FormattingEnabled = true;
            this.FiltrDicValComboBox.Location = new System.Drawing.Point(352, 3);
            this.FiltrDicValComboBox.Name = "FiltrDicValComboBox";
            this.FiltrDicValComboBox.Size = new System.Drawing.Size(364, 24);
            this.FiltrDicValComboBox.TabIndex = 2;
            // 
            // FiltrDicComboBox
            // 
            this.FiltrDicComboBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.FiltrDicComboBox.FormattingEnabled = true;
            this.FiltrDicComboBox.Location = new System.Drawing.Point(88, 4);
            this.FiltrDicComboBox.Name = "FiltrDicComboBox";
            this.FiltrDicComboBox.Size = new System.Drawing.Size(257, 24);
            this.FiltrDicComboBox.TabIndex = 1;
            // 
            // FormulaFilterCheckBox
            // 
            this.FormulaFilterCheckBox.AutoSize = true;
            this.FormulaFilterCheckBox.Dock = DockStyle.Left;
            this.FormulaFilterCheckBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.FormulaFilterCheckBox.Location = new System.Drawing.Point(0, 0);
            this.FormulaFilterCheckBox.Name = "FormulaFilterCheckBox";
            this.FormulaFilterCheckBox.Size = new System.Drawing.Size(81, 31);
            this.FormulaFilterCheckBox.TabIndex = 0;
            this.FormulaFilterCheckBox.Text = "Фильтр";
            this.FormulaFilterCheckBox.UseVisualStyleBackColor = true;
            // 
            // FormulaTopPanel
            // 
            this.FormulaTopPanel.Controls.Add(this.CellFillOn);
            this.FormulaTopPanel.Controls.Add(this.SearchButton);
            this.FormulaTopPanel.Controls.Add(this.MeasuresLabel);
            this.FormulaTopPanel.Dock = DockStyle.Top;
            this.FormulaTopPanel.Location = new System.Drawing.Point(3, 3);
            this.FormulaTopPanel.Name = "FormulaTopPanel";
            this.FormulaTopPanel.Size = new System.Drawing.Size(725, 34);
            this.FormulaTopPanel.TabIndex = 0;
            // 
            // CellFillOn
            // 
            this.CellFillOn.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.CellFillOn.AutoSize = true;
            this.CellFillOn.Checked = true;
            this.CellFillOn.CheckState = CheckState.Checked;
            this.CellFillOn.ImeMode = ImeMode.NoControl;
            this.CellFillOn.Location = new System.Drawing.Point(428, 7);
            this.CellFillOn.Name = "CellFillOn";
            this.CellFillOn.Size = new System.Drawing.Size(241, 22);
            this.CellFillOn.TabIndex = 2;
            this.CellFillOn.Text = "Включить вставку по ячейкам";
            this.CellFillOn.UseVisualStyleBackColor = true;
            // 
            // SearchButton
            // 
            this.SearchButton.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.SearchButton.Image = ((System.Drawing.Image)(resources.GetObject("SearchButton.Image")));
            this.SearchButton.ImeMode = ImeMode.NoControl;
            this.SearchButton.Location = new System.Drawing.Point(675, 3);
            this.SearchButton.Name = "SearchButton";
            this.SearchButton.Size = new System.Drawing.Size(47, 28);
            this.SearchButton.TabIndex = 4;
            this.SearchButton.UseVisualStyleBackColor = true;
            // 
            // MeasuresLabel
            // 
            this.MeasuresLabel.AutoSize = true;
            this.MeasuresLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F);
            this.MeasuresLabel.ImeMode = ImeMode.NoControl;
            this.MeasuresLabel.Location = new System.Drawing.Point(3, 7);
            this.MeasuresLabel.Name = "MeasuresLabel";
            this.MeasuresLabel.Size = new System.Drawing.Size(192, 18);
            this.MeasuresLabel.TabIndex = 3;
            this.MeasuresLabel.Text = "Показатели (переменные)";
            // 
            // AreaPropertiesGroupBox
            // 
            this.AreaPropertiesGroupBox.Dock = DockStyle.Fill;
            this.AreaPropertiesGroupBox.Location = new System.Drawing.Point(0, 0);
            this.AreaPropertiesGroupBox.Name = "AreaPropertiesGroupBox";
            this.AreaPropertiesGroupBox.Size = new System.Drawing.Size(385, 323);
            this.AreaPropertiesGroupBox.TabIndex = 0;
            this.AreaPropertiesGroupBox.TabStop = false;
            this.AreaPropertiesGroupBox.Text = "Параметры области";
            // 
            // DimAxisSplitContainer
            // 
            this.DimAxisSplitContainer.Dock = DockStyle.Fill;
            this.DimAxisSplitContainer.Location = new System.Drawing.Point(0, 0);
            this.DimAxisSplitContainer.Name = "DimAxisSplitContainer";
            this.DimAxisSplitContainer.Orientation = Orientation.Horizontal;
            this.DimAxisSplitContainer.Size = new System.Drawing.Size(336, 323);
            this.DimAxisSplitContainer.SplitterDistance = 123;
            this.DimAxisSplitContainer.TabIndex = 0;
            // 
            // DictionaryPropertiesGroupBox
            // 
            this.DictionaryPropertiesGroupBox.Controls.Add(this.DictionariesPropertyGrid);
            this.DictionaryPropertiesGroupBox.Controls.Add(this.DictionariesListBox);
            this.DictionaryPropertiesGroupBox.Controls.Add(this.splitter1);
            this.DictionaryPropertiesGroupBox.Dock = DockStyle.Fill;
            this.DictionaryPropertiesGroupBox.Location = new System.Drawing.Point(0, 0);
            this.DictionaryPropertiesGroupBox.Name = "DictionaryPropertiesGroupBox";
            this.DictionaryPropertiesGroupBox.Size = new System.Drawing.Size(336, 323);
            this.DictionaryPropertiesGroupBox.TabIndex = 0;
            this.DictionaryPropertiesGroupBox.TabStop = false;
            this.DictionaryPropertiesGroupBox.Text = "Параметры справочников";
            // 
            // DictionariesPropertyGrid
            // 
            this.DictionariesPropertyGrid.Dock = DockStyle.Fill;
            this.DictionariesPropertyGrid.Location = new System.Drawing.Point(172, 18);
            this.DictionariesPropertyGrid.Name = "DictionariesPropertyGrid";
            this.DictionariesPropertyGrid.Size = new System.Drawing.Size(161, 302);
            this.DictionariesPropertyGrid.TabIndex = 2;
            // 
            // DictionariesListBox
            // 
            this.DictionariesListBox.Dock = DockStyle.Left;
            this.DictionariesListBox.FormattingEnabled = true;
            this.DictionariesListBox.ItemHeight = 16;
            this.DictionariesListBox.Location = new System.Drawing.Point(6, 18);
            this.DictionariesListBox.Name = "DictionariesListBox";
            this.DictionariesListBox.Size = new System.Drawing.Size(166, 302);
            this.DictionariesListBox.TabIndex = 1;
            // 
            // splitter1
            // 
            this.splitter1.Location = new System.Drawing.Point(3, 18);
            this.splitter1.Name = "splitter1";
            this.splitter1.Size = new System.Drawing.Size(3, 302);
            this.splitter1.TabIndex = 0;
            this.splitter1.TabStop = false;
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = DockStyle.Fill;
            this.splitContainer1.Location = new System.Drawing.Point(0, 0);
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.DimAxisSplitContainer);
            this.splitContainer1.Panel1.Controls.Add(this.DictionaryPropertiesGroupBox);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.AreaPropertiesGroupBox);
            this.splitContainer1.Size = new System.Drawing.Size(725, 323);
            this.splitContainer1.SplitterDistance = 336;
            this.splitContainer1.TabIndex = 0;
            // 
            // AreaTabControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 18F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.TabControl);
            this.Controls.Add(this.TopTableLayoutPanel);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.Name = "AreaTabControl";
            this.Size = new System.Drawing.Size(739, 948);
            this.TopTableLayoutPanel.ResumeLayout(false);
            this.TopTableLayoutPanel.PerformLayout();
            this.TabControl.ResumeLayout(false);
            this.StructureTabPage.ResumeLayout(false);
            this.StructureSplitContainer.Panel1.ResumeLayout(false);
            this.StructureSplitContainer.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.StructureSplitContainer)).EndInit();
            this.StructureSplitContainer.ResumeLayout(false);
            this.MeasuresOperationsSplitContainer.Panel1.ResumeLayout(false);
            this.MeasuresOperationsSplitContainer.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.MeasuresOperationsSplitContainer)).EndInit();
            this.MeasuresOperationsSplitContainer.ResumeLayout(false);
            this.MeasuresGroupBox.ResumeLayout(false);
            this.DictionariesGroupBox.ResumeLayout(false);
            this.DicXYSplitContainer.Panel1.ResumeLayout(false);
            this.DicXYSplitContainer.Panel1.PerformLayout();
            this.DicXYSplitContainer.Panel2.ResumeLayout(false);
            this.DicXYSplitContainer.Panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.DicXYSplitContainer)).EndInit();
            this.DicXYSplitContainer.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.AxisXareaDictionariesControl)).EndInit();
            this.DicXRightPanel.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.AxisYareaDictionariesControl)).EndInit();
            this.DicYRightPanel.ResumeLayout(false);
            this.StructureBottomPanel.ResumeLayout(false);
            this.DicFieldsGroupBox.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.DimFieldsDataGridView)).EndInit();
            this.FormatTabPage.ResumeLayout(false);
            this.FormatSplitContainer.Panel1.ResumeLayout(false);
            this.FormatSplitContainer.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.FormatSplitContainer)).EndInit();
            this.FormatSplitContainer.ResumeLayout(false);
            this.DictionaryRulesSplitContainer.Panel1.ResumeLayout(false);
            this.DictionaryRulesSplitContainer.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.DictionaryRulesSplitContainer)).EndInit();
            this.DictionaryRulesSplitContainer.ResumeLayout(false);
            this.AreaDicPropertiresGroupBox.ResumeLayout(false);
            this.AxisFormatRulesGroupBox.ResumeLayout(false);
            this.FormulaTabPage.ResumeLayout(false);
            this.FormulaSplitContainer.Panel1.ResumeLayout(false);
            this.FormulaSplitContainer.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.FormulaSplitContainer)).EndInit();
            this.FormulaSplitContainer.ResumeLayout(false);
            this.FormulaMeasuresS1plitContainer2.Panel1.ResumeLayout(false);
            this.FormulaMeasuresS1plitContainer2.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.FormulaMeasuresS1plitContainer2)).EndInit();
            this.FormulaMeasuresS1plitContainer2.ResumeLayout(false);
            this.LevelPanel.ResumeLayout(false);
            this.LevelPanel.PerformLayout();
            this.FormulasGroupBox.ResumeLayout(false);
            this.FormulasButtomSlitContainer.Panel1.ResumeLayout(false);
            this.FormulasButtomSlitContainer.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.FormulasButtomSlitContainer)).EndInit();
            this.FormulasButtomSlitContainer.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.FormulasDataGridView)).EndInit();
            this.FormulasButtomPanel.ResumeLayout(false);
            this.FormulasButtomPanel.PerformLayout();
            this.FormulaSelectionsGroupBox.ResumeLayout(false);
            this.MeasFormulaTopPanel.ResumeLayout(false);
            this.MeasFormulaTopPanel.PerformLayout();
            this.FormulaTopPanel.ResumeLayout(false);
            this.FormulaTopPanel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.DimAxisSplitContainer)).EndInit();
            this.DimAxisSplitContainer.ResumeLayout(false);
            this.DictionaryPropertiesGroupBox.ResumeLayout(false);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
