/*
 * Edits the measure dictionary for a single area in a WinForms dialog, working on the dictionary
 * returned by Clone() rather than on the repository's own instance. The constructor sorts that
 * copy, sets the visible columns and then shows only the rows linked to the area. On Enter, every
 * non-deleted row is checked for blank or repeated identifiers. If the check passes, rows appended
 * past the repository's count get a temporary code and area and group links. The list is then
 * exposed through ResultValues with IsEnter set, and callers read both after the form closes.
 */
using ElveBex;
using ElveBex.DraroTro;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ElveBex.ZENVIVONavigator.GnArea
{
    public class MeasValueEditor : Form
    {
        private ZenviVoFullModel FModel = Globals.ThisAddIn.RepositoryDev;
        private ZenviVoArea Area;
        /// <summary>
        /// All edits go into this copy. Any row whose index is at or beyond the repository's
        /// measure count is treated as new in EnterButton_Click.
        /// </summary>
        private ZenviVoDictionary MeasDicCopy = Globals.ThisAddIn.RepositoryDev.Model.Measures.Clone();

        private string Lang = Properties.Settings.Default.Language;

        /// <summary>
        /// Stays null until Enter passes validation, so callers should test IsEnter before reading
        /// it.
        /// </summary>
        public List<ZenviVoDicValue> ResultValues = null;
        public bool IsEnter = false;

        private Panel TopPanel;
        private Panel BottomPanel;
        private Button EnterButton;
        private Button CancelButton;
        private Label MeasuresLabel;
        private ElveBex.Dictionary.DicValuesTable2 MeasDicValuesTable2;
        private System.ComponentModel.IContainer components = null;

        #region Конструктор

        public MeasValueEditor(ZenviVoArea Area)
        {
            InitializeComponent();

            this.Area = Area;

            // Sorts numerically by attribute 8, so "10" comes after "9". A null value sorts as 0,
            // and a non-numeric string throws here.
            MeasDicCopy.Values = MeasDicCopy.Values.OrderBy(o => Convert.ToInt64(o.AttrVals[8])).ToList();

            SetTableFormat();
            MeasuresLoad();
        }
        #endregion

        #region функции - загрузка ЛЗ

        /// <summary>
        /// Hides the code column and shows the seven named attributes. It runs before MeasuresLoad
        /// so the table has its format before rows are assigned.
        /// </summary>
        private void SetTableFormat()
        {
            ZenviVoDimAddValuesParameters Fmt = new ZenviVoDimAddValuesParameters();
            Fmt.IsCodeVisible = false;
            Fmt.AttrValues["ShName"] = (true, null);
            Fmt.AttrValues["LngName"] = (true, null);
            Fmt.AttrValues["MeasureIdnt"] = (true, null);
            Fmt.AttrValues["MeasType"] = (true, null);
            Fmt.AttrValues["SortNum"] = (true, null);
            Fmt.AttrValues["Unit"] = (true, null);
            Fmt.AttrValues["Fltr"] = (true, null);

            MeasDicValuesTable2.DicValuesTable_FormatSet(FModel, MeasDicCopy, Fmt, false);
        }

        /// <summary>
        /// Устанавливает значения ЛЗ для словаря переменных.
        /// </summary>
        private void MeasuresLoad()
        {
            // Passes positions in the sorted copy rather than row objects, so the table addresses
            // MeasDicCopy.Values by index. Only rows whose attribute 2 equals Area.ObjCode are
            // included.
            List<int> DicValIndexes = MeasDicCopy.Values
                .Select((dv, index) => new { DicVal = dv, Index = index })
                .Where(w => Convert.ToString(w.DicVal.AttrVals[2]).Equals(Area.ObjCode))
                .Select(s => s.Index)
                .ToList();

            MeasDicValuesTable2.DicValuesTable_DVSet(DicValIndexes);
        }

        #endregion

        /// <summary>
        /// Принятие изменений.
        /// </summary>
        private void EnterButton_Click(object sender, EventArgs e)
        {
            // Both checks scan the whole copy, including rows of other areas, and skip null and
            // Deleted rows.
            List<string> EmptyIdntChecks = MeasDicCopy.Values
                .Where(w => w != null && w.State != ZenviVoDicValue.DicValueState.Deleted && string.IsNullOrWhiteSpace(w.GetMeasIdnt()))
                .Select(w => w.ValName)
                .ToList();

            // Identifiers are trimmed and compared ignoring case, so "Abc" and " abc " form one
            // duplicate group.
            List<string> DulicatedIdntChecks = MeasDicCopy.Values
                .Where(w => w != null && w.State != ZenviVoDicValue.DicValueState.Deleted && !string.IsNullOrWhiteSpace(w.GetMeasIdnt()))
                .GroupBy(m => m.GetMeasIdnt().Trim(), StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key)
                .ToList();

            // Blank identifiers are reported first. Duplicates are reported only when no
            // identifier is blank, and the form stays open in either case.
            if (EmptyIdntChecks.Any()) DraroTro.ZenviVoMessage.ZenviVoError(7079, "У каждой переменной должен быть задан идентификатор.", "ERROR");
            else if (DulicatedIdntChecks.Any()) DraroTro.ZenviVoMessage.ZenviVoError(7079, "Переменная с идентификатором " + String.Join(", ", DulicatedIdntChecks) + " уже существует в модели", "ERROR");
            else
            {
                // New rows are found by count. For example, with 5 measures in the repository and
                // 7 in the copy, indexes 5 and 6 are filled in.
                if (Globals.ThisAddIn.RepositoryDev.Model.Measures.Values.Count < MeasDicCopy.Values.Count)
                {
                    List<ZenviVoDicValue> GenValues = FModel.Model.General.Values;

                    string TableGnGroupCode;
                    string NationalGroup;
                    string CountryCode;

                    int ByTheAreaIndex = FModel.Model.GetGnIdByCode(Area.ObjCode);

                    // When the area's first parent is not the configured table group, the code
                    // walks up two levels. The parent's attribute 3 becomes NationalGroup and the
                    // grandparent's attribute 3 becomes CountryCode. Otherwise the configured code
                    // fills both group fields and the country is "NONE".
                    if (!Properties.Settings.Default.GnTableDataGroupCode.Equals(GenValues[ByTheAreaIndex].HierLinks[0].Item2))
                    {
                        TableGnGroupCode = GenValues[ByTheAreaIndex].HierLinks[0].Item2;
                        int NatGroupIndex = FModel.Model.GetGnIdByCode(TableGnGroupCode);
                        string OuterLink = GenValues[NatGroupIndex].HierLinks[0].Item2;
                        int OuterLinkModelIndex = FModel.Model.GetGnIdByCode(OuterLink);
                        NationalGroup = (string)GenValues[NatGroupIndex].AttrVals[3];
                        CountryCode = (string)GenValues[OuterLinkModelIndex].AttrVals[3];
                    }
                    else
                    {
                        TableGnGroupCode = Properties.Settings.Default.GnTableDataGroupCode;
                        NationalGroup = Properties.Settings.Default.GnTableDataGroupCode;
                        CountryCode = "NONE";
                    }

                    for (int i = Globals.ThisAddIn.RepositoryDev.Model.Measures.Values.Count; i < MeasDicCopy.Values.Count; i++)
                    {
                        // Each new row gets its code from GetTemporySequenceForObject, with the
                        // area, group, country and national group written into attributes 2 to 5.
                        MeasDicCopy.Values[i].ValCode = Convert.ToString(Globals.ThisAddIn.GetTemporySequenceForObject());
                        MeasDicCopy.Values[i].AttrVals[2] = Area.ObjCode;
                        MeasDicCopy.Values[i].AttrVals[3] = TableGnGroupCode;  // здесь ссылка на НГ
                        MeasDicCopy.Values[i].AttrVals[4] = CountryCode;
                        MeasDicCopy.Values[i].AttrVals[5] = NationalGroup;
                    }
                }

                // Returns the whole copy, including other areas' rows and Deleted rows.
                ResultValues = MeasDicCopy.Values;
                IsEnter = true;
                Close();
            }
        }

        /// <summary>
        /// Закрывает окно, игнорируя введённые изменения.
        /// </summary>
        private void CancelButton_Click(object sender, EventArgs e)
        {
            // Leaves IsEnter false and ResultValues null.
            this.Close();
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
        /// The table is added before the panels. Docking is laid out from the last-added control
        /// back, so TopPanel and BottomPanel claim their edges first and the Fill table takes what
        /// remains.
        /// </summary>
        private void InitializeComponent()
        {
            this.TopPanel = new Panel();
            this.MeasuresLabel = new Label();
            this.BottomPanel = new Panel();
            this.EnterButton = new Button();
            this.CancelButton = new Button();
            this.MeasDicValuesTable2 = new ElveBex.Dictionary.DicValuesTable2();
            this.TopPanel.SuspendLayout();
            this.BottomPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.MeasDicValuesTable2)).BeginInit();
            this.SuspendLayout();
            // 
            // TopPanel
            // 
            this.TopPanel.Controls.Add(this.MeasuresLabel);
            this.TopPanel.Dock = DockStyle.Top;
            this.TopPanel.Location = new Point(0, 0);
            this.TopPanel.Name = "TopPanel";
            this.TopPanel.Size = new Size(1089, 38);
            this.TopPanel.TabIndex = 0;
            // 
            // MeasuresLabel
            // 
            this.MeasuresLabel.AutoSize = true;
            this.MeasuresLabel.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(204)));
            this.MeasuresLabel.Location = new Point(13, 9);
            this.MeasuresLabel.Name = "MeasuresLabel";
            this.MeasuresLabel.Size = new Size(177, 18);
            this.MeasuresLabel.TabIndex = 0;
            this.MeasuresLabel.Text = "Переменные области";
            // 
            // BottomPanel
            // 
            this.BottomPanel.Controls.Add(this.EnterButton);
            this.BottomPanel.Controls.Add(this.CancelButton);
            this.BottomPanel.Dock = DockStyle.Bottom;
            this.BottomPanel.Location = new Point(0, 623);
            this.BottomPanel.Name = "BottomPanel";
            this.BottomPanel.Size = new Size(1089, 48);
            this.BottomPanel.TabIndex = 1;
            // 
            // EnterButton
            // 
            this.EnterButton.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.EnterButton.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(204)));
            this.EnterButton.Location = new Point(817, 8);
            this.EnterButton.Name = "EnterButton";
            this.EnterButton.Size = new Size(122, 28);
            this.EnterButton.TabIndex = 1;
            this.EnterButton.Text = "Ввод";
            this.EnterButton.UseVisualStyleBackColor = true;
            this.EnterButton.Click += new EventHandler(this.EnterButton_Click);
            // 
            // CancelButton
            // 
            this.CancelButton.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.CancelButton.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(204)));
            this.CancelButton.Location = new Point(955, 8);
            this.CancelButton.Name = "CancelButton";
            this.CancelButton.Size = new Size(122, 28);
            this.CancelButton.TabIndex = 0;
            this.CancelButton.Text = "Отмена";
            this.CancelButton.UseVisualStyleBackColor = true;
            this.CancelButton.Click += new EventHandler(this.CancelButton_Click);
            // 
            // MeasDicValuesTable2
            // 
            this.MeasDicValuesTable2.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.MeasDicValuesTable2.Dock = DockStyle.Fill;
            this.MeasDicValuesTable2.Location = new Point(0, 38);
            this.MeasDicValuesTable2.Name = "MeasDicValuesTable2";
            this.MeasDicValuesTable2.RowHeadersWidth = 51;
            this.MeasDicValuesTable2.RowTemplate.Height = 24;
            this.MeasDicValuesTable2.Size = new Size(1089, 585);
            this.MeasDicValuesTable2.TabIndex = 2;
            // 
            // MeasValueEditor
            // 
            this.AutoScaleDimensions = new SizeF(9F, 18F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(1089, 671);
            this.Controls.Add(this.MeasDicValuesTable2);
            this.Controls.Add(this.BottomPanel);
            this.Controls.Add(this.TopPanel);
            this.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.Name = "MeasValueEditor";
            this.Text = "Редактор переменных";
            this.TopPanel.ResumeLayout(false);
            this.TopPanel.PerformLayout();
            this.BottomPanel.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.MeasDicValuesTable2)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
