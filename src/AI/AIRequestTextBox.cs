/*
 * A text box that intercepts Return before normal key handling. Plain Return raises
 * ShortcutRequested with Send, and Alt+Return raises it with NewLine. Both keys are consumed, so
 * the control inserts no text itself and subscribers decide what follows.
 */
using System;
using System.Windows.Forms;

namespace ElveBex.AI
{
    /// <summary>
    /// Поле ввода запроса к ИИ: Enter отправляет запрос, Alt+Enter добавляет перенос.
    /// Компонент не вызывает сеть, модель и не использует Control.Invoke при обработке клавиатуры.
    /// </summary>
    public class AIRequestTextBox : TextBox
    {
        public event EventHandler<AIRequestShortcutEventArgs> ShortcutRequested;

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Splitting keyData lets each check require exactly no modifier or exactly Alt.
            // Shift+Return or Ctrl+Return falls through to the base handling.
            Keys key = keyData & Keys.KeyCode;
            Keys modifiers = keyData & Keys.Modifiers;

            if (key == Keys.Return && modifiers == Keys.None)
            {
                RaiseShortcut(AIRequestShortcut.Send);
                return true;
            }

            if (key == Keys.Return && modifiers == Keys.Alt)
            {
                RaiseShortcut(AIRequestShortcut.NewLine);
                return true;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void RaiseShortcut(AIRequestShortcut shortcut)
        {
            // The local copy keeps an unsubscribe between the null check and the call from
            // invoking null.
            EventHandler<AIRequestShortcutEventArgs> handler = ShortcutRequested;
            if (handler != null) handler(this, new AIRequestShortcutEventArgs(shortcut));
        }
    }

    public sealed class AIRequestShortcutEventArgs : EventArgs
    {
        public AIRequestShortcutEventArgs(AIRequestShortcut shortcut)
        {
            Shortcut = shortcut;
        }

        public AIRequestShortcut Shortcut { get; private set; }
    }
}
