/*
 * Stops the ground particle effects handled by talajnezo's FixedUpdate when GroundNoisesLevel is
 * Disabled or Overhauled (WIP). For Vanilla, for any other value and when settings are missing, the
 * original FixedUpdate keeps running. In the suppressing modes the prefix clears and stops the
 * main, grass-trail and grass particle systems, turns their emission off and skips the original
 * method.
 */
using HarmonyLib;
using LongHaulOverhaul.Config;
using LongHaulOverhaul.GeneralManagers;
using UnityEngine;

namespace LongHaulOverhaul.Patches
{
    /// <summary>
    /// Patches talajnezo.FixedUpdate to control ground noise particle effects based on ConfigManager settings.
    /// </summary>
    [HarmonyPatch(typeof(talajnezo), "FixedUpdate")]
    public static class TalajnezoPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(talajnezo __instance)
        {
            // Null settings log an error and fall back to the game's own FixedUpdate on every
            // physics step for as long as they stay null.
            if (ConfigManager.Settings == null)
            {
                DebugLogManager.WriteLog("[TalajnezoPatch] ConfigManager.Settings is null, falling back to Vanilla", "Error");
                return true;
            }

            string mode = ConfigManager.Settings.GroundNoisesLevel;
            // With debug logging on, this writes a line on every FixedUpdate of every talajnezo
            // instance.
            if (ConfigManager.Settings.EnableDebugLogging) DebugLogManager.WriteLog($"[TalajnezoPatch] GroundNoisesLevel: {mode}", "Verbose");

            // Mode names are compared with case-sensitive string equality, so a value such as
            // disabled falls through to the unknown-mode warning.
            if (mode == "Disabled" || mode == "Overhauled (WIP)")
            {
                if (__instance.ps != null)
                {
                    // Clear and Stop run only on a system that is not already stopped, so later
                    // steps just keep its emission off.
                    if (!__instance.ps.isStopped)
                    {
                        __instance.ps.Clear();
                        __instance.ps.Stop();
                    }
                    // Unity's emission modules are structs that write through to their particle
                    // system, so setting enabled on this local copy still switches emission off.
                    var emission = __instance.em;
                    emission.enabled = false;
                }

                if (__instance.grasstrail != null)
                {
                    if (!__instance.grasstrail.isStopped)
                    {
                        __instance.grasstrail.Clear();
                        __instance.grasstrail.Stop();
                    }
                    var emission = __instance.gem;
                    emission.enabled = false;
                }

                if (__instance.grasss != null)
                {
                    foreach (var gs in __instance.grasss)
                    {
                        if (gs != null)
                        {
                            if (!gs.isStopped)
                            {
                                gs.Clear();
                                gs.Stop();
                            }
                            var emission = gs.emission;
                            emission.enabled = false;
                        }
                    }
                }

                // Returning false skips the original FixedUpdate for both suppressing modes.
                return false;
            }
            else if (mode == "Vanilla")
            {
                return true;
            }

            // An unrecognised value logs this warning on every physics step and runs the original
            // method.
            DebugLogManager.WriteLog($"[TalajnezoPatch] Unknown GroundNoisesLevel: {mode}, using Vanilla", "Warning");
            return true;
        }
    }
}
