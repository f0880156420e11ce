// Stand-in for Excel (Microsoft.Office.Interop.Excel): the enums the add-in uses, with Excel's numbers.
namespace Microsoft.Office.Interop.Excel
{
    public enum XlCalculation { xlCalculationAutomatic = -4105, xlCalculationManual = -4135 }
    public enum XlCalculationState { xlDone = 0, xlPending = 2 }
    public enum XlInsertShiftDirection { xlShiftDown = -4121, xlShiftToRight = -4161 }
    public enum XlDeleteShiftDirection { xlShiftToLeft = -4159, xlShiftUp = -4162 }
    public enum XlSheetVisibility { xlSheetVisible = -1, xlSheetHidden = 0, xlSheetVeryHidden = 2 }
    public enum XlSheetType { xlWorksheet = -4167 }
    public enum XlDVType { xlValidateList = 3 }
    public enum XlDVAlertStyle { xlValidAlertStop = 1, xlValidAlertWarning = 2 }
    public enum XlFormatConditionOperator { xlBetween = 1 }
    public enum XlPattern { xlPatternNone = -4142, xlPatternSolid = 1 }
    public enum XlColorIndex { xlColorIndexAutomatic = -4105 }
    public enum XlVAlign { xlVAlignBottom = -4107, xlVAlignTop = -4160 }
    public enum XlLineStyle { xlLineStyleNone = -4142, xlContinuous = 1 }
    public enum XlBorderWeight { xlHairline = 1, xlThin = 2 }
    public enum XlSaveAsAccessMode { xlNoChange = 1 }
    public enum XlSaveConflictResolution { xlLocalSessionChanges = 2 }
    public enum XlListObjectSourceType { xlSrcRange = 1 }
    public enum XlYesNoGuess { xlYes = 1, xlNo = 2 }
    public enum XlPivotTableSourceType { xlExternal = 2 }
    public enum XlChartType { xlColumnClustered = 51 }
}
