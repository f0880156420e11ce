/*
 * Rules of the core model are checked against a small dictionary built in memory by RegModel,
 * which every test rebuilds for itself. Selections are run through limit and read back from
 * Status. Filter expressions are composed from operation, constant and dimension nodes and
 * evaluated per element. An area load writes rows into a real Excel worksheet through interop. The
 * remaining tests cover the formula argument parser and the date parameters of version values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElveBex.DraroTro;
using ElveBex.MSHData;
using ElveBex.ZENVIVOData;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace ElveBex.Tests
{
    /// <summary>
    /// Rules of the core model: selections, filter expressions, the formula argument parser,
    /// the version structure and the SQLite repository provider.
    /// </summary>
    public class CoreModelTests
    {
        /// <summary>
        /// Dictionary REG with attribute Pop and hierarchy H: A (A1 (A11), A2), B; stored out of order.
        /// </summary>
        private static MShFullModel RegModel()
        {
            // Values are added as B, A1, A, A2, A11, so stored indexes differ from hierarchy
            // order. Each has one hierarchy link (true, parent, sort) with a null parent for
            // roots, and Pop is attribute 0.
            var dic = new MShDictionary { ObjCode = "REG", ObjName = "Регионы", IsLoaded = true };
            dic.AttrList.Add(new ZenviVoObjectAttributeHierarchy { ObjCode = "Pop", ObjName = "Население", ObjectValType = "INTEGER" });
            dic.HierList.Add(new ZenviVoObjectAttributeHierarchy { ObjCode = "H", ObjName = "Иерархия" });
            MShDicValue Val(string code, string parent, long sort, int pop) =>
                new MShDicValue { ValCode = code, ValName = "n" + code, AttrVals = new object[] { pop }, HierLinks = new[] { (true, parent, sort) } };
            dic.Values.AddRange(new[] { Val("B", null, 2, 50), Val("A1", "A", 1, 300), Val("A", null, 1, 500), Val("A2", "A", 2, 150), Val("A11", "A1", 1, 120) });
            var model = new MShFullModel();
            model.Model.Dictionaries["REG"] = dic;
            return model;
        }

        /// <summary>
        /// Returns the codes left in Status after limit, in Status order, so tests check both
        /// membership and ordering.
        /// </summary>
        private static List<string> Limit(MShFullModel model, params SelectionRule[] rules)
        {
            var sel = new MShSelection("REG") { Rules = rules.ToList() };
            sel.limit(model);
            return sel.Status.Select(s => s.Item2).ToList();
        }

        [Fact]
        public void Selection_RulesChainOverHierarchy()
        {
            var model = RegModel();
            // IsIcl includes A itself with its descendants; the ADD rule then appends B to the
            // result.
            Assert.Equal(new[] { "A", "A1", "A11", "A2", "B" }, Limit(model,
                new SelectionRule { OperationType = "DESCENDANTS", HierCode = "H", IsIcl = true, Values = new List<string> { "A" } },
                new SelectionRule { Action = "ADD", OperationType = "LIST", Values = new List<string> { "B" } }));
            // REMOVE of A1's children drops only A11; A1 itself stays.
            Assert.Equal(new[] { "A", "A1", "A2" }, Limit(model,
                new SelectionRule { OperationType = "DESCENDANTS", HierCode = "H", IsIcl = true, Values = new List<string> { "A" } },
                new SelectionRule { Action = "REMOVE", OperationType = "CHILDS", HierCode = "H", Values = new List<string> { "A1" } }));
            // Only the leaves under A remain: A1 is excluded because it has child A11.
            Assert.Equal(new[] { "A11", "A2" }, Limit(model,
                new SelectionRule { OperationType = "BOTTOMDESCENDANTS", HierCode = "H", Values = new List<string> { "A" } }));
            // The PARENTS rule carries no Action and replaces the result with the parents of the
            // current one: A11 gives A1, A2 gives A, in that order.
            Assert.Equal(new[] { "A1", "A" }, Limit(model,
                new SelectionRule { OperationType = "LIST", Values = new List<string> { "A11", "A2" } },
                new SelectionRule { OperationType = "PARENTS", HierCode = "H" }));
            // The ancestors of A11 are A1 and A, and B as a root has none; KEEP then intersects
            // with {A1, A2}, leaving A1.
            Assert.Equal(new[] { "A1" }, Limit(model,
                new SelectionRule { OperationType = "LIST", Values = new List<string> { "A11", "B" } },
                new SelectionRule { OperationType = "ANCESTORS", HierCode = "H" },
                new SelectionRule { Action = "KEEP", OperationType = "LIST", Values = new List<string> { "A1", "A2" } }));
            // An unknown hierarchy code gives an empty result, not an exception.
            Assert.Empty(Limit(model, new SelectionRule { OperationType = "CHILDS", HierCode = "NOHIER", Values = new List<string> { "A" } }));
            // FIRST after a KEEP whose side is empty takes from an empty result.
            Assert.Empty(Limit(model,
                new SelectionRule { OperationType = "LIST", Values = new List<string> { "A", "B" } },
                new SelectionRule { Action = "KEEP", OperationType = "CHILDS", HierCode = "NOHIER", Values = new List<string> { "A" } },
                new SelectionRule { OperationType = "FIRST", QuanElements = 1 }));
        }

        /// <summary>
        /// ExprType 0 is an operation over ExprArg, 1 a constant, 2 a read from REG chosen by
        /// DimValParInd; the index meanings used are given in the test comments.
        /// </summary>
        private static MShFilterExpression Op(string op, params MShFilterExpression[] args) =>
            new MShFilterExpression { ExprType = 0, OperationID = op, ExprArg = args.ToList() };
        private static MShFilterExpression Const(string v) => new MShFilterExpression { ExprType = 1, Value = v };
        private static MShFilterExpression Dim(int par) => new MShFilterExpression { ExprType = 2, DicCode = "REG", DimValParInd = par };

        [Fact]
        public void FilterExpression_SelectsByAttributeCodeAndHierarchy()
        {
            var model = RegModel();
            // Leaves (not a parent in H, 3000) with Pop (attribute 0, 1000) above 100.
            var leaves = Op("AND", Op("GT", Dim(1000), Const("100")), Op("NOT", Dim(3000)));
            // Trace in stored order: B fails on Pop 50, A1 and A are parents, A2 (150) and A11
            // (120) pass, hence A2 before A11.
            Assert.Equal(new[] { "A2", "A11" }, Limit(model, new SelectionRule { OperationType = "EXPRESSION", FltrExpression = leaves }));
            // Code (0) starting with "B" or parent in H (4000) equal to "A1".
            var either = Op("OR", Op("STARTWITH", Dim(0), Const("B")), Op("IDENTICAL", Dim(4000), Const("A1")));
            // B matches by code and A11 by parent A1, and they come out in stored order.
            Assert.Equal(new[] { "B", "A11" }, Limit(model, new SelectionRule { OperationType = "EXPRESSION", FltrExpression = either }));

            // Arithmetic on the element: (Pop - 100) * 2 >= 400 holds for A1 (300) and A (500).
            var sel = new MShSelection("REG") { Status = model.Model.Dictionaries["REG"].Values.Select((v, i) => (i, v.ValCode)).ToList() };
            var err = new ZenviVoError();
            var calc = Op("GE", Op("MULTIPLY", Op("MINUS", Dim(1000), Const("100")), Const("2")), Const("400"));
            // FilterExpressionInit must run before Result is called, binding the expression to the
            // model and to this selection.
            calc.FilterExpressionInit(model, new ZENVIVOIncomeDics(model, new List<MShSelection> { sel }, (null, null), (null, null)), err);
            // (Pop - 100) * 2 is -100, 400, 800, 100 and 40 for B, A1, A, A2, A11, so only the
            // ones at or above 400 are true.
            Assert.Equal(new object[] { false, true, true, false, false }, Enumerable.Range(0, 5).Select(i => calc.Result(i)));
            Assert.Equal(0, err.ErrCode);
        }

        [Fact]
        public void AreaDataLoad_WritesRowsIntoCells_AndCountsRejectedRows()
        {
            // Each measure carries "AR" at index 2 and "P"+number at index 6, and the rows below
            // refer to measures by those P values.
            var model = RegModel();
            string measCode = Properties.Settings.Default.MeasuresCode;
            var meas = new MShDictionary { ObjCode = measCode, IsLoaded = true };
            foreach (var m in new[] { "1", "2" })
                meas.Values.Add(new MShDicValue { ValCode = "m" + m, AttrVals = new object[] { null, null, "AR", null, null, null, "P" + m }, HierLinks = new (bool, string, long)[0] });
            model.Model.Measures = meas;
            model.Model.Dictionaries[measCode] = meas;
            var area = new MShArea { ObjCode = "AR", ObjName = "Area", FModel = model };
            area.AxisX.Dics.Add(new DicSelFrm { Selection = new MShSelection("REG", new SelectionRule { OperationType = "LIST", Values = new List<string> { "A", "B" } }) });
            area.AxisY.Dics.Add(new DicSelFrm { Selection = new MShSelection(measCode, new SelectionRule()) });
            // Selections are limited before the data table and range are built from the axes.
            foreach (var d in area.AxisX.Dics.Concat(area.AxisY.Dics)) d.Selection.limit(model);
            area.ExecData = new MShAreaExecData();
            area.ExecData.ArData = new MShDataTable(area);
            area.ExecData.Rng = new MShRange(area, 0, false);

            // Starts Excel itself through interop, so the test needs Excel available. Per the
            // inline notes, rows are REG values and columns are measures.
            Excel.Workbook book = new Excel.Application().Workbooks.Add();
            Excel.Worksheet ws = book.Sheets[1];
            ws.Cells[1, 1].Value = 1;        // A / m1
            ws.Cells[1, 2].Formula = "=1+1"; // A / m2
            ws.Cells[2, 1].Value = 99;       // B / m1
            // Rows for A/P1, A/P2 and B/P1, plus a region C and a measure P3 that the area does
            // not have.
            var rows = new List<object[]> {
                new object[] { "A", "P1", 10 }, new object[] { "A", "P2", 7 }, new object[] { "B", "P1", 20 },
                new object[] { "C", "P1", 5 }, new object[] { "A", "P3", 1 } };
            // Restricts area AR to region A, so the B/P1 row does not reach its cell.
            var onlyA = new Dictionary<(string, string), MShSelection> { { ("AR", "REG"), new MShSelection("REG", "A") } };
            var missing = new List<object[]>();
            var res = area.SetMeasureData(ws, true, onlyA, (rows, null), new List<string> { "REG", measCode, "#MSHDataField#" },
                false, out string err, missing, new List<object[]>(), new List<object[]>());

            // Only A/m1 is overwritten (10). A/m2 keeps its formula, and B/m1 keeps 99 because B
            // lies outside onlyA. The rows for C and P3 go to missing in input order.
            Assert.Equal((2, 1, 1, 1), res);
            Assert.NotNull(err);
            Assert.Equal(new[] { rows[3], rows[4] }, missing);
            Assert.Equal(10d, Convert.ToDouble(ws.Cells[1, 1].Value));
            Assert.Equal("=1+1", ws.Cells[1, 2].Formula);
            Assert.Equal(99d, Convert.ToDouble(ws.Cells[2, 1].Value));
        }

        [Fact]
        public void FormulaParser_SplitsArgumentsKeepingQuotesAndBraces()
        {
            // Arguments split at commas and semicolons at top level and at spaces within an
            // argument. A semicolon inside braces and a space inside double quotes stay part of
            // one token, and 0 means success.
            int rc = new MShMeasFormula().GetArguments("REG 'A1', Year {2020;2021};\"x y\"", out List<List<string>> args, out string err);
            Assert.Equal(0, rc);
            Assert.Null(err);
            Assert.Equal(3, args.Count);
            Assert.Equal(new[] { "REG", "'A1'" }, args[0]);
            Assert.Equal(new[] { "Year", "{2020;2021}" }, args[1]);
            Assert.Equal(new[] { "\"x y\"" }, args[2]);
            // a quote or brace never closed is refused, not taken up to the end of the argument
            Assert.Equal(5007, new MShMeasFormula().GetArguments("REG 'A1", out args, out err));
            Assert.Equal(5007, new MShMeasFormula().GetArguments("Year {2020;2021", out args, out err));
        }

        [Fact]
        public void Versions_DateParameters_NormalizedOrRefused()
        {
            var versions = new MSHVersions(new MShFullModel());
            // The default structure must be set up before values can be normalised.
            versions.MSHVersions_DefStructure();

            // Trace: slot 1's DateTime becomes its OADate double, slot 2's string "45000" becomes
            // 45000d, and slot 4 keeps its string.
            var value = new MShDicValue { ValCode = "1", AttrVals = new object[15] };
            value.AttrVals[0] = "План";
            value.AttrVals[1] = new DateTime(2024, 3, 1);
            value.AttrVals[2] = "45000";
            value.AttrVals[4] = "45000";
            Assert.True(versions.NormalizeValueDateAttributes(value, out string err));
            Assert.Null(err);
            Assert.Equal(new DateTime(2024, 3, 1).ToOADate(), value.AttrVals[1]);
            Assert.Equal(45000d, value.AttrVals[2]);
            Assert.Equal("45000", value.AttrVals[4]);

            value.AttrVals[3] = "не дата";
            // A non-date string in slot 3 fails normalisation with a message naming the parameter.
            Assert.False(versions.NormalizeValueDateAttributes(value, out err));
            Assert.Contains("Параметр 2 (дата)", err);
        }
    }
}
