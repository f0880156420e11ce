using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Resources;
using System.Windows.Forms;
using ElveBex.DraroTro;
using ElveBex.SelectorElem;
using Xunit;

namespace ElveBex.Tests
{
    /// <summary>
    /// Dictionary values and their hierarchy as the selection dialog and the values table use them,
    /// the property-grid resources and converters, and the progress window with cancel.
    /// </summary>
    public class DictionaryTests
    {
        /// <summary>
        /// Dictionary REG, hierarchy H: roots A (sort 1) and B (sort 2), A's children A1, A2.
        /// Values are stored out of order: B, A1, A, A2.
        /// </summary>
        private static MShFullModel RegModel()
        {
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

        private static T Find<T>(Control parent) where T : Control =>
            parent.Controls.OfType<T>().First();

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
                Assert.Equal(new[] { "A - nA", "    A1 - nA1", "    A2 - nA2", "B - nB" }, list.Items.Cast<string>());
                Assert.Equal(new[] { 1, 3 }, list.CheckedIndices.Cast<int>());
                dlg.Show();
                Click(dlg, "ОК");
                Assert.Equal(new[] { 1, 0 }, dlg.SelectedDicInd);
                Assert.Equal(new[] { "A1", "B" }, dlg.Selected.Select(v => v.ValCode));
            }
            Assert.Empty(sel.Status);

            using (var dlg = new SelectDV(model, sel, -1, false, false))
            {
                dlg.Show();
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

            for (int pass = 0; pass < 2; pass++)
            {
                using (var dlg = new DicAddValue(model, dicSel, false))
                {
                    dlg.Show();
                    var grid = Find<DataGridView>(dlg);
                    // The rows are the values of the selection, in its order.
                    Assert.Equal(new[] { "A", "B" }, grid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).Select(r => (string)r.Cells["CodeDV"].Value));
                    grid.Rows[0].Cells["ATTR_Name"].Value = "Alpha";
                    Assert.Equal("nA", dic.Values[2].AttrVals[0]);
                    Click(dlg, pass == 0 ? "Отмена" : "ОК");
                    Assert.Equal(pass == 1, dlg.IsUpdate);
                }
            }
            MShDicValue a = dic.Values.Single(v => v.ValCode == "A");
            Assert.Equal("Alpha", a.AttrVals[0]);
            Assert.Equal("Alpha", a.ValName);
            Assert.True(a.State >= 10);
            Assert.Equal(0, dic.Values.Single(v => v.ValCode == "B").State);
        }

        [Fact]
        public void PropertyGridTexts_ComeFromTheShippedResources()
        {
            PropertyDescriptor role = TypeDescriptor.GetProperties(typeof(ZenviVoParameters))["Role"];
            Assert.Equal("Access level to the directory management function", role.Description);
            Assert.Equal("Data directory and web server connection", role.Category);
            // A key the resources lack is shown as the key itself.
            Assert.Equal("ParamProp_IsReqUsrNmPsswPy", TypeDescriptor.GetProperties(typeof(ZenviVoParameters))["IsReqUsrNmPsswPy"].DisplayName);

            var menu = new ResourceManager("ElveBex.ResourcesLang.MenuDesc", typeof(MShDictionary).Assembly);
            Assert.Equal("Копировать выбранные вершины", menu.GetString("GTV_CopyGnMenuItem2"));
            Assert.All(MSHFixesValues.GnTypes.Concat(MSHFixesValues.RTypeList), o => Assert.False(string.IsNullOrEmpty(o.ObjName)));
        }

        [Fact]
        public void Converters_ShowNamesButStoreCodes()
        {
            var roles = new Roles();
            Assert.Equal(new[] { "User", "SuperUser", "Modeller" }, roles.GetStandardValues().Cast<string>());
            string shown = roles.ConvertToString("Modeller");
            Assert.Equal(MSHFixesValues.Roles[2].ObjName, shown);
            Assert.NotEqual("Modeller", shown);
            Assert.Equal("Modeller", roles.ConvertFromString(shown));

            var languages = new ConvLanguages();
            object ru = languages.ConvertFromString("Русский");
            Assert.Same(MSHFixesValues.Languages[0], ru);
            Assert.Equal("Русский", languages.ConvertToString(ru));

            // Every repository type offered parses to the engine the loader selects.
            Assert.All(new RepositoryDBType().GetStandardValues().Cast<string>(), t => Assert.True(System.Enum.TryParse(t, out MShDbEngine _)));
        }

        [Fact]
        public void ProgressBar_CancelButtonSetsIsCanceling_UntilNextStart()
        {
            var pb = new MSHProgressBar();
            pb.Start(1, "Тест прогресса");
            pb.SetAction(1, "шаг");
            Assert.False(pb.IsCanceling());
            Form window = Application.OpenForms.Cast<Form>().Single(f => f.Text == "Тест прогресса");
            Click(window, "Отмена");
            Assert.True(pb.IsCanceling());

            pb.Hide();
            Assert.False(window.Visible);
            pb.Unhide();
            Assert.True(window.Visible);
            pb.Stop();
            Assert.False(window.Visible);

            pb.Start(2);
            Assert.False(pb.IsCanceling());
            pb.Stop();
        }
    }
}
