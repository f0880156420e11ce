/*
 * Shows a modal checklist dialog and returns the codes the user left checked. Items are (code,
 * name) pairs, and the codes in checkedCodes mark which items start out checked. The dialog is
 * built in code with no designer and is disposed when the method returns. Code matching ignores
 * case, and the codes returned are the item codes exactly as given, in list order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ElveBex.GeneralObjects
{
    /// <summary>
    /// Диалоги операций, которые открывают сами обработчики (выбор элементов из списка).
    /// </summary>
    public static class MShOperationUiService
    {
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
            // A null set of checked codes counts as empty. Matching ignores case, so a checked
            // code "B" ticks an item with code "b", and that call returns "b".
            HashSet<string> selected = new HashSet<string>(checkedCodes ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            // The items are copied to a list because a checked index is turned back into an item
            // by position at the end.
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
                // Each row shows "Name (Code)", and row i of the box is always item i of the list.
                for (int i = 0; i < list.Count; i++)
                    listBox.Items.Add(list[i].Value + " (" + list[i].Key + ")", selected.Contains(list[i].Key));

                // Right-to-left flow puts the first button added, Cancel, at the far right.
                FlowLayoutPanel buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Bottom, Height = 36 };
                Button cancelButton = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel };
                Button okButton = new Button { Text = "OK", DialogResult = DialogResult.OK };
                buttons.Controls.Add(cancelButton);
                buttons.Controls.Add(okButton);

                // Docked controls added later take their edge first, so the label and buttons
                // claim the top and bottom and the list fills what is left.
                form.Controls.Add(listBox);
                form.Controls.Add(promptLabel);
                form.Controls.Add(buttons);
                form.AcceptButton = okButton;
                form.CancelButton = cancelButton;

                // Closing the window or pressing Esc also gives Cancel, which returns null and not
                // an empty list.
                if (form.ShowDialog() != DialogResult.OK) return null;

                // Sorting the checked indices returns the codes in list order; if nothing is
                // checked, the list is empty.
                return listBox.CheckedIndices.Cast<int>().OrderBy(index => index).Select(index => list[index].Key).ToList();
            }
        }
    }
}
