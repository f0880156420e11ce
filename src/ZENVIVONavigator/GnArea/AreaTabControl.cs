#pragma warning disable SA1600 // Elements should be documented
#pragma warning disable SA1649 // File name should match first type name
#pragma warning disable SA1402 // File should contain one type
#pragma warning disable SA1204 // Static elements should appear before instance members
#pragma warning disable SA1649 // File name should match first type name
#pragma warning disable SA1516
#pragma warning disable SA1123
#pragma warning disable SA1128
#pragma warning disable SA1507
#pragma warning disable SA1508
#pragma warning disable SA1137
namespace ElveBex.ZENVIVONavigator.GnArea
{
    using ElveBex.ZENVIVONavigator.GnDescription;
    using ElveBex.DraroTro;
    using ElveBex.GeneralObjects;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Windows.Forms;
    using System.Collections.Generic;
    using System.Data.Common;
    using System.Data.SqlClient;
    using System.Drawing;
    using System.Linq;
    using System.ComponentModel;
    using System.Drawing.Drawing2D;
    using System.Drawing.Imaging;
    using ElveBex;

    /// <summary>
    /// Элемент управления Excel-области, отображаемый на панели «Структура правил».
    /// </summary>
    public partial class AreaTabControl : UserControl
    {
        /// <summary>
        /// Модель, в рамках которой инициализирована выбранная организация.
        /// </summary>
        private ZenviVoFullModel fModel;

        /// <summary>
        /// Текущая выбранная область.
        /// </summary>
        private ZenviVoArea area;

        /// <summary>
        /// Тип отображаемого объекта области в Navigator.
        /// Обычные ZENVIVO-области используют ZENVIVOGnTypes.Area; таблицы данных EDIT используют ZENVIVOGnTypes.TableData.
        /// </summary>
        private ZENVIVOGnTypes areaLikeGnType = ZENVIVOGnTypes.Area;

        /// <summary>
        /// Признак режима редактирования, переданный из панели навигатора.
        /// В просмотре управляющие элементы должны быть заблокированы/read-only.
        /// </summary>
        private bool editMode;

        /// <summary>
        /// Возвращает или задаёт режим редактирования панели.
        /// </summary>
        public bool EditMode
        {
            get
            {
                return this.editMode;
            }

            set
            {
                this.editMode = value;
                // The setter always reapplies the control states, even when the value is
                // unchanged, so assigning the current value acts as a refresh.
                this.ApplyEditMode();
            }
        }

        /// <summary>
        /// Признак подавления рекурсивных обработчиков линкованного выбора.
        /// </summary>
        private bool suppressLinkedSelection;

        /// <summary>
        /// Признак подавления обработчиков вкладки «Структура правил».
        /// </summary>
        private bool suppressDimFieldsEvents;

        /// <summary>
        /// Текущий интерфейс измерений, отображаемый на панели полей измерения.
        /// </summary>
        private ElveBex.DraroTro.DicSelFrm currentDimFieldsDicSelFrm;

        /// <summary>
        /// Текущий словарь, отображаемый на панели полей измерения.
        /// </summary>
        private ZenviVoDictionary currentDimFieldsDictionary;

        /// <summary>
        /// Код измерения, к которому привязаны текущие ZenviVoDicField.
        /// </summary>
        private string currentDimFieldsDicCode;

        /// <summary>
        /// Текущий список полей измерений: атрибутов и constraint-значений.
        /// </summary>
        private List<ElveBex.DraroTro.ZenviVoDicField> currentDimFields;

        /// <summary>
        /// Признак отложенного сохранения панели полей измерения.
        /// </summary>
        private bool hasPendingDimFieldsChanges;

        /// <summary>
        /// Признак отложенной перезагрузки панели полей измерения после операции сервера.
        /// </summary>
        private bool dimFieldsReloadQueued;

        /// <summary>
        /// Измерение текущего отложенного сохранения полей.
        /// </summary>
        private ElveBex.DraroTro.DicSelFrm pendingDimFieldsDicSelFrm;

        /// <summary>
        /// Словарь текущего отложенного сохранения полей.
        /// </summary>
        private ZenviVoDictionary pendingDimFieldsDictionary;

        /// <summary>
        /// Контекстное меню таблицы полей измерений.
        /// </summary>
        private System.Windows.Forms.ContextMenuStrip dimFieldsContextMenuStrip;
        /// <summary>
        /// Экземпляр кнопки удаления строки поля измерения в контекстном меню.
        /// </summary>
        private System.Windows.Forms.ToolStripMenuItem deleteDimFieldMenuItem;

        /// <summary>
        /// Экземпляр кнопки перемещения строки поля измерения вверх.
        /// </summary>
        private System.Windows.Forms.ToolStripMenuItem moveDimFieldUpMenuItem;

        /// <summary>
        /// Экземпляр кнопки перемещения строки поля измерения вниз.
        /// </summary>
        private System.Windows.Forms.ToolStripMenuItem moveDimFieldDownMenuItem;

        /// <summary>
        /// Индекс строки, по которой открыто контекстное меню таблицы полей измерений.
        /// </summary>
        private int dimFieldsContextRowIndex = -1;

        /// <summary>
        /// Признак, что контекстное меню таблицы полей измерений открыто.
        /// Во время открытого меню нельзя пересоздавать DataGridView, потому что меню привязано к строке грида.
        /// </summary>
        private bool isDimFieldsContextMenuOpen;

        /// <summary>
        /// Код измерения активной вертикальной оси.
        /// </summary>
        private string activeAxisDicCode;

        /// <summary>
        /// Признак отложенной нормализации измерений вертикальных осей.
        /// </summary>
        private bool areaAxisSelectionNormalizeQueued;

        /// <summary>
        /// Ключ активной оперативной оси: X — AxisX/DicsXListBox, Y — AxisY/DicsYListBox.
        /// </summary>
        private string activeAxisKey = "X";

        /// <summary>
        /// Признак подавления обработчиков списка показателей вкладки вычислений.
        /// </summary>
        private bool suppressFormMeasureEvents;

        /// <summary>
        /// Признак отложенного сохранения формата данных выбранного показателя.
        /// </summary>
        private bool hasPendingMeasureDataFormatChanges;

        /// <summary>
        /// Признак отложенного сохранения уровня заголовка выбранного показателя.
        /// </summary>
        private bool hasPendingMeasureHeaderLevelChanges;

        /// <summary>
        /// Идентификатор показателя, выбранного на вкладке вычислений.
        /// </summary>
        private string currentFormMeasureIdnt;

        /// <summary>
        /// Формат данных выбранного показателя.
        /// </summary>
        private ZenviVoMeasDataFormat currentMeasureDataFormat;

        /// <summary>
        /// Уровень заголовка выбранного показателя.
        /// </summary>
        private int currentMeasureHeaderLevel;

        /// <summary>
        /// Признак подавления обработчиков таблицы формул.
        /// </summary>
        private bool suppressFormulaGridEvents;

        /// <summary>
        /// Признак, что открыт диалог выбора измерений формулы.
        /// </summary>
        private bool isFormulaQdrDialogOpen;

        /// <summary>
        /// Признак, что открыт редактор формулы.
        /// </summary>
        private bool isFormulaEditorDialogOpen;

        /// <summary>
        /// Признак подавления обработчиков поля описания формулы.
        /// </summary>
        private bool suppressFormulaDescriptionEvents;

        /// <summary>
        /// Контекстное меню таблицы формул.
        /// </summary>
        private System.Windows.Forms.ContextMenuStrip formulasContextMenuStrip;

        /// <summary>
        /// Экземпляр кнопки перемещения формулы вверх.
        /// </summary>
        private System.Windows.Forms.ToolStripMenuItem moveFormulaUpMenuItem;

        /// <summary>
        /// Экземпляр кнопки перемещения формулы вниз.
        /// </summary>
        private System.Windows.Forms.ToolStripMenuItem moveFormulaDownMenuItem;

        /// <summary>
        /// Экземпляр кнопки удаления формулы.
        /// </summary>
        private System.Windows.Forms.ToolStripMenuItem deleteFormulaMenuItem;

        /// <summary>
        /// Контекстное меню списка измерений формулы.
        /// </summary>
        private System.Windows.Forms.ContextMenuStrip formulaSelectionsContextMenuStrip;

        /// <summary>
        /// Экземпляр кнопки открытия редактора измерения формулы.
        /// </summary>
        private System.Windows.Forms.ToolStripMenuItem openFormulaSelectionEditorMenuItem;

        /// <summary>
        /// Экземпляр кнопки переключения расчёта по иерархии измерения формулы.
        /// </summary>
        private System.Windows.Forms.ToolStripMenuItem toggleFormulaHierarchyCalculationMenuItem;

        /// <summary>
        /// Экземпляр кнопки удаления измерения формулы.
        /// </summary>
        private System.Windows.Forms.ToolStripMenuItem deleteFormulaSelectionMenuItem;

        /// <summary>
        /// Признак подавления обработчиков фильтра формул.
        /// </summary>
        private bool suppressFormulaFilterEvents;

        /// <summary>
        /// Признак подавления обработчиков вкладки оформления области.
        /// </summary>
        private bool suppressAreaFormatEvents;

        /// <summary>
        /// Признак отложенного сохранения формата словаря области.
        /// </summary>
        private bool hasPendingAreaDictionaryFormatChanges;

        /// <summary>
        /// Признак отложенного сохранения параметров области.
        /// </summary>
        private bool hasPendingAreaParametersChanges;

        /// <summary>
        /// Код словаря, выбранного на вкладке оформления области.
        /// </summary>
        private string currentAreaFormatDicCode;

        /// <summary>
        /// Копия сохранённого формата выбранного словаря области.
        /// </summary>
        private ElveBex.DraroTro.ZenviVoArDicFormat currentAreaDictionaryFormat;

        /// <summary>
        /// Копия сохранённых параметров области.
        /// </summary>
        private ZenviVoAreaParameters currentAreaParameters;

        /// <summary>
        /// Контекстное меню списка правил форматирования осей.
        /// </summary>
        private System.Windows.Forms.ContextMenuStrip axisFormatRulesContextMenuStrip;

        /// <summary>
        /// Экземпляр кнопки добавления правила форматирования.
        /// </summary>
        private System.Windows.Forms.ToolStripMenuItem addAxisFormatRuleMenuItem;

        /// <summary>
        /// Экземпляр кнопки редактирования правила форматирования.
        /// </summary>
        private System.Windows.Forms.ToolStripMenuItem editAxisFormatRuleMenuItem;

        /// <summary>
        /// Экземпляр кнопки удаления правила форматирования.
        /// </summary>
        private System.Windows.Forms.ToolStripMenuItem deleteAxisFormatRuleMenuItem;

        /// <summary>
        /// Экземпляр кнопки перемещения правила форматирования вверх.
        /// </summary>
        private System.Windows.Forms.ToolStripMenuItem moveAxisFormatRuleUpMenuItem;

        /// <summary>
        /// Экземпляр кнопки перемещения правила форматирования вниз.
        /// </summary>
        private System.Windows.Forms.ToolStripMenuItem moveAxisFormatRuleDownMenuItem;

        /// <summary>
        /// Индекс строки формулы, с которой начато перетаскивание.
        /// </summary>
        private int formulaDragSourceRowIndex = -1;

        /// <summary>
        /// Область начала перетаскивания строки формулы.
        /// </summary>
        private System.Drawing.Rectangle formulaDragBoxFromMouseDown = System.Drawing.Rectangle.Empty;

        /// <summary>
        /// Индекс строки, по которой открыто контекстное меню таблицы формул.
        /// </summary>
        private int formulaContextRowIndex = -1;

        /// <summary>
        /// Индекс элемента, по которому открыто контекстное меню списка измерений формулы.
        /// </summary>
        private int formulaSelectionContextItemIndex = -1;

        /// <summary>
        /// Индекс правила форматирования, с которого начато перетаскивание.
        /// </summary>
        private int axisFormatRuleDragSourceIndex = -1;

        /// <summary>
        /// Область начала перетаскивания правила форматирования.
        /// </summary>
        private System.Drawing.Rectangle axisFormatRuleDragBoxFromMouseDown = System.Drawing.Rectangle.Empty;

        /// <summary>
        /// Контейнер компонентов элемента управления.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        #region CONTROLS

        /// <summary>
        /// Экземпляр верхней табличной панели.
        /// </summary>
        private System.Windows.Forms.TableLayoutPanel TopTableLayoutPanel;

        /// <summary>
        /// Экземпляр радиокнопки для вывод страницы Formula.
        /// </summary>
        private System.Windows.Forms.RadioButton FormulaRadioButton;

        /// <summary>
        /// Экземпляр радиокнопки для вывод страницы Formatting.
        /// </summary>
        private System.Windows.Forms.RadioButton FormatRadioButton;

        /// <summary>
        /// Экземпляр радиокнопки для вывод страницы Structure.
        /// </summary>
        private System.Windows.Forms.RadioButton StructureRadioButton;

        /// <summary>
        /// Экземпляр контрола вкладок.
        /// </summary>
        private HiddenTabsTabControl TabControl;

        /// <summary>
        /// Экземпляр вкладки страницы с правилами построения области.
        /// </summary>
        private System.Windows.Forms.TabPage StructureTabPage;

        /// <summary>
        /// Экземпляр вкладки страницы с формулами.
        /// </summary>
        private System.Windows.Forms.TabPage FormulaTabPage;

        /// <summary>
        /// Элемент управления редактирования описания обекта навигации.
        /// </summary>
        private ElveBex.ZENVIVONavigator.GnDescription.GnDescriptionControl AreaGnDescriptionControl;

        /// <summary>
        /// Экземпляр рамки секции для значений осей области.
        /// </summary>
        private System.Windows.Forms.SplitContainer StructureSplitContainer;

        /// <summary>
        /// Экземпляр логической рамки левой секции вкладки структура.
        /// </summary>
        private System.Windows.Forms.SplitContainer MeasuresOperationsSplitContainer;

        /// <summary>
        /// Экземпляр логической рамки для вывода списка оперативных осей формулы.
        /// </summary>
        private System.Windows.Forms.GroupBox MeasuresGroupBox;

        /// <summary>
        /// Элемент управления для приёма операции из контекстного меню.
        /// </summary>
        private ElveBex.ZENVIVONavigator.GnDescription.AvailableOperations AreaAvailableOperations;

        /// <summary>
        /// Экземпляр списка показателей области.
        /// </summary>
        private System.Windows.Forms.ListView MeasuresStrListView;

        /// <summary>
        /// Экземпляр логической рамки области.
        /// </summary>
        private System.Windows.Forms.GroupBox DictionariesGroupBox;

        /// <summary>
        /// Экземпляр рамки секции для значений измерений.
        /// </summary>
        private System.Windows.Forms.SplitContainer DicXYSplitContainer;
        /// <summary>
        /// Экземпляр правой панели для кнопки Filter.
        /// </summary>
        private System.Windows.Forms.Panel DicXRightPanel;

        /// <summary>
        /// Экземпляр кнопки Filter.
        /// </summary>
        private System.Windows.Forms.Button DicXFilterButton;

        /// <summary>
        /// Экземпляр правой панели для кнопки Filter.
        /// </summary>
        private System.Windows.Forms.Panel DicYRightPanel;

        /// <summary>
        /// Экземпляр кнопки Filter.
        /// </summary>
        private System.Windows.Forms.Button DicYFilterButton;

        /// <summary>
        /// Экземпляр метки.
        /// </summary>
        private System.Windows.Forms.Label DicXLabel;

        /// <summary>
        /// Экземпляр метки.
        /// </summary>
        private System.Windows.Forms.Label DicsYLabel;
        /// <summary>
        /// Элемент управления строками и списком словарей Аxis X.
        /// </summary>
        private ElveBex.ZENVIVONavigator.GnArea.AreaDictionariesControl AxisXareaDictionariesControl;

        /// <summary>
        /// Элемент управления строками и списком словарей Аxis Y.
        /// </summary>
        private ElveBex.ZENVIVONavigator.GnArea.AreaDictionariesControl AxisYareaDictionariesControl;

        /// <summary>
        /// Экземпляр панели с областью под списками измерений.
        /// </summary>
        private System.Windows.Forms.Panel StructureBottomPanel;

        /// <summary>
        /// Экземпляр логической рамки.
        /// </summary>
        private System.Windows.Forms.GroupBox DicFieldsGroupBox;

        /// <summary>
        /// Экземпляр таблицы полей измерения.
        /// </summary>
        private System.Windows.Forms.DataGridView DimFieldsDataGridView;
        /// <summary>
        /// Экземпляр колонки с типом поля.
        /// </summary>
        private System.Windows.Forms.DataGridViewComboBoxColumn FieldTypeColumn;

        /// <summary>
        /// Экземпляр колонки с атрибутами.
        /// </summary>
        private System.Windows.Forms.DataGridViewComboBoxColumn AttribyteColumn;

        /// <summary>
        /// Экземпляр колонки с константными значениями.
        /// </summary>
        private System.Windows.Forms.DataGridViewTextBoxColumn FixValsColumn;

        /// <summary>
        /// Экземпляр колонки с названием константного значения или атрибута.
        /// </summary>
        private System.Windows.Forms.DataGridViewTextBoxColumn FixNameHdFields;

        /// <summary>
        /// Экземпляр логической рамки области.
        /// </summary>
        private System.Windows.Forms.GroupBox AreaPropertiesGroupBox;
        /// <summary>
        /// Экземпляр колонки с кодом.
        /// </summary>
        private System.Windows.Forms.ColumnHeader MeasureIdntColumnHeader;

        /// <summary>
        /// Экземпляр колонки с названием.
        /// </summary>
        private System.Windows.Forms.ColumnHeader MeasureNameColumnHeader;

        /// <summary>
        /// Экземпляр колонки с типом.
        /// </summary>
        private System.Windows.Forms.ColumnHeader MeasureTypeColumnHeader;

        /// <summary>
        /// Экземпляр рамки секции для правил построения.
        /// </summary>
        private System.Windows.Forms.SplitContainer DimAxisSplitContainer;

        /// <summary>
        /// Экземпляр группы с рамкой.
        /// </summary>
        private System.Windows.Forms.GroupBox DictionaryPropertiesGroupBox;

        /// <summary>
        /// Экземпляр сепаратора между Dictionaties.
        /// </summary>
        private System.Windows.Forms.Splitter splitter1;

        /// <summary>
        /// Экземпляр таблицы свойств измерения области.
        /// </summary>
        private System.Windows.Forms.PropertyGrid DictionariesPropertyGrid;

        /// <summary>
        /// Экземпляр списка измерений области.
        /// </summary>
        private System.Windows.Forms.ListBox DictionariesListBox;

        /// <summary>
        /// Экземпляр логической рамки правого блока фильтров.
        /// </summary>
        private System.Windows.Forms.SplitContainer splitContainer1;

        /// <summary>
        /// Экземпляр вкладки страницы с оформлением области.
        /// </summary>
        private System.Windows.Forms.TabPage FormatTabPage;

        /// <summary>
        /// Элемент управления с контролами.
        /// </summary>
        private System.Windows.Forms.SplitContainer FormatSplitContainer;

        /// <summary>
        /// Экземпляр таблицы оформления области.
        /// </summary>
        private System.Windows.Forms.PropertyGrid AreaPropertyGrid;

        /// <summary>
        /// Экземпляр секции для правил форматирования.
        /// </summary>
        private System.Windows.Forms.SplitContainer DictionaryRulesSplitContainer;

        /// <summary>
        /// Экземпляр рамки свойств измерений области.
        /// </summary>
        private System.Windows.Forms.GroupBox AreaDicPropertiresGroupBox;

        /// <summary>
        /// Экземпляр списка измерений области.
        /// </summary>
        private System.Windows.Forms.ListBox AreaDicListBox;

        /// <summary>
        /// Экземпляр таблицы свойств измерения области.
        /// </summary>
        private System.Windows.Forms.PropertyGrid ArDicPropertyGrid;

        /// <summary>
        /// Экземпляр верхней панели фильтров.
        /// </summary>
        private System.Windows.Forms.Panel FormulaTopPanel;

        /// <summary>
        /// Экземпляр чек-бокса для отменить/применить фильтр.
        /// </summary>
        private System.Windows.Forms.CheckBox CellFillOn;
        /// <summary>
        /// Экземпляр кнопки для вызова списка численных показателей.
        /// </summary>
        private System.Windows.Forms.Button SearchButton;

        /// <summary>
        /// Экземпляр метки списка показателей.
        /// </summary>
        private System.Windows.Forms.Label MeasuresLabel;

        /// <summary>
        /// Экземпляр левой плоскости логической рамки для вывода списка оперативных осей формулы и списка np показателей области.
        /// </summary>
        private System.Windows.Forms.SplitContainer FormulaSplitContainer;

        /// <summary>
        /// Экземпляр левой плоскости логической рамки для вывода списка оперативных осей формулы и списка np показателей области.
        /// </summary>
        private System.Windows.Forms.SplitContainer FormulaMeasuresS1plitContainer2;

        /// <summary>
        /// Панель с уровнем области на уровне формулы выбранного показателя.
        /// </summary>
        private System.Windows.Forms.Panel LevelPanel;

        /// <summary>
        /// Уровень области на уровне формулы выбранного показателя.
        /// </summary>
        private System.Windows.Forms.TextBox LevelTextBox;

        /// <summary>
        /// Метка уровня области.
        /// </summary>
        private System.Windows.Forms.Label LevelLabel;

        /// <summary>
        /// Элемент управления формата данных формулы.
        /// </summary>
        private ElveBex.ZENVIVONavigator.GnArea.DataFormat MeasureDataFormat;

        /// <summary>
        /// Экземпляр списка показателей области.
        /// </summary>
        private System.Windows.Forms.ListView FormMeasuresListView;

        /// <summary>
        /// Экземпляр логической рамки верхних фильтров формулы.
        /// </summary>
        private System.Windows.Forms.GroupBox FormulasGroupBox;

        /// <summary>
        /// Экземпляр верхней панели фильтров формулы.
        /// </summary>
        private System.Windows.Forms.Panel MeasFormulaTopPanel;

        /// <summary>
        /// Экземпляр CheckBox фильтр по измерениям.
        /// </summary>
        private System.Windows.Forms.CheckBox FormulaFilterCheckBox;

        /// <summary>
        /// Экземпляр списка значений словаря для фильтрации формулы.
        /// </summary>
        private System.Windows.Forms.ComboBox FiltrDicValComboBox;

        /// <summary>
        /// Экземпляр списка измерений для фильтрации формулы.
        /// </summary>
        private System.Windows.Forms.ComboBox FiltrDicComboBox;
        /// <summary>
        /// Экземпляр нижней части логической рамки для формул и описания формул.
        /// </summary>
        private System.Windows.Forms.SplitContainer FormulasButtomSlitContainer;

        /// <summary>
        /// Экземпляр списка формул выбранного показателя.
        /// </summary>
        private System.Windows.Forms.DataGridView FormulasDataGridView;

        /// <summary>
        /// Экземпляр кнопки запуска редактора формулы.
        /// </summary>
        private System.Windows.Forms.DataGridViewButtonColumn FormulaEditorButtonColumn;
        /// <summary>
        /// Нижняя панель вкладки вычислений с текстовым описанием выбранной формулы.
        /// </summary>
        private System.Windows.Forms.Panel FormulasButtomPanel;

        /// <summary>
        /// Метка описания формул.
        /// </summary>
        private System.Windows.Forms.Label FormulaDiscriptionLabel;

        /// <summary>
        /// Текст формулы.
        /// </summary>
        private System.Windows.Forms.DataGridViewTextBoxColumn Formula;
        /// <summary>
        /// Колонка итоговой записи формулы с распознанными конструкциями EXT_Formula и PARAM_Formula.
        /// Не видима и не редактируется пользователем.
        /// </summary>
        private System.Windows.Forms.DataGridViewTextBoxColumn iExtHeader;

        /// <summary>
        /// Экземпляр поля описателя редактирования описания.
        /// </summary>
        private System.Windows.Forms.TextBox FormulaDiscriptionTextBox;

        /// <summary>
        /// Группа выбранных измерений формулы в левой части вкладки вычислений.
        /// </summary>
        private System.Windows.Forms.GroupBox FormulaSelectionsGroupBox;

        /// <summary>
        /// Таблица измерений формулы выбранного показателя.
        /// </summary>
        private System.Windows.Forms.ListView FormulaSelectionsListView;

        /// <summary>
        /// Экземпляр колонки с кодом измерения.
        /// </summary>
        private System.Windows.Forms.ColumnHeader DictionaryCode;

        /// <summary>
        /// Экземпляр колонки с ключевым реквизитом.
        /// </summary>
        private System.Windows.Forms.ColumnHeader DictionaryIdentificator;

        /// <summary>
        /// Экземпляр колонки с аннотацией измерения.
        /// </summary>
        private System.Windows.Forms.ColumnHeader DictionaryName;

        /// <summary>
        /// Экземпляр колонки с признаком области измерения формулы.
        /// </summary>
        private System.Windows.Forms.ColumnHeader QuantityArea;

        /// <summary>
        /// Экземпляр колонки с признаком набора измерения формулы.
        /// </summary>
        private System.Windows.Forms.ColumnHeader QuantitySet;

        /// <summary>
        /// Экземпляр колонки с иерархией измерения формулы.
        /// </summary>
        private System.Windows.Forms.ColumnHeader HierarchyName;

        /// <summary>
        /// Экземпляр колонки с конфигурацией аггрегации измерения формулы.
        /// </summary>
        private System.Windows.Forms.ColumnHeader Aggregate;

        /// <summary>
        /// Экземпляр колонки с первыми 3 значениями словаря.
        /// </summary>
        private System.Windows.Forms.ColumnHeader First3Values;

        /// <summary>
        /// Панель с правилами и параметрами формата области для группы x/y и словаря x/y.
        /// </summary>
        private System.Windows.Forms.GroupBox AxisFormatRulesGroupBox;

        /// <summary>
        /// Список осей X и Y области.
        /// </summary>
        private System.Windows.Forms.ListView AxisFormatRulesListView;

        /// <summary>
        /// Уменьшенная картинка кнопок Filter.
        /// </summary>
        private System.Drawing.Image filterButtonImage;

        /// <summary>
        /// Экземпляр колонки с ключом формата точки оси области.
        /// </summary>
        private System.Windows.Forms.ColumnHeader AxisXY;

        /// <summary>
        /// Экземпляр колонки для вывода значения формата точки оси Y области.
        /// </summary>
        private System.Windows.Forms.ColumnHeader FormatRuleName;
        #endregion CONTROLS

        /// <summary>
        /// Создание экземпляра класса управления Excel-областью.
        /// </summary>
        public AreaTabControl()
        {
            // This must run first, because every control field used by the calls below is created
            // here.
            this.InitializeComponent();
            this.ConfigureFilterButtonsImages();
            this.InitializeMeasuresListView();
            this.ConfigureFormulasDataGridView();
            this.ConfigureFormulaSelectionsListView();
            this.ConfigureFormulaFilterControls();
            this.ConfigureAreaFormatControls();
            this.BindEvents();
            this.SyncTabWithButtons();

            ConfigureDimFieldsGrid();
            AlignFilterButtonsWithAxisGrids();

            this.ApplyModelPanelTabPageColors();
            // One handler is attached to three events, so the tab colors are applied again
            // whenever the control is reparented, shown or hidden, or gets a new window handle.
            this.ParentChanged += this.AreaTabControl_VisualParentChanged;
            this.VisibleChanged += this.AreaTabControl_VisualParentChanged;
            this.HandleCreated += this.AreaTabControl_VisualParentChanged;
        }

        /// <summary>
        /// Подготавливает кнопки Filter: фон уменьшенного PNG в кнопке делается прозрачным.
        /// </summary>
        private void ConfigureFilterButtonsImages()
        {
            // The picture is fitted into a 32x32 box, keeping its proportions. The result is null
            // when the resource is null, and the buttons then get no image. Both buttons share
            // this one instance, so it must not be disposed while either button still shows it.
            this.filterButtonImage = CreateScaledFilterButtonImage(ElveBex.Properties.Resources.Filter2, 32, 32);

            this.ConfigureSingleFilterButtonImage(this.DicXFilterButton);
            this.ConfigureSingleFilterButtonImage(this.DicYFilterButton);
        }

        /// <summary>
        /// Назначает одну и ту же уменьшенную картинку фильтра на кнопку выбранной оси.
        /// </summary>
        /// <param name="button">Кнопка Filter.</param>
        private void ConfigureSingleFilterButtonImage(System.Windows.Forms.Button button)
        {
            if (button == null) return;

            // The background image is cleared so that only the scaled Image is drawn on the
            // button.
            button.BackgroundImage = null;
            button.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            button.Image = this.filterButtonImage;
            button.ImageAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // Overlay draws the image and any text in the same place, both centered.
            button.TextImageRelation = System.Windows.Forms.TextImageRelation.Overlay;
        }

        /// <summary>
        /// Создаёт уменьшенную картинку фильтра с прозрачным фоном.
        /// </summary>
        /// <param name="sourceImage">Исходная картинка из ресурсов.</param>
        /// <param name="maxWidth">Максимальная ширина целевой картинки.</param>
        /// <param name="maxHeight">Максимальная высота целевой картинки.</param>
        /// <returns>Новая картинка с PixelFormat.Format32bppArgb.</returns>
        private static Image CreateScaledFilterButtonImage(Image sourceImage, int maxWidth, int maxHeight)
        {
            Image result = null;

            if (sourceImage != null)
            {
                // Example: a 64x48 source gives scale = min(32/64, 32/48) = 0.5 and a 32x24
                // result. Smaller sources are enlarged: a 16x16 source gives 2.0 and a 32x32
                // result.
                double scale = Math.Min((double)maxWidth / sourceImage.Width, (double)maxHeight / sourceImage.Height);
                // If the scale comes out non-positive, it falls back to 1 and the image keeps its
                // size.
                if (scale <= 0d) scale = 1d;

                // Convert.ToInt32 rounds to the nearest integer, with halves going to even, and
                // Math.Max keeps each side at least 1 px. A 1000x10 source gives scale 0.032,
                // width 32, and height 0.32, which rounds to 0 and is raised to 1.
                int targetWidth = Math.Max(1, Convert.ToInt32(sourceImage.Width * scale));
                int targetHeight = Math.Max(1, Convert.ToInt32(sourceImage.Height * scale));

                // The keyed copy is needed only for drawing and is disposed at the end of this
                // block. scaledImage is not disposed here; it is handed to the caller, who owns
                // it.
                using (Bitmap transparentSource = CreateTransparentFilterSource(sourceImage))
                {
                    Bitmap scaledImage = new Bitmap(targetWidth, targetHeight, PixelFormat.Format32bppArgb);
                    using (Graphics graphics = Graphics.FromImage(scaledImage))
                    {
                        // Drawing starts from a fully transparent canvas, so nothing but the drawn
                        // picture is visible.
                        graphics.Clear(Color.Transparent);
                        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        graphics.SmoothingMode = SmoothingMode.HighQuality;
                        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        graphics.DrawImage(transparentSource, new Rectangle(0, 0, targetWidth, targetHeight));
                    }

                    result = scaledImage;
                }
            }

            return result;
        }

        /// <summary>
        /// Делает однородный фон исходной картинки фильтра прозрачным до построения уменьшенной картинки.
        /// </summary>
        /// <param name="sourceImage">Исходная картинка.</param>
        /// <returns>Копия исходной картинки в Format32bppArgb с прозрачным фоном.</returns>
        private static Bitmap CreateTransparentFilterSource(Image sourceImage)
        {
            // This is a working copy for the pixel reads below. It is disposed before the method
            // returns; the result bitmap belongs to the caller.
            Bitmap source = new Bitmap(sourceImage);
            Bitmap result = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
            // The top-left pixel is taken as the background color.
            Color backgroundColor = source.GetPixel(0, 0);
            // Keying happens only when that corner is nearly opaque (alpha 250–255). A source
            // whose corner is already transparent is copied unchanged.
            bool makeCornerBackgroundTransparent = backgroundColor.A >= 250;

            for (int y = 0; y < source.Height; y++)
            {
                for (int x = 0; x < source.Width; x++)
                {
                    Color sourceColor = source.GetPixel(x, y);

                    // Every pixel close to the corner color is keyed wherever it lies, not only
                    // pixels connected to the corner.
                    if (makeCornerBackgroundTransparent && IsSameBackgroundColor(sourceColor, backgroundColor))
                    {
                        // Alpha is set to 0 while the original RGB values are kept.
                        result.SetPixel(x, y, Color.FromArgb(0, sourceColor.R, sourceColor.G, sourceColor.B));
                    }
                    else
                    {
                        result.SetPixel(x, y, sourceColor);
                    }
                }
            }

            source.Dispose();

            return result;
        }

        /// <summary>
        /// Проверяет, является ли цвет пикселя частью однородного фона с допуском на сглаженные края.
        /// </summary>
        /// <param name="pixelColor">Цвет пикселя исходной картинки.</param>
        /// <param name="backgroundColor">Цвет фона из левого верхнего угла картинки.</param>
        /// <returns>true, если пиксель близок к фоновому цвету.</returns>
        private static bool IsSameBackgroundColor(Color pixelColor, Color backgroundColor)
        {
            // Alpha is not compared. The tolerance is inclusive and applies per channel: with a
            // (255,255,255) background, (247,250,255) matches but (246,255,255) does not.
            const int tolerance = 8;
            return Math.Abs(pixelColor.R - backgroundColor.R) <= tolerance
                && Math.Abs(pixelColor.G - backgroundColor.G) <= tolerance
                && Math.Abs(pixelColor.B - backgroundColor.B) <= tolerance;
        }

        /// <summary>
        /// Обрабатывает смену родителя, видимости или создание дескриптора: повторно применяет цвета вкладок.
        /// </summary>
        /// <param name="sender">Отправитель события.</param>
        /// <param name="e">Аргументы события.</param>
        private void AreaTabControl_VisualParentChanged(object sender, EventArgs e)
        {
            this.ApplyModelPanelTabPageColors();
        }

        /// <summary>
        /// Инициализация описания.
        /// </summary>
        /// <param name="fModel">Модель, в рамках которой инициализирована выбранная организация.</param>
        /// <param name="sourceObject">Объект навигации: область или таблица данных.</param>
        /// <param name="isEditable">Можно ли редактировать описатель инициализируемого объекта.</param>
        public void InitializeDescription(ZenviVoFullModel fModel, ZenviVoObject sourceObject, bool isEditable)
        {
            this.fModel = fModel;
            // This is null when sourceObject is not a ZenviVoArea. The format refresh below then
            // shows empty lists and grids.
            this.area = sourceObject as ZenviVoArea;
            this.areaLikeGnType = ResolveAreaLikeGnType(sourceObject);
            // The field is set directly rather than through EditMode, so ApplyEditMode does not
            // run before the data below is loaded; it runs once at the end instead.
            this.editMode = isEditable;
            this.AreaGnDescriptionControl.InitializeFromObject(fModel, sourceObject, isEditable);
            this.AreaGnDescriptionControl.SetEditableMode(isEditable);
            this.AreaGnDescriptionControl.TrySyncEditableModeFromParent();
            // The model reaches MeasureDataFormat before any of the list refreshes.
            this.MeasureDataFormat.SetModel(fModel);
            this.RefreshMeasuresStrListView();
            this.InitializeAreaDictionaries();
            this.RefreshAreaFormatControls();
            this.RefreshFormulaFilterDictionaries();
            // This must come after the refreshes, because the formula availability check inside it
            // reads state they leave behind, such as currentFormMeasureIdnt.
            this.ApplyEditMode();
            this.ApplyModelPanelTabPageColors();
        }

        /// <summary>
        /// Определяет тип Navigator-объекта по фактическому классу/полю GnType области.
        /// </summary>
        /// <param name="sourceObject">Объект области или таблицы данных.</param>
        /// <returns>TableData для таблицы данных EDIT; иначе Area.</returns>
        private static ZENVIVOGnTypes ResolveAreaLikeGnType(DraroTro.ZenviVoObject sourceObject)
        {
            if (sourceObject != null)
            {
                // GnType is converted to int and cast to the enum. Only TableData maps to
                // TableData; every other value, including one outside the enum, gives Area.
                ZENVIVOGnTypes actualType = (ZENVIVOGnTypes)Convert.ToInt32(sourceObject.GnType);
                if (actualType == ZENVIVOGnTypes.TableData)
                    return ZENVIVOGnTypes.TableData;
            }

            // A null source also gives Area.
            return ZENVIVOGnTypes.Area;
        }

        /// <summary>
        /// Возвращает ключ ровно одного актуального набора операций области/таблицы данных.
        /// </summary>
        /// <returns>Area или TableData.</returns>
        private string GetAreaLikeObjectTypeKey()
        {
            // The key follows areaLikeGnType, so it stays Area until InitializeDescription
            // resolves the type.
            return ZenviVoGnOperationsRegistrar.GetObjectTypeKey(this.areaLikeGnType);
        }

        /// <summary>
        /// Применяет актуальный режим редактирования к элементам панели Area.
        /// В режиме просмотра элементы управления не должны допускать
        /// изменение структуры, формул и формата области.
        /// </summary>
        private void ApplyEditMode()
        {
            bool isEditable = this.editMode;

            if (this.AreaGnDescriptionControl != null)
            {
                this.AreaGnDescriptionControl.SetEditableMode(isEditable);
                this.AreaGnDescriptionControl.TrySyncEditableModeFromParent();
            }

            if (this.MeasuresStrListView != null)
            {
                // Label editing of the measures list stays off in both modes.
                this.MeasuresStrListView.LabelEdit = false;
            }

            if (this.AxisXareaDictionariesControl != null)
            {
                this.AxisXareaDictionariesControl.GnEditMode = isEditable;
            }

            if (this.AxisYareaDictionariesControl != null)
            {
                this.AxisYareaDictionariesControl.GnEditMode = isEditable;
            }

            if (this.DicXFilterButton != null)
            {
                this.DicXFilterButton.Enabled = isEditable;
            }

            if (this.DicYFilterButton != null)
            {
                this.DicYFilterButton.Enabled = isEditable;
            }

            if (this.DimFieldsDataGridView != null)
            {
                // In view mode the fields grid is read-only and rows cannot be added or deleted.
                this.DimFieldsDataGridView.ReadOnly = !isEditable;
                this.DimFieldsDataGridView.AllowUserToAddRows = isEditable;
                this.DimFieldsDataGridView.AllowUserToDeleteRows = isEditable;
                // In edit mode EditOnEnter opens the cell editor as soon as a cell gets focus. In
                // view mode an editor opens only from code.
                this.DimFieldsDataGridView.EditMode = isEditable
                    ? DataGridViewEditMode.EditOnEnter
                    : DataGridViewEditMode.EditProgrammatically;
            }

            if (this.ArDicPropertyGrid != null)
            {
                this.ArDicPropertyGrid.Enabled = isEditable;
            }

            if (this.AreaPropertyGrid != null)
            {
                this.AreaPropertyGrid.Enabled = isEditable;
            }

            if (this.AxisFormatRulesListView != null)
            {
                // Dropping onto the rules list follows the mode. ConfigureAxisFormatRulesListView
                // sets AllowDrop to true unconditionally, so this must run after it for view mode
                // to hold.
                this.AxisFormatRulesListView.AllowDrop = isEditable;
            }

            // The formula controls depend on the selected measure as well as on the mode, so they
            // are refreshed through this method rather than set here.
            this.RefreshFormulaEditingAvailability();
            this.RefreshFormulaDescriptionTextBoxForCurrentRow();
            // RefreshFormulaEditingAvailability has already called this; the second call gives the
            // same states.
            this.ApplyAreaContextMenuEditMode();
        }

        /// <summary>
        /// Обновляет доступность элементов управления формулой в зависимости от
        /// режима панели и наличия выбранного показателя области.
        /// В режиме просмотра все элементы управления формулой должны быть
        /// заблокированы; при редактировании — только если выбран показатель.
        /// </summary>
        private void RefreshFormulaEditingAvailability()
        {
            // A blank or whitespace-only identifier counts as no measure selected.
            bool hasSelectedMeasure = !string.IsNullOrWhiteSpace(this.currentFormMeasureIdnt);
            bool allowEdit = this.editMode && hasSelectedMeasure;

            if (this.MeasureDataFormat != null)
            {
                this.MeasureDataFormat.Enabled = allowEdit;
            }

            if (this.LevelTextBox != null)
            {
                // With a measure selected, the level box stays enabled but read-only in view mode,
                // so its value can still be read and selected.
                this.LevelTextBox.Enabled = hasSelectedMeasure;
                this.LevelTextBox.ReadOnly = !allowEdit;
            }

            if (this.FormulasGroupBox != null)
            {
                // The formulas group and grid are enabled by the selection alone, so formulas can
                // still be browsed in view mode. Edit rights come from ReadOnly and the Allow*
                // flags below.
                this.FormulasGroupBox.Enabled = hasSelectedMeasure;
            }

            if (this.FormulasDataGridView != null)
            {
                this.FormulasDataGridView.Enabled = hasSelectedMeasure;
                this.FormulasDataGridView.ReadOnly = !allowEdit;
                this.FormulasDataGridView.AllowUserToAddRows = allowEdit;
                this.FormulasDataGridView.AllowUserToDeleteRows = allowEdit;
                this.FormulasDataGridView.AllowDrop = allowEdit;
                this.FormulasDataGridView.EditMode = allowEdit
                    ? DataGridViewEditMode.EditOnEnter
                    : DataGridViewEditMode.EditProgrammatically;
            }

            this.ApplyAreaContextMenuEditMode();
        }

        /// <summary>
        /// Включает или отключает операции правил форматирования и списка
        /// формулы в зависимости от режима панели и выбранного показателя.
        /// </summary>
        private void ApplyAreaContextMenuEditMode()
        {
            if (this.addAxisFormatRuleMenuItem != null)
            {
                // Format rule commands depend on the mode alone. The formula commands below also
                // need a selected measure.
                this.addAxisFormatRuleMenuItem.Enabled = this.editMode;
            }

            if (this.editAxisFormatRuleMenuItem != null)
            {
                this.editAxisFormatRuleMenuItem.Enabled = this.editMode;
            }

            if (this.deleteAxisFormatRuleMenuItem != null)
            {
                this.deleteAxisFormatRuleMenuItem.Enabled = this.editMode;
            }

            if (this.moveAxisFormatRuleUpMenuItem != null)
            {
                this.moveAxisFormatRuleUpMenuItem.Enabled = this.editMode;
            }

            if (this.moveAxisFormatRuleDownMenuItem != null)
            {
                this.moveAxisFormatRuleDownMenuItem.Enabled = this.editMode;
            }

            bool hasSelectedMeasure = !string.IsNullOrWhiteSpace(this.currentFormMeasureIdnt);
            bool allowFormulaSelectionMenu = this.editMode && hasSelectedMeasure;

            if (this.openFormulaSelectionEditorMenuItem != null)
            {
                this.openFormulaSelectionEditorMenuItem.Enabled = allowFormulaSelectionMenu;
            }

            if (this.toggleFormulaHierarchyCalculationMenuItem != null)
            {
                this.toggleFormulaHierarchyCalculationMenuItem.Enabled = allowFormulaSelectionMenu;
            }

            if (this.deleteFormulaSelectionMenuItem != null)
            {
                this.deleteFormulaSelectionMenuItem.Enabled = allowFormulaSelectionMenu;
            }

            if (this.deleteFormulaMenuItem != null)
            {
                this.deleteFormulaMenuItem.Enabled = allowFormulaSelectionMenu;
            }

            if (this.moveFormulaUpMenuItem != null)
            {
                this.moveFormulaUpMenuItem.Enabled = allowFormulaSelectionMenu;
            }

            if (this.moveFormulaDownMenuItem != null)
            {
                this.moveFormulaDownMenuItem.Enabled = allowFormulaSelectionMenu;
            }
        }

        /// <summary>
        /// Обновить доступные операции области через элемент выбора операций области.
        /// </summary>
        /// <param name="gnOperation">Текущая операция области.</param>
        public void RefreshAvailableOperations(ZenviVoDicValue gnOperation)
        {
            this.AreaAvailableOperations.AvailableOperationsRefresh(gnOperation);
        }

        /// <summary>
        /// Инициализировать панель правил форматирования списка показателей области.
        /// </summary>
        private void ConfigureAreaFormatControls()
        {
            if (this.AreaDicListBox != null)
            {
                // ValName is the text shown; ValCode is what SelectedValue returns and what
                // RefreshAreaFormatControls matches against.
                this.AreaDicListBox.DisplayMember = "ValName";
                this.AreaDicListBox.ValueMember = "ValCode";
            }

            this.ConfigureAxisFormatRulesListView();
        }

        /// <summary>
        /// Инициализировать список осей X и Y области.
        /// </summary>
        private void ConfigureAxisFormatRulesListView()
        {
            if (this.AxisFormatRulesListView == null) return;

            this.AxisFormatRulesListView.View = System.Windows.Forms.View.Details;
            this.AxisFormatRulesListView.FullRowSelect = true;
            this.AxisFormatRulesListView.GridLines = true;
            this.AxisFormatRulesListView.MultiSelect = false;
            // Keeps the selected rule highlighted while focus is on the context menu.
            this.AxisFormatRulesListView.HideSelection = false;
            this.AxisFormatRulesListView.AllowDrop = true;

            // The menu and its items are created once; later calls reuse them instead of adding
            // duplicate items.
            if (this.axisFormatRulesContextMenuStrip == null)
            {
                this.axisFormatRulesContextMenuStrip = new System.Windows.Forms.ContextMenuStrip();

                this.addAxisFormatRuleMenuItem = new System.Windows.Forms.ToolStripMenuItem(
                    "Добавить правило форматирования",
                    null,
                    this.AddAxisFormatRuleMenuItem_Click);

                this.editAxisFormatRuleMenuItem = new System.Windows.Forms.ToolStripMenuItem(
                    "Редактировать правило форматирования",
                    null,
                    this.EditAxisFormatRuleMenuItem_Click);

                this.deleteAxisFormatRuleMenuItem = new System.Windows.Forms.ToolStripMenuItem(
                    "Удалить правило форматирования",
                    null,
                    this.DeleteAxisFormatRuleMenuItem_Click);

                this.moveAxisFormatRuleUpMenuItem = new System.Windows.Forms.ToolStripMenuItem(
                    "Переместить вверх",
                    null,
                    this.MoveAxisFormatRuleUpMenuItem_Click);

                this.moveAxisFormatRuleDownMenuItem = new System.Windows.Forms.ToolStripMenuItem(
                    "Переместить вниз",
                    null,
                    this.MoveAxisFormatRuleDownMenuItem_Click);

                this.axisFormatRulesContextMenuStrip.Items.Add(this.addAxisFormatRuleMenuItem);
                this.axisFormatRulesContextMenuStrip.Items.Add(this.editAxisFormatRuleMenuItem);
                this.axisFormatRulesContextMenuStrip.Items.Add(this.deleteAxisFormatRuleMenuItem);
                this.axisFormatRulesContextMenuStrip.Items.Add(new System.Windows.Forms.ToolStripSeparator());
                this.axisFormatRulesContextMenuStrip.Items.Add(this.moveAxisFormatRuleUpMenuItem);
                this.axisFormatRulesContextMenuStrip.Items.Add(this.moveAxisFormatRuleDownMenuItem);

                this.axisFormatRulesContextMenuStrip.Opening += this.AxisFormatRulesContextMenuStrip_Opening;
            }

            this.AxisFormatRulesListView.ContextMenuStrip = this.axisFormatRulesContextMenuStrip;
            // Each handler is removed before it is added, so repeated calls leave exactly one
            // subscription per event.
            this.AxisFormatRulesListView.DoubleClick -= this.AxisFormatRulesListView_DoubleClick;
            this.AxisFormatRulesListView.DoubleClick += this.AxisFormatRulesListView_DoubleClick;
            this.AxisFormatRulesListView.MouseDown -= this.AxisFormatRulesListView_MouseDown;
            this.AxisFormatRulesListView.MouseDown += this.AxisFormatRulesListView_MouseDown;
            this.AxisFormatRulesListView.MouseMove -= this.AxisFormatRulesListView_MouseMove;
            this.AxisFormatRulesListView.MouseMove += this.AxisFormatRulesListView_MouseMove;
            this.AxisFormatRulesListView.DragOver -= this.AxisFormatRulesListView_DragOver;
            this.AxisFormatRulesListView.DragOver += this.AxisFormatRulesListView_DragOver;
            this.AxisFormatRulesListView.DragDrop -= this.AxisFormatRulesListView_DragDrop;
            this.AxisFormatRulesListView.DragDrop += this.AxisFormatRulesListView_DragDrop;
        }

        /// <summary>
        /// Подставить правила формата области, выбрать словарь области
        /// и загрузить правила формата для выбранного словаря.
        /// </summary>
        private void RefreshAreaFormatControls()
        {
            // currentAreaFormatDicCode wins over the list's selection. The code is captured here
            // because rebinding below clears the selection. On first load the field is null and
            // whatever the list currently has selected is used.
            string selectedDicCode = this.currentAreaFormatDicCode ?? this.GetSelectedAreaFormatDictionaryCode();

            // While this flag is true, the SelectedIndexChanged and PropertyValueChanged events
            // raised by rebinding are ignored, so reloading never saves and never marks the grids
            // as changed. The finally block resets the flag to false, not to its previous value,
            // so this method must not run inside another suppressed section.
            this.suppressAreaFormatEvents = true;

            try
            {
                if (this.AreaDicListBox != null)
                {
                    // Clearing DataSource also resets DisplayMember, so the member names are
                    // assigned again before the list is bound.
                    this.AreaDicListBox.DataSource = null;
                    this.AreaDicListBox.DisplayMember = "ValName";
                    this.AreaDicListBox.ValueMember = "ValCode";

                    // The area's own Dictionaries list is bound, not a new list. With no area or
                    // no list, an empty list is bound so the selection logic below still runs.
                    List<ZenviVoDicValue> dictionaries = this.area != null && this.area.Dictionaries != null
                        ? this.area.Dictionaries
                        : new List<ZenviVoDicValue>();

                    this.AreaDicListBox.DataSource = dictionaries;

                    if (!string.IsNullOrWhiteSpace(selectedDicCode))
                    {
                        // A code that is not in the list leaves SelectedIndex at -1, which the
                        // next check handles.
                        this.AreaDicListBox.SelectedValue = selectedDicCode;
                    }

                    // Falls back to the first dictionary when nothing matched. With an empty list
                    // there is no selection, and the format grid ends up empty.
                    if (this.AreaDicListBox.SelectedIndex < 0 && dictionaries.Count > 0)
                    {
                        this.AreaDicListBox.SelectedIndex = 0;
                    }
                }

                // The dictionary format is loaded first because it reads the selection made above.
                // The format and the parameters both clear their pending flags, so any unsaved
                // edit on this tab is dropped by the reload.
                this.RefreshCurrentAreaDictionaryFormatFromSelection();
                this.RefreshAreaParametersPropertyGrid();
                this.RefreshAxisFormatRulesListView();
            }
            finally
            {
                this.suppressAreaFormatEvents = false;
            }
        }

        /// <summary>
        /// Кэшировать формат словаря, выбранного в панели словарей Area,
        /// и перенести его в таблицу свойств формата словаря.
        /// </summary>
        private void RefreshCurrentAreaDictionaryFormatFromSelection()
        {
            string selectedDicCode = this.GetSelectedAreaFormatDictionaryCode();
            // The code is remembered here so that a later save sends the edits under this code
            // even after the list selection has moved on.
            this.currentAreaFormatDicCode = selectedDicCode;

            ZenviVoArDicFormat format = null;

            if (this.area != null && !string.IsNullOrWhiteSpace(selectedDicCode))
            {
                // With an area and a selected dictionary but no stored format, a new empty format
                // is shown so one can be entered. With no area or no selected dictionary, format
                // stays null and the grid shows nothing.
                format = this.area.GetDicFormat(selectedDicCode);

                if (format == null)
                {
                    format = new ZenviVoArDicFormat();
                }
            }

            // The baseline and the grid object come from two separate calls. The save compares the
            // grid object against this baseline to decide whether anything needs sending.
            this.currentAreaDictionaryFormat = CloneAreaDictionaryFormat(format);

            if (this.ArDicPropertyGrid != null)
            {
                this.ArDicPropertyGrid.SelectedObject = CloneAreaDictionaryFormat(format);
            }

            // Loading a format is not an edit, so any pending change to the previously shown
            // format is discarded here.
            this.hasPendingAreaDictionaryFormatChanges = false;
        }

        /// <summary>
        /// Применить актуальные параметры области к таблице свойств формата области.
        /// </summary>
        private void RefreshAreaParametersPropertyGrid()
        {
            // Same pattern as the dictionary format: with no area the result is null and the grid
            // is empty; an area without stored parameters gets a new default object.
            ZenviVoAreaParameters parameters = this.area != null
                ? (this.area.AreaParameters ?? new ZenviVoAreaParameters())
                : null;

            // The baseline is kept apart from the object the grid edits; it comes from a separate
            // call.
            this.currentAreaParameters = CloneAreaFormatParameters(parameters);

            if (this.AreaPropertyGrid != null)
            {
                this.AreaPropertyGrid.SelectedObject = CloneAreaFormatParameters(parameters);
            }

            this.hasPendingAreaParametersChanges = false;
        }

        /// <summary>
        /// Возвращает код словаря, выбранного в списке словарей панели правил форматирования.
        /// </summary>
        /// <returns>Код словаря области или null.</returns>
        private string GetSelectedAreaFormatDictionaryCode()
        {
            if (this.AreaDicListBox == null) return null;

            ZenviVoDicValue selectedDictionary = this.AreaDicListBox.SelectedItem as ZenviVoDicValue;
            if (selectedDictionary != null)
            {
                return selectedDictionary.ValCode;
            }

            // Reached when SelectedItem is not a ZenviVoDicValue. Convert.ToString of a null
            // SelectedValue gives an empty string, not null, so callers test the result with
            // IsNullOrWhiteSpace.
            return Convert.ToString(this.AreaDicListBox.SelectedValue);
        }

        /// <summary>
        /// Обработать смену словаря области.
        /// Перед сменой словаря сохраняется ранее изменённый формат предыдущего словаря,
        /// затем правая таблица свойств получает формат для нового словаря.
        /// </summary>
        private void AreaDicListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Ignores selection changes caused by rebinding in RefreshAreaFormatControls and by
            // the refresh below.
            if (this.suppressAreaFormatEvents) return;

            // This save must run before the refresh below. At this point currentAreaFormatDicCode
            // still holds the previously selected code, so the pending edit is sent under the
            // dictionary it was made for. If the two calls were swapped, the refresh would load
            // the new dictionary and clear the pending flag first, and the edit would never be
            // sent.
            this.SaveCurrentAreaDictionaryFormatIfNeeded();

            // The flag is set only after the save, because SaveCurrentAreaDictionaryFormatIfNeeded
            // returns without sending anything while suppressAreaFormatEvents is true.
            this.suppressAreaFormatEvents = true;
            try
            {
                this.RefreshCurrentAreaDictionaryFormatFromSelection();
            }
            finally
            {
                this.suppressAreaFormatEvents = false;
            }
        }

        /// <summary>
        /// Отметить, что формат словаря области изменён.
        /// Сохранение выполняется при Leave или смене словаря.
        /// </summary>
        private void ArDicPropertyGrid_PropertyValueChanged(object s, PropertyValueChangedEventArgs e)
        {
            if (this.suppressAreaFormatEvents) return;

            // This only marks the change. The server call happens when the grid loses focus or
            // when another dictionary is selected.
            this.hasPendingAreaDictionaryFormatChanges = true;
        }

        /// <summary>
        /// Завершить редактирование формата словаря области.
        /// Отправляет на сервер только фактически измененный формат текущего словаря.
        /// </summary>
        private void ArDicPropertyGrid_Leave(object sender, EventArgs e)
        {
            // When the selection does not change, Leave is the only point at which edits to the
            // shown dictionary are sent.
            this.SaveCurrentAreaDictionaryFormatIfNeeded();
        }

        /// <summary>
        /// Отметить, что параметры области изменены.
        /// Сохранение выполняется при Leave.
        /// </summary>
        private void AreaPropertyGrid_PropertyValueChanged(object s, PropertyValueChangedEventArgs e)
        {
            if (this.suppressAreaFormatEvents) return;

            // This only marks the change; the parameters are sent when the grid loses focus.
            this.hasPendingAreaParametersChanges = true;
        }

        /// <summary>
        /// Завершить редактирование параметров области и сохранить их при необходимости.
        /// </summary>
        private void AreaPropertyGrid_Leave(object sender, EventArgs e)
        {
            this.SaveCurrentAreaParametersIfNeeded();
        }

        /// <summary>
        /// Отправить актуальный формат словаря одной операцией ChangeArea.
        /// </summary>
        private void SaveCurrentAreaDictionaryFormatIfNeeded()
        {
            // Any of these conditions ends the call without contacting the server and leaves the
            // pending flag as it is. View mode never sends, even if the flag was set earlier. The
            // suppressAreaFormatEvents check keeps a save from firing while the controls are being
            // reloaded.
            if (!this.editMode
                || this.suppressAreaFormatEvents
                || !this.hasPendingAreaDictionaryFormatChanges
                || this.area == null
                || string.IsNullOrWhiteSpace(this.area.ObjCode)
                || string.IsNullOrWhiteSpace(this.currentAreaFormatDicCode)
                || this.ArDicPropertyGrid == null)
            {
                return;
            }

            ZenviVoArDicFormat editedDictionaryFormat = this.ArDicPropertyGrid.SelectedObject as ZenviVoArDicFormat;
            // The comparison is against the baseline taken when the format was loaded. If the user
            // changed a value and then changed it back, nothing is sent.
            if (AreAreaDictionaryFormatsEqual(this.currentAreaDictionaryFormat, editedDictionaryFormat))
            {
                // When nothing differs, the grid object becomes the new baseline and the flag is
                // cleared without a server call.
                this.currentAreaDictionaryFormat = CloneAreaDictionaryFormat(editedDictionaryFormat);
                this.hasPendingAreaDictionaryFormatChanges = false;
                return;
            }

            JObject operationParms = new JObject();
            operationParms["dicCode"] = this.currentAreaFormatDicCode;
            // A missing or differently typed grid object is still sent, as an explicit JSON null
            // under dicFormat, rather than the key being left out.
            operationParms["dicFormat"] = editedDictionaryFormat != null ? JToken.FromObject(editedDictionaryFormat) : JValue.CreateNull();

            string operationCode = ZenviVoGnOperationsRegistrar.GetSetAreaDictionaryFormatOperationCode();
            ZenviVoOperationResult operationResult = this.ExecuteAreaOperationFromUi(operationCode, operationParms);
            // The baseline and the pending flag are updated only on a successful, non-cancelled
            // result. On failure or cancel the flag stays set, so the next Leave tries again. On a
            // dictionary switch, though, the refresh that follows clears the flag and reloads the
            // grid, so the edit is not kept. A null result changes nothing and shows no message.
            if (operationResult != null && operationResult.Success && !operationResult.IsCancelled)
            {
                this.currentAreaDictionaryFormat = CloneAreaDictionaryFormat(editedDictionaryFormat);
                this.hasPendingAreaDictionaryFormatChanges = false;
                this.NotifyDevelopmentOperationUiResult(operationCode, operationResult);
            }
            else if (operationResult != null && !operationResult.IsCancelled)
            {
                // A cancelled operation is never reported as an error.
                ShowOperationError(operationResult);
            }
        }
    }
}
