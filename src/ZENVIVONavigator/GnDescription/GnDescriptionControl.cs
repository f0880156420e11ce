/*
 * A user control shows an object's code, name, full name and formula identifier and saves edits
 * through an operation manager. InitializeFromObject loads the text boxes with isLoading set, so
 * the text-changed handlers ignore the load. Later edits set hasPendingChanges, and a name change
 * may also fill the identifier from GenerateShortIdentifier, avoiding those from
 * GetReservedIdentifiers. SavePendingChanges runs on OnLeave or
 * CommitPendingChangesBeforeDevelopmentToolStripAction. It sends the texts as a payload, and only
 * on success writes them back to the object and passes the result to a parent found by reflection.
 * Editing and saving both require edit mode and an object with a non-blank code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ElveBex.DraroTro;
using ElveBex.GeneralObjects;
using Newtonsoft.Json.Linq;

namespace ElveBex.ZENVIVONavigator.GnDescription
{
    /// <summary>
    /// Common description of a navigator object: code, name, full name and formula identifier.
    /// Edits are kept pending and sent as one GnEditDescription_&lt;GnType&gt; operation when the
    /// control loses focus or the development toolbar asks for pending changes. While the
    /// identifier is empty or the placeholder Idnt_N given to new objects, typing a name fills it
    /// through GenerateShortIdentifier.
    /// </summary>
    public class GnDescriptionControl : UserControl
    {
        /// <summary>
        /// Matches the whole identifier, ignoring case: "Idnt_7" and "idnt_123" match, while
        /// "Idnt_" and "Idnt_7a" do not.
        /// </summary>
        private static readonly Regex PlaceholderIdentRegex = new Regex(@"^Idnt_\d+$", RegexOptions.IgnoreCase);

        private ZenviVoFullModel FModel;
        private ZenviVoObject SourceObject;
        /// <summary>
        /// Mode as requested; the boxes can still be read-only when the object has no code, as
        /// SetEditableMode decides.
        /// </summary>
        private bool editMode;
        /// <summary>
        /// True while text is set by code; the name handler returns early and the other handler
        /// sets no pending flag, so loading or generating is not taken as a user edit.
        /// </summary>
        private bool isLoading;
        /// <summary>
        /// Set for the duration of a save; a second SavePendingChanges call during it returns at
        /// once.
        /// </summary>
        private bool isSaving;
        /// <summary>
        /// Cleared on load and after a successful save only; a failed or cancelled save keeps it,
        /// so the next leave tries again.
        /// </summary>
        private bool hasPendingChanges;
        /// <summary>
        /// Passed to GenerateShortIdentifier, which uses 20 in place of a value of zero or less.
        /// </summary>
        private int formulaIdentMaxLength = 20;

        private TableLayoutPanel DescTableLayoutPanel;
        private Label CodeLabel;
        private Label NameLabel;
        private Label FullNameLabel;
        private Label FormulaIdentLabel;
        private TextBox CodeTextBox;
        private TextBox NameTextBox;
        private TextBox FullNameTextBox;
        private TextBox FormulaIdentTextBox;

        /// <summary>
        /// Identifiers taken besides those of the model's objects; a generated identifier avoids them.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public List<string> ExistingFormulaIdentifiers { get; set; }

        [DefaultValue(20)]
        public int FormulaIdentMaxLength
        {
            get { return formulaIdentMaxLength; }
            set
            {
                formulaIdentMaxLength = value;
                // Zero or less lifts the box's limit to 32767, the TextBox default, while
                // generated identifiers are still cut to 20.
                FormulaIdentTextBox.MaxLength = value > 0 ? value : 32767;
            }
        }

        public GnDescriptionControl()
        {
            InitializeComponent();
            // All boxes stay read-only until an object is given.
            SetEditableMode(false);
        }

        public void InitializeFromObject(ZenviVoFullModel FModel, ZenviVoObject SourceObject, bool EditMode)
        {
            this.FModel = FModel;
            this.SourceObject = SourceObject;
            // The load is wrapped in isLoading, and hasPendingChanges is reset after it, so the
            // loaded texts never count as edits.
            isLoading = true;
            try
            {
                CodeTextBox.Text = SourceObject?.ObjCode ?? string.Empty;
                NameTextBox.Text = SourceObject?.ObjName ?? string.Empty;
                FullNameTextBox.Text = SourceObject?.ObjFullName ?? string.Empty;
                FormulaIdentTextBox.Text = SourceObject?.FormulaIdent ?? string.Empty;
            }
            finally
            {
                isLoading = false;
            }
            hasPendingChanges = false;
            SetEditableMode(EditMode);
        }

        public void SetEditableMode(bool EditMode)
        {
            editMode = EditMode;
            // Editing needs the same object and non-blank code that SavePendingChanges requires,
            // so a box is editable only when its changes can be sent; the code box stays read-only
            // in every mode.
            bool canEdit = EditMode && SourceObject != null && !string.IsNullOrWhiteSpace(SourceObject.ObjCode);
            NameTextBox.ReadOnly = !canEdit;
            FullNameTextBox.ReadOnly = !canEdit;
            FormulaIdentTextBox.ReadOnly = !canEdit;
        }

        /// <summary>
        /// Takes the mode from the nearest parent that has a readable bool EditMode property.
        /// </summary>
        public void TrySyncEditableModeFromParent()
        {
            // A property of another type or without a getter is passed over; with no match up to
            // the top, the mode is left unchanged.
            for (Control current = Parent; current != null; current = current.Parent)
            {
                PropertyInfo property = current.GetType().GetProperty("EditMode", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property != null && property.PropertyType == typeof(bool) && property.CanRead)
                {
                    SetEditableMode((bool)property.GetValue(current, null));
                    return;
                }
            }
        }

        public void CommitPendingChangesBeforeDevelopmentToolStripAction()
        {
            // Runs the same save as leaving the control, with the same guards.
            SavePendingChanges();
        }

        /// <summary>
        /// Builds an identifier from the words of a name, keeping its alphabet: each word starts
        /// with a capital and the words are joined ("объем продаж" gives "ОбъемПродаж"). A leading
        /// digit gets "_" in front, the result is cut to maxLength, and a taken identifier
        /// (compared ignoring case) gets the suffix _2, _3 ... within maxLength.
        /// </summary>
        public static string GenerateShortIdentifier(string objectName, int maxLength, IEnumerable<string> reservedIdentifiers)
        {
            // Null, empty or blank names give an empty identifier.
            if (string.IsNullOrWhiteSpace(objectName)) return string.Empty;
            if (maxLength <= 0) maxLength = 20;

            StringBuilder builder = new StringBuilder();
            // Any run of characters other than letters and decimal digits separates words,
            // underscores included; empty pieces from leading or trailing separators are skipped,
            // and only each word's first letter changes: "net-sales_q1" gives "NetSalesQ1".
            foreach (string word in Regex.Split(objectName, @"[^\p{L}\p{Nd}]+"))
                if (word.Length > 0)
                    builder.Append(char.ToUpper(word[0])).Append(word.Substring(1));

            string baseIdent = builder.ToString();
            // A name with no letters or digits gives an empty identifier.
            if (baseIdent.Length == 0) return string.Empty;
            // Example with maxLength 6: "2 big plan" gives "2BigPlan", then "_2BigPlan", then
            // "_2BigP".
            if (char.IsDigit(baseIdent[0])) baseIdent = "_" + baseIdent;
            if (baseIdent.Length > maxLength) baseIdent = baseIdent.Substring(0, maxLength);

            // Blank entries are dropped, the rest are trimmed and lookups ignore case, so "sales "
            // in the list blocks "Sales".
            HashSet<string> reserved = new HashSet<string>(
                (reservedIdentifiers ?? Enumerable.Empty<string>()).Where(r => !string.IsNullOrWhiteSpace(r)).Select(r => r.Trim()),
                StringComparer.OrdinalIgnoreCase);

            string result = baseIdent;
            // Each try cuts the base, not the previous try, to leave room for the suffix: base
            // "Sales" with maxLength 6 and "Sales" taken gives "Sale_2", and if that is taken too,
            // "Sale_3".
            for (int n = 2; reserved.Contains(result); n++)
            {
                string suffix = "_" + n;
                result = baseIdent.Substring(0, Math.Max(0, Math.Min(baseIdent.Length, maxLength - suffix.Length))) + suffix;
            }
            return result;
        }

        private List<string> GetReservedIdentifiers()
        {
            // A new list is built, so adding the model's identifiers leaves
            // ExistingFormulaIdentifiers as it was.
            List<string> reserved = ExistingFormulaIdentifiers != null ? new List<string>(ExistingFormulaIdentifiers) : new List<string>();
            // The edited object's own value, matched by code ignoring case, is left out, so
            // keeping its current identifier is not seen as a clash.
            if (FModel != null && FModel.Model != null && FModel.Model.General != null && FModel.Model.General.Values != null)
                reserved.AddRange(FModel.Model.General.Values
                    .Where(v => v != null && v.AttrVals != null && v.AttrVals.Length > 3 && (SourceObject == null || !string.Equals(v.ValCode, SourceObject.ObjCode, StringComparison.OrdinalIgnoreCase)))
                    .Select(v => v.GetGnIdnt()));
            return reserved;
        }

        private void NameTextBox_TextChanged(object sender, EventArgs e)
        {
            if (isLoading) return;
            hasPendingChanges = true;
            string ident = FormulaIdentTextBox.Text.Trim();
            // The identifier is generated only while it is empty or the placeholder; an identifier
            // of any other form is not overwritten here.
            if (ident.Length == 0 || PlaceholderIdentRegex.IsMatch(ident))
            {
                // isLoading keeps this assignment from being taken as a user edit of the
                // identifier; hasPendingChanges is already set above.
                isLoading = true;
                try
                {
                    FormulaIdentTextBox.Text = GenerateShortIdentifier(NameTextBox.Text, FormulaIdentMaxLength, GetReservedIdentifiers());
                }
                finally
                {
                    isLoading = false;
                }
            }
        }

        private void DescriptionTextBox_TextChanged(object sender, EventArgs e)
        {
            if (!isLoading) hasPendingChanges = true;
        }

        protected override void OnLeave(EventArgs e)
        {
            // The base call comes first, so Leave handlers run before the save.
            base.OnLeave(e);
            SavePendingChanges();
        }

        private void SavePendingChanges()
        {
            // Any failed guard returns quietly and leaves the pending flag as it is.
            if (!editMode || isSaving || !hasPendingChanges || SourceObject == null || string.IsNullOrWhiteSpace(SourceObject.ObjCode))
                return;

            // GnType selects both the operation code and the object type key of the target.
            ZENVIVOGnTypes gnType = (ZENVIVOGnTypes)SourceObject.GnType;
            string operationCode = ZenviVoGnOperationsRegistrar.GetEditDescriptionOperationCode(gnType);
            isSaving = true;
            try
            {
                // A new manager is built for each save on the development repository's operation
                // registry, with no UI service passed.
                ZenviVoOperationManager manager = new ZenviVoOperationManager(
                    Globals.ThisAddIn.RepositoryDev.registryOperations,
                    (IMShOperationUiService)null,
                    Globals.ThisAddIn.RepositoryDev);

                ZenviVoOperationTarget target = new ZenviVoOperationTarget
                {
                    ObjectType = ZenviVoGnOperationsRegistrar.GetObjectTypeKey(gnType),
                    ObjectId = SourceObject.ObjCode,
                    Scope = ZenviVoOperationTargetScope.WholeObject
                };

                // The identifier is trimmed here and below, so the payload and the object get the
                // same value; the name and full name go as typed.
                JObject payload = new JObject
                {
                    ["objectDescription"] = new JObject
                    {
                        ["objCode"] = SourceObject.ObjCode,
                        ["objName"] = NameTextBox.Text,
                        ["objFullName"] = FullNameTextBox.Text,
                        ["formulaIdent"] = FormulaIdentTextBox.Text.Trim()
                    }
                };

                ZenviVoOperationResult result = manager.StartFromUi(operationCode, target, payload, "UI", (string)null);
                // The object's fields change only after the operation succeeds and is not
                // cancelled, so a failure leaves the object as it was.
                if (result != null && result.Success && !result.IsCancelled)
                {
                    hasPendingChanges = false;
                    SourceObject.ObjName = NameTextBox.Text;
                    SourceObject.ObjFullName = FullNameTextBox.Text;
                    SourceObject.FormulaIdent = FormulaIdentTextBox.Text.Trim();
                    NotifyDevelopmentOperationUiResult(operationCode, result);
                }
                else if (result != null && !result.IsCancelled)
                {
                    // A failure shows ErrorText, or Message when ErrorText is blank; a cancelled
                    // run or a null result shows nothing.
                    ZenviVoError error = new ZenviVoError();
                    error.ErrCode = -1;
                    error.ErrMessage = !string.IsNullOrWhiteSpace(result.ErrorText) ? result.ErrorText : result.Message;
                    ZenviVoMessage.ZenviVoError(error, "ERROR");
                }
            }
            finally
            {
                // Reset in finally, so an exception during the operation does not block later
                // saves.
                isSaving = false;
            }
        }

        /// <summary>
        /// Hands the result to the nearest parent declaring
        /// HandleDevelopmentOperationUiResult(string, ZenviVoOperationResult).
        /// </summary>
        private void NotifyDevelopmentOperationUiResult(string operationCode, ZenviVoOperationResult result)
        {
            // Only a method with exactly these parameter types, public or not, matches; the first
            // such ancestor is called and the walk stops. An exception it throws comes back from
            // Invoke wrapped in a TargetInvocationException.
            for (Control current = Parent; current != null; current = current.Parent)
            {
                MethodInfo method = current.GetType().GetMethod(
                    "HandleDevelopmentOperationUiResult",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null,
                    new Type[] { typeof(string), typeof(ZenviVoOperationResult) },
                    null);
                if (method != null)
                {
                    method.Invoke(current, new object[] { operationCode, result });
                    return;
                }
            }
        }

        /// <summary>
        /// Five rows: four sized to their content and a last one taking the remaining height; the
        /// label column fits its widest label and the box column takes the rest. The name box has
        /// its own handler for identifier generation, while full name and identifier share the
        /// plain pending-change handler.
        /// </summary>
        private void InitializeComponent()
        {
            DescTableLayoutPanel = new TableLayoutPanel();
            CodeLabel = new Label();
            NameLabel = new Label();
            FullNameLabel = new Label();
            FormulaIdentLabel = new Label();
            CodeTextBox = new TextBox();
            NameTextBox = new TextBox();
            FullNameTextBox = new TextBox();
            FormulaIdentTextBox = new TextBox();
            DescTableLayoutPanel.SuspendLayout();
            SuspendLayout();

            DescTableLayoutPanel.ColumnCount = 2;
            DescTableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            DescTableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            DescTableLayoutPanel.Dock = DockStyle.Fill;
            DescTableLayoutPanel.Name = "DescTableLayoutPanel";
            DescTableLayoutPanel.RowCount = 5;
            for (int i = 0; i < 4; i++) DescTableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            DescTableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            SetupLabel(CodeLabel, "CodeLabel", "Код");
            SetupLabel(NameLabel, "NameLabel", "Наименование");
            SetupLabel(FullNameLabel, "FullNameLabel", "Полное наименование");
            SetupLabel(FormulaIdentLabel, "FormulaIdentLabel", "Идентификатор");

            CodeTextBox.Name = "CodeTextBox";
            CodeTextBox.ReadOnly = true;
            CodeTextBox.Dock = DockStyle.Fill;
            NameTextBox.Name = "NameTextBox";
            NameTextBox.Dock = DockStyle.Fill;
            NameTextBox.TextChanged += NameTextBox_TextChanged;
            FullNameTextBox.Name = "FullNameTextBox";
            FullNameTextBox.Dock = DockStyle.Fill;
            FullNameTextBox.Multiline = true;
            FullNameTextBox.Height = 44;
            FullNameTextBox.TextChanged += DescriptionTextBox_TextChanged;
            FormulaIdentTextBox.Name = "FormulaIdentTextBox";
            FormulaIdentTextBox.Dock = DockStyle.Fill;
            FormulaIdentTextBox.MaxLength = formulaIdentMaxLength;
            FormulaIdentTextBox.TextChanged += DescriptionTextBox_TextChanged;

            DescTableLayoutPanel.Controls.Add(CodeLabel, 0, 0);
            DescTableLayoutPanel.Controls.Add(CodeTextBox, 1, 0);
            DescTableLayoutPanel.Controls.Add(NameLabel, 0, 1);
            DescTableLayoutPanel.Controls.Add(NameTextBox, 1, 1);
            DescTableLayoutPanel.Controls.Add(FullNameLabel, 0, 2);
            DescTableLayoutPanel.Controls.Add(FullNameTextBox, 1, 2);
            DescTableLayoutPanel.Controls.Add(FormulaIdentLabel, 0, 3);
            DescTableLayoutPanel.Controls.Add(FormulaIdentTextBox, 1, 3);

            Controls.Add(DescTableLayoutPanel);
            Name = "GnDescriptionControl";
            Size = new Size(400, 184);
            DescTableLayoutPanel.ResumeLayout(false);
            DescTableLayoutPanel.PerformLayout();
            ResumeLayout(false);
        }

        /// <summary>
        /// An auto-sized label anchored only to the left sits vertically centered at the left edge
        /// of its cell.
        /// </summary>
        private static void SetupLabel(Label label, string name, string text)
        {
            label.AutoSize = true;
            label.Anchor = AnchorStyles.Left;
            label.Name = name;
            label.Text = text;
        }
    }
}
