/*
 * Covers the round trip between the static settings and the JSON file. The constructor and Dispose
 * both delete the file, so each test starts without one and leaves none behind. File.Delete does
 * nothing when the file is absent. The settings are static and shared, so tests that change them
 * put the originals back.
 */
using DrataZa.data.config;
using Newtonsoft.Json.Linq;

namespace DrataZa.Tests
{
    public class ConfigManagerTests : IDisposable
    {
        public ConfigManagerTests() => File.Delete(ConfigManager.ConfigFilePath);
        public void Dispose() => File.Delete(ConfigManager.ConfigFilePath);

        [Fact]
        public void SavedSettingsComeBackOnLoad()
        {
            // The original directories are kept so they can be restored, which stops later tests
            // from seeing the test paths.
            string wowDir = ConfigFileVariables.WoWInstallDirectory, swgDir = ConfigFileVariables.SWGInstallDirectory;
            ConfigFileVariables.WoWInstallDirectory = "/games/wow";
            ConfigFileVariables.WoWInstalled = true;
            ConfigFileVariables.SWGInstallDirectory = "/games/swg";
            ConfigFileVariables.SWGInstalled = true;
            // The file now holds "/games/wow", true, "/games/swg", true.
            ConfigManager.SaveConfig();

            // Resetting before loading proves that the asserted values come from the file and not
            // from memory.
            ConfigFileVariables.WoWInstallDirectory = wowDir;
            ConfigFileVariables.WoWInstalled = false;
            ConfigFileVariables.SWGInstallDirectory = swgDir;
            ConfigFileVariables.SWGInstalled = false;
            ConfigManager.LoadConfig();

            Assert.Equal("/games/wow", ConfigFileVariables.WoWInstallDirectory);
            Assert.True(ConfigFileVariables.WoWInstalled);
            Assert.Equal("/games/swg", ConfigFileVariables.SWGInstallDirectory);
            Assert.True(ConfigFileVariables.SWGInstalled);

            // At start an existing file is loaded, not overwritten by the defaults.
            ConfigFileVariables.WoWInstallDirectory = wowDir;
            ConfigFileVariables.SWGInstallDirectory = swgDir;
            // The file written above still exists, so InitializeConfig takes the load branch and
            // must not overwrite it with the reset values.
            ConfigManager.InitializeConfig();
            Assert.Equal("/games/wow", ConfigFileVariables.WoWInstallDirectory);

            // Both flags go back to false, which InitializeWithoutFileWritesTheDefaults relies on
            // when it expects false defaults.
            ConfigFileVariables.WoWInstallDirectory = wowDir;
            ConfigFileVariables.WoWInstalled = false;
            ConfigFileVariables.SWGInstallDirectory = swgDir;
            ConfigFileVariables.SWGInstalled = false;
        }

        [Fact]
        public void InitializeWithoutFileWritesTheDefaults()
        {
            // The constructor removed the file, so this takes the save branch and writes the
            // current values.
            ConfigManager.InitializeConfig();

            var saved = JObject.Parse(File.ReadAllText(ConfigManager.ConfigFilePath));
            Assert.Equal("0.1.2", (string?)saved["launcherVersion"]);
            Assert.Equal("0.0.4", (string?)saved["launchPadVersion"]);
            // The directories are compared with the live fields, because ConfigFile copies
            // whatever they hold and no fixed default is asserted.
            Assert.Equal(ConfigFileVariables.WoWInstallDirectory, (string?)saved["WoWInstallDirectory"]);
            Assert.Equal(ConfigFileVariables.SWGInstallDirectory, (string?)saved["SWGInstallDirectory"]);
            // This holds only while no earlier test leaves the install flags true.
            Assert.False((bool?)saved["WoWInstalled"]);
            Assert.False((bool?)saved["SWGInstalled"]);
        }
    }
}
