/*
 * Drives the files and tasks area of the panel. It docks and lays out a row of file action radio
 * buttons, an execute button, a base version combo box, a checkable files list and a flowing set
 * of task links. The chosen file action switches the base version combo box on or off, reloads the
 * combo box and refreshes the files list. Check changes in the list are validated against the
 * selected operation, and failures are shown as error 9124. Two flags,
 * isUpdatingManagementFileChecks and isVersionBaseComboBoxLoading, keep event handlers quiet while
 * the code itself changes checks or combo selection. Fonts are created once and shared by the
 * labels and buttons that switch between them on hover or selection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElveBex.DraroTro;

namespace ElveBex.ZENVIVORepModel
{
    public partial class ModelPanel2 : UserControl
    {
        /// <summary>
        /// Compares the text box with both stored copies of the version name, ValName and the first
        /// attribute value, using an ordinal, case-sensitive comparison. It returns false when
        /// there is no version or no text box, so callers treat that as no change.
        /// </summary>
        private bool IsManagementVersionNameChanged(ZenviVoDicValue version)
        {
            if (version == null || VersionNameTextBox == null)
                return false;

            // A null Text is read as empty, so it matches a missing ValName.
            var currentText = VersionNameTextBox.Text ?? string.Empty;
            var storedName = version.ValName == null ? string.Empty : Convert.ToString(version.ValName);
            // Empty when AttrVals is null, has no elements or holds null at index 0. Any other
            // object is turned into text by Convert.ToString.
            var storedAttributeName = version.AttrVals != null && version.AttrVals.Length > 0 && version.AttrVals[0] != null
                ? Convert.ToString(version.AttrVals[0])
                : string.Empty;

            // Counts as changed when the text differs from either stored copy. If ValName and
            // AttrVals[0] already disagree, this is always true. With no AttrVals, only ValName
            // is compared.
            return !string.Equals(currentText, storedName, StringComparison.Ordinal) ||
                   (version.AttrVals != null && version.AttrVals.Length > 0 &&
                    !string.Equals(currentText, storedAttributeName, StringComparison.Ordinal));
        }

        /// <summary>
        /// Writes the text box value into ValName and, when AttrVals has at least one element, into
        /// AttrVals[0] too. Once both copies match the text box, IsManagementVersionNameChanged
        /// returns false for the same text.
        /// </summary>
        private void SyncVersionNameFromTextBox(ZenviVoDicValue version)
        {
            if (version == null || VersionNameTextBox == null)
                return;

            version.ValName = VersionNameTextBox.Text;
            if (version.AttrVals != null && version.AttrVals.Length > 0)
                version.AttrVals[0] = version.ValName;
        }

        /// <summary>
        /// Records edits only for versions that already exist. New and Deleted versions are left
        /// alone. When both flags are set, SetEditionState(0) runs before SetEditionState(1).
        /// </summary>
        private void MarkManagementVersionChanged(ZenviVoDicValue version, bool nameChanged, bool parametersChanged)
        {
            if (version == null || version.State == ZenviVoDicValue.DicValueState.New || version.State == ZenviVoDicValue.DicValueState.Deleted)
                return;

            if (parametersChanged)
                version.SetEditionState(0);

            if (nameChanged)
                version.SetEditionState(1);
        }

        /// <summary>
        /// One-time wiring of the files area. Each handler is removed and then added again, so
        /// calling this more than once never subscribes a handler twice. Buttons are set up and
        /// their fonts cached before ArrangeFileActionButtons and RefreshFileActionButtonFonts use
        /// them. RefreshVersionBaseControlsState then sets the combo box and files list to match
        /// whichever action is checked.
        /// </summary>
        private void InitializeFilesGroupBoxButtons()
        {
            SetupFilesAndTasksDocking();
            SetupExecuteButton();
            SetupFilesSelectionLabels();

            if (FilesListView != null)
            {
                FilesListView.ItemCheck -= FilesListView_ItemCheck;
                FilesListView.ItemCheck += FilesListView_ItemCheck;
            }

            var actionButtons = GetFileActionButtons();

            foreach (var button in actionButtons)
                SetupFileActionButton(button);

            if (FilesTopPanel != null)
            {
                FilesTopPanel.Resize -= FilesTopPanel_Resize;
                FilesTopPanel.Resize += FilesTopPanel_Resize;
            }

            ArrangeFileActionButtons();
            RefreshVersionBaseControlsState();
            RefreshFileActionButtonFonts();
        }

        /// <summary>
        /// Builds the regular and underlined link fonts from the control's current Font, only if
        /// they don't exist yet. Both selection labels share these two Font objects and swap
        /// between them on hover.
        /// </summary>
        private void SetupFilesSelectionLabels()
        {
            if (FilesSelectionPanel == null)
                return;

            if (filesSelectionRegularLabelFont == null)
                filesSelectionRegularLabelFont = new Font(Font, FontStyle.Regular);
            if (filesSelectionHoverLabelFont == null)
                filesSelectionHoverLabelFont = new Font(Font, FontStyle.Underline);

            SetupFilesSelectionLabel(FilesSelectAllLabel, FilesSelectAllLabel_Click);
            SetupFilesSelectionLabel(FilesClearSelectionLabel, FilesClearSelectionLabel_Click);

            FilesSelectionPanel.Resize -= FilesSelectionPanel_Resize;
            FilesSelectionPanel.Resize += FilesSelectionPanel_Resize;
            ArrangeFilesSelectionControls();
        }

        /// <summary>
        /// Turns a label into a link-style control. AutoSize is off and Dock is None because
        /// ArrangeFilesSelectionControls sets its bounds by hand. The remove-then-add pattern lets
        /// this run again without stacking Click or hover handlers.
        /// </summary>
        private void SetupFilesSelectionLabel(Label label, EventHandler clickHandler)
        {
            if (label == null)
                return;

            label.AutoSize = false;
            label.Cursor = Cursors.Hand;
            label.Dock = DockStyle.None;
            label.TextAlign = ContentAlignment.MiddleLeft;
            label.ForeColor = SystemColors.HotTrack;
            label.Font = filesSelectionRegularLabelFont;

            label.Click -= clickHandler;
            label.Click += clickHandler;

            label.MouseEnter -= FilesSelectionLabel_MouseEnter;
            label.MouseEnter += FilesSelectionLabel_MouseEnter;

            label.MouseLeave -= FilesSelectionLabel_MouseLeave;
            label.MouseLeave += FilesSelectionLabel_MouseLeave;
        }

        /// <summary>
        /// Splits the selection panel into two equal halves, with any odd pixel going to the right
        /// label. For example, a width of 301 gives "select all" 0..150 and "clear" 150..301. Row
        /// height never drops below 20, even if the panel is shorter.
        /// </summary>
        private void ArrangeFilesSelectionControls()
        {
            if (FilesSelectionPanel == null)
                return;

            var rowHeight = Math.Max(20, FilesSelectionPanel.ClientSize.Height);
            var panelWidth = FilesSelectionPanel.ClientSize.Width;
            var selectAllWidth = Math.Max(0, panelWidth / 2);
            var clearSelectionWidth = Math.Max(0, panelWidth - selectAllWidth);

            if (FilesSelectAllLabel != null)
                FilesSelectAllLabel.SetBounds(0, 0, selectAllWidth, rowHeight);
            if (FilesClearSelectionLabel != null)
                FilesClearSelectionLabel.SetBounds(selectAllWidth, 0, clearSelectionWidth, rowHeight);
        }

        private void FilesSelectionPanel_Resize(object sender, EventArgs e)
        {
            ArrangeFilesSelectionControls();
        }

        private void FilesSelectAllLabel_Click(object sender, EventArgs e)
        {
            SetAllManagementFileItemsChecked(true);
        }

        private void FilesClearSelectionLabel_Click(object sender, EventArgs e)
        {
            SetAllManagementFileItemsChecked(false);
        }

        private void FilesSelectionLabel_MouseEnter(object sender, EventArgs e)
        {
            var label = sender as Label;
            if (label == null)
                return;

            label.Font = filesSelectionHoverLabelFont;
        }

        private void FilesSelectionLabel_MouseLeave(object sender, EventArgs e)
        {
            var label = sender as Label;
            if (label == null)
                return;

            label.Font = filesSelectionRegularLabelFont;
        }

        /// <summary>
        /// Checks or unchecks every item in one pass. Unchecking always succeeds. Checking
        /// validates each item against the operation selected now, and an item that fails stays
        /// unchecked and is collected for one combined error message. The
        /// isUpdatingManagementFileChecks flag makes FilesListView_ItemCheck skip the per-item
        /// validation and refresh it would otherwise run for every item.
        /// </summary>
        private void SetAllManagementFileItemsChecked(bool isChecked)
        {
            if (FilesListView == null)
                return;

            var operationCode = GetSelectedManagementFileOperationCode();
            var validationErrors = new List<ManagementFileListItemData>();
            // Set before the loop and reset in finally, so an exception can't leave the ItemCheck
            // handler switched off.
            isUpdatingManagementFileChecks = true;
            FilesListView.BeginUpdate();
            try
            {
                foreach (ListViewItem item in FilesListView.Items)
                {
                    if (item == null)
                        continue;

                    if (!isChecked)
                    {
                        item.Checked = false;
                        continue;
                    }

                    // Tag can be something other than ManagementFileListItemData, in which case
                    // data is null and is still passed to validation.
                    var data = item.Tag as ManagementFileListItemData;
                    string validationFailure = GetManagementFileValidationFailure(operationCode, data);
                    if (validationFailure == null)
                    {
                        item.Checked = true;
                    }
                    else
                    {
                        item.Checked = false;
                        validationErrors.Add(data);
                    }
                }
            }
            finally
            {
                FilesListView.EndUpdate();
                isUpdatingManagementFileChecks = false;
            }

            // Runs once after the bulk change because the ItemCheck handler returned early for
            // every item.
            RefreshManagementFileStatuses();

            if (validationErrors.Count > 0)
            {
                string errorsDescription;
                // Called here only to build the text describing the failed items. Its return value
                // is not needed, since those items are already unchecked.
                ValidateManagementFileStatusesForOperation(operationCode, validationErrors, out errorsDescription);
                ZenviVoMessage.ZenviVoError(9124, errorsDescription, "ERROR");
            }
        }

        /// <summary>
        /// Validates a single item as the user checks it. ItemCheck fires before the new state is
        /// applied, so setting NewValue back to CurrentValue undoes the check. Unchecking is never
        /// validated. The handler does nothing while the list is being rebuilt or changed in bulk.
        /// </summary>
        private void FilesListView_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            if (isRefreshingManagementFilesList || isUpdatingManagementFileChecks)
                return;
            if (FilesListView == null)
                return;
            if (e.Index < 0 || e.Index >= FilesListView.Items.Count)
                return;
            if (e.NewValue == CheckState.Checked)
            {
                var item = FilesListView.Items[e.Index];
                // A missing item or a Tag of another type gives null data, which is validated as a
                // list with one null entry.
                var data = item != null ? item.Tag as ManagementFileListItemData : null;
                var operationCode = GetSelectedManagementFileOperationCode();
                string errorsDescription;
                if (!ValidateManagementFileStatusesForOperation(operationCode,
                    new List<ManagementFileListItemData> { data }, out errorsDescription))
                {
                    e.NewValue = e.CurrentValue;
                    ZenviVoMessage.ZenviVoError(9124, errorsDescription, "ERROR");
                }
            }

            RefreshManagementFileStatuses();
        }

        /// <summary>
        /// Rewrites the third column (index 2) of each row with a status looked up by the row's
        /// full file path. Rows with fewer than three sub-items or without
        /// ManagementFileListItemData in Tag are skipped. BeginUpdate and EndUpdate group the edits
        /// into one repaint.
        /// </summary>
        private void RefreshManagementFileStatuses()
        {
            if (FilesListView == null)
                return;

            FilesListView.BeginUpdate();
            try
            {
                foreach (ListViewItem item in FilesListView.Items)
                {
                    if (item == null || item.SubItems.Count <= 2)
                        continue;

                    ManagementFileListItemData data = item.Tag as ManagementFileListItemData;
                    if (data == null)
                        continue;

                    ManagementFileStatus status = GetManagementFileStatus(data.FullFilePath);
                    item.SubItems[2].Text = GetManagementFileStatusText(status);
                }
            }
            finally
            {
                FilesListView.EndUpdate();
            }
        }

        /// <summary>
        /// Fill-docked controls take the space their Top and Bottom docked siblings leave in the
        /// same parent. Each assignment is skipped for a control that is null.
        /// </summary>
        private void SetupFilesAndTasksDocking()
        {
            if (FilesGroupBox != null)
                FilesGroupBox.Dock = DockStyle.Fill;
            if (FilesTopPanel != null)
                FilesTopPanel.Dock = DockStyle.Top;
            if (FilesPathLabel != null)
                FilesPathLabel.Dock = DockStyle.Top;
            if (FilesListView != null)
                FilesListView.Dock = DockStyle.Fill;
            if (FilesSelectionPanel != null)
                FilesSelectionPanel.Dock = DockStyle.Bottom;
            if (TaskGroupBox != null)
                TaskGroupBox.Dock = DockStyle.Bottom;
        }

        /// <summary>
        /// Creates the task link fonts whenever they are missing, even if the panel already exists.
        /// It creates the flow panel only once, on the first call.
        /// </summary>
        private void EnsureTaskOperationsPanel()
        {
            if (TaskGroupBox == null)
                return;

            if (taskRegularLabelFont == null)
                taskRegularLabelFont = new Font(Font, FontStyle.Regular);
            if (taskHoverLabelFont == null)
                taskHoverLabelFont = new Font(Font, FontStyle.Underline);

            if (taskOperationsFlowLayoutPanel != null)
                return;

            taskOperationsFlowLayoutPanel = new FlowLayoutPanel();
            taskOperationsFlowLayoutPanel.Name = "TaskOperationsFlowLayoutPanel";
            taskOperationsFlowLayoutPanel.Dock = DockStyle.Fill;
            taskOperationsFlowLayoutPanel.AutoScroll = true;
            taskOperationsFlowLayoutPanel.WrapContents = true;
            taskOperationsFlowLayoutPanel.FlowDirection = FlowDirection.LeftToRight;
            taskOperationsFlowLayoutPanel.Padding = new Padding(8);
            taskOperationsFlowLayoutPanel.Resize += TaskOperationsFlowLayoutPanel_Resize;
            TaskGroupBox.Controls.Add(taskOperationsFlowLayoutPanel);
            // In WinForms, the control at the front of the z-order docks last. Bringing the Fill
            // panel to the front makes it take only the space the group box's other docked
            // children leave.
            taskOperationsFlowLayoutPanel.BringToFront();
        }

        /// <summary>
        /// Rebuilds the task links from scratch. Old labels are removed first, so the panel ends up
        /// empty whenever no model or version is loaded, or no task list is returned. The early
        /// returns inside try still reach ResumeLayout in finally.
        /// </summary>
        private void RefreshManagementTaskLabels()
        {
            EnsureTaskOperationsPanel();
            if (taskOperationsFlowLayoutPanel == null)
                return;

            taskOperationsFlowLayoutPanel.SuspendLayout();
            try
            {
                taskOperationsFlowLayoutPanel.Controls.Clear();

                var fModel = GetManagementFullModelForFiles();
                if (fModel == null || fModel.Model == null || fModel.Model.Vers == null)
                    return;

                var tasks = GetManagementTaskList(fModel);
                if (tasks == null)
                    return;

                // Null tasks and tasks marked Deleted get no link.
                foreach (var task in tasks.Where(t => t != null && t.State != ZenviVoDicValue.DicValueState.Deleted))
                    taskOperationsFlowLayoutPanel.Controls.Add(CreateManagementTaskLabel(task));

                // Applies the width limit for the panel's current width to the new labels before
                // layout resumes.
                RefreshManagementTaskLabelLayout();
            }
            finally
            {
                taskOperationsFlowLayoutPanel.ResumeLayout();
            }
        }

        /// <summary>
        /// Returns an empty list, without a message, when the add-in or its WorkBooks service is
        /// missing. A failure inside GetTaskList is shown as error 9130 and also gives an empty
        /// list, so the caller just shows no links. A null result from GetTaskList is passed
        /// through, and the caller checks for it.
        /// </summary>
        private List<ZenviVoDicValue> GetManagementTaskList(ZenviVoFullModel fModel)
        {
            try
            {
                return Globals.ThisAddIn != null && Globals.ThisAddIn.WorkBooks != null
                    ? Globals.ThisAddIn.WorkBooks.GetTaskList(fModel)
                    : new List<ZenviVoDicValue>();
            }
            catch (Exception ex)
            {
                ZenviVoMessage.ZenviVoError(9130, ex.Message, "ERROR");
                return new List<ZenviVoDicValue>();
            }
        }

        /// <summary>
        /// Builds one clickable task link. The text is ValName, or ValCode when ValName is null or
        /// whitespace. The task is stored in Tag for the click handler. With AutoSize on, a
        /// MaximumSize height of 0 leaves the height unlimited, so long names wrap at the width
        /// limit instead of being cut off.
        /// </summary>
        private Label CreateManagementTaskLabel(ZenviVoDicValue task)
        {
            var label = new Label();
            label.AutoSize = true;
            label.Cursor = Cursors.Hand;
            label.TextAlign = ContentAlignment.MiddleRight;
            label.Margin = new Padding(0, 0, 16, 8);
            label.Font = taskRegularLabelFont;
            label.ForeColor = SystemColors.HotTrack;
            label.Text = task != null
                ? !string.IsNullOrWhiteSpace(task.ValName) ? task.ValName : task.ValCode
                : string.Empty;
            label.Tag = task;
            label.MaximumSize = new Size(GetManagementTaskLabelMaxWidth(), 0);
            label.Click += ManagementTaskLabel_Click;
            label.MouseEnter += ManagementTaskLabel_MouseEnter;
            label.MouseLeave += ManagementTaskLabel_MouseLeave;
            return label;
        }

        /// <summary>
        /// Runs the task stored in the label's Tag. It stops with error 9131 when no model or
        /// version is loaded, and with 9133 when the WorkBooks service is missing. A non-zero
        /// result from RunTask is shown using that result as the error code, with the description
        /// RunTask returned. An exception is shown as 9132.
        /// </summary>
        private void ManagementTaskLabel_Click(object sender, EventArgs e)
        {
            var label = sender as Label;
            var task = label != null ? label.Tag as ZenviVoDicValue : null;
            if (task == null)
                return;

            var fModel = GetManagementFullModelForFiles();
            if (fModel == null || fModel.Model == null || fModel.Model.Vers == null)
            {
                ZenviVoMessage.ZenviVoError(9131, "Не выбрана версия или не загружена модель администратора для запуска задания", "ERROR");
                return;
            }

            if (Globals.ThisAddIn == null || Globals.ThisAddIn.WorkBooks == null)
            {
                ZenviVoMessage.ZenviVoError(9133, "Не найден сервис Globals.ThisAddIn.WorkBooks для запуска задания", "ERROR");
                return;
            }

            try
            {
                string description;
                int res = Globals.ThisAddIn.WorkBooks.RunTask(task, out description);
                if (res != 0)
                    ZenviVoMessage.ZenviVoError(res, description, "ERROR");
            }
            catch (Exception ex)
            {
                ZenviVoMessage.ZenviVoError(9132, ex.Message, "ERROR");
            }
        }

        private void ManagementTaskLabel_MouseEnter(object sender, EventArgs e)
        {
            var label = sender as Label;
            if (label == null)
                return;

            label.Font = taskHoverLabelFont;
        }

        private void ManagementTaskLabel_MouseLeave(object sender, EventArgs e)
        {
            var label = sender as Label;
            if (label == null)
                return;

            label.Font = taskRegularLabelFont;
        }

        /// <summary>
        /// Keeps the labels' width limit in step with the panel as it is resized.
        /// </summary>
        private void TaskOperationsFlowLayoutPanel_Resize(object sender, EventArgs e)
        {
            RefreshManagementTaskLabelLayout();
        }

        /// <summary>
        /// Only the width part of MaximumSize changes, and the height stays unlimited, so existing
        /// labels rewrap to the new width.
        /// </summary>
        private void RefreshManagementTaskLabelLayout()
        {
            if (taskOperationsFlowLayoutPanel == null)
                return;

            var maxWidth = GetManagementTaskLabelMaxWidth();
            foreach (Control control in taskOperationsFlowLayoutPanel.Controls)
            {
                var label = control as Label;
                if (label != null)
                    label.MaximumSize = new Size(maxWidth, 0);
            }
        }

        /// <summary>
        /// Allows each task link about half of the usable width, but never less than 160. Usable
        /// width is the client width minus the padding (16 for Padding(8)), the scroll bar width
        /// and 24 more. For example, a 500-pixel panel with a 17-pixel scroll bar gives 443, halved
        /// to 221. A 300-pixel panel gives 243, whose half, 121, is raised to 160.
        /// </summary>
        private int GetManagementTaskLabelMaxWidth()
        {
            if (taskOperationsFlowLayoutPanel == null)
                return 160;

            var clientWidth = taskOperationsFlowLayoutPanel.ClientSize.Width
                - taskOperationsFlowLayoutPanel.Padding.Horizontal
                - SystemInformation.VerticalScrollBarWidth
                - 24;
            // The second check is still needed: usable widths from 160 to 319 pass this test, but
            // their half is below 160.
            if (clientWidth < 160)
                return 160;

            var maxWidth = clientWidth / 2;
            return maxWidth < 160 ? 160 : maxWidth;
        }

        /// <summary>
        /// Shows the Run resource as an icon-only flat button. Putting the image in an ImageList
        /// sized ExecuteButtonImageSize square draws the picture at that size, whatever the
        /// resource's own size. Each call builds a new ImageList, and the Click handler is
        /// re-subscribed without duplication.
        /// </summary>
        private void SetupExecuteButton()
        {
            if (ExecuteButton == null)
                return;

            var buttonImage = Properties.Resources.Run;

            var imageList = new ImageList();
            imageList.ColorDepth = ColorDepth.Depth32Bit;
            imageList.ImageSize = new Size(ExecuteButtonImageSize, ExecuteButtonImageSize);
            imageList.Images.Add(buttonImage);

            ExecuteButton.AutoSize = false;
            ExecuteButton.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            ExecuteButton.Text = string.Empty;
            ExecuteButton.BackgroundImage = null;
            ExecuteButton.Image = null;
            ExecuteButton.ImageList = imageList;
            ExecuteButton.ImageIndex = 0;
            ExecuteButton.ImageAlign = ContentAlignment.MiddleCenter;
            ExecuteButton.FlatStyle = FlatStyle.Flat;
            ExecuteButton.FlatAppearance.BorderSize = 0;
            ExecuteButton.FlatAppearance.MouseOverBackColor = SystemColors.ControlLight;
            ExecuteButton.FlatAppearance.MouseDownBackColor = SystemColors.ControlDark;
            ExecuteButton.BackColor = System.Drawing.Color.Transparent;
            ExecuteButton.UseVisualStyleBackColor = false;
            ExecuteButton.TabStop = false;
            ExecuteButton.Click -= ExecuteButton_Click;
            ExecuteButton.Click += ExecuteButton_Click;
        }

        /// <summary>
        /// Returns the six file action buttons that exist, with nulls removed. Setup and font
        /// refresh use this list. Layout places each button by name.
        /// </summary>
        private RadioButton[] GetFileActionButtons()
        {
            return new[]
            {
                FileOpenRadioButton,
                FileCreateRadioButton,
                FileSyncRadioButton,
                FileCreateFromRadioButton,
                FileSaveRadioButton,
                FileCloseRadioButton
            }.Where(b => b != null).ToArray();
        }

        /// <summary>
        /// Makes a radio button look like a push button. The fonts are cached before the
        /// CheckedChanged handler is attached, so SetFileActionButtonFont can find them.
        /// </summary>
        private void SetupFileActionButton(RadioButton button)
        {
            if (button == null)
                return;

            button.Appearance = Appearance.Button;
            button.FlatStyle = FlatStyle.Popup;
            button.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            button.AutoSize = false;
            button.TextAlign = ContentAlignment.MiddleCenter;
            button.UseVisualStyleBackColor = true;
            EnsureFileActionButtonFonts(button);
            button.CheckedChanged -= FileActionRadioButton_CheckedChanged;
            button.CheckedChanged += FileActionRadioButton_CheckedChanged;
        }

        /// <summary>
        /// Caches a regular and an active font per button, once, built from the button's font at
        /// the first call. The active font is bold and one unit larger, in the regular font's unit.
        /// For example, a regular font of 9 points gives a bold 10-point active font.
        /// </summary>
        private void EnsureFileActionButtonFonts(RadioButton button)
        {
            if (button == null || button.Font == null || fileActionRegularFonts.ContainsKey(button))
                return;

            var regularFont = new Font(button.Font, FontStyle.Regular);
            var activeFont = new Font(regularFont.FontFamily, regularFont.Size + 1, FontStyle.Bold, regularFont.Unit);
            fileActionRegularFonts[button] = regularFont;
            fileActionActiveFonts[button] = activeFont;
        }

        private void FilesTopPanel_Resize(object sender, EventArgs e)
        {
            ArrangeFileActionButtons();
        }

        /// <summary>
        /// Lays out the file actions in a grid. The square execute button sits at the left. Open,
        /// Save and Close are stacked in the first column. Create and Sync sit side by side in the
        /// right area, with Create From and the base version combo box below them spanning both
        /// sub-columns. Row tops are 8, 38 and 68, and the combo box is placed at 70.
        /// </summary>
        private void ArrangeFileActionButtons()
        {
            if (FilesTopPanel == null)
                return;

            const int buttonsTop = 8;
            const int buttonsLeft = 4;
            const int executeButtonWidth = ExecuteButtonImageSize;
            const int executeButtonHeight = ExecuteButtonImageSize;
            const int actionButtonHeight = 28;
            const int actionButtonVerticalGap = 2;
            const int leftColumnRightGap = 12;
            const int rightColumnLeftGap = 16;
            const int columnGap = 6;
            const int rowGap = 14;

            if (ExecuteButton != null)
                ExecuteButton.SetBounds(buttonsLeft, buttonsTop, executeButtonWidth, executeButtonHeight);

            var firstColumnLeft = buttonsLeft + executeButtonWidth + leftColumnRightGap;
            // The three gaps and rowGap are taken off first. rowGap ends up as the margin on the
            // right edge, because the right area ends 14 pixels before the panel's client width
            // when its width is even, and 15 pixels before when odd.
            var availableWidth = FilesTopPanel.ClientSize.Width - firstColumnLeft - rightColumnLeftGap - columnGap - rowGap;
            if (availableWidth < 0)
                availableWidth = 0;

            // The left column gets this fixed fraction of the available width, rounded, and the
            // right area gets the rest. For example, 500 available gives left 116 and right 384.
            // The right area splits into two sub-columns of 192 with a 6-pixel gap, so a spanning
            // control is 390 wide.
            var leftColumnWidth = (int)Math.Round(availableWidth * 0.23293172690763053d);
            var rightColumnWidth = availableWidth - leftColumnWidth;
            var rightSubColumnWidth = rightColumnWidth / 2;
            var secondColumnLeft = firstColumnLeft + leftColumnWidth + rightColumnLeftGap;
            var thirdColumnLeft = secondColumnLeft + rightSubColumnWidth + columnGap;
            var combinedRightColumnWidth = rightSubColumnWidth * 2 + columnGap;

            if (FileOpenRadioButton != null)
                FileOpenRadioButton.SetBounds(firstColumnLeft, buttonsTop, leftColumnWidth, actionButtonHeight);
            if (FileSaveRadioButton != null)
                FileSaveRadioButton.SetBounds(firstColumnLeft, buttonsTop + actionButtonHeight + actionButtonVerticalGap, leftColumnWidth, actionButtonHeight);
            if (FileCloseRadioButton != null)
                FileCloseRadioButton.SetBounds(firstColumnLeft, buttonsTop + 2 * (actionButtonHeight + actionButtonVerticalGap), leftColumnWidth, actionButtonHeight);

            if (FileCreateRadioButton != null)
                FileCreateRadioButton.SetBounds(secondColumnLeft, buttonsTop, rightSubColumnWidth, actionButtonHeight);
            if (FileSyncRadioButton != null)
                FileSyncRadioButton.SetBounds(thirdColumnLeft, buttonsTop, rightSubColumnWidth, actionButtonHeight);
            if (FileCreateFromRadioButton != null)
                FileCreateFromRadioButton.SetBounds(secondColumnLeft, buttonsTop + actionButtonHeight + actionButtonVerticalGap, combinedRightColumnWidth, actionButtonHeight);
            if (VersionBaseComboBox != null)
                VersionBaseComboBox.SetBounds(
                    secondColumnLeft,
                    buttonsTop + 2 * (actionButtonHeight + actionButtonVerticalGap) + 2,
                    combinedRightColumnWidth,
                    VersionBaseComboBox.Height);
        }

        /// <summary>
        /// A change of checked action changes which base version is allowed and which file list
        /// applies, so both are refreshed along with the bold active-button font.
        /// </summary>
        private void FileActionRadioButton_CheckedChanged(object sender, EventArgs e)
        {
            RefreshVersionBaseControlsState();
            RefreshFileActionButtonFonts();
        }

        private void RefreshFileActionButtonFonts()
        {
            foreach (var button in GetFileActionButtons())
                SetFileActionButtonFont(button);
        }

        /// <summary>
        /// Puts the cached bold font on the checked button and the regular font on the others. The
        /// font is assigned only when the button doesn't already hold that exact Font object, which
        /// avoids repeated font changes on every refresh.
        /// </summary>
        private void SetFileActionButtonFont(RadioButton button)
        {
            if (button == null)
                return;

            EnsureFileActionButtonFonts(button);

            Font regularFont;
            Font activeFont;
            if (!fileActionRegularFonts.TryGetValue(button, out regularFont) ||
                !fileActionActiveFonts.TryGetValue(button, out activeFont))
                return;

            var targetFont = button.Checked ? activeFont : regularFont;
            if (!ReferenceEquals(button.Font, targetFont))
                button.Font = targetFont;
        }

        /// <summary>
        /// The base version combo box is usable only in Create From mode. Its look, its contents
        /// and the files list are then refreshed in that order, so the list is rebuilt after the
        /// base selection is settled.
        /// </summary>
        private void RefreshVersionBaseControlsState()
        {
            var isCreateFrom = FileCreateFromRadioButton != null && FileCreateFromRadioButton.Checked;

            if (VersionBaseComboBox != null)
                VersionBaseComboBox.Enabled = isCreateFrom;

            RefreshVersionBaseComboBoxAppearance();
            RefreshVersionBaseComboBox();
            RefreshManagementFilesList();
        }

        private void VersionBaseComboBox_EnabledChanged(object sender, EventArgs e)
        {
            RefreshVersionBaseComboBoxAppearance();
        }

        /// <summary>
        /// Finds the color the group box really shows by walking up the parent chain to the first
        /// fully opaque, non-empty BackColor. For example, a Transparent group box inside a White
        /// panel gives White. If no such color is found, the system control color is used.
        /// </summary>
        private Color GetFilesGroupBoxDisplayBackColor()
        {
            for (var control = (Control)FilesGroupBox; control != null; control = control.Parent)
            {
                var color = control.BackColor;
                if (!color.IsEmpty && color != Color.Transparent && color.A == 255)
                    return color;
            }

            return SystemColors.Control;
        }

        /// <summary>
        /// The combo box takes the background of its surroundings, and its text is grayed when
        /// either it or the files group box is disabled. Invalidate makes the owner-drawn items
        /// repaint with the new colors.
        /// </summary>
        private void RefreshVersionBaseComboBoxAppearance()
        {
            if (VersionBaseComboBox == null)
                return;

            var backColor = GetFilesGroupBoxDisplayBackColor();
            var isEnabledForDisplay = VersionBaseComboBox.Enabled && (FilesGroupBox == null || FilesGroupBox.Enabled);

            VersionBaseComboBox.BackColor = backColor;
            VersionBaseComboBox.ForeColor = isEnabledForDisplay
                ? SystemColors.ControlText
                : SystemColors.GrayText;
            VersionBaseComboBox.Invalidate();
        }

        /// <summary>
        /// Owner-draw handler for the base version combo box. Disabled items use the surrounding
        /// background and gray text. Highlight colors apply only to the selected item in the
        /// drop-down list, never to the edit part. With index -1, such as after
        /// SetVersionBaseComboBoxEmpty, the combo box's own Text is drawn. Long text is cut with an
        /// ellipsis.
        /// </summary>
        private void VersionBaseComboBox_DrawItem(object sender, DrawItemEventArgs e)
        {
            var comboBox = sender as ComboBox;
            if (comboBox == null)
                return;

            var isEditPart = (e.State & DrawItemState.ComboBoxEdit) == DrawItemState.ComboBoxEdit;
            var isSelected = (e.State & DrawItemState.Selected) == DrawItemState.Selected && !isEditPart;
            var isEnabled = comboBox.Enabled && (FilesGroupBox == null || FilesGroupBox.Enabled);
            var backColor = GetFilesGroupBoxDisplayBackColor();
            Color itemBackColor;
            Color itemForeColor;

            if (!isEnabled)
            {
                itemBackColor = backColor;
                itemForeColor = SystemColors.GrayText;
            }
            else if (isSelected)
            {
                itemBackColor = SystemColors.Highlight;
                itemForeColor = SystemColors.HighlightText;
            }
            else
            {
                itemBackColor = backColor;
                itemForeColor = SystemColors.ControlText;
            }

            using (var brush = new SolidBrush(itemBackColor))
            {
                e.Graphics.FillRectangle(brush, e.Bounds);
            }

            var itemText = e.Index >= 0 && e.Index < comboBox.Items.Count
                ? comboBox.GetItemText(comboBox.Items[e.Index])
                : comboBox.Text;
            TextRenderer.DrawText(e.Graphics, itemText, comboBox.Font, e.Bounds, itemForeColor,
                TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);

            if (isSelected)
                e.DrawFocusRectangle();
        }

        /// <summary>
        /// Ignores selection changes made by the code itself while isVersionBaseComboBoxLoading is
        /// set. Choosing the version already being worked on as its own base (codes compared
        /// case-insensitively) clears the selection instead of reloading the files list.
        /// </summary>
        private void VersionBaseComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (isVersionBaseComboBoxLoading)
                return;

            var selectedVersion = GetSelectedManagementVersion();
            var selectedBaseVersion = GetSelectedBaseManagementVersion();
            if (selectedVersion != null && selectedBaseVersion != null &&
                string.Equals(selectedVersion.ValCode, selectedBaseVersion.ValCode, StringComparison.OrdinalIgnoreCase))
            {
                SetVersionBaseComboBoxEmpty();
                return;
            }

            RefreshManagementFilesList();
        }

        private ZenviVoDicValue GetSelectedBaseManagementVersion()
        {
            return VersionBaseComboBox != null ? VersionBaseComboBox.SelectedItem as ZenviVoDicValue : null;
        }

        /// <summary>
        /// Rebinds the base version list to every non-deleted version with a non-blank code other
        /// than the current version, then picks a selection. The combo box is left empty outside
        /// Create From mode. Otherwise the previous choice is restored if it is still listed, the
        /// first item is picked if not, and the box is left empty if the list is empty. For
        /// example, with versions A, B and C, current version B and a previous choice of C, the
        /// list is A, C and C stays selected. If the previous choice had been B, A would be
        /// selected. The loading flag keeps the rebinding from triggering
        /// VersionBaseComboBox_SelectedIndexChanged.
        /// </summary>
        private void RefreshVersionBaseComboBox(List<ZenviVoDicValue> versionValues = null)
        {
            if (VersionBaseComboBox == null)
                return;

            // The previous selection is read before rebinding, because binding replaces the items
            // and the selection.
            string prevSelectedCode = null;
            var prevSelected = VersionBaseComboBox.SelectedItem as ZenviVoDicValue;
            if (prevSelected != null)
                prevSelectedCode = prevSelected.ValCode;

            var currentVersion = GetSelectedManagementVersion();
            var currentVersionCode = currentVersion != null ? currentVersion.ValCode : null;
            var allVersionValues = versionValues ?? GetManagementVersionValues();
            var versionValuesForBaseCombo = allVersionValues
                .Where(v =>
                    v != null &&
                    v.State != ZenviVoDicValue.DicValueState.Deleted &&
                    !string.IsNullOrWhiteSpace(v.ValCode) &&
                    !string.Equals(v.ValCode, currentVersionCode, StringComparison.OrdinalIgnoreCase))
                .ToList();
            var isCreateFrom = FileCreateFromRadioButton != null && FileCreateFromRadioButton.Checked;

            isVersionBaseComboBoxLoading = true;
            try
            {
                BindManagementVersionComboBox(VersionBaseComboBox, versionValuesForBaseCombo);

                if (!isCreateFrom)
                {
                    SetVersionBaseComboBoxEmpty();
                }
                else if (!string.IsNullOrWhiteSpace(prevSelectedCode) &&
                         !string.Equals(prevSelectedCode, currentVersionCode, StringComparison.OrdinalIgnoreCase) &&
                         versionValuesForBaseCombo.Any(v => string.Equals(v.ValCode, prevSelectedCode, StringComparison.OrdinalIgnoreCase)))
                {
                    // The restore goes through SelectedValue using the version code, not an item
                    // reference, because the bound items can be new objects.
                    VersionBaseComboBox.SelectedValue = prevSelectedCode;
                }
                else if (VersionBaseComboBox.Items.Count > 0)
                {
                    VersionBaseComboBox.SelectedIndex = 0;
                }
                else
                {
                    SetVersionBaseComboBoxEmpty();
                }
            }
            finally
            {
                isVersionBaseComboBoxLoading = false;
            }
        }

        /// <summary>
        /// Clears both the index and the edit text, under the loading flag, so
        /// VersionBaseComboBox_SelectedIndexChanged does not react to the change.
        /// </summary>
        private void SetVersionBaseComboBoxEmpty()
        {
            if (VersionBaseComboBox == null)
                return;

            isVersionBaseComboBoxLoading = true;
            try
            {
                VersionBaseComboBox.SelectedIndex = -1;
                VersionBaseComboBox.Text = string.Empty;
            }
            finally
            {
                isVersionBaseComboBoxLoading = false;
            }
        }

        /// <summary>
        /// Returns the repository versions that are not null and not marked Deleted, or an empty
        /// list when no versions are available.
        /// </summary>
        private List<ZenviVoDicValue> GetManagementVersionValues()
        {
            var versions = GetRepositoryVersionsForManagement();
            return versions != null && versions.Values != null
                ? versions.Values.Where(v => v != null && v.State != ZenviVoDicValue.DicValueState.Deleted).ToList()
                : new List<ZenviVoDicValue>();
        }
    }
}
