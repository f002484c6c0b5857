namespace FileToHtmlDownloader.Properties
{
    // User-scoped settings of Properties/Settings.settings, kept in the user's user.config.
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default => defaultInstance;

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("")]
        public string LastSourceFolder
        {
            get => (string)this["LastSourceFolder"];
            set => this["LastSourceFolder"] = value;
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("")]
        public string LastFtpHost
        {
            get => (string)this["LastFtpHost"];
            set => this["LastFtpHost"] = value;
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("")]
        public string LastFtpUsername
        {
            get => (string)this["LastFtpUsername"];
            set => this["LastFtpUsername"] = value;
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("")]
        public string LastFtpPasswordEnc
        {
            get => (string)this["LastFtpPasswordEnc"];
            set => this["LastFtpPasswordEnc"] = value;
        }
    }
}
