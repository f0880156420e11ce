/*
 * Private nested data holders for ModelPanel2: a snapshot of a control's colors, list-item
 * wrappers for dictionary values and files, and a tree operation bundled with its target and JSON
 * input.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ElveBex.ZENVIVORepModel;
using ElveBex.DraroTro;
using ElveBex.GeneralObjects;

using MSO = Microsoft.Office.Core;
using Excel = Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;
using System.Net.WebSockets;
using Npgsql;
using System.Security.Cryptography;
using static ElveBex.ZENVIVORepModel.ModelPanel2;

using RestSharp;
using System.Net.Http;

namespace ElveBex.ZENVIVORepModel
{
    public partial class ModelPanel2 : UserControl
    {
        /// <summary>
        /// UseVisualStyleBackColor is nullable, so a stored state can carry no value for it
        /// alongside the two colors.
        /// </summary>
        private sealed class FilesControlAppearanceState
        {
            public Color BackColor { get; set; }
            public Color ForeColor { get; set; }
            public bool? UseVisualStyleBackColor { get; set; }
        }

        private sealed class ManagementDictionaryListItemData
        {
            public ZenviVoDicValue DictionaryGnValue { get; set; }

            /// <summary>
            /// ObjCode and ObjName read through to the wrapped value and return null instead of
            /// throwing when DictionaryGnValue is unset.
            /// </summary>
            public string ObjCode => DictionaryGnValue?.ValCode;

            public string ObjName => DictionaryGnValue?.ValName;
        }

        /// <summary>
        /// Every member is a plain settable property with no checks, so any of them may be null.
        /// </summary>
        private sealed class ManagementFileListItemData
        {
            public ZenviVoDicValue Version { get; set; }
            public ZenviVoDicValue WorkBook { get; set; }
            public ZenviVoDicValue DicValue { get; set; }
            public string FileName { get; set; }
            public string BaseFileName { get; set; }
            public string FullFilePath { get; set; }
            public string BaseFullFilePath { get; set; }
        }

        private sealed class DevelopmentTreeOperationAction
        {
            public string OperationCode { get; set; }
            public ZenviVoOperationTarget Target { get; set; }
            /// <summary>
            /// Nothing here initializes InputData, so it stays null unless a caller assigns it.
            /// </summary>
            public JObject InputData { get; set; }
        }
    }
}
