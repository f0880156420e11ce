/*
 * Builds a fixed, case-insensitive registry of the target kinds that AI requests may act on, once,
 * when the class is first used, and answers lookups against it. Each registered entry comes from
 * one of two builders. GnTarget derives operation codes, per-action code sets and, for job types,
 * parent rules from a Gn type. ComponentTarget takes explicit codes for a part or state slot of an
 * existing object. Lookups trim and ignore case, and listing methods return new lists sorted by
 * kind. The system dictionary and system hierarchy reference kinds are never stored; they are
 * built anew and added only by the DESIGN-specific methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ElveBex.GeneralObjects;
using ElveBex.DraroTro;

namespace ElveBex.AI
{
    /// <summary>
    /// Единый каталог разрешенных onObject-целей команды AI_Запрос.
    /// </summary>
    public static class AIExecutionTargetCatalog
    {
        /// <summary>
        /// Filled once by the static initializer from BuildDefinitions and keyed by TargetKind,
        /// ignoring case. ToDictionary throws on two kinds that are equal or differ only in case. A
        /// duplicate entry in BuildDefinitions therefore makes the first use of this class fail
        /// with a TypeInitializationException. The two reference-only kinds are absent from this
        /// map, so Get and Contains treat them as unknown.
        /// </summary>
        private static readonly Dictionary<string, AIExecutionTargetDefinition> Definitions =
            BuildDefinitions().ToDictionary(item => item.TargetKind, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Lists every registered definition in ordinal, case-insensitive order of TargetKind, so
        /// the order written in BuildDefinitions never reaches callers.
        /// </summary>
        public static IReadOnlyList<AIExecutionTargetDefinition> GetAll()
        {
            // A new list is built per call, and adding or removing items leaves the map untouched.
            // The items, however, are the map's own definition objects. Changing a property on one
            // changes what every later lookup returns.
            return Definitions.Values
                .OrderBy(item => item.TargetKind, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Looks up one registered definition by kind and returns null when the kind is unknown.
        /// Every other public lookup here is built on this method.
        /// </summary>
        public static AIExecutionTargetDefinition Get(string targetKind)
        {
            // Null, empty or whitespace-only input returns null before the map is touched.
            if (string.IsNullOrWhiteSpace(targetKind)) return null;

            AIExecutionTargetDefinition definition;
            // Surrounding spaces are trimmed and case is ignored, so " task.object " finds
            // Task.Object. On a miss, TryGetValue leaves definition null, and that null is
            // returned.
            Definitions.TryGetValue(targetKind.Trim(), out definition);
            return definition;
        }

        /// <summary>
        /// True only for kinds stored in the map. SystemDictionary and Dictionary.SystemHierarchy
        /// return false here, even though GetForDesignProject resolves them.
        /// </summary>
        public static bool Contains(string targetKind)
        {
            return Get(targetKind) != null;
        }

        /// <summary>
        /// Возвращает цели одной стадии брифа DESIGN_COMPLETION.
        /// </summary>
        public static IReadOnlyList<AIExecutionTargetDefinition> GetForDesignCompletionStage(string stageId)
        {
            // A stage id that AIDesignCompletionStageCatalog does not accept yields an empty list
            // rather than null, so callers can enumerate the result without checking it.
            if (!AIDesignCompletionStageCatalog.Contains(stageId)) return new List<AIExecutionTargetDefinition>();

            // Keeps definitions whose stage list holds the trimmed stage id, compared ignoring
            // case, and treats a null stage list as empty. GnTarget and ComponentTarget already
            // filtered every stage list through the stage catalog. A stage name that catalog
            // rejects can therefore never match here.
            var result = GetAll()
                .Where(item => (item.DesignCompletionStages ?? new List<string>()).Contains(stageId.Trim(), StringComparer.OrdinalIgnoreCase))
                .ToList();

            // Dictionary.SystemHierarchy is not in the map, so the Where above cannot find it, and
            // it is appended by an explicit name check. A new object is built on each call. With
            // the current entries, dictionary_completion yields Dictionary.Attribute.Object,
            // Dictionary.SystemHierarchy, Dictionary.UserHierarchy.Object and Dictionary.Values,
            // in that order.
            if (string.Equals(stageId.Trim(), "dictionary_completion", StringComparison.OrdinalIgnoreCase))
                result.Add(CreateSystemHierarchyDesignReferenceDefinition());

            // Sorting again places the appended reference definition among the registered ones by
            // kind, keeping the same ordering GetAll uses.
            return result.OrderBy(item => item.TargetKind, StringComparer.OrdinalIgnoreCase).ToList();
        }
        /// <summary>
        /// Lists the kinds allowed in a DESIGN core project: every registered definition with
        /// DesignCoreAllowed set, plus the system dictionary reference. The system hierarchy
        /// reference is not added here, in line with its own DesignCoreAllowed of false.
        /// </summary>
        public static IReadOnlyList<AIExecutionTargetDefinition> GetForDesignCoreProject()
        {
            // With the current entries this keeps ten kinds. They are the workbook and worksheet
            // objects with and without dictionary, UserDictionary.Object,
            // UserDictionaryAlias.Object, Area.Object, Area.DictionaryStructure, Area.Measures and
            // Area.Formulas. UserFolder.Object stays out because GnTarget defaults
            // designCoreAllowed to false.
            var result = GetAll().Where(item => item != null && item.DesignCoreAllowed).ToList();
            // Appended after filtering because the map has no SystemDictionary entry. Each call
            // creates a separate object, so changes a caller makes to it never carry over.
            result.Add(CreateSystemDictionaryDesignReferenceDefinition());
            // The final sort slots SystemDictionary in by name, so the eleven results come in the
            // same kind order as GetAll.
            return result.OrderBy(item => item.TargetKind, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Существующий системный справочник и системная иерархия в проекте DESIGN являются только
        /// ссылками для повторного использования, а не целями выполнения.
        /// </summary>
        public static bool IsDesignReferenceOnlyTargetKind(string targetKind)
        {
            // Uses exact, case-insensitive matching without trimming, and null returns false.
            // These two names are also the only ones GetForDesignProject resolves without
            // consulting the map.
            return string.Equals(targetKind, "SystemDictionary", StringComparison.OrdinalIgnoreCase)
                || string.Equals(targetKind, "Dictionary.SystemHierarchy", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Resolves a kind for a DESIGN project. The two reference kinds map to freshly built
        /// reference definitions, and any other kind goes through Get, with its trimming and null
        /// handling.
        /// </summary>
        public static AIExecutionTargetDefinition GetForDesignProject(string targetKind)
        {
            // Compared untrimmed, so " SystemDictionary" misses this branch and reaches Get, which
            // has no such entry and returns null.
            if (string.Equals(targetKind, "SystemDictionary", StringComparison.OrdinalIgnoreCase))
                return CreateSystemDictionaryDesignReferenceDefinition();

            if (string.Equals(targetKind, "Dictionary.SystemHierarchy", StringComparison.OrdinalIgnoreCase))
                return CreateSystemHierarchyDesignReferenceDefinition();

            // Registered kinds, including SystemDictionary.SavedSelection, arrive here, because
            // only exact reference names are intercepted above.
            return Get(targetKind);
        }

        /// <summary>
        /// Builds the reference definition for an existing system dictionary. Its empty
        /// OperationCodes list offers nothing to execute, DefaultGroupId is null, and
        /// TargetKindActions is left unassigned. DesignCoreAllowed true puts it in
        /// GetForDesignCoreProject. Its empty stage list matches no completion stage.
        /// </summary>
        private static AIExecutionTargetDefinition CreateSystemDictionaryDesignReferenceDefinition()
        {
            // GnType holds the numeric value of the MSHGnTypes member, the same encoding GnTarget
            // uses for registered Gn objects. Consumers can therefore compare it with parent type
            // lists such as AllowedParentGnTypes.
            return new AIExecutionTargetDefinition
            {
                TargetKind = "SystemDictionary",
                Description = "Существующий системный справочник как DESIGN reference/reuse entity; сам объект не является execution target.",
                DefaultGroupId = null,
                IdentityMode = "GN_GENERATED_CODE",
                GnType = Convert.ToInt32(MSHGnTypes.SystemDictionary),
                OperationCodes = new List<string>(),
                ReadSectionHints = new List<string> { "dictionary.structure" },
                DesignCoreAllowed = true,
                DesignCompletionStages = new List<string>()
            };
        }

        /// <summary>
        /// Builds the reference definition for an existing system hierarchy, a new instance per
        /// call. It differs from the system dictionary reference in three ways: it has two
        /// hierarchy read hints, it is excluded from the DESIGN core list, and it is listed under
        /// dictionary_completion.
        /// </summary>
        private static AIExecutionTargetDefinition CreateSystemHierarchyDesignReferenceDefinition()
        {
            // The stage list is assigned directly rather than filtered through the stage catalog.
            // GetForDesignCompletionStage never reads it, because that method appends this
            // definition by its own check on the stage name.
            return new AIExecutionTargetDefinition
            {
                TargetKind = "Dictionary.SystemHierarchy",
                Description = "Существующая системная иерархия как DESIGN reference/reuse entity; сама иерархия не является execution target.",
                DefaultGroupId = null,
                IdentityMode = "GN_GENERATED_CODE",
                GnType = Convert.ToInt32(MSHGnTypes.SystemHierarchy),
                OperationCodes = new List<string>(),
                ReadSectionHints = new List<string> { "hierarchy.structure", "hierarchy.dictionary" },
                // Системные иерархии проектируются только в DESIGN_COMPLETION, после полной материализации
                // пользовательского справочника. Это не существующие execution target operations.
                DesignCoreAllowed = false,
                DesignCompletionStages = new List<string> { "dictionary_completion" }
            };
        }


        /// <summary>
        /// Computes the flat operation-code list of a Gn target. The order is create, edit
        /// description, then delete and move for non-system types, then edit properties when
        /// requested and supported. Worksheet with includeProperties true gets up to five codes.
        /// UserFolder gets up to four, because it is not in SupportsNativeEditProperties.
        /// </summary>
        private static List<string> CoreOperations(MSHGnTypes gnType, bool includeProperties)
        {
            // Create and edit description are requested for every type, including system types. A
            // blank result from the registrar is removed by the final filter.
            var operations = new List<string>
            {
                MShGnOperationsRegistrar.GetCreateOperationCode(gnType),
                MShGnOperationsRegistrar.GetEditDescriptionOperationCode(gnType)
            };

            // The choice of delete and move here is made by Gn type, not by whether the registrar
            // has a code for them.
            switch (gnType)
            {
                // System folders, dictionaries and hierarchies get no delete or move code.
                case MSHGnTypes.SystemFolder:
                case MSHGnTypes.SystemDictionary:
                case MSHGnTypes.SystemHierarchy:
                    break;
                // Every other type asks the registrar for both codes, and a blank answer is
                // dropped at the end.
                default:
                    operations.Add(MShGnOperationsRegistrar.GetDeleteOperationCode(gnType));
                    operations.Add(MShGnOperationsRegistrar.GetMoveOperationCode(gnType));
                    break;
            }

            // Both conditions must hold. A caller can suppress properties with includeProperties
            // false, but cannot add them for a type outside SupportsNativeEditProperties.
            if (includeProperties && SupportsNativeEditProperties(gnType))
                operations.Add(MShGnOperationsRegistrar.GetEditPropertiesOperationCode(gnType));

            // Blank codes are removed. Distinct ignores case and keeps the first occurrence, so
            // the create, edit, delete, move, properties order survives.
            return operations
                .Where(code => !string.IsNullOrWhiteSpace(code))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Lists the Gn types that have a native edit-properties operation. CoreOperations and
        /// StandaloneGnTargetKindActions both consult it. Adding a type here therefore adds the
        /// properties code to that type's flat list and to its create and edit actions together,
        /// for any GnTarget left at the default includeProperties.
        /// </summary>
        private static bool SupportsNativeEditProperties(MSHGnTypes gnType)
        {
            // Workbook, UserFolder, Area, UserDictionary, Task, ActionGroup, TableData and Report
            // are not listed and return false.
            switch (gnType)
            {
                case MSHGnTypes.DicAttribute:
                case MSHGnTypes.UserHierarchy:
                case MSHGnTypes.Worksheet:
                case MSHGnTypes.WorksheetWithDic:
                case MSHGnTypes.DBImport:
                case MSHGnTypes.DBExport:
                case MSHGnTypes.PythonProgramm:
                case MSHGnTypes.WebImport:
                case MSHGnTypes.WebExport:
                case MSHGnTypes.Copy:
                case MSHGnTypes.FileImport:
                case MSHGnTypes.FileExport:
                case MSHGnTypes.ExcelImport:
                    return true;
                default:
                    return false;
            }
        }




        /// <summary>
        /// Wraps one semantic action name with its description and operation codes. A null params
        /// array becomes empty. Blank codes are removed, and duplicates collapse ignoring case with
        /// the first occurrence kept. Callers can therefore pass registrar results straight in.
        /// </summary>
        private static AIExecutionTargetKindActionDefinition TargetKindAction(
            string action,
            string description,
            params string[] operationCodes)
        {
            // The codes keep the order the caller gave, which is the order a consumer sees when it
            // reads an action.
            return new AIExecutionTargetKindActionDefinition
            {
                Action = action,
                Description = description,
                OperationCodes = (operationCodes ?? new string[0])
                    .Where(code => !string.IsNullOrWhiteSpace(code))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList()
            };
        }

        /// <summary>
        /// Derives the per-action code sets for a Gn target. Unlike CoreOperations, which decides
        /// delete and move by Gn type, this adds them whenever the registrar returns a non-blank
        /// code. Create also carries the edit codes, so a new object reaches its requested final
        /// state in one action. Edit omits the create code, so it cannot yield a new object.
        /// </summary>
        private static List<AIExecutionTargetKindActionDefinition> StandaloneGnTargetKindActions(
            MSHGnTypes gnType,
            bool includeProperties,
            IEnumerable<string> additionalOperations)
        {
            // Create and edit description are fetched once here and shared by both action sets
            // below.
            string createCode = MShGnOperationsRegistrar.GetCreateOperationCode(gnType);
            string editCode = MShGnOperationsRegistrar.GetEditDescriptionOperationCode(gnType);
            // Null unless properties are requested and the type supports them. The filters below
            // then drop the null.
            string propertiesCode = includeProperties && SupportsNativeEditProperties(gnType)
                ? MShGnOperationsRegistrar.GetEditPropertiesOperationCode(gnType)
                : null;
            // Blank extras are removed here. Duplicates among extras are removed only when they
            // are merged into each action list.
            var additional = (additionalOperations ?? Enumerable.Empty<string>())
                .Where(code => !string.IsNullOrWhiteSpace(code))
                .ToList();

            // Take UserDictionary.Object, whose only extra is the edit-dictionary-properties code
            // and whose type has no native properties operation. Create then holds create, edit
            // description and edit dictionary properties.
            var createCodes = new[] { createCode, editCode, propertiesCode }
                .Concat(additional)
                .Where(code => !string.IsNullOrWhiteSpace(code))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // For the same UserDictionary.Object, edit holds edit description and edit dictionary
            // properties. Extras go into every edit action, so any extra code must be valid on an
            // existing object.
            var editCodes = new[] { editCode, propertiesCode }
                .Concat(additional)
                .Where(code => !string.IsNullOrWhiteSpace(code))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Create and edit are always produced, even when every code inside one of them is
            // blank. Delete and move follow only when their codes exist.
            var actions = new List<AIExecutionTargetKindActionDefinition>
            {
                TargetKindAction(
                    "create",
                    "Create this standalone Gn object and apply all description/property operations needed for its requested final state.",
                    createCodes.ToArray()),
                TargetKindAction(
                    "edit",
                    "Edit the existing standalone Gn object description/properties without creating a new object.",
                    editCodes.ToArray())
            };

            // These two are fetched regardless of Gn type. Whether the actions appear depends only
            // on the registrar's answer.
            string deleteCode = MShGnOperationsRegistrar.GetDeleteOperationCode(gnType);
            string moveCode = MShGnOperationsRegistrar.GetMoveOperationCode(gnType);
            // A blank delete code means the definition offers no delete action at all, rather than
            // an action with an empty code list.
            if (!string.IsNullOrWhiteSpace(deleteCode))
                actions.Add(TargetKindAction("delete",
                    "Delete this existing standalone Gn object.",
                    deleteCode));

            // The same rule holds for move. When both codes exist, the actions come in the order
            // create, edit, delete, move.
            if (!string.IsNullOrWhiteSpace(moveCode))
                actions.Add(TargetKindAction("move",
                    "Move this existing standalone Gn object to another structural parent/position.",
                    moveCode));

            return actions;
        }

        /// <summary>
        /// Builds the single-action list for component targets whose only meaning is a final-state
        /// edit. ComponentTarget falls back to it when no explicit actions are passed, handing over
        /// all of the target's operation codes.
        /// </summary>
        private static List<AIExecutionTargetKindActionDefinition> EditStateTargetKindActions(
            string description,
            params string[] operationCodes)
        {
            return new List<AIExecutionTargetKindActionDefinition>
            {
                TargetKindAction("edit", description, operationCodes)
            };
        }

        /// <summary>
        /// Adds structural-parent rules to a Gn target according to its type. Each rule sets
        /// ParentRequired, the allowed parent Gn type codes and a ParentRule text. All rules except
        /// Task's also set the allowed parent target kinds, listed in the same order as the Gn
        /// types. Any other type keeps its parent fields unchanged.
        /// </summary>
        private static void ApplyJobsStructuralParentContract(
            AIExecutionTargetDefinition definition,
            MSHGnTypes gnType)
        {
            // A null definition is ignored rather than raising an error. GnTarget always passes
            // the object it has just built.
            if (definition == null) return;

            // Task gets only a Gn-type restriction to SystemFolder, which has no registered target
            // kind in this catalog. AllowedParentTargetKinds therefore stays unset, and the rule
            // text directs callers to name the parent by its existing object id.
            if (gnType == MSHGnTypes.Task)
            {
                definition.ParentRequired = true;
                definition.AllowedParentGnTypes = new List<int> { Convert.ToInt32(MSHGnTypes.SystemFolder) };
                definition.ParentRule = "Task.Object — контейнер задания. Его structural parent — существующий системный раздел заданий (специальный SystemFolder). Для нового Task используй parent_object_id этого раздела из полного перечня объектов; Task не создаётся внутри Worksheet/Area.";
                return;
            }

            // ActionGroup may only sit under a Task, either an existing one or one created in the
            // same request.
            if (gnType == MSHGnTypes.ActionGroup)
            {
                definition.ParentRequired = true;
                // The kind and the Gn type name the same parent, so a new parent and an existing
                // parent are both checked against Task.
                definition.AllowedParentTargetKinds = new List<string> { "Task.Object" };
                definition.AllowedParentGnTypes = new List<int> { Convert.ToInt32(MSHGnTypes.Task) };
                definition.ParentRule = "ActionGroup.Object — необязательный контейнер внутри Task. Родитель должен быть Task.Object: существующий через parent_object_id либо новый через parent_target_id.";
                return;
            }

            // Types in neither case, such as Worksheet, Area or Report, fall through with no
            // parent contract. The same holds for TableData.
            switch (gnType)
            {
                // The three import types also accept TableData as a parent, because under
                // TableData they serve as its own load source rather than as a Task action.
                case MSHGnTypes.DBImport:
                case MSHGnTypes.WebImport:
                case MSHGnTypes.FileImport:
                    definition.ParentRequired = true;
                    definition.AllowedParentTargetKinds = new List<string> { "Task.Object", "ActionGroup.Object", "TableData.Object" };
                    definition.AllowedParentGnTypes = new List<int>
                    {
                        Convert.ToInt32(MSHGnTypes.Task),
                        Convert.ToInt32(MSHGnTypes.ActionGroup),
                        Convert.ToInt32(MSHGnTypes.TableData)
                    };
                    definition.ParentRule = "DBImport/WebImport/FileImport могут быть действием Task/ActionGroup либо непосредственным источником загрузки TableData. Для источника TableData родитель должен быть TableData.Object: существующий через parent_object_id либо новый через parent_target_id; Task.Object в этом случае не создаётся.";
                    break;

                // ExcelImport is grouped with the export-style actions, so unlike the other
                // imports it cannot take a TableData parent.
                case MSHGnTypes.DBExport:
                case MSHGnTypes.PythonProgramm:
                case MSHGnTypes.WebExport:
                case MSHGnTypes.Copy:
                case MSHGnTypes.FileExport:
                case MSHGnTypes.ExcelImport:
                    definition.ParentRequired = true;
                    definition.AllowedParentTargetKinds = new List<string> { "Task.Object", "ActionGroup.Object" };
                    definition.AllowedParentGnTypes = new List<int>
                    {
                        Convert.ToInt32(MSHGnTypes.Task),
                        Convert.ToInt32(MSHGnTypes.ActionGroup)
                    };
                    definition.ParentRule = "Это действие задания, а не контейнер Task. Родитель должен быть Task.Object или ActionGroup.Object: существующий через parent_object_id либо новый через parent_target_id.";
                    break;
            }
        }

        /// <summary>
        /// Builds a registered definition for a standalone Gn object with GN_GENERATED_CODE
        /// identity. The flat OperationCodes and the per-action sets derive from the same gnType,
        /// includeProperties and extras, so they stay in agreement. The job parent contract is
        /// applied last, to the finished object.
        /// </summary>
        private static AIExecutionTargetDefinition GnTarget(
            string kind,
            MSHGnTypes gnType,
            string group,
            string description,
            bool includeProperties = true,
            IEnumerable<string> additionalOperations = null,
            IEnumerable<string> readHints = null,
            bool designCoreAllowed = false,
            IEnumerable<string> designCompletionStages = null)
        {
            // CoreOperations returns a new list, so appending extras here affects only this
            // definition.
            var operations = CoreOperations(gnType, includeProperties);
            // Blank extras are skipped now, and duplicates between core and extra codes are
            // removed when OperationCodes is assigned.
            if (additionalOperations != null)
                operations.AddRange(additionalOperations.Where(code => !string.IsNullOrWhiteSpace(code)));

            // Read hints are deduplicated ignoring case but are not filtered for blanks.
            // Completion stages pass through AIDesignCompletionStageCatalog.Contains. A stage name
            // that catalog does not know is dropped, and the target then never appears in that
            // stage's list.
            var definition = new AIExecutionTargetDefinition
            {
                TargetKind = kind,
                Description = description,
                DefaultGroupId = group,
                IdentityMode = "GN_GENERATED_CODE",
                GnType = Convert.ToInt32(gnType),
                OperationCodes = operations.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                TargetKindActions = StandaloneGnTargetKindActions(
                    gnType, includeProperties, additionalOperations),
                ReadSectionHints = (readHints ?? Enumerable.Empty<string>()).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                DesignCoreAllowed = designCoreAllowed,
                DesignCompletionStages = (designCompletionStages ?? Enumerable.Empty<string>()).Where(AIDesignCompletionStageCatalog.Contains).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
            };

            // Runs after the initializer so it can add parent fields to the built object. For
            // types outside the job family it changes nothing.
            ApplyJobsStructuralParentContract(definition, gnType);
            return definition;
        }

        /// <summary>
        /// Builds a registered definition for a part or state of an existing object, such as an
        /// Area layout, a mapping or a profile. It sets no GnType and applies no parent contract.
        /// The caller supplies the identity mode, which is INPUT_IDENTITY or LIST_POSITION in the
        /// current entries.
        /// </summary>
        private static AIExecutionTargetDefinition ComponentTarget(
            string kind,
            string group,
            string identityMode,
            string description,
            IEnumerable<string> operations,
            IEnumerable<string> readHints = null,
            bool designCoreAllowed = false,
            IEnumerable<string> designCompletionStages = null,
            IEnumerable<AIExecutionTargetKindActionDefinition> targetKindActions = null)
        {
            // Without explicit actions, one edit action holds every operation code.
            // WorkbookWithDic.Selection, for example, gets a single edit action with its
            // define-selection code. An explicit array replaces the default entirely, its null
            // items are dropped, and its codes are taken as given.
            return new AIExecutionTargetDefinition
            {
                TargetKind = kind,
                Description = description,
                DefaultGroupId = group,
                IdentityMode = identityMode,
                OperationCodes = (operations ?? Enumerable.Empty<string>()).Where(code => !string.IsNullOrWhiteSpace(code)).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                TargetKindActions = (targetKindActions ?? EditStateTargetKindActions(
                    "Set/change the final state represented by this target_kind.",
                    (operations ?? Enumerable.Empty<string>()).ToArray()))
                    .Where(item => item != null).ToList(),
                ReadSectionHints = (readHints ?? Enumerable.Empty<string>()).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                DesignCoreAllowed = designCoreAllowed,
                DesignCompletionStages = (designCompletionStages ?? Enumerable.Empty<string>()).Where(AIDesignCompletionStageCatalog.Contains).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
            };
        }

        /// <summary>
        /// Declares every registered target kind. TableData components reuse the Area operation
        /// codes and differ from their Area counterparts in kind, group and stages. Several kinds
        /// route many actions through one code. Area.Measures and TableData.Measures map create,
        /// edit, delete and move to the edit-measures code. Dictionary.Values uses edit-values for
        /// create and delete, and its edit also offers load-values.
        /// </summary>
        private static IEnumerable<AIExecutionTargetDefinition> BuildDefinitions()
        {
            // Gn object kinds use GnTarget and component kinds use ComponentTarget. LIST_POSITION
            // appears only on the Area and TableData formula and axis-format-rule lists, whose
            // order matters. Three kinds use literal operation codes rather than registrar ones:
            // the administrative dictionary load and the two version-parameter kinds.
            // UserFolder.Object, Administration.Dictionary.Values and
            // VersionParameter.DevelopmentValues have neither a stage nor the DESIGN core flag.
            // They surface only through Get and GetAll.
            return new List<AIExecutionTargetDefinition>
            {
                // Структура пользовательской модели и описание
                GnTarget("UserFolder.Object", MSHGnTypes.UserFolder, "execution_model_structure", "Пользовательская группа модели.", readHints: new[] { "folder.children" }),
                GnTarget("Workbook.Object", MSHGnTypes.Workbook, "execution_model_structure", "Книга модели.", designCoreAllowed: true, readHints: new[] { "workbook.structure" }),
                GnTarget("WorkbookWithDic.Object", MSHGnTypes.WorkbookWithDic, "execution_model_structure", "Книга модели со справочником.", designCoreAllowed: true, readHints: new[] { "workbook.structure", "workbook.selection" }),
                GnTarget("Worksheet.Object", MSHGnTypes.Worksheet, "execution_model_structure", "Лист модели.", designCoreAllowed: true, readHints: new[] { "worksheet.structure" }),
                GnTarget("WorksheetWithDic.Object", MSHGnTypes.WorksheetWithDic, "execution_model_structure", "Лист модели со справочником.", designCoreAllowed: true, readHints: new[] { "worksheet.structure", "worksheet.selection" }),

                // Пользовательские справочники
                GnTarget("UserDictionary.Object", MSHGnTypes.UserDictionary, "execution_dictionaries", "Сам пользовательский справочник и его собственные свойства.", additionalOperations: new[] { MShGnOperationsRegistrar.GetEditDictionaryPropertiesOperationCode() }, designCoreAllowed: true, readHints: new[] { "dictionary.structure", "dictionary.properties" }),
                GnTarget("UserDictionaryAlias.Object", MSHGnTypes.UserDictionaryAlias, "execution_dictionaries", "Справочник-копия.", designCoreAllowed: true, readHints: new[] { "dictionary.structure" }),
                GnTarget("Dictionary.Attribute.Object", MSHGnTypes.DicAttribute, "execution_dictionaries", "Атрибут справочника как самостоятельный Gn-объект.", designCoreAllowed: false, designCompletionStages: new[] { "dictionary_completion" }, readHints: new[] { "attribute.definition", "attribute.dictionary" }),
                GnTarget("Dictionary.UserHierarchy.Object", MSHGnTypes.UserHierarchy, "execution_dictionaries", "Пользовательская иерархия справочника как самостоятельный Gn-объект.", designCoreAllowed: false, designCompletionStages: new[] { "dictionary_completion" }, readHints: new[] { "hierarchy.structure", "hierarchy.dictionary", "hierarchy.properties" }),
                ComponentTarget("Dictionary.Values", "execution_dictionaries", "INPUT_IDENTITY", "Значения/строки пользовательского справочника. Для прямых значений или присоединенного файла значения формируются через GnEditValues_8; для загрузки по явно заданному пути и имени файла либо из настроенного внешнего источника используется GnLoadValues_8. tN не используется.", operations: new[] { MShGnOperationsRegistrar.GetEditValuesOperationCode(), MShGnOperationsRegistrar.GetLoadValuesOperationCode() }, designCoreAllowed: false, designCompletionStages: new[] { "dictionary_completion" }, readHints: new[] { "dictionary.attributes", "dictionary.hierarchies", "dictionary.values" }, targetKindActions: new[]
                {
                    TargetKindAction("create", "Directly add one or more dictionary values/rows from semantic values supplied by the user/material. External-source loading is represented by edit, not create.", MShGnOperationsRegistrar.GetEditValuesOperationCode()),
                    TargetKindAction("edit", "Change/synchronize dictionary values. COMMON must choose GnEditValues_8 when values are supplied directly or in an attached material, and GnLoadValues_8 when the user supplied a filesystem path+file name or requested the configured external source.", MShGnOperationsRegistrar.GetEditValuesOperationCode(), MShGnOperationsRegistrar.GetLoadValuesOperationCode()),
                    TargetKindAction("delete", "Directly remove one or more dictionary values/rows from semantic values supplied by the user. External-source synchronization is represented by edit.", MShGnOperationsRegistrar.GetEditValuesOperationCode())
                }),
                ComponentTarget("Administration.Dictionary.Values", "execution_dictionaries", "INPUT_IDENTITY", "Административная загрузка значений существующего пользовательского справочника из внешнего источника с немедленным DicValueSave2. Используется только в интерфейсе Administration.", operations: new[] { "ADMIN_DICTIONARY_VALUES_LOAD_SAVE" }, readHints: new[] { "dictionary.attributes", "dictionary.hierarchies", "dictionary.values" }, targetKindActions: new[]
                {
                    TargetKindAction("edit", "Load/synchronize dictionary values from an explicit filesystem path+file name or configured external source and save immediately without pending/Undo.", "ADMIN_DICTIONARY_VALUES_LOAD_SAVE")
                }),
                ComponentTarget("UserDictionary.SavedSelection", "execution_globals_selections", "INPUT_IDENTITY", "Сохраненные отборы пользовательского справочника.", operations: new[] { MShGnOperationsRegistrar.GetAddSavedSelectionOperationCode(), MShGnOperationsRegistrar.GetEditSavedSelectionOperationCode(), MShGnOperationsRegistrar.GetDeleteSavedSelectionOperationCode() }, designCompletionStages: new[] { "selection_materialization" }, readHints: new[] { "dictionary.attributes", "dictionary.hierarchies", "dictionary.values", "dictionary.saved_selections" }, targetKindActions: new[]
                {
                    TargetKindAction("create", "Create a new SavedSelection inside the target dictionary.", MShGnOperationsRegistrar.GetAddSavedSelectionOperationCode()),
                    TargetKindAction("edit", "Edit an existing SavedSelection inside the target dictionary.", MShGnOperationsRegistrar.GetEditSavedSelectionOperationCode()),
                    TargetKindAction("delete", "Delete an existing SavedSelection inside the target dictionary.", MShGnOperationsRegistrar.GetDeleteSavedSelectionOperationCode())
                }),
                ComponentTarget("SystemDictionary.SavedSelection", "execution_globals_selections", "INPUT_IDENTITY", "Сохраненные отборы системного справочника.", operations: new[] { MShGnOperationsRegistrar.GetAddSavedSelectionOperationCode(), MShGnOperationsRegistrar.GetEditSavedSelectionOperationCode(), MShGnOperationsRegistrar.GetDeleteSavedSelectionOperationCode() }, designCompletionStages: new[] { "selection_materialization" }, readHints: new[] { "dictionary.attributes", "dictionary.hierarchies", "dictionary.values", "dictionary.saved_selections" }, targetKindActions: new[]
                {
                    TargetKindAction("create", "Create a new SavedSelection inside the target dictionary.", MShGnOperationsRegistrar.GetAddSavedSelectionOperationCode()),
                    TargetKindAction("edit", "Edit an existing SavedSelection inside the target dictionary.", MShGnOperationsRegistrar.GetEditSavedSelectionOperationCode()),
                    TargetKindAction("delete", "Delete an existing SavedSelection inside the target dictionary.", MShGnOperationsRegistrar.GetDeleteSavedSelectionOperationCode())
                }),

                // Отборы книг и листов со справочником
                ComponentTarget("WorkbookWithDic.Selection", "execution_model_structure", "INPUT_IDENTITY", "Отбор книги со справочником.", operations: new[] { MShGnOperationsRegistrar.GetDefineSelectionOperationCode(MSHGnTypes.WorkbookWithDic) }, designCompletionStages: new[] { "selection_materialization" }, readHints: new[] { "workbook.selection" }),
                ComponentTarget("WorksheetWithDic.Selection", "execution_model_structure", "INPUT_IDENTITY", "Отбор листа со справочником.", operations: new[] { MShGnOperationsRegistrar.GetDefineSelectionOperationCode(MSHGnTypes.WorksheetWithDic) }, designCompletionStages: new[] { "selection_materialization" }, readHints: new[] { "worksheet.selection" }),

                // Область данных
                GnTarget("Area.Object", MSHGnTypes.Area, "execution_model_structure", "Сама область данных; создание, описание, перемещение и удаление.", designCoreAllowed: true, readHints: new[] { "area.summary" }),

                // Настройка представления/Area
                ComponentTarget("Area.DictionaryStructure", "execution_area_layout", "INPUT_IDENTITY", "Подключение справочников к Area и их расположение: по какой оси — горизонтальной или вертикальной — находится каждый справочник и в каком порядке справочники следуют на этой оси. Не определяет отображаемые поля справочника — заголовки таблицы Area. MEASURES/Variables встроен в Area по умолчанию и НИКОГДА не является Area.DictionaryStructure.", operations: new[] { MShGnOperationsRegistrar.GetDefineAreaDictionariesOperationCode(), MShGnOperationsRegistrar.GetMoveAreaDictionaryOperationCode() }, designCoreAllowed: true, designCompletionStages: new[] { "area_layout_completion" }, readHints: new[] { "area.dictionaries", "area.axes" }, targetKindActions: new[]
                {
                    TargetKindAction("create", "Connect a dictionary to Area; Move may additionally be needed to reach the requested horizontal/vertical axis and order.", MShGnOperationsRegistrar.GetDefineAreaDictionariesOperationCode(), MShGnOperationsRegistrar.GetMoveAreaDictionaryOperationCode()),
                    TargetKindAction("edit", "Change Area dictionary connection/placement; membership and axis/order operations are available when required by target_spec.", MShGnOperationsRegistrar.GetDefineAreaDictionariesOperationCode(), MShGnOperationsRegistrar.GetMoveAreaDictionaryOperationCode()),
                    TargetKindAction("delete", "Disconnect a dictionary from Area by defining the complete final dictionary set.", MShGnOperationsRegistrar.GetDefineAreaDictionariesOperationCode()),
                    TargetKindAction("move", "Change axis and/or order of an already connected Area dictionary.", MShGnOperationsRegistrar.GetMoveAreaDictionaryOperationCode())
                }),
                ComponentTarget("Area.Dictionary.Selection", "execution_area_layout", "INPUT_IDENTITY", "Отбор и иерархия отображения справочника Area.", operations: new[] { MShGnOperationsRegistrar.GetEditAreaSelectionOperationCode() }, designCoreAllowed: false, designCompletionStages: new[] { "selection_materialization", "area_layout_completion" }, readHints: new[] { "area.dictionaries", "area.selections" }),
                ComponentTarget("Area.Dictionary.DisplayFields", "execution_area_layout", "INPUT_IDENTITY", "Выбор полей справочника, которые отображаются в виде заголовков в таблице Area для его значений. Применяется к обычным справочникам и к встроенному служебному MEASURES/Variables slice; для MEASURES задаёт только display semantics и не означает dictionary membership, axis или position. Может включать код, значения атрибутов и другие значения.", operations: new[] { MShGnOperationsRegistrar.GetEditAreaDisplayedFieldsOperationCode() }, designCoreAllowed: false, designCompletionStages: new[] { "area_layout_completion" }, readHints: new[] { "area.dictionaries", "area.measures", "area.displayed_fields" }),
                ComponentTarget("Area.Measures", "execution_model_structure", "INPUT_IDENTITY", "Состав, порядок и свойства показателей/переменных Area. Верхнеуровневая identity target относится к Area; FormulaIdent отдельных measures находятся в target_spec.measures[]. Внутренние ADD/UPDATE/DELETE/MOVE задаются в target_spec/native measureChanges; одна native operation обслуживает все эти semantic actions.", operations: new[] { MShGnOperationsRegistrar.GetEditAreaMeasuresOperationCode() }, designCoreAllowed: true, readHints: new[] { "area.measures" }, targetKindActions: new[]
                {
                    TargetKindAction("create", "Add one or more Area measures; exact ADD actions are carried inside target_spec/native measureChanges.", MShGnOperationsRegistrar.GetEditAreaMeasuresOperationCode()),
                    TargetKindAction("edit", "Apply mixed or update measure-list changes; exact actions are carried inside target_spec/native measureChanges.", MShGnOperationsRegistrar.GetEditAreaMeasuresOperationCode()),
                    TargetKindAction("delete", "Delete one or more Area measures; exact DELETE actions are carried inside target_spec/native measureChanges.", MShGnOperationsRegistrar.GetEditAreaMeasuresOperationCode()),
                    TargetKindAction("move", "Reorder Area measures; exact MOVE actions are carried inside target_spec/native measureChanges.", MShGnOperationsRegistrar.GetEditAreaMeasuresOperationCode())
                }),
                ComponentTarget("Area.Formulas", "execution_calculations", "LIST_POSITION", "Формулы показателей Area, их порядок, отборы и расчет по иерархиям.", operations: new[] { MShGnOperationsRegistrar.GetCreateAreaMeasureFormulaOperationCode(), MShGnOperationsRegistrar.GetEditAreaMeasureFormulaOperationCode(), MShGnOperationsRegistrar.GetDeleteAreaMeasureFormulaOperationCode(), MShGnOperationsRegistrar.GetMoveAreaMeasureFormulaOperationCode(), MShGnOperationsRegistrar.GetSetAreaMeasureFormulaSelectionsOperationCode(), MShGnOperationsRegistrar.GetToggleAreaMeasureFormulaHierarchyCalculationOperationCode() }, designCoreAllowed: true, designCompletionStages: new[] { "formula_completion" }, readHints: new[] { "area.measures", "area.formulas", "area.dictionaries", "area.selections" }, targetKindActions: new[]
                {
                    TargetKindAction("create", "Create a new formula row for a measure.", MShGnOperationsRegistrar.GetCreateAreaMeasureFormulaOperationCode(), MShGnOperationsRegistrar.GetSetAreaMeasureFormulaSelectionsOperationCode(), MShGnOperationsRegistrar.GetToggleAreaMeasureFormulaHierarchyCalculationOperationCode()),
                    TargetKindAction("edit", "Patch an existing formula row.", MShGnOperationsRegistrar.GetEditAreaMeasureFormulaOperationCode(), MShGnOperationsRegistrar.GetSetAreaMeasureFormulaSelectionsOperationCode(), MShGnOperationsRegistrar.GetToggleAreaMeasureFormulaHierarchyCalculationOperationCode()),
                    TargetKindAction("delete", "Delete an existing formula row.", MShGnOperationsRegistrar.GetDeleteAreaMeasureFormulaOperationCode()),
                    TargetKindAction("move", "Move an existing formula row.", MShGnOperationsRegistrar.GetMoveAreaMeasureFormulaOperationCode())
                }),
                ComponentTarget("Area.Axis.Filters", "execution_area_layout", "INPUT_IDENTITY", "Фильтры горизонтальной и вертикальной осей Area как state slots. Добавление, замена и очистка являются edit конечного состояния, а не CRUD дочернего объекта.", operations: new[] { MShGnOperationsRegistrar.GetSetAreaHorizontalFilterOperationCode(), MShGnOperationsRegistrar.GetSetAreaVerticalFilterOperationCode() }, designCoreAllowed: false, designCompletionStages: new[] { "area_layout_completion" }, readHints: new[] { "area.dictionaries", "area.axes", "area.filters" }, targetKindActions: new[]
                {
                    TargetKindAction("edit", "Set, replace or explicitly clear the final horizontal/vertical axis-filter state.", MShGnOperationsRegistrar.GetSetAreaHorizontalFilterOperationCode(), MShGnOperationsRegistrar.GetSetAreaVerticalFilterOperationCode())
                }),

                // Форматирование Area
                ComponentTarget("Area.DictionaryAllLabelFormatting", "execution_formatting", "INPUT_IDENTITY", "Единое форматирование всех заголовков конкретного справочника Area. Применяется одинаково ко всем значениям справочника: если справочник расположен по горизонтали — ко всем соответствующим строкам заголовочной части; если по вертикали — ко всем соответствующим столбцам. Включает обычные и узловые заголовки. Если формат зависит от конкретного значения, набора значений, selection или expression, используй Area.AxisFormatRules.", operations: new[] { MShGnOperationsRegistrar.GetSetAreaDictionaryFormatOperationCode() }, designCoreAllowed: false, designCompletionStages: new[] { "formatting_completion" }, readHints: new[] { "area.formatting" }),
                ComponentTarget("Area.FormatParameters", "execution_formatting", "INPUT_IDENTITY", "Базовое форматирование данных всей Area; наименование Area форматируется отдельными AreaLabel-параметрами. Этот механизм применяется после DictionaryAllLabelFormatting и до форматирования конкретных переменных.", operations: new[] { MShGnOperationsRegistrar.GetEditAreaFormatParametersOperationCode() }, designCoreAllowed: false, designCompletionStages: new[] { "formatting_completion" }, readHints: new[] { "area.formatting" }),
                ComponentTarget("Area.AxisFormatRules", "execution_formatting", "LIST_POSITION", "Динамические правила форматирования Area. Используй, когда формат зависит от конкретного значения или набора значений справочника, selection либо expression. Каждое правило привязано к горизонтальной или вертикальной оси, задаёт RuleSelection/RuleExpression и форматируемую часть (header/extHeader/data). Горизонтальная ось соответствует строкам, вертикальная — столбцам. Правила применяются после остальных механизмов; их порядок внутри списка значим.", operations: new[] { MShGnOperationsRegistrar.GetCreateAreaAxisFormatRuleOperationCode(), MShGnOperationsRegistrar.GetEditAreaAxisFormatRuleOperationCode(), MShGnOperationsRegistrar.GetDeleteAreaAxisFormatRuleOperationCode(), MShGnOperationsRegistrar.GetMoveAreaAxisFormatRuleOperationCode() }, designCoreAllowed: false, designCompletionStages: new[] { "formatting_completion" }, readHints: new[] { "area.formatting" }, targetKindActions: new[]
                {
                    TargetKindAction("create", "Create a new AxisFormatRule.", MShGnOperationsRegistrar.GetCreateAreaAxisFormatRuleOperationCode()),
                    TargetKindAction("edit", "Patch an existing AxisFormatRule.", MShGnOperationsRegistrar.GetEditAreaAxisFormatRuleOperationCode()),
                    TargetKindAction("delete", "Delete an existing AxisFormatRule.", MShGnOperationsRegistrar.GetDeleteAreaAxisFormatRuleOperationCode()),
                    TargetKindAction("move", "Move/reorder an existing AxisFormatRule.", MShGnOperationsRegistrar.GetMoveAreaAxisFormatRuleOperationCode())
                }),
                ComponentTarget("Area.MeasureDataFormat", "execution_formatting", "INPUT_IDENTITY", "Формат данных конкретной переменной Area. Если срез MEASURES расположен по горизонтали, формат применяется ко всем данным соответствующих переменной строк; если по вертикали — ко всем данным соответствующих столбцов. Применяется после общего формата данных Area и до динамических правил.", operations: new[] { MShGnOperationsRegistrar.GetDefineAreaMeasureDataFormatOperationCode() }, designCoreAllowed: false, designCompletionStages: new[] { "formatting_completion" }, readHints: new[] { "area.formatting" }),
                ComponentTarget("Area.MeasureHeaderLevel", "execution_formatting", "INPUT_IDENTITY", "Отступ заголовка отдельной переменной Area от левого края (headLevel >= 0). Это параметр размещения заголовка, а не механизм форматирования данных.", operations: new[] { MShGnOperationsRegistrar.GetSetAreaMeasureHeaderLevelOperationCode() }, designCoreAllowed: false, designCompletionStages: new[] { "formatting_completion" }, readHints: new[] { "area.formatting" }, targetKindActions: new[]
                {
                    TargetKindAction("edit", "Set/change the indentation of an individual Area measure header from the left edge (headLevel >= 0).", MShGnOperationsRegistrar.GetSetAreaMeasureHeaderLevelOperationCode())
                }),

                // TableData
                GnTarget("TableData.Object", MSHGnTypes.TableData, "execution_jobs", "Самостоятельный служебный объект табличных данных для настройки шаблонов Area (filters, selections, mappings и другие configuration rules). Его данные не являются пользовательскими значениями Area и напрямую не отображаются пользователю как данные модели; не создавай TableData только из-за таблицы/числовых примеров в запросе.", designCoreAllowed: false, designCompletionStages: new[] { "table_data_completion" }, readHints: new[] { "table_data.structure", "area.summary" }),
                ComponentTarget("TableData.DictionaryLayout", "execution_jobs", "INPUT_IDENTITY", "Состав, ось и порядок справочников TableData.", operations: new[] { MShGnOperationsRegistrar.GetDefineAreaDictionariesOperationCode(), MShGnOperationsRegistrar.GetMoveAreaDictionaryOperationCode() }, designCoreAllowed: false, designCompletionStages: new[] { "table_data_completion" }, readHints: new[] { "area.dictionaries", "area.axes" }, targetKindActions: new[]
                {
                    TargetKindAction("create", "Add dictionary membership to TableData layout; Move may additionally be needed for requested axis/order.", MShGnOperationsRegistrar.GetDefineAreaDictionariesOperationCode(), MShGnOperationsRegistrar.GetMoveAreaDictionaryOperationCode()),
                    TargetKindAction("edit", "Change TableData dictionary layout state; membership and axis/order operations are both available when needed.", MShGnOperationsRegistrar.GetDefineAreaDictionariesOperationCode(), MShGnOperationsRegistrar.GetMoveAreaDictionaryOperationCode()),
                    TargetKindAction("delete", "Remove dictionary membership from TableData layout by defining the complete final dictionary state.", MShGnOperationsRegistrar.GetDefineAreaDictionariesOperationCode()),
                    TargetKindAction("move", "Change axis and/or order of an already connected TableData dictionary.", MShGnOperationsRegistrar.GetMoveAreaDictionaryOperationCode())
                }),
                ComponentTarget("TableData.Dictionary.Selection", "execution_jobs", "INPUT_IDENTITY", "Отбор и иерархия отображения справочника TableData.", operations: new[] { MShGnOperationsRegistrar.GetEditAreaSelectionOperationCode() }, designCoreAllowed: false, designCompletionStages: new[] { "table_data_completion" }, readHints: new[] { "area.dictionaries", "area.selections" }),
                ComponentTarget("TableData.Dictionary.DisplayFields", "execution_jobs", "INPUT_IDENTITY", "Полный набор отображаемых полей одного или нескольких справочников TableData; допустим один общий target либо несколько dictionary-specific targets.", operations: new[] { MShGnOperationsRegistrar.GetEditAreaDisplayedFieldsOperationCode() }, designCoreAllowed: false, designCompletionStages: new[] { "table_data_completion" }, readHints: new[] { "area.dictionaries", "area.displayed_fields" }),
                ComponentTarget("TableData.Measures", "execution_jobs", "INPUT_IDENTITY", "Состав, порядок и свойства показателей TableData; внутренние ADD/UPDATE/DELETE/MOVE задаются в target_spec/native measureChanges; одна native operation обслуживает все semantic actions.", operations: new[] { MShGnOperationsRegistrar.GetEditAreaMeasuresOperationCode() }, designCoreAllowed: false, designCompletionStages: new[] { "table_data_completion" }, readHints: new[] { "area.measures" }, targetKindActions: new[]
                {
                    TargetKindAction("create", "Add one or more TableData measures through measureChanges.", MShGnOperationsRegistrar.GetEditAreaMeasuresOperationCode()),
                    TargetKindAction("edit", "Apply mixed or update TableData measure-list changes through measureChanges.", MShGnOperationsRegistrar.GetEditAreaMeasuresOperationCode()),
                    TargetKindAction("delete", "Delete one or more TableData measures through measureChanges.", MShGnOperationsRegistrar.GetEditAreaMeasuresOperationCode()),
                    TargetKindAction("move", "Reorder TableData measures through measureChanges.", MShGnOperationsRegistrar.GetEditAreaMeasuresOperationCode())
                }),
                ComponentTarget("TableData.Formulas", "execution_jobs", "LIST_POSITION", "Формулы показателей TableData, их порядок, отборы и расчет по иерархиям.", operations: new[] { MShGnOperationsRegistrar.GetCreateAreaMeasureFormulaOperationCode(), MShGnOperationsRegistrar.GetEditAreaMeasureFormulaOperationCode(), MShGnOperationsRegistrar.GetDeleteAreaMeasureFormulaOperationCode(), MShGnOperationsRegistrar.GetMoveAreaMeasureFormulaOperationCode(), MShGnOperationsRegistrar.GetSetAreaMeasureFormulaSelectionsOperationCode(), MShGnOperationsRegistrar.GetToggleAreaMeasureFormulaHierarchyCalculationOperationCode() }, designCoreAllowed: false, designCompletionStages: new[] { "table_data_completion" }, readHints: new[] { "area.measures", "area.formulas", "area.dictionaries", "area.selections" }, targetKindActions: new[]
                {
                    TargetKindAction("create", "Create a new formula row for a TableData measure.", MShGnOperationsRegistrar.GetCreateAreaMeasureFormulaOperationCode(), MShGnOperationsRegistrar.GetSetAreaMeasureFormulaSelectionsOperationCode(), MShGnOperationsRegistrar.GetToggleAreaMeasureFormulaHierarchyCalculationOperationCode()),
                    TargetKindAction("edit", "Patch an existing TableData formula row.", MShGnOperationsRegistrar.GetEditAreaMeasureFormulaOperationCode(), MShGnOperationsRegistrar.GetSetAreaMeasureFormulaSelectionsOperationCode(), MShGnOperationsRegistrar.GetToggleAreaMeasureFormulaHierarchyCalculationOperationCode()),
                    TargetKindAction("delete", "Delete an existing TableData formula row.", MShGnOperationsRegistrar.GetDeleteAreaMeasureFormulaOperationCode()),
                    TargetKindAction("move", "Move an existing TableData formula row.", MShGnOperationsRegistrar.GetMoveAreaMeasureFormulaOperationCode())
                }),
                ComponentTarget("TableData.Axis.Filters", "execution_jobs", "INPUT_IDENTITY", "Фильтры горизонтальной и вертикальной осей TableData как state slots; add/change/clear are edit final-state semantics.", operations: new[] { MShGnOperationsRegistrar.GetSetAreaHorizontalFilterOperationCode(), MShGnOperationsRegistrar.GetSetAreaVerticalFilterOperationCode() }, designCoreAllowed: false, designCompletionStages: new[] { "table_data_completion" }, readHints: new[] { "area.dictionaries", "area.axes", "area.filters" }, targetKindActions: new[]
                {
                    TargetKindAction("edit", "Set, replace or explicitly clear the final TableData horizontal/vertical axis-filter state.", MShGnOperationsRegistrar.GetSetAreaHorizontalFilterOperationCode(), MShGnOperationsRegistrar.GetSetAreaVerticalFilterOperationCode())
                }),

                // Форматирование TableData
                ComponentTarget("TableData.DictionaryAllLabelFormatting", "execution_jobs", "INPUT_IDENTITY", "Единое форматирование всех заголовков конкретного справочника TableData. Применяется одинаково ко всем значениям справочника: горизонтальное расположение соответствует строкам заголовочной части, вертикальное — столбцам; включает обычные и узловые заголовки. Если формат зависит от конкретного значения, набора значений, selection или expression, используй TableData.AxisFormatRules.", operations: new[] { MShGnOperationsRegistrar.GetSetAreaDictionaryFormatOperationCode() }, designCoreAllowed: false, designCompletionStages: new[] { "table_data_completion" }, readHints: new[] { "area.formatting" }),
                ComponentTarget("TableData.FormatParameters", "execution_jobs", "INPUT_IDENTITY", "Базовое форматирование данных всей TableData; наименование TableData задаётся отдельными AreaLabel-параметрами. Применяется после DictionaryAllLabelFormatting и до форматирования конкретных переменных.", operations: new[] { MShGnOperationsRegistrar.GetEditAreaFormatParametersOperationCode() }, designCoreAllowed: false, designCompletionStages: new[] { "table_data_completion" }, readHints: new[] { "area.formatting" }),
                ComponentTarget("TableData.AxisFormatRules", "execution_jobs", "LIST_POSITION", "Динамические правила форматирования TableData. Используй, когда формат зависит от конкретного значения или набора значений справочника, selection либо expression. Горизонтальная ось соответствует строкам, вертикальная — столбцам; правило задаёт условие и форматируемую часть. Порядок правил значим и применяется после остальных механизмов форматирования.", operations: new[] { MShGnOperationsRegistrar.GetCreateAreaAxisFormatRuleOperationCode(), MShGnOperationsRegistrar.GetEditAreaAxisFormatRuleOperationCode(), MShGnOperationsRegistrar.GetDeleteAreaAxisFormatRuleOperationCode(), MShGnOperationsRegistrar.GetMoveAreaAxisFormatRuleOperationCode() }, designCoreAllowed: false, designCompletionStages: new[] { "table_data_completion" }, readHints: new[] { "area.formatting" }, targetKindActions: new[]
                {
                    TargetKindAction("create", "Create a new TableData AxisFormatRule.", MShGnOperationsRegistrar.GetCreateAreaAxisFormatRuleOperationCode()),
                    TargetKindAction("edit", "Patch an existing TableData AxisFormatRule.", MShGnOperationsRegistrar.GetEditAreaAxisFormatRuleOperationCode()),
                    TargetKindAction("delete", "Delete an existing TableData AxisFormatRule.", MShGnOperationsRegistrar.GetDeleteAreaAxisFormatRuleOperationCode()),
                    TargetKindAction("move", "Move/reorder an existing TableData AxisFormatRule.", MShGnOperationsRegistrar.GetMoveAreaAxisFormatRuleOperationCode())
                }),
                ComponentTarget("TableData.MeasureDataFormat", "execution_jobs", "INPUT_IDENTITY", "Формат данных конкретной переменной TableData: MEASURES по горизонтали — все данные соответствующих строк, MEASURES по вертикали — все данные соответствующих столбцов.", operations: new[] { MShGnOperationsRegistrar.GetDefineAreaMeasureDataFormatOperationCode() }, designCoreAllowed: false, designCompletionStages: new[] { "table_data_completion" }, readHints: new[] { "area.formatting" }),
                ComponentTarget("TableData.MeasureHeaderLevel", "execution_jobs", "INPUT_IDENTITY", "Отступ заголовка отдельной переменной TableData от левого края (headLevel >= 0); не является механизмом форматирования данных.", operations: new[] { MShGnOperationsRegistrar.GetSetAreaMeasureHeaderLevelOperationCode() }, designCoreAllowed: false, designCompletionStages: new[] { "table_data_completion" }, readHints: new[] { "area.formatting" }),
                // Работы и обмен данными
                GnTarget("DBImport.Object", MSHGnTypes.DBImport, "execution_jobs", "Загрузка данных из БД. Может быть дочерним объектом Task/ActionGroup либо непосредственно TableData; под TableData является его собственным источником загрузки и не требует Task.Object.", designCoreAllowed: false, designCompletionStages: new[] { "jobs_exchange_completion" }, readHints: new[] { "properties" }),
                GnTarget("DBExport.Object", MSHGnTypes.DBExport, "execution_jobs", "Действие задания: передача данных в БД. Дочерний объект Task или ActionGroup; не заменяет Task.Object.", designCoreAllowed: false, designCompletionStages: new[] { "jobs_exchange_completion" }, readHints: new[] { "properties" }),
                GnTarget("PythonProgramm.Object", MSHGnTypes.PythonProgramm, "execution_jobs", "Действие задания: программа Python. Дочерний объект Task или ActionGroup; не заменяет Task.Object.", designCoreAllowed: false, designCompletionStages: new[] { "jobs_exchange_completion" }, readHints: new[] { "properties" }),
                GnTarget("Task.Object", MSHGnTypes.Task, "execution_jobs", "Задание — самостоятельный контейнер последовательности действий. Если пользователь просит создать/сделать новое задание, materialize Task.Object; конкретные загрузка/выгрузка/копирование/Python являются дочерними действиями.", designCoreAllowed: false, designCompletionStages: new[] { "jobs_exchange_completion" }, readHints: new[] { "properties" }),
                GnTarget("WebImport.Object", MSHGnTypes.WebImport, "execution_jobs", "Загрузка данных из Web-сервиса. Может быть дочерним объектом Task/ActionGroup либо непосредственно TableData; под TableData является его собственным источником загрузки и не требует Task.Object.", designCoreAllowed: false, designCompletionStages: new[] { "jobs_exchange_completion" }, readHints: new[] { "properties" }),
                GnTarget("WebExport.Object", MSHGnTypes.WebExport, "execution_jobs", "Действие задания: передача данных в Web-сервис. Дочерний объект Task или ActionGroup; не заменяет Task.Object.", designCoreAllowed: false, designCompletionStages: new[] { "jobs_exchange_completion" }, readHints: new[] { "properties" }),
                GnTarget("ActionGroup.Object", MSHGnTypes.ActionGroup, "execution_jobs", "Необязательный контейнер действий внутри Task. Может группировать действия задания и иметь собственный отбор; родитель — только Task.Object.", designCoreAllowed: false, designCompletionStages: new[] { "jobs_exchange_completion" }, readHints: new[] { "properties" }),
                GnTarget("Copy.Object", MSHGnTypes.Copy, "execution_jobs", "Действие задания: копирование. Дочерний объект Task или ActionGroup; не заменяет Task.Object.", designCoreAllowed: false, designCompletionStages: new[] { "jobs_exchange_completion" }, readHints: new[] { "properties" }),
                GnTarget("FileImport.Object", MSHGnTypes.FileImport, "execution_jobs", "Загрузка данных из файла. Может быть дочерним объектом Task/ActionGroup либо непосредственно TableData; под TableData является его собственным источником загрузки и не требует Task.Object.", designCoreAllowed: false, designCompletionStages: new[] { "jobs_exchange_completion" }, readHints: new[] { "properties" }),
                GnTarget("FileExport.Object", MSHGnTypes.FileExport, "execution_jobs", "Действие задания: выгрузка данных в текстовый файл. Дочерний объект Task или ActionGroup; не заменяет Task.Object.", designCoreAllowed: false, designCompletionStages: new[] { "jobs_exchange_completion" }, readHints: new[] { "properties" }),
                GnTarget("ExcelImport.Object", MSHGnTypes.ExcelImport, "execution_jobs", "Действие задания: загрузка данных из Excel. Дочерний объект Task или ActionGroup; не заменяет Task.Object.", designCoreAllowed: false, designCompletionStages: new[] { "jobs_exchange_completion" }, readHints: new[] { "properties" }),
                ComponentTarget("DBImport.Mapping", "execution_jobs", "INPUT_IDENTITY", "Настройка соответствия внешних данных DBImport; identity относится к самому DBImport. Если DBImport является дочерним TableData, mapping относится только к этому TableData и его переменным/справочникам. Режим isMeasMapping определяет mapping по показателям либо по областям.", operations: new[] { MShGnOperationsRegistrar.GetConfigureExternalDataMappingOperationCode(MSHGnTypes.DBImport) }, designCoreAllowed: false, designCompletionStages: new[] { "jobs_exchange_completion" }, readHints: new[] { "db_import.mapping" }),
                ComponentTarget("DBExport.Mapping", "execution_jobs", "INPUT_IDENTITY", "Настройка соответствия внешних данных действия DBExport; identity относится к самому DBExport action. Режим isMeasMapping определяет mapping по показателям либо по областям.", operations: new[] { MShGnOperationsRegistrar.GetConfigureExternalDataMappingOperationCode(MSHGnTypes.DBExport) }, designCoreAllowed: false, designCompletionStages: new[] { "jobs_exchange_completion" }, readHints: new[] { "db_export.mapping" }),
                ComponentTarget("PythonProgramm.Mapping", "execution_jobs", "INPUT_IDENTITY", "Соответствие входов/выходов PythonProgramm.", operations: new[] { MShGnOperationsRegistrar.GetConfigureExternalDataMappingOperationCode(MSHGnTypes.PythonProgramm) }, designCoreAllowed: false, designCompletionStages: new[] { "jobs_exchange_completion" }, readHints: new[] { "python_program.mapping" }),
                ComponentTarget("WebImport.Mapping", "execution_jobs", "INPUT_IDENTITY", "Настройка соответствия внешних данных WebImport; identity относится к самому WebImport. Если WebImport является дочерним TableData, mapping относится только к этому TableData и его переменным/справочникам. Режим isMeasMapping определяет mapping по показателям либо по областям.", operations: new[] { MShGnOperationsRegistrar.GetConfigureExternalDataMappingOperationCode(MSHGnTypes.WebImport) }, designCoreAllowed: false, designCompletionStages: new[] { "jobs_exchange_completion" }, readHints: new[] { "web_import.mapping" }),
                ComponentTarget("WebExport.Mapping", "execution_jobs", "INPUT_IDENTITY", "Настройка соответствия внешних данных действия WebExport; identity относится к самому WebExport action. Режим isMeasMapping определяет mapping по показателям либо по областям.", operations: new[] { MShGnOperationsRegistrar.GetConfigureExternalDataMappingOperationCode(MSHGnTypes.WebExport) }, designCoreAllowed: false, designCompletionStages: new[] { "jobs_exchange_completion" }, readHints: new[] { "web_export.mapping" }),
                ComponentTarget("FileImport.Mapping", "execution_jobs", "INPUT_IDENTITY", "Настройка соответствия колонок действия FileImport. При isMeasMapping=true каждая строка measureMappings связывает один уникальный показатель с его внешней колонкой; один measureCode нельзя повторять для разных колонок.", operations: new[] { MShGnOperationsRegistrar.GetConfigureExternalDataMappingOperationCode(MSHGnTypes.FileImport) }, designCoreAllowed: false, designCompletionStages: new[] { "jobs_exchange_completion" }, readHints: new[] { "file_import.mapping" }),
                ComponentTarget("FileExport.Mapping", "execution_jobs", "INPUT_IDENTITY", "Настройка соответствия колонок действия FileExport. При isMeasMapping=true каждая строка measureMappings связывает один уникальный показатель с его внешней колонкой; один measureCode нельзя повторять для разных колонок.", operations: new[] { MShGnOperationsRegistrar.GetConfigureExternalDataMappingOperationCode(MSHGnTypes.FileExport) }, designCoreAllowed: false, designCompletionStages: new[] { "jobs_exchange_completion" }, readHints: new[] { "file_export.mapping" }),
                ComponentTarget("ExcelImport.Mapping", "execution_jobs", "INPUT_IDENTITY", "Настройка соответствия колонок действия ExcelImport. При isMeasMapping=true каждая строка measureMappings связывает один уникальный показатель с его внешней колонкой; один measureCode нельзя повторять для разных колонок.", operations: new[] { MShGnOperationsRegistrar.GetConfigureExternalDataMappingOperationCode(MSHGnTypes.ExcelImport) }, designCoreAllowed: false, designCompletionStages: new[] { "jobs_exchange_completion" }, readHints: new[] { "excel_import.mapping" }),
                ComponentTarget("Copy.Profile", "execution_jobs", "INPUT_IDENTITY", "Профиль Copy.", operations: new[] { MShGnOperationsRegistrar.GetConfigureCopyProfileOperationCode() }, designCoreAllowed: false, designCompletionStages: new[] { "jobs_exchange_completion" }, readHints: new[] { "copy.profile" }),
                ComponentTarget("ActionGroup.Selection", "execution_jobs", "INPUT_IDENTITY", "Отбор ActionGroup.", operations: new[] { MShGnOperationsRegistrar.GetDefineSelectionOperationCode(MSHGnTypes.ActionGroup) }, designCoreAllowed: false, designCompletionStages: new[] { "jobs_exchange_completion" }, readHints: new[] { "action_group.selection" }),

                // Отчеты
                GnTarget("Report.Object", MSHGnTypes.Report, "execution_reports", "Сам объект отчета.", designCoreAllowed: false, designCompletionStages: new[] { "reports_completion" }, readHints: new[] { "report.configuration" }),
                ComponentTarget("Report.Configuration", "execution_reports", "INPUT_IDENTITY", "Конфигурация отчета.", operations: new[] { MShGnOperationsRegistrar.GetConfigureReportOperationCode() }, designCoreAllowed: false, designCompletionStages: new[] { "reports_completion" }, readHints: new[] { "report.configuration" }),

                ComponentTarget("VersionParameter.Structure", "execution_globals_selections", "INPUT_IDENTITY", "Структура общих параметров расчетного модуля.", operations: new[] { "ADMIN_VERSION_PARAMETERS_STRUCTURE_EDIT" }, designCoreAllowed: false, designCompletionStages: new[] { "selection_materialization" }),
                ComponentTarget("VersionParameter.DevelopmentValues", "execution_globals_selections", "INPUT_IDENTITY", "Значения общих параметров DevelopmentVersion.", operations: new[] { "ADMIN_DEVELOPMENT_VERSION_PARAMETERS_EDIT" })
            };
        }
    }
}
