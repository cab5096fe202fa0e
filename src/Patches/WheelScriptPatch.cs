/*
 * Replaces the repeating refresh of wheelscript with a coroutine that can be paused per wheel.
 * StartPrefix skips the original Start and starts DoRefresh. Once a second, DoRefresh copies
 * radius, slip values and mass into the wheel's data, unless the WheelScriptData flag set by
 * SetCullingStatus marks the wheel as culled.
 */
using System.Collections;
using HarmonyLib;
using LongHaulOverhaul.Services;
using LongHaulOverhaul.Config;
using LongHaulOverhaul.GeneralManagers;
using LongHaulOverhaul.Utility;
using UnityEngine;

namespace LongHaulOverhaul.Patches
{
    /// <summary>
    /// Harmony patch to control the refresh loop for Wheel objects.
    /// </summary>
    [HarmonyPatch(typeof(wheelscript))]
    public static class WheelScriptPatch
    {
        /// <summary>
        /// Sets the culling status for a wheel's refresh loop.
        /// </summary>
        /// <param name="wheel">The wheelscript instance.</param>
        /// <param name="cull">True to skip refresh, false to allow refresh.</param>
        public static void SetCullingStatus(wheelscript wheel, bool cull)
        {
            // The flag component is added on demand, so culling can be set before the coroutine
            // first runs. DoRefresh reads the flag again at every tick.
            var wheelData = wheel.GetComponent<WheelScriptData>();
            if (wheelData == null)
                wheelData = wheel.gameObject.AddComponent<WheelScriptData>();
            wheelData.culled = cull;
        }

        /// <summary>
        /// Component to store wheel-specific data.
        /// </summary>
        public class WheelScriptData : MonoBehaviour
        {
            public bool culled;
        }

        /// <summary>
        /// Harmony prefix for wheelscript Start method.
        /// Replaces InvokeRepeating with a coroutine that pauses when culled.
        /// </summary>
        [HarmonyPatch("Start")]
        [HarmonyPrefix]
        public static bool StartPrefix(wheelscript __instance)
        {
            // The coroutine belongs to this wheelscript, so Unity stops it if the component is
            // destroyed or its GameObject is deactivated. Returning false means the original Start
            // never runs.
            __instance.StartCoroutine(DoRefresh(__instance));
            return false;
        }

        /// <summary>
        /// Coroutine to periodically refresh wheel data, pausing when culled.
        /// </summary>
        private static IEnumerator DoRefresh(wheelscript instance)
        {
            // Disabling a component does not stop its coroutines, so the loop checks enabled
            // itself. Once it finds the component disabled, the loop ends and does not restart
            // when the component is re-enabled. The first Refresh runs at once, and later ones
            // follow about one second apart.
            while (instance.enabled)
            {
                var wheelData = instance.GetComponent<WheelScriptData>();
                if (wheelData == null)
                    wheelData = instance.gameObject.AddComponent<WheelScriptData>();

                if (wheelData.culled)
                {
                    // A culled wheel keeps checking once a second without refreshing, so clearing
                    // the flag resumes refreshes within about a second.
                    yield return new WaitForSeconds(1f);
                    continue;
                }

                Refresh(instance);
                yield return new WaitForSeconds(1f);
            }
        }

        /// <summary>
        /// Mimics the Refresh method from vanilla wheelscript.
        /// </summary>
        private static void Refresh(wheelscript instance)
        {
            // The source depends on gumi's part: when it carries gumi data, that radius and those
            // slip values are used; otherwise felniRadius and the slip values on mainscript.M.
            // Mass always comes from instance.mass.Mass().
            if (instance.gumi.part != null && instance.gumi.part.p != null && instance.gumi.part.p.gumi != null)
            {
                instance.data.SetFloat("radius", instance.gumi.part.p.gumi.radius);
                instance.data.SetFloat("s1", instance.gumi.part.p.gumi.slip1);
                instance.data.SetFloat("s2", instance.gumi.part.p.gumi.slip2);
                instance.data.SetFloat("mass", instance.mass.Mass());
            }
            else
            {
                instance.data.SetFloat("radius", instance.felniRadius);
                instance.data.SetFloat("s1", mainscript.M.WheelSlip1);
                instance.data.SetFloat("s2", mainscript.M.WheelSlip2);
                instance.data.SetFloat("mass", instance.mass.Mass());
            }
        }
    }
}
