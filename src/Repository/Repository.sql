-- ElveBex model repository, SQLite (Settings.RepositoryDB = SQLite, Settings.RepositoryFile = the file).
-- A new, empty repository:  sqlite3 Repository.sqlite < src/Repository/Repository.sql
-- Tables: the columns the loader (src/DraroTro/MShLoader*.cs) reads and writes. Rows of a model object carry
-- VersionCode (0 = development model; CopyDevModelToVersion copies them to a new version). Dates are kept as the
-- provider writes them (text 'yyyy-MM-dd[ HH:mm:ss]'); an end date of 2999-12-31 means "still valid".
-- Views (...LD): one row per version (MSHVersions) and, where names are per language, per language (MSHLanguages).
-- A version's rows are those valid at its VrDate; a version without VrDate (0, the development model) sees the
-- rows still valid (end date 2999-12-31).

CREATE TABLE MSHLanguages (LangCode TEXT PRIMARY KEY);

CREATE TABLE MSHVersions (
    VrCode INTEGER PRIMARY KEY AUTOINCREMENT, VrStartName TEXT, VrDate DATETIME, ParametersJson TEXT,
    Par1 DATETIME, Par2 DATETIME, Par3 TEXT, Par4 TEXT, Par5 DATETIME, Par6 DATETIME,
    Par7 TEXT, Par8 TEXT, Par9 TEXT, Par10 TEXT, Par11 TEXT, Par12 TEXT);
CREATE TABLE MSHVersionsRus (VrCodeRef INTEGER NOT NULL, LangRef TEXT NOT NULL DEFAULT 'RUS', VrName TEXT);
CREATE TABLE MSHVersFields (
    VersParamID INTEGER PRIMARY KEY AUTOINCREMENT, VersParamCode TEXT, VersParamName TEXT, VersParamType TEXT,
    VersParamDicCode TEXT, VersParamFrmlIdnt TEXT, VersParamRights INTEGER);

-- Model objects (General dictionary MShGeneral); GnType is written by AddGnStep1, GnTpCode by DicValueSave2.
CREATE TABLE MSHGeneral (
    GnCode INTEGER PRIMARY KEY AUTOINCREMENT, GnStartName TEXT, GnType INTEGER, GnTpCode INTEGER,
    GnBegDate DATETIME DEFAULT CURRENT_TIMESTAMP, IsDeleted INTEGER NOT NULL DEFAULT 0);
CREATE TABLE MSHGnAttributes (
    GnAttrCode INTEGER PRIMARY KEY AUTOINCREMENT, VersionCode INTEGER NOT NULL DEFAULT 0, GnCodeRef INTEGER NOT NULL,
    GnFrmIdnt TEXT, GnDicRef INTEGER, GnOtherParameters TEXT, GnAttrTableName TEXT, GnAttrKeyCodeFieldName TEXT,
    GnAttrKeyCodeFieldType TEXT, GnAttrDescFieldName TEXT, GnAttrObjectsJson TEXT, GnAttrObjTableName TEXT,
    GnAttrObjFieldName TEXT, GnAttrObjFieldType TEXT, GnAttrSortNumbFieldName TEXT, GnAttrSortNumbFieldType TEXT,
    GnAttrWebSrvcPars TEXT, GnAttrIsLanguage INTEGER,
    GnAttrBegDate DATETIME DEFAULT CURRENT_TIMESTAMP, GnAttrEndDate DATETIME NOT NULL DEFAULT '2999-12-31');
CREATE INDEX MSHGnAttributes_Ref ON MSHGnAttributes (GnCodeRef, VersionCode);
CREATE TABLE MSHGnAttributesLang (
    GnAttrCode INTEGER PRIMARY KEY AUTOINCREMENT, VersionCode INTEGER NOT NULL DEFAULT 0, GnCodeRef INTEGER NOT NULL,
    GnLangRef TEXT NOT NULL DEFAULT 'RUS', GnShName TEXT, GnLngName TEXT, GnAttrBegDate DATETIME DEFAULT CURRENT_TIMESTAMP);
CREATE INDEX MSHGnAttributesLang_Ref ON MSHGnAttributesLang (GnCodeRef, VersionCode);
CREATE TABLE MSHGnLnkHr (
    LnkGnHrCode INTEGER PRIMARY KEY AUTOINCREMENT, VersionCode INTEGER NOT NULL DEFAULT 0, LnkGnHrChlRef INTEGER NOT NULL,
    LnkGnHrParRef INTEGER, LnkGnHrSortNum INTEGER, LnkGnHrBegDate DATETIME DEFAULT CURRENT_TIMESTAMP);
CREATE INDEX MSHGnLnkHr_Ref ON MSHGnLnkHr (LnkGnHrChlRef, VersionCode);

-- Areas of sheets: parameters (SaveArea) and the dictionaries on their axes (SaveAreaDictionaries).
CREATE TABLE MSHShtArAttr (
    ShtArAttrCode INTEGER PRIMARY KEY AUTOINCREMENT, VersionCode INTEGER NOT NULL DEFAULT 0, ShtArAttrRef INTEGER NOT NULL,
    ShtArParameters TEXT, ShtArFilterExpressionX TEXT, ShtArFilterExpressionY TEXT, ShtArFormatRulesX TEXT,
    ShtArFormatRulesY TEXT, ShtArMeasFormulas TEXT, ShtArExtHeaderX TEXT, ShtArExtHeaderY TEXT, ShtArAxisFormatRules TEXT);
CREATE TABLE MSHShtArLinks (
    ShtArLinkCode INTEGER PRIMARY KEY AUTOINCREMENT, VersionCode INTEGER NOT NULL DEFAULT 0, ShtArLinkRef INTEGER NOT NULL,
    ShtArLinkDicRef INTEGER, ShtArLinkDicLocation TEXT, ShtArLinkDicSortNum INTEGER, ShtArLinkSelection TEXT,
    ShtArLinkDicFormat TEXT, ShtArLinkDicAddValues TEXT);

-- Measures (dictionary Measures): the field of an area, its attributes and its names per language.
CREATE TABLE MSHShtFields (
    ShtFieldCode INTEGER PRIMARY KEY AUTOINCREMENT, ShtFieldArRef INTEGER,
    ShtFieldBegDate DATETIME DEFAULT CURRENT_TIMESTAMP, IsDeleted INTEGER NOT NULL DEFAULT 0);
CREATE TABLE MSHShtFldAttr (
    ShtFldAttrCode INTEGER PRIMARY KEY AUTOINCREMENT, VersionCode INTEGER NOT NULL DEFAULT 0, ShtFldRef INTEGER NOT NULL,
    ShtFieldFrmlIdnt TEXT, ShtFldAttrType TEXT, ShtFldAttrSortNumber INTEGER, ShtFldAttrUnit TEXT, ShtFldAttrFltr TEXT,
    ShtFldAttrBegDate DATETIME DEFAULT CURRENT_TIMESTAMP);
CREATE TABLE MSHShtFldAttrRus (
    ShtFldAttrCode INTEGER PRIMARY KEY AUTOINCREMENT, VersionCode INTEGER NOT NULL DEFAULT 0, ShtFldRef INTEGER NOT NULL,
    GnLangRef TEXT NOT NULL DEFAULT 'RUS', ShtFldAttrShName TEXT, ShtFldAttrLngName TEXT,
    ShtFldAttrBegDate DATETIME DEFAULT CURRENT_TIMESTAMP);

-- Default values of table data objects (JSON), kept with history (SaveTableDataDATAJson).
CREATE TABLE MSHDataTablesValues (
    DtTablesValsCode INTEGER PRIMARY KEY AUTOINCREMENT, DtTablesValsGnRef INTEGER NOT NULL, DtTablesValsData TEXT,
    DtTablesValsBegDate DATETIME DEFAULT CURRENT_TIMESTAMP, DtTablesValsEndDate DATETIME NOT NULL DEFAULT '2999-12-31');

CREATE VIEW MShVersionsLD AS
SELECT v.VrCode, r.VrName, v.VrDate, v.ParametersJson, v.Par1, v.Par2, v.Par3, v.Par4, v.Par5, v.Par6,
       v.Par7, v.Par8, v.Par9, v.Par10, v.Par11, v.Par12, l.LangCode
FROM MSHVersions v CROSS JOIN MSHLanguages l
LEFT JOIN MSHVersionsRus r ON r.VrCodeRef = v.VrCode AND r.LangRef = l.LangCode;

CREATE VIEW MSHGeneralLd AS
SELECT v.VrCode, l.LangCode, g.GnCode, g.IsDeleted, n.GnShName, n.GnLngName, COALESCE(g.GnTpCode, g.GnType) AS GnTpCode,
       a.GnFrmIdnt, h.LnkGnHrParRef, h.LnkGnHrSortNum, a.GnDicRef, a.GnOtherParameters, a.GnAttrTableName,
       a.GnAttrKeyCodeFieldName, a.GnAttrKeyCodeFieldType, a.GnAttrDescFieldName, a.GnAttrObjectsJson,
       a.GnAttrObjTableName, a.GnAttrObjFieldName, a.GnAttrObjFieldType, a.GnAttrSortNumbFieldName,
       a.GnAttrSortNumbFieldType, a.GnAttrWebSrvcPars, a.GnAttrIsLanguage
FROM MSHGeneral g CROSS JOIN MSHVersions v CROSS JOIN MSHLanguages l
JOIN MSHGnAttributes a ON a.GnCodeRef = g.GnCode AND a.VersionCode = v.VrCode
     AND a.GnAttrEndDate > IFNULL(v.VrDate, '2999-12-30')
LEFT JOIN MSHGnAttributesLang n ON n.GnCodeRef = g.GnCode AND n.VersionCode = v.VrCode AND n.GnLangRef = l.LangCode
LEFT JOIN MSHGnLnkHr h ON h.LnkGnHrChlRef = g.GnCode AND h.VersionCode = v.VrCode;

CREATE VIEW MSHShtAreasLD AS
SELECT v.VrCode, l.LangCode, h.LnkGnHrParRef AS ShtRef, a.ShtArAttrRef AS ShtArCode, h.LnkGnHrSortNum AS ShtArSortNum,
       n.GnShName AS ShtArShName, n.GnLngName AS ShtArLngName, a.ShtArParameters, a.ShtArFilterExpressionX,
       a.ShtArFilterExpressionY, a.ShtArFormatRulesX, a.ShtArFormatRulesY, a.ShtArMeasFormulas, a.ShtArExtHeaderX,
       a.ShtArExtHeaderY, a.ShtArAxisFormatRules
FROM MSHShtArAttr a JOIN MSHVersions v ON v.VrCode = a.VersionCode CROSS JOIN MSHLanguages l
LEFT JOIN MSHGnLnkHr h ON h.LnkGnHrChlRef = a.ShtArAttrRef AND h.VersionCode = v.VrCode
LEFT JOIN MSHGnAttributesLang n ON n.GnCodeRef = a.ShtArAttrRef AND n.VersionCode = v.VrCode AND n.GnLangRef = l.LangCode;

CREATE VIEW MSHShtArLinksLD AS
SELECT v.VrCode, h.LnkGnHrParRef AS ShtRef, k.ShtArLinkRef, k.ShtArLinkDicRef, k.ShtArLinkDicLocation,
       k.ShtArLinkDicSortNum, k.ShtArLinkSelection, k.ShtArLinkDicFormat, k.ShtArLinkDicAddValues
FROM MSHShtArLinks k JOIN MSHVersions v ON v.VrCode = k.VersionCode
LEFT JOIN MSHGnLnkHr h ON h.LnkGnHrChlRef = k.ShtArLinkRef AND h.VersionCode = v.VrCode;

CREATE VIEW MSHShtFieldsLD AS
SELECT v.VrCode, l.LangCode, f.ShtFieldCode, f.IsDeleted, r.ShtFldAttrShName, r.ShtFldAttrLngName, f.ShtFieldArRef,
       h.LnkGnHrParRef AS ShtRef, a.ShtFieldFrmlIdnt, a.ShtFldAttrType, a.ShtFldAttrSortNumber, a.ShtFldAttrUnit,
       a.ShtFldAttrFltr
FROM MSHShtFields f CROSS JOIN MSHVersions v CROSS JOIN MSHLanguages l
JOIN MSHShtFldAttr a ON a.ShtFldRef = f.ShtFieldCode AND a.VersionCode = v.VrCode
LEFT JOIN MSHShtFldAttrRus r ON r.ShtFldRef = f.ShtFieldCode AND r.VersionCode = v.VrCode AND r.GnLangRef = l.LangCode
LEFT JOIN MSHGnLnkHr h ON h.LnkGnHrChlRef = f.ShtFieldArRef AND h.VersionCode = v.VrCode;

CREATE VIEW MSHDataTablesValuesLD AS
SELECT v.VrCode, d.DtTablesValsGnRef, d.DtTablesValsData
FROM MSHDataTablesValues d JOIN MSHVersions v
     ON d.DtTablesValsBegDate <= IFNULL(v.VrDate, '2999-12-30') AND d.DtTablesValsEndDate > IFNULL(v.VrDate, '2999-12-30');

-- What a new, empty model needs: the language, the development version 0 and the root objects whose codes the
-- settings name (ModelCode 1, DictionaryCode 2, TaskCode 3, GnTableDataGroupCode 4, MeasuresCode 5).
INSERT INTO MSHLanguages (LangCode) VALUES ('RUS');
INSERT INTO MSHVersions (VrCode) VALUES (0);
INSERT INTO MSHVersionsRus (VrCodeRef, LangRef, VrName) VALUES (0, 'RUS', 'Базовая версия');
-- GnType: 1 system folder, 6 system dictionary (MSHGnTypes).
INSERT INTO MSHGeneral (GnCode, GnStartName, GnType) VALUES
    (1, 'Модель', 1), (2, 'Справочники', 1), (3, 'Задания', 1), (4, 'Табличные данные', 1), (5, 'Показатели', 6);
INSERT INTO MSHGnAttributes (GnCodeRef, GnFrmIdnt) VALUES
    (1, 'MODEL'), (2, 'DICTIONARIES'), (3, 'TASKS'), (4, 'TABLEDATA'), (5, 'MEASURES');
INSERT INTO MSHGnAttributesLang (GnCodeRef, GnShName, GnLngName) SELECT GnCode, GnStartName, GnStartName FROM MSHGeneral;
INSERT INTO MSHGnLnkHr (LnkGnHrChlRef, LnkGnHrSortNum) SELECT GnCode, GnCode FROM MSHGeneral;
