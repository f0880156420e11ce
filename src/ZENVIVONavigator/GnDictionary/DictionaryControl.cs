/*
 * Shows one dictionary for viewing or editing: a description header, a value list with an optional
 * hierarchy tree beside it, an operations panel, a storage status label and a filtered property
 * grid of the dictionary's settings. DictionaryControl_Refresh resolves CurrentDic from GnDV in
 * FModel.Model.Dictionaries, creating an in-memory entry for a new object. RedrawDicValuesListView
 * then gets value keys from memory, a saved selection or a hierarchy, builds
 * DictionaryValueViewRow records, and fills both the tree and the list from those same rows.
 * Selection and scroll position are mirrored between tree and list under the isSyncingSelection
 * and isSyncingScroll guards, with native message hooks queueing the scroll sync. Property grid
 * edits are only marked pending, then saved through an operation when the grid loses focus, judged
 * against a JSON snapshot; operation results travel up the parent chain by reflection.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ElveBex.GeneralObjects;
using ElveBex.DraroTro;
using ElveBex.ZENVIVONavigator.GnDescription;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

#endregion

namespace ElveBex.ZENVIVONavigator.GnDictionary;

/// <summary>
/// The constructor must run InitializeComponent before ConfigureControls and SubscribeEvents,
/// because both of them work on the controls that InitializeComponent creates.
/// </summary>
public class DictionaryControl : UserControl
{
    /// <summary>
    /// The code text heads the fixed first list column in CreateDicValuesColumns, and the name text
    /// heads the tree panel label.
    /// </summary>
    private const string DefaultCodeColumnName = "Код";
    private const string DefaultNameColumnName = "Наименование";
    /// <summary>
    /// UpdateDictionaryStorageStatus picks exactly one of these four texts for the status label
    /// from the structure-prepared flag, the tables-configured flag and whether GnDV is still in
    /// the New state.
    /// </summary>
    private const string TablesConfiguredStatusText =
        "Описание структуры сформировано; физические таблицы настроены";
    private const string StructurePreparedStatusText =
        "Описание структуры сформировано; физические таблицы будут созданы при сохранении";
    private const string StructureNotPreparedStatusText =
        "Описание структуры не сформировано";
    private const string TablesNotConfiguredStatusText =
        "Описание структуры сформировано; физические таблицы не настроены";
    /// <summary>
    /// Standard Windows message identifiers for vertical scroll, mouse wheel and key down;
    /// ControlMessageHook calls its callback after the control has handled any of them, so that the
    /// other view can follow the scroll.
    /// </summary>
    private const int WM_VSCROLL = 0x0115;
    private const int WM_MOUSEWHEEL = 0x020A;
    private const int WM_KEYDOWN = 0x0100;
    /// <summary>
    /// Each hook is created when its control's handle is created and released when that handle is
    /// destroyed, so the field is null whenever its control has no native handle.
    /// </summary>
    private ControlMessageHook dicValuesTreeViewHook;
    private ControlMessageHook dicValuesListViewHook;
    /// <summary>
    /// Holds one image that is 1 pixel wide and rowHeight tall; a details-view ListView makes its
    /// rows at least as tall as its small images, which lines list rows up with tree ItemHeight.
    /// </summary>
    private ImageList dicValuesRowHeightImageList;
    private ZenviVoFullModel FModel;

    private GnDescriptionControl DictionaryGnDescriptionControl;
    private SplitContainer DictionarySplitContainer;
    private SplitContainer DicPanel1splitContainer2;
    private AvailableOperations DictionaryAvailableOperations;
    private Panel DicPanel1TopHierPanel;
    private CheckBox HierarchyCheckBox;
    private ComboBox SavedSelectionComboBox;
    private CheckBox SavedSelectionCheckBox;
    private ListView DicValuesListView;
    private TreeView DicValuesTreeView;
    private SplitContainer DicValuesMainSplitContainer;
    private Panel DicValuesTreePanel;
    private Panel DicValuesTreeHeaderPanel;
    private Label DicValuesTreeHeaderLabel;
    private PropertyGrid DictionaryPropertyGrid;
    private GroupBox HierarchyGroupBox;
    private ComboBox HierarchyComboBox;
    private GroupBox SavedSelectionGroupBox;

    /// <summary>
    /// The setter goes through ApplyEditMode, so changing the mode also updates the description
    /// control and rebuilds the property grid wrapper with the matching read-only flag.
    /// </summary>
    public bool EditMode
    {
        get => _editMode;
        set => ApplyEditMode(value);
    }

    /// <summary>
    /// Every redraw rebuilds this list; each row's RowIndex equals its position, and both the tree
    /// nodes and the list items point back to these rows through their Tag.
    /// </summary>
    private readonly List<DictionaryValueViewRow> dicValueRows = new();
    /// <summary>
    /// Maps ValCode to tree node with ordinal comparison; it is only filled while the hierarchy
    /// tree is visible and is used to attach children to parents and to select a value by code.
    /// </summary>
    private readonly Dictionary<string, TreeNode> dicValueNodesByCode =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Lets SyncListViewToTreeView go from the tree's top node to the list row that should become
    /// the list's top item.
    /// </summary>
    private readonly Dictionary<TreeNode, int> dicValueNodeToRowIndex = new();
    /// <summary>
    /// While set, selection changes made by code are not echoed back by the other view's selection
    /// handler.
    /// </summary>
    private bool isSyncingSelection = false;
    private bool isSyncingScroll = false;
    private ZenviVoDicValue GnDV = null;
    private ZenviVoDictionary CurrentDic = null;
    private bool _editMode = false;
    private bool isDictionaryStructurePrepared = false;
    /// <summary>
    /// Starts true, so the status call in ConfigureControls shows the structure-not-prepared text
    /// until the first redraw sets real values.
    /// </summary>
    private bool isDictionaryTablesConfigured = true;
    private Label DictionaryTablesStatusLabel = null;
    /// <summary>
    /// Set while the grid's SelectedObject is being replaced, so that PropertyValueChanged raised
    /// during that assignment does not mark a pending edit.
    /// </summary>
    private bool _isUpdatingDictionaryPropertyGrid = false;
    private bool _isSavingDictionaryPropertyChanges = false;
    private bool _hasPendingDictionaryPropertyChanges = false;
    /// <summary>
    /// Set while the saved selection combo is being refilled, so its SelectedIndexChanged handler
    /// does not redraw the list once for every intermediate index.
    /// </summary>
    private bool _isUpdatingSavedSelectionComboBox = false;
    /// <summary>
    /// JSON of CurrentDic as it was after the last load or successful save;
    /// SaveDictionaryPropertyChangesIfNeeded compares against it, and it is also sent as the old
    /// value.
    /// </summary>
    private string dictionaryPropertiesJsonBeforeEdit = null;
    private IContainer components = null;

    /// <summary>
    /// The ItemHeight is set after ConfigureControls has built the row-height image list, and
    /// DictionaryControl_Refresh runs last, after every event handler is attached.
    /// </summary>
    public DictionaryControl(ZenviVoFullModel FModel, bool editMode = true, ZenviVoDicValue GnDV = null)
    {
        InitializeComponent();

        this.FModel = FModel;
        ConfigureControls();
        SubscribeEvents();
        // This keeps the tree ItemHeight equal to the list row height that ConfigureControls set.
        DicValuesTreeView.ItemHeight = dicValuesRowHeightImageList.ImageSize.Height;
        // Any error returned by the first load is shown through ZenviVoMessage instead of being
        // thrown from the constructor.
        DictionaryControl_Refresh(out var Err, editMode, GnDV);
        if (Err.ErrCode != 0) ZenviVoMessage.ZenviVoError(Err);
    }

    /// <summary>
    /// Resets the pending-edit flags and binds CurrentDic to GnDV. It then reinitialises the
    /// description control, refills and clears both filters, redraws the values and rebuilds the
    /// grid. Finally it snapshots CurrentDic and refreshes the operations list. Err is whatever
    /// RedrawDicValuesListView returns.
    /// </summary>
    public void DictionaryControl_Refresh(out ZenviVoError Err, bool EditMode = true, ZenviVoDicValue GnDV = null)
    {
        this.EditMode = EditMode;
        this.GnDV = GnDV;
        _hasPendingDictionaryPropertyChanges = false;
        _isSavingDictionaryPropertyChanges = false;

        if (this.GnDV != null)
        {
            // When the model has no dictionary under this ValCode, an empty one is created and
            // stored there, so later lookups by the same code find this same instance.
            if (!FModel.Model.Dictionaries.TryGetValue(this.GnDV.ValCode, out CurrentDic))
            {
                CurrentDic = new ZenviVoDictionary
                {
                    ObjCode = this.GnDV.ValCode
                };
                FModel.Model.Dictionaries[this.GnDV.ValCode] = CurrentDic;
            }
        }
        else
        {
            // A new object gets a code from the temporary sequence and five empty AttrVals slots;
            // GetDictionaryObjectForDescription reads slots 0 to 3. It is also given no hierarchy
            // links and the New state, which makes IsNewUnsavedDictionary true so its values are
            // read from memory.
            this.GnDV = new ZenviVoDicValue
            {
                ValCode = Convert.ToString(Globals.ThisAddIn.GetTemporySequenceForObject()),
                AttrVals = new object[5],
                HierLinks = Array.Empty<(bool, string, long)>(),
                State = ZenviVoGnObjState.New,
                IsTablesConfigured = false
            };
            // The matching dictionary is created already loaded and with its structure marked
            // prepared, and it is registered in the model under the same temporary code.
            CurrentDic = new ZenviVoDictionary
            {
                ObjCode = this.GnDV.ValCode,
                IsLoaded = true,
                IsStructureDescriptionPrepared = true
            };
            FModel.Model.Dictionaries[this.GnDV.ValCode] = CurrentDic;
        }

        DictionaryGnDescriptionControl.InitializeFromObject(FModel, GetDictionaryObjectForDescription(), this.EditMode);
        DictionaryGnDescriptionControl.SetEditableMode(this.EditMode);
        DictionaryGnDescriptionControl.TrySyncEditableModeFromParent();

        // Both filters are reset to unchecked with no item selected; UpdateFilterControlState then
        // disables the combos and collapses the tree panel before the redraw.
        FillHierarchyComboBox();
        FillSavedSelectionComboBox();
        HierarchyCheckBox.Checked = false;
        SavedSelectionCheckBox.Checked = false;
        HierarchyComboBox.SelectedIndex = -1;
        SavedSelectionComboBox.SelectedIndex = -1;
        UpdateFilterControlState();

        // The snapshot is taken after the redraw, so whatever the redraw's NormalizeValueStructure
        // call leaves in CurrentDic becomes the baseline and does not count as a user edit.
        Err = RedrawDicValuesListView();
        SetDictionaryPropertyGridSelectedObject();
        dictionaryPropertiesJsonBeforeEdit = SerializeDictionaryForUndo(CurrentDic);
        DictionaryAvailableOperations.AvailableOperationsRefresh(this.GnDV);
        UpdateEditValuesOperationAvailability();
    }

    /// <summary>
    /// The null checks let this setter run even when the child controls are absent. The grid
    /// wrapper is rebuilt rather than refreshed because its read-only flag is fixed when the
    /// wrapper is constructed.
    /// </summary>
    private void ApplyEditMode(bool editMode)
    {
        _editMode = editMode;

        if (DictionaryGnDescriptionControl != null)
        {
            DictionaryGnDescriptionControl.SetEditableMode(editMode);
            DictionaryGnDescriptionControl.TrySyncEditableModeFromParent();
        }

        if (DictionaryPropertyGrid != null)
        {
            SetDictionaryPropertyGridSelectedObject();
            DictionaryPropertyGrid.Refresh();
        }

    }

    /// <summary>
    /// Flushes any pending grid edit first and then lets the description control flush its own
    /// edits, so a toolstrip action works on saved data.
    /// </summary>
    public void CommitPendingChangesBeforeDevelopmentToolStripAction()
    {
        SaveDictionaryPropertyChangesIfNeeded();
        DictionaryGnDescriptionControl?.CommitPendingChangesBeforeDevelopmentToolStripAction();
    }

    /// <summary>
    /// Returns false for operations other than the three saved-selection ones, or when inputData is
    /// null. The add operation only needs gnCode. Edit and delete also get the selected selection
    /// and its identifier, with FormulaIdent preferred over ObjCode. With nothing selected, both
    /// keys are removed so that earlier values do not carry over.
    /// </summary>
    private bool PrepareDevelopmentOperationInput(string operationCode, JObject inputData)
    {
        if (!IsSavedSelectionOperationCode(operationCode) ||
            inputData == null)
            return false;

        if (GnDV != null)
            inputData["gnCode"] = GnDV.GetGnCode();

        if (string.Equals(
                operationCode,
                ZenviVoGnOperationsRegistrar.GetAddSavedSelectionOperationCode(),
                StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var selection = GetSelectedSavedSelection();
        if (selection != null)
        {
            var selectionIdentificator = !string.IsNullOrWhiteSpace(selection.FormulaIdent)
                ? selection.FormulaIdent
                : selection.ObjCode;
            if (!string.IsNullOrWhiteSpace(selectionIdentificator))
                inputData["selectionIdentificator"] = selectionIdentificator;
            inputData["selection"] = JToken.FromObject(selection);
        }
        else
        {
            inputData.Remove("selectionIdentificator");
            inputData.Remove("selection");
        }

        return true;
    }

    /// <summary>
    /// Compared without regard to case against the codes from ZenviVoGnOperationsRegistrar, so
    /// "ADD" and "add" style variants match alike.
    /// </summary>
    private static bool IsSavedSelectionOperationCode(string operationCode)
    {
        return string.Equals(operationCode, ZenviVoGnOperationsRegistrar.GetAddSavedSelectionOperationCode(),
                   StringComparison.OrdinalIgnoreCase) ||
               string.Equals(operationCode, ZenviVoGnOperationsRegistrar.GetEditSavedSelectionOperationCode(),
                   StringComparison.OrdinalIgnoreCase) ||
               string.Equals(operationCode, ZenviVoGnOperationsRegistrar.GetDeleteSavedSelectionOperationCode(),
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Wraps CurrentDic so the grid shows only the allowed properties, and makes them read-only
    /// when EditMode is off; a null CurrentDic clears the grid.
    /// </summary>
    private void SetDictionaryPropertyGridSelectedObject()
    {
        if (DictionaryPropertyGrid == null)
            return;

        _isUpdatingDictionaryPropertyGrid = true;
        try
        {
            DictionaryPropertyGrid.SelectedObject = CurrentDic != null
                ? new DictionaryPropertyGridWrapper(CurrentDic, !EditMode)
                : null;
        }
        finally
        {
            _isUpdatingDictionaryPropertyGrid = false;
        }
    }

    /// <summary>
    /// Only marks the edit as pending; nothing is saved until the grid loses focus. Changes made
    /// while refreshing, outside edit mode or for a dictionary that is not a user dictionary are
    /// ignored.
    /// </summary>
    private void DictionaryPropertyGrid_PropertyValueChanged(object s, PropertyValueChangedEventArgs e)
    {
        if (_isUpdatingDictionaryPropertyGrid || !_editMode || !IsEditableUserDictionary())
            return;

        _hasPendingDictionaryPropertyChanges = true;
    }

    /// <summary>
    /// The save is deferred with BeginInvoke so it runs after focus has settled; the deferred check
    /// then skips the save if focus is still anywhere inside the grid, for example in its in-place
    /// editor.
    /// </summary>
    private void DictionaryPropertyGrid_Leave(object sender, EventArgs e)
    {
        BeginInvoke(new Action(SaveDictionaryPropertyChangesIfNeededAfterFocusLost));
    }

    /// <summary>
    /// Both Leave and LostFocus queue the same deferred call; the guards in
    /// SaveDictionaryPropertyChangesIfNeeded decide whether a second call finds anything to send.
    /// </summary>
    private void DictionaryPropertyGrid_LostFocus(object sender, EventArgs e)
    {
        BeginInvoke(new Action(SaveDictionaryPropertyChangesIfNeededAfterFocusLost));
    }

    private void SaveDictionaryPropertyChangesIfNeededAfterFocusLost()
    {
        if (IsDisposed || DictionaryPropertyGrid == null || DictionaryPropertyGrid.ContainsFocus)
            return;

        SaveDictionaryPropertyChangesIfNeeded();
    }

    /// <summary>
    /// Every guard must pass: edit mode on, no grid refresh or save in progress, a pending edit, a
    /// user dictionary, and a non-empty GnDV code. If the JSON equals the baseline, for example an
    /// edit that was typed and then reverted, the flag is cleared and no operation starts.
    /// </summary>
    private void SaveDictionaryPropertyChangesIfNeeded()
    {
        if (!_editMode ||
            _isUpdatingDictionaryPropertyGrid ||
            _isSavingDictionaryPropertyChanges ||
            !_hasPendingDictionaryPropertyChanges ||
            !IsEditableUserDictionary() ||
            CurrentDic == null ||
            GnDV == null ||
            string.IsNullOrWhiteSpace(GnDV.ValCode))
            return;

        var currentPropertiesJson = SerializeDictionaryForUndo(CurrentDic);
        if (string.Equals(dictionaryPropertiesJsonBeforeEdit, currentPropertiesJson, StringComparison.Ordinal))
        {
            _hasPendingDictionaryPropertyChanges = false;
            return;
        }

        // Blocks any nested save call that is raised while StartFromUi runs; the finally clears it
        // even if the operation throws.
        _isSavingDictionaryPropertyChanges = true;
        try
        {
            // Built without a UI service, and targeted at the whole user-dictionary object
            // identified by GnDV.ValCode.
            var operationManager = new ZenviVoOperationManager(
                Globals.ThisAddIn.RepositoryDev.registryOperations,
                (IMShOperationUiService)null,
                Globals.ThisAddIn.RepositoryDev);
            var target = new ZenviVoOperationTarget
            {
                ObjectType = ZenviVoGnOperationsRegistrar.GetObjectTypeKey(ZENVIVOGnTypes.UserDictionary),
                ObjectId = GnDV.ValCode,
                Scope = ZenviVoOperationTargetScope.WholeObject
            };
            // The clone has DicOrig nulled, which is the same shape SerializeDictionaryForUndo
            // produces, so the new and old values sent in inputData can be compared directly.
            var dictionaryProperties = CurrentDic.Clone();
            dictionaryProperties.DicOrig = null;
            var inputData = new JObject
            {
                ["gnCode"] = GnDV.ValCode,
                ["dictionaryProperties"] = JToken.FromObject(dictionaryProperties),
                ["oldDictionaryPropertiesJson"] =
                    dictionaryPropertiesJsonBeforeEdit ?? SerializeDictionaryForUndo(CurrentDic)
            };

            var result = operationManager.StartFromUi(
                ZenviVoGnOperationsRegistrar.GetEditDictionaryPropertiesOperationCode(),
                target,
                inputData,
                "UI",
                null);
            // On success the flag is cleared and the baseline is moved to the saved state before
            // the parents are told. A cancelled run changes nothing, so the pending flag stays set
            // and the next focus loss tries again. A failure that was not cancelled shows the
            // error and also leaves the flag set.
            if (result is { Success: true, IsCancelled: false })
            {
                _hasPendingDictionaryPropertyChanges = false;
                dictionaryPropertiesJsonBeforeEdit = SerializeDictionaryForUndo(CurrentDic);
                NotifyDevelopmentOperationUiResult(
                    ZenviVoGnOperationsRegistrar.GetEditDictionaryPropertiesOperationCode(),
                    result);
                return;
            }

            if (result is { IsCancelled: false })
                ShowOperationError(result);
        }
        finally
        {
            _isSavingDictionaryPropertyChanges = false;
        }
    }

    /// <summary>
    /// True only when AttrVals has a slot 2 whose integer value equals UserDictionary;
    /// Convert.ToInt32 turns a null slot into 0, so a fresh object from DictionaryControl_Refresh
    /// is judged by that 0.
    /// </summary>
    private bool IsEditableUserDictionary()
    {
        return GnDV != null &&
               GnDV.AttrVals != null &&
               GnDV.AttrVals.Length > 2 &&
               Convert.ToInt32(GnDV.AttrVals[2]) == Convert.ToInt32(ZENVIVOGnTypes.UserDictionary);
    }

    /// <summary>
    /// Clones the dictionary and drops DicOrig before serializing with Newtonsoft defaults; callers
    /// compare two such strings ordinally to detect changes, and a null dictionary yields null.
    /// </summary>
    private static string SerializeDictionaryForUndo(ZenviVoDictionary dictionary)
    {
        if (dictionary == null)
            return null;

        var dictionaryCopy = dictionary.Clone();
        dictionaryCopy.DicOrig = null;
        return JsonConvert.SerializeObject(dictionaryCopy);
    }

    /// <summary>
    /// On success CurrentDic is taken again from the model, because the operation may have stored a
    /// different instance, and then the grid and the baseline snapshot are rebuilt. The result is
    /// passed to the parents whether it succeeded or not.
    /// </summary>
    public void HandleDevelopmentOperationUiResult(string operationCode, ZenviVoOperationResult result)
    {
        if (result is { Success: true, IsCancelled: false })
        {
            ReloadCurrentDictionaryFromModel();
            SetDictionaryPropertyGridSelectedObject();
            DictionaryPropertyGrid?.Refresh();
            dictionaryPropertiesJsonBeforeEdit = SerializeDictionaryForUndo(CurrentDic);
        }

        NotifyDevelopmentOperationUiResult(operationCode, result);
    }

    /// <summary>
    /// Looks up by GnDV.ValCode, falling back to CurrentDic.ObjCode; if the model has no entry for
    /// that code, CurrentDic is left unchanged.
    /// </summary>
    private void ReloadCurrentDictionaryFromModel()
    {
        if (FModel?.Model == null || FModel.Model.Dictionaries == null)
            return;

        var valCode = GnDV?.ValCode ?? CurrentDic?.ObjCode;
        if (string.IsNullOrWhiteSpace(valCode))
            return;

        if (FModel.Model.Dictionaries.TryGetValue(valCode, out var dictionary) && dictionary != null)
            CurrentDic = dictionary;
    }

    /// <summary>
    /// Walks from Parent upward and stops at the first ancestor that has a matching handler. For
    /// example, a SplitterPanel without one is skipped and its own parent is tried next; it returns
    /// false when no ancestor matches.
    /// </summary>
    private bool NotifyDevelopmentOperationUiResult(string operationCode, ZenviVoOperationResult result)
    {
        if (result == null || IsDisposed)
            return false;

        for (var parent = Parent; parent != null; parent = parent.Parent)
        {
            if (TryInvokeDevelopmentOperationUiResult(parent, operationCode, result))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Looks for an instance method, public or not, named HandleDevelopmentOperationUiResult with
    /// exactly a string and a ZenviVoOperationResult parameter; any exception thrown by the handler
    /// comes back out of Invoke.
    /// </summary>
    private static bool TryInvokeDevelopmentOperationUiResult(object target, string operationCode, ZenviVoOperationResult result)
    {
        if (target == null || string.IsNullOrWhiteSpace(operationCode) || result == null)
            return false;

        var method = target.GetType().GetMethod(
            "HandleDevelopmentOperationUiResult",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
            null,
            new[] { typeof(string), typeof(ZenviVoOperationResult) },
            null);
        if (method == null)
            return false;

        method.Invoke(target, new object[] { operationCode, result });
        return true;
    }

    /// <summary>
    /// Shows ErrorText when it is present, otherwise Message, always with ErrCode -1.
    /// </summary>
    private static void ShowOperationError(ZenviVoOperationResult result)
    {
        ZenviVoMessage.ZenviVoError(new ZenviVoError
        {
            ErrCode = -1,
            ErrMessage = !string.IsNullOrWhiteSpace(result?.ErrorText)
                ? result.ErrorText
                : result?.Message
        });
    }

    #region Initialization

    /// <summary>
    /// Sets the list to a single-select details grid with fixed headers and the tree to a lined,
    /// always-expanded-looking view, then gives both the same row height.
    /// </summary>
    private void ConfigureControls()
    {
        EnsureDictionaryTablesStatusLabel();
        DicValuesListView.View = View.Details;
        DicValuesListView.FullRowSelect = true;
        DicValuesListView.GridLines = true;
        DicValuesListView.HideSelection = false;
        DicValuesListView.MultiSelect = false;
        DicValuesListView.HeaderStyle = ColumnHeaderStyle.Nonclickable;

        DicValuesTreeView.HideSelection = false;
        DicValuesTreeView.FullRowSelect = true;
        DicValuesTreeView.ShowLines = true;
        DicValuesTreeView.ShowPlusMinus = true;
        DicValuesTreeView.ShowRootLines = true;
        HierarchyComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        SavedSelectionComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        DicValuesTreeHeaderLabel.Text = DefaultNameColumnName;
        DicValuesTreeHeaderLabel.TextAlign = ContentAlignment.MiddleLeft;

        // Gives the font height plus 6, but never less than 18: a font height of 14 gives 20, and
        // a font height of 10 gives 18.
        var rowHeight = Math.Max(Font.Height + 6, 18);
        DicValuesTreeView.ItemHeight = rowHeight;
        dicValuesRowHeightImageList = new ImageList();
        dicValuesRowHeightImageList.ImageSize = new Size(1, rowHeight);
        dicValuesRowHeightImageList.ColorDepth = ColorDepth.Depth32Bit;
        // A single blank bitmap; every list item uses ImageIndex 0, so each row takes this image's
        // height.
        dicValuesRowHeightImageList.Images.Add(new Bitmap(1, rowHeight));
        DicValuesListView.SmallImageList = dicValuesRowHeightImageList;

        UpdateDictionaryStorageStatus(isDictionaryStructurePrepared, isDictionaryTablesConfigured);

    }


    /// <summary>
    /// Creates the status label only once, docked at the bottom of the operations half of
    /// DicPanel1splitContainer2 and brought to the front of that panel's z-order.
    /// </summary>
    private void EnsureDictionaryTablesStatusLabel()
    {
        if (DictionaryTablesStatusLabel != null)
            return;

        DictionaryTablesStatusLabel = new Label();
        DictionaryTablesStatusLabel.AutoSize = false;
        DictionaryTablesStatusLabel.Dock = DockStyle.Bottom;
        DictionaryTablesStatusLabel.Height = 24;
        DictionaryTablesStatusLabel.Padding = new Padding(8, 0, 0, 0);
        DictionaryTablesStatusLabel.TextAlign = ContentAlignment.MiddleLeft;
        DictionaryTablesStatusLabel.Name = "DictionaryTablesStatusLabel";

        if (DicPanel1splitContainer2 != null)
        {
            DicPanel1splitContainer2.Panel2.Controls.Add(DictionaryTablesStatusLabel);
            DictionaryTablesStatusLabel.BringToFront();
        }
    }

    /// <summary>
    /// Stores both flags and picks the text. Not prepared gives the not-prepared text; prepared and
    /// configured gives the configured text; prepared, not configured and New gives the
    /// will-be-created text. Otherwise the not-configured text is used. The text is in Firebrick
    /// except in the configured and New cases.
    /// </summary>
    private void UpdateDictionaryStorageStatus(bool structurePrepared, bool tablesConfigured)
    {
        isDictionaryStructurePrepared = structurePrepared;
        isDictionaryTablesConfigured = tablesConfigured;

        EnsureDictionaryTablesStatusLabel();
        if (DictionaryTablesStatusLabel != null)
        {
            if (!structurePrepared)
                DictionaryTablesStatusLabel.Text = StructureNotPreparedStatusText;
            else if (tablesConfigured)
                DictionaryTablesStatusLabel.Text = TablesConfiguredStatusText;
            else if (IsNewUnsavedDictionary())
                DictionaryTablesStatusLabel.Text = StructurePreparedStatusText;
            else
                DictionaryTablesStatusLabel.Text = TablesNotConfiguredStatusText;

            DictionaryTablesStatusLabel.ForeColor =
                structurePrepared && (tablesConfigured || IsNewUnsavedDictionary())
                    ? SystemColors.ControlText
                    : Color.Firebrick;
        }

        UpdateEditValuesOperationAvailability();
    }

    private bool IsNewUnsavedDictionary()
    {
        return GnDV != null && GnDV.State == ZenviVoGnObjState.New;
    }

    private bool IsCurrentInMemoryStructureReady()
    {
        return CurrentDic != null && CurrentDic.IsInMemoryValueStructureReady();
    }

    /// <summary>
    /// Values can be edited under the same condition that gives the normal text colour; the
    /// explanation passed along names whichever requirement is missing, the structure description
    /// first.
    /// </summary>
    private void UpdateEditValuesOperationAvailability()
    {
        if (DictionaryAvailableOperations == null)
            return;

        var canEditValues = isDictionaryStructurePrepared &&
                            (isDictionaryTablesConfigured || IsNewUnsavedDictionary());
        DictionaryAvailableOperations.SetOperationEnabled(
            ZenviVoGnOperationsRegistrar.GetEditValuesOperationCode(),
            canEditValues,
            isDictionaryStructurePrepared
                ? "Операция недоступна, пока физические таблицы справочника не настроены."
                : "Операция недоступна, пока не сформировано описание структуры справочника.");
    }

    /// <summary>
    /// The grid handlers are removed before being added so that a repeated call does not attach
    /// them twice; the other handlers are only added, so this method is meant to run once.
    /// </summary>
    private void SubscribeEvents()
    {
        HierarchyCheckBox.CheckedChanged += HierarchyCheckBox_CheckedChanged;
        SavedSelectionCheckBox.CheckedChanged += SavedSelectionCheckBox_CheckedChanged;
        HierarchyComboBox.SelectedIndexChanged += HierarchyComboBox_SelectedIndexChanged;
        SavedSelectionComboBox.SelectedIndexChanged += SavedSelectionComboBox_SelectedIndexChanged;
        DicValuesTreeView.AfterSelect += DicValuesTreeView_AfterSelect;
        DicValuesTreeView.BeforeCollapse += DicValuesTreeView_BeforeCollapse;
        DicValuesTreeView.HandleCreated += DicValuesTreeView_HandleCreated;
        DicValuesTreeView.HandleDestroyed += DicValuesTreeView_HandleDestroyed;
        DicValuesTreeView.Resize += DicValuesScrollableArea_Resize;
        DicValuesListView.ItemSelectionChanged += DicValuesListView_ItemSelectionChanged;
        DicValuesListView.HandleCreated += DicValuesListView_HandleCreated;
        DicValuesListView.HandleDestroyed += DicValuesListView_HandleDestroyed;
        DicValuesListView.Resize += DicValuesScrollableArea_Resize;
        DictionaryPropertyGrid.PropertyValueChanged -= DictionaryPropertyGrid_PropertyValueChanged;
        DictionaryPropertyGrid.PropertyValueChanged += DictionaryPropertyGrid_PropertyValueChanged;
        DictionaryPropertyGrid.Leave -= DictionaryPropertyGrid_Leave;
        DictionaryPropertyGrid.Leave += DictionaryPropertyGrid_Leave;
        DictionaryPropertyGrid.LostFocus -= DictionaryPropertyGrid_LostFocus;
        DictionaryPropertyGrid.LostFocus += DictionaryPropertyGrid_LostFocus;
    }

    #endregion

    #region Colonk

    /// <summary>
    /// Returns null rather than throwing when the value, its AttrVals or the index is out of range.
    /// </summary>
    private static string GetSafeAttrValue(ZenviVoDicValue value, int index)
    {
        if (value?.AttrVals == null || index < 0 || index >= value.AttrVals.Length)
            return null;
        return Convert.ToString(value.AttrVals[index]);
    }

    /// <summary>
    /// Maps AttrVals slots onto the description object: slot 0 is the fallback name, slot 1 the
    /// full name, slot 2 the type (0 when missing) and slot 3 the formula identifier. DicCode falls
    /// back to GnDV's own code.
    /// </summary>
    private ZenviVoObject GetDictionaryObjectForDescription()
    {
        if (GnDV == null)
            return new ZenviVoObject
            {
                ObjCode = null,
                DicCode = CurrentDic?.ObjCode
            };

        return new ZenviVoObject
        {
            ObjCode = GnDV.ValCode,
            ObjName = !string.IsNullOrWhiteSpace(GnDV.ValName) ? GnDV.ValName : GetSafeAttrValue(GnDV, 0),
            ObjFullName = GetSafeAttrValue(GnDV, 1),
            GnType = GnDV.AttrVals == null || GnDV.AttrVals.Length <= 2 || GnDV.AttrVals[2] == null
                ? (short)0
                : Convert.ToInt16(GnDV.AttrVals[2]),
            FormulaIdent = GetSafeAttrValue(GnDV, 3),
            DicCode = CurrentDic?.ObjCode ?? GnDV.ValCode
        };
    }

    /// <summary>
    /// DataSource is cleared first so the member names can be set before rebinding; a missing
    /// HierList binds an empty list so the combo still works.
    /// </summary>
    private void FillHierarchyComboBox()
    {
        HierarchyComboBox.DataSource = null;
        HierarchyComboBox.ValueMember = "ObjCode";
        HierarchyComboBox.DisplayMember = "ObjName";
        HierarchyComboBox.DataSource = CurrentDic?.HierList != null
            ? CurrentDic.HierList
            : new List<ZenviVoObjectAttributeHierarchy>();
        HierarchyComboBox.SelectedIndex = -1;
    }

    private void FillSavedSelectionComboBox()
    {
        FillSavedSelectionComboBox(null, false);
    }

    /// <summary>
    /// Picks the index by the preferred identifier first, then by the identifier of the previous
    /// item. Failing both, it clamps the old index: with index 2 selected among three selections
    /// and that selection gone, two remain and index 1 is chosen. The flag keeps the refill from
    /// triggering redraws.
    /// </summary>
    private void FillSavedSelectionComboBox(string preferredSelectionIdentificator, bool preserveCurrentSelection)
    {
        var currentSelectionIdentificator = preserveCurrentSelection
            ? GetSavedSelectionIdentificator(SavedSelectionComboBox.SelectedItem as ZenviVoSelection)
            : null;
        var currentIndex = preserveCurrentSelection ? SavedSelectionComboBox.SelectedIndex : -1;

        if (string.IsNullOrWhiteSpace(preferredSelectionIdentificator))
            preferredSelectionIdentificator = currentSelectionIdentificator;

        var savedSelections = CurrentDic?.SavedSelection != null
            ? CurrentDic.SavedSelection
            : new List<ZenviVoSelection>();

        _isUpdatingSavedSelectionComboBox = true;
        try
        {
            SavedSelectionComboBox.DataSource = null;
            SavedSelectionComboBox.ValueMember = "ObjCode";
            SavedSelectionComboBox.DisplayMember = "ObjName";
            SavedSelectionComboBox.DataSource = savedSelections;

            var selectedIndex = -1;
            if (!string.IsNullOrWhiteSpace(preferredSelectionIdentificator))
            {
                selectedIndex = savedSelections.FindIndex(
                    selection => IsSameSavedSelectionIdentifier(selection, preferredSelectionIdentificator));
            }

            if (selectedIndex < 0 &&
                preserveCurrentSelection &&
                currentIndex >= 0 &&
                savedSelections.Count > 0)
            {
                selectedIndex = Math.Min(currentIndex, savedSelections.Count - 1);
            }

            SavedSelectionComboBox.SelectedIndex = selectedIndex;
        }
        finally
        {
            _isUpdatingSavedSelectionComboBox = false;
        }
    }

    /// <summary>
    /// Keeps the filter checkbox as it was; setting Checked to the same value raises no event, so
    /// the list is redrawn here by hand when the filter is on, because the refill itself suppressed
    /// the combo's redraw.
    /// </summary>
    public void RefreshSavedSelectionComboBoxAfterOperation(string preferredSelectionIdentificator)
    {
        var savedSelectionFilterWasChecked = SavedSelectionCheckBox.Checked;
        var currentSelectionIdentificator =
            GetSavedSelectionIdentificator(SavedSelectionComboBox.SelectedItem as ZenviVoSelection);
        var selectionIdentificator = !string.IsNullOrWhiteSpace(preferredSelectionIdentificator)
            ? preferredSelectionIdentificator
            : currentSelectionIdentificator;

        FillSavedSelectionComboBox(selectionIdentificator, true);

        SavedSelectionCheckBox.Checked = savedSelectionFilterWasChecked;
        UpdateFilterControlState();

        if (SavedSelectionCheckBox.Checked)
        {
            var redrawError = RedrawDicValuesListView();
            if (redrawError.ErrCode != 0)
                ZenviVoMessage.ZenviVoError(redrawError);
        }
    }

    /// <summary>
    /// The tree is shown only with the hierarchy box checked and a combo item that still matches an
    /// entry of CurrentDic.HierList.
    /// </summary>
    private bool IsHierarchyTreeVisible()
    {
        return HierarchyCheckBox.Checked && GetSelectedHierarchyIndex() >= 0;
    }

    /// <summary>
    /// When the tree is hidden, its nodes and both lookup maps are cleared as well, so scroll and
    /// selection sync find no old nodes.
    /// </summary>
    private void UpdateDicValuesLayout()
    {
        var hierarchyTreeVisible = IsHierarchyTreeVisible();
        if (DicValuesMainSplitContainer == null)
            return;

        DicValuesMainSplitContainer.Panel1Collapsed = !hierarchyTreeVisible;
        DicValuesTreePanel.Visible = hierarchyTreeVisible;
        DicValuesTreeView.Visible = hierarchyTreeVisible;
        DicValuesTreeHeaderPanel.Visible = hierarchyTreeVisible;

        if (!hierarchyTreeVisible)
        {
            DicValuesTreeView.SelectedNode = null;
            DicValuesTreeView.Nodes.Clear();
            dicValueNodesByCode.Clear();
            dicValueNodeToRowIndex.Clear();
        }
    }

    private void UpdateFilterControlState()
    {
        HierarchyComboBox.Enabled = HierarchyCheckBox.Checked;
        SavedSelectionComboBox.Enabled = SavedSelectionCheckBox.Checked;
        UpdateDicValuesLayout();
    }

    /// <summary>
    /// Remembers the selected code before clearing, then normalizes the structure, builds the
    /// columns, gets the keys, fills both views and restores the selection. On a key error or any
    /// exception it shows an empty view with tables not configured, and returns a fresh
    /// ZenviVoError instead of the error it caught.
    /// </summary>
    private ZenviVoError RedrawDicValuesListView()
    {
        var error = new ZenviVoError();
        var selectedCode = GetSelectedValueCode();

        ClearDicValuesView();
        if (CurrentDic == null)
        {
            UpdateDictionaryStorageStatus(false, false);
            return error;
        }

        try
        {
            CurrentDic.NormalizeValueStructure();
            var inMemoryStructureReady = IsCurrentInMemoryStructureReady();

            CreateDicValuesColumns();

            var valueKeys = GetCurrentValueKeys(out error);
            if (error != null && error.ErrCode != 0)
            {
                UpdateDictionaryStorageStatus(inMemoryStructureReady, false);
                UpdateDicValuesLayout();
                return new ZenviVoError();
            }

            var hierInd = GetSelectedHierarchyIndex();
            BuildDictionaryValueRows(valueKeys, hierInd);
            PopulateDicValuesTreeView();
            PopulateDicValuesListView();
            UpdateDicValuesLayout();
            AutoResizeDicValuesColumns();

            RestoreSelection(selectedCode);
            SyncListViewToTreeView();
            // Any dictionary that is not New and loaded without error counts as having configured
            // tables, and GnDV is marked to match.
            var tablesConfigured = !IsNewUnsavedDictionary();
            if (GnDV != null && tablesConfigured)
                GnDV.IsTablesConfigured = true;
            UpdateDictionaryStorageStatus(inMemoryStructureReady, tablesConfigured);
        }
        catch
        {
            dicValueRows.Clear();
            dicValueNodesByCode.Clear();
            dicValueNodeToRowIndex.Clear();
            DicValuesTreeView.Nodes.Clear();
            DicValuesListView.Items.Clear();
            UpdateDicValuesLayout();
            UpdateDictionaryStorageStatus(IsCurrentInMemoryStructureReady(), false);
            return new ZenviVoError();
        }

        return new ZenviVoError();
    }

    /// <summary>
    /// Empties the row data and both views inside BeginUpdate and EndUpdate, so the controls
    /// repaint only once.
    /// </summary>
    private void ClearDicValuesView()
    {
        dicValueRows.Clear();
        dicValueNodesByCode.Clear();
        dicValueNodeToRowIndex.Clear();

        DicValuesTreeView.BeginUpdate();
        DicValuesListView.BeginUpdate();

        try
        {
            DicValuesTreeView.Nodes.Clear();
            DicValuesListView.Items.Clear();
            DicValuesListView.Columns.Clear();
        }
        finally
        {
            DicValuesListView.EndUpdate();
            DicValuesTreeView.EndUpdate();
        }
    }

    /// <summary>
    /// The code column is always first at width 120. Every AttrList entry adds a column, with an
    /// empty header when the entry is null or unnamed, so subitem positions line up with attribute
    /// indexes.
    /// </summary>
    private void CreateDicValuesColumns()
    {
        DicValuesListView.Columns.Add(DefaultCodeColumnName, 120);

        if (CurrentDic == null || CurrentDic.AttrList == null)
            return;

        foreach (var attr in CurrentDic.AttrList)
        {
            var columnName = attr != null && !string.IsNullOrWhiteSpace(attr.ObjName)
                ? attr.ObjName
                : string.Empty;
            DicValuesListView.Columns.Add(columnName, 160);
        }
    }

    /// <summary>
    /// RowIndex is taken from the row count, so a key with no value leaves no gap: if three keys
    /// come in and the second has no value, the rows get 0 and 1. Attribute strings are padded with
    /// empty text or cut to AttrList's length.
    /// </summary>
    private void BuildDictionaryValueRows(
        List<(int rowIndex, string valCode)> valueKeys,
        int hierInd)
    {
        if (valueKeys == null || valueKeys.Count == 0)
            return;

        // Only codes in this result count as parents, so a value whose parent was filtered out is
        // placed at the root.
        var availableCodes = new HashSet<string>(
            valueKeys
                .Select(v => v.valCode)
                .Where(v => !string.IsNullOrWhiteSpace(v)),
            StringComparer.Ordinal);
        var attrCount = CurrentDic?.AttrList != null
            ? CurrentDic.AttrList.Count
            : 0;

        for (var i = 0; i < valueKeys.Count; i++)
        {
            var key = valueKeys[i];
            var dicValue = CurrentDic.GetDicVal(key);
            if (dicValue == null)
                continue;

            var attributeValues = new string[attrCount];
            for (var attrIndex = 0; attrIndex < attrCount; attrIndex++)
            {
                var value = dicValue.AttrVals != null &&
                            attrIndex < dicValue.AttrVals.Length
                    ? dicValue.AttrVals[attrIndex]
                    : null;
                attributeValues[attrIndex] = value != null
                    ? Convert.ToString(value)
                    : string.Empty;
            }

            dicValueRows.Add(new DictionaryValueViewRow
            {
                RowIndex = dicValueRows.Count,
                ValueKey = key,
                DicValue = dicValue,
                DisplayName = GetDisplayName(dicValue),
                ParentCode = GetParentCode(dicValue, hierInd, availableCodes),
                AttributeValues = attributeValues
            });
        }
    }

    /// <summary>
    /// Two passes: the first creates every node and indexes it by code, so a child that comes
    /// before its parent in the rows still finds it in the second pass. A duplicate code keeps the
    /// last node in the map. Nothing is built while the tree is hidden.
    /// </summary>
    private void PopulateDicValuesTreeView()
    {
        DicValuesTreeView.BeginUpdate();
        try
        {
            DicValuesTreeView.Nodes.Clear();
            dicValueNodesByCode.Clear();
            dicValueNodeToRowIndex.Clear();

            if (!IsHierarchyTreeVisible())
                return;

            foreach (var row in dicValueRows)
            {
                var node = new TreeNode(row.DisplayName)
                {
                    Name = row.DicValue != null ? Convert.ToString(row.DicValue.ValCode) : null,
                    Tag = row
                };
                row.TreeNode = node;
                if (!string.IsNullOrWhiteSpace(node.Name))
                    dicValueNodesByCode[node.Name] = node;
            }

            foreach (var row in dicValueRows)
            {
                var node = row.TreeNode;
                if (node == null)
                    continue;

                TreeNode parentNode = null;
                if (!string.IsNullOrWhiteSpace(row.ParentCode))
                    dicValueNodesByCode.TryGetValue(row.ParentCode, out parentNode);

                if (parentNode != null)
                    parentNode.Nodes.Add(node);
                else
                    DicValuesTreeView.Nodes.Add(node);

                // Records the row index for every node, child or root alike, for use by the scroll
                // sync.
                dicValueNodeToRowIndex[node] = row.RowIndex;
            }

            // Everything is expanded, and DicValuesTreeView_BeforeCollapse keeps it that way, so
            // the tree shows every row that the list shows.
            DicValuesTreeView.ExpandAll();
        }
        finally
        {
            DicValuesTreeView.EndUpdate();
        }
    }

    /// <summary>
    /// Items are added in row order, so each item's Index equals its row's RowIndex;
    /// SyncTreeViewToListView relies on that to get back from a list index to a row.
    /// </summary>
    private void PopulateDicValuesListView()
    {
        DicValuesListView.BeginUpdate();
        try
        {
            DicValuesListView.Items.Clear();

            foreach (var row in dicValueRows)
            {
                var item = new ListViewItem(Convert.ToString(row.DicValue?.ValCode))
                {
                    Tag = row,
                    ImageIndex = 0
                };

                if (row.AttributeValues != null)
                {
                    foreach (var value in row.AttributeValues)
                        item.SubItems.Add(value ?? string.Empty);
                }

                row.ListViewItem = item;
                DicValuesListView.Items.Add(item);
            }
        }
        finally
        {
            DicValuesListView.EndUpdate();
        }
    }

    #endregion

    #region LoadDic

    /// <summary>
    /// A New dictionary is always read from memory. Otherwise a checked saved-selection filter uses
    /// that selection, given as a clone, and yields an empty list when nothing is picked. Without
    /// it the hierarchy index is passed as it is, which is -1 when no hierarchy is chosen.
    /// </summary>
    private List<(int rowIndex, string valCode)> GetCurrentValueKeys(out ZenviVoError Err)
    {
        var hierInd = GetSelectedHierarchyIndex();

        if (IsNewUnsavedDictionary())
        {
            return GetCurrentValueKeysFromMemory(hierInd, out Err);
        }
        else if (SavedSelectionCheckBox.Checked)
        {
            var selection = GetSelectedSavedSelection();
            if (selection != null)
                return CurrentDic.GetSelectionValues(FModel, selection.Clone(), out Err);

            Err = new ZenviVoError();
            return new List<(int rowIndex, string valCode)>();
        }
        else
            return CurrentDic.GetHierValues(FModel, hierInd, out Err);
    }

    /// <summary>
    /// A saved selection wins over a hierarchy. A valid hierarchy index becomes a selection with
    /// one TO/HIERARCHY rule for that hierarchy's code. With neither, every value that is not null
    /// and not Deleted is returned with its array position: [A, null, B deleted, C] gives (0, A)
    /// and (3, C).
    /// </summary>
    private List<(int rowIndex, string valCode)> GetCurrentValueKeysFromMemory(
        int hierInd,
        out ZenviVoError Err)
    {
        Err = new ZenviVoError();
        if (CurrentDic?.Values == null)
            return new List<(int rowIndex, string valCode)>();

        CurrentDic.IsLoaded = true;

        ZenviVoSelection selection = null;
        if (SavedSelectionCheckBox.Checked)
        {
            var savedSelection = GetSelectedSavedSelection();
            if (savedSelection != null)
                selection = savedSelection.Clone();
        }
        else if (hierInd >= 0 && hierInd < CurrentDic.HierList.Count)
        {
            selection = new ZenviVoSelection(
                CurrentDic.ObjCode,
                new SelectionRule
                {
                    Action = "TO",
                    OperationType = "HIERARCHY",
                    HierCode = CurrentDic.HierList[hierInd].ObjCode
                });
        }

        if (selection == null)
        {
            return CurrentDic.Values
                .Select((value, index) => new { value, index })
                .Where(item => item.value != null && item.value.State != ZenviVoGnObjState.Deleted)
                .Select(item => (item.index, item.value.ValCode))
                .ToList();
        }

        // The selection is given the in-memory dictionary before limit runs, and its Status holds
        // the resulting keys; a null Status gives an empty list.
        selection.__Dic = CurrentDic;
        selection.limit(FModel);
        return selection.Status == null
            ? new List<(int rowIndex, string valCode)>()
            : selection.Status.ToList();
    }

    /// <summary>
    /// Returns -1 when the filter is off, there is no HierList, or no code can be read; the code
    /// comes from SelectedValue or, when that is null, from the selected item's ObjCode.
    /// </summary>
    private int GetSelectedHierarchyIndex()
    {
        if (!HierarchyCheckBox.Checked || CurrentDic?.HierList == null)
            return -1;

        var hierCode = HierarchyComboBox.SelectedValue != null
            ? Convert.ToString(HierarchyComboBox.SelectedValue)
            : (HierarchyComboBox.SelectedItem as ZenviVoObjectAttributeHierarchy)?.ObjCode;
        if (string.IsNullOrWhiteSpace(hierCode))
            return -1;

        return CurrentDic.HierList.FindIndex(
            h => h != null && string.Equals(h.ObjCode, hierCode, StringComparison.Ordinal));
    }

    private ZenviVoSelection GetSelectedSavedSelection()
    {
        return SavedSelectionComboBox.SelectedItem as ZenviVoSelection;
    }

    /// <summary>
    /// Prefers FormulaIdent and then ObjCode, skipping blank values; this is the same order
    /// PrepareDevelopmentOperationInput uses.
    /// </summary>
    private static string GetSavedSelectionIdentificator(ZenviVoSelection selection)
    {
        if (selection == null)
            return null;

        if (!string.IsNullOrWhiteSpace(selection.FormulaIdent))
            return selection.FormulaIdent;

        if (!string.IsNullOrWhiteSpace(selection.ObjCode))
            return selection.ObjCode;

        return null;
    }

    /// <summary>
    /// Matches the identifier against either FormulaIdent or ObjCode without regard to case, so an
    /// identifier sent by an operation finds its selection by either field.
    /// </summary>
    private static bool IsSameSavedSelectionIdentifier(
        ZenviVoSelection selection,
        string selectionIdentificator)
    {
        if (selection == null || string.IsNullOrWhiteSpace(selectionIdentificator))
            return false;

        return string.Equals(selection.FormulaIdent, selectionIdentificator,
                   StringComparison.OrdinalIgnoreCase) ||
               string.Equals(selection.ObjCode, selectionIdentificator,
                   StringComparison.OrdinalIgnoreCase);
    }

    private string GetDisplayName(ZenviVoDicValue dicValue)
    {
        if (dicValue == null)
            return string.Empty;

        var displayName = dicValue.ValName;
        if (string.IsNullOrWhiteSpace(displayName) &&
            dicValue.AttrVals != null &&
            dicValue.AttrVals.Length > 0)
        {
            displayName = Convert.ToString(dicValue.AttrVals[0]);
        }

        return displayName ?? string.Empty;
    }

    /// <summary>
    /// Reads the HierLinks entry at the hierarchy index and uses its parent only when the link flag
    /// is set, the parent is not blank and the parent is among the loaded codes. Any other case,
    /// including a missing hierarchy, makes the value a root.
    /// </summary>
    private string GetParentCode(
        ZenviVoDicValue dicValue,
        int hierInd,
        HashSet<string> availableCodes)
    {
        if (dicValue == null ||
            availableCodes == null ||
            hierInd < 0 ||
            dicValue.HierLinks == null ||
            hierInd >= dicValue.HierLinks.Length)
        {
            return null;
        }

        var link = dicValue.HierLinks[hierInd];
        if (!link.HierLink || string.IsNullOrWhiteSpace(link.Parent))
            return null;

        return availableCodes.Contains(link.Parent)
            ? link.Parent
            : null;
    }

    /// <summary>
    /// Width -2 sizes each column to the larger of its header and its content; the second pass then
    /// raises any column narrower than 100 pixels to 100.
    /// </summary>
    private void AutoResizeDicValuesColumns()
    {
        foreach (ColumnHeader column in DicValuesListView.Columns)
            column.Width = -2;

        foreach (ColumnHeader column in DicValuesListView.Columns)
        {
            if (column.Width < 100)
                column.Width = 100;
        }
    }

    /// <summary>
    /// Reads the tree's node name while the tree is shown, otherwise the code from the selected
    /// list row, and as a last resort any node still selected in the tree.
    /// </summary>
    private string GetSelectedValueCode()
    {
        if (IsHierarchyTreeVisible() && DicValuesTreeView.SelectedNode != null)
            return Convert.ToString(DicValuesTreeView.SelectedNode.Name);

        if (DicValuesListView.SelectedItems.Count > 0)
        {
            if (DicValuesListView.SelectedItems[0].Tag is DictionaryValueViewRow row &&
                row.DicValue != null)
            {
                return Convert.ToString(row.DicValue.ValCode);
            }
        }

        if (DicValuesTreeView.SelectedNode != null)
            return Convert.ToString(DicValuesTreeView.SelectedNode.Name);

        return null;
    }

    private DictionaryValueViewRow FindRowByValueCode(string valueCode)
    {
        if (string.IsNullOrWhiteSpace(valueCode))
            return null;

        return dicValueRows.FirstOrDefault(r => r != null &&
                                                r.DicValue != null &&
                                                string.Equals(Convert.ToString(r.DicValue.ValCode), valueCode,
                                                    StringComparison.Ordinal));
    }

    /// <summary>
    /// Falls back to the first row when the old code is no longer in the rows, so after a redraw
    /// something is always selected when the list is not empty.
    /// </summary>
    private void RestoreSelection(string selectedCode)
    {
        if (!string.IsNullOrWhiteSpace(selectedCode) && SelectValueByCode(selectedCode, false))
            return;

        if (dicValueRows.Count > 0)
            SelectValueByCode(Convert.ToString(dicValueRows[0].DicValue.ValCode), false);
    }

    /// <summary>
    /// Fails when the code has no row or the row has no list item. The selection is set in both
    /// views while isSyncingSelection is on, so neither handler echoes it, and the views scroll
    /// only when ensureVisible is requested.
    /// </summary>
    private bool SelectValueByCode(string valueCode, bool ensureVisible)
    {
        if (string.IsNullOrWhiteSpace(valueCode))
            return false;

        var row = FindRowByValueCode(valueCode);
        if (row?.ListViewItem == null)
            return false;

        var hierarchyTreeVisible = IsHierarchyTreeVisible();
        TreeNode node = null;
        if (hierarchyTreeVisible)
            dicValueNodesByCode.TryGetValue(valueCode, out node);

        isSyncingSelection = true;
        try
        {
            if (hierarchyTreeVisible)
                DicValuesTreeView.SelectedNode = node;
            else
                DicValuesTreeView.SelectedNode = null;

            DicValuesListView.SelectedItems.Clear();
            row.ListViewItem.Selected = true;
            row.ListViewItem.Focused = true;

            if (ensureVisible)
            {
                row.ListViewItem.EnsureVisible();
                if (hierarchyTreeVisible && node != null)
                    node.EnsureVisible();
            }
        }
        finally
        {
            isSyncingSelection = false;
        }

        return true;
    }

    /// <summary>
    /// A node picked by the user selects and reveals its row in the list; selections made by code
    /// and clicks while the tree is hidden are ignored.
    /// </summary>
    private void DicValuesTreeView_AfterSelect(object sender, TreeViewEventArgs e)
    {
        if (!IsHierarchyTreeVisible() || isSyncingSelection || e.Node == null)
            return;

        var row = e.Node.Tag as DictionaryValueViewRow;
        if (row?.ListViewItem == null)
            return;

        isSyncingSelection = true;
        try
        {
            DicValuesListView.SelectedItems.Clear();
            row.ListViewItem.Selected = true;
            row.ListViewItem.Focused = true;
            row.ListViewItem.EnsureVisible();
        }
        finally
        {
            isSyncingSelection = false;
        }
    }

    /// <summary>
    /// Only newly selected items are mirrored, and only when the tree is visible and the row has a
    /// node.
    /// </summary>
    private void DicValuesListView_ItemSelectionChanged(
        object sender,
        ListViewItemSelectionChangedEventArgs e)
    {
        if (isSyncingSelection || !e.IsSelected)
            return;

        if (!IsHierarchyTreeVisible())
            return;

        var row = e.Item.Tag as DictionaryValueViewRow;
        if (row?.TreeNode == null)
            return;

        isSyncingSelection = true;
        try
        {
            DicValuesTreeView.SelectedNode = row.TreeNode;
            row.TreeNode.EnsureVisible();
        }
        finally
        {
            isSyncingSelection = false;
        }
    }

    /// <summary>
    /// Collapsing is always refused, so the nodes stay expanded as ExpandAll left them.
    /// </summary>
    private void DicValuesTreeView_BeforeCollapse(object sender, TreeViewCancelEventArgs e)
    {
        e.Cancel = true;
    }

    private void DicValuesTreeView_HandleCreated(object sender, EventArgs e)
    {
        AttachTreeViewScrollHook();
    }

    private void DicValuesTreeView_HandleDestroyed(object sender, EventArgs e)
    {
        ReleaseTreeViewScrollHook();
    }

    private void DicValuesListView_HandleCreated(object sender, EventArgs e)
    {
        AttachListViewScrollHook();
    }

    private void DicValuesListView_HandleDestroyed(object sender, EventArgs e)
    {
        ReleaseListViewScrollHook();
    }

    /// <summary>
    /// Any old hook is released first, so a recreated handle never ends up with two hooks; the
    /// tree's scroll messages queue the list-following sync.
    /// </summary>
    private void AttachTreeViewScrollHook()
    {
        ReleaseTreeViewScrollHook();

        if (DicValuesTreeView.IsHandleCreated)
        {
            dicValuesTreeViewHook = new ControlMessageHook(
                DicValuesTreeView.Handle,
                QueueSyncListViewToTreeView,
                WM_VSCROLL,
                WM_MOUSEWHEEL,
                WM_KEYDOWN);
        }
    }

    private void ReleaseTreeViewScrollHook()
    {
        if (dicValuesTreeViewHook != null)
        {
            dicValuesTreeViewHook.ReleaseHandle();
            dicValuesTreeViewHook = null;
        }
    }

    /// <summary>
    /// The list's scroll messages queue SyncTreeViewToListView, the reverse of the tree hook.
    /// </summary>
    private void AttachListViewScrollHook()
    {
        ReleaseListViewScrollHook();

        if (DicValuesListView.IsHandleCreated)
        {
            dicValuesListViewHook = new ControlMessageHook(
                DicValuesListView.Handle,
                QueueSyncTreeViewToListView,
                WM_VSCROLL,
                WM_MOUSEWHEEL,
                WM_KEYDOWN);
        }
    }

    private void ReleaseListViewScrollHook()
    {
        if (dicValuesListViewHook != null)
        {
            dicValuesListViewHook.ReleaseHandle();
            dicValuesListViewHook = null;
        }
    }

    private void QueueSyncListViewToTreeView()
    {
        QueueControlAction(SyncListViewToTreeView);
    }

    private void QueueSyncTreeViewToListView()
    {
        QueueControlAction(SyncTreeViewToListView);
    }

    /// <summary>
    /// BeginInvoke runs the action after the current message is fully processed, when TopNode and
    /// TopItem already show the new position; any exception from BeginInvoke is ignored.
    /// </summary>
    private void QueueControlAction(Action action)
    {
        if (action == null || IsDisposed || !IsHandleCreated)
            return;

        try
        {
            BeginInvoke(action);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Turns the tree's top node into its row index and makes that list item the top one; if
    /// setting TopItem throws, it falls back to EnsureVisible. The flag guards only against
    /// re-entry within the same call.
    /// </summary>
    private void SyncListViewToTreeView()
    {
        if (!IsHierarchyTreeVisible() || isSyncingScroll || DicValuesListView.Items.Count == 0)
            return;

        var topNode = DicValuesTreeView.TopNode;
        if (topNode == null)
            return;

        if (!dicValueNodeToRowIndex.TryGetValue(topNode, out var rowIndex))
            return;

        if (rowIndex < 0 || rowIndex >= DicValuesListView.Items.Count)
            return;

        isSyncingScroll = true;
        try
        {
            var item = DicValuesListView.Items[rowIndex];
            try
            {
                DicValuesListView.TopItem = item;
            }
            catch
            {
                item.EnsureVisible();
            }
        }
        finally
        {
            isSyncingScroll = false;
        }
    }

    /// <summary>
    /// Takes the list's top item, or else the selected item, or row 0, and clamps the index to the
    /// last row: index 7 with five rows becomes 4. That row's node becomes the tree's top node,
    /// with EnsureVisible as fallback.
    /// </summary>
    private void SyncTreeViewToListView()
    {
        if (!IsHierarchyTreeVisible() || isSyncingScroll || dicValueRows.Count == 0)
            return;

        ListViewItem topItem = null;
        try
        {
            topItem = DicValuesListView.TopItem;
        }
        catch
        {
        }

        var rowIndex = topItem?.Index ?? -1;
        if (rowIndex < 0 && DicValuesListView.SelectedItems.Count > 0)
            rowIndex = DicValuesListView.SelectedItems[0].Index;
        if (rowIndex < 0)
            rowIndex = 0;
        if (rowIndex >= dicValueRows.Count)
            rowIndex = dicValueRows.Count - 1;

        var topNode = dicValueRows[rowIndex].TreeNode;
        if (topNode == null)
            return;

        isSyncingScroll = true;
        try
        {
            try
            {
                DicValuesTreeView.TopNode = topNode;
            }
            catch
            {
                topNode.EnsureVisible();
            }
        }
        finally
        {
            isSyncingScroll = false;
        }
    }

    /// <summary>
    /// Resizing either view changes which row is on top, so the list is queued to follow the tree
    /// again.
    /// </summary>
    private void DicValuesScrollableArea_Resize(object sender, EventArgs e)
    {
        QueueControlAction(SyncListViewToTreeView);
    }

    /// <summary>
    /// Both checkbox handlers update the enabled and visible state first, so the redraw reads the
    /// new tree visibility and filter choice.
    /// </summary>
    private void HierarchyCheckBox_CheckedChanged(object sender, EventArgs e)
    {
        UpdateFilterControlState();
        var error = RedrawDicValuesListView();
        if (error.ErrCode != 0)
            ZenviVoMessage.ZenviVoError(error);
    }

    private void SavedSelectionCheckBox_CheckedChanged(object sender, EventArgs e)
    {
        UpdateFilterControlState();
        var error = RedrawDicValuesListView();
        if (error.ErrCode != 0)
            ZenviVoMessage.ZenviVoError(error);
    }

    /// <summary>
    /// A hierarchy change only redraws while the hierarchy filter is on; otherwise the choice waits
    /// until the box is checked.
    /// </summary>
    private void HierarchyComboBox_SelectedIndexChanged(object sender, EventArgs e)
    {
        if (HierarchyCheckBox.Checked)
        {
            var error = RedrawDicValuesListView();
            if (error.ErrCode != 0)
                ZenviVoMessage.ZenviVoError(error);
        }
    }

    /// <summary>
    /// Refills done in FillSavedSelectionComboBox are ignored here, and only a checked
    /// saved-selection filter triggers a redraw.
    /// </summary>
    private void SavedSelectionComboBox_SelectedIndexChanged(object sender, EventArgs e)
    {
        if (_isUpdatingSavedSelectionComboBox)
            return;

        if (SavedSelectionCheckBox.Checked)
        {
            var error = RedrawDicValuesListView();
            if (error.ErrCode != 0)
                ZenviVoMessage.ZenviVoError(error);
        }
    }

    #endregion

    #region TreeView API

    /// <summary>
    /// Uses the bounds of the first root node and adds 4 pixels; it does nothing while the tree is
    /// empty.
    /// </summary>
    private void AdjustTreeViewItemHeight()
    {
        // Получаем высоту одного узла и устанавливаем ItemHeight
        if (DicValuesTreeView.Nodes.Count > 0)
        {
            var bounds = DicValuesTreeView.Nodes[0].Bounds;
            var nodeHeight = bounds.Height;

            // Добавляем небольшой отступ
            DicValuesTreeView.ItemHeight = nodeHeight + 4;
        }
    }

    #endregion

    #region Designer

    /// <summary>
    /// Disposes the designer container and then the base control; any exception from the base
    /// Dispose is ignored.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();

        try
        {
            base.Dispose(disposing);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The description control is docked at the top at 184 pixels, and the main split fills the
    /// rest. Its upper half holds the filters, the tree and list split, and the operations panel;
    /// the property grid sits below.
    /// </summary>
    private void InitializeComponent()
    {
        var resources = new ComponentResourceManager(typeof(DictionaryControl));
        this.DictionarySplitContainer = new SplitContainer();
        this.DicPanel1splitContainer2 = new SplitContainer();
        this.DicValuesMainSplitContainer = new SplitContainer();
        this.DicValuesTreePanel = new Panel();
        this.DicValuesTreeView = new TreeView();
        this.DicValuesTreeHeaderPanel = new Panel();
        this.DicValuesTreeHeaderLabel = new Label();
        this.DicValuesListView = new ListView();
        this.DicPanel1TopHierPanel = new Panel();
        this.SavedSelectionGroupBox = new GroupBox();
        this.SavedSelectionComboBox = new ComboBox();
        this.SavedSelectionCheckBox = new CheckBox();
        this.HierarchyGroupBox = new GroupBox();
        this.HierarchyComboBox = new ComboBox();
        this.HierarchyCheckBox = new CheckBox();
        this.DictionaryAvailableOperations = new AvailableOperations();
        this.DictionaryPropertyGrid = new PropertyGrid();
        this.DictionaryGnDescriptionControl = new GnDescriptionControl();
        ((ISupportInitialize)this.DictionarySplitContainer).BeginInit();
        this.DictionarySplitContainer.Panel1.SuspendLayout();
        this.DictionarySplitContainer.Panel2.SuspendLayout();
        this.DictionarySplitContainer.SuspendLayout();
        ((ISupportInitialize)this.DicPanel1splitContainer2).BeginInit();
        this.DicPanel1splitContainer2.Panel1.SuspendLayout();
        this.DicPanel1splitContainer2.Panel2.SuspendLayout();
        this.DicPanel1splitContainer2.SuspendLayout();
        ((ISupportInitialize)this.DicValuesMainSplitContainer).BeginInit();
        this.DicValuesMainSplitContainer.Panel1.SuspendLayout();
        this.DicValuesMainSplitContainer.Panel2.SuspendLayout();
        this.DicValuesMainSplitContainer.SuspendLayout();
        this.DicValuesTreePanel.SuspendLayout();
        this.DicValuesTreeHeaderPanel.SuspendLayout();
        this.DicPanel1TopHierPanel.SuspendLayout();
        this.SavedSelectionGroupBox.SuspendLayout();
        this.HierarchyGroupBox.SuspendLayout();
        this.SuspendLayout();
        //
        // DictionarySplitContainer
        //
        this.DictionarySplitContainer.Dock = DockStyle.Fill;
        this.DictionarySplitContainer.Location = new Point(0, 184);
        this.DictionarySplitContainer.Name = "DictionarySplitContainer";
        this.DictionarySplitContainer.Orientation = Orientation.Horizontal;
        this.DictionarySplitContainer.Panel1.Controls.Add(this.DicPanel1splitContainer2);
        this.DictionarySplitContainer.Panel2.Controls.Add(this.DictionaryPropertyGrid);
        this.DictionarySplitContainer.Size = new Size(1013, 678);
        this.DictionarySplitContainer.SplitterDistance = 460;
        this.DictionarySplitContainer.TabIndex = 1;
        //
        // DicPanel1splitContainer2
        //
        this.DicPanel1splitContainer2.Dock = DockStyle.Fill;
        this.DicPanel1splitContainer2.Location = new Point(0, 0);
        this.DicPanel1splitContainer2.Name = "DicPanel1splitContainer2";
        this.DicPanel1splitContainer2.Orientation = Orientation.Horizontal;
        this.DicPanel1splitContainer2.Panel1.Controls.Add(this.DicValuesMainSplitContainer);
        this.DicPanel1splitContainer2.Panel1.Controls.Add(this.DicPanel1TopHierPanel);
        this.DicPanel1splitContainer2.Panel2.Controls.Add(this.DictionaryAvailableOperations);
        this.DicPanel1splitContainer2.Size = new Size(1013, 460);
        this.DicPanel1splitContainer2.SplitterDistance = 348;
        this.DicPanel1splitContainer2.TabIndex = 1;
        //
        // DicValuesMainSplitContainer
        //
        this.DicValuesMainSplitContainer.Dock = DockStyle.Fill;
        this.DicValuesMainSplitContainer.Location = new Point(0, 63);
        this.DicValuesMainSplitContainer.Name = "DicValuesMainSplitContainer";
        this.DicValuesMainSplitContainer.Panel1.Controls.Add(this.DicValuesTreePanel);
        this.DicValuesMainSplitContainer.Panel2.Controls.Add(this.DicValuesListView);
        this.DicValuesMainSplitContainer.Size = new Size(1013, 285);
        this.DicValuesMainSplitContainer.SplitterDistance = 385;
        this.DicValuesMainSplitContainer.TabIndex = 5;
        //
        // DicValuesTreePanel
        //
        this.DicValuesTreePanel.Controls.Add(this.DicValuesTreeView);
        this.DicValuesTreePanel.Controls.Add(this.DicValuesTreeHeaderPanel);
        this.DicValuesTreePanel.Dock = DockStyle.Fill;
        this.DicValuesTreePanel.Location = new Point(0, 0);
        this.DicValuesTreePanel.Name = "DicValuesTreePanel";
        this.DicValuesTreePanel.Size = new Size(385, 285);
        this.DicValuesTreePanel.TabIndex = 0;
        //
        // DicValuesTreeView
        //
        this.DicValuesTreeView.Dock = DockStyle.Fill;
        this.DicValuesTreeView.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Regular, GraphicsUnit.Point, 204);
        this.DicValuesTreeView.FullRowSelect = true;
        this.DicValuesTreeView.Location = new Point(0, 24);
        this.DicValuesTreeView.Name = "DicValuesTreeView";
        this.DicValuesTreeView.Size = new Size(385, 261);
        this.DicValuesTreeView.TabIndex = 1;
        //
        // DicValuesTreeHeaderPanel
        //
        this.DicValuesTreeHeaderPanel.BorderStyle = BorderStyle.FixedSingle;
        this.DicValuesTreeHeaderPanel.Controls.Add(this.DicValuesTreeHeaderLabel);
        this.DicValuesTreeHeaderPanel.Dock = DockStyle.Top;
        this.DicValuesTreeHeaderPanel.Location = new Point(0, 0);
        this.DicValuesTreeHeaderPanel.Name = "DicValuesTreeHeaderPanel";
        this.DicValuesTreeHeaderPanel.Size = new Size(385, 24);
        this.DicValuesTreeHeaderPanel.TabIndex = 0;
        //
        // DicValuesTreeHeaderLabel
        //
        this.DicValuesTreeHeaderLabel.Dock = DockStyle.Fill;
        this.DicValuesTreeHeaderLabel.Location = new Point(0, 0);
        this.DicValuesTreeHeaderLabel.Name = "DicValuesTreeHeaderLabel";
        this.DicValuesTreeHeaderLabel.Padding = new Padding(4, 0, 0, 0);
        this.DicValuesTreeHeaderLabel.Size = new Size(383, 22);
        this.DicValuesTreeHeaderLabel.TabIndex = 0;
        this.DicValuesTreeHeaderLabel.Text = DefaultNameColumnName;
        this.DicValuesTreeHeaderLabel.TextAlign = ContentAlignment.MiddleLeft;
        //
        // DicValuesListView
        //
        this.DicValuesListView.Dock = DockStyle.Fill;
        this.DicValuesListView.FullRowSelect = true;
        this.DicValuesListView.HideSelection = false;
        this.DicValuesListView.Location = new Point(0, 0);
        this.DicValuesListView.Name = "DicValuesListView";
        this.DicValuesListView.Size = new Size(624, 285);
        this.DicValuesListView.TabIndex = 0;
        this.DicValuesListView.UseCompatibleStateImageBehavior = false;
        //
        // DicPanel1TopHierPanel
        //
        this.DicPanel1TopHierPanel.Controls.Add(this.SavedSelectionGroupBox);
        this.DicPanel1TopHierPanel.Controls.Add(this.HierarchyGroupBox);
        this.DicPanel1TopHierPanel.Dock = DockStyle.Top;
        this.DicPanel1TopHierPanel.Location = new Point(0, 0);
        this.DicPanel1TopHierPanel.Name = "DicPanel1TopHierPanel";
        this.DicPanel1TopHierPanel.Size = new Size(1013, 63);
        this.DicPanel1TopHierPanel.TabIndex = 3;
        //
        // SavedSelectionGroupBox
        //
        this.SavedSelectionGroupBox.Controls.Add(this.SavedSelectionComboBox);
        this.SavedSelectionGroupBox.Controls.Add(this.SavedSelectionCheckBox);
        this.SavedSelectionGroupBox.Dock = DockStyle.Fill;
        this.SavedSelectionGroupBox.Location = new Point(457, 0);
        this.SavedSelectionGroupBox.Name = "SavedSelectionGroupBox";
        this.SavedSelectionGroupBox.Size = new Size(556, 63);
        this.SavedSelectionGroupBox.TabIndex = 3;
        this.SavedSelectionGroupBox.TabStop = false;
        this.SavedSelectionGroupBox.Text = "Отборы";
        //
        // SavedSelectionComboBox
        //
        this.SavedSelectionComboBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.SavedSelectionComboBox.FormattingEnabled = true;
        this.SavedSelectionComboBox.Location = new Point(30, 23);
        this.SavedSelectionComboBox.Name = "SavedSelectionComboBox";
        this.SavedSelectionComboBox.Size = new Size(512, 26);
        this.SavedSelectionComboBox.TabIndex = 1;
        //
        // SavedSelectionCheckBox
        //
        this.SavedSelectionCheckBox.AutoSize = true;
        this.SavedSelectionCheckBox.Location = new Point(6, 28);
        this.SavedSelectionCheckBox.Name = "SavedSelectionCheckBox";
        this.SavedSelectionCheckBox.Size = new Size(18, 17);
        this.SavedSelectionCheckBox.TabIndex = 0;
        this.SavedSelectionCheckBox.UseVisualStyleBackColor = true;
        //
        // HierarchyGroupBox
        //
        this.HierarchyGroupBox.Controls.Add(this.HierarchyComboBox);
        this.HierarchyGroupBox.Controls.Add(this.HierarchyCheckBox);
        this.HierarchyGroupBox.Dock = DockStyle.Left;
        this.HierarchyGroupBox.Location = new Point(0, 0);
        this.HierarchyGroupBox.Name = "HierarchyGroupBox";
        this.HierarchyGroupBox.Size = new Size(457, 63);
        this.HierarchyGroupBox.TabIndex = 2;
        this.HierarchyGroupBox.TabStop = false;
        this.HierarchyGroupBox.Text = "Иерархия";
        //
        // HierarchyComboBox
        //
        this.HierarchyComboBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.HierarchyComboBox.FormattingEnabled = true;
        this.HierarchyComboBox.Location = new Point(30, 23);
        this.HierarchyComboBox.Name = "HierarchyComboBox";
        this.HierarchyComboBox.Size = new Size(409, 26);
        this.HierarchyComboBox.TabIndex = 2;
        //
        // HierarchyCheckBox
        //
        this.HierarchyCheckBox.AutoSize = true;
        this.HierarchyCheckBox.Location = new Point(7, 28);
        this.HierarchyCheckBox.Name = "HierarchyCheckBox";
        this.HierarchyCheckBox.Size = new Size(18, 17);
        this.HierarchyCheckBox.TabIndex = 0;
        this.HierarchyCheckBox.UseVisualStyleBackColor = true;
        //
        // DictionaryAvailableOperations
        //
        this.DictionaryAvailableOperations.Dock = DockStyle.Fill;
        this.DictionaryAvailableOperations.Location = new Point(0, 0);
        this.DictionaryAvailableOperations.Name = "DictionaryAvailableOperations";
        this.DictionaryAvailableOperations.Size = new Size(1013, 108);
        this.DictionaryAvailableOperations.TabIndex = 0;
        //
        // DictionaryPropertyGrid
        //
        this.DictionaryPropertyGrid.Dock = DockStyle.Fill;
        this.DictionaryPropertyGrid.Location = new Point(0, 0);
        this.DictionaryPropertyGrid.Name = "DictionaryPropertyGrid";
        this.DictionaryPropertyGrid.Size = new Size(1013, 214);
        this.DictionaryPropertyGrid.TabIndex = 0;
        //
        // DictionaryGnDescriptionControl
        //
        this.DictionaryGnDescriptionControl.Dock = DockStyle.Top;
        this.DictionaryGnDescriptionControl.ExistingFormulaIdentifiers =
            (List<string>)resources.GetObject("DictionaryGnDescriptionControl.ExistingFormulaIdentifiers");
        this.DictionaryGnDescriptionControl.Font = new Font("Segoe UI", 9F);
        this.DictionaryGnDescriptionControl.FormulaIdentMaxLength = 20;
        this.DictionaryGnDescriptionControl.Location = new Point(0, 0);
        this.DictionaryGnDescriptionControl.Margin = new Padding(0);
        this.DictionaryGnDescriptionControl.MinimumSize = new Size(360, 184);
        this.DictionaryGnDescriptionControl.Name = "DictionaryGnDescriptionControl";
        this.DictionaryGnDescriptionControl.Padding = new Padding(4);
        this.DictionaryGnDescriptionControl.Size = new Size(1013, 184);
        this.DictionaryGnDescriptionControl.TabIndex = 0;
        //
        // DictionaryControl
        //
        this.AutoScaleDimensions = new SizeF(9F, 18F);
        this.AutoScaleMode = AutoScaleMode.Font;
        this.Controls.Add(this.DictionarySplitContainer);
        this.Controls.Add(this.DictionaryGnDescriptionControl);
        this.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Regular, GraphicsUnit.Point, 204);
        this.Name = "DictionaryControl";
        this.Size = new Size(1013, 862);
        this.DictionarySplitContainer.Panel1.ResumeLayout(false);
        this.DictionarySplitContainer.Panel2.ResumeLayout(false);
        ((ISupportInitialize)this.DictionarySplitContainer).EndInit();
        this.DictionarySplitContainer.ResumeLayout(false);
        this.DicPanel1splitContainer2.Panel1.ResumeLayout(false);
        this.DicPanel1splitContainer2.Panel2.ResumeLayout(false);
        ((ISupportInitialize)this.DicPanel1splitContainer2).EndInit();
        this.DicPanel1splitContainer2.ResumeLayout(false);
        this.DicValuesMainSplitContainer.Panel1.ResumeLayout(false);
        this.DicValuesMainSplitContainer.Panel2.ResumeLayout(false);
        ((ISupportInitialize)this.DicValuesMainSplitContainer).EndInit();
        this.DicValuesMainSplitContainer.ResumeLayout(false);
        this.DicValuesTreePanel.ResumeLayout(false);
        this.DicValuesTreeHeaderPanel.ResumeLayout(false);
        this.DicPanel1TopHierPanel.ResumeLayout(false);
        this.SavedSelectionGroupBox.ResumeLayout(false);
        this.SavedSelectionGroupBox.PerformLayout();
        this.HierarchyGroupBox.ResumeLayout(false);
        this.HierarchyGroupBox.PerformLayout();
        this.ResumeLayout(false);
    }

    #endregion

    #region UIElements

    /// <summary>
    /// One displayed value shared by the tree node Tag and the list item Tag; TreeNode stays null
    /// while the tree is hidden, which the sync handlers check.
    /// </summary>
    private sealed class DictionaryValueViewRow
    {
        public int RowIndex { get; set; }
        public (int rowIndex, string valCode) ValueKey { get; set; }
        public ZenviVoDicValue DicValue { get; set; }
        public string DisplayName { get; set; }
        public string ParentCode { get; set; }
        public string[] AttributeValues { get; set; }
        public TreeNode TreeNode { get; set; }
        public ListViewItem ListViewItem { get; set; }
    }

    /// <summary>
    /// Subclasses a control's native window without replacing the control. The control handles each
    /// message first, and the callback runs afterwards only for the listed message ids.
    /// </summary>
    private sealed class ControlMessageHook : NativeWindow
    {
        private readonly Action callback;
        private readonly HashSet<int> messages;

        public ControlMessageHook(IntPtr handle, Action callback, params int[] messages)
        {
            this.callback = callback;
            // A null message list becomes an empty set, in which case the callback never runs.
            this.messages = new HashSet<int>(messages ?? Array.Empty<int>());
            AssignHandle(handle);
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (messages.Contains(m.Msg) && callback != null)
                callback();
        }
    }

    /// <summary>
    /// Gives code holding only the grid's SelectedObject a way to reach the dictionary that is
    /// being wrapped.
    /// </summary>
    private interface IDictionaryFilteredPropertyGridObject
    {
        ZenviVoDictionary SourceObject { get; }
    }

    /// <summary>
    /// Passes every type-descriptor call on to the wrapped dictionary and only filters its
    /// properties; GetPropertyOwner returns that dictionary, so grid edits are written straight
    /// into CurrentDic, which is what the JSON comparison later detects.
    /// </summary>
    private abstract class DictionaryPropertyGridObjectWrapper :
        ICustomTypeDescriptor,
        IDictionaryFilteredPropertyGridObject
    {
        /// <summary>
        /// Checked before the allowed list, so these names stay hidden even if one of them is added
        /// to AllowedPropertyNames.
        /// </summary>
        private static readonly HashSet<string> AlwaysHiddenPropertyNames =
            new(StringComparer.OrdinalIgnoreCase)
            {
                nameof(ZenviVoDictionary.ObjCode),
                nameof(ZenviVoDictionary.ObjName),
                nameof(ZenviVoDictionary.DicCode),
                nameof(ZenviVoDictionary.FormulaIdent),
                nameof(ZenviVoDictionary.ObjFullName),
                nameof(ZenviVoDictionary.ObjType),
                nameof(ZenviVoDictionary.GnType)
            };

        /// <summary>
        /// Only properties named here appear in the grid, compared without regard to case; any
        /// other property of ZenviVoDictionary stays hidden.
        /// </summary>
        private static readonly HashSet<string> AllowedPropertyNames =
            new(StringComparer.OrdinalIgnoreCase)
            {
                nameof(ZenviVoDictionary.TableName),
                nameof(ZenviVoDictionary.KeyCodeFieldName),
                nameof(ZenviVoDictionary.KeyCodeFieldType),
                nameof(ZenviVoDictionary.IsFilterVers),
                nameof(ZenviVoDictionary.DescFieldName),
                nameof(ZenviVoDictionary.SortFieldName),
                nameof(ZenviVoDictionary.AddDvTables),
                nameof(ZenviVoDictionary.LdSrc),
                nameof(ZenviVoDictionary.WebResourcesDB),
                nameof(ZenviVoDictionary.AttrIdntWithRefKey),
                nameof(ZenviVoDictionary.DicDbConnectionCode),
                nameof(ZenviVoDictionary.IsManageFileVisible)
            };

        protected DictionaryPropertyGridObjectWrapper(ZenviVoDictionary sourceObject, bool isReadOnly)
        {
            SourceObject = sourceObject;
            IsReadOnly = isReadOnly;
        }

        public ZenviVoDictionary SourceObject { get; }

        protected bool IsReadOnly { get; }
        
        AttributeCollection ICustomTypeDescriptor.GetAttributes()
        {
            return TypeDescriptor.GetAttributes(SourceObject, true);
        }

        string ICustomTypeDescriptor.GetClassName()
        {
            return TypeDescriptor.GetClassName(SourceObject, true);
        }

        string ICustomTypeDescriptor.GetComponentName()
        {
            return TypeDescriptor.GetComponentName(SourceObject, true);
        }

        TypeConverter ICustomTypeDescriptor.GetConverter()
        {
            return TypeDescriptor.GetConverter(SourceObject, true);
        }

        EventDescriptor ICustomTypeDescriptor.GetDefaultEvent()
        {
            return TypeDescriptor.GetDefaultEvent(SourceObject, true);
        }

        PropertyDescriptor ICustomTypeDescriptor.GetDefaultProperty()
        {
            return TypeDescriptor.GetDefaultProperty(SourceObject, true);
        }

        object ICustomTypeDescriptor.GetEditor(Type editorBaseType)
        {
            return TypeDescriptor.GetEditor(SourceObject, editorBaseType, true);
        }

        EventDescriptorCollection ICustomTypeDescriptor.GetEvents(Attribute[] attributes)
        {
            return TypeDescriptor.GetEvents(SourceObject, attributes, true);
        }

        EventDescriptorCollection ICustomTypeDescriptor.GetEvents()
        {
            return TypeDescriptor.GetEvents(SourceObject, true);
        }

        /// <summary>
        /// Keeps only allowed, non-hidden descriptors in the order TypeDescriptor gives them,
        /// wrapping each in a read-only descriptor when IsReadOnly is set.
        /// </summary>
        PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties(Attribute[] attributes)
        {
            var baseProperties = TypeDescriptor.GetProperties(SourceObject, attributes, true);
            var filteredProperties = new List<PropertyDescriptor>();

            foreach (PropertyDescriptor propertyDescriptor in baseProperties)
            {
                if (propertyDescriptor == null)
                    continue;

                if (AlwaysHiddenPropertyNames.Contains(propertyDescriptor.Name))
                    continue;

                if (!AllowedPropertyNames.Contains(propertyDescriptor.Name))
                    continue;

                filteredProperties.Add(IsReadOnly
                    ? new ReadOnlyDictionaryPropertyDescriptor(propertyDescriptor)
                    : propertyDescriptor);
            }

            return new PropertyDescriptorCollection(filteredProperties.ToArray(), true);
        }

        PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties()
        {
            return ((ICustomTypeDescriptor)this).GetProperties(null);
        }

        object ICustomTypeDescriptor.GetPropertyOwner(PropertyDescriptor pd)
        {
            return SourceObject;
        }
    }

    /// <summary>
    /// Reads through to the base descriptor; SetValue and ResetValue do nothing, and CanResetValue
    /// is false, so neither the grid nor code can change a value through it.
    /// </summary>
    private sealed class ReadOnlyDictionaryPropertyDescriptor : PropertyDescriptor
    {
        private readonly PropertyDescriptor basePropertyDescriptor;

        public ReadOnlyDictionaryPropertyDescriptor(PropertyDescriptor basePropertyDescriptor)
            : base(basePropertyDescriptor)
        {
            this.basePropertyDescriptor = basePropertyDescriptor;
        }

        public override bool CanResetValue(object component)
        {
            return false;
        }

        public override Type ComponentType => basePropertyDescriptor.ComponentType;

        public override object GetValue(object component)
        {
            return basePropertyDescriptor.GetValue(component);
        }

        public override bool IsReadOnly => true;

        public override Type PropertyType => basePropertyDescriptor.PropertyType;

        public override void ResetValue(object component)
        {
        }

        public override void SetValue(object component, object value)
        {
        }

        public override bool ShouldSerializeValue(object component)
        {
            return basePropertyDescriptor.ShouldSerializeValue(component);
        }

        public override string Category => basePropertyDescriptor.Category;

        public override string Description => basePropertyDescriptor.Description;

        public override string DisplayName => basePropertyDescriptor.DisplayName;

        /// <summary>
        /// Copies the base attributes without any existing ReadOnlyAttribute and then adds
        /// ReadOnlyAttribute.Yes, so exactly one read-only marker remains.
        /// </summary>
        public override AttributeCollection Attributes
        {
            get
            {
                var attributes = new List<Attribute>();
                foreach (Attribute attribute in basePropertyDescriptor.Attributes)
                {
                    if (attribute is ReadOnlyAttribute)
                        continue;

                    attributes.Add(attribute);
                }

                attributes.Add(ReadOnlyAttribute.Yes);
                return new AttributeCollection(attributes.ToArray());
            }
        }
    }

    /// <summary>
    /// The concrete wrapper that SetDictionaryPropertyGridSelectedObject creates; all behaviour
    /// comes from the base class.
    /// </summary>
    private sealed class DictionaryPropertyGridWrapper : DictionaryPropertyGridObjectWrapper
    {
        public DictionaryPropertyGridWrapper(ZenviVoDictionary sourceObject, bool isReadOnly)
            : base(sourceObject, isReadOnly)
        {
        }
    }
    #endregion
}
