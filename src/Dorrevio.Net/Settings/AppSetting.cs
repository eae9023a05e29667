/*
 * Each setting is looked up by its enum member's name, so every member must match a key in
 * Settings exactly.
 */
using System.Collections.Generic;

namespace Dorrevio.Net.Settings
{
    // The names of the settings in the config's appSetting section.
    public enum WEBSITE_SETTING
    {
        ConnectionString,
        GallerelIdentityUrl,
        GallerelAdminUserName,
        GallerelAdminPassword,
        UserNameEraser,
        PasswordEraser
    }

    public static class AppSetting
    {
        public static Dictionary<string, string> Settings { get; set; } = new Dictionary<string, string>();

        internal static string Get(WEBSITE_SETTING name)
        {
            // A missing key throws KeyNotFoundException instead of returning null.
            return Settings[name.ToString()];
        }
    }
}
