/*
 * Defines the serializable models that an Excel add-in keeps for a workbook and for the objects
 * that workbook refers to. ZenviVoWrkBook ties a workbook version code to the Model it inherits.
 * It saves changed dictionary values through Globals.ThisAddIn.Loader, finds the live Excel
 * Workbook by file name, derives the dictionary and value that belong to the version code, builds
 * a selection rule for them, and serializes itself with Newtonsoft.Json. ZenviVoObject holds the
 * common codes and names, with copy, clone and code-remapping helpers.
 * ZenviVoObjectAttributeHierarchy adds storage and web-response settings that are edited in a
 * PropertyGrid, where TableListConverter supplies the ObjTableName choices from the instance's own
 * TableList. ZenviVoOperand and ZenviVoError are simple field holders.
 */
using Microsoft.Office.Interop.Excel;
using ElveBex.ZENVIVOData;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using ElveBex.DraroTro;

namespace ElveBex.DraroTro
{
    /// <summary>
    /// Класс определения состава рабочей книги
    /// </summary>
    [Serializable]
    public class ZenviVoWrkBook : ZenviVoFullModel
    {
         public string FileName { get; set; } = null;  // Имя excel-рабочей книги
        public string WrkBookDicDataCode { get; set; } = null;  // Код набора данных
        public string WrkBookDicDVCode { get; set; } = null;  // Код значения субьекта в наборе 
        public string WrkBookCode { get; set; }  // Код версии
        // Список кодов перечней в перспективе 
        public List<string> MainParList { get; set; } = new List<string>();

        public ZENVIVOData.ZENVIVODicWorkSheet DicWorkSheet { get; set; } = new ZENVIVOData.ZENVIVODicWorkSheet();  // Лист excel описаний параметров

        /// <summary>
        /// Marked NonSerialized, so after deserialization this is null until SetExclWrkBk runs, and
        /// GetExclWrkBk returns null until then.
        /// </summary>
        [NonSerialized]
        private Microsoft.Office.Interop.Excel.Workbook ExclWrkBk = null;

        /// <summary>
        /// Сохранить или отменить изменения в справочниках
        /// </summary>
        /// <param name="Dic">Перечень, справочник которого сохраняется</param>
        /// <param name="ErrMessage">Сообщение об ошибке </param>
        /// <returns></returns>
        public int SyncDicsValuesSave(ZenviVoDictionary Dic, out string ErrMessage)
        {
            // Saves only dictionaries that hold at least one value whose State is not Normal. With
            // Dic null, the loop walks every entry of Model.Dictionaries. With Dic given, the body
            // works on Dic and the check at the end stops after one pass. Rez stays 0 when nothing
            // needs saving, so the caller gets 0 both for success and for no work.
            int Rez = 0;
            ErrMessage = null;
            ZenviVoDictionary Dic1;
            // SD is one day before the DateTime held in Model.Vers.AttrVals[1], or today's date
            // when that slot is null or not a DateTime. The same SD is passed to DicValueSave for
            // every dictionary saved in this call.
            DateTime SD = (Model.Vers.AttrVals[1] != null && Model.Vers.AttrVals[1] is DateTime) ?
                                    ((DateTime)Model.Vers.AttrVals[1]).AddDays(-1) : DateTime.Today;
            foreach (KeyValuePair<string, ZenviVoDictionary> item in this.Model.Dictionaries)
            {

                Dic1 = (Dic == null) ? item.Value : Dic;
                // FindIndex returns -1 when all values are Normal, so a dictionary with no pending
                // changes never opens a database connection.
                if (Dic1.Values.FindIndex(d => d.State != ZenviVoDicValue.DicValueState.Normal) >= 0)
                {
                    // OpenDB reports its status through Rez and ErrMessage. The object it returns
                    // is disposed when the using block ends, on every path out of it.
                    using (Globals.ThisAddIn.Loader.OpenDB(out Rez, out ErrMessage))
                    {
                        if (Rez == 0)
                        {
                            // The save runs only if opening succeeded, and its result replaces
                            // Rez. Later steps are decided by this value.
                            Rez = Globals.ThisAddIn.Loader.DicValueSave(Dic1, false, false, SD,
                                Globals.ThisAddIn.ClntParameters.GetLangugeIdnt(), out ErrMessage);
                        }
                        if (Rez == 0)
                        {
                            // After a successful save, values marked New become Normal. Values in
                            // any other non-Normal state keep that state here.
                            foreach (ZenviVoDicValue mdv in Dic1.Values)
                                if (mdv.State == ZenviVoDicValue.DicValueState.New) mdv.State = ZenviVoDicValue.DicValueState.Normal;
                        }
                        else
                        {
                            // The first failure ends the whole loop. Later dictionaries are not
                            // saved, and Rez and ErrMessage carry that failure back to the caller.
                            break;
                        }

                        Globals.ThisAddIn.Loader.CloseDB(ref ErrMessage);
                    }
                    // Two full garbage collections are forced after each dictionary that needed
                    // saving, before the loop moves on.
                    System.GC.Collect(); System.GC.Collect();
                }

                // When a single dictionary was requested, this stops after the first pass so the
                // same Dic is not handled again once for each remaining entry.
                if (Dic != null)
                {
                    break;
                }
            }
            return Rez;
        }

        
        /// <summary>
        /// Получить ссылку на рабочую книгу
        /// </summary>
        /// <returns>Возвращает ссылку или null, если рабочей книги не существует в excel</returns>
        public Microsoft.Office.Interop.Excel.Workbook GetExclWrkBk()
        {
            // Returns the cached Workbook unless its Name no longer equals FileName, in which case
            // FileName is looked up in the application's Workbooks collection. A null cache gives
            // null without any lookup. Any exception from the COM calls, such as a name missing
            // from Workbooks, turns into null.
            Microsoft.Office.Interop.Excel.Workbook Result; 
            try
            {
                Result = ExclWrkBk;
                if (ExclWrkBk != null && FileName != null && !FileName.Equals(ExclWrkBk.Name))
                    Result = Globals.ThisAddIn.Application.Workbooks[FileName];
            }
            catch
            {
                Result = null;
            }
            return Result;
        }
        /// <summary>
        /// Установить новую ссылку на рабочую книгу. Тольько объекты класса с одни именем могут 
        /// использовать одну рабочую книгу
        /// </summary>
        public void SetExclWrkBk(Microsoft.Office.Interop.Excel.Workbook WrkBk)
        {
            // FileName is taken from the workbook's Name so that later GetExclWrkBk calls compare
            // against it. A null WrkBk throws on this line before either field changes.
            FileName = WrkBk.Name;
            ExclWrkBk = WrkBk;
        }

        public string GetDicCode()
        {
            // Maps WrkBookCode to its General id, then to that entry's dictionary code. The code
            // is returned only if Model.Dictionaries actually contains it, otherwise null.
            string Result; 
            Result = Model.GetGnDicCodeById(Model.GetGnIdByCode(WrkBookCode));
            ZenviVoDictionary DD;
            return (Result != null && Model.Dictionaries.TryGetValue(Result, out DD)) ? Result : null;
           }

        public (string, string) GetWrkBkDic()
        {
            // Returns a pair: a dictionary code read from AttrVals[4] of the General value for
            // WrkBookCode, and a value code inside that dictionary. AttrVals[4] counts only when
            // it is non-null and converts to a non-negative integer; for example 12 becomes "12".
            // A value Convert.ToInt32 cannot convert throws out of the method.
            ZenviVoDicValue DV = Model.General.Values[Model.GetGnIdByCode(WrkBookCode)];
            string D = (DV.AttrVals[4] != null &&
                Convert.ToInt32(DV.AttrVals[4]) >= 0) ? Convert.ToString(DV.AttrVals[4]) : null;
            string D1 = WrkBookDicDVCode;
            if (D != null) // Список доступных значений
            {
                // An explicit WrkBookDicDVCode is returned unchanged. Only a missing one is
                // derived, either from the selection in AttrVals[5] or from the first value of
                // dictionary D.
                if (D1 == null) // Значение не задано, берется первое доступное
                {
                    if (DV.AttrVals[5] != null)
                    {
                        // Выбор из множества значений
                        ZenviVoSelection SS;
                        try
                        {
                            // The cast and the deserialization share one try, so a non-string slot
                            // and malformed JSON both leave SS null, and D1 then stays null.
                            SS = JsonConvert.DeserializeObject<ZenviVoSelection>((string)(DV.AttrVals[5]));
                        }
                        catch
                        {
                            SS = null;
                        }
                        if (SS != null)
                        {
                            // limit is called with this workbook before Status is read. The first
                            // entry's Item2 becomes the value code, and an empty Status gives
                            // null.
                            SS.limit(this, true, null);
                            D1 = (SS.Status.Count() > 0) ? SS.Status[0].Item2 : null;
                        };

                    }
                    else if (Model.Dictionaries.TryGetValue(Convert.ToString(D), out ZenviVoDictionary DD) &&
                             DD.Values.Count() > 0)
                        D1 = DD.Values[0].ValCode;
                }
            }
            else
            {
                // When AttrVals[4] is not usable, both parts are null, even if WrkBookDicDVCode is
                // set.
                D = null;
                D1 = null;
            }
            return (D, D1);
        }
        
        public ZenviVoSelection GetSelectionCurDicDV()
        {
            // Builds a selection on the dictionary tied to WrkBookCode, or returns null when
            // GetGnDicCodeById finds none. The rule compares, with IDENTICAL, the dictionary
            // element code (DimValParInd 0) against the data set named by WrkBookDicDataCode. That
            // code is read at call time, so changing it later does not alter a selection that was
            // already built.
            ZenviVoSelection Result = null;
            int DVId = Model.GetGnIdByCode(WrkBookCode);
            string DCode = Model.GetGnDicCodeById(DVId);
            if (DCode != null)
            {
                Result = new ZenviVoSelection(
                    // Код справочника
                    DCode,
                    // Выражение выбора
                    new SelectionRule()
                    {
                        Action = "TO",
                        OperationType = "EXPRESSION",
                        FltrExpression = new ZenviVoFilterExpression() // фильтр выбора объекта
                        {
                            ExprType = 0,  // 0 - логическое выражение.
                            OperationID = "IDENTICAL",
                            ExprArg = new List<ZenviVoFilterExpression>() {
                                new ZenviVoFilterExpression(){  // Текущий справочник
                                    ExprType = 2,  // 2 - Элемент справочника
                                    DicCode = DCode,
                                    DimValParInd = 0  // 0-код, 1- pres
                                },                                     
                                new ZenviVoFilterExpression()   // Ссылка на выбранный набор данных
                                {
                                        ExprType = 3  // 3 - данные
                                        ,DataCode = WrkBookDicDataCode
                                }}
                        }
                    });
            } 
            return Result;
        }
        // Вывод в Json
        public string ToJson()
        {
            // Serializes this object with default Newtonsoft.Json settings. Any exception is
            // swallowed and null is returned, so callers must treat null as failure.
            string res = null;
            try
            {
                res = JsonConvert.SerializeObject(this);
            }
            catch { }
            return res;
        }

    }

    [Serializable]
    public class ZenviVoObject
    {
        /// <summary>
        /// GnType is not copied by ObjCopy, so copies keep their own value and new clones start at
        /// 0.
        /// </summary>
        [NonSerialized]
        public int GnType = 0;  // 0-Тип справочник-классификатор, 1 - тип рабочая книга 2 - тип свойство
        // Код объекта
        public string ObjCode { get; set; }
        public string ObjName { get; set; } = null;  // Наименование объекта
        public string ObjFullName { get; set; } = null;  // Полное наименование объекта
        public string FormulaIdent { get; set; } = null;  // Идентификатор объекта (в формулах)
        /// <summary>
        /// ObjCopy does not copy ObjType, so a base Clone always gets the default 2.
        /// </summary>
        public int ObjType { get; set; } = 2;
        //  Subj = 0, WrkBook = 1, Atr = 2,
        // Код справочника-классификатора для данного объекта
        [ReadOnly(false)]
        public string DicCode { get; set; } = null;

        /// <summary>
        /// Идентификатор и наименование объекта
        /// </summary>
        /// <returns></returns>
        public string IdentObjName()
        {
            // FormulaIdent "X1" with ObjName "Total" gives "[X1] Total". A null part adds nothing
            // to the concatenation.
            return "[" + this.FormulaIdent + "] " + this.ObjName;
        }
        /// <summary>Преобразовать объект в строку</summary>
        public override string ToString()
        {
            return this.ObjName;
        }
        /// <summary>
        /// Копировать данный объект в другой объект
        /// </summary>
        /// <param name="Dest"></param>
        public void Copy(ZenviVoObject Dest)
        {
            // Copy only forwards to ObjCopy. ObjCopy writes the five code and name properties into
            // Dest and leaves Dest's GnType and ObjType untouched.
            ObjCopy(Dest);
        }
        public void ObjCopy(ZenviVoObject Dest)
        {
            Dest.ObjCode = this.ObjCode;
            Dest.ObjName = this.ObjName;
            Dest.ObjFullName = this.ObjFullName;
            Dest.FormulaIdent = this.FormulaIdent;
            Dest.DicCode = this.DicCode;
        }
        /// <summary>
        /// Клонировать объект
        /// </summary>
        /// <returns></returns>
        public ZenviVoObject Clone()
        {
            // Always returns a plain ZenviVoObject built through ObjCopy, so any derived members
            // of the source are absent from the result.
            return this.ObjClone();
        }
        public ZenviVoObject ObjClone()
        {
            ZenviVoObject Res = new ZenviVoObject();
            ObjCopy(Res);
            return Res;
        }
        public bool ChangeCodes(Dictionary<string, string> GnMp, Dictionary<string, string> MeasMp)
        {
            // Remaps ObjCode and DicCode through GnMp independently and returns true if either one
            // changed. For example, GnMp {"A": "B"} with ObjCode "A" and DicCode "C" gives ObjCode
            // "B", leaves DicCode unchanged, and returns true. Null codes are skipped before the
            // lookup.
            bool Result = false;
            string NewC;
            if (ObjCode != null && GnMp.TryGetValue(ObjCode, out NewC))
            {
                this.ObjCode = NewC;
                Result = true;
            }
            if (DicCode != null && GnMp.TryGetValue(DicCode, out NewC))
            {
                this.DicCode = NewC;
                Result = true;
            }
            return Result;

        }
    }


    /// <summary>
    /// Расширение класса объекта информации для атрибутов
    /// </summary>
    [Serializable]
    public class ZenviVoObjectAttributeHierarchy : ZenviVoObject
    {

        /// <summary>
        /// The _prop fields behind several properties are NonSerialized, so binary serialization
        /// drops those values. Auto-properties such as ObjectValType, ObjTableName and IsLanguage
        /// keep their backing fields and are kept.
        /// </summary>
        [NonSerialized]
        private string ObjFieldName_prop = null;
        [Browsable(true)]
        [LocalizedDescription("ObjProp_ObjectValType_Desc", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("ObjCat_RepoStorageOrg", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("ObjProp_ObjectValType", typeof(ResourcesLang.ForPropertyGrid))]
        [TypeConverter(typeof(ListObjectTypeValues))]
        public string ObjectValType { get; set; }  // Тип объекта (таблица, вид, функция 
        [NonSerialized]
        public string WebResponsePrefix_prop = null;
        [NonSerialized]
        private string WebResponseFieldName_prop = null;
        [NonSerialized]
        private string WebResponseFieldNameSNumb_prop = null;
        /// <summary>
        /// In a PropertyGrid this value is chosen through TableListConverter, which offers only the
        /// entries in this instance's TableList.
        /// </summary>
        [Browsable(true)] 
        [ReadOnly(false)]
        [LocalizedDescription("ObjProp_ObjTableName_Desc", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("ObjCat_RepoStorageOrg", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("ObjProp_ObjTableName", typeof(ResourcesLang.ForPropertyGrid))]
        [TypeConverter(typeof(TableListConverter))]
        public string ObjTableName { get; set; } = null;  // Имя таблицы, из которой берется столбец
        /// <summary>
        /// TableList is a field, not a property, so the grid does not show it. It only feeds the
        /// ObjTableName drop-down.
        /// </summary>
        [NonSerialized]
        public List<string> TableList = new List<string>();  // Список таблиц
        [Browsable(true)]
        [ReadOnly(false)]
        [LocalizedDescription("ObjProp_ObjFieldName_Desc", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("ObjCat_RepoStorageOrg", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("ObjProp_ObjFieldName", typeof(ResourcesLang.ForPropertyGrid))]
        public string ObjFieldName
        {
            get { return ObjFieldName_prop; }
            set
            {
                ObjFieldName_prop = value;
            }
        }
        // Признак языкового атрибута
        [Browsable(true)]
        [ReadOnly(false)]
        [LocalizedDescription("ObjProp_IsLanguage_Desc", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("ObjCat_RepoStorageOrg", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("ObjProp_IsLanguage", typeof(ResourcesLang.ForPropertyGrid))]
        public bool IsLanguage { get; set; } = false;
        // Признак обновляемости атрибута в классификаторе
        [Browsable(false)]
        [NonSerialized]
        public bool IsObjUpd = false;

        [NonSerialized]
        private string SortNumbFieldName_prop;
        [Browsable(true)]
        [ReadOnly(false)]
        [LocalizedDescription("ObjProp_SortNumbFieldName_Desc", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("ObjCat_RepoStorageOrg", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("ObjProp_SortNumbFieldName", typeof(ResourcesLang.ForPropertyGrid))]
        public string SortNumbFieldName
        {
            get { return SortNumbFieldName_prop; }
            set
            {
                SortNumbFieldName_prop = value;
            }
        }

        [NonSerialized]
        private string SortNumbFieldType_prop;
        [Browsable(true)]
        [ReadOnly(false)]
        [LocalizedDescription("ObjProp_SortNumbFieldType_Desc", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("ObjCat_RepoStorageOrg", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("ObjProp_SortNumbFieldType", typeof(ResourcesLang.ForPropertyGrid))]
        public string SortNumbFieldType
        {
            get { return SortNumbFieldType_prop; }
            set
            {
                SortNumbFieldType_prop = value;
            }
        }

        [Browsable(true)]
        [ReadOnly(false)]
        [LocalizedDescription("ObjProp_WebResponseFieldName_Desc", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("ObjCat_WebService", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("ObjProp_WebResponseFieldName", typeof(ResourcesLang.ForPropertyGrid))]
        public string WebResponseFieldName
        {
            get { return WebResponseFieldName_prop; }
            set
            {
                WebResponseFieldName_prop = value;
            }
        }

        [Browsable(true)]
        [ReadOnly(false)]
        [LocalizedDescription("ObjProp_WebResponseFieldNameSNumb_Desc", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("ObjCat_WebService", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("ObjProp_WebResponseFieldNameSNumb", typeof(ResourcesLang.ForPropertyGrid))]
        public string WebResponseFieldNameSNumb
        {
            get { return WebResponseFieldNameSNumb_prop; }
            set
            {
                WebResponseFieldNameSNumb_prop = value;
            }
        }

        [Browsable(true)]
        [ReadOnly(false)]
        [LocalizedDescription("ObjProp_WebResponsePrefix_Desc", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("ObjCat_WebService", typeof(ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("ObjProp_WebResponsePrefix", typeof(ResourcesLang.ForPropertyGrid))]
        public string WebResponsePrefix
        {
            get { return WebResponsePrefix_prop; }
            set
            {
                WebResponsePrefix_prop = value;
            }
        }



        public ZenviVoObjectAttributeHierarchy() : base()
        {
            // ObjectValType starts as "TEXT", while ObjType keeps the base default 2.
            ObjectValType = "TEXT"; // Тип отображения объекта 
        }
        /// <summary>
        /// Метод для копирования свойств объекта inf в объект Dest
        /// </summary>
        /// <param name="Dest"></param>
        public void Copy(ZenviVoObjectAttributeHierarchy Dest)
        {
            // This Copy and Clone overload and hide the base members rather than override them.
            // Through a ZenviVoObject reference only the base fields are copied. GnType is not
            // copied here either.
            base.Copy((ZenviVoObject)Dest);
            // Copies the attribute-specific members after the base part, including ObjType and the
            // non-serialized IsObjUpd, so Dest matches this object for grid editing.
            Dest.ObjectValType = this.ObjectValType;
            Dest.ObjTableName = this.ObjTableName;
            Dest.ObjFieldName = this.ObjFieldName;
            Dest.IsLanguage = this.IsLanguage;
            Dest.SortNumbFieldName = this.SortNumbFieldName;
            Dest.SortNumbFieldType = this.SortNumbFieldType;
            Dest.IsObjUpd = this.IsObjUpd;
            Dest.ObjType = this.ObjType;
            Dest.WebResponseFieldName = WebResponseFieldName;
            Dest.WebResponseFieldNameSNumb = WebResponseFieldNameSNumb;
            Dest.WebResponsePrefix = WebResponsePrefix;

            // Список таблиц
            Dest.TableList = (this.TableList == null) ? null : TableList.Select(s => s).ToList();
        }
        /// <summary>
        /// Клонирует данный объект
        /// </summary>
        /// <returns>Возвращет полностью независимую копию объекта </returns>
        public ZenviVoObjectAttributeHierarchy Clone()
        {
            // The constructor's "TEXT" is overwritten by Copy with the source's ObjectValType, so
            // the clone matches the source.
            ZenviVoObjectAttributeHierarchy Res = new ZenviVoObjectAttributeHierarchy();
            Copy(Res);
            return Res;
        }


    }

    /// <summary>
    /// Для корректировки списка таблиц в свойстве ObjTableName класса ZenviVoObjectAttributeHierarchy
    /// </summary>
    class TableListConverter : StringConverter
    {
        /// <summary>
        /// Supported and exclusive standard values make the grid show a drop-down that accepts only
        /// listed table names.
        /// </summary>
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return true;
        }
        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            return true;
        }
        public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            // Finds the edited ZenviVoObjectAttributeHierarchy either directly or, when the grid
            // wraps it in an ICustomTypeDescriptor, through GetPropertyOwner. With no context, no
            // matching owner or a null TableList, an empty collection is returned, so the
            // drop-down is empty instead of failing.
            ZenviVoObjectAttributeHierarchy TD;
            List<string> TN = null;
            if (context != null)
            {
                TD = context.Instance as ZenviVoObjectAttributeHierarchy;
                if (TD == null)
                {
                    ICustomTypeDescriptor CT = context.Instance as ICustomTypeDescriptor;
                    if (CT != null)
                    {
                        TD = CT.GetPropertyOwner(context.PropertyDescriptor) as ZenviVoObjectAttributeHierarchy;
                    }
                }
                if (TD != null) TN = TD.TableList;
            } 
            if (TN == null) TN = new List<string>();
            return new TypeConverter.StandardValuesCollection(TN);
        }
    }

    /// <summary>
    /// Класс c информацией об операнде
    /// </summary>
    public class ZenviVoOperand : ZenviVoObject
    {
        /// <summary>
        /// Public fields with fixed defaults. ArgQuantity starts at -1 and ResultType at null, and
        /// nothing in this type changes them.
        /// </summary>
        public bool IsForText = false;
        public bool IsForNumber = false;
        public bool IsForBool = false;
        public string ResultType = null;
        public int ArgQuantity = -1;
        public ZenviVoOperand() { }

    }

    /// <summary>
    /// Класс для указания контекста ошибки
    /// </summary>
    public class ZenviVoError
    {
        public int ErrCode = 0;
        public string ErrMessage = null;
        public string FrmlAreaCode = null;
        public string MeasAreaCode = null;
        public string ErrLocation = null; // Указание места, где произошла ошибка (пример "DicCompare.AddImplicatMeas")
        /// <summary>
        /// Both positions start at -1, the same value Clean restores.
        /// </summary>
        public int _x = -1, _y = -1;  // Позиция неверной свяи

        public void Clean()
        {
            // Clean puts every field back to its initializer value, so one instance can be reused
            // for a new check without leftovers from an earlier error.
            ErrCode = 0;
            ErrMessage = null;
            FrmlAreaCode = null;
            MeasAreaCode = null;
            ErrLocation = null;
            _x = -1;
            _y = -1;
        }
    }
}
