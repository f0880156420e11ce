/*
 * Builds the operation definitions for moving an area dictionary, setting the X and Y axis
 * filters, patching a measure's data format and header indent, and creating, editing, deleting and
 * moving measure formulas, plus a JSON schema for an area's explicit dictionary list. Each builder
 * returns a new MShOperationDefinition that joins an operation code, display texts, an AI
 * description built by BuildAiOperationDescription and typed parameters to the Area object type.
 * Its handler is an MShDelegateOperationHandler whose lambda passes the run-time context to the
 * matching Execute method. The builders share no state, and both filter builders go through one
 * generic builder that differs only by axis flag.
 */
using ElveBex.DraroTro;
using Newtonsoft.Json.Linq;
using System;

namespace ElveBex.GeneralObjects
{
    public static partial class MShGnOperationsRegistrar
    {
        /// <summary>
        /// Returns a new JObject on every call, so a caller may change the schema it gets without
        /// touching any other copy. The schema describes a whole list of dictionary codes, not a
        /// change to one entry.
        /// </summary>
        private static JObject BuildAreaDictionariesAiJsonSchema()
        {
            // The array is capped at 9 items, each a string of at least one character, and
            // uniqueItems forbids a code appearing twice. Order counts, because the description
            // calls the list ordered. A list that leaves out an existing explicit dictionary is
            // not merged back: the description states that the full final list replaces the
            // current one and that its completeness is not checked. The service measures
            // dictionary must stay out of the list.
            return new JObject
            {
                ["type"] = "array",
                ["description"] =
                        "FULL-STATE REPLACE: полный конечный упорядоченный список physical " +
                        "GnCode/Object.ObjectId только ЯВНЫХ MShArea.Dictionaries. Все existing explicit " +
                        "dictionaries, которые должны сохраниться, должны присутствовать. Служебный " +
                        "measures dictionary сюда не включается. Runtime не merge-ит массив и не " +
                        "semantic-проверяет его полноту.",
                ["maxItems"] = 9,
                ["items"] = new JObject
                {
                    ["type"] = "string",
                    ["minLength"] = 1,
                    ["description"] = "ValCode существующего системного или пользовательского справочника, доступного для этой области."
                },
                ["uniqueItems"] = true
            };
        }

        /// <summary>
        /// Defines the move-only dictionary operation, which changes where an existing explicit
        /// dictionary sits on the X or Y axis but never adds or removes one. Its single parameter
        /// is an object shaped like a (bool, string, string) tuple, which the handler lambda passes
        /// on untouched inside the context to ExecuteMoveAreaDictionaryOperation.
        /// </summary>
        private static MShOperationDefinition BuildMoveAreaDictionaryOperationDefinition()
        {
            // The six BuildAiOperationDescription arguments follow the same order in every call in
            // this file: purpose, UI location, target and inputs, resulting effect, undo note and
            // constraints. Here the last one tells the model that a dicCode not already in the
            // explicit list is rejected as a technical error before MoveDic runs, and that adding
            // or removing dictionaries belongs to a separate operation. UseUiInput is false, as in
            // every definition here.
            return new MShOperationDefinition
            {
                OperationCode = GetMoveAreaDictionaryOperationCode(),
                DisplayName = "Перемещение справочника",
                Description = "MOVE-ONLY: перемещает уже входящий в explicit MShArea.Dictionaries справочник между осями или внутри оси; состав не изменяет.",
                AiDescription = BuildAiOperationDescription(
                    "MOVE-ONLY: переносит уже входящий в explicit MShArea.Dictionaries справочник между осями X/Y либо меняет его место; никогда не добавляет отсутствующий справочник.",
                    "Вкладка области данных, списки справочников осей X и Y.",
                    "Область данных или табличные данные из target.objectId; описание переноса передается как areaDictionaryMove.",
                    "Справочник dicCode размещается на оси Item1=isX после afterDicCode либо в начале/конце согласно логике MShArea.MoveDic. Перенос на другую ось запрещен, если на ней уже 5 измерений.",
                    "Операция разработчика: выполняется сразу, фиксируется в несохраненных изменениях и может быть отменена.",
                    "Передать areaDictionaryMove: Item1=isX, Item2=dicCode, Item3=afterDicCode|null. Item2 обязан уже входить в explicit MShArea.Dictionaries; иначе wrapper возвращает техническую ошибку и НЕ вызывает MShArea.MoveDic. Добавление/удаление состава выполняется только GnDefineAreaDictionaries_9. На целевой оси максимум 5 измерений с учетом service measures dictionary."),
                UseUiInput = false,
                RelatedObjectType = GetObjectTypeKey(MSHGnTypes.Area),
                RelatedObjectTypeName = GetGnTypeName(MSHGnTypes.Area),
                RelatedGnType = Convert.ToInt32(MSHGnTypes.Area),
                Handler = new MShDelegateOperationHandler(context => ExecuteMoveAreaDictionaryOperation(context)),
                Parameters =
                {
                    new MShOperationParameterDefinition
                    {
                        // The schema sets additionalProperties to false and requires only Item1
                        // and Item2, so an object carrying any other key is invalid. Item3 may be
                        // omitted or null. The schema cannot check the limit of 5 dimensions on
                        // the target axis, which counts the measures dictionary, so that limit is
                        // stated only in the texts. For example, {"Item1": true, "Item2": "A",
                        // "Item3": null} moves dictionary A to the start of axis X.
                        Name = "areaDictionaryMove",
                        ParameterType = MShOperationParameterType.Object,
                        IsRequired = true,
                        Description = "Структура (bool, string, string), где Item1 - признак оси X, Item2 - код справочника, Item3 - код справочника, после которого нужно вставить строку. На целевой оси после операции должно быть не более 5 измерений, включая показатели.",
                        JsonSchema = new JObject
                        {
                            ["type"] = "object",
                            ["additionalProperties"] = false,
                            ["required"] = new JArray("Item1", "Item2"),
                            ["properties"] = new JObject
                            {
                                ["Item1"] = new JObject
                                {
                                    ["type"] = "boolean",
                                    ["description"] = "true = горизонтальная ось X; false = вертикальная ось Y."
                                },
                                ["Item2"] = new JObject
                                {
                                    ["type"] = "string",
                                    ["minLength"] = 1,
                                    ["description"] = "ValCode справочника, уже входящего в область."
                                },
                                ["Item3"] = new JObject
                                {
                                    ["type"] = new JArray("string", "null"),
                                    ["description"] = "ValCode справочника целевой оси, после которого вставить переносимый справочник; null = начало оси."
                                }
                            }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Defines the X-axis filter operation by passing its own code and texts to
        /// BuildSetAreaFilterOperationDefinition with isHorizontal set to true. Apart from code,
        /// texts and that flag, the definition is the same as the vertical one.
        /// </summary>
        private static MShOperationDefinition BuildSetAreaHorizontalFilterOperationDefinition()
        {
            // The AI description warns that without an argument the UI falls back to
            // AxisFilterForm, so a model must always send the expression, because it cannot use
            // interactive input.
            return BuildSetAreaFilterOperationDefinition(
                GetSetAreaHorizontalFilterOperationCode(),
                "Установка фильтра по горизонтали",
                "Открывает AxisFilterForm и изменяет MSHArea.AxisXFilterExpression.",
                BuildAiOperationDescription(
                    "Задает фильтр горизонтальной оси области: он ограничивает элементы, выводимые по оси X.",
                    "Вкладка области данных, AxisFilterForm для горизонтальной оси.",
                    "Область данных или табличные данные из target.objectId; выражение передается в axisFilterExpression.",
                    "MShArea.AxisXFilterExpression заменяется, и область отображает данные с новым ограничением по оси X.",
                    "Операция разработчика: выполняется сразу, попадает в несохраненные изменения и может быть отменена.",
                    "Передать корректный MShFilterExpression, согласованный со справочниками оси X. Без аргумента в UI открывается AxisFilterForm; ИИ не должен рассчитывать на интерактивный ввод."),
                isHorizontal: true);
        }

        /// <summary>
        /// Mirror of the horizontal builder for axis Y. It passes isHorizontal false, so the shared
        /// handler works on AxisYFilterExpression instead of the X filter.
        /// </summary>
        private static MShOperationDefinition BuildSetAreaVerticalFilterOperationDefinition()
        {
            // The texts differ from the horizontal call only in naming axis Y. If one of them is
            // edited, keep them parallel, since both describe the same shared builder.
            return BuildSetAreaFilterOperationDefinition(
                GetSetAreaVerticalFilterOperationCode(),
                "Установка фильтра по вертикали",
                "Открывает AxisFilterForm и изменяет MSHArea.AxisYFilterExpression.",
                BuildAiOperationDescription(
                    "Задает фильтр вертикальной оси области: он ограничивает элементы, выводимые по оси Y.",
                    "Вкладка области данных, AxisFilterForm для вертикальной оси.",
                    "Область данных или табличные данные из target.objectId; выражение передается в axisFilterExpression.",
                    "MShArea.AxisYFilterExpression заменяется, и область отображает данные с новым ограничением по оси Y.",
                    "Операция разработчика: выполняется сразу, попадает в несохраненные изменения и может быть отменена.",
                    "Передать корректный MShFilterExpression, согласованный со справочниками оси Y. Без аргумента в UI открывается AxisFilterForm; ИИ не должен рассчитывать на интерактивный ввод."),
                isHorizontal: false);
        }

        /// <summary>
        /// Shared builder for both axis filter operations. The lambda captures isHorizontal, so
        /// each returned definition carries a handler fixed to one axis and calls
        /// ExecuteSetAreaFilterOperation with the context and that flag. The AI state semantics are
        /// full replace: the passed expression becomes the whole filter of that axis and is never
        /// merged with the existing one.
        /// </summary>
        private static MShOperationDefinition BuildSetAreaFilterOperationDefinition(
            string operationCode,
            string displayName,
            string description,
            string aiDescription,
            bool isHorizontal)
        {
            // axisFilterExpression is optional for general callers but required for the AI,
            // through IsRequiredForAiOnly and an AiRequirement of REQUIRED. This keeps the UI path
            // that opens AxisFilterForm while stopping an AI call that leaves the field out.
            return new MShOperationDefinition
            {
                OperationCode = operationCode,
                DisplayName = displayName,
                Description = description,
                AiDescription = aiDescription,
                UseUiInput = false,
                RelatedObjectType = GetObjectTypeKey(MSHGnTypes.Area),
                RelatedObjectTypeName = GetGnTypeName(MSHGnTypes.Area),
                RelatedGnType = Convert.ToInt32(MSHGnTypes.Area),
                Handler = new MShDelegateOperationHandler(context => ExecuteSetAreaFilterOperation(context, isHorizontal)),
                AiStateSemantics = "FULL_REPLACE",
                AiMissingFieldPolicy = "Для AI axisFilterExpression должен быть передан явно: object полностью заменяет фильтр выбранной оси; explicit null очищает существующий фильтр. UI fallback недоступен.",
                Parameters =
                {
                    new MShOperationParameterDefinition
                    {
                        // Three input states are distinguished. An object replaces the axis
                        // filter, an explicit JSON null clears it, and an omitted field is invalid
                        // for the AI. Code that reads this parameter must therefore tell a missing
                        // key apart from a null value. The schema comes from
                        // BuildFilterExpressionAiJsonSchema, so both axes validate against the
                        // same expression shape.
                        Name = "axisFilterExpression",
                        ParameterType = MShOperationParameterType.Object,
                        IsRequired = false,
                        IsRequiredForAiOnly = true,
                        AiRequirement = "REQUIRED",
                        AiSource = "target_spec -> user_prompt -> filter methodology -> factual dictionary identities",
                        AiIfMissing = "Для AI операция невалидна: интерактивный AxisFilterForm недоступен. Не путать omitted field с explicit null.",
                        AiExplicitNullSemantics = "CLEAR: explicit null удаляет/очищает существующий фильтр выбранной оси.",
                        Description = "Полный MShFilterExpression, который заменит фильтр оси; explicit null очищает фильтр. UI может собрать выражение интерактивно, AI обязан передать object или explicit null явно.",
                        JsonSchema = BuildFilterExpressionAiJsonSchema()
                    }
                }
            };
        }

        /// <summary>
        /// Defines the per-measure data-format operation. Its state semantics are PATCH, so a
        /// partial measDataFormat object changes only the fields it names, and the description says
        /// the remaining fields of the current format are kept. Both parameters are required, and
        /// the handler passes the context to ExecuteDefineAreaMeasureDataFormatOperation.
        /// </summary>
        private static MShOperationDefinition BuildDefineAreaMeasureDataFormatOperationDefinition()
        {
            // The AI text sets where this format layer applies: after the area FormatParameters
            // and before AxisFormatRules. It hits rows when the MEASURES slice is horizontal and
            // columns when it is vertical. It also warns that changing the format does not convert
            // the stored data.
            return new MShOperationDefinition
            {
                OperationCode = GetDefineAreaMeasureDataFormatOperationCode(),
                DisplayName = "Определение формата данных для переменной",
                Description = "PATCH формата данных выбранной переменной области данных через MShArea.SetMeasDataFormat.",
                AiStateSemantics = "PATCH",
                AiMissingFieldPolicy = "measDataFormat является PATCH: Runtime сохраняет непереданные поля текущего формата; measIdnt должен быть фактической identity существующей переменной.",
                AiDescription = BuildAiOperationDescription(
                    "Устанавливает формат данных конкретной переменной Area/TableData. Если срез MEASURES расположен по горизонтали, формат применяется ко всем данным соответствующих переменной строк; если по вертикали — ко всем данным соответствующих столбцов.",
                    "Вкладка области данных, выбор переменной в MeasuresStrListView и редактор ее формата.",
                    "Область данных или табличные данные из target.objectId и переменная measIdnt.",
                    "Через SetMeasDataFormat сохраняется measDataFormat; формат применяется ко всем данным строк/столбцов выбранной переменной согласно фактическому положению среза MEASURES.",
                    "Операция разработчика: выполняется сразу, попадает в несохраненные изменения и имеет откат.",
                    "measIdnt должен существовать в MeasuresValues. Ориентация едина для форматирования: MEASURES horizontal -> строки, MEASURES vertical -> столбцы. Передай только изменяемые поля MShMeasDataFormat; Runtime сохранит остальные. Этот слой применяется после Area FormatParameters и до AxisFormatRules. Изменение формата не преобразует сами данные."),
                UseUiInput = false,
                RelatedObjectType = GetObjectTypeKey(MSHGnTypes.Area),
                RelatedObjectTypeName = GetGnTypeName(MSHGnTypes.Area),
                RelatedGnType = Convert.ToInt32(MSHGnTypes.Area),
                Handler = new MShDelegateOperationHandler(context => ExecuteDefineAreaMeasureDataFormatOperation(context)),
                Parameters =
                {
                    new MShOperationParameterDefinition
                    {
                        // measIdnt is a plain string with no JsonSchema, so its match to an
                        // existing measure in MeasuresValues cannot be checked at the schema
                        // level. Only the handler can reject an unknown identity.
                        Name = "measIdnt",
                        ParameterType = MShOperationParameterType.String,
                        IsRequired = true,
                        Description = "Идентификатор переменной из FormMeasuresListView."
                    },
                    new MShOperationParameterDefinition
                    {
                        Name = "measDataFormat",
                        ParameterType = MShOperationParameterType.Object,
                        IsRequired = true,
                        Description = "PATCH MShMeasDataFormat по контракту DataFormat UI.",
                        JsonSchema = BuildMeasureDataFormatAiJsonSchema()
                    }
                }
            };
        }

        /// <summary>
        /// Defines the operation that sets the indent of one measure's header from the left edge.
        /// It takes two required parameters, measIdnt and the integer headLevel, and its handler
        /// passes the context to ExecuteSetAreaMeasureHeaderLevelOperation. It sets no
        /// AiStateSemantics or AiMissingFieldPolicy, unlike the format and formula definitions.
        /// </summary>
        private static MShOperationDefinition BuildSetAreaMeasureHeaderLevelOperationDefinition()
        {
            // The constraints text marks this as a layout setting only: it leaves the measure's
            // formula, values and data format unchanged. It asks for a valid non-negative
            // headLevel.
            return new MShOperationDefinition
            {
                OperationCode = GetSetAreaMeasureHeaderLevelOperationCode(),
                DisplayName = "Установка отступа в заголовке переменной",
                Description = "Изменяет отступ в заголовке выбранной переменной области данных через MShArea.SetMeasHeadLevel.",
                AiDescription = BuildAiOperationDescription(
                    "Устанавливает отступ заголовка одной переменной от левого края.",
                    "Вкладка области данных, список переменных MeasuresStrListView.",
                    "Область данных или табличные данные из target.objectId и переменная measIdnt.",
                    "Через SetMeasHeadLevel меняется отступ заголовка выбранной переменной от левого края.",
                    "Операция разработчика: выполняется сразу, остается в несохраненных изменениях и поддерживает откат.",
                    "headLevel должен быть допустимым неотрицательным значением отступа. Это параметр размещения заголовка, а не механизм форматирования данных; операция не меняет формулу, значения или формат данных переменной."),
                UseUiInput = false,
                RelatedObjectType = GetObjectTypeKey(MSHGnTypes.Area),
                RelatedObjectTypeName = GetGnTypeName(MSHGnTypes.Area),
                RelatedGnType = Convert.ToInt32(MSHGnTypes.Area),
                Handler = new MShDelegateOperationHandler(context => ExecuteSetAreaMeasureHeaderLevelOperation(context)),
                Parameters =
                {
                    new MShOperationParameterDefinition
                    {
                        // headLevel has no JsonSchema, so a negative value is not rejected at the
                        // schema level even though the AI text asks for a non-negative one. Only
                        // the integer type is declared.
                        Name = "measIdnt",
                        ParameterType = MShOperationParameterType.String,
                        IsRequired = true,
                        Description = "Идентификатор переменной из FormMeasuresListView."
                    },
                    new MShOperationParameterDefinition
                    {
                        Name = "headLevel",
                        ParameterType = MShOperationParameterType.Integer,
                        IsRequired = true,
                        Description = "Уровень отступа в заголовке переменной."
                    }
                }
            };
        }

        /// <summary>
        /// Defines formula creation with CREATE semantics. The description states that the call is
        /// SetMeasureFormula(measIdnt, -1, -1, formula, comments, iExtHeader), so the new row goes
        /// after all existing formulas with a new SessionUniqueKey and the existing rows are left
        /// as they are. Its handler passes the context to ExecuteCreateAreaMeasureFormulaOperation.
        /// </summary>
        private static MShOperationDefinition BuildCreateAreaMeasureFormulaOperationDefinition()
        {
            // The AI rules separate calculated and constant content: an Excel expression starts
            // with =, while a constant number or text is passed without it. For example, "=A*2" is
            // computed, but "100" is stored as a constant. References inside the expression must
            // be exact measure identities.
            return new MShOperationDefinition
            {
                OperationCode = GetCreateAreaMeasureFormulaOperationCode(),
                DisplayName = "Создание формулы",
                Description = "Создает формулу выбранной переменной области данных через MShArea.SetMeasureFormula(measIdnt, -1, -1, formula, comments, iExtHeader).",
                AiStateSemantics = "CREATE",
                AiMissingFieldPolicy = "measIdnt и formula обязательны. comments необязателен и по умолчанию null. iExtHeader необязателен и по умолчанию -1.",
                AiDescription = BuildAiOperationDescription(
                    "Добавляет новую формулу для выбранной переменной области данных. Формула определяет способ расчета показателя, а не переносит или форматирует его.",
                    "Вкладка «Формулы» области данных: выбранная переменная в MeasuresStrListView и таблица FormulasDataGridView.",
                    "Область данных или табличные данные из target.objectId и существующая переменная measIdnt.",
                    "После всех существующих формул добавляется следующая строка formula с новым SessionUniqueKey; существующие строки не изменяются.",
                    "Операция разработчика: выполняется сразу, попадает в несохраненные изменения и может быть отменена.",
                    "formula обязателен. Расчетное Excel-выражение должно начинаться с =; постоянное число или текст может передаваться без =. Ссылки — точные measureIdnt. comments можно не передавать: тогда комментария нет. iExtHeader можно не передавать: Runtime использует -1, что означает отсутствие внешнего заголовка."),
                UseUiInput = false,
                RelatedObjectType = GetObjectTypeKey(MSHGnTypes.Area),
                RelatedObjectTypeName = GetGnTypeName(MSHGnTypes.Area),
                RelatedGnType = Convert.ToInt32(MSHGnTypes.Area),
                Handler = new MShDelegateOperationHandler(context => ExecuteCreateAreaMeasureFormulaOperation(context)),
                Parameters =
                {
                    new MShOperationParameterDefinition
                    {
                        // measIdnt and formula are required. comments defaults to null and
                        // iExtHeader defaults to -1, meaning no external header. Only iExtHeader
                        // carries a DefaultValue, stored as a 64-bit JValue of -1. comments has a
                        // schema allowing string or null, so null is a valid value and is read as
                        // no comment.
                        Name = "measIdnt",
                        ParameterType = MShOperationParameterType.String,
                        IsRequired = true,
                        AiRequirement = "REQUIRED",
                        AiSource = "target_spec -> user_prompt -> known Area measure identity",
                        AiIfMissing = "Нельзя придумывать identity существующей переменной; получить фактический measureIdnt.",
                        Description = "Точный идентификатор существующей переменной MShDicValue.GetMeasIdnt()."
                    },
                    new MShOperationParameterDefinition
                    {
                        Name = "formula",
                        ParameterType = MShOperationParameterType.String,
                        IsRequired = true,
                        AiRequirement = "REQUIRED",
                        AiSource = "target_spec -> user_prompt",
                        AiIfMissing = "Операцию нельзя сформировать без текста новой формулы.",
                        Description = "Полный текст заполнения ячеек: расчетное Excel-выражение начинается с =; постоянное число или текст задается без =; HIERARCHY или ИЕРАРХИЯ задается своей специальной конструкцией."
                    },
                    new MShOperationParameterDefinition
                    {
                        Name = "comments",
                        ParameterType = MShOperationParameterType.String,
                        IsRequired = false,
                        AiRequirement = "OPTIONAL_DEFAULT",
                        AiSource = "target_spec -> user_prompt",
                        AiIfMissing = "Использовать null.",
                        AiExplicitNullSemantics = "Комментарий отсутствует.",
                        Description = "Комментарий формулы; null означает отсутствие комментария.",
                        JsonSchema = new JObject
                        {
                            ["type"] = new JArray("string", "null")
                        }
                    },
                    new MShOperationParameterDefinition
                    {
                        Name = "iExtHeader",
                        ParameterType = MShOperationParameterType.Integer,
                        IsRequired = false,
                        AiRequirement = "OPTIONAL_DEFAULT",
                        AiSource = "target_spec -> user_prompt",
                        AiIfMissing = "Использовать -1.",
                        Description = "Индекс внешнего заголовка; -1 означает отсутствие внешнего заголовка.",
                        DefaultValue = new JValue(-1L)
                    }
                }
            };
        }

        /// <summary>
        /// Defines the PATCH edit of one existing formula row, found by measIdnt and
        /// sessionUniqueKey. iList is only a hint, and the text states that the current index is
        /// looked up from the key. formula, comments and iExtHeader are all optional and keep their
        /// current values when left out, and the row keeps its position. Its handler passes the
        /// context to ExecuteEditAreaMeasureFormulaOperation.
        /// </summary>
        private static MShOperationDefinition BuildEditAreaMeasureFormulaOperationDefinition()
        {
            // The constraints text tells the model that an edit sending none of formula, comments
            // or iExtHeader is not needed. This keeps empty patches out of the unsaved-change and
            // undo history.
            return new MShOperationDefinition
            {
                OperationCode = GetEditAreaMeasureFormulaOperationCode(),
                DisplayName = "Редактирование формулы",
                Description = "Редактирует существующую строку формулы выбранной переменной через MShArea.SetMeasureFormula.",
                AiStateSemantics = "PATCH",
                AiMissingFieldPolicy = "sessionUniqueKey определяет строку; iList Runtime выводит из sessionUniqueKey. formula, comments и iExtHeader — PATCH: непереданные поля сохраняются. Явный comments=null очищает комментарий.",
                AiDescription = BuildAiOperationDescription(
                    "PATCH существующей строки формулы: изменяет только переданные formula, comments и/или iExtHeader.",
                    "Вкладка «Формулы» области данных, FormulasDataGridView.",
                    "Область из target.objectId, переменная measIdnt и строка, однозначно определенная sessionUniqueKey.",
                    "Непереданные formula/comments/iExtHeader сохраняют текущие значения; место строки сохраняется.",
                    "Операция разработчика: выполняется сразу, остается в несохраненных изменениях и может быть отменена.",
                    "sessionUniqueKey обязателен. iList не является semantic identity и может быть опущен: Runtime найдет актуальный индекс. Передай только реально изменяемые поля. Если не передано ни одного изменяемого поля, операция не нужна."),
                UseUiInput = false,
                RelatedObjectType = GetObjectTypeKey(MSHGnTypes.Area),
                RelatedObjectTypeName = GetGnTypeName(MSHGnTypes.Area),
                RelatedGnType = Convert.ToInt32(MSHGnTypes.Area),
                Handler = new MShDelegateOperationHandler(context => ExecuteEditAreaMeasureFormulaOperation(context)),
                Parameters =
                {
                    new MShOperationParameterDefinition
                    {
                        // Unlike the create definition, iExtHeader here has no DefaultValue. A
                        // default of -1 would clash with the preserve rule, because -1 is
                        // described as clearing the external header. Only comments has a nullable
                        // schema, so an explicit null clears the comment, while leaving it out
                        // keeps the current one.
                        Name = "measIdnt",
                        ParameterType = MShOperationParameterType.String,
                        IsRequired = true,
                        AiRequirement = "REQUIRED",
                        AiSource = "target_spec -> user_prompt -> known Area measure identity",
                        Description = "Точный идентификатор существующей переменной."
                    },
                    new MShOperationParameterDefinition
                    {
                        Name = "iList",
                        ParameterType = MShOperationParameterType.Integer,
                        IsRequired = false,
                        AiRequirement = "RUNTIME_IDENTITY",
                        AiSource = "Runtime",
                        AiIfMissing = "Runtime находит текущий индекс по measIdnt + sessionUniqueKey.",
                        AiOmitEffect = "Не влияет на semantic результат.",
                        Description = "Технический текущий индекс строки; ИИ может не передавать."
                    },
                    new MShOperationParameterDefinition
                    {
                        Name = "sessionUniqueKey",
                        ParameterType = MShOperationParameterType.Integer,
                        IsRequired = true,
                        AiRequirement = "FACTUAL_REQUIRED",
                        AiSource = "live formula state / target facts",
                        AiIfMissing = "Получить фактический SessionUniqueKey существующей строки; не придумывать.",
                        Description = "Устойчивая identity строки формулы в текущей сессии."
                    },
                    new MShOperationParameterDefinition
                    {
                        Name = "formula",
                        ParameterType = MShOperationParameterType.String,
                        IsRequired = false,
                        AiRequirement = "OPTIONAL_PRESERVE",
                        AiSource = "target_spec -> user_prompt",
                        AiIfMissing = "Сохранить текущий текст формулы.",
                        AiOmitEffect = "PRESERVE",
                        Description = "Новый текст формулы. Передавать только если текст требуется изменить."
                    },
                    new MShOperationParameterDefinition
                    {
                        Name = "comments",
                        ParameterType = MShOperationParameterType.String,
                        IsRequired = false,
                        AiRequirement = "OPTIONAL_PRESERVE",
                        AiSource = "target_spec -> user_prompt",
                        AiIfMissing = "Сохранить текущий комментарий.",
                        AiOmitEffect = "PRESERVE",
                        AiExplicitNullSemantics = "Очистить комментарий.",
                        Description = "Новый комментарий; отсутствие поля сохраняет текущий, null очищает.",
                        JsonSchema = new JObject
                        {
                            ["type"] = new JArray("string", "null")
                        }
                    },
                    new MShOperationParameterDefinition
                    {
                        Name = "iExtHeader",
                        ParameterType = MShOperationParameterType.Integer,
                        IsRequired = false,
                        AiRequirement = "OPTIONAL_PRESERVE",
                        AiSource = "target_spec -> user_prompt",
                        AiIfMissing = "Сохранить текущий внешний заголовок.",
                        AiOmitEffect = "PRESERVE",
                        Description = "Новый индекс внешнего заголовка; -1 означает очистить внешний заголовок."
                    }
                }
            };
        }

        /// <summary>
        /// Defines deletion of one formula row, found by measIdnt and sessionUniqueKey, and leaves
        /// the measure itself in place. The effect text says a full snapshot is kept so the
        /// deletion can be undone. Its handler passes the context to
        /// ExecuteDeleteAreaMeasureFormulaOperation.
        /// </summary>
        private static MShOperationDefinition BuildDeleteAreaMeasureFormulaOperationDefinition()
        {
            // The constraints text repeats that iList must not serve as identity. Row indexes
            // change after another formula is inserted, deleted or moved, while sessionUniqueKey
            // stays fixed for the row during the session.
            return new MShOperationDefinition
            {
                OperationCode = GetDeleteAreaMeasureFormulaOperationCode(),
                DisplayName = "Удаление формулы",
                Description = "Удаляет формулу выбранной переменной области данных по measIdnt + sessionUniqueKey.",
                AiStateSemantics = "DELETE",
                AiMissingFieldPolicy = "sessionUniqueKey — factual identity строки. iList технический и Runtime определяет его по sessionUniqueKey.",
                AiDescription = BuildAiOperationDescription(
                    "Удаляет одну существующую строку формулы, не удаляя переменную.",
                    "Вкладка «Формулы» области данных, FormulasDataGridView.",
                    "Область из target.objectId, переменная measIdnt и строка, однозначно заданная sessionUniqueKey.",
                    "Строка исключается из списка; Runtime сохраняет полный снимок для отката.",
                    "Операция разработчика: выполняется сразу и может быть отменена.",
                    "Не используй iList как semantic identity. Передай фактический sessionUniqueKey; Runtime сам найдет актуальный индекс строки."),
                UseUiInput = false,
                RelatedObjectType = GetObjectTypeKey(MSHGnTypes.Area),
                RelatedObjectTypeName = GetGnTypeName(MSHGnTypes.Area),
                RelatedGnType = Convert.ToInt32(MSHGnTypes.Area),
                Handler = new MShDelegateOperationHandler(context => ExecuteDeleteAreaMeasureFormulaOperation(context)),
                Parameters =
                {
                    new MShOperationParameterDefinition
                    {
                        // Unlike the create and edit definitions, measIdnt sets no AiSource here,
                        // and iList sets no AiOmitEffect. The required set is still measIdnt plus
                        // sessionUniqueKey.
                        Name = "measIdnt",
                        ParameterType = MShOperationParameterType.String,
                        IsRequired = true,
                        AiRequirement = "REQUIRED",
                        Description = "Точный идентификатор существующей переменной."
                    },
                    new MShOperationParameterDefinition
                    {
                        Name = "iList",
                        ParameterType = MShOperationParameterType.Integer,
                        IsRequired = false,
                        AiRequirement = "RUNTIME_IDENTITY",
                        AiSource = "Runtime",
                        AiIfMissing = "Runtime находит индекс по measIdnt + sessionUniqueKey.",
                        Description = "Технический индекс; ИИ может не передавать."
                    },
                    new MShOperationParameterDefinition
                    {
                        Name = "sessionUniqueKey",
                        ParameterType = MShOperationParameterType.Integer,
                        IsRequired = true,
                        AiRequirement = "FACTUAL_REQUIRED",
                        AiSource = "live formula state",
                        AiIfMissing = "Получить фактический SessionUniqueKey; не придумывать.",
                        Description = "Устойчивая identity удаляемой строки."
                    }
                }
            };
        }

        /// <summary>
        /// Defines reordering of one formula row. The row is found by measIdnt and sessionUniqueKey
        /// and placed at iNewList, and its content is left unchanged. Its handler passes the
        /// context to ExecuteMoveAreaMeasureFormulaOperation.
        /// </summary>
        private static MShOperationDefinition BuildMoveAreaMeasureFormulaOperationDefinition()
        {
            // A negative iNewList means the end of the list. For example, iNewList = -1 on a list
            // of four rows makes the moved row the fourth, that is, the last one.
            return new MShOperationDefinition
            {
                OperationCode = GetMoveAreaMeasureFormulaOperationCode(),
                DisplayName = "Перемещение формулы",
                Description = "Перемещает формулу выбранной переменной по sessionUniqueKey на позицию iNewList.",
                AiStateSemantics = "MOVE",
                AiMissingFieldPolicy = "sessionUniqueKey и iNewList обязательны; iList Runtime определяет по sessionUniqueKey.",
                AiDescription = BuildAiOperationDescription(
                    "Меняет только порядок существующей строки формулы.",
                    "Вкладка «Формулы» области данных, FormulasDataGridView.",
                    "Область из target.objectId, переменная measIdnt и строка по sessionUniqueKey.",
                    "Содержание формулы не изменяется; меняется только позиция.",
                    "Операция разработчика: выполняется сразу и имеет откат.",
                    "sessionUniqueKey — устойчивая factual identity. iList не передавай без необходимости: Runtime вычисляет текущий индекс. iNewList задает конечную позицию; отрицательное значение означает конец списка."),
                UseUiInput = false,
                RelatedObjectType = GetObjectTypeKey(MSHGnTypes.Area),
                RelatedObjectTypeName = GetGnTypeName(MSHGnTypes.Area),
                RelatedGnType = Convert.ToInt32(MSHGnTypes.Area),
                Handler = new MShDelegateOperationHandler(context => ExecuteMoveAreaMeasureFormulaOperation(context)),
                Parameters =
                {
                    new MShOperationParameterDefinition
                    {
                        // iNewList is the only required integer besides sessionUniqueKey. No
                        // schema bounds it, so an index past the end is not rejected at the schema
                        // level. iList stays optional, as in the edit and delete definitions.
                        Name = "measIdnt",
                        ParameterType = MShOperationParameterType.String,
                        IsRequired = true,
                        AiRequirement = "REQUIRED",
                        Description = "Точный идентификатор существующей переменной."
                    },
                    new MShOperationParameterDefinition
                    {
                        Name = "iList",
                        ParameterType = MShOperationParameterType.Integer,
                        IsRequired = false,
                        AiRequirement = "RUNTIME_IDENTITY",
                        AiSource = "Runtime",
                        AiIfMissing = "Runtime находит индекс по measIdnt + sessionUniqueKey.",
                        Description = "Технический текущий индекс; ИИ может не передавать."
                    },
                    new MShOperationParameterDefinition
                    {
                        Name = "sessionUniqueKey",
                        ParameterType = MShOperationParameterType.Integer,
                        IsRequired = true,
                        AiRequirement = "FACTUAL_REQUIRED",
                        AiSource = "live formula state",
                        AiIfMissing = "Получить фактический ключ; не придумывать.",
                        Description = "Устойчивая identity строки формулы."
                    },
                    new MShOperationParameterDefinition
                    {
                        Name = "iNewList",
                        ParameterType = MShOperationParameterType.Integer,
                        IsRequired = true,
                        AiRequirement = "REQUIRED",
                        AiSource = "target_spec -> user_prompt",
                        Description = "Новая позиция; отрицательная — переместить в конец."
                    }
                }
            };
        }
    }
}
