/*
 * Holds two condition rows built in the designer, and binds both operator combo boxes to the
 * shared operation list once SetAttrConditions gets a rule and a dictionary code found in Model;
 * call SetModel first when another model should be searched.
 */
using System;
using System.Data;
using System.Windows.Forms;
using ElveBex.DraroTro;

namespace ElveBex.SelectorElem
{
    public partial class AttrConditions : UserControl
    {
        /// <summary>
        /// Starts as the add-in's repository model until SetModel replaces it.
        /// </summary>
        private ZenviVoModel Model = Globals.ThisAddIn.RepositoryDev.Model;
        private ZenviVoDictionary Dic;
        private SelectionRule Rule;
        public event Action OnUpdate = () => { };
        public AttrConditions()
        {
            InitializeComponent();
        }

        public void SetModel(ZenviVoModel Mdl)
        {
            Model = Mdl;
        }

        public void SetAttrConditions(string DicCode, SelectionRule Rl)
        {
            // A null rule changes nothing, but a missing code still sets Dic to null through
            // TryGetValue.
            if (Rl != null && Model.Dictionaries.TryGetValue(DicCode, out Dic))
            {
                Rule = Rl;
                Cond1OperComboBox.DataSource = ZENVIVOFixesValues.ExprOperationList;
                Cond1OperComboBox.ValueMember = "ObjCode";
                Cond1OperComboBox.DisplayMember = "ObjName";
                Cond2OperComboBox.DataSource = ZENVIVOFixesValues.ExprOperationList;
                Cond2OperComboBox.ValueMember = "ObjCode";
                Cond2OperComboBox.DisplayMember = "ObjName";
            }
        }
    }
}
