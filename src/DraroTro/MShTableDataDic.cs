/*
 * Holds a flag, a count and an optional selection; Clone creates a new instance and fills it
 * through Copy.
 */
using System;
using System.Collections.Generic;

namespace ElveBex.DraroTro
{
    [Serializable]
    public class MShTableDataDic
    {
        public bool IsX { get; set; }
        public int N { get; set; }
        public MShSelection Selection { get; set; }
        public void Copy(MShTableDataDic Dest)
        {
            Dest.IsX = IsX;
            Dest.N = N;
            // The destination gets Selection.Clone() rather than the same reference, and a null
            // Selection stays null.
            Dest.Selection = Selection == null ? null : Selection.Clone();
        }
        public MShTableDataDic Clone()
        {
            MShTableDataDic o = new MShTableDataDic();
            Copy(o);
            return o;
        }
        public void ChangeCodes(Dictionary<string, string> GnMp,
                                Dictionary<string, string> MeasMp)
        {
            // Without a Selection the call does nothing.
            if (Selection != null) Selection.ChangeCodes(GnMp, MeasMp);
        }
    }
}
