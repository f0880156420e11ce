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
    /// Конструктор отчета: наименование, отбор по сценариям/версиям, показатели, вывод (таблица или
    /// сводная таблица) и SQL-запрос вручную.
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

        private readonly bool IsWrkBk;
        private readonly MShFullModel FModel;
        private readonly List<MShDicValue> Measures;
        private List<int> ScenVerCodes = new List<int>();

        private TextBox NameTextBox;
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
            this.Report = new MSHReport();
            if (Report != null) Report.Copy(null, this.Report);
            InitializeComponent();
            Text = "Конструктор отчета";

            string Err;
            if (Globals.ThisAddIn.TryGetStorage(FModel, out MSHStorage storage, out Err) == 0)
                Storage = storage;
            else if (IsWrkBk)
                MShMessage.MShError(9053, Err, "ERROR");

            NameTextBox.Text = this.Report.ObjName ?? string.Empty;
            ScenVerTypeComboBox.SelectedIndex = this.Report.ScenVerType >= 1 && this.Report.ScenVerType <= 3 ? this.Report.ScenVerType - 1 : 0;

            Measures = FModel.Model.Measures != null && FModel.Model.Measures.Values != null
                ? FModel.Model.Measures.Values.Where(m => m.State != 2).ToList()
                : new List<MShDicValue>();
            HashSet<string> RepMeasCodes = new HashSet<string>(this.Report.RepMeasures.Select(m => m.ValCode));
            foreach (MShDicValue m in Measures)
                MeasuresListBox.Items.Add(m.ValCode + " - " + m.ValName, RepMeasCodes.Contains(m.ValCode));

            PivotRadioButton.Checked = this.Report.SheetPivot != null;
            TableRadioButton.Checked = this.Report.SheetPivot == null;
            SqlTextBox.Text = this.Report.SQL_manual ?? string.Empty;
        }

        /// <summary>
        /// Fills the list with the scenarios (type 1) or versions (type 2) of the storage; type 3 takes
        /// the current version and needs no list.
        /// </summary>
        private void ScenVerTypeComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            ScenVerListBox.Items.Clear();
            ScenVerCodes = new List<int>();
            int Type = ScenVerTypeComboBox.SelectedIndex + 1;
            ScenVerListBox.Enabled = Type != 3;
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
                string Name = Type == 1 ? Row[1] + ": " + Row[3] : Convert.ToString(Row[1]);
                ScenVerCodes.Add(Code);
                ScenVerListBox.Items.Add(Code + " - " + Name, Report.ScenVerType == Type && Report.VersScenarios.Contains(Code));
            }
        }

        private void EnterButton_Click(object sender, EventArgs e)
        {
            if (IsWrkBk && Storage == null)
            {
                MShMessage.MShError(9053, "В модели не настроено соединение с хранилищем", "ERROR");
                return;
            }
            if (MeasuresListBox.CheckedIndices.Count == 0 && string.IsNullOrWhiteSpace(SqlTextBox.Text))
            {
                MShMessage.MShError(1054, "Не выбраны показатели отчета", "ERROR");
                return;
            }

            Report.ObjName = NameTextBox.Text;
            Report.ScenVerType = ScenVerTypeComboBox.SelectedIndex + 1;
            Report.VersScenarios = ScenVerListBox.CheckedIndices.Cast<int>().Select(i => ScenVerCodes[i]).ToList();
            Report.RepMeasures = MeasuresListBox.CheckedIndices.Cast<int>().Select(i => Measures[i].Clone()).ToList();
            if (PivotRadioButton.Checked && Report.SheetPivot == null) Report.SheetPivot = new MSHSheetPivot();
            if (TableRadioButton.Checked) Report.SheetPivot = null;
            Report.SQL_manual = string.IsNullOrWhiteSpace(SqlTextBox.Text) ? null : SqlTextBox.Text;
            Report.SetQueryBlocks(FModel, true);

            IsEnter = true;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            IsEnter = false;
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void InitializeComponent()
        {
            Label NameLabel = new Label { Text = "Наименование:", Location = new Point(12, 15), AutoSize = true };
            NameTextBox = new TextBox { Location = new Point(130, 12), Size = new Size(482, 22), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };

            Label ScenVerLabel = new Label { Text = "Отбор данных:", Location = new Point(12, 45), AutoSize = true };
            ScenVerTypeComboBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(130, 42), Size = new Size(250, 24) };
            ScenVerTypeComboBox.Items.AddRange(new object[] { "По сценариям", "По версиям", "Текущая версия" });
            ScenVerTypeComboBox.SelectedIndexChanged += ScenVerTypeComboBox_SelectedIndexChanged;
            ScenVerListBox = new CheckedListBox { Location = new Point(12, 72), Size = new Size(600, 110), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, CheckOnClick = true, IntegralHeight = false };

            Label MeasuresLabel = new Label { Text = "Показатели:", Location = new Point(12, 192), AutoSize = true };
            MeasuresListBox = new CheckedListBox { Location = new Point(12, 212), Size = new Size(600, 170), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, CheckOnClick = true, IntegralHeight = false };

            TableRadioButton = new RadioButton { Text = "Таблица", Location = new Point(12, 390), AutoSize = true, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            PivotRadioButton = new RadioButton { Text = "Сводная таблица", Location = new Point(130, 390), AutoSize = true, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };

            Label SqlLabel = new Label { Text = "SQL-запрос (вместо показателей):", Location = new Point(12, 418), AutoSize = true, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            SqlTextBox = new TextBox { Location = new Point(12, 438), Size = new Size(600, 70), Multiline = true, ScrollBars = ScrollBars.Vertical, Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right };

            EnterButton = new Button { Text = "ОК", Location = new Point(436, 518), Size = new Size(85, 27), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            EnterButton.Click += EnterButton_Click;
            CancelBtn = new Button { Text = "Отмена", Location = new Point(527, 518), Size = new Size(85, 27), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            CancelBtn.Click += CancelButton_Click;

            Controls.AddRange(new Control[] { NameLabel, NameTextBox, ScenVerLabel, ScenVerTypeComboBox, ScenVerListBox, MeasuresLabel, MeasuresListBox,
                                              TableRadioButton, PivotRadioButton, SqlLabel, SqlTextBox, EnterButton, CancelBtn });
            CancelButton = CancelBtn;
            ClientSize = new Size(624, 557);
            MinimumSize = new Size(500, 450);
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
        }
    }
}
