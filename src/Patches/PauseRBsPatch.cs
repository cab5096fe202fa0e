/*
 * Lets the EnableRBPauseFix setting cancel the game's rigidbody pausing. The prefixes on
 * mainscript.PauseRBs and setcenterofmass.Pause return false to skip the original method, while
 * the UnPause prefixes always let the original run and only log. With the fix on, the resume calls
 * still run even though the matching pause was skipped.
 */
using HarmonyLib;
using LongHaulOverhaul.Config;
using LongHaulOverhaul.GeneralManagers;

namespace LongHaulOverhaul.Patches
{
    [HarmonyPatch(typeof(mainscript), "PauseRBs")]
    public static class PauseRBsPatch
    {
        [HarmonyPrefix]
        public static bool Prefix()
        {
            if (ConfigManager.Settings.EnableRBPauseFix)
            {
                if (ConfigManager.Settings.EnableDebugLogging)
                    DebugLogManager.WriteLog("[PauseRBsPatch] Skipped PauseRBs", "Debug");
                // Returning false makes Harmony skip the original PauseRBs entirely.
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(mainscript), "UnPauseRBs")]
    public static class UnPauseRBsPatch
    {
        [HarmonyPrefix]
        public static bool Prefix()
        {
            // Unpausing is never blocked, so it still runs for objects that were paused before the
            // setting was turned on.
            if (ConfigManager.Settings.EnableDebugLogging)
                DebugLogManager.WriteLog("[UnPauseRBsPatch] Running UnPauseRBs", "Debug");
            return true;
        }
    }

    [HarmonyPatch(typeof(setcenterofmass), "Pause")]
    public static class SetCenterOfMassPausePatch
    {
        [HarmonyPrefix]
        public static bool Prefix()
        {
            // Same rule as PauseRBsPatch, applied to each setcenterofmass component's own Pause.
            if (ConfigManager.Settings.EnableRBPauseFix)
            {
                if (ConfigManager.Settings.EnableDebugLogging)
                    DebugLogManager.WriteLog("[SetCenterOfMassPausePatch] Skipped Pause", "Debug");
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(setcenterofmass), "UnPause")]
    public static class SetCenterOfMassUnPausePatch
    {
        [HarmonyPrefix]
        public static bool Prefix()
        {
            if (ConfigManager.Settings.EnableDebugLogging)
                DebugLogManager.WriteLog("[SetCenterOfMassUnPausePatch] Running UnPause", "Debug");
            return true;
        }
    }
}
