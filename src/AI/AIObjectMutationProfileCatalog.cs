/*
 * Assigns each object type a mutation profile and uses it to turn a requested semantic action into
 * a runtime action the object actually offers. A profile records a kind, an optional default
 * mutator action, whether reuse is allowed, and which semantic actions may fall back to that
 * mutator. TryResolveRuntimeAction first looks for the requested action itself among the available
 * ones. Failing that, it substitutes the profile's default mutator. GetSemanticActions and
 * GetPlannedObjectSemanticActions are built on top of it. Types are canonicalized through
 * AIScopeObjectTypeCatalog before lookup, so a type unknown there has no profile.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElveBex.AI
{
    /// <summary>
    /// Database role of a metadata object type. It is independent from lifecycle:
    /// profiles do not generate create/delete/edit/configure actions.
    /// </summary>
    public static class AIObjectMutationProfileCatalog
    {
        /// <summary>
        /// Profile kinds. A known type missing from Profiles gets IndependentObject.
        /// </summary>
        public const string IndependentObject = "independent_object";
        public const string IndependentChildObject = "independent_child_object";
        public const string OwnerCollection = "owner_collection";
        public const string OwnerConfiguration = "owner_configuration";
        public const string ValueCollection = "value_collection";
        public const string GlobalStructure = "global_structure";

        /// <summary>
        /// One profile record. DefaultMutationAction may be null, and then no fallback is possible.
        /// </summary>
        private sealed class MutationProfileDefinition
        {
            public string Kind;
            public string DefaultMutationAction;
            public bool SupportsReuse;
            public HashSet<string> FallbackSemanticActions;

            public MutationProfileDefinition(
                string kind,
                string defaultMutationAction,
                bool supportsReuse,
                params string[] fallbackSemanticActions)
            {
                Kind = kind;
                DefaultMutationAction = defaultMutationAction;
                SupportsReuse = supportsReuse;
                // Compared case-insensitively. Calling the constructor with no fallback actions
                // leaves the set empty, so that profile can never use its default mutator.
                FallbackSemanticActions = new HashSet<string>(
                    fallbackSemanticActions ?? new string[0],
                    StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Every aggregate profile disallows reuse. It lets create, edit, delete, edit_properties
        /// and configure fall back to the given default action. Move, copy and run get no fallback.
        /// </summary>
        private static MutationProfileDefinition Aggregate(string kind, string defaultMutationAction)
        {
            return new MutationProfileDefinition(
                kind,
                defaultMutationAction,
                false,
                "create",
                "edit",
                "delete",
                "edit_properties",
                "configure");
        }

        /// <summary>
        /// Keyed by canonical type name, ignoring case. AreaMeasureFormula, AreaAxisFormatRule and
        /// SavedSelection have a null default action, so their actions resolve only by identity.
        /// SavedSelection is the one entry here that allows reuse.
        /// </summary>
        private static readonly Dictionary<string, MutationProfileDefinition> Profiles =
            new Dictionary<string, MutationProfileDefinition>(StringComparer.OrdinalIgnoreCase)
            {
                { "AreaMeasure", Aggregate(OwnerCollection, "edit") },
                { "AreaDictionary", Aggregate(OwnerCollection, AIDirectActionCatalog.Configure) },
                { "AreaSelection", Aggregate(OwnerConfiguration, "edit") },
                { "AreaDisplayedFields", Aggregate(OwnerCollection, "edit") },
                { "AreaFormatting", Aggregate(OwnerConfiguration, "edit") },
                { "AreaDictionaryFormat", Aggregate(OwnerConfiguration, AIDirectActionCatalog.Configure) },
                { "AreaMeasureDataFormat", Aggregate(OwnerConfiguration, AIDirectActionCatalog.Configure) },
                { "AreaMeasureFormula", new MutationProfileDefinition(IndependentChildObject, null, false) },
                { "AreaAxisFormatRule", new MutationProfileDefinition(IndependentChildObject, null, false) },
                { "SavedSelection", new MutationProfileDefinition(IndependentChildObject, null, true) },
                { "AreaMeasureFormulaSelection", Aggregate(OwnerConfiguration, AIDirectActionCatalog.Configure) },
                { "AreaMeasureFormulaHierarchyCalculation", Aggregate(OwnerConfiguration, AIDirectActionCatalog.Configure) },
                { "AreaMeasureHeader", Aggregate(OwnerConfiguration, AIDirectActionCatalog.Configure) },
                { "AreaVerticalAxisFilter", Aggregate(OwnerConfiguration, AIDirectActionCatalog.Configure) },
                { "AreaHorizontalAxisFilter", Aggregate(OwnerConfiguration, AIDirectActionCatalog.Configure) },
                { "DictionaryValue", Aggregate(ValueCollection, "edit") },
                { "CopyProfile", Aggregate(OwnerConfiguration, AIDirectActionCatalog.Configure) },
                { "ActionGroupSelection", Aggregate(OwnerConfiguration, AIDirectActionCatalog.Configure) },
                { "WorkbookWithDicSelection", Aggregate(OwnerConfiguration, AIDirectActionCatalog.Configure) },
                { "WorksheetWithDicSelection", Aggregate(OwnerConfiguration, AIDirectActionCatalog.Configure) },
                { "DBImportMapping", Aggregate(OwnerConfiguration, AIDirectActionCatalog.Configure) },
                { "DBExportMapping", Aggregate(OwnerConfiguration, AIDirectActionCatalog.Configure) },
                { "WebImportMapping", Aggregate(OwnerConfiguration, AIDirectActionCatalog.Configure) },
                { "WebExportMapping", Aggregate(OwnerConfiguration, AIDirectActionCatalog.Configure) },
                { "FileImportMapping", Aggregate(OwnerConfiguration, AIDirectActionCatalog.Configure) },
                { "FileExportMapping", Aggregate(OwnerConfiguration, AIDirectActionCatalog.Configure) },
                { "ExcelImportMapping", Aggregate(OwnerConfiguration, AIDirectActionCatalog.Configure) },
                { "PythonProgrammMapping", Aggregate(OwnerConfiguration, AIDirectActionCatalog.Configure) },
                { "DevelopmentVersionParameterValues", Aggregate(GlobalStructure, "edit") },
                { "VersionParameterStructure", Aggregate(GlobalStructure, "edit") }
            };

        private static MutationProfileDefinition GetDefinition(string objectType)
        {
            // Unknown or blank types normalize to null. The method then returns null, which the
            // public methods read as no kind, no reuse or a failed resolution.
            string canonical = AIScopeObjectTypeCatalog.NormalizeKnownType(objectType);
            if (string.IsNullOrWhiteSpace(canonical)) return null;

            MutationProfileDefinition definition;
            if (Profiles.TryGetValue(canonical, out definition))
                return definition;

            // Built fresh on each call. It has no default mutator, and reuse is allowed exactly
            // when the type may be a planned object.
            return new MutationProfileDefinition(
                IndependentObject,
                null,
                AIScopeObjectTypeCatalog.IsPlannedObjectAllowed(canonical));
        }

        public static string GetMutationKind(string objectType)
        {
            MutationProfileDefinition definition = GetDefinition(objectType);
            return definition == null ? null : definition.Kind;
        }

        public static bool SupportsReuse(string objectType)
        {
            MutationProfileDefinition definition = GetDefinition(objectType);
            return definition != null && definition.SupportsReuse;
        }

        /// <summary>
        /// True only when there is a profile, it has a non-blank default action, and the requested
        /// action is listed among its fallbacks.
        /// </summary>
        private static bool CanUseDefaultMutator(
            MutationProfileDefinition definition,
            string semanticAction)
        {
            return definition != null &&
                   !string.IsNullOrWhiteSpace(definition.DefaultMutationAction) &&
                   definition.FallbackSemanticActions.Contains(semanticAction);
        }

        /// <summary>
        /// Worked example: type AreaDictionary, available ["Configure", "open"], requested
        /// "delete". "open" normalizes to "other" and is dropped, leaving ["configure"]. "delete"
        /// is not there, but the aggregate profile lists delete as a fallback and its mutator
        /// "configure" is available. The result is runtimeAction "configure" with resolutionKind
        /// "mutation_profile".
        /// </summary>
        public static bool TryResolveRuntimeAction(
            string objectType,
            string semanticAction,
            IEnumerable<string> availableRuntimeActions,
            out string runtimeAction,
            out string resolutionKind)
        {
            runtimeAction = null;
            resolutionKind = null;

            string requested = AIDirectActionCatalog.Normalize(semanticAction);
            if (string.IsNullOrWhiteSpace(requested)) return false;

            // A null list counts as empty. Entries are normalized, unknown codes and "other" are
            // dropped, and duplicates are removed. Because "other" is never available and is in no
            // fallback set, a request for other never resolves.
            List<string> available = (availableRuntimeActions ?? Enumerable.Empty<string>())
                .Select(AIDirectActionCatalog.Normalize)
                .Where(action =>
                    AIDirectActionCatalog.IsKnown(action) &&
                    !string.Equals(action, AIDirectActionCatalog.Other, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The identity match does not consult the profile, so it succeeds even when objectType
            // is unknown.
            if (available.Contains(requested, StringComparer.OrdinalIgnoreCase))
            {
                runtimeAction = requested;
                resolutionKind = "identity";
                return true;
            }

            MutationProfileDefinition profile = GetDefinition(objectType);
            // Fails for unknown types, for profiles without a default action, and for requests
            // outside the fallback set.
            if (!CanUseDefaultMutator(profile, requested)) return false;

            string mutator = AIDirectActionCatalog.Normalize(profile.DefaultMutationAction);
            // The mutator must itself be offered. Otherwise the call fails rather than return an
            // action the object lacks.
            if (!available.Contains(mutator, StringComparer.OrdinalIgnoreCase)) return false;

            runtimeAction = mutator;
            resolutionKind = "mutation_profile";
            return true;
        }

        /// <summary>
        /// Ignores availability entirely. It returns the default mutator when the profile allows
        /// the fallback, and otherwise the normalized request, which may be an unknown code. It
        /// returns null for a blank action or an unknown type.
        /// </summary>
        public static string GetPreferredRuntimeAction(string objectType, string semanticAction)
        {
            string requested = AIDirectActionCatalog.Normalize(semanticAction);
            MutationProfileDefinition profile = GetDefinition(objectType);
            if (string.IsNullOrWhiteSpace(requested) || profile == null) return null;

            return CanUseDefaultMutator(profile, requested)
                ? AIDirectActionCatalog.Normalize(profile.DefaultMutationAction)
                : requested;
        }

        /// <summary>
        /// Tries each of the eight codes other than Other against the runtime list. It keeps those
        /// that resolve either by identity or through the profile, in catalog order.
        /// </summary>
        public static List<string> GetSemanticActions(
            string objectType,
            IEnumerable<string> runtimeActions)
        {
            List<string> actions = new List<string>();

            foreach (string candidate in new[]
            {
                AIDirectActionCatalog.Create,
                AIDirectActionCatalog.Edit,
                AIDirectActionCatalog.Delete,
                AIDirectActionCatalog.EditProperties,
                AIDirectActionCatalog.Move,
                AIDirectActionCatalog.Copy,
                AIDirectActionCatalog.Run,
                AIDirectActionCatalog.Configure
            })
            {
                string runtimeAction;
                string resolutionKind;
                if (TryResolveRuntimeAction(
                    objectType,
                    candidate,
                    runtimeActions,
                    out runtimeAction,
                    out resolutionKind))
                {
                    actions.Add(candidate);
                }
            }

            return actions
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        public static List<string> GetPlannedObjectSemanticActions(
            string objectType,
            IEnumerable<string> runtimeActions)
        {
            // Keeps the resolvable actions minus run, then adds "reuse" when the profile allows
            // it. For example, SavedSelection with runtime actions ["edit"] gives ["edit",
            // "reuse"].
            List<string> actions = GetSemanticActions(objectType, runtimeActions)
                .Where(action =>
                    !string.Equals(action, AIDirectActionCatalog.Run, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(action, AIDirectActionCatalog.Other, StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (SupportsReuse(objectType))
                actions.Add("reuse");

            return actions
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Checks only the action code, not what the object offers at runtime. objectType matters
        /// only for "reuse".
        /// </summary>
        public static bool IsPlannedObjectSemanticActionAllowed(string objectType, string action)
        {
            // "reuse" is not a direct action code, so it is handled before normalization. Only the
            // bare word, in any case, reaches this branch. Padded or prefixed forms normalize to
            // "reuse", which IsKnown then rejects.
            if (string.Equals(action, "reuse", StringComparison.OrdinalIgnoreCase))
                return SupportsReuse(objectType);

            string normalized = AIDirectActionCatalog.Normalize(action);
            return AIDirectActionCatalog.IsKnown(normalized) &&
                   !string.Equals(normalized, AIDirectActionCatalog.Run, StringComparison.OrdinalIgnoreCase) &&
                   !string.Equals(normalized, AIDirectActionCatalog.Other, StringComparison.OrdinalIgnoreCase);
        }
    }
}
