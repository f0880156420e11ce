/*
 * Holds plain data shapes for a knowledge base. There are settings with default limits of 6 and 8
 * results and 4500 characters, a catalog entry that JSON-serializes its two fields as "id" and
 * "name", and a concept record whose fields are all text except an integer sort order. Nothing
 * here has behavior; these classes only carry values between other code.
 */
using System.Data.Common;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using Npgsql;

namespace ElveBex.AI
{
    /// <summary>
    /// Every property is a settable auto-property, so callers may replace any default. Nothing in
    /// the class ties MaximumResultLimit to DefaultResultLimit or enforces a minimum.
    /// </summary>
    public sealed class AIKnowledgeBaseOptions
    {
        public string DatabasePath { get; set; }

        public int DefaultResultLimit { get; set; } = 6;
        public int MaximumResultLimit { get; set; } = 8;
        public int MaximumChunkCharacters { get; set; } = 4500;
        public string RequiredOperationRegistryVersion { get; set; }
    }

    public sealed class AIKnowledgeConceptCatalogEntry
    {
        /// <summary>
        /// The JsonProperty names decide the lowercase keys read or written by Newtonsoft.Json,
        /// whatever the C# property names are.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }

    public sealed class AIKnowledgeConcept
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Section { get; set; }
        public int SortOrder { get; set; }
        public string Aliases { get; set; }
        public string Short { get; set; }
        public string Description { get; set; }
        public string Principles { get; set; }
        public string Example { get; set; }
        public string Related { get; set; }
        public string NotConfuseWith { get; set; }
        public string Details { get; set; }
    }
}
