namespace BelteVia.Properties
{
    /// <summary>
    /// The user's settings, kept per user by the settings provider; Settings.settings lists them.
    /// </summary>
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("true")]
        public string checkTrusted
        {
            get { return ((string)(this["checkTrusted"])); }
            set { this["checkTrusted"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool upgradeRequired
        {
            get { return ((bool)(this["upgradeRequired"])); }
            set { this["upgradeRequired"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool useTCP
        {
            get { return ((bool)(this["useTCP"])); }
            set { this["useTCP"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool windowsStart
        {
            get { return ((bool)(this["windowsStart"])); }
            set { this["windowsStart"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool appStart
        {
            get { return ((bool)(this["appStart"])); }
            set { this["appStart"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool wintun
        {
            get { return ((bool)(this["wintun"])); }
            set { this["wintun"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool TestUrl
        {
            get { return ((bool)(this["TestUrl"])); }
            set { this["TestUrl"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool trustEthernet
        {
            get { return ((bool)(this["trustEthernet"])); }
            set { this["trustEthernet"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("3.0.3")]
        public string Version
        {
            get { return ((string)(this["Version"])); }
            set { this["Version"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        public global::System.Collections.Specialized.StringCollection Macs
        {
            get { return ((global::System.Collections.Specialized.StringCollection)(this["Macs"])); }
            set { this["Macs"] = value; }
        }
    }
}
