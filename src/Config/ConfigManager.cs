/*
 * Holds the add-on's single settings object and keeps it in step with a key=value text file.
 * Initialize works out the file path and loads the file, creating it from defaults when it is
 * absent. SaveToConfigFile rewrites the file from every public field marked with
 * ConfigSettingAttribute. Loading and saving both walk those fields by reflection and convert
 * values by the name of the field's type, so the written and parsed formats must stay matched.
 * Listeners subscribe to SettingChanged, and ResetToDefaults raises it for every marked field. Two
 * popup flags queue a version-mismatch notice and an old-add-on warning; the warning takes
 * precedence, and the version notice is deferred until the warning is closed.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using TLDLoader;
using LongHaulOverhaul.GeneralManagers;

namespace LongHaulOverhaul.Config
{
    public static class ConfigManager
    {
        /// <summary>
        /// Set only by Initialize, and both saving and loading write to or read from this path, so
        /// Initialize must run before either.
        /// </summary>
        private static string configFilePath;
        /// <summary>
        /// Starts with ConfigSettings defaults, so code that reads Settings before Initialize sees
        /// default values. ResetToDefaults replaces this instance, so an object obtained from
        /// Settings before a reset no longer reflects the live settings.
        /// </summary>
        private static ConfigSettings settings = new ConfigSettings();
        private static bool showVersionMismatchPopup = false;
        private static bool showOldModWarningPopup = false;
        /// <summary>
        /// Set when both popups are due at once; it holds the version notice back until the
        /// old-add-on warning is closed.
        /// </summary>
        private static bool pendingVersionMismatchPopup = false;
        /// <summary>
        /// The popup GameObjects are created elsewhere and handed in through the properties below;
        /// this class only destroys them and clears the references.
        /// </summary>
        private static GameObject versionPopupInstance;
        private static GameObject oldModPopupInstance;

        public static GameObject VersionPopupInstance
        {
            get { return versionPopupInstance; }
            set { versionPopupInstance = value; }
        }

        public static GameObject OldModPopupInstance
        {
            get { return oldModPopupInstance; }
            set { oldModPopupInstance = value; }
        }

        public static bool ShowVersionMismatchPopup 
        { 
            // Reports false while the old-add-on warning is due, so the two popups are never both
            // reported as showing.
            get { return showVersionMismatchPopup && !showOldModWarningPopup; } 
        }

        public static bool ShowOldModWarningPopup 
        { 
            get { return showOldModWarningPopup; } 
        }

        /// <summary>
        /// fieldName is the ConfigSettings field name and newValue is its boxed value.
        /// </summary>
        public delegate void SettingChangedHandler(string fieldName, object newValue);
        public static event SettingChangedHandler SettingChanged;

        /// <summary>
        /// The version check compares the version the file held with the current one. A missing
        /// file is created by a save that stamps the current version, so a first run never raises
        /// the notice.
        /// </summary>
        public static void Initialize(Mod mod)
        {
            try
            {
                if (Settings.EnableVerboseLogging) DebugLogManager.WriteLog("Initializing ConfigManager...", "Verbose");
                string configFolder = ModLoader.GetModConfigFolder(mod);
                // Does nothing if the folder already exists.
                Directory.CreateDirectory(configFolder);
                configFilePath = Path.Combine(configFolder, "Settings.cfg");
                LoadFromConfigFile();
                // Saves keep the loaded version, so the mismatch stays until the popup is answered.
                if (settings.ConfigVersion != ConfigSettings.CurrentConfigVersion)
                {
                    showVersionMismatchPopup = true;
                    DebugLogManager.WriteLog($"Config version mismatch: Loaded '{settings.ConfigVersion ?? "none"}', Expected '{ConfigSettings.CurrentConfigVersion}'. Popup queued.", "Warning");
                }
                else if (Settings.EnableInfoLogging)
                {
                    DebugLogManager.WriteLog("Config version matches. No popup needed.", "Info");
                }
                if (Settings.EnableInfoLogging) DebugLogManager.WriteLog("ConfigManager initialized successfully.", "Info");
            }
            catch (Exception ex)
            {
                DebugLogManager.WriteLog($"Error during ConfigManager initialization: {ex.Message}", "Error");
                // Falling back to defaults also writes them to disk, replacing the existing file.
                ResetToDefaults();
            }
        }

        /// <summary>
        /// Looks for the older add-on in two ways: by simple assembly name among the assemblies
        /// loaded into the app domain, and then by ID in ModLoader's mod list. A match in either
        /// raises the warning. It can only find an add-on that has already loaded when this runs.
        /// </summary>
        public static void CheckForOldModAssemblyDelayed()
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            if (Settings.EnableVerboseLogging)
            {
                DebugLogManager.WriteLog("Delayed check - Assemblies loaded: " + string.Join(", ", assemblies.Select(a => a.GetName().Name)), "Verbose");
            }
            bool hasOldMod = assemblies.Any(a => a.GetName().Name == "BraleBexsTrailerBrakes");

            if (!hasOldMod && ModLoader.LoadedMods != null)
            {
                var loadedMods = ModLoader.LoadedMods.ToList();
                hasOldMod = loadedMods.Any(m => m.ID == "BraleBexsTrailerBrakes");
                if (hasOldMod && Settings.EnableVerboseLogging)
                {
                    DebugLogManager.WriteLog("Detected 'BraleBexsTrailerBrakes' via ModLoader.LoadedMods. Mod IDs: " + string.Join(", ", loadedMods.Select(m => m.ID)), "Verbose");
                }
            }

            if (hasOldMod)
            {
                showOldModWarningPopup = true;
                DebugLogManager.WriteLog("Detected old mod 'BraleBexsTrailerBrakes' after delay. Showing warning popup.", "Warning");
            }
            else if (Settings.EnableInfoLogging)
            {
                DebugLogManager.WriteLog("No old mod 'BraleBexsTrailerBrakes' detected after delay.", "Info");
            }

            // When both popups are due, the version notice is moved to pending so the warning
            // shows alone; HideOldModWarningPopup restores it.
            if (showVersionMismatchPopup && showOldModWarningPopup)
            {
                pendingVersionMismatchPopup = true;
                showVersionMismatchPopup = false;
            }
        }

        public static ConfigSettings Settings
        {
            get { return settings; }
        }

        /// <summary>
        /// Handlers run synchronously on the caller's thread; with no subscribers nothing happens.
        /// </summary>
        public static void NotifySettingChanged(string fieldName, object newValue)
        {
            SettingChanged?.Invoke(fieldName, newValue);
        }

        /// <summary>
        /// ConfigVersion is always written first. Settings with no version yet are stamped with the
        /// current one, while a loaded older version is kept until the version popup is answered.
        /// Only fields that carry ConfigSettingAttribute are written, and types other than KeyCode,
        /// float, bool and string are logged and skipped. For example, a float 1.234 is written as
        /// "1.23", true as "true", and a KeyCode as its enum name.
        /// </summary>
        public static void SaveToConfigFile()
        {
            try
            {
                var sb = new StringBuilder();
                settings.ConfigVersion = settings.ConfigVersion ?? ConfigSettings.CurrentConfigVersion;
                sb.AppendLine($"ConfigVersion={settings.ConfigVersion}");
                var fields = typeof(ConfigSettings).GetFields(BindingFlags.Public | BindingFlags.Instance);
                foreach (var field in fields)
                {
                    // Skipped because it is already written as the first line.
                    if (field.Name == "ConfigVersion") continue;
                    var attr = field.GetCustomAttribute<ConfigSettingAttribute>();
                    if (attr == null) continue;

                    var key = field.Name;
                    string valueStr;
                    switch (field.FieldType.Name)
                    {
                        case "KeyCode":
                            valueStr = field.GetValue(settings).ToString();
                            break;
                        case "Single":
                            // "F2" keeps two decimals, so any extra precision is lost on a save
                            // and reload round trip.
                            valueStr = ((float)field.GetValue(settings)).ToString("F2");
                            break;
                        case "Boolean":
                            // Lower-case "true" or "false" reads back correctly, because
                            // bool.TryParse ignores case.
                            valueStr = ((bool)field.GetValue(settings)).ToString().ToLower();
                            break;
                        case "String":
                            // A null string is written as an empty value and reads back as an
                            // empty string.
                            valueStr = (string)field.GetValue(settings);
                            break;
                        default:
                            DebugLogManager.WriteLog($"Unhandled field type for saving: {field.Name}", "Warning");
                            continue;
                    }
                    sb.AppendLine($"{key}={valueStr}");
                }
                // The whole file is replaced. Failures are only logged, so callers are never told
                // that a save did not happen.
                File.WriteAllText(configFilePath, sb.ToString());
                if (Settings.EnableVerboseLogging) DebugLogManager.WriteLog($"Config saved to {configFilePath}.", "Verbose");
            }
            catch (Exception ex)
            {
                DebugLogManager.WriteLog($"Error saving config: {ex.Message}", "Error");
            }
        }

        /// <summary>
        /// Applies each recognised key onto the existing settings object, so keys absent from the
        /// file keep their current values. Key lookup is case-insensitive over all public instance
        /// fields, not only marked ones. A bad value logs a warning and leaves its field unchanged;
        /// only a failure to read the file as a whole resets to defaults.
        /// </summary>
        private static void LoadFromConfigFile()
        {
            try
            {
                // The missing file is created from the in-memory settings, which also stamps them
                // with the current version.
                if (!File.Exists(configFilePath))
                {
                    DebugLogManager.WriteLog("Config file not found. Creating with default settings.", "Warning");
                    SaveToConfigFile();
                    return;
                }

                var lines = File.ReadAllLines(configFilePath);
                var fields = typeof(ConfigSettings).GetFields(BindingFlags.Public | BindingFlags.Instance);

                foreach (var line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line) || !line.Contains("=")) continue;
                    // For "Speed = 1.50" the key is "Speed" and the value is "1.50" once trimmed;
                    // the value keeps any further equals signs.
                    var parts = line.Split(new[] { '=' }, 2);
                    if (parts.Length < 2) continue;
                    var key = parts[0].Trim();
                    var value = parts[1].Trim();

                    var field = fields.FirstOrDefault(f => f.Name.Equals(key, StringComparison.OrdinalIgnoreCase));
                    if (field == null)
                    {
                        DebugLogManager.WriteLog($"Unknown setting: {key}. Ignoring.", "Warning");
                        continue;
                    }

                    // Each line has its own try block so that one bad line does not stop the rest
                    // from loading.
                    try
                    {
                        switch (field.FieldType.Name)
                        {
                            case "ConfigVersion":
                                field.SetValue(settings, value);
                                break;
                            case "KeyCode":
                                // Case-sensitive, and it also accepts numeric strings.
                                if (Enum.TryParse<KeyCode>(value, out var keyCode))
                                {
                                    field.SetValue(settings, keyCode);
                                }
                                else
                                {
                                    DebugLogManager.WriteLog($"Failed to parse KeyCode for {key}: {value}", "Warning");
                                }
                                break;
                            case "Single":
                                // Parsed with the current culture, the same culture that
                                // ToString("F2") used when writing.
                                if (float.TryParse(value, out var floatVal))
                                {
                                    field.SetValue(settings, floatVal);
                                }
                                else
                                {
                                    DebugLogManager.WriteLog($"Failed to parse float for {key}: {value}", "Warning");
                                }
                                break;
                            case "Boolean":
                                if (bool.TryParse(value, out var boolVal))
                                {
                                    field.SetValue(settings, boolVal);
                                }
                                else
                                {
                                    DebugLogManager.WriteLog($"Failed to parse bool for {key}: {value}", "Warning");
                                }
                                break;
                            case "String":
                                field.SetValue(settings, value);
                                break;
                            default:
                                DebugLogManager.WriteLog($"Unsupported field type for {key}: {field.FieldType}", "Warning");
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        DebugLogManager.WriteLog($"Error parsing setting {key}: {ex.Message}", "Warning");
                    }
                }
                if (Settings.EnableInfoLogging) DebugLogManager.WriteLog($"Config loaded successfully.", "Info");
            }
            catch (Exception ex)
            {
                DebugLogManager.WriteLog($"Error loading config: {ex.Message}", "Error");
                // Any read failure discards the values loaded so far and rewrites the file with
                // defaults.
                ResetToDefaults();
            }
        }

        /// <summary>
        /// The version check runs against the old settings before they are replaced, so old logs
        /// are cleared only when the discarded settings carried another version. After the new
        /// defaults are saved, every listener is notified, all popup state is cleared, existing
        /// popup objects are destroyed and the GUI is refreshed. An exception is logged, and the
        /// steps after it do not run.
        /// </summary>
        public static void ResetToDefaults()
        {
            try
            {
                if (Settings.EnableInfoLogging)
                {
                    DebugLogManager.WriteLog($"Resetting settings to defaults.", "Info");
                }

                if (settings.ConfigVersion != ConfigSettings.CurrentConfigVersion)
                {
                    DebugLogManager.ClearOldLogsOnVersionChange();
                    if (Settings.EnableInfoLogging)
                    {
                        DebugLogManager.WriteLog("Cleared old crash and error logs due to config version change.", "Info");
                    }
                }

                settings = new ConfigSettings();
                settings.ConfigVersion = ConfigSettings.CurrentConfigVersion;
                SaveToConfigFile();
                // Runs after the save so that listeners see the values now on disk.
                NotifyAllSettingsChanged();
                showVersionMismatchPopup = false;
                showOldModWarningPopup = false;
                pendingVersionMismatchPopup = false;
                DestroyVersionPopupInstance();
                DestroyOldModPopupInstance();
                GUIManager.RefreshGUIState();
            }
            catch (Exception ex)
            {
                DebugLogManager.WriteLog($"Error resetting to defaults: {ex.Message}", "Error");
            }
        }

        /// <summary>
        /// If a deferred version notice is still pending and the warning is no longer due, closing
        /// this popup makes the deferred notice due again.
        /// </summary>
        public static void HideVersionMismatchPopup()
        {
            showVersionMismatchPopup = false;
            DestroyVersionPopupInstance();
            if (pendingVersionMismatchPopup && !showOldModWarningPopup)
            {
                showVersionMismatchPopup = true;
                pendingVersionMismatchPopup = false;
                if (Settings.EnableInfoLogging)
                {
                    DebugLogManager.WriteLog("Version mismatch popup re-queued after old mod popup closed.", "Info");
                }
            }
        }

        /// <summary>
        /// Closing the warning promotes the deferred version notice, so the two popups appear one
        /// after the other.
        /// </summary>
        public static void HideOldModWarningPopup()
        {
            showOldModWarningPopup = false;
            DestroyOldModPopupInstance();
            if (pendingVersionMismatchPopup)
            {
                showVersionMismatchPopup = true;
                pendingVersionMismatchPopup = false;
                if (Settings.EnableInfoLogging)
                {
                    DebugLogManager.WriteLog("Version mismatch popup triggered after old mod popup closed.", "Info");
                }
            }
        }

        private static void DestroyVersionPopupInstance()
        {
            // The null check makes repeated calls harmless, and clearing the reference lets the
            // next popup be stored fresh.
            if (versionPopupInstance != null)
            {
                UnityEngine.Object.Destroy(versionPopupInstance);
                versionPopupInstance = null;
            }
        }

        private static void DestroyOldModPopupInstance()
        {
            if (oldModPopupInstance != null)
            {
                UnityEngine.Object.Destroy(oldModPopupInstance);
                oldModPopupInstance = null;
            }
        }

        /// <summary>
        /// Raises SettingChanged once for each marked field in the order reflection returns them,
        /// which .NET does not guarantee. Unmarked public fields are not announced.
        /// </summary>
        private static void NotifyAllSettingsChanged()
        {
            var fields = typeof(ConfigSettings).GetFields(BindingFlags.Public | BindingFlags.Instance);
            foreach (var field in fields)
            {
                var attr = field.GetCustomAttribute<ConfigSettingAttribute>();
                if (attr != null)
                {
                    var value = field.GetValue(settings);
                    NotifySettingChanged(field.Name, value);
                }
            }
        }
    }
}
