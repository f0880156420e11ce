namespace ElveBex.DraroTro
{
    /// <summary>
    /// Типы объектов модели (поле GnType таблицы MSHGeneral, AttrVals[2] значений справочника MShGeneral).
    /// Номера 1-27 хранятся в репозитории; их дают MSHFixesValues.GnTypes (GnTypes_N) и коды операций
    /// вида "GnCreate_9", "GnConfigureExternalDataMapping_25". Другие имена, которыми код называет
    /// эти номера, - их псевдонимы. Имена идут по возрастанию номеров, и в группе одного номера
    /// хранимое имя стоит на месте, которое находит Enum.ToString (двоичный поиск по номерам):
    /// ToString номера дает хранимое имя, его читают каталоги типов ИИ.
    /// </summary>
    public enum MSHGnTypes
    {
        VariableCode = 0, // DimValue поля таблицы справочника: 0 код, 1 наименование, 2 атрибут (MShModel)
        VariableName = SystemFolder, // DimValue поля таблицы справочника (MShModel)
        SystemFolder = 1,
        Folder = SystemFolder, // значок узла дерева (GnTreeView2)
        Overall = SystemFolder, // редактор объекта (ModelPanel2)
        Workbook = 2,
        VariableAddName = Workbook, // DimValue поля таблицы справочника (MShModel)
        Attr = Workbook, // DimValue поля таблицы справочника (MShModel)
        SystemWorkBook = Workbook, // MShModel
        Workbooks = Workbook, // значок узла дерева (GnTreeView2)
        Domain = Workbook, // редактор объекта (ModelPanel2)
        WorkBook = WorkbookWithDic, // MShModel
        WorkbookWithDic = 3,
        Values = WorkbookWithDic, // значок узла дерева (GnTreeView2)
        SubDomain = WorkbookWithDic, // редактор объекта (ModelPanel2)
        Sheet = Worksheet, // MShModel
        Worksheets = Worksheet, // значок узла дерева (GnTreeView2)
        SubSet = Worksheet, // редактор объекта (ModelPanel2)
        Worksheet = 4,
        Information = WorksheetWithDic, // MShModel
        Value = WorksheetWithDic, // значок узла дерева (GnTreeView2)
        WorksheetWithDic = 5,
        InformationDb = SystemDictionary, // справочник без отбора по версиям (MShModel)
        ExtendedDictionary = SystemDictionary, // отмена правки сохраненного отбора (ModelPanel2)
        Model = SystemDictionary, // значок узла дерева (GnTreeView2)
        SystemDictionary = 6,
        AxisDictionary = SystemDictionary, // редактор объекта (ModelPanel2)
        Views = UserFolder, // значок узла дерева (GnTreeView2)
        UserFolder = 7,
        Dictionary = UserDictionary, // MShModel, отмена правки сохраненного отбора (ModelPanel2)
        FullModel = UserDictionary, // значок узла дерева (GnTreeView2)
        UserDictionary = 8,
        DataArea = Area, // MShModel
        ValueSet = Area, // значок узла дерева (GnTreeView2)
        Area = 9,
        Attributes = SystemHierarchy, // значок узла дерева (GnTreeView2)
        SystemHierarchy = 10,
        Filter = SystemHierarchy, // редактор объекта (ModelPanel2)
        UserHierarchy = 11,
        Group = UserHierarchy, // MShModel
        Attribute = UserHierarchy, // значок узла дерева (GnTreeView2)
        Data = UserHierarchy, // редактор объекта (ModelPanel2)
        Import = DBImport, // значок узла дерева (GnTreeView2)
        Task_Load_BdTable = DBImport, // свойства действия задания (GnTaskControl)
        DBImport = 13,
        Parameter = DBImport, // редактор объекта (ModelPanel2)
        Export = DBExport, // значок узла дерева (GnTreeView2)
        DBExport = 14,
        Task_Load_BdTable_ByArea = DBExport, // свойства действия задания (GnTaskControl)
        TaskEvent = DBExport, // редактор объекта (ModelPanel2)
        Distribution = DicAttribute, // значок узла дерева (GnTreeView2)
        DicAttribute = 15,
        Period = DicAttribute, // редактор объекта (ModelPanel2)
        DicExternalDataTable = TableData, // источник табличных данных (AvailableOperations)
        TableData = 16,
        DataTableByArea = TableData, // MShModel
        Display = TableData, // редактор объекта (ModelPanel2)
        PythonProgramm = 17,
        PythonCode = PythonProgramm, // значок узла дерева (GnTreeView2)
        Task_Load_XlTable = PythonProgramm, // свойства действия задания (GnTaskControl)
        Condition = PythonProgramm, // редактор объекта (ModelPanel2)
        PythonTask = Task, // значок узла дерева (GnTreeView2)
        Task = 18,
        ImportWb = WebImport, // значок узла дерева (GnTreeView2)
        WebImport = 19,
        Task_Load_WebResource = WebImport, // свойства действия задания (GnTaskControl)
        User = WebImport, // редактор объекта (ModelPanel2)
        WebExport = 20,
        ExportWb = WebExport, // значок узла дерева (GnTreeView2)
        Task_Load_WebResponse = WebExport, // свойства действия задания (GnTaskControl)
        ActionGroup = 21,
        GrpOperations = ActionGroup, // значок узла дерева (GnTreeView2)
        StructElem = ActionGroup, // редактор объекта (ModelPanel2)
        Copy = 22,
        TaskAction = Copy, // MShModel
        Task_Load_WebResLoadDataSet = Copy, // свойства действия задания (GnTaskControl)
        TempTask = Copy, // редактор объекта (ModelPanel2)
        FileImport = 23,
        ImportFile = FileImport, // значок узла дерева (GnTreeView2)
        Task_Load_TxtFile = FileImport, // свойства действия задания (GnTaskControl)
        EventHandle = FileImport, // редактор объекта (ModelPanel2)
        ExportFile = FileExport, // значок узла дерева (GnTreeView2)
        Task_Export_TxtFile = FileExport, // свойства действия задания (GnTaskControl)
        FileExport = 24,
        GlobalUpdateSettings = FileExport, // редактор объекта (ModelPanel2)
        ImportExcel = ExcelImport, // значок узла дерева (GnTreeView2)
        ExcelImport = 25,
        Task_Load_XlTableSheet = ExcelImport, // свойства действия задания (GnTaskControl)
        TaskPeriod = ExcelImport, // редактор объекта (ModelPanel2)
        ModelCopy = UserDictionaryAlias, // значок узла дерева (GnTreeView2)
        UserDictionaryAlias = 26,
        StructDict = UserDictionaryAlias, // редактор объекта (ModelPanel2)
        ReportWord = Report, // значок узла дерева (GnTreeView2)
        Report = 27,

        // Прочие имена, номер которых код не показывает (номера после 27)
        AttributeSavedSelection,
        Attrs,
        Entity,
        Measure,
        MenuView,
        Reference,
        Semantic,
        SystemModel,
        WEBDictionary
    }
}
