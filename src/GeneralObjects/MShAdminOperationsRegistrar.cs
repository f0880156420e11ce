/*
 * Builds the catalogue of administrative operations for the model panel and files each one into an
 * MShOperationRegistry, together with a binding that lets it act only on a whole object of one of
 * five admin object types. Most handlers look up an instance method by name on the execution
 * context's Host through reflection, then turn its return value or exception into an
 * MShOperationResult. The task-run handler instead works directly against Globals.ThisAddIn. Each
 * definition also carries an AI-facing description assembled from per-code fixed text, and a few
 * receive argument definitions with JSON schemas. Static factory methods build the matching
 * targets, whose fixed ObjectId values are the ones the handlers compare against.
 */
using System;
using System.Reflection;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using ElveBex;
using ElveBex.DraroTro;
using ElveBex.MSHData;

namespace ElveBex.GeneralObjects
{
    /// <summary>
    /// Регистрирует административные действия ModelPanel2 в реестре операций.
    /// Обработчики вызывают методы исполнителя по рефлексии и возвращают структурированный результат.
    /// </summary>
    public static class MShAdminOperationsRegistrar
    {
        /// <summary>
        /// Object-type keys used in three places: RelatedObjectType of each definition, ObjectType
        /// of its binding, and ObjectType of the targets built by the Create*Target methods. The
        /// task-run handler compares a target against AdminTasksObjectType ignoring case.
        /// </summary>
        public const string AdminVersionsObjectType = "ADMIN_VERSIONS";
        public const string AdminFilesObjectType = "ADMIN_FILES";
        public const string AdminTableDataObjectType = "ADMIN_TABLE_DATA";
        public const string AdminDictionariesObjectType = "ADMIN_DICTIONARIES";
        public const string AdminTasksObjectType = "ADMIN_TASKS";

        /// <summary>
        /// Human-readable names paired one-to-one with the keys above. They go into
        /// RelatedObjectTypeName and, in the default branch of BuildAdminAiDescription, become the
        /// target line of the AI text.
        /// </summary>
        public const string AdminVersionsObjectTypeName = "Операции администрирования версий";
        public const string AdminFilesObjectTypeName = "Операции администрирования файлов";
        public const string AdminTableDataObjectTypeName = "Операции администрирования табличных данных";
        public const string AdminDictionariesObjectTypeName = "Операции администрирования значений справочников";
        public const string AdminTasksObjectTypeName = "Операции администрирования заданий";

        /// <summary>
        /// Every operation code except ADMIN_TABLE_DATA_LOAD is a case label in
        /// BuildAdminAiDescription, so two constants sharing a value would fail to compile there.
        /// </summary>
        public const string AdminVersionParametersStructureEditOperationCode = "ADMIN_VERSION_PARAMETERS_STRUCTURE_EDIT";
        public const string AdminDevelopmentVersionParametersEditOperationCode = "ADMIN_DEVELOPMENT_VERSION_PARAMETERS_EDIT";
        public const string AdminVersionSetOperationCode = "ADMIN_VERSION_SET";
        public const string AdminVersionCreateOperationCode = "ADMIN_VERSION_CREATE";
        public const string AdminVersionParametersEditOperationCode = "ADMIN_VERSION_PARAMETERS_EDIT";
        public const string AdminVersionsListEditOperationCode = "ADMIN_VERSIONS_LIST_EDIT";

        /// <summary>
        /// All six file codes are registered against ADMIN_FILES rather than the default versions
        /// type.
        /// </summary>
        public const string AdminFileOpenOperationCode = "ADMIN_FILE_OPEN";
        public const string AdminFileSaveOperationCode = "ADMIN_FILE_SAVE";
        public const string AdminFileCloseOperationCode = "ADMIN_FILE_CLOSE";
        public const string AdminFileCreateOperationCode = "ADMIN_FILE_CREATE";
        public const string AdminFileSyncOperationCode = "ADMIN_FILE_SYNC";
        public const string AdminFileCreateFromOperationCode = "ADMIN_FILE_CREATE_FROM";

        public const string AdminTableDataOpenOperationCode = "ADMIN_TABLE_DATA_OPEN";
        /// <summary>
        /// This code has no dedicated case in BuildAdminAiDescription, so its AI text comes from
        /// the default branch and reuses its plain description as the purpose.
        /// </summary>
        public const string AdminTableDataLoadOperationCode = "ADMIN_TABLE_DATA_LOAD";
        public const string AdminTableDataSaveOperationCode = "ADMIN_TABLE_DATA_SAVE";
        /// <summary>
        /// The edit operation goes through the generic reflective path. The load-save one has its
        /// own registration method with parameters and direct AI execution.
        /// </summary>
        public const string AdminDictionaryValuesEditOperationCode = "ADMIN_DICTIONARY_VALUES_EDIT";
        public const string AdminDictionaryValuesLoadSaveOperationCode = "ADMIN_DICTIONARY_VALUES_LOAD_SAVE";
        /// <summary>
        /// This is the only operation whose handler does not go through Host reflection.
        /// </summary>
        public const string AdminTaskRunOperationCode = "ADMIN_TASK_RUN";

        /// <summary>
        /// Registers every operation in a fixed order. Each Configure call must follow the
        /// registration of its code, because it reads the definition back with GetOperation and
        /// silently does nothing when that lookup yields null.
        /// </summary>
        public static void RegisterStandardAdminOperations(MShOperationRegistry registry)
        {
            // Checked up front so the failure is an ArgumentNullException rather than an error
            // from the first helper call.
            if (registry == null) throw new ArgumentNullException(nameof(registry));

            RegisterDevelopmentImmediateOperation(
                registry,
                AdminVersionParametersStructureEditOperationCode,
                "Изменение состава параметров версий",
                "Применяет подготовленные изменения Par1–Par12 и сразу сохраняет структуру в БД. При запуске из UI форма остается доступной.",
                "ExecuteAdminVersionParametersStructureEditOperation");
            // Switches on direct AI execution, overriding the false set at registration, and adds
            // the required changes array argument.
            ConfigureVersionParametersStructureOperation(registry.GetOperation(AdminVersionParametersStructureEditOperationCode));

            RegisterDevelopmentImmediateOperation(
                registry,
                AdminDevelopmentVersionParametersEditOperationCode,
                "Изменение начальных значений параметров версии разработки",
                "Применяет подготовленные значения DevelopmentVersion и сразу сохраняет их в БД. При запуске из UI форма остается доступной.",
                "ExecuteAdminDevelopmentVersionParametersEditOperation");
            // false means only the values array is added, without a versionCode argument.
            ConfigureVersionParameterValuesOperation(registry.GetOperation(AdminDevelopmentVersionParametersEditOperationCode), false);

            // The overload without an object type binds to ADMIN_VERSIONS and sets
            // IsAdministratorOperation to true, unlike the two development operations above.
            RegisterAdminOperation(registry, AdminVersionSetOperationCode, "Установить версию",
                "Устанавливает выбранную версию как текущую и загружает модель администратора из БД.",
                "ExecuteAdminVersionSetOperation");

            RegisterAdminOperation(registry, AdminVersionCreateOperationCode, "Создание версии",
                "Сохраняет новую версию из режима NewVersionToolStripButton через DicValueSave2.",
                "ExecuteAdminVersionCreateOperation");

            RegisterAdminOperation(registry, AdminVersionParametersEditOperationCode, "Изменение параметров версии",
                "Применяет подготовленные значения параметров выбранной версии и сразу сохраняет их через DicValueSave2. При запуске из UI сохраняет значения панели управления.",
                "ExecuteAdminVersionParametersEditOperation");
            // true adds a required versionCode argument ahead of values, unlike the
            // development-version call above.
            ConfigureVersionParameterValuesOperation(registry.GetOperation(AdminVersionParametersEditOperationCode), true);

            RegisterAdminOperation(registry, AdminVersionsListEditOperationCode, "Редактирование списка версий",
                "Открывает общий редактор VersionsEditor2 и сразу сохраняет изменения списка версий в БД.",
                "ExecuteAdminVersionsListEditOperation");

            // From here on the seven-argument overload is used, so file, table and dictionary
            // operations bind to their own object types.
            RegisterAdminOperation(registry, AdminFileOpenOperationCode, "Операция открытия файлов",
                "Открывает отмеченные расчетные Excel-файлы выбранной версии.",
                "ExecuteAdminFileOpenOperation", AdminFilesObjectType, AdminFilesObjectTypeName);

            RegisterAdminOperation(registry, AdminFileSaveOperationCode, "Операция сохранения файлов",
                "Сохраняет отмеченные расчетные Excel-файлы выбранной версии.",
                "ExecuteAdminFileSaveOperation", AdminFilesObjectType, AdminFilesObjectTypeName);

            RegisterAdminOperation(registry, AdminFileCloseOperationCode, "Операция закрытия файлов",
                "Закрывает отмеченные расчетные Excel-файлы выбранной версии.",
                "ExecuteAdminFileCloseOperation", AdminFilesObjectType, AdminFilesObjectTypeName);

            RegisterAdminOperation(registry, AdminFileCreateOperationCode, "Операция создания файлов",
                "Создает отмеченные расчетные Excel-файлы выбранной версии через WorkBooks.CreateWorkBooks.",
                "ExecuteAdminFileCreateOperation", AdminFilesObjectType, AdminFilesObjectTypeName);

            RegisterAdminOperation(registry, AdminFileSyncOperationCode, "Операция синхронизации описания модели в файлах",
                "Синхронизирует описание модели в отмеченных расчетных Excel-файлах выбранной версии через WorkBooks.SyncWorkBooks.",
                "ExecuteAdminFileSyncOperation", AdminFilesObjectType, AdminFilesObjectTypeName);

            RegisterAdminOperation(registry, AdminFileCreateFromOperationCode, "Операция создания файлов на основе более ранней версии",
                "Создает отмеченные расчетные Excel-файлы выбранной версии на основе файлов более ранней версии через WorkBooks.CreateFromWorkBooks.",
                "ExecuteAdminFileCreateFromOperation", AdminFilesObjectType, AdminFilesObjectTypeName);

            // Table-data operations bind to ADMIN_TABLE_DATA, whose targets from
            // CreateTableDataTarget carry a per-table ObjectId.
            RegisterAdminOperation(registry, AdminTableDataOpenOperationCode, "Открыть табличные данные",
                "Открывает выбранный объект табличных данных через RepositoryDev.OpenDataTable.",
                "ExecuteAdminTableDataOpenOperation", AdminTableDataObjectType, AdminTableDataObjectTypeName);

            RegisterAdminOperation(registry, AdminTableDataLoadOperationCode, "Загрузить табличные данные",
                "Загружает значения выбранного TableData через его источник DBImport/WebImport/FileImport вызовом RepositoryDev.LoadDataTableValues. Процедура также открывает таблицу.",
                "ExecuteAdminTableDataLoadOperation", AdminTableDataObjectType, AdminTableDataObjectTypeName);

            RegisterAdminOperation(registry, AdminTableDataSaveOperationCode, "Сохранить табличные данные",
                "Сохраняет выбранный объект табличных данных через RepositoryDev.SaveDataTable.",
                "ExecuteAdminTableDataSaveOperation", AdminTableDataObjectType, AdminTableDataObjectTypeName);

            // Per its AI text, dictionary edit takes its dictionary from the target's ObjectId,
            // while load-save below takes it from the dictionaryCode argument.
            RegisterAdminOperation(registry, AdminDictionaryValuesEditOperationCode, "Редактировать и сохранить значения справочника",
                "Открывает DicDVValuesEditor для выбранного справочника и сразу сохраняет подтвержденные изменения через DicValueSave2.",
                "ExecuteAdminDictionaryValuesEditOperation", AdminDictionariesObjectType, AdminDictionariesObjectTypeName);

            // The last two operations are built by hand because they declare their own parameters
            // and enable direct AI execution at construction.
            RegisterAdminDictionaryValuesLoadSaveOperation(registry);

            RegisterAdminTaskRunOperation(registry);
        }

        /// <summary>
        /// Each target factory sets Scope to WholeObject, in line with the bindings, which all set
        /// AllowWholeObject true and AllowObjectPart false. partType is passed through unchanged.
        /// </summary>
        public static MShOperationTarget CreateVersionsTarget(string partType)
        {
            return new MShOperationTarget
            {
                ObjectType = AdminVersionsObjectType,
                ObjectId = "Versions",
                Scope = MShOperationTargetScope.WholeObject,
                PartType = partType
            };
        }

        /// <summary>
        /// Uses the fixed ObjectId 'Files' for the whole file group; the operation descriptions
        /// refer to the files marked in the panel.
        /// </summary>
        public static MShOperationTarget CreateFilesTarget(string partType)
        {
            return new MShOperationTarget
            {
                ObjectType = AdminFilesObjectType,
                ObjectId = "Files",
                Scope = MShOperationTargetScope.WholeObject,
                PartType = partType
            };
        }

        /// <summary>
        /// ObjectId is supplied by the caller here, as the code of one table-data object, unlike
        /// the fixed group names used by the versions, files, dictionaries and tasks factories.
        /// </summary>
        public static MShOperationTarget CreateTableDataTarget(string objectId, string partType)
        {
            return new MShOperationTarget
            {
                ObjectType = AdminTableDataObjectType,
                ObjectId = objectId,
                Scope = MShOperationTargetScope.WholeObject,
                PartType = partType
            };
        }

        /// <summary>
        /// Builds a per-dictionary target with a caller-supplied ObjectId. CreateDictionariesTarget
        /// below instead names the whole group 'Dictionaries', which is the form the load-save
        /// operation's AI text calls canonical.
        /// </summary>
        public static MShOperationTarget CreateDictionaryTarget(string objectId, string partType)
        {
            return new MShOperationTarget
            {
                ObjectType = AdminDictionariesObjectType,
                ObjectId = objectId,
                Scope = MShOperationTargetScope.WholeObject,
                PartType = partType
            };
        }

        public static MShOperationTarget CreateDictionariesTarget(string partType)
        {
            return new MShOperationTarget
            {
                ObjectType = AdminDictionariesObjectType,
                ObjectId = "Dictionaries",
                Scope = MShOperationTargetScope.WholeObject,
                PartType = partType
            };
        }

        /// <summary>
        /// Produces exactly the target ExecuteAdminTaskRunOperation accepts: type ADMIN_TASKS and
        /// ObjectId 'Tasks', both compared ignoring case.
        /// </summary>
        public static MShOperationTarget CreateTasksTarget(string partType)
        {
            return new MShOperationTarget
            {
                ObjectType = AdminTasksObjectType,
                ObjectId = "Tasks",
                Scope = MShOperationTargetScope.WholeObject,
                PartType = partType
            };
        }


        /// <summary>
        /// Builds the dictionary load-save definition directly instead of via
        /// RegisterAdminOperation, so it can turn on SupportsDirectAiExecution and declare
        /// dictionaryCode and filePath. Its handler reflects on the Host method named
        /// ExecuteAdminDictionaryValuesLoadOperation.
        /// </summary>
        private static void RegisterAdminDictionaryValuesLoadSaveOperation(MShOperationRegistry registry)
        {
            // Pending-operation queueing and rollback are both off, matching the AI text's
            // statement that values are written with no pending entry and no Undo.
            MShOperationDefinition definition = new MShOperationDefinition
            {
                OperationCode = AdminDictionaryValuesLoadSaveOperationCode,
                DisplayName = "Загрузить справочник",
                Description = "Загружает значения справочника из внешнего источника и немедленно сохраняет их через DicValueSave2. Для FILE может принять разовый filePath. Явный DIRECT/COMMON package выполняется без дополнительного confirmation UI.",
                AiDescription = BuildAdminAiDescription(
                    AdminDictionaryValuesLoadSaveOperationCode,
                    "Загружает значения справочника из внешнего источника и немедленно сохраняет их через DicValueSave2. Для FILE явный путь из запроса передается как filePath; иначе используется сохраненный PathFile. Явный DIRECT/COMMON package считается достаточным подтверждением этой операции и не открывает отдельный confirmation UI.",
                    AdminDictionariesObjectTypeName),
                UseUiInput = false,
                RelatedObjectType = AdminDictionariesObjectType,
                RelatedObjectTypeName = AdminDictionariesObjectTypeName,
                RelatedGnType = 0,
                IsAdministratorOperation = true,
                AddToPendingOperations = false,
                AllowRollback = false,
                SupportsDirectAiExecution = true,
                Handler = new MShDelegateOperationHandler(context =>
                    InvokeHostOperation(context, "ExecuteAdminDictionaryValuesLoadOperation", "Загрузить справочник"))
            };
            // dictionaryCode is required with IsRequiredForAiOnly set and AiRequirement
            // RUNTIME_IDENTITY. Per its AiSource, in the COMMON package flow the value is derived
            // from item.object_id rather than sent by the model.
            definition.Parameters.Add(new MShOperationParameterDefinition
            {
                Name = "dictionaryCode",
                ParameterType = MShOperationParameterType.String,
                IsRequired = true,
                IsRequiredForAiOnly = true,
                AiRequirement = "RUNTIME_IDENTITY",
                AiSource = "COMMON package item.object_id",
                Description = "Точный GnCode существующего пользовательского справочника. В COMMON AI не передает его отдельно: Runtime механически выводит dictionaryCode из package.item.object_id."
            });
            // filePath is optional and applies only to the current load. Per AiIfMissing, when it
            // is absent the stored PathFile is used for FILE sources.
            definition.Parameters.Add(new MShOperationParameterDefinition
            {
                Name = "filePath",
                ParameterType = MShOperationParameterType.String,
                IsRequired = false,
                AiRequirement = "CONDITIONAL_REQUIRED",
                AiSource = "Точный путь и имя файла из user_prompt/target_spec, если пользователь задал их явно.",
                AiIfMissing = "Для FILE используется сохраненный WebResourcesDB.PathFile.",
                Description = "Необязательный полный путь к FILE-источнику только для текущей административной загрузки."
            });
            // Registration precedes the binding, and the binding admits only whole-object targets
            // of ADMIN_DICTIONARIES.
            registry.RegisterOperation(definition);
            registry.AddBinding(new MShOperationBinding
            {
                OperationCode = AdminDictionaryValuesLoadSaveOperationCode,
                ObjectType = AdminDictionariesObjectType,
                AllowWholeObject = true,
                AllowObjectPart = false
            });
        }

        /// <summary>
        /// Built by hand like the dictionary load-save definition, but its handler is a direct
        /// static call rather than a Host method lookup, so it works even when context.Host is
        /// null.
        /// </summary>
        private static void RegisterAdminTaskRunOperation(MShOperationRegistry registry)
        {
            MShOperationDefinition definition = new MShOperationDefinition
            {
                OperationCode = AdminTaskRunOperationCode,
                DisplayName = "Запустить задание",
                Description = "Запускает задание в текущей загруженной административной версии через WorkBooks.TaskRun.",
                AiDescription = BuildAdminAiDescription(
                    AdminTaskRunOperationCode,
                    "Запускает одно задание из RepositoryAdmin по точному коду либо однозначному наименованию. Используется тот же WorkBooks.TaskRun, что штатный интерфейс управления заданиями; UI не открывается.",
                    AdminTasksObjectTypeName),
                UseUiInput = false,
                RelatedObjectType = AdminTasksObjectType,
                RelatedObjectTypeName = AdminTasksObjectTypeName,
                RelatedGnType = 0,
                IsAdministratorOperation = true,
                AddToPendingOperations = false,
                AllowRollback = false,
                SupportsDirectAiExecution = true,
                Handler = new MShDelegateOperationHandler(context => ExecuteAdminTaskRunOperation(context))
            };
            // Unlike the other required arguments in this file, it does not set
            // IsRequiredForAiOnly. The handler itself also rejects a missing or whitespace-only
            // value.
            definition.Parameters.Add(new MShOperationParameterDefinition
            {
                Name = "taskIdentifier",
                ParameterType = MShOperationParameterType.String,
                IsRequired = true,
                Description = "Точный ValCode задания или его однозначное отображаемое наименование в текущей административной версии."
            });

            registry.RegisterOperation(definition);
            // Binds whole-object targets of ADMIN_TASKS only, the same pair the handler checks
            // again at run time.
            registry.AddBinding(new MShOperationBinding
            {
                OperationCode = AdminTaskRunOperationCode,
                ObjectType = AdminTasksObjectType,
                AllowWholeObject = true,
                AllowObjectPart = false
            });
        }

        /// <summary>
        /// Runs one task in the currently loaded admin model. Checks run in a fixed order: loaded
        /// model and version, WorkBooks service, target, then argument. The task is then resolved
        /// by code, then by unique name, run through WorkBooks.RunTask, and followed by a storage
        /// version sync. The first failing step ends the call with Fail. Exceptions from listing
        /// and from running are caught separately, so each produces its own message.
        /// </summary>
        private static MShOperationResult ExecuteAdminTaskRunOperation(MShOperationExecutionContext context)
        {
            // Each link of the chain is tested separately, so a missing add-in, repository, model
            // or version yields the same failure instead of a NullReferenceException.
            if (Globals.ThisAddIn == null
                || Globals.ThisAddIn.RepositoryAdmin == null
                || Globals.ThisAddIn.RepositoryAdmin.Model == null
                || Globals.ThisAddIn.RepositoryAdmin.Model.Vers == null)
            {
                return MShOperationResult.Fail("Не выбрана версия или не загружена модель администратора для запуска задания.");
            }
            if (Globals.ThisAddIn.WorkBooks == null)
            {
                return MShOperationResult.Fail("Не найден сервис Globals.ThisAddIn.WorkBooks для запуска задания.");
            }
            // Rejects any target other than ADMIN_TASKS/Tasks. Because both comparisons ignore
            // case, ObjectType 'admin_tasks' with ObjectId 'TASKS' passes, while ObjectId
            // 'Versions' fails.
            if (context == null || context.Target == null
                || !string.Equals(context.Target.ObjectType, AdminTasksObjectType, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(context.Target.ObjectId, "Tasks", StringComparison.OrdinalIgnoreCase))
            {
                return MShOperationResult.Fail("Для ADMIN_TASK_RUN требуется target ADMIN_TASKS/Tasks.", "Некорректная цель административной операции.");
            }

            // A null InputData short-circuits to null through ?., and blank or whitespace-only
            // text is treated as absent.
            string taskIdentifier = context.InputData?.Value<string>("taskIdentifier");
            if (string.IsNullOrWhiteSpace(taskIdentifier))
            {
                return MShOperationResult.Fail("Не задан обязательный taskIdentifier.", "Некорректные аргументы операции.");
            }

            // Captured once, so the version code reported at the end comes from the same
            // repository object the task list was read from.
            MShFullModel repositoryAdmin = Globals.ThisAddIn.RepositoryAdmin;
            MShDicValue task = null;
            try
            {
                // A null list from GetTaskList becomes empty. Null entries, entries in Deleted
                // state and entries whose GnType is not MSHGnTypes.Task are dropped before
                // matching.
                List<MShDicValue> tasks = (Globals.ThisAddIn.WorkBooks.GetTaskList(repositoryAdmin) ?? new List<MShDicValue>())
                    .Where(item => item != null
                        && item.State != MShDicValue.DicValueState.Deleted
                        && item.GetGnType() == Convert.ToInt32(MSHGnTypes.Task))
                    .ToList();
                // Exact code match comes first, ignoring case ordinally: 'calc01' matches a task
                // with ValCode 'CALC01'. If several tasks share a code ignoring case, the first in
                // list order wins.
                task = tasks.FirstOrDefault(item => string.Equals(item.ValCode, taskIdentifier, StringComparison.OrdinalIgnoreCase));
                if (task == null)
                {
                    // The name fallback uses the current culture's case-insensitive comparison.
                    // For example, two live tasks both named 'Расчет' and no matching code give
                    // byName.Count 2, and the call fails as ambiguous. Exactly one match is taken,
                    // and zero matches leave task null.
                    List<MShDicValue> byName = tasks
                        .Where(item => string.Equals(item.ValName, taskIdentifier, StringComparison.CurrentCultureIgnoreCase))
                        .ToList();
                    if (byName.Count > 1)
                    {
                        return MShOperationResult.Fail(
                            "Наименование задания '" + taskIdentifier + "' неоднозначно. Передайте точный ValCode.",
                            "Неоднозначное задание.");
                    }
                    task = byName.FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                // Any exception while listing or filtering ends the call here, before any task
                // runs.
                return MShOperationResult.Fail("Не удалось получить список заданий: " + ex.Message);
            }

            // task is still null here when neither the code nor any name matched.
            if (task == null)
            {
                return MShOperationResult.Fail(
                    "Задание '" + taskIdentifier + "' не найдено в текущей административной модели. Передайте точный ValCode или отображаемое наименование.");
            }

            try
            {
                string errorMessage;
                int returnCode = Globals.ThisAddIn.WorkBooks.RunTask(task, out errorMessage);
                // RunTask reports status through its return code and an out error text. Anything
                // other than MSHReturnValues.Ok is returned as a failure with the code prefixed to
                // the text, so a code N with null text gives 'N: '.
                if (returnCode != MSHReturnValues.Ok)
                {
                    return MShOperationResult.Fail(returnCode + ": " + (errorMessage ?? string.Empty), errorMessage);
                }

                // The sync runs only after a successful task run. Its failure is reported
                // separately, stating that the task itself completed, and reuses errorMessage for
                // the sync's text.
                int syncCode = MSHStorage.SyncRepositoryAdminVersionsIfConfigured(out errorMessage);
                if (syncCode != MSHReturnValues.Ok)
                {
                    return MShOperationResult.Fail("Задание выполнено, но синхронизация версий хранилища не выполнена: " + syncCode + ": " + errorMessage, errorMessage);
                }

                // taskName falls back to ValCode when ValName is blank, the same fallback used in
                // the success message. versionCode is read from the captured repository's current
                // version.
                JObject data = new JObject
                {
                    ["taskCode"] = task.ValCode,
                    ["taskName"] = string.IsNullOrWhiteSpace(task.ValName) ? task.ValCode : task.ValName,
                    ["versionCode"] = repositoryAdmin.Model.Vers.ValCode
                };
                return MShOperationResult.Ok("Задание '" + (string.IsNullOrWhiteSpace(task.ValName) ? task.ValCode : task.ValName) + "' выполнено.", data);
            }
            catch (Exception ex)
            {
                // Catches exceptions from RunTask, the sync call and building the result. The
                // message names the identifier as given, not the resolved code.
                return MShOperationResult.Fail("Ошибка запуска задания '" + taskIdentifier + "': " + ex.Message);
            }
        }

        /// <summary>
        /// Registers a versions-group operation that sets IsAdministratorOperation to false, unlike
        /// RegisterAdminOperation. Everything else matches, including the reflective handler and
        /// the whole-object binding to ADMIN_VERSIONS. Used for the structure and
        /// development-version parameter edits.
        /// </summary>
        private static void RegisterDevelopmentImmediateOperation(
            MShOperationRegistry registry,
            string operationCode,
            string displayName,
            string description,
            string hostMethodName)
        {
            // The handler lambda captures hostMethodName and displayName, so each definition keeps
            // its own method name. The Host method is looked up only when the operation executes,
            // so a wrong name surfaces then as a Fail, not here.
            MShOperationDefinition definition = new MShOperationDefinition
            {
                OperationCode = operationCode,
                DisplayName = displayName,
                Description = description,
                AiDescription = BuildAdminAiDescription(operationCode, description, AdminVersionsObjectTypeName),
                UseUiInput = false,
                RelatedObjectType = AdminVersionsObjectType,
                RelatedObjectTypeName = AdminVersionsObjectTypeName,
                RelatedGnType = 0,
                IsAdministratorOperation = false,
                AddToPendingOperations = false,
                AllowRollback = false,
                SupportsDirectAiExecution = false,
                Handler = new MShDelegateOperationHandler(context =>
                    InvokeHostOperation(context, hostMethodName, displayName))
            };

            // RegisterOperation runs before AddBinding in every registration method here, and the
            // binding names the same code.
            registry.RegisterOperation(definition);
            registry.AddBinding(new MShOperationBinding
            {
                OperationCode = operationCode,
                ObjectType = AdminVersionsObjectType,
                AllowWholeObject = true,
                AllowObjectPart = false
            });
        }

        /// <summary>
        /// Default overload for the versions group: forwards with ADMIN_VERSIONS and its display
        /// name.
        /// </summary>
        private static void RegisterAdminOperation(
            MShOperationRegistry registry,
            string operationCode,
            string displayName,
            string description,
            string hostMethodName)
        {
            RegisterAdminOperation(registry, operationCode, displayName, description, hostMethodName,
                AdminVersionsObjectType, AdminVersionsObjectTypeName);
        }

        /// <summary>
        /// General registration for administrator operations with a reflective Host handler.
        /// SupportsDirectAiExecution starts false; in this file only the Configure methods later
        /// turn it on, for the version-parameter operations. Undo and pending queueing are off for
        /// all of them.
        /// </summary>
        private static void RegisterAdminOperation(
            MShOperationRegistry registry,
            string operationCode,
            string displayName,
            string description,
            string hostMethodName,
            string relatedObjectType,
            string relatedObjectTypeName)
        {
            MShOperationDefinition definition = new MShOperationDefinition
            {
                OperationCode = operationCode,
                DisplayName = displayName,
                Description = description,
                AiDescription = BuildAdminAiDescription(operationCode, description, relatedObjectTypeName),
                UseUiInput = false,
                RelatedObjectType = relatedObjectType,
                RelatedObjectTypeName = relatedObjectTypeName,
                RelatedGnType = 0,
                IsAdministratorOperation = true,
                AddToPendingOperations = false,
                AllowRollback = false,
                SupportsDirectAiExecution = false,
                Handler = new MShDelegateOperationHandler(context =>
                    InvokeHostOperation(context, hostMethodName, displayName))
            };

            registry.RegisterOperation(definition);
            registry.AddBinding(new MShOperationBinding
            {
                OperationCode = operationCode,
                ObjectType = relatedObjectType,
                AllowWholeObject = true,
                AllowObjectPart = false
            });
        }

        /// <summary>
        /// Does nothing if the registry returned no definition. Otherwise it enables direct AI
        /// execution and adds the required changes array, validated by the schema from
        /// BuildVersionParametersStructureChangesSchema.
        /// </summary>
        private static void ConfigureVersionParametersStructureOperation(MShOperationDefinition definition)
        {
            if (definition == null) return;
            definition.SupportsDirectAiExecution = true;
            definition.Parameters.Add(new MShOperationParameterDefinition
            {
                Name = "changes",
                ParameterType = MShOperationParameterType.Array,
                IsRequired = true,
                IsRequiredForAiOnly = true,
                Description = "Точечные изменения пользовательских позиций Par1–Par12.",
                ExtendedDescription = "UPSERT создает или изменяет параметр; DEACTIVATE переводит найденную позицию в режим 0. parameterCode можно не задавать для UPSERT: обработчик использует существующий параметр с таким FormulaIdent либо первую свободную позицию.",
                JsonSchema = BuildVersionParametersStructureChangesSchema()
            });
        }

        /// <summary>
        /// requireVersionCode true gives the parameter order versionCode, values; false gives only
        /// values. Either way direct AI execution is switched on, and nothing happens for a null
        /// definition.
        /// </summary>
        private static void ConfigureVersionParameterValuesOperation(MShOperationDefinition definition, bool requireVersionCode)
        {
            if (definition == null) return;
            definition.SupportsDirectAiExecution = true;
            if (requireVersionCode)
            {
                definition.Parameters.Add(new MShOperationParameterDefinition
                {
                    Name = "versionCode",
                    ParameterType = MShOperationParameterType.String,
                    IsRequired = true,
                    IsRequiredForAiOnly = true,
                    Description = "Точный код версии, значения которой нужно изменить."
                });
            }
            definition.Parameters.Add(new MShOperationParameterDefinition
            {
                Name = "values",
                ParameterType = MShOperationParameterType.Array,
                IsRequired = true,
                IsRequiredForAiOnly = true,
                Description = "Значения активных общих параметров.",
                ExtendedDescription = "Каждый элемент адресуется по parameterCode Par1–Par12 или по formulaIdent. value преобразуется к типу параметра.",
                JsonSchema = BuildVersionParameterValuesSchema()
            });
        }

        /// <summary>
        /// Returns a JSON Schema for an array of 1 to 12 change objects. Each object accepts only
        /// the six listed properties (additionalProperties is false) and must contain action.
        /// parameterCode must match ^Par([1-9]|1[0-2])$, so Par1 through Par12 pass while Par0,
        /// Par13 and Par01 fail. rights may only be 1 or 2.
        /// </summary>
        private static JObject BuildVersionParametersStructureChangesSchema()
        {
            JObject item = new JObject();
            // In JSON Schema a default is an annotation and does not fill in missing values by
            // itself. Here action is required anyway.
            item["action"] = new JObject(new JProperty("type", "string"), new JProperty("enum", new JArray("UPSERT", "DEACTIVATE")), new JProperty("default", "UPSERT"));
            item["parameterCode"] = new JObject(new JProperty("type", "string"), new JProperty("pattern", "^Par([1-9]|1[0-2])$"));
            item["formulaIdent"] = new JObject(new JProperty("type", "string"), new JProperty("minLength", 1));
            item["name"] = new JObject(new JProperty("type", "string"), new JProperty("minLength", 1));
            item["dataType"] = new JObject(new JProperty("type", "string"), new JProperty("enum", new JArray("TEXT", "INTEGER", "LONG", "DOUBLE", "DATE", "BOOLEAN")));
            item["rights"] = new JObject(new JProperty("type", "integer"), new JProperty("enum", new JArray(1, 2)));

            JObject schema = new JObject();
            schema["type"] = "object";
            schema["additionalProperties"] = false;
            schema["properties"] = item;
            schema["required"] = new JArray("action");

            JObject array = new JObject();
            array["type"] = "array";
            array["minItems"] = 1;
            // The item limit equals the number of Par positions the parameterCode pattern admits.
            array["maxItems"] = 12;
            array["items"] = schema;
            return array;
        }

        /// <summary>
        /// Schema for the values array: 1 to 12 objects limited to parameterCode, formulaIdent and
        /// value. Nothing is required, so even an empty object validates. value carries only a
        /// description and no type constraint, so any JSON type passes.
        /// </summary>
        private static JObject BuildVersionParameterValuesSchema()
        {
            JObject item = new JObject();
            item["parameterCode"] = new JObject(new JProperty("type", "string"), new JProperty("pattern", "^Par([1-9]|1[0-2])$"));
            item["formulaIdent"] = new JObject(new JProperty("type", "string"), new JProperty("minLength", 1));
            item["value"] = new JObject(new JProperty("description", "Значение параметра; допускаются JSON string, number, boolean или null."));

            JObject schema = new JObject();
            schema["type"] = "object";
            schema["additionalProperties"] = false;
            schema["properties"] = item;
            schema["required"] = new JArray();

            JObject array = new JObject();
            array["type"] = "array";
            array["minItems"] = 1;
            array["maxItems"] = 12;
            array["items"] = schema;
            return array;
        }

        /// <summary>
        /// Assembles the six-line AI text. The switch picks per-code purpose, UI context, target,
        /// result and preparation strings, while the execution-mode line is the same for all codes.
        /// Codes without a case take the default branch, which reuses description as the purpose
        /// and targetTypeName plus a period as the target. Every other branch ignores both
        /// arguments.
        /// </summary>
        private static string BuildAdminAiDescription(string operationCode, string description, string targetTypeName)
        {
            string anchor;
            string result;
            string scope;
            string constraints;
            string preparation;
            switch (operationCode)
            {
                case AdminVersionParametersStructureEditOperationCode:
                    anchor = "Изменяет состав параметров версий модели.";
                    result = "AI: прямое изменение Par1–Par12 по arguments.changes; UI: конструктор структуры параметров версий.";
                    scope = "Общая структура параметров всех версий.";
                    constraints = "ИИ применяет подготовленные изменения и сразу сохраняет структуру в БД без открытия формы.";
                    preparation = "Передать UPSERT/DEACTIVATE, FormulaIdent, наименование, тип и rights; не изменять ParametersJson.";
                    break;
                case AdminDevelopmentVersionParametersEditOperationCode:
                    anchor = "Изменяет начальные значения активных общих параметров DevelopmentVersion.";
                    result = "AI: прямое изменение по arguments.values; UI: редактор начальных значений.";
                    scope = "DevelopmentVersion режима разработки.";
                    constraints = "ИИ применяет подготовленные значения и сразу сохраняет их без открытия формы.";
                    preparation = "Адресовать параметры по ParN или FormulaIdent и передать значения совместимого типа.";
                    break;
                case AdminVersionParametersEditOperationCode:
                    anchor = "Изменяет значения активных общих параметров указанной версии модели.";
                    result = "AI: прямое изменение по versionCode и arguments.values; UI: редактор параметров версии.";
                    scope = "Версия с точным кодом versionCode.";
                    constraints = "ИИ применяет подготовленные значения и сразу сохраняет выбранную версию без открытия формы.";
                    preparation = "Получить точный код версии и адресовать параметры по ParN или FormulaIdent.";
                    break;
                case AdminVersionSetOperationCode:
                    anchor = "Назначает выбранную версию текущей рабочей версией администратора.";
                    result = "Вкладка «Управление моделью», VersionStripComboBox.";
                    scope = "Выбранная строка списка версий.";
                    constraints = "Модель администратора загружается из БД для выбранной версии.";
                    preparation = "Проверить, что версия существует и пользователь сознательно переключает рабочий контекст.";
                    break;
                case AdminVersionCreateOperationCode:
                    anchor = "Создает новую версию модели на основе параметров, введенных пользователем.";
                    result = "Вкладка «Управление моделью», режим NewVersionToolStripButton.";
                    scope = "Новая версия, подготовленная в редакторе.";
                    constraints = "Новая версия записывается в БД через DicValueSave2.";
                    preparation = "Подготовить уникальный код, имя и обязательные параметры новой версии.";
                    break;
                case AdminVersionsListEditOperationCode:
                    anchor = "Редактирует перечень версий модели.";
                    result = "Вкладка «Управление моделью», VersionsEditor2.";
                    scope = "Список версий в БД.";
                    constraints = "Подтвержденные изменения списка сразу сохраняются в БД.";
                    preparation = "Получить актуальный список и выявить версии, связанные с открытыми файлами.";
                    break;
                case AdminFileOpenOperationCode:
                    anchor = "Открывает отмеченные расчетные Excel-файлы выбранной версии.";
                    result = "Вкладка «Управление моделью», FilesListView и команда открытия.";
                    scope = "Отмеченные файлы выбранной версии.";
                    constraints = "Указанные расчетные книги открываются в Excel.";
                    preparation = "Получить перечень файлов и их состояния; не открывать уже открытые файлы без необходимости.";
                    break;
                case AdminFileSaveOperationCode:
                    anchor = "Сохраняет отмеченные расчетные Excel-файлы выбранной версии.";
                    result = "Вкладка «Управление моделью», FilesListView и команда сохранения.";
                    scope = "Отмеченные открытые файлы выбранной версии.";
                    constraints = "Текущие изменения книг записываются на диск.";
                    preparation = "Проверить список отмеченных файлов и наличие несохраненных изменений.";
                    break;
                case AdminFileCloseOperationCode:
                    anchor = "Закрывает отмеченные расчетные Excel-файлы выбранной версии.";
                    result = "Вкладка «Управление моделью», FilesListView и команда закрытия.";
                    scope = "Отмеченные открытые файлы выбранной версии.";
                    constraints = "Книги закрываются в Excel.";
                    preparation = "Проверить, сохранены ли несохраненные изменения, и согласовать закрытие с пользователем.";
                    break;
                case AdminFileCreateOperationCode:
                    anchor = "Создает расчетные Excel-файлы для выбранной версии.";
                    result = "Вкладка «Управление моделью», FilesListView и команда создания.";
                    scope = "Отмеченные файлы выбранной версии, которые должны быть созданы.";
                    constraints = "WorkBooks.CreateWorkBooks создает файлы по описанию модели.";
                    preparation = "Проверить пути, существование файлов и доступность шаблонов; не перезаписывать файл без явного выбора пользователя.";
                    break;
                case AdminFileSyncOperationCode:
                    anchor = "Синхронизирует описание модели в отмеченных расчетных файлах.";
                    result = "Вкладка «Управление моделью», FilesListView и команда синхронизации.";
                    scope = "Отмеченные файлы выбранной версии.";
                    constraints = "WorkBooks.SyncWorkBooks обновляет описание модели внутри книг.";
                    preparation = "Проверить версию модели, перечень файлов и возможные локальные изменения книг.";
                    break;
                case AdminFileCreateFromOperationCode:
                    anchor = "Создает расчетные файлы версии на основе файлов более ранней версии.";
                    result = "Вкладка «Управление моделью», FilesListView и команда создания из версии.";
                    scope = "Отмеченные файлы выбранной и исходной версий.";
                    constraints = "WorkBooks.CreateFromWorkBooks создает копии/преемники файлов.";
                    preparation = "Получить исходную версию, проверить совместимость структуры и исключить перезапись существующих файлов.";
                    break;
                case AdminTableDataOpenOperationCode:
                    anchor = "Открывает выбранный объект табличных данных для работы с его значениями.";
                    result = "Вкладка «Управление моделью», TDataListBox и команда открытия.";
                    scope = "Один объект табличных данных по ObjectId цели.";
                    constraints = "RepositoryDev.OpenDataTable открывает данные в рабочем контексте.";
                    preparation = "ObjectId должен быть кодом выбранных табличных данных; проверить, что объект доступен в текущей версии.";
                    break;
                case AdminTableDataSaveOperationCode:
                    anchor = "Сохраняет значения выбранного объекта табличных данных.";
                    result = "Вкладка «Управление моделью», TDataListBox и команда сохранения.";
                    scope = "Один объект табличных данных по ObjectId цели.";
                    constraints = "RepositoryDev.SaveDataTable записывает данные в хранилище.";
                    preparation = "Проверить, что объект открыт, данные валидны и пользователь выбрал именно нужную таблицу.";
                    break;
                case AdminDictionaryValuesEditOperationCode:
                    anchor = "Редактирует и сразу сохраняет значения выбранного справочника.";
                    result = "Вкладка «Управление моделью», DictionaryListBox и DicDVValuesEditor.";
                    scope = "Один пользовательский справочник по ObjectId цели.";
                    constraints = "Подтвержденные изменения значений записываются через DicValueSave2.";
                    preparation = "ObjectId должен указывать выбранный справочник; проверить обязательные поля, уникальность кодов и влияние изменений на данные модели.";
                    break;
                case AdminDictionaryValuesLoadSaveOperationCode:
                    anchor = "Загружает из настроенного внешнего источника значения существующего пользовательского справочника и сразу сохраняет их.";
                    result = "AI в режиме администрирования; пользовательские формы и OpenFileDialog не открываются.";
                    scope = "Каноническая цель ADMIN_DICTIONARIES/Dictionaries; конкретный справочник задается точным arguments.dictionaryCode.";
                    constraints = "Загрузчик формирует те же State, что DicDVValuesEditor, после чего значения немедленно записываются через DicValueSave2 без pending и Undo.";
                    preparation = "LdSrc и WebResourcesDB должны быть заранее настроены. Для FILE каждый используемый ресурс обязан иметь существующий PathFile; при пустом пути операция завершается ошибкой без открытия диалога.";
                    break;
                case AdminTaskRunOperationCode:
                    anchor = "Запускает выбранное задание текущей административной версии.";
                    result = "Вкладка «Управление моделью», список заданий; AI-запуск выполняется напрямую без открытия UI.";
                    scope = "Административная псевдоцель ADMIN_TASKS/Tasks; конкретное задание задается аргументом taskIdentifier.";
                    constraints = "WorkBooks.TaskRun выполняет действия задания в RepositoryAdmin.";
                    preparation = "Перед запуском убедиться, что нужная версия загружена в RepositoryAdmin; taskIdentifier должен быть точным ValCode либо однозначным отображаемым наименованием задания.";
                    break;
                default:
                    anchor = description;
                    result = "Вкладка «Управление моделью» ModelPanel2.";
                    scope = targetTypeName + ".";
                    constraints = "Действие выполняется зарегистрированным обработчиком операции.";
                    preparation = "Получить актуальный контекст и проверить допустимость действия.";
                    break;
            }

            // The line order is fixed (purpose, ModelPanel2 context, target, result, execution
            // mode, constraints and preparation), with lines separated only by \n.
            return "Назначение: " + anchor +
                "\nКонтекст ModelPanel2: " + result +
                "\nЦель: " + scope +
                "\nРезультат: " + constraints +
                "\nРежим выполнения: административная операция выполняется ИИ сразу по подготовленным аргументам, без открытия форм и без создания Undo. При запуске из UI штатная форма может использоваться." +
                "\nОграничения и подготовка: " + preparation;
        }

        /// <summary>
        /// Shared handler body for reflective operations. It finds an instance method named
        /// methodName on the runtime type of context.Host, public or not, calls it with the context
        /// as its single argument, and passes back its MShOperationResult. A missing Host, missing
        /// method, non-result return value or thrown exception each becomes a Fail that names
        /// operationName.
        /// </summary>
        private static MShOperationResult InvokeHostOperation(MShOperationExecutionContext context, string methodName, string operationName)
        {
            if (context == null || context.Host == null)
            {
                return MShOperationResult.Fail("Для административной операции '" + operationName + "' не задан объект интерфейса-исполнителя.");
            }

            // The lookup goes by name only, not parameter types. NonPublic lets private host
            // methods be found, while static methods are not searched.
            MethodInfo method = context.Host.GetType().GetMethod(
                methodName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method == null)
            {
                return MShOperationResult.Fail("Объект интерфейса '" + context.Host.GetType().Name + "' не поддерживает административную операцию '" + operationName + "'.");
            }

            try
            {
                // The argument array holds only the context, so the found method must take exactly
                // one compatible parameter. Otherwise Invoke throws, and the general catch below
                // turns that into a failure.
                object rawResult = method.Invoke(context.Host, new object[] { context });
                // 'as' yields null both for a null return and for any other type, such as a method
                // returning bool, and both are reported as an invalid result.
                MShOperationResult result = rawResult as MShOperationResult;
                if (result == null)
                {
                    return MShOperationResult.Fail("Операция администрирования '" + operationName + "' вернула некорректный результат.");
                }
                return result;
            }
            catch (TargetInvocationException target)
            {
                // Reflection wraps exceptions thrown inside the invoked method in
                // TargetInvocationException. The inner exception is unwrapped so the failure text
                // shows the real error, and ToString adds its type and stack trace.
                Exception ex = target.InnerException ?? target;
                return MShOperationResult.Fail(ex.ToString(), "Ошибка выполнения административной операции '" + operationName + "'.");
            }
            catch (Exception ex)
            {
                // Covers exceptions raised by Invoke itself, such as a parameter count or type
                // mismatch.
                return MShOperationResult.Fail(ex.ToString(), "Ошибка выполнения административной операции '" + operationName + "'.");
            }
        }
    }
}
