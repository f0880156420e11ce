/*
 * Holds the add-in instance, the Excel application factory and the ribbon collection as static
 * values for the whole assembly. ThisAddIn and Factory can be assigned once each, and a second
 * assignment throws NotSupportedException. The ribbon collection is created on first read from the
 * factory, so Factory must be set before Ribbons is read.
 */
namespace ElveBex
{
    /// <summary>
    /// Доступ к надстройке, фабрике VSTO и лентам (часть, которую VSTO генерирует в ThisAddIn.Designer.cs).
    /// </summary>
    internal sealed partial class Globals
    {
        /// <summary>
        /// The private constructor means no instances can be made; all access goes through the
        /// static members.
        /// </summary>
        private Globals()
        {
        }

        private static ThisAddIn _ThisAddIn;

        private static Microsoft.Office.Tools.Excel.ApplicationFactory _factory;

        private static ThisRibbonCollection _ThisRibbonCollection;

        internal static ThisAddIn ThisAddIn
        {
            get
            {
                return _ThisAddIn;
            }
            set
            {
                // Set-once rule: the first non-null value stays for the life of the process.
                if ((_ThisAddIn == null))
                {
                    _ThisAddIn = value;
                }
                else
                {
                    throw new System.NotSupportedException();
                }
            }
        }

        internal static Microsoft.Office.Tools.Excel.ApplicationFactory Factory
        {
            get
            {
                return _factory;
            }
            set
            {
                if ((_factory == null))
                {
                    _factory = value;
                }
                else
                {
                    throw new System.NotSupportedException();
                }
            }
        }

        internal static ThisRibbonCollection Ribbons
        {
            get
            {
                if ((_ThisRibbonCollection == null))
                {
                    // The collection is created on first use and reused afterwards; if Factory is
                    // still null at that point, this line throws.
                    _ThisRibbonCollection = new ThisRibbonCollection(_factory.GetRibbonFactory());
                }
                return _ThisRibbonCollection;
            }
        }
    }

    internal sealed partial class ThisRibbonCollection : Microsoft.Office.Tools.Ribbon.RibbonCollectionBase
    {
        internal ThisRibbonCollection(Microsoft.Office.Tools.Ribbon.RibbonFactory factory) :
                base(factory)
        {
        }

        //Та же лента под вторым именем
        internal MShRibbon ZenviVoRibbon
        {
            // Returns the ribbon of type MShRibbon from this collection.
            get { return GetRibbon<MShRibbon>(); }
        }
    }
}
