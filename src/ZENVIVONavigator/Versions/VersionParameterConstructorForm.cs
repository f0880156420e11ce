/*
 * A dialog edits the common version parameters on a cloned ZENVIVOVersions. The constructor adds
 * one grid row per editable parameter, and OK reads the rows back as tuples. ApplyParameters first
 * checks every row with rights above zero and only then writes all rows. A failed check leaves the
 * clone unchanged and keeps the dialog open with the message; after success the clone becomes
 * ResultVersions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElveBex.DraroTro;

namespace ElveBex.ZENVIVONavigator.Versions
{
    /// <summary>
    /// Editor of the set of common version parameters Par1–Par12: identifier, name, data type
    /// and rights (0 – not used, 1 or 2 – used). It works on a copy of the versions; ResultVersions
    /// is the edited copy after OK and null after Cancel.
    /// </summary>
    public class VersionParameterConstructorForm : Form
    {
        /// <summary>
        /// Offered in the type column; on load, a type outside this list is shown as TEXT, while
        /// ApplyParameters checks types through IsAllowedVersionParameterType instead.
        /// </summary>
        private static readonly string[] ParameterTypes = { "TEXT", "INTEGER", "LONG", "DOUBLE", "DATE", "BOOLEAN" };

        private readonly ZENVIVOVersions WorkingVersions;

        public ZENVIVOVersions ResultVersions { get; private set; } = null;

        private DataGridView ParametersDataGridView;
        private DataGridViewTextBoxColumn CodeColumn;
        private DataGridViewTextBoxColumn FormulaIdentColumn;
        private DataGridViewTextBoxColumn NameColumn;
        private DataGridViewComboBoxColumn TypeColumn;
        private DataGridViewComboBoxColumn RightsColumn;
        private Panel BottomPanel;
        private Button OkButton;
        private Button CancelButton2;

        public VersionParameterConstructorForm(ZENVIVOVersions Versions)
        {
            // Edits go to the object Clone returns, which is handed out only after OK.
            WorkingVersions = Versions.Clone();
            InitializeComponent();
            foreach (ZenviVoObjectAttributeHierarchy attr in WorkingVersions.AttrList.Where(VersionParametersUserControl.IsEditableVersionParameter))
            {
                // Null becomes TEXT and the type is upper-cased to match the combo items. Rights
                // are clamped to 0..2 and passed as a string because the rights items are the
                // strings "0", "1" and "2": ObjType 5 shows as "2" and -1 as "0".
                string type = (attr.ObjectValType ?? "TEXT").ToUpperInvariant();
                int row = ParametersDataGridView.Rows.Add(attr.ObjCode, attr.FormulaIdent, attr.ObjName,
                    ParameterTypes.Contains(type) ? type : "TEXT", Math.Max(0, Math.Min(2, attr.ObjType)).ToString());
                ParametersDataGridView.Rows[row].Tag = attr;
            }
        }

        /// <summary>
        /// Applies one row per parameter (code, identifier, name, type, rights) to the versions.
        /// A parameter with rights 0 is switched off and keeps its other fields. A used parameter
        /// needs an identifier, a name and an allowed type, and its identifier may not repeat
        /// another used parameter's (ignoring case). Returns the error, or null when all rows are
        /// applied; on an error nothing is changed.
        /// </summary>
        public static string ApplyParameters(ZENVIVOVersions Versions, IList<(string Code, string FormulaIdent, string Name, string ValType, int Rights)> Rows)
        {
            // Rows with rights 0 or less skip every check, so a switched-off parameter may keep a
            // blank identifier or name.
            var active = Rows.Where(r => r.Rights > 0).ToList();
            foreach (var r in active)
            {
                if (string.IsNullOrWhiteSpace(r.FormulaIdent))
                    return "Для параметра " + r.Code + " не задан идентификатор.";
                if (string.IsNullOrWhiteSpace(r.Name))
                    return "Для параметра " + r.Code + " не задано наименование.";
                if (!VersionParametersUserControl.IsAllowedVersionParameterType(r.ValType))
                    return "Недопустимый тип общего параметра: " + r.ValType;
                // Catches rights above 2, such as 3, which a caller can pass though the grid
                // offers only 0 to 2.
                if (r.Rights != 1 && r.Rights != 2)
                    return "Для активного параметра права должны быть равны 1 или 2.";
            }
            // Identifiers are compared trimmed and ignoring case: "Cost" and " cost" collide and
            // "Cost" is reported.
            string duplicate = active.GroupBy(r => r.FormulaIdent.Trim(), StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).Select(g => g.Key).FirstOrDefault();
            if (duplicate != null)
                return "Идентификатор общего параметра уже используется: " + duplicate;

            foreach (var r in Rows)
            {
                // Rows are matched by code, ignoring case; a row with no matching editable
                // parameter is skipped without an error.
                ZenviVoObjectAttributeHierarchy attr = Versions.AttrList.FirstOrDefault(a => a != null && string.Equals(a.ObjCode, r.Code, StringComparison.OrdinalIgnoreCase));
                if (attr == null || !VersionParametersUserControl.IsEditableVersionParameter(attr)) continue;
                // Rights are written for every matched row. The other fields are written only for
                // used parameters, trimmed and with the type upper-cased, and then the table field
                // type is brought in line.
                attr.ObjType = r.Rights;
                if (r.Rights <= 0) continue;
                attr.FormulaIdent = r.FormulaIdent.Trim();
                attr.ObjName = r.Name.Trim();
                attr.ObjectValType = r.ValType.ToUpperInvariant();
                VersionParametersUserControl.SynchronizeVersionParameterTableFieldType(Versions, attr);
            }
            return null;
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            ParametersDataGridView.EndEdit();
            // Convert.ToString gives an empty string for an empty cell, and rights that do not
            // parse become 0, which switches the parameter off.
            var rows = ParametersDataGridView.Rows.Cast<DataGridViewRow>()
                .Select(r => (Convert.ToString(r.Cells[0].Value), Convert.ToString(r.Cells[1].Value), Convert.ToString(r.Cells[2].Value),
                              Convert.ToString(r.Cells[3].Value), int.TryParse(Convert.ToString(r.Cells[4].Value), out int rights) ? rights : 0))
                .ToList();
            string error = ApplyParameters(WorkingVersions, rows);
            if (error != null)
            {
                // The dialog stays open with the rows as entered.
                MShMessage.MShError(7007, error, "ERROR");
                return;
            }
            ResultVersions = WorkingVersions;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// The bottom panel, added last, docks first, so the grid fills the space above it; the
        /// identifier column accepts at most 20 characters.
        /// </summary>
        private void InitializeComponent()
        {
            ParametersDataGridView = new DataGridView();
            CodeColumn = new DataGridViewTextBoxColumn();
            FormulaIdentColumn = new DataGridViewTextBoxColumn();
            NameColumn = new DataGridViewTextBoxColumn();
            TypeColumn = new DataGridViewComboBoxColumn();
            RightsColumn = new DataGridViewComboBoxColumn();
            BottomPanel = new Panel();
            OkButton = new Button();
            CancelButton2 = new Button();
            ((System.ComponentModel.ISupportInitialize)ParametersDataGridView).BeginInit();
            BottomPanel.SuspendLayout();
            SuspendLayout();

            CodeColumn.HeaderText = "Код";
            CodeColumn.ReadOnly = true;
            CodeColumn.Width = 70;
            FormulaIdentColumn.HeaderText = "Идентификатор";
            FormulaIdentColumn.MaxInputLength = 20;
            FormulaIdentColumn.Width = 140;
            NameColumn.HeaderText = "Наименование";
            NameColumn.Width = 240;
            TypeColumn.HeaderText = "Тип";
            TypeColumn.Items.AddRange(ParameterTypes);
            TypeColumn.Width = 100;
            RightsColumn.HeaderText = "Права";
            RightsColumn.Items.AddRange("0", "1", "2");
            RightsColumn.Width = 70;
            ParametersDataGridView.AllowUserToAddRows = false;
            ParametersDataGridView.AllowUserToDeleteRows = false;
            ParametersDataGridView.RowHeadersVisible = false;
            ParametersDataGridView.Columns.AddRange(new DataGridViewColumn[] { CodeColumn, FormulaIdentColumn, NameColumn, TypeColumn, RightsColumn });
            ParametersDataGridView.Dock = DockStyle.Fill;
            ParametersDataGridView.Name = "ParametersDataGridView";

            OkButton.Text = "OK";
            OkButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            OkButton.Location = new Point(444, 8);
            OkButton.Size = new Size(90, 26);
            OkButton.Name = "OkButton";
            OkButton.Click += OkButton_Click;
            CancelButton2.Text = "Отмена";
            CancelButton2.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            CancelButton2.Location = new Point(540, 8);
            CancelButton2.Size = new Size(90, 26);
            CancelButton2.Name = "CancelButton2";
            CancelButton2.DialogResult = DialogResult.Cancel;
            BottomPanel.Dock = DockStyle.Bottom;
            BottomPanel.Size = new Size(640, 42); // the form's width before the right-anchored buttons are added
            BottomPanel.Name = "BottomPanel";
            BottomPanel.Controls.Add(OkButton);
            BottomPanel.Controls.Add(CancelButton2);

            CancelButton = CancelButton2;
            ClientSize = new Size(640, 420);
            Controls.Add(ParametersDataGridView);
            Controls.Add(BottomPanel);
            Text = "Состав параметров версий";
            Name = "VersionParameterConstructorForm";
            ((System.ComponentModel.ISupportInitialize)ParametersDataGridView).EndInit();
            BottomPanel.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
