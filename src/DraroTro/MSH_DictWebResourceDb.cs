/*
 * Holds the settings for a data source that can be a web address, an external SQL query or a file,
 * and shows them in a property grid. It also defines two collection editors that announce when
 * their edit form closes. Copy transfers every property to another instance, and Clone builds a
 * fresh object through Copy. ToString picks a display label from the first source setting that is
 * set. Each editor hooks FormClosed on the form the base class creates and relays it through its
 * own static event, so every subscriber hears about every editor instance.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.ComponentModel;

namespace ElveBex.DraroTro
{
    /// <summary>
    /// Struttura dati per il dizionario Web - Db
    /// </summary>
    [Serializable()]
    public class MShDicWebResourceDb
    {
        /// <summary>
        /// Copia gli attribuiti nell'oggetto Dest passato
        /// </summary>
        /// <param name="Dest"></param>
        public void Copy(MShDicWebResourceDb Dest)
        {
            // Copy assigns all twelve properties one by one. A newly added property must also be
            // assigned here, or Clone will leave it at its default value. A null Dest throws
            // NullReferenceException on the first assignment.
            Dest.WebUrl = WebUrl;
            Dest.WebResponseFieldNameKeyCode = WebResponseFieldNameKeyCode;
            Dest.WebResponsePrefixKeyCode = WebResponsePrefixKeyCode;
            Dest.WebResponseFieldNameDesc = WebResponseFieldNameDesc;
            Dest.WebResponseTableVal1 = WebResponseTableVal1;
            Dest.ExtrnSql = ExtrnSql;
            Dest.ExtrnSyncSelIdnt = ExtrnSyncSelIdnt;
            Dest.PathFile = PathFile;
            Dest.FlDataFormat = FlDataFormat;
            Dest.SepFixWidth = SepFixWidth;
            Dest.IsFieldsFirstRow = IsFieldsFirstRow;
            Dest.TxtEncoding = TxtEncoding;
        }

        /// <summary>
        /// Crea una copia dell'oggetto corrente
        /// </summary>
        /// <returns></returns>
        public MShDicWebResourceDb Clone()
        {
            // The new object starts with the defaults: every string is null and IsFieldsFirstRow
            // is true. Copy then overwrites each property, so none of those defaults remain in the
            // result.
            MShDicWebResourceDb CopyObj = new MShDicWebResourceDb();
            Copy(CopyObj);
            return CopyObj;
        }
        /// <summary>
        /// Gestisce la visualizzazione dell'oggetto
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Precedence is WebUrl, then ExtrnSql, then FlDataFormat. For example, WebUrl null and
            // ExtrnSql "SELECT 1" gives "SELECT 1", and all three null gives "???". An empty
            // string counts as set, so WebUrl = "" shows a blank label.
            return (WebUrl != null ? WebUrl : (ExtrnSql != null ? ExtrnSql : (FlDataFormat != null ? FlDataFormat : "???"))); //FlDataFormat solo per assicurazione
        }
        /// <summary>
        /// Each property uses the same attribute pattern. ReadOnly(false) keeps it editable in the
        /// grid, and each Localized attribute passes a resource key together with the
        /// ForPropertyGrid type. Properties sharing a category key are grouped together in the
        /// grid.
        /// </summary>
        [ReadOnly(false)]
        [LocalizedDescription("DicWebProp_WebResponseFieldNameKeyCode_Desc", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("DicWebCat_WebDbFile", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("DicWebProp_WebResponseFieldNameKeyCode", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        public string WebResponseFieldNameKeyCode { get; set; } = null;

        /// <summary>
        /// This property is grouped under the same category key as the other response-field
        /// settings.
        /// </summary>
        [ReadOnly(false)]
        [LocalizedDescription("DicWebProp_WebResponsePrefixKeyCode_Desc", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("DicWebCat_WebDbFile", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("DicWebProp_WebResponsePrefixKeyCode", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        public string WebResponsePrefixKeyCode { get; set; } = null;

        [ReadOnly(false)]
        [LocalizedDescription("DicWebProp_WebResponseFieldNameDesc_Desc", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("DicWebCat_WebDbFile", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("DicWebProp_WebResponseFieldNameDesc", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        public string WebResponseFieldNameDesc { get; set; } = null;

        /// <summary>
        /// This property shares the DicWebCat_WebDbFile category with the three response-field
        /// properties, not the Db category.
        /// </summary>
        [ReadOnly(false)]
        [LocalizedDescription("DicWebProp_ExtrnSyncSelIdnt_Desc", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("DicWebCat_WebDbFile", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("DicWebProp_ExtrnSyncSelIdnt", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        public string ExtrnSyncSelIdnt { get; set; } = null;

        /// <summary>
        /// WebUrl is the first choice for the ToString label.
        /// </summary>
        [ReadOnly(false)]
        [LocalizedDescription("DicWebProp_WebUrl_Desc", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("DicWebCat_Web", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("DicWebProp_WebUrl", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        public string WebUrl { get; set; } = null;

        [ReadOnly(false)]
        [LocalizedDescription("DicWebProp_WebResponseTableVal1_Desc", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("DicWebCat_Web", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("DicWebProp_WebResponseTableVal1", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        public string WebResponseTableVal1 { get; set; } = null;

        /// <summary>
        /// ExtrnSql is used for the ToString label only when WebUrl is null.
        /// </summary>
        [ReadOnly(false)]
        [LocalizedDescription("DicWebProp_ExtrnSql_Desc", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("DicWebCat_Db", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("DicWebProp_ExtrnSql", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        public string ExtrnSql { get; set; } = null;

        [ReadOnly(false)]
        [LocalizedDescription("DicWebProp_PathFile_Desc", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("DicWebCat_File", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("DicWebProp_PathFile", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        public string PathFile { get; set; } = null;

        /// <summary>
        /// The string value is edited through the MSHDataFormat converter. It is the last fallback
        /// in ToString before "???".
        /// </summary>
        [ReadOnly(false)]
        [LocalizedDescription("DicWebProp_FlDataFormat_Desc", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("DicWebCat_File", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("DicWebProp_FlDataFormat", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [TypeConverter(typeof(MSHDataFormat))]
        public string FlDataFormat { get; set; } = null;

        [ReadOnly(false)]
        [LocalizedDescription("DicWebProp_SepFixWidth_Desc", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("DicWebCat_File", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("DicWebProp_SepFixWidth", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        public string SepFixWidth { get; set; } = null;

        /// <summary>
        /// This is the only property that does not default to null: it starts as true. Copy carries
        /// it over like the strings.
        /// </summary>
        [ReadOnly(false)]
        [LocalizedDescription("DicWebProp_IsFieldsFirstRow_Desc", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("DicWebCat_File", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("DicWebProp_IsFieldsFirstRow", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        public bool IsFieldsFirstRow { get; set; } = true;

        /// <summary>
        /// The encoding is kept as a string, and the grid edits it through the
        /// ListEncodingTypeValues converter.
        /// </summary>
        [ReadOnly(false)]
        [LocalizedDescription("DicWebProp_TxtEncoding_Desc", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedCategory("DicWebCat_File", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [LocalizedDisplayName("DicWebProp_TxtEncoding", typeof(ElveBex.ResourcesLang.ForPropertyGrid))]
        [TypeConverter(typeof(ListEncodingTypeValues))]
        public string TxtEncoding { get; set; } = null;
    }
    /// <summary>
    /// Classe per aprire il CollectionEditor su oggetti di tipo List<DvTListMSH>
    /// </summary>
    public class AddDvTCollectionEditor : System.ComponentModel.Design.CollectionEditor
    {
        /// <summary>
        /// Because the event is static, a handler added once receives closings from every
        /// AddDvTCollectionEditor instance until it is removed.
        /// </summary>
        public delegate void AddDvTFormClosedEventHandler(object sender, System.Windows.Forms.FormClosedEventArgs e);
        // An event that clients can use to be notified whenever a Dictionary controlType form closed.
        public static event AddDvTFormClosedEventHandler AddDvTFormClosed;
        /// <summary>
        /// Costruttore
        /// </summary>
        /// <param name="type"></param>
        public AddDvTCollectionEditor(System.Type type) : base(type) { }

        /// <summary>
        /// Every call creates a new form and attaches one handler to that form. The base class
        /// still builds the form, so only the close notification is added.
        /// </summary>
        protected override System.ComponentModel.Design.CollectionEditor.CollectionForm CreateCollectionForm()
        {
            // Obtain a reference to the base class's CollectionForm instance 
            // that is generated in the base class's implementation.
            System.ComponentModel.Design.CollectionEditor.CollectionForm baseForm = base.CreateCollectionForm();

            // Without this subscription AddDvTFormClosed would never be raised.
            baseForm.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.collection_FormClosed);

            // Return the altered Form instance
            return baseForm;
        }
        /// <summary>
        /// Invia il messaggio di chiusura del form
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void collection_FormClosed(object sender, System.Windows.Forms.FormClosedEventArgs e)
        {
            // With no subscribers the event is null, and invoking it would throw. The sender
            // passed on is the editor, not the form, while e still carries the form's CloseReason.
            if (AddDvTFormClosed != null)
                AddDvTFormClosed(this, e);
        }
    }
    /// <summary>
    /// Classe per aprire il CollectionEditor su oggetti di tipo List<MShDicWebResourceDb>
    /// </summary>
    public class WebResCollectionEditor : System.ComponentModel.Design.CollectionEditor
    {
        /// <summary>
        /// This event is separate from AddDvTFormClosed, so handlers of one editor type never hear
        /// about closings of the other.
        /// </summary>
        public delegate void WebResFormClosedEventHandler(object sender, System.Windows.Forms.FormClosedEventArgs e);
        // An event that clients can use to be notified whenever a Dictionary controlType form closed.
        public static event WebResFormClosedEventHandler WebResFormClosed;
        /// <summary>
        /// Costruttore
        /// </summary>
        /// <param name="type"></param>
        public WebResCollectionEditor(System.Type type) : base(type) { }

        /// <summary>
        /// This follows the same steps as the AddDvT editor: the base class creates the form, and
        /// only the close hook is added before returning it.
        /// </summary>
        protected override System.ComponentModel.Design.CollectionEditor.CollectionForm CreateCollectionForm()
        {
            // Obtain a reference to the base class's CollectionForm instance 
            // that is generated in the base class's implementation.
            System.ComponentModel.Design.CollectionEditor.CollectionForm baseForm = base.CreateCollectionForm();

            // This hook is the only path by which WebResFormClosed is ever raised.
            baseForm.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.collection_FormClosed);

            // Return the altered Form instance
            return baseForm;
        }
        /// <summary>
        /// Invia il messaggio di chiusura del form
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void collection_FormClosed(object sender, System.Windows.Forms.FormClosedEventArgs e)
        {
            // The null check guards against an event with no handlers. The editor instance, not
            // the closing form, is reported as the sender.
            if (WebResFormClosed != null)
                WebResFormClosed(this, e);
        }
    }
}
