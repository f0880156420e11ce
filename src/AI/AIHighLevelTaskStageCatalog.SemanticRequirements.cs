/*
 * Validates planned scope objects held as JObject data keyed by ref strings. One helper walks an
 * area's parent chain to see whether a dictionary-bearing ancestor declares a given
 * dictionary_ref. The other checks a semantic requirements array, adds each requirement_ref to a
 * caller-shared set and owner map, and appends Russian messages to a caller-supplied error list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElveBex.AI
{
    public static partial class AIHighLevelTaskStageCatalog
    {
        private static bool IsDictionaryProvidedByPlannedContainer(JObject area, string dictionaryRef, IDictionary<string, JObject> plannedByRef)
        {
            if (area == null || string.IsNullOrWhiteSpace(dictionaryRef) || plannedByRef == null)
                return false;

            string parentRef = area.Value<string>("parent_ref");
            // The visited set stops parent cycles: if A's parent is B and B's parent is A,
            // revisiting A ends the loop with false.
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (!string.IsNullOrWhiteSpace(parentRef) && visited.Add(parentRef))
            {
                JObject parent;
                // A dangling parent ref ends the search with false instead of skipping to a
                // further ancestor.
                if (!plannedByRef.TryGetValue(parentRef, out parent) || parent == null)
                    return false;

                // Only WorkbookWithDic or WorksheetWithDic parents can supply the dictionary;
                // other ancestors are passed through.
                string parentType = AIScopeObjectTypeCatalog.NormalizeKnownType(parent.Value<string>("object_type"));
                if (string.Equals(parentType, "WorkbookWithDic", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(parentType, "WorksheetWithDic", StringComparison.OrdinalIgnoreCase))
                {
                    var parentDetails = parent["design_details"] as JObject;
                    if (parentDetails != null
                        && string.Equals(
                            parentDetails.Value<string>("dictionary_ref"),
                            dictionaryRef,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }

                parentRef = parent.Value<string>("parent_ref");
            }

            return false;
        }

        /// <summary>
        /// knownRefs persists across calls, so uniqueness spans every array validated with the same
        /// set; ownerByRequirementRef may be null.
        /// </summary>
        private static void ValidateSemanticRequirements(
            string ownerRef,
            string fieldName,
            JArray requirements,
            ISet<string> knownRefs,
            IDictionary<string, string> ownerByRequirementRef,
            IList<string> errors)
        {
            if (requirements == null)
                return;

            foreach (JObject requirement in requirements.OfType<JObject>())
            {
                string requirementRef = requirement.Value<string>("requirement_ref");
                string semantic = requirement.Value<string>("semantic");
                // A duplicate keeps its first owner in the map, because the owner is recorded only
                // when Add succeeds.
                if (string.IsNullOrWhiteSpace(requirementRef))
                    errors.Add(ownerRef + "." + fieldName + " содержит requirement без requirement_ref.");
                else if (!knownRefs.Add(requirementRef))
                    errors.Add("semantic requirement_ref должен быть уникальным во всем Call 1: '" + requirementRef + "'.");
                else if (ownerByRequirementRef != null)
                    ownerByRequirementRef[requirementRef] = ownerRef;
                // Checked independently, so one requirement can yield two errors.
                if (string.IsNullOrWhiteSpace(semantic))
                    errors.Add(ownerRef + "." + fieldName + " requirement_ref='" + requirementRef + "' требует semantic-описание.");
            }

            // Non-object entries are skipped by the loop and reported once here.
            if (requirements.Count != requirements.OfType<JObject>().Count())
                errors.Add(ownerRef + "." + fieldName + " должен содержать только объекты {requirement_ref, semantic, ...}.");
        }
    }
}
