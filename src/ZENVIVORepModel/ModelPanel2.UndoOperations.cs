/*
 * Undoes executed General model operations in the development panel by putting back the state
 * saved before each operation ran. The create handler deletes the created object in cascade. The
 * delete, description and dictionary-properties handlers read a JSON snapshot and write each saved
 * value onto the live object with Copy, or add a clone when the object no longer exists. Each
 * handler that succeeds then validates the General hierarchy, and only after that removes the
 * operation from the pending list in ZenviVoOperationManager and refreshes the tree and object
 * view. The static predicates sort operation codes, either by case-insensitive prefix or by exact
 * match with codes from ZenviVoGnOperationsRegistrar.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using CheckBox = System.Windows.Forms.CheckBox;
using MessageBox = System.Windows.Forms.MessageBox;
using Excel = Microsoft.Office.Interop.Excel;

namespace ElveBex.ZENVIVORepModel
{
    /// <summary>
    /// Панель модели с полным отображением и формированием дерева объектов справочника General
    /// </summary>
    public partial class ModelPanel2 : UserControl
    {
        #region Метод UndoEditDescriptionOperation

        /// <summary>
        /// Восстанавливает описание объекта по сохраненному перед операцией state.
        /// Возвращает true, если операция выполнена успешно.
        /// </summary>
        private bool UndoEditDescriptionOperation(
            ZenviVoExecutedOperation operation,
            JObject state)
        {
            // A null operation or state returns false without any message, so the caller has to
            // treat a silent false as a failed undo.
            if (operation == null || state == null)
                return false;

            // The target code in the state takes priority. Convert.ToString turns a missing key
            // into an empty string, and only then is the code taken from the operation itself.
            string code = Convert.ToString(state["TargetGnCode"]);

            if (string.IsNullOrWhiteSpace(code))
                code = GetOperationRestoreObjectCode(operation);

            // oldTarget and oldRelated are assigned inside the try below, and the catch returns,
            // so both are set when used. oldDictionary starts as null because its snapshot is
            // optional.
            ZenviVoDicValue oldTarget;
            List<ZenviVoDicValue> oldRelated;
            ZenviVoDictionary oldDictionary = null;

            // The dictionary code is read outside the try. It is used only when a dictionary
            // snapshot was also read, and is ignored otherwise.
            string dictionaryCode = Convert.ToString(state["DictionaryCode"]);

            // All three snapshot parts are deserialized in one try. A malformed part therefore
            // aborts the undo before any live object is changed.
            try
            {
                JToken token = state["TargetGeneralValue"];

                // A missing key and an explicit JSON null both give a null target, and that case
                // is rejected by the check further down.
                oldTarget =
                    token != null && token.Type != JTokenType.Null
                        ? token.ToObject<ZenviVoDicValue>()
                        : null;

                token = state["RelatedGeneralValues"];

                // A missing list, a JSON null, or a ToObject result of null all become an empty
                // list. The loop below can then run without a null check on the list itself.
                oldRelated =
                    token != null && token.Type != JTokenType.Null
                        ? token.ToObject<List<ZenviVoDicValue>>()
                          ?? new List<ZenviVoDicValue>()
                        : new List<ZenviVoDicValue>();

                token = state["Dictionary"];

                // The dictionary snapshot is optional. When it is absent, oldDictionary stays null
                // and the dictionary step below is skipped.
                if (token != null && token.Type != JTokenType.Null)
                    oldDictionary = token.ToObject<ZenviVoDictionary>();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Не удалось прочитать сохраненное состояние описания объекта: "
                    + ex.Message,
                    "Отмена операции",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Asterisk);

                return false;
            }

            // A missing saved target and a code that is blank even after the fallback both end
            // here with the same message. No model data has been touched yet.
            if (oldTarget == null || string.IsNullOrWhiteSpace(code))
            {
                MessageBox.Show(
                    "В операции отсутствует исходное описание объекта для восстановления.",
                    "Отмена операции",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Asterisk);

                return false;
            }

            // The saved state is copied onto the instance that already lives in General rather
            // than replacing it. Anything else holding that instance sees the restored values.
            ZenviVoDicValue currentTarget = FindGeneralValueByCode(code);

            if (currentTarget == null)
            {
                MessageBox.Show(
                    "Не удалось найти объект '" + code
                    + "' для восстановления описания.",
                    "Отмена операции",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Asterisk);

                return false;
            }

            // Writes the saved description values of the target onto the live object.
            oldTarget.Copy(currentTarget);

            // Each related value is either overwritten in place or, when its code is no longer in
            // General, added back as a clone; entries without a ValCode are skipped. For example,
            // a saved list [A, B] where only A still exists updates A and appends a clone of B to
            // General.Values.
            foreach (ZenviVoDicValue oldValue in oldRelated)
            {
                if (oldValue == null
                    || string.IsNullOrWhiteSpace(oldValue.ValCode))
                {
                    continue;
                }

                ZenviVoDicValue currentValue =
                    FindGeneralValueByCode(oldValue.ValCode);

                if (currentValue != null)
                {
                    oldValue.Copy(currentValue);
                }
                else
                {
                    RepositoryDev.Model.General.Values.Add(
                        oldValue.Clone());
                }
            }

            // The dictionary is restored only when both the snapshot and its code are present. An
            // existing dictionary is updated in place; otherwise the saved object is stored under
            // the code.
            if (oldDictionary != null
                && !string.IsNullOrWhiteSpace(dictionaryCode))
            {
                if (RepositoryDev.Model.Dictionaries.TryGetValue(
                    dictionaryCode,
                    out ZenviVoDictionary currentDictionary)
                    && currentDictionary != null)
                {
                    oldDictionary.Copy(currentDictionary);
                }
                else
                {
                    // Assigning through the indexer adds the key or overwrites it. A code that
                    // maps to a null entry is therefore replaced as well.
                    RepositoryDev.Model.Dictionaries[dictionaryCode]
                        = oldDictionary;
                }
            }

            // Runs after the target and related values are restored, so the description sync works
            // on the already restored live target.
            ZenviVoGnOperationsRegistrar
                .SynchronizeLoadedObjectDescription(currentTarget);

            // Validation comes after every model change. If it fails, the method returns false
            // with those changes already applied, and the operation is still pending because it
            // has not been removed yet.
            if (!ValidateGeneralHierarchyAfterUndo())
                return false;

            // The pending operation is removed only after validation succeeds, so a failed
            // hierarchy check leaves it in the pending list.
            ZenviVoOperationManager
                .RemovePendingOperation(operation.ExecutionId);

            // Refreshes the view for the code that was restored.
            RefreshDevelopmentObjectAfterUndo(code);

            return true;
        }

        #endregion
        #region Метод ValidateGeneralHierarchyAfterUndo

        /// <summary>
        /// Проверяет целостность иерархии General после выполнения отката.
        /// Возвращает true, если иерархия валидна.
        /// </summary>
        private bool ValidateGeneralHierarchyAfterUndo()
        {
            // A missing repository, model or General part is reported as error 8010 and counted as
            // invalid. Every undo handler that calls this then returns false instead of
            // dereferencing null.
            if (RepositoryDev == null
                || RepositoryDev.Model == null
                || RepositoryDev.Model.General == null)
            {
                DraroTro.ZenviVoError repError = new DraroTro.ZenviVoError();
                repError.ErrCode = 8010;
                repError.ErrMessage =
                    "Не инициализирована модель General для проверки иерархии после отката.";

                DraroTro.ZenviVoMessage.ZenviVoError(repError, "ERROR");
                return false;
            }

            // A null result and an ErrCode of 0 both count as a valid hierarchy. Any other code is
            // shown to the user and makes the caller stop before clearing the pending operation.
            DraroTro.ZenviVoError validateError =
                RepositoryDev.Model.General.GnHierarchyValidate(
                    null, null, null, null, false, true);

            if (validateError != null && validateError.ErrCode != 0)
            {
                DraroTro.ZenviVoMessage.ZenviVoError(
                    validateError,
                    "ERROR");

                return false;
            }

            return true;
        }

        #endregion
        #region Методы идентификации операций для отката

        /// <summary>
        /// Проверяет, является ли операция операцией создания объекта
        /// </summary>
        /// <param name="operationCode">Код операции в системе</param>
        /// <returns></returns>
        private static bool IsCreateOperationCode(string operationCode)
        {
            // Matches by prefix, ignoring case. A null or whitespace code is never a create
            // operation, and "gncreate_X" matches just as "GnCreate_X" does.
            return !string.IsNullOrWhiteSpace(operationCode)
                && operationCode.StartsWith(
                    "GnCreate_",
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Проверяет, является ли операция операцией перемещения объекта
        /// </summary>
        /// <param name="operationCode">Код операции в системе</param>
        /// <returns></returns>
        private static bool IsMoveOperationCode(string operationCode)
        {
            return !string.IsNullOrWhiteSpace(operationCode)
                && operationCode.StartsWith(
                    "GnMove_",
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Проверяет, является ли операция операцией закрепления выделения
        /// </summary>
        /// <param name="operationCode">Код операции в системе</param>
        /// <returns></returns>
        private static bool IsDefineSelectionOperationCode(string operationCode)
        {
            return !string.IsNullOrWhiteSpace(operationCode)
                && operationCode.StartsWith(
                    "GnDefineSelection_",
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Проверяет, является ли операция одной из операций состава объекта
        /// </summary>
        private static bool IsSavedSelectionOperationCode(string operationCode)
        {
            // Unlike the prefix checks, this compares the whole code, ignoring case, with each of
            // three registrar codes (add, edit, delete saved selection). A code with an extra
            // suffix does not match.
            return string.Equals(
                       operationCode,
                       ZenviVoGnOperationsRegistrar.GetAddSavedSelectionOperationCode(),
                       StringComparison.OrdinalIgnoreCase)
                   || string.Equals(
                       operationCode,
                       ZenviVoGnOperationsRegistrar.GetEditSavedSelectionOperationCode(),
                       StringComparison.OrdinalIgnoreCase)
                   || string.Equals(
                       operationCode,
                       ZenviVoGnOperationsRegistrar.GetDeleteSavedSelectionOperationCode(),
                       StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Проверяет, является ли операция операцией удаления объекта
        /// </summary>
        /// <param name="operationCode">Код операции в системе</param>
        /// <returns></returns>
        private static bool IsDeleteOperationCode(string operationCode)
        {
            return !string.IsNullOrWhiteSpace(operationCode)
                && operationCode.StartsWith(
                    "GnDelete_",
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Проверяет, является ли операция операцией редактирования свойств объекта
        /// </summary>
        /// <param name="operationCode">Код операции в системе</param>
        /// <returns></returns>
        private static bool IsEditPropertiesOperationCode(string operationCode)
        {
            return !string.IsNullOrWhiteSpace(operationCode)
                && operationCode.StartsWith(
                    "GnEditProperties_",
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Проверяет, является ли операция операцией конфигурирования внешних данных объекта.
        /// </summary>
        private static bool IsConfigureExternalDataMappingOperationCode(string operationCode)
        {
            // Prefix check like the others, with the same rule that a null or whitespace code
            // returns false.
            return !string.IsNullOrWhiteSpace(operationCode)
                && operationCode.StartsWith(
                    "GnConfigureExternalDataMapping_",
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Проверяет, является ли операция операцией сохранения профиля копирования.
        /// </summary>
        private static bool IsConfigureCopyProfileOperationCode(string operationCode)
        {
            return !string.IsNullOrWhiteSpace(operationCode)
                && operationCode.StartsWith(
                    "GnConfigureCopyProfile_",
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Проверяет, является ли операция изменением наборов ячеек области.
        /// </summary>
        private static bool IsAreaEditSelectionOperationCode(string operationCode)
        {
            // This and the other area predicates below compare the whole code, ignoring case, with
            // one code that ZenviVoGnOperationsRegistrar supplies. None of them checks for null or
            // whitespace first.
            return string.Equals(
                operationCode,
                ZenviVoGnOperationsRegistrar.GetEditAreaSelectionOperationCode(),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Проверяет, является ли операция изменением отображаемых полей области.
        /// </summary>
        private static bool IsAreaEditDisplayedFieldsOperationCode(string operationCode)
        {
            return string.Equals(
                operationCode,
                ZenviVoGnOperationsRegistrar.GetEditAreaDisplayedFieldsOperationCode(),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Проверяет, является ли операция операцией редактирования описания объекта
        /// </summary>
        /// <param name="operationCode">Код операции в системе</param>
        /// <returns></returns>
        private static bool IsEditDescriptionOperationCode(string operationCode)
        {
            return !string.IsNullOrWhiteSpace(operationCode)
                && operationCode.StartsWith(
                    "GnEditDescription_",
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Проверяет, является ли операция добавлением словарей в область.
        /// </summary>
        private static bool IsAreaDefineDictionariesOperationCode(string operationCode)
        {
            return string.Equals(
                operationCode,
                ZenviVoGnOperationsRegistrar.GetDefineAreaDictionariesOperationCode(),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Проверяет, является ли операция добавлением мер в область.
        /// </summary>
        private static bool IsAreaEditMeasuresOperationCode(string operationCode)
        {
            return string.Equals(
                operationCode,
                ZenviVoGnOperationsRegistrar.GetEditAreaMeasuresOperationCode(),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Проверяет, является ли операция операцией перемещения словаря в области.
        /// </summary>
        private static bool IsAreaMoveDictionaryOperationCode(string operationCode)
        {
            return string.Equals(
                operationCode,
                ZenviVoGnOperationsRegistrar.GetMoveAreaDictionaryOperationCode(),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Проверяет, является ли операция операцией изменения фильтра оси столбцов.
        /// </summary>
        private static bool IsAreaSetHorizontalFilterOperationCode(string operationCode)
        {
            return string.Equals(
                operationCode,
                ZenviVoGnOperationsRegistrar.GetSetAreaHorizontalFilterOperationCode(),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Проверяет, является ли операция операцией изменения фильтра оси строк.
        /// </summary>
        private static bool IsAreaSetVerticalFilterOperationCode(string operationCode)
        {
            return string.Equals(
                operationCode,
                ZenviVoGnOperationsRegistrar.GetSetAreaVerticalFilterOperationCode(),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Проверяет операцию изменения формата размещения словаря.
        /// </summary>
        private static bool IsAreaSetDictionaryFormatOperationCode(string operationCode)
        {
            return string.Equals(
                operationCode,
                ZenviVoGnOperationsRegistrar.GetSetAreaDictionaryFormatOperationCode(),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Проверяет операцию изменения параметров форматирования.
        /// </summary>
        private static bool IsAreaEditFormatParametersOperationCode(string operationCode)
        {
            return string.Equals(
                operationCode,
                ZenviVoGnOperationsRegistrar.GetEditAreaFormatParametersOperationCode(),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Проверяет операцию создания правила формата оси.
        /// </summary>
        private static bool IsAreaCreateAxisFormatRuleOperationCode(string operationCode)
        {
            return string.Equals(
                operationCode,
                ZenviVoGnOperationsRegistrar.GetCreateAreaAxisFormatRuleOperationCode(),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Проверяет операцию редактирования правила формата оси.
        /// </summary>
        private static bool IsAreaEditAxisFormatRuleOperationCode(string operationCode)
        {
            return string.Equals(
                operationCode,
                ZenviVoGnOperationsRegistrar.GetEditAreaAxisFormatRuleOperationCode(),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Проверяет операцию удаления правила формата оси.
        /// </summary>
        private static bool IsAreaDeleteAxisFormatRuleOperationCode(string operationCode)
        {
            return string.Equals(
                operationCode,
                ZenviVoGnOperationsRegistrar.GetDeleteAreaAxisFormatRuleOperationCode(),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Проверяет операцию перемещения правила формата оси.
        /// </summary>
        private static bool IsAreaMoveAxisFormatRuleOperationCode(string operationCode)
        {
            return string.Equals(
                operationCode,
                ZenviVoGnOperationsRegistrar.GetMoveAreaAxisFormatRuleOperationCode(),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Проверяет операцию определения формата данных меры в области.
        /// </summary>
        private static bool IsAreaDefineMeasureDataFormatOperationCode(string operationCode)
        {
            return string.Equals(
                operationCode,
                ZenviVoGnOperationsRegistrar.GetDefineAreaMeasureDataFormatOperationCode(),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Проверяет операцию установки уровня заголовка мер в области.
        /// </summary>
        private static bool IsAreaSetMeasureHeaderLevelOperationCode(string operationCode)
        {
            return string.Equals(
                operationCode,
                ZenviVoGnOperationsRegistrar.GetSetAreaMeasureHeaderLevelOperationCode(),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Проверяет операцию создания формулы области.
        /// </summary>
        private static bool IsAreaCreateMeasureFormulaOperationCode(string operationCode)
        {
            return string.Equals(
                operationCode,
                ZenviVoGnOperationsRegistrar.GetCreateAreaMeasureFormulaOperationCode(),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Проверяет операцию редактирования формулы области.
        /// </summary>
        private static bool IsAreaEditMeasureFormulaOperationCode(string operationCode)
        {
            return string.Equals(
                operationCode,
                ZenviVoGnOperationsRegistrar.GetEditAreaMeasureFormulaOperationCode(),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Проверяет операцию удаления формулы области.
        /// </summary>
        private static bool IsAreaDeleteMeasureFormulaOperationCode(string operationCode)
        {
            return string.Equals(
                operationCode,
                ZenviVoGnOperationsRegistrar.GetDeleteAreaMeasureFormulaOperationCode(),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Проверяет операцию перемещения формулы области.
        /// </summary>
        private static bool IsAreaMoveMeasureFormulaOperationCode(string operationCode)
        {
            return string.Equals(
                operationCode,
                ZenviVoGnOperationsRegistrar.GetMoveAreaMeasureFormulaOperationCode(),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Проверяет операцию установки выделений формулы области.
        /// </summary>
        private static bool IsAreaSetMeasureFormulaSelectionsOperationCode(string operationCode)
        {
            return string.Equals(
                operationCode,
                ZenviVoGnOperationsRegistrar.GetSetAreaMeasureFormulaSelectionsOperationCode(),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Проверяет операцию изменения совпадающих уровней обеих осей формулы меры.
        /// </summary>
        private static bool IsAreaToggleMeasureFormulaHierarchyCalculationOperationCode(string operationCode)
        {
            return string.Equals(
                operationCode,
                ZenviVoGnOperationsRegistrar.GetToggleAreaMeasureFormulaHierarchyCalculationOperationCode(),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Проверяет операции области, выполненные без немедленного перестроения
        /// временной таблицы и открытой формы редактирования отображения.
        /// Такие операции откатываются через формирование результирующего
        /// состояния, после чего временная таблица приводится к нему.
        /// </summary>
        private static bool IsAreaOperationWithoutImmediateUiRefresh(string operationCode)
        {
            // Returns true when any of the twenty-one area predicates above matches, stopping at
            // the first match. The saved-selection codes and the prefix-based object operations
            // are not part of this group.
            return IsAreaEditSelectionOperationCode(operationCode)
                || IsAreaEditDisplayedFieldsOperationCode(operationCode)
                || IsAreaEditMeasuresOperationCode(operationCode)
                || IsAreaDefineDictionariesOperationCode(operationCode)
                || IsAreaMoveDictionaryOperationCode(operationCode)
                || IsAreaSetHorizontalFilterOperationCode(operationCode)
                || IsAreaSetVerticalFilterOperationCode(operationCode)
                || IsAreaSetDictionaryFormatOperationCode(operationCode)
                || IsAreaEditFormatParametersOperationCode(operationCode)
                || IsAreaCreateAxisFormatRuleOperationCode(operationCode)
                || IsAreaEditAxisFormatRuleOperationCode(operationCode)
                || IsAreaDeleteAxisFormatRuleOperationCode(operationCode)
                || IsAreaMoveAxisFormatRuleOperationCode(operationCode)
                || IsAreaDefineMeasureDataFormatOperationCode(operationCode)
                || IsAreaSetMeasureHeaderLevelOperationCode(operationCode)
                || IsAreaCreateMeasureFormulaOperationCode(operationCode)
                || IsAreaEditMeasureFormulaOperationCode(operationCode)
                || IsAreaDeleteMeasureFormulaOperationCode(operationCode)
                || IsAreaMoveMeasureFormulaOperationCode(operationCode)
                || IsAreaSetMeasureFormulaSelectionsOperationCode(operationCode)
                || IsAreaToggleMeasureFormulaHierarchyCalculationOperationCode(operationCode);
        }

        #endregion
        #region Метод UndoCreateOperation

        /// <summary>
        /// Откатывает создание объекта, удаляя созданный объект и всё, что каскадно привязано к нему.
        /// </summary>
        private bool UndoCreateOperation(ZenviVoExecutedOperation operation)
        {
            // The code comes straight from the operation's target ObjectId. A null operation or
            // target gives null through the null-conditional chain and returns false.
            string objectCode = operation?.Target?.ObjectId;

            if (string.IsNullOrWhiteSpace(objectCode))
                return false;

            // The created object is looked up before deletion, because afterwards its parent link
            // can no longer be read from it.
            ZenviVoDicValue created = FindGeneralValueByCode(objectCode);

            // The parent is the second item of the first hierarchy link. When the object is not
            // found or has no links, parentCode is null and no parent is selected later.
            string parentCode = created?.HierLinks != null && created.HierLinks.Length > 0
                ? created.HierLinks[0].Item2
                : null;

            DraroTro.ZenviVoError error;
            // The cascade delete returns every value it removed along with an error object. The
            // error is checked before that list is used.
            List<ZenviVoDicValue> removed =
                RepositoryDev.Model.General.GnValueDeleteCascade(objectCode, out error, true);

            // A non-zero error code is shown and stops the undo before any dictionary or view
            // state changes.
            if (error != null && error.ErrCode != 0)
            {
                DraroTro.ZenviVoMessage.ZenviVoError(error, "ERROR");
                return false;
            }

            // A null result is treated as an empty list. Each removed value whose GnType is 8 also
            // has the dictionary stored under its ValCode removed.
            foreach (ZenviVoDicValue item in removed ?? new List<ZenviVoDicValue>())
            {
                if (item != null && item.GetGnType() == 8)
                {
                    RepositoryDev.Model.Dictionaries.Remove(item.ValCode);
                }
            }

            // The hierarchy is validated after the cascade, and the undo stops here if it fails,
            // with the operation still pending.
            if (!ValidateGeneralHierarchyAfterUndo())
                return false;

            ZenviVoOperationManager.RemovePendingOperation(operation.ExecutionId);
            // The deleted object's entry is removed from GnEditMode by the same code.
            GnEditMode.Remove(objectCode);

            // The tree is rebuilt first so the deleted node is gone before the parent node is
            // selected.
            DevelopmentGnTreeView.GTVRefresh(true);

            if (!string.IsNullOrWhiteSpace(parentCode))
                TrySelectDevelopmentTreeNodeByGnCode(parentCode);

            // The object view changes only when it was showing the deleted object. It then moves
            // to the parent value, or to null when there is no parent.
            if (string.Equals(GetCurrentDevelopmentGnCode(), objectCode, StringComparison.OrdinalIgnoreCase))
            {
                developmentGnValue = !string.IsNullOrWhiteSpace(parentCode)
                    ? FindGeneralValueByCode(parentCode)
                    : null;

                // Display errors are reported but do not make the undo fail, since the model
                // change and the pending-list removal have already happened.
                ShowDevelopmentObjectControl(out DraroTro.ZenviVoError showError);

                if (showError != null && showError.ErrCode != 0)
                    DraroTro.ZenviVoMessage.ZenviVoError(showError, "ERROR");
            }

            // Updates the executed-operations list and the edit and undo toolbar buttons to match
            // the new pending list.
            RefreshDevelopmentExecutedOperationsView();
            RefreshDevelopmentEditToolStripButtonState();
            RefreshDevelopmentUndoToolStripButtonState();

            return true;
        }

        #endregion
        #region Метод UndoDeleteOperation

        /// <summary>
        /// Откатывает каскадное удаление по сохраненному снимку.
        /// </summary>
        private bool UndoDeleteOperation(ZenviVoExecutedOperation operation)
        {
            if (operation == null)
                return false;

            // Unlike the create undo, the code comes from GetOperationRestoreObjectCode. A blank
            // result returns false without a message.
            string objectCode = GetOperationRestoreObjectCode(operation);

            if (string.IsNullOrWhiteSpace(objectCode))
                return false;

            // The snapshot must be a JSON object whose StateType is "GnDeleteCascade", compared
            // ignoring case. A null object or any other type shows the message and stops.
            JObject state = DeserializeJsonObject(operation.ObjectJsonBeforeExecution);

            if (state == null
                || !string.Equals(
                    state.Value<string>("StateType"),
                    "GnDeleteCascade",
                    StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(
                    "Не удалось прочитать снимок каскадного удаления для восстановления.",
                    "Отмена операции",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Asterisk);

                return false;
            }

            List<ZenviVoDicValue> deletedValues;

            // A deserialization exception is treated like a missing list: both leave deletedValues
            // null and lead to the same message below.
            try
            {
                JToken token = state["DeletedGnValues"];

                deletedValues =
                    token != null && token.Type != JTokenType.Null
                        ? token.ToObject<List<ZenviVoDicValue>>()
                        : null;
            }
            catch
            {
                deletedValues = null;
            }

            // An empty list is also rejected, since there would be no deleted object to restore.
            if (deletedValues == null || deletedValues.Count == 0)
            {
                MessageBox.Show(
                    "В снимке операции отсутствует перечень удаленных объектов.",
                    "Отмена операции",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Asterisk);

                return false;
            }

            // Uses the same overwrite-or-add pattern as the description undo: existing codes get
            // the saved values, missing ones get a clone, and entries without a code are skipped.
            foreach (ZenviVoDicValue oldValue in deletedValues)
            {
                if (oldValue == null || string.IsNullOrWhiteSpace(oldValue.ValCode))
                    continue;

                ZenviVoDicValue currentValue =
                    FindGeneralValueByCode(oldValue.ValCode);

                if (currentValue != null)
                    oldValue.Copy(currentValue);
                else
                    RepositoryDev.Model.General.Values.Add(oldValue.Clone());
            }

            // Dictionary snapshots are optional. Each item must be a JObject with a non-blank
            // DictionaryCode and a non-null Dictionary; other items are skipped.
            if (state["DictionarySnapshots"] is JArray dictionaryArray)
            {
                foreach (JToken item in dictionaryArray)
                {
                    if (!(item is JObject snapshot))
                        continue;

                    string dictionaryCode =
                        snapshot.Value<string>("DictionaryCode");

                    JToken dictionaryToken = snapshot["Dictionary"];

                    if (string.IsNullOrWhiteSpace(dictionaryCode)
                        || dictionaryToken == null
                        || dictionaryToken.Type == JTokenType.Null)
                        continue;

                    ZenviVoDictionary oldDictionary =
                        dictionaryToken.ToObject<ZenviVoDictionary>();

                    if (oldDictionary == null)
                        continue;

                    // An existing, non-null dictionary is updated in place. Otherwise the saved
                    // dictionary is stored under its code through the indexer.
                    if (RepositoryDev.Model.Dictionaries.TryGetValue(
                            dictionaryCode,
                            out ZenviVoDictionary currentDictionary)
                        && currentDictionary != null)
                    {
                        oldDictionary.Copy(currentDictionary);
                    }
                    else
                    {
                        RepositoryDev.Model.Dictionaries[dictionaryCode] =
                            oldDictionary;
                    }
                }
            }

            // A deserialization failure for the sheet snapshots is caught and ignored. oldSheets
            // stays null and the sheet step is skipped.
            List<DraroTro.ZenviVoSheet> oldSheets = null;

            try
            {
                JToken sheetsToken = state["SheetSnapshots"];

                if (sheetsToken != null && sheetsToken.Type != JTokenType.Null)
                    oldSheets = sheetsToken.ToObject<List<DraroTro.ZenviVoSheet>>();
            }
            catch
            {
            }

            // The sheet list goes to ListSheetsSet on the first entry of the deserialized deleted
            // list. That list cannot be empty here, because empty lists were rejected above.
            if (oldSheets != null && oldSheets.Count > 0
                && deletedValues.Count > 0)
            {
                deletedValues[0].ListSheetsSet(oldSheets);
            }

            // Areas are restored in two passes. The first pass sets each area with a null
            // next-area code and records it; the second pass sets the next-area codes, so each
            // link is assigned only after every area in the snapshot has been assigned.
            if (state["AreaSnapshots"] is JArray areaArray)
            {
                var restoredAreaMembers =
                    new List<(
                        ZenviVoDicValue Member,
                        ZenviVoArea Area,
                        string NextAreaCode)>();

                foreach (JToken item in areaArray)
                {
                    if (!(item is JObject snapshot))
                        continue;

                    // Each area snapshot needs a non-blank GnCode and a non-null Area. Items
                    // missing either are skipped and take no part in the linking pass.
                    string areaCode = snapshot.Value<string>("GnCode");
                    JToken areaToken = snapshot["Area"];

                    if (string.IsNullOrWhiteSpace(areaCode)
                        || areaToken == null
                        || areaToken.Type == JTokenType.Null)
                    {
                        continue;
                    }

                    // This step runs after the General values are restored above, so that lookups
                    // by code can reach values that were just added back.
                    ZenviVoDicValue currentValue =
                        FindGeneralValueByCode(areaCode);

                    ZenviVoArea oldArea =
                        areaToken.ToObject<ZenviVoArea>();

                    // A missing key and an explicit JSON null both give a null next code, and such
                    // members keep the null link from the first pass.
                    string nextAreaCode =
                        snapshot["NextAreaCode"] == null
                        || snapshot["NextAreaCode"].Type == JTokenType.Null
                            ? null
                            : Convert.ToString(snapshot["NextAreaCode"]);

                    // The area is restored only when the General value exists and the snapshot
                    // parses to a non-null area. Otherwise the item is ignored.
                    if (currentValue != null && oldArea != null)
                    {
                        currentValue.Area =
                            (oldArea, null);

                        restoredAreaMembers.Add(
                            (currentValue, oldArea, nextAreaCode));
                    }
                }

                // Example: snapshots [X with next Y, Y with no next]. Pass one sets X=(areaX,null)
                // and Y=(areaY,null); pass two sets only X=(areaX,"Y").
                foreach (var member in restoredAreaMembers)
                {
                    if (!string.IsNullOrWhiteSpace(member.NextAreaCode))
                    {
                        member.Member.Area =
                            (member.Area, member.NextAreaCode);
                    }
                }
            }

            // A deserialization failure for the measure snapshots is caught and ignored, leaving
            // measures unrestored while the rest of the undo goes on.
            List<ZenviVoDicValue> oldMeasures = null;

            try
            {
                JToken measuresToken = state["MeasureSnapshots"];

                if (measuresToken != null
                    && measuresToken.Type != JTokenType.Null)
                {
                    oldMeasures =
                        measuresToken.ToObject<List<ZenviVoDicValue>>();
                }
            }
            catch
            {
            }

            if (oldMeasures != null)
            {
                foreach (ZenviVoDicValue oldMeasure in oldMeasures)
                {
                    if (oldMeasure == null
                        || string.IsNullOrWhiteSpace(oldMeasure.ValCode))
                    {
                        continue;
                    }

                    // Measures are matched by ValCode, ignoring case. List.Find returns the first
                    // match or null, and null leads to adding a clone.
                    ZenviVoDicValue currentMeasure =
                        RepositoryDev.Model.Measures.Values.Find(
                            value => value != null
                            && string.Equals(
                                value.ValCode,
                                oldMeasure.ValCode,
                                StringComparison.OrdinalIgnoreCase));

                    if (currentMeasure != null)
                        oldMeasure.Copy(currentMeasure);
                    else
                        RepositoryDev.Model.Measures.Values.Add(
                            oldMeasure.Clone());
                }
            }

            // Validation runs after every part of the snapshot has been applied. If it fails, the
            // operation stays pending and the view is not refreshed.
            if (!ValidateGeneralHierarchyAfterUndo())
                return false;

            ZenviVoOperationManager.RemovePendingOperation(operation.ExecutionId);
            // The tree is rebuilt before the object view is refreshed, so the restored nodes exist
            // when the view is refreshed.
            DevelopmentGnTreeView.GTVRefresh(true);

            // The root code saved in the snapshot is preferred. Value<string> gives null for a
            // missing key, and then the restore code of the operation is used.
            RefreshDevelopmentObjectAfterUndo(
                state.Value<string>("RootGnCode") ?? objectCode);

            return true;
        }

        #endregion
        #region Метод UndoEditDictionaryPropertiesOperation
        /// <summary>
        /// Восстанавливает свойства справочника по сохраненному перед операцией словарю.
        /// </summary>
        private bool UndoEditDictionaryPropertiesOperation(
    ZenviVoExecutedOperation operation)
        {
            // The code is worked out before the null check on operation. Both a null operation and
            // a blank code return false without a message.
            string objectCode = GetOperationRestoreObjectCode(operation);

            if (operation == null || string.IsNullOrWhiteSpace(objectCode))
                return false;

            // Without a saved JSON string there is nothing to restore, so the user is told and
            // nothing is changed.
            if (string.IsNullOrWhiteSpace(operation.ObjectJsonBeforeExecution))
            {
                MessageBox.Show(
                    "Для операции редактирования свойств справочника не сохранено исходное состояние.",
                    "Отмена операции",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Asterisk);

                return false;
            }

            // The dictionary must already exist under the code. Unlike the delete undo, this
            // handler never creates a missing dictionary.
            if (!RepositoryDev.Model.Dictionaries.TryGetValue(
                objectCode,
                out ZenviVoDictionary currentDictionary)
                || currentDictionary == null)
            {
                MessageBox.Show(
                    "Не удалось найти справочник для восстановления свойств.",
                    "Отмена операции",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Asterisk);

                return false;
            }

            // By default the whole saved string is treated as the dictionary JSON. A wrapper with
            // StateType "DictionaryProperties" replaces that with its DictionaryJson and
            // GeneralValueJson fields. For example, a wrapper of the form
            // {"StateType":"DictionaryProperties","DictionaryJson":"...","GeneralValueJson":"..."}
            // yields both strings, while a plain dictionary object leaves generalValueJson null.
            string dictionaryJson = operation.ObjectJsonBeforeExecution;
            string generalValueJson = null;

            JObject state = DeserializeJsonObject(
                operation.ObjectJsonBeforeExecution);

            if (state != null
                && string.Equals(
                    state.Value<string>("StateType"),
                    "DictionaryProperties",
                    StringComparison.OrdinalIgnoreCase))
            {
                dictionaryJson = state.Value<string>("DictionaryJson");
                generalValueJson = state.Value<string>("GeneralValueJson");
            }

            ZenviVoDictionary oldDictionary;

            // A parse exception and a null result are handled the same way, by the message below.
            try
            {
                oldDictionary =
                    JsonConvert.DeserializeObject<ZenviVoDictionary>(
                        dictionaryJson);
            }
            catch
            {
                oldDictionary = null;
            }

            if (oldDictionary == null)
            {
                MessageBox.Show(
                    "Не удалось прочитать исходные свойства справочника.",
                    "Отмена операции",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Asterisk);

                return false;
            }

            // The dictionary fields are written before the General value is looked up. If that
            // lookup or its copy fails, the method returns false with the dictionary already
            // restored and the operation still pending.
            oldDictionary.Copy(currentDictionary);

            // Старые операции могут содержать только состояние словаря.
            // Новые операции также содержат состояние соответствующего
            // объекта General, поэтому оно восстанавливается вместе
            // с полями словаря.
            if (!string.IsNullOrWhiteSpace(generalValueJson))
            {
                ZenviVoDicValue currentGeneralValue =
                    FindGeneralValueByCode(objectCode);

                if (currentGeneralValue == null)
                {
                    MessageBox.Show(
                        "Не удалось найти объект справочника в General для восстановления свойств.",
                        "Отмена операции",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Asterisk);

                    return false;
                }

                // TryCopyFromJson supplies its own error text, which is shown to the user
                // unchanged.
                if (!currentGeneralValue.TryCopyFromJson(
                        generalValueJson,
                        out string restoreError))
                {
                    MessageBox.Show(
                        restoreError,
                        "Отмена операции",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Asterisk);

                    return false;
                }
            }

            // The hierarchy is validated only after both the dictionary and the General value are
            // restored.
            if (!ValidateGeneralHierarchyAfterUndo())
                return false;

            // Removing the pending operation after a successful check marks the undo as complete;
            // the view is refreshed last.
            ZenviVoOperationManager.RemovePendingOperation(operation.ExecutionId);

            RefreshDevelopmentObjectAfterUndo(objectCode);

            return true;
        }

        #endregion
    }
}
