/*
 * Drives the WinForms dialogs SelectDV and DicAddValue against a dictionary built in memory, with
 * each test creating its own model. Controls are found by type and buttons are clicked by their
 * caption. Each test then checks both what the dialog returns and what is left in the dictionary
 * afterwards.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ElveBex.DraroTro;
using ElveBex.SelectorElem;
using Xunit;

namespace ElveBex.Tests
{
    /// <summary>
    /// Dictionary values and their hierarchy as the selection dialog and the values table use them.
    /// </summary>
    public class DictionaryTests
    {
        /// <summary>
        /// Dictionary REG, hierarchy H: roots A (sort 1) and B (sort 2), A's children A1, A2.
        /// Values are stored out of order: B, A1, A, A2.
        /// </summary>
        private static MShFullModel RegModel()
        {
            // Stored order B, A1, A, A2 gives dictionary indexes 0, 1, 2, 3; later asserts rely on
            // these, for example A at Values[2].
            var dic = new MShDictionary { ObjCode = "REG", ObjName = "Регионы", IsLoaded = true };
            dic.AttrList.Add(new ZenviVoObjectAttributeHierarchy { ObjCode = "Name", ObjName = "Наименование", ObjType = 2 });
            dic.HierList.Add(new ZenviVoObjectAttributeHierarchy { ObjCode = "H", ObjName = "Иерархия" });
            MShDicValue Val(string code, string parent, long sort) =>
                new MShDicValue { ValCode = code, ValName = "n" + code, AttrVals = new object[] { "n" + code }, HierLinks = new[] { (true, parent, sort) } };
            dic.Values.AddRange(new[] { Val("B", null, 2), Val("A1", "A", 1), Val("A", null, 1), Val("A2", "A", 2) });
            var model = new MShFullModel();
            model.Model.Dictionaries["REG"] = dic;
            return model;
        }

        /// <summary>
        /// Looks only at direct children and takes the first match.
        /// </summary>
        private static T Find<T>(Control parent) where T : Control =>
            parent.Controls.OfType<T>().First();

        /// <summary>
        /// Single throws unless exactly one button carries the caption.
        /// </summary>
        private static void Click(Form form, string text) =>
            form.Controls.OfType<Button>().Single(b => b.Text == text).PerformClick();

        [Fact]
        public void SelectDV_ListsSelectionInHierarchyOrder_AndReturnsDictionaryIndexes()
        {
            var model = RegModel();
            var sel = new MShSelection("REG", new SelectionRule { OperationType = "HIERARCHY", HierCode = "H" });
            using (var dlg = new SelectDV(model, sel, 0, true, false, new List<string> { "A1", "B" }))
            {
                var list = Find<CheckedListBox>(dlg);
                // Children are indented by four spaces under their parent. Ticks follow the
                // preselected codes, so A1 and B sit at list positions 1 and 3.
                Assert.Equal(new[] { "A - nA", "    A1 - nA1", "    A2 - nA2", "B - nB" }, list.Items.Cast<string>());
                Assert.Equal(new[] { 1, 3 }, list.CheckedIndices.Cast<int>());
                dlg.Show();
                Click(dlg, "ОК");
                // Indexes point into stored dictionary values, not list rows: A1 is 1 and B is 0.
                Assert.Equal(new[] { 1, 0 }, dlg.SelectedDicInd);
                Assert.Equal(new[] { "A1", "B" }, dlg.Selected.Select(v => v.ValCode));
            }
            // The dialog leaves the passed selection's Status unfilled.
            Assert.Empty(sel.Status);

            using (var dlg = new SelectDV(model, sel, -1, false, false))
            {
                dlg.Show();
                // Cancel leaves both results null.
                Click(dlg, "Отмена");
                Assert.Null(dlg.SelectedDicInd);
                Assert.Null(dlg.Selected);
            }
        }

        [Fact]
        public void DicAddValue_EditsACopy_AndAppliesChangedValuesOnlyOnOk()
        {
            var model = RegModel();
            var dic = model.Model.Dictionaries["REG"];
            var dicSel = new DicSelFrm { Selection = new MShSelection("REG", new SelectionRule { OperationType = "LIST", Values = new List<string> { "A", "B" } }) };

            // The same edit is made twice: pass 0 cancels it and pass 1 confirms it.
            for (int pass = 0; pass < 2; pass++)
            {
                using (var dlg = new DicAddValue(model, dicSel, false))
                {
                    dlg.Show();
                    var grid = Find<DataGridView>(dlg);
                    // The rows are the values of the selection, in its order.
                    Assert.Equal(new[] { "A", "B" }, grid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).Select(r => (string)r.Cells["CodeDV"].Value));
                    grid.Rows[0].Cells["ATTR_Name"].Value = "Alpha";
                    // While the dialog is open the stored value A is unchanged, so the grid edits
                    // a copy.
                    Assert.Equal("nA", dic.Values[2].AttrVals[0]);
                    Click(dlg, pass == 0 ? "Отмена" : "ОК");
                    Assert.Equal(pass == 1, dlg.IsUpdate);
                }
            }
            // After OK both the attribute and ValName of A hold the new text and its State is at
            // least 10, while the untouched B keeps State 0.
            MShDicValue a = dic.Values.Single(v => v.ValCode == "A");
            Assert.Equal("Alpha", a.AttrVals[0]);
            Assert.Equal("Alpha", a.ValName);
            Assert.True(a.State >= 10);
            Assert.Equal(0, dic.Values.Single(v => v.ValCode == "B").State);
        }

        [Fact]
        public void DicAddValue_TickedBooleanAttribute_IsApplied()
        {
            var model = RegModel();
            var dic = model.Model.Dictionaries["REG"];
            dic.AttrList.Add(new ZenviVoObjectAttributeHierarchy { ObjCode = "Flag", ObjName = "Признак", ObjType = 2, ObjectValType = "BOOL" });
            // Widens every value to two attribute slots, with Flag starting null.
            foreach (MShDicValue v in dic.Values) v.AttrVals = new object[] { v.AttrVals[0], null };
            var dicSel = new DicSelFrm { Selection = new MShSelection("REG", new SelectionRule { OperationType = "LIST", Values = new List<string> { "A" } }) };

            using (var dlg = new DicAddValue(model, dicSel, false))
            {
                dlg.Show();
                var grid = Find<DataGridView>(dlg);
                // a three-state checkbox cell holds a CheckState once the user ticks it
                Assert.Empty(TestAddIn.Driving(DialogResult.OK, () => grid.Rows[0].Cells["ATTR_Flag"].Value = CheckState.Checked));
                Click(dlg, "ОК");
            }
            // The CheckState.Checked set in the cell is stored as boolean true.
            Assert.Equal(true, dic.Values.Single(v => v.ValCode == "A").AttrVals[1]);
        }
    }
}
