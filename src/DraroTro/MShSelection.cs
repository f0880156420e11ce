/*
 * Computes and holds a selection of values from one dictionary: an ordered list of (value index,
 * value code) pairs named Status, built by running a list of rules. The limit method resolves the
 * dictionary into __Dic, evaluates each rule into a candidate set of value indexes, and merges it
 * into a running set by the rule's action; after the last rule it writes Status, with an optional
 * final sort, and StatusCount. Hierarchy rules go through Descendants, Ancestors and
 * AncestorsMany, which walk parent codes and share the ActiveValueIndex lookup from value code to
 * index. Most other members read Status, and several call limit first so it reflects current data.
 * The rest validates, copies, serializes or renames the definition.
 */
using ElveBex.MSHData;

using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.Linq;

namespace ElveBex.DraroTro
{
    /// <summary>
    /// Instances can be nested: rules of type SELECTION, RELATION and the hierarchy types can call
    /// limit on saved selections kept in a dictionary, and each of those has its own __Dic and
    /// ActiveValueIndex.
    /// </summary>
    [Serializable]
    public class MShSelection : MShObject
    {
        /// <summary>Количество элементов в отборе (равно переменной ниже Status.Count)</summary>
        public int StatusCount { get; set; } = 0;
        /// <summary>Список правил формирования отбора</summary>
        public List<SelectionRule> Rules { get; set; } = new List<SelectionRule>();
        /// <summary>Список отобранных значений справочника (Item1=индекс значения в справочнике Item2=код значения в справочнике)</summary>
        public List<(int index, string ValCode)> Status { get; set; } = new List<(int index, string ValCode)>();
        /// <summary>Код иерархии для финальной сортировки. Если HierCode=null - сортировка не применяется при окончательном формировании отбора</summary>
        public string HierCode { get; set; } = null;
        /// <summary>Вид финальной сортировки. -1 - сортировка не применяется при окончательном формировании отбора; 0 - по кодам значений по возрастанию; 1 - по кодам значений по убыванию; [1001-...] - по атрибутам;</summary>
        public int FinSort { get; set; } = -1;
        /// <summary>Код словаря для отбора</summary>
        [NonSerialized]
        public MShDictionary __Dic = null;
        /// <summary>Индекс активных значений словаря по коду значения</summary>
        [NonSerialized]
        private Dictionary<string, int> ActiveValueIndex = null;

        /// <summary>
        /// A null rule is replaced by a default SelectionRule, so Rules always ends up with exactly
        /// one entry. limit skips a rule whose Action or OperationType is null.
        /// </summary>
        public MShSelection(string DictCode, SelectionRule Rl) : base()
        {
            this.DicCode = DictCode;
            if (Rl != null)
                this.Rules.Add(Rl);
            else
                this.Rules.Add(new SelectionRule());
        }

        /// <summary>
        /// The display name is stored both as ObjName and as ObjFullName.
        /// </summary>
        public MShSelection(string ObjCode, string Objname, string DictCode, SelectionRule Rl) : base()
        {
            this.ObjCode = ObjCode;
            this.ObjName = Objname;
            this.ObjFullName = Objname;
            this.DicCode = DictCode;
            if (Rl != null)
                this.Rules.Add(Rl);
            else
                this.Rules.Add(new SelectionRule());
        }
        /// <summary>
        /// Rules stays empty, so a later limit call takes the no-rules branch and clears Status.
        /// </summary>
        public MShSelection(string DictCode) : base()
        {
            this.DicCode = DictCode;
        }
        /// <summary>
        /// Builds the single-rule "TO LIST" form that IsSingleListItem and IsSingleList recognise.
        /// </summary>
        public MShSelection(string DictCode, string ValCode) : base()
        {
            this.DicCode = DictCode;
            this.Rules.Add(new SelectionRule()
            {
                Action = "TO",
                OperationType = "LIST",
                Values = new List<string> { ValCode }
            });
        }
        /// <summary>
        /// Leaves Rules empty and DicCode unset. Until DicCode is assigned, limit clears Status.
        /// </summary>
        public MShSelection() : base()
        {
        }

        /// <summary>
        /// Сформировать отбор по заданнй модели
        /// </summary>
        /// <param name="FModel"></param>
        public void limit(MShFullModel FModel, bool IsClearActiveValueIndex = true, MShError FirstError = null)
        {
            // When __Dic is already set, it is reused and FModel's dictionaries are not consulted.
            // Otherwise TryGetValue fills __Dic, or sets it to null when the code is missing, and
            // the outer else clears Status.
            if (DicCode != null && (__Dic != null || FModel.Model.Dictionaries.TryGetValue(DicCode, out __Dic)))
            {
                int err = 0;
                string errmess = null;
                IEnumerable<int> val = null;
                IEnumerable<int> actval = null;
                List<int> FSt = null;
                int HierInd;
                int b;
                // Counts every rule, including rules that the loop below skips because Action or
                // OperationType is null.
                int lmtrCount = Rules != null ? Rules.Count() : 0;
                int lmtrI = 0;
                // Only the first processed rule starts from the stored Status. Each later rule
                // starts from FSt, the materialized result of the rule before it.
                bool IsActValBefore = true;
                string ActOper;
                // Holds one slot per hierarchy of the dictionary. A slot is filled only when a
                // rule needs that hierarchy, and it is refilled each time such a rule runs.
                List<(int ChildInd, string Parent, long Sort, bool HierLink)>[] hierChildrenCache = null;

                // Loads dictionary values only when they are not loaded yet, the model has a
                // version, and FModel is one of the two repositories held by Globals.ThisAddIn. A
                // non-zero code is shown to the user and stops all rule processing below.
                if (!__Dic.IsLoaded && FModel.Model.Vers != null && (Globals.ThisAddIn.RepositoryDev.Equals(FModel) || Globals.ThisAddIn.RepositoryAdmin.Equals(FModel)))
                {
                    err = __Dic.Load(FModel.Model.Vers.ValCode, out errmess);
                    if (err != 0)
                        MShMessage.MShError(err, errmess, "ERROR");
                }

                // The variable b is reused here as the hierarchy count, and later as a
                // saved-selection index in the SELECTION case.
                if (err == 0 && __Dic.HierList != null && (b = __Dic.HierList.Count()) > 0)
                {
                    hierChildrenCache = new List<(int, string, long, bool)>[b];
                    for (int hci = 0; hci < b; hci++)
                        hierChildrenCache[hci] = null;
                }

                // If the load failed, there are no rules, or the dictionary has no value list, the
                // final else clears Status.
                if (err == 0 && lmtrCount > 0 && __Dic.Values != null)
                {
                    // Dropping the cached index forces GetValIndex to rebuild it from the current
                    // __Dic.Values. Otherwise codes added, deleted or moved since the last call
                    // would resolve to stale positions.
                    if (IsClearActiveValueIndex)
                        ActiveValueIndex = null;

                    // Each rule produces val, then merges it into actval using its Action. Rules
                    // run in list order, so order changes the result: for example "TO ALL"
                    // followed by "REMOVE LIST" is not the same as the reverse.
                    foreach (SelectionRule sr in Rules)
                    {
                        if (sr.OperationType != null && sr.Action != null)
                        {
                            if (IsActValBefore)
                            {
                                if (Status != null)
                                {
                                    try
                                    {
                                        // Maps stored entries to indexes in the current dictionary
                                        // and drops the negative results of entries that no longer
                                        // exist. The query is deferred, so it is evaluated only
                                        // when a rule enumerates actval.
                                        actval = Status.Select(st => __Dic.GetDicValInd(st)).Where(w => w >= 0);
                                    }
                                    catch
                                    {
                                        // Looks up the first non-deleted value with the stored
                                        // code by linear search and ignores the stored index.
                                        actval = Status.Select(st => __Dic.Values.FindIndex(dv => dv.State != MShDicValue.DicValueState.Deleted && dv.ValCode.Equals(st.Item2))).Where(w => w >= 0);
                                    }
                                }
                                else
                                    actval = null;
                            }
                            else
                            {
                                // FSt is a List built after the previous rule, so later rules do
                                // not re-run earlier deferred queries.
                                actval = FSt;
                            }

                            // Operation and action names are matched in upper case, so "list" and
                            // "LIST" behave the same here. IsSingleListItem and the other shape
                            // checks lower down compare case-sensitively.
                            ActOper = sr.OperationType.ToUpper();
                            HierInd = -1;
                            // Short-circuit order matters: HierList is searched only for
                            // operations other than ALL, LIST, RELATION and EXPRESSION that name a
                            // hierarchy. In every other case HierInd stays -1, which the hierarchy
                            // cases below treat as "no result".
                            if (!ActOper.Equals("ALL") && !ActOper.Equals("LIST") && !ActOper.Equals("RELATION") &&
                                !ActOper.Equals("EXPRESSION") && sr.HierCode != null &&
                                (HierInd = __Dic.HierList.FindIndex(x => x.ObjCode.Equals(sr.HierCode))) >= 0)
                            {
                                // The cache lists every non-deleted value that takes part in this
                                // hierarchy, with its parent code and sort key, in dictionary
                                // order. Descendants groups it by parent code.
                                hierChildrenCache[HierInd] = new List<(int, string, long, bool)>(__Dic.Values.Count);
                                MShDicValue dv;
                                for (int i = 0; i < __Dic.Values.Count; i++)
                                {
                                    dv = __Dic.Values[i];
                                    if (dv.State != MShDicValue.DicValueState.Deleted && dv.HierLinks[HierInd].HierLink)
                                        hierChildrenCache[HierInd].Add((i, dv.HierLinks[HierInd].Parent, dv.HierLinks[HierInd].Sort, dv.HierLinks[HierInd].HierLink));
                                }
                            }

                            // Each case sets val to a sequence of dictionary indexes, or to null
                            // when the rule cannot be applied.
                            switch (ActOper)
                            {
                                case "ALL":
                                    // Every non-deleted index in dictionary order, produced
                                    // lazily.
                                    val = GetActiveValueIndexes(__Dic.Values);
                                    break;
                                case "LIST":
                                    // Keeps the order of sr.Values and skips codes that are
                                    // unknown or deleted. A code listed twice yields its index
                                    // twice.
                                    if (sr.Values != null && __Dic.Values != null)
                                        val = GetActiveValueFromList(sr.Values);
                                    else
                                        val = null;
                                    break;
                                case "HIERARCHY":
                                    // The whole hierarchy in depth-first order, starting from
                                    // values that have no active parent.
                                    if (HierInd >= 0)
                                        val = Hierarchy(hierChildrenCache[HierInd]);
                                    else
                                        val = null;
                                    break;
                                case "PARENTS":
                                    if (HierInd >= 0)
                                    {
                                        // The source indexes come from the first of three places
                                        // that is set: explicit codes in sr.Values, the saved
                                        // selection named by sr.SelCode, or else the running set
                                        // actval. Each code is looked up by a linear search over
                                        // all values.
                                        if (sr.Values != null)
                                            val = AncestorsMany(HierInd, sr.Values.Where(v => __Dic.Values.FindIndex(x => x.State != MShDicValue.DicValueState.Deleted && x.ValCode.Equals(v)) >= 0).Select(v => __Dic.Values.FindIndex(x => x.State != MShDicValue.DicValueState.Deleted && x.ValCode.Equals(v))).Where(w => w >= 0), sr.IsIcl, false, true, hierChildrenCache[HierInd]);
                                        else if (sr.SelCode != null)
                                        {
                                            // Saved selections are MShSelection objects stored on
                                            // the dictionary and found by their ObjCode.
                                            int SelInd = __Dic.SavedSelection.FindIndex(svsl => svsl.ObjCode.Equals(sr.SelCode));
                                            if (SelInd >= 0)
                                            {
                                                // The saved selection is recalculated before its
                                                // Status is read, so it reflects the current
                                                // dictionary data.
                                                __Dic.SavedSelection[SelInd].limit(FModel);
                                                val = AncestorsMany(HierInd, __Dic.SavedSelection[SelInd].Status.Select(x => x.Item1), sr.IsIcl, false, true, hierChildrenCache[HierInd]);
                                            }
                                        }
                                        else
                                            val = AncestorsMany(HierInd, actval, sr.IsIcl, false, true, hierChildrenCache[HierInd]);
                                    }
                                    else
                                        val = null;
                                    break;
                                case "ANCESTORS":
                                    if (HierInd >= 0)
                                    {
                                        // Same source order as PARENTS, but with IsParentOnly
                                        // false, so the whole ancestor chain is collected rather
                                        // than only the direct parent.
                                        if (sr.Values != null)
                                            val = AncestorsMany(HierInd, sr.Values.Where(v => __Dic.Values.FindIndex(x => x.State != MShDicValue.DicValueState.Deleted && x.ValCode.Equals(v)) >= 0).Select(v => __Dic.Values.FindIndex(x => x.State != MShDicValue.DicValueState.Deleted && x.ValCode.Equals(v))).Where(w => w >= 0), sr.IsIcl, false, false, hierChildrenCache[HierInd]);
                                        else if (sr.SelCode != null)
                                        {
                                            int SelInd = __Dic.SavedSelection.FindIndex(svsl => svsl.ObjCode.Equals(sr.SelCode));
                                            if (SelInd >= 0)
                                            {
                                                __Dic.SavedSelection[SelInd].limit(FModel);
                                                val = AncestorsMany(HierInd, __Dic.SavedSelection[SelInd].Status.Select(x => x.Item1), sr.IsIcl, false, false, hierChildrenCache[HierInd]);
                                            }
                                        }
                                        else
                                            val = AncestorsMany(HierInd, actval, sr.IsIcl, false, false, hierChildrenCache[HierInd]);
                                    }
                                    else
                                        val = null;
                                    break;
                                case "TOPANCESTORS":
                                    if (HierInd >= 0)
                                    {
                                        // IsTop true keeps only the topmost ancestor of each
                                        // chain, plus the start value when sr.IsIcl is set.
                                        if (sr.Values != null)
                                            val = AncestorsMany(HierInd, sr.Values.Where(v => __Dic.Values.FindIndex(x => x.State != MShDicValue.DicValueState.Deleted && x.ValCode.Equals(v)) >= 0).Select(v => __Dic.Values.FindIndex(x => x.State != MShDicValue.DicValueState.Deleted && x.ValCode.Equals(v))).Where(w => w >= 0), sr.IsIcl, true, false, hierChildrenCache[HierInd]);
                                        else if (sr.SelCode != null)
                                        {
                                            int SelInd = __Dic.SavedSelection.FindIndex(svsl => svsl.ObjCode.Equals(sr.SelCode));
                                            if (SelInd >= 0)
                                            {
                                                __Dic.SavedSelection[SelInd].limit(FModel);
                                                val = AncestorsMany(HierInd, __Dic.SavedSelection[SelInd].Status.Select(x => x.Item1), sr.IsIcl, true, false, hierChildrenCache[HierInd]);
                                            }
                                        }
                                        else
                                            val = AncestorsMany(HierInd, actval, sr.IsIcl, true, false, hierChildrenCache[HierInd]);
                                    }
                                    else
                                        val = null;
                                    break;
                                case "CHILDS":
                                    // CHILDS, DESCENDANTS and BOTTOMDESCENDANTS differ only in the
                                    // IsButtom and IsChildOnly flags passed to Descendants.
                                    // sr.SortAD chooses sibling order: 'A' or 'a' sorts ascending
                                    // by Sort, any other character sorts descending.
                                    if (HierInd >= 0)
                                    {
                                        /* CHILDS:
                                         * direct descendants/children only; grandchildren must not be included.
                                         */
                                        if (sr.Values != null)
                                            val = Descendants(hierChildrenCache[HierInd], sr.Values.Where(x => __Dic.Values.FindIndex(v => v.State != MShDicValue.DicValueState.Deleted && v.ValCode.Equals(x)) >= 0).Select(x => __Dic.Values.FindIndex(v => v.State != MShDicValue.DicValueState.Deleted && v.ValCode.Equals(x))).Where(w => w >= 0), sr.IsIcl, false, true, sr.SortAD);
                                        else if (sr.SelCode != null)
                                        {
                                            // The saved selection supplies the parent indexes,
                                            // recalculated first as in the ancestor cases.
                                            int SelInd = __Dic.SavedSelection.FindIndex(s => s.ObjCode.Equals(sr.SelCode));
                                            if (SelInd >= 0)
                                            {
                                                __Dic.SavedSelection[SelInd].limit(FModel);
                                                val = Descendants(hierChildrenCache[HierInd], __Dic.SavedSelection[SelInd].Status.Select(x => x.Item1), sr.IsIcl, false, true, sr.SortAD);
                                            }
                                        }
                                        else
                                            val = Descendants(hierChildrenCache[HierInd], actval, sr.IsIcl, false, true, sr.SortAD);
                                    }
                                    else
                                        val = null;
                                    break;
                                case "DESCENDANTS":
                                    if (HierInd >= 0)
                                    {
                                        /* DESCENDANTS:
                                         * full descendants, including direct children.
                                         */
                                        if (sr.Values != null)
                                            val = Descendants(hierChildrenCache[HierInd], sr.Values.Where(x => __Dic.Values.FindIndex(v => v.State != MShDicValue.DicValueState.Deleted && v.ValCode.Equals(x)) >= 0).Select(x => __Dic.Values.FindIndex(v => v.State != MShDicValue.DicValueState.Deleted && v.ValCode.Equals(x))).Where(w => w >= 0), sr.IsIcl, false, false, sr.SortAD);
                                        else if (sr.SelCode != null)
                                        {
                                            int SelInd = __Dic.SavedSelection.FindIndex(s => s.ObjCode.Equals(sr.SelCode));
                                            if (SelInd >= 0)
                                            {
                                                __Dic.SavedSelection[SelInd].limit(FModel);
                                                val = Descendants(hierChildrenCache[HierInd], __Dic.SavedSelection[SelInd].Status.Select(x => x.Item1), sr.IsIcl, false, false, sr.SortAD);
                                            }
                                        }
                                        else
                                            val = Descendants(hierChildrenCache[HierInd], actval, sr.IsIcl, false, false, sr.SortAD);
                                    }
                                    else
                                        val = null;
                                    break;
                                case "BUTTOMDESCENDANTS":
                                case "BOTTOMDESCENDANTS":
                                    if (HierInd >= 0)
                                    {
                                        /* BOTTOMDESCENDANTS:
                                         * leaf descendants only.
                                         */
                                        if (sr.Values != null)
                                            val = Descendants(hierChildrenCache[HierInd], sr.Values.Where(x => __Dic.Values.FindIndex(v => v.State != MShDicValue.DicValueState.Deleted && v.ValCode.Equals(x)) >= 0).Select(x => __Dic.Values.FindIndex(v => v.State != MShDicValue.DicValueState.Deleted && v.ValCode.Equals(x))).Where(w => w >= 0), sr.IsIcl, true, false, sr.SortAD);
                                        else if (sr.SelCode != null)
                                        {
                                            int SelInd = __Dic.SavedSelection.FindIndex(s => s.ObjCode.Equals(sr.SelCode));
                                            if (SelInd >= 0)
                                            {
                                                __Dic.SavedSelection[SelInd].limit(FModel);
                                                val = Descendants(hierChildrenCache[HierInd], __Dic.SavedSelection[SelInd].Status.Select(x => x.Item1), sr.IsIcl, true, false, sr.SortAD);
                                            }
                                        }
                                        else
                                            val = Descendants(hierChildrenCache[HierInd], actval, sr.IsIcl, true, false, sr.SortAD);
                                    }
                                    else
                                        val = null;
                                    break;
                                case "RELATION":
                                    // With explicit values, a value is selected when the string
                                    // form of its attribute at sr.ArgInd equals one of sr.Values.
                                    // Join yields one index for each matching pair, so a code
                                    // listed twice selects the value twice.
                                    if (sr.Values != null && sr.Values.Count() > 0 && __Dic.Values != null && sr.ArgInd >= 0)
                                    {
                                        if (sr.ArgInd < __Dic.AttrList.Count())
                                        {
                                            // sr.ArgInd is used as stored only when it is in range
                                            // and either no ArgCode is given or the ArgCode
                                            // matches the attribute at that position.
                                            if (sr.ArgCode == null || sr.ArgCode.Equals(__Dic.AttrList[sr.ArgInd].ObjCode))
                                                val = __Dic.Values.Where(w => w.State != MShDicValue.DicValueState.Deleted).Join(sr.Values, dv => Convert.ToString(dv.AttrVals[sr.ArgInd]), rl => rl, (dv, rl) => __Dic.Values.IndexOf(dv));
                                            else
                                            {
                                                // When the stored position and ArgCode disagree, the
                                                // attribute is looked up by code and the position
                                                // found is written back into the rule. HierInd
                                                // serves only as a temporary here.
                                                sr.ArgInd = HierInd = __Dic.AttrList.FindIndex(a => sr.ArgCode.Equals(a.ObjCode));
                                                if (HierInd >= 0)
                                                    val = __Dic.Values.Where(w => w.State != MShDicValue.DicValueState.Deleted).Join(sr.Values, dv => Convert.ToString(dv.AttrVals[sr.ArgInd]), rl => rl, (dv, rl) => __Dic.Values.IndexOf(dv));
                                                else
                                                    val = null;
                                            }
                                        }
                                        else
                                        {
                                            if (sr.ArgCode != null)
                                            {
                                                sr.ArgInd = HierInd = __Dic.AttrList.FindIndex(a => sr.ArgCode.Equals(a.ObjCode));
                                                if (HierInd >= 0)
                                                    val = __Dic.Values.Where(w => w.State != MShDicValue.DicValueState.Deleted).Join(sr.Values, dv => Convert.ToString(dv.AttrVals[sr.ArgInd]), rl => rl, (dv, rl) => __Dic.Values.IndexOf(dv));
                                                else
                                                    val = null;
                                            }
                                            else
                                                val = null;
                                        }
                                    }
                                    else if (sr.SelCode != null)
                                    {
                                        // Resolves the attribute position from ArgCode only when
                                        // no position is stored yet.
                                        if (sr.ArgInd < 0 && sr.ArgCode != null)
                                            sr.ArgInd = __Dic.AttrList.FindIndex(a => sr.ArgCode.Equals(a.ObjCode));
                                        // The relation attribute's own DicCode names the related
                                        // dictionary in which sr.SelCode is looked up.
                                        if (sr.ArgInd >= 0 && __Dic.AttrList[sr.ArgInd].DicCode != null && FModel.Model.Dictionaries.TryGetValue(__Dic.AttrList[sr.ArgInd].DicCode, out MShDictionary DicRel))
                                        {
                                            HierInd = DicRel.SavedSelection.FindIndex(svsl => svsl.ObjCode.Equals(sr.SelCode));
                                            if (HierInd >= 0)
                                            {
                                                DicRel.SavedSelection[HierInd].limit(FModel);
                                                // Selects values whose attribute string equals the
                                                // code of any value in the related saved selection.
                                                // For example, if the related selection holds codes
                                                // "X" and "Y", every value whose relation attribute
                                                // reads "X" or "Y" is selected.
                                                val = __Dic.Values.Where(w => w.State != MShDicValue.DicValueState.Deleted).Join(DicRel.SavedSelection[HierInd].Status, dv => Convert.ToString(dv.AttrVals[sr.ArgInd]), rl => DicRel.Values[rl.Item1].ValCode, (dv, rl) => __Dic.Values.IndexOf(dv));
                                            }
                                        }
                                    }
                                    else
                                        val = null;
                                    break;
                                case "EXPRESSION":
                                    // __Dic is always set at this point, so the result depends on
                                    // the value list and the expression being present.
                                    if (__Dic != null && __Dic.Values != null && sr.FltrExpression != null)
                                    {
                                        object obj = null;
                                        // The temporary selection lists every value of the
                                        // dictionary, deleted ones included, with its index. It is
                                        // the context in which the expression is initialised.
                                        MShSelection SlTemp = new MShSelection(__Dic.ObjCode);
                                        SlTemp.Status = __Dic.Values.Select((dv, index) => (index, dv.ValCode)).ToList();
                                        // FirstError is passed in so that initialisation problems
                                        // can be recorded in it.
                                        sr.FltrExpression.FilterExpressionInit(FModel, new MSHIncomeDics(FModel, new List<MShSelection> { SlTemp }, (null, null), (null, null)), FirstError, false);
                                        try
                                        {
                                            // An index is kept only when Result returns a boxed
                                            // true; null, non-boolean and false results are
                                            // dropped. ToList runs the evaluation inside the try,
                                            // so exceptions from Result are caught here.
                                            val = __Dic.Values.Select((dv, index) => (index, dv)).Where(dv2 => dv2.dv.State != MShDicValue.DicValueState.Deleted && (obj = sr.FltrExpression.Result(new int[] { dv2.index })) != null && obj is bool && (bool)obj).Select(dv3 => dv3.index).ToList();
                                        }
                                        catch(Exception ex)
                                        {
                                            // Only the first error is recorded: code 4001 and the
                                            // message are written only while FirstError has no
                                            // code yet.
                                            if (FirstError != null && FirstError.ErrCode == 0)
                                            {
                                                FirstError.ErrCode = 4001;
                                                FirstError.ErrMessage = ex.Message;
                                            }
                                            val = null;
                                        }
                                    }
                                    else
                                        val = null;
                                    break;
                                case "SELECTION":
                                    // Copies the current result of a saved selection of this
                                    // dictionary, recalculated first with FirstError passed on.
                                    if (sr.SelCode != null && (b = __Dic.SavedSelection.FindIndex(svsl => svsl.ObjCode.Equals(sr.SelCode))) >= 0)
                                    {
                                        __Dic.SavedSelection[b].limit(FModel, true, FirstError);
                                        val = __Dic.SavedSelection[b].Status.Select(s => s.Item1).ToList();
                                    }
                                    else
                                        val = null;
                                    break;
                                case "FIRST":
                                    // Takes the first QuanElements entries of the running set,
                                    // which for the first rule is the stored Status.
                                    val = actval?.Take(sr.QuanElements);
                                    break;
                                case "LAST":
                                    // Skips all but the last QuanElements entries. For 10 entries
                                    // and QuanElements 3 it skips 7; for QuanElements 15, Math.Max
                                    // turns the skip of -5 into 0 and keeps all 10.
                                    val = actval?.Skip(Math.Max(0, actval.Count() - sr.QuanElements));
                                    break;
                            }
                            // An action not listed here leaves actval unchanged.
                            switch (sr.Action.ToUpper())
                            {
                                // TO replaces the running set with this rule's result, even when
                                // that result is null.
                                case "TO":
                                    actval = val;
                                    break;
                                // ADD unions the two sets. Union also removes repeats from the
                                // existing set. When the running set is null, the rule's result is
                                // taken as it is.
                                case "ADD":
                                    if (actval != null)
                                    {
                                        if (val != null)
                                            actval = actval.Union(val);
                                    }
                                    else
                                        actval = val;
                                    break;
                                // KEEP keeps only indexes present in both sets, in running-set
                                // order. If either side is null the running set becomes null, and
                                // Status ends up empty.
                                case "KEEP":
                                    if (actval != null && val != null)
                                    {
                                        actval = actval.Intersect(val);
                                    }
                                    else
                                        actval = null;
                                    break;
                                // REMOVE drops this rule's indexes from the running set. A null
                                // result leaves the set as it was.
                                case "REMOVE":
                                    if (actval != null && val != null)
                                        actval = actval.Except(val);
                                    break;
                            }
                            // lmtrI counts rules that were actually processed, and it is compared
                            // with the total rule count.
                            lmtrI++;

                            // After the last rule the running set is written to Status. Earlier
                            // rules only refresh FSt.
                            if (lmtrI == lmtrCount)
                            {
                                // A null running set, for example from a failed lookup, gives an
                                // empty selection.
                                if (actval == null)
                                    Status.Clear();
                                else
                                {
                                    // FinSort below zero keeps the order produced by the rules.
                                    // The other codes are handled in the try below.
                                    if (FinSort < 0)
                                        Status = actval.Select(wst => (wst, __Dic.Values[wst].ValCode)).ToList();
                                    else
                                    {
                                        try
                                        {
                                            // Sort codes: 0 sorts ascending by value code, 1000
                                            // descending by value code, 1 to 999 ascending by
                                            // attribute FinSort-1, and above 1000 descending by
                                            // attribute FinSort-1001. For example, 3 sorts
                                            // ascending by attribute index 2, and 1003 sorts
                                            // descending by the same attribute.
                                            if (FinSort == 1000)
                                                Status = actval.OrderByDescending(od => __Dic.Values[od].ValCode).Select(wst => (wst, __Dic.Values[wst].ValCode)).ToList();
                                            else if (FinSort > 1000)
                                                Status = actval.OrderByDescending(od => __Dic.Values[od].AttrVals[FinSort - 1001]).Select(wst => (wst, __Dic.Values[wst].ValCode)).ToList();
                                            else if (FinSort == 0)
                                                Status = actval.OrderBy(od => __Dic.Values[od].ValCode).Select(wst => (wst, __Dic.Values[wst].ValCode)).ToList();
                                            else
                                                Status = actval.OrderBy(od => __Dic.Values[od].AttrVals[FinSort - 1]).Select(wst => (wst, __Dic.Values[wst].ValCode)).ToList();
                                        }
                                        catch
                                        {
                                            // If the sort throws, for example on an attribute
                                            // index out of range or values that cannot be
                                            // compared, the unsorted order is used.
                                            Status = actval.Select(wst => (wst, __Dic.Values[wst].ValCode)).ToList();
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // ToList evaluates the deferred chain once. The next rule then
                                // reads a fixed list instead of re-running every earlier query
                                // each time it is enumerated.
                                if (actval != null)
                                    FSt = actval.ToList();
                                else
                                    FSt = null;
                            }

                            // From here on, rules start from FSt and no longer from the stored
                            // Status.
                            IsActValBefore = false;
                        }
                    }

                    // Keeps StatusCount equal to the number of entries in Status after every run.
                    StatusCount = Status.Count();
                }
                else
                {
                    // Covers no rules, a failed load, or a dictionary without values.
                    Status.Clear();
                    StatusCount = 0;
                }
            }
            else
            {
                // Covers a missing DicCode or a dictionary code not found in FModel.
                Status.Clear();
                StatusCount = 0;
            }
        }

        /// <summary>
        /// Returns the index of the active value with the given code, or -1 when the code is null,
        /// unknown or deleted.
        /// </summary>
        private int GetValIndex(string ValCode)
        {
            int res = -1;
            // The index is built lazily and then reused until limit clears it. If __Dic is not yet
            // set, nothing is built, every lookup returns -1, and the next call tries again.
            if(ActiveValueIndex == null)
            {
                if(DicCode != null && __Dic != null)
                {
                    ActiveValueIndex = new Dictionary<string, int>(__Dic.Values.Count);
                    MShDicValue dv;
                    for (int i = 0; i < __Dic.Values.Count; i++)
                    {
                        dv = __Dic.Values[i];
                        // When several active values share a code, the first one in dictionary
                        // order wins; skipping repeats also avoids the exception Dictionary.Add
                        // throws on a duplicate key.
                        if (dv != null && dv.State != MShDicValue.DicValueState.Deleted && dv.ValCode != null && !ActiveValueIndex.ContainsKey(dv.ValCode))
                            ActiveValueIndex.Add(dv.ValCode, i);
                    }
                }
            }

            // TryGetValue sets res to 0 on failure, so res is set back to -1 explicitly.
            if (ValCode == null || ActiveValueIndex == null || !ActiveValueIndex.TryGetValue(ValCode, out res))
                res = -1;
            return res;
        }

        /// <summary>
        /// Проверка попадания в отбор вычисленного ранее
        /// </summary>
        /// <param name="FModel"></param>
        /// <param name="ind"></param>
        /// <returns></returns>
        public bool IsInSelection(MShFullModel FModel, string DVCode, bool IsLimitRefresh = true)
        {

            // With IsLimitRefresh true, Status is recalculated first. With false, only the
            // dictionary is resolved and the last computed Status is checked.
            if(IsLimitRefresh)
                limit(FModel);
            else if(DicCode != null)
            {
                if ( __Dic == null && !FModel.Model.Dictionaries.TryGetValue(DicCode, out __Dic))
                    return false;
            }
            else
                return false;

            // Matches by value code with an ordinal, case-sensitive comparison. Indexes are
            // ignored.
            return DVCode != null && Status != null && Status.Any(s => string.Equals(s.Item2, DVCode, StringComparison.Ordinal));
        }

        /// <summary>
        /// Переводит Status (список Item1=индекс значения в словаре Item2=код значения) в Dictionary<string,bool>, 
        /// т.е. возвращает список коды значений из Status, при этом качество значения игнорируется 
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, bool> StatucToDictionary()
        {
            // A null Status gives an empty dictionary rather than null.
            if (Status == null)
                return new Dictionary<string, bool>();

            // Every code maps to true. Enumerable.ToDictionary throws if the same code appears
            // twice in Status.
            return Status.ToDictionary(s => s.Item2, s => true);
        }

        /// <summary>
        /// Для каждого элемента в текущем отборе OldSl: если он содержится в DicStatus и его значение совпадает -
        /// добавлять в новый отбор NewSl, если нет - игнорировать,
        /// </summary>
        /// <param name="While"></param>
        /// <param name="GlbLim"></param>
        public void KeepStatus(MShFullModel FModel, List<(int, string)> DicStatus)
        {
            // The dictionary indexer throws KeyNotFoundException if DicCode is not in the model.
            if (__Dic == null)
                __Dic = FModel.Model.Dictionaries[DicCode];
            // Compares only value indexes. Order follows this Status, repeats are removed, and
            // codes are re-read from the dictionary. For example, Status indexes [4,2,9] kept
            // against [9,4] give [4,9].
            Status = Status.Select(s1 => s1.Item1).Intersect(DicStatus.Select(s2 => s2.Item1)).Select(s3 => (s3, __Dic.Values[s3].ValCode)).ToList();
            StatusCount = Status.Count();
        }

        /// <summary>
        /// Вспомогательная функция, выделяет активные коды значений в указанном списке словаря
        /// </summary>
        private IEnumerable<int> GetActiveValueIndexes(List<MShDicValue> values)
        {
            // Lazy iterator, so the list is read only when the caller enumerates it.
            if (values == null)
                yield break;
            for (int i = 0; i < values.Count; i++)
            {
                if (values[i].State != MShDicValue.DicValueState.Deleted)
                    yield return i;
            }
        }
        /// <summary>
        /// Turns codes into active indexes through GetValIndex, keeping list order and skipping
        /// null or unresolved codes.
        /// </summary>
        private IEnumerable<int> GetActiveValueFromList(List<string> valueCodes)
        {
            int ind = -1;
            foreach (var vc in valueCodes)
            {
                if (vc != null && (ind = GetValIndex(vc)) >= 0)
                    yield return ind;
            }
        }

        /// <summary>
        /// Возвращает все значения иерархии, начиная с верхних элементов (без родителя среди активных значений)
        /// </summary>
        private IEnumerable<int> Hierarchy(IEnumerable<(int ChildInd, string Parent, long Sort, bool HierLink)> ChildIndParentInd)
        {
            // A value counts as a top when its parent code is empty or does not resolve to an
            // active value. Tops are ordered by Sort before their subtrees are walked.
            IEnumerable<int> Tops = ChildIndParentInd.OrderBy(p => p.Sort).Where(p => string.IsNullOrEmpty(p.Parent) || GetValIndex(p.Parent) < 0).Select(p => p.ChildInd);
            // The tops are included themselves and siblings are walked in ascending Sort order.
            return Descendants(ChildIndParentInd, Tops, true, false, false, 'A');
        }

        /// <summary>
        /// Заменяет все потомком указанных родителей в соответствии с иерархией HierInd. Возвращаемый список элементов не содержит неактивных (State=2) 
        /// значений словаря
        /// </summary>
        private IEnumerable<int> Descendants(IEnumerable<(int ChildInd, string Parent, long Sort, bool HierLink)> ChildIndParentInd, IEnumerable<int> Parents, bool IsIncl, bool IsButtom, bool IsChildOnly, char SortAD)
        {
            // Iterative depth-first walk: the stack holds the child enumerators of the levels
            // above the current one, so deep hierarchies do not need recursion.
            Stack<IEnumerator<(int ChildInd, string Parent, long Sort, bool HierLink)>> _stack = new Stack<IEnumerator<(int, string, long, bool)>>();

            // Groups cache entries by parent code. A code with no children gives an empty group,
            // not an exception.
            var ChildByParent = ChildIndParentInd.ToLookup(dv => dv.Parent);
            bool ChldButtom = false;

            // Parents are walked one after another. If both a parent and its descendant are
            // listed, the descendant's subtree is produced again.
            foreach (int ParInd in Parents)
            {
                if (IsIncl)
                    yield return ParInd;

                IEnumerator<(int ChildInd, string Parent, long Sort, bool HierLink)> Chld;
                // 'A' or 'a' orders siblings by ascending Sort; any other character orders them
                // descending.
                if (SortAD.Equals('A') || SortAD.Equals('a'))
                    Chld = ChildByParent[__Dic.Values[ParInd].ValCode].OrderBy(ch => ch.Sort).GetEnumerator();
                else
                    Chld = ChildByParent[__Dic.Values[ParInd].ValCode].OrderByDescending(ch => ch.Sort).GetEnumerator();

                try
                {
                    while (true)
                    {
                        // Output is pre-order: for parent P with children A (Sort 1) and B (Sort
                        // 2), where A has child A1, the full walk with IsIncl yields P, A, A1, B.
                        ChldButtom = !Chld.MoveNext();
                        while (!ChldButtom)
                        {
                            // The child index is saved before Chld is replaced by the enumerator
                            // of that child's own children.
                            int ReturnRes = Chld.Current.ChildInd;
                            // The current enumerator is pushed so that the walk can come back to
                            // this child's next sibling after its subtree is done.
                            _stack.Push(Chld);
                            // With IsChildOnly, Chld is not replaced. The MoveNext below then
                            // advances to the next sibling, so only direct children are produced;
                            // in the example above that gives A, B.
                            if (!IsChildOnly)
                            {
                                if (SortAD.Equals('A') || SortAD.Equals('a'))
                                    Chld = ChildByParent[__Dic.Values[Chld.Current.ChildInd].ValCode].OrderBy(ch => ch.Sort).GetEnumerator();
                                else
                                    Chld = ChildByParent[__Dic.Values[Chld.Current.ChildInd].ValCode].OrderByDescending(ch => ch.Sort).GetEnumerator();
                            }

                            // When descending, ChldButtom true means the child just saved has no
                            // children of its own, which makes it a leaf.
                            ChldButtom = !Chld.MoveNext();
                            // With IsButtom, only leaves are yielded; in the example above that
                            // gives A1, B.
                            if (!IsButtom || ChldButtom)
                                yield return ReturnRes;
                        }
                        // An empty stack means the walk has come back to the level directly under
                        // the current parent.
                        if (_stack.Count == 0)
                            break;
                        Chld.Dispose();
                        // Resumes the level above, and the outer loop's MoveNext moves on to the
                        // next sibling.
                        Chld = _stack.Pop();
                    }
                }
                finally
                {
                    // The finally also runs when a consumer stops early, for example with Take or
                    // Intersect, so every enumerator still open is disposed.
                    Chld.Dispose();
                    while (_stack.Count > 0)
                        _stack.Pop().Dispose();
                }
            }
        }

        /// <summary>
        /// Возвращает родительские записи для указанных ChildsInd в соответствии с заданной иерархией
        /// </summary>
        private IEnumerable<int> Ancestors(int HierInd, int ChldInd, bool IsIncl, bool IsTop, bool IsParentOnly)
        {
            // Walks upward from ChldInd by following the parent code in hierarchy HierInd.
            int _i = 0;
            int NVals = __Dic.Values.Count;
            bool IsChld = true;
            // IsParentOnly allows two steps, the start value and its direct parent. Limiting the
            // steps to the number of values ends the walk even if parent codes form a loop.
            while (ChldInd >= 0 && (!IsParentOnly || _i < 2) && _i < NVals)
            {
                // Parent codes are resolved through GetValIndex, so only active values are found.
                string Parent = __Dic.Values[ChldInd].HierLinks[HierInd].Parent;
                int ParentInd = GetValIndex(Parent);
                // Parent is cleared when the parent is unresolved, deleted, or not linked into
                // this hierarchy. This marks the current value as a top for the IsTop test.
                if (!(ParentInd >= 0 && __Dic.Values[ParentInd].State != MShDicValue.DicValueState.Deleted) || !__Dic.Values[ParentInd].HierLinks[HierInd].HierLink)
                    Parent = null;

                if (IsChld)
                {
                    if (IsIncl)
                        yield return ChldInd;
                }
                else
                {
                    // Ancestors are yielded unless IsTop is set. With IsTop, only a value without
                    // a linked parent is yielded. For the chain C to B to A, starting at C gives B
                    // and A, or only A with IsTop.
                    if (!IsTop || string.IsNullOrEmpty(Parent))
                        yield return ChldInd;
                }

                IsChld = false;
                // The walk ends when ParentInd is -1.
                ChldInd = ParentInd;
                _i++;
            }
        }

        /// <summary>
        /// Returns null when there are no source indexes. Otherwise it collects ancestors of every
        /// source and returns them in hierarchy order by intersecting a Descendants walk with the
        /// collected set.
        /// </summary>
        private IEnumerable<int> AncestorsMany(int HierInd, IEnumerable<int> ChildsInd, bool IsIncl, bool IsTop, bool IsParentOnly, IEnumerable<(int ChildInd, string Parent, long Sort, bool HierLink)> ChildIndParentInd)
        {
            if (ChildsInd != null)
            {
                IEnumerable<int> all;
                // Parent-only mode backs PARENTS: direct parents, optionally with the source
                // values placed under them.
                if (IsParentOnly)
                {
                    // Distinct removes repeats, so a parent shared by several sources appears
                    // once.
                    var parents = ChildsInd.SelectMany(v => Ancestors(HierInd, v, false, false, true)).Distinct();
                    if (!IsIncl)
                        return parents;

                    // all holds both the sources and their direct parents. The walk from the
                    // parents is then cut down to this set, so each parent is followed by its
                    // selected children in hierarchy order.
                    all = ChildsInd.SelectMany(v => Ancestors(HierInd, v, true, false, true)).Distinct();
                    // Intersect keeps the order of the Descendants walk and drops anything not in
                    // all.
                    return Descendants(ChildIndParentInd, parents, true, false, false, 'A').Intersect(all);
                }

                // Collects each source's ancestor chain, with or without the source itself and
                // with or without the IsTop filter, removing repeats.
                all = ChildsInd.SelectMany(v => Ancestors(HierInd, v, IsIncl, IsTop, false)).Distinct();
                // The walk starts from collected values that have no active parent, so the result
                // comes out top-down.
                var tops = all.Where(p =>
                    string.IsNullOrEmpty(__Dic.Values[p].HierLinks[HierInd].Parent) ||
                    GetValIndex(__Dic.Values[p].HierLinks[HierInd].Parent) < 0);
                // Values not reachable from those tops through the cached children are dropped by
                // the Intersect.
                return Descendants(ChildIndParentInd, tops, true, false, false, 'A').Intersect(all);
            }
            else
                return null;
        }

        /// <summary>
        /// Orders SelVals in hierarchy order. Unlike Hierarchy, only values with an empty parent
        /// code count as tops here.
        /// </summary>
        private IEnumerable<int> SortHier(int HierInd, IEnumerable<(int ChildInd, string Parent, long Sort, bool HierLink)> ChildIndParentInd, IEnumerable<int> SelVals)
        {
            // A value whose parent code is set but does not resolve is not a top, so it appears
            // only if it is reached from another top.
            var tops = SelVals.Where(p => string.IsNullOrEmpty(__Dic.Values[p].HierLinks[HierInd].Parent));
            return Descendants(ChildIndParentInd, tops, true, false, false, 'A').Intersect(SelVals);
        }

        /// <summary>
        /// Returns one flag per Status entry, true when that entry's index also occurs in
        /// StatusComp and its stored code equals the dictionary's current code.
        /// </summary>
        public bool[] StatusCompare(MShFullModel FModel, List<(int, string)> StatusComp)
        {
            if (__Dic == null)
                __Dic = FModel.Model.Dictionaries[DicCode];
            // Intersect keeps the order of Status and removes repeats, so NewStatus is a
            // subsequence of Status that can be matched with a single pointer.
            var NewStatus = Status.Select(s1 => s1.Item1).Intersect(StatusComp.Select(s2 => s2.Item1)).Select(s3 => (s3, __Dic.Values[s3].ValCode)).ToList();
            int StatC = Status.Count();
            int StatCompC = NewStatus.Count();
            bool[] Res = new bool[StatC];
            int j = 0;
            // Two-pointer pass: Status indexes [5,7,9] against StatusComp [9,5] give NewStatus
            // [5,9] and flags [true,false,true].
            for (int i = 0; i < StatC; i++)
            {
                // j moves forward only on a match, so each NewStatus entry is consumed at most
                // once.
                if (j < StatCompC && (Res[i] = (Status[i].Item1 == NewStatus[j].Item1) && (Status[i].Item2 == NewStatus[j].Item2)))
                    j++;
                else
                    Res[i] = false;
            }
            return Res;
        }
        /// <summary>
        /// Получить конкретное значение вычисляемой оси среза, соответствующее элементу отбора
        /// </summary>
        /// <param name="DimFrm"></param>
        /// <param name="StatusInd"></param>
        /// <returns></returns>
        public object GetAttributeHierValue(MShDimFormula DimFrm, int StatusInd)
        {
            object Res = null;
            // Status indexes are read against DimFrm.Dic, not __Dic, so the two must describe the
            // same dictionary. StatusInd is checked only against zero, not against the length of
            // Status.
            if (DimFrm.Dic != null && StatusInd >= 0)
            {
                // Type 3 gives the 1-based position in the selection (StatusInd 0 gives 1), and
                // type 4 gives the selection size.
                if (DimFrm.DicParType == 3)
                    Res = StatusInd + 1;
                else if (DimFrm.DicParType == 4)
                    Res = Status.Count();
                else if (DimFrm.DicParType == 1 && DimFrm.AttrInd >= 0 && DimFrm.AttrInd < DimFrm.Dic.Values[Status[StatusInd].Item1].AttrVals.Count())
                {
                    // Type 1 reads the attribute value. When a related dictionary and attribute
                    // are given, that value is taken as a code in the related dictionary and
                    // replaced by that entry's attribute.
                    Res = DimFrm.Dic.Values[Status[StatusInd].Item1].AttrVals[DimFrm.AttrInd];
                    if (Res != null && DimFrm.DicRel != null && DimFrm.AttrRelationInd >= 0)
                    {
                        int RelatedInd;
                        // string.Equals(object) matches only when the attribute value is a string
                        // with the same characters. With no match, the unmapped attribute value is
                        // kept.
                        if ((RelatedInd = DimFrm.DicRel.Values.FindIndex(rdv => rdv.ValCode.Equals(Res))) >= 0)
                            Res = DimFrm.DicRel.Values[RelatedInd].AttrVals[DimFrm.AttrRelationInd];
                    }
                }
                else if (DimFrm.DicParType == 2 && DimFrm.AttrInd >= 0 && DimFrm.AttrInd < DimFrm.Dic.Values[Status[StatusInd].Item1].HierLinks.Count())
                    Res = DimFrm.Dic.Values[Status[StatusInd].Item1].HierLinks[DimFrm.AttrInd].Parent;
                else
                    Res = DimFrm.Dic.Values[Status[StatusInd].Item1].ValCode;
            }
            // Type 2 gives the parent code in hierarchy AttrInd. Any other type, or a type 1 or 2
            // index out of range, falls back to the value code.
            return Res;
        }
        /// <summary>
        /// Same type codes as the overload above, but reads from __Dic and does not check AttrInd
        /// against the attribute or hierarchy counts.
        /// </summary>
        public object GetAttributeHierValue(int DicParType, int AttrInd, int StatusInd)
        {
            object Res = null;
            // Returns null until __Dic has been set, for example by limit.
            if (__Dic != null && StatusInd >= 0)
            {
                if (DicParType == 3)
                    Res = StatusInd + 1;
                else if (DicParType == 4)
                    Res = Status.Count();
                else if (DicParType == 1 && AttrInd >= 0)
                {
                    // An AttrInd beyond the value's attributes throws here.
                    Res = __Dic.Values[Status[StatusInd].Item1].AttrVals[AttrInd];
                }
                else if (DicParType == 2 && AttrInd >= 0)
                    Res = __Dic.Values[Status[StatusInd].Item1].HierLinks[AttrInd].Parent;
                else
                    Res = __Dic.Values[Status[StatusInd].Item1].ValCode;
            }
            return Res;
        }
        /// <summary>
        /// В соответствии с типом отбора выполняет преобразование сохраненного отбора в отбора для словаря
        /// </summary>
        /// <returns></returns>
        public MShSelection RefSavedSelection()
        {
            // Если в качестве отбора сохраненный отбор
            if (ObjCode != null && !ObjCode.Equals("ALL"))
            {
                // A selection whose ObjCode names a saved selection is replaced by a new selection
                // with one rule, "TO SELECTION", that points to it by code. The new object has no
                // ObjCode of its own.
                return new MShSelection(DicCode, new SelectionRule() { Action = "TO", OperationType = "SELECTION", SelCode = ObjCode });
            }
            // An unset ObjCode, or "ALL", returns the same instance.
            return this;
        }

        /// <summary>
        /// Возвращает признак, что отбор представляет собой один отобранный элемент, указанный DicValueCode
        /// </summary>
        /// <param name="DicValueCode"></param>
        /// <returns></returns>
        public bool IsSingleListItem(string DicValueCode)
        {
            // Case-sensitive check of the single-rule shape built by the two-argument constructor.
            return Rules.Count == 1 && Rules[0].Action.Equals("TO") && Rules[0].OperationType.Equals("LIST") && Rules[0].Values.Count == 1 && Rules[0].Values[0].Equals(DicValueCode);
        }

        public bool IsSelectionAll()
        {
            // True only for one "TO ALL" rule, compared case-sensitively; any other rule shape
            // returns false, even one that ends up selecting every value.
            return Rules.Count == 1 && Rules[0].Action.Equals("TO") && Rules[0].OperationType.Equals("ALL");
        }

        public string CheckSavedSelection(MShFullModel FModel)
        {
            var SelDic = FModel.Model.Dictionaries[DicCode];
            // Returns the referenced saved-selection code only for a single "TO SELECTION" rule
            // whose target exists in the dictionary. The dictionary indexer throws if DicCode is
            // unknown.
            if (Rules.Count == 1 && Rules[0].Action.Equals("TO") && Rules[0].OperationType.Equals("SELECTION") && SelDic.SavedSelection.FindIndex(sl => sl.ObjCode.Equals(Rules[0].SelCode)) >= 0)
                return Rules[0].SelCode;
            return null;
        }
        /// <summary>
        /// Возвращает количество значений в отборе
        /// </summary>
        public int Count(MShFullModel FModel)
        {
            // Recalculates before counting. The parameterless overload returns the count of the
            // last computed Status.
            limit(FModel);
            return Count();
        }
        /// <summary>
        /// Counts Status as it stands, without calling limit.
        /// </summary>
        public int Count()
        {
            return Status.Count();
        }

        /// <summary>
        /// Проверка определения сохраненного отбора.
        /// Ошибки пользователя/данных возвращаются в ErrMessage без исключений.
        /// </summary>
        public bool ValidateSavedSelectionDefinition(out string ErrMessage)
        {
            // Checks stop at the first problem, and its text goes to ErrMessage.
            ErrMessage = null;
            // Either FormulaIdent or ObjCode is enough to identify the saved selection.
            if (string.IsNullOrWhiteSpace(FormulaIdent) && string.IsNullOrWhiteSpace(ObjCode))
            {
                ErrMessage = "Не задан идентификатор сохраненного отбора.";
                return false;
            }
            if (string.IsNullOrWhiteSpace(ObjName))
            {
                ErrMessage = "Не задано наименование сохраненного отбора.";
                return false;
            }
            if (string.IsNullOrWhiteSpace(DicCode))
            {
                ErrMessage = "Не задан справочник сохраненного отбора.";
                return false;
            }
            if (Rules == null || Rules.Count == 0)
            {
                ErrMessage = "Сохраненный отбор должен содержать хотя бы одно правило.";
                return false;
            }

            // Rules are numbered from 1 in messages, so the first rule is reported as "Правило 1".
            for (int i = 0; i < Rules.Count; i++)
            {
                SelectionRule rule = Rules[i];
                string rulePrefix = "Правило " + Convert.ToString(i + 1) + ": ";
                if (rule == null)
                {
                    ErrMessage = rulePrefix + "правило не задано.";
                    return false;
                }
                // Action and operation names are checked case-insensitively against the fixed
                // lists in MSHFixesValues.
                if (string.IsNullOrWhiteSpace(rule.Action) || MSHFixesValues.ActionList.FindIndex(action => string.Equals(action.ObjCode, rule.Action, StringComparison.OrdinalIgnoreCase)) < 0)
                {
                    ErrMessage = rulePrefix + "задано неизвестное действие '" + (rule.Action ?? string.Empty) + "'.";
                    return false;
                }
                if (string.IsNullOrWhiteSpace(rule.OperationType) || MSHFixesValues.RTypeList.FindIndex(operation => string.Equals(operation.ObjCode, rule.OperationType, StringComparison.OrdinalIgnoreCase)) < 0)
                {
                    ErrMessage = rulePrefix + "задан неизвестный тип правила '" + (rule.OperationType ?? string.Empty) + "'.";
                    return false;
                }

                // The checks below are per operation and mirror the inputs that limit reads for
                // each operation.
                string operation = rule.OperationType.ToUpperInvariant();
                // An empty Values list is allowed and gives an empty selection; only null is
                // rejected.
                if (operation == "LIST" && rule.Values == null)
                {
                    ErrMessage = rulePrefix + "для правила LIST не задан список Values. Для пустого отбора передайте пустой список.";
                    return false;
                }
                // Both spellings of the bottom-descendants operation require a hierarchy code.
                if ((operation == "HIERARCHY" || operation == "PARENTS" || operation == "CHILDS" || operation == "ANCESTORS" ||
                    operation == "DESCENDANTS" || operation == "TOPANCESTORS" || operation == "BUTTOMDESCENDANTS" || operation == "BOTTOMDESCENDANTS") &&
                    string.IsNullOrWhiteSpace(rule.HierCode))
                {
                    ErrMessage = rulePrefix + "для иерархического правила не задан HierCode.";
                    return false;
                }
                if (operation == "SELECTION" && string.IsNullOrWhiteSpace(rule.SelCode))
                {
                    ErrMessage = rulePrefix + "для правила SELECTION не задан SelCode.";
                    return false;
                }
                // RELATION needs an attribute, by code or by position, and a source, either values
                // or a saved selection of the related dictionary.
                if (operation == "RELATION")
                {
                    if (rule.ArgInd < 0 && string.IsNullOrWhiteSpace(rule.ArgCode))
                    {
                        ErrMessage = rulePrefix + "для правила RELATION не задан атрибут связи ArgCode/ArgInd.";
                        return false;
                    }
                    if (rule.Values == null && string.IsNullOrWhiteSpace(rule.SelCode))
                    {
                        ErrMessage = rulePrefix + "для правила RELATION не заданы Values или SelCode связанного справочника.";
                        return false;
                    }
                }
                // FIRST and LAST require a positive count.
                if ((operation == "FIRST" || operation == "LAST") && rule.QuanElements <= 0)
                {
                    ErrMessage = rulePrefix + "QuanElements должен быть больше нуля.";
                    return false;
                }
                if (operation == "EXPRESSION")
                {
                    if (rule.FltrExpression == null)
                    {
                        ErrMessage = rulePrefix + "не задано выражение FltrExpression.";
                        return false;
                    }
                    string exprErr;
                    // The expression's own check supplies the message, which is given the rule
                    // prefix.
                    if (!rule.FltrExpression.ValidateSelectionExpression(true, out exprErr))
                    {
                        ErrMessage = rulePrefix + exprErr;
                        return false;
                    }
                }
            }

            // The checks cover only the definition; DicCode and rule codes are not looked up in
            // any model.
            return true;
        }
        public MShSelection Clone()
        {
            // The constructor sets DicCode, and Copy then overwrites the fields it handles.
            MShSelection sl = new MShSelection(DicCode);
            this.Copy(sl);
            return sl;
        }
        public void Copy(MShSelection Dest)
        {
            // Copies the base object's fields first.
            ObjCopy(Dest);
            // The dictionary object is shared, not copied. ActiveValueIndex is not copied, so the
            // copy builds its own index when it needs one.
            Dest.__Dic = __Dic;

            // Each rule is cloned, so the copy's rules can be changed without touching the
            // source's rules.
            if (Rules != null)
                Dest.Rules = Rules.Select(x => x.Clone()).ToList();
            else
                Dest.Rules = null;

            // Builds a new list, so adding to or removing from either Status leaves the other
            // alone.
            if (Status != null)
                Dest.Status = Status.Select(x => (x.Item1, x.Item2)).ToList();
            else
                Dest.Status = null;

            Dest.StatusCount = this.StatusCount;
            Dest.HierCode = this.HierCode;
            Dest.FinSort = this.FinSort;
            Dest.FormulaIdent = FormulaIdent;
        }

        public string ToJson()
        {
            string res = null;
            try
            {
                // Uses Json.NET with default settings on the whole object.
                res = JsonConvert.SerializeObject(this);
            }
            catch 
            {
            }
            // Returns null when serialization throws.
            return res;
        }

        public bool ChangeCodes(Dictionary<string, string> GnMp, Dictionary<string, string> MeasMp)
        {
            bool res = false;
            string NewValue;
            // GnMp renames dictionary and hierarchy codes; MeasMp renames value codes of the
            // measures dictionary. The result is true when anything changed.
            if (DicCode != null && GnMp.TryGetValue(DicCode, out NewValue))
            {
                DicCode = NewValue;
                res = true;
            }
            if (HierCode != null && GnMp.TryGetValue(HierCode, out NewValue))
            {
                HierCode = NewValue;
                res = true;
            }
            // Every rule is visited, and any rule that changes sets the result to true.
            foreach (SelectionRule sr in Rules)
                res |= sr.ChangeCodes(GnMp, MeasMp);
            // Compares DicCode after the remapping above, so a selection renamed into the measures
            // dictionary code also has its Status codes remapped.
            if (DicCode.Equals(Properties.Settings.Default.MeasuresCode) && Status != null)
            {
                for (int sti = 0; sti < Status.Count(); sti++)
                    if (!String.IsNullOrEmpty(Status[sti].Item2) && MeasMp.TryGetValue(Status[sti].Item2, out NewValue))
                    {
                        // Only the code part is replaced; the index part stays as it was.
                        Status[sti] = (Status[sti].Item1, NewValue);
                        res = true;
                    }
            }

            return res;
        }

        public void SetMeasAreaSelection(string AreaCode)
        {
            // Retargets the selection to the measures dictionary named in application settings and
            // replaces all rules. Status is not recalculated until limit runs.
            DicCode = Properties.Settings.Default.MeasuresCode;
            Rules.Clear();
            // One "TO EXPRESSION" rule: an EQ comparison of the attribute referenced as
            // MEASURES_AreaCode in the measures dictionary with AreaCode passed as a NUMBER
            // constant.
            Rules.Add(new SelectionRule()
            {
                Action = "TO",
                OperationType = "EXPRESSION",
                FltrExpression = new MShFilterExpression()
                {
                    ExprType = 0,
                    OperationID = "EQ",
                    ExprArg = new List<MShFilterExpression>()
                    {
                        new MShFilterExpression()
                        {
                            ExprType = 2,
                            DicCode = Properties.Settings.Default.MeasuresCode,
                            DimValParInd = 1002,
                            AttrHierCode = "MEASURES_AreaCode"
                        },
                        new MShFilterExpression()
                        {
                            ExprType = 1,
                            ValType = "NUMBER",
                            Value = AreaCode
                        }
                    }
                }
            });
        }
        /// <summary>
        /// Получить технические данные отбора, перечисленные в списке. Возвращается массив значений
        /// </summary>
        /// <param name="Context"></param>
        /// <param name="Parameters"></param>
        public string[] GetSelectionData(MShFullModel FModel, List<string> Parameters)
        {
            string[] res = null;
            // A null or empty parameter list returns null.
            if (Parameters != null && Parameters.Count > 0)
            {
                try
                {
                    // Throws, and so returns null, when DicCode is not in the model.
                    MShDictionary Dic = FModel.Model.Dictionaries[DicCode];
                    // Recalculates the selection so Quantity and First3Values reflect current
                    // data.
                    this.limit(FModel);
                    MShObjectAttributeHierarchy Hier = null;
                    int Hierind;
                    // The optional hierarchy comes from this selection's HierCode. It is null when
                    // that code is unset or not found.
                    if (HierCode != null && (Hierind = Dic.HierList.FindIndex(h => HierCode.Equals(h.ObjCode))) >= 0)
                        Hier = Dic.HierList[Hierind];

                    // One output slot per requested name, in request order. Unknown names leave
                    // their slot null.
                    res = new string[Parameters.Count()];
                    for(int i = 0; i < Parameters.Count(); i++)
                        switch (Parameters[i])
                        {
                            case "DictionaryCode":
                                res[i] = this.DicCode;
                                break;
                            case "DictionaryIdentificator":
                                res[i] = Dic.FormulaIdent;
                                break;
                            case "DictionaryName":
                                res[i] = Dic.ObjName;
                                break;
                            case "SelectionName":
                                res[i] = ObjName;
                                break;
                            case "Quantity":
                                res[i] = Convert.ToString(Status.Count);
                                break;
                            case "HierarchyIdentificator":
                                res[i] = Hier == null ? null : Hier.FormulaIdent;
                                break;
                            case "HierarchyName":
                                res[i] = Hier == null ? null : Hier.ObjName;
                                break;
                            case "First3Values":
                                {
                                    // Joins the names of the first three values, with "..."
                                    // appended when there are more: five values give "a, b, c...".
                                    res[i] = String.Join(", ",Status.Take(3).Select(s => Dic.Values[s.Item1].ValName).ToList())+(Status.Count>3?"...":null);
                                }break;
                        }

                }
                catch 
                {
                }
            }
            // If anything throws after the array is created, the slots filled so far are returned.
            return res;
        }
        /// <summary>
        /// Получить список значений словаря, представленных в отборе
        /// </summary>
        /// <param name="FModel"></param>
        /// <returns></returns>
        public List<MShDicValue> GetSelectedValues(MShFullModel FModel)
        {
            // The dictionary indexer throws if DicCode is unknown.
            MShDictionary Dic = FModel.Model.Dictionaries[DicCode];
            this.limit(FModel);
            // Returns the dictionary's value objects in Status order.
            return Status.Select(st => Dic.Values[st.Item1]).ToList();
        }

        public MShSelection RulesToList(MShFullModel FModel)
        {
            limit(FModel);
            // Turns the current result into one "TO LIST" rule of value codes. HierCode and
            // FinSort are not carried over, so the new selection keeps the current order only
            // because its FinSort stays -1.
            return new MShSelection(DicCode, new SelectionRule() { Action = "TO", OperationType="LIST", Values = Status.Select(s => s.Item2).ToList() });
        }

        public bool IsSingleList()
        {
            // True for any single "TO LIST" rule, whatever its values, compared case-sensitively.
            return Rules.Count == 1 && Rules[0].Action.Equals("TO") && Rules[0].OperationType.Equals("LIST");
        }
    }
}
