/*
 * Edits a measurement data format through a group of radio buttons that pick no format, yes/no,
 * date, a number format string, or a dictionary, with dictionary mode enabling the dictionary,
 * field type and attribute lists and a selection dialog. SetDataFormat keeps a private clone in
 * currentDataFormat and pushes it into the controls, and GetDataFormat clones that state and
 * overwrites it from the controls. The clone matters because it carries the dictionary selection
 * (DicSel), which no control shows. Programmatic updates set the shared suppressEvents flag so
 * handlers stay quiet, and user edits end in DataFormatChanged. The dictionary list is loaded
 * lazily from the model set by SetModel, so SetModel should come before a dictionary format is
 * shown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ElveBex.DraroTro;
using ElveBex.SelectorElem;

namespace ElveBex.ZENVIVONavigator.GnArea
{
    public class DataFormat : UserControl
    {
        /// <summary>
        /// Canonical DataType values written by ApplyControlsToDataFormat; NormalizeDataType maps
        /// older aliases onto them.
        /// </summary>
        private const string DataTypeNumber = "NUMBER";
        private const string DataTypeYn = "BOOL";
        private const string DataTypeDate = "DATE";
        private const string DataTypeDictionary = "DICTIONARY";

        /// <summary>
        /// While true, every change handler returns at once, so filling controls from code neither
        /// re-enters the handlers nor raises DataFormatChanged.
        /// </summary>
        private bool suppressEvents;
        /// <summary>
        /// Set once the dictionary list has been bound; SetModel clears it so the next dictionary
        /// use reloads from the new model.
        /// </summary>
        private bool dictionariesComboBoxInitialized;
        private ZenviVoFullModel fModel;
        /// <summary>
        /// Last format loaded or edited through the selection button; it keeps DicSel between
        /// calls, and GetDataFormat starts from a clone of it.
        /// </summary>
        private ZenviVoMeasDataFormat currentDataFormat;

        public event EventHandler DataFormatChanged;

        private GroupBox MeasFormatGroupBox;
        private ComboBox MeasFrmAttrComboBox;
        private ComboBox MeasFrmDicFldTypeComboBox;
        private ComboBox MeasFrmDictionaryComboBox;
        private Button MeasFrmDicSelectionButton;
        private RadioButton MeasFrmDictionaryRadioButton;
        private TextBox MeasFrmFormatTextBox;
        private RadioButton MeasFrmFormatRadioButton;
        private RadioButton MeasFrmDateRadioButton;
        private RadioButton MeasFrmYNRadioButton;
        private RadioButton MeasFrmEmptyRadioButton;
        private IContainer components = null;

        /// <summary>
        /// Handlers are attached only after ConfigureComboBoxes, so binding the field-type list
        /// does not fire them during construction.
        /// </summary>
        public DataFormat()
        {
            InitializeComponent();

            ConfigureComboBoxes();
            // The inputs sit inside the group box, so this binding relies on its recursion to
            // reach them.
            BindChangeEvents(this);
            MeasFrmDicSelectionButton.Click += MeasFrmDicSelectionButton_Click;
            MeasFrmDictionaryRadioButton.CheckedChanged += MeasFrmDictionaryRadioButton_CheckedChanged;
            MeasFrmDictionaryComboBox.SelectedIndexChanged += MeasFrmDictionaryComboBox_SelectedIndexChanged;
            MeasFrmDicFldTypeComboBox.SelectedIndexChanged += MeasFrmDicFldTypeComboBox_SelectedIndexChanged;

            ApplyEnabledState();
        }

        /// <summary>
        /// Only reloads the dictionary list right away when dictionary mode is showing; otherwise
        /// loading waits until dictionary mode is next entered. The previous suppressEvents value
        /// is restored rather than reset, so a caller that already suppressed events stays
        /// suppressed.
        /// </summary>
        public void SetModel(ZenviVoFullModel fModel)
        {
            this.fModel = fModel;
            dictionariesComboBoxInitialized = false;
            if (MeasFrmDictionaryRadioButton.Checked)
            {
                bool previousSuppressEvents = suppressEvents;
                suppressEvents = true;
                try
                {
                    EnsureDictionariesComboBoxInitialized();
                }
                finally
                {
                    suppressEvents = previousSuppressEvents;
                }
            }
        }

        /// <summary>
        /// Works on a clone, so later edits never touch the caller's object; null gives a default
        /// format. suppressEvents is reset to false afterwards, so this must not be nested inside
        /// another suppressed block.
        /// </summary>
        public void SetDataFormat(ZenviVoMeasDataFormat dataFormat)
        {
            suppressEvents = true;
            try
            {
                currentDataFormat = CloneDataFormat(dataFormat) ?? new ZenviVoMeasDataFormat();
                ApplyDataFormatToControls(currentDataFormat);
                ApplyEnabledState();
            }
            finally
            {
                suppressEvents = false;
            }
        }

        /// <summary>
        /// Fields the controls cannot express, such as DicSel, come from currentDataFormat; every
        /// other field is rebuilt from the controls.
        /// </summary>
        public ZenviVoMeasDataFormat GetDataFormat()
        {
            ZenviVoMeasDataFormat dataFormat = CloneDataFormat(currentDataFormat) ?? new ZenviVoMeasDataFormat();
            ApplyControlsToDataFormat(dataFormat);
            return dataFormat;
        }

        /// <summary>
        /// DropDownList keeps each list from accepting free text, so SetComboSelectedValueOrText
        /// never writes Text into these three.
        /// </summary>
        private void ConfigureComboBoxes()
        {
            MeasFrmDictionaryComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            MeasFrmDicFldTypeComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            MeasFrmAttrComboBox.DropDownStyle = ComboBoxStyle.DropDownList;

            ConfigureFieldTypeComboBox();
        }

        private void ConfigureFieldTypeComboBox()
        {
            MeasFrmDicFldTypeComboBox.DataSource = ZENVIVOFixesValues.DimFieldTypeList;
            MeasFrmDicFldTypeComboBox.ValueMember = "ObjCode";
            MeasFrmDicFldTypeComboBox.DisplayMember = "ObjName";
            // Starts with no field type, which ApplyEnabledState reads as a type that leaves the
            // attribute list enabled.
            MeasFrmDicFldTypeComboBox.SelectedIndex = -1;
        }

        /// <summary>
        /// Walks the whole control tree depth-first, attaching ChildControl_Changed to every text
        /// box, combo box and radio button at any depth.
        /// </summary>
        private void BindChangeEvents(Control parent)
        {
            foreach (Control control in parent.Controls)
            {
                TextBox textBox = control as TextBox;
                if (textBox != null)
                    textBox.TextChanged += ChildControl_Changed;

                ComboBox comboBox = control as ComboBox;
                if (comboBox != null)
                {
                    comboBox.SelectedIndexChanged += ChildControl_Changed;
                    comboBox.TextChanged += ChildControl_Changed;
                }

                RadioButton radioButton = control as RadioButton;
                if (radioButton != null)
                    radioButton.CheckedChanged += ChildControl_Changed;

                if (control.HasChildren)
                    BindChangeEvents(control);
            }
        }

        /// <summary>
        /// Entering dictionary mode loads the dictionary list on first use and rebinds attributes
        /// for whatever dictionary is selected.
        /// </summary>
        private void ChildControl_Changed(object sender, EventArgs e)
        {
            if (suppressEvents)
                return;

            if (sender == MeasFrmDictionaryRadioButton && MeasFrmDictionaryRadioButton.Checked)
            {
                EnsureDictionariesComboBoxInitialized();
                ConfigureAttributeComboBox(GetSelectedDictionary());
            }

            ApplyEnabledState();
            RaiseDataFormatChanged();
        }

        private void RaiseDataFormatChanged()
        {
            EventHandler handler = DataFormatChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// The attribute list is disabled, and its selection cleared, for CODE and CODE_DATE field
        /// types, because those formats store no attribute (DicAttrInd -1).
        /// </summary>
        private void ApplyEnabledState()
        {
            bool dictionaryEnabled = MeasFrmDictionaryRadioButton.Checked;
            bool attributeDisabled = IsAttributeDisabled(GetSelectedFieldType());

            MeasFrmFormatTextBox.Enabled = MeasFrmFormatRadioButton.Checked;
            MeasFrmDictionaryComboBox.Enabled = dictionaryEnabled;
            MeasFrmDicFldTypeComboBox.Enabled = dictionaryEnabled;
            MeasFrmAttrComboBox.Enabled = dictionaryEnabled && !attributeDisabled;
            MeasFrmDicSelectionButton.Enabled = dictionaryEnabled;

            if (dictionaryEnabled && attributeDisabled)
                MeasFrmAttrComboBox.SelectedIndex = -1;
        }

        /// <summary>
        /// Picks one radio button by priority: dictionary, then date, then yes/no, then number
        /// format, else empty. For example DataType "Date" with a non-blank DicCode shows
        /// dictionary mode, and NUMBER with a blank NumberFormat shows the empty button.
        /// </summary>
        private void ApplyDataFormatToControls(ZenviVoMeasDataFormat dataFormat)
        {
            if (dataFormat == null)
                dataFormat = new ZenviVoMeasDataFormat();

            // A blank DataType becomes NUMBER here, so a default format lands on the empty button.
            string dataType = NormalizeDataType(dataFormat.DataType);
            bool hasDictionary = string.Equals(dataType, DataTypeDictionary, StringComparison.OrdinalIgnoreCase) ||
                !string.IsNullOrWhiteSpace(dataFormat.DicCode);
            bool isDate = string.Equals(dataType, DataTypeDate, StringComparison.OrdinalIgnoreCase);
            bool isYesNo = string.Equals(dataType, DataTypeYn, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(dataType, "BOOLEAN", StringComparison.OrdinalIgnoreCase);
            bool isFormat = string.Equals(dataType, DataTypeNumber, StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(dataFormat.NumberFormat);

            MeasFrmDictionaryRadioButton.Checked = hasDictionary;
            MeasFrmDateRadioButton.Checked = !hasDictionary && isDate;
            MeasFrmYNRadioButton.Checked = !hasDictionary && !isDate && isYesNo;
            MeasFrmFormatRadioButton.Checked = !hasDictionary && !isDate && !isYesNo && isFormat;
            MeasFrmEmptyRadioButton.Checked =
                !MeasFrmDictionaryRadioButton.Checked &&
                !MeasFrmDateRadioButton.Checked &&
                !MeasFrmYNRadioButton.Checked &&
                !MeasFrmFormatRadioButton.Checked;

            // The dictionary list must be bound before its selection is set below, or the DicCode
            // could not be matched.
            if (MeasFrmDictionaryRadioButton.Checked)
                EnsureDictionariesComboBoxInitialized();

            MeasFrmFormatTextBox.Text = dataFormat.NumberFormat ?? string.Empty;
            // The dictionary is selected first and the attribute list is rebound for it before the
            // attribute is chosen, because DicAttrInd is an index into that dictionary's AttrList.
            // Example: DicAttrInd 1 with AttrList [A, B] selects B.
            SetComboSelectedValueOrText(MeasFrmDictionaryComboBox, dataFormat.DicCode);
            ZenviVoDictionary dictionary = GetDictionaryByDicCode(dataFormat.DicCode);
            ConfigureAttributeComboBox(dictionary);
            SetComboSelectedValueOrText(MeasFrmDicFldTypeComboBox, dataFormat.DicFldType);
            SetComboSelectedValueOrText(MeasFrmAttrComboBox, GetAttributeCodeByIndex(dictionary, dataFormat.DicAttrInd));
        }

        /// <summary>
        /// Resets every field to the NUMBER default first, so only the checked mode's fields
        /// survive; the empty button and a format button with blank text both produce NUMBER with
        /// an empty NumberFormat.
        /// </summary>
        private void ApplyControlsToDataFormat(ZenviVoMeasDataFormat dataFormat)
        {
            if (dataFormat == null)
                return;

            // Cloned before the reset below wipes DicSel, so the earlier selection can be
            // reattached if it still fits.
            ZenviVoSelection existingSelection = dataFormat.DicSel == null ? null : dataFormat.DicSel.Clone();

            dataFormat.DataType = DataTypeNumber;
            dataFormat.NumberFormat = string.Empty;
            dataFormat.DicCode = null;
            dataFormat.DicSel = null;
            dataFormat.DicFldType = null;
            dataFormat.DicAttrInd = -1;

            if (MeasFrmYNRadioButton.Checked)
            {
                dataFormat.DataType = DataTypeYn;
            }
            else if (MeasFrmDateRadioButton.Checked)
            {
                dataFormat.DataType = DataTypeDate;
            }
            else if (MeasFrmDictionaryRadioButton.Checked)
            {
                string dicCode = NullIfWhiteSpace(GetSelectedDictionaryCode());
                dataFormat.DataType = DataTypeDictionary;
                dataFormat.DicCode = dicCode;
                dataFormat.DicFldType = NullIfWhiteSpace(GetSelectedFieldType());
                // Stores the attribute as its position in the dictionary's AttrList, or -1 when
                // the field type has no attribute or the code is not found.
                dataFormat.DicAttrInd = IsAttributeDisabled(dataFormat.DicFldType)
                    ? -1
                    : ResolveAttributeIndex(GetSelectedAttributeCode(), GetDictionaryByDicCode(dicCode));

                // A previous selection is kept only when it belongs to the chosen dictionary
                // (case-insensitive) or no dictionary is chosen. Example: DicSel for "A" with "B"
                // selected is dropped; with none selected, DicCode falls back to "A".
                if (existingSelection != null)
                {
                    // A selection with no dictionary code is adopted by the chosen dictionary
                    // before the comparison, so it is kept.
                    if (string.IsNullOrWhiteSpace(existingSelection.DicCode) && !string.IsNullOrWhiteSpace(dicCode))
                        existingSelection.DicCode = dicCode;

                    if (string.IsNullOrWhiteSpace(dicCode) ||
                        string.Equals(existingSelection.DicCode, dicCode, StringComparison.OrdinalIgnoreCase))
                    {
                        dataFormat.DicSel = existingSelection;
                        if (string.IsNullOrWhiteSpace(dataFormat.DicCode))
                            dataFormat.DicCode = existingSelection.DicCode;
                    }
                }
            }
            else if (MeasFrmFormatRadioButton.Checked)
            {
                dataFormat.NumberFormat = MeasFrmFormatTextBox.Text ?? string.Empty;
            }
        }

        /// <summary>
        /// Only the transition into dictionary mode needs work here; leaving it is handled by the
        /// generic change handler.
        /// </summary>
        private void MeasFrmDictionaryRadioButton_CheckedChanged(object sender, EventArgs e)
        {
            if (suppressEvents || !MeasFrmDictionaryRadioButton.Checked)
                return;

            EnsureDictionariesComboBoxInitialized();
            ConfigureAttributeComboBox(GetSelectedDictionary());
            ApplyEnabledState();
            RaiseDataFormatChanged();
        }

        private void MeasFrmDictionaryComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (suppressEvents)
                return;

            string selectedDicCode = GetSelectedDictionaryCode();
            // A selection made for another dictionary is dropped from the kept state, so neither
            // GetDataFormat nor the selection button reuses it.
            if (currentDataFormat != null &&
                !string.Equals(currentDataFormat.DicCode, selectedDicCode, StringComparison.OrdinalIgnoreCase))
            {
                currentDataFormat.DicSel = null;
            }

            ConfigureAttributeComboBox(GetDictionaryByDicCode(selectedDicCode));
            ApplyEnabledState();
            RaiseDataFormatChanged();
        }

        private void MeasFrmDicFldTypeComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (suppressEvents)
                return;

            ApplyEnabledState();
            RaiseDataFormatChanged();
        }

        /// <summary>
        /// Writes the controls straight into currentDataFormat first, so the dialog opens on
        /// exactly what the user sees, including a kept DicSel.
        /// </summary>
        private void MeasFrmDicSelectionButton_Click(object sender, EventArgs e)
        {
            if (!MeasFrmDictionaryRadioButton.Checked)
                return;

            if (currentDataFormat == null)
                currentDataFormat = new ZenviVoMeasDataFormat();

            ApplyControlsToDataFormat(currentDataFormat);
            string selectedDicCode = currentDataFormat.DicCode;
            if (string.IsNullOrWhiteSpace(selectedDicCode))
            {
                MessageBox.Show("Не выбран справочник для отбора.", "Отбор",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The dialog works on a new or cloned selection, so cancelling leaves
            // currentDataFormat.DicSel unchanged.
            ZenviVoSelection selection = currentDataFormat.DicSel == null
                ? new ZenviVoSelection(selectedDicCode)
                : currentDataFormat.DicSel.Clone();

            if (string.IsNullOrWhiteSpace(selection.DicCode))
                selection.DicCode = selectedDicCode;

            // Whatever state the selection object holds after the dialog closes is what gets
            // stored below.
            using (Selector2 selector = new Selector2(fModel, null, selection))
            {
                DialogResult dialogResult = selector.ShowDialog();
                // An IsEnter bool property or field on the selector decides acceptance when
                // present; when none is found, an OK dialog result does.
                if (!(GetBoolPropertyOrFieldValue(selector, "IsEnter") ?? dialogResult == DialogResult.OK))
                    return;
            }

            if (string.IsNullOrWhiteSpace(selection.DicCode))
                selection.DicCode = selectedDicCode;

            currentDataFormat.DataType = DataTypeDictionary;
            currentDataFormat.DicCode = selection.DicCode;
            currentDataFormat.DicSel = selection.Clone();

            // The controls are refreshed under suppression so handlers do not clear the new DicSel
            // or raise several events; exactly one DataFormatChanged follows.
            suppressEvents = true;
            try
            {
                EnsureDictionariesComboBoxInitialized();
                SetComboSelectedValueOrText(MeasFrmDictionaryComboBox, currentDataFormat.DicCode);
                ConfigureAttributeComboBox(GetDictionaryByDicCode(currentDataFormat.DicCode));
                ApplyEnabledState();
            }
            finally
            {
                suppressEvents = false;
            }

            RaiseDataFormatChanged();
        }

        /// <summary>
        /// The flag is set before binding, so events fired while the data source changes cannot
        /// start a second load. A missing model or list binds an empty list.
        /// </summary>
        private void EnsureDictionariesComboBoxInitialized()
        {
            if (dictionariesComboBoxInitialized)
                return;

            dictionariesComboBoxInitialized = true;

            List<ZenviVoDicValue> dictionaries = new List<ZenviVoDicValue>();
            if (fModel != null && fModel.Model != null && fModel.Model.General != null)
            {
                List<ZenviVoDicValue> dictionariesValue = fModel.Model.General.GetDictionaries(false);
                if (dictionariesValue != null)
                    dictionaries = dictionariesValue;
            }

            // Read before rebinding, because changing DataSource resets the selection; it is
            // restored afterwards if the code exists in the new list.
            string selectedDicCode = GetSelectedDictionaryCode();
            MeasFrmDictionaryComboBox.DataSource = dictionaries;
            MeasFrmDictionaryComboBox.ValueMember = "ValCode";
            MeasFrmDictionaryComboBox.DisplayMember = "ValName";
            SetComboSelectedValueOrText(MeasFrmDictionaryComboBox, selectedDicCode);
        }

        /// <summary>
        /// Keeps the current attribute code across rebinding when the new dictionary has it; a null
        /// dictionary clears the list.
        /// </summary>
        private void ConfigureAttributeComboBox(ZenviVoDictionary dictionary)
        {
            string selectedAttributeCode = GetSelectedAttributeCode();

            MeasFrmAttrComboBox.DataSource = dictionary == null ? null : dictionary.AttrList;
            MeasFrmAttrComboBox.ValueMember = "ObjCode";
            MeasFrmAttrComboBox.DisplayMember = "ObjName";

            SetComboSelectedValueOrText(MeasFrmAttrComboBox, selectedAttributeCode);
        }

        /// <summary>
        /// Falls back from SelectedValue to the selected item's code, then to the visible text, so
        /// a code is found even before ValueMember takes effect.
        /// </summary>
        private string GetSelectedDictionaryCode()
        {
            object selectedValue = MeasFrmDictionaryComboBox.SelectedValue;
            if (selectedValue != null)
                return Convert.ToString(selectedValue);

            ZenviVoDicValue dicValue = MeasFrmDictionaryComboBox.SelectedItem as ZenviVoDicValue;
            if (dicValue != null)
                return dicValue.ValCode;

            return MeasFrmDictionaryComboBox.Text;
        }

        private string GetSelectedFieldType()
        {
            object selectedValue = MeasFrmDicFldTypeComboBox.SelectedValue;
            if (selectedValue != null)
                return Convert.ToString(selectedValue);

            ZenviVoObject selectedObject = MeasFrmDicFldTypeComboBox.SelectedItem as ZenviVoObject;
            if (selectedObject != null)
                return selectedObject.ObjCode;

            return MeasFrmDicFldTypeComboBox.Text;
        }

        private string GetSelectedAttributeCode()
        {
            object selectedValue = MeasFrmAttrComboBox.SelectedValue;
            if (selectedValue != null)
                return Convert.ToString(selectedValue);

            ZenviVoObjectAttributeHierarchy attribute = MeasFrmAttrComboBox.SelectedItem as ZenviVoObjectAttributeHierarchy;
            if (attribute != null)
                return attribute.ObjCode;

            return MeasFrmAttrComboBox.Text;
        }

        private ZenviVoDictionary GetSelectedDictionary()
        {
            return GetDictionaryByDicCode(GetSelectedDictionaryCode());
        }

        /// <summary>
        /// Blank codes and a missing model give null; any exception from the dictionary indexer is
        /// also turned into null.
        /// </summary>
        private ZenviVoDictionary GetDictionaryByDicCode(string dicCode)
        {
            if (string.IsNullOrWhiteSpace(dicCode) || fModel == null || fModel.Model == null || fModel.Model.Dictionaries == null)
                return null;

            try
            {
                return fModel.Model.Dictionaries[dicCode];
            }
            catch
            {
                return null;
            }
        }

        private static bool IsAttributeDisabled(string fieldType)
        {
            return string.Equals(fieldType, "CODE", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(fieldType, "CODE_DATE", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Linear, case-insensitive search returning the first match. Example: AttrList [A, B] and
        /// code "b" give 1; no match or no list gives -1.
        /// </summary>
        private static int ResolveAttributeIndex(string attrCode, ZenviVoDictionary dictionary)
        {
            if (string.IsNullOrWhiteSpace(attrCode) || dictionary == null || dictionary.AttrList == null)
                return -1;

            for (int i = 0; i < dictionary.AttrList.Count; i++)
            {
                ZenviVoObjectAttributeHierarchy attribute = dictionary.AttrList[i];
                if (attribute != null && string.Equals(attribute.ObjCode, attrCode, StringComparison.OrdinalIgnoreCase))
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Inverse of ResolveAttributeIndex; an index out of range or a null entry gives null,
        /// which clears the attribute list.
        /// </summary>
        private static string GetAttributeCodeByIndex(ZenviVoDictionary dictionary, int attrInd)
        {
            if (dictionary == null || dictionary.AttrList == null || attrInd < 0 || attrInd >= dictionary.AttrList.Count)
                return null;

            ZenviVoObjectAttributeHierarchy attribute = dictionary.AttrList[attrInd];
            return attribute == null ? null : attribute.ObjCode;
        }

        /// <summary>
        /// Selects by value. When the value is blank, not found, or setting SelectedValue throws,
        /// the selection is cleared, and only editable combo boxes get the text written in.
        /// </summary>
        private static void SetComboSelectedValueOrText(ComboBox comboBox, string value)
        {
            if (comboBox == null)
                return;

            if (string.IsNullOrWhiteSpace(value))
            {
                comboBox.SelectedIndex = -1;
                if (comboBox.DropDownStyle != ComboBoxStyle.DropDownList)
                    comboBox.Text = string.Empty;
                return;
            }

            try
            {
                comboBox.SelectedValue = value;
                if (comboBox.SelectedIndex >= 0)
                    return;
            }
            catch
            {
            }

            comboBox.SelectedIndex = -1;
            if (comboBox.DropDownStyle != ComboBoxStyle.DropDownList)
                comboBox.Text = value;
        }

        /// <summary>
        /// Maps aliases case-insensitively onto the canonical constants; "Format", "None" and
        /// "Empty" all become NUMBER. Unknown types come back upper-cased, e.g. "list" becomes
        /// "LIST", which matches no radio button and shows the empty one.
        /// </summary>
        private static string NormalizeDataType(string dataType)
        {
            if (string.IsNullOrWhiteSpace(dataType))
                return DataTypeNumber;

            if (string.Equals(dataType, "Date", StringComparison.OrdinalIgnoreCase))
                return DataTypeDate;

            if (string.Equals(dataType, "Dictionary", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(dataType, "Dic", StringComparison.OrdinalIgnoreCase))
                return DataTypeDictionary;

            if (string.Equals(dataType, "YesNo", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(dataType, "Bool", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(dataType, "Boolean", StringComparison.OrdinalIgnoreCase))
                return DataTypeYn;

            if (string.Equals(dataType, "Format", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(dataType, "None", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(dataType, "Empty", StringComparison.OrdinalIgnoreCase))
                return DataTypeNumber;

            return dataType.ToUpperInvariant();
        }

        private static string NullIfWhiteSpace(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }

        private static ZenviVoMeasDataFormat CloneDataFormat(ZenviVoMeasDataFormat source)
        {
            return source == null ? null : source.Clone();
        }

        /// <summary>
        /// Looks up a readable instance property first, then a field, public or not and ignoring
        /// case; it returns a value only when the member holds a bool. Null means the member is
        /// absent, so the caller can fall back.
        /// </summary>
        private static bool? GetBoolPropertyOrFieldValue(object source, string name)
        {
            if (source == null || string.IsNullOrWhiteSpace(name))
                return null;

            PropertyInfo property = source.GetType().GetProperty(name,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
            if (property != null && property.CanRead)
            {
                object value = property.GetValue(source, null);
                if (value is bool)
                    return (bool)value;
            }

            FieldInfo field = source.GetType().GetField(name,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
            if (field != null)
            {
                object value = field.GetValue(source);
                if (value is bool)
                    return (bool)value;
            }

            return null;
        }

        /// <summary>
        /// Disposes the designer component container, then the base control with its child
        /// controls.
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
        /// Places every input in one group box that fills the control; radio buttons sharing a
        /// container are mutually exclusive in Windows Forms, which is what the single if-chain in
        /// ApplyControlsToDataFormat relies on.
        /// </summary>
        private void InitializeComponent()
        {
            this.MeasFormatGroupBox = new System.Windows.Forms.GroupBox();
            this.MeasFrmAttrComboBox = new System.Windows.Forms.ComboBox();
            this.MeasFrmDicFldTypeComboBox = new System.Windows.Forms.ComboBox();
            this.MeasFrmDictionaryComboBox = new System.Windows.Forms.ComboBox();
            this.MeasFrmDicSelectionButton = new System.Windows.Forms.Button();
            this.MeasFrmDictionaryRadioButton = new System.Windows.Forms.RadioButton();
            this.MeasFrmFormatTextBox = new System.Windows.Forms.TextBox();
            this.MeasFrmFormatRadioButton = new System.Windows.Forms.RadioButton();
            this.MeasFrmDateRadioButton = new System.Windows.Forms.RadioButton();
            this.MeasFrmYNRadioButton = new System.Windows.Forms.RadioButton();
            this.MeasFrmEmptyRadioButton = new System.Windows.Forms.RadioButton();
            this.MeasFormatGroupBox.SuspendLayout();
            this.SuspendLayout();
            // 
            // MeasFormatGroupBox
            // 
            this.MeasFormatGroupBox.Controls.Add(this.MeasFrmAttrComboBox);
            this.MeasFormatGroupBox.Controls.Add(this.MeasFrmDicFldTypeComboBox);
            this.MeasFormatGroupBox.Controls.Add(this.MeasFrmDictionaryComboBox);
            this.MeasFormatGroupBox.Controls.Add(this.MeasFrmDicSelectionButton);
            this.MeasFormatGroupBox.Controls.Add(this.MeasFrmDictionaryRadioButton);
            this.MeasFormatGroupBox.Controls.Add(this.MeasFrmFormatTextBox);
            this.MeasFormatGroupBox.Controls.Add(this.MeasFrmFormatRadioButton);
            this.MeasFormatGroupBox.Controls.Add(this.MeasFrmDateRadioButton);
            this.MeasFormatGroupBox.Controls.Add(this.MeasFrmYNRadioButton);
            this.MeasFormatGroupBox.Controls.Add(this.MeasFrmEmptyRadioButton);
            this.MeasFormatGroupBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.MeasFormatGroupBox.Location = new System.Drawing.Point(0, 0);
            this.MeasFormatGroupBox.Name = "MeasFormatGroupBox";
            this.MeasFormatGroupBox.Size = new System.Drawing.Size(340, 222);
            this.MeasFormatGroupBox.TabIndex = 3;
            this.MeasFormatGroupBox.TabStop = false;
            this.MeasFormatGroupBox.Text = " Формат данных";
            // 
            // MeasFrmAttrComboBox
            // 
            this.MeasFrmAttrComboBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right));
            this.MeasFrmAttrComboBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.MeasFrmAttrComboBox.FormattingEnabled = true;
            this.MeasFrmAttrComboBox.Location = new System.Drawing.Point(8, 181);
            this.MeasFrmAttrComboBox.Name = "MeasFrmAttrComboBox";
            this.MeasFrmAttrComboBox.Size = new System.Drawing.Size(326, 24);
            this.MeasFrmAttrComboBox.TabIndex = 9;
            // 
            // MeasFrmDicFldTypeComboBox
            // 
            this.MeasFrmDicFldTypeComboBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right));
            this.MeasFrmDicFldTypeComboBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.MeasFrmDicFldTypeComboBox.FormattingEnabled = true;
            this.MeasFrmDicFldTypeComboBox.Location = new System.Drawing.Point(8, 153);
            this.MeasFrmDicFldTypeComboBox.Name = "MeasFrmDicFldTypeComboBox";
            this.MeasFrmDicFldTypeComboBox.Size = new System.Drawing.Size(326, 24);
            this.MeasFrmDicFldTypeComboBox.TabIndex = 8;
            // 
            // MeasFrmDictionaryComboBox
            // 
            this.MeasFrmDictionaryComboBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right));
            this.MeasFrmDictionaryComboBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.MeasFrmDictionaryComboBox.FormattingEnabled = true;
            this.MeasFrmDictionaryComboBox.Location = new System.Drawing.Point(8, 124);
            this.MeasFrmDictionaryComboBox.Name = "MeasFrmDictionaryComboBox";
            this.MeasFrmDictionaryComboBox.Size = new System.Drawing.Size(326, 24);
            this.MeasFrmDictionaryComboBox.TabIndex = 7;
            // 
            // MeasFrmDicSelectionButton
            // 
            this.MeasFrmDicSelectionButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.MeasFrmDicSelectionButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.MeasFrmDicSelectionButton.Location = new System.Drawing.Point(251, 91);
            this.MeasFrmDicSelectionButton.Name = "MeasFrmDicSelectionButton";
            this.MeasFrmDicSelectionButton.Size = new System.Drawing.Size(83, 29);
            this.MeasFrmDicSelectionButton.TabIndex = 6;
            this.MeasFrmDicSelectionButton.Text = "Отбор";
            this.MeasFrmDicSelectionButton.UseVisualStyleBackColor = true;
            // 
            // MeasFrmDictionaryRadioButton
            // 
            this.MeasFrmDictionaryRadioButton.AutoSize = true;
            this.MeasFrmDictionaryRadioButton.Location = new System.Drawing.Point(8, 91);
            this.MeasFrmDictionaryRadioButton.Name = "MeasFrmDictionaryRadioButton";
            this.MeasFrmDictionaryRadioButton.Size = new System.Drawing.Size(113, 22);
            this.MeasFrmDictionaryRadioButton.TabIndex = 5;
            this.MeasFrmDictionaryRadioButton.TabStop = true;
            this.MeasFrmDictionaryRadioButton.Text = "Справочник";
            this.MeasFrmDictionaryRadioButton.UseVisualStyleBackColor = true;
            // 
            // MeasFrmFormatTextBox
            // 
            this.MeasFrmFormatTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right));
            this.MeasFrmFormatTextBox.Location = new System.Drawing.Point(101, 56);
            this.MeasFrmFormatTextBox.Name = "MeasFrmFormatTextBox";
            this.MeasFrmFormatTextBox.Size = new System.Drawing.Size(233, 24);
            this.MeasFrmFormatTextBox.TabIndex = 4;
            // 
            // MeasFrmFormatRadioButton
            // 
            this.MeasFrmFormatRadioButton.AutoSize = true;
            this.MeasFrmFormatRadioButton.Location = new System.Drawing.Point(8, 59);
            this.MeasFrmFormatRadioButton.Name = "MeasFrmFormatRadioButton";
            this.MeasFrmFormatRadioButton.Size = new System.Drawing.Size(85, 22);
            this.MeasFrmFormatRadioButton.TabIndex = 3;
            this.MeasFrmFormatRadioButton.TabStop = true;
            this.MeasFrmFormatRadioButton.Text = "Формат";
            this.MeasFrmFormatRadioButton.UseVisualStyleBackColor = true;
            // 
            // MeasFrmDateRadioButton
            // 
            this.MeasFrmDateRadioButton.AutoSize = true;
            this.MeasFrmDateRadioButton.Location = new System.Drawing.Point(161, 26);
            this.MeasFrmDateRadioButton.Name = "MeasFrmDateRadioButton";
            this.MeasFrmDateRadioButton.Size = new System.Drawing.Size(64, 22);
            this.MeasFrmDateRadioButton.TabIndex = 2;
            this.MeasFrmDateRadioButton.TabStop = true;
            this.MeasFrmDateRadioButton.Text = "Дата";
            this.MeasFrmDateRadioButton.UseVisualStyleBackColor = true;
            // 
            // MeasFrmYNRadioButton
            // 
            this.MeasFrmYNRadioButton.AutoSize = true;
            this.MeasFrmYNRadioButton.Location = new System.Drawing.Point(69, 26);
            this.MeasFrmYNRadioButton.Name = "MeasFrmYNRadioButton";
            this.MeasFrmYNRadioButton.Size = new System.Drawing.Size(87, 22);
            this.MeasFrmYNRadioButton.TabIndex = 1;
            this.MeasFrmYNRadioButton.TabStop = true;
            this.MeasFrmYNRadioButton.Text = "Да / Нет";
            this.MeasFrmYNRadioButton.UseVisualStyleBackColor = true;
            // 
            // MeasFrmEmptyRadioButton
            // 
            this.MeasFrmEmptyRadioButton.AutoSize = true;
            this.MeasFrmEmptyRadioButton.Location = new System.Drawing.Point(8, 26);
            this.MeasFrmEmptyRadioButton.Name = "MeasFrmEmptyRadioButton";
            this.MeasFrmEmptyRadioButton.Size = new System.Drawing.Size(55, 22);
            this.MeasFrmEmptyRadioButton.TabIndex = 0;
            this.MeasFrmEmptyRadioButton.TabStop = true;
            this.MeasFrmEmptyRadioButton.Text = "Нет";
            this.MeasFrmEmptyRadioButton.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.MeasFrmEmptyRadioButton.UseVisualStyleBackColor = true;
            // 
            // DataFormat
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 18F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.MeasFormatGroupBox);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.Name = "DataFormat";
            this.Size = new System.Drawing.Size(340, 222);
            this.MeasFormatGroupBox.ResumeLayout(false);
            this.MeasFormatGroupBox.PerformLayout();
            this.ResumeLayout(false);

        }
    }
}
