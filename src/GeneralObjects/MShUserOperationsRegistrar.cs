/*
 * Registers two data operations, filling and reading values, in an operation registry and
 * implements their handlers against the add-in's shared WorkBooks.DataForAI object. Register
 * stores each definition with its parameter schema and a binding to the USER_OPERATIONS object
 * type. Later each handler gets a context whose InputData JObject it checks and turns into lists
 * and dictionaries. It then initializes DataForAI for the requested mode, calls it, and packs the
 * outcome into a JObject result. Both handlers turn any exception into a failed result instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ElveBex.GeneralObjects;
using Newtonsoft.Json.Linq;

namespace ElveBex.GeneralObjects
{
    /// <summary>
    /// Регистрация универсальных операций данных пользователя.
    /// Эти операции работают с активным пользовательским DataForAI.
    /// </summary>
    public static class MShUserOperationsRegistrar
    {
        /// <summary>
        /// Shared by both definitions, both bindings and both target factories, so the operations,
        /// bindings and targets agree on the object type and codes.
        /// </summary>
        public const string GroupName = "Операции пользователя";
        public const string ObjectType = "USER_OPERATIONS";
        public const string FillDataOperationCode = "USER_FILL_DATA";
        public const string ReadDataOperationCode = "USER_READ_DATA";

        /// <summary>
        /// Builds the target for the fill operation: whole-object scope on object "Data" with part
        /// type "FillData". Whole-object scope matches the bindings, which allow the whole object
        /// and refuse object parts.
        /// </summary>
        public static MShOperationTarget CreateDataTarget()
        {
            return new MShOperationTarget
            {
                ObjectType = ObjectType,
                ObjectId = "Data",
                Scope = MShOperationTargetScope.WholeObject,
                PartType = "FillData"
            };
        }

        /// <summary>
        /// Same target as CreateDataTarget except for part type "ReadData", which marks the read
        /// operation.
        /// </summary>
        public static MShOperationTarget CreateReadDataTarget()
        {
            return new MShOperationTarget
            {
                ObjectType = ObjectType,
                ObjectId = "Data",
                Scope = MShOperationTargetScope.WholeObject,
                PartType = "ReadData"
            };
        }

        /// <summary>
        /// Adds the fill and read definitions and their bindings; each definition is registered
        /// before its binding is added. Both use the same flags: no UI input, not an administrator
        /// operation, not queued as pending, no rollback, no direct AI execution.
        /// </summary>
        public static void Register(MShOperationRegistry registry)
        {
            // A null registry is rejected at once, before anything is registered.
            if (registry == null) throw new ArgumentNullException(nameof(registry));
            var fill = new MShOperationDefinition
            {
                OperationCode = FillDataOperationCode, DisplayName = "Заполнение данными",
                Description = "Записывает или очищает значения переменных в расчетных книгах Excel.",
                AiDescription = "Операция данных пользователя/администратора. На UI-потоке сначала вызывает MShDataForAIInit(роль), затем FillData() у WorkBooks.DataForAI. Вторая колонка содержит идентификатор переменной; при is_clean=true rows может быть пустым и отсутствие dic_filters означает очистку всех значений переменной.",
                RelatedObjectType = ObjectType, RelatedObjectTypeName = GroupName, RelatedGnType = 0,
                UseUiInput = false, IsAdministratorOperation = false, AddToPendingOperations = false,
                AllowRollback = false, SupportsDirectAiExecution = false,
                Handler = new MShDelegateOperationHandler(ExecuteFillData)
            }; fill.Parameters.Add(new MShOperationParameterDefinition { Name = "measure_identifiers", ParameterType = MShOperationParameterType.Array, IsRequired = true, Description = "Идентификаторы переменных GetMeasIdnt() после проверки ValCode Runtime." });
            // Parameter names here must match the keys ExecuteFillData reads from InputData, since
            // the handler looks them up by these exact strings.
            fill.Parameters.Add(new MShOperationParameterDefinition { Name = "columns", ParameterType = MShOperationParameterType.Array, IsRequired = true, Description = "Нативные имена колонок, включая FormulaIdent справочника переменных." });
            fill.Parameters.Add(new MShOperationParameterDefinition { Name = "rows", ParameterType = MShOperationParameterType.Array, IsRequired = true, Description = "Массив подготовленных строк; при очистке может быть пустым." });
            fill.Parameters.Add(new MShOperationParameterDefinition { Name = "is_administration_mode", ParameterType = MShOperationParameterType.Boolean, IsRequired = true, Description = "Технический режим из AIRoleGroup, задаётся Runtime." });
            fill.Parameters.Add(new MShOperationParameterDefinition { Name = "is_clean", ParameterType = MShOperationParameterType.Boolean, IsRequired = true, Description = "Предварительно стереть значения выбранных переменных." });
            fill.Parameters.Add(new MShOperationParameterDefinition { Name = "dic_filters", ParameterType = MShOperationParameterType.Object, IsRequired = false, Description = "Необязательные фильтры DicCode -> ValCode[]; отсутствие при очистке стирает все значения переменной." });
            // The definition is registered first, and the binding that ties its code to the object
            // type follows.
            registry.RegisterOperation(fill);
            registry.AddBinding(new MShOperationBinding { OperationCode = FillDataOperationCode, ObjectType = ObjectType, AllowWholeObject = true, AllowObjectPart = false });
            var read = new MShOperationDefinition
            {
                OperationCode = ReadDataOperationCode, DisplayName = "Считывание данных",
                Description = "Считывает значения переменных из Excel или хранилища по выбранным сценариям.",
                AiDescription = "Вызывает MShDataForAIInit(роль), затем ReadData в WorkBooks.DataForAI. Без dic_filters читаются все разрешённые значения. Возвращает для переменных идентификаторы GetMeasIdnt() и наименования; для элементов разрезов — коды и наименования. Окончательный ответ формирует LLM согласно запросу пользователя.",
                RelatedObjectType = ObjectType, RelatedObjectTypeName = GroupName, RelatedGnType = 0,
                UseUiInput = false, IsAdministratorOperation = false, AddToPendingOperations = false,
                AllowRollback = false, SupportsDirectAiExecution = false,
                Handler = new MShDelegateOperationHandler(ExecuteReadData)
            };
            // Read parameters mirror the keys ExecuteReadData reads; source, scenario_codes,
            // is_null_value and max_rows are optional and get defaults in the handler.
            read.Parameters.Add(new MShOperationParameterDefinition { Name = "measure_identifiers", ParameterType = MShOperationParameterType.Array, IsRequired = true, Description = "Идентификаторы GetMeasIdnt() выбранных переменных." });
            read.Parameters.Add(new MShOperationParameterDefinition { Name = "is_administration_mode", ParameterType = MShOperationParameterType.Boolean, IsRequired = true, Description = "Технический режим, задаётся Runtime." });
            read.Parameters.Add(new MShOperationParameterDefinition { Name = "dic_filters", ParameterType = MShOperationParameterType.Object, IsRequired = false, Description = "Необязательный словарь DicCode -> ValCode[]." });
            read.Parameters.Add(new MShOperationParameterDefinition { Name = "source", ParameterType = MShOperationParameterType.String, IsRequired = false, Description = "excel (по умолчанию) или storage." });
            read.Parameters.Add(new MShOperationParameterDefinition { Name = "scenario_codes", ParameterType = MShOperationParameterType.Array, IsRequired = false, Description = "Коды сценариев хранилища (целые числа), обязательны при source=storage." });
            read.Parameters.Add(new MShOperationParameterDefinition { Name = "is_null_value", ParameterType = MShOperationParameterType.Boolean, IsRequired = false, Description = "Включать пустые значения, по умолчанию false." });
            read.Parameters.Add(new MShOperationParameterDefinition { Name = "max_rows", ParameterType = MShOperationParameterType.Integer, IsRequired = false, Description = "Число возвращаемых строк (положительное целое), по умолчанию 200." });
            registry.RegisterOperation(read);
            registry.AddBinding(new MShOperationBinding { OperationCode = ReadDataOperationCode, ObjectType = ObjectType, AllowWholeObject = true, AllowObjectPart = false });
        }

        /// <summary>
        /// Walks Globals.ThisAddIn, then WorkBooks, then DataForAI, and throws
        /// InvalidOperationException if any link is null. The handlers call it inside their try
        /// blocks, so the exception becomes a failed result.
        /// </summary>
        public static MShDataForAI GetDataForAI()
        {
            if (Globals.ThisAddIn == null || Globals.ThisAddIn.WorkBooks == null || Globals.ThisAddIn.WorkBooks.DataForAI == null)
                throw new InvalidOperationException("Не инициализирован WorkBooks.DataForAI.");
            return Globals.ThisAddIn.WorkBooks.DataForAI;
        }

        /// <summary>
        /// Calls MShDataForAIInit with the mode flag and throws when it returns false. The message
        /// says whether the model control panel or admin version was missing, or no user workbook
        /// with a loaded model was found.
        /// </summary>
        public static MShDataForAI GetInitializedDataForAI(bool administrationMode)
        { var data = GetDataForAI(); if (!data.MShDataForAIInit(administrationMode)) throw new InvalidOperationException(administrationMode ? "Не открыта панель управления моделью или версия администратора не загружена." : "Нет открытой пользовательской книги с загруженной моделью."); return data; }

        /// <summary>
        /// Parameterless variant: calls MShDataForAIInit() with no mode argument and uses one
        /// generic error message.
        /// </summary>
        public static MShDataForAI GetInitializedDataForAI()
        { var data = GetDataForAI(); if (!data.MShDataForAIInit()) throw new InvalidOperationException("Не найдена загруженная книга или версия модели."); return data; }

        /// <summary>
        /// Checks every input first, then initializes DataForAI and calls ReadData. The returned
        /// DataTable is turned into JSON columns and rows, with measure and dimension codes swapped
        /// for {identifier/code, name} objects wherever a lookup matches.
        /// </summary>
        private static MShOperationResult ExecuteReadData(MShOperationExecutionContext context)
        {
            // A missing context or InputData fails without touching DataForAI.
            if (context == null || context.InputData == null) return MShOperationResult.Fail("Не заданы параметры считывания данных.");
            try
            {
                var input = context.InputData;
                var ids = input["measure_identifiers"] as JArray;
                // measure_identifiers must be a non-empty array of strings only; a single number
                // or null element rejects the whole request.
                if (ids == null || ids.Count == 0 || ids.Any(v => v.Type != JTokenType.String))
                    return MShOperationResult.Fail("Укажите идентификаторы переменных для считывания.");
                // Duplicates are removed with ordinal, case-sensitive comparison, so "A1" and "a1"
                // both stay.
                var identifiers = ids.Values<string>().Distinct(StringComparer.Ordinal).ToList();
                if (identifiers.Any(string.IsNullOrWhiteSpace)) return MShOperationResult.Fail("Пустой идентификатор переменной.");
                // is_null_value counts as true only when given as true; a missing value or null
                // both mean false.
                bool administration = input.Value<bool>("is_administration_mode"), includeNull = input.Value<bool?>("is_null_value") == true;
                // Example: no max_rows gives 200; 0 or -5 is rejected.
                int maxRows = input.Value<int?>("max_rows") ?? 200; if (maxRows < 1) return MShOperationResult.Fail("max_rows должен быть положительным числом.");
                // The comparison is case-sensitive, so "Excel" is rejected; a missing source means
                // "excel".
                string source = input.Value<string>("source") ?? "excel"; if (source != "excel" && source != "storage") return MShOperationResult.Fail("source должен быть excel или storage.");
                List<int> scenarios = null;
                // Scenario codes are read only for storage. For excel a non-empty scenario_codes
                // array is rejected, but an empty one is tolerated.
                if (source == "storage")
                {
                    var scenariosToken = input["scenario_codes"] as JArray;
                    // Each code must be a JSON integer in 1..int.MaxValue, checked as long before
                    // the int conversion below. Example: [3, 0] or [2147483648] is rejected.
                    if (scenariosToken == null || scenariosToken.Count == 0 || scenariosToken.Any(v => v.Type != JTokenType.Integer || v.Value<long>() < 1 || v.Value<long>() > int.MaxValue))
                        return MShOperationResult.Fail("Для storage необходим непустой массив целочисленных кодов scenario_codes.");
                    // Example: [3, 3, 5] becomes [3, 5].
                    scenarios = scenariosToken.Values<int>().Distinct().ToList();
                }
                else if (input["scenario_codes"] is JArray && ((JArray)input["scenario_codes"]).Count > 0)
                    return MShOperationResult.Fail("scenario_codes допускается только для source=storage.");
                Dictionary<string, List<string>> dicFilters = null;
                var filtersToken = input["dic_filters"]; var filtersObj = filtersToken as JObject;
                // dic_filters may be absent, null or an object; any other token type, such as an
                // array, is rejected.
                if (filtersToken != null && filtersToken.Type != JTokenType.Null && filtersObj == null) return MShOperationResult.Fail("Неверный dic_filters: требуется объект DicCode -> ValCode[] или null.");
                // An empty object {} leaves dicFilters null, the same as leaving it out, so no
                // filter is applied.
                if (filtersObj != null && filtersObj.HasValues)
                {
                    dicFilters = new Dictionary<string, List<string>>(StringComparer.Ordinal);
                    foreach (var f in filtersObj.Properties())
                    {
                        // Each filter value must be a non-empty array of strings. Example: {"REG":
                        // []} or {"REG": [1]} fails, naming REG in the message.
                        var array = f.Value as JArray; if (array == null || array.Count == 0 || array.Any(v => v.Type != JTokenType.String)) return MShOperationResult.Fail("Неверный фильтр справочника " + f.Name + ".");
                        dicFilters.Add(f.Name, array.Values<string>().ToList());
                    }
                }
                // DataForAI is initialized only after all input checks pass, so bad input returns
                // before MShDataForAIInit runs.
                var aiData = GetInitializedDataForAI(administration);
                // model is the admin repository in administration mode, else the active workbook.
                // Only the storage branches below use it.
                var model = administration ? Globals.ThisAddIn.RepositoryAdmin : Globals.ThisAddIn.ActiveWrkBook.WrkBook;
                // Only identifiers, filters, the null flag and scenarios are passed; source itself
                // is not, and for excel scenarios is null.
                DataTable data; string message; int result = aiData.ReadData(identifiers, dicFilters, out data, out message, includeNull, scenarios, null);
                // Any non-zero code counts as failure; the message includes the code, and a fixed
                // text stands in when message is null.
                if (result != 0) return MShOperationResult.Fail("ReadData: " + result + ". " + (message ?? "Ошибка считывания данных."));
                if (data == null) return MShOperationResult.Fail("ReadData вернула пустой объект DataTable.");

                // The measure list comes from storage or from the active model, matching the data
                // source.
                var measures = source == "storage" ? DraroTro.MSHMeasuresGet.GetStorageMeasuresList(model) : aiData.GetActiveMeasuresList();
                // Measures are matched on GetMeasIdnt() against the requested identifiers; their
                // ValCodes then select the dimension parameters.
                var matchedMeasures = measures.Where(m => m != null && identifiers.Contains(m.GetMeasIdnt())).ToList();
                var measureCodes = matchedMeasures.Select(m => m.ValCode).ToList();
                var areas = source == "storage" ? DraroTro.MSHMeasuresGet.GetStorageAreasGeneralParameters(model, measureCodes) : aiData.GetAreasGeneralParameters(measureCodes);
                // Case-insensitive map from measure code or identifier to a label {identifier,
                // name}; a blank ValName falls back to the identifier.
                var measureLookup = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
                foreach (var measure in matchedMeasures)
                {
                    string identifier = measure.GetMeasIdnt(), name = string.IsNullOrWhiteSpace(measure.ValName) ? identifier : measure.ValName;
                    var labelPayload = new JObject { ["identifier"] = identifier, ["name"] = name };
                    // Both keys point at the same payload, so a cell holding either form resolves.
                    // If one measure's ValCode equals another's identifier, the later measure
                    // wins.
                    measureLookup[measure.ValCode] = labelPayload; measureLookup[identifier] = labelPayload;
                }
                var columnLookup = new Dictionary<string, Dictionary<string, JObject>>(StringComparer.OrdinalIgnoreCase);
                var columnMeta = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
                // The second entry of areas.Item3 is used as a measure column key when it exists;
                // otherwise "MEASURES" is used again.
                var measureKey = areas.Item3.Count > 1 ? areas.Item3[1] : "MEASURES";
                // Every non-blank candidate key shares the one measure lookup and is described as
                // kind "measure"; repeated keys just overwrite the same entry.
                foreach (var key in new[] { "MEASURES", measureKey, Properties.Settings.Default.MeasuresCode })
                {
                    if (string.IsNullOrWhiteSpace(key)) continue;
                    columnLookup[key] = measureLookup; columnMeta[key] = new JObject { ["key"] = key, ["name"] = "Переменная", ["kind"] = "measure" };
                }
                // MeasureIdentificators is always mapped to the measure lookup, whatever the other
                // keys are.
                columnLookup["MeasureIdentificators"] = measureLookup; columnMeta["MeasureIdentificators"] = new JObject { ["key"] = "MeasureIdentificators", ["name"] = "Переменная", ["kind"] = "measure" };
                // Each dimension gets one case-insensitive value lookup; blank or null values are
                // skipped, and a blank ValName falls back to the code.
                foreach (var dimension in areas.Item2)
                {
                    var valuesLookup = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
                    foreach (var value in dimension.DicValues)
                    {
                        if (value == null || string.IsNullOrWhiteSpace(value.ValCode)) continue;
                        valuesLookup[value.ValCode] = new JObject { ["code"] = value.ValCode, ["name"] = string.IsNullOrWhiteSpace(value.ValName) ? value.ValCode : value.ValName };
                    }
                    // The same lookup and metadata are registered under both DicIdnt and DicCode;
                    // blank keys are skipped, and a key shared by two dimensions keeps the later
                    // one.
                    foreach (var key in new[] { dimension.DicIdnt, dimension.DicCode })
                    {
                        if (string.IsNullOrWhiteSpace(key)) continue;
                        columnLookup[key] = valuesLookup;
                        columnMeta[key] = new JObject { ["key"] = key, ["name"] = string.IsNullOrWhiteSpace(dimension.DicName) ? dimension.DicIdnt : dimension.DicName, ["kind"] = "dimension", ["dic_code"] = dimension.DicCode, ["dic_identifier"] = dimension.DicIdnt };
                    }
                }
                // For storage only, scenario and version columns found in the table get Russian
                // labels and kind "scenario_metadata". They have no value lookup, so their cells
                // stay raw.
                if (source == "storage") foreach (var key in new[] { "ScenarioCode", "ScenarioName", "VersionCode", "VersionName" }) if (data.Columns.Contains(key)) columnMeta[key] = new JObject { ["key"] = key, ["name"] = key == "ScenarioCode" ? "Код сценария" : key == "ScenarioName" ? "Сценарий" : key == "VersionCode" ? "Код версии" : "Версия", ["kind"] = "scenario_metadata" };
                var columns = new JArray();
                // Columns are described in DataTable order, so columns[i] lines up with each row's
                // cell i.
                foreach (DataColumn column in data.Columns)
                {
                    string key = column.ColumnName; JObject meta;
                    // Known keys get a copy of their metadata. "Value" in any case becomes kind
                    // "value"; any other column keeps its own name as label with kind "other".
                    if (columnMeta.TryGetValue(key, out meta)) columns.Add(meta.DeepClone()); else columns.Add(new JObject { ["key"] = key, ["name"] = string.Equals(key, "Value", StringComparison.OrdinalIgnoreCase) ? "Значение" : key, ["kind"] = string.Equals(key, "Value", StringComparison.OrdinalIgnoreCase) ? "value" : "other" });
                }
                var rows = new JArray(); int shown = 0;
                foreach (DataRow row in data.Rows)
                {
                    // Output stops at maxRows. Example: 350 rows with max_rows 200 gives 200 rows,
                    // row_count 350 and truncated true.
                    if (shown >= maxRows) break;
                    var cells = new JArray();
                    foreach (DataColumn column in data.Columns)
                    {
                        // Null and DBNull both become JSON null and skip the label lookup.
                        object value = row[column]; if (value == null || value == DBNull.Value) { cells.Add(JValue.CreateNull()); continue; }
                        // The invariant culture keeps the lookup key independent of the machine's
                        // number format.
                        string raw = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
                        Dictionary<string, JObject> lookup; JObject labels;
                        // Example: column "REG" with raw value "77" found in its lookup gives
                        // {"code":"77","name":...}. An unknown column or code keeps the original
                        // value. DeepClone gives each cell its own copy of the shared label.
                        if (raw != null && columnLookup.TryGetValue(column.ColumnName, out lookup) && lookup.TryGetValue(raw, out labels)) cells.Add(labels.DeepClone()); else { cells.Add(JToken.FromObject(value)); }
                    }
                    rows.Add(cells); shown++;
                }
                // Returns Ok with the read result in the payload; scenario_codes is an empty array
                // for excel.
                return MShOperationResult.Ok("Данные считаны.", new JObject
                {
                    ["status"] = "ok", ["operation"] = ReadDataOperationCode, ["row_count"] = data.Rows.Count, ["shown_rows"] = shown,
                    ["source"] = source, ["scenario_codes"] = scenarios == null ? new JArray() : JArray.FromObject(scenarios), ["truncated"] = data.Rows.Count > shown, ["columns"] = columns, ["rows"] = rows
                });
            }
            catch (Exception ex) { return MShOperationResult.Fail(ex.ToString(), "Ошибка операции считывания данных."); }
        }

        /// <summary>
        /// Checks every input, turns rows into object arrays and calls DataForAI.FillData. It then
        /// reduces FillData's five report lists to a status: the first two lists are blocking
        /// errors and the other three are warnings.
        /// </summary>
        private static MShOperationResult ExecuteFillData(MShOperationExecutionContext context)
        {
            if (context == null || context.InputData == null)
                return MShOperationResult.Fail("Не заданы аргументы заполнения.");
            try
            {
                var input = context.InputData;
                var measureIdsToken = input["measure_identifiers"] as JArray;
                var columnsToken = input["columns"] as JArray;
                var rowsToken = input["rows"] as JArray;
                // is_clean counts as true only when given as true; null or a missing value mean
                // false.
                bool isClean = input.Value<bool?>("is_clean") == true;
                bool administrationMode = input.Value<bool>("is_administration_mode");
                // At least two column names are required. rows must be present, but may be empty
                // only when is_clean is true; example: is_clean true with rows [] passes.
                if (measureIdsToken == null || measureIdsToken.Count == 0 || columnsToken == null || columnsToken.Count < 2 ||
                    rowsToken == null || (!isClean && rowsToken.Count == 0))
                    return MShOperationResult.Fail("Не переданы обязательные аргументы заполнения данных.");
                var measureIds = measureIdsToken.Values<string>().ToList();
                var columns = columnsToken.Values<string>().ToList();
                var rows = new List<object[]>();
                foreach (JToken rowToken in rowsToken)
                {
                    var row = rowToken as JArray;
                    // Each row must be an array of exactly columns.Count values. Example: columns
                    // of length 3 and a row of 2 values rejects the whole request before anything
                    // is written.
                    if (row == null || row.Count != columns.Count) return MShOperationResult.Fail("Число колонок в строке не соответствует columns.");
                    // JSON nulls become CLR null; other tokens go through ToObject<object>().
                    rows.Add(row.Select(value => value == null || value.Type == JTokenType.Null ? null : value.ToObject<object>()).ToArray());
                }

                Dictionary<string, List<string>> dicFilters = null;
                JToken filtersToken = input["dic_filters"];
                var filtersObject = filtersToken as JObject;
                if (filtersToken != null && filtersToken.Type != JTokenType.Null && filtersObject == null)
                    return MShOperationResult.Fail("dic_filters должен быть объектом DicCode -> ValCode[] или null.");
                if (filtersObject != null && filtersObject.HasValues)
                {
                    dicFilters = new Dictionary<string, List<string>>(StringComparer.Ordinal);
                    foreach (var property in filtersObject.Properties())
                    {
                        var array = property.Value as JArray;
                        // Fill filters also reject blank or whitespace-only codes. Example:
                        // {"REG": [" "]} fails.
                        if (array == null || array.Count == 0 || array.Any(v => v.Type != JTokenType.String || string.IsNullOrWhiteSpace(v.ToObject<string>())))
                            return MShOperationResult.Fail("Недопустимый dic_filters: " + property.Name);
                        dicFilters.Add(property.Name, array.Values<string>().ToList());
                    }
                }

                // As in reading, DataForAI is initialized only after every input check has passed.
                var aiData = GetInitializedDataForAI(administrationMode);
                System.ValueTuple<List<object[]>, List<object[]>, List<object[]>, List<object[]>, List<object[]>> report;
                string message;
                // The report holds five lists (MeasErr, DimErr, ExistsCells, FrmCells, SelCells
                // below); each may be null, and each count treats null as 0.
                int result = aiData.FillData(measureIds, columns, rows, out report, out message, dicFilters, isClean, null);
                int writtenCount = report.Item1 == null ? 0 : report.Item1.Count;
                int notWrittenCount = report.Item2 == null ? 0 : report.Item2.Count;
                int existsCount = report.Item3 == null ? 0 : report.Item3.Count;
                int formulaCount = report.Item4 == null ? 0 : report.Item4.Count;
                int blockedCount = report.Item5 == null ? 0 : report.Item5.Count;
                // Failure comes from a non-zero code or any MeasErr or DimErr row. ExistsCells,
                // FrmCells and SelCells rows are only warnings.
                bool hasBlockingFailures = result != 0 || writtenCount > 0 || notWrittenCount > 0;
                bool hasNonBlockingWarnings = existsCount > 0 || formulaCount > 0 || blockedCount > 0;
                // Each category gets its count and rows, with an empty list in place of null. The
                // warning text says a blocking failure may have written some data, which is not
                // rolled back.
                var data = JObject.FromObject(new
                {
                    status = hasBlockingFailures ? "error" : "ok",
                    has_warnings = hasNonBlockingWarnings,
                    error_code = result,
                    error_message = message,
                    input_rows = rows.Count,
                    errors = new
                    {
                        MeasErr = new { count = writtenCount, rows = report.Item1 ?? new List<object[]>() },
                        DimErr = new { count = notWrittenCount, rows = report.Item2 ?? new List<object[]>() },
                        ExistsCells = new { count = existsCount, rows = report.Item3 ?? new List<object[]>() },
                        FrmCells = new { count = formulaCount, rows = report.Item4 ?? new List<object[]>() },
                        SelCells = new { count = blockedCount, rows = report.Item5 ?? new List<object[]>() }
                    },
                    warning = hasBlockingFailures
                        ? "Блокирующие ошибки; возможна частичная запись без автоматического отката."
                        : hasNonBlockingWarnings ? "Есть неблокирующие предупреждения ExistsCells/FrmCells/SelCells." : null
                });
                // The result is Ok even when blocking failures occurred. Example: code 0 with two
                // MeasErr rows gives status "error" and the message about errors, so callers must
                // check status in the payload.
                return MShOperationResult.Ok(hasBlockingFailures ? "Заполнение завершилось с ошибками." : "Заполнение завершено.", data);
            }
            catch (Exception ex)
            {
                // Any exception, including a failed DataForAI init, becomes a Fail with the full
                // exception text and a fixed summary.
                return MShOperationResult.Fail(ex.ToString(), "Ошибка операции заполнения данными.");
            }
        }
    }
}
