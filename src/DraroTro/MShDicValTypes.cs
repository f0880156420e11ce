namespace ElveBex.DraroTro
{
    /// <summary>
    /// Типы значений справочника MShGeneral (AttrVals[2]) под прежними именами; номера те же, что в MSHGnTypes.
    /// </summary>
    public enum MShDicValTypes
    {
        DicValue = MSHGnTypes.WorkbookWithDic,
        Group = MSHGnTypes.Worksheet,
        ModeGroup = MSHGnTypes.WorksheetWithDic,
        DataTableValue = MSHGnTypes.TableData,
        Task = MSHGnTypes.Task,
        GroupActions = MSHGnTypes.ActionGroup,
        WrkBkRepJrn = MSHGnTypes.Report
    }

    /// <summary>
    /// Типы значений справочника MShGeneral (GetGnType) под прежними именами.
    /// </summary>
    public enum GeneralType
    {
        Dictionary = MSHGnTypes.UserDictionary,
        ptTableData = MSHGnTypes.TableData,
        // виды источников загрузки табличных данных (ModelPanel2.IsTableDataLoadSource)
        ptAlign = MSHGnTypes.DBImport,
        ptData = MSHGnTypes.WebImport,
        ptNumer = MSHGnTypes.FileImport
    }

    /// <summary>
    /// Общие типы модели.
    /// </summary>
    public class MShGeneral
    {
        /// <summary>
        /// Виды действий задания (MshTaskAction.GnType); номера те же, что в MSHGnTypes.
        /// </summary>
        public enum ObjTasGnType
        {
            DB_Output = MSHGnTypes.DBImport,
            DB_Input = MSHGnTypes.DBExport,
            Py = MSHGnTypes.PythonProgramm,
            Web_Output = MSHGnTypes.WebImport,
            Web_Input = MSHGnTypes.WebExport,
            Measure_Copy = MSHGnTypes.Copy,
            TXT_Input = MSHGnTypes.FileImport,
            TXT_Output = MSHGnTypes.FileExport
        }
    }
}
