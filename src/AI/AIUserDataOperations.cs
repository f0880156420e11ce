/*
 * Exposes five tool operations that let an AI assistant list, describe, read, validate and write
 * model data in the Excel add-in, gated by the current AI role. Register adds one UserDataHandler
 * per operation code to an AIToolRegistry; each handler parses its JSON arguments and calls
 * ExecuteAsync, which checks the role, queues ExecuteOnUi on the UI dispatcher and re-checks the
 * role once the callback runs. ExecuteOnUi builds a context stamp from the active workbook or
 * admin repository; the list operation returns that stamp, and every other operation must send it
 * back unchanged. Read and fill resolve measures, areas and dictionaries first, then pass
 * normalized JSON to native operations through one static operation manager.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ElveBex.GeneralObjects;
using ElveBex.GeneralObjects;
using ElveBex.DraroTro;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace ElveBex.AI{
 /// <summary>
 /// Holds no per-call state beyond the dispatcher and the role source, so one instance can serve
 /// every registered handler.
 /// </summary>
 public sealed class AIUserDataOperations{
 /// <summary>
 /// These codes are both the tool names given to the registry and the operation codes ExecuteOnUi
 /// branches on.
 /// </summary>
 public const string ListMeasuresCode="user_data_list_measures";public const string DescribeMeasuresCode="user_data_describe_measures";public const string FillCode="user_data_fill";public const string ValidateCode="user_data_validate";
 /// <summary>
 /// The role is read through a delegate on every call rather than stored, so a role change between
 /// calls takes effect immediately.
 /// </summary>
 public const string ReadCode="user_data_read";private readonly IAIUiThreadDispatcher dispatcher;private readonly Func<AIRoleGroup> roleProvider;
 public AIUserDataOperations(IAIUiThreadDispatcher dispatcher,Func<AIRoleGroup> roleProvider){this.dispatcher=dispatcher??throw new ArgumentNullException(nameof(dispatcher));this.roleProvider=roleProvider??throw new ArgumentNullException(nameof(roleProvider));}
 /// <summary>
 /// Blocks the caller until the message box is closed on the UI thread; the dummy 0 satisfies the
 /// value-returning delegate the dispatcher invokes.
 /// </summary>
 public void ShowPreview(string taskName,string text){dispatcher.Invoke(delegate{ShowPreviewOnUi(taskName,text);return 0;});}
 public async Task ShowPreviewAsync(string taskName,string text,CancellationToken cancellationToken){await dispatcher.InvokeAsync(delegate{ShowPreviewOnUi(taskName,text);return 0;},cancellationToken).ConfigureAwait(false);}
 /// <summary>
 /// A null text is shown as an empty box and a null task name falls back to a default word; the
 /// text itself is not trimmed here.
 /// </summary>
 private static void ShowPreviewOnUi(string taskName,string text){MessageBox.Show(text??string.Empty,"Найденные данные («"+(taskName??"задание")+"»): первые 20 строк",MessageBoxButtons.OK,MessageBoxIcon.Information);}
 /// <summary>
 /// Only Administration and DataWork may touch data; every entry point and CreateAccess apply this
 /// same test.
 /// </summary>
 public static bool CanWorkWithData(AIRoleGroup role){return role==AIRoleGroup.Administration||role==AIRoleGroup.DataWork;}
 public void Register(AIToolRegistry registry){
  if(registry==null)throw new ArgumentNullException(nameof(registry));
  // The list operation takes no arguments, so its schema has an empty property set.
  registry.Register(new UserDataHandler(this,ListMeasuresCode,"Получить список переменных текущей модели: активные в Excel и доступные для чтения из хранилища.",new{type="object",properties=new Dictionary<string,object>()}));
  registry.Register(new UserDataHandler(this,DescribeMeasuresCode,"Описать переменные и разрезы. source=storage добавляет каталог сценариев хранилища. Read-only.",new{type="object",properties=new{measure_codes=new{type="array",description="Реальные ValCode из user_data_list_measures.",items=new{type="string"},minItems=1},source=new{type="string",description="excel (по умолчанию) или storage для сценариев."}},required=new[]{"measure_codes"}}));
  registry.Register(new UserDataHandler(this,FillCode,"Записать таблицу в открытые файлы Excel. Только после описания переменных и проверки всех координат. При is_clean=true rows может быть пустым; если dic_filters не заданы, стираются все значения переменной. Частичный успех не откатывается.",
   new{type="object",properties=new{measure_codes=new{type="array",description="ValCode загружаемых активных переменных.",items=new{type="string"},minItems=1},columns=new{type="array",description="Строго item3 GetAreasGeneralParameters: Value, MEASURES, далее справочники. Без дубликатов.",items=new{type="string"},minItems=2},rows=new{type="array",description="Таблица: вторая колонка MEASURES содержит ValCode переменной, остальные координаты — реальные ValCode элементов разрезов. Для FillData Runtime преобразует ValCode переменной в GetMeasIdnt(). Пустой массив допустим только при is_clean=true.",items=new{type="array",items=new{type=new[]{"string","number","boolean","null"}}},minItems=0},is_clean=new{type="boolean",description="Очистка только при явной просьбе пользователя."},dic_filters=new{type="object",description="Необязательные фильтры по DicCode; значения — списки реальных ValCode. При очистке, если dic_filters не заданы, стираются все значения переменной.",additionalProperties=new{type="array",items=new{type="string"},minItems=1}}},required=new[]{"measure_codes","columns","rows","is_clean"}}));
  // Validate reuses the fill schema object, so it must be registered after fill; First throws
  // InvalidOperationException if fill is absent.
  var fillDefinition=registry.GetDefinitions().First(d=>d.Function.Name==FillCode);registry.Register(new UserDataHandler(this,ValidateCode,"Проверить формат строк и все коды перед записью без изменений в Excel.",fillDefinition.Function.Parameters));
  registry.Register(new UserDataHandler(this,ReadCode,"Считать значения выбранных переменных через GnOperations USER_READ_DATA. Результат содержит идентификаторы и наименования переменных, коды и наименования элементов справочников; итоговый ответ формирует LLM. Без фильтров считываются все допустимые значения. Read-only.",
   new{type="object",properties=new{measure_codes=new{type="array",description="ValCode выбранных активных переменных.",items=new{type="string"},minItems=1},dic_filters=new{type="object",description="Необязательные ограничения по DicCode -> массив ValCode; без фильтров читаются все допустимые значения.",additionalProperties=new{type="array",items=new{type="string"},minItems=1}},is_null_value=new{type="boolean",description="Включить пустые значения только по запросу; по умолчанию false."},max_rows=new{type="integer",description="Число строк в ответе, по умолчанию 200; положительное целое без фиксированного предела 1000."},source=new{type="string",description="excel (по умолчанию) или storage."},scenario_codes=new{type="array",description="Числовые коды реальных сценариев, обязательны при source=storage.",items=new{type="integer"},minItems=1}},required=new[]{"measure_codes"}}));
 }
 /// <summary>
 /// The role is checked on the calling thread and then passed into the UI call as is, without the
 /// second check that ExecuteAsync performs.
 /// </summary>
 public JObject Execute(string operationCode,JObject arguments){
  var role=roleProvider();if(!CanWorkWithData(role))throw new UnauthorizedAccessException("Работа с пользовательскими данными не разрешена в выбранном режиме ИИ.");
  // A null arguments object is replaced by an empty one, so later lookups see missing keys rather
  // than a null reference.
  return dispatcher.Invoke(()=>ExecuteOnUi(role,operationCode,arguments??new JObject()));
 }
 /// <summary>
 /// Diagnostic events arrive as stage, status and a detail string; the order is ui_queued,
 /// ui_started, the inner stages, ui_callback_finished, then ui_completed or ui_failed.
 /// </summary>
 public async Task<JObject> ExecuteAsync(string operationCode,JObject arguments,System.Threading.CancellationToken cancellationToken,Action<string,string,string> diagnostic=null){
  cancellationToken.ThrowIfCancellationRequested();
  // The role is captured before queuing so that the UI callback can detect a mode switch that
  // happened while the work waited.
  var initialRole=roleProvider();if(!CanWorkWithData(initialRole))throw new UnauthorizedAccessException("Работа с пользовательскими данными не разрешена в выбранном режиме ИИ.");
  var stopwatch=System.Diagnostics.Stopwatch.StartNew();
  diagnostic?.Invoke("ui_queued","in_progress","operation="+operationCode);
  try{
   var result=await dispatcher.InvokeAsync(()=>{
    // Aborts if the role changed between queuing and execution, so an operation never runs under a
    // role it was not authorized for.
    var currentRole=roleProvider();if(currentRole!=initialRole)throw new System.InvalidOperationException("Режим ИИ изменён во время выполнения; операция остановлена.");
    diagnostic?.Invoke("ui_started","in_progress","operation="+operationCode+"; queue_ms="+stopwatch.ElapsedMilliseconds);
    // The finally block reports completion of the callback even when ExecuteOnUi throws, before
    // ui_failed is reported on the awaiting side.
    try{return ExecuteOnUi(currentRole,operationCode,arguments??new JObject(),diagnostic);}
    finally{diagnostic?.Invoke("ui_callback_finished","completed","operation="+operationCode+"; elapsed_ms="+stopwatch.ElapsedMilliseconds);}
   },cancellationToken).ConfigureAwait(false);
   diagnostic?.Invoke("ui_completed","ok","operation="+operationCode+"; elapsed_ms="+stopwatch.ElapsedMilliseconds);
   return result;
  }catch(Exception error){
   // Uses the innermost exception's message and flattens line breaks to spaces so the diagnostic
   // detail stays on one line.
   var rootError=error.GetBaseException();var errorMessage=(rootError==null?error.Message:rootError.Message)??string.Empty;errorMessage=errorMessage.Replace("\r"," ").Replace("\n"," ");
   // The root type is appended only when the base exception differs from the caught one; the bare
   // throw keeps the original stack trace.
   diagnostic?.Invoke("ui_failed","failed","operation="+operationCode+"; elapsed_ms="+stopwatch.ElapsedMilliseconds+"; error_type="+error.GetType().Name+"; error_message="+errorMessage+(rootError!=null&&!ReferenceEquals(rootError,error)?"; root_error_type="+rootError.GetType().Name:string.Empty));throw;
  }
 }
 private static MShDataForAI CreateAccess(AIRoleGroup role){
  if(!CanWorkWithData(role))throw new UnauthorizedAccessException("Работа с пользовательскими данными запрещена для текущей роли.");
  // Administration passes true, so the data accessor is created in administration mode.
  return MShUserOperationsRegistrar.GetInitializedDataForAI(role==AIRoleGroup.Administration);
 }
 /// <summary>
 /// Builds a string that identifies which data the caller is working against, so a stale request
 /// can be rejected after a book, model or version switch.
 /// </summary>
 private static string GetDataContextStamp(AIRoleGroup role){
  var addIn=Globals.ThisAddIn;if(addIn==null)throw new InvalidOperationException("Не инициализирована Excel-надстройка.");
  if(role==AIRoleGroup.DataWork){
   var workbook=addIn.ActiveWrkBook==null?null:addIn.ActiveWrkBook.WrkBook;if(workbook==null||workbook.Model==null)throw new InvalidOperationException("Нет активной книги и модели для пользовательских данных.");
   // Identity hash codes tie the stamp to the exact workbook and model objects; e.g. a hash of 123
   // for the book, 456 for the model and version V1 gives "user:123:456:V1".
   var version=workbook.Model.Vers==null?string.Empty:(workbook.Model.Vers.ValCode??string.Empty);return "user:"+System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(workbook)+":"+System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(workbook.Model)+":"+version;
  }
  if(role==AIRoleGroup.Administration){
   // Requires the loaded version code to equal the model's version code, compared
   // case-insensitively, before admin data can be used.
   var admin=addIn.RepositoryAdmin;if(admin==null||admin.Model==null||admin.Model.Vers==null||string.IsNullOrWhiteSpace(admin.VerCodeLoaded)||!string.Equals(admin.VerCodeLoaded,admin.Model.Vers.ValCode,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("В административном режиме нет выбранной и загруженной версии.");
   // Example: admin hash 11, loaded version V2 and version object hash 22 give "admin:11:V2:22".
   return "admin:"+System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(admin)+":"+admin.VerCodeLoaded+":"+System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(admin.Model.Vers);
  }
  // Any role other than the two above fails here even if CanWorkWithData were widened.
  throw new UnauthorizedAccessException("Неверная роль работы с данными.");
 }
 private static JObject ExecuteOnUi(AIRoleGroup role,string code,JObject args,Action<string,string,string> diagnostic=null){
  // The model argument is the admin repository or the active workbook depending on role, and it is
  // handed to the storage helpers below.
  diagnostic?.Invoke("access_started","in_progress","operation="+code);var access=CreateAccess(role);var model=role==AIRoleGroup.Administration?Globals.ThisAddIn.RepositoryAdmin:Globals.ThisAddIn.ActiveWrkBook.WrkBook;diagnostic?.Invoke("access_completed","ok","operation="+code);
  // Every code except the list code must carry expected_context_stamp equal, ordinally, to the
  // current stamp; a missing or changed stamp stops the operation.
  diagnostic?.Invoke("active_measures_started","in_progress","operation="+code);var stamp=GetDataContextStamp(role);if(code!=ListMeasuresCode){var expected=args.Value<string>("expected_context_stamp");if(string.IsNullOrWhiteSpace(expected)||!string.Equals(expected,stamp,StringComparison.Ordinal))throw new System.InvalidOperationException("Изменилась активная книга, роль или версия модели. Операция с прежними данными остановлена; начните новое задание.");}
  // Lists measures from storage and marks each as active when its code appears, by ordinal match,
  // among the measures active in the open books.
  if(code==ListMeasuresCode){var activeAll=access.GetActiveMeasuresWthAreaNameList();var activeCodes=new HashSet<string>(activeAll.Select(m=>m.Item1),StringComparer.Ordinal);var stored=MSHMeasuresGet.GetStorageMeasuresWthAreaNameList(model);diagnostic?.Invoke("active_measures_completed","ok","operation="+code);return JObject.FromObject(new{status="ok",data_context_stamp=stamp,measures=stored.Select(m=>new{val_code=m.Item1,val_name=m.Item2,ivar_code=m.Item3,area_code=m.Item4,area_name=m.Item5,active_in_current_version=activeCodes.Contains(m.Item1)}).ToArray()});}

  // Only read and describe honour source; fill and validate always work against the open Excel
  // books.
  string source=(code==ReadCode||code==DescribeMeasuresCode)?(args.Value<string>("source")??"excel"):"excel";
  // The match is exact and case-sensitive, so "Excel" is rejected.
  if(source!="excel"&&source!="storage")throw new System.ArgumentException("source должен быть excel или storage.");
  // A null measure list becomes empty, and measures in the Deleted state are never offered or
  // accepted.
  var modelMeasures=source=="storage"?MSHMeasuresGet.GetStorageMeasuresList(model):access.GetActiveMeasuresList();diagnostic?.Invoke("active_measures_completed","ok","operation="+code);if(modelMeasures==null)modelMeasures=new List<MShDicValue>();var knownMeasures=modelMeasures.Where(m=>m!=null&&m.State!=MShDicValue.DicValueState.Deleted).ToList();
  // Unknown codes are caught only here, after the stamp and source checks, so those errors can
  // surface first.
  if(code!=DescribeMeasuresCode&&code!=FillCode&&code!=ValidateCode&&code!=ReadCode)throw new InvalidOperationException("Неизвестная операция данных: "+code);
  var measureCodesToken=args["measure_codes"] as JArray??throw new ArgumentException("measure_codes должен быть массивом кодов переменных.");
  // Blank codes are dropped and duplicates removed ordinally, so ["A"," ","A","B"] becomes
  // ["A","B"]; each remaining code must match a known measure exactly.
  var measureCodes=measureCodesToken.Values<string>().Where(v=>!string.IsNullOrWhiteSpace(v)).Distinct(StringComparer.Ordinal).ToList();if(measureCodes.Count==0)throw new ArgumentException("Не выбраны переменные для работы с данными.");foreach(var code_c in measureCodes){if(!knownMeasures.Any(m=>string.Equals(m.ValCode,code_c,StringComparison.Ordinal)))throw new ArgumentException(source=="storage"?"Переменная отсутствует в текущей модели: "+code_c:"Переменная не присутствует в открытых книгах текущей версии: "+code_c);}
  var stopwatch=System.Diagnostics.Stopwatch.StartNew();diagnostic?.Invoke("get_areas_started","in_progress","operation="+code+"; measure_count="+measureCodes.Count);
  // Area parameters come from storage or from the accessor depending on source; Item1 holds areas,
  // Item2 dictionaries and Item3 column headers.
  var areaResult=source=="storage"?MSHMeasuresGet.GetStorageAreasGeneralParameters(model,measureCodes):access.GetAreasGeneralParameters(measureCodes);diagnostic?.Invoke("get_areas_completed","ok","operation="+code+"; elapsed_ms="+stopwatch.ElapsedMilliseconds);
  // Example: Item3 ["Value","M","D1","D1","D2"] gives apiColumns ["Value","M","D1","D2"] and the
  // caller-facing columns ["Value","MEASURES","D1","D2"]; fewer than two columns or a first header
  // other than Value throws.
  var apiColumns=areaResult.Item3.Distinct(StringComparer.Ordinal).ToList();if(apiColumns.Count<2||!string.Equals(apiColumns[0],"Value",StringComparison.Ordinal))throw new System.InvalidOperationException("GetAreasGeneralParameters вернул некорректный список колонок.");var columns=new List<string>(apiColumns);columns[1]="MEASURES";
  // This flat dictionary view is returned by describe and used to check dic_filters by DicCode in
  // read and fill.
  var svarkasList=areaResult.Item2.Select(d=>new{DicCode=d.DicCode,DicIdnt=d.DicIdnt,DicName=d.DicName,DicValues=d.DicValues.Select(v=>new{ValCode=v.ValCode,ValName=v.ValName}).ToArray()}).ToArray();
  // Scenarios are fetched only for storage, and a nonzero return code or null table throws;
  // measures are listed in model order, not request order, and scenarios serialize as null for
  // excel.
  if(code==DescribeMeasuresCode){DataTable scenarios=null;if(source=="storage"){string msg;int rc=MSHMeasuresGet.GetStorageScenarios(model,out scenarios,out msg);if(rc!=0||scenarios==null)throw new InvalidOperationException("Не удалось получить список сценариев хранилища: "+(msg??rc.ToString()));}return JObject.FromObject(new{status="ok",requested_measures=measureCodes,measures=knownMeasures.Where(m=>measureCodes.Contains(m.ValCode)).Select(m=>new{val_code=m.ValCode,val_name=m.ValName,ivar_code=m.GetMeasIdnt(),area_code=m.GetMeasAreaCode()}).ToArray(),measure_descriptions=knownMeasures.Where(m=>measureCodes.Contains(m.ValCode)).Select(m=>new{val_code=m.ValCode,measure_type=m.GetMeasType()}).ToArray(),areas=areaResult.Item1.Select(a=>new{area_code=a.AreaCode,area_name=a.AreaName,measure_codes=a.MeasCodes,allowed_dictionaries=a.DicsValueCodes.Select(d=>new{dictionary_code=d.Item1,element_codes=d.Item2}).ToArray()}).ToArray(),svarkas=svarkasList,columns=columns,source=source,scenarios=scenarios==null?null:scenarios.Rows.Cast<DataRow>().Select(row=>new{scen_code=Convert.ToInt32(row["ScenCode"]),scen_name=Convert.ToString(row["ScenName"]),vr_code=Convert.ToString(row["VrCode"])}).ToArray()});}

  if(code==ReadCode){
   // A missing or JSON-null dic_filters means no filter; any other non-object value is rejected.
   var dictionaryFilters=new Dictionary<string,List<string>>(StringComparer.Ordinal);JObject readFiltersObj=args["dic_filters"] as JObject;if(args["dic_filters"]!=null&&args["dic_filters"].Type!=JTokenType.Null&&readFiltersObj==null)throw new ArgumentException("dic_filters должен быть объектом DicCode -> ValCode[].");
   // Each filter must be a non-empty array of strings; codes are deduplicated, blanks rejected,
   // and every code must belong to the dictionary with that DicCode.
   if(readFiltersObj!=null){foreach(var filter in readFiltersObj.Properties()){var values=filter.Value as JArray;if(values==null||values.Count==0||values.Any(v=>v.Type!=JTokenType.String))throw new ArgumentException("Недопустимый фильтр "+filter.Name+".");var codes=values.Values<string>().Distinct(StringComparer.Ordinal).ToList();if(codes.Any(string.IsNullOrWhiteSpace))throw new ArgumentException("Пустой код элемента справочника "+filter.Name+".");var knownDictionary=svarkasList.FirstOrDefault(d=>d.DicCode==filter.Name);if(knownDictionary==null||codes.Any(requestedValCode=>!knownDictionary.DicValues.Any(value=>value.ValCode==requestedValCode)))throw new ArgumentException("Неизвестный DicCode или ValCode в фильтре "+filter.Name+".");dictionaryFilters[filter.Name]=codes;}}
   List<int> scenarioCodes=null;
   // For storage, scenario_codes must be integers from 1 to int.MaxValue, e.g. [3,3,7] becomes
   // [3,7] while [3,0] is rejected; for excel a non-empty list is rejected and an empty one
   // ignored.
   if(source=="storage"){var rawScenarios=args["scenario_codes"] as JArray;if(rawScenarios==null||rawScenarios.Count==0||rawScenarios.Any(v=>v.Type!=JTokenType.Integer||v.ToObject<long>()<=0||v.ToObject<long>()>int.MaxValue))throw new ArgumentException("Для source=storage укажите реальные целочисленные scenario_codes.");scenarioCodes=rawScenarios.Values<int>().Distinct().ToList();}else if(args["scenario_codes"] is JArray noStorageScenario&&noStorageScenario.Count>0)throw new ArgumentException("scenario_codes разрешены только при source=storage.");
   // is_null_value defaults to false and max_rows to 200; max_rows has a lower bound of 1 and no
   // upper bound here.
   bool readNull=args.Value<bool?>("is_null_value")??false;int maxRows=args.Value<int?>("max_rows")??200;if(maxRows<1)throw new ArgumentException("max_rows должен быть положительным числом.");
   // The native call receives measure identifiers from GetMeasIdnt rather than ValCodes;
   // scenario_codes and dic_filters are added only when present.
   var readArgs=new JObject{["measure_identifiers"]=JArray.FromObject(knownMeasures.Where(m=>measureCodes.Contains(m.ValCode)).Select(m=>m.GetMeasIdnt()).ToList()),["is_administration_mode"]=role==AIRoleGroup.Administration,["is_null_value"]=readNull,["max_rows"]=maxRows,["source"]=source};if(scenarioCodes!=null)readArgs["scenario_codes"]=JArray.FromObject(scenarioCodes);if(dictionaryFilters.Count>0)readArgs["dic_filters"]=JObject.FromObject(dictionaryFilters);
   diagnostic?.Invoke("read.native_operation_started","in_progress","operation=USER_READ_DATA");
   // Runs through the shared static manager with compact JSON arguments.
   var readResult=UserFillOperationManager.StartFromAi("USER_READ_DATA",MShUserOperationsRegistrar.CreateReadDataTarget(),readArgs.ToString(Formatting.None),"AI","Работа с данными пользователя");
   diagnostic?.Invoke("read.native_operation_completed",readResult!=null&&readResult.Success?"ok":"failed","operation=USER_READ_DATA");
   // A null result or a failure becomes an exception, preferring ErrorText and falling back to
   // Message.
   if(readResult==null)throw new InvalidOperationException("USER_READ_DATA не вернула результата.");if(!readResult.Success)throw new InvalidOperationException(readResult.ErrorText??readResult.Message);
   // A successful call with no output is returned as an error status object rather than thrown.
   return readResult.OutputData??new JObject{["status"]="error",["error_message"]="USER_READ_DATA вернула пустой результат."};
  }

  // is_clean defaults to false when absent; columns and rows must both be JSON arrays.
  var columnsToken=args["columns"] as JArray;var rows=args["rows"] as JArray;bool isClean=args.Value<bool?>("is_clean")??false;if(columnsToken==null||rows==null)throw new ArgumentException("Не переданы массивы columns и rows.");
  // An empty rows array is accepted only for a clean, so a plain write always has data.
  if(rows.Count==0&&!isClean)throw new ArgumentException("Для заполнения без очистки требуется непустой массив rows.");
  // The caller must send exactly the deduplicated header list with MEASURES in second place, in
  // the same order, compared ordinally.
  var requestedColumns=columnsToken.Values<string>().ToList();if(requestedColumns.Count!=columns.Count||!requestedColumns.SequenceEqual(columns,StringComparer.Ordinal))throw new ArgumentException("columns не совпадает с item3 GetAreasGeneralParameters (после устранения повторов). Ожидается: "+string.Join(", ",columns));if(requestedColumns[0]!="Value"||requestedColumns[1]!="MEASURES")throw new ArgumentException("Ожидаются колонки Value, MEASURES, ... в данных ИИ.");
  var measuresByCode=knownMeasures.Where(m=>measureCodes.Contains(m.ValCode)).ToList();
  // ToDictionary throws if two selected measures share a ValCode.
  var knownMeasuresByCode=measuresByCode.ToDictionary(m=>m.ValCode,StringComparer.Ordinal);
  // Dictionaries are keyed by DicIdnt because the headers after MEASURES are matched against it;
  // filters below are matched by DicCode instead.
  var knownDictionaries=areaResult.Item2.ToDictionary(d=>d.DicIdnt,StringComparer.Ordinal);
  var knownAreas=areaResult.Item1.ToDictionary(a=>a.AreaCode,StringComparer.Ordinal);
  // Missing-code row numbers are grouped per area and dictionary pair so that all gaps are
  // reported in one error.
  var normalizedRows=new List<object[]>();var missingCodesByDictionary=new Dictionary<string,List<int>>(StringComparer.Ordinal);var missingCodeDescriptions=new Dictionary<string,string>(StringComparer.Ordinal);
  foreach(var rowToken in rows){
   // Row numbers in messages are 1-based and computed from rows accepted so far, since the current
   // row is not yet added.
   var row=rowToken as JArray;if(row==null||row.Count!=columns.Count)throw new ArgumentException("Строка "+(normalizedRows.Count+1)+": неверная длина массива данных.");
   // The MEASURES cell must be a JSON string; a number or null is treated as an unknown measure.
   var measureCode=row[1]!=null&&row[1].Type==JTokenType.String?row[1].ToObject<string>():null;
   if(measureCode==null||!knownMeasuresByCode.TryGetValue(measureCode,out var measure))throw new ArgumentException("Строка "+(normalizedRows.Count+1)+": неизвестный ValCode переменной в MEASURES: "+(measureCode??"null")+".");
   // A measure whose area code is not among the returned areas cannot be written.
   if(!knownAreas.TryGetValue(measure.GetMeasAreaCode(),out var areaForMeasure))throw new ArgumentException("Для переменной не описана активная область: "+measureCode);
   // Cells become plain CLR values with JSON nulls kept as null; the Value cell passes unchecked
   // and MEASURES is replaced by the measure identifier.
   var normalizedRow=row.Select(value=>value==null||value.Type==JTokenType.Null?null:value.ToObject<object>()).ToArray();normalizedRow[1]=measure.GetMeasIdnt();
   // A dictionary counts as allowed when the measure's area lists it; allowed codes are the
   // distinct non-blank codes for it, and a null, JSON null or blank string is a missing code.
   for(int column=2;column<columns.Count;column++){var valueToken=row[column];if(!knownDictionaries.TryGetValue(columns[column],out var dictionary))throw new ArgumentException("Неизвестный справочник: "+columns[column]);var valuesAllowed=areaForMeasure.DicsValueCodes.Any(d=>d.Item1==dictionary.DicCode);var allowedValueCodes=areaForMeasure.DicsValueCodes.Where(d=>d.Item1==dictionary.DicCode).SelectMany(d=>d.Item2??new List<string>()).Where(value=>!string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.Ordinal).ToList();bool missingCode=valueToken==null||valueToken.Type==JTokenType.Null||(valueToken.Type==JTokenType.String&&string.IsNullOrWhiteSpace(valueToken.ToObject<string>()));
   // A dictionary outside the area must be empty and is sent as null; a missing code is filled
   // when exactly one code is allowed, e.g. ["X"] gives "X", and with none or several it is
   // recorded under area code plus U+001F plus DicCode; a present code must be a string in the
   // allowed list.
   if(!valuesAllowed){if(!missingCode)throw new ArgumentException("Строка "+(normalizedRows.Count+1)+": справочник "+columns[column]+" отсутствует в области "+areaForMeasure.AreaName+".");normalizedRow[column]=null;}
   else if(missingCode){if(allowedValueCodes.Count==1)normalizedRow[column]=allowedValueCodes[0];else{var key=areaForMeasure.AreaCode+"\u001F"+dictionary.DicCode;if(!missingCodesByDictionary.TryGetValue(key,out var rowNumbers)){rowNumbers=new List<int>();missingCodesByDictionary.Add(key,rowNumbers);missingCodeDescriptions.Add(key,"справочник "+columns[column]+" ("+dictionary.DicCode+"), область "+areaForMeasure.AreaName+" ("+areaForMeasure.AreaCode+"), элементов в отборе: "+allowedValueCodes.Count);}rowNumbers.Add(normalizedRows.Count+1);}}
   else{if(valueToken.Type!=JTokenType.String)throw new ArgumentException("Строка "+(normalizedRows.Count+1)+": код элемента справочника "+columns[column]+" должен быть строкой.");var elementCode=valueToken.ToObject<string>();if(!allowedValueCodes.Contains(elementCode,StringComparer.Ordinal))throw new ArgumentException("Строка "+(normalizedRows.Count+1)+": код элемента "+elementCode+" справочника "+columns[column]+" недопустим в области "+areaForMeasure.AreaName+".");normalizedRow[column]=elementCode;}
  }
  // A row is kept only after every dictionary column has passed.
  normalizedRows.Add(normalizedRow);
  }
  // Any missing code fails the whole request, including validate, with one line per area and
  // dictionary pair listing its distinct row numbers.
  if(missingCodesByDictionary.Count>0){var missing=string.Join(Environment.NewLine,missingCodesByDictionary.Select(entry=>"- "+missingCodeDescriptions[entry.Key]+"; строки: "+string.Join(", ",entry.Value.Distinct())));throw new ArgumentException("Требуются коды элементов справочников:"+Environment.NewLine+missing);}
  // Fill filters reject blank or non-string codes and unknown DicCode or ValCode values but keep
  // duplicates, unlike read filters.
  var dicFilters=new Dictionary<string,List<string>>(StringComparer.Ordinal);var filtersToken=args["dic_filters"];var filtersObj=filtersToken as JObject;if(filtersToken!=null&&filtersToken.Type!=JTokenType.Null&&filtersObj==null)throw new ArgumentException("dic_filters должен быть объектом DicCode -> ValCode[] или null.");if(filtersObj!=null){foreach(var filter in filtersObj.Properties()){var values=filter.Value as JArray;if(values==null||values.Count==0)throw new ArgumentException("Пустой/неверный фильтр справочника: "+filter.Name);if(values.Any(v=>v.Type!=JTokenType.String||string.IsNullOrWhiteSpace(v.ToObject<string>())))throw new ArgumentException("В dic_filters допустимы только непустые строковые ValCode: "+filter.Name);var codes=values.Values<string>().ToList();var knownDictionary=svarkasList.FirstOrDefault(d=>d.DicCode==filter.Name);if(knownDictionary==null||codes.Any(filterValCode=>!knownDictionary.DicValues.Any(value=>value.ValCode==filterValCode)))throw new ArgumentException("Неизвестный DicCode или ValCode в фильтре: "+filter.Name);dicFilters[filter.Name]=codes;}}
  // Validate returns only after rows and filters both pass, and writes nothing.
  if(code==ValidateCode)return JObject.FromObject(new{status="ok",rows_count=normalizedRows.Count});
  // The native fill receives the original API headers, the normalized rows and every selected
  // measure's identifier, whether or not it occurs in rows.
  var nativeArgs=new JObject{["measure_identifiers"]=JArray.FromObject(measuresByCode.Select(m=>m.GetMeasIdnt()).ToList()),["columns"]=JArray.FromObject(apiColumns),["rows"]=JArray.FromObject(normalizedRows),["is_clean"]=isClean,["is_administration_mode"]=role==AIRoleGroup.Administration};if(dicFilters.Count>0)nativeArgs["dic_filters"]=JObject.FromObject(dicFilters);
  diagnostic?.Invoke("fill.native_operation_started","in_progress","operation=USER_FILL_DATA");
  // Uses the same static manager as read, with the data target rather than the read target.
  var nativeResult=UserFillOperationManager.StartFromAi("USER_FILL_DATA",MShUserOperationsRegistrar.CreateDataTarget(),nativeArgs.ToString(Formatting.None),"AI","Работа с данными пользователя");
  diagnostic?.Invoke("fill.native_operation_completed",nativeResult!=null&&nativeResult.Success?"ok":"failed","operation=USER_FILL_DATA");
  if(nativeResult==null)throw new InvalidOperationException("USER_FILL_DATA не вернула результата.");
  // Failure handling matches read: an exception for failure, an error status object for missing
  // output.
  if(!nativeResult.Success)throw new InvalidOperationException(nativeResult.ErrorText??nativeResult.Message);return nativeResult.OutputData??new JObject{["status"]="error",["error_message"]="USER_FILL_DATA вернула пустой результат."};
 }
 /// <summary>
 /// One manager, built with a new registry, is shared by every instance of this class for both
 /// native operations.
 /// </summary>
 static readonly ElveBex.GeneralObjects.MShOperationManager UserFillOperationManager=new ElveBex.GeneralObjects.MShOperationManager(new ElveBex.GeneralObjects.MShOperationRegistry(),null,null);
 /// <summary>
 /// Adapts one operation code to the tool interface; Name doubles as the operation code passed to
 /// the owner.
 /// </summary>
 private sealed class UserDataHandler:IAIToolHandler{private readonly AIUserDataOperations owner;public string Name{get;private set;}public AIToolDefinition Definition{get;private set;}
  /// <summary>
  /// The schema object is stored as given, so validate's definition shares the fill schema
  /// instance.
  /// </summary>
  public UserDataHandler(AIUserDataOperations owner,string name,string description,object schema){this.owner=owner;Name=name;Definition=new AIToolDefinition{Function=new AIToolFunctionDefinition{Name=name,Description=description,Parameters=schema}};}
  public async Task<string> ExecuteAsync(AIToolExecutionContext context,string argumentsJson){
   // A null context means the call cannot be cancelled.
   var cancellationToken=context==null?CancellationToken.None:context.CancellationToken;
   cancellationToken.ThrowIfCancellationRequested();
   // Blank argument text becomes an empty object; text that is not a JSON object makes
   // JObject.Parse throw.
   JObject args=string.IsNullOrWhiteSpace(argumentsJson)?new JObject():JObject.Parse(argumentsJson);
   // No diagnostic callback is passed on this path, and the result is returned as compact JSON.
   JObject result=await owner.ExecuteAsync(Name,args,cancellationToken,null).ConfigureAwait(false);return result.ToString(Formatting.None);}}
}}
