/*
 * Builds operation definitions for replacing a formula's selections, toggling one
 * hierarchy-calculation flag and deleting general objects, and runs the create, move and
 * description-edit operations against the development repository's general objects. Each Build
 * method fills an MShOperationDefinition with codes, texts for the AI, parameter descriptions and
 * a delegate handler that calls the matching Execute method. The move path records the hierarchy
 * links of every value before calling MoveGn. It then serializes the pre-move records of only the
 * changed codes into a restore JSON that is returned with the result. The edit path calls
 * GnValueEditDescription by reflection, copies the new description onto loaded areas, sheets or
 * dictionaries, and marks the affected values for update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElveBex.DraroTro;
using Newtonsoft.Json.Linq;

namespace ElveBex.GeneralObjects
{
    /// <summary>
    /// Регистрирует операции над объектами группы "Общие объекты".
    /// </summary>
    public static partial class MShGnOperationsRegistrar
    {
        /// <summary>
        /// Describes a full-replace operation on an Area. The caller sends the whole final
        /// selections array and the isAggregate dictionary for one formula row, identified by
        /// measIdnt plus sessionUniqueKey. iList is optional because the texts say the runtime
        /// resolves it.
        /// </summary>
        private static MShOperationDefinition BuildSetAreaMeasureFormulaSelectionsOperationDefinition()
        {
            MShOperationDefinition operation = new MShOperationDefinition();
            operation.OperationCode = GetSetAreaMeasureFormulaSelectionsOperationCode();
            operation.DisplayName = "Установка отборов формулы";
            operation.Description = "Полностью заменяет Selections и IsAggregate выбранной строки формулы.";
            // FULL_REPLACE contrasts with the PATCH semantics of the toggle operation below:
            // omitted entries are not kept here, so a partial request must first be expanded from
            // the current formula state.
            operation.AiStateSemantics = "FULL_REPLACE";
            operation.AiMissingFieldPolicy = "selections и isAggregate задают полное конечное состояние и обязательны. При частичном требовании сначала прочитать текущее состояние. iList Runtime определяет по sessionUniqueKey.";
            operation.AiDescription = BuildAiOperationDescription(
                "FULL_REPLACE отборов и признаков расчета по иерархиям одной формулы.",
                "Вкладка «Формулы» области данных, FormulaSelectionsListView и Selector2.",
                "Область из target.objectId, переменная measIdnt и строка по sessionUniqueKey.",
                "Selections и IsAggregate заменяются целиком переданным конечным состоянием.",
                "Операция разработчика: выполняется сразу и имеет откат.",
                "Если пользователь меняет только часть отборов, сначала получи текущее состояние и сформируй полный конечный selections + isAggregate. Не придумывай factual ValCode/HierCode. iList Runtime вычисляет по sessionUniqueKey.");
            // The operation is configured without UI input, so it depends on the declared
            // parameters below.
            operation.UseUiInput = false;
            operation.RelatedObjectType = GetObjectTypeKey(MSHGnTypes.Area);
            operation.RelatedObjectTypeName = GetGnTypeName(MSHGnTypes.Area);
            operation.RelatedGnType = Convert.ToInt32(MSHGnTypes.Area);
            // The lambda defers the call to ExecuteSetAreaMeasureFormulaSelectionsOperation, so
            // the definition can be built before any execution context exists.
            operation.Handler = new MShDelegateOperationHandler(context => ExecuteSetAreaMeasureFormulaSelectionsOperation(context));

            // measIdnt is required and must name an existing variable exactly; together with
            // sessionUniqueKey it locates the formula row.
            operation.Parameters.Add(new MShOperationParameterDefinition
            {
                Name = "measIdnt",
                ParameterType = MShOperationParameterType.String,
                IsRequired = true,
                AiRequirement = "REQUIRED",
                Description = "Точный идентификатор существующей переменной."
            });
            // Not required: the definition states that the runtime finds the index from measIdnt
            // and sessionUniqueKey, so callers may leave it out.
            operation.Parameters.Add(new MShOperationParameterDefinition
            {
                Name = "iList",
                ParameterType = MShOperationParameterType.Integer,
                IsRequired = false,
                AiRequirement = "RUNTIME_IDENTITY",
                AiSource = "Runtime",
                AiIfMissing = "Runtime находит индекс по measIdnt + sessionUniqueKey.",
                Description = "Технический индекс."
            });
            // Required and marked as a factual value, so it must come from the live formula state
            // and is not to be composed by the caller.
            operation.Parameters.Add(new MShOperationParameterDefinition
            {
                Name = "sessionUniqueKey",
                ParameterType = MShOperationParameterType.Integer,
                IsRequired = true,
                AiRequirement = "FACTUAL_REQUIRED",
                AiSource = "live formula state",
                Description = "Устойчивая identity строки формулы."
            });
            // The schema wraps the per-selection schema from BuildSelectionAiJsonSchema as the
            // array's items, so each element is described by that shape.
            operation.Parameters.Add(new MShOperationParameterDefinition
            {
                Name = "selections",
                ParameterType = MShOperationParameterType.Array,
                IsRequired = true,
                AiRequirement = "FULL_STATE",
                AiSource = "target_spec -> user_prompt -> current formula state",
                AiIfMissing = "При частичном изменении прочитать текущие selections и построить полный конечный список.",
                Description = "Полный конечный List<MShSelection>.",
                JsonSchema = new JObject { ["type"] = "array", ["items"] = BuildSelectionAiJsonSchema() }
            });
            // Declared as Object because the value is a string-to-bool dictionary; its schema
            // comes from BuildAggregateDictionaryAiJsonSchema.
            operation.Parameters.Add(new MShOperationParameterDefinition
            {
                Name = "isAggregate",
                ParameterType = MShOperationParameterType.Object,
                IsRequired = true,
                AiRequirement = "FULL_STATE",
                AiSource = "target_spec -> user_prompt -> current formula state",
                AiIfMissing = "При частичном изменении прочитать текущий IsAggregate и построить полный конечный словарь.",
                Description = "Полный конечный Dictionary<string,bool>.",
                JsonSchema = BuildAggregateDictionaryAiJsonSchema()
            });
            return operation;
        }

        /// <summary>
        /// Describes a PATCH of one IsAggregate entry. Only dicCode and its new bool are sent, and
        /// the texts state that the current selections and the other IsAggregate entries are kept
        /// unchanged.
        /// </summary>
        private static MShOperationDefinition BuildToggleAreaMeasureFormulaHierarchyCalculationOperationDefinition()
        {
            MShOperationDefinition operation = new MShOperationDefinition();
            operation.OperationCode = GetToggleAreaMeasureFormulaHierarchyCalculationOperationCode();
            operation.DisplayName = "Включение / выключение расчета иерархии";
            operation.Description = "PATCH одного признака IsAggregate[dicCode] выбранной строки формулы.";
            operation.AiStateSemantics = "PATCH";
            operation.AiMissingFieldPolicy = "measIdnt, sessionUniqueKey, dicCode и isAggregateValue обязательны. iList и неизменяемые Selections/IsAggregate Runtime получает из текущей формулы и сохраняет механически.";
            operation.AiDescription = BuildAiOperationDescription(
                "Изменяет только IsAggregate[dicCode] одной существующей формулы.",
                "Вкладка «Формулы» области данных, FormulaSelectionsListView.",
                "Область из target.objectId, переменная measIdnt, строка по sessionUniqueKey и справочник dicCode.",
                "Runtime сохраняет текущие selections и остальные элементы IsAggregate, меняя только указанный dicCode.",
                "Операция разработчика: выполняется сразу и имеет откат.",
                "Не передавай текущие selections/isAggregate: это техническое сохранение state. sessionUniqueKey и dicCode должны быть фактическими identities. iList Runtime вычисляет сам.");
            operation.UseUiInput = false;
            operation.RelatedObjectType = GetObjectTypeKey(MSHGnTypes.Area);
            operation.RelatedObjectTypeName = GetGnTypeName(MSHGnTypes.Area);
            operation.RelatedGnType = Convert.ToInt32(MSHGnTypes.Area);
            operation.Handler = new MShDelegateOperationHandler(context => ExecuteToggleAreaMeasureFormulaHierarchyCalculationOperation(context));

            operation.Parameters.Add(new MShOperationParameterDefinition
            {
                Name = "measIdnt",
                ParameterType = MShOperationParameterType.String,
                IsRequired = true,
                AiRequirement = "REQUIRED",
                Description = "Точный идентификатор существующей переменной."
            });
            operation.Parameters.Add(new MShOperationParameterDefinition
            {
                Name = "iList",
                ParameterType = MShOperationParameterType.Integer,
                IsRequired = false,
                AiRequirement = "RUNTIME_IDENTITY",
                AiSource = "Runtime",
                AiIfMissing = "Runtime находит индекс по measIdnt + sessionUniqueKey.",
                Description = "Технический индекс."
            });
            operation.Parameters.Add(new MShOperationParameterDefinition
            {
                Name = "sessionUniqueKey",
                ParameterType = MShOperationParameterType.Integer,
                IsRequired = true,
                AiRequirement = "FACTUAL_REQUIRED",
                AiSource = "live formula state",
                Description = "Устойчивая identity строки формулы."
            });
            // Must be an existing dictionary code of the Area. For example, dicCode D with
            // isAggregateValue false switches off calculation for hierarchy D only and leaves the
            // other entries as they are.
            operation.Parameters.Add(new MShOperationParameterDefinition
            {
                Name = "dicCode",
                ParameterType = MShOperationParameterType.String,
                IsRequired = true,
                AiRequirement = "FACTUAL_REQUIRED",
                AiSource = "target_spec -> user_prompt -> Area dictionary facts",
                AiIfMissing = "Разрешить точный code справочника; не придумывать.",
                Description = "Код справочника, чей признак меняется."
            });
            // Typed Boolean because it is the new value written to IsAggregate[dicCode].
            operation.Parameters.Add(new MShOperationParameterDefinition
            {
                Name = "isAggregateValue",
                ParameterType = MShOperationParameterType.Boolean,
                IsRequired = true,
                AiRequirement = "REQUIRED",
                AiSource = "target_spec -> user_prompt",
                Description = "Новое значение IsAggregate[dicCode]."
            });
            return operation;
        }

        /// <summary>
        /// Builds the delete operation for a given gnType. The display name uses the genitive form
        /// of the type name, while the description uses the plain name.
        /// </summary>
        private static MShOperationDefinition BuildDeleteOperationDefinition(MSHGnTypes gnType)
        {
            string typeName = GetGnTypeName(gnType);
            string typeInGenitive = GetGnTypeNameInGenitiveCase(gnType);

            MShOperationDefinition operation = new MShOperationDefinition();
            operation.OperationCode = GetDeleteOperationCode(gnType);
            operation.DisplayName = "Удаление " + typeInGenitive;
            operation.Description = "Удаление объекта типа '" + typeName + "'.";
            // The AI texts require reading the cascade composition first and passing the latest
            // fingerprint; they also forbid using deletion in place of clearing values.
            operation.AiDescription = BuildAiOperationDescription(
                "Удаляет объект типа '" + typeName + "' из структуры модели вместе с зависимыми дочерними объектами, если это предусмотрено каскадным удалением.",
                "Дерево объектов ModelPanel2 и список доступных операций; после удаления интерфейс выбирает допустимый соседний объект.",
                "Удаляемый объект определяется gnCode либо target.objectId.",
                "Объект и каскадно удаляемые элементы исключаются из модели; для операции сохраняются клоны, необходимые для восстановления.",
                "Операция разработчика: выполняется сразу, попадает в несохраненные изменения и может быть отменена до сохранения.",
                "Перед запуском прочитать и показать пользователю состав каскадного удаления. Передать deleteImpactFingerprint из последнего model_get_object; устаревший fingerprint отклоняется. Не удалять системные объекты и не использовать эту операцию как замену очистке значений. gnCode необязателен только при однозначной target.objectId.");
            operation.UseUiInput = false;
            operation.RelatedObjectType = GetObjectTypeKey(gnType);
            operation.RelatedObjectTypeName = typeName;
            operation.RelatedGnType = Convert.ToInt32(gnType);
            // gnType is captured by the closure, so each registered definition runs
            // ExecuteDeleteOperation for its own type.
            operation.Handler = new MShDelegateOperationHandler(context => ExecuteDeleteOperation(context, gnType));

            // Optional: its description says target.objectId is used when the code is not given.
            operation.Parameters.Add(new MShOperationParameterDefinition
            {
                Name = "gnCode",
                ParameterType = MShOperationParameterType.String,
                IsRequired = false,
                Description = "Код удаляемого объекта. Если не задан, используется target.objectId."
            });
            // Combined with IsRequired, IsRequiredForAiOnly marks the fingerprint as mandatory for
            // AI calls. The text ties it to the last model_get_object read, so a stale cascade is
            // rejected.
            operation.Parameters.Add(new MShOperationParameterDefinition
            {
                Name = "deleteImpactFingerprint",
                ParameterType = MShOperationParameterType.String,
                IsRequired = true,
                IsRequiredForAiOnly = true,
                Description = "Точный fingerprint из deleteImpact, полученного последним model_get_object для удаляемого объекта. Защищает от удаления по непрочитанному или устаревшему каскаду."
            });
            return operation;
        }

        /// <summary>
        /// Creates a general value of gnType under an optional parentCode. It returns the new code
        /// and the parent actually recorded.
        /// </summary>
        private static MShOperationResult ExecuteCreateOperation(MShOperationExecutionContext context, MSHGnTypes gnType)
        {
            MShError error;
            string parentCode = GetOptionalString(context.InputData, "parentCode");
            // A non-null validation result is a failure and ends execution before anything is
            // created.
            MShOperationResult parentValidationResult = ValidateCreateOperationParent(context, gnType, parentCode);
            if (parentValidationResult != null)
            {
                return parentValidationResult;
            }
            MSHGeneralObjects general = Globals.ThisAddIn.RepositoryDev.Model.General;
            // A blank or whitespace parentCode is passed as null, so it is never treated as a
            // parent code.
            MShDicValue createdValue = general.GnValueCreate(gnType, out error, string.IsNullOrWhiteSpace(parentCode) ? null : parentCode);

            // An error object with ErrCode 0 counts as success; only a non-zero code produces an
            // error result.
            if (error != null && error.ErrCode != 0)
            {
                return BuildErrorResult(context, error, "Ошибка создания объекта типа '" + GetGnTypeName(gnType) + "'.");
            }

            JObject data = new JObject();
            // A null created value yields a null createdGnCode instead of an exception.
            data["createdGnCode"] = createdValue != null ? createdValue.GetGnCode() : null;
            // Reports the parent from the first hierarchy link when one exists, and otherwise the
            // requested parentCode. For example, a request with an empty parent that GnValueCreate
            // places under P reports P.
            data["parentCode"] = (createdValue != null && createdValue.HierLinks != null && createdValue.HierLinks.Length > 0) ? (JToken)createdValue.HierLinks[0].Item2 : parentCode;
            data["createdGnType"] = Convert.ToInt32(gnType);
            data["createdGnTypeName"] = GetGnTypeName(gnType);
            return MShOperationResult.Ok(string.Empty, data);
        }

        /// <summary>
        /// Moves a general value to newParentCode, optionally before beforeGnCode. It returns the
        /// old and new positions, the changed codes and a restore JSON.
        /// </summary>
        private static MShOperationResult ExecuteMoveOperation(MShOperationExecutionContext context, MSHGnTypes gnType)
        {
            // The target object id takes priority. The gnCode input is used only when that id is
            // null or blank, and a null context is tolerated by passing null InputData.
            string gnCode = context != null && context.Target != null ? context.Target.ObjectId : null;
            if (string.IsNullOrWhiteSpace(gnCode))
            {
                gnCode = GetOptionalString(context != null ? context.InputData : null, "gnCode");
            }

            string newParentCode = GetOptionalString(context != null ? context.InputData : null, "newParentCode");
            string beforeGnCode = GetOptionalString(context != null ? context.InputData : null, "beforeGnCode");
            MShOperationResult targetValidationResult = ValidateMoveOperation(context, gnType, gnCode, newParentCode, beforeGnCode);
            if (targetValidationResult != null)
            {
                return targetValidationResult;
            }

            // Even after validation passes, the code must resolve to a value; otherwise the
            // operation fails without calling MoveGn.
            MShDicValue gnValue = FindGeneralValueByCode(gnCode);
            if (gnValue == null)
            {
                return MShOperationResult.Fail("Не найден перемещаемый объект с кодом '" + gnCode + "'.", "Объект не найден.");
            }

            MSHGeneralObjects general = Globals.ThisAddIn.RepositoryDev.Model.General;
            // The old parent and, for Areas, the next physical area are read before the move,
            // because the move may change both.
            string oldParentCode = (gnValue.HierLinks != null && gnValue.HierLinks.Length > 0) ? gnValue.HierLinks[0].Item2 : null;
            string oldAreaBeforeGnCode = gnType == MSHGnTypes.Area ? GetNextPhysicalAreaCode(gnValue) : null;
            // The snapshot of every value's first hierarchy link must be taken before MoveGn, so
            // that the restore JSON holds the pre-move positions.
            Dictionary<string, JObject> originalHierarchyState = CaptureGeneralHierarchyState(general);
            MShError error;
            // MoveGn reports its outcome both through error and through the list of values it
            // changed.
            List<MShDicValue> changedValues = general.MoveGn(gnCode, newParentCode, out error, beforeGnCode);

            if (error != null && error.ErrCode != 0)
            {
                return BuildErrorResult(context, error, "Ошибка перемещения объекта типа '" + GetGnTypeName(gnType) + "'.");
            }

            // Changed codes are stripped of nulls and blanks and deduplicated case-insensitively.
            // For example, values A, a, null and B give [A, B].
            List<string> changedGnCodes = changedValues == null
                ? new List<string>()
                : changedValues
                    .Where(value => value != null && !string.IsNullOrWhiteSpace(value.ValCode))
                    .Select(value => value.ValCode)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            // An empty list with no error is still treated as failure, so a successful result
            // always carries at least one changed code.
            if (changedGnCodes.Count == 0)
            {
                return MShOperationResult.Fail("Метод MoveGn не вернул измененные объекты.", "Не удалось переместить объект.");
            }

            JObject data = new JObject();
            data["movedGnCode"] = gnCode;
            data["movedGnType"] = Convert.ToInt32(gnType);
            data["movedGnTypeName"] = GetGnTypeName(gnType);
            // Blank codes are serialized as JSON null, not as empty strings.
            data["oldParentCode"] = string.IsNullOrWhiteSpace(oldParentCode) ? JValue.CreateNull() : (JToken)oldParentCode;
            data["newParentCode"] = string.IsNullOrWhiteSpace(newParentCode) ? JValue.CreateNull() : (JToken)newParentCode;
            data["beforeGnCode"] = string.IsNullOrWhiteSpace(beforeGnCode) ? JValue.CreateNull() : (JToken)beforeGnCode;
            data["changedGnCodes"] = JArray.FromObject(changedGnCodes);
            // The restore state is built from the pre-move snapshot, limited to the codes MoveGn
            // reported as changed.
            data["gnMoveRestoreJson"] = BuildGnMoveRestoreStateJson(gnCode, changedGnCodes, originalHierarchyState, gnType == MSHGnTypes.Area, oldParentCode, oldAreaBeforeGnCode);
            return MShOperationResult.Ok(string.Empty, data);
        }

        /// <summary>
        /// Returns Area.Item2 for an Area value and null for any other type. An exception thrown
        /// while reading Area is caught and also yields null.
        /// </summary>
        private static string GetNextPhysicalAreaCode(MShDicValue gnValue)
        {
            if (gnValue == null || gnValue.GetGnType() != (int)MSHGnTypes.Area) return null;
            try { return gnValue.Area.Item2; }
            catch { return null; }
        }

        /// <summary>
        /// Produces a case-insensitive map from ValCode to a JSON record of the value's first
        /// hierarchy link (included flag, parent, sort number) and its State. Values without a code
        /// or without links are skipped, a repeated code keeps the later value, and a null general
        /// or Values gives an empty map.
        /// </summary>
        private static Dictionary<string, JObject> CaptureGeneralHierarchyState(MSHGeneralObjects general)
        {
            Dictionary<string, JObject> state = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
            if (general == null || general.Values == null)  return state;
            foreach (MShDicValue value in general.Values)
            {
                if (value == null || string.IsNullOrWhiteSpace(value.ValCode) || value.HierLinks == null || value.HierLinks.Length == 0) continue;
                JObject link = new JObject();
                link["GnCode"] = value.ValCode;
                link["IsIncluded"] = value.HierLinks[0].Item1;
                link["ParentCode"] = value.HierLinks[0].Item2 == null ? JValue.CreateNull() : (JToken)value.HierLinks[0].Item2;
                link["SortNumber"] = value.HierLinks[0].Item3;
                link["State"] = value.State;
                state[value.ValCode] = link;
            }
            return state;
        }

        /// <summary>
        /// Serializes a JSON object with StateType GnMove, the moved code, an optional
        /// area-position block and ChangedGnBefore, which lists the pre-move record of each changed
        /// code.
        /// </summary>
        private static string BuildGnMoveRestoreStateJson(string movedGnCode, IEnumerable<string> changedGnCodes, Dictionary<string, JObject> hierarchyStateBeforeMove, bool isAreaMove, string oldAreaParentCode, string oldAreaBeforeGnCode)
        {
            JObject state = new JObject();
            state["StateType"] = "GnMove";
            state["GnCode"] = movedGnCode;

            // Only Area moves record AreaPhysicalPositionBeforeMove, which pairs the old parent
            // with the area that followed the moved one.
            if (isAreaMove)
            {
                JObject areaState = new JObject();
                areaState["ParentCode"] = string.IsNullOrWhiteSpace(oldAreaParentCode) ? JValue.CreateNull() : (JToken)oldAreaParentCode;
                areaState["BeforeGnCode"] = string.IsNullOrWhiteSpace(oldAreaBeforeGnCode) ? JValue.CreateNull() : (JToken)oldAreaBeforeGnCode;
                state["AreaPhysicalPositionBeforeMove"] = areaState;
            }

            JArray beforeState = new JArray();
            if (changedGnCodes != null && hierarchyStateBeforeMove != null)
            {
                // Codes missing from the snapshot, such as values that had no hierarchy link, are
                // skipped, so ChangedGnBefore can be shorter than changedGnCodes.
                foreach (string gnCode in changedGnCodes)
                {
                    JObject hierarchyState;
                    if (!string.IsNullOrWhiteSpace(gnCode) && hierarchyStateBeforeMove.TryGetValue(gnCode, out hierarchyState) && hierarchyState != null)
                    {
                        // DeepClone puts a copy into the array, so later changes to the snapshot
                        // dictionary's objects do not alter the restore state.
                        beforeState.Add(hierarchyState.DeepClone());
                    }
                }
            }
            state["ChangedGnBefore"] = beforeState;
            // Formatting.None produces single-line JSON, which suits storing it as one string
            // field.
            return state.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Edits a general object's description from the objectDescription JSON. It then syncs the
        /// loaded copies of that object and the update statuses.
        /// </summary>
        private static MShOperationResult ExecuteEditDescriptionOperation(MShOperationExecutionContext context, MSHGnTypes gnType)
        {
            JObject objectDescriptionJson = context.InputData != null ? context.InputData.Value<JObject>("objectDescription") : null;

            if (objectDescriptionJson == null)
            {
                return MShOperationResult.Fail(
                    "Не передан объект objectDescription.",
                    "Некорректные аргументы операции.");
            }

            object general = Globals.ThisAddIn.RepositoryDev.Model.General;
            // Takes the first public instance GnValueEditDescription method returned by GetMethods
            // that has one to three parameters. BuildEditDescriptionInvokeArguments then builds
            // arguments to match that method's parameter list.
            var method = general.GetType().GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                .FirstOrDefault(x =>
                    x.Name == "GnValueEditDescription" &&
                    (
                        x.GetParameters().Length == 3 ||
                        x.GetParameters().Length == 2 ||
                        x.GetParameters().Length == 1
                    ));

            if (method == null)
            {
                return MShOperationResult.Fail(
                    "Метод GnValueEditDescription не найден.",
                    "Операция не может быть выполнена.");
            }

            var methodParameters = method.GetParameters();
            object[] methodArguments = BuildEditDescriptionInvokeArguments(
                methodParameters,
                objectDescriptionJson,
                context,
                gnType);
            // Invoke writes ref and out results back into methodArguments; the status step below
            // reads those same array slots.
            var invokeResult = method.Invoke(general, methodArguments);
            // The return value of the reflected call is turned into an MShError by
            // ConvertToMShError and checked the same way as in the other operations.
            MShError error = ConvertToMShError(invokeResult);

            if (error != null && error.ErrCode != 0)
            {
                return BuildErrorResult(
                    context,
                    error,
                    "Ошибка редактирования описания объекта типа '" + GetGnTypeName(gnType) + "'.");
            }

            // The edited object is looked up again by the objCode from the description, so the
            // loaded copies receive the data as it stands after the edit.
            MShDicValue editedGnValue = FindGeneralValueByCode(GetDescriptionValue(objectDescriptionJson, context, "objCode"));
            SynchronizeLoadedObjectDescription(editedGnValue);
            // Passes the same parameter and argument arrays used in Invoke, so List<MShDicValue>
            // arguments filled by the call are found and marked.
            List<string> loadedObjectCodes = ApplyGeneralObjectUpdateStatusesFromEditDescription(
                general,
                methodParameters,
                methodArguments);

            JObject data = new JObject();
            data["editedGnCode"] = GetDescriptionValue(objectDescriptionJson, context, "objCode");
            data["editedGnType"] = Convert.ToInt32(gnType);
            data["editedGnTypeName"] = GetGnTypeName(gnType);
            // The name and identifier come from the re-read value; if it was not found, both are
            // JSON null.
            data["objectName"] = editedGnValue == null ? JValue.CreateNull() : new JValue(editedGnValue.GetShortName());
            data["objectIdentifier"] = editedGnValue == null ? JValue.CreateNull() : new JValue(editedGnValue.GetGnIdnt());
            // objectUpdateCodes is added only when at least one code was marked.
            if (loadedObjectCodes != null && loadedObjectCodes.Count > 0) data["objectUpdateCodes"] = JArray.FromObject(loadedObjectCodes);
            return MShOperationResult.Ok(string.Empty, data);
        }

        /// <summary>
        /// После прямого редактирования general-объекта нужно синхронизировать
        /// также объект, уже загруженный в Excel-представление (область, лист или справочник).
        /// </summary>
        public static void SynchronizeLoadedObjectDescription(MShDicValue generalValue)
        {
            // Returns without doing anything when there is no value or no development repository
            // to sync with.
            if (generalValue == null || Globals.ThisAddIn == null || Globals.ThisAddIn.RepositoryDev == null)
            {
                return;
            }

            MShObject sourceObject = generalValue.Object;
            MShFullModel model = Globals.ThisAddIn.RepositoryDev;
            // The gn type decides which loaded collection is searched: the areas of sheets, the
            // sheets themselves, or the model dictionaries.
            MSHGnTypes gnType = (MSHGnTypes)generalValue.GetGnType();

            if (gnType == MSHGnTypes.Area || gnType == MSHGnTypes.TableData)
            {
                // Scans every area of every loaded sheet for a case-insensitive ObjCode match with
                // ValCode and takes the first one found.
                MShArea loadedArea = (from pair in model.Sheets
                                      where pair.Value.Item1 != null && pair.Value.Item1.Areas != null
                                      from area in pair.Value.Item1.Areas
                                      where area != null && string.Equals(area.ObjCode, generalValue.ValCode, StringComparison.OrdinalIgnoreCase)
                                      select area).FirstOrDefault();

                ApplyDescriptionToLoadedObject(loadedArea, sourceObject);
                // For TableData, the general value also gets a reference to the loaded area when
                // one is found.
                if (gnType == MSHGnTypes.TableData && loadedArea != null)
                {
                    generalValue.TableDataArea = loadedArea;
                }

                return;
            }

            if (gnType == MSHGnTypes.Worksheet || gnType == MSHGnTypes.WorksheetWithDic)
            {
                // Takes the first loaded sheet whose ObjCode matches ValCode case-insensitively.
                MShSheet loadedSheet = (from pair in model.Sheets
                                        where pair.Value.Item1 != null
                                        select pair.Value.Item1).FirstOrDefault(sheet => string.Equals(sheet.ObjCode, generalValue.ValCode, StringComparison.OrdinalIgnoreCase));

                ApplyDescriptionToLoadedObject(loadedSheet, sourceObject);
                return;
            }

            if (gnType == MSHGnTypes.UserDictionary && model.Model != null && model.Model.Dictionaries != null)
            {
                MShDictionary loadedDictionary;
                // Looks up the dictionary by the ValCode key; when there is no entry, nothing is
                // synced.
                if (model.Model.Dictionaries.TryGetValue(generalValue.ValCode, out loadedDictionary))
                {
                    ApplyDescriptionToLoadedObject(loadedDictionary, sourceObject);
                }
            }
        }

        /// <summary>
        /// Copies the code, the names, the formula identifier, the dic code and the gn type from
        /// source to target. If either is null, the target is left unchanged.
        /// </summary>
        private static void ApplyDescriptionToLoadedObject(MShObject target, MShObject source)
        {
            if (target == null || source == null)
            {
                return;
            }

            target.ObjCode = source.ObjCode;
            target.ObjName = source.ObjName;
            target.ObjFullName = source.ObjFullName;
            target.FormulaIdent = source.FormulaIdent;
            target.DicCode = source.DicCode;
            target.GnType = source.GnType;
        }

        /// <summary>
        /// Collects the distinct value codes from every List&lt;MShDicValue&gt; argument, by-ref
        /// ones included, and marks each as a GeneralObject update. It returns the codes in the
        /// order they were marked.
        /// </summary>
        private static List<string> ApplyGeneralObjectUpdateStatusesFromEditDescription(object general, System.Reflection.ParameterInfo[] parameters, object[] arguments)
        {
            List<string> changedCodes = new List<string>();
            MSHGeneralObjects generalObjects = general as MSHGeneralObjects;
            if (generalObjects == null || parameters == null || arguments == null)
            {
                return changedCodes;
            }

            // The container is created on demand, so SetUpdate always has one to write into.
            if (generalObjects.UpdateStatuses == null)
            {
                generalObjects.UpdateStatuses = new MShUpdateStatuses();
            }

            HashSet<string> added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < parameters.Length && i < arguments.Length; i++)
            {
                Type parameterType = parameters[i].ParameterType;
                // A ref or out parameter reports a by-ref type, so its element type is checked
                // instead.
                Type valueType = parameterType.IsByRef ? parameterType.GetElementType() : parameterType;
                if (valueType == null || !typeof(List<MShDicValue>).IsAssignableFrom(valueType))
                {
                    continue;
                }

                List<MShDicValue> values = arguments[i] as List<MShDicValue>;
                if (values == null)
                {
                    continue;
                }

                foreach (MShDicValue value in values)
                {
                    if (value == null || string.IsNullOrWhiteSpace(value.ValCode))
                    {
                        continue;
                    }

                    // The set is case-insensitive, so a code found in two lists is marked once.
                    // For example, lists [A, B] and [b, C] yield A, B, C.
                    if (!added.Add(value.ValCode))
                    {
                        continue;
                    }

                    generalObjects.UpdateStatuses.SetUpdate(value.ValCode, new[] { MSHUpdateObject.GeneralObject });
                    changedCodes.Add(value.ValCode);
                }
            }

            return changedCodes;
        }
    }
}
