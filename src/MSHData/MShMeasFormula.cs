/*
 * Turns a measure's text formula into one Excel formula string per cell of a data area.
 * FormulaInit splits the formula on operator, bracket and quote characters and recognises
 * measures, dictionaries, versions, areas and HIERARCHY/RANGE aggregates. The result is an ordered
 * list of text slices (tokens), each either copied as is or pointing into a list of parsed
 * objects. It then turns Selections into per-axis filters. FillFormulas walks the header entries
 * for this measure that pass those filters, and GetResFormula joins literal slices with the
 * addresses and formulas the parsed objects produce. Copy, Clone and ChangeCodes duplicate the
 * definition or remap its codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Microsoft.Office.Interop.Excel;

using ElveBex.DraroTro;

namespace ElveBex.MSHData
{
    /// <summary>
    /// The public properties hold the formula definition; they are kept by serialization and by
    /// Copy. The NonSerialized fields below are parse state for a single MShArea: FormulaInit
    /// builds them and FillFormulas reads them, so a deserialized instance has none of them until
    /// FormulaInit runs.
    /// </summary>
    [Serializable]
    public class MShMeasFormula: MSHFormulasParser
    {
        // поля, которые заполняются при парсинге

        // Показателя
        public string MeasCode { get; set; } = null;
        // Формула
        public string Formula { get; set; } = null;
        // Если размещается в ExtHeader
        public int iExtHeader { get; set; } = -1;
        // Комментарии к формуле
        public string Comments { get; set; } = null;
        // Селекшен, если он присутствует
        public List<MShSelection> Selections { get; set; } = null;
        // Сканированные переменные в формуле и их типы
        public Dictionary<string, bool> IsAggregate { get; set; } = null;

        // Ключ сессии из DraroTro.MShSession - процесс, в котором находишься
        [System.NonSerialized]
        public long SessionUniqueKey = -1; // -1 - необходимо для рассчетов текущего листа на котором нарисован (MShArea)
        // Область данных согласно распарсенной формуле - MShArea - 
        [System.NonSerialized]
        MShArea FrmlArea = null;
        // Все входные справочники
        [System.NonSerialized]
        MSHIncomeDics IncomeDics = null;

        // Разобранная на токены (не согласованные с типом) формула
        [System.NonSerialized]
        List<string> tokens = new List<string>(); // токены в более удобном к разбору формате. Токены с -1 - неизмененные части формулы
        /// <summary>
        /// tokens and tokens_action are parallel lists. Entry k of tokens is a verbatim slice of
        /// Formula. tokens_action[k] is -1 when the slice is copied unchanged, or else an index
        /// into Formulas whose object replaces the slice. In Formulas the action code picks the
        /// object type: 1 is MShMeasDims, 2 is MShAggrFormula, 3 is MShDimFormula and 4 is
        /// MShAreaDims. GetResFormula dispatches on that code.
        /// </summary>
        [System.NonSerialized]
        List<int> tokens_action = new List<int>(); // (токен, порядок. если В данном месте нет специального токена, то -1) в порядке обработки - для функций с агрегированием по нескольким размерностям
        // Разобранная в формулу формула
        [System.NonSerialized]
        List<(int action, object formula)> Formulas = new List<(int, object)>();
        /// <summary>
        /// N_Tokens caches tokens.Count once a parse finishes; GetResFormula and FillFormulas read
        /// it rather than the list itself.
        /// </summary>
        [System.NonSerialized]
        int N_Tokens;

        // Индексы измерений показателей, по которым необходима проверкака выбранности только одного элемента
        [System.NonSerialized]
        List<int> CheckDimIndX = null;
        /// <summary>
        /// CheckDimIndX/Y and CheckSelsX/Y are parallel per axis. Entry i says which of the five
        /// slots of a header tuple to read, and the bool array in CheckSels at i is indexed by the
        /// element index found in that slot. The index lists are null when there are no Selections
        /// or the axis has no dictionaries.
        /// </summary>
        [System.NonSerialized]
        List<int> CheckDimIndY = null;
        // Индексы значений, которые необходимо проверить
        [System.NonSerialized]
        List<bool[]> CheckSelsX = null;
        /// <summary>
        /// The bool arrays come from StatusCompare on the axis dictionary's Selection. A false
        /// entry removes every cell on that header entry. When Selections is null these lists are
        /// not reset, but FillFormulas bounds its loops by the CheckDimInd counts, so leftover
        /// arrays are not read.
        /// </summary>
        [System.NonSerialized]
        List<bool[]> CheckSelsY = null;
        /// <summary>
        /// Starts as true in FormulaInit_Selections and is ANDed with the sheet and workbook
        /// selection tests. When false, FillFormulas writes no cell for this formula.
        /// </summary>
        [System.NonSerialized]
        bool IsShtWrkBkApply = true;

        // Конструкторы
        public MShMeasFormula(string MeasCode)
        {
            // Only the measure code is set; Formula, Selections and the other fields keep their
            // defaults, and no parsing happens until FormulaInit.
            this.MeasCode = MeasCode;
        }
        /// <summary>
        /// Used by Clone, which fills every field through Copy.
        /// </summary>
        public MShMeasFormula()
        {
        }

        // Парсится и раскладывается в сегменты
        public int FormulaInit(MShArea FrmlArea, out string ErrMessage)
        {
            // The area is stored first because the parser, FormulaInit_Selections and FillFormulas
            // all read it. Each call replaces the area and IncomeDics, so an instance holds parse
            // state for one area at a time.
            this.FrmlArea = FrmlArea;
            // IncomeDics bundles the model, the area's incoming selections and its workbook and
            // sheet dictionary pairs. It is passed to every MShMeasDims, MShDimFormula and
            // MShAreaDims created while parsing.
            IncomeDics = new MSHIncomeDics(FrmlArea.FModel, FrmlArea.GetIncomeSelections(), FrmlArea.WrkBkDic, FrmlArea.ShtDic);

            // Returns 0 or an error code with ErrMessage set; on an error, the filter fields keep
            // whatever values they had before.
            int iError = FormulaInit_Formula(out ErrMessage);

            // Filters are rebuilt only after an error-free parse.
            if (iError == 0)
                FormulaInit_Selections();

            return iError;
        }
        // Распарсивается и заполниется раунжирование
        private int FormulaInit_Formula(out string ErrMessage)
        {
            // Fills tokens, tokens_action and Formulas from Formula in one left-to-right pass. It
            // returns 0 on success, or an error code with ErrMessage set. On an error the lists
            // keep whatever was built before the failing word.
            MShDicValue ndicval;
            int c;
            string ss;

            int _e = 0; // Выходная ошибка
            ErrMessage = null; // выходная строка ошибки

            // The three lists are cleared together so that tokens_action indexes stay aligned with
            // Formulas across repeated calls.
            tokens.Clear();
            tokens_action.Clear();
            Formulas.Clear();

            // A null or blank formula skips parsing, leaving zero tokens and N_Tokens at 0;
            // GetResFormula then yields an empty string.
            if (Formula != null && !Formula.Trim().Equals(""))
            {
                // Each of these characters ends a word. Split drops them, so the character after a
                // word (a brace, quote or operator) is later read back from fch by position.
                char[] cch = {'+', '-', '*', '/', '^', '=', '<', '>', '(', ')', '{', '}', '"', '\'', ',', ':', '\n'};
                char[] fch = Formula.ToCharArray();
                string[] fch_str = Formula.Split(cch);

                int lfch = fch_str.Count(); // разбиение формулы по разделям-токенам (char[] cch) - формул, которая уже распарсена по кавычкам - имена, функции и пр.
                int a; 
                int limsts = fch.Count(); // Вся длина формулы
                MShError Err = new MShError();

                (int, int)[] order_lfch = new (int, int)[lfch]; // границы разделителей в формуле (с точки зрения функции .split)

                int tpos = 0; // текущая позиция в формуле
                // Each piece starts one character after the previous piece ends, because exactly
                // one delimiter separated them. For "=A*2" the pieces "", "A" and "2" get the
                // ranges (0,0), (1,2) and (3,4). Item2 is the index of the delimiter that follows
                // the piece, so fch[Item2] is that delimiter, and only the last piece has Item2
                // equal to the formula length.
                for (int i = 0; i < lfch; i++) // составление границ массивов. +1 - символ-разделитель которые есть в питоновский split
                {
                    a = fch_str[i].Count();
                    (int, int) ppos = (tpos, tpos + a);
                    order_lfch[i] = ppos;
                    tpos = tpos + a + 1;
                }

                // zeroscan is the start index of literal text not yet emitted as a token, or -1
                // when none is pending. ddatlen counts parsed objects and becomes the next
                // tokens_action value. dldim_el is the length of the current recognised token.
                int zeroscan = -1;
                int dldim_el = 0;
                int ddatlen = 0;
                // TokenScan stays true while the word's following delimiter is still unread. It
                // becomes false once a brace block after the word has been consumed, which also
                // skips the quote check below.
                bool TokenScan;
                bool est;
                
                int ii;
                int aa, ao, a1, ay1;
                List<List<string>> oss;
                string s5, s1;
                char cc;
                string nickname;

                // ii is also advanced inside the loop, by GetStatement through ref and by the
                // quote scan, so one pass can consume several pieces. aa keeps the index of the
                // word that began the token.
                for (ii = 0; ii < lfch && _e == 0; ii++) // разбор на токены. Вообще, причуды заполнения формулы должны происходить главным образом на ВВОДЕ данных, а не при попытке крутить формулы
                {
                    aa = ii;
                    TokenScan = true; // Отметка о просканированности слова как формулы

                    if (order_lfch[ii].Item2 - order_lfch[ii].Item1 > 0) // Если проверять пустые строки, то будут проблемы при РАЗБОРе формул "1;2" и т.п.
                    {
                        // Err is shared by every constructor in the switch and is reset for each
                        // word. Empty pieces (a leading delimiter, or two in a row) skip
                        // recognition but still go through the delimiter and quote handling below.
                        Err.ErrCode = 0; bool IsToken = false;
                        // Keywords are matched after trimming and upper-casing, in English or
                        // Russian. Other words reach the default branch, which tries measures,
                        // then VERSIONS, then dictionaries, then areas, so a measure name takes
                        // precedence over the rest.
                        switch (fch_str[ii].Trim().ToUpper())
                        {
                            case "HIERARCHY":
                            case "ИЕРАРХИЯ":
                                List<MShMeasDims> atom_grs = new List<MShMeasDims>();
                                MShAggrFormula aggrFrml;

                                // Parameters are present only when the very next character after
                                // the word is '{', with nothing in between. Without them, the
                                // formula's own measure is aggregated over its own dimensions with
                                // SUM.
                                if (!(order_lfch[ii].Item2 < limsts && fch[order_lfch[ii].Item2] == '{'))
                                {
                                    // Без параметров - суммирование показателя по иерархиям
                                    atom_grs.Add(new MShMeasDims(FrmlArea, MeasCode, FrmlArea, IncomeDics, Err));
                                    if (Err.ErrCode != 0)
                                    {
                                        ErrMessage = Err.ErrMessage;
                                        return Err.ErrCode;
                                    }

                                    // A mode 1 MShAggrFormula is the hierarchy aggregation;
                                    // FormulaInit_AggrHierarchies then attaches each axis
                                    // dictionary flagged in IsAggregate. TokenScan stays true
                                    // here, so the character after the word is still handled as
                                    // ordinary text.
                                    aggrFrml = new MShAggrFormula(FrmlArea, atom_grs, 1, "SUM");
                                    Formulas.Add((2, aggrFrml));
                                    if (Err.ErrCode != 0)
                                    {
                                        ErrMessage = Err.ErrMessage;
                                        return Err.ErrCode;
                                    }

                                    FormulaInit_AggrHierarchies(aggrFrml);
                                }
                                else
                                {
                                    // GetStatement returns the text inside the braces and can move
                                    // ii through ref. A null result counts as an error only when
                                    // Err carries a code.
                                    if ((ss = GetStatement(order_lfch, fch, '{', '}', false, ref ii, lfch, limsts, Err)) == null && Err.ErrCode != 0)
                                    {
                                        ErrMessage = Err.ErrMessage;
                                        return Err.ErrCode;
                                    }
                                    // Arguments come back as a list of argument lists, each
                                    // holding the elements of one argument; a parse failure or no
                                    // arguments at all gives 5008.
                                    if ((_e = GetArguments(ss.Trim(), out oss, out ErrMessage)) != 0 || oss.Count() == 0)
                                    {
                                        ErrMessage = "Не верные аргументы";
                                        return 5008;
                                    }

                                    // With one argument whose first element names a function, for
                                    // example {MAX}, that function is used and oss is set to null
                                    // so the measure's own dimensions apply. Otherwise s1 stays
                                    // null, the argument is read as a dimension specification and
                                    // SUM is used. Three or more arguments give 5008.
                                    if (oss.Count() == 1)
                                    {
                                        if (oss[0][0].ToUpper().Equals("SUM") || oss[0][0].ToUpper().Equals("AVERAGE") || oss[0][0].ToUpper().Equals("MAX") || oss[0][0].ToUpper().Equals("MIN") || oss[0][0].ToUpper().Equals("COUNT"))
                                        {
                                            s1 = oss[0][0];
                                            oss = null;
                                        }
                                        else
                                            s1 = null;
                                    }
                                    else if (oss.Count() == 2)
                                    {
                                        // With two arguments, the first must be one of the five
                                        // function names, otherwise 5016.
                                        if (oss[0][0].ToUpper().Equals("SUM") || oss[0][0].ToUpper().Equals("AVERAGE") || oss[0][0].ToUpper().Equals("MAX") || oss[0][0].ToUpper().Equals("MIN") || oss[0][0].ToUpper().Equals("COUNT"))
                                            s1 = oss[0][0];
                                        else
                                        {
                                            ErrMessage = "Агрегированными функциями могут быть только SUM, AVERAGE, MAX и MIN";
                                            return 5016;
                                        }
                                        // Removing the function leaves the dimension argument
                                        // alone in oss for MeasDimsSet.
                                        oss.RemoveAt(0);
                                    }
                                    else
                                    {
                                        ErrMessage = "Не верные аргументы";
                                        return 5008;
                                    }

                                    // A null oss means the formula's own measure with the area's
                                    // dimensions; otherwise MeasDimsSet builds the dimensions from
                                    // the remaining argument.
                                    if (oss == null)
                                        atom_grs.Add(new MShMeasDims(FrmlArea, MeasCode, FrmlArea, IncomeDics, Err));
                                    else
                                    {
                                        MShMeasDims measDims = new MShMeasDims();
                                        atom_grs.Add(measDims);
                                        measDims.MeasDimsSet(FrmlArea, MeasCode, FrmlArea, true, oss, IncomeDics, Err, null);
                                    }
                                    if (Err.ErrCode != 0)
                                    {
                                        ErrMessage = Err.ErrMessage;
                                        return Err.ErrCode;
                                    }

                                    // The function taken from the arguments is passed as written,
                                    // or SUM when none was given.
                                    aggrFrml = new MShAggrFormula(FrmlArea, atom_grs, 1, s1 == null ? "SUM" : s1);
                                    Formulas.Add((2, aggrFrml));
                                    if (Err.ErrCode != 0)
                                    {
                                        ErrMessage = Err.ErrMessage;
                                        return Err.ErrCode;
                                    }

                                    FormulaInit_AggrHierarchies(aggrFrml);

                                    // The brace block was consumed, so the token text runs through
                                    // the closing brace (see dldim_el below).
                                    TokenScan = false;
                                }

                                IsToken = true;
                                break;

                            case "RANGE":
                            case "ДИАПАЗОН":
                                // RANGE has no form without parameters, unlike HIERARCHY.
                                if (!(order_lfch[ii].Item2 < limsts && fch[order_lfch[ii].Item2] == '{'))
                                {
                                    ErrMessage = "У операторов RANGE/ДИАПАЗОН должны быть параметры";
                                    return 5017;
                                }

                                // ao is the piece two past RANGE. In RANGE{SUM,M{x},D{y}} piece
                                // ii+1 is SUM and piece ii+2 is M, so, when the function argument
                                // is a single word, ao lets GetStatement read M's own brace block
                                // again from the formula text later.
                                ao = ii + 2;
                                if ((ss = GetStatement(order_lfch, fch, '{', '}', false, ref ii, lfch, limsts, Err)) == null && Err.ErrCode != 0)
                                {
                                    ErrMessage = Err.ErrMessage;
                                    return Err.ErrCode;
                                }
                                // A parse failure returns GetArguments' own code and message,
                                // unlike HIERARCHY, which maps it to 5008.
                                if ((_e = GetArguments(ss.Trim(), out oss, out ErrMessage)) != 0)
                                    return _e;

                                // Arguments are positional: targ 0 is the function, 1 the measure,
                                // 2 the dictionary with its members, and any further ones are
                                // options. The function argument must be a single element among
                                // SUM, AVERAGE, MAX, MIN and COUNT, otherwise 5019.
                                int alrg_arg = oss.Count();
                                int targ = 0;

                                if (targ >= alrg_arg || !(oss[targ].Count() == 1 && (oss[targ][0].ToUpper().Equals("SUM") || oss[targ][0].ToUpper().Equals("AVERAGE") || oss[targ][0].ToUpper().Equals("MAX") || oss[targ][0].ToUpper().Equals("MIN") || oss[targ][0].ToUpper().Equals("COUNT"))))
                                {
                                    ErrMessage = "Агрегированными функциями должны быть только SUM, AVERAGE, MAX и MIN";
                                    return 5019;
                                }

                                s1 = oss[targ][0];
                                targ++;

                                // The measure argument is either one element, or a name plus a
                                // second element that starts with '{'. The name must also pass
                                // MeasCheck, otherwise 5018. c keeps the element count and picks
                                // the branch below.
                                if (targ >= alrg_arg || !((c = oss[targ].Count()) == 1 || (c == 2 && oss[targ][1].Count() > 0 && oss[targ][1].Trim().Substring(0, 1).Equals("{"))) ||
                                    oss[targ][0] == null || !(FrmlArea.FModel.Model.MeasCheck(oss[targ][0].Trim(), out ndicval)))
                                {
                                    ErrMessage = "Вторым аргументом должен быть идентификатор переменной";
                                    return 5018;
                                }

                                string tmmms1 = null;
                                List<MShMeasDims> lt2 = new List<MShMeasDims>();
                                // With a brace block the measure's dimensions are built from
                                // tmmms1, the block read again through ao. Without one, a null
                                // area is passed to MShMeasDims.
                                if (c == 2)
                                {
                                    if ((tmmms1 = GetStatement(order_lfch, fch, '{', '}', false, ref ao, lfch, limsts, Err)) == null && Err.ErrCode != 0)
                                    {
                                        ErrMessage = Err.ErrMessage;
                                        return Err.ErrCode;
                                    }

                                    lt2.Add(new MShMeasDims(FrmlArea, ndicval.ValCode, tmmms1, IncomeDics, Err));
                                }
                                else
                                {
                                    lt2.Add(new MShMeasDims(FrmlArea, ndicval.ValCode, ((MShArea)null), IncomeDics, Err));
                                }

                                if (Err.ErrCode != 0)
                                {
                                    ErrMessage = Err.ErrMessage;
                                    return Err.ErrCode;
                                }

                                targ++;
                                // The dictionary argument needs at least two elements: an
                                // identifier that GetDictionaryCodeByIdnt resolves to a non-null
                                // code, then at least one member. Otherwise 5021.
                                if (!(targ < alrg_arg && ((c = oss[targ].Count()) >= 2 && oss[targ][0] != null && oss[targ][0].Count() > 0 && (nickname = FrmlArea.FModel.Model.GetDictionaryCodeByIdnt(oss[targ][0])) != null)))
                                {
                                    ErrMessage = "Третьим аргументом должен быть идентификатор справочника";
                                    return 5021;
                                }

                                // Members are rebuilt from the remaining elements: an element
                                // starting with '{' is joined to the member before it. So "A",
                                // "{x}", "B" become "A{x}" and "B", while a first element starting
                                // with '{' stays a member of its own because mnsl_c is still 0.
                                List<string> mnsl = new List<string>();
                                int mnsl_c = 0;
                                for (int i = 1; i < oss[targ].Count(); i++)
                                {
                                    if (mnsl_c > 0 && oss[targ][i].Count() > 0 && oss[targ][i].Substring(0, 1).Equals("{"))
                                    {
                                        mnsl[mnsl_c - 1] = mnsl[mnsl_c - 1] + oss[targ][i];
                                    }
                                    else
                                    {
                                        mnsl.Add(oss[targ][i]);
                                        mnsl_c++;
                                    }
                                }

                                // optional
                                bool mStatus = true;
                                // Options default to status mode with no error default value; when
                                // options repeat, the later one wins.
                                string mErrDef = null;

                                targ++;
                                while (targ < alrg_arg)
                                {
                                    // An empty option argument gives 5046 and an unknown option
                                    // word gives 5047.
                                    if (!(oss[targ].Count() > 0))
                                    {
                                        ErrMessage = "Не заданы параметры в функции";
                                        return 5046;
                                    }

                                    if (oss[targ][0].ToUpper().Equals("STATUS") || oss[targ][0].ToUpper().Equals("СТАТУС"))
                                    {
                                        mStatus = true;
                                    }
                                    else if (oss[targ][0].ToUpper().Equals("NOSTATUS") || oss[targ][0].ToUpper().Equals("СПРАВОЧНИК"))
                                    {
                                        mStatus = false;
                                    }
                                    else if (oss[targ].Count() >= 2 && (oss[targ][0].ToUpper().Equals("ERRDEFVALUE") || oss[targ][0].ToUpper().Equals("ЗНАЧПРИОШИБКЕ")))
                                    {
                                        // The value after ERRDEFVALUE/ЗНАЧПРИОШИБКЕ is kept as
                                        // text and handed to the aggregate formula.
                                        mErrDef = oss[targ][1];
                                    }
                                    else
                                    {
                                        ErrMessage = "Заданы неверные параметры в функции: " + oss[targ][0] + (oss[targ].Count() >= 2 ? oss[targ][0] : "<нет параметра>");
                                        return 5047;
                                    }

                                    targ++;
                                }

                                // A mode 2 MShAggrFormula is built over the single measure lt2[0].
                                // The dictionary code and member list are then attached to the
                                // entry just added, which is the last one in Formulas.
                                Formulas.Add((2, new MShAggrFormula(FrmlArea, lt2, 2, s1, mStatus, mErrDef)));
                                ((MShAggrFormula)Formulas[Formulas.Count - 1].formula).ZenviVoAggrFormulaAdd(lt2[0], nickname, mnsl, IncomeDics);
                                
                                // TokenScan is false because the brace block after RANGE was
                                // consumed.
                                TokenScan = false; IsToken = true;
                                break;

                            default: // Если нет такого имени измерения
                                // A recognised measure becomes an action 1 entry. A brace block
                                // right after it is passed as its dimension text; with no block,
                                // null is passed.
                                if (FrmlArea.FModel.Model.MeasCheck(fch_str[ii].Trim(), out ndicval)) // Ищем справочник с именем Показателя
                                {
                                    if (order_lfch[ii].Item2 < limsts && fch[order_lfch[ii].Item2] == '{')
                                    {
                                        // аргументов может не быть - слово из справочника может быть просто блок сепленных имён
                                        ss = GetStatement(order_lfch, fch, '{', '}', false, ref ii, lfch, limsts, Err);
                                        if (ss == null && Err.ErrCode != 0)
                                        {
                                            ErrMessage = Err.ErrMessage;
                                            return Err.ErrCode;
                                        }
                                        TokenScan = false;
                                    }
                                    else
                                    {
                                        ss = null;
                                    }

                                    Formulas.Add((1, new MShMeasDims(FrmlArea, ndicval.ValCode, ss, IncomeDics, Err)));
                                    IsToken = true;
                                }
                                else if (fch_str[ii].Trim().ToUpper().Equals("VERSIONS") || fch_str[ii].Trim().ToUpper().Equals("ВЕРСИИ"))
                                {
                                    // Версии
                                    if (order_lfch[ii].Item2 < limsts && fch[order_lfch[ii].Item2] == '{')
                                    {
                                        // аргументов может не быть - слово из справочника может быть просто блок сепленных имён
                                        ss = GetStatement(order_lfch, fch, '{', '}', false, ref ii, lfch, limsts, Err);
                                        if (ss == null && Err.ErrCode != 0)
                                        {
                                            ErrMessage = Err.ErrMessage;
                                            return Err.ErrCode;
                                        }
                                        TokenScan = false;
                                    }
                                    else
                                    {
                                        ss = null;
                                    }

                                    // VERSIONS/ВЕРСИИ becomes an action 3 dimension formula on the
                                    // fixed dictionary code "Versions"; this is only checked after
                                    // MeasCheck fails.
                                    Formulas.Add((3, new MShDimFormula(FrmlArea, MeasCode, "Versions", ss, IncomeDics, Err)));
                                    IsToken = true;
                                }
                                else if (FrmlArea.FModel.Model.DicCheck(fch_str[ii].Trim(), out s5)) //  - Справочники
                                {
                                    if (order_lfch[ii].Item2 < limsts && fch[order_lfch[ii].Item2] == '{')
                                    {
                                        // аргументов может не быть - слово из справочника может быть просто блок сепленных имён
                                        ss = GetStatement(order_lfch, fch, '{', '}', false, ref ii, lfch, limsts, Err);
                                        if (ss == null && Err.ErrCode != 0)
                                        {
                                            ErrMessage = Err.ErrMessage;
                                            return Err.ErrCode;
                                        }
                                        TokenScan = false;
                                    }
                                    else
                                    {
                                        ss = null;
                                    }

                                    // DicCheck returns the dictionary code in s5, and the
                                    // dimension formula uses that code rather than the word
                                    // written in the formula.
                                    Formulas.Add((3, new MShDimFormula(FrmlArea, MeasCode, s5, ss, IncomeDics, Err)));
                                    IsToken = true;
                                }
                                else if (FrmlArea.FModel.Model.AreaCheck(fch_str[ii].Trim(), out ndicval)) //  - Контуры
                                {
                                    if (order_lfch[ii].Item2 < limsts && fch[order_lfch[ii].Item2] == '{')
                                    {
                                        // аргументов может не быть - слово из справочника может быть просто блок сепленных имён
                                        ss = GetStatement(order_lfch, fch, '{', '}', false, ref ii, lfch, limsts, Err);
                                        if (ss == null && Err.ErrCode != 0)
                                        {
                                            ErrMessage = Err.ErrMessage;
                                            return Err.ErrCode;
                                        }
                                        TokenScan = false;
                                    }
                                    else
                                    {
                                        ss = null;
                                    }

                                    // AreaCheck supplies a dictionary value, which is passed whole
                                    // to MShAreaDims as an action 4 entry.
                                    Formulas.Add((4, new MShAreaDims(FrmlArea, ndicval, ss, IncomeDics, Err)));
                                    IsToken = true;
                                }
                                else
                                {
                                    // An unrecognised word stays literal. zeroscan keeps the
                                    // earliest start of the pending run, so neighbouring words and
                                    // delimiters are emitted later as a single -1 token.
                                    zeroscan = (zeroscan < 0 ? order_lfch[ii].Item1 : zeroscan);
                                    Err.ErrCode = 0; Err.ErrMessage = null;
                                }

                                break;
                        }

                        // The constructors in the switch report through Err rather than through
                        // return values, so their failures are caught here once per word.
                        if (Err.ErrCode != 0)
                        {
                            ErrMessage = Err.ErrMessage;
                            return Err.ErrCode;
                        }

                        if (_e == 0 & IsToken == true)
                        {
                            // The token runs from the start of word aa to the end of piece ii.
                            // When a brace block was consumed, one more character is included: the
                            // delimiter after piece ii, which closes the block. For "=A*2", word A
                            // at (1,2) with no block gives a length of 1, the text "A".
                            dldim_el = (TokenScan ? order_lfch[ii].Item2 : order_lfch[ii].Item2 + 1) - order_lfch[aa].Item1;

                            // Pending literal text before the token is emitted first so the tokens
                            // keep the formula's order; for "=A*2" this emits "=" with -1 before
                            // "A".
                            if (zeroscan >= 0 && order_lfch[aa].Item1 - zeroscan > 0)
                            {
                                ss = string.Join("", fch.Skip(zeroscan).Take(order_lfch[aa].Item1 - zeroscan).ToArray());
                                tokens.Add(ss);
                                tokens_action.Add(-1); // Токен-строка будет обработана нормально, но не будет содержать формул
                            }

                            ss = string.Join("", fch.Skip(order_lfch[aa].Item1).Take(dldim_el).ToArray());
                            tokens.Add(ss);
                            // ddatlen is the index of the Formulas entry the switch just added.
                            // Each recognising branch adds exactly one entry, which keeps the two
                            // counters equal.
                            tokens_action.Add(ddatlen); // Токен - формула будет обработан

                            ddatlen++; zeroscan = -1;
                        }
                    }

                    // Прежде чем уйти - определить операторы как нересуемое
                    // Ищем ковычки - однако не учитывается наличие других ковычек в формуле - это может оказать влияние на отображение формулы - всё состоит из Token (ss и ddatlen)
                    if (_e == 0 & TokenScan && order_lfch[ii].Item2 < limsts)
                    {
                        // The piece's trailing delimiter is examined only when it is still unread
                        // (TokenScan) and exists (not past the end). A quote starts a quoted
                        // literal; any other delimiter joins the pending literal run.
                        cc = fch[order_lfch[ii].Item2];
                        if (cc == '\'' || cc == '"')
                        {
                            a1 = ii; ay1 = order_lfch[ii].Item2;
                            // Заполняем формулу - ток в ковычках
                            est = true;
                            // The scan moves piece by piece until a piece is followed by the same
                            // quote character. est forces at least one step so the opening quote
                            // is not taken as the closing one. Delimiters inside the quotes, such
                            // as '+' or '{', are passed over.
                            while (est || fch[order_lfch[ii].Item2] != cc)
                            {
                                est = false;
                                ii++; // Пропуск ковычки
                                // The last piece has no following delimiter, so reaching it
                                // without a closing quote is reported as 5005, before fch is read
                                // past its end.
                                if (ii >= lfch || order_lfch[ii].Item2 >= limsts)
                                {
                                    ErrMessage = "Открытая ковычка";
                                    return 5005;
                                }
                            }

                            // Text pending before the quote is emitted up to, but not including,
                            // the opening quote.
                            if (zeroscan >= 0 && order_lfch[a1].Item2 - zeroscan > 0)
                            {
                                ss = string.Join("", fch.Skip(zeroscan).Take(order_lfch[a1].Item2 - zeroscan).ToArray());
                                tokens.Add(ss);
                                tokens_action.Add(-1); // Токен-строка будет обработана нормально, но не будет содержать формул
                            }

                            // The quoted text, both quotes included, becomes a single -1 token, so
                            // names inside quotes are never looked up. For the formula ='a+b' the
                            // tokens are = and 'a+b', both -1.
                            ss = string.Join("", fch.Skip(ay1).Take(order_lfch[ii].Item2 - ay1 + 1).ToArray());
                            tokens.Add(ss);
                            tokens_action.Add(-1); // Строка в ковычках переносится без изменений

                            // Clearing zeroscan lets the text after the closing quote start a new
                            // literal run.
                            zeroscan = -1;
                        }
                        else
                        {
                            // The delimiter's own index starts or extends the literal run; in
                            // "=A*2" the '*' at index 2 starts the run that later becomes "*2".
                            zeroscan = (zeroscan < 0 ? order_lfch[ii].Item2 : zeroscan);
                        }
                    }
                }

                // Literal text still pending at the end becomes the last token, so "=A*2" ends as
                // "=", "A" (action 0) and "*2".
                if (_e == 0 && zeroscan >= 0 && (c = limsts - zeroscan) > 0)
                {
                    ss = string.Join("", fch.Skip(zeroscan).Take(c).ToArray());
                    tokens.Add(ss);
                    tokens_action.Add(-1); // Токен-строка будет обработана нормально, но не будет содержать формул
                    zeroscan = -1;
                }
            }

            // N_Tokens is only updated when parsing runs to the end.
            N_Tokens = tokens.Count();

            return _e;
        }
        // Формирует информацию о возможных несоответствия расчётов области данных, чтоб не гонять по ним при построении формул
        private void FormulaInit_Selections()
        {
            // Precomputes filters from Selections so that FillFormulas only does array lookups per
            // header entry. Each selection applies to at most one place: the first X-axis
            // dictionary with its code, else the first Y-axis one, else the sheet dictionary, else
            // the workbook dictionary. A null selection, or one matching none of these, has no
            // effect.
            IsShtWrkBkApply = true;
            CheckDimIndX = null;
            CheckDimIndY = null;

            if (Selections != null)
            {
                // The per-axis lists are created only when the axis has dictionaries. The loops
                // below treat ArData's NDicX and NDicY as the dictionary counts of AxisX and
                // AxisY.
                MShDataTable FrmlAreaData = FrmlArea.ExecData.ArData;

                if (FrmlAreaData.NDicX > 0)
                {
                    CheckDimIndX = new List<int>();
                    CheckSelsX = new List<bool[]>();
                }
                else
                    CheckDimIndX = null;

                if (FrmlAreaData.NDicY > 0)
                {
                    CheckDimIndY = new List<int>();
                    CheckSelsY = new List<bool[]>();
                }
                else
                    CheckDimIndY = null;

                bool flIsApply;

                foreach (MShSelection itSel in Selections)
                {
                    // flIsApply ends the search at the first match, so a dictionary found on both
                    // axes is filtered on X only.
                    flIsApply = false;

                    if (itSel != null)
                    {
                        itSel.limit(FrmlArea.FModel, true, null);

                        for (int l_x = 0; l_x < FrmlAreaData.NDicX && !flIsApply; l_x++)
                            if (FrmlArea.AxisX.Dics[l_x].Selection.DicCode.Equals(itSel.DicCode))
                            {
                                CheckDimIndX.Add(l_x);
                                // The StatusCompare array is indexed by element position in the
                                // axis dictionary, and FillFormulas reads it at the index held in
                                // the header tuple's slot l_x.
                                CheckSelsX.Add(FrmlArea.AxisX.Dics[l_x].Selection.StatusCompare(FrmlArea.FModel, itSel.Status));
                                flIsApply = true;
                            }

                        for (int l_y = 0; l_y < FrmlAreaData.NDicY && !flIsApply; l_y++)
                            if (FrmlArea.AxisY.Dics[l_y].Selection.DicCode.Equals(itSel.DicCode))
                            {
                                CheckDimIndY.Add(l_y);
                                CheckSelsY.Add(FrmlArea.AxisY.Dics[l_y].Selection.StatusCompare(FrmlArea.FModel, itSel.Status));
                                flIsApply = true;
                            }

                        // за диапазонами, возможно, уже существует расчёт по файлу и книге
                        if (!flIsApply && itSel.Status != null && FrmlArea.ShtDic.Item1 != null && FrmlArea.ShtDic.Item2 != null && itSel.DicCode.Equals(FrmlArea.ShtDic.Item1))
                        {
                            // A selection on the sheet dictionary keeps IsShtWrkBkApply true only
                            // if its Status has an Item2 equal to the area's own sheet code. Once
                            // false, it stays false for every later selection.
                            IsShtWrkBkApply = (IsShtWrkBkApply && itSel.Status.Exists(st => st.Item2.Equals(FrmlArea.ShtDic.Item2)));
                            flIsApply = true;
                        }

                        if (!flIsApply && itSel.Status != null && FrmlArea.WrkBkDic.Item1 != null && FrmlArea.WrkBkDic.Item2 != null && itSel.DicCode.Equals(FrmlArea.WrkBkDic.Item1))
                        {
                            // The same test applies to the workbook dictionary, using the area's
                            // workbook code.
                            IsShtWrkBkApply = (IsShtWrkBkApply && itSel.Status.Exists(st => st.Item2.Equals(FrmlArea.WrkBkDic.Item2)));
                            flIsApply = true;
                        }
                    }
                }
            }
        }
        // Переформирование агрегированной формулы
        private void FormulaInit_AggrHierarchies(MShAggrFormula AggrFrml)
        {
            // Adds one hierarchy entry per axis dictionary that IsAggregate maps to true. Y-axis
            // dictionaries come first, last to first, with axis flag 1; then X-axis ones, last to
            // first, with flag 0. Each entry passes its HierCode and its position on the axis.
            // With IsAggregate null, nothing is added.
            bool arg_HD;

            // AggrHierarchies
            for (int ii = FrmlArea.AxisY.Dics.Count() - 1; ii >= 0; ii--)
                if (IsAggregate != null && IsAggregate.TryGetValue(FrmlArea.AxisY.Dics[ii].Selection.DicCode, out arg_HD) && arg_HD)
                    AggrFrml.ZenviVoAggrFormulaAdd(FrmlArea.AxisY.Dics[ii].Selection.DicCode, FrmlArea.AxisY.Dics[ii].Selection.HierCode, 1, ii);

            for (int ii = FrmlArea.AxisX.Dics.Count() - 1; ii >= 0; ii--)
                if (IsAggregate != null && IsAggregate.TryGetValue(FrmlArea.AxisX.Dics[ii].Selection.DicCode, out arg_HD) && arg_HD)
                    AggrFrml.ZenviVoAggrFormulaAdd(FrmlArea.AxisX.Dics[ii].Selection.DicCode, FrmlArea.AxisX.Dics[ii].Selection.HierCode, 0, ii);
        }

        // **********************************
        // =============> Построение Формул <=
        // **********************************

        public void FillFormulas(object[,] Formulas, object[,] FormulasExtHd, MShMeasFormula Frml, List<(int x, int y, object val)> DtChngCells, List<(int x, int y, object val)> ExtHdChngCells)
        {
            // Writes one formula string per cell of this measure into the Formulas array (data
            // grid) or FormulasExtHd (extra header), both indexed [X entry + 1, Y entry + 1]. The
            // parameter Formulas hides the field of the same name, so the parsed objects are
            // reached as this.Formulas. When the change lists are given, they get every cell
            // visited with its final value. Nothing is written when the area has no ExecData or
            // ArData.
            MShError Err = new MShError();

            if (FrmlArea.ExecData != null && FrmlArea.ExecData.ArData != null)
            {
                MShDataTable FrmlAreaData = FrmlArea.ExecData.ArData;

                (int, int, int, int, int) IndVal;
                List<MShDictionary> XDics = FrmlAreaData.GetDics(true, FrmlArea), YDics = FrmlAreaData.GetDics(false, FrmlArea);

                int ms;
                // GetDicsSelsInd takes this buffer and returns the index array for the current
                // cell; that return value replaces ValsInd before it goes to GetResFormula.
                int[] ValsInd = new int[10];

                List<(int, string)> MeasSels; // Все варианты Показателей (по всем осям)
                string mStr;

                bool arg_state;
                // Loop bounds come from the index lists, so when those are null no CheckSels array
                // is touched.
                int Ln_CheckDimIndX = (CheckDimIndX == null ? 0 : CheckDimIndX.Count());
                int Ln_CheckDimIndY = (CheckDimIndY == null ? 0 : CheckDimIndY.Count());

                // The branch follows the axis that carries the measure dictionary. The outer loop
                // runs over that axis's header entries and the inner loop over the other axis.
                // MeasSels is that dictionary's Status, whose Item2 is compared with MeasCode.
                if (FrmlAreaData.MeasInd.X)
                {
                    // ms is the number of extra headers on the measure's axis and the upper limit
                    // for iExtHeader.
                    ms = FrmlArea.AxisX.ExtHeaders.Count();
                    MeasSels = FrmlArea.AxisX.Dics[FrmlAreaData.MeasInd.ind].Selection.Status;

                    for (int i_d = 0; i_d < FrmlAreaData.Data_XHead.Count(); i_d++)
                    {
                        Err.Clean();
                        // Each header entry is a five-slot tuple of element indexes, one slot per
                        // axis dictionary, and MeasInd.ind names the measure's slot. For ind 1 and
                        // a tuple (0, 3, ...), MeasSels[3].Item2 must equal MeasCode. A slot
                        // beyond 4 rejects the entry.
                        IndVal = FrmlAreaData.Data_XHead[i_d];

                        if ((FrmlAreaData.MeasInd.ind == 0 ? (arg_state = (MeasSels[IndVal.Item1].Item2.Equals(MeasCode))) :
                            (FrmlAreaData.MeasInd.ind == 1 ? (arg_state = (MeasSels[IndVal.Item2].Item2.Equals(MeasCode))) :
                            (FrmlAreaData.MeasInd.ind == 2 ? (arg_state = (MeasSels[IndVal.Item3].Item2.Equals(MeasCode))) :
                            (FrmlAreaData.MeasInd.ind == 3 ? (arg_state = (MeasSels[IndVal.Item4].Item2.Equals(MeasCode))) :
                            (FrmlAreaData.MeasInd.ind == 4 ? (arg_state = (MeasSels[IndVal.Item5].Item2.Equals(MeasCode))) : (arg_state = false)))))))
                        {
                            // arg_state is reused: it now starts from the sheet and workbook
                            // result, and every X filter must hold. A filter slot beyond 4 fails
                            // the entry.
                            arg_state = IsShtWrkBkApply;
                            for (int i = 0; arg_state && i < Ln_CheckDimIndX; i++) // если есть иной вариант - то 17 000 000 итераций не прокликать
                            {
                                arg_state = arg_state && ( (CheckDimIndX[i] == 0 ? CheckSelsX[i][IndVal.Item1] :
                                    (CheckDimIndX[i] == 1 ? CheckSelsX[i][IndVal.Item2] :
                                    (CheckDimIndX[i] == 2 ? CheckSelsX[i][IndVal.Item3] :
                                    (CheckDimIndX[i] == 3 ? CheckSelsX[i][IndVal.Item4] :
                                    (CheckDimIndX[i] == 4 ? CheckSelsX[i][IndVal.Item5] : false)))))
                                    );
                            }

                            if (arg_state)
                            {
                                // With iExtHeader between 1 and ms, and an extra-header array
                                // given, one formula per header entry goes to that extra header
                                // line instead of the grid. The other axis is then passed as an
                                // all -1 tuple when it has dictionaries.
                                if (FormulasExtHd != null && iExtHeader > 0 && iExtHeader <= ms)
                                {
                                    // Вывести на лист формулу как ExternalHeader - если определено размещение формулы в экселевском массиве
                                    if (FrmlAreaData.NDicY > 0) 
                                        ValsInd = FrmlAreaData.GetDicsSelsInd(FrmlArea, ValsInd, new (int, int, int, int, int)[]{ FrmlAreaData.Data_XHead[i_d], (-1, -1, -1, -1, -1) }); // Если размерности по Y есть - их индексы не определены
                                    else
                                        ValsInd = FrmlAreaData.GetDicsSelsInd(FrmlArea, ValsInd, new (int, int, int, int, int)[]{ FrmlAreaData.Data_XHead[i_d] });   // Если размерностей по Y нет

                                    // The same result handling is used for every target below. An
                                    // error-free result that is just "=" becomes null, except in
                                    // the RepositoryDev model. On an error, the RepositoryDev
                                    // model stores the text behind a leading apostrophe, which
                                    // Excel shows as text; other models store null, and the error
                                    // is reported. A null result from a lone aggregate token
                                    // leaves the cell as it was.
                                    if ((mStr = GetResFormula(i_d, -1, ref Err, ValsInd)) != null)
                                    {
                                        if (Err.ErrCode == 0) FormulasExtHd[i_d + 1, iExtHeader] = (mStr.Equals("=") && FrmlArea.FModel != Globals.ThisAddIn.RepositoryDev) ? null : mStr;
                                        else
                                        {
                                            FormulasExtHd[i_d + 1, iExtHeader] = (FrmlArea.FModel == Globals.ThisAddIn.RepositoryDev) ? ("'" + mStr) : null;
                                            MShMessage.ErrorAdd(Err);
                                        }
                                    }
                                    else if (N_Tokens > 1 || this.Formulas[tokens_action[0]].action != 2)
                                    {
                                        FormulasExtHd[i_d + 1, iExtHeader] = null;
                                        if (Err.ErrCode != 0)
                                            MShMessage.ErrorAdd(Err);
                                    }

                                    // The cell is recorded with whatever value it now holds,
                                    // whether or not this pass wrote it.
                                    if (ExtHdChngCells != null)
                                        ExtHdChngCells.Add((i_d + 1, iExtHeader, FormulasExtHd[i_d + 1, iExtHeader]));
                                }
                                else
                                {
                                    // Выводим как двумерный массив - если определена только область данных
                                    if (Formulas != null)
                                    {
                                        if (FrmlAreaData.NDicY > 0)
                                        {
                                            // Each Y entry is filtered on its own Y selections.
                                            // ValsInd then combines both header tuples so that the
                                            // parsed objects can address this exact cell.
                                            for (int i_a = 0; i_a < FrmlAreaData.Data_YHead.Count(); i_a++)
                                            {
                                                Err.Clean();
                                                IndVal = FrmlAreaData.Data_YHead[i_a];

                                                arg_state = IsShtWrkBkApply;
                                                for (int i = 0; arg_state && i < Ln_CheckDimIndY; i++) // если есть иной вариант - то 17 000 000 итераций не прокликать
                                                {
                                                    arg_state = arg_state && ((CheckDimIndY[i] == 0 ? CheckSelsY[i][IndVal.Item1] :
                                                        (CheckDimIndY[i] == 1 ? CheckSelsY[i][IndVal.Item2] :
                                                        (CheckDimIndY[i] == 2 ? CheckSelsY[i][IndVal.Item3] :
                                                        (CheckDimIndY[i] == 3 ? CheckSelsY[i][IndVal.Item4] :
                                                        (CheckDimIndY[i] == 4 ? CheckSelsY[i][IndVal.Item5] : false)))))
                                                        );
                                                }

                                                if (arg_state)
                                                {
                                                    ValsInd = FrmlAreaData.GetDicsSelsInd(FrmlArea, ValsInd, new (int, int, int, int, int)[]{ FrmlAreaData.Data_XHead[i_d], FrmlAreaData.Data_YHead[i_a] });
                                                    if ((mStr = GetResFormula(i_d, i_a, ref Err, ValsInd)) != null)
                                                    {
                                                        if (Err.ErrCode == 0) Formulas[i_d + 1, i_a + 1] = (mStr.Equals("=") && FrmlArea.FModel != Globals.ThisAddIn.RepositoryDev) ? null : mStr;
                                                        else
                                                        {
                                                            Formulas[i_d + 1, i_a + 1] = (FrmlArea.FModel == Globals.ThisAddIn.RepositoryDev) ? ("'" + mStr) : null;
                                                            MShMessage.ErrorAdd(Err);
                                                        }
                                                        // IsMshFormula records each grid position that got a
                                                        // result from GetResFormula, error texts included.
                                                        FrmlAreaData.IsMshFormula.Add((i_d + 1, i_a + 1));
                                                    }
                                                    else if (N_Tokens > 1 || this.Formulas[tokens_action[0]].action != 2)
                                                    {
                                                        Formulas[i_d + 1, i_a + 1] = null;
                                                        if (Err.ErrCode != 0)
                                                            MShMessage.ErrorAdd(Err);
                                                    }

                                                    if (DtChngCells != null)
                                                        DtChngCells.Add((i_d + 1, i_a + 1, Formulas[i_d + 1, i_a + 1]));
                                                }
                                            }
                                        }
                                        else
                                        {
                                            Err.Clean();
                                            // With no Y dictionaries the grid has one column,
                                            // index 1, and only the X tuple goes to
                                            // GetDicsSelsInd.
                                            ValsInd = FrmlAreaData.GetDicsSelsInd(FrmlArea, ValsInd, new (int, int, int, int, int)[] { FrmlAreaData.Data_XHead[i_d] });
                                            if ((mStr = GetResFormula(i_d, -1, ref Err, ValsInd)) != null)
                                            {
                                                if (Err.ErrCode == 0) Formulas[i_d + 1, 1] = (mStr.Equals("=") && FrmlArea.FModel != Globals.ThisAddIn.RepositoryDev) ? null : mStr;
                                                else
                                                {
                                                    Formulas[i_d + 1, 1] = (FrmlArea.FModel == Globals.ThisAddIn.RepositoryDev) ? ("'" + mStr) : null;
                                                    MShMessage.ErrorAdd(Err);
                                                }
                                                FrmlAreaData.IsMshFormula.Add((i_d + 1, 1));
                                            }
                                            else if (N_Tokens > 1 || this.Formulas[tokens_action[0]].action != 2)
                                            {
                                                Formulas[i_d + 1, 1] = null;
                                                if (Err.ErrCode != 0)
                                                    MShMessage.ErrorAdd(Err);
                                            }

                                            if (DtChngCells != null)
                                                DtChngCells.Add((i_d + 1, 1, Formulas[i_d + 1, 1]));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // This mirrors the X branch with the axes swapped. The arrays are still
                    // indexed [X entry + 1, Y entry + 1], so only the loop nesting changes, and
                    // extra header cells here are [iExtHeader, i_a + 1].
                    MeasSels = FrmlArea.AxisY.Dics[FrmlAreaData.MeasInd.ind].Selection.Status;
                    ms = FrmlArea.AxisY.ExtHeaders.Count();

                    for (int i_a = 0; i_a < FrmlAreaData.Data_YHead.Count(); i_a++)
                    {
                        Err.Clean();
                        IndVal = FrmlAreaData.Data_YHead[i_a];

                        if ((FrmlAreaData.MeasInd.ind == 0 ? (arg_state = (MeasSels[IndVal.Item1].Item2.Equals(MeasCode))) :
                            (FrmlAreaData.MeasInd.ind == 1 ? (arg_state = (MeasSels[IndVal.Item2].Item2.Equals(MeasCode))) :
                            (FrmlAreaData.MeasInd.ind == 2 ? (arg_state = (MeasSels[IndVal.Item3].Item2.Equals(MeasCode))) :
                            (FrmlAreaData.MeasInd.ind == 3 ? (arg_state = (MeasSels[IndVal.Item4].Item2.Equals(MeasCode))) :
                            (FrmlAreaData.MeasInd.ind == 4 ? (arg_state = (MeasSels[IndVal.Item5].Item2.Equals(MeasCode))) : (arg_state = false)))))))
                        {
                            arg_state = IsShtWrkBkApply;
                            // The measure lies on Y here, so the first filter pass uses the Y
                            // selections and the X ones are checked per X entry below.
                            for (int i = 0; arg_state && i < Ln_CheckDimIndY; i++) // если есть иной вариант - то 17 000 000 итераций не прокликать
                            {
                                arg_state = arg_state && ((CheckDimIndY[i] == 0 ? CheckSelsY[i][IndVal.Item1] :
                                    (CheckDimIndY[i] == 1 ? CheckSelsY[i][IndVal.Item2] :
                                    (CheckDimIndY[i] == 2 ? CheckSelsY[i][IndVal.Item3] :
                                    (CheckDimIndY[i] == 3 ? CheckSelsY[i][IndVal.Item4] :
                                    (CheckDimIndY[i] == 4 ? CheckSelsY[i][IndVal.Item5] : false)))))
                                    );
                            }

                            if (arg_state)
                            {
                                if (FormulasExtHd != null && iExtHeader > 0 && iExtHeader <= ms)
                                {
                                    // Вывести на лист формулу как ExternalHeader - если определено размещение формулы в экселевском массиве
                                    if (FrmlAreaData.NDicX > 0)
                                        ValsInd = FrmlAreaData.GetDicsSelsInd(FrmlArea, ValsInd, new (int, int, int, int, int)[] { (-1, -1, -1, -1, -1), FrmlAreaData.Data_YHead[i_a] }); // Если размерности по X есть - их индексы не определены
                                    else
                                        ValsInd = FrmlAreaData.GetDicsSelsInd( FrmlArea, ValsInd, new (int, int, int, int, int)[] { FrmlAreaData.Data_YHead[i_a] });   // Если размерностей по X нет

                                    if ((mStr = GetResFormula(-1, i_a, ref Err, ValsInd)) != null)
                                    {
                                        if (Err.ErrCode == 0) FormulasExtHd[iExtHeader, i_a + 1] = (mStr.Equals("=") && FrmlArea.FModel != Globals.ThisAddIn.RepositoryDev) ? null : mStr;
                                        else
                                        {
                                            FormulasExtHd[iExtHeader, i_a + 1] = (FrmlArea.FModel == Globals.ThisAddIn.RepositoryDev) ? ("'" + mStr) : null;
                                            MShMessage.ErrorAdd(Err);
                                        }
                                    }
                                    else if (N_Tokens > 1 || this.Formulas[tokens_action[0]].action != 2)
                                    {
                                        FormulasExtHd[iExtHeader, i_a + 1] = null;
                                        if (Err.ErrCode != 0)
                                            MShMessage.ErrorAdd(Err);
                                    }

                                    if (ExtHdChngCells != null)
                                        ExtHdChngCells.Add((iExtHeader, i_a + 1, FormulasExtHd[iExtHeader, i_a + 1]));
                                }
                                else
                                {
                                    // Выводим как двумерный массив - если определена только область данных
                                    if (Formulas != null)
                                    {
                                        if (FrmlAreaData.NDicX > 0)
                                        {
                                            for (int i_d = 0; i_d < FrmlAreaData.Data_XHead.Count(); i_d++)
                                            {
                                                Err.Clean();
                                                IndVal = FrmlAreaData.Data_XHead[i_d];

                                                arg_state = IsShtWrkBkApply;
                                                for (int i = 0; arg_state && i < Ln_CheckDimIndX; i++) // если есть иной вариант - то 17 000 000 итераций не прокликать
                                                {
                                                    arg_state = arg_state && ((CheckDimIndX[i] == 0 ? CheckSelsX[i][IndVal.Item1] :
                                                        (CheckDimIndX[i] == 1 ? CheckSelsX[i][IndVal.Item2] :
                                                        (CheckDimIndX[i] == 2 ? CheckSelsX[i][IndVal.Item3] :
                                                        (CheckDimIndX[i] == 3 ? CheckSelsX[i][IndVal.Item4] :
                                                        (CheckDimIndX[i] == 4 ? CheckSelsX[i][IndVal.Item5] : false)))))
                                                        );
                                                }
                                                
                                                if (arg_state)
                                                {
                                                    // Both tuples are passed in X, Y order, the same
                                                    // order as in the X branch.
                                                    ValsInd = FrmlAreaData.GetDicsSelsInd(FrmlArea, ValsInd, new (int, int, int, int, int)[] { FrmlAreaData.Data_XHead[i_d], FrmlAreaData.Data_YHead[i_a] });
                                                    if ((mStr = GetResFormula(i_d, i_a, ref Err, ValsInd)) != null)
                                                    {
                                                        if (Err.ErrCode == 0) Formulas[i_d + 1, i_a + 1] = (mStr.Equals("=") && FrmlArea.FModel != Globals.ThisAddIn.RepositoryDev) ? null : mStr;
                                                        else
                                                        {
                                                            Formulas[i_d + 1, i_a + 1] = (FrmlArea.FModel == Globals.ThisAddIn.RepositoryDev) ? ("'" + mStr) : null;
                                                            MShMessage.ErrorAdd(Err);
                                                        }
                                                        FrmlAreaData.IsMshFormula.Add((i_d + 1, i_a + 1));
                                                    }
                                                    else if (N_Tokens > 1 || this.Formulas[tokens_action[0]].action != 2)
                                                    {
                                                        Formulas[i_d + 1, i_a + 1] = null;
                                                        if (Err.ErrCode != 0)
                                                            MShMessage.ErrorAdd(Err);
                                                    }

                                                    if (DtChngCells != null)
                                                        DtChngCells.Add((i_d + 1, i_a + 1, Formulas[i_d + 1, i_a + 1]));
                                                }
                                            }
                                        }
                                        else
                                        {
                                            Err.Clean();
                                            // With no X dictionaries the grid has one row, index
                                            // 1.
                                            ValsInd = FrmlAreaData.GetDicsSelsInd(FrmlArea, ValsInd, new (int, int, int, int, int)[] { FrmlAreaData.Data_YHead[i_a] });
                                            if ((mStr = GetResFormula(-1, i_a, ref Err, ValsInd)) != null)
                                            {
                                                if (Err.ErrCode == 0) Formulas[1, i_a + 1] = (mStr.Equals("=") && FrmlArea.FModel != Globals.ThisAddIn.RepositoryDev) ? null : mStr;
                                                else
                                                {
                                                    Formulas[1, i_a + 1] = (FrmlArea.FModel == Globals.ThisAddIn.RepositoryDev) ? ("'" + mStr) : null;
                                                    MShMessage.ErrorAdd(Err);
                                                }
                                                FrmlAreaData.IsMshFormula.Add((1, i_a + 1));
                                            }
                                            else if (N_Tokens > 1 || this.Formulas[tokens_action[0]].action != 2)
                                            {
                                                Formulas[1, i_a + 1] = null;
                                                if (Err.ErrCode != 0)
                                                    MShMessage.ErrorAdd(Err);
                                            }

                                            if (DtChngCells != null)
                                                DtChngCells.Add((1, i_a + 1, Formulas[1, i_a + 1]));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        //
        private string GetResFormula(int _x_DataHead, int _y_DataHead, ref MShError Err, int[] ValsInd)
        {
            // Builds the formula text for one cell. Err is reset first, the parsed objects append
            // their output and report through Err, and the header indexes are -1 for an axis that
            // is not addressed.
            Err.ErrCode = 0;
            string strRes;

            // A formula that is one aggregate token and nothing else has no literal text, so "="
            // is added in front of a non-null result; a null result is passed back as is. Any
            // other formula is built by concatenation.
            if (N_Tokens == 1 && tokens_action[0] >= 0 && Formulas[tokens_action[0]].action == 2)
            {
                strRes = ((MShAggrFormula)Formulas[tokens_action[0]].formula).GetFormula(_x_DataHead, _y_DataHead, ref Err, ValsInd);
                if (strRes != null) strRes = "=" + strRes;
            }
            else
            {
                // This branch never returns null: zero tokens give an empty string. For "=A*2" the
                // result is "=", then A's address, then "*2".
                StringBuilder ssb = new StringBuilder();
                for (int t_ind = 0; t_ind < N_Tokens; t_ind++)
                {
                    // -1 tokens are copied verbatim. Actions 1 and 4 append addresses from
                    // GetAdress on FrmlArea, and 2 and 3 append formula text from GetFormula. The
                    // loop does not stop on Err; it is checked once after all tokens.
                    if (tokens_action[t_ind] < 0)
                        ssb.Append(tokens[t_ind]);
                    else if (Formulas[tokens_action[t_ind]].action == 1)
                        ssb.Append(((MShMeasDims)Formulas[tokens_action[t_ind]].formula).GetAdress(FrmlArea, ref Err, ValsInd));
                    else if (Formulas[tokens_action[t_ind]].action == 2)
                        ssb.Append(((MShAggrFormula)Formulas[tokens_action[t_ind]].formula).GetFormula(_x_DataHead, _y_DataHead, ref Err, ValsInd));
                    else if (Formulas[tokens_action[t_ind]].action == 3)
                        ssb.Append(((MShDimFormula)Formulas[tokens_action[t_ind]].formula).GetFormula(ref Err, ValsInd));
                    else if (Formulas[tokens_action[t_ind]].action == 4)
                        ssb.Append(((MShAreaDims)Formulas[tokens_action[t_ind]].formula).GetAdress(FrmlArea, ref Err, ValsInd));
                }
                strRes = ssb.ToString();
            }

            if (Err.ErrCode != 0)
            {
                // The header indexes are stored in the error, giving the failing cell's position.
                Err._x = _x_DataHead;
                Err._y = _y_DataHead;
            }

            return strRes;
        }

        // ***************************
        // ========== Прочее =========
        // ***************************

        /// <summary>
        /// Определится - является ли измерение агрегатом (наследует и не выражено через измерения в уже вычисленных памеремнных)
        /// </summary>
        /// <param name="DicCode"></param>
        /// <returns></returns>
        public bool IsDictionaryAggregate(string DicCode)
        {
            // True only when DicCode is in IsAggregate with the value true. A null code, a null
            // map or a missing key all give false; this is the same test
            // FormulaInit_AggrHierarchies applies to each axis dictionary.
            bool flag;
            if (DicCode != null && IsAggregate != null && IsAggregate.TryGetValue(DicCode, out flag) && flag)
                return true;
            else
                return false;
        }

        // Копирование
        public void Copy(MShMeasFormula Dest)
        {
            // The definition is copied into new collections: each Selection through Clone, and
            // IsAggregate into a new dictionary. The area, IncomeDics, the parsed objects in
            // Formulas and the bool arrays in CheckSelsX/Y are shared with the source, and only
            // the lists holding them are new. So Dest can run FillFormulas without FormulaInit,
            // but both instances then use the same parsed objects.
            Dest.MeasCode = MeasCode;
            Dest.Formula = Formula; Dest.Comments = Comments;
            Dest.iExtHeader = iExtHeader;
            Dest.Selections = (Selections == null ? null : Selections.Select(sl => sl.Clone()).ToList());
            Dest.IsAggregate = (IsAggregate == null ? null : IsAggregate.ToDictionary(x => x.Key, x => x.Value));

            Dest.FrmlArea = FrmlArea;
            Dest.IncomeDics = IncomeDics;

            // tokens_action values stay valid in Dest because Formulas is copied in the same
            // order.
            Dest.tokens = (tokens == null ? null : tokens.Select(t => t).ToList());
            Dest.tokens_action = (tokens_action == null ? null : tokens_action.Select(ta => ta).ToList());
            Dest.Formulas = (Formulas == null ? null : Formulas.Select(f => (f.action, f.formula)).ToList());

            Dest.CheckDimIndX = (CheckDimIndX == null ? null : CheckDimIndX.Select(ch => ch).ToList());
            Dest.CheckDimIndY = (CheckDimIndY == null ? null : CheckDimIndY.Select(ch => ch).ToList());
            Dest.CheckSelsX = (CheckSelsX == null ? null : CheckSelsX.Select(ch => ch).ToList());
            Dest.CheckSelsY = (CheckSelsY == null ? null : CheckSelsY.Select(ch => ch).ToList());

            Dest.SessionUniqueKey = SessionUniqueKey;
            Dest.N_Tokens = N_Tokens;
            Dest.IsShtWrkBkApply = IsShtWrkBkApply;
        }
        /// <summary>
        /// Copy into a parameterless instance; the lists created by the new instance's field
        /// initializers are replaced by Copy.
        /// </summary>
        public MShMeasFormula Clone()
        {
            MShMeasFormula Res = new MShMeasFormula();
            Copy(Res);
            return Res;
        }

        /// <summary>
        /// Remaps codes in place: MeasCode through MeasMp, each Selection through its own
        /// ChangeCodes, and IsAggregate keys through GnMp. Returns true if anything changed. MeasMp
        /// must be non-null when MeasCode is set, and GnMp when IsAggregate is set, because
        /// TryGetValue is called on them. The parse state is left as is.
        /// </summary>
        public bool ChangeCodes(Dictionary<string, string> GnMp, Dictionary<string, string> MeasMp)
        {
            bool flChange = false;

            string SBR;

            if (MeasCode != null && MeasMp.TryGetValue(MeasCode, out SBR))
            {
                MeasCode = SBR; flChange = true;
            }

            if (Selections != null)
            {
                for (int i = 0; i < Selections.Count; i++)
                    flChange |= Selections[i].ChangeCodes(GnMp, MeasMp);
            }

            if (IsAggregate != null)
            {
                // IsAggregate is rebuilt into a new dictionary, and unmapped keys keep their code.
                // If two keys map to the same new code, the one enumerated later wins through the
                // indexer instead of throwing.
                Dictionary<string, bool> SBR_i = new Dictionary<string, bool>();
                foreach (KeyValuePair<string, bool> x in IsAggregate)
                    if (x.Key != null && GnMp.TryGetValue(x.Key, out SBR))
                    {
                        SBR_i[SBR] = x.Value; flChange = true;
                    }
                    else
                        SBR_i[x.Key] = x.Value;

                IsAggregate = SBR_i;
            }

            return flChange;
        }

        // Если используют какие-нибудь другие измерения, отсекать - заносить ли в кеш
        private bool IsSelectionSingleDimValue(string DicCode, string DimValueCode)
        {
            // Finds the first selection with the given dictionary code and asks it whether
            // DimValueCode is its only list item. With no Selections, or no such selection, it
            // gives false.
            MShSelection mSel;
            return Selections != null && (mSel = Selections.Find(s => s.DicCode.Equals(DicCode))) != null ? mSel.IsSingleListItem(DimValueCode) : false;
        }
    }
}
