/*
 * After each engine update, when EnableEngineFix is on, zeroes the engine's brakeOutput while the
 * player's car throttle input is above 0.1, and clamps rpm to maxRpm times RpmCapOffsetMultiplier.
 */
using HarmonyLib;
using LongHaulOverhaul.Config;
using LongHaulOverhaul.GeneralManagers;
using System;
using UnityEngine;

namespace LongHaulOverhaul.Patches
{
    public class EngineBrakePatch
    {
        /// <summary>
        /// Removes engine braking while the player applies throttle and caps the engine RPM.
        /// </summary>
        [HarmonyPatch(typeof(enginescript), "Update")]
        public static class EngineScriptPatch
        {
            /// <summary>
            /// As a postfix it overrides what the engine's own Update has just computed for this
            /// frame.
            /// </summary>
            [HarmonyPostfix]
            public static void Postfix(enginescript __instance)
            {
                try
                {
                    if (!ConfigManager.Settings.EnableEngineFix)
                    {
                        return;
                    }

                    // Find the player's car
                    carscript playerCar = mainscript.M?.player?.Car;
                    // Null check
                    float playerThrottle = playerCar != null ? playerCar.ithrottle : 0f;
                    if (playerCar == null && playerThrottle != 0f)
                    {
                        DebugLogManager.WriteLog("[EngineBrakePatch] Player car is null but throttle input is non-zero.", "Error");
                    }

                    // Calculate RPM cap
                    float rpmCap = __instance.maxRpm * ConfigManager.Settings.RpmCapOffsetMultiplier;

                    // The throttle comes from the player's car, not from this engine's car, so
                    // every engine instance drops its engine braking while the player holds more
                    // than 0.1 throttle; with no player car the value is 0 and braking is left
                    // alone.
                    if (playerThrottle > 0.1f)
                    {
                        __instance.brakeOutput = 0f;
                    }

                    // Cap RPM
                    if (__instance.rpm > rpmCap)
                    {
                        // Example: a maxRpm of 6000 with a multiplier of 1.05 gives a cap of 6300,
                        // so an rpm of 6400 is set back to 6300; a multiplier below 1 caps the
                        // engine below its maxRpm.
                        __instance.rpm = rpmCap;
                    }
                }
                catch (Exception ex)
                {
                    DebugLogManager.WriteLog($"[EngineBrakePatch] Postfix failed: {ex.Message}\nStack: {ex.StackTrace}", "Error");
                }
            }
        }
    }
}
