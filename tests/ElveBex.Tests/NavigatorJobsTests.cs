/*
 * Runs the add-in's model navigator end to end. Each test builds a new repository, opens the
 * navigator pane from the ribbon and docks the pane's control in a private host form. It then
 * drives the pane by clicking its toolbar buttons, calling its private event handlers through
 * reflection and answering the dialogs it raises. Results are checked against the development or
 * administration model in memory, the reloaded tree, the repository's SQLite file and the sheet
 * Excel shows. The constructor sets the role to "Modeller" and Dispose restores it and resets the
 * task panes. The helpers read the panel field that Open sets, so Open must run first in every
 * test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ElveBex.DraroTro;
using ElveBex.ZENVIVORepModel;
using Xunit;

namespace ElveBex.Tests
{
    /// <summary>
    /// The model navigator jobs, started from the ribbon's ModPanelButton and driven
    /// through the panel's own toolbar handlers, the operations they start and the editors' methods.
    /// </summary>
    [Collection("ThisAddIn")]
    public class NavigatorJobsTests : IDisposable
    {
        /// <summary>
        /// The add-in instance the test collection uses; Open gives it a new repository for each
        /// test instead of creating a new add-in.
        /// </summary>
        private readonly ThisAddIn addIn = TestAddIn.Get();
        /// <summary>
        /// The role as it stood before the test; Dispose writes it back to both places the
        /// constructor changed.
        /// </summary>
        private readonly string role = Properties.Settings.Default.Role;
        private readonly Form host = new Form(); // the host docks the task pane in Excel's window
        /// <summary>
        /// A focus target outside the pane. Moving ActiveControl here makes an editor's grid or
        /// text box lose focus, as a click elsewhere would, so pending cell edits are committed.
        /// </summary>
        private readonly TextBox outside = new TextBox();
        /// <summary>
        /// Set by Open, so it is null in any helper called before Open.
        /// </summary>
        private ModelPanel2 panel;

        /// <summary>
        /// Both the saved setting and the client parameters get "Modeller"; the first test expects
        /// both the development and the management tabs under this role.
        /// </summary>
        public NavigatorJobsTests() => Properties.Settings.Default.Role = addIn.ClntParameters.Role = "Modeller";

        public void Dispose()
        {
            // Disposing a form disposes its child controls, so the pane's control is detached
            // first and is not disposed along with the host.
            host.Controls.Clear();
            host.Dispose();
            // Drops the panes this test opened so the next test in the shared collection starts
            // without one.
            TestAddIn.ResetTaskPanes(addIn);
            // Written after the panes are reset, matching the constructor's two assignments.
            Properties.Settings.Default.Role = addIn.ClntParameters.Role = role;
        }

        /// <summary>
        /// Finds the one non-public instance method with this name and argument count on the
        /// runtime type and invokes it. Single throws if there is none or more than one. Arguments
        /// are passed as given, so a null event argument reaches the handler unchanged.
        /// </summary>
        private static object Call(object o, string name, params object[] args) =>
            o.GetType().GetMethods(BindingFlags.NonPublic | BindingFlags.Instance).Single(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(o, args);

        /// <summary>A new repository (with the saved BOOK/SHEET/AREA model if asked), the navigator opened from the ribbon.</summary>
        private ModelPanel2 Open(bool withArea = true)
        {
            // Every test starts from an empty repository, so codes and counts do not depend on
            // earlier tests.
            TestAddIn.WithNewRepository();
            if (withArea)
            {
                // The repository is reloaded before the sheet and area are added, and the reload
                // must report 0.
                Assert.Equal(0, addIn.RepositoryDev.Repository_ReLoad(out string err));
                (MShDicValue sheet, MShDicValue area) = RepositoryTests.NewSheetWithArea(addIn.RepositoryDev);
                // The later tests refer to this area's measure SALES by name.
                RepositoryTests.AddMeasure(addIn.RepositoryDev, sheet, area);
                // Saved so that the book, sheet, area and measure carry stored codes before the
                // navigator loads the tree.
                Assert.True(0 == addIn.RepositoryDev.Model.General.SaveAllGnObjectsOpn(out err), err);
            }
            TestAddIn.ResetTaskPanes(addIn); // a pane another test left (maybe in another window): this test opens its own
            // Clears operations left pending by other tests, so undo and the empty-pending check
            // only see this test's operations.
            TestAddIn.PurgePendingOperations();
            // The outside box is added before the form is shown, so Host can give it the focus.
            host.Controls.Add(outside);
            // A shown form gives its controls handles, which focus changes and DoEvents-driven
            // handlers need.
            host.Show();
            // The ribbon click runs under Driving with OK as the answer; an empty list means
            // opening the pane showed no message.
            Assert.Empty(TestAddIn.Driving(DialogResult.OK, () => Globals.Ribbons.MShRibbon.ModPanelButton.PerformClick()));
            // The add-in's ModelPanel2 is the control the ribbon opened; it is kept in the field
            // and moved into the host form.
            Host(panel = addIn.ModelPanel2);
            return panel;
        }

        /// <summary>The pane's control in the host window, focus outside it.</summary>
        private void Host(ModelPanel2 control)
        {
            // Adding the control to the host moves it out of wherever the task pane had placed it.
            host.Controls.Add(control);
            // The focus starts outside the pane, so the first edit in an editor does not depend on
            // a focus the pane never received.
            host.ActiveControl = outside;
        }

        /// <summary>
        /// PerformClick runs the same Click handlers a user's click would; a missing or mistyped
        /// field name fails in TestAddIn.Field.
        /// </summary>
        private void Click(string button) => TestAddIn.Field<ToolStripButton>(panel, button).PerformClick();

        /// <summary>
        /// The development tab's tree, read from its private field each time, so the tree shown
        /// after a reload is the one read.
        /// </summary>
        private GnTreeView2 Tree => TestAddIn.Field<GnTreeView2>(panel, "DevelopmentGnTreeView");

        /// <summary>
        /// The texts of all nodes at every depth, for checks that a name or code is shown anywhere
        /// in the tree.
        /// </summary>
        private List<string> TreeTexts => Tree.AllNodes(Tree.Nodes).Select(n => n.Text).ToList();

        /// <summary>
        /// The development model's value with this identifier; Single fails if the identifier is
        /// missing or repeated.
        /// </summary>
        private MShDicValue Dev(string ident) => addIn.RepositoryDev.Model.General.Values.Single(v => v.GetGnIdnt() == ident);

        private void Select(string gnCode)
        {
            // The tree is asked to select the object by its code, as a click on its node would.
            Tree.SetSelectedGN(gnCode);
            // Lets queued selection handlers run, so the object's editor is loaded before the test
            // reads Editor.
            Application.DoEvents();
        }

        /// <summary>
        /// The object's editor is the only control in the split container's first panel; Single
        /// fails while no editor or more than one is loaded.
        /// </summary>
        private Control Editor => TestAddIn.Field<SplitContainer>(panel, "DevelopmentSplitContainer").Panel1.Controls.Cast<Control>().Single();

        [Fact]
        public void RibbonOpensTheNavigatorPane_WithBothTabsForTheModeller()
        {
            // Open with the default saved model, so the tree holds BOOK, SHEET, AREA and the
            // measures dictionary.
            Open();
            Assert.True(addIn.ModelPanelIsOpen());
            // The pane must be one of the add-in's task panes, visible and titled "Навигатор АЭТ".
            Assert.Contains(addIn.CustomTaskPanes, p => p.Control == panel && p.Title == "Навигатор АЭТ" && p.Visible);
            // The tab names and their order are compared exactly, so a hidden or reordered tab
            // fails the test.
            Assert.Equal(new[] { "DevelopmentTabPage", "ManagmentTabPage" },
                TestAddIn.Field<TabControl>(panel, "ModelPanelTabControl").TabPages.Cast<TabPage>().Select(t => t.Name));
            // The area saved in Open shows as a node with the text "area".
            Assert.Contains("area", TreeTexts);
            // the node images of the stored types (MSHGnTypes' names of the tree's icon switch)
            Assert.Equal(new[] { "Folder", "WorkBook", "Sheet", "Area", "Dictionary" },
                new[] { Properties.Settings.Default.ModelCode, Dev("BOOK").ValCode, Dev("SHEET").ValCode, Dev("AREA").ValCode, Dev("MEASURES").ValCode }
                    .Select(code => Tree.AllNodes(Tree.Nodes).Single(n => ((MShDicValue)n.Tag)?.ValCode == code).ImageKey));
            // a stored type is named by its stored name, not an alias (the AI's type catalogs read it)
            Assert.Equal("SystemFolder Workbook WorkbookWithDic Worksheet WorksheetWithDic SystemDictionary UserFolder UserDictionary Area SystemHierarchy UserHierarchy "
                + "DBImport DBExport DicAttribute TableData PythonProgramm Task WebImport WebExport ActionGroup Copy FileImport FileExport UserDictionaryAlias Report",
                string.Join(" ", DraroTro.MSHFixesValues.GnTypes.Select(t => ((MSHGnTypes)int.Parse(t.ObjCode)).ToString())));
        }

        [Fact]
        public void AddBook_Undo_AddAgain_SaveAll_Reload()
        {
            // No saved area, so the only workbook in the model is the one this test adds; the
            // Single lookup below relies on that.
            Open(false);
            // Counted before the add, so the undo can be checked to remove exactly one value.
            int count = addIn.RepositoryDev.Model.General.Values.Count;
            // Adds a book with the development toolbar.
            Click("DevAddBookToolStripButton");
            // The new book is taken as the last value of the model's list.
            MShDicValue book = addIn.RepositoryDev.Model.General.Values.Last();
            Assert.Equal((int)MSHGnTypes.Workbook, book.GetGnType());
            // The new book is in the tree before any save, under its unsaved code.
            Assert.Contains(Tree.AllNodes(Tree.Nodes), n => ((MShDicValue)n.Tag)?.ValCode == book.ValCode);

            // Undo removes the added book, bringing the value count back to the one read before.
            Click("DevUndoOperationToolStripButton");
            Assert.Equal(count, addIn.RepositoryDev.Model.General.Values.Count);

            // The book is added again, then saved with the model.
            Click("DevAddBookToolStripButton");
            Click("DevSaveAllToolStripButton");
            // Single finds it because the undo removed the first book.
            book = addIn.RepositoryDev.Model.General.Values.Single(v => v.GetGnType() == (int)MSHGnTypes.Workbook);
            // After the save the book's code parses as a number greater than zero; the assertion
            // message shows the code if it does not.
            Assert.True(long.Parse(book.ValCode) > 0, book.ValCode);
            Assert.Contains($"<{book.ValCode}>", TreeTexts); // its node shows and is found by the code the save gave it
            // The tree's lookup returns the same object, not a copy, for the code the save gave
            // it.
            Assert.Same(book, Tree.GetGN(book.ValCode));
            // Saving everything leaves no operation pending.
            Assert.Empty(GeneralObjects.MShOperationManager.GetAllPendingOperations());

            Editor.Controls.Find("NameTextBox", true).Single().Select(); // the reload with the focus in the editor
            // The reload runs while the focus is still in the editor's name box.
            Click("ReloadToolStripButton");
            // After the reload the book is still in the tree under its saved code.
            Assert.Contains(Tree.AllNodes(Tree.Nodes), n => ((MShDicValue)n.Tag)?.ValCode == book.ValCode);
        }

        /// <summary>
        /// Starts a tree context menu operation on a value and returns the value
        /// TestAddIn.CallTreeMenu gives back, which the tests treat as the object the operation
        /// created.
        /// </summary>
        private MShDicValue Menu(MShDicValue on, string operationCode) => TestAddIn.CallTreeMenu(panel, on, operationCode);

        /// <summary>Names of the properties a property grid shows.</summary>
        private static List<string> GridNames(PropertyGrid grid)
        {
            // Names are collected in stack order, so callers check them by membership only.
            var shown = new List<string>();
            // Starts from the selected item because a PropertyGrid exposes its item tree only
            // through SelectedGridItem.
            GridItem root = grid.SelectedGridItem;
            while (root?.Parent != null) root = root.Parent;
            // With nothing selected the stack starts empty and an empty list is returned.
            var stack = new Stack<GridItem>(root == null ? new GridItem[0] : new[] { root });
            while (stack.Count > 0)
            {
                GridItem item = stack.Pop();
                // Category and root items have no PropertyDescriptor, so only real properties are
                // collected.
                if (item.PropertyDescriptor != null) shown.Add(item.PropertyDescriptor.Name);
                // Children of every item are pushed, so properties inside categories and expanded
                // objects are also found.
                foreach (GridItem child in item.GridItems) stack.Push(child);
            }
            return shown;
        }

        /// <summary>Sets a property of the object a grid shows, as an edit in the grid does.</summary>
        private static void GridSet(PropertyGrid grid, string property, object value)
        {
            // When the grid shows a custom type descriptor, the value is set on the object that
            // owns its properties rather than on the wrapper.
            object shown = grid.SelectedObject is System.ComponentModel.ICustomTypeDescriptor d ? d.GetPropertyOwner(null) : grid.SelectedObject;
            // The property is looked up by name; an unknown name makes the indexer return null and
            // this call throw. Setting it this way does not raise the grid's PropertyValueChanged,
            // so the tests call that handler themselves.
            System.ComponentModel.TypeDescriptor.GetProperties(shown)[property].SetValue(shown, value);
        }

        [Fact]
        public void TaskActionProperties_ShownByStoredType_AndSaved()
        {
            // No area is needed; only the task folder from the shipped settings is used.
            Open(false);
            // A Task is created under the task folder through the tree menu's create operation for
            // that type.
            MShDicValue task = Menu(addIn.RepositoryDev.Model.General.Values.Single(v => v.ValCode == Properties.Settings.Default.TaskCode), MShGnOperationsRegistrarCode(MSHGnTypes.Task));
            Assert.Equal((int)MSHGnTypes.Task, task.GetGnType());
            // A DBImport action is created under the new task the same way.
            MShDicValue action = Menu(task, MShGnOperationsRegistrarCode(MSHGnTypes.DBImport));
            // The action's parent is the task's code.
            Assert.Equal(task.ValCode, action.GetGnParent());

            // Selecting the new action loads its editor.
            Select(action.ValCode);
            Control editor = Editor; // a new object opens in edit mode
            Assert.IsType<ZENVIVONavigator.GnTask.GnTaskControl>(editor);
            // The action's properties are shown in the editor's TaskActionPropertyGrid.
            PropertyGrid grid = TestAddIn.Field<PropertyGrid>(editor, "TaskActionPropertyGrid");
            // The shown properties depend on the stored action type: DBImport shows TableName and
            // TskActnFieldScenId but not AreaFieldName.
            List<string> shown = GridNames(grid);
            Assert.Contains("TableName", shown);
            Assert.Contains("TskActnFieldScenId", shown);
            Assert.DoesNotContain("AreaFieldName", shown);
            // An enabled grid shows the editor is in edit mode without a click on the edit button.
            Assert.True(grid.Enabled);

            // an edit in the grid, saved by the toolbar's save
            GridSet(grid, "TableName", "SALES");
            // The handler a grid edit would run; without it the action would not take the new
            // TableName.
            Call(editor, "TaskActionPropertyGrid_PropertyValueChanged", grid, null);
            // The edit/save button saves the edited action and leaves edit mode.
            Click("DevEditSaveToolStripButton");
            // The reload reads the action back from the repository, so the check below sees the
            // stored value.
            Click("ReloadToolStripButton");
            // Looked up again by type, since the reload replaces the model's values.
            action = addIn.RepositoryDev.Model.General.Values.Single(v => v.GetGnType() == (int)MSHGnTypes.DBImport);
            Assert.Equal("SALES", action.TaskAction.TableName);
        }

        [Fact]
        public void TaskLabelOfTheVersion_RunsTheTask()
        {
            // The saved model is needed here, so the version made below has a book, sheet and
            // area.
            Open();
            MShDicValue task = Menu(addIn.RepositoryDev.Model.General.Values.Single(v => v.ValCode == Properties.Settings.Default.TaskCode), MShGnOperationsRegistrarCode(MSHGnTypes.Task));
            // A FileExport action is created under a new task.
            MShDicValue action = Menu(task, MShGnOperationsRegistrarCode(MSHGnTypes.FileExport));
            // A unique temporary JSON file, so runs do not read each other's output.
            string file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "navjobs_task_" + Guid.NewGuid().ToString("N") + ".json");
            Select(action.ValCode);
            PropertyGrid grid = TestAddIn.Field<PropertyGrid>(Editor, "TaskActionPropertyGrid");
            // The export's target file and data format are set through the action's grid.
            GridSet(grid, "OutFile", file);
            GridSet(grid, "FlDataFormat", "JSON");
            // Runs the grid's change handler, as a user edit would.
            Call(Editor, "TaskActionPropertyGrid_PropertyValueChanged", grid, null);
            // The action is saved, then the whole model, before the version is made from it.
            Click("DevEditSaveToolStripButton");
            Click("DevSaveAllToolStripButton");
            // The version is made with every message answered OK; an empty list means none was
            // shown.
            Assert.Empty(NewVersion(DialogResult.OK));

            // The management tab lists the task operations as labels in this panel.
            FlowLayoutPanel labels = TestAddIn.Field<FlowLayoutPanel>(panel, "taskOperationsFlowLayoutPanel");
            // Exactly one label is expected: the one task made above.
            Label label = labels.Controls.OfType<Label>().Single();
            // The label's click handler runs the task, and the messages it shows are collected.
            List<string> shown = TestAddIn.Driving(DialogResult.OK, () => Call(panel, "ManagementTaskLabel_Click", label, EventArgs.Empty));
            // One message is shown, with the title "Информация" and text starting "Задание
            // выполнено".
            Assert.StartsWith("Информация|Задание выполнено", Assert.Single(shown));
            Assert.Equal("[]", System.IO.File.ReadAllText(file)); // the export action ran; no workbook of the version is open, so no rows
            // The temporary file is removed once its content has been checked.
            System.IO.File.Delete(file);
        }

        /// <summary>
        /// The create-operation code the registrar gives for a type, passed to Menu to add an
        /// object of that type.
        /// </summary>
        private static string MShGnOperationsRegistrarCode(MSHGnTypes type) => GeneralObjects.MShGnOperationsRegistrar.GetCreateOperationCode(type);

        /// <summary>The area's editor, in edit mode, with formula "formula" typed for measure SALES (not saved).</summary>
        private ZENVIVONavigator.GnArea.AreaTabControl AreaWithFormula(string formula)
        {
            // Selects the area saved in Open to load its editor.
            Select(Dev("AREA").ValCode);
            Click("DevEditSaveToolStripButton"); // edit mode
            // The area's tab control is searched for at any depth in the editor.
            var areaTab = (ZENVIVONavigator.GnArea.AreaTabControl)Editor.Controls.Find("AreaTabControl", true).Single();
            // Shows the formulas of measure SALES, starting at index 0.
            areaTab.SelectFormula("SALES", 0);
            DataGridView formulas = TestAddIn.Field<DataGridView>(areaTab, "FormulasDataGridView");
            // A new grid row for the formula; Rows.Add returns its index.
            int row = formulas.Rows.Add();
            formulas.Rows[row].Cells["Formula"].Value = formula;
            // The row is saved into the area explicitly, as the grid's own events would do.
            Call(areaTab, "SaveFormulaGridRowIfNeeded", row);
            // Returned in edit mode with the formula unsaved, so callers either save it or add
            // more rows.
            return areaTab;
        }

        [Fact]
        public void AreaFormula_TypedInTheEditor_IsSavedWithTheArea()
        {
            Open();
            // The formula is typed for SALES while the editor is in edit mode.
            AreaWithFormula("[SALES]*2");
            // The second click of the edit/save button saves the area with its formula.
            Click("DevEditSaveToolStripButton");
            // The sheet is loaded again through the loader from the repository, not taken from the
            // editor, so the stored formula is read.
            Assert.True(0 == addIn.Loader.LoadSheetOpn2(addIn.RepositoryDev, Dev("SHEET").ValCode, out ZenviVoSheet sheet, out string err), err);
            // SALES must have exactly one formula, the one typed.
            Assert.Equal("[SALES]*2", Assert.Single(sheet.Areas[0].MeasFrmlsDtFrmts["SALES"].MeasFormulas).Formula);
        }

        [Fact]
        public void AreaFormula_Moved_LandsAtTheRowShownAndIsUndoneToItsPlace()
        {
            Open();
            // The first formula "1" is typed through the helper; "2", "3" and "4" follow, so the
            // saved order is 1,2,3,4.
            var areaTab = AreaWithFormula("1");
            DataGridView formulas = TestAddIn.Field<DataGridView>(areaTab, "FormulasDataGridView");
            foreach (string f in new[] { "2", "3", "4" })
            {
                int row = formulas.Rows.Add();
                formulas.Rows[row].Cells["Formula"].Value = f;
                // Each row is saved as soon as it is typed, in grid order.
                Call(areaTab, "SaveFormulaGridRowIfNeeded", row);
            }
            string Saved() => string.Join(",", TestAddIn.Field<MShArea>(areaTab, "area").MeasFrmlsDtFrmts["SALES"].MeasFormulas.Select(f => f.Formula));
            // "3" moved up one row with the row's context menu, then the move undone
            Call(areaTab, "FormulasDataGridView_CellMouseDown", formulas, new DataGridViewCellMouseEventArgs(0, 2, 1, 1, new MouseEventArgs(MouseButtons.Right, 1, 1, 1, 0)));
            // The right click on grid row 2, which holds "3", marks the row for the context menu;
            // moving it up one swaps it with "2".
            TestAddIn.Field<ToolStripMenuItem>(areaTab, "moveFormulaUpMenuItem").PerformClick();
            // The area's list follows the grid: 1,3,2,4.
            Assert.Equal("1,3,2,4", Saved());
            // Undo of the move shows no message.
            Assert.Empty(TestAddIn.Driving(DialogResult.OK, () => Click("DevUndoOperationToolStripButton")));
            // The undo puts "3" back at index 2.
            Assert.Equal("1,2,3,4", Saved());
            // "1" dragged onto the row of "3" (the drop moves the grid's row 0 to row 2), then "2" moved by the agent to the final position 2
            Call(areaTab, "MoveFormulaGridRowByOperation", 0, 2);
            // The drop moves index 0 to index 2: taking "1" out of 1,2,3,4 leaves 2,3,4, and
            // inserting it at 2 gives 2,3,1,4.
            Assert.Equal("2,3,1,4", Saved());
            // The grid shows the same order as the area's list, leaving out the grid's new-row
            // line.
            Assert.Equal(Saved(), string.Join(",", formulas.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).Select(r => r.Cells["Formula"].Value)));
            MShArea area = TestAddIn.Field<MShArea>(areaTab, "area");
            // The key of the formula now at index 0, which is "2".
            long first = area.MeasFrmlsDtFrmts["SALES"].MeasFormulas[0].SessionUniqueKey;
            // A separate operation manager on the development repository's registered operations,
            // through which the agent's operation is started.
            var manager = new GeneralObjects.MShOperationManager(addIn.RepositoryDev.registryOperations, null, addIn.RepositoryDev);
            // The move names its formula by list index and session key; removing "2" from 2,3,1,4
            // gives 3,1,4, and inserting it at index 2 gives 3,1,2,4.
            GeneralObjects.MShOperationResult moved = manager.StartFromAi(GeneralObjects.MShGnOperationsRegistrar.GetMoveAreaMeasureFormulaOperationCode(), new GeneralObjects.MShOperationTarget { ObjectType = GeneralObjects.MShGnOperationsRegistrar.GetObjectTypeKey(MSHGnTypes.Area), ObjectId = area.ObjCode },
                "{'measIdnt':'SALES','iList':0,'sessionUniqueKey':" + first + ",'iNewList':2}");
            // On failure, the assertion message is the operation's error text.
            Assert.True(moved.Success, moved.ErrorText);
            // The agent's move changes the area's saved list the same way as the grid's moves.
            Assert.Equal("3,1,2,4", Saved());
        }

        [Fact]
        public void FormulaSearch_OpensTheAreaOnTheFoundFormula()
        {
            Open();
            // A formula on SALES is typed and then saved, so the search can find it.
            AreaWithFormula("[SALES]*2");
            Click("DevEditSaveToolStripButton");
            // The search starts from the book that holds the area.
            Select(Dev("BOOK").ValCode);
            // The search button opens a FrmlSrch form, found below among the open forms.
            Click("DevFormulaSearchToolStripButton");
            using (var search = Application.OpenForms.OfType<FrmlSrch>().Single())
            {
                // The search text "*2" matches the saved formula "[SALES]*2".
                TestAddIn.Field<TextBox>(search, "SrchTextBox").Text = "*2";
                TestAddIn.Field<Button>(search, "SrchButton").PerformClick();
                FrmlSchLst found = TestAddIn.Field<FrmlSchLst>(search, "FrmlSchLst");
                // One result: the area's code, the measure SALES and formula index 0.
                Assert.Equal((Dev("AREA").ValCode, "SALES", 0), Assert.Single(found.SchResult));
                // The result must be selected before Go, which acts on the selected item.
                found.Items[0].Selected = true;
                TestAddIn.Field<Button>(search, "GoButton").PerformClick();
            }
            // Go leaves the area's editor loaded in the pane.
            var areaTab = (ZENVIVONavigator.GnArea.AreaTabControl)Editor.Controls.Find("AreaTabControl", true).Single();
            // The editor shows the measure of the found formula.
            Assert.Equal("SALES", TestAddIn.Field<string>(areaTab, "currentFormMeasureIdnt"));
            // Exactly one formula row is selected, and it holds the found formula.
            Assert.Equal("[SALES]*2", Assert.Single(TestAddIn.Field<DataGridView>(areaTab, "FormulasDataGridView").SelectedRows.Cast<DataGridViewRow>()).Cells["Formula"].Value);
        }

        /// <summary>
        /// A user dictionary made with the toolbar, one property set in its control's grid, saved and reloaded.
        /// The dictionary's tables are made by the program (the shipped setting DicTableGenerator).
        /// </summary>
        private MShDicValue SavedDictionary(string property, object value)
        {
            // Adds a user dictionary with the toolbar.
            Click("DevAddDictionaryToolStripButton");
            // The new dictionary is taken as the last value of the model.
            MShDicValue dic = addIn.RepositoryDev.Model.General.Values.Last();
            Assert.Equal((int)MSHGnTypes.UserDictionary, dic.GetGnType());
            // Selecting it loads its editor.
            Select(dic.ValCode);
            Control editor = Editor;
            Assert.IsType<ZENVIVONavigator.GnDictionary.DictionaryControl>(editor);
            PropertyGrid grid = TestAddIn.Field<PropertyGrid>(editor, "DictionaryPropertyGrid");
            // The property must be shown by the grid before it is set.
            Assert.Contains(property, GridNames(grid));
            GridSet(grid, property, value);
            // The handler a grid edit would run, so the change reaches the dictionary.
            Call(editor, "DictionaryPropertyGrid_PropertyValueChanged", grid, null);
            // The save and the reload run under one Driving call, and no message may appear in
            // either.
            Assert.Empty(TestAddIn.Driving(DialogResult.OK, () => { Click("DevEditSaveToolStripButton"); Click("ReloadToolStripButton"); }));
            // Single relies on the callers opening without the saved model, so this is the only
            // user dictionary.
            dic = addIn.RepositoryDev.Model.General.Values.Single(v => v.GetGnType() == (int)MSHGnTypes.UserDictionary);
            // A saved dictionary has a code that parses as a number greater than zero.
            Assert.True(long.Parse(dic.ValCode) > 0);
            return dic;
        }

        [Fact]
        public void NewDictionary_PropertiesEditedInItsControl_AreSaved()
        {
            // An empty repository, so the only user dictionary is the one the helper adds.
            Open(false);
            MShDicValue dic = SavedDictionary("IsManageFileVisible", true);
            // The property set in the grid is on the dictionary that the reload loaded.
            Assert.True(addIn.RepositoryDev.Model.Dictionaries[dic.ValCode].IsManageFileVisible);
            Assert.Empty(TestAddIn.Driving(DialogResult.OK, () => Select(dic.ValCode))); // shown again without an error
        }

        [Fact]
        public void DictionaryLoadedByTheAgentInAdministration_WithoutAFile_FailsWithoutAFileDialog()
        {
            Open(false);
            // A saved dictionary that is set to manage a file.
            MShDicValue dic = SavedDictionary("IsManageFileVisible", true);
            // A web resource with a JSON format but no file, which the load below must reject.
            addIn.RepositoryDev.Model.Dictionaries[dic.ValCode].WebResourcesDB.Add(new MShDicWebResourceDb { WebResponseFieldNameKeyCode = "code", FlDataFormat = "JSON" });
            // This manager is given the panel as its third argument, while the other agent test
            // passes the repository.
            var manager = new GeneralObjects.MShOperationManager(addIn.RepositoryDev.registryOperations, null, panel);
            // Assigned inside the Driving action so the result can be checked after Driving
            // returns.
            GeneralObjects.MShOperationResult result = null;
            // The admin load is started as the agent would start it; an empty message list means
            // no dialog appeared.
            Assert.Empty(TestAddIn.Driving(DialogResult.OK, () => result = manager.StartFromAi(GeneralObjects.MShAdminOperationsRegistrar.AdminDictionaryValuesLoadSaveOperationCode,
                GeneralObjects.MShAdminOperationsRegistrar.CreateDictionariesTarget("Dictionaries"), "{\"dictionaryCode\":\"" + dic.ValCode + "\"}")));
            // The load fails, and its error text names the missing file.
            Assert.False(result.Success);
            Assert.Contains("Не задан файл", result.ErrorText);
        }

        /// <summary>Version "План 2027" made with the management toolbar; the messages it showed, answered with answer.</summary>
        private List<string> NewVersion(DialogResult answer)
        {
            // The management tab is selected first, so its toolbar acts on versions.
            TestAddIn.Field<TabControl>(panel, "ModelPanelTabControl").SelectedTab = TestAddIn.Field<TabPage>(panel, "ManagmentTabPage");
            // The first click of the new version button lets the version's name be typed.
            Click("NewVersionToolStripButton");
            // The name typed for the version.
            TestAddIn.Field<TextBox>(panel, "VersionNameTextBox").Text = "План 2027";
            // The second click makes the version; only its messages are returned, each answered
            // with answer.
            return TestAddIn.Driving(answer, () => Click("NewVersionToolStripButton"));
        }

        [Fact]
        public void VersionDictionaries_WrittenToTheSQLiteStorage()
        {
            // The saved model provides measure SALES, which the storage check below expects.
            Open();
            // The results storage is set up first, so making the version asks whether to write its
            // dictionaries there.
            Assert.True(0 == addIn.RepositoryDev.Storage.CreateSQLiteStorageConnection(out string err), err);
            // The question is answered No, so nothing is written while the version is made.
            Assert.Equal(new[] { "Подтверждение|Записать элементы справочников версии 'План 2027' в хранилище?" }, NewVersion(DialogResult.No));

            // The explicit button asks the same question; Yes writes the dictionaries and reports
            // it.
            List<string> shown = TestAddIn.Driving(DialogResult.Yes, () => Click("SaveDictionariesToStorageToolStripButton"));
            Assert.Equal(new[] { "Подтверждение|Записать элементы справочников версии 'План 2027' в хранилище?",
                "Хранилище результатов|Элементы справочников выбранной версии записаны в хранилище." }, shown);
            // The storage file sits beside the repository file and is named from it: a repository
            // file rep.sqlite gives MSHDataStorage_rep.sqlite.
            string file = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(addIn.ClntParameters.RepositoryFile),
                "MSHDataStorage_" + System.IO.Path.GetFileNameWithoutExtension(addIn.ClntParameters.RepositoryFile) + ".sqlite");
            using (var con = new MShSQLiteDbProvider().CreateConnection("Data Source=" + file))
            {
                con.Open();
                var cmd = con.CreateCommand();
                // group_concat over all rows makes any extra or missing row change the single
                // value compared.
                cmd.CommandText = "select group_concat(VrCode || '|' || MEASURES_Idnt) from MSHMEASURES";
                Assert.Equal("1|SALES", cmd.ExecuteScalar()); // the measures dictionary of version 1
            }
        }

        [Fact]
        public void NewVersion_ThenDevelopmentEdit_ReachesTheVersionOnlyByUpdate()
        {
            Open();
            // The first version is made with no messages shown.
            Assert.Empty(NewVersion(DialogResult.OK));
            ToolStripComboBox versions = TestAddIn.Field<ToolStripComboBox>(panel, "VersionStripComboBox");
            // The version list's items are model values; the new one is found by its name.
            MShDicValue version = versions.Items.Cast<MShDicValue>().Single(v => v.ValName == "План 2027");
            // The first version made gets the code "1".
            Assert.Equal("1", version.ValCode);
            // Making the version loads it into the administration repository.
            Assert.Equal("1", addIn.RepositoryAdmin.VerCodeLoaded);
            // The version has its own copy of the model, in which the area is named "area".
            Assert.Equal("area", addIn.RepositoryAdmin.Model.General.Values.Single(v => v.GetGnIdnt() == "AREA").ValName);

            // the development model edited and saved: the version keeps its own copy
            MShDicValue area = Dev("AREA");
            // The development area is renamed "area2" directly through the model, and the edit
            // must return error code 0.
            Assert.Equal(0, addIn.RepositoryDev.Model.General.GnValueEditDescription(new ZenviVoObject { ObjCode = area.ValCode, ObjName = "area2", ObjFullName = "Область 2", FormulaIdent = "AREA" }, out _).ErrCode);
            // Saving the development model does not change the version's copy.
            Click("DevSaveAllToolStripButton");
            // Switching to version 0 and back to 1 reloads version 1 into the administration
            // repository.
            versions.SelectedItem = versions.Items.Cast<MShDicValue>().Single(v => v.ValCode == "0");
            versions.SelectedItem = versions.Items.Cast<MShDicValue>().Single(v => v.ValCode == "1");
            // The reloaded version is still 1.
            Assert.Equal("1", addIn.RepositoryAdmin.VerCodeLoaded);
            // The version's copy still has the old name, so a save in development does not reach
            // it.
            Assert.Equal("area", addIn.RepositoryAdmin.Model.General.Values.Single(v => v.GetGnIdnt() == "AREA").ValName);

            // "Обновление модели версии"
            List<string> shown = TestAddIn.Driving(DialogResult.Yes, () => Click("RefreshModelToolStripButton"));
            // The update asks one confirmation naming the version; Yes is the answer given.
            Assert.Equal(new[] { "Подтверждение|Обновить описание модели в версии 'План 2027'?" }, shown);
            // After the update the version has the development name.
            Assert.Equal("area2", addIn.RepositoryAdmin.Model.General.Values.Single(v => v.GetGnIdnt() == "AREA").ValName);
        }

        /// <summary>
        /// A row typed into the grid's new-row line and then left: .NET's DataGridView raises DefaultValuesNeeded
        /// for the new row and RowValidated when the row is left; Mono's raises neither, so they are raised here.
        /// </summary>
        private static void TypeRow(DataGridView grid, params (string Column, object Value)[] cells)
        {
            // The row is added to the grid directly; Rows.Add returns its index.
            int row = grid.Rows.Add();
            // Raised before any cell is set, so defaults filled in by the grid's handler can be
            // overwritten by the given values.
            Raise(grid, "OnDefaultValuesNeeded", new DataGridViewRowEventArgs(grid.Rows[row]));
            foreach (var (column, value) in cells)
            {
                // A value for a hidden column would not come from the user, so each column must be
                // visible; the column name is the assertion message.
                Assert.True(grid.Columns[column].Visible, column);
                // Cells are set by column name in the order given.
                grid.Rows[row].Cells[column].Value = value;
            }
            // Leaving the row is raised once, after all its cells are set, so the row's handler
            // sees the complete row.
            Raise(grid, "OnRowValidated", new DataGridViewCellEventArgs(0, row));
        }

        /// <summary>
        /// Invokes a protected On… method of DataGridView, which raises the event to every handler
        /// the grid has; GetMethod throws if the name is overloaded and returns null if it is
        /// missing.
        /// </summary>
        private static void Raise(DataGridView grid, string handler, EventArgs e) =>
            typeof(DataGridView).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(grid, new object[] { e });

        /// <summary>One value read from the repository file.</summary>
        private object Stored(string sql)
        {
            // A new connection to the repository file for each query.
            using (var con = new MShSQLiteDbProvider().CreateConnection("Data Source=" + addIn.ClntParameters.RepositoryFile))
            {
                con.Open();
                var cmd = con.CreateCommand();
                cmd.CommandText = sql;
                // The first column of the first row, or null if the query returns no row.
                return cmd.ExecuteScalar();
            }
        }

        [Fact]
        public void AreaAddedToTheSheet_MeasureTypedAndNameChosenForItsFields_AreSavedAndShown()
        {
            // The saved model provides SHEET, to which a new area is added.
            Open();
            // A new area is created on the sheet through its menu; its identifier is kept because
            // its code may change when saved.
            string area = Menu(Dev("SHEET"), MShGnOperationsRegistrarCode(MSHGnTypes.Area)).GetGnIdnt(); // "Добавление области данных"
            // The area's measures editor is opened from its menu; the callback fills it in while
            // it is shown.
            Assert.Empty(TestAddIn.Driving(DialogResult.OK, () => Menu(Dev(area), GeneralObjects.MShGnOperationsRegistrar.GetEditAreaMeasuresOperationCode()), editor =>
            {
                // A measure COSTS of type DOUBLE with the short name "Затраты" and sort number 20
                // is typed into the measures table.
                TypeRow(TestAddIn.Field<ElveBex.Dictionary.DicValuesTable2>(editor, "MeasDicValuesTable2"),
                    ("ATTR_ShName", "Затраты"), ("ATTR_MeasureIdnt", "COSTS"), ("ATTR_MeasType", "DOUBLE"), ("ATTR_SortNum", "20"));
                // Enter closes the editor and applies the measures.
                TestAddIn.Field<Button>(editor, "EnterButton").PerformClick();
            }));
            // "Отображаемые поля": the code changed to the short name in the combo boxes (Mono's cells keep the shown names), the grid left
            Application.DoEvents();
            // The displayed fields grid of the new area's editor.
            DataGridView fields = TestAddIn.Field<DataGridView>(Editor.Controls.Find("AreaTabControl", true).Single(), "DimFieldsDataGridView");
            // The focus goes into the grid, as a user click into it would.
            host.ActiveControl = fields;
            foreach (var (column, item) in new[] { ("FieldTypeColumn", "Атрибут"), ("AttribyteColumn", "Короткое наименование") })
            {
                // Row 0 of each combo box column becomes the current cell so that BeginEdit gives
                // that cell's combo box.
                fields.CurrentCell = fields.Rows[0].Cells[column];
                // The combo box is the grid's editing control only while the cell is being edited.
                fields.BeginEdit(false);
                ((ComboBox)fields.EditingControl).Text = item;
            }
            // Moving the focus out commits the last cell edit.
            host.ActiveControl = outside;
            // The save runs after DoEvents lets the grid's queued handlers finish; no message may
            // appear.
            Assert.Empty(TestAddIn.Driving(DialogResult.OK, () => { Application.DoEvents(); Click("DevSaveAllToolStripButton"); }));
            // The measure's short name is stored in the repository for version 0.
            Assert.Equal("Затраты", Stored("select ShtFldAttrShName from MSHShtFieldsLD where VrCode = 0 and ShtFieldFrmlIdnt = 'COSTS'"));
            // The area's link format is stored as JSON whose first field is an attribute at index
            // 0.
            Assert.StartsWith("{\"DicFields\":[{\"FieldType\":\"ATTRIBUTE\",\"AttrInd\":0,", (string)Stored("select ShtArLinkDicFormat from MSHShtArLinks where ShtArLinkRef = " + Dev(area).ValCode));
            // right after the save the area is shown on the sheet, its measure by the name
            Assert.Empty(TestAddIn.Driving(DialogResult.OK, () => Click("AreaPreviewToolStripButton")));
            // The preview leaves the area's sheet active in Excel.
            Microsoft.Office.Interop.Excel.Worksheet shown = addIn.Application.ActiveSheet;
            // The measure row shows the short name "Затраты", not its code, in column 1 of row 2.
            Assert.Equal("Затраты", shown.Cells[2, 1].Value2);
            // reloaded, the area opened, "Редактировать", the grid entered and left unchanged: its fields stay as stored
            Click("ReloadToolStripButton");
            Select(Dev(area).ValCode);
            Click("DevEditSaveToolStripButton");
            Application.DoEvents();
            // The grid gets the focus and loses it with no change made.
            host.ActiveControl = fields = TestAddIn.Field<DataGridView>(Editor.Controls.Find("AreaTabControl", true).Single(), "DimFieldsDataGridView");
            host.ActiveControl = outside;
            // Saving again must not rewrite the fields from the grid's shown names.
            Assert.Empty(TestAddIn.Driving(DialogResult.OK, () => { Application.DoEvents(); Click("DevSaveAllToolStripButton"); }));
            // The stored link format is unchanged after the second save.
            Assert.StartsWith("{\"DicFields\":[{\"FieldType\":\"ATTRIBUTE\",\"AttrInd\":0,", (string)Stored("select ShtArLinkDicFormat from MSHShtArLinks where ShtArLinkRef = " + Dev(area).ValCode));
        }

        [Fact]
        public void DictionaryValues_TypedInItsEditor_AndACodeChangedInItsAdministration_KeepTheirNamesAndParents()
        {
            // An empty repository, so the dictionary, its attribute and its hierarchy are the only
            // values of their types.
            Open(false);
            // A new dictionary is added with the toolbar.
            Click("DevAddDictionaryToolStripButton");
            // The new dictionary is taken as the last value of the model.
            MShDicValue dic = addIn.RepositoryDev.Model.General.Values.Last();
            Select(dic.ValCode); // a new object opens in edit mode: shown in the management tab's list
            // Set without calling the grid's change handler.
            GridSet(TestAddIn.Field<PropertyGrid>(Editor, "DictionaryPropertyGrid"), "IsManageFileVisible", true);
            Describe(dic, "Регионы", ""); // its identifier and tables are named after it
            Menu(dic, MShGnOperationsRegistrarCode(MSHGnTypes.DicAttribute)); // the values' name
            // A user hierarchy, whose parent column is filled in the values editor below.
            Menu(dic, MShGnOperationsRegistrarCode(MSHGnTypes.UserHierarchy));
            // Saving gives the dictionary, attribute and hierarchy their stored codes.
            Assert.Empty(TestAddIn.Driving(DialogResult.OK, () => Click("DevSaveAllToolStripButton")));
            // Looked up again by identifier, since the save changed its code.
            dic = Dev(dic.GetGnIdnt());
            MShDicValue attribute = addIn.RepositoryDev.Model.General.Values.Single(v => v.GetGnType() == (int)MSHGnTypes.DicAttribute);
            // The value grid's columns are named from the stored codes: an attribute with code 17
            // would give column ATTR_17.
            string name = "ATTR_" + attribute.ValCode, parent = "HIER_" + addIn.RepositoryDev.Model.General.Values.Single(v => v.GetGnType() == (int)MSHGnTypes.UserHierarchy).ValCode;

            // The dictionary's values editor is opened from its menu and filled in while it is
            // shown.
            Assert.Empty(TestAddIn.Driving(DialogResult.OK, () => Menu(dic, GeneralObjects.MShGnOperationsRegistrar.GetEditValuesOperationCode()), editor =>
            {
                // Both buttons must lie inside the editor's client area, compared in screen
                // coordinates so nested panels do not matter.
                foreach (Button button in new[] { TestAddIn.Field<Button>(editor, "OkButton"), TestAddIn.Field<Button>(editor, "CancelButton2") }) // inside the window
                    Assert.True(editor.ClientRectangle.Contains(editor.RectangleToClient(button.Parent.RectangleToScreen(button.Bounds))), button.Text);
                var grid = TestAddIn.Field<ElveBex.Dictionary.DicValuesTable2>(editor, "ValuesTable");
                // N, "Север", with no parent.
                TypeRow(grid, ("CodeDV", "N"), (name, "Север"));
                // N1, "Мурманск", under N.
                TypeRow(grid, ("CodeDV", "N1"), (name, "Мурманск"), (parent, "N"));
                // OK applies the typed values.
                TestAddIn.Field<Button>(editor, "OkButton").PerformClick();
            }));
            // The model is saved and reloaded, so the values are read back from the repository.
            Click("DevSaveAllToolStripButton");
            Click("ReloadToolStripButton");

            Select(dic.ValCode); // its editor loads the values
            // The dictionary as the reload and the selection loaded it.
            MShDictionary loaded = addIn.RepositoryDev.Model.Dictionaries[dic.ValCode];
            // Each value as code|name|parent in the first hierarchy; a missing parent joins as
            // empty text. Sorting makes the check independent of load order.
            Assert.Equal(new[] { "N|Север|", "N1|Мурманск|N" }, loaded.Values.Select(v => v.ValCode + "|" + v.ValName + "|" + v.HierLinks[0].Item2).OrderBy(t => t));
            // the reload reads the names from the name attribute's column of the generated tables
            string table = (string)attribute.AttrVals[11];
            // The attribute's stored value at index 12 is the dictionary's description column.
            Assert.Equal(loaded.DescFieldName, attribute.AttrVals[12]);
            // The name of N is read by SQL from the attribute's generated table, by that table's
            // code column.
            Assert.Equal("Север", Stored("select [" + loaded.DescFieldName + "] from [" + table + "] where [" + loaded.AddDvTables.Single(t => t.TableName == table).CodeFieldName + "] = 'N'"));

            // the management tab's values editor, N1's code changed to N2, saved at OK; it keeps its name and parent
            TestAddIn.Field<TabControl>(panel, "ModelPanelTabControl").SelectedTab = TestAddIn.Field<TabPage>(panel, "ManagmentTabPage");
            // The management tab lists dictionaries by code.
            ListBox list = TestAddIn.Field<ListBox>(panel, "DictionaryListBox");
            // Selecting by value picks the dictionary with this code, which the double-click
            // handler opens.
            list.SelectedValue = dic.ValCode;
            // The double-click handler opens the values editor, which the callback edits.
            Assert.Empty(TestAddIn.Driving(DialogResult.OK, () => Call(panel, "DictionaryListBox_DoubleClick", list, EventArgs.Empty), editor =>
            {
                // Only the code of N1 is changed, to N2.
                TestAddIn.Field<ElveBex.Dictionary.DicValuesTable2>(editor, "ValuesTable").Rows.Cast<DataGridViewRow>().Single(r => "N1".Equals(r.Cells["CodeDV"].Value)).Cells["CodeDV"].Value = "N2";
                // OK saves the values.
                TestAddIn.Field<Button>(editor, "OkButton").PerformClick();
            }));
            // Reloaded, so the check below reads what was saved.
            Click("ReloadToolStripButton");
            Select(dic.ValCode);
            // N2 keeps the name "Мурманск" and the parent N.
            Assert.Equal(new[] { "N|Север|", "N2|Мурманск|N" }, addIn.RepositoryDev.Model.Dictionaries[dic.ValCode].Values.Select(v => v.ValCode + "|" + v.ValName + "|" + v.HierLinks[0].Item2).OrderBy(t => t));
        }

        /// <summary>Short and full name typed into the object's description editor, saved with the toolbar's save.</summary>
        private void Describe(MShDicValue value, string name, string fullName)
        {
            // Selecting the object loads its description editor.
            Select(value.ValCode);
            // The name box is read-only until the editor is put in edit mode.
            var nameBox = (TextBox)Editor.Controls.Find("NameTextBox", true).Single();
            if (nameBox.ReadOnly) Click("DevEditSaveToolStripButton"); // edit mode
            // The names are typed into the boxes; they are not applied until the save click.
            nameBox.Text = name;
            ((TextBox)Editor.Controls.Find("FullNameTextBox", true).Single()).Text = fullName;
            // This click saves the description and leaves edit mode.
            Click("DevEditSaveToolStripButton");
        }

        [Fact]
        public void NamesTypedInTheDescription_AreShownTheSameAfterSaveAndReload()
        {
            Open(false);
            // A user folder is created under the model folder through the tree menu.
            MShDicValue folder = Menu(addIn.RepositoryDev.Model.General.Values.Single(v => v.ValCode == Properties.Settings.Default.ModelCode), MShGnOperationsRegistrarCode(MSHGnTypes.UserFolder));
            // An empty full name is saved along with the short name.
            Describe(folder, "Папка", "");
            Assert.Same(folder, Tree.GetGN(folder.ValCode)); // found by the code its own save gave it
            // A new book is added and described straight away.
            Click("DevAddBookToolStripButton");
            // The new book is taken as the last value of the model.
            Describe(addIn.RepositoryDev.Model.General.Values.Last(), "Бюджет", "Бюджет на год");
            // Saved and then reloaded, so the tree and the editor show what was stored.
            Click("DevSaveAllToolStripButton");
            Click("ReloadToolStripButton");

            // The tree shows the typed names after the reload.
            Assert.Contains("Папка", TreeTexts);
            Assert.Contains("Бюджет", TreeTexts);
            // The only workbook, since the model started empty.
            Select(addIn.RepositoryDev.Model.General.Values.Single(v => v.GetGnType() == (int)MSHGnTypes.Workbook).ValCode);
            // The editor shows both names exactly as typed.
            Assert.Equal(("Бюджет", "Бюджет на год"), (Editor.Controls.Find("NameTextBox", true).Single().Text, Editor.Controls.Find("FullNameTextBox", true).Single().Text));
        }

        /// <summary>The area's dictionaries chosen in the define-dictionaries dialog of the area's menu.</summary>
        private void DefineAreaDictionaries(params string[] dictionaryCodes) =>
            Assert.Equal(new[] { "Подтверждение операции|Вы уверены в необходимости изменения состава справочников" },
                TestAddIn.Driving(DialogResult.Yes, () => Menu(Dev("AREA"), GeneralObjects.MShGnOperationsRegistrar.GetDefineAreaDictionariesOperationCode()), dialog =>
            {
                // The dialog must be the one titled "Определение справочников".
                Assert.Equal("Определение справочников", dialog.Text);
                // The dialog is expected to have exactly one CheckedListBox.
                CheckedListBox list = dialog.Controls.OfType<CheckedListBox>().Single();
                // An item is checked when its text ends with a given code in parentheses; every
                // other item is unchecked, so the given codes become the whole set.
                for (int i = 0; i < list.Items.Count; i++) list.SetItemChecked(i, dictionaryCodes.Any(c => ((string)list.Items[i]).EndsWith("(" + c + ")")));
                // The OK button in the dialog's button panel, found by its text.
                dialog.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b => b.Text == "OK").PerformClick();
            }));

        [Fact]
        public void AreaDictionaries_WithANewDictionary_AfterTheSheetIsRenamed_AreSavedByTheirCodes()
        {
            // The saved model provides SHEET and AREA.
            Open();
            Describe(Dev("SHEET"), "sheet2", "Лист 2"); // the description editor passes no dictionary code
            Click("DevAddDictionaryToolStripButton"); // a new dictionary, saved together with the area
            // The new dictionary is taken as the last value of the model.
            MShDicValue dic = addIn.RepositoryDev.Model.General.Values.Last();
            // The unsaved dictionary becomes one of the area's dictionaries.
            DefineAreaDictionaries(dic.ValCode);
            // The dictionary and the area are saved together; no message may appear.
            Assert.Empty(TestAddIn.Driving(DialogResult.OK, () => Click("DevSaveAllToolStripButton")));

            // Looked up again by type, since the save changed its code.
            dic = addIn.RepositoryDev.Model.General.Values.Single(v => v.GetGnType() == (int)MSHGnTypes.UserDictionary);
            Click("ReloadToolStripButton");
            // After the reload, the area's dimensions list the dictionary by its saved code.
            Assert.Contains(dic.ValCode, Dev("AREA").AreaBriefInfo.GetDimsList());
        }

        [Fact]
        public void SavedSelectionEdit_IsUndone()
        {
            // An empty repository, so this user dictionary is the only one.
            Open(false);
            Click("DevAddDictionaryToolStripButton");
            // Saved first, so the selection operations act on a stored dictionary.
            Click("DevSaveAllToolStripButton");
            // Looked up by type, since the save changed its code.
            MShDicValue dic = addIn.RepositoryDev.Model.General.Values.Single(v => v.GetGnType() == (int)MSHGnTypes.UserDictionary);
            // Runs a saved-selection operation from the dictionary's menu and fills its form with
            // identifier ALL and the given name.
            void SavedSelection(string operationCode, string name) => Assert.Empty(TestAddIn.Driving(DialogResult.OK, () => Menu(dic, operationCode), form =>
            {
                TestAddIn.Field<TextBox>(form, "IdentificatorTextBox").Text = "ALL";
                TestAddIn.Field<TextBox>(form, "NameTextBox").Text = name;
                TestAddIn.Field<Button>(form, "EnterButton").PerformClick();
            }));
            // The selection "Все" is added, then saved with the model.
            SavedSelection(GeneralObjects.MShGnOperationsRegistrar.GetAddSavedSelectionOperationCode(), "Все");
            Click("DevSaveAllToolStripButton");
            // The dictionary's editor lists its saved selections.
            Select(dic.ValCode);
            TestAddIn.Field<ComboBox>(Editor, "SavedSelectionComboBox").SelectedIndex = 0; // the selection to edit
            // The same selection is renamed "Все значения".
            SavedSelection(GeneralObjects.MShGnOperationsRegistrar.GetEditSavedSelectionOperationCode(), "Все значения");
            // The dictionary has exactly one saved selection, now with the new name.
            Assert.Equal("Все значения", addIn.RepositoryDev.Model.Dictionaries[dic.ValCode].SavedSelection.Single().ObjName);

            // Undo shows no message.
            Assert.Empty(TestAddIn.Driving(DialogResult.OK, () => Click("DevUndoOperationToolStripButton")));
            // Undo gives the selection its saved name back.
            Assert.Equal("Все", addIn.RepositoryDev.Model.Dictionaries[dic.ValCode].SavedSelection.Single().ObjName);
        }

        /// <summary>
        /// Dictionary REG (hierarchy REGH: N over N1, N2; S) bound to the sheet SHEETD (onSheet) or to its book, the value N1
        /// chosen; area AREAD with DEPT (D1) and measures SALESD, COSTSD, SALESD's formula given; the area's "Просмотр" clicked.
        /// </summary>
        private Microsoft.Office.Interop.Excel.Worksheet PreviewOnADictionary(bool onSheet, string formula)
        {
            // An empty repository; all the objects are made below.
            Open(false);
            ZENVIVORepository repo = addIn.RepositoryDev;
            // The dictionary REG, created by the helper of the workbook tests.
            string reg = WorkbookJobsTests.Regions(repo).Dic;
            MSHGeneralObjects general = repo.Model.General;
            // DEPT is created under the folder from the DictionaryCode setting.
            MShDicValue dept = general.GnValueCreate(MSHGnTypes.UserDictionary, out ZenviVoError e, Properties.Settings.Default.DictionaryCode);
            Assert.Equal(0, general.GnValueEditDescription(new ZenviVoObject { ObjCode = dept.ValCode, ObjName = "Отделы", ObjFullName = "Отделы", FormulaIdent = "DEPT" }, out _).ErrCode);
            // Saved and reloaded before values are added, so DEPT has a stored code.
            Assert.True(0 == general.SaveAllGnObjectsOpn(out string err), err);
            Assert.Equal(0, repo.Repository_ReLoad(out err));
            // Read again, since the reload replaces the model's general objects.
            general = repo.Model.General;
            dept = Dev("DEPT");
            // D1 becomes DEPT's only value, so the area has one row.
            TestAddIn.Run(repo, GeneralObjects.MShGnOperationsRegistrar.GetEditValuesOperationCode(), dept, "{'values':[{'valCode':'D1','valName':'D1'}]}");
            // The book carries REG only when the sheet does not.
            MShDicValue book = general.GnValueCreate(onSheet ? MSHGnTypes.Workbook : MSHGnTypes.WorkbookWithDic, out e);
            // The sheet carries REG when onSheet is true; the area is made under the sheet.
            MShDicValue sheet = general.GnValueCreate(onSheet ? MSHGnTypes.WorksheetWithDic : MSHGnTypes.Worksheet, out e, book.ValCode), area = general.GnValueCreate(MSHGnTypes.Area, out e, sheet.ValCode);
            // The area's description, parameters, dictionaries and measures are marked for update
            // before they are edited directly.
            general.UpdateStatuses.SetUpdate(area.ValCode, MSHUpdateObject.GeneralObject, MSHUpdateObject.AreaParameters, MSHUpdateObject.AreaDictionaries, MSHUpdateObject.Measures);
            foreach ((MShDicValue v, string name, string dic) in new[] { (book, "BOOK", onSheet ? null : reg), (sheet, "SHEETD", onSheet ? reg : null), (area, "AREAD", null) })
                Assert.Equal(0, general.GnValueEditDescription(new ZenviVoObject { ObjCode = v.ValCode, ObjName = name, ObjFullName = name, FormulaIdent = name, DicCode = dic }, out _).ErrCode);
            // N1 is the one value of REG chosen on whichever object carries REG.
            Assert.Equal(0, general.GnValueEditSelection((onSheet ? sheet : book).ValCode, new MShSelection(reg, new SelectionRule { OperationType = "LIST", Values = new List<string> { "N1" } })).ErrCode);
            // The two measures of the new area.
            RepositoryTests.AddMeasure(repo, sheet, area, "SALESD", "SALESD");
            RepositoryTests.AddMeasure(repo, sheet, area, "COSTSD", "COSTSD");
            // DEPT is the area's dictionary.
            TestAddIn.Run(repo, GeneralObjects.MShGnOperationsRegistrar.GetDefineAreaDictionariesOperationCode(), area, "{'areaDictionaries':['" + dept.ValCode + "']}");
            // Both DEPT and the measures dictionary show their code field.
            foreach (string dic in new[] { dept.ValCode, Properties.Settings.Default.MeasuresCode })
                TestAddIn.Run(repo, GeneralObjects.MShGnOperationsRegistrar.GetEditAreaDisplayedFieldsOperationCode(), area, "{'dicFields':{'Item1':'" + dic + "','Item2':[{'FieldType':'CODE'}]}}");
            // The formula under test goes on SALESD.
            TestAddIn.Run(repo, GeneralObjects.MShGnOperationsRegistrar.GetCreateAreaMeasureFormulaOperationCode(), area, "{'measIdnt':'SALESD','formula':'" + formula + "'}");
            // Saved, then reloaded in the navigator, so the preview shows the stored area.
            Assert.True(0 == general.SaveAllGnObjectsOpn(out err), err);
            Click("ReloadToolStripButton");
            Select(Dev("AREAD").ValCode);
            // The preview must show no message.
            Assert.Empty(TestAddIn.Driving(DialogResult.OK, () => Click("AreaPreviewToolStripButton")));
            Microsoft.Office.Interop.Excel.Worksheet shown = addIn.Application.ActiveSheet;
            Assert.Equal("1|D1", shown.Cells[2, 1].Value2 + "|" + shown.Cells[2, 2].Value2); // SALESD, D1: its formula in C2
            // Returned so the callers can check the formula cell.
            return shown;
        }

        [Fact]
        public void AreaPreview_FormulaWithTheBooksDictionary_OnASheetWithoutOne_ShowsTheBooksValue()
        {
            // With REG on the book and not on the sheet, "=REG" gives the book's chosen value N1
            // as a text formula.
            Assert.Equal("=\"N1\"", PreviewOnADictionary(false, "=REG").Cells[2, 3].Formula);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AreaPreview_FormulaWithTheHierarchyOfTheSheetsOrBooksDictionary_ShowsTheParent(bool onSheet)
        {
            // N1 is under N in REGH, so "=REG{REGH}" gives N, whichever of book or sheet carries
            // REG.
            Assert.Equal("=\"N\"", PreviewOnADictionary(onSheet, "=REG{REGH}").Cells[2, 3].Formula);
        }

        /// <summary>
        /// REG with P over C1..C252, each Ci over Gi (so the Ci lie every other row); area AREAH: REG in its hierarchy down the rows,
        /// SALESH and AVGH across, AVGH averaging SALESH over the children of its row; the area's "Просмотр" clicked.
        /// </summary>
        [Fact]
        public void AreaPreview_RangeAverageOverMoreThan250Ranges_AveragesAllTheCells()
        {
            // An empty repository; the regions dictionary and the area are made below.
            Open(false);
            ZENVIVORepository repo = addIn.RepositoryDev;
            (string reg, string regh) = WorkbookJobsTests.Regions(repo);
            MSHGeneralObjects general = repo.Model.General;
            // One value as JSON, with its parent in REGH, null for the root, and its sort number.
            string Val(string code, string parent, int sort) => "{'valCode':'" + code + "','valName':'" + code + "','hierarchies':{'" + regh + "':{'isIncluded':true,'parentCode':" + (parent == null ? "null" : "'" + parent + "'") + ",'sortNumber':" + sort + "}}}";
            // P is the root.
            var values = new List<string> { Val("P", null, 10) };
            // C1..C252 sort 11..262, so they follow in order under P; each Gi is Ci's only child,
            // which puts a row between two Ci. That makes 505 values in all.
            for (int i = 1; i <= 252; i++) values.AddRange(new[] { Val("C" + i, "P", 10 + i), Val("G" + i, "C" + i, 1) });
            // All the values are written to REG in one operation.
            TestAddIn.Run(repo, GeneralObjects.MShGnOperationsRegistrar.GetEditValuesOperationCode(), general.Values.Single(v => v.ValCode == reg), "{'values':[" + string.Join(",", values) + "]}");
            MShDicValue book = general.GnValueCreate(MSHGnTypes.Workbook, out ZenviVoError e);
            MShDicValue sheet = general.GnValueCreate(MSHGnTypes.Worksheet, out e, book.ValCode), area = general.GnValueCreate(MSHGnTypes.Area, out e, sheet.ValCode);
            // The area's description, parameters, dictionaries and measures are marked for update
            // before they are edited directly.
            general.UpdateStatuses.SetUpdate(area.ValCode, MSHUpdateObject.GeneralObject, MSHUpdateObject.AreaParameters, MSHUpdateObject.AreaDictionaries, MSHUpdateObject.Measures);
            foreach ((MShDicValue v, string name) in new[] { (book, "BOOK"), (sheet, "SHEETH"), (area, "AREAH") })
                Assert.Equal(0, general.GnValueEditDescription(new ZenviVoObject { ObjCode = v.ValCode, ObjName = name, ObjFullName = name, FormulaIdent = name }, out _).ErrCode);
            RepositoryTests.AddMeasure(repo, sheet, area, "SALESH", "SALESH");
            RepositoryTests.AddMeasure(repo, sheet, area, "AVGH", "AVGH");
            // REG is the area's only dictionary.
            TestAddIn.Run(repo, GeneralObjects.MShGnOperationsRegistrar.GetDefineAreaDictionariesOperationCode(), area, "{'areaDictionaries':['" + reg + "']}");
            // Both REG and the measures dictionary show their code field.
            foreach (string dic in new[] { reg, Properties.Settings.Default.MeasuresCode })
                TestAddIn.Run(repo, GeneralObjects.MShGnOperationsRegistrar.GetEditAreaDisplayedFieldsOperationCode(), area, "{'dicFields':{'Item1':'" + dic + "','Item2':[{'FieldType':'CODE'}]}}");
            // The measures dictionary is moved, setting the layout the summary describes: REG down
            // the rows, the measures across.
            TestAddIn.Run(repo, GeneralObjects.MShGnOperationsRegistrar.GetMoveAreaDictionaryOperationCode(), area, "{'areaDictionaryMove':{'Item1':false,'Item2':'" + Properties.Settings.Default.MeasuresCode + "','Item3':null}}");
            // REG's rows come from the whole REGH hierarchy.
            TestAddIn.Run(repo, GeneralObjects.MShGnOperationsRegistrar.GetEditAreaSelectionOperationCode(), area, "{'dicSelection':{'DicCode':'" + reg + "','HierCode':'" + regh + "','Rules':[{'Action':'TO','OperationType':'HIERARCHY','HierCode':'" + regh + "'}]}}");
            // AVGH averages SALESH over the children, in REGH, of its row's value.
            TestAddIn.Run(repo, GeneralObjects.MShGnOperationsRegistrar.GetCreateAreaMeasureFormulaOperationCode(), area, "{'measIdnt':'AVGH','formula':'=RANGE{AVERAGE, SALESH, REG REGH}'}");
            // Saved, then reloaded in the navigator, so the preview shows the stored area.
            Assert.True(0 == general.SaveAllGnObjectsOpn(out string err), err);
            Click("ReloadToolStripButton");
            Select(Dev("AREAH").ValCode);
            Assert.Empty(TestAddIn.Driving(DialogResult.OK, () => Click("AreaPreviewToolStripButton")));
            Microsoft.Office.Interop.Excel.Worksheet shown = addIn.Application.ActiveSheet;
            // P is in row 7.
            Assert.Equal("P", shown.Cells[7, 1].Value2);
            // P's children C1..C252 in rows 8, 10, ..., 510: one AVERAGE over all of them, in groups of 251 references
            string Cells(int from, int to) => string.Join(",", Enumerable.Range(from, to - from + 1).Select(i => "B" + (6 + 2 * i)));
            // Ci is in row 6+2i, so C1 is B8 and C252 is B510. The 252 references are split into
            // one group of 251 and one of 1, both inside a single AVERAGE wrapped in iferror.
            Assert.Equal("=iferror(AVERAGE((" + Cells(1, 251) + "),(" + Cells(252, 252) + ")), 0)", shown.Cells[7, 3].Formula);
        }
    }
}
