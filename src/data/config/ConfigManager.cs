/*
 * Persists the launcher settings held in the static ConfigFileVariables fields as indented JSON in
 * the application's base directory, and reads them back. ConfigFile is the bridge in both
 * directions. Its property initializers copy the live static values when it is constructed, so
 * saving serializes the current settings. On load, Json.NET first builds it through its default
 * constructor and then overwrites only the properties the JSON contains, and the results are
 * copied back. InitializeConfig runs at start and picks one of the two.
 */
using Newtonsoft.Json;
using System.IO;

namespace DrataZa.data.config
{
    /// <summary>
    /// Keeps the ConfigFileVariables fields in one JSON file beside the executable.
    /// </summary>
    public static class ConfigManager
    {
        /// <summary>
        /// Built from the base directory rather than the working directory, so the file is found
        /// next to the running assembly however the process is started.
        /// </summary>
        public static readonly string ConfigFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VALRALIN-Config.json");

        /// <summary>
        /// Each new instance is a snapshot of ConfigFileVariables taken at that moment, because
        /// every initializer reads the static field.
        /// </summary>
        private class ConfigFile
        {
            public string launcherVersion { get; set; } = ConfigFileVariables.launcherVersion;
            public string launchPadVersion { get; set; } = ConfigFileVariables.launchPadVersion;
            public string WoWInstallDirectory { get; set; } = ConfigFileVariables.WoWInstallDirectory;
            public bool WoWInstalled { get; set; } = ConfigFileVariables.WoWInstalled;
            public string SWGInstallDirectory { get; set; } = ConfigFileVariables.SWGInstallDirectory;
            public bool SWGInstalled { get; set; } = ConfigFileVariables.SWGInstalled;
        }

        // Loads the saved settings, or writes the defaults when there is no file yet.
        public static void InitializeConfig()
        {
            if (File.Exists(ConfigFilePath))
                LoadConfig();
            else
                SaveConfig();
        }

        // A field missing from the file keeps its current value.
        public static void LoadConfig()
        {
            // Checked again because LoadConfig is public and can be called when InitializeConfig
            // has not confirmed that the file exists.
            if (!File.Exists(ConfigFilePath)) return;
            var config = JsonConvert.DeserializeObject<ConfigFile>(File.ReadAllText(ConfigFilePath));
            // Json.NET gives null for empty text or a literal null, and the settings are then left
            // untouched.
            if (config == null) return;

            ConfigFileVariables.launcherVersion = config.launcherVersion;
            ConfigFileVariables.launchPadVersion = config.launchPadVersion;
            ConfigFileVariables.WoWInstallDirectory = config.WoWInstallDirectory;
            ConfigFileVariables.WoWInstalled = config.WoWInstalled;
            ConfigFileVariables.SWGInstallDirectory = config.SWGInstallDirectory;
            ConfigFileVariables.SWGInstalled = config.SWGInstalled;
        }

        public static void SaveConfig()
        {
            // Replaces the whole file on every save, so whatever the static fields hold at this
            // moment becomes the stored state.
            File.WriteAllText(ConfigFilePath, JsonConvert.SerializeObject(new ConfigFile(), Formatting.Indented));
        }
    }
}
