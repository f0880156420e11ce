using ElveBex.ResourcesLang;
using System;
using System.Collections.Generic;

namespace ElveBex.DraroTro
{
    /// <summary>
    /// Типизованные классы для фиксированных значений
    /// </summary>
    public static class MSHFixesValues
    {
        /// <summary>
        /// Типизованный класс для параметра "Действие" 
        /// </summary>
        public static List<MShObject> ActionList = new List<MShObject>()
        {
            new MShObject(){ObjCode = "TO", ObjName = FixedValues.ActionList_TO},
            new MShObject(){ObjCode = "ADD", ObjName = FixedValues.ActionList_ADD},
            new MShObject(){ObjCode = "KEEP", ObjName = FixedValues.ActionList_KEEP},
            new MShObject(){ObjCode = "REMOVE", ObjName = FixedValues.ActionList_REMOVE},
        };


        /// <summary>
        /// Типизованный класс для параметра "Род выборки" 
        /// </summary>
        public static List<MShObject> RTypeList = new List<MShObject>()
        {
            new MShObject(){ObjCode = "ALL", ObjName = FixedValues.RTypeList_ALL},
            new MShObject(){ObjCode = "LIST", ObjName = FixedValues.RTypeList_LIST},
            new MShObject(){ObjCode = "HIERARCHY", ObjName = FixedValues.RTypeList_HIERARCHY},
            new MShObject(){ObjCode = "PARENTS", ObjName = FixedValues.RTypeList_PARENTS},
            new MShObject(){ObjCode = "CHILDS", ObjName = FixedValues.RTypeList_CHILDS},
            new MShObject(){ObjCode = "ANCESTORS", ObjName = FixedValues.RTypeList_ANCESTORS},
            new MShObject(){ObjCode = "DESCENDANTS", ObjName = FixedValues.RTypeList_DESCENDANTS},
            new MShObject(){ObjCode = "TOPANCESTORS", ObjName = FixedValues.RTypeList_TOPANCESTORS},
            new MShObject(){ObjCode = "BOTTOMDESCENDANTS", ObjName = FixedValues.RTypeList_BUTTOMDESCENDANTS},
            new MShObject(){ObjCode = "SELECTION", ObjName = FixedValues.RTypeList_SELECTION},
            new MShObject(){ObjCode = "RELATION", ObjName = FixedValues.RTypeList_RELATION},
            new MShObject(){ObjCode = "EXPRESSION", ObjName = FixedValues.RTypeList_EXPRESSION},
            new MShObject(){ObjCode = "FIRST", ObjName = FixedValues.RTypeList_FIRST},
            new MShObject(){ObjCode = "LAST", ObjName = FixedValues.RTypeList_LAST},
        };



        /// <summary>
        /// Типизованный класс для параметра "Оператор" 
        /// </summary>
        public static List<MShOperand> ExprOperationList = new List<MShOperand>()
        {
            new MShOperand(){ObjCode = "AND", ObjName = FixedValues.ExprOperationList_AND, IsForBool = true, ResultType="BOOL"},
            new MShOperand(){ObjCode = "OR", ObjName = FixedValues.ExprOperationList_OR, IsForBool = true, ResultType="BOOL"},
            new MShOperand(){ObjCode = "EQ", ObjName = FixedValues.ExprOperationList_EQ, IsForNumber = true, IsForBool = true, ResultType="BOOL", ArgQuantity = 2},
            new MShOperand(){ObjCode = "NE", ObjName = FixedValues.ExprOperationList_NE, IsForNumber = true, IsForBool = true, ResultType="BOOL", ArgQuantity = 2},
            new MShOperand(){ObjCode = "LT", ObjName = FixedValues.ExprOperationList_LT, IsForNumber = true, ResultType="BOOL", ArgQuantity = 2},
            new MShOperand(){ObjCode = "LE", ObjName = FixedValues.ExprOperationList_LE, IsForNumber = true, ResultType="BOOL", ArgQuantity = 2},
            new MShOperand(){ObjCode = "GT", ObjName = FixedValues.ExprOperationList_GT, IsForNumber = true, ResultType="BOOL", ArgQuantity = 2},
            new MShOperand(){ObjCode = "GE", ObjName = FixedValues.ExprOperationList_GE, IsForNumber = true, ResultType="BOOL", ArgQuantity = 2},
            new MShOperand(){ObjCode = "IDENTICAL", ObjName = FixedValues.ExprOperationList_IDENTICAL, IsForText = true, ResultType="BOOL", ArgQuantity = 2},
            new MShOperand(){ObjCode = "NONEIDENTICAL", ObjName = FixedValues.ExprOperationList_NONEIDENTICAL, IsForText = true, ResultType="BOOL", ArgQuantity = 2},
            new MShOperand(){ObjCode = "CONSIST", ObjName = FixedValues.ExprOperationList_CONSIST, IsForText = true, ResultType="BOOL", ArgQuantity = 2},
            new MShOperand(){ObjCode = "STARTWITH", ObjName = FixedValues.ExprOperationList_STARTWITH, IsForText = true, ResultType="BOOL", ArgQuantity = 2},
            new MShOperand(){ObjCode = "ENDWITH", ObjName = FixedValues.ExprOperationList_ENDWITH, IsForText = true, ResultType="BOOL", ArgQuantity = 2},
            new MShOperand(){ObjCode = "SUM", ObjName = FixedValues.ExprOperationList_SUM, IsForNumber = true, ResultType="NUMBER"},
            new MShOperand(){ObjCode = "MINUS", ObjName = FixedValues.ExprOperationList_MINUS, IsForNumber = true, ResultType="NUMBER", ArgQuantity = 2 },
            new MShOperand(){ObjCode = "MULTIPLY", ObjName = FixedValues.ExprOperationList_MULTIPLY, IsForNumber = true, ResultType="NUMBER", ArgQuantity = 2 },
            new MShOperand(){ObjCode = "DIVIDE", ObjName = FixedValues.ExprOperationList_DIVIDE, IsForNumber = true, ResultType="NUMBER", ArgQuantity = 2},
            new MShOperand(){ObjCode = "NOT", ObjName = FixedValues.ExprOperationList_NOT,IsForBool = true, ResultType="BOOL", ArgQuantity = 1 },
            new MShOperand(){ObjCode = "ISNULL", ObjName = FixedValues.ExprOperationList_ISNULL, IsForNumber = true, IsForBool = true, IsForText = true, ResultType="BOOL", ArgQuantity = 1 },
            new MShOperand(){ObjCode = "INLIST", ObjName = FixedValues.ExprOperationList_INLIST, IsForText = true, ResultType="BOOL", ArgQuantity = 2 }
        };

        /// <summary>
        /// Типизованный класс для параметра "Тип измерения поиска" 
        /// </summary>
        public static List<MShObject> DimFieldTypeList = new List<MShObject>()
        {
            new MShObject(){ObjCode = "CODE", ObjName = FixedValues.DimFieldTypeList_CODE},
            new MShObject(){ObjCode = "CODE_DATE", ObjName = FixedValues.DimFieldTypeList_CODE_DATE},
            new MShObject(){ObjCode = "ATTRIBUTE", ObjName = FixedValues.DimFieldTypeList_ATTRIBUTE},
            new MShObject(){ObjCode = "ATTRIBUTE_G", ObjName = FixedValues.DimFieldTypeList_ATTRIBUTE_G},
            new MShObject(){ObjCode = "CODE_ATTRIBUTE", ObjName = FixedValues.DimFieldTypeList_CODE_ATTRIBUTE},
            new MShObject(){ObjCode = "DIC_ATTRIBUTE", ObjName = FixedValues.DimFieldTypeList_DIC_ATTRIBUTE},
            new MShObject(){ObjCode = "DATE_ATTRIBUTE_D", ObjName = FixedValues.DimFieldTypeList_DATE_ATTRIBUTE_D},
            new MShObject(){ObjCode = "DATE_ATTRIBUTE_M", ObjName = FixedValues.DimFieldTypeList_DATE_ATTRIBUTE_M}
        };

        /// <summary>
        /// Типизованный класс для параметра "Тип измерения в выражениях фильтра выборки для измерений" 
        /// </summary>
        public static List<MShObject> FltrExprDiCValTypeList = new List<MShObject>()
        {
            new MShObject(){ObjCode = "CODE", ObjName = FixedValues.FltrExprDiCValTypeList_CODE},
            new MShObject(){ObjCode = "DicInd", ObjName = FixedValues.FltrExprDiCValTypeList_DicInd},
            new MShObject(){ObjCode = "ATTRIBUTE", ObjName = FixedValues.FltrExprDiCValTypeList_ATTRIBUTE}
        };


        /// <summary>
        /// Типизованный класс для параметра "Тип значения выражения" 
        /// </summary>
        public static List<MShObject> ExprValueTypeList = new List<MShObject>()
        {
            new MShObject(){ObjCode = "NUMBER", ObjName = FixedValues.ExprValueTypeList_NUMBER},
            new MShObject(){ObjCode = "TEXT", ObjName = FixedValues.ExprValueTypeList_TEXT},
            new MShObject(){ObjCode = "BOOL", ObjName = FixedValues.ExprValueTypeList_BOOL},
            new MShObject(){ObjCode = "DATE", ObjName = FixedValues.ExprValueTypeList_DATE},

        };

        /// <summary>
        /// Типизованный класс для параметра "Роль" 
        /// </summary>
        public static List<MShObject> Roles = new List<MShObject>()
        {
              new MShObject(){ObjCode = "User", ObjName = FixedValues.Roles_User},
              new MShObject(){ObjCode = "SuperUser", ObjName = FixedValues.Roles_SuperUser},
              new MShObject(){ObjCode = "Modeller", ObjName = FixedValues.Roles_Modeller}
        };


        /// <summary>
        /// Типизованный класс для параметра "Язык" 
        /// </summary>
        public static List<MShObject> Languages = new List<MShObject>()
        {
            new MShObject(){ObjCode = "ru-RU",  ObjName = "Русский", FormulaIdent = "RUS"},
        };

        /// <summary>
        /// Типизованный класс для параметра "Тип GN" 
        /// </summary>
        public static List<MShObject> GnTypes = new List<MShObject>()
        {
            new MShObject(){ObjCode = Convert.ToString(Convert.ToInt16(MSHGnTypes.SystemFolder)),  ObjName = FixedValues.GnTypes_1},
            new MShObject(){ObjCode = Convert.ToString(Convert.ToInt16(MSHGnTypes.Workbook)),  ObjName = FixedValues.GnTypes_2},
            new MShObject(){ObjCode = Convert.ToString(Convert.ToInt16(MSHGnTypes.WorkbookWithDic)),  ObjName = FixedValues.GnTypes_3},
            new MShObject(){ObjCode = Convert.ToString(Convert.ToInt16(MSHGnTypes.Worksheet)),  ObjName = FixedValues.GnTypes_4},
            new MShObject(){ObjCode = Convert.ToString(Convert.ToInt16(MSHGnTypes.WorksheetWithDic)),  ObjName = FixedValues.GnTypes_5},
            new MShObject(){ObjCode = Convert.ToString(Convert.ToInt16(MSHGnTypes.SystemDictionary)),  ObjName = FixedValues.GnTypes_6},
            new MShObject(){ObjCode = Convert.ToString(Convert.ToInt16(MSHGnTypes.UserFolder)),  ObjName = FixedValues.GnTypes_7},
            new MShObject(){ObjCode = Convert.ToString(Convert.ToInt16(MSHGnTypes.UserDictionary)),  ObjName = FixedValues.GnTypes_8},
            new MShObject(){ObjCode = Convert.ToString(Convert.ToInt16(MSHGnTypes.Area)),  ObjName = FixedValues.GnTypes_9},
            new MShObject(){ObjCode = Convert.ToString(Convert.ToInt16(MSHGnTypes.SystemHierarchy)),  ObjName = FixedValues.GnTypes_10},
            new MShObject(){ObjCode = Convert.ToString(Convert.ToInt16(MSHGnTypes.UserHierarchy)),  ObjName = FixedValues.GnTypes_11},

            new MShObject(){ObjCode = Convert.ToString(Convert.ToInt16(MSHGnTypes.DBImport)),  ObjName = FixedValues.GnTypes_13},
            new MShObject(){ObjCode = Convert.ToString(Convert.ToInt16(MSHGnTypes.DBExport)),  ObjName = FixedValues.GnTypes_14},
            new MShObject(){ObjCode = Convert.ToString(Convert.ToInt16(MSHGnTypes.DicAttribute)),  ObjName = FixedValues.GnTypes_15},
            new MShObject(){ObjCode = Convert.ToString(Convert.ToInt16(MSHGnTypes.TableData)),  ObjName = FixedValues.GnTypes_16},
            new MShObject(){ObjCode = Convert.ToString(Convert.ToInt16(MSHGnTypes.PythonProgramm)),  ObjName = FixedValues.GnTypes_17},
            new MShObject(){ObjCode = Convert.ToString(Convert.ToInt16(MSHGnTypes.Task)),  ObjName = FixedValues.GnTypes_18},
            new MShObject(){ObjCode = Convert.ToString(Convert.ToInt16(MSHGnTypes.WebImport)),  ObjName = FixedValues.GnTypes_19},
            new MShObject(){ObjCode = Convert.ToString(Convert.ToInt16(MSHGnTypes.WebExport)),  ObjName = FixedValues.GnTypes_20},
            new MShObject(){ObjCode = Convert.ToString(Convert.ToInt16(MSHGnTypes.ActionGroup)),  ObjName = FixedValues.GnTypes_21},
            new MShObject(){ObjCode = Convert.ToString(Convert.ToInt16(MSHGnTypes.Copy)),  ObjName = FixedValues.GnTypes_22},
            new MShObject(){ObjCode = Convert.ToString(Convert.ToInt16(MSHGnTypes.FileImport)),  ObjName = FixedValues.GnTypes_23},
            new MShObject(){ObjCode = Convert.ToString(Convert.ToInt16(MSHGnTypes.FileExport)),  ObjName = FixedValues.GnTypes_24},
        
            new MShObject(){ObjCode = Convert.ToString(Convert.ToInt16(MSHGnTypes.UserDictionaryAlias)),  ObjName = FixedValues.GnTypes_26},
            new MShObject(){ObjCode = Convert.ToString(Convert.ToInt16(MSHGnTypes.Report)),  ObjName = FixedValues.GnTypes_27},


        };

        /// <summary>
        /// Типизованный класс для параметра Трансформация в копировании 
        /// </summary>
        public static List<MShObject> CopyDimTransformation = new List<MShObject>()
        {
              new MShObject(){ObjCode = "0", ObjName = FixedValues.CopyDimTransformation_0},
              new MShObject(){ObjCode = "1", ObjName = FixedValues.CopyDimTransformation_1},
              new MShObject(){ObjCode = "2", ObjName = FixedValues.CopyDimTransformation_2},
              new MShObject(){ObjCode = "3", ObjName = FixedValues.CopyDimTransformation_3},
              new MShObject(){ObjCode = "4", ObjName = FixedValues.CopyDimTransformation_4},
              new MShObject(){ObjCode = "5", ObjName = FixedValues.CopyDimTransformation_5}
        };

        /// <summary>
        /// Типизованный класс для режима просмотра указателей 
        /// </summary>
        public static List<MShObject> PrvRegimes = new List<MShObject>()
        {
              new MShObject(){ObjCode = "Area", ObjName = FixedValues.PrvRegimes_Area},
              new MShObject(){ObjCode = "List", ObjName = FixedValues.PrvRegimes_List},
              new MShObject(){ObjCode = "Lists", ObjName = FixedValues.PrvRegimes_Lists}
        };

    }

}
