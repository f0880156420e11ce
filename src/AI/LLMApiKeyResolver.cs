/*
 * Reads an API key from an environment variable. It checks the process, user and machine scopes in
 * that order and returns the first non-blank value, trimmed. A blank name, or no value in any
 * scope, gives null.
 */
using System;

namespace ElveBex.AI
{
    /// <summary>
    /// Единственный допустимый источник штатных ключей.
    /// </summary>
    public static class LLMApiKeyResolver
    {
        public static string Resolve(string environmentVariableName)
        {
            string name = (environmentVariableName ?? string.Empty).Trim();
            if (name.Length == 0)
                return null;

            string value = TryGet(name, EnvironmentVariableTarget.Process);
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();

            value = TryGet(name, EnvironmentVariableTarget.User);
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();

            value = TryGet(name, EnvironmentVariableTarget.Machine);
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Any exception while reading a scope counts as an absent value, so the search moves on to
        /// the next scope.
        /// </summary>
        private static string TryGet(string name, EnvironmentVariableTarget target)
        {
            try { return Environment.GetEnvironmentVariable(name, target); }
            catch { return null; }
        }
    }
}
