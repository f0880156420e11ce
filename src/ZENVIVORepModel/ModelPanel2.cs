/*
 * Hosts a Windows Forms user control with a Development tab and a Management tab, both working
 * against the development repository taken from the add-in globals. The constructor checks role
 * rights first; if they pass, it subscribes to operation-completion events, initialises both tabs
 * and runs a full refresh. ModelPanel_Refresh reloads the repository, refreshes the management
 * lists, and in Development regime also rebuilds the object tree and the object editor.
 * GetAiModelContext packs the current selection, role, dictionary parent node and selected
 * dictionary structure into an AIModelContext. Management initialisation re-wires handlers and
 * builds the table-data context menu.
 */
using ElveBex.AI;
using ElveBex.GeneralObjects;
using ElveBex.DraroTro;
using ElveBex.ZENVIVONavigator.GnArea;
using ElveBex.ZENVIVONavigator.GnDescription;
using ElveBex.ZENVIVONavigator.GnDictionary;
using ElveBex.ZENVIVONavigator.GnReport;
using ElveBex.ZENVIVONavigator.GnSheet;
using ElveBex.ZENVIVONavigator.GnTask;
using ElveBex.ZENVIVONavigator.Versions;
using ElveBex.Properties;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools.Excel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EXCEL = Microsoft.Office.Interop.Excel;
using Label = System.Windows.Forms.Label;
using ListViewItem = System.Windows.Forms.ListViewItem;
using Panel = System.Windows.Forms.Panel;
using SFile = System.IO.File;
using Workbook = Microsoft.Office.Interop.Excel.Workbook;

namespace ElveBex.ZENVIVORepModel
{
    public partial class ModelPanel2 : UserControl
    {
        private Label DevObjectRegime;
        private Label DevAreaRegime;
        private Label DevObjectStatusLabel;
        private System.Drawing.Font developmentBottomPanelLabelFont;
        private System.Drawing.Font developmentBottomPanelLabelHoverFont;
        private Control currentDevelopmentObjectControl;
        private GnAreaControl developmentAreaControl;
        private GnDescProperties developmentDescPropertiesControl;
        private GnSheetControl developmentSheetControl;
        private DictionaryControl developmentDictionaryControl;
        private GnReportControl developmentReportControl;
        private GnTaskControl developmentTaskControl;
        private Image developmentEditImage;
        private Image developmentSaveImage;
        private Image developmentUndoImage;
        private Image developmentSaveAllImage;
        private Image developmentUndoAllImage;
        private Image managementParameterEditorImage;
        private Image managementNewVersionImage;
        private Image managementSaveImage;
        /// <summary>
        /// Point size added to a file-action radio button's font when it is the active action; the
        /// regular and active fonts are kept per button in the two dictionaries declared further
        /// down.
        /// </summary>
        private const float ActiveFileActionFontSizeIncrease = 1f;
        private const int ExecuteButtonImageSize = 96;
        private TabControl ModelPanelTabControl;
        private TabPage DevelopmentTabPage;
        private TabPage ManagmentTabPage;
        private Panel DevBottomPanel;
        private ToolStrip DevelopmentToolStrip;
        private ToolStripButton DevEditSaveToolStripButton;
        private ToolStripButton DevSaveAllToolStripButton;
        private ToolStripButton DevUndoOperationToolStripButton;
        private ToolStripButton DevUndoAllOperationsToolStripButton;
        private ToolStripSeparator DevMainToolStripSeparator;
        private ToolStripButton DevAddBookToolStripButton;
        private ToolStripButton DevAddDictionaryToolStripButton;
        private SplitContainer DevelopmentSplitContainer;
        private SplitContainer DevGeneralObjectsSplitContainer;
        private System.Windows.Forms.GroupBox DevGeneralObjectsGroupBox;
        private System.Windows.Forms.GroupBox DevGnObjectsOperationsHistGroupBox;
        private SplitContainer VersionParametersAndOperationsSplitContainer;
        private VersionParametersUserControl VersionParametersUserControl;
        private GnTreeView2 DevelopmentGnTreeView;
        private ListView DevExecOperationsListView;
        private ToolStripSeparator DevSecondToolStripSeparator;
        private ToolStripButton SheetPreviewToolStripButton;
        private ToolStripButton SheetsPreviewToolStripButton;
        private ToolStripButton AreaPreviewToolStripButton;
        private ToolStripButton DevFormulaSearchToolStripButton;
        private ToolStrip ManagmenToolStrip;
        private ToolStripLabel VersionToolStripLabel;
        private ToolStripComboBox VersionStripComboBox;
        private ToolStripButton NewVersionToolStripButton;
        private ToolStripLabel PreviewToolStripLabel;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripButton ReloadToolStripButton;
        private ToolStripButton VersionEditorToolStripButton;
        private ToolStripButton RefreshModelToolStripButton;
        private ToolStripButton SaveDictionariesToStorageToolStripButton;
        private SplitContainer ManagSplitContainer;
        private SplitContainer VersFilesSplitContainer;
        private System.Windows.Forms.GroupBox VersParametersGroupBox;
        private ToolStripButton ParameterEditorToolStripButton;
        private SplitContainer TDataDictinarySplitContainer;
        private System.Windows.Forms.GroupBox TDataGroupBox;
        private System.Windows.Forms.GroupBox DictionaryGroupBox;
        private System.Windows.Forms.ListBox TDataListBox;
        private System.Windows.Forms.ListBox DictionaryListBox;
        private Panel versParameterTopPanel;
        private System.Windows.Forms.TextBox VersionNameTextBox;
        private Label VersionCodeLabel;
        private versionParametersEditor VersionParametersEditorMNG;
        private System.Windows.Forms.GroupBox FilesGroupBox;
        private Panel FilesTopPanel;
        private System.Windows.Forms.ComboBox VersionBaseComboBox;
        private RadioButton FileCloseRadioButton;
        private RadioButton FileSyncRadioButton;
        private RadioButton FileSaveRadioButton;
        private RadioButton FileCreateRadioButton;
        private RadioButton FileCreateFromRadioButton;
        private RadioButton FileOpenRadioButton;
        private System.Windows.Forms.Button ExecuteButton;
        private ToolTip ExecuteButtonToolTip;
        private System.Windows.Forms.GroupBox TaskGroupBox;
        private Label FilesPathLabel;
        private Panel FilesSelectionPanel;
        private Label FilesSelectAllLabel;
        private Label FilesClearSelectionLabel;
        private ListView FilesListView;
        private ColumnHeader WorkbookName;
        private ColumnHeader DicValue;
        private ColumnHeader Status;
        private ColumnHeader File;
        private ColumnHeader BaseFile;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripSeparator toolStripSeparator3;
        private ToolStripButton VersionCancelToolStripButton;
        private ToolStripSeparator toolStripSeparator4;

        /// <summary>
        /// Builds the context snapshot from panel state only: the selected tree object, the
        /// effective role, the system dictionary node from settings and the structure of the
        /// selected dictionary. Any missing piece becomes null rather than an error, and the
        /// Message field explains the gaps.
        /// </summary>
        public AIModelContext GetAiModelContext()
        {
            // Reads developmentGnValue once, so the target and the selected-dictionary code below
            // come from the same object.
            ZenviVoDicValue activeGeneralObject = developmentGnValue;
            ZenviVoOperationTarget target = null;

            if (activeGeneralObject != null)
            {
                // A target is produced only when an object is selected, and it always covers the
                // whole object.
                target = new ZenviVoOperationTarget
                {
                    ObjectType = ZenviVoGnOperationsRegistrar.GetObjectTypeKey((ZENVIVOGnTypes)activeGeneralObject.GetGnType()),
                    ObjectId = activeGeneralObject.GetGnCode(),
                    Scope = ZenviVoOperationTargetScope.WholeObject
                };
            }

            // The panel's own Role wins. If it is null, empty or whitespace, the client
            // parameters' role is used, guarded against a missing add-in or parameters object. If
            // both are unavailable, UserRole stays null.
            string role = Role;
            if (string.IsNullOrWhiteSpace(role)
                && Globals.ThisAddIn != null
                && Globals.ThisAddIn.ClntParameters != null)
                role = Globals.ThisAddIn.ClntParameters.Role;

            // The dictionary code from user settings names the tree node that acts as parent for
            // new user dictionaries. If the tree control itself is null, the lookup is skipped.
            string targetDictionaryCode = ElveBex.Properties.Settings.Default.DictionaryCode;
            ZenviVoDicValue dictionaryParentNode = DevelopmentGnTreeView != null
                ? DevelopmentGnTreeView.GetGN(targetDictionaryCode)
                : null;

            // Without that node, no creation parent is offered. ParentName falls back to the
            // node's code when its display name is blank, so it is never left empty while the node
            // exists.
            AICreationParentContext dictionaryCreationParent = dictionaryParentNode == null
                ? null
                : new AICreationParentContext
                {
                    OperationCode = ZenviVoGnOperationsRegistrar.GetCreateOperationCode(ZENVIVOGnTypes.UserDictionary),
                    ChildObjectType = ZenviVoGnOperationsRegistrar.GetObjectTypeKey(ZENVIVOGnTypes.UserDictionary),
                    ParentCode = dictionaryParentNode.GetGnCode(),
                    ParentObjectType = ZenviVoGnOperationsRegistrar.GetObjectTypeKey((ZENVIVOGnTypes)dictionaryParentNode.GetGnType()),
                    ParentName = string.IsNullOrWhiteSpace(dictionaryParentNode.ValName)
                        ? dictionaryParentNode.GetGnCode()
                        : dictionaryParentNode.ValName,
                    Source = "DevelopmentGnTreeView"
                };

            // Resolves which dictionary the selection belongs to. A UserDictionary uses its own
            // code. A DicAttribute or UserHierarchy uses Item2 of its first HierLinks entry. Any
            // other type, or empty or null links, leaves the code null. Example: an attribute
            // whose HierLinks[0] holds "D12" as Item2 yields "D12".
            string selectedDictionaryCode = null;
            if (activeGeneralObject != null)
            {
                int selectedType = activeGeneralObject.GetGnType();
                if (selectedType == Convert.ToInt32(ZENVIVOGnTypes.UserDictionary))
                    selectedDictionaryCode = activeGeneralObject.GetGnCode();
                else if ((selectedType == Convert.ToInt32(ZENVIVOGnTypes.DicAttribute)
                          || selectedType == Convert.ToInt32(ZENVIVOGnTypes.UserHierarchy))
                         && activeGeneralObject.HierLinks != null
                         && activeGeneralObject.HierLinks.Length > 0)
                    selectedDictionaryCode = activeGeneralObject.HierLinks[0].Item2;
            }

            AIDictionaryStructureContext selectedDictionary = null;
            ZenviVoDictionary dictionary;
            // Every link in the repository chain is null-checked before the lookup. A code not
            // present in the dictionary map, or mapped to null, leaves selectedDictionary null.
            if (!string.IsNullOrWhiteSpace(selectedDictionaryCode)
                && RepositoryDev != null
                && RepositoryDev.Model != null
                && RepositoryDev.Model.Dictionaries != null
                && RepositoryDev.Model.Dictionaries.TryGetValue(selectedDictionaryCode, out dictionary)
                && dictionary != null)
            {
                // Index is captured before nulls are filtered out, so it is the position in the
                // original list. For AttrList [a, null, b], the output has Index 0 for a and Index
                // 2 for b. A null AttrList or HierList produces an empty list, not null.
                selectedDictionary = new AIDictionaryStructureContext
                {
                    GnCode = selectedDictionaryCode,
                    Name = dictionary.ObjName,
                    FormulaIdent = dictionary.FormulaIdent,
                    Attributes = (dictionary.AttrList ?? new List<ZenviVoObjectAttributeHierarchy>())
                        .Select((attribute, index) => new { attribute, index })
                        .Where(item => item.attribute != null)
                        .Select(item => new AIDictionaryFieldContext
                        {
                            Index = item.index,
                            ObjCode = item.attribute.ObjCode,
                            Name = item.attribute.ObjName,
                            FullName = item.attribute.ObjFullName,
                            FormulaIdent = item.attribute.FormulaIdent,
                            ValueType = item.attribute.ObjectValType
                        }).ToList(),
                    Hierarchies = (dictionary.HierList ?? new List<ZenviVoObjectAttributeHierarchy>())
                        .Select((hierarchy, index) => new { hierarchy, index })
                        .Where(item => item.hierarchy != null)
                        .Select(item => new AIDictionaryFieldContext
                        {
                            Index = item.index,
                            ObjCode = item.hierarchy.ObjCode,
                            Name = item.hierarchy.ObjName,
                            FullName = item.hierarchy.ObjFullName,
                            FormulaIdent = item.hierarchy.FormulaIdent,
                            ValueType = item.hierarchy.ObjectValType
                        }).ToList()
                };
            }

            // ActiveModule and ActiveTab both follow Regime. RepositoryState is "loaded" only when
            // the repository and its model exist. Message gives priority to a missing dictionary
            // parent node; otherwise it carries a note when nothing is selected, and it is null
            // when both are present.
            return new AIModelContext
            {
                UserRole = role,
                ActiveModule = Regime == ZENVIVOModelRegime.Development
                    ? "ModelPanel2.Development"
                    : "ModelPanel2.Management",
                ActiveTab = Regime.ToString(),
                SelectedTarget = target,
                SelectedDictionary = selectedDictionary,
                DictionaryCreationParent = dictionaryCreationParent,
                RepositoryState = RepositoryDev != null && RepositoryDev.Model != null
                    ? "loaded"
                    : "not_loaded",
                Message = dictionaryCreationParent == null
                    ? "В дереве разработки не найден системный узел справочников."
                    : target == null
                        ? "В дереве разработки не выбран объект; это не мешает созданию справочника."
                        : null
            };
        }

        /// <summary>
        /// These field initialisers run before the constructor body and read
        /// Globals.ThisAddIn.RepositoryDev directly. The add-in and its repository must therefore
        /// exist before the panel is created; the registry line dereferences RepositoryDev and
        /// would throw otherwise.
        /// </summary>
        private ZENVIVORepository RepositoryDev = Globals.ThisAddIn.RepositoryDev;

        private ZenviVoOperationRegistry registryOperations = Globals.ThisAddIn.RepositoryDev.registryOperations;
        private Dictionary<ZENVIVOGnTypes, List<MenuItemConfig>> SetupGnMenu = new Dictionary<ZENVIVOGnTypes, List<MenuItemConfig>>();
        private ZENVIVOModelRegime Regime = ZENVIVOModelRegime.Development;
        /// <summary>
        /// Edit-mode flags are keyed by string with case-insensitive comparison, so "ab" and "AB"
        /// share one entry.
        /// </summary>
        private Dictionary<string, bool> GnEditMode = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        private string VersionCode { get; set; } = null;
        private string Role = null;
        private bool isModelPanelCloseScheduled = false;

        private ZenviVoDicValue developmentGnValue = null;
        /// <summary>
        /// Development view mode. SelectFormula forces it to ShowAreaAndObjects before navigating.
        /// </summary>
        private ZENVIVODevelopmentRegime DevRegime = ZENVIVODevelopmentRegime.ShowAreaAndObjects;
        private bool isFlushingDevelopmentAutoOperations = false;
        private bool managementTabSwitchApprovedOnDeselecting = false;
        private readonly object operationUiLifecycleSync = new object();
        /// <summary>
        /// Operation results awaiting UI handling, keyed by operation Guid and paired with a
        /// string. handledOperationUiResults records Guids that have already been processed.
        /// </summary>
        private readonly Dictionary<Guid, KeyValuePair<string, ZenviVoOperationResult>> pendingAiOperationUiResults = new Dictionary<Guid, KeyValuePair<string, ZenviVoOperationResult>>();
        private readonly HashSet<Guid> handledOperationUiResults = new HashSet<Guid>();
        private bool VersionEditMode = false;
        private ManagementVersionEditKind managementVersionEditKind = ManagementVersionEditKind.None;
        private bool isManagementVersionLoading = false;
        private ZenviVoDicValue managementEditedVersion = null;
        private string managementVersionJsonBeforeEdit = null;
        private bool isVersionBaseComboBoxLoading = false;
        private System.Drawing.Font filesSelectionRegularLabelFont = null;
        private System.Drawing.Font filesSelectionHoverLabelFont = null;
        private readonly Dictionary<RadioButton, System.Drawing.Font> fileActionRegularFonts = new Dictionary<RadioButton, System.Drawing.Font>();
        private readonly Dictionary<RadioButton, System.Drawing.Font> fileActionActiveFonts = new Dictionary<RadioButton, System.Drawing.Font>();
        private readonly Dictionary<Control, FilesControlAppearanceState> filesGroupBoxAppearanceBeforeLock = new Dictionary<Control, FilesControlAppearanceState>();
        private bool isFilesGroupBoxAppearanceCaptured = false;
        private bool isRefreshingManagementFilesList = false;
        private bool isUpdatingManagementFileChecks = false;
        private FlowLayoutPanel taskOperationsFlowLayoutPanel = null;
        private System.Drawing.Font taskRegularLabelFont = null;
        private System.Drawing.Font taskHoverLabelFont = null;
        private ContextMenuStrip tableDataContextMenuStrip = null;
        private ToolStripMenuItem tableDataOpenToolStripMenuItem = null;
        private ToolStripMenuItem tableDataLoadToolStripMenuItem = null;
        private ToolStripMenuItem tableDataSaveToolStripMenuItem = null;
        private ContextMenuStrip dictionaryContextMenuStrip = null;
        private ToolStripMenuItem dictionaryEditToolStripMenuItem = null;

        /// <summary>
        /// The order matters: rights are checked before any subscription or initialisation, so a
        /// panel scheduled for closing never hooks the static event and never builds its tabs.
        /// </summary>
        public ModelPanel2()
        {

            InitializeComponent();


            // RefreshRightsRefresh is called for the Development regime; a false result schedules
            // the panel to close and leaves it uninitialised.
            if (!RoleRightsRefresh(ZENVIVOModelRegime.Development))
            {
                ScheduleModelPanelClose();
                return;
            }

            // OperationCompleted is a static event, so it holds a reference to this control.
            // Unsubscribing on Disposed stops a disposed panel from receiving callbacks and from
            // being kept alive by the event.
            ZenviVoOperationManager.OperationCompleted += OperationManager_OperationCompleted;
            Disposed += (s, e) => ZenviVoOperationManager.OperationCompleted -= OperationManager_OperationCompleted;

            ZenviVoError err = new ZenviVoError();

            DevelopmentModelPanel_Init();

            ManagementModelPanel_Init();

            // The error object created above is replaced by the refresh result. Only a non-zero
            // ErrCode is reported to the user.
            err = ModelPanel_Refresh();

            if (err.ErrCode != 0)
                ZenviVoMessage.ZenviVoError(err, "ERROR");
        }


        /// <summary>
        /// обновление всех объектов в соответствии с параметрами и текущим режимом
        /// </summary>
        public ZenviVoError ModelPanel_Refresh()
        {
            // ErrMessage is filled by passing the field itself as the out argument of
            // ModelRefresh.
            ZenviVoError error = new ZenviVoError();

            error.ErrCode = ModelRefresh(out error.ErrMessage);

            // The management version, table and dictionary lists refresh even when the repository
            // reload failed.
            RefreshVersionParametersUserControl();
            RefreshManagementVersionsComboBox(null);
            RefreshManagementDataTablesList();
            RefreshManagementDictionariesList();
            // Tree, executed-operations list and object editor refresh only after a successful
            // reload in Development regime. ShowDevelopmentObjectControl replaces the error
            // object, so its result is what gets returned.
            if (error.ErrCode == 0 && Regime == ZENVIVOModelRegime.Development)
            {
                DevelopmentGnTreeView.GTVRefresh(true);
                RefreshDevelopmentExecutedOperationsView();
                ShowDevelopmentObjectControl(out error);
            }

            return error;
        }

        /// <summary>
        /// Navigates from an area code to one formula line. Blank AreaCode or MeasureIdnt makes it
        /// a no-op.
        /// </summary>
        public void SelectFormula(string AreaCode, string MeasureIdnt, int NumLine)
        {
            if (string.IsNullOrWhiteSpace(AreaCode) || string.IsNullOrWhiteSpace(MeasureIdnt))
                return;

            // The tab is switched only if the Development page is still in the tab control, and
            // Regime is set here directly.
            if (ModelPanelTabControl != null && DevelopmentTabPage != null && ModelPanelTabControl.TabPages.Contains(DevelopmentTabPage))
            {
                ModelPanelTabControl.SelectedTab = DevelopmentTabPage;
                Regime = ZENVIVOModelRegime.Development;
            }

            if (DevRegime != ZENVIVODevelopmentRegime.ShowAreaAndObjects)
                ApplyDevelopmentRegime(ZENVIVODevelopmentRegime.ShowAreaAndObjects);

            // Pending automatic development operations are committed before the tree selection
            // moves away from the current object.
            CommitPendingDevelopmentAutoOperationsBeforeToolStripAction();

            // Stops if no tree node carries the area code, leaving developmentGnValue as it was.
            if (!TrySelectDevelopmentTreeNodeByGnCode(AreaCode))
                return;

            // developmentGnValue is overwritten before the null check, so a failed lookup leaves
            // the panel with no current object.
            developmentGnValue = FindGeneralValueByCode(AreaCode);
            if (developmentGnValue == null)
                return;

            int typeValue = developmentGnValue.GetGnType();
            // Only objects whose type code is 9 or 16 continue; all other types end the navigation
            // after the tree selection.
            if (typeValue != 9 && typeValue != 16)
                return;

            ZenviVoError error = new ZenviVoError();
            // Loads the object's elements before the editor is shown. A load error is reported and
            // the editor is not rebuilt.
            error.ErrCode = RepositoryDev.Model.General.GnElementsLoadOpn(developmentGnValue, out error.ErrMessage);
            if (error.ErrCode != 0)
            {
                ZenviVoMessage.ZenviVoError(error, "ERROR");
                return;
            }

            ShowDevelopmentObjectControl(out error);
            if (error != null && error.ErrCode != 0)
            {
                ZenviVoMessage.ZenviVoError(error, "ERROR");
                return;
            }

            // Uses the currently shown control when it is an area control, and otherwise falls
            // back to the stored developmentAreaControl.
            GnAreaControl areaControl = currentDevelopmentObjectControl as GnAreaControl;
            if (areaControl == null)
                areaControl = developmentAreaControl;

            if (areaControl != null)
                areaControl.SelectFormula(MeasureIdnt, NumLine);
        }

        /// <summary>
        /// Masking with Keys.KeyCode drops modifier bits, so Shift+Esc or Ctrl+Esc also cancel
        /// version editing. Returning true marks the key as handled so it goes no further.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if ((keyData & Keys.KeyCode) == Keys.Escape && VersionEditMode)
            {
                CancelManagementVersionEditMode();
                return true;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Applies the same Escape check on the dialog-key path. Whichever path sees the key first
        /// cancels the edit and consumes it.
        /// </summary>
        protected override bool ProcessDialogKey(Keys keyData)
        {
            if ((keyData & Keys.KeyCode) == Keys.Escape && VersionEditMode)
            {
                CancelManagementVersionEditMode();
                return true;
            }

            return base.ProcessDialogKey(keyData);
        }

        /// <summary>
        /// Returns the reload's code unchanged, with 0 meaning success. Only on success and in
        /// Development regime is the tree rebound to the repository with the client's language
        /// ident and today's date.
        /// </summary>
        private int ModelRefresh(out string errMessage)
        {
            errMessage = null;
            int iRet;


            if ((iRet = RepositoryDev.Repository_ReLoad(out errMessage)) == 0)
            {
                if (Regime == ZENVIVOModelRegime.Development)
                    DevelopmentGnTreeView.SetModel(RepositoryDev, Globals.ThisAddIn.ClntParameters.GetLangugeIdnt(), DateTime.Today);
            }



            return iRet;
        }



        /// <summary>
        /// Each handler is removed before it is added, so running this method more than once still
        /// leaves exactly one subscription per event.
        /// </summary>
        private void ManagementModelPanel_Init()
        {
            // Toolbar images are captured first, because the save image is derived from the
            // parameter editor button's image.
            EnsureManagementToolStripImages();

            if (this.VersionStripComboBox != null)
            {
                // DropDownList stops free text, so the selection always matches one of the listed
                // versions.
                this.VersionStripComboBox.ComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
                this.VersionStripComboBox.SelectedIndexChanged -= VersionStripComboBox_SelectedIndexChanged;
                this.VersionStripComboBox.SelectedIndexChanged += VersionStripComboBox_SelectedIndexChanged;
            }

            if (this.VersionBaseComboBox != null)
            {
                this.VersionBaseComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
                // OwnerDrawFixed draws nothing on its own; the DrawItem handler wired below paints
                // the items, and the appearance refresh runs after wiring.
                this.VersionBaseComboBox.DrawMode = DrawMode.OwnerDrawFixed;
                this.VersionBaseComboBox.FlatStyle = FlatStyle.Flat;
                this.VersionBaseComboBox.SelectedIndexChanged -= VersionBaseComboBox_SelectedIndexChanged;
                this.VersionBaseComboBox.SelectedIndexChanged += VersionBaseComboBox_SelectedIndexChanged;
                this.VersionBaseComboBox.EnabledChanged -= VersionBaseComboBox_EnabledChanged;
                this.VersionBaseComboBox.EnabledChanged += VersionBaseComboBox_EnabledChanged;
                this.VersionBaseComboBox.DrawItem -= VersionBaseComboBox_DrawItem;
                this.VersionBaseComboBox.DrawItem += VersionBaseComboBox_DrawItem;
                RefreshVersionBaseComboBoxAppearance();
            }

            if (this.ParameterEditorToolStripButton != null)
            {
                this.ParameterEditorToolStripButton.Click -= ParameterEditorToolStripButton_Click;
                this.ParameterEditorToolStripButton.Click += ParameterEditorToolStripButton_Click;
            }

            if (this.NewVersionToolStripButton != null)
            {
                this.NewVersionToolStripButton.Click -= NewVersionToolStripButton_Click;
                this.NewVersionToolStripButton.Click += NewVersionToolStripButton_Click;
            }

            if (this.VersionCancelToolStripButton != null)
            {
                this.VersionCancelToolStripButton.Click -= VersionCancelToolStripButton_Click;
                this.VersionCancelToolStripButton.Click += VersionCancelToolStripButton_Click;
            }

            if (this.VersionEditorToolStripButton != null)
            {
                this.VersionEditorToolStripButton.Click -= VersionEditorToolStripButton_Click;
                this.VersionEditorToolStripButton.Click += VersionEditorToolStripButton_Click;
            }

            if (this.RefreshModelToolStripButton != null)
            {
                this.RefreshModelToolStripButton.Click -= RefreshModelToolStripButton_Click;
                this.RefreshModelToolStripButton.Click += RefreshModelToolStripButton_Click;
            }

            if (this.SaveDictionariesToStorageToolStripButton != null)
            {
                // Forced visible and kept out of the overflow menu, whatever the designer settings
                // are.
                this.SaveDictionariesToStorageToolStripButton.Visible = true;
                this.SaveDictionariesToStorageToolStripButton.Overflow = ToolStripItemOverflow.Never;
                this.SaveDictionariesToStorageToolStripButton.Click -= SaveDictionariesToStorageToolStripButton_Click;
                this.SaveDictionariesToStorageToolStripButton.Click += SaveDictionariesToStorageToolStripButton_Click;
            }

            if (this.VersionParametersEditorMNG != null)
            {
                this.VersionParametersEditorMNG.CancelEditRequested -= VersionParametersEditorMNG_CancelEditRequested;
                this.VersionParametersEditorMNG.CancelEditRequested += VersionParametersEditorMNG_CancelEditRequested;
            }

            InitializeFilesGroupBoxButtons();
            InitializeManagementDataTablesListBox();
            InitializeManagementDictionaryListBox();

            // Deselecting, Selecting and Selected are all hooked so the tab switch can be approved
            // or vetoed before it happens and then reacted to afterwards.
            if (ModelPanelTabControl != null)
            {
                ModelPanelTabControl.Deselecting -= ModelPanelTabControl_Deselecting;
                ModelPanelTabControl.Deselecting += ModelPanelTabControl_Deselecting;
                ModelPanelTabControl.Selecting -= ModelPanelTabControl_Selecting;
                ModelPanelTabControl.Selecting += ModelPanelTabControl_Selecting;
                ModelPanelTabControl.Selected -= ModelPanelTabControl_Selected;
                ModelPanelTabControl.Selected += ModelPanelTabControl_Selected;
            }

            EnsureTaskOperationsPanel();
            RefreshManagementTaskLabels();
            // Initialisation ends outside version edit mode, with no edited version.
            SetManagementVersionEditMode(ManagementVersionEditKind.None, null);

        }

        /// <summary>
        /// Takes the designer-assigned images from the two buttons, using null when a button is
        /// missing. The save image comes from the "dev_save" resource, with the parameter editor
        /// image passed as the second argument.
        /// </summary>
        private void EnsureManagementToolStripImages()
        {
            managementParameterEditorImage = ParameterEditorToolStripButton != null ? ParameterEditorToolStripButton.Image : null;
            managementNewVersionImage = NewVersionToolStripButton != null ? NewVersionToolStripButton.Image : null;
            managementSaveImage = GetDevelopmentToolStripResourceImage("dev_save", managementParameterEditorImage);
        }


        /// <summary>
        /// Items are bound by their ValCode and ValName properties. The MouseDown handler is
        /// re-wired without being duplicated.
        /// </summary>
        private void InitializeManagementDataTablesListBox()
        {
            if (TDataListBox == null)
                return;

            TDataListBox.ValueMember = "ValCode";
            TDataListBox.DisplayMember = "ValName";
            TDataListBox.MouseDown -= TDataListBox_MouseDown;
            TDataListBox.MouseDown += TDataListBox_MouseDown;

            // The menu and its items are built only once, guarded by the null check, so repeated
            // calls do not add duplicate entries or handlers.
            if (tableDataContextMenuStrip == null)
            {
                tableDataContextMenuStrip = new ContextMenuStrip();
                tableDataContextMenuStrip.Opening += TableDataContextMenuStrip_Opening;

                tableDataOpenToolStripMenuItem = new ToolStripMenuItem("Открыть табличные данные");
                tableDataOpenToolStripMenuItem.Click += TableDataOpenToolStripMenuItem_Click;

                tableDataLoadToolStripMenuItem = new ToolStripMenuItem("Загрузить табличные данные");

                tableDataSaveToolStripMenuItem = new ToolStripMenuItem("Сохранить табличные данные");
                tableDataSaveToolStripMenuItem.Click += TableDataSaveToolStripMenuItem_Click;

                tableDataContextMenuStrip.Items.Add(tableDataOpenToolStripMenuItem);
                tableDataContextMenuStrip.Items.Add(tableDataLoadToolStripMenuItem);
                tableDataContextMenuStrip.Items.Add(tableDataSaveToolStripMenuItem);
            }

            // The same menu instance is attached on every call.
            TDataListBox.ContextMenuStrip = tableDataContextMenuStrip;
        }
    }
}
