/*
 * Keeps the file paths for the setting files and the one set of JSON serializer options used for
 * every read and write. The paths are plain static fields, null until a caller assigns them. The
 * options stay null until SetJsonSettings runs, and the settings base constructor calls it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace PcdmisSettings
{
    public class PcdmisSettingsManager
    {
        static JsonSerializerSettings serializerSettings = null;

        static string hiddenSettingFileName;
        static string userSettingFileName;
        static string systemSettingFileName;
        static string defaultSettingFileName;
        static string licenseFileName;

        public static string HiddenSettingFileName { get => hiddenSettingFileName; set => hiddenSettingFileName = value; }
        public static string UserSettingFileName { get => userSettingFileName; set => userSettingFileName = value; }
        public static string SystemSettingFileName { get => systemSettingFileName; set => systemSettingFileName = value; }
        public static string DefaultSettingFileName { get => defaultSettingFileName; set => defaultSettingFileName = value; }
        public static string LicenseFileName { get => licenseFileName; set => licenseFileName = value; }

        /// <summary>
        /// Replaces the options on each call: indented output, with enums written and read as their
        /// names rather than numbers.
        /// </summary>
        public static void SetJsonSettings()
        {
            serializerSettings = new JsonSerializerSettings()
            {
                Formatting = Formatting.Indented,
                Converters = { new StringEnumConverter() }
            };
        }

        public static JsonSerializerSettings GetSerializerSettings()
        {
            return serializerSettings;
        }

    }
}
