namespace schemaeditor.Properties
{
    /// <summary>
    /// The user's settings (Settings.settings): the hub URI and its history, and the folder that
    /// generated code is written to.
    /// </summary>
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>The URI of the hub last connected to.</summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("tcp://localhost:4005")]
        public string Remote
        {
            get { return ((string)(this["Remote"])); }
            set { this["Remote"] = value; }
        }

        /// <summary>The URIs connected to before, separated by '|'.</summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string RemoteHistory
        {
            get { return ((string)(this["RemoteHistory"])); }
            set { this["RemoteHistory"] = value; }
        }

        /// <summary>The folder generated code is written to.</summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string OutputFolder
        {
            get { return ((string)(this["OutputFolder"])); }
            set { this["OutputFolder"] = value; }
        }
    }
}
