/*
 * Manages which dictionaries sit on an area's X and Y axes, the area's measure records in the
 * shared model, and the per-measure and per-axis formatting entries. Most setters here change the
 * area's own lists and then call SyncAreaToGeneral, which finds the area's general object in the
 * model and pushes a fresh brief-info snapshot or a TableData back-reference to it.
 * AreaDictionariesCash is a lazily built list that only AreaDictionariesCash_Clear resets. Measure
 * edits go straight to the model's Measures list. Axis format rules can be found by list index or
 * by a session key that is assigned on demand.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using ElveBex.MSHData;
using Npgsql;

namespace ElveBex.DraroTro
{
    [Serializable]
    public partial class MShArea : MShObject
    {
        /// <summary>
        /// Pushes this area's state to its general object in the model. Uses FModel when set,
        /// otherwise the add-in's development repository, and returns quietly if there is no model,
        /// no object code or no matching general object. The brief info is rebuilt only when asked
        /// and only for Area or TableData objects; TableData objects also get a reference to this
        /// area. Any exception is swallowed, so callers cannot tell whether the sync happened.
        /// </summary>
        private void SyncAreaToGeneral(bool UpdateAreaBriefInfo = false)
        {
            try
            {
                MShFullModel loMod = FModel ?? Globals.ThisAddIn?.RepositoryDev;
                if (loMod == null || loMod.Model == null || string.IsNullOrWhiteSpace(ObjCode)) return;
                MShDicValue ld = loMod.Model.GetGnByCode(ObjCode);
                if (ld == null) return;
                int liWsType = ld.GetGnType();
                bool lbStandard = liWsType == Convert.ToInt32(MSHGnTypes.Area) || liWsType == Convert.ToInt32(MSHGnTypes.TableData);
                // Building a new MShAreaBriefInfo snapshots the area, so it is done only on
                // structural changes (MoveDic, the Dictionaries setter); plain format or selection
                // edits pass false and keep the old snapshot.
                if (UpdateAreaBriefInfo && lbStandard) ld.AreaBriefInfo = new MShAreaBriefInfo(loMod.Model, this);
                if (liWsType == Convert.ToInt32(MSHGnTypes.TableData)) ld.TableDataArea = this;
            }
            catch
            {
                // Ошибки синхронизации с общим объектом модели игнорируются.
            }
        }
        /// <summary>
        /// Upper bound used both by CanMoveDictionaryToAxis and by the Dictionaries setter when it
        /// places new dictionaries; with 5 per axis, at most 10 dictionaries fit on the two axes.
        /// </summary>
        public const int MaxDictionariesPerAxis = 5;  // максимальное количество измерений в осях
        /// <summary>
        /// NonSerialized, so after deserialization this and DicInd start again at 0 rather than
        /// keeping the last value.
        /// </summary>
        [NonSerialized]
        int AreaRangeInd = 0;   // отслеживание строки таблицы, с которой формируется шапка таблицы 
        [NonSerialized]
        int DicInd = 0;         // индекс текущего словаря, из которого формируется таблица данных

        [JsonIgnore]
        public List<MShSelection> AreaDictionariesCash 
        { 
            get 
            {
                MShFullModel lMod = FModel != null ? FModel : Globals.ThisAddIn.RepositoryDev;
                if (AreaDictionariesCash_Prop == null)
                {
                    AreaDictionariesCash_Prop = new List<MShSelection>();
                    MShSelection Sl;
                    for (int i = 0; i < AxisX.Dics.Count; i++)
                        if (AxisX.Dics[i].Selection.DicCode != null && !AxisX.Dics[i].Selection.DicCode.Equals(ElveBex.Properties.Settings.Default.MeasuresCode))
                            AreaDictionariesCash_Prop.Add(AxisX.Dics[i].Selection);
                    for (int i = 0; i < AxisY.Dics.Count; i++) 
                        if (AxisY.Dics[i].Selection.DicCode != null && !AxisY.Dics[i].Selection.DicCode.Equals(ElveBex.Properties.Settings.Default.MeasuresCode))
                        AreaDictionariesCash_Prop.Add(AxisY.Dics[i].Selection);
                    // The sheet is looked up by ShtCode, and its first hierarchy link gives the
                    // code of the parent object that is checked next as a workbook.
                    MShDicValue Ws = lMod.Model.GetGnByCode(ShtCode);
                    if (Ws.GetGnType() == Convert.ToInt32(MSHGnTypes.WorksheetWithDic) && Ws.GetGnDicCode() != null)
                    {
                        // Uses the selection stored for the sheet if the model has one; otherwise
                        // adds a selection on the sheet's dictionary with an empty rule.
                        if ((Sl = lMod.Model.GetGnSelection(Ws)) != null)
                            AreaDictionariesCash_Prop.Add(Sl);
                        else
                            AreaDictionariesCash_Prop.Add(new MShSelection(Ws.GetGnDicCode(), new SelectionRule()));
                    }
                    // Ws.HierLinks[0].Item2 is the parent code; the workbook dictionary is added
                    // last, after the sheet dictionary.
                    MShDicValue Wb = lMod.Model.GetGnByCode(Ws.HierLinks[0].Item2);
                    if (Wb.GetGnType() == Convert.ToInt32(MSHGnTypes.WorkbookWithDic) && Wb.GetGnDicCode() != null)
                    {
                        if ((Sl = lMod.Model.GetGnSelection(Wb)) != null)
                            AreaDictionariesCash_Prop.Add(Sl);
                        else
                            AreaDictionariesCash_Prop.Add(new MShSelection(Wb.GetGnDicCode(), new SelectionRule()));
                    }
                }
                return AreaDictionariesCash_Prop;
            } 
        }

        /// <summary>
        /// Drops the cached list so the next read of AreaDictionariesCash rebuilds it from the
        /// current axes, sheet and workbook.
        /// </summary>
        public void AreaDictionariesCash_Clear()
        {
            AreaDictionariesCash_Prop = null;
        }

        [JsonIgnore]
        public List<DicSelFrm> AreaXDics 
        { 
            get { return AxisX.Dics; }
            // Replaces the whole X-axis list; the brief info is not rebuilt here, unlike in
            // MoveDic.
            set { AxisX.Dics = value; SyncAreaToGeneral(); }
        }
        [JsonIgnore]
        public List<DicSelFrm> AreaYDics
        {
            get { return AxisY.Dics; }
            set { AxisY.Dics = value; SyncAreaToGeneral(); }
        }
        [JsonIgnore]
        public MShSelection DicSelection 
        { 
            set 
            {
                int ID;
                if ((ID = AxisX.Dics.FindIndex(d => d.Selection.DicCode.Equals(value.DicCode))) >= 0)
                    AxisX.Dics[ID].Selection = value;
                else if ((ID = AxisY.Dics.FindIndex(d => d.Selection.DicCode.Equals(value.DicCode))) >= 0)
                    AxisY.Dics[ID].Selection = value;
                SyncAreaToGeneral();
            }            
        }
        [JsonIgnore]
        public (string DicCode, List<MShDicField> Fields) DicFields
        { 
            set 
            {
                int ID;
                if ((ID = AxisX.Dics.FindIndex(d => d.Selection.DicCode.Equals(value.DicCode))) >= 0)
                    AxisX.Dics[ID].DicFormat.DicFields = value.Fields;
                else if ((ID = AxisY.Dics.FindIndex(d => d.Selection.DicCode.Equals(value.DicCode))) >= 0)
                    AxisY.Dics[ID].DicFormat.DicFields = value.Fields;
                SyncAreaToGeneral();
            }
        }
        /// <summary>
        /// Возвращает признак наличия словаря в осях, положение и ссылку на объект с данными о форматировании строк/столбцов
        /// </summary>
        /// <param name="DicCode">Код словаря</param>
        /// <returns>(IsX - true: ось X, false: ось Y; при IX >= 0 - измерение присутствует с данными,
        /// при IX = -1 - измерения нет, объект данных о форматировании строк/столбцов равен null)</returns>
        public (bool IsX, int IX, DicSelFrm DicSF) GetDicPosition(string DicCode)
        {
            (bool, int, DicSelFrm) Res;
            int ix;
            // X is searched first, so a code present on both axes is reported at its X position.
            if ((ix = AxisX.Dics.FindIndex(d => d.Selection.DicCode.Equals(DicCode))) >= 0)
                Res = (true, ix, AxisX.Dics[ix]); 
            else if ((ix = AxisY.Dics.FindIndex(d => d.Selection.DicCode.Equals(DicCode))) >= 0)
                Res = (false, ix, AxisY.Dics[ix]); 
            else
                Res = (false, -1, default(DicSelFrm));
            return Res;
        }

        /// <summary>
        /// Says whether a dictionary may be placed on the chosen axis. A move inside the same axis
        /// is always allowed because it does not change that axis's count; otherwise the target
        /// axis must hold fewer than MaxDictionariesPerAxis entries. Example: X holds 5
        /// dictionaries; reordering one of them inside X returns true, but bringing one over from Y
        /// returns false.
        /// </summary>
        public bool CanMoveDictionaryToAxis(bool IsX, string DicCode)
        {
            if (string.IsNullOrWhiteSpace(DicCode))
                return false;
            List<DicSelFrm> Ax = IsX ? AxisX.Dics : AxisY.Dics;
            if (Ax == null) return false;
            (bool ExstX, int IX, DicSelFrm DicSF) ExistInf = GetDicPosition(DicCode);
            // Already on the target axis: a reorder, so the count limit does not apply.
            if (ExistInf.DicSF != null && ExistInf.IX >= 0 && ExistInf.ExstX == IsX) return true;
            return Ax.Count < MaxDictionariesPerAxis;
        }

        /// <summary>
        /// Отвечает за перемещение измерения на ось. Если измерение отсутствует в осях - добавляет его в указанную ось после указанного измерения, иначе - перемещает его в указанную ось после указанного измерения.
        /// </summary>
        /// <value>
        /// (IsX: true - ось X, false - ось Y; Code - код измерения; AfterCode: null - в начало оси, иначе - после измерения с указанным кодом, а если оно не найдено - в конец оси)
        /// </value>
        [JsonIgnore]
        public (bool IsX, string Code, string AfterCode) MoveDic
        {
            set
            {
                if (value.Code == null) return;
                if (value.AfterCode != null && value.AfterCode.Equals(value.Code)) return;
                List<DicSelFrm> Ax = value.IsX ? AxisX.Dics : AxisY.Dics;
                if (Ax == null) return;
                if (!CanMoveDictionaryToAxis(value.IsX, value.Code)) return;

                int TInd;
                // Null or whitespace AfterCode puts the dictionary first; a known AfterCode puts
                // it just after that entry; an unknown one puts it at the end.
                if (string.IsNullOrWhiteSpace(value.AfterCode))
                    TInd = 0;
                else
                {
                    int afterIndex = Ax.FindIndex(d => d != null && d.Selection != null && d.Selection.DicCode.Equals(value.AfterCode));
                    TInd = afterIndex >= 0 ? afterIndex + 1 : Ax.Count;
                }
                (bool ExstX, int IX, DicSelFrm DicSF) ExistInf = GetDicPosition(value.Code);
                // Dictionary not yet on either axis: a new entry is built with an empty selection
                // rule and a format holding one default field.
                if (ExistInf.DicSF == null || ExistInf.IX < 0)
                {
                    DicSelFrm NewDSF = new DicSelFrm() { Selection = new MShSelection(value.Code, new SelectionRule()), DicFormat = new MShArDicFormat() { DicFields = { new MShDicField() } } };
                    TInd = Math.Max(0, Math.Min(TInd, Ax.Count));
                    Ax.Insert(TInd, NewDSF);
                    // Both axes are recounted because the measures flag depends on the full
                    // layout, and the brief info is rebuilt since the structure changed.
                    AxisX.MeasIndSet(); // пересчет признака последнего показателя
                    AxisY.MeasIndSet(); // пересчет признака последнего показателя
                    SyncAreaToGeneral(true);
                }
                else
                {
                    // Existing dictionary: it is taken out of its current axis, which may differ
                    // from the target axis.
                    List<DicSelFrm> FAx = ExistInf.ExstX ? AxisX.Dics : AxisY.Dics;
                    if (FAx == null) return;
                    // When the source and target are the same list and the item sits before the
                    // target slot, removing it shifts later entries down by one. Example: [A,B,C],
                    // move A after C: TInd is 3, becomes 2, removal leaves [B,C], insert gives
                    // [B,C,A]. Moving C after A: TInd is 1, IX 2 is not below it, result [A,C,B].
                    if (ReferenceEquals(FAx, Ax) && ExistInf.IX < TInd)
                        TInd--;
                    FAx.RemoveAt(ExistInf.IX);
                    // Clamped again because removal may have shortened the target list.
                    TInd = Math.Max(0, Math.Min(TInd, Ax.Count));
                    Ax.Insert(TInd, ExistInf.DicSF);
                    AxisX.MeasIndSet();
                    AxisY.MeasIndSet();
                    SyncAreaToGeneral(true);
                }
            }
        }
        /// <summary>
        /// Возвращает или устанавливает словари осей области. Getter возвращает словари оси X, затем оси Y в порядке их размещения. Setter удаляет из осей словари, которых нет в коллекции (кроме словаря показателей), и добавляет недостающие - на ось X, а при ее заполнении - на ось Y. Для того, чтобы указать каким образом размещать словари в области - следует использовать свойства AreaXDics и AreaYDics. 
        /// </summary>
        [JsonIgnore]
        public List<MShDicValue> Dictionaries 
        {
            get 
            {
                // Uses the development repository even when FModel is set, unlike
                // GetDictionariesXY, which takes the model as a parameter.
                MShModel m = Globals.ThisAddIn.RepositoryDev.Model;
                MSHGeneralObjects go = m.General;
                List<MShDicValue> l = new List<MShDicValue>();
                int ID;
                foreach (DicSelFrm dsf in AxisX.Dics)
                    if ((ID = go.Values.FindIndex(g => g.ValCode.Equals(dsf.Selection.DicCode))) >= 0)
                        l.Add(go.Values[ID]);
                foreach (DicSelFrm dsf in AxisY.Dics)
                    if ((ID = go.Values.FindIndex(g => g.ValCode.Equals(dsf.Selection.DicCode))) >= 0)
                        l.Add(go.Values[ID]);
                return l;
            }
            set
            {
                MShFullModel lMod = Globals.ThisAddIn.RepositoryDev;
                MSHGeneralObjects go = lMod.Model.General;
                string MeaCd = ElveBex.Properties.Settings.Default.MeasuresCode;
                
                int ID;
                // --- удаляем лишние словари оси Х
                List<DicSelFrm> RemList = new List<DicSelFrm>();
                foreach (DicSelFrm dsf in AxisX.Dics)
                    if (!dsf.Selection.DicCode.Equals(MeaCd) && ((ID = value.FindIndex(v => v.ValCode.Equals(dsf.Selection.DicCode))) < 0))
                        RemList.Add(dsf);
                foreach (DicSelFrm dsf in RemList)
                    AxisX.Dics.Remove(dsf);
                RemList.Clear();
                // --- удаляем лишние словари оси Y
                foreach (DicSelFrm dsf in AxisY.Dics) 
                    if (!dsf.Selection.DicCode.Equals(MeaCd) && ((ID = value.FindIndex(v => v.ValCode.Equals(dsf.Selection.DicCode))) < 0))
                        RemList.Add(dsf);
                foreach (DicSelFrm dsf in RemList)
                    AxisY.Dics.Remove(dsf);
                // --- далее добавляем в оси недостающие словари
                foreach (MShDicValue v in value)
                {
                    // Only codes absent from both axes are added, so a dictionary already on Y
                    // stays on Y, and codes repeated in value are added once.
                    if (AxisX.Dics.FindIndex(ds => ds.Selection.DicCode.Equals(v.ValCode)) < 0 && AxisY.Dics.FindIndex(ds => ds.Selection.DicCode.Equals(v.ValCode)) < 0)
                    {
                        // New dictionaries fill X up to the limit, then Y. Once both axes are
                        // full, further dictionaries are silently not added. A new one shows the
                        // one default field the loader gives a dictionary without a stored format.
                        if (AxisX.Dics.Count < MaxDictionariesPerAxis) 
                            AxisX.Dics.Add(new DicSelFrm() { Selection = new MShSelection(v.ValCode, new SelectionRule()), DicFormat = new MShArDicFormat() { DicFields = { new MShDicField() } }, DicAddValues = new MShDimAddValuesParameters(), IsRefresh = false}); 
                        else if (AxisY.Dics.Count < MaxDictionariesPerAxis)
                            AxisY.Dics.Add(new DicSelFrm() { Selection = new MShSelection(v.ValCode, new SelectionRule()), DicFormat = new MShArDicFormat() { DicFields = { new MShDicField() } }, DicAddValues = new MShDimAddValuesParameters(), IsRefresh = false });
                    }
                }
                // Run after both removals and additions so the flag reflects the final layout;
                // SyncAreaToGeneral(true) then rebuilds the brief info.
                AxisX.MeasIndSet(); // пересчет признака последнего показателя
                AxisY.MeasIndSet(); // пересчет признака последнего показателя
                SyncAreaToGeneral(true);
            }
        }
        /// <summary>
        /// Возвращает словари для конкретной оси: если IsX - Ось Х, else - Ось Y.
        /// </summary>
        /// <param name="FModel">Модель</param>
        /// <param name="IsX">Ось Х</param>
        public List<MShDicValue> GetDictionariesXY(MShFullModel FModel, bool IsX)
        {
            MSHGeneralObjects go = FModel.Model.General;
            List<MShDicValue> l = new List<MShDicValue>();
            int ID;
            if (IsX)
            {
                foreach (DicSelFrm dsf in AxisX.Dics)
                    if ((ID = go.Values.FindIndex(g => g.ValCode.Equals(dsf.Selection.DicCode))) >= 0)
                        l.Add(go.Values[ID]);
            }
            else
            {
                foreach (DicSelFrm dsf in AxisY.Dics)
                    if ((ID = go.Values.FindIndex(g => g.ValCode.Equals(dsf.Selection.DicCode))) >= 0)
                        l.Add(go.Values[ID]);
            }
            return l;
        }
                

        /// <summary>
        /// Возвращает переменные области, упорядоченные по номеру. Setter проверяет структуру и уникальность идентификаторов переменных и заменяет ими переменные области в модели.
        /// </summary>
        [JsonIgnore]
        public List<MShDicValue> MeasuresValues
        { 
            // Selects model measures whose AttrVals[2] equals this area's code and that have at
            // least nine attributes, ordered by AttrVals[8] read as a 64-bit number.
            get { return Globals.ThisAddIn.RepositoryDev.Model.Measures.Values.Where(w => w != null && w.AttrVals != null && w.AttrVals.Length > 8 && this.ObjCode.Equals(Convert.ToString(w.AttrVals[2]))).OrderBy(o => Convert.ToInt64(o.AttrVals[8])).ToList(); }
            set
            {
                // Null is treated as an empty list, which removes all of this area's measures from
                // the model.
                var Measures = value ?? new List<MShDicValue>();
                if (Measures.Any(w => w == null || w.AttrVals == null || w.AttrVals.Length <= 8))
                    throw new ArgumentException("Список переменных содержит объект без обязательной структуры AttrVals.", nameof(value));

                // Entries belonging to other areas are silently ignored; only this area's entries
                // are written back.
                var TargetMeasures = Measures.Where(w => this.ObjCode.Equals(Convert.ToString(w.AttrVals[2]))).ToList();
                var Master = Globals.ThisAddIn.RepositoryDev.Model.Measures.Values;

                // Every entry that is not in Deleted state must carry a non-blank identifier in
                // AttrVals[6].
                var missingMeasureIdentifiers = TargetMeasures
                    .Where(w => w.State != MShDicValue.DicValueState.Deleted && string.IsNullOrWhiteSpace(Convert.ToString(w.AttrVals[6])))
                    .Select(w => w.ValCode)
                    .ToList();
                if (missingMeasureIdentifiers.Count > 0)
                    throw new ArgumentException("У каждой активной переменной должен быть задан measureIdnt.", nameof(value));

                // Identifiers of active measures from other areas are pooled with this area's new
                // active ones, trimmed and compared case-insensitively; this also catches
                // duplicates inside the new list. Example: another area has "Rev" and the new list
                // has " rev ": the group count is 2, so "Rev" is reported.
                var duplicateMeasureIdentifiers = Master
                    .Where(w => w != null && w.State != MShDicValue.DicValueState.Deleted && w.AttrVals != null && w.AttrVals.Length > 6 && !this.ObjCode.Equals(Convert.ToString(w.AttrVals[2])))
                    .Select(w => Convert.ToString(w.AttrVals[6]))
                    .Concat(TargetMeasures.Where(w => w.State != MShDicValue.DicValueState.Deleted).Select(w => Convert.ToString(w.AttrVals[6])))
                    .Where(idnt => !string.IsNullOrWhiteSpace(idnt))
                    .GroupBy(idnt => idnt.Trim(), StringComparer.OrdinalIgnoreCase)
                    .Where(group => group.Count() > 1)
                    .Select(group => group.Key)
                    .ToList();
                if (duplicateMeasureIdentifiers.Count > 0)
                    throw new ArgumentException("Идентификатор переменной должен быть уникальным во всей модели. Дубликаты: " + string.Join(", ", duplicateMeasureIdentifiers) + ".", nameof(value));

                // All checks run before this point, so a thrown exception leaves the model
                // untouched. Replacement is remove-all then append, so Deleted entries are kept
                // too and the area's measures end up at the end of the master list.
                var Removed = Master.Where(w => w != null && w.AttrVals != null && w.AttrVals.Length > 2 && this.ObjCode.Equals(Convert.ToString(w.AttrVals[2]))).ToList();
                foreach (var Measure in Removed)
                    Master.Remove(Measure);
                Master.AddRange(TargetMeasures);
            }
        }
        /// <summary>
        /// Загрузка переменных в область. Свойство добавлено для обеспечения выбора перенесения записанного массива в текущую область. При этом сопоставление записей производится по коду и атрибуту MeasureIdnt.  
        /// </summary>
        [JsonIgnore]
        public List<MShDicValue> LoadMeasureValues
        {
            // Write-only: for each given entry of this area that is not Deleted, finds a model
            // measure with the same code or the same AttrVals[6] identifier, calls Copy between
            // the two entries and sets a merged state on the given entry. Unmatched entries and
            // other areas' entries are left as they are, and nothing is added to or removed from
            // the model list.
            set
            {
                var Master = Globals.ThisAddIn.RepositoryDev.Model.Measures.Values;
                int InStArr;
                int i;
                for (i =0; i < value.Count; i++)
                    if (this.ObjCode.Equals(Convert.ToString(value[i].AttrVals[2])) && value[i].State != MShDicValue.DicValueState.Deleted)
                        if ((InStArr = Master.FindIndex(mv => value[i].ValCode.Equals(mv.ValCode) || (value[i].AttrVals[6] != null && Convert.ToString(value[i].AttrVals[6]).Equals(Convert.ToString(mv.AttrVals[6]))))) >= 0)
                        {
                            // State merge: a New model entry gives 1, a Normal or Deleted model
                            // entry gives the incoming state, and anything else ORs both states
                            // after subtracting 10 and adds 10 back. Example: model 11, incoming
                            // 12 gives (1 | 2) + 10 = 13.
                            int StNo = Master[InStArr].State == MShDicValue.DicValueState.New ? 1 : Master[InStArr].State == MShDicValue.DicValueState.Normal || Master[InStArr].State == MShDicValue.DicValueState.Deleted ? value[i].State : ((Master[InStArr].State - 10) | (value[i].State - 10)) + 10;  // добавленый новый или модифицированный - действие применяется как последнее; удаленный - 2 - действие применяется как последнее; все остальное - применяется сумма состояний(флагов)
                            // The state is set after Copy so that the merged value is what remains
                            // on the entry.
                            value[i].Copy(Master[InStArr]);
                            value[i].State = StNo;
                        }
            }
        }

        [JsonIgnore]
        public MShFilterExpression AxisXFilterExpression
        {
            get => AxisX.FilterExpression;
            // The filter expression is stored on the axis itself; the setter syncs without
            // rebuilding the brief info.
            set { AxisX.FilterExpression = value; SyncAreaToGeneral(); }
        }

        [JsonIgnore]
        public MShFilterExpression AxisYFilterExpression
        {
            get => AxisY.FilterExpression;
            set { AxisY.FilterExpression = value; SyncAreaToGeneral(); }
        }

        /// <summary>
        /// Возвращает формат данных для показателя области по его идентификатору. Если идентификатор не найден - создает формат данных по умолчанию.
        /// </summary>
        public MShMeasDataFormat GetMeasDataFormat(string MeasIdnt)
        {
            // A null identifier returns null. An unknown one gets a new entry (empty formula list,
            // default format, head level 0) stored in MeasFrmlsDtFrmts, and that same format
            // object is returned, without a sync.
            MShMeasDataFormat Format = null;
            if (MeasIdnt != null)
            {
                if (!MeasFrmlsDtFrmts.TryGetValue(MeasIdnt, out var instabil))
                    MeasFrmlsDtFrmts[MeasIdnt] = (new List<MShMeasFormula>(), Format = new MShMeasDataFormat(), 0);
                else
                    Format = instabil.Item2;
            }
            return Format;
        }

        /// <summary>
        /// Возвращает ссылку на объект с данными о форматировании строк/столбцов измерения с указанным кодом.
        /// </summary>
        public MShArDicFormat GetDicFormat(string DicCode)
        {
            // X is searched before Y and the first match wins; a blank code or no match returns
            // null.
            if (!string.IsNullOrWhiteSpace(DicCode))
            {
                for (int i = 0; i < AxisX.Dics.Count; i++)
                    if (AxisX.Dics[i].Selection != null && DicCode.Equals(AxisX.Dics[i].Selection.DicCode))
                        return AxisX.Dics[i].DicFormat;
                for (int i = 0; i < AxisY.Dics.Count; i++)
                    if (AxisY.Dics[i].Selection != null && DicCode.Equals(AxisY.Dics[i].Selection.DicCode))
                        return AxisY.Dics[i].DicFormat;
            }
            return null;
        }

        /// <summary>
        /// Записывает или обновляет в таблицу форматирования запись о форматировании конкретного измерения.
        /// </summary>
        public void SetDicFormat(string DicCode, MShArDicFormat DicFormat)
        {
            // Replaces the format of the first dictionary with that code, X before Y, and syncs; a
            // blank or unknown code does nothing and does not sync.
            if (!string.IsNullOrWhiteSpace(DicCode))
            {
                for (int i = 0; i < AxisX.Dics.Count; i++)
                    if (AxisX.Dics[i].Selection != null && DicCode.Equals(AxisX.Dics[i].Selection.DicCode))
                    {
                        AxisX.Dics[i].DicFormat = DicFormat;
                        SyncAreaToGeneral();
                        return;
                    }
                for (int i = 0; i < AxisY.Dics.Count; i++)
                    if (AxisY.Dics[i].Selection != null && DicCode.Equals(AxisY.Dics[i].Selection.DicCode))
                    {
                        AxisY.Dics[i].DicFormat = DicFormat;
                        SyncAreaToGeneral();
                        return;
                    }
            }
        }

        /// <summary>
        /// Возвращает список правил форматирования осей области, присваивая сеансовый ключ правилам, у которых его нет.
        /// </summary>
        public List<MShAxisFormatRule> GetAxisFormatRule()
        {
            // Rules without a session key (negative value) get one from the add-in's temporary
            // sequence, so after this call every rule can be addressed by key.
            if (AxisFormatRules == null)
                AxisFormatRules = new List<MShAxisFormatRule>();
            for (int i = 0; i < AxisFormatRules.Count; i++)
                if (AxisFormatRules[i].SessionUniqueKey < 0) AxisFormatRules[i].SessionUniqueKey = Globals.ThisAddIn.GetTemporySequenceOther();
            return AxisFormatRules;
        }

        /// <summary>
        /// Lookup rule shared by the methods below: the index is used when it is in range and
        /// either no key was given (negative) or the rule at that index has that key; otherwise a
        /// given key is searched for across the list. Example: iList 2 with key 9, but rule 2 has
        /// key 7, so the key is searched for. A null list is created and null is returned.
        /// </summary>
        public MShAxisFormatRule GetAxisFormatRule(int iList, long SessionUniqueKey = -1)
        {
            MShAxisFormatRule Res = null;
            if (AxisFormatRules == null)
                AxisFormatRules = new List<MShAxisFormatRule>();
            else
            {
                int iList2 = -1;
                if (iList >= 0 && iList < AxisFormatRules.Count && (SessionUniqueKey < 0 || AxisFormatRules[iList].SessionUniqueKey == SessionUniqueKey)) iList2 = iList;
                else if (SessionUniqueKey >= 0) iList2 = AxisFormatRules.FindIndex(ar => ar.SessionUniqueKey == SessionUniqueKey);
                if (iList2 >= 0)
                {
                    Res = AxisFormatRules[iList2];
                    // A rule found by index may not yet have a key; one is assigned so the caller
                    // can use it in later calls.
                    if (Res.SessionUniqueKey < 0) Res.SessionUniqueKey = Globals.ThisAddIn.GetTemporySequenceOther();
                }
            }
            return Res;
        }

        /// <summary>
        /// Записывает в список правил форматирования элемент с указанным индексом или ключом элемента. Если элемент найден - он заменяется, иначе новый элемент добавляется в конец списка.
        /// </summary>
        /// <returns>Кортеж из индекса установленного/модифицированного элемента, его текущего ключа доступа и самого элемента</returns>
        public (int, long, MShAxisFormatRule) SetAxisFormatRule(int iList, MShAxisFormatRule AxisFormatRule, long SessionUniqueKey = -1)
        {
            // Uses the same index-or-key lookup as GetAxisFormatRule. A matching rule is replaced,
            // otherwise the rule is appended; in both cases it is given a key if it lacks one, and
            // the returned tuple holds its final index and key.
            if (AxisFormatRules == null)
                AxisFormatRules = new List<MShAxisFormatRule>();
            int iList2 = -1;
            if (iList >= 0 && iList < AxisFormatRules.Count && (SessionUniqueKey < 0 || AxisFormatRules[iList].SessionUniqueKey == SessionUniqueKey)) iList2 = iList;
            else if (SessionUniqueKey >= 0) iList2 = AxisFormatRules.FindIndex(mf => mf.SessionUniqueKey == SessionUniqueKey);
            if (iList2 >= 0)
            {
                if (AxisFormatRule.SessionUniqueKey < 0) AxisFormatRule.SessionUniqueKey = Globals.ThisAddIn.GetTemporySequenceOther();
                AxisFormatRules[iList2] = AxisFormatRule;
                SyncAreaToGeneral();
                return (iList2, AxisFormatRule.SessionUniqueKey, AxisFormatRule);
            }
            else
            {
                if (AxisFormatRule.SessionUniqueKey < 0) AxisFormatRule.SessionUniqueKey = Globals.ThisAddIn.GetTemporySequenceOther();
                AxisFormatRules.Add(AxisFormatRule);
                SyncAreaToGeneral();
                return (AxisFormatRules.Count - 1, AxisFormatRule.SessionUniqueKey, AxisFormatRule);
            }
        }

        public void DeleteAxisFormatRule(int iList, long SessionUniqueKey = -1)
        {
            // When the list is null it is only created, with nothing to delete; otherwise the rule
            // found by index or key is removed and the area synced.
            if (AxisFormatRules == null)
                AxisFormatRules = new List<MShAxisFormatRule>();
            else
            {
                int iList2 = -1;
                if (iList >= 0 && iList < AxisFormatRules.Count && (SessionUniqueKey < 0 || AxisFormatRules[iList].SessionUniqueKey == SessionUniqueKey)) iList2 = iList;
                else if (SessionUniqueKey >= 0) iList2 = AxisFormatRules.FindIndex(mf => mf.SessionUniqueKey == SessionUniqueKey);
                if (iList2 >= 0)
                {
                    AxisFormatRules.RemoveAt(iList2);
                    SyncAreaToGeneral();
                }
            }
        }

        /// <summary>
        /// Takes the rule out and inserts it again. iNewList is checked against the list after
        /// removal; a negative or out-of-range value appends. Example: [A,B,C,D] with A moved to 1:
        /// removal leaves [B,C,D], 0 is not greater than 1, so A goes in at 2, giving [B,C,A,D]; D
        /// moved to 1 gives [A,D,B,C].
        /// </summary>
        public void MoveAxisFormatRule(int iList, long SessionUniqueKey, int iNewList)
        {
            if (AxisFormatRules == null)
                AxisFormatRules = new List<MShAxisFormatRule>();
            else
            {
                MShAxisFormatRule Mov;
                int iList2 = -1;
                if (iList >= 0 && iList < AxisFormatRules.Count && (SessionUniqueKey < 0 || AxisFormatRules[iList].SessionUniqueKey == SessionUniqueKey)) iList2 = iList;
                else if (SessionUniqueKey >= 0) iList2 = AxisFormatRules.FindIndex(mf => mf.SessionUniqueKey == SessionUniqueKey);
                if (iList2 >= 0)
                {
                    Mov = AxisFormatRules[iList2];
                    AxisFormatRules.RemoveAt(iList2);
                    if (iNewList < 0 || iNewList >= AxisFormatRules.Count) AxisFormatRules.Add(Mov);
                    else
                    {
                        if (iList2 > iNewList) AxisFormatRules.Insert(iNewList, Mov);
                        else if(iNewList + 1 < AxisFormatRules.Count) AxisFormatRules.Insert(iNewList + 1, Mov);
                        else AxisFormatRules.Add(Mov);
                    }
                    SyncAreaToGeneral();
                }
            }
        }

        [JsonIgnore]
        public MShAreaParameters AreaParameters
        {
            get => ArParameters;
            // Replaces the whole parameters object and syncs without rebuilding the brief info.
            set { ArParameters = value; SyncAreaToGeneral(); }
        }

        /// <summary>
        /// Записывает в список формат данных показателя области.
        /// </summary>
        public void SetMeasDataFormat(string MeasIdnt, MShMeasDataFormat MeasDataFormat)
        {
            if (MeasIdnt != null)
            {
                // Replaces only the data format; any existing formula list and head level are
                // kept, and a new entry starts with an empty formula list and level 0.
                if (!MeasFrmlsDtFrmts.TryGetValue(MeasIdnt, out var instabil))
                    MeasFrmlsDtFrmts[MeasIdnt] = (new List<MShMeasFormula>(), MeasDataFormat, 0);
                else
                    MeasFrmlsDtFrmts[MeasIdnt] = (instabil.Item1, MeasDataFormat, instabil.Item3);
                SyncAreaToGeneral();
            }
        }

        /// <summary>
        /// Возвращает уровень показателя в иерархии объемных показателей для формирования блоков заголовка
        /// </summary>
        public int GetMeasHeadLevel(string MeasIdnt)
        {
            // Like GetMeasDataFormat, an unknown non-null identifier gets a default entry stored
            // as a side effect; the result is 0 in that case and for a null identifier.
            int HeadLevel = 0;
            if (MeasIdnt != null)
            {
                if (!MeasFrmlsDtFrmts.TryGetValue(MeasIdnt, out var instabil))
                    MeasFrmlsDtFrmts[MeasIdnt] = (new List<MShMeasFormula>(), new MShMeasDataFormat(), HeadLevel);
                else
                    HeadLevel = instabil.Item3;
            }
            return HeadLevel;
        }

        /// <summary>
        /// Записывает в список уровень показателя в иерархии объемных показателей.
        /// </summary>
        public void SetMeasHeadLevel(string MeasIdnt, int Level)
        {
            if (MeasIdnt != null)
            {
                // Replaces only the level, keeping existing formulas and format; a new entry gets
                // an empty formula list and a default format.
                if (!MeasFrmlsDtFrmts.TryGetValue(MeasIdnt, out var instabil))
                    MeasFrmlsDtFrmts[MeasIdnt] = (new List<MShMeasFormula>(), new MShMeasDataFormat(), Level);
                else
                    MeasFrmlsDtFrmts[MeasIdnt] = (instabil.Item1, instabil.Item2, Level);
                SyncAreaToGeneral();
            }
        }

        /// <summary>
        /// Goes up two links in the general objects: the area's first hierarchy link gives its
        /// parent's code, and that parent's first link is returned. There are no checks on the
        /// index lookups or on the link lists being empty.
        /// </summary>
        public string GetWorkbookCode()
        {
            MShModel m = Globals.ThisAddIn.RepositoryDev.Model;
            int ws = m.GetGnIdByCode(ObjCode);
            string wbCode = m.General.Values[ws].HierLinks[0].Item2;
            int wb = m.GetGnIdByCode(wbCode);
            return m.General.Values[wb].HierLinks[0].Item2;
        }
    }
}
