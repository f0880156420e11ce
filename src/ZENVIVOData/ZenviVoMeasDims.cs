/*
 * Turns a measure reference, given as a measure code plus optional dictionary arguments, into a
 * plan for finding one of its cells, and then into a cell value, a cell address or a GetAETVal
 * formula. Each constructor calls MeasDimsSet, which looks the measure up in the model, picks a
 * template area, parses the arguments into per-dictionary actions and writes them into the
 * twelve-slot Actions array: five X-axis slots, five Y-axis slots, one sheet slot and one workbook
 * slot. When a value is needed, callers pass SelStInd, which holds the current selection index of
 * each income dictionary. GetValCodeByDicsInd turns a slot into a value code, GetHeadInd turns the
 * codes into indices in the area's data table, and GetValue or GetAdress use those indices. The
 * measure's area is fixed once in MeasDimsSet when possible; when the sheet or workbook depends on
 * the selection, it is resolved again on every call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ElveBex.DraroTro;

namespace ElveBex.ZENVIVOData
{
    /// <summary>
    /// Holds one resolved measure reference and keeps state between MeasDimsSet and the later
    /// lookups. The parameterless constructor leaves Actions null, so a constructor with arguments
    /// or an explicit MeasDimsSet call must run before GetValue, GetAdress, GetHeadInd or
    /// GetValCodeByDicsInd are used.
    /// </summary>
    public class ZenviVoMeasDims : ZENVIVOFormulasParser
    {

        /// <summary>
        /// Income dictionaries of the current check. Item2 of an action indexes both IncomeDicsSels
        /// and IncomeDics. SelStInd in every lookup method is indexed the same way, so SelStInd[k]
        /// is the selected entry of income selection k.
        /// </summary>
        public ZENVIVOIncomeDics IncomeDics;

        //список действий атрибутов
        public (int, int, object)[] Actions; // Тип действия ( 0 - измерения, 1 - ... ), Индекс объекта фильтра или измерения (для 1-го - код), Доп аргумент (-1 - код)
        //шаблоны области показателя
        public ZenviVoAxis TemplateAxisX;
        /// <summary>
        /// Both template axes are copied from AreaTemplate in MeasDimsSet. The order of an axis's
        /// Dics decides which Actions slot each dimension fills, and its MeasInd gives the axis
        /// position held by the measure itself.
        /// </summary>
        public ZenviVoAxis TemplateAxisY;
        /// <summary>
        /// True when the template's X axis has a non-negative MeasInd, i.e. the measure runs along
        /// X. With it set, $FIRST/$LAST act on the Y index in GetHeadInd, and GetAdress reads
        /// extended header lines across the columns rather than the rows.
        /// </summary>
        private bool IsMeasX;
        //модель
        public ZenviVoFullModel FModel;
        //Код области показателя
        public string MeasAreaCode;
        //Код листа размещения области показателя
        public string MeasShtCode;
        //Идентификатор листа размещения показателя
        private string MeasShtIdnt;
        //Идентификатор книги размещения показателя
        public string MeasWrkBkIdnt;
        //фиксированная область показателя
        public ZenviVoArea MeasAreaFix = null;
        // переменные для "ручного" выбора ячейки показателя:
        // = есть идентификатор сценария - значить будет извлекаться из журнала (то есть будет формула типа  GetAETVal("Scen1","Meas1","b1",.... ))
        // = есть расширение заголовка по Х - извлечение по Х из строки расширения заголовка [r + ExtHeaderRef], при значении ExtHeaderRef= -1 (+ начать с "угла", если )
        // расшифровка переменной MeasDims
        //   $ExtHeaderRef - расширением заголовка:  для временных областей или
        //                          #$ExtHeaderRef - расширения заголовка j (нумерация идет по первому файлу - только для постоянных областей) - указано j, так как номер определяется по измерению
        //   $Vj - по номеру строки j (для постоянных областей)
        //   $Hj - по номеру столбца j  (для постоянных областей)
        //  SCENARIO - по журналу сценариев := "ScenId:", ERRDEFVALUE - значение по умолчанию если ячейка не найдена (вместо ошибки) := "ErrDefValue:"
        // PARENT, ATTRIBUTE, VERSIONS

        public string ScenId = null;
        /// <summary>
        /// Stored from the constructor argument and also used as the payload of the type 10 action
        /// placed on the axis position that holds the measure; GetValCodeByDicsInd returns it for
        /// that slot.
        /// </summary>
        public string MeasCode = null;
        /// <summary>
        /// Read from attribute 6 of the measure entry; in scenario mode it becomes the second
        /// argument of the GetAETVal formula built by GetAdress.
        /// </summary>
        public string MeasIdnt = null;
        /// <summary>
        /// Read from attribute 7 of the measure entry; GetValue passes it to
        /// DefaultFunctions.ConvertToType when asked to convert the raw cell value.
        /// </summary>
        public string MeasType = null;
        /// <summary>
        /// Set by an ERRDEFVALUE argument and kept exactly as written. GetValue returns it when no
        /// cell is found, and GetAdress returns it instead of a reference where it would otherwise
        /// report 5043 or 5030. While it is null, those error paths are taken.
        /// </summary>
        public string ErrDefValue = null;
        /// <summary>
        /// Non-null only when the measure's sheet entry in General has 5 in attribute 2; it then
        /// holds attribute 4 of that entry, the dictionary whose value fills Actions[10] and is
        /// appended to the sheet name by GetShtName.
        /// </summary>
        public string ShtDicCode = null;
        /// <summary>
        /// Same for the workbook entry, with 3 in attribute 2; it decides what fills Actions[11],
        /// the code passed to GetExcelFileName.
        /// </summary>
        public string WrkBkDicCode = null;
        /// <summary>
        /// Set by a bare $j argument. When non-negative, GetAdress takes the cell from extended
        /// header line j of the area rather than from the data block; -1 means unused. It is tested
        /// before XColRef and YRowRef.
        /// </summary>
        private int ExtHeaderRef = -1;
        /// <summary>
        /// Set by $Hj (or its Cyrillic form): GetAdress then uses column j counted from the area's
        /// first column, with the row taken from the data index x.
        /// </summary>
        private int XColRef = -1;
        /// <summary>
        /// Set by $Vj (or its Cyrillic form): GetAdress then uses row j counted from the area's
        /// first row, with the column taken from the data index y.
        /// </summary>
        private int YRowRef = -1;
        /// <summary>
        /// Set by $FIRST or $LAST. GetHeadInd then takes index 0 or the last index on the axis that
        /// does not hold the measure, without any code lookup; when both are set, FIRST is checked
        /// first and wins.
        /// </summary>
        public bool IsGetFirstInd = false;
        public bool IsGetLastInd = false;
        /// <summary>
        /// Set by the constructors when the measure's sheet carries the table-data group code and
        /// the formula is outside the measure's fixed area, and set before MeasDimsSet on nested
        /// type 9 instances. GetAdress then returns the computed value itself instead of a
        /// reference.
        /// </summary>
        private bool IsTableDataFormula = false;

        /// <summary>
        /// Area whose axes define the slot layout. It is the area passed in as fixed, the formula
        /// area itself when it already is the measure's area, or the area GetAreaByCode returns in
        /// MeasDimsSet.
        /// </summary>
        public ZenviVoArea AreaTemplate = null;


        /// <summary>
        /// Used for nested table-data references: the caller sets IsTableDataFormula and then calls
        /// MeasDimsSet itself.
        /// </summary>
        public ZenviVoMeasDims() { }

        /// <summary>
        /// Builds the reference from the argument text of a formula. GetArguments splits
        /// DimsValsString into argument groups; on a non-zero code the constructor returns at once,
        /// with the code and message left in Err. Dictionary names in the groups are treated as
        /// identifiers (IsDicIdnt true), and a null string means a reference with no arguments.
        /// </summary>
        public ZenviVoMeasDims(ZenviVoArea FrmlArea, string MeasCode, string DimsValsString, ZENVIVOIncomeDics IncomeDics, ZenviVoError Err)
        {
            if (DimsValsString != null) // если переменная - строка с параметрами
            {
                List<List<string>> Args;
                if ((Err.ErrCode = GetArguments(DimsValsString, out Args, out Err.ErrMessage)) == 0)
                {
                    MeasDimsSet(FrmlArea, MeasCode, null, true, Args, IncomeDics, Err);
                }
                else return;
            }
            else  //Если указан вот такой тип:
                MeasDimsSet(FrmlArea, MeasCode, null, true, null, IncomeDics, Err);
            // This check has to follow MeasDimsSet, because MeasShtIdnt and FModel are filled
            // there; a negative sheet index skips it.
            int MeasShtId = FModel.Model.GetSheetIdByIdnt(MeasShtIdnt);
            // The formula counts as reading table data when the measure's sheet entry has the
            // table-data group code and the formula area is not the fixed area found for the
            // measure.
            if (MeasShtId >= 0 && Convert.ToString(FModel.Model.General.Values[MeasShtId].ValCode).Equals(Properties.Settings.Default.GnTableDataGroupCode) && FrmlArea != MeasAreaFix)
                IsTableDataFormula = true;
        }

        /// <summary>
        /// Вычисление MeasDims для мапинга
        /// </summary>
        public ZenviVoMeasDims(ZenviVoFullModel FModel, string MeasCode, Dictionary<string, string> DicDV, ZENVIVOIncomeDics IncomeDics, ZenviVoError Err)
        {
            // For mapping, each dictionary/value pair becomes a two-element group whose value is
            // wrapped in double quotes, so the parser turns it into a constant (type 1) action.
            // Keys are dictionary codes (IsDicIdnt false). With no formula area, the model comes
            // from the FModel argument, and IsTableDataFormula is never set on this path.
            if (DicDV != null)
                MeasDimsSet(null, MeasCode, null, false, DicDV.Select(d => new List<string> { d.Key, "\"" + d.Value + "\"" }).ToList(), IncomeDics, Err, FModel);
            else
                MeasDimsSet(null, MeasCode, null, false, null, IncomeDics, Err, FModel);
        }

        /// <summary>
        /// Получение MeasDims для измерения
        /// </summary>
        /// <param name="FrmlArea">Область формулы</param>
        /// <param name="MeasCode">Код показателя</param>
        /// <param name="HierMeasArea">Область иерархии, где измерениями являются имя листа и  имя файла</param>
        /// <param name="IncomeDics">Справочники область Входные параметры</param>
        /// <param name="Err">Объект для ошибок</param>
        public ZenviVoMeasDims(ZenviVoArea FrmlArea, string MeasCode, ZenviVoArea HierMeasArea, ZENVIVOIncomeDics IncomeDics, ZenviVoError Err)
        {
            // HierMeasArea is passed as SetMeasAreaFix: when it is non-null, it becomes both the
            // template and the fixed area and no area search is made. Arguments are not parsed, so
            // only axis defaults fill the slots.
            MeasDimsSet(FrmlArea, MeasCode, HierMeasArea, false, null, IncomeDics, Err);
            // Same table-data check as in the string constructor, done after MeasDimsSet for the
            // same reason.
            int MeasShtId = FModel.Model.GetSheetIdByIdnt(MeasShtIdnt);
            if (MeasShtId >= 0 && Convert.ToString(FModel.Model.General.Values[MeasShtId].ValCode).Equals(Properties.Settings.Default.GnTableDataGroupCode) && FrmlArea != MeasAreaFix)
                IsTableDataFormula = true;
        }

        /// <summary>
        /// Инициализация 
        /// </summary>
        /// <param name="FrmlArea">Область формулы</param>
        /// <param name="MeasCode">КОд показателя</param>
        /// <param name="SetMeasAreaFix">ДОпустимая фикс область показателя</param>
        /// <param name="IsDicIdnt">Истина - ИД пераметров является ИД справочника, Ложь - Код справочника</param>
        /// <param name="Args">Второй вариант - ассоциативный список (Справочник, Значение)</param>
        /// <param name="IncomeDics">Словарь входных справочников (на текущую проверку)</param>
        /// <param name="Err">Объект для ошибок</param>
        /// <param name="FMdl">Модель берется не из переменной, а непосредственно из функции (для мапинга)</param>
        public void MeasDimsSet(ZenviVoArea FrmlArea, string MeasCode, ZenviVoArea SetMeasAreaFix, bool IsDicIdnt, List<List<string>> Args, ZENVIVOIncomeDics IncomeDics, ZenviVoError Err, ZenviVoFullModel FMdl = null)
        {
            //действия, заданные аргументами, по кодам справочников
            Dictionary<string, (int, int, object)> DicActions = new Dictionary<string, (int, int, object)>();
            // p holds the position of ':' in a Dic:Attr value and is later reused for a hierarchy,
            // attribute or version index, or for the position of '{'.
            int p;
            // Every call starts from twelve unset slots (type -1), replacing any earlier actions.
            // Slots 0–4 follow the X positions of the template, 5–9 the Y positions, 10 the sheet
            // dictionary and 11 the workbook dictionary. Each slot is (type, income selection
            // index, payload): 0 current selection, 1 constant code, 2 and 3 shifted selection, 6
            // value or attribute of another dictionary, 7 hierarchy parent, 8 attribute, 9 nested
            // table-data reference, 10 the measure itself.
            Actions = new (int, int, object)[]
            {
                 ( -1, -1, null),  //1
                 ( -1, -1, null),  //2
                 ( -1, -1, null),  //3
                 ( -1, -1, null),  //4
                 ( -1, -1, null),  //5
                 ( -1, -1, null), //6
                 ( -1, -1, null), //7
                 ( -1, -1, null ), //8
                 ( -1, -1, null),  //9
                 ( -1, -1, null),  //10
                 ( -1, -1, null),  //Лист
                 ( -1, -1, null)   //Книга
            };

            // The formula area's model wins over FMdl. If both are null, nothing below runs and
            // Err is left as it was.
            FModel = FrmlArea != null ? FrmlArea.FModel : FMdl;

            if (FModel != null)
            {
                this.IncomeDics = IncomeDics;
                this.MeasCode = MeasCode;
                // An unknown measure sets 5033 and skips everything else, so the slots stay unset
                // and no area is chosen.
                int i_Meas = FModel.Model.GetMeasIdByCode(MeasCode);
                if (i_Meas < 0)
                {
                    Err.ErrCode = 5033;
                    Err.ErrMessage = "Не найден показатель: " + MeasCode;
                }
                else
                {
                    // Attribute positions 6, 7, 2 and 3 of the measure entry give its identifier,
                    // type, area code and sheet code; the sheet and workbook identifiers come from
                    // dedicated model lookups.
                    MeasIdnt = Convert.ToString(FModel.Model.Measures.Values[i_Meas].AttrVals[6]);
                    MeasType = Convert.ToString(FModel.Model.Measures.Values[i_Meas].AttrVals[7]);
                    MeasAreaCode = Convert.ToString(FModel.Model.Measures.Values[i_Meas].AttrVals[2]); //Код области показателя
                    MeasShtCode = Convert.ToString(FModel.Model.Measures.Values[i_Meas].AttrVals[3]); // Код листа показателя
                    MeasShtIdnt = FModel.Model.GetMeasShtIdnt(i_Meas);
                    int i_Sht = FModel.Model.GetSheetIdByIdnt(MeasShtIdnt);
                    MeasWrkBkIdnt = FModel.Model.GetMeasWrkbkIdnt(i_Meas);
                    int i_WrkBk = FModel.Model.GetWrkBookIdByIdnt(MeasWrkBkIdnt);

                    // The lookups return a negative index when the identifier is unknown, which
                    // leaves ShtDicCode or WrkBkDicCode null and the matching slot unset.
                    ShtDicCode = i_Sht >= 0 && Convert.ToInt32(FModel.Model.General.Values[i_Sht].AttrVals[2]) == 5 ? Convert.ToString(FModel.Model.General.Values[i_Sht].AttrVals[4]) : null;
                    WrkBkDicCode = i_WrkBk >= 0 && Convert.ToInt32(FModel.Model.General.Values[i_WrkBk].AttrVals[2]) == 3 ? Convert.ToString(FModel.Model.General.Values[i_WrkBk].AttrVals[4]) : null;
                    // A fixed area from the caller becomes the template directly and skips both
                    // the formula-area test and the search.
                    if (SetMeasAreaFix != null)
                        AreaTemplate = SetMeasAreaFix;
                    else 
                    {
                        // The formula area serves as template only when it is the measure's own
                        // area and, for both sheet and workbook, either no income dictionary is
                        // set or the formula area carries the same value code. It is then also
                        // recorded as the fixed area, which decides MeasAreaFix further down.
                        if (MeasAreaCode != null && FrmlArea != null && MeasAreaCode.Equals(FrmlArea.ObjCode) &&
                            (this.IncomeDics.ShtDic.Item1 == null || (FrmlArea.ShtDic.Item2 != null && FrmlArea.ShtDic.Item2.Equals(this.IncomeDics.ShtDic.Item2.ValCode))) &&
                            (this.IncomeDics.WrkBkDic.Item1 == null || (FrmlArea.WrkBkDic.Item2 != null && FrmlArea.WrkBkDic.Item2.Equals(this.IncomeDics.WrkBkDic.Item2.ValCode))))
                        {
                            AreaTemplate = FrmlArea;
                            SetMeasAreaFix = FrmlArea;
                        }
                        else
                        {
                            // Otherwise the template is searched by area and sheet code with no
                            // sheet or workbook value, in mode 0 for the development repository
                            // and mode 2 elsewhere. The return code becomes Err.ErrCode, so a
                            // failed search stops all later steps.
                            Err.ErrCode = Globals.ThisAddIn.GetAreaByCode(FModel == Globals.ThisAddIn.RepositoryDev ? 0 : 2, MeasAreaCode, MeasShtCode, null, null, out AreaTemplate, out Err.ErrMessage);
                        }
                    }

                    if (Err.ErrCode == 0)
                    {
                        // A null template with no error ends the method quietly, leaving every
                        // slot unset.
                        if (AreaTemplate != null)
                        {
                            TemplateAxisX = AreaTemplate.AxisX;
                            TemplateAxisY = AreaTemplate.AxisY;
                            IsMeasX = (TemplateAxisX.MeasInd >= 0);

                            // One-element groups are switches ($Hj, $Vj, $FIRST, $LAST, $j).
                            // Two-element groups are dictionary = value, or the SCENARIO /
                            // ERRDEFVALUE keywords. Three-element groups are dictionary, keyword
                            // and a braced argument. Dictionary results go into DicActions keyed
                            // by dictionary code, so a later group for the same dictionary
                            // replaces an earlier one. Groups of any other size are ignored.
                            if (Args != null)
                                foreach (List<string> Arg in Args)
                                {
                                    int nSize = Arg.Count();
                                    // The $H and $V prefixes are tested before the bare $j form,
                                    // so "$H3" sets XColRef to 3 rather than reaching
                                    // ExtHeaderRef. Each prefix also accepts a Cyrillic
                                    // alternative.
                                    if (nSize == 1 && Arg[0] != null && Arg[0].Count() > 2 && (Arg[0].Substring(0, 2).Equals("$H") || Arg[0].Substring(0, 2).Equals("$Г")) && int.TryParse(Arg[0].Substring(2), out XColRef)) // $HJ  Строка заголовка
                                        continue;
                                    else if (nSize == 1 && Arg[0] != null && Arg[0].Count() > 2 && (Arg[0].Substring(0, 2).Equals("$V") || Arg[0].Substring(0, 2).Equals("$В")) && int.TryParse(Arg[0].Substring(2), out YRowRef)) // $VJ  Строка заголовка
                                        continue;
                                    else if (nSize == 1 && Arg[0] != null && (Arg[0].Equals("$FIRST") || Arg[0].Equals("$ПЕРВЫЙ")))  //  FIRST
                                        IsGetFirstInd = true;
                                    else if (nSize == 1 && Arg[0] != null && (Arg[0].Equals("$LAST") || Arg[0].Equals("$ПОСЛЕДНИЙ")))  // LAST
                                        IsGetLastInd = true;
                                    else if (nSize == 1 && Arg[0] != null && Arg[0].Count() > 1 && Arg[0].Substring(0, 1).Equals("$") && int.TryParse(Arg[0].Substring(1), out ExtHeaderRef))  // $J  Заголовок
                                        continue;
                                    else if (nSize == 2 && Arg[0] != null)
                                    {
                                        // Keywords are compared after upper-casing and trimming;
                                        // the value that follows is stored exactly as written,
                                        // including any quotes.
                                        if ((Arg[0].ToUpper().Trim().Equals("$SCENARIO") || Arg[0].ToUpper().Trim().Equals("$СЦЕНАРИЙ")) && Arg[1] != null)
                                            ScenId = Arg[1];
                                        else if ((Arg[0].ToUpper().Trim().Equals("ERRDEFVALUE") || Arg[0].ToUpper().Trim().Equals("ЗНАЧПРИОШИБКЕ"))
                                                    && Arg[1] != null)
                                            ErrDefValue = Arg[1];
                                        else
                                        {
                                            // With IsDicIdnt set, the first element is a
                                            // dictionary identifier that the model maps to a code;
                                            // a null result raises 5009. i_SelDic is that
                                            // dictionary's position among the income selections,
                                            // or -1 when it is not one.
                                            string Dicident = IsDicIdnt ? FModel.Model.GetDictionaryCodeByIdnt(Arg[0]) : Arg[0];
                                            string DicCode = Dicident;
                                            if (Dicident != null)
                                            {
                                                int i_SelDic = IncomeDics.IncomeDicsSels.FindIndex(sl => sl.DicCode.Equals(DicCode));

                                                // The first character of the value selects its form:
                                                // quoted constant, <<n>>, <n>, Dic:Attr, bare
                                                // dictionary name, or a table-data measure name. A
                                                // null or empty value raises 5028.
                                                if (Arg[1] != null && Arg[1].Count() > 0)
                                                {
                                                    char[] cArg1 = Arg[1].ToCharArray();
                                                    int nchars = cArg1.Count();
                                                    char FChar = cArg1[0];

                                                    // A value in single or double quotes becomes a
                                                    // constant (type 1). Example: 'North' has 7
                                                    // characters; the scan stops at the closing quote at
                                                    // j = 6 = nchars - 1, and the payload is the 5 inner
                                                    // characters, North. A closing quote at any other
                                                    // position raises 5010.
                                                    if ((nchars > 2 && FChar == '\'') || FChar == '"') { int j = 1; while (j < nchars && cArg1[j] != FChar) j++; if (j == nchars - 1) DicActions[DicCode] = (1, -1, string.Join("", cArg1.Skip(1).Take(nchars - 2))); else { Err.ErrCode = 5010; Err.ErrMessage = "Ожидается завершающая ковычка: " + Arg[1]; return; } }
                                                    else if (nchars > 4 && FChar == '<' && cArg1[1] == '<')
                                                    {
                                                        // <<n>> requires the dictionary to be an income
                                                        // selection (else 5032). Example: <<-1>> has 6
                                                        // characters; the scan stops at j = 4, where two >
                                                        // follow, and 4 = nchars - 2. The inner text -1
                                                        // gives (3, i_SelDic, -1), a shift within the
                                                        // dictionary's own value order.
                                                        if (i_SelDic >= 0)
                                                        {
                                                            int j = 2; while (j < nchars - 1 && (cArg1[j] != '>' || cArg1[j + 1] != '>')) j++;
                                                            if (j == nchars - 2)
                                                            {
                                                                string RelationCode = string.Join("", cArg1.Skip(2).Take(nchars - 4));
                                                                // If the inner text is not an integer, no action is
                                                                // added and no error is raised, so the dimension
                                                                // falls back to the axis default.
                                                                if (int.TryParse(RelationCode, out int q))
                                                                    DicActions[DicCode] = (3, i_SelDic, q); // Строчный справочник
                                                            }
                                                            else { Err.ErrCode = 5012; Err.ErrMessage = "Ожидаются завершающие скобки >>: " + Arg[1]; return; }
                                                        }
                                                        else { Err.ErrCode = 5032; Err.ErrMessage = "Нет соответствующего справочнника в области, где расположена формула: " + Arg[1]; return; }
                                                    }

                                                    else if (nchars > 2 && FChar == '<')
                                                    {
                                                        // <n> requires the dictionary to be an income
                                                        // selection. Example: <1> has 3 characters; the scan
                                                        // stops at j = 2 = nchars - 1, and the inner text 1
                                                        // gives (2, i_SelDic, 1), a shift within the income
                                                        // selection list.
                                                        if (i_SelDic >= 0)
                                                        {
                                                            int j = 1; while (j < nchars && cArg1[j] != '>') j++;
                                                            if (j == nchars - 1 && int.TryParse(string.Join("", cArg1.Skip(1).Take(nchars - 2)), out int q))
                                                                DicActions[DicCode] = (2, i_SelDic, q); //Столбочный справончик
                                                            else { Err.ErrCode = 5013; Err.ErrMessage = "Ожидается завершающая скобка >: " + Arg[1]; }
                                                        }
                                                        else { Err.ErrCode = 5032; Err.ErrMessage = "Нет соответствующего справочнника в области, где расположена формула" + Arg[1]; return; }
                                                    }

                                                    else if ((p = Arg[1].IndexOf(':')) > 0 && p < nchars - 1 &&
                                                             (Dicident = IsDicIdnt ? FModel.Model.GetDictionaryCodeByIdnt(Arg[1].Substring(0, p)) : Arg[1].Substring(0, p)) != null)
                                                    {
                                                        // Dic:Attr form. The part before the first ':' (p
                                                        // above 0 and not the last character) names another
                                                        // dictionary D. If D is an income selection, the
                                                        // action is type 6 with an attribute index, given
                                                        // either as a number below D's attribute count or as
                                                        // a matching FormulaIdent; if neither matches, 5031
                                                        // is raised.
                                                        string DicCode2;
                                                        if (FModel.Model.Dictionaries.TryGetValue(DicCode2 = Dicident, out ZenviVoDictionary D))
                                                        {
                                                            int i_SelDic2 = IncomeDics.IncomeDicsSels.FindIndex(sl => sl.DicCode.Equals(DicCode2));
                                                            if (i_SelDic2 >= 0)
                                                            {
                                                                string Attr_txt = Arg[1].Substring(p + 1);
                                                                if (int.TryParse(Attr_txt, out int j) && j < D.AttrList.Count())
                                                                    DicActions[DicCode] = (6, i_SelDic2, j);
                                                                else if ((j = D.AttrList.FindIndex(a => a.FormulaIdent != null && a.FormulaIdent.Equals(Attr_txt))) >= 0)
                                                                    DicActions[DicCode] = (6, i_SelDic2, j);
                                                                else { Err.ErrCode = 5031; Err.ErrMessage = "Неверное измерение / атрибут" + Arg[1]; }
                                                            }
                                                            else if (DicCode2.Equals(IncomeDics.WrkBkDic.Item1) || DicCode2.Equals(IncomeDics.ShtDic.Item1))
                                                            {

                                                                // If D is instead the income sheet or workbook
                                                                // dictionary, the attribute is read at once from the
                                                                // single value held in WrkBkDic or ShtDic and stored
                                                                // as a constant. If no attribute matches here, no
                                                                // action is added.
                                                                string Attr_txt = Arg[1].Substring(p + 1);
                                                                if (int.TryParse(Attr_txt, out int j) && j < D.AttrList.Count())
                                                                    DicActions[DicCode] = (1, -1, Convert.ToString(((DicCode2.Equals(IncomeDics.WrkBkDic.Item1) ? IncomeDics.WrkBkDic.Item2 : IncomeDics.ShtDic.Item2)).AttrVals[j]));
                                                                else if ((j = D.AttrList.FindIndex(a => a.FormulaIdent != null && a.FormulaIdent.Equals(Attr_txt))) >= 0)
                                                                    DicActions[DicCode] = (1, -1, Convert.ToString(((DicCode2.Equals(IncomeDics.WrkBkDic.Item1) ? IncomeDics.WrkBkDic.Item2 : IncomeDics.ShtDic.Item2)).AttrVals[j]));
                                                            }
                                                            else { Err.ErrCode = 5032; Err.ErrMessage = "Нет соответствующего справочнника в области, где расположена формула" + Arg[1]; return; }
                                                        }
                                                        else { Err.ErrCode = 5031; Err.ErrMessage = "Неверное измерение / атрибут" + Arg[1]; }
                                                    }

                                                    else if ((Dicident = IsDicIdnt ? FModel.Model.GetDictionaryCodeByIdnt(Arg[1]) : Arg[1]) != null)
                                                    {
                                                        // A bare dictionary name as the value maps to (6,
                                                        // index, -1), which GetValCodeByDicsInd reads as
                                                        // that dictionary's selected value code rather than
                                                        // an attribute. The named dictionary must be an
                                                        // income selection, else 5032.
                                                        string DicCode2;
                                                        if (!FModel.Model.Dictionaries.TryGetValue(DicCode2 = Dicident, out ZenviVoDictionary D)) D = null;
                                                        int i_SelDic2 = IncomeDics.IncomeDicsSels.FindIndex(sl => sl.DicCode.Equals(DicCode2));
                                                        if (i_SelDic2 >= 0)
                                                            DicActions[DicCode] = (6, i_SelDic2, -1);
                                                        else { Err.ErrCode = 5032; Err.ErrMessage = "Нет соответствующего справочнника в области, где расположена формула" + Arg[1]; return; }
                                                    }
                                                    else if (FModel.Model.MeasCheck(Arg[1].Trim(), out ZenviVoDicValue Meas))  //Иначе проеряется варианты - измерение, вход./вых. параметры  и таб. секция
                                                    {
                                                        // A measure name is accepted only when attribute 3
                                                        // of its entry equals the table-data group code. A
                                                        // nested instance is built for it with the same
                                                        // formula area and income dictionaries and stored as
                                                        // type 9, so its cell value is read again for each
                                                        // selection. Any other measure raises 5058.
                                                        if (Convert.ToString(Meas.AttrVals[3]) == Properties.Settings.Default.GnTableDataGroupCode)
                                                        {
                                                            ZenviVoMeasDims MTemp = new ZenviVoMeasDims();
                                                            MTemp.IsTableDataFormula = true;
                                                            MTemp.MeasDimsSet(FrmlArea, Meas.ValCode, null, true, null, IncomeDics, Err);
                                                            DicActions[DicCode] = (9, -1, MTemp);
                                                        }
                                                        else { Err.ErrCode = 5058; Err.ErrMessage = "Аргументом справочника в переменной может быть только переменная - табличные данные: " + Arg[1]; return; }
                                                    }
                                                }
                                                else { Err.ErrMessage = "Неверные значения справочника: " + Arg[0]; Err.ErrCode = 5028; return; }
                                            }
                                            else { Err.ErrMessage = "Справочника с указанным идентификатором не существует: " + Arg[0]; Err.ErrCode = 5009; return; }
                                        }
                                    }
                                    else if (nSize == 3 && Arg[0] != null)
                                    {
                                        // Three-element form: dictionary, keyword, and an argument
                                        // in braces in the third element. Dictionary resolution is
                                        // the same as in the two-element form.
                                        string Dicident = IsDicIdnt ? FModel.Model.GetDictionaryCodeByIdnt(Arg[0]) : Arg[0];
                                        string DicCode = Dicident;
                                        if (Dicident != null)
                                        {
                                            // Both the keyword and the argument must be non-empty,
                                            // else 5028. FChar is the first character of the
                                            // argument and must be '{' for the keyword forms.
                                            if (Arg[1] != null && Arg[1].Count() > 0 && Arg[2] != null && Arg[2].Count() > 0)
                                            {
                                                char[] cArg2 = Arg[2].ToCharArray();
                                                int nchars = cArg2.Count();
                                                char FChar = cArg2[0];
                                                // FIRST and LAST drop the first and last characters
                                                // of the argument and ask the model once for the
                                                // first or last value, storing the result as a
                                                // constant. The closing-brace scan is not used here.
                                                if ((Arg[1].ToUpper().Equals("FIRST") || Arg[1].ToUpper().Equals("ПЕРВЫЙ")) && FChar == '{')
                                                {
                                                    int j = 1; while (j < nchars && cArg2[j] != '}') j++;
                                                    string Code = string.Join("", cArg2.Skip(1).Take(nchars - 2));
                                                    DicActions[DicCode] = (1, -1, FModel.GetFirstLastValue(DicCode, Code, true, Err));
                                                }
                                                else if ((Arg[1].ToUpper().Equals("LAST") || Arg[1].ToUpper().Equals("ПОСЛЕДНИЙ")) && FChar == '{')
                                                {
                                                    int j = 1; while (j < nchars && cArg2[j] != '}') j++;
                                                    string Code = string.Join("", cArg2.Skip(1).Take(nchars - 2));
                                                    DicActions[DicCode] = (1, -1, FModel.GetFirstLastValue(DicCode, Code, false, Err));
                                                }
                                                else if ((Arg[1].ToUpper().Equals("PARENT") || Arg[1].ToUpper().Equals("РОДИТЕЛЬ")) && FChar == '{')
                                                {
                                                    // PARENT requires an income selection (5032) and a
                                                    // hierarchy whose identifier equals the braced text.
                                                    // The action (7, index, hierarchy index) later
                                                    // returns the parent code from the selected value's
                                                    // HierLinks.
                                                    ZenviVoDictionary D = FModel.Model.Dictionaries[DicCode];
                                                    int i_SelDic2 = IncomeDics.IncomeDicsSels.FindIndex(sl => sl.DicCode.Equals(DicCode));
                                                    if (i_SelDic2 < 0) { Err.ErrCode = 5032; Err.ErrMessage = "Нет соответствующего справочнника в области, где расположена формула" + Arg[0]; return; }
                                                    int j = 1; while (j < nchars && cArg2[j] != '}') j++;
                                                    string Idnt = string.Join("", cArg2.Skip(1).Take(nchars - 2));
                                                    if (j == nchars - 1 && (p = D.GetHierIndByIdnt(Idnt)) >= 0)
                                                        DicActions[DicCode] = (7, i_SelDic2, p);
                                                    else { Err.ErrCode = 5034; Err.ErrMessage = "Ожидается завершающая скобка } и иерархия с указанным идентификатором: " + Idnt; }
                                                }
                                                else if ((Arg[1].ToUpper().Equals("ATTRIBUTE") || Arg[1].ToUpper().Equals("АТРИБУТ")) && FChar == '{')
                                                {
                                                    // ATTRIBUTE gives (8, index, attribute index), so
                                                    // GetValCodeByDicsInd reads that attribute of the
                                                    // selected value each time. Unbalanced braces or an
                                                    // unknown attribute raise 5035.
                                                    ZenviVoDictionary D = FModel.Model.Dictionaries[DicCode];
                                                    int i_SelDic2 = IncomeDics.IncomeDicsSels.FindIndex(sl => sl.DicCode.Equals(DicCode));
                                                    if (i_SelDic2 < 0) { Err.ErrCode = 5032; Err.ErrMessage = "Нет соответствующего справочнника в области, где расположена формула" + Arg[0]; return; }
                                                    int j = 1; while (j < nchars && cArg2[j] != '}') j++;
                                                    string Idnt = string.Join("", cArg2.Skip(1).Take(nchars - 2));
                                                    if (j == nchars - 1 && (p = D.GetAttrIndByIdnt(Idnt)) >= 0)
                                                        DicActions[DicCode] = (8, i_SelDic2, p);
                                                    else { Err.ErrCode = 5035; Err.ErrMessage = "Ожидается завершающая скобка } и наличие атрибута с указанным идентификатором: " + Idnt; }
                                                }
                                                else if ((Arg[1].ToUpper().Equals("VERSIONS") || Arg[1].ToUpper().Equals("ВЕРСИИ")) && FChar == '{')
                                                {
                                                    // VERSIONS matches the braced text against the
                                                    // ObjCode of FModel.Versions attributes. The value
                                                    // at the same position in the model's Vers is stored
                                                    // as a constant.
                                                    int j = 1; while (j < nchars && cArg2[j] != '}') j++;
                                                    string Idnt = string.Join("", cArg2.Skip(1).Take(nchars - 2));
                                                    if (j == nchars - 1 && (p = FModel.Versions.AttrList.FindIndex(v => v.ObjCode.Equals(Idnt))) >= 0)
                                                    {
                                                        DicActions[DicCode] = (1, -1, FModel.Model.Vers.AttrVals[p]);
                                                    }
                                                    else { Err.ErrCode = 5035; Err.ErrMessage = "Ожидается завершающая скобка } и наличие атрибута с указанным идентификатором: " + Idnt; }
                                                }
                                                else if (FModel.Model.MeasCheck(Arg[1].Trim(), out ZenviVoDicValue Meas))
                                                {
                                                    // A table-data measure in the keyword position takes
                                                    // its own arguments from inside the braces of the
                                                    // third element. Example: for "{x}", p = 0 and q =
                                                    // 2, so Substring(1, 1) gives x, which GetArguments
                                                    // parses. Missing braces raise 5060, and a parse
                                                    // failure returns with GetArguments' code.
                                                    if (Convert.ToString(Meas.AttrVals[3]) == Properties.Settings.Default.GnTableDataGroupCode)
                                                    {
                                                        int q;
                                                        if ((p = Arg[2].IndexOf('{')) >= 0 && (q = Arg[2].IndexOf('}')) > 1)
                                                        {
                                                            if ((Err.ErrCode = GetArguments(Arg[2].Substring(p + 1, q - p - 1), out List<List<string>> ArgsLst, out Err.ErrMessage)) == 0)
                                                            {
                                                                ZenviVoMeasDims MTemp = new ZenviVoMeasDims();
                                                                MTemp.IsTableDataFormula = true;
                                                                MTemp.MeasDimsSet(FrmlArea, Meas.ValCode, null, true, ArgsLst, IncomeDics, Err);
                                                                DicActions[DicCode] = (9, -1, MTemp);
                                                            }
                                                            else return;
                                                        }
                                                        else { Err.ErrCode = 5060; Err.ErrMessage = "Аргументы переменной - табличных данных должны быть в фигурных скобках: " + Arg[2]; return; }
                                                    }
                                                    else { Err.ErrCode = 5058; Err.ErrMessage = "Аргументом справочника в переменной может быть только переменная - табличные данные: " + Arg[1]; return; }
                                                }
                                            }
                                            else { Err.ErrMessage = "Неверные значения справочника: " + Arg[0]; Err.ErrCode = 5028; return; }
                                        }
                                        else { Err.ErrMessage = "Справочника с указанным идентификатором не существует: " + Arg[0]; Err.ErrCode = 5009; return; }
                                    }
                                }


                            // Branches above that set an error without returning also stop here,
                            // before any slot is written.
                            if (Err.ErrCode != 0) return;

                            // For each X position: the measure's own position gets type 10;
                            // otherwise an explicit argument for that dictionary; otherwise the
                            // current selection of the matching income dictionary; otherwise the
                            // value of the income sheet or workbook dictionary when its code
                            // matches. If none applies, the slot stays -1 and adds a null code to
                            // lookups.
                            for (int _x = 0; _x < TemplateAxisX.Dics.Count(); _x++)
                            {
                                if (TemplateAxisX.MeasInd == _x)
                                    Actions[_x + 0] = (10, -1, MeasCode);
                                else if (DicActions.TryGetValue(TemplateAxisX.Dics[_x].Selection.DicCode, out (int, int, object) DicAction))
                                    Actions[_x + 0] = DicAction;
                                else
                                {
                                    int i_SelDic;
                                    if ((i_SelDic = IncomeDics.IncomeDicsSels.FindIndex(sl => sl.DicCode.Equals(TemplateAxisX.Dics[_x].Selection.DicCode))) >= 0)
                                        Actions[_x + 0] = (0, i_SelDic, null);
                                    else if (IncomeDics.ShtDic.Item1 != null && IncomeDics.ShtDic.Item2 != null && IncomeDics.ShtDic.Item1.Equals(TemplateAxisX.Dics[_x].Selection.DicCode))
                                        Actions[_x + 0] = (1, -1, IncomeDics.ShtDic.Item2.ValCode);
                                    else if (IncomeDics.WrkBkDic.Item1 != null && IncomeDics.WrkBkDic.Item2 != null && IncomeDics.WrkBkDic.Item1.Equals(TemplateAxisX.Dics[_x].Selection.DicCode))
                                        Actions[_x + 0] = (1, -1, IncomeDics.WrkBkDic.Item2.ValCode);
                                }
                            }

                            // Same priority for the Y axis, written at offset 5, so Y position 0
                            // lands in slot 5.
                            for (int _y = 0; _y < TemplateAxisY.Dics.Count(); _y++)
                            {
                                if (TemplateAxisY.MeasInd == _y)
                                    Actions[_y + 5] = (10, -1, MeasCode);
                                else if (DicActions.TryGetValue(TemplateAxisY.Dics[_y].Selection.DicCode, out (int, int, object) DicAction))
                                    Actions[_y + 5] = DicAction;
                                else
                                {
                                    int i_SelDic;
                                    if ((i_SelDic = IncomeDics.IncomeDicsSels.FindIndex(sl => sl.DicCode.Equals(TemplateAxisY.Dics[_y].Selection.DicCode))) >= 0)
                                        Actions[_y + 5] = (0, i_SelDic, null);
                                    else if (IncomeDics.ShtDic.Item1 != null && IncomeDics.ShtDic.Item2 != null && IncomeDics.ShtDic.Item1.Equals(TemplateAxisY.Dics[_y].Selection.DicCode))
                                        Actions[_y + 5] = (1, -1, IncomeDics.ShtDic.Item2.ValCode);
                                    else if (IncomeDics.WrkBkDic.Item1 != null && IncomeDics.WrkBkDic.Item2 != null && IncomeDics.WrkBkDic.Item1.Equals(TemplateAxisY.Dics[_y].Selection.DicCode))
                                        Actions[_y + 5] = (1, -1, IncomeDics.WrkBkDic.Item2.ValCode);
                                }
                            }

                            // The sheet slot follows the same priority, so an explicit argument
                            // for the sheet dictionary changes the code GetShtName appends to the
                            // sheet identifier.
                            if (ShtDicCode != null)
                            {
                                int i_SelDicSht;
                                if (DicActions.TryGetValue(ShtDicCode, out (int, int, object) DicAction))
                                    Actions[10] = DicAction;
                                else if ((i_SelDicSht = IncomeDics.IncomeDicsSels.FindIndex(sl => sl.DicCode.Equals(ShtDicCode))) >= 0)
                                    Actions[10] = (0, i_SelDicSht, null);
                                else if (IncomeDics.ShtDic.Item1 != null && IncomeDics.ShtDic.Item2 != null && IncomeDics.ShtDic.Item1.Equals(ShtDicCode))
                                    Actions[10] = (1, -1, IncomeDics.ShtDic.Item2.ValCode);
                                else if (IncomeDics.WrkBkDic.Item1 != null && IncomeDics.WrkBkDic.Item2 != null && IncomeDics.WrkBkDic.Item1.Equals(ShtDicCode))
                                    Actions[10] = (1, -1, IncomeDics.WrkBkDic.Item2.ValCode);
                            }

                            // Workbook slot, same priority. Its code feeds GetWrkBkName and the
                            // area search below.
                            if (WrkBkDicCode != null)
                            {
                                int i_SelDicWrkBk;

                                if (DicActions.TryGetValue(WrkBkDicCode, out (int, int, object) DicAction))
                                    Actions[11] = DicAction;
                                else if ((i_SelDicWrkBk = IncomeDics.IncomeDicsSels.FindIndex(sl => sl.DicCode.Equals(WrkBkDicCode))) >= 0)
                                    Actions[11] = (0, i_SelDicWrkBk, null);
                                else if (IncomeDics.ShtDic.Item1 != null && IncomeDics.ShtDic.Item2 != null && IncomeDics.ShtDic.Item1.Equals(WrkBkDicCode))
                                    Actions[11] = (1, -1, IncomeDics.ShtDic.Item2.ValCode);
                                else if (IncomeDics.WrkBkDic.Item1 != null && IncomeDics.WrkBkDic.Item2 != null && IncomeDics.WrkBkDic.Item1.Equals(WrkBkDicCode))
                                    Actions[11] = (1, -1, IncomeDics.WrkBkDic.Item2.ValCode);
                            }

                            // The area can be fixed now only when neither the sheet nor the
                            // workbook slot depends on the selection, i.e. each is unset (-1) or
                            // constant (1). Outside the development repository with both unset,
                            // the template is reused. Otherwise the area is searched with the
                            // constant codes, in mode 2 outside the development and admin
                            // repositories and mode 1 inside them. A failed search, or a slot of
                            // any other type, leaves MeasAreaFix null.
                            if (SetMeasAreaFix != null)
                                MeasAreaFix = SetMeasAreaFix;
                            else
                            {
                                if (Actions[10].Item1 < 0 || Actions[10].Item1 == 1)
                                {
                                    if (Actions[11].Item1 < 0 || Actions[11].Item1 == 1)
                                    {
                                        if (FModel != Globals.ThisAddIn.RepositoryDev && Actions[10].Item1 < 0 && Actions[11].Item1 < 0)
                                        {
                                            MeasAreaFix = AreaTemplate;
                                        }
                                        else if (FModel != Globals.ThisAddIn.RepositoryDev && FModel != Globals.ThisAddIn.RepositoryAdmin)
                                        {
                                            Err.ErrCode = Globals.ThisAddIn.GetAreaByCode(2, MeasAreaCode, MeasShtCode, Actions[10].Item1 == 1 ? (string)Actions[10].Item3 : null, Actions[11].Item1 == 1 ? (string)Actions[11].Item3 : null, out MeasAreaFix, out Err.ErrMessage);
                                            // Err.ErrCode keeps the failure code while the area is
                                            // cleared, so GetHeadInd will search again on each
                                            // call.
                                            if (Err.ErrCode != 0) MeasAreaFix = null;
                                        }
                                        else
                                        {
                                            Err.ErrCode = Globals.ThisAddIn.GetAreaByCode(1, MeasAreaCode, MeasShtCode, Actions[10].Item1 == 1 ? (string)Actions[10].Item3 : null, Actions[11].Item1 == 1 ? (string)Actions[11].Item3 : null, out MeasAreaFix, out Err.ErrMessage);
                                            if (Err.ErrCode != 0) MeasAreaFix = null;
                                        }
                                    }
                                    else MeasAreaFix = null;
                                }
                                else MeasAreaFix = null;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        ///  Возращает индексы для 'среза' (при необходимости)
        /// </summary>
        /// <param name="MeasArea">Область показателя</param>
        /// <param name="SelStInd">Індексы выбраного справончика (для показателей которые не имеют областей)</param>
        /// <returns></returns>
        public (int, int) GetHeadInd(ZenviVoArea FrmlArea, out ZenviVoArea MeasArea, params int[] SelStInd)
        {
            // A fixed area is used as it is. Otherwise the sheet and workbook codes for the
            // current selection form the key (area code, sheet code, workbook code) into
            // FrmlArea.RefAreas, and only on a miss, or with no formula area, is the area searched
            // (mode 1 for the development repository, 2 elsewhere). The search code is not kept,
            // so a failure shows only as a null MeasArea and the result (-1, -1).
            if (MeasAreaFix != null) MeasArea = MeasAreaFix;
            else
            {
                string _ec;
                string ds_en = Actions[10].Item1 >= 0 ? GetValCodeByDicsInd(10, SelStInd) : null;
                string wb_en = Actions[11].Item1 >= 0 ? GetValCodeByDicsInd(11, SelStInd) : null;
                if (FrmlArea == null ||
                    !FrmlArea.RefAreas.TryGetValue((MeasAreaCode, ds_en, wb_en), out MeasArea))
                {
                                    Globals.ThisAddIn.GetAreaByCode(FModel == Globals.ThisAddIn.RepositoryDev ? 1 : 2,
                                    MeasAreaCode, MeasShtCode, ds_en, wb_en, out MeasArea, out _ec);
                }
            }

            // Indices come from the area's executed data table; without an area, executed data or
            // table, both are -1.
            if (MeasArea != null && MeasArea.ExecData != null && MeasArea.ExecData.ArData != null)
                return GetHeadInd(MeasArea.ExecData.ArData, SelStInd);
            return (-1, -1);
        }


        /// <summary>
        /// Returns (x, y) indices into the table's Data. x is found in Data_XInd by the five codes
        /// from slots 0–4, and y in Data_YInd by the codes from slots 5–9; unset slots put null in
        /// their place in the key. An axis with no dictionaries, or a key that is not found, gives
        /// -1. With the measure on X and $LAST set, y = NElemY - 1, e.g. 11 for 12 elements.
        /// </summary>
        private (int, int) GetHeadInd(ZenviVoDataTable DtTable, params int[] SelStInd)
        {
            (int, int) t = (-1, -1);
            if (DtTable != null)
            {
                int _x;
                if (!IsMeasX && IsGetFirstInd) _x = 0;
                else if (!IsMeasX && IsGetLastInd) _x = DtTable.NElemX - 1;
                else if (DtTable.NDicX <= 0 || !DtTable.Data_XInd.TryGetValue((GetValCodeByDicsInd(0, SelStInd), GetValCodeByDicsInd(1, SelStInd), GetValCodeByDicsInd(2, SelStInd), GetValCodeByDicsInd(3, SelStInd), GetValCodeByDicsInd(4, SelStInd)), out _x))
                    _x = -1;

                int _y;
                if (IsMeasX && IsGetFirstInd) _y = 0;
                else if (IsMeasX && IsGetLastInd) _y = DtTable.NElemY - 1;
                else if (DtTable.NDicY <= 0 || !DtTable.Data_YInd.TryGetValue((GetValCodeByDicsInd(5, SelStInd), GetValCodeByDicsInd(6, SelStInd), GetValCodeByDicsInd(7, SelStInd), GetValCodeByDicsInd(8, SelStInd), GetValCodeByDicsInd(9, SelStInd)), out _y))
                    _y = -1;

                t = (_x, _y);
            }
            return t;
        }

        /// <summary>
        /// Определение CodeValue, исходя из конкретного действия (возможно лучше вынести в атрибуты, так как сейчас нет возможности указать не находящийся в области параметр)
        /// </summary>
        /// <param name="_i_Action">Индекс действия для интересующего измерения</param>
        /// <param name="SelStInd">Индексы справочников входных параметров</param>
        /// <returns></returns>
        public string GetValCodeByDicsInd(int _i_Action, params int[] SelStInd)
        {
            // Turns slot _i_Action into a value code for the current selection. SelStInd must have
            // an entry for every income selection index the action refers to. Type 0 returns
            // Status[k].Item2, the code of the selected entry k, or null when the selection is
            // negative. Unset slots, types 4 and 5, and a type 9 slot with no payload give null.
            string CodeVal = null;
            if (this.Actions[_i_Action].Item1 == 10)  //Записываем показатель конечно!
                CodeVal = Convert.ToString(this.Actions[_i_Action].Item3);
            else if (this.Actions[_i_Action].Item1 == 0) //Ссылка на параметрические  области
                CodeVal = this.Actions[_i_Action].Item2 >= 0 && SelStInd[this.Actions[_i_Action].Item2] >= 0 ? this.IncomeDics.IncomeDicsSels[this.Actions[_i_Action].Item2].Status[SelStInd[this.Actions[_i_Action].Item2]].Item2 : null;
            else if (this.Actions[_i_Action].Item1 == 1) //Ссылка на константу
                CodeVal = Convert.ToString(this.Actions[_i_Action].Item3);
            else if (this.Actions[_i_Action].Item1 >= 2 && this.Actions[_i_Action].Item1 <= 5)// 2 - На столбчарой справ., 3 - Строчный справ.
                CodeVal = GetValCodeByShifthIncDics(this.Actions[_i_Action].Item1, this.Actions[_i_Action].Item2, (int)this.Actions[_i_Action].Item3, SelStInd);
            else if (Actions[_i_Action].Item1 == 6) //если атрибут или мера
            {
                // For types 6 to 8, Status[...].Item1 of the selected entry is the row of that
                // value in IncomeDics. Its attributes or hierarchy links are read from that row,
                // and a negative payload falls back to the value code.
                int i_Dic = IncomeDics.IncomeDicsSels[Actions[_i_Action].Item2].Status[SelStInd[Actions[_i_Action].Item2]].Item1;
                if ((int)Actions[_i_Action].Item3 >= 0) //Если это атрибут
                    CodeVal = Convert.ToString(IncomeDics.IncomeDics[Actions[_i_Action].Item2].Values[i_Dic].AttrVals[(int)Actions[_i_Action].Item3]);
                else
                    CodeVal = Convert.ToString(IncomeDics.IncomeDics[Actions[_i_Action].Item2].Values[i_Dic].ValCode);
            }
            else if (Actions[_i_Action].Item1 == 7) //если параметрическая иерархия - вернет ее родителя
            {
                int i_Dic = IncomeDics.IncomeDicsSels[Actions[_i_Action].Item2].Status[SelStInd[Actions[_i_Action].Item2]].Item1;
                if ((int)Actions[_i_Action].Item3 >= 0) //Иначе Индекс иерархии задан
                    CodeVal = Convert.ToString(IncomeDics.IncomeDics[Actions[_i_Action].Item2].Values[i_Dic].HierLinks[(int)Actions[_i_Action].Item3].Item2);
                else
                    CodeVal = Convert.ToString(IncomeDics.IncomeDics[Actions[_i_Action].Item2].Values[i_Dic].ValCode);
            }
            else if (Actions[_i_Action].Item1 == 8) //если атрибут параметрического справочника - вернет его значение
            {
                int i_Dic = IncomeDics.IncomeDicsSels[Actions[_i_Action].Item2].Status[SelStInd[Actions[_i_Action].Item2]].Item1;
                if ((int)Actions[_i_Action].Item3 >= 0) //Иначе Индекс атрибута задан
                    CodeVal = Convert.ToString(IncomeDics.IncomeDics[Actions[_i_Action].Item2].Values[i_Dic].AttrVals[(int)Actions[_i_Action].Item3]);
                else
                    CodeVal = Convert.ToString(IncomeDics.IncomeDics[Actions[_i_Action].Item2].Values[i_Dic].ValCode);
            }
            else if (Actions[_i_Action].Item1 == 9 && Actions[_i_Action].Item3 != null) //Если показатель - рассчитываемые параметры // For tableData
            {
                // Type 9 evaluates the nested table-data reference for the same selection without
                // type conversion, resolving its own area. The cell value, turned into a string,
                // becomes this dimension's code.
                CodeVal = Convert.ToString(((ZenviVoMeasDims)Actions[_i_Action].Item3).GetValue(false, null, SelStInd));
            }
            return CodeVal;
        }

        /// <summary>
        /// Возвращает значение кода измерения со сдвигом на входном параметре
        /// </summary>
        /// <param name="_d_IncDics">Индекс входного параметра со сдвигом</param>
        /// <param name="SelStInd">Индексы справочников входных параметров</param>
        /// <returns></returns>
        public string GetValCodeByShifthIncDics(int ActnType, int _d_IncDics, int Shift, params int[] SelStInd)
        {
            // Type 2 shifts within the selection list. Example: SelStInd[d] = 3 and Shift = -1
            // give 2, and with 5 selected entries (DicsSels_NVals) Status[2].Item2 is returned;
            // Shift = +2 gives 5, outside 0..4, so the result is null.
            if (ActnType == 2)//(2, i_SelDic, q); //Столбочный справончик
            {
                int i_padost = SelStInd[_d_IncDics] + Shift;
                return i_padost >= 0 && i_padost < IncomeDics.DicsSels_NVals[_d_IncDics] ? this.IncomeDics.IncomeDicsSels[_d_IncDics].Status[i_padost].Item2 : null;
            }
            else if (ActnType == 3)//(3, i_SelDic, q); // Строчный справочник
            {
                // Type 3 shifts within the whole dictionary: the selected entry's row
                // (Status.Item1) plus Shift, checked against Dics_NVals, and that row's ValCode is
                // returned. Example: row 7 with Shift -1 gives row 6.
                int i_padost = IncomeDics.IncomeDicsSels[_d_IncDics].Status[SelStInd[_d_IncDics]].Item1 + Shift;
                return i_padost >= 0 && i_padost < IncomeDics.Dics_NVals[_d_IncDics] ? this.IncomeDics.IncomeDics[_d_IncDics].Values[i_padost].ValCode : null;
            }
            else
                return null;
        }

        /// <summary>
        /// Reads the measure's cell for the selection. With a table given, the indices are looked
        /// up in it directly. Otherwise the area is resolved as in GetHeadInd without a formula
        /// area, so RefAreas is not consulted for an area that is not fixed. Either index negative
        /// returns ErrDefValue, which may be null. With IsConvertToType, the raw object is
        /// converted to MeasType and the conversion message is discarded.
        /// </summary>
        public object GetValue(bool IsConvertToType, ZenviVoDataTable AreaDatable, params int[] SelStInd)//
        {
            if (AreaDatable != null)
            {
                (int, int) Cd = GetHeadInd(AreaDatable, SelStInd);
                if (Cd.Item1 >= 0 && Cd.Item2 >= 0)
                {
                    object ogh = AreaDatable.Data[Cd.Item1, Cd.Item2];
                    return IsConvertToType ? DefaultFunctions.ConvertToType(ogh, MeasType, null, false, out string _) : ogh;
                }
                else return ErrDefValue;
            }
            else
            {
                (int, int) Cd = GetHeadInd(null, out ZenviVoArea MeasArea, SelStInd);
                if (Cd.Item1 >= 0 && Cd.Item2 >= 0 && MeasArea != null && MeasArea.ExecData != null && MeasArea.ExecData.ArData != null && MeasArea.ExecData.ArData.Data != null)
                {
                    object ogh = MeasArea.ExecData.ArData.Data[Cd.Item1, Cd.Item2];
                    return IsConvertToType ? DefaultFunctions.ConvertToType(ogh, MeasType, null, false, out string _) : ogh;
                }
                else return ErrDefValue;
            }
        }

        // Устанавливает действие на измерение данные показателя
        public string GetAdress(ZenviVoArea FrmlArea, int _i_action, (int, int, object) NewAction, ref ZenviVoError Err, params int[] SelStInd)
        {
            // Overwrites slot _i_action on this instance before building the address, so later
            // calls on the same instance see the new action too.
            Actions[_i_action] = NewAction;
            string _b = GetAdress(FrmlArea, ref Err, SelStInd);
            return _b;
        }

        /// <summary>
        ///  Возвращает адрес ячейки в показателе 
        /// </summary>
        /// <param name="FrmlArea">Область, в которой расположена формула</param>
        /// <param name="Err">Ссылка на ошибку</param>
        /// <param name="SelStInd">Индексы справочников входных параметров</param>
        /// <returns></returns>
        public string GetAdress(ZenviVoArea FrmlArea, ref ZenviVoError Err, params int[] SelStInd)
        {
            // Three outcomes: a literal value for table-data formulas outside the measure's fixed
            // area, a GetAETVal call in scenario mode, or a cell reference. FrmlArea.ObjCode is
            // read here only when MeasAreaFix is not null.
            if (IsTableDataFormula && (MeasAreaFix == null || !FrmlArea.ObjCode.Equals(MeasAreaFix.ObjCode))) // Результат вычислений
            {
                object ogh = GetValue(false, null, SelStInd);
                // Strings come back in double quotes, booleans as quoted words for yes and no, and
                // other values in invariant culture (1.5 keeps its dot). Null gives an empty
                // string.
                if (ogh != null)
                {
                    Type vType = ogh.GetType();
                    if (vType == typeof(string)) return "\"" + (string)ogh + "\"";
                    else if (vType == typeof(bool)) return (bool)ogh ? "\"да\"" : "\"нет\"";
                    else
                        return Convert.ToString(ogh, CultureInfo.InvariantCulture);
                }
                else
                    return "";
            }
            else if (this.ScenId != null) // Если сценарий, область формирует запрос в журнале
            {
                // Each set slot except the measure's own is appended as a quoted argument: X slots
                // first, then Y, then sheet and workbook. Example: ScenId S1, MeasIdnt M1, slot 0
                // giving R1, slot 5 holding the measure and nothing else set yields
                // GetAETVal("S1","M1","R1").
                string Args = (this.Actions[0].Item1 >= 0 && this.Actions[0].Item1 != 10 ? ",\"" + this.GetValCodeByDicsInd(0, SelStInd) + "\"" : null) + //6
                        (this.Actions[1].Item1 >= 0 && this.Actions[1].Item1 != 10 ? ",\"" + this.GetValCodeByDicsInd(1, SelStInd) + "\"" : null) + //5
                        (this.Actions[2].Item1 >= 0 && this.Actions[2].Item1 != 10 ? ",\"" + this.GetValCodeByDicsInd(2, SelStInd) + "\"" : null) + //4
                        (this.Actions[3].Item1 >= 0 && this.Actions[3].Item1 != 10 ? ",\"" + this.GetValCodeByDicsInd(3, SelStInd) + "\"" : null) + //3
                        (this.Actions[4].Item1 >= 0 && this.Actions[4].Item1 != 10 ? ",\"" + this.GetValCodeByDicsInd(4, SelStInd) + "\"" : null) +//2
                        (this.Actions[5].Item1 >= 0 && this.Actions[5].Item1 != 10 ? ",\"" + this.GetValCodeByDicsInd(5, SelStInd) + "\"" : null) +//9
                        (this.Actions[6].Item1 >= 0 && this.Actions[6].Item1 != 10 ? ",\"" + this.GetValCodeByDicsInd(6, SelStInd) + "\"" : null) +//8
                        (this.Actions[7].Item1 >= 0 && this.Actions[7].Item1 != 10 ? ",\"" + this.GetValCodeByDicsInd(7, SelStInd) + "\"" : null) +//7
                        (this.Actions[8].Item1 >= 0 && this.Actions[8].Item1 != 10 ? ",\"" + this.GetValCodeByDicsInd(8, SelStInd) + "\"" : null) +//4
                        (this.Actions[9].Item1 >= 0 && this.Actions[9].Item1 != 10 ? ",\"" + this.GetValCodeByDicsInd(9, SelStInd) + "\"" : null) +//5
                        (this.Actions[10].Item1 >= 0 ? ",\"" + this.GetValCodeByDicsInd(10, SelStInd) + "\"" : null)						+
                        (this.Actions[11].Item1 >= 0 ? ",\"" + this.GetValCodeByDicsInd(11, SelStInd) + "\"" : null);

                return "GetAETVal(\"" + ScenId + "\",\"" + MeasIdnt + "\"" + Args + ")";
            }
            else
            {
                string Adress = null;
                (int, int) Cd = GetHeadInd(FrmlArea, out ZenviVoArea MeasArea, SelStInd);
                // A reference requires the area to have a range (ExecData.Rng); otherwise the
                // result is ErrDefValue or error 5030 with the area's name.
                if (MeasArea != null && MeasArea.ExecData != null && MeasArea.ExecData.Rng != null)
                {
                    // 0 means the same sheet and no prefix; 1 adds the sheet name from GetShtName;
                    // 2 also puts [book.ext] from GetWrkBkName in front of it.
                    int rshtwrb = CheckShtWrkBk(FrmlArea, MeasArea);
                    // Header modes are tried in the order $j, $Hj, $Vj, and only the first one set
                    // is used; with none set, the plain data cell is addressed.
                    if (this.ExtHeaderRef >= 0)
                    {
                        if (this.IsMeasX)
                        {
                            // Measure on X: the row is XData plus x, and the column is header line
                            // ExtHeaderRef after the HeaderXCount header columns. Example: Y 2,
                            // HeaderXCount 3 and ExtHeaderRef 1 give column number 5; XData 10 and
                            // x 4 give row 14. A negative x is replaced by 0 when the axis
                            // dictionary count is negative.
                            if (MeasArea.ExecData.ArData.NDicX < 0 || Cd.Item1 >= 0)
                            {
                                ZenviVoRange _r_ = MeasArea.ExecData.Rng;
                                if (rshtwrb == 2)
                                    Adress = "[" + GetWrkBkName(SelStInd) + "." + Properties.Settings.Default.FileExtention + "]" + GetShtName(SelStInd) + "!" + DefaultFunctions.GetABCExcAdr(_r_.Y + _r_.HeaderXCount + this.ExtHeaderRef - 1) + (_r_.XData + (Cd.Item1 < 0 ? 0 : Cd.Item1)).ToString();
                                else if (rshtwrb == 1) Adress = GetShtName(SelStInd) + "!" + DefaultFunctions.GetABCExcAdr(_r_.Y + _r_.HeaderXCount + this.ExtHeaderRef - 1) + (_r_.XData + (Cd.Item1 < 0 ? 0 : Cd.Item1)).ToString();
                                else Adress = DefaultFunctions.GetABCExcAdr(_r_.Y + _r_.HeaderXCount + this.ExtHeaderRef - 1) + (_r_.XData + (Cd.Item1 < 0 ? 0 : Cd.Item1)).ToString();
                            }
                            else if (this.ErrDefValue != null) Adress = this.ErrDefValue;
                            else
                            {
                                // The returned text begins with an apostrophe and names the code.
                                // Err also records the formula area, the measure area and the
                                // formula area's name for the report.
                                Adress = "'ERR:5043";
                                Err.ErrCode = 5043;
                                Err.FrmlAreaCode = FrmlArea.ObjCode;
                                Err.MeasAreaCode = this.MeasAreaCode;
                                Err.ErrLocation = FrmlArea.ObjName;
                                Err.ErrMessage = "Не найдена ячейка (из-за выхода за диапазон или ошибки определения среза данных) в области '" + FModel.Model.General.Values[FModel.Model.GetGnIdByCode(MeasAreaCode)].ValName + "'";
                            }
                        }
                        else
                        {
                            // Measure on Y: the column is YData plus y, and the row is header line
                            // ExtHeaderRef after the HeaderYCount header rows, mirroring the X
                            // case.
                            if (MeasArea.ExecData.ArData.NDicY < 0 || Cd.Item2 >= 0)
                            {
                                ZenviVoRange _r_ = MeasArea.ExecData.Rng;
                                if (rshtwrb == 2)
                                    Adress = "[" + GetWrkBkName(SelStInd) + "." + Properties.Settings.Default.FileExtention + "]" + GetShtName(SelStInd) + "!" + DefaultFunctions.GetABCExcAdr(_r_.YData + (Cd.Item2 < 0 ? 0 : Cd.Item2)) + (_r_.X + _r_.HeaderYCount + this.ExtHeaderRef - 1).ToString();
                                else if (rshtwrb == 1)
                                    Adress = GetShtName(SelStInd) + "!" + DefaultFunctions.GetABCExcAdr(_r_.YData + (Cd.Item2 < 0 ? 0 : Cd.Item2)) + (_r_.X + _r_.HeaderYCount + this.ExtHeaderRef - 1).ToString();
                                else Adress = DefaultFunctions.GetABCExcAdr(_r_.YData + (Cd.Item2 < 0 ? 0 : Cd.Item2)) + (_r_.X + _r_.HeaderYCount + this.ExtHeaderRef - 1).ToString();
                            }

                            else if (this.ErrDefValue != null) Adress = this.ErrDefValue;
                            else
                            {
                                Adress = "'ERR:5043";
                                Err.ErrCode = 5043;
                                Err.FrmlAreaCode = FrmlArea.ObjCode;
                                Err.MeasAreaCode = this.MeasAreaCode;
                                Err.ErrLocation = FrmlArea.ObjName;
                                Err.ErrMessage = "Не найдена ячейка (из-за выхода за диапазон или ошибки определения среза данных) в области '" + FModel.Model.General.Values[FModel.Model.GetGnIdByCode(MeasAreaCode)].ValName + "'";
                            }
                        }
                    }
                    else if (this.XColRef >= 0)
                    {
                        // $Hj: column j counted from the area's first column (Y + j - 1), row from
                        // the data index x. Example: Y 2 and j 1 give column number 2; XData 10
                        // and x 3 give row 13.
                        if (MeasArea.ExecData.ArData.NDicX < 0 || Cd.Item1 >= 0)
                        {
                            ZenviVoRange _r_ = MeasArea.ExecData.Rng;
                            if (rshtwrb == 2)
                                Adress = "[" + GetWrkBkName(SelStInd) + "." + Properties.Settings.Default.FileExtention + "]" + GetShtName(SelStInd) + "!" + DefaultFunctions.GetABCExcAdr(_r_.Y + this.XColRef - 1) + (_r_.XData + (Cd.Item1 < 0 ? 0 : Cd.Item1)).ToString();
                            else if (rshtwrb == 1) Adress = GetShtName(SelStInd) + "!" + DefaultFunctions.GetABCExcAdr(_r_.Y + this.XColRef - 1) + (_r_.XData + (Cd.Item1 < 0 ? 0 : Cd.Item1)).ToString();
                            else Adress = DefaultFunctions.GetABCExcAdr(_r_.Y + this.XColRef - 1) + (_r_.XData + (Cd.Item1 < 0 ? 0 : Cd.Item1)).ToString();
                        }
                        else if (this.ErrDefValue != null) Adress = this.ErrDefValue;
                        else
                        {
                            Adress = "'ERR:5043";
                            Err.ErrCode = 5043;
                            Err.FrmlAreaCode = FrmlArea.ObjCode;
                            Err.MeasAreaCode = this.MeasAreaCode;
                            Err.ErrLocation = FrmlArea.ObjName;
                            Err.ErrMessage = "Не найдена ячейка (из-за выхода за диапазон или ошибки определения среза данных) в области '" + FModel.Model.General.Values[FModel.Model.GetGnIdByCode(MeasAreaCode)].ValName + "'";
                        }
                    }
                    else if (this.YRowRef >= 0)
                    {
                        // $Vj: row j counted from the area's first row (X + j - 1), column from
                        // the data index y.
                        if (MeasArea.ExecData.ArData.NDicY < 0 || Cd.Item2 >= 0)
                        {
                            ZenviVoRange _r_ = MeasArea.ExecData.Rng;
                            if (rshtwrb == 2)
                                Adress = "[" + GetWrkBkName(SelStInd) + "." + Properties.Settings.Default.FileExtention + "]" + GetShtName(SelStInd) + "!" + DefaultFunctions.GetABCExcAdr(_r_.YData + (Cd.Item2 < 0 ? 0 : Cd.Item2)) + (_r_.X + this.YRowRef - 1).ToString();
                            else if (rshtwrb == 1)
                                Adress = GetShtName(SelStInd) + "!" + DefaultFunctions.GetABCExcAdr(_r_.YData + (Cd.Item2 < 0 ? 0 : Cd.Item2)) + (_r_.X + this.YRowRef - 1).ToString();
                            else Adress = DefaultFunctions.GetABCExcAdr(_r_.YData + (Cd.Item2 < 0 ? 0 : Cd.Item2)) + (_r_.X + this.YRowRef - 1).ToString();
                        }

                        else if (this.ErrDefValue != null) Adress = this.ErrDefValue;
                        else
                        {
                            Adress = "'ERR:5043";
                            Err.ErrCode = 5043;
                            Err.FrmlAreaCode = FrmlArea.ObjCode;
                            Err.MeasAreaCode = this.MeasAreaCode;
                            Err.ErrLocation = FrmlArea.ObjName;
                            Err.ErrMessage = "Не найдена ячейка (из-за выхода за диапазон или ошибки определения среза данных) в области '" + FModel.Model.General.Values[FModel.Model.GetGnIdByCode(MeasAreaCode)].ValName + "'";
                        }
                    }
                    else
                    {
                        // Plain cell: each index must be found unless that axis has exactly zero
                        // dictionaries, in which case 0 is used. Example: YData 4 and y 2 give
                        // column number 6; XData 10 and x 0 give row 10.
                        if ((MeasArea.ExecData.ArData.NDicX == 0 || Cd.Item1 >= 0) && (MeasArea.ExecData.ArData.NDicY == 0 || Cd.Item2 >= 0))
                        {
                            ZenviVoRange _r_ = MeasArea.ExecData.Rng;
                            if (rshtwrb == 2)
                                Adress = "[" + GetWrkBkName(SelStInd) + "." + Properties.Settings.Default.FileExtention + "]" + GetShtName(SelStInd) + "!" + DefaultFunctions.GetABCExcAdr(_r_.YData + (Cd.Item2 < 0 ? 0 : Cd.Item2)) + (_r_.XData + (Cd.Item1 < 0 ? 0 : Cd.Item1)).ToString();
                            else if (rshtwrb == 1)
                                Adress = GetShtName(SelStInd) + "!" + DefaultFunctions.GetABCExcAdr(_r_.YData + (Cd.Item2 < 0 ? 0 : Cd.Item2)) + (_r_.XData + (Cd.Item1 < 0 ? 0 : Cd.Item1)).ToString();
                            else Adress = DefaultFunctions.GetABCExcAdr(_r_.YData + (Cd.Item2 < 0 ? 0 : Cd.Item2)) + (_r_.XData + (Cd.Item1 < 0 ? 0 : Cd.Item1)).ToString();
                        }

                        else if (this.ErrDefValue != null) Adress = this.ErrDefValue;
                        else
                        {
                            Adress = "'ERR:5043";
                            Err.ErrCode = 5043;
                            Err.FrmlAreaCode = FrmlArea.ObjCode;
                            Err.MeasAreaCode = this.MeasAreaCode;
                            Err.ErrLocation = FrmlArea.ObjName;
                            // Here the area name is looked up only when its code is known;
                            // otherwise the message carries an empty name.
                            Err.ErrMessage = "Не найдена ячейка (из-за выхода за диапазон или ошибки определения среза данных) в области '" + (FModel.Model.GetGnIdByCode(MeasAreaCode) >= 0 ? FModel.Model.General.Values[FModel.Model.GetGnIdByCode(MeasAreaCode)].ValName : "") + "'";
                        }
                    }
                }
                else if (this.ErrDefValue != null) Adress = this.ErrDefValue;
                else
                {
                    // The range is missing, so no address can be formed; the same error fields are
                    // filled as for 5043.
                    Adress = "'ERR:5030";
                    Err.ErrCode = 5030;
                    Err.FrmlAreaCode = FrmlArea.ObjCode;
                    Err.MeasAreaCode = this.MeasAreaCode;
                    Err.ErrLocation = FrmlArea.ObjName;
                    Err.ErrMessage = "Не открыта область '" + (FModel.Model.GetGnIdByCode(MeasAreaCode) >= 0 ? FModel.Model.General.Values[FModel.Model.GetGnIdByCode(MeasAreaCode)].ValName : "") + "' в листе Excel";
                }
                return Adress;
            }

        }


        /// <summary>
        /// Возвращает верное имя листа
        /// </summary>
        /// <param name="SelStInd">Индексы справочников входных параметров</param>
        /// <returns></returns>
        public string GetShtName(params int[] SelStInd)
        {
            // With the sheet slot set, the name is MeasShtIdnt, an underscore and the current
            // sheet code, e.g. Data and 01 give Data_01. A name with a space or hyphen is wrapped
            // in single quotes for the reference. Null when the sheet identifier is unknown.
            if (MeasShtIdnt != null)
            {
                if (Actions[10].Item1 >= 0)
                {
                    string dh = MeasShtIdnt + "_" + GetValCodeByDicsInd(10, SelStInd);
                    return !(dh.Contains(' ') || dh.Contains('-')) ? dh : "'" + dh + "'";
                }
                else
                    return (MeasShtIdnt.Contains(' ') || MeasShtIdnt.Contains('-')) ? "'" + MeasShtIdnt + "'" : MeasShtIdnt;
            }
            return null;
        }

        /// <summary>
        /// Возвращает верное имя книги
        /// </summary>
        /// <param name="SelStInd">Индексы справочников входных параметров</param>
        /// <returns></returns>
        public string GetWrkBkName(params int[] SelStInd)
        {
            // Passes the workbook code of the current selection (when slot 11 is set) and the
            // model's version to GetExcelFileName; GetAdress adds the extension and brackets.
            return Globals.ThisAddIn.GetExcelFileName(false, MeasWrkBkIdnt, Actions[11].Item1 >= 0 ? GetValCodeByDicsInd(11, SelStInd) : null, FModel.Model.Vers);
        }

        /// <summary>
        /// Проверяет соответствие книг и листов
        /// </summary>
        /// <param name="FrmlArea">Область, в которой расположена формула</param>
        /// <param name="MeasArea">Область расположения показателя</param>
        /// <returns></returns>
        public int CheckShtWrkBk(ZenviVoArea FrmlArea, ZenviVoArea MeasArea)
        {

            // The same area object needs no prefix.
            if (FrmlArea == MeasArea)
                return 0;  //не нужны ссылка ни на лист, ни па книгу
            // In the development and admin repositories only sheets are compared: a different
            // identifier, or a different sheet dictionary value, gives 1.
            if (FrmlArea.FModel == Globals.ThisAddIn.RepositoryDev || FrmlArea.FModel == Globals.ThisAddIn.RepositoryAdmin)
            {
                if (!FrmlArea.ShtIdnt.Equals(MeasArea.ShtIdnt)) return 1;
                else if ((FrmlArea.ShtDic.Item2 != null && !FrmlArea.ShtDic.Item2.Equals(MeasArea.ShtDic.Item2)) ||
                         (FrmlArea.ShtDic.Item2 == null && MeasArea.ShtDic.Item2 != null))
                    return 1;
            }
            else
            {
                // Elsewhere the workbook is compared first: a different identifier or workbook
                // dictionary value gives 2, and only after that is the sheet compared, giving 1.
                if (!FrmlArea.WrkBkIdnt.Equals(MeasArea.WrkBkIdnt))
                    return 2;
                else if ((FrmlArea.WrkBkDic.Item2 != null && !FrmlArea.WrkBkDic.Item2.Equals(MeasArea.WrkBkDic.Item2)) ||
                         (FrmlArea.WrkBkDic.Item2 == null && MeasArea.WrkBkDic.Item2 != null))
                    return 2;
                else
                {
                    if (!FrmlArea.ShtIdnt.Equals(MeasArea.ShtIdnt))
                        return 1;
                    else if ((FrmlArea.ShtDic.Item2 != null && !FrmlArea.ShtDic.Item2.Equals(MeasArea.ShtDic.Item2)) ||
                         (FrmlArea.ShtDic.Item2 == null && MeasArea.ShtDic.Item2 != null))
                        return 1;
                }
            }
            return 0; //не нужны ссылка ни на лист, ни па книгу
        }
    }
}
