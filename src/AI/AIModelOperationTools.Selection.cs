/*
 * Normalizes and checks operation arguments that the AI produced, before the operation runs.
 * Static normalizers edit the arguments in place: a dictionary or alias create call may only name
 * the configured system parent, edit/load-values calls get gnCode and target reconciled, and a
 * context message about dictionary creation is replaced. ValidateSelectionRulesFromAiCommand walks
 * the argument tree with FindSelectionObjects and hands each selection found to
 * ValidateSelectionObjectFromAi, which loads the real dictionary through operationHost and checks
 * every rule against its hierarchies, attributes, saved selections and values. Fields that do not
 * fit a rule's OperationType are deleted from the rule JSON and their paths are added to the
 * caller's ignoredArguments list. Invalid input throws AIModelOperationValidationException with
 * the field path, the expected form and the offending token.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using ElveBex.GeneralObjects;
using ElveBex.DraroTro;

namespace ElveBex.AI
{
    // Идентификаторы dictionary.hierarchies, dictionary.savedSelections и связанных справочников
    // намеренно живут только внутри кода operation-layer. ИИ обязан передавать их точные,
    // регистрозависимые коды и обязательный числовой ArgInd для RELATION; runtime сверяет commands
    // с фактической структурой конкретного справочника и отклоняет действие до открытия окна.
    public sealed partial class AIModelOperationTools
    {
        /// <summary>
        /// Runs only for the create operations of user dictionaries and dictionary aliases; any
        /// other operation code returns at once. A blank parentCode is dropped so the runtime
        /// assigns the parent itself, and a non-blank one must match the system dictionary code
        /// from settings.
        /// </summary>
        private static void NormalizeDictionaryCreateParent(
            string operationCode,
            JObject operationArguments)
        {
            // Both codes come from the registrar and are compared ignoring case, so "CreateX" and
            // "createx" are treated as the same operation.
            string dictionaryCreateCode = MShGnOperationsRegistrar.GetCreateOperationCode(
                MSHGnTypes.UserDictionary);
            string aliasCreateCode = MShGnOperationsRegistrar.GetCreateOperationCode(
                MSHGnTypes.UserDictionaryAlias);
            if (!string.Equals(operationCode, dictionaryCreateCode, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(operationCode, aliasCreateCode, StringComparison.OrdinalIgnoreCase))
                return;

            JToken parentToken = null;
            // parentCode is read only when the property exists (name matched ignoring case) and is
            // not JSON null. Its underlying value is turned into text, so a numeric 5 becomes "5".
            string parentCode = operationArguments != null &&
                                operationArguments.TryGetValue("parentCode", StringComparison.OrdinalIgnoreCase,
                                                               out parentToken) &&
                                parentToken != null &&
                                parentToken.Type != JTokenType.Null
                ? Convert.ToString(((JValue)parentToken).Value)
                : null;
            // Empty, whitespace or missing parentCode removes the property entirely, so later
            // steps see no parent instead of a blank one.
            if (string.IsNullOrWhiteSpace(parentCode))
            {
                if (operationArguments != null) operationArguments.Remove("parentCode");
                return;
            }

            // When the setting is blank, no check is done and any parentCode passes unchanged.
            // Otherwise a different code, compared ignoring case, is rejected; a matching code is
            // kept as given.
            string systemCode = Properties.Settings.Default.DictionaryCode;
            if (!string.IsNullOrWhiteSpace(systemCode) &&
                !string.Equals(parentCode, systemCode, StringComparison.OrdinalIgnoreCase))
                throw new AIModelOperationValidationException(
                    "parentCode", systemCode, parentToken,
                    "Для создания пользовательского справочника разрешен только системный " +
                    "родитель '" + systemCode + "'. Родителя можно не передавать: runtime назначит " +
                    "его автоматически.");
        }

        /// <summary>
        /// Turns the descriptor's ParentPolicy text into the enum, ignoring case. A null
        /// descriptor, a blank or unparseable value, or the value None all fall back to Required;
        /// Enum.TryParse also accepts a numeric string, so "2" yields whatever member has that
        /// value.
        /// </summary>
        private static MShOperationParentPolicy ParseParentPolicy(AIOperationDescriptor operation)
        {
            MShOperationParentPolicy policy;
            return operation != null && !string.IsNullOrWhiteSpace(operation.ParentPolicy) &&
                   Enum.TryParse(operation.ParentPolicy, true, out policy) &&
                   policy != MShOperationParentPolicy.None
                ? policy
                : MShOperationParentPolicy.Required;
        }

        /// <summary>
        /// Only a message that mentions dictionary creation (the Russian phrase is matched ignoring
        /// case) is swapped for a neutral text saying create operations with the standard system
        /// parent do not need a selected object. Other messages and null or blank ones stay as they
        /// are.
        /// </summary>
        private static void NormalizeModelContextMessage(AIModelContext modelContext)
        {
            if (modelContext == null || string.IsNullOrWhiteSpace(modelContext.Message)) return;
            if (modelContext.Message.IndexOf(
                    "созданию справочника", StringComparison.OrdinalIgnoreCase) >= 0)
                modelContext.Message =
                    "В дереве разработки не выбран объект. Это не мешает операциям создания " +
                    "со стандартным системным родителем; для остальных операций цель или " +
                    "родитель должны быть разрешены явно.";
        }

        /// <summary>
        /// Applies only to the edit-values and load-values operations, and only when both target
        /// and arguments exist. It makes arguments.gnCode and the target agree on one user
        /// dictionary and widens the target to the whole object.
        /// </summary>
        private static void NormalizeDictionaryValuesTarget(
            string operationCode,
            MShOperationTarget target,
            JObject operationArguments)
        {
            bool isEditValues = string.Equals(
                operationCode, MShGnOperationsRegistrar.GetEditValuesOperationCode(),
                StringComparison.OrdinalIgnoreCase);
            bool isLoadValues = string.Equals(
                operationCode, MShGnOperationsRegistrar.GetLoadValuesOperationCode(),
                StringComparison.OrdinalIgnoreCase);
            if (!(isEditValues || isLoadValues) || target == null || operationArguments == null)
                return;

            string dictionaryType = MShGnOperationsRegistrar.GetObjectTypeKey(
                MSHGnTypes.UserDictionary);
            // gnCode is taken from arguments first. Only when it is blank and the target already
            // points at a user dictionary is the target's ObjectId copied back into arguments,
            // e.g. target {ObjectType = dictionary type, ObjectId = "Cities"} with no gnCode gives
            // arguments.gnCode = "Cities".
            string gnCode = operationArguments.Value<string>("gnCode");
            if (string.IsNullOrWhiteSpace(gnCode) &&
                string.Equals(target.ObjectType, dictionaryType, StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(target.ObjectId))
            {
                gnCode = target.ObjectId;
                operationArguments["gnCode"] = gnCode;
            }
            // With neither source available, the call cannot know which dictionary to touch and
            // fails before any window opens.
            if (string.IsNullOrWhiteSpace(gnCode))
                throw new InvalidOperationException(
                    "Для " + operationCode + " должен быть задан arguments.gnCode " +
                    "либо target пользовательского справочника (objectType=8).");

            // The target is overwritten even if it named another object type, so an explicit
            // gnCode wins over the target. The trimmed code goes into the target while arguments
            // keep the untrimmed text.
            target.ObjectType = dictionaryType;
            target.ObjectId = gnCode.Trim();
            target.Scope = MShOperationTargetScope.WholeObject;
        }

        /// <summary>
        /// Проверяет консистентную commands-схему от ИИ для структурного объекта
        /// MSHGnTypes.DictionaryForestSelectionDialog. Загружает фактический MShDictionary и принимает только точные коды:
        /// шаги, иерархии из dictionary.hierarchies, атрибуты из dictionary.attributes, значения справочника,
        /// сохраненные отборы.
        /// </summary>
        private void ValidateSelectionRulesFromAiCommand(
            string operationObjectType,
            JObject operationArguments,
            List<string> ignoredArguments)
        {
            // Only object types listed in SelectionValidationObjectTypes are checked; for others,
            // and for missing arguments, selections pass through without validation.
            if (operationArguments == null ||
                string.IsNullOrWhiteSpace(operationObjectType) ||
                !SelectionValidationObjectTypes.Contains(operationObjectType))
                return;

            // ToList finishes the whole tree walk first, because validation removes properties
            // from rule objects that live inside that same tree and editing it mid-enumeration
            // would break the iterator.
            foreach (AISelectionObjectCandidate candidate in
                     FindSelectionObjects(operationArguments, "arguments", false).ToList())
                ValidateSelectionObjectFromAi(
                    candidate.SelectionObject, candidate.Path, ignoredArguments);
        }

        /// <summary>
        /// Lazy recursive walk that yields JSON objects treated as selections, each with a dotted
        /// path for error messages. An object becomes a candidate only when it sits under a
        /// property accepted by IsExplicitSelectionPropertyName, directly or as an element of an
        /// array there.
        /// </summary>
        private static IEnumerable<AISelectionObjectCandidate> FindSelectionObjects(
            JToken token,
            string path,
            bool explicitSelectionProperty)
        {
            // Missing and JSON-null values yield nothing. Strings, numbers and other scalars also
            // fall through every branch below and yield nothing.
            if (token == null || token.Type == JTokenType.Null)
                yield break;

            JObject obj = token as JObject;
            if (obj != null)
            {
                // Once under a selection-named property, the object itself is the candidate and
                // its inner properties are not searched further. Example path:
                // arguments.operations[0].selection.
                if (explicitSelectionProperty)
                {
                    // Явное свойство Selection — однозначный контракт параметра.
                    // Сервер не понижает его до объекта модели, даже если DicCode ошибочен.
                    yield return new AISelectionObjectCandidate
                    {
                        SelectionObject = obj,
                        Path = string.IsNullOrWhiteSpace(path) ? "arguments.selection" : path
                    };
                    yield break;
                }

                // Any other object is searched property by property, so a selection nested at any
                // depth is found. The explicit flag is recomputed for each child from its own
                // name, not inherited.
                foreach (JProperty property in obj.Properties())
                {
                    string childPath = string.IsNullOrWhiteSpace(path)
                        ? property.Name
                        : path + "." + property.Name;
                    bool childIsExplicitSelection = IsExplicitSelectionPropertyName(property.Name);

                    foreach (AISelectionObjectCandidate selection in
                             FindSelectionObjects(property.Value, childPath, childIsExplicitSelection))
                        yield return selection;
                }
                yield break;
            }

            JArray array = token as JArray;
            if (array != null)
            {
                // Array elements keep the parent's explicit flag. That is how "selections":
                // [{...},{...}] yields two candidates, with paths such as arguments.selections[0]
                // and arguments.selections[1].
                for (int i = 0; i < array.Count; i++)
                {
                    string itemPath = (path ?? string.Empty) + "[" +
                                      Convert.ToString(i) + "]";
                    foreach (AISelectionObjectCandidate selection in
                             FindSelectionObjects(array[i], itemPath, explicitSelectionProperty))
                        yield return selection;
                }
            }
        }

        /// <summary>
        /// Fixed set of property names (matched ignoring case) whose object value is taken as a
        /// selection. "selections" is in the set so an array of selections also qualifies through
        /// the array branch above.
        /// </summary>
        private static bool IsExplicitSelectionPropertyName(string propertyName)
        {
            if (string.IsNullOrWhiteSpace(propertyName)) return false;
            return string.Equals(propertyName, "selection", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(propertyName, "gnSelection", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(propertyName, "mshSelection", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(propertyName, "dicSelection", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(propertyName, "senderSelection", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(propertyName, "receiverSelection", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(propertyName, "ruleSelection", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(propertyName, "selections", StringComparison.OrdinalIgnoreCase);
        }

        private void ValidateSelectionObjectFromAi(
            JObject selectionObject,
            string selectionPath,
            List<string> ignoredArguments)
        {
            // FindSelectionObjects never yields null, but a direct caller might pass one, so a
            // null object is reported as a missing MShSelection.
            if (selectionObject == null)
                throw new AIModelOperationValidationException(
                    selectionPath, "JSON-объект MShSelection",
                    JValue.CreateNull(),
                    "Отбор должен быть JSON-объектом MShSelection.");

            if (string.IsNullOrWhiteSpace(selectionPath)) selectionPath = "arguments.selection";
            // DicCode must be a non-blank JSON string; a number or null is rejected by
            // GetStrictString instead of being converted.
            string dictionaryCode = GetStrictString(selectionObject, "DicCode",
                                                    selectionPath + ".DicCode");

            // The dictionary is loaded from the host so every later check runs against its actual
            // structure. The result must carry both the object and its Dictionary JSON, otherwise
            // the code is treated as unknown.
            MShGnObjectInfo dictionaryInfo = operationHost.GetObject(
                dictionaryCode, false, false, false, true, 1, true);
            if (dictionaryInfo == null || dictionaryInfo.Object == null ||
                dictionaryInfo.Dictionary == null)
            {
                throw new AIModelOperationValidationException(
                    selectionPath + ".DicCode",
                    "точный код существующего системного или пользовательского справочника",
                    new JValue(dictionaryCode),
                    "Справочник Selection.DicCode='" + dictionaryCode + "' не найден. " +
                    "Получи его через model_search_objects/model_get_object.");
            }

            // Rules must be a JSON array with at least one element; a missing, null, object-valued
            // or empty Rules is rejected.
            JToken rulesToken = GetPropertyIgnoreCase(selectionObject, "Rules");
            JArray rules = rulesToken as JArray;
            if (rules == null || rules.Count == 0)
            {
                throw new AIModelOperationValidationException(
                    selectionPath + ".Rules", "непустой массив SelectionRule", rulesToken,
                    "Отбор, переданный ИИ, должен содержать хотя бы одно правило в Rules.");
            }

            // Rules are checked in order and the first bad one throws, so later rules are not
            // examined. The index is passed on because the first rule has extra constraints.
            for (int index = 0; index < rules.Count; index++)
            {
                JObject rule = rules[index] as JObject;
                string rulePath = selectionPath + ".Rules[" + Convert.ToString(index) + "]";
                if (rule == null)
                    throw new AIModelOperationValidationException(
                        rulePath, "JSON-объект SelectionRule", rules[index],
                        "Правило отбора не является объектом.");
                ValidateSelectionRuleFromAi(dictionaryInfo, rule, rulePath, index, ignoredArguments);
            }
        }

        /// <summary>
        /// Checks one rule against the loaded dictionary and trims fields that do not apply to its
        /// OperationType, editing the rule in place. The order matters: shape checks on
        /// Values/SelCode run before the per-type stripping, and reference checks run last on what
        /// remains.
        /// </summary>
        private void ValidateSelectionRuleFromAi(
            MShGnObjectInfo dictionaryInfo,
            JObject rule,
            string rulePath,
            int ruleIndex,
            List<string> ignoredArguments)
        {
            // Action is compared case-sensitively against AllowedSelectionActions, so "to" or
            // "Add" fail even though the property name itself is matched ignoring case.
            string action = GetStrictString(rule, "Action", rulePath + ".Action");
            if (!AllowedSelectionActions.Contains(action))
            {
                throw new AIModelOperationValidationException(
                    rulePath + ".Action",
                    "одно из точных значений TO, ADD, KEEP, REMOVE",
                    new JValue(action),
                    "Неизвестный Action='" + action + "'. Регистр и написание должны точно " +
                    "соответствовать закрытому контракту SelectionRule.");
            }

            // The first rule has no earlier result to add to, keep or remove from, so it has to
            // start one with TO. The comparison is exact, "TO" only.
            if (ruleIndex == 0 && action != "TO")
                throw new AIModelOperationValidationException(
                    rulePath + ".Action", "TO для первого правила", new JValue(action),
                    "Первое правило отбора, сформированного ИИ, должно начинать промежуточный результат действием TO.");

            // OperationType is also an exact, case-sensitive string; the message lists the names
            // the contract accepts.
            string operationType = GetStrictString(rule, "OperationType", rulePath + ".OperationType");
            if (!AllowedSelectionOperationTypes.Contains(operationType))
            {
                throw new AIModelOperationValidationException(
                    rulePath + ".OperationType",
                    "ALL, LIST, HIERARCHY, PARENTS, CHILDS, ANCESTORS, DESCENDANTS, TOPANCESTORS, BOTTOMDESCENDANTS, SELECTION, RELATION, EXPRESSION, FIRST или LAST",
                    new JValue(operationType),
                    "Неизвестный OperationType='" + operationType +
                    "'. Используй только точный enum OperationType из nested SelectionRule schema текущей operation.");
            }

            JObject dictionary = dictionaryInfo.Dictionary;
            // Missing structure arrays become empty arrays, so lookups simply find nothing and
            // report the code as unknown instead of failing on null.
            JArray attributes = GetPropertyIgnoreCase(dictionary, "attributes") as JArray ?? new JArray();
            JArray hierarchies = GetPropertyIgnoreCase(dictionary, "hierarchies") as JArray ?? new JArray();
            JArray savedSelections = GetPropertyIgnoreCase(dictionary, "savedSelections") as JArray ?? new JArray();

            JToken valuesToken = GetPropertyIgnoreCase(rule, "Values");
            // valuesArray stays null both when Values is absent and when it is JSON null; only a
            // non-null non-array value is an error.
            JArray valuesArray = valuesToken != null && valuesToken.Type != JTokenType.Null ? valuesToken as JArray : null;
            string selectionCode = GetOptionalStrictString(rule, "SelCode");
            if (valuesToken != null && valuesToken.Type != JTokenType.Null && valuesArray == null)
                throw new AIModelOperationValidationException(
                    rulePath + ".Values", "массив строк ValCode", valuesToken,
                    "Values должен быть массивом точных кодов элементов справочника.");
            // This check runs before the per-type stripping, so a rule carrying both Values and
            // SelCode is rejected even for types such as ALL that would later drop both.
            if (valuesArray != null && !string.IsNullOrWhiteSpace(selectionCode))
                throw new AIModelOperationValidationException(
                    rulePath, "только Values либо только SelCode", rule,
                    "Values и SelCode нельзя передавать одновременно.");

            string hierarchyCode = GetOptionalStrictString(rule, "HierCode");
            string relationAttributeCode = GetOptionalStrictString(rule, "ArgCode");
            // ArgInd may arrive as a JSON integer or as a numeric string; anything else, or a
            // value that does not fit in int, reads as absent.
            int? relationAttributeIndex = GetOptionalIntegerToken(rule, "ArgInd");
            JToken filterExpressionToken = GetPropertyIgnoreCase(rule, "FltrExpression");

            // HierCode on a type outside HierarchicalSelectionOperationTypes is removed from the
            // rule and recorded as ignored rather than rejected.
            if (!HierarchicalSelectionOperationTypes.Contains(operationType) &&
                !string.IsNullOrWhiteSpace(hierarchyCode))
            {
                RemovePropertyIgnoreCase(rule, "HierCode");
                AddIgnoredArgument(ignoredArguments, rulePath + ".HierCode");
                hierarchyCode = null;
            }
            // ArgCode and ArgInd are kept only for RELATION; on other types each one present is
            // removed and recorded separately.
            if (!string.Equals(operationType, "RELATION", StringComparison.Ordinal))
            {
                // Параметры RELATION не попадают во внутренний SelectionRule для остальных шагов.
                if (!string.IsNullOrWhiteSpace(relationAttributeCode))
                {
                    RemovePropertyIgnoreCase(rule, "ArgCode");
                    AddIgnoredArgument(ignoredArguments, rulePath + ".ArgCode");
                    relationAttributeCode = null;
                }
                if (relationAttributeIndex.HasValue)
                {
                    RemovePropertyIgnoreCase(rule, "ArgInd");
                    AddIgnoredArgument(ignoredArguments, rulePath + ".ArgInd");
                    relationAttributeIndex = null;
                }
            }
            // These five types take no element list or saved selection, so Values (even a JSON
            // null one) and a non-blank SelCode are dropped and reported. Later checks then see
            // them as absent.
            if (operationType == "ALL" || operationType == "HIERARCHY" ||
                operationType == "EXPRESSION" || operationType == "FIRST" || operationType == "LAST")
            {
                if (valuesToken != null)
                {
                    RemovePropertyIgnoreCase(rule, "Values");
                    AddIgnoredArgument(ignoredArguments, rulePath + ".Values");
                    valuesToken = null; valuesArray = null;
                }
                if (!string.IsNullOrWhiteSpace(selectionCode))
                {
                    RemovePropertyIgnoreCase(rule, "SelCode");
                    AddIgnoredArgument(ignoredArguments, rulePath + ".SelCode");
                    selectionCode = null;
                }
            }

            // EXPRESSION requires FltrExpression to be a JSON object; every other type has a
            // non-null FltrExpression removed and reported.
            if (operationType == "EXPRESSION")
            {
                if (filterExpressionToken == null || filterExpressionToken.Type != JTokenType.Object)
                    throw new AIModelOperationValidationException(
                        rulePath + ".FltrExpression", "JSON-объект MShFilterExpression",
                        filterExpressionToken, "Для EXPRESSION обязательно логическое выражение.");
            }
            else if (filterExpressionToken != null && filterExpressionToken.Type != JTokenType.Null)
            {
                RemovePropertyIgnoreCase(rule, "FltrExpression");
                AddIgnoredArgument(ignoredArguments, rulePath + ".FltrExpression");
                filterExpressionToken = null;
            }

            // QuanElements is removed from every type except FIRST and LAST, whatever its value,
            // including JSON null.
            if (operationType != "FIRST" && operationType != "LAST" &&
                GetPropertyIgnoreCase(rule, "QuanElements") != null)
            {
                RemovePropertyIgnoreCase(rule, "QuanElements");
                AddIgnoredArgument(ignoredArguments, rulePath + ".QuanElements");
            }

            if (operationType == "FIRST" || operationType == "LAST")
            {
                // FIRST/LAST требуют строго положительное целочисленное число элементов.
                int? quantity = GetOptionalIntegerToken(rule, "QuanElements");
                if (!quantity.HasValue || quantity.Value <= 0)
                    throw new AIModelOperationValidationException(
                        rulePath + ".QuanElements", "целое число больше нуля",
                        GetPropertyIgnoreCase(rule, "QuanElements"),
                        "FIRST/LAST требуют положительное QuanElements.");
                // FIRST/LAST take elements from an existing intermediate result, so they cannot be
                // rule 0 even when its Action is TO.
                if (ruleIndex == 0)
                    throw new AIModelOperationValidationException(
                        rulePath + ".OperationType", "FIRST/LAST после правила, сформировавшего промежуточный результат",
                        new JValue(operationType),
                        "FIRST/LAST не могут быть первым правилом AI-отбора.");
            }

            if (HierarchicalSelectionOperationTypes.Contains(operationType))
            {
                // Hierarchical types must name a hierarchy whose objCode matches exactly (ordinal,
                // case-sensitive) an entry in dictionary.hierarchies.
                string hierarchyCodeValue = GetStrictString(rule, "HierCode", rulePath + ".HierCode");
                JObject hierarchy = FindStructureItemByCode(hierarchies, hierarchyCodeValue);
                if (hierarchy == null)
                {
                    throw new AIModelOperationValidationException(
                        rulePath + ".HierCode", "точный objCode иерархии текущего справочника",
                        new JValue(hierarchyCodeValue),
                        "Иерархия '" + hierarchyCodeValue + "' отсутствует в dictionary.hierarchies. " +
                        "Получи актуальную структуру через model_get_object.");
                }
            }

            // For a hierarchical type other than HIERARCHY, rule 0 has no previous result, so it
            // must take its starting set from Values or SelCode.
            if (HierarchicalSelectionOperationTypes.Contains(operationType) &&
                operationType != "HIERARCHY" && valuesArray == null &&
                string.IsNullOrWhiteSpace(selectionCode) && ruleIndex == 0)
                throw new AIModelOperationValidationException(
                    rulePath, "Values, SelCode либо предыдущее правило", rule,
                    "Первое иерархическое преобразование не может использовать отсутствующий промежуточный результат.");

            // SortAD is optional; when present and not JSON null it must be the string "A" or "D"
            // exactly, so "a", "asc" or a number are rejected.
            JToken sortAD = GetPropertyIgnoreCase(rule, "SortAD");
            if (sortAD != null && sortAD.Type != JTokenType.Null)
            {
                string sortCode = sortAD.Type == JTokenType.String
                    ? sortAD.Value<string>() : null;
                if (sortCode != "A" && sortCode != "D")
                    throw new AIModelOperationValidationException(
                        rulePath + ".SortAD", "A или D", sortAD,
                        "SortAD допускает только точный код A либо D.");
            }

            // SELECTION needs a SelCode naming a saved selection of the same dictionary;
            // ValidateSavedSelectionCode also throws when SelCode is blank.
            if (operationType == "SELECTION")
            {
                ValidateSavedSelectionCode(
                    savedSelections, selectionCode, rulePath + ".SelCode",
                    dictionaryInfo.Object.ObjectId);
            }
            else if (operationType == "RELATION")
            {
                // RELATION follows an attribute to another dictionary. The attribute must link to
                // a dictionaryCode, and that dictionary must load.
                JObject relationAttribute = ResolveRelationAttributeFromAi(
                    attributes, rule, rulePath);
                string relatedDictionaryCode = GetOptionalStrictString(
                    relationAttribute, "dictionaryCode");
                if (string.IsNullOrWhiteSpace(relatedDictionaryCode))
                    throw new AIModelOperationValidationException(
                        rulePath + ".ArgCode", "атрибут со связанным dictionaryCode", relationAttribute,
                        "Выбранный атрибут RELATION не связан со справочником.");

                MShGnObjectInfo relatedInfo = operationHost.GetObject(
                    relatedDictionaryCode, false, false, false, true, 1, true);
                if (relatedInfo == null || relatedInfo.Object == null ||
                    relatedInfo.Dictionary == null)
                    throw new AIModelOperationValidationException(
                        rulePath + ".ArgCode", "атрибут, связанный с существующим справочником",
                        relationAttribute,
                        "Связанный справочник '" + relatedDictionaryCode + "' не найден.");

                // Values and SelCode of a RELATION rule are checked against the related
                // dictionary, not the one named in DicCode.
                if (valuesArray == null && string.IsNullOrWhiteSpace(selectionCode))
                    throw new AIModelOperationValidationException(
                        rulePath, "Values или SelCode связанного справочника", rule,
                        "Для RELATION необходимо задать Values либо SelCode.");
                if (valuesArray != null)
                    ValidateExactDictionaryValueCodes(
                        relatedDictionaryCode, valuesArray, rulePath + ".Values");
                if (!string.IsNullOrWhiteSpace(selectionCode))
                {
                    JArray relatedSelections = GetPropertyIgnoreCase(
                        relatedInfo.Dictionary, "savedSelections") as JArray ?? new JArray();
                    ValidateSavedSelectionCode(
                        relatedSelections, selectionCode, rulePath + ".SelCode",
                        relatedDictionaryCode);
                }
            }
            else
            {
                // For all remaining types, Values and SelCode, if present, must exist in the
                // current dictionary. Both are optional here except for LIST below.
                if (valuesArray != null)
                    ValidateExactDictionaryValueCodes(
                        dictionaryInfo.Object.ObjectId, valuesArray, rulePath + ".Values");
                if (!string.IsNullOrWhiteSpace(selectionCode))
                    ValidateSavedSelectionCode(
                        savedSelections, selectionCode, rulePath + ".SelCode",
                        dictionaryInfo.Object.ObjectId);
            }

            // Runs after the reference checks, so a LIST rule with only SelCode first has SelCode
            // validated and then fails here for lacking Values.
            if (operationType == "LIST" && valuesArray == null)
            {
                // LIST явно работает по списку элементов. Без точного массива ValCode
                // правило нельзя сохранить детерминированно, поэтому отсутствие Values
                // является ошибкой commands-схемы.
                throw new AIModelOperationValidationException(
                    rulePath + ".Values", "массив точных ValCode", JValue.CreateNull(),
                    "Для LIST поле Values обязательно и должно содержать точные ValCode выбранных элементов.");
            }
        }

        /// <summary>
        /// Returns the attribute entry for a RELATION rule only when ArgCode matches an attribute
        /// objCode exactly and ArgInd equals that attribute's index field.
        /// </summary>
        private JObject ResolveRelationAttributeFromAi(
            JArray attributes,
            JObject rule,
            string rulePath)
        {
            // Только точный objCode выбранного атрибута и его числовой индекс в AttrList.
            string argumentCode = GetOptionalStrictString(rule, "ArgCode");
            int? argumentIndex = GetOptionalIntegerToken(rule, "ArgInd");
            // Both parts are required together: a missing or negative ArgInd fails even when
            // ArgCode alone would identify the attribute.
            if (string.IsNullOrWhiteSpace(argumentCode) || !argumentIndex.HasValue ||
                argumentIndex.Value < 0)
                throw new AIModelOperationValidationException(
                    rulePath, "одновременно ArgCode и неотрицательный ArgInd", rule,
                    "Для RELATION необходимо передать точный код атрибута и его явный индекс из model_get_object.");

            JObject matched = FindStructureItemByCode(attributes, argumentCode);
            if (matched == null)
                throw new AIModelOperationValidationException(
                    rulePath + ".ArgCode", "точный objCode атрибута текущего справочника",
                    new JValue(argumentCode), "Атрибут RELATION не найден.");

            // An attribute without a readable index becomes -1, which never equals the
            // non-negative ArgInd. Example: ArgCode "Region", ArgInd 2, stored index 3 fails with
            // "index=3 for ArgCode='Region'" as the expected value.
            int matchedIndex = GetOptionalIntegerToken(matched, "index").GetValueOrDefault(-1);
            if (matchedIndex != argumentIndex.Value)
                throw new AIModelOperationValidationException(
                    rulePath + ".ArgInd",
                    "index=" + Convert.ToString(matchedIndex) + " для ArgCode='" + argumentCode + "'",
                    new JValue(argumentIndex.Value),
                    "ArgInd не соответствует текущей позиции атрибута в AttrList.");

            return matched;
        }

        /// <summary>
        /// Confirms that every requested code exists in the dictionary with exact case, reading
        /// matches from the host page by page. The first code that fails throws; duplicates in the
        /// request are allowed.
        /// </summary>
        private void ValidateExactDictionaryValueCodes(
            string dictionaryCode, JArray values, string fieldPath)
        {
            // Non-string entries map to null and then fail the blank check, so [1] and ["", "A"]
            // are both rejected before the host is called.
            List<string> requestedCodes = values.Select(
                token => token.Type == JTokenType.String ? token.Value<string>() : null).ToList();
            if (requestedCodes.Any(string.IsNullOrWhiteSpace))
                throw new AIModelOperationValidationException(
                    fieldPath, "непустые строки ValCode", values,
                    "Values содержит пустое или нестроковое значение.");

            // validCodes holds returned codes with exact case; caseMismatches is keyed ignoring
            // case and keeps the first spelling returned, to report the correct case.
            HashSet<string> validCodes = new HashSet<string>(StringComparer.Ordinal);
            Dictionary<string, string> caseMismatches = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int offset = 0;
            while (true)
            {
                // The requested codes are passed to the host along with the offset. A null page or
                // a page with Error stops the check with that message.
                MShDictionaryValuesPage page = operationHost.GetDictionaryValues(
                    dictionaryCode, requestedCodes, null, offset, 200, false, true);
                if (page == null || !string.IsNullOrWhiteSpace(page.Error))
                    throw new AIModelOperationValidationException(
                        fieldPath, "коды существующих активных элементов справочника", values,
                        page == null ? "Не удалось прочитать значения справочника." : page.Error);

                foreach (JObject value in page.Values ?? new List<JObject>())
                {
                    string actual = GetOptionalStrictString(value, "valCode");
                    if (string.IsNullOrWhiteSpace(actual)) continue;
                    validCodes.Add(actual);
                    if (!caseMismatches.ContainsKey(actual)) caseMismatches[actual] = actual;
                }

                // The next offset is the page's own Offset plus the number of values it returned.
                // The loop ends only when the host reports no more pages.
                offset = page.Offset + (page.Values == null ? 0 : page.Values.Count);
                if (!page.HasMore) break;
            }

            foreach (string requested in requestedCodes)
            {
                if (validCodes.Contains(requested)) continue;
                string caseExact;
                // Example: request "msk" when the host returned "MSK"; "msk" is not in validCodes,
                // but the case-insensitive lookup finds "MSK" and the error names that exact
                // spelling.
                if (caseMismatches.TryGetValue(requested, out caseExact))
                    throw new AIModelOperationValidationException(
                        fieldPath, "точный ValCode '" + caseExact + "'", new JValue(requested),
                        "Код элемента имеет неверный регистр.");

                // Несуществующий код не отправляется в окно наудачу: иначе точный фильтр
                // MShSelection может оказаться ложно удовлетворен и выбрать неправильный объект.
                throw new AIModelOperationValidationException(
                    fieldPath, "точный ValCode активного элемента из model_get_dictionary_values",
                    new JValue(requested),
                    "Элемент с таким кодом не найден. ValName вместо ValCode запрещен.");
            }
        }

        /// <summary>
        /// Requires a non-blank SelCode that equals, ordinally and case-sensitively, the objCode of
        /// one object in savedSelections. dictionaryCode only feeds the error text.
        /// </summary>
        private static void ValidateSavedSelectionCode(
            JArray savedSelections, string selectionCode, string fieldPath, string dictionaryCode)
        {
            if (string.IsNullOrWhiteSpace(selectionCode))
                throw new AIModelOperationValidationException(
                    fieldPath, "точный objCode существующего сохраненного отбора",
                    JValue.CreateNull(), "SelCode обязателен для выбранного правила.");

            JObject item = savedSelections.OfType<JObject>().FirstOrDefault(candidate =>
                string.Equals(GetOptionalStrictString(candidate, "objCode"), selectionCode, StringComparison.Ordinal));
            if (item == null)
                throw new AIModelOperationValidationException(
                    fieldPath,
                    "точный objCode сохраненного отбора справочника '" + dictionaryCode + "'",
                    new JValue(selectionCode),
                    "Сохраненный отбор не найден. Получи savedSelections через model_get_object.");
        }

        private static JObject FindStructureItemByCode(JArray items, string code)
        {
            // Returns the first object whose objCode string equals code exactly; non-object items
            // and items without a string objCode never match, and a null code matches nothing.
            return items.OfType<JObject>().FirstOrDefault(item =>
                string.Equals(GetOptionalStrictString(item, "objCode"), code, StringComparison.Ordinal));
        }

        /// <summary>
        /// Removes the first property whose name matches ignoring case; other properties with the
        /// same name in another case stay.
        /// </summary>
        private static void RemovePropertyIgnoreCase(JObject obj, string propertyName)
        {
            if (obj == null || string.IsNullOrWhiteSpace(propertyName)) return;
            JProperty existing = obj.Properties().FirstOrDefault(item =>
                string.Equals(item.Name, propertyName, StringComparison.OrdinalIgnoreCase));
            if (existing != null) existing.Remove();
        }

        /// <summary>
        /// Records a path once; a second add that differs only in case is skipped. A null list
        /// turns recording off without affecting the trimming of the rule.
        /// </summary>
        private static void AddIgnoredArgument(List<string> ignoredArguments, string path)
        {
            if (ignoredArguments == null || string.IsNullOrWhiteSpace(path)) return;
            if (!ignoredArguments.Contains(path, StringComparer.OrdinalIgnoreCase))
                ignoredArguments.Add(path);
        }

        private static JToken GetPropertyIgnoreCase(JObject obj, string propertyName)
        {
            if (obj == null || string.IsNullOrWhiteSpace(propertyName)) return null;
            JToken value;
            return obj.TryGetValue(propertyName, StringComparison.OrdinalIgnoreCase, out value)
                ? value : null;
        }

        /// <summary>
        /// Only a JSON string counts, with no conversion: a number, boolean or JSON null is treated
        /// as missing. Empty and whitespace-only strings also throw.
        /// </summary>
        private static string GetStrictString(JObject obj, string propertyName, string fieldPath)
        {
            JToken token = GetPropertyIgnoreCase(obj, propertyName);
            string value = token != null && token.Type == JTokenType.String
                ? token.Value<string>()
                : null;
            if (string.IsNullOrWhiteSpace(value))
                throw new AIModelOperationValidationException(
                    fieldPath, "непустая строка", token,
                    "Обязательное поле SelectionRule не задано.");
            return value;
        }

        /// <summary>
        /// Same reading as GetStrictString but returns null instead of throwing, so callers test
        /// the result for blank themselves.
        /// </summary>
        private static string GetOptionalStrictString(JObject obj, string propertyName)
        {
            JToken token = GetPropertyIgnoreCase(obj, propertyName);
            return token != null && token.Type == JTokenType.String
                ? token.Value<string>()
                : null;
        }

        private static int? GetOptionalIntegerToken(JObject obj, string propertyName)
        {
            JToken token = GetPropertyIgnoreCase(obj, propertyName);
            if (token == null || token.Type == JTokenType.Null) return null;
            // Integers and strings both go through int.TryParse of their text, so "7" and 7 give
            // 7. Floats, booleans and values beyond the int range give null.
            if (token.Type != JTokenType.Integer && token.Type != JTokenType.String) return null;
            int parsed;
            return int.TryParse(token.ToString(), out parsed) ? parsed : (int?)null;
        }
    }
}
