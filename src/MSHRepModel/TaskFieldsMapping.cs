/*
 * A WinForms user control for editing, on a private clone of a task action, how areas or measures
 * and their dimension dictionaries map to output field names. TaskFieldsMapping_Set must be called
 * first: it stores the model, clones the action, fills the left tree and the area/measure list,
 * and turns on the IsEvent flag. Choosing an area in the list fills the dimension list. Context
 * menus, dialogs and check boxes then write field names, reference-key flags, prefixes,
 * replacement selections, saved-selection choices and axis filters into TaskAction. The caller
 * reads the edited result back through the public TaskAction field.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ElveBex.DraroTro;

namespace ElveBex.MSHRepModel
{
    public class TaskFieldsMapping : UserControl
    {
        /// <summary>
        /// Full model the control reads from; stays null until TaskFieldsMapping_Set runs, and
        /// nearly every handler dereferences it.
        /// </summary>
        private MShFullModel FModel;
        /// <summary>
        /// Working copy of the edited action, set from a Clone in TaskFieldsMapping_Set; all edits
        /// land here and the caller reads them back from this field.
        /// </summary>
        public MshTaskAction TaskAction;
        /// <summary>
        /// Language passed to dictionary loading when a dimension dictionary is not yet loaded.
        /// </summary>
        private string Lang;
        /// <summary>
        /// When non-null, the tree is limited to this one area instead of the whole model.
        /// </summary>
        private string AreaCodeForMeas;
        private CheckBox IsMeasMappingCheckBox;
        private Panel RightTopPanel;
        private ElveBex.ZENVIVOData.MeasTreeView MeasTreeView;
        private Panel LeftPanel;
        private Button RemoveButton;
        private Button AddButton;
        private Panel RightPanel;
        private ListView AreaMeasListView;
        private ColumnHeader AreaCode;
        private ColumnHeader AreaName;
        private ColumnHeader MeasIdent;
        private ColumnHeader MeasName;
        private ColumnHeader FieldName;
        private Panel BottomPanel;
        private Label DtFlDicMappingLabel;
        private Label MeasFieldMappingLabel;
        private TextBox DataFieldTableTextBox;
        private Label DataFieldTableLabel;
        private ListView TskDimsListView;
        private ColumnHeader columnHeader1;
        private ColumnHeader columnHeader2;
        private ColumnHeader columnHeader3;
        private ColumnHeader columnHeader4;
        private ColumnHeader columnHeader5;
        private ColumnHeader columnHeader9;
        private ColumnHeader columnHeader10;
        private ColumnHeader columnHeader11;
        private Panel RightButtomButtomPanel;
        private Label SvdSel1label;
        private ListView SvdSelsListView;
        private ColumnHeader SvdSelIdentificator;
        private ColumnHeader SvdSelName;
        private CheckBox YFltrCheckBox;
        private CheckBox XFltrCheckBox;
        /// <summary>
        /// True for the DB, Python, web and file export generation types; widens the tree to
        /// include the table-data group as well as the model.
        /// </summary>
        private bool IsTblDataView = false;
        /// <summary>
        /// Guard flag: false while the control sets checkboxes, text or item checks itself, so
        /// change handlers do not write those programmatic values back into TaskAction.
        /// </summary>
        private bool IsEvent = false;
        /// <summary>
        /// Tree node name to depth-first position in the current tree, used to sort the mapping
        /// list in tree order.
        /// </summary>
        private Dictionary<string, int> SeqNumber = new Dictionary<string, int>();
        /// <summary>
        /// Dimension selections of the currently shown area, in TskDimsListView_Refresh order; null
        /// when no area is shown, which makes DimsSelEdit_Click do nothing.
        /// </summary>
        private List<MShSelection> DimsList = null;
        private ContextMenuStrip AreaMeasMenu = new ContextMenuStrip();
        private ContextMenuStrip DimsMenu = new ContextMenuStrip();
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Wires the list and check events not set up in the designer code, and builds both context
        /// menus with captions from the resource class; the menu order has no effect on the
        /// handlers.
        /// </summary>
        public TaskFieldsMapping()
        {
            InitializeComponent();
            AreaMeasListView.SelectedIndexChanged += AreaMeasListView_SelectedIndexChanged;
            AreaMeasListView.MouseClick += AreaMeasListView_MouseClick;
            TskDimsListView.MouseClick += TskDimsListView_MouseClick;
            TskDimsListView.SelectedIndexChanged += TskDimsListView_SelectedIndexChanged;
            TskDimsListView.MouseDoubleClick += TskDimsListView_MouseDoubleClick;
            SvdSelsListView.ItemCheck += SvdSelsListView_ItemCheck;

            ToolStripMenuItem areaMeasFldEditItem = new ToolStripMenuItem(ResourcesLang.MenuDesc.TMF_AreaMeasFldEdit);
            areaMeasFldEditItem.Click += AreaMeasFldEdit_Click;
            AreaMeasMenu.Items.Add(areaMeasFldEditItem);
            ToolStripMenuItem areaMeasCopyFldItem = new ToolStripMenuItem(ResourcesLang.MenuDesc.TMF_AreaMeasCopyFld);
            areaMeasCopyFldItem.Click += AreaMeasCopyFld_Click;
            AreaMeasMenu.Items.Add(areaMeasCopyFldItem);

            ToolStripMenuItem dimsSelEditItem = new ToolStripMenuItem(ResourcesLang.MenuDesc.TMF_DimsSelEdit);
            dimsSelEditItem.Click += DimsSelEdit_Click;
            DimsMenu.Items.Add(dimsSelEditItem);
            ToolStripMenuItem dimsSelDelItem = new ToolStripMenuItem(ResourcesLang.MenuDesc.TMF_DimsSelDel);
            dimsSelDelItem.Click += DimsSelDel_Click;
            DimsMenu.Items.Add(dimsSelDelItem);
            ToolStripMenuItem dimsFldEditItem = new ToolStripMenuItem(ResourcesLang.MenuDesc.TMF_DimsFldEdit);
            dimsFldEditItem.Click += DimsFldEdit_Click;
            DimsMenu.Items.Add(dimsFldEditItem);
            ToolStripMenuItem dimsCopyFldItem = new ToolStripMenuItem(ResourcesLang.MenuDesc.TMF_DimsCopyFld);
            dimsCopyFldItem.Click += DimsCopyFld_Click;
            DimsMenu.Items.Add(dimsCopyFldItem);
            ToolStripMenuItem dimsRefKeyItem = new ToolStripMenuItem(ResourcesLang.MenuDesc.TMF_DimsRefKey);
            dimsRefKeyItem.Click += DimsRefKey_Click;
            DimsMenu.Items.Add(dimsRefKeyItem);
            ToolStripMenuItem dimsPrefixItem = new ToolStripMenuItem(ResourcesLang.MenuDesc.TMF_DimsPrefix);
            dimsPrefixItem.Click += DimsPrefix_Click;
            DimsMenu.Items.Add(dimsPrefixItem);
        }

        /// <summary>
        /// Loads the control for one action and always returns 0 with a null ErrMessage. IsEvent
        /// stays false until the end, so the CheckedChanged raised by setting IsMeasMappingCheckBox
        /// does not clear the cloned mapping list. The tree must be refreshed before the list,
        /// because sorting on add depends on SeqNumber.
        /// </summary>
        public int TaskFieldsMapping_Set(MShFullModel FModel, MshTaskAction TaskAction, string Lang, string AreaCodeForMeas, out string ErrMessage)
        {
            int result = 0;
            ErrMessage = null;
            this.FModel = FModel;
            // Cloned so that edits are not applied to the caller's object until it takes
            // TaskAction back.
            this.TaskAction = TaskAction.Clone();
            this.Lang = Lang;
            this.AreaCodeForMeas = AreaCodeForMeas;
            IsTblDataView = TaskAction.GnType == (int)MSHGnTypes.DBExport || TaskAction.GnType == (int)MSHGnTypes.PythonProgramm || TaskAction.GnType == (int)MSHGnTypes.WebExport || TaskAction.GnType == (int)MSHGnTypes.FileExport;
            IsEvent = false;
            IsMeasMappingCheckBox.Checked = this.TaskAction.IsMeasMapping;
            // The single data-field text box is only meaningful in area mode; in measure mode each
            // row carries its own field.
            DataFieldTableLabel.Visible = !IsMeasMappingCheckBox.Checked;
            DataFieldTableTextBox.Visible = !IsMeasMappingCheckBox.Checked;
            MeasTreeView_Refresh();
            DataFieldTableTextBox.Text = this.TaskAction.DataField;
            AreaMeasListView_Refresh();
            IsEvent = true;
            return result;
        }

        /// <summary>
        /// Chooses the tree source. If there is no area and the action is a table data view, it
        /// shows descendants of the model and table-data group codes. If there is no area
        /// otherwise, it shows descendants of the model only. If an area is given, it builds a
        /// one-rule selection on the general dictionary that lists just that area code.
        /// </summary>
        private void MeasTreeView_Refresh()
        {
            int number = 0;
            if (AreaCodeForMeas == null && IsTblDataView)
            {
                MeasTreeView.MeasTreeViewSet(FModel, FModel.Model.GetGnDescendants(new List<string> { Properties.Settings.Default.ModelCode, Properties.Settings.Default.GnTableDataGroupCode }, false), IsMeasMappingCheckBox.Checked);
            }
            else if (AreaCodeForMeas == null)
            {
                MeasTreeView.MeasTreeViewSet(FModel, FModel.Model.GetGnDescendants(new List<string> { Properties.Settings.Default.ModelCode }, false), IsMeasMappingCheckBox.Checked);
            }
            else
            {
                MShSelection areaSelection = new MShSelection(FModel.Model.General.ObjCode)
                {
                    Rules = new List<SelectionRule>
                    {
                        new SelectionRule { Action = "TO", OperationType = "LIST", Values = new List<string> { AreaCodeForMeas } }
                    }
                };
                MeasTreeView.MeasTreeViewSet(FModel, areaSelection, IsMeasMappingCheckBox.Checked);
            }
            // Renumbers after every rebuild so the sort comparers in AddButton_Click match the
            // tree now shown.
            if (MeasTreeView.Nodes != null)
                SeqNumberCalc(MeasTreeView.Nodes, ref number);
        }

        /// <summary>
        /// Pre-order numbering that continues one counter through the recursion. For root A with
        /// children A1 and A2, then root B, the result is A=1, A1=2, A2=3, B=4.
        /// </summary>
        private void SeqNumberCalc(TreeNodeCollection Nodes, ref int N)
        {
            foreach (TreeNode node in Nodes)
            {
                N = N + 1;
                // Uses the indexer, so a name seen twice keeps its last number and existing keys
                // from earlier trees are overwritten rather than duplicated.
                SeqNumber[node.Name] = N;
                if (node.Nodes != null)
                    SeqNumberCalc(node.Nodes, ref N);
            }
        }

        /// <summary>
        /// Rebuilds the upper list from TaskAction.AreaMeasDataMapping. Column 0 (code) is always
        /// hidden. Measure mode shows area name, measure ident, measure name and field; area mode
        /// gives the whole width to the area name.
        /// </summary>
        private void AreaMeasListView_Refresh()
        {
            MShModel model = FModel.Model;
            AreaMeasListView.Items.Clear();
            if (TaskAction.IsMeasMapping)
            {
                AreaMeasListView.Columns[0].Width = 0;
                AreaMeasListView.Columns[1].Width = 220;
                AreaMeasListView.Columns[2].Width = 91;
                AreaMeasListView.Columns[3].Width = 147;
                AreaMeasListView.Columns[4].Width = 109;
            }
            else
            {
                AreaMeasListView.Columns[0].Width = 0;
                AreaMeasListView.Columns[1].Width = 440;
                AreaMeasListView.Columns[2].Width = 0;
                AreaMeasListView.Columns[3].Width = 0;
                AreaMeasListView.Columns[4].Width = 0;
            }
            if (TaskAction.AreaMeasDataMapping == null)
                return;

            // Tuple slots as this control uses them: Item1 area code, Item2 measure code, Item3
            // measure ident, Item4 field name. Unknown codes or idents show an empty name instead
            // of failing.
            foreach ((string, string, string, string) areaMeas in TaskAction.AreaMeasDataMapping)
            {
                ListViewItem item = new ListViewItem(areaMeas.Item1);
                int areaIndex = model.General.Values.FindIndex(v => v.ValCode.Equals(areaMeas.Item1));
                item.SubItems.Add(areaIndex >= 0 ? (string)model.General.Values[areaIndex].AttrVals[1] : "");
                // Every row gets all five cells so the fixed sub-item indices used by
                // FindAreaMeasIndex and the menu handlers stay valid in both modes.
                if (IsMeasMappingCheckBox.Checked)
                {
                    item.SubItems.Add(areaMeas.Item3);
                    int measIndex = model.GetMeasIdByIdnt(areaMeas.Item3);
                    item.SubItems.Add(measIndex >= 0 ? (string)model.Measures.Values[measIndex].AttrVals[1] : "");
                    item.SubItems.Add(areaMeas.Item4 ?? "");
                }
                else
                {
                    item.SubItems.Add("");
                    item.SubItems.Add("");
                    item.SubItems.Add("");
                }
                AreaMeasListView.Items.Add(item);
            }
        }

        /// <summary>
        /// Fills the lower list with the dimension dictionaries of the general element AreaId and
        /// returns 0 or an error code from loading. A negative AreaId, a sheet that cannot be
        /// loaded, or an area missing from its sheet each leave the list empty and DimsList null.
        /// Columns are code, formula ident, name, dimension count, replacement count, field,
        /// reference-key marker and prefix.
        /// </summary>
        private int TskDimsListView_Refresh(int AreaId, out string ErrMessage)
        {
            int result = 0;
            ErrMessage = null;
            MShModel model = FModel.Model;
            TskDimsListView.Items.Clear();
            DimsList = null;
            if (AreaId < 0)
                return result;

            // The area's parent element is its sheet; attribute 3 of that element is used as the
            // key into FModel.Sheets.
            int sheetId = model.GetParentGnId(AreaId);
            string sheetCode = (string)model.General.Values[sheetId].AttrVals[3];
            (MShSheet, int) sheet;
            // Sheets are loaded on demand; after a failed load or a load that still does not
            // register the sheet, the (null, -1) pair stops the method.
            if (!FModel.Sheets.TryGetValue(sheetCode, out sheet))
            {
                result = model.General.GnElementsLoadOpn(model.General.Values[sheetId], out ErrMessage);
                if (result != 0 || !FModel.Sheets.TryGetValue(sheetCode, out sheet))
                    sheet = (null, -1);
            }
            if (sheet.Item1 == null)
                return result;

            int areaIndex = sheet.Item1.Areas.FindIndex(a => a.ObjCode.Equals(model.General.Values[AreaId].ValCode));
            if (areaIndex < 0)
                return result;

            MShArea area = sheet.Item1.Areas[areaIndex];
            DimsList = area.GetAllDics(false);
            foreach (MShSelection dimSelection in DimsList)
            {
                // In measure mode the measures dictionary is skipped here because measures are
                // already mapped row by row in the upper list.
                if (TaskAction.IsMeasMapping && Properties.Settings.Default.MeasuresCode.Equals(dimSelection.DicCode))
                    continue;

                MShDictionary dic = model.Dictionaries[dimSelection.DicCode];
                ListViewItem item = new ListViewItem(dic.ObjCode);
                item.SubItems.Add(dic.FormulaIdent);
                item.SubItems.Add(dic.ObjName);
                if (!dic.IsLoaded)
                    result = dic.Load(FModel.Model.Vers.ValCode, Lang, 0, out ErrMessage);
                // limit fills Status for the area's own selection, and its count goes into column
                // 3.
                dimSelection.limit(FModel, true, null);
                item.SubItems.Add(Convert.ToString(dimSelection.Status.Count));

                MShSelection replSelection;
                // Replacement selections are keyed by (area code, dictionary code). KeepStatus
                // gets the dimension's status before the count is read, and a missing or null
                // entry leaves the cell empty.
                if (TaskAction.ReplSels.TryGetValue((area.ObjCode, dic.ObjCode), out replSelection) && replSelection != null)
                {
                    replSelection.limit(FModel, true, null);
                    replSelection.KeepStatus(area.FModel, dimSelection.Status);
                    item.SubItems.Add(Convert.ToString(replSelection.Status.Count));
                }
                else
                {
                    item.SubItems.Add("");
                }

                (string, bool, string) mapping;
                // DimsMapping value slots: Item1 field name, Item2 reference-key flag shown as
                // "Да", Item3 prefix.
                if (TaskAction.DimsMapping.TryGetValue(dic.ObjCode, out mapping))
                {
                    item.SubItems.Add(mapping.Item1 ?? "");
                    item.SubItems.Add(mapping.Item2 ? "Да" : "");
                    item.SubItems.Add(mapping.Item3 ?? "");
                }
                else
                {
                    item.SubItems.Add("");
                    item.SubItems.Add("");
                    item.SubItems.Add("");
                }
                TskDimsListView.Items.Add(item);
            }
            return result;
        }

        /// <summary>
        /// Switching mode drops the whole mapping list when the user does it, because tuples built
        /// in one mode lack the slots the other mode reads. During TaskFieldsMapping_Set (IsEvent
        /// false) only the view is rebuilt.
        /// </summary>
        private void IsMeasMappingCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            if (IsEvent)
            {
                TaskAction.IsMeasMapping = IsMeasMappingCheckBox.Checked;
                TaskAction.AreaMeasDataMapping.Clear();
            }
            DataFieldTableLabel.Visible = !IsMeasMappingCheckBox.Checked;
            DataFieldTableTextBox.Visible = !IsMeasMappingCheckBox.Checked;
            MeasFieldMappingLabel.Text = IsMeasMappingCheckBox.Checked ? "Привязка полей с данным" : "Области";
            MeasTreeView_Refresh();
            AreaMeasListView_Refresh();
        }

        /// <summary>
        /// Writes typed text straight into TaskAction.DataField; programmatic updates are kept out
        /// by the IsEvent guard.
        /// </summary>
        private void DataFieldTableTextBox_TextChanged(object sender, EventArgs e)
        {
            if (IsEvent)
                TaskAction.DataField = DataFieldTableTextBox.Text;
        }

        /// <summary>
        /// Adds the selected tree node to the mapping if it fits the current mode: measure nodes
        /// only in measure mode, area nodes only in area mode. Duplicates and wrong node kinds
        /// produce an error message instead. The list is redrawn only after a successful add.
        /// </summary>
        private void AddButton_Click(object sender, EventArgs e)
        {
            MShModel model = FModel.Model;
            TreeNode node = MeasTreeView.SelectedNode;
            bool isAdded = false;
            if (node == null)
                return;

            // Measure nodes carry a nine-character name prefix in front of the measure code, which
            // Substring(9) strips.
            if (node.Name.StartsWith("#MSHMeas#"))
            {
                if (IsMeasMappingCheckBox.Checked)
                {
                    string measCode = node.Name.Substring(9);
                    int measIndex = model.Measures.Values.FindIndex(m => m.ValCode.Equals(measCode));
                    if (measIndex >= 0)
                    {
                        if (TaskAction.AreaMeasDataMapping.FindIndex(am => am.Item2.Equals(measCode)) < 0)
                        {
                            MShDicValue meas = model.Measures.Values[measIndex];
                            // The new tuple takes Item1 from attribute 2 of the measure, its code
                            // as Item2 and attribute 6 as Item3; the field name starts as null.
                            TaskAction.AreaMeasDataMapping.Add((Convert.ToString(meas.AttrVals[2]), meas.ValCode, (string)meas.AttrVals[6], null));
                            // Keeps measures in tree order by SeqNumber, with null codes first. If
                            // either code has no sequence number, the lookup throws and the
                            // comparer returns -1.
                            TaskAction.AreaMeasDataMapping.Sort((x, y) =>
                            {
                                if (x.Item2 == null && y.Item2 == null) return 0;
                                if (x.Item2 == null) return -1;
                                if (y.Item2 == null) return 1;
                                try
                                {
                                    return SeqNumber["#MSHMeas#" + x.Item2] - SeqNumber["#MSHMeas#" + y.Item2];
                                }
                                catch
                                {
                                    return -1;
                                }
                            });
                            isAdded = true;
                        }
                        else
                        {
                            MShMessage.MShError(7021, "Переменная уже выбрана", "ERROR");
                        }
                    }
                }
                else
                {
                    MShMessage.MShError(7019, "Необходимо выбрать область", "ERROR");
                }
            }
            else
            {
                if (IsMeasMappingCheckBox.Checked)
                {
                    MShMessage.MShError(7020, "Необходимо выбрать переменную", "ERROR");
                }
                else
                {
                    string areaCode = node.Name;
                    int areaId = model.GetGnIdByCode(areaCode);
                    // Only general elements whose attribute 2 equals 9 or 16 are accepted here;
                    // any other node, or a code not found, gives the "select an area" error.
                    if (areaId >= 0 && (Convert.ToInt32(model.General.Values[areaId].AttrVals[2]) == 9 || Convert.ToInt32(model.General.Values[areaId].AttrVals[2]) == 16))
                    {
                        if (TaskAction.AreaMeasDataMapping.FindIndex(am => am.Item1.Equals(areaCode)) < 0)
                        {
                            TaskAction.AreaMeasDataMapping.Add((node.Name, null, null, null));
                            // Sorts areas by tree position. An area missing from SeqNumber counts
                            // as 0 and so goes before every numbered one, since numbering starts
                            // at 1.
                            TaskAction.AreaMeasDataMapping.Sort((x, y) =>
                            {
                                if (x.Item1 == null && y.Item2 == null) return 0;
                                if (x.Item1 == null) return -1;
                                if (y.Item1 == null) return 1;
                                int xNumber, yNumber;
                                SeqNumber.TryGetValue(x.Item1, out xNumber);
                                SeqNumber.TryGetValue(y.Item1, out yNumber);
                                return xNumber - yNumber;
                            });
                            isAdded = true;
                        }
                        else
                        {
                            MShMessage.MShError(7022, "Область уже выбрана", "ERROR");
                        }
                    }
                    else
                    {
                        MShMessage.MShError(7019, "Необходимо выбрать область", "ERROR");
                    }
                }
            }
            if (isAdded)
                AreaMeasListView_Refresh();
        }

        /// <summary>
        /// Maps a list row back to its tuple. In measure mode the match is on the measure ident in
        /// column 2; in area mode it is on the area code in the item text. It returns -1 when
        /// nothing matches.
        /// </summary>
        private int FindAreaMeasIndex(ListViewItem item)
        {
            if (IsMeasMappingCheckBox.Checked)
                return TaskAction.AreaMeasDataMapping.FindIndex(am => am.Item3.Equals(item.SubItems[2].Text));
            return TaskAction.AreaMeasDataMapping.FindIndex(am => am.Item1.Equals(item.Text));
        }

        private void RemoveButton_Click(object sender, EventArgs e)
        {
            // Removes the first selected row. If its tuple cannot be found, the row is still
            // removed from the view, leaving the mapping as it was.
            if (AreaMeasListView.SelectedItems != null && AreaMeasListView.SelectedItems.Count > 0)
            {
                ListViewItem item = AreaMeasListView.SelectedItems[0];
                int index = FindAreaMeasIndex(item);
                if (index >= 0)
                    TaskAction.AreaMeasDataMapping.RemoveAt(index);
                item.Remove();
            }
        }

        /// <summary>
        /// Selecting an area row loads its dimensions. For Python tasks it also shows that area's
        /// X/Y filter flags, keyed by area ident rather than code. Any refresh error is reported
        /// after the UI has been updated.
        /// </summary>
        private void AreaMeasListView_SelectedIndexChanged(object sender, EventArgs e)
        {
            int result = 0;
            string errMessage = null;
            int areaId;
            if (AreaMeasListView.SelectedItems != null && AreaMeasListView.SelectedItems.Count > 0 && (areaId = FModel.Model.GetGnIdByCode(AreaMeasListView.SelectedItems[0].Text)) >= 0)
            {
                string areaIdent = FModel.Model.GetGnIdntById(areaId);
                TskDimsListView.Enabled = true;
                result = TskDimsListView_Refresh(areaId, out errMessage);
                if (TaskAction.GnType == (int)MSHGnTypes.PythonProgramm)
                {
                    XFltrCheckBox.Enabled = true;
                    YFltrCheckBox.Enabled = true;
                    // The guard stops the checkbox handlers from writing the loaded values back as
                    // if the user had changed them.
                    IsEvent = false;
                    (bool, bool) axisFilter;
                    if (TaskAction.IsAxisFltrForPy != null && TaskAction.IsAxisFltrForPy.TryGetValue(areaIdent, out axisFilter))
                    {
                        XFltrCheckBox.Checked = axisFilter.Item1;
                        YFltrCheckBox.Checked = axisFilter.Item2;
                    }
                    else
                    {
                        XFltrCheckBox.Checked = false;
                        YFltrCheckBox.Checked = false;
                    }
                    IsEvent = true;
                }
            }
            else
            {
                TskDimsListView.Items.Clear();
                TskDimsListView.Enabled = false;
                XFltrCheckBox.Checked = false;
                YFltrCheckBox.Checked = false;
                XFltrCheckBox.Enabled = false;
                YFltrCheckBox.Enabled = false;
            }
            if (result != 0)
                MShMessage.MShError(result, errMessage, "ERROR");
        }

        /// <summary>
        /// The menu opens only when the right click lands inside the focused item's bounds, so
        /// clicking empty space shows nothing.
        /// </summary>
        private void AreaMeasListView_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                ListViewItem item = AreaMeasListView.FocusedItem;
                if (item != null && item.Bounds.Contains(e.Location))
                    AreaMeasMenu.Show(Cursor.Position);
            }
        }

        private void TskDimsListView_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                ListViewItem item = TskDimsListView.FocusedItem;
                if (item != null && item.Bounds.Contains(e.Location))
                    DimsMenu.Show(Cursor.Position);
            }
        }

        /// <summary>
        /// Edits the field name of the selected row with a text dialog. In measure mode it updates
        /// Item4 and column 4. In area mode the single shared DataField is set instead, with
        /// IsEvent off so TextChanged does not write the same value again.
        /// </summary>
        private void AreaMeasFldEdit_Click(object sender, EventArgs e)
        {
            if (AreaMeasListView.SelectedItems == null || AreaMeasListView.SelectedItems.Count == 0)
                return;

            ListViewItem item = AreaMeasListView.SelectedItems[0];
            int index = FindAreaMeasIndex(item);
            if (index < 0)
                return;

            NewName editor = new NewName("Редактор", "Поле таблицы", "TEXT", TaskAction.AreaMeasDataMapping[index].Item4);
            editor.ShowDialog();
            if (editor.IsEnter)
            {
                if (IsMeasMappingCheckBox.Checked)
                {
                    // Tuples are value types, so the entry is replaced with a rebuilt tuple rather
                    // than edited in place.
                    var mapping = TaskAction.AreaMeasDataMapping[index];
                    TaskAction.AreaMeasDataMapping[index] = (mapping.Item1, mapping.Item2, mapping.Item3, (string)editor.ResName);
                    item.SubItems[4].Text = (string)editor.ResName;
                }
                else
                {
                    IsEvent = false;
                    TaskAction.DataField = (string)editor.ResName;
                    DataFieldTableTextBox.Text = (string)editor.ResName;
                    IsEvent = true;
                }
            }
        }

        /// <summary>
        /// Fills the field name from an identifier: in measure mode the measure ident (Item3)
        /// becomes the row's field; in area mode the area's general ident becomes the shared
        /// DataField.
        /// </summary>
        private void AreaMeasCopyFld_Click(object sender, EventArgs e)
        {
            if (AreaMeasListView.SelectedItems == null || AreaMeasListView.SelectedItems.Count == 0)
                return;

            ListViewItem item = AreaMeasListView.SelectedItems[0];
            int index = FindAreaMeasIndex(item);
            if (index >= 0 && IsMeasMappingCheckBox.Checked)
            {
                var mapping = TaskAction.AreaMeasDataMapping[index];
                item.SubItems[4].Text = mapping.Item3;
                TaskAction.AreaMeasDataMapping[index] = (mapping.Item1, mapping.Item2, mapping.Item3, item.SubItems[4].Text);
            }
            else if (index >= 0 && !IsMeasMappingCheckBox.Checked)
            {
                IsEvent = false;
                DataFieldTableTextBox.Text = FModel.Model.GetGnIdntByCode(TaskAction.AreaMeasDataMapping[index].Item1);
                TaskAction.DataField = DataFieldTableTextBox.Text;
                IsEvent = true;
            }
        }

        /// <summary>
        /// Edits the dimension field name in column 5 and keeps the existing flag and prefix. A new
        /// DimsMapping entry is made only when the dialog returns a non-null name.
        /// </summary>
        private void DimsFldEdit_Click(object sender, EventArgs e)
        {
            if (TskDimsListView.SelectedItems == null || TskDimsListView.SelectedItems.Count == 0)
                return;

            ListViewItem item = TskDimsListView.SelectedItems[0];
            NewName editor = new NewName("Редактор", "Поле таблицы", "TEXT", item.SubItems[5].Text);
            editor.ShowDialog();
            if (editor.IsEnter)
            {
                (string, bool, string) mapping;
                if (TaskAction.DimsMapping.TryGetValue(item.Text, out mapping))
                    TaskAction.DimsMapping[item.Text] = ((string)editor.ResName, mapping.Item2, mapping.Item3);
                else if (editor.ResName != null)
                    TaskAction.DimsMapping[item.Text] = ((string)editor.ResName, false, null);
                item.SubItems[5].Text = (string)editor.ResName;
            }
        }

        /// <summary>
        /// Copies the dictionary's formula ident from column 1 into the field column and the
        /// mapping, keeping the flag and prefix when an entry exists.
        /// </summary>
        private void DimsCopyFld_Click(object sender, EventArgs e)
        {
            if (TskDimsListView.SelectedItems == null || TskDimsListView.SelectedItems.Count == 0)
                return;

            ListViewItem item = TskDimsListView.SelectedItems[0];
            item.SubItems[5].Text = item.SubItems[1].Text;
            (string, bool, string) mapping;
            if (TaskAction.DimsMapping.TryGetValue(item.Text, out mapping))
                TaskAction.DimsMapping[item.Text] = (item.SubItems[5].Text, mapping.Item2, mapping.Item3);
            else if (item.SubItems[5].Text != null)
                TaskAction.DimsMapping[item.Text] = (item.SubItems[5].Text, false, null);
        }

        /// <summary>
        /// Opens the selection dialog for the replacement selection of the chosen area and
        /// dictionary. If there is none yet, it starts from a new selection with one empty rule. On
        /// confirm the stored object is limited against the area's own dimension status, counted
        /// into column 4 and saved under the (area code, dictionary code) key.
        /// </summary>
        private void DimsSelEdit_Click(object sender, EventArgs e)
        {
            if (TskDimsListView.SelectedItems == null || TskDimsListView.SelectedItems.Count == 0 || AreaMeasListView.SelectedItems == null || AreaMeasListView.SelectedItems.Count == 0 || DimsList == null)
                return;

            ListViewItem areaItem = AreaMeasListView.SelectedItems[0];
            ListViewItem dimItem = TskDimsListView.SelectedItems[0];
            string dicCode = dimItem.Text;
            string areaCode = areaItem.Text;
            MShSelection selection;
            if (!TaskAction.ReplSels.TryGetValue((areaCode, dicCode), out selection))
                selection = new MShSelection(dicCode, new SelectionRule());

            // Also reached by double-clicking a dimension row.
            SelectorElem.Selector2 selector = new SelectorElem.Selector2(FModel, selection, null);
            selector.ShowDialog();
            if (selector.IsEnter)
            {
                selector.Selection.Copy(selection);
                int dimIndex = DimsList.FindIndex(d => d.DicCode.Equals(dicCode));
                if (dimIndex >= 0)
                {
                    selection.limit(FModel, true, null);
                    selection.KeepStatus(FModel, DimsList[dimIndex].Status);
                    dimItem.SubItems[4].Text = Convert.ToString(selection.Status.Count);
                }
                else
                {
                    dimItem.SubItems[4].Text = "";
                }
                TaskAction.ReplSels[(areaCode, dicCode)] = selection;
            }
        }

        /// <summary>
        /// Deletes the stored replacement selection for the chosen area and dictionary after a
        /// confirmation question; with no stored selection nothing is asked.
        /// </summary>
        private void DimsSelDel_Click(object sender, EventArgs e)
        {
            if (TskDimsListView.SelectedItems == null || TskDimsListView.SelectedItems.Count == 0 || AreaMeasListView.SelectedItems == null || AreaMeasListView.SelectedItems.Count == 0)
                return;

            ListViewItem areaItem = AreaMeasListView.SelectedItems[0];
            ListViewItem dimItem = TskDimsListView.SelectedItems[0];
            string dicCode = dimItem.Text;
            string areaCode = areaItem.Text;
            MShSelection selection;
            if (TaskAction.ReplSels.TryGetValue((areaCode, dicCode), out selection) && selection != null && MShMessage.Question("Удалить отбор?", "Предупреждение"))
            {
                TaskAction.ReplSels.Remove((areaCode, dicCode));
                dimItem.SubItems[4].Text = "";
            }
        }

        /// <summary>
        /// Toggles the reference-key marker in column 6 between "Да" and empty. The flag is then
        /// read back from the cell and stored, creating an entry with null field and prefix if
        /// needed.
        /// </summary>
        private void DimsRefKey_Click(object sender, EventArgs e)
        {
            ListViewItem item = TskDimsListView.SelectedItems[0];
            if (item.SubItems[6].Text.Equals(""))
                item.SubItems[6].Text = "Да";
            else
                item.SubItems[6].Text = "";

            bool isRefKey = item.SubItems[6].Text.Equals("Да");
            (string, bool, string) mapping;
            if (TaskAction.DimsMapping.TryGetValue(item.Text, out mapping))
                TaskAction.DimsMapping[item.Text] = (mapping.Item1, isRefKey, mapping.Item3);
            else
                TaskAction.DimsMapping[item.Text] = (null, isRefKey, null);
        }

        /// <summary>
        /// Edits the prefix in column 7 and keeps field and flag. A new entry is created only for a
        /// non-null prefix.
        /// </summary>
        private void DimsPrefix_Click(object sender, EventArgs e)
        {
            if (TskDimsListView.SelectedItems == null || TskDimsListView.SelectedItems.Count == 0)
                return;

            ListViewItem item = TskDimsListView.SelectedItems[0];
            NewName editor = new NewName("Редактор", "Поле префикс", "TEXT", item.SubItems[7].Text);
            editor.ShowDialog();
            if (editor.IsEnter)
            {
                (string, bool, string) mapping;
                if (TaskAction.DimsMapping.TryGetValue(item.Text, out mapping))
                    TaskAction.DimsMapping[item.Text] = (mapping.Item1, mapping.Item2, (string)editor.ResName);
                else if (editor.ResName != null)
                    TaskAction.DimsMapping[item.Text] = (null, false, (string)editor.ResName);
                item.SubItems[7].Text = (string)editor.ResName;
            }
        }

        /// <summary>
        /// Only Python tasks use saved selections, so for other types the saved-selection list is
        /// left as it is.
        /// </summary>
        private void TskDimsListView_SelectedIndexChanged(object sender, EventArgs e)
        {
            string dicCode = null;
            if (TaskAction.GnType == (int)MSHGnTypes.PythonProgramm && TskDimsListView.SelectedItems != null && TskDimsListView.SelectedItems.Count > 0)
                dicCode = TskDimsListView.SelectedItems[0].Text;
            if (!string.IsNullOrEmpty(dicCode))
            {
                MShDictionary dic = FModel.Model.Dictionaries[dicCode];
                SvdSelsListView_Refresh(dic);
            }
        }

        private void TskDimsListView_MouseDoubleClick(object sender, EventArgs e)
        {
            DimsSelEdit_Click(sender, e);
        }

        /// <summary>
        /// Lists the dictionary's saved selections and checks those whose formula idents are stored
        /// for it in SvdSelForPy. The measures dictionary or a null dictionary disables the panel
        /// instead. SvdSelForPy is created empty if missing, so later reads need no null test.
        /// </summary>
        private void SvdSelsListView_Refresh(MShDictionary Dic)
        {
            SvdSelsListView.Items.Clear();
            if (Dic != null && !Dic.ObjCode.Equals(Properties.Settings.Default.MeasuresCode))
            {
                List<string> checkedIdents = null;
                if (TaskAction.SvdSelForPy != null)
                    TaskAction.SvdSelForPy.TryGetValue(Dic.ObjCode, out checkedIdents);
                else
                    TaskAction.SvdSelForPy = new Dictionary<string, List<string>>();

                // Setting item.Checked raises ItemCheck; with IsEvent off that handler returns
                // before rebuilding the stored list.
                IsEvent = false;
                foreach (MShSelection savedSelection in Dic.SavedSelection)
                {
                    ListViewItem item = new ListViewItem(savedSelection.FormulaIdent);
                    item.SubItems.Add(savedSelection.ObjName);
                    SvdSelsListView.Items.Add(item);
                    item.Checked = TaskAction != null && TaskAction.SvdSelForPy != null && checkedIdents != null && checkedIdents.Contains(savedSelection.FormulaIdent);
                }
                IsEvent = true;
                SvdSelsListView.Enabled = true;
                SvdSel1label.Enabled = true;
            }
            else
            {
                SvdSel1label.Enabled = false;
                SvdSelsListView.Enabled = false;
            }
        }

        /// <summary>
        /// Rebuilds the dictionary's list of checked saved-selection idents from scratch on every
        /// check change. ItemCheck fires before the item's Checked property changes, so the changed
        /// item's new state is taken from e.NewValue and the others from Checked.
        /// </summary>
        private void SvdSelsListView_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            string dicCode = null;
            if (IsEvent && e.Index >= 0 && TskDimsListView.SelectedItems != null && TskDimsListView.SelectedItems.Count > 0)
                dicCode = TskDimsListView.SelectedItems[0].Text;
            if (string.IsNullOrEmpty(dicCode))
                return;

            ListViewItem changedItem = SvdSelsListView.Items[e.Index];
            if (TaskAction.SvdSelForPy == null)
                TaskAction.SvdSelForPy = new Dictionary<string, List<string>>();

            List<string> checkedIdents;
            if (TaskAction.SvdSelForPy.TryGetValue(dicCode, out checkedIdents))
            {
                // The existing list object is cleared and refilled rather than replaced, so the
                // dictionary entry keeps the same reference.
                checkedIdents.Clear();
            }
            else
            {
                checkedIdents = new List<string>();
                TaskAction.SvdSelForPy[dicCode] = checkedIdents;
            }

            foreach (ListViewItem item in SvdSelsListView.Items)
            {
                if (item == changedItem)
                {
                    if (e.NewValue == CheckState.Checked)
                        checkedIdents.Add(item.Text);
                }
                else if (item.Checked)
                {
                    checkedIdents.Add(item.Text);
                }
            }
        }

        /// <summary>
        /// Stores the X flag for the selected area's ident and keeps the Y flag already stored, or
        /// false for a new entry; the Y handler below mirrors this for the other slot.
        /// </summary>
        private void XFltrCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            string areaIdent;
            if (IsEvent && AreaMeasListView.SelectedItems != null && AreaMeasListView.SelectedItems.Count > 0 && (areaIdent = FModel.Model.GetGnIdntByCode(AreaMeasListView.SelectedItems[0].Text)) != null)
            {
                if (TaskAction.IsAxisFltrForPy == null)
                    TaskAction.IsAxisFltrForPy = new Dictionary<string, (bool, bool)>();
                (bool, bool) axisFilter;
                if (TaskAction.IsAxisFltrForPy.TryGetValue(areaIdent, out axisFilter))
                    TaskAction.IsAxisFltrForPy[areaIdent] = (XFltrCheckBox.Checked, axisFilter.Item2);
                else
                    TaskAction.IsAxisFltrForPy[areaIdent] = (XFltrCheckBox.Checked, false);
            }
        }

        private void YFltrCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            string areaIdent;
            if (IsEvent && AreaMeasListView.SelectedItems != null && AreaMeasListView.SelectedItems.Count > 0 && (areaIdent = FModel.Model.GetGnIdntByCode(AreaMeasListView.SelectedItems[0].Text)) != null)
            {
                if (TaskAction.IsAxisFltrForPy == null)
                    TaskAction.IsAxisFltrForPy = new Dictionary<string, (bool, bool)>();
                (bool, bool) axisFilter;
                if (TaskAction.IsAxisFltrForPy.TryGetValue(areaIdent, out axisFilter))
                    TaskAction.IsAxisFltrForPy[areaIdent] = (axisFilter.Item1, YFltrCheckBox.Checked);
                else
                    TaskAction.IsAxisFltrForPy[areaIdent] = (false, YFltrCheckBox.Checked);
            }
        }

        /// <summary>
        /// Disposes designer components when disposing; the two context menus are not in the
        /// components container.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: creates the panels, lists and columns, applies resource-based sizes and
        /// captions, and starts the mapping checkbox checked.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TaskFieldsMapping));
            this.IsMeasMappingCheckBox = new CheckBox();
            this.RightTopPanel = new Panel();
            this.MeasFieldMappingLabel = new Label();
            this.DataFieldTableTextBox = new TextBox();
            this.LeftPanel = new Panel();
            this.RemoveButton = new Button();
            this.AddButton = new Button();
            this.RightPanel = new Panel();
            this.AreaMeasListView = new ListView();
            this.AreaCode = new ColumnHeader();
            this.AreaName = new ColumnHeader();
            this.MeasIdent = new ColumnHeader();
            this.MeasName = new ColumnHeader();
            this.FieldName = new ColumnHeader();
            this.BottomPanel = new Panel();
            this.YFltrCheckBox = new CheckBox();
            this.XFltrCheckBox = new CheckBox();
            this.TskDimsListView = new ListView();
            this.columnHeader1 = new ColumnHeader();
            this.columnHeader2 = new ColumnHeader();
            this.columnHeader3 = new ColumnHeader();
            this.columnHeader4 = new ColumnHeader();
            this.columnHeader5 = new ColumnHeader();
            this.columnHeader9 = new ColumnHeader();
            this.columnHeader10 = new ColumnHeader();
            this.columnHeader11 = new ColumnHeader();
            this.DataFieldTableLabel = new Label();
            this.RightButtomButtomPanel = new Panel();
            this.SvdSelsListView = new ListView();
            this.SvdSelIdentificator = new ColumnHeader();
            this.SvdSelName = new ColumnHeader();
            this.SvdSel1label = new Label();
            this.DtFlDicMappingLabel = new Label();
            this.MeasTreeView = new ElveBex.ZENVIVOData.MeasTreeView();
            this.RightTopPanel.SuspendLayout();
            this.LeftPanel.SuspendLayout();
            this.RightPanel.SuspendLayout();
            this.BottomPanel.SuspendLayout();
            this.RightButtomButtomPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // IsMeasMappingCheckBox
            // 
            resources.ApplyResources(this.IsMeasMappingCheckBox, "IsMeasMappingCheckBox");
            this.IsMeasMappingCheckBox.Checked = true;
            this.IsMeasMappingCheckBox.CheckState = CheckState.Checked;
            this.IsMeasMappingCheckBox.Name = "IsMeasMappingCheckBox";
            this.IsMeasMappingCheckBox.UseVisualStyleBackColor = true;
            this.IsMeasMappingCheckBox.CheckedChanged += new EventHandler(this.IsMeasMappingCheckBox_CheckedChanged);
            // 
            // RightTopPanel
            // 
            this.RightTopPanel.Controls.Add(this.MeasFieldMappingLabel);
            this.RightTopPanel.Controls.Add(this.IsMeasMappingCheckBox);
            resources.ApplyResources(this.RightTopPanel, "RightTopPanel");
            this.RightTopPanel.Name = "RightTopPanel";
            // 
            // MeasFieldMappingLabel
            // 
            resources.ApplyResources(this.MeasFieldMappingLabel, "MeasFieldMappingLabel");
            this.MeasFieldMappingLabel.Name = "MeasFieldMappingLabel";
            // 
            // DataFieldTableTextBox
            // 
            resources.ApplyResources(this.DataFieldTableTextBox, "DataFieldTableTextBox");
            this.DataFieldTableTextBox.Name = "DataFieldTableTextBox";
            this.DataFieldTableTextBox.TextChanged += new EventHandler(this.DataFieldTableTextBox_TextChanged);
            // 
            // LeftPanel
            // 
            this.LeftPanel.Controls.Add(this.RemoveButton);
            this.LeftPanel.Controls.Add(this.AddButton);
            resources.ApplyResources(this.LeftPanel, "LeftPanel");
            this.LeftPanel.Name = "LeftPanel";
            // 
            // RemoveButton
            // 
            resources.ApplyResources(this.RemoveButton, "RemoveButton");
            this.RemoveButton.Name = "RemoveButton";
            this.RemoveButton.UseVisualStyleBackColor = true;
            this.RemoveButton.Click += new EventHandler(this.RemoveButton_Click);
            // 
            // AddButton
            // 
            resources.ApplyResources(this.AddButton, "AddButton");
            this.AddButton.Name = "AddButton";
            this.AddButton.UseVisualStyleBackColor = true;
            this.AddButton.Click += new EventHandler(this.AddButton_Click);
            // 
            // RightPanel
            // 
            this.RightPanel.Controls.Add(this.AreaMeasListView);
            this.RightPanel.Controls.Add(this.BottomPanel);
            resources.ApplyResources(this.RightPanel, "RightPanel");
            this.RightPanel.Name = "RightPanel";
            // 
            // AreaMeasListView
            // 
            this.AreaMeasListView.Columns.AddRange(new ColumnHeader[] {
                this.AreaCode,
                this.AreaName,
                this.MeasIdent,
                this.MeasName,
                this.FieldName});
            resources.ApplyResources(this.AreaMeasListView, "AreaMeasListView");
            this.AreaMeasListView.FullRowSelect = true;
            this.AreaMeasListView.GridLines = true;
            this.AreaMeasListView.HideSelection = false;
            this.AreaMeasListView.MultiSelect = false;
            this.AreaMeasListView.Name = "AreaMeasListView";
            this.AreaMeasListView.UseCompatibleStateImageBehavior = false;
            this.AreaMeasListView.View = View.Details;
            // 
            // AreaCode
            // 
            resources.ApplyResources(this.AreaCode, "AreaCode");
            // 
            // AreaName
            // 
            resources.ApplyResources(this.AreaName, "AreaName");
            // 
            // MeasIdent
            // 
            resources.ApplyResources(this.MeasIdent, "MeasIdent");
            // 
            // MeasName
            // 
            resources.ApplyResources(this.MeasName, "MeasName");
            // 
            // FieldName
            // 
            resources.ApplyResources(this.FieldName, "FieldName");
            // 
            // BottomPanel
            // 
            this.BottomPanel.Controls.Add(this.YFltrCheckBox);
            this.BottomPanel.Controls.Add(this.XFltrCheckBox);
            this.BottomPanel.Controls.Add(this.TskDimsListView);
            this.BottomPanel.Controls.Add(this.DataFieldTableTextBox);
            this.BottomPanel.Controls.Add(this.DataFieldTableLabel);
            this.BottomPanel.Controls.Add(this.RightButtomButtomPanel);
            this.BottomPanel.Controls.Add(this.DtFlDicMappingLabel);
            resources.ApplyResources(this.BottomPanel, "BottomPanel");
            this.BottomPanel.Name = "BottomPanel";
            // 
            // YFltrCheckBox
            // 
            resources.ApplyResources(this.YFltrCheckBox, "YFltrCheckBox");
            this.YFltrCheckBox.Name = "YFltrCheckBox";
            this.YFltrCheckBox.UseVisualStyleBackColor = true;
            this.YFltrCheckBox.CheckedChanged += new EventHandler(this.YFltrCheckBox_CheckedChanged);
            // 
            // XFltrCheckBox
            // 
            resources.ApplyResources(this.XFltrCheckBox, "XFltrCheckBox");
            this.XFltrCheckBox.Name = "XFltrCheckBox";
            this.XFltrCheckBox.UseVisualStyleBackColor = true;
            this.XFltrCheckBox.CheckedChanged += new EventHandler(this.XFltrCheckBox_CheckedChanged);
            // 
            // TskDimsListView
            // 
            this.TskDimsListView.Columns.AddRange(new ColumnHeader[] {
                this.columnHeader1,
                this.columnHeader2,
                this.columnHeader3,
                this.columnHeader4,
                this.columnHeader5,
                this.columnHeader9,
                this.columnHeader10,
                this.columnHeader11});
            resources.ApplyResources(this.TskDimsListView, "TskDimsListView");
            this.TskDimsListView.FullRowSelect = true;
            this.TskDimsListView.GridLines = true;
            this.TskDimsListView.HideSelection = false;
            this.TskDimsListView.MultiSelect = false;
            this.TskDimsListView.Name = "TskDimsListView";
            this.TskDimsListView.UseCompatibleStateImageBehavior = false;
            this.TskDimsListView.View = View.Details;
            // 
            // columnHeader1
            // 
            resources.ApplyResources(this.columnHeader1, "columnHeader1");
            // 
            // columnHeader2
            // 
            resources.ApplyResources(this.columnHeader2, "columnHeader2");
            // 
            // columnHeader3
            // 
            resources.ApplyResources(this.columnHeader3, "columnHeader3");
            // 
            // columnHeader4
            // 
            resources.ApplyResources(this.columnHeader4, "columnHeader4");
            // 
            // columnHeader5
            // 
            resources.ApplyResources(this.columnHeader5, "columnHeader5");
            // 
            // columnHeader9
            // 
            resources.ApplyResources(this.columnHeader9, "columnHeader9");
            // 
            // columnHeader10
            // 
            resources.ApplyResources(this.columnHeader10, "columnHeader10");
            // 
            // columnHeader11
            // 
            resources.ApplyResources(this.columnHeader11, "columnHeader11");
            // 
            // DataFieldTableLabel
            // 
            resources.ApplyResources(this.DataFieldTableLabel, "DataFieldTableLabel");
            this.DataFieldTableLabel.Name = "DataFieldTableLabel";
            // 
            // RightButtomButtomPanel
            // 
            this.RightButtomButtomPanel.Controls.Add(this.SvdSelsListView);
            this.RightButtomButtomPanel.Controls.Add(this.SvdSel1label);
            resources.ApplyResources(this.RightButtomButtomPanel, "RightButtomButtomPanel");
            this.RightButtomButtomPanel.Name = "RightButtomButtomPanel";
            // 
            // SvdSelsListView
            // 
            this.SvdSelsListView.CheckBoxes = true;
            this.SvdSelsListView.Columns.AddRange(new ColumnHeader[] {
                this.SvdSelIdentificator,
                this.SvdSelName});
            resources.ApplyResources(this.SvdSelsListView, "SvdSelsListView");
            this.SvdSelsListView.FullRowSelect = true;
            this.SvdSelsListView.GridLines = true;
            this.SvdSelsListView.HideSelection = false;
            this.SvdSelsListView.Name = "SvdSelsListView";
            this.SvdSelsListView.UseCompatibleStateImageBehavior = false;
            this.SvdSelsListView.View = View.Details;
            // 
            // SvdSelIdentificator
            // 
            resources.ApplyResources(this.SvdSelIdentificator, "SvdSelIdentificator");
            // 
            // SvdSelName
            // 
            resources.ApplyResources(this.SvdSelName, "SvdSelName");
            // 
            // SvdSel1label
            // 
            resources.ApplyResources(this.SvdSel1label, "SvdSel1label");
            this.SvdSel1label.Name = "SvdSel1label";
            // 
            // DtFlDicMappingLabel
            // 
            resources.ApplyResources(this.DtFlDicMappingLabel, "DtFlDicMappingLabel");
            this.DtFlDicMappingLabel.Name = "DtFlDicMappingLabel";
            // 
            // MeasTreeView
            // 
            resources.ApplyResources(this.MeasTreeView, "MeasTreeView");
            this.MeasTreeView.Name = "MeasTreeView";
            // 
            // TaskFieldsMapping
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.RightPanel);
            this.Controls.Add(this.LeftPanel);
            this.Controls.Add(this.MeasTreeView);
            this.Controls.Add(this.RightTopPanel);
            this.Name = "TaskFieldsMapping";
            this.RightTopPanel.ResumeLayout(false);
            this.RightTopPanel.PerformLayout();
            this.LeftPanel.ResumeLayout(false);
            this.RightPanel.ResumeLayout(false);
            this.BottomPanel.ResumeLayout(false);
            this.BottomPanel.PerformLayout();
            this.RightButtomButtomPanel.ResumeLayout(false);
            this.RightButtomButtomPanel.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
