/*
 * Lets the user edit a copy of the workplace parameters (ZenviVoParameters) in a WinForms dialog
 * and writes the copy back only on save. Wizard mode walks through the first two sections, and the
 * extended mode lets the user pick any of the five sections from a list. For each page, a
 * PropertyGrid shows a ParameterView that exposes only that section's properties of the working
 * copy, and an LLM profile editor replaces the grid on the AI page when AI is on. On save, JSON
 * snapshots of the section properties and the stored AI settings are compared with those taken at
 * open. Only when they differ are the values copied into the source instance and the add-in's
 * client parameters, after which the connections are refreshed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElveBex.AI;
using ElveBex.DraroTro;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElveBex.ZenviVoSetup
{
    public class ZenviVoParametersSetup : Form
    {
        /// <summary>
        /// The index of each entry is the page number, so the wizard's two steps use the first two
        /// entries. Property names must match ZenviVoParameters properties; a name with no such
        /// property is skipped by CaptureParameterState and filtered out by ParameterView.
        /// </summary>
        private readonly Section[] sections = {
            new Section("Рабочее место",
                "Выберите роль и язык пользователя, тип БД и файл репозитория. Папка расчётных модулей необязательна.",
                "SectionImage_Workplace",
                "Role", "Language",
                "RepositoryDBType", "RepositoryFile", "PathSpreadsheets",
                "IsExcelAutoCalculation", "IsExcelDna"),
            new Section("Искусственный интеллект",
                "Укажите, используется ли ИИ. При включении настройте профили LLM, выберите текущую модель и проверьте её доступность.",
                "SectionImage_AI",
                "IsAI"),
            new Section("Подключение к внешним источникам",
                "Настройте подключения к внешним базам данных и веб-сервисам, если они используются.",
                "SectionImage_ExternalSources",
                "DBConParameters", "WebSrvc"),
            new Section("Python",
                "Параметры локального Python и подключения к внешнему Python-сервису.",
                "SectionImage_Python",
                "Python", "PrgPath", "baseUrlPython",
                "IsReqUsrNmPsswPy", "UsrNameDefPy"),
            new Section("Журналы",
                "Включение отдельных журналов и выбор папки для их хранения.",
                "SectionImage_Logs",
                "IsOperLog", "IsOperErrorLog", "IstaskErrorLog", "PathLog")
        };
        /// <summary>
        /// Its length (2) sets the wizard's step count and is used in ShowPage, next_Click and the
        /// progress text; the titles match sections[0] and sections[1].
        /// </summary>
        private readonly string[] wizardTitles = { "Рабочее место", "Искусственный интеллект" };

        /// <summary>
        /// The instance passed in, or the add-in's ClntParameters; it is left untouched until a
        /// save finds real changes.
        /// </summary>
        private ZenviVoParameters source;
        /// <summary>
        /// The copy bound to the grid; every edit lands here first.
        /// </summary>
        private ZenviVoParameters working;
        private bool wizardMode;
        private int page;
        /// <summary>
        /// Snapshot of source taken at open, compared against working before saving and against the
        /// saved copy afterwards.
        /// </summary>
        private JToken initialParameterState;
        private JToken initialAIState;
        /// <summary>
        /// Set once the LLM profile store has been loaded into llmEditor, so the load runs at most
        /// once per form.
        /// </summary>
        private bool llmEditorLoaded;
        /// <summary>
        /// The designer's picture; UpdateStepPicture disposes replaced images, but never this one.
        /// </summary>
        private Image originalSectionPicture;
        /// <summary>
        /// True while ShowPage repopulates the navigation list, so the SelectedIndexChanged handler
        /// ignores the selection it sets.
        /// </summary>
        private bool changingPage;
        /// <summary>
        /// True while SaveAndCloseAsync runs, which blocks a second save and mode toggling until
        /// validation and saving finish.
        /// </summary>
        private bool validating;

        private IContainer components = null;
        private TableLayoutPanel mainLayout;
        private Panel navigationPanel;
        private ListBox navigation;
        private Label navigationCaption;
        private Panel contentPanel;
        private TableLayoutPanel contentLayout;
        private PictureBox setupPicture;
        private TableLayoutPanel editorLayout;
        private LLMSetupSubForm llmEditor;
        private Label progress;
        private Label header;
        private PropertyGrid propertyGrid;
        private Label helpTitle;
        private RichTextBox help;
        private FlowLayoutPanel footer;
        private Button cancel;
        private Button save;
        private Button next;
        private Button previous;
        private Button toggleMode;

        /// <summary>
        /// Set by SaveAndCloseAsync: false when nothing was edited, and true only if the saved
        /// values or the stored AI settings differ from their snapshots at open.
        /// </summary>
        public bool ParametersChanged { get; private set; }

        /// <summary>
        /// Text shown for a section, the resource key of its picture, and the property names the
        /// grid shows for it.
        /// </summary>
        private sealed class Section
        {
            public string Title;
            public string Introduction;
            public string ImageResourceKey;
            public string[] Properties;

            public Section(string title, string introduction, string imageResourceKey, params string[] properties)
            {
                Title = title;
                Introduction = introduction;
                ImageResourceKey = imageResourceKey;
                Properties = properties;
            }
        }

        /// <summary>
        /// Reads resources of this form's type; UpdateStepPicture looks up each section's
        /// ImageResourceKey here.
        /// </summary>
        private static readonly System.ComponentModel.ComponentResourceManager SectionPictureResources =
            new System.ComponentModel.ComponentResourceManager(typeof(ZenviVoParametersSetup));

        public enum SetupRegim { Common, Wizard }

        /// <summary>
        /// Passing null makes the main constructor fall back to Globals.ThisAddIn.ClntParameters.
        /// </summary>
        public ZenviVoParametersSetup() : this(null)
        {
        }


        /// <summary>
        /// Wraps a descriptor with Browsable set to yes, so the grid lists it whatever the
        /// underlying attribute says, and supplies a Russian display name and path editors.
        /// </summary>
        private sealed class VisibleParameterDescriptor : PropertyDescriptor
        {
            private readonly PropertyDescriptor inner;

            public VisibleParameterDescriptor(PropertyDescriptor inner)
                : base(inner, new Attribute[] { BrowsableAttribute.Yes })
            {
                this.inner = inner;
            }

            public override Type ComponentType { get { return inner.ComponentType; } }
            public override bool IsReadOnly { get { return inner.IsReadOnly; } }
            public override Type PropertyType { get { return inner.PropertyType; } }
            public override bool CanResetValue(object component) { return inner.CanResetValue(component); }
            public override object GetValue(object component) { return inner.GetValue(component); }
            public override void ResetValue(object component) { inner.ResetValue(component); }
            public override void SetValue(object component, object value) { inner.SetValue(component, value); }
            public override bool ShouldSerializeValue(object component) { return inner.ShouldSerializeValue(component); }
            /// <summary>
            /// Only requests for a UITypeEditor are redirected, to a file editor for RepositoryFile
            /// and a folder editor for PathSpreadsheets; every other request goes to the wrapped
            /// descriptor.
            /// </summary>
            public override object GetEditor(Type editorBaseType)
            {
                if (editorBaseType == typeof(System.Drawing.Design.UITypeEditor))
                {
                    if (inner.Name == "RepositoryFile") return new RepositoryFilePathEditor();
                    if (inner.Name == "PathSpreadsheets") return new CalculationModulesFolderEditor();
                }
                return inner.GetEditor(editorBaseType);
            }
            /// <summary>
            /// Any name other than RepositoryFile gets the calculation-modules label, which works
            /// because ParameterView wraps only these two properties.
            /// </summary>
            public override string DisplayName { get { return inner.Name == "RepositoryFile" ? "Путь и имя файла репозитория" : "Путь к расчётным модулям"; } }
        }

        /// <summary>
        /// Shows only the named properties of one ZenviVoParameters. GetPropertyOwner returns that
        /// object, so grid edits land directly in it.
        /// </summary>
        private sealed class ParameterView : ICustomTypeDescriptor
        {
            private readonly ZenviVoParameters parameters;
            private readonly HashSet<string> allowed;
            public ParameterView(ZenviVoParameters parameters, IEnumerable<string> names) { this.parameters = parameters; allowed = new HashSet<string>(names); }
            public AttributeCollection GetAttributes() { return TypeDescriptor.GetAttributes(parameters); }
            public string GetClassName() { return TypeDescriptor.GetClassName(parameters); }
            public string GetComponentName() { return TypeDescriptor.GetComponentName(parameters); }
            public TypeConverter GetConverter() { return TypeDescriptor.GetConverter(parameters); }
            public EventDescriptor GetDefaultEvent() { return TypeDescriptor.GetDefaultEvent(parameters); }
            public PropertyDescriptor GetDefaultProperty() { return null; }
            public object GetEditor(Type editorBaseType) { return TypeDescriptor.GetEditor(parameters, editorBaseType); }
            public EventDescriptorCollection GetEvents() { return TypeDescriptor.GetEvents(parameters); }
            public EventDescriptorCollection GetEvents(Attribute[] attributes) { return TypeDescriptor.GetEvents(parameters, attributes); }
            public PropertyDescriptorCollection GetProperties() { return GetProperties(new Attribute[0]); }
            public PropertyDescriptorCollection GetProperties(Attribute[] attributes)
            {
                // The attribute argument is not applied; the allowed names alone decide what is
                // listed, in the order TypeDescriptor returns them rather than the section's
                // order. A name in the set that the type lacks just yields nothing.
                var properties = TypeDescriptor.GetProperties(parameters).Cast<PropertyDescriptor>().Where(p => allowed.Contains(p.Name)).ToArray();
                return new PropertyDescriptorCollection(properties.Select(p => (p.Name == "RepositoryFile" || p.Name == "PathSpreadsheets") ? new VisibleParameterDescriptor(p) : p).ToArray(), true);
            }
            public object GetPropertyOwner(PropertyDescriptor pd) { return parameters; }
        }

        public ZenviVoParametersSetup(ZenviVoParameters parameters)
        {
            InitializeComponent();
            originalSectionPicture = setupPicture.Image;
            // The header is moved out of its layout row and onto the picture, so on ordinary pages
            // the title overlays the section image; ConfigureLLMEditor moves it back into row 2
            // for the LLM page.
            contentLayout.Controls.Remove(header);
            setupPicture.Controls.Add(header);
            header.Dock = DockStyle.Top;
            header.BackColor = Color.Transparent;
            header.Padding = new Padding(14, 0, 0, 0);

            // In the designer, the method returns here, leaving source and working null;
            // ConfigureLLMEditor, UpdateHelp and RegimtSet check working before using it.
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime || IsDesignerHosted()) return;

            source = parameters ?? Globals.ThisAddIn.ClntParameters;
            // There is nothing to edit without parameters, so opening the form fails outright.
            if (source == null) throw new InvalidOperationException("Параметры рабочего места ещё не инициализированы.");
            working = CopyParameters(source);
            // A blank role becomes "Modeller", and any other role is normalized. Because
            // initialParameterState is taken from source, a role filled in or normalized here
            // counts as an edit when saving.
            working.Role = string.IsNullOrWhiteSpace(working.Role) ? "Modeller" : ZenviVoParameters.NormalizeRoleCode(working.Role);
            initialParameterState = CaptureParameterState(source);
            // The AI settings are snapshotted separately because the LLM editor stores them
            // outside ZenviVoParameters.
            initialAIState = CaptureAIParameters();
            // Единственная форма настройки всегда открывается в режиме мастера;
            // пользователь может переключить её на расширенный вид кнопкой.
            wizardMode = true;
            page = 0;
            ShowPage();
        }

        /// <summary>
        /// Switches mode and returns to the first page. Before the handle exists in a designer host
        /// nothing is drawn, and without working (the design-time constructor path) ShowPage is
        /// skipped.
        /// </summary>
        public void RegimtSet(SetupRegim regim)
        {
            wizardMode = regim == SetupRegim.Wizard;
            page = 0;
            if (!IsHandleCreated &&
                (LicenseManager.UsageMode == LicenseUsageMode.Designtime || IsDesignerHosted()))
            {
                return;
            }

            if (working != null) ShowPage();
        }

        /// <summary>
        /// Builds a fresh instance so the grid never edits the caller's object. IsUpd starts false,
        /// and only the copy that SaveAndCloseAsync actually saves gets it set to true.
        /// </summary>
        private static ZenviVoParameters CopyParameters(ZenviVoParameters original)
        {
            var copy = new ZenviVoParameters();
            CopyEditableValues(original, copy);
            copy.IsUpd = false;
            return copy;
        }

        private static void CopyEditableValues(ZenviVoParameters from, ZenviVoParameters to)
        {
            foreach (PropertyDescriptor property in TypeDescriptor.GetProperties(typeof(ZenviVoParameters)))
            {
                // Read-only properties cannot be set. AIParameters is left out because AI settings
                // are persisted by the LLM editor and reloaded with ReloadAIParameters.
                if (property.IsReadOnly || property.Name == "AIParameters") continue;
                object value = property.GetValue(from);
                // DBConParameters goes through a JSON round trip, so the target gets its own list
                // rebuilt from serialized values; the other values are passed to the setter as
                // they are.
                if (property.Name == "DBConParameters" && value != null)
                    value = JsonConvert.DeserializeObject<List<ZenviVoBDConnectParameters>>(
                        JsonConvert.SerializeObject(value));
                property.SetValue(to, value);
            }
        }

        private JToken CaptureParameterState(ZenviVoParameters parameters)
        {
            var state = new JObject();
            var properties = TypeDescriptor.GetProperties(typeof(ZenviVoParameters));
            // Only section properties take part, each once even if listed in two sections; edits
            // to any other property of ZenviVoParameters never count as a change.
            foreach (string name in sections.SelectMany(section => section.Properties).Distinct())
            {
                PropertyDescriptor property = properties[name];
                if (property == null) continue;
                object value = property.GetValue(parameters);
                // Language is reduced to its ObjCode, so two language objects with the same code
                // compare equal even if their other fields differ.
                if (name == "Language")
                {
                    var language = value as ZenviVoObject;
                    value = language == null ? null : language.ObjCode;
                }
                // Nulls become JSON null, so DeepEquals can tell "null" from a missing or empty
                // value.
                state[name] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
            }
            return state;
        }

        /// <summary>
        /// Snapshot of the stored AI settings, which the LLM editor writes outside
        /// ZenviVoParameters. Empty means null. Text that does not parse is kept as a raw string,
        /// so a later change to it still compares unequal.
        /// </summary>
        private static JToken CaptureAIParameters()
        {
            string json = Properties.Settings.Default.AIParameters;
            if (string.IsNullOrWhiteSpace(json)) return JValue.CreateNull();
            try { return JToken.Parse(json); } catch (JsonException) { return new JValue(json); }
        }

        private static bool IsDesignerHosted()
        {
            // Treats any process whose name contains "devenv", in any letter case, as the Visual
            // Studio designer.
            return System.Diagnostics.Process.GetCurrentProcess().ProcessName
                .IndexOf("devenv", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private async void navigation_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Skipped in wizard mode (where the list is disabled), while ShowPage refills the
            // list, when nothing is selected, or when the selected page is already shown.
            if (changingPage || wizardMode || navigation.SelectedIndex < 0) return;
            if (navigation.SelectedIndex == page) return;
            int destination = navigation.SelectedIndex;
            changingPage = true;
            try
            {
                // В расширенном списке все страницы равноправны.
                page = destination;
                ShowPage();
            }
            finally { changingPage = false; }
        }

        /// <summary>
        /// An edit can switch IsAI, which decides whether the LLM editor is shown, and a role
        /// change moves the "selected" marker in the role help.
        /// </summary>
        private void propertyGrid_PropertyValueChanged(object sender, PropertyValueChangedEventArgs e)
        {
            ConfigureLLMEditor();
            UpdateHelp();
        }

        private void propertyGrid_SelectedGridItemChanged(object sender,
                                                          SelectedGridItemChangedEventArgs e)
        {
            UpdateHelp();
        }

        private void cancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private async void save_Click(object sender, EventArgs e) { await SaveAndCloseAsync(); }

        private async void next_Click(object sender, EventArgs e)
        {
            // Advances only within the wizard and only if the current step passes validation; on
            // the last step, saving is done with the save button instead.
            if (wizardMode && page < wizardTitles.Length - 1)
            {
                if (!await ValidateSectionAsync(page)) return;
                page++;
                ShowPage();
            }
        }

        private void previous_Click(object sender, EventArgs e)
        {
            if (wizardMode && page > 0)
            {
                page--;
                ShowPage();
            }
        }

        /// <summary>
        /// Ignored while a save is running, so the page layout cannot change under an awaited
        /// validation; each toggle restarts at page 0.
        /// </summary>
        private async void toggleMode_Click(object sender, EventArgs e)
        {
            if (validating) return;
            wizardMode = !wizardMode;
            page = 0;
            ShowPage();
        }

        private void ShowPage()
        {
            // The flag stops the SelectedIndex assignment below from re-entering
            // navigation_SelectedIndexChanged.
            changingPage = true;
            navigation.Items.Clear();
            // The wizard lists its 2 step titles, and the extended mode lists all 5 section
            // titles.
            navigation.Items.AddRange((wizardMode ? wizardTitles : sections.Select(x => x.Title).ToArray()).Cast<object>().ToArray());
            // Clamps page to the list, e.g. page 4 with the wizard's 2 items becomes 1.
            if (page < 0) page = 0;
            if (page >= navigation.Items.Count) page = navigation.Items.Count - 1;
            if (page >= 0) navigation.SelectedIndex = page;
            navigation.Enabled = !wizardMode;
            UpdateStepPicture();
            ConfigureLLMEditor();
            toggleMode.Text = wizardMode ? "Расширенная настройка" : "Мастер настройки";
            previous.Visible = wizardMode;
            next.Visible = wizardMode && page < wizardTitles.Length - 1;
            previous.Enabled = page > 0;
            save.Text = wizardMode && page == wizardTitles.Length - 1 ? "Завершить и сохранить" : "Сохранить";
            progress.Text = wizardMode ? $"Шаг {page + 1} из {wizardTitles.Length}" : "Общий режим расширенной настройки";
            // The page index doubles as the section index, so wizard step 1 shows the AI section
            // just as the extended page 1 does.
            var section = sections[page];
            header.Text = section.Title;
            // The Excel flags stay out of the wizard's first step and appear only in the extended
            // mode.
            string[] visibleProperties = wizardMode && page == 0
                ? section.Properties.Where(name => name != "IsExcelAutoCalculation" && name != "IsExcelDna").ToArray()
                : section.Properties;
            propertyGrid.SelectedObject = new ParameterView(working, visibleProperties);
            UpdateHelp();
            changingPage = false;
        }

        private string BuildSummary()
        {
            var text = new System.Text.StringBuilder();
            text.AppendLine("СВОДКА НАСТРОЙКИ РАБОЧЕГО МЕСТА");
            text.AppendLine();
            text.AppendLine("Роль: " + GetRoleDisplayName(working.Role));
            text.AppendLine("Язык: " + (working.Language == null ? "не указан" : working.Language.ObjName));
            text.AppendLine("Тип репозитория: " + (working.RepositoryDBType ?? "не указан"));
            text.AppendLine("Подключений к БД: " + (working.DBConParameters == null ? 0 : working.DBConParameters.Count));
            text.AppendLine("Web-сервис: " + (string.IsNullOrWhiteSpace(working.WebSrvc) ? "не указан" : working.WebSrvc));
            text.AppendLine("ИИ: " + (working.IsAI ? "включён" : "выключен"));
            text.AppendLine("Excel-DNA: " + (working.IsExcelDna ? "включён" : "выключен"));
            text.AppendLine("Python: " + (string.IsNullOrWhiteSpace(working.Python) ? "не указан" : working.Python));
            text.AppendLine("Сервис Python: " + (string.IsNullOrWhiteSpace(working.baseUrlPython) ? "не указан" : working.baseUrlPython));
            text.AppendLine();
            text.AppendLine("Проверьте заполнение обязательных параметров. После нажатия «Завершить и сохранить» изменения будут записаны в настройки приложения.");
            text.AppendLine("Профили LLM и база знаний настраиваются в разделе «Искусственный интеллект».");
            return text.ToString();
        }

        private void UpdateHelp()
        {
            if (working == null || sections.Length == 0) return;
            // The section is picked by page, clamped to the sections range so an out-of-range page
            // cannot throw here.
            var section = sections[Math.Max(0, Math.Min(page, sections.Length - 1))];
            var item = propertyGrid.SelectedGridItem;
            // With no property selected, the help shows the section introduction, plus the list of
            // required fields on the first wizard step.
            if (item == null || item.PropertyDescriptor == null)
            {
                string first = section.Introduction;
                if (wizardMode && page == 0)
                    first += "\n\nДля продолжения мастера обязательны роль, язык, тип БД и файл репозитория.";
                help.Text = first + "\n\nВыберите параметр выше, чтобы увидеть способы настройки и варианты выбора.";
                return;
            }

            PropertyDescriptor descriptor = item.PropertyDescriptor;
            string text = GetParameterHelp(descriptor.Name);
            if (wizardMode && IsWizardRequiredWorkplaceField(descriptor.Name))
                text += "\n\nОбязательный параметр для завершения мастера.";
            help.Text = descriptor.DisplayName + "\n\n" + text;

            // Выделяем подробное описание выбранной роли.
            if (descriptor.Name == "Role" && !string.IsNullOrWhiteSpace(working.Role))
            {
                // This is the exact marker FormatRoleHelp puts before the role matching
                // working.Role; a role outside the three described ones yields no match and no
                // highlight.
                string currentRoleHeader = "▶ " + GetRoleDisplayName(working.Role) + " (выбрано)";
                int roleHeaderStart = help.Text.IndexOf(currentRoleHeader, StringComparison.OrdinalIgnoreCase);
                if (roleHeaderStart >= 0)
                {
                    help.SelectionStart = roleHeaderStart;
                    help.SelectionLength = currentRoleHeader.Length;
                    help.SelectionBackColor = Color.FromArgb(231, 236, 248);
                    help.SelectionColor = Color.FromArgb(37, 51, 89);
                }
            }

            // Clears the selection and scrolls back to the top, so the highlight stays colored but
            // the text is not left selected.
            help.SelectionStart = 0;
            help.SelectionLength = 0;
            help.ScrollToCaret();
        }

        /// <summary>
        /// These are the fields ValidateWorkplace checks, which also requires the language to have
        /// a non-blank ObjCode.
        /// </summary>
        private static bool IsWizardRequiredWorkplaceField(string propertyName)
        {
            return propertyName == "Role" || propertyName == "Language" ||
                propertyName == "RepositoryDBType" || propertyName == "RepositoryFile";
        }

        /// <summary>
        /// Returns fixed text per property name, and unknown names get the generic default. Role
        /// text is built per call so the current role is marked, the Language text lists the
        /// distinct non-empty names from ZENVIVOFixesValues.Languages, and IsAI adds a wizard-only
        /// note.
        /// </summary>
        private string GetParameterHelp(string propertyName)
        {
            switch (propertyName)
            {
                case "Role":
                    return "Определяет доступные функции рабочего места. Выберите роль из раскрывающегося списка. По умолчанию — «Разработчик».\n\n" +
                        FormatRoleHelp("Modeller", "Разрабатывает и изменяет модели АЭТ: определяет структуру, показатели, справочники, расчётные зависимости и другие параметры модели. Может использовать ИИ-помощника для проектирования и выполнения операций моделирования.") + "\n\n" +
                        FormatRoleHelp("SuperUser", "Организует эксплуатацию разработанных моделей. Формирует и обновляет расчётные модули Excel, управляет их подготовкой к работе и запускает создание или обновление хранилища результатов.") + "\n\n" +
                        FormatRoleHelp("User", "Работает с готовыми расчётными модулями Excel. Вводит и загружает исходные данные, выполняет расчёты, формирует сценарии и анализирует результаты, не изменяя структуру модели АЭТ.");
                case "Language":
                    string languages = string.Join(", ", ZENVIVOFixesValues.Languages.Where(x => x != null && !string.IsNullOrWhiteSpace(x.ObjName)).Select(x => x.ObjName).Distinct().ToArray());
                    return "Язык интерфейса АЭТ. Выберите подходящий язык из раскрывающегося списка." +
                        (languages.Length > 0 ? " Доступные варианты: " + languages + "." : "") +
                        " После изменения может потребоваться перезапуск Excel и надстройки.";
                case "RepositoryDBType":
                    return "Тип базы данных репозитория моделей АЭТ. Доступные типы в текущем загрузчике: Access и SQLite. Выберите тип используемой БД из списка; по умолчанию — Access.";
                case "RepositoryFile":
                    return "Файл, в котором хранится репозиторий моделей АЭТ. Укажите полный путь и имя файла. Чтобы выбрать файл, нажмите многоточие «…» справа от значения. Тип файла должен соответствовать выбранному типу БД.";
                case "PathSpreadsheets":
                    return "Папка для размещения расчётных модулей, созданных на основе моделей АЭТ. Выберите папку с помощью многоточия «…». Заполнение необязательно.";
                case "IsExcelAutoCalculation":
                    return "Управляет автоматическим пересчётом формул Excel. Включите для автоматического пересчёта или отключите, если пересчёт должен выполняться вручную.";
                case "IsExcelDna":
                    return "Включает использование Excel-DNA в конфигурации АЭТ. Изменяйте значение в соответствии с установленными компонентами.";
                case "IsAI":
                    return "Включает использование ИИ-помощника в АЭТ. При включённом параметре ниже доступны профили языковых моделей (LLM): добавьте хотя бы одну модель, выберите текущую и укажите файл базы знаний." +
                        (wizardMode ? "\n\nДля завершения мастера выбранная LLM должна ответить на проверочный запрос." : "");
                case "DBConParameters":
                    return "Список подключений к внешним базам данных для загрузки и обмена данными. Нажмите «…», чтобы добавить, изменить или удалить подключение. Если внешние базы не используются, список может быть пустым. Это не настройка файла репозитория АЭТ.";
                case "WebSrvc":
                    return "Адрес внешнего веб-сервиса, к которому обращается АЭТ. Укажите адрес, если ваша конфигурация использует такой сервис; иначе оставьте поле пустым.";
                case "Python":
                    return "Имя или путь к исполняемому файлу Python. Используется для локального запуска Python. Если исполняемый файл доступен через системную переменную PATH, можно указать его имя.";
                case "PrgPath":
                    return "Папка, содержащая программы и скрипты Python, используемые АЭТ. Укажите путь к папке при работе с локальными программами Python.";
                case "baseUrlPython":
                    return "Базовый адрес Python-сервиса, выполняющего программы Python. Заполняется только при использовании внешнего Python-сервиса.";
                case "IsReqUsrNmPsswPy":
                    return "Включите этот параметр, если внешний Python-сервис требует имя пользователя и пароль для подключения. Если авторизация не требуется, оставьте параметр выключенным.";
                case "UsrNameDefPy":
                    return "Имя пользователя по умолчанию для подключения к Python-сервису. Заполняйте, если сервис требует авторизацию. Пароль в этом поле не указывается.";
                case "IsOperLog":
                    return "Включает запись выполняемых операций АЭТ в журнал. Используйте для контроля работы и анализа последовательности действий.";
                case "IsOperErrorLog":
                    return "Включает запись ошибок, возникающих при выполнении операций АЭТ. Рекомендуется для диагностики проблем.";
                case "IstaskErrorLog":
                    return "Включает запись ошибок при выполнении заданий, в том числе автоматизированных загрузок и расчётов.";
                case "PathLog":
                    return "Папка для хранения файлов журналов АЭТ. Укажите папку, доступную для записи, или выберите её с помощью многоточия «…». Если путь не задан, используется каталог приложения по умолчанию.";
                default:
                    return "Укажите значение в соответствии с вашей конфигурацией АЭТ.";
            }
        }

        /// <summary>
        /// Looks up the role by ObjCode, ignoring case. When the role is not found, the code itself
        /// is returned, or "не указана" when the code is null.
        /// </summary>
        private static string GetRoleDisplayName(string roleCode)
        {
            ZenviVoObject role = ZENVIVOFixesValues.Roles.FirstOrDefault(r =>
                r != null && string.Equals(r.ObjCode, roleCode, StringComparison.OrdinalIgnoreCase));
            return role == null ? (roleCode ?? "не указана") : role.ObjName;
        }

        private string FormatRoleHelp(string roleCode, string description)
        {
            // The comparison ignores case, so a working.Role of "modeller" with roleCode
            // "Modeller" gives "▶ <name> (выбрано) — …", while the other roles get "• <name> — …".
            bool selected = string.Equals(working.Role, roleCode, StringComparison.OrdinalIgnoreCase);
            return (selected ? "▶ " : "• ") + GetRoleDisplayName(roleCode) + (selected ? " (выбрано)" : "") + " — " + description;
        }

        private async System.Threading.Tasks.Task SaveAndCloseAsync()
        {
            // Re-entry guard: a second click while validation is awaited returns at once, and the
            // button is disabled until the finally block runs.
            if (validating) return;
            validating = true;
            save.Enabled = false;
            try
            {
                // Only the wizard enforces required fields and the LLM check; the extended mode
                // saves whatever is entered.
                if (wizardMode)
                {
                    if (!ValidateWorkplace()) return;
                    if (!await ValidateAIAsync())
                    {
                        // ValidateAIAsync can fail only with AI on, so the user is taken to the AI
                        // step to fix it.
                        if (working.IsAI && page != 1) { page = 1; ShowPage(); }
                        return;
                    }
                }

                // Сравниваем параметры сравнением JSON-снимков, а не ссылок объекта.
                bool parametersEdited = !JToken.DeepEquals(
                    initialParameterState,
                    CaptureParameterState(working));
                // LLM edits count only when AI is on and the editor was actually loaded; otherwise
                // llmEditor has no store to report on.
                bool llmEdited = working.IsAI && llmEditorLoaded && llmEditor.HasPendingChanges();
                // With nothing edited, the dialog closes with OK but ParametersChanged is false
                // and nothing is written.
                if (!parametersEdited && !llmEdited)
                {
                    ParametersChanged = false;
                    DialogResult = DialogResult.OK;
                    Close();
                    return;
                }

                // The LLM profiles are saved first; if that fails, the form stays open and the
                // parameters are not written.
                if (llmEdited && !llmEditor.SaveSettings(!wizardMode)) return;

                // A separate copy is saved, so working stays unflagged and the snapshots of source
                // are not touched if saving throws.
                ZenviVoParameters saved = CopyParameters(working);
                saved.IsUpd = true;
                saved.ZenviVoParametersSave();
                saved.ReloadAIParameters();

                // This is recomputed from what was actually saved and from the stored AI settings
                // string, so an LLM-only change still sets the flag.
                ParametersChanged = !JToken.DeepEquals(
                    initialParameterState,
                    CaptureParameterState(saved)) ||
                    !JToken.DeepEquals(initialAIState, CaptureAIParameters());
                if (ParametersChanged)
                {
                    // Only now do the edits reach the caller's instance, with AI parameters
                    // reloaded from the saved settings.
                    CopyEditableValues(saved, source);
                    source.IsUpd = true;
                    source.ReloadAIParameters();

                    // ClntParameters может быть отдельным экземпляром; обновляем и его.
                    ZenviVoParameters client = Globals.ThisAddIn.ClntParameters;
                    // When source came from the constructor argument rather than ClntParameters,
                    // the add-in's instance is updated the same way.
                    if (client != null && !ReferenceEquals(source, client))
                    {
                        CopyEditableValues(saved, client);
                        client.IsUpd = true;
                        client.ReloadAIParameters();
                    }

                    // The settings are already persisted at this point, so a connection failure
                    // only warns and the dialog still closes with OK.
                    try { Globals.ThisAddIn.Loader.ConnectionsSet(); }
                    catch (Exception ex)
                    {
                        MessageBox.Show(this,
                            "Настройки сохранены, но не удалось обновить подключения: " + ex.Message,
                            "Настройка АЭТ", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // Any failure during save keeps the form open with working intact, so the user can
                // retry or cancel.
                MessageBox.Show(this, "Не удалось сохранить настройки: " + ex.Message,
                    "Настройка АЭТ", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                validating = false;
                save.Enabled = true;
            }
        }

        /// <summary>
        /// Outside the wizard every step passes. Step 0 checks the workplace fields, step 1 checks
        /// AI, and any other index passes.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> ValidateSectionAsync(int sectionIndex)
        {
            if (!wizardMode) return true;
            if (sectionIndex == 0) return ValidateWorkplace();

            if (sectionIndex == 1) return await ValidateAIAsync();
            return true;
        }

        private async System.Threading.Tasks.Task<bool> ValidateAIAsync()
        {
            // With AI off, the check passes without loading or touching the LLM editor.
            if (!working.IsAI) return true;
            ConfigureLLMEditor();
            // ConfigureLLMEditor loads the store only on page 1, so a save from step 0 with AI on
            // needs this load before validating.
            if (!llmEditorLoaded)
            {
                var store = new LLMProfileStore(); store.LoadForSetup(true);
                llmEditor.InitializeStore(store); llmEditorLoaded = true;
            }
            return await llmEditor.ValidateConfigurationAsync();
        }

        private void UpdateStepPicture()
        {
            // An out-of-range page leaves the current picture as it is.
            if (page < 0 || page >= sections.Length) return;
            Section section = sections[page];
            var picture = SectionPictureResources.GetObject(section.ImageResourceKey) as Image;
            // A section whose image key is missing from the resources makes page display fail
            // rather than show the wrong picture.
            if (picture == null)
                throw new InvalidOperationException("Не найден ресурс изображения для раздела: " + section.Title);

            Image previous = setupPicture.Image;
            // A clone is assigned so the picture shown is the form's own image, which the next
            // call may dispose.
            setupPicture.Image = (Image)picture.Clone();
            // The old image is disposed unless it is the designer's original kept in
            // originalSectionPicture.
            if (!ReferenceEquals(previous, originalSectionPicture)) previous?.Dispose();
        }

        private void ConfigureLLMEditor()
        {
            // Before working exists (design-time construction) the layout is left as the designer
            // built it.
            if (working == null) return;
            // The editor appears only on page 1 with AI on, which holds in both modes because page
            // 1 is the AI section in both.
            bool llmVisible = page == 1 && working.IsAI;
            if (llmVisible && !llmEditorLoaded)
            {
                var store = new LLMProfileStore(); store.LoadForSetup(true);
                llmEditor.InitializeStore(store); llmEditorLoaded = true;
            }
            // Shown only after loading: a visible list of no height (its row is resized below) fails under Mono.
            llmEditor.Visible = llmVisible;
            if (llmVisible)
            {
                // На странице LLM заголовок переносится в раскладку,
                // а редактор занимает всю нижнюю часть формы.
                if (!ReferenceEquals(header.Parent, contentLayout))
                {
                    // The header is taken from the picture and put into contentLayout's row 2,
                    // because the picture row is collapsed on this page.
                    header.Parent?.Controls.Remove(header);
                    contentLayout.Controls.Add(header, 0, 2);
                }
                header.Dock = DockStyle.Fill;
                setupPicture.Visible = false;
                helpTitle.Visible = false;
                help.Visible = false;
                // Rows: 1 picture and 2 header, 3 editors, 4 help title, 5 help text. Here the
                // picture and help rows collapse to 0, the header gets 40 px, and the editors take
                // all remaining height, with the grid held to 72 px above the LLM editor.
                contentLayout.RowStyles[1].SizeType = SizeType.Absolute; contentLayout.RowStyles[1].Height = 0F;
                contentLayout.RowStyles[2].SizeType = SizeType.Absolute; contentLayout.RowStyles[2].Height = 40F;
                contentLayout.RowStyles[3].SizeType = SizeType.Percent; contentLayout.RowStyles[3].Height = 100F;
                contentLayout.RowStyles[4].SizeType = SizeType.Absolute; contentLayout.RowStyles[4].Height = 0F;
                contentLayout.RowStyles[5].SizeType = SizeType.Absolute; contentLayout.RowStyles[5].Height = 0F;
                editorLayout.RowStyles[0].SizeType = SizeType.Absolute; editorLayout.RowStyles[0].Height = 72F;
                editorLayout.RowStyles[1].SizeType = SizeType.Percent; editorLayout.RowStyles[1].Height = 100F;
            }
            else
            {
                // Every other page puts the header back over the picture and restores the
                // grid-and-help layout.
                if (!ReferenceEquals(header.Parent, setupPicture))
                {
                    header.Parent?.Controls.Remove(header);
                    setupPicture.Controls.Add(header);
                }
                header.Dock = DockStyle.Top;
                setupPicture.Visible = true;
                helpTitle.Visible = true;
                help.Visible = true;
                // Row 2 stays at 0 here, unlike the designer's 40, because the header now sits on
                // the picture in row 1; the grid and help split the rest 60/40.
                contentLayout.RowStyles[1].SizeType = SizeType.Absolute; contentLayout.RowStyles[1].Height = 132F;
                contentLayout.RowStyles[2].SizeType = SizeType.Absolute; contentLayout.RowStyles[2].Height = 0F;
                contentLayout.RowStyles[3].SizeType = SizeType.Percent; contentLayout.RowStyles[3].Height = 60F;
                contentLayout.RowStyles[4].SizeType = SizeType.Absolute; contentLayout.RowStyles[4].Height = 28F;
                contentLayout.RowStyles[5].SizeType = SizeType.Percent; contentLayout.RowStyles[5].Height = 40F;
                editorLayout.RowStyles[0].SizeType = SizeType.Percent; editorLayout.RowStyles[0].Height = 100F;
                editorLayout.RowStyles[1].SizeType = SizeType.Absolute; editorLayout.RowStyles[1].Height = 0F;
            }
        }


        private bool ValidateWorkplace()
        {
            // The workplace needs a role, a language with a non-blank code, a repository DB type
            // and a repository file path.
            if (string.IsNullOrWhiteSpace(working.Role) || working.Language == null ||
                string.IsNullOrWhiteSpace(working.Language.ObjCode) ||
                string.IsNullOrWhiteSpace(working.RepositoryDBType) ||
                string.IsNullOrWhiteSpace(working.RepositoryFile))
            {
                MessageBox.Show(this, "Заполните роль, язык, тип БД и путь к файлу репозитория.", "Обязательные параметры", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Jumps back to the workplace step so the user sees the empty fields; when it is
                // already shown, nothing is redrawn.
                if (page != 0) { page = 0; ShowPage(); }
                return false;
            }
            return true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the designer layout: a 240 px navigation column, the content column, and a footer
        /// spanning both columns. The navigation items and header position set here are replaced by
        /// ShowPage and the constructor. The footer flows right to left, so cancel sits rightmost
        /// and toggleMode leftmost. Enter triggers next and Escape triggers cancel, and the LLM
        /// editor starts hidden in a zero-height row.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(ZenviVoParametersSetup));
            this.mainLayout = new TableLayoutPanel();
            this.navigationPanel = new Panel();
            this.navigation = new ListBox();
            this.navigationCaption = new Label();
            this.contentPanel = new Panel();
            this.contentLayout = new TableLayoutPanel();
            this.progress = new Label();
            this.setupPicture = new PictureBox();
            this.header = new Label();
            this.editorLayout = new TableLayoutPanel();
            this.propertyGrid = new PropertyGrid();
            this.llmEditor = new LLMSetupSubForm();
            this.helpTitle = new Label();
            this.help = new RichTextBox();
            this.footer = new FlowLayoutPanel();
            this.cancel = new Button();
            this.save = new Button();
            this.next = new Button();
            this.previous = new Button();
            this.toggleMode = new Button();
            this.mainLayout.SuspendLayout();
            this.navigationPanel.SuspendLayout();
            this.contentPanel.SuspendLayout();
            this.contentLayout.SuspendLayout();
            ((ISupportInitialize)this.setupPicture).BeginInit();
            this.editorLayout.SuspendLayout();
            this.footer.SuspendLayout();
            this.SuspendLayout();
            // 
            // mainLayout
            // 
            this.mainLayout.ColumnCount = 2;
            this.mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 240F));
            this.mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.mainLayout.Controls.Add(this.navigationPanel, 0, 0);
            this.mainLayout.Controls.Add(this.contentPanel, 1, 0);
            this.mainLayout.Controls.Add(this.footer, 0, 1);
            this.mainLayout.Dock = DockStyle.Fill;
            this.mainLayout.Location = new Point(0, 0);
            this.mainLayout.Name = "mainLayout";
            this.mainLayout.Padding = new Padding(12);
            this.mainLayout.RowCount = 2;
            this.mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));
            this.mainLayout.Size = new Size(1100, 760);
            this.mainLayout.TabIndex = 0;
            // 
            // navigationPanel
            // 
            this.navigationPanel.BackColor = Color.FromArgb(231, 236, 248);
            this.navigationPanel.Controls.Add(this.navigation);
            this.navigationPanel.Controls.Add(this.navigationCaption);
            this.navigationPanel.Dock = DockStyle.Fill;
            this.navigationPanel.Location = new Point(15, 15);
            this.navigationPanel.Name = "navigationPanel";
            this.navigationPanel.Padding = new Padding(8);
            this.navigationPanel.Size = new Size(234, 672);
            this.navigationPanel.TabIndex = 0;
            // 
            // navigation
            // 
            this.navigation.BorderStyle = BorderStyle.None;
            this.navigation.Dock = DockStyle.Fill;
            this.navigation.Font = new Font("Microsoft Sans Serif", 10F);
            this.navigation.IntegralHeight = false;
            this.navigation.ItemHeight = 20;
            this.navigation.Items.AddRange(new object[] {
                "Рабочее место",
                "Искусственный интеллект",
                "Подключение к внешним источникам",
                "Python",
                "Журналы"});
            this.navigation.Location = new Point(8, 44);
            this.navigation.Name = "navigation";
            this.navigation.Size = new Size(218, 620);
            this.navigation.TabIndex = 0;
            this.navigation.SelectedIndexChanged += new EventHandler(this.navigation_SelectedIndexChanged);
            // 
            // navigationCaption
            // 
            this.navigationCaption.Dock = DockStyle.Top;
            this.navigationCaption.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Bold);
            this.navigationCaption.ForeColor = Color.FromArgb(37, 51, 89);
            this.navigationCaption.Location = new Point(8, 8);
            this.navigationCaption.Name = "navigationCaption";
            this.navigationCaption.Size = new Size(218, 36);
            this.navigationCaption.TabIndex = 1;
            this.navigationCaption.Text = "РАЗДЕЛЫ НАСТРОЙКИ";
            this.navigationCaption.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // contentPanel
            // 
            this.contentPanel.Controls.Add(this.contentLayout);
            this.contentPanel.Dock = DockStyle.Fill;
            this.contentPanel.Location = new Point(255, 15);
            this.contentPanel.Name = "contentPanel";
            this.contentPanel.Padding = new Padding(16);
            this.contentPanel.Size = new Size(830, 672);
            this.contentPanel.TabIndex = 1;
            // 
            // contentLayout
            // 
            this.contentLayout.ColumnCount = 1;
            this.contentLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.contentLayout.Controls.Add(this.progress, 0, 0);
            this.contentLayout.Controls.Add(this.setupPicture, 0, 1);
            this.contentLayout.Controls.Add(this.header, 0, 2);
            this.contentLayout.Controls.Add(this.editorLayout, 0, 3);
            this.contentLayout.Controls.Add(this.helpTitle, 0, 4);
            this.contentLayout.Controls.Add(this.help, 0, 5);
            this.contentLayout.Dock = DockStyle.Fill;
            this.contentLayout.Location = new Point(16, 16);
            this.contentLayout.Name = "contentLayout";
            this.contentLayout.RowCount = 6;
            this.contentLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            this.contentLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 132F));
            this.contentLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            this.contentLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 60F));
            this.contentLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            this.contentLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 40F));
            this.contentLayout.Size = new Size(798, 640);
            this.contentLayout.TabIndex = 0;
            // 
            // progress
            // 
            this.progress.Dock = DockStyle.Fill;
            this.progress.ForeColor = Color.FromArgb(78, 90, 121);
            this.progress.Location = new Point(3, 0);
            this.progress.Name = "progress";
            this.progress.Size = new Size(792, 28);
            this.progress.TabIndex = 0;
            this.progress.Text = "Шаг 1 из 2";
            this.progress.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // setupPicture
            // 
            this.setupPicture.BackColor = Color.FromArgb(248, 250, 254);
            this.setupPicture.BorderStyle = BorderStyle.FixedSingle;
            this.setupPicture.Dock = DockStyle.Fill;
            this.setupPicture.Image = (Image)resources.GetObject("setupPicture.Image");
            this.setupPicture.Location = new Point(3, 31);
            this.setupPicture.Name = "setupPicture";
            this.setupPicture.Size = new Size(792, 126);
            this.setupPicture.SizeMode = PictureBoxSizeMode.Zoom;
            this.setupPicture.TabIndex = 1;
            this.setupPicture.TabStop = false;
            // 
            // header
            // 
            this.header.Dock = DockStyle.Fill;
            this.header.Font = new Font("Microsoft Sans Serif", 15F, FontStyle.Bold);
            this.header.ForeColor = Color.FromArgb(37, 51, 89);
            this.header.Location = new Point(3, 160);
            this.header.Name = "header";
            this.header.Size = new Size(792, 40);
            this.header.TabIndex = 2;
            this.header.Text = "Рабочее место";
            this.header.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // editorLayout
            // 
            this.editorLayout.ColumnCount = 1;
            this.editorLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.editorLayout.Controls.Add(this.propertyGrid, 0, 0);
            this.editorLayout.Controls.Add(this.llmEditor, 0, 1);
            this.editorLayout.Dock = DockStyle.Fill;
            this.editorLayout.Location = new Point(3, 203);
            this.editorLayout.Name = "editorLayout";
            this.editorLayout.RowCount = 2;
            this.editorLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.editorLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 0F));
            this.editorLayout.Size = new Size(792, 241);
            this.editorLayout.TabIndex = 3;
            // 
            // propertyGrid
            // 
            this.propertyGrid.Dock = DockStyle.Fill;
            this.propertyGrid.HelpVisible = false;
            this.propertyGrid.Location = new Point(3, 3);
            this.propertyGrid.Name = "propertyGrid";
            this.propertyGrid.PropertySort = PropertySort.Categorized;
            this.propertyGrid.Size = new Size(786, 191);
            this.propertyGrid.TabIndex = 0;
            this.propertyGrid.ToolbarVisible = false;
            this.propertyGrid.PropertyValueChanged += new PropertyValueChangedEventHandler(this.propertyGrid_PropertyValueChanged);
            this.propertyGrid.SelectedGridItemChanged += new SelectedGridItemChangedEventHandler(this.propertyGrid_SelectedGridItemChanged);
            // 
            // llmEditor
            // 
            this.llmEditor.Dock = DockStyle.Fill;
            this.llmEditor.Name = "llmEditor";
            this.llmEditor.Visible = false;
            this.llmEditor.TabIndex = 1;
            // 
            // helpTitle
            // 
            this.helpTitle.Dock = DockStyle.Fill;
            this.helpTitle.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Bold);
            this.helpTitle.ForeColor = Color.FromArgb(37, 51, 89);
            this.helpTitle.Location = new Point(3, 447);
            this.helpTitle.Name = "helpTitle";
            this.helpTitle.Size = new Size(792, 28);
            this.helpTitle.TabIndex = 4;
            this.helpTitle.Text = "Подробное описание";
            this.helpTitle.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // help
            // 
            this.help.BackColor = Color.FromArgb(248, 250, 254);
            this.help.BorderStyle = BorderStyle.FixedSingle;
            this.help.Dock = DockStyle.Fill;
            this.help.Location = new Point(3, 478);
            this.help.Name = "help";
            this.help.ReadOnly = true;
            this.help.Size = new Size(792, 159);
            this.help.TabIndex = 5;
            this.help.Text = "Выберите параметр, чтобы увидеть подробное пояснение.";
            // 
            // footer
            // 
            this.mainLayout.SetColumnSpan(this.footer, 2);
            this.footer.Controls.Add(this.cancel);
            this.footer.Controls.Add(this.save);
            this.footer.Controls.Add(this.next);
            this.footer.Controls.Add(this.previous);
            this.footer.Controls.Add(this.toggleMode);
            this.footer.Dock = DockStyle.Fill;
            this.footer.FlowDirection = FlowDirection.RightToLeft;
            this.footer.Location = new Point(15, 693);
            this.footer.Name = "footer";
            this.footer.Padding = new Padding(8);
            this.footer.Size = new Size(1070, 52);
            this.footer.TabIndex = 2;
            this.footer.WrapContents = false;
            // 
            // cancel
            // 
            this.cancel.AutoSize = true;
            this.cancel.DialogResult = DialogResult.Cancel;
            this.cancel.Location = new Point(953, 11);
            this.cancel.MinimumSize = new Size(98, 32);
            this.cancel.Name = "cancel";
            this.cancel.Size = new Size(98, 32);
            this.cancel.TabIndex = 0;
            this.cancel.Text = "Отмена";
            this.cancel.Click += new EventHandler(this.cancel_Click);
            // 
            // save
            // 
            this.save.AutoSize = true;
            this.save.Location = new Point(837, 11);
            this.save.MinimumSize = new Size(110, 32);
            this.save.Name = "save";
            this.save.Size = new Size(110, 32);
            this.save.TabIndex = 1;
            this.save.Text = "Сохранить";
            this.save.Click += new EventHandler(this.save_Click);
            // 
            // next
            // 
            this.next.AutoSize = true;
            this.next.Location = new Point(733, 11);
            this.next.MinimumSize = new Size(98, 32);
            this.next.Name = "next";
            this.next.Size = new Size(98, 32);
            this.next.TabIndex = 2;
            this.next.Text = "Далее >";
            this.next.Click += new EventHandler(this.next_Click);
            // 
            // previous
            // 
            this.previous.AutoSize = true;
            this.previous.Location = new Point(629, 11);
            this.previous.MinimumSize = new Size(98, 32);
            this.previous.Name = "previous";
            this.previous.Size = new Size(98, 32);
            this.previous.TabIndex = 3;
            this.previous.Text = "< Назад";
            this.previous.Click += new EventHandler(this.previous_Click);
            // 
            // toggleMode
            // 
            this.toggleMode.AutoSize = true;
            this.toggleMode.Location = new Point(436, 11);
            this.toggleMode.MinimumSize = new Size(150, 32);
            this.toggleMode.Name = "toggleMode";
            this.toggleMode.Size = new Size(187, 32);
            this.toggleMode.TabIndex = 4;
            this.toggleMode.Text = "Расширенная настройка";
            this.toggleMode.Click += new EventHandler(this.toggleMode_Click);
            // 
            // ZenviVoParametersSetup
            // 
            this.AcceptButton = this.next;
            this.AutoScaleDimensions = new SizeF(9F, 18F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.White;
            this.CancelButton = this.cancel;
            this.ClientSize = new Size(1100, 760);
            this.Controls.Add(this.mainLayout);
            this.Font = new Font("Microsoft Sans Serif", 9F);
            this.MinimumSize = new Size(940, 650);
            this.Name = "ZenviVoParametersSetup";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Настройка рабочего места АЭТ";
            this.mainLayout.ResumeLayout(false);
            this.navigationPanel.ResumeLayout(false);
            this.contentPanel.ResumeLayout(false);
            this.contentLayout.ResumeLayout(false);
            ((ISupportInitialize)this.setupPicture).EndInit();
            this.editorLayout.ResumeLayout(false);
            this.footer.ResumeLayout(false);
            this.footer.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
