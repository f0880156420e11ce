using ElveBex.DraroTro;

namespace ElveBex.ZENVIVOData
{
    partial class MeasTreeView
    {
        /// <summary>
        /// Виды узлов дерева: типы объектов General (AttrVals[2]) под прежними именами и узел показателя.
        /// </summary>
        private enum ObjType
        {
            Category = MSHGnTypes.SystemFolder,
            Regions = MSHGnTypes.UserFolder,
            SourceFile = MSHGnTypes.Workbook,
            WorkBook = MSHGnTypes.WorkbookWithDic,
            SheetExcel = MSHGnTypes.Worksheet,
            SourceSheet = MSHGnTypes.WorksheetWithDic,
            Area2 = MSHGnTypes.Area,
            LAData = MSHGnTypes.TableData,
            Measures = 101,
            BoldData,
            SourcePages,
            WorkBook2,
            Dictionaries
        }
    }
}
