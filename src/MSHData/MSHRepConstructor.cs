/*
 * Edits a report held in its own MSHReport, filled by Report.Copy from the report passed in, and
 * the caller reads Report after the dialog. The constructor takes the storage first and then puts
 * the report's settings into the controls; setting the data-selection combo raises
 * ScenVerTypeComboBox_SelectedIndexChanged, which reads Storage. Measures, ScenVerCodes and
 * DicFieldItems run parallel to their list boxes, so a checked row index maps back to a code.
 * Checking a measure rebuilds the dictionary field list through DicFieldsRefresh.
 * EnterButton_Click checks the input, writes every control back into Report, calls SetQueryBlocks
 * and sets IsEnter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElveBex.DraroTro;
using ElveBex.ZENVIVOData;

namespace ElveBex.MSHData
{
    /// <summary>
    /// Конструктор отчета: наименование, идентификатор (имя таблицы Excel отчета книги), отбор по
    /// сценариям/версиям, показатели, поля справочников, вывод (лист таблицы или лист сводной таблицы
    /// и диаграммы) и SQL-запрос вручную.
    /// <para>Правится копия переданного отчета (или новый отчет). После ShowDialog при IsEnter = true
    /// результат в Report, хранилище модели - в Storage.</para>
    /// </summary>
    public class MSHRepConstructor : Form
    {
        /// <summary>Отчет подтвержден</summary>
        public bool IsEnter { get; private set; } = false;
        /// <summary>Настроенный отчет</summary>
        public MSHReport Report { get; private set; }
        /// <summary>Хранилище результатов модели</summary>
        public MSHStorage Storage { get; private set; } = null;

        /// <summary>
        /// Read by InitializeComponent to show or hide the name row, so the constructor assigns it
        /// before that call.
        /// </summary>
        private readonly bool IsWrkBk;
        private readonly MShFullModel FModel;
        /// <summary>
        /// Model measures not marked deleted, in MeasuresListBox row order: row i is Measures[i].
        /// </summary>
        private readonly List<MShDicValue> Measures;
        /// <summary>
        /// Rebuilt together with ScenVerListBox, so row i is ScenVerCodes[i].
        /// </summary>
        private List<int> ScenVerCodes = new List<int>();
        /// <summary>Поля справочников в списке DicFieldsListBox: справочник, тип поля, индекс атрибута</summary>
        private readonly List<(string DicCode, string FieldType, int AttrInd)> DicFieldItems = new List<(string, string, int)>();

        private TextBox NameTextBox;
        private TextBox IdentTextBox;
        private CheckedListBox DicFieldsListBox;
        private TextBox SheetTextBox;
        private CheckBox ChartCheckBox;
        private TextBox ChartSheetTextBox;
        private ComboBox ScenVerTypeComboBox;
        private CheckedListBox ScenVerListBox;
        private CheckedListBox MeasuresListBox;
        private RadioButton TableRadioButton;
        private RadioButton PivotRadioButton;
        private TextBox SqlTextBox;
        private Button EnterButton;
        private Button CancelBtn;

        /// <summary>
        /// Конструктор отчета
        /// </summary>
        /// <param name="IsWrkBk">Истина - отчет строится в рабочей книге (нужно хранилище), ложь - отчет модели разработки</param>
        /// <param name="FModel">Модель</param>
        /// <param name="Report">Исходный отчет (null - новый отчет); сам он не меняется</param>
        public MSHRepConstructor(bool IsWrkBk, MShFullModel FModel, MSHReport Report)
        {
            this.IsWrkBk = IsWrkBk;
            this.FModel = FModel;
            // A new report is always made; with a source report, its data is copied into it.
            this.Report = new MSHReport();
            if (Report != null) Report.Copy(null, this.Report);
            InitializeComponent();
            Text = "Конструктор отчета";

            string Err;
            // Storage is kept when TryGetStorage returns 0. A failure is shown only for a workbook
            // report, which cannot be confirmed without storage; a model report goes on with
            // Storage null and no scenario list.
            if (Globals.ThisAddIn.TryGetStorage(FModel, out MSHStorage storage, out Err) == 0)
                Storage = storage;
            else if (IsWrkBk)
                MShMessage.MShError(9053, Err, "ERROR");

            NameTextBox.Text = this.Report.ObjName ?? string.Empty;
            // the identifier of a workbook report names its Excel table; a model report takes its object's
            IdentTextBox.Text = this.Report.FormulaIdent ?? string.Empty;
            IdentTextBox.Enabled = IsWrkBk;
            // ScenVerType 1-3 selects row 0-2 and any other value selects row 0, so type 2 shows
            // "По версиям" and type 0 shows "По сценариям". The index starts at -1, so this always
            // raises the handler that fills ScenVerListBox.
            ScenVerTypeComboBox.SelectedIndex = this.Report.ScenVerType >= 1 && this.Report.ScenVerType <= 3 ? this.Report.ScenVerType - 1 : 0;

            Measures = FModel.Model.Measures != null && FModel.Model.Measures.Values != null
                ? FModel.Model.Measures.Values.Where(m => m.State != MShDicValue.DicValueState.Deleted).ToList()
                : new List<MShDicValue>();
            HashSet<string> RepMeasCodes = new HashSet<string>(this.Report.RepMeasures.Select(m => m.ValCode));
            foreach (MShDicValue m in Measures)
                MeasuresListBox.Items.Add(m.ValCode + " - " + m.ValName, RepMeasCodes.Contains(m.ValCode));
            // The fields are listed once for the report's own measures, before the ItemCheck
            // handler is attached.
            DicFieldsRefresh(Measures.Where(m => RepMeasCodes.Contains(m.ValCode)).Select(m => m.ValCode).ToList());
            MeasuresListBox.ItemCheck += MeasuresListBox_ItemCheck;

            PivotRadioButton.Checked = this.Report.SheetPivot != null;
            TableRadioButton.Checked = this.Report.SheetPivot == null;
            SheetTextBox.Text = (this.Report.SheetPivot != null ? this.Report.SheetPivot.PivotSheetName : this.Report.SheetTable?.SheetName) ?? string.Empty;
            ChartCheckBox.Checked = this.Report.SheetPivot != null && this.Report.SheetPivot.IsChart;
            ChartSheetTextBox.Text = this.Report.SheetPivot?.ChartSheetName ?? string.Empty;
            // Assigning Checked raises no CheckedChanged when the value stays the same (a table
            // report leaves PivotRadioButton false), so the enabled state of the chart controls is
            // set here.
            PivotRadioButton_CheckedChanged(null, EventArgs.Empty);
            SqlTextBox.Text = this.Report.SQL_manual ?? string.Empty;
        }

        /// <summary>
        /// Fills the list with the scenarios (type 1) or versions (type 2) of the storage; type 3 takes
        /// the current version and needs no list.
        /// </summary>
        private void ScenVerTypeComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Cleared together so that rows and codes stay aligned.
            ScenVerListBox.Items.Clear();
            ScenVerCodes = new List<int>();
            int Type = ScenVerTypeComboBox.SelectedIndex + 1;
            ScenVerListBox.Enabled = Type != 3;
            // Type 3, or no storage database, leaves the list empty, and VersScenarios is then
            // saved empty.
            if (Type == 3 || Storage == null || string.IsNullOrWhiteSpace(Storage.DBCode)) return;

            DataTable Tbl;
            string Err;
            int Ret = Type == 1
                ? Report.GetScenarios(Storage.DBCode, -1, out Tbl, out Err)
                : Report.GetVersions(Storage.DBCode, -1, out Tbl, out Err);
            if (Ret != 0)
            {
                MShMessage.MShError(Ret, Err, "ERROR");
                return;
            }
            if (Tbl == null) return;
            foreach (DataRow Row in Tbl.Rows)
            {
                // Scenarios: version code, version name, scenario id, scenario name. Versions: code, name.
                int Code = Convert.ToInt32(Row[Type == 1 ? 2 : 0]);
                // A scenario row (10, "V1", 4, "S1") is listed as "4 - V1: S1"; a version row
                // shows its column 1.
                string Name = Type == 1 ? Row[1] + ": " + Row[3] : Convert.ToString(Row[1]);
                ScenVerCodes.Add(Code);
                // A code is checked only when the report was saved with this same type. Checks
                // made before a type switch are not kept, because they are read from Report and
                // not from the list.
                ScenVerListBox.Items.Add(Code + " - " + Name, Report.ScenVerType == Type && Report.VersScenarios.Contains(Code));
            }
        }

        /// <summary>
        /// Lists the fields that can be shown for the dictionaries of the measures with these codes: the
        /// measures dictionary (its first field names the measure columns) and the free dimensions, each
        /// with its code and its attributes. Fields checked before stay checked.
        /// </summary>
        private void DicFieldsRefresh(ICollection<string> MeasCodes)
        {
            // Checked rows become (dictionary, field type, attribute index) keys before
            // DicFieldItems is cleared, so checks survive the rebuild even when rows move.
            var Checked = new HashSet<(string, string, int)>(DicFieldsListBox.CheckedIndices.Cast<int>().Select(i => DicFieldItems[i]));
            // The report's saved fields are added too, so they are checked whenever their
            // dictionary is listed.
            foreach (var Dic in Report.MeasDicsFields)
                foreach (MShDicField Fld in Dic.Value) Checked.Add((Dic.Key, Fld.FieldType, Fld.AttrInd));
            List<string> DicCodes = new List<string> { Properties.Settings.Default.MeasuresCode };
            foreach (string Code in MeasCodes)
                foreach ((string, string) Dim in (List<(string, string)>)FModel.Model.GetMeasQDRDimList(Code, out string MeasCode, true))
                    if (Dim.Item2 == null && !DicCodes.Contains(Dim.Item1)) DicCodes.Add(Dim.Item1);

            DicFieldItems.Clear();
            DicFieldsListBox.Items.Clear();
            foreach (string DicCode in DicCodes)
            {
                MShDictionary Dic = DicCode == Properties.Settings.Default.MeasuresCode ? FModel.Model.Measures : FModel.Model.Dictionaries[DicCode];
                // A dictionary with two attributes gives the rows CODE/-1, ATTRIBUTE/0 and
                // ATTRIBUTE/1.
                var Fields = new List<(string FieldType, int AttrInd, string Name)> { ("CODE", -1, "Код") };
                for (int i = 0; i < Dic.AttrList.Count; i++) Fields.Add(("ATTRIBUTE", i, Dic.AttrList[i].ObjName));
                foreach (var Fld in Fields)
                {
                    DicFieldItems.Add((DicCode, Fld.FieldType, Fld.AttrInd));
                    DicFieldsListBox.Items.Add(Dic.ObjName + ": " + Fld.Name, Checked.Contains((DicCode, Fld.FieldType, Fld.AttrInd)));
                }
            }
        }

        /// <summary>
        /// ItemCheck is raised before the check changes, so CheckedIndices still holds the old
        /// state. The new set is the old one without e.Index, plus e.Index when it becomes checked:
        /// with rows 0 and 2 checked and row 2 unchecked, only Measures[0] remains.
        /// </summary>
        private void MeasuresListBox_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            List<string> Codes = MeasuresListBox.CheckedIndices.Cast<int>().Where(i => i != e.Index).Select(i => Measures[i].ValCode).ToList();
            if (e.NewValue == CheckState.Checked) Codes.Add(Measures[e.Index].ValCode);
            DicFieldsRefresh(Codes);
        }

        /// <summary>
        /// Shared with ChartCheckBox: the chart check works only for a pivot, and the chart sheet
        /// only when the chart is checked too.
        /// </summary>
        private void PivotRadioButton_CheckedChanged(object sender, EventArgs e)
        {
            ChartCheckBox.Enabled = PivotRadioButton.Checked;
            ChartSheetTextBox.Enabled = PivotRadioButton.Checked && ChartCheckBox.Checked;
        }

        private void EnterButton_Click(object sender, EventArgs e)
        {
            if (IsWrkBk && Storage == null)
            {
                MShMessage.MShError(9053, "В модели не настроено соединение с хранилищем", "ERROR");
                return;
            }
            // A report needs either a checked measure or SQL text.
            if (MeasuresListBox.CheckedIndices.Count == 0 && string.IsNullOrWhiteSpace(SqlTextBox.Text))
            {
                MShMessage.MShError(1054, "Не выбраны показатели отчета", "ERROR");
                return;
            }

            Report.ObjName = NameTextBox.Text;
            // Only a workbook report takes the identifier; a model report keeps the one it had.
            if (IsWrkBk) Report.FormulaIdent = IdentTextBox.Text.Trim();
            Report.ScenVerType = ScenVerTypeComboBox.SelectedIndex + 1;
            // For type 3 the list is empty, so this gives an empty list.
            Report.VersScenarios = ScenVerListBox.CheckedIndices.Cast<int>().Select(i => ScenVerCodes[i]).ToList();
            Report.RepMeasures = MeasuresListBox.CheckedIndices.Cast<int>().Select(i => Measures[i].Clone()).ToList();
            // Rebuilt from the checks alone and grouped by dictionary: checking CODE and attribute
            // 0 of dictionary D gives MeasDicsFields["D"] = [CODE/-1, ATTRIBUTE/0].
            Report.MeasDicsFields = new Dictionary<string, List<MShDicField>>();
            foreach (int i in DicFieldsListBox.CheckedIndices)
            {
                (string DicCode, string FieldType, int AttrInd) = DicFieldItems[i];
                if (!Report.MeasDicsFields.TryGetValue(DicCode, out List<MShDicField> Fields)) Report.MeasDicsFields[DicCode] = Fields = new List<MShDicField>();
                Fields.Add(new MShDicField { FieldType = FieldType, AttrInd = AttrInd });
            }
            // An existing pivot object is kept with its other settings; choosing the table drops
            // it.
            if (PivotRadioButton.Checked && Report.SheetPivot == null) Report.SheetPivot = new MSHSheetPivot();
            if (TableRadioButton.Checked) Report.SheetPivot = null;
            if (Report.SheetPivot != null)
            {
                Report.SheetPivot.PivotSheetName = SheetTextBox.Text.Trim();
                Report.SheetPivot.IsChart = ChartCheckBox.Checked;
                Report.SheetPivot.ChartSheetName = ChartCheckBox.Checked ? ChartSheetTextBox.Text.Trim() : null;
            }
            else
            {
                if (Report.SheetTable == null) Report.SheetTable = new MSHSheetTable();
                Report.SheetTable.SheetName = SheetTextBox.Text.Trim();
            }
            Report.SQL_manual = string.IsNullOrWhiteSpace(SqlTextBox.Text) ? null : SqlTextBox.Text;
            // Runs after every setting above has been written to the report.
            Report.SetQueryBlocks(FModel, true);

            IsEnter = true;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Also the form's CancelButton, so Esc ends here too.
        /// </summary>
        private void CancelButton_Click(object sender, EventArgs e)
        {
            IsEnter = false;
            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// The upper rows keep their top position, the measures list stretches with the form
        /// height, and the rows under it are anchored to the bottom. The combo and radio handlers
        /// are attached here, so the values the constructor assigns later raise them.
        /// </summary>
        private void InitializeComponent()
        {
            // the form has its size before the anchored controls are placed in it
            ClientSize = new Size(624, 660);
            MinimumSize = new Size(500, 560);

            // a model report takes its object's name (edited in the object's description): not shown there
            Label NameLabel = new Label { Text = "Наименование:", Location = new Point(12, 15), AutoSize = true, Visible = IsWrkBk };
            NameTextBox = new TextBox { Name = "NameTextBox", Location = new Point(130, 12), Size = new Size(482, 22), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, Visible = IsWrkBk };
            Label IdentLabel = new Label { Text = "Идентификатор:", Location = new Point(12, 43), AutoSize = true };
            IdentTextBox = new TextBox { Name = "IdentTextBox", Location = new Point(130, 40), Size = new Size(250, 22) };

            Label ScenVerLabel = new Label { Text = "Отбор данных:", Location = new Point(12, 73), AutoSize = true };
            ScenVerTypeComboBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(130, 70), Size = new Size(250, 24) };
            ScenVerTypeComboBox.Items.AddRange(new object[] { "По сценариям", "По версиям", "Текущая версия" });
            ScenVerTypeComboBox.SelectedIndexChanged += ScenVerTypeComboBox_SelectedIndexChanged;
            ScenVerListBox = new CheckedListBox { Name = "ScenVerListBox", Location = new Point(12, 100), Size = new Size(600, 90), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, CheckOnClick = true, IntegralHeight = false };

            Label MeasuresLabel = new Label { Text = "Показатели:", Location = new Point(12, 198), AutoSize = true };
            MeasuresListBox = new CheckedListBox { Name = "MeasuresListBox", Location = new Point(12, 218), Size = new Size(600, 120), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, CheckOnClick = true, IntegralHeight = false };

            Label DicFieldsLabel = new Label { Text = "Поля справочников:", Location = new Point(12, 346), AutoSize = true, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            DicFieldsListBox = new CheckedListBox { Name = "DicFieldsListBox", Location = new Point(12, 366), Size = new Size(600, 90), Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, CheckOnClick = true, IntegralHeight = false };

            TableRadioButton = new RadioButton { Name = "TableRadioButton", Text = "Таблица", Location = new Point(12, 466), AutoSize = true, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            PivotRadioButton = new RadioButton { Name = "PivotRadioButton", Text = "Сводная таблица", Location = new Point(130, 466), AutoSize = true, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            PivotRadioButton.CheckedChanged += PivotRadioButton_CheckedChanged;
            Label SheetLabel = new Label { Text = "Лист:", Location = new Point(300, 468), AutoSize = true, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            SheetTextBox = new TextBox { Name = "SheetTextBox", Location = new Point(362, 465), Size = new Size(250, 22), Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right };
            ChartCheckBox = new CheckBox { Name = "ChartCheckBox", Text = "Диаграмма на листе:", Location = new Point(130, 494), AutoSize = true, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            ChartCheckBox.CheckedChanged += PivotRadioButton_CheckedChanged;
            ChartSheetTextBox = new TextBox { Name = "ChartSheetTextBox", Location = new Point(362, 493), Size = new Size(250, 22), Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right };

            Label SqlLabel = new Label { Text = "SQL-запрос (вместо показателей):", Location = new Point(12, 522), AutoSize = true, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            SqlTextBox = new TextBox { Location = new Point(12, 542), Size = new Size(600, 70), Multiline = true, ScrollBars = ScrollBars.Vertical, Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right };

            EnterButton = new Button { Text = "ОК", Location = new Point(436, 621), Size = new Size(85, 27), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            EnterButton.Click += EnterButton_Click;
            CancelBtn = new Button { Text = "Отмена", Location = new Point(527, 621), Size = new Size(85, 27), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            CancelBtn.Click += CancelButton_Click;

            Controls.AddRange(new Control[] { NameLabel, NameTextBox, IdentLabel, IdentTextBox, ScenVerLabel, ScenVerTypeComboBox, ScenVerListBox, MeasuresLabel, MeasuresListBox,
                                              DicFieldsLabel, DicFieldsListBox, TableRadioButton, PivotRadioButton, SheetLabel, SheetTextBox, ChartCheckBox, ChartSheetTextBox,
                                              SqlLabel, SqlTextBox, EnterButton, CancelBtn });
            AcceptButton = EnterButton;
            CancelButton = CancelBtn;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
        }
    }
}
