using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElveBex.DraroTro;

namespace ElveBex.SelectorElem
{
    /// <summary>
    /// Editor of a hierarchical selection rule (HIERARCHY, PARENTS, CHILDS, ANCESTORS,
    /// DESCENDANTS, TOPANCESTORS, BOTTOMDESCENDANTS). It writes straight into the rule: HierCode,
    /// and in the parameter group IsIcl, SortAD and the argument of the rule. The argument is
    /// either the result of the previous rules (Values and SelCode null), a list of values
    /// (Values) or a saved selection of the dictionary (SelCode), as MShSelection.limit reads them.
    /// Every change raises OnUpdate.
    /// </summary>
    public class HierDV : UserControl
    {
        private MShFullModel FModel;
        private MShDictionary Dic;
        private SelectionRule Rule;
        /// <summary>
        /// Stays false while SetHierDV fills the controls, so the change events this fires neither
        /// write into the rule nor raise OnUpdate.
        /// </summary>
        private bool IsEvent = false;

        public event Action OnUpdate = () => { };

        private Label HierLabel;
        private ComboBox HierComboBox;
        private GroupBox ParameterGroupBox;
        private CheckBox IsIclCheckBox;
        private CheckBox SortDescCheckBox;
        private RadioButton PrevResultRadioButton;
        private RadioButton ValuesRadioButton;
        private RadioButton SavedSelRadioButton;
        private ComboBox SavedSelComboBox;
        private ListDV ValuesListDV;

        public HierDV()
        {
            InitializeComponent();
        }

        public void SetHierDV(MShFullModel FModel, string DicCode, SelectionRule Rl)
        {
            this.FModel = FModel;
            Rule = Rl;
            // On a null rule, a null code or an unknown dictionary, the controls keep their
            // previous content.
            if (Rl == null || DicCode == null || !FModel.Model.Dictionaries.TryGetValue(DicCode, out Dic)) return;

            IsEvent = false;
            try
            {
                HierComboBox.Items.Clear();
                HierComboBox.Items.AddRange(Dic.HierList.ToArray());
                HierComboBox.DisplayMember = "ObjName";
                int hierInd = Rl.HierCode == null ? -1 : Dic.HierList.FindIndex(h => h.ObjCode.Equals(Rl.HierCode));
                // A rule without a known hierarchy takes the first one of the dictionary.
                if (hierInd < 0 && Dic.HierList.Count > 0)
                {
                    hierInd = 0;
                    Rl.HierCode = Dic.HierList[0].ObjCode;
                }
                // Index -1 leaves the box empty when the dictionary has no hierarchies.
                HierComboBox.SelectedIndex = hierInd;

                SavedSelComboBox.Items.Clear();
                SavedSelComboBox.Items.AddRange(Dic.SavedSelection.ToArray());
                SavedSelComboBox.DisplayMember = "ObjName";
                SavedSelComboBox.SelectedIndex = Rl.SelCode == null ? -1 : Dic.SavedSelection.FindIndex(s => s.ObjCode.Equals(Rl.SelCode));

                IsIclCheckBox.Checked = Rl.IsIcl;
                // Any SortAD other than 'D' shows as ascending.
                SortDescCheckBox.Checked = Rl.SortAD == 'D';

                // Values take precedence over SelCode, so a rule carrying both shows as a value
                // list.
                if (Rl.Values != null) ValuesRadioButton.Checked = true;
                else if (Rl.SelCode != null) SavedSelRadioButton.Checked = true;
                else PrevResultRadioButton.Checked = true;
                // The list editor is always loaded, empty when Values is null, so it is ready if
                // the user switches to values.
                ValuesListDV.SetDVList(FModel, DicCode, Rl.HierCode, Rl.Values ?? new List<string>());
                ArgumentControlsEnable();
            }
            finally
            {
                IsEvent = true;
            }
        }

        public void ParameterGroupBoxEnable(bool Enable)
        {
            ParameterGroupBox.Enabled = Enable;
        }

        private void ArgumentControlsEnable()
        {
            SavedSelComboBox.Enabled = SavedSelRadioButton.Checked;
            ValuesListDV.Enabled = ValuesRadioButton.Checked;
        }

        private void HierComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (!IsEvent || Rule == null || HierComboBox.SelectedItem == null) return;
            Rule.HierCode = ((MShObjectAttributeHierarchy)HierComboBox.SelectedItem).ObjCode;
            OnUpdate();
        }

        private void ParameterCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            if (!IsEvent || Rule == null) return;
            Rule.IsIcl = IsIclCheckBox.Checked;
            // Both check boxes share this handler, so either change rewrites both fields.
            Rule.SortAD = SortDescCheckBox.Checked ? 'D' : 'A';
            OnUpdate();
        }

        private void ArgumentRadioButton_CheckedChanged(object sender, EventArgs e)
        {
            // CheckedChanged fires for the button losing the check too. Only the newly checked one
            // acts, so one switch raises OnUpdate once.
            if (!IsEvent || Rule == null || !((RadioButton)sender).Checked) return;
            ArgumentControlsEnable();
            if (sender == ValuesRadioButton)
            {
                Rule.SelCode = null;
                // A non-null Values is what marks the argument as a value list, even when it is
                // empty.
                if (Rule.Values == null) Rule.Values = new List<string>();
                ValuesListDV.SetDVList(FModel, Dic.ObjCode, Rule.HierCode, Rule.Values);
            }
            else if (sender == SavedSelRadioButton)
            {
                Rule.Values = null;
                // With no selection chosen, SelCode stays null and the rule reads as using the
                // previous result until one is picked.
                Rule.SelCode = SavedSelComboBox.SelectedItem == null ? null : ((MShSelection)SavedSelComboBox.SelectedItem).ObjCode;
            }
            else
            {
                Rule.Values = null;
                Rule.SelCode = null;
            }
            OnUpdate();
        }

        private void SavedSelComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Picks made while another argument is chosen are not stored.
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

        /// <summary>
        /// Docked controls are added bottom-up. The last added docks first, so the fill control
        /// goes in first and the label last.
        /// </summary>
        private void InitializeComponent()
        {
            HierLabel = new Label();
            HierComboBox = new ComboBox();
            ParameterGroupBox = new GroupBox();
            IsIclCheckBox = new CheckBox();
            SortDescCheckBox = new CheckBox();
            PrevResultRadioButton = new RadioButton();
            ValuesRadioButton = new RadioButton();
            SavedSelRadioButton = new RadioButton();
            SavedSelComboBox = new ComboBox();
            ValuesListDV = new ListDV();
            ParameterGroupBox.SuspendLayout();
            SuspendLayout();

            HierLabel.Text = "Иерархия";
            HierLabel.AutoSize = true;
            HierLabel.Dock = DockStyle.Top;
            HierLabel.Name = "HierLabel";
            HierComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            HierComboBox.Dock = DockStyle.Top;
            HierComboBox.Name = "HierComboBox";
            HierComboBox.SelectedIndexChanged += HierComboBox_SelectedIndexChanged;

            IsIclCheckBox.Text = "Включая исходные значения";
            IsIclCheckBox.Dock = DockStyle.Top;
            IsIclCheckBox.Name = "IsIclCheckBox";
            IsIclCheckBox.CheckedChanged += ParameterCheckBox_CheckedChanged;
            SortDescCheckBox.Text = "Сортировка по убыванию";
            SortDescCheckBox.Dock = DockStyle.Top;
            SortDescCheckBox.Name = "SortDescCheckBox";
            SortDescCheckBox.CheckedChanged += ParameterCheckBox_CheckedChanged;
            PrevResultRadioButton.Text = "От результата предыдущих правил";
            PrevResultRadioButton.Dock = DockStyle.Top;
            PrevResultRadioButton.Name = "PrevResultRadioButton";
            PrevResultRadioButton.CheckedChanged += ArgumentRadioButton_CheckedChanged;
            ValuesRadioButton.Text = "От значений списка";
            ValuesRadioButton.Dock = DockStyle.Top;
            ValuesRadioButton.Name = "ValuesRadioButton";
            ValuesRadioButton.CheckedChanged += ArgumentRadioButton_CheckedChanged;
            SavedSelRadioButton.Text = "От сохраненного отбора";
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

            ParameterGroupBox.Text = "Параметры";
            ParameterGroupBox.Dock = DockStyle.Fill;
            ParameterGroupBox.Name = "ParameterGroupBox";
            ParameterGroupBox.Controls.Add(ValuesListDV);
            ParameterGroupBox.Controls.Add(SavedSelComboBox);
            ParameterGroupBox.Controls.Add(SavedSelRadioButton);
            ParameterGroupBox.Controls.Add(ValuesRadioButton);
            ParameterGroupBox.Controls.Add(PrevResultRadioButton);
            ParameterGroupBox.Controls.Add(SortDescCheckBox);
            ParameterGroupBox.Controls.Add(IsIclCheckBox);

            Controls.Add(ParameterGroupBox);
            Controls.Add(HierComboBox);
            Controls.Add(HierLabel);
            Name = "HierDV";
            Size = new Size(426, 436);
            ParameterGroupBox.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
