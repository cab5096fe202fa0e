/*
 * Replaces the per-frame Update of wheelgraphicsscript with a prefix that decides whether to run
 * the wheel's graphics and its size and friction refresh. It decides from two cached settings and
 * from per-wheel culling flags. A WheelData component is added to each wheel on demand and holds
 * those flags, the one-time trailer check and the refresh timer. Graphics and WheelSize are
 * patched too, so the calls UpdatePrefix makes pass through GraphicsPrefix and WheelSizePrefix,
 * which apply the same rules to any other caller. In Overhauled physics mode the original
 * WheelSize is blocked, and UpdateWheelSize recomputes radius, mass and friction at most once per
 * second.
 */
using HarmonyLib;
using UnityEngine;
using LongHaulOverhaul.Config; // For ConfigManager
using LongHaulOverhaul.Services;
using LongHaulOverhaul.Utility;
using LongHaulOverhaul.GeneralManagers;
using LongHaulOverhaul.VehicleScripts;

namespace LongHaulOverhaul.Patches
{
    /// <summary>
    /// Harmony patch for wheelgraphicsscript to control wheel graphics and physics based on settings and culling data.
    /// </summary>
    [HarmonyPatch(typeof(wheelgraphicsscript))]
    public static class WheelGraphicsPatch
    {
        // Cached config values for performance, updated only when config changes
        private static string graphicsLevel = "Vanilla";
        /// <summary>
        /// The recognised values are Vanilla and Overhauled, plus Disabled for graphics. With any
        /// other string UpdatePrefix skips that part entirely, while direct calls to Graphics or
        /// WheelSize still run the original.
        /// </summary>
        private static string physicsLevel = "Vanilla";

        /// <summary>
        /// Runs once, before the class is first used. A null Settings object or a null level falls
        /// back to Vanilla, and the single subscription keeps both fields in step with every later
        /// change.
        /// </summary>
        static WheelGraphicsPatch()
        {
            // Initialize cached values from config
            graphicsLevel = ConfigManager.Settings?.WheelGraphicsLevel ?? "Vanilla";
            physicsLevel = ConfigManager.Settings?.WheelPhysicsLevel ?? "Vanilla";
            
            // Subscribe to config change event
            ConfigManager.SettingChanged += OnSettingChanged;
        }

        /// <summary>
        /// Event handler for config setting changes.
        /// </summary>
        private static void OnSettingChanged(string fieldName, object newValue)
        {
            // Only the two wheel level fields are handled, and other setting names are ignored.
            // nameof yields just the member name, such as WheelGraphicsLevel, so fieldName must
            // arrive in that plain form to match.
            if (fieldName == nameof(ConfigManager.Settings.WheelGraphicsLevel))
            {
                // A value that is null or not a string resets the level to Vanilla rather than
                // keeping the previous one.
                graphicsLevel = newValue as string ?? "Vanilla";
            }
            else if (fieldName == nameof(ConfigManager.Settings.WheelPhysicsLevel))
            {
                physicsLevel = newValue as string ?? "Vanilla";
            }
        }

        /// <summary>
        /// Component to track trailer status and timing for wheel updates.
        /// </summary>
        public class WheelData : MonoBehaviour
        {
            /// <summary>
            /// Set once by UpdatePrefix from the parent-chain search. Only GraphicsPrefix reads it,
            /// to skip trailer wheel graphics in Overhauled mode.
            /// </summary>
            public bool isTrailer;
            public bool hasCheckedTrailerStatus;
            /// <summary>
            /// Time of the last Overhauled physics refresh. It is seeded during the trailer check,
            /// so the first refresh comes about one second after the wheel's first Update.
            /// </summary>
            public float lastPhysicsUpdateTime;
            /// <summary>
            /// Radius last passed on to UpdWheelLockSize. It starts at 0, so the first
            /// UpdateWheelSize on a wheel with a car and a nonzero radius always triggers that
            /// call.
            /// </summary>
            public float lastRadius;
            public bool isGraphicsCulled;  // Tracks if graphics should be culled
            public bool isSizeCulled;      // Tracks if physics updates should be culled
        }

        /// <summary>
        /// Sets the culling status for a wheel's graphics.
        /// </summary>
        public static void SetGraphicsCulling(wheelgraphicsscript wheel, bool cull)
        {
            // WheelData is created on demand, so this setter may be called before the wheel's
            // first Update. The flag then takes effect on the next Update or Graphics call.
            var wheelData = wheel.GetComponent<WheelData>();
            if (wheelData == null)
                wheelData = wheel.gameObject.AddComponent<WheelData>();
            wheelData.isGraphicsCulled = cull;
        }

        /// <summary>
        /// Sets the culling status for a wheel's physics updates.
        /// </summary>
        public static void SetSizeCulling(wheelgraphicsscript wheel, bool cull)
        {
            // Uses the same on-demand creation as SetGraphicsCulling. This flag gates both the
            // Update-driven refresh and direct WheelSize calls.
            var wheelData = wheel.GetComponent<WheelData>();
            if (wheelData == null)
                wheelData = wheel.gameObject.AddComponent<WheelData>();
            wheelData.isSizeCulled = cull;
        }

        /// <summary>
        /// Harmony prefix for wheelgraphicsscript Update method.
        /// Checks config levels and wheelData flags to decide whether to run graphics and physics updates.
        /// </summary>
        [HarmonyPatch("Update")]
        [HarmonyPrefix]
        public static bool UpdatePrefix(wheelgraphicsscript __instance)
        {
            // The lookup runs every frame, but the component is added only the first time. After
            // that GetComponent returns the same WheelData.
            var wheelData = __instance.GetComponent<WheelData>();
            if (wheelData == null)
                wheelData = __instance.gameObject.AddComponent<WheelData>();

            // Determine if it's a trailer (once) by walking up the parent chain
            if (!wheelData.hasCheckedTrailerStatus)
            {
                bool isTrailer = false;
                // The search starts at the wheel's own transform and climbs to the root, and any
                // utanfutoscript on the way marks the wheel as a trailer wheel. The result stays
                // cached for the component's lifetime through hasCheckedTrailerStatus.
                Transform current = __instance.transform;
                
                // Walk up the parent chain until we find a utanfutoscript component
                while (current != null)
                {
                    if (current.GetComponent<utanfutoscript>() != null)
                    {
                        isTrailer = true;
                        break;
                    }
                    current = current.parent;
                }

                wheelData.isTrailer = isTrailer;
                wheelData.hasCheckedTrailerStatus = true;
                // Seeding the timer here makes the first Overhauled refresh wait a full second
                // instead of firing on the first frame.
                wheelData.lastPhysicsUpdateTime = Time.time;
            }

            // Handle graphics update if not culled
            if (!wheelData.isGraphicsCulled)
            {
                // Disabled and unknown levels never call Graphics here. In Overhauled mode the
                // call still passes through GraphicsPrefix, which stops it for trailer wheels, so
                // only non-trailer wheels draw.
                if (graphicsLevel == "Overhauled" || graphicsLevel == "Vanilla")
                {
                    __instance.Graphics();
                }
            }

            // Handle physics update if not culled, and only at specified intervals for Overhauled config
            if (!wheelData.isSizeCulled)
            {
                if (physicsLevel == "Overhauled")
                {
                    // Example: the first Update at t=10.0 seeds 10.0. At t=10.5 the gap of 0.5 is
                    // too short and nothing runs. At t=11.02 the gap of 1.02 passes, the refresh
                    // runs and the timer moves to 11.02.
                    if (Time.time - wheelData.lastPhysicsUpdateTime >= 1f)
                    {
                        UpdateWheelSize(__instance, wheelData);
                        wheelData.lastPhysicsUpdateTime = Time.time;
                    }
                }
                else if (physicsLevel == "Vanilla")
                {
                    // In Vanilla mode the original WheelSize runs every frame. The call passes
                    // WheelSizePrefix, which allows it because the level is Vanilla and the wheel
                    // is not size-culled.
                    __instance.WheelSize();
                }
            }

            // Returning false skips the original Update in every case, so all graphics and size
            // work for these wheels happens only through the calls above.
            return false; // Skip original Update
        }

        /// <summary>
        /// Harmony prefix for wheelgraphicsscript Graphics method.
        /// Returns false to skip original method if graphics should not run.
        /// </summary>
        [HarmonyPatch("Graphics")]
        [HarmonyPrefix]
        public static bool GraphicsPrefix(wheelgraphicsscript __instance)
        {
            var wheelData = __instance.GetComponent<WheelData>();
            // A wheel without WheelData has not yet been through UpdatePrefix or a culling setter,
            // so the original runs unchanged.
            if (wheelData == null) return true; // Run original if no data

            if (wheelData.isGraphicsCulled)
                return false; // Culled, skip

            // Trailer wheels skip graphics only in Overhauled mode. In Vanilla every wheel draws,
            // and in Disabled no wheel draws through this method.
            if (graphicsLevel == "Overhauled")
                return !wheelData.isTrailer; // Skip for trailers in Overhauled mode
            if (graphicsLevel == "Vanilla")
                return true; // Run original in Vanilla mode
            if (graphicsLevel == "Disabled")
                return false; // Skip in Disabled mode

            return true; // Default to running original
        }

        /// <summary>
        /// Harmony prefix for wheelgraphicsscript WheelSize method.
        /// Returns false to skip original method if physics updates should not run.
        /// </summary>
        [HarmonyPatch("WheelSize")]
        [HarmonyPrefix]
        public static bool WheelSizePrefix(wheelgraphicsscript __instance)
        {
            var wheelData = __instance.GetComponent<WheelData>();
            if (wheelData == null) return true; // Run original if no data

            // Culling takes priority over every level. In Overhauled mode the original is also
            // blocked, whichever code calls WheelSize, leaving UpdateWheelSize on its one-second
            // timer in UpdatePrefix as the only refresh path.
            if (wheelData.isSizeCulled)
                return false; // Culled, skip

            // In Overhauled mode, physics updates are handled in Update method
            if (physicsLevel == "Overhauled")
                return false;
            
            // In Vanilla mode, use original method
            if (physicsLevel == "Vanilla")
                return true;

            // Default to vanilla behavior
            return true;
        }

        /// <summary>
        /// Updates wheel radius, mass and friction, modeled after __instance.WheelSize.
        /// </summary>
        private static void UpdateWheelSize(wheelgraphicsscript __instance, WheelData wheelData)
        {
            // Update wheel radius using GetRadius()
            float newRadius = __instance.GetRadius();
            // Radius comes from GetRadius on every path. Only mass and friction depend on which of
            // the three sources below applies.
            __instance.W.radius = newRadius;

            // Update forward and sideways stiffness (mimicking WheelSize)
            if (__instance.slot != null && __instance.slot.part != null && __instance.slot.part.p.wheel != null)
            {
                // Values come from the part's wheel data under the keys mass, s1 and s2, the same
                // keys Refresh in WheelScriptPatch writes. A mass of exactly 0 is replaced by 20.
                __instance.W.mass = __instance.slot.part.p.wheel.data.GetFloat("mass");
                if (__instance.W.mass == 0f)
                    __instance.W.mass = 20f;

                // The friction values are copied into locals, their stiffness is changed, and then
                // they are assigned back to W. The assignment is what stores the new stiffness.
                var forward = __instance.W.forwardFriction;
                var sideways = __instance.W.sidewaysFriction;

                forward.stiffness = __instance.slot.part.p.wheel.data.GetFloat("s1");
                // A modifier of 0 counts as no modifier. With s2 = 1.5 and a modifier of 0.8,
                // sideways stiffness becomes 1.2; with a modifier of 0 it stays 1.5.
                if (__instance.sideStiffnessModifier != 0f)
                {
                    sideways.stiffness = __instance.slot.part.p.wheel.data.GetFloat("s2") * __instance.sideStiffnessModifier;
                }
                else
                {
                    sideways.stiffness = __instance.slot.part.p.wheel.data.GetFloat("s2");
                }

                __instance.W.forwardFriction = forward;
                __instance.W.sidewaysFriction = sideways;
            }
            else if (__instance.car != null)
            {
                // Without slot wheel data, mass and slip values come from kerekagyProperties
                // indexed by the car's kerekagyType. The final branch, used when there is no car
                // either, indexes by secondaryKerekagyType instead.
                __instance.W.mass = mainscript.M.kerekagyProperties[(int)__instance.car.kerekagyType].mass;

                var forward = __instance.W.forwardFriction;
                var sideways = __instance.W.sidewaysFriction;

                forward.stiffness = mainscript.M.kerekagyProperties[(int)__instance.car.kerekagyType].slip1;
                sideways.stiffness = mainscript.M.kerekagyProperties[(int)__instance.car.kerekagyType].slip2;

                __instance.W.forwardFriction = forward;
                __instance.W.sidewaysFriction = sideways;
            }
            else
            {
                __instance.W.mass = mainscript.M.kerekagyProperties[(int)__instance.secondaryKerekagyType].mass;

                var forward = __instance.W.forwardFriction;
                var sideways = __instance.W.sidewaysFriction;

                forward.stiffness = mainscript.M.kerekagyProperties[(int)__instance.secondaryKerekagyType].slip1;
                sideways.stiffness = mainscript.M.kerekagyProperties[(int)__instance.secondaryKerekagyType].slip2;

                __instance.W.forwardFriction = forward;
                __instance.W.sidewaysFriction = sideways;
            }

            if (__instance.W2 != null)
            {
                // When W2 is present it takes W's radius and both friction values after they are
                // set, so the two match.
                __instance.W2.radius = __instance.W.radius;
                __instance.W2.forwardFriction = __instance.W.forwardFriction;
                __instance.W2.sidewaysFriction = __instance.W.sidewaysFriction;
            }

            // UpdWheelLockSize is called only when the radius differs from the last one sent for
            // this wheel. A refresh that leaves the radius unchanged makes no call.
            if (__instance.car != null && wheelData.lastRadius != __instance.W.radius)
            {
                __instance.car.UpdWheelLockSize();
                wheelData.lastRadius = __instance.W.radius;
            }
        }
    }
}
