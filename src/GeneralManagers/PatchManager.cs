/*
 * Sets up the mod's Harmony patching at startup: it gets a named Harmony instance through
 * EmbeddedHarmonyLoader, checks that the game's carscript type has a public instance AutoShift
 * method, and then applies every patch in this assembly. Any failure is logged and rethrown.
 */
using System;
using System.Reflection;
using LongHaulOverhaul.Config;

namespace LongHaulOverhaul.GeneralManagers
{
    public static class PatchManager
    {
        public static void Initialize()
        {
            try
            {
                // The instance is held as a plain object and only handed back to
                // EmbeddedHarmonyLoader.PatchAll, so this class never touches Harmony's own types.
                object harmonyInstance = EmbeddedHarmonyLoader.GetHarmonyInstance("LongHaulOverhaul.PrivateHarmony");

                if (ConfigManager.Settings.EnableDebugLogging)
                {
                    DebugLogManager.WriteLog($"Harmony instance type: {harmonyInstance.GetType().FullName}", "Debug");
                }

                if (ConfigManager.Settings.EnableDebugLogging)
                {
                    DebugLogManager.WriteLog($"Patching assembly: {Assembly.GetExecutingAssembly().GetName().Name}", "Debug");
                }

                Type carScriptType = typeof(carscript).Assembly.GetType("carscript");
                if (carScriptType == null)
                {
                    DebugLogManager.WriteLog("Type 'carscript' not found in game assembly.", "Error");
                    throw new Exception("carscript type not found.");
                }

                // The MethodInfo serves only as a presence check. PatchAll below does the patching
                // over the executing assembly, so a missing AutoShift stops initialization before
                // any patch is applied.
                MethodInfo autoShiftMethod = carScriptType.GetMethod("AutoShift", BindingFlags.Instance | BindingFlags.Public);
                if (autoShiftMethod == null)
                {
                    DebugLogManager.WriteLog("Method 'AutoShift' not found in carscript type.", "Error");
                    throw new Exception("AutoShift method not found.");
                }
                if (ConfigManager.Settings.EnableDebugLogging)
                {
                    DebugLogManager.WriteLog("Target method 'carscript.AutoShift()' found.", "Debug");
                }

                EmbeddedHarmonyLoader.PatchAll(harmonyInstance, Assembly.GetExecutingAssembly());

                if (ConfigManager.Settings.EnableInfoLogging)
                {
                    DebugLogManager.WriteLog("Harmony patches initialized successfully.", "Info");
                }
            }
            catch (Exception ex)
            {
                DebugLogManager.WriteLog($"Failed to initialize Harmony patches: {ex.Message}\nStack: {ex.StackTrace}", "Error");
                // A bare throw keeps the original stack trace and lets the caller see that
                // patching failed.
                throw;
            }
        }
    }
}
