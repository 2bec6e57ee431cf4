namespace APIAccess.Properties
{
    /// <summary>
    /// Application settings of APIAccess. theKey1..theKey7 hold the encrypted access codes of
    /// the store, licence manager and activation database; they are not part of the sources and
    /// are empty here.
    /// </summary>
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string theKey1
        {
            get { return ((string)(this["theKey1"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string theKey2
        {
            get { return ((string)(this["theKey2"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string theKey3
        {
            get { return ((string)(this["theKey3"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string theKey4
        {
            get { return ((string)(this["theKey4"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string theKey5
        {
            get { return ((string)(this["theKey5"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string theKey6
        {
            get { return ((string)(this["theKey6"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string theKey7
        {
            get { return ((string)(this["theKey7"])); }
        }
    }
}
