/*
 * Manages repository versions for the panel: it applies parameter values to a version from a JSON
 * request, opens the version list editor, creates a new version from the development model, saves
 * edited parameters and moves the panel in and out of version edit mode. The save paths follow one
 * sequence. First EnsureManagementVersionValueStructure pads the version's values. Then
 * VersionsSaveOpn receives a map from the stored code to the current code, the version is marked
 * Normal with LoadedValCode equal to ValCode, and the versions are synced to storage. Edit mode is
 * held in VersionEditMode, managementVersionEditKind, managementEditedVersion and a JSON snapshot
 * that cancel uses to roll back. Locking the files group box records its colors once so that
 * unlocking can put them back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using NLog;
using ElveBex.DraroTro;
using ElveBex.ZENVIVOData;

namespace ElveBex.ZENVIVORepModel
{
    public partial class ModelPanel2 : UserControl
    {
        /// <summary>
        /// Applies a batch of parameter values to one version and saves it. The input must carry
        /// versionCode and a non-empty values array. Each element is a JSON object that names a
        /// parameter by parameterCode, or by formulaIdent when parameterCode is blank, and gives a
        /// value. Every failure before the repository save copies back a clone taken at the start,
        /// so a partly applied batch is not left in memory. On success the result lists each value
        /// as it was stored after type conversion.
        /// </summary>
        private ZenviVoOperationResult ExecuteAdminVersionParametersEditFromAi(ZenviVoOperationExecutionContext context)
        {
            // A missing context or InputData reads as null, so those cases end in the validation
            // failures below.
            string versionCode = context == null || context.InputData == null
                ? null
                : context.InputData.Value<string>("versionCode");
            // A values entry that is not a JSON array also becomes null through the as cast and
            // fails the same check.
            Newtonsoft.Json.Linq.JArray values = context == null || context.InputData == null
                ? null
                : context.InputData["values"] as Newtonsoft.Json.Linq.JArray;
            if (string.IsNullOrWhiteSpace(versionCode))
                return ZenviVoOperationResult.Fail("Не задан versionCode выбранной версии.");
            if (values == null || values.Count == 0)
                return ZenviVoOperationResult.Fail("Не задан массив values параметров версии.");

            ZENVIVOVersions versions = GetRepositoryVersionsForManagement();
            if (versions == null || versions.Values == null)
                return ZenviVoOperationResult.Fail("Не найден список версий Repository.Versions");

            // The version is matched case-insensitively against both its current code and the code
            // it was loaded under, so a version renamed in memory but not yet saved is still found
            // by its old code.
            ZenviVoDicValue version = versions.Values.FirstOrDefault(item =>
                item != null
                && (string.Equals(item.ValCode, versionCode, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(item.LoadedValCode, versionCode, StringComparison.OrdinalIgnoreCase)));
            if (version == null)
                return ZenviVoOperationResult.Fail("Версия не найдена: " + versionCode);

            // The snapshot is taken before any structural change. Each failure path below copies
            // it back onto version.
            ZenviVoDicValue versionBeforeEdit = version.Clone();
            // AttrVals is padded to the attribute count first, so indexing it with attrIndex below
            // stays in range.
            EnsureManagementVersionValueStructure(versions, version);
            Newtonsoft.Json.Linq.JArray appliedValues = new Newtonsoft.Json.Linq.JArray();
            foreach (Newtonsoft.Json.Linq.JToken rawItem in values)
            {
                Newtonsoft.Json.Linq.JObject item = rawItem as Newtonsoft.Json.Linq.JObject;
                if (item == null)
                {
                    versionBeforeEdit.Copy(version);
                    return ZenviVoOperationResult.Fail("Каждый элемент values должен быть JSON-объектом.");
                }

                string parameterCode = NormalizeAdminParameterText(item.Value<string>("parameterCode"));
                string formulaIdent = NormalizeAdminParameterText(item.Value<string>("formulaIdent"));

                // Only attributes that pass IsAdminEditableVersionParameter and have a positive
                // ObjType can be targeted. A non-blank parameterCode is the only key used, so an
                // item with a wrong parameterCode fails even if its formulaIdent would match.
                ZenviVoObjectAttributeHierarchy attribute = versions.AttrList.FirstOrDefault(candidate =>
                    IsAdminEditableVersionParameter(candidate)
                    && candidate.ObjType > 0
                    && ((!string.IsNullOrWhiteSpace(parameterCode)
                            && string.Equals(candidate.ObjCode, parameterCode, StringComparison.OrdinalIgnoreCase))
                        || (string.IsNullOrWhiteSpace(parameterCode)
                            && !string.IsNullOrWhiteSpace(formulaIdent)
                            && string.Equals(candidate.FormulaIdent, formulaIdent, StringComparison.OrdinalIgnoreCase))));
                if (attribute == null)
                {
                    versionBeforeEdit.Copy(version);
                    // When both identifiers are blank, both are null and the message ends with an
                    // empty string.
                    return ZenviVoOperationResult.Fail("Активный общий параметр не найден: " + (parameterCode ?? formulaIdent ?? string.Empty));
                }

                // The attribute's position in AttrList is the slot it occupies in the version's
                // AttrVals array.
                int attrIndex = versions.AttrList.IndexOf(attribute);
                Newtonsoft.Json.Linq.JToken rawValue = item["value"];
                // A missing value key and an explicit JSON null both clear the parameter instead
                // of failing.
                object typedValue = rawValue == null || rawValue.Type == Newtonsoft.Json.Linq.JTokenType.Null
                    ? null
                    : rawValue.ToObject<object>();
                string conversionError = null;
                object normalizedValue;
                if (typedValue == null)
                    normalizedValue = null;
                else if (string.Equals(attribute.ObjectValType, "DATE", StringComparison.OrdinalIgnoreCase))
                {
                    if (!ZenviVoDicValue.TryNormalizeDateAttributeValue(typedValue, out normalizedValue, out conversionError))
                        normalizedValue = null;
                }
                else
                    normalizedValue = DefaultFunctions.ConvertToType(typedValue, attribute.ObjectValType, null, false, out conversionError);
                // A non-null input that converts to null counts as a conversion failure, and the
                // whole batch is rolled back, not just this item.
                if (typedValue != null && normalizedValue == null)
                {
                    versionBeforeEdit.Copy(version);
                    return ZenviVoOperationResult.Fail("Не удалось преобразовать значение параметра " + attribute.ObjCode + " к типу " + attribute.ObjectValType + ": " + conversionError);
                }

                version.AttrVals[attrIndex] = normalizedValue;
                // The echoed value is the converted one, not the raw JSON token, so the caller
                // sees what was actually stored.
                appliedValues.Add(new Newtonsoft.Json.Linq.JObject(
                    new Newtonsoft.Json.Linq.JProperty("parameterCode", attribute.ObjCode),
                    new Newtonsoft.Json.Linq.JProperty("formulaIdent", attribute.FormulaIdent),
                    new Newtonsoft.Json.Linq.JProperty("value", normalizedValue == null ? Newtonsoft.Json.Linq.JValue.CreateNull() : Newtonsoft.Json.Linq.JToken.FromObject(normalizedValue))));
            }
            // Called once, after every item has been applied and before the save.
            version.SetEditionState(0);

            // The save map is keyed by the code the version is stored under. Falling back to
            // ValCode covers a version that has no LoadedValCode.
            string storageValCode = !string.IsNullOrWhiteSpace(version.LoadedValCode)
                ? version.LoadedValCode
                : version.ValCode;
            if (string.IsNullOrWhiteSpace(storageValCode) || string.IsNullOrWhiteSpace(version.ValCode))
            {
                versionBeforeEdit.Copy(version);
                return ZenviVoOperationResult.Fail("У выбранной версии не задан код.");
            }

            // A case-insensitive map with a single entry that pairs this version's stored code
            // with its current code.
            Dictionary<string, string> changedVersionCodes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            changedVersionCodes[storageValCode] = version.ValCode;
            int saveErrorCode = versions.VersionsSaveOpn(changedVersionCodes, out string saveError);
            if (saveErrorCode != 0)
            {
                versionBeforeEdit.Copy(version);
                return ZenviVoOperationResult.Fail(saveErrorCode + ": " + saveError, saveError);
            }

            // After a successful save the loaded code catches up with ValCode, so the next save
            // keys on the new code.
            version.State = ZenviVoDicValue.DicValueState.Normal;
            version.LoadedValCode = version.ValCode;
            // A sync failure is reported after the repository save has succeeded. The in-memory
            // version is not rolled back here.
            int syncErrorCode = SyncManagementVersionsToStorage(out string syncError);
            if (syncErrorCode != 0)
                return ZenviVoOperationResult.Fail(
                    "Параметры версии сохранены в репозитории, но синхронизация хранилища не выполнена: " + syncErrorCode + ": " + syncError,
                    syncError);

            // The combo box is reloaded with this version selected. The version is redisplayed
            // read-only (both edit flags false) only when it is the selection that results.
            RefreshManagementVersionsComboBox(version.ValCode);
            ZenviVoDicValue selectedVersion = GetSelectedManagementVersion();
            if (selectedVersion != null && string.Equals(selectedVersion.ValCode, version.ValCode, StringComparison.OrdinalIgnoreCase))
                ShowManagementVersion(version, false, false);
            Newtonsoft.Json.Linq.JObject result = new Newtonsoft.Json.Linq.JObject();
            result["objectType"] = "ADMIN_VERSIONS";
            result["objectId"] = version.ValCode;
            result["versionCode"] = version.ValCode;
            result["versionName"] = version.ValName;
            result["appliedValues"] = appliedValues;
            return ZenviVoOperationResult.Ok(string.Empty, result);
        }

        /// <summary>
        /// Turns blank or whitespace-only text into null and trims the rest, so a blank identifier
        /// counts as absent in the attribute lookup.
        /// </summary>
        private static string NormalizeAdminParameterText(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Accepts only codes made of the prefix Par (case-insensitive) followed by text that
        /// int.TryParse reads as 1 to 12. For example, PAR7 and Par12 pass, while Par0, Par13 and
        /// ParX fail.
        /// </summary>
        private static bool IsAdminEditableVersionParameter(ZenviVoObjectAttributeHierarchy attribute)
        {
            if (attribute == null || string.IsNullOrWhiteSpace(attribute.ObjCode) || !attribute.ObjCode.StartsWith("Par", StringComparison.OrdinalIgnoreCase))
                return false;
            return int.TryParse(attribute.ObjCode.Substring(3), out int parameterIndex) && parameterIndex >= 1 && parameterIndex <= 12;
        }

        /// <summary>
        /// Shows the version list editor as a modal dialog for interactive launches. A request
        /// whose launch source is AI gets a failure and no dialog.
        /// </summary>
        public ZenviVoOperationResult ExecuteAdminVersionsListEditOperation(ZenviVoOperationExecutionContext context)
        {
            if (context != null
                && context.Request != null
                && context.Request.Source == ZenviVoOperationLaunchSource.AI)
            {
                return ZenviVoOperationResult.Fail(
                    "Для ADMIN_VERSIONS_LIST_EDIT пока не реализован прямой AI-контракт данных. "
                    + "Форма VersionsEditor2 не открыта. Добавьте JSON Schema и прямой обработчик изменений списка версий.");
            }

            ZENVIVOVersions versions = GetRepositoryVersionsForManagement();
            if (versions == null)
                return ZenviVoOperationResult.Fail("Не найден список версий Repository.Versions");

            // The using block disposes the dialog on every return path, including cancel.
            using (ZENVIVONavigator.Versions.VersionsEditor2 editor = new ZENVIVONavigator.Versions.VersionsEditor2(versions))
            {
                editor.StartPosition = FormStartPosition.CenterParent;
                DialogResult result = editor.ShowDialog(this);
                if (result != DialogResult.OK)
                    return ZenviVoOperationResult.Cancelled("Редактирование списка версий отменено пользователем.");

                // The code chosen in the editor takes priority. Otherwise the version currently in
                // edit mode, if there is one, stays selected.
                string selectedVersionCode = !string.IsNullOrWhiteSpace(editor.SelectedVersionCode)
                    ? editor.SelectedVersionCode
                    : managementEditedVersion == null ? null : managementEditedVersion.ValCode;
                RefreshManagementVersionsComboBox(selectedVersionCode);
                Newtonsoft.Json.Linq.JObject value = new Newtonsoft.Json.Linq.JObject();
                value["objectType"] = "ADMIN_VERSIONS";
                value["objectId"] = "Versions";
                value["selectedVersionCode"] = selectedVersionCode;
                return ZenviVoOperationResult.Ok(string.Empty, value);
            }
        }

        /// <summary>
        /// Enters edit mode for any kind other than None and leaves it for None. The JSON snapshot
        /// is taken only when entering from outside edit mode, so switching between edit kinds
        /// keeps the first snapshot, and leaving clears it. Parameter and calculation editing are
        /// both allowed only for Parameters and NewVersion. The version is shown, falling back to
        /// the selected one, before the control locks and toolbar buttons are updated for the new
        /// kind.
        /// </summary>
        private void SetManagementVersionEditMode(ManagementVersionEditKind editKind, ZenviVoDicValue version)
        {
            bool wasInEditMode = VersionEditMode;
            VersionEditMode = editKind != ManagementVersionEditKind.None;
            managementVersionEditKind = editKind;
            managementEditedVersion = version;
            if (editKind != ManagementVersionEditKind.None && !wasInEditMode)
                managementVersionJsonBeforeEdit = version != null ? version.GetJson() : null;
            else if (editKind == ManagementVersionEditKind.None)
                managementVersionJsonBeforeEdit = null;

            bool allowParameterEdit = editKind == ManagementVersionEditKind.Parameters ||
                editKind == ManagementVersionEditKind.NewVersion;
            bool allowCalculationEdit = editKind == ManagementVersionEditKind.Parameters ||
                editKind == ManagementVersionEditKind.NewVersion;
            ShowManagementVersion(version ?? GetSelectedManagementVersion(), allowParameterEdit, allowCalculationEdit);
            ApplyManagementVersionEditLocks(editKind);
            RefreshManagementVersionToolStripButtons(editKind);
        }

        /// <summary>
        /// Leaves edit mode and does nothing when not in it. A Parameters edit is reverted from the
        /// snapshot taken on entry. A NewVersion edit is discarded by clearing the combo selection
        /// and VersionCode, so nothing stays selected.
        /// </summary>
        private void CancelManagementVersionEditMode()
        {
            if (!VersionEditMode)
                return;

            ManagementVersionEditKind editKind = managementVersionEditKind;
            ZenviVoDicValue version = managementEditedVersion;
            if (editKind == ManagementVersionEditKind.Parameters
                && version != null
                && !string.IsNullOrWhiteSpace(managementVersionJsonBeforeEdit))
            {
                version.CopyFromJson(managementVersionJsonBeforeEdit);
            }

            // Cleared before the switch so the snapshot is not reused. The switch with None would
            // clear it as well.
            managementVersionJsonBeforeEdit = null;
            if (editKind == ManagementVersionEditKind.NewVersion)
            {
                ClearManagementVersionSelection();
                version = null;
                VersionCode = null;
            }

            SetManagementVersionEditMode(ManagementVersionEditKind.None, version);
            RefreshVersionBaseControlsState();
            RefreshManagementTaskLabels();
        }

        /// <summary>
        /// Empties the version combo box while isManagementVersionLoading is raised. The flag's
        /// previous value is restored in finally, so a nested call leaves it as it found it.
        /// </summary>
        private void ClearManagementVersionSelection()
        {
            if (VersionStripComboBox == null)
                return;

            bool wasLoading = isManagementVersionLoading;
            isManagementVersionLoading = true;
            try
            {
                VersionStripComboBox.ComboBox.SelectedIndex = -1;
                VersionStripComboBox.ComboBox.Text = string.Empty;
            }
            finally
            {
                isManagementVersionLoading = wasLoading;
            }
        }

        /// <summary>
        /// The parameters box is usable while editing or when a version is loaded. The files and
        /// task boxes are usable only when a version is loaded and no edit is active. The data box,
        /// the dictionary box and the version combo are disabled during editing. The data and
        /// dictionary boxes are written only when their Enabled value differs from the target.
        /// </summary>
        private void ApplyManagementVersionEditLocks(ManagementVersionEditKind editKind)
        {
            bool inEditMode = editKind != ManagementVersionEditKind.None;
            bool versionLoaded = IsManagementVersionLoaded(GetSelectedManagementVersion());
            bool canWorkWithData = inEditMode || versionLoaded;
            if (VersParametersGroupBox != null)
                VersParametersGroupBox.Enabled = canWorkWithData;
            SetFilesGroupBoxEnabled(!inEditMode && versionLoaded);
            if (TaskGroupBox != null)
                TaskGroupBox.Enabled = !inEditMode && versionLoaded;
            if (TDataGroupBox != null && TDataGroupBox.Enabled == inEditMode)
                TDataGroupBox.Enabled = !inEditMode;
            if (DictionaryGroupBox != null && DictionaryGroupBox.Enabled == inEditMode)
                DictionaryGroupBox.Enabled = !inEditMode;
            if (VersionStripComboBox != null)
                VersionStripComboBox.Enabled = !inEditMode;
        }

        /// <summary>
        /// Colors are captured before the first change, so a later unlock has the pre-lock colors
        /// to return to.
        /// </summary>
        private void SetFilesGroupBoxEnabled(bool enabled)
        {
            if (FilesGroupBox == null)
                return;

            CaptureFilesGroupBoxAppearance();
            FilesGroupBox.Enabled = enabled;
            RefreshFilesGroupBoxAppearance(enabled);
        }

        /// <summary>
        /// When enabled, the captured colors are restored. When disabled, the whole tree, the file
        /// action buttons and the execute button are painted SystemColors.Control. Visual-style
        /// back color is switched off on those buttons so the plain color shows.
        /// </summary>
        private void RefreshFilesGroupBoxAppearance(bool enabled)
        {
            if (enabled)
            {
                RestoreFilesGroupBoxAppearance(FilesGroupBox);
            }
            else
            {
                Color disabledBackColor = SystemColors.Control;
                SetControlTreeBackColor(FilesGroupBox, disabledBackColor);
                foreach (RadioButton button in GetFileActionButtons())
                {
                    button.UseVisualStyleBackColor = false;
                    button.BackColor = disabledBackColor;
                }
                if (ExecuteButton != null)
                    ExecuteButton.BackColor = disabledBackColor;
            }
            RefreshVersionBaseComboBoxAppearance();
            // Passing true also invalidates the children, so the repaint reaches every recolored
            // control.
            FilesGroupBox.Invalidate(true);
        }

        /// <summary>
        /// Records the colors only once. Nothing here resets the flag, so later calls keep the
        /// original colors instead of recording the disabled ones.
        /// </summary>
        private void CaptureFilesGroupBoxAppearance()
        {
            if (isFilesGroupBoxAppearanceCaptured || FilesGroupBox == null)
                return;

            filesGroupBoxAppearanceBeforeLock.Clear();
            CaptureFilesGroupBoxAppearance(FilesGroupBox);
            isFilesGroupBoxAppearanceCaptured = true;
        }

        /// <summary>
        /// Records back color, fore color and UseVisualStyleBackColor for every control in the
        /// tree, recursively. The last value is taken only from ButtonBase controls and is stored
        /// as null for all others.
        /// </summary>
        private void CaptureFilesGroupBoxAppearance(Control control)
        {
            if (control == null)
                return;

            ButtonBase button = control as ButtonBase;
            filesGroupBoxAppearanceBeforeLock[control] = new FilesControlAppearanceState
            {
                BackColor = control.BackColor,
                ForeColor = control.ForeColor,
                UseVisualStyleBackColor = button == null ? (bool?)null : button.UseVisualStyleBackColor
            };

            foreach (Control child in control.Controls)
                CaptureFilesGroupBoxAppearance(child);
        }

        /// <summary>
        /// A control with no captured entry, such as one added after the capture, keeps its colors,
        /// but its children are still visited.
        /// </summary>
        private void RestoreFilesGroupBoxAppearance(Control control)
        {
            if (control == null)
                return;

            FilesControlAppearanceState state;
            if (filesGroupBoxAppearanceBeforeLock.TryGetValue(control, out state))
            {
                control.BackColor = state.BackColor;
                control.ForeColor = state.ForeColor;
                ButtonBase button = control as ButtonBase;
                if (button != null && state.UseVisualStyleBackColor.HasValue)
                    button.UseVisualStyleBackColor = state.UseVisualStyleBackColor.Value;
            }

            foreach (Control child in control.Controls)
                RestoreFilesGroupBoxAppearance(child);
        }

        private void SetControlTreeBackColor(Control parent, Color backColor)
        {
            if (parent == null)
                return;

            parent.BackColor = backColor;
            foreach (Control child in parent.Controls)
                SetControlTreeBackColor(child, backColor);
        }

        /// <summary>
        /// In edit mode only the button for the active kind and Cancel stay enabled. Outside edit
        /// mode Cancel is disabled, three buttons need a loaded version and all other buttons are
        /// enabled. The parameter and new version buttons switch to the save image and save caption
        /// while their own kind is active.
        /// </summary>
        private void RefreshManagementVersionToolStripButtons(ManagementVersionEditKind editKind)
        {
            bool inEditMode = editKind != ManagementVersionEditKind.None;
            bool versionLoaded = IsManagementVersionLoaded(GetSelectedManagementVersion());
            ToolStripButton editButton = null;
            // For None, editButton stays null, but it is read only in edit mode.
            if (editKind == ManagementVersionEditKind.Parameters)
                editButton = ParameterEditorToolStripButton;
            else if (editKind == ManagementVersionEditKind.NewVersion)
                editButton = NewVersionToolStripButton;

            foreach (ToolStripItem item in ManagmenToolStrip.Items)
            {
                ToolStripButton button = item as ToolStripButton;
                if (button == null)
                    continue;

                if (inEditMode)
                    button.Enabled = button == editButton || button == VersionCancelToolStripButton;
                else if (button == VersionCancelToolStripButton)
                    button.Enabled = false;
                else if (button == ParameterEditorToolStripButton
                    || button == RefreshModelToolStripButton
                    || button == SaveDictionariesToStorageToolStripButton)
                    button.Enabled = versionLoaded;
                else
                    button.Enabled = true;
            }

            if (ParameterEditorToolStripButton != null)
            {
                ParameterEditorToolStripButton.Image = editKind == ManagementVersionEditKind.Parameters
                    ? managementSaveImage
                    : managementParameterEditorImage;
                ParameterEditorToolStripButton.ToolTipText = editKind == ManagementVersionEditKind.Parameters
                    ? "Сохранить параметры версии"
                    : "Изменение параметров";
                ParameterEditorToolStripButton.Text = editKind == ManagementVersionEditKind.Parameters
                    ? "Сохранить параметры версии"
                    : "Изменение параметров";
            }

            if (NewVersionToolStripButton != null)
            {
                NewVersionToolStripButton.Image = editKind == ManagementVersionEditKind.NewVersion
                    ? managementSaveImage
                    : managementNewVersionImage;
                NewVersionToolStripButton.ToolTipText = editKind == ManagementVersionEditKind.NewVersion
                    ? "Создать версию"
                    : "Новая версия";
                NewVersionToolStripButton.Text = editKind == ManagementVersionEditKind.NewVersion
                    ? "Создать версию"
                    : "Новая версия";
            }
        }

        /// <summary>
        /// Creates a new version in the repository and prepares its model. The order is: validate
        /// the editor, pad the values, take the name from the text box, clear the codes and mark
        /// the version New, and save a list clone that holds only this version. The version is then
        /// added to the in-memory list, versions are synced to storage, the development model is
        /// copied in and the result becomes the admin model's version. Codes and state are restored
        /// only when the repository save fails.
        /// </summary>
        private int SaveNewManagementVersion(ZenviVoDicValue version, out string errMessage)
        {
            errMessage = null;
            if (version == null)
            {
                errMessage = "Не подготовлена новая версия";
                return 9102;
            }

            ZENVIVOVersions versions = GetRepositoryVersionsForManagement();
            if (versions == null)
            {
                errMessage = "Не найден список версий Repository.Versions";
                return 9103;
            }

            if (versions.Values == null)
                versions.Values = new List<ZenviVoDicValue>();

            if (VersionParametersEditorMNG != null)
                VersionParametersEditorMNG.ValidateChildren();

            EnsureManagementVersionValueStructure(versions, version);
            SyncVersionNameFromTextBox(version);
            if (string.IsNullOrWhiteSpace(version.ValName))
            {
                errMessage = "Введите наименование новой версии";
                return 9104;
            }

            string originalValCode = version.ValCode;
            string originalLoadedValCode = version.LoadedValCode;
            int originalState = version.State;
            // ValCode is cleared before the save. The copy step later requires a non-blank ValCode
            // and returns 9122 if the save leaves it blank.
            version.ValCode = null;
            version.LoadedValCode = null;
            version.State = ZenviVoDicValue.DicValueState.New;

            // The clone's values hold only this version and the changed-code map is null, so the
            // other versions are not passed to this save.
            ZENVIVOVersions savedVersions = versions.Clone();
            savedVersions.Values = new List<ZenviVoDicValue>() { version };
            int errorCode = savedVersions.VersionsSaveOpn(null, out errMessage);
            if (errorCode != 0)
            {
                version.ValCode = originalValCode;
                version.LoadedValCode = originalLoadedValCode;
                version.State = originalState;
                return errorCode;
            }

            // The Contains check prevents adding the same instance twice when it is already in the
            // list.
            if (!versions.Values.Contains(version))
                versions.Values.Add(version);

            int syncErrorCode = SyncManagementVersionsToStorage(out errMessage);
            if (syncErrorCode != 0)
            {
                errMessage = "Версия создана в репозитории, но не синхронизирована с хранилищем: " + syncErrorCode + ": " + errMessage;
                return syncErrorCode;
            }

            errorCode = CopyDevelopmentModelToManagementVersion(version, out errMessage);
            if (errorCode != 0)
                return errorCode;

            // Exceptions thrown while assigning the admin model's version are ignored, and the
            // method still returns 0.
            try
            {
                if (Globals.ThisAddIn != null && Globals.ThisAddIn.RepositoryAdmin != null && Globals.ThisAddIn.RepositoryAdmin.Model != null)
                {
                    Globals.ThisAddIn.RepositoryAdmin.Model.Vers = version;
                    VersionCode = version.ValCode;
                }
            }
            catch
            {
            }

            return 0;
        }

        /// <summary>
        /// Builds a blank New version sized to the current attribute list, or to 14 slots when that
        /// list is unavailable. When those slots exist, slot 0 gets an empty string and slot 1 the
        /// current local time as an OLE Automation date, which is a double.
        /// </summary>
        private ZenviVoDicValue CreateEmptyManagementVersionValue()
        {
            ZENVIVOVersions versions = GetRepositoryVersionsForManagement();
            int attrCount = versions != null && versions.AttrList != null ? versions.AttrList.Count : 14;
            ZenviVoDicValue version = new ZenviVoDicValue()
            {
                ValCode = null,
                ValName = string.Empty,
                AttrVals = new object[attrCount],
                State = ZenviVoDicValue.DicValueState.New
            };
            if (version.AttrVals.Length > 0)
                version.AttrVals[0] = string.Empty;
            if (version.AttrVals.Length > 1)
            {
                version.AttrVals[1] = DateTime.Now.ToOADate();
            }

            return version;
        }

        /// <summary>
        /// Loads the admin model for the version's code and then all of its dictionaries.
        /// IsManagementVersionLoaded then confirms that the loader really ended on this version. A
        /// mismatch returns 9125, and the message includes both the loader's code and the model's
        /// version code. Any exception becomes code 1001 with the exception's message.
        /// </summary>
        private int LoadManagementModelForVersion(ZenviVoDicValue version, out string errMessage)
        {
            errMessage = null;
            if (version == null || string.IsNullOrWhiteSpace(version.ValCode))
            {
                errMessage = "Не выбрана версия для загрузки модели";
                return 9120;
            }

            try
            {
                if (Globals.ThisAddIn == null || Globals.ThisAddIn.RepositoryAdmin == null)
                {
                    errMessage = "Не доступен репозиторий администратора";
                    return 9121;
                }

                int errorCode = Globals.ThisAddIn.RepositoryAdmin.ModelLoad(version.ValCode, Properties.Settings.Default.Language, out errMessage, true);
                if (errorCode != 0)
                    return errorCode;
                if (Globals.ThisAddIn.RepositoryAdmin.Model == null)
                {
                    errMessage = "ModelLoad завершился без модели администратора";
                    return 9125;
                }
                errorCode = Globals.ThisAddIn.RepositoryAdmin.Model.AllDictionariesLoadOpn(out errMessage);
                if (errorCode != 0)
                    return errorCode;

                if (!IsManagementVersionLoaded(version))
                {
                    ZenviVoFullModel repositoryAdmin = Globals.ThisAddIn.RepositoryAdmin;
                    string modelVersionCode = repositoryAdmin.Model == null || repositoryAdmin.Model.Vers == null
                        ? null
                        : repositoryAdmin.Model.Vers.ValCode;
                    errMessage = "Версия '" + version.ValCode
                        + "' не подтверждена загрузчиком. RepositoryAdmin.VerCodeLoaded='"
                        + repositoryAdmin.VerCodeLoaded
                        + "', RepositoryAdmin.Model.Vers.ValCode='"
                        + modelVersionCode + "'.";
                    return 9125;
                }
                return 0;
            }
            catch (Exception ex)
            {
                errMessage = ex.Message;
                return 1001;
            }
        }

        /// <summary>
        /// Copies the development model into the version, syncs versions to storage and loads the
        /// version's model. Only when a storage exists and the user confirms does it write the
        /// dictionary values. The load must come first, because
        /// WriteManagementVersionDictionariesToStorage rejects a version that is not the loaded
        /// one.
        /// </summary>
        private int CopyDevelopmentModelToManagementVersion(ZenviVoDicValue version, out string errMessage)
        {
            errMessage = null;
            if (version == null || string.IsNullOrWhiteSpace(version.ValCode))
            {
                errMessage = "Не выбрана версия для копирования модели разработки";
                return 9122;
            }

            try
            {
                if (Globals.ThisAddIn == null
                    || Globals.ThisAddIn.RepositoryAdmin == null
                    || Globals.ThisAddIn.RepositoryAdmin.Versions == null)
                {
                    errMessage = "Не доступен список версий RepositoryAdmin.Versions";
                    return 9123;
                }

                int errorCode = Globals.ThisAddIn.RepositoryAdmin.Versions.CopyDevModelToVersion(version, out errMessage);
                if (errorCode != 0)
                    return errorCode;

                errorCode = SyncManagementVersionsToStorage(out errMessage);
                if (errorCode != 0)
                {
                    errMessage = "Описание версии обновлено, но синхронизация хранилища не выполнена: " + errorCode + ": " + errMessage;
                    return errorCode;
                }

                errorCode = LoadManagementModelForVersion(version, out errMessage);
                if (errorCode != 0)
                    return errorCode;

                ZENVIVOStorage storage;
                string storageMessage;
                // A failed storage lookup, or no configured storage, skips the write without
                // failing the copy.
                int storageErrorCode = Globals.ThisAddIn.TryGetStorage(Globals.ThisAddIn.RepositoryAdmin, out storage, out storageMessage);
                if (storageErrorCode == 0 && storage != null && storage.IsStorage()
                    && ZenviVoMessage.Question("Записать элементы справочников версии '" + Convert.ToString(version.ValName) + "' в хранилище?", "Подтверждение"))
                {
                    errorCode = WriteManagementVersionDictionariesToStorage(version, out errMessage);
                    if (errorCode != 0)
                    {
                        errMessage = "Описание модели в версию скопировано, но элементы справочников не удалось записать в хранилище. " + errMessage;
                        return errorCode;
                    }
                }

                return 0;
            }
            catch (Exception ex)
            {
                errMessage = ex.Message;
                return 1001;
            }
        }

        /// <summary>
        /// Asks for confirmation, writes the selected version's dictionary values to storage and
        /// reports the outcome. With no selection it returns silently.
        /// </summary>
        private void SaveDictionariesToStorageToolStripButton_Click(object sender, EventArgs e)
        {
            ZenviVoDicValue version = GetSelectedManagementVersion();
            if (version == null)
                return;

            if (!ZenviVoMessage.Question("Записать элементы справочников версии '" + Convert.ToString(version.ValName) + "' в хранилище?", "Подтверждение"))
                return;

            int errorCode = WriteManagementVersionDictionariesToStorage(version, out string errMessage);
            if (errorCode != 0)
                ZenviVoMessage.ZenviVoError(errorCode, errMessage, "ERROR");
            else
                MessageBox.Show("Элементы справочников выбранной версии записаны в хранилище.", "Хранилище результатов", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Writes dictionary values only when RepositoryAdmin.VerCodeLoaded and the model's version
        /// code both equal the version's code, compared case-insensitively. Otherwise it returns
        /// 9124 and asks for the version to be reselected. Storage versions are synced before the
        /// values are written, and either failure code is returned as is.
        /// </summary>
        private int WriteManagementVersionDictionariesToStorage(ZenviVoDicValue version, out string errMessage)
        {
            errMessage = null;
            if (version == null || string.IsNullOrWhiteSpace(version.ValCode))
            {
                errMessage = "Не выбрана версия для записи справочников в хранилище";
                return 9122;
            }

            if (Globals.ThisAddIn == null || Globals.ThisAddIn.RepositoryAdmin == null)
            {
                errMessage = "Не доступен Globals.ThisAddIn.RepositoryAdmin";
                return 9123;
            }

            ZenviVoFullModel repositoryAdmin = Globals.ThisAddIn.RepositoryAdmin;
            string loadedVersionCode = repositoryAdmin.VerCodeLoaded;
            string modelVersionCode = repositoryAdmin.Model == null || repositoryAdmin.Model.Vers == null
                ? null
                : repositoryAdmin.Model.Vers.ValCode;
            if (!string.Equals(loadedVersionCode, version.ValCode, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(modelVersionCode, version.ValCode, StringComparison.OrdinalIgnoreCase))
            {
                errMessage = "Выбранная версия не загружена в RepositoryAdmin. Повторно выберите версию.";
                return 9124;
            }

            ZENVIVOStorage storage;
            int errorCode = Globals.ThisAddIn.TryGetStorage(repositoryAdmin, out storage, out errMessage);
            if (errorCode != 0)
                return errorCode;
            if (storage == null || !storage.IsStorage())
            {
                errMessage = "Хранилище результатов не настроено";
                return 9048;
            }

            errorCode = storage.SyncStorageVersionsOpn(out errMessage, null);
            if (errorCode != 0)
                return errorCode;

            return storage.WriteDictionaryValuesOpn(repositoryAdmin, version.ValCode, out errMessage);
        }

        /// <summary>
        /// Delegates to the storage helper, which syncs the admin repository versions only when
        /// storage is configured.
        /// </summary>
        private int SyncManagementVersionsToStorage(out string errMessage)
        {
            return ZENVIVOStorage.SyncRepositoryAdminVersionsIfConfigured(out errMessage, null);
        }

        /// <summary>
        /// Saves parameter edits of an existing version under a one-entry map from its stored code
        /// to its current code. Validation failures return 9101, 9103 or 9109.
        /// </summary>
        private int SaveVersionParameters(ZenviVoDicValue version, out string errMessage)
        {
            errMessage = null;
            if (version == null)
            {
                errMessage = "Не выбрана версия для сохранения параметров";
                return 9101;
            }

            ZENVIVOVersions versions = GetRepositoryVersionsForManagement();
            if (versions == null)
            {
                errMessage = "Не найден список версий Repository.Versions";
                return 9103;
            }

            if (VersionParametersEditorMNG != null)
                VersionParametersEditorMNG.ValidateChildren();

            // Evaluated before SyncVersionNameFromTextBox runs, so it compares against the name as
            // it was before the text box value is copied in.
            bool versionNameChanged = IsManagementVersionNameChanged(version);
            EnsureManagementVersionValueStructure(versions, version);
            SyncVersionNameFromTextBox(version);
            MarkManagementVersionChanged(version, versionNameChanged, true);

            string storageValCode = !string.IsNullOrWhiteSpace(version.LoadedValCode)
                ? version.LoadedValCode
                : version.ValCode;
            if (string.IsNullOrWhiteSpace(storageValCode))
            {
                errMessage = "У текущей версии не задан код";
                return 9109;
            }

            Dictionary<string, string> changedVersionCodes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            changedVersionCodes[storageValCode] = version.ValCode;
            int errorCode = versions.VersionsSaveOpn(changedVersionCodes, out errMessage);
            // Only a successful save updates the state, loaded code and combo box and runs the
            // storage sync. A failed save returns its code with the version still marked as
            // changed.
            if (errorCode == 0)
            {
                version.State = ZenviVoDicValue.DicValueState.Normal;
                version.LoadedValCode = version.ValCode;
                RefreshManagementVersionsComboBox(version.ValCode);
                int syncErrorCode = SyncManagementVersionsToStorage(out errMessage);
                if (syncErrorCode != 0)
                {
                    errMessage = "Параметры версии сохранены, но синхронизация хранилища не выполнена: " + syncErrorCode + ": " + errMessage;
                    return syncErrorCode;
                }
            }
            return errorCode;
        }

        /// <summary>
        /// Grows AttrVals to the attribute list size and keeps existing values in their slots. An
        /// array that is already long enough is never shortened. For example, three values and five
        /// attributes give five slots, with the last two null. It also supplies an empty HierLinks
        /// array, normalizes date attributes while discarding the conversion error, and copies
        /// ValCode into a blank LoadedValCode so the save map has a stored code to use.
        /// </summary>
        private void EnsureManagementVersionValueStructure(ZENVIVOVersions versions, ZenviVoDicValue version)
        {
            if (versions == null || version == null)
                return;

            int attrCount = versions.AttrList != null ? versions.AttrList.Count : 0;
            if (version.AttrVals == null || version.AttrVals.Length < attrCount)
            {
                object[] oldValues = version.AttrVals;
                object[] values = new object[attrCount];
                if (oldValues != null)
                    Array.Copy(oldValues, values, Math.Min(oldValues.Length, values.Length));
                version.AttrVals = values;
            }

            if (version.HierLinks == null)
                version.HierLinks = new (bool, string, long)[0];

            string conversionError;
            versions.NormalizeValueDateAttributes(version, out conversionError);

            if (string.IsNullOrWhiteSpace(version.LoadedValCode))
                version.LoadedValCode = version.ValCode;
        }

    }
}
