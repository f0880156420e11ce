/*
 * Shows the version parameters as a two-column grid of name/value label pairs, with two clickable
 * labels that start administrator operations: one edits which parameters exist, the other edits
 * the development version's values. The parameter set is a ZENVIVOVersions object. It is either
 * passed in through VersionParametersUserControl_Set or fetched once from the add-in's admin
 * repository. Only attributes coded Par1 to Par12 with a positive ObjType are shown, and each is
 * paired with the value at the same index in the development version's AttrVals. Clicks go through
 * the operation registry and manager. The two public Execute methods make the edit either in a
 * modal form or, for AI-launched requests, from a JSON array applied to a clone, then save through
 * the loader and rebuild the grid on success.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElveBex.GeneralObjects;
using ElveBex.DraroTro;
using ElveBex.Properties;

namespace ElveBex.ZENVIVONavigator.Versions
{
    /// <summary>
    /// Панель общих параметров версии с надписями-кнопками для изменения состава и значений.
    /// </summary>
    public class VersionParametersUserControl : UserControl
    {
        /// <summary>
        /// Cached version structure whose AttrList drives the grid; set by
        /// VersionParametersUserControl_Set or lazily by EnsureVersions, and updated in place by
        /// the structure edit paths.
        /// </summary>
        private ZENVIVOVersions Versions;
        /// <summary>
        /// Shared 8-point regular font, created once and used by both action labels and every name
        /// and value label in the grid.
        /// </summary>
        private Font regularLabelFont;
        /// <summary>
        /// ObjCode prefix which, followed by a number from 1 to MaxVersionParameterCount, marks an
        /// attribute as a version parameter slot; the comparison ignores case.
        /// </summary>
        private const string VersionParameterObjCodePrefix = "Par";
        private const int MaxVersionParameterCount = 12;
        private const float VersionParameterLabelFontSize = 8f;
        /// <summary>
        /// Number of cells per row; GetVersionParameterItemWidth divides the usable width by it.
        /// </summary>
        private const int VersionParameterColumnCount = 2;
        /// <summary>
        /// Minimum cell height; LayoutVersionParameterPanel makes a cell taller when a wrapped name
        /// needs more room.
        /// </summary>
        private const int VersionParameterItemHeight = 22;
        /// <summary>
        /// Lower and upper bounds within which LayoutVersionParameterPanel clamps the name label's
        /// width.
        /// </summary>
        private const int VersionParameterMinNameWidth = 70;
        private const int VersionParameterMaxNameWidth = 10000;
        private const int VersionParameterNameValueGap = 3;
        private const int VersionParameterItemMinWidth = 170;
        /// <summary>
        /// Height of one text line for name and value labels, and the floor for measured name
        /// heights.
        /// </summary>
        private const int VersionParameterTextMinHeight = 18;
        /// <summary>
        /// Added to the taller label's height to get the cell height when that result exceeds
        /// VersionParameterItemHeight.
        /// </summary>
        private const int VersionParameterItemVerticalPadding = 4;

        private GroupBox VersionParametersSetupGroupBox;
        private Panel BottomPanel;
        private Label ValueEditorLabel;
        private Label StructureConstructorLabel;
        private FlowLayoutPanel VersionParametersFlowLayoutPanel;
        private System.ComponentModel.IContainer components = null;

        public VersionParametersUserControl()
        {
            // InitializeComponent must run first because the runtime setup configures and
            // subscribes to the controls it creates; the first refresh then fills the grid from
            // whatever EnsureVersions can find.
            InitializeComponent();
            InitializeVersionParametersControl();

            RefreshVersionParameters();
        }

        /// <summary>
        /// Replaces the cached structure and rebuilds the grid; passing null makes the next
        /// EnsureVersions call look the structure up from the add-in again.
        /// </summary>
        public void VersionParametersUserControl_Set(ZENVIVOVersions versions)
        {
            this.Versions = versions;
            RefreshVersionParameters();
        }

        /// <summary>
        /// Runtime setup applied after InitializeComponent, so its values override the designer's:
        /// the flow panel ends up with 2-pixel padding instead of 8, and the action labels take the
        /// shared font.
        /// </summary>
        private void InitializeVersionParametersControl()
        {
            VersionParametersFlowLayoutPanel.AutoScroll = true;
            VersionParametersFlowLayoutPanel.WrapContents = true;
            VersionParametersFlowLayoutPanel.FlowDirection = FlowDirection.LeftToRight;
            VersionParametersFlowLayoutPanel.Padding = new Padding(2, 2, 2, 2);

            // Created only once, so running this setup again reuses the same font instance that
            // the action labels and item labels share.
            if (this.regularLabelFont == null)
                this.regularLabelFont = this.CreateVersionParameterFont(FontStyle.Regular);
            this.SetupActionLabel(this.StructureConstructorLabel);
            this.SetupActionLabel(this.ValueEditorLabel);

            // Each handler is removed before it is added, so running this setup again leaves one
            // subscription instead of firing the click twice.
            this.StructureConstructorLabel.Click -= this.StructureConstructorLabel_Click;
            this.StructureConstructorLabel.Click += this.StructureConstructorLabel_Click;

            this.ValueEditorLabel.Click -= this.ValueEditorLabel_Click;
            this.ValueEditorLabel.Click += this.ValueEditorLabel_Click;

            // On resize, the existing cells are re-laid out to the new width without being
            // rebuilt.
            this.VersionParametersFlowLayoutPanel.Resize -= VersionParametersFlowLayoutPanel_Resize;
            this.VersionParametersFlowLayoutPanel.Resize += VersionParametersFlowLayoutPanel_Resize;
        }

        /// <summary>
        /// Builds a new font in the control's own font family at 8 points; each call returns a
        /// separate instance, and the hover handlers call it on every enter and leave.
        /// </summary>
        private Font CreateVersionParameterFont(FontStyle style)
        {
            return new Font(this.Font.FontFamily, VersionParameterLabelFontSize, style, GraphicsUnit.Point);
        }

        /// <summary>
        /// Styles a label as an action: hand cursor, hot-track colour, shared regular font, a right
        /// margin separating the two actions, and an underline on hover. The hover handlers are
        /// unsubscribed first so repeated calls do not stack them. A null label is ignored.
        /// </summary>
        private void SetupActionLabel(Label label)
        {
            if (label == null) return;

            label.AutoSize = true;
            label.UseCompatibleTextRendering = true;
            label.Cursor = Cursors.Hand;
            label.TextAlign = ContentAlignment.MiddleRight;
            label.Margin = new Padding(0, 4, 16, 4);

            label.Font = this.regularLabelFont;
            label.ForeColor = SystemColors.HotTrack;

            label.MouseEnter -= this.ActionLabel_MouseEnter;
            label.MouseEnter += this.ActionLabel_MouseEnter;

            label.MouseLeave -= this.ActionLabel_MouseLeave;
            label.MouseLeave += this.ActionLabel_MouseLeave;
        }

        /// <summary>
        /// Rebuilds the grid from scratch. It clears the cells, then adds one name/value cell for
        /// each attribute that passes IsEditableVersionParameter and has a positive ObjType, in
        /// AttrList order. Finally it sizes every cell to the current width. When no structure or
        /// attribute list is available, the grid is left empty.
        /// </summary>
        public void RefreshVersionParameters()
        {
            ZENVIVOVersions versions = EnsureVersions();

            // Layout is suspended while cells are added so the flow panel arranges them once; the
            // finally block resumes it even on the early return below.
            VersionParametersFlowLayoutPanel.SuspendLayout();

            try
            {
                VersionParametersFlowLayoutPanel.Controls.Clear();

                if (versions == null || versions.AttrList == null)
                    return;

                // Read once before the loop; if it is null, GetDevelopmentVersionAttributeValue
                // returns an empty string for every parameter.
                ZenviVoDicValue developmentVersion = Globals.ThisAddIn.RepositoryDev.DevelopmentVersion;

                // The loop index, not a count of shown parameters, is passed on, because
                // development-version values sit at the same positions as the full AttrList,
                // skipped entries included.
                for (int attrIndex = 0; attrIndex < versions.AttrList.Count; attrIndex++)
                {
                    ZenviVoObjectAttributeHierarchy attr = versions.AttrList[attrIndex];

                    if (!IsEditableVersionParameter(attr))
                        continue;

                    // An ObjType of zero or less is what DEACTIVATE leaves behind, so such slots
                    // are hidden.
                    if (attr.ObjType <= 0)
                        continue;

                    // Falls back to FormulaIdent when the display name is blank, so a parameter
                    // without a name still shows its identifier.
                    string parameterName = string.IsNullOrWhiteSpace(attr.ObjName)
                        ? attr.FormulaIdent
                        : attr.ObjName;
                    string parameterValue = GetDevelopmentVersionAttributeValue(
                        developmentVersion,
                        attr,
                        attrIndex);

                    VersionParametersFlowLayoutPanel.Controls.Add(
                        CreateVersionParameterPanel(parameterName, parameterValue));
                }

                RefreshVersionParameterLabelLayout();
            }
            finally
            {
                VersionParametersFlowLayoutPanel.ResumeLayout();
            }
        }

        /// <summary>
        /// Returns the cached structure. When none is cached, it tries to take one from the
        /// add-in's admin repository and caches it. Any exception during that lookup is swallowed
        /// and null is returned, so callers must handle null. Once a structure is cached, it is not
        /// looked up again.
        /// </summary>
        private ZENVIVOVersions EnsureVersions()
        {
            if (Versions != null)
                return Versions;

            try
            {
                if (Globals.ThisAddIn != null && Globals.ThisAddIn.RepositoryAdmin != null)
                    Versions = Globals.ThisAddIn.RepositoryAdmin.Versions;
            }
            catch
            {
            }

            return Versions;
        }

        /// <summary>
        /// Decides whether an attribute is one of the fixed parameter slots: its ObjCode must start
        /// with Par in any case, and the rest must parse as an integer from 1 to 12. For example
        /// Par7 and par07 pass, while Par0, Par13, ParX and a null attribute fail. ObjType is not
        /// checked, so inactive slots also pass.
        /// </summary>
        internal static bool IsEditableVersionParameter(ZenviVoObjectAttributeHierarchy attr)
        {
            if (attr == null || string.IsNullOrWhiteSpace(attr.ObjCode))
                return false;

            if (!attr.ObjCode.StartsWith(
                VersionParameterObjCodePrefix,
                StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            int objIndex;
            return int.TryParse(
                attr.ObjCode.Substring(VersionParameterObjCodePrefix.Length),
                out objIndex)
                && objIndex >= 1
                && objIndex <= MaxVersionParameterCount;
        }

        /// <summary>
        /// Turns the development-version value at the attribute's AttrList position into display
        /// text. A missing development version, a missing values array, an index outside the array
        /// or a null value all give an empty string.
        /// </summary>
        private string GetDevelopmentVersionAttributeValue(
            ZenviVoDicValue developmentVersion,
            ZenviVoObjectAttributeHierarchy attribute,
            int attrIndex)
        {
            if (developmentVersion == null ||
                developmentVersion.AttrVals == null)
            {
                return string.Empty;
            }

            if (attrIndex < 0 ||
                attrIndex >= developmentVersion.AttrVals.Length)
            {
                return string.Empty;
            }

            object value = developmentVersion.AttrVals[attrIndex];

            if (value == null)
                return string.Empty;

            // DATE attributes are formatted with the DateFormat setting when the stored value can
            // be read as a date; otherwise the code falls through to the generic string conversion
            // below.
            if (attribute != null &&
                string.Equals(
                    attribute.ObjectValType,
                    "DATE",
                    StringComparison.OrdinalIgnoreCase))
            {
                DateTime dateValue;

                if (ZenviVoDicValue.TryGetDateAttributeDateTime(
                    value,
                    out dateValue))
                {
                    return dateValue.ToString(Settings.Default.DateFormat);
                }
            }

            return Convert.ToString(value);
        }

        /// <summary>
        /// Builds one grid cell: a panel holding a right-aligned name label ending in a colon and a
        /// left-aligned value label, both in the shared font. The name label is added first and the
        /// value label second, and LayoutVersionParameterPanel relies on that order when it reads
        /// Controls[0] and Controls[1].
        /// </summary>
        private Control CreateVersionParameterPanel(string parameterName, string parameterValue)
        {
            Panel itemPanel = new Panel();
            itemPanel.Width = this.GetVersionParameterItemWidth();
            itemPanel.Height = VersionParameterItemHeight;
            itemPanel.Margin = new Padding(0, 0, 4, 3);

            Label nameLabel = new Label();
            nameLabel.AutoSize = false;
            nameLabel.UseCompatibleTextRendering = true;
            nameLabel.Cursor = Cursors.Default;

            nameLabel.TextAlign = ContentAlignment.MiddleRight;
            nameLabel.Font = this.regularLabelFont;
            nameLabel.ForeColor = SystemColors.ControlText;
            // A null name still gives a label showing only the colon.
            nameLabel.Text = (parameterName ?? string.Empty) + ":";

            // Перенос.
            nameLabel.AutoEllipsis = false;
            nameLabel.Top = 2;
            nameLabel.Height = VersionParameterTextMinHeight;

            Label valueLabel = new Label();
            valueLabel.AutoSize = false;
            valueLabel.UseCompatibleTextRendering = true;
            valueLabel.Cursor = Cursors.Default;

            valueLabel.TextAlign = ContentAlignment.MiddleLeft;
            valueLabel.Font = this.regularLabelFont;
            valueLabel.ForeColor = SystemColors.ControlText;
            valueLabel.Text = parameterValue ?? string.Empty;

            // Значения не переносятся.
            valueLabel.AutoEllipsis = true;
            valueLabel.Top = 2;
            valueLabel.Height = VersionParameterTextMinHeight;

            itemPanel.Controls.Add(nameLabel);
            itemPanel.Controls.Add(valueLabel);

            // Positions the labels and sets the height here, so the cell already has its final
            // size when it is added to the flow panel.
            this.LayoutVersionParameterPanel(itemPanel);

            return itemPanel;
        }

        /// <summary>
        /// Both action clicks run a fixed operation code and target part through
        /// RunAdministratorVersionOperation; the result is ignored here because errors are already
        /// shown there.
        /// </summary>
        private void StructureConstructorLabel_Click(object sender, EventArgs e)
        {
            this.RunAdministratorVersionOperation(
                "ADMIN_VERSION_PARAMETERS_STRUCTURE_EDIT",
                "VersionParametersStructure");
        }

        private void ValueEditorLabel_Click(object sender, EventArgs e)
        {
            this.RunAdministratorVersionOperation(
                "ADMIN_DEVELOPMENT_VERSION_PARAMETERS_EDIT",
                "DevelopmentVersionParameters");
        }

        /// <summary>
        /// Starts an administrator operation through the add-in's registry. It builds a manager
        /// over the registry with this control as its third argument, then starts the operation
        /// with an empty JSON input and the UI source string. A missing registry is reported as
        /// error 9110. A failed result that is not a cancellation is reported as error 9111, using
        /// ErrorText or, when that is null, Message.
        /// </summary>
        private ZenviVoOperationResult RunAdministratorVersionOperation(
            string operationCode,
            string partType)
        {
            ZenviVoOperationRegistry registry = this.GetOperationRegistry();
            if (registry == null)
            {
                ZenviVoMessage.ZenviVoError(9110, "Не найден реестр операций Repository.registryOperations", "ERROR");
                return ZenviVoOperationResult.Fail("Не найден реестр операций Repository.registryOperations");
            }

            ZenviVoOperationManager manager = new ZenviVoOperationManager(
                registry,
                null,
                this);

            ZenviVoOperationResult result = manager.StartFromUi(
                operationCode,
                ZenviVoAdminOperationsRegistrar.CreateVersionsTarget(partType),
                new JObject(),
                "UI",
                null);

            // Пользовательская отмена не считается ошибкой и не показывается диалогом.
            if (result != null && !result.Success && !result.IsCancelled)
            {
                ZenviVoMessage.ZenviVoError(9111, result.ErrorText ?? result.Message, "ERROR");
            }

            return result;
        }

        /// <summary>
        /// Returns the registry from the development repository, or null when the add-in or the
        /// repository is missing or reading it throws.
        /// </summary>
        private ZenviVoOperationRegistry GetOperationRegistry()
        {
            try
            {
                return Globals.ThisAddIn != null && Globals.ThisAddIn.RepositoryDev != null
                    ? Globals.ThisAddIn.RepositoryDev.registryOperations
                    : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Changes which version parameters exist. An AI-launched request is handled from its JSON
        /// input, and any other request opens the constructor form modally. Closing the form
        /// without a result returns Cancelled. Otherwise the result is saved through the loader,
        /// and on success the grid is rebuilt and the response names ADMIN_VERSIONS and Versions.
        /// </summary>
        public ZenviVoOperationResult ExecuteAdminVersionParametersStructureEditOperation(
            ZenviVoOperationExecutionContext context)
        {
            ZENVIVOVersions versions = this.EnsureVersions();
            if (versions == null)
                return ZenviVoOperationResult.Fail("Не найден список версий Repository.Versions");

            if (context != null &&
                context.Request != null &&
                context.Request.Source == ZenviVoOperationLaunchSource.AI)
            {
                return ExecuteAdminVersionParametersStructureEditFromAi(context, versions);
            }

            // The form is disposed when this block ends, on every return path.
            using (VersionParameterConstructorForm form = new VersionParameterConstructorForm(versions))
            {
                form.StartPosition = FormStartPosition.CenterParent;
                form.ShowDialog(this);

                if (form.ResultVersions == null)
                    return ZenviVoOperationResult.Cancelled("Изменение состава параметров версий отменено пользователем.");

                // The form's result is copied into the cached structure so that object is updated;
                // the result is adopted directly only when nothing is cached.
                if (this.Versions != null)
                    form.ResultVersions.Copy(this.Versions);
                else
                    this.Versions = form.ResultVersions;

                string errorText;
                // A non-zero return code means the save failed; the failure text joins the code
                // and the error text with a colon.
                int result = Globals.ThisAddIn.Loader.VersionStructureSaveOpn(out errorText);
                if (result != 0)
                    return ZenviVoOperationResult.Fail(result + ": " + errorText, errorText);

                RefreshVersionParameters();
                JObject responseData = new JObject();
                responseData["objectType"] = "ADMIN_VERSIONS";
                responseData["objectId"] = "Versions";
                return ZenviVoOperationResult.Ok("", responseData);
            }
        }

        /// <summary>
        /// Applies a JSON changes array to a clone of the structure, all or nothing: any invalid
        /// item returns a failure before the clone is copied back, so the live structure is left
        /// untouched. Each item has an action (UPSERT by default, or DEACTIVATE) and points at a
        /// slot by parameterCode, formulaIdent or name. Once every item succeeds, the clone is
        /// copied into the live structure and saved. If the save fails, a second, untouched clone
        /// restores the previous state.
        /// </summary>
        private ZenviVoOperationResult ExecuteAdminVersionParametersStructureEditFromAi(
            ZenviVoOperationExecutionContext context,
            ZENVIVOVersions versions)
        {
            JArray changes = context != null && context.InputData != null
                ? context.InputData["changes"] as JArray
                : null;

            if (changes == null || changes.Count == 0)
                return ZenviVoOperationResult.Fail("Не задан массив changes для изменения состава общих параметров.");

            // workingVersions receives the changes; previousVersions keeps the state to copy back
            // if the save fails.
            ZENVIVOVersions previousVersions = versions.Clone();
            ZENVIVOVersions workingVersions = versions.Clone();
            JArray appliedChanges = new JArray();

            foreach (JToken itemToken in changes)
            {
                JObject item = itemToken as JObject;
                if (item == null)
                    return ZenviVoOperationResult.Fail("Каждый элемент changes должен быть JSON-объектом.");

                // A missing action means UPSERT; the action is trimmed and upper-cased, so "
                // deactivate" is accepted as DEACTIVATE.
                string action = (item.Value<string>("action") ?? "UPSERT").Trim().ToUpperInvariant();
                string parameterCode = NormalizeOptionalText(item.Value<string>("parameterCode"));
                string formulaIdent = NormalizeOptionalText(item.Value<string>("formulaIdent"));
                string parameterName = NormalizeOptionalText(item.Value<string>("name"));
                // Only UPSERT may fall back to a free slot, so an UPSERT naming an unknown
                // parameter takes the first slot with ObjType 0, while DEACTIVATE must match an
                // existing one. Changes are applied to workingVersions, so a slot freed or filled
                // by an earlier item in the same array is seen by later items.
                ZenviVoObjectAttributeHierarchy attribute = FindVersionParameter(
                    workingVersions,
                    parameterCode,
                    formulaIdent,
                    parameterName,
                    string.Equals(action, "UPSERT", StringComparison.Ordinal));

                if (attribute == null)
                {
                    return ZenviVoOperationResult.Fail(string.Equals(action, "UPSERT", StringComparison.Ordinal)
                        ? "Нет свободной позиции Par1–Par12 и не найден существующий параметр для изменения."
                        : "Не найден параметр, который требуется деактивировать.");
                }

                // Deactivation only sets ObjType to 0; name, identifier and type stay, and the
                // slot becomes free for a later UPSERT.
                if (string.Equals(action, "DEACTIVATE", StringComparison.Ordinal))
                {
                    attribute.ObjType = 0;
                    appliedChanges.Add(new JObject(
                        new JProperty("action", "DEACTIVATE"),
                        new JProperty("parameterCode", attribute.ObjCode)));
                    continue;
                }

                // Any action other than UPSERT or DEACTIVATE is rejected here.
                if (!string.Equals(action, "UPSERT", StringComparison.Ordinal))
                    return ZenviVoOperationResult.Fail("Неизвестное действие changes.action: " + action);

                string dataType = NormalizeOptionalText(item.Value<string>("dataType"));
                // A missing rights value becomes -1 and so fails the check below; an active
                // parameter accepts only 1 or 2.
                int rights = item.Value<int?>("rights") ?? -1;

                if (string.IsNullOrWhiteSpace(formulaIdent))
                    return ZenviVoOperationResult.Fail("Для UPSERT не задан formulaIdent.");
                if (string.IsNullOrWhiteSpace(parameterName))
                    return ZenviVoOperationResult.Fail("Для UPSERT не задано наименование параметра.");
                if (!IsAllowedVersionParameterType(dataType))
                    return ZenviVoOperationResult.Fail("Недопустимый тип общего параметра: " + dataType);
                if (rights != 1 && rights != 2)
                    return ZenviVoOperationResult.Fail("Для активного параметра rights должен быть равен 1 или 2.");

                // formulaIdent must be unique, ignoring case, among the Par slots other than the
                // one being updated, inactive slots included because they keep their identifiers.
                // Example: if Par2 has RATE, an UPSERT putting RATE on Par5 fails, while upserting
                // RATE on Par2 again succeeds.
                bool duplicateFormulaIdent = workingVersions.AttrList.Any(existing =>
                    existing != null &&
                    !ReferenceEquals(existing, attribute) &&
                    IsEditableVersionParameter(existing) &&
                    string.Equals(existing.FormulaIdent, formulaIdent, StringComparison.OrdinalIgnoreCase));
                if (duplicateFormulaIdent)
                    return ZenviVoOperationResult.Fail("Идентификатор общего параметра уже используется: " + formulaIdent);

                // The type is stored upper-cased, and the table fields linked to this slot are
                // updated to the same type.
                attribute.FormulaIdent = formulaIdent;
                attribute.ObjName = parameterName;
                attribute.ObjectValType = dataType.ToUpperInvariant();
                attribute.ObjType = rights;
                SynchronizeVersionParameterTableFieldType(workingVersions, attribute);

                appliedChanges.Add(new JObject(
                    new JProperty("action", "UPSERT"),
                    new JProperty("parameterCode", attribute.ObjCode),
                    new JProperty("formulaIdent", attribute.FormulaIdent),
                    new JProperty("name", attribute.ObjName),
                    new JProperty("dataType", attribute.ObjectValType),
                    new JProperty("rights", attribute.ObjType)));
            }

            // The save call takes no data arguments, so the working copy is copied into the live
            // structure first.
            workingVersions.Copy(versions);
            string errorText;
            int saveResult = Globals.ThisAddIn.Loader.VersionStructureSaveOpn(out errorText);
            // On a failed save, the untouched clone is copied back so the live structure returns
            // to its state before this call.
            if (saveResult != 0)
            {
                previousVersions.Copy(versions);
                return ZenviVoOperationResult.Fail(saveResult + ": " + errorText, errorText);
            }

            RefreshVersionParameters();
            JObject responseData = new JObject();
            responseData["objectType"] = "ADMIN_VERSIONS";
            responseData["objectId"] = "Versions";
            responseData["appliedChanges"] = appliedChanges;
            return ZenviVoOperationResult.Ok("", responseData);
        }

        /// <summary>
        /// Edits the development version's values. An AI request goes to the JSON path; otherwise
        /// the editor form opens with the full AttrList and the current development version. A null
        /// form result means cancel. Otherwise the result is copied into the current development
        /// version, or assigned when there is none, then saved. On success the grid is rebuilt and
        /// VersionParametersToModelData is called.
        /// </summary>
        public ZenviVoOperationResult ExecuteAdminDevelopmentVersionParametersEditOperation(
            ZenviVoOperationExecutionContext context)
        {
            ZENVIVOVersions versions = this.EnsureVersions();
            if (versions == null)
                return ZenviVoOperationResult.Fail("Не найден список версий Repository.Versions");

            if (context != null &&
                context.Request != null &&
                context.Request.Source == ZenviVoOperationLaunchSource.AI)
            {
                return ExecuteAdminDevelopmentVersionParametersEditFromAi(context, versions);
            }

            using (VersionParametersEditorForm form = new VersionParametersEditorForm(
                versions.AttrList,
                Globals.ThisAddIn.RepositoryDev.DevelopmentVersion))
            {
                form.StartPosition = FormStartPosition.CenterParent;
                form.ShowDialog(this);

                if (form.ResultVersionParametersValue == null)
                    return ZenviVoOperationResult.Cancelled("Изменение значений параметров версии отменено пользователем.");

                if (Globals.ThisAddIn.RepositoryDev.DevelopmentVersion != null)
                    form.ResultVersionParametersValue.Copy(Globals.ThisAddIn.RepositoryDev.DevelopmentVersion);
                else
                    Globals.ThisAddIn.RepositoryDev.DevelopmentVersion = form.ResultVersionParametersValue;

                string errorText;
                int result = Globals.ThisAddIn.Loader.VersionStructureSaveOpn(out errorText);
                if (result != 0)
                    return ZenviVoOperationResult.Fail(result + ": " + errorText, errorText);

                RefreshVersionParameters();
                Globals.ThisAddIn.RepositoryDev.VersionParametersToModelData();
                JObject responseData = new JObject();
                responseData["objectType"] = "ADMIN_VERSIONS";
                responseData["objectId"] = "DevelopmentVersion";
                return ZenviVoOperationResult.Ok("", responseData);
            }
        }

        /// <summary>
        /// Sets development-version values from a JSON values array. Each item names a parameter by
        /// parameterCode or formulaIdent and gives a value, which is converted to the parameter's
        /// type; a null or missing value clears it. Changes go into a clone first, so a bad item
        /// returns a failure with the live value untouched. Once every item succeeds, the clone is
        /// written back and saved, and a failed save restores the earlier state.
        /// </summary>
        private ZenviVoOperationResult ExecuteAdminDevelopmentVersionParametersEditFromAi(
            ZenviVoOperationExecutionContext context,
            ZENVIVOVersions versions)
        {
            JArray values = context != null && context.InputData != null
                ? context.InputData["values"] as JArray
                : null;
            if (values == null || values.Count == 0)
                return ZenviVoOperationResult.Fail("Не задан массив values для DevelopmentVersion.");

            // previousValue is the live object itself; previousClone is a snapshot for rollback
            // and is null when no development version exists yet.
            ZenviVoDicValue previousValue = Globals.ThisAddIn.RepositoryDev.DevelopmentVersion;
            ZenviVoDicValue previousClone = previousValue != null ? previousValue.Clone() : null;
            ZenviVoDicValue workingValue = previousValue != null
                ? previousValue.Clone()
                : new ZenviVoDicValue();
            // Resizes the values array to the AttrList length, so the AttrList index found below
            // is always a valid position in it.
            EnsureVersionValueStructure(workingValue, versions.AttrList.Count);
            // A newly created value, or one with a blank code, gets DevelopmentVersion as its
            // code.
            if (string.IsNullOrWhiteSpace(workingValue.ValCode))
                workingValue.ValCode = "DevelopmentVersion";

            JArray appliedValues = new JArray();
            foreach (JToken valueToken in values)
            {
                JObject item = valueToken as JObject;
                if (item == null)
                    return ZenviVoOperationResult.Fail("Каждый элемент values должен быть JSON-объектом.");

                string parameterCode = NormalizeOptionalText(item.Value<string>("parameterCode"));
                string formulaIdent = NormalizeOptionalText(item.Value<string>("formulaIdent"));
                // No name lookup and no free-slot fallback here: values can only be set on
                // parameters found by code or identifier.
                ZenviVoObjectAttributeHierarchy attribute = FindVersionParameter(
                    versions,
                    parameterCode,
                    formulaIdent,
                    null,
                    false);

                // Only active parameters (ObjType above 0) accept values; the message shows the
                // code, else the identifier, else nothing.
                if (attribute == null || attribute.ObjType <= 0)
                    return ZenviVoOperationResult.Fail("Активный общий параметр не найден: " + (parameterCode ?? formulaIdent ?? string.Empty));

                // The value position is the attribute's index in the full AttrList, the same
                // position RefreshVersionParameters reads for display.
                int attrIndex = versions.AttrList.IndexOf(attribute);
                if (attrIndex < 0)
                    return ZenviVoOperationResult.Fail("Не удалось определить индекс параметра " + attribute.ObjCode);

                // A missing value key or JSON null becomes null and clears the stored value;
                // anything else becomes a plain object for conversion.
                JToken rawToken = item["value"];
                object rawValue = rawToken != null && rawToken.Type != JTokenType.Null
                    ? rawToken.ToObject<object>()
                    : null;
                string convertError = null;
                object normalizedValue = null;

                // DATE values go through the date normalizer, and every other type through
                // ConvertToType with the stored ObjectValType; both put a reason in convertError.
                if (rawValue != null)
                {
                    if (string.Equals(attribute.ObjectValType, "DATE", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!ZenviVoDicValue.TryNormalizeDateAttributeValue(
                            rawValue,
                            out normalizedValue,
                            out convertError))
                        {
                            normalizedValue = null;
                        }
                    }
                    else
                    {
                        normalizedValue = DefaultFunctions.ConvertToType(
                            rawValue,
                            attribute.ObjectValType,
                            null,
                            false,
                            out convertError);
                    }
                }

                // A non-null input that converts to null counts as a failed conversion, and the
                // whole batch fails, naming the parameter code, the target type and the reason.
                if (rawValue != null && normalizedValue == null)
                {
                    return ZenviVoOperationResult.Fail("Не удалось преобразовать значение параметра " + attribute.ObjCode + " к типу " + attribute.ObjectValType + ": " + convertError);
                }

                // The applied list echoes the normalized value, so the response shows what was
                // stored rather than what was sent.
                workingValue.AttrVals[attrIndex] = normalizedValue;
                appliedValues.Add(new JObject(
                    new JProperty("parameterCode", attribute.ObjCode),
                    new JProperty("formulaIdent", attribute.FormulaIdent),
                    new JProperty("value", normalizedValue == null ? JValue.CreateNull() : JToken.FromObject(normalizedValue))));
            }

            // The live object is updated in place when it exists; otherwise the clone becomes the
            // development version.
            if (previousValue != null)
                workingValue.Copy(previousValue);
            else
                Globals.ThisAddIn.RepositoryDev.DevelopmentVersion = workingValue;

            string errorText;
            int saveResult = Globals.ThisAddIn.Loader.VersionStructureSaveOpn(out errorText);
            // Rollback: a snapshot is copied back into the live object, or assigned if the live
            // reference is now null. Without a snapshot, the development version is set back to
            // null as before.
            if (saveResult != 0)
            {
                if (previousClone != null)
                {
                    if (Globals.ThisAddIn.RepositoryDev.DevelopmentVersion == null)
                        Globals.ThisAddIn.RepositoryDev.DevelopmentVersion = previousClone;
                    else
                        previousClone.Copy(Globals.ThisAddIn.RepositoryDev.DevelopmentVersion);
                }
                else
                {
                    Globals.ThisAddIn.RepositoryDev.DevelopmentVersion = null;
                }

                return ZenviVoOperationResult.Fail(saveResult + ": " + errorText, errorText);
            }

            RefreshVersionParameters();
            Globals.ThisAddIn.RepositoryDev.VersionParametersToModelData();
            JObject responseData = new JObject();
            responseData["objectType"] = "ADMIN_VERSIONS";
            responseData["objectId"] = "DevelopmentVersion";
            responseData["appliedValues"] = appliedValues;
            return ZenviVoOperationResult.Ok("", responseData);
        }

        /// <summary>
        /// Blank or whitespace-only text becomes null and other text is trimmed, so "  " and null
        /// both count as absent.
        /// </summary>
        private static string NormalizeOptionalText(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Accepts TEXT, INTEGER, LONG, DOUBLE, DATE or BOOLEAN after trimming and ignoring case; "
        /// double " passes, while null, blank and any other name fail.
        /// </summary>
        internal static bool IsAllowedVersionParameterType(string valueType)
        {
            string normalized = NormalizeOptionalText(valueType);
            if (normalized == null)
                return false;

            normalized = normalized.ToUpperInvariant();
            return normalized == "TEXT"
                || normalized == "INTEGER"
                || normalized == "LONG"
                || normalized == "DOUBLE"
                || normalized == "DATE"
                || normalized == "BOOLEAN";
        }

        /// <summary>
        /// Looks up a Par slot in a fixed order. A given parameterCode decides alone and returns
        /// null when no slot has that code, without trying the other keys. Otherwise a formulaIdent
        /// match wins, then a name match, all ignoring case. When nothing matches and allowFreeSlot
        /// is true, the first slot whose ObjType is exactly 0 is returned. Example: with no code,
        /// an unused formulaIdent TAX and the name Tax present on Par4, the result is Par4.
        /// </summary>
        private static ZenviVoObjectAttributeHierarchy FindVersionParameter(
            ZENVIVOVersions versions,
            string parameterCode,
            string formulaIdent,
            string parameterName,
            bool allowFreeSlot)
        {
            if (versions == null || versions.AttrList == null)
                return null;

            // Only Par1 to Par12 attributes are searched, active or not.
            IEnumerable<ZenviVoObjectAttributeHierarchy> parameters = versions.AttrList.Where(IsEditableVersionParameter);

            if (!string.IsNullOrWhiteSpace(parameterCode))
            {
                return parameters.FirstOrDefault(item =>
                    string.Equals(item.ObjCode, parameterCode, StringComparison.OrdinalIgnoreCase));
            }

            if (!string.IsNullOrWhiteSpace(formulaIdent))
            {
                ZenviVoObjectAttributeHierarchy byFormula = parameters.FirstOrDefault(item =>
                    string.Equals(item.FormulaIdent, formulaIdent, StringComparison.OrdinalIgnoreCase));
                if (byFormula != null)
                    return byFormula;
            }

            if (!string.IsNullOrWhiteSpace(parameterName))
            {
                ZenviVoObjectAttributeHierarchy byName = parameters.FirstOrDefault(item =>
                    string.Equals(item.ObjName, parameterName, StringComparison.OrdinalIgnoreCase));
                if (byName != null)
                    return byName;
            }

            return allowFreeSlot
                ? parameters.FirstOrDefault(item => item.ObjType == 0)
                : null;
        }

        /// <summary>
        /// Keeps a parameter's table field type in step with its ObjectValType. Fields whose
        /// ArgumentsIndex equals the attribute's AttrList position come first, and all of them are
        /// updated. Only when there are none are the fields whose FieldName equals the ObjCode,
        /// ignoring case, updated instead. Example: Par3 at position 5 updates fields with
        /// ArgumentsIndex 5, or, if none exist, fields named PAR3.
        /// </summary>
        internal static void SynchronizeVersionParameterTableFieldType(
            ZENVIVOVersions versions,
            ZenviVoObjectAttributeHierarchy attribute)
        {
            if (versions == null || versions.AttrList == null ||
                versions.DicTableFields == null || attribute == null)
            {
                return;
            }

            int attrIndex = versions.AttrList.IndexOf(attribute);
            bool linkedByIndex = false;

            foreach (ZenviVoDicTableField tableField in versions.DicTableFields.Where(item =>
                item != null && item.ArgumentsIndex == attrIndex))
            {
                tableField.TypeValue = attribute.ObjectValType;
                linkedByIndex = true;
            }

            if (linkedByIndex)
                return;

            foreach (ZenviVoDicTableField tableField in versions.DicTableFields.Where(item =>
                item != null &&
                string.Equals(item.FieldName, attribute.ObjCode, StringComparison.OrdinalIgnoreCase)))
            {
                tableField.TypeValue = attribute.ObjectValType;
            }
        }

        /// <summary>
        /// Replaces AttrVals with an array of exactly attrCount entries, keeping existing values at
        /// their positions. Example: 10 stored values and 12 attributes give 12 entries with the
        /// last two null, while 14 values and 12 attributes drop the last two. A negative count
        /// gives an empty array.
        /// </summary>
        private static void EnsureVersionValueStructure(ZenviVoDicValue value, int attrCount)
        {
            if (value == null)
                return;

            object[] attrs = new object[Math.Max(0, attrCount)];
            if (value.AttrVals != null)
                Array.Copy(value.AttrVals, attrs, Math.Min(value.AttrVals.Length, attrs.Length));
            value.AttrVals = attrs;
        }

        /// <summary>
        /// Underlines an enabled action label on hover by giving it a new underlined font; disabled
        /// labels keep their look.
        /// </summary>
        private void ActionLabel_MouseEnter(object sender, EventArgs e)
        {
            Label label = sender as Label;
            if (label == null || !label.Enabled) return;

            label.Font = CreateVersionParameterFont(FontStyle.Underline);
            label.Invalidate();
        }

        /// <summary>
        /// Restores a regular font on leave, even for a disabled label; the font is a new instance,
        /// not the shared regularLabelFont.
        /// </summary>
        private void ActionLabel_MouseLeave(object sender, EventArgs e)
        {
            Label label = sender as Label;
            if (label == null) return;

            label.Font = CreateVersionParameterFont(FontStyle.Regular);
            label.Invalidate();
        }

        /// <summary>
        /// Gets each cell's width from the flow panel's client width, minus its padding, a scroll
        /// bar's width (subtracted whether or not one is shown) and 4 pixels. That is divided
        /// between the columns, 2 pixels are taken off, and the result is never below 170. Example:
        /// 400 − 4 − 17 − 4 = 375 for a 17-pixel scroll bar, then 375 / 2 − 2 = 185.
        /// </summary>
        private int GetVersionParameterItemWidth()
        {
            int usableWidth = VersionParametersFlowLayoutPanel.ClientSize.Width
                              - VersionParametersFlowLayoutPanel.Padding.Horizontal
                              - SystemInformation.VerticalScrollBarWidth
                              - 4;

            int itemWidth = (usableWidth / VersionParameterColumnCount) - 2;

            if (itemWidth < VersionParameterItemMinWidth)
                itemWidth = VersionParameterItemMinWidth;

            return itemWidth;
        }

        private void VersionParametersFlowLayoutPanel_Resize(object sender, EventArgs e)
        {
            this.RefreshVersionParameterLabelLayout();
        }

        /// <summary>
        /// Sets every cell to the current cell width and re-lays out its labels, skipping children
        /// that are not panels; runs after each rebuild and on every resize of the flow panel.
        /// </summary>
        private void RefreshVersionParameterLabelLayout()
        {
            if (VersionParametersFlowLayoutPanel == null)
                return;

            VersionParametersFlowLayoutPanel.SuspendLayout();

            try
            {
                int itemWidth = this.GetVersionParameterItemWidth();

                foreach (Control control in VersionParametersFlowLayoutPanel.Controls)
                {
                    Panel itemPanel = control as Panel;
                    if (itemPanel == null)
                        continue;

                    itemPanel.Width = itemWidth;
                    this.LayoutVersionParameterPanel(itemPanel);
                }
            }
            finally
            {
                VersionParametersFlowLayoutPanel.ResumeLayout();
            }
        }

        /// <summary>
        /// LayoutVersionParameterPanel subtracts this width from the cell width to get the name
        /// width; longer values are shortened with an ellipsis.
        /// </summary>
        private int GetVersionParameterValueLabelWidth()
        {
            // Фиксированная ширина второго текстового блока.
            return 90;
        }

        /// <summary>
        /// Puts the name label at the left and the value label after a 3-pixel gap, then sizes the
        /// cell to fit. The name gets whatever the cell leaves after the value width and the gap,
        /// clamped to 70–10000, and its height is measured with wrapping, while the value stays one
        /// line high. Example: a 185-pixel cell gives a 92-pixel name and a value starting at 95,
        /// and a name wrapping to 32 pixels makes the cell 36 high instead of 22.
        /// </summary>
        private void LayoutVersionParameterPanel(Panel itemPanel)
        {
            if (itemPanel == null || itemPanel.Controls.Count < 2)
                return;

            Label nameLabel = itemPanel.Controls[0] as Label;
            Label valueLabel = itemPanel.Controls[1] as Label;

            if (nameLabel == null || valueLabel == null)
                return;

            int valueWidth = this.GetVersionParameterValueLabelWidth();
            int nameWidth = itemPanel.Width
                            - valueWidth
                            - VersionParameterNameValueGap;

            if (nameWidth < VersionParameterMinNameWidth)
                nameWidth = VersionParameterMinNameWidth;

            if (nameWidth > VersionParameterMaxNameWidth)
                nameWidth = VersionParameterMaxNameWidth;

            nameLabel.Left = 0;
            nameLabel.Width = nameWidth;
            nameLabel.Height = this.GetWrappedLabelHeight(nameLabel, nameWidth);

            valueLabel.Left = nameLabel.Right + VersionParameterNameValueGap;
            valueLabel.Width = valueWidth;
            valueLabel.Height = VersionParameterTextMinHeight;

            itemPanel.Height = Math.Max(
                VersionParameterItemHeight,
                Math.Max(nameLabel.Height, valueLabel.Height) + VersionParameterItemVerticalPadding);
        }

        /// <summary>
        /// Measures the label's text wrapped at the given width, adds 2 pixels and never returns
        /// less than 18; a null label or a non-positive width returns 18 at once. Empty text is
        /// measured as a single space so it still counts as one line. The Int32.MaxValue height
        /// lets the result grow with the number of wrapped lines.
        /// </summary>
        private int GetWrappedLabelHeight(Label label, int width)
        {
            if (label == null || width <= 0)
                return VersionParameterTextMinHeight;

            string text = string.IsNullOrEmpty(label.Text) ? " " : label.Text;

            Size proposedSize = new Size(width, Int32.MaxValue);

            TextFormatFlags flags =
                TextFormatFlags.TextBoxControl |
                TextFormatFlags.WordBreak;

            Size measured = TextRenderer.MeasureText(text, label.Font, proposedSize, flags);

            return Math.Max(VersionParameterTextMinHeight, measured.Height + 2);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: the group box fills the control, the action-label bar docks at the
        /// bottom and the flow panel fills the rest. The fonts and padding set here are replaced at
        /// runtime by InitializeVersionParametersControl and SetupActionLabel.
        /// </summary>
        private void InitializeComponent()
        {
            this.VersionParametersSetupGroupBox = new System.Windows.Forms.GroupBox();
            this.VersionParametersFlowLayoutPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.BottomPanel = new System.Windows.Forms.Panel();
            this.ValueEditorLabel = new System.Windows.Forms.Label();
            this.StructureConstructorLabel = new System.Windows.Forms.Label();
            this.VersionParametersSetupGroupBox.SuspendLayout();
            this.BottomPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // VersionParametersSetupGroupBox
            // 
            this.VersionParametersSetupGroupBox.Controls.Add(this.VersionParametersFlowLayoutPanel);
            this.VersionParametersSetupGroupBox.Controls.Add(this.BottomPanel);
            this.VersionParametersSetupGroupBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.VersionParametersSetupGroupBox.Location = new System.Drawing.Point(0, 0);
            this.VersionParametersSetupGroupBox.Name = "VersionParametersSetupGroupBox";
            this.VersionParametersSetupGroupBox.Padding = new System.Windows.Forms.Padding(6);
            this.VersionParametersSetupGroupBox.Size = new System.Drawing.Size(275, 107);
            this.VersionParametersSetupGroupBox.TabIndex = 0;
            this.VersionParametersSetupGroupBox.TabStop = false;
            this.VersionParametersSetupGroupBox.Text = "Настройка общих параметров";
            // 
            // VersionParametersFlowLayoutPanel
            // 
            this.VersionParametersFlowLayoutPanel.AutoScroll = true;
            this.VersionParametersFlowLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.VersionParametersFlowLayoutPanel.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
            this.VersionParametersFlowLayoutPanel.Location = new System.Drawing.Point(6, 20);
            this.VersionParametersFlowLayoutPanel.Name = "VersionParametersFlowLayoutPanel";
            this.VersionParametersFlowLayoutPanel.Padding = new System.Windows.Forms.Padding(8);
            this.VersionParametersFlowLayoutPanel.Size = new System.Drawing.Size(263, 51);
            this.VersionParametersFlowLayoutPanel.TabIndex = 1;
            this.VersionParametersFlowLayoutPanel.WrapContents = true;
            // 
            // BottomPanel
            // 
            this.BottomPanel.Controls.Add(this.ValueEditorLabel);
            this.BottomPanel.Controls.Add(this.StructureConstructorLabel);
            this.BottomPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.BottomPanel.Location = new System.Drawing.Point(6, 71);
            this.BottomPanel.Name = "BottomPanel";
            this.BottomPanel.Size = new System.Drawing.Size(263, 30);
            this.BottomPanel.TabIndex = 0;
            // 
            // ValueEditorLabel
            // 
            this.ValueEditorLabel.AutoSize = true;
            this.ValueEditorLabel.Cursor = System.Windows.Forms.Cursors.Hand;
            this.ValueEditorLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.ValueEditorLabel.ForeColor = System.Drawing.SystemColors.HotTrack;
            this.ValueEditorLabel.Location = new System.Drawing.Point(85, 6);
            this.ValueEditorLabel.Name = "ValueEditorLabel";
            this.ValueEditorLabel.Size = new System.Drawing.Size(74, 18);
            this.ValueEditorLabel.TabIndex = 1;
            this.ValueEditorLabel.Text = "Значения";
            this.ValueEditorLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // StructureConstructorLabel
            // 
            this.StructureConstructorLabel.AutoSize = true;
            this.StructureConstructorLabel.Cursor = System.Windows.Forms.Cursors.Hand;
            this.StructureConstructorLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.StructureConstructorLabel.ForeColor = System.Drawing.SystemColors.HotTrack;
            this.StructureConstructorLabel.Location = new System.Drawing.Point(0, 6);
            this.StructureConstructorLabel.Name = "StructureConstructorLabel";
            this.StructureConstructorLabel.Size = new System.Drawing.Size(59, 18);
            this.StructureConstructorLabel.TabIndex = 0;
            this.StructureConstructorLabel.Text = "Состав";
            this.StructureConstructorLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // VersionParametersUserControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 18F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.VersionParametersSetupGroupBox);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.Name = "VersionParametersUserControl";
            this.Size = new System.Drawing.Size(275, 107);
            this.VersionParametersSetupGroupBox.ResumeLayout(false);
            this.BottomPanel.ResumeLayout(false);
            this.BottomPanel.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
