using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace ElveBex.GeneralObjects
{
    /// <summary>
    /// Диалоги ввода аргументов операции для MShOperationManager (операции с UseUiInput).
    /// Без параметров операция только подтверждается; иначе открывается форма с полем на каждый
    /// параметр. Параметр со списком "enum" в JsonSchema выбирается из списка.
    /// </summary>
    public class MShOperationUiService : IMShOperationUiService
    {
        public MShOperationUiResult RequestOperationInput(
            string uiKey,
            MShOperationDefinition definition,
            MShOperationTarget target,
            JObject inputData,
            object host)
        {
            JObject data = inputData != null ? (JObject)inputData.DeepClone() : new JObject();
            string caption = definition != null ? (definition.DisplayName ?? definition.OperationCode) : uiKey;
            string description = definition != null ? (definition.UiDescription ?? definition.Description) : null;
            IWin32Window owner = host as IWin32Window;

            if (definition == null || definition.Parameters == null || definition.Parameters.Count == 0)
            {
                DialogResult answer = MessageBox.Show(
                    owner,
                    (string.IsNullOrWhiteSpace(description) ? string.Empty : description + Environment.NewLine + Environment.NewLine) +
                    "Выполнить операцию '" + caption + "'" +
                    (target != null && !string.IsNullOrWhiteSpace(target.ObjectId) ? " для объекта '" + target.ObjectId + "'" : string.Empty) + "?",
                    "Подтверждение операции",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);

                return new MShOperationUiResult { Accepted = answer == DialogResult.Yes, Data = data };
            }

            using (Form form = new Form())
            {
                form.Text = caption;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.MinimizeBox = false;
                form.MaximizeBox = false;
                form.AutoSize = true;
                form.AutoSizeMode = AutoSizeMode.GrowAndShrink;

                TableLayoutPanel table = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(8) };
                form.Controls.Add(table);

                if (!string.IsNullOrWhiteSpace(description))
                {
                    Label descriptionLabel = new Label { Text = description, AutoSize = true, MaximumSize = new Size(520, 0), Margin = new Padding(3, 3, 3, 10) };
                    table.Controls.Add(descriptionLabel);
                    table.SetColumnSpan(descriptionLabel, 2);
                }

                Dictionary<MShOperationParameterDefinition, Control> editors = new Dictionary<MShOperationParameterDefinition, Control>();
                foreach (MShOperationParameterDefinition parameter in definition.Parameters)
                {
                    if (parameter == null || string.IsNullOrWhiteSpace(parameter.Name)) continue;

                    Label label = new Label { Text = (parameter.Description ?? parameter.Name) + (parameter.IsRequired ? " *" : string.Empty), AutoSize = true, MaximumSize = new Size(260, 0), Anchor = AnchorStyles.Left };
                    Control editor = CreateEditor(parameter, data.GetValue(parameter.Name, StringComparison.OrdinalIgnoreCase) ?? parameter.DefaultValue);
                    table.Controls.Add(label);
                    table.Controls.Add(editor);
                    editors[parameter] = editor;
                }

                FlowLayoutPanel buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
                Button cancelButton = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel };
                Button okButton = new Button { Text = "OK" };
                buttons.Controls.Add(cancelButton);
                buttons.Controls.Add(okButton);
                table.Controls.Add(buttons);
                table.SetColumnSpan(buttons, 2);
                form.AcceptButton = okButton;
                form.CancelButton = cancelButton;

                okButton.Click += (sender, e) =>
                {
                    // Keys that are not parameters are kept: the manager replaces the input by the
                    // returned data.
                    JObject result = (JObject)data.DeepClone();
                    foreach (KeyValuePair<MShOperationParameterDefinition, Control> pair in editors)
                    {
                        string errorText;
                        JToken value = ReadEditor(pair.Key, pair.Value, out errorText);
                        if (errorText != null)
                        {
                            MessageBox.Show(form, errorText, caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            pair.Value.Focus();
                            return;
                        }

                        foreach (JProperty property in result.Properties().Where(p => string.Equals(p.Name, pair.Key.Name, StringComparison.OrdinalIgnoreCase)).ToList())
                            property.Remove();

                        if (value != null) result[pair.Key.Name] = value;
                    }

                    data = result;
                    form.DialogResult = DialogResult.OK;
                };

                bool accepted = form.ShowDialog(owner) == DialogResult.OK;
                return new MShOperationUiResult
                {
                    Accepted = accepted,
                    Data = data,
                    Message = accepted ? null : "Операция отменена пользователем."
                };
            }
        }

        /// <summary>
        /// Выбор нескольких элементов из списка (код, наименование) с отметками. Возвращает коды
        /// отмеченных элементов в порядке списка или null, если пользователь отменил выбор.
        /// </summary>
        public static List<string> ChooseItems(
            string caption,
            string prompt,
            IEnumerable<KeyValuePair<string, string>> items,
            IEnumerable<string> checkedCodes)
        {
            HashSet<string> selected = new HashSet<string>(checkedCodes ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            List<KeyValuePair<string, string>> list = (items ?? Enumerable.Empty<KeyValuePair<string, string>>()).ToList();

            using (Form form = new Form())
            {
                form.Text = caption;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.MinimizeBox = false;
                form.MaximizeBox = false;
                form.Size = new Size(420, 460);

                Label promptLabel = new Label { Text = prompt, Dock = DockStyle.Top, Height = 36, Padding = new Padding(6) };
                CheckedListBox listBox = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false };
                for (int i = 0; i < list.Count; i++)
                    listBox.Items.Add(list[i].Value + " (" + list[i].Key + ")", selected.Contains(list[i].Key));

                FlowLayoutPanel buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Bottom, Height = 36 };
                Button cancelButton = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel };
                Button okButton = new Button { Text = "OK", DialogResult = DialogResult.OK };
                buttons.Controls.Add(cancelButton);
                buttons.Controls.Add(okButton);

                form.Controls.Add(listBox);
                form.Controls.Add(promptLabel);
                form.Controls.Add(buttons);
                form.AcceptButton = okButton;
                form.CancelButton = cancelButton;

                if (form.ShowDialog() != DialogResult.OK) return null;

                return listBox.CheckedIndices.Cast<int>().OrderBy(index => index).Select(index => list[index].Key).ToList();
            }
        }

        private static Control CreateEditor(MShOperationParameterDefinition parameter, JToken value)
        {
            bool hasValue = value != null && value.Type != JTokenType.Null;
            JArray choices = parameter.JsonSchema != null ? parameter.JsonSchema["enum"] as JArray : null;

            if (choices != null && choices.Count > 0)
            {
                ComboBox combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
                if (!parameter.IsRequired) combo.Items.Add(string.Empty);
                foreach (JToken choice in choices) combo.Items.Add(Convert.ToString(choice, CultureInfo.InvariantCulture));
                combo.SelectedItem = hasValue ? Convert.ToString(value, CultureInfo.InvariantCulture) : null;
                combo.Tag = choices;
                return combo;
            }

            switch (parameter.ParameterType)
            {
                case MShOperationParameterType.Boolean:
                    return new CheckBox { Checked = hasValue && value.Type == JTokenType.Boolean && value.Value<bool>(), AutoSize = true };

                case MShOperationParameterType.Date:
                    DateTimePicker picker = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 260, ShowCheckBox = !parameter.IsRequired };
                    DateTime date;
                    if (hasValue && DateTime.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) picker.Value = date;
                    else if (!parameter.IsRequired) picker.Checked = false;
                    return picker;

                case MShOperationParameterType.Object:
                case MShOperationParameterType.Array:
                    return new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Width = 260, Height = 90, Text = hasValue ? value.ToString() : string.Empty };

                default:
                    return new TextBox { Width = 260, Text = hasValue ? Convert.ToString(value, CultureInfo.InvariantCulture) : string.Empty };
            }
        }

        /// <summary>
        /// Returns null for an empty optional field, so the parameter is left out of the input.
        /// </summary>
        private static JToken ReadEditor(MShOperationParameterDefinition parameter, Control editor, out string errorText)
        {
            errorText = null;
            string title = "'" + (parameter.Description ?? parameter.Name) + "'";

            CheckBox checkBox = editor as CheckBox;
            if (checkBox != null) return new JValue(checkBox.Checked);

            DateTimePicker picker = editor as DateTimePicker;
            if (picker != null)
                return picker.ShowCheckBox && !picker.Checked ? null : new JValue(picker.Value.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

            ComboBox combo = editor as ComboBox;
            string text = (combo != null ? Convert.ToString(combo.SelectedItem) : editor.Text) ?? string.Empty;
            if (string.IsNullOrWhiteSpace(text))
            {
                if (parameter.IsRequired) errorText = "Не задано значение поля " + title + ".";
                return null;
            }

            if (combo != null)
            {
                JToken choice = ((JArray)combo.Tag).FirstOrDefault(item => Convert.ToString(item, CultureInfo.InvariantCulture) == text);
                return choice != null ? choice.DeepClone() : new JValue(text);
            }

            switch (parameter.ParameterType)
            {
                case MShOperationParameterType.Integer:
                    long integer;
                    if (long.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out integer)) return new JValue(integer);
                    errorText = "Поле " + title + " должно содержать целое число.";
                    return null;

                case MShOperationParameterType.Decimal:
                    decimal number;
                    if (decimal.TryParse(text.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out number) ||
                        decimal.TryParse(text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out number)) return new JValue(number);
                    errorText = "Поле " + title + " должно содержать число.";
                    return null;

                case MShOperationParameterType.Object:
                case MShOperationParameterType.Array:
                    try
                    {
                        JToken token = JToken.Parse(text);
                        if (token.Type == (parameter.ParameterType == MShOperationParameterType.Object ? JTokenType.Object : JTokenType.Array)) return token;
                    }
                    catch (Exception)
                    {
                    }
                    errorText = "Поле " + title + " должно содержать JSON-" + (parameter.ParameterType == MShOperationParameterType.Object ? "объект." : "массив.");
                    return null;

                default:
                    return new JValue(text);
            }
        }
    }
}
