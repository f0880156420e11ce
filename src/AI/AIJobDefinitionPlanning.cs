/*
 * Describes a kind of design target as JSON mapped through Newtonsoft.Json attributes. The
 * description covers its default execution group, operation codes, identity mode, per-action
 * variants and rules for its parent. AIExecutionTargetDefinition owns a list of
 * AIExecutionTargetKindActionDefinition entries, and its only logic, GetTargetKindAction, picks
 * one of them by action name.
 */
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElveBex.AI
{
    /// <summary>
    /// One action a target kind supports, with operation codes of its own.
    /// </summary>
    public sealed class AIExecutionTargetKindActionDefinition
    {
        [JsonProperty("action")]
        public string Action { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        /// <summary>
        /// Starts as an empty list. Without NullValueHandling.Ignore, a JSON null can still set it
        /// to null.
        /// </summary>
        [JsonProperty("operation_codes")]
        public List<string> OperationCodes { get; set; } = new List<string>();
    }

    /// <summary>
    /// Проектная цель независимо от будущей причины изменения.
    /// </summary>
    public sealed class AIExecutionTargetDefinition
    {
        [JsonProperty("target_kind")]
        public string TargetKind { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("default_group")]
        public string DefaultGroupId { get; set; }

        [JsonProperty("operation_codes")]
        public List<string> OperationCodes { get; set; } = new List<string>();

        [JsonProperty("identity_mode")]
        public string IdentityMode { get; set; }

        [JsonProperty("target_kind_actions")]
        public List<AIExecutionTargetKindActionDefinition> TargetKindActions { get; set; } = new List<AIExecutionTargetKindActionDefinition>();

        /// <summary>
        /// Returns null for a blank action or when nothing matches. The action is trimmed and
        /// compared ignoring case, so "Create " finds an entry "create". A null list or null
        /// entries are skipped.
        /// </summary>
        public AIExecutionTargetKindActionDefinition GetTargetKindAction(string action)
        {
            if (string.IsNullOrWhiteSpace(action))
                return null;
            return (TargetKindActions ?? new List<AIExecutionTargetKindActionDefinition>())
                .FirstOrDefault(item => item != null && string.Equals(item.Action, action.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// With NullValueHandling.Ignore, a null GnType is left out when writing, and a JSON null
        /// is skipped when reading.
        /// </summary>
        [JsonProperty("gn_type", NullValueHandling = NullValueHandling.Ignore)]
        public int? GnType { get; set; }

        /// <summary>
        /// Has no null handling and no initializer, so it is false when the JSON omits it.
        /// </summary>
        [JsonProperty("design_core_allowed")]
        public bool DesignCoreAllowed { get; set; }

        /// <summary>
        /// Because nulls are ignored on read, a JSON null leaves these lists at their empty
        /// defaults, unlike OperationCodes and TargetKindActions.
        /// </summary>
        [JsonProperty("read_section_hints", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> ReadSectionHints { get; set; } = new List<string>();

        [JsonProperty("design_completion_stages", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> DesignCompletionStages { get; set; } = new List<string>();

        /// <summary>
        /// Nullable, so "not given" stays distinct from an explicit false.
        /// </summary>
        [JsonProperty("parent_required", NullValueHandling = NullValueHandling.Ignore)]
        public bool? ParentRequired { get; set; }

        [JsonProperty("allowed_parent_target_kinds", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> AllowedParentTargetKinds { get; set; } = new List<string>();

        [JsonProperty("allowed_parent_gn_types", NullValueHandling = NullValueHandling.Ignore)]
        public List<int> AllowedParentGnTypes { get; set; } = new List<int>();

        [JsonProperty("parent_rule", NullValueHandling = NullValueHandling.Ignore)]
        public string ParentRule { get; set; }
    }
}
