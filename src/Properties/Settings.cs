using System.Configuration;

namespace ElveBex.Properties
{
    internal sealed partial class Settings
    {
        /// <summary>
        /// Mono's settings provider writes a value that was only read from its default as a blank, and reads the
        /// blank back in place of the default; a value set before the save is written as it is.
        /// </summary>
        public override void Save()
        {
            foreach (SettingsProperty property in Properties)
                this[property.Name] = this[property.Name];
            base.Save();
        }
    }
}
