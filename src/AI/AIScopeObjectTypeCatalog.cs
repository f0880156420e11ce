/*
 * Classifies object types for the AI agent's scope. The set is the names of MSHGnTypes plus a
 * fixed table of extra types without a gn_type. Each type is placed on a design level and marked
 * as allowed or not as a standalone execution-plan object. Lookups go through NormalizeKnownType,
 * which maps any case variant of a known name to its canonical spelling and returns null
 * otherwise. Level and permission come from the extra-type table when it has the name, and from
 * the gn-type switch when it does not. GetCanonicalOperationObjectType splits generic semantic
 * object types into specific extra types by operation code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElveBex.DraroTro;

namespace ElveBex.AI
{
    /// <summary>
    /// Фиксированные типы объектов для режимов области действия AI-агента.
    ///
    /// В план execution входят только проектные типы уровня 1. Таблицы и подобъекты
    /// уровня 2, формы Dic, формат-объекты, системная инфраструктура и эксплуатационные
    /// технические объекты неявно принадлежат проектным объектам и не сохраняются как
    /// независимые записи execution-плана.
    /// </summary>
    public static class AIScopeObjectTypeCatalog
    {
        /// <summary>
        /// The gn-type switch yields only design_l1, implementation or system_infrastructure.
        /// design_l2 and exploitation come only from the extra-type table.
        /// </summary>
        public const string DesignLevel1 = "design_l1";
        public const string DesignLevel2 = "design_l2";
        public const string ImplementationLevel = "implementation";
        public const string ExploitationLevel = "exploitation";
        public const string InfrastructureLevel = "system_infrastructure";

        private static string GetGnTypeDesignLevel(string objectType)
        {
            // Matches case-sensitively after trimming. Callers pass canonical names, so casing
            // already agrees. An extra type passed here would fall to the default, which is why
            // the table is consulted first.
            switch ((objectType ?? string.Empty).Trim())
            {
                case nameof(MSHGnTypes.Workbook):
                case nameof(MSHGnTypes.WorkbookWithDic):
                case nameof(MSHGnTypes.Worksheet):
                case nameof(MSHGnTypes.WorksheetWithDic):
                case nameof(MSHGnTypes.SystemDictionary):
                case nameof(MSHGnTypes.UserDictionary):
                case nameof(MSHGnTypes.Area):
                case nameof(MSHGnTypes.SystemHierarchy):
                case nameof(MSHGnTypes.UserHierarchy):
                case nameof(MSHGnTypes.DBImport):
                case nameof(MSHGnTypes.DBExport):
                case nameof(MSHGnTypes.DicAttribute):
                case nameof(MSHGnTypes.TableData):
                case nameof(MSHGnTypes.PythonProgramm):
                case nameof(MSHGnTypes.Task):
                case nameof(MSHGnTypes.WebImport):
                case nameof(MSHGnTypes.WebExport):
                case nameof(MSHGnTypes.ActionGroup):
                case nameof(MSHGnTypes.Copy):
                case nameof(MSHGnTypes.FileImport):
                case nameof(MSHGnTypes.FileExport):
                case nameof(MSHGnTypes.ExcelImport):
                case nameof(MSHGnTypes.UserDictionaryAlias):
                case nameof(MSHGnTypes.Report):
                    return DesignLevel1;

                // UserFolder is the only gn type placed at implementation level.
                case nameof(MSHGnTypes.UserFolder):
                    return ImplementationLevel;

                case nameof(MSHGnTypes.SystemFolder):
                    return InfrastructureLevel;

                // Every name not listed above, SystemFolder included, is treated as infrastructure
                // and so is never a planned object.
                default:
                    return InfrastructureLevel;
            }
        }

        /// <summary>
        /// A plain gn type may be a planned object only at design_l1.
        /// </summary>
        private static bool IsGnTypePlannedObjectAllowed(string objectType)
        {
            return string.Equals(
                GetGnTypeDesignLevel(objectType),
                DesignLevel1,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Возвращает копию списка типов объектов для обратной совместимости.
        /// Это не основной источник архитектурной классификации и не переменная, которую нужно мутировать.
        /// </summary>
        public static List<string> GetFixedObjectTypeNames()
        {
            // The order is the enum names first, then the extra types in table order.
            return FixedObjectTypeNames.ToList();
        }

        public static List<AIExecutionObjectTypeDescriptor> CreateAdditionalDescriptors()
        {
            // Produces one new descriptor per extra type, in table order. Each has a null GnType
            // and an empty DirectActions list.
            return AdditionalTypes
                .Select(item => new AIExecutionObjectTypeDescriptor
                {
                    Type = item.Type,
                    Name = item.Name,
                    OwnerType = item.OwnerType,
                    GnType = null,
                    DesignLevel = item.DesignLevel,
                    PlannedObjectAllowed = item.PlannedObjectAllowed,
                    DirectActions = new List<string>()
                })
                .ToList();
        }

        public static bool IsKnownType(string objectType)
        {
            if (string.IsNullOrWhiteSpace(objectType)) return false;
            // Trims and ignores case, so " area " counts as known.
            return FixedObjectTypeCanonicalNames.ContainsKey(objectType.Trim());
        }

        public static string NormalizeKnownType(string objectType)
        {
            if (string.IsNullOrWhiteSpace(objectType)) return null;
            string canonical;
            // For example, "areameasure" returns "AreaMeasure". Unknown names return null, not the
            // input.
            return FixedObjectTypeCanonicalNames.TryGetValue(objectType.Trim(), out canonical)
                ? canonical
                : null;
        }

        public static string GetDesignLevel(string objectType)
        {
            string canonical = NormalizeKnownType(objectType);

            if (string.IsNullOrWhiteSpace(canonical))
                return null;

            // The table wins over the switch. For example, "AreaFormatting" gives implementation
            // from the table, while "Report" is absent from the table and gets design_l1 from the
            // switch.
            ExtraObjectTypeDefinition extra = AdditionalTypes.FirstOrDefault(item =>
                string.Equals(item.Type, canonical, StringComparison.OrdinalIgnoreCase));

            return extra == null
                ? GetGnTypeDesignLevel(canonical)
                : extra.DesignLevel;
        }

        public static bool IsPlannedObjectAllowed(string objectType)
        {
            string canonical = NormalizeKnownType(objectType);
            if (string.IsNullOrWhiteSpace(canonical)) return false;

            ExtraObjectTypeDefinition extra = AdditionalTypes.FirstOrDefault(item =>
                string.Equals(item.Type, canonical, StringComparison.OrdinalIgnoreCase));

            // For extra types the table flag decides, even where the level alone would say
            // otherwise. AreaDictionary is design_l2 yet allowed.
            if (extra == null)
                return IsGnTypePlannedObjectAllowed(canonical);

            return extra.PlannedObjectAllowed;
        }

        public static List<string> GetDesignPlannedObjectTypeNames()
        {
            // Filters the combined name list, so the result holds allowed extra types as well as
            // design_l1 gn types, in enum-then-table order.
            return FixedObjectTypeNames
                .Where(IsPlannedObjectAllowed)
                .ToList();
        }

        /// <summary>
        /// Устаревшее имя для обратной совместимости. Теперь возвращает типы уровня проектирования,
        /// допустимые как самостоятельные записи execution-плана.
        /// </summary>
        public static List<string> GetDesignLevel1ObjectTypeNames()
        {
            return GetDesignPlannedObjectTypeNames();
        }

        /// <summary>
        /// Canonical action/object-type normalization for operations that semantic research
        /// can see under several outer object types. The operation code is authoritative:
        /// the same outer object type is resolved to a specific type by its operation code.
        /// </summary>
        public static string GetCanonicalOperationObjectType(AISemanticOperationDescriptor operation)
        {
            if (operation == null) return null;

            // The raw type is trimmed. A null operation code becomes empty, so none of the
            // code-specific branches below can match.
            string rawObjectType = (operation.SemanticObjectType ?? string.Empty).Trim();
            string code = operation.OperationCode ?? string.Empty;

            // The code checks run only for these raw types. An unmatched code falls through to the
            // general normalization at the end.
            if (string.Equals(rawObjectType, "AreaAxisFilter", StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals(code, "GnSetAreaVerticalFilter_9", StringComparison.OrdinalIgnoreCase))
                    return "AreaVerticalAxisFilter";
                if (string.Equals(code, "GnSetAreaHorizontalFilter_9", StringComparison.OrdinalIgnoreCase))
                    return "AreaHorizontalAxisFilter";
            }

            if (string.Equals(rawObjectType, "Selection", StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals(code, "GnDefineSelection_21", StringComparison.OrdinalIgnoreCase))
                    return "ActionGroupSelection";
                if (string.Equals(code, "GnDefineSelection_3", StringComparison.OrdinalIgnoreCase))
                    return "WorkbookWithDicSelection";
                if (string.Equals(code, "GnDefineSelection_5", StringComparison.OrdinalIgnoreCase))
                    return "WorksheetWithDicSelection";
            }

            if (string.Equals(rawObjectType, "ExternalDataMapping", StringComparison.OrdinalIgnoreCase))
            {
                // Unlike the other comparisons in this method, this switch is case-sensitive.
                switch (code)
                {
                    case "GnConfigureExternalDataMapping_13": return "DBImportMapping";
                    case "GnConfigureExternalDataMapping_14": return "DBExportMapping";
                    case "GnConfigureExternalDataMapping_19": return "WebImportMapping";
                    case "GnConfigureExternalDataMapping_20": return "WebExportMapping";
                    case "GnConfigureExternalDataMapping_23": return "FileImportMapping";
                    case "GnConfigureExternalDataMapping_24": return "FileExportMapping";
                    case "GnConfigureExternalDataMapping_25": return "ExcelImportMapping";
                    case "GnConfigureExternalDataMapping_17": return "PythonProgrammMapping";
                }
            }

            // Both results are the types DoesNotRequireObjectId recognizes, and they have no owner
            // in the table.
            if (string.Equals(rawObjectType, "VersionParameter", StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals(code, "ADMIN_DEVELOPMENT_VERSION_PARAMETERS_EDIT", StringComparison.OrdinalIgnoreCase))
                    return "DevelopmentVersionParameterValues";
                if (string.Equals(code, "ADMIN_VERSION_PARAMETERS_STRUCTURE_EDIT", StringComparison.OrdinalIgnoreCase))
                    return "VersionParameterStructure";
            }

            // An unknown type comes back as the trimmed raw text rather than null. For example, "
            // Foo " gives "Foo".
            string normalized = NormalizeKnownType(rawObjectType);
            return normalized ?? rawObjectType;
        }

        public static bool UsesOwnerObjectId(string objectType)
        {
            string canonical = NormalizeKnownType(objectType);
            if (string.IsNullOrWhiteSpace(canonical)) return false;

            // True only for extra types with an owner. Every table row except the two
            // version-parameter types has one, and gn types always give false.
            return AdditionalTypes.Any(item =>
                string.Equals(item.Type, canonical, StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(item.OwnerType));
        }

        /// <summary>
        /// Некоторые панели редактируют глобальное состояние и идентифицируются только окном.
        /// Они не являются card descriptor/resource и не должны получать фиктивный object_id.
        /// </summary>
        public static bool DoesNotRequireObjectId(string objectType)
        {
            // Compares exact names, ignoring case, without trimming or normalizing.
            return string.Equals(objectType, "DevelopmentVersionParameterValues", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(objectType, "VersionParameterStructure", StringComparison.OrdinalIgnoreCase);
        }

        public static string GetOwnerType(string objectType)
        {
            // Unlike the other lookups, the input is neither trimmed nor normalized. The owner
            // text is returned as stored, for example "UserDictionary|SystemDictionary", without
            // being split.
            ExtraObjectTypeDefinition extra = AdditionalTypes.FirstOrDefault(item =>
                string.Equals(item.Type, objectType, StringComparison.OrdinalIgnoreCase));
            return extra == null ? null : extra.OwnerType;
        }

        public static string[] GetPlannedExecutionActions()
        {
            // A new array on each call. "reuse" and "modify" are not among the
            // AIDirectActionCatalog codes.
            return new[]
            {
                "create", "reuse", "edit", "delete", "edit_properties", "move", "copy", "configure", "modify"
            };
        }

        /// <summary>
        /// One row of the extra-type table. Name holds a display label, and OwnerType is null for
        /// types without an owner object.
        /// </summary>
        private sealed class ExtraObjectTypeDefinition
        {
            public string Type;
            public string Name;
            public string OwnerType;
            public string DesignLevel;
            public bool PlannedObjectAllowed;

            public ExtraObjectTypeDefinition(
                string type,
                string name,
                string ownerType,
                string designLevel,
                bool plannedObjectAllowed)
            {
                Type = type;
                Name = name;
                OwnerType = ownerType;
                DesignLevel = designLevel;
                PlannedObjectAllowed = plannedObjectAllowed;
            }
        }

        /// <summary>
        /// Типы дополняют имена перечисления типов объектов и не имеют собственного gn_type.
        /// design_l1 — самостоятельная запись execution-плана.
        /// Owner задан только для вложенных объектов; object_id владельца привязывает такой тип к проектному объекту.
        /// </summary>
        private static readonly ExtraObjectTypeDefinition[] AdditionalTypes = new[]
        {
            // design_l1
            new ExtraObjectTypeDefinition("AreaMeasure", "Показатели области", "Area", AIScopeObjectTypeCatalog.DesignLevel1, true),

            // design_l2
            new ExtraObjectTypeDefinition("AreaDictionary", "Справочники области", "Area", AIScopeObjectTypeCatalog.DesignLevel2, true),
            new ExtraObjectTypeDefinition("AreaSelection", "Отбор справочника области", "Area", AIScopeObjectTypeCatalog.DesignLevel2, true),
            new ExtraObjectTypeDefinition("AreaDisplayedFields", "Отображаемые поля области", "Area", AIScopeObjectTypeCatalog.DesignLevel2, true),

            // implementation
            new ExtraObjectTypeDefinition("AreaFormatting", "Форматирование области", "Area", AIScopeObjectTypeCatalog.ImplementationLevel, false),
            new ExtraObjectTypeDefinition("AreaDictionaryFormat", "Формат справочника области", "Area", AIScopeObjectTypeCatalog.ImplementationLevel, false),
            new ExtraObjectTypeDefinition("AreaMeasureDataFormat", "Формат данных показателя области", "Area", AIScopeObjectTypeCatalog.ImplementationLevel, false),

            // design_l2
            new ExtraObjectTypeDefinition("AreaMeasureFormula", "Формула показателя области", "Area", AIScopeObjectTypeCatalog.DesignLevel2, true),
            new ExtraObjectTypeDefinition("AreaMeasureFormulaSelection", "Отбор формулы показателя области", "Area", AIScopeObjectTypeCatalog.DesignLevel2, true),
            new ExtraObjectTypeDefinition("AreaMeasureFormulaHierarchyCalculation", "Расчет иерархии формулы показателя", "Area", AIScopeObjectTypeCatalog.DesignLevel2, true),
            new ExtraObjectTypeDefinition("AreaMeasureHeader", "Заголовок показателя области", "Area", AIScopeObjectTypeCatalog.DesignLevel2, true),

            // implementation; design_l2
            new ExtraObjectTypeDefinition("AreaAxisFormatRule", "Правило форматирования оси области", "Area", AIScopeObjectTypeCatalog.ImplementationLevel, false),
            new ExtraObjectTypeDefinition("AreaVerticalAxisFilter", "Фильтр вертикальной оси области", "Area", AIScopeObjectTypeCatalog.DesignLevel2, true),
            new ExtraObjectTypeDefinition("AreaHorizontalAxisFilter", "Фильтр горизонтальной оси области", "Area", AIScopeObjectTypeCatalog.DesignLevel2, true),

            // implementation; design_l1
            new ExtraObjectTypeDefinition("DictionaryValue", "Значения справочника", "UserDictionary|SystemDictionary", AIScopeObjectTypeCatalog.ImplementationLevel, false),
            new ExtraObjectTypeDefinition("SavedSelection", "Сохраненный отбор справочника", "UserDictionary|SystemDictionary", AIScopeObjectTypeCatalog.DesignLevel1, true),

            // design_l2
            new ExtraObjectTypeDefinition("CopyProfile", "Профиль копирования", "Copy", AIScopeObjectTypeCatalog.DesignLevel2, true),
            new ExtraObjectTypeDefinition("ActionGroupSelection", "Отбор группы операций", "ActionGroup", AIScopeObjectTypeCatalog.DesignLevel2, true),
            new ExtraObjectTypeDefinition("WorkbookWithDicSelection", "Отбор книги со справочником", "WorkbookWithDic", AIScopeObjectTypeCatalog.DesignLevel2, true),
            new ExtraObjectTypeDefinition("WorksheetWithDicSelection", "Отбор листа со справочником", "WorksheetWithDic", AIScopeObjectTypeCatalog.DesignLevel2, true),
            new ExtraObjectTypeDefinition("DBImportMapping", "Соответствие загрузки данных из БД", "DBImport", AIScopeObjectTypeCatalog.DesignLevel2, true),
            new ExtraObjectTypeDefinition("DBExportMapping", "Соответствие передачи данных в БД", "DBExport", AIScopeObjectTypeCatalog.DesignLevel2, true),
            new ExtraObjectTypeDefinition("WebImportMapping", "Соответствие загрузки данных из Web сервиса", "WebImport", AIScopeObjectTypeCatalog.DesignLevel2, true),
            new ExtraObjectTypeDefinition("WebExportMapping", "Соответствие передачи данных в Web сервис", "WebExport", AIScopeObjectTypeCatalog.DesignLevel2, true),
            new ExtraObjectTypeDefinition("FileImportMapping", "Соответствие загрузки данных из текстового файла", "FileImport", AIScopeObjectTypeCatalog.DesignLevel2, true),
            new ExtraObjectTypeDefinition("FileExportMapping", "Соответствие выгрузки данных в текстовый файл", "FileExport", AIScopeObjectTypeCatalog.DesignLevel2, true),
            new ExtraObjectTypeDefinition("ExcelImportMapping", "Соответствие загрузки данных из Excel", "ExcelImport", AIScopeObjectTypeCatalog.DesignLevel2, true),
            new ExtraObjectTypeDefinition("PythonProgrammMapping", "Соответствие данных программы Python", "PythonProgramm", AIScopeObjectTypeCatalog.DesignLevel2, true),

            // exploitation; design_l1
            new ExtraObjectTypeDefinition("DevelopmentVersionParameterValues", "Значения параметров версии разработки", null, AIScopeObjectTypeCatalog.ExploitationLevel, false),
            new ExtraObjectTypeDefinition("VersionParameterStructure", "Структура общих параметров расчетного модуля", null, AIScopeObjectTypeCatalog.DesignLevel1, true)
        };

        /// <summary>
        /// Static initializers run in textual order, so AdditionalTypes must stay above this field
        /// and this field above FixedObjectTypeCanonicalNames. Otherwise the type initializer reads
        /// a null array. Distinct ignores case and keeps the first spelling, so an enum name wins
        /// over an extra type with the same name.
        /// </summary>
        private static readonly string[] FixedObjectTypeNames = Enum.GetNames(typeof(MSHGnTypes))
            .Concat(AdditionalTypes.Select(item => item.Type))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Maps any case variant of a fixed/additional object type to its canonical spelling.
        private static readonly Dictionary<string, string> FixedObjectTypeCanonicalNames =
            FixedObjectTypeNames
                .ToDictionary(item => item, item => item, StringComparer.OrdinalIgnoreCase);
    }
}
