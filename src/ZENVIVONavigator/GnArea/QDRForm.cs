/*
 * A modal dialog picks a measure and, for each dictionary the model lists for that measure, either
 * a fixed value or a saved selection. The constructor loads the non-deleted measures once and
 * fills the search box from the part of the query text before its first brace. It then preselects
 * the initial measure. Every change of the search text rebuilds the list through
 * RefreshMeasuresList, and every change of selection rebuilds the grid through RefreshDims.
 * RowDicCodes holds each grid row's dictionary code in row order, and BuildQDR reads the grid back
 * through it when OK is pressed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElveBex.DraroTro;
using ElveBex.MSHData;

namespace ElveBex.ZENVIVONavigator.GnArea
{
    /// <summary>
    /// Choice of a data reference (QDR) for formulas and filter expressions: a measure, and for
    /// each dictionary of the measure's area either a fixed value (DicDV) or a saved selection
    /// (DicSels). The measure list is filtered by the text in the search box; a query text of the
    /// form "Ident{Dic 'value', ...}" selects the measure with that identifier. QDRResult is the
    /// chosen reference after OK and null after Cancel.
    /// </summary>
    public class QDRForm : Form
    {
        /// <summary>
        /// RefreshDims reads Model without null checks once a measure is selected, while the
        /// constructor tolerates a null chain and then shows an empty list.
        /// </summary>
        private readonly MShFullModel FModel;
        /// <summary>
        /// Source of the starting values: RefreshDims preselects its DicDV and DicSels entries only
        /// while the selected measure has this MeasCode.
        /// </summary>
        private readonly MShMeasureQDR InitialQDR;
        /// <summary>
        /// Non-deleted measures, taken once in the constructor; the search only filters this list
        /// and never reloads it from the model.
        /// </summary>
        private List<MShDicValue> Measures;
        /// <summary>
        /// Dictionary code of each grid row, index for index; a dictionary missing from the model
        /// gets neither a row nor an entry, so BuildQDR can pair row i with RowDicCodes[i].
        /// </summary>
        private List<string> RowDicCodes = new List<string>();

        /// <summary>
        /// Set only in OkButton_Click; stays null when the dialog is cancelled or closed without
        /// OK.
        /// </summary>
        public MShMeasureQDR QDRResult { get; private set; } = null;

        private TextBox SearchTextBox;
        private ListBox MeasuresListBox;
        private DataGridView DimsDataGridView;
        private DataGridViewTextBoxColumn DicColumn;
        private DataGridViewComboBoxColumn ValueColumn;
        private DataGridViewComboBoxColumn SelColumn;
        private SplitContainer MainSplitContainer;
        private Panel BottomPanel;
        private Button OkButton;
        private Button CancelButton2;

        public QDRForm(MShFullModel fModel, string idnt = null, MShMeasureQDR measIdnt = null, bool registerOnHierLinks = false, bool forMeasure = false, string mdxQueryText = null)
        {
            FModel = fModel;
            InitialQDR = measIdnt;
            InitializeComponent();

            // Measures must be filled before the search text is set below, because setting it
            // fires TextChanged, which filters this list.
            Measures = FModel?.Model?.Measures?.Values?.Where(m => m != null && m.State != MShDicValue.DicValueState.Deleted).ToList() ?? new List<MShDicValue>();

            string search = null;
            if (!string.IsNullOrWhiteSpace(mdxQueryText))
            {
                int brace = mdxQueryText.IndexOf('{');
                // Only the identifier before the first brace is kept: "Sales{Region 'North'}"
                // gives "Sales", and a text without a brace is taken whole after trimming.
                search = (brace >= 0 ? mdxQueryText.Substring(0, brace) : mdxQueryText).Trim();
            }
            SearchTextBox.Text = search ?? string.Empty;
            // Called explicitly because an empty search text leaves the box unchanged and so
            // raises no TextChanged.
            RefreshMeasuresList();

            // An initial reference wins; otherwise the measure whose identifier equals the search
            // text, ignoring case, is chosen.
            string initialCode = measIdnt?.MeasCode;
            if (initialCode == null && !string.IsNullOrEmpty(search))
                initialCode = Measures.FirstOrDefault(m => string.Equals(m.GetMeasIdnt(), search, StringComparison.OrdinalIgnoreCase))?.ValCode;
            if (initialCode != null)
                MeasuresListBox.SelectedIndex = FilteredMeasures().FindIndex(m => m.ValCode.Equals(initialCode));
        }

        /// <summary>
        /// A measure stays when the trimmed search text occurs, ignoring case, in its identifier or
        /// its name; an empty text keeps all measures.
        /// </summary>
        private List<MShDicValue> FilteredMeasures()
        {
            string text = SearchTextBox.Text.Trim();
            return Measures.Where(m => text.Length == 0
                    || (m.GetMeasIdnt() ?? string.Empty).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0
                    || (m.ValName ?? string.Empty).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();
        }

        private void RefreshMeasuresList()
        {
            // Rebuilding the items drops the selection, so the grid rebuilt at the end comes out
            // empty until a measure is chosen again.
            MeasuresListBox.BeginUpdate();
            MeasuresListBox.Items.Clear();
            foreach (MShDicValue m in FilteredMeasures())
                MeasuresListBox.Items.Add(new MeasureItem(m));
            MeasuresListBox.EndUpdate();
            RefreshDims();
        }

        private void RefreshDims()
        {
            // The grid and RowDicCodes are cleared together to stay in step; with no measure
            // selected both stay empty.
            DimsDataGridView.Rows.Clear();
            RowDicCodes.Clear();
            MShDicValue measure = (MeasuresListBox.SelectedItem as MeasureItem)?.Measure;
            if (measure == null) return;

            // The first element of each pair is the dictionary code; a result that is not a list
            // of string pairs leaves the grid empty.
            var dims = FModel.Model.GetMeasQDRDimList(measure.ValCode, out string measCode, true) as List<(string, string)>;
            if (dims == null) return;
            bool isInitial = InitialQDR != null && measure.ValCode.Equals(InitialQDR.MeasCode);
            foreach ((string dicCode, string _) in dims)
            {
                if (!FModel.Model.Dictionaries.TryGetValue(dicCode, out MShDictionary dic)) continue;
                int row = DimsDataGridView.Rows.Add();
                RowDicCodes.Add(dicCode);
                DimsDataGridView.Rows[row].Cells[0].Value = dic.ObjName;

                var valueCell = (DataGridViewComboBoxCell)DimsDataGridView.Rows[row].Cells[1];
                // Both lists start with an empty item, so a dictionary can be left without a value
                // or a selection.
                List<ListItem> values = new List<ListItem> { new ListItem(string.Empty, string.Empty) };
                values.AddRange(dic.Values.Where(v => v != null && v.State != MShDicValue.DicValueState.Deleted).Select(v => new ListItem(v.ValCode, v.ValName)));
                valueCell.DataSource = values;
                valueCell.ValueMember = "Code";
                valueCell.DisplayMember = "Name";
                // The initial value is used only while it is still among the non-deleted values;
                // otherwise the empty item is used, so the cell never holds a value its list
                // lacks.
                valueCell.Value = isInitial && InitialQDR.DicDV.TryGetValue(dicCode, out string dv) && values.Any(v => v.Code == dv) ? dv : string.Empty;

                var selCell = (DataGridViewComboBoxCell)DimsDataGridView.Rows[row].Cells[2];
                List<ListItem> sels = new List<ListItem> { new ListItem(string.Empty, string.Empty) };
                // Only saved selections with a FormulaIdent are offered; that identifier is the
                // stored code and the selection's name is what is shown.
                sels.AddRange(dic.SavedSelection.Where(s => s != null && s.FormulaIdent != null).Select(s => new ListItem(s.FormulaIdent, s.ObjName)));
                selCell.DataSource = sels;
                selCell.ValueMember = "Code";
                selCell.DisplayMember = "Name";
                selCell.Value = isInitial && InitialQDR.DicSels.TryGetValue(dicCode, out string ds) && sels.Any(s => s.Code == ds) ? ds : string.Empty;
            }
        }

        /// <summary>
        /// The reference for the chosen measure: dictionaries with a value go to DicDV, the others
        /// with a saved selection to DicSels; a dictionary with neither is left out.
        /// </summary>
        private MShMeasureQDR BuildQDR()
        {
            MShDicValue measure = (MeasuresListBox.SelectedItem as MeasureItem)?.Measure;
            if (measure == null) return null;
            MShMeasureQDR qdr = new MShMeasureQDR { MeasCode = measure.ValCode };
            for (int i = 0; i < RowDicCodes.Count; i++)
            {
                // Convert.ToString turns a null cell into an empty string, so an untouched cell
                // counts as unset.
                string value = Convert.ToString(DimsDataGridView.Rows[i].Cells[1].Value);
                string sel = Convert.ToString(DimsDataGridView.Rows[i].Cells[2].Value);
                if (!string.IsNullOrEmpty(value)) qdr.DicDV[RowDicCodes[i]] = value;
                else if (!string.IsNullOrEmpty(sel)) qdr.DicSels[RowDicCodes[i]] = sel;
            }
            return qdr;
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            // Commits an edit still open in a combo cell, so the value just picked is the one
            // BuildQDR reads.
            DimsDataGridView.EndEdit();
            QDRResult = BuildQDR();
            if (QDRResult == null)
            {
                // With no measure selected the dialog stays open and QDRResult stays null.
                MShMessage.MShError(7007, "Не выбрана переменная", "ERROR");
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// List box entry: the list box shows ToString, which is the identifier and the name, and
        /// keeps the measure for selection lookups.
        /// </summary>
        private sealed class MeasureItem
        {
            public MShDicValue Measure;
            public MeasureItem(MShDicValue Measure) { this.Measure = Measure; }
            public override string ToString() { return Measure.GetMeasIdnt() + " — " + Measure.ValName; }
        }

        /// <summary>
        /// Code and Name are properties because the combo cells find them by name through
        /// ValueMember and DisplayMember; Code is stored and Name is shown.
        /// </summary>
        private sealed class ListItem
        {
            public string Code { get; set; }
            public string Name { get; set; }
            public ListItem(string Code, string Name) { this.Code = Code; this.Name = Name; }
        }

        /// <summary>
        /// Docking runs in reverse order of adding, so SearchTextBox, added after the list, takes
        /// the top and the list fills the rest. In the same way, BottomPanel takes the bottom
        /// before the split container fills the form. The Cancel button, also set as CancelButton
        /// for Esc, closes with DialogResult.Cancel and leaves QDRResult null.
        /// </summary>
        private void InitializeComponent()
        {
            SearchTextBox = new TextBox();
            MeasuresListBox = new ListBox();
            DimsDataGridView = new DataGridView();
            DicColumn = new DataGridViewTextBoxColumn();
            ValueColumn = new DataGridViewComboBoxColumn();
            SelColumn = new DataGridViewComboBoxColumn();
            MainSplitContainer = new SplitContainer();
            BottomPanel = new Panel();
            OkButton = new Button();
            CancelButton2 = new Button();
            ((System.ComponentModel.ISupportInitialize)DimsDataGridView).BeginInit();
            ((System.ComponentModel.ISupportInitialize)MainSplitContainer).BeginInit();
            MainSplitContainer.Panel1.SuspendLayout();
            MainSplitContainer.Panel2.SuspendLayout();
            MainSplitContainer.SuspendLayout();
            BottomPanel.SuspendLayout();
            SuspendLayout();

            SearchTextBox.Dock = DockStyle.Top;
            SearchTextBox.Name = "SearchTextBox";
            SearchTextBox.TextChanged += (s, e) => RefreshMeasuresList();
            MeasuresListBox.Dock = DockStyle.Fill;
            MeasuresListBox.IntegralHeight = false;
            MeasuresListBox.Name = "MeasuresListBox";
            MeasuresListBox.SelectedIndexChanged += (s, e) => RefreshDims();

            DicColumn.HeaderText = "Справочник";
            DicColumn.ReadOnly = true;
            DicColumn.Width = 180;
            ValueColumn.HeaderText = "Значение";
            ValueColumn.Width = 200;
            SelColumn.HeaderText = "Отбор";
            SelColumn.Width = 180;
            DimsDataGridView.AllowUserToAddRows = false;
            DimsDataGridView.AllowUserToDeleteRows = false;
            DimsDataGridView.RowHeadersVisible = false;
            DimsDataGridView.Columns.AddRange(new DataGridViewColumn[] { DicColumn, ValueColumn, SelColumn });
            DimsDataGridView.Dock = DockStyle.Fill;
            DimsDataGridView.Name = "DimsDataGridView";

            MainSplitContainer.Dock = DockStyle.Fill;
            MainSplitContainer.Name = "MainSplitContainer";
            MainSplitContainer.Panel1.Controls.Add(MeasuresListBox);
            MainSplitContainer.Panel1.Controls.Add(SearchTextBox);
            MainSplitContainer.Panel2.Controls.Add(DimsDataGridView);
            MainSplitContainer.SplitterDistance = 260;

            OkButton.Text = "OK";
            OkButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            OkButton.Location = new Point(604, 8);
            OkButton.Size = new Size(90, 26);
            OkButton.Name = "OkButton";
            OkButton.Click += OkButton_Click;
            CancelButton2.Text = "Отмена";
            CancelButton2.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            CancelButton2.Location = new Point(700, 8);
            CancelButton2.Size = new Size(90, 26);
            CancelButton2.Name = "CancelButton2";
            CancelButton2.DialogResult = DialogResult.Cancel;
            BottomPanel.Dock = DockStyle.Bottom;
            BottomPanel.Size = new Size(800, 42); // the form's width before the right-anchored buttons are added
            BottomPanel.Name = "BottomPanel";
            BottomPanel.Controls.Add(OkButton);
            BottomPanel.Controls.Add(CancelButton2);

            CancelButton = CancelButton2;
            ClientSize = new Size(800, 480);
            Controls.Add(MainSplitContainer);
            Controls.Add(BottomPanel);
            StartPosition = FormStartPosition.CenterParent;
            Text = "Ссылка на данные";
            Name = "QDRForm";
            ((System.ComponentModel.ISupportInitialize)DimsDataGridView).EndInit();
            MainSplitContainer.Panel1.ResumeLayout(false);
            MainSplitContainer.Panel1.PerformLayout();
            MainSplitContainer.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)MainSplitContainer).EndInit();
            MainSplitContainer.ResumeLayout(false);
            BottomPanel.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
