/*
 * Shows a report's description editor above its available-operations panel, and both are fed from
 * one stored dictionary value. The constructor hands straight to Control_Set. Control_Set
 * normalizes the value through EnsureGnValue, stores the model, value and edit mode, and then
 * calls RefreshControls. Setting EditMode later only reruns that refresh. To show a different
 * value, go through Control_Set or GnReportControl_Set so the value is normalized before the
 * children see it.
 */
using ElveBex.ZENVIVONavigator.GnDescription;
using ElveBex.DraroTro;
using System;
using System.Linq;
using System.Windows.Forms;

namespace ElveBex.ZENVIVONavigator.GnReport
{
    public partial class GnReportControl : UserControl
    {
        ZenviVoFullModel FModel = null;
        ZenviVoDicValue GnDV = null;
        bool _editMode = false;
        public bool EditMode
        {
            get => _editMode;
            set
            {
                // Unchanged assignments return early so the children are not rebuilt; Control_Set,
                // by contrast, always refreshes.
                if (_editMode == value)
                    return;

                _editMode = value;
                RefreshControls();
            }
        }

        #region самоинит
        public GnReportControl(
            ZenviVoFullModel FModel,
            bool EditMode = true,
            ZenviVoDicValue? GnDV = null)
        {
            InitializeComponent();
            Control_Set(FModel, EditMode, GnDV);
        }
        #endregion

        #region доступные методы
        public void Control_Set(
            ZenviVoFullModel FModel,
            bool EditMode = true,
            ZenviVoDicValue? GnDV = null)
        {
            this.FModel = FModel;
            this.GnDV = EnsureGnValue(GnDV);
            _editMode = EditMode;
            RefreshControls();
        }

        /// <summary>
        /// Keeps the model stored by the last Control_Set and replaces only the value and mode.
        /// </summary>
        public void GnReportControl_Set(
            bool EditMode = true,
            ZenviVoDicValue? GnDV = null)
        {
            Control_Set(FModel, EditMode, GnDV);
        }
        #endregion

        #region логика

        private void RefreshControls()
        {
            ZenviVoObject oGnDV = GetDescriptionObject();

            ReportGnDescriptionControl.InitializeFromObject(FModel, oGnDV, _editMode);
            ReportGnDescriptionControl.SetEditableMode(_editMode);
            ReportGnDescriptionControl.TrySyncEditableModeFromParent();

            ReportAvailableOperations.AvailableOperationsRefresh(GnDV);
        }

        /// <summary>
        /// A null source becomes a new value with a temporary ValCode, five empty attribute slots,
        /// no hierarchy links and the Report type in slot 2. A non-null source is changed in place:
        /// an AttrVals of length 3 is swapped for a length-5 array holding those three entries plus
        /// two nulls. Arrays of 5 or more are kept as they are.
        /// </summary>
        private ZenviVoDicValue EnsureGnValue(ZenviVoDicValue? source)
        {
            if (source == null)
            {
                source = new ZenviVoDicValue
                {
                    ValCode = Convert.ToString(Globals.ThisAddIn.GetTemporySequenceForObject()),
                    AttrVals = new object?[5],
                    HierLinks = new (bool IsEntityObject, string? ObjCode, long ObjLnkValSequence)[0]
                };

                source.AttrVals[2] = Convert.ToInt16(ZENVIVOGnTypes.Report);
            }
            else
            {
                if (source.AttrVals == null || source.AttrVals.Length < 5)
                {
                    var oldValues = source.AttrVals;
                    source.AttrVals = new object?[5];

                    if (oldValues != null)
                        Array.Copy(oldValues, source.AttrVals, Math.Min(oldValues.Length, source.AttrVals.Length));
                }

                if (source.HierLinks == null)
                    source.HierLinks = new (bool IsEntityObject, string? ObjCode, long ObjLnkValSequence)[0];
            }

            return source;
        }

        /// <summary>
        /// Returns the stored value's Object, or a placeholder Report object with no ObjCode when
        /// no value is stored.
        /// </summary>
        private ZenviVoObject GetDescriptionObject()
        {
            if (GnDV != null)
                return GnDV.Object;

            return new ZenviVoObject
            {
                ObjCode = null,
                GnType = Convert.ToInt16(ZENVIVOGnTypes.Report)
            };
        }
        /// <summary>
        /// Only forwards to the description control; this control holds no pending edits of its
        /// own.
        /// </summary>
        public void CommitPendingChangesBeforeDevelopmentToolStripAction()
        {
            if (ReportGnDescriptionControl != null)
                ReportGnDescriptionControl.CommitPendingChangesBeforeDevelopmentToolStripAction();
        }
        #endregion
    }
}
