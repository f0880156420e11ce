namespace ElveBex.AI
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    using Newtonsoft.Json.Linq;

    public sealed partial class AIModelOperationTools
    {
        private static JArray BuildDesignValidationCorrectionContext(
            JToken structuredRoot,
            IEnumerable<AIValidationIssue> issues,
            string rootPrefix)
        {
            var context = new JArray();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (AIValidationIssue issue in issues ?? Enumerable.Empty<AIValidationIssue>())
            {
                if (issue == null)
                {
                    continue;
                }

                var pointer = issue.JsonPointer ?? string.Empty;
                if (!seen.Add(pointer + "|" + (issue.Code ?? string.Empty)))
                {
                    continue;
                }

                var relativePointer = pointer;
                if (!string.IsNullOrWhiteSpace(rootPrefix) &&
                    relativePointer.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    relativePointer = relativePointer.Substring(rootPrefix.Length);
                }

                var parentPointer = relativePointer;
                if (!string.IsNullOrWhiteSpace(parentPointer) && parentPointer != "/")
                {
                    var slash = parentPointer.LastIndexOf('/');
                    parentPointer = slash <= 0 ? "/" : parentPointer.Substring(0, slash);
                }

                JToken affected = null;
                JToken currentValue = null;
                if (structuredRoot != null)
                {
                    if (!string.IsNullOrWhiteSpace(relativePointer) && relativePointer != "/")
                    {
                        TryResolveScopeExecutionPlanPointer(structuredRoot, relativePointer, out currentValue, out _);
                    }

                    if (string.IsNullOrWhiteSpace(parentPointer) || parentPointer == "/")
                    {
                        affected = structuredRoot;
                    }
                    else
                    {
                        TryResolveScopeExecutionPlanPointer(structuredRoot, parentPointer, out affected, out _);
                    }
                }

                if (affected != null && ReferenceEquals(affected, structuredRoot))
                {
                    affected = null;
                }

                context.Add(new JObject
                {
                    ["issue_id"] = issue.IssueId,
                    ["json_pointer"] = pointer,
                    ["current_value"] = currentValue?.DeepClone() ?? (issue.Received != null ? new JValue(issue.Received) : JValue.CreateNull()),
                    ["affected_fragment_pointer"] = string.IsNullOrWhiteSpace(parentPointer) ? null : parentPointer,
                    ["affected_fragment"] = affected == null ? (JToken)JValue.CreateNull() : affected.DeepClone(),
                    ["candidate_count"] = issue.CandidateCount.HasValue ? new JValue(issue.CandidateCount.Value) : JValue.CreateNull(),
                    ["candidates"] = issue.Candidates == null ? new JArray() : JArray.FromObject(issue.Candidates),
                    ["required_tool"] = string.IsNullOrWhiteSpace(issue.RequiredTool) ? JValue.CreateNull() : new JValue(issue.RequiredTool),
                    ["required_tool_arguments"] = issue.RequiredToolArguments == null ? JValue.CreateNull() : issue.RequiredToolArguments.DeepClone(),
                    ["usages"] = issue.Usages == null ? new JArray() : new JArray(issue.Usages),
                    ["instruction"] = string.IsNullOrWhiteSpace(issue.Instruction) ? JValue.CreateNull() : new JValue(issue.Instruction)
                });
            }

            return context;
        }

        private static List<string> CollapseCascadingDesignValidationErrors(IEnumerable<string> messages)
        {
            var result = (messages ?? Enumerable.Empty<string>())
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            bool selectionRootMismatch = result.Any(item =>
                item.IndexOf("selection_requirements", StringComparison.OrdinalIgnoreCase) >= 0 &&
                (item.IndexOf("без requirement_ref", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 item.IndexOf("только объекты", StringComparison.OrdinalIgnoreCase) >= 0));

            bool hierarchyRootMismatch = result.Any(item =>
                item.IndexOf("hierarchy_requirements", StringComparison.OrdinalIgnoreCase) >= 0 &&
                (item.IndexOf("без requirement_ref", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 item.IndexOf("только объекты", StringComparison.OrdinalIgnoreCase) >= 0));

            if (selectionRootMismatch)
            {
                result = result.Where(item => item.IndexOf("selection_requirement_ref", StringComparison.OrdinalIgnoreCase) < 0 ||
                    (item.IndexOf("неизвест", StringComparison.OrdinalIgnoreCase) < 0 &&
                     item.IndexOf("не найден", StringComparison.OrdinalIgnoreCase) < 0)).ToList();
            }

            if (hierarchyRootMismatch)
            {
                result = result.Where(item => item.IndexOf("hierarchy_requirement_ref", StringComparison.OrdinalIgnoreCase) < 0 ||
                    (item.IndexOf("неизвест", StringComparison.OrdinalIgnoreCase) < 0 &&
                     item.IndexOf("не найден", StringComparison.OrdinalIgnoreCase) < 0)).ToList();
            }

            return result;
        }

        private static void EnrichDesignMaterializationIssues(JObject stageOutput, IList<AIValidationIssue> issues)
        {
            if (stageOutput == null || issues == null)
            {
                return;
            }

            var plannedObjects = stageOutput["planned_objects"] as JArray ?? new JArray();
            var plannedByRef = plannedObjects
                .OfType<JObject>()
                .Where(item => !string.IsNullOrWhiteSpace(item.Value<string>("object_ref")))
                .GroupBy(item => item.Value<string>("object_ref"), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

            var referenceByRequirement = new Regex(
                @"Dictionary '(?<owner>[^']+)' requirement_ref='(?<requirement>[^']+)' не материализован planned_object типа (?<types>[^ ]+) через design_details\.(?<field>[A-Za-z0-9_]+)",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            var areaFormulaByFillMethod = new Regex(
                @"AreaMeasure '(?<measure>[^']+)' fill_method '(?<fillMethod>[^']+)' formula требует planned AreaMeasureFormula",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            var areaLoadByFillMethod = new Regex(
                @"AreaMeasure '(?<measure>[^']+)' fill_method '(?<fillMethod>[^']+)' load должен быть покрыт", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            foreach (AIValidationIssue issue in issues.Where(item => item != null))
            {
                string searchText = (issue.Message ?? string.Empty) + " " + (issue.Instruction ?? string.Empty);
                Match referenceMatch = referenceByRequirement.Match(searchText);
                if (referenceMatch.Success)
                {
                    string owner = referenceMatch.Groups["owner"].Value;
                    string requirementRef = referenceMatch.Groups["requirement"].Value;
                    var expectedTypes = new HashSet<string>(
                        referenceMatch.Groups["types"].Value.Split('/'),
                        StringComparer.OrdinalIgnoreCase);
                    string referenceField = referenceMatch.Groups["field"].Value;

                    JObject materializer = plannedObjects.OfType<JObject>().FirstOrDefault(candidate =>
                    {
                        var type = AIScopeObjectTypeCatalog.NormalizeKnownType(candidate.Value<string>("object_type"));
                        var details = candidate["design_details"] as JObject;
                        return expectedTypes.Contains(type) &&
                               string.Equals(details?.Value<string>(referenceField), requirementRef, StringComparison.OrdinalIgnoreCase);
                    });
                    if (materializer != null)
                    {
                        int materializerIndex = plannedObjects.IndexOf(materializer);
                        issue.JsonPointer = "/stage_output/planned_objects/" + materializerIndex + "/related_object_refs";
                        issue.RequiredValueKind = "owner_binding";
                        issue.ResolutionType = "manual_correction";
                        issue.RequiredToolArguments = new JObject
                        {
                            ["materializer_index"] = materializerIndex,
                            ["materializer_ref"] = materializer.Value<string>("object_ref"),
                            ["owner_ref"] = owner,
                            ["requirement_ref"] = requirementRef,
                            ["current_fragment"] = materializer.DeepClone()
                        };
                        issue.Instruction = "Materializer requirement уже найден; проблема только в однозначной owner-связи. Используй переданный current_fragment/patch_index, весь planned_objects не читай.";
                        continue;
                    }

                    string expectedType = null;
                    if (plannedByRef.TryGetValue(owner, out JObject ownerObject))
                    {
                        var ownerType = AIScopeObjectTypeCatalog.NormalizeKnownType(ownerObject.Value<string>("object_type"));
                        if (expectedTypes.Contains("SystemHierarchy") &&
                            string.Equals(ownerType, "SystemDictionary", StringComparison.OrdinalIgnoreCase))
                        {
                            expectedType = "SystemHierarchy";
                        }
                        else if (expectedTypes.Contains("UserHierarchy") &&
                                 (string.Equals(ownerType, "UserDictionary", StringComparison.OrdinalIgnoreCase) ||
                                  string.Equals(ownerType, "UserDictionaryAlias", StringComparison.OrdinalIgnoreCase)))
                        {
                            expectedType = "UserHierarchy";
                        }
                    }
                    if (string.IsNullOrWhiteSpace(expectedType) && expectedTypes.Count == 1)
                    {
                        expectedType = expectedTypes.First();
                    }

                    issue.JsonPointer = "/stage_output/planned_objects";
                    issue.RequiredValueKind = "planned_object";
                    issue.ResolutionType = "materialization_required";
                    issue.RequiredToolArguments = new JObject
                    {
                        ["compact_template"] = new JObject
                        {
                            ["object_type"] = string.IsNullOrWhiteSpace(expectedType) ? (JToken)JValue.CreateNull() : expectedType,
                            ["action"] = "create|reuse",
                            ["parent_ref"] = owner,
                            ["design_details"] = new JObject
                            {
                                [referenceField] = requirementRef
                            }
                        },
                        ["owner_ref"] = owner,
                        ["requirement_ref"] = requirementRef
                    };
                    issue.Instruction = "Materializer отсутствует; compact_template уже передан. Не перечитывай planned_objects целиком.";
                    continue;
                }

                Match areaFormulaMatch = areaFormulaByFillMethod.Match(searchText);
                Match areaLoadMatch = areaLoadByFillMethod.Match(searchText);
                if (!areaFormulaMatch.Success && !areaLoadMatch.Success)
                {
                    continue;
                }

                Match match = areaFormulaMatch.Success ? areaFormulaMatch : areaLoadMatch;
                string measure = match.Groups["measure"].Value;
                string fillMethod = match.Groups["fillMethod"].Value;
                plannedByRef.TryGetValue(measure, out JObject measureObject);
                string ownerRef = measureObject?.Value<string>("parent_ref");
                var objectType = areaFormulaMatch.Success ? "AreaMeasureFormula" : "Task";
                var measureDetails = new JObject
                {
                    ["fill_method_ref"] = fillMethod,
                    ["target_measure_ref"] = measure
                };
                var template = new JObject
                {
                    ["object_type"] = objectType,
                    ["action"] = "create",
                    ["parent_ref"] = areaFormulaMatch.Success ? ownerRef : null,
                    ["related_object_refs"] = new JArray(measure),
                    ["design_details"] = measureDetails
                };
                issue.ResolutionType = "materialization_required";
                issue.RequiredValueKind = "planned_object";
                issue.RequiredToolArguments = new JObject
                {
                    ["compact_template"] = template,
                    ["measure_ref"] = measure,
                    ["fill_method_ref"] = fillMethod,
                    ["note"] = areaFormulaMatch.Success
                        ? "Заполни только semantic formula details, уже определенные DESIGN; не перечитывай полный draft."
                        : "Используй design-time source текущего fill_method; неизвестный source должен быть blocked, а не уточняться на execution."
                };
                issue.Instruction = (issue.Instruction ?? issue.Message ?? string.Empty) + " compact_template уже передан в required_tool_arguments; /planned_objects целиком не читай.";
            }
        }

        private static string ConvertValidationFieldToJsonPointer(string field)
        {
            if (string.IsNullOrWhiteSpace(field))
            {
                return string.Empty;
            }

            var normalized = field.Trim();
            if (normalized.StartsWith("/", StringComparison.Ordinal))
            {
                return normalized;
            }

            if (normalized.StartsWith("execution_plan.", StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized.Substring("execution_plan.".Length);
            }

            if (normalized.StartsWith("task_definition.", StringComparison.OrdinalIgnoreCase))
            {
                normalized = "design_basis.task_definition." + normalized.Substring("task_definition.".Length);
            }

            normalized = Regex.Replace(normalized, @"\[(\d+)\]", ".$1");
            var parts = normalized.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return string.Empty;
            }

            return "/" + string.Join("/", parts.Select(EscapeJsonPointerSegment));
        }

        private static string EscapeJsonPointerSegment(string value)
        {
            return (value ?? string.Empty).Replace("~", "~0").Replace("/", "~1");
        }

        private static string ResolveDesignPlanValidationJsonPointer(JObject executionPlan, string field, string message)
        {
            if (!string.IsNullOrWhiteSpace(field))
            {
                return ConvertValidationFieldToJsonPointer(field);
            }

            var source = message ?? string.Empty;
            var plannedIndexMatch = Regex.Match(source, @"planned_objects\[(\d+)\](?:\.([A-Za-z0-9_\.]+))?", RegexOptions.IgnoreCase);
            if (plannedIndexMatch.Success)
            {
                var index = plannedIndexMatch.Groups[1].Value;
                var child = plannedIndexMatch.Groups[2].Success
                    ? "/" + string.Join("/", plannedIndexMatch.Groups[2].Value.Split(new[] { '.' }).Select(EscapeJsonPointerSegment))
                    : string.Empty;
                return "/planned_objects/" + index + child;
            }

            var taskDefinitionMatch = Regex.Match(source, @"task_definition\.([A-Za-z0-9_]+)(?:\[(\d+)\])?(?:\.([A-Za-z0-9_\.]+))?", RegexOptions.IgnoreCase);
            if (taskDefinitionMatch.Success)
            {
                var path = "/design_basis/task_definition/" + EscapeJsonPointerSegment(taskDefinitionMatch.Groups[1].Value);
                if (taskDefinitionMatch.Groups[2].Success)
                {
                    path += "/" + taskDefinitionMatch.Groups[2].Value;
                }
                if (taskDefinitionMatch.Groups[3].Success)
                {
                    path += "/" + string.Join("/", taskDefinitionMatch.Groups[3].Value.Split(new[] { '.' }).Select(EscapeJsonPointerSegment));
                }
                return path;
            }

            var plannedObjects = executionPlan == null ? null : executionPlan["planned_objects"] as JArray;
            var objectRefMatch = Regex.Match(source, @"(?:Dictionary|AreaMeasure|Area|WorkbookWithDic|WorksheetWithDic)\s+'([^']+)'", RegexOptions.IgnoreCase);
            if (objectRefMatch.Success && plannedObjects != null)
            {
                var expectedObjectRef = objectRefMatch.Groups[1].Value;
                int index = -1;
                for (var i = 0; i < plannedObjects.Count; i++)
                {
                    var item = plannedObjects[i] as JObject;
                    if (item != null && string.Equals(item.Value<string>("object_ref"), expectedObjectRef, StringComparison.OrdinalIgnoreCase))
                    {
                        index = i;
                        break;
                    }
                }

                if (index >= 0)
                {
                    var plannedObject = plannedObjects[index] as JObject;
                    var details = plannedObject?["design_details"] as JObject;
                    var basePath = "/planned_objects/" + index;
                    var objectType = AIScopeObjectTypeCatalog.NormalizeKnownType(plannedObject?.Value<string>("object_type"));

                    if (string.Equals(objectType, "Area", StringComparison.OrdinalIgnoreCase))
                    {
                        var sliceMatch = Regex.Match(source, @"slice(?:_requirement)?(?:\s+dictionary_ref)?='([^']+)'", RegexOptions.IgnoreCase);
                        var expectedDictionaryRef = sliceMatch.Success ? sliceMatch.Groups[1].Value : null;
                        var slices = details?["slice_requirements"] as JArray;
                        int sliceIndex = -1;
                        if (!string.IsNullOrWhiteSpace(expectedDictionaryRef) && slices != null)
                        {
                            for (var i = 0; i < slices.Count; i++)
                            {
                                var item = slices[i] as JObject;
                                if (item != null && string.Equals(item.Value<string>("dictionary_ref"), expectedDictionaryRef, StringComparison.OrdinalIgnoreCase))
                                {
                                    sliceIndex = i;
                                    break;
                                }
                            }
                        }
                        if (sliceIndex >= 0)
                        {
                            var slicePath = basePath + "/design_details/slice_requirements/" + sliceIndex;
                            if (source.IndexOf("selection_requirement_refs", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                source.IndexOf("selection_requirement_ref", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                return slicePath + "/selection_requirement_refs";
                            }
                            if (source.IndexOf("source=", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                source.IndexOf(" source", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                return slicePath + "/source";
                            }
                            if (source.IndexOf("dictionary_ref", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                return slicePath + "/dictionary_ref";
                            }
                            return slicePath;
                        }
                        if (source.IndexOf("slice", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return basePath + "/design_details/slice_requirements";
                        }
                    }

                    if (string.Equals(objectType, "AreaMeasure", StringComparison.OrdinalIgnoreCase))
                    {
                        var fillMethodMatch = Regex.Match(source, @"fill_method\s+'([^']+)'", RegexOptions.IgnoreCase);
                        var expectedFillMethod = fillMethodMatch.Success ? fillMethodMatch.Groups[1].Value : null;
                        var fillMethods = details?["fill_methods"] as JArray;
                        int fillMethodIndex = -1;
                        if (!string.IsNullOrWhiteSpace(expectedFillMethod) && fillMethods != null)
                        {
                            for (var i = 0; i < fillMethods.Count; i++)
                            {
                                var item = fillMethods[i] as JObject;
                                if (item != null && string.Equals(item.Value<string>("method_ref"), expectedFillMethod, StringComparison.OrdinalIgnoreCase))
                                {
                                    fillMethodIndex = i;
                                    break;
                                }
                            }
                        }
                        if (fillMethodIndex >= 0)
                        {
                            var fillMethodPath = basePath + "/design_details/fill_methods/" + fillMethodIndex;
                            foreach (var suffix in new[]
                            {
                                "selection_requirement_refs",
                                "source_measure_ref",
                                "semantic_formula",
                                "semantic_aggregation",
                                "data_scope",
                                "method_ref",
                                "method"
                            })
                            {
                                if (source.IndexOf(suffix, StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    return fillMethodPath + "/" + suffix;
                                }
                            }
                            if (source.IndexOf("fact/plan", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                return fillMethodPath + "/selection_requirement_refs";
                            }
                            return fillMethodPath;
                        }
                        if (source.IndexOf("fill_method", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            source.IndexOf("fill_methods", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return basePath + "/design_details/fill_methods";
                        }
                    }

                    if (new[] { "UserDictionary", "SystemDictionary", "UserDictionaryAlias" }.Contains(objectType, StringComparer.OrdinalIgnoreCase))
                    {
                        foreach (var arrayName in new[] { "hierarchy_requirements", "selection_requirements" })
                        {
                            if (source.IndexOf(arrayName, StringComparison.OrdinalIgnoreCase) < 0)
                            {
                                continue;
                            }
                            var requirements = details?[arrayName] as JArray;
                            var requirementMatch = Regex.Match(source, @"requirement_ref='([^']+)'", RegexOptions.IgnoreCase);
                            if (requirementMatch.Success && requirements != null)
                            {
                                var expectedRequirementRef = requirementMatch.Groups[1].Value;
                                for (var i = 0; i < requirements.Count; i++)
                                {
                                    var item = requirements[i] as JObject;
                                    if (item != null && string.Equals(item.Value<string>("requirement_ref"), expectedRequirementRef, StringComparison.OrdinalIgnoreCase))
                                    {
                                        var itemPath = basePath + "/design_details/" + arrayName + "/" + i;
                                        if (source.IndexOf("semantic", StringComparison.OrdinalIgnoreCase) >= 0)
                                        {
                                            return itemPath + "/semantic";
                                        }
                                        return itemPath + "/requirement_ref";
                                    }
                                }
                            }
                            return basePath + "/design_details/" + arrayName;
                        }
                    }

                    foreach (var suffix in new[]
                    {
                        "aggregation_required",
                        "hierarchy_requirements",
                        "selection_requirements",
                        "slice_requirements",
                        "fill_methods",
                        "selection_requirement_ref",
                        "related_object_refs",
                        "parent_ref",
                        "parent_existing_object_code",
                        "existing_object_code",
                        "object_type",
                        "action",
                        "name"
                    })
                    {
                        if (source.IndexOf(suffix, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            if (suffix == "aggregation_required" ||
                                suffix == "hierarchy_requirements" ||
                                suffix == "selection_requirements" ||
                                suffix == "slice_requirements" ||
                                suffix == "fill_methods" ||
                                suffix == "selection_requirement_ref")
                            {
                                return basePath + "/design_details/" + suffix;
                            }
                            return basePath + "/" + suffix;
                        }
                    }
                    return basePath;
                }
            }

            var requirementRefMatch = Regex.Match(source, @"requirement_ref(?:=| должен быть уникальным[^']*)'?([^'\s\.]+)'?", RegexOptions.IgnoreCase);
            if (requirementRefMatch.Success && plannedObjects != null)
            {
                var expectedRequirementRef = requirementRefMatch.Groups[1].Value.Trim('\'', '"');
                var matches = new List<string>();
                for (var i = 0; i < plannedObjects.Count; i++)
                {
                    var details = (plannedObjects[i] as JObject)?["design_details"] as JObject;
                    if (details == null)
                    {
                        continue;
                    }

                    foreach (var arrayName in new[] { "hierarchy_requirements", "selection_requirements" })
                    {
                        var requirements = details[arrayName] as JArray;
                        if (requirements == null)
                        {
                            continue;
                        }
                        for (var j = 0; j < requirements.Count; j++)
                        {
                            var requirement = requirements[j] as JObject;
                            if (requirement != null &&
                                string.Equals(requirement.Value<string>("requirement_ref"), expectedRequirementRef, StringComparison.OrdinalIgnoreCase))
                            {
                                matches.Add("/planned_objects/" + i + "/design_details/" + arrayName + "/" + j + "/requirement_ref");
                            }
                        }
                    }
                }
                if (matches.Count > 0)
                {
                    return matches.Count > 1 ? matches[1] : matches[0];
                }
            }

            return string.Empty;
        }

    }
}
