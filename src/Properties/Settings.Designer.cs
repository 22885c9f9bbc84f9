namespace SqlAServer.Properties
{
    /// <summary>
    /// The settings of Settings.settings; SqlAServer.exe.config (App.config) may change each of them.
    /// </summary>
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>Whether the debug log entries are written.</summary>
        [global::System.Configuration.ApplicationScopedSetting]
        [global::System.Configuration.DefaultSettingValue("False")]
        public bool DebugMode
        {
            get { return (bool)this["DebugMode"]; }
        }

        /// <summary>The folder a task's result files go to; environment variables are expanded.</summary>
        [global::System.Configuration.ApplicationScopedSetting]
        [global::System.Configuration.DefaultSettingValue(@"%USERPROFILE%\Documents\SqlA")]
        public string RepositoryPath
        {
            get { return (string)this["RepositoryPath"]; }
        }

        /// <summary>The folder holding Mongo\bin\mongod.exe and the data folder DB\.</summary>
        [global::System.Configuration.ApplicationScopedSetting]
        [global::System.Configuration.DefaultSettingValue(@"%LOCALAPPDATA%\SqlA")]
        public string SqlADBPath
        {
            get { return (string)this["SqlADBPath"]; }
        }

        /// <summary>Empty: mongod runs without authentication.</summary>
        [global::System.Configuration.ApplicationScopedSetting]
        [global::System.Configuration.DefaultSettingValue("")]
        public string SqlADBUser
        {
            get { return (string)this["SqlADBUser"]; }
        }

        [global::System.Configuration.ApplicationScopedSetting]
        [global::System.Configuration.DefaultSettingValue("")]
        public string SqlADBPassword
        {
            get { return (string)this["SqlADBPassword"]; }
        }
    }
}
