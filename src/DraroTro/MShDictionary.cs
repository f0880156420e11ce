using ElveBex.ResourcesLang;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;

namespace ElveBex.DraroTro
{
    /// <summary>
    /// Класс - описание справочника, который одновременно является и его контейнером.
    /// </summary>
    [Serializable]
    public class MShDictionary : MShObject
    {
        /// <summary>
        /// Признак наличия инициализированной структуры значимых атрибутов и иерархий в памяти
        /// </summary>
        /// <returns></returns>
        public bool IsInMemoryValueStructureReady()
        {
            if (AttrList == null || HierList == null || Values == null)
                return false;

            // A null entry in either list also means the structure is not ready.
            return AttrList.All(a => a != null)
                && HierList.All(h => h != null);
        }

        /// <summary>
        /// Нормализует структуры значений справочника до текущего числа атрибутов и иерархий
        /// </summary>
        public void NormalizeValueStructure()
        {
            if (Values == null)
                Values = new List<MShDicValue>();

            if (AttrList == null)
                AttrList = new List<MShObjectAttributeHierarchy>();

            if (HierList == null)
                HierList = new List<MShObjectAttributeHierarchy>();

            foreach (var value in Values)
            {
                // Null entries stay in Values as they are and are not padded.
                if (value == null)
                    continue;

                // Resize attribute values to the current attribute count. Trailing extra values
                // are dropped and missing ones become null. For example, 5 stored values with 3
                // attributes keep the first 3; 2 stored values with 4 attributes gain two nulls.
                var newAttrVals = new object[AttrList.Count];
                if (value.AttrVals != null)
                    Array.Copy(value.AttrVals, newAttrVals, Math.Min(value.AttrVals.Length, newAttrVals.Length));
                value.AttrVals = newAttrVals;

                // Fill the new slots with (false, null, -1) rather than the tuple default, whose
                // third element would be 0. Links copied from the old array then overwrite the
                // leading slots, so the fill must come before the copy.
                var newHierLinks = new (bool, string, long)[HierList.Count];
                for (int i = 0; i < newHierLinks.Length; i++)
                    newHierLinks[i] = (false, null, -1L);

                if (value.HierLinks != null)
                    Array.Copy(value.HierLinks, newHierLinks, Math.Min(value.HierLinks.Length, newHierLinks.Length));
                value.HierLinks = newHierLinks;
            }
        }

        /// <summary>
        /// Возвращает индекс атрибута, который отображается как наименование элемента справочника
        /// </summary>
        /// <returns></returns>
        public int GetDisplayNameAttributeIndex()
        {
            if (AttrList == null || AttrList.Count == 0)
                return -1;

            int index = -1;
            if (!String.IsNullOrWhiteSpace(DescFieldName))
            {
                // DescFieldName may name the attribute by field name, formula identifier or code,
                // compared case-insensitively. If nothing matches, the first TEXT attribute is
                // used.
                index = AttrList.FindIndex(attribute => attribute != null &&
                    (String.Equals(attribute.ObjFieldName, DescFieldName, StringComparison.OrdinalIgnoreCase) ||
                    String.Equals(attribute.FormulaIdent, DescFieldName, StringComparison.OrdinalIgnoreCase) ||
                    String.Equals(attribute.ObjCode, DescFieldName, StringComparison.OrdinalIgnoreCase)));
            }

            if (index < 0)
                index = AttrList.FindIndex(attribute => attribute != null &&
                    String.Equals(attribute.ObjectValType, "TEXT", StringComparison.OrdinalIgnoreCase));

            return index;
        }

        /// <summary>
        /// Признак наличия текстового атрибута, который может быть показан как наименование элемента
        /// </summary>
        /// <returns></returns>
        public bool HasDisplayNameAttribute()
        {
            return GetDisplayNameAttributeIndex() >= 0;
        }

        /// <summary>
        /// Строку отображаемого наименования записывает в элемент справочника
        /// </summary>
        /// <param name="value"></param>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        public bool TrySynchronizeDisplayName(MShDicValue value, out string errorMessage)
        {
            errorMessage = null;

            if (value == null)
            {
                errorMessage = "Не задан элемент справочника.";
                return false;
            }

            int index = GetDisplayNameAttributeIndex();
            if (index < 0)
            {
                errorMessage = "В пользовательском справочнике не настроен текстовый атрибут отображаемого наименования.";
                return false;
            }

            // Values that were not normalized after attributes were added may be shorter than the
            // attribute index.
            if (value.AttrVals == null || index >= value.AttrVals.Length)
            {
                errorMessage = "Структура значений не содержит атрибут отображаемого наименования.";
                return false;
            }

            // Non-string values are converted to text. Whitespace-only counts as empty, and the
            // name is stored trimmed.
            var displayValue = value.AttrVals[index] == null
                ? null
                : Convert.ToString(value.AttrVals[index]);
            if (String.IsNullOrWhiteSpace(displayValue))
            {
                errorMessage = $"Не заполнено наименование элемента справочника с кодом '{value.ValCode ?? String.Empty}'.";
                return false;
            }

            value.ValName = displayValue.Trim();
            return true;
        }

        /// <summary>
        /// Полностью синхронизирует архитектурные компоненты данного справочника на основании справочника-оригинала
        /// </summary>
        public void DicCopySync()
        {
            if (DicOrig != null)
            {
                // These assign references, not copies. After this, the lists are shared with
                // DicOrig, so adding, removing or editing values through either dictionary shows
                // in both.
                AttrList = DicOrig.AttrList;
                HierList = DicOrig.HierList;
                Values = DicOrig.Values;
                SavedSelection = DicOrig.SavedSelection;
            }
        }

        /// <summary>
        /// Полностью синхронизирует архитектурные компоненты данного справочника на основании переданного справочника-оригинала
        /// </summary>
        public void DicCopySync(MShDictionary DicOrig)
        {
            // The parameter shadows the field, so this. is needed to replace the stored original
            // before syncing.
            this.DicOrig = DicOrig;
            DicCopySync();
        }

        #region Методы для доступа к данным программным образом
        /// <summary>
        /// Условный счетчик, для генерации следующих кодов для самозаполняющихся справочников
        /// </summary>
        [Browsable(false)]
        private long Sequence { get; set; } = 1000;

        /// <summary>
        /// Получить следующий автоматический код для справочника (например для формы ввода объектов - "самозаполняющихся")
        /// </summary>
        /// <param name="Prefix">Префикс для кода</param>
        /// <returns>Сгенерированный автоматический код</returns>
        public string GetAutoCode(string Prefix)
        {
            // A null Prefix gives a bare number.
            string Result = Prefix == null ? Convert.ToString(Sequence++) : Prefix + Convert.ToString(Sequence++);

            // Sequence advances on every attempt, including codes that were already taken, so a
            // number is never handed out twice by this instance. For example, with Prefix "A",
            // Sequence 1000 and "A1000" already present, the result is "A1001" and Sequence
            // becomes 1002.
            while(Values.FindIndex(v => v.ValCode.Equals(Result)) > -1)
                Result = Prefix == null ? Convert.ToString(Sequence++) : Prefix + Convert.ToString(Sequence++);

            return Result;
        }


        /// <summary>
        /// Возвращает индекс значения справочника по формату MShValLoc
        /// </summary>
        /// <returns></returns>
        public int GetDicValInd((int padj, string pcode) Val)
        {
            if (Val.padj < 0)
                return -1;

            // padj is only a position hint. It is used when the value at that position has the
            // requested code; otherwise the whole list is searched by code. A negative padj
            // returns -1 without any search.
            if (Val.padj < Values.Count && Values[Val.padj].ValCode.Equals(Val.pcode))
                return Val.padj;

            return Values.FindIndex(dv => dv.ValCode.Equals(Val.pcode));
        }

        /// <summary>
        /// Возвращает значение справочника по формату MShValLoc
        /// </summary>
        /// <returns></returns>
        public MShDicValue GetDicVal((int padj, string pcode) Val)
        {
            if (Val.padj < 0)
                return null;

            // Same rule as GetDicValInd: trust the position only if its code matches, otherwise
            // search by code. A negative padj gives null.
            if (Val.padj < Values.Count && Values[Val.padj].ValCode.Equals(Val.pcode))
                return Values[Val.padj];

            return Values.Find(dv => dv.ValCode.Equals(Val.pcode));
        }

        /// <summary>
        /// Возвращает выбранный реквизит значения справочника по внутреннему номеру и в зависимости от самого идентификатора:
        /// <para>если это идентификатор атрибута - значение реквизита</para>
        /// <para>если это идентификатор иерархии - код родительского значения соответствующей иерархии</para>
        /// <para>если null или идентификатор не найден - код значения</para>
        /// </summary>
        /// <param name="_i"></param>
        /// <param name="Idnt"></param>
        /// <returns></returns>
        public object GetDVVal(int _i, string Idnt)
        {
            if (_i < 0)
                return null;

            // _i must be a valid index into Values.
            if (Idnt == null)
                return Values[_i].ValCode;

            int ind = -1;
            // Attribute identifiers are checked before hierarchy ones, so an identifier used by
            // both resolves to the attribute. For a hierarchy, the parent code is returned. An
            // unknown identifier falls back to the value code.
            if ((ind = AttrList.FindIndex(a => Idnt.Equals(a.FormulaIdent))) >= 0)
                return Values[_i].AttrVals[ind];

            if ((ind = HierList.FindIndex(a => Idnt.Equals(a.FormulaIdent))) >= 0)
                return Values[_i].HierLinks[ind].Item2;

            return Values[_i].ValCode;
        }

        /// <summary>
        /// Возвращает список значений выбранной иерархии (при отрицательном HierInd - все значения справочника).
        /// <para>Для репозиториев разработки и администрирования при необходимости предварительно загружает данные справочника</para>
        /// В случае проблем с выполнением заполняет ошибки в Err
        /// </summary>
        /// <param name="FModel"></param>
        /// <param name="HierInd"></param>
        /// <param name="Err"></param>
        /// <returns></returns>
        public List<(int padj, string pcode)> GetHierValues(MShFullModel FModel, int HierInd, out MShError Err)
        {
            Err = new MShError();
            // Only the development and administration repositories load data on demand; other
            // models use Values as they are. A nonzero load code skips the selection, and Status
            // is returned without being limited.
            if ((Globals.ThisAddIn.RepositoryDev.Equals(FModel) || Globals.ThisAddIn.RepositoryAdmin.Equals(FModel))
                && !IsLoaded)
                Err.ErrCode = Globals.ThisAddIn.Loader.LoadDictionaryDataOpn("0", Properties.Settings.Default.Language, this, 0, out Err.ErrMessage);

            // A non-negative HierInd must be a valid HierList index. A negative one selects all
            // values.
            MShSelection fSel = new MShSelection(ObjCode, new SelectionRule { Action = "TO", OperationType = HierInd >= 0 ? "HIERARCHY" : "ALL", HierCode = HierInd >= 0 ? HierList[HierInd].ObjCode : null });
           if (Err.ErrCode == 0) fSel.limit(FModel, true);

            return fSel.Status;
        }

        /// <summary>
        /// По заданному объекту выбора возвращает выбранный список значений. В случае проблем с выполнением выбора возвращает ошибки в Err
        /// </summary>
        /// <param name="FModel"></param>
        /// <param name="Sel"></param>
        /// <param name="Err"></param>
        /// <returns></returns>
        public List<(int padj, string pcode)> GetSelectionValues(MShFullModel FModel, MShSelection Sel, out MShError Err)
        {
            Err = new MShError();
            if ((Globals.ThisAddIn.RepositoryDev.Equals(FModel) || Globals.ThisAddIn.RepositoryAdmin.Equals(FModel))
                && !IsLoaded)
                Err.ErrCode = Globals.ThisAddIn.Loader.LoadDictionaryDataOpn("0", Properties.Settings.Default.Language, this, 0, out Err.ErrMessage);

            // The selection runs only when the load succeeded or was not needed.
            if (Err.ErrCode == 0) Sel.limit(FModel, true);
            return Sel.Status;
        }

        /// <summary>
        /// Получить внутренний индекс иерархии по ее идентификатору домена. 
        /// </summary>
        /// <param name="Idnt"></param>
        /// <returns></returns>
        public int GetHierIndByIdnt(string Idnt)
        {
            int Res = -1;
            // A null identifier gives -1 without searching.
            if (Idnt != null) Res = HierList.FindIndex(h => Idnt.Equals(h.FormulaIdent));
            return Res;
        }

        /// <summary>
        /// Получить внутренний индекс атрибута по его идентификатору
        /// </summary>
        /// <param name="Idnt"></param>
        /// <returns></returns>
        public int GetAttrIndByIdnt(string Idnt)
        {
            int Res = -1;
            // A null identifier gives -1 without searching.
            if (Idnt != null) Res = AttrList.FindIndex(h => Idnt.Equals(h.FormulaIdent));
            return Res;
        }

        /// <summary>
        /// Получить идентифицированный объект выбора из внутреннего хранилища
        /// </summary>
        /// <param name="SelIdnt">Идентификатор домена выбора</param>
        /// <param name="IsLimit">true - отоббразить значения с выполнением выбора согласно правилу, false - не выполнять выбор значений</param>
        /// <param name="ErrCode">Код ошибки</param>
        /// <param name="ErrMessage">Сообщение об ошибке</param>
        /// <returns>Выбранный объект частичной выборки, если null - произошла ошибка (см. значения переменных ErrCode, ErrMessage)</returns>
        public MShSelection GetSavedSelection(MShFullModel FModel, string SelIdnt, bool IsLimit, out int ErrCode, out string ErrMessage)
        {
            MShSelection Selection = null;
            ErrCode = 0;
            ErrMessage = null;
            // Saved selections with a null identifier are never matched.
            int indx = SavedSelection.FindIndex(sl => sl.FormulaIdent != null && sl.FormulaIdent.Equals(SelIdnt));

            if (indx >=0)
            {
                // limit is applied to the object returned by Clone.
                Selection = SavedSelection[indx].Clone();
                if (IsLimit) Selection.limit(FModel, true);          
            }
            else
            {
                // When nothing is found, the result is null and the error fields explain why.
                ErrCode = 5062;
                ErrMessage = "Отбор с таким идентификатором не существует: '" + SelIdnt + "'";
            }

            return Selection;
        }

        /// <summary>
        /// Метод-обертка для загрузки содержимого справочника без указания языка
        /// </summary>
        /// <param name="VrCode"></param>
        /// <param name="ErrMessage"></param>
        /// <returns></returns>

        public int Load (string VrCode, out string ErrMessage)
        {
            // Language null and operation type 0.
            return Load(VrCode, null, 0, out ErrMessage);
        }

        /// <summary>
        /// Загрузка данных в справочник-описатель всегда из справочника-оригинала (если задан)
        /// </summary>
        /// <returns></returns>

        public int Load(string VrCode, string Lang, System.Int32 TypeOperationout, out string ErrMessage)
        {
            int Err = 0;
            ErrMessage = null;

            // With no original, data loads straight into this dictionary, and IsLoaded is not
            // changed here.
            if (DicOrig == null)
                Err = Globals.ThisAddIn.Loader.LoadDictionaryDataOpn(VrCode, Lang, this, TypeOperationout, out ErrMessage);
            else
            {
                // The original is loaded only once. Later calls just share its lists again, and
                // this descriptor is marked loaded only when the load returned 0.
                if (!DicOrig.IsLoaded) Err = Globals.ThisAddIn.Loader.LoadDictionaryDataOpn(VrCode, Lang, DicOrig, TypeOperationout, out ErrMessage);
                if (Err == 0) { DicCopySync();  IsLoaded = true; }
            }

            return Err;
        }

        /// <summary>
        /// Преобразование сохраненных отборов в json-строку для поля SavedSelection экземпляра MShGnItem справочника Gn
        /// </summary>
        /// <returns></returns>
        public string SavedSelectionToJson()
        {
            string Res = null;
            try
            {
                // Serialization errors are swallowed, and the result is then null.
                Res = JsonConvert.SerializeObject(SavedSelection);
            }
            catch
            {
            }
            return Res;
        }

        /// <summary>
        /// Обновление в памяти для записи на диск или базу данных всех сохраненных отборов
        /// </summary>
        public void DicSyncGn(MShFullModel FModel)
        {
            // General must hold an entry whose code equals ObjCode. The JSON goes into position 5
            // of that entry's attribute values.
            int _indg = FModel.Model.General.Values.FindIndex(g => g.ValCode.Equals(ObjCode));
            FModel.Model.General.Values[_indg].AttrVals[5] = SavedSelectionToJson();
        }

        /// <summary>
        /// Инициализирует словарь соответствий ключей атрибута, содержащего ссылки, с кодами и возвращает признак наличия такого атрибута
        /// </summary>
        /// <returns></returns>
        public bool CodeByRefKeyInit()
        {
            RefKeyToCode = new Dictionary<string, string>();
            // Each call resets the cache. If several attributes share the identifier, the last one
            // is used.
            NAttrWithRefKey = (AttrIdntWithRefKey != null ? AttrList.FindLastIndex(a => AttrIdntWithRefKey.Equals(a.FormulaIdent)) : -1);
            return NAttrWithRefKey >=0;
        }

        /// <summary>
        /// Возвращает найденный код по переданному ссылочному ключу, используя словарь инициализированный методом CodeByRefKeyInit
        /// </summary>
        /// <param name="RefKey"></param>
        /// <returns></returns>
        public string GetCodeByRefKey(string RefKey)
        {
            string _cd;
            if (RefKey != null)
            {
                // Misses are cached too, as null, so an unknown key is not searched again until
                // CodeByRefKeyInit resets the cache. CodeByRefKeyInit must run first, since it
                // creates the cache and sets the attribute index. RefKey.Equals matches only
                // attribute values that are equal strings.
                if (!RefKeyToCode.TryGetValue(RefKey, out _cd))
                {
                    int _i = Values.FindIndex(v => RefKey.Equals(v.AttrVals[NAttrWithRefKey]));
                    _cd = (_i < 0 ? null : Values[_i].ValCode);
                    RefKeyToCode[RefKey]= _cd;
                }
            }
            else
                _cd = null;

            return _cd;
        }


        /// <summary>
        /// Копирует справочник
        /// </summary>
        /// <returns></returns>

        public void Copy(MShDictionary Dest)
        {
            base.Copy(Dest);
            // Lists are rebuilt from clones of their items. DicOrig is passed on as the same
            // reference. RefKeyToCode, NAttrWithRefKey and ValuesBeforeChanged are not copied.
            Dest.AttrList = AttrList == null ? null : AttrList.Select(at => at.Clone()).ToList();
            Dest.HierList = HierList == null ? null : HierList.Select(h => h.Clone()).ToList();
            Dest.Values = Values == null ? null : Values.Select(v => v.Clone()).ToList();
            Dest.SavedSelection = SavedSelection == null ? null : SavedSelection.Select(s => s.Clone()).ToList();
            // The clone continues from the same counter, so the clone and the source can generate
            // the same next code.
            Dest.Sequence = Sequence;
            Dest.IsLoaded = IsLoaded;
            Dest.IsStructureDescriptionPrepared = IsStructureDescriptionPrepared;
            Dest.LdSrc = LdSrc;
            Dest.TableName = TableName;
            Dest.AddDvTables = AddDvTables == null ? null : AddDvTables.Select(t => t.Clone()).ToList();
            Dest.KeyCodeFieldName = KeyCodeFieldName;
            Dest.KeyCodeFieldType = KeyCodeFieldType;
            Dest.SortFieldName = SortFieldName;
            Dest.DescFieldName = DescFieldName;
            Dest.IsFilterVers = IsFilterVers;
            Dest.IsManageFileVisible = IsManageFileVisible;
            Dest.IsFilterLang = IsFilterLang;
            Dest.AttrIdntWithRefKey = AttrIdntWithRefKey;
            Dest.DicDbConnectionCode = DicDbConnectionCode;
            Dest.DicTableFields = DicTableFields == null ? null : DicTableFields.Select(tf => tf.Clone()).ToList();
            Dest.WebResourcesDB = WebResourcesDB == null ? null : WebResourcesDB.Select(wr => wr.Clone()).ToList();
            Dest.DicOrig = DicOrig;
        }

        /// <summary>
        /// Восстанавливает изменения значений справочника из json-строки (измененные значения и коды удаленных значений)
        /// </summary>
        /// <param name="Json"></param>
        public void RestoreChangesValuesFromJson(string Json)
        {
            if (Json != null)
            {
                try
                {
                    int _ind;
                    // The JSON is a pair: changed values and codes of removed values. Changes are
                    // applied before removals, so a code found in both lists ends up removed.
                    // Changed values whose code is not present are ignored and are not added. Any
                    // error is swallowed, which can leave Values partly updated.
                    var Changes = JsonConvert.DeserializeObject<(List<MShDicValue>, List<string>)>(Json);

                    if (Changes.Item1 != null)
                        foreach (var dv_cop in Changes.Item1)
                            if ((_ind = Values.FindIndex(v => v.ValCode.Equals(dv_cop.ValCode))) >= 0)
                                dv_cop.Copy(Values[_ind]);

                    if (Changes.Item2 != null)
                        foreach (var dvcode_rem in Changes.Item2)
                            if ((_ind = Values.FindIndex(v => v.ValCode.Equals(dvcode_rem))) >= 0)
                                Values.RemoveAt(_ind);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Возвращает копию справочника
        /// </summary>
        /// <returns></returns>
        public MShDictionary Clone()
        {
            MShDictionary Res = new MShDictionary();
            Copy(Res);
            return Res;
        }

        /// <summary>
        /// Замена кодов по переданным соответствиям в самом справочнике, его атрибутах, иерархиях и сохраненных отборах
        /// </summary>
        /// <param name="GnMp"></param>
        /// <param name="MeasMp"></param>
        /// <returns>Признак выполненной замены</returns>
        public bool ChangeCodes(Dictionary<string, string> GnMp, Dictionary<string, string> MeasMp)
        {
            bool Res = false;
            // This uses |= rather than ||, so every part is remapped even after an earlier part
            // has already reported a change.
            Res |= base.ChangeCodes(GnMp, MeasMp);
            // AttrList, HierList and SavedSelection must be non-null here.
            for (int i = 0; i < AttrList.Count; i++) Res |= AttrList[i].ChangeCodes(GnMp, MeasMp);
            for (int i = 0; i < HierList.Count; i++) Res |= HierList[i].ChangeCodes(GnMp, MeasMp);
            for (int i = 0; i < SavedSelection.Count; i++) Res |= SavedSelection[i].ChangeCodes(GnMp, MeasMp);
            return Res;
        }

        /// <summary>
        /// Формирует таблицу значений справочника с колонками ключа и атрибутов.
        /// Возвращает null, если не заданы поле-ключ или его тип
        /// </summary>
        /// <param name="VerCode">Код версии для колонки VrCode, null - колонка не добавляется</param>
        /// <returns></returns>
        public DataTable DicValuesDataTable(string VerCode)
        {
            DataTable Res = null;
            // Without a key field name and type, no table is built and null is returned.
            if (!String.IsNullOrEmpty(KeyCodeFieldName) && !String.IsNullOrEmpty(KeyCodeFieldType))
            {
                Res = new DataTable();
                if (VerCode != null)
                {
                    Res.Columns.Add("VrCode", typeof(string));
                    // No row sets VrCode, so this default fills the column in every row.
                    Res.Columns["VrCode"].DefaultValue = VerCode;
                }
                Res.Columns.Add(KeyCodeFieldName, DefaultFunctions.GetTypeFromMeasType(KeyCodeFieldType));

                // Only attributes that have both an identifier and a type get a column. The row
                // loop applies the same filter, so every assigned column exists.
                foreach (var attr in AttrList)
                    if (!String.IsNullOrEmpty(attr.FormulaIdent) && !String.IsNullOrEmpty(attr.ObjectValType))
                        Res.Columns.Add(attr.FormulaIdent, DefaultFunctions.GetTypeFromMeasType(attr.ObjectValType));

                foreach (var dv in Values)
                {
                    // Null entries and entries with State 2 are left out of the table.
                    if (dv == null || dv.State == MShDicValue.DicValueState.Deleted)
                        continue;

                    DataRow row = Res.NewRow();
                    row[KeyCodeFieldName] = dv.ValCode;
                    // AttrVals is indexed by attribute position, so it must be at least
                    // AttrList.Count long; NormalizeValueStructure guarantees this.
                    for (int m = 0; m < AttrList.Count; m++)
                        if (!String.IsNullOrEmpty(AttrList[m].FormulaIdent) && !String.IsNullOrEmpty(AttrList[m].ObjectValType))
                            row[AttrList[m].FormulaIdent] = DefaultFunctions.ConvertToType(dv.AttrVals[m], AttrList[m].ObjectValType, null, false, out string ErrConv) ?? DBNull.Value;
                    Res.Rows.Add(row);
                }
            }
            return Res;
        }

        /// <summary>
        /// Копирует значения справочника в справочник-приемник с сопоставлением атрибутов и иерархий по идентификаторам
        /// </summary>
        /// <param name="Dest"></param>
        public void CopyValuesChng(MShDictionary Dest)
        {
            int NAttrDest = Dest.AttrList.Count;
            int NHierDest = Dest.HierList.Count;
            var AttrMp = new List<(int, int)>();
            var HierMp = new List<(int, int)>();
            int _ind;

            // Attributes and hierarchies are matched by FormulaIdent. Source items with no match
            // in Dest are dropped. Dest items with no source keep the slot sizes given by
            // NAttrDest and NHierDest.
            for (int _a = 0; _a < AttrList.Count; _a++)
                if ((_ind = Dest.AttrList.FindIndex(ad => ad.FormulaIdent.Equals(AttrList[_a].FormulaIdent))) >= 0)
                    AttrMp.Add((_a, _ind));

            for (int _h = 0; _h < HierList.Count; _h++)
                if ((_ind = Dest.HierList.FindIndex(hd => hd.FormulaIdent.Equals(HierList[_h].FormulaIdent))) >= 0)
                    HierMp.Add((_h, _ind));

            // Dest.Values is replaced entirely and is not merged.
            Dest.Values = Values.Select(v => v.Clone(AttrMp, HierMp, NAttrDest, NHierDest)).ToList();
        }

        /// <summary>
        /// Кэш соответствий ссылочных ключей и кодов значений, заполняемый методом GetCodeByRefKey
        /// </summary>
        [NonSerialized]
        [Browsable(false)]
        public Dictionary<string, string> RefKeyToCode = null;

        /// <summary>
        /// Индекс атрибута, содержащего ссылочные ключи (-1 - не задан)
        /// </summary>
        [NonSerialized]
        [Browsable(false)]
        public int NAttrWithRefKey = -1;

        /// <summary>
        /// Признак загрузки данных в оперативную память
        /// </summary>
        [NonSerialized]
        [Browsable(false)]
        public bool IsLoaded = false;

        /// <summary>
        /// Признак приведения структуры справочника в состояния пригодного для вывода (для объекта-оригинала) - замыкания итерационных связей атрибутов
        /// </summary>
        [NonSerialized]
        [Browsable(false)]
        public bool IsStructureDescriptionPrepared = false;

        /// <summary>
        /// Справочник-оригинал
        /// </summary>
        [NonSerialized]
        [Browsable(false)]
        public MShDictionary DicOrig = null;

        /// <summary>
        /// Список атрибутов справочника
        /// </summary>
        [Browsable(false)]
        public List<MShObjectAttributeHierarchy> AttrList { get; set; } = new List<MShObjectAttributeHierarchy>();

        /// <summary>
        /// Список иерархий справочника
        /// </summary>
        [Browsable(false)]
        public List<MShObjectAttributeHierarchy> HierList { get; set; } = new List<MShObjectAttributeHierarchy>();


        /// <summary>
        /// Список значений справочника, каждое со своими реквизитами и связями значений
        /// </summary>
        [Browsable(false)]
        public List<MShDicValue> Values { get; set; } = new List<MShDicValue>();

        /// <summary>
        /// Сохраненные объекты частичных выборок
        /// </summary>
        [Browsable(false)]
        public List<MShSelection> SavedSelection { get; set; } = new List<MShSelection>();

        /// <summary>
        /// Поля таблицы справочника
        /// </summary>
        [Browsable(false)]
        public List<MShDicTableField> DicTableFields { get; set; } = new List<MShDicTableField>();

        /// <summary>
        /// Кэширование изменений сделанных при редактировании для удаленного репозитория справочника - нужно при сохранении на сервере
        /// </summary>
        [NonSerialized]
        [Browsable(false)]
        public List<MShDicValue> ValuesBeforeChanged = null ;

        /// <summary>
        /// Признак фильтрации записей по языку
        /// </summary>
        [Browsable(false)]
        public bool IsFilterLang { get; set; } = false;                /* Для стандартной структуры*/
        

        /// <summary>
        /// Имя таблицы или представления (для структур в реляционных СУБД)
        /// </summary>
                                                    [ReadOnly(false)]
        [LocalizedDescription("DicProp_TableName_Desc", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("DicCat_RepoStorageOrg", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("DicProp_TableName", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        public string TableName { get; set; } = null;          /* Для стандартной структуры*/

        /// <summary>
        /// Дополнительные таблицы
        /// </summary>
        [Editor(
        typeof(AddDvTCollectionEditor),
        typeof(System.Drawing.Design.UITypeEditor))]
                                                    [ReadOnly(false)]
        [LocalizedDescription("DicProp_AddDvTables_Desc", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("DicCat_RepoStorageOrg", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("DicProp_AddDvTables", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        public List<MShDicTableName> AddDvTables { get; set; } = new List<MShDicTableName>();

        /// <summary>
        /// Поле - ключ (обычно 'code')
        /// </summary>
                                                    [ReadOnly(false)]
        [LocalizedDescription("DicProp_KeyCodeFieldName_Desc", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("DicCat_RepoStorageOrg", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("DicProp_KeyCodeFieldName", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [TypeConverter(typeof(ListObjectTypeValues))]
        public string KeyCodeFieldName { get; set; } = null;          /* Для стандартной структуры*/

        /// <summary>
        /// Тип поля-ключа
        /// </summary>
                                                [ReadOnly(false)]
        [LocalizedDescription("DicProp_KeyCodeFieldType_Desc", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("DicCat_RepoStorageOrg", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("DicProp_KeyCodeFieldType", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        public string KeyCodeFieldType { get; set; } = null;          /* Для стандартной структуры*/


        /// <summary>
        /// Признак фильтрации записи по версии
        /// </summary>
                                                    [ReadOnly(false)]
        [LocalizedDescription("DicProp_IsFilterVers_Desc", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("DicCat_RepoStorageOrg", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("DicProp_IsFilterVers", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        public bool IsFilterVers { get; set; } = false;               /* Для стандартной структуры*/


        /// <summary>
        /// Поле - наименование объекта
        /// </summary>
                                                    [ReadOnly(false)]
        [LocalizedDescription("DicProp_DescFieldName_Desc", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("DicCat_RepoStorageOrg", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("DicProp_DescFieldName", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        public string DescFieldName { get; set; } = null;             /* Для стандартной структуры*/


        /// <summary>
        /// Поле - для сортировки (сквозная нумерация элементов справочника в заданном порядке)
        /// </summary>
                                                    [ReadOnly(false)]
        [LocalizedDescription("DicProp_SortFieldName_Desc", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("DicCat_RepoStorageOrg", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("DicProp_SortFieldName", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        public string SortFieldName { get; set; } = null;             /* Для стандартной структуры*/


        /// <summary>
        /// Источник загрузки данных
        /// </summary>
                                                    [ReadOnly(false)]
        [LocalizedDescription("DicProp_LdSrc_Desc", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("DicCat_DataLoadSources", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("DicProp_LdSrc", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [TypeConverter(typeof(MSHDicSrcLd))]
        public string LdSrc { get; set; } = null;
         
        /// <summary>
        /// Признак видимости управления файлами
        /// </summary>
                                                    [ReadOnly(false)]
        [LocalizedDescription("DicProp_IsManageFileVisible_Desc", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("DicCat_Other", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("DicProp_IsManageFileVisible", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        public bool IsManageFileVisible { get; set; } = false;        /* Для стандартной структуры*/

        /// <summary>
        /// Колонки из атрибутов справочника c web-ресурсами, значения которых необходимо обрабатывать
        /// </summary>
        [Editor(
        typeof(WebResCollectionEditor),
        typeof(System.Drawing.Design.UITypeEditor))]
                                                    [ReadOnly(false)]
        [LocalizedDescription("DicProp_WebResourcesDB_Desc", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("DicCat_DataLoadSources", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("DicProp_WebResourcesDB", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        public List<MShDicWebResourceDb> WebResourcesDB { get; set; } = new List<MShDicWebResourceDb>();

        /// <summary>
        /// Идентификатор атрибута, содержащего ссылочные ключи для поиска кодов; пустым или null - не используется
        /// </summary>
                                                    [ReadOnly(false)]
        [LocalizedDescription("DicProp_AttrIdntWithRefKey_Desc", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("DicCat_DataLoadSources", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("DicProp_AttrIdntWithRefKey", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        public string AttrIdntWithRefKey { get; set; } = null;


        /// <summary>
        /// Код соединения (источника) данных в рамках описания структуры репозитория
        /// </summary>
                                                    [ReadOnly(false)]
        [LocalizedDescription("DicProp_DicDbConnectionCode_Desc", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("DicCat_DataLoadSources", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("DicProp_DicDbConnectionCode", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        public string DicDbConnectionCode { get; set; } = null;

    }
}
#endregion
