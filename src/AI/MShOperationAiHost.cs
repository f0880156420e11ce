/*
 * Exposes the live model, its operation registry and the version parameters to an AI client
 * through the IAIModelOperationHost contract, and runs model operations on the client's behalf.
 * Read methods build compact, sorted descriptions of operations and of the object graph, and stamp
 * each with a content hash so the client can tell whether anything changed. Writes follow a set
 * order: Prepare checks role, target, rules and arguments and returns a prepared operation.
 * Execute re-checks the context and hands that operation to MShOperationManager, and
 * RefreshUserInterfaceAfterRequest then updates ModelPanel2 once per request. Every public method
 * reaches the model through the UI dispatcher, and role, registry, host and panel are fetched from
 * providers on each use rather than cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ElveBex.GeneralObjects;
using ElveBex.DraroTro;
using ElveBex.ZENVIVONavigator.GnDescription;
using ElveBex.ZENVIVORepModel;

namespace ElveBex.AI
{
    /// <summary>
    /// Адаптер AI-контракта к live-состоянию надстройки. Все прямые обращения
    /// к RepositoryDev и диалогам выполняются через UI-dispatcher.
    /// </summary>
    public sealed class MShOperationAiHost : IAIModelOperationHost
    {
        /// <summary>
        /// Read through GetRegistry on every use, so a reloaded registry is picked up; a null
        /// result makes the calling method throw InvalidOperationException.
        /// </summary>
        private readonly Func<MShOperationRegistry> registryProvider;
        /// <summary>
        /// Returns the live host object. Execute requires it to be non-null. GetGeneralObjects
        /// tries it as an MShFullModel when the add-in repository has no model, and the panel
        /// refresh tries it as a ModelPanel2 when no panel provider was given.
        /// </summary>
        private readonly Func<object> hostProvider;
        /// <summary>
        /// A non-blank result from this provider overrides any role passed by a caller; see
        /// GetEffectiveUserRole.
        /// </summary>
        private readonly Func<string> userRoleProvider;
        /// <summary>
        /// Every read of and change to model state is marshalled through this dispatcher, and the
        /// value returned by the lambda given to Invoke is returned to the caller.
        /// </summary>
        private readonly IAIUiThreadDispatcher uiDispatcher;
        /// <summary>
        /// Optional; when null, the panel refresh falls back to casting the host to ModelPanel2.
        /// </summary>
        private readonly Func<ModelPanel2> modelPanelProvider;

        /// <summary>
        /// The first four dependencies are mandatory and are checked at once, while the panel
        /// provider may be null. Providers are stored, not invoked, so each later call sees the
        /// registry, role and host that are current at that moment.
        /// </summary>
        public MShOperationAiHost(
            Func<MShOperationRegistry> registryProvider,
            Func<object> hostProvider,
            Func<string> userRoleProvider,
            IAIUiThreadDispatcher uiDispatcher,
            Func<ModelPanel2> modelPanelProvider = null)
        {
            this.registryProvider = registryProvider ?? throw new ArgumentNullException(nameof(registryProvider));
            this.hostProvider = hostProvider ?? throw new ArgumentNullException(nameof(hostProvider));
            this.userRoleProvider = userRoleProvider ?? throw new ArgumentNullException(nameof(userRoleProvider));
            this.uiDispatcher = uiDispatcher ?? throw new ArgumentNullException(nameof(uiDispatcher));
            this.modelPanelProvider = modelPanelProvider;
        }

        /// <summary>
        /// Builds the semantic catalog for one domain. administrationOperations true selects
        /// effective administrator operations and false selects model-development ones, and only
        /// operations that support direct AI execution and that the current role may run are kept.
        /// </summary>
        public AISemanticOperationCatalog GetSemanticOperationCatalog(bool administrationOperations)
            => uiDispatcher.Invoke(
                () =>
                {
                    // Passing null means only the provider's role counts; with a blank provider
                    // role no operation passes IsRoleAllowed and the catalog is empty.
                    var currentRole = GetEffectiveUserRole(null);
                    var operations = GetRegistry().GetAllOperations()
                        .Where(definition => definition != null &&
                                             IsEffectiveAdministratorOperation(definition) == administrationOperations &&
                                             definition.SupportsDirectAiExecution &&
                                             IsRoleAllowed(definition, currentRole))
                        .ToList();
                    // Lookup for follow-up resolution, built from the already filtered list, so a
                    // follow-up code is reported only when that operation is itself in this
                    // catalog. Codes that differ only in letter case collapse to the first
                    // definition seen.
                    var definitionsByCode = operations
                        .Where(definition => !string.IsNullOrWhiteSpace(definition.OperationCode))
                        .GroupBy(definition => definition.OperationCode, StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
                    var compactOperations = operations
                        .Select(definition =>
                        {
                            // For a create operation this yields the matching edit-description
                            // code when it is present, for example GnCreate_4 gives
                            // GnEditDescription_4. For every other operation it is null and no
                            // follow-up name is set.
                            var nameFollowUpCode = GetRequiredNameFollowUpOperationCode(definition.OperationCode, definitionsByCode);
                            MShOperationDefinition nameFollowUpDefinition = null;
                            if (!string.IsNullOrWhiteSpace(nameFollowUpCode))
                                definitionsByCode.TryGetValue(nameFollowUpCode, out nameFollowUpDefinition);

                            // The object type key and its readable name come from the operation
                            // code first and from the related type only as a fallback; see
                            // GetSemanticObjectType.
                            var objectType = GetSemanticObjectType(definition);
                            var objectName = GetSemanticObjectName(definition, objectType);
                            // OperationDomain and PersistenceMode are string forms of the
                            // effective administrator flag and AddToPendingOperations.
                            // SemanticIntent prefers the AI description and is cut to 180
                            // characters. RequiredRuntimeParameters lists each required parameter
                            // name once, ignoring case and skipping blank names, and is empty when
                            // the definition has no parameter list.
                            return new AISemanticOperationDescriptor
                            {
                                OperationCode = definition.OperationCode,
                                OperationName = definition.DisplayName ?? definition.OperationCode,
                                OperationDomain = IsEffectiveAdministratorOperation(definition) ? "administration" : "model_development",
                                PersistenceMode = definition.AddToPendingOperations ? "pending_until_model_save" : "immediate",
                                SupportsUndo = definition.AllowRollback,
                                AddToPendingOperations = definition.AddToPendingOperations,
                                TargetType = definition.RelatedObjectTypeName ?? definition.RelatedObjectType ?? string.Empty,
                                SemanticObjectType = objectType,
                                SemanticObjectName = objectName,
                                SemanticAction = GetSemanticAction(definition),
                                SemanticIntent = TrimSemanticText(definition.AiDescription ?? definition.Description, 180),
                                RequiredRuntimeParameters = (definition.Parameters ?? new List<MShOperationParameterDefinition>()).Where(parameter => parameter != null && parameter.IsRequired).Select(parameter => parameter.Name).Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                                NonImpliedExtensions = GetNonImpliedExtensions(definition.OperationCode),
                                JsonSchema = definition.GetAiJsonSchema(),
                                RequiredNameFollowUpOperationCode = nameFollowUpCode,
                                RequiredNameFollowUpOperationName = nameFollowUpDefinition == null ? null : nameFollowUpDefinition.DisplayName ?? nameFollowUpDefinition.OperationCode,
                            };
                        })
                        .OrderBy(item => item.OperationName ?? item.OperationCode)
                        .ThenBy(item => item.OperationCode)
                        .ToList();
                    // Entries are sorted by name, then code, and serialized without formatting.
                    // The version hashes exactly this text, so any change to a reported field,
                    // JSON schemas included, changes the version.
                    var compactPayload = JsonConvert.SerializeObject(compactOperations, Formatting.None);
                    return new AISemanticOperationCatalog
                    {
                        Version = ComputeSemanticCatalogVersion(compactPayload),
                        Operations = compactOperations
                    };
                });

        /// <summary>
        /// Возвращает весь топологически открытый live-граф одним компактным
        /// отсортированным объектом. В нем намеренно нет UI/label-полей и
        /// отдельного объекта свойств; JSON-значения и присоеденения читаются
        /// точечными tools. Версия определяется содержимым графа.
        /// </summary>
        public AICompactModelTreeSnapshot GetCompactModelTreeSnapshot()
            => uiDispatcher.Invoke(
                () =>
                {
                    // Null entries in the value list are dropped; a null list gives a snapshot
                    // with no rows that still carries every type schema.
                    var general = GetGeneralObjects();
                    var registry = GetRegistry();
                    var objects = (general.Values ?? new List<MShDicValue>())
                        .Where(value => value != null)
                        .ToList();
                    // Counts non-deleted objects per parent code, ignoring case. Example: a parent
                    // with three children, one of them deleted, gets 2. The count is taken over
                    // every value, including those later skipped for an unknown type, so
                    // ActiveChildCount can exceed the number of child rows in the snapshot.
                    var activeChildCounts = objects
                        .Where(value => value.State != MShDicValue.MSGStates.sDeleted && !string.IsNullOrWhiteSpace(value.GetGnParentSafeForAi()))
                        .GroupBy(value => value.GetGnParentSafeForAi(), StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);
                    var compactObjects = new List<AICompactModelTreeObject>();
                    foreach (var value in objects)
                    {
                        // An object whose type cannot be read, or is not a defined MSHGnTypes
                        // value, is left out of the rows entirely instead of failing the snapshot.
                        int gnType;
                        try { gnType = value.GetGnType(); }
                        catch { continue; }
                        if (!Enum.IsDefined(typeof(MSHGnTypes), gnType)) continue;
                        var gnEnum = (MSHGnTypes)gnType;
                        // Allowed operations come from the type rules for this exact object code,
                        // so per-object rules are reflected; without type rules the object gets an
                        // empty list of child types.
                        var allowedOperations = registry.GnTypeRules != null
                            ? registry.GnTypeRules.GetAllowedOperationCodes(gnEnum, value.ValCode)
                            : Enumerable.Empty<string>();
                        var allowedChildTypes = ExtractCreateChildGnTypes(allowedOperations);
                        // An object with no active children has no entry in the dictionary and
                        // gets 0.
                        activeChildCounts.TryGetValue(value.ValCode ?? string.Empty, out int activeChildCount);
                        // Name falls back to the short name when ValName is blank; ParentId and
                        // SortNumber use the same safe readers as the child counting above.
                        compactObjects.Add(new AICompactModelTreeObject
                        {
                            ObjectId = value.ValCode,
                            GnType = gnType,
                            ObjectType = MShGnOperationsRegistrar.GetObjectTypeKey(gnEnum),
                            Name = !string.IsNullOrWhiteSpace(value.ValName) ? value.ValName : value.GetShortName(),
                            FullName = value.GetLongName(),
                            FormulaIdent = value.GetGnIdnt(),
                            ParentId = value.GetGnParentSafeForAi(),
                            SortNumber = value.GetGnSortNumberSafeForAi(),
                            State = value.State,
                            IsDeleted = value.State == MShDicValue.MSGStates.sDeleted,
                            ActiveChildCount = activeChildCount,
                            AllowedChildGnTypes = allowedChildTypes
                        });
                    }
                    // Sorting by parent, sort number and code keeps the rows of one parent
                    // together in their sort order, and gives the hashed payload a row order that
                    // does not depend on how the model lists its values.
                    compactObjects = compactObjects
                        .OrderBy(item => item.ParentId ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(item => item.SortNumber)
                        .ThenBy(item => item.ObjectId ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    // One schema per defined MSHGnTypes value, ordered by its number, whether or
                    // not an object of that type exists. BaseAllowedChildGnTypes uses the rules
                    // for the type alone, without an object code, so it can differ from an
                    // object's own AllowedChildGnTypes. StandardFields is the same constant list
                    // for every type.
                    var typeSchemas = Enum.GetValues(typeof(MSHGnTypes))
                        .Cast<MSHGnTypes>()
                        .OrderBy(type => Convert.ToInt32(type))
                        .Select(type => new AIModelObjectTypeSchema
                        {
                            GnType = Convert.ToInt32(type),
                            TypeName = type.ToString(),
                            DisplayName = GetGnTypeDisplayName(type),
                            ObjectType = MShGnOperationsRegistrar.GetObjectTypeKey(type),
                            BaseAllowedChildGnTypes = ExtractCreateChildGnTypes(
                                registry.GnTypeRules != null
                                    ? registry.GnTypeRules.GetAllowedOperationCodes(type)
                                    : Enumerable.Empty<string>()),
                            StandardFields = new List<string>
                            {
                                "object_id", "gn_type", "object_type", "name", "full_name", "formula_ident",
                                "parent_id", "sort_number", "state", "is_deleted"
                            }
                        })
                        .ToList();
                    // Топология уже однозначна в rows и не дублируется
                    // вложениями. Схемы типов содержат правила, вычисляемые
                    // для каждого типа, в том числе еще не созданного в модели.
                    var compactPayload = JsonConvert.SerializeObject(
                        new
                        {
                            objects = compactObjects,
                            type_schemas = typeSchemas
                        },
                        Formatting.None);
                    // The version covers both rows and type schemas, so a rule change alters it
                    // even when no object changed. ObjectCount counts emitted rows, not every
                    // value in the model.
                    return new AICompactModelTreeSnapshot
                    {
                        Version = ComputeSemanticCatalogVersion(compactPayload),
                        ObjectCount = compactObjects.Count,
                        Objects = compactObjects,
                        TypeSchemas = typeSchemas
                    };
                });

        /// <summary>
        /// Turns create-operation codes into a sorted, duplicate-free list of child type numbers.
        /// Example: GnCreate_5, gncreate_3, GnCreate_5 and GnEdit_2 give [3, 5], provided 3 and 5
        /// are defined MSHGnTypes values. Suffixes that are not integers or not defined types are
        /// ignored, and null input gives an empty list.
        /// </summary>
        private static List<int> ExtractCreateChildGnTypes(IEnumerable<string> operationCodes)
        {
            var result = new List<int>();
            foreach (var code in operationCodes ?? Enumerable.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(code) ||
                    !code.StartsWith("GnCreate_", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (int.TryParse(code.Substring("GnCreate_".Length), out var gnType) &&
                    Enum.IsDefined(typeof(MSHGnTypes), gnType) &&
                    !result.Contains(gnType))
                    result.Add(gnType);
            }
            result.Sort();
            return result;
        }

        /// <summary>
        /// Генерирует идентификатор только штатным синхронным методом
        /// GnDescriptionControl.GenerateShortIdentifier. AI не получает права
        /// самостоятельно придумывать идентификатор и не обращается ни к какой нейросети.
        /// </summary>
        public string GenerateFormulaIdentifier(string objectName, IEnumerable<string> additionalReservedIdentifiers)
            => uiDispatcher.Invoke(
                () =>
                {
                    // Every non-blank identifier already in the model is reserved, plus any
                    // non-blank extras from the caller, so the generator avoids both existing
                    // identifiers and ones the caller plans to use; duplicates are passed on as
                    // they are.
                    var general = GetGeneralObjects();
                    var reservedIdentifiers = (general.Values ?? new List<MShDicValue>())
                        .Where(value => value != null)
                        .Select(value => value.GetGnIdnt())
                        .Where(value => !string.IsNullOrWhiteSpace(value))
                        .ToList();
                    if (additionalReservedIdentifiers != null)
                    {
                        reservedIdentifiers.AddRange(
                            additionalReservedIdentifiers.Where(value => !string.IsNullOrWhiteSpace(value)));
                    }
                    // The whole reserved list goes to the standard generator; a blank result is
                    // not handled here but is rejected by NormalizeGeneratedFormulaIdentifier.
                    return GnDescriptionControl.GenerateShortIdentifier(objectName, 20, reservedIdentifiers);
                });

        /// <summary>
        /// Returns the edit-description code only when it is among the supplied definitions; a null
        /// dictionary, a blank code or a code without the GnCreate_ prefix gives null.
        /// </summary>
        private static string GetRequiredNameFollowUpOperationCode(
            string operationCode,
            IDictionary<string, MShOperationDefinition> definitionsByCode)
        {
            if (string.IsNullOrWhiteSpace(operationCode) ||
                !operationCode.StartsWith("GnCreate_", StringComparison.OrdinalIgnoreCase))
                return null;

            // The suffix is reused as it stands, without parsing, so GnCreate_X always pairs with
            // GnEditDescription_X.
            var gnTypeToken = operationCode.Substring("GnCreate_".Length);
            var editDescriptionCode = "GnEditDescription_" + gnTypeToken;
            return definitionsByCode != null && definitionsByCode.ContainsKey(editDescriptionCode)
                ? editDescriptionCode
                : null;
        }

        /// <summary>
        /// Lists structure that creating the object does not bring with it, so the client must not
        /// assume it exists. The specific create codes are tested before the generic GnCreate_
        /// prefix, so each gets its own list while any other create code gets the generic three.
        /// Non-create and null codes get an empty list, and each call returns a new list.
        /// </summary>
        private static List<string> GetNonImpliedExtensions(string operationCode)
        {
            if (string.Equals(operationCode, "GnCreate_8", StringComparison.OrdinalIgnoreCase))
                return new List<string> { "attributes", "hierarchies", "values", "saved_selections", "workbooks", "worksheets", "areas" };
            if (string.Equals(operationCode, "GnCreate_9", StringComparison.OrdinalIgnoreCase))
                return new List<string> { "dictionaries", "measures", "formulas", "formatting", "jobs", "reports" };
            if (string.Equals(operationCode, "GnCreate_2", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(operationCode, "GnCreate_3", StringComparison.OrdinalIgnoreCase))
                return new List<string> { "worksheets", "areas", "reports" };
            if (!string.IsNullOrWhiteSpace(operationCode) &&
                operationCode.StartsWith("GnCreate_", StringComparison.OrdinalIgnoreCase))
                return new List<string> { "child_objects", "optional_structure", "example_values" };
            return new List<string>();
        }

        /// <summary>
        /// Maps an operation to a semantic object key, and the first match wins. Explicit codes and
        /// prefixes come first, then a positive, defined RelatedGnType, then a RelatedObjectType
        /// that parses to a defined type, and finally the trimmed RelatedObjectType text. Example:
        /// RelatedGnType 0 with RelatedObjectType "17" gives the enum name for 17 when 17 is
        /// defined, otherwise "17"; a blank RelatedObjectType gives null.
        /// </summary>
        private static string GetSemanticObjectType(MShOperationDefinition definition)
        {
            if (definition == null) return null;
            var code = definition.OperationCode ?? string.Empty;
            // Registry codes are read from MShGnOperationsRegistrar at each call, so this mapping
            // follows their current values; the ADMIN_ literals are compared as written.
            if (String.Equals(code, MShGnOperationsRegistrar.GetEditValuesOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                String.Equals(code, MShGnOperationsRegistrar.GetLoadValuesOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                String.Equals(code, "ADMIN_DICTIONARY_VALUES_EDIT", StringComparison.OrdinalIgnoreCase) ||
                String.Equals(code, "ADMIN_DICTIONARY_VALUES_LOAD_SAVE", StringComparison.OrdinalIgnoreCase)) return "DictionaryValue";
            if (String.Equals(code, MShGnOperationsRegistrar.GetAddSavedSelectionOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                String.Equals(code, MShGnOperationsRegistrar.GetEditSavedSelectionOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                String.Equals(code, MShGnOperationsRegistrar.GetDeleteSavedSelectionOperationCode(), StringComparison.OrdinalIgnoreCase)) return "SavedSelection";
            if (code.StartsWith("GnDefineSelection_", StringComparison.OrdinalIgnoreCase)) return "Selection";
            if (String.Equals(code, MShGnOperationsRegistrar.GetConfigureCopyProfileOperationCode(), StringComparison.OrdinalIgnoreCase)) return "CopyProfile";
            if (code.StartsWith("GnConfigureExternalDataMapping_", StringComparison.OrdinalIgnoreCase)) return "ExternalDataMapping";
            if (String.Equals(code, MShGnOperationsRegistrar.GetDefineAreaDictionariesOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                String.Equals(code, MShGnOperationsRegistrar.GetMoveAreaDictionaryOperationCode(), StringComparison.OrdinalIgnoreCase)) return "AreaDictionary";
            if (String.Equals(code, MShGnOperationsRegistrar.GetEditAreaMeasuresOperationCode(), StringComparison.OrdinalIgnoreCase)) return "AreaMeasure";
            if (String.Equals(code, MShGnOperationsRegistrar.GetEditAreaSelectionOperationCode(), StringComparison.OrdinalIgnoreCase)) return "AreaSelection";
            if (String.Equals(code, MShGnOperationsRegistrar.GetEditAreaDisplayedFieldsOperationCode(), StringComparison.OrdinalIgnoreCase)) return "AreaDisplayedFields";
            if (String.Equals(code, MShGnOperationsRegistrar.GetSetAreaDictionaryFormatOperationCode(), StringComparison.OrdinalIgnoreCase)) return "AreaDictionaryFormat";
            if (String.Equals(code, MShGnOperationsRegistrar.GetSetAreaHorizontalFilterOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                String.Equals(code, MShGnOperationsRegistrar.GetSetAreaVerticalFilterOperationCode(), StringComparison.OrdinalIgnoreCase)) return "AreaAxisFilter";
            if (String.Equals(code, MShGnOperationsRegistrar.GetEditAreaFormatParametersOperationCode(), StringComparison.OrdinalIgnoreCase)) return "AreaFormatting";
            if (String.Equals(code, MShGnOperationsRegistrar.GetCreateAreaAxisFormatRuleOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                String.Equals(code, MShGnOperationsRegistrar.GetEditAreaAxisFormatRuleOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                String.Equals(code, MShGnOperationsRegistrar.GetDeleteAreaAxisFormatRuleOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                String.Equals(code, MShGnOperationsRegistrar.GetMoveAreaAxisFormatRuleOperationCode(), StringComparison.OrdinalIgnoreCase)) return "AreaAxisFormatRule";
            if (String.Equals(code, MShGnOperationsRegistrar.GetDefineAreaMeasureDataFormatOperationCode(), StringComparison.OrdinalIgnoreCase)) return "AreaMeasureDataFormat";
            if (String.Equals(code, MShGnOperationsRegistrar.GetSetAreaMeasureHeaderLevelOperationCode(), StringComparison.OrdinalIgnoreCase)) return "AreaMeasureHeader";
            if (String.Equals(code, MShGnOperationsRegistrar.GetCreateAreaMeasureFormulaOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                String.Equals(code, MShGnOperationsRegistrar.GetEditAreaMeasureFormulaOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                String.Equals(code, MShGnOperationsRegistrar.GetDeleteAreaMeasureFormulaOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                String.Equals(code, MShGnOperationsRegistrar.GetMoveAreaMeasureFormulaOperationCode(), StringComparison.OrdinalIgnoreCase)) return "AreaMeasureFormula";
            if (String.Equals(code, MShGnOperationsRegistrar.GetSetAreaMeasureFormulaSelectionsOperationCode(), StringComparison.OrdinalIgnoreCase)) return "AreaMeasureFormulaSelection";
            if (String.Equals(code, MShGnOperationsRegistrar.GetToggleAreaMeasureFormulaHierarchyCalculationOperationCode(), StringComparison.OrdinalIgnoreCase)) return "AreaMeasureFormulaHierarchyCalculation";
            if (String.Equals(code, "ADMIN_VERSION_PARAMETERS_STRUCTURE_EDIT", StringComparison.OrdinalIgnoreCase) ||
                String.Equals(code, "ADMIN_DEVELOPMENT_VERSION_PARAMETERS_EDIT", StringComparison.OrdinalIgnoreCase) ||
                String.Equals(code, "ADMIN_VERSION_PARAMETERS_EDIT", StringComparison.OrdinalIgnoreCase)) return "VersionParameter";
            if (String.Equals(code, "ADMIN_VERSION_SET", StringComparison.OrdinalIgnoreCase) ||
                String.Equals(code, "ADMIN_VERSION_CREATE", StringComparison.OrdinalIgnoreCase) ||
                String.Equals(code, "ADMIN_VERSIONS_LIST_EDIT", StringComparison.OrdinalIgnoreCase)) return "Version";
            // Every ADMIN_FILE_ code, whatever follows the prefix, maps to ModelFile.
            if (code.StartsWith("ADMIN_FILE_", StringComparison.OrdinalIgnoreCase)) return "ModelFile";
            // These keys are enum names, so GetSemanticObjectName resolves them through the type
            // display names instead of a constant label.
            if (String.Equals(code, "ADMIN_TABLE_DATA_OPEN", StringComparison.OrdinalIgnoreCase) ||
                String.Equals(code, "ADMIN_TABLE_DATA_SAVE", StringComparison.OrdinalIgnoreCase)) return MSHGnTypes.TableData.ToString();
            if (String.Equals(code, "ADMIN_TASK_RUN", StringComparison.OrdinalIgnoreCase)) return MSHGnTypes.Task.ToString();
            // Reached only when no code-based rule matched; zero or an undefined number falls
            // through to the text-based checks.
            int relatedGnType = (int)definition.RelatedGnType;
            if (relatedGnType > 0 && Enum.IsDefined(typeof(MSHGnTypes), relatedGnType))
                return ((MSHGnTypes)relatedGnType).ToString();
            if (!string.IsNullOrWhiteSpace(definition.RelatedObjectType) &&
                int.TryParse(definition.RelatedObjectType, out var parsedObjectType) &&
                Enum.IsDefined(typeof(MSHGnTypes), parsedObjectType))
                return ((MSHGnTypes)parsedObjectType).ToString();
            return string.IsNullOrWhiteSpace(definition.RelatedObjectType) ? null : definition.RelatedObjectType.Trim();
        }

        /// <summary>
        /// Returns a Russian label for the keys produced by GetSemanticObjectType. Enum names reach
        /// the default branch and resolve through GetGnTypeDisplayName, ignoring case. Anything
        /// else falls back to the trimmed RelatedObjectTypeName and then to the key itself, which
        /// may be null.
        /// </summary>
        private static string GetSemanticObjectName(MShOperationDefinition definition, string semanticObjectType)
        {
            switch (semanticObjectType)
            {
                case "DictionaryValue": return "Элемент справочника";
                case "SavedSelection": return "Сохраненный отбор";
                case "Selection": return "Отбор";
                case "CopyProfile": return "Профиль копирования";
                case "ExternalDataMapping": return "Соответствие с внешними данными";
                case "AreaDictionary": return "Справочник области";
                case "AreaMeasure": return "Переменная области";
                case "AreaSelection": return "Отбор области";
                case "AreaDisplayedFields": return "Отображаемые поля области";
                case "AreaDictionaryFormat": return "Форматирование справочника области";
                case "AreaAxisFilter": return "Фильтр оси области";
                case "AreaFormatting": return "Форматирование области";
                case "AreaAxisFormatRule": return "Правило форматирования области";
                case "AreaMeasureDataFormat": return "Формат данных переменной";
                case "AreaMeasureHeader": return "Заголовок переменной";
                case "AreaMeasureFormula": return "Формула переменной";
                case "AreaMeasureFormulaSelection": return "Отбор формулы";
                case "AreaMeasureFormulaHierarchyCalculation": return "Расчет иерархии формулы";
                case "VersionParameter": return "Параметр версии";
                case "Version": return "Версия";
                case "ModelFile": return "Файл модели";
                default:
                    if (!string.IsNullOrWhiteSpace(semanticObjectType) &&
                        Enum.TryParse<MSHGnTypes>(semanticObjectType, true, out var objectGnType))
                        return GetGnTypeDisplayName(objectGnType);
                    return definition != null && !string.IsNullOrWhiteSpace(definition.RelatedObjectTypeName)
                        ? definition.RelatedObjectTypeName.Trim()
                        : semanticObjectType;
            }
        }

        /// <summary>
        /// Classifies an operation into one action verb, testing in a set order where the first
        /// match wins. GnEditDescription_ codes become edit_properties before the broader GnEdit
        /// prefix could make them edit. Any GnConfigure code becomes configure before the copy
        /// test, which otherwise matches Copy anywhere in the code, in any letter case. A null
        /// definition or an unmatched code gives other.
        /// </summary>
        private static string GetSemanticAction(MShOperationDefinition definition)
        {
            var code = definition != null ? definition.OperationCode ?? string.Empty : string.Empty;
            if (code.StartsWith("GnCreate_", StringComparison.OrdinalIgnoreCase) ||
                code.Equals(MShGnOperationsRegistrar.GetAddSavedSelectionOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                code.Equals(MShGnOperationsRegistrar.GetCreateAreaAxisFormatRuleOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                code.Equals(MShGnOperationsRegistrar.GetCreateAreaMeasureFormulaOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                code.Equals("ADMIN_VERSION_CREATE", StringComparison.OrdinalIgnoreCase) ||
                code.Equals("ADMIN_FILE_CREATE", StringComparison.OrdinalIgnoreCase) ||
                code.Equals("ADMIN_FILE_CREATE_FROM", StringComparison.OrdinalIgnoreCase)) return "create";
            if (code.StartsWith("GnDelete_", StringComparison.OrdinalIgnoreCase) ||
                code.Equals(MShGnOperationsRegistrar.GetDeleteSavedSelectionOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                code.Equals(MShGnOperationsRegistrar.GetDeleteAreaAxisFormatRuleOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                code.Equals(MShGnOperationsRegistrar.GetDeleteAreaMeasureFormulaOperationCode(), StringComparison.OrdinalIgnoreCase)) return "delete";
            if (code.StartsWith("GnMove_", StringComparison.OrdinalIgnoreCase) ||
                code.Equals(MShGnOperationsRegistrar.GetMoveAreaDictionaryOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                code.Equals(MShGnOperationsRegistrar.GetMoveAreaAxisFormatRuleOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                code.Equals(MShGnOperationsRegistrar.GetMoveAreaMeasureFormulaOperationCode(), StringComparison.OrdinalIgnoreCase)) return "move";
            // Checked before the prefix rules so that running a task is not classified by any of
            // them.
            if (String.Equals(code, "ADMIN_TASK_RUN", StringComparison.OrdinalIgnoreCase)) return "run";
            if (code.StartsWith("GnEditDescription_", StringComparison.OrdinalIgnoreCase)) return "edit_properties";
            if (code.StartsWith("GnConfigure", StringComparison.OrdinalIgnoreCase) ||
                code.StartsWith("GnDefine", StringComparison.OrdinalIgnoreCase) ||
                code.StartsWith("GnSet", StringComparison.OrdinalIgnoreCase) ||
                code.StartsWith("GnToggle", StringComparison.OrdinalIgnoreCase) ||
                code.Equals("ADMIN_VERSION_SET", StringComparison.OrdinalIgnoreCase)) return "configure";
            if ((code.IndexOf("Copy", StringComparison.OrdinalIgnoreCase) >= 0 || code.StartsWith("GnCopy", StringComparison.OrdinalIgnoreCase)) &&
                !code.StartsWith("GnConfigure", StringComparison.OrdinalIgnoreCase)) return "copy";
            if (code.StartsWith("GnEdit", StringComparison.OrdinalIgnoreCase) ||
                code.Equals(MShGnOperationsRegistrar.GetLoadValuesOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                code.Equals(MShGnOperationsRegistrar.GetEditSavedSelectionOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                code.Equals("ADMIN_DEVELOPMENT_VERSION_PARAMETERS_EDIT", StringComparison.OrdinalIgnoreCase) ||
                code.Equals("ADMIN_DICTIONARY_VALUES_EDIT", StringComparison.OrdinalIgnoreCase) ||
                code.Equals("ADMIN_DICTIONARY_VALUES_LOAD_SAVE", StringComparison.OrdinalIgnoreCase) ||
                code.Equals("ADMIN_VERSION_PARAMETERS_EDIT", StringComparison.OrdinalIgnoreCase) ||
                code.Equals("ADMIN_VERSION_PARAMETERS_STRUCTURE_EDIT", StringComparison.OrdinalIgnoreCase) ||
                code.Equals("ADMIN_VERSIONS_LIST_EDIT", StringComparison.OrdinalIgnoreCase)) return "edit";
            return "other";
        }

        /// <summary>
        /// Line breaks become spaces before trimming, so a CRLF pair leaves two spaces. Longer text
        /// is cut to the limit minus 3 characters plus an ellipsis: a 200-character description
        /// with limit 180 becomes 177 characters followed by "...", 180 in total. Null gives an
        /// empty string.
        /// </summary>
        private static string TrimSemanticText(string value, int maximumLength)
        {
            var normalized = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
            if (normalized.Length <= maximumLength) return normalized;
            return normalized.Substring(0, Math.Max(0, maximumLength - 3)) + "...";
        }

        /// <summary>
        /// Returns the first 12 bytes of the SHA-256 hash of the UTF-8 text as 24 lowercase hex
        /// digits. Equal text always yields an equal version, and null is hashed as if it were
        /// empty text.
        /// </summary>
        private static string ComputeSemanticCatalogVersion(string compactJson)
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(compactJson ?? string.Empty);
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                var hash = sha.ComputeHash(bytes);
                return string.Concat(hash.Take(12).Select(value => value.ToString("x2")));
            }
        }

        /// <summary>
        /// Lists the operations the effective role may run on one target. It merges the registry's
        /// type-level list with the per-object type rules and adds delegated dictionary operations,
        /// then filters by role.
        /// </summary>
        public List<AIOperationDescriptor> GetAllowedOperations(MShOperationTarget target, string userRole)
            => uiDispatcher.Invoke(
                () =>
                {
                    // A target without ObjectType yields an empty list rather than an error.
                    if (target == null || string.IsNullOrWhiteSpace(target.ObjectType))
                        return new List<AIOperationDescriptor>();
                    userRole = GetEffectiveUserRole(userRole);

                    var registry = GetRegistry();

                    // AI research: model_get_allowed_operations строит semantic
                    // tool catalog по живой матрице прав текущей роли. Для
                    // корневого словаря ObjectType может прийти как MSHGnTypes
                    // UserDictionary или деловой alias UserDictionaryAlias,
                    // поэтому объект сначала резолвится в открытом GeneralObjects,
                    // а его точный MSHGnTypes и code используются только для чтения
                    // GnTypeRules. Фиксированные UI-ветки конкретной формы не
                    // применяются, список остается сквозным для любой роли.
                    var hasEncodedObjectType = Int32.TryParse(target.ObjectType, out var encodedObjectType) &&
                                               Enum.IsDefined(typeof(MSHGnTypes), encodedObjectType);
                    // ObjectType counts as encoded only when it is an integer naming a defined
                    // MSHGnTypes value; otherwise the type stays at its default until a live
                    // object supplies it.
                    var currentGnType = hasEncodedObjectType
                        ? (MSHGnTypes)encodedObjectType
                        : default(MSHGnTypes);
                    // A numeric type without an object id can only mean creating a root
                    // dictionary. For UserDictionary or UserDictionaryAlias the list holds at most
                    // that type's create operation, and for any other type it is empty.
                    if (hasEncodedObjectType && string.IsNullOrWhiteSpace(target.ObjectId))
                    {
                        var definitionsWithoutObjectId = new List<AIOperationDescriptor>();
                        var isRootDictionary = currentGnType == MSHGnTypes.UserDictionary ||
                                               currentGnType == MSHGnTypes.UserDictionaryAlias;
                        if (!isRootDictionary) return definitionsWithoutObjectId;
                        var rootDefinition = registry.GetOperation(
                            MShGnOperationsRegistrar.GetCreateOperationCode(currentGnType));
                        if (rootDefinition == null || !IsRoleAllowed(rootDefinition, userRole))
                            return definitionsWithoutObjectId;
                        definitionsWithoutObjectId.Add(ToDescriptor(rootDefinition));
                        return definitionsWithoutObjectId;
                    }

                    // When an id is given, the live object's own GnType replaces the type from the
                    // request, so a wrong ObjectType in the request does not change which type
                    // rules apply.
                    MShGnObjectInfo currentObject = null;
                    if (!string.IsNullOrWhiteSpace(target.ObjectId))
                    {
                        currentObject = GetGeneralObjects().GetGnObjectInfoForAi(
                            target.ObjectId,
                            false,
                            false,
                            false,
                            false,
                            1,
                            false);
                        if (currentObject?.Object != null)
                        {
                            encodedObjectType = currentObject.Object.GnType;
                            hasEncodedObjectType = Enum.IsDefined(typeof(MSHGnTypes), encodedObjectType);
                            currentGnType = hasEncodedObjectType ? (MSHGnTypes)encodedObjectType : default(MSHGnTypes);
                        }
                    }
                    // An id that does not resolve gives an empty list only when the request's type
                    // was numeric; with a non-numeric ObjectType the method goes on with the
                    // registry list for that type.
                    if (!string.IsNullOrWhiteSpace(target.ObjectId) &&
                        currentObject?.Object == null && hasEncodedObjectType)
                        return new List<AIOperationDescriptor>();
                    // The live object's type and code win over the request; without a live object
                    // the request's values are used.
                    var effectiveObjectType = currentObject?.Object?.ObjectType ?? target.ObjectType;
                    var effectiveObjectId = currentObject?.Object?.ObjectId ?? target.ObjectId;
                    // Keyed by code, ignoring case, so operations arriving from several sources
                    // appear once, with later sources replacing earlier entries.
                    var definitions = new Dictionary<string, MShOperationDefinition>(StringComparer.OrdinalIgnoreCase);
                    foreach (var item in registry.GetAllowedOperations(effectiveObjectType, target.Scope))
                    {
                        // Создание дочерних объектов не является свойством
                        // родителя. Разрешенные GnCreate_* берутся ниже из матрицы
                        // GnTypeRules для точного типа объекта: добавлять сюда
                        // все GnCreate_* нельзя, потому что дочерний объект будет
                        // дублироваться еще и от родительского фактического типа.
                        if (item != null && !item.OperationCode.StartsWith("GnCreate_", StringComparison.OrdinalIgnoreCase))
                            definitions[item.OperationCode] = item;
                    }

                    // Adds everything the type rules allow for this exact type and object code,
                    // its GnCreate_ operations included; codes without a registry definition are
                    // dropped.
                    if (hasEncodedObjectType && registry.GnTypeRules != null)
                    {
                        foreach (var code in registry.GnTypeRules.GetAllowedOperationCodes(currentGnType, effectiveObjectId))
                        {
                            var ruleDefinition = registry.GetOperation(code);
                            if (ruleDefinition != null) definitions[code] = ruleDefinition;
                        }
                    }

                    // Исторические бизнес-словари поддерживают прямой вызов
                    // чтения на результирующем словаре. Родитель только
                    // делегирует её выполнение, поэтому execution_target всегда
                    // остается текущим объектом, а родитель сохраняется
                    // отдельно как контекст выбранной формы.
                    MShGnObjectReference delegatedParent = null;
                    // For an attribute or hierarchy whose parent is a UserDictionary, the
                    // create-attribute, create-hierarchy and edit-values operations are added even
                    // when the child's own rules do not list them.
                    if (hasEncodedObjectType &&
                        (currentGnType == MSHGnTypes.DicAttribute || currentGnType == MSHGnTypes.UserHierarchy) &&
                        currentObject?.Parent != null &&
                        currentObject.Parent.GnType == (int)MSHGnTypes.UserDictionary)
                    {
                        delegatedParent = currentObject.Parent;
                        string[] delegatedCodes =
                        {
                            MShGnOperationsRegistrar.GetCreateOperationCode(MSHGnTypes.DicAttribute),
                            MShGnOperationsRegistrar.GetCreateOperationCode(MSHGnTypes.UserHierarchy),
                            MShGnOperationsRegistrar.GetEditValuesOperationCode()
                        };
                        foreach (var code in delegatedCodes)
                        {
                            var ruleDefinition = registry.GetOperation(code);
                            if (ruleDefinition != null)
                                definitions[code] = ruleDefinition;
                        }
                    }

                    // Role is checked per definition after merging, so an operation from any
                    // source is hidden from a role that may not run it.
                    var result = new List<AIOperationDescriptor>();
                    foreach (var definition in definitions.Values)
                    {
                        if (!IsRoleAllowed(definition, userRole)) continue;
                        // Create operations get no actual type, so ToDescriptor keeps the
                        // definition's own related type, the type of the child being created,
                        // instead of the current object's type.
                        var actualTypeForCreate =
                            definition.OperationCode.StartsWith("GnCreate_", StringComparison.OrdinalIgnoreCase)
                                ? null
                                : effectiveObjectType;
                        var descriptor = ToDescriptor(definition, actualTypeForCreate);
                        // Delegation is marked for the three dictionary codes whichever source
                        // supplied them, as long as a UserDictionary parent was found above.
                        if (delegatedParent != null && IsDelegatedDictionaryOperation(currentGnType, definition.OperationCode))
                        {
                            descriptor.IsDelegatedToParent = true;
                            descriptor.DelegatedParentObjectId = delegatedParent.ObjectId;
                            descriptor.DelegatedParentObjectType = delegatedParent.ObjectType;
                        }
                        // Edit values is listed but can be disabled. Availability is checked on
                        // the parent dictionary for a delegated operation and on the current
                        // object otherwise, and a null availability disables it with no reason.
                        if (string.Equals(definition.OperationCode, MShGnOperationsRegistrar.GetEditValuesOperationCode(), StringComparison.OrdinalIgnoreCase))
                        {
                            var valuesTarget = descriptor.IsDelegatedToParent
                                ? descriptor.DelegatedParentObjectId
                                : effectiveObjectId;
                            var valuesAvailability = GetGeneralObjects().GetDictionaryValuesAvailabilityForAi(valuesTarget);
                            descriptor.IsEnabled = valuesAvailability != null && valuesAvailability.IsAvailable;
                            descriptor.DisabledReason = !descriptor.IsEnabled && valuesAvailability != null
                                ? valuesAvailability.Reason
                                : null;
                        }
                        result.Add(descriptor);
                    }
                    // Sorted by display name, falling back to the code when the name is null.
                    return result
                        .OrderBy(definition => definition.DisplayName ?? definition.OperationCode)
                        .ToList();
                });

        /// <summary>
        /// Returns one descriptor, or null when the code is unknown or the role may not run it. For
        /// other than create operations the type shown is the live object's when the id resolves,
        /// else the request's ObjectType, while create operations keep the definition's type. No
        /// target or rule check is made here; Prepare makes those.
        /// </summary>
        public AIOperationDescriptor GetOperation(string operationCode, MShOperationTarget target, string userRole)
            => uiDispatcher.Invoke(
                () =>
                {
                    userRole = GetEffectiveUserRole(userRole);
                    var registry = GetRegistry();
                    var definition = registry.GetOperation(operationCode);
                    if (definition == null || !IsRoleAllowed(definition, userRole)) return null;
                    string actualObjectType = null;
                    if (!operationCode.StartsWith("GnCreate_", StringComparison.OrdinalIgnoreCase))
                    {
                        actualObjectType = target?.ObjectType;
                        if (target != null && !string.IsNullOrWhiteSpace(target.ObjectId))
                        {
                            var objectInfo = GetGeneralObjects().GetGnObjectInfoForAi(
                                target.ObjectId,
                                false,
                                false,
                                false,
                                false,
                                1,
                                false);
                            if (objectInfo?.Object != null) actualObjectType = objectInfo.Object.ObjectType;
                        }
                    }
                    return ToDescriptor(definition, actualObjectType);
                });

        /// <summary>
        /// All arguments pass unchanged to MSHGeneralObjects on the UI dispatcher.
        /// </summary>
        public List<MShGnSearchResult> SearchObjects(
            string query,
            IEnumerable<int> gnTypes,
            string parentCode,
            bool includeDeleted,
            int limit)
            => uiDispatcher.Invoke(() => GetGeneralObjects().SearchGnObjectsForAi(query, gnTypes, parentCode, includeDeleted, limit));

        /// <summary>
        /// The flags and childrenLimit pass through unchanged. Other methods here call the same
        /// reader with every flag false and limit 1 only to resolve an object's type, parent or
        /// delete impact.
        /// </summary>
        public MShGnObjectInfo GetObject(
            string objectId,
            bool includeChildren,
            bool includeAncestors,
            bool includeProperties,
            bool includeDictionaryStructure,
            int childrenLimit,
            bool loadDetails)
            => uiDispatcher.Invoke(
                () => GetGeneralObjects().GetGnObjectInfoForAi(
                    objectId,
                    includeChildren,
                    includeAncestors,
                    includeProperties,
                    includeDictionaryStructure,
                    childrenLimit,
                    loadDetails));

        /// <summary>
        /// Arguments pass unchanged to MSHGeneralObjects on the UI dispatcher.
        /// </summary>
        public List<MShGnObjectReference> GetChildren(string parentObjectId, IEnumerable<int> gnTypes, bool includeDeleted, int limit)
            => uiDispatcher.Invoke(() => GetGeneralObjects().GetGnChildrenForAi(parentObjectId, gnTypes, includeDeleted, limit));

        /// <summary>
        /// Arguments, including loadIfNeeded, pass unchanged to MSHGeneralObjects on the UI
        /// dispatcher.
        /// </summary>
        public MShDictionaryValuesPage GetDictionaryValues(
            string dictionaryCode,
            IEnumerable<string> valueCodes,
            string query,
            int offset,
            int limit,
            bool includeDeleted,
            bool loadIfNeeded)
            => uiDispatcher.Invoke(
                () => GetGeneralObjects().GetDictionaryValuesForAi(
                    dictionaryCode,
                    valueCodes,
                    query,
                    offset,
                    limit,
                    includeDeleted,
                    loadIfNeeded));

        /// <summary>
        /// Возвращает постраничный список переменных выбранной области.
        /// </summary>
        public MShModelMeasuresPage GetMeasures(
            string areaCode,
            string query,
            int offset,
            int limit,
            bool includeDeleted)
            => uiDispatcher.Invoke(
                () => GetGeneralObjects().GetMeasuresForAi(areaCode, query,
                    offset, limit, includeDeleted));

        /// <summary>
        /// Возвращает структуру общих параметров версий и их два независимых
        /// контекста. Операция только читает MSHVersions.AttrList и соответствующие
        /// строки AttrVals из открытого AdminVersions/DevVersions, без смены
        /// AppCfgManager.VersionParameters.
        /// </summary>
        public AIVersionParametersSnapshot GetVersionParameters(bool includeInactive, string versionCode)
            => uiDispatcher.Invoke(
                () =>
                {
                    // The admin repository and its version list are required. The development
                    // version is optional, and a missing one leaves every DevelopmentValue null.
                    if (Globals.ThisAddIn == null || Globals.ThisAddIn.RepositoryAdmin == null ||
                        Globals.ThisAddIn.RepositoryAdmin.Versions == null)
                        throw new InvalidOperationException("Структура общих параметров версий не загружена.");

                    var versions = Globals.ThisAddIn.RepositoryAdmin.Versions;
                    var development = Globals.ThisAddIn.RepositoryDev == null
                        ? null
                        : Globals.ThisAddIn.RepositoryDev.DevelopmentVersion;
                    MShDicValue selectedVersion = null;
                    // A blank code skips the lookup; otherwise the first version whose ValCode or
                    // LoadedValCode equals it, ignoring case, is used.
                    if (!string.IsNullOrWhiteSpace(versionCode) && versions.Values != null)
                    {
                        selectedVersion = versions.Values.FirstOrDefault(
                            item => item != null &&
                                    (string.Equals(item.ValCode, versionCode, StringComparison.OrdinalIgnoreCase) ||
                                     string.Equals(item.LoadedValCode, versionCode, StringComparison.OrdinalIgnoreCase)));
                    }

                    // RequestedVersionCode is the trimmed request or null, and
                    // SelectedVersionFound tells the client whether the SelectedVersionValue
                    // fields carry data.
                    var snapshot = new AIVersionParametersSnapshot
                    {
                        RequestedVersionCode = string.IsNullOrWhiteSpace(versionCode) ? null : versionCode.Trim(),
                        SelectedVersionFound = selectedVersion != null
                    };
                    // The loop runs by index because an attribute's position in AttrList is also
                    // the position of its value in each version's AttrVals; a value array shorter
                    // than the list yields null at the missing positions.
                    for (var index = 0; index < versions.AttrList.Count; index++)
                    {
                        var attribute = versions.AttrList[index];
                        // Only slots Par1 to Par12 are reported; with includeInactive false, slots
                        // whose ObjType is zero or negative are skipped as well.
                        if (!IsVersionParameterSlot(attribute)) continue;
                        if (!includeInactive && (attribute.ObjType <= 0)) continue;

                        object developmentValue = null;
                        if (development != null && development.AttrVals != null &&
                            index >= 0 && index < development.AttrVals.Length)
                            developmentValue = development.AttrVals[index];
                        object selectedValue = null;
                        if (selectedVersion != null && selectedVersion.AttrVals != null &&
                            index >= 0 && index < selectedVersion.AttrVals.Length)
                            selectedValue = selectedVersion.AttrVals[index];

                        // Rights carries ObjType unchanged and IsActive is ObjType above zero;
                        // DataCode prefixes the parameter code with #MSH#.
                        snapshot.Parameters.Add(new AIVersionParameterSnapshotItem
                        {
                            ParameterCode = attribute.ObjCode,
                            DataCode = "#MSH#" + attribute.ObjCode,
                            FormulaIdent = attribute.FormulaIdent,
                            Name = attribute.ObjName,
                            DataType = attribute.ObjectValType,
                            Rights = attribute.ObjType,
                            IsActive = attribute.ObjType > 0,
                            DevelopmentValue = developmentValue,
                            SelectedVersionValue = selectedValue
                        });
                    }
                    // Both counts are taken after filtering, so with includeInactive false they
                    // are always equal.
                    snapshot.ParameterCount = snapshot.Parameters.Count;
                    snapshot.ActiveParameterCount = snapshot.Parameters.Count(item => item.IsActive);
                    return snapshot;
                });

        /// <summary>
        /// For GnEditDescription_ operations, replaces a missing or placeholder formulaIdent in
        /// arguments.objectDescription with one from GenerateFormulaIdentifier, changing the
        /// JObject in place. Prepare calls it before validation, so the generated value is what the
        /// validators and the stored ArgumentsJson see.
        /// </summary>
        private void NormalizeGeneratedFormulaIdentifier(
            string operationCode,
            MShOperationTarget target,
            JObject arguments)
        {
            if (string.IsNullOrWhiteSpace(operationCode) ||
                !operationCode.StartsWith("GnEditDescription_", StringComparison.OrdinalIgnoreCase) ||
                arguments == null)
                return;

            // The objectDescription key matches in any letter case; a missing or non-object value
            // leaves the arguments untouched.
            var descriptionObject = arguments.GetValue("objectDescription", StringComparison.OrdinalIgnoreCase) as JObject;
            if (descriptionObject == null) return;

            // The name used for generation is objName, else objFullName; with neither as a
            // non-blank string nothing is changed.
            var objectName = GetStringIgnoreCase(descriptionObject, "objName");
            if (string.IsNullOrWhiteSpace(objectName))
                objectName = GetStringIgnoreCase(descriptionObject, "objFullName");
            if (string.IsNullOrWhiteSpace(objectName)) return;

            // GetStringIgnoreCase returns null for non-string tokens, so a numeric or object
            // formulaIdent counts as missing and is replaced. Examples: Revenue is kept, while
            // Idnt_42, idnt_7 with spaces around it, or a blank value are replaced.
            var proposedIdentifier = GetStringIgnoreCase(descriptionObject, "formulaIdent");
            // Родная форма сама генерирует Idnt_N. Внешний AI не должен
            // конструировать или копировать формат идентификатора: если он
            // отсутствует либо имеет вид Idnt_<число>, значение заменяется
            // только через тот же штатный синхронный метод GenerateShortIdentifier.
            if (!string.IsNullOrWhiteSpace(proposedIdentifier) &&
                !System.Text.RegularExpressions.Regex.IsMatch(
                    proposedIdentifier.Trim(), @"^Idnt_\d+$",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                return;

            // No extra reserved identifiers are passed, so only identifiers already in the model
            // are avoided.
            var generatedIdentifier = GenerateFormulaIdentifier(
                objectName.Trim(),
                null);
            // A blank result fails the preparation with a validation error that names the field,
            // the proposed value and the object name.
            if (string.IsNullOrWhiteSpace(generatedIdentifier))
            {
                throw new AIModelOperationValidationException(
                    "arguments.objectDescription.formulaIdent",
                    "идентификатор, сформированный штатным генератором ZALVEDEX",
                    string.IsNullOrWhiteSpace(proposedIdentifier)
                        ? JValue.CreateNull()
                        : new JValue(proposedIdentifier),
                    "Не удалось сформировать FormulaIdent для объекта с именем '" +
                    objectName + "'.");
            }

            // The existing property is updated under its own spelling. JObject keys are
            // case-sensitive, so assigning by the lower-case key when the JSON used FormulaIdent
            // would add a second, differently cased property.
            var formulaIdentProperty = descriptionObject.Properties()
                .FirstOrDefault(property => string.Equals(
                    property.Name, "formulaIdent", StringComparison.OrdinalIgnoreCase));
            if (formulaIdentProperty == null)
                descriptionObject["formulaIdent"] = generatedIdentifier;
            else
                formulaIdentProperty.Value = generatedIdentifier;
        }

        /// <summary>
        /// Returns the property's text only when it is a JSON string, matching the name in any
        /// letter case; null, numbers and other tokens give null.
        /// </summary>
        private static string GetStringIgnoreCase(JObject obj, string propertyName)
        {
            if (obj == null || string.IsNullOrWhiteSpace(propertyName)) return null;
            return obj.TryGetValue(propertyName, StringComparison.OrdinalIgnoreCase, out var value) &&
                   value != null && value.Type == JTokenType.String
                ? value.Value<string>()
                : null;
        }

        /// <summary>
        /// Accepts Par1 through Par12 in any letter case; Par0, Par13 and Par01 are rejected, as
        /// are a null attribute and a blank code.
        /// </summary>
        private static bool IsVersionParameterSlot(MShObjectAttributeHierarchy attribute)
        {
            if (attribute == null || string.IsNullOrWhiteSpace(attribute.ObjCode)) return false;
            var match = System.Text.RegularExpressions.Regex.Match(
                attribute.ObjCode,
                @"^Par(?<number>[1-9]|1[0-2])$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return match.Success;
        }

        /// <summary>
        /// Validates one operation request and returns a prepared, not yet executed, operation.
        /// Target shape, definition, direct-AI support, object id, role, the registry target rule
        /// and the live object with its rules are checked first, then the arguments. Each failure
        /// throws, so nothing is ever partly prepared.
        /// </summary>
        public AIPreparedModelOperation Prepare(string operationCode, MShOperationTarget target, string argumentsJson, string userRole)
            => uiDispatcher.Invoke(
                () =>
                {
                    if (target == null || string.IsNullOrWhiteSpace(target.ObjectType))
                        throw new InvalidOperationException("Для операции должен быть задан ObjectType целевого объекта.");
                    userRole = GetEffectiveUserRole(userRole);
                    var registry = GetRegistry();
                    var definition = registry.GetOperation(operationCode);
                    if (definition == null) throw new InvalidOperationException("Операция '" + operationCode + "' не найдена в MShOperationRegistry.");
                    if (!definition.SupportsDirectAiExecution)
                    {
                        throw new InvalidOperationException(
                            "Для операции '" + operationCode + "' не реализован прямой AI-контракт. " +
                            "Операция не будет открывать пользовательский интерфейс. " +
                            "Добавьте JSON Schema и обработчик выполнения по подготовленным данным.");
                    }
                    // Only create operations may omit ObjectId; their parent, when given, is
                    // checked from the parentCode argument below.
                    var isCreateOperation = operationCode.StartsWith("GnCreate_", StringComparison.OrdinalIgnoreCase);
                    if (!isCreateOperation && string.IsNullOrWhiteSpace(target.ObjectId))
                        throw new InvalidOperationException("Для операции должен быть задан ObjectId целевого объекта.");
                    if (!IsRoleAllowed(definition, userRole))
                        throw new UnauthorizedAccessException("Текущая роль не имеет права запускать операцию '" + operationCode + "'.");

                    // The error text names the expected and the received target so the client can
                    // fetch a fresh operation input instead of building a target itself.
                    if (!registry.IsOperationAllowed(operationCode, target))
                    {
                        var expectedTarget = definition.RelatedObjectType;
                        // The expected type falls back to the related type number when the
                        // definition has no related object type text.
                        if (string.IsNullOrWhiteSpace(expectedTarget) && definition.RelatedGnType > 0)
                            expectedTarget = definition.RelatedGnType.ToString();
                        throw new InvalidOperationException(
                            "Операция '" + operationCode + "' не разрешена для указанной цели. " +
                            "Ожидался execution_target типа '" + (expectedTarget ?? string.Empty) + "' согласно живому реестру операции; " +
                            "получено: objectType='" + (target.ObjectType ?? string.Empty) + "', objectId='" + (target.ObjectId ?? string.Empty) +
                            "', scope='" + target.Scope + "'. " +
                            "Не используй родителя создания как execution_target и не пересобирай target вручную; получи новый operation_input_id через model_get_operation_input.");
                    }
                    // For a numeric object type the live object must exist and have exactly that
                    // type, and the operation must be in the registry list for the type or in the
                    // type rules for this object.
                    if (!isCreateOperation && Int32.TryParse(target.ObjectType, out var encodedObjectType) &&
                        Enum.IsDefined(typeof(MSHGnTypes), encodedObjectType))
                    {
                        var liveTarget = GetGeneralObjects().GetGnObjectInfoForAi(target.ObjectId, false, false, false, false, 1, false);
                        if (liveTarget?.Object == null)
                            throw new InvalidOperationException("Объект '" + target.ObjectId + "' не найден в оперативной модели.");
                        if (liveTarget.Object.GnType != encodedObjectType)
                            throw new InvalidOperationException("Тип объекта '" + target.ObjectId + "' не совпадает с target.objectType.");

                        var availableOperations = new HashSet<string>(registry
                            .GetAllowedOperations(target.ObjectType, target.Scope)
                            .Where(item => item != null)
                            .Select(item => item.OperationCode), StringComparer.OrdinalIgnoreCase);
                        if (registry.GnTypeRules != null)
                            availableOperations.UnionWith(
                                registry.GnTypeRules.GetAllowedOperationCodes((MSHGnTypes)encodedObjectType, target.ObjectId));
                        if (!availableOperations.Contains(operationCode))
                            throw new InvalidOperationException("Операция '" + operationCode + "' не разрешена правилами объекта '" + target.ObjectId + "'.");
                    }
                    // The identifier is filled in before the required and type checks so a
                    // generated formulaIdent passes them, and the value-domain and delete checks
                    // then see the normalized arguments.
                    var arguments = ParseArguments(argumentsJson);
                    NormalizeGeneratedFormulaIdentifier(operationCode, target, arguments);
                    ValidateRequiredArguments(definition, arguments);
                    ValidateArgumentTypes(definition, arguments);
                    ValidateKnownValueDomains(operationCode, arguments);
                    ValidateDeleteImpactFingerprint(operationCode, target, arguments);

                    // For edit values, the dictionary comes from the gnCode argument, falling back
                    // to the target id, and it must report itself available.
                    if (String.Equals(operationCode, MShGnOperationsRegistrar.GetEditValuesOperationCode(), StringComparison.OrdinalIgnoreCase))
                    {
                        var valuesTarget = arguments.Value<string>("gnCode");
                        if (string.IsNullOrWhiteSpace(valuesTarget)) valuesTarget = target.ObjectId;
                        var valuesAvailability = GetGeneralObjects().GetDictionaryValuesAvailabilityForAi(valuesTarget);
                        if (valuesAvailability == null || !valuesAvailability.IsAvailable)
                            throw new InvalidOperationException(valuesAvailability != null
                                ? valuesAvailability.Reason
                                : "Не удалось определить готовность справочника к изменению значений.");
                    }

                    // A create with parentCode is allowed only when the type rules for that parent
                    // object list this create code; without parentCode or without type rules the
                    // parent is not checked.
                    if (isCreateOperation)
                    {
                        var parentCode = arguments.Value<string>("parentCode");
                        if (!string.IsNullOrWhiteSpace(parentCode) && registry.GnTypeRules != null)
                        {
                            var parent = GetGeneralObjects().GetGnObjectInfoForAi(parentCode, false, false, false, false, 1, false);
                            if (parent?.Object == null)
                                throw new InvalidOperationException("Родительский объект '" + parentCode + "' не найден.");
                            var parentType = (MSHGnTypes)parent.Object.GnType;
                            var parentAllows = registry.GnTypeRules
                                .GetAllowedOperationCodes(parentType, parentCode)
                                .Contains(operationCode, StringComparer.OrdinalIgnoreCase);
                            if (!parentAllows)
                                throw new InvalidOperationException("Операция '" + operationCode + "' не разрешена правилами родительского объекта '" + parentCode + "'.");
                        }
                    }

                    // Confirmation is required only for effective administrator operations that
                    // cannot be rolled back; all others are marked confirmed at once.
                    var isAdministratorOperation = IsEffectiveAdministratorOperation(definition);
                    var requiresConfirmation = isAdministratorOperation && !definition.AllowRollback;
                    // The target is deep-cloned and the arguments are re-serialized from the
                    // normalized object, so later changes to the caller's target cannot alter what
                    // Execute runs and a generated identifier is kept. Id is a new GUID as 32 hex
                    // digits.
                    return new AIPreparedModelOperation
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        OperationCode = definition.OperationCode,
                        Target = target.DeepClone(),
                        ArgumentsJson = arguments.ToString(Formatting.None),
                        DisplayName = definition.DisplayName,
                        IsAdministratorOperation = isAdministratorOperation,
                        AddToPendingOperations = definition.AddToPendingOperations,
                        AllowRollback = definition.AllowRollback,
                        PersistsImmediately = !definition.AddToPendingOperations,
                        RequiresConfirmation = requiresConfirmation,
                        IsConfirmed = !requiresConfirmation,
                        State = AIOperationPlanItemState.Prepared,
                        CreatedAtUtc = DateTime.UtcNow
                    };
                });

        /// <summary>
        /// Runs a prepared operation at most once. Role, the registry target check and the delete
        /// fingerprint are evaluated again, because the model or the role may have changed since
        /// Prepare, and any failure throws before the operation is started.
        /// </summary>
        public AIModelOperationExecutionResult Execute(AIPreparedModelOperation preparedOperation, string userRole)
            => uiDispatcher.Invoke(
                () =>
                {
                    if (preparedOperation == null) throw new ArgumentNullException(nameof(preparedOperation));
                    // An operation that needs confirmation and lacks it is rejected before any
                    // other check.
                    if (preparedOperation.RequiresConfirmation && !preparedOperation.IsConfirmed)
                        throw new InvalidOperationException("Операция требует подтверждения пользователя.");
                    // Операция, не требующая подтверждения, считается
                    // подтвержденной самим запросом пользователя в чате.
                    if (!preparedOperation.RequiresConfirmation)
                        preparedOperation.IsConfirmed = true;
                    // IsExecuted makes a prepared operation single-use.
                    if (preparedOperation.IsExecuted)
                        throw new InvalidOperationException("Подготовленная операция уже была выполнена.");
                    userRole = GetEffectiveUserRole(userRole);
                    var registry = GetRegistry();
                    var definition = registry.GetOperation(preparedOperation.OperationCode);
                    if (definition == null || !IsRoleAllowed(definition, userRole) ||
                        !registry.IsOperationAllowed(preparedOperation.OperationCode, preparedOperation.Target))
                        throw new UnauthorizedAccessException("Операция больше не доступна для текущего контекста.");

                    // The stored arguments are parsed again only to re-check the delete
                    // fingerprint against the current model.
                    var preparedArguments = ParseArguments(preparedOperation.ArgumentsJson);
                    ValidateDeleteImpactFingerprint(
                        preparedOperation.OperationCode,
                        preparedOperation.Target,
                        preparedArguments);

                    // The host is fetched now rather than at Prepare time, so an operation can be
                    // prepared before ModelPanel2 is open but is only executed once it is.
                    var host = hostProvider();
                    if (host == null)
                        throw new InvalidOperationException("ModelPanel2 еще не открыт. ИИ может отвечать по базе знаний, но запуск операций модели доступен после открытия панели.");

                    // A new manager is built for each call with the current registry and host. The
                    // target is cloned again so the manager works on a copy of the stored target,
                    // and the last argument is a text chosen by operation kind: administrative,
                    // saved immediately, or ordinary development.
                    var manager = new MShOperationManager(registry, null, host);
                    var result = manager.StartFromAi(
                        preparedOperation.OperationCode,
                        preparedOperation.Target.DeepClone(),
                        preparedOperation.ArgumentsJson,
                        "AI",
                        IsEffectiveAdministratorOperation(definition)
                            ? "Административная операция выполнена ИИ без создания Undo."
                            : IsDevelopmentImmediateOperation(definition.OperationCode)
                                ? "Операция разработки выполнена ИИ, сохранена сразу и не создает Undo."
                                : "Операция разработки выполнена ИИ.");
                    // Set after StartFromAi returns, whatever its Success or IsCancelled, so a
                    // failed or cancelled run cannot be repeated with the same prepared operation;
                    // if StartFromAi throws, the flag stays false.
                    preparedOperation.IsExecuted = true;

                    // The output is deep-cloned and serialized without formatting; missing
                    // OutputData gives an empty JSON object.
                    var output = result.OutputData != null ? (JObject)result.OutputData.DeepClone() : new JObject();
                    return new AIModelOperationExecutionResult
                    {
                        Success = result.Success,
                        IsCancelled = result.IsCancelled,
                        Message = result.Message,
                        ErrorText = result.ErrorText,
                        OutputJson = output.ToString(Formatting.None)
                    };
                });

        /// <summary>
        /// Обновляет представление ModelPanel2 только после полного завершения
        /// AI-запроса. Штатные модальные диалоги ожидаются на UI-поток и не
        /// могут быть открыты пошагово внутри выполнения отдельного tool call.
        /// </summary>
        public string RefreshUserInterfaceAfterRequest(IEnumerable<AIPreparedModelOperation> completedOperations)
        {
            // Filtering happens before dispatching, so a request with no successful executed
            // operations returns null without touching the UI thread.
            var successfulOperations = (completedOperations ?? Enumerable.Empty<AIPreparedModelOperation>())
                .Where(operation => operation != null &&
                                    operation.State == AIOperationPlanItemState.Executed &&
                                    operation.ExecutionResult != null &&
                                    operation.ExecutionResult.Success)
                .ToList();
            if (successfulOperations.Count == 0) return null;

            return uiDispatcher.Invoke(
                () =>
                {
                    // Returns null on success and a message otherwise; an exception from the panel
                    // is turned into its message instead of propagating to the caller.
                    try
                    {
                        // The dedicated panel provider wins when supplied; otherwise the host is
                        // used if it is a ModelPanel2.
                        var modelPanel = modelPanelProvider != null
                            ? modelPanelProvider()
                            : hostProvider() as ModelPanel2;
                        if (modelPanel == null || modelPanel.IsDisposed)
                            return "ModelPanel2 не открыт; оперативная модель изменена, но визуальное представление не обновлено.";
                        modelPanel.HandleAiRequestCompletedUiResult(successfulOperations);
                        return null;
                    }
                    catch (Exception exception)
                    {
                        return exception.Message;
                    }
                });
        }

        private MShOperationRegistry GetRegistry()
        {
            var registry = registryProvider();
            if (registry == null) throw new InvalidOperationException("Не загружен RepositoryDev.registryOperations.");
            return registry;
        }

        /// <summary>
        /// Prefers the add-in's RepositoryDev model and falls back to the host when it is an
        /// MShFullModel, throwing when neither has General objects. It is evaluated on each call,
        /// so results follow whichever model is loaded at that moment.
        /// </summary>
        private MSHGeneralObjects GetGeneralObjects()
        {
            if (Globals.ThisAddIn != null && Globals.ThisAddIn.RepositoryDev != null &&
                Globals.ThisAddIn.RepositoryDev.Model != null && Globals.ThisAddIn.RepositoryDev.Model.General != null)
                return Globals.ThisAddIn.RepositoryDev.Model.General;

            var host = hostProvider() as MShFullModel;
            if (host != null && host.Model != null && host.Model.General != null) return host.Model.General;
            throw new InvalidOperationException("Оперативная модель RepositoryDev не загружена.");
        }

        /// <summary>
        /// The provider's role wins, and the caller's role is used only when the provider returns
        /// null or blank. Example: provider Modeller and caller SuperUser give Modeller.
        /// </summary>
        private string GetEffectiveUserRole(string passedRole)
        {
            var role = userRoleProvider();
            return string.IsNullOrWhiteSpace(role) ? passedRole : role;
        }

        /// <summary>
        /// Builds the client-facing descriptor. The shown type is actualObjectType when given, else
        /// the definition's; when that type is a number naming a defined MSHGnTypes value,
        /// RelatedGnType and the type name are replaced by that type and its display name.
        /// RequiredRole text mirrors IsRoleAllowed, and IsEnabled starts true for
        /// GetAllowedOperations to switch off.
        /// </summary>
        private static AIOperationDescriptor ToDescriptor(
            MShOperationDefinition definition,
            string actualObjectType = null)
        {
            var objectType = string.IsNullOrWhiteSpace(actualObjectType)
                ? definition.RelatedObjectType
                : actualObjectType;
            int relatedGnType = definition.RelatedGnType;
            var relatedObjectTypeName = definition.RelatedObjectTypeName;
            if (!string.IsNullOrWhiteSpace(objectType) &&
                int.TryParse(objectType, out var parsedGnType) &&
                Enum.IsDefined(typeof(MSHGnTypes), parsedGnType))
            {
                relatedGnType = parsedGnType;
                relatedObjectTypeName = GetGnTypeDisplayName((MSHGnTypes)parsedGnType);
            }
            return new AIOperationDescriptor
            {
                OperationCode = definition.OperationCode,
                DisplayName = definition.DisplayName,
                Description = definition.AiDescription ?? definition.Description,
                IsAdministratorOperation = IsEffectiveAdministratorOperation(definition),
                AddToPendingOperations = definition.AddToPendingOperations,
                AllowRollback = definition.AllowRollback,
                RequiredRole = IsEffectiveAdministratorOperation(definition) ? "Modeller or SuperUser" : "Modeller",
                RelatedObjectType = objectType,
                RelatedObjectTypeName = relatedObjectTypeName,
                RelatedGnType = relatedGnType,
                ParentPolicy = definition.ParentPolicy.ToString(),
                IsEnabled = true,
                JsonSchema = definition.GetAiJsonSchema()
            };
        }

        /// <summary>
        /// Looks the type up in MSHFixesValues.GnTypes by its number as text, compared ordinally.
        /// An unknown type gives the enum name, and a found entry with a blank name gives the
        /// number text.
        /// </summary>
        private static string GetGnTypeDisplayName(MSHGnTypes gnType)
        {
            var typeCode = Convert.ToInt32(gnType).ToString();
            var gnTypeValue = MSHFixesValues.GnTypes.FirstOrDefault(
                item => item != null && String.Equals(item.ObjCode, typeCode, StringComparison.Ordinal));
            if (gnTypeValue == null) return gnType.ToString();
            return !string.IsNullOrWhiteSpace(gnTypeValue.ObjName) ? gnTypeValue.ObjName : typeCode;
        }

        /// <summary>
        /// True only for an attribute or hierarchy, and only for the same three codes that
        /// GetAllowedOperations adds from the parent dictionary.
        /// </summary>
        private static bool IsDelegatedDictionaryOperation(MSHGnTypes currentGnType, string operationCode)
        {
            if (currentGnType != MSHGnTypes.DicAttribute && currentGnType != MSHGnTypes.UserHierarchy)
                return false;
            return String.Equals(operationCode,
                       MShGnOperationsRegistrar.GetCreateOperationCode(MSHGnTypes.DicAttribute),
                       StringComparison.OrdinalIgnoreCase) ||
                   String.Equals(operationCode,
                       MShGnOperationsRegistrar.GetCreateOperationCode(MSHGnTypes.UserHierarchy),
                       StringComparison.OrdinalIgnoreCase) ||
                   String.Equals(operationCode, MShGnOperationsRegistrar.GetEditValuesOperationCode(),
                       StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The administrator flag is overridden for the two version-parameter codes treated as
        /// immediate development operations, so those count as development in domain, role and
        /// confirmation decisions.
        /// </summary>
        private static bool IsEffectiveAdministratorOperation(MShOperationDefinition definition)
            => definition != null && definition.IsAdministratorOperation && !IsDevelopmentImmediateOperation(definition.OperationCode);

        /// <summary>
        /// Execute also picks its saved-immediately, no-undo text for exactly these two codes.
        /// </summary>
        private static bool IsDevelopmentImmediateOperation(string operationCode)
            => String.Equals(operationCode, "ADMIN_VERSION_PARAMETERS_STRUCTURE_EDIT", StringComparison.OrdinalIgnoreCase) ||
               String.Equals(operationCode, "ADMIN_DEVELOPMENT_VERSION_PARAMETERS_EDIT", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Effective administrator operations accept Modeller or SuperUser, and every other
        /// operation accepts only Modeller. The role is trimmed and compared ignoring case, and
        /// null or blank is refused. Example: " superuser " may run an administrator operation but
        /// not a development one.
        /// </summary>
        private static bool IsRoleAllowed(MShOperationDefinition definition, string userRole)
        {
            if (definition == null) return false;
            var role = (userRole ?? string.Empty).Trim();
            if (IsEffectiveAdministratorOperation(definition))
                return string.Equals(role, "Modeller", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(role, "SuperUser", StringComparison.OrdinalIgnoreCase);
            return string.Equals(role, "Modeller", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Blank input means no arguments and gives an empty object; unreadable JSON becomes an
        /// InvalidOperationException carrying the reader's message.
        /// </summary>
        private static JObject ParseArguments(string argumentsJson)
        {
            if (string.IsNullOrWhiteSpace(argumentsJson)) return new JObject();
            try { return JObject.Parse(argumentsJson); }
            catch (JsonReaderException exception)
            {
                throw new InvalidOperationException("Аргументы операции должны быть JSON-объектом: " + exception.Message);
            }
        }

        /// <summary>
        /// A required parameter fails when it is absent under any letter case or present as JSON
        /// null; the error reports the parameter's declared type.
        /// </summary>
        private static void ValidateRequiredArguments(MShOperationDefinition definition, JObject arguments)
        {
            foreach (var parameter in definition.Parameters.Where(x => x.IsRequired))
            {
                JToken value;
                if (!arguments.TryGetValue(parameter.Name, StringComparison.OrdinalIgnoreCase, out value) || value == null || value.Type == JTokenType.Null)
                        throw new AIModelOperationValidationException(
                            parameter.Name,
                            parameter.ParameterType.ToString(),
                            value,
                            "Не задан обязательный параметр '" + parameter.Name + "'.");
            }
        }

        /// <summary>
        /// Checks only properties that match a declared parameter, ignoring case; undeclared
        /// properties and nulls pass, since nulls were handled by the required check. A parameter
        /// with its own JSON schema is then checked recursively.
        /// </summary>
        private static void ValidateArgumentTypes(MShOperationDefinition definition, JObject arguments)
        {
            foreach (var property in arguments.Properties())
            {
                var parameter = definition.Parameters.FirstOrDefault(x => String.Equals(x.Name, property.Name, StringComparison.OrdinalIgnoreCase));
                if (parameter == null) continue;
                if (property.Value == null || property.Value.Type == JTokenType.Null) continue;
                bool valid; string expected;
                switch (parameter.ParameterType)
                {
                    case MShOperationParameterType.String: valid = property.Value.Type == JTokenType.String; expected = "string"; break;
                    case MShOperationParameterType.Integer: valid = property.Value.Type == JTokenType.Integer; expected = "integer"; break;
                    // Decimal accepts integer tokens as well, so 5 and 5.0 both pass.
                    case MShOperationParameterType.Decimal: valid = property.Value.Type == JTokenType.Integer || property.Value.Type == JTokenType.Float; expected = "number"; break;
                    case MShOperationParameterType.Boolean: valid = property.Value.Type == JTokenType.Boolean; expected = "boolean"; break;
                    // DateTime.TryParse uses the current culture here, so the accepted date
                    // formats depend on the machine's settings.
                    case MShOperationParameterType.Date: valid = property.Value.Type == JTokenType.String && DateTime.TryParse(Convert.ToString(property.Value), out _); expected = "date string"; break;
                    case MShOperationParameterType.Object: valid = property.Value.Type == JTokenType.Object; expected = "object"; break;
                    case MShOperationParameterType.Array: valid = property.Value.Type == JTokenType.Array; expected = "array"; break;
                    // Parameter types without a case here are not checked.
                    default: valid = true; expected = parameter.ParameterType.ToString(); break;
                }
                if (!valid)
                        throw new AIModelOperationValidationException(
                            property.Name,
                            expected,
                            property.Value,
                            "Параметр '" + property.Name + "' имеет неверный JSON-тип. Ожидается " + expected + ".");
                if (parameter.JsonSchema != null)
                    ValidateTokenAgainstJsonSchema(property.Value, parameter.JsonSchema, property.Name);
            }
        }

        /// <summary>
        /// Проверяет аргумент против подмножества JSON Schema, фактически
        /// используемого operation catalog: type, required, properties,
        /// additionalProperties, enum, minLength, items и minItems.
        /// </summary>
        private static void ValidateTokenAgainstJsonSchema(JToken value, JObject schema, string path)
        {
            if (schema == null) return;
            var schemaType = schema["type"];
            // The type check runs first and alone decides whether JSON null is allowed; with no
            // type in the schema any value passes it.
            if (schemaType != null && !MatchesJsonSchemaType(value, schemaType))
            {
                var expectedType = GetExpectedSchemaType(schemaType);
                throw new AIModelOperationValidationException(
                    path, expectedType, value, "Поле '" + path + "' имеет неверный тип. Ожидается " + expectedType + ".");
            }
            // A null value stops the walk here, so the enum, length, array and object rules never
            // see null.
            if (value == null || value.Type == JTokenType.Null) return;

            // Membership uses deep JSON equality; the error carries a candidate query listing the
            // allowed values.
            if (schema["enum"] is JArray schemaEnum && schemaEnum.Count > 0 &&
                !schemaEnum.Any(item => JToken.DeepEquals(item, value)))
            {
                var enumQuery = CreateEnumCandidateQuery(
                    "value", schemaEnum.Select(item => Convert.ToString(item)));
                throw new AIModelOperationValidationException(
                    path, "одно из значений enum: " + string.Join(", ", schemaEnum.Select(item => Convert.ToString(item)).ToArray()),
                    value, "Поле '" + path + "' содержит значение вне допустимого enum.", enumQuery);
            }

            // minLength is compared with the string's .NET length in UTF-16 characters.
            if (value.Type == JTokenType.String && schema["minLength"] != null)
            {
                var minimumLength = schema.Value<int>("minLength");
                var text = Convert.ToString(value);
                if (text == null || text.Length < minimumLength)
                    throw new AIModelOperationValidationException(
                        path, "string with minLength=" + minimumLength, value,
                        "Поле '" + path + "' не должно быть короче " + minimumLength + " символов.");
            }

            // Arrays are checked for minItems and each element against items, with paths such as
            // values[2]; an array then returns without any object checks.
            if (value is JArray arrayValue)
            {
                if (schema["minItems"] != null && arrayValue.Count < schema.Value<int>("minItems"))
                    throw new AIModelOperationValidationException(
                        path, "array with minItems=" + schema.Value<int>("minItems"), value,
                        "Массив '" + path + "' содержит недостаточно элементов.");
                if (schema["items"] is JObject itemSchema)
                {
                    for (var index = 0; index < arrayValue.Count; index++)
                        ValidateTokenAgainstJsonSchema(arrayValue[index], itemSchema, path + "[" + index + "]");
                }
                return;
            }

            if (!(value is JObject objectValue)) return;
            var properties = schema["properties"] as JObject;
            // Required fields are checked by presence only, ignoring case; a field present with
            // JSON null passes here and is judged by its own property schema.
            if (schema["required"] is JArray required)
            {
                foreach (var requiredToken in required)
                {
                    var requiredName = Convert.ToString(requiredToken);
                    var requiredValue = objectValue.GetValue(requiredName, StringComparison.OrdinalIgnoreCase);
                    if (requiredValue == null)
                        throw new AIModelOperationValidationException(
                            path + "." + requiredName, "required field", requiredValue,
                            "В объекте '" + path + "' не задано обязательное поле '" + requiredName + "'.");
                }
            }

            // Properties with their own schema are checked recursively with dotted paths such as
            // objectDescription.objName. A property without one is left unchecked unless
            // additionalProperties is itself a schema, in which case that schema applies.
            var additionalProperties = schema["additionalProperties"];
            foreach (var property in objectValue.Properties())
            {
                var propertySchema = properties == null ? null : properties.GetValue(property.Name, StringComparison.OrdinalIgnoreCase) as JObject;
                if (propertySchema != null)
                {
                    ValidateTokenAgainstJsonSchema(property.Value, propertySchema, path + "." + property.Name);
                    continue;
                }
                if (additionalProperties != null && additionalProperties.Type == JTokenType.Boolean &&
                    !additionalProperties.Value<bool>())
                    continue;
                if (additionalProperties is JObject additionalSchema)
                    ValidateTokenAgainstJsonSchema(property.Value, additionalSchema, path + "." + property.Name);
            }
        }

        /// <summary>
        /// A type array matches when any member matches, for example ["string","null"].
        /// </summary>
        private static bool MatchesJsonSchemaType(JToken value, JToken typeDefinition)
        {
            if (typeDefinition is JArray unionTypes)
                return unionTypes.Any(type => MatchesSingleJsonSchemaType(value, Convert.ToString(type)));
            return MatchesSingleJsonSchemaType(value, Convert.ToString(typeDefinition));
        }

        /// <summary>
        /// "null" matches only a missing or null token and every other type rejects null; integers
        /// satisfy number, and an unknown type name matches any non-null value.
        /// </summary>
        private static bool MatchesSingleJsonSchemaType(JToken value, string schemaType)
        {
            if (string.Equals(schemaType, "null", StringComparison.OrdinalIgnoreCase))
                return value == null || value.Type == JTokenType.Null;
            if (value == null || value.Type == JTokenType.Null) return false;
            switch ((schemaType ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "string": return value.Type == JTokenType.String;
                case "integer": return value.Type == JTokenType.Integer;
                case "number": return value.Type == JTokenType.Integer || value.Type == JTokenType.Float;
                case "boolean": return value.Type == JTokenType.Boolean;
                case "object": return value.Type == JTokenType.Object;
                case "array": return value.Type == JTokenType.Array;
                default: return true;
            }
        }

        /// <summary>
        /// Example: ["string","null"] becomes "string or null".
        /// </summary>
        private static string GetExpectedSchemaType(JToken typeDefinition)
        {
            if (typeDefinition is JArray unionTypes)
                return string.Join(" or ", unionTypes.Select(type => Convert.ToString(type)));
            return Convert.ToString(typeDefinition);
        }

        /// <summary>
        /// deleteImpact, возвращенный model_get_object, обязателен перед каждым
        /// удалением. Fingerprint повторно считается по уже материализованному
        /// графу; после непрочитанного добавления/удаления/переноса объекта или
        /// дочернего значения запись отклоняется до открытия диалога.
        /// </summary>
        private void ValidateDeleteImpactFingerprint(
            string operationCode,
            MShOperationTarget target,
            JObject arguments)
        {
            if (string.IsNullOrWhiteSpace(operationCode) ||
                !operationCode.StartsWith("GnDelete_", StringComparison.OrdinalIgnoreCase))
                return;

            // The object comes from gnCode, falling back to the target id; without either the
            // delete is refused.
            var objectId = arguments == null ? null : arguments.Value<string>("gnCode");
            if (string.IsNullOrWhiteSpace(objectId) && target != null) objectId = target.ObjectId;
            if (string.IsNullOrWhiteSpace(objectId))
                throw new AIModelOperationValidationException(
                    "gnCode", "код удаляемого объекта", null,
                    "Перед GnDelete_* необходимо указать точный код объекта.");

            // The fingerprint is mandatory for every GnDelete_ operation, both at Prepare and
            // again at Execute.
            var suppliedFingerprint = arguments == null
                ? null
                : arguments.Value<string>("deleteImpactFingerprint");
            if (string.IsNullOrWhiteSpace(suppliedFingerprint))
                throw new AIModelOperationValidationException(
                    "deleteImpactFingerprint",
                    "fingerprint из deleteImpact последнего model_get_object",
                    null,
                    "Перед удалением перечитай объект и передай актуальный deleteImpact.fingerprint.");

            // The current fingerprint is recomputed from the live object with no optional data
            // loaded. A missing object or DeleteImpact fails with InvalidOperationException rather
            // than a validation error.
            var current = GetGeneralObjects().GetGnObjectInfoForAi(
                objectId, false, false, false, false, 1, false);
            var actualFingerprint = current != null && current.DeleteImpact != null
                ? current.DeleteImpact.Value<string>("fingerprint")
                : null;
            if (string.IsNullOrWhiteSpace(actualFingerprint))
                throw new InvalidOperationException(
                    "Не удалось получить актуальный состав каскадного удаления для объекта '" + objectId + "'.");
            // Compared after trimming and ignoring case; any other difference means the cascade
            // changed since the client last read it.
            if (!String.Equals(
                    suppliedFingerprint.Trim(), actualFingerprint.Trim(),
                    StringComparison.OrdinalIgnoreCase))
                throw new AIModelOperationValidationException(
                    "deleteImpactFingerprint",
                    "актуальный fingerprint из повторного model_get_object",
                    new JValue(suppliedFingerprint),
                    "Состав каскадного удаления изменился после последнего чтения. " +
                    "Повторно прочитай объект, покажи актуальный deleteImpact и подготовь удаление заново.");
        }

        /// <summary>
        /// Only GnEditProperties_15 has a set domain here, for objectProperties.ObjectValType. The
        /// objectProperties key is matched exactly by the JObject indexer and the inner key in any
        /// case. A missing value passes. A string is trimmed and upper-cased first, so " double "
        /// is accepted, while a number or unlisted text is rejected.
        /// </summary>
        private static void ValidateKnownValueDomains(string operationCode, JObject arguments)
        {
            if (!String.Equals(operationCode, "GnEditProperties_15", StringComparison.OrdinalIgnoreCase))
                return;

            var objectProperties = arguments["objectProperties"] as JObject;
            var objectValueType = objectProperties == null ? null : objectProperties.GetValue(
                "ObjectValType", StringComparison.OrdinalIgnoreCase);
            if (objectValueType == null) return;

            var normalizedValueType = objectValueType.Type == JTokenType.String
                ? Convert.ToString(objectValueType).Trim().ToUpperInvariant()
                : null;
            var allowedDomainValues = new[]
            {
                "TEXT",
                "INTEGER",
                "LONG",
                "DOUBLE",
                "RELATION",
                "DATE",
                "BOOL"
            };
            if (string.IsNullOrWhiteSpace(normalizedValueType) ||
                !allowedDomainValues.Contains(normalizedValueType, StringComparer.OrdinalIgnoreCase))
                throw new AIModelOperationValidationException(
                    "objectProperties.ObjectValType",
                    string.Join(", ", allowedDomainValues),
                    objectValueType,
                    "ObjectValType должен быть строкой: " +
                    "TEXT, INTEGER, LONG, DOUBLE, RELATION, DATE или BOOL.");
        }

        /// <summary>
        /// Describes the allowed enum values for the client to choose from; null values are dropped
        /// and a null sequence gives an empty array.
        /// </summary>
        private static AIValidationCandidateQuery CreateEnumCandidateQuery(
            string requiredValueKind,
            IEnumerable<string> values)
        {
            return new AIValidationCandidateQuery
            {
                Kind = "enum",
                Source = "schema",
                RequiredValueKind = requiredValueKind,
                Filters = new JObject
                {
                    ["values"] = new JArray((values ?? Enumerable.Empty<string>()).Where(value => value != null))
                }
            };
        }
    }
}
