using System.Linq;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace ElveBex.Tests
{
    /// <summary>
    /// The start job: the add-in started in the Excel stand-in in Excel's order (TestAddIn.Get makes the calls
    /// stubs/ExcelHost makes; VSTO allows one add-in per process, so all tests share that start).
    /// </summary>
    [Collection("ThisAddIn")]
    public class StartTests
    {
        [Fact]
        public void AddIn_StartsInHost_LoadsParameters_SetsRibbon_AndHandlesExcelEvents()
        {
            ThisAddIn addIn = TestAddIn.Get();
            MShRibbon ribbon = Globals.Ribbons.MShRibbon;

            Assert.NotNull(ribbon);
            Assert.Equal(addIn.Application.Version, addIn.OfficeVersion);
            // parameters loaded from the settings, logging pointed at their log folder
            Assert.Equal(Properties.Settings.Default.Role, addIn.ClntParameters.Role);
            Assert.False(string.IsNullOrEmpty(addIn.ClntParameters.PathLog));
            Assert.Equal(addIn.ClntParameters.PathLog, NLog.LogManager.Configuration.Variables["ZENVIVOLogDir"].Render(NLog.LogEventInfo.CreateNullEvent()));
            Assert.NotNull(addIn.RepositoryAdmin.Versions);
            // ribbon: labels from MShRibbon.resx, the sub-menus built at start
            Assert.Equal("Навигатор", ribbon.ModPanelButton.Label);
            Assert.Equal(new[] { "Новая книга", "Текущая книга" }, ribbon.ChangeVersionMenu.Items.Select(i => i.Label));
            Assert.Equal(2, ribbon.RefreshMenu.Items.Count);
            Assert.Equal(2, ribbon.CopyLoadMenu.Items.Count);
            // Excel events reach ThisAddIn: a new sheet, then activating the first one again
            Excel.Workbook book = addIn.Application.Workbooks.Add();
            Excel.Worksheet first = book.Sheets[1];
            Excel.Worksheet added = book.Sheets.Add();
            Assert.Same(added, addIn.ActiveSheet.ActSheet);
            first.Activate();
            Assert.Same(first, addIn.ActiveSheet.ActSheet);
            book.Close(false);
        }
    }
}
