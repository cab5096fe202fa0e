/*
 * Jobs 1-4 and 6-10: the loader starting the mod, the prefab fixers, the session log and its
 * filing on quit, the settings screen, the log viewer, the two popups and Harmony patching.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using HarmonyLib;
using LongHaulOverhaul.Config;
using LongHaulOverhaul.GeneralManagers;
using LongHaulOverhaul.Utility;
using LongHaulOverhaul.VehicleScripts;
using TLDLoader;
using UnityEngine;
using Xunit;

namespace LongHaulOverhaul.Tests
{
    /// <summary>
    /// Each test runs inside Sandbox.Run and starts the menu or the game through TestHost. It then
    /// checks what was left behind: files under the mods folder, the loader's lists and the text
    /// the engine host puts on screen.
    /// </summary>
    public class LoaderTests
    {
        /// <summary>
        /// Collects "name=value" strings from the SettingChanged handler in
        /// SettingsScreenChangesLandInTheFileAndReachListeners. The list is static and nothing in
        /// these tests empties it, so that test only checks it with Contains.
        /// </summary>
        private static readonly List<string> changes = new List<string>();

        /// <summary>A mod with the old add-on's ID, as the loader would list it.</summary>
        public class OldTrailerBrakes : Mod
        {
            /// <summary>
            /// This ID is what OldVersionWarningShowsFirstAndTheVersionPopupWaits depends on:
            /// loading this mod next to the real one is what brings up the old-version warning
            /// there.
            /// </summary>
            public override string ID => "BraleBexsTrailerBrakes";
            public override string Name => "Old trailer brakes";
            public override string Author => "test";
            public override string Version => "0.1";
        }

        /// <summary>
        /// Writes text as Settings.cfg under Config/LongHaulOverhaul in the given mods folder,
        /// creating the folders first. Tests pass it to TestHost.StartMenu as the setup step that
        /// receives that folder.
        /// </summary>
        private static void WriteConfig(string modsFolder, string text)
        {
            string folder = Path.Combine(modsFolder, "Config", "LongHaulOverhaul");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "Settings.cfg"), text);
        }

        /// <summary>
        /// Builds a path under Logs/LongHaulOverhaul in the loader's mods folder. With the default
        /// empty sub it gives the log root itself, and sub may be a nested path such as
        /// "PreviousLogs/previous_old0.log".
        /// </summary>
        private static string LogFolder(string sub = "") => Path.Combine(ModLoader.ModsFolder, "Logs", "LongHaulOverhaul", sub);

        /// <summary>
        /// Reads the whole of the current session log, latest.log, and throws if that file does not
        /// exist.
        /// </summary>
        private static string LatestLog() => File.ReadAllText(LogFolder("latest.log"));

        /// <summary>
        /// Gives all the text the engine host shows, for checks that only need a substring anywhere
        /// on screen rather than an exact entry of ScreenLines.
        /// </summary>
        private static string Screen() => EngineHost.ScreenText;

        /// <summary>
        /// Clicks the control with this label and then runs one frame, so that changed labels and
        /// the written config can be checked straight away.
        /// </summary>
        private static void ClickAndStep(string click)
        {
            EngineHost.Click(click);
            EngineHost.Run(1);
        }

        [Fact]
        public void LoaderListsTheModAndCallsItsCallbacks() => Sandbox.Run(() =>
        {
            TestHost.StartGame();
            Mod mod = Assert.Single(ModLoader.LoadedMods);
            // Joining ID, name and version with '|' checks all three in one assertion, so a
            // failure shows every field at once.
            Assert.Equal("LongHaulOverhaul|Long Haul Overhaul|1.1.8", $"{mod.ID}|{mod.Name}|{mod.Version}");
            Assert.True(mod.LoadInMenu && mod.LoadInDB);
            Assert.True(File.Exists(TestHost.ConfigFile(mod)));                                  // OnMenuLoad
            Assert.NotNull(itemdatabase.d.gutanfuto.GetComponent<TrailerLoadFixer>());          // DbLoad
            Assert.Single(TrailerListDataStore.OrderedTrailerList);                             // OnLoad

            // The settings are drawn during a frame, so one frame runs before the screen lines are
            // read.
            ModLoader.OpenSettings(mod);
            EngineHost.Run(1);
            Assert.Contains("[▶ TrailerBrakes]", EngineHost.ScreenLines);                        // Config
        });

        [Fact]
        public void DbLoadFixesEachPrefabOnceEvenWhenCalledAgain() => Sandbox.Run(() =>
        {
            TestHost.StartGame();
            // StartGame has already run the database load, so this is the second call; finding a
            // single component on each prefab afterwards shows that the fixers skip prefabs they
            // already fixed.
            ModLoader.DatabaseLoaded();
            itemdatabase db = itemdatabase.d;
            // Each of the four trailer prefab fields listed here must hold exactly one
            // TrailerLoadFixer.
            foreach (GameObject trailer in new[] { db.gbus02Utanfuto, db.gbus02UtanfutoFull, db.gutanfuto, db.gutanfutofull })
            {
                Assert.Single(trailer.GetComponents<TrailerLoadFixer>());
            }
            Assert.Single(db.gtowinghook.GetComponents<OverhauledTowHook>());
            // GetFields with no flags returns only public fields, so every public GameObject field
            // of itemdatabase must carry exactly one DebugPhysicsLocker.
            foreach (var field in typeof(itemdatabase).GetFields().Where(f => f.FieldType == typeof(GameObject)))
            {
                Assert.Single(((GameObject)field.GetValue(db)).GetComponents<DebugPhysicsLocker>());
            }
        });

        [Fact]
        public void MissingPrefabFieldIsLoggedAsErrorAndTheSessionFiledUnderErrors() => Sandbox.Run(() =>
        {
            TestHost.StartMenu();
            // The database is created with the tow hook prefab set to null before DatabaseLoaded
            // runs, so the loader meets a missing field and has to report it while the test
            // carries on.
            GameHost.CreateDatabase().gtowinghook = null;
            ModLoader.DatabaseLoaded();
            // Log lines have the form "| Level padded to a column | message", so this string
            // matches the padded Error column as well as the message.
            Assert.Contains("| Error      | gtowinghook not found in itemdatabase.d!", LatestLog());

            // Running a frame after Quit lets the quit handling finish. A session that logged an
            // error is filed under Errors, and nothing of it reaches PreviousLogs.
            EngineHost.Quit();
            EngineHost.Run(1);
            Assert.Contains("gtowinghook not found", File.ReadAllText(Assert.Single(Directory.GetFiles(LogFolder("Errors")))));
            Assert.Empty(Directory.GetFiles(LogFolder("PreviousLogs")));
        });

        [Fact]
        public void SessionLogWritesEnabledLevelsAtOnceAndCachesWarnings() => Sandbox.Run(() =>
        {
            // Info and warning logging are on, and Bogus is an unknown key. The info line is in
            // latest.log at once and no Debug line is written. The unknown-setting warning is
            // missing here because warnings are cached, and it only shows up once the session is
            // filed on quit.
            TestHost.StartMenu(folder => WriteConfig(folder, "ConfigVersion=V5\nEnableInfoLogging=true\nEnableWarningLogging=true\nBogus=1\n"));
            string log = LatestLog();
            Assert.Contains("| Info       | Config loaded successfully.", log);
            Assert.DoesNotContain("| Debug ", log);
            Assert.DoesNotContain("Unknown setting: Bogus", log);
        });

        [Fact]
        public void LatestLogRotatesAtFiveMiB() => Sandbox.Run(() =>
        {
            TestHost.StartMenu();
            // Pads latest.log with 5 MiB (5,242,880 bytes) of 'x' so that the next write finds it
            // at the limit. That write moves the full file to latest_1.log and starts a fresh
            // latest.log holding only the new line.
            File.AppendAllText(LogFolder("latest.log"), new string('x', 5 * 1024 * 1024));
            DebugLogManager.WriteLog("after rotation", "Error");
            // The check uses >= because latest_1.log holds the padding plus whatever the session
            // had already written.
            Assert.True(new FileInfo(LogFolder("latest_1.log")).Length >= 5 * 1024 * 1024);
            Assert.Contains("after rotation", LatestLog());
            Assert.DoesNotContain("xxx", LatestLog());
        });

        [Fact]
        public void LeftoverLogWithoutEndMarkerIsFiledAsCrashOnNextStart() => Sandbox.Run(() =>
        {
            // The setup leaves a latest.log without the END_OF_LOG_SESSION marker, as a session
            // that stopped without quitting would, and start-up files it into CrashLogs.
            TestHost.StartMenu(folder =>
            {
                Directory.CreateDirectory(Path.Combine(folder, "Logs", "LongHaulOverhaul"));
                File.WriteAllText(Path.Combine(folder, "Logs", "LongHaulOverhaul", "latest.log"), "crashed session\n");
            });
            string crash = Assert.Single(Directory.GetFiles(LogFolder("CrashLogs")));
            Assert.Contains("crashed session", File.ReadAllText(crash));

            // A log that ends with the marker counts as a clean session: Initialize removes
            // latest.log and adds no second crash log.
            File.WriteAllText(LogFolder("latest.log"), "clean session | END_OF_LOG_SESSION\n");
            DebugLogManager.Initialize();
            Assert.Single(Directory.GetFiles(LogFolder("CrashLogs")));
            Assert.False(File.Exists(LogFolder("latest.log")));
        });

        [Fact]
        public void QuitEndsTheSessionAndMergesItIntoPreviousLogs() => Sandbox.Run(() =>
        {
            // This uses the same config as the caching test, so the warning cached at start-up has
            // to appear in the filed session.
            TestHost.StartMenu(folder => WriteConfig(folder, "ConfigVersion=V5\nEnableInfoLogging=true\nEnableWarningLogging=true\nBogus=1\n"));
            EngineHost.Quit();
            EngineHost.Run(1);
            Assert.False(File.Exists(LogFolder("latest.log")));
            // The session becomes exactly one file in PreviousLogs. It holds the flushed warning
            // and the info line, and its last line is the end marker.
            string[] lines = File.ReadAllLines(Assert.Single(Directory.GetFiles(LogFolder("PreviousLogs"))));
            Assert.Contains(lines, l => l.Contains("| Warning   | Unknown setting: Bogus. Ignoring."));
            Assert.Contains(lines, l => l.Contains("Config loaded successfully."));
            Assert.EndsWith("END_OF_LOG_SESSION", lines.Last());
        });

        [Fact]
        public void QuitKeepsTheNewestFivePreviousLogs() => Sandbox.Run(() =>
        {
            TestHost.StartMenu(folder => WriteConfig(folder, "ConfigVersion=V5\nEnableInfoLogging=true\n"));
            // Five old logs are written 20 ms apart, so their write times are strictly ordered
            // with previous_old0 the oldest. The quit adds a sixth file, and keeping five means
            // only previous_old0 goes.
            for (int i = 0; i < 5; i++)
            {
                File.WriteAllText(LogFolder($"PreviousLogs/previous_old{i}.log"), "old");
                System.Threading.Thread.Sleep(20);
            }
            EngineHost.Quit();
            EngineHost.Run(1);
            string[] names = Directory.GetFiles(LogFolder("PreviousLogs")).Select(Path.GetFileName).ToArray();
            Assert.Equal(5, names.Length);
            Assert.DoesNotContain("previous_old0.log", names);
            Assert.Contains("previous_old1.log", names);
        });

        [Fact]
        public void SettingsScreenChangesLandInTheFileAndReachListeners() => Sandbox.Run(() =>
        {
            Mod mod = TestHost.StartMenu();
            // Values reach listeners through their own ToString, so the bool shows up here as
            // False while the file stores false.
            ConfigManager.SettingChanged += (name, value) => changes.Add($"{name}={value}");
            ModLoader.OpenSettings(mod);
            EngineHost.Run(1);
            Assert.Contains("[▶ TrailerBrakes]", EngineHost.ScreenLines);
            // Sections start collapsed, with ▶ on the header and their settings hidden. Clicking
            // the header turns it to ▼ and shows them.
            Assert.DoesNotContain("Enable Trailer Brakes", Screen());

            ClickAndStep("▶ TrailerBrakes");
            Assert.Contains("[▼ TrailerBrakes]", EngineHost.ScreenLines);
            // Clicking a toggle flips it, and its label changes from ON to OFF.
            ClickAndStep("Enable Trailer Brakes: ON");
            Assert.Contains("[Enable Trailer Brakes: OFF]", EngineHost.ScreenLines);
            // Text typed into an input box is committed on Return, and the next frame applies it.
            // The file stores floats with two decimals, so 1.5 is written as 1.50.
            EngineHost.Type("InputBox_BrakeForce", "1.5");
            EngineHost.PressKey(KeyCode.Return);
            EngineHost.Run(1);
            // After the rebind click, the next key pressed (B here) is stored under its KeyCode
            // name.
            ClickAndStep("Rebind Trailer Brake Key");
            EngineHost.PressKey(KeyCode.B);
            EngineHost.Run(1);

            string cfg = File.ReadAllText(TestHost.ConfigFile(mod));
            Assert.Contains("EnableTrailerBrakes=false", cfg);
            Assert.Contains("BrakeForce=1.50", cfg);
            Assert.Contains("TrailerBrakeKey=B", cfg);
            Assert.Contains("EnableTrailerBrakes=False", changes);

            // Under a culture that writes a decimal comma, the box's own text is taken as written.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            EngineHost.Type("InputBox_BrakeForce", "2,5");
            EngineHost.PressKey(KeyCode.Return);
            EngineHost.Run(1);
            // The comparison is exact, and 2.5 is exactly representable as a float, so the decimal
            // comma has to be read as the decimal point.
            Assert.Equal(2.5f, ConfigManager.Settings.BrakeForce);
        });

        [Fact]
        public void DropdownChoiceShowsItsDependentSettingsAndResetRestoresDefaults() => Sandbox.Run(() =>
        {
            Mod mod = TestHost.StartMenu();
            ModLoader.OpenSettings(mod);
            EngineHost.Run(1);
            // Opens Auto-Shift. Under the default mode, Max Wheel Torque, the dynamic torque curve
            // toggle is shown and the RPM target field is not.
            ClickAndStep("▶ Auto-Shift");
            Assert.Contains("[Enable Dynamic Torque Curve: ON]", EngineHost.ScreenLines);
            Assert.DoesNotContain("RPM Target (%)", EngineHost.ScreenLines);
            // Clicking the dropdown's current value opens its list, and clicking RPM Target picks
            // it. The settings on screen swap over, and the new mode is saved at once.
            ClickAndStep("Max Wheel Torque");
            ClickAndStep("RPM Target");
            Assert.Contains("RPM Target (%)", EngineHost.ScreenLines);
            Assert.DoesNotContain("[Enable Dynamic Torque Curve: ON]", EngineHost.ScreenLines);
            Assert.Contains("AutoShiftMode=RPM Target", File.ReadAllText(TestHost.ConfigFile(mod)));

            // Reset writes the default values back to the file and collapses the section again.
            ClickAndStep("Reset to Defaults");
            Assert.Contains("AutoShiftMode=Max Wheel Torque", File.ReadAllText(TestHost.ConfigFile(mod)));
            Assert.Contains("[▶ Auto-Shift]", EngineHost.ScreenLines);
        });

        [Fact]
        public void SaveLogWritesANamedManualLog() => Sandbox.Run(() =>
        {
            Mod mod = TestHost.StartMenu(folder => WriteConfig(folder, "ConfigVersion=V5\nEnableInfoLogging=true\n"));
            ModLoader.OpenSettings(mod);
            EngineHost.Run(1);
            // The settings screen shows the session log, so the info line logged at start-up is
            // visible there.
            Assert.Contains(EngineHost.ScreenLines, l => l.Contains("Config loaded successfully."));
            // The name contains '/', but the saved file starts with manual_run_1_, so the slash
            // becomes '_' and the file stays directly in ManualLogs.
            EngineHost.Type("LogNameInput", "run/1");
            ClickAndStep("Save Log");
            string manual = Assert.Single(Directory.GetFiles(LogFolder("ManualLogs")));
            Assert.StartsWith("manual_run_1_", Path.GetFileName(manual));
            Assert.Contains("Config loaded successfully.", File.ReadAllText(manual));
        });

        [Fact]
        public void SaveLogWithoutANameOnlyChangesThePlaceholder() => Sandbox.Run(() =>
        {
            Mod mod = TestHost.StartMenu(folder => WriteConfig(folder, "ConfigVersion=V5\nEnableInfoLogging=true\n"));
            ModLoader.OpenSettings(mod);
            EngineHost.Run(1);
            // With the name box empty, the placeholder still reads Insert log name here after one
            // click and reads Please enter a name! after a second click. No file is written in
            // either case.
            ClickAndStep("Save Log");
            Assert.Contains("Insert log name here", Screen());
            ClickAndStep("Save Log");
            Assert.Contains("Please enter a name!", Screen());
            Assert.Empty(Directory.GetFiles(LogFolder("ManualLogs")));
        });

        [Fact]
        public void VersionPopupShowsBothVersionsAndKeepCurrentStampsV5() => Sandbox.Run(() =>
        {
            // A V4 config with BrakeForce 500 brings up the mismatch popup, and two frames are run
            // before it is checked.
            Mod mod = TestHost.StartMenu(folder => WriteConfig(folder, "ConfigVersion=V4\nBrakeForce=500\n"));
            ModLoader.OpenSettings(mod);
            EngineHost.Run(2);
            Assert.Contains("Loaded version: V4", Screen());
            Assert.Contains("Expected version: V5", Screen());

            // Keep Current keeps the loaded values and rewrites the file stamped V5, so 500
            // survives and is written as 500.00.
            ClickAndStep("Keep Current (May Cause Issues)");
            EngineHost.Run(1);
            Assert.DoesNotContain("Config Mismatch", Screen());
            string cfg = File.ReadAllText(TestHost.ConfigFile(mod));
            Assert.Contains("ConfigVersion=V5", cfg);
            Assert.Contains("BrakeForce=500.00", cfg);
        });

        [Fact]
        public void VersionPopupUseRecommendedResetsToDefaults() => Sandbox.Run(() =>
        {
            Mod mod = TestHost.StartMenu(folder => WriteConfig(folder, "ConfigVersion=V4\nBrakeForce=500\n"));
            ModLoader.OpenSettings(mod);
            EngineHost.Run(2);
            // Use Recommended throws the loaded values away, and BrakeForce goes back to its
            // default, which this test pins at 300.00.
            ClickAndStep("Use Recommended");
            EngineHost.Run(1);
            Assert.DoesNotContain("Config Mismatch", Screen());
            Assert.Contains("BrakeForce=300.00", File.ReadAllText(TestHost.ConfigFile(mod)));
        });

        [Fact]
        public void OldVersionWarningShowsFirstAndTheVersionPopupWaits() => Sandbox.Run(() =>
        {
            Mod mod = TestHost.StartMenu(folder =>
            {
                WriteConfig(folder, "ConfigVersion=V4\n");
                // Loading a mod with the old ID during setup makes the old-version warning show
                // first. The V4 mismatch popup stays hidden until OK is clicked, and only then
                // appears.
                ModLoader.Load(new OldTrailerBrakes());
            });
            ModLoader.OpenSettings(mod);
            EngineHost.Run(2);
            Assert.Contains("Old Mod Version Detected", Screen());
            Assert.DoesNotContain("Config Mismatch", Screen());

            ClickAndStep("OK");
            EngineHost.Run(1);
            Assert.DoesNotContain("Old Mod Version Detected", Screen());
            Assert.Contains("Loaded version: V4", Screen());
        });

        [Fact]
        public void PatchesApplyOneFrameAfterMenuLoad() => Sandbox.Run(() =>
        {
            // LoadMod and MenuLoad are called by hand so the state between them can be seen: right
            // after the menu load AutoShift has no patch info, and after one frame it has a
            // prefix.
            TestHost.LoadMod();
            ModLoader.MenuLoad();
            var autoShift = AccessTools.Method(typeof(carscript), "AutoShift");
            // Harmony.GetPatchInfo returns null for a method that has never been patched.
            Assert.Null(Harmony.GetPatchInfo(autoShift));
            EngineHost.Run(1);
            Assert.NotEmpty(Harmony.GetPatchInfo(autoShift).Prefixes);
        });

        [Fact]
        public void NothingIsPatchedWithPatchesOff() => Sandbox.Run(() =>
        {
            // With EnablePatches=false, AutoShift is still unpatched even after two frames.
            TestHost.StartMenu(folder => WriteConfig(folder, "ConfigVersion=V5\nEnablePatches=false\n"));
            EngineHost.Run(2);
            Assert.Null(Harmony.GetPatchInfo(AccessTools.Method(typeof(carscript), "AutoShift")));
        });
    }
}
