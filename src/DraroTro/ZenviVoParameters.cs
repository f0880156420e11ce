/*
 * Holds the application's settings as one object that a property grid can edit, and moves them to
 * and from the application's Properties.Settings store. ZenviVoParametersInit copies stored values
 * into the properties and fills in defaults for the repository type, language and log folder. It
 * also restores the connection list and the AI settings from JSON, and points NLog's ZENVIVOLogDir
 * variable at the log folder. ZenviVoParametersSave writes the values back, but only while IsUpd
 * is true. AI settings are read in either a profile-based or an older tuple form and are written
 * back as schema version 2.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ElveBex.AI;
using ElveBex.ResourcesLang;
using Newtonsoft.Json;
using NLog;

namespace ElveBex.DraroTro
{
    /// <summary>
    /// Attributes on the properties drive the grid: labels and descriptions come from
    /// ForPropertyGrid resources, and TypeConverter or Editor attributes pick the list or dialog
    /// used for a value. Until ZenviVoParametersInit runs, each property holds its initializer
    /// value.
    /// </summary>
    public class ZenviVoParameters
    {

        /// <summary>
        /// Returns null or whitespace input as it is. A known code or display name becomes the code
        /// from ZENVIVOFixesValues.Roles. Unknown input comes back untrimmed.
        /// </summary>
        public static string NormalizeRoleCode(string role)
        {
            if (string.IsNullOrWhiteSpace(role))
            {
                return role;
            }

            string value = role.Trim();
            // Matching uses the trimmed text and skips null entries: ObjCode compares ordinally,
            // ObjName with the current culture, both ignoring case. The first entry that matches
            // on either field wins.
            ZenviVoObject current = ZENVIVOFixesValues.Roles.FirstOrDefault(r =>
                r != null && (string.Equals(r.ObjCode, value, StringComparison.OrdinalIgnoreCase)
                || string.Equals(r.ObjName, value, StringComparison.CurrentCultureIgnoreCase)));
            if (current != null)
            {
                return current.ObjCode;
            }

            // These three Russian names are tried only after the Roles list has no match, and map
            // to Modeller, SuperUser and User; for example " Администратор " trims, matches here
            // and yields "SuperUser".
            if (string.Equals(value, "Разработчик", StringComparison.OrdinalIgnoreCase))
            {
                return "Modeller";
            }
            if (string.Equals(value, "Администратор", StringComparison.OrdinalIgnoreCase))
            {
                return "SuperUser";
            }
            if (string.Equals(value, "Пользователь", StringComparison.OrdinalIgnoreCase))
            {
                return "User";
            }

            return role;
        }

        /// <summary>
        /// Replaces the property initializers with stored values, so it has to run before the
        /// object is shown or saved. When no log folder is stored it also writes one back to
        /// settings.
        /// </summary>
        public void ZenviVoParametersInit()
        {
            this.Role = Properties.Settings.Default.Role;
            this.WebSrvc = Properties.Settings.Default.WebSrvc;
            this.IsReqUsrNmPsswPy = Properties.Settings.Default.IsReqUsrNmPsswPy;
            this.baseUrlPython = Properties.Settings.Default.WebSrvcPython;
            this.UsrNameDefPy = Properties.Settings.Default.UsrNameDefPy;
            this.WebUserName = Properties.Settings.Default.WebUserName;
            this.Python = Properties.Settings.Default.Python;
            this.PrgPath = Properties.Settings.Default.PrgPath;
            this.IsExcelDna = Properties.Settings.Default.IsExcelDNA;
            // A blank stored type falls back to the Access engine's name, the same value as the
            // property's initializer.
            this.RepositoryDBType = string.IsNullOrWhiteSpace(Properties.Settings.Default.RepositoryDB)
                ? Convert.ToString(ZenviVoDbEngine.Access)
                : Properties.Settings.Default.RepositoryDB;
            this.RepositoryFile = Properties.Settings.Default.RepositoryFile;
            this.PathSpreadsheets = Properties.Settings.Default.PathSpreadsheets;
            this.IsExcelAutoCalculation = Properties.Settings.Default.IsExcelAutoCalculation;
            this.IsOperLog = Properties.Settings.Default.IsOperLog;
            this.IsOperErrorLog = Properties.Settings.Default.IsOperErrorLog;
            this.IstaskErrorLog = Properties.Settings.Default.IstaskErrorLog;
            // A null stored culture becomes the first language's code. The lookup below uses
            // case-sensitive Equals, and a code that matches no entry also falls back to the first
            // language.
            string Culture = Properties.Settings.Default.Culture ?? ZENVIVOFixesValues.Languages[0].ObjCode;
            int i = ZENVIVOFixesValues.Languages.FindIndex(c => c.ObjCode.Equals(Culture));
            if (i >= 0)
                this.Language = ZENVIVOFixesValues.Languages[i];
            else
                this.Language = ZENVIVOFixesValues.Languages[0];
            // LoadAIParameters sets both AIParameters and IsAI from the stored AI JSON.
            LoadAIParameters();

            // The connection list is stored as a JSON array. If the text is null, fails to parse
            // or parses to null, DBConParameters keeps its initial empty list; a parse exception
            // is discarded.
            string s = Properties.Settings.Default.DBConParameters;
            if (s != null)
            {
                try
                {
                    var o = JsonConvert.DeserializeObject<List<ZenviVoBDConnectParameters>>(s);
                    if (o != null)
                        DBConParameters = o;

                }
                catch
                { }
            }

            this.PathLog = Properties.Settings.Default.PathLog;
            // A missing or empty log path is replaced by the application base directory and saved
            // at once, so the next start reads a stored value.
            if (this.PathLog == null || this.PathLog.Length <= 0)
            {
                this.PathLog = AppDomain.CurrentDomain.BaseDirectory;
                // Removes one trailing backslash, but only from a path longer than one character;
                // e.g. C:\Logs\ becomes C:\Logs, while a lone \ is kept as it is.
                if (this.PathLog != null && this.PathLog.Length > 1 && this.PathLog.Substring(this.PathLog.Length - 1, 1).Equals(@"\"))
                    this.PathLog = this.PathLog.Substring(0, this.PathLog.Length - 1);

                Properties.Settings.Default.PathLog = PathLog;
                Properties.Settings.Default.Save();
            }
            else
            {
                // A stored path gets the same trimming, and only one backslash is removed, so
                // C:\Logs\\ becomes C:\Logs\.
                if (this.PathLog.Length > 1 && this.PathLog.Substring(this.PathLog.Length - 1, 1).Equals(@"\"))
                    this.PathLog = this.PathLog.Substring(0, this.PathLog.Length - 1);
            }
            // This needs LogManager.Configuration to be non-null at this point, since its
            // Variables are written directly.
            LogManager.Configuration.Variables["ZENVIVOLogDir"] = this.PathLog;

        }

        /// <summary>
        /// Writes nothing unless IsUpd is true, and does not reset IsUpd, so later calls keep
        /// saving.
        /// </summary>
        public void ZenviVoParametersSave()
        {

            if (this.IsUpd)
            {
                Properties.Settings.Default.Role = this.Role;
                Properties.Settings.Default.WebSrvc = this.WebSrvc;
                Properties.Settings.Default.WebSrvcPython = this.baseUrlPython;
                Properties.Settings.Default.IsReqUsrNmPsswPy = this.IsReqUsrNmPsswPy;
                Properties.Settings.Default.UsrNameDefPy = this.UsrNameDefPy;
                Properties.Settings.Default.Python = this.Python;
                Properties.Settings.Default.PrgPath = this.PrgPath;
                Properties.Settings.Default.WebUserName = this.WebUserName;
                Properties.Settings.Default.IsExcelAutoCalculation = this.IsExcelAutoCalculation;
                Properties.Settings.Default.IsOperLog = this.IsOperLog;
                Properties.Settings.Default.IsOperErrorLog = this.IsOperErrorLog;
                Properties.Settings.Default.IstaskErrorLog = this.IstaskErrorLog;
                // This line holds two assignments: the Excel-DNA flag and the repository database
                // type.
                Properties.Settings.Default.IsExcelDNA = this.IsExcelDna; Properties.Settings.Default.RepositoryDB = this.RepositoryDBType;
                Properties.Settings.Default.RepositoryFile = this.RepositoryFile;
                Properties.Settings.Default.PathSpreadsheets = this.PathSpreadsheets;
                // SaveAIParameters only puts the AI JSON into the settings object; the Save call
                // at the end persists it together with the rest.
                SaveAIParameters();

                // The log path is trimmed as on load before it goes to NLog and settings, so a
                // folder ending in a backslash is stored without it.
                if (this.PathLog != null && this.PathLog.Length > 1 && this.PathLog.Substring(this.PathLog.Length - 1, 1).Equals(@"\"))
                    this.PathLog = this.PathLog.Substring(0, this.PathLog.Length - 1);
                LogManager.Configuration.Variables["ZENVIVOLogDir"] = this.PathLog;
                Properties.Settings.Default.PathLog = this.PathLog;


                try
                {
                    // If serialization throws, the connection JSON already in settings stays as it
                    // was.
                    Properties.Settings.Default.DBConParameters = JsonConvert.SerializeObject(DBConParameters);
                }
                catch
                { }

                // Language is read here without a null check, so it must be set before saving.
                Properties.Settings.Default.Culture = Language.ObjCode;
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Rereads the AI JSON from settings, replacing AIParameters and setting IsAI back to the
        /// stored flag, which drops an IsAI change made in the grid but not yet saved.
        /// </summary>
        public void ReloadAIParameters()
        {
            LoadAIParameters();
        }

        /// <summary>
        /// True only when a knowledge base path is set and the profile chosen by GetActiveAIProfile
        /// has a name, base URL, API URL and model; neither IsAI nor the key variable is checked.
        /// </summary>
        public bool HasConfiguredAIParameters()
        {
            if (AIParameters == null || string.IsNullOrWhiteSpace(AIParameters.KnowledgeBasePath))
            {
                return false;
            }

            var profile = GetActiveAIProfile();
            return profile != null
                && !string.IsNullOrWhiteSpace(profile.Name)
                && !string.IsNullOrWhiteSpace(profile.BaseUrl)
                && !string.IsNullOrWhiteSpace(profile.ApiUrl)
                && !string.IsNullOrWhiteSpace(profile.Model);
        }

        /// <summary>
        /// Takes the profile whose Id equals ActiveProfileId, ignoring case, or else the first
        /// non-null profile. It returns a Clone of it rather than the list's own instance, or null
        /// when there are no profiles or all are null.
        /// </summary>
        public LLMProfile GetActiveAIProfile()
        {
            if (AIParameters == null || AIParameters.Profiles == null || AIParameters.Profiles.Count == 0)
            {
                return null;
            }

            LLMProfile active = null;
            if (!string.IsNullOrWhiteSpace(AIParameters.ActiveProfileId))
            {
                active = AIParameters.Profiles.Find(p => p != null && string.Equals(p.Id, AIParameters.ActiveProfileId, StringComparison.OrdinalIgnoreCase));
            }
            if (active == null)
            {
                active = AIParameters.Profiles.Find(p => p != null);
            }
            return active == null ? null : active.Clone();
        }

        /// <summary>
        /// A blank or unreadable stored value leaves AIParameters null and IsAI false.
        /// </summary>
        private void LoadAIParameters()
        {
            AIParameters = DeserializeAIParameters(Properties.Settings.Default.AIParameters);
            IsAI = AIParameters != null && AIParameters.IsAI;
        }

        private void SaveAIParameters()
        {
            try
            {
                // Starts from what is stored in settings, not from AIParameters. The in-memory
                // copy is used only when the stored text is blank or unreadable, and a new empty
                // object only when that is null too.
                AIParametersData data = DeserializeAIParameters(Properties.Settings.Default.AIParameters);
                if (data == null)
                {
                    data = CloneAIParameters(this.AIParameters);
                }
                if (data == null)
                {
                    data = new AIParametersData();
                }

                // Only the schema version and the IsAI flag come from this object; profiles,
                // active id and knowledge base path keep the values taken above.
                data.SchemaVersion = 2;
                data.IsAI = IsAI;
                if (data.Profiles == null)
                {
                    data.Profiles = new List<LLMProfile>();
                }

                // AIParameters is set to a clone of the object being serialized, so the in-memory
                // copy matches the JSON written just after.
                AIParameters = CloneAIParameters(data);
                Properties.Settings.Default.AIParameters = JsonConvert.SerializeObject(data);
            }
            catch
            { }
        }

        /// <summary>
        /// Returns null for blank text and for any parse failure.
        /// </summary>
        private static AIParametersData DeserializeAIParameters(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            try
            {
                // The newer form is detected by a plain, case-insensitive text search for any of
                // three quoted property names. If such text deserializes to null, it falls through
                // to the older tuple parse.
                if (json.IndexOf("\"Profiles\"", StringComparison.OrdinalIgnoreCase) >= 0
                    || json.IndexOf("\"ActiveProfileId\"", StringComparison.OrdinalIgnoreCase) >= 0
                    || json.IndexOf("\"SchemaVersion\"", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    var profileData = JsonConvert.DeserializeObject<AIParametersData>(json);
                    if (profileData != null)
                    {
                        if (profileData.Profiles == null) profileData.Profiles = new List<LLMProfile>();
                        return profileData;
                    }
                }

                // Совместимость со старым текущим форматом:
                // (IsAI, Url, IsClnt, Token, Api, KnowledgeBasePath).
                var old = JsonConvert.DeserializeObject<(bool IsAI, string Url, bool IsClnt, string Token, string Api, string KnowledgeBasePath)>(json);
                // The old single set of values becomes one profile with a new random Id, a fixed
                // display name and the chat/completions path. Api goes into Model and Token goes
                // into ApiKeyEnvironmentVariable.
                var profile = new LLMProfile
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Name = "Текущая LLM",
                    BaseUrl = old.Url,
                    ApiUrl = "chat/completions",
                    Model = old.Api,
                    ApiKeyEnvironmentVariable = old.Token,
                };

                // The converted profile is made active and the result is stamped as schema version
                // 2, so the next save writes the newer form.
                return new AIParametersData
                {
                    SchemaVersion = 2,
                    IsAI = old.IsAI,
                    KnowledgeBasePath = old.KnowledgeBasePath,
                    ActiveProfileId = profile.Id,
                    Profiles = new List<LLMProfile> { profile },
                };
            }
            catch
            {
                // An exception from either parse ends here as null, which LoadAIParameters turns
                // into IsAI false.
                return null;
            }
        }

        /// <summary>
        /// Copies the top-level values and builds a new list from clones of the non-null profiles,
        /// so null entries are dropped; a null list becomes an empty one.
        /// </summary>
        private static AIParametersData CloneAIParameters(AIParametersData source)
        {
            if (source == null) return null;
            return new AIParametersData
            {
                SchemaVersion = source.SchemaVersion,
                IsAI = source.IsAI,
                KnowledgeBasePath = source.KnowledgeBasePath,
                ActiveProfileId = source.ActiveProfileId,
                Profiles = source.Profiles == null
                    ? new List<LLMProfile>()
                    : source.Profiles.Where(p => p != null).Select(p => p.Clone()).ToList(),
            };
        }





        /// <summary>
        /// Returns "RUS" when no language is set or the language has no FormulaIdent.
        /// </summary>
        public string GetLangugeIdnt()
        {
            if (Language != null)
                return Language.FormulaIdent ?? "RUS";
            else
                return "RUS";
        }

        /// <summary>
        /// The grid edits this value through the Roles type converter; NormalizeRoleCode is not
        /// applied to it on load or save.
        /// </summary>
        [LocalizedDescription("ParamProp_Role_Desc", typeof(ForPropertyGrid))]
        [LocalizedCategory("ParamCat_ClientApp", typeof(ForPropertyGrid))]
        [LocalizedDisplayName("ParamProp_Role", typeof(ForPropertyGrid))]
        [TypeConverter(typeof(Roles))]
        [ReadOnly(false)]
        public string Role { get; set; } = null;

        /// <summary>
        /// Holds the first entry of Languages until ZenviVoParametersInit replaces it; its ObjCode
        /// is what gets saved as Culture.
        /// </summary>
        [LocalizedDescription("ParamProp_Language_Desc", typeof(ForPropertyGrid))]
        [LocalizedCategory("ParamCat_ClientApp", typeof(ForPropertyGrid))]
        [LocalizedDisplayName("ParamProp_Language", typeof(ForPropertyGrid))]
        [TypeConverter(typeof(ConvLanguages))]
        [ReadOnly(false)]
        public ZenviVoObject Language { get; set; } = ZENVIVOFixesValues.Languages[0];

        /// <summary>
        /// Hidden from the grid, but still loaded and saved with the other settings.
        /// </summary>
        [Browsable(false)]
        public string WebUserName { get; set; } = null;

        [LocalizedDescription("ParamProp_WebSrvc_Desc", typeof(ForPropertyGrid))]
        [LocalizedCategory("ParamCat_ClientApp", typeof(ForPropertyGrid))]
        [LocalizedDisplayName("ParamProp_WebSrvc", typeof(ForPropertyGrid))]
        [ReadOnly(false)]
        public string WebSrvc { get; set; } = null;

        /// <summary>
        /// Stored under the setting name WebSrvcPython, unlike most properties here, which share
        /// their setting's name.
        /// </summary>
        [LocalizedDescription("ParamProp_BaseUrlPython_Desc", typeof(ForPropertyGrid))]
        [LocalizedCategory("ParamCat_Python", typeof(ForPropertyGrid))]
        [LocalizedDisplayName("ParamProp_BaseUrlPython", typeof(ForPropertyGrid))]
        [ReadOnly(false)]
        public string baseUrlPython { get; set; } = null;


        [LocalizedDescription("ParamProp_IsReqUsrNmPsswPy_Desc", typeof(ForPropertyGrid))]
        [LocalizedCategory("ParamCat_Python", typeof(ForPropertyGrid))]
        [LocalizedDisplayName("ParamProp_IsReqUsrNmPsswPy", typeof(ForPropertyGrid))]
        [ReadOnly(false)]
        public bool IsReqUsrNmPsswPy { get; set; } = false;

        [LocalizedDescription("ParamProp_UsrNameDefPy_Desc", typeof(ForPropertyGrid))]
        [LocalizedCategory("ParamCat_Python", typeof(ForPropertyGrid))]
        [LocalizedDisplayName("ParamProp_UsrNameDefPy", typeof(ForPropertyGrid))]
        [ReadOnly(false)]
        public string UsrNameDefPy { get; set; } = null;

        [LocalizedDescription("ParamProp_Python_Desc", typeof(ForPropertyGrid))]
        [LocalizedCategory("ParamCat_Python", typeof(ForPropertyGrid))]
        [LocalizedDisplayName("ParamProp_Python", typeof(ForPropertyGrid))]
        [ReadOnly(false)]
        public string Python { get; set; } = null;

        [LocalizedDescription("ParamProp_PrgPath_Desc", typeof(ForPropertyGrid))]
        [LocalizedCategory("ParamCat_Python", typeof(ForPropertyGrid))]
        [LocalizedDisplayName("ParamProp_PrgPath", typeof(ForPropertyGrid))]
        [ReadOnly(false)]
        public string PrgPath { get; set; } = null;


        /// <summary>
        /// Edited in the grid with DBConCollectionEditor and kept in settings as a single JSON
        /// string.
        /// </summary>
        [LocalizedDescription("ParamProp_DBConParameters_Desc", typeof(ForPropertyGrid))]
        [LocalizedCategory("ParamCat_ClientApp", typeof(ForPropertyGrid))]
        [LocalizedDisplayName("ParamProp_DBConParameters", typeof(ForPropertyGrid))]
        [ReadOnly(false)]
        [Editor(typeof(DBConCollectionEditor), typeof(UITypeEditor))]
        public List<ZenviVoBDConnectParameters> DBConParameters { get; set; } = new List<ZenviVoBDConnectParameters>();

        [LocalizedDescription("ParamProp_IsExcelAutoCalculation_Desc", typeof(ForPropertyGrid))]
        [LocalizedCategory("ParamCat_ClientApp", typeof(ForPropertyGrid))]
        [LocalizedDisplayName("ParamProp_IsExcelAutoCalculation", typeof(ForPropertyGrid))]
        [ReadOnly(false)]
        public bool IsExcelAutoCalculation { get; set; } = true;

        [LocalizedDescription("ParamProp_IsOperLog_Desc", typeof(ForPropertyGrid))]
        [LocalizedCategory("ParamCat_Logs", typeof(ForPropertyGrid))]
        [LocalizedDisplayName("ParamProp_IsOperLog", typeof(ForPropertyGrid))]
        [ReadOnly(false)]
        public bool IsOperLog { get; set; } = false;

        [LocalizedDescription("ParamProp_IsOperErrorLog_Desc", typeof(ForPropertyGrid))]
        [LocalizedCategory("ParamCat_Logs", typeof(ForPropertyGrid))]
        [LocalizedDisplayName("ParamProp_IsOperErrorLog", typeof(ForPropertyGrid))]
        [ReadOnly(false)]
        public bool IsOperErrorLog { get; set; } = false;

        [LocalizedDescription("ParamProp_IstaskErrorLog_Desc", typeof(ForPropertyGrid))]
        [LocalizedCategory("ParamCat_Logs", typeof(ForPropertyGrid))]
        [LocalizedDisplayName("ParamProp_IstaskErrorLog", typeof(ForPropertyGrid))]
        [ReadOnly(false)]
        public bool IstaskErrorLog { get; set; } = false;


        /// <summary>
        /// Load and save both keep this path without a trailing backslash; LogFolderPathEditor
        /// supplies the picker.
        /// </summary>
        [LocalizedDescription("ParamProp_PathLog_Desc", typeof(ForPropertyGrid))]
        [LocalizedCategory("ParamCat_Logs", typeof(ForPropertyGrid))]
        [LocalizedDisplayName("ParamProp_PathLog", typeof(ForPropertyGrid))]
        [ReadOnly(false)]
        [Editor(typeof(LogFolderPathEditor), typeof(UITypeEditor))]
        public string PathLog { get; set; } = null;


        /// <summary>
        /// This gate decides whether ZenviVoParametersSave writes anything. It is a field, not a
        /// property, so the grid never shows it.
        /// </summary>
        [Browsable(false)]
        public bool IsUpd = false;

        [LocalizedDescription("ParamProp_IsExcelDna_Desc", typeof(ForPropertyGrid))]
        [LocalizedCategory("ParamCat_ClientApp", typeof(ForPropertyGrid))]
        [LocalizedDisplayName("ParamProp_IsExcelDna", typeof(ForPropertyGrid))]
        [ReadOnly(false)]
        public bool IsExcelDna { get; set; } = false;

        /// <summary>
        /// Holds the engine name as a string and defaults to the Access value's name. The
        /// RepositoryDBType converter shares the property's name but is a separate type.
        /// </summary>
        [LocalizedDescription("ParamProp_ReposDB_Desc", typeof(ForPropertyGrid))]
        [LocalizedCategory("ParamCat_ClientApp", typeof(ForPropertyGrid))]
        [LocalizedDisplayName("ParamProp_ReposDB", typeof(ForPropertyGrid))]
        [TypeConverter(typeof(RepositoryDBType))]
        [ReadOnly(false)]
        public string RepositoryDBType { get; set; } = Convert.ToString(ZenviVoDbEngine.Access);

        /// <summary>
        /// Saved inside the AI JSON through SaveAIParameters rather than as a setting of its own.
        /// </summary>
        [LocalizedDescription("ParamProp_IsAI_Desc", typeof(ForPropertyGrid))]
        [LocalizedCategory("ParamCat_AI", typeof(ForPropertyGrid))]
        [LocalizedDisplayName("ParamProp_IsAI", typeof(ForPropertyGrid))]
        [ReadOnly(false)]
        public bool IsAI { get; set; } = false;

        /// <summary>
        /// Only this class assigns it, when the AI JSON is loaded or saved; it stays null while
        /// nothing usable is stored.
        /// </summary>
        [Browsable(false)]
        public AIParametersData AIParameters { get; private set; } = null;

        /// <summary>
        /// Picked in the grid through RepositoryFilePathEditor and saved as a setting under the
        /// same name.
        /// </summary>
        [Browsable(true)]
        [LocalizedDescription("ParamProp_RepositoryFile_Desc", typeof(ForPropertyGrid))]
        [LocalizedCategory("ParamCat_ClientApp", typeof(ForPropertyGrid))]
        [LocalizedDisplayName("ParamProp_RepositoryFile", typeof(ForPropertyGrid))]
        [Editor(typeof(RepositoryFilePathEditor), typeof(UITypeEditor))]
        public string RepositoryFile { get; set; } = null;

        /// <summary>
        /// Picked through CalculationModulesFolderEditor and saved as a setting under the same
        /// name.
        /// </summary>
        [Browsable(true)]
        [LocalizedDescription("ParamProp_PathSpreadsheets_Desc", typeof(ForPropertyGrid))]
        [LocalizedCategory("ParamCat_ClientApp", typeof(ForPropertyGrid))]
        [LocalizedDisplayName("ParamProp_PathSpreadsheets", typeof(ForPropertyGrid))]
        [Editor(typeof(CalculationModulesFolderEditor), typeof(UITypeEditor))]
        public string PathSpreadsheets { get; set; } = null;



    }

    /// <summary>
    /// Opens a modal file dialog for the repository path. CheckFileExists is off, so the name of a
    /// file that does not exist yet can be entered.
    /// </summary>
    public sealed class RepositoryFilePathEditor : UITypeEditor
    {
        public override UITypeEditorEditStyle GetEditStyle(System.ComponentModel.ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }

        public override object EditValue(System.ComponentModel.ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            using (var dlg = new OpenFileDialog())
            {
                dlg.Title = "Выбор файла репозитория";
                // The first entry, which the dialog selects by default, lists the Access and
                // SQLite extensions together.
                dlg.Filter = "Файлы репозитория (*.accdb;*.mdb;*.db;*.db3;*.sqlite;*.sqlite3)|*.accdb;*.mdb;*.db;*.db3;*.sqlite;*.sqlite3"
                    + "|Access (*.accdb;*.mdb)|*.accdb;*.mdb"
                    + "|SQLite (*.db;*.db3;*.sqlite;*.sqlite3)|*.db;*.db3;*.sqlite;*.sqlite3"
                    + "|Все файлы (*.*)|*.*";
                dlg.CheckFileExists = false;
                dlg.RestoreDirectory = true;

                // A non-blank current value seeds the file name and, if its folder exists, the
                // starting folder. An ArgumentException from the Path calls is caught, and the
                // dialog then opens without that folder.
                if (value is string current && !string.IsNullOrWhiteSpace(current))
                {
                    try
                    {
                        dlg.FileName = Path.GetFileName(current);
                        string directory = Path.GetDirectoryName(current);
                        if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory))
                            dlg.InitialDirectory = directory;
                    }
                    catch (ArgumentException)
                    {
                    }
                }

                DialogResult result = dlg.ShowDialog();
                // Cancel returns the original value, so the grid leaves the property unchanged.
                return result == DialogResult.OK ? dlg.FileName : value;
            }
        }
    }

    /// <summary>
    /// Opens a modal folder dialog for the spreadsheet path, and starts in the current value only
    /// when that folder exists.
    /// </summary>
    public sealed class CalculationModulesFolderEditor : UITypeEditor
    {
        public override UITypeEditorEditStyle GetEditStyle(System.ComponentModel.ITypeDescriptorContext context)
            => UITypeEditorEditStyle.Modal;

        public override object EditValue(System.ComponentModel.ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = "Выбор папки расчётных модулей";
                dlg.ShowNewFolderButton = true;
                if (value is string current && !string.IsNullOrWhiteSpace(current) && System.IO.Directory.Exists(current))
                    dlg.SelectedPath = current;

                var result = dlg.ShowDialog();
                // On OK the chosen folder is returned; otherwise the original value comes back
                // unchanged.
                return result == DialogResult.OK ? dlg.SelectedPath : value;
            }
        }
    }

    /// <summary>
    /// Follows the same folder-picking flow for the log folder. The chosen path is not trimmed
    /// here; ZenviVoParametersSave removes a trailing backslash.
    /// </summary>
    public sealed class LogFolderPathEditor : UITypeEditor
    {
        public override UITypeEditorEditStyle GetEditStyle(System.ComponentModel.ITypeDescriptorContext context)
            => UITypeEditorEditStyle.Modal;

        public override object EditValue(System.ComponentModel.ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = "Выберите папку для журналов АЭТ";
                dlg.ShowNewFolderButton = true;
                if (value is string current && !string.IsNullOrWhiteSpace(current) && System.IO.Directory.Exists(current))
                    dlg.SelectedPath = current;

                return dlg.ShowDialog() == DialogResult.OK ? dlg.SelectedPath : value;
            }
        }
    }
}
