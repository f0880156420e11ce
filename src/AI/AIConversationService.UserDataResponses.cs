/*
 * Helpers for a staged user-data workflow that sends Excel data to a chat model, checks the
 * changes it returns, and turns write results and clarification requests into text.
 * ValidateProcessedWriteRows checks a processed change set against the column list of the chosen
 * areas. SendUserDataReadResponseAsync asks the model to process one part's read data.
 * SendUserDataJsonStageAsync runs a stage that must return contract-valid JSON, retrying with the
 * previous answer attached. It also adds token and request counts to the shared
 * AIUserDataWorkflowState. The formatting helpers build the Russian summaries and transcripts
 * shown for results, clarifications and follow-up discussion.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Excel = Microsoft.Office.Interop.Excel;
using WinFormsApp = System.Windows.Forms.Application;

namespace ElveBex.AI
{
    public sealed partial class AIConversationService : IDisposable
    {
        /// <summary>
        /// Returns nothing on success and throws ArgumentException on the first rule broken. The
        /// columns must start with Value then MEASURES and match the area column list exactly.
        /// Every row must be an array of the same width, and no two rows may share a target
        /// coordinate. An empty rows array passes.
        /// </summary>
        private static void ValidateProcessedWriteRows(JObject changes, JObject areaDescription)
        {
            var changeColumns = changes["columns"] as JArray;
            var areaColumns = areaDescription["columns"] as JArray;
            var rows = changes["rows"] as JArray;
            if (changeColumns == null || areaColumns == null || rows == null)
                throw new ArgumentException("Не переданы колонки или строки для изменения.");
            if (changeColumns.Count < 2 || changeColumns[0].ToString() != "Value" || changeColumns[1].ToString() != "MEASURES")
                throw new ArgumentException("Ожидаются Value и MEASURES первыми колонками.");
            // Ordinal and order-sensitive: the same names in a different order, or differing only
            // in case, are rejected.
            if (!changeColumns.Values<string>().SequenceEqual(areaColumns.Values<string>(), StringComparer.Ordinal))
                throw new ArgumentException("Список колонок должен соответствовать контракту выбранных областей.");
            var targets = new HashSet<string>(StringComparer.Ordinal);
            foreach (var token in rows)
            {
                var row = token as JArray;
                // A non-array token, such as an object or a scalar, fails here the same way a
                // short or long row does.
                if (row == null || row.Count != changeColumns.Count) throw new ArgumentException("Неверный размер строки для записи.");
                // The key is every cell after Value, serialized compactly, so MEASURES is part of
                // the coordinate. For example, [5,"Sales","East"] and [7,"Sales","East"] both give
                // ["Sales","East"], so the second row is rejected as a duplicate even though its
                // value differs.
                var coordinate = new JArray(row.Skip(1)).ToString(Formatting.None);
                if (!targets.Add(coordinate)) throw new ArgumentException("Повтор целевых координат в обработанных данных.");
            }
        }
        /// <summary>
        /// Puts the part's instruction, the compact read result and the processed-change schema
        /// into one prompt and returns the model's raw text without parsing. Callers must parse and
        /// validate it themselves. Unlike the JSON stage, it does not update workflow token or
        /// request counters. For part 3 the phase is "userdata_change_processing_3", and its
        /// upper-case form is passed as the label.
        /// </summary>
        private async Task<string> SendUserDataReadResponseAsync(AIPanelHistoryEntry entry, int partIndex, string instruction, JObject readResult, CancellationToken cancellationToken)
        {
            var responseSchema = new ElveBex.AI.Agents.ChangeDataProcessedSchema();
            var phase = "userdata_change_processing_" + partIndex.ToString();
            var answer = await this.SendChatCoreAsync(
                entry,
                phase,
                phase.ToUpperInvariant(),
                PersonaLoader.GetSectionTextForContext(this.ResolveTaskPersonaId(entry, null, string.Empty, null), PersonaSections.PromptUserDataChangeProcessing, GetCurrentEntryPersonaContext(entry)),
                "### Часть " + partIndex.ToString() + ": " + instruction +
                "\n### Прочитанные данные из Excel:\n" + readResult.ToString(Formatting.None) +
                "\n### Схема ответа:\n" + responseSchema.FullText +
                "\nВажно: `columns` должен полностью совпадать с колонками прочитанных данных. Передача пустых ячеек не запрещена; блокирующий пробел ячейки значения проверяет C#. Верни ровно одну JSON-структурированную запись изменений по контракту выбранных областей.",
                -1,
                cancellationToken);
            return answer.Text;
        }

        /// <summary>
        /// Produces a multi-line summary: the heading with an outcome, the chosen codes, the input
        /// row count, and then all five error categories. Each category is listed even when absent,
        /// with count 0. Missing numeric fields read as 0.
        /// </summary>
        private static string FormatUserDataFillResult(string heading, List<string> chosenCodes, JObject result)
        {
            var summary = new StringBuilder();
            // Ordinal, case-sensitive match, so a status of "OK" or a missing status is reported
            // as an error outcome.
            var ok = string.Equals(result.Value<string>("status"), "ok", StringComparison.Ordinal);
            var hasWarnings = result.Value<bool?>("has_warnings") == true;
            // The error outcome takes precedence: has_warnings only affects the text when status
            // is ok.
            summary.Append(heading).Append(!ok ? " — С ОШИБКАМИ (возможна частичная запись)." : (hasWarnings ? " — ВЫПОЛНЕНО С ПРЕДУПРЕЖДЕНИЯМИ (без блокировки)." : " — УСПЕШНО."))
                .Append(" Переменные: ").Append(string.Join(", ", chosenCodes))
                .Append(". Передано строк: ").Append(result.Value<int?>("input_rows") ?? 0);
            // The error code is appended only when it is present and nonzero.
            if ((result.Value<int?>("error_code") ?? 0) != 0) summary.Append(". Код ошибки: ").Append(result.Value<int?>("error_code"));
            var errorMessage = result.Value<string>("error_message");
            if (!string.IsNullOrWhiteSpace(errorMessage)) summary.Append(". Сообщение: ").Append(errorMessage);
            var errors = result["errors"] as JObject;
            // These two arrays are parallel by index; a new category needs its meaning at the same
            // position.
            var categories = new[] { "MeasErr", "DimErr", "ExistsCells", "FrmCells", "SelCells" };
            var categoryMeanings = new[] { "не найдена переменная (блокирует)", "не найдено значение в отборе листа/книги (блокирует)", "не найдена соответствующая ячейка (предупреждение)", "ячейка с формулой (предупреждение)", "ячейка запрещена отбором (предупреждение)" };
            for (var i = 0; i < categories.Length; i++)
            {
                var category = errors == null ? null : errors[categories[i]] as JObject;
                var count = category == null ? 0 : category.Value<int?>("count") ?? 0;
                summary.Append(Environment.NewLine).Append("  ").Append(categories[i]).Append(" (").Append(categoryMeanings[i]).Append("): ").Append(count);
                var rows = category == null ? null : category["rows"] as JArray;
                if (rows != null && rows.Count > 0)
                {
                    // At most 20 rows are printed per category. With 25 rows, 20 are listed
                    // followed by "...ещё 5 строк".
                    foreach (var row in rows.Take(20)) summary.Append(Environment.NewLine).Append("    ").Append(row.ToString(Formatting.None));
                    if (rows.Count > 20) summary.Append(Environment.NewLine).Append("    ...ещё ").Append(rows.Count - 20).Append(" строк");
                }
            }
            return summary.ToString();
        }

        /// <summary>
        /// Returns null for a null answer or a blank question, so null means no clarification to
        /// show. The missing list keeps only non-blank string tokens, without duplicates, in
        /// first-seen order. For example, ["a", 1, "a", " "] yields "Уточнить: a.".
        /// </summary>
        private static string FormatUserDataClarification(JObject answer)
        {
            if (answer == null) return null;
            var question = answer.Value<string>("question");
            if (string.IsNullOrWhiteSpace(question)) return null;
            var missing = answer["missing"] as JArray;
            var missingValues = missing == null ? new List<string>() : missing
                .Where(item => item != null && item.Type == JTokenType.String)
                .Values<string>()
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Distinct(StringComparer.Ordinal)
                .ToList();
            return "Для работы с данными требуется уточнение: " + question.Trim() +
                (missingValues.Count == 0 ? string.Empty : Environment.NewLine + "Уточнить: " + string.Join(", ", missingValues) + ".");
        }

        /// <summary>
        /// Follows the InnerException chain from the outermost exception and returns the first
        /// ArgumentException found, including derived types. It returns null if there is none. Only
        /// the single InnerException link is followed at each level.
        /// </summary>
        private static ArgumentException FindUserDataValidationError(Exception error)
        {
            for (var current = error; current != null; current = current.InnerException)
            {
                var validation = current as ArgumentException;
                if (validation != null) return validation;
            }
            return null;
        }

        /// <summary>
        /// Builds a plain-text transcript of the workflow: the original request, the planning
        /// question and answers, and then each part. For each part it gives the name, action,
        /// instruction, status, earlier questions and answers, any pending question and the result.
        /// A null state gives an empty string.
        /// </summary>
        private static string BuildUserDataClarificationDiscussion(AIUserDataWorkflowState state)
        {
            if (state == null) return string.Empty;
            var text = new StringBuilder();
            text.AppendLine("ИСХОДНОЕ ЗАДАНИЕ:").AppendLine(state.OriginalRequest ?? string.Empty);
            if (!string.IsNullOrWhiteSpace(state.PlanningQuestion)) text.AppendLine("РАНЕЕ ЗАДАННЫЙ ВОПРОС ПЛАНИРОВАНИЯ:").AppendLine(state.PlanningQuestion);
            if (state.PlanningAnswers != null && state.PlanningAnswers.Count > 0) text.AppendLine("ОТВЕТЫ НА ВОПРОСЫ ПЛАНИРОВАНИЯ:").AppendLine(string.Join("\n", state.PlanningAnswers));
            if (state.Tasks != null)
            {
                for (var i = 0; i < state.Tasks.Count; i++)
                {
                    var part = state.Tasks[i];
                    // Skipped parts still advance i, so the numbers stay tied to list positions.
                    // If part 2 is null, the next one shown is "ЧАСТЬ 3".
                    if (part == null || part.Task == null) continue;
                    text.AppendLine("ЧАСТЬ " + (i + 1) + ": " + (part.Task.Value<string>("name") ?? string.Empty))
                        .AppendLine("Действие: " + (part.Task.Value<string>("action") ?? string.Empty))
                        .AppendLine("Задание: " + (part.Task.Value<string>("instruction") ?? string.Empty))
                        .AppendLine("Статус: " + (part.Status ?? string.Empty));
                    if (part.ClarificationAnswers != null && part.ClarificationAnswers.Count > 0) text.AppendLine("РАНЕЕ ЗАДАННЫЕ ВОПРОСЫ И ОТВЕТЫ:").AppendLine(string.Join("\n", part.ClarificationAnswers));
                    if (!string.IsNullOrWhiteSpace(part.Clarification)) text.AppendLine("Ожидающий вопрос: ").AppendLine(part.Clarification);
                    // Long results are cut to keep the transcript bounded: a 1500-character result
                    // becomes its first 1000 characters plus "...".
                    if (!string.IsNullOrWhiteSpace(part.Result)) text.AppendLine("Результат части: ").AppendLine(part.Result.Length > 1000 ? part.Result.Substring(0, 1000) + "..." : part.Result);
                }
            }
            return text.ToString();
        }
        /// <summary>
        /// Makes up to five attempts. Each one sends the stage, extracts and parses JSON, checks
        /// the phase contract, and returns the first object that passes. workflowState must be
        /// non-null, since it is updated after every reply.
        /// </summary>
        private async Task<JObject> SendUserDataJsonStageAsync(AIPanelHistoryEntry entry, string phase, string system, string prompt, CancellationToken cancellationToken, AIUserDataWorkflowState workflowState)
        {
            const int retryAttempts = 5;
            string lastAnswer = null;
            for (var attempt = 0; attempt < retryAttempts; attempt++)
            {
                // The first attempt sends the prompt unchanged. Later attempts append the previous
                // raw reply, even when it was not JSON; the validation message goes only to the
                // log.
                var currentPrompt = string.IsNullOrWhiteSpace(lastAnswer) ? prompt : prompt + "\n### Предыдущий ответ для исправления:\n" + lastAnswer + "\nИсправь только указанные выше ошибки; остальные части оставь без изменений и верни ровно один валидный JSON-объект без Markdown и пояснений.";
                var stageSystem = system + "\nОтвет формируется только внутри указанной стадии. Верни ровно один валидный JSON-объект без Markdown, markdown-кодблоков и пояснений. Кавычка ` является внутренним способом адресации ячеек внутри дословного текста Excel: в поле можно указать ровно один жёстко связанный фрагмент вида `A`B`C`, и его может заменить только исходная такая же последовательность, чтобы получить ровно ту формулу/текст, который был прочитан из Excel. Не добавляй вместо неё ``, ', \" или другие кавычки и внешние скобки; внутренние экранирования JSON сохраняй корректно.";
                var answer = await this.SendChatCoreAsync(entry, phase, phase.ToUpperInvariant(), stageSystem, currentPrompt, -1, cancellationToken);
                // Counters are updated before parsing, so failed attempts are counted too. Three
                // attempts of 200, 150 and 180 response tokens add 530 tokens and 3 requests.
                workflowState.TokensUsed += answer.ResponseTokens;
                workflowState.RequestsUsed += 1;
                lastAnswer = answer.Text;
                try
                {
                    var raw = AIFunctionCatalog.ExtractJsonText(answer.Text);
                    var structured = JObject.Parse(raw);
                    this.ValidateUserDataJsonStageContract(phase, structured);
                    return structured;
                }
                catch (Exception validationError) when (attempt + 1 < retryAttempts)
                {
                    LogService.Warning("AIConversationService", "Повторная попытка стадии " + phase + " после ошибки валидации JSON/контракта", "attempt=" + (attempt + 1).ToString(CultureInfo.InvariantCulture) + "; error=" + validationError.Message);
                }
            }
            var final = await this.SendChatCoreAsync(entry, phase, phase.ToUpperInvariant(), system + "\nОтвет формируется только внутри указанной стадии. Верни ровно один валидный JSON-объект без Markdown, markdown-кодблоков и пояснений.", prompt + "\n### Предыдущий ответ для исправления:\n" + (lastAnswer ?? string.Empty) + "\nИсправь только указанные выше ошибки; остальные части оставь без изменений и верни ровно один валидный JSON-объект без Markdown и пояснений.", -1, cancellationToken);
            workflowState.TokensUsed += final.ResponseTokens;
            workflowState.RequestsUsed += 1;
            return AIFunctionCatalog.ParseStructuredJsonText(final.Text);
        }
    }
}
