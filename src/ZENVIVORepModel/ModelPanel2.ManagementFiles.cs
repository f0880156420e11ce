/*
 * Lists the Excel files that belong to the selected version in FilesListView and runs file
 * operations on the rows the user has checked. A refresh asks the model's general objects for
 * workbook pairs, builds each file's path (plus a base-version path in create-from mode) and reads
 * its status from disk. Each row keeps a ManagementFileListItemData in its Tag. The Execute button
 * maps the checked radio button to an operation code, checks every checked row's status against
 * that code, asks for confirmation and starts the operation through ZenviVoOperationManager with a
 * JSON input. The public Execute...Operation methods take the version and the checked rows from
 * the panel itself, check them again, and call the add-in to open, create, save or close
 * workbooks.
 */
using ElveBex.DraroTro;
using ElveBex.GeneralObjects;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using Microsoft.Office.Interop.Excel;

namespace ElveBex.ZENVIVORepModel {
    public partial class ModelPanel2 : UserControl{
    #region Methods
    // Методы

    private void RefreshManagementFilesList()
    {
        // The path label and the list both follow the currently selected version, and the label is
        // updated even when the list control is missing.
        ZenviVoDicValue version = GetSelectedManagementVersion();
        string sheetsPath = GetSheetsPathForManagementVersion(version);

        if (FilesPathLabel != null)
            FilesPathLabel.Text = sheetsPath ?? string.Empty;

        if (FilesListView == null)
            return;

        // The snapshot is taken before Clear so checks can be restored by key; hadPreviousItems
        // separates the first fill, where defaults come from validation, from a refresh of an
        // existing list.
        Dictionary<string, bool> previousCheckedStates = GetManagementFileCheckedStatesSnapshot();
        bool hadPreviousItems = FilesListView.Items.Count > 0;

        // isRefreshingManagementFilesList is true only while the rows are rebuilt; the finally
        // block clears it and calls EndUpdate, including on the early returns below.
        isRefreshingManagementFilesList = true;
        FilesListView.BeginUpdate();
        try
        {
            // Rows are cleared before the version and model checks, so an empty version or a
            // missing model leaves an empty list rather than stale rows.
            FilesListView.Items.Clear();

            if (version == null || string.IsNullOrWhiteSpace(version.ValCode))
                return;

            ZENVIVOGeneralObjects general = GetManagementGeneralObjectsForFiles();
            if (general == null)
                return;

            // Each pair becomes one row. A null WorkBook is skipped, and a null DicValue only
            // leaves the second column and the dicValue part of the key empty.
            List<(ZenviVoDicValue WorkBook, ZenviVoDicValue DicValue)> workBooks = general.GetWorkBooks();
            if (workBooks == null)
                return;

            // The base version is resolved only in create-from mode. Otherwise baseVersion is
            // null, and the base file name and base path of every row come out empty.
            ZenviVoDicValue baseVersion =
                FileCreateFromRadioButton != null && FileCreateFromRadioButton.Checked
                    ? GetSelectedBaseManagementVersion()
                    : null;

            // For a null base version this returns an empty string, so CombineFolderAndFile later
            // yields an empty base path.
            string baseSheetsPath = GetSheetsPathForManagementVersion(baseVersion);

            foreach ((ZenviVoDicValue WorkBook, ZenviVoDicValue DicValue) pair in workBooks)
            {
                ZenviVoDicValue workBook = pair.WorkBook;
                ZenviVoDicValue dicValue = pair.DicValue;

                if (workBook == null)
                    continue;

                string dicValueCode = dicValue != null ? dicValue.ValCode : null;
                string fileName = GetManagementExcelFileName(workBook, dicValueCode, version);
                // With sheetsPath "D:\Data" and fileName "Book.xlsx" the path is
                // "D:\Data\Book.xlsx"; with an empty sheetsPath it is just "Book.xlsx", which
                // File.Exists resolves against the current directory.
                string fullFilePath = CombineFolderAndFile(sheetsPath, fileName);
                // The status is read once while the list is built. It shows the disk state at
                // refresh time and does not change until the next refresh.
                ManagementFileStatus fileStatus = GetManagementFileStatus(fullFilePath);

                string baseFileName = baseVersion != null
                    ? GetManagementExcelFileName(workBook, dicValueCode, baseVersion)
                    : string.Empty;

                string baseFullFilePath = CombineFolderAndFile(baseSheetsPath, baseFileName);

                // Null strings are stored as empty strings, so later code can test them with
                // IsNullOrWhiteSpace and put them in JSON without null checks.
                ManagementFileListItemData itemData = new ManagementFileListItemData
                {
                    Version = version,
                    WorkBook = workBook,
                    DicValue = dicValue,
                    FileName = fileName ?? string.Empty,
                    BaseFileName = baseFileName ?? string.Empty,
                    FullFilePath = fullFilePath ?? string.Empty,
                    BaseFullFilePath = baseFullFilePath ?? string.Empty
                };

                System.Windows.Forms.ListViewItem lvi = new System.Windows.Forms.ListViewItem(Convert.ToString(workBook.ValName));

                string selectionKey = GetManagementFileSelectionKey(itemData);

                bool initialChecked;
                bool rememberedChecked;
                // A remembered state is used only for a row whose key existed before the refresh.
                // New rows, and every row on the first fill, start checked only if they pass
                // validation for the selected operation; for example, with Save selected only
                // files whose status is open start checked.
                if (hadPreviousItems && previousCheckedStates.TryGetValue(selectionKey, out rememberedChecked))
                {
                    initialChecked = rememberedChecked;
                }
                else
                {
                    string selectionValidationFailure = GetManagementFileValidationFailure(
                        GetSelectedManagementFileOperationCode(),
                        itemData);

                    initialChecked = selectionValidationFailure == null;
                }

                lvi.Checked = initialChecked;

                // The columns are, in order: workbook name, dictionary value name, status text,
                // file name and base file name. The Tag holds the row data that selection and
                // execution read back later.
                lvi.SubItems.Add(dicValue != null ? Convert.ToString(dicValue.ValName) : string.Empty);
                lvi.SubItems.Add(GetManagementFileStatusText(fileStatus));
                lvi.SubItems.Add(fileName ?? string.Empty);
                lvi.SubItems.Add(baseFileName ?? string.Empty);
                lvi.Tag = itemData;

                FilesListView.Items.Add(lvi);
            }
        }
        finally
        {
            FilesListView.EndUpdate();
            isRefreshingManagementFilesList = false;
        }
    }

    private Dictionary<string, bool> GetManagementFileCheckedStatesSnapshot()
    {
        // The ignore-case comparer lets codes that differ only in letter case map to the same
        // remembered state.
        Dictionary<string, bool> result = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        if (FilesListView == null)
            return result;

        foreach (System.Windows.Forms.ListViewItem item in FilesListView.Items)
        {
            ManagementFileListItemData data = item != null ? item.Tag as ManagementFileListItemData : null;
            if (data == null)
                continue;

            // If two rows give the same key, the state of the later row overwrites the earlier
            // one.
            result[GetManagementFileSelectionKey(data)] = item.Checked;
        }

        return result;
    }

    /// <summary>
    /// The key is the workbook code and the dictionary value code joined by "|", e.g. "WB1|" when
    /// there is no dictionary value. Because the version is not part of the key, checks carry over
    /// to the same workbook pairs when the user switches version.
    /// </summary>
    private string GetManagementFileSelectionKey(ManagementFileListItemData data)
    {
        if (data == null)
            return string.Empty;

        string workBookCode = data.WorkBook != null ? Convert.ToString(data.WorkBook.ValCode) : string.Empty;
        string dicValueCode = data.DicValue != null ? Convert.ToString(data.DicValue.ValCode) : string.Empty;

        return workBookCode + "|" + dicValueCode;
    }

    /// <summary>
    /// Возвращает путь к папке Sheets для версии.
    /// </summary>
    private string GetSheetsPathForManagementVersion(ZenviVoDicValue version)
    {
        // A missing version, a missing add-in or any exception from GetSheetsPath all give an
        // empty string. Files are then looked up by bare file name.
        if (version == null || string.IsNullOrWhiteSpace(version.ValCode))
            return string.Empty;

        try
        {
            return Globals.ThisAddIn != null
                ? Globals.ThisAddIn.GetSheetsPath(version.ValCode)
                : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private ZenviVoFullModel GetManagementFullModelForFiles()
    {
        // Any exception while reading RepositoryAdmin is turned into null, which callers treat as
        // the model being unavailable.
        try
        {
            return Globals.ThisAddIn != null
                ? Globals.ThisAddIn.RepositoryAdmin
                : null;
        }
        catch
        {
            return null;
        }
    }

    private ZENVIVOGeneralObjects GetManagementGeneralObjectsForFiles()
    {
        ZenviVoFullModel fullModel = GetManagementFullModelForFiles();
        // Returns null when the full model or its Model is missing, so the refresh ends with an
        // empty list.
        return fullModel != null && fullModel.Model != null ? fullModel.Model.General : null;
    }

    private string GetManagementExcelFileName(ZenviVoDicValue workBook, string dicValueCode, ZenviVoDicValue version)
    {
        if (workBook == null || version == null)
            return string.Empty;

        try
        {
            // The workbook is identified to the add-in by GetGnIdnt together with the dictionary
            // value code and the version. Any exception gives an empty name, which makes the path
            // empty and the status "not created".
            return Globals.ThisAddIn != null
                ? Globals.ThisAddIn.GetExcelFileName(
                    true,
                    workBook.GetGnIdnt(),
                    dicValueCode,
                    version)
                : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private string CombineFolderAndFile(string folder, string fileName)
    {
        // An empty file name always wins and gives an empty path, even when the folder is set.
        // This keeps base paths empty when no base version exists.
        if (string.IsNullOrWhiteSpace(fileName))
            return string.Empty;

        if (string.IsNullOrWhiteSpace(folder))
            return fileName;

        try
        {
            // If Path.Combine throws, for example on invalid path characters, the bare file name
            // is returned instead of failing the refresh.
            return System.IO.Path.Combine(folder, fileName);
        }
        catch
        {
            return fileName;
        }
    }

    /// <summary>
    /// Определяет состояние файла:
    /// - не создан: файла нет на диске;
    /// - создан, но не открыт: файл есть и не заблокирован Excel/ОС;
    /// - создан и открыт: файл есть и заблокирован для записи.
    /// </summary>
    private ManagementFileStatus GetManagementFileStatus(string fullFilePath)
    {
        // An empty path counts as not created, so rows without a resolvable name never report as
        // open.
        if (string.IsNullOrWhiteSpace(fullFilePath) || !System.IO.File.Exists(fullFilePath))
            return ManagementFileStatus.FileNotCreated;

        return IsFileOpen(fullFilePath)
            ? ManagementFileStatus.FileOpen
            : ManagementFileStatus.FileNotOpen;
    }

    /// <summary>
    /// FileNotCreated and any unknown enum value share the "not created" text.
    /// </summary>
    private string GetManagementFileStatusText(ManagementFileStatus status)
    {
        switch (status)
        {
            case ManagementFileStatus.FileOpen:
                return "Файл открыт";
            case ManagementFileStatus.FileNotOpen:
                return "Файл не открыт";
            case ManagementFileStatus.FileNotCreated:
            default:
                return "Файл не создан";
        }
    }

    /// <summary>
    /// Проверяет блокировку файла открытием на запись без чтения содержимого.
    /// Если Excel держит файл открытым, File.Open бросает IOException.
    /// </summary>
    private bool IsFileOpen(string fullFilePath)
    {
        if (string.IsNullOrWhiteSpace(fullFilePath) || !System.IO.File.Exists(fullFilePath))
            return false;

        try
        {
            // Opening with ReadWrite and FileShare.None fails while any other process holds a
            // handle to the file. The stream is disposed at once, and the contents are never read.
            using (System.IO.FileStream stream = new System.IO.FileStream(
                fullFilePath,
                System.IO.FileMode.Open,
                System.IO.FileAccess.ReadWrite,
                System.IO.FileShare.None))
            {
                return false;
            }
        }
        catch (System.IO.IOException)
        {
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            // Access denied, for example on a read-only file or without write permission, is also
            // reported as open. Such files therefore pass the "must be open" checks.
            return true;
        }
        catch
        {
            // Any other exception counts as not open.
            return false;
        }
    }

    #endregion

    #region Event handlers
    private void ExecuteButton_Click(object sender, EventArgs e)
    {
        RunManagementFileOperationFromUi();
    }

    /// <summary>
    /// The steps run in a fixed order: registry, version, checked rows, operation code, status
    /// validation, confirmation, optional dictionary preload, then start, then status refresh. Each
    /// failure shows an error and returns Fail, except a missing operation code, which returns
    /// Cancelled.
    /// </summary>
    private ZenviVoOperationResult RunManagementFileOperationFromUi()
    {
        ZenviVoOperationRegistry registry = registryOperations;
        if (registry == null)
        {
            ZenviVoMessage.ZenviVoError(9120, "Не найден реестр операций Repository.registryOperations", "ERROR");
            return ZenviVoOperationResult.Fail("Не найден реестр операций Repository.registryOperations");
        }

        ZenviVoDicValue version = GetSelectedManagementVersion();
        if (version == null)
        {
            ZenviVoMessage.ZenviVoError(9121, "Не выбрана версия для управления файлами", "ERROR");
            return ZenviVoOperationResult.Fail("Не выбрана версия для управления файлами");
        }

        List<ManagementFileListItemData> selectedItems = GetCheckedManagementFileItems();
        if (selectedItems.Count == 0)
        {
            ZenviVoMessage.ZenviVoError(9122, "Не выбраны файлы для выполнения операции", "ERROR");
            return ZenviVoOperationResult.Fail("Не выбраны файлы для выполнения операции");
        }

        // This is null when no known radio button is checked. Open and save reach the manager
        // without a confirmation prompt.
        string operationId = GetSelectedManagementFileOperationCode();
        if (string.IsNullOrWhiteSpace(operationId))
        {
            ZenviVoMessage.ZenviVoError(9123, "Для выбранного режима управления файлами операция пока не реализована", "ERROR");
            return ZenviVoOperationResult.Cancelled("Операция для выбранного режима управления файлами пока не реализована.");
        }

        string validationMessage;
        // Status is checked here before the prompt, and the Execute...Operation methods check it
        // again when they run.
        if (!ValidateManagementFileStatusesForOperation(operationId, selectedItems, out validationMessage))
        {
            ZenviVoMessage.ZenviVoError(9124, validationMessage, "ERROR");
            return ZenviVoOperationResult.Fail(validationMessage);
        }

        // The names are deduplicated and joined for the prompt text, with a placeholder when none
        // has a name.
        string fileNames = GetManagementFileNamesText(selectedItems);
        int preLoadDictionariesError = 0;
        string preLoadDictionariesMessage = null;

        // Create, sync and create-from each ask for confirmation and then may preload
        // dictionaries. A declined prompt returns Cancelled before anything starts.
        if (string.Equals(operationId, "ADMIN_FILE_CREATE", StringComparison.OrdinalIgnoreCase))
        {
            if (!ZenviVoMessage.Question("Создать файлы: " + fileNames + "?", "Подтверждение"))
                return ZenviVoOperationResult.Cancelled("Создание файлов отменено пользователем.");

            // Dictionaries for all sheets are loaded only while RepositoryAdmin has at most one
            // sheet; once more sheets exist this step is skipped.
            if (Globals.ThisAddIn.RepositoryAdmin.Sheets.Count <= 1)
                preLoadDictionariesError = Globals.ThisAddIn.RepositoryAdmin.Model.AllSheetsDictionariesLoadOpn(
                    Globals.ThisAddIn.RepositoryAdmin,
                    null,
                    out preLoadDictionariesMessage);
        }
        else if (string.Equals(operationId, "ADMIN_FILE_SYNC", StringComparison.OrdinalIgnoreCase))
        {
            if (!ZenviVoMessage.Question("Синхронизировать описание модели в файлах: " + fileNames + "?", "Подтверждение"))
                return ZenviVoOperationResult.Cancelled("Синхронизация описания модели в файлах отменена пользователем.");

            if (Globals.ThisAddIn.RepositoryAdmin.Sheets.Count <= 1)
                preLoadDictionariesError = Globals.ThisAddIn.RepositoryAdmin.Model.AllSheetsDictionariesLoadOpn(
                    Globals.ThisAddIn.RepositoryAdmin,
                    null,
                    out preLoadDictionariesMessage);
        }
        else if (string.Equals(operationId, "ADMIN_FILE_CREATE_FROM", StringComparison.OrdinalIgnoreCase))
        {
            if (!ZenviVoMessage.Question("Создать файлы на основе файлов более ранней версии: " + fileNames + "?", "Подтверждение"))
                return ZenviVoOperationResult.Cancelled("Создание файлов на основе более ранней версии отменено пользователем.");

            if (Globals.ThisAddIn.RepositoryAdmin.Sheets.Count <= 1)
                preLoadDictionariesError = Globals.ThisAddIn.RepositoryAdmin.Model.AllSheetsDictionariesLoadOpn(
                    Globals.ThisAddIn.RepositoryAdmin,
                    null,
                    out preLoadDictionariesMessage);
        }
        else if (string.Equals(operationId, "ADMIN_FILE_CLOSE", StringComparison.OrdinalIgnoreCase))
        {
            // Close asks for confirmation but does not preload dictionaries.
            if (!ZenviVoMessage.Question("Закрыть файлы: " + fileNames + "?", "Подтверждение"))
                return ZenviVoOperationResult.Cancelled("Закрытие файлов отменено пользователем.");
        }

        // The manager gets the registry, no UI service and this panel. It is started with the
        // operation code, a "Files" target, the JSON input and the source "UI".
        ZenviVoOperationManager manager = new ZenviVoOperationManager(registry, (IMShOperationUiService)null, this);
        ZenviVoOperationResult result = manager.StartFromUi(
            operationId,
            ZenviVoAdminOperationsRegistrar.CreateFilesTarget("Files"),
            CreateManagementFilesOperationInput(version, selectedItems),
            "UI",
            null);

        // Statuses are refreshed whether the operation succeeded, failed or was cancelled inside
        // the manager, and the manager's result is returned unchanged.
        RefreshManagementFileStatuses();
        return result;
    }

    private string GetSelectedManagementFileOperationCode()
    {
        // The first checked button in this fixed order decides the code. The create-from button
        // also decides, in the refresh, whether base paths are built.
        if (FileOpenRadioButton != null && FileOpenRadioButton.Checked)
            return "ADMIN_FILE_OPEN";

        if (FileSaveRadioButton != null && FileSaveRadioButton.Checked)
            return "ADMIN_FILE_SAVE";

        if (FileCloseRadioButton != null && FileCloseRadioButton.Checked)
            return "ADMIN_FILE_CLOSE";

        if (FileCreateRadioButton != null && FileCreateRadioButton.Checked)
            return "ADMIN_FILE_CREATE";

        if (FileSyncRadioButton != null && FileSyncRadioButton.Checked)
            return "ADMIN_FILE_SYNC";

        if (FileCreateFromRadioButton != null && FileCreateFromRadioButton.Checked)
            return "ADMIN_FILE_CREATE_FROM";

        return null;
    }

    /// <summary>
    /// Rows are returned in list order, and rows with a foreign or missing Tag are skipped.
    /// </summary>
    private List<ManagementFileListItemData> GetCheckedManagementFileItems()
    {
        List<ManagementFileListItemData> result = new List<ManagementFileListItemData>();

        if (FilesListView == null)
            return result;

        foreach (System.Windows.Forms.ListViewItem item in FilesListView.Items)
        {
            if (item == null || !item.Checked)
                continue;

            ManagementFileListItemData data = item.Tag as ManagementFileListItemData;
            if (data != null)
                result.Add(data);
        }

        return result;
    }

    private List<string> GetManagementSelectedFileNames(List<ManagementFileListItemData> selectedItems)
    {
        if (selectedItems == null)
            return new List<string>();

        // Blank names are dropped and duplicates are removed ignoring case, so "A.xlsx" and
        // "a.xlsx" give one entry. Save and close therefore receive unique names.
        return selectedItems
            .Where(i => i != null && !string.IsNullOrWhiteSpace(i.FileName))
            .Select(i => i.FileName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private List<string> GetManagementSelectedBaseFileNames(List<ManagementFileListItemData> selectedItems)
    {
        if (selectedItems == null)
            return new List<string>();

        // The same filtering and case-insensitive deduplication as for the target names, applied
        // to base file names.
        return selectedItems
            .Where(i => i != null && !string.IsNullOrWhiteSpace(i.BaseFileName))
            .Select(i => i.BaseFileName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private List<(ZenviVoDicValue WorkBook, ZenviVoDicValue DicValue)> GetManagementSelectedWorkBooks(List<ManagementFileListItemData> selectedItems)
    {
        if (selectedItems == null)
            return new List<(ZenviVoDicValue WorkBook, ZenviVoDicValue DicValue)>();

        // Unlike the name lists, duplicate pairs are kept here; only rows without a workbook are
        // dropped.
        return selectedItems
            .Where(i => i != null && i.WorkBook != null)
            .Select(i => (i.WorkBook, i.DicValue))
            .ToList();
    }

    private string GetManagementFileNamesText(List<ManagementFileListItemData> selectedItems)
    {
        List<string> names = GetManagementSelectedFileNames(selectedItems);
        // With no usable names the prompt shows a placeholder instead of an empty string.
        return names.Count > 0 ? string.Join(", ", names.ToArray()) : "<нет файлов>";
    }

    private bool ValidateManagementFileStatusesForOperation(
        string operationCode,
        List<ManagementFileListItemData> selectedItems,
        out string errMessage)
    {
        // An empty code or an empty selection counts as valid and leaves errMessage null.
        errMessage = null;

        if (string.IsNullOrWhiteSpace(operationCode) || selectedItems == null || selectedItems.Count == 0)
            return true;

        List<string> problemItems = new List<string>();
        foreach (ManagementFileListItemData data in selectedItems)
        {
            // Each row is checked separately, so a single message lists every failing row instead
            // of stopping at the first.
            string problem = GetManagementFileValidationFailure(operationCode, data);
            if (!string.IsNullOrWhiteSpace(problem))
                problemItems.Add(problem);
        }

        if (problemItems.Count == 0)
            return true;

        // For example, Save with "A.xlsx" not open and "B.xlsx" not created gives the save prefix
        // followed by "A.xlsx — " plus the not-open text and "B.xlsx — " plus the not-created
        // text, separated by a comma.
        string itemsText = string.Join(", ", problemItems.ToArray());

        if (string.Equals(operationCode, "ADMIN_FILE_OPEN", StringComparison.OrdinalIgnoreCase))
            errMessage = "Для действия «Открыть» нельзя выделять файлы со статусом «Файл не создан». Проверьте статус: " + itemsText;
        else if (string.Equals(operationCode, "ADMIN_FILE_SAVE", StringComparison.OrdinalIgnoreCase))
            errMessage = "Для действия «Сохранить» можно выделять только файлы со статусом «Файл открыт». Проверьте статус: " + itemsText;
        else if (string.Equals(operationCode, "ADMIN_FILE_CLOSE", StringComparison.OrdinalIgnoreCase))
            errMessage = "Для действия «Закрыть» можно выделять только файлы со статусом «Файл открыт». Проверьте статус: " + itemsText;
        else if (string.Equals(operationCode, "ADMIN_FILE_CREATE", StringComparison.OrdinalIgnoreCase))
            errMessage = "Для действия «Создать» нельзя выделять уже открытые файлы. Проверьте статус: " + itemsText;
        else if (string.Equals(operationCode, "ADMIN_FILE_SYNC", StringComparison.OrdinalIgnoreCase))
            errMessage = "Для действия «Синхронизировать» можно выделять только файлы со статусом «Файл открыт». Проверьте статус: " + itemsText;
        else if (string.Equals(operationCode, "ADMIN_FILE_CREATE_FROM", StringComparison.OrdinalIgnoreCase))
            errMessage = "Для действия «Создать на основании версии» файл основания должен быть открыт. Проверьте статус основания: " + itemsText;
        else
            errMessage = "Для выбранного действия есть файлы с неподходящим статусом: " + itemsText;

        return false;
    }

    private string GetManagementFileValidationFailure(
        string operationCode,
        ManagementFileListItemData data)
    {
        if (string.IsNullOrWhiteSpace(operationCode) || data == null)
            return null;

        // The status is read from disk again on every call, so it can differ from the status
        // column shown since the last refresh.
        ManagementFileStatus status = GetManagementFileStatus(data.FullFilePath);
        // Rows with no file name are shown in messages under a placeholder.
        string name = string.IsNullOrWhiteSpace(data.FileName) ? "<без имени>" : data.FileName;

        // Open rejects only files that do not exist. Both open and not-open files pass.
        if (string.Equals(operationCode, "ADMIN_FILE_OPEN", StringComparison.OrdinalIgnoreCase))
        {
            if (status == ManagementFileStatus.FileNotCreated)
                return name + " — " + GetManagementFileStatusText(status);

            return null;
        }

        // Save, close and sync accept only files that are currently locked, that is, shown as
        // open.
        if (string.Equals(operationCode, "ADMIN_FILE_SAVE", StringComparison.OrdinalIgnoreCase)
            || string.Equals(operationCode, "ADMIN_FILE_CLOSE", StringComparison.OrdinalIgnoreCase)
            || string.Equals(operationCode, "ADMIN_FILE_SYNC", StringComparison.OrdinalIgnoreCase))
        {
            if (status != ManagementFileStatus.FileOpen)
                return name + " — " + GetManagementFileStatusText(status);

            return null;
        }

        // Create rejects only open files, so existing but closed files pass and are handed to
        // creation as well.
        if (string.Equals(operationCode, "ADMIN_FILE_CREATE", StringComparison.OrdinalIgnoreCase))
        {
            if (status == ManagementFileStatus.FileOpen)
                return name + " — " + GetManagementFileStatusText(status);

            return null;
        }

        // Create-from checks only the base file, which must be open. The status of the target file
        // is not checked.
        if (string.Equals(operationCode, "ADMIN_FILE_CREATE_FROM", StringComparison.OrdinalIgnoreCase))
        {
            // Without a base version the base path is empty, which gives FileNotCreated, so every
            // row fails in create-from mode.
            ManagementFileStatus baseStatus = GetManagementFileStatus(data.BaseFullFilePath);
            if (baseStatus != ManagementFileStatus.FileOpen)
            {
                string baseName = string.IsNullOrWhiteSpace(data.BaseFileName) ? "<не выбран>" : data.BaseFileName;
                return name + " — основание " + baseName + ": " + GetManagementFileStatusText(baseStatus);
            }
        }

        return null;
    }

    private Newtonsoft.Json.Linq.JObject CreateManagementFilesOperationInput(
        ZenviVoDicValue version,
        List<ManagementFileListItemData> selectedItems)
    {
        // The input has the keys versionCode, versionName, baseVersionCode, baseVersionName and
        // files, an array with one object per non-null row.
        Newtonsoft.Json.Linq.JObject input = new Newtonsoft.Json.Linq.JObject();
        input["versionCode"] = version != null ? version.ValCode : null;
        input["versionName"] = version != null ? version.ValName : null;

        // The base version is read whatever the selected mode, while the refresh builds base paths
        // only in create-from mode.
        ZenviVoDicValue baseVersion = GetSelectedBaseManagementVersion();
        input["baseVersionCode"] = baseVersion != null ? baseVersion.ValCode : null;
        input["baseVersionName"] = baseVersion != null ? baseVersion.ValName : null;

        Newtonsoft.Json.Linq.JArray files = new Newtonsoft.Json.Linq.JArray();

        if (selectedItems != null)
        {
            foreach (ManagementFileListItemData data in selectedItems)
            {
                if (data == null)
                    continue;

                Newtonsoft.Json.Linq.JObject fileObject = new Newtonsoft.Json.Linq.JObject();
                // Missing file names and paths are written as empty strings, while missing
                // workbook or dictionary values are written as null.
                fileObject["fileName"] = data.FileName ?? string.Empty;
                fileObject["fullFilePath"] = data.FullFilePath ?? string.Empty;
                fileObject["workBookCode"] = data.WorkBook != null ? data.WorkBook.ValCode : null;
                fileObject["workBookName"] = data.WorkBook != null ? data.WorkBook.ValName : null;
                fileObject["dicValueCode"] = data.DicValue != null ? data.DicValue.ValCode : null;
                fileObject["dicValueName"] = data.DicValue != null ? data.DicValue.ValName : null;
                fileObject["baseFileName"] = data.BaseFileName ?? string.Empty;
                fileObject["baseFullFilePath"] = data.BaseFullFilePath ?? string.Empty;

                files.Add(fileObject);
            }
        }

        input["files"] = files;
        return input;
    }

    public ZenviVoOperationResult ExecuteAdminFileOpenOperation(ZenviVoOperationExecutionContext context)
    {
        // Works on the panel's current selection rather than on the context argument, so the rows
        // checked at run time are the ones opened.
        ZenviVoDicValue version = GetSelectedManagementVersion();
        if (version == null)
            return ZenviVoOperationResult.Fail("Не выбрана версия для открытия файлов");

        List<ManagementFileListItemData> selectedItems = GetCheckedManagementFileItems();
        if (selectedItems.Count == 0)
            return ZenviVoOperationResult.Fail("Не выбраны файлы для открытия");

        string validationMessage;
        // The check is repeated because the files can change state on disk between the prompt and
        // this point.
        if (!ValidateManagementFileStatusesForOperation("ADMIN_FILE_OPEN", selectedItems, out validationMessage))
        {
            ZenviVoMessage.ZenviVoError(9124, validationMessage, "ERROR");
            return ZenviVoOperationResult.Fail(validationMessage);
        }

        List<string> failedFiles = new List<string>();

        // Every file is attempted. A failure is shown at once and collected as "name: message",
        // and the loop goes on with the next file.
        foreach (ManagementFileListItemData data in selectedItems)
        {
            if (data == null || data.WorkBook == null)
                continue;

            Workbook workBook;
            string errMessage;
            int openResult = Globals.ThisAddIn.OpenExclWorkBk(version, data.WorkBook, data.DicValue, false, out workBook, out errMessage);

            // A non-zero code from OpenExclWorkBk means failure; zero means the workbook was
            // opened.
            if (openResult != 0)
            {
                ZenviVoMessage.ZenviVoError(openResult, errMessage, "ERROR");
                failedFiles.Add((data.FileName ?? string.Empty) + ": " + (errMessage ?? string.Empty));
            }
        }

        // If even one file fails, the whole result is Fail, with one failure per line in the
        // details.
        if (failedFiles.Count > 0)
            return ZenviVoOperationResult.Fail(string.Join(Environment.NewLine, failedFiles.ToArray()), "Открытие файлов завершено с ошибками.");

        return ZenviVoOperationResult.Ok("Файлы открыты.", CreateManagementFilesOperationInput(version, selectedItems));
    }

    /// <summary>
    /// Needs the admin full model and the WorkBooks service in addition to a version. All selected
    /// pairs are passed to CreateWorkBooks in one call.
    /// </summary>
    public ZenviVoOperationResult ExecuteAdminFileCreateOperation(ZenviVoOperationExecutionContext context)
    {
        ZenviVoDicValue version = GetSelectedManagementVersion();
        if (version == null)
            return ZenviVoOperationResult.Fail("Не выбрана версия для создания файлов");

        ZenviVoFullModel fullModel = GetManagementFullModelForFiles();
        if (fullModel == null)
            return ZenviVoOperationResult.Fail("Не найдена модель администратора для создания файлов");

        if (Globals.ThisAddIn == null || Globals.ThisAddIn.WorkBooks == null)
            return ZenviVoOperationResult.Fail("Не найден сервис Globals.ThisAddIn.WorkBooks для создания файлов");

        List<ManagementFileListItemData> selectedItems = GetCheckedManagementFileItems();
        List<(ZenviVoDicValue WorkBook, ZenviVoDicValue DicValue)> selectedWorkBooks = GetManagementSelectedWorkBooks(selectedItems);

        // This count comes from rows that have a workbook, so rows without one are dropped before
        // validation.
        if (selectedWorkBooks.Count == 0)
            return ZenviVoOperationResult.Fail("Не выбраны файлы для создания");

        string validationMessage;
        if (!ValidateManagementFileStatusesForOperation("ADMIN_FILE_CREATE", selectedItems, out validationMessage))
        {
            ZenviVoMessage.ZenviVoError(9124, validationMessage, "ERROR");
            return ZenviVoOperationResult.Fail(validationMessage);
        }

        string errMessage;
        int createResult = Globals.ThisAddIn.WorkBooks.CreateWorkBooks(
            fullModel,
            selectedWorkBooks,
            out errMessage);

        // A non-zero code fails the whole batch, with details in the form "code: message".
        if (createResult != 0)
        {
            ZenviVoMessage.ZenviVoError(createResult, errMessage, "ERROR");
            return ZenviVoOperationResult.Fail(createResult + ": " + errMessage, errMessage);
        }

        return ZenviVoOperationResult.Ok("Файлы созданы.", CreateManagementFilesOperationInput(version, selectedItems));
    }

    /// <summary>
    /// Saves by deduplicated file name through the add-in in one SaveWorkBooks call.
    /// </summary>
    public ZenviVoOperationResult ExecuteAdminFileSaveOperation(ZenviVoOperationExecutionContext context)
    {
        ZenviVoDicValue version = GetSelectedManagementVersion();
        if (version == null)
            return ZenviVoOperationResult.Fail("Не выбрана версия для сохранения файлов");

        List<ManagementFileListItemData> selectedItems = GetCheckedManagementFileItems();
        List<string> selectedFileNames = GetManagementSelectedFileNames(selectedItems);

        // A selection whose rows all have blank names fails here, before validation.
        if (selectedFileNames.Count == 0)
            return ZenviVoOperationResult.Fail("Не выбраны файлы для сохранения");

        string validationMessage;
        if (!ValidateManagementFileStatusesForOperation("ADMIN_FILE_SAVE", selectedItems, out validationMessage))
        {
            ZenviVoMessage.ZenviVoError(9124, validationMessage, "ERROR");
            return ZenviVoOperationResult.Fail(validationMessage);
        }

        string errMessage;
        int saveResult = Globals.ThisAddIn.SaveWorkBooks(
            version,
            selectedFileNames,
            out errMessage);

        // A non-zero SaveWorkBooks code fails the whole call, formatted as "code: message" like
        // the create path.
        if (saveResult != 0)
        {
            ZenviVoMessage.ZenviVoError(saveResult, errMessage, "ERROR");
            return ZenviVoOperationResult.Fail(saveResult + ": " + errMessage, errMessage);
        }

        return ZenviVoOperationResult.Ok("Файлы сохранены.", CreateManagementFilesOperationInput(version, selectedItems));
    }

    /// <summary>
    /// Closes by deduplicated file name with the same selection and validation steps as save.
    /// </summary>
    public ZenviVoOperationResult ExecuteAdminFileCloseOperation(ZenviVoOperationExecutionContext context)
    {
        ZenviVoDicValue version = GetSelectedManagementVersion();
        if (version == null)
            return ZenviVoOperationResult.Fail("Не выбрана версия для закрытия файлов");

        List<ManagementFileListItemData> selectedItems = GetCheckedManagementFileItems();
        List<string> selectedFileNames = GetManagementSelectedFileNames(selectedItems);

        if (selectedFileNames.Count == 0)
            return ZenviVoOperationResult.Fail("Не выбраны файлы для закрытия");

        string validationMessage;
        if (!ValidateManagementFileStatusesForOperation("ADMIN_FILE_CLOSE", selectedItems, out validationMessage))
        {
            ZenviVoMessage.ZenviVoError(9124, validationMessage, "ERROR");
            return ZenviVoOperationResult.Fail(validationMessage);
        }

        // CloseWorkBooks returns no status, so once validation passes this method reports success.
        Globals.ThisAddIn.CloseWorkBooks(
            version,
            selectedFileNames);

        return ZenviVoOperationResult.Ok("Файлы закрыты.", CreateManagementFilesOperationInput(version, selectedItems));
    }
    #endregion
}
}
