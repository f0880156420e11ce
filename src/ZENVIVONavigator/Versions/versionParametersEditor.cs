using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElveBex.DraroTro;

namespace ElveBex.ZENVIVONavigator.Versions
{
    public class versionParametersEditor : UserControl
    {
        private const string VersionParameterObjCodePrefix = "Par";
        private const int MaxVersionParameterCount = 12;
        private const float EditorFontSize = 8F;
        private const int EditorBlockWidth = 270;
        private const int EditorBlockHeight = 28;
        private const int EditorLabelWidth = 115;
        private const int EditorControlWidth = 130;
        private const int DateEditorControlWidth = 190;
        private const int EditorColumnCount = 2;
        private const int EditorMinLabelWidth = 70;
        private const int EditorMaxLabelWidth = 10000;
        private const int EditorLabelEditorGap = 3;
        private const int EditorBlockMinWidth = 267;
        private ZenviVoDicValue VersionParametersValue;
        private List<ZenviVoObjectAttributeHierarchy> AttrList;
        private FlowLayoutPanel VersionParametersValueFlowLayoutPanel;
        private ErrorProvider VersionParametersValueErrorProvider;
        private bool IsLoading = false;
        private bool editMode = false;
        private IContainer components = null;

        /// <summary>
        /// Режим редактирования параметров версии.
        /// В режиме просмотра поля только для чтения, в режиме редактирования доступны для ввода.
        /// </summary>
        public bool EditMode
        {
            get { return editMode; }
            set
            {
                editMode = value;
                ApplyEditModeToEditors();
            }
        }

        /// <summary>
        /// Срабатывает после изменения любого значения параметра версии в редакторе.
        /// </summary>
        public event EventHandler VersionParametersValueChanged;

        /// <summary>
        /// Срабатывает, когда пользователь нажал ESC в редакторе параметров версии.
        /// Родительская форма должна обработать это событие как отмену режима редактирования.
        /// Сам редактор значения не вызывает VersionHistoryWork.Back.
        /// </summary>
        public event EventHandler CancelEditRequested;

        /// <summary>
        /// Создает редактор значений параметров версии.
        /// </summary>
        public versionParametersEditor()
        {
            InitializeComponent();
            InitializeVersionParametersValuePanel();
        }

        /// <summary>
        /// Создает редактор значений параметров версии и сразу отображает переданные значения.
        /// </summary>
        public versionParametersEditor(List<ZenviVoObjectAttributeHierarchy> AttrList, ZenviVoDicValue VersionParametersValue)
            : this()
        {
            // this() builds the panel first, so loading here can rely on the FlowLayoutPanel
            // existing.
            VersionParametersEditor_Set(AttrList, VersionParametersValue);
        }

        /// <summary>
        /// Загружает в редактор список параметров версии и массив значений.
        /// </summary>
        /// <param name="AttrList">Список параметров версии из структуры объекта версии.</param>
        /// <param name="VersionParametersValue">Значения параметров версии.</param>
        public void VersionParametersEditor_Set(List<ZenviVoObjectAttributeHierarchy> AttrList, ZenviVoDicValue VersionParametersValue)
        {
            this.AttrList = AttrList;
            this.VersionParametersValue = VersionParametersValue;
            // Sizes AttrVals before rebuilding so every editor index can be read.
            // RefreshVersionParametersValue calls it again for callers that change AttrList later.
            EnsureVersionParametersValueStructure();
            RefreshVersionParametersValue();
        }

        /// <summary>
        /// Настраивает панель, в которой размещаются редакторы параметров версии.
        /// </summary>
        private void InitializeVersionParametersValuePanel()
        {
            VersionParametersValueFlowLayoutPanel.AutoScroll = true;
            VersionParametersValueFlowLayoutPanel.WrapContents = true;
            VersionParametersValueFlowLayoutPanel.FlowDirection = FlowDirection.LeftToRight;
            VersionParametersValueFlowLayoutPanel.Padding = new Padding(2);
            // Removing before adding keeps a single Resize handler if this runs again. These
            // settings override the designer values, including padding 2 instead of 6, which
            // GetParameterEditorBlockWidth subtracts.
            VersionParametersValueFlowLayoutPanel.Resize -= VersionParametersValueFlowLayoutPanel_Resize;
            VersionParametersValueFlowLayoutPanel.Resize += VersionParametersValueFlowLayoutPanel_Resize;
        }

        /// <summary>
        /// Повторно применяет режим редактирования ко всем создаваемым и существующим элементам редактора.
        /// </summary>
        private void ApplyEditModeToEditors()
        {
            if (VersionParametersValueFlowLayoutPanel == null) return;

            foreach (Control control in VersionParametersValueFlowLayoutPanel.Controls)
                ApplyEditModeToControl(control);
        }

        /// <summary>
        /// Применяет режим редактирования к конкретному элементу управления и его дочерним элементам.
        /// </summary>
        private void ApplyEditModeToControl(Control control)
        {
            if (control == null) return;

            TextBox textBox = control as TextBox;
            // Text boxes become read-only rather than disabled, so their text can still be
            // selected and copied in view mode. The other editor kinds have no read-only mode and
            // are disabled instead.
            if (textBox != null) textBox.ReadOnly = !editMode;

            DateTimePicker dateTimePicker = control as DateTimePicker;
            if (dateTimePicker != null) dateTimePicker.Enabled = editMode;

            CheckBox checkBox = control as CheckBox;
            if (checkBox != null) checkBox.Enabled = editMode;

            ComboBox comboBox = control as ComboBox;
            if (comboBox != null) comboBox.Enabled = editMode;

            foreach (Control child in control.Controls)
                ApplyEditModeToControl(child);
        }

        /// <summary>
        /// Перестраивает редакторы по текущему списку параметров и массиву значений.
        /// Используйте этот метод после внешних изменений AttrList или VersionParametersValue.AttrVals.
        /// </summary>
        public void RefreshVersionParametersValue()
        {
            // IsLoading stays true while controls are cleared and rebuilt. Any Leave, Validating
            // or change handler fired by removing a focused editor or by setting initial values
            // then neither writes into AttrVals nor raises VersionParametersValueChanged. The
            // early return below still runs the finally block, which resets the flag.
            IsLoading = true;
            VersionParametersValueFlowLayoutPanel.SuspendLayout();
            try
            {
                Control[] oldControls = VersionParametersValueFlowLayoutPanel.Controls.Cast<Control>().ToArray();
                VersionParametersValueFlowLayoutPanel.Controls.Clear();
                VersionParametersValueErrorProvider.Clear();
                foreach (Control oldControl in oldControls) DisposeEditorBlock(oldControl);
                // With no attributes or no value object, the panel is left empty, without the
                // empty-state label.
                if (AttrList == null || AttrList.Count == 0 || VersionParametersValue == null) return;

                EnsureVersionParametersValueStructure();

                bool hasParameters = false;
                // attrIndex is the position in AttrList, not the number in ObjCode. Skipped
                // attributes leave gaps, and every editor writes to AttrVals at the same position
                // as its attribute.
                for (int attrIndex = 0; attrIndex < AttrList.Count; attrIndex++)
                {
                    ZenviVoObjectAttributeHierarchy attr = AttrList[attrIndex];
                    // A parameter also needs a positive ObjType to get an editor.
                    if (!IsEditableVersionParameter(attr) || attr.ObjType <= 0) continue;

                    hasParameters = true;
                    VersionParametersValueFlowLayoutPanel.Controls.Add(CreateParameterEditorBlock(attr, attrIndex));
                }

                if (!hasParameters)
                    VersionParametersValueFlowLayoutPanel.Controls.Add(CreateEmptyLabel());

                RefreshVersionParametersValueLayout();
                // Mode is applied after the rebuild because new editors start editable. Setting
                // EditMode before or after loading values therefore gives the same result.
                ApplyEditModeToEditors();
            }
            finally
            {
                IsLoading = false;
                VersionParametersValueFlowLayoutPanel.ResumeLayout();
            }
        }

        /// <summary>
        /// Создает один компактный блок редактора параметра версии: подпись слева, поле ввода справа.
        /// </summary>
        private Control CreateParameterEditorBlock(ZenviVoObjectAttributeHierarchy attr, int attrIndex)
        {
            Panel itemPanel = new Panel();
            itemPanel.Width = GetParameterEditorBlockWidth();
            itemPanel.Height = EditorBlockHeight;
            itemPanel.Margin = new Padding(0, 1, 4, 3);

            Label lbl = new Label();
            lbl.AutoSize = false;
            lbl.Height = 22;
            lbl.Left = 0;
            lbl.Top = 3;
            lbl.Font = CreateEditorFont(FontStyle.Regular);
            lbl.TextAlign = ContentAlignment.MiddleRight;
            lbl.Text = GetParameterName(attr) + ":";
            // The label width is set by LayoutParameterEditorBlock, not by the text, so long names
            // are cut with an ellipsis.
            lbl.AutoEllipsis = true;

            Control editor = CreateEditorControl(attr, attrIndex);
            editor.Top = 1;
            editor.Height = 23;
            editor.Font = CreateEditorFont(FontStyle.Regular);

            AttachEditorKeyboardHandlers(editor);

            itemPanel.Controls.Add(lbl);
            itemPanel.Controls.Add(editor);
            LayoutParameterEditorBlock(itemPanel);
            return itemPanel;
        }

        /// <summary>
        /// Освобождает удалённый блок редактора вместе с созданными для него шрифтами.
        /// </summary>
        private static void DisposeEditorBlock(Control control)
        {
            List<Font> fonts = new List<Font>();
            if (control is Panel)
            {
                foreach (Control child in control.Controls) fonts.Add(child.Font);
            }
            else
            {
                fonts.Add(control.Font);
            }
            control.Dispose();
            foreach (Font font in fonts) font.Dispose();
        }

        /// <summary>
        /// Создает информационную подпись, если в структуре версии нет доступных параметров Par01..Par12.
        /// </summary>
        private Label CreateEmptyLabel()
        {
            Label lbl = new Label();
            lbl.AutoSize = true;
            lbl.Font = CreateEditorFont(FontStyle.Regular);
            lbl.ForeColor = SystemColors.GrayText;
            lbl.Margin = new Padding(0, 2, 4, 2);
            lbl.Text = "Активные параметры версии не настроены";
            return lbl;
        }

        /// <summary>
        /// Создает подходящий элемент ввода для типа параметра версии.
        /// Все элементы редактора получают ссылку на индекс параметра в VersionParametersValue.AttrVals.
        /// </summary>
        private Control CreateEditorControl(ZenviVoObjectAttributeHierarchy attr, int attrIndex)
        {
            string valueType = NormalizeType(attr != null ? attr.ObjectValType : null);
            object currentValue = GetStoredValue(attrIndex);
            VersionParameterEditorTag tag = new VersionParameterEditorTag(attrIndex, valueType);

            if (IsBooleanType(valueType))
            {
                CheckBox chk = new CheckBox();
                // Three states let null round-trip: Indeterminate stores null, Checked stores true
                // and Unchecked stores false.
                chk.ThreeState = true;
                chk.Tag = tag;
                chk.CheckState = ToCheckState(currentValue);
                chk.CheckStateChanged += BoolEditor_CheckStateChanged;
                return chk;
            }

            if (IsDateType(valueType))
            {
                DateTimePicker dtp = new DateTimePicker();
                dtp.Tag = tag;
                dtp.Format = DateTimePickerFormat.Custom;
                dtp.CustomFormat = GetDateFormat();
                dtp.ShowCheckBox = true;
                dtp.Width = DateEditorControlWidth;
                // The minimum size keeps the picker from being made narrower than the date width.
                dtp.MinimumSize = new Size(DateEditorControlWidth, dtp.Height);

                DateTime dt;
                if (TryConvertToDateTime(currentValue, out dt))
                {
                    dtp.Value = dt.Date;
                    dtp.Checked = true;
                }
                else
                {
                    // Today is only a placeholder, shown with the check box cleared.
                    // TryReadEditorValue stores null while Checked is false.
                    dtp.Value = DateTime.Today;
                    dtp.Checked = false;
                }

                // Handlers are attached after the initial value and Checked are set, so
                // initialization cannot trigger a save even outside IsLoading.
                dtp.ValueChanged += DateEditor_ValueChanged;
                dtp.CloseUp += DateEditor_CloseUp;
                dtp.Validating += Editor_Validating;
                dtp.Leave += Editor_Leave;
                return dtp;
            }

            TextBox txt = new TextBox();
            txt.Tag = tag;
            txt.Text = FormatValue(currentValue);
            txt.Validating += Editor_Validating;
            txt.Leave += Editor_Leave;

            // Integer and decimal boxes filter keys as they are typed. Every text box is still
            // parsed again when it loses focus.
            if (IsIntegerType(valueType)) txt.KeyPress += IntegerEditor_KeyPress;
            else if (IsDecimalType(valueType)) txt.KeyPress += DecimalEditor_KeyPress;
            else if (IsPlainTextType(valueType))
            {
                txt.TextChanged += PlainTextEditor_TextChanged;
            }

            return txt;
        }

        /// <summary>
        /// Сохраняет произвольный текст, введённый в TEXT-параметр версии, сразу в VersionParametersValue.
        /// </summary>
        private void PlainTextEditor_TextChanged(object sender, EventArgs e)
        {
            // Saves the trimmed text on every keystroke. Text boxes of other types store only on
            // Leave and Validating.
            if (IsLoading) return;

            Control editor = sender as Control;
            if (editor == null || editor.Tag == null) return;

            VersionParametersValueErrorProvider.SetError(editor, string.Empty);
            SetStoredValue(((VersionParameterEditorTag)editor.Tag).AttrIndex, GetEditorText(editor));
        }

        /// <summary>
        /// Сохраняет выбранную дату, когда меняется значение DateTimePicker.
        /// </summary>
        private void DateEditor_ValueChanged(object sender, EventArgs e)
        {
            CommitEditorValue(sender as Control, false);
        }

        /// <summary>
        /// Сохраняет выбранную дату, когда всплывающий календарь закрывается.
        /// </summary>
        private void DateEditor_CloseUp(object sender, EventArgs e)
        {
            CommitEditorValue(sender as Control, true);
        }

        /// <summary>
        /// Сохраняет текстовые и числовые значения, когда редактор теряет фокус.
        /// </summary>
        private void Editor_Leave(object sender, EventArgs e)
        {
            CommitEditorValue(sender as Control, true);
        }

        /// <summary>
        /// Проверяет значение перед тем, как редактор покидает фокус.
        /// </summary>
        private void Editor_Validating(object sender, CancelEventArgs e)
        {
            if (!CommitEditorValue(sender as Control, true))
            {
                // Не нужно блокировать фокус: пользователь может продолжить корректировать значение в родительском интерфейсе.
                e.Cancel = false;
            }
        }

        /// <summary>
        /// Считывает значение из конкретного элемента и обновляет VersionParametersValue.AttrVals.
        /// </summary>
        private bool CommitEditorValue(Control editor, bool showError)
        {
            // Returns true while loading or for untagged controls, so Editor_Validating treats
            // these cases as success.
            if (IsLoading || editor == null || editor.Tag == null) return true;

            object normalizedValue;
            string errorMessage;
            if (TryReadEditorValue(editor, out normalizedValue, out errorMessage))
            {
                VersionParametersValueErrorProvider.SetError(editor, string.Empty);
                SetStoredValue(((VersionParameterEditorTag)editor.Tag).AttrIndex, normalizedValue);
                return true;
            }

            // ValueChanged passes showError false, so the error icon appears only from CloseUp,
            // Leave or Validating. A successful read always clears it.
            if (showError) VersionParametersValueErrorProvider.SetError(editor, errorMessage);
            return false;
        }

        /// <summary>
        /// Сохраняет новое состояние флажка логического параметра версии.
        /// </summary>
        private void BoolEditor_CheckStateChanged(object sender, EventArgs e)
        {
            if (IsLoading) return;

            CheckBox editor = sender as CheckBox;
            if (editor == null || editor.Tag == null) return;

            VersionParameterEditorTag tag = (VersionParameterEditorTag)editor.Tag;
            bool? value = null;
            if (editor.CheckState == CheckState.Checked) value = true;
            else if (editor.CheckState == CheckState.Unchecked) value = false;

            SetStoredValue(tag.AttrIndex, value);
        }

        /// <summary>
        /// Разрешает пользователю вводить только цифры и минус в числовое поле параметра версии.
        /// </summary>
        private void IntegerEditor_KeyPress(object sender, KeyPressEventArgs e)
        {
            TextBox editor = sender as TextBox;
            if (editor == null) return;
            if (char.IsControl(e.KeyChar) || char.IsDigit(e.KeyChar)) return;
            // Control characters pass through, so pasted text is not filtered here.
            // TryReadEditorValue parses whatever ends up in the box. A minus is accepted only as
            // the first character and only once.
            if (e.KeyChar == '-' && editor.SelectionStart == 0 && !editor.Text.Contains("-")) return;
            e.Handled = true;
        }

        /// <summary>
        /// Разрешает пользователю вводить цифры, минус и национальные десятичные разделители параметра версии.
        /// </summary>
        private void DecimalEditor_KeyPress(object sender, KeyPressEventArgs e)
        {
            TextBox editor = sender as TextBox;
            if (editor == null) return;
            if (char.IsControl(e.KeyChar) || char.IsDigit(e.KeyChar)) return;

            string decimalSeparator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            char culturalSeparator = string.IsNullOrEmpty(decimalSeparator) ? ',' : decimalSeparator[0];
            // With a comma culture the period is accepted too, and the other way round. Only one
            // separator of either kind is allowed per value.
            char invariantSeparator = culturalSeparator == ',' ? '.' : ',';
            if ((e.KeyChar == culturalSeparator || e.KeyChar == invariantSeparator)
                && !editor.Text.Contains(culturalSeparator.ToString())
                && !editor.Text.Contains(invariantSeparator.ToString()))
                return;
            if (e.KeyChar == '-' && editor.SelectionStart == 0 && !editor.Text.Contains("-")) return;
            e.Handled = true;
        }

        /// <summary>
        /// Преобразует текущий UI элемент параметра версии в значение для ZenviVoDicValue.AttrVals.
        /// Значение для TEXT не проверяется на внешний ключ в списке значений параметра.
        /// </summary>
        /// <param name="editor">Редактор, из которого нужно получить значение параметра версии.</param>
        /// <param name="normalizedValue">Нормализованное значение для ZenviVoDicValue.AttrVals.</param>
        /// <param name="errorMessage">Текст ошибки при неуспешном преобразовании.</param>
        /// <returns>True, если значение корректно или ячейка осознанно пустая.</returns>
        private bool TryReadEditorValue(Control editor, out object normalizedValue, out string errorMessage)
        {
            normalizedValue = null;
            errorMessage = null;

            VersionParameterEditorTag tag = editor.Tag as VersionParameterEditorTag;
            if (tag == null) return true;

            string valueType = tag.ValueType;
            if (IsDateType(valueType))
            {
                DateTimePicker dtp = editor as DateTimePicker;
                if (dtp != null)
                {
                    // Dates are stored as OLE Automation day numbers with the time dropped. For
                    // example, 1 January 2000 becomes 36526.0. An unchecked picker stores null.
                    normalizedValue = dtp.Checked ? (object)dtp.Value.Date.ToOADate() : null;
                    return true;
                }

                String dateText = GetEditorText(editor);
                if (string.IsNullOrWhiteSpace(dateText))
                {
                    normalizedValue = null;
                    return true;
                }

                return ZenviVoDicValue.TryNormalizeDateAttributeValue(dateText, out normalizedValue, out errorMessage);
            }

            string valueText = GetEditorText(editor);
            if (string.IsNullOrWhiteSpace(valueText))
            {
                // Пустое значение трактуется как: это ячейка осознанно пропущена и в AttrVals останется null.
                normalizedValue = null;
                return true;
            }

            try
            {
                if (IsBooleanType(valueType))
                {
                    bool boolValue;
                    if (bool.TryParse(valueText, out boolValue)) { normalizedValue = boolValue; return true; }
                    if (valueText == "1" || valueText.Equals("да", StringComparison.OrdinalIgnoreCase)) { normalizedValue = true; return true; }
                    if (valueText == "0" || valueText.Equals("нет", StringComparison.OrdinalIgnoreCase)) { normalizedValue = false; return true; }
                    errorMessage = "Неверное логическое значение"; return false;
                }

                if (IsIntegerType(valueType))
                {
                    long longValue;
                    // NumberStyles.Integer allows surrounding spaces and a leading sign. A value
                    // outside the long range fails both parses and reports the integer error.
                    if (long.TryParse(valueText, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out longValue)
                        || long.TryParse(valueText, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out longValue))
                    { normalizedValue = longValue; return true; }
                    errorMessage = "Нужно ввести целое число"; return false;
                }

                if (IsDecimalType(valueType))
                {
                    double doubleValue;
                    // The current culture is tried first, then the invariant one. Under a comma
                    // culture, "1,5" and "1.5" therefore both give 1.5. Text that neither parse
                    // accepts reports an error and stores nothing.
                    if (double.TryParse(valueText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out doubleValue)
                        || double.TryParse(valueText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out doubleValue))
                    { normalizedValue = doubleValue; return true; }
                    errorMessage = "Нужно ввести число"; return false;
                }

                // Other non-TEXT types go through DefaultFunctions.ConvertToType. If it reports an
                // error, the trimmed text is stored as is and the method still returns true. An
                // exception thrown there becomes the error message in the catch below.
                if (!string.IsNullOrEmpty(valueType) && !valueType.Equals("TEXT", StringComparison.OrdinalIgnoreCase))
                {
                    string dummyErrorMessage;
                    object converted = DefaultFunctions.ConvertToType(valueText, valueType, null, false, out dummyErrorMessage);
                    if (string.IsNullOrEmpty(dummyErrorMessage)) { normalizedValue = converted; return true; }
                }

                normalizedValue = valueText;
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Нормализует текст из TextBox или DateTimePicker.
        /// </summary>
        private string GetEditorText(Control editor)
        {
            return editor.Text == null ? null : editor.Text.Trim();
        }

        /// <summary>
        /// Сохраняет новое значение по индексу параметра версии в массив VersionParametersValue.AttrVals.
        /// </summary>
        private void SetStoredValue(int attrIndex, object value)
        {
            if (VersionParametersValue == null) return;
            EnsureVersionParametersValueStructure();
            if (attrIndex < 0 || attrIndex >= VersionParametersValue.AttrVals.Length) return;

            // This is the same DATE normalization as on load. If the value cannot be normalized,
            // the call returns without storing anything or raising the event.
            if (AttrList != null
                && attrIndex < AttrList.Count
                && AttrList[attrIndex] != null
                && string.Equals(AttrList[attrIndex].ObjectValType, "DATE", StringComparison.OrdinalIgnoreCase))
            {
                object normalizedDateValue;
                string dateErrorMessage;
                if (!ZenviVoDicValue.TryNormalizeDateAttributeValue(value, out normalizedDateValue, out dateErrorMessage))
                    return;
                value = normalizedDateValue;
            }

            object oldValue = VersionParametersValue.AttrVals[attrIndex];
            // Object.Equals compares boxed values by type and value. Committing the same long or
            // double again raises no change event. A boxed int 5 replaced by a boxed long 5 still
            // counts as a change.
            if (Object.Equals(oldValue, value)) return;

            VersionParametersValue.AttrVals[attrIndex] = value;
            OnVersionParametersValueChanged();
        }

        /// <summary>
        /// Возвращает текущее значение параметра версии из массива VersionParametersValue.AttrVals.
        /// </summary>
        private object GetStoredValue(int attrIndex)
        {
            if (VersionParametersValue == null || VersionParametersValue.AttrVals == null) return null;
            if (attrIndex < 0 || attrIndex >= VersionParametersValue.AttrVals.Length) return null;
            return VersionParametersValue.AttrVals[attrIndex];
        }

        /// <summary>
        /// Проверяет, что массив VersionParametersValue.AttrVals имеет длину не меньше списка параметров версии.
        /// Это нужно для безопасной работы со старыми снимками версий.
        /// </summary>
        private void EnsureVersionParametersValueStructure()
        {
            if (VersionParametersValue == null) return;

            int attrCount = AttrList == null ? 0 : AttrList.Count;
            if (attrCount <= 0) return;

            // The array only grows, to AttrList.Count. Existing values are copied by position, and
            // a longer array is left as is. With a null or empty AttrList nothing changes, not
            // even a null AttrVals.
            if (VersionParametersValue.AttrVals == null || VersionParametersValue.AttrVals.Length < attrCount)
            {
                object[] oldVals = VersionParametersValue.AttrVals;
                object[] newVals = new object[attrCount];
                if (oldVals != null) Array.Copy(oldVals, newVals, Math.Min(oldVals.Length, newVals.Length));
                VersionParametersValue.AttrVals = newVals;
            }

            // Stored values whose ObjectValType is DATE (case-insensitive) are rewritten in
            // normalized form without raising VersionParametersValueChanged. Values that fail to
            // normalize are left untouched.
            for (int i = 0; i < attrCount && i < VersionParametersValue.AttrVals.Length; i++)
            {
                ZenviVoObjectAttributeHierarchy attr = AttrList[i];
                if (attr == null || !string.Equals(attr.ObjectValType, "DATE", StringComparison.OrdinalIgnoreCase)) continue;
                if (VersionParametersValue.AttrVals[i] == null) continue;

                object normalizedDateValue;
                string dateErrorMessage;
                if (!ZenviVoDicValue.TryNormalizeDateAttributeValue(VersionParametersValue.AttrVals[i], out normalizedDateValue, out dateErrorMessage))
                    continue;

                VersionParametersValue.AttrVals[i] = normalizedDateValue;
            }
        }

        /// <summary>
        /// Определяет, что атрибут программно создан как параметр версии и должен отображаться в редакторе.
        /// Параметры восстанавливаются по OBJ_CODE: Par01, Par02, ..., Par12.
        /// </summary>
        private static bool IsEditableVersionParameter(ZenviVoObjectAttributeHierarchy attr)
        {
            if (attr == null || string.IsNullOrWhiteSpace(attr.ObjCode)) return false;
            if (!attr.ObjCode.StartsWith(VersionParameterObjCodePrefix, StringComparison.OrdinalIgnoreCase)) return false;

            int parameterNumber;
            // The text after the case-insensitive "Par" prefix must parse to 1..12. "Par01",
            // "par1" and "PAR12" qualify; "Par13" and "Par" do not.
            return int.TryParse(attr.ObjCode.Substring(VersionParameterObjCodePrefix.Length), out parameterNumber)
                && parameterNumber >= 1
                && parameterNumber <= MaxVersionParameterCount;
        }

        /// <summary>
        /// Возвращает читаемое имя параметра версии для подписи поля ввода.
        /// </summary>
        private string GetParameterName(ZenviVoObjectAttributeHierarchy attr)
        {
            if (attr == null) return String.Empty;
            if (!string.IsNullOrWhiteSpace(attr.ObjName)) return attr.ObjName;
            if (!string.IsNullOrWhiteSpace(attr.FormulaIdent)) return attr.FormulaIdent;
            return attr.ObjCode;
        }

        /// <summary>
        /// Возвращает человекочитаемое значение параметра версии для редактора.
        /// </summary>
        private string FormatValue(object value)
        {
            if (value == null || value == DBNull.Value) return String.Empty;

            // Current-culture formatting matches the current-culture parse that is tried first. A
            // stored 1.5 shows as "1,5" under a comma culture and parses back unchanged.
            return Convert.ToString(value, System.Globalization.CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Возвращает дату параметра версии в формате, удобном для ручного ввода с учетом настроек пользователя.
        /// </summary>
        private string FormatDateValue(object value)
        {
            if (value == null || value == DBNull.Value) return string.Empty;

            DateTime dt;
            if (!ZenviVoDicValue.TryGetDateAttributeDateTime(value, out dt))
                return Convert.ToString(value);

            return dt.Date.ToString(GetDateFormat(), System.Globalization.CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Пытается интерпретировать текстовое, числовое или нативное дату-время значение параметра версии как DateTime.
        /// </summary>
        private bool TryConvertToDateTime(object value, out DateTime dt)
        {
            return ZenviVoDicValue.TryGetDateAttributeDateTime(value, out dt);
        }

        /// <summary>
        /// Нормализует значение параметра версии в состояние флажка CheckBox.
        /// </summary>
        private CheckState ToCheckState(object value)
        {
            // A stored number 1 or 0 maps through its string form. "да"/"true" and "нет"/"false"
            // match case-insensitively. Anything else shows as Indeterminate.
            if (value == null || value == DBNull.Value) return CheckState.Indeterminate;
            if (value is bool) return ((bool)value) ? CheckState.Checked : CheckState.Unchecked;

            string text = Convert.ToString(value);
            if (text == "1" || text.Equals("да", StringComparison.OrdinalIgnoreCase) || text.Equals("true", StringComparison.OrdinalIgnoreCase)) return CheckState.Checked;
            if (text == "0" || text.Equals("нет", StringComparison.OrdinalIgnoreCase) || text.Equals("false", StringComparison.OrdinalIgnoreCase)) return CheckState.Unchecked;
            return CheckState.Indeterminate;
        }

        /// <summary>
        /// Нормализует имя типа данных параметра версии перед выбором элемента ввода.
        /// </summary>
        private string NormalizeType(string valueType)
        {
            // Blank types default to TEXT. Others are trimmed and upper-cased, so " int " matches
            // INT in the type checks.
            return string.IsNullOrWhiteSpace(valueType) ? "TEXT" : valueType.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Определяет, что параметр версии использует тип даты.
        /// </summary>
        private bool IsDateType(string valueType) { return valueType == "DATE" || valueType == "DATETIME"; }

        /// <summary>
        /// Определяет, что параметр версии использует логический тип.
        /// </summary>
        private bool IsBooleanType(string valueType) { return valueType == "BOOL" || valueType == "BOOLEAN"; }

        /// <summary>
        /// Определяет, что параметр версии содержит обычный текст без проверки внешнего ключа.
        /// </summary>
        private bool IsPlainTextType(string valueType)
        {
            return string.IsNullOrWhiteSpace(valueType)
                || valueType == "TEXT" || valueType == "STRING" || valueType == "CHAR" || valueType == "VARCHAR" || valueType == "NVARCHAR";
        }

        /// <summary>
        /// Определяет, что параметр версии использует целочисленный тип.
        /// </summary>
        private bool IsIntegerType(string valueType)
        {
            return valueType == "INTEGER" || valueType == "INT" || valueType == "LONG" || valueType == "BIGINT" || valueType == "SMALLINT";
        }

        /// <summary>
        /// Определяет, что параметр версии использует числовой тип с дробной частью.
        /// </summary>
        private bool IsDecimalType(string valueType)
        {
            return valueType == "DOUBLE" || valueType == "DECIMAL" || valueType == "FLOAT" || valueType == "NUMERIC" || valueType == "REAL" || valueType == "CURRENCY";
        }

        /// <summary>
        /// Возвращает формат даты, согласованный с настройками пользователя.
        /// </summary>
        private string GetDateFormat()
        {
            try
            {
                // Any failure reading the setting is swallowed, and the fixed "dd.MM.yyyy" is used
                // instead.
                if (!string.IsNullOrWhiteSpace(Properties.Settings.Default.DateFormat))
                    return NormalizeDateTimePickerDateFormat(Properties.Settings.Default.DateFormat);
            }
            catch { }

            return "dd.MM.yyyy";
        }

        private string NormalizeDateTimePickerDateFormat(string dateFormat)
        {
            if (string.IsNullOrWhiteSpace(dateFormat)) return "dd.MM.yyyy";

            string result = dateFormat.Trim();
            int spaceIndex = result.IndexOf(' ');
            // Time parts are cut off at the first space or the letter T, because the picker shows
            // a date only. For example, "yyyy-MM-dd HH:mm" becomes "yyyy-MM-dd".
            if (spaceIndex > 0) result = result.Substring(0, spaceIndex);

            int timeIndex = result.IndexOf('T');
            if (timeIndex > 0) result = result.Substring(0, timeIndex);

            // Worked example: "dd/mm/yyyy" has no M, so mm is taken as the month and the format
            // becomes "dd/MM/yyyy". A format left without a year falls back to "dd.MM.yyyy".
            if (result.IndexOf("MM", StringComparison.Ordinal) < 0
                && result.IndexOf("M", StringComparison.Ordinal) < 0)
                result = result.Replace("mm", "MM").Replace("m", "M");

            if (string.IsNullOrWhiteSpace(result) || (result.IndexOf('y') < 0 && result.IndexOf('Y') < 0))
                result = "dd.MM.yyyy";

            return result;
        }

        /// <summary>
        /// Возвращает ширину редактора параметра версии с учётом типа информации.
        /// </summary>
        private int GetEditorControlWidth(ZenviVoObjectAttributeHierarchy attr)
        {
            string valueType = NormalizeType(attr != null ? attr.ObjectValType : null);
            return IsDateType(valueType) ? DateEditorControlWidth : EditorControlWidth;
        }

        /// <summary>
        /// Создает шрифт редактора с фиксированным размером 8 pt.
        /// </summary>
        private Font CreateEditorFont(FontStyle style)
        {
            return new Font(this.Font.FontFamily, EditorFontSize, style, GraphicsUnit.Point);
        }

        /// <summary>
        /// Перестраивает ширину блоков при изменении ширины области редактора.
        /// </summary>
        private void VersionParametersValueFlowLayoutPanel_Resize(object sender, EventArgs e)
        {
            RefreshVersionParametersValueLayout();
        }

        /// <summary>
        /// Применяет компактную компоновку редакторов к уже созданным элементам.
        /// </summary>
        private void RefreshVersionParametersValueLayout()
        {
            if (VersionParametersValueFlowLayoutPanel == null) return;

            VersionParametersValueFlowLayoutPanel.SuspendLayout();
            try
            {
                int blockWidth = GetParameterEditorBlockWidth();
                foreach (Control control in VersionParametersValueFlowLayoutPanel.Controls)
                {
                    Panel itemPanel = control as Panel;
                    // Only Panel blocks are resized, so the empty-state Label keeps its automatic
                    // size.
                    if (itemPanel == null) continue;

                    itemPanel.Width = blockWidth;
                    itemPanel.Height = EditorBlockHeight;
                    LayoutParameterEditorBlock(itemPanel);
                }
            }
            finally
            {
                VersionParametersValueFlowLayoutPanel.ResumeLayout();
            }
        }

        /// <summary>
        /// Вычисляет ширину блока редактора параметра версии.
        /// Блоки всегда размещаются в две колонки внутри доступной ширины области с полосой прокрутки.
        /// </summary>
        private int GetParameterEditorBlockWidth()
        {
            int availableWidth = VersionParametersValueFlowLayoutPanel.ClientSize.Width
                - VersionParametersValueFlowLayoutPanel.Padding.Horizontal
                - SystemInformation.VerticalScrollBarWidth
                - 4;

            // Worked example: the designer width is 520, the padding is 2 (set in
            // InitializeVersionParametersValuePanel) and the scroll bar is 17 pixels. Then 520 - 4
            // - 17 - 4 = 495, and 495 / 2 - 2 = 245. That is raised to the 267 minimum, so the
            // minimum takes precedence over the two-column split.
            int blockWidth = availableWidth / EditorColumnCount - 2;
            if (blockWidth < EditorBlockMinWidth) blockWidth = EditorBlockMinWidth;
            return blockWidth;
        }

        /// <summary>
        /// Размещает подпись и редактор внутри блока параметра версии,
        /// чтобы подпись занимала всё доступное пространство слева.
        /// </summary>
        private void LayoutParameterEditorBlock(Panel itemPanel)
        {
            if (itemPanel == null || itemPanel.Controls.Count < 2) return;

            // Relies on each block holding exactly one Label and one editor, as built by
            // CreateParameterEditorBlock.
            Label label = itemPanel.Controls.OfType<Label>().FirstOrDefault();
            Control editor = itemPanel.Controls.Cast<Control>().FirstOrDefault(c => !(c is Label));
            if (label == null || editor == null) return;

            int editorWidth = GetPreferredEditorWidth(editor);
            // Worked example for a 267-wide block: a text box of 130 leaves a 134 label, a date
            // picker of 190 leaves 74, and a check box of 40 leaves 224. The editor always starts
            // at label.Right + 3, after the label width has been clamped to 70..10000.
            int labelWidth = itemPanel.Width - editorWidth - EditorLabelEditorGap;
            if (labelWidth < EditorMinLabelWidth) labelWidth = EditorMinLabelWidth;
            if (labelWidth > EditorMaxLabelWidth) labelWidth = EditorMaxLabelWidth;

            label.Left = 0;
            label.Width = labelWidth;
            label.Height = 22;

            editor.Left = label.Right + EditorLabelEditorGap;
            editor.Width = editorWidth;
            editor.Height = 23;
        }

        /// <summary>
        /// Возвращает предпочтительную ширину редактора для типа параметра версии.
        /// </summary>
        private int GetPreferredEditorWidth(Control editor)
        {
            if (editor is DateTimePicker) return DateEditorControlWidth;
            if (editor is CheckBox) return 40;
            return EditorControlWidth;
        }

        /// <summary>
        /// Перехватывает Esc на форме родительского экрана.
        /// Это нужно для случаев, когда фокус находится на внутреннем TextBox/DateTimePicker,
        /// а клавишу обрабатывает форма, на которой размещён versionParametersEditor.
        /// </summary>
        protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, Keys keyData)
        {
            // Esc is consumed only when RaiseCancelEditRequested reports it was handled. Otherwise
            // it goes on to base handling, so the hosting form's own Esc behavior still works in
            // view mode.
            if (IsEscapeKey(keyData) && RaiseCancelEditRequested()) return true;
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Перехватывает Esc в диалоговом режиме ввода, чтобы форма родителя могла корректно отменить редактирование.
        /// </summary>
        protected override bool ProcessDialogKey(Keys keyData)
        {
            if (IsEscapeKey(keyData) && RaiseCancelEditRequested()) return true;
            return base.ProcessDialogKey(keyData);
        }

        /// <summary>
        /// Проверяет, что пользователь нажал клавишу Esc.
        /// </summary>
        private bool IsEscapeKey(Keys keyData)
        {
            return (keyData & Keys.KeyCode) == Keys.Escape;
        }

        /// <summary>
        /// Подключает перехват Esc к редактору параметра версии и его дочерним элементам.
        /// </summary>
        private void AttachEditorKeyboardHandlers(Control editor)
        {
            if (editor == null) return;

            // Removing before adding keeps a repeated call from subscribing the same handler
            // twice. Child controls are walked too.
            editor.PreviewKeyDown -= Editor_PreviewKeyDown;
            editor.PreviewKeyDown += Editor_PreviewKeyDown;
            editor.KeyDown -= Editor_KeyDown;
            editor.KeyDown += Editor_KeyDown;

            foreach (Control child in editor.Controls)
                AttachEditorKeyboardHandlers(child);
        }

        /// <summary>
        /// Ранний перехват клавиш для TextBox/DateTimePicker.
        /// Esc считается клавишей ввода, чтобы событие KeyDown дошло до редактора параметра версии.
        /// </summary>
        private void Editor_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
            // Marking Esc as an input key keeps it from being processed as a dialog key first, so
            // Editor_KeyDown still receives it.
            if (e.KeyCode == Keys.Escape) e.IsInputKey = true;
        }

        /// <summary>
        /// Обработка Esc, если событие дошло до редактора параметра версии или его дочернего элемента.
        /// </summary>
        private void Editor_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Escape) return;

            if (RaiseCancelEditRequested())
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }

        /// <summary>
        /// Сообщает родительскому экрану, что пользователь хочет отменить изменения, сделанные в параметрах версии.
        /// Сам редактор не вызывает VersionHistoryWork.Back и не вносит изменения в БД.
        /// </summary>
        private bool RaiseCancelEditRequested()
        {
            // Returns false in view mode or when nothing is subscribed. This tells every key
            // handler to leave Esc unhandled.
            if (!EditMode) return false;
            // Copying the delegate to a local keeps an unsubscribe between the null check and the
            // call from causing a NullReferenceException.
            EventHandler handler = CancelEditRequested;
            if (handler == null) return false;
            handler(this, EventArgs.Empty);
            return true;
        }

        /// <summary>
        /// Вызывает событие после изменения массива VersionParametersValue.AttrVals.
        /// </summary>
        private void OnVersionParametersValueChanged()
        {
            // The delegate is copied to a local for the same reason as in
            // RaiseCancelEditRequested.
            EventHandler handler = VersionParametersValueChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new Container();
            this.VersionParametersValueFlowLayoutPanel = new FlowLayoutPanel();
            this.VersionParametersValueErrorProvider = new ErrorProvider(this.components);
            ((ISupportInitialize)(this.VersionParametersValueErrorProvider)).BeginInit();
            this.SuspendLayout();
            // 
            // VersionParametersValueFlowLayoutPanel
            // 
            this.VersionParametersValueFlowLayoutPanel.AutoScroll = true;
            this.VersionParametersValueFlowLayoutPanel.Dock = DockStyle.Fill;
            this.VersionParametersValueFlowLayoutPanel.FlowDirection = FlowDirection.LeftToRight;
            this.VersionParametersValueFlowLayoutPanel.Location = new Point(0, 0);
            this.VersionParametersValueFlowLayoutPanel.Name = "VersionParametersValueFlowLayoutPanel";
            this.VersionParametersValueFlowLayoutPanel.Padding = new Padding(6);
            this.VersionParametersValueFlowLayoutPanel.Size = new Size(520, 150);
            this.VersionParametersValueFlowLayoutPanel.TabIndex = 0;
            this.VersionParametersValueFlowLayoutPanel.WrapContents = true;
            // 
            // VersionParametersValueErrorProvider
            // 
            this.VersionParametersValueErrorProvider.BlinkStyle = ErrorBlinkStyle.NeverBlink;
            this.VersionParametersValueErrorProvider.ContainerControl = this;
            // 
            // versionParametersEditor
            // 
            this.AutoScaleDimensions = new SizeF(8F, 16F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.VersionParametersValueFlowLayoutPanel);
            this.Name = "versionParametersEditor";
            this.Size = new Size(520, 150);
            ((ISupportInitialize)(this.VersionParametersValueErrorProvider)).EndInit();
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Внутренний класс для хранения информации, связанной с элементом редактора параметра версии:
        /// какому параметру версии он соответствует и к какому типу нужно привести значение.
        /// </summary>
        private sealed class VersionParameterEditorTag
        {
            /// <summary>
            /// Индекс параметра в VersionParametersValue.AttrVals и в списке AttrList формы.
            /// </summary>
            public int AttrIndex { get; private set; }

            /// <summary>
            /// Тип параметра версии из поля ObjectValType.
            /// </summary>
            public string ValueType { get; private set; }

            /// <summary>
            /// Создает объект с информацией, связанной с элементом редактора параметра версии.
            /// </summary>
            public VersionParameterEditorTag(int attrIndex, string valueType)
            {
                // AttrIndex points into both AttrList and AttrVals. ValueType has already been
                // through NormalizeType, so the type checks compare upper-case names.
                AttrIndex = attrIndex;
                ValueType = valueType;
            }
        }
    }
}
