/*
 * Lets PropertyGrid show names, descriptions and categories read from a resource class when they
 * are displayed, instead of fixed strings. Each attribute keeps the key and the resource type. On
 * access, it calls LocalizedResource.GetString, which finds the class's static ResourceManager
 * property by reflection and falls back to the key itself.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Resources;

namespace ElveBex.DraroTro
{
    /// <summary>
    /// Чтение строки по ключу из класса ресурсов (ResourcesLang.ForPropertyGrid и т.п.):
    /// берется его статическое свойство ResourceManager. Ключ без строки возвращается как есть.
    /// </summary>
    internal static class LocalizedResource
    {
        public static string GetString(string Key, Type ResourceType)
        {
            string Res = null;
            if (ResourceType != null && Key != null)
            {
                // Non-public static members are searched as well, because generated resource
                // classes normally expose ResourceManager as internal.
                PropertyInfo RmProp = ResourceType.GetProperty("ResourceManager", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (RmProp != null && RmProp.GetValue(null, null) is ResourceManager Rm)
                    Res = Rm.GetString(Key);
            }
            // A null key, a type without the property or a missing entry all return the key, so
            // the grid shows the raw key instead of failing.
            return Res ?? Key;
        }
    }

    /// <summary>
    /// Отображаемое имя свойства в PropertyGrid из ресурсов
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Event)]
    public class LocalizedDisplayNameAttribute : DisplayNameAttribute
    {
        private readonly string ResourceKey;
        private readonly Type ResourceType;

        /// <summary>
        /// The key also goes to the base constructor, but the override below ignores the base value
        /// and reads the resources on every access.
        /// </summary>
        public LocalizedDisplayNameAttribute(string ResourceKey, Type ResourceType) : base(ResourceKey)
        {
            this.ResourceKey = ResourceKey;
            this.ResourceType = ResourceType;
        }

        public override string DisplayName => LocalizedResource.GetString(ResourceKey, ResourceType);
    }

    /// <summary>
    /// Описание свойства в PropertyGrid из ресурсов
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public class LocalizedDescriptionAttribute : DescriptionAttribute
    {
        private readonly string ResourceKey;
        private readonly Type ResourceType;

        public LocalizedDescriptionAttribute(string ResourceKey, Type ResourceType) : base(ResourceKey)
        {
            this.ResourceKey = ResourceKey;
            this.ResourceType = ResourceType;
        }

        public override string Description => LocalizedResource.GetString(ResourceKey, ResourceType);
    }

    /// <summary>
    /// Категория свойства в PropertyGrid из ресурсов
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public class LocalizedCategoryAttribute : CategoryAttribute
    {
        private readonly Type ResourceType;

        /// <summary>
        /// Only the type is kept: CategoryAttribute passes the key to GetLocalizedString itself the
        /// first time Category is read, and caches the result.
        /// </summary>
        public LocalizedCategoryAttribute(string ResourceKey, Type ResourceType) : base(ResourceKey)
        {
            this.ResourceType = ResourceType;
        }

        protected override string GetLocalizedString(string value) => LocalizedResource.GetString(value, ResourceType);
    }
}
