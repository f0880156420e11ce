/*
 * After construction, DicDVValuesEditor_Init must be called: it builds DicCopy with Clone() and
 * formats ValuesTable for it. Until then PrepareLoadedDictionaryValues returns 1035. That method
 * walks the resources in order, gets a JArray or a DataTable from one of the three loaders, and
 * hands it to ValuesTable.InsertRows; the copy's values are then returned. Dic itself is written
 * only in OkButton_Click, after the hierarchies pass validation.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ElveBex.DraroTro;
using ElveBex.Dictionary;
using Newtonsoft.Json.Linq;

namespace ElveBex.MSHNavigator.GnDictionary
{
    /// <summary>
    /// Editor of the values of one dictionary. It works on a copy of the dictionary shown in a
    /// DicValuesTable2. The load button (and PrepareLoadedDictionaryValues) fills the copy from the
    /// dictionary's external resources (WebResourcesDB): a Web resource (WebUrl), an external
    /// database (ExtrnSql over DicDbConnectionCode) or a file (PathFile); values of the saved
    /// selection ExtrnSyncSelIdnt that the load no longer brings are marked deleted.
    /// On OK, ResultValues holds the edited values and NewValuesCode the codes of the values
    /// added; with ApplyToOriginalOnConfirm they also replace the values of the dictionary itself.
    /// </summary>
    public class DicDVValuesEditor : Form
    {
        /// <summary>Returned by PrepareLoadedDictionaryValues when the user cancels the choice of a file.</summary>
        public const int CancelledCode = 9999;

        /// <summary>
        /// Dic is written only on OK with ApplyToOriginalOnConfirm; the table edits DicCopy.
        /// </summary>
        private MShFullModel FModel;
        private MShDictionary Dic;
        private MShDictionary DicCopy;

        public bool ApplyToOriginalOnConfirm { get; set; } = true;
        /// <summary>
        /// Null until OK; after OK it is the copy's own Values list.
        /// </summary>
        public List<MShDicValue> ResultValues { get; private set; } = null;
        public List<string> NewValuesCode { get; private set; } = null;

        private Panel BottomPanel;
        private Button LoadButton;
        private Button OkButton;
        private Button CancelButton2;
        private DicValuesTable2 ValuesTable;

        public DicDVValuesEditor()
        {
            InitializeComponent();
        }

        public void DicDVValuesEditor_Init(MShFullModel FModel, MShDictionary Dic)
        {
            this.FModel = FModel;
            this.Dic = Dic;
            DicCopy = Dic.Clone();
            Text = "Значения справочника '" + Dic.ObjName + "'";

            // Every attribute and hierarchy with a code gets an entry; null entries and null codes
            // are skipped.
            MShDimAddValuesParameters Fmt = new MShDimAddValuesParameters();
            foreach (MShObjectAttributeHierarchy attr in DicCopy.AttrList)
                if (attr != null && attr.ObjCode != null) Fmt.AttrValues[attr.ObjCode] = (true, null);
            foreach (MShObjectAttributeHierarchy hier in DicCopy.HierList) // the parent and sort number columns of each hierarchy
                if (hier != null && hier.ObjCode != null) Fmt.HierParents[hier.ObjCode] = (true, (-1, null), null);
            ValuesTable.DicValuesTable_FormatSet(FModel, DicCopy, Fmt, true);
            ValuesTable.DicValuesTable_DVSet(null);
            // Loading is offered only when the dictionary has resources.
            LoadButton.Enabled = DicCopy.WebResourcesDB != null && DicCopy.WebResourcesDB.Count > 0;
        }

        /// <summary>
        /// Loads the values of every external resource of the dictionary into the editor's copy.
        /// filePathOverride replaces PathFile of file resources. Without a path, a file is asked
        /// for unless suppressDialogs is set; a cancelled choice returns CancelledCode. On success
        /// loadedValues holds all values of the copy with their edit states.
        /// </summary>
        public int PrepareLoadedDictionaryValues(bool suppressDialogs, string filePathOverride, out List<MShDicValue> loadedValues, out string ErrMessage)
        {
            // The out values are set first, so every return leaves them assigned.
            loadedValues = null;
            ErrMessage = null;
            int ErrCode = 0;
            if (DicCopy == null)
            {
                ErrMessage = "Не задан справочник редактора";
                return 1035;
            }
            if (DicCopy.WebResourcesDB == null || DicCopy.WebResourcesDB.Count == 0)
            {
                ErrMessage = "У справочника не заданы ресурсы для загрузки значений";
                return 9008;
            }

            // The loop stops at the first nonzero code, and rows already inserted for earlier
            // resources stay in the copy.
            for (int i = 0; i < DicCopy.WebResourcesDB.Count && ErrCode == 0; i++)
            {
                MShDicWebResourceDb ResDb = DicCopy.WebResourcesDB[i];
                // A null resource is skipped but still counts in i, so InsertRows gets each
                // resource's position in WebResourcesDB.
                if (ResDb == null) continue;
                JArray JArr = null;
                DataTable DTable = null;
                // WebUrl comes before ExtrnSql, and ExtrnSql before a file: a resource with both a
                // URL and SQL is read from the Web.
                if (!string.IsNullOrWhiteSpace(ResDb.WebUrl))
                    ErrCode = LoadWebResource(ResDb, out JArr, out ErrMessage);
                else if (!string.IsNullOrWhiteSpace(ResDb.ExtrnSql))
                    ErrCode = LoadDbResource(ResDb, out DTable, out ErrMessage);
                else
                    ErrCode = LoadFileResource(ResDb, suppressDialogs, filePathOverride, out DTable, out JArr, out ErrMessage);
                if (ErrCode != 0) break;

                List<(int, string)> SyncList = null;
                if (!string.IsNullOrWhiteSpace(ResDb.ExtrnSyncSelIdnt))
                {
                    MShSelection SyncSel = DicCopy.GetSavedSelection(FModel, ResDb.ExtrnSyncSelIdnt, true, out ErrCode, out ErrMessage);
                    // A selection that cannot be read ends the loop with the code from
                    // GetSavedSelection.
                    if (SyncSel == null) break;
                    SyncList = SyncSel.Status.Select(s => (s.index, s.ValCode)).ToList();
                }
                // The first argument tells InsertRows that the rows come as JSON; only one of JArr
                // and DTable is filled.
                ErrCode = ValuesTable.InsertRows(JArr != null, JArr, DTable, ResDb, i, SyncList, out ErrMessage);
            }

            if (ErrCode == 0)
                loadedValues = DicCopy.Values.ToList();
            return ErrCode;
        }

        private static int LoadWebResource(MShDicWebResourceDb ResDb, out JArray JArr, out string ErrMessage)
        {
            JArr = null;
            int ErrCode = APIClient.GetContent(ResDb.WebUrl, out string Content, out ErrMessage);
            if (ErrCode != 0) return ErrCode;
            try
            {
                // Null content parses as an empty array, which loads no rows and is not an error.
                JToken Tok = JToken.Parse(Content ?? "[]");
                // The rows are the response itself or, for an object, its member WebResponseTableVal1.
                JArr = Tok as JArray ?? (Tok is JObject Obj && !string.IsNullOrEmpty(ResDb.WebResponseTableVal1) ? Obj[ResDb.WebResponseTableVal1] as JArray : null);
            }
            catch (Exception ex)
            {
                ErrMessage = "Ошибка разбора Json" + Environment.NewLine + ex.Message;
                return 9005;
            }
            // A member that is missing or is not an array lands here: with WebResponseTableVal1
            // "rows", the response {"rows": {}} gives 9005.
            if (JArr == null)
            {
                ErrMessage = "Ответ Web ресурса '" + ResDb.WebUrl + "' не содержит таблицы значений";
                return 9005;
            }
            return 0;
        }

        private int LoadDbResource(MShDicWebResourceDb ResDb, out DataTable DTable, out string ErrMessage)
        {
            DTable = null;
            // The connection belongs to the dictionary, so every SQL resource uses the same one.
            string DBCode = DicCopy.DicDbConnectionCode;
            if (string.IsNullOrWhiteSpace(DBCode))
            {
                ErrMessage = "У справочника не задано соединение с внешней БД";
                return 1015;
            }
            int ErrCode;
            object DB = Globals.ThisAddIn.ExternalDB.OpenDB(DBCode, null, out ErrCode, out ErrMessage);
            // A failed open that gives no code still returns 1015.
            if (DB == null) return ErrCode != 0 ? ErrCode : 1015;
            if ((ErrCode = Globals.ThisAddIn.ExternalDB.GetSqlTableSet(DBCode, ResDb.ExtrnSql, "DicValues", out DataSet ResDataSet, out ErrMessage)) == 0)
                DTable = ResDataSet.Tables[0];
            // The connection is closed whether or not the query worked; a close error is not
            // reported, and the query's code is returned.
            string CloseErr = null;
            Globals.ThisAddIn.ExternalDB.CloseDB(DBCode, ref CloseErr);
            return ErrCode;
        }

        private static int LoadFileResource(MShDicWebResourceDb ResDb, bool suppressDialogs, string filePathOverride, out DataTable DTable, out JArray JArr, out string ErrMessage)
        {
            DTable = null;
            JArr = null;
            ErrMessage = null;
            // The override replaces the path of every file resource in the loop.
            string PathFile = !string.IsNullOrWhiteSpace(filePathOverride) ? filePathOverride : ResDb.PathFile;
            if (string.IsNullOrWhiteSpace(PathFile))
            {
                // With dialogs suppressed, a missing path returns 1049 instead of opening a file
                // prompt.
                if (suppressDialogs)
                {
                    ErrMessage = "Не задан файл для загрузки значений справочника";
                    return 1049;
                }
                using (OpenFileDialog Dlg = new OpenFileDialog())
                {
                    if (Dlg.ShowDialog() != DialogResult.OK)
                    {
                        ErrMessage = "Загрузка справочника отменена пользователем.";
                        return CancelledCode;
                    }
                    PathFile = Dlg.FileName;
                }
            }
            // Format, encoding, header row and separator settings come from the resource.
            ZENVIVOFileLoader Loader = new ZENVIVOFileLoader(Path.GetDirectoryName(PathFile), Path.GetFileName(PathFile));
            return Loader.LoadFile(ResDb.FlDataFormat, ResDb.TxtEncoding, ResDb.IsFieldsFirstRow, ResDb.SepFixWidth, out DTable, out JArr, out ErrMessage);
        }

        private void LoadButton_Click(object sender, EventArgs e)
        {
            // After the call the rows are already in ValuesTable; a cancelled file choice shows no
            // message.
            int ErrCode = PrepareLoadedDictionaryValues(false, null, out List<MShDicValue> Loaded, out string ErrMessage);
            if (ErrCode != 0 && ErrCode != CancelledCode)
                MShMessage.MShError(ErrCode, ErrMessage, "ERROR");
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            // Commits the cell being edited, so validation and the result both see it.
            ValuesTable.EndEdit();
            // Invalid hierarchies keep the form open and the results unset.
            if (!ValuesTable.ValidateDictionaryHierarchies(out string ErrMessage))
            {
                MShMessage.MShError(7007, ErrMessage, "ERROR");
                return;
            }
            ResultValues = DicCopy.Values;
            NewValuesCode = ValuesTable.NewValuesCode ?? new List<string>();
            if (ApplyToOriginalOnConfirm)
                Dic.Values = DicCopy.Values.Select(v => v.Clone()).ToList();
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// ValuesTable is added before BottomPanel, so the panel docks to the bottom first and the
        /// Fill table takes the rest. Cancel closes through its DialogResult, leaving ResultValues
        /// null.
        /// </summary>
        private void InitializeComponent()
        {
            BottomPanel = new Panel();
            LoadButton = new Button();
            OkButton = new Button();
            CancelButton2 = new Button();
            ValuesTable = new DicValuesTable2();
            ((System.ComponentModel.ISupportInitialize)ValuesTable).BeginInit();
            BottomPanel.SuspendLayout();
            SuspendLayout();

            LoadButton.Text = "Загрузить";
            LoadButton.Location = new Point(8, 8);
            LoadButton.Size = new Size(100, 26);
            LoadButton.Name = "LoadButton";
            LoadButton.Click += LoadButton_Click;
            OkButton.Text = "OK";
            OkButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            OkButton.Location = new Point(584, 8);
            OkButton.Size = new Size(90, 26);
            OkButton.Name = "OkButton";
            OkButton.Click += OkButton_Click;
            CancelButton2.Text = "Отмена";
            CancelButton2.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            CancelButton2.Location = new Point(680, 8);
            CancelButton2.Size = new Size(90, 26);
            CancelButton2.Name = "CancelButton2";
            CancelButton2.DialogResult = DialogResult.Cancel;
            BottomPanel.Dock = DockStyle.Bottom;
            BottomPanel.Size = new Size(780, 42); // the form's width: the buttons anchored right keep their place when the panel docks
            BottomPanel.Name = "BottomPanel";
            BottomPanel.Controls.Add(LoadButton);
            BottomPanel.Controls.Add(OkButton);
            BottomPanel.Controls.Add(CancelButton2);
            ValuesTable.Dock = DockStyle.Fill;
            ValuesTable.Name = "ValuesTable";
            ValuesTable.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;

            CancelButton = CancelButton2;
            ClientSize = new Size(780, 520);
            Controls.Add(ValuesTable);
            Controls.Add(BottomPanel);
            StartPosition = FormStartPosition.CenterParent;
            Name = "DicDVValuesEditor";
            ((System.ComponentModel.ISupportInitialize)ValuesTable).EndInit();
            BottomPanel.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
