/*
 * Job 5: the settings file, loaded, written and reset by ConfigManager as the mod starts.
 */
using System.IO;
using LongHaulOverhaul.Config;
using Xunit;

namespace LongHaulOverhaul.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void MenuLoadWritesDefaultsAndReadsChangedValueBack() => Sandbox.Run(() =>
        {
            var mod = TestHost.StartMenu();
            string file = TestHost.ConfigFile(mod);
            string text = File.ReadAllText(file);
            Assert.Contains("ConfigVersion=V5", text);
            Assert.Contains("BrakeForce=", text);

            File.WriteAllText(file, text.Replace("BrakeForce=" + ConfigManager.Settings.BrakeForce.ToString("F2"), "brakeforce=123.00"));
            ConfigManager.Initialize(mod);
            Assert.Equal(123f, ConfigManager.Settings.BrakeForce);
        });
    }
}
