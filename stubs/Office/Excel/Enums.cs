// Stand-in for Excel (Microsoft.Office.Interop.Excel): the enums the add-in uses, with Excel's numbers.
namespace Microsoft.Office.Interop.Excel
{
    public enum XlCalculation { xlCalculationAutomatic = -4105, xlCalculationManual = -4135, xlCalculationSemiautomatic = 2 }
    public enum XlCalculationState { xlDone = 0, xlCalculating = 1, xlPending = 2 }
    public enum XlInsertShiftDirection { xlShiftDown = -4121, xlShiftToRight = -4161 }
    public enum XlDeleteShiftDirection { xlShiftToLeft = -4159, xlShiftUp = -4162 }
    public enum XlSheetVisibility { xlSheetVisible = -1, xlSheetHidden = 0, xlSheetVeryHidden = 2 }
    public enum XlSheetType { xlWorksheet = -4167, xlChart = -4109 }
    public enum XlDVType { xlValidateInputOnly = 0, xlValidateWholeNumber = 1, xlValidateDecimal = 2, xlValidateList = 3 }
    public enum XlDVAlertStyle { xlValidAlertStop = 1, xlValidAlertWarning = 2, xlValidAlertInformation = 3 }
    public enum XlFormatConditionOperator { xlBetween = 1 }
    public enum XlPattern { xlPatternAutomatic = -4105, xlPatternNone = -4142, xlPatternSolid = 1 }
    public enum XlColorIndex { xlColorIndexAutomatic = -4105, xlColorIndexNone = -4142 }
    public enum XlVAlign { xlVAlignBottom = -4107, xlVAlignCenter = -4108, xlVAlignTop = -4160 }
    public enum XlLineStyle { xlLineStyleNone = -4142, xlContinuous = 1 }
    public enum XlBorderWeight { xlHairline = 1, xlThin = 2, xlMedium = -4138, xlThick = 4 }
    public enum XlSaveAsAccessMode { xlNoChange = 1, xlShared = 2, xlExclusive = 3 }
    public enum XlSaveConflictResolution { xlUserResolution = 1, xlLocalSessionChanges = 2, xlOtherSessionChanges = 3 }
    public enum XlListObjectSourceType { xlSrcExternal = 0, xlSrcRange = 1 }
    public enum XlYesNoGuess { xlGuess = 0, xlYes = 1, xlNo = 2 }
    public enum XlPivotTableSourceType { xlDatabase = 1, xlExternal = 2 }
    public enum XlChartType { xlColumnClustered = 51 }
}
