/*
 * Shows the operations of a plan as a checkable list and sends the checked ones to a delegate for
 * execution. SetPlan fills the list, then applies the dependency rule, selects the first row and
 * fills the details pane, in that order. The dependency rule unchecks and grays any prepared
 * operation whose dependencies are not all checked. It runs after each user check change, and the
 * isRefreshingChecks flag stops its own check changes from starting it again. On execution, the
 * plan id and checked ids go to executePlan, and the plan it returns is loaded back through
 * SetPlan.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ElveBex.AI
{
    /// <summary>
    /// Окно выбора подготовленных административных операций с проверенной цепочкой зависимостей.
    /// Конструктор не вызывает модельный API, сетевой API или задачи регенерации.
    /// </summary>
    public class AIOperationPlanForm : Form
    {
        private AIExecutionPlan plan;
        /// <summary>
        /// Called with the plan id and the ids of the checked prepared rows. The plan in the
        /// returned result replaces the list. When this is null, the execute button does nothing.
        /// </summary>
        private readonly Func<string, IEnumerable<string>, AIExecutionPlanResult> executePlan;
        private readonly Dictionary<string, AIPreparedModelOperation> operationsById = new Dictionary<string, AIPreparedModelOperation>(StringComparer.Ordinal);
        /// <summary>
        /// True while RefreshDependentSelections is changing check marks, so the ItemChecked events
        /// those changes raise do not queue another refresh, and a nested call returns at once.
        /// </summary>
        private bool isRefreshingChecks;
        private ListView OperationListView;
        private ColumnHeader NumberColumnHeader;
        private ColumnHeader OperationColumnHeader;
        private ColumnHeader TargetColumnHeader;
        private ColumnHeader EffectColumnHeader;
        private ColumnHeader StateColumnHeader;
        private TextBox DetailsTextBox;
        private Label DetailsLabel;
        private Label StatusLabel;
        private Button ExecuteSelectedButton;
        private Button CancelButton;
        private Panel BottomPanel;
        private SplitContainer MainSplitContainer;

        public AIOperationPlanForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The delegate is stored before SetPlan runs. The parameterless constructor leaves it
        /// null, so a form built that way cannot execute.
        /// </summary>
        public AIOperationPlanForm(AIExecutionPlan plan, Func<string, IEnumerable<string>, AIExecutionPlanResult> executePlan)
            : this()
        {
            this.executePlan = executePlan;
            SetPlan(plan);
        }

        /// <summary>
        /// Заполняет список без выполнения операции.
        /// </summary>
        public void SetPlan(AIExecutionPlan value)
        {
            // Old rows are cleared even when value is null. The early return below still runs
            // EndUpdate through finally, but it skips the dependency and details refresh.
            plan = value;
            operationsById.Clear();
            OperationListView.BeginUpdate();
            try
            {
                OperationListView.Items.Clear();
                if (plan == null || plan.Operations == null) return;
                // Numbering is one-based, for display only.
                int index = 1;
                foreach (AIPreparedModelOperation operation in plan.Operations)
                {
                    operationsById[operation.Id] = operation;
                    ListViewItem item = new ListViewItem(index.ToString());
                    // Name carries the operation Id; IsSelected and the execute handler read the
                    // Id back from it.
                    item.Name = operation.Id;
                    // Only Prepared operations start checked; executed, failed or excluded rows
                    // start unchecked.
                    item.Checked = operation.State == AIOperationPlanItemState.Prepared;
                    item.SubItems.Add(operation.DisplayName ?? operation.OperationCode ?? string.Empty);
                    item.SubItems.Add(GetTargetText(operation));
                    item.SubItems.Add(operation.RequiresConfirmation ? "После подтверждения" : "С откатом");
                    item.SubItems.Add(GetStateText(operation));
                    // Every row carries its operation in Tag, and the dependency, details and
                    // execute code all read it from there.
                    item.Tag = operation;
                    OperationListView.Items.Add(item);
                    index++;
                }
            }
            finally { OperationListView.EndUpdate(); }
            // Called directly because ItemChecked defers its refresh until the handle exists, so
            // initial check marks also obey the dependency rule.
            RefreshDependentSelections();
            if (OperationListView.Items.Count > 0) OperationListView.Items[0].Selected = true;
            RefreshDetails();
        }

        private void OperationListView_SelectedIndexChanged(object sender, EventArgs e)
        {
            RefreshDetails();
        }

        private void OperationListView_ItemChecked(object sender, ItemCheckedEventArgs e)
        {
            // BeginInvoke defers the refresh until this check change has finished instead of
            // running it inside the event. Nothing is queued while a refresh is itself changing
            // checks.
            if (!isRefreshingChecks && IsHandleCreated) BeginInvoke(new MethodInvoker(RefreshDependentSelections));
        }

        private void RefreshDependentSelections()
        {
            if (isRefreshingChecks) return;
            isRefreshingChecks = true;
            try
            {
                foreach (ListViewItem item in OperationListView.Items)
                {
                    AIPreparedModelOperation operation = item.Tag as AIPreparedModelOperation;
                    // Rows in other states keep their color and check state.
                    if (operation == null || operation.State != AIOperationPlanItemState.Prepared) continue;
                    // A null list counts as satisfied, and an empty one does too because All is
                    // true on no items. Example: B depends on A and A is unchecked, so B turns
                    // gray and is unchecked.
                    bool dependenciesAreSelected = operation.DependsOnOperationIds == null ||
                        operation.DependsOnOperationIds.All(IsSelected);
                    item.ForeColor = dependenciesAreSelected ? SystemColors.WindowText : Color.Gray;
                    if (!dependenciesAreSelected && item.Checked) item.Checked = false;
                }
            }
            finally { isRefreshingChecks = false; }
            RefreshDetails();
        }

        private bool IsSelected(string operationId)
        {
            // Ordinal match on Name, first row wins. An id with no row counts as not selected.
            ListViewItem item = OperationListView.Items.Cast<ListViewItem>()
                .FirstOrDefault(x => string.Equals(x.Name, operationId, StringComparison.Ordinal));
            return item != null && item.Checked;
        }

        private void ExecuteSelectedButton_Click(object sender, EventArgs e)
        {
            if (plan == null || executePlan == null) return;
            // The cast relies on SetPlan putting an operation in every Tag. Ids keep list order.
            List<string> operationIds = OperationListView.Items.Cast<ListViewItem>()
                .Where(x => x.Checked && ((AIPreparedModelOperation)x.Tag).State == AIOperationPlanItemState.Prepared)
                .Select(x => x.Name).ToList();
            if (operationIds.Count == 0)
            {
                MessageBox.Show(this, "Не выбрано ни одной операции для выполнения.", "Операции ИИ", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Disabled during the synchronous call to block a second click; finally enables it
            // again, even after an exception.
            ExecuteSelectedButton.Enabled = false;
            try
            {
                // SetPlan reloads the list from the returned plan, which resets checks to the
                // Prepared rows only.
                AIExecutionPlanResult result = executePlan(plan.Id, operationIds);
                SetPlan(result.Plan);
                StatusLabel.Text = result.HasFailures ? "План выполнен с ошибками. Подробности доступны для выбранной операции." : "Выбранные операции выполнены.";
            }
            catch (Exception ex)
            {
                // After a failure the list still shows the previous plan.
                StatusLabel.Text = "Ошибка выполнения плана: " + ex.Message;
                MessageBox.Show(this, StatusLabel.Text, "Операции ИИ", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { ExecuteSelectedButton.Enabled = true; }
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void RefreshDetails()
        {
            // MultiSelect is off, so at most one row is selected.
            ListViewItem selected = OperationListView.SelectedItems.Count == 0 ? null : OperationListView.SelectedItems[0];
            AIPreparedModelOperation operation = selected == null ? null : selected.Tag as AIPreparedModelOperation;
            if (operation == null) { DetailsTextBox.Clear(); return; }
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            text.AppendLine("Операция: " + (operation.DisplayName ?? operation.OperationCode));
            text.AppendLine("Код: " + (operation.OperationCode ?? string.Empty));
            text.AppendLine("Цель: " + GetTargetText(operation));
            text.AppendLine("Тип: " + (operation.RequiresConfirmation ? "необратимая административная операция после подтверждения" : "обратимая операция разработки"));
            text.AppendLine("Состояние: " + GetStateText(operation));
            if (operation.DependsOnOperationIds != null && operation.DependsOnOperationIds.Count > 0)
                text.AppendLine("Зависит от: " + string.Join(", ", operation.DependsOnOperationIds));
            if (operation.ExecutionResult != null)
            {
                text.AppendLine();
                text.AppendLine("Результат: " + (operation.ExecutionResult.Message ?? string.Empty));
                if (!string.IsNullOrWhiteSpace(operation.ExecutionResult.ErrorText))
                    text.AppendLine("Ошибка: " + operation.ExecutionResult.ErrorText);
            }
            text.AppendLine();
            text.AppendLine("Аргументы JSON:");
            // Shows "{}" when there are no arguments.
            text.AppendLine(operation.ArgumentsJson ?? "{}");
            DetailsTextBox.Text = text.ToString();
        }

        /// <summary>
        /// Example: ObjectType "Table", ObjectId "7", PartType "Field", PartId "3" gives "Table [7]
        /// / Field [3]". The part segment is added only when PartType is not blank.
        /// </summary>
        private static string GetTargetText(AIPreparedModelOperation operation)
        {
            if (operation == null || operation.Target == null) return string.Empty;
            string text = (operation.Target.ObjectType ?? string.Empty) + " [" + (operation.Target.ObjectId ?? string.Empty) + "]";
            if (!string.IsNullOrWhiteSpace(operation.Target.PartType))
                text += " / " + operation.Target.PartType + " [" + (operation.Target.PartId ?? string.Empty) + "]";
            return text;
        }

        /// <summary>
        /// A state not listed here gives an empty string.
        /// </summary>
        private static string GetStateText(AIPreparedModelOperation operation)
        {
            switch (operation.State)
            {
                case AIOperationPlanItemState.Prepared: return "Ожидает";
                case AIOperationPlanItemState.Excluded: return "Исключена";
                case AIOperationPlanItemState.Executing: return "Выполняется";
                case AIOperationPlanItemState.Executed: return "Выполнена";
                case AIOperationPlanItemState.Failed: return "Ошибка";
                case AIOperationPlanItemState.SkippedByDependency: return "Не выполнена: зависимость";
                default: return string.Empty;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Releases the components container created in InitializeComponent.
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components = null;

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.OperationListView = new System.Windows.Forms.ListView();
            this.NumberColumnHeader = new System.Windows.Forms.ColumnHeader();
            this.OperationColumnHeader = new System.Windows.Forms.ColumnHeader();
            this.TargetColumnHeader = new System.Windows.Forms.ColumnHeader();
            this.EffectColumnHeader = new System.Windows.Forms.ColumnHeader();
            this.StateColumnHeader = new System.Windows.Forms.ColumnHeader();
            this.DetailsTextBox = new System.Windows.Forms.TextBox();
            this.DetailsLabel = new System.Windows.Forms.Label();
            this.StatusLabel = new System.Windows.Forms.Label();
            this.ExecuteSelectedButton = new System.Windows.Forms.Button();
            this.CancelButton = new System.Windows.Forms.Button();
            this.BottomPanel = new System.Windows.Forms.Panel();
            this.MainSplitContainer = new System.Windows.Forms.SplitContainer();
            this.BottomPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.MainSplitContainer)).BeginInit();
            this.MainSplitContainer.Panel1.SuspendLayout();
            this.MainSplitContainer.Panel2.SuspendLayout();
            this.MainSplitContainer.SuspendLayout();
            this.SuspendLayout();
            this.OperationListView.CheckBoxes = true;
            this.OperationListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] { this.NumberColumnHeader, this.OperationColumnHeader, this.TargetColumnHeader, this.EffectColumnHeader, this.StateColumnHeader });
            this.OperationListView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.OperationListView.FullRowSelect = true;
            this.OperationListView.HideSelection = false;
            this.OperationListView.Location = new System.Drawing.Point(0, 0);
            this.OperationListView.MultiSelect = false;
            this.OperationListView.Name = "OperationListView";
            this.OperationListView.Size = new System.Drawing.Size(984, 258);
            this.OperationListView.TabIndex = 0;
            this.OperationListView.UseCompatibleStateImageBehavior = false;
            this.OperationListView.View = System.Windows.Forms.View.Details;
            this.OperationListView.ItemChecked += new System.Windows.Forms.ItemCheckedEventHandler(this.OperationListView_ItemChecked);
            this.OperationListView.SelectedIndexChanged += new System.EventHandler(this.OperationListView_SelectedIndexChanged);
            this.NumberColumnHeader.Text = "№";
            this.NumberColumnHeader.Width = 42;
            this.OperationColumnHeader.Text = "Операция";
            this.OperationColumnHeader.Width = 265;
            this.TargetColumnHeader.Text = "Цель";
            this.TargetColumnHeader.Width = 255;
            this.EffectColumnHeader.Text = "Тип";
            this.EffectColumnHeader.Width = 150;
            this.StateColumnHeader.Text = "Состояние";
            this.StateColumnHeader.Width = 200;
            this.DetailsTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.DetailsTextBox.Font = new System.Drawing.Font("Consolas", 9F);
            this.DetailsTextBox.Location = new System.Drawing.Point(0, 23);
            this.DetailsTextBox.Multiline = true;
            this.DetailsTextBox.Name = "DetailsTextBox";
            this.DetailsTextBox.ReadOnly = true;
            this.DetailsTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.DetailsTextBox.Size = new System.Drawing.Size(984, 195);
            this.DetailsTextBox.TabIndex = 1;
            this.DetailsTextBox.WordWrap = false;
            this.DetailsLabel.Dock = System.Windows.Forms.DockStyle.Top;
            this.DetailsLabel.Location = new System.Drawing.Point(0, 0);
            this.DetailsLabel.Name = "DetailsLabel";
            this.DetailsLabel.Padding = new System.Windows.Forms.Padding(4, 4, 0, 0);
            this.DetailsLabel.Size = new System.Drawing.Size(984, 23);
            this.DetailsLabel.TabIndex = 0;
            this.DetailsLabel.Text = "Подробности выбранной операции";
            this.BottomPanel.Controls.Add(this.StatusLabel);
            this.BottomPanel.Controls.Add(this.CancelButton);
            this.BottomPanel.Controls.Add(this.ExecuteSelectedButton);
            this.BottomPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.BottomPanel.Location = new System.Drawing.Point(0, 480);
            this.BottomPanel.Name = "BottomPanel";
            this.BottomPanel.Size = new System.Drawing.Size(984, 48);
            this.BottomPanel.TabIndex = 1;
            this.StatusLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.StatusLabel.Location = new System.Drawing.Point(0, 0);
            this.StatusLabel.Name = "StatusLabel";
            this.StatusLabel.Padding = new System.Windows.Forms.Padding(8, 16, 0, 0);
            this.StatusLabel.Size = new System.Drawing.Size(662, 48);
            this.StatusLabel.TabIndex = 2;
            this.StatusLabel.Text = "Отметьте операции, которые необходимо выполнить.";
            this.ExecuteSelectedButton.Dock = System.Windows.Forms.DockStyle.Right;
            this.ExecuteSelectedButton.Location = new System.Drawing.Point(662, 0);
            this.ExecuteSelectedButton.Name = "ExecuteSelectedButton";
            this.ExecuteSelectedButton.Size = new System.Drawing.Size(185, 48);
            this.ExecuteSelectedButton.TabIndex = 0;
            this.ExecuteSelectedButton.Text = "Выполнить выбранные";
            this.ExecuteSelectedButton.UseVisualStyleBackColor = true;
            this.ExecuteSelectedButton.Click += new System.EventHandler(this.ExecuteSelectedButton_Click);
            this.CancelButton.Dock = System.Windows.Forms.DockStyle.Right;
            this.CancelButton.Location = new System.Drawing.Point(847, 0);
            this.CancelButton.Name = "CancelButton";
            this.CancelButton.Size = new System.Drawing.Size(137, 48);
            this.CancelButton.TabIndex = 1;
            this.CancelButton.Text = "Закрыть";
            this.CancelButton.UseVisualStyleBackColor = true;
            this.CancelButton.Click += new System.EventHandler(this.CancelButton_Click);
            this.MainSplitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.MainSplitContainer.Location = new System.Drawing.Point(0, 0);
            this.MainSplitContainer.Name = "MainSplitContainer";
            this.MainSplitContainer.Orientation = System.Windows.Forms.Orientation.Horizontal;
            this.MainSplitContainer.Panel1.Controls.Add(this.OperationListView);
            this.MainSplitContainer.Panel2.Controls.Add(this.DetailsTextBox);
            this.MainSplitContainer.Panel2.Controls.Add(this.DetailsLabel);
            this.MainSplitContainer.Size = new System.Drawing.Size(984, 480);
            this.MainSplitContainer.SplitterDistance = 258;
            this.MainSplitContainer.TabIndex = 0;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(984, 528);
            this.Controls.Add(this.MainSplitContainer);
            this.Controls.Add(this.BottomPanel);
            this.MinimumSize = new System.Drawing.Size(780, 420);
            this.Name = "AIOperationPlanForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "План выполнения операций ИИ";
            this.BottomPanel.ResumeLayout(false);
            this.MainSplitContainer.Panel1.ResumeLayout(false);
            this.MainSplitContainer.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.MainSplitContainer)).EndInit();
            this.MainSplitContainer.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
