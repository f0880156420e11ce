/*
 * Runs the panel's management-mode administrative operations: syncing or creating Excel workbooks
 * from a model, opening, loading and saving table data, and editing or loading dictionary values;
 * it also refreshes version parameters, lays out tabs by role, defers the panel's own closing and
 * wires up the development tree. The Run…FromUi methods check for the registry, take the selected
 * object, build a JObject input and pass it to ZenviVoOperationManager.StartFromUi. The Execute…
 * handlers re-read the selection, check the Globals.ThisAddIn services, call the repository or
 * loader, and turn a non-zero return code into a Fail result. Every dictionary save goes through
 * SaveManagementDictionaryValuesWithDicValueSave2, which opens the database itself when the loader
 * is closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElveBex.DraroTro;
using ElveBex.GeneralObjects;
using ElveBex.MSHNavigator.GnDictionary;

namespace ElveBex.ZENVIVORepModel
{

    public partial class ModelPanel2
    {
        #region Управленческие файлы Excel

        /// <summary>
        /// Handler for ADMIN_FILE_SYNC; the context argument is not read. Checks run in this order:
        /// selected version, admin model, workbook service, file names, then status validation, and
        /// SyncWorkBooks is called only after all of them pass. On success the payload comes from
        /// CreateManagementFilesOperationInput, built from the same version and checked items.
        /// </summary>
        public ZenviVoOperationResult ExecuteAdminFileSyncOperation(ZenviVoOperationExecutionContext context)
        {
            ZenviVoDicValue selectedVersion = GetSelectedManagementVersion();

            if (selectedVersion == null)
                return ZenviVoOperationResult.Fail("Не выбрана версия для синхронизации описания модели в файлах");

            ZenviVoFullModel managementModel = GetManagementFullModelForFiles();

            if (managementModel == null)
                return ZenviVoOperationResult.Fail("Не найдена модель администратора для синхронизации описания модели в файлах");

            if (Globals.ThisAddIn == null || Globals.ThisAddIn.WorkBooks == null)
                return ZenviVoOperationResult.Fail("Не найден сервис Globals.ThisAddIn.WorkBooks для синхронизации описания модели в файлах");

            // One snapshot of the checked items drives three things: the file names, the status
            // validation and the result payload, so all three describe the same selection.
            List<ManagementFileListItemData> checkedItems = GetCheckedManagementFileItems();
            List<string> fileNames = GetManagementSelectedFileNames(checkedItems);

            if (fileNames.Count == 0)
                return ZenviVoOperationResult.Fail("Не выбраны файлы для синхронизации описания модели");

            string errInfo;

            // The empty-selection check runs first, so a selection with no file names fails with
            // the plain message and shows no dialog. A rejected status is shown to the user with
            // code 9124 and also returned.
            if (!ValidateManagementFileStatusesForOperation("ADMIN_FILE_SYNC", checkedItems, out errInfo))
            {
                ZenviVoMessage.ZenviVoError(9124, errInfo, "ERROR");
                return ZenviVoOperationResult.Fail(errInfo);
            }

            // errInfo is reused as the out argument here, so any text the validation left in it is
            // replaced by the workbook service's message.
            int returnCode = Globals.ThisAddIn.WorkBooks.SyncWorkBooks(
                managementModel,
                fileNames,
                out errInfo);

            if (returnCode != 0)
            {
                ZenviVoMessage.ZenviVoError(returnCode, errInfo, "ERROR");
                // The first Fail argument joins the code and the text, the second carries the raw
                // text alone; for example, code 5 with text "x" gives "5: x" and "x".
                return ZenviVoOperationResult.Fail($"{returnCode}: {errInfo}", errInfo);
            }

            return ZenviVoOperationResult.Ok(
                "Описание модели синхронизировано в файлах.",
                CreateManagementFilesOperationInput(selectedVersion, checkedItems));
        }

        /// <summary>
        /// Follows the same sequence as the sync handler. It differs in three places: it uses the
        /// base file names of the checked items, validates them under ADMIN_FILE_CREATE_FROM, and
        /// calls CreateFromWorkBooks instead of SyncWorkBooks.
        /// </summary>
        public ZenviVoOperationResult ExecuteAdminFileCreateFromOperation(ZenviVoOperationExecutionContext context)
        {
            ZenviVoDicValue selectedVersion = GetSelectedManagementVersion();

            if (selectedVersion == null)
                return ZenviVoOperationResult.Fail("Не выбрана версия для создания файлов на основе более ранней версии");

            ZenviVoFullModel managementModel = GetManagementFullModelForFiles();

            if (managementModel == null)
                return ZenviVoOperationResult.Fail("Не найдена модель администратора для создания файлов на основе более ранней версии");

            if (Globals.ThisAddIn == null || Globals.ThisAddIn.WorkBooks == null)
                return ZenviVoOperationResult.Fail("Не найден сервис Globals.ThisAddIn.WorkBooks для создания файлов на основе более ранней версии");

            List<ManagementFileListItemData> checkedItems = GetCheckedManagementFileItems();
            // The base names are taken from the checked items, not from their own file names. If
            // none of the checked items yields a base name, the handler fails before the status
            // check runs.
            List<string> baseFileNames = GetManagementSelectedBaseFileNames(checkedItems);

            if (baseFileNames.Count == 0)
                return ZenviVoOperationResult.Fail("Не выбраны файлы-основания более ранней версии");

            string errInfo;

            if (!ValidateManagementFileStatusesForOperation("ADMIN_FILE_CREATE_FROM", checkedItems, out errInfo))
            {
                ZenviVoMessage.ZenviVoError(9124, errInfo, "ERROR");
                return ZenviVoOperationResult.Fail(errInfo);
            }

            int returnCode = Globals.ThisAddIn.WorkBooks.CreateFromWorkBooks(
                managementModel,
                baseFileNames,
                out errInfo);

            if (returnCode != 0)
            {
                ZenviVoMessage.ZenviVoError(returnCode, errInfo, "ERROR");
                return ZenviVoOperationResult.Fail($"{returnCode}: {errInfo}", errInfo);
            }

            return ZenviVoOperationResult.Ok(
                "Файлы созданы на основе более ранней версии.",
                CreateManagementFilesOperationInput(selectedVersion, checkedItems));
        }

        #endregion

        #region Табличные данные

        /// <summary>
        /// UI entry point for table-data operations; it does not run the operation itself. It
        /// builds a TableData target from the selected table's ValCode, builds the JSON input and
        /// hands both to StartFromUi with launch source "UI". Unlike the Execute handlers, each
        /// failure here is shown to the user with its own code before it is returned.
        /// </summary>
        private ZenviVoOperationResult RunManagementTableDataOperationFromUi(
            string operationCode,
            string loadSourceGnCode = null)
        {
            if (registryOperations == null)
            {
                ZenviVoMessage.ZenviVoError(9130, "Не найден реестр операций Repository.registryOperations", "ERROR");
                return ZenviVoOperationResult.Fail("Не найден реестр операций Repository.registryOperations");
            }

            ZenviVoDicValue dataTable = GetSelectedManagementDataTable();

            if (dataTable == null)
            {
                ZenviVoMessage.ZenviVoError(9131, "Не выбран объект табличных данных", "ERROR");
                return ZenviVoOperationResult.Fail("Не выбран объект табличных данных");
            }

            // Only the save operation asks for confirmation, and the code is compared
            // case-insensitively. The title falls back to ValCode when the name is blank. If the
            // user declines, the method returns Cancelled and starts no operation.
            if (string.Equals(operationCode, "ADMIN_TABLE_DATA_SAVE", StringComparison.OrdinalIgnoreCase))
            {
                string title = string.IsNullOrWhiteSpace(dataTable.ValName) ? dataTable.ValCode : dataTable.ValName;

                if (!ZenviVoMessage.Question($"Сохранить табличные данные {title}?", "Подтверждение"))
                {
                    return ZenviVoOperationResult.Cancelled("Сохранение табличных данных отменено пользователем.");
                }
            }

            Newtonsoft.Json.Linq.JObject inputData = CreateManagementTableDataOperationInput(dataTable);

            // The key is added only when a source code is given.
            // ExecuteAdminTableDataLoadOperation reads it back from context.InputData under the
            // same name.
            if (!string.IsNullOrWhiteSpace(loadSourceGnCode))
                inputData["loadSourceGnCode"] = loadSourceGnCode;

            // A new manager is created on each call over the shared registryOperations, with this
            // panel passed as its third argument.
            ZenviVoOperationManager operationManager = new ZenviVoOperationManager(registryOperations, null, this);

            return operationManager.StartFromUi(
                operationCode,
                ZenviVoAdminOperationsRegistrar.CreateTableDataTarget(dataTable.ValCode, "TableData"),
                inputData,
                "UI",
                null);
        }

        /// <summary>
        /// Builds the payload shape shared by table-data inputs and results. objectType is fixed,
        /// and objectId and objectName come from ValCode and ValName; both become JSON nulls when
        /// dataTable is null.
        /// </summary>
        private Newtonsoft.Json.Linq.JObject CreateManagementTableDataOperationInput(
            ZenviVoDicValue dataTable)
        {
            Newtonsoft.Json.Linq.JObject result = new Newtonsoft.Json.Linq.JObject();
            result["objectType"] = "ADMIN_TABLE_DATA";
            result["objectId"] = dataTable != null ? dataTable.ValCode : null;
            result["objectName"] = dataTable != null ? dataTable.ValName : null;
            return result;
        }

        /// <summary>
        /// Opens the selected table through the development repository. TableDataDATA is read
        /// before AcceptTableDataDATAState, and hasTableDataDATA reports whether that value was
        /// non-null. The success message is empty.
        /// </summary>
        public ZenviVoOperationResult ExecuteAdminTableDataOpenOperation(
            ZenviVoOperationExecutionContext context)
        {
            ZenviVoDicValue dataTable = GetSelectedManagementDataTable();

            if (dataTable == null)
                return ZenviVoOperationResult.Fail("Не выбран объект табличных данных для открытия");

            if (Globals.ThisAddIn == null || Globals.ThisAddIn.RepositoryDev == null)
                return ZenviVoOperationResult.Fail("Не найден репозиторий разработки Globals.ThisAddIn.RepositoryDev");

            string errInfo;
            int returnCode = Globals.ThisAddIn.RepositoryDev.OpenDataTable(dataTable, out errInfo);

            if (returnCode != 0)
            {
                ZenviVoMessage.ZenviVoError(returnCode, errInfo, "ERROR");
                return ZenviVoOperationResult.Fail($"{returnCode}: {errInfo}", errInfo);
            }

            // This value is captured before the accept call, so the flag reflects what
            // OpenDataTable left behind.
            ZenviVoData loadedData = dataTable.TableDataDATA;
            dataTable.AcceptTableDataDATAState();
            Newtonsoft.Json.Linq.JObject result = CreateManagementTableDataOperationInput(dataTable);
            result["hasTableDataDATA"] = loadedData != null;
            return ZenviVoOperationResult.Ok(string.Empty, result);
        }

        public ZenviVoOperationResult ExecuteAdminTableDataLoadOperation(
            ZenviVoOperationExecutionContext context)
        {
            ZenviVoDicValue dataTable = GetSelectedManagementDataTable();

            if (dataTable == null)
                return ZenviVoOperationResult.Fail("Не выбран объект табличных данных для загрузки");

            // JObject returns null for a missing key, and Convert.ToString turns a null object
            // into an empty string. Whatever code results must resolve to a general value that
            // IsTableDataLoadSource binds to this table's ValCode; otherwise the handler fails
            // before touching the repository.
            string sourceCode = context != null && context.InputData != null
                ? Convert.ToString(context.InputData["loadSourceGnCode"])
                : null;
            ZenviVoDicValue source = FindGeneralValueByCode(sourceCode);

            if (source == null || !IsTableDataLoadSource(source, dataTable.ValCode))
                return ZenviVoOperationResult.Fail("Не найден источник загрузки, привязанный к выбранному TableData.");

            if (Globals.ThisAddIn == null || Globals.ThisAddIn.RepositoryDev == null)
                return ZenviVoOperationResult.Fail("Не найден репозиторий разработки Globals.ThisAddIn.RepositoryDev");

            string errInfo;
            // The load runs on the source value, not on the table. Afterwards the selected table's
            // state is accepted, and the result echoes the resolved source.ValCode rather than the
            // raw input text.
            int returnCode = Globals.ThisAddIn.RepositoryDev.LoadDataTableValues(source, out errInfo);

            if (returnCode != 0)
            {
                ZenviVoMessage.ZenviVoError(returnCode, errInfo, "ERROR");
                return ZenviVoOperationResult.Fail($"{returnCode}: {errInfo}", errInfo);
            }

            dataTable.AcceptTableDataDATAState();
            Newtonsoft.Json.Linq.JObject result = CreateManagementTableDataOperationInput(dataTable);
            result["loadSourceGnCode"] = source.ValCode;
            return ZenviVoOperationResult.Ok(string.Empty, result);
        }

        /// <summary>
        /// Saving takes two chained steps. SaveDataTableValuesToBD runs only when
        /// DataTableValuesToDV returned 0, so a failure in the first step is the code and message
        /// that get reported. The table's state is accepted only after both steps succeed.
        /// </summary>
        public ZenviVoOperationResult ExecuteAdminTableDataSaveOperation(
            ZenviVoOperationExecutionContext context)
        {
            ZenviVoDicValue dataTable = GetSelectedManagementDataTable();

            if (dataTable == null)
                return ZenviVoOperationResult.Fail("Не выбран объект табличных данных для сохранения");

            if (Globals.ThisAddIn == null || Globals.ThisAddIn.RepositoryDev == null)
                return ZenviVoOperationResult.Fail("Не найден репозиторий разработки Globals.ThisAddIn.RepositoryDev");

            string errInfo;
            int returnCode = Globals.ThisAddIn.RepositoryDev.DataTableValuesToDV(dataTable, out errInfo);
            if (returnCode == 0)
                returnCode = Globals.ThisAddIn.RepositoryDev.SaveDataTableValuesToBD(dataTable, out errInfo);

            if (returnCode != 0)
            {
                ZenviVoMessage.ZenviVoError(returnCode, errInfo, "ERROR");
                return ZenviVoOperationResult.Fail($"{returnCode}: {errInfo}", errInfo);
            }

            dataTable.AcceptTableDataDATAState();
            return ZenviVoOperationResult.Ok("Табличные данные сохранены.", CreateManagementTableDataOperationInput(dataTable));
        }

        #endregion

        #region Значения справочника

        /// <summary>
        /// UI entry point for dictionary editing. It always starts ADMIN_DICTIONARY_VALUES_EDIT
        /// with a DictionaryValues target built from the selected dictionary's ValCode. A missing
        /// registry or selection is shown with its own code (9132 or 9133) before the method
        /// returns.
        /// </summary>
        private ZenviVoOperationResult RunManagementDictionaryOperationFromUi()
        {
            if (registryOperations == null)
            {
                ZenviVoMessage.ZenviVoError(9132, "Не найден реестр операций Repository.registryOperations", "ERROR");
                return ZenviVoOperationResult.Fail("Не найден реестр операций Repository.registryOperations");
            }

            ZenviVoDicValue selectedDictionary = GetSelectedManagementDictionary();

            if (selectedDictionary == null)
            {
                ZenviVoMessage.ZenviVoError(9133, "Не выбран справочник", "ERROR");
                return ZenviVoOperationResult.Fail("Не выбран справочник");
            }

            ZenviVoOperationManager operationManager = new ZenviVoOperationManager(registryOperations, null, this);

            return operationManager.StartFromUi(
                "ADMIN_DICTIONARY_VALUES_EDIT",
                ZenviVoAdminOperationsRegistrar.CreateDictionaryTarget(selectedDictionary.ValCode, "DictionaryValues"),
                CreateManagementDictionaryOperationInput(selectedDictionary),
                "UI",
                null);
        }

        /// <summary>
        /// Builds the same payload shape as the table-data input, with objectType set to
        /// ADMIN_DICTIONARIES.
        /// </summary>
        private Newtonsoft.Json.Linq.JObject CreateManagementDictionaryOperationInput(
            ZenviVoDicValue dictionaryGnValue)
        {
            Newtonsoft.Json.Linq.JObject result = new Newtonsoft.Json.Linq.JObject();
            result["objectType"] = "ADMIN_DICTIONARIES";
            result["objectId"] = dictionaryGnValue != null ? dictionaryGnValue.ValCode : null;
            result["objectName"] = dictionaryGnValue != null ? dictionaryGnValue.ValName : null;
            return result;
        }

        /// <summary>
        /// Order of steps: reject AI launches, read the selected dictionary, reject a New one,
        /// check the services, resolve the dictionary object by ValCode, load its data if needed,
        /// show the editor modally, save at once, then refresh the list. The AI check comes first
        /// because this path opens a modal form.
        /// </summary>
        public ZenviVoOperationResult ExecuteAdminDictionaryValuesEditOperation(
            ZenviVoOperationExecutionContext context)
        {
            if (context != null && context.Request != null && context.Request.Source == ZenviVoOperationLaunchSource.AI)
            {
                return ZenviVoOperationResult.Fail(
                    "Для ADMIN_DICTIONARY_VALUES_EDIT используйте прямую операцию GnEditValues_8 с подготовленным массивом values. DicDVValuesEditor не открыт, потому что AI-операции не должны вызывать пользовательские формы.");
            }

            ZenviVoDicValue dictionary = GetSelectedManagementDictionary();

            if (dictionary == null)
                return ZenviVoOperationResult.Fail("Не выбран справочник для редактирования значений");

            // This check runs before any lookup or load, so a new dictionary is left untouched.
            if (dictionary.State == ZenviVoDicValue.DicValueState.New)
                return ZenviVoOperationResult.Fail(
                    "Новый справочник нельзя редактировать административной операцией: она немедленно вызывает DicValueSave2. Используйте операцию разработчика «Редактировать значения» и общее сохранение объекта.");

            if (Globals.ThisAddIn == null ||
                Globals.ThisAddIn.RepositoryDev == null ||
                Globals.ThisAddIn.RepositoryDev.Model == null ||
                Globals.ThisAddIn.RepositoryDev.Model.Dictionaries == null ||
                Globals.ThisAddIn.Loader == null)
            {
                return ZenviVoOperationResult.Fail("Не найден репозиторий разработки или загрузчик Globals.ThisAddIn.Loader");
            }

            // The lookup also fails when the key is present but maps to null.
            if (!Globals.ThisAddIn.RepositoryDev.Model.Dictionaries.TryGetValue(
                    dictionary.ValCode,
                    out ZenviVoDictionary dictionaryObject) || dictionaryObject == null)
            {
                return ZenviVoOperationResult.Fail($"Не найден выбранный справочник '{dictionary.ValCode}'");
            }

            int returnCode = 0;
            string errInfo = null;

            // Data is loaded only when IsLoaded is false; the arguments are passed exactly as the
            // load path below passes them. A load failure is shown to the user and returned, and
            // the editor is never opened.
            if (!dictionaryObject.IsLoaded)
            {
                returnCode = Globals.ThisAddIn.Loader.LoadDictionaryDataOpn(
                    "0",
                    ElveBex.Properties.Settings.Default.Language,
                    dictionaryObject,
                    0,
                    out errInfo,
                    null);

                if (returnCode != 0)
                {
                    ZenviVoMessage.ZenviVoError(returnCode, errInfo, "ERROR");
                    return ZenviVoOperationResult.Fail($"{returnCode}: {errInfo}", errInfo);
                }
            }

            // The dialog is disposed by the using block before the save runs. Anything other than
            // OK, or OK with a null NewValuesCode, counts as a cancel and saves nothing. The save
            // then works on dictionaryObject, the same instance the editor was initialised with.
            using (DicDVValuesEditor dialog = new DicDVValuesEditor())
            {
                dialog.DicDVValuesEditor_Init(Globals.ThisAddIn.RepositoryDev, dictionaryObject);
                System.Windows.Forms.DialogResult dialogResult = dialog.ShowDialog();

                if (dialogResult != System.Windows.Forms.DialogResult.OK ||
                    dialog.NewValuesCode == null)
                {
                    return ZenviVoOperationResult.Cancelled("Редактирование значений справочника отменено пользователем.");
                }
            }

            returnCode = SaveManagementDictionaryValuesWithDicValueSave2(
                dictionaryObject,
                out errInfo);

            if (returnCode != 0)
            {
                ZenviVoMessage.ZenviVoError(returnCode, errInfo, "ERROR");
                return ZenviVoOperationResult.Fail($"{returnCode}: {errInfo}", errInfo);
            }

            // The list is refreshed only after a successful save.
            RefreshManagementDictionariesList();

            return ZenviVoOperationResult.Ok(
                "Значения справочника сохранены.",
                CreateManagementDictionaryOperationInput(dictionary));
        }

        /// <summary>
        /// Headless load-and-save of a user dictionary, driven by the request rather than by the UI
        /// selection. It needs target ADMIN_DICTIONARIES/Dictionaries and a dictionaryCode input.
        /// Failures are returned without showing dialogs, and a failed save puts the previous
        /// values back in memory.
        /// </summary>
        public ZenviVoOperationResult ExecuteAdminDictionaryValuesLoadOperation(
            ZenviVoOperationExecutionContext context)
        {
            if (Globals.ThisAddIn == null ||
                Globals.ThisAddIn.RepositoryDev == null ||
                Globals.ThisAddIn.RepositoryDev.Model == null ||
                Globals.ThisAddIn.RepositoryDev.Model.Dictionaries == null ||
                Globals.ThisAddIn.Loader == null)
            {
                return ZenviVoOperationResult.Fail(
                    "Не найден репозиторий разработки или загрузчик Globals.ThisAddIn.Loader");
            }

            // Both parts of the target are compared case-insensitively, so for example
            // "admin_dictionaries" with "dictionaries" passes.
            if (context == null ||
                context.Target == null ||
                !string.Equals(
                    context.Target.ObjectType,
                    "ADMIN_DICTIONARIES",
                    StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(
                    context.Target.ObjectId,
                    "Dictionaries",
                    StringComparison.OrdinalIgnoreCase))
            {
                return ZenviVoOperationResult.Fail(
                    "Для ADMIN_DICTIONARY_VALUES_LOAD_SAVE требуется target ADMIN_DICTIONARIES/Dictionaries.",
                    "Некорректная цель административной операции.");
            }

            // Value<string> yields null when the key is absent, which the blank check below then
            // rejects.
            string dictionaryCode = context != null && context.InputData != null
                ? context.InputData.Value<string>("dictionaryCode")
                : null;

            if (string.IsNullOrWhiteSpace(dictionaryCode))
            {
                return ZenviVoOperationResult.Fail(
                    "Не задан обязательный dictionaryCode для загрузки справочника.",
                    "Некорректные аргументы административной операции.");
            }

            // The trimmed code is used for both lookups; for example, " Cities " becomes "Cities".
            // The Dictionaries lookup follows that dictionary's own key comparison, while the
            // General lookup below ignores case.
            dictionaryCode = dictionaryCode.Trim();

            // filePath is optional and is trimmed only when non-blank. A blank value reaches the
            // loader unchanged and makes filePathOverrideUsed false in the result.
            string filePathOverride = context != null && context.InputData != null
                ? context.InputData.Value<string>("filePath")
                : null;

            if (!string.IsNullOrWhiteSpace(filePathOverride))
                filePathOverride = filePathOverride.Trim();

            if (!Globals.ThisAddIn.RepositoryDev.Model.Dictionaries.TryGetValue(
                    dictionaryCode,
                    out ZenviVoDictionary dictionary) || dictionary == null)
            {
                return ZenviVoOperationResult.Fail(
                    $"Не найден пользовательский справочник '{dictionaryCode}'.");
            }

            // A second lookup takes the first general value whose code matches, ignoring case.
            // That value must be of type UserDictionary, so a code found in Dictionaries but typed
            // differently in General is rejected.
            ZenviVoDicValue dictionaryGnValue =
                Globals.ThisAddIn.RepositoryDev.Model.General == null ||
                Globals.ThisAddIn.RepositoryDev.Model.General.Values == null
                    ? null
                    : System.Linq.Enumerable.FirstOrDefault(
                        Globals.ThisAddIn.RepositoryDev.Model.General.Values,
                        value => value != null &&
                            string.Equals(
                                value.ValCode,
                                dictionaryCode,
                                StringComparison.OrdinalIgnoreCase));

            if (dictionaryGnValue == null ||
                dictionaryGnValue.GetGnType() !=
                    Convert.ToInt32(ZENVIVOGnTypes.UserDictionary))
            {
                return ZenviVoOperationResult.Fail(
                    $"Код '{dictionaryCode}' не соответствует существующему пользовательскому справочнику.");
            }

            if (dictionaryGnValue.State == ZenviVoDicValue.DicValueState.New)
            {
                return ZenviVoOperationResult.Fail(
                    "Новый справочник нельзя загружать административной операцией до общего сохранения структуры.");
            }

            string errInfo = null;
            int returnCode = 0;

            if (!dictionary.IsLoaded)
            {
                returnCode = Globals.ThisAddIn.Loader.LoadDictionaryDataOpn(
                    "0",
                    ElveBex.Properties.Settings.Default.Language,
                    dictionary,
                    0,
                    out errInfo,
                    null);

                if (returnCode != 0)
                {
                    return ZenviVoOperationResult.Fail(
                        $"{returnCode}: {errInfo}",
                        errInfo);
                }
            }

            // The structure is normalized before the snapshot, so a restore brings back the
            // normalized form.
            dictionary.NormalizeValueStructure();

            // Each value is cloned into the backup list. The backup is only used to restore the
            // dictionary if the save below fails.
            List<ZenviVoDicValue> originalValues = dictionary.Values == null
                ? new List<ZenviVoDicValue>()
                : System.Linq.Enumerable
                      .Select(dictionary.Values, value => value.Clone())
                      .ToList();

            List<ZenviVoDicValue> loadedValues;

            // The editor is used without being shown. With ApplyToOriginalOnConfirm off, the
            // values it prepares come back through loadedValues, and the dictionary is replaced
            // only further down. The first argument is true unless the request came from the UI,
            // which includes a null context or request.
            using (DicDVValuesEditor loader = new DicDVValuesEditor())
            {
                loader.ApplyToOriginalOnConfirm = false;
                loader.DicDVValuesEditor_Init(
                    Globals.ThisAddIn.RepositoryDev,
                    dictionary);

                returnCode = loader.PrepareLoadedDictionaryValues(
                    !(context != null && context.Request != null && context.Request.Source == ZenviVoOperationLaunchSource.UI),
                    filePathOverride,
                    out loadedValues,
                    out errInfo);
            }

            // When the loader gives no error text, a generic message is returned in its place.
            if (returnCode != 0)
            {
                return ZenviVoOperationResult.Fail(
                    $"{returnCode}: {errInfo}",
                    string.IsNullOrWhiteSpace(errInfo)
                        ? "Не удалось загрузить значения справочника."
                        : errInfo);
            }

            if (loadedValues == null)
            {
                return ZenviVoOperationResult.Fail(
                    "Загрузчик не вернул значения справочника.");
            }

            // Counts the non-null loaded values whose State is not Normal. For example, 10 values
            // with 2 New and 1 changed give 3. A count of 0 returns Cancelled, and nothing is
            // replaced or saved.
            int changedValuesCount = System.Linq.Enumerable.Count(
                loadedValues,
                value => value != null &&
                    value.State != ZenviVoDicValue.DicValueState.Normal);

            if (changedValuesCount == 0)
            {
                return ZenviVoOperationResult.Cancelled(
                    "Загрузка завершена, но изменений значений справочника нет.");
            }

            // The dictionary's values are replaced with clones of the loaded values and
            // normalized, then saved through DicValueSave2.
            dictionary.Values = System.Linq.Enumerable
                .Select(loadedValues, value => value.Clone())
                .ToList();
            dictionary.NormalizeValueStructure();

            returnCode = SaveManagementDictionaryValuesWithDicValueSave2(
                dictionary,
                out errInfo);

            if (returnCode != 0)
            {
                // The backup is cloned again here, so the backup list itself stays unchanged while
                // the dictionary holds the restored copies.
                dictionary.Values = System.Linq.Enumerable
                    .Select(originalValues, value => value.Clone())
                    .ToList();
                dictionary.NormalizeValueStructure();

                return ZenviVoOperationResult.Fail(
                    $"{returnCode}: {errInfo}",
                    errInfo);
            }

            RefreshManagementDictionariesList();

            // The result records the count, the load source and whether a path override was used.
            // persistenceMode, pendingOperationCreated and rollbackAvailable are fixed values,
            // because the save has already been written.
            Newtonsoft.Json.Linq.JObject result =
                new Newtonsoft.Json.Linq.JObject();

            result["dictionaryCode"] = dictionaryCode;
            result["changedValuesCount"] = changedValuesCount;
            result["loadSource"] = dictionary.LdSrc ?? string.Empty;
            result["filePathOverrideUsed"] =
                !string.IsNullOrWhiteSpace(filePathOverride);
            result["persistenceMode"] = "IMMEDIATE_DIC_VALUE_SAVE2";
            result["pendingOperationCreated"] = false;
            result["rollbackAvailable"] = false;

            return ZenviVoOperationResult.Ok(string.Empty, result);
        }

        /// <summary>
        /// Returns 9134 for a null dictionary. It reads Globals.ThisAddIn.Loader without a null
        /// check, so callers check the loader first, as both handlers above do. When the loader is
        /// closed, it opens the database, saves and closes it again; when the loader is already
        /// open, it calls DicValueSave2 directly, without catching exceptions or closing anything.
        /// </summary>
        private int SaveManagementDictionaryValuesWithDicValueSave2(
            ZenviVoDictionary dictionary,
            out string errMessage)
        {
            int returnCode = 0;
            errMessage = null;

            if (dictionary == null)
            {
                errMessage = "Не задан справочник для сохранения значений";
                return 9134;
            }

            if (!Globals.ThisAddIn.Loader.IsOpen)
            {
                using (Globals.ThisAddIn.Loader.OpenDB(out returnCode, out errMessage))
                {
                    try
                    {
                        // The save runs only when OpenDB returned 0; otherwise the code and
                        // message from the open are returned.
                        if (returnCode == 0)
                        {
                            returnCode = Globals.ThisAddIn.Loader.DicValueSave2(
                                dictionary,
                                false,
                                false,
                                DateTime.Now,
                                ElveBex.Properties.Settings.Default.Language,
                                null,
                                out errMessage,
                                true);
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception from the save becomes code 1001 with the exception's
                        // message, so the close below still runs.
                        returnCode = 1001;
                        errMessage = ex.Message;
                    }

                    // CloseDB runs whether or not the open or the save succeeded. It takes
                    // errMessage by ref and may replace the save's text, but returnCode is left as
                    // it was.
                    Globals.ThisAddIn.Loader.CloseDB(ref errMessage);
                }

                // Two full collections are forced after the connection is disposed, and only on
                // this open-and-close path.
                GC.Collect();
                GC.Collect();
                return returnCode;
            }

            // The loader is already open, so its connection is used as is and left open for the
            // caller.
            return Globals.ThisAddIn.Loader.DicValueSave2(
                dictionary,
                false,
                false,
                DateTime.Now,
                ElveBex.Properties.Settings.Default.Language,
                null,
                out errMessage,
                true);
        }


        #endregion

        #region Параметры версии

        /// <summary>
        /// Does nothing without the control. Otherwise it passes the admin repository's Versions,
        /// or null when the add-in or the repository is missing. If that call throws, the exception
        /// is dropped and the control refreshes from its own state instead.
        /// </summary>
        private void RefreshVersionParametersUserControl()
        {
            if (VersionParametersUserControl == null)
                return;

            try
            {
                ZENVIVOVersions versions = Globals.ThisAddIn != null
                    ? Globals.ThisAddIn.RepositoryAdmin?.Versions
                    : null;

                VersionParametersUserControl.VersionParametersUserControl_Set(versions);
            }
            catch
            {
                VersionParametersUserControl.RefreshVersionParameters();
            }
        }

        #endregion


        #region Роль и режим окна

        /// <summary>
        /// Modellers get both tabs, with the selected tab chosen by the Regime argument, and
        /// VersionCode is set to "0". Super users get only the management tab, Regime is forced to
        /// Managment and VersionCode is left unchanged. Any other role, including null, clears
        /// every page and returns false. Roles are matched ignoring case.
        /// </summary>
        private bool RoleRightsRefresh(ZENVIVOModelRegime Regime = ZENVIVOModelRegime.Development)
        {
            Role = Globals.ThisAddIn?.ClntParameters?.Role;
            // The focus is taken off the pages before they are cleared: Mono's TabControl throws when the focused page goes.
            ModelPanelTabControl.Select();

            // Each role's code is looked up in ZENVIVOFixesValues.Roles, using the enum's numeric
            // value as the index.
            string modellerRole = ZENVIVOFixesValues
                .Roles[(int)Convert.ToInt16(ZENVIVORoles.Modeller)]
                .ObjCode;

            string superUserRole = ZENVIVOFixesValues
                .Roles[(int)Convert.ToInt16(ZENVIVORoles.SuperUser)]
                .ObjCode;

            if (string.Equals(Role, modellerRole, StringComparison.OrdinalIgnoreCase))
            {
                this.Regime = Regime;

                ModelPanelTabControl.TabPages.Clear();
                ModelPanelTabControl.TabPages.Add(DevelopmentTabPage);
                ModelPanelTabControl.TabPages.Add(ManagmentTabPage);
                ModelPanelTabControl.SelectedTab = this.Regime == ZENVIVOModelRegime.Managment
                    ? ManagmentTabPage
                    : DevelopmentTabPage;

                VersionCode = "0";

                return true;
            }

            if (string.Equals(Role, superUserRole, StringComparison.OrdinalIgnoreCase))
            {
                this.Regime = ZENVIVOModelRegime.Managment;

                ModelPanelTabControl.TabPages.Clear();
                ModelPanelTabControl.TabPages.Add(ManagmentTabPage);
                ModelPanelTabControl.SelectedTab = ManagmentTabPage;

                return true;
            }

            ModelPanelTabControl.TabPages.Clear();
            return false;
        }

        /// <summary>
        /// The flag makes repeated calls do nothing. The panel is hidden and disabled at once, and
        /// its removal is deferred to the Load event; removing the handler before adding it keeps a
        /// single subscription.
        /// </summary>
        private void ScheduleModelPanelClose()
        {
            if (isModelPanelCloseScheduled)
                return;

            isModelPanelCloseScheduled = true;
            Visible = false;
            Enabled = false;
            Load -= ModelPanel2_CloseOnLoad;
            Load += ModelPanel2_CloseOnLoad;
        }

        /// <summary>
        /// Unsubscribes first, then detaches the panel from its parent if it has one, and disposes
        /// it.
        /// </summary>
        private void ModelPanel2_CloseOnLoad(object sender, EventArgs e)
        {
            Load -= ModelPanel2_CloseOnLoad;

            System.Windows.Forms.Control owner = Parent;

            if (owner != null)
                owner.Controls.Remove(this);

            Dispose();
        }

        #endregion


        #region Режим разработки

        /// <summary>
        /// Runs in this order: regime controls, tree view, drag handlers, operation list views,
        /// tool-strip buttons. Removing each handler before adding it keeps one subscription per
        /// event if this method runs again.
        /// </summary>
        private void DevelopmentModelPanel_Init()
        {
            InitDevelopmentRegimeControls();
            InitializeDevelopmentGnTreeView2();

            DevelopmentGnTreeView.ItemDrag -= DevelopmentGnTreeView_ItemDrag;
            DevelopmentGnTreeView.ItemDrag += DevelopmentGnTreeView_ItemDrag;

            DevelopmentGnTreeView.DragEnter -= DevelopmentGnTreeView_DragEnter;
            DevelopmentGnTreeView.DragEnter += DevelopmentGnTreeView_DragEnter;

            DevelopmentGnTreeView.DragOver -= DevelopmentGnTreeView_DragOver;
            DevelopmentGnTreeView.DragOver += DevelopmentGnTreeView_DragOver;

            DevelopmentGnTreeView.DragDrop -= DevelopmentGnTreeView_DragDrop;
            DevelopmentGnTreeView.DragDrop += DevelopmentGnTreeView_DragDrop;

            InitDevelopmentOperationsListViews();
            InitDevelopmentToolStripButtons();
        }

        /// <summary>
        /// The built menu is stored in SetupGnMenu and passed to the tree together with
        /// RepositoryDev.
        /// </summary>
        private void InitializeDevelopmentGnTreeView2()
        {
            SetupGnMenu = BuildDevelopmentGnTreeView2SetupMenu();
            DevelopmentGnTreeView.GnTreeView2Set(RepositoryDev, SetupGnMenu, null);
        }

        #endregion
    }
}
