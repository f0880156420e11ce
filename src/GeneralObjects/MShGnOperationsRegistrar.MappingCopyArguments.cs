/*
 * Builds edited copies of two kinds of stored settings from a JSON argument: the task action used
 * for external data mapping, and the copy profile of a Copy object. Each builder finds the object
 * by code, checks its type, clones its current settings and overwrites only the sections whose
 * JSON property is present. It checks every area, measure and dictionary code against the
 * development repository model. The first problem sets errorMessage and returns null, so callers
 * get either a fully rewritten clone or nothing. The copy builder then rebuilds its dimension rows
 * and checks its measure pairs against the final areas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElveBex;
using ElveBex.DraroTro;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElveBex.GeneralObjects
{
    public static partial class MShGnOperationsRegistrar
    {
        /// <summary>
        /// Returns the cloned task action of gnCode with the JSON sections applied, or null with
        /// errorMessage set. A section that is present replaces the old collection as a whole and
        /// is never merged with it, so an empty array leaves that section with no rows. Sections
        /// that are absent keep their cloned values.
        /// </summary>
        private static MshTaskAction BuildExternalDataMappingArgument(string gnCode, JObject mapping, MShOperationExecutionContext context, MSHGnTypes gnType, out string errorMessage)
        {
            errorMessage = null;
            // An object with no properties, such as {}, is rejected like null, so a mapping must
            // carry at least one property.
            if (mapping == null || !mapping.Properties().Any())
            {
                errorMessage = "Не передан непустой объект mapping.";
                return null;
            }

            MShDicValue gnValue = FindGeneralValueByCode(gnCode);
            if (gnValue == null || gnValue.TaskAction == null)
            {
                errorMessage = "Не найдено действие задания с кодом '" + gnCode + "'.";
                return null;
            }
            // GetGnType returns an int and is compared with the enum's numeric value. A code that
            // has a task action but belongs to another object type is rejected here.
            if (gnValue.GetGnType() != Convert.ToInt32(gnType))
            {
                errorMessage = "Тип объекта '" + gnCode + "' не соответствует операции " + GetConfigureExternalDataMappingOperationCode(gnType) + ".";
                return null;
            }

            // All codes are checked against the development repository. When the add-in or its
            // repository is absent, the model check below reports the error.
            MShFullModel repository = Globals.ThisAddIn != null ? Globals.ThisAddIn.RepositoryDev : null;
            if (repository == null || repository.Model == null)
            {
                errorMessage = "Не найдена модель разработки для настройки mapping.";
                return null;
            }

            MshTaskAction action = gnValue.TaskAction.Clone();
            // isMeasMapping is the stored mode. resolvedIsMeasMapping is read from the JSON with
            // the stored mode passed as the default.
            bool isMeasMapping = action.IsMeasMapping;
            bool resolvedIsMeasMapping = GetOptionalBoolean(mapping, "isMeasMapping", isMeasMapping);
            bool hasMeasureMappings = HasJsonProperty(mapping, "measureMappings");
            bool hasAreas = HasJsonProperty(mapping, "areas");

            // measureMappings go only with measure mode and areas only with area mode. These three
            // checks reject any mix of the two lists, or a list that does not fit the resolved
            // mode.
            if (hasMeasureMappings && hasAreas)
            {
                errorMessage = "mapping не должен одновременно содержать measureMappings и areas.";
                return null;
            }
            if (resolvedIsMeasMapping && hasAreas)
            {
                errorMessage = "При isMeasMapping=true используется measureMappings, а не areas.";
                return null;
            }
            if (!resolvedIsMeasMapping && hasMeasureMappings)
            {
                errorMessage = "При isMeasMapping=false используется areas, а не measureMappings.";
                return null;
            }
            // Switching mode requires the new list. For example, stored mode false with
            // isMeasMapping=true and no measureMappings is rejected, because the old area rows
            // would be cleared and nothing would replace them.
            if (resolvedIsMeasMapping != isMeasMapping && ((resolvedIsMeasMapping && !hasMeasureMappings) || (!resolvedIsMeasMapping && !hasAreas)))
            {
                errorMessage = "При смене isMeasMapping необходимо одновременно передать новый состав " + (resolvedIsMeasMapping ? "measureMappings." : "areas.");
                return null;
            }

            // This runs only on a mode switch, which the check above allows only when the matching
            // new list is present, so the cleared rows are replaced below.
            if (resolvedIsMeasMapping != isMeasMapping)
                action.AreaMeasDataMapping.Clear();
            action.IsMeasMapping = resolvedIsMeasMapping;
            // Whether the property is present, not what it holds, decides if dataField is
            // overwritten.
            if (HasJsonProperty(mapping, "dataField"))
                action.DataField = GetNullableString(mapping, "dataField");

            if (hasMeasureMappings)
            {
                // A value that is not an array gives null through "as" and is rejected with its
                // own message.
                JArray items = mapping["measureMappings"] as JArray;
                if (items == null) { errorMessage = "measureMappings должен быть массивом."; return null; }
                List<(string, string, string, string)> rewritten = new List<(string, string, string, string)>();
                HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // OfType skips elements that are not objects, such as strings or nulls, so they
                // neither fail nor add a row.
                foreach (JObject item in items.OfType<JObject>())
                {
                    // errorMessage is reused across every item and field, so it is checked right
                    // after each read.
                    string areaCode = GetRequiredString(item, "areaCode", out errorMessage); if (errorMessage != null) return null;
                    string measureCode = GetRequiredString(item, "measureCode", out errorMessage); if (errorMessage != null) return null;
                    string measureIdentifier = GetRequiredString(item, "measureIdnt", out errorMessage); if (errorMessage != null) return null;
                    string field = GetNullableString(item, "fieldName");
                    // The area must exist and the measure must belong to that area. Each validator
                    // sets errorMessage itself.
                    if (!ValidateAreaCode(repository, areaCode, out errorMessage) || !ValidateMeasureInArea(repository, areaCode, measureCode, measureIdentifier, out errorMessage)) return null;
                    // Duplicates are found by measure code alone, ignoring case: the same measure
                    // under two different areas is still rejected.
                    if (!seen.Add(measureCode)) { errorMessage = "Показатель '" + measureCode + "' повторяется в measureMappings."; return null; }
                    // The tuple order is area, measure, identifier, field name. Only the field
                    // name may be null.
                    rewritten.Add((areaCode, measureCode, measureIdentifier, field));
                }
                action.AreaMeasDataMapping = rewritten;
            }
            if (hasAreas)
            {
                JArray items = mapping["areas"] as JArray;
                if (items == null) { errorMessage = "areas должен быть массивом."; return null; }
                List<(string, string, string, string)> rewritten = new List<(string, string, string, string)>();
                HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (JObject item in items.OfType<JObject>())
                {
                    string areaCode = GetRequiredString(item, "areaCode", out errorMessage); if (errorMessage != null) return null;
                    if (!ValidateAreaCode(repository, areaCode, out errorMessage)) return null;
                    // Areas are unique ignoring case. Each area row fills only the first slot and
                    // leaves the three measure slots null.
                    if (!seen.Add(areaCode)) { errorMessage = "Область '" + areaCode + "' повторяется в areas."; return null; }
                    rewritten.Add((areaCode, null, null, null));
                }
                action.AreaMeasDataMapping = rewritten;
            }

            if (HasJsonProperty(mapping, "dimensions"))
            {
                JArray items = mapping["dimensions"] as JArray;
                if (items == null) { errorMessage = "dimensions должен быть массивом."; return null; }
                // Keys are dictionary codes compared ignoring case. Each value holds fieldName,
                // useRefKey (default false) and prefix.
                Dictionary<string, (string, bool, string)> rewritten = new Dictionary<string, (string, bool, string)>(StringComparer.OrdinalIgnoreCase);
                foreach (JObject item in items.OfType<JObject>())
                {
                    string dictionaryCode = GetRequiredString(item, "dictionaryCode", out errorMessage); if (errorMessage != null) return null;
                    if (!ValidateDictionaryCode(repository, dictionaryCode, out errorMessage)) return null;
                    // ContainsKey is checked first because the indexer below would otherwise
                    // overwrite a repeated dictionary without an error.
                    if (rewritten.ContainsKey(dictionaryCode)) { errorMessage = "Справочник '" + dictionaryCode + "' повторяется в dimensions."; return null; }
                    rewritten[dictionaryCode] = (GetNullableString(item, "fieldName"), GetOptionalBoolean(item, "useRefKey", false), GetNullableString(item, "prefix"));
                }
                action.DimsMapping = rewritten;
            }

            if (HasJsonProperty(mapping, "areaSelections"))
            {
                JArray items = mapping["areaSelections"] as JArray;
                if (items == null) { errorMessage = "areaSelections должен быть массивом."; return null; }
                // Keys are (area, dictionary) pairs under the default tuple comparer. A later item
                // with the same pair replaces the earlier selection without an error.
                Dictionary<(string, string), MShSelection> rewritten = new Dictionary<(string, string), MShSelection>();
                foreach (JObject item in items.OfType<JObject>())
                {
                    string areaCode = GetRequiredString(item, "areaCode", out errorMessage); if (errorMessage != null) return null;
                    string dictionaryCode = GetRequiredString(item, "dictionaryCode", out errorMessage); if (errorMessage != null) return null;
                    if (!ValidateAreaCode(repository, areaCode, out errorMessage) || !ValidateDictionaryCode(repository, dictionaryCode, out errorMessage)) return null;
                    // A null selection counts as failure here, and the helper supplies
                    // errorMessage.
                    MShSelection selection = BuildTransientSelectionFromAi(item["selection"], dictionaryCode, out errorMessage);
                    if (selection == null) return null;
                    rewritten[(areaCode, dictionaryCode)] = selection;
                }
                action.ReplSels = rewritten;
            }

            // The Python-only sections are refused for every other type. Sections already written
            // into the clone are discarded with it when null is returned.
            if (gnType != MSHGnTypes.PythonProgramm && (HasJsonProperty(mapping, "pythonSavedSelections") || HasJsonProperty(mapping, "pythonAxisFilters")))
            {
                errorMessage = "pythonSavedSelections/pythonAxisFilters допустимы только для PythonProgramm.";
                return null;
            }

            if (gnType == MSHGnTypes.PythonProgramm && HasJsonProperty(mapping, "pythonSavedSelections"))
            {
                JArray items = mapping["pythonSavedSelections"] as JArray;
                if (items == null) { errorMessage = "pythonSavedSelections должен быть массивом."; return null; }
                Dictionary<string, List<string>> rewritten = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                foreach (JObject item in items.OfType<JObject>())
                {
                    string dictionaryCode = GetRequiredString(item, "dictionaryCode", out errorMessage); if (errorMessage != null) return null;
                    if (!ValidateDictionaryCode(repository, dictionaryCode, out errorMessage)) return null;
                    JArray ids = item["selectionIdentifiers"] as JArray;
                    if (ids == null) { errorMessage = "selectionIdentifiers должен быть массивом."; return null; }
                    // Blank identifiers are dropped and repeats are removed ignoring case, keeping
                    // first-seen order. For example, ["a","A"," ","b"] becomes ["a","b"]. A
                    // repeated dictionaryCode replaces the earlier list.
                    rewritten[dictionaryCode] = ids.Values<string>().Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                }
                action.SvdSelForPy = rewritten;
            }
            if (gnType == MSHGnTypes.PythonProgramm && HasJsonProperty(mapping, "pythonAxisFilters"))
            {
                JArray items = mapping["pythonAxisFilters"] as JArray;
                if (items == null) { errorMessage = "pythonAxisFilters должен быть массивом."; return null; }
                Dictionary<string, (bool, bool)> rewritten = new Dictionary<string, (bool, bool)>(StringComparer.OrdinalIgnoreCase);
                foreach (JObject item in items.OfType<JObject>())
                {
                    string areaCode = GetRequiredString(item, "areaCode", out errorMessage); if (errorMessage != null) return null;
                    if (!ValidateAreaCode(repository, areaCode, out errorMessage)) return null;
                    // Axis filters are keyed by the identifier that the model returns for the
                    // area, not by the area code. The area must therefore resolve to a non-blank
                    // identifier.
                    string formulaIdent = repository.Model.GetGnIdntByCode(areaCode);
                    if (string.IsNullOrWhiteSpace(formulaIdent)) { errorMessage = "Для области '" + areaCode + "' не найден FormulaIdent/идентификатор, необходимый Python axis filter."; return null; }
                    // The value is (horizontal, vertical), and each defaults to false when absent.
                    rewritten[formulaIdent] = (GetOptionalBoolean(item, "horizontal", false), GetOptionalBoolean(item, "vertical", false));
                }
                action.IsAxisFltrForPy = rewritten;
            }

            // The code and type are written last so the returned action always carries the
            // requested gnCode and operation type.
            action.ObjCode = gnCode;
            action.GnType = Convert.ToInt16(gnType);
            return action;
        }

        /// <summary>
        /// Returns a clone of the Copy object's profile with the JSON sections applied, or null
        /// with errorMessage set. When no profile is stored, a new empty one is used. Area changes
        /// and dimensionMappings lead to normalization, and measure pairs are checked only at the
        /// end, once both areas are final.
        /// </summary>
        private static MshMeasCopy BuildCopyProfileArgument(string gnCode, JObject copyProfile, MShOperationExecutionContext context, out string errorMessage)
        {
            errorMessage = null;
            if (copyProfile == null || !copyProfile.Properties().Any())
            {
                errorMessage = "Не передан непустой объект copyProfile.";
                return null;
            }

            MShDicValue gnValue = FindGeneralValueByCode(gnCode);
            // A missing object and an object of another type give the same message.
            if (gnValue == null || gnValue.GetGnType() != Convert.ToInt32(MSHGnTypes.Copy))
            {
                errorMessage = "Не найден объект Copy с кодом '" + gnCode + "'.";
                return null;
            }

            MShFullModel repository = Globals.ThisAddIn != null ? Globals.ThisAddIn.RepositoryDev : null;
            if (repository == null || repository.Model == null)
            {
                errorMessage = "Не найдена модель разработки для настройки copyProfile.";
                return null;
            }

            MshMeasCopy measCopy = gnValue.MeasCopy != null ? gnValue.MeasCopy.Clone() : new MshMeasCopy();
            // The previous areas are kept so that a change of sender or receiver can be detected
            // before normalization.
            string previousSenderAreaCode = measCopy.AreaCodeSender;
            string previousReceiverAreaCode = measCopy.AreaCodeReceiver;

            // An explicit null or blank value clears the area. A blank area skips validation below
            // and later empties the dimension rows.
            if (HasJsonProperty(copyProfile, "areaCodeSender"))
                measCopy.AreaCodeSender = GetNullableString(copyProfile, "areaCodeSender");
            if (HasJsonProperty(copyProfile, "areaCodeReceiver"))
                measCopy.AreaCodeReceiver = GetNullableString(copyProfile, "areaCodeReceiver");

            if (!string.IsNullOrWhiteSpace(measCopy.AreaCodeSender) && !ValidateAreaCode(repository, measCopy.AreaCodeSender, out errorMessage)) return null;
            if (!string.IsNullOrWhiteSpace(measCopy.AreaCodeReceiver) && !ValidateAreaCode(repository, measCopy.AreaCodeReceiver, out errorMessage)) return null;

            if (HasJsonProperty(copyProfile, "measureMappings"))
            {
                JArray items = copyProfile["measureMappings"] as JArray;
                if (items == null) { errorMessage = "measureMappings должен быть массивом."; return null; }
                // Sender measure codes must be unique ignoring case. The receiver measure may be
                // null to leave a sender unassigned. Measure existence is checked later, after
                // both areas are known.
                List<(string, string)> rewritten = new List<(string, string)>();
                HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (JObject item in items.OfType<JObject>())
                {
                    string senderMeasureCode = GetRequiredString(item, "senderMeasureCode", out errorMessage); if (errorMessage != null) return null;
                    string receiverMeasureCode = GetNullableString(item, "receiverMeasureCode");
                    if (!seen.Add(senderMeasureCode)) { errorMessage = "Показатель-отправитель '" + senderMeasureCode + "' повторяется в measureMappings."; return null; }
                    rewritten.Add((senderMeasureCode, receiverMeasureCode));
                }
                measCopy.MeasSender_MeasReceiver = rewritten;
            }

            if (HasJsonProperty(copyProfile, "dimensionMappings"))
            {
                JArray items = copyProfile["dimensionMappings"] as JArray;
                if (items == null) { errorMessage = "dimensionMappings должен быть массивом."; return null; }
                // The tuple layout is enabled, sender dictionary, receiver dictionary,
                // transformation code, argument index, sender selection, receiver selection.
                // NormalizeCopyDimensionMappings reads it as Item1 to Item7.
                List<(bool, string, string, string, int, MShSelection, MShSelection)> rewritten = new List<(bool, string, string, string, int, MShSelection, MShSelection)>();
                foreach (JObject item in items.OfType<JObject>())
                {
                    bool enabled = GetOptionalBoolean(item, "enabled", false);
                    string senderCode = GetNullableString(item, "senderDictionaryCode");
                    string receiverCode = GetNullableString(item, "receiverDictionaryCode");
                    string transformationCode = GetRequiredString(item, "transformationCode", out errorMessage); if (errorMessage != null) return null;
                    // The argument index defaults to 0 and must not be negative.
                    int argumentIndex = GetOptionalInteger(item, "transformationArgumentIndex", 0);
                    if (argumentIndex < 0) { errorMessage = "transformationArgumentIndex не может быть отрицательным."; return null; }
                    // A row needs at least one side. Each side that is given must be a known
                    // dictionary.
                    if (string.IsNullOrWhiteSpace(senderCode) && string.IsNullOrWhiteSpace(receiverCode)) { errorMessage = "В dimensionMappings должен быть задан senderDictionaryCode или receiverDictionaryCode."; return null; }
                    if (!string.IsNullOrWhiteSpace(senderCode) && !ValidateDictionaryCode(repository, senderCode, out errorMessage)) return null;
                    if (!string.IsNullOrWhiteSpace(receiverCode) && !ValidateDictionaryCode(repository, receiverCode, out errorMessage)) return null;
                    // The transformation code is checked only after both dictionaries pass, so
                    // dictionary errors are reported first.
                    if (!IsValidCopyTransformationCode(transformationCode)) { errorMessage = "Неизвестный transformationCode '" + transformationCode + "'. Используйте только код из MSHFixesValues.CopyDimTransformation."; return null; }
                    // An absent selection legitimately yields null, so failure is signalled by
                    // errorMessage rather than by the return value.
                    MShSelection senderSelection = BuildOptionalTransientSelectionFromAi(item["senderSelection"], senderCode, out errorMessage);
                    if (errorMessage != null) return null;
                    MShSelection receiverSelection = BuildOptionalTransientSelectionFromAi(item["receiverSelection"], receiverCode, out errorMessage);
                    if (errorMessage != null) return null;
                    rewritten.Add((enabled, senderCode, receiverCode, transformationCode, argumentIndex, senderSelection, receiverSelection));
                }
                measCopy.DicSender_DicReciever = rewritten;
            }

            // Each flag changes only when its property is present, and the current value is passed
            // as the default.
            if (HasJsonProperty(copyProfile, "isAreaSenderObjDataRefresh"))
                measCopy.IsAreaSenderObjDataRefresh = GetOptionalBoolean(copyProfile, "isAreaSenderObjDataRefresh", measCopy.IsAreaSenderObjDataRefresh);
            if (HasJsonProperty(copyProfile, "isAreaReceiverObjDataRefresh"))
                measCopy.IsAreaReceiverObjDataRefresh = GetOptionalBoolean(copyProfile, "isAreaReceiverObjDataRefresh", measCopy.IsAreaReceiverObjDataRefresh);
            if (HasJsonProperty(copyProfile, "isDataReceiverClear"))
                measCopy.IsDataReceiverClear = GetOptionalBoolean(copyProfile, "isDataReceiverClear", measCopy.IsDataReceiverClear);
            if (HasJsonProperty(copyProfile, "isOnLineCopy"))
                measCopy.IsOnLineCopy = GetOptionalBoolean(copyProfile, "isOnLineCopy", measCopy.IsOnLineCopy);
            if (HasJsonProperty(copyProfile, "sheetCalculationMode"))
            {
                int sheetCalculationMode = GetOptionalInteger(copyProfile, "sheetCalculationMode", measCopy.ShtCalcMode);
                // Only 0 to 3 inclusive is accepted. For example, 4 or -1 is rejected.
                if (sheetCalculationMode < 0 || sheetCalculationMode > 3) { errorMessage = "sheetCalculationMode должен быть 0, 1, 2 или 3."; return null; }
                measCopy.ShtCalcMode = sheetCalculationMode;
            }

            // Area codes are compared ignoring case, so changing "a1" to "A1" is not a change.
            // Supplied dimensionMappings also pass through normalization, which keeps only rows
            // for dimensions of the two areas.
            if (!string.Equals(previousSenderAreaCode, measCopy.AreaCodeSender, StringComparison.OrdinalIgnoreCase) || !string.Equals(previousReceiverAreaCode, measCopy.AreaCodeReceiver, StringComparison.OrdinalIgnoreCase) || HasJsonProperty(copyProfile, "dimensionMappings"))
                NormalizeCopyDimensionMappings(measCopy, repository.Model);

            // This runs after normalization so that the measure pairs are checked against the
            // final sender and receiver areas.
            if (!ValidateCopyMeasureMappings(measCopy, repository, out errorMessage)) return null;
            return measCopy;
        }

        /// <summary>
        /// Rebuilds the dimension rows so that each non-measure dimension of the sender area gets
        /// one row, followed by a receiver-only row for each receiver dimension not yet covered.
        /// Selections from the old rows are kept where they still fit. When either area is blank or
        /// unknown, that is, its id is below 0, all rows are cleared.
        /// </summary>
        private static void NormalizeCopyDimensionMappings(MshMeasCopy measCopy, MShModel model)
        {
            if (measCopy == null || model == null) return;
            if (string.IsNullOrWhiteSpace(measCopy.AreaCodeSender) || string.IsNullOrWhiteSpace(measCopy.AreaCodeReceiver)) { measCopy.DicSender_DicReciever.Clear(); return; }

            int senderAreaId = model.GetGnIdByCode(measCopy.AreaCodeSender);
            int receiverAreaId = model.GetGnIdByCode(measCopy.AreaCodeReceiver);
            if (senderAreaId < 0 || receiverAreaId < 0) { measCopy.DicSender_DicReciever.Clear(); return; }

            // A null dimension list is treated as empty, which yields no rows for that side.
            List<string> senderDims = model.GetDimListAreaGn(senderAreaId) ?? new List<string>();
            List<string> receiverDims = model.GetDimListAreaGn(receiverAreaId) ?? new List<string>();
            // The measures dimension code from settings is excluded on both sides, so it never
            // gets a row.
            string[] measuresCode = { Properties.Settings.Default.MeasuresCode };
            List<(bool, string, string, string, int, MShSelection, MShSelection)> old = measCopy.DicSender_DicReciever ?? new List<(bool, string, string, string, int, MShSelection, MShSelection)>();
            List<(bool, string, string, string, int, MShSelection, MShSelection)> result = new List<(bool, string, string, string, int, MShSelection, MShSelection)>();

            // Exactly one row is produced for each sender dimension, whether or not an old row
            // exists for it.
            foreach (string senderCode in senderDims.Where(code => !measuresCode.Contains(code)))
            {
                // The sender code is looked up first as an old sender, then as the receiver of an
                // old row with no sender. This lets a row that was stored from the receiver side
                // keep its selection.
                int oldIndex = old.FindIndex(item => string.Equals(item.Item2, senderCode, StringComparison.OrdinalIgnoreCase));
                if (oldIndex < 0) oldIndex = old.FindIndex(item => string.IsNullOrWhiteSpace(item.Item2) && string.Equals(item.Item3, senderCode, StringComparison.OrdinalIgnoreCase));
                // With no old row, the new row maps the dimension to itself, enabled with
                // transformation "0", when the receiver area has the same code. Otherwise the row
                // is disabled and has no receiver.
                if (oldIndex >= 0)
                {
                    var current = old[oldIndex];
                    // An enabled old row is kept unchanged if its receiver still exists. Otherwise
                    // it becomes an identity row if the receiver has the same code, or else a
                    // disabled row. For example, old (true,"Org","Dept","2",1,s,r) stays as it is
                    // when the receiver has "Dept". When it has only "Org", it becomes
                    // (true,"Org","Org","0",0,s,null). Disabled old rows keep only their sender
                    // selection.
                    if (current.Item1)
                    {
                        if (!string.IsNullOrWhiteSpace(current.Item3) && receiverDims.Any(code => string.Equals(code, current.Item3, StringComparison.OrdinalIgnoreCase))) result.Add(current);
                        else if (receiverDims.Any(code => string.Equals(code, senderCode, StringComparison.OrdinalIgnoreCase))) result.Add((true, senderCode, senderCode, "0", 0, current.Item6, null));
                        else result.Add((false, senderCode, null, "0", 0, current.Item6, null));
                    }
                    else result.Add((false, senderCode, null, "0", 0, current.Item6, null));
                }
                else if (receiverDims.Any(code => string.Equals(code, senderCode, StringComparison.OrdinalIgnoreCase))) result.Add((true, senderCode, senderCode, "0", 0, null, null));
                else result.Add((false, senderCode, null, "0", 0, null, null));
            }
            foreach (string receiverCode in receiverDims.Where(code => !measuresCode.Contains(code)))
            {
                // A receiver dimension counts as covered when an enabled row maps to it, or when a
                // disabled row has it as its sender. For example, a disabled row for sender "Dept"
                // covers receiver "Dept" as well.
                if (result.Any(item => string.Equals(item.Item1 ? item.Item3 : item.Item2, receiverCode, StringComparison.OrdinalIgnoreCase))) continue;
                // The first old row with this receiver, from either side, supplies its receiver
                // selection.
                int oldIndex = old.FindIndex(item => string.Equals(item.Item3, receiverCode, StringComparison.OrdinalIgnoreCase));
                MShSelection receiverSelection = oldIndex >= 0 ? old[oldIndex].Item7 : null;
                // Receiver-only rows are always disabled, with transformation "0" and index 0.
                result.Add((false, null, receiverCode, "0", 0, null, receiverSelection));
            }
            // The list is replaced as a whole: sender-based rows come first, in the sender area's
            // dimension order, then receiver-only rows.
            measCopy.DicSender_DicReciever = result;
        }

        /// <summary>
        /// Checks each measure pair against the final areas. A null list or a missing model passes.
        /// A sender measure requires areaCodeSender, while a receiver measure is checked only when
        /// one is assigned. No measure identifier is passed, since copy pairs store codes only.
        /// </summary>
        private static bool ValidateCopyMeasureMappings(MshMeasCopy measCopy, MShFullModel repository, out string errorMessage)
        {
            errorMessage = null;
            if (measCopy == null || repository == null || repository.Model == null) return true;
            foreach ((string senderCode, string receiverCode) in measCopy.MeasSender_MeasReceiver ?? new List<(string, string)>())
            {
                if (string.IsNullOrWhiteSpace(measCopy.AreaCodeSender)) { errorMessage = "Для measureMappings не задана areaCodeSender."; return false; }
                if (!ValidateMeasureInArea(repository, measCopy.AreaCodeSender, senderCode, null, out errorMessage)) return false;
                if (!string.IsNullOrWhiteSpace(receiverCode))
                {
                    if (string.IsNullOrWhiteSpace(measCopy.AreaCodeReceiver)) { errorMessage = "Для назначенного receiverMeasureCode не задана areaCodeReceiver."; return false; }
                    if (!ValidateMeasureInArea(repository, measCopy.AreaCodeReceiver, receiverCode, null, out errorMessage)) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A code is valid when it matches, ignoring case, the ObjCode of an entry in the fixed
        /// transformation list. Blank codes are refused. If reading the list throws, only "0" is
        /// accepted, which is the code that normalization writes into the rows it rebuilds.
        /// </summary>
        private static bool IsValidCopyTransformationCode(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return false;
            try { return MSHFixesValues.CopyDimTransformation != null && MSHFixesValues.CopyDimTransformation.Any(item => item != null && string.Equals(item.ObjCode, code, StringComparison.OrdinalIgnoreCase)); }
            catch { return string.Equals(code, "0", StringComparison.OrdinalIgnoreCase); }
        }
    }
}
