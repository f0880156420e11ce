/*
 * Supplies PropertyGrid type converters. ListStringConverter turns a subclass's Values into the
 * drop-down list, and IsExclusive decides whether typed text outside the list is allowed. Most
 * subclasses only supply a fixed list or enum names. Roles and ConvLanguages also translate
 * between the stored code or object and the displayed name. DBConCollectionEditor sets the type of
 * item created in the collection editor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Globalization;
using System.Linq;

namespace ElveBex.DraroTro
{
    /// <summary>
    /// Строковое свойство PropertyGrid с выпадающим списком значений
    /// </summary>
    public abstract class ListStringConverter : StringConverter
    {
        /// <summary>Значения списка</summary>
        protected abstract IEnumerable<string> Values { get; }
        /// <summary>Истина - допускаются только значения списка</summary>
        protected virtual bool IsExclusive => false;

        /// <summary>
        /// Always true, so every derived converter shows a drop-down.
        /// </summary>
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context) => true;
        /// <summary>
        /// Non-exclusive by default, which lets the user type values not in the list.
        /// </summary>
        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context) => IsExclusive;
        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            // Values is re-read on every call, so lists taken from MSHFixesValues show their
            // contents at the moment the drop-down opens.
            return new StandardValuesCollection(Values.ToList());
        }
    }

    /// <summary>
    /// Формат данных файла обмена (MshTaskAction.FlDataFormat, MShDicWebResourceDb.FlDataFormat).
    /// Значения - те, что понимает ZENVIVOFileLoader.LoadFile/CreateFile.
    /// </summary>
    public class MSHDataFormat : ListStringConverter
    {
        /// <summary>
        /// The member names are the list entries, and Enum.GetNames orders them by value, which
        /// here is declaration order.
        /// </summary>
        public enum DataFormats
        {
            CSV,
            EXCEL,
            JSON
        }
        protected override IEnumerable<string> Values => Enum.GetNames(typeof(DataFormats));
        protected override bool IsExclusive => true;
    }

    /// <summary>
    /// Типы значений атрибутов и иерархий (ObjectValType)
    /// </summary>
    public class ListObjectTypeValues : ListStringConverter
    {
        /// <summary>
        /// IsExclusive is not overridden, so other type names can be typed.
        /// </summary>
        protected override IEnumerable<string> Values => new[] { "TEXT", "INTEGER", "LONG", "DOUBLE", "RELATION", "DATE", "BOOL" };
    }

    /// <summary>
    /// Кодировки текстовых файлов (имена для DefaultFunctions.GetEncoding)
    /// </summary>
    public class ListEncodingTypeValues : ListStringConverter
    {
        /// <summary>
        /// Not exclusive, so encoding names outside this list can be entered.
        /// </summary>
        protected override IEnumerable<string> Values => new[] { "utf-8", "windows-1251", "utf-16", "cp866", "koi8-r", "us-ascii" };
    }

    /// <summary>
    /// Тип БД соединения (значения, которые различает ZenviVoDBConnection)
    /// </summary>
    public class TypeDB : ListStringConverter
    {
        /// <summary>
        /// Exclusive, so only these four strings are accepted.
        /// </summary>
        protected override IEnumerable<string> Values => new[] { "MSAccess12.0", "MSSQL", "PostgreSQL", "SQLite" };
        protected override bool IsExclusive => true;
    }

    /// <summary>
    /// Тип БД репозитория (имена MShDbEngine)
    /// </summary>
    public class RepositoryDBType : ListStringConverter
    {
        /// <summary>
        /// The entries follow the MShDbEngine member names, so renaming a member changes the
        /// accepted stored string.
        /// </summary>
        protected override IEnumerable<string> Values => Enum.GetNames(typeof(MShDbEngine));
        protected override bool IsExclusive => true;
    }

    /// <summary>
    /// Тип справочника (источник загрузки LdSrc), см. описание DicProp_LdSrc_Desc
    /// </summary>
    public class MSHDicSrcLd : ListStringConverter
    {
        protected override IEnumerable<string> Values => new[] { "Attributes", "Configuration", "Parameters", "View", "Tasks", "Other" };
    }

    /// <summary>
    /// Роль пользователя: хранится код из MSHFixesValues.Roles, показывается наименование
    /// </summary>
    public class Roles : ListStringConverter
    {
        /// <summary>
        /// The stored and listed values are role codes, and ConvertTo shows each one as its name.
        /// </summary>
        protected override IEnumerable<string> Values => MSHFixesValues.Roles.Select(r => r.ObjCode);
        protected override bool IsExclusive => true;

        /// <summary>
        /// Turns a code into its role name for display. A code with no matching role falls back to
        /// the base conversion and is shown as is.
        /// </summary>
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value is string code)
            {
                // The code match is an exact, case-sensitive Equals.
                MShObject role = MSHFixesValues.Roles.Find(r => r.ObjCode.Equals(code));
                if (role != null) return role.ObjName;
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            // Any string coming from the grid is passed to NormalizeRoleCode; non-string values go
            // to the base conversion.
            if (value is string text) return ZenviVoParameters.NormalizeRoleCode(text);
            return base.ConvertFrom(context, culture, value);
        }
    }

    /// <summary>
    /// Язык интерфейса: объект из MSHFixesValues.Languages, показывается наименование
    /// </summary>
    public class ConvLanguages : TypeConverter
    {
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context) => true;
        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context) => true;
        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            // The standard values are the language objects themselves, so the property holds an
            // MShObject, not a string.
            return new StandardValuesCollection(MSHFixesValues.Languages);
        }

        /// <summary>
        /// Without this, PropertyGrid would not accept typed text for the property.
        /// </summary>
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string text)
            {
                // Text equal to either a language's name or its code returns that object, matched
                // case-sensitively, and the first match wins.
                MShObject lang = MSHFixesValues.Languages.Find(l => text.Equals(l.ObjName) || text.Equals(l.ObjCode));
                if (lang != null) return lang;
            }
            // Unmatched text reaches TypeConverter.ConvertFrom, which throws
            // NotSupportedException.
            return base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            // Language objects are displayed by ObjName.
            if (destinationType == typeof(string) && value is MShObject lang)
                return lang.ObjName;
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }

    /// <summary>
    /// Редактор списка соединений с БД (ZenviVoParameters.DBConParameters)
    /// </summary>
    public class DBConCollectionEditor : CollectionEditor
    {
        public DBConCollectionEditor(Type type) : base(type) { }

        /// <summary>
        /// The Add button creates ZenviVoBDConnectParameters items whatever the collection's
        /// declared element type is.
        /// </summary>
        protected override Type CreateCollectionItemType() => typeof(ZenviVoBDConnectParameters);
    }
}
