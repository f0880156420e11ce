/*
 * Provides the management side of a Windows Forms model panel. It fills the data-table and
 * dictionary list boxes and builds their right-click menus. It guards switches between the
 * development and management tabs, and it drives selection, creation and parameter editing of
 * repository versions. UI handlers start operations through an operation manager, and the public
 * Execute methods take an execution context and return an operation result. State is shared
 * through the version combo box, the managementEditedVersion field, the isManagementVersionLoading
 * flag that mutes selection handlers while rebinding, and a flag that carries tab-switch approval
 * from Deselecting to Selecting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using ElveBex.GeneralObjects;
using ElveBex.ZENVIVONavigator;
using ElveBex.ZENVIVONavigator.Versions;
using ElveBex.DraroTro;

using Newtonsoft.Json.Linq;
using NLog;

namespace ElveBex.ZENVIVORepModel
{
    public partial class ModelPanel2 : UserControl
    {
        /// <summary>
        /// Rebuilds the data-table list from the development repository and keeps the user's
        /// selection by code. A missing add-in or repository, a null result or any exception from
        /// the repository all produce an empty list instead of an error.
        /// </summary>
        private void RefreshManagementDataTablesList()
        {
            if (TDataListBox == null) return;

            // The code is captured before rebinding because resetting DataSource drops the current
            // SelectedItem.
            string selectedValCode = null;
            ZenviVoDicValue selectedDataTable = TDataListBox.SelectedItem as ZenviVoDicValue;
            if (selectedDataTable != null)
                selectedValCode = selectedDataTable.ValCode;

            List<ZenviVoDicValue> dataTables = new List<ZenviVoDicValue>();
            try
            {
                if (Globals.ThisAddIn != null && Globals.ThisAddIn.RepositoryDev != null)
                    dataTables = Globals.ThisAddIn.RepositoryDev.GetDataTables() ?? new List<ZenviVoDicValue>();
            }
            catch
            {
                dataTables = new List<ZenviVoDicValue>();
            }

            // DataSource is cleared first so the members can be reset. ValueMember is set before
            // the new list is assigned so that SelectedValue below can match items by ValCode.
            TDataListBox.DataSource = null;
            TDataListBox.ValueMember = "ValCode";
            TDataListBox.DisplayMember = "ValName";
            TDataListBox.DataSource = dataTables;

            // Restores the earlier selection by code. A blank code leaves whatever selection the
            // binding produced.
            if (!string.IsNullOrWhiteSpace(selectedValCode))
                TDataListBox.SelectedValue = selectedValCode;
        }

        private ZenviVoDicValue GetSelectedManagementDataTable()
        {
            return TDataListBox != null ? TDataListBox.SelectedItem as ZenviVoDicValue : null;
        }

        /// <summary>
        /// A right-click selects the item under the cursor so the context menu acts on it. Over
        /// empty space IndexFromPoint returns -1, which clears the selection, and the menu's
        /// Opening handler then cancels the menu.
        /// </summary>
        private void TDataListBox_MouseDown(object sender, MouseEventArgs e)
        {
            if (TDataListBox == null || e.Button != MouseButtons.Right) return;
            int index = TDataListBox.IndexFromPoint(e.Location);
            TDataListBox.SelectedIndex = index;
        }

        /// <summary>
        /// The menu opens only when a data table is selected. The load submenu is rebuilt on every
        /// opening so it reflects the model values as they are now.
        /// </summary>
        private void TableDataContextMenuStrip_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            ZenviVoDicValue selectedDataTable = GetSelectedManagementDataTable();
            e.Cancel = selectedDataTable == null;
            if (!e.Cancel)
                RefreshManagementTableDataLoadMenu(selectedDataTable);
        }

        private void RefreshManagementTableDataLoadMenu(ZenviVoDicValue dataTable)
        {
            if (tableDataLoadToolStripMenuItem == null) return;

            // Old items are discarded together with their Click subscriptions, so rebuilding does
            // not pile up handlers.
            tableDataLoadToolStripMenuItem.DropDownItems.Clear();

            List<ZenviVoDicValue> loadSources = GetTableDataLoadSources(dataTable);
            foreach (ZenviVoDicValue loadSource in loadSources)
            {
                // The name is the caption, or the code when the name is blank. The Tag holds the
                // code that the click handler reads back.
                string caption = !string.IsNullOrWhiteSpace(loadSource.ValName) ? loadSource.ValName : loadSource.ValCode;
                ToolStripMenuItem loadSourceItem = new ToolStripMenuItem(caption);
                loadSourceItem.Tag = loadSource.ValCode;
                loadSourceItem.Click += TableDataLoadSourceToolStripMenuItem_Click;
                tableDataLoadToolStripMenuItem.DropDownItems.Add(loadSourceItem);
            }

            // With no sources the load item stays in the menu but is disabled.
            tableDataLoadToolStripMenuItem.Enabled = loadSources.Count > 0;
        }

        /// <summary>
        /// Collects the general model values that load into the given table data. It returns an
        /// empty list when the table has no code or when any link in the repository chain is null.
        /// </summary>
        private List<ZenviVoDicValue> GetTableDataLoadSources(ZenviVoDicValue dataTable)
        {
            List<ZenviVoDicValue> sources = new List<ZenviVoDicValue>();
            if (dataTable == null || string.IsNullOrWhiteSpace(dataTable.ValCode) ||
                RepositoryDev == null || RepositoryDev.Model == null || RepositoryDev.Model.General == null ||
                RepositoryDev.Model.General.Values == null)
                return sources;

            foreach (ZenviVoDicValue value in RepositoryDev.Model.General.Values)
            {
                if (!IsTableDataLoadSource(value, dataTable.ValCode)) continue;
                sources.Add(value);
            }

            // Sorting uses the name, or the code when the name is null, case-insensitively in the
            // current culture. For example, names "b", null (code "A") and "c" sort as "A", "b",
            // "c".
            return sources
                .OrderBy(v => v.ValName ?? v.ValCode, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// A value qualifies only when all of these hold: it is not deleted, its first hierarchy
        /// link has a non-blank Item2, its general type is ptAlign, ptData or ptNumer, and that
        /// link points to an existing, non-deleted value of type ptTableData. A null or blank
        /// expected code accepts any table-data target.
        /// </summary>
        private bool IsTableDataLoadSource(ZenviVoDicValue value, string expectedTableDataCode = null)
        {
            if (value == null || value.State == (int)ShSaveState.del ||
                value.HierLinks == null || value.HierLinks.Length == 0 ||
                string.IsNullOrWhiteSpace(value.HierLinks[0].Item2))
                return false;

            int gnType;
            try
            {
                // A value whose type cannot be read is treated as not a source and is not reported
                // as an error.
                gnType = value.GetGnType();
            }
            catch
            {
                return false;
            }

            if (gnType != (int)GeneralType.ptAlign &&
                gnType != (int)GeneralType.ptData &&
                gnType != (int)GeneralType.ptNumer)
                return false;

            // The second item of the first hierarchy link is taken as the code of the target table
            // data. The comparison ignores case, so "td1" matches "TD1".
            string tableDataCode = value.HierLinks[0].Item2;
            if (!string.IsNullOrWhiteSpace(expectedTableDataCode) &&
                !string.Equals(tableDataCode, expectedTableDataCode, StringComparison.OrdinalIgnoreCase))
                return false;

            // The target must resolve to a live value. A dangling or deleted link excludes the
            // source.
            ZenviVoDicValue tableData = FindGeneralValueByCode(tableDataCode);
            if (tableData == null || tableData.State == (int)ShSaveState.del)
                return false;

            try
            {
                return tableData.GetGnType() == (int)GeneralType.ptTableData;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Open and save pass no load source. Load passes the code of the chosen submenu item.
        /// </summary>
        private void TableDataOpenToolStripMenuItem_Click(object sender, EventArgs e)
        {
            RunManagementTableDataOperationFromUi("ADMIN_TABLE_DATA_OPEN", null);
        }

        private void TableDataLoadSourceToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ToolStripMenuItem item = sender as ToolStripMenuItem;
            // The code comes from the Tag set when the submenu was built. A blank code starts no
            // operation.
            string loadSourceCode = item != null ? Convert.ToString(item.Tag) : null;
            if (!string.IsNullOrWhiteSpace(loadSourceCode))
                RunManagementTableDataOperationFromUi("ADMIN_TABLE_DATA_LOAD", loadSourceCode);
        }

        private void TableDataSaveToolStripMenuItem_Click(object sender, EventArgs e)
        {
            RunManagementTableDataOperationFromUi("ADMIN_TABLE_DATA_SAVE", null);
        }

        /// <summary>
        /// Safe to call repeatedly. Handlers are removed before they are added, so they are never
        /// subscribed twice, and the context menu is created only while the field is null.
        /// </summary>
        private void InitializeManagementDictionaryListBox()
        {
            if (DictionaryListBox == null) return;

            DictionaryListBox.ValueMember = "ObjCode";
            DictionaryListBox.DisplayMember = "ObjName";
            DictionaryListBox.MouseDown -= DictionaryListBox_MouseDown;
            DictionaryListBox.MouseDown += DictionaryListBox_MouseDown;
            DictionaryListBox.DoubleClick -= DictionaryListBox_DoubleClick;
            DictionaryListBox.DoubleClick += DictionaryListBox_DoubleClick;

            if (dictionaryContextMenuStrip == null)
            {
                dictionaryContextMenuStrip = new ContextMenuStrip();
                dictionaryContextMenuStrip.Opening += DictionaryContextMenuStrip_Opening;

                dictionaryEditToolStripMenuItem = new ToolStripMenuItem("Редактировать справочник");
                dictionaryEditToolStripMenuItem.Click += DictionaryEditToolStripMenuItem_Click;
                dictionaryContextMenuStrip.Items.Add(dictionaryEditToolStripMenuItem);
            }

            DictionaryListBox.ContextMenuStrip = dictionaryContextMenuStrip;
        }

        /// <summary>
        /// Follows the same pattern as the data-table list. It wraps each non-null dictionary value
        /// in ManagementDictionaryListItemData and matches the selection by ObjCode. Errors and
        /// missing model parts produce an empty list.
        /// </summary>
        private void RefreshManagementDictionariesList()
        {
            if (DictionaryListBox == null) return;

            string selectedObjCode = null;
            ManagementDictionaryListItemData selectedItem = DictionaryListBox.SelectedItem as ManagementDictionaryListItemData;
            if (selectedItem != null)
                selectedObjCode = selectedItem.ObjCode;

            List<ManagementDictionaryListItemData> dictionaries = new List<ManagementDictionaryListItemData>();
            try
            {
                if (Globals.ThisAddIn != null && Globals.ThisAddIn.RepositoryDev != null &&
                    Globals.ThisAddIn.RepositoryDev.Model != null && Globals.ThisAddIn.RepositoryDev.Model.General != null)
                {
                    List<ZenviVoDicValue> dictionaryValues = Globals.ThisAddIn.RepositoryDev.Model.General.GetDictionaries(true) ?? new List<ZenviVoDicValue>();
                    dictionaries = dictionaryValues
                        .Where(v => v != null)
                        .Select(v => new ManagementDictionaryListItemData { DictionaryGnValue = v })
                        .ToList();
                }
            }
            catch
            {
                dictionaries = new List<ManagementDictionaryListItemData>();
            }

            // DataSource is cleared and the members set again before binding, so SelectedValue can
            // match on ObjCode.
            DictionaryListBox.DataSource = null;
            DictionaryListBox.ValueMember = "ObjCode";
            DictionaryListBox.DisplayMember = "ObjName";
            DictionaryListBox.DataSource = dictionaries;

            if (!string.IsNullOrWhiteSpace(selectedObjCode))
                DictionaryListBox.SelectedValue = selectedObjCode;
        }

        /// <summary>
        /// Returns null when the list is missing, nothing is selected or the selected item is not a
        /// wrapper.
        /// </summary>
        private ZenviVoDicValue GetSelectedManagementDictionary()
        {
            ManagementDictionaryListItemData item = DictionaryListBox != null
                ? DictionaryListBox.SelectedItem as ManagementDictionaryListItemData
                : null;
            return item != null ? item.DictionaryGnValue : null;
        }

        /// <summary>
        /// Same right-click selection as the data-table list. A click on empty space clears the
        /// selection, so the Opening handler cancels the menu.
        /// </summary>
        private void DictionaryListBox_MouseDown(object sender, MouseEventArgs e)
        {
            if (DictionaryListBox == null || e.Button != MouseButtons.Right) return;
            int index = DictionaryListBox.IndexFromPoint(e.Location);
            DictionaryListBox.SelectedIndex = index;
        }

        private void DictionaryContextMenuStrip_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = GetSelectedManagementDictionary() == null;
        }

        private void DictionaryEditToolStripMenuItem_Click(object sender, EventArgs e)
        {
            RunManagementDictionaryOperationFromUi();
        }

        /// <summary>
        /// A double-click opens the dictionary editor only when an item is selected.
        /// </summary>
        private void DictionaryListBox_DoubleClick(object sender, EventArgs e)
        {
            if (GetSelectedManagementDictionary() != null)
                RunManagementDictionaryOperationFromUi();
        }

        /// <summary>
        /// Only leaving the development tab while the management tab exists triggers a check. The
        /// flag is reset first so an approval from an earlier attempt cannot carry over. Cancel is
        /// set before asking, so a refusal leaves the switch blocked.
        /// </summary>
        private void ModelPanelTabControl_Deselecting(object sender, TabControlCancelEventArgs e)
        {
            managementTabSwitchApprovedOnDeselecting = false;

            if (e == null || e.TabPage != DevelopmentTabPage || ModelPanelTabControl == null ||
                !ModelPanelTabControl.TabPages.Contains(ManagmentTabPage))
                return;

            e.Cancel = true;
            if (!TryApproveManagementTabSwitch()) return;

            // Records the approval so the Selecting handler that follows does not ask the user a
            // second time.
            managementTabSwitchApprovedOnDeselecting = true;
            e.Cancel = false;
        }

        /// <summary>
        /// Reacts only to selecting the management tab. If Deselecting already approved this
        /// switch, the flag is consumed and the switch goes ahead. Otherwise, for example when
        /// arriving from another tab, the approval runs here.
        /// </summary>
        private void ModelPanelTabControl_Selecting(object sender, TabControlCancelEventArgs e)
        {
            if (e == null || e.TabPage != ManagmentTabPage) return;

            if (managementTabSwitchApprovedOnDeselecting)
            {
                managementTabSwitchApprovedOnDeselecting = false;
                return;
            }

            e.Cancel = !TryApproveManagementTabSwitch();
        }

        /// <summary>
        /// Pending automatic operations are committed first so they are counted. If any operations
        /// are pending, the user is asked a yes/no question, and a refusal or a failed save cancels
        /// the switch. The count is checked again after saving because the save can leave
        /// operations behind. On success the dictionary list is refreshed. Any exception is
        /// reported and counts as a refusal.
        /// </summary>
        private bool TryApproveManagementTabSwitch()
        {
            try
            {
                CommitPendingDevelopmentAutoOperationsBeforeToolStripAction();

                if (GetPendingDevelopmentOperationsCount() > 0)
                {
                    if (!ZenviVoMessage.Question("Сохранить все не сохраненные операции?", "Несохранённые операции"))
                        return false;

                    if (!SaveAllDevelopmentObjects()) return false;
                    if (GetPendingDevelopmentOperationsCount() > 0)
                    {
                        // Reaching this point means the save reported success but operations still
                        // remain, so the switch is refused with an error.
                        ZenviVoMessage.ZenviVoError(9134, "После сохранения остались несохранённые операции. Переход отменён.", "ERROR");
                        return false;
                    }
                }

                RefreshManagementDictionariesList();
                return true;
            }
            catch (Exception ex)
            {
                ZenviVoMessage.ZenviVoError(9134, "Не удалось проверить или сохранить операции перед переходом на «Управление моделью»: " + ex.Message, "ERROR");
                return false;
            }
        }

        /// <summary>
        /// Acts as a fallback. If the management tab ended up selected while operations are still
        /// pending and approval fails, the development tab is selected again and the AI step is
        /// skipped.
        /// </summary>
        private void ModelPanelTabControl_Selected(object sender, TabControlEventArgs e)
        {
            managementTabSwitchApprovedOnDeselecting = false;
            if (e != null && e.TabPage == ManagmentTabPage &&
                ModelPanelTabControl != null && ModelPanelTabControl.TabPages.Contains(DevelopmentTabPage) &&
                GetPendingDevelopmentOperationsCount() > 0 && !TryApproveManagementTabSwitch())
            {
                ModelPanelTabControl.SelectedTab = DevelopmentTabPage;
                return;
            }

            // The AI step runs only when the ribbon's AI toggle is checked and an AI controller
            // exists that is not already switching mode.
            if (e == null || Globals.Ribbons == null || Globals.Ribbons.ZenviVoRibbon == null ||
                Globals.Ribbons.ZenviVoRibbon.AIToggleButton == null ||
                !Globals.Ribbons.ZenviVoRibbon.AIToggleButton.Checked || Globals.ThisAddIn == null)
                return;

            ElveBex.AI.AIController aiController = Globals.ThisAddIn.aiController;
            if (aiController == null || aiController.IsSwitchingAIMode) return;

            // Moving to either the development or the management tab puts the open AI dialog into
            // Model mode for this panel.
            if (e.TabPage == DevelopmentTabPage || e.TabPage == ManagmentTabPage)
                aiController.SwitchOpenDialogMode(ElveBex.AI.AIDialogMode.Model, this);
        }

        /// <summary>
        /// Rebinds the version combo with the non-deleted versions from the admin repository, then
        /// selects the given code or clears the selection, and refreshes the base-version combo.
        /// The loading flag mutes SelectedIndexChanged during the rebind. It is reset in finally so
        /// an exception cannot leave selection handling muted.
        /// </summary>
        public void RefreshManagementVersionsComboBox(string selectVersionCode = null)
        {
            isManagementVersionLoading = true;
            try
            {
                ZENVIVOVersions versions = GetRepositoryVersionsForManagement();
                List<ZenviVoDicValue> versionValues = versions != null && versions.Values != null
                    ? versions.Values.Where(v => v != null && v.State != (int)ShSaveState.del).ToList()
                    : new List<ZenviVoDicValue>();

                BindManagementVersionComboBox(
                    VersionStripComboBox != null ? VersionStripComboBox.ComboBox : null,
                    versionValues);

                if (VersionStripComboBox != null)
                {
                    ComboBox comboBox = VersionStripComboBox.ComboBox;
                    if (!string.IsNullOrWhiteSpace(selectVersionCode))
                        comboBox.SelectedValue = selectVersionCode;
                    else
                    {
                        // Both the index and the text are cleared so the combo shows nothing
                        // selected.
                        comboBox.SelectedIndex = -1;
                        comboBox.Text = string.Empty;
                    }
                }

                RefreshVersionBaseComboBox(versionValues);
            }
            finally
            {
                isManagementVersionLoading = false;
            }

            // Runs once, after the loading flag is cleared. A selected version goes through the
            // set-version operation, and no selection shows the empty version state.
            if (GetSelectedManagementVersion() != null)
                RunSetManagementVersionOperation();
            else
                ApplySelectedManagementVersion();

            RefreshVersionBaseControlsState();
        }

        /// <summary>
        /// DropDownList stops free text, so a selection can only come from the bound list.
        /// </summary>
        private void BindManagementVersionComboBox(ComboBox comboBox, List<ZenviVoDicValue> versionValues)
        {
            if (comboBox == null) return;

            comboBox.DataSource = null;
            comboBox.ValueMember = "ValCode";
            comboBox.DisplayMember = "ValName";
            comboBox.DataSource = versionValues;
            comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        }

        /// <summary>
        /// Returns null when the add-in or admin repository is missing, or when reading Versions
        /// throws.
        /// </summary>
        private ZENVIVOVersions GetRepositoryVersionsForManagement()
        {
            try
            {
                return Globals.ThisAddIn != null && Globals.ThisAddIn.RepositoryAdmin != null
                    ? Globals.ThisAddIn.RepositoryAdmin.Versions
                    : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Ignored while the combo is rebinding or a version is being edited, so the edit target is
        /// not replaced in the middle of an edit.
        /// </summary>
        private void VersionStripComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (isManagementVersionLoading || VersionEditMode) return;
            if (GetSelectedManagementVersion() != null)
                RunSetManagementVersionOperation();
            else
                ApplySelectedManagementVersion();
        }

        /// <summary>
        /// A version counts as loaded only when its code equals both VerCodeLoaded and the model's
        /// current version code, ignoring case. For example, selected "V1", VerCodeLoaded "v1" and
        /// model version "V2" gives false.
        /// </summary>
        private bool IsManagementVersionLoaded(ZenviVoDicValue version)
        {
            ZenviVoFullModel repositoryAdmin = Globals.ThisAddIn != null ? Globals.ThisAddIn.RepositoryAdmin : null;
            return version != null &&
                !string.IsNullOrWhiteSpace(version.ValCode) &&
                repositoryAdmin != null &&
                repositoryAdmin.Model != null &&
                repositoryAdmin.Model.Vers != null &&
                !string.IsNullOrWhiteSpace(repositoryAdmin.VerCodeLoaded) &&
                string.Equals(repositoryAdmin.VerCodeLoaded, version.ValCode, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(repositoryAdmin.Model.Vers.ValCode, version.ValCode, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Shows the selected version only if it is actually loaded; otherwise it shows the empty
        /// state. Edit locks and toolbar buttons are reset to the non-editing state.
        /// </summary>
        private void ApplySelectedManagementVersion()
        {
            ZenviVoDicValue selectedVersion = GetSelectedManagementVersion();
            if (!IsManagementVersionLoaded(selectedVersion))
                selectedVersion = null;

            managementEditedVersion = selectedVersion;
            VersionCode = selectedVersion != null ? selectedVersion.ValCode : null;
            ShowManagementVersion(selectedVersion, false, false);
            ApplyManagementVersionEditLocks(ManagementVersionEditKind.None);
            RefreshManagementVersionToolStripButtons(ManagementVersionEditKind.None);
            RefreshVersionBaseControlsState();
            RefreshManagementTaskLabels();
        }

        /// <summary>
        /// Clearing VerCodeLoaded makes IsManagementVersionLoaded false, so the following apply
        /// step shows the empty state.
        /// </summary>
        private void RejectManagementVersionLoad()
        {
            ZenviVoFullModel repositoryAdmin = Globals.ThisAddIn != null ? Globals.ThisAddIn.RepositoryAdmin : null;
            if (repositoryAdmin != null)
                repositoryAdmin.VerCodeLoaded = null;

            ClearManagementVersionSelection();
            ApplySelectedManagementVersion();
        }

        private ZenviVoDicValue GetSelectedManagementVersion()
        {
            if (VersionStripComboBox == null) return null;
            return VersionStripComboBox.ComboBox.SelectedItem as ZenviVoDicValue;
        }

        /// <summary>
        /// The label shows "[code]", or "[]" when there is no version or code. Only the name box's
        /// read-only state depends on editName.
        /// </summary>
        private void ShowManagementVersion(ZenviVoDicValue version, bool editParameters, bool editName)
        {
            if (VersionCodeLabel != null)
                VersionCodeLabel.Text = version != null && !string.IsNullOrWhiteSpace(version.ValCode)
                    ? "[" + version.ValCode + "]"
                    : "[]";

            if (VersionNameTextBox != null)
            {
                VersionNameTextBox.Text = version != null ? Convert.ToString(version.ValName) : string.Empty;
                VersionNameTextBox.ReadOnly = !editName;
            }

            ZENVIVOVersions versions = GetRepositoryVersionsForManagement();
            if (VersionParametersEditorMNG != null)
            {
                VersionParametersEditorMNG.EditMode = editParameters;
                VersionParametersEditorMNG.VersionParametersEditor_Set(
                    versions != null ? versions.AttrList : null,
                    version);
                // EditMode is assigned again after the editor is loaded, so the editor ends in the
                // requested mode.
                VersionParametersEditorMNG.EditMode = editParameters;
            }
        }

        private void VersionParametersEditorMNG_CancelEditRequested(object sender, EventArgs e)
        {
            if (VersionEditMode)
                CancelManagementVersionEditMode();
        }

        private void VersionCancelToolStripButton_Click(object sender, EventArgs e)
        {
            CancelManagementVersionEditMode();
        }

        /// <summary>
        /// Works in two steps. The first click enters parameter editing for the selected version. A
        /// click while editing parameters runs the parameter-edit operation and leaves edit mode
        /// only on success. A click during any other kind of edit does nothing.
        /// </summary>
        private void ParameterEditorToolStripButton_Click(object sender, EventArgs e)
        {
            if (!VersionEditMode)
            {
                ZenviVoDicValue selectedVersion = GetSelectedManagementVersion();
                if (selectedVersion == null) return;

                managementEditedVersion = selectedVersion;
                SetManagementVersionEditMode(
                    ManagementVersionEditKind.Parameters,
                    selectedVersion);
                return;
            }

            if (managementVersionEditKind == ManagementVersionEditKind.Parameters)
            {
                ZenviVoOperationResult result = RunAdministratorVersionOperation(
                    "ADMIN_VERSION_PARAMETERS_EDIT",
                    "CurrentVersionParameters");
                if (result != null && result.Success)
                    SetManagementVersionEditMode(ManagementVersionEditKind.None, managementEditedVersion);
            }
        }

        /// <summary>
        /// Works in two steps. The first click creates an empty version and enters new-version
        /// mode. The second click runs the create operation, and on success leaves edit mode and
        /// reloads the combo with the new version selected.
        /// </summary>
        private void NewVersionToolStripButton_Click(object sender, EventArgs e)
        {
            if (!VersionEditMode)
            {
                ZenviVoDicValue newVersion = CreateEmptyManagementVersionValue();
                managementEditedVersion = newVersion;
                SetManagementVersionEditMode(ManagementVersionEditKind.NewVersion, newVersion);
                return;
            }

            if (managementVersionEditKind == ManagementVersionEditKind.NewVersion)
            {
                ZenviVoOperationResult result = RunAdministratorVersionOperation(
                    "ADMIN_VERSION_CREATE",
                    "NewVersion");
                if (result == null || !result.Success) return;

                // The new code is read before edit mode is changed, and then passed to the combo
                // refresh for selection.
                string selectedCode = managementEditedVersion != null ? managementEditedVersion.ValCode : null;
                SetManagementVersionEditMode(ManagementVersionEditKind.None, managementEditedVersion);
                RefreshManagementVersionsComboBox(selectedCode);
            }
        }

        private void VersionEditorToolStripButton_Click(object sender, EventArgs e)
        {
            // Refused with an error while a version edit is in progress.
            if (!CanOpenVersionsEditor2()) return;

            RunAdministratorVersionOperation(
                "ADMIN_VERSIONS_LIST_EDIT",
                "VersionsList");
        }

        private ZenviVoOperationResult RunAdministratorVersionOperation(string operationCode, string partType)
        {
            // A null input becomes an empty JSON object in the overload below.
            return RunAdministratorVersionOperation(operationCode, partType, null);
        }

        /// <summary>
        /// Fails with a message when the operation registry is missing. A new manager is created on
        /// each call with no UI service, and the request is marked as launched from the UI.
        /// Failures that are not cancellations are shown to the user; cancellations are silent. The
        /// result is returned either way.
        /// </summary>
        private ZenviVoOperationResult RunAdministratorVersionOperation(string operationCode, string partType, JObject inputData)
        {
            if (registryOperations == null)
            {
                ZenviVoMessage.ZenviVoError(9110, "Не найден реестр операций Repository.registryOperations", "ERROR");
                return ZenviVoOperationResult.Fail("Не найден реестр операций Repository.registryOperations");
            }

            ZenviVoOperationManager manager = new ZenviVoOperationManager(registryOperations, (IMShOperationUiService)null, this);
            ZenviVoOperationResult result = manager.StartFromUi(
                operationCode,
                ZenviVoAdminOperationsRegistrar.CreateVersionsTarget(partType),
                inputData ?? new JObject(),
                "UI",
                null);
            if (result != null && !result.Success && !result.IsCancelled)
                ZenviVoMessage.ZenviVoError(9111, result.ErrorText ?? result.Message, "ERROR");
            return result;
        }

        private ZenviVoOperationResult RunSetManagementVersionOperation()
        {
            ZenviVoDicValue selectedVersion = GetSelectedManagementVersion();
            JObject inputData = new JObject();
            // versionCode becomes a JSON null when nothing is selected.
            inputData["versionCode"] = selectedVersion != null ? selectedVersion.ValCode : null;
            return RunAdministratorVersionOperation("ADMIN_VERSION_SET", "SetVersion", inputData);
        }

        private bool CanOpenVersionsEditor2()
        {
            if (VersionEditMode)
            {
                ZenviVoMessage.ZenviVoError(9107, "Сначала завершите сохранение параметров текущей версии", "ERROR");
                return false;
            }

            return true;
        }

        /// <summary>
        /// After confirmation, copies the development model into the selected version. A non-zero
        /// error code is shown and stops the process; otherwise the version display is re-applied.
        /// </summary>
        private void RefreshModelToolStripButton_Click(object sender, EventArgs e)
        {
            ZenviVoDicValue version = GetSelectedManagementVersion();
            if (version == null) return;

            string versionName = Convert.ToString(version.ValName);
            if (!ZenviVoMessage.Question("Обновить описание модели в версии '" + versionName + "'?", "Подтверждение"))
                return;

            string errorText;
            int error = CopyDevelopmentModelToManagementVersion(version, out errorText);
            if (error != 0)
            {
                ZenviVoMessage.ZenviVoError(error, errorText, "ERROR");
                return;
            }

            ApplySelectedManagementVersion();
        }

        /// <summary>
        /// Delegates to the parameters control. After a success it syncs the versions to storage,
        /// and a sync failure turns the whole result into a failure with the code and text, even
        /// though the structure was already saved.
        /// </summary>
        public ZenviVoOperationResult ExecuteAdminVersionParametersStructureEditOperation(ZenviVoOperationExecutionContext context)
        {
            if (VersionParametersUserControl == null)
                return ZenviVoOperationResult.Fail("Не инициализирован VersionParametersUserControl.");

            ZenviVoOperationResult result = VersionParametersUserControl.ExecuteAdminVersionParametersStructureEditOperation(context);
            if (result != null && result.Success)
            {
                string errorText;
                int error = SyncManagementVersionsToStorage(out errorText);
                if (error != (int)ZenviVoErrors.ERR_OK)
                    return ZenviVoOperationResult.Fail(
                        "Структура параметров сохранена, но синхронизация версий не выполнена: " + error + ": " + errorText,
                        errorText);
            }

            return result;
        }

        /// <summary>
        /// Same delegate-then-sync flow as the structure edit, applied to the development version's
        /// parameters.
        /// </summary>
        public ZenviVoOperationResult ExecuteAdminDevelopmentVersionParametersEditOperation(ZenviVoOperationExecutionContext context)
        {
            if (VersionParametersUserControl == null)
                return ZenviVoOperationResult.Fail("Не инициализирован VersionParametersUserControl.");

            ZenviVoOperationResult result = VersionParametersUserControl.ExecuteAdminDevelopmentVersionParametersEditOperation(context);
            if (result != null && result.Success)
            {
                string errorText;
                int error = SyncManagementVersionsToStorage(out errorText);
                if (error != (int)ZenviVoErrors.ERR_OK)
                    return ZenviVoOperationResult.Fail(
                        "Параметры версии разработки сохранены, но синхронизация хранилища не выполнена: " + error + ": " + errorText,
                        errorText);
            }

            return result;
        }

        /// <summary>
        /// With no selection it shows the empty state and returns Cancelled, which the UI runner
        /// does not report as an error. A load failure clears the loaded code and fails. After a
        /// successful load the UI is refreshed before the storage sync, so a sync failure still
        /// leaves the version shown as set.
        /// </summary>
        public ZenviVoOperationResult ExecuteAdminVersionSetOperation(ZenviVoOperationExecutionContext context)
        {
            ZenviVoDicValue version = GetSelectedManagementVersion();
            if (version == null)
            {
                ApplySelectedManagementVersion();
                return ZenviVoOperationResult.Cancelled("Версия не выбрана.");
            }

            string errorText;
            int error = LoadManagementModelForVersion(version, out errorText);
            if (error != (int)ZenviVoErrors.ERR_OK)
            {
                RejectManagementVersionLoad();
                return ZenviVoOperationResult.Fail(error + ": " + errorText, errorText);
            }

            ApplySelectedManagementVersion();
            RefreshVersionParametersUserControl();
            RefreshVersionBaseControlsState();
            RefreshManagementTaskLabels();

            error = SyncManagementVersionsToStorage(out errorText);
            if (error != (int)ZenviVoErrors.ERR_OK)
                return ZenviVoOperationResult.Fail("Версия установлена, но синхронизация хранилища не выполнена: " + error + ": " + errorText, errorText);

            // The success payload identifies the version by code and name under the ADMIN_VERSIONS
            // object type.
            JObject result = new JObject();
            result["objectType"] = "ADMIN_VERSIONS";
            result["objectId"] = version.ValCode;
            result["versionCode"] = version.ValCode;
            result["versionName"] = version.ValName;
            return ZenviVoOperationResult.Ok("", result);
        }

        /// <summary>
        /// Saves the version prepared by the new-version button in managementEditedVersion. The
        /// payload fields are null when there is no edited version.
        /// </summary>
        public ZenviVoOperationResult ExecuteAdminVersionCreateOperation(ZenviVoOperationExecutionContext context)
        {
            string errorText;
            int error = SaveNewManagementVersion(managementEditedVersion, out errorText);
            if (error != (int)ZenviVoErrors.ERR_OK)
                return ZenviVoOperationResult.Fail(error + ": " + errorText, errorText);

            JObject result = new JObject();
            result["objectType"] = "ADMIN_VERSIONS";
            result["objectId"] = managementEditedVersion != null ? managementEditedVersion.ValCode : null;
            result["versionCode"] = managementEditedVersion != null ? managementEditedVersion.ValCode : null;
            result["versionName"] = managementEditedVersion != null ? managementEditedVersion.ValName : null;
            return ZenviVoOperationResult.Ok("", result);
        }

        /// <summary>
        /// Requests launched by AI take a separate path. Other requests save the parameters of
        /// managementEditedVersion and return its code and name.
        /// </summary>
        public ZenviVoOperationResult ExecuteAdminVersionParametersEditOperation(ZenviVoOperationExecutionContext context)
        {
            if (context != null && context.Request != null && context.Request.Source == ZenviVoOperationLaunchSource.AI)
                return ExecuteAdminVersionParametersEditFromAi(context);

            string errorText;
            int error = SaveVersionParameters(managementEditedVersion, out errorText);
            if (error != (int)ZenviVoErrors.ERR_OK)
                return ZenviVoOperationResult.Fail(error + ": " + errorText, errorText);

            JObject result = new JObject();
            result["objectType"] = "ADMIN_VERSIONS";
            result["objectId"] = managementEditedVersion != null ? managementEditedVersion.ValCode : null;
            result["versionCode"] = managementEditedVersion != null ? managementEditedVersion.ValCode : null;
            result["versionName"] = managementEditedVersion != null ? managementEditedVersion.ValName : null;
            return ZenviVoOperationResult.Ok("", result);
        }
    }
}
