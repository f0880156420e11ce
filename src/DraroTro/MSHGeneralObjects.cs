using ElveBex.GeneralObjects;
using ElveBex.MSHData;
using ElveBex.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ElveBex.DraroTro
{
    /// <summary>
    /// Класс для работы со основными объектами
    /// </summary>
    [Serializable] //Разрешает сериализацию экземпляров этого класса.
    public class MSHGeneralObjects : MShDictionary
    {
        /// <summary>
        /// Owning model, whose Model, Sheets and dictionaries every edit, save and walk below
        /// reads. It is marked NonSerialized, so after deserialization it is null until it is
        /// assigned again. Copy passes this same reference on to the destination rather than a
        /// clone of it.
        /// </summary>
        [NonSerialized]
        public MShFullModel FModel = null;
        /// <summary>
        /// Per-object change flags keyed by Gn code. SaveGeneralObjects reads them to decide which
        /// groups an object joins, and the edit and sync methods set them. The field is not
        /// serialized. Flags are re-keyed after a save assigns new codes, and each snapshot keeps a
        /// clone of them so that a failed save or edit can copy the old flags back.
        /// </summary>
        [NonSerialized]
        public MShUpdateStatuses UpdateStatuses = new MShUpdateStatuses();
        /// <summary>
        /// Maps the codes of objects created in memory to the codes AddGnStep1 assigns during a
        /// save. It is cleared at the start of every SaveGeneralObjects run and again on rollback,
        /// so it only ever describes the last save. GetLastGnMapping is the way to read it from
        /// outside.
        /// </summary>
        [NonSerialized]
        private Dictionary<string, string> GnMapping = new Dictionary<string, string>();
        /// <summary>
        /// Measure codes that changed while measures were being saved, mapped old code to new code.
        /// The map is rebuilt on every save and passed together with GnMapping to each ChangeCodes
        /// call, so that objects, dictionaries and sheets that refer to measures pick up the new
        /// codes.
        /// </summary>
        [NonSerialized]
        private Dictionary<string, string> MeasMapping = new Dictionary<string, string>();

        /// <summary>
        /// Возвращает копию сопоставления кодов новых объектов, полученного при последнем сохранении.
        /// </summary>
        public Dictionary<string, string> GetLastGnMapping()
        {
            // Returns a fresh dictionary, so callers cannot alter the internal map. The copy gets
            // a case-insensitive comparer, while the internal map uses the default comparer, so
            // lookups on the returned copy ignore case.
            return new Dictionary<string, string>(GnMapping, StringComparer.OrdinalIgnoreCase);
        }


        /// <summary>
        /// Описание структуры объектов
        /// </summary>
        /// <returns></returns>
        public
        void MSHGeneralObjects_DefStructure()
        {
            // Every MShSelection built in this class over the register passes this.ObjCode as its
            // dictionary code, so this value is what ties those CHILDS selections to the register
            // itself.
            ObjCode = "MShGeneral"; //Код объекта
            ObjName = "Основные объекты модели"; //Описание объекта
            ObjType = 0; //Тип объекта 0 - Справочник, 1 - Иерархия
            FormulaIdent = null; //Идентификатор объекта в формулах


            //*************************************************************************************
            //*************************************************************************************
            //AttrList - Список атрибутов справочника
            AttrList = new List<MShObjectAttributeHierarchy>()
            {
                new MShObjectAttributeHierarchy{
                    // The position of each entry in this list is the index of its value in every
                    // object's AttrVals array, and the methods below read AttrVals by those
                    // positions: 2 is the type, 3 the formula identifier, 4 the dictionary code, 5
                    // the other parameters, 10 the objects JSON and 13 ObjFieldType. Inserting or
                    // reordering entries therefore shifts all of those reads. The last entry has
                    // no table and no field, and no DicTableFields row refers to its index.
                    ObjCode="ShName", //Код объекта в Справочнике значений
                    ObjName="Короткое наименование", //Описание объекта в Справочнике значений
                    ObjectValType = "TEXT",
                    ObjTableName = "MSHGnAttributesLang",
                    ObjFieldName = "GnShName"
                },
                new MShObjectAttributeHierarchy{
                    ObjCode="LngName", //Код объекта в Справочнике значений
                    ObjName="Полное наименование", //Описание объекта в Справочнике значений
                    ObjectValType = "TEXT",
                    ObjTableName = "MSHGnAttributesLang",
                    ObjFieldName = "GnLngName"
                },
                new MShObjectAttributeHierarchy
                {
                    ObjCode="Type", //Код объекта в Справочнике значений
                    ObjName="Тип объекта", //Описание объекта в Справочнике значений
                    ObjectValType = "INTEGER",
                    ObjTableName = "MSHGeneral",
                    ObjFieldName = "GnType"
                },
                new MShObjectAttributeHierarchy{
                    ObjCode="FrmIdnt", //Код объекта в Справочнике значений
                    ObjName="Идентификатор объекта", //Описание объекта в Справочнике значений
                    ObjectValType = "TEXT",
                    ObjTableName = "MSHGnAttributes",
                    ObjFieldName = "GnFrmIdnt"
                },
                new MShObjectAttributeHierarchy{
                    ObjCode="DictionaryCode", //Код объекта в Справочнике значений
                    ObjName="Код справочника", //Описание объекта в Справочнике значений
                    ObjectValType = "INTEGER",
                    ObjTableName = "MSHGnAttributes",
                    ObjFieldName = "GnDicRef"
                },
                new MShObjectAttributeHierarchy{
                    ObjCode="OtherParameters", //Код объекта в Справочнике значений
                    ObjName="Прочие параметры", //Описание объекта в Справочнике значений
                    ObjectValType = "TEXT",
                    ObjTableName = "MSHGnAttributes",
                    ObjFieldName = "GnOtherParameters"
                },
                new MShObjectAttributeHierarchy{
                    ObjCode="TableName", //Имя таблицы в БД
                    ObjName="Загрузочная таблица", //Описание объекта в Справочнике значений
                    ObjectValType = "TEXT",
                    ObjTableName = "MSHGnAttributes",
                    ObjFieldName = "GnAttrTableName"
                },
                new MShObjectAttributeHierarchy{
                    ObjCode="KeyCodeFieldName", //Код объекта в Справочнике значений
                    ObjName="Ключевое поле в таблице загрузки", //Описание объекта в Справочнике значений
                    ObjectValType = "TEXT",
                    ObjTableName = "MSHGnAttributes",
                    ObjFieldName = "GnAttrKeyCodeFieldName"
                },
                new MShObjectAttributeHierarchy{
                    ObjCode="KeyCodeFieldType", //Код объекта в Справочнике значений
                    ObjName="Тип ключевого поля в таблице загрузки", //Описание объекта в Справочнике значений
                    ObjectValType = "TEXT",
                    ObjTableName = "MSHGnAttributes",
                    ObjFieldName = "GnAttrKeyCodeFieldType"
                },
                new MShObjectAttributeHierarchy{
                    ObjCode="DescFieldName", //Код объекта в Справочнике значений
                    ObjName="Поле в таблице загрузки с описанием", //Описание объекта в Справочнике значений
                    ObjectValType = "TEXT",
                    ObjTableName = "MSHGnAttributes",
                    ObjFieldName = "GnAttrDescFieldName"
                },
                new MShObjectAttributeHierarchy{
                    ObjCode="ObjectsJson", //Имя таблицы в БД
                    ObjName="JSON объектов", //Описание объекта в Справочнике значений
                    ObjectValType = "TEXT",
                    ObjTableName = "MSHGnAttributes",
                    ObjFieldName = "GnAttrObjectsJson"
                },
                new MShObjectAttributeHierarchy{
                    ObjCode="ObjTableName", //Код объекта в Справочнике значений
                    ObjName="Наименование таблицы для аргумента / иерархии", //Описание объекта в Справочнике значений
                    ObjectValType = "TEXT",
                    ObjTableName = "MSHGnAttributes",
                    ObjFieldName = "GnAttrObjTableName"
                },
                new MShObjectAttributeHierarchy{
                    ObjCode="ObjFieldName", //Код объекта в Справочнике значений
                    ObjName="Поле аргумент/родитель", //Описание объекта в Справочнике значений
                    ObjectValType = "TEXT",
                    ObjTableName = "MSHGnAttributes",
                    ObjFieldName = "GnAttrObjFieldName"
                },
                new MShObjectAttributeHierarchy{
                    ObjCode="ObjFieldType", //Код объекта в Справочнике значений
                    ObjName="Поле тип аргумента/родителя", //Описание объекта в Справочнике значений
                    ObjectValType = "TEXT",
                    ObjTableName = "MSHGnAttributes",
                    ObjFieldName = "GnAttrObjFieldType"
                },
                new MShObjectAttributeHierarchy{
                    ObjCode="SortNumbFieldName", //Код объекта в Справочнике значений
                    ObjName="Поле номер сортировки", //Описание объекта в Справочнике значений
                    ObjectValType = "TEXT",
                    ObjTableName = "MSHGnAttributes",
                    ObjFieldName = "GnAttrSortNumbFieldName"
                },
                new MShObjectAttributeHierarchy{
                    ObjCode="SortNumbFieldType", //Код объекта в Справочнике значений
                    ObjName="Поле тип номера сортировки", //Описание объекта в Справочнике значений
                    ObjectValType = "TEXT",
                    ObjTableName = "MSHGnAttributes",
                    ObjFieldName = "GnAttrSortNumbFieldType"
                },
                new MShObjectAttributeHierarchy{
                    ObjCode="GnAttrWebSrvcPars", //Код объекта в Справочнике значений
                    ObjName="Параметры Web сервиса (Json)", //Описание объекта в Справочнике значений
                    ObjectValType = "TEXT",
                    ObjTableName = "MSHGnAttributes",
                    ObjFieldName = "GnAttrWebSrvcPars"
                },
                new MShObjectAttributeHierarchy{
                    ObjCode="GnAttrIsLanguage",
                    ObjName="Поддержка нескольких языков",
                    ObjectValType = "INTEGER",
                    ObjTableName = "MSHGnAttributes",
                    ObjFieldName = "GnAttrIsLanguage"
                },
                new MShObjectAttributeHierarchy
                {
                    ObjCode="DataTableValues",
                    ObjName="Значения табличных данных",
                    ObjectValType = "TEXT",
                    ObjTableName = null,
                    ObjFieldName = null
                }
            };

            //*************************************************************************************
            //*************************************************************************************
            //Values - Список значений в таблице
            Values = new List<MShDicValue>();

            //*************************************************************************************
            //*************************************************************************************
            //HierList - Список иерархий, по которым возможно загружать справочник
            HierList = new List<MShObjectAttributeHierarchy>() {
                new MShObjectAttributeHierarchy() { ObjCode = "MShGenHier",
                                                    ObjName = "Дерево навигации по объектам", //Описание объекта в Справочнике
                                                    ObjTableName = "MSHGnLnkHr",
                                                    ObjFieldName = "LnkGnHrParRef",
                                                    SortNumbFieldName = "LnkGnHrSortNum",
                                                    SortNumbFieldType = "INTEGER"
                }};

            //*************************************************************************************
            //*************************************************************************************
            TableName = "MSHGeneralLd";
            // In the DicTableFields list that follows, ArgumentsIndex is a position in the
            // AttrList above, running from 0 (GnShName) to 17 (GnAttrIsLanguage). HierIndList
            // selects the MShGenHier hierarchy at index 0, and HierLinkParam uses 1 on the
            // parent-reference field and 2 on the sort-number field, which are the parts of
            // HierLinks[0] that the methods below read as parent code and sort number. GnShName is
            // listed twice, once per source as the inline notes state.
            IsFilterVers = true;
            //*************************************************************************************
            //*************************************************************************************
            //DicTableFields - Поля, которые нужно добавить к таблице для сохранения
            //                 объекта в БД
            DicTableFields = new List<MShDicTableField>() {
                new MShDicTableField() { FieldName = "GnCode",
                                         TypeValue = "TEXT",
                                         DimValue =0,
                                         HierIndList = new List<int>() { 0 },
                                         HierLinkParam = new List<int>() { 0 },
                                         AddDVTableName = "MSHGeneral"},
                new MShDicTableField() { FieldName = "GnShName",
                                         TypeValue = "TEXT",
                                         DimValue =2, //=2 признак того,что атрибут нужно брать из таблицы AttrList DicValue
                                         ArgumentsIndex = 0,
                                         AddDVTableName = "MSHGnAttributesLang"
                 },
                new MShDicTableField() { FieldName = "GnShName",
                                         TypeValue = "TEXT",
                                         DimValue = 1 //=1 признак того,что атрибут нужно брать из таблицы Values
                 },
                new MShDicTableField() { FieldName = "GnLngName",
                                         TypeValue = "TEXT",
                                         DimValue = 2, //=2 признак того,что атрибут нужно брать из таблицы AttrList DicValues
                                         ArgumentsIndex = 1,
                                         AddDVTableName = "MSHGnAttributesLang"
                },
                new MShDicTableField(){ FieldName = "GnTpCode",
                                        TypeValue = "INTEGER",
                                        DimValue = 2,
                                        ArgumentsIndex = 2,
                                        AddDVTableName = "MSHGeneral"
                 },
                new MShDicTableField(){ FieldName = "GnFrmIdnt",
                                        TypeValue = "TEXT",
                                        DimValue = 2,
                                        ArgumentsIndex = 3,
                                        AddDVTableName = "MSHGnAttributes"
                 },
                new MShDicTableField() { FieldName = "LnkGnHrParRef",
                                         TypeValue = "TEXT",
                                         HierIndList = new List<int>() { 0 },
                                         HierLinkParam = new List<int>() { 1 },
                                         AddDVTableName = "MSHGnLnkHr"
                },
                new MShDicTableField() { FieldName = "LnkGnHrSortNum",
                                         TypeValue = "INTEGER",
                                         HierIndList = new List<int>() { 0 },
                                         HierLinkParam = new List<int>() { 2 },
                                         AddDVTableName = "MSHGnLnkHr"
                 },
                new MShDicTableField(){ FieldName = "GnDicRef",
                                        TypeValue = "INTEGER",
                                        DimValue = 2,
                                        ArgumentsIndex = 4,
                                        AddDVTableName = "MSHGnAttributes"
                 },
                new MShDicTableField(){ FieldName = "GnOtherParameters",
                                        TypeValue = "TEXT",
                                        DimValue = 2,
                                        ArgumentsIndex = 5,
                                        AddDVTableName = "MSHGnAttributes"
                 },
                new MShDicTableField(){ FieldName = "GnAttrTableName",
                                        TypeValue = "TEXT",
                                        DimValue = 2,
                                        ArgumentsIndex = 6,
                                        AddDVTableName = "MSHGnAttributes"
                },
                new MShDicTableField(){ FieldName = "GnAttrKeyCodeFieldName",
                                        TypeValue = "TEXT",
                                        DimValue = 2,
                                        ArgumentsIndex = 7,
                                        AddDVTableName = "MSHGnAttributes"
                },
                new MShDicTableField(){ FieldName = "GnAttrKeyCodeFieldType",
                                        TypeValue = "TEXT",
                                        DimValue = 2,
                                        ArgumentsIndex = 8,
                                        AddDVTableName = "MSHGnAttributes"
                },
                new MShDicTableField(){ FieldName = "GnAttrDescFieldName",
                                        TypeValue = "TEXT",
                                        DimValue = 2,
                                        ArgumentsIndex = 9,
                                        AddDVTableName = "MSHGnAttributes"
                },
                new MShDicTableField(){ FieldName = "GnAttrObjectsJson",
                                        TypeValue = "TEXT",
                                        DimValue = 2,
                                        ArgumentsIndex = 10,
                                        AddDVTableName = "MSHGnAttributes"
                },
                new MShDicTableField(){ FieldName = "GnAttrObjTableName",
                                        TypeValue = "TEXT",
                                        DimValue = 2,
                                        ArgumentsIndex = 11,
                                        AddDVTableName = "MSHGnAttributes"
                },
                new MShDicTableField(){ FieldName = "GnAttrObjFieldName",
                                        TypeValue = "TEXT",
                                        DimValue = 2,
                                        ArgumentsIndex = 12,
                                        AddDVTableName = "MSHGnAttributes"
                },
                new MShDicTableField(){ FieldName = "GnAttrObjFieldType",
                                        TypeValue = "TEXT",
                                        DimValue = 2,
                                        ArgumentsIndex = 13,
                                        AddDVTableName = "MSHGnAttributes"
                },
                new MShDicTableField(){ FieldName = "GnAttrSortNumbFieldName",
                                        TypeValue = "TEXT",
                                        DimValue = 2,
                                        ArgumentsIndex = 14,
                                        AddDVTableName = "MSHGnAttributes"
                },
                new MShDicTableField(){ FieldName = "GnAttrSortNumbFieldType",
                                        TypeValue = "TEXT",
                                        DimValue = 2,
                                        ArgumentsIndex = 15,
                                        AddDVTableName = "MSHGnAttributes"
                },
                new MShDicTableField(){ FieldName = "GnAttrWebSrvcPars",
                                        TypeValue = "TEXT",
                                        DimValue = 2,
                                        ArgumentsIndex = 16,
                                        AddDVTableName = "MSHGnAttributes"
                },
                new MShDicTableField() {FieldName = "GnAttrIsLanguage",
                                        TypeValue = "INTEGER",
                                        DimValue = 2,
                                        ArgumentsIndex = 17,
                                        AddDVTableName = "MSHGnAttributes"
                }

            };


            // Дополнительные таблицы по основному справочнику
            AddDvTables = new List<MShDicTableName>() {
                new MShDicTableName{
                    // Each extra table is joined to the object through its own code field. Only
                    // MSHGeneral has an IsDeleted column, which is the column GeneralLoad filters
                    // on, and only MSHGnAttributesLang varies by language, through GnLangRef.
                    // Every AddDVTableName in the DicTableFields list above names one of these
                    // four tables.
                    TableName = "MSHGeneral",
                    CodeFieldName = "GnCode",
                    CodeFieldType = "LONG",
                    BegDateFieldName = "GnBegDate",
                    IsDeletedFieldName = "IsDeleted",
                    IsLang = false
                },
                new MShDicTableName{
                    TableName = "MSHGnAttributesLang",
                    CodeFieldName = "GnCodeRef",
                    CodeFieldType = "LONG",
                    BegDateFieldName = "GnAttrBegDate",
                    IsLang = true,
                    LangFieldName = "GnLangRef"
                },
                new MShDicTableName{
                    TableName = "MSHGnAttributes",
                    CodeFieldName = "GnCodeRef",
                    CodeFieldType = "LONG",
                    BegDateFieldName = "GnAttrBegDate",
                    IsLang = false
                },
                new MShDicTableName{
                    TableName = "MSHGnLnkHr",
                    CodeFieldName = "LnkGnHrChlRef",
                    CodeFieldType = "LONG",
                    BegDateFieldName = "LnkGnHrBegDate",
                    IsLang = false
                }
            };
        }

        /// <summary>
        /// Функция загрузки первичного состояния объектов Модели
        /// </summary>
        /// <param name="VersionCode">Код версии</param>
        /// <param name="Lang">Код языка</param>
        /// <param name="ErrMessage">Сообщение об ошибке</param>
        /// <returns></returns>
        public int GeneralLoad(string VersionCode, string Lang, out string ErrMessage)
        {
            // Loads the register's rows for the given version and language through the shared
            // loader. The filter "IsDeleted=0" leaves out rows flagged as deleted in MSHGeneral.
            // As everywhere in this class, a loader result of 0 means success; any other value
            // comes with the loader's text in ErrMessage.
            return Globals.ThisAddIn.Loader.LoadDictionaryData(VersionCode, Lang, this, 0, out ErrMessage, "IsDeleted=0");
        }


        /// <summary>
        /// Функция формирования списка элементов Модели, ссылающихся на данные (Рабочие книги, Справочники и связанные объекты) или выполняющих действия (Задачи, Миграции, Печать)
        /// </summary>
        /// <param name="GnDV"></param>
        /// <param name="ErrMessage"></param>
        /// <returns></returns>
        public int GnElementsLoadOpn(MShDicValue GnDV, out string ErrMessage)
        {
            // Res starts at 0, so an object whose type needs no detail load, or one that was
            // loaded before, returns success without any call to the loader.
            int Res = 0, CurrGn;
            ErrMessage = null;
            List<MShDicValue> LdDV = new List<MShDicValue>();
            // GeneralDV is FModel's register, which receives the load times below; the list of
            // dependencies is built from RepositoryDev's register instead.
            MShDictionary GeneralDV = FModel.Model.General;

            // Details are fetched only for types outside this list, and only while LastLoadedTime
            // is still DateTime.MinValue, that is, for objects never loaded. The same seven types
            // return false in IsGnDetailLoadRequiredForAi, so the two lists have to change
            // together.
            if (GnDV.GetGnType() != Convert.ToInt16(MSHGnTypes.SystemFolder) &&
                GnDV.GetGnType() != Convert.ToInt16(MSHGnTypes.Workbook) &&
                GnDV.GetGnType() != Convert.ToInt16(MSHGnTypes.WorkbookWithDic) &&
                GnDV.GetGnType() != Convert.ToInt16(MSHGnTypes.SystemDictionary) &&
                GnDV.GetGnType() != Convert.ToInt16(MSHGnTypes.UserFolder) &&
                GnDV.GetGnType() != Convert.ToInt16(MSHGnTypes.SystemHierarchy) &&
                GnDV.GetGnType() != Convert.ToInt16(MSHGnTypes.UserDictionaryAlias) &&
                GnDV.LastLoadedTime == DateTime.MinValue)
            {
                // GetDependentGns puts the object last, after every still-unloaded object it
                // depends on, and the loader receives the objects in that order. LdDV is assigned
                // inside the call so that the loop below can read back the times the loader set on
                // them.
                Res = Globals.ThisAddIn.Loader.LoadModelPanelObjectDataOpn(FModel, LdDV = Globals.ThisAddIn.RepositoryDev.Model.General.GetDependentGns(GnDV), out ErrMessage);
                if (Res == 0)
                {
                    foreach (MShDicValue dv in LdDV)
                    {
                        // Objects loaded from RepositoryDev's register are matched to FModel's
                        // register by exact ValCode and pass on their new LastLoadedTime, so later
                        // calls treat them as loaded. Objects the loader left at
                        // DateTime.MinValue, or that FModel's register does not hold, are skipped.
                        // When both registers are one list, the assignment writes a value onto
                        // itself.
                        if(dv.LastLoadedTime > DateTime.MinValue && (CurrGn = GeneralDV.Values.FindIndex(g => g.ValCode.Equals(dv.ValCode))) >= 0)
                            GeneralDV.Values[CurrGn].LastLoadedTime = dv.LastLoadedTime;
                    }
                }
            }

            // A non-zero loader result is returned as it is, and in that case no load time is
            // copied.
            return Res;
        }


        /// <summary>
        /// Метод загружает первичное состояние листа Модели и зависящих от него объектов.
        /// Если код не задан или объект не является листом, то функция не выполняется.
        /// </summary>
        /// <param name="ShtCode">Код объекта</param>
        /// <returns></returns>
        public int GnSheetLoadOpn(string ShtCode, out string ErrMessage)
        {
            MShDicValue dv;
            int res = 0;
            ErrMessage = null;

            // Proceeds only for a non-null code that exactly matches (case-sensitive) an object in
            // Values of type Worksheet or WorksheetWithDic. Any other input returns 0 with a null
            // message, which is the same result a successful load gives.
            if (ShtCode != null && (dv = Values.Find(v => ShtCode.Equals(v.ValCode))) != null && (dv.GetGnType() == Convert.ToInt16(MSHGnTypes.Worksheet) || dv.GetGnType() == Convert.ToInt16(MSHGnTypes.WorksheetWithDic)))
                res = GnElementsLoadOpn(dv, out ErrMessage);

            return res;
        }


        /// <summary>
        /// Метод возвращает список объектов Модели, от которых напрямую и косвенно зависит GnDV
        /// </summary>
        /// <param name="GnDV"></param>
        /// <returns></returns>
        public List<MShDicValue> GetDependentGns(MShDicValue GnDV)
        {
            // The list is seeded with GnDV so the walk never adds it again, and after Reverse it
            // sits last, behind everything it depends on. For a sheet S with areas A1 and A2,
            // where A1 uses dictionary D, the walk builds [S, A1, A2, D], which is reversed to [D,
            // A2, A1, S].
            List<MShDicValue> ListDV = new List<MShDicValue>() {GnDV };

            // The walk runs recursively with OnlyUnloaded set, so a dependency whose
            // LastLoadedTime is already set is left out, together with anything reachable only
            // through it.
            DependentGnForLoad_Recursive(GnDV, ref ListDV, true, true);

            ListDV.Reverse();

            return ListDV;
        }


        /// <summary>
        /// Метод возвращает список объектов Модели, от которых напрямую и косвенно зависят объекты GnDVs
        /// </summary>
        /// <param name="GnDVs"></param>
        /// <returns></returns>
        public List<MShDicValue> GetDependentGns(List<MShDicValue> GnDVs)
        {
            // All roots go into the list before any walk starts, so a root that another root
            // depends on is not added a second time. After Reverse, the dependencies found come
            // first and the roots come last, in the reverse of the order given.
            List<MShDicValue> ListDV = new List<MShDicValue>();

            ListDV.AddRange(GnDVs);

            // Every walk appends to the same list, so a dependency shared by several roots appears
            // once, at the place where the first walk found it.
            foreach (MShDicValue GnDV in GnDVs)
                DependentGnForLoad_Recursive(GnDV, ref ListDV, true, true);

            ListDV.Reverse();

            return ListDV;
        }


        /// <summary>
        /// Метод добавляет в список объектов Модели, которым нужно сделать предварительную загрузку объекта GnDV
        /// </summary>
        /// <param name="GnDV"></param>
        /// <param name="ListDV"></param>
        public void DependentGnForLoad_Recursive(MShDicValue GnDV, ref List<MShDicValue> ListDV, bool IsRecurcive = false, bool OnlyUnloaded = false)
        {
            string GnParCode;
            MshTaskAction TaskAction;

            // NewGn holds only the objects this call added to ListDV. Only those are expanded at
            // the end, so the recursion grows from newly found objects rather than from the whole
            // list.
            List<MShDicValue> NewGn = new List<MShDicValue>();

            // A null object or list makes the call do nothing. The defaults of both flags give a
            // one-level walk that includes already loaded objects, so GetDependentGns passes true
            // for both.
            if (GnDV != null && ListDV != null)
            {
                MShModel Model = FModel.Model;
                MShDicValue ParGn;

                // Types with no branch here, such as folders, workbooks, user and system
                // dictionaries, Task and ActionGroup, add no dependencies.
                switch ((MSHGnTypes)GnDV.GetGnType())
                {
                    case MSHGnTypes.Worksheet:
                    case MSHGnTypes.WorksheetWithDic:
                            // Selects the sheet's children in the navigation hierarchy MShGenHier.
                            // After limit, each Status entry's Item1 is read as a position in
                            // Model.General.Values.
                            MShSelection CurrSelection = new MShSelection(this.ObjCode,
                                new SelectionRule
                                {
                                    Action = "TO",
                                    OperationType = "CHILDS",
                                    IsIcl = false,
                                    HierCode = "MShGenHier",
                                    Values = new List<string> { GnDV.ValCode }
                                });

                            CurrSelection.limit(FModel, true);

                            // Children are added whatever their load state: OnlyUnloaded is not
                            // tested in this loop, only for the sheet's dictionary below.
                            for (int i = 0; i < CurrSelection.Status.Count; i++)
                                if (!ListDV.Contains(Model.General.Values[CurrSelection.Status[i].Item1]))
                                {
                                    ListDV.Add(Model.General.Values[CurrSelection.Status[i].Item1]);
                                    NewGn.Add(Model.General.Values[CurrSelection.Status[i].Item1]);
                                }

                            // For a sheet with a dictionary, AttrVals[4], the DictionaryCode
                            // attribute, names that dictionary. It is added only if the code
                            // resolves to an object, and, under OnlyUnloaded, only if that object
                            // has not been loaded yet.
                            if (GnDV.GetGnType() == Convert.ToInt16(MSHGnTypes.WorksheetWithDic) &&
                                (GnParCode = Convert.ToString(GnDV.AttrVals[4])) != null &&
                                (ParGn = Model.GetGnByCode(GnParCode)) != null && (!OnlyUnloaded || ParGn.LastLoadedTime == DateTime.MinValue))
                            {
                                if (!ListDV.Contains(ParGn))
                                {
                                    ListDV.Add(ParGn);
                                    NewGn.Add(ParGn);
                                }
                            }
                            break;
                    case MSHGnTypes.Area:
                    case MSHGnTypes.TableData:
                        // An area or table depends on the dictionaries of its dimensions as
                        // GetDimListAreaGn returns them. The measures dictionary named by
                        // Settings.MeasuresCode is never added by this branch.
                        List<string> Dims = Model.GetDimListAreaGn(GnDV);

                        foreach (string item in Dims)
                            if(!item.Equals(Settings.Default.MeasuresCode) && (ParGn = Model.GetGnByCode(item)) != null && (!OnlyUnloaded || ParGn.LastLoadedTime == DateTime.MinValue))
                            {
                                if (!ListDV.Contains(ParGn))
                                {
                                    ListDV.Add(ParGn);
                                    NewGn.Add(ParGn);
                                }
                            }
                        break;
                    case MSHGnTypes.SystemHierarchy:
                    case MSHGnTypes.UserHierarchy:
                    case MSHGnTypes.DicAttribute:
                            // HierLinks[0].Item2 is the object's parent in the navigation tree,
                            // which for a hierarchy or an attribute is the dictionary it belongs
                            // to.
                            if ((ParGn = Model.GetGnByCode(GnDV.HierLinks[0].Item2)) != null && (!OnlyUnloaded || ParGn.LastLoadedTime == DateTime.MinValue))
                            {
                                ListDV.Add(ParGn);
                                NewGn.Add(ParGn);
                            }

                            // An attribute also depends on the dictionary its own DictionaryCode
                            // attribute (AttrVals[4]) refers to, added under the same load-state
                            // rule.
                            if(GnDV.GetGnType() == Convert.ToInt16(MSHGnTypes.DicAttribute) && (GnParCode = Convert.ToString(GnDV.AttrVals[4])) != null)
                            {
                                if ((ParGn = Model.GetGnByCode(GnParCode)) != null && (!OnlyUnloaded || ParGn.LastLoadedTime == DateTime.MinValue))
                                {
                                    if (!ListDV.Contains(ParGn))
                                    {
                                        ListDV.Add(ParGn);
                                        NewGn.Add(ParGn);
                                    }
                                }
                            }
                            break;
                    case MSHGnTypes.PythonProgramm:
                    case MSHGnTypes.WebImport:
                    case MSHGnTypes.FileImport:
                    case MSHGnTypes.FileExport:
                    case MSHGnTypes.ExcelImport:
                            // For these task types each key of TaskAction.DimsMapping is looked up
                            // as a Gn code. A key that resolves is added unless the object is
                            // already listed or, under OnlyUnloaded, already loaded.
                            TaskAction = GnDV.TaskAction;

                            foreach (var item in TaskAction.DimsMapping)
                                if((GnParCode = item.Key) != null)
                                {
                                    if ((ParGn = Model.GetGnByCode(GnParCode)) != null && (!OnlyUnloaded || ParGn.LastLoadedTime == DateTime.MinValue) && !ListDV.Contains(ParGn))
                                    {
                                        ListDV.Add(ParGn);
                                        NewGn.Add(ParGn);
                                    }
                                }
                            break;
                    case MSHGnTypes.Copy:
                            TaskAction = GnDV.TaskAction;

                            // A copy task depends on both areas of its MeasCopy profile, receiver
                            // and sender, each one only when its code is set and resolves. Without
                            // a profile nothing is added.
                            if (TaskAction.MeasCopy != null)
                            {
                                if (TaskAction.MeasCopy.AreaCodeReceiver != null && 
                                    (ParGn = Model.GetGnByCode(TaskAction.MeasCopy.AreaCodeReceiver)) != null && (!OnlyUnloaded || ParGn.LastLoadedTime == DateTime.MinValue))
                                {
                                    if (!ListDV.Contains(ParGn))
                                    {
                                        ListDV.Add(ParGn);
                                        NewGn.Add(ParGn);
                                    }
                                }

                                if (TaskAction.MeasCopy.AreaCodeSender != null && 
                                    (ParGn = Model.GetGnByCode(TaskAction.MeasCopy.AreaCodeSender)) != null && (!OnlyUnloaded || ParGn.LastLoadedTime == DateTime.MinValue))
                                    if (!ListDV.Contains(ParGn))
                                    {
                                        ListDV.Add(ParGn);
                                        NewGn.Add(ParGn);
                                    }
                            }

                            break;
                    // A report adds no dependencies.
                    case MSHGnTypes.Report:
                        break;
                    case MSHGnTypes.UserDictionaryAlias:
                            // An alias depends on the dictionary named in its DictionaryCode
                            // attribute, AttrVals[4], added under the same load-state rule.
                            if ((GnParCode = System.Convert.ToString(GnDV.AttrVals[4])) != null && (ParGn = Model.GetGnByCode(GnParCode)) != null && (!OnlyUnloaded || ParGn.LastLoadedTime == DateTime.MinValue))
                            {
                                if (!ListDV.Contains(ParGn))
                                {
                                    ListDV.Add(ParGn);
                                    NewGn.Add(ParGn);
                                }
                            }
                        break;
                }

                // With IsRecurcive set, each object this call added is walked in turn, and
                // OnlyUnloaded is passed down so the same filter applies at every depth. The walk
                // is depth-first: one branch is finished before the next new object is expanded.
                if (IsRecurcive)
                {
                    foreach (MShDicValue dv in NewGn)
                        DependentGnForLoad_Recursive(dv, ref ListDV, true, OnlyUnloaded);


                }
            }
        }


        /// <summary>
        /// Метод сохраняет объект модели с кодом GnCode и зависимые от него объекты.
        /// </summary>
        /// <param name="GnCode"></param>
        /// <param name="GnDependentObjects"></param>
        /// <param name="ErrMessage"></param>
        public int SaveGnDependentObjectsOpn(string GnCode, out List<MShDicValue> GnDependentObjects, out string ErrMessage)
        {
            MShDicValue dv = null;
            // The code is matched ignoring case, and null entries are skipped. A blank code or a
            // null Values leaves dv null, and the overload below then returns 0 with an empty
            // list, saving nothing.
            if (!string.IsNullOrWhiteSpace(GnCode) && Values != null)
                dv = Values.FirstOrDefault(v => v != null && string.Equals(v.ValCode, GnCode, StringComparison.OrdinalIgnoreCase));

            return SaveGnDependentObjectsOpn(dv, out GnDependentObjects, out ErrMessage);
        }


        /// <summary>
        /// Метод сохраняет объект модели GnDV и зависимые от него объекты.
        /// </summary>
        /// <param name="GnDV"></param>
        /// <param name="GnDependentObjects"></param>
        /// <param name="ErrMessage"></param>
        public int SaveGnDependentObjectsOpn(MShDicValue GnDV, out List<MShDicValue> GnDependentObjects, out string ErrMessage)
        {
            // Result 0 and an empty list are what a null GnDV returns.
            int Result = 0;
            ErrMessage = null;
            // The out list is always created, so callers receive a list, possibly empty, even when
            // nothing is saved.
            GnDependentObjects = new List<MShDicValue>();

            if (GnDV != null)
            {
                // Collects GnDV and, recursively, what has to be written with it: its non-system
                // parent, its dictionaries, and for sheets and dictionaries their children. Only
                // this list is passed to SaveGeneralObjects.
                GetDependentGnForSave(GnDV, ref GnDependentObjects);

                // When the loader has no open connection, one is opened for this save and closed
                // afterwards. When the caller already holds it open, the save runs on that
                // connection and leaves it open.
                if (!Globals.ThisAddIn.Loader.IsOpen)
                {
                    using (Globals.ThisAddIn.Loader.OpenDB(out Result, out ErrMessage))
                    {
                        // The save runs only if opening succeeded. CloseDB runs in both cases and
                        // receives ErrMessage by ref, so it can change the message left by the
                        // open or by the save.
                        if (Result == 0)
                        {
                            Result = SaveGeneralObjects(GnDependentObjects, out ErrMessage);
                        }

                        Globals.ThisAddIn.Loader.CloseDB(ref ErrMessage);
                    }

                    GC.Collect(); // но сначала вызываем сборщик мусора, 
                    GC.Collect(); // чтобы собрать весь мусор из generation0.
                }
                else
                    Result = SaveGeneralObjects(GnDependentObjects, out ErrMessage);
            }

            return Result;
        }


        /// <summary>
        /// Метод сохраняет все объекты модели
        /// </summary>
        /// <param name="ErrMessage"></param>
        public int SaveAllGnObjectsOpn(out string ErrMessage)
        {
            int Result = 0;
            ErrMessage = null;

            if (!Globals.ThisAddIn.Loader.IsOpen)
            {
                using (Globals.ThisAddIn.Loader.OpenDB(out Result, out ErrMessage))
                {
                    // Passing null as the object list makes SaveGeneralObjects process every entry
                    // of Values; otherwise this follows the same open-or-reuse pattern as the
                    // per-object save.
                    if (Result == 0) 
                        Result = SaveGeneralObjects(null, out ErrMessage);

                    Globals.ThisAddIn.Loader.CloseDB(ref ErrMessage);
                }

                GC.Collect(); // но сначала вызываем сборщик мусора, 
                GC.Collect(); // чтобы собрать весь мусор из generation0.
            }
            else
                Result = SaveGeneralObjects(null, out ErrMessage);


            return Result;
        }


        /// <summary>
        /// Сохраняет объекты Объекты модели (Справочники, Рабочие книги, варианты просмотра листов и областей, иерархии)
        /// </summary>
        /// <param name="Objects"> null - сохранить все объекты, если список не задан, иначе список объектов Gn для сохранения </param>
        /// <param name="ErrMessage"></param>
        /// <returns></returns>
        public int SaveGeneralObjects(List<MShDicValue> Objects, out string ErrMessage)
        {
            // Res carries the status of each step. Every later step and loop tests Res == 0 first,
            // so the first non-zero result skips all remaining steps and leads to the rollback
            // branch.
            int Res, ind, i, j;
            string AttrVal;
            ErrMessage = null;
            // Model and MeasuresDic come from FModel. The measures dictionary is saved here as
            // well when areas whose measures are flagged have changed.
            MShModel Model = FModel.Model;
            MShDictionary MeasuresDic = Model.Measures;
            int GnId = 0;

            // A null list means the whole register. Objects then refers to Values itself, not to a
            // copy, so state changes made through Objects act directly on the register.
            if (Objects == null)
                Objects = Values;

            // снимок состояния для отката при неуспешном сохранении
            MShGeneralSaveSnapshot SaveSnapshot = CaptureGeneralSaveSnapshot();
            // Set once the loader transaction is open. A commit is attempted only while it is set,
            // and it is cleared right after the attempt, so a failing commit leaves the rollback
            // branch to rely on HasModelSaveTransaction.
            bool GnSaveTransactionStarted = false;

            //Расфасовка объектов на группы
            List<MShDicValue> GnUpdates = new List<MShDicValue>();
            // Objects still in StatusNew. AddGnStep1 gives them their stored codes and fills
            // GnMapping with the pairs.
            List<MShDicValue> NewGns = new List<MShDicValue>();
            // Measures whose area code (AttrVals[2]) equals a changed area or table object that is
            // flagged for a measures update. Their references are rewritten to new codes, and they
            // are saved before the register rows.
            List<MShDicValue> MeasuresUpdates = new List<MShDicValue>();
            // User dictionaries whose structure has to be described and written again. A changed
            // attribute or hierarchy adds its owning dictionary (from HierLinks[0]) here instead
            // of itself, only if that dictionary is not deleted, and each dictionary is added
            // once.
            List<MShDicValue> GnHierUpdates = new List<MShDicValue>();
            // User dictionaries, not deleted, whose value rows are flagged as changed. Their rows
            // are saved after the dictionary structures.
            List<MShDicValue> DicValsUpdates = new List<MShDicValue>();
            // Sheets whose areas have to be saved. A flagged sheet is added itself, and a flagged
            // area adds its parent sheet instead, once per sheet.
            List<MShDicValue> AreaMetaList = new List<MShDicValue>();
            // Table-data objects flagged as changed, whose TableDataArea is taken again from their
            // Area after codes have been rewritten.
            List<MShDicValue> AreaRefUpdates = new List<MShDicValue>();
            // Objects marked deleted, either directly or because one of the checks below found a
            // deleted parent. They are handled last, after every write.
            List<MShDicValue> DeletedGnValues = new List<MShDicValue>();
            // Table-data objects whose table values are flagged. Their values are written through
            // RepositoryDev.
            List<MShDicValue> AreaUpdates = new List<MShDicValue>();

            // For each object, deletion is first inherited from a deleted parent, and the object
            // is then sorted into the groups above. One object can join several groups.
            for (int gInd = 0; gInd < Objects.Count; gInd++)
            {
                #region Проверка удаления родительских объектов

                // Deletion propagates along fixed paths: an attribute or user hierarchy from its
                // dictionary, a sheet from its workbook, an area from its sheet, and an area from
                // its sheet's parent. Parents are looked up in Values, so a parent marked deleted
                // earlier in this same loop counts. With workbook W deleted, sheet S under W and
                // area A on S, A is caught by the last check through W even when A comes before S
                // in the list.
                if (Objects[gInd].State == Convert.ToInt16(MSHState.StatusDeleted))
                    DeletedGnValues.Add(Objects[gInd]);
                else
                if ((Objects[gInd].GetGnType() == Convert.ToInt16(MSHGnTypes.DicAttribute) ||
                    Objects[gInd].GetGnType() == Convert.ToInt16(MSHGnTypes.UserHierarchy)) &&
                    (GnId = Values.FindIndex(v => v.ValCode.Equals(Objects[gInd].HierLinks[0].Item2))) >= 0 &&
                    Values[GnId].State == Convert.ToInt16(MSHState.StatusDeleted))
                {
                    DeletedGnValues.Add(Objects[gInd]);
                    Objects[gInd].State = Convert.ToInt16(MSHState.StatusDeleted);
                }
                else
                if ((Objects[gInd].GetGnType() == Convert.ToInt16(MSHGnTypes.Worksheet) ||
                    Objects[gInd].GetGnType() == Convert.ToInt16(MSHGnTypes.WorksheetWithDic)) &&
                    (GnId = Values.FindIndex(v => v.ValCode.Equals(Objects[gInd].HierLinks[0].Item2))) >= 0 &&
                    Values[GnId].State == Convert.ToInt16(MSHState.StatusDeleted))
                {
                    DeletedGnValues.Add(Objects[gInd]);
                    Objects[gInd].State = Convert.ToInt16(MSHState.StatusDeleted);
                }
                else
                if (Objects[gInd].GetGnType() == Convert.ToInt16(MSHGnTypes.Area) &&
                    (GnId = Values.FindIndex(v => v.ValCode.Equals(Objects[gInd].HierLinks[0].Item2))) >= 0 &&
                    Values[GnId].State == Convert.ToInt16(MSHState.StatusDeleted))
                {
                    DeletedGnValues.Add(Objects[gInd]);
                    Objects[gInd].State = Convert.ToInt16(MSHState.StatusDeleted);
                }
                else
                if (Objects[gInd].GetGnType() == Convert.ToInt16(MSHGnTypes.Area) &&
                    (GnId = Values.FindIndex(v => v.ValCode.Equals(Objects[gInd].HierLinks[0].Item2))) >= 0 &&
                    (ind = Values.FindIndex(v => v.ValCode.Equals(Values[GnId].HierLinks[0].Item2))) >= 0 &&
                    Values[ind].State == Convert.ToInt16(MSHState.StatusDeleted))
                {
                    DeletedGnValues.Add(Objects[gInd]);
                    Objects[gInd].State = Convert.ToInt16(MSHState.StatusDeleted);
                }

                #endregion

                // An object is saved when its State differs from StatusNotChanged or when
                // UpdateStatuses flags it. Deleted objects pass this test too, so they are part of
                // the register save before their rows are removed at the end.
                if (Objects[gInd].State != Convert.ToInt16(MSHState.StatusNotChanged) ||
                    UpdateStatuses.IsUpdate(Objects[gInd].ValCode))
                {
                    GnUpdates.Add(Objects[gInd]);

                    // Objects in StatusNew are collected for AddGnStep1 while they still carry
                    // their temporary codes.
                    if (Objects[gInd].State == Convert.ToInt16(MSHState.StatusNew)) NewGns.Add(Objects[gInd]);

                    // The measures of an area or table are gathered only when its measures flag is
                    // set. Each measure is matched by its area code in AttrVals[2], compared
                    // exactly with the object's code.
                    if (UpdateStatuses.IsMeasuresUpdate(Objects[gInd].ValCode) &&
                        (Objects[gInd].GetGnType() == Convert.ToInt16(MSHGnTypes.Area) ||
                        Objects[gInd].GetGnType() == Convert.ToInt16(MSHGnTypes.TableData)))
                    {
                        for (int i1 = 0; i1 < MeasuresDic.Values.Count; i1++)
                            if (Convert.ToString(MeasuresDic.Values[i1].AttrVals[2]).Equals(Objects[gInd].ValCode))
                                MeasuresUpdates.Add(MeasuresDic.Values[i1]);
                    }

                    // все что связано со структурой словаря
                    if (Objects[gInd].GetGnType() == Convert.ToInt16(MSHGnTypes.UserDictionary) &&
                        Objects[gInd].State != Convert.ToInt16(MSHState.StatusDeleted) &&
                        (Objects[gInd].State != Convert.ToInt16(MSHState.StatusNotChanged) ||
                        UpdateStatuses.IsGnValUpdate(Objects[gInd].ValCode)) &&
                        GnHierUpdates.FindIndex(d => d.ValCode.Equals(Objects[gInd].ValCode)) < 0)
                        GnHierUpdates.Add(Objects[gInd]);
                    else
                        if ((Objects[gInd].GetGnType() == Convert.ToInt16(MSHGnTypes.DicAttribute) ||
                            Objects[gInd].GetGnType() == Convert.ToInt16(MSHGnTypes.UserHierarchy)) &&
                            (Objects[gInd].State != Convert.ToInt16(MSHState.StatusNotChanged) ||
                            UpdateStatuses.IsGnValUpdate(Objects[gInd].ValCode)) &&
                            GnHierUpdates.FindIndex(d => d.ValCode.Equals(Objects[gInd].HierLinks[0].Item2)) < 0 &&
                            (GnId = Values.FindIndex(v => v.ValCode.Equals(Objects[gInd].HierLinks[0].Item2))) >= 0 &&
                            Values[GnId].State != Convert.ToInt16(MSHState.StatusDeleted))
                        GnHierUpdates.Add(Values[GnId]);

                    // A dictionary's rows are saved only when the dictionary is not deleted and
                    // its values flag is set, independently of whether its structure changed.
                    if (Objects[gInd].GetGnType() == Convert.ToInt16(MSHGnTypes.UserDictionary) && Objects[gInd].State != Convert.ToInt16(MSHState.StatusDeleted) &&
                        UpdateStatuses.IsDicValsUpdate(Objects[gInd].ValCode))
                        DicValsUpdates.Add(Objects[gInd]);

                    // листы и области данных
                    if ((Objects[gInd].GetGnType() == Convert.ToInt16(MSHGnTypes.Worksheet) ||
                        Objects[gInd].GetGnType() == Convert.ToInt16(MSHGnTypes.WorksheetWithDic)) &&
                        UpdateStatuses.IsGnValUpdate(Objects[gInd].ValCode) &&
                        Objects[gInd].State != Convert.ToInt16(MSHState.StatusDeleted))
                        AreaMetaList.Add(Objects[gInd]);
                    else
                        if (Objects[gInd].GetGnType() == Convert.ToInt16(MSHGnTypes.Area) &&
                            (UpdateStatuses.IsGnValUpdate(Objects[gInd].ValCode) ||
                            UpdateStatuses.IsAreaParametersUpdate(Objects[gInd].ValCode) ||
                            UpdateStatuses.IsAreaDictionariesUpdate(Objects[gInd].ValCode)) &&
                            AreaMetaList.FindIndex(d => d.ValCode.Equals(Objects[gInd].HierLinks[0].Item2)) < 0 &&
                            (GnId = Values.FindIndex(v => v.ValCode.Equals(Objects[gInd].HierLinks[0].Item2))) >= 0 &&
                            Objects[gInd].State != Convert.ToInt16(MSHState.StatusDeleted))
                        AreaMetaList.Add(Values[GnId]);
                    
                    // TableDataArea is refreshed later only for table objects that are flagged as
                    // changed and not deleted.
                    if(Objects[gInd].GetGnType() == Convert.ToInt16(MSHGnTypes.TableData) && UpdateStatuses.IsGnValUpdate(Objects[gInd].ValCode) &&
                        Objects[gInd].State != Convert.ToInt16(MSHState.StatusDeleted))
                        AreaRefUpdates.Add(Objects[gInd]);

                    // Table values are saved only for table objects flagged through
                    // IsDataTableValue and not deleted.
                    if(Objects[gInd].GetGnType() == Convert.ToInt16(MSHGnTypes.TableData) && UpdateStatuses.IsDataTableValue(Objects[gInd].ValCode) &&
                        Objects[gInd].State != Convert.ToInt16(MSHState.StatusDeleted))
                        AreaUpdates.Add(Objects[gInd]);

                }
            }

            // открываем транзакцию для сохранения структуры Gn + область данных
            Res = Globals.ThisAddIn.Loader.BeginModelSaveTransaction(out ErrMessage);
            // If the transaction cannot be started, the loader's code and message are returned
            // before the try block, so neither the commit nor the rollback branch runs.
            if (Res != 0) return Res;

            GnSaveTransactionStarted = true;
            // Every write happens inside this block. An exception anywhere becomes code 1001 and
            // leads to the rollback and snapshot restore below.
            try
            {
                // The mapping is emptied so that it holds only the codes assigned in this save.
                GnMapping.Clear();
                // AddGnStep1 receives the new objects and fills GnMapping with their codes. Its
                // result stays in Res, which every later Res == 0 test reads.
                Res = Globals.ThisAddIn.Loader.AddGnStep1(NewGns, GnMapping, out ErrMessage);
                // если изменились коды новых объектов, синхронизируем кэш статусов обновлений
                UpdateStatuses.ChangeCodes(GnMapping);                

                for (i = 0; i < NewGns.Count; i++)
                {
                    // New objects leave StatusNew: State becomes 10 plus the value built by
                    // setting digits 1, 2 and 3 on 0 through SetBinDigit, the same offset-of-10
                    // form used for measures below. Later steps and the final reset then treat
                    // them as changed objects, not new ones.
                    NewGns[i].State = 10 + DefaultFunctions.SetBinDigit(DefaultFunctions.SetBinDigit(DefaultFunctions.SetBinDigit(0, 1), 2), 3);
                }

                // Measure references are rewritten only when new codes were assigned. Each
                // measure's area code (AttrVals[2]) and sheet code (AttrVals[3]) is replaced when
                // GnMapping holds an entry for it.
                if (GnMapping.Count > 0)
                {
                    for (j = 0; Res == 0 && j < MeasuresUpdates.Count; j++)
                    {
                        if (GnMapping.TryGetValue(System.Convert.ToString(MeasuresUpdates[j].AttrVals[2]), out AttrVal))
                        {
                            MeasuresUpdates[j].AttrVals[2] = AttrVal;

                            // An unchanged measure becomes 10 plus digit 2 set on 0. A measure
                            // whose State is already above StatusDeleted keeps its digits: the
                            // offset of 10 is taken off, digit 2 is set, and 10 is added back. Any
                            // other state is left as it is.
                            if (MeasuresUpdates[j].State == Convert.ToInt16(MSHState.StatusNotChanged))
                                MeasuresUpdates[j].State = 10 + DefaultFunctions.SetBinDigit(0, 2);
                            else
                                if (MeasuresUpdates[j].State > Convert.ToInt16(MSHState.StatusDeleted))
                                MeasuresUpdates[j].State = 10 + DefaultFunctions.SetBinDigit(MeasuresUpdates[j].State - 10, 2);
                        }

                        // Same rewrite for the sheet code in AttrVals[3], with the same state
                        // rule.
                        if (GnMapping.TryGetValue(System.Convert.ToString(MeasuresUpdates[j].AttrVals[3]), out AttrVal))
                        {
                            MeasuresUpdates[j].AttrVals[3] = AttrVal;

                            if (MeasuresUpdates[j].State == Convert.ToInt16(MSHState.StatusNotChanged))
                                MeasuresUpdates[j].State = 10 + DefaultFunctions.SetBinDigit(0, 2);
                            else
                                if (MeasuresUpdates[j].State > Convert.ToInt16(MSHState.StatusDeleted))
                                MeasuresUpdates[j].State = 10 + DefaultFunctions.SetBinDigit(MeasuresUpdates[j].State - 10, 2);
                        }
                    }
                }

                #region Сохранение Мер
                // The measure mapping is rebuilt per save and stays empty when no measure had to
                // be written.
                MeasMapping.Clear();

                if (Res == 0)
                {
                    // Only measures whose State is above StatusNotChanged are written. The map
                    // starts as code-to-itself and DicValueSave2 receives it, so the entries that
                    // come back with a different non-null value are the measures whose codes
                    // changed, and they form MeasMapping.
                    Dictionary<string, string> Measures = MeasuresUpdates.Where(w => w.State > Convert.ToInt16(MSHState.StatusNotChanged)).ToDictionary(m => m.ValCode, m => m.ValCode);

                    if (Measures.Count > 0)
                    {
                        Res = Globals.ThisAddIn.Loader.DicValueSave2(MeasuresDic, true, true, 
                            DateTime.Now, Settings.Default.Language, Measures, out ErrMessage, false);
                        MeasMapping = Measures.Where(w => w.Value != null && !w.Key.Equals(w.Value)).ToDictionary(m => m.Key, m => m.Value);
                    }
                }

                // When any code changed, every object in GnUpdates that is changed or flagged gets
                // its references to object and measure codes rewritten before it is stored.
                if (GnMapping.Count > 0 || MeasMapping.Count > 0)
                {
                    for (int k = 0; Res == 0 && k < GnUpdates.Count; k++)
                        if (GnUpdates[k].State != MShDicValue.DicValueState.Normal || UpdateStatuses.IsGnValUpdate(GnUpdates[k].ValCode))
                            GnUpdates[k].ChangeCodes(GnMapping, MeasMapping); // переопределяем идентификаторы мер и областей в обновлённых объектов
                }
                #endregion

                #region Сохранение табличных областей данных

                // The table data group sheet is taken from RepositoryDev.Sheets, not
                // FModel.Sheets, under the group's identifier (the key SetDataTableSheet gives it).
                // Its codes are rewritten before TableDataArea is reassigned from each object's Area.
                if (Res == 0 && Globals.ThisAddIn.RepositoryDev.Sheets.TryGetValue(Globals.ThisAddIn.RepositoryDev.Model.GetGnIdntByCode(Settings.Default.GnTableDataGroupCode), out (MShSheet Sheet, int GnId) tableDataSheet))
                {
                    tableDataSheet.Sheet.ChangeCodes(GnMapping, MeasMapping);

                    for (int k = 0; Res == 0 && k < AreaRefUpdates.Count; k++)
                        AreaRefUpdates[k].TableDataArea = AreaRefUpdates[k].Area.Item1;
                }

                #endregion

                #region Подготовка структуры справочников
                // Each dictionary in GnHierUpdates is prepared before the register rows are
                // written: its codes are rewritten, its table description is regenerated, and its
                // properties are copied back onto its Gn object. A dictionary absent from
                // Model.Dictionaries is passed over in this loop.
                for (int k = 0; Res == 0 && k < GnHierUpdates.Count; k++)
                {
                    MShDictionary Dic;
                    if (Model.Dictionaries.TryGetValue(GnHierUpdates[k].ValCode, out Dic) &&
                        Dic != null)
                    {
                        Dic.ChangeCodes(GnMapping, MeasMapping); // переопределяем идентификаторы мер и областей в обновлённых объектов

                        // IsRollback false lets the helper mark the structure as prepared and sync
                        // the properties itself when the table generator is enabled.
                        MShError StructurePrepareError = RunDicTableSetDescriptionIfNeed(
                            GnHierUpdates[k],
                            null,
                            false);

                        if (StructurePrepareError != null && StructurePrepareError.ErrCode != 0)
                        {
                            Res = StructurePrepareError.ErrCode;
                            ErrMessage = StructurePrepareError.ErrMessage;
                        }
                        else
                        {
                            // This explicit sync also covers the case in which the helper returned
                            // early, for instance with the generator disabled, so in that case too
                            // the Gn object carries the dictionary's current properties before it
                            // is written.
                            MShError SyncError = SyncDictionaryPropertyToGeneral(Dic);

                            if (SyncError != null && SyncError.ErrCode != 0)
                            {
                                Res = SyncError.ErrCode;
                                ErrMessage = SyncError.ErrMessage;
                            }
                            else
                            {
                                // A dictionary pulled in only through a changed attribute or
                                // hierarchy is not yet in GnUpdates. Adding it makes the register
                                // save below write its synced properties, and lets the final reset
                                // set its state back to unchanged.
                                if (!GnUpdates.Contains(GnHierUpdates[k]))
                                    GnUpdates.Add(GnHierUpdates[k]);
                            }
                        }
                    }
                }
                #endregion

                #region Сохранение всех остальных Объектов Модели
                if (Res == 0)
                {
                    // updateCodes lists, code to itself, the objects in GnUpdates that are changed
                    // or flagged; DicValueSave2 receives it as the set of register rows to write.
                    Dictionary<string, string> updateCodes = new Dictionary<string, string>();
                    foreach (MShDicValue d in GnUpdates)
                    {
                        if (d.State != MShDicValue.DicValueState.Normal || UpdateStatuses.IsGnValUpdate(d.ValCode))
                            updateCodes[d.ValCode] = d.ValCode;
                    }
                    Res = Globals.ThisAddIn.Loader.DicValueSave2(this, true, true, 
                        DateTime.Now, Settings.Default.Language, updateCodes, out ErrMessage, false);
                }
                #endregion


                #region Сохранение Структуры словарей
                // Dictionary structures are written after the register rows, so the Gn rows they
                // belong to are already stored within the transaction.
                for (int k = 0; Res == 0 && k < GnHierUpdates.Count; k++)
                {
                    MShDictionary Dic = Model.Dictionaries[GnHierUpdates[k].ValCode];
                    // Codes are rewritten once more against the same mappings just before the
                    // structure is written.
                    Dic.ChangeCodes(GnMapping, MeasMapping);
                    Res = Globals.ThisAddIn.Loader.DicTableSet2Opn(Globals.ThisAddIn.RepositoryDev, Dic, out ErrMessage);
                }
                #endregion


                #region Сохранениe значений пользовательских справочников
                // User dictionary rows are written after the structures. NormalizeValueStructure
                // runs first, and null is passed instead of a code set, unlike the two earlier
                // DicValueSave2 calls.
                for (int k = 0; Res == 0 && k < DicValsUpdates.Count; k++)
                {
                    MShDictionary Dic = Model.Dictionaries[DicValsUpdates[k].ValCode];
                    Dic.NormalizeValueStructure();
                    Res = Globals.ThisAddIn.Loader.DicValueSave2(Dic, false, false, 
                        DateTime.Now, Settings.Default.Language, null, out ErrMessage, false);
                }
                #endregion


                #region Сохранение областей данных

                // FModel.Sheets is keyed by formula identifier, which is how GnValueCreate
                // registers a new sheet.
                Dictionary<string, (MShSheet Sheet, int GnId)> Sheets = FModel.Sheets;

                for (int k = 0; Res == 0 && k < AreaMetaList.Count; k++)
                {
                    // When codes changed, every sheet whose FormulaIdent equals the listed sheet
                    // object's identifier gets the new object and measure codes before its areas
                    // are written.
                    if (GnMapping.Count > 0 || MeasMapping.Count > 0)
                    {
                        foreach (var item in Sheets)
                            if (item.Value.Sheet.FormulaIdent != null && item.Value.Sheet.FormulaIdent.Equals(AreaMetaList[k].GetGnIdnt()))
                                item.Value.Sheet.ChangeCodes(GnMapping, MeasMapping);
                    }

                    // Areas are saved in sheet order. SaveArea receives each area's 1-based
                    // position, and parameters and dictionaries are written separately, each only
                    // when its own flag is set for that area.
                    MShSheet Sheet = AreaMetaList[k].Sheet;

                    for (int j1 = 0; Res == 0 && j1 < Sheet.Areas.Count; j1++)
                    {
                        MShArea Area = Sheet.Areas[j1];

                        if (Res == 0 && UpdateStatuses.IsAreaParametersUpdate(Area.ObjCode))
                        {
                            Res = Globals.ThisAddIn.Loader.SaveArea(Area, j1 + 1, out ErrMessage);
                        }

                        if (Res == 0 && UpdateStatuses.IsAreaDictionariesUpdate(Area.ObjCode))
                        {
                            Res = Globals.ThisAddIn.Loader.SaveAreaDictionaries(Area, out ErrMessage);
                        }
                    }
                }
                #endregion

                #region Сохранение значений табличных данных

                for (int k = 0; Res == 0 && k < AreaUpdates.Count; k++)
                {
                    // Table values for each flagged table object are written through
                    // RepositoryDev's own save.
                    Res = Globals.ThisAddIn.RepositoryDev.SaveDataTableValuesToBD(AreaUpdates[k], out ErrMessage);
                }

                #endregion

                //Необходимо удалить объекты, которые отмечены
                for (int k = 0; Res == 0 && k < DeletedGnValues.Count; k++)
                {
                    // Deleted objects are handled after every write. A user dictionary first has
                    // its tables and views dropped, and only when that succeeds does it leave
                    // Model.Dictionaries.
                    if (DeletedGnValues[k].GetGnType() == System.Convert.ToInt16(MSHGnTypes.UserDictionary))
                    {
                        MShDictionary DeletedDictionary;
                        if (Model.Dictionaries != null && Model.Dictionaries.TryGetValue(DeletedGnValues[k].ValCode, out DeletedDictionary))
                        {
                            if ((Res = Globals.ThisAddIn.Loader.DeleteDictionaryTablesAndViews(DeletedDictionary, out ErrMessage)) == 0)
                                Model.Dictionaries.Remove(DeletedGnValues[k].ValCode);
                        }
                    }
                    else
                        if (DeletedGnValues[k].GetGnType() == System.Convert.ToInt16(MSHGnTypes.Area) || 
                        DeletedGnValues[k].GetGnType() == System.Convert.ToInt16(MSHGnTypes.TableData))
                    {
                        // An area or table has its attributes and then its dictionaries removed by
                        // numeric code. ValCode goes through Convert.ToInt32, so a code that is
                        // not an integer throws and ends as code 1001.
                        if ((Res = Globals.ThisAddIn.Loader.DeleteAreaAttr(System.Convert.ToInt32(DeletedGnValues[k].ValCode), out ErrMessage)) == 0)
                            Res = Globals.ThisAddIn.Loader.DeleteAreaDictionaries(System.Convert.ToInt32(DeletedGnValues[k].ValCode), out ErrMessage);
                    }

                    // The object leaves Values only when its cleanup succeeded; types with no
                    // cleanup branch are removed directly.
                    if (Res == 0)
                        Values.Remove(DeletedGnValues[k]); //удаляем из списка MShDicValue
                }
            }
            catch (Exception ex)
            {
                // Any exception becomes code 1001 with the exception's message, and the rollback
                // branch below runs.
                Res = 1001;
                ErrMessage = ex.Message;
            }

            // A commit is attempted only after every step returned 0.
            if (Res == 0 && GnSaveTransactionStarted)
            {
                Res = Globals.ThisAddIn.Loader.CommitModelSaveTransaction(out ErrMessage);
                GnSaveTransactionStarted = false;
            }

            if (Res == 0)
            {
                // After a successful commit, each saved object that is not deleted returns to
                // StatusNotChanged, and LoadedValCode takes the current ValCode, so a code
                // assigned in this save becomes the object's loaded code.
                foreach (MShDicValue item in GnUpdates)
                    if (item != null && item.State != Convert.ToInt16(MSHState.StatusDeleted))
                    {
                        item.State = Convert.ToInt16(MSHState.StatusNotChanged);
                        item.LoadedValCode = item.ValCode;
                    }

                // Saved measures get the same reset.
                foreach (MShDicValue item in MeasuresUpdates)
                    if (item != null && item.State != Convert.ToInt16(MSHState.StatusDeleted))
                    {
                        item.State = Convert.ToInt16(MSHState.StatusNotChanged);
                        item.LoadedValCode = item.ValCode;
                    }

                // Each dictionary whose rows were saved accepts its value changes through the
                // loader.
                foreach (MShDicValue item in DicValsUpdates)
                    if (item != null && Model.Dictionaries.TryGetValue(item.ValCode, out MShDictionary updatedDictionary))
                        Globals.ThisAddIn.Loader.AcceptDictionaryValueChanges(updatedDictionary);
            }
            else
            {
                // On failure the transaction is rolled back if it was opened here or the loader
                // still reports one. A rollback message is appended to the existing error, or
                // becomes the error when there was none.
                if (GnSaveTransactionStarted || Globals.ThisAddIn.Loader.HasModelSaveTransaction)
                {
                    string RollbackErrMessage;
                    Globals.ThisAddIn.Loader.RollbackModelSaveTransaction(out RollbackErrMessage);

                    if (!string.IsNullOrWhiteSpace(RollbackErrMessage))
                        ErrMessage = string.IsNullOrWhiteSpace(ErrMessage)
                            ? "Ошибка отката: " + RollbackErrMessage
                            : ErrMessage + "; ошибка отката: " + RollbackErrMessage;
                }

                // The snapshot taken before any change then returns every register object, the
                // order of Values, every dictionary and the update flags to their state before the
                // save, whichever step failed.
                RestoreGeneralSaveSnapshot(SaveSnapshot);
            }

            return Res;
        }


        /// <summary>
        /// Метод добавляет в список объекты Модели, которые необходимо сохранить вместе с объектом GnDV
        /// </summary>
        /// <param name="GnDV"></param>
        /// <returns></returns>
        private void GetDependentGnForSave(MShDicValue GnDV, ref List<MShDicValue> ListDV)
        {
            // Stops on null input and on an object already in the list, which also ends the
            // recursion when references loop. The object is added before its dependencies are
            // examined.
            if (GnDV != null && ListDV != null && !ListDV.Contains(GnDV))
            {
                MShModel Model = FModel.Model;
                MShDicValue ParGn, Gn;
                // NewGn collects the candidates found for this object; they are walked after the
                // switch.
                List<MShDicValue> NewGn = new List<MShDicValue>();
                ListDV.Add(GnDV);

                switch ((MSHGnTypes)GnDV.GetGnType())
                {
                    case MSHGnTypes.UserFolder:
                        // A user folder brings its parent unless the parent is a system folder, so
                        // saving a folder walks up through user folders and stops at the first
                        // system one.
                        if ((ParGn = Model.GetGnByCode(GnDV.HierLinks[0].Item2)) != null && ParGn.GetGnType() != Convert.ToInt16(MSHGnTypes.SystemFolder))
                            NewGn.Add(ParGn);
                        break;
                    case MSHGnTypes.Workbook:
                    case MSHGnTypes.WorkbookWithDic:
                        // A workbook with a dictionary also brings that dictionary, resolved
                        // through GetGnDicCode.
                        if (GnDV.GetGnType() == Convert.ToInt16(MSHGnTypes.WorkbookWithDic))
                        {
                            if ((DicCode = GnDV.GetGnDicCode()) != null && (Gn = Model.GetGnByCode(DicCode)) != null)
                                NewGn.Add(Gn);
                        }

                        // A workbook brings its parent unless that parent is a system folder.
                        if ((ParGn = Model.GetGnByCode(GnDV.HierLinks[0].Item2)) != null && ParGn.GetGnType() != Convert.ToInt16(MSHGnTypes.SystemFolder))
                            NewGn.Add(ParGn);
                        break;
                    case MSHGnTypes.Worksheet:
                    case MSHGnTypes.WorksheetWithDic:
                        MShSheet CurrSheet = GnDV.Sheet;

                        MShSelection CurrSelection = new MShSelection(this.ObjCode,
                            new SelectionRule
                            {
                                Action = "TO",
                                OperationType = "CHILDS",
                                IsIcl = false,
                                HierCode = "MShGenHier",
                                Values = new List<string> { GnDV.ValCode }
                            });

                        // Every child of the sheet in MShGenHier is saved with it; Status entries
                        // index Model.General.Values.
                        CurrSelection.limit(FModel, true);

                        for (int i = 0; i < CurrSelection.Status.Count; i++)
                            NewGn.Add(Model.General.Values[CurrSelection.Status[i].Item1]);


                        if (GnDV.GetGnType() == Convert.ToInt16(MSHGnTypes.WorksheetWithDic))
                        {
                            if ((DicCode = GnDV.GetGnDicCode()) != null && (Gn = Model.GetGnByCode(DicCode)) != null)
                                NewGn.Add(Gn);
                        }

                        // Each code in the sheet's RunList that resolves to an object is saved
                        // with the sheet.
                        if (CurrSheet.RunList != null)
                            foreach (string dv in CurrSheet.RunList)
                            {
                                if ((Gn = Model.GetGnByCode(dv)) != null)
                                    NewGn.Add(Gn);
                            }

                        if ((ParGn = Model.GetGnByCode(GnDV.HierLinks[0].Item2)) != null && ParGn.GetGnType() != Convert.ToInt16(MSHGnTypes.SystemFolder))
                            NewGn.Add(ParGn);
                        break;
                    case MSHGnTypes.Area:
                    case MSHGnTypes.TableData:
                        List<string> Dims = Model.GetDimListAreaGn(GnDV);

                        foreach (string item in Dims)
                        {
                            if (!item.Equals(Settings.Default.MeasuresCode) && (Gn = Model.GetGnByCode(item)) != null)
                                NewGn.Add(Gn);
                        }

                        // An area brings its dimension dictionaries, except the measures
                        // dictionary, and always its parent sheet, with no system-folder test.
                        // Saving area A on sheet S of workbook W therefore also saves A's
                        // dictionaries and their children, S with its other children, and W.
                        if ((ParGn = Model.GetGnByCode(GnDV.HierLinks[0].Item2)) != null)
                            NewGn.Add(ParGn);
                        break;
                    case MSHGnTypes.UserDictionaryAlias:
                        if ((DicCode = GnDV.GetGnDicCode()) != null && (ParGn = Model.GetGnByCode(DicCode)) != null)
                            NewGn.Add(ParGn);
                        break;
                    case MSHGnTypes.UserDictionary:
                        {
                            // A user dictionary brings every child in MShGenHier, its attributes
                            // and hierarchies among them.
                            CurrSelection = new MShSelection(this.ObjCode,
                            new SelectionRule
                            {
                                Action = "TO",
                                OperationType = "CHILDS",
                                IsIcl = false,
                                HierCode = "MShGenHier",
                                Values = new List<string> { GnDV.ValCode }
                            });

                            CurrSelection.limit(FModel, true);

                            for (int i = 0; i < CurrSelection.Status.Count; i++)
                                NewGn.Add(Model.General.Values[CurrSelection.Status[i].Item1]);
                        }

                        break;
                    case MSHGnTypes.UserHierarchy:
                    case MSHGnTypes.DicAttribute:
                        // A user hierarchy or attribute brings its parent dictionary.
                        if ((ParGn = Model.GetGnByCode(GnDV.HierLinks[0].Item2)) != null)
                            NewGn.Add(ParGn);

                        // An attribute also brings the dictionary its dictionary code refers to.
                        if (GnDV.GetGnType() == Convert.ToInt16(MSHGnTypes.DicAttribute))
                        {
                            if ((DicCode = GnDV.GetGnDicCode()) != null && (Gn = Model.GetGnByCode(DicCode)) != null)
                                NewGn.Add(Gn);
                        }
                        break;
                    // A task brings nothing.
                    case MSHGnTypes.Task:
                        break;
                    case MSHGnTypes.ActionGroup:
                        // An action group brings its parent unless that parent is a system folder.
                        if ((ParGn = Model.GetGnByCode(GnDV.HierLinks[0].Item2)) != null && ParGn.GetGnType() != (int)MSHGnTypes.SystemFolder)
                            NewGn.Add(ParGn);
                        break;
                    case MSHGnTypes.PythonProgramm:
                    case MSHGnTypes.WebImport:
                    case MSHGnTypes.FileImport:
                    case MSHGnTypes.FileExport:
                    case MSHGnTypes.ExcelImport:
                        if ((ParGn = Model.GetGnByCode(GnDV.HierLinks[0].Item2)) != null && ParGn.GetGnType() != (int)MSHGnTypes.SystemFolder)
                            NewGn.Add(ParGn);

                        // These task types also bring every object named by a DimsMapping key and
                        // every object named by the first item of an AreaMeasDataMapping entry.
                        // With a null TaskAction only the parent is added.
                        MshTaskAction TaskAction = GnDV.TaskAction;

                        if (TaskAction != null)
                        {
                            foreach (var item in TaskAction.DimsMapping)
                                if ((DicCode = item.Key) != null && (Gn = Model.GetGnByCode(DicCode)) != null)
                                    NewGn.Add(Gn);

                            foreach (var item in TaskAction.AreaMeasDataMapping)
                                if (item.Item1 != null && (Gn = Model.GetGnByCode(item.Item1)) != null)
                                    NewGn.Add(Gn);
                        }

                        break;
                    case MSHGnTypes.Copy:
                        TaskAction = GnDV.TaskAction;

                        // A copy task brings its receiver and sender areas when its MeasCopy
                        // profile sets them.
                        if (TaskAction != null && TaskAction.MeasCopy != null)
                        {
                            if (TaskAction.MeasCopy.AreaCodeReceiver != null && (Gn = Model.GetGnByCode(TaskAction.MeasCopy.AreaCodeReceiver)) != null)
                                NewGn.Add(Gn);

                            if (TaskAction.MeasCopy.AreaCodeSender != null && (Gn = Model.GetGnByCode(TaskAction.MeasCopy.AreaCodeSender)) != null)
                                NewGn.Add(Gn);
                        }

                        break;
                    case MSHGnTypes.Report:
                        break;
                }

                // Candidates already in the list by code are skipped before recursing; the
                // recursion itself re-checks by reference.
                foreach (MShDicValue dv in NewGn)
                    if (ListDV.FindIndex(ldv => ldv.ValCode.Equals(dv.ValCode)) < 0)
                        GetDependentGnForSave(dv, ref ListDV);
            }
        }


        /// <summary>
        /// Метод возвращает пользовательские справочники модели
        /// </summary>
        /// <returns></returns>
        public List<MShDicValue> GetDictionaries(bool ForAdmin = false)
        {
            // Model is RepositoryDev's model and is used only to look dictionaries up. The
            // selection is limited over FModel, and its Status indexes this register's Values.
            MShModel Model = Globals.ThisAddIn.RepositoryDev.Model;

            // Selects the children of the folder Settings.DictionaryCode in the hierarchy
            // Settings.GnHierCode.
            MShSelection CurrSelection = new MShSelection(this.ObjCode,
                new SelectionRule
                {
                    Action = "ADD",
                    OperationType = "CHILDS",
                    IsIcl = false,
                    HierCode = Settings.Default.GnHierCode,
                    Values = new List<string> { Settings.Default.DictionaryCode }
                });

            CurrSelection.limit(FModel, true);

            // For admin use, only dictionaries present in Model.Dictionaries with
            // IsManageFileVisible set are returned. Both results are ordered by sort number,
            // HierLinks[0].Item3.
            if (ForAdmin)
            {
                MShDictionary Dic;
                return CurrSelection.Status.Where(w => Model.Dictionaries.TryGetValue(Values[w.Item1].ValCode, out Dic) &&
                                                Dic.IsManageFileVisible).Select(s => Values[s.Item1]).OrderBy(o => o.HierLinks[0].Item3).ToList();
            }
            else
                return CurrSelection.Status.Select(s => Values[s.Item1]).OrderBy(o => o.HierLinks[0].Item3).ToList();
        }


        /// <summary>
        /// Обновляет только свойства Gn-объекта, полностью наследованные от активного MShDictionary.
        /// </summary>
        /// <param name="Dic">Актуальное состояние активного справочника.</param>
        /// <returns>Результат операции; нулевой код ошибки означает успешное обновление.</returns>
        public MShError SyncDictionaryPropertyToGeneral(MShDictionary Dic)
        {
            // Err starts with code 0, which callers read as success.
            MShError Err = new MShError();

            // Code 8003 for a null dictionary or one without a code.
            if (Dic == null || string.IsNullOrWhiteSpace(Dic.ObjCode))
            {
                Err.ErrCode = 8003;
                Err.ErrMessage = "Не задан справочник для переноса свойств в General.";
                return Err;
            }

            // The dictionary's Gn object is the value whose ValCode equals the dictionary's
            // ObjCode, compared exactly; code 8002 when there is none.
            int ValueIndex = Values
                .FindIndex(v => v != null && Dic.ObjCode.Equals(v.ValCode));

            if (ValueIndex < 0)
            {
                Err.ErrCode = 8002;
                Err.ErrMessage = "Объект справочника по коду '" + Dic.ObjCode + "' не найден в General";
                return Err;
            }

            // Copies the dictionary's properties onto the Gn object and flags it as a changed
            // general object, so the next save writes it even when its State is unchanged.
            Values[ValueIndex].SetDictionaryProperty(Dic);
            UpdateStatuses.SetUpdate(Values[ValueIndex].ValCode, MSHUpdateObject.GeneralObject);

            return Err;
        }

        /// <summary>
        /// Запускает генерацию описания таблиц справочника только для пользовательских справочников, их атрибутов и иерархий.
        /// </summary>
        private MShError RunDicTableSetDescriptionIfNeed(
            MShDicValue GnDV,
            string OldFormulaIdent = null,
            bool IsRollback = false)
        {
            // Every early exit returns this error with code 0, so a caller sees success both when
            // generation ran and when it was skipped.
            MShError Err = new MShError();

            if (GnDV == null)
            {
                return Err;
            }

            try
            {
                // The loader and its generator flag are checked first; with no loader or with the
                // generator disabled nothing is generated.
                var Loader = Globals.ThisAddIn != null ? Globals.ThisAddIn.Loader : null;

                if (Loader == null || !Loader.IsDicTableGeneratorEnabled())
                {
                    return Err;
                }

                int GnType = GnDV.GetGnType();

                // Only user dictionaries, their attributes and user hierarchies get a description;
                // any other type returns success.
                if (GnType != (int)MSHGnTypes.UserDictionary && GnType != (int)MSHGnTypes.DicAttribute && GnType != (int)MSHGnTypes.UserHierarchy)
                {
                    return Err;
                }

                if (FModel == null || FModel.Model == null || FModel.Model.Dictionaries == null)
                {
                    return Err;
                }

                string DicCode = null;

                // У справочника кодом словаря является ValCode самого GnDV.
                if (GnType == (int)MSHGnTypes.UserDictionary)
                {
                    DicCode = GnDV.ValCode;
                }
                // У атрибута и иерархии код словаря лежит в первом элементе иерархии.
                else if (GnDV.HierLinks != null && GnDV.HierLinks.Length > 0)
                {
                    DicCode = GnDV.HierLinks[0].Item2;
                }

                MShDictionary Dic = null;

                // A blank dictionary code, or one not registered in Model.Dictionaries, also ends
                // in success without generating.
                if (!string.IsNullOrWhiteSpace(DicCode) &&
                    FModel.Model.Dictionaries.TryGetValue(DicCode, out Dic) &&
                    Dic != null)
                {
                    string ErrMessage;

                    // The fourth argument is true for a normal edit and false when IsRollback is
                    // set. A non-zero result is returned together with the loader's message.
                    int DicTableSetResult = Loader.DicTableSetDescription(
                        FModel,
                        Dic,
                        GnDV,
                        !IsRollback,
                        out ErrMessage);

                    if (DicTableSetResult != 0)
                    {
                        Err.ErrCode = DicTableSetResult;
                        Err.ErrMessage = ErrMessage;
                        return Err;
                    }

                    // After a normal generation the dictionary is marked prepared and its
                    // properties are synced to its Gn object; a sync error is returned instead of
                    // success. A rollback run does neither.
                    if (!IsRollback)
                    {
                        Dic.IsStructureDescriptionPrepared = true;
                        MShError SyncError = SyncDictionaryPropertyToGeneral(Dic);

                        if (SyncError != null && SyncError.ErrCode != 0)
                        {
                            Err = SyncError;
                            return Err;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are returned as code 7018 with their message.
                Err.ErrCode = 7018;
                Err.ErrMessage = ex.Message;
            }

            return Err;
        }

        /// <summary>
        /// Создает снимок копий объектов General и копий активных справочников перед попыткой сохранения.
        /// Нужен для того, чтобы неуспешное сохранение не меняло оперативную структуру.
        /// </summary>
        private MShGeneralSaveSnapshot CaptureGeneralSaveSnapshot()
        {
            MShGeneralSaveSnapshot Snapshot = new MShGeneralSaveSnapshot();
            // A clone of the update flags is kept so that restore can copy it back.
            Snapshot.UpdateStatuses = UpdateStatuses == null ? null : UpdateStatuses.Clone();

            foreach (MShDicValue Value in Values ?? new List<MShDicValue>())
            {
                if (Value == null)
                {
                    continue;
                }

                // For each non-null value a clone is stored against the live instance, with
                // IsTablesConfigured set on the clone explicitly. GeneralOrder keeps the live
                // instances in list order.
                MShDicValue Copy = Value.Clone();
                Copy.IsTablesConfigured = Value.IsTablesConfigured;
                Snapshot.GeneralOrder.Add(Value);
                Snapshot.GeneralValues[Value] = Copy;
            }

            if (FModel != null && FModel.Model != null && FModel.Model.Dictionaries != null)
            {
                foreach (var Pair in FModel.Model.Dictionaries)
                {
                    if (Pair.Value == null)
                    {
                        continue;
                    }

                    // For each dictionary the live instance and a clone are kept under its key, so
                    // restore can refill the same instance and put it back under the same code.
                    Snapshot.Dictionaries[Pair.Key] = Tuple.Create(Pair.Value, Pair.Value.Clone());
                }
            }

            return Snapshot;
        }

        /// <summary>
        /// Возвращает объекты General и активные MShDictionary в состояние, сохраненное снимком.
        /// Ссылки на справочники сохраняются, а их содержимое возвращается обратно.
        /// </summary>
        private void RestoreGeneralSaveSnapshot(MShGeneralSaveSnapshot Snapshot)
        {
            if (Snapshot == null)
            {
                return;
            }

            // Each live value gets its clone's contents copied back into it, IsTablesConfigured
            // included, so references held elsewhere to these instances see the earlier data.
            foreach (var Pair in Snapshot.GeneralValues)
            {
                Pair.Value.Copy(Pair.Key);
                Pair.Key.IsTablesConfigured = Pair.Value.IsTablesConfigured;
            }

            // Values is rebuilt from GeneralOrder: objects removed during the save return to their
            // old places, and objects added since the snapshot drop out.
            if (Values == null)
            {
                Values = new List<MShDicValue>();
            }
            else
            {
                Values.Clear();
            }

            Values.AddRange(Snapshot.GeneralOrder);

            if (FModel != null && FModel.Model != null && FModel.Model.Dictionaries != null)
            {
                // Dictionaries is emptied and refilled with the original instances after their
                // contents are restored, so dictionaries removed during the save come back and
                // those added since disappear.
                FModel.Model.Dictionaries.Clear();

                foreach (var Pair in Snapshot.Dictionaries)
                {
                    Pair.Value.Item2.Copy(Pair.Value.Item1);
                    FModel.Model.Dictionaries[Pair.Key] = Pair.Value.Item1;
                }
            }

            if (Snapshot.UpdateStatuses != null)
            {
                if (UpdateStatuses == null)
                {
                    UpdateStatuses = new MShUpdateStatuses();
                }

                // Flags are copied into the existing UpdateStatuses object instead of replacing
                // it; one is created only when it is null.
                UpdateStatuses.CopyFrom(Snapshot.UpdateStatuses);
            }

            // Both mappings are emptied, so GetLastGnMapping returns nothing after a failed save.
            GnMapping.Clear();
            MeasMapping.Clear();
        }

        private static bool IsDictionaryStructureGnType(int GnType)
        {
            // True for attributes and user hierarchies, the objects that live inside a
            // dictionary's structure; the dictionary type itself is not included.
            return GnType == (int)MSHGnTypes.DicAttribute || GnType == (int)MSHGnTypes.UserHierarchy;
        }

        private string GetDictionaryCodeForStructureChange(MShDicValue GnDV)
        {
            if (GnDV == null)
            {
                return null;
            }

            int GnType = GnDV.GetGnType();

            // A user dictionary is its own dictionary; an attribute or hierarchy belongs to the
            // dictionary in HierLinks[0].Item2; any other type, or a null object, gives null.
            if (GnType == (int)MSHGnTypes.UserDictionary)
            {
                return GnDV.ValCode;
            }

            if (IsDictionaryStructureGnType(GnType) &&
                GnDV.HierLinks != null &&
                GnDV.HierLinks.Length > 0)
            {
                return GnDV.HierLinks[0].Item2;
            }

            return null;
        }

        private MShDictionaryStructureSnapshot CaptureDictionaryStructureSnapshot(MShDicValue GnDV)
        {
            string DicCode = GetDictionaryCodeForStructureChange(GnDV);

            // Returns null, which the restore treats as nothing to do, when there is no dictionary
            // code or the dictionary is not registered.
            if (string.IsNullOrWhiteSpace(DicCode) ||
                FModel == null ||
                FModel.Model == null ||
                FModel.Model.Dictionaries == null)
            {
                return null;
            }

            MShDictionary Dictionary;

            if (!FModel.Model.Dictionaries.TryGetValue(DicCode, out Dictionary) || Dictionary == null)
            {
                return null;
            }

            MShDictionaryStructureSnapshot Snapshot = new MShDictionaryStructureSnapshot();
            Snapshot.DictionaryCode = DicCode;
            // Keeps a clone of that one dictionary and of the update flags, much less than the
            // save snapshot takes.
            Snapshot.Dictionary = Dictionary.Clone();
            Snapshot.UpdateStatuses = UpdateStatuses == null ? null : UpdateStatuses.Clone();

            foreach (MShDicValue Value in Values ?? new List<MShDicValue>())
            {
                if (Value == null || string.IsNullOrWhiteSpace(Value.ValCode))
                {
                    continue;
                }

                // Clones only the dictionary's own Gn object and the attributes and hierarchies
                // under it, both matched ignoring case, and keys them by code.
                bool IsDictionaryObject = string.Equals(Value.ValCode, DicCode, StringComparison.OrdinalIgnoreCase);
                bool IsStructureObject = Value.HierLinks != null &&
                                         Value.HierLinks.Length > 0 &&
                                         string.Equals(Value.HierLinks[0].Item2, DicCode, StringComparison.OrdinalIgnoreCase) &&
                                         IsDictionaryStructureGnType(Value.GetGnType());

                if (!IsDictionaryObject && !IsStructureObject)
                {
                    continue;
                }

                MShDicValue Copy = Value.Clone();
                Copy.IsTablesConfigured = Value.IsTablesConfigured;
                Snapshot.GeneralValues[Value.ValCode] = Copy;
            }

            return Snapshot;
        }

        private void RestoreDictionaryStructureSnapshot(MShDictionaryStructureSnapshot Snapshot)
        {
            if (Snapshot == null || string.IsNullOrWhiteSpace(Snapshot.DictionaryCode))
            {
                return;
            }

            MShDictionary Dictionary;

            // The clone is copied back into whatever dictionary is registered under the code now;
            // if none is, this part is skipped.
            if (FModel != null &&
                FModel.Model != null &&
                FModel.Model.Dictionaries != null &&
                FModel.Model.Dictionaries.TryGetValue(Snapshot.DictionaryCode, out Dictionary) &&
                Dictionary != null &&
                Snapshot.Dictionary != null)
            {
                Snapshot.Dictionary.Copy(Dictionary);
            }

            foreach (var Pair in Snapshot.GeneralValues)
            {
                // Each stored Gn object is found again by code, ignoring case, and refilled from
                // its clone. Objects no longer in Values are skipped, and objects added since are
                // left alone.
                MShDicValue Value = Values == null ? null : Values.Find(v => v != null &&
                    string.Equals(v.ValCode, Pair.Key, StringComparison.OrdinalIgnoreCase));

                if (Value == null || Pair.Value == null)
                {
                    continue;
                }

                Pair.Value.Copy(Value);
                Value.IsTablesConfigured = Pair.Value.IsTablesConfigured;
            }

            if (Snapshot.UpdateStatuses != null)
            {
                if (UpdateStatuses == null)
                {
                    UpdateStatuses = new MShUpdateStatuses();
                }

                // Flags are copied into the existing object, which is created if null.
                UpdateStatuses.CopyFrom(Snapshot.UpdateStatuses);
            }
        }

        /// <summary>
        /// Проверяет допустимость перемещения или вставки объекта Gn до фиксации изменений.
        /// </summary>
        /// <param name="GnType">Тип перемещаемого объекта. Для новой вставки может отсутствовать.</param>
        /// <param name="GnCode">Код перемещаемого существующего объекта Gn.</param>
        /// <param name="GnParentCode">Код родительского Gn-объекта, относительно которого выполняется операция.</param>
        /// <param name="BeforeGnCode">Код объекта, перед которым выполняется вставка. Пустое значение означает добавление в конец.</param>
        /// <param name="IsMove">True, если выполняется перемещение существующего объекта; false, если выполняется вставка нового объекта.</param>
        /// <param name="ValidateAll">True, если нужно выполнить полную проверку всей иерархии.</param>
        /// <returns>Ошибка с кодом 8010 в случае запрета; пустой результат (ErrCode = 0), если операция разрешена.</returns>
        public MShError GnHierarchyValidate(
            MSHGnTypes? GnType = null,
            string GnCode = null,
            string GnParentCode = null,
            string BeforeGnCode = null,
            bool IsMove = false,
            bool ValidateAll = false)
        {
            // Returns an error with code 8010 at the first broken rule, or code 0 when every check
            // passes; each check below returns right after recording its message.
            MShError Err = new MShError();

            Action<string> AddValidationError = delegate(string Message)
            {
                Err.ErrCode = 8010;
                Err.ErrMessage = "Нарушение ограничений иерархии Gn. " + Message;
            };

            if (Values == null)
            {
                AddValidationError("Список General.Values не инициализирован.");
                return Err;
            }

            // Lookups ignore deleted objects and blank codes and match codes ignoring case, so a
            // deleted object can be neither the parent nor the moved object.
            Func<string, MShDicValue> FindActiveValue = delegate(string Code)
            {
                if (string.IsNullOrWhiteSpace(Code))
                {
                    return null;
                }

                return Values.Find(delegate(MShDicValue Value)
                {
                    return Value != null &&
                           Value.State != (int)MSHState.StatusDeleted &&
                           !string.IsNullOrWhiteSpace(Value.ValCode) &&
                           string.Equals(Value.ValCode, Code, StringComparison.OrdinalIgnoreCase);
                });
            };

            // Эти объекты поддерживают постоянную системную структуру и не перемещаются пользователем.
            Func<MSHGnTypes, bool> IsSystemLocked = delegate(MSHGnTypes Type)
            {
                return Type == MSHGnTypes.SystemFolder ||
                       Type == MSHGnTypes.SystemDictionary ||
                       Type == MSHGnTypes.SystemHierarchy;
            };

            // Атрибуты и пользовательские иерархии принадлежат только исходному справочнику.
            Func<MSHGnTypes, bool> IsDictionaryBound = delegate(MSHGnTypes Type)
            {
                return Type == MSHGnTypes.DicAttribute || Type == MSHGnTypes.UserHierarchy;
            };

            // Walks the parent chain up from CandidateChildCode and returns true when it meets
            // PossibleAncestorCode, the start included; Visited ends the walk on a loop. Moving
            // folder F under its grandchild G walks G, then G's parent C, then F, and returns
            // true.
            Func<string, string, bool> ContainsAncestor = delegate(string CandidateChildCode, string PossibleAncestorCode)
            {
                HashSet<string> Visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                string CurrentCode = CandidateChildCode;

                while (!string.IsNullOrWhiteSpace(CurrentCode) && Visited.Add(CurrentCode))
                {
                    if (string.Equals(CurrentCode, PossibleAncestorCode, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }

                    MShDicValue Current = FindActiveValue(CurrentCode);
                    CurrentCode = Current == null || Current.HierLinks == null || Current.HierLinks.Length == 0
                        ? null
                        : Current.HierLinks[0].Item2;
                }

                return false;
            };

            // In ValidateAll mode the other arguments are ignored, and each active object is
            // checked as if it were being placed under its current parent.
            if (ValidateAll)
            {
                // Все активные объекты проверяются по тем же критериям, что и одиночная операция.
                foreach (MShDicValue ValueItem in Values.Where(delegate(MShDicValue Item)
                {
                    return Item != null && Item.State != (int)MSHState.StatusDeleted;
                }))
                {
                    if (string.IsNullOrWhiteSpace(ValueItem.ValCode))
                    {
                        AddValidationError("Обнаружен активный объект без кода.");
                        return Err;
                    }

                    // An object needs a value at AttrVals[2], the type attribute; otherwise
                    // validation stops with an error naming the object.
                    if (ValueItem.AttrVals == null || ValueItem.AttrVals.Length <= 2 || ValueItem.AttrVals[2] == null)
                    {
                        AddValidationError("У объекта '" + ValueItem.ValCode + "' отсутствует тип.");
                        return Err;
                    }

                    MSHGnTypes ValueType;
                    try
                    {
                        ValueType = (MSHGnTypes)ValueItem.GetGnType();
                    }
                    catch (Exception ex)
                    {
                        AddValidationError("Не удалось определить тип объекта '" + ValueItem.ValCode + "': " + ex.Message);
                        return Err;
                    }

                    // System folders, system dictionaries and system hierarchies are not checked.
                    if (IsSystemLocked(ValueType))
                    {
                        continue;
                    }

                    if (ValueItem.HierLinks == null || ValueItem.HierLinks.Length == 0)
                    {
                        AddValidationError("У объекта '" + ValueItem.ValCode + "' отсутствует основная навигационная иерархия HierLinks[0].");
                        return Err;
                    }

                    bool ParentIsSystemDictionary = false;

                    // Attributes and hierarchies whose parent is a system dictionary are not
                    // checked against the type rules either; if the parent's type cannot be read
                    // they are checked.
                    if (IsDictionaryBound(ValueType))
                    {
                        MShDicValue CurrentParent = FindActiveValue(ValueItem.HierLinks[0].Item2);

                        if (CurrentParent != null)
                        {
                            try
                            {
                                ParentIsSystemDictionary = CurrentParent.GetGnType() == (int)MSHGnTypes.SystemDictionary;
                            }
                            catch
                            {
                                ParentIsSystemDictionary = false;
                            }
                        }
                    }

                    if (!ParentIsSystemDictionary)
                    {
                        // The recursive call checks the object as an insert, IsMove false, under
                        // its current parent, and its message is wrapped into the outer error.
                        MShError ValidationError = GnHierarchyValidate(
                            ValueType,
                            ValueItem.ValCode,
                            ValueItem.HierLinks[0].Item2,
                            null,
                            false,
                            false);

                        if (ValidationError != null && ValidationError.ErrCode != 0)
                        {
                            AddValidationError("Объект '" + ValueItem.ValCode + "' не прошел проверку после восстановления. " + ValidationError.ErrMessage);
                            return Err;
                        }
                    }
                }

                return Err;
            }

            // The single-operation checks need a type and a parent code.
            if (!GnType.HasValue)
            {
                AddValidationError("Не задан тип дочернего объекта.");
                return Err;
            }

            if (string.IsNullOrWhiteSpace(GnParentCode))
            {
                AddValidationError("Не задан код родительского объекта для типа '" + GnType.Value.ToString() + "'.");
                return Err;
            }

            MShDicValue MovingValue = null;
            // An existing object has to be active, have a navigation entry and be of the given
            // type. A move needs GnCode, while an insert leaves it null.
            if (!string.IsNullOrWhiteSpace(GnCode))
            {
                MovingValue = FindActiveValue(GnCode);

                if (MovingValue == null)
                {
                    AddValidationError("Объект с кодом '" + GnCode + "' не найден среди активных строк General.Values.");
                    return Err;
                }

                // Для существующего объекта используется фактический тип из General.Values.
                if (MovingValue.HierLinks == null || MovingValue.HierLinks.Length == 0)
                {
                    AddValidationError("У объекта '" + GnCode + "' отсутствует основная навигационная иерархия HierLinks[0].");
                    return Err;
                }

                MSHGnTypes ActualMovingType;
                try
                {
                    ActualMovingType = (MSHGnTypes)MovingValue.GetGnType();
                }
                catch (Exception ex)
                {
                    AddValidationError("Не удалось определить тип объекта '" + GnCode + "': " + ex.Message);
                    return Err;
                }

                if (ActualMovingType != GnType.Value)
                {
                    AddValidationError("Фактический тип объекта '" + GnCode + "' не совпадает с типом проверяемой операции.");
                    return Err;
                }
            }
            else if (IsMove)
            {
                AddValidationError("Для перемещения не задан код объекта.");
                return Err;
            }

            // System folders, dictionaries and hierarchies pass an insert but are refused on a
            // move.
            if (IsMove && IsSystemLocked(GnType.Value))
            {
                AddValidationError("Системные объекты типа '" + GnType.Value.ToString() + "' нельзя перемещать.");
                return Err;
            }

            // A moved attribute or hierarchy has to keep its current parent dictionary; reordering
            // within it passes.
            if (IsMove && MovingValue != null && IsDictionaryBound(GnType.Value))
            {
                if (!string.Equals(MovingValue.HierLinks[0].Item2, GnParentCode, StringComparison.OrdinalIgnoreCase))
                {
                    AddValidationError("Атрибуты справочника и пользовательские иерархии можно перемещать только внутри исходного справочника. Перенос между справочниками запрещен.");
                    return Err;
                }
            }

            // An object cannot be its own parent.
            if (!string.IsNullOrWhiteSpace(GnCode) && string.Equals(GnCode, GnParentCode, StringComparison.OrdinalIgnoreCase))
            {
                AddValidationError("Объект '" + GnCode + "' нельзя разместить внутри самого себя.");
                return Err;
            }

            // The parent has to be an active object whose type can be read.
            MShDicValue ParentValue = FindActiveValue(GnParentCode);

            if (ParentValue == null)
            {
                AddValidationError("Родительский объект с кодом '" + GnParentCode + "' не найден среди активных строк General.Values.");
                return Err;
            }

            MSHGnTypes ParentType;
            try
            {
                ParentType = (MSHGnTypes)ParentValue.GetGnType();
            }
            catch (Exception ex)
            {
                AddValidationError("Не удалось определить тип родительского объекта '" + GnParentCode + "': " + ex.Message);
                return Err;
            }

            // Refuses a target parent that lies below the moved object, since that would make the
            // chain loop.
            if (!string.IsNullOrWhiteSpace(GnCode) && ContainsAncestor(GnParentCode, GnCode))
            {
                AddValidationError("Объект '" + GnCode + "' нельзя разместить внутри собственного подчиненного объекта '" + GnParentCode + "'.");
                return Err;
            }

            // Type rules come from RepositoryDev's registry when it can be reached; any exception
            // while reaching it is ignored, and a new default registry is used instead.
            MShGnTypeRuleRegistry TypeRules = null;
            try
            {
                if (Globals.ThisAddIn != null &&
                    Globals.ThisAddIn.RepositoryDev != null &&
                    Globals.ThisAddIn.RepositoryDev.registryOperations != null)
                {
                    TypeRules = Globals.ThisAddIn.RepositoryDev.registryOperations.GnTypeRules;
                }
            }
            catch
            {
            }

            if (TypeRules == null)
            {
                TypeRules = new MShGnTypeRuleRegistry();
            }

            // The creation operation code of the child's type decides both inserts and moves: the
            // parent's type and code have to allow creating that type.
            string CreateOperationCode = MShGnOperationsRegistrar.GetCreateOperationCode(GnType.Value);

            if (!TypeRules.IsOperationAllowed(ParentType, GnParentCode, CreateOperationCode))
            {
                AddValidationError("Для объекта типа '" + ParentType.ToString() + "' с кодом '" + GnParentCode +
                                   "' не разрешено размещение подчиненного объекта типа '" + GnType.Value.ToString() + "'.");
                return Err;
            }

            // A BeforeGnCode has to be an active child of the same parent and not the object
            // itself; blank means appending at the end.
            if (!string.IsNullOrWhiteSpace(BeforeGnCode))
            {
                if (!string.IsNullOrWhiteSpace(GnCode) && string.Equals(BeforeGnCode, GnCode, StringComparison.OrdinalIgnoreCase))
                {
                    AddValidationError("Объект нельзя вставить перед самим собой.");
                    return Err;
                }

                MShDicValue BeforeValue = FindActiveValue(BeforeGnCode);

                if (BeforeValue == null || BeforeValue.HierLinks == null || BeforeValue.HierLinks.Length == 0 ||
                    !string.Equals(BeforeValue.HierLinks[0].Item2, GnParentCode, StringComparison.OrdinalIgnoreCase))
                {
                    AddValidationError("Объект '" + BeforeGnCode + "', перед которым выполняется вставка, не является дочерним объектом родителя '" + GnParentCode + "'.");
                    return Err;
                }
            }

            return Err;
        }

        /// <summary>
        /// Создает локальный новый Gn-объект с временным кодом.
        /// </summary>
        /// <param name="GnTypes">Тип создаваемого Gn-объекта.</param>
        /// <param name="Err">Ошибка создания; код 0 означает успешное создание.</param>
        /// <param name="GnParent">Код родительского Gn-объекта.</param>
        /// <returns>Локальный MShDicValue либо null, если создание выполнить нельзя.</returns>
        public MShDicValue GnValueCreate(MSHGnTypes GnTypes, out MShError Err, string GnParent = null)
        {
            // Default parents: workbooks go under Settings.ModelCode, user dictionaries and
            // aliases under Settings.DictionaryCode, and table data under
            // Settings.GnTableDataGroupCode; any other type keeps the parent it was given.
            Err = new MShError();

            //Родитель по умолчанию для объектов, которые создаются в корень
            if (GnParent == null && (GnTypes == MSHGnTypes.Workbook || GnTypes == MSHGnTypes.WorkbookWithDic))
                GnParent = ElveBex.Properties.Settings.Default.ModelCode;
            else
            if (GnParent == null && (GnTypes == MSHGnTypes.UserDictionary || GnTypes == MSHGnTypes.UserDictionaryAlias))
            GnParent = Settings.Default.DictionaryCode;
                else
                    if (GnParent == null && GnTypes == MSHGnTypes.TableData)
                        GnParent = Settings.Default.GnTableDataGroupCode;

            // Validates as an insert with no object code, so a null parent or a parent type that
            // may not hold the new type stops creation here with code 8010.
            MShError CreateValidationError = GnHierarchyValidate(
                GnTypes,
                null,
                GnParent,
                null,
                false,
                false);

            if (CreateValidationError != null && CreateValidationError.ErrCode != 0)
            {
                Err = CreateValidationError;
                return null;
            }

            // The new code comes from the add-in's temporary sequence and is replaced by a stored
            // code at the next save through GnMapping.
            long GnCode = Globals.ThisAddIn.GetTemporySequenceForObject();
            String GnCode_str = GnCode.ToString();

            if (GnParent != null)
            {
                // LastLoadedTime is set to now, so the load routines treat the new object as
                // already loaded and do not fetch it.
                MShDicValue DicValue = new MShDicValue(FModel)
                {
                    ValCode = GnCode_str,
                    LastLoadedTime = DateTime.Now
                };

                // The type goes into AttrVals[2] as Int16 and the formula identifier into
                // AttrVals[3] as "Idnt_" plus the code, so temporary code 57 gives "Idnt_57".
                DicValue.AttrVals[2] = System.Convert.ToInt16(GnTypes);
                DicValue.AttrVals[3] = "Idnt_" + GnCode_str;

                // Placed under the parent with a sort number 10 above the largest in the whole
                // register: with a maximum of 340 the new object gets 350.
                DicValue.HierLinks[0] = (true, GnParent, GetGnNewSortNumber());
                DicValue.State = Convert.ToInt16(MSHState.StatusNew);

                MShDictionaryStructureSnapshot StructureSnapshot = null;
                (MShSheet Sheet, int GnId) ParSheet;

                if (GnTypes == MSHGnTypes.UserDictionary)
                {
                    // A new user dictionary sets its ObjFieldType attribute (AttrVals[13]) to
                    // TEXT, starts with no configured tables, and registers an empty, loaded
                    // MShDictionary under the temporary code.
                    DicValue.AttrVals[13] = "TEXT";
                    DicValue.IsTablesConfigured = false;
                    FModel.Model.Dictionaries[GnCode_str] = new MShDictionary()
                    {
                        ObjCode = GnCode_str,
                        IsLoaded = true,
                        IsStructureDescriptionPrepared = true
                    };
                }
                else
                    if (GnTypes == MSHGnTypes.DicAttribute || GnTypes == MSHGnTypes.UserHierarchy)
                {
                    // For an attribute or hierarchy the owning dictionary's structure is captured
                    // before SyncMShObjectAttributeHierarchy adds the new entry, so a failure
                    // below can undo it.
                    DicValue.AttrVals[13] = "TEXT";

                    StructureSnapshot = CaptureDictionaryStructureSnapshot(DicValue);
                    SyncMShObjectAttributeHierarchy(DicValue);
                }
                else
                    if ((GnTypes == MSHGnTypes.Area && FModel.Sheets.TryGetValue(FModel.Model.GetGnIdntByCode(GnParent), out ParSheet)) ||
                    ( GnTypes == MSHGnTypes.TableData && FModel.Sheets.TryGetValue(FModel.Model.GetGnIdntByCode(Settings.Default.GnTableDataGroupCode), out ParSheet)))
                {
                    // An area joins the sheet registered under its parent's formula identifier,
                    // and table data joins the shared table-data sheet; if that sheet is not in
                    // FModel.Sheets, no area is set up.
                    string MeasuresCode = Settings.Default.MeasuresCode;
                    MShArea MShAreaDim = DicValue.Area.Item1;
                    // The new area gets the measures dictionary on its X axis, filtered to the
                    // measures whose area code equals this area's code, shown by the loader's
                    // default field.
                    MShAreaDim.AxisX.Dics.Add(new DicSelFrm
                    {
                        Selection = new MShSelection(MeasuresCode, //Добавляем в область на ось Х реальный справочник показателей
                                                     new SelectionRule
                                                     {
                                                         Action = "TO",
                                                         OperationType = "EXPRESSION",
                                                         FltrExpression =
                                                            new MShFilterExpression()
                                                            {
                                                                ExprType = 0,
                                                                OperationID = "IDENTICAL",
                                                                ExprArg = new List<MShFilterExpression>
                                                                {
                                                                    new MShFilterExpression(){ExprType = 2, DicCode = MeasuresCode, DimValParInd = 1002, AttrHierCode = "MEASURES_AreaCode"},
                                                                    new MShFilterExpression(){ExprType = 1, Value = MShAreaDim.ObjCode, ValType = "TEXT"}
                                                                }
                                                            }
                                                     }) { FinSort = 9 },
                        DicFormat = new MShArDicFormat() { DicFields = { new MShDicField() } }
                    });
                    MShAreaDim.AxisX.MeasIndSet(); // as the loader does: the measures' place on the axis, read by the preview and the save

                    // AttrVals[10], the objects JSON attribute, holds the serialized brief
                    // description of the new area.
                    DicValue.AttrVals[10] = JsonConvert.SerializeObject(new MShAreaBriefInfo(FModel.Model, MShAreaDim));

                    // Table data keeps a direct reference to its area.
                    if (GnTypes == MSHGnTypes.TableData)
                        DicValue.TableDataArea = MShAreaDim;

                    ParSheet.Sheet.Areas.Add(MShAreaDim);

                }
                else
                    if (GnTypes == MSHGnTypes.Worksheet || GnTypes == MSHGnTypes.WorksheetWithDic)
                    FModel.Sheets[DicValue.GetGnIdnt()] = (DicValue.Sheet, -1);

                // The object joins Values before the table description runs, because a new user
                // dictionary's property sync looks its Gn object up in Values and fails with code
                // 8002 otherwise.
                Values.Add(DicValue);

                MShError StructurePrepareError = RunDicTableSetDescriptionIfNeed(
                    DicValue,
                    null,
                    false);

                if (StructurePrepareError != null && StructurePrepareError.ErrCode != 0)
                {
                    // On failure the object is removed again, by position when it is still last
                    // and otherwise by reference. A dictionary registered above is unregistered,
                    // the structure snapshot is restored for other types (a null snapshot does
                    // nothing), and the flags for the temporary code are cleared.
                    if (Values.Count > 0 && ReferenceEquals(Values[Values.Count - 1], DicValue))
                    {
                        Values.RemoveAt(Values.Count - 1);
                    }
                    else
                    {
                        Values.Remove(DicValue);
                    }

                    if (GnTypes == MSHGnTypes.UserDictionary)
                    {
                        FModel.Model.Dictionaries.Remove(GnCode_str);
                    }
                    else
                    {
                        RestoreDictionaryStructureSnapshot(StructureSnapshot);
                    }

                    if (UpdateStatuses != null)
                    {
                        UpdateStatuses.GnUpdateStatusesClear(GnCode_str);
                    }

                    Err = StructurePrepareError;
                    return null;
                }

                return DicValue;
            }

            // Code 8001 with a null object when no parent is set.
            Err.ErrCode = 8001;
            Err.ErrMessage = "Для этоготипа должен быть указан родительский объект";

            return null;
        }


        /// <summary>
        /// Рекурсивно помечает объект и все его дочерние объекты модели General как удаленные
        /// </summary>
        /// <param name="GnCode"></param>
        /// <returns></returns>
        public List<MShDicValue> GnValueDeleteCascade(string GnCode, out MShError Err, bool IsCancel = false)
        {
            // DictTypeState collects clones of every deleted object, taken before its state
            // changes, children before their parent.
            Err = new MShError();
            List<MShDicValue> DictTypeState = new List<MShDicValue>();
            List<MShDicValue> ChildGns;

            int CurrGn, GnID;

            // A null code returns an empty list with code 0; an unknown code returns code 8002.
            if (GnCode != null)
            {
                MShDicValue deletingValue = Values.Find(v => v.ValCode.Equals(GnCode));
                String ParCode;

                if (deletingValue != null)
                {
                    // Active children are those whose GetGnParent equals the code exactly. Each is
                    // deleted first by recursion, and the first error stops the remaining children
                    // and leaves the object itself unchanged.
                    ChildGns = Values.Where(w => w.State != (int)MSHState.StatusDeleted && GnCode.Equals(w.GetGnParent())).ToList();

                    for (int i1 = 0; Err.ErrCode == 0 && i1 < ChildGns.Count; i1++)
                    {
                        DictTypeState.AddRange(GnValueDeleteCascade(ChildGns[i1].ValCode, out Err, IsCancel));
                    }

                    if (Err.ErrCode == 0)
                    {
                        // The clone is taken before any change, so it holds the object as it was
                        // just before deletion.
                        DictTypeState.Add(deletingValue.Clone());
                        CurrGn = Values.FindIndex(v => v.ValCode.Equals(GnCode));

                        MShSheet DeletingObjSheet = null;
                        (MShSheet Sheet, int GnId) CurrSheet;

                        // An attribute or hierarchy is removed from its dictionary's AttrList or
                        // HierList, and its position from every value's arrays.
                        if (Convert.ToInt16(deletingValue.AttrVals[2]) == Convert.ToInt16(MSHGnTypes.DicAttribute) ||
                            Convert.ToInt16(deletingValue.AttrVals[2]) == Convert.ToInt16(MSHGnTypes.UserHierarchy))
                        {
                            SyncMShObjectAttributeHierarchy(deletingValue, -1, true);
                        }

                        ParCode = deletingValue.GetGnParent();
                        MSHGnTypes Type = (MSHGnTypes)deletingValue.GetGnType();

                        // An area leaves its sheet's area list, and every measure whose area code
                        // equals it is marked deleted; table data is removed from the shared
                        // table-data sheet in the same way.
                        if (Type == MSHGnTypes.Area && FModel.Sheets.TryGetValue(FModel.Model.GetGnIdntByCode(ParCode), out CurrSheet))
                        {
                            DeletingObjSheet = CurrSheet.Sheet;

                            if ((GnID = DeletingObjSheet.Areas.FindIndex(x => x.ObjCode.Equals(deletingValue.ValCode))) >= 0)
                            {
                                DeletingObjSheet.Areas.RemoveAt(GnID);
                            }

                            foreach (MShDicValue mes in FModel.Model.Measures.Values)
                                if (deletingValue.ValCode.Equals(mes.GetMeasAreaCode()))
                                    mes.State = Convert.ToInt16(MSHState.StatusDeleted);

                        }
                        else
                        if (Type == MSHGnTypes.TableData && FModel.Sheets.TryGetValue(FModel.Model.GetGnIdntByCode(Settings.Default.GnTableDataGroupCode), out CurrSheet))
                        {
                            DeletingObjSheet = CurrSheet.Sheet;

                            if ((GnID = DeletingObjSheet.Areas.FindIndex(x => x.ObjCode.Equals(deletingValue.ValCode))) >= 0)
                            {
                                DeletingObjSheet.Areas.RemoveAt(GnID);
                            }

                            foreach (MShDicValue mes in FModel.Model.Measures.Values)
                                if (deletingValue.ValCode.Equals(mes.GetMeasAreaCode()))
                                    mes.State = Convert.ToInt16(MSHState.StatusDeleted);

                        }

                        // IsCancel removes the object from Values; otherwise it stays, marked
                        // deleted, for the next save to clean up.
                        if (IsCancel)
                            Values.RemoveAt(CurrGn);
                        else if (CurrGn >= 0)
                            Values[CurrGn].State = Convert.ToInt16(MSHState.StatusDeleted);
                    }
                }
                else
                {
                    Err.ErrCode = 8002;
                    Err.ErrMessage = "Объект по коду '" + GnCode + "' не найден";
                }
            }

            return DictTypeState;
        }

        public MShError GnValueDelete(string GnCode, bool IsCancel = false)
        {
            // Single-object form of the cascade delete: children are left as they are and no
            // clones are returned.
            MShError Err = new MShError();

            int CurrGn = Values.FindIndex(v => v.ValCode.Equals(GnCode));
            String ParCode;

            if (CurrGn >= 0)
            {
                MShDicValue deletingValue = Values[CurrGn];

                if (Convert.ToInt16(deletingValue.AttrVals[2]) == Convert.ToInt16(MSHGnTypes.DicAttribute) ||
                        Convert.ToInt16(deletingValue.AttrVals[2]) == Convert.ToInt16(MSHGnTypes.UserHierarchy))
                {
                    SyncMShObjectAttributeHierarchy(deletingValue, -1, true);
                }

                MShSheet DeletingObjSheet = null;
                (MShSheet Sheet, int GnId) CurrSheet;

                ParCode = deletingValue.GetGnParent();
                MSHGnTypes Type = (MSHGnTypes)deletingValue.GetGnType();

                // A user dictionary is removed from Model.Dictionaries at once; areas and table
                // data leave their sheet and mark their measures deleted as in the cascade.
                if (Type == MSHGnTypes.UserDictionary)
                    FModel.Model.Dictionaries.Remove(GnCode);
                else
                if (Type == MSHGnTypes.Area && FModel.Sheets.TryGetValue(FModel.Model.GetGnIdntByCode(ParCode), out CurrSheet))
                {
                    DeletingObjSheet = CurrSheet.Sheet;

                    int GnID;
                    if ((GnID = DeletingObjSheet.Areas.FindIndex(x => x.ObjCode.Equals(deletingValue.ValCode))) >= 0)
                    {
                        DeletingObjSheet.Areas.RemoveAt(GnID);
                    }

                    foreach (MShDicValue mes in FModel.Model.Measures.Values)
                        if (deletingValue.ValCode.Equals(mes.GetMeasAreaCode()))
                            mes.State = Convert.ToInt16(MSHState.StatusDeleted);

                }
                else
                if (Type == MSHGnTypes.TableData && FModel.Sheets.TryGetValue(FModel.Model.GetGnIdntByCode(Settings.Default.GnTableDataGroupCode), out CurrSheet))
                {
                    DeletingObjSheet = CurrSheet.Sheet;

                    int GnID;
                    if ((GnID = DeletingObjSheet.Areas.FindIndex(x => x.ObjCode.Equals(deletingValue.ValCode))) >= 0)
                    {
                        DeletingObjSheet.Areas.RemoveAt(GnID);
                    }

                    foreach (MShDicValue mes in FModel.Model.Measures.Values)
                        if (deletingValue.ValCode.Equals(mes.GetMeasAreaCode()))
                            mes.State = Convert.ToInt16(MSHState.StatusDeleted);

                }

                // IsCancel removes the object from Values; otherwise it stays, marked deleted.
                if (IsCancel)
                    Values.RemoveAt(CurrGn);
                else if (CurrGn >= 0)
                    Values[CurrGn].State = Convert.ToInt16(MSHState.StatusDeleted);
            }
            else
            {
                Err.ErrCode = 8002;
                Err.ErrMessage = "Объект по коду '" + GnCode + "' не найден";
            }

            return Err;
        }


        /// <summary>
        /// Изменение описания объекта модели - во временное значение, без сохранения в БД
        /// </summary>
        /// <param name="Obj">Параметры, которые необходимо записать в обрабатываемый объект</param>
        /// <param name="ObjectUpdates">Список объектов, подлежащих обновлению по ссылкам</param>
        /// <returns></returns>
        public MShError GnValueEditDescription(MShObject Obj, out List<MShDicValue> ObjectUpdates, int OldState = -1)
        {
            MShError Err = new MShError();
            ObjectUpdates = new List<MShDicValue>();


            // Finds the object by exact code; code 8002 when there is none.
            int GnID = Values.FindIndex(x => x.ValCode.Equals(Obj.ObjCode));

            if (GnID >= 0)
            {

                MShDicValue gnValue = Values[GnID];
                // A clone and a structure snapshot are taken before anything changes, so a failed
                // table description can restore both.
                MShDicValue previousGnValue = gnValue.Clone();
                previousGnValue.IsTablesConfigured = gnValue.IsTablesConfigured;
                MShDictionaryStructureSnapshot StructureSnapshot =
                    CaptureDictionaryStructureSnapshot(gnValue);
                // The formula identifier and dictionary code are read before Obj is applied, to
                // detect what the edit changed.
                String ID_Obj = gnValue.GetGnIdnt();
                String PrevCodeDic = gnValue.GetGnDicCode();
                // Assigning Object applies the new description to the Gn value.
                gnValue.Object = Obj;

                String NewID_Obj = gnValue.GetGnIdnt();
                // ObjectUpdates starts with the edited object; areas whose brief info changes are
                // appended below.
                ObjectUpdates.Add(gnValue);

                //Перенос листа на новый идентификатор объекта
                if (ID_Obj != null && NewID_Obj != null && !ID_Obj.Equals(NewID_Obj))
                {
                    // When the formula identifier changed, a sheet registered in
                    // RepositoryDev.Sheets under the old identifier is moved to the new key.
                    if (Globals.ThisAddIn.RepositoryDev.Sheets.TryGetValue(ID_Obj, out (MShSheet Sheet, int GnId) Sheet))
                    {
                        Globals.ThisAddIn.RepositoryDev.Sheets[NewID_Obj] = Sheet;
                        Globals.ThisAddIn.RepositoryDev.Sheets.Remove(ID_Obj);
                    }
                }

                //При изменении справочника обновляем сведения об областях листов
                if (((PrevCodeDic == null && gnValue.GetGnDicCode() != null) ||
                    (PrevCodeDic != null && !PrevCodeDic.Equals(gnValue.GetGnDicCode()))) &&
                    (gnValue.GetGnType() == Convert.ToInt16(MSHGnTypes.WorksheetWithDic) ||
                    gnValue.GetGnType() == Convert.ToInt16(MSHGnTypes.WorkbookWithDic)))
                {
                    // Runs only for workbooks and sheets with a dictionary whose dictionary code
                    // changed, including a change from null to a code.
                    String WbCode = null;
                    List<(string,string)> sheets = new List<(string, string)>(); //Листы + справочники для областей

                    // For a workbook, the workbook's dictionary is paired with each of its active
                    // WorksheetWithDic children and that child's own dictionary.
                    if (gnValue.GetGnType() == Convert.ToInt16(MSHGnTypes.WorkbookWithDic))
                    {
                        WbCode = gnValue.GetGnDicCode();

                        sheets = Values.Where(w => w.State != Convert.ToInt16(MSHState.StatusDeleted) &&
                                                           w.GetGnType() == Convert.ToInt16(MSHGnTypes.WorksheetWithDic) &&
                                                           gnValue.ValCode.Equals(w.GetGnParent()))
                        .Select(s => (s.ValCode, s.GetGnDicCode())).ToList();
                    }
                    else
                    {
                        // For a sheet, the workbook's dictionary is read from its parent in
                        // RepositoryDev's model and paired with the sheet's own code and
                        // dictionary.
                        WbCode = Globals.ThisAddIn.RepositoryDev.Model.GetGnByCode(gnValue.GetGnParent()).GetGnDicCode();
                        sheets = new List<(string, string)>() { (gnValue.ValCode, gnValue.GetGnDicCode()) };
                    }

                    foreach ((string, string) shtcode in sheets) //По всем листам
                    {
                        // Each active area on those sheets gets its brief info updated with the
                        // sheet and workbook dictionaries, written back, and added to
                        // ObjectUpdates.
                        var areas = Values.Where(w => w.State != Convert.ToInt16(MSHState.StatusDeleted) &&
                                                                   w.GetGnType() == Convert.ToInt16(MSHGnTypes.Area) &&
                                                                   shtcode.Item1.Equals(w.GetGnParent()))
                                                                   .Select(s => s).ToList();

                        foreach (var area in areas)
                        {
                            MShAreaBriefInfo info = area.AreaBriefInfo;
                            info.ZenviVoAreaBriefInfo_SetWrkBkShtDictionary(shtcode.Item2, WbCode);
                            area.AreaBriefInfo = info;

                            ObjectUpdates.Add(area);
                        }
                    }
                }

                //Синхронизация структуры справочника
                if (Convert.ToInt16(gnValue.AttrVals[2]) == Convert.ToInt16(MSHGnTypes.DicAttribute) ||
                        Convert.ToInt16(gnValue.AttrVals[2]) == Convert.ToInt16(MSHGnTypes.UserHierarchy))
                {
                    // For an attribute or hierarchy, the dictionary structure follows the edited
                    // properties.
                    SyncMShObjectAttributeHierarchy(gnValue);
                }

                // An OldState of 0 or above restores that state and runs the description as a
                // rollback; otherwise edition states 1 and 2 are set.
                if (OldState >= 0)
                    gnValue.State = OldState;
                else
                {
                    gnValue.SetEditionState(1);
                    gnValue.SetEditionState(2);
                }

                MShError StructurePrepareError = RunDicTableSetDescriptionIfNeed(
                    gnValue,
                    ID_Obj,
                    OldState >= 0);

                if (StructurePrepareError != null && StructurePrepareError.ErrCode != 0)
                {
                    // On failure the dictionary structure and then the object's contents return to
                    // the captured state, and the helper's error is returned.
                    RestoreDictionaryStructureSnapshot(StructureSnapshot);
                    previousGnValue.Copy(gnValue);
                    gnValue.IsTablesConfigured = previousGnValue.IsTablesConfigured;
                    Err = StructurePrepareError;
                    return Err;
                }
            }
            else
            {
                Err.ErrCode = 8002;
                Err.ErrMessage = "Объект по коду '" + Obj.ObjCode + "' не найден";
            }


            return Err;
        }

        /// <summary>
        /// Временно записывает в объект параметры атрибута или иерархии.
        /// </summary>
        /// <param name="Obj">Параметры атрибута или иерархии</param>
        /// <returns></returns>
        public MShError GnValueEditProperties(MShObjectAttributeHierarchy Obj, int OldState = -1)
        {
            MShError Err = new MShError();

            // Code 8003 when no properties or no code are given, 8002 when no object has that
            // code.
            if (Obj == null || string.IsNullOrWhiteSpace(Obj.ObjCode))
            {
                Err.ErrCode = 8003;
                Err.ErrMessage = "Не заданы свойства объекта для редактирования.";
                return Err;
            }

            int GnID = Values.FindIndex(x => x.ValCode.Equals(Obj.ObjCode));

            if (GnID < 0)
            {
                Err.ErrCode = 8002;
                Err.ErrMessage = "Объект по коду '" + Obj.ObjCode + "' не найден";
                return Err;
            }

            MShDicValue gnValue = Values[GnID];

            // Сохраняем исходное состояние Gn и словаря, чтобы откатить изменение,
            // если генератор представления не подготовил новую структуру.
            MShDicValue previousGnValue = gnValue.Clone();
            previousGnValue.IsTablesConfigured = gnValue.IsTablesConfigured;
            MShDictionaryStructureSnapshot StructureSnapshot =
                CaptureDictionaryStructureSnapshot(gnValue);

            // The attribute or hierarchy parameters are applied to the Gn value and, for those two
            // types, pushed into the dictionary's structure.
            gnValue.ObjectAttributeHierarchy = Obj;

            if (Convert.ToInt16(gnValue.AttrVals[2]) == Convert.ToInt16(MSHGnTypes.DicAttribute) ||
                    Convert.ToInt16(gnValue.AttrVals[2]) == Convert.ToInt16(MSHGnTypes.UserHierarchy))
            {
                SyncMShObjectAttributeHierarchy(gnValue);
            }

            // Sets only edition state 2 unless an OldState is given, which also makes the
            // description run as a rollback.
            if (OldState >= 0)
                gnValue.State = OldState;
            else
                gnValue.SetEditionState(2);

            MShError StructurePrepareError = RunDicTableSetDescriptionIfNeed(
                gnValue,
                null,
                OldState >= 0);

            if (StructurePrepareError != null && StructurePrepareError.ErrCode != 0)
            {
                // On failure the structure and the object's contents are restored as in the
                // description edit.
                RestoreDictionaryStructureSnapshot(StructureSnapshot);
                previousGnValue.Copy(gnValue);
                gnValue.IsTablesConfigured = previousGnValue.IsTablesConfigured;
                return StructurePrepareError;
            }

            return Err;
        }

        /// <summary> 
        /// Временно записывает в объект параметры листа. 
        /// </summary>
        /// <param name="Obj"> Параметры листа.</param>
        /// <returns></returns>
        public MShError GnValueEditSheetProperties(MShSheet Obj, int OldState = -1)
        {
            MShError Err = new MShError();

            if (Obj == null || string.IsNullOrWhiteSpace(Obj.ObjCode))
            {
                Err.ErrCode = 8003;
                Err.ErrMessage = "Не заданы свойства листа для редактирования.";
                return Err;
            }

            int GnID = Values.FindIndex(x => x.ValCode.Equals(Obj.ObjCode));

            if (GnID >= 0)
            {
                MShDicValue gnValue = Values[GnID];

                // Applies the sheet parameters; no structure or description work follows, and no
                // snapshot is taken.
                gnValue.SheetProperties = Obj;

                // An OldState of 0 or above is written back as it is; otherwise edition state 2 is
                // set.
                if (OldState >= 0)
                    gnValue.State = OldState;
                else
                    gnValue.SetEditionState(2);
            }
            else
            {
                Err.ErrCode = 8002;
                Err.ErrMessage = "Объект по коду '" + Obj.ObjCode + "' не найден";
            }

            return Err;
        }

        /// <summary> 
        /// Временно записывает в объект параметры действия. 
        /// </summary>
        /// <param name="Obj"> Параметры действия.</param>
        /// <returns></returns>
        public MShError GnValueEditTaskActionProperties(MshTaskAction Obj, int OldState = -1)
        {
            MShError Err = new MShError();

            if (Obj == null || string.IsNullOrWhiteSpace(Obj.ObjCode))
            {
                Err.ErrCode = 8003;
                Err.ErrMessage = "Не заданы свойства действия для редактирования.";
                return Err;
            }

            int GnID = Values.FindIndex(x => x.ValCode.Equals(Obj.ObjCode));

            if (GnID >= 0)
            {
                MShDicValue gnValue = Values[GnID];

                // Applies the action parameters and marks the object the same way as the sheet
                // edit.
                gnValue.TaskAction = Obj;

                if (OldState >= 0)
                    gnValue.State = OldState;
                else
                    gnValue.SetEditionState(2);
            }
            else
            {
                Err.ErrCode = 8002;
                Err.ErrMessage = "Объект по коду '" + Obj.ObjCode + "' не найден";
            }

            return Err;
        }


        /// <summary> 
        /// Временно записывает в объект параметры, описывающие профиль копирования диапазона мер. 
        /// </summary>
        /// <param name="ObjCode">код обрабатываемого объекта</param>
        /// <param name="Obj"> Профиль копирования.</param>
        /// <returns></returns>
        public MShError GnValueEditMeasCopyProperties(string ObjCode, MshMeasCopy Obj, int OldState = -1)
        {
            MShError Err = new MShError();

            if (string.IsNullOrWhiteSpace(ObjCode))
            {
                Err.ErrCode = 8003;
                Err.ErrMessage = "Не задан код объекта для редактирования профиля копирования.";
                return Err;
            }

            int GnID = Values.FindIndex(x => x.ValCode.Equals(ObjCode));

            if (GnID >= 0)
            {

                MShDicValue gnValue = Values[GnID];

                // Stores the copy profile on the object; a null profile is passed through
                // unchanged.
                gnValue.MeasCopy = Obj;

                if (OldState >= 0)
                    gnValue.State = OldState;
                else
                    gnValue.SetEditionState(2);
            }
            else
            {
                Err.ErrCode = 8002;
                Err.ErrMessage = "Объект по коду '" + ObjCode + "' не найден";
            }

            return Err;
        }

        /// <summary>
        /// Временно записывает в объект отбор.
        /// </summary>
        /// <param name="ObjCode">код обрабатываемого объекта</param>
        /// <param name="Sel">Отбор; null очищает отбор</param>
        /// <returns></returns>
        public MShError GnValueEditSelection(string ObjCode, MShSelection Sel, int OldState = -1)
        {
            MShError Err = new MShError();

            if (string.IsNullOrWhiteSpace(ObjCode))
            {
                Err.ErrCode = 8003;
                Err.ErrMessage = "Не задан код объекта для определения отбора.";
                return Err;
            }

            int GnID = Values.FindIndex(x => x.ValCode.Equals(ObjCode));

            if (GnID >= 0)
            {
                MShDicValue gnValue = Values[GnID];

                // A null selection clears AttrVals[5], the other parameters attribute; otherwise a
                // clone of the selection is stored through GnSelection.
                if (Sel == null)
                    gnValue.AttrVals[5] = null;
                else
                    gnValue.GnSelection = Sel.Clone();

                if (OldState >= 0)
                    gnValue.State = OldState;
                else
                    gnValue.SetEditionState(2);
            }
            else
            {
                Err.ErrCode = 8002;
                Err.ErrMessage = "Объект по коду '" + ObjCode + "' не найден";
            }

            return Err;
        }

        /// <summary>
        /// Функция изменяет статус редактирования объекта с присвоением нового состояния State
        /// </summary>
        /// <param name="ObjCode">код объекта модели, для которого нужно установить новый статус</param>
        /// <param name="State">Внутренний статус объекта</param>
        /// <returns></returns>
        public MShError GnValueSetState(string ObjCode, int State)
        {
            MShError Err = new MShError();
            int GnID = Values.FindIndex(x => x.ValCode.Equals(ObjCode));

            if (GnID >= 0)
            {
                // Writes State directly, with no check of the value and no flags set; code 8002
                // when no object has that exact code.
                Values[GnID].State = State;
            }
            else
            {
                Err.ErrCode = 8002;
                Err.ErrMessage = "Объект по коду '" + ObjCode + "' не найден";
            }

            return Err;
        }

        public List<(string, string, int, string)> GetAreasInfo(string GnCode)
        {
            // For each child of GnCode, returns its formula identifier, its short name, the number
            // of active measures whose area code (AttrVals[2]) equals the child's code, and its
            // dimension dictionaries' names joined by "; ". A null code gives an empty list.
            List<(string Code, string Name, int MeasuresCount, string Dictionaries)> Info = new List<(string Code, string Name, int MeasuresCount, string Dictionaries)>();

            if (GnCode != null)
            {
                MShSelection CurrSelection = new MShSelection(this.ObjCode,
                        new SelectionRule
                        {
                            Action = "TO",
                            OperationType = "CHILDS",
                            IsIcl = false,
                            HierCode = "MShGenHier",
                            Values = new List<string> { GnCode }
                        });

                CurrSelection.limit(FModel, true);

                MShDicValue AreaDV;
                MShDictionary Dic;
                int Count;
                List<string> dics;

                for (int ind = 0; ind < CurrSelection.Status.Count; ind++)
                {
                    AreaDV = Values[CurrSelection.Status[ind].Item1];
                    Count = FModel.Model.Measures.Values.Count(m => m.State != Convert.ToInt16(MSHState.StatusDeleted) && AreaDV.ValCode.Equals(Convert.ToString(m.AttrVals[2])));
                    dics = FModel.Model.GetDimListAreaGn(AreaDV);

                    // Children for which GetDimListAreaGn returns null are left out; a dimension
                    // code with no registered dictionary contributes an empty name.
                    if (dics != null)
                        Info.Add((AreaDV.GetGnIdnt(), AreaDV.GetShortName(), Count, string.Join("; ", dics.Select(s => FModel.Model.Dictionaries.TryGetValue(s, out Dic) ? Dic.ObjName : null).ToList())));
                }
            }

            return Info;
        }

        public List<(MShDicValue,MShDicValue)> GetWorkBooks()
        {
            // Pairs each active workbook with null. A workbook with a dictionary is paired with
            // each value its stored selection picks from that dictionary, or with null when the
            // selection or its dictionary is not available.
            List<(MShDicValue, MShDicValue)> res = new List<(MShDicValue, MShDicValue)>();

            foreach (MShDicValue v in Values)
            {
                if (v.State != Convert.ToInt16(MSHState.StatusDeleted))
                {
                    if (v.GetGnType() == Convert.ToInt16(MSHGnTypes.Workbook))
                        res.Add((v, null));
                    else
                        if ((MSHGnTypes)v.GetGnType() == MSHGnTypes.WorkbookWithDic)
                    {
                            MShSelection CurrSelection = v.GnSelection;

                            MShDictionary Dic;
                            if (CurrSelection != null && CurrSelection.DicCode != null && FModel.Model.Dictionaries.TryGetValue(CurrSelection.DicCode, out Dic))
                            {
                                // limit runs on the stored selection itself, so its Status changes
                                // as a side effect.
                                CurrSelection.limit(FModel, true);

                                for (int i = 0; i < CurrSelection.Status.Count; i++)
                                    res.Add((v, Dic.Values[CurrSelection.Status[i].Item1]));
                            }
                            else
                                res.Add((v, null));
                    }
                }
            }
            return res;
        }

        public void SyncMShObjectAttributeHierarchy(string GnCode, int Id = -1, bool IsDelete = false)
        {
            // Resolves the object by exact code and does nothing when it is not found.
            int GnID = Values.FindIndex(v => v.ValCode.Equals(GnCode));

            if (GnID < 0)
                return;

            SyncMShObjectAttributeHierarchy(Values[GnID], Id, IsDelete);
        }

        public void SyncMShObjectAttributeHierarchy(MShDicValue AHGn, int Id = -1, bool IsDelete = false)
        {
            // Keeps a dictionary's AttrList or HierList and every value's AttrVals or HierLinks in
            // the same order and length, so that index i in a value matches entry i in the list.
            if (AHGn == null || AHGn.HierLinks == null || AHGn.HierLinks.Length == 0)
                return;

            string DicCode = AHGn.HierLinks[0].Item2;

            // Nothing happens without an owning dictionary code or a registered dictionary; null
            // lists on the dictionary are created empty first.
            if (string.IsNullOrWhiteSpace(DicCode) ||
                FModel == null ||
                FModel.Model == null ||
                FModel.Model.Dictionaries == null)
            {
                return;
            }

            MShDictionary Dic;

            if (!FModel.Model.Dictionaries.TryGetValue(DicCode, out Dic) || Dic == null)
            {
                return;
            }

            if (Dic.AttrList == null)
                Dic.AttrList = new List<MShObjectAttributeHierarchy>();

            if (Dic.HierList == null)
                Dic.HierList = new List<MShObjectAttributeHierarchy>();

            if (Dic.Values == null)
                Dic.Values = new List<MShDicValue>();

            int GnType = AHGn.GetGnType();

            if (GnType == (int)MSHGnTypes.DicAttribute)
            {
                int AttrIndex = Dic.AttrList.FindIndex(a =>
                    a != null &&
                    a.ObjCode != null &&
                    a.ObjCode.Equals(AHGn.ValCode));

                // Deleting an attribute removes the same position from every value, after padding
                // short arrays with null to the list length, then removes the list entry, shifts
                // the table fields and refreshes the description field.
                if (IsDelete)
                {
                    if (AttrIndex >= 0)
                    {
                        foreach (MShDicValue d in Dic.Values)
                        {
                            if (d == null)
                                continue;

                            d.AttrVals = RemoveArrayElement(
                                ResizeArray(d.AttrVals, Dic.AttrList.Count, null),
                                AttrIndex);
                        }

                        Dic.AttrList.RemoveAt(AttrIndex);
                        SyncDicTableFieldsAfterAttributeDelete(Dic, AttrIndex);
                        RefreshDictionaryDescriptionField(Dic);
                    }
                }
                else
                {
                    MShObjectAttributeHierarchy AttrInfo = AHGn.ObjectAttributeHierarchy;

                    // A new attribute is appended to AttrList, and a null column to every value,
                    // each value first padded or cut to the old length.
                    if (AttrIndex < 0)
                    {
                        Dic.AttrList.Add(AttrInfo);

                        foreach (MShDicValue d in Dic.Values)
                        {
                            if (d == null)
                                continue;

                            d.AttrVals = AppendArrayElement(
                                ResizeArray(d.AttrVals, Dic.AttrList.Count - 1, null),
                                null);
                        }

                        RefreshDictionaryDescriptionField(Dic);
                    }
                    else
                    {
                        // An existing attribute moves to Id, clamped to the list, and Id -1 keeps
                        // its place. AttrList [a, b, c, d] with c moved to 0 becomes [c, a, b, d],
                        // every value's AttrVals moves the same way, and table field indexes 0, 1,
                        // 2, 3 become 1, 2, 0, 3.
                        int NewAttrIndex = NormalizeStructureMoveIndex(Id, AttrIndex, Dic.AttrList.Count);

                        if (NewAttrIndex != AttrIndex)
                        {
                            foreach (MShDicValue d in Dic.Values)
                            {
                                if (d == null)
                                    continue;

                                d.AttrVals = MoveArrayElement(
                                    ResizeArray(d.AttrVals, Dic.AttrList.Count, null),
                                    AttrIndex,
                                    NewAttrIndex);
                            }

                            MoveListElement(Dic.AttrList, AttrIndex, NewAttrIndex);
                            SyncDicTableFieldsAfterAttributeMove(Dic, AttrIndex, NewAttrIndex);
                        }

                        // The entry at the final position is replaced with the object's current
                        // parameters, whether it moved or not.
                        Dic.AttrList[NewAttrIndex] = AttrInfo;
                        RefreshDictionaryDescriptionField(Dic);
                    }
                }
            }
            else if (GnType == (int)MSHGnTypes.UserHierarchy)
            {
                // Hierarchies follow the same three cases on HierList and HierLinks, padding with
                // (false, null, -1); the description field depends only on attributes, so it is
                // not refreshed here.
                int HierIndex = Dic.HierList.FindIndex(h =>
                    h != null &&
                    h.ObjCode != null &&
                    h.ObjCode.Equals(AHGn.ValCode));

                if (IsDelete)
                {
                    if (HierIndex >= 0)
                    {
                        foreach (MShDicValue d in Dic.Values)
                        {
                            if (d == null)
                                continue;

                            d.HierLinks = RemoveArrayElement(
                                ResizeArray(d.HierLinks, Dic.HierList.Count, (false, null, -1)),
                                HierIndex);
                        }

                        Dic.HierList.RemoveAt(HierIndex);
                        SyncDicTableFieldsAfterHierarchyDelete(Dic, HierIndex);
                    }
                }
                else
                {
                    MShObjectAttributeHierarchy HierInfo = AHGn.ObjectAttributeHierarchy;

                    if (HierIndex < 0)
                    {
                        Dic.HierList.Add(HierInfo);

                        foreach (MShDicValue d in Dic.Values)
                        {
                            if (d == null)
                                continue;

                            d.HierLinks = AppendArrayElement(
                                ResizeArray(d.HierLinks, Dic.HierList.Count - 1, (false, null, -1)),
                                (false, null, -1));
                        }
                    }
                    else
                    {
                        int NewHierIndex = NormalizeStructureMoveIndex(Id, HierIndex, Dic.HierList.Count);

                        if (NewHierIndex != HierIndex)
                        {
                            foreach (MShDicValue d in Dic.Values)
                            {
                                if (d == null)
                                    continue;

                                d.HierLinks = MoveArrayElement(
                                    ResizeArray(d.HierLinks, Dic.HierList.Count, (false, null, -1)),
                                    HierIndex,
                                    NewHierIndex);
                            }

                            MoveListElement(Dic.HierList, HierIndex, NewHierIndex);
                            SyncDicTableFieldsAfterHierarchyMove(Dic, HierIndex, NewHierIndex);
                        }

                        Dic.HierList[NewHierIndex] = HierInfo;
                    }
                }
            }
        }

        public MShError SyncMShObjectAttributeHierarchyOrderByGeneral(string GnCode)
        {
            MShError Err = new MShError();

            try
            {
                MShDicValue CurrentValue = Values == null
                    ? null
                    : Values.Find(v => v != null &&
                                       v.State != (int)MSHState.StatusDeleted &&
                                       string.Equals(v.ValCode, GnCode, StringComparison.OrdinalIgnoreCase));

                // An unknown or deleted code, or a type other than attribute or hierarchy, returns
                // success with nothing done.
                if (CurrentValue == null)
                {
                    return Err;
                }

                int CurrentGnType = CurrentValue.GetGnType();

                if (!IsDictionaryStructureGnType(CurrentGnType))
                {
                    return Err;
                }

                // Code 8011 when the object has no parent dictionary.
                if (CurrentValue.HierLinks == null ||
                    CurrentValue.HierLinks.Length == 0 ||
                    string.IsNullOrWhiteSpace(CurrentValue.HierLinks[0].Item2))
                {
                    Err.ErrCode = 8011;
                    Err.ErrMessage = "Для атрибута или иерархии справочника не задан родитель.";
                    return Err;
                }

                string ParentCode = CurrentValue.HierLinks[0].Item2;

                // Active siblings of the same type under the same dictionary are ordered by sort
                // number, and the object's place among them becomes its index in AttrList or
                // HierList. With sort numbers 10, 20, 25 and 30 and the object at 25, it moves to
                // index 2.
                List<MShDicValue> SiblingStructureValues = Values
                    .Where(v => v != null &&
                                v.State != (int)MSHState.StatusDeleted &&
                                v.HierLinks != null &&
                                v.HierLinks.Length > 0 &&
                                string.Equals(v.HierLinks[0].Item2, ParentCode, StringComparison.OrdinalIgnoreCase) &&
                                v.GetGnType() == CurrentGnType)
                    .OrderBy(v => v.HierLinks[0].Item3)
                    .ToList();

                int NewStructureIndex = SiblingStructureValues.FindIndex(v =>
                    string.Equals(v.ValCode, GnCode, StringComparison.OrdinalIgnoreCase));

                if (NewStructureIndex < 0)
                {
                    Err.ErrCode = 8011;
                    Err.ErrMessage = "Не удалось определить новую позицию объекта структуры справочника '" + GnCode + "'.";
                    return Err;
                }

                // Передается новая позиция внутри структурного уровня; список (атрибуты или иерархии) определяет GnType.
                SyncMShObjectAttributeHierarchy(CurrentValue, NewStructureIndex);
            }
            catch (Exception Ex)
            {
                // Any exception is returned as code 8011 with its message.
                Err.ErrCode = 8011;
                Err.ErrMessage = "Не удалось синхронизировать порядок структуры справочника: " + Ex.Message;
            }

            return Err;
        }

        private Dictionary<string, Tuple<bool, string, long, int>> CaptureGnHierarchySnapshot()
        {
            // Stores, per code and ignoring case, each value's navigation entry HierLinks[0] and
            // its State; MoveGn uses it to undo a move that also renumbered siblings.
            Dictionary<string, Tuple<bool, string, long, int>> Snapshot =
                new Dictionary<string, Tuple<bool, string, long, int>>(StringComparer.OrdinalIgnoreCase);

            if (Values == null)
            {
                return Snapshot;
            }

            foreach (MShDicValue Item in Values)
            {
                if (Item == null ||
                    string.IsNullOrWhiteSpace(Item.ValCode) ||
                    Item.HierLinks == null ||
                    Item.HierLinks.Length == 0)
                {
                    continue;
                }

                Snapshot[Item.ValCode] = Tuple.Create(
                    Item.HierLinks[0].Item1,
                    Item.HierLinks[0].Item2,
                    Item.HierLinks[0].Item3,
                    Item.State);
            }

            return Snapshot;
        }

        private void RestoreGnHierarchySnapshot(Dictionary<string, Tuple<bool, string, long, int>> Snapshot)
        {
            if (Snapshot == null || Values == null)
            {
                return;
            }

            // Only values still present and found in the snapshot get their entry and State back;
            // values added since are left alone.
            foreach (MShDicValue Item in Values)
            {
                Tuple<bool, string, long, int> State;

                if (Item == null ||
                    string.IsNullOrWhiteSpace(Item.ValCode) ||
                    Item.HierLinks == null ||
                    Item.HierLinks.Length == 0 ||
                    !Snapshot.TryGetValue(Item.ValCode, out State))
                {
                    continue;
                }

                Item.HierLinks[0] = (State.Item1, State.Item2, State.Item3);
                Item.State = State.Item4;
            }
        }

        private static int NormalizeStructureMoveIndex(int RequestedIndex, int CurrentIndex, int Count)
        {
            // An empty list or a negative request keeps the current index; a request past the end
            // is clamped, so with 4 entries a request of 9 gives 3.
            if (Count <= 0 || RequestedIndex < 0)
            {
                return CurrentIndex;
            }

            return RequestedIndex >= Count ? Count - 1 : RequestedIndex;
        }

        private static int RemapStructureIndexAfterMove(int Index, int OldIndex, int NewIndex)
        {
            // Maps an old position to its place after one element moved from OldIndex to NewIndex.
            // Moving 3 to 1 gives 3→1, 1→2, 2→3 and 0→0; moving 1 to 3 gives 1→3, 2→1 and 3→2.
            if (Index == OldIndex)
            {
                return NewIndex;
            }

            if (OldIndex > NewIndex && Index >= NewIndex && Index < OldIndex)
            {
                return Index + 1;
            }

            if (OldIndex < NewIndex && Index > OldIndex && Index <= NewIndex)
            {
                return Index - 1;
            }

            return Index;
        }

        private static T[] ResizeArray<T>(T[] Source, int Length, T EmptyValue)
        {
            // Builds a new array of the given length, a negative length counting as 0, filled with
            // EmptyValue, then copies the source's leading elements; a longer source is cut.
            T[] Result = new T[Math.Max(0, Length)];

            for (int i = 0; i < Result.Length; i++)
            {
                Result[i] = EmptyValue;
            }

            if (Source != null)
            {
                Array.Copy(Source, Result, Math.Min(Source.Length, Result.Length));
            }

            return Result;
        }

        private static T[] AppendArrayElement<T>(T[] Source, T Value)
        {
            // Returns a new array one element longer with Value at the end; a null source gives a
            // one-element array.
            int OldLength = Source == null ? 0 : Source.Length;
            T[] Result = new T[OldLength + 1];

            if (OldLength > 0)
            {
                Array.Copy(Source, Result, OldLength);
            }

            Result[OldLength] = Value;
            return Result;
        }

        private static T[] RemoveArrayElement<T>(T[] Source, int Index)
        {
            // A null source or an out-of-range index returns the source unchanged.
            if (Source == null || Index < 0 || Index >= Source.Length)
            {
                return Source;
            }

            // Copies the elements before and after Index into an array one shorter.
            T[] Result = new T[Source.Length - 1];

            if (Index > 0)
            {
                Array.Copy(Source, 0, Result, 0, Index);
            }

            if (Index < (Source.Length - 1))
            {
                Array.Copy(Source, Index + 1, Result, Index, Source.Length - Index - 1);
            }

            return Result;
        }

        private static T[] MoveArrayElement<T>(T[] Source, int OldIndex, int NewIndex)
        {
            // Invalid or equal indexes return the source unchanged; otherwise the element is
            // removed first and then inserted, so NewIndex is its position in the result.
            if (Source == null ||
                OldIndex < 0 ||
                NewIndex < 0 ||
                OldIndex >= Source.Length ||
                NewIndex >= Source.Length ||
                OldIndex == NewIndex)
            {
                return Source;
            }

            List<T> Items = Source.ToList();
            T Item = Items[OldIndex];
            Items.RemoveAt(OldIndex);
            Items.Insert(NewIndex, Item);

            return Items.ToArray();
        }

        private static void MoveListElement<T>(List<T> Items, int OldIndex, int NewIndex)
        {
            // Same move as MoveArrayElement, done in place on the list.
            if (Items == null ||
                OldIndex < 0 ||
                NewIndex < 0 ||
                OldIndex >= Items.Count ||
                NewIndex >= Items.Count ||
                OldIndex == NewIndex)
            {
                return;
            }

            T Item = Items[OldIndex];
            Items.RemoveAt(OldIndex);
            Items.Insert(NewIndex, Item);
        }

        private static void RefreshDictionaryDescriptionField(MShDictionary Dic)
        {
            if (Dic == null)
            {
                return;
            }

            // The description field is the field of the first attribute, or null when there are
            // none, so adding, moving or deleting attribute 0 changes it.
            Dic.DescFieldName = Dic.AttrList != null && Dic.AttrList.Count > 0
                ? Dic.AttrList[0].ObjFieldName
                : null;
        }

        private static void SyncDicTableFieldsAfterAttributeDelete(MShDictionary Dic, int DeletedIndex)
        {
            if (Dic == null || Dic.DicTableFields == null)
            {
                return;
            }

            // Fields bound to an attribute (DimValue 2) at the deleted index are dropped, and
            // later ones shift down: after deleting index 2, a field at 3 points to 2.
            Dic.DicTableFields.RemoveAll(tf =>
                tf != null &&
                tf.DimValue == 2 &&
                tf.ArgumentsIndex == DeletedIndex);

            foreach (MShDicTableField tf in Dic.DicTableFields)
            {
                if (tf != null && tf.DimValue == 2 && tf.ArgumentsIndex > DeletedIndex)
                {
                    tf.ArgumentsIndex--;
                }
            }
        }

        private static void SyncDicTableFieldsAfterAttributeMove(MShDictionary Dic, int OldIndex, int NewIndex)
        {
            if (Dic == null || Dic.DicTableFields == null)
            {
                return;
            }

            // Only fields bound to attributes (DimValue 2) with a non-negative index are remapped.
            foreach (MShDicTableField tf in Dic.DicTableFields)
            {
                if (tf != null && tf.DimValue == 2 && tf.ArgumentsIndex >= 0)
                {
                    tf.ArgumentsIndex = RemapStructureIndexAfterMove(tf.ArgumentsIndex, OldIndex, NewIndex);
                }
            }
        }

        private static void SyncDicTableFieldsAfterHierarchyDelete(MShDictionary Dic, int DeletedIndex)
        {
            if (Dic == null || Dic.DicTableFields == null)
            {
                return;
            }

            foreach (MShDicTableField tf in Dic.DicTableFields)
            {
                // Fields without hierarchy indexes are left alone.
                if (tf == null || tf.HierIndList == null || tf.HierIndList.Count == 0)
                {
                    continue;
                }

                List<int> Indexes = new List<int>();
                List<int> Params = new List<int>();

                // Pairs are read up to the shorter list; without HierLinkParam each kept index
                // gets param -1.
                int Count = tf.HierLinkParam == null
                    ? tf.HierIndList.Count
                    : Math.Min(tf.HierIndList.Count, tf.HierLinkParam.Count);

                // The deleted index is dropped with its param, and higher ones shift down: [0, 2,
                // 3] with params [1, 1, 2] becomes [0, 2] with [1, 2] after deleting 2.
                for (int i = 0; i < Count; i++)
                {
                    int CurrentIndex = tf.HierIndList[i];

                    if (CurrentIndex == DeletedIndex)
                    {
                        continue;
                    }

                    Indexes.Add(CurrentIndex > DeletedIndex ? CurrentIndex - 1 : CurrentIndex);

                    int Param = tf.HierLinkParam == null ? -1 : tf.HierLinkParam[i];
                    Params.Add(Param);
                }

                // A field left with no indexes gets both lists set to null.
                tf.HierIndList = Indexes.Count > 0 ? Indexes : null;
                tf.HierLinkParam = Indexes.Count > 0 ? Params : null;
            }

            // Fields with TableType 2 that no longer refer to any hierarchy are removed.
            Dic.DicTableFields.RemoveAll(tf =>
                tf != null &&
                tf.TableType == 2 &&
                (tf.HierIndList == null || tf.HierIndList.Count == 0));
        }

        private static void SyncDicTableFieldsAfterHierarchyMove(MShDictionary Dic, int OldIndex, int NewIndex)
        {
            if (Dic == null || Dic.DicTableFields == null)
            {
                return;
            }

            foreach (MShDicTableField tf in Dic.DicTableFields)
            {
                if (tf == null || tf.HierIndList == null)
                {
                    continue;
                }

                // Only HierIndList is remapped; HierLinkParam keeps its values, still paired by
                // position.
                for (int i = 0; i < tf.HierIndList.Count; i++)
                {
                    tf.HierIndList[i] = RemapStructureIndexAfterMove(tf.HierIndList[i], OldIndex, NewIndex);
                }
            }
        }

        public long GetGnNewSortNumber(int Step = 10)
        {
            // Largest sort number in HierLinks[0] across the whole register, not across one
            // parent's children, plus Step, so the result sorts after every existing object.
            return Values.Max(m => m.HierLinks[0].Item3) + Step;
        }

        public List<MShDicValue> MoveGn(string GnCode, string NewGnParentCode, string BeforeGnCode = null)
        {
            MShError Err;
            // Overload that discards the error.
            return MoveGn(GnCode, NewGnParentCode, out Err, BeforeGnCode);
        }
        public List<MShDicValue> MoveGn(string GnCode, string NewGnParentCode, out MShError Err, string BeforeGnCode = null)
        {
            // Returns the objects the move changed, the moved one first; the list is empty on any
            // error.
            Err = new MShError();

            List<MShDicValue> GnDV = new List<MShDicValue>();

            if (string.IsNullOrWhiteSpace(GnCode))
            {
                Err.ErrCode = 8010;
                Err.ErrMessage = "Не задан код перемещаемого объекта Gn.";
                return GnDV;
            }

            // The moved object has to be active and is matched ignoring case.
            MShDicValue CurrGn = Values == null
                ? null
                : Values.Find(v => v != null &&
                                   v.State != (int)MSHState.StatusDeleted &&
                                   string.Equals(v.ValCode, GnCode, StringComparison.OrdinalIgnoreCase));

            if (CurrGn == null)
            {
                Err.ErrCode = 8010;
                Err.ErrMessage = "Перемещаемый объект Gn с кодом '" + GnCode + "' не найден среди активных строк General.Values.";
                return GnDV;
            }

            // The move is validated against the object's actual type before anything changes.
            MShError HierarchyError = GnHierarchyValidate(
                (MSHGnTypes)CurrGn.GetGnType(),
                GnCode,
                NewGnParentCode,
                BeforeGnCode,
                true,
                false);

            if (HierarchyError != null && HierarchyError.ErrCode != 0)
            {
                Err = HierarchyError;
                return GnDV;
            }


            // For an area the repository moves it first, and a non-zero result is returned before
            // any in-memory change to the register.
            if (CurrGn.GetGnType() == Convert.ToInt16(MSHGnTypes.Area))
            {
                string TaskMessage;
                int TaskResult = Globals.ThisAddIn.RepositoryDev.MoveArea(CurrGn.ValCode, NewGnParentCode, BeforeGnCode, out TaskMessage);

                if (TaskResult != 0)
                {
                    Err.ErrCode = TaskResult;
                    Err.ErrMessage = TaskMessage;
                    return GnDV;
                }
            }


            MShDictionaryStructureSnapshot StructureSnapshot = null;
            Dictionary<string, Tuple<bool, string, long, int>> HierarchySnapshot = null;

            // For an attribute or hierarchy, the dictionary structure and every navigation entry
            // are captured, so a failed reorder can undo the whole move.
            if (IsDictionaryStructureGnType(CurrGn.GetGnType()))
            {
                StructureSnapshot = CaptureDictionaryStructureSnapshot(CurrGn);
                HierarchySnapshot = CaptureGnHierarchySnapshot();
            }

            GnDV.Add(CurrGn);
            // Edition state 3 is set on the moved object and on each sibling that gets renumbered.
            CurrGn.SetEditionState(3);
            string ParCode = CurrGn.GetGnParent();


            // Перемещение
            if (BeforeGnCode == null)
                CurrGn.HierLinks[0] = (true, NewGnParentCode, GetGnNewSortNumber());
            else
            {
                // With BeforeGnCode set, the new parent's children are read in sort order to place
                // the object in front of that sibling; without it, the object goes to the end with
                // the next register-wide sort number.
                MShSelection CurrSelection = new MShSelection(this.ObjCode,
                    new SelectionRule
                    {
                        Action = "TO",
                        OperationType = "CHILDS",
                        IsIcl = false,
                        HierCode = "MShGenHier",
                        Values = new List<string> { NewGnParentCode }
                    });

                CurrSelection.limit(FModel, true);

                List<MShDicValue> gnCurr = CurrSelection.Status.Select(s => Values[s.Item1]).OrderBy(o => o.HierLinks[0].Item3).ToList();

                // A BeforeGnCode that is not among those children also sends the object to the
                // end.
                int BeforeId = gnCurr.FindIndex(f => f.ValCode.Equals(BeforeGnCode));

                if (BeforeId >= 0)
                {
                    // Before the first child, the object takes 10 less than that child's number,
                    // but at least 1, when that number is above 1: a first child at 40 gives 30,
                    // one at 5 gives 1.
                    if (BeforeId == 0)
                        if (gnCurr[BeforeId].HierLinks[0].Item3 > 1)
                            CurrGn.HierLinks[0] = (true, NewGnParentCode, Math.Max(1, gnCurr[BeforeId].HierLinks[0].Item3 - 10));
                        else
                        {
                            // When the first child is at 1 or below there is no room, so the
                            // object takes the next register-wide number and every other child is
                            // renumbered after it in steps of 10. Children at 1 and 2 with a
                            // register maximum of 500 end as the object at 510, then 520 and 530.
                            long NewPos;
                            //Ищем место
                            CurrGn.HierLinks[0] = (true, NewGnParentCode, NewPos = GetGnNewSortNumber());

                            for (int i = 0; i < gnCurr.Count; i++)
                                if (!gnCurr[i].ValCode.Equals(CurrGn.ValCode))
                                {
                                    NewPos += 10;
                                    gnCurr[i].HierLinks[0] = (gnCurr[i].HierLinks[0].Item1, gnCurr[i].HierLinks[0].Item2, NewPos);

                                    GnDV.Add(gnCurr[i]);
                                    gnCurr[i].SetEditionState(3);
                                }
                        }
                    else
                    {
                        // Between two children, the object takes the floor of the midpoint when
                        // the gap is above 1: numbers 20 and 30 give 25.
                        long Dist = gnCurr[BeforeId].HierLinks[0].Item3 - gnCurr[BeforeId - 1].HierLinks[0].Item3;

                        if (Dist > 1)
                            CurrGn.HierLinks[0] = (true, NewGnParentCode, gnCurr[BeforeId - 1].HierLinks[0].Item3 + (long)Math.Floor((double)Dist / 2));
                        else
                        {
                            // With a gap of 1 or less, the object takes the previous child's
                            // number plus 10, and the children from the target on are renumbered
                            // upward in steps of 10: with 20 and 21, the object gets 30 and the
                            // child at 21 gets 40. The moved object is skipped when it is among
                            // those children.
                            long NewPos;
                            CurrGn.HierLinks[0] = (true, NewGnParentCode, NewPos = gnCurr[BeforeId - 1].HierLinks[0].Item3 + 10);

                            for (int i = BeforeId; i < gnCurr.Count; i++)
                                if (!gnCurr[i].ValCode.Equals(CurrGn.ValCode))
                                {
                                    NewPos += 10;
                                    gnCurr[i].HierLinks[0] = (gnCurr[i].HierLinks[0].Item1, gnCurr[i].HierLinks[0].Item2, NewPos);

                                    GnDV.Add(gnCurr[i]);
                                    gnCurr[i].SetEditionState(3);
                                }
                        }
                    }
                }
                else
                    CurrGn.HierLinks[0] = (true, NewGnParentCode, GetGnNewSortNumber());
            }


            // When the parent changed, an area takes the new sheet code, drops its dictionary
            // cache and rebuilds its brief info; a sheet takes the new workbook code.
            if (!NewGnParentCode.Equals(ParCode))
            {
                //Обработка формул
                if (CurrGn.GetGnType() == Convert.ToInt16(MSHGnTypes.Area))
                {
                    MShArea Area = CurrGn.Area.Item1;

                    if (Area != null)
                    {
                        Area.ShtCode = NewGnParentCode;
                        Area.AreaDictionariesCash_Clear();

                        CurrGn.AreaBriefInfo = new MShAreaBriefInfo(FModel.Model, Area);
                    }
                }
                else
                    if (CurrGn.GetGnType() == Convert.ToInt16(MSHGnTypes.Worksheet) || CurrGn.GetGnType() == Convert.ToInt16(MSHGnTypes.WorksheetWithDic))
                        CurrGn.Sheet.WorkBookCode = NewGnParentCode;
            }


            if (IsDictionaryStructureGnType(CurrGn.GetGnType()))
            {
                // For an attribute or hierarchy, the dictionary's list order is set to match the
                // new sort order. On error, the navigation entries, states and dictionary
                // structure return to the snapshots, and an empty list comes back with the error.
                MShError SyncError = SyncMShObjectAttributeHierarchyOrderByGeneral(GnCode);

                if (SyncError != null && SyncError.ErrCode != 0)
                {
                    RestoreGnHierarchySnapshot(HierarchySnapshot);
                    RestoreDictionaryStructureSnapshot(StructureSnapshot);
                    Err = SyncError;
                    GnDV.Clear();
                    return GnDV;
                }
            }


            return GnDV;
        }

        /// <summary>
        /// Поиск объектов модели по коду, идентификатору, наименованию или пути
        /// </summary>
        public List<MShGnSearchResult> SearchGnObjectsForAi(string Query, IEnumerable<int> GnTypes = null, string ParentCode = null, bool IncludeDeleted = false, int Limit = 20)
        {
            List<MShGnSearchResult> Results = new List<MShGnSearchResult>();

            if (Values == null)
                return Results;

            // An empty type filter counts as no filter. The query is trimmed and lower-cased once,
            // and the result count stays between 1 and 100 with a default of 20, so a Limit of 0
            // gives 20 and 500 gives 100.
            HashSet<int> TypeFilter = GnTypes == null ? null : new HashSet<int>(GnTypes);
            string NormalizedQuery = NormalizeAiSearchText(Query);
            int MaxCount = Math.Max(1, Math.Min(Limit <= 0 ? 20 : Limit, 100));

            foreach (MShDicValue Value in Values)
            {
                if (Value == null || string.IsNullOrWhiteSpace(Value.ValCode))
                    continue;

                if (!IncludeDeleted && Value.State == (int)MSHState.StatusDeleted)
                    continue;

                // Objects whose type cannot be read are skipped.
                int GnType;
                try
                {
                    GnType = Value.GetGnType();
                }
                catch
                {
                    continue;
                }

                if (TypeFilter != null && TypeFilter.Count > 0 && !TypeFilter.Contains(GnType))
                    continue;

                string ValueParentCode = Value.GetGnParentSafeForAi();

                // ParentCode keeps only direct children of that code, compared ignoring case.
                if (!string.IsNullOrWhiteSpace(ParentCode) && !string.Equals(ValueParentCode, ParentCode, StringComparison.OrdinalIgnoreCase))
                    continue;

                string Path = GetGnPathForAi(Value.ValCode);
                string MatchedBy;
                bool IsExact;
                int Score = CalculateAiSearchScore(Value, Path, NormalizedQuery, out MatchedBy, out IsExact);

                // With a query, objects that match no field are left out; without one, every
                // object passing the filters scores 1 and is returned.
                if (!string.IsNullOrWhiteSpace(NormalizedQuery) && Score <= 0)
                    continue;

                Results.Add(new MShGnSearchResult
                {
                    Object = BuildGnReferenceForAi(Value, Path),
                    Score = Score,
                    MatchedBy = MatchedBy,
                    IsExact = IsExact
                });
            }

            // Highest score first, then path and name in culture order ignoring case; the limit is
            // applied after sorting.
            return Results
                .OrderByDescending(Item => Item.Score)
                .ThenBy(Item => Item.Object == null ? null : Item.Object.Path, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(Item => Item.Object == null ? null : Item.Object.Name, StringComparer.CurrentCultureIgnoreCase)
                .Take(MaxCount)
                .ToList();
        }

        /// <summary>
        /// Сведения об объекте модели: описание, свойства, родители, дочерние объекты и структура справочника
        /// </summary>
        public MShGnObjectInfo GetGnObjectInfoForAi(string GnCode, bool IncludeChildren = true, bool IncludeAncestors = true, bool IncludeProperties = true, bool IncludeDictionaryStructure = true, int ChildrenLimit = 100, bool LoadDetails = true)
        {
            // The object is found by code, or by a formula identifier that only one active object
            // has; deleted objects are not found, which gives null.
            MShDicValue Value = FindGnValueForAi(GnCode, false);

            if (Value == null)
                return null;

            // Details are loaded before the description is built, so the properties read below
            // reflect the loaded object; the load result is reported in LoadStatus.
            MShGnObjectLoadInfo LoadInfo = EnsureGnDetailsLoadedForAi(Value, LoadDetails);
            string Path = GetGnPathForAi(Value.ValCode);

            MShGnObjectInfo Info = new MShGnObjectInfo
            {
                Object = BuildGnReferenceForAi(Value, Path),
                LoadStatus = LoadInfo,
                ObjectDescription = Value.GetAiObjectDescription(),
                GeneralAttributes = Value.GetAiGeneralAttributes(this),
                ObjectProperties = IncludeProperties ? Value.GetAiObjectProperties() : null,
                RelatedData = IncludeProperties ? Value.GetAiRelatedData() : null,
                DeleteImpact = BuildDeleteImpactForAi(Value.ValCode)
            };

            string ParentCode = Value.GetGnParentSafeForAi();

            if (!string.IsNullOrWhiteSpace(ParentCode))
            {
                // The parent is looked up including deleted objects.
                MShDicValue Parent = FindGnValueForAi(ParentCode, true);

                if (Parent != null)
                    Info.Parent = BuildGnReferenceForAi(Parent, GetGnPathForAi(Parent.ValCode));
            }

            if (IncludeAncestors)
                Info.Ancestors = GetGnAncestorsForAi(Value.ValCode);

            // Children are listed without a type filter, active only, up to ChildrenLimit.
            if (IncludeChildren)
                Info.Children = GetGnChildrenForAi(Value.ValCode, null, false, ChildrenLimit);

            if (IncludeDictionaryStructure)
                Info.Dictionary = BuildDictionaryInfoForAi(Value);

            return Info;
        }

        /// <summary>
        /// При необходимости загружает первичное состояние объекта и возвращает сведения о загрузке
        /// </summary>
        private MShGnObjectLoadInfo EnsureGnDetailsLoadedForAi(MShDicValue Value, bool LoadDetails)
        {
            MShGnObjectLoadInfo LoadInfo = new MShGnObjectLoadInfo
            {
                Requested = LoadDetails,
                ErrorCode = 0
            };

            if (Value == null)
            {
                LoadInfo.ErrorCode = -1;
                LoadInfo.ErrorMessage = "Объект не задан.";
                return LoadInfo;
            }

            MSHGnTypes GnType;
            try
            {
                GnType = (MSHGnTypes)Value.GetGnType();
            }
            catch (Exception ex)
            {
                LoadInfo.ErrorCode = -1;
                LoadInfo.ErrorMessage = ex.Message;
                return LoadInfo;
            }

            // A load is required only for a stored object whose type is not in the no-detail list.
            LoadInfo.IsRequired = Value.State != (int)MSHState.StatusNew && IsGnDetailLoadRequiredForAi(GnType);
            LoadInfo.WasAlreadyLoaded = Value.LastLoadedTime > DateTime.MinValue;
            LoadInfo.LastLoadedTime = LoadInfo.WasAlreadyLoaded ? Value.LastLoadedTime : (DateTime?)null;

            // Objects that need no load, and new objects, count as loaded.
            if (!LoadInfo.IsRequired || Value.State == (int)MSHState.StatusNew)
            {
                LoadInfo.IsLoaded = true;
                return LoadInfo;
            }

            if (LoadInfo.WasAlreadyLoaded)
            {
                LoadInfo.IsLoaded = true;
                return LoadInfo;
            }

            // With LoadDetails false, an unloaded object is reported as not loaded and no load is
            // tried.
            if (!LoadDetails)
            {
                LoadInfo.IsLoaded = false;
                return LoadInfo;
            }

            LoadInfo.Attempted = true;

            try
            {
                string ErrMessage;
                // The load goes through GnElementsLoadOpn, which also loads the object's unloaded
                // dependencies; exceptions are reported as code -1.
                LoadInfo.ErrorCode = GnElementsLoadOpn(Value, out ErrMessage);
                LoadInfo.ErrorMessage = ErrMessage;
            }
            catch (Exception ex)
            {
                LoadInfo.ErrorCode = -1;
                LoadInfo.ErrorMessage = ex.Message;
            }

            LoadInfo.LastLoadedTime = Value.LastLoadedTime > DateTime.MinValue ? Value.LastLoadedTime : (DateTime?)null;
            // Loaded means the load returned 0; LastLoadedTime is read again after it.
            LoadInfo.IsLoaded = LoadInfo.ErrorCode == 0;

            return LoadInfo;
        }

        private static bool IsGnDetailLoadRequiredForAi(MSHGnTypes GnType)
        {
            // These seven types are the ones GnElementsLoadOpn skips, so both places agree on
            // which objects have details to load.
            switch (GnType)
            {
                case MSHGnTypes.SystemFolder:
                case MSHGnTypes.Workbook:
                case MSHGnTypes.WorkbookWithDic:
                case MSHGnTypes.SystemDictionary:
                case MSHGnTypes.UserFolder:
                case MSHGnTypes.SystemHierarchy:
                case MSHGnTypes.UserDictionaryAlias:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Список дочерних объектов модели в порядке сортировки
        /// </summary>
        public List<MShGnObjectReference> GetGnChildrenForAi(string ParentCode, IEnumerable<int> GnTypes = null, bool IncludeDeleted = false, int Limit = 100)
        {
            List<MShGnObjectReference> Children = new List<MShGnObjectReference>();

            if (Values == null || string.IsNullOrWhiteSpace(ParentCode))
                return Children;

            // The parent may be given by code or by a unique formula identifier, and its real code
            // is used from here on.
            MShDicValue Parent = FindGnValueForAi(ParentCode, IncludeDeleted);

            if (Parent == null || string.IsNullOrWhiteSpace(Parent.ValCode))
                return Children;

            ParentCode = Parent.ValCode;

            HashSet<int> TypeFilter = GnTypes == null ? null : new HashSet<int>(GnTypes);
            // Count kept between 1 and 500, default 100.
            int MaxCount = Math.Max(1, Math.Min(Limit <= 0 ? 100 : Limit, 500));

            // Children are ordered by sort number, then by short name; the type filter is applied
            // after ordering, and the limit counts only children that pass it.
            IEnumerable<MShDicValue> ChildValues = Values
                .Where(Value => Value != null &&
                                !string.IsNullOrWhiteSpace(Value.ValCode) &&
                                (IncludeDeleted || Value.State != (int)MSHState.StatusDeleted) &&
                                string.Equals(Value.GetGnParentSafeForAi(), ParentCode, StringComparison.OrdinalIgnoreCase))
                .OrderBy(Value => Value.GetGnSortNumberSafeForAi())
                .ThenBy(Value => Value.GetShortName(), StringComparer.CurrentCultureIgnoreCase);

            foreach (MShDicValue Child in ChildValues)
            {
                int GnType;
                try
                {
                    GnType = Child.GetGnType();
                }
                catch
                {
                    continue;
                }

                if (TypeFilter != null && TypeFilter.Count > 0 && !TypeFilter.Contains(GnType))
                    continue;

                Children.Add(BuildGnReferenceForAi(Child, GetGnPathForAi(Child.ValCode)));

                if (Children.Count >= MaxCount)
                    break;
            }

            return Children;
        }

        /// <summary>
        /// Проверяет, можно ли изменять значения пользовательского справочника
        /// </summary>
        public MShDictionaryValuesAvailability GetDictionaryValuesAvailabilityForAi(string DictionaryCode)
        {
            MShDictionaryValuesAvailability Availability = new MShDictionaryValuesAvailability
            {
                DictionaryCode = DictionaryCode
            };

            // Uses FModel, falling back to RepositoryDev when it is null.
            MShFullModel FullModel = FModel;

            if (FullModel == null && Globals.ThisAddIn != null)
                FullModel = Globals.ThisAddIn.RepositoryDev;

            if (FullModel == null || FullModel.Model == null || FullModel.Model.Dictionaries == null)
            {
                Availability.Reason = "Оперативная модель или словарь Dictionaries не инициализированы.";
                return Availability;
            }

            // Resolves the dictionary by code or unique formula identifier; the reply reports the
            // resolved code from then on.
            MShDicValue DictionaryValue = FindGnValueForAi(DictionaryCode, false);
            string DicCode = DictionaryValue == null ? null : DictionaryValue.ValCode;
            MShDictionary Dictionary;

            if (DictionaryValue == null || string.IsNullOrWhiteSpace(DicCode) ||
                !FullModel.Model.Dictionaries.TryGetValue(DicCode, out Dictionary) || Dictionary == null)
            {
                Availability.Reason = "Пользовательский справочник с physical code/FormulaIdent '" + DictionaryCode + "' не найден.";
                return Availability;
            }

            DictionaryCode = DicCode;
            Availability.DictionaryCode = DicCode;

            try
            {
                // Only a user dictionary can have its values changed here.
                if (DictionaryValue.GetGnType() != (int)MSHGnTypes.UserDictionary)
                {
                    Availability.Reason = "Изменение значений через GnEditValues_8 разрешено только для пользовательского справочника.";
                    return Availability;
                }
            }
            catch
            {
                Availability.Reason = "Не удалось определить тип справочника.";
                return Availability;
            }

            Availability.IsNewObject = DictionaryValue.State == (int)MSHState.StatusNew;

            // A stored dictionary whose details were never loaded is loaded first; a load error or
            // exception ends the check with its message.
            if (!Availability.IsNewObject && DictionaryValue.LastLoadedTime == DateTime.MinValue)
            {
                try
                {
                    string ErrMessage;
                    Availability.ErrorCode = GnElementsLoadOpn(DictionaryValue, out ErrMessage);

                    if (Availability.ErrorCode != 0)
                    {
                        Availability.Reason = string.IsNullOrWhiteSpace(ErrMessage)
                            ? "Не удалось загрузить актуальную структуру справочника."
                            : ErrMessage;
                        return Availability;
                    }
                }
                catch (Exception ex)
                {
                    Availability.ErrorCode = -1;
                    Availability.Reason = ex.Message;
                    return Availability;
                }
            }

            Availability.IsTablesConfigured = DictionaryValue.IsTablesConfigured;
            Availability.IsStructureReady = Dictionary.IsInMemoryValueStructureReady();
            // Values can be changed when the in-memory structure is ready and the dictionary is
            // either new or has configured tables; Reason names the condition that failed.
            Availability.IsAvailable = Availability.IsStructureReady && (Availability.IsNewObject || Availability.IsTablesConfigured);

            if (!Availability.IsStructureReady)
                Availability.Reason = "Оперативная структура атрибутов/иерархий справочника не подготовлена.";
            else if (!Availability.IsNewObject && !Availability.IsTablesConfigured)
                Availability.Reason = "Для сохраненного справочника не настроены физические таблицы.";

            return Availability;
        }

        /// <summary>
        /// Постраничный список переменных (мер) модели с отбором по области и тексту
        /// </summary>
        public MShModelMeasuresPage GetMeasuresForAi(string AreaCode = null, string Query = null, int Offset = 0, int Limit = 100, bool IncludeDeleted = false)
        {
            // Offset is at least 0, and Limit stays between 1 and 500 with a default of 100.
            MShModelMeasuresPage Page = new MShModelMeasuresPage
            {
                RequestedAreaIdentifier = AreaCode,
                AreaCode = AreaCode,
                Offset = Math.Max(0, Offset),
                Limit = Math.Max(1, Math.Min(Limit <= 0 ? 100 : Limit, 500))
            };

            MShFullModel FullModel = FModel;

            if (FullModel == null && Globals.ThisAddIn != null)
                FullModel = Globals.ThisAddIn.RepositoryDev;

            if (FullModel == null || FullModel.Model == null || FullModel.Model.Measures == null || FullModel.Model.Measures.Values == null)
            {
                Page.Error = "Оперативная модель или системный справочник переменных не инициализированы.";
                return Page;
            }

            MShDicValue AreaValue = null;
            string AreaValCode = null;

            if (!string.IsNullOrWhiteSpace(AreaCode))
            {
                string MatchedBy;
                string Error;
                // An area is found by code, then by unique formula identifier, then by unique
                // exact name, and its code then filters the measures.
                AreaValue = ResolveAreaValueForMeasuresForAi(AreaCode, IncludeDeleted, out MatchedBy, out Error);

                if (AreaValue == null)
                {
                    Page.Error = Error;
                    return Page;
                }

                AreaValCode = AreaValue.ValCode;
                Page.AreaCode = AreaValCode;
                Page.AreaFormulaIdent = AreaValue.GetGnIdnt();
                Page.AreaName = !string.IsNullOrWhiteSpace(AreaValue.ValName) ? AreaValue.ValName : AreaValue.GetShortName();
                Page.AreaMatchedBy = MatchedBy;
            }

            string NormalizedQuery = NormalizeAiSearchText(Query);
            List<MShModelMeasureInfo> Measures = new List<MShModelMeasureInfo>();

            foreach (MShDicValue Measure in FullModel.Model.Measures.Values)
            {
                // Measures with fewer than nine attribute values are skipped, since AttrVals[8]
                // holds the sort number.
                if (Measure == null || Measure.AttrVals == null || Measure.AttrVals.Length <= 8)
                    continue;

                if (!IncludeDeleted && Measure.State == (int)MSHState.StatusDeleted)
                    continue;

                // AttrVals[2] holds the measure's area code; the other fields below are read by
                // fixed positions, each guarded against a shorter array.
                string MeasureAreaCode = Convert.ToString(Measure.AttrVals[2]);

                if (!string.IsNullOrWhiteSpace(AreaValCode) && !string.Equals(MeasureAreaCode, AreaValCode, StringComparison.OrdinalIgnoreCase))
                    continue;

                // The area's Gn object is looked up including deleted ones, to build its reference
                // and read its area.
                MShDicValue AreaGn = FindGnValueForAi(MeasureAreaCode, true);
                MShGnObjectReference AreaReference = AreaGn == null ? null : BuildGnReferenceForAi(AreaGn, GetGnPathForAi(AreaGn.ValCode));

                MShModelMeasureInfo MeasureInfo = new MShModelMeasureInfo
                {
                    ValCode = Measure.ValCode,
                    ShortName = Measure.AttrVals.Length > 0 && Measure.AttrVals[0] != null ? Convert.ToString(Measure.AttrVals[0]) : Measure.ValName,
                    LongName = Measure.AttrVals.Length > 1 ? Convert.ToString(Measure.AttrVals[1]) : null,
                    AreaCode = MeasureAreaCode,
                    Area = AreaReference,
                    SheetCode = Measure.AttrVals.Length > 3 ? Convert.ToString(Measure.AttrVals[3]) : null,
                    WorkbookIdnt = Measure.AttrVals.Length > 4 ? Convert.ToString(Measure.AttrVals[4]) : null,
                    SheetIdnt = Measure.AttrVals.Length > 5 ? Convert.ToString(Measure.AttrVals[5]) : null,
                    MeasureIdnt = Measure.AttrVals.Length > 6 ? Convert.ToString(Measure.AttrVals[6]) : null,
                    MeasureType = Measure.AttrVals.Length > 7 ? Convert.ToString(Measure.AttrVals[7]) : null,
                    SortNumber = GetMeasureSortNumberForAi(Measure),
                    Unit = Measure.AttrVals.Length > 9 ? Convert.ToString(Measure.AttrVals[9]) : null,
                    Filter = Measure.AttrVals.Length > 10 ? Convert.ToString(Measure.AttrVals[10]) : null,
                    State = Measure.State,
                    IsDeleted = Measure.State == (int)MSHState.StatusDeleted
                };

                // Reading the area can throw; the measure is then listed without area dictionaries
                // or formulas.
                MShArea Area = null;
                try
                {
                    if (AreaGn != null)
                        Area = AreaGn.Area.Item1;
                }
                catch
                {
                    Area = null;
                }

                MeasureInfo.AreaDictionaries = BuildAreaDictionaryInfoForAi(Area);
                MeasureInfo.Formulas = BuildMeasureFormulaInfoForAi(Area, MeasureInfo.MeasureIdnt);
                MeasureInfo.FormulaCount = MeasureInfo.Formulas.Count;

                if (!string.IsNullOrWhiteSpace(NormalizedQuery))
                {
                    // With a query, a measure stays only if the normalized join of its codes,
                    // names and area details contains it.
                    string SearchText = string.Join(" ", new string[]
                    {
                        MeasureInfo.ValCode,
                        MeasureInfo.ShortName,
                        MeasureInfo.LongName,
                        MeasureInfo.MeasureIdnt,
                        MeasureInfo.AreaCode,
                        AreaReference == null ? null : AreaReference.Name,
                        AreaReference == null ? null : AreaReference.FullName,
                        AreaReference == null ? null : AreaReference.FormulaIdent,
                        AreaReference == null ? null : AreaReference.Path
                    }.Where(Value => !string.IsNullOrWhiteSpace(Value)));

                    if (!NormalizeAiSearchText(SearchText).Contains(NormalizedQuery))
                        continue;
                }

                Measures.Add(MeasureInfo);
            }

            // Sorted by area path, or by area code when the area is unknown, then by sort number
            // and identifier, before paging.
            Measures = Measures
                .OrderBy(Item => Item.Area == null ? Item.AreaCode : Item.Area.Path, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(Item => Item.SortNumber)
                .ThenBy(Item => Item.MeasureIdnt, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            Page.TotalCount = Measures.Count;
            Page.Values = Measures.Skip(Page.Offset).Take(Page.Limit).ToList();
            // HasMore is true while entries remain after this page: 250 matches at offset 200 with
            // limit 100 return 50 and HasMore false.
            Page.HasMore = Page.Offset + Page.Values.Count < Page.TotalCount;

            return Page;
        }

        private static List<MShModelAreaDictionaryInfo> BuildAreaDictionaryInfoForAi(MShArea Area)
        {
            List<MShModelAreaDictionaryInfo> Result = new List<MShModelAreaDictionaryInfo>();

            if (Area == null)
                return Result;

            // X axis entries come before Y; AxisIndex is the position in the axis list, counting
            // entries skipped for having no dictionary code.
            if (Area.AxisX != null && Area.AxisX.Dics != null)
            {
                for (int i = 0; i < Area.AxisX.Dics.Count; i++)
                {
                    DicSelFrm Dic = Area.AxisX.Dics[i];

                    if (Dic == null || Dic.Selection == null || string.IsNullOrWhiteSpace(Dic.Selection.DicCode))
                        continue;

                    Result.Add(new MShModelAreaDictionaryInfo
                    {
                        DicCode = Dic.Selection.DicCode,
                        Axis = "X",
                        AxisIndex = i,
                        HierCode = Dic.Selection.HierCode,
                        RuleCount = Dic.Selection.Rules == null ? 0 : Dic.Selection.Rules.Count
                    });
                }
            }

            if (Area.AxisY != null && Area.AxisY.Dics != null)
            {
                for (int i = 0; i < Area.AxisY.Dics.Count; i++)
                {
                    DicSelFrm Dic = Area.AxisY.Dics[i];

                    if (Dic == null || Dic.Selection == null || string.IsNullOrWhiteSpace(Dic.Selection.DicCode))
                        continue;

                    Result.Add(new MShModelAreaDictionaryInfo
                    {
                        DicCode = Dic.Selection.DicCode,
                        Axis = "Y",
                        AxisIndex = i,
                        HierCode = Dic.Selection.HierCode,
                        RuleCount = Dic.Selection.Rules == null ? 0 : Dic.Selection.Rules.Count
                    });
                }
            }

            return Result;
        }

        private static List<MShModelMeasureFormulaInfo> BuildMeasureFormulaInfoForAi(MShArea Area, string MeasureIdnt)
        {
            List<MShModelMeasureFormulaInfo> Result = new List<MShModelMeasureFormulaInfo>();

            if (Area == null || string.IsNullOrWhiteSpace(MeasureIdnt))
                return Result;

            // IList is the formula's position in the list GetMeasureFormulas returns, counting
            // skipped null entries.
            List<MShMeasFormula> Formulas = Area.GetMeasureFormulas(MeasureIdnt);

            if (Formulas == null)
                return Result;

            for (int i = 0; i < Formulas.Count; i++)
            {
                MShMeasFormula Formula = Formulas[i];

                if (Formula == null)
                    continue;

                // IsAggregate is copied into a new dictionary, an empty one when the formula has
                // none.
                Result.Add(new MShModelMeasureFormulaInfo
                {
                    IList = i,
                    SessionUniqueKey = Formula.SessionUniqueKey,
                    Formula = Formula.Formula,
                    Comments = Formula.Comments,
                    IExtHeader = Formula.iExtHeader,
                    IsHierarchyFormula = IsHierarchyFormulaForAi(Formula.Formula),
                    Selections = BuildFormulaSelectionInfoForAi(Formula.Selections),
                    IsAggregate = Formula.IsAggregate == null
                        ? new Dictionary<string, bool>()
                        : Formula.IsAggregate.ToDictionary(Pair => Pair.Key, Pair => Pair.Value)
                });
            }

            return Result;
        }

        private static bool IsHierarchyFormulaForAi(string Formula)
        {
            if (string.IsNullOrWhiteSpace(Formula))
                return false;

            // Recognizes the name HIERARCHY or ИЕРАРХИЯ, ignoring case and surrounding spaces,
            // alone or followed by one brace pair holding SUM, AVERAGE, MAX or MIN: "hierarchy
            // {Sum}" is true, "HIERARCHY{MEDIAN}" and "HIERARCHY{SUM" are false.
            string Text = Formula.Trim();
            int BraceIndex = Text.IndexOf('{');
            string Name = BraceIndex < 0 ? Text : Text.Substring(0, BraceIndex).Trim();

            if (!string.Equals(Name, "HIERARCHY", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(Name, "ИЕРАРХИЯ", StringComparison.OrdinalIgnoreCase))
                return false;

            if (BraceIndex < 0)
                return true;

            if (!Text.EndsWith("}", StringComparison.Ordinal))
                return false;

            // The aggregate is the text between the first brace and the final character, trimmed.
            string Aggregate = Text.Substring(BraceIndex + 1, Text.Length - BraceIndex - 2).Trim();

            return string.Equals(Aggregate, "SUM", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(Aggregate, "AVERAGE", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(Aggregate, "MAX", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(Aggregate, "MIN", StringComparison.OrdinalIgnoreCase);
        }

        private static List<MShModelFormulaSelectionInfo> BuildFormulaSelectionInfoForAi(List<MShSelection> Selections)
        {
            List<MShModelFormulaSelectionInfo> Result = new List<MShModelFormulaSelectionInfo>();

            if (Selections == null)
                return Result;

            // Flattens each non-null selection and its non-null rules into plain info objects;
            // rule values are copied into new lists, and the filter expression is reported only as
            // present or absent.
            foreach (MShSelection Selection in Selections)
            {
                if (Selection == null)
                    continue;

                MShModelFormulaSelectionInfo SelectionInfo = new MShModelFormulaSelectionInfo
                {
                    DicCode = Selection.DicCode,
                    HierCode = Selection.HierCode,
                    FinSort = Selection.FinSort
                };

                if (Selection.Rules != null)
                {
                    foreach (SelectionRule Rule in Selection.Rules)
                    {
                        if (Rule == null)
                            continue;

                        SelectionInfo.Rules.Add(new MShModelFormulaSelectionRuleInfo
                        {
                            Action = Rule.Action,
                            OperationType = Rule.OperationType,
                            IsIcl = Rule.IsIcl,
                            HierCode = Rule.HierCode,
                            ArgInd = Rule.ArgInd,
                            ArgCode = Rule.ArgCode,
                            QuanElements = Rule.QuanElements,
                            Values = Rule.Values == null ? null : Rule.Values.ToList(),
                            SelCode = Rule.SelCode,
                            SortAD = Convert.ToString(Rule.SortAD),
                            HasExpression = Rule.FltrExpression != null
                        });
                    }
                }

                Result.Add(SelectionInfo);
            }

            return Result;
        }

        private static long GetMeasureSortNumberForAi(MShDicValue Measure)
        {
            // AttrVals[8] parsed as a long; an absent or non-numeric value sorts as 0.
            if (Measure == null || Measure.AttrVals == null || Measure.AttrVals.Length <= 8 || Measure.AttrVals[8] == null)
                return 0;

            long SortNumber;
            return long.TryParse(Convert.ToString(Measure.AttrVals[8]), out SortNumber) ? SortNumber : 0;
        }

        /// <summary>
        /// Постраничный список значений справочника с отбором по кодам и тексту
        /// </summary>
        public MShDictionaryValuesPage GetDictionaryValuesForAi(string DictionaryCode, IEnumerable<string> ValueCodes = null, string Query = null, int Offset = 0, int Limit = 50, bool IncludeDeleted = false, bool LoadIfNeeded = true)
        {
            // Limit kept between 1 and 200, default 50.
            MShDictionaryValuesPage Page = new MShDictionaryValuesPage
            {
                DictionaryCode = DictionaryCode,
                Offset = Math.Max(0, Offset),
                Limit = Math.Max(1, Math.Min(Limit <= 0 ? 50 : Limit, 200))
            };

            MShFullModel FullModel = FModel;

            if (FullModel == null && Globals.ThisAddIn != null)
                FullModel = Globals.ThisAddIn.RepositoryDev;

            if (FullModel == null || FullModel.Model == null || FullModel.Model.Dictionaries == null)
            {
                Page.Error = "Оперативная модель или словарь Dictionaries не инициализированы.";
                return Page;
            }

            MShDicValue DictionaryValue = FindGnValueForAi(DictionaryCode, false);
            string DicCode = DictionaryValue == null ? null : DictionaryValue.ValCode;
            MShDictionary Dictionary;

            if (string.IsNullOrWhiteSpace(DicCode) || !FullModel.Model.Dictionaries.TryGetValue(DicCode, out Dictionary) || Dictionary == null)
            {
                Page.Error = "Справочник с physical code/FormulaIdent '" + DictionaryCode + "' не найден.";
                return Page;
            }

            DictionaryCode = DicCode;
            Page.DictionaryCode = DicCode;

            bool IsNewObject = DictionaryValue != null && DictionaryValue.State == (int)MSHState.StatusNew;

            // A stored dictionary's Gn details are loaded first when they never were.
            if (LoadIfNeeded && !IsNewObject && DictionaryValue != null && DictionaryValue.LastLoadedTime == DateTime.MinValue)
            {
                try
                {
                    string ErrMessage;
                    int Res = GnElementsLoadOpn(DictionaryValue, out ErrMessage);

                    if (Res != 0)
                    {
                        Page.Error = ErrMessage;
                        return Page;
                    }
                }
                catch (Exception ex)
                {
                    Page.Error = ex.Message;
                    return Page;
                }
            }

            // Its values are then loaded if the dictionary is not loaded, using the model version
            // code, or "0" without a version.
            if (LoadIfNeeded && !Dictionary.IsLoaded && !IsNewObject)
            {
                try
                {
                    string VersionCode = FullModel.Model.Vers == null ? "0" : FullModel.Model.Vers.ValCode;
                    string ErrMessage;
                    int Res = Dictionary.Load(VersionCode, out ErrMessage);

                    if (Res != 0)
                    {
                        Page.Error = ErrMessage;
                        return Page;
                    }
                }
                catch (Exception ex)
                {
                    Page.Error = ex.Message;
                    return Page;
                }
            }

            // A new dictionary counts as loaded.
            Page.IsLoaded = Dictionary.IsLoaded | IsNewObject;
            Page.DictionaryName = Dictionary.ObjName;
            Page.Structure = BuildDictionaryStructureForAi(Dictionary);

            // Codes in the filter are matched ignoring case, blank ones dropped; an empty filter
            // keeps all values.
            HashSet<string> CodeFilter = ValueCodes == null
                ? null
                : new HashSet<string>(ValueCodes.Where(Code => !string.IsNullOrWhiteSpace(Code)), StringComparer.OrdinalIgnoreCase);
            string NormalizedQuery = NormalizeAiSearchText(Query);

            IEnumerable<MShDicValue> Selected = (Dictionary.Values ?? new List<MShDicValue>())
                .Where(Value => Value != null && (IncludeDeleted || Value.State != (int)MSHState.StatusDeleted));

            if (CodeFilter != null && CodeFilter.Count > 0)
                Selected = Selected.Where(Value => Value.ValCode != null && CodeFilter.Contains(Value.ValCode));

            if (!string.IsNullOrWhiteSpace(NormalizedQuery))
            {
                // The query matches the code, the name or any attribute value converted to text,
                // each normalized first.
                Selected = Selected.Where(Value =>
                    NormalizeAiSearchText(Value.ValCode).Contains(NormalizedQuery) ||
                    NormalizeAiSearchText(Value.ValName).Contains(NormalizedQuery) ||
                    (Value.AttrVals != null && Value.AttrVals.Any(Attr => NormalizeAiSearchText(Convert.ToString(Attr)).Contains(NormalizedQuery))));
            }

            List<MShDicValue> Filtered = Selected.ToList();

            Page.TotalCount = Filtered.Count;
            // Counting happens before paging, so TotalCount is the number of matches, not the size
            // of the page.
            Page.Values = Filtered.Skip(Page.Offset).Take(Page.Limit).Select(Value => BuildDictionaryValueForAi(Dictionary, Value)).ToList();
            Page.HasMore = Page.Offset + Page.Values.Count < Page.TotalCount;

            return Page;
        }

        private MShDicValue ResolveAreaValueForMeasuresForAi(string AreaIdentifier, bool IncludeDeleted, out string MatchedBy, out string Error)
        {
            MatchedBy = null;
            Error = null;

            if (Values == null || string.IsNullOrWhiteSpace(AreaIdentifier))
            {
                Error = "Не задан идентификатор области данных или табличных данных.";
                return null;
            }

            string Identifier = AreaIdentifier.Trim();

            // Candidates are areas and table data, active unless IncludeDeleted is set; objects
            // whose type cannot be read are left out.
            List<MShDicValue> Areas = Values
                .Where(Value => Value != null && (IncludeDeleted || Value.State != (int)MSHState.StatusDeleted))
                .Where(Value =>
                {
                    try
                    {
                        int GnType = Value.GetGnType();
                        return GnType == (int)MSHGnTypes.Area || GnType == (int)MSHGnTypes.TableData;
                    }
                    catch
                    {
                        return false;
                    }
                })
                .ToList();

            // A code match, ignoring case, wins first.
            MShDicValue ByCode = Areas.Find(Value => string.Equals(Value.ValCode, Identifier, StringComparison.OrdinalIgnoreCase));

            if (ByCode != null)
            {
                MatchedBy = "ObjCode";
                return ByCode;
            }

            // Next comes the formula identifier, used only when exactly one candidate has it;
            // several matches give an error listing their codes.
            List<MShDicValue> ByIdent = Areas.Where(Value => string.Equals(Value.GetGnIdnt(), Identifier, StringComparison.OrdinalIgnoreCase)).ToList();

            if (ByIdent.Count == 1)
            {
                MatchedBy = "FormulaIdent";
                return ByIdent[0];
            }

            if (ByIdent.Count > 1)
            {
                Error = "Идентификатор области '" + AreaIdentifier + "' неоднозначен по FormulaIdent. Используйте физический ObjCode: " +
                        string.Join(", ", ByIdent.Select(Value => Value.ValCode)) + ".";
                return null;
            }

            // Last comes the exact name in culture order ignoring case, checked against ValName,
            // short name and long name, with the same ambiguity rule.
            List<MShDicValue> ByName = Areas.Where(Value =>
                string.Equals(Value.ValName, Identifier, StringComparison.CurrentCultureIgnoreCase) ||
                string.Equals(Value.GetShortName(), Identifier, StringComparison.CurrentCultureIgnoreCase) ||
                string.Equals(Value.GetLongName(), Identifier, StringComparison.CurrentCultureIgnoreCase)).ToList();

            if (ByName.Count == 1)
            {
                MatchedBy = "Name";
                return ByName[0];
            }

            if (ByName.Count > 1)
            {
                Error = "Наименование области '" + AreaIdentifier + "' неоднозначно. Используйте физический ObjCode: " +
                        string.Join(", ", ByName.Select(Value => Value.ValCode)) + ".";
                return null;
            }

            Error = "Область данных или табличные данные с ObjCode, FormulaIdent или точным именем '" + AreaIdentifier + "' не найдены.";
            return null;
        }

        private MShDicValue FindGnValueForAi(string GnCodeOrFormulaIdent, bool IncludeDeleted)
        {
            if (Values == null || string.IsNullOrWhiteSpace(GnCodeOrFormulaIdent))
                return null;

            string Locator = GnCodeOrFormulaIdent.Trim();

            // The trimmed locator is matched against codes first, ignoring case, and the first
            // match is returned.
            MShDicValue ByCode = Values.Find(Value => Value != null &&
                                                      (IncludeDeleted || Value.State != (int)MSHState.StatusDeleted) &&
                                                      string.Equals(Value.ValCode, Locator, StringComparison.OrdinalIgnoreCase));

            if (ByCode != null)
                return ByCode;

            List<MShDicValue> ByIdent = Values.Where(Value => Value != null &&
                                                              (IncludeDeleted || Value.State != (int)MSHState.StatusDeleted) &&
                                                              string.Equals(Value.GetGnIdnt(), Locator, StringComparison.OrdinalIgnoreCase)).ToList();

            // Otherwise a formula identifier is used only when exactly one object has it; none or
            // several give null.
            return ByIdent.Count == 1 ? ByIdent[0] : null;
        }

        private MShGnObjectReference BuildGnReferenceForAi(MShDicValue Value, string Path)
        {
            if (Value == null)
                return null;

            int GnType = Value.GetGnType();

            // Name falls back from ValName to the short name; ActiveChildCount scans the whole
            // register for active objects whose parent is this code.
            return new MShGnObjectReference
            {
                ObjectId = Value.ValCode,
                ObjectType = MShGnOperationsRegistrar.GetObjectTypeKey((MSHGnTypes)GnType),
                GnType = GnType,
                GnTypeName = ((MSHGnTypes)GnType).ToString(),
                Name = !string.IsNullOrWhiteSpace(Value.ValName) ? Value.ValName : Value.GetShortName(),
                FullName = Value.GetLongName(),
                FormulaIdent = Value.GetGnIdnt(),
                DictionaryCode = Value.GetGnDicCode(),
                ParentId = Value.GetGnParentSafeForAi(),
                SortNumber = Value.GetGnSortNumberSafeForAi(),
                Path = Path,
                State = Value.State,
                IsDeleted = Value.State == (int)MSHState.StatusDeleted,
                ActiveChildCount = Values == null ? 0 : Values.Count(Child => Child != null &&
                                                                            Child.State != (int)MSHState.StatusDeleted &&
                                                                            string.Equals(Child.GetGnParentSafeForAi(), Value.ValCode, StringComparison.OrdinalIgnoreCase))
            };
        }

        private List<MShGnObjectReference> GetGnAncestorsForAi(string GnCode)
        {
            List<MShGnObjectReference> Ancestors = new List<MShGnObjectReference>();
            HashSet<string> Visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            MShDicValue Current = FindGnValueForAi(GnCode, true);
            // MaxDepth and Visited both stop the walk if parent links form a loop; deleted
            // ancestors are included.
            int MaxDepth = Values == null ? 0 : Values.Count + 1;

            while (Current != null && Ancestors.Count < MaxDepth)
            {
                string ParentCode = Current.GetGnParentSafeForAi();

                if (string.IsNullOrWhiteSpace(ParentCode) || !Visited.Add(ParentCode))
                    break;

                MShDicValue Parent = FindGnValueForAi(ParentCode, true);

                if (Parent == null)
                    break;

                Ancestors.Add(BuildGnReferenceForAi(Parent, GetGnPathForAi(Parent.ValCode)));
                Current = Parent;
            }

            // Built from the object upward and then reversed, so the root comes first and the
            // direct parent last.
            Ancestors.Reverse();
            return Ancestors;
        }

        private string GetGnPathForAi(string GnCode)
        {
            if (string.IsNullOrWhiteSpace(GnCode))
                return null;

            List<string> Names = new List<string>();
            HashSet<string> Visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            MShDicValue Current = FindGnValueForAi(GnCode, true);
            int MaxDepth = Values == null ? 0 : Values.Count + 1;

            // Collects a display name for the object and each ancestor, preferring ValName, then
            // the short name, then the code; a repeated code ends the walk.
            while (Current != null && Names.Count < MaxDepth && Visited.Add(Current.ValCode))
            {
                string Name = !string.IsNullOrWhiteSpace(Current.ValName)
                    ? Current.ValName
                    : !string.IsNullOrWhiteSpace(Current.GetShortName()) ? Current.GetShortName() : Current.ValCode;

                Names.Add(Name);

                string ParentCode = Current.GetGnParentSafeForAi();
                Current = string.IsNullOrWhiteSpace(ParentCode) ? null : FindGnValueForAi(ParentCode, true);
            }

            Names.Reverse();
            // Reversed and joined with "/": an object Q1 under Plan under Model gives
            // "Model/Plan/Q1".
            return string.Join("/", Names.ToArray());
        }

        /// <summary>
        /// Сведения о подчиненных объектах, которые будут удалены вместе с объектом GnCode
        /// </summary>
        private JObject BuildDeleteImpactForAi(string GnCode)
        {
            List<MShDicValue> Descendants = new List<MShDicValue>();

            if (Values != null && !string.IsNullOrWhiteSpace(GnCode))
            {
                // Breadth-first over active objects whose parent code matches, ignoring case;
                // Visited, seeded with the object's own code, keeps each descendant once and
                // leaves the object itself out.
                Queue<string> Pending = new Queue<string>();
                HashSet<string> Visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                Pending.Enqueue(GnCode);
                Visited.Add(GnCode);

                while (Pending.Count > 0)
                {
                    string ParentCode = Pending.Dequeue();

                    foreach (MShDicValue Child in Values.Where(Value => Value != null &&
                                                                        Value.State != (int)MSHState.StatusDeleted &&
                                                                        string.Equals(Value.GetGnParentSafeForAi(), ParentCode, StringComparison.OrdinalIgnoreCase)))
                    {
                        if (string.IsNullOrWhiteSpace(Child.ValCode) || !Visited.Add(Child.ValCode))
                            continue;

                        Descendants.Add(Child);
                        Pending.Enqueue(Child.ValCode);
                    }
                }
            }

            JObject ByType = new JObject();

            // Counts descendants per type under keys of the form "<type number>:<type name>", with
            // "Unknown" for numbers outside MSHGnTypes; a type that cannot be read is grouped
            // under -1.
            foreach (IGrouping<int, MShDicValue> Group in Descendants
                .GroupBy(Item =>
                {
                    try
                    {
                        return Item.GetGnType();
                    }
                    catch
                    {
                        return -1;
                    }
                })
                .OrderBy(Item => Item.Key))
            {
                string TypeName = Enum.IsDefined(typeof(MSHGnTypes), Group.Key) ? ((MSHGnTypes)Group.Key).ToString() : "Unknown";
                ByType[Convert.ToString(Group.Key) + ":" + TypeName] = Group.Count();
            }

            // At most 100 descendants are returned in full; isTruncated reports when there were
            // more.
            List<MShGnObjectReference> References = Descendants
                .Take(100)
                .Select(Value => BuildGnReferenceForAi(Value, GetGnPathForAi(Value.ValCode)))
                .ToList();

            int DirectChildrenCount = Values == null ? 0 : Values.Count(Value => Value != null &&
                                                                               Value.State != (int)MSHState.StatusDeleted &&
                                                                               string.Equals(Value.GetGnParentSafeForAi(), GnCode, StringComparison.OrdinalIgnoreCase));

            // The fingerprint input is the code, the direct child count and every descendant's
            // "code:type", sorted ignoring case, so it does not depend on the order of the walk.
            string FingerprintSource = (GnCode ?? string.Empty) + "|" + DirectChildrenCount.ToString() + "|" +
                string.Join("|", Descendants
                    .Select(Value =>
                    {
                        int GnType;
                        try
                        {
                            GnType = Value.GetGnType();
                        }
                        catch
                        {
                            GnType = -1;
                        }

                        return (Value.ValCode ?? string.Empty) + ":" + GnType.ToString();
                    })
                    .OrderBy(Value => Value, StringComparer.OrdinalIgnoreCase));

            string Fingerprint;

            using (SHA256 Hash = SHA256.Create())
            {
                // SHA-256 over the UTF-8 text, written as 64 lower-case hex characters with the
                // separators removed; the same descendants and types always give the same string.
                byte[] HashBytes = Hash.ComputeHash(Encoding.UTF8.GetBytes(FingerprintSource));
                Fingerprint = BitConverter.ToString(HashBytes).Replace("-", string.Empty).ToLowerInvariant();
            }

            return new JObject
            {
                ["directChildrenCount"] = DirectChildrenCount,
                ["descendantCount"] = Descendants.Count,
                ["returnedDescendantCount"] = References.Count,
                ["descendants"] = JArray.FromObject(References),
                ["isTruncated"] = Descendants.Count > References.Count,
                ["descendantsByType"] = ByType,
                ["isCascade"] = Descendants.Count > 0,
                ["fingerprint"] = Fingerprint
            };
        }

        private JObject BuildDictionaryInfoForAi(MShDicValue GeneralValue)
        {
            if (GeneralValue == null)
                return null;

            MShFullModel FullModel = FModel;

            if (FullModel == null && Globals.ThisAddIn != null)
                FullModel = Globals.ThisAddIn.RepositoryDev;

            if (FullModel == null || FullModel.Model == null || FullModel.Model.Dictionaries == null)
                return null;

            string DicCode = null;
            int GnType = GeneralValue.GetGnType();

            // The dictionary is the object itself for user and system dictionaries, the referenced
            // one for an alias, and the parent for an attribute or hierarchy; other types give
            // null.
            if (GnType == (int)MSHGnTypes.UserDictionary || GnType == (int)MSHGnTypes.SystemDictionary)
                DicCode = GeneralValue.ValCode;
            else if (GnType == (int)MSHGnTypes.UserDictionaryAlias)
                DicCode = GeneralValue.GetGnDicCode();
            else if (GnType == (int)MSHGnTypes.DicAttribute || GnType == (int)MSHGnTypes.UserHierarchy)
                DicCode = GeneralValue.GetGnParentSafeForAi();

            MShDictionary Dictionary;

            if (string.IsNullOrWhiteSpace(DicCode) || !FullModel.Model.Dictionaries.TryGetValue(DicCode, out Dictionary) || Dictionary == null)
                return null;

            JObject Info = BuildDictionaryStructureForAi(Dictionary);
            Info["propertyPatch"] = BuildDictionaryPropertyPatchForAi(Dictionary);
            Info["savedSelections"] = BuildSavedSelectionsForAi(Dictionary);
            Info["isLoaded"] = Dictionary.IsLoaded;
            Info["valueCount"] = Dictionary.Values == null ? 0 : Dictionary.Values.Count(Value => Value != null && Value.State != (int)MSHState.StatusDeleted);
            // The availability check can load the dictionary's details as a side effect.
            Info["valuesAvailability"] = JObject.FromObject(GetDictionaryValuesAvailabilityForAi(DicCode));

            return Info;
        }

        private static JObject BuildDictionaryStructureForAi(MShDictionary Dictionary)
        {
            if (Dictionary == null)
                return null;

            JObject Structure = new JObject();
            Structure["gnCode"] = Dictionary.ObjCode;
            Structure["name"] = Dictionary.ObjName;
            Structure["fullName"] = Dictionary.ObjFullName;
            Structure["formulaIdent"] = Dictionary.FormulaIdent;
            // Each attribute and hierarchy keeps its original list index even when null entries
            // are skipped.
            Structure["attributes"] = new JArray((Dictionary.AttrList ?? new List<MShObjectAttributeHierarchy>())
                .Select((Item, Index) => new { Item, Index })
                .Where(Pair => Pair.Item != null)
                .Select(Pair => MShObjectAttributeHierarchyAiExtensions.GetAiFieldDescription(Pair.Item, Pair.Index)));
            Structure["hierarchies"] = new JArray((Dictionary.HierList ?? new List<MShObjectAttributeHierarchy>())
                .Select((Item, Index) => new { Item, Index })
                .Where(Pair => Pair.Item != null)
                .Select(Pair => MShObjectAttributeHierarchyAiExtensions.GetAiFieldDescription(Pair.Item, Pair.Index)));

            return Structure;
        }

        private static JObject BuildDictionaryPropertyPatchForAi(MShDictionary Dictionary)
        {
            if (Dictionary == null)
                return null;

            // Raw dictionary properties, with null collections written as empty arrays.
            return new JObject
            {
                ["TableName"] = Dictionary.TableName,
                ["KeyCodeFieldName"] = Dictionary.KeyCodeFieldName,
                ["KeyCodeFieldType"] = Dictionary.KeyCodeFieldType,
                ["DescFieldName"] = Dictionary.DescFieldName,
                ["SortFieldName"] = Dictionary.SortFieldName,
                ["IsFilterVers"] = Dictionary.IsFilterVers,
                ["IsFilterLang"] = Dictionary.IsFilterLang,
                ["LdSrc"] = Dictionary.LdSrc,
                ["AttrIdntWithRefKey"] = Dictionary.AttrIdntWithRefKey,
                ["DicDbConnectionCode"] = Dictionary.DicDbConnectionCode,
                ["IsManageFileVisible"] = Dictionary.IsManageFileVisible,
                ["AddDvTables"] = Dictionary.AddDvTables == null ? new JArray() : JArray.FromObject(Dictionary.AddDvTables),
                ["DicTableFields"] = Dictionary.DicTableFields == null ? new JArray() : JArray.FromObject(Dictionary.DicTableFields),
                ["WebResourcesDB"] = Dictionary.WebResourcesDB == null ? new JArray() : JArray.FromObject(Dictionary.WebResourcesDB)
            };
        }

        private static JArray BuildSavedSelectionsForAi(MShDictionary Dictionary)
        {
            JArray Result = new JArray();

            // A null SavedSelection gives an empty array; null entries are skipped.
            foreach (MShSelection Selection in Dictionary.SavedSelection ?? new List<MShSelection>())
            {
                if (Selection == null)
                    continue;

                Result.Add(new JObject
                {
                    ["objCode"] = Selection.ObjCode,
                    ["name"] = Selection.ObjName,
                    ["fullName"] = Selection.ObjFullName,
                    ["formulaIdent"] = Selection.FormulaIdent,
                    ["dictionaryCode"] = Selection.DicCode,
                    ["hierarchyCode"] = Selection.HierCode,
                    ["rules"] = Selection.Rules == null ? new JArray() : JArray.FromObject(Selection.Rules),
                    ["sort"] = Selection.FinSort
                });
            }

            return Result;
        }

        private static JObject BuildDictionaryValueForAi(MShDictionary Dictionary, MShDicValue Value)
        {
            JObject Attributes = new JObject();

            // Attribute values are keyed by the field key of the attribute at the same index, null
            // when the value's array is shorter; two fields with the same key end up as one entry,
            // the later one winning.
            for (int i = 0; i < (Dictionary.AttrList == null ? 0 : Dictionary.AttrList.Count); i++)
            {
                MShObjectAttributeHierarchy Attr = Dictionary.AttrList[i];
                string Key = GetDictionaryFieldKeyForAi(Attr, i, "attribute");
                object AttrValue = Value.AttrVals != null && i < Value.AttrVals.Length ? Value.AttrVals[i] : null;

                Attributes[Key] = AttrValue == null ? JValue.CreateNull() : JToken.FromObject(AttrValue);
            }

            JObject Hierarchies = new JObject();

            for (int i = 0; i < (Dictionary.HierList == null ? 0 : Dictionary.HierList.Count); i++)
            {
                MShObjectAttributeHierarchy Hier = Dictionary.HierList[i];
                string Key = GetDictionaryFieldKeyForAi(Hier, i, "hierarchy");
                (bool, string, long) Link = Value.HierLinks != null && i < Value.HierLinks.Length ? Value.HierLinks[i] : (false, null, 0L);

                // Hierarchy links beyond the value's array are reported as not included, with no
                // parent and sort number 0.
                Hierarchies[Key] = new JObject
                {
                    ["isIncluded"] = Link.Item1,
                    ["parentCode"] = Link.Item2 == null ? JValue.CreateNull() : (JToken)Link.Item2,
                    ["sortNumber"] = Link.Item3
                };
            }

            // originalValCode is the loaded code when one is set, so a value whose code changed
            // still shows the code it was loaded with.
            return new JObject
            {
                ["valCode"] = Value.ValCode,
                ["originalValCode"] = !string.IsNullOrWhiteSpace(Value.LoadedValCode)
                    ? (JToken)Value.LoadedValCode
                    : Value.ValCode == null ? JValue.CreateNull() : (JToken)Value.ValCode,
                ["valName"] = Value.ValName == null ? JValue.CreateNull() : (JToken)Value.ValName,
                ["attributes"] = Attributes,
                ["hierarchies"] = Hierarchies,
                ["state"] = Value.State,
                ["isDeleted"] = Value.State == (int)MSHState.StatusDeleted
            };
        }

        private static string GetDictionaryFieldKeyForAi(MShObjectAttributeHierarchy Field, int Index, string Prefix)
        {
            // Key precedence is formula identifier, code, name, full name; with none of them, the
            // prefix and index, such as "attribute_3".
            if (Field != null)
            {
                if (!string.IsNullOrWhiteSpace(Field.FormulaIdent))
                    return Field.FormulaIdent;

                if (!string.IsNullOrWhiteSpace(Field.ObjCode))
                    return Field.ObjCode;

                if (!string.IsNullOrWhiteSpace(Field.ObjName))
                    return Field.ObjName;

                if (!string.IsNullOrWhiteSpace(Field.ObjFullName))
                    return Field.ObjFullName;
            }

            return Prefix + "_" + Index.ToString();
        }

        private static int CalculateAiSearchScore(MShDicValue Value, string Path, string Query, out string MatchedBy, out bool IsExact)
        {
            MatchedBy = null;
            IsExact = false;

            // With no query every object scores 1.
            if (string.IsNullOrWhiteSpace(Query))
                return 1;

            // Fields and their base weights: code 1000, formula identifier 900, name 800, full
            // name 700, path 500.
            List<Tuple<string, string, int>> Fields = new List<Tuple<string, string, int>>
            {
                Tuple.Create("objectId", NormalizeAiSearchText(Value.ValCode), 1000),
                Tuple.Create("formulaIdent", NormalizeAiSearchText(Value.GetGnIdnt()), 900),
                Tuple.Create("name", NormalizeAiSearchText(!string.IsNullOrWhiteSpace(Value.ValName) ? Value.ValName : Value.GetShortName()), 800),
                Tuple.Create("fullName", NormalizeAiSearchText(Value.GetLongName()), 700),
                Tuple.Create("path", NormalizeAiSearchText(Path), 500)
            };

            int BestScore = 0;

            foreach (Tuple<string, string, int> Field in Fields)
            {
                if (string.IsNullOrWhiteSpace(Field.Item2))
                    continue;

                int Score = 0;
                bool Exact = string.Equals(Field.Item2, Query, StringComparison.Ordinal);

                // An exact match adds 2000 and a prefix 1000, a substring nothing: the query
                // "sales" scores 1800 on the name "sales plan" and 3000 on a code equal to
                // "sales".
                if (Exact)
                    Score = Field.Item3 + 2000;
                else if (Field.Item2.StartsWith(Query, StringComparison.Ordinal))
                    Score = Field.Item3 + 1000;
                else if (Field.Item2.Contains(Query))
                    Score = Field.Item3;

                // The best field wins; on a tie the earlier field is kept, since only a strictly
                // higher score replaces it.
                if (Score > BestScore)
                {
                    BestScore = Score;
                    MatchedBy = Field.Item1;
                    IsExact = Exact;
                }
            }

            return BestScore;
        }

        private static string NormalizeAiSearchText(string Text)
        {
            // Null or blank text becomes empty; otherwise it is trimmed and lower-cased with the
            // invariant culture, so the Ordinal comparisons in the scoring ignore case.
            return string.IsNullOrWhiteSpace(Text) ? string.Empty : Text.Trim().ToLowerInvariant();
        }

        public void Copy(MSHGeneralObjects Dest)
        {
            // Copies the base dictionary state and shares FModel; UpdateStatuses and the mappings
            // are not copied.
            base.Copy(Dest);
            Dest.FModel = FModel;
        }

        public new MSHGeneralObjects Clone()
        {
            // Hides the base Clone so the copy is an MSHGeneralObjects; its flags and mappings are
            // the fresh objects from the field initializers.
            MSHGeneralObjects Result = new MSHGeneralObjects();
            Copy(Result);
            return Result;
        }

        /// <summary>
        /// Преобразует правила форматирования областей и табличных данных в формат версии 8 и сохраняет объекты
        /// </summary>
        public void UpdateAreaTableDataAxisRuleFromV7ToV8()
        {
            string ErrMessage;
            // Loads every sheet first; nothing is converted when that load fails.
            int Res = Globals.ThisAddIn.RepositoryDev.Model.AllSheetsLoad(Globals.ThisAddIn.RepositoryDev, null, out ErrMessage);

            if (Res == 0)
            {
                // Every area and table object in this register, whatever its state, has its format
                // rules converted, gets edition state 2 and is flagged, table data as a general
                // object and areas for parameters, so that the save writes it.
                foreach (MShDicValue Value in Values)
                    if (Value.GetGnType() == (int)MSHGnTypes.Area || Value.GetGnType() == (int)MSHGnTypes.TableData)
                    {
                        Value.Area.Item1.FormatRuleFromV7ToV8();
                        Value.SetEditionState(2);
                        Globals.ThisAddIn.RepositoryDev.Model.General.UpdateStatuses.SetUpdate(Value.ValCode,
                            Value.GetGnType() == (int)MSHGnTypes.TableData ? MSHUpdateObject.GeneralObject : MSHUpdateObject.AreaParameters);
                    }

                // Flags and the save go through RepositoryDev's register rather than through this
                // instance.
                Res = Globals.ThisAddIn.RepositoryDev.Model.General.SaveAllGnObjectsOpn(out ErrMessage);
            }

            // The result is shown to the user as a message in both cases.
            if (Res == 0)
                MShMessage.Information("Правила форматирования преобразованы для версии 8", "Сообщение");
            else
                MShMessage.MShError(Res, ErrMessage, "ERROR");
        }

        /// <summary>
        /// Undo data for one dictionary edit: the dictionary's code, a clone of it, the flags, and
        /// clones of the related Gn objects keyed by code, ignoring case.
        /// </summary>
        private sealed class MShDictionaryStructureSnapshot
        {
            public string DictionaryCode;
            public MShDictionary Dictionary;
            public MShUpdateStatuses UpdateStatuses;
            public Dictionary<string, MShDicValue> GeneralValues = new Dictionary<string, MShDicValue>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Undo data for a whole save: the flags, the live values in list order, each live value
        /// mapped to its clone, and each dictionary code mapped to its live instance and a clone.
        /// </summary>
        private sealed class MShGeneralSaveSnapshot
        {
            public MShUpdateStatuses UpdateStatuses;
            public List<MShDicValue> GeneralOrder = new List<MShDicValue>();
            /// <summary>
            /// Keyed by the live instance, so restore copies back into the same objects that other
            /// code holds.
            /// </summary>
            public Dictionary<MShDicValue, MShDicValue> GeneralValues = new Dictionary<MShDicValue, MShDicValue>();
            public Dictionary<string, Tuple<MShDictionary, MShDictionary>> Dictionaries = new Dictionary<string, Tuple<MShDictionary, MShDictionary>>(StringComparer.OrdinalIgnoreCase);
        }
    }

}
