/*
 * Runs the Development-side toolbar actions of the model panel. It creates new objects through the
 * operation manager and previews the selected element as an area, a single sheet or a set of
 * sheets. Each preview handler commits pending automatic operations, then resolves the current
 * element code and checks its type with an allow-check. It then picks which elements to preview
 * and shows any non-zero repository error code in an error message. The file also reports which
 * tab is selected and disposes designer components.
 */
using ElveBex.GeneralObjects;
using ElveBex.DraroTro;
using ElveBex.Properties;
using Newtonsoft.Json.Linq;
using System.Linq;


namespace ElveBex.ZENVIVORepModel
{
    /// <summary>
    /// TabControl с двумя вкладками: Development Tab и Management Tab.
    /// </summary>
    public partial class ModelPanel2 : System.Windows.Forms.UserControl
    {
        #region Пишем код
        /// <summary>
        /// Starts the create operation registered for gnType on the development repository, using a
        /// WholeObject target whose ObjectId is empty.
        /// </summary>
        private void CreateDevelopmentObject(ZENVIVOGnTypes gnType)
        {
            ZenviVoOperationManager manager = new ZenviVoOperationManager(
                registryOperations,
                null,
                RepositoryDev);

            ZenviVoOperationTarget target = new ZenviVoOperationTarget
            {
                ObjectType = ZenviVoGnOperationsRegistrar.GetObjectTypeKey(gnType),
                ObjectId = string.Empty,
                Scope = ZenviVoOperationTargetScope.WholeObject
            };

            JObject parameters = new JObject();
            if (gnType == ZENVIVOGnTypes.UserDictionary ||
                gnType == ZENVIVOGnTypes.UserDictionaryAlias)
            {
                // User dictionaries and their aliases get their parent code from the saved
                // DictionaryCode setting; every other type is sent an empty parameter object.
                parameters["parentCode"] = Settings.Default.DictionaryCode;
            }

            ZenviVoOperationResult result = manager.StartFromUi(
                ZenviVoGnOperationsRegistrar.GetCreateOperationCode(gnType),
                target,
                parameters,
                "UI",
                null);

            // The result is handled in order: a null result stops silently, and a failure that was
            // not cancelled shows an error. A cancellation then stops, so only a successful result
            // reaches HandleDevelopmentOperationUiResult.
            if (result == null)
                return;

            if (!result.Success && !result.IsCancelled)
            {
                // The error code is fixed at -1; ErrorText is shown when it has non-whitespace
                // text, otherwise Message is shown.
                ZenviVoError err = new ZenviVoError
                {
                    ErrCode = -1,
                    ErrMessage = !string.IsNullOrWhiteSpace(result.ErrorText) ? result.ErrorText : result.Message
                };
                ZenviVoMessage.ZenviVoError(err, "ERROR");
                return;
            }

            if (result.IsCancelled)
                return;

            HandleDevelopmentOperationUiResult(ZenviVoGnOperationsRegistrar.GetCreateOperationCode(gnType), result);
        }
        #endregion

        #region События элементов формы
        private void AreaPreviewToolStripButton_Click(object sender, System.EventArgs e)
        {
            // Pending automatic operations are committed first, before the current element code is
            // read.
            CommitPendingDevelopmentAutoOperationsBeforeToolStripAction();
            int errCode = 0;
            string errString = null;
            // This handler and the multi-sheet handler take the repository from
            // Globals.ThisAddIn.RepositoryDev, while the single-sheet handler uses the panel's
            // RepositoryDev.
            ZENVIVORepository repository = Globals.ThisAddIn.RepositoryDev;
            string gnCode = GetCurrentDevelopmentGnCode();
            if (string.IsNullOrWhiteSpace(gnCode))
                return;

            ZenviVoDicValue cGN = repository.Model.GetGnByCode(gnCode);
            // A blank code or a type rejected by the allow-check ends the click without any
            // message.
            if (!IsAreaPreviewAllowed(cGN.GetGnType()))
                return;

            errCode = repository.AreaPreview(cGN, out errString);
            if (errCode != 0) ZenviVoMessage.ZenviVoError(errCode, errString, "ERROR");
        }

        private void SheetPreviewToolStripButton_Click(object sender, System.EventArgs e)
        {
            CommitPendingDevelopmentAutoOperationsBeforeToolStripAction();

            int errCode = 0;
            string errString = null;
            ZENVIVORepository repository = RepositoryDev;
            string gnCode = GetCurrentDevelopmentGnCode();
            if (string.IsNullOrWhiteSpace(gnCode))
                return;

            ZenviVoDicValue cGN = repository.Model.GetGnByCode(gnCode);
            if (!IsSheetPreviewAllowed(cGN.GetGnType()))
                return;

            ZenviVoDicValue shGN;
            // An Attribute previews the sheet of its parent element, and a user dictionary or
            // alias previews itself. Any other type that passed the allow-check returns without a
            // preview.
            if (cGN.GetGnType() == (int)ZENVIVOGnTypes.Attribute)
            {
                shGN = repository.Model.GetGnByCode(cGN.GetGnParent());
            }
            else if (cGN.GetGnType() == (int)ZENVIVOGnTypes.UserDictionary || cGN.GetGnType() == (int)ZENVIVOGnTypes.UserDictionaryAlias)
            {
                shGN = cGN;
            }
            else
            {
                return;
            }

            errCode = repository.SheetPreview(shGN, out errString);
            if (errCode != 0) ZenviVoMessage.ZenviVoError(errCode, errString, "ERROR");
        }

        private void SheetsPreviewToolStripButton_Click(object sender, System.EventArgs e)
        {
            CommitPendingDevelopmentAutoOperationsBeforeToolStripAction();
            int errCode = 0;
            string errString = null;
            ZENVIVORepository repository = Globals.ThisAddIn.RepositoryDev;
            string gnCode = GetCurrentDevelopmentGnCode();
            if (string.IsNullOrWhiteSpace(gnCode))
                return;

            System.Collections.Generic.List<ZenviVoDicValue> Users = null;
            ZenviVoDicValue shGN = null;
            ZenviVoDicValue GnDV = repository.Model.GetGnByCode(gnCode);
            if (!IsSheetsPreviewAllowed(GnDV.GetGnType()))
                return;
            // For a user dictionary or alias, the element itself is the only user list and its
            // parent element supplies the sheet.
            if
                (
                GnDV.GetGnType() == (int)ZENVIVOGnTypes.UserDictionary ||
                GnDV.GetGnType() == (int)ZENVIVOGnTypes.UserDictionaryAlias
                )
            {
                Users = new System.Collections.Generic.List<ZenviVoDicValue> { GnDV };
                shGN = repository.Model.GetGnByCode(GnDV.GetGnParent());
            }
            else if (GnDV.GetGnType() == (int)ZENVIVOGnTypes.Reference || GnDV.GetGnType() == (int)ZENVIVOGnTypes.Semantic)
            {
                // For a Reference or Semantic element, the element is the sheet. The users are all
                // non-deleted user dictionaries and aliases whose parent equals its ValCode. For
                // example, reference R1 with two child dictionaries, one marked Delete, yields one
                // user.
                shGN = GnDV;
                Users = repository.Model.General.Values
                    .Where(w =>
                        w.State != (int)StateType.Delete &&
                        (
                        w.GetGnType() == (int)ZENVIVOGnTypes.UserDictionary ||
                        w.GetGnType() == (int)ZENVIVOGnTypes.UserDictionaryAlias
                        ) &&
                        w.GetGnParent().Equals(GnDV.ValCode)
                    ).ToList();
            }
            //Пользовательские справочники выводятся каждый на свой лист

            errCode = repository.SheetsPreview(shGN, Users, out errString);
            // A non-zero return code from SheetsPreview is shown together with the error text it
            // returned.
            if (errCode != 0) ZenviVoMessage.ZenviVoError(errCode, errString, "ERROR");
        }

        private void FileOpenRadioButton_CheckedChanged(object sender, System.EventArgs e)
        {
        }

        /// <summary>
        /// Separate launcher for the Development search button.
        /// </summary>
        private void DevFormulaSearchToolStripButton_Click(object sender, System.EventArgs e)
        {
            // Opens a formula search window on the development repository; Show is non-modal, so
            // the click handler returns at once.
            var frmlSrch = new FrmlSrch(Globals.ThisAddIn.RepositoryDev);
            frmlSrch.Show();
        }
        #endregion
        #region Прочее
        /// <summary>
        /// True если открыта вкладка Development.
        /// </summary>
        public bool IsDevelopmentTabSelected
        {
            // Compares the selected tab reference with the Development page; it is false while any
            // other page is selected.
            get { return ModelPanelTabControl.SelectedTab == DevelopmentTabPage; }
        }

        /// <summary>
        /// True если открыта вкладка Management.
        /// </summary>
        public bool IsManagementTabSelected
        {
            get { return ModelPanelTabControl.SelectedTab == ManagmentTabPage; }
        }

        protected override void Dispose(bool disposing)
        {
            // Designer components are released only on an explicit dispose; the base class dispose
            // always runs afterwards.
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }
        #endregion
    }
}
