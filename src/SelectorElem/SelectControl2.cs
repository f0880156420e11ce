/*
 * Lets the user edit one dictionary selection, either as a fixed list of checked value codes or as
 * dynamic rules, and shows the values that selection yields. SelectControl2_Set checks and stores
 * the model, selection and dictionary, then fills the hierarchy controls and the saved-selection
 * list, picks a tab and loads that tab's mode. The list tab edits the Values of a single canonical
 * rule through a checkbox tree; the rules tab passes the selection to RulesSelectEditorControl.
 * Every edit ends by rebuilding the result tree from Selection.GetSelectedValues. The
 * isInternalUpdate flag mutes the event handlers while the code itself changes controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ElveBex.SelectorElem
{
    // Кастомный контрол для выбора вариантов из справочника
    public class SelectControl2 : UserControl
    {
        /// <summary>
        /// Public field that is replaced by a new object when rules are converted to a list or a
        /// saved selection is copied, so a caller that kept the earlier reference still holds the
        /// old object.
        /// </summary>
        public DraroTro.MShSelection Selection;

        /// <summary>
        /// Set together by SelectControl2_Set; Dictionary is the entry of FModel.Model.Dictionaries
        /// under Selection.DicCode.
        /// </summary>
        private DraroTro.MShFullModel FModel;
        private DraroTro.MShDictionary Dictionary;
        /// <summary>
        /// Only passed on to RulesSelectEditorControl.SetSelection.
        /// </summary>
        private string WrkBkCode;

        /// <summary>
        /// True while the code itself changes tabs, hierarchy controls or tree checks, so the
        /// handlers return at once instead of writing back into Selection or showing a confirmation
        /// dialog.
        /// </summary>
        private bool isInternalUpdate;
        /// <summary>
        /// Together with pendingSavedSelection, this timer tells a single click from a double click
        /// on a saved selection: a single click is acted on only if no double click arrives within
        /// the system double-click time.
        /// </summary>
        private readonly Timer savedSelectionSingleClickTimer;
        private DraroTro.MShSelection pendingSavedSelection;
        /// <summary>
        /// Clicks before this moment are ignored; a double click pushes it one double-click time
        /// ahead.
        /// </summary>
        private DateTime ignoreSavedSelectionMouseClickUntil = DateTime.MinValue;
        /// <summary>
        /// Both fonts are owned by this control, swapped on the link labels on hover and disposed
        /// in the Disposed handler.
        /// </summary>
        private Font listOperationRegularLabelFont;
        private Font listOperationHoverLabelFont;

        private SplitContainer SelectSplitContainer;
        private Panel TopLeftPanel;
        private ComboBox HierarchyComboBox;
        private CheckBox HierarchyCheckBox;
        private GroupBox SavedSelectionGroupBox;
        private ListView SavedSelectionListView;
        private SplitContainer splitContainer1;
        private TabControl SelectTabControl;
        private TabPage ListTabPage;
        private TabPage RulesTabPage;
        private GroupBox ResultGroupBox;
        private TreeView ResultTreeView;
        private Panel ListBottomPanel;
        private Label SelectAllLabel;
        private Label ClearAllLabel;
        private Label MoveUpLabel;
        private Label MoveDownLabel;
        private TreeView ListTreeView;
        private SelectEditorControl RulesSelectEditorControl;
        private System.ComponentModel.IContainer components = null;

        public SelectControl2()
        {
            // Must run first, because every following line reaches controls that it creates.
            InitializeComponent();

            SavedSelectionListView.View = View.List;
            SavedSelectionListView.MultiSelect = false;
            SavedSelectionListView.HideSelection = false;

            HierarchyCheckBox.CheckedChanged += HierarchyCheckBox_CheckedChanged;
            HierarchyComboBox.SelectedIndexChanged += HierarchyComboBox_SelectedIndexChanged;

            SelectTabControl.SelectedIndexChanged += SelectTabControl_SelectedIndexChanged;
            ListTreeView.AfterCheck += ListTreeView_AfterCheck;
            SavedSelectionListView.MouseClick += SavedSelectionListView_MouseClick;
            SavedSelectionListView.MouseDoubleClick += SavedSelectionListView_MouseDoubleClick;
            SavedSelectionListView.Leave += SavedSelectionListView_Leave;
            RulesSelectEditorControl.OnSelectionChanged += RulesSelectEditorControl_OnSelectionChanged;

            InitializeListOperationLabels();
            savedSelectionSingleClickTimer = new Timer();
            // Timer.Interval rejects values below 1, hence the Math.Max.
            savedSelectionSingleClickTimer.Interval = Math.Max(1, SystemInformation.DoubleClickTime);
            savedSelectionSingleClickTimer.Tick += SavedSelectionSingleClickTimer_Tick;
            // Stops the timer so no tick reaches a disposed control, and frees the two label
            // fonts, which Dispose(bool) does not touch.
            Disposed += (sender, e) =>
            {
                savedSelectionSingleClickTimer.Stop();
                savedSelectionSingleClickTimer.Dispose();
                if (listOperationRegularLabelFont != null) listOperationRegularLabelFont.Dispose();
                if (listOperationHoverLabelFont != null) listOperationHoverLabelFont.Dispose();
            };
        }

        // Метод для установки отбора в контроле
        public void SelectControl2_Set(DraroTro.MShFullModel FModel, DraroTro.MShSelection Selection, string WrkBkCode = null)
        {
            // All checks happen before any field is assigned, so a failing call leaves the
            // control's earlier state as it was. The dictionary must exist and be non-null for the
            // selection's DicCode.
            if (FModel == null) throw new ArgumentNullException("FModel");
            if (Selection == null) throw new ArgumentNullException("Selection");
            if (string.IsNullOrWhiteSpace(Selection.DicCode)) throw new ArgumentException("В отборе не задан код справочника.", "Selection");

            DraroTro.MShDictionary dictionary;
            if (FModel.Model == null || FModel.Model.Dictionaries == null || !FModel.Model.Dictionaries.TryGetValue(Selection.DicCode, out dictionary) || dictionary == null)
            {
                throw new ArgumentException("Справочник отбора с кодом '" + Selection.DicCode + "' не найден.", "Selection");
            }

            this.FModel = FModel;
            this.Selection = Selection;
            this.WrkBkCode = WrkBkCode;
            this.Dictionary = dictionary;

            // Under the flag, choosing the tab does not trigger the list conversion prompt in
            // SelectTabControl_SelectedIndexChanged; the chosen mode is loaded once afterwards by
            // InitializeCurrentMode.
            isInternalUpdate = true;
            try
            {
                InitializeHierarchyControls();
                FillSavedSelectionListView();
                // The list tab is chosen only when IsSingleList reports true; any other case,
                // including an exception, opens the rules tab.
                SelectTabControl.SelectedTab = IsSingleListSelection(this.Selection) ? ListTabPage : RulesTabPage;
            }
            finally
            {
                isInternalUpdate = false;
            }

            InitializeCurrentMode();
            RefreshResultTreeView();
        }

        /// <summary>
        /// Rebinds the combo to the non-null entries of Dictionary.HierList and restores
        /// Selection.HierCode. DataSource is cleared first so the member names apply to the new
        /// list, and SelectedIndex -1 leaves nothing chosen unless the code matches. Both callers
        /// run this under isInternalUpdate, so the checkbox and combo handlers do not write
        /// HierCode back.
        /// </summary>
        private void InitializeHierarchyControls()
        {
            var currentHierarchyCode = Selection != null ? Selection.HierCode : null;
            var items = Dictionary != null && Dictionary.HierList != null
                ? Dictionary.HierList
                    .Where(h => h != null)
                    .Select(h => new HierarchyComboBoxItem { ValCode = h.ObjCode, ValName = h.ObjName })
                    .ToList()
                : new List<HierarchyComboBoxItem>();

            HierarchyComboBox.DataSource = null;
            HierarchyComboBox.ValueMember = "ValCode";
            HierarchyComboBox.DisplayMember = "ValName";
            HierarchyComboBox.DataSource = items;
            HierarchyComboBox.SelectedIndex = -1;

            if (!string.IsNullOrEmpty(currentHierarchyCode)) HierarchyComboBox.SelectedValue = currentHierarchyCode;

            // The checkbox follows only whether HierCode is non-empty, and the combo is usable
            // only while it is checked.
            HierarchyCheckBox.Checked = !string.IsNullOrEmpty(currentHierarchyCode);
            HierarchyComboBox.Enabled = HierarchyCheckBox.Checked;
        }

        /// <summary>
        /// One item per non-null saved selection, shown by ObjName or else ObjCode; the Tag holds
        /// the selection object that the click handlers read. The early return still reaches
        /// EndUpdate through finally.
        /// </summary>
        private void FillSavedSelectionListView()
        {
            SavedSelectionListView.BeginUpdate();
            try
            {
                SavedSelectionListView.Items.Clear();
                if (Dictionary == null || Dictionary.SavedSelection == null) return;

                foreach (DraroTro.MShSelection savedSelection in Dictionary.SavedSelection.Where(s => s != null))
                {
                    var displayName = !string.IsNullOrEmpty(savedSelection.ObjName) ? savedSelection.ObjName : savedSelection.ObjCode;
                    var item = new ListViewItem(displayName ?? string.Empty);
                    item.Name = savedSelection.ObjCode ?? string.Empty;
                    item.Tag = savedSelection;
                    SavedSelectionListView.Items.Add(item);
                }
            }
            finally
            {
                SavedSelectionListView.EndUpdate();
            }
        }

        private void InitializeCurrentMode()
        {
            if (ReferenceEquals(SelectTabControl.SelectedTab, ListTabPage)) InitializeListMode();
            else InitializeRulesMode();
        }

        private void InitializeListMode()
        {
            // The selection's rules are first reduced to one list rule, so the tree reads its
            // checks from that rule's Values.
            EnsureCanonicalListRule(Selection);
            RefreshListTreeView();
        }

        private void InitializeRulesMode()
        {
            RulesSelectEditorControl.SetSelection(FModel, Selection, WrkBkCode);
        }

        /// <summary>
        /// Moving to the list tab from a selection that is not a single list asks first, because
        /// converting drops the rules. On No the tab is put back without re-entering this handler;
        /// on Yes Selection becomes the converted list. Moving to the rules tab only hands the
        /// current Selection to the editor, so a list rule is kept as it is.
        /// </summary>
        private void SelectTabControl_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (isInternalUpdate || Selection == null) return;

            if (ReferenceEquals(SelectTabControl.SelectedTab, ListTabPage))
            {
                if (!IsSingleListSelection(Selection))
                {
                    var result = MessageBox.Show("При переходе на фиксированный список динамические правила будут потеряны! Продолжить?",
                        "Переход на фиксированный список", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    if (result != DialogResult.Yes)
                    {
                        SelectTabWithoutEvents(RulesTabPage);
                        return;
                    }

                    ConvertRulesSelectionToList();
                }

                InitializeListMode();
            }
            else
            {
                InitializeRulesMode();
            }

            RefreshResultTreeView();
        }

        private void SelectTabWithoutEvents(TabPage tabPage)
        {
            isInternalUpdate = true;
            try { SelectTabControl.SelectedTab = tabPage; }
            finally { isInternalUpdate = false; }
        }

        /// <summary>
        /// Replaces Selection with the result of RulesToList, or with an empty selection for the
        /// same DicCode when that returns null. The hierarchy code comes from the current controls,
        /// not from the old selection.
        /// </summary>
        private void ConvertRulesSelectionToList()
        {
            if (Selection == null) return;

            var currentHierarchyCode = GetSelectedHierarchyCodeFromControls();
            var listSelection = Selection.RulesToList(FModel);
            if (listSelection == null) listSelection = new DraroTro.MShSelection(Selection.DicCode);

            listSelection.HierCode = HierarchyCheckBox.Checked ? currentHierarchyCode : null;
            EnsureCanonicalListRule(listSelection);
            Selection = listSelection;
        }

        private static bool IsSingleListSelection(DraroTro.MShSelection selection)
        {
            if (selection == null) return false;
            // Any exception from IsSingleList counts as not a single list.
            try { return selection.IsSingleList(); }
            catch { return false; }
        }

        /// <summary>
        /// Reduces Rules to exactly one rule with Action "TO" and OperationType "LIST", changing
        /// the selection in place. A non-null first rule is kept with its Values; otherwise a new
        /// rule is used. Example: rules [A, B, C] become [A]; [null, B] becomes [new rule]. Values
        /// is created only when null, so a list already obtained from GetListValues stays the live
        /// list.
        /// </summary>
        private static void EnsureCanonicalListRule(DraroTro.MShSelection selection)
        {
            if (selection == null) return;
            if (selection.Rules == null) selection.Rules = new List<DraroTro.SelectionRule>();

            var rule = selection.Rules.Count > 0 && selection.Rules[0] != null ? selection.Rules[0] : new DraroTro.SelectionRule();
            if (rule.Values == null) rule.Values = new List<string>();
            rule.Action = "TO";
            rule.OperationType = "LIST";

            selection.Rules.Clear();
            selection.Rules.Add(rule);
        }

        /// <summary>
        /// Returns the live Values list; callers add, remove and reorder codes in Selection
        /// directly through it.
        /// </summary>
        private List<string> GetListValues()
        {
            EnsureCanonicalListRule(Selection);
            return Selection.Rules[0].Values;
        }

        /// <summary>
        /// The flag keeps AfterCheck from editing Values while nodes are rebuilt. A flat tree is
        /// built when the hierarchy checkbox is off or no hierarchy index is found.
        /// </summary>
        private void RefreshListTreeView()
        {
            ListTreeView.BeginUpdate();
            isInternalUpdate = true;
            try
            {
                ListTreeView.Nodes.Clear();
                if (Dictionary == null || Dictionary.Values == null) return;

                // Null codes are skipped; ordinal comparison matches node Names, which hold value
                // codes.
                var selectedCodes = new HashSet<string>(GetListValues().Where(v => v != null), StringComparer.Ordinal);
                var hierarchyIndex = GetSelectedHierarchyIndex();

                if (!HierarchyCheckBox.Checked || hierarchyIndex < 0) FillFlatListTree(selectedCodes);
                else FillHierarchyListTree(hierarchyIndex, selectedCodes);

                ListTreeView.ExpandAll();
            }
            finally
            {
                isInternalUpdate = false;
                ListTreeView.EndUpdate();
            }
        }

        private void FillFlatListTree(HashSet<string> selectedCodes)
        {
            // Active values in dictionary order, one root node each.
            foreach (DraroTro.MShDicValue value in Dictionary.Values.Where(v => IsActiveValue(v)))
                ListTreeView.Nodes.Add(CreateListValueNode(value, selectedCodes));
        }

        /// <summary>
        /// Only active values linked to the chosen hierarchy (Item1 true) take part, ordered by
        /// Item3, and OrderBy keeps the original order for equal keys. The first pass makes one
        /// node per code and records its parent code Item2; the second attaches each node to its
        /// parent. Because parents are found in a complete map, a child may come before its parent.
        /// Example: A with no parent, B under A, C under B gives A &gt; B &gt; C, while a parent
        /// that is inactive or not linked leaves the child at the root.
        /// </summary>
        private void FillHierarchyListTree(int hierarchyIndex, HashSet<string> selectedCodes)
        {
            var orderedValues = Dictionary.Values
                .Where(v => IsActiveHierarchyValue(v, hierarchyIndex))
                .OrderBy(v => v.HierLinks[hierarchyIndex].Item3)
                .ToList();
            var nodesByCode = new Dictionary<string, TreeNode>(StringComparer.Ordinal);
            var parentCodesByValueCode = new Dictionary<string, string>(StringComparer.Ordinal);

            foreach (var value in orderedValues)
            {
                if (string.IsNullOrEmpty(value.ValCode) || nodesByCode.ContainsKey(value.ValCode)) continue;
                nodesByCode.Add(value.ValCode, CreateListValueNode(value, selectedCodes));
                parentCodesByValueCode.Add(value.ValCode, value.HierLinks[hierarchyIndex].Item2);
            }

            foreach (var value in orderedValues)
            {
                TreeNode node;
                if (string.IsNullOrEmpty(value.ValCode) || !nodesByCode.TryGetValue(value.ValCode, out node)) continue;

                string parentCode;
                TreeNode parentNode;
                if (parentCodesByValueCode.TryGetValue(value.ValCode, out parentCode) && !string.IsNullOrEmpty(parentCode)
                    && nodesByCode.TryGetValue(parentCode, out parentNode)
                    && !WouldCreateHierarchyCycle(value.ValCode, parentCode, parentCodesByValueCode))
                {
                    parentNode.Nodes.Add(node);
                }
                else
                {
                    ListTreeView.Nodes.Add(node);
                }
            }
        }

        /// <summary>
        /// A failing or null GetSelectedValues leaves the result tree empty. Inactive values are
        /// dropped and, for a repeated code, only its first occurrence is kept, with the order from
        /// GetSelectedValues preserved. The hierarchy layout follows the same checkbox and combo as
        /// the list tree.
        /// </summary>
        private void RefreshResultTreeView()
        {
            ResultTreeView.BeginUpdate();
            try
            {
                ResultTreeView.Nodes.Clear();
                if (Selection == null || FModel == null) return;

                List<DraroTro.MShDicValue> selectedValues;
                try { selectedValues = Selection.GetSelectedValues(FModel); }
                catch { selectedValues = null; }
                if (selectedValues == null) return;

                var selectedValuesWithoutDuplicates = new List<DraroTro.MShDicValue>();
                var addedValueCodes = new HashSet<string>(StringComparer.Ordinal);
                foreach (var value in selectedValues)
                {
                    if (!IsActiveValue(value) || !addedValueCodes.Add(value.ValCode)) continue;
                    selectedValuesWithoutDuplicates.Add(value);
                }

                var hierarchyIndex = GetSelectedHierarchyIndex();
                if (!HierarchyCheckBox.Checked || hierarchyIndex < 0) FillFlatResultTree(selectedValuesWithoutDuplicates);
                else FillHierarchyResultTree(selectedValuesWithoutDuplicates, hierarchyIndex);
                ResultTreeView.ExpandAll();
            }
            finally { ResultTreeView.EndUpdate(); }
        }

        private void FillFlatResultTree(IEnumerable<DraroTro.MShDicValue> selectedValues)
        {
            foreach (var value in selectedValues) ResultTreeView.Nodes.Add(CreateResultValueNode(value));
        }

        /// <summary>
        /// Same two-pass build as FillHierarchyListTree, but over the selected values in their own
        /// order. A value not linked to the hierarchy gets a null parent code and sits at the root.
        /// A parent is found only among selected values, so B whose parent A is not selected is
        /// shown at the root.
        /// </summary>
        private void FillHierarchyResultTree(List<DraroTro.MShDicValue> selectedValues, int hierarchyIndex)
        {
            var nodesByCode = new Dictionary<string, TreeNode>(StringComparer.Ordinal);
            var parentCodesByValueCode = new Dictionary<string, string>(StringComparer.Ordinal);

            foreach (var value in selectedValues)
            {
                if (string.IsNullOrEmpty(value.ValCode) || nodesByCode.ContainsKey(value.ValCode)) continue;
                nodesByCode.Add(value.ValCode, CreateResultValueNode(value));
                parentCodesByValueCode.Add(value.ValCode, GetHierarchyParentCode(value, hierarchyIndex));
            }

            foreach (var value in selectedValues)
            {
                TreeNode node;
                if (string.IsNullOrEmpty(value.ValCode) || !nodesByCode.TryGetValue(value.ValCode, out node)) continue;

                string parentCode;
                TreeNode parentNode;
                if (parentCodesByValueCode.TryGetValue(value.ValCode, out parentCode) && !string.IsNullOrEmpty(parentCode)
                    && nodesByCode.TryGetValue(parentCode, out parentNode)
                    && !WouldCreateHierarchyCycle(value.ValCode, parentCode, parentCodesByValueCode))
                {
                    parentNode.Nodes.Add(node);
                }
                else
                {
                    ResultTreeView.Nodes.Add(node);
                }
            }
        }

        private static string GetHierarchyParentCode(DraroTro.MShDicValue value, int hierarchyIndex)
        {
            // Null when the value is not linked to this hierarchy, which makes the caller treat it
            // as a root.
            if (!IsActiveHierarchyValue(value, hierarchyIndex)) return null;
            return value.HierLinks[hierarchyIndex].Item2;
        }

        /// <summary>
        /// Walks up from parentCode through parentByCode. It returns true on reaching childCode or
        /// on meeting a code a second time, and false on an empty code or a code missing from the
        /// map. Example: with A under B and B under A, attaching A walks B then A, which equals the
        /// child, so it is true. B gives true in the same way, so both become roots.
        /// </summary>
        private static bool WouldCreateHierarchyCycle(string childCode, string parentCode, Dictionary<string, string> parentByCode)
        {
            var visitedCodes = new HashSet<string>(StringComparer.Ordinal);
            var currentCode = parentCode;
            while (!string.IsNullOrEmpty(currentCode))
            {
                if (string.Equals(currentCode, childCode, StringComparison.Ordinal)) return true;
                if (!visitedCodes.Add(currentCode)) return true;
                if (!parentByCode.TryGetValue(currentCode, out currentCode)) return false;
            }

            return false;
        }

        private static bool IsActiveValue(DraroTro.MShDicValue value)
        {
            // Active means non-null, not in the Deleted state and with a non-empty code.
            return value != null && value.State != ZenviVoDicValue.DicValueState.Deleted && !string.IsNullOrEmpty(value.ValCode);
        }

        private static bool IsActiveHierarchyValue(DraroTro.MShDicValue value, int hierarchyIndex)
        {
            // Also requires the index to be within HierLinks and the link's Item1 flag to be set.
            return IsActiveValue(value) && value.HierLinks != null
                && hierarchyIndex >= 0 && hierarchyIndex < value.HierLinks.Length
                && value.HierLinks[hierarchyIndex].Item1;
        }

        /// <summary>
        /// Name holds the value code that AfterCheck, select-all and moving rely on; the text falls
        /// back to the code when there is no name. The check state comes from the current Values.
        /// </summary>
        private static TreeNode CreateListValueNode(DraroTro.MShDicValue value, HashSet<string> selectedCodes)
        {
            var node = new TreeNode(value.ValName ?? value.ValCode);
            node.Name = value.ValCode;
            node.Tag = value;
            node.Checked = selectedCodes.Contains(value.ValCode);
            return node;
        }

        /// <summary>
        /// Text is the name followed by the code in brackets, e.g. "Name [C1]", and a null value
        /// gives " []".
        /// </summary>
        private static TreeNode CreateResultValueNode(DraroTro.MShDicValue value)
        {
            var itemName = value != null ? value.ValName : null;
            var itemCode = value != null ? value.ValCode : null;
            var node = new TreeNode((itemName ?? string.Empty) + " [" + (itemCode ?? string.Empty) + "]");
            node.Name = itemName ?? string.Empty;
            node.Tag = value;
            return node;
        }

        /// <summary>
        /// Checking appends the code once, so Values keeps codes in the order they were checked;
        /// unchecking removes every copy. Nodes without a Name and programmatic changes are
        /// ignored.
        /// </summary>
        private void ListTreeView_AfterCheck(object sender, TreeViewEventArgs e)
        {
            if (isInternalUpdate || e == null || e.Node == null || string.IsNullOrEmpty(e.Node.Name)) return;

            var values = GetListValues();
            if (e.Node.Checked)
            {
                if (!values.Any(v => string.Equals(v, e.Node.Name, StringComparison.Ordinal))) values.Add(e.Node.Name);
            }
            else
            {
                values.RemoveAll(v => string.Equals(v, e.Node.Name, StringComparison.Ordinal));
            }

            RefreshResultTreeView();
        }

        /// <summary>
        /// The editor's rule index is not used; only the result tree is rebuilt from Selection.
        /// </summary>
        private void RulesSelectEditorControl_OnSelectionChanged(int ruleSelectedIndex)
        {
            if (isInternalUpdate || Selection == null) return;
            RefreshResultTreeView();
        }

        /// <summary>
        /// The combo is usable only while checked. HierCode is written to the selection and the
        /// list tree is rebuilt when it is visible; the result tree is always rebuilt.
        /// </summary>
        private void HierarchyCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            if (isInternalUpdate || Selection == null) return;
            HierarchyComboBox.Enabled = HierarchyCheckBox.Checked;
            ApplyHierarchyControlsToSelection();
            if (ReferenceEquals(SelectTabControl.SelectedTab, ListTabPage)) RefreshListTreeView();
            RefreshResultTreeView();
        }

        private void HierarchyComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (isInternalUpdate || Selection == null) return;
            ApplyHierarchyControlsToSelection();
            if (ReferenceEquals(SelectTabControl.SelectedTab, ListTabPage)) RefreshListTreeView();
            RefreshResultTreeView();
        }

        private void ApplyHierarchyControlsToSelection()
        {
            // Null when the box is unchecked; it can also be null while checked if nothing is
            // chosen in the combo.
            Selection.HierCode = HierarchyCheckBox.Checked ? GetSelectedHierarchyCodeFromControls() : null;
        }

        private string GetSelectedHierarchyCodeFromControls()
        {
            return HierarchyComboBox.SelectedValue == null ? null : Convert.ToString(HierarchyComboBox.SelectedValue);
        }

        /// <summary>
        /// Index in Dictionary.HierList of the entry whose ObjCode matches the chosen code,
        /// compared ordinally and used to pick from each value's HierLinks. It is -1 when
        /// unchecked, when nothing is chosen, or when no entry matches.
        /// </summary>
        private int GetSelectedHierarchyIndex()
        {
            var selectedHierarchyCode = HierarchyCheckBox.Checked ? GetSelectedHierarchyCodeFromControls() : null;
            if (string.IsNullOrEmpty(selectedHierarchyCode) || Dictionary == null || Dictionary.HierList == null) return -1;
            return Dictionary.HierList.FindIndex(h => h != null && string.Equals(h.ObjCode, selectedHierarchyCode, StringComparison.Ordinal));
        }

        private void InitializeListOperationLabels()
        {
            // Both fonts are derived from the control's Font as it is at construction.
            listOperationRegularLabelFont = new Font(Font, FontStyle.Regular);
            listOperationHoverLabelFont = new Font(Font, FontStyle.Underline);

            ConfigureListOperationLabel(SelectAllLabel);
            ConfigureListOperationLabel(ClearAllLabel);
            ConfigureListOperationLabel(MoveUpLabel);
            ConfigureListOperationLabel(MoveDownLabel);

            SelectAllLabel.Click += SelectAllLabel_Click;
            ClearAllLabel.Click += ClearAllLabel_Click;
            MoveUpLabel.Click += MoveUpLabel_Click;
            MoveDownLabel.Click += MoveDownLabel_Click;
        }

        /// <summary>
        /// Gives the label a link look and hover handlers; null labels are skipped.
        /// </summary>
        private void ConfigureListOperationLabel(Label label)
        {
            if (label == null) return;
            label.Cursor = Cursors.Hand;
            label.ForeColor = SystemColors.HotTrack;
            label.Font = listOperationRegularLabelFont;
            label.MouseEnter += ListOperationLabel_MouseEnter;
            label.MouseLeave += ListOperationLabel_MouseLeave;
        }

        private void ListOperationLabel_MouseEnter(object sender, EventArgs e)
        {
            var label = sender as Label;
            // Underline on hover only for enabled labels, while leaving always restores the
            // regular font.
            if (label != null && label.Enabled) label.Font = listOperationHoverLabelFont;
        }

        private void ListOperationLabel_MouseLeave(object sender, EventArgs e)
        {
            var label = sender as Label;
            if (label != null) label.Font = listOperationRegularLabelFont;
        }

        /// <summary>
        /// Appends the code of every node, nested ones included in depth-first order, after the
        /// codes already present, skipping duplicates. Only the values shown in the tree are added.
        /// The checks are then set under the flag so AfterCheck does not add the codes again.
        /// </summary>
        private void SelectAllLabel_Click(object sender, EventArgs e)
        {
            var values = GetListValues();
            foreach (var node in EnumerateTreeNodes(ListTreeView.Nodes))
            {
                if (string.IsNullOrEmpty(node.Name)) continue;
                if (!values.Any(v => string.Equals(v, node.Name, StringComparison.Ordinal))) values.Add(node.Name);
            }

            SetAllVisibleListTreeNodesChecked(true);
            RefreshResultTreeView();
        }

        private void ClearAllLabel_Click(object sender, EventArgs e)
        {
            // Clears the whole Values list, including codes that have no node in the tree.
            GetListValues().Clear();
            SetAllVisibleListTreeNodesChecked(false);
            RefreshResultTreeView();
        }

        private void MoveUpLabel_Click(object sender, EventArgs e)
        {
            MoveSelectedListValue(-1);
        }

        private void MoveDownLabel_Click(object sender, EventArgs e)
        {
            MoveSelectedListValue(1);
        }

        /// <summary>
        /// Swaps the selected node's code with its neighbour in Values; only Values is reordered,
        /// not the tree. Example: [A, B, C] with C selected and offset -1 gives [A, C, B]. Nothing
        /// happens if the code is not in Values or would leave the list.
        /// </summary>
        private void MoveSelectedListValue(int offset)
        {
            var selectedNode = ListTreeView.SelectedNode;
            if (selectedNode == null || string.IsNullOrEmpty(selectedNode.Name)) return;

            var values = GetListValues();
            var currentIndex = values.FindIndex(v => string.Equals(v, selectedNode.Name, StringComparison.Ordinal));
            if (currentIndex < 0) return;

            var newIndex = currentIndex + offset;
            if (newIndex < 0 || newIndex >= values.Count) return;

            var value = values[currentIndex];
            values[currentIndex] = values[newIndex];
            values[newIndex] = value;
            RefreshResultTreeView();
        }

        private void SetAllVisibleListTreeNodesChecked(bool isChecked)
        {
            isInternalUpdate = true;
            try
            {
                // Covers every node, including children of collapsed nodes.
                foreach (var node in EnumerateTreeNodes(ListTreeView.Nodes)) node.Checked = isChecked;
            }
            finally { isInternalUpdate = false; }
        }

        /// <summary>
        /// Lazy depth-first pre-order walk: each parent is followed by all its descendants.
        /// </summary>
        private static IEnumerable<TreeNode> EnumerateTreeNodes(TreeNodeCollection nodes)
        {
            if (nodes == null) yield break;
            foreach (TreeNode node in nodes)
            {
                yield return node;
                foreach (var childNode in EnumerateTreeNodes(node.Nodes)) yield return childNode;
            }
        }

        private void SavedSelectionListView_MouseClick(object sender, MouseEventArgs e)
        {
            // Clicks that come right after a double click are dropped so they cannot start another
            // delayed copy.
            if (DateTime.Now < ignoreSavedSelectionMouseClickUntil) return;

            var item = SavedSelectionListView.GetItemAt(e.X, e.Y);
            var savedSelection = item != null ? item.Tag as DraroTro.MShSelection : null;
            if (savedSelection == null) return;

            // Only the latest clicked item is kept; restarting the timer means the copy with
            // confirmation happens one double-click time after the last click.
            pendingSavedSelection = savedSelection;
            savedSelectionSingleClickTimer.Stop();
            savedSelectionSingleClickTimer.Start();
        }

        /// <summary>
        /// Cancels any pending single click and copies straight away, without asking.
        /// </summary>
        private void SavedSelectionListView_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            savedSelectionSingleClickTimer.Stop();
            pendingSavedSelection = null;
            ignoreSavedSelectionMouseClickUntil = DateTime.Now.AddMilliseconds(SystemInformation.DoubleClickTime);

            var item = SavedSelectionListView.GetItemAt(e.X, e.Y);
            var savedSelection = item != null ? item.Tag as DraroTro.MShSelection : null;
            if (savedSelection != null) CopySavedSelection(savedSelection, false);
        }

        private void SavedSelectionSingleClickTimer_Tick(object sender, EventArgs e)
        {
            // Stopping first makes the timer one-shot. The pending item is cleared before the
            // dialog opens, so a repeated tick finds nothing to copy.
            savedSelectionSingleClickTimer.Stop();
            var savedSelection = pendingSavedSelection;
            pendingSavedSelection = null;
            if (savedSelection != null) CopySavedSelection(savedSelection, true);
        }

        private void SavedSelectionListView_Leave(object sender, EventArgs e)
        {
            // Leaving the list cancels a pending copy and removes any item selection.
            savedSelectionSingleClickTimer.Stop();
            pendingSavedSelection = null;

            foreach (ListViewItem item in SavedSelectionListView.Items)
            {
                item.Selected = false;
                item.Focused = false;
            }
        }

        /// <summary>
        /// Works on a clone whose ObjCode, ObjName, ObjFullName and FormulaIdent are cleared, so
        /// edits never touch the saved entry and the copy carries none of its identity. A missing
        /// DicCode is taken from the current dictionary. The reload then follows
        /// SelectControl2_Set, except that the saved-selection list is not refilled.
        /// </summary>
        private void CopySavedSelection(DraroTro.MShSelection savedSelection, bool askConfirmation)
        {
            if (savedSelection == null) return;

            var selectionName = !string.IsNullOrEmpty(savedSelection.ObjName) ? savedSelection.ObjName : savedSelection.ObjCode;
            if (askConfirmation)
            {
                var result = MessageBox.Show("Копировать сохраненный отбор '" + selectionName + "'?",
                    "Копирование сохраненного отбора", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (result != DialogResult.Yes) return;
            }

            var selectionCopy = savedSelection.Clone();
            if (selectionCopy == null) return;

            selectionCopy.ObjCode = null;
            selectionCopy.ObjName = null;
            selectionCopy.ObjFullName = null;
            selectionCopy.FormulaIdent = null;
            if (string.IsNullOrEmpty(selectionCopy.DicCode) && Dictionary != null) selectionCopy.DicCode = Dictionary.ObjCode;

            Selection = selectionCopy;
            isInternalUpdate = true;
            try
            {
                InitializeHierarchyControls();
                SelectTabControl.SelectedTab = IsSingleListSelection(Selection) ? ListTabPage : RulesTabPage;
            }
            finally
            {
                isInternalUpdate = false;
            }

            InitializeCurrentMode();
            RefreshResultTreeView();
        }

        protected override void Dispose(bool disposing)
        {
            // The timer and label fonts are released by the Disposed handler set in the
            // constructor.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout: saved selections and hierarchy controls on top, and below them the
        /// list and rules tabs beside the result tree. The link labels' cursor and colour are set
        /// again by ConfigureListOperationLabel.
        /// </summary>
        private void InitializeComponent()
        {
            SelectSplitContainer = new SplitContainer();
            SavedSelectionGroupBox = new GroupBox();
            SavedSelectionListView = new ListView();
            TopLeftPanel = new Panel();
            HierarchyComboBox = new ComboBox();
            HierarchyCheckBox = new CheckBox();
            splitContainer1 = new SplitContainer();
            SelectTabControl = new TabControl();
            ListTabPage = new TabPage();
            ListTreeView = new TreeView();
            ListBottomPanel = new Panel();
            MoveDownLabel = new Label();
            MoveUpLabel = new Label();
            ClearAllLabel = new Label();
            SelectAllLabel = new Label();
            RulesTabPage = new TabPage();
            RulesSelectEditorControl = new SelectEditorControl();
            ResultGroupBox = new GroupBox();
            ResultTreeView = new TreeView();
            ((System.ComponentModel.ISupportInitialize)SelectSplitContainer).BeginInit();
            SelectSplitContainer.Panel1.SuspendLayout();
            SelectSplitContainer.Panel2.SuspendLayout();
            SelectSplitContainer.SuspendLayout();
            SavedSelectionGroupBox.SuspendLayout();
            TopLeftPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)splitContainer1).BeginInit();
            splitContainer1.Panel1.SuspendLayout();
            splitContainer1.Panel2.SuspendLayout();
            splitContainer1.SuspendLayout();
            SelectTabControl.SuspendLayout();
            ListTabPage.SuspendLayout();
            ListBottomPanel.SuspendLayout();
            RulesTabPage.SuspendLayout();
            ResultGroupBox.SuspendLayout();
            SuspendLayout();
            // 
            // SelectSplitContainer
            // 
            SelectSplitContainer.Dock = DockStyle.Fill;
            SelectSplitContainer.Location = new Point(0, 0);
            SelectSplitContainer.Name = "SelectSplitContainer";
            SelectSplitContainer.Orientation = Orientation.Horizontal;
            // 
            // SelectSplitContainer.Panel1
            // 
            SelectSplitContainer.Panel1.Controls.Add(SavedSelectionGroupBox);
            SelectSplitContainer.Panel1.Controls.Add(TopLeftPanel);
            // 
            // SelectSplitContainer.Panel2
            // 
            SelectSplitContainer.Panel2.Controls.Add(splitContainer1);
            SelectSplitContainer.Size = new Size(943, 741);
            SelectSplitContainer.SplitterDistance = 110;
            SelectSplitContainer.TabIndex = 0;
            // 
            // SavedSelectionGroupBox
            // 
            SavedSelectionGroupBox.Controls.Add(SavedSelectionListView);
            SavedSelectionGroupBox.Dock = DockStyle.Fill;
            SavedSelectionGroupBox.Location = new Point(385, 0);
            SavedSelectionGroupBox.Name = "SavedSelectionGroupBox";
            SavedSelectionGroupBox.Size = new Size(558, 110);
            SavedSelectionGroupBox.TabIndex = 1;
            SavedSelectionGroupBox.TabStop = false;
            SavedSelectionGroupBox.Text = "Сохраненные отборы";
            // 
            // SavedSelectionListView
            // 
            SavedSelectionListView.Dock = DockStyle.Fill;
            SavedSelectionListView.HideSelection = false;
            SavedSelectionListView.Location = new Point(3, 20);
            SavedSelectionListView.Name = "SavedSelectionListView";
            SavedSelectionListView.Size = new Size(552, 87);
            SavedSelectionListView.TabIndex = 0;
            SavedSelectionListView.UseCompatibleStateImageBehavior = false;
            // 
            // TopLeftPanel
            // 
            TopLeftPanel.Controls.Add(HierarchyComboBox);
            TopLeftPanel.Controls.Add(HierarchyCheckBox);
            TopLeftPanel.Dock = DockStyle.Left;
            TopLeftPanel.Location = new Point(0, 0);
            TopLeftPanel.Name = "TopLeftPanel";
            TopLeftPanel.Size = new Size(385, 110);
            TopLeftPanel.TabIndex = 0;
            // 
            // HierarchyComboBox
            // 
            HierarchyComboBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            HierarchyComboBox.FormattingEnabled = true;
            HierarchyComboBox.Location = new Point(17, 51);
            HierarchyComboBox.Name = "HierarchyComboBox";
            HierarchyComboBox.Size = new Size(352, 26);
            HierarchyComboBox.TabIndex = 1;
            // 
            // HierarchyCheckBox
            // 
            HierarchyCheckBox.AutoSize = true;
            HierarchyCheckBox.Location = new Point(17, 18);
            HierarchyCheckBox.Name = "HierarchyCheckBox";
            HierarchyCheckBox.Size = new Size(302, 22);
            HierarchyCheckBox.TabIndex = 0;
            HierarchyCheckBox.Text = "Включить отображение в виде  дерева";
            HierarchyCheckBox.UseVisualStyleBackColor = true;
            // 
            // splitContainer1
            // 
            splitContainer1.Dock = DockStyle.Fill;
            splitContainer1.Location = new Point(0, 0);
            splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            splitContainer1.Panel1.Controls.Add(SelectTabControl);
            // 
            // splitContainer1.Panel2
            // 
            splitContainer1.Panel2.Controls.Add(ResultGroupBox);
            splitContainer1.Size = new Size(943, 627);
            splitContainer1.SplitterDistance = 569;
            splitContainer1.TabIndex = 0;
            // 
            // SelectTabControl
            // 
            SelectTabControl.Controls.Add(ListTabPage);
            SelectTabControl.Controls.Add(RulesTabPage);
            SelectTabControl.Dock = DockStyle.Fill;
            SelectTabControl.Location = new Point(0, 0);
            SelectTabControl.Name = "SelectTabControl";
            SelectTabControl.SelectedIndex = 0;
            SelectTabControl.Size = new Size(569, 627);
            SelectTabControl.TabIndex = 1;
            // 
            // ListTabPage
            // 
            ListTabPage.Controls.Add(ListTreeView);
            ListTabPage.Controls.Add(ListBottomPanel);
            ListTabPage.Location = new Point(4, 27);
            ListTabPage.Name = "ListTabPage";
            ListTabPage.Padding = new Padding(3);
            ListTabPage.Size = new Size(561, 596);
            ListTabPage.TabIndex = 0;
            ListTabPage.Text = "Фиксированный список";
            ListTabPage.UseVisualStyleBackColor = true;
            // 
            // ListTreeView
            // 
            ListTreeView.CheckBoxes = true;
            ListTreeView.Dock = DockStyle.Fill;
            ListTreeView.FullRowSelect = true;
            ListTreeView.Location = new Point(3, 3);
            ListTreeView.Name = "ListTreeView";
            ListTreeView.Size = new Size(555, 553);
            ListTreeView.TabIndex = 1;
            // 
            // ListBottomPanel
            // 
            ListBottomPanel.Controls.Add(MoveDownLabel);
            ListBottomPanel.Controls.Add(MoveUpLabel);
            ListBottomPanel.Controls.Add(ClearAllLabel);
            ListBottomPanel.Controls.Add(SelectAllLabel);
            ListBottomPanel.Dock = DockStyle.Bottom;
            ListBottomPanel.Location = new Point(3, 556);
            ListBottomPanel.Name = "ListBottomPanel";
            ListBottomPanel.Size = new Size(555, 37);
            ListBottomPanel.TabIndex = 0;
            // 
            // MoveDownLabel
            // 
            MoveDownLabel.AutoSize = true;
            MoveDownLabel.Cursor = Cursors.Hand;
            MoveDownLabel.ForeColor = SystemColors.HotTrack;
            MoveDownLabel.Location = new Point(435, 10);
            MoveDownLabel.Name = "MoveDownLabel";
            MoveDownLabel.Size = new Size(119, 18);
            MoveDownLabel.TabIndex = 3;
            MoveDownLabel.Text = "Передвинуть вниз";
            // 
            // MoveUpLabel
            // 
            MoveUpLabel.AutoSize = true;
            MoveUpLabel.Cursor = Cursors.Hand;
            MoveUpLabel.ForeColor = SystemColors.HotTrack;
            MoveUpLabel.Location = new Point(310, 10);
            MoveUpLabel.Name = "MoveUpLabel";
            MoveUpLabel.Size = new Size(115, 18);
            MoveUpLabel.TabIndex = 2;
            MoveUpLabel.Text = "Передвинуть вверх";
            // 
            // ClearAllLabel
            // 
            ClearAllLabel.AutoSize = true;
            ClearAllLabel.Cursor = Cursors.Hand;
            ClearAllLabel.ForeColor = SystemColors.HotTrack;
            ClearAllLabel.Location = new Point(115, 10);
            ClearAllLabel.Name = "ClearAllLabel";
            ClearAllLabel.Size = new Size(185, 18);
            ClearAllLabel.TabIndex = 1;
            ClearAllLabel.Text = "Снять выделения всего";
            // 
            // SelectAllLabel
            // 
            SelectAllLabel.AutoSize = true;
            SelectAllLabel.Cursor = Cursors.Hand;
            SelectAllLabel.ForeColor = SystemColors.HotTrack;
            SelectAllLabel.Location = new Point(3, 10);
            SelectAllLabel.Name = "SelectAllLabel";
            SelectAllLabel.Size = new Size(102, 18);
            SelectAllLabel.TabIndex = 0;
            SelectAllLabel.Text = "Выделить все";
            // 
            // RulesTabPage
            // 
            RulesTabPage.Controls.Add(RulesSelectEditorControl);
            RulesTabPage.Location = new Point(4, 27);
            RulesTabPage.Name = "RulesTabPage";
            RulesTabPage.Padding = new Padding(3);
            RulesTabPage.Size = new Size(561, 596);
            RulesTabPage.TabIndex = 1;
            RulesTabPage.Text = "Динамические правила";
            RulesTabPage.UseVisualStyleBackColor = true;
            // 
            // RulesSelectEditorControl
            // 
            RulesSelectEditorControl.AutoSize = true;
            RulesSelectEditorControl.Dock = DockStyle.Fill;
            RulesSelectEditorControl.Location = new Point(3, 3);
            RulesSelectEditorControl.Name = "RulesSelectEditorControl";
            RulesSelectEditorControl.Size = new Size(555, 590);
            RulesSelectEditorControl.TabIndex = 0;
            // 
            // ResultGroupBox
            // 
            ResultGroupBox.Controls.Add(ResultTreeView);
            ResultGroupBox.Dock = DockStyle.Fill;
            ResultGroupBox.Location = new Point(0, 0);
            ResultGroupBox.Name = "ResultGroupBox";
            ResultGroupBox.Size = new Size(370, 627);
            ResultGroupBox.TabIndex = 0;
            ResultGroupBox.TabStop = false;
            ResultGroupBox.Text = "Результат";
            // 
            // ResultTreeView
            // 
            ResultTreeView.Dock = DockStyle.Fill;
            ResultTreeView.FullRowSelect = true;
            ResultTreeView.Location = new Point(3, 20);
            ResultTreeView.Name = "ResultTreeView";
            ResultTreeView.Size = new Size(364, 604);
            ResultTreeView.TabIndex = 0;
            // 
            // SelectControl2
            // 
            AutoScaleDimensions = new SizeF(9F, 18F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(SelectSplitContainer);
            Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Regular, GraphicsUnit.Point, 204);
            Name = "SelectControl2";
            Size = new Size(943, 741);
            SelectSplitContainer.Panel1.ResumeLayout(false);
            SelectSplitContainer.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)SelectSplitContainer).EndInit();
            SelectSplitContainer.ResumeLayout(false);
            SavedSelectionGroupBox.ResumeLayout(false);
            TopLeftPanel.ResumeLayout(false);
            TopLeftPanel.PerformLayout();
            splitContainer1.Panel1.ResumeLayout(false);
            splitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)splitContainer1).EndInit();
            splitContainer1.ResumeLayout(false);
            SelectTabControl.ResumeLayout(false);
            ListTabPage.ResumeLayout(false);
            ListBottomPanel.ResumeLayout(false);
            ListBottomPanel.PerformLayout();
            RulesTabPage.ResumeLayout(false);
            RulesTabPage.PerformLayout();
            ResultGroupBox.ResumeLayout(false);
            ResumeLayout(false);
        }

        /// <summary>
        /// The combo binds to these properties by the names "ValCode" and "ValName" given in
        /// InitializeHierarchyControls, so renaming either breaks the binding.
        /// </summary>
        private sealed class HierarchyComboBoxItem
        {
            public string ValCode { get; set; }
            public string ValName { get; set; }
        }
    }
}
