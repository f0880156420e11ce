/*
 * Edits a dictionary's selection, field display format and add-value settings, taken from a
 * DicSelFrm. The constructor stores Clone() results of each part, binds the grid, lists and combo
 * boxes to the dictionary's lists, and removes the Attributes or Add value tab when that part is
 * null. Event handlers write each edit back into DicFrm or DicAddValues. Per-hierarchy settings go
 * into HierParents and per-attribute settings into AttrValues, keyed by the ObjCode at the
 * selected list index. Enter packs the edited parts into ResDicSlFrm and sets IsUpdated; Cancel
 * only closes.
 */
using ElveBex.DraroTro;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Data;

namespace ElveBex
{
    public partial class Selector : Form
    {
        /// <summary>
        /// Stays null unless the form was closed with Enter.
        /// </summary>
        public DraroTro.DicSelFrm ResDicSlFrm;
        DraroTro.MShSelection DicSel;
        MShArDicFormat DicFrm;
        DraroTro.MShDimAddValuesParameters DicAddValues;
        DraroTro.MShFullModel FModel = null;
        DraroTro.MShDictionary Dic;
        /// <summary>
        /// Model data sorted by ObjName; DefValueDataComboBox is bound to it, so a combo index is
        /// also an index into this list.
        /// </summary>
        List<MShData> DataComboBoxLst = new List<MShData>();
        /// <summary>
        /// Set only by EnterButton_Click, so false means the caller should ignore the result.
        /// </summary>
        public bool IsUpdated = false;
        public Selector(DraroTro.MShFullModel FMdl, DraroTro.DicSelFrm DicSlFrm)
        {
            InitializeComponent();
            FModel = FMdl;
            // If Selection is null, none of the bindings below are set up.
            DicSel = DicSlFrm.Selection != null ? DicSlFrm.Selection.Clone() : null;
            DicFrm = DicSlFrm.DicFormat != null ? DicSlFrm.DicFormat.Clone() : null;
            DicAddValues = DicSlFrm.DicAddValues == null ? null : DicSlFrm.DicAddValues.Clone();
            if (DicSel != null)
            {
                Tab1SelectControl.SetSelection(FModel, DicSel, false, null);
                // The dictionary name is appended to the title only if the selection's DicCode is
                // found; Dic stays unset otherwise.
                if (FModel.Model.Dictionaries.TryGetValue(DicSel.DicCode, out Dic)) this.Text += " " + Dic.ObjName;
                if (DicFrm != null)
                {
                    // Column 0 holds field-type ObjCode strings; an empty cell is filled in by
                    // inference in DimFieldsDataGridView_CellValueChanged.
                    DataGridViewComboBoxColumn dgvcbocDimField = (DataGridViewComboBoxColumn)DimFieldsDataGridView.Columns[0];
                    dgvcbocDimField.DataSource = MSHFixesValues.DimFieldTypeList;
                    dgvcbocDimField.ValueMember = "ObjCode";
                    dgvcbocDimField.DisplayMember = "ObjName";

                    // Column 1 stores an attribute ObjCode, which CellValueChanged turns back into
                    // an index into Dic.AttrList.
                    DataGridViewComboBoxColumn dgvcbocDimAttr = (DataGridViewComboBoxColumn)DimFieldsDataGridView.Columns[1];
                    dgvcbocDimAttr.DataSource = Dic.AttrList;
                    dgvcbocDimAttr.ValueMember = "ObjCode";
                    dgvcbocDimAttr.DisplayMember = "ObjName";

                    // One row per DicField in the same order, so a row index equals a DicFields
                    // index; a negative AttrInd shows as an empty attribute cell.
                    foreach (var fld in DicFrm.DicFields) DimFieldsDataGridView.Rows.Add(fld.FieldType, fld.AttrInd >= 0 ? Dic.AttrList[fld.AttrInd].ObjCode : null, fld.ReplacementStr, fld.ReplacementHdFieldName);
                    DimFrmPropertyGrid.SelectedObject = DicFrm;
                }
                else AttributesTabPage.Parent = null;

                if (DicAddValues != null)
                {
                    // Combo index matches the Dic.Values index, which
                    // AddDVParentComboBox_SelectedIndexChanged relies on.
                    AddDVParentComboBox.DataSource = Dic.Values;
                    AddDVParentComboBox.ValueMember = "ValCode";
                    AddDVParentComboBox.DisplayMember = "ValName";
                    // Cleared after binding so no parent, hierarchy, attribute or data item starts
                    // out selected.
                    AddDVParentComboBox.SelectedItem = null;

                    // List index matches the Dic.HierList index; every handler below looks up
                    // Dic.HierList[SelectedIndex].
                    HierarchyListBox.DataSource = Dic.HierList;
                    HierarchyListBox.ValueMember = "ObjCode";
                    HierarchyListBox.DisplayMember = "ObjName";
                    HierarchyListBox.SelectedItem = null;

                    AttributesListBox.DataSource = Dic.AttrList;
                    AttributesListBox.ValueMember = "ObjCode";
                    AttributesListBox.DisplayMember = "ObjName";
                    AttributesListBox.SelectedItem = null;

                    foreach (var d in FModel.Model.Data.ToList().OrderBy(x => x.Value.ObjName).ToList()) DataComboBoxLst.Add(d.Value);
                    DefValueDataComboBox.DataSource = DataComboBoxLst;
                    DefValueDataComboBox.ValueMember = "ObjCode";
                    DefValueDataComboBox.DisplayMember = "ObjName";
                    DefValueDataComboBox.SelectedItem = null;

                    // The assignment inside the condition sets the checkbox from IsAddDV and tests
                    // it; the auto-code flag is shown only when adding is on.
                    if (IdAddDicValueCheckBox.Checked = DicAddValues.IsAddDV) IsAutoDVCodeCheckBox.Checked = DicAddValues.IsAutoCode;
                    else IsAutoDVCodeCheckBox.Checked = false;
                    AddDVLeftPanel.Enabled = IdAddDicValueCheckBox.Checked;
                    AddDVAttrPanel.Enabled = IdAddDicValueCheckBox.Checked;
                    // Edits made in the expression editor reach AttrValues only through this
                    // handler.
                    AddDVAttrExprDV.OnChangeExprRef += AddDVAttrExprDV_OnChangeExprRef;
                }
                else AddValueTabPage.Parent = null;

            }
        }
        /// <summary>
        /// Element count of the current selection, as reported by the selection control.
        /// </summary>
        public int GetQuantityElem()
        {
            return Tab1SelectControl.GetElemCount();
        }
        /// <summary>
        /// The result points at the same objects the handlers edited; IsRefresh is always set to
        /// true.
        /// </summary>
        private void EnterButton_Click(object sender, EventArgs e)
        {
            ResDicSlFrm = new DraroTro.DicSelFrm();
            ResDicSlFrm.Selection = DicSel;        
            ResDicSlFrm.DicFormat = DicFrm;
            ResDicSlFrm.DicAddValues= DicAddValues;
            ResDicSlFrm.IsRefresh = true;
            IsUpdated = true;
            Close();
        }

        /// <summary>
        /// Leaves ResDicSlFrm null and IsUpdated false.
        /// </summary>
        private void CancelButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Rebuilds the DicField for the edited row from all four cells, whichever cell changed.
        /// </summary>
        private void DimFieldsDataGridView_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            int iRow = e.RowIndex;
            if (iRow >= 0 && DicFrm!=null)
            {
                int iDFCnt = DicFrm.DicFields.Count();
                // Pads DicFields up to the edited row; with 2 fields, an edit in row 4 adds empty
                // fields at indices 2, 3 and 4.
                if (iRow >= iDFCnt)
                    for (int i = iDFCnt; i <= iRow; i++) DicFrm.DicFields.Add(new MShDicField());
                string sAttrInd = (string)DimFieldsDataGridView.Rows[iRow].Cells[1].Value;
                // An empty cell gives -1, and so does an ObjCode not found in Dic.AttrList.
                DicFrm.DicFields[iRow].AttrInd = sAttrInd == null ? -1 : Dic.AttrList.FindIndex(x => x.ObjCode.Equals(sAttrInd));
                // The replacement text is stored first, then parsed into ReplacementDict only when
                // it is non-empty.
                if ((DicFrm.DicFields[iRow].ReplacementStr = (string)DimFieldsDataGridView.Rows[iRow].Cells[2].Value) != null && DicFrm.DicFields[iRow].ReplacementStr.Count() > 0)
                {
                    if (DicFrm.DicFields[iRow].ReplacementDict == null) DicFrm.DicFields[iRow].ReplacementDict = new Dictionary<string, string>(); else DicFrm.DicFields[iRow].ReplacementDict.Clear();
                    char[] sepRows = new char[] { ';', ',' }; // разделитель строк
                    // Pairs are separated by ';' or ','; empty pieces are dropped.
                    string[] sRows = DicFrm.DicFields[iRow].ReplacementStr.Split(sepRows, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var sr in sRows)
                    {
                        // Only the text before the first and second ':' is used; "a:1; b:2,c"
                        // gives {a:"1", b:"2"}, since "c" has no ':'. A repeated key keeps its
                        // last value.
                        string[] words = sr.Split(':');
                        string key = words[0].Trim();
                        if (words.Count() >= 2 && key.Count() > 0) DicFrm.DicFields[iRow].ReplacementDict[key] = words[1] == null ? "" : words[1].Trim();
                    }
                }
                else DicFrm.DicFields[iRow].ReplacementDict?.Clear();
                DicFrm.DicFields[iRow].ReplacementHdFieldName = (string)DimFieldsDataGridView.Rows[iRow].Cells[3].Value;
                // An explicit type wins; otherwise the type is inferred from the other cells.
                if (DimFieldsDataGridView.Rows[iRow].Cells[0].Value != null) DicFrm.DicFields[iRow].FieldType = (string)DimFieldsDataGridView.Rows[iRow].Cells[0].Value;
                else
                {
                    // Inference order: attribute set gives list entry 1, replacement text gives
                    // entry 3, else entry 0.
                    if (DicFrm.DicFields[iRow].AttrInd >= 0) DicFrm.DicFields[iRow].FieldType = MSHFixesValues.DimFieldTypeList[1].ObjCode;
                    else if (DicFrm.DicFields[iRow].ReplacementStr != null && DicFrm.DicFields[iRow].ReplacementStr.Count() > 0) DicFrm.DicFields[iRow].FieldType = MSHFixesValues.DimFieldTypeList[3].ObjCode;
                    else DicFrm.DicFields[iRow].FieldType = MSHFixesValues.DimFieldTypeList[0].ObjCode;
                }
            }
        }

        /// <summary>
        /// Keeps DicFields aligned with grid rows; a row index past the list, such as the grid's
        /// new row, is ignored.
        /// </summary>
        private void DimFieldsDataGridView_RowsRemoved(object sender, DataGridViewRowsRemovedEventArgs e)
        {
            int iRow = e.RowIndex;
            if (iRow >= 0 && DicFrm != null && iRow < DicFrm.DicFields.Count) DicFrm.DicFields.RemoveAt(iRow);
        }

        /// <summary>
        /// Stores the flag and enables or disables both add-value panels with it.
        /// </summary>
        private void IdAddDicValueCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            DicAddValues.IsAddDV = IdAddDicValueCheckBox.Checked;
            AddDVLeftPanel.Enabled = IdAddDicValueCheckBox.Checked;
            AddDVAttrPanel.Enabled = IdAddDicValueCheckBox.Checked;
        }

        private void IsAutoDVCodeCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            DicAddValues.IsAutoCode = IsAutoDVCodeCheckBox.Checked;
        }

        /// <summary>
        /// Loads the stored settings of the selected hierarchy into the controls. Each HierParents
        /// entry holds visibility, a parent value as (index, ValCode) and a data item. Setting
        /// these controls raises their own handlers, which may write back into HierParents.
        /// </summary>
        private void HierarchyListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            int hierInx = HierarchyListBox.SelectedIndex;
            if (hierInx >= 0 && DicAddValues.IsAddDV)
            {
                // With a stored parent index of 0 or more, the parent option is shown; otherwise a
                // stored data item is shown; otherwise neither.
                if (DicAddValues.HierParents != null && DicAddValues.HierParents.TryGetValue(Dic.HierList[hierInx].ObjCode, out var HierPar))
                {
                    IsHierVisibleCheckBox.Checked = HierPar.Item1;
                    if (HierPar.Item2.Item1 >= 0)
                    {
                        int inxPar = Dic.GetDicValInd(HierPar.Item2);
                        // The radio button is checked before the combo index is set, because the
                        // parent combo handler only stores a value while this radio button is
                        // checked.
                        HierParentRadioButton.Checked = true;
                        AddDVParentComboBox.SelectedIndex = inxPar;
                        // Both radio buttons sit in AddDVLeftPanel, so the data radio button is
                        // now unchecked and clearing the data combo does not reach HierParents.
                        DefValueDataComboBox.SelectedItem = null;
                    }
                    else if (HierPar.Item3 != null)
                    {
                        DefValueDataRadioButton.Checked = true;
                        AddDVParentComboBox.SelectedItem = null;
                        // The stored data item is matched by ObjCode, so a data item no longer in
                        // the model leaves the combo empty.
                        int inxPar = DataComboBoxLst.FindIndex(d => d.ObjCode.Equals(HierPar.Item3.ObjCode));
                        if (inxPar >= 0) DefValueDataComboBox.SelectedIndex = inxPar;
                        else DefValueDataComboBox.SelectedItem = null;
                    }
                    else
                    {
                        HierParentRadioButton.Checked = false;
                        DefValueDataRadioButton.Checked = false;
                        AddDVParentComboBox.SelectedItem = null;
                        DefValueDataComboBox.SelectedItem = null;
                    }
                    // The default-value box counts as checked whenever either option is selected.
                    isHierDefValueCheckBox.Checked = HierParentRadioButton.Checked || DefValueDataRadioButton.Checked;
                }
                else
                {
                    IsHierVisibleCheckBox.Checked = false;
                    isHierDefValueCheckBox.Checked = false;
                    HierParentRadioButton.Checked = false;
                    AddDVParentComboBox.SelectedItem = null;
                    DefValueDataComboBox.SelectedItem = null;
                    DefValueDataRadioButton.Checked = false;
                }
                IsHierVisibleCheckBox.Enabled = true;
                isHierDefValueCheckBox.Enabled = true;
                HierParentRadioButton.Enabled = isHierDefValueCheckBox.Checked;
                AddDVParentComboBox.Enabled = HierParentRadioButton.Checked;
                DefValueDataRadioButton.Enabled = isHierDefValueCheckBox.Checked;
                DefValueDataComboBox.Enabled = DefValueDataRadioButton.Checked;
            }
            else
            {
                // Without a selected hierarchy, or with adding off, all hierarchy controls are
                // disabled.
                IsHierVisibleCheckBox.Enabled = false;
                isHierDefValueCheckBox.Enabled = false;
                HierParentRadioButton.Enabled = false;
                AddDVParentComboBox.Enabled = false ;
                DefValueDataRadioButton.Enabled = false;
                DefValueDataComboBox.Enabled = false;
            }
        }
        /// <summary>
        /// Updates only the visibility flag of an existing entry; a new entry gets no parent (-1,
        /// null) and no data item.
        /// </summary>
        private void IsHierVisibleCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            int hierInx = HierarchyListBox.SelectedIndex;
            if(hierInx >= 0 && DicAddValues.IsAddDV && DicAddValues.HierParents.TryGetValue(Dic.HierList[hierInx].ObjCode, out var HierPar))
                DicAddValues.HierParents[Dic.HierList[hierInx].ObjCode] = (IsHierVisibleCheckBox.Checked, HierPar.Item2, HierPar.Item3);
            else DicAddValues.HierParents[Dic.HierList[hierInx].ObjCode] = (IsHierVisibleCheckBox.Checked, (-1, null), null);
        }

        /// <summary>
        /// Checking only enables the options; unchecking also clears the stored parent and data
        /// item, keeping the visibility flag.
        /// </summary>
        private void isHierDefValueCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            HierParentRadioButton.Enabled = isHierDefValueCheckBox.Checked;
            DefValueDataRadioButton.Enabled = isHierDefValueCheckBox.Checked;
            AddDVParentComboBox.Enabled = isHierDefValueCheckBox.Checked && HierParentRadioButton.Checked;
            DefValueDataComboBox.Enabled = isHierDefValueCheckBox.Checked && DefValueDataRadioButton.Checked;
            int hierInx = HierarchyListBox.SelectedIndex;
            if (!isHierDefValueCheckBox.Checked && hierInx >= 0 && DicAddValues.IsAddDV && DicAddValues.HierParents != null && DicAddValues.HierParents.TryGetValue(Dic.HierList[hierInx].ObjCode, out var HierPar))
                DicAddValues.HierParents[Dic.HierList[hierInx].ObjCode] = (HierPar.Item1, (-1, null), null);
        }

        /// <summary>
        /// When unchecked, the combo is set back to the stored parent; the combo handler does not
        /// store anything while this radio button is unchecked.
        /// </summary>
        private void HierParentRadioButton_CheckedChanged(object sender, EventArgs e)
        {
            AddDVParentComboBox.Enabled = HierParentRadioButton.Checked;
            if (!HierParentRadioButton.Checked)
            {
                int hierInx = HierarchyListBox.SelectedIndex;
                if (hierInx >= 0 && DicAddValues.IsAddDV && DicAddValues.HierParents.TryGetValue(Dic.HierList[hierInx].ObjCode, out var HierPar))
                {
                    DicAddValues.HierParents[Dic.HierList[hierInx].ObjCode] = (HierPar.Item1, (HierPar.Item2.Item1, HierPar.Item2.Item2), HierPar.Item3);
                    if (HierPar.Item2.Item1 >= 0) AddDVParentComboBox.SelectedIndex = Dic.GetDicValInd(HierPar.Item2);
                    else AddDVParentComboBox.SelectedItem = null;
                }
                else AddDVParentComboBox.SelectedItem = null;
            }
        }

        /// <summary>
        /// Stores the chosen parent as its index and ValCode; choosing the third value stores (2,
        /// Dic.Values[2].ValCode), and no choice stores (-1, null).
        /// </summary>
        private void AddDVParentComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            int hierInx = HierarchyListBox.SelectedIndex;
            if (HierParentRadioButton.Checked && hierInx >= 0 && DicAddValues.IsAddDV)
            {
                int inx = AddDVParentComboBox.SelectedIndex;
                (int inxPar, string valPar) HierVal = inx < 0 ? (-1, null) : (inx, Dic.Values[inx].ValCode);
                if (DicAddValues.HierParents.TryGetValue(Dic.HierList[hierInx].ObjCode, out var HierPar))
                    DicAddValues.HierParents[Dic.HierList[hierInx].ObjCode] = (HierPar.Item1, HierVal, HierPar.Item3);
                else DicAddValues.HierParents[Dic.HierList[hierInx].ObjCode] = (false, HierVal, null);
            }
        }

        /// <summary>
        /// Storing a data item resets the parent to (-1, null), so an entry holds either a parent
        /// or a data item; visibility is kept.
        /// </summary>
        private void DefValueDataComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            MShData selData=null;
            int hierInx = HierarchyListBox.SelectedIndex;
            if (DefValueDataRadioButton.Checked && hierInx >= 0 && DicAddValues.IsAddDV && DefValueDataRadioButton.Checked)
            {
                int inx = DefValueDataComboBox.SelectedIndex;
                // No selection stores a null data item.
                if (inx >= 0) selData = (MShData)DefValueDataComboBox.SelectedItem; 
                if (DicAddValues.HierParents.TryGetValue(Dic.HierList[hierInx].ObjCode, out var HierPar))
                    DicAddValues.HierParents[Dic.HierList[hierInx].ObjCode] = (HierPar.Item1, (-1, null), selData);
                else DicAddValues.HierParents[Dic.HierList[hierInx].ObjCode] = (false, (-1, null), selData);
            }
        }

        /// <summary>
        /// Only enables the combo; the stored value changes when the combo selection changes.
        /// </summary>
        private void DefValueDataRadioButton_CheckedChanged(object sender, EventArgs e)
        {
            DefValueDataComboBox.Enabled = DefValueDataRadioButton.Checked;
        }

        /// <summary>
        /// Loads the selected attribute's AttrValues entry, which holds a visibility flag and a
        /// default expression, null meaning none.
        /// </summary>
        private void AttributesListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            int attrInx = AttributesListBox.SelectedIndex;
            if (attrInx >= 0 && DicAddValues.IsAddDV)
            {
                // Enabled from the checkbox's old state; setting the checkbox below raises
                // IsAttrDefValeuCheckBox_CheckedChanged, which sets it again.
                AddDVAttrExprDV.Enabled = IsAttrDefValeuCheckBox.Checked;
                if (DicAddValues.AttrValues != null && DicAddValues.AttrValues.TryGetValue(Dic.AttrList[attrInx].ObjCode, out var AttrPar))
                {
                    IsAttrVisibleCheckBox.Checked = AttrPar.Item1;
                    IsAttrDefValeuCheckBox.Checked = AttrPar.Item2 != null;
                    AddDVAttrExprDV.ExprDVSet(FModel, true, null, null, AttrPar.Item2);
                }
                else
                {
                    IsAttrVisibleCheckBox.Checked = false;
                    IsAttrDefValeuCheckBox.Checked = false;
                    // Attributes without an entry get a new empty expression in the editor;
                    // nothing is stored until it is edited.
                    AddDVAttrExprDV.ExprDVSet(FModel, true, null, null, new DraroTro.MShFilterExpression());
                }
                IsAttrVisibleCheckBox.Enabled= true;
                IsAttrDefValeuCheckBox.Enabled = true;
            }
            else
            {
                // The editor is reset and disabled when no attribute is selected or adding is off.
                AddDVAttrExprDV.ExprDVSet(FModel, true, null, null, new DraroTro.MShFilterExpression());
                IsAttrVisibleCheckBox.Enabled = false;
                IsAttrDefValeuCheckBox.Enabled = false;
                AddDVAttrExprDV.Enabled = false;
            }
        }

        /// <summary>
        /// Updates only the visibility of an existing entry; a new entry gets no expression.
        /// </summary>
        private void IsAttrVisibleCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            int attrInx = AttributesListBox.SelectedIndex;
            if (attrInx >= 0 && DicAddValues.IsAddDV && DicAddValues.AttrValues.TryGetValue(Dic.AttrList[attrInx].ObjCode, out var AttrPar))
                DicAddValues.AttrValues[Dic.AttrList[attrInx].ObjCode] = (IsAttrVisibleCheckBox.Checked, AttrPar.Item2);
            else DicAddValues.AttrValues[Dic.AttrList[attrInx].ObjCode] = (IsAttrVisibleCheckBox.Checked, null);
        }

        /// <summary>
        /// Switches and reloads the editor, and clears the stored expression when unchecked.
        /// Edited expressions are written by AddDVAttrExprDV_OnChangeExprRef.
        /// </summary>
        private void IsAttrDefValeuCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            AddDVAttrExprDV.Enabled = IsAttrDefValeuCheckBox.Checked;
            int attrInx = AttributesListBox.SelectedIndex;
            if (attrInx >= 0 && DicAddValues.IsAddDV && DicAddValues.AttrValues.TryGetValue(Dic.AttrList[attrInx].ObjCode, out var AttrPar))
            {
                // AttrPar was read before this write, so the next line passes the expression held
                // before unchecking.
                if (!IsAttrDefValeuCheckBox.Checked) DicAddValues.AttrValues[Dic.AttrList[attrInx].ObjCode] = (AttrPar.Item1, null);
                AddDVAttrExprDV.ExprDVSet(FModel, true, null, null, AttrPar.Item2);
            }
            else AddDVAttrExprDV.ExprDVSet(FModel, true, null, null, new DraroTro.MShFilterExpression());
        }

        /// <summary>
        /// Stores the editor's top expression for the selected attribute; an attribute without an
        /// entry gets one with visibility off.
        /// </summary>
        private void AddDVAttrExprDV_OnChangeExprRef(DraroTro.MShFilterExpression TopExpr)
        {
            int attrInx = AttributesListBox.SelectedIndex;
            if (attrInx >= 0 && DicAddValues.IsAddDV && DicAddValues.AttrValues.TryGetValue(Dic.AttrList[attrInx].ObjCode, out var AttrPar))
                DicAddValues.AttrValues[Dic.AttrList[attrInx].ObjCode] = (AttrPar.Item1, TopExpr);
            else DicAddValues.AttrValues[Dic.AttrList[attrInx].ObjCode] = (false, TopExpr);
                
        }
    }
}
