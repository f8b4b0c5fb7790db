using System.Configuration;

namespace AseLiteInstal.Properties
{
	/// <summary>
	/// Seteos de la aplicación: sus valores se leen de la sección applicationSettings del .exe.config.
	/// </summary>
	internal sealed class Settings : ApplicationSettingsBase
	{
		private static Settings defaultInstance = (Settings)Synchronized(new Settings());

		public static Settings Default
		{
			get { return defaultInstance; }
		}

		[ApplicationScopedSetting]
		public string InstallDefaultPath
		{
			get { return (string)this["InstallDefaultPath"]; }
		}

		[ApplicationScopedSetting]
		public string InstallZipFileName
		{
			get { return (string)this["InstallZipFileName"]; }
		}

		[ApplicationScopedSetting]
		public string AppDefaultPath
		{
			get { return (string)this["AppDefaultPath"]; }
		}
	}
}
