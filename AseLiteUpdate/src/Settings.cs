/*
 * Exposes three read-only, application-scoped string settings through one shared instance: the
 * update folder, the update zip file name and the application folder.
 */
namespace AseLiteUpdate.Properties
{
    internal sealed class Settings : System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so it can be read from several threads; Default always
        /// hands back this same object.
        /// </summary>
        private static Settings defaultInstance = (Settings)System.Configuration.SettingsBase.Synchronized(new Settings());

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        /// <summary>
        /// Application scope gives no setter, so the value comes from configuration and cannot be
        /// changed through this class.
        /// </summary>
        [System.Configuration.ApplicationScopedSetting]
        public string UpdateDefaultPath
        {
            get
            {
                return (string)this["UpdateDefaultPath"];
            }
        }

        /// <summary>
        /// File pattern of the update zips, e.g. one file per version.
        /// </summary>
        [System.Configuration.ApplicationScopedSetting]
        public string UpdateZipFileName
        {
            get
            {
                return (string)this["UpdateZipFileName"];
            }
        }

        [System.Configuration.ApplicationScopedSetting]
        public string AppDefaultPath
        {
            get
            {
                return (string)this["AppDefaultPath"];
            }
        }
    }
}
