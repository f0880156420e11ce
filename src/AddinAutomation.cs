using System.Runtime.InteropServices;

namespace ElveBex
{
    /// <summary>
    /// COM-объект надстройки (COMAddIn.Object): через него Excel-DNA надстройка получает значения мер.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    public class AddinAutomation
    {
        public object[] GetValue(string WorkbookName, string Scen, string MeasIdnt, params object[] DVs)
        {
            return Globals.ThisAddIn.GetValue(WorkbookName, Scen, MeasIdnt, DVs);
        }
    }
}
