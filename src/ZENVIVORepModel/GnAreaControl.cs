using System.Windows.Forms;
using ElveBex.DraroTro;
using ElveBex.ZENVIVONavigator.GnArea;

namespace ElveBex.ZENVIVORepModel
{
    /// <summary>
    /// Development editor of an area or table data object: the area editor (AreaTabControl)
    /// shown for the area that the general dictionary value names.
    /// </summary>
    public class GnAreaControl : UserControl
    {
        private ZenviVoFullModel FModel;
        private ZenviVoDicValue GnDV;
        private AreaTabControl AreaTabControl;

        public GnAreaControl(ZenviVoFullModel FModel, bool EditMode, ZenviVoDicValue GnDV)
        {
            this.FModel = FModel;
            AreaTabControl = new AreaTabControl();
            AreaTabControl.Dock = DockStyle.Fill;
            AreaTabControl.Name = "AreaTabControl";
            Controls.Add(AreaTabControl);
            Name = "GnAreaControl";
            GnAreaControl_Set(EditMode, GnDV);
        }

        public bool EditMode
        {
            get { return AreaTabControl.EditMode; }
            set { AreaTabControl.EditMode = value; }
        }

        /// <summary>
        /// Shows the area of the value: the loaded area when its sheet is loaded, otherwise the
        /// area built from the value; without one, the value's own description.
        /// </summary>
        public void GnAreaControl_Set(bool EditMode, ZenviVoDicValue GnDV)
        {
            this.GnDV = GnDV;
            ZenviVoObject source = GnDV == null ? null : (ZenviVoObject)GnDV.Area.Item1 ?? GnDV.Object;
            AreaTabControl.InitializeDescription(FModel, source, EditMode);
            AreaTabControl.RefreshAvailableOperations(GnDV);
        }

        public void SelectFormula(string MeasureIdnt, int NumLine)
        {
            AreaTabControl.SelectFormula(MeasureIdnt, NumLine);
        }

        public void CommitPendingChangesBeforeDevelopmentToolStripAction()
        {
            AreaTabControl.CommitPendingChangesBeforeDevelopmentToolStripAction();
        }
    }
}
