using System;

namespace ElveBex.OthForms
{
    /// <summary>
    /// Carries the prompt that HelpForm built for the AI window when no prompt handler was given.
    /// </summary>
    public class HelpAiPromptEventArgs : EventArgs
    {
        public HelpAiPromptEventArgs(string prompt)
        {
            Prompt = prompt;
        }

        public string Prompt { get; private set; }
    }
}
