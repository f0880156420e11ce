/*
 * Holds the in-memory model of one storage version and fills it from the data store through
 * Globals.ThisAddIn.Loader. The model is made of the general objects directory (General), the
 * measures list, the measure type list, other dictionaries built from General entries, named data
 * objects (Data) and common formulas. MShModel_DefStructue sets up the fixed structure of the
 * three built-in dictionaries. ModelLoad then loads General for the version in Vers and turns
 * General entries into dictionary shells, current-value objects and area table data, before
 * loading measures and storage parameters. Dictionary contents and sheets are loaded later by
 * AllDictionariesLoad and AllSheetsLoad_sub; the ...Opn wrappers open a connection only when the
 * loader has none and close it afterwards. The many Get... helpers find General and Measures
 * entries by code, identifier or index through linear searches, and Copy and Clone duplicate the
 * model.
 */
using ElveBex.MSHData;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElveBex.DraroTro
{
    /// <summary>
    /// Методы и функции для загрузки модели данных
    /// </summary>
    [Serializable()]
    public class MShModel
    {
        /// <summary>
        /// The constructor leaves the structure empty. The three built-in dictionaries are only
        /// described and registered in Dictionaries once MShModel_DefStructue runs, either called
        /// directly or through Clear.
        /// </summary>
        public MShModel() { }

        // Инициализация структуры модели
        public void MShModel_DefStructue()
        {
            //General.
            General.MSHGeneralObjects_DefStructure();

            //Таблица мер
            Measures.ObjCode = Properties.Settings.Default.MeasuresCode;
            // The measures dictionary takes its code from the application settings.
            // ModelDictionaryInit searches General for the same setting to rename it,
            // GetMeasQDRDimList drops it from dimension lists, and GetAreasDics puts it first.
            Measures.ObjName = "Показатели модели";
            // MEASURES is the prefix that the FormulaIdent of each formula-visible attribute below
            // shares, e.g. MEASURES_ShName or MEASURES_Unit; attributes with a null FormulaIdent
            // get no such name.
            Measures.FormulaIdent = "MEASURES";
            Measures.ObjType = 0;
            Measures.KeyCodeFieldName = "MEASURES_Code";
            Measures.KeyCodeFieldType = "TEXT";

            // The order of this list fixes the positions that other methods read as raw AttrVals
            // indices, and the ArgumentsIndex values in DicTableFields follow the same order.
            // These are 2 AreaCode, 4 WorkBookIdnt, 5 SheetIdnt, 6 MeasureIdnt and 7 MeasType.
            // Inserting or reordering entries shifts every one of them.
            Measures.AttrList = new List<MShObjectAttributeHierarchy>
            {
                new MShObjectAttributeHierarchy() {
                    // Attributes that name a table and field are read from that column. ShtCode
                    // has none and comes from the main table's ShtRef column (ArgumentsIndex 3).
                    // WorkBookIdnt and SheetIdnt have no column at all and are written after
                    // loading by ModelLoadMeasures.
                    ObjCode ="ShName", ObjName ="Короткое наименование", ObjTableName ="MSHShtFldAttrRus",
                    ObjFieldName ="ShtFldAttrShName", ObjectValType = "TEXT",
                    FormulaIdent = "MEASURES_ShName"},
                new MShObjectAttributeHierarchy
                {
                        ObjCode = "LngName",
                        ObjName = "Полное наименование",
                        ObjTableName = "MSHShtFldAttrRus",
                        ObjFieldName = "ShtFldAttrLngName",
                        ObjectValType = "TEXT",
                        FormulaIdent = "MEASURES_LngName"
                },
                new MShObjectAttributeHierarchy
                {
                        ObjCode = "AreaCode",
                        ObjName = "Код области данных",
                        ObjTableName = "MSHShtFields",
                        ObjFieldName = "ShtFieldArRef",
                        ObjectValType = "INTEGER",
                        FormulaIdent="MEASURES_AreaCode"
                },
                new MShObjectAttributeHierarchy
                {
                        ObjCode = "ShtCode",
                        ObjName = "Код листа",
                        DicCode = "MShGeneral",
                        ObjectValType = "INTEGER",
                        FormulaIdent = null
                },
                new MShObjectAttributeHierarchy
                {
                        ObjCode = "WorkBookIdnt",
                        ObjName = "Идентификатор электронной книги",
                        ObjectValType = "TEXT",
                        FormulaIdent = null
                },
                new MShObjectAttributeHierarchy
                {
                        ObjCode = "SheetIdnt",
                        ObjName = "Идентификатор листа",
                        ObjectValType = "TEXT",
                        FormulaIdent = null
                },
                new MShObjectAttributeHierarchy
                {
                        ObjCode = "MeasureIdnt",
                        ObjName = "Идентификатор переменной",
                        ObjTableName = "MSHShtFldAttr",
                        ObjFieldName = "ShtFieldFrmlIdnt",
                        ObjectValType = "TEXT",
                        FormulaIdent = "MEASURES_Idnt"
                },
                new MShObjectAttributeHierarchy
                {
                        ObjCode = "MeasType",
                        ObjName = "Тип данных переменной",
                        DicCode = "MShMeasTypes",
                        ObjTableName = "MSHShtFldAttr",
                        ObjFieldName = "ShtFldAttrType",
                        ObjectValType = "RELATION",
                        FormulaIdent = null
                },
                new MShObjectAttributeHierarchy
                {
                        ObjCode = "SortNum",
                        ObjName = "Номер для сортировки",
                        ObjTableName = "MSHShtFldAttr",
                        ObjFieldName = "ShtFldAttrSortNumber",
                        ObjectValType = "INTEGER",
                        FormulaIdent = null
                },
                new MShObjectAttributeHierarchy
                {
                        ObjCode = "Unit",
                        ObjName = "Ед.изм.",
                        ObjTableName = "MSHShtFldAttr",
                        ObjFieldName = "ShtFldAttrUnit",
                        ObjectValType = "TEXT",
                        FormulaIdent = "MEASURES_Unit"
                },
                new MShObjectAttributeHierarchy
                {
                        ObjCode = "Fltr",
                        ObjName = "Фильтр",
                        ObjTableName = "MSHShtFldAttr",
                        ObjFieldName = "ShtFldAttrFltr",
                        ObjectValType = "TEXT",
                        FormulaIdent = null
                }
            };

            // Measure rows come from MSHShtFieldsLD, with further values taken from the tables
            // listed in AddDvTables. IsFilterVers marks this dictionary for filtering by the
            // version code that ModelLoadMeasures passes.
            Measures.TableName = "MSHShtFieldsLD";
            Measures.IsFilterVers = true;
            // Each entry gives a column a role. DimValue VariableCode marks the key column
            // ShtFieldCode and VariableName the name column. Every VariableAddName entry feeds the
            // attribute at its ArgumentsIndex, so positions 4 and 5 have no entry.
            // ShtFldAttrShName appears twice: once without a table as the name, and once from
            // MSHShtFldAttrRus as attribute 0.
            Measures.DicTableFields = new List<MShDicTableField>
            {
                new MShDicTableField()
                {
                        FieldName = "ShtFieldCode",
                        AddDVTableName = "MSHShtFields",
                        TypeValue = "INTEGER",
                        DimValue = (int)MSHGnTypes.VariableCode
                },
                new MShDicTableField()
                {
                        FieldName = "ShtFldAttrShName",
                        TypeValue = "TEXT",
                        DimValue = (int)MSHGnTypes.VariableName
                },
                    new MShDicTableField()
                {
                        FieldName = "ShtFldAttrShName",
                        AddDVTableName = "MSHShtFldAttrRus",
                        TypeValue = "TEXT",
                        DimValue = (int)MSHGnTypes.VariableAddName,
                        ArgumentsIndex=0
                },
                    new MShDicTableField()
                {
                        FieldName = "ShtFldAttrLngName",
                        AddDVTableName = "MSHShtFldAttrRus",
                        TypeValue = "TEXT",
                        DimValue = (int)MSHGnTypes.VariableAddName,
                        ArgumentsIndex=1
                } ,
                new MShDicTableField()
                {
                        FieldName = "ShtFieldArRef",
                        AddDVTableName = "MSHShtFields",
                        TypeValue = "INTEGER",
                        DimValue = (int)MSHGnTypes.VariableAddName,
                        ArgumentsIndex=2
                },
                new MShDicTableField()
                {
                        FieldName = "ShtRef",
                        TypeValue = "INTEGER",
                        DimValue = (int)MSHGnTypes.VariableAddName,
                        ArgumentsIndex=3
                },
                new MShDicTableField()
                {
                        FieldName = "ShtFieldFrmlIdnt",
                        AddDVTableName = "MSHShtFldAttr",
                        TypeValue = "TEXT",
                        DimValue = (int)MSHGnTypes.VariableAddName,
                        ArgumentsIndex=6
                },
                 new MShDicTableField()
                    {
                        FieldName = "ShtFldAttrType",
                        AddDVTableName = "MSHShtFldAttr",
                        TypeValue = "RELATION",
                        DimValue = (int)MSHGnTypes.VariableAddName,
                        ArgumentsIndex=7
                    },
                    new MShDicTableField()
                    {
                        FieldName = "ShtFldAttrSortNumber",
                        AddDVTableName = "MSHShtFldAttr",
                        TypeValue = "INTEGER",
                        DimValue = (int)MSHGnTypes.VariableAddName,
                        ArgumentsIndex=8
                    },
                    new MShDicTableField()
                    {
                        FieldName = "ShtFldAttrUnit",
                        AddDVTableName = "MSHShtFldAttr",
                        TypeValue = "TEXT",
                        DimValue = (int)MSHGnTypes.VariableAddName,
                        ArgumentsIndex=9
                    },
                    new MShDicTableField()
                    {
                        FieldName = "ShtFldAttrFltr",
                        AddDVTableName = "MSHShtFldAttr",
                        TypeValue = "TEXT",
                        DimValue = (int)MSHGnTypes.VariableAddName,
                        ArgumentsIndex=10
                    }
                };

            // Each additional table is identified by an INTEGER code field and has its own
            // start-date field. Only MSHShtFldAttrRus is language-dependent, through GnLangRef,
            // and only MSHShtFields names an IsDeleted field.
            Measures.AddDvTables = new List<MShDicTableName>
                {
                    new MShDicTableName()
                    {
                        TableName = "MSHShtFields",
                        CodeFieldName = "ShtFieldCode",
                        CodeFieldType = "INTEGER",
                        BegDateFieldName = "ShtFieldBegDate",
                        IsDeletedFieldName = "IsDeleted",
                        IsLang = false
                    },
                    new MShDicTableName()
                    {
                        TableName = "MSHShtFldAttrRus",
                        CodeFieldName = "ShtFldRef",
                        CodeFieldType = "INTEGER",
                        BegDateFieldName = "ShtFldAttrBegDate",
                        IsLang = true,
                        LangFieldName = "GnLangRef"
                    },
                    new MShDicTableName()
                    {
                        TableName = "MSHShtFldAttr",
                        CodeFieldName = "ShtFldRef",
                        CodeFieldType = "INTEGER",
                        BegDateFieldName = "ShtFldAttrBegDate",
                        IsLang = false
                    }
                };

            // Справочник "Типы показателей" (типы данных переменных)
            MeasTypes.ObjCode = "MShMeasTypes";
            // MeasTypes gets its values directly here and is given no table name, attributes or
            // hierarchies. Its ObjCode MShMeasTypes is the DicCode of the MeasType attribute of
            // Measures, which links the two.
            MeasTypes.ObjName = "Типы показателей";
            MeasTypes.ObjType = 0;
            MeasTypes.FormulaIdent = null;
            MeasTypes.AttrList = new List<MShObjectAttributeHierarchy>();
            MeasTypes.HierList = new List<MShObjectAttributeHierarchy>();

            // Типы данных листов книг : 
            // наименования значений параметра MSHShtFldAttrType из таблицы MSHShtFldAttr
            MeasTypes.Values = new List<MShDicValue>
            {
                    new MShDicValue()
                    {
                        // ValCode and ValName are the same text for each of the seven types. These
                        // codes are the values a measure's MeasType attribute (column
                        // ShtFldAttrType) refers to, and GetMeasTypeByIdnt returns that stored
                        // value as text.
                        ValCode = "DOUBLE",
                        ValName = "DOUBLE"
                    },
                    new MShDicValue()
                    {
                        ValCode = "BOOL",
                        ValName = "BOOL"
                    },
                    new MShDicValue()
                    {
                        ValCode = "TEXT",
                        ValName = "TEXT"
                    },
                    new MShDicValue()
                    {
                        ValCode = "INTEGER",
                        ValName = "INTEGER"
                    },
                    new MShDicValue()
                    {
                        ValCode = "DATE",
                        ValName = "DATE"
                    },
                    new MShDicValue()
                    {
                        ValCode = "LONG",
                        ValName = "LONG"
                    },
                    new MShDicValue()
                    {
                        ValCode = "DECIMAL",
                        ValName = "DECIMAL"
                    },
                };

            // Registering by ObjCode makes the three built-in objects reachable through
            // Dictionaries like any other dictionary. An entry with the same code is overwritten
            // rather than duplicated, so calling this method again is harmless.
            Dictionaries[General.ObjCode] = General;
            Dictionaries[Measures.ObjCode] = Measures;
            Dictionaries[MeasTypes.ObjCode] = MeasTypes;
        }

        /// <summary>
        /// Очистка
        /// </summary>
        private void Clear()
        {
            // Dictionaries, data objects and formulas are emptied, and the three built-in objects
            // are replaced by fresh ones before MShModel_DefStructue rebuilds them. After Clear
            // the model holds only the fixed structure and needs a new load. Vers and IsLoaded are
            // not touched here.
            Dictionaries.Clear();
            Data.Clear();
            ComFormulas.Clear();
            General = new MSHGeneralObjects();
            Measures = new MShDictionary();
            MeasTypes = new MShDictionary();
            MShModel_DefStructue();
        }

        /// <summary>
        /// Параметры модели хранилища 
        /// </summary>
        public MShDicValue Vers { get; set; } = null; 

        /// <summary>
        /// Объекты модели
        /// </summary>
        public MSHGeneralObjects General { get; set; } = new MSHGeneralObjects();

        /// <summary>
        /// Меры модели
        /// </summary>
        public MShDictionary Measures { get; set; } = new MShDictionary();

        /// <summary>
        /// Типы мер модели
        /// </summary>
        public MShDictionary MeasTypes { get; set; } = new MShDictionary();

        /// <summary>
        /// Справочники модели
        /// </summary>
        public Dictionary<string, MShDictionary> Dictionaries { get; set; } = new Dictionary<string, MShDictionary>();

        /// <summary>
        /// Объекты данных модели
        /// </summary>
        public Dictionary<string, MShData> Data { get; set; } = new Dictionary<string, MShData>();

        // Общие формулы 
        public Dictionary<string, MSHComFormula> ComFormulas { get; set; } = new Dictionary<string, MSHComFormula>();

        /// <summary>
        /// Признак полной загрузки модели
        /// </summary>
        public bool IsLoaded = false;

        /// <summary>
        /// Сбор модели с открытием соединения с хранилищем данных
        /// </summary>
        /// <param name="FModel">Полная модель</param>
        /// <param name="NotReload">Признак, что модель не должна перезагружаться, а только дозагружается, если ее не загружали с признаком NotReload</param>
        /// <param name="NeedClean">Признак, что требуется очистка предыдущей версии данных модели (этот признак не работает, если не указан NotReload)</param>
        /// <returns>Код ошибки (0 - нет ошибки)</returns>
        public int ModelLoadOpn(MShFullModel FModel, string Lang, out string ErrMessage, bool NotReload = false, bool NeedClean = false)
        {
            // Err carries the load result and ErrClose the result of closing the connection. The
            // close error is only reported when the load itself succeeded.
            int Err = 0; int ErrClose = 0;
            string ErrMessageClose = null;
            ErrMessage = null;

            // With no version in Vers nothing is loaded and 0 is returned. A zero result therefore
            // does not by itself mean the model is loaded; IsLoaded tells that.
            if (Vers != null)
            {
                //  Открываем подключение
                if (!Globals.ThisAddIn.Loader.IsOpen)   // Если мы ни открыли ни разу
                {
                    // A connection is opened here only when the loader has none, and the object
                    // returned by OpenDB is disposed when the using block ends, after CloseDB.
                    // When a connection is already open, ModelLoad runs on it and it stays open
                    // for whoever opened it.
                    using (Globals.ThisAddIn.Loader.OpenDB(out Err, out ErrMessage))
                    {
                        Err = ModelLoad(FModel, Lang, out ErrMessage, NotReload, NeedClean);
                        ErrClose = Globals.ThisAddIn.Loader.CloseDB(ref ErrMessageClose);
                    }
                    // These two forced collections run after the using block, when the connection
                    // object has already been disposed.
                    System.GC.Collect();
                    System.GC.Collect();
                    
                    // Example: the load returns 0 and CloseDB returns a non-zero code, so the
                    // close code and its message are returned. When the load failed, its own code
                    // and message are kept whatever closing returned.
                    if (Err==0 && ErrClose!=0)
                    {
                        Err = ErrClose; ErrMessage = ErrMessageClose;
                    };
                }
                else Err = ModelLoad(FModel, Lang, out ErrMessage, NotReload, NeedClean);
            }
            return Err;
        }

        /// <summary>
        /// Сбор модели данных за один проход с одно подключение к хранилищу данных
        /// </summary>
        /// <param name="FModel">Полная модель</param>
        /// <param name="NotReload">Признак, что модель не должна перезагружаться, а только дозагружается, если ее не загружали с признаком NotReload</param>
        /// <param name="NeedClean">Признак, что требуется очистка предыдущей версии данных модели (этот признак не работает, если не указан NotReload)</param>
        /// <returns>Код ошибки (0 - нет ошибки)</returns>
        public int ModelLoad(MShFullModel FModel, string Lang, out string ErrMessage, bool NotReload = false, bool NeedClean = false)
        {
            // Loading needs a version in Vers and happens only when reload is allowed. With
            // NotReload false it reloads on each call; with NotReload true it loads only while
            // IsLoaded is still false. Example: after a successful load, a call with NotReload
            // true returns 0 at once, while a call with NotReload false loads again. IsLoaded is
            // set only when every step succeeds, so a failed load is retried on the next call.
            int Err = 0;
            ErrMessage = null;

            // 1. Загружаем модель. 
            if (Vers != null && (!NotReload || !IsLoaded))
            {
                // NeedClean empties all dictionaries, data objects and formulas and rebuilds the
                // fixed structure before reloading. Without it, entries from the previous load
                // stay and are only overwritten where keys repeat. Since this branch is reached
                // only when reload is allowed, NeedClean does nothing once a NotReload load has
                // completed.
                if (NeedClean) Clear();
                FModel.VersionParametersToModelData();

                // Грузим список объектов объектов
                General.FModel = FModel;
                // General is loaded first because each later step reads General.Values. The
                // dictionary shells, current-value data objects, area tables and the sheet and
                // workbook identifiers of measures are all built from it.
                Err = General.GeneralLoad(Vers.ValCode, Lang, out ErrMessage);

                // Инициализация справочников модели
                if (Err == 0) ModelDictionaryInit();

                // Загружаем глобальные данные справочников, но без подключения к хранилищу
                if (Err == 0 && General != null && General.Values != null)
                {
                    // Each General entry yields at most one data object. Workbooks and information
                    // objects tied to a dictionary get a current-value object, area data tables
                    // get their loaded table, and other entries are passed over.
                    MShSelection TmpSelection;
                    MShData TmpData = null;
                    string CurVal;

                    foreach (MShDicValue DV in General.Values)
                    {
                        // The entry qualifies when its type is WorkBook or Information and it
                        // names a dictionary code of 0 or more. A null or negative code sends it
                        // to the else branch, which only handles area data tables, so such an
                        // entry gets nothing.
                        if ((Convert.ToInt16(DV.AttrVals[(int)MSHGnAttrs.ObjectType]) == (int)MSHGnTypes.WorkBook ||
                               Convert.ToInt16(DV.AttrVals[(int)MSHGnAttrs.ObjectType]) == (int)MSHGnTypes.Information) &&
                                DV.AttrVals[(int)MSHGnAttrs.CustomInit_DictionaryCode] != null &&
                                Convert.ToInt32(DV.AttrVals[(int)MSHGnAttrs.CustomInit_DictionaryCode]) >= 0)
                        {
                            CurVal = null;
                            TmpSelection = null;
                            // A selection saved as JSON in SavedJsonData is reused when it parses.
                            // Unreadable JSON is silently ignored and treated as absent.
                            if (DV.AttrVals[(int)MSHGnAttrs.SavedJsonData] != null)
                            {
                                try
                                {
                                    TmpSelection = JsonConvert.DeserializeObject<MShSelection>((string)DV.AttrVals[(int)MSHGnAttrs.SavedJsonData]);
                                }
                                catch { };
                            }
                            // Without a usable saved selection, a new selection over the named
                            // dictionary with one default rule is built instead.
                            if (TmpSelection == null)
                            {
                                TmpSelection = new MShSelection(Convert.ToString(DV.AttrVals[(int)MSHGnAttrs.CustomInit_DictionaryCode]));
                                TmpSelection.Rules.Add(new SelectionRule());
                            };
                            // After limit, the second item of the first Status pair becomes the
                            // current value. An empty result leaves CurVal null, so the data
                            // object is still created, just with a null value.
                            TmpSelection.limit(FModel, true);
                            if (TmpSelection.Status.Count() > 0) CurVal = TmpSelection.Status[0].Item2;

                            string dicName;
                            // The dictionary's display name is looked up in General by the
                            // dictionary code. When no object has that code, the name shows as <>.
                            int globIdMain = General.Values.FindIndex(x => x.ValCode.Equals(Convert.ToString(DV.AttrVals[(int)MSHGnAttrs.CustomInit_DictionaryCode])));
                            if (globIdMain >= 0) dicName = Convert.ToString(General.Values[globIdMain].AttrVals[(int)MSHGnAttrs.ObjectName]);
                            else dicName = "<>";
                            // Example: an entry with ObjectIdnt Book1 and code 17 whose dictionary
                            // is named Regions gives ObjCode and FormulaIdent #MSH#_Book1_CURVAL
                            // and a name ending in - Regions[17]. The name says книги for a
                            // workbook and листа otherwise. The object goes into Data under its
                            // FormulaIdent, replacing any earlier one.
                            TmpData = new MShData()
                            {
                                ObjCode = "#MSH#_" + (string)DV.AttrVals[(int)MSHGnAttrs.ObjectIdnt] + "_CURVAL",
                                FormulaIdent = "#MSH#_" + (string)DV.AttrVals[(int)MSHGnAttrs.ObjectIdnt] + "_CURVAL",
                                ObjName = "Тек.знач.справочника " + (Convert.ToInt16(DV.AttrVals[(int)MSHGnAttrs.ObjectType]) == (int)MSHGnTypes.WorkBook ? "книги" : "листа") + " - " + dicName +
                                "[" + DV.ValCode + "]",
                                WrkBookCode = DV.ValCode,
                                DataType = 0,
                                ValType = "DICTIONARY",
                                DicCode = Convert.ToString(DV.AttrVals[(int)MSHGnAttrs.CustomInit_DictionaryCode])
                            };
                            TmpData.SetValue(CurVal);
                            Data[TmpData.FormulaIdent] = TmpData;
                        }
                        else
                        {
                            // Area data tables get their table data fetched as JSON into
                            // DefaultValue. The development repository asks for version 0 and the
                            // admin repository for the current Vers.ValCode. For any other full
                            // model nothing is fetched, and DefaultValue keeps what it held.
                            if (DV.GetGnType() == (int)MSHGnTypes.DataTableByArea)
                            {
                                MShError CurError;
                                if (FModel == Globals.ThisAddIn.RepositoryDev)
                                {
                                    DV.AttrVals[(int)MSHGnAttrs.DefaultValue] = Globals.ThisAddIn.Loader.GetTableDataDATAJsonOpn("0", DV.ValCode, out CurError);
                                    Err = CurError.ErrCode; ErrMessage = CurError.ErrMessage;
                                }
                                else if (FModel == Globals.ThisAddIn.RepositoryAdmin)
                                {
                                    DV.AttrVals[(int)MSHGnAttrs.DefaultValue] = Globals.ThisAddIn.Loader.GetTableDataDATAJsonOpn(Vers.ValCode, DV.ValCode, out CurError);
                                    Err = CurError.ErrCode; ErrMessage = CurError.ErrMessage;
                                }
                                // The first fetch error stops the loop. Err then stays non-zero,
                                // so measures and storage parameters are not loaded and IsLoaded
                                // stays false.
                                if (Err != 0) break;
                                if (Err == 0) TmpData = DV.TableDataDATA;
                                // The entry's TableDataDATA is stored only when it exists and has
                                // a FormulaIdent. The key is the entry's Gn identifier, not that
                                // FormulaIdent.
                                if (TmpData != null && TmpData.FormulaIdent != null)
                                {
                                    Data[DV.GetGnIdnt()] = TmpData;
                                }
                            };
                        }
                    }
                }

                // Measures are loaded after General because ModelLoadMeasures looks up each
                // measure's sheet and its parent workbook in General.Values.
                if (Err == 0) Err = ModelLoadMeasures(Lang, out ErrMessage);

                // Storage parameters come last, and the model is marked loaded only when they load
                // as well.
                if (Err == 0) Err = FModel.Storage.MSHStorageParametersLoadOpn(out ErrMessage);

                if (Err == 0) IsLoaded = true;
            }
            return Err;
        }

        /// <summary>
        /// Загрузить таблицу переменных MSHShtFldAttrLD 
        /// при заранее определенной структуре объектов MShDictionary Measures и 
        /// параметров источника загрузки данных. 
        /// </summary>
        ///  <returns>Error Code и ErrMessage в случае ошибки</returns>
        public int ModelLoadMeasures(string Lang, out string ErrMessage)
        {
            int Err = 0;
            ErrMessage = null;

            // Загружаем таблицу переменных
            bool IsOpen; MShLoader ThisLoader = Globals.ThisAddIn.Loader;
            // The connection is opened only when none is open, and IsOpen records that. The close
            // at the end therefore only undoes what this method opened; inside ModelLoadOpn the
            // outer connection is reused and left open.
            if (!(IsOpen = ThisLoader.IsOpen)) ThisLoader.OpenDB(out Err, out ErrMessage);
            if (Err == 0)
            {
                try
                {
                    // Only rows matching IsDeleted=0 are read into Measures, for version
                    // Vers.ValCode in the given language, so Vers must be set before this is
                    // called.
                    Err = ThisLoader.LoadDictionaryData(Vers.ValCode, Lang, Measures, 0, out ErrMessage, "IsDeleted=0");
                    if (Err == 0)
                    {
                        string GnParent; 
                        int Ind = 0, IndParent = 0;
                        var GnValues = General.Values;

                        // Для каждой переменной определим код массива общего справочника 
                        // и код массива общего справочника его родителя
                        foreach (MShDicValue dv in Measures.Values)
                        {
                            // Each measure's ShtCode is compared as text with the General codes. A
                            // measure whose sheet is not found keeps its sheet and workbook
                            // identifiers unchanged.
                            Ind = GnValues.FindIndex(gv => gv.ValCode.Equals(Convert.ToString(dv.AttrVals[(int)MSHMeasAttrs.ShtCode])));
                            if (Ind >= 0) 
                            {
                                // Example: a measure with ShtCode 40, where General entry 40 has
                                // identifier S1 and its parent 12 has identifier B1, gets sheet
                                // identifier S1 here and workbook identifier B1 below.
                                dv.AttrVals[(int)MSHMeasAttrs.ShtIdnt] = GnValues[Ind].AttrVals[(int)MSHGnAttrs.ObjectIdnt];

                                // Массив учета переменной
                                GnParent = GnValues[Ind].HierLinks[0].Item2;
                                // The sheet's first hierarchy link names its parent, and the
                                // parent's identifier becomes the measure's workbook identifier.
                                // If the parent is missing, only the sheet identifier is set.
                                IndParent = GnValues.FindIndex(gv => gv.ValCode.Equals(GnParent));
                                if (IndParent >= 0)
                                    dv.AttrVals[(int)MSHMeasAttrs.WrkBookIdnt] = GnValues[IndParent].AttrVals[(int)MSHGnAttrs.ObjectIdnt];
                            }
                        }
                    }
                }
                catch (Exception exp)
                {
                    // Any exception while loading or linking becomes error code 1054 with the
                    // exception text appended. Measures linked before the exception keep their new
                    // identifiers.
                    Err = 1054; ErrMessage = "Ошибка загрузки переменных " + exp.Message;
                }
            }
            if (!IsOpen) ThisLoader.CloseDB(ref ErrMessage);

            return Err;
        }

        /// <summary>
        /// Инициализация структуры модели на основе данных из репозитария
        /// </summary>
        public void ModelDictionaryInit()
        {
            // When General holds an entry with the configured measures code, its name replaces the
            // fixed caption set in MShModel_DefStructue.
            int virtMeas = General.Values.FindIndex(g=>g.ValCode.Equals(Properties.Settings.Default.MeasuresCode));
            if(virtMeas>=0)
            {
                Measures.ObjName = (string)General.Values[virtMeas].AttrVals[(int)MSHGnAttrs.ObjectName];
            }

            //Загружаем в справочники
            var dictsGns = new MShSelection(General.ObjCode)
            {
                Rules = new List<SelectionRule>() {
                    new SelectionRule()
                    {
                        // The rule takes all descendants of the configured dictionaries root in
                        // the general hierarchy named by the settings, with IsIcl false. That
                        // covers the dictionaries and the groups and attributes placed under them.
                        Action = "TO", OperationType="DESCENDANTS",
                        IsIcl = false,
                        HierCode = Properties.Settings.Default.GnHierCode,
                        Values = new List<string>() {Properties.Settings.Default.DictionaryCode }
                    } } };
            // limit works on a full model, so a temporary one wrapping this model is built just
            // for this call.
            var FModel = new MShFullModel() { Model = this };
            dictsGns.limit(FModel, true);
            // Originals are set up before copies because ModelDictionaryCopyInit only creates a
            // copy whose source dictionary is already registered in Dictionaries.
            ModelDictionariesOrigInit(dictsGns);
            ModelDictionariesCopyInit(dictsGns);
        }

        /// <summary>
        /// Инициализация объекта Model.Dictionaries на основе переданной в аргументе выборки из общего справочника GN 
        /// без загрузки данных справочников (создание заготовок справочников без данных)
        /// </summary>
        /// <param name="DicsSel">Выборка из общего справочника GN с массивами справочников</param>
        public void ModelDictionariesOrigInit(MShSelection DicsSel)
        {
            // Walks the selection in Status order and keeps the last dictionary seen in MainDic.
            // An entry directly under the dictionaries root starts a new dictionary, and each
            // later entry deeper down is attached to it as a hierarchy group or an attribute. This
            // relies on Status listing each dictionary before its own groups and attributes. Only
            // descriptions are built; no dictionary values are read.
            if (General != null && General.Values != null)
            {
                string DicDVCode; string DvCodeMainDic;

                MShDictionary CurrentDic;
                MShDictionary MainDic = null;

                MShDicValue CurGCGnValue, rqGnValue;

                MShObjectAttributeHierarchy HierGnValue, hGroup;

                // Entries whose first hierarchy link points at this code are dictionaries. Any
                // other entry in the selection is treated as part of the current dictionary.
                string TableNameGn = Properties.Settings.Default.DictionaryCode;
                // DicCounter is the index of the last group added to the current dictionary's
                // HierList. It is reset to -1 for each new dictionary, so that dictionary's first
                // group gets 0.
                int DicCounter = -1;  

                foreach (var st in DicsSel.Status)
                {
                    CurGCGnValue = General.Values[st.Item1];
                    DvCodeMainDic = CurGCGnValue.HierLinks[0].Item2;

                    // WEB dictionaries directly under the root are not set up here. They reach the
                    // final else, which clears MainDic, so their groups and attributes are skipped
                    // as well.
                    if (DvCodeMainDic == TableNameGn && Convert.ToInt32(CurGCGnValue.AttrVals[(int)MSHGnAttrs.ObjectType]) != (int)MSHGnTypes.WEBDictionary)
                    {
                        DicDVCode = CurGCGnValue.ValCode;
                        // An existing dictionary with the same code is reused and its attribute
                        // and hierarchy lists are emptied. Repeated initialisation therefore
                        // rebuilds them instead of appending, and the other settings are
                        // overwritten below.
                        if (!Dictionaries.TryGetValue(DicDVCode, out CurrentDic)) CurrentDic = new MShDictionary();
                        CurrentDic.AttrList.Clear(); CurrentDic.HierList.Clear();
                        DicCounter = -1; 

                        CurrentDic.ObjCode = DicDVCode;
                        CurrentDic.ObjName = (string)CurGCGnValue.AttrVals[(int)MSHGnAttrs.ObjectName];
                        CurrentDic.FormulaIdent = (string)CurGCGnValue.AttrVals[(int)MSHGnAttrs.ObjectIdnt];
                        // The table, key, description and sort field names are copied straight
                        // from the entry's CustomInit attributes and may be null.
                        CurrentDic.TableName = (string)CurGCGnValue.AttrVals[(int)MSHGnAttrs.CustomInit_TableName];
                        CurrentDic.KeyCodeFieldName = (string)CurGCGnValue.AttrVals[(int)MSHGnAttrs.CustomInit_KeyFieldName];
                        CurrentDic.KeyCodeFieldType = (string)CurGCGnValue.AttrVals[(int)MSHGnAttrs.CustomInit_KeyFieldType];
                        CurrentDic.DescFieldName = (string)CurGCGnValue.AttrVals[(int)MSHGnAttrs.CustomInit_DescFieldName];
                        CurrentDic.SortFieldName = (string)CurGCGnValue.AttrVals[(int)MSHGnAttrs.CustomInit_SortFieldName];

                        // Параметры JSON объекта JsonParam											
                        (string keyAttrIdntWithRefKey,
                         List<MShDicWebResourceDb> WebResourcesDB,
                         string DicDbConnectionCode,
                         object JsonParamIsVersionFiltered,
                         string LdSrc,
                         bool isManageFileVisible) MyJsonParam;

                        if (CurGCGnValue.AttrVals[(int)MSHGnAttrs.JsonParam] != null)
                        {
                            try
                            {
                                // JsonParam is read as a six-element value tuple. Element names
                                // exist only at compile time, so Newtonsoft matches the JSON
                                // against the tuple's Item1 to Item6 fields. Missing or unreadable
                                // JSON gives the defaults: no key attribute, an empty web resource
                                // list, no connection code, no version flag, no source and false
                                // for file management.
                                MyJsonParam = JsonConvert.DeserializeObject<(string keyAttrIdntWithRefKey,
                                                                                                        List<MShDicWebResourceDb> WebResourcesDB,
                                                                                                        string DicDbConnectionCode,
                                                                                                        object JsonParamIsVersionFiltered,
                                                                                                        string LdSrc,
                                                                                                        bool isManageFileVisible)>((string)CurGCGnValue.AttrVals[(int)MSHGnAttrs.JsonParam]);
                            }
                            catch
                            {
                                MyJsonParam = (null, new List<MShDicWebResourceDb>(), null, null, null, false);
                            }
                        }
                        else MyJsonParam = (null, new List<MShDicWebResourceDb>(), null, null, null, false);

                        // InformationDb dictionaries are never filtered by version; other
                        // dictionaries follow the flag from JsonParam. Example: a flag of false
                        // turns filtering off, and no flag at all leaves it on.
                        if (Convert.ToInt32(CurGCGnValue.AttrVals[(int)MSHGnAttrs.ObjectType]) == (int)MSHGnTypes.InformationDb)
                        {
                            CurrentDic.IsFilterVers = false;
                        }
                        else CurrentDic.IsFilterVers = MyJsonParam.JsonParamIsVersionFiltered==null? true: Convert.ToBoolean(MyJsonParam.JsonParamIsVersionFiltered);

                        CurrentDic.AttrIdntWithRefKey = MyJsonParam.keyAttrIdntWithRefKey;
                        CurrentDic.WebResourcesDB = MyJsonParam.WebResourcesDB; 
                        CurrentDic.DicDbConnectionCode = MyJsonParam.DicDbConnectionCode;                                    
                        CurrentDic.LdSrc = MyJsonParam.LdSrc;
                        CurrentDic.IsManageFileVisible = MyJsonParam.isManageFileVisible;

                        // CustomInit_JsonTableNames
                        if (CurGCGnValue.AttrVals[(int)MSHGnAttrs.CustomInit_JsonTableNames] == null)
                            CurrentDic.AddDvTables = new List<MShDicTableName>();
                        else
                        {
                            // If the table list JSON cannot be parsed, the exception is swallowed
                            // and AddDvTables keeps its previous value. For a reused dictionary
                            // that is the list from the last initialisation.
                            try
                            {
                                CurrentDic.AddDvTables = JsonConvert.DeserializeObject<List<MShDicTableName>>((string)CurGCGnValue.AttrVals[(int)MSHGnAttrs.CustomInit_JsonTableNames]);
                            }
                            catch
                            {
                            }
                        };

                        // Every dictionary built here is filtered by language. It is registered
                        // under its code before any of its groups or attributes are added, so
                        // later lookups by code already find it.
                        CurrentDic.IsFilterLang = true;

                        Dictionaries[DicDVCode] = CurrentDic;

                        //Если есть JSON с предыдущими выборочными данными, применяем их
                        if (CurGCGnValue.AttrVals[(int)MSHGnAttrs.SavedJsonData] != null)
                        {
                            try
                            {
                                // Saved selections are kept on the dictionary as a list. No values
                                // are read now; AllDictionariesLoad can load them later.
                                CurrentDic.SavedSelection = JsonConvert.DeserializeObject<List<MShSelection>>((string)CurGCGnValue.AttrVals[(int)MSHGnAttrs.SavedJsonData]);
                            }
                            catch { };
                        }
                        //Первичную выборку из справочника не делаем - отложенная загрузка

                        CurrentDic.DicTableFields.Clear();
                        // The field list is rebuilt only when both key name and key type are
                        // known. The key field is then element 0, which the group handling below
                        // extends, and the description field, when named, is element 1. A
                        // dictionary without key fields gets no fields at all, and its groups and
                        // attributes then add none either.
                        if (CurrentDic.KeyCodeFieldName != null && CurrentDic.KeyCodeFieldType != null)
                        {
                            CurrentDic.DicTableFields.Add(new MShDicTableField()
                            {
                                FieldName = CurrentDic.KeyCodeFieldName,
                                TypeValue = CurrentDic.KeyCodeFieldType,
                                DimValue = (int)MSHGnTypes.VariableCode,
                                AddDVTableName = (CurrentDic.AddDvTables.Count()>0? CurrentDic.AddDvTables[0].TableName: null),
                                HierIndList = new List<int>(),
                                HierLinkParam = new List<int>()
                            });
                            if (CurrentDic.DescFieldName != null)
                                CurrentDic.DicTableFields.Add(new MShDicTableField()
                                {
                                    FieldName = CurrentDic.DescFieldName,
                                    TypeValue = "TEXT",
                                    TableType = (int)MSHGnTypes.VariableCode,
                                    DimValue = 1,
                                    AddDVTableName = null
                                });
                        }
                        //Ссылки на родителей
                        MainDic = CurrentDic;
                    }
                    else if (DvCodeMainDic != TableNameGn)
                    {
                        // Entries met before the first dictionary, or after a skipped WEB
                        // dictionary, find MainDic null and are ignored.
                        if (MainDic != null)
                        {
                            // Group entries become hierarchy levels of the current dictionary.
                            // Their reference table comes from GetReferenceByIndex, and TableList
                            // holds the names of the dictionary's additional tables, or is empty
                            // when it has none.
                            if (Convert.ToInt32(General.Values[st.Item1].AttrVals[(int)MSHGnAttrs.ObjectType]) == (int)MSHGnTypes.Group)
                            {
                                hGroup = new MShObjectAttributeHierarchy()
                                {
                                    ObjCode = General.Values[st.Item1].ValCode,
                                    ObjName = General.Values[st.Item1].ValName,
                                    GnType = Convert.ToInt32(General.Values[st.Item1].AttrVals[(int)MSHGnAttrs.ObjectType]),                                
                                    FormulaIdent = (string)General.Values[st.Item1].AttrVals[(int)MSHGnAttrs.ObjectIdnt],
                                    ObjTableName = (string)General.Values[st.Item1].AttrVals[(int)MSHGnAttrs.GetReferenceByIndex],
                                    ObjFieldName = (string)General.Values[st.Item1].AttrVals[(int)MSHGnAttrs.CustomInit_RefFieldName],
                                    ObjectValType = (string)General.Values[st.Item1].AttrVals[(int)MSHGnAttrs.CustomInit_RefFieldType],                            
                                    SortNumbFieldName = (string)General.Values[st.Item1].AttrVals[(int)MSHGnAttrs.CustomInit_SortNumbFieldName],
                                    SortNumbFieldType = (string)General.Values[st.Item1].AttrVals[(int)MSHGnAttrs.CustomInit_SortNumbFieldType],
                                    TableList = MainDic.AddDvTables==null? new List<string>():  MainDic.AddDvTables.Select(s=>s.TableName).ToList()
                                };
                               
                                HierGnValue = hGroup;
                                MainDic.HierList.Add(hGroup);
                                // After the increment DicCounter equals this group's index in
                                // HierList, and the field entries below use it to point back to
                                // the group.
                                DicCounter++;

                                //Веб-ответ
                                if (CurGCGnValue.AttrVals[(int)MSHGnAttrs.JsonParam] != null)
                                {
                                    (string WebResponseFieldName,
                                    string WebResponseFieldNameSNumb,
                                    string WebResponsePrefix) WebResJson;

                                    try
                                    {
                                        // The web-response settings are read from the same
                                        // JsonParam attribute, this time as a three-element tuple
                                        // matched by Item1 to Item3. Unreadable JSON, like no
                                        // JSON, sets all three to null.
                                        WebResJson = JsonConvert.DeserializeObject<(string WebResponseFieldName,
                                                                                                string WebResponseFieldNameSNumb,
                                                                                                string WebResponsePrefix)>((string)CurGCGnValue.AttrVals[(int)MSHGnAttrs.JsonParam]);
                                    }
                                    catch
                                    {
                                        WebResJson = (null, null, null);
                                    }
                                    HierGnValue.WebResponseFieldName = WebResJson.WebResponseFieldName;
                                    HierGnValue.WebResponseFieldNameSNumb = WebResJson.WebResponseFieldNameSNumb;
                                    HierGnValue.WebResponsePrefix = WebResJson.WebResponsePrefix;
                                }
                                else
                                {
                                    HierGnValue.WebResponseFieldName = null;
                                    HierGnValue.WebResponseFieldNameSNumb = null;
                                    HierGnValue.WebResponsePrefix = null;
                                };


                                // Fields are added only when the dictionary has its key field and
                                // the group has a reference field with a type. Example: the first
                                // group (DicCounter 0) with a sort field gives the key field
                                // HierIndList [0] and HierLinkParam [0]. It then appends the
                                // reference field with [0] and [1] and the sort field with [0] and
                                // [2]. A second group appends 1 to the key field's HierIndList.
                                if (MainDic.DicTableFields.Count() > 0 && HierGnValue.ObjFieldName != null && HierGnValue.ObjectValType !=null)
                                {
                                    MainDic.DicTableFields[0].HierIndList.Add(DicCounter);
                                    MainDic.DicTableFields[0].HierLinkParam.Add(0);
                                    MainDic.DicTableFields.Add(new MShDicTableField()
                                    {
                                        FieldName = HierGnValue.ObjFieldName,
                                        TypeValue = HierGnValue.ObjectValType,
                                        AddDVTableName = (string)CurGCGnValue.AttrVals[(int)MSHGnAttrs.GetReferenceByIndex],
                                        HierIndList = new List<int>() { DicCounter },
                                        HierLinkParam = new List<int>() { 1 }
                                    });
                                    if (HierGnValue.SortNumbFieldName != null && HierGnValue.SortNumbFieldType != null)
                                    {
                                        MainDic.DicTableFields.Add(new MShDicTableField()
                                        {
                                            FieldName = HierGnValue.SortNumbFieldName,
                                            TypeValue = HierGnValue.SortNumbFieldType,
                                            AddDVTableName = (string)CurGCGnValue.AttrVals[(int)MSHGnAttrs.GetReferenceByIndex],
                                            HierIndList = new List<int>() { DicCounter },
                                            HierLinkParam = new List<int>() { 2 }
                                        });
                                    }
                                }
                            }
                            else
                            {
                                // Every other entry type becomes an attribute. GroupInd is its
                                // position in AttrList and also the ArgumentsIndex of its table
                                // field, which keeps the two lists aligned.
                                rqGnValue = General.Values[st.Item1];
                                int GroupInd = MainDic.AttrList.Count();
                                MainDic.AttrList.Add(new MShObjectAttributeHierarchy()
                                {
                                    ObjCode = rqGnValue.ValCode,
                                    ObjName = (string)rqGnValue.AttrVals[(int)MSHGnAttrs.ObjectLongName],
                                    GnType = Convert.ToInt32(rqGnValue.AttrVals[(int)MSHGnAttrs.ObjectType]),
                                    FormulaIdent = (string)rqGnValue.AttrVals[(int)MSHGnAttrs.ObjectIdnt],
                                    ObjTableName = (string)rqGnValue.AttrVals[(int)MSHGnAttrs.GetReferenceByIndex],
                                    ObjFieldName = (string)rqGnValue.AttrVals[(int)MSHGnAttrs.CustomInit_RefFieldName],
                                    ObjectValType = (string)rqGnValue.AttrVals[(int)MSHGnAttrs.CustomInit_RefFieldType],
                                    DicCode = Convert.ToString(rqGnValue.AttrVals[(int)MSHGnAttrs.CustomInit_DictionaryCode]),
                                    TableList = MainDic.AddDvTables == null ? new List<string>() : MainDic.AddDvTables.Select(s => s.TableName).ToList()
                                });

                                hGroup = MainDic.AttrList[GroupInd];

                                //Веб-ответ
                                if (rqGnValue.AttrVals[(int)MSHGnAttrs.JsonParam] != null)
                                {
                                    (string WebResponseFieldRRI,
                                    string WebResponseFieldNameSNumb,
                                    string WebResponsePrefix) WebResJson;
                                    try
                                    {
                                        WebResJson = JsonConvert.DeserializeObject<(string WebResponseFieldRRI,
                                                                                                string WebResponseFieldNameSNumb,
                                                                                                string WebResponsePrefix)>((string)rqGnValue.AttrVals[(int)MSHGnAttrs.JsonParam]);

                                    }
                                    catch
                                    {
                                        WebResJson = (null, null, null);
                                    }
                                    // Unlike groups, attributes take only the field name, from the
                                    // first tuple item, and the prefix; WebResponseFieldNameSNumb
                                    // is not set for them.
                                    hGroup.WebResponseFieldName = WebResJson.WebResponseFieldRRI;
                                    hGroup.WebResponsePrefix = WebResJson.WebResponsePrefix;
                                }
                                else
                                {
                                    hGroup.WebResponseFieldName = null;
                                    hGroup.WebResponsePrefix = null;
                                };

                                // Attribute fields carry DimValue Attr and no hierarchy lists.
                                // They are added only when the attribute has a field name and type
                                // and the dictionary already has its key field.
                                if (MainDic.AttrList[GroupInd].ObjFieldName != null && MainDic.AttrList[GroupInd].ObjectValType != null && MainDic.DicTableFields.Count()>0)
                                {
                                    MainDic.DicTableFields.Add(new MShDicTableField()
                                    {
                                        DimValue = (int)MSHGnTypes.Attr,
                                        FieldName = MainDic.AttrList[GroupInd].ObjFieldName,
                                        TypeValue = MainDic.AttrList[GroupInd].ObjectValType,
                                        AddDVTableName = (string)rqGnValue.AttrVals[(int)MSHGnAttrs.GetReferenceByIndex],
                                        ArgumentsIndex = GroupInd
                                    });
                                };
                            }
                        }
                    }
                    else MainDic = null;
                }
            }
        }

        /// <summary>
        /// Инициализация объекта Model.Dictionaries на основе переданной в аргументе выборки из общего справочника GN 
        /// без загрузки данных справочников (создание заготовок справочников Ссылка на общий справочник допустимых копий)
        /// </summary>
        /// <param name="DicsSel">Выборка из общего справочника GN с массивами справочников</param>
        public void ModelDictionariesCopyInit(MShSelection DicsSel)
        {
            // Every selected entry is passed on, because ModelDictionaryCopyInit itself ignores
            // entries that are not user dictionary aliases.
            if (General != null && General.Values != null)
            {
                MShDicValue CurGCGnValue;
                foreach (var st in DicsSel.Status)
                {
                    CurGCGnValue = General.Values[st.Item1];
                    ModelDictionaryCopyInit(CurGCGnValue);
                }
            }
        }

        /// <summary>
        /// Добавление в общий справочник допустимых копирований и инициация такого копирования
        /// </summary>
        /// <param name="DicDV">Значение системного справочника GN для справочника</param>
        public void ModelDictionaryCopyInit(MShDicValue DicDV)
        {
            // A copy is made only for a UserDictionaryAlias entry whose CopyFromDic names an
            // already registered dictionary; otherwise the call does nothing. An existing copy
            // with the same code is reused. Its code, name and identifier are taken from the
            // entry, and DicCopySync aligns it with the original before it is registered under the
            // entry's code.
            string NewCode;
            MShDictionary CurrentCopyDic, CurrentDic;

            // В Model.Dictionaries должен существовать справочник, который копируем

            if (DicDV != null && Convert.ToInt32(DicDV.AttrVals[(int)MSHGnAttrs.ObjectType]) == (int)MSHGnTypes.UserDictionaryAlias
                && DicDV.AttrVals[(int)MSHGnAttrs.CopyFromDic] != null &&
                Dictionaries.TryGetValue(Convert.ToString(DicDV.AttrVals[(int)MSHGnAttrs.CopyFromDic]), out CurrentDic))
            {
                NewCode = DicDV.ValCode;
                if (!Dictionaries.TryGetValue(NewCode, out CurrentCopyDic)) CurrentCopyDic = new MShDictionary();

                // Типовая инициализация
                CurrentCopyDic.ObjCode = NewCode;
                CurrentCopyDic.ObjName = (string)DicDV.AttrVals[(int)MSHGnAttrs.ObjectName];
                CurrentCopyDic.FormulaIdent = (string)DicDV.AttrVals[(int)MSHGnAttrs.ObjectIdnt];
                // Copies get ObjType 3, unlike the 0 that MShModel_DefStructue gives the built-in
                // dictionaries.
                CurrentCopyDic.ObjType = 3;
                CurrentCopyDic.DicCopySync(CurrentDic);
                Dictionaries[NewCode] = CurrentCopyDic;
            }
        }

        /// <summary>
        /// Загрузка всех справочников
        /// </summary>
        /// <returns>Код ошбики</returns>
        public int AllDictionariesLoadOpn(out string ErrMessage)
        {
            int Error = 0; ErrMessage = null;
            MShLoader ThisLoader = Globals.ThisAddIn.Loader;
            // With an open connection the load runs on it. Otherwise a connection is opened for
            // the call, the load runs only if opening succeeded, and the connection is closed
            // either way. CloseDB gets ErrMessage by reference, so the message after the call may
            // come from closing while Error keeps the load's code.
            if (ThisLoader.IsOpen)
                Error = AllDictionariesLoad(out ErrMessage);
            else
            {
                using (Globals.ThisAddIn.Loader.OpenDB(out Error, out ErrMessage))
                {
                    if (Error == 0)
                        Error = AllDictionariesLoad(out ErrMessage);
                    Globals.ThisAddIn.Loader.CloseDB(ref ErrMessage);
                    System.GC.Collect();
                    System.GC.Collect();
                }
            }
            return Error;
        }

        /// <summary>
        /// Загрузка всех справочников
        /// </summary>
        /// <returns>Код ошбики</returns>
        public int AllDictionariesLoad(out string ErrMessage)
        {
            int Error = 0;
            ErrMessage = null;

            // Dictionaries already marked loaded are skipped, and each load passes version
            // Vers.ValCode and a null language. The loop stops at the first non-zero error, so
            // later dictionaries stay unloaded.
            foreach (var kvpdic in Dictionaries)
            {
                if (!kvpdic.Value.IsLoaded)
                {
                    //Если копия - синхронизируем с оригиналом
                    if (kvpdic.Value.DicOrig == null)
                        Error = Globals.ThisAddIn.Loader.LoadDictionaryData(Vers.ValCode, null, kvpdic.Value, 0, out ErrMessage);
                    else
                    {
                        // A copy, one with DicOrig set, calls LoadDictionaryData for itself only
                        // when its original is not loaded yet. It is then aligned by DicCopySync
                        // and marked loaded. A copy whose original is already loaded is synced
                        // without reading the store.
                        if (!kvpdic.Value.DicOrig.IsLoaded)
                            Error = Globals.ThisAddIn.Loader.LoadDictionaryData(Vers.ValCode, null, kvpdic.Value, 0, out ErrMessage);
                        if (Error == 0)
                        {
                            kvpdic.Value.DicCopySync();
                            kvpdic.Value.IsLoaded = true;
                        }
                    }
                }
                if (Error != 0) break;
            }
            return Error;
        }

        /// <summary>
        /// Загрузка всех листов (книг и листов)
        /// </summary>
        /// <returns>Код ошбики</returns>
        public int AllSheetsLoad(MShFullModel FModel, List<string> WrkBkCodes, out string ErrMessage)
        {
            int Error = 0; ErrMessage = null;
            MShLoader ThisLoader = Globals.ThisAddIn.Loader;
            // Uses the same connection handling as AllDictionariesLoadOpn: it reuses an open
            // connection, or opens one, loads, closes and forces two collections.
            if (ThisLoader.IsOpen)
                Error = AllSheetsLoad_sub(FModel, WrkBkCodes, out ErrMessage);
            else
            {
                using (Globals.ThisAddIn.Loader.OpenDB(out Error, out ErrMessage))
                {
                    if (Error == 0)
                        Error = AllSheetsLoad_sub(FModel, WrkBkCodes, out ErrMessage);
                    Globals.ThisAddIn.Loader.CloseDB(ref ErrMessage);
                    System.GC.Collect();
                    System.GC.Collect();
                }
            }
            return Error;
        }

        /// <summary>
        /// Загрузка всех листов (книг и листов)
        /// </summary>
        /// <returns>Код ошбики</returns>
        public int AllSheetsLoad_sub(MShFullModel FModel, List<string> WrkBkCodes, out string ErrMessage)
        {
            // Sheets are loaded only when FModel wraps this very model instance. For any other
            // full model the method returns 0 without loading anything.
            int Error = 0; ErrMessage = null;
            MShLoader ThisLoader = Globals.ThisAddIn.Loader;

            // В случае, если модель соответствует модели для которой мы работаем 
            // (а она создается в автономном режиме, если создавать полную модель)
            if (FModel.Model == this)
            {
                string GnIdnt;
                (MShSheet sh, int err) ExtSheet; // Проверка : имеется ли уже показатель
                MShSheet CurSheet;

                // 2. Выборки правил загрузки
                MShSelection SelExportSheets = new MShSelection(General.ObjCode);
                // First rule: all descendants, in hierarchy MShGenHier, of the given workbook
                // codes, or of the configured model code when the list is null, without the roots
                // themselves. An empty list is passed on as it is.
                SelExportSheets.Rules.Add(new SelectionRule()
                {
                    Action = "TO",
                    OperationType = "DESCENDANTS",
                    IsIcl = false,
                    HierCode = "MShGenHier",
                    Values = (WrkBkCodes == null) ? new List<string>() { Properties.Settings.Default.ModelCode } : WrkBkCodes
                });
                // The second rule keeps only entries whose relation at ArgInd 2 equals the Sheet
                // or Information type code, written as text.
                SelExportSheets.Rules.Add(new SelectionRule()
                {
                    Action = "KEEP",
                    OperationType = "RELATION",
                    ArgInd = 2,
                    Values = new List<string>() {
                        ((int)MSHGnTypes.Sheet).ToString(), ((int)MSHGnTypes.Information).ToString()
                    }
                });


                // 3. Запрос из Гн: WrkBkLst
                SelExportSheets.limit(FModel, true);

                foreach (var st in SelExportSheets.Status)
                {
                    // Sheets already in FModel.Sheets under their Gn identifier are not reloaded.
                    // Each other sheet is loaded by LoadSheet2 from the second item of its Status
                    // pair, and the first load error stops the loop.
                    GnIdnt = GetGnIdntById(st.Item1);
                    if (!FModel.Sheets.TryGetValue(GnIdnt, out ExtSheet))
                        Error = ThisLoader.LoadSheet2(FModel, st.Item2, out CurSheet, out ErrMessage);
                    if (Error != 0) break;
                }
            }
            return Error;
        }

        /// <summary>
        /// Загрузка всех справочников и листов (книг и листов)
        /// </summary>
        /// <returns>Код ошбики</returns>
        public int AllSheetsDictionariesLoadOpn(MShFullModel FModel, List<string> WrkBkCodes, out string ErrMessage)
        {
            int Error = 0; ErrMessage = null;
            MShLoader ThisLoader = Globals.ThisAddIn.Loader;
            // Dictionaries are loaded before sheets on the same connection, and the sheets are
            // skipped when the dictionaries fail.
            if (ThisLoader.IsOpen)
            {
                Error = AllDictionariesLoad(out ErrMessage);
                if (Error == 0) Error = AllSheetsLoad_sub(FModel, WrkBkCodes, out ErrMessage);
            }
            else
            {
                using (Globals.ThisAddIn.Loader.OpenDB(out Error, out ErrMessage))
                {
                    if (Error == 0)
                        Error = AllDictionariesLoad(out ErrMessage);
                    if (Error == 0)
                        Error = AllSheetsLoad_sub(FModel, WrkBkCodes, out ErrMessage);
                    Globals.ThisAddIn.Loader.CloseDB(ref ErrMessage);
                    System.GC.Collect();
                    System.GC.Collect();
                }
            }
            return Error;
        }

        /// <summary>
        /// Получить список IDNT мер области данных по коду области данных
        /// </summary>
        /// <param name="AreaCode"></param>
        /// <returns></returns>
        public List<(string MeasCode, string MeasIdent, string MeasValType)> GetAreaMeasIdnts(string AreaCode)
        {
            // The area code stored on each measure is compared as text with AreaCode, which must
            // not be null. Code, identifier and type of each match are returned in Measures order,
            // and an unknown area gives an empty list.
            return Measures.Values.Where(w=>AreaCode.Equals(Convert.ToString(w.AttrVals[(int)MSHMeasAttrs.AreaCode])))
                    .Select(m => (m.ValCode, (string)m.AttrVals[(int)MSHMeasAttrs.Idnt],(string)m.AttrVals[(int)MSHMeasAttrs.MeasType])).ToList();
        }

        /// <summary>
        /// Функция возвращает код справочника по его идентификатору
        /// </summary>
        /// <param name="Idnt">Идентификатор справочника</param>
        /// <returns>Код справочника - строка или null, если идентификатор неопределен или не найден</returns>
        public string GetDictionaryCodeByIdnt(string Idnt)
        {
            string sRes = null;
            if (Idnt != null)
            {
                int Ind;
                // Only entries of type Dictionary, InformationDb or WEBDictionary are searched.
                // The first whose identifier equals Idnt exactly, case-sensitively, wins.
                if ((Ind = General.Values.FindIndex(
                          d => (Convert.ToInt32(d.AttrVals[(int)MSHGnAttrs.ObjectType]) == (int)MSHGnTypes.Dictionary
                            || Convert.ToInt32(d.AttrVals[(int)MSHGnAttrs.ObjectType]) == (int)MSHGnTypes.InformationDb
                            || Convert.ToInt32(d.AttrVals[(int)MSHGnAttrs.ObjectType]) == (int)MSHGnTypes.WEBDictionary) &&
                                     ((string)d.AttrVals[(int)MSHGnAttrs.ObjectIdnt]).Equals(Idnt))) >= 0)
                    sRes = General.Values[Ind].ValCode;
            }
            return sRes;
        }

        /// <summary>
        /// Функция возвращает код объекта по его идентификатору
        /// </summary>
        /// <param name="Idnt">Идентификатор объекта</param>
        /// <returns>Код объекта - строка или null, если идентификатор неопределен или не найден</returns>
        public string GetCodeByIdnt(string Idnt)
        {
            // Unlike the typed lookups, this one matches any object type. Entries without an
            // identifier are skipped, and the comparison is case-sensitive.
            int Ind = Idnt == null ? -1 : General.Values.FindIndex(v => v.AttrVals[(int)MSHGnAttrs.ObjectIdnt] != null && Idnt.Equals(v.AttrVals[(int)MSHGnAttrs.ObjectIdnt]));
            if (Ind >= 0) return General.Values[Ind].ValCode;
            return null;
        }

        /// <summary>
        /// Функция возвращает код листа по его идентификатору
        /// </summary>
        /// <param name="Idnt">Идентификатор листа</param>
        /// <returns>Код листа - строка или null, если идентификатор неопределен или не найден</returns>
        public string GetSheetCodeByIdnt(string Idnt)
        {
            string sRes = null;
            int Ind;
            // This goes through GetSheetIdByIdnt, so information objects and filters are found
            // here as well as sheets.
            if (Idnt != null && (Ind = GetSheetIdByIdnt(Idnt)) >= 0) sRes = General.Values[Ind].ValCode;
            return sRes;
        }

        /// <summary>
        /// Функция возвращает индекс листа по его идентификатору
        /// </summary>
        /// <param name="Idnt">Идентификатор листа</param>
        /// <returns>Индекс листа - целое или -1, если идентификатор неопределен или не найден</returns>
        public int GetSheetIdByIdnt(string Idnt)
        {
            int Ind = -1;
            // Sheets, information objects and filters share this lookup, and the first match in
            // General order is returned.
            if (Idnt != null)
                Ind = General.Values.FindIndex(
                    d => (Convert.ToInt32(d.AttrVals[(int)MSHGnAttrs.ObjectType]) == (int)MSHGnTypes.Sheet ||
                            Convert.ToInt32(d.AttrVals[(int)MSHGnAttrs.ObjectType]) == (int)MSHGnTypes.Information ||
                            Convert.ToInt32(d.AttrVals[(int)MSHGnAttrs.ObjectType]) == (int)MSHGnTypes.Filter)
                         && Idnt.Equals(d.AttrVals[(int)MSHGnAttrs.ObjectIdnt]));
            return Ind;
        }

        /// <summary>
        /// Функция возвращает индекс книги по ее Идентификатору
        /// </summary>
        /// <param name="Idnt">Идентификатор книги</param>
        /// <returns>Индекс книги по таблице или -1, если Идентификатор не определен или не найден</returns>
        public int GetWrkBookIdByIdnt(string Idnt)
        {
            int Ind = -1;
            // Both ordinary and system workbooks match, and the first one in General order is
            // returned.
            if (Idnt != null)
                Ind = General.Values.FindIndex(
                    d => (Convert.ToInt32(d.AttrVals[(int)MSHGnAttrs.ObjectType]) == (int)MSHGnTypes.WorkBook ||
                            Convert.ToInt32(d.AttrVals[(int)MSHGnAttrs.ObjectType]) == (int)MSHGnTypes.SystemWorkBook)
                         && Idnt.Equals(d.AttrVals[(int)MSHGnAttrs.ObjectIdnt]));
            return Ind;
        }

        /// <summary>
        /// Функция возвращает код книги по ее идентификатору
        /// </summary>
        /// <param name="Idnt">Идентификатор книги</param>
        /// <returns>Код книги - строка или null, если идентификатор неопределен или не найден</returns>
        public string GetWrkBookCodeByIdnt(string Idnt)
        {
            string sRes = null; int Ind;
            if (Idnt != null)
            {
                if ((Ind = GetWrkBookIdByIdnt(Idnt)) >= 0)
                    sRes = General.Values[Ind].ValCode;
            }
            return sRes;
        }

        /// <summary>
        /// Функция возвращает индекс переменной по ее Идентификатору
        /// </summary>
        /// <param name="Idnt">Идентификатор переменной</param>
        /// <returns>Индекс показателя о его Идентификатору или -1, если Идентификатор не определен или не найден</returns>
        public int GetMeasIdByIdnt(string Idnt)
        {
            // Position 6 is the MeasureIdnt attribute of Measures. The comparison is exact and
            // includes measures in any state, unlike MeasCheck, which ignores case and deleted
            // measures.
            if (Idnt != null) return Measures.Values.FindIndex(m => ((string)m.AttrVals[6]).Equals(Idnt));
            return -1;
        }

        /// <summary>
        /// Функция возвращает код переменной по ее Идентификатору
        /// </summary>
        /// <param name="Idnt">Идентификатор переменной</param>
        /// <returns>Код переменной - строка или null, если Идентификатор неопределен или не найден</returns>
        public string GetMeasCodeByIdnt(string Idnt)
        {
            string sRes = null;
            int Ind;
            // A null or unknown identifier gives index -1 from GetMeasIdByIdnt and so a null code.
            if ((Ind = GetMeasIdByIdnt(Idnt)) >= 0)
                sRes = Measures.Values[Ind].ValCode;
            return sRes;
        }

        /// <summary>
        /// Функция возвращает код области данных переменной по ее Идентификатору
        /// </summary>
        /// <param name="Idnt">Идентификатор переменной</param>
        /// <returns>Код переменной - строка или null, если Идентификатор неопределен или не найден</returns>
        public string GetMeasAreaCodeByIdnt(string Idnt)
        {
            string sRes = null;
            int Ind;
            // Position 2 holds the AreaCode attribute, returned as text.
            if ((Ind = GetMeasIdByIdnt(Idnt)) >= 0)
                sRes = Convert.ToString(Measures.Values[Ind].AttrVals[2]);
            return sRes;
        }

        /// <summary>
        /// Функция возвращает индекс переменной по ее Коду
        /// </summary>
        /// <param name="Code">Код переменной</param>
        /// <returns>Индекс переменной по ее коду или -1, если Код не определен или не найден</returns>
        public int GetMeasIdByCode(string Code)
        {
            int Ind = -1;
            // The search is by the measure's own code (ValCode), not by its formula identifier.
            if (Code != null) Ind = Measures.Values.FindIndex(m => m.ValCode.Equals(Code));
            return Ind;
        }

        /// <summary>
        /// Функция возвращает значение переменой по ее Коду 
        /// </summary>
        /// <param name="Code">Код переменной</param>
        /// <returns>Значение переменной по ее коду или null, если Код не определен или не найден</returns>
        public MShDicValue GetMeasByCode(string Code)
        {
            int Ind = GetMeasIdByCode(Code);
            return Ind < 0 ? null : Measures.Values[Ind];
        }

        /// <summary>
        /// Функция возвращает идентификатор переменной по ее Коду
        /// </summary>
        /// <param name="Code">Код переменной</param>
        /// <returns>Идентификатор переменной по ее коду или null, если Код не определен или не найден</returns>
        public string GetMeasIdntByCode(string MeasCode)
        {
            int Ind = GetMeasIdByCode(MeasCode);
            // Returns the MeasureIdnt attribute (position 6) as text.
            if (Ind >= 0) return Convert.ToString(Measures.Values[Ind].AttrVals[6]);
            return null;
        }

        /// <summary>
        /// Функция возвращает идентификатор листа по индексу Меры
        /// </summary>
        /// <param name="Ind">Индекс Меры</param>
        /// <returns>Идентификатор листа по индексу Меры или null, если Индекс не определен или не найден</returns>
        public string GetMeasShtIdnt(int Ind)
        {
            // Position 5 is the sheet identifier written by ModelLoadMeasures. Only negative
            // values of Ind are handled; any other Ind must be a valid index into Measures.Values.
            if (Ind >= 0) return (string)Measures.Values[Ind].AttrVals[5];
            return null;
        }

        /// <summary>
        /// Функция возвращает тип Переменной по ее Идентификатору
        /// </summary>
        /// <param name="Idnt">Идентификатор переменной</param>
        /// <returns>Тип переменной - строка или null, если Идентификатор не определен или не найден</returns>
        public string GetMeasTypeByIdnt(string Idnt)
        {
            string sRes = null;
            int Ind;
            // Position 7 holds the MeasType attribute, returned as text such as DOUBLE.
            if ((Ind = GetMeasIdByIdnt(Idnt)) >= 0)
                sRes = Convert.ToString(Measures.Values[Ind].AttrVals[7]);
            return sRes;
        }

        /// <summary>
        /// Извлечение выборки по JSON из общего справочника
        /// </summary>
        /// <param name="GnId"></param>
        /// <returns></returns>
        public MShSelection GetGnSelection(int GnId)
        {
            // GnId must be a valid index into General.Values.
            return GetGnSelection(General.Values[GnId]);
        }

        /// <summary>
        /// Извлечение выборки по JSON из общего справочника (версия по значению справочника вместо индекса)
        /// </summary>
        /// <param name="GnDV"></param>
        /// <returns></returns>
        public MShSelection GetGnSelection(MShDicValue GnDV)
        {
            MShSelection S;
            string ValJson = (string)GnDV.AttrVals[(int)MSHGnAttrs.SavedJsonData];
            // Null is returned both when no JSON is stored and when it cannot be parsed, so the
            // caller cannot tell the two apart.
            if (ValJson != null) try { S = JsonConvert.DeserializeObject<MShSelection>(ValJson); } catch { S = null; }
            else S = null;
            return S;
        }


        /// <summary>
        /// Получить индекс родительского объекта общего справочника
        /// </summary>
        /// <param name="GnId">Индекс существующего значения общего справочника для которого выполняется поиск индекса родителя</param>
        /// <returns>Индекс родителя</returns>
        public int GetParentGnId(int GnId)
        {
            // The parent is the code in the object's first hierarchy link, turned back into an
            // index. A negative GnId gives -1, and so does a parent code that is not in General.
            return GnId >= 0 ? GetGnIdByCode(General.Values[GnId].HierLinks[0].Item2) : -1;
        }

        /// <summary>
        /// Получить индекс родительского объекта общего справочника
        /// </summary>
        /// <param name="GnCode">Код существующего значения общего справочника для которого выполняется поиск индекса родителя</param>
        /// <returns>Индекс родителя</returns>
        public int GetParentGnId(string GnCode)
        {
            int resIndex = -1;
            int gn = -1;
            // Example: a code found at index 7 whose first link names code 12 gives the index of
            // 12. A null or unknown code gives -1.
            if (GnCode != null && (gn = GetGnIdByCode(GnCode)) >= 0) resIndex = GetParentGnId(gn);
            return resIndex;
        }

        /// <summary>
        /// Функция возвращает идентификатор Книги по индексу Меры
        /// </summary>
        /// <param name="Ind">Индекс Меры</param>
        /// <returns>Идентификатор Книги по индексу Меры или null, если Индекс не определен или не найден</returns>
        public string GetMeasWrkbkIdnt(int Ind)
        {
            // Position 4 is the workbook identifier written by ModelLoadMeasures. Ind must be a
            // valid index when it is not negative.
            if (Ind >= 0) return (string)Measures.Values[Ind].AttrVals[4];
            return null;
        }

        /// <summary>
        /// Функция возвращает индекс в справочнике объектов General по коду
        /// </summary>
        /// <param name="Code">Код объекта</param>
        /// <returns>Индекс в справочнике объектов General или -1, если Код объекта не определен или не найден</returns>
        public int GetGnIdByCode(string Code)
        {
            // This is an exact, case-sensitive match on ValCode. Most code-based lookups in this
            // class build on this linear search.
            if (Code != null) return General.Values.FindIndex(v => v.ValCode.Equals(Code));
            else return -1;
        }

        /// <summary>
        /// Получить значение справочника объектов General по его коду
        /// </summary>
        /// <param name="Code">Код объекта</param>
        /// <returns>Значение объекта по коду или null, если Код ообъекта не определен или не найден</returns>
        public MShDicValue GetGnByCode(string Code)
        {
            int Ind = GetGnIdByCode(Code);
            if (Ind >= 0) return General.Values[Ind];
            return null;
        }

        /// <summary>
        /// Функция возвращает индекс объекта в General по идентификатору
        /// </summary>
        /// <param name="Idnt">Идентификатор объекта</param>
        /// <returns>Индекс объекта в General или -1, если Идентификатор не определен или не найден</returns>
        public int GetGnIdByIdnt(string Idnt)
        {
            // The value at position 3 is compared with Idnt, and the first match in General order
            // wins.
            if (Idnt != null) return General.Values.FindIndex(v => v.AttrVals[3].Equals(Idnt));
            else return -1;
        }

        /// <summary>
        /// Функция возвращает идентификатор объекта массива General по индексу
        /// </summary>
        /// <param name="Id">Индекс объекта</param>
        /// <returns>Идентификатор объекта в General или null, если Индекс не определен</returns>
        public string GetGnIdntById(int Id)
        {
            string sRes = null;
            // Reads position 3 of the entry. Id must be below the number of General.Values.
            if (Id >= 0) sRes = (string)General.Values[Id].AttrVals[3];
            return sRes;
        }

        /// <summary>
        /// Получить идентификатор объекта из справочника объектов General по его коду
        /// </summary>
        /// <param name="Code">Код объекта</param>
        /// <returns>Значение объекта по коду или null, если Код объекта не определен или не найден</returns>
        public string GetGnIdntByCode(string Code)
        {
            int Ind = GetGnIdByCode(Code);
            if (Ind >= 0) return GetGnIdntById(Ind);
            return null;
        }

        /// <summary>
        /// Function to get object name by object code
        /// </summary>
        /// <param name="Code">Object code to search</param>
        /// <returns>Object Name String or null if not found</returns>
        public string GetGnNameByCode(string Code)
        {
            string sRes = null;
            int Ind = GetGnIdByCode(Code);
            // The name returned is the entry's ValName, not one of its attribute values.
            if (Ind >= 0) sRes = General.Values[Ind].ValName;
            return sRes;
        }

        /// <summary>
        /// Получить код справочника по индексу общего справочника
        /// </summary>
        /// <param name="Id">Индекс объекта в общем справочнике</param>
        /// <returns>Код справочника для объекта определенного индексом</returns>
        public string GetGnDicCodeById(int Id)
        {
            string sRes = null;
            // Index 0 is treated like a missing index and gives null, as does a dictionary code
            // that is null, empty (an edited description without one) or negative.
            if (Id > 0) sRes = string.IsNullOrEmpty(Convert.ToString(General.Values[Id].AttrVals[(int)MSHGnAttrs.CustomInit_DictionaryCode])) || Convert.ToInt32(General.Values[Id].AttrVals[(int)MSHGnAttrs.CustomInit_DictionaryCode])<0 ? null :
                            Convert.ToString(General.Values[Id].AttrVals[(int)MSHGnAttrs.CustomInit_DictionaryCode]);
            return sRes;
        }

        /// <summary>
        /// Получить выборку оработки элемента общего справочника по индексу общего справочника
        /// </summary>
        /// <param name="Id">Индекс объекта в общем справочнике</param>
        /// <returns>Объект данных - выборка по справочному элементу с кодом справочника, значения которого она обрабатывает 
        /// или null, если Идентификатор не определен или не найден</returns>
        public MShSelection GetGnDicSelection(int Id)
        {
            MShSelection Sel = null;
            // Index 0 and negative indices give null. Otherwise a selection is parsed only when
            // the entry has both a dictionary code and saved JSON, and unreadable JSON also gives
            // null.
            if (Id > 0)
            {
                if (General.Values[Id].AttrVals[(int)MSHGnAttrs.CustomInit_DictionaryCode]!=null && General.Values[Id].AttrVals[(int)MSHGnAttrs.SavedJsonData]!=null)
                try
                {
                    Sel = JsonConvert.DeserializeObject<MShSelection>(Convert.ToString(General.Values[Id].AttrVals[(int)MSHGnAttrs.SavedJsonData]));
                }
                catch { }
            }
            return Sel;
        }

        /// <summary>
        /// Получить справочник действий TaskAction по идентификатору из СОГ
        /// </summary>
        /// <param name="Id">Идентификатор объекта в СОГ</param>
        /// <returns>Объект данных - справочник с действиями, определенными в JS - файле</returns>
        public MshTaskAction GetGnTaskAction(int Id)
        {
            // Id must be a valid index into General.Values.
            var Gn = General.Values[Id];
            return GetGnTaskAction(Gn);
        }

        /// <summary>
        /// Returns a task action only for TaskAction entries with saved JSON, and stamps the parsed
        /// object with the entry's type in GnType. Any exception, whether from a null entry, a bad
        /// type value or bad JSON, gives null.
        /// </summary>
        public MshTaskAction GetGnTaskAction(MShDicValue Gn)
        {
            MshTaskAction ta = null;
            try
            {
                if (Convert.ToInt32(Gn.AttrVals[(int)MSHGnAttrs.ObjectType]) == (int)MSHGnTypes.TaskAction
                    && (Gn.AttrVals[(int)MSHGnAttrs.SavedJsonData] != null))
                {
                    ta = JsonConvert.DeserializeObject<MshTaskAction>((string)Gn.AttrVals[(int)MSHGnAttrs.SavedJsonData]);
                    ta.GnType = Convert.ToInt32(Gn.AttrVals[(int)MSHGnAttrs.ObjectType]);
                }
            }
            catch { }
            return ta;
        }

        /// <summary>
        /// Получить выборку - дочерних элементов СОГ
        /// </summary>
        /// <param name="ParentsCodes">Коды родительских объектов</param>
        /// <returns></returns>
        public MShSelection GetGnDescendants(List<string> ParentsCodes, bool IsInclude)
        {
            if (ParentsCodes != null)
            {
                // Only builds the selection over General; the caller must run limit on it to get
                // results. IsInclude is passed as IsIcl, and a null list gives null instead of a
                // selection.
                return new MShSelection(General.ObjCode)
                {
                    Rules = new List<SelectionRule>() {
                    new SelectionRule()
                    {
                        Action = "TO", OperationType="DESCENDANTS",
                        IsIcl = IsInclude,
                        HierCode = Properties.Settings.Default.GnHierCode,
                        Values = ParentsCodes
                    } } };
            }
            else return null;
        }


        /// <summary>
        /// Извлечение списка измерений в соответствии с кодом меры или кодом меры + измерения + кода верхнего уровня измерения измерения
        /// </summary>
        /// <param name="MeasQDRCode"></param>
        /// <returns></returns>
        public object GetMeasQDRDimList(string MeasQDRCode, out string MeasCode, bool IsQDR = false)
        {
            if (MeasQDRCode != null)
            {
                var tt = new string[] { MShConstants.SeparatorFld };
                // The code is split on MShConstants.SeparatorFld with empty parts kept. The first
                // part is the measure code, and the parts after it are fixed values for the area's
                // dimensions in order.
                var TmpMeasList = MeasQDRCode.Split(tt, StringSplitOptions.None);
                int count = TmpMeasList.Count();
                MeasCode = TmpMeasList[0];
                // The measure code must exist in Measures. Its AreaCode attribute (position 2)
                // locates the area in General, and that area's dimension list without the measures
                // dimension is used.
                string MeasAreaCode = Convert.ToString(Measures.Values[GetMeasIdByCode(MeasCode)].AttrVals[2]);
                int MeasAreaId = GetGnIdByCode(MeasAreaCode);
                List<string> ChartDimList = GetDimListAreaGn(MeasAreaId).Where(d => !d.Equals(Properties.Settings.Default.MeasuresCode)).ToList();
                // The result type depends on IsQDR. It is a list of (dimension, value) pairs when
                // true, otherwise the plain list of dimension codes, so callers cast the object
                // accordingly.
                if (IsQDR)
                {
                    var MQDRList = new List<(string, string)>();
                    // Example: dimensions D1, D2, D3 and the code M7, separator, empty part,
                    // separator, X give (D1, null), (D2, X), (D3, null). Empty or missing parts
                    // become null, and parts beyond the number of dimensions are ignored.
                    for (int i = 0; i < ChartDimList.Count; i++)
                        if (i + 1 < count && !string.IsNullOrEmpty(TmpMeasList[i + 1])) MQDRList.Add((ChartDimList[i], TmpMeasList[i + 1]));
                        else MQDRList.Add((ChartDimList[i], null));


                    return MQDRList;
                }
                else return ChartDimList;
            }
            else
            {
                // With a null code both the result and MeasCode are null.
                MeasCode = null;
                return null;
            }
        }

        /// <summary>
        /// Получить список размерностей, определеннных при описании меры и припиской автоматически верхних уровней
        /// </summary>
        /// <param name="AreaDV"></param>
        /// <returns></returns>
        public List<string> GetDimListAreaGn(MShDicValue AreaDV)
        {
            List<string> RetList = null;
            // Area data tables read their dimensions from an area description saved as JSON in
            // SavedJsonData. If any step of that fails, an empty list is returned.
            if (AreaDV != null && Convert.ToInt32(AreaDV.AttrVals[(int)MSHGnAttrs.ObjectType]) == (int)MSHGnTypes.DataTableByArea)
            {
                MShArea Area = null;
                try
                {
                    string strJSON = (string)AreaDV.AttrVals[(int)MSHGnAttrs.SavedJsonData];
                    Area = JsonConvert.DeserializeObject<MShArea>(strJSON);
                    var AreaThis = new MShAreaBriefInfo(this, Area);
                    RetList = AreaThis.GetDimsList();
                }
                catch { RetList = new List<string>(); }
            }
            else if (AreaDV != null && AreaDV.AttrVals[(int)MSHGnAttrs.CustomInit_JsonIdnts] != null)
            {
                // Other objects may carry CustomInit_JsonIdnts in one of two shapes: a plain JSON
                // array of dimension codes, or an object read as MShAreaBriefInfo.
                var JdnsJson = (string)AreaDV.AttrVals[(int)MSHGnAttrs.CustomInit_JsonIdnts];
                try
                {
                    Newtonsoft.Json.Linq.JToken JdnsParse = Newtonsoft.Json.Linq.JToken.Parse(JdnsJson);

                    if (JdnsParse.Type == Newtonsoft.Json.Linq.JTokenType.Array)
                    {
                        // For the array shape, the dictionary codes of the parent and then the
                        // grandparent, found through first hierarchy links, are appended when they
                        // parse as non-negative integers. Example: ["5","8"] with parent code 12
                        // and grandparent code -1 gives 5, 8, 12.
                        RetList = JsonConvert.DeserializeObject<List<string>>(JdnsJson);
                        string GnCode = AreaDV.HierLinks[0].Item2;
                        // Parent and grandparent must exist in General. A missing one, or a code
                        // attribute that is not a string, raises an exception, and the catch below
                        // then returns an empty list.
                        int idGn = GetGnIdByCode(GnCode); var GnDimIdns = General.Values[idGn];
                        if (GnDimIdns.AttrVals[(int)MSHGnAttrs.CustomInit_DictionaryCode] != null
                            && int.TryParse((string)GnDimIdns.AttrVals[(int)MSHGnAttrs.CustomInit_DictionaryCode], out int Val) && Val >= 0)
                            RetList.Add(Convert.ToString(Val)); // Добавляем верхний уровень

                        string GnCodeDim = GnDimIdns.HierLinks[0].Item2;
                        int idGnDim = GetGnIdByCode(GnCodeDim);
                        if (General.Values[idGnDim].AttrVals[(int)MSHGnAttrs.CustomInit_DictionaryCode] != null
                           && int.TryParse((string)General.Values[idGnDim].AttrVals[(int)MSHGnAttrs.CustomInit_DictionaryCode], out Val) && Val >= 0)
                            RetList.Add(Convert.ToString(Val)); // Добавляем верхний уровень
                    }
                    else
                    {
                        var JdnsOrigType = JsonConvert.DeserializeObject<MShAreaBriefInfo>(JdnsJson);
                        RetList = JdnsOrigType.GetDimsList();
                    }

                }
                catch { RetList = new List<string>(); }

            }
            else RetList = new List<string>();

            return RetList;
        }

        /// <summary>
        /// Получить список размерностей, определеннных при описании меры и припиской автоматически верхних уровней
        /// </summary>
        /// <param name="GnId"></param>
        /// <returns></returns>
        public List<string> GetDimListAreaGn(int GnId)
        {
            // GnId must be a valid index into General.Values.
            return GetDimListAreaGn(General.Values[GnId]);
        }

        /// <summary>
        /// Если есть идентификатор справочника s1 и s2, то можно определить items самого первого измерения
        /// </summary>
        /// <param name="AreaId">Id Области данных из СОГ</param>
        /// <returns>Идентификатор справочника</returns>
        public int GetDicId12(int AreaId, string DicCode)
        {
            // Follows the same branches as GetDimListAreaGn. The position comes from
            // MShAreaBriefInfo.GetDicId12 for area data tables or object-shaped
            // CustomInit_JsonIdnts. The array shape, a parse error or any other object gives -1.
            int DicId = -1;
            // AreaId must be a valid index into General.Values.
            var AreaDV = General.Values[AreaId];
            if (AreaDV != null && Convert.ToInt32(AreaDV.AttrVals[(int)MSHGnAttrs.ObjectType]) == (int)MSHGnTypes.DataTableByArea)
            {
                MShArea Area = null;
                try
                {
                    string strJSON = (string)AreaDV.AttrVals[(int)MSHGnAttrs.SavedJsonData];
                    Area = JsonConvert.DeserializeObject<MShArea>(strJSON);
                    var AreaThis = new MShAreaBriefInfo(this, Area);
                    DicId = AreaThis.GetDicId12(DicCode);
                }
                catch { }

            }
            else if (AreaDV != null && AreaDV.AttrVals[(int)MSHGnAttrs.CustomInit_JsonIdnts] != null)
            {
                var JdnsJson = (string)AreaDV.AttrVals[(int)MSHGnAttrs.CustomInit_JsonIdnts];
                try
                {
                    Newtonsoft.Json.Linq.JToken JdnsParse = Newtonsoft.Json.Linq.JToken.Parse(JdnsJson);

                    if (JdnsParse.Type != Newtonsoft.Json.Linq.JTokenType.Array)
                    {
                        var JdnsOrigType = JsonConvert.DeserializeObject<MShAreaBriefInfo>(JdnsJson);
                        DicId = JdnsOrigType.GetDicId12(DicCode);
                    }
                    // Else - только матрица - кодов передано не бывает, значит нет и идентификаторов
                }
                catch { }
            }

            return DicId;
        }

        /// <summary>
        /// Возвращает список областей данных для заданного списка показателей и 
        /// Справочных полей для сборки результирующего запроса по областям данных
        /// </summary>
        /// <param name="Measures">Список показателей</param>
        /// <param name="AreaList">Область данных, выходной параметр</param>
        /// <param name="MeasDics">Справочные поля</param>
        public void GetAreasDics(List<MShDicValue> Measures, out List<MShDicValue> AreaList, out List<string> MeasDics)
        {
            string AreaCode;
            AreaList = new List<MShDicValue>();
            // The measures dimension is always first in MeasDics. After it come, once each and in
            // order of first appearance, the dimensions that some measure leaves without a fixed
            // value. The parameter named Measures hides the property here, but GetMeasQDRDimList
            // still looks each code up in the model's own Measures, so the passed values must
            // exist there.
            MeasDics = new List<string>() { Properties.Settings.Default.MeasuresCode };
            string CurrMeasCode;
            foreach (var M in Measures)
            {
                // Each distinct area code adds its General entry once. Example: measures in areas
                // 30, 30 and 31 give two areas, 30 and 31, in that order.
                AreaCode = Convert.ToString(M.AttrVals[(int)MSHMeasAttrs.AreaCode]);
                if (AreaList.FindIndex(a => a.ValCode.Equals(AreaCode)) < 0)
                    AreaList.Add(General.Values.Find(g => g.ValCode.Equals(AreaCode)));

                // The measure's ValCode is read as a code with optional fixed values. A code
                // without separators fixes no dimension, so every dimension of its area is added;
                // a dimension fixed by one measure is still added when another measure leaves it
                // free.
                foreach (var (MeasCodeDim, MeasQdrVal) in (List<(string, string)>)GetMeasQDRDimList(M.ValCode, out CurrMeasCode, true))
                    if (MeasQdrVal == null && !MeasDics.Contains(MeasCodeDim))
                        MeasDics.Add(MeasCodeDim);
            }
        }

        /// <summary>
        /// Индекс первого измерения для рассматриваемого объекта Area
        /// </summary>
        /// <param name="AreaId">Id Области данных из СОГ</param>
        /// <returns>Идентификатор справочника</returns>
        public (bool IsIndex, int Id) GetMeasInd(int AreaId)
        {
            // Starts from (false, -1) and keeps that when the object is neither an area data table
            // nor has object-shaped CustomInit_JsonIdnts, or when parsing fails. Otherwise the
            // pair comes from MShAreaBriefInfo.GetMeasInd.
            var Res = (IsIndex: false, Id: -1);
            var AreaDV = General.Values[AreaId];
            if (AreaDV != null && Convert.ToInt32(AreaDV.AttrVals[(int)MSHGnAttrs.ObjectType]) == (int)MSHGnTypes.DataTableByArea)
            {
                MShArea Area = null;
                try
                {
                    string strJSON = (string)AreaDV.AttrVals[(int)MSHGnAttrs.SavedJsonData];
                    Area = JsonConvert.DeserializeObject<MShArea>(strJSON);
                    var AreaThis = new MShAreaBriefInfo(this, Area);
                    Res = AreaThis.GetMeasInd();
                }
                catch { }

            }
            else if (AreaDV != null && AreaDV.AttrVals[(int)MSHGnAttrs.CustomInit_JsonIdnts] != null)
            {
                var JdnsJson = (string)AreaDV.AttrVals[(int)MSHGnAttrs.CustomInit_JsonIdnts];
                try
                {
                    Newtonsoft.Json.Linq.JToken JdnsParse = Newtonsoft.Json.Linq.JToken.Parse(JdnsJson);

                    if (JdnsParse.Type != Newtonsoft.Json.Linq.JTokenType.Array)
                    {
                        var JdnsOrigType = JsonConvert.DeserializeObject<MShAreaBriefInfo>(JdnsJson);
                        Res = JdnsOrigType.GetMeasInd();
                    }
                    // Else - только матрица - кодов передано не бывает, значит нет и идентификаторов
                }
                catch { }
            }

            return Res;
        }


        /// <summary>
        /// Проверка переменной по Идентификатору (без учета удаленных)
        /// </summary>
        /// <param name="MeasIdnt"></param>
        /// <returns></returns>
        public bool MeasCheck(string MeasIdnt, out MShDicValue MeasDV)
        {
            int MeasInd = -1;
            MeasDV = null;
            if (MeasIdnt != null)
            {
                // Deleted measures and measures without an identifier are skipped. Identifiers are
                // compared in upper case, so meas1 finds MEAS1, and MeasDV is null whenever false
                // is returned.
                MeasInd = Measures.Values.FindIndex(m => m.State != MShDicValue.DicValueState.Deleted && m.AttrVals[6] != null && ((string)m.AttrVals[6]).ToUpper().Equals(MeasIdnt.ToUpper()));
                if (MeasInd >= 0) MeasDV = Measures.Values[MeasInd];
                else MeasDV = null;
            }
            return MeasInd >= 0;
        }

        /// <summary>
        /// Проверка кода справочника по Идентификатору (В АЙДИШНИКЕ НЕ НУЛЛ!!)
        /// </summary>
        /// <param name="DimIdnt"></param>
        /// <returns></returns>
        public bool DicCheck(string DimIdnt, out string DicCode)
        {
            int Ind;
            if (DimIdnt != null)
            {
                // Position 3 must equal the identifier exactly. Position 2, taken as text, must be
                // the Dictionary, InformationDb or WEBDictionary type code written as text, so the
                // result is true only when such a code was found.
                Ind = General.Values.FindIndex(
                      g => DimIdnt.Equals(g.AttrVals[3]) && (Convert.ToString(g.AttrVals[2]).Equals(((int)MSHGnTypes.Dictionary).ToString())
                                                            || Convert.ToString(g.AttrVals[2]).Equals(((int)(MSHGnTypes.InformationDb)).ToString())
                                                            || Convert.ToString(g.AttrVals[2]).Equals(((int)(MSHGnTypes.WEBDictionary)).ToString())));
                if (Ind >= 0) DicCode = General.Values[Ind].ValCode;
                else DicCode = null;
            }
            else DicCode = null;
            return DicCode != null;
        }


        /// <summary>
        /// Проверка кода области данных по Идентификатору (В идишнике не нулл)
        /// </summary>
        /// <param name="AreaIdnt"></param>
        /// <returns></returns>
        public bool AreaCheck(string AreaIdnt, out MShDicValue AreaDV)
        {
            int Ind;
            if (AreaIdnt != null)
            {
                // Only DataArea objects match here, with the same exact comparison of positions 3
                // and 2. This is a different type from the DataTableByArea objects handled by
                // GetDimListAreaGn.
                Ind = General.Values.FindIndex(
                      g => AreaIdnt.Equals(g.AttrVals[3]) && Convert.ToString(g.AttrVals[2]).Equals(((int)MSHGnTypes.DataArea).ToString()));
                if (Ind >= 0) AreaDV = General.Values[Ind];
                else AreaDV = null;
            }
            else AreaDV = null;
            return AreaDV != null;
        }

        /// <summary>
        /// Replaces Vers, General, Measures, Dictionaries, Data and ComFormulas of Dest with clones
        /// of this model's values, keeping null as null; every other member of Dest is left as it
        /// is. The dictionary, data and formula maps are rebuilt with the same keys and cloned
        /// values.
        /// </summary>
        public void Copy(MShModel Dest)
        {
            Dest.Vers = Vers == null ? null : Vers.Clone();
            Dest.General = General == null ? null : General.Clone();
            Dest.Measures = Measures == null ? null : Measures.Clone();

            // Обработка словаря НСИ
            Dest.Dictionaries = Dictionaries == null ? null : Dictionaries.ToDictionary(d => d.Key, d => d.Value.Clone());

            // Обработка словаря выборки
            Dest.Data = Data == null ? null : Data.ToDictionary(dt => dt.Key, dt => dt.Value.Clone());

            // Обработка словаря формул
            Dest.ComFormulas = ComFormulas == null ? null : ComFormulas.ToDictionary(f => f.Key, f => f.Value.Clone());
        }

        /// <summary>
        /// Создает копию объекта у которого все свойства равны оригиналу, но ссылочные
        /// типы размещены в новых участках памяти
        /// </summary>
        /// <returns>Клонированный объект</returns>
        public MShModel Clone()
        {
            // The new model starts from the constructor state, so members that Copy does not set,
            // such as IsLoaded and MeasTypes, keep their defaults.
            var cloneObject = new MShModel();
            Copy(cloneObject);
            return cloneObject;
        }
    }
}
