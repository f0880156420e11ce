/*
 * Lets the user edit an area's axis format rules, saves pending area format parameters, and
 * filters the formula grid by a dictionary value, all inside AreaTabControl. The rules list is
 * rebuilt from area.GetAxisFormatRule(), and each item is tagged with a state object that holds
 * its list position, session key and rule. Create, edit, delete and move each build a JObject
 * argument and run it through ExecuteAreaOperationFromUi. On success the list is refreshed and,
 * except after a delete, the rule is reselected by session key. In the filter part, the dictionary
 * combo feeds the value combo, and that pair decides which formula grid rows are visible.
 * Suppression flags stop change handlers from running while this code changes controls itself.
 */
using ElveBex.GeneralObjects;
using ElveBex.ZENVIVOData;
using ElveBex.ZENVIVONavigator;
using ElveBex.DraroTro;
using Microsoft.Office.Tools.Ribbon;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog.Config;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace ElveBex.ZENVIVONavigator.GnArea

{
    public partial class AreaTabControl : UserControl
    {
		/// <summary>
		/// Sends the property grid's parameters as an edit operation only in edit mode, with events
		/// not suppressed, changes pending and an area with a non-blank ObjCode. If the grid object
		/// equals the stored snapshot, no operation runs; the snapshot is only resynced and the
		/// pending flag cleared.
		/// </summary>
		private void SaveCurrentAreaParametersIfNeeded()
		{
			if (!(editMode && !suppressAreaFormatEvents
				&& hasPendingAreaParametersChanges
				&& area != null
				&& !string.IsNullOrWhiteSpace(area.ObjCode))) return;

			if (AreaPropertyGrid == null) return;

			var selectedParameters = AreaPropertyGrid.SelectedObject as ZenviVoAreaParameters;
			if (AreAreaFormatParametersEqual(currentAreaParameters, selectedParameters))
			{
				// Stores a clone so that later edits to the grid's live object do not change the
				// baseline used in the next comparison.
				currentAreaParameters = CloneAreaFormatParameters(selectedParameters);
				hasPendingAreaParametersChanges = false;
				return;
			}

			var arg = new JObject();
			// A missing grid object is sent as an explicit JSON null under the same key, not as an
			// absent key.
			arg["areaParameters"] = selectedParameters != null
				? JToken.FromObject(selectedParameters)
				: JValue.CreateNull();

			ZenviVoOperationResult operationResult = ExecuteAreaOperationFromUi(
				ZenviVoGnOperationsRegistrar.GetEditAreaFormatParametersOperationCode(),
				arg);
			if (operationResult != null && operationResult.Success && !operationResult.IsCancelled)
			{
				// The snapshot and pending flag change only on a non-cancelled success; after a
				// cancel or a null result the flag stays set, so a later call tries again.
				currentAreaParameters = CloneAreaFormatParameters(selectedParameters);
				hasPendingAreaParametersChanges = false;

				NotifyDevelopmentOperationUiResult(
					ZenviVoGnOperationsRegistrar.GetEditAreaFormatParametersOperationCode(),
					operationResult);
			}
			else if (operationResult != null && !operationResult.IsCancelled)
			{
				// Errors are shown only for a non-null result that is neither successful nor
				// cancelled; a cancel passes silently.
				ShowOperationError(operationResult);
			}

		}

		/* Работа со списком правил форматирования
         */
		private void RefreshAxisFormatRulesListView()
		{
			if (AxisFormatRulesListView == null) return;

			// The selected key is read before Items.Clear() drops the selection, so the same rule
			// can be reselected after the rebuild. The match compares both keys as strings with
			// ordinal rules; for example, key 15 matches the text "15".
			string selectedKey = GetSelectedAxisFormatRuleSessionKey();
			// BeginUpdate and the EndUpdate in finally keep redraw suspended during the rebuild
			// and make sure it resumes even if reading the rules throws.
			AxisFormatRulesListView.BeginUpdate();
			try
			{
				AxisFormatRulesListView.Items.Clear();
				List<ZenviVoAxisFormatRule> rules = area != null
					? area.GetAxisFormatRule()
					: new List<ZenviVoAxisFormatRule>();
				// A null list from the area is treated as empty, so the view ends up cleared
				// rather than failing.
				if (rules == null) rules = new List<ZenviVoAxisFormatRule>();

				for (int index = 0; index < rules.Count; index++)
				{
					ZenviVoAxisFormatRule rule = rules[index];
					// Null rules are skipped but still advance index, so IList is the rule's
					// position in the area's list, not in the view. With rules [A, null, B], B
					// sits at view index 1 with IList 2.
					if (rule == null) continue;

					// The first column shows the axis from IsX, and the second shows the rule
					// name, with a null name shown as empty.
					string axisText = rule.IsX ? "По горизонтали" : "По вертикали";
					string nameText = rule.RuleName ?? string.Empty;
					ListViewItem item = new ListViewItem(axisText);
					item.SubItems.Add(nameText);
					item.Tag = new AxisFormatRuleListViewState()
					{
						IList = index,
						SessionUniqueKey = rule.SessionUniqueKey,
						Rule = rule
					};
					AxisFormatRulesListView.Items.Add(item);

					if (!string.IsNullOrWhiteSpace(selectedKey)
						&& string.Equals(selectedKey, Convert.ToString(rule.SessionUniqueKey), StringComparison.Ordinal))
					{
						item.Selected = true;
						item.Focused = true;
					}
				}
			}
			finally
			{
				AxisFormatRulesListView.EndUpdate();
			}
		}

		/// <summary>
		/// Returns the selected rule's session key as text, or null when nothing is selected or the
		/// item has no state tag.
		/// </summary>
		private string GetSelectedAxisFormatRuleSessionKey()
		{
			AxisFormatRuleListViewState state = GetSelectedAxisFormatRuleState();
			return state != null ? Convert.ToString(state.SessionUniqueKey) : null;
		}

		private AxisFormatRuleListViewState GetSelectedAxisFormatRuleState()
		{
			// Only the first selected item counts; a tag of another type also gives null.
			if (AxisFormatRulesListView == null || AxisFormatRulesListView.SelectedItems.Count == 0) return null;
			return AxisFormatRulesListView.SelectedItems[0].Tag as AxisFormatRuleListViewState;
		}

		private AxisFormatRuleListViewState GetAxisFormatRuleState(int itemIndex)
		{
			// Out-of-range indexes return null instead of throwing; the drag code relies on this
			// because it reuses an index saved at mouse-down.
			if (AxisFormatRulesListView == null || itemIndex < 0 || itemIndex >= AxisFormatRulesListView.Items.Count) return null;
			return AxisFormatRulesListView.Items[itemIndex].Tag as AxisFormatRuleListViewState;
		}

		private void SelectAxisFormatRuleBySessionUniqueKey(long sessionUniqueKey)
		{
			// Negative keys are ignored, so the -1 default used when an operation returns no key
			// leaves nothing selected. The first matching item is selected and scrolled into view;
			// other items are not deselected here.
			if (AxisFormatRulesListView == null || sessionUniqueKey < 0) return;
			foreach (ListViewItem item in AxisFormatRulesListView.Items)
			{
				AxisFormatRuleListViewState state = item.Tag as AxisFormatRuleListViewState;
				if (state != null && state.SessionUniqueKey == sessionUniqueKey)
				{
					item.Selected = true;
					item.Focused = true;
					item.EnsureVisible();
					return;
				}
			}
		}

		private void AxisFormatRulesContextMenuStrip_Opening(object sender, CancelEventArgs e)
		{
			// Enabled states are recomputed each time the menu opens, from edit mode and the
			// current selection. For example, with three items and the last one selected (index
			// 2), Down is disabled and Up is enabled.
			AxisFormatRuleListViewState selectedState = GetSelectedAxisFormatRuleState();
			bool hasSelected = selectedState != null;
			int selectedIndex = hasSelected && AxisFormatRulesListView.SelectedItems.Count > 0
				? AxisFormatRulesListView.SelectedItems[0].Index
				: -1;

			if (addAxisFormatRuleMenuItem != null)
			{
				// Adding needs only edit mode and an area; no selection is required.
				addAxisFormatRuleMenuItem.Enabled = editMode && area != null;
			}

			if (editAxisFormatRuleMenuItem != null)
			{
				editAxisFormatRuleMenuItem.Enabled = editMode && hasSelected;
			}

			if (deleteAxisFormatRuleMenuItem != null)
			{
				deleteAxisFormatRuleMenuItem.Enabled = editMode && hasSelected;
			}

			if (moveAxisFormatRuleUpMenuItem != null)
			{
				moveAxisFormatRuleUpMenuItem.Enabled = editMode && hasSelected && selectedIndex > 0;
			}

			if (moveAxisFormatRuleDownMenuItem != null)
			{
				moveAxisFormatRuleDownMenuItem.Enabled = editMode && hasSelected
					&& AxisFormatRulesListView != null
					&& selectedIndex >= 0
					&& selectedIndex < AxisFormatRulesListView.Items.Count - 1;
			}
		}

		private void AddAxisFormatRuleMenuItem_Click(object sender, EventArgs e)
		{
			CreateAxisFormatRuleFromDialog();
		}

		private void EditAxisFormatRuleMenuItem_Click(object sender, EventArgs e)
		{
			EditSelectedAxisFormatRuleFromDialog();
		}

		private void DeleteAxisFormatRuleMenuItem_Click(object sender, EventArgs e)
		{
			DeleteSelectedAxisFormatRule();
		}

		private void MoveAxisFormatRuleUpMenuItem_Click(object sender, EventArgs e)
		{
			AxisFormatRuleListViewState state = GetSelectedAxisFormatRuleState();
			if (state == null || AxisFormatRulesListView == null || AxisFormatRulesListView.SelectedItems.Count == 0) return;
			// The target is the view index of the selected item minus one, and it is passed to the
			// move operation as the new position.
			int sourceIndex = AxisFormatRulesListView.SelectedItems[0].Index;
			if (sourceIndex <= 0) return;
			MoveAxisFormatRuleByOperation(state, sourceIndex - 1);
		}

		private void MoveAxisFormatRuleDownMenuItem_Click(object sender, EventArgs e)
		{
			AxisFormatRuleListViewState state = GetSelectedAxisFormatRuleState();
			if (state == null || AxisFormatRulesListView == null || AxisFormatRulesListView.SelectedItems.Count == 0) return;
			int sourceIndex = AxisFormatRulesListView.SelectedItems[0].Index;
			if (sourceIndex < 0 || sourceIndex >= AxisFormatRulesListView.Items.Count - 1) return;
			MoveAxisFormatRuleByOperation(state, sourceIndex + 1);
		}

		private void AxisFormatRulesListView_DoubleClick(object sender, EventArgs e)
		{
			// Outside edit mode a double-click does nothing. Because a mouse-down on blank space
			// clears the selection first, double-clicking empty space creates a rule and
			// double-clicking an item edits it.
			if (!editMode) return;
			if (GetSelectedAxisFormatRuleState() == null) CreateAxisFormatRuleFromDialog();
			else EditSelectedAxisFormatRuleFromDialog();
		}

		private void AxisFormatRulesListView_MouseDown(object sender, MouseEventArgs e)
		{
			// Drag state is reset on every press, so a stale source index never carries over to
			// the next gesture.
			axisFormatRuleDragSourceIndex = -1;
			axisFormatRuleDragBoxFromMouseDown = Rectangle.Empty;
			if (AxisFormatRulesListView == null) return;

			ListViewItem clickedItem = AxisFormatRulesListView.GetItemAt(e.X, e.Y);
			if (clickedItem == null)
			{
				// The selected items are copied to a list first, because clearing Selected changes
				// SelectedItems while it is being enumerated.
				foreach (ListViewItem selectedItem in AxisFormatRulesListView.SelectedItems.Cast<ListViewItem>().ToList())
				{
					selectedItem.Selected = false;
				}
				return;
			}

			// Any button selects the item under the pointer, so a right-click context menu acts on
			// that item. Only the left button arms a drag.
			clickedItem.Selected = true;
			clickedItem.Focused = true;

			if (e.Button != MouseButtons.Left) return;
			axisFormatRuleDragSourceIndex = clickedItem.Index;
			Size dragSize = SystemInformation.DragSize;
			// The drag threshold box is centred on the press point. With a DragSize of 4x4 and a
			// press at (100,50), the box is at (98,48) with size 4x4.
			axisFormatRuleDragBoxFromMouseDown = new Rectangle(
				new Point(e.X - (dragSize.Width / 2), e.Y - (dragSize.Height / 2)),
				dragSize);
		}

		private void AxisFormatRulesListView_MouseMove(object sender, MouseEventArgs e)
		{
			// A drag starts only in edit mode, with the left button held, after an armed press,
			// once the pointer leaves the threshold box.
			if (!editMode || (e.Button & MouseButtons.Left) != MouseButtons.Left
				|| axisFormatRuleDragSourceIndex < 0
				|| AxisFormatRulesListView == null
				|| axisFormatRuleDragBoxFromMouseDown == Rectangle.Empty
				|| axisFormatRuleDragBoxFromMouseDown.Contains(e.Location))
			{
				return;
			}

			// The source item is looked up again by its saved index; if the list was rebuilt in
			// between, the index may point to another item or to none.
			AxisFormatRuleListViewState state = GetAxisFormatRuleState(axisFormatRuleDragSourceIndex);
			if (state != null)
			{
				// The state object itself becomes the drag data, and DragOver and DragDrop look
				// for it by type.
				AxisFormatRulesListView.DoDragDrop(state, DragDropEffects.Move);
			}
		}

		private void AxisFormatRulesListView_DragOver(object sender, DragEventArgs e)
		{
			// Only data carrying an AxisFormatRuleListViewState is accepted, and only in edit
			// mode.
			e.Effect = editMode && e.Data != null && e.Data.GetDataPresent(typeof(AxisFormatRuleListViewState))
				? DragDropEffects.Move
				: DragDropEffects.None;
		}

		private void AxisFormatRulesListView_DragDrop(object sender, DragEventArgs e)
		{
			if (!editMode || AxisFormatRulesListView == null || e.Data == null
				|| !e.Data.GetDataPresent(typeof(AxisFormatRuleListViewState)))
			{
				return;
			}

			AxisFormatRuleListViewState state = e.Data.GetData(typeof(AxisFormatRuleListViewState))
				as AxisFormatRuleListViewState;
			if (state == null) return;

			// DragEventArgs give screen coordinates, so they are converted to the list's client
			// coordinates before hit-testing.
			Point dropPoint = AxisFormatRulesListView.PointToClient(new Point(e.X, e.Y));
			ListViewItem targetItem = AxisFormatRulesListView.GetItemAt(dropPoint.X, dropPoint.Y);
			// A drop on empty space, such as below the last item, gives -1, which is sent
			// unchanged as the new index.
			int newIndex = targetItem != null ? targetItem.Index : -1;
			int normalizedNewIndex = newIndex >= 0 ? newIndex : -1;
			MoveAxisFormatRuleByOperation(state, normalizedNewIndex);
		}

		private string GetAreaWorkbookCodeForFormatRuleDialog()
		{
			if (area == null) return null;
			try
			{
				// Reflection looks for a public parameterless method named GetWorkBookCode and
				// then for GetWorkbookCode on the area's runtime type. If neither exists, null is
				// returned.
				MethodInfo method = area.GetType().GetMethod("GetWorkBookCode", Type.EmptyTypes)
					?? area.GetType().GetMethod("GetWorkbookCode", Type.EmptyTypes);
				if (method == null) return null;
				object value = method.Invoke(area, null);
				return value != null ? Convert.ToString(value) : null;
			}
			catch
			{
				// Any failure, including an exception thrown inside the invoked method, gives
				// null, so the dialog opens without a workbook code.
				return null;
			}
		}

		private void CreateAxisFormatRuleFromDialog()
		{
			// Creation needs edit mode and an area with a non-blank ObjCode. A null rule is passed
			// to the dialog so that it starts a new rule.
			if (!editMode || area == null || string.IsNullOrWhiteSpace(area.ObjCode)) return;
			using (FormatRuleForm dialog = new FormatRuleForm(fModel, area, null, GetAreaWorkbookCodeForFormatRuleDialog()))
			{
				dialog.ShowDialog(this);
				// A null AxisFormatRule after the dialog closes is treated as a cancel, and no
				// operation runs.
				if (dialog.AxisFormatRule == null) return;

				JObject arg = new JObject();
				arg["axisFormatRule"] = JToken.FromObject(CloneAxisFormatRule(dialog.AxisFormatRule));
				ZenviVoOperationResult operationResult = ExecuteAreaOperationFromUi(
					ZenviVoGnOperationsRegistrar.GetCreateAreaAxisFormatRuleOperationCode(),
					arg);
				if (operationResult != null && operationResult.Success && !operationResult.IsCancelled)
				{
					RefreshAxisFormatRulesListView();
					// The new rule is selected by the sessionUniqueKey in the operation output; if
					// that output is missing, -1 leaves nothing selected.
					SelectAxisFormatRuleBySessionUniqueKey(GetOperationOutputLong(operationResult, "sessionUniqueKey", -1L));
					NotifyDevelopmentOperationUiResult(
						ZenviVoGnOperationsRegistrar.GetCreateAreaAxisFormatRuleOperationCode(),
						operationResult);
				}
				else if (operationResult != null && !operationResult.IsCancelled)
				{
					ShowOperationError(operationResult);
				}
			}
		}

		private void EditSelectedAxisFormatRuleFromDialog()
		{
			if (!editMode) return;
			AxisFormatRuleListViewState state = GetSelectedAxisFormatRuleState();
			if (state == null || state.Rule == null) return;

			// The dialog gets a clone, so edits made in it do not touch the rule object held by
			// the list item.
			using (FormatRuleForm dialog = new FormatRuleForm(fModel, area, CloneAxisFormatRule(state.Rule), GetAreaWorkbookCodeForFormatRuleDialog()))
			{
				dialog.ShowDialog(this);
				if (dialog.AxisFormatRule == null) return;

				JObject arg = new JObject();
				// Both the list position and the session key identify the rule for the operation.
				arg["iList"] = state.IList;
				arg["sessionUniqueKey"] = state.SessionUniqueKey;
				arg["axisFormatRule"] = JToken.FromObject(CloneAxisFormatRule(dialog.AxisFormatRule));
				ZenviVoOperationResult operationResult = ExecuteAreaOperationFromUi(
					ZenviVoGnOperationsRegistrar.GetEditAreaAxisFormatRuleOperationCode(),
					arg);
				if (operationResult != null && operationResult.Success && !operationResult.IsCancelled)
				{
					RefreshAxisFormatRulesListView();
					// If the output has no key, the rule's old session key is used to reselect it.
					SelectAxisFormatRuleBySessionUniqueKey(GetOperationOutputLong(operationResult, "sessionUniqueKey",
						state.SessionUniqueKey));
					NotifyDevelopmentOperationUiResult(
						ZenviVoGnOperationsRegistrar.GetEditAreaAxisFormatRuleOperationCode(),
						operationResult);
				}
				else if (operationResult != null && !operationResult.IsCancelled)
				{
					ShowOperationError(operationResult);
				}
			}
		}

		private void DeleteSelectedAxisFormatRule()
		{
			if (!editMode) return;
			AxisFormatRuleListViewState state = GetSelectedAxisFormatRuleState();
			if (state == null || state.Rule == null) return;

			string ruleName = state.Rule.RuleName ?? string.Empty;
			// Nothing is sent unless the user confirms; a null rule name shows as an empty name in
			// the question.
			if (!ZenviVoMessage.Question("Удалить правило форматирования '" + ruleName + "'", "Подтверждение")) return;

			JObject arg = new JObject();
			arg["iList"] = state.IList;
			arg["sessionUniqueKey"] = state.SessionUniqueKey;
			ZenviVoOperationResult operationResult = ExecuteAreaOperationFromUi(
				ZenviVoGnOperationsRegistrar.GetDeleteAreaAxisFormatRuleOperationCode(),
				arg);
			if (operationResult != null && operationResult.Success && !operationResult.IsCancelled)
			{
				// After a delete the list is only refreshed; nothing is reselected.
				RefreshAxisFormatRulesListView();
				NotifyDevelopmentOperationUiResult(
					ZenviVoGnOperationsRegistrar.GetDeleteAreaAxisFormatRuleOperationCode(),
					operationResult);
			}
			else if (operationResult != null && !operationResult.IsCancelled)
			{
				ShowOperationError(operationResult);
			}
		}

		private void MoveAxisFormatRuleByOperation(AxisFormatRuleListViewState state, int newIndex)
		{
			if (!editMode || state == null || area == null) return;
			if (string.IsNullOrWhiteSpace(area.ObjCode)) return;
			// A target equal to the stored IList is a no-op, and no operation is run. The
			// comparison is against IList, the position in the area's list, not the view index.
			if (newIndex == state.IList) return;

			JObject arg = new JObject();
			arg["iList"] = state.IList;
			arg["sessionUniqueKey"] = state.SessionUniqueKey;
			arg["iNewList"] = newIndex;
			ZenviVoOperationResult operationResult = ExecuteAreaOperationFromUi(
				ZenviVoGnOperationsRegistrar.GetMoveAreaAxisFormatRuleOperationCode(),
				arg);
			if (operationResult != null && operationResult.Success && !operationResult.IsCancelled)
			{
				RefreshAxisFormatRulesListView();
				SelectAxisFormatRuleBySessionUniqueKey(GetOperationOutputLong(operationResult, "sessionUniqueKey",
					state.SessionUniqueKey));
				NotifyDevelopmentOperationUiResult(
					ZenviVoGnOperationsRegistrar.GetMoveAreaAxisFormatRuleOperationCode(),
					operationResult);
			}
			else if (operationResult != null && !operationResult.IsCancelled)
			{
				ShowOperationError(operationResult);
			}
		}

		private static ZenviVoAxisFormatRule CloneAxisFormatRule(ZenviVoAxisFormatRule source)
		{
			// Null-safe wrapper, so callers can clone a rule that may be missing.
			return source != null ? source.Clone() : null;
		}

		private void InitializeMeasuresListView()
		{
			// Turns on the container, applies the same details-view setup to both measures lists,
			// and adds the form measures columns.
			if (FormulaMeasuresS1plitContainer2 != null)
			{
				FormulaMeasuresS1plitContainer2.Enabled = true;
			}

			ConfigureMeasuresListView(MeasuresStrListView);
			ConfigureMeasuresListView(FormMeasuresListView);
			EnsureFormMeasuresColumns();
		}

		private static void ConfigureMeasuresListView(ListView listView)
		{
			if (listView == null) return;

			listView.View = View.Details;
			listView.FullRowSelect = true;
			listView.GridLines = true;
			listView.MultiSelect = false;
		}

		private void EnsureFormMeasuresColumns()
		{
			// Columns are added only when none exist, so repeated initialisation does not
			// duplicate them.
			if (FormMeasuresListView == null || FormMeasuresListView.Columns.Count > 0) return;

			FormMeasuresListView.Columns.Add("Наименование", 200);
			FormMeasuresListView.Columns.Add("Идентификатор", 120);
			FormMeasuresListView.Columns.Add("Тип", 80);
		}

		private void ConfigureFormulasDataGridView()
		{
			if (FormulasDataGridView == null) return;

			FormulasDataGridView.AllowUserToAddRows = true;
			FormulasDataGridView.AllowUserToDeleteRows = true;
			FormulasDataGridView.MultiSelect = false;
			FormulasDataGridView.SelectionMode = DataGridViewSelectionMode.RowHeaderSelect;
			FormulasDataGridView.RowHeadersVisible = true;
			// With AutoGenerateColumns off, the grid shows only columns that are defined
			// explicitly.
			FormulasDataGridView.AutoGenerateColumns = false;
			FormulasDataGridView.AllowDrop = true;
			EnsureFormulaGridContextMenu();

			if (FormulaDiscriptionTextBox != null)
			{
				// The description box starts disabled and empty.
				FormulaDiscriptionTextBox.Enabled = false;
				FormulaDiscriptionTextBox.Text = string.Empty;
			}
		}

		private void ConfigureFormulaSelectionsListView()
		{
			if (FormulaSelectionsListView == null) return;

			FormulaSelectionsListView.View = View.Details;
			FormulaSelectionsListView.FullRowSelect = true;
			FormulaSelectionsListView.GridLines = true;
			FormulaSelectionsListView.MultiSelect = false;
			// HideSelection off keeps the selected item highlighted when focus moves elsewhere;
			// the list is then filled for the grid's current row.
			FormulaSelectionsListView.HideSelection = false;
			EnsureFormulaSelectionsContextMenu();
			RefreshFormulaSelectionsListViewForCurrentRow();
		}

		private void ConfigureFormulaFilterControls()
		{
			if (FiltrDicComboBox != null)
			{
				// Both combos are pick-only lists bound by property name, and they stay disabled
				// until the filter checkbox refreshes them.
				FiltrDicComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
				FiltrDicComboBox.DisplayMember = "ObjName";
				FiltrDicComboBox.ValueMember = "DicCode";
				FiltrDicComboBox.Enabled = false;
			}

			if (FiltrDicValComboBox != null)
			{
				FiltrDicValComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
				FiltrDicValComboBox.DisplayMember = "ValName";
				FiltrDicValComboBox.ValueMember = "ValCode";
				FiltrDicValComboBox.Enabled = false;
			}
		}

		private void RefreshFormulaFilterDictionaries()
		{
			if (FormulaFilterCheckBox == null || FiltrDicComboBox == null) return;

			// The current dictionary code is read before DataSource is reset, so the same
			// dictionary can be reselected. The flag makes data-binding change events return
			// early, and the finally clears it even on the early return.
			string dicCode = GetSelectedFormulaFilterDictionaryCode();
			suppressFormulaFilterEvents = true;
			try
			{
				FiltrDicComboBox.DataSource = null;
				// The display and value members are set again after DataSource is cleared, before
				// new data is bound.
				FiltrDicComboBox.DisplayMember = "ObjName";
				FiltrDicComboBox.ValueMember = "DicCode";
				FiltrDicComboBox.Enabled = FormulaFilterCheckBox.Checked;

				if (!FormulaFilterCheckBox.Checked || area == null)
				{
					// When the filter is off or there is no area, the value combo is cleared and
					// disabled by passing a null dictionary.
					RefreshFormulaFilterValues(null, null);
					return;
				}

				List<ZenviVoSelection> dics = BuildFormulaFilterDictionaryItems();
				FiltrDicComboBox.DataSource = dics;
				if (!string.IsNullOrWhiteSpace(dicCode))
				{
					FiltrDicComboBox.SelectedValue = dicCode;
				}
				// If the earlier dictionary is not in the new list, or none was chosen, the first
				// dictionary is selected.
				if (FiltrDicComboBox.SelectedIndex < 0 && dics.Count > 0)
				{
					FiltrDicComboBox.SelectedIndex = 0;
				}

				// A null preferred value makes the value combo keep its current value code when
				// the new list contains it.
				RefreshFormulaFilterValues(GetSelectedFormulaFilterDictionaryCode(), null);
			}
			finally
			{
				suppressFormulaFilterEvents = false;
			}
		}

		private List<ZenviVoSelection> BuildFormulaFilterDictionaryItems()
		{
			// Builds one entry per distinct DicCode using ordinal comparison, keeping the first
			// occurrence. A cache of [D1, D2, D1] gives [D1, D2]. Entries with a null or blank
			// code are skipped.
			List<ZenviVoSelection> dics = new List<ZenviVoSelection>();
			if (area == null || area.AreaDictionariesCash == null) return dics;

			HashSet<string> addedDics = new HashSet<string>(StringComparer.Ordinal);
			foreach (ZenviVoSelection item in area.AreaDictionariesCash)
			{
				if (item == null || string.IsNullOrWhiteSpace(item.DicCode))
				{
					continue;
				}

				if (!addedDics.Add(item.DicCode))
				{
					continue;
				}

				// A clone is renamed for display, so the area's cached selection keeps its own
				// ObjName.
				ZenviVoSelection clone = item.Clone();
				clone.ObjName = GetDictionaryName(item.DicCode);
				dics.Add(clone);
			}

			return dics;
		}

		private string GetDictionaryName(string dicCode)
		{
			// Looks up the dictionary in the model by code. If it is missing, the code itself is
			// shown, or an empty string for a null code.
			if (!string.IsNullOrWhiteSpace(dicCode)
				&& fModel != null
				&& fModel.Model != null
				&& fModel.Model.Dictionaries != null
				&& fModel.Model.Dictionaries.ContainsKey(dicCode)
				&& fModel.Model.Dictionaries[dicCode] != null)
			{
				return fModel.Model.Dictionaries[dicCode].ObjName;
			}

			return dicCode ?? string.Empty;
		}

		private void RefreshFormulaFilterValues(string dicCode, string preferredValCode)
		{
			if (FiltrDicValComboBox == null) return;
			// With no preferred code, the value currently shown is kept as the target before the
			// list is replaced.
			if (string.IsNullOrWhiteSpace(preferredValCode))
			{
				preferredValCode = GetSelectedFormulaFilterValueCode();
			}

			FiltrDicValComboBox.DataSource = null;
			FiltrDicValComboBox.DisplayMember = "ValName";
			FiltrDicValComboBox.ValueMember = "ValCode";
			// Enabled also acts as the gate below: values load only when the filter is checked and
			// a dictionary code is present.
			FiltrDicValComboBox.Enabled = FormulaFilterCheckBox != null
				&& FormulaFilterCheckBox.Checked
				&& !string.IsNullOrWhiteSpace(dicCode);
			if (!FiltrDicValComboBox.Enabled || area == null) return;

			// A null list from the area becomes an empty list, leaving the combo with no items.
			List<ZenviVoDicValue> values = area.GetDictionaryValue(dicCode, false) ?? new List<ZenviVoDicValue>();
			FiltrDicValComboBox.DataSource = values;
			if (!string.IsNullOrWhiteSpace(preferredValCode))
			{
				FiltrDicValComboBox.SelectedValue = preferredValCode;
			}
			if (FiltrDicValComboBox.SelectedIndex < 0 && values.Count > 0)
			{
				FiltrDicValComboBox.SelectedIndex = 0;
			}
		}

		private void FormulaFilterCheckBox_CheckedChanged(object sender, EventArgs e)
		{
			// Ignores changes made by this code itself; otherwise it rebuilds both combos and then
			// applies the filter once.
			if (suppressFormulaFilterEvents) return;
			RefreshFormulaFilterDictionaries();
			ApplyFormulaFilterToRows();
		}

		private void FiltrDicComboBox_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (suppressFormulaFilterEvents) return;
			// The flag stops the value combo's handler from filtering in the middle of the
			// rebuild, so the filter is applied once afterwards.
			suppressFormulaFilterEvents = true;
			try
			{
				RefreshFormulaFilterValues(GetSelectedFormulaFilterDictionaryCode(), null);
			}
			finally
			{
				suppressFormulaFilterEvents = false;
			}
			ApplyFormulaFilterToRows();
		}

		private void FiltrDicValComboBox_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (suppressFormulaFilterEvents) return;
			ApplyFormulaFilterToRows();
		}

		private string GetSelectedFormulaFilterDictionaryCode()
		{
			if (FiltrDicComboBox == null) return null;
			ZenviVoSelection selectedDictionary = FiltrDicComboBox.SelectedItem as ZenviVoSelection;
			if (selectedDictionary != null) return selectedDictionary.DicCode;
			// SelectedValue is the fallback when the selected item is not a ZenviVoSelection.
			return Convert.ToString(FiltrDicComboBox.SelectedValue);
		}

		private string GetSelectedFormulaFilterValueCode()
		{
			if (FiltrDicValComboBox == null) return null;
			ZenviVoDicValue selectedValue = FiltrDicValComboBox.SelectedItem as ZenviVoDicValue;
			if (selectedValue != null) return selectedValue.ValCode;
			return Convert.ToString(FiltrDicValComboBox.SelectedValue);
		}

		private bool TryGetActiveFormulaFilter(out string dicCode, out string valCode)
		{
			// The filter is active only when the checkbox is checked and both codes are non-blank.
			// The out values may stay set even when false is returned.
			dicCode = null;
			valCode = null;
			if (FormulaFilterCheckBox == null || !FormulaFilterCheckBox.Checked) return false;
			dicCode = GetSelectedFormulaFilterDictionaryCode();
			valCode = GetSelectedFormulaFilterValueCode();
			return !string.IsNullOrWhiteSpace(dicCode) && !string.IsNullOrWhiteSpace(valCode);
		}

		private void ApplyFormulaFilterToRows()
		{
			if (FormulasDataGridView == null) return;

			string dicCode;
			string valCode;
			bool filterEnabled = TryGetActiveFormulaFilter(out dicCode, out valCode);
			// The current formula's key is saved before the current cell is cleared, so the same
			// row can be selected again if it stays visible.
			long currentSessionUniqueKey = GetCurrentFormulaSessionUniqueKey();

			// Grid and description events are suppressed while selection and visibility change.
			// The description and selections list are refreshed once after the flags are reset.
			suppressFormulaGridEvents = true;
			suppressFormulaDescriptionEvents = true;
			try
			{
				// The current cell and selection are cleared before any row's visibility changes.
				FormulasDataGridView.CurrentCell = null;
				FormulasDataGridView.ClearSelection();

				foreach (DataGridViewRow row in FormulasDataGridView.Rows)
				{
					if (row == null) continue;
					if (row.IsNewRow)
					{
						// The new-row placeholder is kept visible, so rows can still be added
						// while a filter is active.
						row.Visible = true;
						continue;
					}

					FormulaGridRowState state = row.Tag as FormulaGridRowState;
					// Rows with no state tag stay visible, and so do all rows when the filter is
					// inactive.
					row.Visible = !filterEnabled || state == null || IsFormulaVisibleByCurrentFilter(dicCode, valCode, state);
				}

				RestoreVisibleFormulaSelection(currentSessionUniqueKey);
			}
			finally
			{
				suppressFormulaDescriptionEvents = false;
				suppressFormulaGridEvents = false;
			}

			RefreshFormulaDescriptionTextBoxForCurrentRow();
			RefreshFormulaSelectionsListViewForCurrentRow();
		}

		private bool IsFormulaVisibleByCurrentFilter(string dicCode, string valCode, FormulaGridRowState rowState)
		{
			if (area == null || rowState == null) return true;

			// The live formula object is used, or a snapshot built from the row if there is none.
			// The matching selection is then updated through limit before the area decides
			// visibility.
			ZenviVoMeasFormula formula = GetCurrentFormulaObject(rowState)
				?? CreateFormulaSnapshot(rowState);
			EnsureFormulaFilterSelectionStatus(dicCode, formula);
			return area.IsVisibleFilterFormula(dicCode, valCode, formula);
		}

		private void EnsureFormulaFilterSelectionStatus(string dicCode, ZenviVoMeasFormula formula)
		{
			// Does nothing without a formula, its selections, a dictionary code or a model.
			if (formula == null || formula.Selections == null || string.IsNullOrWhiteSpace(dicCode) || fModel == null) return;

			ZenviVoSelection selection = FindFormulaSelection(formula.Selections, dicCode);
			if (selection == null) return;

			selection.limit(fModel, true, null);
		}

		private long GetCurrentFormulaSessionUniqueKey()
		{
			FormulaGridRowState state = GetCurrentFormulaGridRowState();
			// Gives -1 when the current row has no state, and -1 means there is no key to restore.
			return state != null ? state.SessionUniqueKey : -1;
		}

		private void RestoreVisibleFormulaSelection(long sessionUniqueKey)
		{
			DataGridViewRow currentRow = null;
			// The row with the saved key is preferred; otherwise the first visible data row is
			// used. For example, if the filter hides the row with key 7, the first remaining
			// visible row becomes current.
			if (sessionUniqueKey >= 0)
			{
				currentRow = FindVisibleFormulaRowBySessionUniqueKey(sessionUniqueKey);
			}

			if (currentRow == null)
			{
				currentRow = GetFirstVisibleFormulaDataRow();
			}

			if (currentRow == null) return;

			currentRow.Selected = true;
			// Also sets the current cell to the row's first visible cell, since selecting a row
			// does not move the current cell.
			DataGridViewCell cell = GetFirstVisibleFormulaCell(currentRow.Index);
			if (cell != null)
			{
				FormulasDataGridView.CurrentCell = cell;
			}
		}

		private DataGridViewRow FindVisibleFormulaRowBySessionUniqueKey(long sessionUniqueKey)
		{
			if (FormulasDataGridView == null) return null;
			foreach (DataGridViewRow row in FormulasDataGridView.Rows)
			{
				FormulaGridRowState state = row != null ? row.Tag as FormulaGridRowState : null;
				// Hidden rows are skipped, so a key whose row was filtered out gives null.
				if (state == null || !row.Visible) continue;
				if (state.SessionUniqueKey != sessionUniqueKey) continue;
				return row;
			}
			return null;
		}

		private DataGridViewRow GetFirstVisibleFormulaDataRow()
		{
			if (FormulasDataGridView == null) return null;
			foreach (DataGridViewRow row in FormulasDataGridView.Rows)
			{
				// Skips the new-row placeholder, hidden rows and rows without a
				// FormulaGridRowState.
				if (row == null || row.IsNewRow || !row.Visible) continue;
				if (!(row.Tag is FormulaGridRowState)) continue;
				return row;
			}
			return null;
		}
	}
}
