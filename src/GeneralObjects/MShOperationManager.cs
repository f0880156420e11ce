/*
 * Runs operations on general objects through one pipeline, whether they start from an AI caller
 * with JSON text or from the UI with a JObject. ExecuteRequest looks up the definition and
 * binding, may collect UI input, canonicalizes and validates parameters, resolves the object code,
 * loads dependent objects, captures a rollback snapshot and calls the handler. Successful
 * executions are recorded as pending operations in a per-instance dictionary and in a static
 * dictionary shared by every manager, and update statuses are set in the general-objects model.
 * That model is found through Host by reflection or through the add-in globals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ElveBex.DraroTro;

namespace ElveBex.GeneralObjects
{
    /// <summary>
    /// Центральный менеджер выполнения операций над общими объектами.
    /// </summary>
    public class MShOperationManager
    {
        /// <summary>
        /// Guards only the _isExecuting flag. It is held just long enough to test and set or reset
        /// the flag, never while the handler, the UI service or event subscribers run.
        /// </summary>
        private readonly object _syncRoot = new object();

        /// <summary>
        /// True from the moment ExecuteRequest passes its guard until its finally block runs. Any
        /// second call on the same manager in that window gets a Fail result instead of running.
        /// This includes a call made from inside a handler, UI service or subscriber on the same
        /// thread, because the flag, not the reentrant lock, blocks it.
        /// </summary>
        private bool _isExecuting;
        /// <summary>
        /// Per-instance record of successful executions, keyed case-insensitively by the target
        /// storage key. Each list is in execution order because AddPendingOperation only appends.
        /// This dictionary is accessed without _syncRoot or the global lock.
        /// </summary>
        private readonly Dictionary<string, List<MShExecutedOperation>> _pendingOperationsByObject;

        /// <summary>
        /// Every definition, binding and allowed-operation lookup goes through this registry; the
        /// constructor refuses a null one.
        /// </summary>
        public MShOperationRegistry Registry { get; private set; }

        /// <summary>
        /// May be null. Only UI-sourced requests whose definition sets UseUiInput need it, and
        /// those fail with a message when it is missing.
        /// </summary>
        public IMShOperationUiService UiService { get; private set; }

        /// <summary>
        /// Passed unchanged to the UI service, the execution context and the completion event.
        /// ResolveGeneralObjects also probes it by reflection for Model or RepositoryDev members to
        /// find the general-objects model.
        /// </summary>
        public object Host { get; set; }

        /// <summary>
        /// Only registry is checked; uiService and host may be null, which limits UI input and
        /// model lookup to the global fallbacks.
        /// </summary>
        public MShOperationManager(
            MShOperationRegistry registry,
            IMShOperationUiService uiService,
            object host)
        {
            if (registry == null)
            {
                throw new ArgumentNullException("registry");
            }

            Registry = registry;
            UiService = uiService;
            Host = host;

            // Case-insensitive keys mean two targets whose keys differ only in letter case share
            // one pending list.
            _pendingOperationsByObject =
                new Dictionary<string, List<MShExecutedOperation>>(
                    StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Конструктор для клиентской части, где интерфейс пока не подключается.
        /// </summary>
        public MShOperationManager(MShOperationRegistry registry)
            : this(registry, null, null)
        {
        }

        // --------------------------------------------------------------------
        // СТАРТ ОПЕРАЦИИ
        // --------------------------------------------------------------------

        public MShOperationResult StartFromAi(
            string operationCode,
            MShOperationTarget target,
            string jsonArgs,
            string initiator,
            string comment)
        {
            // Blank text gives an empty object. Malformed JSON or a non-object value such as an
            // array throws here, outside ExecuteRequest's try block, so the exception reaches the
            // caller instead of becoming a Fail result.
            JObject inputData = ParseJsonObject(jsonArgs);

            // InputData is the parsed object itself. ExecuteRequest deep-clones it before
            // canonicalizing, so the request keeps the text as parsed. A blank initiator falls
            // back to "AI".
            MShOperationRequest request = new MShOperationRequest
            {
                OperationCode = operationCode,
                Source = MShOperationLaunchSource.AI,
                Target = target,
                InputData = inputData,
                Initiator = string.IsNullOrWhiteSpace(initiator) ? "AI" : initiator,
                Comment = comment
            };

            return ExecuteRequest(request);
        }

        /// <summary>
        /// Shorthand that fixes the initiator to "AI" and leaves the comment empty.
        /// </summary>
        public MShOperationResult StartFromAi(
            string operationCode,
            MShOperationTarget target,
            string jsonArgs)
        {
            return StartFromAi(operationCode, target, jsonArgs, "AI", null);
        }

        public MShOperationResult StartFromUi(
            string operationCode,
            MShOperationTarget target,
            JObject initialData,
            string initiator,
            string comment)
        {
            // Only the define-area-dictionaries code asks for confirmation, and it asks on every
            // UI start, before the request exists and before the execution flag is taken. A
            // refusal returns Cancelled without touching the registry, the model or the pending
            // lists.
            if (string.Equals(
                    operationCode,
                    MShGnOperationsRegistrar.GetDefineAreaDictionariesOperationCode(),
                    StringComparison.OrdinalIgnoreCase))
            {
                bool confirmed = MShMessage.Question(
                    "Вы уверены в необходимости изменения состава справочников",
                    "Подтверждение операции");
                if (!confirmed)
                {
                    return MShOperationResult.Cancelled("Определение справочников области данных отменено пользователем.");
                }
            }

            // A null initialData becomes an empty object, so validation sees missing parameters
            // rather than a null input. A blank initiator falls back to "UI".
            MShOperationRequest request = new MShOperationRequest
            {
                OperationCode = operationCode,
                Source = MShOperationLaunchSource.UI,
                Target = target,
                InputData = initialData ?? new JObject(),
                Initiator = string.IsNullOrWhiteSpace(initiator) ? "UI" : initiator,
                Comment = comment
            };

            return ExecuteRequest(request);
        }

        /// <summary>
        /// Shorthand with empty start data, initiator "UI" and no comment; the
        /// define-area-dictionaries confirmation still applies.
        /// </summary>
        public MShOperationResult StartFromUi(
            string operationCode,
            MShOperationTarget target)
        {
            return StartFromUi(
                operationCode,
                target,
                new JObject(),
                "UI",
                null);
        }

        /// <summary>
        /// Pure delegation; filtering by object type and scope is done by the registry.
        /// </summary>
        public List<MShOperationDefinition> GetAllowedOperations(
            string objectType,
            MShOperationTargetScope scope)
        {
            return Registry.GetAllowedOperations(objectType, scope);
        }

        /// <summary>
        /// An unknown code yields an empty string, not null, so callers can test with
        /// string.IsNullOrEmpty alone.
        /// </summary>
        public string GetAiExpectedStructureJson(string operationCode)
        {
            MShOperationDefinition definition = Registry.GetOperation(operationCode);
            if (definition == null)
            {
                return string.Empty;
            }

            return definition.GetAiExpectedStructureJson();
        }

        /// <summary>
        /// Same contract as the expected-structure lookup: an unknown code gives an empty string.
        /// </summary>
        public string GetAiJsonSchema(string operationCode)
        {
            MShOperationDefinition definition = Registry.GetOperation(operationCode);
            if (definition == null)
            {
                return string.Empty;
            }

            return definition.GetAiJsonSchema();
        }

        /// <summary>
        /// Reads only this instance's dictionary. It composes the key as type, "::", id, with nulls
        /// treated as empty, so ("Area", null) looks up "Area::".
        /// </summary>
        public List<MShExecutedOperation> GetPendingOperations(
            string objectType,
            string objectId)
        {
            string key = (objectType ?? string.Empty) + "::" + (objectId ?? string.Empty);

            List<MShExecutedOperation> operations;
            // A missing key gives a new empty list rather than null.
            if (!_pendingOperationsByObject.TryGetValue(key, out operations))
            {
                return new List<MShExecutedOperation>();
            }

            // Returns deep clones, so callers can edit the result without changing the stored
            // records.
            return CloneOperations(operations);
        }

        /// <summary>
        /// Формирует общий список операций клиента из всех менеджеров операций.
        /// В список входят успешно выполненные операции, которые должны быть
        /// загружены на сервер вместе с модифицированной моделью.
        /// Результат сортируется по времени выполнения, начиная с последних.
        /// </summary>
        public static List<MShExecutedOperation> GetAllPendingOperations()
        {
            // Reads the shared static dictionary under its lock, so it includes operations
            // recorded by every manager instance. Each record is cloned, then all are sorted
            // newest first by ExecuteDateTime.
            lock (_globalPendingSyncRoot)
            {
                return _globalPendingOperationsByObject.Values
                    .SelectMany(x => x)
                    .Select(x => x.DeepClone())
                    .OrderByDescending(x => x.ExecuteDateTime)
                    .ToList();
            }
        }

        /// <summary>
        /// Возвращает последнюю операцию из общего списка операций клиента для указанного объекта.
        /// </summary>
        public static MShExecutedOperation GetLatestPendingOperation(string objectType, string objectId)
        {
            // Uses the same type "::" id key composition as the instance methods, with nulls
            // treated as empty strings.
            string key = (objectType ?? string.Empty) + "::" + (objectId ?? string.Empty);

            lock (_globalPendingSyncRoot)
            {
                List<MShExecutedOperation> operations;
                // A missing key, a null list and an empty list all give null, so callers need only
                // one null check.
                if (!_globalPendingOperationsByObject.TryGetValue(key, out operations) ||
                    operations == null ||
                    operations.Count == 0)
                {
                    return null;
                }

                // The last element is the most recently appended one, because AddPendingOperation
                // only appends. A clone is returned so the shared record stays unchanged.
                return operations[operations.Count - 1].DeepClone();
            }
        }

        /// <summary>
        /// Удаляет операцию только из общего списка операций клиента.
        /// </summary>
        public static bool RemovePendingOperation(Guid executionId)
        {
            // Removes the first record with this ExecutionId from the static dictionary only. Any
            // copy in a manager's instance dictionary stays, so GetPendingOperations on that
            // manager can still return it.
            lock (_globalPendingSyncRoot)
            {
                // Iterates a snapshot of the entries, so removing a key inside the loop does not
                // break the enumeration.
                foreach (var item in _globalPendingOperationsByObject.ToList())
                {
                    List<MShExecutedOperation> operations = item.Value;
                    if (operations == null)
                    {
                        continue;
                    }

                    int index = operations.FindIndex(x => x != null && x.ExecutionId == executionId);
                    if (index < 0)
                    {
                        continue;
                    }

                    operations.RemoveAt(index);
                    // Drops an emptied list so the dictionary holds no empty entries for objects
                    // whose last operation was removed.
                    if (operations.Count == 0)
                    {
                        _globalPendingOperationsByObject.Remove(item.Key);
                    }

                    return true;
                }
            }

            // Reached only when no list holds the id, including when the dictionary is empty.
            return false;
        }

        /// <summary>
        /// Removes every pending record of one object from this instance and from the shared
        /// dictionary under the same composed key. Records the object has under other managers are
        /// removed too, because the shared dictionary is not split by manager.
        /// </summary>
        public void ClearPendingOperationsAfterSave(
            string objectType,
            string objectId)
        {
            string key = (objectType ?? string.Empty) + "::" + (objectId ?? string.Empty);

            if (_pendingOperationsByObject.ContainsKey(key))
            {
                _pendingOperationsByObject.Remove(key);
            }

            // При успешной отправке на сервер операции объекта удаляются и
            // из общего списка: все они считаются загруженными вместе с моделью.
            lock (_globalPendingSyncRoot)
            {
                if (_globalPendingOperationsByObject.ContainsKey(key))
                {
                    _globalPendingOperationsByObject.Remove(key);
                }
            }
        }

        /// <summary>
        /// Empties this manager's dictionary and the shared static one. Because the static
        /// dictionary is shared, this also discards pending records made by every other manager
        /// instance.
        /// </summary>
        public void ClearAllPendingOperations()
        {
            _pendingOperationsByObject.Clear();

            lock (_globalPendingSyncRoot)
            {
                _globalPendingOperationsByObject.Clear();
            }
        }

        // --------------------------------------------------------------------
        // ОСНОВНОЙ ПРОЦЕСС ВЫПОЛНЕНИЯ
        // --------------------------------------------------------------------

        public MShOperationResult ExecuteRequest(MShOperationRequest request)
        {
            // These three checks return before the execution flag is taken, so an invalid request
            // never blocks a concurrent valid one.
            if (request == null)
            {
                return MShOperationResult.Fail("Запрос на выполнение операции не задан.");
            }

            if (request.Target == null)
            {
                return MShOperationResult.Fail("Не задан объект, над которым должна выполняться операция.");
            }

            if (string.IsNullOrWhiteSpace(request.OperationCode))
            {
                return MShOperationResult.Fail("Не задан код операции.");
            }

            // Test and set happen under one lock, so two threads cannot both pass. The flag is
            // reset in finally, which covers every early Fail return inside try as well as
            // exceptions.
            lock (_syncRoot)
            {
                if (_isExecuting)
                {
                    return MShOperationResult.Fail("В данный момент уже выполняется другая операция.");
                }

                _isExecuting = true;
            }

            try
            {
                // An unknown code fails here, after the flag is taken; the finally block still
                // releases it.
                MShOperationDefinition definition = Registry.GetOperation(request.OperationCode);
                if (definition == null)
                {
                    return MShOperationResult.Fail(
                        "Операция '" + request.OperationCode + "' не зарегистрирована.");
                }

                // The binding matches the code against the target. Its ObjectType, when non-blank,
                // overwrites request.Target.ObjectType, so the caller's target object is changed
                // in place.
                MShOperationBinding binding =
                    Registry.FindBinding(request.OperationCode, request.Target);

                if (binding == null)
                {
                    return MShOperationResult.Fail(
                        "Операция '" + request.OperationCode +
                        "' не привязана к объекту типа '" + request.Target.ObjectType +
                        "' для указанной области действия.");
                }

                if (!string.IsNullOrWhiteSpace(binding.ObjectType))
                {
                    request.Target.ObjectType = binding.ObjectType;
                }

                // Works on a deep copy, so UI replacement and name canonicalization never alter
                // request.InputData. The context, the event and the pending record all use this
                // copy.
                JObject actualInput =
                    request.InputData != null
                        ? (JObject)request.InputData.DeepClone()
                        : new JObject();

                // -------------------------------------------------------------
                // 1. Для UI-операции можно объединить входные данные со старта
                //    и данные, введённые в промежуточном интерфейсе.
                // -------------------------------------------------------------

                if (request.Source == MShOperationLaunchSource.UI &&
                    definition.UseUiInput)
                {
                    // Only UI-sourced requests go through the UI service. An AI request with
                    // UseUiInput set goes straight to validation. A null return means actualInput
                    // now holds the UI data; anything else, Fail or Cancelled, is returned as is.
                    MShOperationResult uiPreparationResult =
                        CollectInputFromUi(definition, binding, request.Target, actualInput);

                    if (uiPreparationResult != null)
                    {
                        return uiPreparationResult;
                    }
                }

                // -------------------------------------------------------------
                // 2. Общая проверка входных параметров
                // -------------------------------------------------------------

                CanonicalizeInputPropertyNames(definition, actualInput);

                // All validation errors are collected before failing and joined with newlines into
                // one message. Two missing parameters, for example, give two lines under a single
                // Fail.
                List<string> validationErrors =
                    ValidateInput(definition, actualInput, request.Source);

                if (validationErrors.Count > 0)
                {
                    return MShOperationResult.Fail(
                        string.Join(Environment.NewLine, validationErrors.ToArray()),
                        "Некорректные аргументы операции.");
                }

                // -------------------------------------------------------------
                // 3. Определяем код объекта, указанный внутри входных данных.
                //    Это нужно, чтобы операция могла работать не только с узлом,
                //    выбранным в Excel, но и с объектом, который нашёлся в
                //    справочнике по имени/описанию:
                //    objectDescription.objCode / gnCode.
                // -------------------------------------------------------------

                string resolvedObjectCode = ResolveObjectCodeBeforeExecution(request, actualInput);

                // -------------------------------------------------------------
                // 4. Загрузка и подготовка модели
                // -------------------------------------------------------------

                if (!IsCreateOperationCode(definition.OperationCode) &&
                    !string.IsNullOrWhiteSpace(resolvedObjectCode))
                {
                    // For non-create operations the resolved code is looked up case-insensitively
                    // in the general values, and the stored ValCode replaces it. Input "area_1"
                    // matching stored "AREA_1" becomes "AREA_1". Target.ObjectId is then set even
                    // when no value matched, keeping the input spelling. Create operations skip
                    // this because their object does not exist yet.
                    DraroTro.MShDicValue gnCodeValue =
                        FindGeneralValueByCode(resolvedObjectCode);

                    if (gnCodeValue != null &&
                        !string.IsNullOrWhiteSpace(gnCodeValue.ValCode))
                    {
                        resolvedObjectCode = gnCodeValue.ValCode;
                    }

                    request.Target.ObjectId = resolvedObjectCode;
                }

                // Dependent objects are loaded before the snapshot and the handler, so both see
                // loaded model elements. A non-null result is a Fail that stops the operation.
                MShOperationResult loadTargetResult = EnsureOperationObjectsLoaded(request, actualInput);
                if (loadTargetResult != null)
                {
                    return loadTargetResult;
                }

                // -------------------------------------------------------------
                // 5. Выполнение операции
                // -------------------------------------------------------------

                MShOperationExecutionContext context =
                    new MShOperationExecutionContext
                    {
                        Definition = definition,
                        Request = request,
                        Target = request.Target.DeepClone(),
                        InputData = actualInput,
                        Host = Host
                    };

                // The snapshot is taken only for rollback-enabled definitions, after loading and
                // before the handler runs. CaptureObjectJsonBeforeExecution resolves the code
                // again from the input first, so it may see the input spelling, but all of its
                // lookups ignore case.
                string objectJsonBeforeExecution =
                    definition.AllowRollback
                        ? CaptureObjectJsonBeforeExecution(request, actualInput)
                        : null;

                // resolvedObjectCode is stored later as the RollbackObjectId of the pending
                // record.
                if (string.IsNullOrWhiteSpace(resolvedObjectCode) &&
                    request.Target != null &&
                    !IsCreateOperationCode(definition.OperationCode))
                {
                    resolvedObjectCode = request.Target.ObjectId;
                }

                // Non-create, rollback-enabled operations need a snapshot, except the codes whose
                // handlers prepare their own restore data. The snapshot is empty when no code
                // resolves, the value or area is missing, or required input such as iList is
                // absent. The operation then fails before the handler changes anything.
                if (definition.AllowRollback &&
                    !IsCreateOperationCode(definition.OperationCode) &&
                    !IsRollbackStatePreparedByHandler(definition.OperationCode) &&
                    string.IsNullOrWhiteSpace(objectJsonBeforeExecution))
                {
                    return MShOperationResult.Fail(
                        "Не удалось сохранить исходное состояние объекта для операции '" +
                        definition.OperationCode + "'. Операция не выполнена.",
                        "Не удалось подготовить данные для отката операции.");
                }

                // The handler runs with no lock held. An exception it throws is caught below and
                // becomes a Fail result containing the exception text, and the execution flag is
                // still cleared.
                MShOperationResult executionResult =
                    definition.Handler.Execute(context);

                // A null handler result is replaced with a Fail. It still gets an execution id and
                // is still passed to subscribers.
                if (executionResult == null)
                {
                    executionResult = MShOperationResult.Fail(
                        "Обработчик операции вернул пустой результат.");
                }

                if (executionResult.OutputData == null)
                {
                    executionResult.OutputData = new JObject();
                }

                // A new id is generated for every handler result, including failures and
                // cancellations, and written in "D" format (hyphenated, 36 characters). The same
                // Guid is stored in the pending record, so RemovePendingOperation can find it from
                // the output.
                Guid executionId = Guid.NewGuid();
                executionResult.OutputData["operationExecutionId"] = executionId.ToString("D");

                // Only a successful, non-cancelled result of a definition that opts in is
                // recorded. Everything else is returned without a pending record or update
                // statuses.
                if (executionResult.Success &&
                    !executionResult.IsCancelled &&
                    definition.AddToPendingOperations)
                {
                    AddPendingOperation(
                        request,
                        definition,
                        actualInput,
                        executionResult,
                        objectJsonBeforeExecution,
                        resolvedObjectCode,
                        executionId);
                }

                // Subscribers are notified for every handler result, after recording, so they
                // already see the pending record. Results returned before the handler ran, such as
                // validation failures, are not announced.
                NotifyOperationCompleted(
                    request,
                    definition,
                    actualInput,
                    executionResult);

                return executionResult;
            }
            catch (Exception exception)
            {
                // ToString includes the exception type, message and stack trace, so the error text
                // can be long.
                return MShOperationResult.Fail(
                    exception.ToString(),
                    "Ошибка выполнения операции.");
            }
            finally
            {
                lock (_syncRoot)
                {
                    _isExecuting = false;
                }
            }
        }

        /// <summary>
        /// Уведомляет подписчиков OperationCompleted о результате выполнения операции.
        /// </summary>
        private void NotifyOperationCompleted(
            MShOperationRequest request,
            MShOperationDefinition definition,
            JObject actualInput,
            MShOperationResult result)
        {
            // The static event is copied to a local first, so subscribers added or removed during
            // notification do not change this round. All managers raise the same event.
            EventHandler<MShOperationCompletedEventArgs> handler = OperationCompleted;

            if (handler == null || result == null)
            {
                return;
            }

            List<string> lifecycleWarnings = new List<string>();

            // Each subscriber runs in its own try block, so one that throws does not stop the
            // rest. Each gets fresh clones of the target and input, but all share the same result
            // object and may change it.
            foreach (EventHandler<MShOperationCompletedEventArgs> item in handler.GetInvocationList())
            {
                try
                {
                    item(this, new MShOperationCompletedEventArgs
                    {
                        Request = new MShOperationRequest
                        {
                            OperationCode = request != null ? request.OperationCode : null,
                            Source = request != null ? request.Source : MShOperationLaunchSource.UI,
                            Target = request != null && request.Target != null ? request.Target.DeepClone() : null,
                            InputData = actualInput != null ? (JObject)actualInput.DeepClone() : new JObject(),
                            Initiator = request != null ? request.Initiator : null,
                            Comment = request != null ? request.Comment : null
                        },
                        Definition = definition,
                        Result = result,
                        Host = Host
                    });
                }
                catch (Exception exception)
                {
                    // The inner exception's message is preferred, so a wrapped exception reports
                    // its cause rather than the wrapper text.
                    lifecycleWarnings.Add(
                        exception.InnerException != null
                            ? exception.InnerException.Message
                            : exception.Message);
                }
            }

            if (lifecycleWarnings.Count == 0)
            {
                return;
            }

            if (result.OutputData == null)
            {
                result.OutputData = new JObject();
            }

            // The warnings array is written only when some subscriber threw, listing messages in
            // invocation order. The key is overwritten, not appended, on each call.
            result.OutputData["operationLifecycleWarnings"] =
                JArray.FromObject(lifecycleWarnings);
        }

        // --------------------------------------------------------------------
        // ИНТЕРФЕЙС И ВХОДНЫЕ ДАННЫЕ
        // --------------------------------------------------------------------

        private MShOperationResult CollectInputFromUi(
            MShOperationDefinition definition,
            MShOperationBinding binding,
            MShOperationTarget target,
            JObject actualInput)
        {
            // A missing UI service fails rather than silently skipping input, because the
            // definition asked for it.
            if (UiService == null)
            {
                return MShOperationResult.Fail(
                    "Для операции требуется интерфейс ввода, но IMShOperationUiService не задан.");
            }

            // The binding's UiKeyOverride wins over the definition's UiKey, so one operation can
            // show different forms for different object types.
            string uiKey =
                !string.IsNullOrWhiteSpace(binding.UiKeyOverride)
                    ? binding.UiKeyOverride
                    : definition.UiKey;

            if (string.IsNullOrWhiteSpace(uiKey))
            {
                return MShOperationResult.Fail(
                    "Для операции требуется интерфейс ввода, но не задан UiKey.");
            }

            // The service receives actualInput, which still holds the start data, so it can
            // prefill its form from it.
            MShOperationUiResult uiResult =
                UiService.RequestOperationInput(
                    uiKey,
                    definition,
                    target,
                    actualInput,
                    Host);

            if (uiResult == null)
            {
                return MShOperationResult.Fail(
                    "Сервис интерфейса вернул пустой результат.");
            }

            // A declined form returns Cancelled straight from ExecuteRequest, skipping validation,
            // loading and the handler. The service message is used when given, otherwise a default
            // text.
            if (!uiResult.Accepted)
            {
                return MShOperationResult.Cancelled(
                    uiResult.Message ?? "Операция отменена пользователем.");
            }

            // After acceptance the start data is discarded and the UI data becomes the whole
            // input. A key sent at start but not returned by the UI is lost. The same JObject is
            // refilled, so ExecuteRequest's reference sees the change.
            actualInput.RemoveAll();

            if (uiResult.Data != null)
            {
                foreach (KeyValuePair<string, JToken> pair in uiResult.Data)
                {
                    // Values are deep-cloned so later canonicalization cannot alter the UI
                    // service's object. Null values are kept as explicit JSON nulls, which
                    // validation treats as missing.
                    actualInput[pair.Key] =
                        pair.Value != null
                            ? pair.Value.DeepClone()
                            : JValue.CreateNull();
                }
            }

            // Null tells ExecuteRequest to continue with the refilled input.
            return null;
        }

        /// <summary>
        /// Приводит ключи входных параметров к каноническому именованию, описанному в библиотеке операций.
        /// Ключи сопоставляются с именами параметров без учёта регистра.
        /// </summary>
        private static void CanonicalizeInputPropertyNames(
            MShOperationDefinition definition,
            JObject inputData)
        {
            // Nothing is changed when any part is missing; validation then runs on the names as
            // given.
            if (definition == null || inputData == null || definition.Parameters == null)
            {
                return;
            }

            foreach (MShOperationParameterDefinition parameter in definition.Parameters)
            {
                if (parameter == null || string.IsNullOrWhiteSpace(parameter.Name))
                {
                    continue;
                }

                // Collects every property whose name equals the parameter name ignoring case. For
                // parameter "objCode", both "ObjCode" and "OBJCODE" match.
                List<JProperty> matches =
                    inputData.Properties()
                        .Where(property => string.Equals(
                            property.Name,
                            parameter.Name,
                            StringComparison.OrdinalIgnoreCase))
                        .ToList();

                if (matches.Count == 0)
                {
                    continue;
                }

                // An exact-case match wins, otherwise the first match in document order.
                // {"OBJCODE":1,"objCode":2} keeps 2; {"OBJCODE":1,"ObjCode":3} keeps 1.
                JProperty preferred =
                    matches.FirstOrDefault(property => string.Equals(
                        property.Name,
                        parameter.Name,
                        StringComparison.Ordinal));

                JProperty source = preferred ?? matches[0];
                JToken value =
                    source.Value != null
                        ? source.Value.DeepClone()
                        : JValue.CreateNull();

                // Every variant is removed before the value is written back under the canonical
                // name. The property ends up at the end of the object, so property order can
                // change.
                foreach (JProperty match in matches)
                {
                    match.Remove();
                }

                inputData[parameter.Name] = value;
            }
        }

        private List<string> ValidateInput(
            MShOperationDefinition definition,
            JObject inputData,
            MShOperationLaunchSource source)
        {
            List<string> errors = new List<string>();

            foreach (MShOperationParameterDefinition parameter in definition.Parameters)
            {
                JToken value;
                // The lookup ignores case. After canonicalization, names of declared parameters
                // already match exactly. Properties not declared in Parameters are neither checked
                // nor removed.
                bool exists =
                    inputData.TryGetValue(parameter.Name, StringComparison.OrdinalIgnoreCase, out value);

                // A missing key, a null token and a JSON null all count as absent.
                if (!exists || value == null || value.Type == JTokenType.Null)
                {
                    // Required means IsRequired, except on a UI start when the parameter is
                    // required for AI only. IsRequired with IsRequiredForAiOnly fails when missing
                    // from an AI start but is accepted when missing from a UI start.
                    bool requiredForCurrentSource =
                        parameter.IsRequired &&
                        (source != MShOperationLaunchSource.UI ||
                         !parameter.IsRequiredForAiOnly);

                    if (requiredForCurrentSource)
                    {
                        errors.Add(
                            "Не задан обязательный параметр '" + parameter.Name + "'.");
                    }

                    continue;
                }

                // Only present values are type-checked, so an optional parameter can be left out
                // but not sent with the wrong type.
                if (!IsCompatibleType(value, parameter.ParameterType))
                {
                    errors.Add(
                        "Параметр '" + parameter.Name + "' имеет неверный тип. " +
                        "Ожидается " + parameter.ParameterType + ".");
                }
            }

            return errors;
        }

        /// <summary>
        /// Compares JSON token types strictly, with no coercion. The string "5" fails Integer, 5.0
        /// fails Integer, and Decimal accepts both integer and float tokens.
        /// </summary>
        private bool IsCompatibleType(
            JToken token,
            MShOperationParameterType expectedType)
        {
            if (token == null)
            {
                return false;
            }

            switch (expectedType)
            {
                case MShOperationParameterType.String:
                    return token.Type == JTokenType.String;

                case MShOperationParameterType.Integer:
                    return token.Type == JTokenType.Integer;

                case MShOperationParameterType.Decimal:
                    return token.Type == JTokenType.Integer ||
                           token.Type == JTokenType.Float;

                case MShOperationParameterType.Boolean:
                    return token.Type == JTokenType.Boolean;

                // A Date accepts a date token or a string that DateTime.TryParse reads under the
                // current culture, so the same text can pass on one machine and fail on another.
                case MShOperationParameterType.Date:
                    if (token.Type == JTokenType.Date)
                    {
                        return true;
                    }

                    if (token.Type == JTokenType.String)
                    {
                        DateTime parsed;
                        return DateTime.TryParse(token.Value<string>(), out parsed);
                    }

                    return false;

                case MShOperationParameterType.Object:
                    return token.Type == JTokenType.Object;

                case MShOperationParameterType.Array:
                    return token.Type == JTokenType.Array;

                // An unlisted parameter type never validates, so its presence always produces a
                // type error.
                default:
                    return false;
            }
        }

        // --------------------------------------------------------------------
        // СОХРАНЕНИЕ ФАКТА ВЫПОЛНЕНИЯ
        // --------------------------------------------------------------------

        private void AddPendingOperation(
            MShOperationRequest request,
            MShOperationDefinition definition,
            JObject actualInput,
            MShOperationResult executionResult,
            string objectJsonBeforeExecution,
            string rollbackObjectId,
            Guid executionId)
        {
            // The target is cloned so later changes to the request do not affect the stored
            // record.
            MShOperationTarget target =
                request.Target != null
                    ? request.Target.DeepClone()
                    : new MShOperationTarget();

            // Fills ObjectType from the definition when blank and may replace ObjectId with a code
            // reported in the output. The storage key below is computed after this, so a create
            // operation is filed under the new object's code when the handler reports it.
            ApplyOperationResultToTarget(target, executionResult != null ? executionResult.OutputData : null, definition);

            // Handler-provided restore JSON wins over the pre-execution snapshot; see
            // GetOperationStateJson.
            string stateJsonForRollback =
                GetOperationStateJson(definition, executionResult, objectJsonBeforeExecution);

            // ExecuteDateTime is local time and drives the newest-first ordering of
            // GetAllPendingOperations.
            MShExecutedOperation executedOperation = new MShExecutedOperation
            {
                ExecutionId = executionId,
                ExecuteDateTime = DateTime.Now,
                OperationCode = definition.OperationCode,
                OperationName = definition.DisplayName,
                Initiator = request.Initiator,
                Source = request.Source,
                Target = target,
                RollbackObjectId = rollbackObjectId,
                InputData =
                    actualInput != null
                        ? (JObject)actualInput.DeepClone()
                        : new JObject(),
                ResultData =
                    executionResult.OutputData != null
                        ? (JObject)executionResult.OutputData.DeepClone()
                        : new JObject(),
                ObjectJsonBeforeExecution = stateJsonForRollback,
                Success = executionResult.Success,
                Message = executionResult.Message,
                ErrorText = executionResult.ErrorText
            };

            // GetStorageKey is called on the modified clone. The instance dictionary and the
            // shared dictionary use the same key for this record.
            string storageKey =
                executedOperation.Target != null
                    ? executedOperation.Target.GetStorageKey()
                    : string.Empty;

            // The record is appended to this manager's list for the key, creating the list on
            // first use.
            List<MShExecutedOperation> operations;
            if (!_pendingOperationsByObject.TryGetValue(storageKey, out operations))
            {
                operations = new List<MShExecutedOperation>();
                _pendingOperationsByObject[storageKey] = operations;
            }

            operations.Add(executedOperation);

            // The shared dictionary gets its own deep clone, so the two stores never share a
            // record object.
            lock (_globalPendingSyncRoot)
            {
                List<MShExecutedOperation> globalOperations;
                if (!_globalPendingOperationsByObject.TryGetValue(storageKey, out globalOperations))
                {
                    globalOperations = new List<MShExecutedOperation>();
                    _globalPendingOperationsByObject[storageKey] = globalOperations;
                }

                globalOperations.Add(executedOperation.DeepClone());
            }

            // Runs after both stores are updated. Any exception inside it is swallowed, so the
            // recorded execution and the returned result stand either way.
            SetUpdateStatusAfterSuccessfulOperation(executedOperation, definition);
        }

        private void SetUpdateStatusAfterSuccessfulOperation(
            MShExecutedOperation executedOperation,
            MShOperationDefinition definition)
        {
            try
            {
                // Statuses are keyed by object code, so a record without an ObjectId sets nothing.
                if (executedOperation == null ||
                    executedOperation.Target == null ||
                    string.IsNullOrWhiteSpace(executedOperation.Target.ObjectId))
                {
                    return;
                }

                DraroTro.MSHGeneralObjects general = ResolveGeneralObjectsForUpdateStatuses();
                if (general == null)
                {
                    return;
                }

                // Creates the status container on first use rather than skipping the update.
                if (general.UpdateStatuses == null)
                {
                    general.UpdateStatuses = new DraroTro.MShUpdateStatuses();
                }

                // Delete operations can remove several objects at once. The handler lists them
                // under deletedGnObjects, and when none are usable the target itself is used with
                // the definition's RelatedGnType.
                if (definition != null &&
                    !string.IsNullOrWhiteSpace(definition.OperationCode) &&
                    definition.OperationCode.StartsWith("GnDelete_", StringComparison.OrdinalIgnoreCase))
                {
                    List<(string gnCode, int gnType)> deletedObjects =
                        GetDeletedGnObjectsFromOutput(executedOperation.ResultData);

                    if (deletedObjects.Count == 0)
                    {
                        deletedObjects.Add((executedOperation.Target.ObjectId, definition.RelatedGnType));
                    }

                    // Blank codes are skipped and duplicate codes, ignoring case, keep their first
                    // entry, so each deleted object is flagged once with one type.
                    foreach ((string gnCode, int gnType) deleted in
                        deletedObjects
                            .Where(item => !string.IsNullOrWhiteSpace(item.gnCode))
                            .GroupBy(item => item.gnCode, StringComparer.OrdinalIgnoreCase)
                            .Select(group => group.First()))
                    {
                        // Every deleted object gets GeneralObject. An Area additionally gets
                        // AreaParameters, AreaDictionaries and Measures. A TableData object first
                        // goes through GnUpdateStatusesKeepOnly with GeneralObject and Measures,
                        // then gets Measures.
                        general.UpdateStatuses.SetUpdate(
                            deleted.gnCode,
                            new DraroTro.MSHUpdateObject[]
                            {
                                DraroTro.MSHUpdateObject.GeneralObject
                            });

                        if (deleted.gnType == Convert.ToInt32(DraroTro.MSHGnTypes.Area))
                        {
                            general.UpdateStatuses.SetUpdate(
                                deleted.gnCode,
                                new DraroTro.MSHUpdateObject[]
                                {
                                    DraroTro.MSHUpdateObject.AreaParameters,
                                    DraroTro.MSHUpdateObject.AreaDictionaries,
                                    DraroTro.MSHUpdateObject.Measures
                                });
                        }
                        else if (deleted.gnType == Convert.ToInt32(DraroTro.MSHGnTypes.TableData))
                        {
                            general.UpdateStatuses.GnUpdateStatusesKeepOnly(
                                deleted.gnCode,
                                new DraroTro.MSHUpdateObject[]
                                {
                                    DraroTro.MSHUpdateObject.GeneralObject,
                                    DraroTro.MSHUpdateObject.Measures
                                });

                            general.UpdateStatuses.SetUpdate(
                                deleted.gnCode,
                                new DraroTro.MSHUpdateObject[]
                                {
                                    DraroTro.MSHUpdateObject.Measures
                                });
                        }
                    }

                    // Delete operations stop here, so the general mapping in ResolveUpdateObjects
                    // is not used for them.
                    return;
                }

                if (definition != null &&
                    !string.IsNullOrWhiteSpace(definition.OperationCode) &&
                    definition.OperationCode.StartsWith("GnMove_", StringComparison.OrdinalIgnoreCase))
                {
                    // A move can change several objects, listed by the handler in changedGnCodes;
                    // when the list is empty the target alone is used. Each distinct non-blank
                    // code gets GeneralObject.
                    List<string> changedCodes = GetStringArrayFromOutput(executedOperation.ResultData, "changedGnCodes");
                    if (changedCodes.Count == 0)
                    {
                        changedCodes.Add(executedOperation.Target.ObjectId);
                    }

                    foreach (string changedGnCode in changedCodes.Where(code => !string.IsNullOrWhiteSpace(code)).Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        general.UpdateStatuses.SetUpdate(
                            changedGnCode,
                            new DraroTro.MSHUpdateObject[]
                            {
                                DraroTro.MSHUpdateObject.GeneralObject
                            });
                    }

                    // The moved object itself always gets Measures, whether or not it was listed
                    // in changedGnCodes.
                    general.UpdateStatuses.SetUpdate(
                        executedOperation.Target.ObjectId,
                        new DraroTro.MSHUpdateObject[]
                        {
                            DraroTro.MSHUpdateObject.Measures
                        });

                    // Перенос области к другому родителю требует
                    // повторной загрузки AreaParameters.
                    string movedGnTypeValue = GetStringFromOutput(executedOperation.ResultData, "movedGnType");
                    string oldParentValue = GetStringFromOutput(executedOperation.ResultData, "oldParentCode");
                    string newParentValue = GetStringFromOutput(executedOperation.ResultData, "newParentCode");
                    int movedGnTypeInt;
                    // AreaParameters is added only when movedGnType parses to the Area type and
                    // the old and new parent codes differ ignoring case. Parents "P1" and "p1"
                    // count as unchanged, and two missing parents count as equal.
                    if (int.TryParse(movedGnTypeValue, out movedGnTypeInt) &&
                        movedGnTypeInt == Convert.ToInt32(DraroTro.MSHGnTypes.Area) &&
                        !string.Equals(oldParentValue, newParentValue, StringComparison.OrdinalIgnoreCase))
                    {
                        general.UpdateStatuses.SetUpdate(
                            executedOperation.Target.ObjectId,
                            new DraroTro.MSHUpdateObject[]
                            {
                                DraroTro.MSHUpdateObject.AreaParameters
                            });
                    }

                    return;
                }

                // Every other operation maps its code to update objects and adjusts them when the
                // target is table data.
                bool isTableDataOperation =
                    IsTableDataOperationTarget(executedOperation, definition, general);

                ElveBex.DraroTro.MSHUpdateObject[] areaUpdateObjects = ResolveUpdateObjects(definition);
                ElveBex.DraroTro.MSHUpdateObject[] updateObjects =
                    isTableDataOperation
                        ? ResolveTableDataUpdateObjects(areaUpdateObjects)
                        : areaUpdateObjects;

                // Unmatched codes give an empty array and set nothing. For table data the
                // translation below never yields an empty array, so table targets always get at
                // least GeneralObject.
                if (updateObjects == null || updateObjects.Length == 0)
                {
                    return;
                }

                if (isTableDataOperation)
                {
                    // Before setting, table targets go through GnUpdateStatusesKeepOnly with
                    // GeneralObject, Measures and DataTableValue.
                    general.UpdateStatuses.GnUpdateStatusesKeepOnly(
                        executedOperation.Target.ObjectId,
                        new ElveBex.DraroTro.MSHUpdateObject[]
                        {
                            ElveBex.DraroTro.MSHUpdateObject.GeneralObject,
                            ElveBex.DraroTro.MSHUpdateObject.Measures,
                            ElveBex.DraroTro.MSHUpdateObject.DataTableValue
                        });
                }

                general.UpdateStatuses.SetUpdate(executedOperation.Target.ObjectId, updateObjects);
            }
            catch
            {
                // Статусы обновлений вспомогательные: операция уже выполнена,
                // поэтому ошибка постановки статуса не должна откатывать или ронять результат.
            }
        }

        /// <summary>
        /// Three checks in order: the target's ObjectType equals the table-data object type key;
        /// the definition's RelatedGnType is TableData; or the model value with the target's code
        /// has the TableData type. The first true one decides.
        /// </summary>
        private static bool IsTableDataOperationTarget(
            MShExecutedOperation executedOperation,
            MShOperationDefinition definition,
            DraroTro.MSHGeneralObjects general)
        {
            int tableDataType = Convert.ToInt32(DraroTro.MSHGnTypes.TableData);
            string tableObjectTypeKey = MShGnOperationsRegistrar.GetObjectTypeKey(DraroTro.MSHGnTypes.TableData);

            if (executedOperation != null &&
                executedOperation.Target != null &&
                string.Equals(executedOperation.Target.ObjectType, tableObjectTypeKey, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (definition != null && definition.RelatedGnType == tableDataType)
            {
                return true;
            }

            if (executedOperation != null &&
                executedOperation.Target != null &&
                !string.IsNullOrWhiteSpace(executedOperation.Target.ObjectId) &&
                general != null &&
                general.Values != null)
            {
                DraroTro.MShDicValue value = general.Values.Find(v =>
                    v != null &&
                    string.Equals(v.ValCode, executedOperation.Target.ObjectId, StringComparison.OrdinalIgnoreCase));

                // The model lookup ignores case and also finds values whose state is deleted.
                return value != null && value.GetGnType() == tableDataType;
            }

            return false;
        }

        /// <summary>
        /// Translates area-oriented update objects for a table. Measures and DataTableValue pass
        /// through, and anything else collapses into GeneralObject. [AreaParameters,
        /// AreaDictionaries] becomes [GeneralObject]; [Measures] stays [Measures]; null or empty
        /// becomes [GeneralObject].
        /// </summary>
        private static DraroTro.MSHUpdateObject[] ResolveTableDataUpdateObjects(
            DraroTro.MSHUpdateObject[] areaUpdateObjects)
        {
            // Для таблицы данных статусы обновления области преобразуются
            // в аналогичные статусы объекта таблицы.
            bool hasMeasures = areaUpdateObjects != null && areaUpdateObjects.Contains(DraroTro.MSHUpdateObject.Measures);
            bool hasDataTableValue = areaUpdateObjects != null && areaUpdateObjects.Contains(DraroTro.MSHUpdateObject.DataTableValue);
            bool hasGeneralObject = areaUpdateObjects == null || areaUpdateObjects.Length == 0 ||
                areaUpdateObjects.Any(obj =>
                    obj != DraroTro.MSHUpdateObject.Measures &&
                    obj != DraroTro.MSHUpdateObject.DataTableValue);

            List<DraroTro.MSHUpdateObject> result = new List<DraroTro.MSHUpdateObject>();
            if (hasGeneralObject) result.Add(DraroTro.MSHUpdateObject.GeneralObject);
            if (hasMeasures) result.Add(DraroTro.MSHUpdateObject.Measures);
            if (hasDataTableValue) result.Add(DraroTro.MSHUpdateObject.DataTableValue);

            return result.ToArray();
        }

        /// <summary>
        /// Uses the same lookup as every other model access.
        /// </summary>
        private DraroTro.MSHGeneralObjects ResolveGeneralObjectsForUpdateStatuses()
        {
            return ResolveGeneralObjects();
        }

        /// <summary>
        /// Area and TableData share the same status mapping for create.
        /// </summary>
        private static bool IsAreaLikeGnType(int gnType)
        {
            return gnType == Convert.ToInt32(DraroTro.MSHGnTypes.Area) ||
                   gnType == Convert.ToInt32(DraroTro.MSHGnTypes.TableData);
        }

        /// <summary>
        /// Prefix families are tested before exact registrar codes, so a code that matches a prefix
        /// never reaches the exact checks. A null definition or an unmatched code gives an empty
        /// array, which means no status is set.
        /// </summary>
        private static DraroTro.MSHUpdateObject[] ResolveUpdateObjects(MShOperationDefinition definition)
        {
            if (definition == null || string.IsNullOrWhiteSpace(definition.OperationCode))
            {
                return new DraroTro.MSHUpdateObject[0];
            }

            string opCode = definition.OperationCode;
            int type = definition.RelatedGnType;

            // Creating an area-like object also flags its parameters and dictionaries, since those
            // are new along with the object; other types get GeneralObject only.
            if (opCode.StartsWith("GnCreate_", StringComparison.OrdinalIgnoreCase))
            {
                if (IsAreaLikeGnType(type))
                {
                    return new DraroTro.MSHUpdateObject[]
                    {
                        DraroTro.MSHUpdateObject.GeneralObject,
                        DraroTro.MSHUpdateObject.AreaParameters,
                        DraroTro.MSHUpdateObject.AreaDictionaries
                    };
                }

                return new DraroTro.MSHUpdateObject[] { DraroTro.MSHUpdateObject.GeneralObject };
            }

            if (opCode.StartsWith("GnDelete_", StringComparison.OrdinalIgnoreCase))
            {
                if (IsAreaLikeGnType(type))
                {
                    return new DraroTro.MSHUpdateObject[]
                    {
                        DraroTro.MSHUpdateObject.GeneralObject,
                        DraroTro.MSHUpdateObject.AreaParameters,
                        DraroTro.MSHUpdateObject.AreaDictionaries,
                        DraroTro.MSHUpdateObject.Measures
                    };
                }

                return new DraroTro.MSHUpdateObject[] { DraroTro.MSHUpdateObject.GeneralObject };
            }

            if (opCode.StartsWith("GnMove_", StringComparison.OrdinalIgnoreCase))
            {
                return new DraroTro.MSHUpdateObject[] { DraroTro.MSHUpdateObject.GeneralObject, DraroTro.MSHUpdateObject.Measures };
            }

            // Edits that change only the object's own description or properties flag GeneralObject
            // alone.
            if (opCode.StartsWith("GnEditDescription_", StringComparison.OrdinalIgnoreCase) ||
                opCode.StartsWith("GnEditProperties_", StringComparison.OrdinalIgnoreCase) ||
                opCode.StartsWith("GnConfigureExternalDataMapping_", StringComparison.OrdinalIgnoreCase) ||
                opCode.StartsWith("GnDefineSelection_", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(opCode, MShGnOperationsRegistrar.GetEditDictionaryPropertiesOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(opCode, MShGnOperationsRegistrar.GetAddSavedSelectionOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(opCode, MShGnOperationsRegistrar.GetEditSavedSelectionOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(opCode, MShGnOperationsRegistrar.GetDeleteSavedSelectionOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(opCode, MShGnOperationsRegistrar.GetConfigureCopyProfileOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(opCode, MShGnOperationsRegistrar.GetConfigureReportOperationCode(), StringComparison.OrdinalIgnoreCase))
            {
                return new DraroTro.MSHUpdateObject[] { DraroTro.MSHUpdateObject.GeneralObject };
            }

            // Saving table data flags only its values.
            if (string.Equals(opCode, MShGnOperationsRegistrar.GetSaveTableDataOperationCode(), StringComparison.OrdinalIgnoreCase))
            {
                return new DraroTro.MSHUpdateObject[] { DraroTro.MSHUpdateObject.DataTableValue };
            }

            if (string.Equals(opCode, MShGnOperationsRegistrar.GetEditValuesOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(opCode, MShGnOperationsRegistrar.GetLoadValuesOperationCode(), StringComparison.OrdinalIgnoreCase))
            {
                // Editing or loading dictionary values flags DictinaryValues only.
                return new DraroTro.MSHUpdateObject[] { DraroTro.MSHUpdateObject.DictinaryValues };
            }

            if (string.Equals(opCode, MShGnOperationsRegistrar.GetEditAreaSelectionOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(opCode, MShGnOperationsRegistrar.GetEditAreaDisplayedFieldsOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(opCode, MShGnOperationsRegistrar.GetSetAreaDictionaryFormatOperationCode(), StringComparison.OrdinalIgnoreCase))
            {
                // Selection, displayed fields and dictionary format live in the area's dictionary
                // list, so AreaDictionaries is flagged.
                return new DraroTro.MSHUpdateObject[] { DraroTro.MSHUpdateObject.AreaDictionaries };
            }

            if (string.Equals(opCode, MShGnOperationsRegistrar.GetDefineAreaDictionariesOperationCode(), StringComparison.OrdinalIgnoreCase))
            {
                // Состав справочников области меняет сам объект, его параметры
                // и список справочников области.
                return new DraroTro.MSHUpdateObject[]
                {
                    DraroTro.MSHUpdateObject.GeneralObject,
                    DraroTro.MSHUpdateObject.AreaParameters,
                    DraroTro.MSHUpdateObject.AreaDictionaries
                };
            }

            if (string.Equals(opCode, MShGnOperationsRegistrar.GetMoveAreaDictionaryOperationCode(), StringComparison.OrdinalIgnoreCase))
            {
                // Перемещение справочника внутри области меняет её параметры
                // и список справочников области.
                return new DraroTro.MSHUpdateObject[]
                {
                    DraroTro.MSHUpdateObject.AreaParameters,
                    DraroTro.MSHUpdateObject.AreaDictionaries
                };
            }

            if (string.Equals(opCode, MShGnOperationsRegistrar.GetEditAreaMeasuresOperationCode(), StringComparison.OrdinalIgnoreCase))
            {
                // Изменение показателей области меняет только Measures.
                return new DraroTro.MSHUpdateObject[]
                {
                    DraroTro.MSHUpdateObject.Measures
                };
            }

            if (string.Equals(opCode, MShGnOperationsRegistrar.GetSetAreaHorizontalFilterOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(opCode, MShGnOperationsRegistrar.GetSetAreaVerticalFilterOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(opCode, MShGnOperationsRegistrar.GetEditAreaFormatParametersOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(opCode, MShGnOperationsRegistrar.GetCreateAreaAxisFormatRuleOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(opCode, MShGnOperationsRegistrar.GetEditAreaAxisFormatRuleOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(opCode, MShGnOperationsRegistrar.GetDeleteAreaAxisFormatRuleOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(opCode, MShGnOperationsRegistrar.GetMoveAreaAxisFormatRuleOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(opCode, MShGnOperationsRegistrar.GetDefineAreaMeasureDataFormatOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(opCode, MShGnOperationsRegistrar.GetSetAreaMeasureHeaderLevelOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(opCode, MShGnOperationsRegistrar.GetCreateAreaMeasureFormulaOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(opCode, MShGnOperationsRegistrar.GetEditAreaMeasureFormulaOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(opCode, MShGnOperationsRegistrar.GetDeleteAreaMeasureFormulaOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(opCode, MShGnOperationsRegistrar.GetMoveAreaMeasureFormulaOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(opCode, MShGnOperationsRegistrar.GetSetAreaMeasureFormulaSelectionsOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(opCode, MShGnOperationsRegistrar.GetToggleAreaMeasureFormulaHierarchyCalculationOperationCode(), StringComparison.OrdinalIgnoreCase))
            {
                // Filters, format parameters, axis format rules and measure formulas are all kept
                // as area parameters, so one flag covers all of them.
                return new DraroTro.MSHUpdateObject[] { DraroTro.MSHUpdateObject.AreaParameters };
            }

            return new DraroTro.MSHUpdateObject[0];
        }

        /// <summary>
        /// Output keys are checked in a fixed order: delete, move, dictionary values, dictionary
        /// properties, then table data restore JSON. The first non-null one wins. A string token is
        /// returned as its text and any other token as its JSON text.
        /// </summary>
        private static string GetOperationStateJson(
            MShOperationDefinition definition,
            MShOperationResult executionResult,
            string defaultObjectJsonBeforeExecution)
        {
            if (executionResult != null && executionResult.OutputData != null)
            {
                JToken deleteRestoreJson = executionResult.OutputData["gnDeleteRestoreJson"];
                if (deleteRestoreJson != null && deleteRestoreJson.Type != JTokenType.Null)
                {
                    return Convert.ToString(deleteRestoreJson);
                }

                deleteRestoreJson = executionResult.OutputData["gnMoveRestoreJson"];
                if (deleteRestoreJson != null && deleteRestoreJson.Type != JTokenType.Null)
                {
                    return Convert.ToString(deleteRestoreJson);
                }

                deleteRestoreJson = executionResult.OutputData["dictionaryValuesRestoreJson"];
                if (deleteRestoreJson != null && deleteRestoreJson.Type != JTokenType.Null)
                {
                    return Convert.ToString(deleteRestoreJson);
                }

                deleteRestoreJson = executionResult.OutputData["dictionaryPropertiesRestoreJson"];
                if (deleteRestoreJson != null && deleteRestoreJson.Type != JTokenType.Null)
                {
                    return Convert.ToString(deleteRestoreJson);
                }

                deleteRestoreJson = executionResult.OutputData["tableDataRestoreJson"];
                if (deleteRestoreJson != null && deleteRestoreJson.Type != JTokenType.Null)
                {
                    return Convert.ToString(deleteRestoreJson);
                }
            }

            // For create operations with no handler-provided key, a small state object is built
            // from the createdGnCode and parentCode outputs. For example
            // {"StateType":"GnCreate","CreatedGnCode":"<new code>","ParentCode":"<parent>"}, with
            // nulls where the output lacks them.
            if (definition != null &&
                IsCreateOperationCode(definition.OperationCode) &&
                executionResult != null &&
                executionResult.Success)
            {
                JObject createState = new JObject();
                createState["StateType"] = "GnCreate";
                createState["CreatedGnCode"] =
                    executionResult.OutputData != null
                        ? executionResult.OutputData.Value<string>("createdGnCode")
                        : null;
                createState["ParentCode"] =
                    executionResult.OutputData != null
                        ? executionResult.OutputData.Value<string>("parentCode")
                        : null;

                return createState.ToString(Formatting.None);
            }

            // Falls back to the snapshot taken before execution, which may itself be null.
            return defaultObjectJsonBeforeExecution;
        }

        /// <summary>
        /// Case-insensitive prefix test; null or blank codes are never create operations.
        /// </summary>
        private static bool IsCreateOperationCode(string operationCode)
        {
            return !string.IsNullOrWhiteSpace(operationCode) &&
                   operationCode.StartsWith("GnCreate_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// These codes are exempt from the mandatory snapshot in ExecuteRequest, because
        /// CaptureAreaOperationStateJson deliberately returns null for them.
        /// </summary>
        private static bool IsRollbackStatePreparedByHandler(string operationCode)
        {
            return string.Equals(operationCode, MShGnOperationsRegistrar.GetCreateAreaAxisFormatRuleOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(operationCode, MShGnOperationsRegistrar.GetEditAreaAxisFormatRuleOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(operationCode, MShGnOperationsRegistrar.GetDeleteAreaAxisFormatRuleOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(operationCode, MShGnOperationsRegistrar.GetMoveAreaAxisFormatRuleOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(operationCode, MShGnOperationsRegistrar.GetCreateAreaMeasureFormulaOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(operationCode, MShGnOperationsRegistrar.GetDeleteAreaMeasureFormulaOperationCode(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Fills ObjectType from the definition's RelatedObjectType only when it is blank. ObjectId
        /// becomes the first non-blank of createdGnCode, editedGnCode, movedGnCode and
        /// deletedGnCode. Output {"createdGnCode":null,"editedGnCode":"E1"} sets ObjectId to "E1";
        /// with none of them the ObjectId stays.
        /// </summary>
        private static void ApplyOperationResultToTarget(
            MShOperationTarget target,
            JObject outputData,
            MShOperationDefinition definition)
        {
            if (target == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(target.ObjectType) &&
                definition != null &&
                !string.IsNullOrWhiteSpace(definition.RelatedObjectType))
            {
                target.ObjectType = definition.RelatedObjectType;
            }

            if (outputData == null)
            {
                return;
            }

            string createdOrAffectedCode = GetStringFromOutput(outputData, "createdGnCode");

            if (string.IsNullOrWhiteSpace(createdOrAffectedCode))
            {
                createdOrAffectedCode = GetStringFromOutput(outputData, "editedGnCode");
            }

            if (string.IsNullOrWhiteSpace(createdOrAffectedCode))
            {
                createdOrAffectedCode = GetStringFromOutput(outputData, "movedGnCode");
            }

            if (string.IsNullOrWhiteSpace(createdOrAffectedCode))
            {
                createdOrAffectedCode = GetStringFromOutput(outputData, "deletedGnCode");
            }

            if (!string.IsNullOrWhiteSpace(createdOrAffectedCode))
            {
                target.ObjectId = createdOrAffectedCode;
            }
        }

        /// <summary>
        /// The JObject indexer matches names exactly, unlike the case-insensitive input lookups. A
        /// missing value or JSON null gives null; a number such as 5 comes back as "5".
        /// </summary>
        private static string GetStringFromOutput(JObject outputData, string propertyName)
        {
            if (outputData == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return null;
            }

            JToken token = outputData[propertyName];
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }

            return Convert.ToString(token);
        }

        /// <summary>
        /// Only a real JSON array is read; a missing key or any other token gives an empty list.
        /// Null items are skipped, and the rest are converted to text.
        /// </summary>
        private static List<string> GetStringArrayFromOutput(JObject outputData, string propertyName)
        {
            List<string> result = new List<string>();
            if (outputData == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return result;
            }

            JArray codes = outputData[propertyName] as JArray;
            if (codes == null)
            {
                return result;
            }

            foreach (JToken token in codes)
            {
                if (token != null && token.Type != JTokenType.Null)
                {
                    result.Add(Convert.ToString(token));
                }
            }

            return result;
        }

        /// <summary>
        /// Each item must be an object with a non-blank gnCode and a gnType that parses as an int,
        /// either a number or numeric text. Items failing either test are dropped silently.
        /// </summary>
        private static List<(string gnCode, int gnType)> GetDeletedGnObjectsFromOutput(JObject outputData)
        {
            List<(string gnCode, int gnType)> result = new List<(string gnCode, int gnType)>();

            if (outputData == null)
            {
                return result;
            }

            JArray objects = outputData["deletedGnObjects"] as JArray;
            if (objects == null)
            {
                return result;
            }

            foreach (JToken item in objects)
            {
                JObject obj = item as JObject;
                if (obj == null)
                {
                    continue;
                }

                string gnCode = obj.Value<string>("gnCode");

                int gnType;
                if (!string.IsNullOrWhiteSpace(gnCode) &&
                    int.TryParse(Convert.ToString(obj["gnType"]), out gnType))
                {
                    result.Add((gnCode, gnType));
                }
            }

            return result;
        }

        /// <summary>
        /// Сохраняет состояние объекта операции перед её выполнением.
        /// Код объекта берётся из objectDescription.objCode, затем из gnCode в корне JSON,
        /// затем из Target.ObjectId вызывающего слоя.
        /// </summary>
        private string CaptureObjectJsonBeforeExecution(
            MShOperationRequest request,
            JObject actualInput)
        {
            // Uses the same resolution order as ExecuteRequest, so the snapshot describes the
            // object the handler is expected to change.
            string gnCode = ResolveObjectCodeBeforeExecution(request, actualInput);

            if (string.IsNullOrWhiteSpace(gnCode))
            {
                return null;
            }

            string operationCode = request != null ? request.OperationCode : null;

            // Dispatch is by prefix for move, description edit and selection, then by exact code
            // for area operations. Anything else snapshots the whole general value.
            if (!string.IsNullOrWhiteSpace(operationCode) &&
                operationCode.StartsWith("GnMove_", StringComparison.OrdinalIgnoreCase))
            {
                return CaptureGnMoveOperationStateJson(gnCode);
            }

            if (!string.IsNullOrWhiteSpace(operationCode) &&
                operationCode.StartsWith("GnEditDescription_", StringComparison.OrdinalIgnoreCase))
            {
                return CaptureGnEditDescriptionOperationStateJson(gnCode);
            }

            if (!string.IsNullOrWhiteSpace(operationCode) &&
                operationCode.StartsWith("GnDefineSelection_", StringComparison.OrdinalIgnoreCase))
            {
                return CaptureGnSelectionOperationStateJson(gnCode);
            }

            if (string.Equals(operationCode, MShGnOperationsRegistrar.GetEditAreaSelectionOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(operationCode, MShGnOperationsRegistrar.GetEditAreaDisplayedFieldsOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(operationCode, MShGnOperationsRegistrar.GetEditAreaMeasuresOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(operationCode, MShGnOperationsRegistrar.GetDefineAreaDictionariesOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(operationCode, MShGnOperationsRegistrar.GetMoveAreaDictionaryOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(operationCode, MShGnOperationsRegistrar.GetSetAreaHorizontalFilterOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(operationCode, MShGnOperationsRegistrar.GetSetAreaVerticalFilterOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(operationCode, MShGnOperationsRegistrar.GetSetAreaDictionaryFormatOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(operationCode, MShGnOperationsRegistrar.GetEditAreaFormatParametersOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(operationCode, MShGnOperationsRegistrar.GetCreateAreaAxisFormatRuleOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(operationCode, MShGnOperationsRegistrar.GetEditAreaAxisFormatRuleOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(operationCode, MShGnOperationsRegistrar.GetDeleteAreaAxisFormatRuleOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(operationCode, MShGnOperationsRegistrar.GetMoveAreaAxisFormatRuleOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(operationCode, MShGnOperationsRegistrar.GetDefineAreaMeasureDataFormatOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(operationCode, MShGnOperationsRegistrar.GetSetAreaMeasureHeaderLevelOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(operationCode, MShGnOperationsRegistrar.GetCreateAreaMeasureFormulaOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(operationCode, MShGnOperationsRegistrar.GetEditAreaMeasureFormulaOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(operationCode, MShGnOperationsRegistrar.GetDeleteAreaMeasureFormulaOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(operationCode, MShGnOperationsRegistrar.GetMoveAreaMeasureFormulaOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(operationCode, MShGnOperationsRegistrar.GetSetAreaMeasureFormulaSelectionsOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(operationCode, MShGnOperationsRegistrar.GetToggleAreaMeasureFormulaHierarchyCalculationOperationCode(), StringComparison.OrdinalIgnoreCase))
            {
                return CaptureAreaOperationStateJson(gnCode, operationCode, actualInput);
            }

            // The default snapshot is the value's own GetJson text. An unknown code gives null,
            // which makes a rollback-enabled, non-create operation fail.
            DraroTro.MShDicValue targetValue =
                FindGeneralValueByCode(gnCode);

            return targetValue != null
                ? targetValue.GetJson()
                : null;
        }

        /// <summary>
        /// Builds one state object holding a clone of the edited value, the related area values
        /// and, for dictionary-related types, a clone of the dictionary. StateType is
        /// "GnEditDescription".
        /// </summary>
        private string CaptureGnEditDescriptionOperationStateJson(string gnCode)
        {
            DraroTro.MShDicValue targetValue = FindGeneralValueByCode(gnCode);
            if (targetValue == null)
            {
                return null;
            }

            JObject state = new JObject();
            state["StateType"] = "GnEditDescription";
            state["TargetGnCode"] = targetValue.ValCode;
            state["TargetGeneralValue"] = JToken.FromObject(targetValue.Clone());

            List<DraroTro.MShDicValue> relatedValues = new List<DraroTro.MShDicValue>();
            // A worksheet contributes its active area children. A workbook contributes the active
            // areas under each of its active worksheets, two levels down.
            int gnType = targetValue.GetGnType();

            if (gnType == Convert.ToInt32(DraroTro.MSHGnTypes.WorksheetWithDic))
            {
                relatedValues.AddRange(FindActiveAreaChildren(targetValue.ValCode));
            }
            else if (gnType == Convert.ToInt32(DraroTro.MSHGnTypes.WorkbookWithDic))
            {
                DraroTro.MSHGeneralObjects general = ResolveGeneralObjectsForLoading();
                List<string> worksheetCodes =
                    general != null && general.Values != null
                        ? general.Values
                            .Where(value =>
                                value != null &&
                                value.State != MShDicValue.DicValueState.Deleted &&
                                value.GetGnType() == Convert.ToInt32(DraroTro.MSHGnTypes.WorksheetWithDic) &&
                                string.Equals(value.GetGnParent(), targetValue.ValCode, StringComparison.OrdinalIgnoreCase))
                            .Select(value => value.ValCode)
                            .ToList()
                        : new List<string>();

                foreach (string worksheetCode in worksheetCodes)
                {
                    relatedValues.AddRange(FindActiveAreaChildren(worksheetCode));
                }
            }

            // Duplicate codes, ignoring case, keep only their first occurrence, and each kept
            // value is cloned so later edits do not reach the snapshot.
            state["RelatedGeneralValues"] =
                JArray.FromObject(
                    relatedValues
                        .Where(value => value != null)
                        .GroupBy(value => value.ValCode, StringComparer.OrdinalIgnoreCase)
                        .Select(group => group.First().Clone())
                        .ToList());

            // Dictionaries point to themselves. Attributes and hierarchies point to their parent
            // dictionary. Other types carry no dictionary.
            string dictionaryCode = null;

            if (gnType == Convert.ToInt32(DraroTro.MSHGnTypes.UserDictionary) ||
                gnType == Convert.ToInt32(DraroTro.MSHGnTypes.SystemDictionary))
            {
                dictionaryCode = targetValue.ValCode;
            }
            else if (gnType == Convert.ToInt32(DraroTro.MSHGnTypes.DicAttribute) ||
                     gnType == Convert.ToInt32(DraroTro.MSHGnTypes.UserHierarchy) ||
                     gnType == Convert.ToInt32(DraroTro.MSHGnTypes.SystemHierarchy))
            {
                dictionaryCode = targetValue.GetGnParent();
            }

            // The dictionary comes from the add-in globals directly, not from Host. The keys are
            // written only when the dictionary is found, so their absence means no dictionary was
            // captured.
            if (!string.IsNullOrWhiteSpace(dictionaryCode) &&
                Globals.ThisAddIn != null &&
                Globals.ThisAddIn.RepositoryDev != null &&
                Globals.ThisAddIn.RepositoryDev.Model != null &&
                Globals.ThisAddIn.RepositoryDev.Model.Dictionaries != null &&
                Globals.ThisAddIn.RepositoryDev.Model.Dictionaries.TryGetValue(dictionaryCode, out DraroTro.MShDictionary dictionary) &&
                dictionary != null)
            {
                state["DictionaryCode"] = dictionaryCode;
                state["Dictionary"] = JToken.FromObject(dictionary.Clone());
            }

            return state.ToString(Formatting.None);
        }

        /// <summary>
        /// Returns clones of non-deleted Area-type values whose parent code equals parentCode,
        /// ignoring case. A blank code or a missing model gives an empty list.
        /// </summary>
        private List<DraroTro.MShDicValue> FindActiveAreaChildren(string parentCode)
        {
            DraroTro.MSHGeneralObjects general = ResolveGeneralObjectsForLoading();
            if (general == null || general.Values == null || string.IsNullOrWhiteSpace(parentCode))
            {
                return new List<DraroTro.MShDicValue>();
            }

            return general.Values
                .Where(value =>
                    value != null &&
                    value.State != MShDicValue.DicValueState.Deleted &&
                    value.GetGnType() == Convert.ToInt32(DraroTro.MSHGnTypes.Area) &&
                    string.Equals(value.GetGnParent(), parentCode, StringComparison.OrdinalIgnoreCase))
                .Select(value => value.Clone())
                .ToList();
        }

        /// <summary>
        /// Records where the object sits: its parent from the first hierarchy link and the sibling
        /// that follows it. Restoring means inserting before BeforeGnCode under ParentCode. An
        /// object without hierarchy links yields null.
        /// </summary>
        private string CaptureGnMoveOperationStateJson(string gnCode)
        {
            DraroTro.MShDicValue value =
                FindGeneralValueByCode(gnCode);

            if (value == null || value.HierLinks == null || value.HierLinks.Length == 0)
            {
                return null;
            }

            JObject state = new JObject();
            state["StateType"] = "GnMove";
            state["GnCode"] = gnCode;
            state["ParentCode"] = value.HierLinks[0].Item2;
            state["BeforeGnCode"] = GetNextGeneralSiblingCode(value);
            return state.ToString(Formatting.None);
        }

        /// <summary>
        /// Siblings are the non-deleted values whose first hierarchy link has the same parent,
        /// ordered by Item3 of that link. For siblings A(1), B(2), C(3), B gives C and C gives null
        /// because it is last.
        /// </summary>
        private string GetNextGeneralSiblingCode(DraroTro.MShDicValue value)
        {
            if (value == null || value.HierLinks == null || value.HierLinks.Length == 0)
            {
                return null;
            }

            DraroTro.MSHGeneralObjects general = ResolveGeneralObjects();
            // Values are read through the non-generic IEnumerable with an as-cast, so items of
            // other types are skipped rather than throwing.
            System.Collections.IEnumerable values = general != null ? general.Values : null;
            if (values == null)
            {
                return null;
            }

            string parentCode = value.HierLinks[0].Item2;
            List<DraroTro.MShDicValue> siblings = new List<DraroTro.MShDicValue>();

            foreach (object item in values)
            {
                DraroTro.MShDicValue candidate = item as DraroTro.MShDicValue;
                if (candidate == null || candidate.State == MShDicValue.DicValueState.Deleted ||
                    candidate.HierLinks == null || candidate.HierLinks.Length == 0)
                {
                    continue;
                }

                if (!string.Equals(candidate.HierLinks[0].Item2, parentCode, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                siblings.Add(candidate);
            }

            siblings = siblings
                .OrderBy(sibling => sibling.HierLinks[0].Item3)
                .ToList();

            // If the value itself is not among the siblings, for example because its state is
            // deleted, there is no next sibling and null is returned.
            int index = siblings.FindIndex(sibling => string.Equals(sibling.ValCode, value.ValCode, StringComparison.OrdinalIgnoreCase));
            if (index < 0 || index + 1 >= siblings.Count)
            {
                return null;
            }

            return siblings[index + 1].ValCode;
        }

        /// <summary>
        /// Saves the value's State and its GnSelection, or an explicit null, so undo can restore
        /// both; an unknown code gives null.
        /// </summary>
        private string CaptureGnSelectionOperationStateJson(string gnCode)
        {
            DraroTro.MShDicValue value = FindGeneralValueByCode(gnCode);
            if (value == null)
            {
                return null;
            }

            JObject state = new JObject();
            state["StateType"] = "GnSelection";
            state["GnCode"] = gnCode;
            state["StateBefore"] = value.State;
            state["GnSelection"] = value.GnSelection != null
                ? JToken.FromObject(value.GnSelection)
                : JValue.CreateNull();

            return state.ToString(Formatting.None);
        }

        /// <summary>
        /// The area is Item1 of the value's Area tuple. A missing area makes the whole snapshot
        /// null, as does any branch that cannot find the sub-item it needs.
        /// </summary>
        private string CaptureAreaOperationStateJson(
            string gnCode,
            string operationCode,
            JObject actualInput)
        {
            DraroTro.MShDicValue areaValue = FindGeneralValueByCode(gnCode);
            DraroTro.MShArea area = areaValue != null ? areaValue.Area.Item1 : null;
            if (area == null)
            {
                return null;
            }

            // The dictionary code comes from the dicSelection or selection input object. If that
            // dictionary is on neither axis, the state still records an explicit null selection.
            if (string.Equals(operationCode, MShGnOperationsRegistrar.GetEditAreaSelectionOperationCode(), StringComparison.OrdinalIgnoreCase))
            {
                string dicCode = ResolveAreaSelectionDicCode(actualInput);
                if (string.IsNullOrWhiteSpace(dicCode))
                {
                    return null;
                }

                DraroTro.MShSelection selection = FindAreaSelection(area, dicCode);

                JObject state = new JObject();
                state["StateType"] = "AreaDicSelection";
                state["DicSelection"] = selection != null ? JToken.FromObject(selection) : JValue.CreateNull();
                return state.ToString(Formatting.None);
            }

            // Saved as an Item1/Item2 pair of dictionary code and fields. The fields are cloned
            // through a JSON round trip so later edits cannot reach them.
            if (string.Equals(operationCode, MShGnOperationsRegistrar.GetEditAreaDisplayedFieldsOperationCode(), StringComparison.OrdinalIgnoreCase))
            {
                string dicCode = ResolveAreaDicFieldsCode(actualInput);
                if (string.IsNullOrWhiteSpace(dicCode))
                {
                    return null;
                }

                List<MShDicField> fields = CloneAreaDicFields(FindAreaDicFields(area, dicCode));

                JObject item = new JObject();
                item["Item1"] = dicCode;
                item["Item2"] = fields != null ? JToken.FromObject(fields) : JValue.CreateNull();

                JObject state = new JObject();
                state["StateType"] = "AreaDicFields";
                state["DicFields"] = item;
                return state.ToString(Formatting.None);
            }

            // The whole measures list is copied; a missing list is saved as an empty array.
            if (string.Equals(operationCode, MShGnOperationsRegistrar.GetEditAreaMeasuresOperationCode(), StringComparison.OrdinalIgnoreCase))
            {
                // Для отката сохраняется полная копия прежнего списка показателей области.
                JObject state = new JObject();
                state["StateType"] = "AreaMeasuresValues";
                state["MeasuresValues"] = JToken.FromObject(CloneAreaMeasuresValues(area.MeasuresValues) ?? new List<DraroTro.MShDicValue>());
                return state.ToString(Formatting.None);
            }

            // The whole dictionary list of the area is copied, so undo can replace it at once; a
            // missing list is saved as an empty array.
            if (string.Equals(operationCode, MShGnOperationsRegistrar.GetDefineAreaDictionariesOperationCode(), StringComparison.OrdinalIgnoreCase))
            {
                // Для отката сохраняется полная копия списка справочников области.
                JObject state = new JObject();
                state["StateType"] = "AreaDictionaries";
                state["Dictionaries"] = JToken.FromObject(CloneAreaDictionaryValues(area.Dictionaries) ?? new List<DraroTro.MShDicValue>());
                return state.ToString(Formatting.None);
            }

            // Records the axis, the index and the dictionary before it, so undo can place the
            // dictionary back. A negative index from GetDicPosition means it is not on the area,
            // giving null.
            if (string.Equals(operationCode, MShGnOperationsRegistrar.GetMoveAreaDictionaryOperationCode(), StringComparison.OrdinalIgnoreCase))
            {
                string dicCode = ResolveAreaDictionaryMoveDicCode(actualInput);
                if (string.IsNullOrWhiteSpace(dicCode))
                {
                    return null;
                }

                ValueTuple<bool, int, DraroTro.DicSelFrm> position =
                    area.GetDicPosition(dicCode);

                if (position.Item2 < 0)
                {
                    return null;
                }

                JObject state = new JObject();
                state["StateType"] = "AreaMoveDictionary";
                state["DicCode"] = dicCode;
                state["IsX"] = position.Item1;
                state["PositionIndex"] = position.Item2;
                state["AfterDicCode"] = ResolveAreaPreviousDicCode(area, position.Item1, position.Item2);
                state["DicSelFrm"] = position.Item3 != null
                    ? JToken.FromObject(position.Item3)
                    : JValue.CreateNull();

                return state.ToString(Formatting.None);
            }

            // The horizontal filter is read from the X axis and the vertical one from the Y axis;
            // the flag tells undo which to restore.
            if (string.Equals(operationCode, MShGnOperationsRegistrar.GetSetAreaHorizontalFilterOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(operationCode, MShGnOperationsRegistrar.GetSetAreaVerticalFilterOperationCode(), StringComparison.OrdinalIgnoreCase))
            {
                bool isHorizontal =
                    string.Equals(operationCode, MShGnOperationsRegistrar.GetSetAreaHorizontalFilterOperationCode(), StringComparison.OrdinalIgnoreCase);

                JObject state = new JObject();
                state["StateType"] = "AreaAxisFilter";
                state["IsHorizontal"] = isHorizontal;

                DraroTro.MShFilterExpression sourceFilter =
                    CloneAreaFilterExpression(isHorizontal ? area.AxisXFilterExpression : area.AxisYFilterExpression);

                state["FilterExpression"] = sourceFilter != null
                    ? JToken.FromObject(sourceFilter)
                    : JValue.CreateNull();

                return state.ToString(Formatting.None);
            }

            // The format is cloned by JSON round trip, and an explicit null is saved when the
            // dictionary has none.
            if (string.Equals(operationCode, MShGnOperationsRegistrar.GetSetAreaDictionaryFormatOperationCode(), StringComparison.OrdinalIgnoreCase))
            {
                string dicCode = ResolveAreaDicFormatCode(actualInput);
                if (string.IsNullOrWhiteSpace(dicCode))
                {
                    return null;
                }

                JObject state = new JObject();
                state["StateType"] = "AreaDictionaryFormat";
                state["DicCode"] = dicCode;
                MShArDicFormat sourceFormat = CloneAreaDictionaryFormat(area.GetDicFormat(dicCode));
                state["DicFormat"] = sourceFormat != null ? JToken.FromObject(sourceFormat) : JValue.CreateNull();
                return state.ToString(Formatting.None);
            }

            if (string.Equals(operationCode, MShGnOperationsRegistrar.GetEditAreaFormatParametersOperationCode(), StringComparison.OrdinalIgnoreCase))
            {
                JObject state = new JObject();
                state["StateType"] = "AreaFormatParameters";
                DraroTro.MShAreaParameters sourceParameters = CloneAreaFormatParameters(area.AreaParameters);
                state["AreaParameters"] = sourceParameters != null ? JToken.FromObject(sourceParameters) : JValue.CreateNull();
                return state.ToString(Formatting.None);
            }

            // Returns null by design; the code is listed in IsRollbackStatePreparedByHandler, so
            // ExecuteRequest accepts the empty snapshot.
            if (string.Equals(operationCode, MShGnOperationsRegistrar.GetCreateAreaAxisFormatRuleOperationCode(), StringComparison.OrdinalIgnoreCase))
            {
                // Состояние для отката готовит обработчик операции.
                return null;
            }

            // Same as create: these codes are exempt from the snapshot requirement.
            if (string.Equals(operationCode, MShGnOperationsRegistrar.GetEditAreaAxisFormatRuleOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(operationCode, MShGnOperationsRegistrar.GetDeleteAreaAxisFormatRuleOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(operationCode, MShGnOperationsRegistrar.GetMoveAreaAxisFormatRuleOperationCode(), StringComparison.OrdinalIgnoreCase))
            {
                // Состояние для отката готовит обработчик операции.
                return null;
            }

            // Saves the measure's data format, or null, keyed by measIdnt from the input; without
            // measIdnt there is no snapshot.
            if (string.Equals(operationCode, MShGnOperationsRegistrar.GetDefineAreaMeasureDataFormatOperationCode(), StringComparison.OrdinalIgnoreCase))
            {
                string measIdnt = ResolveAreaMeasureIdnt(actualInput);
                if (string.IsNullOrWhiteSpace(measIdnt))
                {
                    return null;
                }

                JObject state = new JObject();
                state["StateType"] = "AreaMeasureDataFormat";
                state["MeasIdnt"] = measIdnt;
                DraroTro.MShMeasDataFormat sourceFormat = CloneMeasDataFormat(area.GetMeasDataFormat(measIdnt));
                state["MeasDataFormat"] = sourceFormat != null ? JToken.FromObject(sourceFormat) : JValue.CreateNull();
                return state.ToString(Formatting.None);
            }

            if (string.Equals(operationCode, MShGnOperationsRegistrar.GetSetAreaMeasureHeaderLevelOperationCode(), StringComparison.OrdinalIgnoreCase))
            {
                string measIdnt = ResolveAreaMeasureIdnt(actualInput);
                if (string.IsNullOrWhiteSpace(measIdnt))
                {
                    return null;
                }

                JObject state = new JObject();
                state["StateType"] = "AreaMeasureHeaderLevel";
                state["MeasIdnt"] = measIdnt;
                // Saves the current header level of the measure as returned by the area.
                state["HeadLevel"] = area.GetMeasHeadLevel(measIdnt);
                return state.ToString(Formatting.None);
            }

            // Exempt from the snapshot requirement, so null is acceptable here.
            if (string.Equals(operationCode, MShGnOperationsRegistrar.GetCreateAreaMeasureFormulaOperationCode(), StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            if (string.Equals(operationCode, MShGnOperationsRegistrar.GetDeleteAreaMeasureFormulaOperationCode(), StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // Needs measIdnt, iList and sessionUniqueKey in the input. Any of them missing, or no
            // matching formula, gives null. This code is not exempt, so a rollback-enabled edit is
            // then refused before the handler runs.
            if (string.Equals(operationCode, MShGnOperationsRegistrar.GetEditAreaMeasureFormulaOperationCode(), StringComparison.OrdinalIgnoreCase))
            {
                string measIdnt = ResolveAreaMeasureIdnt(actualInput);
                int iList;
                long sessionUniqueKey;
                if (string.IsNullOrWhiteSpace(measIdnt) ||
                    !TryGetInteger(actualInput, "iList", out iList) ||
                    !TryGetInt64(actualInput, "sessionUniqueKey", out sessionUniqueKey))
                {
                    return null;
                }

                ElveBex.MSHData.MShMeasFormula formula = area.GetMeasFormula(measIdnt, iList, sessionUniqueKey);
                if (formula == null)
                {
                    return null;
                }

                JObject state = new JObject();
                state["StateType"] = "AreaMeasureFormulaEdit";
                state["MeasIdnt"] = measIdnt;
                state["IList"] = iList;
                // Stores the formula's own SessionUniqueKey rather than the input value.
                state["SessionUniqueKey"] = formula.SessionUniqueKey;
                state["Formula"] = formula.Formula != null ? new JValue(formula.Formula) : JValue.CreateNull();
                state["Comments"] = formula.Comments != null ? new JValue(formula.Comments) : JValue.CreateNull();
                state["iExtHeader"] = formula.iExtHeader;
                return state.ToString(Formatting.None);
            }

            if (string.Equals(operationCode, MShGnOperationsRegistrar.GetMoveAreaMeasureFormulaOperationCode(), StringComparison.OrdinalIgnoreCase))
            {
                string measIdnt = ResolveAreaMeasureIdnt(actualInput);
                int iList;
                long sessionUniqueKey;
                if (string.IsNullOrWhiteSpace(measIdnt) ||
                    !TryGetInteger(actualInput, "iList", out iList) ||
                    !TryGetInt64(actualInput, "sessionUniqueKey", out sessionUniqueKey))
                {
                    return null;
                }

                ElveBex.MSHData.MShMeasFormula formula = area.GetMeasFormula(measIdnt, iList, sessionUniqueKey);
                if (formula == null)
                {
                    return null;
                }

                // IList is stored as the formula's current position, found by key, not the input
                // iList, so undo returns it to where it really was. A formula with key 42 at
                // position 2 is saved as IList 2.
                int currentFormulaIndex = FindAreaMeasureFormulaIndex(area, measIdnt, formula.SessionUniqueKey);
                if (currentFormulaIndex < 0)
                {
                    return null;
                }

                JObject state = new JObject();
                state["StateType"] = "AreaMeasureFormulaMove";
                state["MeasIdnt"] = measIdnt;
                state["SessionUniqueKey"] = formula.SessionUniqueKey;
                state["IList"] = currentFormulaIndex;
                return state.ToString(Formatting.None);
            }

            // Selections and aggregate flags are cloned, so the handler's changes to the live
            // formula do not reach the snapshot.
            if (string.Equals(operationCode, MShGnOperationsRegistrar.GetSetAreaMeasureFormulaSelectionsOperationCode(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(operationCode, MShGnOperationsRegistrar.GetToggleAreaMeasureFormulaHierarchyCalculationOperationCode(), StringComparison.OrdinalIgnoreCase))
            {
                string measIdnt = ResolveAreaMeasureIdnt(actualInput);
                int iList;
                long sessionUniqueKey;
                if (string.IsNullOrWhiteSpace(measIdnt) ||
                    !TryGetInteger(actualInput, "iList", out iList) ||
                    !TryGetInt64(actualInput, "sessionUniqueKey", out sessionUniqueKey))
                {
                    return null;
                }

                ElveBex.MSHData.MShMeasFormula formula = area.GetMeasFormula(measIdnt, iList, sessionUniqueKey);
                if (formula == null)
                {
                    return null;
                }

                int currentFormulaIndex = FindAreaMeasureFormulaIndex(area, measIdnt, formula.SessionUniqueKey);
                if (currentFormulaIndex < 0)
                {
                    return null;
                }

                JObject state = new JObject();
                state["StateType"] = "AreaMeasureFormulaSelections";
                state["MeasIdnt"] = measIdnt;
                state["SessionUniqueKey"] = formula.SessionUniqueKey;
                state["IList"] = currentFormulaIndex;
                state["Selections"] = formula.Selections != null ? JToken.FromObject(CloneSelections(formula.Selections)) : JValue.CreateNull();
                state["IsAggregate"] = formula.IsAggregate != null ? JToken.FromObject(CloneAggregateDictionary(formula.IsAggregate)) : JValue.CreateNull();
                return state.ToString(Formatting.None);
            }

            return null;
        }

        /// <summary>
        /// Only codes starting with "Gn" load anything; others return null at once. For Gn codes
        /// the model must be reachable, otherwise the operation fails before running.
        /// </summary>
        private MShOperationResult EnsureOperationObjectsLoaded(
            MShOperationRequest request,
            JObject actualInput)
        {
            string operationCode = request != null ? request.OperationCode : null;
            if (string.IsNullOrWhiteSpace(operationCode) ||
                !operationCode.StartsWith("Gn", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            DraroTro.MSHGeneralObjects general = ResolveGeneralObjectsForLoading();
            if (general == null)
            {
                return MShOperationResult.Fail(
                    "Оперативная модель RepositoryDev не загружена.",
                    "Не удалось загрузить объекты операции.");
            }

            List<DraroTro.MShDicValue> valuesToLoad = new List<DraroTro.MShDicValue>();
            // Codes are de-duplicated ignoring case, so moving object "A" under "a" loads it once.
            HashSet<string> addedCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Create loads only the parent, since the new object does not exist yet. Other
            // operations load the object itself, and moves also load the new parent.
            if (operationCode.StartsWith("GnCreate_", StringComparison.OrdinalIgnoreCase))
            {
                string parentCode = GetInputString(actualInput, "parentCode");
                if (!string.IsNullOrWhiteSpace(parentCode))
                {
                    MShOperationResult parentResult = AddOperationValueToLoad(
                        general,
                        parentCode,
                        valuesToLoad,
                        addedCodes,
                        "родительский объект");

                    if (parentResult != null)
                    {
                        return parentResult;
                    }
                }
            }
            else
            {
                string objectCode = ResolveObjectCodeBeforeExecution(request, actualInput);
                if (!string.IsNullOrWhiteSpace(objectCode))
                {
                    MShOperationResult objectResult = AddOperationValueToLoad(
                        general,
                        objectCode,
                        valuesToLoad,
                        addedCodes,
                        "объект операции");

                    if (objectResult != null)
                    {
                        return objectResult;
                    }
                }

                if (operationCode.StartsWith("GnMove_", StringComparison.OrdinalIgnoreCase))
                {
                    string newParentCode = GetInputString(actualInput, "newParentCode");
                    if (!string.IsNullOrWhiteSpace(newParentCode))
                    {
                        MShOperationResult newParentResult = AddOperationValueToLoad(
                            general,
                            newParentCode,
                            valuesToLoad,
                            addedCodes,
                            "новый родительский объект");

                        if (newParentResult != null)
                        {
                            return newParentResult;
                        }
                    }
                }
            }

            // Objects load in the order they were added, and the first failure stops the
            // operation. A non-zero code is a failure, reported with errorText or, when that is
            // blank, as "код ошибки" plus the number.
            foreach (DraroTro.MShDicValue valueToLoad in valuesToLoad)
            {
                string errorText;
                int result;

                try
                {
                    result = general.GnElementsLoadOpn(valueToLoad, out errorText);
                }
                catch (Exception exception)
                {
                    return MShOperationResult.Fail(
                        exception.ToString(),
                        "Ошибка загрузки объекта '" + valueToLoad.ValCode + "' перед выполнением операции.");
                }

                if (result != 0)
                {
                    return MShOperationResult.Fail(
                        "Не удалось загрузить объект '" + valueToLoad.ValCode + "': " +
                        (string.IsNullOrWhiteSpace(errorText)
                            ? "код ошибки " + result
                            : errorText),
                        "Ошибка загрузки зависимых объектов.");
                }
            }

            return null;
        }

        private DraroTro.MSHGeneralObjects ResolveGeneralObjectsForLoading()
        {
            return ResolveGeneralObjects();
        }

        /// <summary>
        /// A blank or already-added code is a silent no-op. An unknown code returns a Fail naming
        /// the role, such as the parent object.
        /// </summary>
        private static MShOperationResult AddOperationValueToLoad(
            DraroTro.MSHGeneralObjects general,
            string gnCode,
            List<DraroTro.MShDicValue> valuesToLoad,
            HashSet<string> addedCodes,
            string objectRole)
        {
            if (string.IsNullOrWhiteSpace(gnCode) || !addedCodes.Add(gnCode))
            {
                return null;
            }

            DraroTro.MShDicValue valueToLoad =
                FindGeneralValueForLoading(general, gnCode);

            if (valueToLoad == null)
            {
                return MShOperationResult.Fail(
                    "Не найден " + objectRole + " с кодом '" + gnCode + "'.",
                    "Объект не найден.");
            }

            valuesToLoad.Add(valueToLoad);
            return null;
        }

        private static DraroTro.MShDicValue FindGeneralValueForLoading(
            DraroTro.MSHGeneralObjects general,
            string gnCode)
        {
            if (general == null || general.Values == null || string.IsNullOrWhiteSpace(gnCode))
            {
                return null;
            }

            // Finds the first value with a matching code, ignoring case and regardless of its
            // state.
            return general.Values.Find(value =>
                value != null &&
                string.Equals(value.ValCode, gnCode, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Looks the name up ignoring case. A missing key or JSON null gives null, and other tokens
        /// are converted to text.
        /// </summary>
        private static string GetInputString(JObject input, string propertyName)
        {
            if (input == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return null;
            }

            JToken token = input.GetValue(propertyName, StringComparison.OrdinalIgnoreCase);
            return token != null && token.Type != JTokenType.Null
                ? Convert.ToString(token)
                : null;
        }

        /// <summary>
        /// Код объекта из входных данных имеет приоритет над Target.ObjectId.
        /// Это потребуется при распознавании объекта по человекопонятному имени/описанию.
        /// </summary>
        private string ResolveObjectCodeBeforeExecution(
            MShOperationRequest request,
            JObject actualInput)
        {
            // objectDescription.objCode is checked first, then a root gnCode, with blank or null
            // values skipped. {"objectDescription":{"objCode":""},"gnCode":"G1"} gives "G1".
            if (actualInput != null)
            {
                JToken objectDescriptionToken =
                    actualInput.GetValue("objectDescription", StringComparison.OrdinalIgnoreCase);

                JObject objectDescription = objectDescriptionToken as JObject;
                if (objectDescription != null)
                {
                    JToken objCodeToken =
                        objectDescription.GetValue("objCode", StringComparison.OrdinalIgnoreCase);

                    if (objCodeToken != null &&
                        objCodeToken.Type != JTokenType.Null &&
                        !string.IsNullOrWhiteSpace(Convert.ToString(objCodeToken)))
                    {
                        return Convert.ToString(objCodeToken);
                    }
                }

                JToken gnCodeToken =
                    actualInput.GetValue("gnCode", StringComparison.OrdinalIgnoreCase);

                if (gnCodeToken != null &&
                    gnCodeToken.Type != JTokenType.Null &&
                    !string.IsNullOrWhiteSpace(Convert.ToString(gnCodeToken)))
                {
                    return Convert.ToString(gnCodeToken);
                }
            }

            // Target.ObjectId is the last fallback; null means no code anywhere.
            if (request != null &&
                request.Target != null &&
                !string.IsNullOrWhiteSpace(request.Target.ObjectId))
            {
                return request.Target.ObjectId;
            }

            return null;
        }

        /// <summary>
        /// Blank codes and a missing model give null; otherwise the first value matching ignoring
        /// case, including deleted ones.
        /// </summary>
        private DraroTro.MShDicValue FindGeneralValueByCode(string gnCode)
        {
            if (string.IsNullOrWhiteSpace(gnCode))
            {
                return null;
            }

            DraroTro.MSHGeneralObjects general = ResolveGeneralObjects();
            if (general == null || general.Values == null)
            {
                return null;
            }

            return general.Values.Find(value =>
                value != null &&
                string.Equals(value.ValCode, gnCode, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Tries Host.Model.General, then Host.RepositoryDev.Model.General, then the add-in's
        /// RepositoryDev, then its Repository member. Nothing is cached, so each call sees the
        /// current model.
        /// </summary>
        private DraroTro.MSHGeneralObjects ResolveGeneralObjects()
        {
            object model = GetMemberValue(Host, "Model");
            DraroTro.MSHGeneralObjects general =
                GetMemberValue(model, "General") as DraroTro.MSHGeneralObjects;

            if (general != null)
            {
                return general;
            }

            object repository = GetMemberValue(Host, "RepositoryDev");
            model = GetMemberValue(repository, "Model");
            general =
                GetMemberValue(model, "General") as DraroTro.MSHGeneralObjects;

            if (general != null)
            {
                return general;
            }

            if (Globals.ThisAddIn != null &&
                Globals.ThisAddIn.RepositoryDev != null &&
                Globals.ThisAddIn.RepositoryDev.Model != null &&
                Globals.ThisAddIn.RepositoryDev.Model.General != null)
            {
                return Globals.ThisAddIn.RepositoryDev.Model.General;
            }

            repository = ResolveRepositoryFromGlobals();
            model = GetMemberValue(repository, "Model");
            return GetMemberValue(model, "General") as DraroTro.MSHGeneralObjects;
        }

        /// <summary>
        /// Prefers RepositoryDev and otherwise reads a "Repository" member by reflection. Any
        /// exception is swallowed and gives null.
        /// </summary>
        private static object ResolveRepositoryFromGlobals()
        {
            try
            {
                if (Globals.ThisAddIn == null)
                {
                    return null;
                }

                if (Globals.ThisAddIn.RepositoryDev != null)
                {
                    return Globals.ThisAddIn.RepositoryDev;
                }

                return GetMemberValue(Globals.ThisAddIn, "Repository");
            }
            catch
            {
                return null;
            }
        }

        private static object GetStaticMemberValue(Type type, string memberName)
        {
            if (type == null || string.IsNullOrWhiteSpace(memberName))
            {
                return null;
            }

            const System.Reflection.BindingFlags flags =
                System.Reflection.BindingFlags.Static |
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.IgnoreCase;

            System.Reflection.PropertyInfo property = type.GetProperty(memberName, flags);
            if (property != null && property.CanRead)
            {
                return property.GetValue(null, null);
            }

            System.Reflection.FieldInfo field = type.GetField(memberName, flags);
            if (field != null)
            {
                return field.GetValue(null);
            }

            return null;
        }


        /// <summary>
        /// Reads an instance property or field by reflection, public or not, ignoring name case. A
        /// readable property wins over a field, and a null source or a missing member gives null.
        /// </summary>
        private static object GetMemberValue(object source, string memberName)
        {
            if (source == null || string.IsNullOrWhiteSpace(memberName))
            {
                return null;
            }

            const System.Reflection.BindingFlags flags =
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.IgnoreCase;

            System.Reflection.PropertyInfo property =
                source.GetType().GetProperty(memberName, flags);

            if (property != null && property.CanRead)
            {
                return property.GetValue(source, null);
            }

            System.Reflection.FieldInfo field =
                source.GetType().GetField(memberName, flags);

            if (field != null)
            {
                return field.GetValue(source);
            }

            return null;
        }

        /// <summary>
        /// Accepts exactly "measIdnt" or "MeasIdnt", checked in that order; other casings are not
        /// found.
        /// </summary>
        private static string ResolveAreaMeasureIdnt(JObject inputData)
        {
            if (inputData == null)
            {
                return null;
            }

            JToken token = inputData["measIdnt"] ?? inputData["MeasIdnt"];
            return token != null && token.Type != JTokenType.Null
                ? Convert.ToString(token)
                : null;
        }

        /// <summary>
        /// Clones each selection and keeps null entries, so the list length stays unchanged.
        /// </summary>
        private static List<DraroTro.MShSelection> CloneSelections(List<DraroTro.MShSelection> selections)
        {
            if (selections == null)
            {
                return null;
            }

            return selections
                .Select(s => s != null ? s.Clone() : null)
                .ToList();
        }

        /// <summary>
        /// Copies into a new dictionary with the default key comparer.
        /// </summary>
        private static Dictionary<string, bool> CloneAggregateDictionary(Dictionary<string, bool> source)
        {
            if (source == null)
            {
                return null;
            }

            return source.ToDictionary(p => p.Key, p => p.Value);
        }

        /// <summary>
        /// Returns the formula's index in the area's list for the measure, matched by
        /// SessionUniqueKey, or -1 when absent.
        /// </summary>
        private static int FindAreaMeasureFormulaIndex(DraroTro.MShArea area, string measIdnt, long sessionUniqueKey)
        {
            if (area == null || string.IsNullOrWhiteSpace(measIdnt))
            {
                return -1;
            }

            List<ElveBex.MSHData.MShMeasFormula> formulas = area.GetMeasureFormulas(measIdnt);
            if (formulas == null)
            {
                return -1;
            }

            for (int index = 0; index < formulas.Count; index++)
            {
                ElveBex.MSHData.MShMeasFormula item = formulas[index];
                if (item != null && item.SessionUniqueKey == sessionUniqueKey)
                {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// Missing or null values return false with 0. When Value&lt;int&gt; throws, int.TryParse
        /// on the token text decides.
        /// </summary>
        private static bool TryGetInteger(JObject inputData, string name, out int value)
        {
            value = 0;
            if (inputData == null || string.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            JToken token;
            if (!inputData.TryGetValue(name, StringComparison.OrdinalIgnoreCase, out token) ||
                token == null || token.Type == JTokenType.Null)
            {
                return false;
            }

            try
            {
                value = token.Value<int>();
                return true;
            }
            catch
            {
                return int.TryParse(Convert.ToString(token), out value);
            }
        }

        /// <summary>
        /// Same contract as TryGetInteger, for 64-bit values.
        /// </summary>
        private static bool TryGetInt64(JObject inputData, string name, out long value)
        {
            value = 0L;
            if (inputData == null || string.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            JToken token;
            if (!inputData.TryGetValue(name, StringComparison.OrdinalIgnoreCase, out token) ||
                token == null || token.Type == JTokenType.Null)
            {
                return false;
            }

            try
            {
                value = token.Value<long>();
                return true;
            }
            catch
            {
                return long.TryParse(Convert.ToString(token), out value);
            }
        }

        /// <summary>
        /// Reads the dicSelection object, or else the selection object, then DicCode or dicCode
        /// inside it. Anything that is not an object gives null.
        /// </summary>
        private static string ResolveAreaSelectionDicCode(JObject inputData)
        {
            JToken token = inputData == null ? null : inputData["dicSelection"] ?? inputData["selection"];
            JObject item = token as JObject;
            if (item == null)
            {
                return null;
            }

            return item.Value<string>("DicCode") ?? item.Value<string>("dicCode");
        }

        /// <summary>
        /// The container is areaDictionaryMove, dictionaryMove or areaDictionary, in that order;
        /// inside it, Item2, dicCode, then DicCode.
        /// </summary>
        private static string ResolveAreaDictionaryMoveDicCode(JObject inputData)
        {
            JToken token =
                inputData == null
                    ? null
                    : inputData["areaDictionaryMove"] ??
                      inputData["dictionaryMove"] ??
                      inputData["areaDictionary"];

            JObject item = token as JObject;
            if (item == null)
            {
                return null;
            }

            return item.Value<string>("Item2") ??
                   item.Value<string>("dicCode") ??
                   item.Value<string>("DicCode");
        }

        /// <summary>
        /// The dictionary code is a plain root value here, "dicCode" or "DicCode".
        /// </summary>
        private static string ResolveAreaDicFormatCode(JObject inputData)
        {
            if (inputData == null)
            {
                return null;
            }

            JToken token = inputData["dicCode"] ?? inputData["DicCode"];
            return token != null && token.Type != JTokenType.Null
                ? Convert.ToString(token)
                : null;
        }

        /// <summary>
        /// The container is dicFields or displayedFields; inside it, Item1, dicCode, then DicCode.
        /// </summary>
        private static string ResolveAreaDicFieldsCode(JObject inputData)
        {
            JToken token = inputData == null ? null : inputData["dicFields"] ?? inputData["displayedFields"];
            JObject item = token as JObject;
            if (item == null)
            {
                return null;
            }

            return item.Value<string>("Item1") ?? item.Value<string>("dicCode") ?? item.Value<string>("DicCode");
        }

        /// <summary>
        /// Returns the code of the dictionary just before positionIndex on the chosen axis. For
        /// axis [D1, D2, D3], index 2 gives D2's code. Index 0 or an index past the end gives null.
        /// </summary>
        private static string ResolveAreaPreviousDicCode(
            DraroTro.MShArea area,
            bool isX,
            int positionIndex)
        {
            List<DraroTro.DicSelFrm> axis = isX ? area.AreaXDics : area.AreaYDics;
            if (axis == null || positionIndex <= 0 || positionIndex > axis.Count - 1)
            {
                return null;
            }

            DraroTro.DicSelFrm item = axis[positionIndex - 1];
            return item != null && item.Selection != null ? item.Selection.DicCode : null;
        }

        private static DraroTro.MShSelection FindAreaSelection(DraroTro.MShArea area, string dicCode)
        {
            if (area == null || string.IsNullOrWhiteSpace(dicCode))
            {
                return null;
            }

            // A dictionary not on either axis gives a null selection.
            DraroTro.DicSelFrm frm = FindAreaDicSelFrm(area, dicCode);
            return frm != null ? frm.Selection : null;
        }

        private static List<MShDicField> FindAreaDicFields(
            DraroTro.MShArea area,
            string dicCode)
        {
            if (area == null || string.IsNullOrWhiteSpace(dicCode))
            {
                return null;
            }

            DraroTro.DicSelFrm frm = FindAreaDicSelFrm(area, dicCode);
            if (frm == null)
            {
                return null;
            }

            // Fields are read by reflection, DicFormat.DicFields first, then DicFields on the item
            // itself. A value of another type than List<MShDicField> gives null.
            object dicFormat = GetMemberValue(frm, "DicFormat");
            object fields =
                GetMemberValue(dicFormat, "DicFields") ??
                GetMemberValue(frm, "DicFields");

            return fields as List<MShDicField>;
        }

        private static DraroTro.DicSelFrm FindAreaDicSelFrm(
            DraroTro.MShArea area,
            string dicCode)
        {
            if (area == null || string.IsNullOrWhiteSpace(dicCode))
            {
                return null;
            }

            // The X axis is searched before the Y axis, and the first match ignoring case wins.
            IEnumerable<DraroTro.DicSelFrm> axisX = area.AreaXDics ?? new List<DraroTro.DicSelFrm>();
            foreach (DraroTro.DicSelFrm frm in axisX)
            {
                if (frm != null && frm.Selection != null &&
                    string.Equals(frm.Selection.DicCode, dicCode, StringComparison.OrdinalIgnoreCase))
                {
                    return frm;
                }
            }

            IEnumerable<DraroTro.DicSelFrm> axisY = area.AreaYDics ?? new List<DraroTro.DicSelFrm>();
            foreach (DraroTro.DicSelFrm frm in axisY)
            {
                if (frm != null && frm.Selection != null &&
                    string.Equals(frm.Selection.DicCode, dicCode, StringComparison.OrdinalIgnoreCase))
                {
                    return frm;
                }
            }

            return null;
        }

        private static List<MShDicField> CloneAreaDicFields(
            List<MShDicField> source)
        {
            if (source == null)
            {
                return null;
            }

            // A JSON round trip gives a deep copy of whatever Json.NET serializes with default
            // settings.
            string json = JsonConvert.SerializeObject(source);
            return JsonConvert.DeserializeObject<List<MShDicField>>(json);
        }

        private static MShArDicFormat CloneAreaDictionaryFormat(
            MShArDicFormat source)
        {
            if (source == null)
            {
                return null;
            }

            string json = JsonConvert.SerializeObject(source);
            return JsonConvert.DeserializeObject<MShArDicFormat>(json);
        }

        private static DraroTro.MShAreaParameters CloneAreaFormatParameters(
            DraroTro.MShAreaParameters source)
        {
            if (source == null)
            {
                return null;
            }

            string json = JsonConvert.SerializeObject(source);
            return JsonConvert.DeserializeObject<DraroTro.MShAreaParameters>(json);
        }

        private static DraroTro.MShMeasDataFormat CloneMeasDataFormat(
            DraroTro.MShMeasDataFormat source)
        {
            if (source == null)
            {
                return null;
            }

            string json = JsonConvert.SerializeObject(source);
            return JsonConvert.DeserializeObject<DraroTro.MShMeasDataFormat>(json);
        }

        private static DraroTro.MShFilterExpression CloneAreaFilterExpression(
            DraroTro.MShFilterExpression source)
        {
            if (source == null)
            {
                return null;
            }

            string json = JsonConvert.SerializeObject(source);
            return JsonConvert.DeserializeObject<DraroTro.MShFilterExpression>(json);
        }

        private static List<DraroTro.MShDicValue> CloneAreaMeasuresValues(
            List<DraroTro.MShDicValue> source)
        {
            if (source == null)
            {
                return null;
            }

            // Clones each value and drops null entries, so the copy can be shorter than the
            // source.
            return source
                .Select(x => x != null ? x.Clone() : null)
                .Where(x => x != null)
                .ToList();
        }

        private static List<DraroTro.MShDicValue> CloneAreaDictionaryValues(
            List<DraroTro.MShDicValue> source)
        {
            if (source == null)
            {
                return null;
            }

            // Same rule as for measures: cloned values, nulls removed.
            return source
                .Select(x => x != null ? x.Clone() : null)
                .Where(x => x != null)
                .ToList();
        }

        private static List<MShExecutedOperation> CloneOperations(
            List<MShExecutedOperation> operations)
        {
            if (operations == null)
            {
                return new List<MShExecutedOperation>();
            }

            // Every record is deep-cloned, so callers never get references into the stored lists.
            return operations
                .Select(x => x.DeepClone())
                .ToList();
        }

        private JObject ParseJsonObject(string jsonArgs)
        {
            if (string.IsNullOrWhiteSpace(jsonArgs))
            {
                return new JObject();
            }

            // "[1,2]" parses but is rejected below; "  " never reaches here because blank text
            // gives an empty object.
            JToken token = JToken.Parse(jsonArgs);

            if (token.Type != JTokenType.Object)
            {
                throw new InvalidOperationException(
                    "Ожидался JSON-объект с аргументами операции.");
            }

            return (JObject)token;
        }

        /// <summary>
        /// Static, so subscribers receive completions from every manager instance. It is raised
        /// only through NotifyOperationCompleted.
        /// </summary>
        public static event EventHandler<MShOperationCompletedEventArgs> OperationCompleted;

        /// <summary>
        /// Guards every read and write of the shared pending dictionary across all manager
        /// instances.
        /// </summary>
        private static readonly object _globalPendingSyncRoot = new object();
        /// <summary>
        /// Shared across all managers. It holds clones of the instance records, keyed
        /// case-insensitively like the instance dictionary, and is emptied per object after saving
        /// or entirely by ClearAllPendingOperations.
        /// </summary>
        private static readonly Dictionary<string, List<MShExecutedOperation>> _globalPendingOperationsByObject =
            new Dictionary<string, List<MShExecutedOperation>>(StringComparer.OrdinalIgnoreCase);
    }
}
