/*
 * Both properties are publicly settable, so handlers can flag cancellation and attach error text.
 */
using System;

namespace ElveBex.AI
{
    public sealed class AIRequestSubmittingEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
        public string ErrorText { get; set; }
    }
}
