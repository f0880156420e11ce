namespace ElveBex.ResourcesLang {
    /// <summary>
    ///   Класс ресурса со строгой типизацией для поиска локализованных строк и т.д.
    /// </summary>
    // Этот класс создан automatically средством StronglyTypedResourceBuilder
    // класс с помощью такого средства, как ResGen или Visual Studio.
    // Чтобы добавить или удалить член, измените файл RESX и снова запустите ResGen
    // с параметром /str или перестройте свой проект VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class MenuDesc {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal MenuDesc() {
        }
        
        /// <summary>
        ///   Возвращает кэшированный экземпляр ResourceManager, использованный этим классом.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("ElveBex.ResourcesLang.MenuDesc", typeof(MenuDesc).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Перезаписывает свойство CurrentUICulture текущего потока для всех
        ///   обращений к ресурсу с помощью этого класса ресурса со строгой типизацией.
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
        ///   Ищет локализованную строку, похожую на Размерности...&quot;.
        /// </summary>
        internal static string AreaPr_DimsSelEditX {
            get {
                return ResourceManager.GetString("AreaPr_DimsSelEditX", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Состав строк...&quot;.
        /// </summary>
        internal static string AreaPr_DimsSelEditY {
            get {
                return ResourceManager.GetString("AreaPr_DimsSelEditY", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Удалить выбранные элементы списка.
        /// </summary>
        internal static string CopyMI_RecDelSel {
            get {
                return ResourceManager.GetString("CopyMI_RecDelSel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Открыть выбранные элементы списка.
        /// </summary>
        internal static string CopyMI_RecOpenSel {
            get {
                return ResourceManager.GetString("CopyMI_RecOpenSel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Удалить выбранные элементы списка.
        /// </summary>
        internal static string CopyMI_SndDelSel {
            get {
                return ResourceManager.GetString("CopyMI_SndDelSel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Открыть выбранные элементы списка.
        /// </summary>
        internal static string CopyMI_SndOpenSel {
            get {
                return ResourceManager.GetString("CopyMI_SndOpenSel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Функции для областей.
        /// </summary>
        internal static string FrmlSch_Area {
            get {
                return ResourceManager.GetString("FrmlSch_Area", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Кодировки формул.
        /// </summary>
        internal static string FrmlSch_Formula {
            get {
                return ResourceManager.GetString("FrmlSch_Formula", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Индентификаторы переменных.
        /// </summary>
        internal static string FrmlSch_IdntVariable {
            get {
                return ResourceManager.GetString("FrmlSch_IdntVariable", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Строковые константы.
        /// </summary>
        internal static string FrmlSch_Str {
            get {
                return ResourceManager.GetString("FrmlSch_Str", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Функции для переменных.
        /// </summary>
        internal static string FrmlSch_Variablr {
            get {
                return ResourceManager.GetString("FrmlSch_Variablr", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Функции для рабочей книги.
        /// </summary>
        internal static string FrmlSch_Workbook {
            get {
                return ResourceManager.GetString("FrmlSch_Workbook", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Функции для рабочего листа.
        /// </summary>
        internal static string FrmlSch_Worksheet {
            get {
                return ResourceManager.GetString("FrmlSch_Worksheet", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Закрыть рабочую книгу.
        /// </summary>
        internal static string GTV_CloseWrkBkMenuItem1 {
            get {
                return ResourceManager.GetString("GTV_CloseWrkBkMenuItem1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Копировать выбранные вершины.
        /// </summary>
        internal static string GTV_CopyGnMenuItem2 {
            get {
                return ResourceManager.GetString("GTV_CopyGnMenuItem2", resourceCulture);
            }
        }
/// <summary>
        ///   Ищет локализованную строку, похожую на Удалить выбранные вершины.
        /// </summary>
        internal static string GTV_DelGnMenuItem2 {
            get {
                return ResourceManager.GetString("GTV_DelGnMenuItem2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Задание справочников измерений и атрибутов.
        /// </summary>
        internal static string GTV_DicTblSetMenuItem2 {
            get {
                return ResourceManager.GetString("GTV_DicTblSetMenuItem2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Загрузка таблиц из файла Base_DTable.xml.
        /// </summary>
        internal static string GTV_DtTableLoads {
            get {
                return ResourceManager.GetString("GTV_DtTableLoads", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Генерировать рабочую книгу.
        /// </summary>
        internal static string GTV_GenerateWrkBkMenuItem1 {
            get {
                return ResourceManager.GetString("GTV_GenerateWrkBkMenuItem1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Новый подграф.
        /// </summary>
        internal static string GTV_NewGnMenuItem2 {
            get {
                return ResourceManager.GetString("GTV_NewGnMenuItem2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Открыть редактор справочников измерений.
        /// </summary>
        internal static string GTV_OpenDicEditor {
            get {
                return ResourceManager.GetString("GTV_OpenDicEditor", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Открыть таблицу исходных данных из файла Base_DTable.xml.
        /// </summary>
        internal static string GTV_OpenTableData {
            get {
                return ResourceManager.GetString("GTV_OpenTableData", resourceCulture);
            }
        }
/// <summary>
        ///   Ищет локализованную строку, похожую на Открыть рабочую книгу.
        /// </summary>
        internal static string GTV_OpenWrkBkMenuItem1 {
            get {
                return ResourceManager.GetString("GTV_OpenWrkBkMenuItem1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Вставить вершины.
        /// </summary>
        internal static string GTV_PasteGnMenuItem2 {
            get {
                return ResourceManager.GetString("GTV_PasteGnMenuItem2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Обновить рабочую книгу.
        /// </summary>
        internal static string GTV_RefeshWrkBkMenuItem1 {
            get {
                return ResourceManager.GetString("GTV_RefeshWrkBkMenuItem1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Запись таблиц в файл Base_DTable.xml.
        /// </summary>
        internal static string GTV_SavehWrkBkMenuItem1 {
            get {
                return ResourceManager.GetString("GTV_SavehWrkBkMenuItem1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Запись исходных данных в файл Base_DTable.xml.
        /// </summary>
        internal static string GTV_SaveTableData {
            get {
                return ResourceManager.GetString("GTV_SaveTableData", resourceCulture);
            }
        }
/// <summary>
        ///   Ищет локализованную строку, похожую на Перенос выбранных вершин для текущей рабочей книги в заготовленную по конфигурации.
        /// </summary>
        internal static string GTV_SelWrkBkMenuItem2 {
            get {
                return ResourceManager.GetString("GTV_SelWrkBkMenuItem2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Синхронизировать структуру рабочей книги.
        /// </summary>
        internal static string GTV_SyncWrkBkMenuItem1 {
            get {
                return ResourceManager.GetString("GTV_SyncWrkBkMenuItem1", resourceCulture);
            }
        }
/// <summary>
        ///   Ищет локализованную строку, похожую на Отправка дерева конфигураций на сервер (заполнение/обновление таблиц изменений).
        /// </summary>
        internal static string GTV_TaskActnSendMenuItem2 {
            get {
                return ResourceManager.GetString("GTV_TaskActnSendMenuItem2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Выполнить задание.
        /// </summary>
        internal static string GTV_TaskRun {
            get {
                return ResourceManager.GetString("GTV_TaskRun", resourceCulture);
            }
        }
/// <summary>
        ///   Ищет локализованную строку, похожую на Контролер формулы - перенести формулу на тот же уровень.
        /// </summary>
        internal static string ModP_FrmlDown {
            get {
                return ResourceManager.GetString("ModP_FrmlDown", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Контролер формулы - перенести формулу на более высокий уровень.
        /// </summary>
        internal static string ModP_FrmlUp {
            get {
                return ResourceManager.GetString("ModP_FrmlUp", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Вкл./выкл. агрегирующий (+)/дезагрегирующий (-).
        /// </summary>
        internal static string ModP_SelsAggrSwitch {
            get {
                return ResourceManager.GetString("ModP_SelsAggrSwitch", resourceCulture);
            }
        }
/// <summary>
        ///   Ищет локализованную строку, похожую на Предложение user-формы (3 таблицы значений):
        ///1. Список селекторов, доступных текущему пользователю
        ///2. Список значений для выбранного селектора
        ///3. Список значений из s_selections_2 для s_selections_1 для выбранного селектора
        ///.
        /// </summary>
        internal static string ModP_SelsDel {
            get {
                return ResourceManager.GetString("ModP_SelsDel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Редактор селекторов (выбор значений справочников измерений).
        /// </summary>
        internal static string ModP_SelsOpen {
            get {
                return ResourceManager.GetString("ModP_SelsOpen", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Выбор фиксированных значений мер при текущих значениях селекторов.
        /// </summary>
        internal static string ModP_SelsOpenFixVals {
            get {
                return ResourceManager.GetString("ModP_SelsOpenFixVals", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Очистить значение в поле ввода.
        /// </summary>
        internal static string QDRF_ClearItem {
            get {
                return ResourceManager.GetString("QDRF_ClearItem", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Задать значение в поле ввода.
        /// </summary>
        internal static string QDRF_SetDVItem {
            get {
                return ResourceManager.GetString("QDRF_SetDVItem", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Выбрать значение в поле ввода.
        /// </summary>
        internal static string QDRF_SetSelItem {
            get {
                return ResourceManager.GetString("QDRF_SetSelItem", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Код.
        /// </summary>
        internal static string QDRFLVC_CodeDic {
            get {
                return ResourceManager.GetString("QDRFLVC_CodeDic", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Код.
        /// </summary>
        internal static string QDRFLVC_DVCode {
            get {
                return ResourceManager.GetString("QDRFLVC_DVCode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Наименование.
        /// </summary>
        internal static string QDRFLVC_NameDic {
            get {
                return ResourceManager.GetString("QDRFLVC_NameDic", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Выбор.
        /// </summary>
        internal static string QDRFLVC_Selection {
            get {
                return ResourceManager.GetString("QDRFLVC_Selection", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Значение.
        /// </summary>
        internal static string QDRFLVC_Value {
            get {
                return ResourceManager.GetString("QDRFLVC_Value", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Удалить состав строк который можно вернуть только перезагрузкой меры или таблицы dic_Meas_Dims целиком....
        /// </summary>
        internal static string Rep_DimsSelDel {
            get {
                return ResourceManager.GetString("Rep_DimsSelDel", resourceCulture);
            }
        }
/// <summary>
        ///   Ищет локализованную строку, похожую на Задание описания структуры показателей.
        /// </summary>
        internal static string Rep_DimsSelEdit {
            get {
                return ResourceManager.GetString("Rep_DimsSelEdit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Дополнительное описание столбцов отчета.
        /// </summary>
        internal static string Rep_MeasQDR {
            get {
                return ResourceManager.GetString("Rep_MeasQDR", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Выбор столбца с кодом меры.
        /// </summary>
        internal static string Rep_MeasSetMain {
            get {
                return ResourceManager.GetString("Rep_MeasSetMain", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Выбор столбца с наименованием меры.
        /// </summary>
        internal static string Rep_MeasSetName {
            get {
                return ResourceManager.GetString("Rep_MeasSetName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Сообщение.
        /// </summary>
        internal static string ScVer_ScCode {
            get {
                return ResourceManager.GetString("ScVer_ScCode", resourceCulture);
            }
        }
/// <summary>
        ///   Ищет локализованную строку, похожую на Версионность.
        /// </summary>
        internal static string ScVer_ScName {
            get {
                return ResourceManager.GetString("ScVer_ScName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Копировать конфигурацию области.
        /// </summary>
        internal static string TMF_AreaMeasCopyFld {
            get {
                return ResourceManager.GetString("TMF_AreaMeasCopyFld", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Описание конфигурации области.
        /// </summary>
        internal static string TMF_AreaMeasFldEdit {
            get {
                return ResourceManager.GetString("TMF_AreaMeasFldEdit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Копировать параметры измерения.
        /// </summary>
        internal static string TMF_DimsCopyFld {
            get {
                return ResourceManager.GetString("TMF_DimsCopyFld", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Описание параметров измерения.
        /// </summary>
        internal static string TMF_DimsFldEdit {
            get {
                return ResourceManager.GetString("TMF_DimsFldEdit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Префикс справочника измерения формул.
        /// </summary>
        internal static string TMF_DimsPrefix {
            get {
                return ResourceManager.GetString("TMF_DimsPrefix", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Размерности таблицы описаний измерений...
        /// </summary>
        internal static string TMF_DimsRefKey {
            get {
                return ResourceManager.GetString("TMF_DimsRefKey", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Удалить состав измерения.
        /// </summary>
        internal static string TMF_DimsSelDel {
            get {
                return ResourceManager.GetString("TMF_DimsSelDel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Задание состава измерения.
        /// </summary>
        internal static string TMF_DimsSelEdit {
            get {
                return ResourceManager.GetString("TMF_DimsSelEdit", resourceCulture);
            }
        }
    }
}
