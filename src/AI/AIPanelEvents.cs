/*
 * Event argument types that pair a panel with either its new visibility flag or its new window
 * mode, each set once by the constructor.
 */
using System;

namespace ElveBex.AI
{
    public sealed class AIPanelVisibilityEventArgs : EventArgs
    {
        public AIPanelVisibilityEventArgs(AI_Panel panel, bool visible)
        {
            Panel = panel;
            Visible = visible;
        }

        /// <summary>
        /// Private setters are assigned only in the constructor, so these values cannot change
        /// after construction.
        /// </summary>
        public AI_Panel Panel { get; private set; }
        public bool Visible { get; private set; }
    }

    public sealed class AIWindowModeChangedEventArgs : EventArgs
    {
        public AIWindowModeChangedEventArgs(AI_Panel panel, AIWindowMode mode)
        {
            Panel = panel;
            Mode = mode;
        }

        public AI_Panel Panel { get; private set; }
        public AIWindowMode Mode { get; private set; }
    }
}
