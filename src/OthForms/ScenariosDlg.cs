using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElveBex.DraroTro;

namespace ElveBex.OthForms
{
    /// <summary>
    /// Выбор сценария из таблицы сценариев внешней БД для обмена данными задания.
    /// <para>Сценарии читаются в конструкторе; если прочитать их не удалось, IsCancel = true и диалог
    /// не показывается. После ShowDialog выбранный идентификатор сценария в ScenCode (-1 - не выбран).</para>
    /// <para>При записи в БД (IsRead = false) в диалоге можно добавить сценарий текущей версии.</para>
    /// </summary>
    public class ScenariosDlg : Form
    {
        /// <summary>Идентификатор выбранного сценария (-1 - сценарий не выбран)</summary>
        public int ScenCode { get; private set; } = -1;
        /// <summary>Сценарии получить не удалось, диалог показывать не нужно</summary>
        public bool IsCancel { get; private set; } = false;

        private readonly List<(string VersCode, int ScenId, string ScenName)> Scenarios = new List<(string, int, string)>();
        private readonly List<(int ScenId, string ScenName)> Shown = new List<(int, string)>();
        private readonly List<MShDicValue> Versions;
        private readonly MShDicValue Vers;
        private readonly string DBCode;
        private readonly MSHProgressBar PrgsBar;
        private readonly (string TableName, string VersionField, string IdField, string NameField, string DeletedField) ScenTable;

        private ComboBox VersionComboBox;
        private ListBox ScenariosListBox;
        private Button EnterButton;
        private Button CancelBtn;
        private TextBox NewScenTextBox;
        private Button AddButton;

        /// <summary>
        /// Диалог выбора сценария
        /// </summary>
        /// <param name="Versions">Версии модели</param>
        /// <param name="Vers">Текущая версия (выбрана при открытии)</param>
        /// <param name="DBCode">Код соединения с БД сценариев</param>
        /// <param name="PrgsBar">Прогресс операции (может быть null)</param>
        /// <param name="ScenTable">Таблица сценариев и ее поля: версия, идентификатор, наименование, признак удаления (версия и удаление могут быть null)</param>
        /// <param name="IsRead">Истина - данные читаются из БД, ложь - записываются в БД</param>
        public ScenariosDlg(List<MShDicValue> Versions, MShDicValue Vers, string DBCode, MSHProgressBar PrgsBar,
                            (string TableName, string VersionField, string IdField, string NameField, string DeletedField) ScenTable, bool IsRead)
        {
            this.Versions = Versions ?? new List<MShDicValue>();
            this.Vers = Vers;
            this.DBCode = DBCode;
            this.PrgsBar = PrgsBar;
            this.ScenTable = ScenTable;
            InitializeComponent();
            Text = IsRead ? "Выбор сценария для загрузки данных" : "Выбор сценария для выгрузки данных";
            NewScenTextBox.Visible = AddButton.Visible = !IsRead;

            int ErrCode = ScenariosLoad(DBCode, PrgsBar, ScenTable, out string ErrMessage);
            if (ErrCode != 0)
            {
                IsCancel = true;
                if (ErrCode != 9999) MShMessage.MShError(ErrCode, ErrMessage, "ERROR");
                return;
            }

            VersionComboBox.Items.Add("(все версии)");
            foreach (MShDicValue v in this.Versions)
                VersionComboBox.Items.Add(v.ValCode + " - " + v.ValName);
            int VersInd = Vers == null ? -1 : this.Versions.FindIndex(v => v.ValCode == Vers.ValCode);
            VersionComboBox.SelectedIndex = VersInd + 1;
            VersionComboBox.Enabled = ScenTable.VersionField != null;
        }

        /// <summary>
        /// Reads identifier, name, version and deletion flag of every scenario. The SQL holds only the
        /// configured table and column names; deleted rows are left out here.
        /// </summary>
        private int ScenariosLoad(string DBCode, MSHProgressBar PrgsBar, (string TableName, string VersionField, string IdField, string NameField, string DeletedField) ScenTable, out string ErrMessage)
        {
            List<string> Fields = new List<string> { ScenTable.IdField, ScenTable.NameField };
            if (ScenTable.VersionField != null) Fields.Add(ScenTable.VersionField);
            if (ScenTable.DeletedField != null) Fields.Add(ScenTable.DeletedField);
            string SQL = "select " + string.Join(", ", Fields) + " from " + ScenTable.TableName;

            return OnDB(DBCode, PrgsBar, (out string Err) =>
            {
                int Code = Globals.ThisAddIn.ExternalDB.GetSqlTableSet(DBCode, SQL, ScenTable.TableName, out DataSet ResDataSet, out Err);
                if (Code == 0 && ResDataSet != null && ResDataSet.Tables.Count > 0)
                {
                    foreach (DataRow Row in ResDataSet.Tables[0].Rows)
                    {
                        if (ScenTable.DeletedField != null && IsDeleted(Row[ScenTable.DeletedField])) continue;
                        if (Row[ScenTable.IdField] == DBNull.Value) continue;
                        Scenarios.Add((ScenTable.VersionField != null ? Convert.ToString(Row[ScenTable.VersionField]) : null,
                                       Convert.ToInt32(Row[ScenTable.IdField]),
                                       Convert.ToString(Row[ScenTable.NameField])));
                    }
                }
                return Code;
            }, out ErrMessage);
        }

        private delegate int DBWork(out string ErrMessage);

        /// <summary>Does Work on the connection DBCode: opened for it and closed after when it was not open.</summary>
        private static int OnDB(string DBCode, MSHProgressBar PrgsBar, DBWork Work, out string ErrMessage)
        {
            bool WasOpen = Globals.ThisAddIn.ExternalDB.IsOpen(DBCode);
            if (!WasOpen && Globals.ThisAddIn.ExternalDB.OpenDB(DBCode, PrgsBar, out int ErrCode, out ErrMessage) == null)
                return ErrCode != 0 ? ErrCode : 9048;

            ErrCode = Work(out ErrMessage);
            if (!WasOpen)
            {
                int CloseErr = Globals.ThisAddIn.ExternalDB.CloseDB(DBCode, ref ErrMessage);
                ErrCode = ErrCode != 0 ? ErrCode : CloseErr;
            }
            return ErrCode;
        }

        private static bool IsDeleted(object Flag)
        {
            if (Flag == null || Flag == DBNull.Value) return false;
            if (Flag is bool b) return b;
            return Convert.ToString(Flag).Trim() is string s && s.Length > 0 && s != "0" && !s.Equals("false", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Adds a scenario with the typed name for the current version (not deleted) and selects it; the
        /// storage gives its identifier.
        /// </summary>
        private void AddButton_Click(object sender, EventArgs e)
        {
            string ScenName = NewScenTextBox.Text.Trim();
            if (ScenName.Length == 0)
            {
                MessageBox.Show("Не задано наименование сценария", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var Fields = new List<(string, string, object)> { (ScenTable.IdField, "INTEGER", null), (ScenTable.NameField, "TEXT", ScenName) };
            if (ScenTable.VersionField != null) Fields.Add((ScenTable.VersionField, "INTEGER", Convert.ToInt32(Vers.ValCode)));
            if (ScenTable.DeletedField != null) Fields.Add((ScenTable.DeletedField, "INTEGER", 0));

            object Id = null;
            int ErrCode = OnDB(DBCode, PrgsBar, (out string Err) => Globals.ThisAddIn.ExternalDB.InsertRowReturnValue(DBCode, ScenTable.TableName, Fields, out Id, out Err), out string ErrMessage);
            if (ErrCode != 0 || Id == null)
            {
                MShMessage.MShError(ErrCode != 0 ? ErrCode : 1100, ErrMessage ?? "Сценарий не добавлен", "ERROR");
                return;
            }

            int ScenId = Convert.ToInt32(Id);
            Scenarios.Add((ScenTable.VersionField != null ? Vers.ValCode : null, ScenId, ScenName));
            NewScenTextBox.Text = string.Empty;
            VersionComboBox_SelectedIndexChanged(null, EventArgs.Empty);
            int Ind = Shown.FindIndex(sc => sc.ScenId == ScenId);
            if (Ind < 0) // the list shows another version: the new scenario is shown with its own
            {
                VersionComboBox.SelectedIndex = Versions.FindIndex(v => v.ValCode == Vers.ValCode) + 1;
                Ind = Shown.FindIndex(sc => sc.ScenId == ScenId);
            }
            ScenariosListBox.SelectedIndex = Ind;
        }

        private void VersionComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            string VersCode = VersionComboBox.SelectedIndex > 0 ? Versions[VersionComboBox.SelectedIndex - 1].ValCode : null;
            Shown.Clear();
            ScenariosListBox.Items.Clear();
            foreach (var sc in Scenarios.Where(s => VersCode == null || s.VersCode == null || s.VersCode == VersCode).OrderBy(s => s.ScenId))
            {
                Shown.Add((sc.ScenId, sc.ScenName));
                ScenariosListBox.Items.Add(sc.ScenId + " - " + sc.ScenName);
            }
            if (ScenariosListBox.Items.Count > 0) ScenariosListBox.SelectedIndex = 0;
        }

        private void EnterButton_Click(object sender, EventArgs e)
        {
            if (ScenariosListBox.SelectedIndex < 0)
            {
                MessageBox.Show("Не выбран сценарий", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            ScenCode = Shown[ScenariosListBox.SelectedIndex].ScenId;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            ScenCode = -1;
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void InitializeComponent()
        {
            // the form has its size before the anchored controls are placed in it
            ClientSize = new Size(424, 377);
            MinimumSize = new Size(320, 280);
            Label VersionLabel = new Label { Text = "Версия:", Location = new Point(12, 15), AutoSize = true };
            VersionComboBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(80, 12), Size = new Size(332, 24), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            VersionComboBox.SelectedIndexChanged += VersionComboBox_SelectedIndexChanged;
            ScenariosListBox = new ListBox { Name = "ScenariosListBox", Location = new Point(12, 44), Size = new Size(400, 250), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, IntegralHeight = false };
            ScenariosListBox.DoubleClick += EnterButton_Click;
            NewScenTextBox = new TextBox { Name = "NewScenTextBox", Location = new Point(12, 304), Size = new Size(309, 24), Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right };
            AddButton = new Button { Name = "AddButton", Text = "Добавить", Location = new Point(327, 303), Size = new Size(85, 27), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            AddButton.Click += AddButton_Click;
            EnterButton = new Button { Text = "ОК", Location = new Point(236, 338), Size = new Size(85, 27), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            EnterButton.Click += EnterButton_Click;
            CancelBtn = new Button { Text = "Отмена", Location = new Point(327, 338), Size = new Size(85, 27), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            CancelBtn.Click += CancelButton_Click;

            Controls.AddRange(new Control[] { VersionLabel, VersionComboBox, ScenariosListBox, NewScenTextBox, AddButton, EnterButton, CancelBtn });
            AcceptButton = EnterButton;
            CancelButton = CancelBtn;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
        }
    }
}
