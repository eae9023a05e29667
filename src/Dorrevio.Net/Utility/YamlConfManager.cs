/*
 * Loads a YAML file whose top level maps section names to maps of string keys and values. The
 * result is kept in a static field, and its appSetting section is handed to AppSetting.
 */
using System.Collections.Generic;
using System.IO;

using YamlDotNet.Serialization;

using Dorrevio.Net.Settings;

namespace Dorrevio.Net.Utility
{
    public static class YamlConfManager
    {
        static Dictionary<string, Dictionary<string, string>> config;

        // Loads a config of sections of scalars; its appSetting section becomes AppSetting.Settings.
        public static void LoadYamlConfiguration(string path)
        {
            config = new DeserializerBuilder().Build()
                     .Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path));
            // A file with no appSetting section throws KeyNotFoundException here.
            AppSetting.Settings = config["appSetting"];
        }

        public static string GetScalarValue(string section, string key)
        {
            // This only works after LoadYamlConfiguration; before that call, config is null and
            // this throws.
            return config[section][key];
        }
    }
}
