/*
 * Loads the versions that are neither null nor Deleted into a grid of code, name and date, and
 * tags each row with its version object. Delete only drops the row and remembers the version, so
 * Versions is untouched until OK. OK asks the storage about the saved deletions and checks every
 * row. It then writes names and dates, drops or marks the deleted versions, saves and syncs. Any
 * failed step shows an error and keeps the form open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElveBex.DraroTro;
using ElveBex.MSHData;

namespace ElveBex.ZENVIVONavigator.Versions
{
    /// <summary>
    /// Editor of the list of model versions: name and accounting date of each version, and
    /// deletion. On OK the changes are written at once (VersionsSaveOpn); a deletion is first
    /// checked against the result storage and the storage versions are synchronised afterwards.
    /// SelectedVersionCode is the version selected when the editor closed.
    /// </summary>
    public class VersionsEditor2 : Form
    {
        private readonly ZENVIVOVersions Versions;
        /// <summary>
        /// Versions removed from the grid. On OK, a New one leaves Values and any other is marked
        /// Deleted.
        /// </summary>
        private readonly List<ZenviVoDicValue> DeletedVersions = new List<ZenviVoDicValue>();

        public string SelectedVersionCode { get; private set; } = null;

        private DataGridView VersionsDataGridView;
        private DataGridViewTextBoxColumn CodeColumn;
        private DataGridViewTextBoxColumn NameColumn;
        private DataGridViewTextBoxColumn DateColumn;
        private Panel BottomPanel;
        private Button DeleteButton;
        private Button OkButton;
        private Button CancelButton2;

        public VersionsEditor2(ZENVIVOVersions Versions)
        {
            this.Versions = Versions;
            InitializeComponent();
            foreach (ZenviVoDicValue version in Versions.Values.Where(v => v != null && v.State != ZenviVoDicValue.DicValueState.Deleted))
            {
                // The date comes from AttrVals[1] and is blank when the array is missing or
                // shorter than two.
                int row = VersionsDataGridView.Rows.Add(version.ValCode, version.ValName, FormatDate(version.AttrVals != null && version.AttrVals.Length > 1 ? version.AttrVals[1] : null));
                VersionsDataGridView.Rows[row].Tag = version;
            }
        }

        private static string FormatDate(object value)
        {
            if (value == null) return string.Empty;
            if (value is DateTime date) return date.ToShortDateString();
            // Numeric text is also read as an OLE Automation date, the form ApplyRow stores, so a
            // string of digits shows as a date.
            if (double.TryParse(Convert.ToString(value), out double oa)) return DateTime.FromOADate(oa).ToShortDateString();
            return Convert.ToString(value);
        }

        /// <summary>
        /// Writes a row into its version: a changed name marks the name table (1) and the version
        /// table (0), whose ParametersJson keeps the name too; a changed date the version table (0).
        /// Returns false when the name is empty (as for a new version) or the date cannot be read;
        /// with Apply false the row is only checked.
        /// </summary>
        public static bool ApplyRow(ZenviVoDicValue Version, string Name, string DateText, out string ErrMessage, bool Apply = true)
        {
            ErrMessage = null;
            if (string.IsNullOrWhiteSpace(Name))
            {
                ErrMessage = "Введите наименование версии " + Version.ValCode;
                return false;
            }
            // A missing or short AttrVals grows to 15 entries with its old ones kept, so indexes 0
            // and 1 can be written. This happens even in the check-only call.
            if (Version.AttrVals == null || Version.AttrVals.Length < 2)
            {
                object[] attrs = new object[15];
                if (Version.AttrVals != null) Array.Copy(Version.AttrVals, attrs, Version.AttrVals.Length);
                Version.AttrVals = attrs;
            }
            object date = null;
            if (!string.IsNullOrWhiteSpace(DateText))
            {
                if (!DateTime.TryParse(DateText, out DateTime parsed))
                {
                    ErrMessage = "Неверная дата версии '" + Name + "': " + DateText;
                    return false;
                }
                date = parsed.ToOADate();
            }
            if (!Apply) return true;
            // Ordinal comparison with null read as empty, so a change of case alone counts as a
            // rename.
            if (!string.Equals(Version.ValName ?? string.Empty, Name ?? string.Empty, StringComparison.Ordinal))
            {
                Version.ValName = Name;
                Version.AttrVals[0] = Name;
                Version.SetEditionState(1);
                Version.SetEditionState(0);
            }
            // Dates compare by their short-date text, so an equal DateTime and OLE number, or two
            // times on one day, mark nothing.
            if (!Equals(FormatDate(Version.AttrVals[1]), FormatDate(date)))
            {
                Version.AttrVals[1] = date;
                Version.SetEditionState(0);
            }
            return true;
        }

        private void DeleteButton_Click(object sender, EventArgs e)
        {
            DataGridViewRow row = VersionsDataGridView.CurrentRow;
            if (row == null || !(row.Tag is ZenviVoDicValue version)) return;
            if (!MShMessage.Question("Удалить версию '" + version.ValName + "'?", "Подтверждение")) return;
            DeletedVersions.Add(version);
            VersionsDataGridView.Rows.Remove(row);
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            VersionsDataGridView.EndEdit();
            string err;
            // New versions are left out of the storage check and sync lists.
            List<string> deletedCodes = DeletedVersions.Where(v => v.State != ZenviVoDicValue.DicValueState.New).Select(v => v.ValCode).ToList();
            int rc = MSHStorage.CheckRepositoryAdminVersionDeletionsIfConfigured(deletedCodes, out err);
            if (rc != 0)
            {
                MShMessage.MShError(rc, err, "ERROR");
                return;
            }
            // Pass 0 only checks and pass 1 writes, so a bad row stops OK before any name or date
            // changes. Example: with rows A (valid) and B (empty name), pass 0 stops at B and A
            // stays as it was.
            for (int pass = 0; pass < 2; pass++) // every row checked before any is applied
                foreach (DataGridViewRow row in VersionsDataGridView.Rows)
                    if (row.Tag is ZenviVoDicValue version &&
                        !ApplyRow(version, Convert.ToString(row.Cells[1].Value), Convert.ToString(row.Cells[2].Value), out err, pass == 1))
                    {
                        MShMessage.MShError(7007, err, "ERROR");
                        return;
                    }
            foreach (ZenviVoDicValue version in DeletedVersions)
            {
                // A saved version keeps its place with state Deleted, which the constructor's
                // filter hides next time.
                if (version.State == ZenviVoDicValue.DicValueState.New) Versions.Values.Remove(version);
                else version.State = ZenviVoDicValue.DicValueState.Deleted;
            }

            rc = Versions.VersionsSaveOpn(null, out err);
            if (rc == 0) rc = MSHStorage.SyncRepositoryAdminVersionsIfConfigured(out err, deletedCodes);
            // On a failed save or sync, the names, dates and deletion states set above stay in
            // memory and the form stays open.
            if (rc != 0)
            {
                MShMessage.MShError(rc, err, "ERROR");
                return;
            }
            // Null when no row is current, as after every row was deleted.
            SelectedVersionCode = (VersionsDataGridView.CurrentRow?.Tag as ZenviVoDicValue)?.ValCode;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void InitializeComponent()
        {
            VersionsDataGridView = new DataGridView();
            CodeColumn = new DataGridViewTextBoxColumn();
            NameColumn = new DataGridViewTextBoxColumn();
            DateColumn = new DataGridViewTextBoxColumn();
            BottomPanel = new Panel();
            DeleteButton = new Button();
            OkButton = new Button();
            CancelButton2 = new Button();
            ((System.ComponentModel.ISupportInitialize)VersionsDataGridView).BeginInit();
            BottomPanel.SuspendLayout();
            SuspendLayout();
            CodeColumn.HeaderText = "Код";
            CodeColumn.ReadOnly = true;
            CodeColumn.Width = 80;
            NameColumn.HeaderText = "Наименование версии";
            NameColumn.Width = 300;
            DateColumn.HeaderText = "Дата учета изменений";
            DateColumn.Width = 140;
            VersionsDataGridView.AllowUserToAddRows = false;
            VersionsDataGridView.AllowUserToDeleteRows = false;
            VersionsDataGridView.RowHeadersVisible = false;
            VersionsDataGridView.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            VersionsDataGridView.MultiSelect = false;
            VersionsDataGridView.Columns.AddRange(new DataGridViewColumn[] { CodeColumn, NameColumn, DateColumn });
            VersionsDataGridView.Dock = DockStyle.Fill;
            VersionsDataGridView.Name = "VersionsDataGridView";
            DeleteButton.Text = "Удалить";
            DeleteButton.Location = new Point(8, 8);
            DeleteButton.Size = new Size(90, 26);
            DeleteButton.Name = "DeleteButton";
            DeleteButton.Click += DeleteButton_Click;
            OkButton.Text = "OK";
            OkButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            OkButton.Location = new Point(344, 8);
            OkButton.Size = new Size(90, 26);
            OkButton.Name = "OkButton";
            OkButton.Click += OkButton_Click;
            CancelButton2.Text = "Отмена";
            CancelButton2.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            CancelButton2.Location = new Point(440, 8);
            CancelButton2.Size = new Size(90, 26);
            CancelButton2.Name = "CancelButton2";
            CancelButton2.DialogResult = DialogResult.Cancel;
            BottomPanel.Dock = DockStyle.Bottom;
            BottomPanel.Size = new Size(540, 42); // the form's width before the right-anchored buttons are added
            BottomPanel.Name = "BottomPanel";
            BottomPanel.Controls.Add(DeleteButton);
            BottomPanel.Controls.Add(OkButton);
            BottomPanel.Controls.Add(CancelButton2);
            AcceptButton = OkButton;
            CancelButton = CancelButton2;
            ClientSize = new Size(540, 380);
            Controls.Add(VersionsDataGridView);
            Controls.Add(BottomPanel);
            Text = "Список версий";
            Name = "VersionsEditor2";
            ((System.ComponentModel.ISupportInitialize)VersionsDataGridView).EndInit();
            BottomPanel.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
