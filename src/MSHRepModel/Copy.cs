/*
 * Edits MeasCopy, made with Clone() from the profile passed in, or new when none is passed.
 * Measure pairs and dictionary rows are written to MeasCopy while the user edits them; the check
 * boxes and the calculation mode are written only on OK. MeasListView and DicsListView show
 * MeasSender_MeasReceiver and DicSender_DicReciever row for row, so a list index is a profile
 * index. IsEvent is false while code fills the controls, so their change handlers do not write
 * back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElveBex.DraroTro;
using ElveBex.Properties;

namespace ElveBex.MSHRepModel
{
    /// <summary>
    /// Диалог профиля копирования действия Copy. Открывается по имени из MShGnOperationsRegistrar
    /// (RequestMeasCopyFromCopyDialog) с репозиторием и профилем объекта (может быть null) и правит его копию:
    /// пары показателей отправителя и получателя (выбираются в деревьях MeasTreeView; их области - области профиля),
    /// соответствие справочников областей (DicSender_DicReciever) и режимы копирования.
    /// После OK (DialogResult.OK) MeasCopy - настроенный профиль.
    /// </summary>
    public class Copy : Form
    {
        public MshMeasCopy MeasCopy { get; private set; }

        private readonly MShFullModel FModel;
        /// <summary>
        /// True only once the constructor has filled the controls.
        /// </summary>
        private bool IsEvent = false;
        private ElveBex.ZENVIVOData.MeasTreeView SndTreeView, RecTreeView;
        private Button AddButton, RemoveButton, OkButton, CancelButton2;
        private ListView MeasListView, DicsListView;
        private ComboBox RecDicComboBox, TransformComboBox;
        private NumericUpDown ParamNumericUpDown, CalcModeNumericUpDown;
        private CheckBox OnLineCheckBox, SndRefreshCheckBox, RecRefreshCheckBox, RecClearCheckBox;

        public Copy(MShFullModel FModel, MshMeasCopy MeasCopy)
        {
            this.FModel = FModel;
            this.MeasCopy = MeasCopy == null ? new MshMeasCopy() : MeasCopy.Clone();
            InitializeComponent();
            SndTreeView.MeasTreeViewSet(FModel, FModel.Model.GetGnDescendants(new List<string> { Settings.Default.ModelCode }, false), true);
            RecTreeView.MeasTreeViewSet(FModel, FModel.Model.GetGnDescendants(new List<string> { Settings.Default.ModelCode }, false), true);
            TransformComboBox.DisplayMember = "ObjName";
            TransformComboBox.DataSource = MSHFixesValues.CopyDimTransformation;
            RecDicComboBox.DisplayMember = "ObjName";
            OnLineCheckBox.Checked = this.MeasCopy.IsOnLineCopy;
            SndRefreshCheckBox.Checked = this.MeasCopy.IsAreaSenderObjDataRefresh;
            RecRefreshCheckBox.Checked = this.MeasCopy.IsAreaReceiverObjDataRefresh;
            RecClearCheckBox.Checked = this.MeasCopy.IsDataReceiverClear;
            // The up-down allows only 0-3 and rejects other values, so 5 becomes 3 and -1 becomes
            // 0.
            CalcModeNumericUpDown.Value = Math.Max(0, Math.Min(3, this.MeasCopy.ShtCalcMode));
            MeasRefresh();
            DicsRefresh();
            IsEvent = true;
        }

        private string MeasText(string MeasCode)
        {
            // A code that is not found among the measures is shown as it is.
            MShDicValue meas = FModel.Model.Measures.Values.Find(m => m.ValCode.Equals(MeasCode));
            return meas == null ? MeasCode : meas.AttrVals[6] + " - " + meas.AttrVals[1];
        }

        /// <summary>
        /// Null shows as empty text; an unknown code shows as the code.
        /// </summary>
        private string DicText(string DicCode) =>
            DicCode == null ? "" : FModel.Model.Dictionaries.TryGetValue(DicCode, out MShDictionary dic) ? dic.ObjName : DicCode;

        /// <summary>Справочники области без показателей.</summary>
        private List<string> Dims(string AreaCode)
        {
            // A null or unknown area gives no dictionaries, and the measures dictionary is always
            // left out.
            int areaId = AreaCode == null ? -1 : FModel.Model.GetGnIdByCode(AreaCode);
            return areaId < 0 ? new List<string>() : FModel.Model.GetDimListAreaGn(areaId).Where(d => !d.Equals(Settings.Default.MeasuresCode)).ToList();
        }

        private void MeasRefresh()
        {
            MeasListView.Items.Clear();
            foreach ((string snd, string rec) in MeasCopy.MeasSender_MeasReceiver)
                MeasListView.Items.Add(new ListViewItem(new[] { MeasText(snd), MeasText(rec) }));
        }

        private void DicsRefresh()
        {
            // Rows get their checks while IsEvent is false, so DicsListView_ItemChecked does not
            // write them back.
            IsEvent = false;
            DicsListView.Items.Clear();
            foreach (var dsr in MeasCopy.DicSender_DicReciever)
                DicsListView.Items.Add(new ListViewItem(new[] { DicText(dsr.Item2), DicText(dsr.Item3),
                    MSHFixesValues.CopyDimTransformation.Find(t => t.ObjCode == dsr.Item4)?.ObjName, Convert.ToString(dsr.Item5) }) { Checked = dsr.Item1 });
            IsEvent = true;
        }

        /// <summary>
        /// Новая пара областей: справочник отправителя сопоставлен тому же справочнику получателя (без преобразования),
        /// прочие справочники обеих областей - строками без пары.
        /// </summary>
        private void DicsSet()
        {
            // Sender [A, B] and receiver [B, C] give the rows (unchecked, A, none), (checked, B,
            // B) and (unchecked, none, C), each with transformation "0" and parameter 0.
            List<string> snd = Dims(MeasCopy.AreaCodeSender), rec = Dims(MeasCopy.AreaCodeReceiver);
            MeasCopy.DicSender_DicReciever = snd.Select(d => (rec.Contains(d), d, rec.Contains(d) ? d : null, "0", 0, (MShSelection)null, (MShSelection)null))
                .Concat(rec.Where(d => !snd.Contains(d)).Select(d => (false, (string)null, d, "0", 0, (MShSelection)null, (MShSelection)null))).ToList();
            DicsRefresh();
        }

        private void AddButton_Click(object sender, EventArgs e)
        {
            MShDicValue snd = SndTreeView.GetMeasDV(), rec = RecTreeView.GetMeasDV();
            if (snd == null || rec == null)
            {
                MShMessage.MShError(7020, "Необходимо выбрать переменную", "ERROR");
                return;
            }
            // у профиля одна область отправителя и одна получателя: показатели других областей начинают профиль заново
            string sndArea = Convert.ToString(snd.AttrVals[2]), recArea = Convert.ToString(rec.AttrVals[2]);
            // A change of either area drops all pairs and rebuilds the dictionary rows for the new
            // areas.
            if (sndArea != MeasCopy.AreaCodeSender || recArea != MeasCopy.AreaCodeReceiver)
            {
                MeasCopy.AreaCodeSender = sndArea;
                MeasCopy.AreaCodeReceiver = recArea;
                MeasCopy.MeasSender_MeasReceiver.Clear();
                DicsSet();
            }
            // Each sender measure has one receiver: adding M1→R2 after M1→R1 leaves only (M1, R2).
            MeasCopy.MeasSender_MeasReceiver.RemoveAll(m => m.Item1 == snd.ValCode);
            MeasCopy.MeasSender_MeasReceiver.Add((snd.ValCode, rec.ValCode));
            MeasRefresh();
        }

        private void RemoveButton_Click(object sender, EventArgs e)
        {
            if (MeasListView.SelectedIndices.Count == 0) return;
            // The list allows one selection, and its index is the pair's index.
            MeasCopy.MeasSender_MeasReceiver.RemoveAt(MeasListView.SelectedIndices[0]);
            MeasRefresh();
        }

        private void DicsListView_SelectedIndexChanged(object sender, EventArgs e)
        {
            bool isRow = DicsListView.SelectedIndices.Count > 0;
            RecDicComboBox.Enabled = TransformComboBox.Enabled = ParamNumericUpDown.Enabled = isRow;
            if (!isRow) return;
            var dsr = MeasCopy.DicSender_DicReciever[DicsListView.SelectedIndices[0]];
            IsEvent = false;
            // The blank first item stands for no receiver. A receiver code that is missing from
            // the area also selects it, through Math.Max(0, -1).
            RecDicComboBox.DataSource = new[] { new MShObject { ObjName = "" } }
                .Concat(Dims(MeasCopy.AreaCodeReceiver).Select(d => new MShObject { ObjCode = d, ObjName = DicText(d) })).ToList();
            RecDicComboBox.SelectedIndex = Math.Max(0, ((List<MShObject>)RecDicComboBox.DataSource).FindIndex(o => o.ObjCode == dsr.Item3));
            TransformComboBox.SelectedIndex = Math.Max(0, MSHFixesValues.CopyDimTransformation.FindIndex(t => t.ObjCode == dsr.Item4));
            ParamNumericUpDown.Value = Math.Max(0, dsr.Item5);
            IsEvent = true;
        }

        /// <summary>Получатель, преобразование и его параметр (номер атрибута/иерархии с 1) выбранной строки справочников.</summary>
        private void DicEdit_Changed(object sender, EventArgs e)
        {
            if (!IsEvent || DicsListView.SelectedIndices.Count == 0) return;
            int i = DicsListView.SelectedIndices[0];
            var dsr = MeasCopy.DicSender_DicReciever[i];
            // Only the receiver, transformation and parameter are replaced; the check flag and
            // both selections are kept. A blank receiver gives null, and no transformation gives
            // "0".
            MeasCopy.DicSender_DicReciever[i] = (dsr.Item1, dsr.Item2, ((MShObject)RecDicComboBox.SelectedItem)?.ObjCode,
                ((MShObject)TransformComboBox.SelectedItem)?.ObjCode ?? "0", (int)ParamNumericUpDown.Value, dsr.Item6, dsr.Item7);
            // Rebuilding the rows drops the selection, so row i is selected again to keep editing
            // on it.
            DicsRefresh();
            DicsListView.Items[i].Selected = true;
        }

        private void DicsListView_ItemChecked(object sender, ItemCheckedEventArgs e)
        {
            if (!IsEvent) return;
            // The list holds value tuples, so a changed entry is written back whole.
            var dsr = MeasCopy.DicSender_DicReciever[e.Item.Index];
            MeasCopy.DicSender_DicReciever[e.Item.Index] = (e.Item.Checked, dsr.Item2, dsr.Item3, dsr.Item4, dsr.Item5, dsr.Item6, dsr.Item7);
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            // The pairs and dictionary rows are already in MeasCopy; only these options are
            // written here.
            MeasCopy.IsOnLineCopy = OnLineCheckBox.Checked;
            MeasCopy.IsAreaSenderObjDataRefresh = SndRefreshCheckBox.Checked;
            MeasCopy.IsAreaReceiverObjDataRefresh = RecRefreshCheckBox.Checked;
            MeasCopy.IsDataReceiverClear = RecClearCheckBox.Checked;
            MeasCopy.ShtCalcMode = (int)CalcModeNumericUpDown.Value;
            DialogResult = DialogResult.OK;
            Close();
        }

        private static GroupBox Group(string Text, DockStyle Dock, int Height, params Control[] Controls)
        {
            var group = new GroupBox { Text = Text, Dock = Dock, Height = Height };
            group.Controls.AddRange(Controls);
            return group;
        }

        private static ListView List(string Name, params (string, int)[] Columns)
        {
            var list = new ListView { Name = Name, Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true, HideSelection = false, MultiSelect = false };
            foreach ((string text, int width) in Columns) list.Columns.Add(text, width);
            return list;
        }

        /// <summary>
        /// The middle column of the tree row is fixed at 112 pixels for the Add button, and the two
        /// trees share the rest equally.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            SndTreeView = new ElveBex.ZENVIVOData.MeasTreeView { Name = "SndTreeView", Dock = DockStyle.Fill, HideSelection = false };
            RecTreeView = new ElveBex.ZENVIVOData.MeasTreeView { Name = "RecTreeView", Dock = DockStyle.Fill, HideSelection = false };
            AddButton = new Button { Name = "AddButton", Text = "Добавить >", Size = new Size(100, 26), Location = new Point(5, 120) };
            AddButton.Click += AddButton_Click;
            var trees = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1 };
            trees.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            trees.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112));
            trees.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            trees.Controls.Add(Group("Отправитель: показатель", DockStyle.Fill, 0, SndTreeView), 0, 0);
            trees.Controls.Add(AddButton, 1, 0);
            trees.Controls.Add(Group("Получатель: показатель", DockStyle.Fill, 0, RecTreeView), 2, 0);

            MeasListView = List("MeasListView", ("Отправитель", 400), ("Получатель", 400));
            RemoveButton = new Button { Name = "RemoveButton", Text = "Удалить", Dock = DockStyle.Right, Width = 90 };
            RemoveButton.Click += RemoveButton_Click;
            GroupBox measGroup = Group("Показатели: отправитель - получатель", DockStyle.Bottom, 150, MeasListView, RemoveButton);

            DicsListView = List("DicsListView", ("Справочник отправителя", 250), ("Справочник получателя", 250), ("Преобразование", 200), ("Параметр", 80));
            DicsListView.CheckBoxes = true;
            DicsListView.SelectedIndexChanged += DicsListView_SelectedIndexChanged;
            DicsListView.ItemChecked += DicsListView_ItemChecked;
            RecDicComboBox = new ComboBox { Name = "RecDicComboBox", DropDownStyle = ComboBoxStyle.DropDownList, Width = 220, Enabled = false };
            TransformComboBox = new ComboBox { Name = "TransformComboBox", DropDownStyle = ComboBoxStyle.DropDownList, Width = 220, Enabled = false };
            ParamNumericUpDown = new NumericUpDown { Name = "ParamNumericUpDown", Width = 60, Maximum = 99, Enabled = false };
            RecDicComboBox.SelectedIndexChanged += DicEdit_Changed;
            TransformComboBox.SelectedIndexChanged += DicEdit_Changed;
            ParamNumericUpDown.ValueChanged += DicEdit_Changed;
            var dicEdit = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 30 };
            dicEdit.Controls.AddRange(new Control[] { new Label { Text = "Получатель:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, RecDicComboBox,
                new Label { Text = "Преобразование:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, TransformComboBox,
                new Label { Text = "Параметр:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, ParamNumericUpDown });
            GroupBox dicsGroup = Group("Справочники", DockStyle.Bottom, 170, DicsListView, dicEdit);

            OnLineCheckBox = new CheckBox { Name = "OnLineCheckBox", Text = "Копировать в открытые книги (иначе - файлом обмена)", AutoSize = true };
            SndRefreshCheckBox = new CheckBox { Name = "SndRefreshCheckBox", Text = "Перечитать данные отправителя", AutoSize = true };
            RecRefreshCheckBox = new CheckBox { Name = "RecRefreshCheckBox", Text = "Пересчитать получателя", AutoSize = true };
            RecClearCheckBox = new CheckBox { Name = "RecClearCheckBox", Text = "Очистить данные получателя", AutoSize = true };
            CalcModeNumericUpDown = new NumericUpDown { Name = "CalcModeNumericUpDown", Width = 50, Maximum = 3 };
            var options = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56 };
            options.Controls.AddRange(new Control[] { OnLineCheckBox, SndRefreshCheckBox, RecRefreshCheckBox, RecClearCheckBox,
                new Label { Text = "Режим расчета листов (0-3):", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, CalcModeNumericUpDown });

            OkButton = new Button { Name = "OkButton", Text = "OK", Size = new Size(90, 26) };
            OkButton.Click += OkButton_Click;
            CancelButton2 = new Button { Name = "CancelButton2", Text = "Отмена", Size = new Size(90, 26), DialogResult = DialogResult.Cancel };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 38, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
            buttons.Controls.AddRange(new Control[] { CancelButton2, OkButton });

            // порядок добавления - порядок раскладки: кнопки внизу, над ними режимы, справочники, показатели; деревья - остальное
            Controls.AddRange(new Control[] { trees, measGroup, dicsGroup, options, buttons });
            AcceptButton = OkButton;
            CancelButton = CancelButton2;
            ClientSize = new Size(980, 760);
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Профиль копирования";
            Name = "Copy";
            ResumeLayout(false);
        }
    }
}
