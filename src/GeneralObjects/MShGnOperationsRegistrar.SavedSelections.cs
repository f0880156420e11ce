/*
 * Helpers for operations on a dictionary's saved selections (filters), plus type checks that
 * decide which object kinds offer mapping and property-editing operations. A typical path resolves
 * the target dictionary from the operation context, reads a selection from input JSON or a dialog,
 * normalizes its identifier fields, and checks that every value code in its rules names an active
 * value, loading dictionary values first when needed. Before a change, the current saved-selection
 * list is cloned to JSON and packed with the old state into a restore string. The output JSON then
 * reports the edited object, the selection and that restore string. Methods that return an
 * MShOperationResult use null for success and fill their out parameters.
 */
using ElveBex.SelectorElem;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace ElveBex.GeneralObjects
{
    public static partial class MShGnOperationsRegistrar
    {
        /// <summary>
        /// Type set for the external data mapping operation: the seven import/export kinds plus
        /// PythonProgramm. Copy is not in this set, although it is in
        /// IsTaskActionEditPropertiesType.
        /// </summary>
        private static bool SupportsExternalDataMappingOperation(DraroTro.MSHGnTypes gnType)
        {
            return gnType == DraroTro.MSHGnTypes.DBImport ||
                   gnType == DraroTro.MSHGnTypes.DBExport ||
                   gnType == DraroTro.MSHGnTypes.PythonProgramm ||
                   gnType == DraroTro.MSHGnTypes.WebImport ||
                   gnType == DraroTro.MSHGnTypes.WebExport ||
                   gnType == DraroTro.MSHGnTypes.FileImport ||
                   gnType == DraroTro.MSHGnTypes.FileExport ||
                   gnType == DraroTro.MSHGnTypes.ExcelImport;
        }

        /// <summary>
        /// Property editing is offered for DicAttribute and UserHierarchy, every task-action type
        /// (this includes Copy) and both worksheet kinds.
        /// </summary>
        private static bool SupportsEditPropertiesOperation(DraroTro.MSHGnTypes gnType)
        {
            return gnType == DraroTro.MSHGnTypes.DicAttribute ||
                   gnType == DraroTro.MSHGnTypes.UserHierarchy ||
                   IsTaskActionEditPropertiesType(gnType) ||
                   IsSheetEditPropertiesType(gnType);
        }

        private static bool IsSheetEditPropertiesType(DraroTro.MSHGnTypes gnType)
        {
            return gnType == DraroTro.MSHGnTypes.Worksheet ||
                   gnType == DraroTro.MSHGnTypes.WorksheetWithDic;
        }

        private static bool IsTaskActionEditPropertiesType(DraroTro.MSHGnTypes gnType)
        {
            return gnType == DraroTro.MSHGnTypes.DBImport ||
                   gnType == DraroTro.MSHGnTypes.DBExport ||
                   gnType == DraroTro.MSHGnTypes.PythonProgramm ||
                   gnType == DraroTro.MSHGnTypes.WebImport ||
                   gnType == DraroTro.MSHGnTypes.WebExport ||
                   gnType == DraroTro.MSHGnTypes.Copy ||
                   gnType == DraroTro.MSHGnTypes.FileImport ||
                   gnType == DraroTro.MSHGnTypes.FileExport ||
                   gnType == DraroTro.MSHGnTypes.ExcelImport;
        }

        /// <summary>
        /// Reads a string from the description JSON. A blank or missing value falls back to the
        /// target's ObjectId only for "objCode" and only when a target exists. Every other property
        /// returns null.
        /// </summary>
        private static string GetDescriptionValue(JObject description, MShOperationExecutionContext context, string propertyName)
        {
            string value = description.Value<string>(propertyName);

            if (!string.IsNullOrWhiteSpace(value))
                return value;

            if (propertyName == "objCode" && context.Target != null)
                return context.Target.ObjectId;

            return null;
        }

        /// <summary>
        /// Reflection setter that does nothing when no public instance property of that name exists
        /// or the property is read-only. A value whose type is not assignable to the property is
        /// converted with Convert.ChangeType, and conversion exceptions propagate to the caller.
        /// </summary>
        private static void SetPropertyIfExists(object instance, Type instanceType, string propertyName, object value)
        {
            PropertyInfo property = instanceType.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
            if (property == null || !property.CanWrite)
                return;

            if (value == null)
            {
                property.SetValue(instance, null, null);
                return;
            }

            // For a Nullable<T> property the conversion target is T. For example, a long 5 written
            // to an int? property becomes Convert.ChangeType(5L, typeof(int)), which gives the int
            // 5.
            Type targetType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            object convertedValue = value;

            if (!targetType.IsAssignableFrom(value.GetType()))
                convertedValue = Convert.ChangeType(value, targetType);

            property.SetValue(instance, convertedValue, null);
        }

        /// <summary>
        /// Opens Selector2 modally for the object's selection. It returns Fail when there is no
        /// object or no dictionary code, Cancelled when the user does not confirm, and null on
        /// success with the out selection set.
        /// </summary>
        private static MShOperationResult RequestGnSelectionFromSelector2(DraroTro.MShDicValue gnValue, out DraroTro.MShSelection selection)
        {
            selection = null;

            if (gnValue == null)
                return MShOperationResult.Fail("Не найден объект для определения отбора.");

            // Cloning keeps edits made in the dialog away from gnValue.GnSelection until a caller
            // decides to apply them.
            DraroTro.MShSelection initialSelection = gnValue.GnSelection != null
                ? gnValue.GnSelection.Clone()
                : null;

            // With no stored selection, an empty one is built from the object's dictionary code.
            // If that code is blank, the check below fails.
            if (initialSelection == null)
            {
                string dicCode = gnValue.GetGnDicCode();
                if (!string.IsNullOrWhiteSpace(dicCode))
                    initialSelection = new DraroTro.MShSelection(dicCode);
            }

            if (initialSelection == null || string.IsNullOrWhiteSpace(initialSelection.DicCode))
                return MShOperationResult.Fail("Для объекта не задан справочник, необходимый для определения отбора.");

            using (Selector2 selector = new Selector2(Globals.ThisAddIn.RepositoryDev, null, initialSelection))
            {
                DialogResult dialogResult = selector.ShowDialog();
                // The IsEnter flag, read reflectively, takes precedence. Only when it cannot be
                // read does a DialogResult of OK count as confirmation.
                bool isEnter = GetBoolPropertyOrFieldValue(selector, "IsEnter") ?? dialogResult == DialogResult.OK;
                if (!isEnter)
                    return MShOperationResult.Cancelled("Определение отбора отменено пользователем.");

                DraroTro.MShSelection result = selector.Selection;
                // When the selector exposes no selection, a clone of the initial one is returned.
                // This way a confirmed dialog without edits still yields a selection.
                selection = result != null ? result.Clone() : initialSelection != null ? initialSelection.Clone() : null;
            }

            return null;
        }

        /// <summary>
        /// Overload for callers that only need success or failure, such as
        /// ResolveSavedSelectionIdentificator.
        /// </summary>
        private static bool TryReadSelectionFromInput(JObject inputData, out DraroTro.MShSelection selection)
        {
            string ignoredErrorMessage;
            return TryReadSelectionFromInput(inputData, out selection, out ignoredErrorMessage);
        }

        private static bool TryReadSelectionFromInput(JObject inputData, out DraroTro.MShSelection selection, out string errorMessage)
        {
            selection = null;
            errorMessage = null;

            if (inputData == null)
            {
                errorMessage = "Не передан объект аргументов операции.";
                return false;
            }

            // Three field names are accepted, and the first key present wins. A key that is
            // present but holds JSON null is a non-null JToken, so the ?? chain stops there and
            // the next check rejects it instead of trying gnSelection.
            JToken selectionToken = inputData["selection"] ?? inputData["gnSelection"] ?? inputData["mshSelection"];
            if (selectionToken == null || selectionToken.Type == JTokenType.Null)
            {
                errorMessage = "Не передан MShSelection в поле selection или gnSelection.";
                return false;
            }

            if (selectionToken.Type != JTokenType.Object)
            {
                errorMessage = "Поле selection должно быть JSON-объектом MShSelection.";
                return false;
            }

            // Deserialization exceptions are turned into an error message that carries the
            // exception text, so they never propagate from here.
            try
            {
                selection = selectionToken.ToObject<DraroTro.MShSelection>();
            }
            catch (Exception ex)
            {
                selection = null;
                errorMessage = "Не удалось преобразовать selection в MShSelection: " + ex.Message;
                return false;
            }

            // A successfully parsed object still has to pass the structural checks before it
            // counts as read.
            return ValidateSelectionStructure(selection, out errorMessage);
        }

        /// <summary>
        /// Structural check only: the selection is non-null and has at least one rule, and each
        /// rule is non-null with a non-blank Action and OperationType. The first failure is
        /// reported with a zero-based index, e.g. Rules[0].
        /// </summary>
        private static bool ValidateSelectionStructure(DraroTro.MShSelection selection, out string errorMessage)
        {
            errorMessage = null;

            if (selection == null)
            {
                errorMessage = "Не передан MShSelection.";
                return false;
            }

            if (selection.Rules == null || selection.Rules.Count == 0)
            {
                errorMessage = "Отбор должен содержать хотя бы одно правило в selection.Rules.";
                return false;
            }

            for (int i = 0; i < selection.Rules.Count; i++)
            {
                DraroTro.SelectionRule rule = selection.Rules[i];
                if (rule == null)
                {
                    errorMessage = "selection.Rules[" + Convert.ToString(i) + "] не является правилом отбора.";
                    return false;
                }

                if (string.IsNullOrWhiteSpace(rule.Action))
                {
                    errorMessage = "В selection.Rules[" + Convert.ToString(i) + "] не задан обязательный Action.";
                    return false;
                }

                if (string.IsNullOrWhiteSpace(rule.OperationType))
                {
                    errorMessage = "В selection.Rules[" + Convert.ToString(i) + "] не задан обязательный OperationType.";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Two nulls are equal and one null is unequal. Otherwise the two selections are compared
        /// by their JSON serialization, ordinally, so any difference in case or whitespace of a
        /// field makes them unequal.
        /// </summary>
        private static bool AreSelectionsEqual(DraroTro.MShSelection left, DraroTro.MShSelection right)
        {
            if (left == null && right == null)
                return true;

            if (left == null || right == null)
                return false;

            return string.Equals(
                JsonConvert.SerializeObject(left),
                JsonConvert.SerializeObject(right),
                StringComparison.Ordinal);
        }

        /// <summary>
        /// Checks that value codes referenced by rules exist as active values. It returns true
        /// without checking when the dictionary, the selection or its rule list is null. Codes of
        /// LIST and hierarchy rules are checked against this dictionary, and codes of RELATION
        /// rules against the dictionary the relation attribute points to.
        /// </summary>
        private static bool ValidateSavedSelectionValueReferences(
            MShOperationExecutionContext context,
            DraroTro.MShDicValue dictionaryGnValue,
            DraroTro.MShDictionary dictionary,
            DraroTro.MShSelection selection,
            out string errorMessage)
        {
            errorMessage = null;
            if (dictionary == null || selection == null || selection.Rules == null)
                return true;

            // The context host is used when it is an MShFullModel, and the add-in's development
            // repository otherwise.
            DraroTro.MShFullModel repository = context != null && context.Host is DraroTro.MShFullModel
                ? (DraroTro.MShFullModel)context.Host
                : Globals.ThisAddIn.RepositoryDev;

            // The current dictionary's values are loaded before any rule is looked at, even when
            // no rule ends up needing them.
            if (!EnsureDictionaryValuesLoadedForSelection(repository, dictionaryGnValue, dictionary, out errorMessage))
                return false;

            for (int ruleIndex = 0; ruleIndex < selection.Rules.Count; ruleIndex++)
            {
                DraroTro.SelectionRule rule = selection.Rules[ruleIndex];
                // Rules without an OperationType are skipped here. ValidateSelectionStructure is
                // what rejects them.
                if (rule == null || string.IsNullOrWhiteSpace(rule.OperationType))
                    continue;

                // Upper-casing makes the operation name match case-insensitively, so "list" is
                // treated as "LIST".
                string operationType = rule.OperationType.ToUpperInvariant();
                // The prefix numbers rules from one, unlike the zero-based indexes in
                // ValidateSelectionStructure. The second rule of type list gets number 2 and
                // "(LIST)".
                string rulePrefix = "Правило " + Convert.ToString(ruleIndex + 1) + " (" + operationType + "): ";

                if (UsesCurrentDictionaryValueCodes(operationType) && rule.Values != null)
                {
                    if (!ValidateExactActiveValueCodes(dictionary, rule.Values, rulePrefix, out errorMessage))
                        return false;
                }

                if (operationType == "RELATION" && rule.Values != null)
                {
                    int attributeIndex;
                    // Resolving the attribute also writes the resolved index back into
                    // rule.ArgInd, so validation can change the selection it checks.
                    if (!TryResolveRelationAttribute(dictionary, rule, out attributeIndex, out errorMessage))
                    {
                        errorMessage = rulePrefix + errorMessage;
                        return false;
                    }

                    MShObjectAttributeHierarchy relationAttribute = dictionary.AttrList[attributeIndex];
                    string relatedDictionaryCode = relationAttribute != null ? relationAttribute.DicCode : null;
                    DraroTro.MShDictionary relatedDictionary;
                    if (string.IsNullOrWhiteSpace(relatedDictionaryCode) ||
                        repository == null ||
                        repository.Model == null ||
                        repository.Model.Dictionaries == null ||
                        !repository.Model.Dictionaries.TryGetValue(relatedDictionaryCode, out relatedDictionary) ||
                        relatedDictionary == null)
                    {
                        errorMessage = rulePrefix + "для атрибута связи не найден связанный справочник '" + (relatedDictionaryCode ?? string.Empty) + "'.";
                        return false;
                    }

                    // Finds the general entry whose ValCode matches the related dictionary code,
                    // ignoring case, so that its State can let loading be skipped. If none
                    // matches, loading depends only on the dictionary's IsLoaded flag.
                    DraroTro.MShDicValue relatedGnValue = repository.Model.General != null && repository.Model.General.Values != null
                        ? repository.Model.General.Values.FirstOrDefault(value => value != null && string.Equals(value.ValCode, relatedDictionaryCode, StringComparison.OrdinalIgnoreCase))
                        : null;

                    if (!EnsureDictionaryValuesLoadedForSelection(repository, relatedGnValue, relatedDictionary, out errorMessage))
                    {
                        errorMessage = rulePrefix + errorMessage;
                        return false;
                    }

                    // Relation codes are checked against the related dictionary's values, not the
                    // current dictionary's.
                    if (!ValidateExactActiveValueCodes(relatedDictionary, rule.Values, rulePrefix, out errorMessage))
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Operation types whose Values are codes of the current dictionary. Both spellings of the
        /// bottom-descendants name are accepted.
        /// </summary>
        private static bool UsesCurrentDictionaryValueCodes(string operationType)
        {
            return operationType == "LIST" ||
                   operationType == "PARENTS" ||
                   operationType == "CHILDS" ||
                   operationType == "ANCESTORS" ||
                   operationType == "DESCENDANTS" ||
                   operationType == "TOPANCESTORS" ||
                   operationType == "BUTTOMDESCENDANTS" ||
                   operationType == "BOTTOMDESCENDANTS";
        }

        /// <summary>
        /// Loads dictionary values only when needed. It fails if no dictionary is given, if no
        /// repository or model is available, or if Load reports an error.
        /// </summary>
        private static bool EnsureDictionaryValuesLoadedForSelection(
            DraroTro.MShFullModel repository,
            DraroTro.MShDicValue dictionaryGnValue,
            DraroTro.MShDictionary dictionary,
            out string errorMessage)
        {
            errorMessage = null;

            if (dictionary == null)
            {
                errorMessage = "Не найден справочник для проверки кодов Values.";
                return false;
            }

            // A general entry in state New skips loading, as does a dictionary already flagged as
            // loaded.
            bool valuesAlreadyLoadedOrAbsent = dictionaryGnValue != null && dictionaryGnValue.State == ZenviVoDicValue.DicValueState.New;
            if (dictionary.IsLoaded || valuesAlreadyLoadedOrAbsent)
                return true;

            if (repository == null || repository.Model == null)
            {
                errorMessage = "Не удалось определить репозиторий для загрузки значений справочника '" + (dictionary.ObjCode ?? string.Empty) + "'.";
                return false;
            }

            // The load version is the model's Vers ValCode, or "0" when the model has no version
            // object.
            string version = repository.Model.Vers == null ? "0" : repository.Model.Vers.ValCode;
            string loadError;
            int loadResult = dictionary.Load(version, out loadError);
            // Any non-zero result from Load is a failure. The message uses loadError when present
            // and the numeric code otherwise.
            if (loadResult != 0)
            {
                errorMessage = "Не удалось загрузить значения справочника '" + (dictionary.ObjCode ?? string.Empty) + "' для проверки отбора: " + (loadError ?? "код ошибки " + Convert.ToString(loadResult)) + ".";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds three lookups from the non-null values that have non-blank codes: exact active
        /// codes, active codes keyed case-insensitively, and exact deleted codes. Each requested
        /// code is then judged in order. For example, with active "A1" the input "a1" misses the
        /// exact set, is not deleted, and hits the case-insensitive map, so the error names "A1" as
        /// the correct spelling.
        /// </summary>
        private static bool ValidateExactActiveValueCodes(
            DraroTro.MShDictionary dictionary,
            IEnumerable<string> valueCodes,
            string rulePrefix,
            out string errorMessage)
        {
            errorMessage = null;
            List<DraroTro.MShDicValue> values = dictionary != null && dictionary.Values != null
                ? dictionary.Values.Where(value => value != null).ToList()
                : new List<DraroTro.MShDicValue>();

            HashSet<string> activeCodes = new HashSet<string>(values
                .Where(value => value.State != ZenviVoDicValue.DicValueState.Deleted && !string.IsNullOrWhiteSpace(value.ValCode))
                .Select(value => value.ValCode), StringComparer.Ordinal);

            // Grouping before ToDictionary avoids a duplicate-key exception when two active codes
            // differ only by case. The first value's spelling is kept.
            Dictionary<string, string> activeCodesCaseInsensitive = values
                .Where(value => value.State != ZenviVoDicValue.DicValueState.Deleted && !string.IsNullOrWhiteSpace(value.ValCode))
                .GroupBy(value => value.ValCode, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First().ValCode, StringComparer.OrdinalIgnoreCase);

            HashSet<string> deletedCodes = new HashSet<string>(values
                .Where(value => value.State == ZenviVoDicValue.DicValueState.Deleted && !string.IsNullOrWhiteSpace(value.ValCode))
                .Select(value => value.ValCode), StringComparer.Ordinal);

            // A null code list counts as empty and passes.
            foreach (string valueCode in valueCodes ?? Enumerable.Empty<string>())
            {
                string code = valueCode;
                // A blank code fails at once, before any lookup.
                if (string.IsNullOrWhiteSpace(code))
                {
                    errorMessage = rulePrefix + "Values содержит пустой код. Передавайте точный valCode из model_get_dictionary_values.";
                    return false;
                }

                if (activeCodes.Contains(code))
                    continue;

                // The deleted check comes before the case check. A code that matches a deleted
                // value exactly is reported as deleted even if an active value differs from it
                // only by case.
                if (deletedCodes.Contains(code))
                {
                    errorMessage = rulePrefix + "элемент с ValCode '" + code + "' удален и не может входить в сохраненный отбор.";
                    return false;
                }

                string activeCodeWithAnotherCase;
                if (activeCodesCaseInsensitive.TryGetValue(code, out activeCodeWithAnotherCase))
                {
                    errorMessage = rulePrefix + "код '" + code + "' имеет неверный регистр. Используйте точный ValCode '" + activeCodeWithAnotherCase + "' из model_get_dictionary_values.";
                    return false;
                }

                errorMessage = rulePrefix + "активный элемент с ValCode '" + code + "' не найден. В Values нельзя передавать ValName; сначала получите page.Values[].valCode через model_get_dictionary_values.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Resolves the relation attribute. The stored ArgInd is kept when it is in range, the
        /// attribute there is non-null, and ArgCode is blank or equals that attribute's ObjCode
        /// exactly. Otherwise the list is searched for an exact ObjCode match. For example, ArgInd
        /// 2 with ArgCode "X", where AttrList[2] has ObjCode "Y", falls through to the search for
        /// "X".
        /// </summary>
        private static bool TryResolveRelationAttribute(
            DraroTro.MShDictionary dictionary,
            DraroTro.SelectionRule rule,
            out int attributeIndex,
            out string errorMessage)
        {
            attributeIndex = -1;
            errorMessage = null;

            if (dictionary == null || dictionary.AttrList == null)
            {
                errorMessage = "не удалось получить атрибуты текущего справочника.";
                return false;
            }

            if (rule.ArgInd >= 0 && rule.ArgInd < dictionary.AttrList.Count)
            {
                MShObjectAttributeHierarchy attributeByIndex = dictionary.AttrList[rule.ArgInd];
                if (attributeByIndex != null && (string.IsNullOrWhiteSpace(rule.ArgCode) || string.Equals(attributeByIndex.ObjCode, rule.ArgCode, StringComparison.Ordinal)))
                    attributeIndex = rule.ArgInd;
            }

            // The search needs a non-blank ArgCode. With a blank code and an unusable index, the
            // resolution fails.
            if (attributeIndex < 0 && !string.IsNullOrWhiteSpace(rule.ArgCode))
                attributeIndex = dictionary.AttrList.FindIndex(attribute => attribute != null && string.Equals(attribute.ObjCode, rule.ArgCode, StringComparison.Ordinal));

            if (attributeIndex < 0)
            {
                errorMessage = "не найден атрибут связи с точным ObjCode '" + (rule.ArgCode ?? string.Empty) + "'.";
                return false;
            }

            MShObjectAttributeHierarchy relationAttribute = dictionary.AttrList[attributeIndex];
            // A matching attribute is rejected when it carries no DicCode, because the related
            // dictionary could not be found without it.
            if (relationAttribute == null || string.IsNullOrWhiteSpace(relationAttribute.DicCode))
            {
                errorMessage = "атрибут '" + (relationAttribute == null ? string.Empty : relationAttribute.ObjCode) + "' не содержит ссылки DicCode на связанный справочник.";
                return false;
            }

            // Storing the index back means later code reading this rule gets the corrected
            // position.
            rule.ArgInd = attributeIndex;
            return true;
        }

        /// <summary>
        /// Takes the dictionary code from the "gnCode" input, falling back to the target's
        /// ObjectId. It accepts only user or system dictionary types and looks the dictionary up in
        /// the repository. On failure the out values can be partly filled, for example gnValue set
        /// while dictionary is null.
        /// </summary>
        private static MShOperationResult ResolveSavedSelectionOperationContext(
                MShOperationExecutionContext context,
                string operationName,
                out string gnCode,
                out DraroTro.MShDicValue gnValue,
                out DraroTro.MShDictionary dictionary)
        {
            gnCode = GetOptionalString(context != null ? context.InputData : null, "gnCode");
            if (string.IsNullOrWhiteSpace(gnCode) && context != null && context.Target != null)
                gnCode = context.Target.ObjectId;

            gnValue = null;
            dictionary = null;

            if (string.IsNullOrWhiteSpace(gnCode))
                return MShOperationResult.Fail("Не задан код справочника для " + operationName + ".", "Некорректные аргументы операции.");

            gnValue = FindGeneralValueByCode(gnCode);
            if (gnValue == null)
                return MShOperationResult.Fail("Не найден объект справочника с кодом '" + gnCode + "'.");

            DraroTro.MSHGnTypes? gnType = GetGnType(gnValue);
            // A lookup that yields no type also fails this check, because a null type equals
            // neither allowed value.
            if (gnType != DraroTro.MSHGnTypes.UserDictionary && gnType != DraroTro.MSHGnTypes.SystemDictionary)
                return MShOperationResult.Fail("Операция " + operationName + " доступна только для пользовательского или системного справочника.", "Некорректный тип объекта.");

            DraroTro.MShFullModel repository = context != null && context.Host is DraroTro.MShFullModel
                ? (DraroTro.MShFullModel)context.Host
                : Globals.ThisAddIn.RepositoryDev;

            if (repository == null || repository.Model == null || repository.Model.Dictionaries == null)
                return MShOperationResult.Fail("Не удалось определить репозиторий для " + operationName + ".");

            if (!repository.Model.Dictionaries.TryGetValue(gnCode, out dictionary) || dictionary == null)
                return MShOperationResult.Fail("Не найден справочник '" + gnCode + "'.");

            // A missing list is created on the dictionary itself, so callers can add or search
            // without null checks. This happens even for operations that only read.
            if (dictionary.SavedSelection == null)
                dictionary.SavedSelection = new List<DraroTro.MShSelection>();

            return null;
        }

        /// <summary>
        /// Output for callers: the edited code, its type as an int and as a name, the identifier,
        /// the selection as JSON or an explicit null, and the restore string.
        /// </summary>
        private static JObject BuildSavedSelectionOutput(
            string gnCode,
            DraroTro.MShSelection selection,
            string selectionIdentificator,
            string restoreJson)
        {
            // The reported type defaults to UserDictionary when the lookup yields no type or a
            // type other than the two dictionary kinds.
            DraroTro.MSHGnTypes editedGnType = DraroTro.MSHGnTypes.UserDictionary;
            DraroTro.MSHGnTypes? gnType = GetGnType(FindGeneralValueByCode(gnCode));
            if (gnType == DraroTro.MSHGnTypes.UserDictionary || gnType == DraroTro.MSHGnTypes.SystemDictionary)
                editedGnType = gnType.Value;

            JObject output = new JObject();
            output["editedGnCode"] = gnCode;
            output["editedGnType"] = Convert.ToInt32(editedGnType);
            output["editedGnTypeName"] = GetGnTypeName(editedGnType);
            output["selectionIdentificator"] = selectionIdentificator;
            output["savedSelection"] = selection != null ? JToken.FromObject(selection) : JValue.CreateNull();
            output["dictionaryValuesRestoreJson"] = restoreJson;
            return output;
        }

        /// <summary>
        /// Restore payload for a deletion: a StateType tag, the codes, the full saved-selection
        /// list serialized before the change, and the previous state as an int. It is written
        /// compactly without indentation.
        /// </summary>
        private static string BuildSavedSelectionDeleteRestoreJson(
            string gnCode,
            string selectionIdentificator,
            int oldState,
            string savedSelectionsJsonBefore)
        {
            JObject restore = new JObject();
            restore["StateType"] = "SavedSelectionDelete";
            restore["GnCode"] = gnCode;
            restore["SelectionIdentificator"] = selectionIdentificator;
            restore["SavedSelectionJsonBefore"] = savedSelectionsJsonBefore;
            restore["StateBefore"] = oldState;
            return restore.ToString(Formatting.None);
        }

        /// <summary>
        /// Same as the delete payload, plus the new selection, or an explicit null when none is
        /// given.
        /// </summary>
        private static string BuildSavedSelectionSetRestoreJson(
            string gnCode,
            string selectionIdentificator,
            DraroTro.MShSelection selection,
            int oldState,
            string savedSelectionsJsonBefore)
        {
            JObject restore = new JObject();
            restore["StateType"] = "SavedSelectionSet";
            restore["GnCode"] = gnCode;
            restore["SelectionIdentificator"] = selectionIdentificator;
            restore["Selection"] = selection != null ? JToken.FromObject(selection) : JValue.CreateNull();
            restore["SavedSelectionJsonBefore"] = savedSelectionsJsonBefore;
            restore["StateBefore"] = oldState;
            return restore.ToString(Formatting.None);
        }

        /// <summary>
        /// Snapshot for undo. Entries are cloned so later edits do not affect it, null entries are
        /// dropped, and a missing dictionary or list serializes as an empty JSON array.
        /// </summary>
        private static string SerializeSavedSelectionsForUndo(DraroTro.MShDictionary dictionary)
        {
            List<DraroTro.MShSelection> backup = dictionary != null && dictionary.SavedSelection != null
                ? dictionary.SavedSelection.Where(x => x != null).Select(x => x.Clone()).ToList()
                : new List<DraroTro.MShSelection>();
            return JsonConvert.SerializeObject(backup);
        }

        /// <summary>
        /// Tries four input keys in order, and the first non-blank one wins. If none is set, it
        /// uses the identifier of a selection in the input, or returns null when none can be read.
        /// </summary>
        private static string ResolveSavedSelectionIdentificator(JObject inputData)
        {
            string identificator = GetOptionalString(inputData, "selectionIdentificator");
            if (string.IsNullOrWhiteSpace(identificator))
                identificator = GetOptionalString(inputData, "selectionIdentifier");
            if (string.IsNullOrWhiteSpace(identificator))
                identificator = GetOptionalString(inputData, "selectionCode");
            if (string.IsNullOrWhiteSpace(identificator))
                identificator = GetOptionalString(inputData, "savedSelectionCode");

            if (string.IsNullOrWhiteSpace(identificator))
            {
                DraroTro.MShSelection selection;
                if (TryReadSelectionFromInput(inputData, out selection))
                    identificator = GetSavedSelectionIdentificator(selection);
            }

            return identificator;
        }

        /// <summary>
        /// Changes the selection in place and returns its identifier. For example, DicCode blank
        /// with dictionaryCode "D" gives "D", and ObjCode " S1 " with a blank FormulaIdent leaves
        /// both fields as "S1".
        /// </summary>
        private static string NormalizeSavedSelectionForDictionary(DraroTro.MShSelection selection, string dictionaryCode)
        {
            if (selection == null)
                return null;

            selection.DicCode = string.IsNullOrWhiteSpace(selection.DicCode) ? dictionaryCode : selection.DicCode.Trim();

            // A missing FormulaIdent is taken from ObjCode; both fields end up with the same value.
            string objCode = string.IsNullOrWhiteSpace(selection.ObjCode) ? null : selection.ObjCode.Trim();
            selection.FormulaIdent = string.IsNullOrWhiteSpace(selection.FormulaIdent) ? objCode : selection.FormulaIdent.Trim();
            selection.ObjCode = selection.FormulaIdent;

            // ObjFullName mirrors ObjName.
            selection.ObjName = string.IsNullOrWhiteSpace(selection.ObjName) ? null : selection.ObjName.Trim();
            selection.ObjFullName = selection.ObjName;

            return GetSavedSelectionIdentificator(selection);
        }

        /// <summary>
        /// Returns null when both identifier fields are blank.
        /// </summary>
        private static string GetSavedSelectionIdentificator(DraroTro.MShSelection selection)
        {
            if (selection == null)
                return null;

            // Prefer FormulaIdent; ObjCode is the fallback.
            if (!string.IsNullOrWhiteSpace(selection.FormulaIdent))
                return selection.FormulaIdent;
            if (!string.IsNullOrWhiteSpace(selection.ObjCode))
                return selection.ObjCode;
            return null;
        }

        /// <summary>
        /// Returns the first saved selection whose FormulaIdent or ObjCode equals the identifier,
        /// ignoring case. A blank identifier finds nothing.
        /// </summary>
        private static DraroTro.MShSelection FindSavedSelection(DraroTro.MShDictionary dictionary, string selectionIdentificator)
        {
            if (dictionary == null || dictionary.SavedSelection == null || string.IsNullOrWhiteSpace(selectionIdentificator))
                return null;

            return dictionary.SavedSelection.FirstOrDefault(selection =>
                selection != null &&
                (string.Equals(selection.FormulaIdent, selectionIdentificator, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(selection.ObjCode, selectionIdentificator, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Two selections are the same when their identifiers are non-blank and equal, ignoring
        /// case. Two selections that both lack an identifier are never the same.
        /// </summary>
        private static bool IsSameSavedSelection(DraroTro.MShSelection left, DraroTro.MShSelection right)
        {
            if (left == null || right == null)
                return false;

            string leftIdentificator = GetSavedSelectionIdentificator(left);
            string rightIdentificator = GetSavedSelectionIdentificator(right);
            return !string.IsNullOrWhiteSpace(leftIdentificator) &&
                   string.Equals(leftIdentificator, rightIdentificator, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Creates SavedSelectionForm by name with constructor arguments and shows it on a clone of
        /// the source selection, so the source stays unchanged. It returns Fail if the form cannot
        /// be created, Cancelled if the form leaves no selection, and null with the out set
        /// otherwise.
        /// </summary>
        private static MShOperationResult RequestSavedSelectionFromForm(DraroTro.MShSelection sourceSelection, string DicCode, out DraroTro.MShSelection selection)
        {
            selection = null;
            DraroTro.MShSelection workingSelection = sourceSelection != null ? sourceSelection.Clone() : null;

            Form form;
            if (!TryCreateDialogForm("SavedSelectionForm", new object[] { Globals.ThisAddIn.RepositoryDev, workingSelection, DicCode, null }, out form))
                return MShOperationResult.Fail("Не удалось открыть диалог SavedSelectionForm для сохраненного отбора.");

            using (form)
            {
                // The dialog result is not checked. Only whether the form's Selection is null
                // decides between cancel and success.
                form.ShowDialog();
                DraroTro.MShSelection result = GetSelectionPropertyOrFieldValue(form, "Selection");
                if (result == null)
                    return MShOperationResult.Cancelled("Операция с сохраненным отбором отменена пользователем.");
                selection = result.Clone();
            }

            return null;
        }
    }
}
