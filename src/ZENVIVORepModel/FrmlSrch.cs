/*
 * Dialog that runs a formula search over the model passed to its constructor and jumps to a chosen
 * hit. The search button passes the trimmed text to FrmlSchLst.FrmlSchLstSet and shows any nonzero
 * error code. The go button takes the first selected row's index, reads the matching tuple from
 * FrmlSchLst.SchResult, and hands it to ModelPanel2.SelectFormula.
 */
using System;
using System.Windows.Forms;
using ElveBex.DraroTro;
namespace ElveBex.ZENVIVORepModel
{
    public partial class FrmlSrch : Form
    {
        /// <summary>
        /// Set once in the constructor and reused for every search.
        /// </summary>
        private ZenviVoFullModel FModel;
        ///==========================================================================
        /// <summary>
        ///         Конструктор
        /// </summary>
        public FrmlSrch(ZenviVoFullModel FModel)
        {
            InitializeComponent();
            this.FModel = FModel;
        }
        ///========================================================================================================
        private void CloseButton_Click(Object sender, EventArgs e)
        {
            this.Close();
        }
        ///=========================================================================================================
        /// <summary>
        ///     Выполнить поиск
        /// </summary>
        private void SrchButton_Click(object sender, EventArgs e)
        {
            int MError = 0;
            string ErrMessage = null;
            // Assigned only when the text box has non-blank text; the search call is made only in
            // that case.
            String SrchText;
            // Ввод строки для поиска
            if (this.SrchTextBox.Text != null && (SrchText = this.SrchTextBox.Text.Trim()).Length > 0)
                MError = FrmlSchLst.FrmlSchLstSet(this.FModel, SrchText, out ErrMessage);
            // Сообщение об ошибке
            if (MError != 0)
            {
                // A failed search shows the code and message and leaves the list as FrmlSchLstSet
                // left it.
                ZenviVoMessage.ZenviVoError(MError, ErrMessage, "ERROR");
                return;
            }
        }
        // 
        private void GoButton_Click(object sender, EventArgs e)
        {
            // Nothing happens unless the panel exists and at least one row is selected.
            if (Globals.ThisAddIn.ModelPanel2 != null && this.FrmlSchLst.SelectedItems != null && this.FrmlSchLst.SelectedItems.Count > 0)
            {
                // The row index selects the tuple directly, because FrmlSchLstSet appends each row
                // and its SchResult entry together.
                int selectedindex = this.FrmlSchLst.SelectedIndices[0];
                if (selectedindex >= 0)
                    Globals.ThisAddIn.ModelPanel2.SelectFormula(FrmlSchLst.SchResult[selectedindex].Item1,
                        FrmlSchLst.SchResult[selectedindex].Item2, FrmlSchLst.SchResult[selectedindex].Item3);
            }
        }
    }
}
