/*
 * Data shapes for a compact JSON snapshot of a model tree. A snapshot holds a version string, an
 * object count, a flat list of objects and a list of type schemas. Each object names its parent
 * through ParentId instead of nesting its children. Newtonsoft.Json maps every serialized property
 * to a snake_case key.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace ElveBex.AI
{
    /// <summary>
    /// Компактный снимок дерева модели: объекты и схемы их типов.
    /// </summary>
    public sealed class AICompactModelTreeSnapshot
    {
        [JsonProperty("version")]
        public string Version { get; set; }

        /// <summary>
        /// This is a separate field. Nothing here keeps it equal to Objects.Count, so whoever fills
        /// the snapshot must set both.
        /// </summary>
        [JsonProperty("object_count")]
        public int ObjectCount { get; set; }

        /// <summary>
        /// Starts as an empty list, so code that builds a snapshot can add objects without a null
        /// check.
        /// </summary>
        [JsonProperty("objects")]
        public List<AICompactModelTreeObject> Objects { get; set; } = new List<AICompactModelTreeObject>();

        [JsonProperty("type_schemas")]
        public List<AIModelObjectTypeSchema> TypeSchemas { get; set; } = new List<AIModelObjectTypeSchema>();
    }

    public sealed class AICompactModelTreeObject
    {
        [JsonProperty("object_id")]
        public string ObjectId { get; set; }

        [JsonProperty("gn_type")]
        public int GnType { get; set; }

        [JsonProperty("object_type")]
        public string ObjectType { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("full_name")]
        public string FullName { get; set; }

        [JsonProperty("formula_ident")]
        public string FormulaIdent { get; set; }

        /// <summary>
        /// The tree shape lives only in this link, because Objects itself is a flat list.
        /// </summary>
        [JsonProperty("parent_id")]
        public string ParentId { get; set; }

        [JsonProperty("sort_number")]
        public long SortNumber { get; set; }

        [JsonProperty("state")]
        public int State { get; set; }

        [JsonProperty("is_deleted")]
        public bool IsDeleted { get; set; }

        /// <summary>
        /// Derived from IsDeleted, giving "deleted" or "active". It is excluded from JSON, so it
        /// never appears in serialized output and deserialization cannot set it.
        /// </summary>
        [JsonIgnore]
        public string LifecycleState
        {
            get { return IsDeleted ? "deleted" : "active"; }
        }

        [JsonProperty("active_child_count")]
        public int ActiveChildCount { get; set; }

        /// <summary>
        /// Holds gn_type codes and is empty by default.
        /// </summary>
        [JsonProperty("allowed_child_gn_types")]
        public List<int> AllowedChildGnTypes { get; set; } = new List<int>();
    }
}
