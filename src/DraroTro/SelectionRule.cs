/*
 * Holds the settings of one serializable selection rule. Copy writes every setting onto another
 * rule, Clone builds a fresh rule through Copy, and ChangeCodes renames codes through lookup
 * tables.
 */
using System.Collections.Generic;
using System.Linq;

namespace ElveBex.DraroTro
{
    [System.Serializable()]
    public class SelectionRule
    {
        public string Action { get; set; } = "TO";
        public string OperationType { get; set; } = "ALL";
        public bool IsIcl { get; set; } = false;
        public string HierCode { set; get; } = null;
        public int ArgInd { get; set; } = -1;
        public string ArgCode { set; get; } = null;
        public int QuanElements = 1;
        public List<string> Values { set; get; } = null;
        public string SelCode { set; get; } = null;
        public MShFilterExpression FltrExpression { get; set; } = null;
        public char SortAD { set; get; } = 'A';
        /// <summary>
        /// Overwrites every setting of DestRl with this rule's settings, so DestRl must not be
        /// null.
        /// </summary>
        public void Copy(SelectionRule DestRl)
        {
            DestRl.Action = Action;
            DestRl.OperationType = OperationType;
            DestRl.IsIcl = IsIcl;
            DestRl.HierCode = HierCode;
            DestRl.ArgInd = ArgInd;
            DestRl.ArgCode = ArgCode;
            DestRl.QuanElements = QuanElements;
            // A new list is built, so later additions or removals in one rule's Values do not
            // alter the other's.
            DestRl.Values = Values is not null ? Values.Select(x => x).ToList() : null;
            DestRl.SelCode = SelCode;
            // The filter goes through its own Clone instead of being shared between the two rules.
            DestRl.FltrExpression = FltrExpression is not null ? (MShFilterExpression)FltrExpression.Clone() : null;
            DestRl.SortAD = SortAD;
        }
        public SelectionRule Clone()
        {
            SelectionRule SelnRl = new SelectionRule();
            Copy(SelnRl);
            return SelnRl;
        }
        /// <summary>
        /// Replaces HierCode and ArgCode when they appear as keys in GnMp, and codes missing from
        /// GnMp stay as they are. MeasMp is used only by the filter expression.
        /// </summary>
        public bool ChangeCodes(Dictionary<string, string> GnMp, Dictionary<string, string> MeasMp)
        {
            // returns True if codes have changed
            bool CodeCh = false;
            // The null check is needed because Dictionary.TryGetValue throws on a null key.
            if (HierCode is not null && GnMp.TryGetValue(HierCode, out string ReplCode))
            {
                HierCode = ReplCode;
                CodeCh = true;
            }
            if (ArgCode is not null && GnMp.TryGetValue(ArgCode, out ReplCode))
            {
                ArgCode = ReplCode;
                CodeCh = true;
            }
            if (FltrExpression is not null)
                CodeCh |= FltrExpression.ChangeCodes(GnMp, MeasMp);
            return CodeCh;
        }
    }
}
