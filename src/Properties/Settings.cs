using System.Configuration;

namespace ZenroTro.InsManager.Properties
{
    /// <summary>
    /// Application settings, read from InsManager.exe.config.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// Download server of the GRM subsidiary.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("http://localhost:8080/")]
        public string DownLoadURL_GRM
        {
            get { return (string)this["DownLoadURL_GRM"]; }
        }
    }
}
