/*
 * Carries one submitted request's history entry, assigned once by the constructor and read-only
 * afterward.
 */
using System;

namespace ElveBex.AI
{
    public sealed class AIRequestSubmittedEventArgs : EventArgs
    {
        public AIRequestSubmittedEventArgs(AIPanelHistoryEntry entry)
        {
            Entry = entry;
        }

        public AIPanelHistoryEntry Entry { get; private set; }
    }
}
