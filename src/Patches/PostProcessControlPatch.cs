/*
 * Skips postprocesscontrol.Update whenever DisablePostProcessUpdate is set, and lets it run
 * normally otherwise.
 */
using HarmonyLib;
using LongHaulOverhaul.Config;

namespace LongHaulOverhaul.Patches
{
    /// <summary>
    /// Patches postprocesscontrol.Update to disable post-process effects for performance.
    /// </summary>
    [HarmonyPatch(typeof(postprocesscontrol), "Update")]
    public static class PostProcessControlPatch
    {
        [HarmonyPrefix]
        public static bool Prefix()
        {
            if (ConfigManager.Settings.DisablePostProcessUpdate)
                return false;
            return true;
        }
    }
}
