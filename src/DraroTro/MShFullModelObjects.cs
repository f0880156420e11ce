/*
 * Copies a chosen set of General entries, and the Measures tied to them, from another full model
 * into this one; removes such a set again; and rewrites codes after import. AddObjectsForExport
 * turns the requested codes into a worklist, and FillObjectsForExportRec expands it recursively
 * along parent, attribute and descendant links. AddObjectsForExport then rebuilds Model.General
 * and Model.Measures in the source model's order. RemoveObjectsForExport runs the same expansion
 * over this model and deletes what it finds. The caller fills GnMapping, MeasMapping, GnMpng and
 * MeasMpng before calling the GnMeasCodesChange methods, which rewrite codes in Measures, in
 * General entries (including their JSON attributes) and in the ShtAreas and ShtArLinks tables.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;

namespace ElveBex.DraroTro
{
    [Serializable]
    public class MShFullModelObjects : MShFullModel
    {
        /// <summary>
        /// Rows of this table are rewritten in place by GnMeasCodesChangeInShtAreas; while it is
        /// null that method does nothing and returns 0.
        /// </summary>
        public DataTable ShtAreas { get; set; } = null;
        /// <summary>
        /// Rows of this table are rewritten in place by GnMeasCodesChangeInShtArLinks; while it is
        /// null that method does nothing and returns 0.
        /// </summary>
        public DataTable ShtArLinks { get; set; } = null;
        /// <summary>
        /// For each General entry whose parent was not exported, holds the parent code it had in
        /// the source model before AddObjectsForExport repointed its clone; the dictionary is
        /// cleared at the start of every rebuild.
        /// </summary>
        private Dictionary<string, string> ChndHierLinkOrigParentCode { get; set; } = new Dictionary<string, string>();
        /// <summary>
        /// Looked up by old code: by a General entry's ValCode, by a Measure's AttrVals[2], by a
        /// hierarchy parent code, by AttrVals[4] and by codes inside AttrVals[10]. Only tuples
        /// whose Item1 is false cause a replacement with Item4.
        /// </summary>
        [NonSerialized] public Dictionary<string, (bool, int, int, string)> GnMapping = new Dictionary<string, (bool, int, int, string)>(); //bool, которая задает позицию в Справочнике Показ., добавляется (true) или приравнивается (false), int - Pos,  int - ModPos (для этой сущности они совпадают. Каждая строка, (NewCode, OldCode), присутствующая в Dictionary, будет означать, что у соответпествующих отображений в модели измеренияHier/SpecHier нужно заменить коды представлений.
                                                                                                                             //В качестве значения - NewCode.
        [NonSerialized] public Dictionary<string, (bool, int, int, string)> MeasMapping = new Dictionary<string, (bool, int, int, string)>();//bool, которая задает позицию в Показателях, добавляется (true) или приравнивается (false), int - MeasPos - Pos строки в Показатели
                                                                                                                       //int - ModMeasPos - Pos строки в Показатели Модели
        [NonSerialized] public Dictionary<string, string> GnMpng = new Dictionary<string, string>(); //Новый код отображения / старый код отображения
        /// <summary>
        /// Passed together with GnMpng to every ChangeCodes call. ShtAreas and ShtArLinks also read
        /// GnMpng values directly and convert them to int, so those values must be integer strings.
        /// </summary>
        [NonSerialized] public Dictionary<string, string> MeasMpng = new Dictionary<string, string>();//Новый код Показ. / старый код Показ.

        public MShFullModelObjects()
        {
        }

        /// <summary>
        /// Merges the requested entries and everything they depend on into this model. GnCodes is
        /// resolved against FModel, expanded by FillObjectsForExportRec, then unioned with what
        /// this model already holds. General and Measures are then rebuilt from FModel's lists, so
        /// the result keeps FModel's order. An empty GnCodes list still rebuilds both lists from
        /// the entries already present.
        /// </summary>
        public void AddObjectsForExport(MShFullModel FModel, List<string> GnCodes, bool IsSubItems)
        {
            MShDictionary ModGeneral = FModel.Model.General;
            MShDictionary ExpGeneral = Model.General;
            MShDictionary ModMeasures = FModel.Model.Measures;
            MShDictionary ExpMeasures = Model.Measures;
            MShSelection GnSelection = new MShSelection(ModGeneral.ObjCode)
            {
                Rules = new List<SelectionRule>()
                {
                    new SelectionRule() {Action = "TO", OperationType = "LIST", Values = GnCodes}
                }
            };
            GnSelection.limit(FModel, true);
            // Status pairs an index into ModGeneral.Values (Item1) with a code (Item2). Each match
            // starts with the flag false, so the recursive pass treats it as not yet expanded.
            Dictionary<string, (MShDicValue, bool)> GnDVs = GnSelection.Status.ToDictionary(gst => gst.Item2, gst => (ModGeneral.Values[gst.Item1], false));
            Dictionary<string, MShDicValue> FldDVs = new Dictionary<string, MShDicValue>();
            // OnlyUnder is false here, so the expansion also pulls in parents,
            // attribute-referenced entries and the container entries named in Settings.
            FillObjectsForExportRec(FModel, GnDVs, FldDVs, false, IsSubItems);
            //Удаляем все объекты в общей модели и заполняем заново
            foreach(MShDicValue dv in ExpGeneral.Values) GnDVs[dv.ValCode] = (dv, true);
            // Entries already exported were merged into GnDVs just above, so clearing loses none
            // that also exist in FModel. Entries present only in this model, with no matching code
            // in ModGeneral, are not re-added.
            ExpGeneral.Values.Clear();
            ChndHierLinkOrigParentCode.Clear();
            // Iterates the source list rather than GnDVs, so the exported General list follows
            // ModGeneral's order and contains only codes found there.
            foreach (MShDicValue dv in ModGeneral.Values)
            {
                if (GnDVs.TryGetValue(dv.ValCode, out _))
                {
                    // An entry whose parent is outside the exported set is cloned and reparented;
                    // otherwise the FModel instance itself is added, so later in-place edits to it
                    // also change FModel's entry. A null parent needs no change.
                    if (dv.HierLinks[0].Item2 != null && !GnDVs.TryGetValue(dv.HierLinks[0].Item2, out _))
                    {
                        MShDicValue cdv = dv.Clone();
                        ExpGeneral.Values.Add(cdv);
                        ChndHierLinkOrigParentCode[dv.ValCode] = dv.HierLinks[0].Item2;
                        // The new parent comes from GnToParts indexed by the entry's AttrVals[2].
                        // For example, parent "P" not exported and AttrVals[2] = 3 gives cdv a
                        // parent of GnToParts[3], and "P" is recorded in
                        // ChndHierLinkOrigParentCode.
                        cdv.HierLinks[0].Item2 = MShConstants.GnToParts[Convert.ToInt32(dv.AttrVals[2])];
                    }
                    else ExpGeneral.Values.Add(dv);
                }
            }
            //Показатели
            foreach (MShDicValue dv in ExpMeasures.Values) FldDVs[dv.ValCode] = dv;
            // Same state value as in GnMeasCodesChangeInMeasures: 10 plus the bits
            // DefaultFunctions.SetBinDigit sets at positions 1 and 2.
            int InitMeasuresState = 10 + DefaultFunctions.SetBinDigit(DefaultFunctions.SetBinDigit(0, 1), 2);
            ExpMeasures.Values.Clear();
            // Only measures collected into FldDVs during the expansion, or already exported, are
            // kept, in ModMeasures order. The instances come from FModel, so the State assigned
            // below also changes FModel's measures.
            foreach (MShDicValue dv in ModMeasures.Values)
            {
                if (FldDVs.TryGetValue(dv.ValCode, out _))
                {
                    dv.State = InitMeasuresState;//SetMeasure_Selected | SetMeasure_Limited | SetMeasure_UsedInClasses
                    ExpMeasures.Values.Add(dv);
                }
            }
        }
        

        /// <summary>
        /// Returns clones of exported General entries that have no counterpart in ModFModel and
        /// whose DType is in the listed set. It returns null, not an empty list, when nothing
        /// qualifies, so callers must test for null.
        /// </summary>
        public List<MShDicValue> GnNeedLink(MShFullModel ModFModel)
        {
            List<MShDicValue> gnl = null;
            int i, j;
            foreach (MShDicValue gn in Model.General.Values)
            {
                // Skips the entries whose codes match the Settings codes listed here. Every other
                // entry goes through the parent and counterpart checks below.
                if (!gn.ValCode.Equals(ElveBex.Properties.Settings.Default.ModelCode) && !gn.ValCode.Equals(ElveBex.Properties.Settings.Default.DictionaryCode) && !gn.ValCode.Equals(ElveBex.Properties.Settings.Default.TaskCode) && !gn.ValCode.Equals(ElveBex.Properties.Settings.Default.GnTableDataGroupCode) && !gn.ValCode.Equals(ElveBex.Properties.Settings.Default.DictionaryCode))//Первые 3 уже добавлены или будут далее в AddObjectsForExport, 4-ая - не создается. 5-я - при сущностном подходе не создается.
                {
                    // i is the index of the entry's parent in this model. It is -1 when
                    // HierLinks[0].Item1 is false, when the parent code is null or when no entry
                    // has that code.
                    i = Model.General.Values.FindIndex(gnp => gn.HierLinks[0].Item1 && gn.HierLinks[0].Item2 != null && gn.HierLinks[0].Item2.Equals(gnp.ValCode));
                    // Passes when the parent is missing (i = -1, where short-circuiting avoids
                    // indexing with -1), when the parent is the ModelCode entry, or when it is the
                    // TaskCode entry. A parent that is any other exported entry fails the test.
                    if (!(i >= 0 && !Model.General.Values[i].ValCode.Equals(ElveBex.Properties.Settings.Default.ModelCode)) || Model.General.Values[i].ValCode.Equals(ElveBex.Properties.Settings.Default.TaskCode))//Проверяем, что это объект ссылается на Модель (его нет в сцепленной части). В настроящее время такое возможно для Группы отображений для таблицы данных
                    {
                        // The counterpart is the ModFModel entry whose code equals this entry's
                        // AttrVals[3] as a string. A null AttrVals[3] always gives j = -1, so such
                        // entries count as unmatched.
                        j = ModFModel.Model.General.Values.FindIndex(mgn => gn.AttrVals[3] != null && Convert.ToString(gn.AttrVals[3]).Equals(Convert.ToString(mgn.ValCode)));
                        if (j < 0)
                        {
                            // Only these DType values are collected; any other value, including
                            // one with no counterpart, is ignored.
                            switch (Convert.ToInt32(gn.AttrVals[2]))
                            {
                                case 4://Не ссылки
                                case 5:
                                case 9:
                                case 11:
                                case 13:
                                case 14:
                                case 15:
                                case 17:
                                case 19:
                                case 20:
                                case 21:
                                case 22:
                                case 23:
                                case 24:
                                case 25:
                                    if (gnl == null) gnl = new List<MShDicValue>();
                                    gnl.Add(gn.Clone());
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                }
            }
            return gnl;
        }

        /// <summary>
        /// Renames exported measures, and the General codes they point to, according to MeasMapping
        /// and GnMapping. Every exported measure gets the same State value even when neither
        /// mapping has an entry for it. The method does nothing when either mapping is null.
        /// </summary>
        public void GnMeasCodesChangeInMeasures(MShFullModel ModFModel)
        {
            if (GnMapping != null && MeasMapping != null)
            {
                int InitMeasuresState = 10 + DefaultFunctions.SetBinDigit(DefaultFunctions.SetBinDigit(0, 1), 2);
                List<MShDicValue> ExpMeasures = Model.Measures.Values;
                int i;
                //Меняем коды в отображениях для Показателей
                for (i = 0; i < ExpMeasures.Count; i++)
                {
                    ExpMeasures[i].State = InitMeasuresState;//SetMeasure_Selected | SetMeasure_Limited | SetMeasure_UsedInClasses
                    // Both lookups must succeed before anything is renamed. If the measure code is
                    // in MeasMapping but its AttrVals[2] is missing from GnMapping, neither the
                    // code nor AttrVals[2] changes.
                    if (MeasMapping.TryGetValue(ExpMeasures[i].ValCode, out (bool, int, int, string) MeasMp) && GnMapping.TryGetValue(Convert.ToString(ExpMeasures[i].AttrVals[2]), out (bool, int, int, string) GnMp))
                    {
                        // Each half is applied separately: a tuple with Item1 true keeps that
                        // code, so a measure can keep its own code while its owner code is
                        // replaced.
                        if (!MeasMp.Item1) ExpMeasures[i].ValCode = MeasMp.Item4;
                        if (!GnMp.Item1) ExpMeasures[i].AttrVals[2] = GnMp.Item4;
                    }
                }
            }
        }

        /// <summary>
        /// Renames exported General entries and the codes embedded in their attributes. GnLink maps
        /// an entry's code to the entry it should link to as parent, or to null to leave the entry
        /// as it is. JSON attributes are parsed per DType, passed through ChangeCodes with GnMpng
        /// and MeasMpng, and written back.
        /// </summary>
        public void GnMeasCodesChangeInGeneral(MShFullModel ModFModel, Dictionary<string, MShDicValue> GnLink)
        {
            if (GnMpng != null && MeasMpng != null)
            {
                // Built like the measures state, but SetBinDigit also sets position 3.
                int InitGeneralState = 10 + DefaultFunctions.SetBinDigit(DefaultFunctions.SetBinDigit(DefaultFunctions.SetBinDigit(0, 1), 2), 3);
                List<MShDicValue> ExpGeneral = Model.General.Values;
                MShDicValue gn, gnl;
                (bool, int, int, string) GnMp, gnp;
                string gnh;
                //Меняем коды в отображениях для Измерений и Отображений
                for (int i = 0; i < ExpGeneral.Count; i++)
                {
                    gn = ExpGeneral[i];
                    gnl = null;
                    // Processed when the code is absent from GnLink, or present with a non-null
                    // link. A code mapped to null falls to the else branch, which only resets
                    // State to Normal.
                    if (!GnLink.TryGetValue(gn.ValCode, out gnl) || gnl != null)
                    {
                        // GnToParts codes and entries whose AttrVals[2] is null are left
                        // untouched, including their State.
                        if (!(MShConstants.GnToParts.Any<string>(p => p != null && p.Equals(gn.ValCode))) && gn.AttrVals[2] != null)//Эти элементы должны оставаться без изменений
                        {
                            // The parent code is read before any rename, because GnMapping keys
                            // are old codes.
                            gnh = gn.HierLinks[0].Item2;
                            gn.State = InitGeneralState;
                            // Entries absent from GnMapping only receive the new State; their
                            // parent and attributes keep their old codes.
                            if (GnMapping.TryGetValue(gn.ValCode, out GnMp))
                            {
                                if (!GnMp.Item1) gn.ValCode = GnMp.Item4;
                                // Parent choice: the GnLink target wins; otherwise a mapped parent
                                // is replaced only when its Item1 is false; otherwise a parent
                                // absent from GnMapping is replaced by GnToParts[DType]. For
                                // example, parent "P" unmapped and DType 5 gives parent
                                // GnToParts[5].
                                if (gnl != null)
                                    gn.HierLinks[0] = (gn.HierLinks[0].Item1, gnl.ValCode, gn.HierLinks[0].Item3);
                                else if (gnh != null)
                                {
                                    if (GnMapping.TryGetValue(gnh, out gnp))
                                    {
                                        if (!gnp.Item1) gn.HierLinks[0] = (gn.HierLinks[0].Item1, gnp.Item4, gn.HierLinks[0].Item3);
                                    }
                                    else gn.HierLinks[0] = (gn.HierLinks[0].Item1, MShConstants.GnToParts[Convert.ToInt32(gn.AttrVals[2])], gn.HierLinks[0].Item3);
                                }
                                // The code in AttrVals[4] is replaced when mapped with Item1
                                // false, kept when Item1 is true, and cleared to null when it is
                                // absent from GnMapping.
                                if (gn.AttrVals[4] != null)
                                {
                                    string pvIds = Convert.ToString(gn.AttrVals[4]);
                                    if (GnMapping.TryGetValue(pvIds, out gnp))
                                    {
                                        if (!gnp.Item1) gn.AttrVals[4] = gnp.Item4;
                                    }
                                    else gn.AttrVals[4] = null;
                                }
                                // Each branch changes AttrVals[5] only after reserializing
                                // succeeds. A parse or ChangeCodes failure is swallowed and the
                                // stored string stays as it was.
                                if (gn.AttrVals[5] != null)//Заменить Level2Code и AreaCode (select + area)
                                {
                                    switch (Convert.ToString(gn.AttrVals[2]))//DType
                                    {
                                        case "3":
                                        case "5":
                                        case "21":
                                            try
                                            {
                                                // For these DTypes AttrVals[5] holds one serialized
                                                // MShSelection.
                                                MShSelection att = JsonConvert.DeserializeObject<MShSelection>(Convert.ToString(gn.AttrVals[5]));
                                                att.ChangeCodes(GnMpng, MeasMpng);
                                                gn.AttrVals[5] = JsonConvert.SerializeObject(att);
                                            }
                                            catch { }
                                            break;
                                        case "6":
                                        case "8":
                                            try
                                            {
                                                // For these DTypes AttrVals[5] holds a JSON list of
                                                // selections, and each one is rewritten.
                                                List<MShSelection>att = JsonConvert.DeserializeObject<List<MShSelection>>(Convert.ToString(gn.AttrVals[5]));
                                                foreach (MShSelection sel in att)
                                                { 
                                                     sel.ChangeCodes(GnMpng, MeasMpng);
                                                }
                                                gn.AttrVals[5] = JsonConvert.SerializeObject(att);
                                            }
                                            catch { }
                                            break;
                                        case "13":
                                        case "14":
                                        case "17":
                                        case "19":
                                        case "20":
                                        case "22":
                                        case "23":
                                        case "24":
                                        case "25":
                                            try
                                            {
                                                // For these DTypes AttrVals[5] holds a serialized
                                                // MshTaskAction.
                                                MshTaskAction att = JsonConvert.DeserializeObject<MshTaskAction>(Convert.ToString(gn.AttrVals[5]));
                                                att.ChangeCodes(GnMpng, MeasMpng);
                                                gn.AttrVals[5] = JsonConvert.SerializeObject(att);
                                            }
                                            catch { }
                                            break;
                                        case "16"://Зона таблицы данных
                                            try
                                            {
                                                // The area is taken from the entry's TableDataArea
                                                // property rather than parsed here; an exception
                                                // from that getter is swallowed like a parse
                                                // failure.
                                                MShArea att = gn.TableDataArea;
                                                att.ChangeCodes(GnMpng, MeasMpng);
                                                gn.AttrVals[5] = JsonConvert.SerializeObject(att);
                                            }
                                            catch { }
                                            break;
                                        // These DTypes, and any unlisted value, leave AttrVals[5]
                                        // unchanged.
                                        case "1":
                                            break;
                                        case "2":
                                            break;
                                        case "4":
                                            break;
                                        case "7":
                                            break;
                                        case "9":
                                            break;
                                        case "10":
                                            break;
                                        case "11":
                                            break;
                                        case "12":
                                            break;
                                        case "15":
                                            break;
                                        case "18":
                                            break;
                                        default:
                                            break;
                                    }
                                }
                                if (gn.AttrVals[10] != null)//Заменить Coding на каждом срезе, для которого такой атрибут задан. Не заменяется: Направление оси X. Axis для строк
                                {
                                    switch (Convert.ToString(gn.AttrVals[2]))//DType
                                    {
                                        case "16"://Зона таблицы данных
                                            try
                                            {
                                                MShData att;
                                                // The cast throws when the attribute is not a
                                                // string. Substring(0, 16) throws for strings
                                                // shorter than 16 characters. Both are absorbed by
                                                // the catch, which leaves the value unchanged.
                                                string attr = (string)gn.AttrVals[10];
                                                if (attr != null)
                                                {
                                                    // A value that starts with this 16-character marker
                                                    // is decompressed before parsing; any other value is
                                                    // parsed as plain JSON.
                                                    if ("#MSHCOMMPRESSED#".Equals(attr.Substring(0, 16)))
                                                        att = JsonConvert.DeserializeObject<MShData>(DefaultFunctions.DecompressString(attr.Substring(16)));
                                                    else att = JsonConvert.DeserializeObject<MShData>(attr);
                                                    att.ChangeCodes(GnMpng, MeasMpng);
                                                    // The rewritten value is always stored compressed
                                                    // with the marker, even when it was read as plain
                                                    // JSON.
                                                    gn.AttrVals[10] = "#MSHCOMMPRESSED#" + DefaultFunctions.CompressString(JsonConvert.SerializeObject(att));
                                                }
                                            }
                                            catch { }
                                            break;
                                        case "4":
                                        case "5":
                                            try
                                            {
                                                (bool, bool, List<string>, bool, Color) att = JsonConvert.DeserializeObject<(bool, bool, List<string>, bool, Color)>(Convert.ToString(gn.AttrVals[10]));
                                                // Item3 is a list of General codes.
                                                List<string> l = att.Item3;
                                                // Each code mapped with Item1 false is replaced and
                                                // any other is kept. For example ["A","B"] with
                                                // A→(false,…,"X") becomes ["X","B"]. The other tuple
                                                // items are copied unchanged.
                                                l = l.Select(g => GnMapping.TryGetValue(g, out gnp) && !GnMapping[g].Item1 ? GnMapping[g].Item4 : g).ToList();
                                                att = (att.Item1, att.Item2, l, att.Item4, att.Item5);
                                                gn.AttrVals[10] = JsonConvert.SerializeObject(att);
                                            }
                                            catch { }
                                            break;
                                        case "9":
                                            try
                                            {
                                                // This type's ChangeCodes takes only the General
                                                // mapping.
                                                MShAreaBriefInfo att = JsonConvert.DeserializeObject<MShAreaBriefInfo>(Convert.ToString(gn.AttrVals[10]));
                                                att.ChangeCodes(GnMpng);
                                                gn.AttrVals[10] = JsonConvert.SerializeObject(att);
                                            }
                                            catch { }
                                            break;
                                        default:
                                            break;
                                    }
                                }
                            }
                        }
                    }
                    else ExpGeneral[i].State = MShDicValue.DicValueState.Normal;
                }
            }
        }

        /// <summary>
        /// Rewrites codes in every ShtAreas row. It returns 0 on success; on the first
        /// serialization failure it returns 9022 with a message and stops. Rows before the failing
        /// one stay rewritten, and in the failing row the columns handled before the exception keep
        /// their new values.
        /// </summary>
        public int GnMeasCodesChangeInShtAreas(out string ErrMessage)
        {
            int err = 0;
            ErrMessage = null;
            if(ShtAreas != null)
            { 
                DataRow dr;
                string prm, val;
                // The err == 0 condition ends the loop right after the first failure.
                for (int i = 0; i < ShtAreas.Rows.Count && err == 0; i++)
                {
                    dr = ShtAreas.Rows[i];
                    if(!dr.IsNull("ShtArCode"))
                    {
                        string sac = Convert.ToString(dr["ShtArCode"]);
                        // This replacement sits outside the try, so a mapped value that is not an
                        // integer string raises to the caller instead of producing 9022.
                        if (sac != null && GnMpng.TryGetValue(sac, out val)) dr["ShtArCode"] = Convert.ToInt32(val);
                    }
                    try
                    {
                        if (!dr.IsNull("ShtArFilterExpressionX"))
                        {
                            // A non-string value throws on this cast; the catch turns that into
                            // error 9022.
                            prm = (string)dr["ShtArFilterExpressionX"];
                            if (prm != null)
                            {
                                MShFilterExpression att = JsonConvert.DeserializeObject<MShFilterExpression>(prm);
                                att.ChangeCodes(GnMpng, MeasMpng);
                                prm = JsonConvert.SerializeObject(att);
                                dr["ShtArFilterExpressionX"] = prm;
                            }
                        }
                        if (!dr.IsNull("ShtArFilterExpressionY"))
                        {
                            prm = (string)dr["ShtArFilterExpressionY"];
                            if (prm != null)
                            {
                                MShFilterExpression att = JsonConvert.DeserializeObject<MShFilterExpression>(prm);
                                att.ChangeCodes(GnMpng, MeasMpng);
                                prm = JsonConvert.SerializeObject(att);
                                dr["ShtArFilterExpressionY"] = prm;
                            }
                        }
                        if (!dr.IsNull("ShtArFormatRulesX"))
                        {
                            prm = (string)dr["ShtArFormatRulesX"];
                            if (prm != null)
                            {
                                List<MShAxisFormatRule> att = JsonConvert.DeserializeObject<List<MShAxisFormatRule>>(prm);
                                // Each format rule is rewritten in place before the whole list is
                                // serialized back.
                                for (int j = 0; j < att.Count; j++) att[j].ChangeCodes(GnMpng, MeasMpng);
                                prm = JsonConvert.SerializeObject(att);
                                dr["ShtArFormatRulesX"] = prm;
                            }
                        }
                        if (!dr.IsNull("ShtArFormatRulesY"))
                        {
                            prm = (string)dr["ShtArFormatRulesY"];
                            if (prm != null)
                            {
                                List<MShAxisFormatRule> att = JsonConvert.DeserializeObject<List<MShAxisFormatRule>>(prm);
                                for (int j = 0; j < att.Count; j++) att[j].ChangeCodes(GnMpng, MeasMpng);
                                prm = JsonConvert.SerializeObject(att);
                                dr["ShtArFormatRulesY"] = prm;
                            }
                        }
                        if (!dr.IsNull("ShtArExtHeaderX"))
                        {
                            prm = (string)dr["ShtArExtHeaderX"];
                            if (prm != null)
                            {
                                List<MSHExtHeader> att = JsonConvert.DeserializeObject<List<MSHExtHeader>>(prm);
                                for (int j = 0; j < att.Count; j++) att[j].ChangeCodes(GnMpng, MeasMpng);
                                prm = JsonConvert.SerializeObject(att);
                                dr["ShtArExtHeaderX"] = prm;
                            }
                        }
                        if (!dr.IsNull("ShtArExtHeaderY"))
                        {
                            prm = (string)dr["ShtArExtHeaderY"];
                            if (prm != null)
                            {
                                List<MSHExtHeader> att = JsonConvert.DeserializeObject<List<MSHExtHeader>>(prm);
                                for (int j = 0; j < att.Count; j++) att[j].ChangeCodes(GnMpng, MeasMpng);
                                prm = JsonConvert.SerializeObject(att);
                                dr["ShtArExtHeaderY"] = prm;
                            }
                        }
                        if (!dr.IsNull("ShtArMeasFormulas"))
                        {
                            prm = (string)dr["ShtArMeasFormulas"];
                            if (prm != null)
                            {
                                // The keys of this dictionary stay as they are. In each value,
                                // every formula in Item1 is rewritten, and the format in Item2 is
                                // rewritten when it is not null; Item3 is copied unchanged.
                                Dictionary<string, (List<ElveBex.MSHData.MShMeasFormula>, MShMeasDataFormat, int)> att = JsonConvert.DeserializeObject<Dictionary<string, (List<ElveBex.MSHData.MShMeasFormula>, MShMeasDataFormat, int)>>(prm);
                                foreach (var el in att)
                                {
                                    for (int j = 0; j < el.Value.Item1.Count(); j++) el.Value.Item1[j].ChangeCodes(GnMpng, MeasMpng);
                                    if (el.Value.Item2 != null) el.Value.Item2.ChangeCodes(GnMpng, MeasMpng);
                                }
                                prm = JsonConvert.SerializeObject(att);
                                dr["ShtArMeasFormulas"] = prm;
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        err = 9022;
                        ErrMessage = "Ошибка сериализации / десериализации параметров области: " + ex.Message;
                    }
                }
            }
            return err;
        }

        /// <summary>
        /// Rewrites codes in every ShtArLinks row. Its return value, error handling and early stop
        /// match GnMeasCodesChangeInShtAreas.
        /// </summary>
        public int GnMeasCodesChangeInShtArLinks(out string ErrMessage)
        {
            int err = 0;
            ErrMessage = null;
            if (ShtArLinks != null)
            {
                DataRow dr;
                string prm, newval, pref;
                for (int i = 0; i < ShtArLinks.Rows.Count && err == 0; i++)
                {
                    dr = ShtArLinks.Rows[i];
                    try
                    {
                        // pref carries this row's link reference to the selection step below: the
                        // new code when mapped, the old code otherwise, and null when the column
                        // is DBNull.
                        pref = null;
                        if (!dr.IsNull("ShtArLinkRef"))
                        {
                            prm = Convert.ToString(dr["ShtArLinkRef"]);
                            // The reference column must be handled before ShtArLinkSelection,
                            // because measure selections are rebuilt from pref.
                            if (prm != null && GnMpng.TryGetValue(prm, out newval)) { dr["ShtArLinkRef"] = Convert.ToInt32(newval); pref = newval; } else pref = prm;
                        }
                        if (!dr.IsNull("ShtArLinkDicRef"))
                        {
                            prm = Convert.ToString(dr["ShtArLinkDicRef"]);
                            if (prm != null && GnMpng.TryGetValue(prm, out newval)) dr["ShtArLinkDicRef"] = Convert.ToInt32(newval);
                        }
                        if (!dr.IsNull("ShtArLinkSelection"))
                        {
                            prm = (string)dr["ShtArLinkSelection"];
                            if (prm != null)
                            {
                                MShSelection att = JsonConvert.DeserializeObject<MShSelection>(prm);
                                // Selections over the Measures dictionary are rebuilt from the
                                // row's reference code with SetMeasAreaSelection; all other
                                // selections go through ChangeCodes. A null DicCode throws here
                                // and becomes error 9022.
                                if (att.DicCode.Equals(ElveBex.Properties.Settings.Default.MeasuresCode)) att.SetMeasAreaSelection(pref);
                                else att.ChangeCodes(GnMpng, MeasMpng);
                                prm = JsonConvert.SerializeObject(att);
                                dr["ShtArLinkSelection"] = prm;
                            }
                        }
                        if (!dr.IsNull("ShtArLinkDicAddValues"))
                        {
                            prm = (string)dr["ShtArLinkDicAddValues"];
                            if (prm != null)
                            {
                                MShDimAddValuesParameters att = JsonConvert.DeserializeObject<MShDimAddValuesParameters>(prm);
                                // The add-values parameters go through ChangeCodes like the other
                                // serialized columns.
                                att.ChangeCodes(GnMpng, MeasMpng);
                                prm = JsonConvert.SerializeObject(att);
                                dr["ShtArLinkDicAddValues"] = prm;
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        err = 9022;
                        ErrMessage = "Ошибка сериализации / десериализации параметров области: " + ex.Message;
                    }
                }
            }
            return err;
        }

        /// <summary>
        /// Expands the worklist until it stops growing. GnDVs maps a code to its entry and a flag
        /// saying whether it was already expanded. Each pass expands the unexpanded entries, adds
        /// their dependencies, and recurses until a pass finds none. Entries added with true, such
        /// as the Settings container entries, are kept but never expanded. When OnlyUnder is true,
        /// dependency lookups are skipped and only measures and descendants are gathered.
        /// </summary>
        public void FillObjectsForExportRec(MShFullModel FModel, Dictionary<string, (MShDicValue, bool)> GnDVs, Dictionary<string, MShDicValue> FldDVs, bool OnlyUnder, bool IsSubItems)
        {
            MShDictionary ModGeneral = FModel.Model.General;
            MShDictionary ModMeasures = FModel.Model.Measures;
            (MShDicValue, bool) GnDV;
            MShDicValue fdv, ml, gdvm = null;
            // The pending entries are copied to a list first, because the loop adds to GnDVs while
            // it runs.
            List<MShDicValue> L0 = GnDVs.Where(w => !w.Value.Item2).Select(s => s.Value.Item1).ToList();
            MShArea lArea;
            if (L0.Count() > 0)
            {
                foreach (MShDicValue gdvl in L0)
                {
                    // Marking the entry before expanding it ensures it cannot be queued again,
                    // which is what makes the recursion finish.
                    GnDVs[gdvl.ValCode] = (gdvl, true);
                    switch (Convert.ToString(gdvl.AttrVals[2]))//MShConstants.DTypes 
                    {
                        case "3":
                        case "5":
                            if (!OnlyUnder)
                            {
                                if (IsSubItems)//(Selection)
                                {
                                    // With IsSubItems, the entry named by AttrVals[4] is queued
                                    // for expansion too.
                                    fdv = ModGeneral.Values.Find(gdv => gdv.ValCode.Equals(Convert.ToString(gdvl.AttrVals[4])));
                                    if (fdv != null && !GnDVs.TryGetValue(fdv.ValCode, out GnDV)) GnDVs[fdv.ValCode] = (fdv, false);
                                }
                                fdv = ModGeneral.Values.Find(gdv => gdv.ValCode.Equals(ElveBex.Properties.Settings.Default.ModelCode));//Модель (Измерение)
                                if (fdv != null && !GnDVs.TryGetValue(fdv.ValCode, out GnDV)) GnDVs[fdv.ValCode] = (fdv, true);
                            }
                            break;
                        case "10":
                        case "11":
                            if (!OnlyUnder)
                            {
                                // The parent is queued unexpanded, so its own dependencies are
                                // gathered on a later pass.
                                if ((fdv = gdvl.HierLinks[0].Item2 == null ? null : ModGeneral.Values.Find(gdv => gdv.ValCode.Equals(gdvl.HierLinks[0].Item2))) != null && !GnDVs.TryGetValue(fdv.ValCode, out GnDV)) GnDVs[fdv.ValCode] = (fdv, false);
                                fdv = ModGeneral.Values.Find(gdv => gdv.ValCode.Equals(ElveBex.Properties.Settings.Default.DictionaryCode));//Под Справочник Отображений
                                if (fdv != null && !GnDVs.TryGetValue(fdv.ValCode, out GnDV)) GnDVs[fdv.ValCode] = (fdv, true);
                            }
                            break;
                        case "15":
                            if (!OnlyUnder)
                            {
                                if ((fdv = gdvl.HierLinks[0].Item2 == null ? null : ModGeneral.Values.Find(gdv => gdv.ValCode.Equals(gdvl.HierLinks[0].Item2))) != null && !GnDVs.TryGetValue(fdv.ValCode, out GnDV)) GnDVs[fdv.ValCode] = (fdv, false);
                                fdv = ModGeneral.Values.Find(gdv => gdv.ValCode.Equals(Convert.ToString(gdvl.AttrVals[4])));
                                if (fdv != null && !GnDVs.TryGetValue(fdv.ValCode, out GnDV)) GnDVs[fdv.ValCode] = (fdv, false);
                                fdv = ModGeneral.Values.Find(gdv => gdv.ValCode.Equals(ElveBex.Properties.Settings.Default.DictionaryCode));//Под Справочник Отображений
                                if (fdv != null && !GnDVs.TryGetValue(fdv.ValCode, out GnDV)) GnDVs[fdv.ValCode] = (fdv, true);
                            }
                            break;
                        case "9":
                            if (!OnlyUnder)
                            {
                                if (IsSubItems)//(Selection)
                                {
                                    // GetDimListAreaGn may return null, which adds nothing.
                                    List<string> AreaGnCodes = FModel.Model.GetDimListAreaGn(gdvl);
                                    if (AreaGnCodes != null)
                                    {
                                        foreach (string gnd in AreaGnCodes)
                                        {
                                            fdv = ModGeneral.Values.Find(gdv => gdv.ValCode.Equals(gnd));
                                            if (fdv != null && !GnDVs.TryGetValue(fdv.ValCode, out GnDV)) GnDVs[fdv.ValCode] = (fdv, false);
                                        }
                                    }
                                }
                                fdv = ModGeneral.Values.Find(gdv => gdv.ValCode.Equals(ElveBex.Properties.Settings.Default.ModelCode));//Модель (Область)
                                if (fdv != null && !GnDVs.TryGetValue(fdv.ValCode, out GnDV)) GnDVs[fdv.ValCode] = (fdv, true);
                            }
                            // Measures whose AttrVals[2] equals this entry's code are collected
                            // even when OnlyUnder is true, so a removal also deletes them.
                            foreach (MShDicValue dm in ModMeasures.Values.Where(w => Convert.ToString(w.AttrVals[2]).Equals(gdvl.ValCode)))
                            {
                                if (!FldDVs.TryGetValue(dm.ValCode, out ml)) FldDVs[dm.ValCode] = dm;
                            }
                            break;
                        case "16":
                            // Without AttrVals[5], a DType 16 entry adds neither dependencies nor
                            // measures.
                            if (gdvl.AttrVals[5] != null)//Область
                            {
                                if (!OnlyUnder)
                                {
                                    // An area that cannot be read is treated as absent, so no axis
                                    // dictionaries are added, but the container entry below still
                                    // is.
                                    try { lArea = gdvl.TableDataArea; }
                                    catch { lArea = null; }
                                    if (lArea != null && IsSubItems)//(Кроме Show и T)
                                    {
                                        // Each dictionary code used on the X and Y axes is queued
                                        // as an entry to expand.
                                        foreach (DicSelFrm sel in lArea.AxisX.Dics)
                                        {
                                            fdv = ModGeneral.Values.Find(gdv => gdv.ValCode.Equals(Convert.ToString(sel.Selection.DicCode)));
                                            if (fdv != null && !GnDVs.TryGetValue(fdv.ValCode, out GnDV)) GnDVs[fdv.ValCode] = (fdv, false);
                                        }
                                        foreach (DicSelFrm sel in lArea.AxisY.Dics)
                                        {
                                            fdv = ModGeneral.Values.Find(gdv => gdv.ValCode.Equals(Convert.ToString(sel.Selection.DicCode)));
                                            if (fdv != null && !GnDVs.TryGetValue(fdv.ValCode, out GnDV)) GnDVs[fdv.ValCode] = (fdv, false);
                                        }
                                    }
                                    fdv = ModGeneral.Values.Find(gdv => gdv.ValCode.Equals(ElveBex.Properties.Settings.Default.GnTableDataGroupCode));//Под Групп Отображ для ТД
                                    if (fdv != null && !GnDVs.TryGetValue(fdv.ValCode, out GnDV)) GnDVs[fdv.ValCode] = (fdv, true);
                                }
                                foreach (MShDicValue dm in ModMeasures.Values.Where(w => Convert.ToString(w.AttrVals[2]).Equals(gdvl.ValCode)))//А этот показатель кому-то необходим?
                                {
                                    if (!FldDVs.TryGetValue(dm.ValCode, out ml)) FldDVs[dm.ValCode] = dm;
                                }
                            }
                            break;
                        case "1":
                        case "2":
                        case "4":
                        case "7":
                            if (!OnlyUnder)
                            {
                                fdv = ModGeneral.Values.Find(gdv => gdv.ValCode.Equals(ElveBex.Properties.Settings.Default.ModelCode));//Модель
                                if (fdv != null && !GnDVs.TryGetValue(fdv.ValCode, out GnDV)) GnDVs[fdv.ValCode] = (fdv, true);
                            }
                            break;
                        case "6":
                        case "8":
                            if (!OnlyUnder)
                            {
                                fdv = ModGeneral.Values.Find(gdv => gdv.ValCode.Equals(ElveBex.Properties.Settings.Default.DictionaryCode));//Под Справочник Отображений
                                if (fdv != null && !GnDVs.TryGetValue(fdv.ValCode, out GnDV)) GnDVs[fdv.ValCode] = (fdv, true);
                            }
                            break;
                        case "18":
                            if (!OnlyUnder)
                            {
                                fdv = ModGeneral.Values.Find(gdv => gdv.ValCode.Equals(ElveBex.Properties.Settings.Default.DictionaryCode));//Под Справочник Отображений
                                if (fdv != null && !GnDVs.TryGetValue(fdv.ValCode, out GnDV)) GnDVs[fdv.ValCode] = (fdv, true);
                            }
                            break;
                        case "21":
                        case "13":
                        case "14":
                        case "17":
                        case "19":
                        case "20":
                        case "22":
                        case "23":
                        case "24":
                        case "25":
                            if (!OnlyUnder)
                            {
                                // The parent is queued unexpanded, so its own dependencies are
                                // gathered on a later pass.
                                if ((gdvm = gdvl.HierLinks[0].Item2 == null ? null : ModGeneral.Values.Find(gdv => gdv.ValCode.Equals(gdvl.HierLinks[0].Item2))) != null && !GnDVs.TryGetValue(gdvm.ValCode, out GnDV)) GnDVs[gdvm.ValCode] = (gdvm, false);
                                fdv = ModGeneral.Values.Find(gdv => gdv.ValCode.Equals(ElveBex.Properties.Settings.Default.DictionaryCode));//Под Справочник Отображений
                                if (fdv != null && !GnDVs.TryGetValue(fdv.ValCode, out GnDV)) GnDVs[fdv.ValCode] = (fdv, true);
                            }
                            break;
                        default:
                            break;
                    }
                }
                //Всех гнаров в цепочке вглубь добавляем (на уровни отображений от каждого)
                if (IsSubItems)
                {
                    // Queues every descendant in the GnHierCode hierarchy of the entries expanded
                    // in this pass. Codes already present keep their flags.
                    MShSelection GnSelection = new MShSelection(ModGeneral.ObjCode)
                    {
                        Rules = new List<SelectionRule>()
                        {
                             new SelectionRule()
                             {
                                 Action = "TO",
                                 OperationType = "DESCENDANTS",
                                 HierCode = ElveBex.Properties.Settings.Default.GnHierCode,
                                 Values = L0.Select(dv=>dv.ValCode).ToList(),
                                 IsIcl = false
                             }
                        }
                    };
                    GnSelection.limit(FModel, true);
                    foreach ((int, string) or in GnSelection.Status)
                        if (!GnDVs.TryGetValue(or.Item2, out GnDV)) GnDVs[or.Item2] = (ModGeneral.Values[or.Item1], false);
                }

                // Each call handles one wave of newly queued entries; the recursion depth equals
                // the number of waves.
                FillObjectsForExportRec(FModel, GnDVs, FldDVs, OnlyUnder, IsSubItems);
            }
        }

        /// <summary>
        /// Removes the listed exported entries, and what hangs under them, from this model. The
        /// codes are resolved against this model, and OnlyUnder is true, so only descendants (with
        /// IsSubItems) and the linked measures are added to the list; parents and container entries
        /// are not.
        /// </summary>
        public void RemoveObjectsForExport(List<string> GnCodes, bool IsSubItems)
        {
            MShDictionary ExpGeneral = Model.General;
            MShDictionary ExpMeasures = Model.Measures;
            MShSelection GnSelection = new MShSelection(ExpGeneral.ObjCode)
            {
                Rules = new List<SelectionRule>()
                {
                    new SelectionRule() {Action = "TO", OperationType = "LIST", Values = GnCodes}
                }
            };
            // The selection runs over this model, not a source model, because the entries being
            // removed live here.
            GnSelection.limit(this, true);
            Dictionary<string, (MShDicValue, bool)> GnDVs = GnSelection.Status.ToDictionary(gst => gst.Item2, gst => (ExpGeneral.Values[gst.Item1], false));
            Dictionary<string, MShDicValue> FldDVs = new Dictionary<string, MShDicValue>();
            FillObjectsForExportRec(this, GnDVs, FldDVs, true, IsSubItems);
            (MShDicValue, bool) GnDV;
            // The Settings entries listed here are never removed, even when they were requested or
            // reached as descendants.
            ExpGeneral.Values.RemoveAll(dv => GnDVs.TryGetValue(dv.ValCode, out GnDV) && !dv.ValCode.Equals(ElveBex.Properties.Settings.Default.ModelCode) && !dv.ValCode.Equals(ElveBex.Properties.Settings.Default.DictionaryCode) && !dv.ValCode.Equals(ElveBex.Properties.Settings.Default.GnTableDataGroupCode) && !dv.ValCode.Equals(ElveBex.Properties.Settings.Default.MeasuresCode) && !dv.ValCode.Equals(ElveBex.Properties.Settings.Default.TaskCode));
            MShDicValue MeasDV;
            // Removes every measure gathered during the expansion, that is, those whose
            // AttrVals[2] names a removed entry of DType 9 or 16.
            ExpMeasures.Values.RemoveAll(dv => FldDVs.TryGetValue(dv.ValCode, out MeasDV));
        }
    }
}
