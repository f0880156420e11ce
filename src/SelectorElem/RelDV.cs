using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElveBex.DraroTro;

namespace ElveBex.SelectorElem
{
    /// <summary>
    /// Editor of a RELATION selection rule: the attribute whose value is compared (ArgInd and
    /// ArgCode) and what it is compared with, either a list of codes (Values) or a saved
    /// selection of the dictionary the attribute refers to (SelCode), as MShSelection.limit reads
    /// them. For an attribute that refers to a dictionary the codes are picked from that
    /// dictionary, otherwise they are typed one per line. Every change raises OnUpdate.
    /// </summary>
    public class RelDV : UserControl
    {
        private MShFullModel FModel;
        private MShDictionary Dic;
        private MShDictionary RelDic;
        private SelectionRule Rule;
        private bool IsEvent = false;

        public event Action OnUpdate = () => { };

        private Label AttrLabel;
        private ComboBox AttrComboBox;
        private RadioButton ValuesRadioButton;
        private RadioButton SavedSelRadioButton;
        private ComboBox SavedSelComboBox;
        private ListDV ValuesListDV;
        private TextBox ValuesTextBox;

        public RelDV()
        {
            InitializeComponent();
        }

        public void SetRelDV(MShFullModel FModel, string DicCode, SelectionRule Rl)
        {
            this.FModel = FModel;
            Rule = Rl;
            if (Rl == null || DicCode == null || !FModel.Model.Dictionaries.TryGetValue(DicCode, out Dic)) return;

            IsEvent = false;
            try
            {
                AttrComboBox.Items.Clear();
                AttrComboBox.Items.AddRange(Dic.AttrList.ToArray());
                AttrComboBox.DisplayMember = "ObjName";
                // ArgCode wins over ArgInd, as in MShSelection.limit.
                int attrInd = Rl.ArgCode != null ? Dic.AttrList.FindIndex(a => Rl.ArgCode.Equals(a.ObjCode)) : Rl.ArgInd;
                if (attrInd >= Dic.AttrList.Count) attrInd = -1;
                AttrComboBox.SelectedIndex = attrInd;
                if (Rl.SelCode != null && Rl.Values == null) SavedSelRadioButton.Checked = true;
                else ValuesRadioButton.Checked = true;
                ArgumentControlsSet();
            }
            finally
            {
                IsEvent = true;
            }
        }

        /// <summary>
        /// Fills the argument controls for the chosen attribute from the rule.
        /// </summary>
        private void ArgumentControlsSet()
        {
            MShObjectAttributeHierarchy attr = AttrComboBox.SelectedItem as MShObjectAttributeHierarchy;
            RelDic = null;
            if (attr != null && !string.IsNullOrEmpty(attr.DicCode))
                FModel.Model.Dictionaries.TryGetValue(attr.DicCode, out RelDic);

            SavedSelComboBox.Items.Clear();
            if (RelDic != null) SavedSelComboBox.Items.AddRange(RelDic.SavedSelection.ToArray());
            SavedSelComboBox.DisplayMember = "ObjName";
            SavedSelComboBox.SelectedIndex = RelDic == null || Rule.SelCode == null ? -1 : RelDic.SavedSelection.FindIndex(s => s.ObjCode.Equals(Rule.SelCode));
            SavedSelRadioButton.Enabled = RelDic != null;

            ValuesListDV.Visible = RelDic != null;
            ValuesTextBox.Visible = RelDic == null;
            if (RelDic != null)
            {
                if (Rule.Values == null && ValuesRadioButton.Checked) Rule.Values = new List<string>();
                ValuesListDV.SetDVList(FModel, RelDic.ObjCode, null, Rule.Values ?? new List<string>());
            }
            else
                ValuesTextBox.Text = Rule.Values == null ? string.Empty : string.Join(Environment.NewLine, Rule.Values);
            SavedSelComboBox.Enabled = SavedSelRadioButton.Checked;
            ValuesListDV.Enabled = ValuesTextBox.Enabled = ValuesRadioButton.Checked;
        }

        private void AttrComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (!IsEvent || Rule == null) return;
            MShObjectAttributeHierarchy attr = AttrComboBox.SelectedItem as MShObjectAttributeHierarchy;
            Rule.ArgInd = AttrComboBox.SelectedIndex;
            Rule.ArgCode = attr == null ? null : attr.ObjCode;
            // Codes of another attribute mean nothing for this one; the new attribute starts with
            // an empty list of values.
            Rule.Values = new List<string>();
            Rule.SelCode = null;
            IsEvent = false;
            try
            {
                ValuesRadioButton.Checked = true;
                ArgumentControlsSet();
            }
            finally
            {
                IsEvent = true;
            }
            OnUpdate();
        }

        private void ArgumentRadioButton_CheckedChanged(object sender, EventArgs e)
        {
            if (!IsEvent || Rule == null || !((RadioButton)sender).Checked) return;
            if (sender == ValuesRadioButton)
            {
                Rule.SelCode = null;
                Rule.Values = new List<string>();
            }
            else
            {
                Rule.Values = null;
                Rule.SelCode = SavedSelComboBox.SelectedItem == null ? null : ((MShSelection)SavedSelComboBox.SelectedItem).ObjCode;
            }
            IsEvent = false;
            try
            {
                ArgumentControlsSet();
            }
            finally
            {
                IsEvent = true;
            }
            OnUpdate();
        }

        private void SavedSelComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (!IsEvent || Rule == null || !SavedSelRadioButton.Checked) return;
            Rule.SelCode = SavedSelComboBox.SelectedItem == null ? null : ((MShSelection)SavedSelComboBox.SelectedItem).ObjCode;
            OnUpdate();
        }

        private void ValuesListDV_OnUpdate(List<string> Values)
        {
            if (!IsEvent || Rule == null || !ValuesRadioButton.Checked) return;
            Rule.Values = Values;
            OnUpdate();
        }

        private void ValuesTextBox_Validated(object sender, EventArgs e)
        {
            if (!IsEvent || Rule == null || !ValuesRadioButton.Checked) return;
            Rule.Values = ValuesTextBox.Lines.Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            OnUpdate();
        }

        private void InitializeComponent()
        {
            AttrLabel = new Label();
            AttrComboBox = new ComboBox();
            ValuesRadioButton = new RadioButton();
            SavedSelRadioButton = new RadioButton();
            SavedSelComboBox = new ComboBox();
            ValuesListDV = new ListDV();
            ValuesTextBox = new TextBox();
            SuspendLayout();

            AttrLabel.Text = "Атрибут";
            AttrLabel.AutoSize = true;
            AttrLabel.Dock = DockStyle.Top;
            AttrLabel.Name = "AttrLabel";
            AttrComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            AttrComboBox.Dock = DockStyle.Top;
            AttrComboBox.Name = "AttrComboBox";
            AttrComboBox.SelectedIndexChanged += AttrComboBox_SelectedIndexChanged;
            ValuesRadioButton.Text = "Значения атрибута из списка";
            ValuesRadioButton.Dock = DockStyle.Top;
            ValuesRadioButton.Name = "ValuesRadioButton";
            ValuesRadioButton.CheckedChanged += ArgumentRadioButton_CheckedChanged;
            SavedSelRadioButton.Text = "Значения атрибута из сохраненного отбора";
            SavedSelRadioButton.Dock = DockStyle.Top;
            SavedSelRadioButton.Name = "SavedSelRadioButton";
            SavedSelRadioButton.CheckedChanged += ArgumentRadioButton_CheckedChanged;
            SavedSelComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            SavedSelComboBox.Dock = DockStyle.Top;
            SavedSelComboBox.Name = "SavedSelComboBox";
            SavedSelComboBox.SelectedIndexChanged += SavedSelComboBox_SelectedIndexChanged;
            ValuesListDV.Dock = DockStyle.Fill;
            ValuesListDV.Name = "ValuesListDV";
            ValuesListDV.OnUpdate += ValuesListDV_OnUpdate;
            ValuesTextBox.Dock = DockStyle.Fill;
            ValuesTextBox.Multiline = true;
            ValuesTextBox.ScrollBars = ScrollBars.Vertical;
            ValuesTextBox.Name = "ValuesTextBox";
            ValuesTextBox.Validated += ValuesTextBox_Validated;

            Controls.Add(ValuesListDV);
            Controls.Add(ValuesTextBox);
            Controls.Add(SavedSelComboBox);
            Controls.Add(SavedSelRadioButton);
            Controls.Add(ValuesRadioButton);
            Controls.Add(AttrComboBox);
            Controls.Add(AttrLabel);
            Name = "RelDV";
            Size = new Size(426, 436);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
