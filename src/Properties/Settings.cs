using System.Configuration;

namespace RallaRix.Properties
{
    /// <summary>
    /// The user's settings: Port holds the unit type chosen at the last successful connect.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("-1")]
        public int Port
        {
            get { return (int)this["Port"]; }
            set { this["Port"] = value; }
        }
    }
}
