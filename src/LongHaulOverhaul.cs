/*
 * Acts as the loader's entry point for the add-on and spreads setup across the loader's callbacks.
 * OnMenuLoad starts logging, the Harmony copy, the quit hook, the HUD and config, then launches
 * three coroutines for the old-version check, quit polling and late patching. DbLoad adds fixer
 * components to objects read from the item database fields. OnLoad clears stored trailer data and
 * then runs a fixed pipeline: trailer lists, connection, grip and brake data, then scripts,
 * monitors and persistent manager objects. Config draws the settings screen every call after
 * one-time setup. Static flags keep one-time steps from repeating, and BaselineLagTestMode skips
 * all of it when set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TLDLoader;
using UnityEngine;
using HarmonyLib;
using LongHaulOverhaul.GeneralManagers;
using LongHaulOverhaul.Config;
using LongHaulOverhaul.Utility;
using LongHaulOverhaul.GeneralMonitors;
using LongHaulOverhaul.Services;
using LongHaulOverhaul.VehicleScripts;
using LongHaulOverhaul.GripPickup;

namespace LongHaulOverhaul
{
    /// <summary>
    /// Most state is static, so the guard flags below apply across every call of the overrides, not
    /// per object.
    /// </summary>
    public class LongHaulOverhaul : Mod
    {
        public override string ID => "LongHaulOverhaul";
        public override string Name => "Long Haul Overhaul";
        public override string Author => "BraleBex,Sample Contributor";
        public override string Version => "1.1.8";
        public override bool UseAssetsFolder => false;
        public override bool LoadInMenu => true;
        public override bool LoadInDB => true;

        // Flags to manage initialization state
        private static bool debugLogManagerInitialized = false;
        /// <summary>
        /// Set only in Config, where it guards the ConfigManager.Initialize call.
        /// </summary>
        private static bool configManagerInitialized = false;
        /// <summary>
        /// GUIManager is set up once, on the first Config call that gets past the earlier steps.
        /// </summary>
        private static bool guiManagerInitialized = false;
        private static bool quittingEventSubscribed = false;
        /// <summary>
        /// Set by whichever runs first, OnApplicationQuit or MonitorApplicationQuit, so
        /// CleanUpOnQuit runs once.
        /// </summary>
        private static bool hasQuit = false;
        /// <summary>
        /// Counts GUI-context errors from Config; only a different exception resets it, not a
        /// successful call.
        /// </summary>
        private static int guiErrorCounter = 0;
        /// <summary>
        /// With 5, the first four such errors are not logged, and the fifth and every later one is.
        /// </summary>
        private static readonly int guiErrorThreshold = 5;

        // Lag mitigation test mode - set to true to run the absolute minimum mod surface
        // This will help us determine if the lag is caused by the mod itself or by other factors
        // Set to false for normal operation
        private static readonly bool BaselineLagTestMode = false;

        [SerializeField]
        private string debugTool = "pausing";

        /// <summary>
        /// Attaches components to objects held in the public fields of itemdatabase.d. One try
        /// covers all three steps, so an exception in one skips the steps after it.
        /// </summary>
        public override void DbLoad()
        {
            try
            {
                // Apply trailer fixer component
                AddTrailerFixers();

                // Apply tow hook scripting
                AddTowingHookScript();

                // Apply debug physics locker
                AddDebugPhysicsLockers();
            }
            catch (Exception ex)
            {
                DebugLogManager.WriteLog($"Error during dbLoad: {ex.Message}", "Error");
            }
        }

        // Individual methods for each major part of the load setup
        private void AddTrailerFixers()
        {
            // Each name is looked up as a public instance field. A missing field, a null value or
            // a non-GameObject value all take the error branch.
            string[] trailerFields = { "gbus02Utanfuto", "gbus02UtanfutoFull", "gutanfuto", "gutanfutofull" };
            foreach (string fieldName in trailerFields)
            {
                var field = typeof(itemdatabase).GetField(fieldName, BindingFlags.Instance | BindingFlags.Public);
                if (field != null && field.GetValue(itemdatabase.d) is GameObject trailer)
                {
                    // The GetComponent check stops repeated DbLoad calls from adding a second
                    // TrailerLoadFixer to the same object.
                    if (trailer.GetComponent<TrailerLoadFixer>() == null)
                    {
                        trailer.AddComponent<TrailerLoadFixer>();
                        if (ConfigManager.Settings.EnableInfoLogging)
                        {
                            DebugLogManager.WriteLog($"Added TrailerLoadFixer to {fieldName}", "Info");
                        }
                    }
                }
                else
                {
                    DebugLogManager.WriteLog($"{fieldName} not found in itemdatabase.d! Check the name or database.", "Error");
                }
            }
        }

        private void AddTowingHookScript()
        {
            // Same lookup and duplicate guard as the trailer fields, for the single tow hook
            // field.
            var field = typeof(itemdatabase).GetField("gtowinghook", BindingFlags.Instance | BindingFlags.Public);
            if (field != null && field.GetValue(itemdatabase.d) is GameObject towingHook)
            {
                if (towingHook.GetComponent<OverhauledTowHook>() == null)
                {
                    towingHook.AddComponent<OverhauledTowHook>();
                    if (ConfigManager.Settings.EnableInfoLogging)
                    {
                        DebugLogManager.WriteLog("Added OverhauledTowHook to gtowinghook", "Info");
                    }
                }
            }
            else
            {
                DebugLogManager.WriteLog("gtowinghook not found in itemdatabase.d!", "Error");
            }
        }

        /// <summary>
        /// Visits every public instance field, so the trailer and tow hook objects above also
        /// receive a DebugPhysicsLocker.
        /// </summary>
        private void AddDebugPhysicsLockers()
        {
            var fields = typeof(itemdatabase).GetFields(BindingFlags.Instance | BindingFlags.Public);
            foreach (var field in fields)
            {
                var value = field.GetValue(itemdatabase.d);
                // Null fields and fields of other types fail this pattern match and are reported
                // as warnings when warning logging is on.
                if (value is GameObject go)
                {
                    if (go.GetComponent<DebugPhysicsLocker>() == null)
                    {
                        go.AddComponent<DebugPhysicsLocker>();
                        if (ConfigManager.Settings.EnableInfoLogging)
                        {
                            DebugLogManager.WriteLog($"Added DebugPhysicsLocker to {field.Name}", "Info");
                        }
                    }
                }
                else if (ConfigManager.Settings.EnableWarningLogging)
                {
                    DebugLogManager.WriteLog($"{field.Name} in itemdatabase.d is not a GameObject!", "Warning");
                }
            }
        }

        /// <summary>
        /// The log manager starts first so later steps can write. ConfigManager.Initialize runs
        /// before the three coroutines, whose first frame comes after this method returns, so they
        /// read its settings. An exception stops the remaining steps and is only logged.
        /// </summary>
        public override void OnMenuLoad()
        {
            // BaselineLagTestMode is a constant false, so this branch and the matching ones in the
            // other methods never run in this build.
            if (BaselineLagTestMode)
            {
                if (ConfigManager.Settings.EnableInfoLogging)
                {
                    DebugLogManager.WriteLog("BaselineLagTestMode enabled. Skipping all mod initialization in OnMenuLoad.", "Info");
                }
                return;
            }

            try
            {
                // Initialize DebugLogManager first to enable logging
                if (!debugLogManagerInitialized)
                {
                    DebugLogManager.Initialize();
                    debugLogManagerInitialized = true;
                    if (ConfigManager.Settings.EnableInfoLogging)
                    {
                        DebugLogManager.WriteLog("DebugLogManager initialized during OnMenuLoad.", "Info");
                    }
                }

                // Load embedded Harmony assembly
                EmbeddedHarmonyLoader.LoadEmbeddedHarmony();

                // Subscribe to application quitting event for logging only
                if (!quittingEventSubscribed)
                {
                    // The flag keeps repeated menu loads from adding the handler again; hasQuit
                    // would still limit the cleanup to one run.
                    Application.quitting += OnApplicationQuit;
                    quittingEventSubscribed = true;
                    if (ConfigManager.Settings.EnableDebugLogging)
                    {
                        DebugLogManager.WriteLog("Subscribed to application quitting event during OnMenuLoad.", "Debug");
                    }
                }

                // Initialize HUD Manager
                HUDManager.Initialize();
                if (ConfigManager.Settings.EnableInfoLogging)
                {
                    DebugLogManager.WriteLog("HUDManager initialized and visibility updated based on config settings.", "Info");
                }

                // Initialize ConfigManager as a high priority system
                ConfigManager.Initialize(this);

                // Start checking for old mod assembly with a slight delay
                CoroutineRunner.StartGlobalCoroutine(DelayedOldModCheck());

                // Start a fallback coroutine to monitor application quit state
                CoroutineRunner.StartGlobalCoroutine(MonitorApplicationQuit());

                // Start the late Harmony patch application coroutine
                CoroutineRunner.StartGlobalCoroutine(ApplyHarmonyPatchesLate());
            }
            catch (Exception ex)
            {
                DebugLogManager.WriteLog($"Error during OnMenuLoad: {ex.Message}", "Error");
            }
        }

        /// <summary>
        /// Started from OnMenuLoad; it waits two frames before the check, then creates the warning
        /// popup only when ConfigManager asks for one.
        /// </summary>
        private IEnumerator DelayedOldModCheck()
        {
            // Wait one frame to ensure configuration settings are loaded
            yield return null;

            // Additional wait to ensure mod list is populated
            yield return null;

            if (BaselineLagTestMode)
            {
                if (ConfigManager.Settings.EnableVerboseLogging)
                {
                    DebugLogManager.WriteLog("BaselineLagTestMode enabled. Skipping DelayedOldModCheck.", "Verbose");
                }
                yield break;
            }

            if (ConfigManager.Settings.EnableVerboseLogging)
            {
                DebugLogManager.WriteLog("Starting delayed old mod check.", "Verbose");
            }

            // Perform the check
            ConfigManager.CheckForOldModAssemblyDelayed();

            // Instantiate popup only if needed, after the delay
            if (ConfigManager.ShowOldModWarningPopup && ConfigManager.OldModPopupInstance == null)
            {
                // Created only when no popup exists yet, and kept across scene loads, so a later
                // menu load does not make a second one.
                ConfigManager.OldModPopupInstance = new GameObject("OldModWarningPopup");
                ConfigManager.OldModPopupInstance.AddComponent<OldModWarningPopup>();
                UnityEngine.Object.DontDestroyOnLoad(ConfigManager.OldModPopupInstance);
                if (ConfigManager.Settings.EnableInfoLogging)
                {
                    DebugLogManager.WriteLog("OldModWarningPopup instantiated during delayed check.", "Info");
                }
            }
        }

        /// <summary>
        /// Runs on each game load. Stored trailer data is cleared first so lists from an earlier
        /// load do not mix with new ones, then GenerateLists runs the whole setup before this
        /// method returns.
        /// </summary>
        public override void OnLoad()
        {
            if (BaselineLagTestMode)
            {
                if (ConfigManager.Settings.EnableInfoLogging)
                {
                    DebugLogManager.WriteLog("BaselineLagTestMode enabled. Skipping all mod initialization in OnLoad.", "Info");
                }
                return;
            }

            try
            {
                // OnLoad is the entry point for ScriptManager. Minimal or no initialization unless absolutely necessary.
                // All vehicle-related script attachments and monitors are deferred to their respective coroutines and services.
                if (ConfigManager.Settings.EnableInfoLogging)
                {
                    DebugLogManager.WriteLog("OnLoad called. Starting game load setup.", "Info");
                }

                // Clear any existing data in TrailerListDataStore at the start of the load phase
                TrailerListDataStore.ClearAllData();

                // Instantiate services for trailer and grip management
                GlobalListService globalListService = new GlobalListService();
                // Both services are created anew on every load and passed through GenerateLists to
                // GripPickupMonitorManager.
                TargetedListServices targetedListService = new TargetedListServices();

                // Generate lists and initialize services and managers
                GenerateLists(globalListService, targetedListService);

                if (ConfigManager.Settings.EnableInfoLogging)
                {
                    DebugLogManager.WriteLog("Game load setup initiated. Waiting for all coroutines to complete.", "Info");
                }
            }
            catch (Exception ex)
            {
                DebugLogManager.WriteLog($"Error during OnLoad: {ex.Message}", "Error");
            }
        }

        /// <summary>
        /// Calls each step in a fixed order with no error handling of its own. The data steps run
        /// before ScriptManager, monitors and managers, and an exception stops the rest and is
        /// caught by OnLoad.
        /// </summary>
        private void GenerateLists(GlobalListService globalList, TargetedListServices targetedList)
        {
            if (BaselineLagTestMode)
            {
                if (ConfigManager.Settings.EnableInfoLogging)
                {
                    DebugLogManager.WriteLog("BaselineLagTestMode enabled. Skipping GenerateLists.", "Info");
                }
                return;
            }

            // Initialize globalList and connectionData
            globalList.GenerateGlobalTrailerList();
            if (ConfigManager.Settings.EnableInfoLogging)
            {
                DebugLogManager.WriteLog("Global Trailer List generated.", "Info");
            }

            globalList.GenerateConnectionData();
            if (ConfigManager.Settings.EnableInfoLogging)
            {
                DebugLogManager.WriteLog("Connection Data generated.", "Info");
            }

            globalList.GenerateGripRelativePositions();
            if (ConfigManager.Settings.EnableInfoLogging)
            {
                DebugLogManager.WriteLog("Grip Relative Positions generated.", "Info");
            }

            globalList.GenerateOrderedTrailerList();
            if (ConfigManager.Settings.EnableInfoLogging)
            {
                DebugLogManager.WriteLog("Ordered Trailer List generated.", "Info");
            }

            globalList.CalculateBrakeForceDistribution();
            if (ConfigManager.Settings.EnableInfoLogging)
            {
                DebugLogManager.WriteLog("Brake Force Distribution calculated.", "Info");
            }

            ScriptManager.Initialize();
            if (ConfigManager.Settings.EnableInfoLogging)
            {
                DebugLogManager.WriteLog("ScriptManager initialized and subscribed to events.", "Info");
            }

            ScriptManager.ProcessTrailers();
            if (ConfigManager.Settings.EnableInfoLogging)
            {
                DebugLogManager.WriteLog("AttachScriptManager processed trailers and attached scripts.", "Info");
            }

            PlayerCarMonitor.Initialize();
            if (ConfigManager.Settings.EnableInfoLogging)
            {
                DebugLogManager.WriteLog("PlayerCarMonitor initialized and started monitoring.", "Info");
            }

            GripPickupMonitorManager.Initialize(globalList, targetedList);
            if (ConfigManager.Settings.EnableInfoLogging)
            {
                DebugLogManager.WriteLog("GripPickupMonitor initialized with new GlobalSearchService and TargetedListService.", "Info");
            }

            TrailerCollisionManager.Initialize();
            if (ConfigManager.Settings.EnableInfoLogging)
            {
                DebugLogManager.WriteLog("TrailerCollisionManager initialized.", "Info");
            }

            // Instantiate TrailerBrakeManager
            GameObject trailerBrakeManagerObject = new GameObject("TrailerBrakeManager");
            // Each manager gets its own GameObject marked DontDestroyOnLoad, so it survives scene
            // changes after this setup.
            UnityEngine.Object.DontDestroyOnLoad(trailerBrakeManagerObject);
            trailerBrakeManagerObject.AddComponent<TrailerBrakeManager>();
            if (ConfigManager.Settings.EnableInfoLogging)
            {
                DebugLogManager.WriteLog("TrailerBrakeManager instantiated and initialized.", "Info");
            }

            // Instantiate WheelManager, replacing one left by an earlier load, which holds that
            // load's wheels. The other two managers keep their first instance themselves.
            foreach (WheelManager oldWheelManager in UnityEngine.Object.FindObjectsOfType<WheelManager>())
            {
                UnityEngine.Object.Destroy(oldWheelManager.gameObject);
            }
            GameObject wheelManagerObject = new GameObject("WheelManager");
            UnityEngine.Object.DontDestroyOnLoad(wheelManagerObject);
            wheelManagerObject.AddComponent<WheelManager>();
            if (ConfigManager.Settings.EnableInfoLogging)
            {
                DebugLogManager.WriteLog("WheelManager instantiated and initialized.", "Info");
            }

            // Instantiate PauseMonitor
            GameObject braleBexPauseHandlerObject = new GameObject("BraleBexPauseHandlerObject");
            UnityEngine.Object.DontDestroyOnLoad(braleBexPauseHandlerObject);
            braleBexPauseHandlerObject.AddComponent<PauseMonitor>();
            if (ConfigManager.Settings.EnableInfoLogging)
            {
                DebugLogManager.WriteLog("BraleBexPauseHandler instantiated and initialized.", "Info");
            }

            // Full load cycle completed successfully.
            if (ConfigManager.Settings.EnableInfoLogging)
            {
                DebugLogManager.WriteLog("Game load setup completed successfully.", "Info");
            }
        }

        // Vanilla OnUpdate is not used. All operations are handled via coroutines
        public override void Update()
        {
            if (BaselineLagTestMode) return;
            // Currently unused - all operations are now coroutine-based.
        }

        // Vanilla FixedUpdate is not used. All operations are handled via coroutines.
        public override void FixedUpdate()
        {
            if (BaselineLagTestMode) return;
            // Currently unused - all operations are now coroutine-based.
        }

        // Vanilla OnGUI is not used. All operations are handled via coroutines.
        public override void OnGUI()
        {
            if (BaselineLagTestMode) return;
            // Currently unused - all operations are now coroutine-based.
        }

        /// <summary>
        /// Called to draw the settings screen. It sets up ConfigManager and GUIManager once, shows
        /// the version popup when flagged, then renders on every call.
        /// </summary>
        public override void Config()
        {
            if (BaselineLagTestMode)
            {
                if (ConfigManager.Settings.EnableInfoLogging)
                {
                    DebugLogManager.WriteLog("BaselineLagTestMode enabled. Skipping Config initialization.", "Info");
                }
                return;
            }

            try
            {
                if (!configManagerInitialized)
                {
                    ConfigManager.Initialize(this);
                    configManagerInitialized = true;
                    if (ConfigManager.Settings.EnableInfoLogging)
                    {
                        DebugLogManager.WriteLog("ConfigManager initialized during Config.", "Info");
                    }
                }

                // Instantiate version mismatch popup if needed
                if (ConfigManager.ShowVersionMismatchPopup && ConfigManager.VersionPopupInstance == null)
                {
                    // Made only when ConfigManager reports a mismatch and no popup exists yet, and
                    // kept across scene loads.
                    ConfigManager.VersionPopupInstance = new GameObject("ConfigVersionPopup");
                    ConfigManager.VersionPopupInstance.AddComponent<ConfigVersionPopup>();
                    UnityEngine.Object.DontDestroyOnLoad(ConfigManager.VersionPopupInstance);
                    if (ConfigManager.Settings.EnableInfoLogging)
                    {
                        DebugLogManager.WriteLog("ConfigVersionPopup instantiated during Config.", "Info");
                    }
                }

                // Initialize GUIManager after ConfigManager
                if (!guiManagerInitialized)
                {
                    GUIManager.Initialize();
                    guiManagerInitialized = true;
                    if (ConfigManager.Settings.EnableInfoLogging)
                    {
                        DebugLogManager.WriteLog("GUIManager initialized during Config.", "Info");
                    }
                }

                // Runs on every Config call, after the one-time setup above.
                GUIManager.Render();
            }
            catch (Exception ex)
            {
                // Errors about GUI calls outside OnGUI are matched by message text and counted
                // instead of logged each time. For example, with the threshold at 5, occurrences
                // one to four are silent and occurrence five onward is logged with the running
                // count.
                if (ex.Message.Contains("You can only call GUI functions from inside OnGUI"))
                {
                    guiErrorCounter++;
                    if (guiErrorCounter >= guiErrorThreshold)
                    {
                        DebugLogManager.WriteLog($"Error during Config: {ex.Message} (Occurred {guiErrorCounter} times consecutively)", "Error");
                    }
                }
                else
                {
                    // Any other error resets the count and is logged at once.
                    guiErrorCounter = 0;
                    DebugLogManager.WriteLog($"Error during Config: {ex.Message}", "Error");
                }
            }
        }

        /// <summary>
        /// Waits one frame after OnMenuLoad, then applies patches through PatchManager only if
        /// EnablePatches is on. Errors are logged, not rethrown, so the coroutine simply ends.
        /// </summary>
        private IEnumerator ApplyHarmonyPatchesLate()
        {
            // Wait one frame before attempting to patch.
            yield return null;

            if (BaselineLagTestMode)
            {
                if (ConfigManager.Settings.EnableInfoLogging)
                {
                    DebugLogManager.WriteLog("BaselineLagTestMode enabled. Skipping Harmony patch application.", "Info");
                }
                yield break;
            }

            try
            {
                if (ConfigManager.Settings.EnableInfoLogging)
                {
                    DebugLogManager.WriteLog("Checking Harmony patch application in late load cycle.", "Info");
                }

                // Check the EnablePatches from ConfigManager before calling PatchManager.Initialize()
                if (!ConfigManager.Settings.EnablePatches)
                {
                    if (ConfigManager.Settings.EnableInfoLogging)
                    {
                        DebugLogManager.WriteLog("Harmony patching disabled via EnablePatches setting. Skipping patch application.", "Info");
                    }
                    yield break;
                }

                // If patching is enabled, call the PatchManager to perform the patching
                if (ConfigManager.Settings.EnableInfoLogging)
                {
                    DebugLogManager.WriteLog("Applying Harmony patches since EnablePatches is enabled.", "Info");
                }
                PatchManager.Initialize();

                if (ConfigManager.Settings.EnableInfoLogging)
                {
                    DebugLogManager.WriteLog("Harmony patches applied successfully.", "Info");
                }
            }
            catch (Exception ex)
            {
                DebugLogManager.WriteLog($"Error applying Harmony patches late in load cycle: {ex.Message}", "Error");
            }
        }

        /// <summary>
        /// Checks once per frame while Application.isPlaying is true, then runs cleanup if the
        /// quitting event has not already done so.
        /// </summary>
        private IEnumerator MonitorApplicationQuit()
        {
            // Loop until the Unity engine indicates that the application is no longer playing.
            while (Application.isPlaying)
            {
                yield return null;
            }

            // Fallback: If OnApplicationQuit was not triggered, perform cleanup now.
            if (!hasQuit)
            {
                hasQuit = true;
                if (ConfigManager.Settings.EnableInfoLogging)
                {
                    DebugLogManager.WriteLog("MonitorApplicationQuit fallback triggered cleanup. Executing OnApplicationQuit", "Info");
                }
                CleanUpOnQuit();
            }
        }

        // Handles the application quitting event and runs the cleanup once
        private static void OnApplicationQuit()
        {
            // Both this handler and the polling coroutine can reach cleanup; the shared hasQuit
            // flag lets only the first one through.
            if (hasQuit) return;
            hasQuit = true;
            if (ConfigManager.Settings.EnableInfoLogging)
            {
                DebugLogManager.WriteLog("OnApplicationQuit event triggered.", "Info");
            }

            CleanUpOnQuit();
        }

        /// <summary>
        /// The cleanup only marks the shutdown as normal with DebugLogManager; nothing else is
        /// released here.
        /// </summary>
        private static void CleanUpOnQuit()
        {
            // Indicate that the game is quitting to suppress shutdown error logs
            DebugLogManager.MarkShutdownNormal();
        }
    }
}
