using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Drawing;
using System.Linq;
using ElveBex.Properties;
namespace ElveBex.DraroTro
{
    /// <summary>
    /// Default colors
    /// </summary>
    public static class DefaultColor
    {
        /// <summary>
        /// Both colors are opaque: FromArgb(255, 220, 255, 220) is alpha 255 with a pale green.
        /// </summary>
        public static Color BackColorChangedCell = System.Drawing.Color.LightCyan;
        public static Color BackColorLabels = System.Drawing.Color.FromArgb(255, 220, 255, 220);

    }
    /// <summary>
    /// The members are plain static fields, not readonly, so any code can reassign them at runtime.
    /// </summary>
    public static class MShConstants
    {
        public static string TestString = null;
        /// <summary>
        /// Returns part Ind, counted from 0, of txt split at Separator, with empty parts kept.
        /// Example: "a#MSH##MSH#c" gives "a" for 0, "" for 1, "c" for 2 and null for 3. A null txt
        /// gives null. A negative Ind passes the check and throws IndexOutOfRangeException.
        /// </summary>
        public static string SeparateMSH(string txt, int Ind)
        {
            // Large separator split - txt should be the same as ListContent
            string[] args = { Separator };
            if (txt != null)
            {
                string[] separatedBySep = txt.Split(args, StringSplitOptions.None);
                if (separatedBySep.Count() > Ind)
                    return separatedBySep[Ind];
                else
                    return null;
            }
            else
                return null;
        }
        /// <summary>
        /// DateTime.MinValue stands for "no date".
        /// </summary>
        public static DateTime NullDate = DateTime.MinValue;
        public static string ShtPropName = "MShSheet";
        public static string RepPropName = "MShReport";
        public static string WrkBkPropName = "MShWorkBook";
        public static string DicWorkSheetName = "#MSHDicWorkSheet#";
        /// <summary>
        /// Values joined with it must not contain "#MSH#" themselves, or SeparateMSH returns
        /// shifted parts.
        /// </summary>
        public static string Separator = "#MSH#";
        public static string SeparatorFld = "_!_";
        /// <summary>
        /// Glyphs shown for a collapsed and an expanded node.
        /// </summary>
        public static string collapsed = "▶";
        public static string expanded = "▼";

        // Format string for writing as header - to avoid conversion of numbers to internal date, for example
        public static string HeaderNumberFormat = "@";
        // Format string for writing general - use internal format that dependes on Windows regional setting and applicarion locale
        public static string GeneralNumberFormat = "";
        // Format string for writing internal date, if there no artificial attribute DATE
        public static string DateNumberFormat = "dd mmm yy";
        // Format string for writing internal date, if there no artificial attribute DATE
        public static string MonthNumberFormat = "mmm yy";
        // Prefix of temporary tables in cache db with values of MSHDiMension fields
        public static string DtTablePrefix = "MSHDt_";

        // Maximum amount of messages
        public static int MaxLogErrors = 100000;

        // Return code of a method that ended without errors
        public static int MshNoErrorCode = 0;

        // Storage Database code string
        public static string StorageDBCode = "MSH_StorageSQLIte";
        // Storage Database file name
        public static string StorageFileName = "MSH_DATA_Storage.db";

        // Mapping between General object code identifier and parts column number in MSHGnTables data base table
        public static string[] GnToParts = new string[]
        {
            // Identifier - 1,      Not used - just to avoid inexactness
            null,
            // Boundary - 2     Not used - just to avoid inexactness
            Properties.Settings.Default.ModelCode,
            // Chain - 3    From basic tables
            Properties.Settings.Default.ModelCode,
            // Group - 4,   From basic tables
            Properties.Settings.Default.ModelCode,
            // Value - 5,   Not used - just to avoid inexactness
            Properties.Settings.Default.ModelCode,
            // Model - 6,   Not used - just to avoid inexactness
            Properties.Settings.Default.ModelCode,
            // List - 6, From opened file dictionaries
            Properties.Settings.Default.DictionaryCode,
            // Select - 7, From basic tables
            Properties.Settings.Default.ModelCode,
            // Object - 8, From opened file dictionaries
            Properties.Settings.Default.DictionaryCode,
            // Parms - 9, From basic tables
            Properties.Settings.Default.ModelCode,
            // Dictionary - 10, From opened file dictionaries
            Properties.Settings.Default.DictionaryCode,
            // DictionaryTable - 11, From opened file dictionaries
            Properties.Settings.Default.DictionaryCode,
            // Marker - 12, From basic tables
            null,
            // Task - 13, basic - task not loaded by getting from MSHGnTables
            Properties.Settings.Default.TaskCode,
            // Condition - 14, basic - task not loaded by getting from MSHGnTables
            Properties.Settings.Default.TaskCode,
            // DicGroup - 15 from basic tables
            Properties.Settings.Default.DictionaryCode,
            // GnTableGroup - 16 from internal resources
            Properties.Settings.Default.GnTableDataGroupCode,
            // GnTable - 17 from task
            Properties.Settings.Default.TaskCode,
            // GnDicTable - 18 from task
            Properties.Settings.Default.TaskCode,
            // GnField - 19 from task
            Properties.Settings.Default.TaskCode,
            // GnGroupRef - 20 from task
            Properties.Settings.Default.TaskCode,
            // GnCondition - 21 from task
            Properties.Settings.Default.TaskCode,
            // GnTabRange - 22 from task
            Properties.Settings.Default.TaskCode,
            // GnSortOrder - 23 from task
            Properties.Settings.Default.TaskCode,
            // Customize - 24 from task
            Properties.Settings.Default.TaskCode,
            // Contents -  null
            null,
            // Text -  null
            null,
            // FuncIndex - 25, Not used - just to avoid inexactness
            null,
            // Address - 26, Not used - just to avoid inexactness
            null,
            // SntcState - 27, Not used - just to avoid inexactness
            null
        };
    }
}
