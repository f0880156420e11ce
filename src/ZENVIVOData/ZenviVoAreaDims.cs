/*
 * Builds the dimension set of a formula area from a text of arguments. The constructor takes the
 * model and incoming dictionaries, then parses the text with GetArguments. AreaDimsSet then picks
 * the measure the area uses: either the first argument names it directly, or it falls back to a
 * measure whose third attribute matches the area's code. That measure is handed to MeasDimsSet,
 * and failures are reported through the shared Err object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Npgsql;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Core;
using NLog;
using Newtonsoft.Json;
using ElveBex.DraroTro;

namespace ElveBex.ZENVIVOData
{
    // экземпляр - аргументы области
    public class ZenviVoAreaDims : ZenviVoMeasDims
    {
        /// <summary>
        /// Dictionary value of the area itself; its ValCode drives the fallback measure lookup.
        /// </summary>
        private ZenviVoDicValue AreaDV;

        // создание по строке аргументов
        public ZenviVoAreaDims(ZenviVoArea FrmlArea, ZenviVoDicValue AreaDV, string DimsValsString, ZENVIVOIncomeDics IncomeDics, ZenviVoError Err)
        {
            this.AreaDV = AreaDV;
            // FModel and IncomeDics must be set before parsing, because AreaDimsSet reads both.
            FModel = FrmlArea.FModel;

            this.IncomeDics = IncomeDics;

            if (DimsValsString != null)
            {
                List<List<string>> Args; // линейный массив аргументов

                // The parser's return code is stored straight into Err.ErrCode; only zero
                // continues, so a parse error leaves its own code and message.
                if ((Err.ErrCode = GetArguments(DimsValsString, out Args, out Err.ErrMessage)) == 0)
                    AreaDimsSet(FrmlArea, Args, Err);
                else return;
            }
            else
            {
                Err.ErrCode = 5041;
                Err.ErrMessage = "Не заданы параметры области";
            }
        }

        private void AreaDimsSet(ZenviVoArea FrmlArea, List<List<string>> Args, ZenviVoError Err)
        {
            // Needs at least one argument group whose first element is present; otherwise this
            // reports the same 5041 error as a missing string.
            if (Args != null && Args.Count() > 0 && Args[0] != null && Args[0].Count() > 0 && Args[0][0] != null)
            {
                ZenviVoDicValue Meas = null;
                // The first element of the first group is tried, trimmed, as an explicit measure
                // code.
                string Mc = Args[0][0].Trim();

                // переменная указана явно?
                if (!FModel.Model.MeasCheck(Mc, out Meas))
                {
                    // ищем характеризующую традиционно
                    int ind = FModel.Model.Measures.Values.FindIndex(m => m.AttrVals[2] != null && Convert.ToString(m.AttrVals[2]).Equals(AreaDV.ValCode));

                    if (ind >= 0) Meas = FModel.Model.Measures.Values[ind];
                    else
                    {
                        Err.ErrCode = 5042;
                        Err.ErrMessage = "У области не заданы переменные";
                    }
                }

                if (Meas != null)
                    MeasDimsSet(FrmlArea, Meas.ValCode,
                        null, true, Args, IncomeDics, Err, null);
            }
            else
            {
                Err.ErrCode = 5041;
                Err.ErrMessage = "Не заданы параметры области";
            }
        }
    }
}
