using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Windows.Forms;
using ElveBex.MSHData;
using ElveBex.ZENVIVOReporting;
using ElveBex.OthForms;
using ElveBex.DraroTro;
using ElveBex.ZenviVoSetup;
using Microsoft.Office.Interop.Excel;
using Excel = Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools.Ribbon;
using Microsoft.Win32;

namespace ElveBex
{
    public partial class MShRibbon : Microsoft.Office.Tools.Ribbon.RibbonBase
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        public MShRibbon()
            : base(Globals.Factory.GetRibbonFactory())
        {
            this.InitializeComponent();
        }
        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MShRibbon));
            this.MShTab = this.Factory.CreateRibbonTab();
            this.DocumentGroup = this.Factory.CreateRibbonGroup();
            this.VValueLabel = this.Factory.CreateRibbonLabel();
            this.DicValue = this.Factory.CreateRibbonLabel();
            this.LayoutGroup = this.Factory.CreateRibbonGroup();
            this.ChangeVersionMenu = this.Factory.CreateRibbonMenu();
            this.VerEdParametersMenu = this.Factory.CreateRibbonMenu();
            this.RefreshMenu = this.Factory.CreateRibbonMenu();
            this.SyncButton = this.Factory.CreateRibbonButton();
            this.DataGroup = this.Factory.CreateRibbonGroup();
            this.SheetTaskButton = this.Factory.CreateRibbonButton();
            this.TaskMenu = this.Factory.CreateRibbonMenu();
            this.CopyLoadMenu = this.Factory.CreateRibbonMenu();
            this.ReportingGroup = this.Factory.CreateRibbonGroup();
            this.DtExportButton = this.Factory.CreateRibbonButton();
            this.DtExportRefreshButton = this.Factory.CreateRibbonButton();
            this.RepRefreshButton = this.Factory.CreateRibbonButton();
            this.ImpDataButton = this.Factory.CreateRibbonButton();
            this.SelectorButton = this.Factory.CreateRibbonButton();
            this.RepositoryGroup = this.Factory.CreateRibbonGroup();
            this.ModPanelButton = this.Factory.CreateRibbonButton();
            this.RepFileLabel = this.Factory.CreateRibbonLabel();
            this.RepFileButton = this.Factory.CreateRibbonButton();
            this.PathButton = this.Factory.CreateRibbonButton();
            this.ToolsGroup = this.Factory.CreateRibbonGroup();
            this.StorageManagerButton = this.Factory.CreateRibbonButton();
            this.PeriodsSetupButton = this.Factory.CreateRibbonButton();
            this.ExportImportObjectsButton = this.Factory.CreateRibbonButton();
            this.AIGroup = this.Factory.CreateRibbonGroup();
            this.AIToggleButton = this.Factory.CreateRibbonToggleButton();
            this.NoteGroup = this.Factory.CreateRibbonGroup();
            this.InfoButton = this.Factory.CreateRibbonButton();
            this.RoleLabel = this.Factory.CreateRibbonLabel();
            this.LogsButton = this.Factory.CreateRibbonButton();
            this.HelpButton = this.Factory.CreateRibbonButton();
            this.PathBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
            this.RepFileOpenFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.MShTab.SuspendLayout();
            this.DocumentGroup.SuspendLayout();
            this.LayoutGroup.SuspendLayout();
            this.DataGroup.SuspendLayout();
            this.ReportingGroup.SuspendLayout();
            this.RepositoryGroup.SuspendLayout();
            this.ToolsGroup.SuspendLayout();
            this.AIGroup.SuspendLayout();
            this.NoteGroup.SuspendLayout();
            this.SuspendLayout();
            // 
            // MShTab
            // 
            this.MShTab.ControlId.ControlIdType = Microsoft.Office.Tools.Ribbon.RibbonControlIdType.Office;
            this.MShTab.Groups.Add(this.DocumentGroup);
            this.MShTab.Groups.Add(this.LayoutGroup);
            this.MShTab.Groups.Add(this.DataGroup);
            this.MShTab.Groups.Add(this.ReportingGroup);
            this.MShTab.Groups.Add(this.RepositoryGroup);
            this.MShTab.Groups.Add(this.ToolsGroup);
            this.MShTab.Groups.Add(this.AIGroup);
            this.MShTab.Groups.Add(this.NoteGroup);
            resources.ApplyResources(this.MShTab, "MShTab");
            this.MShTab.Name = "MShTab";
            // 
            // DocumentGroup
            // 
            this.DocumentGroup.Items.Add(this.VValueLabel);
            this.DocumentGroup.Items.Add(this.DicValue);
            resources.ApplyResources(this.DocumentGroup, "DocumentGroup");
            this.DocumentGroup.Name = "DocumentGroup";
            // 
            // VValueLabel
            // 
            resources.ApplyResources(this.VValueLabel, "VValueLabel");
            this.VValueLabel.Name = "VValueLabel";
            // 
            // DicValue
            // 
            resources.ApplyResources(this.DicValue, "DicValue");
            this.DicValue.Name = "DicValue";
            // 
            // LayoutGroup
            // 
            this.LayoutGroup.Items.Add(this.ChangeVersionMenu);
            this.LayoutGroup.Items.Add(this.VerEdParametersMenu);
            this.LayoutGroup.Items.Add(this.RefreshMenu);
            this.LayoutGroup.Items.Add(this.SyncButton);
            resources.ApplyResources(this.LayoutGroup, "LayoutGroup");
            this.LayoutGroup.Name = "LayoutGroup";
            // 
            // ChangeVersionMenu
            // 
            this.ChangeVersionMenu.Dynamic = true;
            this.ChangeVersionMenu.Image = global::ElveBex.Properties.Resources.DblArrow;
            resources.ApplyResources(this.ChangeVersionMenu, "ChangeVersionMenu");
            this.ChangeVersionMenu.Name = "ChangeVersionMenu";
            this.ChangeVersionMenu.ShowImage = true;
            // 
            // VerEdParametersMenu
            // 
            this.VerEdParametersMenu.Dynamic = true;
            resources.ApplyResources(this.VerEdParametersMenu, "VerEdParametersMenu");
            this.VerEdParametersMenu.Name = "VerEdParametersMenu";
            // 
            // RefreshMenu
            // 
            this.RefreshMenu.Dynamic = true;
            this.RefreshMenu.Image = global::ElveBex.Properties.Resources.refresh1;
            resources.ApplyResources(this.RefreshMenu, "RefreshMenu");
            this.RefreshMenu.Name = "RefreshMenu";
            this.RefreshMenu.ShowImage = true;
            // 
            // SyncButton
            // 
            this.SyncButton.Image = global::ElveBex.Properties.Resources.Import;
            resources.ApplyResources(this.SyncButton, "SyncButton");
            this.SyncButton.Name = "SyncButton";
            this.SyncButton.ShowImage = true;
            this.SyncButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.SyncButton_Click);
            // 
            // DataGroup
            // 
            this.DataGroup.Items.Add(this.SheetTaskButton);
            this.DataGroup.Items.Add(this.TaskMenu);
            this.DataGroup.Items.Add(this.CopyLoadMenu);
            resources.ApplyResources(this.DataGroup, "DataGroup");
            this.DataGroup.Name = "DataGroup";
            // 
            // SheetTaskButton
            // 
            this.SheetTaskButton.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.SheetTaskButton.Image = global::ElveBex.Properties.Resources.Sht123;
            resources.ApplyResources(this.SheetTaskButton, "SheetTaskButton");
            this.SheetTaskButton.Name = "SheetTaskButton";
            this.SheetTaskButton.ShowImage = true;
            this.SheetTaskButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.SheetTaskButton_Click);
            // 
            // TaskMenu
            // 
            this.TaskMenu.Dynamic = true;
            this.TaskMenu.Image = global::ElveBex.Properties.Resources._123;
            resources.ApplyResources(this.TaskMenu, "TaskMenu");
            this.TaskMenu.Name = "TaskMenu";
            this.TaskMenu.ShowImage = true;
            // 
            // CopyLoadMenu
            // 
            this.CopyLoadMenu.Dynamic = true;
            this.CopyLoadMenu.Image = global::ElveBex.Properties.Resources.Copy;
            resources.ApplyResources(this.CopyLoadMenu, "CopyLoadMenu");
            this.CopyLoadMenu.Name = "CopyLoadMenu";
            this.CopyLoadMenu.ShowImage = true;
            // 
            // ReportingGroup
            // 
            this.ReportingGroup.Items.Add(this.DtExportButton);
            this.ReportingGroup.Items.Add(this.DtExportRefreshButton);
            this.ReportingGroup.Items.Add(this.RepRefreshButton);
            this.ReportingGroup.Items.Add(this.ImpDataButton);
            this.ReportingGroup.Items.Add(this.SelectorButton);
            resources.ApplyResources(this.ReportingGroup, "ReportingGroup");
            this.ReportingGroup.Name = "ReportingGroup";
            // 
            // DtExportButton
            // 
            this.DtExportButton.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.DtExportButton.Image = global::ElveBex.Properties.Resources.ExpStrg;
            resources.ApplyResources(this.DtExportButton, "DtExportButton");
            this.DtExportButton.Name = "DtExportButton";
            this.DtExportButton.ShowImage = true;
            this.DtExportButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.DtExportButton_Click);
            // 
            // DtExportRefreshButton
            // 
            this.DtExportRefreshButton.Image = global::ElveBex.Properties.Resources.ExpImpStrg;
            resources.ApplyResources(this.DtExportRefreshButton, "DtExportRefreshButton");
            this.DtExportRefreshButton.Name = "DtExportRefreshButton";
            this.DtExportRefreshButton.ShowImage = true;
            this.DtExportRefreshButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.DtExportRefreshButton_Click);
            // 
            // RepRefreshButton
            // 
            this.RepRefreshButton.Image = global::ElveBex.Properties.Resources.ImpStrgRep;
            resources.ApplyResources(this.RepRefreshButton, "RepRefreshButton");
            this.RepRefreshButton.Name = "RepRefreshButton";
            this.RepRefreshButton.ShowImage = true;
            this.RepRefreshButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.RepRefreshButton_Click);
            // 
            // ImpDataButton
            // 
            this.ImpDataButton.Image = global::ElveBex.Properties.Resources.ImpStrg;
            resources.ApplyResources(this.ImpDataButton, "ImpDataButton");
            this.ImpDataButton.Name = "ImpDataButton";
            this.ImpDataButton.ShowImage = true;
            this.ImpDataButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.ImpDataButton_Click);
            // 
            // SelectorButton
            // 
            this.SelectorButton.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.SelectorButton.Image = global::ElveBex.Properties.Resources.Tool;
            resources.ApplyResources(this.SelectorButton, "SelectorButton");
            this.SelectorButton.Name = "SelectorButton";
            this.SelectorButton.ShowImage = true;
            this.SelectorButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.SelectorButton_Click);
            // 
            // RepositoryGroup
            // 
            this.RepositoryGroup.Items.Add(this.ModPanelButton);
            this.RepositoryGroup.Items.Add(this.RepFileLabel);
            this.RepositoryGroup.Items.Add(this.RepFileButton);
            this.RepositoryGroup.Items.Add(this.PathButton);
            resources.ApplyResources(this.RepositoryGroup, "RepositoryGroup");
            this.RepositoryGroup.Name = "RepositoryGroup";
            // 
            // ModPanelButton
            // 
            this.ModPanelButton.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.ModPanelButton.Image = global::ElveBex.Properties.Resources.Navigator;
            resources.ApplyResources(this.ModPanelButton, "ModPanelButton");
            this.ModPanelButton.Name = "ModPanelButton";
            this.ModPanelButton.ShowImage = true;
            this.ModPanelButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.NavigatorButton_Click);
            // 
            // RepFileLabel
            // 
            resources.ApplyResources(this.RepFileLabel, "RepFileLabel");
            this.RepFileLabel.Name = "RepFileLabel";
            // 
            // RepFileButton
            // 
            this.RepFileButton.Image = global::ElveBex.Properties.Resources.repos;
            resources.ApplyResources(this.RepFileButton, "RepFileButton");
            this.RepFileButton.Name = "RepFileButton";
            this.RepFileButton.ShowImage = true;
            this.RepFileButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.RepFileButton_Click);
            // 
            // PathButton
            // 
            this.PathButton.Image = global::ElveBex.Properties.Resources.folder;
            resources.ApplyResources(this.PathButton, "PathButton");
            this.PathButton.Name = "PathButton";
            this.PathButton.ShowImage = true;
            this.PathButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.PathButton_Click);
            // 
            // ToolsGroup
            // 
            this.ToolsGroup.Items.Add(this.StorageManagerButton);
            this.ToolsGroup.Items.Add(this.PeriodsSetupButton);
            this.ToolsGroup.Items.Add(this.ExportImportObjectsButton);
            resources.ApplyResources(this.ToolsGroup, "ToolsGroup");
            this.ToolsGroup.Name = "ToolsGroup";
            // 
            // StorageManagerButton
            // 
            resources.ApplyResources(this.StorageManagerButton, "StorageManagerButton");
            this.StorageManagerButton.Name = "StorageManagerButton";
            this.StorageManagerButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.StorageManagerButton_Click);
            // 
            // PeriodsSetupButton
            // 
            resources.ApplyResources(this.PeriodsSetupButton, "PeriodsSetupButton");
            this.PeriodsSetupButton.Name = "PeriodsSetupButton";
            this.PeriodsSetupButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.PeriodsSetupButton_Click);
            // 
            // ExportImportObjectsButton
            // 
            resources.ApplyResources(this.ExportImportObjectsButton, "ExportImportObjectsButton");
            this.ExportImportObjectsButton.Name = "ExportImportObjectsButton";
            // 
            // AIGroup
            // 
            this.AIGroup.Items.Add(this.AIToggleButton);
            resources.ApplyResources(this.AIGroup, "AIGroup");
            this.AIGroup.Name = "AIGroup";
            // 
            // AIToggleButton
            // 
            this.AIToggleButton.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.AIToggleButton.Image = global::ElveBex.Properties.Resources.AI;
            resources.ApplyResources(this.AIToggleButton, "AIToggleButton");
            this.AIToggleButton.Name = "AIToggleButton";
            this.AIToggleButton.ShowImage = true;
            this.AIToggleButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.AIToggleButton_Click);
            // 
            // NoteGroup
            // 
            this.NoteGroup.Items.Add(this.InfoButton);
            this.NoteGroup.Items.Add(this.RoleLabel);
            this.NoteGroup.Items.Add(this.LogsButton);
            this.NoteGroup.Items.Add(this.HelpButton);
            resources.ApplyResources(this.NoteGroup, "NoteGroup");
            this.NoteGroup.Name = "NoteGroup";
            // 
            // InfoButton
            // 
            resources.ApplyResources(this.InfoButton, "InfoButton");
            this.InfoButton.Name = "InfoButton";
            this.InfoButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.InfoButton_Click);
            // 
            // RoleLabel
            // 
            resources.ApplyResources(this.RoleLabel, "RoleLabel");
            this.RoleLabel.Name = "RoleLabel";
            // 
            // LogsButton
            // 
            resources.ApplyResources(this.LogsButton, "LogsButton");
            this.LogsButton.Name = "LogsButton";
            this.LogsButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.LogsButton_Click);
            // 
            // HelpButton
            // 
            resources.ApplyResources(this.HelpButton, "HelpButton");
            this.HelpButton.Name = "HelpButton";
            this.HelpButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.HelpButton_Click);
            // 
            // RepFileOpenFileDialog
            // 
            this.RepFileOpenFileDialog.FileName = "openFileDialog1";
            // 
            // MShRibbon
            // 
            this.Name = "MShRibbon";
            this.RibbonType = "Microsoft.Excel.Workbook";
            this.Tabs.Add(this.MShTab);
            this.MShTab.ResumeLayout(false);
            this.MShTab.PerformLayout();
            this.DocumentGroup.ResumeLayout(false);
            this.DocumentGroup.PerformLayout();
            this.LayoutGroup.ResumeLayout(false);
            this.LayoutGroup.PerformLayout();
            this.DataGroup.ResumeLayout(false);
            this.DataGroup.PerformLayout();
            this.ReportingGroup.ResumeLayout(false);
            this.ReportingGroup.PerformLayout();
            this.RepositoryGroup.ResumeLayout(false);
            this.RepositoryGroup.PerformLayout();
            this.ToolsGroup.ResumeLayout(false);
            this.ToolsGroup.PerformLayout();
            this.AIGroup.ResumeLayout(false);
            this.AIGroup.PerformLayout();
            this.NoteGroup.ResumeLayout(false);
            this.NoteGroup.PerformLayout();
            this.ResumeLayout(false);

        }
        #endregion
        internal RibbonTab MShTab;
        internal RibbonGroup DocumentGroup;
        internal RibbonGroup LayoutGroup;
        internal RibbonGroup RepositoryGroup;
        private FolderBrowserDialog PathBrowserDialog;
        internal RibbonLabel VValueLabel;
        internal RibbonLabel DicValue;
        internal RibbonMenu RefreshMenu;
        public RibbonGroup ReportingGroup;
        internal RibbonMenu ChangeVersionMenu;
        internal RibbonMenu TaskMenu;
        internal RibbonLabel RepFileLabel;
        public RibbonGroup ToolsGroup;
        public RibbonGroup DataGroup;
        private OpenFileDialog RepFileOpenFileDialog;
        public RibbonGroup NoteGroup;
        internal RibbonLabel RoleLabel;
        internal RibbonMenu VerEdParametersMenu;
        internal RibbonMenu CopyLoadMenu;
        internal RibbonGroup AIGroup;
        internal RibbonButton SyncButton;
        internal RibbonButton SheetTaskButton;
        internal RibbonButton DtExportButton;
        internal RibbonButton DtExportRefreshButton;
        internal RibbonButton RepRefreshButton;
        internal RibbonButton ImpDataButton;
        internal RibbonButton SelectorButton;
        internal RibbonButton ModPanelButton;
        internal RibbonButton RepFileButton;
        internal RibbonButton PathButton;
        internal RibbonButton StorageManagerButton;
        internal RibbonButton PeriodsSetupButton;
        internal RibbonButton ExportImportObjectsButton;
        internal RibbonToggleButton AIToggleButton;
        internal RibbonButton InfoButton;
        internal RibbonButton LogsButton;
        internal RibbonButton HelpButton;

        ///Настройка ленты для рабочей книги
        /// ==========================================================================
        /// <summary>
        /// Настройка ленты для рабочей книги
        /// </summary>
        /// <param name="WrkBook">Рабочая книга</param>
        public void RibbonSet(MShWrkBook WrkBook)
        {
            WrkBkRibbon = WrkBook;

            UsrRole = Globals.ThisAddIn.ClntParameters.Role;

            SelectorButton.Enabled = true;
            if (WrkBkRibbon != null && WrkBkRibbon.Model != null && WrkBkRibbon.Model.Vers != null)
            {
                VValueLabel.Label = WrkBkRibbon.Model.Vers.ValName;

                if (UsrRole.Equals(MSHFixesValues.Roles[0].ObjCode) ||
                    UsrRole.Equals(MSHFixesValues.Roles[1].ObjCode) ||
                    UsrRole.Equals(MSHFixesValues.Roles[2].ObjCode))
                {
                    DocumentGroup.Visible = true;
                    DataGroup.Visible = true;
                    LayoutGroup.Visible = true;
                }
                else
                {
                    DocumentGroup.Visible = false;
                    DataGroup.Visible = false;
                    LayoutGroup.Visible = false;
                }

                //Analytic reports
                if (Globals.ThisAddIn.TryGetStorage(WrkBkRibbon, out MSHStorage storage, out string Err) == 0 &&
                    storage != null && storage.IsStorage())
                    ReportingGroup.Visible = true;
                else
                    ReportingGroup.Visible = false;
            
                RepositoryGroup.Visible = true;

                ModPanelButton.Enabled = false;

                ToolsGroup.Visible = false;
            }
            else
            {
                VValueLabel.Label = null;

                DocumentGroup.Visible = false;
                DataGroup.Visible = false;
                LayoutGroup.Visible = false;

                ReportingGroup.Visible = false;

                ModPanelButton.Enabled = ((string.IsNullOrEmpty(UsrRole) ||
                               UsrRole.Equals(MSHFixesValues.Roles[1].ObjCode)) ||
                              UsrRole.Equals(MSHFixesValues.Roles[2].ObjCode));

                if (UsrRole.Equals(MSHFixesValues.Roles[2].ObjCode)) ToolsGroup.Visible = true;
                else ToolsGroup.Visible = false;
            }
            if (WrkBkRibbon != null && WrkBkRibbon.WrkBookDicDataCode != null &&
                WrkBkRibbon.Model.Data.TryGetValue(WrkBkRibbon.WrkBookDicDataCode, out MShData Dt) &&
                Dt.DicCode != null &&
                WrkBkRibbon.Model.Dictionaries.TryGetValue(Dt.DicCode, out MShDictionary _Dic) &&
                Dt.GetValue() != null)
            {
                MShDicValue DVal = _Dic.Values.Find(x => x.ValCode.Equals((string)Dt.GetValue()));
                if (DVal != null)
                    DicValue.Label = DVal.ValName;
                else
                    DicValue.Label = "< --- >";
            }
            else
                DicValue.Label = "< --- >";

            VerParametersSubMenu();

            RibbonTasksSubMenu();

            if (Properties.Settings.Default.RepositoryFile != null && Properties.Settings.Default.RepositoryFile.Count() > 0)
                RepFileLabel.Label = Path.GetFileName(Properties.Settings.Default.RepositoryFile);
            else
                RepFileLabel.Label = null;

            int i = MSHFixesValues.Roles.FindIndex(r => r.ObjCode.Equals(Globals.ThisAddIn.ClntParameters.Role));
            if (i >= 0) RoleLabel.Label = MSHFixesValues.Roles[i].ObjName;
            else RoleLabel.Label = "";

            AIGroup.Visible = Globals.ThisAddIn.ClntParameters.IsAI;
        }
        ///выбор файла репозитория
        /// ==========================================================================
        /// <summary>
        /// выбор файла репозитория
        /// </summary>
        /// <param name="sender">Отправитель события</param>
        /// <param name="e">Аргументы</param>
        private void RepFileButton_Click(object sender, RibbonControlEventArgs e)
        {
            DialogResult dr = FirstStart();
            if (dr == DialogResult.None)
            {
                string sv = null;

                if (Properties.Settings.Default.RepositoryFile != null)
                    sv = RepFileOpenFileDialog.FileName = Properties.Settings.Default.RepositoryFile;

                RepFileOpenFileDialog.InitialDirectory = DefaultFunctions.GetDefPath();

                if (RepFileOpenFileDialog.ShowDialog() == DialogResult.OK)
                {
                    if (sv == null || !sv.Equals(RepFileOpenFileDialog.FileName))
                    {
                        DefaultFunctions.SetDefPath(Path.GetDirectoryName(RepFileOpenFileDialog.FileName));

                        Globals.ThisAddIn.ClntParameters.RepositoryFile = RepFileOpenFileDialog.FileName;
                        Properties.Settings.Default.RepositoryFile = RepFileOpenFileDialog.FileName;

                        Globals.ThisAddIn.ClntParameters.PathSpreadsheets = null;
                        Properties.Settings.Default.PathSpreadsheets = null;

                        Properties.Settings.Default.Save();
                        Globals.ThisAddIn.Loader.ConnectionsSet();

                        RepFileLabel.Label = Path.GetFileName(Properties.Settings.Default.RepositoryFile);

                        int i = Globals.ThisAddIn.Loader.PrepareConnectionForModelPanelOpening(out string Err);

                        if (Globals.ThisAddIn.ModelPanel2 != null)
                        {
                            if (i == 0) i = Globals.ThisAddIn.RepositoryFileReload(out Err);
                            if (i == 0) Globals.ThisAddIn.ModelPanel2.RefreshManagementVersionsComboBox(null);
                        }

                        if (i != 0) MShMessage.MShError(i, Err, "ERROR");
                    }
                }
            }
            else if (dr == DialogResult.OK) RibbonSet(null);
            else if (dr == DialogResult.Cancel) MShMessage.MShError(7083, "Не закончена настройка рабочего места", "ERROR");
        }

        ///отбор каталога файлов
        /// ==========================================================================
        /// <summary>
        /// отбор каталога файлов
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PathButton_Click(object sender, RibbonControlEventArgs e)
        {
            DialogResult dr = FirstStart();
            if (dr == DialogResult.None)
            {
                string sv = Globals.ThisAddIn.GetSheetsPath();

                if (!string.IsNullOrEmpty(sv)) PathBrowserDialog.SelectedPath = sv;

                if (PathBrowserDialog.ShowDialog() == DialogResult.OK)
                {
                    if (PathBrowserDialog.SelectedPath != null && PathBrowserDialog.SelectedPath.Equals(Path.GetDirectoryName(Properties.Settings.Default.RepositoryFile)))
                        Properties.Settings.Default.PathSpreadsheets = null;
                    else
                        Properties.Settings.Default.PathSpreadsheets = PathBrowserDialog.SelectedPath;

                    Globals.ThisAddIn.ClntParameters.PathSpreadsheets = Properties.Settings.Default.PathSpreadsheets;
                    Properties.Settings.Default.Save();
                }
            }
            else if (dr == DialogResult.OK) RibbonSet(null);
            else if (dr == DialogResult.Cancel) MShMessage.MShError(7083, "Не закончена настройка рабочего места", "ERROR");
        }

        ///вызов обозревателя
        /// ==========================================================================
        /// <summary>
        /// вызов обозревателя
        /// </summary>
        /// <param name="sender">Отправитель события</param>
        /// <param name="e">Аргументы</param>
        private void NavigatorButton_Click(object sender, RibbonControlEventArgs e)
        {
            DialogResult dr = FirstStart();
            if (dr != DialogResult.Cancel)
            {
                if (dr == DialogResult.OK) RibbonSet(null);
                int i;
                string Err;

                PrgsBar.Start(0, "Загрузка репозитория");
                try
                {
                    if ((i = Globals.ThisAddIn.Loader.PrepareConnectionForModelPanelOpening(out Err)) == 0)
                        i = Globals.ThisAddIn.RepositoryAdmin.Versions.VersionsLoad(null, out Err);

                    if (i == 0) Globals.ThisAddIn.ModelPanelAdd2();
                    else MShMessage.MShError(i, Err, "ERROR");
                }
                finally
                {
                    PrgsBar.Stop();
                }
            }
            else MShMessage.MShError(7083, "Не закончена настройка рабочего места", "ERROR");
        }
        ///формирует пункт для подменю смены версии
        /// ==========================================================================
        /// <summary>
        /// формирует пункт для подменю смены версии
        /// </summary>
        public void RibbonChngVersionSubMenu()
        {
            RibbonButton _rBttn1 = this.Factory.CreateRibbonButton();
            _rBttn1.Label = "Новая книга";
            _rBttn1.Click += new RibbonControlEventHandler(ChngVersionSubMenuNewWrkBk_Click);
            ChangeVersionMenu.Items.Add(_rBttn1);

            RibbonButton _rBttn2 = this.Factory.CreateRibbonButton();
            _rBttn2.Label = "Текущая книга";
            _rBttn2.Click += new RibbonControlEventHandler(ChngVersionSubMenuCurWrkBk_Click);
            ChangeVersionMenu.Items.Add(_rBttn2);
        }

        public void RibbonCopyLoadMenuSubMenu()
        {
            RibbonButton _rBttn1 = this.Factory.CreateRibbonButton();
            _rBttn1.Label = "Проверить поступление данных";
            _rBttn1.Click += new RibbonControlEventHandler(CopyLoadSubMenuCheckFiles_Click);
            CopyLoadMenu.Items.Add(_rBttn1);

            RibbonButton _rBttn2 = this.Factory.CreateRibbonButton();
            _rBttn2.Label = "Получить данные из файла";
            _rBttn2.Click += new RibbonControlEventHandler(CopyLoadSubMenuLoadFile_Click);
            CopyLoadMenu.Items.Add(_rBttn2);
        }

        ///обработчик события - выбора версии в подменю создания новой книги
        /// ==========================================================================
        /// <summary>
        /// обработчик события - выбора версии в подменю создания новой книги
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ChngVersionSubMenuNewWrkBk_Click(object sender, RibbonControlEventArgs e)
        {
            if (Globals.ThisAddIn.ActiveWrkBook.GetExclWorkBook() == null) return;

            Versions FrmV = new Versions();
            FrmV.ShowDialog();

            if (Globals.ThisAddIn.ActiveWrkBook.WrkBook == null || FrmV.ResultVersionInd < 0) return;

            int i = 0;
            string Err = null;

            MShWrkBook WrkBk = Globals.ThisAddIn.ActiveWrkBook.WrkBook;
            if (WrkBk.Model.Vers.ValCode.Equals(WrkBk.Versions.Values[FrmV.ResultVersionInd].ValCode))
                return;

            string DicDataCode = WrkBk.WrkBookDicDataCode == null ? null : WrkBk.WrkBookDicDVCode;
            MShDicValue Tsk = WrkBk.Model.General.Values[WrkBk.Model.GetGnIdByCode(WrkBk.WrkBookCode)];

            Globals.ThisAddIn.ExcelReactionOff(true);

            // the book is taken before the save-as: GetExclWorkBook looks it up under the name the save-as changes
            Excel.Workbook ExclWrkBk = Globals.ThisAddIn.ActiveWrkBook.GetExclWorkBook();
            i = Globals.ThisAddIn.SaveAsExclWorkBk(WrkBk.Versions.Values[FrmV.ResultVersionInd], Tsk, DicDataCode, ExclWrkBk, out Err);

            if (i == 0)
            {
                WrkBk.SetCurVersion(FrmV.ResultVersionInd);
                Globals.ThisAddIn.ActiveWrkBook.ExcelWorkBook = ExclWrkBk; // the book under its new name, where the model is saved
                Globals.ThisAddIn.ActiveWrkBook.SaveWorkBook();

                PrgsBar.Start(9, null);
                Err = null;
                i = Globals.ThisAddIn.ActiveWrkBook.WrkBook.GenerateWrkBk(ExclWrkBk, PrgsBar, Tsk, DicDataCode, true, 0, out Err);
                PrgsBar.Stop();

                if (i == 0) RibbonSet(WrkBk);
            }
            Globals.ThisAddIn.ExcelReactionOn(false);

            if (i == 0) MShMessage.Information("Новая книга для версии '" + WrkBk.Model.Vers.ValName + "' создана успешно!", "Сообщение");
            else
            {
                switch (i)
                {
                    case 7002:
                    case 5030:
                    case 5040:
                    case 5043:
                        MShMessage.Information("Новая книга для версии '" + WrkBk.Model.Vers.ValName + "' создана c предупреждением:" + Environment.NewLine + Err, "Сообщение");
                        break;
                    default:
                        MShMessage.MShError(i, Err, "ERROR");
                        break;
                }
            }

            if (Globals.ThisAddIn.ClntParameters.IsOperLog)
            {
                if (i == 0) MShMessage.InformationToLog("Новая книга '" + WrkBk.GetExclWrkBk().Name + "' для версии '" + WrkBk.Model.Vers.ValName + "' создана успешно!");
                else
                {
                    switch (i)
                    {
                        case 7002:
                        case 5030:
                        case 5040:
                        case 5043:
                            MShMessage.InformationToLog("Новая книга '" + WrkBk.GetExclWrkBk().Name + "' для версии '" + WrkBk.Model.Vers.ValName + "' создана c предупреждением:" + Environment.NewLine + Err);
                            break;
                        default:
                            MShMessage.InformationToLog("Создание новой книги '" + WrkBk.GetExclWrkBk().Name + "' для версии '" + WrkBk.Model.Vers.ValName + "' произведено с ошибкой (см. журнал с ошибками операций"); break;
                    }
                }
            }
            if (Globals.ThisAddIn.ClntParameters.IsOperErrorLog)
            {
                if (i != 0)
                {
                    switch (i)
                    {
                        case 7002:
                        case 5030:
                        case 5040:
                        case 5043:
                            MShMessage.ErrorToLog("Предупреждения при создании книги '" + WrkBk.GetExclWrkBk().Name + "' для версии '" + WrkBk.Model.Vers.ValName + "': ");
                            MShMessage.ErrorToLog(Err);
                            break;
                        default:
                            MShMessage.ErrorToLog("Ошибка при создании книги '" + WrkBk.GetExclWrkBk().Name + "' для версии '" + WrkBk.Model.Vers.ValName + "': ");
                            MShMessage.ErrorToLog(i, Err);
                            break;
                    }
                }
            }
            if (Globals.ThisAddIn.ClntParameters.IsExcelAutoCalculation)
                Globals.ThisAddIn.Application.Calculation = Excel.XlCalculation.xlCalculationAutomatic;
        }

        ///обработчик события - выбора версии в подменю изменения версии текущей книги
        /// ==========================================================================
        /// <summary>
        /// обработчик события - выбора версии в подменю изменения версии текущей книги
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ChngVersionSubMenuCurWrkBk_Click(object sender, RibbonControlEventArgs e)
        {
            Versions FrmV = new Versions();
            FrmV.ShowDialog();

            if (Globals.ThisAddIn.ActiveWrkBook.WrkBook == null || FrmV.ResultVersionInd < 0) return;

            int i = 0;
            string Err = null;

            MShWrkBook WrkBk = Globals.ThisAddIn.ActiveWrkBook.WrkBook;
            if (WrkBk.Model.Vers.ValCode.Equals(WrkBk.Versions.Values[FrmV.ResultVersionInd].ValCode))
            {
                if (Globals.ThisAddIn.ClntParameters.IsExcelAutoCalculation)
                    Globals.ThisAddIn.Application.Calculation = Excel.XlCalculation.xlCalculationAutomatic;
                return;
            }

            string DicDataCode = WrkBk.WrkBookDicDataCode == null ? null : WrkBk.WrkBookDicDVCode;
            MShDicValue Tsk = WrkBk.Model.General.Values[WrkBk.Model.GetGnIdByCode(WrkBk.WrkBookCode)];

            WrkBk.SetCurVersion(FrmV.ResultVersionInd);
            Globals.ThisAddIn.ActiveWrkBook.SaveWorkBook();

            if (i == 0)
            {
                WrkBk.SetCurVersion(FrmV.ResultVersionInd);
                Globals.ThisAddIn.ActiveWrkBook.SaveWorkBook();

                Globals.ThisAddIn.ExcelReactionOff(true);
                PrgsBar.Start(9, null);
                if ((i = Globals.ThisAddIn.ActiveWrkBook.WrkBook.GenerateWrkBk(Globals.ThisAddIn.ActiveWrkBook.GetExclWorkBook(), null, Tsk, DicDataCode, true, 0, out Err)) == 0)
                    RibbonSet(WrkBk);
                PrgsBar.Stop();
                Globals.ThisAddIn.ExcelReactionOn(false);
            }

            if (i == 0) MShMessage.Information("У книги версия '" + WrkBk.Model.Vers.ValName + "' изменена успешно!", "Сообщение");
            else
            {
                switch (i)
                {
                    case 7002:
                    case 5030:
                    case 5040:
                    case 5043:
                        MShMessage.Information("У книги версия '" + WrkBk.Model.Vers.ValName + "' изменена c предупреждением:" + Environment.NewLine + Err, "Сообщение");
                        break;
                    default:
                        MShMessage.MShError(i, Err, "ERROR");
                        break;
                }
            }

            if (Globals.ThisAddIn.ClntParameters.IsOperLog)
            {
                if (i == 0) MShMessage.InformationToLog("У книги " + WrkBk.GetExclWrkBk().Name + " версия '" + WrkBk.Model.Vers.ValName + "' изменена успешно!");
                else
                {
                    switch (i)
                    {
                        case 7002:
                        case 5030:
                        case 5040:
                        case 5043:
                            MShMessage.InformationToLog("У книги " + WrkBk.GetExclWrkBk().Name + " версия '" + WrkBk.Model.Vers.ValName + "' изменена c предупреждением:" + Environment.NewLine + Err);
                            break;
                        default:
                            MShMessage.InformationToLog("У книги " + WrkBk.GetExclWrkBk().Name + " изменение версии '" + WrkBk.Model.Vers.ValName + "' произведено с ошибкой (см. журнал с ошибками операций"); break;
                    }
                }
            }
            if (Globals.ThisAddIn.ClntParameters.IsOperErrorLog)
            {
                if (i != 0)
                {
                    switch (i)
                    {
                        case 7002:
                        case 5030:
                        case 5040:
                        case 5043:
                            MShMessage.ErrorToLog("Предупреждения при изменении версии '" + WrkBk.Model.Vers.ValName + "' у книги " + WrkBk.GetExclWrkBk().Name + " : ");
                            MShMessage.ErrorToLog(Err);
                            break;
                        default:
                            MShMessage.ErrorToLog("Ошибка при изменении версии '" + WrkBk.Model.Vers.ValName + "' у книги " + WrkBk.GetExclWrkBk().Name + " : ");
                            MShMessage.ErrorToLog(i, Err);
                            break;
                    }
                }
            }
            if (Globals.ThisAddIn.ClntParameters.IsExcelAutoCalculation)
                Globals.ThisAddIn.Application.Calculation = Excel.XlCalculation.xlCalculationAutomatic;
        }
        ///формирует меню обработки параметров
        /// ==========================================================================
        /// <summary>
        /// формирует меню обработки параметров
        /// </summary>
        public void VerParametersSubMenu()
        {
            bool wrk = false;
            VerEdParametersMenu.Items.Clear();
            RibbonButton Button;

            MShWrkBook WrkBk;
            if ((WrkBk = Globals.ThisAddIn.ActiveWrkBook.WrkBook) != null &&
                 Globals.ThisAddIn.ActiveWrkBook.WrkBook.Model != null)
            {
                MShObjectAttributeHierarchy SvVAt;
                for (int i = 0; i < WrkBk.Versions.AttrList.Count(); i++)
                {
                    if ((SvVAt = WrkBk.Versions.AttrList[i]).ObjType > 0)
                    {
                        Button = this.Factory.CreateRibbonButton();
                        string lab;
                        if (SvVAt.ObjectValType.Equals("DATE") && WrkBk.Model.Vers.AttrVals[i] != null &&
                            MShDicValue.TryGetDateAttributeDateTime(WrkBk.Model.Vers.AttrVals[i], out DateTime VDate)) // a DateTime or the OLE date the versions are read with
                            lab = SvVAt.ObjName + ": " + VDate.ToString("dd/MM/yyyy");
                        else
                            lab = SvVAt.ObjName + ": " + Convert.ToString(WrkBk.Model.Vers.AttrVals[i]);

                        if (SvVAt.ObjType >= 2) //Редактируемый
                        {
                            Button.Label = ">" + lab + "<";
                            Button.Click += new RibbonControlEventHandler(RibbonVerParametersSubMenu_Click);
                        }
                        else //Только информирование - не редактируемый.
                            Button.Label = lab;

                        VerEdParametersMenu.Items.Add(Button);
                        wrk = true;
                    }
                }
            }
            VerEdParametersMenu.Visible = wrk;
        }

        ///формирует меню заданий книги
        /// ==========================================================================
        /// <summary>
        /// формирует меню заданий книги
        /// </summary>
        public void RibbonTasksSubMenu()
        {
            TaskMenu.Items.Clear();
            if (Globals.ThisAddIn.ActiveWrkBook.WrkBook != null)
            {
                TasksWrkBk.Clear();
                RibbonButton Button;
                foreach (MShDicValue Tsk in Globals.ThisAddIn.ActiveWrkBook.GetTasks())
                {
                    TasksWrkBk.Add(Tsk);
                    Button = this.Factory.CreateRibbonButton();
                    Button.Label = (string)Tsk.AttrVals[1];
                    Button.Click += new RibbonControlEventHandler(RibbonTaskSubMenu_Click);
                    TaskMenu.Items.Add(Button);
                }
            }
        }

        ///обработчик события выбора параметра в меню обработки параметров
        /// ==========================================================================
        /// <summary>
        /// обработчик события выбора параметра в меню обработки параметров
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RibbonVerParametersSubMenu_Click(object sender, RibbonControlEventArgs e)
        {
            MShWrkBook WrkBk;
            if (Globals.ThisAddIn.ActiveWrkBook != null && 
                (WrkBk = Globals.ThisAddIn.ActiveWrkBook.WrkBook) != null)
            {
                int k = -1, m = -1; // the parameter and its item in the menu, which has only the active parameters
                for (int i = 0; i < WrkBk.Versions.AttrList.Count(); i++)
                    if (WrkBk.Versions.AttrList[i].ObjType > 0 && VerEdParametersMenu.Items[++m].Id.Equals(e.Control.Id))
                    {
                        k = i;
                        break;
                    }
                if (k >= 0)
                {
                    object SVal;
                    NewName FrmNN = new NewName("Редактор параметра", WrkBk.Versions.AttrList[k].ObjName,
                        WrkBk.Versions.AttrList[k].ObjectValType, SVal = WrkBk.Model.Vers.AttrVals[k]);

                    FrmNN.ShowDialog();

                    if (FrmNN.IsEnter && 
                        ((SVal != null && !SVal.Equals(FrmNN.ResName)) ||
                        (SVal == null && FrmNN.ResName != null)))
                    {
                        WrkBk.Model.Vers.AttrVals[k] = FrmNN.ResName;

                        var VJRow = "#MSH#" + WrkBk.Versions.AttrList[k].ObjCode;
                        if (WrkBk.Model.Data.TryGetValue(VJRow, out MShData _Dt))
                            _Dt.SetValue(WrkBk.Model.Vers.AttrVals[k]);

                        Globals.ThisAddIn.ActiveWrkBook.SaveWorkBook();

                        string Lab;
                        MShObjectAttributeHierarchy SvVAt = WrkBk.Versions.AttrList[k];
                        if (SvVAt.ObjectValType.Equals("DATE") && WrkBk.Model.Vers.AttrVals[k] != null)
                            Lab = SvVAt.ObjName + ": " + ((DateTime)WrkBk.Model.Vers.AttrVals[k]).ToString("dd/MM/yyyy");
                        else
                            Lab = SvVAt.ObjName + ": " + Convert.ToString(WrkBk.Model.Vers.AttrVals[k]);

                        if (SvVAt.ObjType >= 2) Lab = ">" + Lab + "<";

                        ((RibbonButton)VerEdParametersMenu.Items[m]).Label = Lab;

                        if (MShMessage.Question("Значение параметра '" + Globals.ThisAddIn.ActiveWrkBook.WrkBook.Versions.AttrList[k].ObjName + "' изменено успешно. Пересоздать книгу?", "Подтверждение"))
                            RibbonRefreshSubMenuWrkBk_ClickSub(false);
                    }
                }
            }
        }

        ///обработчик события выбора задания в меню обработки заданий
        /// ==========================================================================
        /// <summary>
        /// обработчик события выбора задания в меню обработки заданий
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RibbonTaskSubMenu_Click(object sender, RibbonControlEventArgs e)
        {
            if (Globals.ThisAddIn.ActiveWrkBook == null || Globals.ThisAddIn.ActiveWrkBook.WrkBook == null) return;
            int i, k = -1;

            for (i = 0; i < TaskMenu.Items.Count; i++)
                if (TaskMenu.Items[i].Id.Equals(e.Control.Id))
                {
                    k = i;
                    break;
                }
            if (k < 0) return;


            MShMessage.StartInfoMessages();
            Globals.ThisAddIn.ExcelReactionOff(true);
            PrgsBar.Start(1, null);
            i = WrkBkRibbon.RunTask(WrkBkRibbon, TasksWrkBk[k], PrgsBar, out string ErrMsg);
            PrgsBar.Stop();

            Globals.ThisAddIn.ExcelReactionOn(true);

            string sm = null;
            if (i == 0)
            {
                if (MShMessage.GetNInfo() > 0) MShMessage.Information("Задание выполнено " + Environment.NewLine + (sm = MShMessage.GetInfoMessages()), "Информация");
                else MShMessage.Information("Задание выполнено!", "Информация");
            }
            else MShMessage.MShError(i, ErrMsg, "ERROR");

            if (Globals.ThisAddIn.ClntParameters.IsOperLog)
            {
                if (sm != null && MShMessage.GetNInfo() > 0)
                    MShMessage.InformationToLog("Задание '" + TasksWrkBk[k].ValName + "' выполнено" + (i == 0 ? ":" + Environment.NewLine + sm : "c ошибкой (см. журнал с ошибками операций)"));
                else
                    MShMessage.InformationToLog("Задание '" + TasksWrkBk[k].ValName + "' выполнено " + (i == 0 ? null : "c ошибкой (см. журнал с ошибками операций)"));
            }
            if (Globals.ThisAddIn.ClntParameters.IstaskErrorLog)
            {
                if (i != 0)
                {
                    MShMessage.TaskErrorToLog("Ошибка при выполнении задания '" + TasksWrkBk[k].ValName + "': ");
                    MShMessage.TaskErrorToLog(i, ErrMsg);
                }
            }
            MShMessage.ClearInfoMessages();
            if (Globals.ThisAddIn.ClntParameters.IsExcelAutoCalculation)
                Globals.ThisAddIn.Application.Calculation = Excel.XlCalculation.xlCalculationAutomatic;
        }

        private void CopyLoadSubMenuCheckFiles_Click(object sender, RibbonControlEventArgs e)
        {
            int i = 0;
            string Err = null;
            var ActWrkBook = Globals.ThisAddIn.ActiveWrkBook;
            MShWrkBook WrkBk;
            int FilCnt = 0;
            int FilLoaded = 0;
            if ((WrkBk = ActWrkBook.WrkBook) != null)
            {
                string FileExchPath = Properties.Settings.Default.PathExchange;
                if (FileExchPath == null || FileExchPath.Trim().Count() == 0)
                    FileExchPath = Path.GetDirectoryName(Properties.Settings.Default.RepositoryFile) + "\\" + "EXCHANGE";

                string FileNameUp = Path.GetFileNameWithoutExtension(ActWrkBook.GetExclWorkBook().Name).ToUpper();
                int FilenameLng = FileNameUp.Length;

                MSHFileLoader MFL = new MSHFileLoader(FileExchPath, null);
                if ((i = MFL.GetFiles(out string[] Fls, out Err)) == 0)
                {
                    List<string> FlsDw = Fls.Where(f => f.Length >= FilenameLng && FileNameUp.Equals(f.Substring(0, FilenameLng).ToUpper())).ToList();
                    FilCnt = FlsDw.Count;
                    Globals.ThisAddIn.ExcelReactionOff(true);
                    foreach (string s in FlsDw)
                    {
                        MFL.SetFileName(s);
                        if ((i = MFL.LoadJsonFile(DefaultFunctions.GetEncoding(Properties.Settings.Default.JsonEncoding), typeof((string, MShMeasCopyWrBk)), out var _o, out Err)) == 0)
                        {
                            var o = ((string, MShMeasCopyWrBk))_o;
                            int gnId = WrkBk.Model.GetGnIdByCode(o.Item1);
                            var action = WrkBk.Model.GetGnTaskAction(gnId);
                            if (action != null && action.MeasCopy != null)
                            {
                                i = action.MeasCopy.MeasCopy_InitRunFinaliseWrkBkCopy(WrkBk, o.Item1, o.Item2, Path.GetFileNameWithoutExtension(WrkBk.GetExclWrkBk().Name), out Err);
                                if (i == 0)
                                {
                                    i = MFL.DeleteFile(out Err);
                                    FilLoaded++;
                                }
                            }
                            else
                            {
                                i = 9031;
                                Err = "Ошибка метаданных задания";
                            }
                        }
                        if (i != 0) break;
                    }
                    Globals.ThisAddIn.ExcelReactionOn(false);
                }
            }

            if (i != 0)
                MShMessage.MShError(i, Err, "ERROR");
            else if (FilCnt == 0)
                MShMessage.Information("Нет поступления данных", "Сообщение");

            if (FilLoaded > 0)
            {
                MShMessage.Information("Получены и загружены данные " + FilLoaded.ToString() + "/" + FilCnt.ToString() + " файлов", "Сообщение");
                MShMessage.InformationToLog("Получены и загружены данные " + FilLoaded.ToString() + "/" + FilCnt.ToString() + " файлов");
            }
        }
        private void CopyLoadSubMenuLoadFile_Click(object sender, RibbonControlEventArgs e)
        {
            int i = 0;
            string Err = null;
            var ActWrkBook = Globals.ThisAddIn.ActiveWrkBook;

            MShWrkBook WrkBk;
            if ((WrkBk = ActWrkBook.WrkBook) != null)
            {

                if (Properties.Settings.Default.RepositoryFile != null)
                    RepFileOpenFileDialog.FileName = Properties.Settings.Default.PathExchange;

                RepFileOpenFileDialog.InitialDirectory = DefaultFunctions.GetDefPath();

                if (RepFileOpenFileDialog.ShowDialog() == DialogResult.OK)
                {
                    string FileName = RepFileOpenFileDialog.FileName;
                    DefaultFunctions.SetDefPath(Path.GetDirectoryName(FileName));

                    MSHFileLoader MFL = new MSHFileLoader(Path.GetDirectoryName(RepFileOpenFileDialog.FileName), Path.GetFileName(RepFileOpenFileDialog.FileName));

                    Globals.ThisAddIn.ExcelReactionOff(true);
                    if ((i = MFL.LoadJsonFile(DefaultFunctions.GetEncoding(Properties.Settings.Default.JsonEncoding), typeof((string, MShMeasCopyWrBk)), out var _o, out Err)) == 0)
                    {
                        var o = ((string, MShMeasCopyWrBk))_o;
                        int gnId = WrkBk.Model.GetGnIdByCode(o.Item1);
                        var action = WrkBk.Model.GetGnTaskAction(gnId);
                        if (action != null && action.MeasCopy != null)
                        {
                            i = action.MeasCopy.MeasCopy_InitRunFinaliseWrkBkCopy(WrkBk, o.Item1, o.Item2, Path.GetFileNameWithoutExtension(WrkBk.GetExclWrkBk().Name), out Err);
                            if (i == 0) i = MFL.DeleteFile(out Err);
                        }
                        else
                        {
                            i = 9031;
                            Err = "Ошибка метаданных задания";
                        }
                    }
                    Globals.ThisAddIn.ExcelReactionOn(false);

                    if (i != 0) MShMessage.MShError(i, Err, "ERROR");
                    else
                    {
                        MShMessage.Information("Получены и загружены данные", "Сообщение");
                        MShMessage.InformationToLog("Получены и загружены данные из файла: " + RepFileOpenFileDialog.FileName);
                    }
                }
            }
        }
        ///формирует пункт для подменю обрвботки таблиц и заданий
        /// ==========================================================================
        /// <summary>
        /// формирует пункт для подменю обрвботки таблиц и заданий
        /// </summary>
        public void RibbonRefreshSubMenu()
        {
            RibbonButton _rBttn1 = this.Factory.CreateRibbonButton();
            _rBttn1.Label = "Лист";
            _rBttn1.Click += new RibbonControlEventHandler(RibbonRefreshSubMenuSht_Click);
            RefreshMenu.Items.Add(_rBttn1);

            RibbonButton _rBttn2 = this.Factory.CreateRibbonButton();
            _rBttn2.Label = "Книга";
            _rBttn2.Click += new RibbonControlEventHandler(RibbonRefreshSubMenuWrkBk_Click);
            RefreshMenu.Items.Add(_rBttn2);
        }
        /// <summary>
        /// обработчик события - пересоздания структуры таблицы и изменения версии листа
        /// </summary>
        /// <param name="sender">Отправитель события</param>
        /// <param name="e">Аргументы</param>
        public void RibbonRefreshSubMenuSht_Click(object sender, RibbonControlEventArgs e)
        {
            if (MShMessage.Question("Пересоздать структуру данных листа?", "Подтверждение"))
            {
                int i = 0;
                string Err = null;

                Globals.ThisAddIn.ExcelReactionOff(true);
                PrgsBar.Start(11, null);

                if (Globals.ThisAddIn.ActiveSheet.Sheet != null)
                {
                    if (Globals.ThisAddIn.ActiveSheet.Sheet.RebuildSheet && 
                        (i = Globals.ThisAddIn.ActiveSheet.SheetRebuild(true, out Err)) == 0)
                    {

                    }
                    if (i == 0) i = Globals.ThisAddIn.ActiveSheet.Sht_Refresh(PrgsBar, out Err);
                }

                PrgsBar.Stop();
                Globals.ThisAddIn.ExcelReactionOn(false);

                if (i == 0)
                    MShMessage.Information("Пересоздание структуры листа выполнено успешно!", "Сообщение");
                else
                {
                    switch (i)
                    {
                        case 7002:
                        case 5030:
                        case 5040:
                        case 5043:
                            MShMessage.Information("Пересоздание структуры листа выполнено с предупреждением:" + Environment.NewLine + Err, "Сообщение");
                            break;
                        default:
                            MShMessage.MShError(i, Err, "ERROR");
                            break;
                    }
                }
                if (Globals.ThisAddIn.ClntParameters.IsOperLog)
                {
                    if (i == 0)
                        MShMessage.InformationToLog("Пересоздание структуры листа '" + Globals.ThisAddIn.ActiveSheet.ActSheet.Name + "' выполнено успешно");
                    else
                    {
                        switch (i)
                        {
                            case 7002:
                            case 5030:
                            case 5040:
                            case 5043:
                                MShMessage.InformationToLog("Пересоздание структуры листа '" + Globals.ThisAddIn.ActiveSheet.ActSheet.Name + "' выполнено c предупреждением:" + Environment.NewLine + Err);
                                break;
                            default:
                                MShMessage.InformationToLog("Пересоздание структуры листа '" + Globals.ThisAddIn.ActiveSheet.ActSheet.Name + "' выполнено с ошибкой (см. журнал с ошибками операций");
                                break;
                        }
                    }
                }
                if (Globals.ThisAddIn.ClntParameters.IsOperErrorLog)
                {
                    if (i != 0)
                    {
                        switch (i)
                        {
                            case 7002:
                            case 5030:
                            case 5040:
                            case 5043:
                                MShMessage.ErrorToLog("Предупреждения при пересоздании структуры листа '" + Globals.ThisAddIn.ActiveSheet.ActSheet.Name + "' :");
                                MShMessage.ErrorToLog(Err);
                                break;
                            default:
                                MShMessage.ErrorToLog("Ошибка при пересоздании структуры листа '" + Globals.ThisAddIn.ActiveSheet.ActSheet.Name + "' :");
                                MShMessage.ErrorToLog(i, Err);
                                break;
                        }
                    }
                }
                if (Globals.ThisAddIn.ClntParameters.IsExcelAutoCalculation) Globals.ThisAddIn.Application.Calculation = Excel.XlCalculation.xlCalculationAutomatic;
            }
        }
        /// <summary>
        /// обработчик события - пересоздания книги
        /// </summary>
        /// <param name="sender">Отправитель события</param>
        /// <param name="e">Аргументы</param>
        public void RibbonRefreshSubMenuWrkBk_Click(object sender, RibbonControlEventArgs e)
        {
            RibbonRefreshSubMenuWrkBk_ClickSub(true);
        }
        private void RibbonRefreshSubMenuWrkBk_ClickSub(bool IsNeedQuestion)
        {
            MShDictionary _Dict = default;

            int i = 0;
            string Err = null;

            MShDicValue _Val;
            MShActiveWorkBook ActWrkBook = Globals.ThisAddIn.ActiveWrkBook;
            bool Shft = (Control.ModifierKeys & Keys.Shift) != 0;
            if (Shft && ActWrkBook != null && ActWrkBook.WrkBook != null &&
                ActWrkBook.WrkBook.WrkBookDicDVCode != null)
            {
                MShDicValue gn = ActWrkBook.WrkBook.Model.GetGnByCode(ActWrkBook.WrkBook.WrkBookCode);
                if (gn != null && (_Val = gn) != null &&
                    Convert.ToInt32(_Val.AttrVals[2]) == 3 &&
                    ActWrkBook.WrkBook.Model.Dictionaries.TryGetValue(Convert.ToString(_Val.AttrVals[4]), out _Dict) &&
                    MShMessage.Question("Изменить у книги код справочника '" + _Dict.ObjName + "'?", "Подтверждение"))
                {
                    NewName nn = new NewName("Изменение кода справочника '" + _Dict.ObjName + " у текущей книги'",
                        "Код", "TEXT", ActWrkBook.WrkBook.WrkBookDicDVCode);
                    nn.ShowDialog();

                    if (nn.ResName != null)
                    {
                        if ((i = ActWrkBook.WrkBook.WrkBkSetDicDVCode(Convert.ToString(nn.ResName), out Err)) == 0)
                            Globals.Ribbons.MShRibbon.RibbonSet(ActWrkBook.WrkBook);
                        else
                            MShMessage.MShError(i, Err, "ERROR");
                    }
                }
            }
            if (i == 0 && (!IsNeedQuestion || MShMessage.Question("Пересоздать структуру листов книги?", "Подтверждение")))
            {
                if (Globals.ThisAddIn.ActiveWrkBook != null)
                {
                    Globals.ThisAddIn.ExcelReactionOff(true);
                    PrgsBar.Start(11, null);
                    Dictionary<string, MShSheet> dcb = new Dictionary<string, MShSheet>();

                    i = Globals.ThisAddIn.ActiveWrkBook.WorkBook_Refresh(null, PrgsBar, false, dcb, 0, out Err);

                    PrgsBar.Stop();
                    Globals.ThisAddIn.ExcelReactionOn(false);

                    if (i == 0)
                        MShMessage.Information("Пересоздание структуры листов книги выполнено успешно!", "Сообщение");
                    else
                    {
                        switch (i)
                        {
                            case 7002:
                            case 5030:
                            case 5040:
                            case 5043:
                                MShMessage.Information("Пересоздание структуры листов книги выполнено с предупреждением:" + Environment.NewLine + Err, "Сообщение");
                                break;
                            default:
                                MShMessage.MShError(i, Err, "ERROR");
                                break;
                        }
                    }
                    if (Globals.ThisAddIn.ClntParameters.IsOperLog)
                    {
                        if (i == 0)
                            MShMessage.InformationToLog("Пересоздание структуры листов книги '" + Globals.ThisAddIn.ActiveWrkBook.GetExclWorkBook().Name + "' выполнено успешно");
                        else
                        {
                            switch (i)
                            {
                                case 7002:
                                case 5030:
                                case 5040:
                                case 5043:
                                    MShMessage.InformationToLog("Пересоздание структуры листов книги '" + Globals.ThisAddIn.ActiveWrkBook.GetExclWorkBook().Name + "' выполнено c предупреждением:" + Environment.NewLine + Err);
                                    break;
                                default:
                                    MShMessage.InformationToLog("Пересоздание структуры листов книги '" + Globals.ThisAddIn.ActiveWrkBook.GetExclWorkBook().Name + "' выполнено с ошибкой (см. журнал с ошибками операций");
                                    break;
                            }
                        }
                    }
                    if (Globals.ThisAddIn.ClntParameters.IsOperErrorLog)
                    {
                        if (i != 0)
                        {
                            switch (i)
                            {
                                case 7002:
                                case 5030:
                                case 5040:
                                case 5043:
                                    MShMessage.ErrorToLog("Предупреждения при пересоздании структуры листов книги '" + Globals.ThisAddIn.ActiveWrkBook.GetExclWorkBook().Name + "' :");
                                    MShMessage.ErrorToLog(Err);
                                    break;
                                default:
                                    MShMessage.ErrorToLog("Ошибка при пересоздании структуры листов книги '" + Globals.ThisAddIn.ActiveWrkBook.GetExclWorkBook().Name + "' :");
                                    MShMessage.ErrorToLog(i, Err);
                                    break;
                            }
                        }
                    }
                    if (Globals.ThisAddIn.ClntParameters.IsExcelAutoCalculation) Globals.ThisAddIn.Application.Calculation = Excel.XlCalculation.xlCalculationAutomatic;
                }
            }
        }

        /// <summary>
        /// обработчик события - синхронизиция описания и перестройка текущей книги
        /// </summary>
        /// <param name="sender">Отправитель события</param>
        /// <param name="e">Аргументы</param>
        private void SyncButton_Click(object sender, RibbonControlEventArgs e)
        {
            if (Globals.ThisAddIn.ActiveWrkBook.WrkBook != null && MShMessage.Question("Установить связь с репозиторием и сихронизировать структуру данных?", "Подтверждение"))
            {
                MShWrkBook WrkBk = Globals.ThisAddIn.ActiveWrkBook.WrkBook;
                int I = WrkBk.Model.GetGnIdByCode(WrkBk.WrkBookCode);
                MShDicValue Tsk = WrkBk.Model.General.Values[I];
                string DicCode = WrkBk.WrkBookDicDataCode;
                string DicDataCode = WrkBk.WrkBookDicDataCode == null ? null : WrkBk.WrkBookDicDVCode;


                int i;
                string Err;

                if ((i = WrkBk.SyncDicsValuesSave(null, out Err)) == 0)
                {
                    var SvRep = Globals.ThisAddIn.RepositoryAdmin;
                    Globals.ThisAddIn.RepositoryAdmin = new MSHRepository();
                    Globals.ThisAddIn.RepositoryAdmin.Versions = new MSHVersions(Globals.ThisAddIn.RepositoryAdmin);
                    Globals.ThisAddIn.RepositoryAdmin.Versions.MSHVersions_DefStructure();
                    Globals.ThisAddIn.RepositoryAdmin.Model.MShModel_DefStructue();

                    if ((i = Globals.ThisAddIn.Loader.VersionStructureLoadOpn(out Err, true)) == 0 &&
                         (i = Globals.ThisAddIn.RepositoryAdmin.Versions.VersionsLoad(null, out Err)) == 0 &&
                         (i = Globals.ThisAddIn.RepositoryAdmin.ModelLoad(WrkBk.Model.Vers.ValCode, null, out Err)) == 0)
                    {
                        PrgsBar.Start(8, "Загрузка описания из репозитория");
                        i = Globals.ThisAddIn.RepositoryAdmin.Model.AllSheetsDictionariesLoadOpn(Globals.ThisAddIn.RepositoryAdmin, new List<string> { WrkBk.WrkBookCode }, out Err);
                        Globals.ThisAddIn.ExcelReactionOff(true);
                        if (i == 0) i = Globals.ThisAddIn.RepositoryAdmin.SyncWrkBk(PrgsBar, Tsk, DicDataCode, false, false, out Err);
                        PrgsBar.Stop();
                        Globals.ThisAddIn.ExcelReactionOn(true);
                    }
                    Globals.ThisAddIn.RepositoryAdmin = SvRep;
                }
                if (i == 0)
                    MShMessage.Information("Синхронизация файла произведена успешно!", "Сообщение");
                else
                {
                    switch (i)
                    {
                        case 7002:
                        case 5030:
                        case 5040:
                        case 5043:
                            MShMessage.Information("Синхронизация файла произведена c предупреждением:" + Environment.NewLine + Err, "Сообщение");
                            break;
                        default:
                            MShMessage.MShError(i, Err, "ERROR");
                            break;
                    }
                }

                if (Globals.ThisAddIn.ClntParameters.IsOperLog)
                {
                    if (i == 0) MShMessage.InformationToLog("Синхронизация файла '" + Globals.ThisAddIn.ActiveWrkBook.GetExclWorkBook().Name + "' произведена успешно!");
                    else
                    {
                        switch (i)
                        {
                            case 7002:
                            case 5030:
                            case 5040:
                            case 5043:
                                MShMessage.InformationToLog("Синхронизация файла '" + Globals.ThisAddIn.ActiveWrkBook.GetExclWorkBook().Name + "' произведена c предупреждением:" + Environment.NewLine + Err);
                                break;
                            default:
                                MShMessage.InformationToLog("Синхронизация файла '" + Globals.ThisAddIn.ActiveWrkBook.GetExclWorkBook().Name + "' произведена с ошибкой (см. журнал с ошибками операций"); break;
                        }
                    }
                }
                if (Globals.ThisAddIn.ClntParameters.IsOperErrorLog)
                {
                    if (i != 0)
                    {
                        switch (i)
                        {
                            case 7002:
                            case 5030:
                            case 5040:
                            case 5043:
                                MShMessage.ErrorToLog("Предупреждения при синхронизации файла '" + Globals.ThisAddIn.ActiveWrkBook.GetExclWorkBook().Name + "': ");
                                MShMessage.ErrorToLog(Err);
                                break;
                            default:
                                MShMessage.ErrorToLog("Ошибка при синхронизации файла '" + Globals.ThisAddIn.ActiveWrkBook.GetExclWorkBook().Name + "': ");
                                MShMessage.ErrorToLog(i, Err);
                                break;
                        }
                    }
                }
                if (Globals.ThisAddIn.ClntParameters.IsExcelAutoCalculation)
                    Globals.ThisAddIn.Application.Calculation = Excel.XlCalculation.xlCalculationAutomatic;
            }
        }

        private MShWrkBook WrkBkRibbon = null;

        public MSHProgressBar PrgsBar = new MSHProgressBar();

        private bool AIToggleButton_Event = true;

        public void AIToggleButton_SetCheck(bool Check)
        {
            AIToggleButton_Event = false;
            AIToggleButton.Checked = Check;
            AIToggleButton_Event = true;
        }

        /// <summary>
        /// Обработчик события - вызова конструктора отчета
        /// </summary>
        /// <param name="sender">Отправитель события</param>
        /// <param name="e">Аргументы</param>
        private void SelectorButton_Click(object sender, RibbonControlEventArgs e)
        {
            int i=0;
            string Err=null;
            Excel.Workbook activeWorkbook = Globals.ThisAddIn.Application.ActiveWorkbook;
            Excel.Worksheet worksheet = (Excel.Worksheet)Globals.ThisAddIn.Application.ActiveSheet;

            MSHReport reportExists = null;
            (MSHReport report,int _i) = Globals.ThisAddIn.LoadReportFromProperties(worksheet);
            if (report != null) reportExists = report;
            else
            {
                var sheets = Globals.ThisAddIn.GetReportSheetForPivots(worksheet);
                if (sheets.Count > 0)
                {
                    worksheet = sheets[0].Item1;
                    reportExists = sheets[0].Item2;
                }
                else
                    worksheet = null;
            }

            MSHReport originalReport = reportExists;
            MSHRepConstructor constructor = new MSHRepConstructor(true, Globals.ThisAddIn.ActiveWrkBook.WrkBook, reportExists);
            constructor.ShowDialog();
            if (constructor.IsEnter)
            {
                reportExists = constructor.Report;
                Globals.ThisAddIn.ExcelReactionOff(false);
                i = reportExists.RefreshReportMainSheet(constructor.Storage.DBCode, activeWorkbook, ref worksheet, out Err);
                if (i == 0) i = reportExists.FillReportMainSheet(constructor.Storage, worksheet, Globals.ThisAddIn.ActiveWrkBook.WrkBook, out Err);
                if (i == 0 && reportExists.SheetPivot != null)
                     i = reportExists.SetExcelPivotChart(constructor.Storage.DBCode, originalReport, out Err);
                if (i == 0 && reportExists.SheetPivot == null) Globals.ThisAddIn.RefreshPivots(Globals.ThisAddIn.Application.ActiveWorkbook, new List<string> { reportExists.FormulaIdent }, originalReport != null && !string.IsNullOrWhiteSpace(originalReport.FormulaIdent) && !originalReport.FormulaIdent.Equals(reportExists.FormulaIdent) ? new List<string> { originalReport.FormulaIdent } : null);
                Globals.ThisAddIn.ExcelReactionOn(false);

            }
            if (i != 0) MShMessage.MShError(i, "Ошибка формирования отчета: " + Err, "ERROR");

        }

        /// <summary>
        /// Обработчик события выбора вспомогательной информации
        /// </summary>
        /// <param name="sender">Отправитель события</param>
        /// <param name="e">Аргументы</param>
        private void InfoButton_Click(object sender, RibbonControlEventArgs e)
        {
            bool _Shft = (Control.ModifierKeys == Keys.Shift);
            bool _Alt = (Control.ModifierKeys == Keys.Alt);

            if (_Shft)
            {
                MShParametersSetup FrmParametersSetup = new MShParametersSetup();
                FrmParametersSetup.RegimtSet(MShParametersSetup.SetupRegim.Common);
                if (FrmParametersSetup.ShowDialog() == DialogResult.OK)
                    RibbonSet(WrkBkRibbon);
            }
            else if (!_Alt)
            {
                InfoForm FrmInf = new InfoForm(false);
                FrmInf.ShowDialog();
            }
        }

        /// <summary>
        /// Обработчик события при первом запуске
        /// </summary>
        /// <returns>Возвращаемый результат</returns>
        private DialogResult FirstStart()
        {
            if (string.IsNullOrEmpty(Properties.Settings.Default.Role))
            {
                MShParametersSetup FrmParametersSetup = new MShParametersSetup();
                FrmParametersSetup.RegimtSet(MShParametersSetup.SetupRegim.Wizard);
                if (FrmParametersSetup.ShowDialog() == DialogResult.OK)
                {
                    RibbonSet(WrkBkRibbon);
                    return DialogResult.OK;
                }
                else return DialogResult.Cancel;
            }
            else return DialogResult.None;
        }

        public string UsrRole = MSHFixesValues.Roles[0].ObjCode;
        /// <summary>
        /// Выполняет задание активного листа
        /// </summary>
        /// <param name="sender">Отправитель события</param>
        /// <param name="e">Аргументы</param>
        private void SheetTaskButton_Click(object sender, RibbonControlEventArgs e)
        {
            if (Globals.ThisAddIn.ActiveSheet != null && Globals.ThisAddIn.ActiveSheet.Sheet != null &&
                Globals.ThisAddIn.ActiveSheet.Sheet.RunList != null)
            {
                MShMessage.StartInfoMessages();
                Globals.ThisAddIn.ExcelReactionOff(true);
                int i = WrkBkRibbon.RunShtTask(WrkBkRibbon, Globals.ThisAddIn.ActiveSheet.Sheet.RunList, out string ErrMsg);
                Globals.ThisAddIn.ExcelReactionOn(true);

                if (i == 0)
                {
                    if (MShMessage.GetNInfo() > 0) MShMessage.Information("Задание листа выполнено " + Environment.NewLine + MShMessage.GetInfoMessages(), "Информация");
                    else MShMessage.Information("Задание листа выполнено", "Информация");
                }
                else if (i != 9999)
                    MShMessage.MShError(i, ErrMsg, "ERROR");

                if (Globals.ThisAddIn.ClntParameters.IsOperLog)
                {
                    if (MShMessage.GetNInfo() > 0) MShMessage.InformationToLog("Задание листа '" + Globals.ThisAddIn.ActiveSheet.ActSheet.Name + "' выполнено " + Environment.NewLine + MShMessage.GetInfoMessages());
                    else MShMessage.InformationToLog("Задание листа '" + Globals.ThisAddIn.ActiveSheet.ActSheet.Name + "'выполнено");
                }
                if (Globals.ThisAddIn.ClntParameters.IstaskErrorLog)
                {
                    if (i != 9999 && i != 0)
                        MShMessage.TaskErrorToLog(i, ErrMsg);
                }
                MShMessage.ClearInfoMessages();

                if (Globals.ThisAddIn.ClntParameters.IsExcelAutoCalculation) Globals.ThisAddIn.Application.Calculation = Excel.XlCalculation.xlCalculationAutomatic;
            }
        }

        private List<MShDicValue> TasksWrkBk = new List<MShDicValue>();

        /// <summary>
        /// Обработчик события выбора журнала операций и задания
        /// </summary>
        /// <param name="sender">Отправитель события</param>
        /// <param name="e">Аргументы</param>
        private void LogsButton_Click(object sender, RibbonControlEventArgs e)
        {
            string path = Globals.ThisAddIn.ClntParameters.PathLog;
            LogsForm frmLogsForm = new LogsForm(path);
            frmLogsForm.ShowDialog();
        }

        /// <summary>
        /// Обработчик события - выгрузки данных в хранилище
        /// </summary>
        /// <param name="sender">Отправитель события</param>
        /// <param name="e">Аргументы</param>
        private void DtExportButton_Click(object sender, RibbonControlEventArgs e)
        {
            PrgsBar.Start(3, "Экспорт данных в хранилище");
            int i;
            string Err;
            MSHStorage Storage;
            if ((i = Globals.ThisAddIn.TryGetStorage(WrkBkRibbon, out Storage, out Err)) == 0)
                i = Storage.SaveAllDataToStorageOpn(WrkBkRibbon, PrgsBar, out Err);
            PrgsBar.Stop();

            if (i == 0) MShMessage.Information("Данные выгружены в хранилище расчетов успешно", "Сообщение");
            else MShMessage.MShError(i, Err, "ERROR");
        }

        /// <summary>
        /// Обработчик события - загрузки данных из хранилища
        /// </summary>
        /// <param name="sender">Отправитель события</param>
        /// <param name="e">Аргументы</param>
        private void ImpDataButton_Click(object sender, RibbonControlEventArgs e)
        {
            if (MShMessage.Question("Загрузить данные из хранилища (существующие данные будут затерты)?", "Подтверждение"))
            {
                PrgsBar.Start(2, null);
                int i;
                string Err;
                MSHStorage Storage;
                if ((i = Globals.ThisAddIn.TryGetStorage(WrkBkRibbon, out Storage, out Err)) == 0)
                    i = Storage.LoadAllDataFromStorageOpn(WrkBkRibbon, PrgsBar, out Err);
                PrgsBar.Stop();

                if (i == 0) MShMessage.Information("Данные загружены из хранилища успешно", "Сообщение");
                else MShMessage.MShError(i, Err, "ERROR");
            }
        }

        /// <summary>
        /// Обработчик события - обновления отчетов по всей книге
        /// </summary>
        /// <param name="sender">Отправитель события</param>
        /// <param name="e">Аргументы</param>
        private void RepRefreshButton_Click(object sender, RibbonControlEventArgs e)
        {
            int i=0;
            string Err = null;
            if (Globals.ThisAddIn.ActiveWrkBook != null)
            {
                i = Globals.ThisAddIn.ActiveWrkBook.WorkBookReportsRefresh(null, out Err);
                if (i == 0)
                {
                    MShMessage.Information("Отчеты обновлены успешно", "Сообщение");
                }
                else MShMessage.MShError(i, Err, "ERROR");
            }
        }

        /// <summary>
        /// Обработчик события - выгрузки данных в хранилище и обновления отчетов по всей книге
        /// </summary>
        /// <param name="sender">Отправитель события</param>
        /// <param name="e">Аргументы</param>
        private void DtExportRefreshButton_Click(object sender, RibbonControlEventArgs e)
        {
            int i = 0;
            string Err = null;
            if (Globals.ThisAddIn.ActiveWrkBook != null)
            {
                PrgsBar.Start(3, null);
                if ((i = Globals.ThisAddIn.TryGetStorage(WrkBkRibbon, out MSHStorage Storage, out Err)) == 0)
                    i=Storage.SaveAllDataToStorageOpn(WrkBkRibbon, PrgsBar, out Err);
                if (i == 0)
                {
                    i = Globals.ThisAddIn.ActiveWrkBook.WorkBookReportsRefresh(PrgsBar, out Err);
                }
                PrgsBar.Stop();

                if (i == 0) MShMessage.Information("Данные экспортированы, отчеты обновлены успешно", "Сообщение");
                else MShMessage.MShError(i, Err, "ERROR");
            }
        }

        /// <summary>
        /// Обработчик события - показа окна настройкий отчетов
        /// </summary>
        /// <param name="sender">Отправитель события</param>
        /// <param name="e">Аргументы</param>
        private void StorageManagerButton_Click(object sender, RibbonControlEventArgs e)
        {
            StorageManager storageManager = new StorageManager();
            storageManager.Show();
        }

        /// <summary>
        /// Обработчик события - активация режима нейронного сопровождения
        /// </summary>
        /// <param name="sender">Отправитель события</param>
        /// <param name="e">Аргументы</param>
        private void AIToggleButton_Click(object sender, RibbonControlEventArgs e)
        {

            if (!AIToggleButton_Event) return;
            if (Globals.ThisAddIn.aiController == null) Globals.ThisAddIn.AIInit();
            Globals.ThisAddIn.AIRegime(AIToggleButton.Checked);
        }

        private void HelpButton_Click(object sender, RibbonControlEventArgs e)
        {
            HelpForm helpForm = new HelpForm(Globals.ThisAddIn.ClntParameters.AIParameters.KnowledgeBasePath);
            helpForm.Show();
        }

        /// <summary>
        /// Обработчик события - показа окна справочника календаря
        /// </summary>
        /// <param name="sender">Отправитель события</param>
        /// <param name="e">Аргументы</param>
        private void PeriodsSetupButton_Click(object sender, RibbonControlEventArgs e)
        {
            PeriodsSetup periodsSetup = new PeriodsSetup();
            try
            {
                periodsSetup.ShowDialog();    
            }
            catch
            {
            }
        }
    }

    partial class ThisRibbonCollection
    {
        internal MShRibbon MShRibbon
        {
            get { return GetRibbon<MShRibbon>(); }
        }
    }
}
