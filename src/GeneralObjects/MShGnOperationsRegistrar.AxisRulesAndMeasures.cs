/*
 * Implements the operations that edit, delete and move an area's axis format rules and that edit
 * an area's measures. Each handler takes the area code from the input's "gnCode" or, failing that,
 * from the target's ObjectId, looks the area up, and checks its arguments before changing
 * anything. It copies the rule or values before the change, so it can return Cancelled when
 * nothing differed and can build a restore payload. Measures can come from a "measureChanges"
 * batch, from a full "measuresValues" list, or from an editor dialog that opens only for UI
 * launches. Every measures path ends in ValidateAreaMeasuresResult, which also checks that
 * identifiers are unique across the model.
 */
using ElveBex.DraroTro;
using ElveBex.ZENVIVONavigator.GnArea;
using Microsoft.Office.Tools.Ribbon;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.CodeDom;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace ElveBex.GeneralObjects
{
    public static partial class MShGnOperationsRegistrar
    {
        /// <summary>
        /// Finds the rule by sessionUniqueKey (or by an explicit iList) and clones it. It merges
        /// the "axisFormatRule" JSON patch onto the clone and writes the result back with
        /// SetAxisFormatRule only when the merged rule differs from the clone. The output carries
        /// the index and key that SetAxisFormatRule returns, plus a restore payload built from the
        /// rule as it was before the edit.
        /// </summary>
        private static MShOperationResult ExecuteEditAreaAxisFormatRuleOperation(MShOperationExecutionContext context)
        {
            // A null context gives a null input object, so the lookup still runs; only a missing
            // or whitespace code falls back to the target's ObjectId.
            string gnCode = GetOptionalString(context == null ? null : context.InputData, "gnCode");
            if (string.IsNullOrWhiteSpace(gnCode) &&
                context != null &&
                context.Target != null)
            {
                gnCode = context.Target.ObjectId;
            }

            if (string.IsNullOrWhiteSpace(gnCode))
            {
                return MShOperationResult.Fail(
                    "Не задан код области данных для редактирования правила форматирования.",
                    "Некорректные аргументы операции.");
            }

            MShArea area = FindAreaByCode(gnCode);
            if (area == null)
            {
                return MShOperationResult.Fail("Не найдена область данных с кодом '" + gnCode + "'.");
            }

            JObject arguments = context == null ? null : context.InputData;
            long sessionUniqueKey;
            // The key is mandatory here: there is no fallback that infers it from an index.
            if (!TryGetInt64(arguments, "sessionUniqueKey", out sessionUniqueKey))
            {
                return MShOperationResult.Fail(
                    "Не задан уникальный номер правила форматирования sessionUniqueKey.",
                    "Некорректные аргументы операции.");
            }

            int iList;
            // When iList is given it is used as sent, and the key goes with it to
            // GetAxisFormatRule. Only when iList is absent is the position looked up from the key.
            if (!TryGetInteger(arguments, "iList", out iList))
            {
                iList = FindAxisFormatRuleIndex(area, sessionUniqueKey);
            }

            // Any negative index fails here, whether the caller passed it or the lookup returned
            // it.
            if (iList < 0)
            {
                return MShOperationResult.Fail(
                    "Не найдено правило форматирования по sessionUniqueKey.",
                    "Некорректные аргументы операции.");
            }

            // The rule is cloned before the patch is merged, so the equality check and the restore
            // payload both work from a copy taken before any change.
            MShAxisFormatRule originalRule = CloneAxisFormatRule(area.GetAxisFormatRule(iList, sessionUniqueKey));
            if (originalRule == null)
            {
                return MShOperationResult.Fail(
                    "Не найдено исходное правило форматирования для редактирования.",
                    "Некорректные аргументы операции.");
            }

            // The property name is matched case-insensitively. A property present with a JSON null
            // value is treated the same as a missing one.
            JToken axisFormatRuleToken = arguments == null ? null : arguments.GetValue(
                "axisFormatRule",
                StringComparison.OrdinalIgnoreCase);
            if (axisFormatRuleToken == null || axisFormatRuleToken.Type == JTokenType.Null)
            {
                return MShOperationResult.Fail(
                    "Не задан PATCH axisFormatRule для редактирования правила форматирования.",
                    "Некорректные аргументы операции.");
            }

            MShAxisFormatRule editedRule = MergeJsonPatch<MShAxisFormatRule>(originalRule, axisFormatRuleToken);
            // The key is forced back onto the merged rule, so a patch cannot change which rule it
            // identifies.
            editedRule.SessionUniqueKey = sessionUniqueKey;

            // A patch that leaves every compared field unchanged ends as Cancelled and
            // SetAxisFormatRule is never called.
            if (AreAxisFormatRulesEqual(originalRule, editedRule))
            {
                return MShOperationResult.Cancelled("Изменения правила форматирования отсутствуют.");
            }

            ValueTuple<int, long, MShAxisFormatRule> result = area.SetAxisFormatRule(iList, editedRule, sessionUniqueKey);
            // The tuple holds (index, key, rule). A null rule or a negative index or key is
            // treated as failure, and no output is built.
            if (result.Item3 == null || result.Item1 < 0 || result.Item2 < 0L)
            {
                return MShOperationResult.Fail("Не удалось отредактировать правило форматирования.");
            }

            JObject output = new JObject();
            SetAreaLikeEditedObjectOutput(output, gnCode);
            output["iList"] = result.Item1;
            output["sessionUniqueKey"] = result.Item2;
            // The restore payload pairs the new index and key with the pre-edit clone, so the edit
            // can be reversed by writing that rule back at that position.
            output["dictionaryValuesRestoreJson"] = BuildAreaAxisFormatRuleEditRestoreJson(
                result.Item1,
                result.Item2,
                originalRule);

            return MShOperationResult.Ok("", output);
        }

        /// <summary>
        /// Deletes the rule identified by sessionUniqueKey after cloning it. The clone goes into
        /// the restore payload, so the rule can be put back at the index it held.
        /// </summary>
        private static MShOperationResult ExecuteDeleteAreaAxisFormatRuleOperation(MShOperationExecutionContext context)
        {
            string gnCode = GetOptionalString(context == null ? null : context.InputData, "gnCode");
            if (string.IsNullOrWhiteSpace(gnCode) &&
                context != null &&
                context.Target != null)
            {
                gnCode = context.Target.ObjectId;
            }

            if (string.IsNullOrWhiteSpace(gnCode))
            {
                return MShOperationResult.Fail(
                    "Не задан код области данных для удаления правила форматирования.",
                    "Некорректные аргументы операции.");
            }

            MShArea area = FindAreaByCode(gnCode);
            if (area == null)
            {
                return MShOperationResult.Fail("Не найдена область данных с кодом '" + gnCode + "'.");
            }

            JObject arguments = context == null ? null : context.InputData;
            long sessionUniqueKey;
            if (!TryGetInt64(arguments, "sessionUniqueKey", out sessionUniqueKey))
            {
                return MShOperationResult.Fail(
                    "Не задан уникальный номер правила форматирования sessionUniqueKey.",
                    "Некорректные аргументы операции.");
            }

            int keyIndex = FindAxisFormatRuleIndex(area, sessionUniqueKey);
            int iList;
            if (!TryGetInteger(arguments, "iList", out iList))
            {
                iList = keyIndex;
            }

            if (keyIndex < 0 || iList < 0)
            {
                return MShOperationResult.Fail(
                    "Не найдено правило форматирования по sessionUniqueKey.",
                    "Некорректные аргументы операции.");
            }

            iList = keyIndex;
            // The copy is taken before DeleteAxisFormatRule runs, so the rule's contents are still
            // available for the restore payload.
            MShAxisFormatRule deletedRule = CloneAxisFormatRule(area.GetAxisFormatRule(iList, sessionUniqueKey));
            if (deletedRule == null)
            {
                return MShOperationResult.Fail(
                    "Не найдено правило форматирования для удаления.",
                    "Некорректные аргументы операции.");
            }

            area.DeleteAxisFormatRule(iList, sessionUniqueKey);

            JObject output = new JObject();
            SetAreaLikeEditedObjectOutput(output, gnCode);
            // The reported iList is the position the rule held before deletion, which is where a
            // restore would reinsert it.
            output["iList"] = iList;
            output["sessionUniqueKey"] = sessionUniqueKey;
            output["dictionaryValuesRestoreJson"] = BuildAreaAxisFormatRuleDeleteRestoreJson(
                iList,
                sessionUniqueKey,
                deletedRule);

            return MShOperationResult.Ok("", output);
        }

        /// <summary>
        /// Moves the rule with the given key so that it ends up at index iNewList. Afterwards it
        /// looks the rule up again to report where it actually landed, and returns Cancelled when
        /// the position did not change.
        /// </summary>
        private static MShOperationResult ExecuteMoveAreaAxisFormatRuleOperation(MShOperationExecutionContext context)
        {
            string gnCode = GetOptionalString(context == null ? null : context.InputData, "gnCode");
            if (string.IsNullOrWhiteSpace(gnCode) &&
                context != null &&
                context.Target != null)
            {
                gnCode = context.Target.ObjectId;
            }

            if (string.IsNullOrWhiteSpace(gnCode))
            {
                return MShOperationResult.Fail(
                    "Не задан код области данных для перемещения правила форматирования.",
                    "Некорректные аргументы операции.");
            }

            MShArea area = FindAreaByCode(gnCode);
            if (area == null)
            {
                return MShOperationResult.Fail("Не найдена область данных с кодом '" + gnCode + "'.");
            }

            JObject arguments = context == null ? null : context.InputData;
            long sessionUniqueKey;
            if (!TryGetInt64(arguments, "sessionUniqueKey", out sessionUniqueKey))
            {
                return MShOperationResult.Fail(
                    "Не задан уникальный номер правила форматирования sessionUniqueKey.",
                    "Некорректные аргументы операции.");
            }

            // iNewList is the wanted final position of the rule.
            // ConvertAxisFormatRuleFinalIndexToMoveArgument turns it into the argument that
            // MoveAxisFormatRule takes.
            int toList;
            if (!TryGetInteger(arguments, "iNewList", out toList))
            {
                return MShOperationResult.Fail(
                    "Не задана новая позиция правила форматирования iNewList.",
                    "Некорректные аргументы операции.");
            }

            int keyIndex = FindAxisFormatRuleIndex(area, sessionUniqueKey);
            int iList;
            if (!TryGetInteger(arguments, "iList", out iList))
            {
                iList = keyIndex;
            }

            // As in delete, a passed iList only has to be non-negative. All later steps use
            // keyIndex, the position found from the key.
            if (keyIndex < 0 || iList < 0)
            {
                return MShOperationResult.Fail(
                    "Не найдено правило форматирования для перемещения.",
                    "Некорректные аргументы операции.");
            }

            // The check compares against the real current position, so asking to move a rule from
            // 3 to 3 ends as Cancelled before MoveAxisFormatRule is called.
            if (toList == keyIndex)
            {
                return MShOperationResult.Cancelled("Позиция правила форматирования не изменилась.");
            }

            int moveArgument = ConvertAxisFormatRuleFinalIndexToMoveArgument(keyIndex, toList);
            area.MoveAxisFormatRule(keyIndex, sessionUniqueKey, moveArgument);

            // The position is read back from the area, not computed, so the output reflects what
            // MoveAxisFormatRule actually did.
            int resultIndex = FindAxisFormatRuleIndex(area, sessionUniqueKey);
            if (resultIndex < 0)
            {
                return MShOperationResult.Fail(
                    "Правило форматирования было перемещено некорректно: после MoveAxisFormatRule строка не найдена.");
            }

            // A move that left the rule where it was is reported as Cancelled, even though
            // MoveAxisFormatRule was called.
            if (keyIndex == resultIndex)
            {
                return MShOperationResult.Cancelled("Позиция правила форматирования не изменилась.");
            }

            JObject output = new JObject();
            SetAreaLikeEditedObjectOutput(output, gnCode);
            output["iList"] = resultIndex;
            output["oldIList"] = keyIndex;
            output["sessionUniqueKey"] = sessionUniqueKey;
            // Only the key and the old index are needed to restore, because moving the same rule
            // back to keyIndex undoes the change.
            output["dictionaryValuesRestoreJson"] = BuildAreaAxisFormatRuleMoveRestoreJson(
                sessionUniqueKey,
                keyIndex);

            return MShOperationResult.Ok("", output);
        }

        /// <summary>
        /// Replaces an area's measures. The source is picked in this order: a "measureChanges"
        /// array, then a full "measuresValues" list, then an interactive MeasValueEditor that opens
        /// only when the launch source is UI. The result is cloned, reduced to entries that belong
        /// to this area, and compared with the original. Only a real difference is written to the
        /// area and reported as Ok.
        /// </summary>
        private static MShOperationResult ExecuteEditAreaMeasuresOperation(MShOperationExecutionContext context)
        {
            string gnCode = GetOptionalString(context == null ? null : context.InputData, "gnCode");
            if (string.IsNullOrWhiteSpace(gnCode) && context != null && context.Target != null)
            {
                gnCode = context.Target.ObjectId;
            }

            if (string.IsNullOrWhiteSpace(gnCode))
            {
                return MShOperationResult.Fail(
                    "Не задан код области данных для редактирования переменных.",
                    "Некорректные аргументы операции.");
            }

            MShArea area = FindAreaByCode(gnCode);
            if (area == null)
            {
                return MShOperationResult.Fail("Не найдена область данных с кодом '" + gnCode + "'.");
            }

            // The originals are cloned before anything can touch them, so the later comparison
            // sees the state before the change.
            List<MShDicValue> originalValues = CloneAreaMeasuresValues(area.MeasuresValues) ?? new List<MShDicValue>();
            List<MShDicValue> result = null;

            JObject arguments = context == null ? null : context.InputData;
            // The "as" cast yields null for any non-array token, so an object or a string under
            // "measureChanges" falls through to the "measuresValues" path.
            JArray changes = arguments == null ? null : arguments["measureChanges"] as JArray;
            if (changes != null)
            {
                string errorMessage;
                if (!TryApplyAreaMeasureChanges(area, changes, out result, out errorMessage))
                {
                    return MShOperationResult.Fail(errorMessage, "Некорректные изменения переменных области.");
                }
            }
            else
            {
                JToken measuresValuesToken = arguments == null ? null : arguments["measuresValues"];
                if (measuresValuesToken != null && measuresValuesToken.Type != JTokenType.Null)
                {
                    // A full list is taken as the complete new state of the area's measures and
                    // must pass the same validation as the other paths.
                    result = measuresValuesToken.ToObject<List<MShDicValue>>();
                    string validationMessage;
                    if (!ValidateAreaMeasuresResult(area, result, out validationMessage))
                    {
                        return MShOperationResult.Fail(validationMessage, "Некорректный measuresValues.");
                    }
                }
                else
                {
                    // Only UI launches may open a dialog. Any other source that supplies neither
                    // measureChanges nor measuresValues fails.
                    if (context == null || context.Request == null || context.Request.Source != MShOperationLaunchSource.UI)
                    {
                        return MShOperationResult.Fail(
                            "Не передан массив measureChanges для редактирования переменных области данных.",
                            "Некорректные аргументы операции.");
                    }

                    // The editor is disposed when the block ends. Closing it without confirming
                    // (IsEnter false) ends as Cancelled.
                    using (MeasValueEditor measuresEditor = new MeasValueEditor(area))
                    {
                        measuresEditor.ShowDialog();
                        if (!measuresEditor.IsEnter)
                        {
                            return MShOperationResult.Cancelled("Редактирование переменных области данных отменено пользователем.");
                        }

                        result = measuresEditor.ResultValues;
                    }

                    string validationMessage;
                    if (!ValidateAreaMeasuresResult(area, result, out validationMessage))
                    {
                        return MShOperationResult.Fail(validationMessage, "Некорректный результат MeasValueEditor.");
                    }
                }
            }

            result = CloneAreaMeasuresValues(result) ?? new List<MShDicValue>();
            // Keeps only entries that have at least 9 attribute slots and whose slot 2 matches
            // gnCode case-insensitively. Entries that belong to other areas are dropped before the
            // comparison and the assignment.
            List<MShDicValue> areaOutputValues = result
                .Where(Value => Value != null
                    && Value.AttrVals != null
                    && Value.AttrVals.Length > 8
                    && string.Equals(gnCode, Convert.ToString(Value.AttrVals[2]), StringComparison.OrdinalIgnoreCase))
                .ToList();
            // When the filtered list equals the original, the area is left untouched and the
            // result is Cancelled.
            if (AreAreaMeasuresValuesEqual(originalValues, areaOutputValues))
            {
                return MShOperationResult.Cancelled("Изменения переменных области данных отсутствуют.");
            }

            // Entries marked deleted stay in the assigned list with their deleted state. The count
            // below excludes them.
            area.MeasuresValues = areaOutputValues;

            JObject output = new JObject();
            SetAreaLikeEditedObjectOutput(output, gnCode);
            output["measureCount"] = areaOutputValues.Count(Value => Value.State != (int)MShState.deleted);

            JArray createdMeasures = new JArray();
            // createdMeasures is filled only on the measureChanges path, and only for ADD entries
            // whose identifier matches a non-deleted stored measure. Unmatched ADDs are skipped,
            // so the array can be shorter than the number of ADD changes.
            if (changes != null)
            {
                foreach (JObject change in changes.OfType<JObject>())
                {
                    string action = GetOptionalString(change, "action");
                    if (!string.Equals(action?.Trim(), "ADD", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    string requestedIdnt = GetOptionalString(change, "measureIdnt");
                    MShDicValue createdMeasure = areaOutputValues.FirstOrDefault(value =>
                        value != null
                        && value.State != (int)MShState.deleted
                        && string.Equals(value.GetMeasIdnt(), requestedIdnt, StringComparison.OrdinalIgnoreCase));
                    if (createdMeasure == null)
                    {
                        continue;
                    }

                    createdMeasures.Add(new JObject
                    {
                        ["name"] = createdMeasure.GetShortName(),
                        ["identifier"] = createdMeasure.GetMeasIdnt()
                    });
                }
            }

            output["createdMeasures"] = createdMeasures;
            return MShOperationResult.Ok("", output);
        }

        /// <summary>
        /// Applies the changes in order to a clone of the area's measures and stops at the first
        /// invalid change. The area itself is not modified. When every change applies, the whole
        /// list goes through ValidateAreaMeasuresResult, and the result and message of that check
        /// are returned.
        /// </summary>
        private static bool TryApplyAreaMeasureChanges(
            MShArea area,
            JArray changes,
            out List<MShDicValue> result,
            out string errorMessage)
        {
            // result is assigned before any check, so the caller always gets a list back, even
            // when the method fails.
            result = CloneAreaMeasuresValues(area == null ? null : area.MeasuresValues) ?? new List<MShDicValue>();
            errorMessage = null;
            if (area == null)
            {
                errorMessage = "Область данных не задана.";
                return false;
            }

            string areaSheetCode;
            string workbookIdent;
            string sheetIdent;
            // The owner context is resolved once, before any change. If it cannot be resolved, the
            // whole batch is rejected, even a batch that contains no ADD.
            if (!TryGetAreaMeasureOwnerContext(area, out areaSheetCode, out workbookIdent, out sheetIdent, out errorMessage))
            {
                return false;
            }

            // Later changes see the effect of earlier ones. For example, [ADD measureIdnt "X"]
            // followed by [UPDATE originalMeasureIdnt "X", unit "kg"] finds the measure that was
            // just added and sets its unit.
            for (int i = 0; i < changes.Count; i++)
            {
                JObject change = changes[i] as JObject;
                if (change == null)
                {
                    errorMessage = "measureChanges[" + i + "] должен быть JSON-объектом.";
                    return false;
                }

                string action = GetOptionalString(change, "action");
                // The action is trimmed and upper-cased, so " add" is accepted as ADD. A blank
                // action becomes null and is rejected.
                action = string.IsNullOrWhiteSpace(action) ? null : action.Trim().ToUpperInvariant();
                if (action != "ADD" && action != "UPDATE" && action != "DELETE" && action != "MOVE")
                {
                    errorMessage = "measureChanges[" + i + "].action должен быть ADD, UPDATE, DELETE или MOVE.";
                    return false;
                }

                MShDicValue target = FindAreaMeasureForChange(result, change);
                if (action == "ADD")
                {
                    // An ADD must not refer to an existing measure by valCode or by
                    // originalMeasureIdnt. A new measure is identified only by its measureIdnt.
                    if (!string.IsNullOrWhiteSpace(GetOptionalString(change, "valCode"))
                        || !string.IsNullOrWhiteSpace(GetOptionalString(change, "originalMeasureIdnt")))
                    {
                        errorMessage = "Для ADD нельзя передавать valCode или originalMeasureIdnt.";
                        return false;
                    }

                    if (target != null)
                    {
                        errorMessage = "measureChanges[" + i + "] ссылается на уже существующую переменную; используйте UPDATE.";
                        return false;
                    }

                    string shortName = GetOptionalString(change, "shortName");
                    string measureIdnt = GetOptionalString(change, "measureIdnt");
                    // The type is normalized before the emptiness check, so a value that
                    // normalizes to blank counts as missing.
                    string measureType = NormalizeMeasureType(GetOptionalString(change, "measureType"));
                    if (string.IsNullOrWhiteSpace(shortName) || string.IsNullOrWhiteSpace(measureIdnt) || string.IsNullOrWhiteSpace(measureType))
                    {
                        errorMessage = "Для ADD обязательны shortName, measureIdnt и measureType.";
                        return false;
                    }

                    if (!IsSupportedMeasureType(measureType))
                    {
                        errorMessage = "Неподдерживаемый тип переменной '" + measureType + "'.";
                        return false;
                    }

                    MShDictionary measuresDictionary = Globals.ThisAddIn.RepositoryDev.Model.Measures;
                    // The attribute array is sized from the model's Measures attribute list, or 11
                    // when that list is null. The ValCode comes from the temporary sequence, and
                    // the state is add.
                    MShDicValue created = new MShDicValue
                    {
                        ValCode = Convert.ToString(Globals.ThisAddIn.GetTemporySequenceForObject()),
                        ValName = shortName.Trim(),
                        AttrVals = new object[measuresDictionary.AttrList == null ? 11 : measuresDictionary.AttrList.Count],
                        HierLinks = CreateEmptyHierarchyLinks(measuresDictionary.HierList == null ? 0 : measuresDictionary.HierList.Count),
                        State = (int)MShState.add
                    };
                    // Called with 11 because slots 0 to 10 are written below. The layout is
                    // shortName, longName (shortName when absent), area code, sheet code, workbook
                    // ident, sheet ident, measureIdnt, type, sortNumber, unit, filter.
                    EnsureMeasureArrayLength(created, 11);
                    created.AttrVals[0] = shortName.Trim();
                    created.AttrVals[1] = GetOptionalString(change, "longName") ?? shortName.Trim();
                    created.AttrVals[2] = area.ObjCode;
                    created.AttrVals[3] = areaSheetCode;
                    created.AttrVals[4] = workbookIdent;
                    created.AttrVals[5] = sheetIdent;
                    created.AttrVals[6] = measureIdnt.Trim();
                    created.AttrVals[7] = measureType;
                    // GetNextMeasureSortNumber(result) is passed as the default for
                    // GetChangeSortNumber. A negative result from either source is rejected.
                    long sortNumber = GetChangeSortNumber(change, GetNextMeasureSortNumber(result));
                    if (sortNumber < 0L)
                    {
                        errorMessage = "sortNumber не может быть отрицательным.";
                        return false;
                    }

                    created.AttrVals[8] = sortNumber;
                    created.AttrVals[9] = GetOptionalString(change, "unit");
                    created.AttrVals[10] = GetOptionalString(change, "filter");
                    result.Add(created);
                    continue;
                }

                // UPDATE, DELETE and MOVE need a non-deleted measure matched by valCode or by
                // originalMeasureIdnt.
                if (target == null)
                {
                    errorMessage = "measureChanges[" + i + "] не ссылается на существующую переменную этой области.";
                    return false;
                }

                if (action == "DELETE")
                {
                    // A measure still in the add state is taken out of the list. Any other measure
                    // is only marked deleted and stays in the list. Because lookups skip deleted
                    // entries, a second DELETE of the same measure fails.
                    if (target.State == (int)MShState.add)
                    {
                        result.Remove(target);
                    }
                    else
                    {
                        target.State = (int)MShState.deleted;
                    }
                    continue;
                }

                if (action == "MOVE")
                {
                    // MOVE changes only slot 8 (sortNumber) and does not reorder the list. The
                    // token must be a JSON integer, so "5" as a string or 5.0 is rejected.
                    JToken sortNumberToken = change.GetValue("sortNumber", StringComparison.OrdinalIgnoreCase);
                    if (sortNumberToken == null || sortNumberToken.Type != JTokenType.Integer)
                    {
                        errorMessage = "Для MOVE обязателен целочисленный sortNumber.";
                        return false;
                    }

                    EnsureMeasureArrayLength(target, 11);
                    long movedSortNumber = sortNumberToken.Value<long>();
                    if (movedSortNumber < 0L)
                    {
                        errorMessage = "sortNumber не может быть отрицательным.";
                        return false;
                    }

                    target.AttrVals[8] = movedSortNumber;
                    MarkMeasureValueEdited(target);
                    continue;
                }

                // A property sent as JSON null still counts as present, because GetValue returns a
                // null-typed token rather than a null reference.
                bool hasEditableField = new[]
                {
                    "shortName",
                    "longName",
                    "measureIdnt",
                    "measureType",
                    "sortNumber",
                    "unit",
                    "filter"
                }.Any(propertyName => change.GetValue(propertyName, StringComparison.OrdinalIgnoreCase) != null);
                if (!hasEditableField)
                {
                    errorMessage = "Для UPDATE необходимо передать хотя бы одно изменяемое поле.";
                    return false;
                }

                EnsureMeasureArrayLength(target, 11);
                ApplyOptionalMeasureString(change, "shortName", target, 0, true);
                ApplyOptionalMeasureString(change, "longName", target, 1, false);
                ApplyOptionalMeasureString(change, "measureIdnt", target, 6, false);
                // The type is checked only when the property is present. An UPDATE without
                // measureType keeps the stored type.
                if (change.GetValue("measureType", StringComparison.OrdinalIgnoreCase) != null)
                {
                    string changedMeasureType = NormalizeMeasureType(GetOptionalString(change, "measureType"));
                    if (!IsSupportedMeasureType(changedMeasureType))
                    {
                        errorMessage = "Неподдерживаемый тип переменной '" + changedMeasureType + "'.";
                        return false;
                    }

                    target.AttrVals[7] = changedMeasureType;
                }
                // Unlike MOVE, this token is not checked for integer type: it is converted with
                // Value<long>, and the result must be non-negative.
                JToken sortToken = change.GetValue("sortNumber", StringComparison.OrdinalIgnoreCase);
                if (sortToken != null)
                {
                    long changedSortNumber = sortToken.Value<long>();
                    if (changedSortNumber < 0L)
                    {
                        errorMessage = "sortNumber не может быть отрицательным.";
                        return false;
                    }

                    target.AttrVals[8] = changedSortNumber;
                }
                ApplyOptionalMeasureString(change, "unit", target, 9, false);
                ApplyOptionalMeasureString(change, "filter", target, 10, false);
                // ValName is resynchronized from slot 0, so it always matches the shortName after
                // an UPDATE.
                target.ValName = Convert.ToString(target.AttrVals[0]);
                MarkMeasureValueEdited(target);
            }

            // Validation runs on the whole resulting list, not just on the changed entries.
            return ValidateAreaMeasuresResult(area, result, out errorMessage);
        }

        /// <summary>
        /// Returns the first non-deleted value whose ValCode matches valCode or whose identifier
        /// matches originalMeasureIdnt, both case-insensitively. When both strings are blank,
        /// nothing can match and the result is null.
        /// </summary>
        private static MShDicValue FindAreaMeasureForChange(List<MShDicValue> values, JObject change)
        {
            string valCode = GetOptionalString(change, "valCode");
            string originalIdnt = GetOptionalString(change, "originalMeasureIdnt");
            return values?.FirstOrDefault(Value => Value != null
                && Value.State != (int)MShState.deleted
                && ((!string.IsNullOrWhiteSpace(valCode) && string.Equals(Value.ValCode, valCode, StringComparison.OrdinalIgnoreCase))
                    || (!string.IsNullOrWhiteSpace(originalIdnt) && string.Equals(Value.GetMeasIdnt(), originalIdnt, StringComparison.OrdinalIgnoreCase))));
        }

        /// <summary>
        /// Walks the General dictionary upward from the area's entry, following the parent code in
        /// the first hierarchy link (Item2). The parent is either the table-data group from the
        /// settings or a sheet whose own first link leads to its workbook. Returns the sheet code
        /// and the identifiers of the sheet and the workbook, which ADD writes into slots 3 to 5.
        /// </summary>
        private static bool TryGetAreaMeasureOwnerContext(
            MShArea area,
            out string sheetCode,
            out string workbookIdent,
            out string sheetIdent,
            out string errorMessage)
        {
            sheetCode = null;
            workbookIdent = null;
            sheetIdent = null;
            errorMessage = null;

            List<MShDicValue> generalValues = Globals.ThisAddIn.RepositoryDev.Model.General.Values;
            MShDicValue areaValue = generalValues.FirstOrDefault(Value => Value != null && string.Equals(Value.ValCode, area.ObjCode, StringComparison.OrdinalIgnoreCase));
            if (areaValue == null || areaValue.HierLinks == null || areaValue.HierLinks.Length == 0)
            {
                errorMessage = "Не удалось определить родителя области '" + area.ObjCode + "'.";
                return false;
            }

            // This comparison is case-sensitive, unlike the ValCode lookups. A table-data parent
            // uses the group code as both the sheet code and the sheet ident, with "NONE" as the
            // workbook ident.
            if (Properties.Settings.Default.GnTableDataGroupCode.Equals(areaValue.HierLinks[0].Item2))
            {
                sheetCode = Properties.Settings.Default.GnTableDataGroupCode;
                sheetIdent = Properties.Settings.Default.GnTableDataGroupCode;
                workbookIdent = "NONE";
                return true;
            }

            MShDicValue sheetValue = generalValues.FirstOrDefault(Value => Value != null && string.Equals(Value.ValCode, areaValue.HierLinks[0].Item2, StringComparison.OrdinalIgnoreCase));
            if (sheetValue == null || sheetValue.HierLinks == null || sheetValue.HierLinks.Length == 0)
            {
                errorMessage = "Не удалось определить лист области '" + area.ObjCode + "'.";
                return false;
            }

            MShDicValue workbookValue = generalValues.FirstOrDefault(Value => Value != null && string.Equals(Value.ValCode, sheetValue.HierLinks[0].Item2, StringComparison.OrdinalIgnoreCase));
            if (workbookValue == null)
            {
                errorMessage = "Не удалось определить книгу области '" + area.ObjCode + "'.";
                return false;
            }

            sheetCode = sheetValue.ValCode;
            // The identifiers are read from attribute slot 3. A sheet or workbook with fewer than
            // 4 attributes gives null rather than a failure.
            sheetIdent = sheetValue.AttrVals != null && sheetValue.AttrVals.Length > 3 ? Convert.ToString(sheetValue.AttrVals[3]) : null;
            workbookIdent = workbookValue.AttrVals != null && workbookValue.AttrVals.Length > 3 ? Convert.ToString(workbookValue.AttrVals[3]) : null;
            return true;
        }

        /// <summary>
        /// Every entry needs at least 9 attribute slots, including entries of other areas and
        /// deleted ones. The stricter field checks apply only to non-deleted entries of this area.
        /// Identifiers must be unique across the whole model.
        /// </summary>
        private static bool ValidateAreaMeasuresResult(MShArea area, List<MShDicValue> values, out string errorMessage)
        {
            errorMessage = null;
            if (values == null)
            {
                errorMessage = "Список переменных не задан.";
                return false;
            }

            foreach (MShDicValue value in values)
            {
                if (value == null || value.AttrVals == null || value.AttrVals.Length <= 8)
                {
                    errorMessage = "Список переменных содержит объект без обязательной структуры AttrVals.";
                    return false;
                }

                if (!string.Equals(area.ObjCode, Convert.ToString(value.AttrVals[2]), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (value.State == (int)MShState.deleted)
                {
                    continue;
                }

                if (string.IsNullOrWhiteSpace(Convert.ToString(value.AttrVals[0])))
                {
                    errorMessage = "У активной переменной не задано shortName.";
                    return false;
                }

                if (string.IsNullOrWhiteSpace(Convert.ToString(value.AttrVals[6])))
                {
                    errorMessage = "У активной переменной не задан measureIdnt.";
                    return false;
                }

                string measureType = NormalizeMeasureType(Convert.ToString(value.AttrVals[7]));
                if (!IsSupportedMeasureType(measureType))
                {
                    errorMessage = "У переменной '" + Convert.ToString(value.AttrVals[6]) + "' задан неподдерживаемый тип '" + Convert.ToString(value.AttrVals[7]) + "'.";
                    return false;
                }

                // Writes the normalized type back into the entry, so validation also changes the
                // values it checks.
                value.AttrVals[7] = measureType;
                long sortNumber;
                // sortNumber is parsed from its string form: a stored long 3 passes as "3", while
                // null becomes "" and fails, as do non-numeric text and negative values.
                if (!long.TryParse(Convert.ToString(value.AttrVals[8]), out sortNumber) || sortNumber < 0L)
                {
                    errorMessage = "У переменной '" + Convert.ToString(value.AttrVals[6]) + "' должен быть задан неотрицательный целочисленный sortNumber.";
                    return false;
                }
            }

            // Combines the model's non-deleted measures of other areas with the candidate list's
            // non-deleted measures of this area. The repository's old copies of this area's
            // measures are excluded, so renaming within the area is not reported as a clash with
            // itself.
            IEnumerable<MShDicValue> otherModelValues = Globals.ThisAddIn.RepositoryDev.Model.Measures.Values
                .Where(Value => Value != null
                    && Value.State != (int)MShState.deleted
                    && Value.AttrVals != null
                    && Value.AttrVals.Length > 6
                    && !string.Equals(area.ObjCode, Convert.ToString(Value.AttrVals[2]), StringComparison.OrdinalIgnoreCase));
            IEnumerable<MShDicValue> areaValues = values.Where(Value => Value != null
                && Value.State != (int)MShState.deleted
                && Value.AttrVals != null
                && Value.AttrVals.Length > 6
                && string.Equals(area.ObjCode, Convert.ToString(Value.AttrVals[2]), StringComparison.OrdinalIgnoreCase));
            // Identifiers are trimmed and grouped case-insensitively. For example, "Rev" in
            // another area and " rev" here form one group of two, which is reported as a
            // duplicate. Repeats within this area alone are caught the same way.
            List<string> duplicateIdentifiers = otherModelValues.Concat(areaValues)
                .Select(Value => Convert.ToString(Value.AttrVals[6]))
                .Where(Identifier => !string.IsNullOrWhiteSpace(Identifier))
                .Select(Identifier => Identifier.Trim())
                .GroupBy(Identifier => Identifier, StringComparer.OrdinalIgnoreCase)
                .Where(Group => Group.Count() > 1)
                .Select(Group => Group.Key)
                .ToList();
            if (duplicateIdentifiers.Count > 0)
            {
                errorMessage = "Идентификатор переменной должен быть уникальным во всей модели. Дубликаты: " + string.Join(", ", duplicateIdentifiers) + ".";
                return false;
            }

            return true;
        }
    }
}
