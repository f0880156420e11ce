/*
 * Holds a formula object that can be copied field by field, and a parser that breaks an argument
 * string into lists of tokens. GetArguments splits the string at commas or semicolons outside
 * braces, then cuts each argument at spaces, quotes and braces. When a piece ends in a quote or an
 * opening brace, it calls GetStatement to take the whole quoted or braced run as one token. Both
 * parser methods share a span array in which each piece's End is the index of the separator that
 * followed it. GetStatement reports a missing closer through a shared error object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ElveBex;
using ElveBex.ZENVIVOData;
using MSEx = Microsoft.Office.Interop.Excel;

namespace ElveBex.ZENVIVOData
{
    [Serializable]
    public class ZENVIVOComFormula : DraroTro.ZenviVoObject
    {
        public ZenviVoFilterExpression Expr = new ZenviVoFilterExpression();

        /// <summary>
        /// Copies the identifying fields and the type into Dest; Expr goes through its own Clone,
        /// and a null Expr stays null.
        /// </summary>
        public void Copy(ZENVIVOComFormula Dest)
        {
            Dest.ObjCode = ObjCode;
            Dest.ObjName = ObjName;
            Dest.FormulaIdent = FormulaIdent;
            Dest.ObjType = ObjType;
            Dest.Expr = Expr == null ? null : Expr.Clone();
        }

        public ZENVIVOComFormula Clone()
        {
            ZENVIVOComFormula R = new ZENVIVOComFormula();
            this.Copy(R);
            return R;
        }
    }

    // Формулы
    public class ZENVIVOFormulasParser
    {
        /// <summary>
        /// Returns 0 and fills Res with one token list per non-empty argument. Example: "a 'b c',
        /// {x}" gives [["a", "'b c'"], ["{x}"]]. On an unclosed quote or brace it stops at once,
        /// sets ErrMessage and returns that error code, leaving Res with the arguments finished so
        /// far.
        /// </summary>
        public int GetArguments(string ArgString, out List<List<string>> Res, out string ErrMessage)
        {
            int Result = 0;
            ErrMessage = null;
            Res = new List<List<string>>();

            char[] ArgChars = ArgString.ToCharArray();
            int w = 0;
            int NW = ArgChars.Count();
            int k = 0;
            int Level = 0;
            string[] sSplit;
            char[] sp = { ' ', '\'', '"', '{', '}' };
            (int Beg, int End)[] sSpan;
            int NSavCmd, sl;
            char[] s;
            int NSplit, sw;
            List<string> LR;

            char c;

            string Cm;
            DraroTro.ZenviVoError Err = new DraroTro.ZenviVoError();
            while (w < NW)
            {

                // Scans to the next comma or semicolon at brace depth 0; separators inside braces
                // stay part of the argument.
                while (w < NW && (Level > 0 || !(ArgChars[w] == ',' || ArgChars[w] == (';'))))
                {
                    switch (ArgChars[w])
                    {
                        case '{':
                            Level++;
                            break;
                        case '}':
                            Level--;
                            break;
                    }
                    w++;
                }

                // k == w means an empty argument, as between two adjacent commas, and adds no
                // list.
                if (k < w)
                {
                    string ss = new string(ArgChars, k, w - k);
                    LR = new List<string>();

                    s = ss.ToCharArray();
                    NSavCmd = s.Count();
                    sSplit = ss.Split(sp);
                    sl = sSplit.Count();
                    sSpan = new (int Beg, int End)[sl];
                    sw = 0;
                    for (int I = 0; I < sl; I++)
                    {
                        NSplit = sSplit[I].Count();
                        sSpan[I] = (sw, sw + NSplit);
                        sw += NSplit + 1;
                    }

                    for (int I = 0; I < sl; I++)
                    {
                        // Non-empty pieces become tokens as they are; the separator after the
                        // piece then decides whether a quoted or braced token starts.
                        if (sSpan[I].End - sSpan[I].Beg > 0) LR.Add(string.Join("", s.Skip(sSpan[I].Beg).Take(sSpan[I].End - sSpan[I].Beg)));
                        if (sSpan[I].End < NSavCmd)
                        {
                            c = s[sSpan[I].End];
                            switch (c)
                            {
                                case '\'':
                                case '"':
                                    if ((Cm = GetStatement(sSpan, s, c, c, true, ref I, sl, NSavCmd, Err)) != null) LR.Add(Cm); else
                                    {
                                        ErrMessage = Err.ErrMessage;
                                        return Err.ErrCode;
                                    }

                                    break;
                                case '{':
                                    if ((Cm = GetStatement(sSpan, s, '{', '}', true, ref I, sl, NSavCmd, Err)) != null) LR.Add(Cm); else
                                    {
                                        ErrMessage = Err.ErrMessage;
                                        return Err.ErrCode;
                                    }

                                    break;
                            }
                        }
                    }

                    Res.Add(LR);
                }
                // Steps past the comma or semicolon (or past the end) and resets the depth, so the
                // next argument starts clean.
                w++;
                Level = 0;
                k = w;
            }
            return Result;
        }

        /// <summary>
        /// Starts at piece _w, whose trailing separator is the opener, and walks the trailing
        /// separators of later pieces, counting nested pairs, until a Close at depth 1; _w is left
        /// on that piece. With IsIncl the token runs from opener to closer inclusive, otherwise
        /// only the text between them, or "" if nothing is there. Example: "{a{b}c}" returns the
        /// whole string, because the inner '}' only lowers the depth. With no closer it returns
        /// null and sets Err to code 5007.
        /// </summary>
        public string GetStatement(
            (int Beg, int End)[] Span, char[] Chars,           // Список п позиций слов
            char Open, char Close,                             // Открывающая / закрывающая кавычки (скобоки)
            bool IsIncl,                                       // Включать в результат кавычки или нет
            ref int _w, int NW, int NChars,                    // w - текущий индекс; NChars - число символов в команде
            DraroTro.ZenviVoError Err
            )
        {
            string Result = null;
            int w = _w;                                  // Текущая позтиция в строке
            // Both callers pass the character at this position as Open, so the depth starts at 1.
            int CurPrn = Chars[Span[_w].End] == Open ? 1 : 0;
            _w++;
            // Найдем закрывающую кавычку, учитывая вложенные кавычки (с учетом схем (здесь  и дальше -{), начинающихся с кавычки)
            while (_w < NW && Span[_w].End < NChars && (Chars[Span[_w].End] != Close || CurPrn > 1))
            {
                // When Open equals Close, as with quotes, the loop stops at the first match before
                // counting it, so quotes do not nest.
                if (Chars[Span[_w].End] == Open) CurPrn++;
                if (Chars[Span[_w].End] == Close) CurPrn--;
                _w++;
            }

            // Succeeds only if the loop stopped on a real separator, not by running out of pieces
            // or reaching the final piece, whose End is the string length.
            if (_w < NW && Span[_w].End < NChars)
            {                // Все в порядке!
                // Example for "a 'b c'": the opener is at 2 and the closer at 6, so the inclusive
                // form takes 5 characters, "'b c'", and the exclusive form takes 3, "b c".
                if (Span[_w].End - Span[w].End - 1 > 0 | IsIncl)
                    Result =
                      IsIncl ? string.Join("", Chars.Skip(Span[w].End).Take(Span[_w].End - Span[w].End + 1)) :
                              string.Join("", Chars.Skip(Span[w].End + 1).Take(Span[_w].End - Span[w].End - 1));
                else Result = "";
            }
            else
            {     // Нет закрывающей кавычки в строке
                Err.ErrMessage = "Отсутствует кавычка / скобка: " + Close.ToString(); Err.ErrCode = 5007;
            }
            return Result;
        }
    }
}
