using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElveBex.DraroTro;

namespace ElveBex.SelectorElem
{
    /// <summary>
    /// Диалог выбора значений справочника из отбора.
    /// <para>Показывает значения, которые дает отбор Sel, с отметками; отмеченные значения после "ОК"
    /// возвращаются в Selected (значения) и SelectedDicInd (индексы значений в справочнике).
    /// При отмене оба списка равны null.</para>
    /// </summary>
    public class SelectDV : Form
    {
        /// <summary>Выбранные значения (null - выбор отменен)</summary>
        public List<MShDicValue> Selected { get; private set; } = null;
        /// <summary>Индексы выбранных значений в справочнике (null - выбор отменен)</summary>
        public List<int> SelectedDicInd { get; private set; } = null;

        private readonly bool IsSingleSelect;
        private readonly List<(int DicInd, MShDicValue Value)> Items = new List<(int, MShDicValue)>();

        private CheckedListBox ValuesListBox;
        private Button AllButton;
        private Button NoneButton;
        private Button EnterButton;
        private Button CancelBtn;

        /// <summary>
        /// Диалог выбора значений
        /// </summary>
        /// <param name="FModel">Модель со справочником отбора</param>
        /// <param name="Sel">Отбор значений справочника (сам отбор не меняется)</param>
        /// <param name="HierInd">Индекс иерархии для показа уровней (отрицательный - без уровней)</param>
        /// <param name="IsShowCodes">Показывать коды значений перед наименованиями</param>
        /// <param name="IsSingleSelect">Можно отметить только одно значение</param>
        /// <param name="CheckedCodes">Коды значений, отмеченных при открытии</param>
        /// <param name="Title">Заголовок окна</param>
        public SelectDV(MShFullModel FModel, MShSelection Sel, int HierInd, bool IsShowCodes, bool IsSingleSelect, List<string> CheckedCodes = null, string Title = null)
        {
            this.IsSingleSelect = IsSingleSelect;
            InitializeComponent();
            SetTitle(Title ?? "Выбор значений");

            if (Sel != null && Sel.DicCode != null && FModel.Model.Dictionaries.TryGetValue(Sel.DicCode, out MShDictionary Dic))
            {
                // A copy of the selection is limited, so the caller's selection keeps its Status.
                MShSelection SelCopy = Sel.Clone();
                SelCopy.limit(FModel, true);
                List<(int, string)> Status = SelCopy.Status;
                if (Status != null)
                {
                    ValuesListBox.BeginUpdate();
                    foreach ((int ind, string code) in Status)
                    {
                        if (ind < 0 || ind >= Dic.Values.Count) continue;
                        MShDicValue dv = Dic.Values[ind];
                        Items.Add((ind, dv));
                        string text = IsShowCodes ? dv.ValCode + " - " + dv.ValName : (dv.ValName ?? dv.ValCode);
                        text = new string(' ', 4 * HierLevel(Dic, dv, HierInd)) + text;
                        ValuesListBox.Items.Add(text, CheckedCodes != null && CheckedCodes.Contains(dv.ValCode));
                    }
                    ValuesListBox.EndUpdate();
                }
            }
        }

        /// <summary>
        /// Задает заголовок окна
        /// </summary>
        public void SetTitle(string Title)
        {
            Text = Title;
        }

        /// <summary>
        /// Number of ancestors of the value in the hierarchy (0 without a hierarchy). A loop in the
        /// parent links stops the count at the number of values.
        /// </summary>
        private static int HierLevel(MShDictionary Dic, MShDicValue dv, int HierInd)
        {
            int level = 0;
            if (HierInd < 0) return level;
            MShDicValue cur = dv;
            while (cur != null && cur.HierLinks != null && HierInd < cur.HierLinks.Length && cur.HierLinks[HierInd].Item2 != null && level < Dic.Values.Count)
            {
                string parent = cur.HierLinks[HierInd].Item2;
                cur = Dic.Values.Find(v => parent.Equals(v.ValCode));
                if (cur != null) level++;
            }
            return level;
        }

        private void ValuesListBox_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            if (IsSingleSelect && e.NewValue == CheckState.Checked)
                foreach (int i in ValuesListBox.CheckedIndices.Cast<int>().ToList())
                    if (i != e.Index) ValuesListBox.SetItemChecked(i, false);
        }

        private void SetAllChecked(bool IsChecked)
        {
            for (int i = 0; i < ValuesListBox.Items.Count; i++)
                ValuesListBox.SetItemChecked(i, IsChecked);
        }

        private void EnterButton_Click(object sender, EventArgs e)
        {
            List<int> checkedItems = ValuesListBox.CheckedIndices.Cast<int>().OrderBy(i => i).ToList();
            Selected = checkedItems.Select(i => Items[i].Value).ToList();
            SelectedDicInd = checkedItems.Select(i => Items[i].DicInd).ToList();
            DialogResult = DialogResult.OK;
            Close();
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            Selected = null;
            SelectedDicInd = null;
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void InitializeComponent()
        {
            // the form has its size before the anchored controls are placed in it
            ClientSize = new Size(484, 401);
            MinimumSize = new Size(360, 250);
            ValuesListBox = new CheckedListBox
            {
                Location = new Point(12, 12),
                Size = new Size(460, 340),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                CheckOnClick = true,
                IntegralHeight = false
            };
            ValuesListBox.ItemCheck += ValuesListBox_ItemCheck;

            AllButton = new Button { Text = "Выбрать все", Location = new Point(12, 362), Size = new Size(100, 27), Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            AllButton.Click += (s, e) => SetAllChecked(true);
            AllButton.Enabled = !IsSingleSelect;
            NoneButton = new Button { Text = "Снять все", Location = new Point(118, 362), Size = new Size(100, 27), Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            NoneButton.Click += (s, e) => SetAllChecked(false);

            EnterButton = new Button { Text = "ОК", Location = new Point(296, 362), Size = new Size(85, 27), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            EnterButton.Click += EnterButton_Click;
            CancelBtn = new Button { Text = "Отмена", Location = new Point(387, 362), Size = new Size(85, 27), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            CancelBtn.Click += CancelButton_Click;

            Controls.AddRange(new Control[] { ValuesListBox, AllButton, NoneButton, EnterButton, CancelBtn });
            AcceptButton = EnterButton;
            CancelButton = CancelBtn;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
        }
    }
}
