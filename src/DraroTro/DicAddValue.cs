using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElveBex.Dictionary;

namespace ElveBex.DraroTro
{
    /// <summary>
    /// Добавление (IsAdd) или правка/удаление значений справочника измерения области.
    /// <para>Значения правятся в копии справочника таблицей DicValuesTable2 с параметрами показа
    /// DicSelFrm.DicAddValues. По "ОК" при наличии изменений значения переносятся в справочник модели,
    /// добавленные коды - в отбор измерения, и IsUpdate = true.</para>
    /// </summary>
    public class DicAddValue : Form
    {
        /// <summary>Справочник модели изменен</summary>
        public bool IsUpdate { get; private set; } = false;

        private readonly MShFullModel FModel;
        private readonly DicSelFrm DicSel;
        private readonly bool IsAdd;
        private readonly MShDictionary Dic;
        private readonly MShDictionary DicCopy;

        private DicValuesTable2 ValuesTable;
        private Button EnterButton;
        private Button CancelBtn;

        /// <summary>
        /// Редактор значений измерения области
        /// </summary>
        /// <param name="FModel">Модель</param>
        /// <param name="DicSel">Измерение оси области (отбор и параметры добавления значений)</param>
        /// <param name="IsAdd">Истина - добавление новых значений, ложь - правка и удаление значений отбора</param>
        public DicAddValue(MShFullModel FModel, DicSelFrm DicSel, bool IsAdd)
        {
            this.FModel = FModel;
            this.DicSel = DicSel;
            this.IsAdd = IsAdd;
            InitializeComponent();

            Dic = DicSel.GetDictionary(FModel);
            DicCopy = Dic.Clone();
            Text = (IsAdd ? "Добавление значений: " : "Изменение значений: ") + (Dic.ObjName ?? Dic.ObjCode);

            ValuesTable.DicValuesTable_FormatSet(FModel, DicCopy, DicSel.DicAddValues, false);
            List<int> DValInds = new List<int>();
            if (!IsAdd)
            {
                // The copy keeps the order of the values, so indices of the model dictionary fit it.
                MShSelection SelCopy = DicSel.Selection.Clone();
                SelCopy.limit(FModel, true);
                if (SelCopy.Status != null) DValInds = SelCopy.Status.Select(s => s.Item1).ToList();
            }
            ValuesTable.DicValuesTable_DVSet(DValInds);
            ValuesTable.AllowUserToAddRows = IsAdd;
            ValuesTable.AllowUserToDeleteRows = !IsAdd;
        }

        private void EnterButton_Click(object sender, EventArgs e)
        {
            ValuesTable.EndEdit();
            if (!ValuesTable.ValidateDictionaryHierarchies(out string ErrMessage))
            {
                MShMessage.MShError(7015, ErrMessage, "ERROR");
                return;
            }

            List<string> NewCodes = ValuesTable.NewValuesCode.ToList();
            if (NewCodes.Count > 0 || ValuesTable.OldValues.Count > 0)
            {
                Dic.Values = DicCopy.Values;
                Dic.CodeByRefKeyInit();
                // New values enter the dimension's selection unless it already takes all values.
                if (IsAdd && NewCodes.Count > 0 && DicSel.Selection != null && !DicSel.Selection.IsSelectionAll())
                    DicSel.Selection.Rules.Add(new SelectionRule { Action = "ADD", OperationType = "LIST", Values = NewCodes });
                IsUpdate = true;
            }
            DialogResult = DialogResult.OK;
            Close();
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            IsUpdate = false;
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void InitializeComponent()
        {
            ValuesTable = new DicValuesTable2
            {
                Location = new Point(12, 12),
                Size = new Size(760, 380),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize
            };
            EnterButton = new Button { Text = "ОК", Location = new Point(596, 402), Size = new Size(85, 27), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            EnterButton.Click += EnterButton_Click;
            CancelBtn = new Button { Text = "Отмена", Location = new Point(687, 402), Size = new Size(85, 27), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            CancelBtn.Click += CancelButton_Click;

            Controls.AddRange(new Control[] { ValuesTable, EnterButton, CancelBtn });
            CancelButton = CancelBtn;
            ClientSize = new Size(784, 441);
            MinimumSize = new Size(400, 250);
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
        }
    }
}
