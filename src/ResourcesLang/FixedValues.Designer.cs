namespace ElveBex.ResourcesLang {
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class FixedValues {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal FixedValues() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("ElveBex.ResourcesLang.FixedValues", typeof(FixedValues).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Добавить.
        /// </summary>
        internal static string ActionList_ADD {
            get {
                return ResourceManager.GetString("ActionList_ADD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Оставить.
        /// </summary>
        internal static string ActionList_KEEP {
            get {
                return ResourceManager.GetString("ActionList_KEEP", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Удалить.
        /// </summary>
        internal static string ActionList_REMOVE {
            get {
                return ResourceManager.GetString("ActionList_REMOVE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Заменить.
        /// </summary>
        internal static string ActionList_TO {
            get {
                return ResourceManager.GetString("ActionList_TO", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Нет.
        /// </summary>
        internal static string CopyDimTransformation_0 {
            get {
                return ResourceManager.GetString("CopyDimTransformation_0", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Атрибут отправителя.
        /// </summary>
        internal static string CopyDimTransformation_1 {
            get {
                return ResourceManager.GetString("CopyDimTransformation_1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Атрибут получателя.
        /// </summary>
        internal static string CopyDimTransformation_2 {
            get {
                return ResourceManager.GetString("CopyDimTransformation_2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Родитель.
        /// </summary>
        internal static string CopyDimTransformation_3 {
            get {
                return ResourceManager.GetString("CopyDimTransformation_3", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ребенок.
        /// </summary>
        internal static string CopyDimTransformation_4 {
            get {
                return ResourceManager.GetString("CopyDimTransformation_4", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ребенок/внук и глубже.
        /// </summary>
        internal static string CopyDimTransformation_5 {
            get {
                return ResourceManager.GetString("CopyDimTransformation_5", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Атрибут.
        /// </summary>
        internal static string DimFieldTypeList_ATTRIBUTE {
            get {
                return ResourceManager.GetString("DimFieldTypeList_ATTRIBUTE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Атрибут (группа).
        /// </summary>
        internal static string DimFieldTypeList_ATTRIBUTE_G {
            get {
                return ResourceManager.GetString("DimFieldTypeList_ATTRIBUTE_G", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Код.
        /// </summary>
        internal static string DimFieldTypeList_CODE {
            get {
                return ResourceManager.GetString("DimFieldTypeList_CODE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Код и атрибут.
        /// </summary>
        internal static string DimFieldTypeList_CODE_ATTRIBUTE {
            get {
                return ResourceManager.GetString("DimFieldTypeList_CODE_ATTRIBUTE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Код (дата).
        /// </summary>
        internal static string DimFieldTypeList_CODE_DATE {
            get {
                return ResourceManager.GetString("DimFieldTypeList_CODE_DATE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Атрибут даты (день).
        /// </summary>
        internal static string DimFieldTypeList_DATE_ATTRIBUTE_D {
            get {
                return ResourceManager.GetString("DimFieldTypeList_DATE_ATTRIBUTE_D", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Атрибут даты (месяц).
        /// </summary>
        internal static string DimFieldTypeList_DATE_ATTRIBUTE_M {
            get {
                return ResourceManager.GetString("DimFieldTypeList_DATE_ATTRIBUTE_M", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Атрибут справочника.
        /// </summary>
        internal static string DimFieldTypeList_DIC_ATTRIBUTE {
            get {
                return ResourceManager.GetString("DimFieldTypeList_DIC_ATTRIBUTE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to И.
        /// </summary>
        internal static string ExprOperationList_AND {
            get {
                return ResourceManager.GetString("ExprOperationList_AND", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Содержит.
        /// </summary>
        internal static string ExprOperationList_CONSIST {
            get {
                return ResourceManager.GetString("ExprOperationList_CONSIST", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to /.
        /// </summary>
        internal static string ExprOperationList_DIVIDE {
            get {
                return ResourceManager.GetString("ExprOperationList_DIVIDE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Заканчивается на.
        /// </summary>
        internal static string ExprOperationList_ENDWITH {
            get {
                return ResourceManager.GetString("ExprOperationList_ENDWITH", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to =.
        /// </summary>
        internal static string ExprOperationList_EQ {
            get {
                return ResourceManager.GetString("ExprOperationList_EQ", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &gt;=.
        /// </summary>
        internal static string ExprOperationList_GE {
            get {
                return ResourceManager.GetString("ExprOperationList_GE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &gt;.
        /// </summary>
        internal static string ExprOperationList_GT {
            get {
                return ResourceManager.GetString("ExprOperationList_GT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Совпадает.
        /// </summary>
        internal static string ExprOperationList_IDENTICAL {
            get {
                return ResourceManager.GetString("ExprOperationList_IDENTICAL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to В списке.
        /// </summary>
        internal static string ExprOperationList_INLIST {
            get {
                return ResourceManager.GetString("ExprOperationList_INLIST", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Пусто.
        /// </summary>
        internal static string ExprOperationList_ISNULL {
            get {
                return ResourceManager.GetString("ExprOperationList_ISNULL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;=.
        /// </summary>
        internal static string ExprOperationList_LE {
            get {
                return ResourceManager.GetString("ExprOperationList_LE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;.
        /// </summary>
        internal static string ExprOperationList_LT {
            get {
                return ResourceManager.GetString("ExprOperationList_LT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to -.
        /// </summary>
        internal static string ExprOperationList_MINUS {
            get {
                return ResourceManager.GetString("ExprOperationList_MINUS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to *.
        /// </summary>
        internal static string ExprOperationList_MULTIPLY {
            get {
                return ResourceManager.GetString("ExprOperationList_MULTIPLY", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;&gt;.
        /// </summary>
        internal static string ExprOperationList_NE {
            get {
                return ResourceManager.GetString("ExprOperationList_NE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Не совпадает.
        /// </summary>
        internal static string ExprOperationList_NONEIDENTICAL {
            get {
                return ResourceManager.GetString("ExprOperationList_NONEIDENTICAL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to НЕ.
        /// </summary>
        internal static string ExprOperationList_NOT {
            get {
                return ResourceManager.GetString("ExprOperationList_NOT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ИЛИ.
        /// </summary>
        internal static string ExprOperationList_OR {
            get {
                return ResourceManager.GetString("ExprOperationList_OR", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Начинается с.
        /// </summary>
        internal static string ExprOperationList_STARTWITH {
            get {
                return ResourceManager.GetString("ExprOperationList_STARTWITH", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to +.
        /// </summary>
        internal static string ExprOperationList_SUM {
            get {
                return ResourceManager.GetString("ExprOperationList_SUM", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Логическое.
        /// </summary>
        internal static string ExprValueTypeList_BOOL {
            get {
                return ResourceManager.GetString("ExprValueTypeList_BOOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Дата.
        /// </summary>
        internal static string ExprValueTypeList_DATE {
            get {
                return ResourceManager.GetString("ExprValueTypeList_DATE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Число.
        /// </summary>
        internal static string ExprValueTypeList_NUMBER {
            get {
                return ResourceManager.GetString("ExprValueTypeList_NUMBER", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Текст.
        /// </summary>
        internal static string ExprValueTypeList_TEXT {
            get {
                return ResourceManager.GetString("ExprValueTypeList_TEXT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Атрибут.
        /// </summary>
        internal static string FltrExprDiCValTypeList_ATTRIBUTE {
            get {
                return ResourceManager.GetString("FltrExprDiCValTypeList_ATTRIBUTE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Код.
        /// </summary>
        internal static string FltrExprDiCValTypeList_CODE {
            get {
                return ResourceManager.GetString("FltrExprDiCValTypeList_CODE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Индекс значения.
        /// </summary>
        internal static string FltrExprDiCValTypeList_DicInd {
            get {
                return ResourceManager.GetString("FltrExprDiCValTypeList_DicInd", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Системная папка.
        /// </summary>
        internal static string GnTypes_1 {
            get {
                return ResourceManager.GetString("GnTypes_1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Системная иерархия.
        /// </summary>
        internal static string GnTypes_10 {
            get {
                return ResourceManager.GetString("GnTypes_10", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Пользовательская иерархия.
        /// </summary>
        internal static string GnTypes_11 {
            get {
                return ResourceManager.GetString("GnTypes_11", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Импорт из БД.
        /// </summary>
        internal static string GnTypes_13 {
            get {
                return ResourceManager.GetString("GnTypes_13", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Экспорт в БД.
        /// </summary>
        internal static string GnTypes_14 {
            get {
                return ResourceManager.GetString("GnTypes_14", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Атрибут справочника.
        /// </summary>
        internal static string GnTypes_15 {
            get {
                return ResourceManager.GetString("GnTypes_15", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Таблица данных.
        /// </summary>
        internal static string GnTypes_16 {
            get {
                return ResourceManager.GetString("GnTypes_16", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Программа Python.
        /// </summary>
        internal static string GnTypes_17 {
            get {
                return ResourceManager.GetString("GnTypes_17", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Задание.
        /// </summary>
        internal static string GnTypes_18 {
            get {
                return ResourceManager.GetString("GnTypes_18", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Импорт из Web-сервиса.
        /// </summary>
        internal static string GnTypes_19 {
            get {
                return ResourceManager.GetString("GnTypes_19", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Рабочая книга.
        /// </summary>
        internal static string GnTypes_2 {
            get {
                return ResourceManager.GetString("GnTypes_2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Экспорт в Web-сервис.
        /// </summary>
        internal static string GnTypes_20 {
            get {
                return ResourceManager.GetString("GnTypes_20", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Группа операций.
        /// </summary>
        internal static string GnTypes_21 {
            get {
                return ResourceManager.GetString("GnTypes_21", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Копирование.
        /// </summary>
        internal static string GnTypes_22 {
            get {
                return ResourceManager.GetString("GnTypes_22", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Импорт из файла.
        /// </summary>
        internal static string GnTypes_23 {
            get {
                return ResourceManager.GetString("GnTypes_23", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Экспорт в файл.
        /// </summary>
        internal static string GnTypes_24 {
            get {
                return ResourceManager.GetString("GnTypes_24", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Псевдоним пользовательского справочника.
        /// </summary>
        internal static string GnTypes_26 {
            get {
                return ResourceManager.GetString("GnTypes_26", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Отчет.
        /// </summary>
        internal static string GnTypes_27 {
            get {
                return ResourceManager.GetString("GnTypes_27", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Рабочая книга со справочником.
        /// </summary>
        internal static string GnTypes_3 {
            get {
                return ResourceManager.GetString("GnTypes_3", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Рабочий лист.
        /// </summary>
        internal static string GnTypes_4 {
            get {
                return ResourceManager.GetString("GnTypes_4", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Рабочий лист со справочником.
        /// </summary>
        internal static string GnTypes_5 {
            get {
                return ResourceManager.GetString("GnTypes_5", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Системный справочник.
        /// </summary>
        internal static string GnTypes_6 {
            get {
                return ResourceManager.GetString("GnTypes_6", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Папка пользователя.
        /// </summary>
        internal static string GnTypes_7 {
            get {
                return ResourceManager.GetString("GnTypes_7", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Пользовательский справочник.
        /// </summary>
        internal static string GnTypes_8 {
            get {
                return ResourceManager.GetString("GnTypes_8", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Область.
        /// </summary>
        internal static string GnTypes_9 {
            get {
                return ResourceManager.GetString("GnTypes_9", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Область.
        /// </summary>
        internal static string PrvRegimes_Area {
            get {
                return ResourceManager.GetString("PrvRegimes_Area", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Список.
        /// </summary>
        internal static string PrvRegimes_List {
            get {
                return ResourceManager.GetString("PrvRegimes_List", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Списки.
        /// </summary>
        internal static string PrvRegimes_Lists {
            get {
                return ResourceManager.GetString("PrvRegimes_Lists", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Все.
        /// </summary>
        internal static string RTypeList_ALL {
            get {
                return ResourceManager.GetString("RTypeList_ALL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Предки.
        /// </summary>
        internal static string RTypeList_ANCESTORS {
            get {
                return ResourceManager.GetString("RTypeList_ANCESTORS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Нижние потомки.
        /// </summary>
        internal static string RTypeList_BUTTOMDESCENDANTS {
            get {
                return ResourceManager.GetString("RTypeList_BUTTOMDESCENDANTS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Дети.
        /// </summary>
        internal static string RTypeList_CHILDS {
            get {
                return ResourceManager.GetString("RTypeList_CHILDS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Потомки.
        /// </summary>
        internal static string RTypeList_DESCENDANTS {
            get {
                return ResourceManager.GetString("RTypeList_DESCENDANTS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Выражение.
        /// </summary>
        internal static string RTypeList_EXPRESSION {
            get {
                return ResourceManager.GetString("RTypeList_EXPRESSION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Первые.
        /// </summary>
        internal static string RTypeList_FIRST {
            get {
                return ResourceManager.GetString("RTypeList_FIRST", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Иерархия.
        /// </summary>
        internal static string RTypeList_HIERARCHY {
            get {
                return ResourceManager.GetString("RTypeList_HIERARCHY", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Последние.
        /// </summary>
        internal static string RTypeList_LAST {
            get {
                return ResourceManager.GetString("RTypeList_LAST", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Список.
        /// </summary>
        internal static string RTypeList_LIST {
            get {
                return ResourceManager.GetString("RTypeList_LIST", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Родители.
        /// </summary>
        internal static string RTypeList_PARENTS {
            get {
                return ResourceManager.GetString("RTypeList_PARENTS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Связь.
        /// </summary>
        internal static string RTypeList_RELATION {
            get {
                return ResourceManager.GetString("RTypeList_RELATION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Сохраненный отбор.
        /// </summary>
        internal static string RTypeList_SELECTION {
            get {
                return ResourceManager.GetString("RTypeList_SELECTION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Верхние предки.
        /// </summary>
        internal static string RTypeList_TOPANCESTORS {
            get {
                return ResourceManager.GetString("RTypeList_TOPANCESTORS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Разработчик модели.
        /// </summary>
        internal static string Roles_Modeller {
            get {
                return ResourceManager.GetString("Roles_Modeller", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Суперпользователь.
        /// </summary>
        internal static string Roles_SuperUser {
            get {
                return ResourceManager.GetString("Roles_SuperUser", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Пользователь.
        /// </summary>
        internal static string Roles_User {
            get {
                return ResourceManager.GetString("Roles_User", resourceCulture);
            }
        }
    }
}
