/*
 * Job 5: the settings file, loaded, written and reset by ConfigManager as the mod starts.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using LongHaulOverhaul.Config;
using TLDLoader;
using UnityEngine;
using Xunit;

namespace LongHaulOverhaul.Tests
{
    /// <summary>
    /// Each test runs in its own process through Sandbox.Run and starts the mod with
    /// TestHost.StartMenu, sometimes after WriteConfig has seeded Settings.cfg. The tests then
    /// check the file the mod writes, the values in ConfigManager.Settings, the warnings in the
    /// mod's log and the SettingChanged events that a reset fires.
    /// </summary>
    public class SettingsTests
    {
        /// <summary>
        /// Filled by the SettingChanged handler in the reset test and compared, sorted, with the
        /// marked fields, so a name announced twice or one never announced fails the comparison.
        /// </summary>
        private static readonly List<string> announced = new List<string>();

        /// <summary>
        /// Runs inside the beforeStart callback, before ModLoader.Load, so the mod finds this file
        /// the first time it reads its settings.
        /// </summary>
        private static void WriteConfig(string modsFolder, string text)
        {
            Directory.CreateDirectory(Path.Combine(modsFolder, "Config", "LongHaulOverhaul"));
            File.WriteAllText(Path.Combine(modsFolder, "Config", "LongHaulOverhaul", "Settings.cfg"), text);
        }

        [Fact]
        public void MenuLoadWritesDefaultsAndReadsChangedValueBack() => Sandbox.Run(() =>
        {
            var mod = TestHost.StartMenu();
            string file = TestHost.ConfigFile(mod);
            string text = File.ReadAllText(file);
            Assert.Contains("ConfigVersion=V5", text);
            Assert.Contains("BrakeForce=", text);

            // The replace only matches if the file holds the value formatted with two decimals.
            // The new key is lower case, so the assertion below passes only if keys are matched
            // without regard to case.
            File.WriteAllText(file, text.Replace("BrakeForce=" + ConfigManager.Settings.BrakeForce.ToString("F2"), "brakeforce=123.00"));
            ConfigManager.Initialize(mod);
            Assert.Equal(123f, ConfigManager.Settings.BrakeForce);
        });

        [Fact]
        public void BadValuesAreWarnedAndSkipped() => Sandbox.Run(() =>
        {
            TestHost.StartMenu(folder => WriteConfig(folder,
                "ConfigVersion=V5\nEnableWarningLogging=true\nBrakeForce=heavy\nEnableHUD=maybe\nTrailerBrakeKey=NoSuchKey\nMaxForwardTraction = 2.5\n"));
            // Each bad line must leave its default in place (300, false, LeftShift), while the
            // last line, with spaces around the equals sign, is still read as 2.5.
            ConfigSettings settings = ConfigManager.Settings;
            Assert.Equal((300f, false, KeyCode.LeftShift, 2.5f), (settings.BrakeForce, settings.EnableHUD, settings.TrailerBrakeKey, settings.MaxForwardTraction));

            EngineHost.Quit();
            // Quitting and running one more frame must leave exactly one log under PreviousLogs;
            // Single throws if there is none or more than one.
            EngineHost.Run(1);
            string log = File.ReadAllText(Directory.GetFiles(Path.Combine(ModLoader.ModsFolder, "Logs", "LongHaulOverhaul", "PreviousLogs")).Single());
            Assert.Contains("Failed to parse float for BrakeForce: heavy", log);
            Assert.Contains("Failed to parse bool for EnableHUD: maybe", log);
            Assert.Contains("Failed to parse KeyCode for TrailerBrakeKey: NoSuchKey", log);
        });

        [Fact]
        public void ResetToDefaultsRestoresAndAnnouncesEverySetting() => Sandbox.Run(() =>
        {
            var mod = TestHost.StartMenu(folder => WriteConfig(folder, "ConfigVersion=V5\nBrakeForce=5\nEnableHUD=true\n"));
            ConfigManager.SettingChanged += (name, value) => announced.Add(name);
            ConfigManager.ResetToDefaults();

            Assert.Equal((300f, false), (ConfigManager.Settings.BrakeForce, ConfigManager.Settings.EnableHUD));
            Assert.Contains("BrakeForce=300.00", File.ReadAllText(TestHost.ConfigFile(mod)));
            // GetFields returns public fields only, so only public fields carrying
            // ConfigSettingAttribute are expected among the announced names.
            var marked = typeof(ConfigSettings).GetFields().Where(f => f.GetCustomAttribute<ConfigSettingAttribute>() != null).Select(f => f.Name);
            Assert.Equal(marked.OrderBy(n => n), announced.OrderBy(n => n));
        });
    }
}
