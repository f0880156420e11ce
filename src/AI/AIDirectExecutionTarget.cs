/*
 * Holds one target of a direct execution request: the values read from snake_case JSON, plus
 * fields marked JsonIgnore that never enter or leave JSON, such as resolved object ids and
 * operation codes. Normalize cleans the parsed values in place. It uses the target's position in
 * its list to make a missing id. On its first call it keeps a JSON snapshot of the values as they
 * were before cleanup. Clone builds a copy with new lists and dictionaries, and calls Clone or
 * DeepClone on each nested reference, value field and JSON tree, so the copy shares none of these
 * with the original.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElveBex.AI
{
    public sealed class AIDirectExecutionTarget
    {
        [JsonProperty("target_id")]
        public string TargetId { get; set; }

        [JsonProperty("action")]
        public string Action { get; set; }

        [JsonIgnore]
        public string SemanticAction { get; set; }

        [JsonProperty("object_type")]
        public string ObjectType { get; set; }

        [JsonProperty("object_name")]
        public string ObjectName { get; set; }

        [JsonProperty("formula_ident")]
        public string FormulaIdent { get; set; }

        [JsonProperty("dictionary_ref")]
        public AIDirectObjectReference DictionaryRef { get; set; }

        /// <summary>
        /// Keys compare case-insensitively. Normalize rebuilds this dictionary, so any comparer a
        /// deserializer put here is replaced by OrdinalIgnoreCase.
        /// </summary>
        [JsonProperty("object_refs")]
        public Dictionary<string, AIDirectObjectReference> ObjectRefs { get; set; } = new Dictionary<string, AIDirectObjectReference>(StringComparer.OrdinalIgnoreCase);

        [JsonProperty("value_fields")]
        public List<AIDirectValueField> ValueFields { get; set; } = new List<AIDirectValueField>();

        [JsonProperty("changes")]
        public JObject Changes { get; set; }

        [JsonProperty("parent_target_id")]
        public string ParentTargetId { get; set; }

        /// <summary>
        /// Not in JSON and left alone by Normalize; only Clone copies it, into a new list.
        /// </summary>
        [JsonIgnore]
        public List<string> DependsOnTargetIds { get; set; } = new List<string>();

        [JsonProperty("parent_object_type")]
        public string ParentObjectType { get; set; }

        [JsonProperty("parent_object_name")]
        public string ParentObjectName { get; set; }

        [JsonProperty("target_source")]
        public string TargetSource { get; set; }

        [JsonProperty("material_ref")]
        public string MaterialRef { get; set; }

        /// <summary>
        /// Filled by Normalize through JObject.FromObject, which honours JsonIgnore, so the
        /// snapshot holds only the JSON-mapped properties as they were before trimming.
        /// </summary>
        [JsonIgnore]
        public JObject SemanticSource { get; set; }

        [JsonIgnore]
        public string ResolvedObjectId { get; set; }

        [JsonIgnore]
        public string ResolvedOwnerObjectId { get; set; }

        [JsonIgnore]
        public string ResolvedParentObjectId { get; set; }

        [JsonIgnore]
        public string PhysicalObjectId { get; set; }

        [JsonIgnore]
        public List<string> PrimaryOperationCodes { get; set; } = new List<string>();

        [JsonIgnore]
        public string SelectedOperationCode { get; set; }

        [JsonIgnore]
        public string NameFollowUpOperationCode { get; set; }

        [JsonIgnore]
        public List<string> AdditionalOperationCodes { get; set; } = new List<string>();

        [JsonIgnore]
        public JArray ReferenceResolutionHints { get; set; } = new JArray();

        public void Normalize(int index)
        {
            // Runs before any cleanup, so the snapshot keeps the raw values. Later calls see a
            // non-null value and keep the first snapshot.
            if (SemanticSource == null) SemanticSource = JObject.FromObject(this);
            // Missing ids come from the one-based position, for example index 0 gives "t1" and
            // index 4 gives "t5". Two targets can end up with the same id if one was given an
            // explicit id such as "t2".
            TargetId = string.IsNullOrWhiteSpace(TargetId) ? "t" + (index + 1) : TargetId.Trim();
            // The action's cleanup is left to AIDirectActionCatalog; its result is stored as
            // returned.
            Action = AIDirectActionCatalog.Normalize(Action);
            ObjectType = string.IsNullOrWhiteSpace(ObjectType) ? null : ObjectType.Trim();
            ObjectName = string.IsNullOrWhiteSpace(ObjectName) ? null : ObjectName.Trim();
            FormulaIdent = string.IsNullOrWhiteSpace(FormulaIdent) ? null : FormulaIdent.Trim();
            if (DictionaryRef != null)
            {
                DictionaryRef.Normalize();
                // A dictionary reference that still has no identity after normalizing is dropped,
                // so later code sees either null or a usable reference.
                if (!DictionaryRef.HasIdentity) DictionaryRef = null;
            }
            // A JSON null here would make the rebuild below throw, so it is replaced with an empty
            // dictionary first.
            if (ObjectRefs == null) ObjectRefs = new Dictionary<string, AIDirectObjectReference>(StringComparer.OrdinalIgnoreCase);
            // Drops blank keys and null values, normalizes each reference, drops those without
            // identity, then merges keys that differ only after trimming. The source is already
            // case-insensitive, so only whitespace can create duplicates. For example "Owner" and
            // "owner " both survive into one group keyed "Owner" (the first spelling seen,
            // trimmed), and the value enumerated last wins.
            ObjectRefs = ObjectRefs.Where(pair => !string.IsNullOrWhiteSpace(pair.Key) && pair.Value != null).Select(pair =>
            {
                // The reference is normalized in place, so any other holder of the same object
                // sees the change.
                pair.Value.Normalize(); return pair;
            }).Where(pair => pair.Value.HasIdentity).GroupBy(pair => pair.Key.Trim(), StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.Last().Value, StringComparer.OrdinalIgnoreCase);
            // A null list becomes empty, and null items are removed. Any field that has no
            // AttributeRef after its own Normalize is dropped.
            ValueFields = (ValueFields ?? new List<AIDirectValueField>()).Where(item => item != null).Select(item => { item.Normalize(); return item; }).Where(item => item.AttributeRef != null).ToList();
            // An empty changes object is treated the same as no changes.
            if (Changes != null && !Changes.Properties().Any()) Changes = null;
            ParentTargetId = string.IsNullOrWhiteSpace(ParentTargetId) ? null : ParentTargetId.Trim();
            ParentObjectType = string.IsNullOrWhiteSpace(ParentObjectType) ? null : ParentObjectType.Trim();
            ParentObjectName = string.IsNullOrWhiteSpace(ParentObjectName) ? null : ParentObjectName.Trim();
            // Computed before MaterialRef is trimmed, but IsNullOrWhiteSpace gives the same answer
            // either way. For example, a blank TargetSource with MaterialRef "m1" gives
            // "material", and both blank gives "user_request". An explicit " Material " becomes
            // "material".
            TargetSource = string.IsNullOrWhiteSpace(TargetSource) ? (string.IsNullOrWhiteSpace(MaterialRef) ? "user_request" : "material") : TargetSource.Trim().ToLowerInvariant();
            MaterialRef = string.IsNullOrWhiteSpace(MaterialRef) ? null : MaterialRef.Trim();
        }

        /// <summary>
        /// Strings are shared, since they are immutable. Null collections become empty ones, while
        /// DictionaryRef, Changes and SemanticSource stay null when null. Null values in ObjectRefs
        /// are kept as null, but null items in ValueFields are removed.
        /// </summary>
        public AIDirectExecutionTarget Clone()
        {
            return new AIDirectExecutionTarget
            {
                TargetId = TargetId,
                Action = Action,
                SemanticAction = SemanticAction,
                ObjectType = ObjectType,
                ObjectName = ObjectName,
                FormulaIdent = FormulaIdent,
                DictionaryRef = DictionaryRef == null ? null : DictionaryRef.Clone(),
                ObjectRefs = ObjectRefs == null ? new Dictionary<string, AIDirectObjectReference>(StringComparer.OrdinalIgnoreCase) : ObjectRefs.ToDictionary(pair => pair.Key, pair => pair.Value == null ? null : pair.Value.Clone(), StringComparer.OrdinalIgnoreCase),
                ValueFields = ValueFields == null ? new List<AIDirectValueField>() : ValueFields.Where(item => item != null).Select(item => item.Clone()).ToList(),
                Changes = Changes == null ? null : (JObject)Changes.DeepClone(),
                ParentTargetId = ParentTargetId,
                DependsOnTargetIds = DependsOnTargetIds == null ? new List<string>() : DependsOnTargetIds.ToList(),
                ParentObjectType = ParentObjectType,
                ParentObjectName = ParentObjectName,
                TargetSource = TargetSource,
                MaterialRef = MaterialRef,
                SemanticSource = SemanticSource == null ? null : (JObject)SemanticSource.DeepClone(),
                ResolvedObjectId = ResolvedObjectId,
                ResolvedOwnerObjectId = ResolvedOwnerObjectId,
                ResolvedParentObjectId = ResolvedParentObjectId,
                PhysicalObjectId = PhysicalObjectId,
                PrimaryOperationCodes = PrimaryOperationCodes == null ? new List<string>() : PrimaryOperationCodes.ToList(),
                SelectedOperationCode = SelectedOperationCode,
                NameFollowUpOperationCode = NameFollowUpOperationCode,
                AdditionalOperationCodes = AdditionalOperationCodes == null ? new List<string>() : AdditionalOperationCodes.ToList(),
                ReferenceResolutionHints = ReferenceResolutionHints == null ? new JArray() : (JArray)ReferenceResolutionHints.DeepClone()
            };
        }
    }
}
