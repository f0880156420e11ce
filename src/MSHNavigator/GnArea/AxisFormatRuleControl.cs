/*
 * Edits one MShAxisFormatRule in place: its name, whether it applies along X or Y, and a condition
 * that is either a dictionary selection (RuleSelection) or an expression (RuleExpression), with a
 * PropertyGrid showing the same rule object. A caller hands over the model, the rule and an
 * optional area through AxisFormatRuleControl_Set, which stores them and runs
 * FillControlFromAxisFormatRule to push rule values into the controls under the isControlLoading
 * guard. After that, event handlers write each user change straight back into the rule and refresh
 * the grid. Switching the condition radio clears the other kind of condition, and the
 * saved-selection and dialog handlers clear RuleExpression when they set a selection. Several
 * model and dialog members are reached through reflection, and a lookup that finds no member falls
 * back to an empty or null result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ElveBex.DraroTro;
using ElveBex.SelectorElem;

namespace ElveBex.MSHNavigator.GnArea
{
    /// <summary>
    /// User control bound to a single rule; it holds no copy of the rule, so every edit is visible
    /// to whoever passed the rule in.
    /// </summary>
    public class AxisFormatRuleControl : UserControl
    {
        /// <summary>
        /// Model used to list saved selections, feed the expression editor and open the selection
        /// dialogs; a null model leaves the dictionary list empty and makes both selection buttons
        /// do nothing.
        /// </summary>
        private MShFullModel FModel;
        /// <summary>
        /// Area whose X and Y axes supply the dictionaries; when it is null the dictionary combo
        /// stays empty and the expression editor gets no dictionary codes.
        /// </summary>
        private MShArea Area;
        /// <summary>
        /// Workbook code handed to the expression editor and to Selector2; taken from the caller
        /// when not blank, otherwise from the area.
        /// </summary>
        private string WrkBkCode;
        /// <summary>
        /// True while the control writes rule values into its own controls, so the CheckedChanged
        /// and SelectedIndexChanged handlers that would write back into the rule return at once.
        /// </summary>
        private bool isControlLoading;
        /// <summary>
        /// True while the saved-selection combo is rebound, so its commit handler ignores anything
        /// raised during the rebinding.
        /// </summary>
        private bool isUpdatingSelectionControls;

        /// <summary>
        /// The rule being edited; the set methods never leave it null, replacing a null rule with a
        /// new one.
        /// </summary>
        public MShAxisFormatRule AxisFormatRule;

        private Panel TopPanel;
        private Label FormatRuleNameLabel;
        private TextBox FormatRuleNameTextBox;

        private SplitContainer FormatRuleSplitContainer;
        private GroupBox ConditionsGroupBox;
        private GroupBox FormatParametersGroupBox;

        private Panel ConditionTopPanel;
        private ComboBox SelDicsComboBox;
        private RadioButton SelectionRadioButton;
        private Button SelectionListButton;
        private Button SelectionOthButton;
        private ComboBox SelectionSavedComboBox;
        private RadioButton ExprRadioButton;

        private PropertyGrid FormatRulePropertyGrid;
        private ExprDV FormatRuleXxprDV;

        private RadioButton FormatRuleYRadioButton;
        private RadioButton FormatRuleXRadioButton;

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Events are bound only after InitializeComponent because the handlers attach to controls
        /// it creates.
        /// </summary>
        public AxisFormatRuleControl()
        {
            InitializeComponent();
            BindAxisFormatRuleEvents();
        }

        /// <summary>
        /// Uses the add-in's RepositoryDev as the model and passes no area, so the dictionary combo
        /// stays empty and the expression editor gets no axis codes.
        /// </summary>
        public void AxisFormatRuleControl_Set(MShAxisFormatRule AxisFormatRule)
        {
            AxisFormatRuleControl_Set(
                Globals.ThisAddIn.RepositoryDev,
                AxisFormatRule,
                null,
                null);
        }

        public void AxisFormatRuleControl_Set(MShFullModel FModel, MShAxisFormatRule AxisFormatRule)
        {
            AxisFormatRuleControl_Set(
                FModel,
                AxisFormatRule,
                null,
                null);
        }

        /// <summary>
        /// Stores the context first, because FillControlFromAxisFormatRule and every helper it
        /// calls read these fields.
        /// </summary>
        public void AxisFormatRuleControl_Set(
            MShFullModel FModel,
            MShAxisFormatRule AxisFormatRule,
            MShArea Area,
            string WrkBkCode = null)
        {
            this.FModel = FModel;
            this.Area = Area;
            // An explicit code wins; for example, a blank string with an area falls through to the
            // area's GetWorkbookCode, and with no area the code stays null.
            this.WrkBkCode =
                !string.IsNullOrWhiteSpace(WrkBkCode)
                    ? WrkBkCode
                    : GetWorkbookCodeFromArea(Area);

            // The given rule object is kept by reference, so edits reach the caller's instance
            // directly.
            this.AxisFormatRule = AxisFormatRule ?? new MShAxisFormatRule();

            FillControlFromAxisFormatRule();
        }

        /// <summary>
        /// Copies name and axis from the controls into the rule; the name otherwise reaches the
        /// rule only when the text box loses focus, so text still being typed is committed only by
        /// this call.
        /// </summary>
        public void ApplyControlValuesToRule()
        {
            if (AxisFormatRule == null) return;

            AxisFormatRule.RuleName = FormatRuleNameTextBox.Text;
            // IsX is set here without the dictionary refresh that the radio handler performs.
            AxisFormatRule.IsX = FormatRuleXRadioButton.Checked;

            FormatRulePropertyGrid.Refresh();
        }

        /// <summary>
        /// Each handler is removed before it is added, so calling this more than once still leaves
        /// every handler attached exactly once.
        /// </summary>
        private void BindAxisFormatRuleEvents()
        {
            FormatRuleNameTextBox.Leave -= FormatRuleNameTextBox_Leave;
            FormatRuleNameTextBox.Leave += FormatRuleNameTextBox_Leave;

            // Both axis radios share one handler, and so do both condition radios; the handlers
            // read the buttons' current state rather than the sender.
            FormatRuleXRadioButton.CheckedChanged -= FormatRuleAxisRadioButton_CheckedChanged;
            FormatRuleXRadioButton.CheckedChanged += FormatRuleAxisRadioButton_CheckedChanged;

            FormatRuleYRadioButton.CheckedChanged -= FormatRuleAxisRadioButton_CheckedChanged;
            FormatRuleYRadioButton.CheckedChanged += FormatRuleAxisRadioButton_CheckedChanged;

            SelectionRadioButton.CheckedChanged -= ConditionRadioButton_CheckedChanged;
            SelectionRadioButton.CheckedChanged += ConditionRadioButton_CheckedChanged;

            ExprRadioButton.CheckedChanged -= ConditionRadioButton_CheckedChanged;
            ExprRadioButton.CheckedChanged += ConditionRadioButton_CheckedChanged;

            SelDicsComboBox.SelectedIndexChanged -= SelDicsComboBox_SelectedIndexChanged;
            SelDicsComboBox.SelectedIndexChanged += SelDicsComboBox_SelectedIndexChanged;

            SelectionSavedComboBox.SelectionChangeCommitted -= SelectionSavedComboBox_SelectionChangeCommitted;
            SelectionSavedComboBox.SelectionChangeCommitted += SelectionSavedComboBox_SelectionChangeCommitted;

            SelectionListButton.Click -= SelectionListButton_Click;
            SelectionListButton.Click += SelectionListButton_Click;

            SelectionOthButton.Click -= SelectionOthButton_Click;
            SelectionOthButton.Click += SelectionOthButton_Click;

            FormatRuleXxprDV.OnChangeExprRef -= FormatRuleXxprDV_OnChangeExprRef;
            FormatRuleXxprDV.OnChangeExprRef += FormatRuleXxprDV_OnChangeExprRef;
        }

        /// <summary>
        /// Order matters here: the dictionary list must exist before a dictionary is selected in
        /// it, and the radios must be set before the saved-selection combo is filled, because that
        /// fill returns early unless selection mode is checked.
        /// </summary>
        private void FillControlFromAxisFormatRule()
        {
            // Setting Checked and DataSource below raises the handlers; the guard keeps them from
            // writing half-loaded values back into the rule.
            isControlLoading = true;

            try
            {
                if (AxisFormatRule == null)
                    AxisFormatRule = new MShAxisFormatRule();

                FillSelDicsComboBox();

                FormatRuleNameTextBox.Text = AxisFormatRule.RuleName ?? string.Empty;
                FormatRulePropertyGrid.SelectedObject = AxisFormatRule;

                FormatRuleXRadioButton.Checked = AxisFormatRule.IsX;
                FormatRuleYRadioButton.Checked = !AxisFormatRule.IsX;

                // A rule with a selection opens in selection mode even if it also has an
                // expression; a rule with neither leaves both condition radios unchecked.
                SelectionRadioButton.Checked = AxisFormatRule.RuleSelection != null;
                ExprRadioButton.Checked =
                    AxisFormatRule.RuleSelection == null &&
                    AxisFormatRule.RuleExpression != null;

                SelectRuleDictionaryInComboBox();
                FillSelectionSavedComboBox();
                SelectSavedSelectionInComboBox();

                ConfigureExpressionEditor();
                ApplyConditionControlsState();
            }
            finally
            {
                // Reset in finally so an exception during loading does not leave every handler
                // switched off.
                isControlLoading = false;
            }
        }

        /// <summary>
        /// DataSource is cleared before DisplayMember and ValueMember are set, and only then
        /// rebound, so the combo shows ValName and returns ValCode as its SelectedValue.
        /// </summary>
        private void FillSelDicsComboBox()
        {
            SelDicsComboBox.DataSource = null;
            SelDicsComboBox.DisplayMember = nameof(MShDicValue.ValName);
            SelDicsComboBox.ValueMember = nameof(MShDicValue.ValCode);

            // Without an area, model or rule the combo is left with no data source, which also
            // makes GetSelectedDictionaryCode return null.
            if (Area == null || FModel == null || AxisFormatRule == null)
                return;

            var dicValues = GetAxisRuleDictionaries();

            if (dicValues == null)
                dicValues = new List<MShDicValue>();

            SelDicsComboBox.DataSource = dicValues;
        }

        /// <summary>
        /// Asks the area for the dictionaries of the rule's current axis by invoking
        /// GetDictionariesXY(model, IsX) through reflection; a missing method, a thrown exception
        /// or a result of another type all give an empty list.
        /// </summary>
        private List<MShDicValue> GetAxisRuleDictionaries()
        {
            if (Area == null || FModel == null || AxisFormatRule == null)
                return new List<MShDicValue>();

            var areaType = Area.GetType();
            var method = areaType.GetMethod(
                "GetDictionariesXY",
                new[] { typeof(MShFullModel), typeof(bool) });

            if (method == null)
                return new List<MShDicValue>();

            try
            {
                return method.Invoke(Area, new object[] { FModel, AxisFormatRule.IsX }) as List<MShDicValue>
                       ?? new List<MShDicValue>();
            }
            catch
            {
                return new List<MShDicValue>();
            }
        }

        /// <summary>
        /// Selects the rule selection's dictionary by code; a blank code, or a code the binding
        /// rejects with an exception, leaves nothing selected.
        /// </summary>
        private void SelectRuleDictionaryInComboBox()
        {
            var dicCode = AxisFormatRule == null || AxisFormatRule.RuleSelection == null
                ? null
                : AxisFormatRule.RuleSelection.DicCode;

            if (string.IsNullOrWhiteSpace(dicCode))
            {
                SelDicsComboBox.SelectedIndex = -1;
                return;
            }

            try
            {
                SelDicsComboBox.SelectedValue = dicCode;
            }
            catch
            {
                SelDicsComboBox.SelectedIndex = -1;
            }
        }

        /// <summary>
        /// Rebinds the saved selections of the chosen dictionary, showing ObjName and returning
        /// ObjCode; outside selection mode the combo is left unbound and empty.
        /// </summary>
        private void FillSelectionSavedComboBox()
        {
            isUpdatingSelectionControls = true;

            try
            {
                SelectionSavedComboBox.DataSource = null;
                SelectionSavedComboBox.DisplayMember = nameof(MShSelection.ObjName);
                SelectionSavedComboBox.ValueMember = nameof(MShSelection.ObjCode);

                if (!SelectionRadioButton.Checked)
                    return;

                var selectedDictionary = SelDicsComboBox.SelectedItem as MShDicValue;
                var savedSelections = GetSavedSelectionsForDictionary(selectedDictionary);

                if (savedSelections == null)
                    savedSelections = new List<MShSelection>();

                SelectionSavedComboBox.DataSource = savedSelections;
            }
            finally
            {
                // Cleared in finally, so the early return for expression mode also resets it.
                isUpdatingSelectionControls = false;
            }
        }

        /// <summary>
        /// Finds the saved selections of a dictionary in two steps: first a parameterless
        /// GetSavedSelections on the dictionary value, found by reflection, then the model's
        /// dictionary table; null means none were found, and callers turn that into an empty list.
        /// </summary>
        private List<MShSelection> GetSavedSelectionsForDictionary(MShDicValue selectedDictionary)
        {
            if (selectedDictionary == null)
                return null;

            var dicValueType = selectedDictionary.GetType();
            var method = dicValueType.GetMethod(
                "GetSavedSelections",
                Type.EmptyTypes);

            // A missing method, an exception or a null result all fall through to the model lookup
            // below.
            if (method != null)
            {
                try
                {
                    var result = method.Invoke(selectedDictionary, null) as List<MShSelection>;
                    if (result != null)
                        return result;
                }
                catch
                {
                }
            }

            // The dictionary's own ValCode is the lookup key unless GetGnType returns 26 and
            // GetGnDicCode is not blank, in which case that code is used instead.
            var dicCode = selectedDictionary.ValCode;

            if (selectedDictionary.GetGnType() == 26 &&
                !string.IsNullOrWhiteSpace(selectedDictionary.GetGnDicCode()))
            {
                dicCode = selectedDictionary.GetGnDicCode();
            }

            if (FModel == null ||
                FModel.Model == null ||
                FModel.Model.Dictionaries == null ||
                string.IsNullOrWhiteSpace(dicCode))
            {
                return null;
            }

            MShDictionary dic;

            // A code absent from the model's Dictionaries, or mapped to null, yields null rather
            // than throwing.
            if (!FModel.Model.Dictionaries.TryGetValue(dicCode, out dic) || dic == null)
                return null;

            return dic.SavedSelection;
        }

        /// <summary>
        /// Reselects the saved selection the rule refers to, matched on ObjCode; a rule with no
        /// selection, or a selection that names no saved one, leaves the combo with nothing
        /// selected.
        /// </summary>
        private void SelectSavedSelectionInComboBox()
        {
            if (AxisFormatRule == null || AxisFormatRule.RuleSelection == null)
            {
                SelectionSavedComboBox.SelectedIndex = -1;
                return;
            }

            var selectionCode = GetSavedSelectionCode(AxisFormatRule.RuleSelection);

            if (string.IsNullOrWhiteSpace(selectionCode))
            {
                SelectionSavedComboBox.SelectedIndex = -1;
                return;
            }

            try
            {
                SelectionSavedComboBox.SelectedValue = selectionCode;
            }
            catch
            {
                SelectionSavedComboBox.SelectedIndex = -1;
            }
        }

        /// <summary>
        /// Reinitialises the expression editor with the current axis's dictionary codes and, only
        /// in expression mode, the rule's expression; in selection mode the editor receives null
        /// and is disabled.
        /// </summary>
        private void ConfigureExpressionEditor()
        {
            if (AxisFormatRule == null) return;

            var dicCodes = GetAxisDictionaryCodes(AxisFormatRule.IsX);

            var expression =
                ExprRadioButton.Checked
                    ? AxisFormatRule.RuleExpression
                    : null;

            FormatRuleXxprDV.Enabled = ExprRadioButton.Checked;
            FormatRuleXxprDV.ExprDVSet(
                FModel,
                true,
                WrkBkCode,
                dicCodes,
                expression);
        }

        /// <summary>
        /// Collects the DicCode of each axis dictionary that has a selection with a non-blank code,
        /// in axis order and keeping duplicates; a missing area, axis or dictionary list gives an
        /// empty list.
        /// </summary>
        private List<string> GetAxisDictionaryCodes(bool isX)
        {
            if (Area == null)
                return new List<string>();

            var axis = isX ? Area.AxisX : Area.AxisY;

            if (axis == null || axis.Dics == null)
                return new List<string>();

            return axis.Dics
                .Where(d => d != null && d.Selection != null && !string.IsNullOrWhiteSpace(d.Selection.DicCode))
                .Select(d => d.Selection.DicCode)
                .ToList();
        }

        /// <summary>
        /// Enables the selection row only in selection mode, and the saved combo and both buttons
        /// only once a dictionary is chosen; for example, selection mode with no dictionary leaves
        /// just the dictionary combo enabled.
        /// </summary>
        private void ApplyConditionControlsState()
        {
            var selectionChecked = SelectionRadioButton.Checked;
            var hasSelectedDictionary =
                selectionChecked &&
                !string.IsNullOrWhiteSpace(GetSelectedDictionaryCode());

            SelDicsComboBox.Enabled = selectionChecked;
            SelectionSavedComboBox.Enabled = hasSelectedDictionary;
            SelectionListButton.Enabled = hasSelectedDictionary;
            SelectionOthButton.Enabled = hasSelectedDictionary;

            FormatRuleXxprDV.Enabled = ExprRadioButton.Checked;
        }

        /// <summary>
        /// Commits the name on focus loss rather than on each keystroke; this handler is not
        /// guarded by isControlLoading, since loading never moves focus.
        /// </summary>
        private void FormatRuleNameTextBox_Leave(object sender, EventArgs e)
        {
            if (AxisFormatRule == null) return;

            AxisFormatRule.RuleName = FormatRuleNameTextBox.Text;
            FormatRulePropertyGrid.Refresh();
        }

        /// <summary>
        /// On a toggle this runs once for each radio; both runs assign IsX from the X button, so
        /// the rule ends in the same state either way.
        /// </summary>
        private void FormatRuleAxisRadioButton_CheckedChanged(object sender, EventArgs e)
        {
            if (isControlLoading || AxisFormatRule == null)
                return;

            AxisFormatRule.IsX = FormatRuleXRadioButton.Checked;

            // The dictionary list depends on IsX, because GetAxisRuleDictionaries passes it to the
            // area, so the list is rebuilt before the expression editor is reconfigured for the
            // new axis.
            RefreshSelDicsComboBoxAfterAxisChanged();
            ConfigureExpressionEditor();

            FormatRulePropertyGrid.Refresh();
        }

        private void RefreshSelDicsComboBoxAfterAxisChanged()
        {
            // Read before refilling. The refill and the reselection run under the loading guard,
            // so SelectedIndexChanged does not replace RuleSelection with a bare selection for
            // whichever item lands first.
            var currentDicCode = AxisFormatRule == null || AxisFormatRule.RuleSelection == null
                ? null
                : AxisFormatRule.RuleSelection.DicCode;

            isControlLoading = true;
            try
            {
                FillSelDicsComboBox();

                // The current dictionary is kept only if the new axis also offers it, compared on
                // ValCode ignoring case.
                if (!string.IsNullOrWhiteSpace(currentDicCode) &&
                    ComboBoxContainsDictionaryCode(currentDicCode))
                {
                    SelDicsComboBox.SelectedValue = currentDicCode;
                }
                else
                {
                    SelDicsComboBox.SelectedIndex = -1;

                    // In selection mode a dictionary the new axis lacks also drops RuleSelection,
                    // so the rule never points at a dictionary the combo cannot show.
                    if (SelectionRadioButton.Checked && AxisFormatRule != null)
                        AxisFormatRule.RuleSelection = null;
                }
            }
            finally
            {
                isControlLoading = false;
            }

            // These run after the guard is lifted; the saved combo has its own guard, and the
            // state update raises no handler.
            FillSelectionSavedComboBox();
            SelectSavedSelectionInComboBox();
            ApplyConditionControlsState();
        }

        /// <summary>
        /// Scans the bound items for a ValCode equal to the given code, ignoring case; a blank code
        /// is never found.
        /// </summary>
        private bool ComboBoxContainsDictionaryCode(string dicCode)
        {
            if (string.IsNullOrWhiteSpace(dicCode))
                return false;

            foreach (var item in SelDicsComboBox.Items)
            {
                var dicValue = item as MShDicValue;
                if (dicValue != null &&
                    string.Equals(dicValue.ValCode, dicCode, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Keeps the condition exclusive: selection mode clears RuleExpression and, if no selection
        /// exists yet and a dictionary is chosen, starts a bare MShSelection for it, while
        /// expression mode drops RuleSelection.
        /// </summary>
        private void ConditionRadioButton_CheckedChanged(object sender, EventArgs e)
        {
            if (isControlLoading || AxisFormatRule == null)
                return;

            if (SelectionRadioButton.Checked)
            {
                AxisFormatRule.RuleExpression = null;

                if (AxisFormatRule.RuleSelection == null)
                {
                    var dicCode = GetSelectedDictionaryCode();
                    if (!string.IsNullOrWhiteSpace(dicCode))
                        AxisFormatRule.RuleSelection = new MShSelection(dicCode);
                }
            }
            else if (ExprRadioButton.Checked)
            {
                AxisFormatRule.RuleSelection = null;
            }

            // Rebuilds the dependent controls in this order because the saved combo is empty
            // outside selection mode and the expression editor must see the new radio state.
            FillSelectionSavedComboBox();
            SelectSavedSelectionInComboBox();
            ConfigureExpressionEditor();
            ApplyConditionControlsState();

            FormatRulePropertyGrid.Refresh();
        }

        /// <summary>
        /// Choosing another dictionary in selection mode replaces RuleSelection with a bare
        /// selection for it, discarding any rules set for the previous dictionary; RuleExpression
        /// is left as it is.
        /// </summary>
        private void SelDicsComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (isControlLoading || AxisFormatRule == null)
                return;

            var dicCode = GetSelectedDictionaryCode();

            if (SelectionRadioButton.Checked && !string.IsNullOrWhiteSpace(dicCode))
                AxisFormatRule.RuleSelection = new MShSelection(dicCode);

            FillSelectionSavedComboBox();

            // Saved selections belong to a dictionary, so after a dictionary change none is
            // preselected.
            SelectionSavedComboBox.SelectedIndex = -1;

            ApplyConditionControlsState();
            FormatRulePropertyGrid.Refresh();
        }

        /// <summary>
        /// Puts the picked saved selection into the rule, preferring what RefSavedSelection returns
        /// and otherwise a clone of the list item, so the item in the saved list itself is not
        /// placed into the rule.
        /// </summary>
        private void SelectionSavedComboBox_SelectionChangeCommitted(object sender, EventArgs e)
        {
            if (isControlLoading || isUpdatingSelectionControls || AxisFormatRule == null)
                return;

            var selectedSelection = SelectionSavedComboBox.SelectedItem as MShSelection;
            if (selectedSelection == null)
                return;

            var savedSelection = selectedSelection.RefSavedSelection();

            AxisFormatRule.RuleSelection = savedSelection != null
                ? savedSelection
                : selectedSelection.Clone();

            AxisFormatRule.RuleExpression = null;

            ApplyConditionControlsState();
            FormatRulePropertyGrid.Refresh();
        }

        /// <summary>
        /// Stores every expression the editor reports, but drops the selection only in expression
        /// mode, so an editor change seen in selection mode still sets RuleExpression alongside the
        /// selection.
        /// </summary>
        private void FormatRuleXxprDV_OnChangeExprRef(MShFilterExpression ChngFilterExpression)
        {
            if (AxisFormatRule == null) return;

            AxisFormatRule.RuleExpression = ChngFilterExpression;

            if (ExprRadioButton.Checked)
                AxisFormatRule.RuleSelection = null;

            FormatRulePropertyGrid.Refresh();
        }

        /// <summary>
        /// Lets the user pick individual values of the chosen dictionary and stores them as a LIST
        /// rule on a new selection for that dictionary.
        /// </summary>
        private void SelectionListButton_Click(object sender, EventArgs e)
        {
            if (AxisFormatRule == null || FModel == null)
                return;

            var dicCode = GetSelectedDictionaryCode();

            if (string.IsNullOrWhiteSpace(dicCode))
            {
                MessageBox.Show(
                    "Не выбран справочник для отбора.",
                    "Правило форматирования",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // Values already chosen in the rule are passed in as preselected codes.
            var preSelectedCodes = GetSelectedValueCodes(AxisFormatRule.RuleSelection);

            MShSelection tmpSelection = null;
            // The dialog starts from the axis's own selection for this dictionary, matched on
            // DicCode with case-sensitive Equals, with the last match winning; if the axis has no
            // match it starts from a bare selection with an empty rule.
            if (AxisFormatRule.IsX)
            {
                for (var i = 0; i < Area.AxisX.Dics.Count; i++)
                    if (Area.AxisX.Dics[i].Selection.DicCode.Equals(dicCode))
                        tmpSelection = Area.AxisX.Dics[i].Selection;
            }
            else
            {
                for (var i = 0; i < Area.AxisY.Dics.Count; i++)
                    if (Area.AxisY.Dics[i].Selection.DicCode.Equals(dicCode))
                        tmpSelection = Area.AxisY.Dics[i].Selection;
            }

            if (tmpSelection == null) tmpSelection = new MShSelection(dicCode, new SelectionRule());

            using (var selectDV = new SelectDV(FModel, tmpSelection, -1, true, false, preSelectedCodes))
            {
                selectDV.ShowDialog(this);

                var selectedCodes = GetSelectedCodesFromSelectDV(selectDV);

                // A null result means the dialog exposes no Selected value, and the rule is left
                // unchanged.
                if (selectedCodes == null)
                    return;

                AxisFormatRule.RuleSelection = new MShSelection(
                    dicCode,
                    new SelectionRule
                    {
                        OperationType = "LIST",
                        Values = selectedCodes
                    });

                AxisFormatRule.RuleExpression = null;
            }

            ApplyConditionControlsState();
            FormatRulePropertyGrid.Refresh();
        }

        /// <summary>
        /// Opens the full selector on a clone of the rule's selection, or on a new one for the
        /// chosen dictionary, so the rule changes only when the dialog reports IsEnter as true.
        /// </summary>
        private void SelectionOthButton_Click(object sender, EventArgs e)
        {
            if (AxisFormatRule == null || FModel == null)
                return;

            var dicCode = GetSelectedDictionaryCode();

            if (string.IsNullOrWhiteSpace(dicCode))
            {
                MessageBox.Show(
                    "Не выбран справочник для отбора.",
                    "Правило форматирования",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            var selection = AxisFormatRule.RuleSelection != null
                ? AxisFormatRule.RuleSelection.Clone()
                : new MShSelection(dicCode, new SelectionRule());

            // A cloned selection with a blank DicCode is given the dictionary chosen in the combo.
            if (string.IsNullOrWhiteSpace(selection.DicCode))
                selection.DicCode = dicCode;

            using (var selectorForm = new Selector2(FModel, WrkBkCode, selection))
            {
                selectorForm.ShowDialog(this);

                // IsEnter is read by reflection; when the member is missing or cannot be
                // converted, it counts as false.
                var isEnter = GetBoolPropertyOrFieldValue(selectorForm, "IsEnter") ?? false;

                if (!isEnter)
                    return;

                var newSelection = selectorForm.Selection;

                // When the form returns no Selection, the clone it was opened with is stored
                // instead.
                AxisFormatRule.RuleSelection = newSelection ?? selection;
                AxisFormatRule.RuleExpression = null;
            }

            // The new selection may name a saved selection, so the saved combo is rebuilt and
            // reselected.
            FillSelectionSavedComboBox();
            SelectSavedSelectionInComboBox();
            ApplyConditionControlsState();
            FormatRulePropertyGrid.Refresh();
        }

        /// <summary>
        /// With ValueMember set to ValCode the selected value is already the code string; a whole
        /// MShDicValue item is also accepted, and nothing selected gives null.
        /// </summary>
        private string GetSelectedDictionaryCode()
        {
            var selectedValue = SelDicsComboBox.SelectedValue;

            if (selectedValue == null)
                return null;

            var dicValue = selectedValue as MShDicValue;
            if (dicValue != null)
                return dicValue.ValCode;

            return Convert.ToString(selectedValue);
        }

        /// <summary>
        /// Returns ObjCode when set, otherwise the SelCode of the first rule if that rule's
        /// OperationType is SELECTION ignoring case; for example, a blank ObjCode and a first rule
        /// of type "selection" with SelCode "S1" give "S1".
        /// </summary>
        private static string GetSavedSelectionCode(MShSelection selection)
        {
            if (selection == null)
                return null;

            if (!string.IsNullOrWhiteSpace(selection.ObjCode))
                return selection.ObjCode;

            if (selection.Rules != null && selection.Rules.Count > 0)
            {
                var rule = selection.Rules[0];

                if (rule != null &&
                    string.Equals(rule.OperationType, "SELECTION", StringComparison.OrdinalIgnoreCase))
                {
                    return rule.SelCode;
                }
            }

            return null;
        }

        /// <summary>
        /// Prefers the values the selection reports through reflection; only when that returns null
        /// does it take a copy of the Values of the first LIST rule, and in all other cases it
        /// gives an empty list.
        /// </summary>
        private List<string> GetSelectedValueCodes(MShSelection ruleSelection)
        {
            var selectedCodes = TryGetSelectedValueCodesByReflection(ruleSelection);

            if (selectedCodes != null)
                return selectedCodes;

            if (ruleSelection != null && ruleSelection.Rules != null)
            {
                var listRule = ruleSelection.Rules.FirstOrDefault(
                    r => r != null &&
                         string.Equals(r.OperationType, "LIST", StringComparison.OrdinalIgnoreCase) &&
                         r.Values != null);

                if (listRule != null)
                    return listRule.Values.ToList();
            }

            return new List<string>();
        }

        /// <summary>
        /// Distinguishes null, meaning no usable GetSelectedValues method or a failed call, from an
        /// empty list, meaning the call worked and returned nothing; the caller falls back only on
        /// null.
        /// </summary>
        private List<string> TryGetSelectedValueCodesByReflection(MShSelection ruleSelection)
        {
            if (ruleSelection == null || FModel == null)
                return null;

            var method = ruleSelection.GetType().GetMethod(
                "GetSelectedValues",
                new[] { typeof(MShFullModel) });

            if (method == null)
                return null;

            object rawResult = null;

            try
            {
                rawResult = method.Invoke(ruleSelection, new object[] { FModel });
            }
            catch
            {
                return null;
            }

            var enumerable = rawResult as IEnumerable;
            if (enumerable == null)
                return null;

            var result = new List<string>();

            foreach (var item in enumerable)
            {
                if (item == null)
                    continue;

                var dicValue = item as MShDicValue;
                // MShDicValue items give their ValCode directly; other items are read through a
                // public ValCode property, and items without one are skipped.
                if (dicValue != null && !string.IsNullOrWhiteSpace(dicValue.ValCode))
                {
                    result.Add(dicValue.ValCode);
                    continue;
                }

                var property = item.GetType().GetProperty("ValCode");
                var value = property != null
                    ? property.GetValue(item, null)
                    : null;

                if (value != null)
                    result.Add(Convert.ToString(value));
            }

            return result;
        }

        /// <summary>
        /// Reads the dialog's Selected member by reflection and returns null when it is absent or
        /// null, which tells the caller to keep the rule unchanged.
        /// </summary>
        private static List<string> GetSelectedCodesFromSelectDV(object selectDV)
        {
            var selected = GetObjectPropertyOrFieldValue(selectDV, "Selected");

            if (selected == null)
                return null;

            var enumerable = selected as IEnumerable;

            // A string or a non-enumerable value becomes a single code, so a string "A1" gives
            // ["A1"] rather than being split into characters.
            if (enumerable == null || selected is string)
                return new List<string> { Convert.ToString(selected) };

            var result = new List<string>();

            foreach (var item in enumerable)
            {
                if (item == null)
                    continue;

                var dicValue = item as MShDicValue;
                if (dicValue != null)
                {
                    // An MShDicValue with a blank ValCode is skipped, while other items fall back
                    // to their ValCode property or, without one, their string form.
                    if (!string.IsNullOrWhiteSpace(dicValue.ValCode))
                        result.Add(dicValue.ValCode);

                    continue;
                }

                var property = item.GetType().GetProperty("ValCode");
                var value = property != null
                    ? property.GetValue(item, null)
                    : null;

                result.Add(value != null ? Convert.ToString(value) : Convert.ToString(item));
            }

            return result;
        }

        /// <summary>
        /// Returns null when the member is missing, holds null or cannot be converted; for example,
        /// "true" gives true, while "yes" throws inside Convert.ToBoolean and gives null.
        /// </summary>
        private static bool? GetBoolPropertyOrFieldValue(object source, string memberName)
        {
            var value = GetObjectPropertyOrFieldValue(source, memberName);

            if (value == null)
                return null;

            try
            {
                return Convert.ToBoolean(value);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Looks up an instance property first and then an instance field of that name, public or
        /// not; a null source, a blank name or no match gives null.
        /// </summary>
        private static object GetObjectPropertyOrFieldValue(object source, string memberName)
        {
            if (source == null || string.IsNullOrWhiteSpace(memberName))
                return null;

            var type = source.GetType();

            var property = type.GetProperty(
                memberName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            if (property != null)
                return property.GetValue(source, null);

            var field = type.GetField(
                memberName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            if (field != null)
                return field.GetValue(source);

            return null;
        }

        /// <summary>
        /// Any exception from the area's GetWorkbookCode is turned into null, so a failing area
        /// leaves the workbook code empty instead of stopping the set call.
        /// </summary>
        private static string GetWorkbookCodeFromArea(MShArea area)
        {
            if (area == null)
                return null;

            try
            {
                return area.GetWorkbookCode();
            }
            catch
            {
                return null;
            }
        }
        
        /// <summary>
        /// Disposes the designer's component container before the base control releases its child
        /// controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout: a top panel holding the name and the X and Y radios, with X checked
        /// by default, and below it a split whose left side has the condition row above the
        /// expression editor and whose right side holds the property grid.
        /// </summary>
        private void InitializeComponent()
        {
            this.TopPanel = new System.Windows.Forms.Panel();
            this.FormatRuleYRadioButton = new System.Windows.Forms.RadioButton();
            this.FormatRuleXRadioButton = new System.Windows.Forms.RadioButton();
            this.FormatRuleNameTextBox = new System.Windows.Forms.TextBox();
            this.FormatRuleNameLabel = new System.Windows.Forms.Label();
            this.FormatRuleSplitContainer = new System.Windows.Forms.SplitContainer();
            this.ConditionsGroupBox = new System.Windows.Forms.GroupBox();
            this.FormatRuleXxprDV = new ElveBex.SelectorElem.ExprDV();
            this.ConditionTopPanel = new System.Windows.Forms.Panel();
            this.ExprRadioButton = new System.Windows.Forms.RadioButton();
            this.SelectionOthButton = new System.Windows.Forms.Button();
            this.SelectionSavedComboBox = new System.Windows.Forms.ComboBox();
            this.SelectionListButton = new System.Windows.Forms.Button();
            this.SelDicsComboBox = new System.Windows.Forms.ComboBox();
            this.SelectionRadioButton = new System.Windows.Forms.RadioButton();
            this.FormatParametersGroupBox = new System.Windows.Forms.GroupBox();
            this.FormatRulePropertyGrid = new System.Windows.Forms.PropertyGrid();
            this.TopPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.FormatRuleSplitContainer)).BeginInit();
            this.FormatRuleSplitContainer.Panel1.SuspendLayout();
            this.FormatRuleSplitContainer.Panel2.SuspendLayout();
            this.FormatRuleSplitContainer.SuspendLayout();
            this.ConditionsGroupBox.SuspendLayout();
            this.ConditionTopPanel.SuspendLayout();
            this.FormatParametersGroupBox.SuspendLayout();
            this.SuspendLayout();
            // 
            // TopPanel
            // 
            this.TopPanel.Controls.Add(this.FormatRuleYRadioButton);
            this.TopPanel.Controls.Add(this.FormatRuleXRadioButton);
            this.TopPanel.Controls.Add(this.FormatRuleNameTextBox);
            this.TopPanel.Controls.Add(this.FormatRuleNameLabel);
            this.TopPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.TopPanel.Location = new System.Drawing.Point(0, 0);
            this.TopPanel.Name = "TopPanel";
            this.TopPanel.Size = new System.Drawing.Size(1049, 64);
            this.TopPanel.TabIndex = 0;
            // 
            // FormatRuleYRadioButton
            // 
            this.FormatRuleYRadioButton.AutoSize = true;
            this.FormatRuleYRadioButton.Location = new System.Drawing.Point(882, 35);
            this.FormatRuleYRadioButton.Name = "FormatRuleYRadioButton";
            this.FormatRuleYRadioButton.Size = new System.Drawing.Size(125, 22);
            this.FormatRuleYRadioButton.TabIndex = 3;
            this.FormatRuleYRadioButton.TabStop = true;
            this.FormatRuleYRadioButton.Text = "По вертикали";
            this.FormatRuleYRadioButton.UseVisualStyleBackColor = true;
            // 
            // FormatRuleXRadioButton
            // 
            this.FormatRuleXRadioButton.AutoSize = true;
            this.FormatRuleXRadioButton.Checked = true;
            this.FormatRuleXRadioButton.Location = new System.Drawing.Point(882, 7);
            this.FormatRuleXRadioButton.Name = "FormatRuleXRadioButton";
            this.FormatRuleXRadioButton.Size = new System.Drawing.Size(141, 22);
            this.FormatRuleXRadioButton.TabIndex = 2;
            this.FormatRuleXRadioButton.TabStop = true;
            this.FormatRuleXRadioButton.Text = "По горизонтали";
            this.FormatRuleXRadioButton.UseVisualStyleBackColor = true;
            // 
            // FormatRuleNameTextBox
            // 
            this.FormatRuleNameTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.FormatRuleNameTextBox.Location = new System.Drawing.Point(212, 21);
            this.FormatRuleNameTextBox.Name = "FormatRuleNameTextBox";
            this.FormatRuleNameTextBox.Size = new System.Drawing.Size(636, 24);
            this.FormatRuleNameTextBox.TabIndex = 1;
            // 
            // FormatRuleNameLabel
            // 
            this.FormatRuleNameLabel.AutoSize = true;
            this.FormatRuleNameLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.FormatRuleNameLabel.Location = new System.Drawing.Point(13, 21);
            this.FormatRuleNameLabel.Name = "FormatRuleNameLabel";
            this.FormatRuleNameLabel.Size = new System.Drawing.Size(192, 18);
            this.FormatRuleNameLabel.TabIndex = 0;
            this.FormatRuleNameLabel.Text = "Наименование правила";
            // 
            // FormatRuleSplitContainer
            // 
            this.FormatRuleSplitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.FormatRuleSplitContainer.Location = new System.Drawing.Point(0, 64);
            this.FormatRuleSplitContainer.Name = "FormatRuleSplitContainer";
            // 
            // FormatRuleSplitContainer.Panel1
            // 
            this.FormatRuleSplitContainer.Panel1.Controls.Add(this.ConditionsGroupBox);
            // 
            // FormatRuleSplitContainer.Panel2
            // 
            this.FormatRuleSplitContainer.Panel2.Controls.Add(this.FormatParametersGroupBox);
            this.FormatRuleSplitContainer.Size = new System.Drawing.Size(1049, 698);
            this.FormatRuleSplitContainer.SplitterDistance = 561;
            this.FormatRuleSplitContainer.TabIndex = 1;
            // 
            // ConditionsGroupBox
            // 
            this.ConditionsGroupBox.Controls.Add(this.FormatRuleXxprDV);
            this.ConditionsGroupBox.Controls.Add(this.ConditionTopPanel);
            this.ConditionsGroupBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ConditionsGroupBox.Location = new System.Drawing.Point(0, 0);
            this.ConditionsGroupBox.Name = "ConditionsGroupBox";
            this.ConditionsGroupBox.Size = new System.Drawing.Size(561, 698);
            this.ConditionsGroupBox.TabIndex = 0;
            this.ConditionsGroupBox.TabStop = false;
            this.ConditionsGroupBox.Text = "Условия применения правила";
            // 
            // FormatRuleXxprDV
            // 
            this.FormatRuleXxprDV.Dock = System.Windows.Forms.DockStyle.Fill;
            this.FormatRuleXxprDV.Location = new System.Drawing.Point(3, 130);
            this.FormatRuleXxprDV.Name = "FormatRuleXxprDV";
            this.FormatRuleXxprDV.Size = new System.Drawing.Size(555, 565);
            this.FormatRuleXxprDV.TabIndex = 1;
            // 
            // ConditionTopPanel
            // 
            this.ConditionTopPanel.Controls.Add(this.ExprRadioButton);
            this.ConditionTopPanel.Controls.Add(this.SelectionOthButton);
            this.ConditionTopPanel.Controls.Add(this.SelectionSavedComboBox);
            this.ConditionTopPanel.Controls.Add(this.SelectionListButton);
            this.ConditionTopPanel.Controls.Add(this.SelDicsComboBox);
            this.ConditionTopPanel.Controls.Add(this.SelectionRadioButton);
            this.ConditionTopPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.ConditionTopPanel.Location = new System.Drawing.Point(3, 20);
            this.ConditionTopPanel.Name = "ConditionTopPanel";
            this.ConditionTopPanel.Size = new System.Drawing.Size(555, 110);
            this.ConditionTopPanel.TabIndex = 0;
            // 
            // ExprRadioButton
            // 
            this.ExprRadioButton.AutoSize = true;
            this.ExprRadioButton.Location = new System.Drawing.Point(9, 80);
            this.ExprRadioButton.Name = "ExprRadioButton";
            this.ExprRadioButton.Size = new System.Drawing.Size(369, 22);
            this.ExprRadioButton.TabIndex = 7;
            this.ExprRadioButton.TabStop = true;
            this.ExprRadioButton.Text = "Фильтр по значениям нексольких справочников";
            this.ExprRadioButton.UseVisualStyleBackColor = true;
            // 
            // SelectionOthButton
            // 
            this.SelectionOthButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.SelectionOthButton.Location = new System.Drawing.Point(478, 32);
            this.SelectionOthButton.Name = "SelectionOthButton";
            this.SelectionOthButton.Size = new System.Drawing.Size(61, 29);
            this.SelectionOthButton.TabIndex = 6;
            this.SelectionOthButton.Text = "...";
            this.SelectionOthButton.UseVisualStyleBackColor = true;
            // 
            // SelectionSavedComboBox
            // 
            this.SelectionSavedComboBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.SelectionSavedComboBox.FormattingEnabled = true;
            this.SelectionSavedComboBox.Location = new System.Drawing.Point(205, 35);
            this.SelectionSavedComboBox.Name = "SelectionSavedComboBox";
            this.SelectionSavedComboBox.Size = new System.Drawing.Size(267, 26);
            this.SelectionSavedComboBox.TabIndex = 5;
            // 
            // SelectionListButton
            // 
            this.SelectionListButton.Location = new System.Drawing.Point(9, 35);
            this.SelectionListButton.Name = "SelectionListButton";
            this.SelectionListButton.Size = new System.Drawing.Size(187, 29);
            this.SelectionListButton.TabIndex = 4;
            this.SelectionListButton.Text = "Список";
            this.SelectionListButton.UseVisualStyleBackColor = true;
            // 
            // SelDicsComboBox
            // 
            this.SelDicsComboBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.SelDicsComboBox.FormattingEnabled = true;
            this.SelDicsComboBox.Location = new System.Drawing.Point(205, 3);
            this.SelDicsComboBox.Name = "SelDicsComboBox";
            this.SelDicsComboBox.Size = new System.Drawing.Size(334, 26);
            this.SelDicsComboBox.TabIndex = 3;
            // 
            // SelectionRadioButton
            // 
            this.SelectionRadioButton.AutoSize = true;
            this.SelectionRadioButton.Location = new System.Drawing.Point(9, 6);
            this.SelectionRadioButton.Name = "SelectionRadioButton";
            this.SelectionRadioButton.Size = new System.Drawing.Size(187, 22);
            this.SelectionRadioButton.TabIndex = 2;
            this.SelectionRadioButton.TabStop = true;
            this.SelectionRadioButton.Text = "Отбор по справочнику";
            this.SelectionRadioButton.UseVisualStyleBackColor = true;
            // 
            // FormatParametersGroupBox
            // 
            this.FormatParametersGroupBox.Controls.Add(this.FormatRulePropertyGrid);
            this.FormatParametersGroupBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.FormatParametersGroupBox.Location = new System.Drawing.Point(0, 0);
            this.FormatParametersGroupBox.Name = "FormatParametersGroupBox";
            this.FormatParametersGroupBox.Size = new System.Drawing.Size(484, 698);
            this.FormatParametersGroupBox.TabIndex = 0;
            this.FormatParametersGroupBox.TabStop = false;
            this.FormatParametersGroupBox.Text = "Параметры форматирования";
            // 
            // FormatRulePropertyGrid
            // 
            this.FormatRulePropertyGrid.Dock = System.Windows.Forms.DockStyle.Fill;
            this.FormatRulePropertyGrid.Location = new System.Drawing.Point(3, 20);
            this.FormatRulePropertyGrid.Name = "FormatRulePropertyGrid";
            this.FormatRulePropertyGrid.Size = new System.Drawing.Size(478, 675);
            this.FormatRulePropertyGrid.TabIndex = 0;
            // 
            // AxisFormatRuleControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 18F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.FormatRuleSplitContainer);
            this.Controls.Add(this.TopPanel);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.Name = "AxisFormatRuleControl";
            this.Size = new System.Drawing.Size(1049, 762);
            this.TopPanel.ResumeLayout(false);
            this.TopPanel.PerformLayout();
            this.FormatRuleSplitContainer.Panel1.ResumeLayout(false);
            this.FormatRuleSplitContainer.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.FormatRuleSplitContainer)).EndInit();
            this.FormatRuleSplitContainer.ResumeLayout(false);
            this.ConditionsGroupBox.ResumeLayout(false);
            this.ConditionTopPanel.ResumeLayout(false);
            this.ConditionTopPanel.PerformLayout();
            this.FormatParametersGroupBox.ResumeLayout(false);
            this.ResumeLayout(false);

        }
    }
}
