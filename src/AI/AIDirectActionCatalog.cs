/*
 * Defines the fixed set of semantic action codes and turns free-form action text into one of them.
 * Normalize lowercases and trims the input, keeps only the part after the last colon, and folds a
 * few aliases onto edit_properties or other. Any other value comes back unchanged. IsKnown runs
 * Normalize and then checks the result against GetAll.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElveBex.AI
{
    /// <summary>
    /// Canonical semantic action codes accepted by the execution-plan and action-card UI.
    /// They describe user intent, not runtime method names.
    /// </summary>
    public static class AIDirectActionCatalog
    {
        /// <summary>
        /// Every code is lowercase, so Normalize's lowercased output can be compared with ==
        /// directly.
        /// </summary>
        public const string Create = "create";
        public const string Edit = "edit";
        public const string Delete = "delete";
        public const string EditProperties = "edit_properties";
        public const string Move = "move";
        public const string Copy = "copy";
        public const string Run = "run";
        public const string Configure = "configure";
        public const string Other = "other";
        /// <summary>
        /// Builds a new list on each call, so callers may change it without affecting the catalog.
        /// </summary>
        public static List<string> GetAll()
        {
            return new List<string>
            {
                Create,
                Edit,
                Delete,
                EditProperties,
                Move,
                Copy,
                Run,
                Configure,
                Other
            };
        }

        public static bool IsKnown(string action)
        {
            // Normalize runs first, so prefixed or aliased input counts as known. For example,
            // "Area:Save" becomes "other". Null or blank input normalizes to null and is not
            // known.
            string normalized = Normalize(action);
            return GetAll()
                .Contains(normalized, StringComparer.OrdinalIgnoreCase);
        }

        public static string Normalize(string action)
        {
            if (string.IsNullOrWhiteSpace(action)) return null;

            string value = action.Trim().ToLowerInvariant();
            // For example, "object:Edit" gives "edit". With a trailing colon, as in "edit:",
            // colonIndex + 1 equals Length, so the whole string is kept, colon included.
            int colonIndex = value.LastIndexOf(':');
            if (colonIndex >= 0 && colonIndex + 1 < value.Length)
                value = value.Substring(colonIndex + 1).Trim();

            if (value == "properties" || value == "editproperties" || value == "edit-property" || value == EditProperties)
                return EditProperties;
            // These runtime verbs have no semantic code of their own and collapse into Other.
            if (value == "execute" || value == "open" || value == "save" || value == "close" || value == "sync")
                return Other;
            if (value == Create) return Create;
            if (value == Edit) return Edit;
            if (value == Delete) return Delete;
            if (value == Move) return Move;
            if (value == Copy) return Copy;
            if (value == Run) return Run;
            if (value == Configure) return Configure;
            if (value == Other) return Other;

            // Unrecognized values come back lowercased and trimmed rather than null, so callers
            // must use IsKnown to reject them.
            return value;
        }
    }
}
