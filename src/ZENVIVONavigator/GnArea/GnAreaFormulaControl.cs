/*
 * Plain state holders that pair list-view items and formula-grid rows with their data. Each holds
 * an IList position, a SessionUniqueKey, and a rule, a formula with its selections, or a single
 * selection. None of them contains any logic.
 */
using ElveBex.DraroTro;
using Npgsql;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;

#pragma warning disable CS8602, 8629, 8600, 8618, 8603, 8604, 8618, 8625

namespace ElveBex.ZENVIVONavigator.GnArea
{
    internal class AxisFormatRuleListViewState
    {
        public int IList { get; set; }

        public long SessionUniqueKey { get; set; }

        public ZenviVoAxisFormatRule Rule { get; set; }

    }

    internal class FormulaGridRowState
    {
        public int IList { get; set; }

        public long SessionUniqueKey { get; set; }

        public string Formula { get; set; }

        public string Comments { get; set; }

        public int IExtHeader { get; set; }

        public List<ZenviVoSelection> Selections { get; set; }

        /// <summary>
        /// Holds one aggregate flag per string key, while FormulaSelectionListViewState holds one
        /// flag for one selection.
        /// </summary>
        public Dictionary<string, bool> IsAggregate { get; set; }
    }

    internal class FormulaSelectionListViewState
    {
        public ZenviVoSelection Selection { get; set; }

        public string DicCode { get; set; }

        public string HierarchyName { get; set; }

        public bool IsAggregate { get; set; }

        public bool HasFormulaSelection { get; set; }
    }
}
