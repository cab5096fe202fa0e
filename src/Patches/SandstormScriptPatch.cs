/*
 * Skips sandstormscript's Start, Update, WindScan and Wind whenever DisableSandstorm is set: each
 * prefix returns the negated setting, and false tells Harmony not to run the original.
 */
using HarmonyLib;
using LongHaulOverhaul.Config;

namespace LongHaulOverhaul.Patches
{
    /// <summary>
    /// Prevents sandstormscript methods from running when it's disabled.
    /// </summary>
    [HarmonyPatch(typeof(sandstormscript))]
    public static class SandstormScriptPatch
    {
        /// <summary>
        /// Start runs only once per object, so a sandstorm created while the setting is on never
        /// gets its Start, even if the setting is later cleared and Update resumes.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch("Start")]
        public static bool StartPrefix()
        {
            return !ConfigManager.Settings.DisableSandstorm;
        }

        [HarmonyPrefix]
        [HarmonyPatch("Update")]
        public static bool UpdatePrefix()
        {
            return !ConfigManager.Settings.DisableSandstorm;
        }

        [HarmonyPrefix]
        [HarmonyPatch("WindScan")]
        public static bool WindScanPrefix()
        {
            return !ConfigManager.Settings.DisableSandstorm;
        }

        [HarmonyPrefix]
        [HarmonyPatch("Wind")]
        public static bool WindPrefix()
        {
            return !ConfigManager.Settings.DisableSandstorm;
        }
    }
}
