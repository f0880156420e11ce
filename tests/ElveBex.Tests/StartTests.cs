using System.Linq;
using ElveBex.DraroTro;
using Microsoft.Office.Tools.Excel;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace ElveBex.Tests
{
    /// <summary>
    /// The start job: the add-in starts in the Excel stand-in in Excel's order (the calls stubs/ExcelHost makes).
    /// VSTO allows one add-in per process (Globals), so the whole start is one test.
    /// </summary>
    public class StartTests
    {
        [Fact]
        public void AddIn_StartsInHost_LoadsParameters_SetsRibbon_AndHandlesExcelEvents()
        {
            var settings = Properties.Settings.Default;
            string savedRole = settings.Role, savedPathLog = settings.PathLog;
            string logDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ElveBexStartLogs");
            settings.Role = "Modeller";
            settings.PathLog = logDir; // a set PathLog is not saved back at start
            try
            {
                var app = new Excel.Application();
                Excel.Workbook book = app.Workbooks.Add();
                var addIn = new ThisAddIn(new ApplicationFactory(app), null);
                addIn.RunInitialize();
                addIn.RunInitializeDataBindings();
                var ribbon = new MShRibbon();
                addIn.RunFinishInitialization();

                Assert.Same(addIn, Globals.ThisAddIn);
                Assert.Same(ribbon, Globals.Ribbons.MShRibbon);
                Assert.Same(ribbon, Globals.Ribbons.ZenviVoRibbon);
                Assert.Equal(app.Version, addIn.OfficeVersion);
                // parameters loaded from the settings, logging configured
                Assert.Equal("Modeller", addIn.ClntParameters.Role);
                Assert.Equal(logDir, addIn.ClntParameters.PathLog);
                Assert.Equal(logDir, NLog.LogManager.Configuration.Variables["ZENVIVOLogDir"].Render(NLog.LogEventInfo.CreateNullEvent()));
                Assert.NotNull(addIn.RepositoryDev.Model);
                // ribbon: labels from MShRibbon.resx, sub-menus built at start, groups set for a Modeller without a model workbook
                Assert.Equal("Навигатор", ribbon.ModPanelButton.Label);
                Assert.Equal(new[] { "Новая книга", "Текущая книга" }, ribbon.ChangeVersionMenu.Items.Select(i => i.Label));
                Assert.Equal(2, ribbon.RefreshMenu.Items.Count);
                Assert.Equal(2, ribbon.CopyLoadMenu.Items.Count);
                Assert.Equal(MSHFixesValues.Roles[2].ObjName, ribbon.RoleLabel.Label);
                Assert.Equal("< --- >", ribbon.DicValue.Label);
                Assert.True(ribbon.ToolsGroup.Visible && ribbon.ModPanelButton.Enabled);
                Assert.False(ribbon.DocumentGroup.Visible || ribbon.ReportingGroup.Visible);
                // Excel events reach ThisAddIn: a new sheet, then activating the first one again
                Excel.Worksheet first = book.Sheets[1];
                Excel.Worksheet added = book.Sheets.Add();
                Assert.Same(added, addIn.ActiveSheet.ActSheet);
                first.Activate();
                Assert.Same(first, addIn.ActiveSheet.ActSheet);

                addIn.RunShutdown();
            }
            finally
            {
                settings.Role = savedRole;
                settings.PathLog = savedPathLog;
            }
        }
    }
}
