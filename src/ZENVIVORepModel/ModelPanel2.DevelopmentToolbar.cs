/*
 * Builds the development tree's per-node-type context menu from the operation registry, sets up
 * the development toolbar buttons and their images, manages the bottom-panel labels that show or
 * hide the two halves of DevelopmentSplitContainer, and handles drag-and-drop moves in
 * DevelopmentGnTreeView. Menu building runs in two passes. The first pass gives every
 * ZENVIVOGnTypes value the operations its type rules allow, with no object code. The second pass
 * adds create items tied to specific root codes read from settings. The regime methods share
 * DevRegime, the split container's collapse flags and two label fonts. InitDevelopmentRegimeFonts
 * must run before EnsureDevelopmentBottomPanelLabels assigns those fonts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ElveBex.GeneralObjects;
using ElveBex.DraroTro;
using NLog;

namespace ElveBex.ZENVIVORepModel
{
    public partial class ModelPanel2 : UserControl
    {
        /// <summary>
        /// Returns an empty dictionary, not null, when registryOperations or its GnTypeRules is
        /// missing, so callers can always enumerate the result. Items from the first pass carry a
        /// null VisibleForGnCode, while the root create items carry a settings code. The duplicate
        /// check keys on both values, so a create code already added generically for SystemFolder
        /// is still added again for a specific folder code.
        /// </summary>
        private Dictionary<ZENVIVOGnTypes, List<MenuItemConfig>> BuildDevelopmentGnTreeView2SetupMenu()
        {
            var setupMenu = new Dictionary<ZENVIVOGnTypes, List<MenuItemConfig>>();
            // The field is read once, so the whole build works against the same registry instance
            // even if the field changes meanwhile.
            var registry = registryOperations;
            if (registry == null || registry.GnTypeRules == null)
                return setupMenu;

            foreach (ZENVIVOGnTypes gnType in Enum.GetValues(typeof(ZENVIVOGnTypes)))
            {
                // Null is passed where a gn code could go. A null or empty result makes
                // AddDevelopmentTreeMenuItems add nothing for this type, and the dictionary then
                // gets no key for it.
                IReadOnlyCollection<string> operationCodes = registry.GnTypeRules.GetAllowedOperationCodes(gnType, null);
                AddDevelopmentTreeMenuItems(setupMenu, registry, gnType, operationCodes, null);
            }

            AddDevelopmentTreeRootCreateMenuItems(setupMenu, registry);
            return setupMenu;
        }

        /// <summary>
        /// Copies the codes into a new list so the caller's read-only collection is never
        /// reordered. It then hands each code, in sorted order, to AddDevelopmentTreeMenuItem,
        /// which appends them to the type's list in that order. A null or empty code collection
        /// adds nothing.
        /// </summary>
        private void AddDevelopmentTreeMenuItems(
            Dictionary<ZENVIVOGnTypes, List<MenuItemConfig>> setupMenu,
            ZenviVoOperationRegistry registry,
            ZENVIVOGnTypes gnType,
            IReadOnlyCollection<string> operationCodes,
            string visibleForGnCode)
        {
            if (setupMenu == null || registry == null || operationCodes == null || operationCodes.Count == 0)
                return;

            var orderedOperationCodes = new List<string>(operationCodes);
            // The primary key is the rank from GetDevelopmentTreeOperationSortOrder, where lower
            // ranks come first. Ties are broken by display name, compared case-insensitively under
            // the current culture. Example: a create code ranked 30 always follows a delete code
            // ranked 20, while two codes both ranked 100 are ordered alphabetically by name.
            // List.Sort is not stable, so two codes with equal rank and equal display name may
            // come out in either order.
            orderedOperationCodes.Sort(delegate(string left, string right)
            {
                int leftOrder = GetDevelopmentTreeOperationSortOrder(left, gnType);
                int rightOrder = GetDevelopmentTreeOperationSortOrder(right, gnType);
                if (leftOrder != rightOrder)
                    return leftOrder.CompareTo(rightOrder);

                return StringComparer.CurrentCultureIgnoreCase.Compare(
                    GetDevelopmentTreeOperationDisplayName(registry, left),
                    GetDevelopmentTreeOperationDisplayName(registry, right));
            });

            foreach (string operationCode in orderedOperationCodes)
                AddDevelopmentTreeMenuItem(setupMenu, registry, gnType, operationCode, visibleForGnCode, null);
        }

        /// <summary>
        /// Appends one MenuItemConfig to the list for gnType. It silently does nothing for a blank
        /// code or a code the registry has no definition for. A non-blank menuText overrides the
        /// registry display name. The root create items use this override to show fixed captions.
        /// </summary>
        private void AddDevelopmentTreeMenuItem(
            Dictionary<ZENVIVOGnTypes, List<MenuItemConfig>> setupMenu,
            ZenviVoOperationRegistry registry,
            ZENVIVOGnTypes gnType,
            string operationCode,
            string visibleForGnCode,
            string menuText)
        {
            if (setupMenu == null || registry == null || string.IsNullOrWhiteSpace(operationCode))
                return;

            ZenviVoOperationDefinition operation = registry.GetOperation(operationCode);
            if (operation == null)
                return;

            List<MenuItemConfig> menuItems;
            // A missing key and a key mapped to null are treated alike: a fresh list is created
            // and stored under gnType.
            if (!setupMenu.TryGetValue(gnType, out menuItems) || menuItems == null)
            {
                menuItems = new List<MenuItemConfig>();
                setupMenu[gnType] = menuItems;
            }

            // An item is a duplicate only when both OperationCode and VisibleForGnCode match,
            // ignoring case. Because string.Equals treats two nulls as equal, the generic pass
            // cannot add one code twice for a type. The first item added wins, and it keeps its
            // text.
            foreach (MenuItemConfig item in menuItems)
            {
                if (item != null &&
                    string.Equals(item.OperationCode, operationCode, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(item.VisibleForGnCode, visibleForGnCode, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            // The delegates below capture this local. They run later, when the menu is shown or
            // clicked, not while the menu is being built.
            string currentOperationCode = operationCode;

            // Only load-table-data-values codes get a visibility predicate. All other items have a
            // null VisiblePredicate and are created with Enabled set to true.
            menuItems.Add(new MenuItemConfig
            {
                Text = !string.IsNullOrWhiteSpace(menuText)
                    ? menuText
                    : GetDevelopmentTreeOperationDisplayName(registry, currentOperationCode),
                OperationCode = currentOperationCode,
                VisibleForGnCode = visibleForGnCode,
                VisiblePredicate = ZenviVoGnOperationsRegistrar.IsLoadTableDataValuesOperationCode(currentOperationCode)
                    ? delegate(ZenviVoDicValue selectedGn)
                    {
                        // The item is shown only when IsTableDataLoadSource accepts the currently
                        // selected value.
                        return IsTableDataLoadSource(selectedGn, null);
                    }
                    : (Func<ZenviVoDicValue, bool>)null,
                Enabled = true,
                ObjectAction = delegate(ZenviVoDicValue selectedGn)
                {
                    // Clicking the item runs this item's operation code against the value selected
                    // at that moment.
                    ExecuteDevelopmentTreeOperationFromMenu(selectedGn, currentOperationCode);
                }
            });
        }

        /// <summary>
        /// Adds fixed create items for root nodes identified by codes from application settings.
        /// Folders, books and books with a dictionary go under the model code. User dictionaries
        /// and dictionary copies go under the dictionary code. Tasks go under the task code, and
        /// table data goes under the table data group code. A blank setting makes the helper skip
        /// that item without error.
        /// </summary>
        private void AddDevelopmentTreeRootCreateMenuItems(
            Dictionary<ZENVIVOGnTypes, List<MenuItemConfig>> setupMenu,
            ZenviVoOperationRegistry registry)
        {
            if (setupMenu == null || registry == null)
                return;

            string modelCode = Properties.Settings.Default.ModelCode;
            AddDevelopmentTreeRootCreateMenuItem(
                setupMenu,
                registry,
                ZENVIVOGnTypes.SystemFolder,
                modelCode,
                ZENVIVOGnTypes.UserFolder,
                "Добавление папки");
            AddDevelopmentTreeRootCreateMenuItem(
                setupMenu,
                registry,
                ZENVIVOGnTypes.SystemFolder,
                modelCode,
                ZENVIVOGnTypes.Workbook,
                "Добавление книги");
            AddDevelopmentTreeRootCreateMenuItem(
                setupMenu,
                registry,
                ZENVIVOGnTypes.SystemFolder,
                modelCode,
                ZENVIVOGnTypes.WorkbookWithDic,
                "Добавление книги [средство]");

            string dictionaryCode = Properties.Settings.Default.DictionaryCode;
            AddDevelopmentTreeRootCreateMenuItem(
                setupMenu,
                registry,
                ZENVIVOGnTypes.SystemDictionary,
                dictionaryCode,
                ZENVIVOGnTypes.UserDictionary,
                "Добавление справочника");
            AddDevelopmentTreeRootCreateMenuItem(
                setupMenu,
                registry,
                ZENVIVOGnTypes.SystemDictionary,
                dictionaryCode,
                ZENVIVOGnTypes.UserDictionaryAlias,
                "Добавление справочника - копия");
            // The same dictionary code is registered again with SystemFolder as the parent type,
            // so these two items land in the SystemFolder list as well as the SystemDictionary
            // list. Their keys differ, so the duplicate check does not merge them.
            AddDevelopmentTreeRootCreateMenuItem(
                setupMenu,
                registry,
                ZENVIVOGnTypes.SystemFolder,
                dictionaryCode,
                ZENVIVOGnTypes.UserDictionary,
                "Добавление справочника");
            AddDevelopmentTreeRootCreateMenuItem(
                setupMenu,
                registry,
                ZENVIVOGnTypes.SystemFolder,
                dictionaryCode,
                ZENVIVOGnTypes.UserDictionaryAlias,
                "Добавление справочника - копия");

            string taskCode = Properties.Settings.Default.TaskCode;
            AddDevelopmentTreeRootCreateMenuItem(
                setupMenu,
                registry,
                ZENVIVOGnTypes.SystemFolder,
                taskCode,
                ZENVIVOGnTypes.Task,
                "Добавление задания");

            string tableDataFolderCode = Properties.Settings.Default.GnTableDataGroupCode;
            AddDevelopmentTreeRootCreateMenuItem(
                setupMenu,
                registry,
                ZENVIVOGnTypes.SystemFolder,
                tableDataFolderCode,
                ZENVIVOGnTypes.TableData,
                "Добавление табличных данных");
        }

        /// <summary>
        /// Maps the child type to its create operation code and adds it to the parent type's list,
        /// visible only for parentGnCode and with the fixed caption. The item is skipped for a
        /// blank parent code or an unregistered operation. It is also skipped when GnTypeRules
        /// exists and refuses the operation for that parent type and code. A null GnTypeRules skips
        /// the rule check, although BuildDevelopmentGnTreeView2SetupMenu has already returned early
        /// in that case.
        /// </summary>
        private void AddDevelopmentTreeRootCreateMenuItem(
            Dictionary<ZENVIVOGnTypes, List<MenuItemConfig>> setupMenu,
            ZenviVoOperationRegistry registry,
            ZENVIVOGnTypes parentType,
            string parentGnCode,
            ZENVIVOGnTypes childType,
            string menuText)
        {
            if (setupMenu == null || registry == null || string.IsNullOrWhiteSpace(parentGnCode))
                return;

            string operationCode = ZenviVoGnOperationsRegistrar.GetCreateOperationCode(childType);
            if (registry.GetOperation(operationCode) == null)
                return;

            if (registry.GnTypeRules != null &&
                !registry.GnTypeRules.IsOperationAllowed(parentType, parentGnCode, operationCode))
                return;

            AddDevelopmentTreeMenuItem(setupMenu, registry, parentType, operationCode, parentGnCode, menuText);
        }

        /// <summary>
        /// Ranks codes for menu order. Rank 10 covers editing and loading values, table data open,
        /// save and load, saved and defined selections, area dictionaries, measures and filters,
        /// and copy-profile, report and external-mapping configuration. Rank 20 is the delete code
        /// of currentGnType, rank 30 is any create code, and everything else gets 100. The
        /// define-selection, external-mapping and delete codes depend on currentGnType, so the same
        /// code can rank differently under different types.
        /// </summary>
        private static int GetDevelopmentTreeOperationSortOrder(string operationCode, ZENVIVOGnTypes currentGnType)
        {
            if (string.Equals(operationCode, ZenviVoGnOperationsRegistrar.GetEditValuesOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(operationCode, ZenviVoGnOperationsRegistrar.GetLoadValuesOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(operationCode, ZenviVoGnOperationsRegistrar.GetOpenTableDataOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(operationCode, ZenviVoGnOperationsRegistrar.GetSaveTableDataOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                IsSavedSelectionOperationCode(operationCode) ||
                string.Equals(operationCode, ZenviVoGnOperationsRegistrar.GetDefineSelectionOperationCode(currentGnType), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(operationCode, ZenviVoGnOperationsRegistrar.GetDefineAreaDictionariesOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(operationCode, ZenviVoGnOperationsRegistrar.GetEditAreaMeasuresOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(operationCode, ZenviVoGnOperationsRegistrar.GetSetAreaHorizontalFilterOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(operationCode, ZenviVoGnOperationsRegistrar.GetSetAreaVerticalFilterOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(operationCode, ZenviVoGnOperationsRegistrar.GetConfigureCopyProfileOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(operationCode, ZenviVoGnOperationsRegistrar.GetConfigureReportOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(operationCode, ZenviVoGnOperationsRegistrar.GetConfigureExternalDataMappingOperationCode(currentGnType), StringComparison.OrdinalIgnoreCase))
            {
                return 10;
            }

            // Codes recognised by IsLoadTableDataValuesOperationCode share the first rank,
            // alongside the fixed codes above.
            if (ZenviVoGnOperationsRegistrar.IsLoadTableDataValuesOperationCode(operationCode))
                return 10;

            // Only the delete code of currentGnType ranks 20. A delete code built for another type
            // goes on to the create check and otherwise ranks 100.
            if (string.Equals(
                operationCode,
                ZenviVoGnOperationsRegistrar.GetDeleteOperationCode(currentGnType),
                StringComparison.OrdinalIgnoreCase))
            {
                return 20;
            }

            if (IsCreateOperationCode(operationCode))
                return 30;

            return 100;
        }

        /// <summary>
        /// Falls back to the raw code when the registry is null, the code is unknown or its
        /// DisplayName is blank. Sorting and menu text therefore always get a string, as long as
        /// the code itself is not null.
        /// </summary>
        private static string GetDevelopmentTreeOperationDisplayName(ZenviVoOperationRegistry registry, string operationCode)
        {
            ZenviVoOperationDefinition operation = registry != null ? registry.GetOperation(operationCode) : null;
            return operation != null && !string.IsNullOrWhiteSpace(operation.DisplayName)
                ? operation.DisplayName
                : operationCode;
        }

        /// <summary>
        /// Sets the button images first, then attaches click handlers and tooltips, and finally
        /// refreshes the enabled state of the edit, undo and preview buttons. Those refreshes now
        /// reflect the current pending operations and selection.
        /// </summary>
        private void InitDevelopmentToolStripButtons()
        {
            EnsureDevelopmentToolStripImages();

            // Removing a handler that is not attached does nothing, so removing before adding
            // leaves exactly one subscription however many times this method runs.
            DevEditSaveToolStripButton.Click -= DevEditSaveToolStripButton_Click;
            DevEditSaveToolStripButton.Click += DevEditSaveToolStripButton_Click;

            DevSaveAllToolStripButton.Click -= DevSaveAllToolStripButton_Click;
            DevSaveAllToolStripButton.Click += DevSaveAllToolStripButton_Click;
            DevSaveAllToolStripButton.ToolTipText = "Сохранить все";

            DevUndoOperationToolStripButton.Click -= DevUndoOperationToolStripButton_Click;
            DevUndoOperationToolStripButton.Click += DevUndoOperationToolStripButton_Click;
            DevUndoOperationToolStripButton.ToolTipText = "Отменить операцию";

            DevUndoAllOperationsToolStripButton.Click -= DevUndoAllOperationsToolStripButton_Click;
            DevUndoAllOperationsToolStripButton.Click += DevUndoAllOperationsToolStripButton_Click;
            DevUndoAllOperationsToolStripButton.ToolTipText = "Отменить все";

            DevAddBookToolStripButton.Click -= DevAddBookToolStripButton_Click;
            DevAddBookToolStripButton.Click += DevAddBookToolStripButton_Click;
            DevAddBookToolStripButton.ToolTipText = "Добавить книгу";

            DevAddDictionaryToolStripButton.Click -= DevAddDictionaryToolStripButton_Click;
            DevAddDictionaryToolStripButton.Click += DevAddDictionaryToolStripButton_Click;
            DevAddDictionaryToolStripButton.ToolTipText = "Добавить пользовательский справочник";

            ReloadToolStripButton.Click -= ReloadToolStripButton_Click;
            ReloadToolStripButton.Click += ReloadToolStripButton_Click;
            ReloadToolStripButton.ToolTipText = "Перегрузить из БД";

            RefreshDevelopmentEditToolStripButtonState();
            RefreshDevelopmentUndoToolStripButtonState();
            RefreshDevelopmentPreviewToolStripButtonState();
        }

        /// <summary>
        /// Looks up each image in the project resources by name. When the resource is missing or is
        /// not an Image, the button's existing image is kept as the fallback. The edit, undo,
        /// save-all, save and undo-all images are also kept in fields. The remaining buttons get
        /// their images applied directly.
        /// </summary>
        private void EnsureDevelopmentToolStripImages()
        {
            developmentEditImage = GetDevelopmentToolStripResourceImage("dev_edit", DevEditSaveToolStripButton != null ? DevEditSaveToolStripButton.Image : null);
            developmentUndoImage = GetDevelopmentToolStripResourceImage("dev_undo", DevUndoOperationToolStripButton != null ? DevUndoOperationToolStripButton.Image : null);
            developmentSaveAllImage = GetDevelopmentToolStripResourceImage("dev_save_all", DevSaveAllToolStripButton != null ? DevSaveAllToolStripButton.Image : null);
            // No button here is assigned the dev_save image, so it falls back to the save-all
            // image resolved just above.
            developmentSaveImage = GetDevelopmentToolStripResourceImage("dev_save", developmentSaveAllImage);
            developmentUndoAllImage = GetDevelopmentToolStripResourceImage("dev_undo_all", DevUndoAllOperationsToolStripButton != null ? DevUndoAllOperationsToolStripButton.Image : null);

            SetDevelopmentToolStripButtonImage(DevEditSaveToolStripButton, developmentEditImage);
            SetDevelopmentToolStripButtonImage(DevUndoOperationToolStripButton, developmentUndoImage);
            SetDevelopmentToolStripButtonImage(DevSaveAllToolStripButton, developmentSaveAllImage);
            SetDevelopmentToolStripButtonImage(DevUndoAllOperationsToolStripButton, developmentUndoAllImage);
            SetDevelopmentToolStripButtonImage(DevAddBookToolStripButton, GetDevelopmentToolStripResourceImage("dev_add_book", DevAddBookToolStripButton != null ? DevAddBookToolStripButton.Image : null));
            SetDevelopmentToolStripButtonImage(DevAddDictionaryToolStripButton, GetDevelopmentToolStripResourceImage("dev_add_dictionary", DevAddDictionaryToolStripButton != null ? DevAddDictionaryToolStripButton.Image : null));
            SetDevelopmentToolStripButtonImage(SheetPreviewToolStripButton, GetDevelopmentToolStripResourceImage("dev_show_sheet", SheetPreviewToolStripButton != null ? SheetPreviewToolStripButton.Image : null));
            SetDevelopmentToolStripButtonImage(SheetsPreviewToolStripButton, GetDevelopmentToolStripResourceImage("dev_show_sheets", SheetsPreviewToolStripButton != null ? SheetsPreviewToolStripButton.Image : null));
            SetDevelopmentToolStripButtonImage(AreaPreviewToolStripButton, GetDevelopmentToolStripResourceImage("dev_show_table", AreaPreviewToolStripButton != null ? AreaPreviewToolStripButton.Image : null));
        }

        /// <summary>
        /// GetObject returns null for an unknown name, and the as cast yields null for a resource
        /// that is not an Image. Both cases return fallbackImage, which may itself be null.
        /// </summary>
        private static Image GetDevelopmentToolStripResourceImage(string resourceName, Image fallbackImage)
        {
            if (string.IsNullOrWhiteSpace(resourceName))
                return fallbackImage;

            object resource = Properties.Resources.ResourceManager.GetObject(resourceName, Properties.Resources.Culture);
            Image image = resource as Image;
            return image ?? fallbackImage;
        }

        /// <summary>
        /// A null button or image leaves the button untouched, including its DisplayStyle.
        /// Otherwise the button switches to image-only display, so its text is not drawn beside the
        /// icon.
        /// </summary>
        private static void SetDevelopmentToolStripButtonImage(ToolStripButton button, Image image)
        {
            if (button == null || image == null)
                return;

            button.Image = image;
            button.DisplayStyle = ToolStripItemDisplayStyle.Image;
        }

        /// <summary>
        /// Only sets the split container to fill its parent; no control is reparented here.
        /// </summary>
        private void MoveDevelopmentControlsToPanel2()
        {
            DevGeneralObjectsSplitContainer.Dock = DockStyle.Fill;
        }

        /// <summary>
        /// Fonts are created first because the label setup assigns them. The resize handler is
        /// reattached idempotently. Applying the current DevRegime then brings the collapse flags,
        /// label texts and status label into line with it.
        /// </summary>
        private void InitDevelopmentRegimeControls()
        {
            InitDevelopmentRegimeFonts();
            EnsureDevelopmentBottomPanelLabels();

            DevBottomPanel.Resize -= DevBottomPanel_Resize;
            DevBottomPanel.Resize += DevBottomPanel_Resize;

            ApplyDevelopmentRegime(DevRegime);
        }

        /// <summary>
        /// Each font is created once from the control's current Font and reused on later calls, so
        /// repeated initialisation does not allocate new fonts.
        /// </summary>
        private void InitDevelopmentRegimeFonts()
        {
            if (developmentBottomPanelLabelFont == null)
                developmentBottomPanelLabelFont = new Font(Font, FontStyle.Regular);

            if (developmentBottomPanelLabelHoverFont == null)
                developmentBottomPanelLabelHoverFont = new Font(Font, FontStyle.Underline);
        }

        /// <summary>
        /// Each label is created, wired and added to DevBottomPanel only while its field is still
        /// null, so calling again does not duplicate controls or event handlers. The two regime
        /// labels use the hand cursor and HotTrack colour, and get underlined on hover. The status
        /// label is plain text.
        /// </summary>
        private void EnsureDevelopmentBottomPanelLabels()
        {
            if (DevObjectRegime == null)
            {
                DevObjectRegime = new Label();
                DevObjectRegime.Name = "DevObjectRegime";
                DevObjectRegime.AutoSize = true;
                DevObjectRegime.Cursor = Cursors.Hand;
                DevObjectRegime.TextAlign = ContentAlignment.MiddleRight;
                DevObjectRegime.Click += new EventHandler(DevObjectRegime_Click);
                DevObjectRegime.MouseEnter += new EventHandler(DevelopmentRegimeLabel_MouseEnter);
                DevObjectRegime.MouseLeave += new EventHandler(DevelopmentRegimeLabel_MouseLeave);
                DevBottomPanel.Controls.Add(DevObjectRegime);
            }

            if (DevAreaRegime == null)
            {
                DevAreaRegime = new Label();
                DevAreaRegime.Name = "DevAreaRegime";
                DevAreaRegime.AutoSize = true;
                DevAreaRegime.Cursor = Cursors.Hand;
                DevAreaRegime.TextAlign = ContentAlignment.MiddleRight;
                DevAreaRegime.Click += new EventHandler(DevAreaRegime_Click);
                DevAreaRegime.MouseEnter += new EventHandler(DevelopmentRegimeLabel_MouseEnter);
                DevAreaRegime.MouseLeave += new EventHandler(DevelopmentRegimeLabel_MouseLeave);
                DevBottomPanel.Controls.Add(DevAreaRegime);
            }

            if (DevObjectStatusLabel == null)
            {
                DevObjectStatusLabel = new Label();
                DevObjectStatusLabel.Name = "DevObjectStatusLabel";
                DevObjectStatusLabel.AutoSize = true;
                DevObjectStatusLabel.TextAlign = ContentAlignment.MiddleLeft;
                DevBottomPanel.Controls.Add(DevObjectStatusLabel);
            }

            // Fonts, colours and z-order are reapplied on every call, including for labels that
            // already existed.
            DevObjectRegime.Font = developmentBottomPanelLabelFont;
            DevAreaRegime.Font = developmentBottomPanelLabelFont;
            DevObjectStatusLabel.Font = developmentBottomPanelLabelFont;
            DevObjectRegime.ForeColor = SystemColors.HotTrack;
            DevAreaRegime.ForeColor = SystemColors.HotTrack;
            DevObjectStatusLabel.ForeColor = SystemColors.ControlText;
            // Bringing the labels to the front keeps them above any other controls in
            // DevBottomPanel that could overlap them.
            DevObjectRegime.BringToFront();
            DevAreaRegime.BringToFront();
            DevObjectStatusLabel.BringToFront();
            RefreshDevelopmentObjectStatusLabel();
        }

        private void DevBottomPanel_Resize(object sender, EventArgs e)
        {
            LayoutDevelopmentRegimeLabels();
        }

        /// <summary>
        /// Right-aligns the object label 10 px from the panel's right edge, places the area label
        /// 16 px to its left, and puts the status label at x 10. Each label is centred vertically.
        /// Nothing is placed until both regime labels exist.
        /// </summary>
        private void LayoutDevelopmentRegimeLabels()
        {
            if (DevObjectRegime == null || DevAreaRegime == null)
                return;

            // Integer division centres the label, and Math.Max keeps it at the top when it is
            // taller than the panel. Example: with a panel 30 high and a label 15 high, (30 - 15)
            // / 2 gives y 7. With a label 40 high, the result -5 is clamped to 0.
            int objectY = Math.Max(0, (DevBottomPanel.ClientSize.Height - DevObjectRegime.Height) / 2);
            int areaY = Math.Max(0, (DevBottomPanel.ClientSize.Height - DevAreaRegime.Height) / 2);

            DevObjectRegime.Location = new Point(
                DevBottomPanel.ClientSize.Width - DevObjectRegime.Width - 10,
                objectY);
            DevAreaRegime.Location = new Point(
                DevObjectRegime.Left - DevAreaRegime.Width - 16,
                areaY);

            if (DevObjectStatusLabel != null)
            {
                int statusY = Math.Max(0, (DevBottomPanel.ClientSize.Height - DevObjectStatusLabel.Height) / 2);
                DevObjectStatusLabel.Location = new Point(10, statusY);
            }
        }

        /// <summary>
        /// From ShowAreaOnly this shows both panes. From any other regime it hides the objects
        /// pane. A click in ShowObjectsOnly therefore jumps straight to ShowAreaOnly, so the regime
        /// never leaves both panes hidden.
        /// </summary>
        private void DevObjectRegime_Click(object sender, EventArgs e)
        {
            if (DevRegime == ZENVIVODevelopmentRegime.ShowAreaOnly)
                ApplyDevelopmentRegime(ZENVIVODevelopmentRegime.ShowAreaAndObjects);
            else
                ApplyDevelopmentRegime(ZENVIVODevelopmentRegime.ShowAreaOnly);
        }

        /// <summary>
        /// Mirrors the object label handler for the area pane. From ShowObjectsOnly it shows both
        /// panes; otherwise it switches to ShowObjectsOnly.
        /// </summary>
        private void DevAreaRegime_Click(object sender, EventArgs e)
        {
            if (DevRegime == ZENVIVODevelopmentRegime.ShowObjectsOnly)
                ApplyDevelopmentRegime(ZENVIVODevelopmentRegime.ShowAreaAndObjects);
            else
                ApplyDevelopmentRegime(ZENVIVODevelopmentRegime.ShowObjectsOnly);
        }

        /// <summary>
        /// The hover handlers work for any Label sender and share one hover font. A sender that is
        /// not a Label is ignored.
        /// </summary>
        private void DevelopmentRegimeLabel_MouseEnter(object sender, EventArgs e)
        {
            Label label = sender as Label;
            if (label == null)
                return;

            label.Font = developmentBottomPanelLabelHoverFont;
        }

        private void DevelopmentRegimeLabel_MouseLeave(object sender, EventArgs e)
        {
            Label label = sender as Label;
            if (label == null)
                return;

            label.Font = developmentBottomPanelLabelFont;
        }

        /// <summary>
        /// Stores the regime, then sets the collapse flags. Panel1 is the area pane and Panel2 the
        /// objects pane, as the label texts confirm. Only ShowAreaAndObjects and ShowAreaOnly have
        /// explicit cases. ShowObjectsOnly and any other value fall to the default, which collapses
        /// the area pane.
        /// </summary>
        private void ApplyDevelopmentRegime(ZENVIVODevelopmentRegime regime)
        {
            DevRegime = regime;

            switch (DevRegime)
            {
                case ZENVIVODevelopmentRegime.ShowAreaAndObjects:
                    DevelopmentSplitContainer.Panel1Collapsed = false;
                    DevelopmentSplitContainer.Panel2Collapsed = false;
                    break;

                case ZENVIVODevelopmentRegime.ShowAreaOnly:
                    DevelopmentSplitContainer.Panel1Collapsed = false;
                    DevelopmentSplitContainer.Panel2Collapsed = true;
                    break;

                default:
                    DevelopmentSplitContainer.Panel1Collapsed = true;
                    DevelopmentSplitContainer.Panel2Collapsed = false;
                    break;
            }

            // The status label is refreshed after the texts because its visibility depends on
            // whether Panel2 is collapsed.
            RefreshDevelopmentRegimeLabelsText();
            RefreshDevelopmentObjectStatusLabel();
        }

        /// <summary>
        /// The captions come from the actual collapse flags rather than from DevRegime. Re-laying
        /// out afterwards is needed because AutoSize changes each label's width with its text.
        /// </summary>
        private void RefreshDevelopmentRegimeLabelsText()
        {
            if (DevObjectRegime == null || DevAreaRegime == null)
                return;

            DevObjectRegime.Text = DevelopmentSplitContainer.Panel2Collapsed ? "Показать объекты" : "Скрыть объекты";
            DevAreaRegime.Text = DevelopmentSplitContainer.Panel1Collapsed ? "Показать область" : "Скрыть область";

            LayoutDevelopmentRegimeLabels();
        }

        /// <summary>
        /// Shows the status only when the objects pane is visible, a tree node is selected and
        /// developmentGnValue is set. Otherwise the label is hidden and its text cleared. The three
        /// texts mean view mode, editor with unsaved operations for this object, and editor with no
        /// changes. The edit-mode check comes first, so pending operations are reported only in
        /// edit mode.
        /// </summary>
        private void RefreshDevelopmentObjectStatusLabel()
        {
            if (DevObjectStatusLabel == null)
                return;

            bool objectsVisible = DevelopmentSplitContainer != null && !DevelopmentSplitContainer.Panel2Collapsed;
            bool hasSelectedObject = DevelopmentGnTreeView != null && DevelopmentGnTreeView.SelectedNode != null && developmentGnValue != null;
            DevObjectStatusLabel.Visible = objectsVisible && hasSelectedObject;

            if (!DevObjectStatusLabel.Visible)
            {
                DevObjectStatusLabel.Text = string.Empty;
                return;
            }

            string gnCode = GetCurrentDevelopmentGnCode();
            if (!GetGnEditMode(gnCode))
                DevObjectStatusLabel.Text = "Просмотр";
            else if (HasPendingDevelopmentOperationsForObject(gnCode))
                DevObjectStatusLabel.Text = "Редактор: не сохранен";
            else
                DevObjectStatusLabel.Text = "Редактор: нет изменений";

            LayoutDevelopmentRegimeLabels();
        }

        /// <summary>
        /// A blank code never matches. Otherwise the method scans every pending operation, skipping
        /// null entries or entries without a target, and compares Target.ObjectId to the code
        /// ignoring case.
        /// </summary>
        private bool HasPendingDevelopmentOperationsForObject(string gnCode)
        {
            if (string.IsNullOrWhiteSpace(gnCode))
                return false;

            return ZenviVoOperationManager.GetAllPendingOperations().Any(
                operation =>
                    operation != null &&
                    operation.Target != null &&
                    string.Equals(operation.Target.ObjectId, gnCode, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Sets up the operations list as a three-column detail view, showing execution time,
        /// operation name and object name at widths 170, 220 and 280 px. It titles the group box as
        /// unsaved operations, attaches the selection handler idempotently and refreshes the undo
        /// button state. Clearing the columns first means repeated calls do not append duplicate
        /// columns.
        /// </summary>
        private void InitDevelopmentOperationsListViews()
        {
            ConfigureListView(DevExecOperationsListView);

            DevExecOperationsListView.Columns.Clear();
            DevExecOperationsListView.Columns.Add("Дата и время выполнения", 170, HorizontalAlignment.Left);
            DevExecOperationsListView.Columns.Add("Название операции", 220, HorizontalAlignment.Left);
            DevExecOperationsListView.Columns.Add("Название объекта", 280, HorizontalAlignment.Left);

            DevGnObjectsOperationsHistGroupBox.Text = "Не сохраненные операции";

            DevExecOperationsListView.SelectedIndexChanged -= DevExecOperationsListView_SelectedIndexChanged;
            DevExecOperationsListView.SelectedIndexChanged += DevExecOperationsListView_SelectedIndexChanged;

            RefreshDevelopmentUndoToolStripButtonState();
        }

        /// <summary>
        /// Configures single-row, full-row selection with grid lines. HideSelection is false, so
        /// the selected row stays highlighted when the list loses focus. A null listView throws.
        /// </summary>
        private static void ConfigureListView(ListView listView)
        {
            listView.View = View.Details;
            listView.FullRowSelect = true;
            listView.GridLines = true;
            listView.MultiSelect = false;
            listView.HideSelection = false;
        }

        /// <summary>
        /// A drag starts only for a node whose value is movable. The node is selected first so the
        /// selection matches the dragged item. The TreeNode itself is the drag payload, which the
        /// DragEnter, DragOver and DragDrop handlers detect by type.
        /// </summary>
        private void DevelopmentGnTreeView_ItemDrag(object sender, ItemDragEventArgs e)
        {
            TreeNode node = e != null ? e.Item as TreeNode : null;
            ZenviVoDicValue value = node != null ? ExtractGeneralValue(node.Tag) : null;
            if (!CanMoveDevelopmentGnTreeValue(value))
                return;

            DevelopmentGnTreeView.SelectedNode = node;
            DevelopmentGnTreeView.DoDragDrop(node, DragDropEffects.Move);
        }

        /// <summary>
        /// Any drag carrying a TreeNode is accepted as a move on entry. Whether the current
        /// position is a valid drop target is decided in DragOver.
        /// </summary>
        private void DevelopmentGnTreeView_DragEnter(object sender, DragEventArgs e)
        {
            e.Effect = e != null &&
                       e.Data != null &&
                       e.Data.GetDataPresent(typeof(TreeNode))
                ? DragDropEffects.Move
                : DragDropEffects.None;
        }

        /// <summary>
        /// Screen coordinates are converted to tree client coordinates. The target node is null
        /// over empty space. The resolver also gets the pointer's client Y and decides whether a
        /// move is possible there, and its out values are not used here. An early return leaves the
        /// effect as previously set.
        /// </summary>
        private void DevelopmentGnTreeView_DragOver(object sender, DragEventArgs e)
        {
            if (e == null || e.Data == null || !e.Data.GetDataPresent(typeof(TreeNode)))
                return;

            TreeNode sourceNode = e.Data.GetData(typeof(TreeNode)) as TreeNode;
            Point clientPoint = DevelopmentGnTreeView.PointToClient(new Point(e.X, e.Y));
            TreeNode targetNode = DevelopmentGnTreeView.GetNodeAt(clientPoint);

            string targetGnCode;
            string moveTypeCode;
            e.Effect = TryResolveDevelopmentGnTreeMoveTarget(
                sourceNode,
                targetNode,
                clientPoint.Y,
                out targetGnCode,
                out moveTypeCode)
                ? DragDropEffects.Move
                : DragDropEffects.None;
        }

        /// <summary>
        /// The target is resolved again from the drop point rather than reusing DragOver's result,
        /// so the move uses the final pointer position. The move operation receives the source
        /// value's ValCode, the resolved target code and the move type.
        /// </summary>
        private void DevelopmentGnTreeView_DragDrop(object sender, DragEventArgs e)
        {
            if (e == null || e.Data == null || !e.Data.GetDataPresent(typeof(TreeNode)))
                return;

            TreeNode sourceNode = e.Data.GetData(typeof(TreeNode)) as TreeNode;
            Point clientPoint = DevelopmentGnTreeView.PointToClient(new Point(e.X, e.Y));
            TreeNode targetNode = DevelopmentGnTreeView.GetNodeAt(clientPoint);

            string targetGnCode;
            string moveTypeCode;
            if (!TryResolveDevelopmentGnTreeMoveTarget(
                sourceNode,
                targetNode,
                clientPoint.Y,
                out targetGnCode,
                out moveTypeCode))
            {
                return;
            }

            ZenviVoDicValue sourceValue = sourceNode != null ? ExtractGeneralValue(sourceNode.Tag) : null;
            if (sourceValue == null)
                return;

            ExecuteDevelopmentGnTreeMoveOperation(sourceValue.ValCode, targetGnCode, moveTypeCode);
        }

        /// <summary>
        /// The system model, system folder and menu view nodes can never be dragged; every other
        /// node with a value can. GetGnType returns an int, so each enum case is cast for
        /// comparison.
        /// </summary>
        private static bool CanMoveDevelopmentGnTreeValue(ZenviVoDicValue value)
        {
            if (value == null)
                return false;

            switch (value.GetGnType())
            {
                case (int)ZENVIVOGnTypes.SystemModel:
                case (int)ZENVIVOGnTypes.SystemFolder:
                case (int)ZENVIVOGnTypes.MenuView:
                    return false;

                default:
                    return true;
            }
        }
    }
}
