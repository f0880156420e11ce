/*
 * Keeps a multi-part user-data workflow consistent between model calls and data tool calls. The
 * shared AIUserDataWorkflowState holds the parts as AIUserDataTaskProgress entries whose string
 * Status moves between values such as pending, completed, failed, running, not_implemented and
 * needs_clarification. The methods revise a part after clarification, prepare dependent fills
 * before a clearing part runs, research the internet for one part and summarize the outcome. Model
 * stages are retried with the last validation error fed back as a correction, and each status
 * change is persisted through SaveUserDataCheckpointAsync. Every data tool call first gets the
 * fixed context stamp attached by WithUserDataContext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElveBex.AI
{
    #region === AIConversationService — серверный диалог и инструменты ===

    public sealed partial class AIConversationService : IDisposable
    {
        #region === Состояние работы с данными ===

        /// <summary>Пересчитывает только неподтверждённую часть плана после ответа пользователя либо локального отказа проверки.</summary>
        private async Task ReviseClarifiedUserDataTaskAsync(AIPanelHistoryEntry entry, AIPanelHistoryEntry historyEntry, AIUserDataWorkflowState state, AIUserDataTaskProgress progress, JArray measures, HashSet<string> validCodes, CancellationToken cancellationToken)
        {
            // Nothing changes unless the part is flagged for revision and still has a task object.
            if (progress == null || !progress.NeedsRevision || progress.Task == null) return;
            string correction = null;
            JObject revisedTask = null;
            string followUpQuestion = null;
            // Up to three model attempts. Each rejected attempt stores a correction text that is
            // appended to the next prompt, and the last one also feeds the failure message below.
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The prompt carries the compact measure catalog, the original request, the
                // current task JSON, all clarification answers so far and, from the second attempt
                // on, the previous correction.
                JObject revision = await SendUserDataJsonStageAsync(entry, "user_data_revise_pending_part",
                    AI_SystemPrompts.Get("S07_DATA_ACTION_REVISE_SYSTEM") + Environment.NewLine + "КОМПАКТНЫЙ LIVE-КАТАЛОГ ПО ОБЛАСТЯМ:\n" + BuildCompactUserDataMeasuresCatalog(measures),
                    "ИСХОДНЫЙ ЗАПРОС: " + state.OriginalRequest + "\nТЕКУЩАЯ ЧАСТЬ ПЛАНА (предварительная, может изменяться):\n" + progress.Task.ToString(Formatting.None) +
                    "\nУТОЧНЕНИЯ ПОЛЬЗОВАТЕЛЯ:\n" + string.Join("\n", progress.ClarificationAnswers ?? new List<string>()) +
                    (correction == null ? string.Empty : "\nОшибка проверки: " + correction + ". Исправь задачу."), cancellationToken, state).ConfigureAwait(false);
                // A clarification reply with a usable question ends the loop with revisedTask
                // still null. A clarification reply without question and missing counts as a
                // failed attempt.
                if (string.Equals(revision.Value<string>("status"), "needs_clarification", StringComparison.Ordinal))
                {
                    followUpQuestion = FormatUserDataClarification(revision);
                    if (string.IsNullOrWhiteSpace(followUpQuestion)) { correction = "При needs_clarification обязательны question и missing."; continue; }
                    break;
                }
                JObject candidate = revision["task"] as JObject;
                JArray requestedCodes = candidate?["measure_codes"] as JArray;
                string action = candidate?.Value<string>("action"), source = candidate?.Value<string>("source");
                // needsInternet is true only when internet_required is an actual JSON boolean
                // true. A string such as "true" leaves it false and is rejected by the check
                // below.
                JToken internetFlag = candidate == null ? null : candidate["internet_required"]; bool needsInternet = internetFlag != null && internetFlag.Type == JTokenType.Boolean && internetFlag.ToObject<bool>(); string internetQuery = candidate == null ? null : candidate.Value<string>("internet_query");
                // Rejects the candidate unless status is ok and name and instruction are
                // non-blank. The action must be fill, read or read_process_fill, and the source
                // excel or storage, with fill allowed only from excel. measure_codes must be a
                // non-empty list of strings found in validCodes. internet_query must be present
                // exactly when internet is needed: with needsInternet true and a blank query the
                // comparison is true == true, so the candidate is rejected.
                if (revision.Value<string>("status") != "ok" || candidate == null || string.IsNullOrWhiteSpace(candidate.Value<string>("name")) || string.IsNullOrWhiteSpace(candidate.Value<string>("instruction")) ||
                    (action != "fill" && action != "read" && action != "read_process_fill") || (source != "excel" && source != "storage") || (action == "fill" && source != "excel") || requestedCodes == null || requestedCodes.Count == 0 ||
                    requestedCodes.Any(t => t.Type != JTokenType.String || !validCodes.Contains(t.ToObject<string>())) || internetFlag == null || internetFlag.Type != JTokenType.Boolean || needsInternet == string.IsNullOrWhiteSpace(internetQuery))
                { correction = "Проверь status, task, name, instruction, action, source, реальные measure_codes, internet_required и internet_query."; continue; }
                // A fill may target only codes whose measure entry is marked active_in_excel. A
                // code valid in validCodes but inactive in Excel still fails.
                if (action == "fill" && requestedCodes.Values<string>().Any(code => !measures.OfType<JObject>().Any(m => m.Value<string>("val_code") == code && m.Value<bool?>("active_in_excel") == true)))
                { correction = "Для заполнения доступны только переменные активных областей Excel."; continue; }
                // scenario_codes is optional. When present, every value must be a JSON integer
                // from 1 to int.MaxValue. Only that range is checked here.
                JArray scenarios = candidate["scenario_codes"] as JArray; if (scenarios != null && scenarios.Any(v => v.Type != JTokenType.Integer || v.ToObject<long>() <= 0 || v.ToObject<long>() > int.MaxValue)) { correction = "scenario_codes должен содержать положительные целые числа; реальность кодов будет проверена по каталогу хранилища."; continue; }
                // The stored task is a deep copy, so it shares no tokens with the model response
                // object.
                revisedTask = (JObject)candidate.DeepClone(); break;
            }
            // The flag is cleared even when revision failed, so a later call returns at the first
            // check instead of revising again.
            progress.NeedsRevision = false;
            // A new task invalidates everything computed for the old one. The clarification,
            // result, prepared fill and internet research are dropped, and the part goes back to
            // pending.
            if (revisedTask != null) { progress.Task = revisedTask; progress.Status = "pending"; progress.Clarification = null; progress.Result = null; progress.PreparedFillJson = null; progress.InternetResearchCompleted = false; progress.InternetInformation = null; TraceUserData(historyEntry, "clarification_plan_updated", "ok", "action=" + revisedTask.Value<string>("action") + "; source=" + revisedTask.Value<string>("source")); }
            else { progress.Status = "needs_clarification"; progress.Clarification = followUpQuestion ?? ("Не удалось согласовать изменение задания: " + (correction ?? "неизвестная ошибка") + ". Уточните условия текущего действия."); progress.Result = "Задание не выполнялось: требуется уточнение."; }
            // The checkpoint is written in both outcomes.
            await SaveUserDataCheckpointAsync(historyEntry, state, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns a deep copy of the arguments with expected_context_stamp set, leaving the
        /// caller's object unchanged. It throws when arguments, state or the stamp is missing.
        /// </summary>
        private static JObject WithUserDataContext(JObject arguments, AIUserDataWorkflowState state)
        {
            if (arguments == null || state == null || string.IsNullOrWhiteSpace(state.DataContextStamp))
                throw new InvalidOperationException("Не зафиксирован контекст пользовательской модели.");
            JObject result = (JObject)arguments.DeepClone();
            result["expected_context_stamp"] = state.DataContextStamp;
            return result;
        }

        /// <summary>Заранее готовит и проверяет зависимые заполнения последующих частей,
        /// пока очистка текущей части ещё не выполнена.</summary>
        private async Task<bool> PreflightDependentUserDataWritesAsync(AIPanelHistoryEntry entry, AIPanelHistoryEntry historyEntry, AIUserDataWorkflowState state, int currentIndex, CancellationToken cancellationToken)
        {
            // Only later parts are examined. A part counts as dependent when its depends_on list
            // contains the current part's name, compared case-insensitively.
            AIUserDataTaskProgress current = state.Tasks[currentIndex];
            string currentName = current.Task.Value<string>("name");
            for (int index = currentIndex + 1; index < state.Tasks.Count; index++)
            {
                AIUserDataTaskProgress next = state.Tasks[index];
                if (next == null || next.Task == null || next.Status == "completed") continue;
                JArray dependencies = next.Task["depends_on"] as JArray;
                if (dependencies == null || !dependencies.Values<string>().Contains(currentName, StringComparer.OrdinalIgnoreCase)) continue;
                JArray nextCodesArray = next.Task["measure_codes"] as JArray;
                // A dependent part without codes throws instead of returning false, so the whole
                // call fails rather than setting statuses.
                if (nextCodesArray == null || nextCodesArray.Count == 0) throw new InvalidOperationException("У зависимой части отсутствуют measure_codes.");
                string action = next.Task.Value<string>("action");
                // Dependent parts that only read are neither prepared nor able to block the
                // current part here.
                if (action == "read") continue;
                // A dependent part that is not pending stops the current part before clearing. If
                // the dependent awaits clarification, the current part returns to pending. Any
                // other status, such as failed or running, marks it failed.
                if (next.Status != "pending")
                {
                    current.Status = next.Status == "needs_clarification" ? "pending" : "failed";
                    current.Result = "Очистка не выполнялась: следующая часть «" + next.Task.Value<string>("name") + "» находится в состоянии " + next.Status + ".";
                    await SaveUserDataCheckpointAsync(historyEntry, state, cancellationToken).ConfigureAwait(false);
                    return false;
                }
                // Only plain fills can be prepared in advance. A dependent read_process_fill fails
                // both the current and the dependent part.
                if (action != "fill")
                {
                    current.Status = "failed";
                    current.Result = "Очистка не выполнялась: зависимое действие «" + next.Task.Value<string>("name") + "» нельзя безопасно подготовить до очистки. Разделите запрос.";
                    next.Status = "failed";
                    next.Result = "Обработка не запускалась: зависимая очистка заблокирована.";
                    await SaveUserDataCheckpointAsync(historyEntry, state, cancellationToken).ConfigureAwait(false);
                    return false;
                }
                // A fill prepared on an earlier pass is reused as is.
                if (!string.IsNullOrWhiteSpace(next.PreparedFillJson)) continue;

                string instruction = next.Task.Value<string>("instruction") ?? string.Empty;
                // Clarification answers are appended to the instruction so the model sees them
                // when preparing the fill.
                if (next.ClarificationAnswers != null && next.ClarificationAnswers.Count > 0) instruction += "\nОТВЕТЫ ПОЛЬЗОВАТЕЛЯ:\n" + string.Join("\n", next.ClarificationAnswers);
                // Research runs at most once per part. The result and the completed flag are
                // checkpointed before the 20-line preview is shown, so a later pass does not
                // repeat the search.
                if (next.Task.Value<bool>("internet_required") && !next.InternetResearchCompleted)
                {
                    next.InternetInformation = await ResearchUserDataTaskAsync(entry, index, next.Task.Value<string>("name"), instruction, next.Task.Value<string>("internet_query"), cancellationToken).ConfigureAwait(false);
                    next.InternetResearchCompleted = true;
                    await SaveUserDataCheckpointAsync(historyEntry, state, cancellationToken).ConfigureAwait(false);
                    string preview = string.Join(Environment.NewLine, (next.InternetInformation ?? string.Empty).Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None).Take(20));
                    await dataOperations.ShowPreviewAsync(next.Task.Value<string>("name"), preview, cancellationToken).ConfigureAwait(false);
                }

                // Duplicate codes are removed with ordinal comparison before describing the
                // measures.
                List<string> targetCodes = nextCodesArray.Values<string>().Distinct(StringComparer.Ordinal).ToList();
                // The description becomes the data and coordinate contract in the preparation
                // prompt. It is replaced below if the model changes the code set.
                JObject description = await dataOperations.ExecuteAsync("user_data_describe_measures", WithUserDataContext(new JObject { ["measure_codes"] = new JArray(targetCodes) }, state), cancellationToken, UserDataUiTrace(historyEntry, "preflight_describe")).ConfigureAwait(false);
                string correction = null;
                bool valid = false;
                // Up to three preparation attempts. Correctable validation errors become the
                // correction for the next attempt.
                for (int attempt = 1; attempt <= 3; attempt++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    JObject prepared = await SendUserDataJsonStageAsync(entry, "user_data_preflight_fill_part_" + (index + 1).ToString(),
                        AI_SystemPrompts.Get("S07_DATA_PREPARE_SYSTEM") + Environment.NewLine + "КОНТРАКТ ДАННЫХ И КООРДИНАТ:\n" + description.ToString(Formatting.None),
                        "Следующая независимая часть задания: " + instruction + "\nАКТУАЛЬНАЯ СТРУКТУРА ЧАСТИ: " + next.Task.ToString(Formatting.None) + "\nПеременные исходного плана (при необходимости LLM может уточнить): " + string.Join(", ", targetCodes) + "\nИнформация из интернета:\n" + (next.InternetInformation ?? "Нет") + (correction == null ? string.Empty : "\nОшибка проверки: " + correction), cancellationToken, state).ConfigureAwait(false);
                    // A usable question stops preflight with the dependent part awaiting
                    // clarification. The current part keeps its status, and false is returned
                    // before any clearing happens.
                    if (prepared.Value<string>("status") == "needs_clarification")
                    {
                        string question = FormatUserDataClarification(prepared);
                        if (!string.IsNullOrWhiteSpace(question)) { next.Status = "needs_clarification"; next.Clarification = question; next.Result = "Уточнение запрошено ДО выполнения предшествующей очистки."; await SaveUserDataCheckpointAsync(historyEntry, state, cancellationToken).ConfigureAwait(false); return false; }
                        correction = "Укажите question и missing для needs_clarification."; continue;
                    }
                    // Correctable problems are raised as ArgumentException so the catch block can
                    // turn them into a correction.
                    try
                    {
                        JArray requestedCodes = prepared["measure_codes"] as JArray;
                        if (prepared.Value<string>("status") != "ok" || requestedCodes == null || requestedCodes.Count == 0 || requestedCodes.Any(v => v.Type != JTokenType.String)) throw new ArgumentException("Неверный статус или перечень переменных следующего действия.");
                        List<string> revisedCodes = requestedCodes.Values<string>().Distinct(StringComparer.Ordinal).ToList();
                        // The live catalog is fetched on every attempt, so the active_in_excel
                        // check uses the current workbook state.
                        JObject liveCatalog = await dataOperations.ExecuteAsync("user_data_list_measures", WithUserDataContext(new JObject(), state), cancellationToken, UserDataUiTrace(historyEntry, "preflight_list_measures")).ConfigureAwait(false);
                        JArray liveMeasures = liveCatalog["measures"] as JArray;
                        if (liveMeasures == null || revisedCodes.Any(code => !liveMeasures.OfType<JObject>().Any(m => m.Value<string>("val_code") == code && m.Value<bool?>("active_in_excel") == true))) throw new ArgumentException("Переменные назначения отсутствуют в активных областях Excel.");
                        // When the model changes the code set, the new codes are described again
                        // and the prepared columns must match that description exactly, in order.
                        // For example, targets {A,B} revised to {A,C} need the columns for A and
                        // C. The new description also feeds the next attempt's prompt.
                        if (!new HashSet<string>(revisedCodes, StringComparer.Ordinal).SetEquals(targetCodes))
                        {
                            description = await dataOperations.ExecuteAsync("user_data_describe_measures", WithUserDataContext(new JObject { ["measure_codes"] = new JArray(revisedCodes) }, state), cancellationToken, UserDataUiTrace(historyEntry, "preflight_revised_describe")).ConfigureAwait(false);
                            JArray expectedColumns = description["columns"] as JArray, actualColumns = prepared["columns"] as JArray;
                            if (actualColumns == null || expectedColumns == null || !actualColumns.Values<string>().SequenceEqual(expectedColumns.Values<string>(), StringComparer.Ordinal)) throw new ArgumentException("Обнови таблицу по LIVE-контракту новых переменных.");
                        }
                        // The tool's own validation must return ok before the fill is accepted.
                        JObject check = await dataOperations.ExecuteAsync("user_data_validate", WithUserDataContext(prepared, state), cancellationToken, UserDataUiTrace(historyEntry, "preflight_validate")).ConfigureAwait(false);
                        if (check.Value<string>("status") != "ok") throw new ArgumentException("Подготовленная таблица следующего действия не прошла проверку.");
                        // On success the part's measure_codes take the revised set, and the
                        // prepared JSON is kept for later execution and checkpointed.
                        next.Task["measure_codes"] = new JArray(revisedCodes);
                        next.PreparedFillJson = prepared.ToString(Formatting.None); await SaveUserDataCheckpointAsync(historyEntry, state, cancellationToken).ConfigureAwait(false); valid = true; break;
                    }
                    catch (Exception error)
                    {
                        // Only errors that FindUserDataValidationError recognizes become a
                        // correction. Any other exception propagates.
                        ArgumentException correctable = FindUserDataValidationError(error);
                        if (correctable == null) throw;
                        correction = correctable.Message;
                    }
                }
                // After three rejected attempts the dependent part awaits clarification. The
                // current part gets a deferral note, but its status is left unchanged.
                if (!valid)
                {
                    next.Status = "needs_clarification";
                    next.Clarification = "Заполнение «" + next.Task.Value<string>("name") + "» не прошло предварительную проверку: " + (correction ?? "ошибка формата") + ". Уточните параметры заполнения; очистка ещё не выполнялась.";
                    next.Result = "Требуется уточнение до предшествующей очистки.";
                    current.Result = "Очистка отложена до подготовки последующего заполнения.";
                    await SaveUserDataCheckpointAsync(historyEntry, state, cancellationToken).ConfigureAwait(false);
                    return false;
                }
            }
            // True means every dependent part that is not read-only is pending with a validated
            // prepared fill.
            return true;
        }

        /// <summary>
        /// Builds the summary text and result. Parts still marked running count as errors. For
        /// statuses completed, running and needs_clarification the counts are 1 successful, 1 with
        /// errors and 1 awaiting. Pending parts fall into no count. Only the first waiting part's
        /// question is appended, and NeedsClarification is true when any part waits.
        /// </summary>
        private static AIUserDataWorkflowOutcome BuildUserDataOutcome(AIUserDataWorkflowState state)
        {
            // A missing task list is treated as empty, which gives zero counts and no details.
            List<AIUserDataTaskProgress> tasks = state.Tasks ?? new List<AIUserDataTaskProgress>();
            int completed = tasks.Count(t => t.Status == "completed"), notImplemented = tasks.Count(t => t.Status == "not_implemented"), failed = tasks.Count(t => t.Status == "failed" || t.Status == "running");
            AIUserDataTaskProgress pending = tasks.FirstOrDefault(t => t.Status == "needs_clarification");
            string response = "Работа с данными: частей " + tasks.Count + ", успешно " + completed + ", не реализовано " + notImplemented + ", с ошибками " + failed + ", ожидают уточнения " + tasks.Count(t => t.Status == "needs_clarification") + ".";
            // Details are every non-blank Result, in task order, separated by blank lines.
            List<string> details = (from t in tasks where !String.IsNullOrWhiteSpace(t.Result) select t.Result).ToList();
            if (pending != null && !String.IsNullOrWhiteSpace(pending.Clarification)) details.Add("Для продолжения действия «" + pending.Task.Value<string>("name") + "»: " + pending.Clarification);
            return new AIUserDataWorkflowOutcome { Response = response + Environment.NewLine + Environment.NewLine + String.Join(Environment.NewLine + Environment.NewLine, details), State = state, NeedsClarification = pending != null };
        }

        /// <summary>Исследует интернет только для требуемой части; запрос хранится отдельно от исходного сообщения.</summary>
        private async Task<string> ResearchUserDataTaskAsync(AIPanelHistoryEntry entry, int index, string name, string instruction, string internetQuery, CancellationToken cancellationToken)
        {
            // Information accumulates across rounds and is sent back each round, so the model can
            // extend it instead of repeating it.
            string internetInformation = null;
            bool sufficient = false;
            // At most five rounds. Each round may replace the search query with the model's
            // next_query.
            for (int researchRound = 1; researchRound <= 5; researchRound++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                ReportExecutionStatus("Поиск в интернете для «" + name + "» (" + researchRound + "/5)...", true);
                // The phase name is unique per part and round, for example index 0 in round 2
                // gives user_data_internet_part_1_2.
                AIChatRequest researchRequest = new AIChatRequest
                {
                    Model = client.DefaultModel,
                    Temperature = 0f,
                    ReasoningEffort = client.LowReasoningEffortIfSupported,
                    WorkflowCompletionMode = "none",
                    DialogueRequestId = entry.Id,
                    DialoguePhase = "user_data_internet_part_" + (index + 1) + "_" + researchRound,
                    DialogueRound = researchRound,
                    WebSearchRequired = true,
                    MinimumWebFetchSources = 0,
                    Tools = client.CreateWebInformationTools(),
                    ToolChoice = "auto",
                    Messages = new List<AIMessage>
                    {
                        new AIMessage { Role = "system", Content = AI_SystemPrompts.Get("S07_DATA_INTERNET_RESEARCH_SYSTEM") },
                        new AIMessage { Role = "user", Content = "Независимое задание: " + instruction + "\nНазвание: " + name + "\nПоисковый запрос ИИ: " + internetQuery + "\nРанее полученные сведения: " + (internetInformation ?? "нет") }
                    }
                };
                // A missing result or a terminal failure throws, which aborts research for this
                // part.
                AIAdvancedChatResult researchResult = await client.SendChatRequestWithToolsAsync(researchRequest, TraceExecutionStatus, cancellationToken).ConfigureAwait(false);
                if (researchResult == null || researchResult.TerminalFailure)
                    throw new InvalidOperationException("Не удалось получить интернет-данные: " + (researchResult == null ? "нет ответа" : researchResult.FailureReason));
                // The reply must contain a JSON object. If none is found, an exception is thrown,
                // and malformed JSON makes JObject.Parse throw.
                string researchJson = ExtractJsonObject(researchResult.Content);
                if (String.IsNullOrWhiteSpace(researchJson)) throw new InvalidOperationException("ИИ не вернул JSON-результат поиска.");
                JObject research = JObject.Parse(researchJson);
                string extracted = research.Value<string>("information") ?? string.Empty;
                // Non-blank information is appended on a new line to what earlier rounds found.
                if (!String.IsNullOrWhiteSpace(extracted))
                    internetInformation = String.IsNullOrWhiteSpace(internetInformation) ? extracted : internetInformation + Environment.NewLine + extracted;
                // Research ends only when the model explicitly marks the information as
                // sufficient.
                if (research.Value<bool?>("sufficient") == true) { sufficient = true; break; }
                // A blank next_query ends the loop early without sufficiency, which leads to the
                // exception below.
                internetQuery = research.Value<string>("next_query"); if (string.IsNullOrWhiteSpace(internetQuery)) break;
            }
            // Insufficient data after the loop throws, so the caller never receives partial
            // information.
            if (!sufficient) throw new InvalidOperationException("ИИ не получил достаточных интернет-данных за пять раундов. Заполнение этой части отменено.");
            return internetInformation ?? string.Empty;
        }
        #endregion
    }
    #endregion
}
