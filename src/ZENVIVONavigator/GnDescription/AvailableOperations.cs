/*
 * Shows the operations the operation registry allows for the selected Gn object as clickable
 * labels, and runs the chosen one through a single static operation manager. A refresh stores the
 * selected value, reads its type, asks the registry's type rules for allowed codes, adds delegated
 * dictionary operations for attributes and hierarchies, builds an action per code with a target
 * and a JSON input template, and sorts the results. A click first lets an ancestor control commit
 * pending work, then fills the input, possibly through a dialog or an ancestor hook found by
 * reflection, and starts the operation. On success the object may be reloaded, its tree node
 * refreshed and the labels rebuilt.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;
using ElveBex.GeneralObjects;
using ElveBex.DraroTro;
using ElveBex.MSHData;
using Newtonsoft.Json.Linq;
using ElveBex.MSHNavigator.GnDictionary;

namespace ElveBex.ZENVIVONavigator.GnDescription
{
    /// <summary>
    /// The control stays empty until AvailableOperationsRefresh supplies a value. The operation
    /// manager is static, so every instance of this control shares one.
    /// </summary>
    public class AvailableOperations : UserControl
    {
        /// <summary>
        /// The Gn value whose operations are shown. When it is null, GetCurrentGnType yields no
        /// type and the panel stays empty. ReloadCurrentGnOperation replaces it after operations
        /// that ask for a refresh.
        /// </summary>
        private MShDicValue currentGnOperation;
        /// <summary>
        /// Created once during construction and shared by every label, so labels never own their
        /// fonts; hovering swaps a label between this font and hoverLabelFont.
        /// </summary>
        private Font regularLabelFont;
        private Font hoverLabelFont;
        /// <summary>
        /// Guards the lazy creation of sharedOperationManager, which is static and so common to all
        /// instances of the control.
        /// </summary>
        private static readonly object sharedOperationManagerSyncRoot = new object();
        private static MShOperationManager sharedOperationManager;

        /// <summary>
        /// One offered operation: its code, the Gn code it acts on, the target and input template
        /// passed to the manager, what to do after success, and its enabled state.
        /// </summary>
        private sealed class AvailableOperationAction
        {
            public string OperationCode { get; set; }
            /// <summary>
            /// For delegated dictionary operations this holds the parent user dictionary's code
            /// rather than the current object's code.
            /// </summary>
            public string OperationGnCode { get; set; }
            public string DisplayName { get; set; }
            public MShOperationTarget Target { get; set; }
            /// <summary>
            /// Template only: ExecuteOperation deep-clones it, so what it adds on a click never
            /// leaks into the next click of the same label.
            /// </summary>
            public JObject InputData { get; set; }
            public bool RefreshAfterSuccess { get; set; }
            /// <summary>
            /// Set for the delete operation; after success the panel is cleared instead of rebuilt.
            /// </summary>
            public bool DisableAfterSuccess { get; set; }
            public bool IsEnabled { get; set; }
            public string DisabledReason { get; set; }
        }

        /// <summary>
        /// A key's presence means the operation is disabled, and its value is the reason. Lookup
        /// ignores case. Entries are not tied to the shown object, so they survive
        /// AvailableOperationsRefresh.
        /// </summary>
        private readonly Dictionary<string, string> disabledOperationReasons = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private GroupBox OperationsGroupBox;
        private FlowLayoutPanel OperationsFlowLayoutPanel;
        /// <summary>
        /// Designer container, disposed in Dispose when disposing is true.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public AvailableOperations()
        {
            // InitializeComponent must run first because it creates the flow panel that the next
            // call configures and subscribes to.
            InitializeComponent();
            InitializeAvailableOperationsControl();
        }

        /// <summary>
        /// Passing null clears the panel: no type can be read, so GetAllowedOperations returns
        /// nothing.
        /// </summary>
        public void AvailableOperationsRefresh(MShDicValue GnOperation)
        {
            currentGnOperation = GnOperation;
            RefreshOperationLabels();
        }

        /// <summary>
        /// A blank code is ignored. Enabling removes the entry. Disabling stores the given reason,
        /// or a fixed default message when the reason is blank, and disabling the same code again
        /// overwrites the reason. Labels are rebuilt at once so the change shows.
        /// </summary>
        public void SetOperationEnabled(string operationCode, bool enabled, string disabledReason = null)
        {
            if (string.IsNullOrWhiteSpace(operationCode))
                return;

            if (enabled)
                disabledOperationReasons.Remove(operationCode);
            else
                disabledOperationReasons[operationCode] = !string.IsNullOrWhiteSpace(disabledReason)
                    ? disabledReason
                    : "Операция недоступна в текущем состоянии.";

            RefreshOperationLabels();
        }

        private void InitializeAvailableOperationsControl()
        {
            // Labels flow left to right, wrap to new rows, and the panel scrolls once the rows no
            // longer fit.
            OperationsFlowLayoutPanel.AutoScroll = true;
            OperationsFlowLayoutPanel.WrapContents = true;
            OperationsFlowLayoutPanel.FlowDirection = FlowDirection.LeftToRight;
            OperationsFlowLayoutPanel.Padding = new Padding(8);

            // Both fonts derive from the control's font as it is at construction; later changes to
            // Font do not reach them.
            if (this.regularLabelFont == null)
                this.regularLabelFont = new Font(this.Font, FontStyle.Regular);

            if (this.hoverLabelFont == null)
                this.hoverLabelFont = new Font(this.Font, FontStyle.Underline);

            // Recomputing label widths on resize keeps wrapping in step with the panel width.
            OperationsFlowLayoutPanel.Resize += OperationsFlowLayoutPanel_Resize;
        }

        /// <summary>
        /// The first call creates the manager over the development repository's operation registry
        /// and gives it that repository as host. Later calls reattach the host if it has been
        /// cleared. The lock keeps two instances from each creating a manager.
        /// </summary>
        private MShOperationManager EnsureOperationManager()
        {
            lock (sharedOperationManagerSyncRoot)
            {
                if (sharedOperationManager == null)
                    sharedOperationManager = new MShOperationManager(Globals.ThisAddIn.RepositoryDev.registryOperations, null, Globals.ThisAddIn.RepositoryDev);
                else if (sharedOperationManager.Host == null)
                    sharedOperationManager.Host = Globals.ThisAddIn.RepositoryDev;

                return sharedOperationManager;
            }
        }

        private void RefreshOperationLabels()
        {
            // Layout is suspended so adding many labels triggers one layout pass, and the finally
            // block resumes it even if building the list throws.
            OperationsFlowLayoutPanel.SuspendLayout();
            try
            {
                // The labels are copied before Clear so each one can still be disposed after it
                // leaves the Controls collection.
                List<Control> oldLabels = OperationsFlowLayoutPanel.Controls.Cast<Control>().ToList();
                OperationsFlowLayoutPanel.Controls.Clear();
                foreach (Control oldLabel in oldLabels)
                    oldLabel.Dispose();

                foreach (AvailableOperationAction action in GetAllowedOperations())
                    OperationsFlowLayoutPanel.Controls.Add(CreateOperationLabel(action));

                // New labels take the current maximum width; their creation already used it, but
                // this keeps all labels consistent with the panel as it stands after the rebuild.
                RefreshOperationLabelLayout();
            }
            finally
            {
                OperationsFlowLayoutPanel.ResumeLayout();
            }
        }

        /// <summary>
        /// Returns an empty list when no type can be read, or when the repository, its registry or
        /// the registry's type rules are missing.
        /// </summary>
        private IEnumerable<AvailableOperationAction> GetAllowedOperations()
        {
            List<AvailableOperationAction> result = new List<AvailableOperationAction>();

            MSHGnTypes? currentGnType = GetCurrentGnType();
            if (!currentGnType.HasValue)
                return result;

            MShOperationRegistry registry = Globals.ThisAddIn.RepositoryDev != null
                ? Globals.ThisAddIn.RepositoryDev.registryOperations
                : null;
            if (registry == null || registry.GnTypeRules == null)
                return result;

            string currentGnCode = currentGnOperation != null ? currentGnOperation.GetGnCode() : null;
            // The set ignores case, so codes added below that the rules already returned do not
            // produce duplicate labels.
            HashSet<string> allowedOperationCodes = new HashSet<string>(
                registry.GnTypeRules.GetAllowedOperationCodes(currentGnType.Value, currentGnCode),
                StringComparer.OrdinalIgnoreCase);

            string relatedUserDictionaryCode = GetRelatedUserDictionaryCode(currentGnType.Value);
            // For an attribute or hierarchy whose parent is a live user dictionary, creating
            // attributes and hierarchies and editing values are offered as well; they are run
            // against that parent dictionary.
            if (IsDictionaryStructureObject(currentGnType.Value) && !string.IsNullOrWhiteSpace(relatedUserDictionaryCode))
            {
                allowedOperationCodes.Add(MShGnOperationsRegistrar.GetCreateOperationCode(MSHGnTypes.DicAttribute));
                allowedOperationCodes.Add(MShGnOperationsRegistrar.GetCreateOperationCode(MSHGnTypes.UserHierarchy));
                allowedOperationCodes.Add(MShGnOperationsRegistrar.GetEditValuesOperationCode());
            }

            foreach (string operationCode in allowedOperationCodes)
            {
                // Load-table-data operations are dropped unless the current object is an import
                // whose first hierarchy link points to an external data table.
                if (MShGnOperationsRegistrar.IsLoadTableDataValuesOperationCode(operationCode) &&
                    !IsCurrentTableDataLoadSource())
                {
                    continue;
                }

                // Delegated codes act on the parent dictionary. If the rules return one of them
                // for an attribute without a usable parent, the code here is null and
                // BuildAvailableOperationAction drops it.
                string operationGnCode = IsDelegatedDictionaryOperation(currentGnType.Value, operationCode)
                    ? relatedUserDictionaryCode
                    : currentGnCode;

                AvailableOperationAction action = BuildAvailableOperationAction(
                    registry,
                    currentGnType.Value,
                    currentGnCode,
                    operationGnCode,
                    operationCode);
                // Null means the code is not registered or no Gn code was available; such codes
                // get no label.
                if (action != null)
                    result.Add(action);
            }

            // Ranks come from GetOperationSortOrder, and ties are broken by display name ignoring
            // case, so two rank-10 operations appear alphabetically.
            return result
                .OrderBy(action => GetOperationSortOrder(action.OperationCode, currentGnType.Value))
                .ThenBy(action => action.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Returns null for a missing registry, a blank code, a blank target Gn code or an
        /// unregistered operation. Otherwise the target defaults to the whole current object, and
        /// the branches below adjust the target, input and after-success flags by kind of
        /// operation.
        /// </summary>
        private AvailableOperationAction BuildAvailableOperationAction(
            MShOperationRegistry registry,
            MSHGnTypes currentGnType,
            string currentGnCode,
            string operationGnCode,
            string operationCode)
        {
            if (registry == null || string.IsNullOrWhiteSpace(operationCode) || string.IsNullOrWhiteSpace(operationGnCode))
                return null;

            MShOperationDefinition operation = registry.GetOperation(operationCode);
            if (operation == null)
                return null;

            string objectType = MShGnOperationsRegistrar.GetObjectTypeKey(currentGnType);
            AvailableOperationAction action = new AvailableOperationAction
            {
                OperationCode = operationCode,
                OperationGnCode = operationGnCode,
                DisplayName = GetOperationDisplayName(operationCode)
            };

            action.Target = new MShOperationTarget
            {
                ObjectType = objectType,
                ObjectId = currentGnCode,
                Scope = MShOperationTargetScope.WholeObject
            };

            action.InputData = new JObject();
            // Create operations are tested first by prefix, so a create code never reaches the
            // later branches. The new object has no code yet, hence the empty ObjectId, and
            // parentCode is operationGnCode, which for a delegated create on an attribute is the
            // parent dictionary.
            if (IsCreateOperationCode(operationCode))
            {
                // The target type comes from the definition's related object type when it has one,
                // else the current object's type.
                action.Target = new MShOperationTarget
                {
                    ObjectType = !string.IsNullOrWhiteSpace(operation.RelatedObjectType) ? operation.RelatedObjectType : objectType,
                    ObjectId = string.Empty,
                    Scope = MShOperationTargetScope.WholeObject
                };
                action.InputData["parentCode"] = operationGnCode;
            }
            else if (string.Equals(operationCode, MShGnOperationsRegistrar.GetDeleteOperationCode(currentGnType), StringComparison.OrdinalIgnoreCase))
            {
                action.InputData["gnCode"] = currentGnCode;
                action.DisableAfterSuccess = true;
            }
            else if (string.Equals(operationCode, MShGnOperationsRegistrar.GetEditValuesOperationCode(), StringComparison.OrdinalIgnoreCase))
            {
                action.Target = new MShOperationTarget
                {
                    ObjectType = MShGnOperationsRegistrar.GetObjectTypeKey(MSHGnTypes.UserDictionary),
                    ObjectId = operationGnCode,
                    Scope = MShOperationTargetScope.WholeObject
                };
                action.InputData["gnCode"] = operationGnCode;
                action.RefreshAfterSuccess = true;
            }
            else if (string.Equals(operationCode, MShGnOperationsRegistrar.GetLoadValuesOperationCode(), StringComparison.OrdinalIgnoreCase))
            {
                action.Target = new MShOperationTarget
                {
                    ObjectType = MShGnOperationsRegistrar.GetObjectTypeKey(MSHGnTypes.UserDictionary),
                    ObjectId = operationGnCode,
                    Scope = MShOperationTargetScope.WholeObject
                };
                action.InputData["gnCode"] = operationGnCode;
                action.RefreshAfterSuccess = true;
            }
            else if (string.Equals(operationCode, MShGnOperationsRegistrar.GetDefineSelectionOperationCode(currentGnType), StringComparison.OrdinalIgnoreCase))
            {
                action.InputData["gnCode"] = currentGnCode;
                action.RefreshAfterSuccess = true;
            }
            else if (IsSavedSelectionOperationCode(operationCode))
            {
                action.InputData["gnCode"] = currentGnCode;
                action.RefreshAfterSuccess = true;
            }

            // Enabled state and reason come from the map fed by SetOperationEnabled.
            action.IsEnabled = IsOperationEnabled(operationCode);
            action.DisabledReason = GetDisabledOperationReason(operationCode);

            // Editing values on an attribute or hierarchy is also disabled while the parent
            // dictionary cannot be edited. This runs only when the operation is still enabled, so
            // a reason set through SetOperationEnabled is kept rather than replaced.
            if (action.IsEnabled &&
                IsDictionaryStructureObject(currentGnType) &&
                string.Equals(operationCode, MShGnOperationsRegistrar.GetEditValuesOperationCode(), StringComparison.OrdinalIgnoreCase) &&
                !CanEditRelatedDictionaryValues(operationGnCode))
            {
                action.IsEnabled = false;
                action.DisabledReason = "Операция недоступна, пока структура родительского справочника не готова или его физические таблицы не настроены.";
            }

            return action;
        }

        /// <summary>
        /// Lower ranks come first. For a user dictionary, the fixed ranks put create attribute (10)
        /// before create hierarchy (20), editing and loading values, the three saved-selection
        /// operations, and delete (80). Attributes and hierarchies use 10, 20, 30 and 70 for
        /// delete. Other types put data and configuration operations at 10, delete at 20 and
        /// creates at 30. Anything unmatched gets 100.
        /// </summary>
        private static int GetOperationSortOrder(string operationCode, MSHGnTypes currentGnType)
        {
            string createAttribute = MShGnOperationsRegistrar.GetCreateOperationCode(MSHGnTypes.DicAttribute);
            string createHierarchy = MShGnOperationsRegistrar.GetCreateOperationCode(MSHGnTypes.UserHierarchy);
            string editValues = MShGnOperationsRegistrar.GetEditValuesOperationCode();
            string loadValues = MShGnOperationsRegistrar.GetLoadValuesOperationCode();

            if (currentGnType == MSHGnTypes.UserDictionary)
            {
                if (string.Equals(operationCode, createAttribute, StringComparison.OrdinalIgnoreCase)) return 10;
                if (string.Equals(operationCode, createHierarchy, StringComparison.OrdinalIgnoreCase)) return 20;
                if (string.Equals(operationCode, editValues, StringComparison.OrdinalIgnoreCase)) return 30;
                if (string.Equals(operationCode, loadValues, StringComparison.OrdinalIgnoreCase)) return 40;
                if (string.Equals(operationCode, MShGnOperationsRegistrar.GetAddSavedSelectionOperationCode(), StringComparison.OrdinalIgnoreCase)) return 50;
                if (string.Equals(operationCode, MShGnOperationsRegistrar.GetEditSavedSelectionOperationCode(), StringComparison.OrdinalIgnoreCase)) return 60;
                if (string.Equals(operationCode, MShGnOperationsRegistrar.GetDeleteSavedSelectionOperationCode(), StringComparison.OrdinalIgnoreCase)) return 70;
                if (string.Equals(operationCode, MShGnOperationsRegistrar.GetDeleteOperationCode(MSHGnTypes.UserDictionary), StringComparison.OrdinalIgnoreCase)) return 80;
                return 100;
            }

            if (IsDictionaryStructureObject(currentGnType))
            {
                if (string.Equals(operationCode, createAttribute, StringComparison.OrdinalIgnoreCase)) return 10;
                if (string.Equals(operationCode, createHierarchy, StringComparison.OrdinalIgnoreCase)) return 20;
                if (string.Equals(operationCode, editValues, StringComparison.OrdinalIgnoreCase)) return 30;
                if (string.Equals(operationCode, MShGnOperationsRegistrar.GetDeleteOperationCode(currentGnType), StringComparison.OrdinalIgnoreCase)) return 70;
                return 100;
            }

            if (string.Equals(operationCode, editValues, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(operationCode, loadValues, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(operationCode, MShGnOperationsRegistrar.GetOpenTableDataOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(operationCode, MShGnOperationsRegistrar.GetSaveTableDataOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                IsSavedSelectionOperationCode(operationCode) ||
                string.Equals(operationCode, MShGnOperationsRegistrar.GetDefineSelectionOperationCode(currentGnType), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(operationCode, MShGnOperationsRegistrar.GetDefineAreaDictionariesOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(operationCode, MShGnOperationsRegistrar.GetEditAreaMeasuresOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(operationCode, MShGnOperationsRegistrar.GetSetAreaHorizontalFilterOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(operationCode, MShGnOperationsRegistrar.GetSetAreaVerticalFilterOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(operationCode, MShGnOperationsRegistrar.GetConfigureCopyProfileOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(operationCode, MShGnOperationsRegistrar.GetConfigureReportOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(operationCode, MShGnOperationsRegistrar.GetConfigureExternalDataMappingOperationCode(currentGnType), StringComparison.OrdinalIgnoreCase) ||
                MShGnOperationsRegistrar.IsLoadTableDataValuesOperationCode(operationCode))
                return 10;

            if (string.Equals(operationCode, MShGnOperationsRegistrar.GetDeleteOperationCode(currentGnType), StringComparison.OrdinalIgnoreCase))
                return 20;

            if (IsCreateOperationCode(operationCode))
                return 30;

            return 100;
        }

        /// <summary>
        /// Null or blank codes are not create codes. The prefix match ignores case.
        /// </summary>
        private static bool IsCreateOperationCode(string operationCode)
        {
            return !string.IsNullOrWhiteSpace(operationCode) &&
                   operationCode.StartsWith("GnCreate_", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsSavedSelectionOperationCode(string operationCode)
        {
            return string.Equals(operationCode, MShGnOperationsRegistrar.GetAddSavedSelectionOperationCode(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(operationCode, MShGnOperationsRegistrar.GetEditSavedSelectionOperationCode(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(operationCode, MShGnOperationsRegistrar.GetDeleteSavedSelectionOperationCode(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only attributes and user hierarchies count as dictionary structure objects.
        /// </summary>
        private static bool IsDictionaryStructureObject(MSHGnTypes gnType)
        {
            return gnType == MSHGnTypes.DicAttribute || gnType == MSHGnTypes.UserHierarchy;
        }

        /// <summary>
        /// Only the two delegated create operations and editing values are delegated, and only when
        /// the current object is a structure object.
        /// </summary>
        private static bool IsDelegatedDictionaryOperation(MSHGnTypes currentGnType, string operationCode)
        {
            if (!IsDictionaryStructureObject(currentGnType))
                return false;

            return string.Equals(operationCode, MShGnOperationsRegistrar.GetCreateOperationCode(MSHGnTypes.DicAttribute), StringComparison.OrdinalIgnoreCase)
                || string.Equals(operationCode, MShGnOperationsRegistrar.GetCreateOperationCode(MSHGnTypes.UserHierarchy), StringComparison.OrdinalIgnoreCase)
                || string.Equals(operationCode, MShGnOperationsRegistrar.GetEditValuesOperationCode(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the parent's code only when the current object is a structure object with at
        /// least one hierarchy link, and its parent exists in the model, is not Deleted and is a
        /// user dictionary. Any exception while reading the parent's type counts as a non-match and
        /// yields null.
        /// </summary>
        private string GetRelatedUserDictionaryCode(MSHGnTypes currentGnType)
        {
            if (!IsDictionaryStructureObject(currentGnType) ||
                currentGnOperation == null ||
                currentGnOperation.HierLinks == null ||
                currentGnOperation.HierLinks.Length == 0)
            {
                return null;
            }

            string dictionaryCode = currentGnOperation.GetGnParent();
            if (string.IsNullOrWhiteSpace(dictionaryCode) ||
                Globals.ThisAddIn == null ||
                Globals.ThisAddIn.RepositoryDev == null ||
                Globals.ThisAddIn.RepositoryDev.Model == null)
            {
                return null;
            }

            MShDicValue dictionaryGn = Globals.ThisAddIn.RepositoryDev.Model.GetGnByCode(dictionaryCode);
            if (dictionaryGn == null || dictionaryGn.State == MShDicValue.DicValueState.Deleted)
                return null;

            try
            {
                if (dictionaryGn.GetGnType() != (int)MSHGnTypes.UserDictionary)
                    return null;
            }
            catch
            {
                return null;
            }

            return dictionaryCode;
        }

        /// <summary>
        /// True only when the code names a live user dictionary, the model's Dictionaries holds it
        /// under the same code, and its in-memory value structure is ready. It must also be either
        /// New or have its tables configured. So a New dictionary without tables passes, while a
        /// saved one without configured tables does not.
        /// </summary>
        private static bool CanEditRelatedDictionaryValues(string dictionaryCode)
        {
            if (string.IsNullOrWhiteSpace(dictionaryCode) ||
                Globals.ThisAddIn == null ||
                Globals.ThisAddIn.RepositoryDev == null ||
                Globals.ThisAddIn.RepositoryDev.Model == null ||
                Globals.ThisAddIn.RepositoryDev.Model.Dictionaries == null)
            {
                return false;
            }

            MShDicValue dictionaryGn = Globals.ThisAddIn.RepositoryDev.Model.GetGnByCode(dictionaryCode);
            MShDictionary dictionary;
            if (dictionaryGn == null ||
                dictionaryGn.State == MShDicValue.DicValueState.Deleted ||
                !Globals.ThisAddIn.RepositoryDev.Model.Dictionaries.TryGetValue(dictionaryCode, out dictionary) ||
                dictionary == null ||
                !dictionary.IsInMemoryValueStructureReady())
                return false;

            try
            {
                if (dictionaryGn.GetGnType() != (int)MSHGnTypes.UserDictionary)
                    return false;
            }
            catch
            {
                return false;
            }

            return dictionaryGn.State == MShDicValue.DicValueState.New ||
                dictionaryGn.IsTablesConfigured;
        }

        /// <summary>
        /// True only for DBImport, WebImport and FileImport objects whose first hierarchy link's
        /// second item names a live object of type DicExternalDataTable. Missing links, a missing
        /// model or an exception while reading the type all give false.
        /// </summary>
        private bool IsCurrentTableDataLoadSource()
        {
            if (currentGnOperation == null ||
                currentGnOperation.HierLinks == null ||
                currentGnOperation.HierLinks.Length == 0 ||
                String.IsNullOrWhiteSpace(currentGnOperation.HierLinks[0].Item2) ||
                Globals.ThisAddIn == null ||
                Globals.ThisAddIn.RepositoryDev == null ||
                Globals.ThisAddIn.RepositoryDev.Model == null)
            {
                return false;
            }

            MSHGnTypes? currentGnType = GetCurrentGnType();
            if (!currentGnType.HasValue || (currentGnType.Value != MSHGnTypes.DBImport && currentGnType.Value != MSHGnTypes.WebImport && currentGnType.Value != MSHGnTypes.FileImport))
                return false;

            MShDicValue currentDictionaryGn = Globals.ThisAddIn.RepositoryDev.Model.GetGnByCode(currentGnOperation.HierLinks[0].Item2);

            if (currentDictionaryGn == null || currentDictionaryGn.State == MShDicValue.DicValueState.Deleted)
                return false;

            try
            {
                return currentDictionaryGn.GetGnType() == (int)MSHGnTypes.DicExternalDataTable;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The type is read from AttrVals[2], so the array needs at least three entries. A value
        /// such as "5" converts to 5 and is cast unchecked, so undefined numbers still produce an
        /// enum value. A conversion failure returns null instead of throwing.
        /// </summary>
        private MSHGnTypes? GetCurrentGnType()
        {
            try
            {
                if (currentGnOperation == null ||
                    currentGnOperation.AttrVals == null ||
                    currentGnOperation.AttrVals.Length <= 2 ||
                    currentGnOperation.AttrVals[2] == null)
                {
                    return null;
                }

                return (MSHGnTypes)Convert.ToInt32(currentGnOperation.AttrVals[2]);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Falls back to the raw code when the operation is not registered or has a blank display
        /// name.
        /// </summary>
        private string GetOperationDisplayName(string operationCode)
        {
            MShOperationDefinition operation = Globals.ThisAddIn.RepositoryDev.registryOperations != null
                ? Globals.ThisAddIn.RepositoryDev.registryOperations.GetOperation(operationCode)
                : null;

            return operation != null && !string.IsNullOrWhiteSpace(operation.DisplayName)
                ? operation.DisplayName
                : operationCode;
        }

        /// <summary>
        /// An index outside the array, or a missing value or array, gives null. A null element
        /// becomes an empty string through Convert.ToString.
        /// </summary>
        private static string GetSafeAttrValue(MShDicValue value, int index)
        {
            if (value == null || value.AttrVals == null || index < 0 || index >= value.AttrVals.Length)
                return null;

            return Convert.ToString(value.AttrVals[index]);
        }

        /// <summary>
        /// Maps attribute slots onto an object description: slot 0 is the fallback name, 1 the full
        /// name, 3 the formula identifier and 4 the dictionary code. A user dictionary uses its own
        /// ValCode as dictionary code, as does any object whose slot 4 is blank. An unreadable type
        /// becomes 0.
        /// </summary>
        private MShObject BuildCurrentOperationObject()
        {
            if (currentGnOperation == null)
                return null;

            MSHGnTypes? currentGnType = GetCurrentGnType();
            string dictionaryCode = GetSafeAttrValue(currentGnOperation, 4);
            if (currentGnType.HasValue && currentGnType.Value == MSHGnTypes.UserDictionary)
                dictionaryCode = currentGnOperation.ValCode;

            if (string.IsNullOrWhiteSpace(dictionaryCode))
                dictionaryCode = currentGnOperation.ValCode;

            return new MShObject
            {
                ObjCode = currentGnOperation.ValCode,
                ObjName = !string.IsNullOrWhiteSpace(currentGnOperation.ValName) ? currentGnOperation.ValName : GetSafeAttrValue(currentGnOperation, 0),
                ObjFullName = GetSafeAttrValue(currentGnOperation, 1),
                GnType = currentGnType.HasValue ? Convert.ToInt16(currentGnType.Value) : 0,
                FormulaIdent = GetSafeAttrValue(currentGnOperation, 3),
                DicCode = dictionaryCode
            };
        }

        /// <summary>
        /// Sent as objectDescription for the edit-description operation. Every field is null when
        /// there is no current object.
        /// </summary>
        private JObject BuildCurrentObjectDescriptionJson()
        {
            MShObject currentObject = BuildCurrentOperationObject();
            return new JObject
            {
                ["objCode"] = currentObject != null ? currentObject.ObjCode : null,
                ["objName"] = currentObject != null ? currentObject.ObjName : null,
                ["objFullName"] = currentObject != null ? currentObject.ObjFullName : null,
                ["formulaIdent"] = currentObject != null ? currentObject.FormulaIdent : null,
                ["dicCode"] = currentObject != null ? currentObject.DicCode : null
            };
        }

        /// <summary>
        /// Blank codes count as enabled because they can never be keys in the map.
        /// </summary>
        private bool IsOperationEnabled(string operationCode)
        {
            return string.IsNullOrWhiteSpace(operationCode) ||
                !disabledOperationReasons.ContainsKey(operationCode);
        }

        private string GetDisabledOperationReason(string operationCode)
        {
            if (string.IsNullOrWhiteSpace(operationCode))
                return null;

            string reason;
            return disabledOperationReasons.TryGetValue(operationCode, out reason)
                ? reason
                : null;
        }

        /// <summary>
        /// A null action is treated as enabled with empty text. Disabled labels are grey, show the
        /// default cursor and have Enabled off, so they ignore the mouse. A maximum height of 0
        /// leaves height unconstrained, so an auto-sized label wraps its text at the width limit
        /// and grows downward.
        /// </summary>
        private Label CreateOperationLabel(AvailableOperationAction action)
        {
            Label operationLabel = new Label();
            bool enabled = action == null || action.IsEnabled;
            operationLabel.AutoSize = true;
            operationLabel.Cursor = enabled ? Cursors.Hand : Cursors.Default;
            operationLabel.TextAlign = ContentAlignment.MiddleRight;
            operationLabel.Margin = new Padding(0, 0, 16, 8);
            operationLabel.Font = this.regularLabelFont;
            operationLabel.ForeColor = enabled ? SystemColors.HotTrack : SystemColors.GrayText;
            operationLabel.Text = action != null ? action.DisplayName : string.Empty;
            operationLabel.Tag = action;
            operationLabel.Enabled = enabled;
            operationLabel.MaximumSize = new Size(GetOperationLabelMaxWidth(), 0);
            operationLabel.Click += OperationLabel_Click;
            operationLabel.MouseEnter += OperationLabel_MouseEnter;
            operationLabel.MouseLeave += OperationLabel_MouseLeave;
            return operationLabel;
        }

        private void OperationLabel_Click(object sender, EventArgs e)
        {
            Label operationLabel = sender as Label;
            AvailableOperationAction action = operationLabel != null ? operationLabel.Tag as AvailableOperationAction : null;
            // Rechecked here although disabled labels receive no clicks, since the tag alone
            // decides what runs.
            if (action == null || !action.IsEnabled)
                return;

            // The commit runs code in an ancestor control, so the control and the label are
            // checked for disposal before the operation starts.
            CommitPendingDevelopmentAutoOperationsBeforeOperationAction();
            if (this.IsDisposed || operationLabel == null || operationLabel.IsDisposed)
                return;

            ExecuteOperation(action);
        }

        /// <summary>
        /// The walk starts at Parent, not at this control, and stops at the first ancestor that has
        /// the commit method; with no such ancestor nothing is committed.
        /// </summary>
        private void CommitPendingDevelopmentAutoOperationsBeforeOperationAction()
        {
            Control control = Parent;
            while (control != null)
            {
                if (TryInvokeCommitPendingDevelopmentAutoOperations(control))
                    return;

                control = control.Parent;
            }
        }

        /// <summary>
        /// Matches a parameterless instance method, public or not, by exact name. Finding it is
        /// what counts as success; exceptions thrown by the method propagate out of Invoke.
        /// </summary>
        private static bool TryInvokeCommitPendingDevelopmentAutoOperations(object target)
        {
            if (target == null)
                return false;

            var method = target.GetType().GetMethod(
                "CommitPendingDevelopmentAutoOperationsBeforeToolStripAction",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                null,
                Type.EmptyTypes,
                null);
            if (method == null)
                return false;

            method.Invoke(target, new object[] { });
            return true;
        }

        /// <summary>
        /// Only enabled labels get the underline on hover, while leaving resets every label so a
        /// label disabled during hover cannot stay underlined.
        /// </summary>
        private void OperationLabel_MouseEnter(object sender, EventArgs e)
        {
            Label operationLabel = sender as Label;
            if (operationLabel == null || !operationLabel.Enabled)
                return;

            operationLabel.Font = this.hoverLabelFont;
        }

        private void OperationLabel_MouseLeave(object sender, EventArgs e)
        {
            Label operationLabel = sender as Label;
            if (operationLabel == null)
                return;

            operationLabel.Font = this.regularLabelFont;
        }

        /// <summary>
        /// Usable width is the client width minus padding, the vertical scroll bar width and 24
        /// pixels of slack; a label may take half of it but never less than 160. Example: client
        /// 507, padding 16, a 17-pixel scroll bar gives 450, so 225. Client 300 gives 243, half
        /// 121, raised to 160.
        /// </summary>
        private int GetOperationLabelMaxWidth()
        {
            int clientWidth = OperationsFlowLayoutPanel.ClientSize.Width;
            int padding = OperationsFlowLayoutPanel.Padding.Horizontal;
            int scrollBarWidth = SystemInformation.VerticalScrollBarWidth;
            int availableWidth = clientWidth - padding - scrollBarWidth - 24;
            if (availableWidth < 160)
                return 160;

            int halfWidth = availableWidth / 2;
            return halfWidth < 160 ? 160 : halfWidth;
        }

        private void OperationsFlowLayoutPanel_Resize(object sender, EventArgs e)
        {
            RefreshOperationLabelLayout();
        }

        /// <summary>
        /// Only labels are adjusted; any other control in the panel is skipped.
        /// </summary>
        private void RefreshOperationLabelLayout()
        {
            int maxWidth = GetOperationLabelMaxWidth();
            foreach (Control control in OperationsFlowLayoutPanel.Controls)
            {
                Label operationLabel = control as Label;
                if (operationLabel == null)
                    continue;

                operationLabel.MaximumSize = new Size(maxWidth, 0);
            }
        }

        /// <summary>
        /// Works on a deep copy of the input template. Edit description adds the current object's
        /// description. Delete rereads the Gn code from the current object at click time. Any other
        /// template with parentCode gets it reset to the action's Gn code. An ancestor hook may
        /// then amend the input, and the dialogs for editing values or configuring a report must be
        /// confirmed or nothing starts.
        /// </summary>
        private void ExecuteOperation(AvailableOperationAction action)
        {
            MShOperationManager operationManager = EnsureOperationManager();
            JObject inputData = action.InputData != null
                ? (JObject)action.InputData.DeepClone()
                : new JObject();

            MSHGnTypes? currentGnType = GetCurrentGnType();
            if (currentGnType.HasValue &&
                string.Equals(action.OperationCode, MShGnOperationsRegistrar.GetEditDescriptionOperationCode(currentGnType.Value), StringComparison.OrdinalIgnoreCase))
            {
                inputData["objectDescription"] = BuildCurrentObjectDescriptionJson();
            }
            else if (currentGnType.HasValue &&
                     string.Equals(action.OperationCode, MShGnOperationsRegistrar.GetDeleteOperationCode(currentGnType.Value), StringComparison.OrdinalIgnoreCase))
            {
                inputData["gnCode"] = currentGnOperation != null ? currentGnOperation.GetGnCode() : null;
            }
            else if (inputData["parentCode"] != null)
            {
                inputData["parentCode"] = action.OperationGnCode;
            }

            PrepareDevelopmentOperationInputFromParentControls(action.OperationCode, inputData);
            if (string.Equals(action.OperationCode, MShGnOperationsRegistrar.GetEditValuesOperationCode(), StringComparison.OrdinalIgnoreCase) &&
                !PrepareDictionaryValuesInput(inputData))
            {
                return;
            }

            if (string.Equals(action.OperationCode, MShGnOperationsRegistrar.GetConfigureReportOperationCode(), StringComparison.OrdinalIgnoreCase) &&
                !PrepareReportInput(action.Target != null ? action.Target.ObjectId : null, inputData))
            {
                return;
            }

            // The "UI" string is passed to the manager together with the operation code, target
            // and prepared input.
            MShOperationResult result = operationManager.StartFromUi(action.OperationCode, action.Target, inputData, "UI", null);
            if (result == null)
                return;

            // A cancelled result never shows an error. Failures prefer ErrorText and fall back to
            // Message.
            if (!result.Success && !result.IsCancelled)
            {
                MShError mshError = new MShError();
                mshError.ErrCode = -1;
                mshError.ErrMessage = !string.IsNullOrWhiteSpace(result.ErrorText)
                    ? result.ErrorText
                    : result.Message;
                MShMessage.MShError(mshError, "ERROR");
                return;
            }

            if (result.IsCancelled)
                return;

            // When an ancestor handles the result, that ancestor takes over and none of the
            // refresh steps below run.
            if (NotifyDevelopmentOperationUiResult(action.OperationCode, result))
                return;

            // Clearing, not rebuilding, leaves no operations offered for the object that was just
            // deleted.
            if (action.DisableAfterSuccess)
            {
                OperationsFlowLayoutPanel.Controls.Clear();
                return;
            }

            if (action.RefreshAfterSuccess)
            {
                // The object is reloaded before its tree node is refreshed and the labels are
                // rebuilt, so both use the updated value.
                ReloadCurrentGnOperation();
                RefreshDevelopmentGnTreeNode(currentGnOperation != null ? currentGnOperation.GetGnCode() : null);
            }

            RefreshOperationLabels();
        }

        /// <summary>
        /// The gnCode in the input must name an entry in the model's Dictionaries. Its value
        /// structure is normalised before the editor opens. With ApplyToOriginalOnConfirm off, the
        /// edited values are taken from ResultValues into the input together with replaceAll.
        /// Cancelling or getting no values returns false, and the caller then stops.
        /// </summary>
        private static bool PrepareDictionaryValuesInput(JObject inputData)
        {
            if (inputData == null ||
                Globals.ThisAddIn == null ||
                Globals.ThisAddIn.RepositoryDev == null ||
                Globals.ThisAddIn.RepositoryDev.Model == null ||
                Globals.ThisAddIn.RepositoryDev.Model.Dictionaries == null)
            {
                return false;
            }

            string dictionaryCode = inputData.Value<string>("gnCode");
            MShDictionary dictionary;
            if (string.IsNullOrWhiteSpace(dictionaryCode) ||
                !Globals.ThisAddIn.RepositoryDev.Model.Dictionaries.TryGetValue(dictionaryCode, out dictionary) ||
                dictionary == null)
            {
                return false;
            }

            dictionary.NormalizeValueStructure();
            using (DicDVValuesEditor editor = new DicDVValuesEditor
            {
                ApplyToOriginalOnConfirm = false
            })
            {
                editor.DicDVValuesEditor_Init(Globals.ThisAddIn.RepositoryDev, dictionary);
                if (editor.ShowDialog() != DialogResult.OK ||
                    editor.ResultValues == null)
                {
                    return false;
                }

                inputData["values"] = JToken.FromObject(editor.ResultValues);
                inputData["replaceAll"] = true;
                return true;
            }
        }

        /// <summary>
        /// The report's code comes from the input's gnCode, else from the target. It is looked up
        /// case-insensitively among live values in the model's General collection and must be a
        /// Report. The existing report is given to the constructor only when attribute slot 10 is
        /// set. The dialog must end with IsEnter and a report, which is serialised into the input.
        /// </summary>
        private static bool PrepareReportInput(string targetGnCode, JObject inputData)
        {
            if (inputData == null ||
                Globals.ThisAddIn == null ||
                Globals.ThisAddIn.RepositoryDev == null ||
                Globals.ThisAddIn.RepositoryDev.Model == null ||
                Globals.ThisAddIn.RepositoryDev.Model.General == null)
            {
                return false;
            }

            string gnCode = inputData.Value<string>("gnCode");
            if (string.IsNullOrWhiteSpace(gnCode))
                gnCode = targetGnCode;

            MShDicValue reportGn = Globals.ThisAddIn.RepositoryDev.Model.General.Values.FirstOrDefault(value => value != null &&
                value.State != MShDicValue.DicValueState.Deleted &&
                string.Equals(value.ValCode, gnCode, StringComparison.OrdinalIgnoreCase));
            if (reportGn == null || reportGn.GetGnType() != Convert.ToInt32(MSHGnTypes.Report))
                return false;

            MSHReport existingReport = reportGn.AttrVals != null &&
                                       reportGn.AttrVals.Length > 10 &&
                                       reportGn.AttrVals[10] != null
                ? reportGn.Report
                : null;

            using (MSHRepConstructor constructor = new MSHRepConstructor(false, Globals.ThisAddIn.RepositoryDev, existingReport))
            {
                constructor.ShowDialog();
                if (!constructor.IsEnter || constructor.Report == null)
                    return false;

                inputData["gnCode"] = gnCode;
                inputData["report"] = JObject.FromObject(constructor.Report);
                return true;
            }
        }

        /// <summary>
        /// Walks upward from Parent, giving each ancestor that has the hook a chance to edit the
        /// input. A hook that returns false lets the walk continue to the next ancestor.
        /// </summary>
        private void PrepareDevelopmentOperationInputFromParentControls(string operationCode, JObject inputData)
        {
            Control control = Parent;
            while (control != null)
            {
                if (TryInvokePrepareDevelopmentOperationInput(control, operationCode, inputData))
                    return;

                control = control.Parent;
            }
        }

        /// <summary>
        /// A hook that returns anything other than a bool, including a void method whose Invoke
        /// result is null, counts as handled and stops the walk; only a returned false does not.
        /// </summary>
        private static bool TryInvokePrepareDevelopmentOperationInput(object target, string operationCode, JObject inputData)
        {
            if (target == null || string.IsNullOrWhiteSpace(operationCode) || inputData == null)
                return false;

            var method = target.GetType().GetMethod(
                "PrepareDevelopmentOperationInput",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                null,
                new Type[] { typeof(string), typeof(JObject) },
                null);
            if (method == null)
                return false;

            object result = method.Invoke(target, new object[] { operationCode, inputData });
            return !(result is bool) || (bool)result;
        }

        /// <summary>
        /// Unlike the other walks this one starts at this control itself. The first control with a
        /// matching handler takes the result, and true tells ExecuteOperation to skip its own
        /// follow-up.
        /// </summary>
        private bool NotifyDevelopmentOperationUiResult(string operationCode, MShOperationResult result)
        {
            if (result == null || IsDisposed)
                return false;

            Control control = this;
            while (control != null)
            {
                if (TryInvokeDevelopmentOperationUiResult(control, operationCode, result))
                    return true;

                control = control.Parent;
            }

            return false;
        }

        /// <summary>
        /// The handler must take a string and an MShOperationResult. Its return value is ignored,
        /// so finding and calling it counts as handled.
        /// </summary>
        private static bool TryInvokeDevelopmentOperationUiResult(object target, string operationCode, MShOperationResult result)
        {
            if (target == null || string.IsNullOrWhiteSpace(operationCode) || result == null)
                return false;

            var method = target.GetType().GetMethod(
                "HandleDevelopmentOperationUiResult",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                null,
                new Type[] { typeof(string), typeof(MShOperationResult) },
                null);
            if (method == null)
                return false;

            method.Invoke(target, new object[] { operationCode, result });
            return true;
        }

        /// <summary>
        /// Replaces the current value with the first object in the model's General values whose Gn
        /// code matches, ignoring case. If none matches, or the code is blank, the old value is
        /// kept.
        /// </summary>
        private void ReloadCurrentGnOperation()
        {
            string gnCode = currentGnOperation != null ? currentGnOperation.GetGnCode() : null;
            if (string.IsNullOrWhiteSpace(gnCode))
                return;

            foreach (MShDicValue value in Globals.ThisAddIn.RepositoryDev.Model.General.Values)
            {
                MShDicValue candidate = value;
                if (candidate != null && string.Equals(candidate.GetGnCode(), gnCode, StringComparison.OrdinalIgnoreCase))
                {
                    currentGnOperation = candidate;
                    break;
                }
            }
        }

        /// <summary>
        /// Walks up from this control, reads a member named DevelopmentGnTreeView on each, and
        /// stops at the first one whose value has a GnNodeRefresh method taking a string.
        /// </summary>
        private void RefreshDevelopmentGnTreeNode(string gnCode)
        {
            if (string.IsNullOrWhiteSpace(gnCode) || IsDisposed)
                return;

            Control control = this;
            while (control != null)
            {
                object treeView = TryGetObjectMemberValue(control, "DevelopmentGnTreeView");
                if (TryInvokeGnNodeRefresh(treeView, gnCode))
                    return;

                control = control.Parent;
            }
        }

        /// <summary>
        /// Looks for a readable property first and then a field, public or not, with the name
        /// matched ignoring case. Returns null when neither exists.
        /// </summary>
        private static object TryGetObjectMemberValue(object source, string memberName)
        {
            if (source == null || string.IsNullOrWhiteSpace(memberName))
                return null;

            var property = source.GetType().GetProperty(
                memberName,
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.IgnoreCase);
            if (property != null && property.CanRead)
                return property.GetValue(source, null);

            var field = source.GetType().GetField(
                memberName,
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.IgnoreCase);
            return field != null ? field.GetValue(source) : null;
        }

        /// <summary>
        /// Returns false without calling anything when the target is null, the code is blank or no
        /// GnNodeRefresh(string) method exists.
        /// </summary>
        private static bool TryInvokeGnNodeRefresh(object target, string gnCode)
        {
            if (target == null || string.IsNullOrWhiteSpace(gnCode))
                return false;

            var method = target.GetType().GetMethod(
                "GnNodeRefresh",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                null,
                new Type[] { typeof(string) },
                null);
            if (method == null)
                return false;

            method.Invoke(target, new object[] { gnCode });
            return true;
        }

        /// <summary>
        /// The designer container is disposed only on an explicit dispose. Any exception from the
        /// base disposal is swallowed, so Dispose does not throw from there.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            try
            {
                base.Dispose(disposing);
            }
            catch { }
        }

        /// <summary>
        /// Builds the layout: a group box filling the control and a flow panel filling the group
        /// box. It runs before InitializeAvailableOperationsControl, which relies on the panel
        /// existing.
        /// </summary>
        private void InitializeComponent()
        {
            this.OperationsGroupBox = new System.Windows.Forms.GroupBox();
            this.OperationsFlowLayoutPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.OperationsGroupBox.SuspendLayout();
            this.SuspendLayout();

            this.OperationsGroupBox.Controls.Add(this.OperationsFlowLayoutPanel);
            this.OperationsGroupBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.OperationsGroupBox.Location = new System.Drawing.Point(0, 0);
            this.OperationsGroupBox.Name = "OperationsGroupBox";
            this.OperationsGroupBox.Padding = new System.Windows.Forms.Padding(6);
            this.OperationsGroupBox.Size = new System.Drawing.Size(519, 150);
            this.OperationsGroupBox.TabIndex = 0;
            this.OperationsGroupBox.TabStop = false;
            this.OperationsGroupBox.Text = "Операции";

            this.OperationsFlowLayoutPanel.AutoScroll = true;
            this.OperationsFlowLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.OperationsFlowLayoutPanel.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
            this.OperationsFlowLayoutPanel.Location = new System.Drawing.Point(6, 21);
            this.OperationsFlowLayoutPanel.Name = "OperationsFlowLayoutPanel";
            this.OperationsFlowLayoutPanel.Padding = new System.Windows.Forms.Padding(8);
            this.OperationsFlowLayoutPanel.Size = new System.Drawing.Size(507, 123);
            this.OperationsFlowLayoutPanel.TabIndex = 0;
            this.OperationsFlowLayoutPanel.WrapContents = true;

            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.OperationsGroupBox);
            this.Name = "AvailableOperations";
            this.Size = new System.Drawing.Size(519, 150);
            this.OperationsGroupBox.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
