/*
 * Describes how a measure's values are typed and formatted: by default as a number with an empty
 * format string, and optionally tied to a dictionary through a code, a selection, a field type and
 * an attribute index. Copy and Clone duplicate the selection as well, so copies can change
 * independently. ChangeCodes renames the dictionary code through the GnMp map and passes both maps
 * on to the selection, reporting whether anything changed.
 */
using System;
using System.Collections.Generic;

namespace ElveBex.DraroTro
{
    [Serializable()]
    public class MShMeasDataFormat
    {
        public string DataType { get; set; } = "NUMBER";
        public string NumberFormat { get; set; } = "";
        public string DicCode { get; set; } = null;
        public MShSelection DicSel { get; set; } = null;
        public string DicFldType { get; set; } = null;
        public int DicAttrInd { get; set; } = -1;
        public void Copy(MShMeasDataFormat Dest)
        {
            Dest.DataType = DataType;
            Dest.NumberFormat = NumberFormat;
            Dest.DicCode = DicCode;
            Dest.DicSel = DicSel == null ? null : DicSel.Clone();
            Dest.DicFldType = DicFldType;
            Dest.DicAttrInd = DicAttrInd;
        }
    public MShMeasDataFormat Clone()
    {
      MShMeasDataFormat res = new MShMeasDataFormat();
      Copy(res);
      return res;
    }
        public bool ChangeCodes(Dictionary<string, string> GnMp, Dictionary<string, string> MeasMp)
        {
            bool res = false;
            string ch_code;
            // A code missing from GnMp is kept unchanged.
            if (DicCode != null && GnMp.TryGetValue(DicCode, out ch_code))
            {
                DicCode = ch_code;
                res = true;
            }
            if (DicSel != null) res |= DicSel.ChangeCodes(GnMp, MeasMp);
            return res;
        }
    }
}
