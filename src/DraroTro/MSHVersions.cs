/*
 * Defines the "Versions" dictionary, loads its values from the database, saves them and copies the
 * development model into a chosen version, all through Globals.ThisAddIn.Loader.
 * MSHVersions_DefStructure sets up AttrList, DicTableFields and AddDvTables. The other methods
 * rely on that attribute order: index 1 of AttrVals is VersDate and index 14 is ParametersJson.
 * Before the database is called, date attributes are normalized and each value is serialized to
 * JSON into index 14. Each database method opens a connection when none is open and closes it
 * afterwards.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace ElveBex.DraroTro
{
    [Serializable]
    public class MSHVersions : MShDictionary
    {
        /// <summary>
        /// Model reference passed to the public constructor; Copy hands the same reference to the
        /// destination.
        /// </summary>
        private MShFullModel FModel;

        /// <summary>
        /// Used only by Clone, which fills every field, FModel included, through Copy.
        /// </summary>
        private MSHVersions()
        {

        }
        public MSHVersions(MShFullModel FModel)
        {
            this.FModel = FModel;
        }
        /// <summary>
        /// Pairs AttrVals[i] with AttrList[i] and rewrites in place each value whose attribute type
        /// is "DATE" (any case). Returns true with a null message when the value, its AttrVals or
        /// AttrList is null, so nothing is normalized before MSHVersions_DefStructure has run. It
        /// stops at the first failure, and values normalized before that point stay replaced.
        /// </summary>
        public bool NormalizeValueDateAttributes(MShDicValue Value, out string ErrMessage)
        {
            ErrMessage = null;
            if (Value == null || Value.AttrVals == null || AttrList == null)
                return true;
            // Only the shorter of the two lists is walked. With 3 values and 15 attributes, just
            // VrName, VersDate and Par1 are checked, and only VersDate and Par1 are dates.
            int Cnt = Math.Min(Value.AttrVals.Length, AttrList.Count);
            for (int i = 0; i < Cnt; i++)
            {
                MShObjectAttributeHierarchy Attr = AttrList[i];
                if (Attr == null || !string.Equals(Attr.ObjectValType, "DATE", StringComparison.OrdinalIgnoreCase))
                    continue;
                object NormalizedValue;
                string ValueErrMessage;
                if (!MShDicValue.TryNormalizeDateAttributeValue(Value.AttrVals[i], out NormalizedValue, out ValueErrMessage))
                {
                    // Names the failing attribute by the first non-null of ObjName, FormulaIdent
                    // and ObjCode, and falls back to its index.
                    ErrMessage = "Не удалось преобразовать атрибут версии '" + (Attr.ObjName ?? Attr.FormulaIdent ?? Attr.ObjCode ?? i.ToString()) + "' в дату: " + (ValueErrMessage ?? string.Empty);
                    return false;
                }
                Value.AttrVals[i] = NormalizedValue;
            }
            return true;
        }
        /// <summary>
        /// The order of AttrList fixes the AttrVals indexes: 0 VrName, 1 VersDate, 2–13
        /// Par1..Par12, 14 ParametersJson. The DATE attributes sit at 1, 2, 3, 6 and 7. The index
        /// arithmetic in CopyDevModelToVersion and VersionsSaveOpn depends on this order.
        /// </summary>
        public void MSHVersions_DefStructure()
        {
            ObjCode = "Versions";
            ObjName = "Версии";
            FormulaIdent = "VERSIONS";
            ObjType = 0;
            AttrList = new List<MShObjectAttributeHierarchy>()
            {
                new MShObjectAttributeHierarchy(){ObjCode="VrName",ObjName="Наименование версии",ObjTableName="MSHVersionsRus",ObjectValType="TEXT",
                    FormulaIdent = "VrName",ObjType = 1},
                new MShObjectAttributeHierarchy(){ObjCode="VersDate",ObjName="Дата учета изменений",ObjTableName="MSHVersions",ObjectValType="DATE",
                    FormulaIdent = "VersDate",ObjType = 1},
                new MShObjectAttributeHierarchy(){ObjCode="Par1",ObjName="Параметр 1 (дата)",ObjTableName="MSHVersions",ObjectValType="DATE",
                    FormulaIdent = "Par1",ObjType = 0},
                new MShObjectAttributeHierarchy(){ObjCode="Par2",ObjName="Параметр 2 (дата)",ObjTableName="MSHVersions",ObjectValType="DATE",
                    FormulaIdent = "Par2",ObjType = 0},
                new MShObjectAttributeHierarchy(){ObjCode="Par3",ObjName="Параметр 3",ObjTableName="MSHVersions",ObjectValType="TEXT",
                    FormulaIdent = "Par3",ObjType = 0},
                new MShObjectAttributeHierarchy(){ObjCode="Par4",ObjName="Параметр 4",ObjTableName="MSHVersions",ObjectValType="TEXT",
                    FormulaIdent = "Par4",ObjType = 0},
                new MShObjectAttributeHierarchy(){ObjCode="Par5",ObjName="Параметр 5  (дата)",ObjTableName="MSHVersions",ObjectValType="DATE",
                    FormulaIdent = "Par5",ObjType = 0},
                new MShObjectAttributeHierarchy(){ObjCode="Par6",ObjName="Параметр 6  (дата)",ObjTableName="MSHVersions",ObjectValType="DATE",
                    FormulaIdent = "Par6",ObjType = 0},
                new MShObjectAttributeHierarchy(){ObjCode="Par7",ObjName="Параметр 7",ObjTableName="MSHVersions",ObjectValType="TEXT",
                    FormulaIdent = "Par7",ObjType = 0},
                new MShObjectAttributeHierarchy(){ObjCode="Par8",ObjName="Параметр 8",ObjTableName="MSHVersions",ObjectValType="TEXT",
                    FormulaIdent = "Par8",ObjType = 0},
                new MShObjectAttributeHierarchy(){ObjCode="Par9",ObjName="Параметр 9",ObjTableName="MSHVersions",ObjectValType="TEXT",
                    FormulaIdent = "Par9",ObjType = 0},
                new MShObjectAttributeHierarchy(){ObjCode="Par10",ObjName="Параметр 10",ObjTableName="MSHVersions",ObjectValType="TEXT",
                    FormulaIdent = "Par10",ObjType = 0},
                new MShObjectAttributeHierarchy(){ObjCode="Par11",ObjName="Параметр 11",ObjTableName="MSHVersions",ObjectValType="TEXT",
                    FormulaIdent = "Par11",ObjType = 0},
                new MShObjectAttributeHierarchy(){ObjCode="Par12",ObjName="Параметр 12",ObjTableName="MSHVersions",ObjectValType="TEXT",
                    FormulaIdent = "Par12",ObjType = 0},
                new MShObjectAttributeHierarchy(){ObjCode="ParametersJson",ObjName="Параметры в Json",ObjTableName="MSHVersions",ObjectValType="TEXT",
                    FormulaIdent = "ParametersJson",ObjType = 0},
            };
            // ArgumentsIndex ties each column to an AttrVals index, so the VrDate column takes
            // VersDate at index 1. VrCode has no ArgumentsIndex. No column here reads index 14;
            // ParametersJson is written only through the temporary field list in VersionsSaveOpn.
            TableName = "MShVersionsLD";
            IsFilterVers = false;
            DicTableFields = new List<MShDicTableField>()
            {
                new MShDicTableField(){FieldName="VrCode",AddDVTableName="MSHVersions",TypeValue="INTEGER",DimValue=0},
                new MShDicTableField(){FieldName="VrName",AddDVTableName="MSHVersionsRus",TypeValue="TEXT",DimValue=2,ArgumentsIndex=0},
                new MShDicTableField(){FieldName="VrDate",AddDVTableName="MSHVersions",TypeValue="DATE",DimValue=2,ArgumentsIndex=1},
                new MShDicTableField(){FieldName="Par1",AddDVTableName="MSHVersions",TypeValue="DATE",DimValue=2,ArgumentsIndex=2},
                new MShDicTableField(){FieldName="Par2",AddDVTableName="MSHVersions",TypeValue="DATE",DimValue=2,ArgumentsIndex=3},
                new MShDicTableField(){FieldName="Par3",AddDVTableName="MSHVersions",TypeValue="TEXT",DimValue=2,ArgumentsIndex=4},
                new MShDicTableField(){FieldName="Par4",AddDVTableName="MSHVersions",TypeValue="TEXT",DimValue=2,ArgumentsIndex=5},
                new MShDicTableField(){FieldName="Par5",AddDVTableName="MSHVersions",TypeValue="DATE",DimValue=2,ArgumentsIndex=6},
                new MShDicTableField(){FieldName="Par6",AddDVTableName="MSHVersions",TypeValue="DATE",DimValue=2,ArgumentsIndex=7},
                new MShDicTableField(){FieldName="Par7",AddDVTableName="MSHVersions",TypeValue="TEXT",DimValue=2,ArgumentsIndex=8},
                new MShDicTableField(){FieldName="Par8",AddDVTableName="MSHVersions",TypeValue="TEXT",DimValue=2,ArgumentsIndex=9},
                new MShDicTableField(){FieldName="Par9",AddDVTableName="MSHVersions",TypeValue="TEXT",DimValue=2,ArgumentsIndex=10},
                new MShDicTableField(){FieldName="Par10",AddDVTableName="MSHVersions",TypeValue="TEXT",DimValue=2,ArgumentsIndex=11},
                new MShDicTableField(){FieldName="Par11",AddDVTableName="MSHVersions",TypeValue="TEXT",DimValue=2,ArgumentsIndex=12},
                new MShDicTableField(){FieldName="Par12",AddDVTableName="MSHVersions",TypeValue="TEXT",DimValue=2,ArgumentsIndex=13}
            };
            // Two tables: MSHVersions keyed by VrCode, and the language table MSHVersionsRus keyed
            // by VrCodeRef with its language in LangRef.
            AddDvTables = new List<MShDicTableName>()
            {
                new MShDicTableName(){TableName="MSHVersions",CodeFieldName="VrCode",CodeFieldType="INTEGER",IsLang=false},
                new MShDicTableName(){TableName="MSHVersionsRus",CodeFieldName="VrCodeRef",CodeFieldType="INTEGER",IsLang=true,LangFieldName="LangRef"},
            };

        }
        /// <summary>
        /// Returns 0 on success, 7015 when the version or its data is invalid, and otherwise the
        /// code from the loader. On failure, VersDate and ParametersJson are put back as they were.
        /// </summary>
        public int CopyDevModelToVersion(MShDicValue Version, out string ErrMessage)
        {
            int Code = 0;
            ErrMessage = null;
            if (Version == null || string.IsNullOrWhiteSpace(Version.ValCode))
            {
                ErrMessage = "Не выбрана версия для копирования модели разработки";
                return 7015;
            }
            // At least two values are needed, because index 1 (VersDate) is overwritten below.
            if (Version.AttrVals == null || Version.AttrVals.Length <= 1)
            {
                ErrMessage = "В структуре версии отсутствует параметр VersDate";
                return 7015;
            }

            // The current time becomes the version date and is stored as an OLE Automation double.
            // The old values are kept so a failure can undo the change.
            DateTime VersDate = DateTime.Now;
            object OldVersDate = Version.AttrVals[1];
            object OldParametersJson = Version.AttrVals.Length > 14 ? Version.AttrVals[14] : null;
            Version.AttrVals[1] = VersDate.ToOADate();
            string NormalizeErrMessage;
            // Also normalizes the VersDate just written. On failure only index 1 is restored;
            // other date attributes already rewritten stay changed.
            if (!NormalizeValueDateAttributes(Version, out NormalizeErrMessage))
            {
                Version.AttrVals[1] = OldVersDate;
                ErrMessage = NormalizeErrMessage;
                return 7015;
            }
            string VersionJson = null;
            // Index 14 is cleared before serializing so the JSON does not contain the previous
            // JSON. The result is then stored in the version and passed to the loader. With fewer
            // than 15 values, VersionJson stays null.
            if (Version.AttrVals.Length > 14)
            {
                Version.AttrVals[14] = null;
                VersionJson = JsonConvert.SerializeObject(Version);
                Version.AttrVals[14] = VersionJson;
            }

            // Opens a connection just for this call when none is open. CloseDB may overwrite
            // ErrMessage, but its return code is not checked here. An open connection is reused
            // and left open.
            if (!Globals.ThisAddIn.Loader.IsOpen)
            {
                using (Globals.ThisAddIn.Loader.OpenDB(out Code, out ErrMessage))
                {
                    try
                    {
                        if (Code == 0)
                            Code = Globals.ThisAddIn.Loader.CopyDevModelToVersion(Convert.ToInt64(Version.ValCode), VersDate, VersionJson, out ErrMessage);
                    }
                    catch (Exception ex)
                    {
                        Code = (int)TMethodsCode.ExceptionCode;
                        ErrMessage = ex.Message;
                    }
                    Globals.ThisAddIn.Loader.CloseDB(ref ErrMessage);
                }
                GC.Collect();
                GC.Collect();
            }
            else
                Code = Globals.ThisAddIn.Loader.CopyDevModelToVersion(Convert.ToInt64(Version.ValCode), VersDate, VersionJson, out ErrMessage);

            // A failed copy in the database leaves the version object as it was before the call,
            // except for normalized date attributes.
            if (Code != 0)
            {
                Version.AttrVals[1] = OldVersDate;
                if (Version.AttrVals.Length > 14)
                    Version.AttrVals[14] = OldParametersJson;
                return Code;
            }

            // After a successful copy, the admin repository takes the dev model via Copy, a clone
            // of the dev storage and a clone of the version. Its sheets are cleared and the loaded
            // version code is updated.
            Globals.ThisAddIn.RepositoryDev.Model.Copy(Globals.ThisAddIn.RepositoryAdmin.Model);
            Globals.ThisAddIn.RepositoryAdmin.Storage = Globals.ThisAddIn.RepositoryDev.Storage.Clone();
            Globals.ThisAddIn.RepositoryAdmin.Model.Vers = Version.Clone();
            Globals.ThisAddIn.RepositoryAdmin.Sheets.Clear();
            Globals.ThisAddIn.RepositoryAdmin.VerCodeLoaded = Version.ValCode;
            return 0;
        }

        /// <summary>
        /// Always opens its own connection, even when one is open. It loads the version structure,
        /// then fills Values for the given language. Each step runs only if the previous one
        /// returned 0.
        /// </summary>
        public int VersionsLoad(string Lang, out string ErrMessage)
        {
            int Code = 0;
            int ErrCode = 0;
            string ErrMess = null;
            ErrMessage = null;
            using (Globals.ThisAddIn.Loader.OpenDB(out Code, out ErrMessage))
            {
                try
                {
                    if (Code == 0)
                        Code = Globals.ThisAddIn.Loader.VersionStructureLoad(out ErrMessage, false);
                    if (Code == 0)
                        Code = Globals.ThisAddIn.Loader.GetVersions2(Values, Lang, out ErrMessage);
                }
                catch (Exception ex)
                {
                    Code = (int)TMethodsCode.ExceptionCode;
                    ErrMessage = ex.Message;
                }
                // The close error replaces the result only when loading succeeded, so the first
                // error is the one reported.
                if ((ErrCode = Globals.ThisAddIn.Loader.CloseDB(ref ErrMess)) != 0 && Code == 0)
                {
                    Code = ErrCode;
                    ErrMessage = ErrMess;
                }
            }
            GC.Collect();
            GC.Collect();
            return Code;
        }
        /// <summary>
        /// Saves Values with every non-loaded value's parameters packed into JSON at index 14. Each
        /// value so packed must have at least 15 entries in AttrVals.
        /// </summary>
        public int VersionsSaveOpn(Dictionary<string, string> gnListForSave, out string ErrMessage)
        {
            int Code = 0;
            ErrMessage = null;
            bool PeriodExclusive = true;
            bool PeriodExactly = true;
            bool LikeTextFilter = true;
            // Values in state LoadedCurrent or LoadedPrev keep their stored JSON. Every other
            // value gets it rebuilt, with index 14 cleared first so the JSON does not nest the old
            // JSON.
            foreach (MShDicValue MDV in Values)
                if (MDV.State != ObjectState.LoadedCurrent && MDV.State != ObjectState.LoadedPrev)
                {
                    MDV.AttrVals[14] = null;
                    MDV.AttrVals[14] = JsonConvert.SerializeObject(MDV);
                }
            // Only code, name, date and the JSON column are saved, so Par1..Par12 reach the
            // database only inside ParametersJson.
            List<MShDicTableField> NewList =
            new List<MShDicTableField>()
            {
                new MShDicTableField(){FieldName="VrCode",AddDVTableName="MSHVersions",TypeValue="INTEGER",DimValue=0},
                new MShDicTableField(){FieldName="VrName",AddDVTableName="MSHVersionsRus",TypeValue="TEXT",DimValue=2,ArgumentsIndex=0},
                new MShDicTableField(){FieldName="VrDate",AddDVTableName="MSHVersions",TypeValue="DATE",DimValue=2,ArgumentsIndex=1},
                new MShDicTableField(){FieldName="ParametersJson",AddDVTableName="MSHVersions",TypeValue="TEXT",DimValue=2,ArgumentsIndex=14}
            };
            // DicTableFields is swapped for this save and restored in finally, even when the save
            // throws.
            List<MShDicTableField> OldList = DicTableFields;
            try
            {
                DicTableFields = NewList;
                // Opens and closes a connection just for this save when none is open, otherwise
                // saves through the open one. The CloseDB return code is not checked.
                if (!Globals.ThisAddIn.Loader.IsOpen)
                {
                    using (Globals.ThisAddIn.Loader.OpenDB(out Code, out ErrMessage))
                    {
                        try
                        {
                            if (Code == 0)
                                Code = Globals.ThisAddIn.Loader.DicValueSave2(this, PeriodExclusive, PeriodExactly, DateTime.Now,
                                    ElveBex.Properties.Settings.Default.Language, gnListForSave, out ErrMessage, LikeTextFilter);
                        }
                        catch (Exception ex)
                        {
                            Code = (int)TMethodsCode.ExceptionCode;
                            ErrMessage = ex.Message;
                        }
                        Globals.ThisAddIn.Loader.CloseDB(ref ErrMessage);
                    }
                    GC.Collect();
                    GC.Collect();
                }
                else
                {
                    Code = Globals.ThisAddIn.Loader.DicValueSave2(this, PeriodExclusive, PeriodExactly, DateTime.Now,
                        ElveBex.Properties.Settings.Default.Language, gnListForSave, out ErrMessage, LikeTextFilter);
                }
            }
            finally
            {
                DicTableFields = OldList;
            }
            return Code;
        }

        /// <summary>
        /// Copies the base dictionary data into Dest, then shares FModel by reference rather than
        /// cloning it.
        /// </summary>
        public void Copy(MSHVersions Dest)
        {
            base.Copy(Dest);
            Dest.FModel = FModel;
        }

        /// <summary>
        /// Builds the result through the private constructor, so the clone and the source share the
        /// same FModel.
        /// </summary>
        public MSHVersions Clone()
        {
            MSHVersions Result = new MSHVersions();
            this.Copy(Result);
            return Result;
        }
    }
}
