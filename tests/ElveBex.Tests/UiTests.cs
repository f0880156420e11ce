/*
 * Builds small in-memory models and drives navigator controls directly, checking what each control
 * writes back into the model objects it edits. RegModel supplies a REG dictionary with a
 * three-level hierarchy, plus a CITY dictionary that REG's Cap attribute names. Limit applies a
 * single rule through MShSelection.limit, so the editor tests check both the fields a control sets
 * and the codes the resulting selection keeps. Find locates designer controls by name,
 * GridProperties walks a property grid's item tree, and the values editor test works on a
 * temporary JSON file that it deletes in finally.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ElveBex.DraroTro;
using ElveBex.MSHNavigator.GnDictionary;
using ElveBex.SelectorElem;
using ElveBex.ZENVIVONavigator.GnDescription;
using ElveBex.ZENVIVONavigator.Versions;
using Xunit;

namespace ElveBex.Tests
{
    /// <summary>
    /// Rules of the navigator controls that need no person: the value tree, the selection rule
    /// editors, the description identifier, the property grid filter, version parameter editing
    /// and the dictionary values loader.
    /// </summary>
    public class UiTests
    {
        /// <summary>
        /// Dictionary REG with attributes Pop and Cap (refers to CITY), hierarchy H:
        /// A (A1 (A11), A2), B; saved selection S1 = LIST [A1]. Dictionary CITY: X, Y.
        /// </summary>
        private static MShFullModel RegModel()
        {
            var dic = new MShDictionary { ObjCode = "REG", ObjName = "Регионы", IsLoaded = true };
            // Pop is attribute index 0 and Cap index 1, matching the order of AttrVals in Val and
            // the ArgInd values the relation test uses.
            dic.AttrList.Add(new ZenviVoObjectAttributeHierarchy { ObjCode = "Pop", ObjName = "Население", ObjectValType = "INTEGER" });
            dic.AttrList.Add(new ZenviVoObjectAttributeHierarchy { ObjCode = "Cap", ObjName = "Столица", ObjectValType = "TEXT", DicCode = "CITY" });
            dic.HierList.Add(new ZenviVoObjectAttributeHierarchy { ObjCode = "H", ObjName = "Иерархия" });
            // Each value gets AttrVals { pop, cap } and one hierarchy link (included, parent code,
            // sort number); the tree test treats values with a null parent as roots.
            MShDicValue Val(string code, string parent, long sort, int pop, string cap) =>
                new MShDicValue { ValCode = code, ValName = "n" + code, AttrVals = new object[] { pop, cap }, HierLinks = new[] { (true, parent, sort) } };
            // B has a null Cap, so a Cap = "Y" relation keeps only A1 and A11; the Pop values 500,
            // 300, 120, 150, 50 make Pop = 500 match A alone.
            dic.Values.AddRange(new[] { Val("A", null, 1, 500, "X"), Val("A1", "A", 1, 300, "Y"), Val("A11", "A1", 1, 120, "Y"), Val("A2", "A", 2, 150, "X"), Val("B", null, 2, 50, null) });
            // S1 lists only A1; the descendants test shows that with IsIcl it yields A1 and its
            // child A11.
            dic.SavedSelection.Add(new MShSelection("REG", new SelectionRule { OperationType = "LIST", Values = new List<string> { "A1" } }) { ObjCode = "S1", ObjName = "Отбор 1" });
            var city = new MShDictionary { ObjCode = "CITY", ObjName = "Города", IsLoaded = true };
            // The CITY values carry empty, not null, AttrVals and HierLinks arrays.
            city.Values.Add(new MShDicValue { ValCode = "X", ValName = "nX", AttrVals = new object[0], HierLinks = new (bool, string, long)[0] });
            city.Values.Add(new MShDicValue { ValCode = "Y", ValName = "nY", AttrVals = new object[0], HierLinks = new (bool, string, long)[0] });
            var model = new MShFullModel();
            model.Model.Dictionaries["REG"] = dic;
            model.Model.Dictionaries["CITY"] = city;
            return model;
        }

        /// <summary>
        /// Controls.Find searches the whole subtree and Single throws when the name is missing or
        /// repeated, so a renamed designer control fails here.
        /// </summary>
        private static T Find<T>(Control owner, string name) where T : Control => (T)owner.Controls.Find(name, true).Single();

        private static List<string> Limit(MShFullModel model, SelectionRule rule)
        {
            // A fresh REG selection holding just this rule; Item2 of each Status entry is the kept
            // value code, which the assertions compare in dictionary order.
            var sel = new MShSelection("REG") { Rules = new List<SelectionRule> { rule } };
            sel.limit(model);
            return sel.Status.Select(s => s.Item2).ToList();
        }

        [Fact]
        public void ValueTree_NestsValuesUnderEarlierParents()
        {
            var model = RegModel();
            using (var list = new ListDV())
            {
                // Every parent here is listed before its children, so each code nests under its
                // parent: roots A and B, A1 and A2 under A, A11 under A1.
                list.SetDVList(model, "REG", "H", new List<string> { "A", "A1", "A11", "A2", "B" });
                TreeView tree = Find<TreeView>(list, "DVTreeView");
                Assert.Equal(new[] { "A", "B" }, tree.Nodes.Cast<TreeNode>().Select(n => n.Name));
                Assert.Equal(new[] { "A1", "A2" }, tree.Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Name));
                Assert.Equal("A11", tree.Nodes[0].Nodes[0].Nodes[0].Name);

                List<string> updated = null;
                list.OnUpdate += v => updated = v.ToList();
                // UpdateDVList hands its listeners the codes in tree order, depth first.
                list.UpdateDVList();
                Assert.Equal(new[] { "A", "A1", "A11", "A2", "B" }, updated);

                // A child listed before its parent, an unknown code, and no hierarchy: flat roots.
                list.SetDVList(model, "REG", "H", new List<string> { "A11", "A1", "Z" });
                // A11 comes before its parent A1, so both stay roots, and Z, unknown to REG, gets
                // no node at all.
                Assert.Equal(new[] { "A11", "A1" }, tree.Nodes.Cast<TreeNode>().Select(n => n.Name));
                // With no hierarchy code, A1 becomes a root beside A even though A is its parent
                // in H.
                list.SetDVList(model, "REG", null, new List<string> { "A", "A1" });
                Assert.Equal(2, tree.Nodes.Count);
            }
        }

        [Fact]
        public void RuleEditors_WriteTheRuleThatSelectionApplies()
        {
            var model = RegModel();
            var rule = new SelectionRule { OperationType = "DESCENDANTS" };
            using (var form = new Form())
            using (var hier = new HierDV())
            {
                form.Controls.Add(hier);
                int updates = 0;
                // Counts OnUpdate raises; the three control changes below must raise at least
                // three.
                hier.OnUpdate += () => updates++;
                hier.SetHierDV(model, "REG", rule);
                // A rule without hierarchy takes the first one; no argument means the previous result.
                Assert.Equal("H", rule.HierCode);
                Assert.True(Find<RadioButton>(hier, "PrevResultRadioButton").Checked);

                // Choosing a saved selection sets SelCode and clears Values, as the assertions
                // below check.
                Find<RadioButton>(hier, "SavedSelRadioButton").Checked = true;
                Find<ComboBox>(hier, "SavedSelComboBox").SelectedIndex = 0;
                Find<CheckBox>(hier, "IsIclCheckBox").Checked = true;
                Assert.Equal("S1", rule.SelCode);
                Assert.Null(rule.Values);
                Assert.True(rule.IsIcl);
                Assert.True(updates >= 3);
                // DESCENDANTS of S1 (A1) with IsIcl keeps A1 itself plus its child A11; A2 and B
                // are not under A1.
                Assert.Equal(new[] { "A1", "A11" }, Limit(model, rule));

                // Switching back to values clears SelCode and leaves an empty, non-null Values
                // list.
                Find<RadioButton>(hier, "ValuesRadioButton").Checked = true;
                Assert.Null(rule.SelCode);
                Assert.Empty(rule.Values);
            }

            // ArgInd 0 is Pop; "500" matches only A (A1 300, A11 120, A2 150, B 50).
            var rel = new SelectionRule { OperationType = "RELATION", ArgInd = 0, Values = new List<string> { "500" } };
            using (var form = new Form())
            using (var relDV = new RelDV())
            {
                form.Controls.Add(relDV);
                relDV.SetRelDV(model, "REG", rel);
                Assert.Equal(new[] { "A" }, Limit(model, rel));
                // Another attribute drops the codes of the previous one.
                Find<ComboBox>(relDV, "AttrComboBox").SelectedIndex = 1;
                Assert.Equal(1, rel.ArgInd);
                Assert.Equal("Cap", rel.ArgCode);
                Assert.Empty(rel.Values);
                // The list was emptied by the editor and is filled directly here; Cap is "Y" for
                // A1 and A11 only.
                rel.Values.Add("Y");
                Assert.Equal(new[] { "A1", "A11" }, Limit(model, rel));
            }

            // An area's format rule on REG's values: moved to the other axis, which holds REG too, it keeps them.
            model.Model.General.Values.Add(new MShDicValue { ValCode = "REG", ValName = "Регионы", AttrVals = new object[10], HierLinks = new (bool, string, long)[0] });
            var area = new MShArea { ObjCode = "AR", FModel = model };
            area.AxisX.Dics.Add(new DicSelFrm { Selection = new MShSelection("REG", new SelectionRule()) });
            // Both axes hold a REG selection, so the Y axis has the dictionary the moved rule
            // refers to.
            area.AxisY.Dics.Add(new DicSelFrm { Selection = new MShSelection("REG", new SelectionRule()) });
            var formatRule = new ZenviVoAxisFormatRule { RuleSelection = new MShSelection("REG", new SelectionRule { OperationType = "LIST", Values = new List<string> { "A1" } }) };
            using (var form = new Form())
            using (var ruleControl = new MSHNavigator.GnArea.AxisFormatRuleControl())
            {
                form.Controls.Add(ruleControl);
                ruleControl.AxisFormatRuleControl_Set(model, formatRule, area);
                // Checking the Y button sets IsX to false, and the rule's single LIST rule still
                // holds A1.
                Find<RadioButton>(ruleControl, "FormatRuleYRadioButton").Checked = true;
                Assert.False(formatRule.IsX);
                Assert.Equal(new[] { "A1" }, Assert.Single(formatRule.RuleSelection.Rules).Values);
            }
        }

        [Fact]
        public void Description_GeneratesIdentifierFromName()
        {
            // Words are capitalised and joined, and the double space adds no empty word.
            Assert.Equal("ОбъемПродаж", GnDescriptionControl.GenerateShortIdentifier("объем  продаж", 20, null));
            // A name that starts with a digit gets a leading underscore.
            Assert.Equal("_2024План", GnDescriptionControl.GenerateShortIdentifier("2024 план", 20, null));
            // A limit of 9 cuts the joined words after nine characters.
            Assert.Equal("ОченьДлин", GnDescriptionControl.GenerateShortIdentifier("Очень длинное имя", 9, null));
            // Taken identifiers are compared ignoring case: "выручка" and "ВЫРУЧКА_2" are both
            // taken, so the next free suffix is _3.
            Assert.Equal("Выручка_3", GnDescriptionControl.GenerateShortIdentifier("Выручка", 20, new[] { "выручка", "ВЫРУЧКА_2" }));
            // With a limit of 7 and the name taken, the stem is cut so that stem plus "_2" fits: 5
            // + 2 = 7 characters.
            Assert.Equal("Выруч_2", GnDescriptionControl.GenerateShortIdentifier("Выручка", 7, new[] { "Выручка" }));

            var model = new MShFullModel();
            // "Доход" is already taken, so typing "доход" below gives "Доход_2".
            using (var control = new GnDescriptionControl { ExistingFormulaIdentifiers = new List<string> { "Доход" } })
            {
                TextBox name = Find<TextBox>(control, "NameTextBox");
                TextBox ident = Find<TextBox>(control, "FormulaIdentTextBox");
                // The placeholder of a new object is replaced while the name is typed.
                control.InitializeFromObject(model, new ZenviVoObject { ObjCode = "7", FormulaIdent = "Idnt_7" }, true);
                name.Text = "доход";
                Assert.Equal("Доход_2", ident.Text);
                // A chosen identifier stays.
                control.InitializeFromObject(model, new ZenviVoObject { ObjCode = "8", ObjName = "Расход", FormulaIdent = "RASH" }, true);
                name.Text = "Расход итого";
                Assert.Equal("RASH", ident.Text);
                // Turning editable mode off makes the name box read-only.
                control.SetEditableMode(false);
                Assert.True(name.ReadOnly);
            }
        }

        /// <summary>Names of the properties the grid of GnDescProperties shows for the object.</summary>
        private static List<string> GridProperties(GnDescProperties control, PropertyGrid grid, ZenviVoObjectAttributeHierarchy attr)
        {
            control.SetObjectForHierAttrPropertyGrid(attr);
            // Lets queued window messages run so the grid has built its items before they are
            // read.
            Application.DoEvents();
            // A null result means the control put no object into the grid for this type, as in the
            // Area case.
            if (grid.SelectedObject == null) return null;
            GridItem root = grid.SelectedGridItem;
            while (root.Parent != null) root = root.Parent;
            var names = new List<string>();
            void Collect(GridItem item)
            {
                // Category items have no descriptor; they only pass the walk on to their children.
                if (item.PropertyDescriptor != null) names.Add(item.PropertyDescriptor.Name);
                foreach (GridItem child in item.GridItems) Collect(child);
            }
            Collect(root);
            return names;
        }

        [Fact]
        public void PropertyGrid_ShowsOnlyTheTypesTechnicalFields()
        {
            // The edited value is passed to the control with 17 empty attribute slots and one
            // default hierarchy link.
            var gnValue = new MShDicValue { ValCode = "9", ValName = "Атрибут", AttrVals = new object[17], HierLinks = new (bool, string, long)[1] };
            using (var form = new Form())
            using (var control = new GnDescProperties(new MShFullModel(), true, gnValue))
            {
                form.Controls.Add(control);
                // The form is shown before the grid is queried, since GridProperties reads the
                // grid's items after pumping messages.
                form.Show();
                PropertyGrid grid = Find<PropertyGrid>(control, "GnPropertyGrid");
                Assert.Null(grid.SelectedObject);

                // As a dictionary attribute, technical fields such as ObjectValType and
                // ObjFieldName are shown, while ObjCode, FormulaIdent and SortNumbFieldName are
                // hidden.
                var attr = new ZenviVoObjectAttributeHierarchy { ObjCode = "Pop", ObjName = "Население", GnType = Convert.ToInt16(MSHGnTypes.DicAttribute) };
                var shown = GridProperties(control, grid, attr);
                Assert.Contains("ObjectValType", shown);
                Assert.Contains("ObjFieldName", shown);
                Assert.DoesNotContain("ObjCode", shown);
                Assert.DoesNotContain("FormulaIdent", shown);
                Assert.DoesNotContain("SortNumbFieldName", shown);

                // The same object retyped as a user hierarchy shows SortNumbFieldName and hides
                // ObjName.
                attr.GnType = Convert.ToInt16(MSHGnTypes.UserHierarchy);
                shown = GridProperties(control, grid, attr);
                Assert.Contains("SortNumbFieldName", shown);
                Assert.DoesNotContain("ObjName", shown);

                // For an area the control selects nothing, so the helper returns null.
                attr.GnType = Convert.ToInt16(MSHGnTypes.Area);
                Assert.Null(GridProperties(control, grid, attr));
            }
        }

        [Fact]
        public void VersionParameters_AppliedOnlyWhenConsistent()
        {
            var versions = new MSHVersions(new MShFullModel());
            // The default structure provides the AttrList entries at indexes 4 and 5 that hold
            // Par3 and Par4 below.
            versions.MSHVersions_DefStructure();

            // "Rate" and "rate" differ only in case, so the whole batch is refused with a message
            // naming them; index 4 keeps Par3 and ObjType 0, so nothing of the batch was written.
            string error = VersionParameterConstructorForm.ApplyParameters(versions, new List<(string, string, string, string, int)>
            {
                ("Par3", "Rate", "Ставка", "DOUBLE", 1),
                ("Par4", "rate", "Ставка 2", "TEXT", 2),
            });
            Assert.Contains("rate", error, StringComparison.OrdinalIgnoreCase);
            Assert.Equal("Par3", versions.AttrList[4].FormulaIdent);
            Assert.Equal(0, versions.AttrList[4].ObjType);
            // A lone parameter of type MONEY is refused too: the call returns a message, not null.
            Assert.NotNull(VersionParameterConstructorForm.ApplyParameters(versions, new List<(string, string, string, string, int)> { ("Par3", "Rate", "Ставка", "MONEY", 1) }));

            // " Rate " is trimmed to Rate, "double" becomes DOUBLE and ObjType 2 is stored; Par4
            // with null fields and 0 ends with ObjType 0.
            Assert.Null(VersionParameterConstructorForm.ApplyParameters(versions, new List<(string, string, string, string, int)>
            {
                ("Par3", " Rate ", "Ставка", "double", 2),
                ("Par4", null, null, null, 0),
            }));
            Assert.Equal("Rate", versions.AttrList[4].FormulaIdent);
            Assert.Equal("DOUBLE", versions.AttrList[4].ObjectValType);
            Assert.Equal(2, versions.AttrList[4].ObjType);
            // The storage table field of Par3 gets the same type as the parameter.
            Assert.Equal("DOUBLE", versions.DicTableFields.Single(f => f.FieldName == "Par3").TypeValue);
            Assert.Equal(0, versions.AttrList[5].ObjType);

            // The list editor's date (its name: VersionJobsTests): not a date is refused; a date is kept, its table 0 marked.
            var version = new MShDicValue { ValCode = "1", ValName = "План", AttrVals = new object[15] };
            // A text that does not parse as a date gives false and a message.
            Assert.False(VersionsEditor2.ApplyRow(version, "План", "не дата", out string err));
            Assert.NotNull(err);
            // The date is written in the current culture's short format, so it parses back, and
            // AttrVals[1] holds it as an OLE Automation date.
            Assert.True(VersionsEditor2.ApplyRow(version, "План", new DateTime(2025, 1, 1).ToShortDateString(), out _));
            Assert.Equal(new DateTime(2025, 1, 1).ToOADate(), version.AttrVals[1]);
            Assert.Equal(10 + DefaultFunctions.SetBinDigit(0, 0), version.State);
        }

        [Fact]
        public void ValuesEditor_LoadsFileResourceAndSyncsSelection()
        {
            var model = RegModel();
            MShDictionary dic = model.Model.Dictionaries["REG"];
            // A unique temporary name keeps repeated runs apart; the finally block deletes the
            // file even when an assertion fails.
            string file = Path.Combine(Path.GetTempPath(), "ui_reg_" + Guid.NewGuid().ToString("N") + ".json");
            // Two records keyed by "code" and "name": A1 already exists in REG, C does not.
            File.WriteAllText(file, "[{\"code\":\"A1\",\"name\":\"Первый\"},{\"code\":\"C\",\"name\":\"Новый\"}]");
            try
            {
                // The resource maps the JSON fields code and name, and its ExtrnSyncSelIdnt ALLTOP
                // equals the FormulaIdent of S2 below.
                dic.WebResourcesDB.Add(new MShDicWebResourceDb { WebResponseFieldNameKeyCode = "code", WebResponseFieldNameDesc = "name", FlDataFormat = "JSON", ExtrnSyncSelIdnt = "ALLTOP" });
                // S2 lists A1 and B, the codes the loaded file is compared against.
                dic.SavedSelection.Add(new MShSelection("REG", new SelectionRule { OperationType = "LIST", Values = new List<string> { "A1", "B" } }) { ObjCode = "S2", ObjName = "Синхр", FormulaIdent = "ALLTOP" });
                using (var editor = new DicDVValuesEditor { ApplyToOriginalOnConfirm = false })
                {
                    editor.DicDVValuesEditor_Init(model, dic);
                    // A return of 0 with a null error means success; loaded holds REG's values
                    // with their new states.
                    Assert.Equal(0, editor.PrepareLoadedDictionaryValues(true, file, out List<MShDicValue> loaded, out string err));
                    Assert.Null(err);
                    Assert.Contains(loaded, v => v.ValCode == "C" && v.State == MShDicValue.DicValueState.New);
                    // B is in the sync selection but not in the file: deleted; A is outside it: kept.
                    Assert.Equal(MShDicValue.DicValueState.Deleted, loaded.Single(v => v.ValCode == "B").State);
                    Assert.Equal(MShDicValue.DicValueState.Normal, loaded.Single(v => v.ValCode == "A").State);
                    // The dictionary itself is untouched.
                    Assert.DoesNotContain(dic.Values, v => v.ValCode == "C");

                    // With no file path the same call returns 1049 instead of 0.
                    Assert.Equal(1049, editor.PrepareLoadedDictionaryValues(true, null, out loaded, out err));
                }
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
