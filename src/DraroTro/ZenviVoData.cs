/*
 * Holds one data item, a value with an optional table and the codes that link it to a workbook and
 * dictionary. Copy fills an existing object and Clone builds a new one through it; ChangeCodes
 * remaps codes in place.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace ElveBex.DraroTro
{
    [Serializable]
    public class ZenviVoData : ZenviVoObject
    {
        public string WrkBookCode { get; set; } = null;
        public int DataType { get; set; } = 0;
        public string ValType { get; set; } = null;
        public object Value { get; set; } = null;
        public ZenviVoDataTable DataTable { get; set; } = null;

        public object GetValue()
        {
            return Value;
        }
        public void SetValue(object Value)
        {
            this.Value = Value;
        }

        public void Copy(ZenviVoData Dest)
        {
            Dest.ObjCode = ObjCode;
            Dest.ObjName = ObjName;
            Dest.FormulaIdent = FormulaIdent;
            Dest.ObjType = ObjType;
            Dest.DicCode = DicCode;
            Dest.WrkBookCode = WrkBookCode;
            Dest.DataType = DataType;
            Dest.ValType = ValType;
            // Value is assigned as is, so a reference-type value ends up shared by both objects,
            // while the table is cloned.
            Dest.Value = Value;
            Dest.DataTable = DataTable == null ? null : DataTable.Clone();
        }
        public ZenviVoData Clone()
        {
            ZenviVoData Data = new ZenviVoData();
            Copy(Data);
            return Data;
        }
        /// <summary>
        /// Only GnMp remaps this object's own codes; MeasMp is passed on to the table alone.
        /// </summary>
        public bool ChangeCodes(Dictionary<string, string> GnMp, Dictionary<string, string> MeasMp)
        {
            bool HasChanges = false;
            // The null check matters because Dictionary.TryGetValue throws on a null key.
            if (WrkBookCode != null && GnMp.TryGetValue(WrkBookCode, out string NewCode))
            {
                WrkBookCode = NewCode;
                HasChanges = true;
            }
            if (DicCode != null && GnMp.TryGetValue(DicCode, out NewCode))
            {
                DicCode = NewCode;
                HasChanges = true;
            }
            if (DataTable != null)
                HasChanges |= DataTable.ChangeCodes(GnMp, MeasMp);
            return HasChanges;
        }
    }
}
