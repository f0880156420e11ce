/*
 * Lists the model's preset formulas in a list box and lets the user add new ones. Constructing the
 * form binds the list and then sets the enabled state of the editing controls. Adding a formula
 * writes it straight into FModel.Model.ComFormulas before the list is rebuilt, so the change lives
 * in the shared model rather than in a form-local copy.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using ElveBex.DraroTro;

namespace ElveBex.ZENVIVOData
{
  public partial class ComFormulas : Form
  {
    bool IsEventOff = false;
    ZenviVoFullModel FModel;
    ZENVIVOComFormula CmFrml;

    public ComFormulas(ZenviVoFullModel FModel)
    {
      InitializeComponent();
      ComFormulas_Init(FModel);

      SetEnabled();
    }

    private void ComFormulas_Init(ZenviVoFullModel FModel)
    {
      this.FModel=FModel;
      // The list is sorted by FormulaIdent as strings, so "Идентификатор 10" comes before
      // "Идентификатор 2".
      FormulasListBox.DataSource = FModel.Model.ComFormulas.Select(f => (ZenviVoObject)f.Value).OrderBy(f => f.FormulaIdent).ToList();
      FormulasListBox.ValueMember = "FormulaIdent";
      FormulasListBox.DisplayMember = "IdentObjName";
    }

    private void EnterButton_Click(object sender, EventArgs e)
    {
      Close();
    }
    private void SetEnabled()
    {
      // With no selection, including an empty list, SelectedIndex is -1 and the name box and
      // expression editor are disabled.
      bool Status = FormulasListBox.SelectedIndex >= 0;
      DeleteButton.Enabled = Status;
      FormulaNameLabel.Enabled = Status;
      FormulaNameTextBox.Enabled = Status;
      FormulaExprDV.Enabled = Status;
    } 
  

    private void FormulasListBox_SelectedIndexChanged(object sender, EventArgs e)
    {
      SetEnabled();
    }

    private void AddButton_Click(object sender, EventArgs e)
    {
      IsEventOff = true;
      string Ident =null, Name=null;
      // The first free number wins: if 1 and 2 are taken, Ident becomes "Идентификатор 3" and Name
      // becomes "Новая формула 3". Ident is assigned inside the TryGetValue call.
      for (int i = 1; i < 999999; i++)
        if(!FModel.Model.ComFormulas.TryGetValue(Ident = "Идентификатор " + i.ToString(), out CmFrml))
        {
          Name = "Новая формула " + i.ToString();
          break;
        }

      CmFrml = new ZENVIVOComFormula() {ObjCode = Ident, ObjName = Name, FormulaIdent=Ident};

      FModel.Model.ComFormulas[Ident] = CmFrml;
      // Clearing DataSource first makes the list box drop the old list and bind to the rebuilt
      // one.
      FormulasListBox.DataSource =null;
      FormulasListBox.DataSource = FModel.Model.ComFormulas.Select(f => (ZenviVoObject)f.Value).OrderBy(f => f.FormulaIdent).ToList();
      FormulasListBox.ValueMember = "FormulaIdent";
      FormulasListBox.DisplayMember = "IdentObjName";

      // Selecting the new formula fires SelectedIndexChanged, which re-enables the editing
      // controls.
      FormulasListBox.SelectedItem = CmFrml;
      IsEventOff = false;
    }
  }
}
