/*
 * Replaces the game's automatic gearbox step on carscript by running a Harmony prefix and postfix
 * around AutoShift, plus a postfix after SetWheel. The postfix rebuilds shared static state
 * whenever the player car changes or the engine starts. That state is a map from logical gears
 * (negative reverse, 0 neutral, 1 upward by falling ratio) to the game's physical gear numbers, a
 * ratio table, and a torque curve seeded from the engine's own curve. Each frame the prefix reads
 * pedal and gear fields and handles engine-off neutral, brake-to-reverse and throttle-to-forward
 * transitions and hill starts. Otherwise it hands the shift choice to the wheel-torque or
 * target-RPM handler, and both shift only through ShiftViaGearMap. All state is static, so it
 * describes one car at a time.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using LongHaulOverhaul.Config;
using LongHaulOverhaul.Utility;
using LongHaulOverhaul.GeneralManagers;
using LongHaulOverhaul.GeneralMonitors;

namespace LongHaulOverhaul.Patches
{
    /// <summary>
    /// Patches carscript.AutoShift; every cached field below describes the car last rebuilt in
    /// Postfix, not each car separately.
    /// </summary>
    [HarmonyPatch(typeof(carscript), "AutoShift")]
    public static class AutoShiftPatch
    {
        /// <summary>
        /// Harmony field refs to private carscript and enginescript fields; Invoke returns a
        /// reference, so assigning to the call result writes the game's field directly, which is
        /// how throttle, brake, clutch and ignition inputs are overridden.
        /// </summary>
        private static readonly AccessTools.FieldRef<carscript, float> IThrottleRef = AccessTools.FieldRefAccess<carscript, float>("ithrottle");
        private static readonly AccessTools.FieldRef<carscript, float> IBrakeRef = AccessTools.FieldRefAccess<carscript, float>("ibrake");
        private static readonly AccessTools.FieldRef<carscript, float> IClutchRef = AccessTools.FieldRefAccess<carscript, float>("iclutch");
        private static readonly AccessTools.FieldRef<carscript, bool> IIgnitionRef = AccessTools.FieldRefAccess<carscript, bool>("iignition");
        private static readonly AccessTools.FieldRef<carscript, bool> IIgnitionDownRef = AccessTools.FieldRefAccess<carscript, bool>("iignitionDown");
        private static readonly AccessTools.FieldRef<carscript, int> GearRef = AccessTools.FieldRefAccess<carscript, int>("gear");
        private static readonly AccessTools.FieldRef<carscript, float> ThrottleRef = AccessTools.FieldRefAccess<carscript, float>("throttle");
        private static readonly AccessTools.FieldRef<carscript, float> BrakeRef = AccessTools.FieldRefAccess<carscript, float>("brake");
        private static readonly AccessTools.FieldRef<carscript, bool> IgnitionRef = AccessTools.FieldRefAccess<carscript, bool>("ignition");
        private static readonly AccessTools.FieldRef<carscript, enginescript> EngineRef = AccessTools.FieldRefAccess<carscript, enginescript>("Engine");
        private static readonly AccessTools.FieldRef<enginescript, bool> RunningRef = AccessTools.FieldRefAccess<enginescript, bool>("running");
        private static readonly AccessTools.FieldRef<enginescript, float> OutputRef = AccessTools.FieldRefAccess<enginescript, float>("output");
        private static readonly AccessTools.FieldRef<enginescript, float> ActualOutputRef = AccessTools.FieldRefAccess<enginescript, float>("actualOutput");
        private static readonly AccessTools.FieldRef<carscript, List<WheelCollider>> WHDrivenRef = AccessTools.FieldRefAccess<carscript, List<WheelCollider>>("WHDriven");

        /// <summary>
        /// Time.time of the last shift made by either handler; both compare against RpmShiftDelay
        /// from it before shifting again.
        /// </summary>
        private static float lastShiftTime = 0f;
        /// <summary>
        /// Earliest time the wheel-torque handler may re-estimate gears; pushed forward by
        /// torqueEstimateInterval after each estimate that is not part of rapid shifting.
        /// </summary>
        private static float lastTorqueEstimateTime = 0f;
        /// <summary>
        /// Earliest time the learned torque curve may be re-smoothed while recording.
        /// </summary>
        private static float lastTorqueSmoothTime = 0f;
        /// <summary>
        /// Seconds between gear estimates and between smoothing passes of the learned curve.
        /// </summary>
        private static readonly float torqueEstimateInterval = 0.5f;
        /// <summary>
        /// Set when the prefix drops to neutral with no pedal input; the next throttle frame in the
        /// wheel-torque handler reads it to decide on rapid shifting and then clears it.
        /// </summary>
        private static bool wasInNeutralRecently = false;
        /// <summary>
        /// While Time.time is below this value the wheel-torque handler treats the shift delay as
        /// zero.
        /// </summary>
        private static float noDelayEndTime = 0f;

        /// <summary>
        /// Engine running state from the previous postfix, so a stopped-to-running change triggers
        /// a rebuild exactly once.
        /// </summary>
        private static bool wasEngineRunningLastFrame = false;

        /// <summary>
        /// Set while the prefix holds neutral for a brake press at forward speed; cleared once
        /// speed drops to 2 km/h or less.
        /// </summary>
        private static bool waitingForReverse = false;
        /// <summary>
        /// Set while neutral is held for throttle during backward rolling; cleared, with a shift to
        /// first, once speed is -2 km/h or more.
        /// </summary>
        private static bool waitingForForward = false;
        private static float ignitionPressTime = 0f;
        private static bool ignitionWasPressed = false;
        /// <summary>
        /// Counts frames with no engine; the first such frame logs at debug level, later ones warn,
        /// and it resets once an engine is found.
        /// </summary>
        private static int frameDelayCounter = 0;

        /// <summary>
        /// Boost test state: active while first gear is held so the engine can rev past its rated
        /// maximum, complete once the recording window has closed.
        /// </summary>
        private static bool turboTestActive = false;
        private static bool turboTestComplete = false;
        /// <summary>
        /// Time the boost test started, or -1 before it; while it is set and the test is not
        /// complete, measured torque is recorded.
        /// </summary>
        private static float turboTestStartTime = -1f;
        /// <summary>
        /// End of the 60 second recording window that opens when the test releases first gear, or
        /// -1 before.
        /// </summary>
        private static float turboTestEndRecordingTime = -1f;
        /// <summary>
        /// Remaining shifts allowed without delay after a coast in neutral; rapid shifting applies
        /// while this is between 1 and maxRapidShifts.
        /// </summary>
        private static int rapidShiftCount = 0;
        private static readonly int maxRapidShifts = 10;

        /// <summary>
        /// Car the gear map and torque data were last built for; cleared by the player-entered-car
        /// handler, so the car entered is rebuilt for even with its engine already running.
        /// </summary>
        private static carscript lastPlayerCar = null;

        /// <summary>
        /// Snapshot of inputs and state taken at the start of the prefix; Gear is the logical gear,
        /// and because later checks read these copies, swapping the pedal fields for reverse does
        /// not change them.
        /// </summary>
        private struct CarData
        {
            public float IThrottle;
            public float IBrake;
            public bool IIgnition;
            public bool IIgnitionDown;
            public int Gear;
            public bool EngineRunning;
            public Rigidbody Rigidbody;
            public Transform Transform;
        }

        /// <summary>
        /// Read from carscript on every wheel-torque evaluation; left at 0 if the read fails, which
        /// zeroes the estimated wheel speed.
        /// </summary>
        private static float cachedDifferentialRatio;
        /// <summary>
        /// Ratios laid out as reverse gears, then one neutral slot, then forward gears from highest
        /// ratio to lowest; a logical gear g is read at index g + cachedMaxReverseGear, so with one
        /// reverse gear -1 is slot 0, neutral slot 1 and first gear slot 2.
        /// </summary>
        private static float[] cachedGearRatios;
        /// <summary>
        /// Counts of forward and reverse gears found in the gear array; used to clamp requested
        /// gears and to offset ratio lookups.
        /// </summary>
        private static int cachedMaxForwardGear;
        private static int cachedMaxReverseGear;
        /// <summary>
        /// Driven wheels read once from WHDriven and all wheel colliders found once under the car;
        /// both are kept until ResetTorqueData clears them.
        /// </summary>
        private static List<WheelCollider> cachedDrivenWheels;
        private static WheelCollider[] cachedWheels;
        /// <summary>
        /// NormalizedTorqueCurve keys in ascending order for InterpolateTorque; rebuilt whenever
        /// the normalized curve is rebuilt.
        /// </summary>
        private static List<float> sortedTorqueKeys;

        /// <summary>
        /// Logical gear to physical gear number; rebuilt on car change or engine start, and logical
        /// numbers with no entry are treated as missing gears.
        /// </summary>
        private static Dictionary<int, int> gearMap = new Dictionary<int, int>();
        private static bool hasReverseGear = false;
        private static bool hasNeutralGear = false;

        /// <summary>
        /// Torque curves keyed by engine speed as a percentage of maxRpm: DefaultTorqueCurve
        /// samples the engine's own curve at 0 to 100, TorqueCurve holds seeded and recorded values
        /// up to the RPM cap, and NormalizedTorqueCurve is its filtered, smoothed copy used for
        /// gear estimates.
        /// </summary>
        public static Dictionary<float, float> TorqueCurve = new Dictionary<float, float>();
        public static Dictionary<float, float> NormalizedTorqueCurve = new Dictionary<float, float>();
        public static Dictionary<float, float> DefaultTorqueCurve = new Dictionary<float, float>();

        /// <summary>
        /// Per-engine cache of the peak torque speed and the speed band in which the hill-start
        /// clutch eases in; cleared by ResetTorqueData.
        /// </summary>
        private static readonly Dictionary<enginescript, (float PeakRPM, float ClutchStartRPM, float ClutchEndRPM)> torqueBasedClutchRanges =
            new Dictionary<enginescript, (float, float, float)>();

        /// <summary>
        /// Unity calls this once at load; the handler forgets the last car on every entered-car
        /// event, so the next Postfix rebuilds the gear map for the car entered.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        private static void Initialize()
        {
            PlayerCarMonitor.OnPlayerEnteredCar += sc => lastPlayerCar = null;
        }

        /// <summary>
        /// Finds the logical gear whose mapped physical number equals the car's gear field by a
        /// linear search of gearMap; physical numbers are distinct per entry, so the first match is
        /// the only one.
        /// </summary>
        public static int GetLogicalGear(carscript carInstance)
        {
            int physical = GearRef.Invoke(carInstance);

            foreach (var kvp in gearMap)
            {
                if (kvp.Value == physical)
                    return kvp.Key;
            }

            // An unmapped physical gear, which includes every gear while the map is empty, reads
            // as logical 0.
            if (ConfigManager.Settings.EnableDebugLogging)
            {
                DebugLogManager.WriteLog($"[AutoShiftPatch] GetLogicalGear: Physical gear {physical} not found in gearMap, falling back to logical gear 0", "Verbose");
            }
            return 0;
        }

        /// <summary>
        /// Clamps a requested logical gear to one that exists, converts it to a physical number and
        /// asks the car to shift. Reverse requests step toward zero until a mapped reverse gear is
        /// found; with only -1 mapped, a request for -2 tries -2, then -1, and shifts there.
        /// </summary>
        private static void ShiftViaGearMap(carscript carInstance, int logicalGear, bool playSound, bool immediate)
        {
            if (logicalGear < 0)
            {
                int searchReverse = logicalGear;
                // The search only starts from requests at or above -cachedMaxReverseGear; a
                // request below that skips the loop and falls through to the neutral or first-gear
                // fallback.
                while (searchReverse < 0 && !gearMap.ContainsKey(searchReverse) && searchReverse >= -cachedMaxReverseGear)
                {
                    searchReverse++;
                    if (ConfigManager.Settings.EnableDebugLogging)
                    {
                        DebugLogManager.WriteLog($"[AutoShiftPatch] GearMap: Reverse gear {logicalGear} not found, trying gear {searchReverse}", "Verbose");
                    }
                }

                if (searchReverse < 0 && !gearMap.ContainsKey(searchReverse))
                {
                    // No reverse gear found: neutral if the car has one, otherwise first gear.
                    if (hasNeutralGear)
                    {
                        logicalGear = 0;
                        if (ConfigManager.Settings.EnableDebugLogging)
                        {
                            DebugLogManager.WriteLog($"[AutoShiftPatch] GearMap: No suitable reverse gear found, falling back to neutral (0)", "Verbose");
                        }
                    }
                    else
                    {
                        logicalGear = 1;
                        if (ConfigManager.Settings.EnableDebugLogging)
                        {
                            DebugLogManager.WriteLog($"[AutoShiftPatch] GearMap: No reverse or neutral gears found, falling back to first gear (1)", "Verbose");
                        }
                    }
                }
                else
                {
                    logicalGear = searchReverse;
                }
            }
            else if (logicalGear == 0 && !hasNeutralGear)
            {
                // A neutral request on a car without a neutral gear becomes first gear.
                logicalGear = 1;
                if (ConfigManager.Settings.EnableDebugLogging)
                {
                    DebugLogManager.WriteLog($"[AutoShiftPatch] GearMap: Neutral not found, falling back to first gear (1)", "Verbose");
                }
            }
            else if (logicalGear > cachedMaxForwardGear)
            {
                // Requests above the top forward gear use the top gear.
                int requestedGear = logicalGear;
                logicalGear = cachedMaxForwardGear;
                if (ConfigManager.Settings.EnableDebugLogging)
                {
                    DebugLogManager.WriteLog($"[AutoShiftPatch] GearMap: Requested gear {requestedGear} exceeds max forward gear, using {cachedMaxForwardGear}", "Verbose");
                }
            }

            // If the gear is still unmapped, first gear's physical number is used, then physical
            // 0; with an empty map this always shifts to 0.
            int physicalGear = gearMap.ContainsKey(logicalGear) ? gearMap[logicalGear] : (gearMap.ContainsKey(1) ? gearMap[1] : 0);
            if (ConfigManager.Settings.EnableDebugLogging)
            {
                DebugLogManager.WriteLog($"[AutoShiftPatch] GearMap: Attempting to shift to logical gear: {logicalGear}, physical gear: {physicalGear}", "Verbose");
            }
            // Every call in this class passes false for both flags.
            carInstance.ShiftTo(physicalGear, playSound, immediate);
        }

        /// <summary>
        /// Runs before the game's AutoShift; returning true lets the original run and false skips
        /// it for this frame. Checks run in a fixed order and the first branch that returns decides
        /// the frame.
        /// </summary>
        [HarmonyPrefix]
        public static bool Prefix(carscript __instance)
        {
            try
            {
                int physicalGear = GearRef.Invoke(__instance);
                int logicalGear = GetLogicalGear(__instance);
                // The diagnostics gear is updated before the enable checks, so it stays current
                // even when the fix is off.
                Utility.AutoShiftDiagnosticsData.CurrentGear = logicalGear;
                if (ConfigManager.Settings.EnableDebugLogging)
                {
                    DebugLogManager.WriteLog($"[AutoShiftPatch] Current gear: physical={physicalGear}, logical={logicalGear}", "Verbose");
                }

                // Manual mode, a disabled fix or a car not in automatic leave the original
                // behaviour untouched.
                if (settingsscript.s.S.BForceManual) return true;
                if (!ConfigManager.Settings.EnableAutoShiftFix || !__instance.IsAutoShift()) return true;

                enginescript engine = EngineRef.Invoke(__instance);
                // With no engine the original runs; the first frame logs at debug level and later
                // frames warn until an engine appears.
                if (engine == null)
                {
                    if (frameDelayCounter < 1)
                    {
                        frameDelayCounter++;
                        if (ConfigManager.Settings.EnableDebugLogging)
                        {
                            DebugLogManager.WriteLog("[AutoShiftPatch] Engine is null, delaying by one frame.", "Debug");
                        }
                        return true;
                    }
                    else
                    {
                        if (ConfigManager.Settings.EnableWarningLogging)
                        {
                            DebugLogManager.WriteLog("[AutoShiftPatch] Engine is null in Prefix after delay - possibly no engine installed.", "Warning");
                        }
                        return true;
                    }
                }
                frameDelayCounter = 0;

                // Driven wheels are fetched once and kept until ResetTorqueData; a null result is
                // fetched again on later frames.
                if (cachedDrivenWheels == null)
                {
                    cachedDrivenWheels = WHDrivenRef.Invoke(__instance);
                    if (cachedDrivenWheels == null)
                    {
                        if (ConfigManager.Settings.EnableWarningLogging)
                        {
                            DebugLogManager.WriteLog("[AutoShiftPatch] WHDriven is null in Prefix.", "Warning");
                        }
                    }
                }

                var data = new CarData
                {
                    IThrottle = IThrottleRef.Invoke(__instance),
                    IBrake = IBrakeRef.Invoke(__instance),
                    IIgnition = IIgnitionRef.Invoke(__instance),
                    IIgnitionDown = IIgnitionDownRef.Invoke(__instance),
                    Gear = logicalGear,
                    EngineRunning = RunningRef.Invoke(engine),
                    Rigidbody = __instance.GetComponent<Rigidbody>(),
                    Transform = __instance.transform
                };

                // Speed along the car's forward axis in km/h: 10 m/s of forward velocity gives 36,
                // and backward motion is negative. The value is also stored for PostfixSetWheel to
                // read.
                float directionalSpeed = Vector3.Dot((data.Rigidbody != null ? data.Rigidbody.velocity : Vector3.zero), data.Transform.forward) * 3.6f;
                Utility.AutoShiftDiagnosticsData.PatchDirectionalSpeed = directionalSpeed;

                // Throttle above a quarter sets the ignition input on a stopped engine unless the
                // car opts out of throttle ignition.
                if (!data.EngineRunning && data.IThrottle > 0.25f && !__instance.dontIgniteWithThorttleInAutomatic)
                {
                    IIgnitionRef.Invoke(__instance) = true;
                }

                // For a kickstart engine spinning above shutdown speed with the ignition held, the
                // clutch input is set to 0.
                if (engine.kickstart && !data.EngineRunning && engine.wrpm > engine.shutdownRpm && data.IIgnition)
                {
                    IClutchRef.Invoke(__instance) = 0f;
                }

                // Engine off with no pedals pressed: shift to neutral, zero the throttle and skip
                // the original.
                if (!data.EngineRunning && data.IThrottle <= 0f && data.IBrake <= 0f)
                {
                    if (ConfigManager.Settings.EnableDebugLogging)
                    {
                        DebugLogManager.WriteLog("[AutoShiftPatch] Attempting to shift to gear: 0 (neutral, engine off)", "Verbose");
                    }
                    ShiftViaGearMap(__instance, 0, false, false);
                    ThrottleRef.Invoke(__instance) = 0f;
                    return false;
                }

                // Inverse input for reverse gear or when rolling backwards under throttle
                bool inverseInput = (data.Gear < 0 || (directionalSpeed < -2f && data.IThrottle > 0f)) && __instance.hasReverse;
                // The raw pedal values are kept so the swap can be undone below; data still holds
                // the real pedal values, which all later checks read.
                float originalThrottle = data.IThrottle;
                float originalBrake = data.IBrake;

                if (inverseInput)
                {
                    IThrottleRef.Invoke(__instance) = data.IBrake; // Brake drives reverse
                    IBrakeRef.Invoke(__instance) = data.IThrottle; // Throttle acts as brake
                    if (ConfigManager.Settings.EnableDebugLogging)
                    {
                        DebugLogManager.WriteLog($"[AutoShiftPatch] Inverse input applied: throttle={data.IThrottle}, brake={data.IBrake}, directionalSpeed={directionalSpeed}", "Debug");
                    }
                }

                // Directional intent: 1 for throttle (forward), -1 for brake (reverse), 0 for neither
                float accelIntent = data.IThrottle > 0f ? 1f : (data.IBrake > 0f ? -1f : 0f);
                float brakeOutput = 0f;

                // Handle braking or throttle while rolling backwards
                if (data.IBrake > 0f || (data.IThrottle > 0f && directionalSpeed < -2f))
                {
                    // Full brake when the pedal intent opposes the direction of travel in neutral
                    // or a forward gear. At +30 km/h with only brake, intent -1 meets sign +1,
                    // giving 1; at -5 km/h with throttle, intent 1 meets sign -1, also 1.
                    // Mathf.Sign returns 1 for 0, so braking at a standstill also gives 1.
                    brakeOutput = (accelIntent != 0f && accelIntent != Mathf.Sign(directionalSpeed) && data.Gear >= 0) ? 1f : 0f;
                    BrakeRef.Invoke(__instance) = brakeOutput;

                    // Wait for reverse state
                    if (directionalSpeed > 2f && data.IBrake > 0f)
                    {
                        if (ConfigManager.Settings.EnableDebugLogging)
                        {
                            DebugLogManager.WriteLog("[AutoShiftPatch] Attempting to shift to gear: 0 (waiting for reverse)", "Verbose");
                        }
                        // Braking while still moving forward above 2 km/h holds neutral and marks
                        // the wait; the original is skipped so it cannot choose a gear yet.
                        ShiftViaGearMap(__instance, 0, false, false);
                        waitingForReverse = true;
                        return false;
                    }

                    // Once slowed to 2 km/h or less after that wait, the brake is released and the
                    // original AutoShift runs for this frame.
                    if (waitingForReverse && directionalSpeed <= 2f)
                    {
                        BrakeRef.Invoke(__instance) = 0f;
                        waitingForReverse = false;
                        return true;
                    }

                    // Wait for forward state
                    if (directionalSpeed < -2f && data.IThrottle > 0f && data.Gear < 1)
                    {
                        if (ConfigManager.Settings.EnableDebugLogging)
                        {
                            DebugLogManager.WriteLog("[AutoShiftPatch] Attempting to shift to gear: 0 (waiting for forward)", "Verbose");
                        }
                        // Throttle while rolling backward faster than 2 km/h in neutral or reverse
                        // holds neutral until the car has almost stopped.
                        ShiftViaGearMap(__instance, 0, false, false);
                        waitingForForward = true;
                        return false;
                    }

                    if (waitingForForward && directionalSpeed >= -2f)
                    {
                        // Once backward speed is under 2 km/h the brake is released and first gear
                        // is selected.
                        BrakeRef.Invoke(__instance) = 0f;
                        waitingForForward = false;
                        if (ConfigManager.Settings.EnableDebugLogging)
                        {
                            DebugLogManager.WriteLog("[AutoShiftPatch] Attempting to shift to gear: 1 (forward after wait)", "Verbose");
                        }
                        ShiftViaGearMap(__instance, 1, false, false);
                        return false;
                    }
                }

                if (inverseInput)
                {
                    // The pedal swap is undone for every frame that reaches this point.
                    IThrottleRef.Invoke(__instance) = originalThrottle;
                    IBrakeRef.Invoke(__instance) = originalBrake;
                }

                // Throttle below the hill-start speed cap in any gear above first drops straight
                // to first, where ApplyHillStartLogic then manages the clutch.
                if (data.IThrottle > 0f && directionalSpeed < ConfigManager.Settings.HillStartSpeedCap && data.Gear > 1)
                {
                    if (ConfigManager.Settings.EnableDebugLogging)
                    {
                        DebugLogManager.WriteLog("[AutoShiftPatch] Attempting to shift to gear: 1 (hill start)", "Verbose");
                    }
                    ShiftViaGearMap(__instance, 1, false, false);
                    return false;
                }

                if (data.IThrottle > 0f)
                {
                    if (data.Gear < 1)
                    {
                        // From neutral or reverse, throttle picks reverse only when rolling
                        // backward with a reverse gear present, otherwise first; no mode handler
                        // runs on that frame.
                        int newGear = directionalSpeed < -2f && hasReverseGear ? -1 : 1;
                        if (ConfigManager.Settings.EnableDebugLogging)
                        {
                            DebugLogManager.WriteLog($"[AutoShiftPatch] Attempting to shift to gear: {newGear} (from neutral or reverse)", "Verbose");
                        }
                        ShiftViaGearMap(__instance, newGear, false, false);
                    }
                    else
                    {
                        // Any mode string other than RPM Target uses the wheel-torque handler.
                        switch (ConfigManager.Settings.AutoShiftMode)
                        {
                            case "RPM Target":
                                HandleRPMTarget(__instance, engine, data.Gear, directionalSpeed);
                                break;
                            case "Max Wheel Torque":
                            default:
                                HandleMaxWheelTorque(__instance, engine, data.Gear, directionalSpeed);
                                break;
                        }
                    }
                    return false;
                }

                if (data.IBrake > 0f)
                {
                    // Brake with no throttle lets the original run.
                    return true;
                }

                if (ConfigManager.Settings.EnableDebugLogging)
                {
                    DebugLogManager.WriteLog("[AutoShiftPatch] Attempting to shift to gear: 0 (no throttle or brake)", "Verbose");
                }
                // No pedals: coast in neutral, clear both waits and the brake, and flag the
                // neutral spell so the next throttle frame can start rapid shifting.
                ShiftViaGearMap(__instance, 0, false, false);
                waitingForForward = false;
                waitingForReverse = false;
                BrakeRef.Invoke(__instance) = 0f;
                wasInNeutralRecently = true;
                return false;
            }
            catch (Exception ex)
            {
                // Any exception is logged and the original runs instead.
                DebugLogManager.WriteLog($"[AutoShiftPatch] Prefix failed: {ex.Message}\nStack: {ex.StackTrace}", "Error");
                return true;
            }
        }

        /// <summary>
        /// Runs after AutoShift to rebuild the gear map and torque data when a different car is
        /// handled or its engine has just started; a missing player car or engine clears all shared
        /// state.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(carscript __instance)
        {
            try
            {
                int physicalGear = GearRef.Invoke(__instance);
                int logicalGear = GetLogicalGear(__instance);
                Utility.AutoShiftDiagnosticsData.CurrentGear = logicalGear;
                if (ConfigManager.Settings.EnableDebugLogging)
                {
                    DebugLogManager.WriteLog($"[AutoShiftPatch] Current gear: physical={physicalGear}, logical={logicalGear}", "Verbose");
                }

                if (!ConfigManager.Settings.EnableAutoShiftFix || settingsscript.s.S.BForceManual || !__instance.IsAutoShift()) return;

                if (__instance == null || mainscript.M?.player?.Car == null)
                {
                    // Clearing here keeps a previous car's gears and curve from being used for
                    // another car.
                    ResetTorqueData();
                    return;
                }

                enginescript engine = EngineRef.Invoke(__instance);
                if (engine == null)
                {
                    ResetTorqueData();
                    return;
                }

                bool engineRunning = RunningRef.Invoke(engine);

                // Rebuild only on a car change or a stopped-to-running edge, so the learned curve
                // survives from frame to frame otherwise.
                if (lastPlayerCar != __instance || (!wasEngineRunningLastFrame && engineRunning))
                {
                    ResetTorqueData();

                    float engineMaxRpm = engine.maxRpm;
                    AnimationCurve engineCurve = engine.torqueCurve;

                    // Samples the engine curve at each whole percent of maxRpm: with maxRpm 2400,
                    // key 50 holds the torque at 1200 rpm.
                    for (int i = 0; i <= 100; i++)
                    {
                        float rpmPercent = i;
                        float actualRpm = (rpmPercent / 100f) * engineMaxRpm;
                        float torqueAtRpm = engineCurve.Evaluate(actualRpm);
                        DefaultTorqueCurve[rpmPercent] = torqueAtRpm;
                    }

                    // TorqueCurve extends to the RPM cap; with a multiplier of 1.2 its keys run 0
                    // to 120, and keys above 100 start at 0.001 so recorded values replace them.
                    float rpmLimitPercent = ConfigManager.Settings.RpmCapOffsetMultiplier * 100f;
                    for (int i = 0; i <= (int)rpmLimitPercent; i++)
                    {
                        float rpmPercent = i;
                        float initialTorque = rpmPercent <= 100f ? (DefaultTorqueCurve.ContainsKey(rpmPercent) ? DefaultTorqueCurve[rpmPercent] : 0f) : 0.001f;
                        TorqueCurve[rpmPercent] = initialTorque;
                    }

                    // The normalized curve and its sorted keys are ready before any estimate reads
                    // them.
                    UpdateNormalizedTorqueCurve(engineMaxRpm, engineMaxRpm * ConfigManager.Settings.RpmCapOffsetMultiplier);
                    sortedTorqueKeys = NormalizedTorqueCurve.Keys.OrderBy(k => k).ToList();

                    // Each array index i is physical gear i - 1, so index 0 is physical -1.
                    var gears = (carscript.gearc[])AccessTools.Field(typeof(carscript), "gears").GetValue(__instance);
                    gearMap.Clear();

                    if (gears == null || gears.Length == 0)
                    {
                        if (ConfigManager.Settings.EnableDebugLogging)
                        {
                            DebugLogManager.WriteLog("[AutoShiftPatch] Gear array is empty, defaulting to neutral-only map", "Verbose");
                        }
                        // With no gears only neutral is mapped, and the wheel-torque handler then
                        // stays in neutral.
                        gearMap[0] = 0;
                        cachedMaxForwardGear = 0;
                        cachedMaxReverseGear = 0;
                        hasNeutralGear = true;
                        cachedGearRatios = new float[2] { 0f, 0f };
                    }
                    else
                    {
                        if (ConfigManager.Settings.EnableDebugLogging)
                        {
                            string gearArrayLog = "[AutoShiftPatch] Gear array on engine start:\n";
                            for (int i = 0; i < gears.Length; i++)
                            {
                                gearArrayLog += $"Gear index: {i - 1}, Ratio: {gears[i].ratio}\n";
                            }
                            DebugLogManager.WriteLog(gearArrayLog.TrimEnd(), "Verbose");
                        }

                        // Example: ratios -4, 0, 5, 3, 2 at indices 0 to 4 are physical -1 to 3;
                        // reverse -1 maps to physical -1, neutral to 0, and the forward gears
                        // sorted by falling ratio give logical 1 to 3 for physical 1, 2 and 3.
                        var gearList = gears.Select((g, i) => new { Index = i - 1, Ratio = g.ratio }).ToList();
                        // Reverse gears sort by ascending ratio, so the most negative ratio
                        // becomes logical -1.
                        var reverseGears = gearList.Where(g => g.Ratio < 0).OrderBy(g => g.Ratio).ToList();
                        var neutralGears = gearList.Where(g => g.Ratio == 0f).ToList();
                        // Forward gears sort by falling ratio, so logical 1 is the shortest gear
                        // whatever order the array uses.
                        var forwardGears = gearList.Where(g => g.Ratio > 0f).OrderByDescending(g => g.Ratio).ToList();

                        hasReverseGear = reverseGears.Any();
                        hasNeutralGear = neutralGears.Any();

                        if (ConfigManager.Settings.EnableDebugLogging)
                        {
                            DebugLogManager.WriteLog($"[AutoShiftPatch] Gear detection: Reverse gears: {reverseGears.Count}, Neutral gears: {neutralGears.Count}, Forward gears: {forwardGears.Count}", "Verbose");
                        }

                        cachedMaxReverseGear = reverseGears.Count;
                        for (int i = 0; i < reverseGears.Count; i++)
                        {
                            int logicalIndex = -(i + 1);
                            gearMap[logicalIndex] = reverseGears[i].Index;
                            if (ConfigManager.Settings.EnableDebugLogging)
                            {
                                DebugLogManager.WriteLog($"[AutoShiftPatch] Mapped logical gear {logicalIndex} (reverse) to physical gear {reverseGears[i].Index}, ratio {reverseGears[i].Ratio}", "Verbose");
                            }
                        }

                        if (hasNeutralGear)
                        {
                            // Only the first zero-ratio entry becomes neutral.
                            gearMap[0] = neutralGears[0].Index;
                            if (ConfigManager.Settings.EnableDebugLogging)
                            {
                                DebugLogManager.WriteLog($"[AutoShiftPatch] Mapped logical gear 0 (neutral) to physical gear {neutralGears[0].Index}, ratio {neutralGears[0].Ratio}", "Verbose");
                            }
                        }

                        for (int i = 0; i < forwardGears.Count; i++)
                        {
                            gearMap[i + 1] = forwardGears[i].Index;
                            if (ConfigManager.Settings.EnableDebugLogging)
                            {
                                DebugLogManager.WriteLog($"[AutoShiftPatch] Mapped logical gear {i + 1} to physical gear {forwardGears[i].Index}, ratio {forwardGears[i].Ratio}", "Verbose");
                            }
                        }

                        cachedMaxForwardGear = forwardGears.Count;
                        // One slot per reverse and forward gear plus the neutral slot; the example
                        // above gives -4, 0, 5, 3, 2.
                        cachedGearRatios = new float[(forwardGears.Count > 0 ? forwardGears.Count : 0) + cachedMaxReverseGear + 1];
                        int ratioIndex = 0;
                        for (int i = 0; i < reverseGears.Count; i++)
                        {
                            cachedGearRatios[ratioIndex++] = reverseGears[i].Ratio;
                        }
                        // Without a neutral gear the neutral slot holds the first forward ratio,
                        // so the index offset stays the same.
                        cachedGearRatios[ratioIndex++] = hasNeutralGear ? 0f : (forwardGears.Any() ? forwardGears[0].Ratio : 0f);
                        for (int i = 0; i < forwardGears.Count; i++)
                        {
                            cachedGearRatios[ratioIndex++] = forwardGears[i].Ratio;
                        }

                        if (ConfigManager.Settings.EnableDebugLogging)
                        {
                            string gearListLog = "[AutoShiftPatch] Gear map created:\n";
                            foreach (var kvp in gearMap.OrderBy(k => k.Key))
                            {
                                // Reads the ratio back from the array by physical number plus one.
                                float ratio = (kvp.Value + 1 < gears.Length && kvp.Value >= -1) ? gears[kvp.Value + 1].ratio : 0f;
                                gearListLog += $"Logical gear: {kvp.Key}, Physical gear: {kvp.Value}, Ratio: {ratio}\n";
                            }
                            DebugLogManager.WriteLog(gearListLog.TrimEnd(), "Verbose");
                        }
                    }
                    // Remembering the car makes later frames skip the rebuild.
                    lastPlayerCar = __instance;
                }

                // Stored every frame so the stopped-to-running edge is seen only once.
                wasEngineRunningLastFrame = engineRunning;
            }
            catch (Exception ex)
            {
                DebugLogManager.WriteLog($"[AutoShiftPatch] Postfix failed: {ex.Message}\nStack: {ex.StackTrace}", "Error");
            }
        }

        /// <summary>
        /// Clears every piece of shared state: curves, clutch ranges, gear map, caches, timers,
        /// waits and boost test flags. Called when the player car or engine is missing and at the
        /// start of each rebuild.
        /// </summary>
        private static void ResetTorqueData()
        {
            TorqueCurve.Clear();
            NormalizedTorqueCurve.Clear();
            DefaultTorqueCurve.Clear();
            torqueBasedClutchRanges.Clear();
            sortedTorqueKeys = null;
            wasEngineRunningLastFrame = false;

            turboTestActive = false;
            turboTestComplete = false;
            turboTestStartTime = -1f;
            turboTestEndRecordingTime = -1f;
            rapidShiftCount = 0;

            cachedWheels = null;
            cachedDrivenWheels = null;
            cachedGearRatios = null;
            cachedDifferentialRatio = 0f;
            cachedMaxForwardGear = 0;
            cachedMaxReverseGear = 0;
            gearMap.Clear();
            hasReverseGear = false;
            hasNeutralGear = false;
            lastShiftTime = 0f;
            lastTorqueEstimateTime = 0f;
            lastTorqueSmoothTime = 0f;
            wasInNeutralRecently = false;
            noDelayEndTime = 0f;
            waitingForReverse = false;
            waitingForForward = false;
            ignitionPressTime = 0f;
            ignitionWasPressed = false;
            frameDelayCounter = 0;
        }

        /// <summary>
        /// Runs after carscript.SetWheel; when throttle is pressed in neutral or a forward gear
        /// while rolling backward faster than 2 km/h, every driven wheel gets brake torque. It
        /// reads the speed stored by the latest Prefix rather than measuring it again.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(carscript), "SetWheel")]
        public static void PostfixSetWheel(carscript __instance, WheelCollider W)
        {
            try
            {
                int physicalGear = GearRef.Invoke(__instance);
                int logicalGear = GetLogicalGear(__instance);
                Utility.AutoShiftDiagnosticsData.CurrentGear = logicalGear;
                if (ConfigManager.Settings.EnableDebugLogging)
                {
                    DebugLogManager.WriteLog($"[AutoShiftPatch] Current gear: physical={physicalGear}, logical={logicalGear}", "Verbose");
                }

                if (!ConfigManager.Settings.EnableAutoShiftFix || settingsscript.s.S.BForceManual || !__instance.IsAutoShift()) return;

                enginescript engine = EngineRef.Invoke(__instance);
                // Needs a running engine and the driven wheels cached by Prefix.
                if (engine == null || !RunningRef.Invoke(engine) || cachedDrivenWheels == null) return;

                float ithrottle = IThrottleRef.Invoke(__instance);
                float directionalSpeed = Utility.AutoShiftDiagnosticsData.PatchDirectionalSpeed;
                int currentGear = GetLogicalGear(__instance);

                if (ithrottle > 0f && currentGear >= 0 && directionalSpeed < -2f)
                {
                    // Brake torque is five thousand times the brake input with a floor of 2000:
                    // input 0.6 gives 3000, and 0 gives 2000.
                    float brakeTorqueValue = Mathf.Max(IBrakeRef.Invoke(__instance) * 5000f, 2000f);
                    foreach (var wheel in cachedDrivenWheels)
                    {
                        if (wheel != null)
                            wheel.brakeTorque = brakeTorqueValue;
                    }
                    if (ConfigManager.Settings.EnableDebugLogging)
                    {
                        DebugLogManager.WriteLog($"[AutoShiftPatch] PostfixSetWheel applied brakeTorque={brakeTorqueValue}, directionalSpeed={directionalSpeed}, ibrake={IBrakeRef.Invoke(__instance)}", "Debug");
                    }
                }
            }
            catch (Exception ex)
            {
                DebugLogManager.WriteLog($"[AutoShiftPatch] PostfixSetWheel failed: {ex.Message}\nStack: {ex.StackTrace}", "Error");
            }
        }

        /// <summary>
        /// Finds the engine speed of peak torque and a band around it for easing the clutch, cached
        /// per engine. The curve is sampled at 200 even steps from shutdownRpm to maxRpm; with 600
        /// and 2590 the step is 10 rpm.
        /// </summary>
        private static (float PeakRPM, float ClutchStartRPM, float ClutchEndRPM) CalculateTorqueBasedClutchRange(enginescript engine)
        {
            if (torqueBasedClutchRanges.TryGetValue(engine, out var cachedRange))
                return cachedRange;

            float engineMaxRpm = engine.maxRpm;
            AnimationCurve engineCurve = engine.torqueCurve;
            float shutdownRpm = engine.shutdownRpm;

            float rpmStep = (engineMaxRpm - shutdownRpm) / 199f;

            float maxTorque = 0f;
            float peakRPM = shutdownRpm;
            for (int i = 0; i < 200; i++)
            {
                float rpm = shutdownRpm + i * rpmStep;
                float torqueAtRpm = engineCurve.Evaluate(rpm);
                if (torqueAtRpm > maxTorque)
                {
                    maxTorque = torqueAtRpm;
                    peakRPM = rpm;
                }
            }

            // The band starts at the first sample at or below the peak reaching 90 percent of peak
            // torque, and ends at the first sample at or above the peak reaching it; since the
            // peak sample meets the threshold, the end normally lands on the peak speed.
            float torqueThreshold = maxTorque * 0.9f;
            float clutchStartRPM = shutdownRpm;
            float clutchEndRPM = engineMaxRpm;

            bool foundStart = false;
            bool foundEnd = false;
            for (int i = 0; i < 200; i++)
            {
                float rpm = shutdownRpm + i * rpmStep;
                float torqueAtRpm = engineCurve.Evaluate(rpm);

                if (!foundStart && torqueAtRpm >= torqueThreshold && rpm <= peakRPM)
                {
                    clutchStartRPM = rpm;
                    foundStart = true;
                }

                if (!foundEnd && torqueAtRpm >= torqueThreshold && rpm >= peakRPM)
                {
                    clutchEndRPM = rpm;
                    foundEnd = true;
                }

                if (foundStart && foundEnd)
                    break;
            }

            // Bands narrower than 100 rpm are widened to 100 around their midpoint, kept inside
            // shutdown and maximum speed; a 1400 to 1450 band becomes 1375 to 1475.
            if (clutchEndRPM - clutchStartRPM < 100f)
            {
                float midRPM = (clutchStartRPM + clutchEndRPM) / 2f;
                clutchStartRPM = Mathf.Max(midRPM - 50f, shutdownRpm);
                clutchEndRPM = Mathf.Min(midRPM + 50f, engineMaxRpm);
            }

            torqueBasedClutchRanges[engine] = (peakRPM, clutchStartRPM, clutchEndRPM);
            return (peakRPM, clutchStartRPM, clutchEndRPM);
        }

        /// <summary>
        /// Builds NormalizedTorqueCurve from TorqueCurve by dropping its highest values and
        /// smoothing the rest with a Gaussian window that is widest mid-range and shrinks toward
        /// both ends; the sorted key list is rebuilt on every path.
        /// </summary>
        private static void UpdateNormalizedTorqueCurve(float maxRpm, float rpmLimit)
        {
            NormalizedTorqueCurve.Clear();

            // With fewer than three points the curve is copied unsmoothed.
            if (TorqueCurve.Count < 3)
            {
                foreach (var kvp in TorqueCurve)
                    NormalizedTorqueCurve[kvp.Key] = kvp.Value;
                sortedTorqueKeys = NormalizedTorqueCurve.Keys.OrderBy(k => k).ToList();
                return;
            }

            var allData = TorqueCurve.ToList();
            var sortedData = allData.OrderBy(kvp => kvp.Value).ToList();
            // Drops the top 2.5 percent, at least one point: with 121 points, 3 are counted, the
            // threshold is the third highest value, and only values above it are removed, so ties
            // with it stay.
            int outlierCount = Mathf.Max(1, (int)(sortedData.Count * 0.025f));
            float threshold = sortedData.Count > 0 ? sortedData[sortedData.Count - outlierCount].Value : TorqueCurve.Values.Max();

            var filteredTorqueData = allData.Where(kvp => kvp.Value <= threshold).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

            // If filtering leaves fewer than three points, the unfiltered curve is copied instead.
            if (filteredTorqueData.Count < 3)
            {
                foreach (var kvp in TorqueCurve)
                    NormalizedTorqueCurve[kvp.Key] = kvp.Value;
                sortedTorqueKeys = NormalizedTorqueCurve.Keys.OrderBy(k => k).ToList();
                return;
            }

            var sortedKeys = filteredTorqueData.Keys.OrderBy(k => k).ToArray();
            var sortedValues = sortedKeys.Select(k => filteredTorqueData[k]).ToArray();
            int n = sortedKeys.Length;

            // The two lowest and two highest keys keep their raw values.
            NormalizedTorqueCurve[sortedKeys[0]] = sortedValues[0];
            NormalizedTorqueCurve[sortedKeys[1]] = sortedValues[1];
            NormalizedTorqueCurve[sortedKeys[n - 1]] = sortedValues[n - 1];
            NormalizedTorqueCurve[sortedKeys[n - 2]] = sortedValues[n - 2];

            for (int i = 2; i < n - 2; i++)
            {
                // Window width falls linearly from 30 samples at the middle key to 0 at the ends.
                // With n = 121 and i = 30: relative distance 0.25, factor 0.5, window 15, sigma 5,
                // and neighbours 23 to 37 are averaged.
                float relativeRPM = Mathf.Abs(i / (float)(n - 1) - 0.5f);
                float smoothingFactor = 1f - (relativeRPM / 0.5f);
                int windowSize = Mathf.RoundToInt(30 * smoothingFactor);
                windowSize = Mathf.Clamp(windowSize, 0, 30);

                float weightedSum = 0f;
                float weightSum = 0f;
                float sigma = windowSize > 0 ? windowSize / 3f : 1f;

                // The window is kept off the four raw edge points.
                int start = Mathf.Max(2, i - (windowSize / 2));
                int end = Mathf.Min(n - 3, i + (windowSize / 2));

                for (int j = start; j <= end; j++)
                {
                    float distance = Mathf.Abs(i - j);
                    // A zero-width window gives zero weights, so the raw value is kept below.
                    float weight = windowSize > 0 ? Mathf.Exp(-0.5f * (distance * distance) / (sigma * sigma)) : 0f;
                    weightedSum += sortedValues[j] * weight;
                    weightSum += weight;
                }

                float smoothedValue = weightSum > 0 ? weightedSum / weightSum : sortedValues[i];
                // Negative averages are floored at zero.
                NormalizedTorqueCurve[sortedKeys[i]] = Mathf.Max(smoothedValue, 0f);
            }

            sortedTorqueKeys = NormalizedTorqueCurve.Keys.OrderBy(k => k).ToList();
        }

        /// <summary>
        /// Linearly interpolates the normalized curve at an engine speed percentage, clamping to
        /// the end values outside the key range; returns 0 when no curve is built. Keys 40 and 41
        /// holding 800 and 820 give 805 at 40.25.
        /// </summary>
        private static float InterpolateTorque(float rpmPercent)
        {
            if (NormalizedTorqueCurve.Count == 0 || sortedTorqueKeys == null)
                return 0f;

            float minKey = sortedTorqueKeys[0];
            float maxKey = sortedTorqueKeys[sortedTorqueKeys.Count - 1];

            if (rpmPercent <= minKey)
                return NormalizedTorqueCurve[minKey];
            if (rpmPercent >= maxKey)
                return NormalizedTorqueCurve[maxKey];

            // The clamps above guarantee a key at or below the request and a later one above it.
            int lowerIndex = sortedTorqueKeys.FindLastIndex(k => k <= rpmPercent);
            int upperIndex = lowerIndex + 1;

            if (upperIndex >= sortedTorqueKeys.Count)
                return NormalizedTorqueCurve[sortedTorqueKeys[lowerIndex]];

            float lowerKey = sortedTorqueKeys[lowerIndex];
            float upperKey = sortedTorqueKeys[upperIndex];
            float lowerValue = NormalizedTorqueCurve[lowerKey];
            float upperValue = NormalizedTorqueCurve[upperKey];

            float t = (rpmPercent - lowerKey) / (upperKey - lowerKey);
            return Mathf.Lerp(lowerValue, upperValue, t);
        }

        /// <summary>
        /// Sets the clutch input for a launch in first gear below the hill-start speed cap. Under
        /// throttle it is 1 below the clutch band, 0 above it, and inside it falls along a squared
        /// curve scaled by throttle. With a band of 1000 to 1400 and rpm 1200, t is 0.5 and eased
        /// 0.25: full throttle gives 0.75, while half throttle scales by 0.55 and gives about 0.86.
        /// </summary>
        private static void ApplyHillStartLogic(carscript carInstance, enginescript engine, int currentLogicalGear, float directionalSpeed, float ithrottle, float rpm, float avgWheelRpm)
        {
            if (currentLogicalGear == 1 && directionalSpeed < ConfigManager.Settings.HillStartSpeedCap)
            {
                float currentClutch = IClutchRef.Invoke(carInstance);
                var (_, clutchStartRPM, clutchEndRPM) = CalculateTorqueBasedClutchRange(engine);

                // Within 200 rpm of shutdown speed the value is 1 whatever the throttle.
                if (rpm < engine.shutdownRpm + 200f)
                {
                    currentClutch = 1f;
                }
                else if (ithrottle > 0f)
                {
                    float hillStartClutchStrength = Mathf.Lerp(0.1f, 1f, ithrottle);
                    if (rpm <= clutchStartRPM)
                    {
                        currentClutch = 1f;
                    }
                    else if (rpm >= clutchEndRPM)
                    {
                        currentClutch = 0f;
                    }
                    else
                    {
                        float t = (rpm - clutchStartRPM) / (clutchEndRPM - clutchStartRPM);
                        float easedT = t * t;
                        currentClutch = Mathf.Lerp(1f, 0f, easedT * hillStartClutchStrength);
                    }

                    // Once the wheels turn and the value is below 0.2 it snaps to 0.
                    if (avgWheelRpm > 0.1f && currentClutch < 0.2f)
                    {
                        currentClutch = 0f;
                    }
                }

                // With no throttle and rpm above the stall margin, the value read is written back
                // unchanged.
                IClutchRef.Invoke(carInstance) = currentClutch;
            }
        }

        /// <summary>
        /// Reads differentialRatio by reflection on every call; a failed read logs and leaves 0.
        /// </summary>
        private static void UpdateGearData(carscript __instance)
        {
            try
            {
                cachedDifferentialRatio = (float)AccessTools.Field(typeof(carscript), "differentialRatio").GetValue(__instance);
            }
            catch (Exception ex)
            {
                DebugLogManager.WriteLog($"[AutoShiftPatch] UpdateGearData failed: {ex.Message}\nStack: {ex.StackTrace}", "Error");
                cachedDifferentialRatio = 0f;
            }
        }

        /// <summary>
        /// Picks the gear giving the most torque at the wheels for the current wheel speed and
        /// shifts to it once the delay allows. Each call also runs hill-start clutch control,
        /// drives the boost test and torque recording, and estimates candidate gears at most every
        /// half second unless rapid shifting. It then applies a margin against small gains and
        /// clamps the result to the direction of travel.
        /// </summary>
        private static void HandleMaxWheelTorque(carscript __instance, enginescript engine, int currentLogicalGear, float directionalSpeed)
        {
            // A car without forward or reverse gears stays in neutral.
            if (cachedMaxForwardGear == 0 && cachedMaxReverseGear == 0)
            {
                if (ConfigManager.Settings.EnableDebugLogging)
                {
                    DebugLogManager.WriteLog("[AutoShiftPatch] No forward or reverse gears available, staying in neutral", "Verbose");
                }
                ShiftViaGearMap(__instance, 0, false, false);
                return;
            }

            float currentTime = Time.time;
            float shiftDelay = ConfigManager.Settings.RpmShiftDelay;
            // Inside the no-delay window shifting is allowed at once.
            if (currentTime < noDelayEndTime)
            {
                shiftDelay = 0f;
            }
            bool canShift = currentTime - lastShiftTime >= shiftDelay;

            float rpm = engine.rpm;
            float maxRpm = engine.maxRpm;
            float rpmLimit = maxRpm * ConfigManager.Settings.RpmCapOffsetMultiplier;
            float ithrottle = IThrottleRef.Invoke(__instance);

            if (cachedWheels == null)
            {
                cachedWheels = __instance.GetComponentsInChildren<WheelCollider>();
            }
            // Destroyed colliders compare equal to null in Unity, so they are dropped before
            // averaging wheel speed.
            var validWheels = cachedWheels?.Where(w => w != null)?.ToArray() ?? new WheelCollider[0];
            float avgWheelRpm = validWheels.Length > 0 ? validWheels.Average(w => w.rpm) : 0f;

            if (ConfigManager.Settings.EnableDebugLogging && cachedWheels != null && validWheels.Length < cachedWheels.Length)
            {
                DebugLogManager.WriteLog($"[AutoShiftPatch] Found {cachedWheels.Length - validWheels.Length} invalid WheelColliders in cachedWheels.", "Debug");
            }

            ApplyHillStartLogic(__instance, engine, currentLogicalGear, directionalSpeed, ithrottle, rpm, avgWheelRpm);

            // Engine speed as a percentage of maxRpm, the key unit of every torque curve.
            float rpmPercent = (rpm / maxRpm) * 100f;
            float rawTorqueOutput = OutputRef.Invoke(engine);
            float actualTorqueOutput = ActualOutputRef.Invoke(engine);

            // With the dynamic curve option on, which records what the test measures, the boost
            // test starts when actual output exceeds raw output by more than 5 percent, and while
            // active first gear is forced. At 105 percent of maxRpm first gear is
            // released and recording goes on for 60 more seconds, after which the curve is
            // smoothed a last time and the test does not restart until reset.
            if (!turboTestComplete)
            {
                if (ConfigManager.Settings.EnableDynamicTorqueCurve && actualTorqueOutput > rawTorqueOutput * 1.05f && turboTestStartTime < 0f && rawTorqueOutput > 0f)
                {
                    turboTestActive = true;
                    turboTestStartTime = currentTime;
                    if (ConfigManager.Settings.EnableDebugLogging)
                        DebugLogManager.WriteLog("[AutoShiftPatch] Turbo Test Mode Activated.", "Debug");
                }

                if (turboTestActive && rpmPercent >= 105f && turboTestEndRecordingTime < 0f)
                {
                    turboTestActive = false;
                    turboTestEndRecordingTime = currentTime + 60f;
                    if (ConfigManager.Settings.EnableDebugLogging)
                        DebugLogManager.WriteLog("[AutoShiftPatch] Turbo Test Shifting Released, 60s Timer Started.", "Debug");
                }

                if (turboTestEndRecordingTime > 0f && currentTime >= turboTestEndRecordingTime)
                {
                    turboTestComplete = true;
                    UpdateNormalizedTorqueCurve(maxRpm, rpmLimit);
                    if (ConfigManager.Settings.EnableDebugLogging)
                        DebugLogManager.WriteLog("[AutoShiftPatch] Turbo Test Completed, Torque Recording Stopped.", "Debug");
                }
            }

            // Recording runs only with the dynamic curve option on, from test start until
            // completion.
            if (ConfigManager.Settings.EnableDynamicTorqueCurve && turboTestStartTime >= 0f && !turboTestComplete)
            {
                float rpmLimitPercent = ConfigManager.Settings.RpmCapOffsetMultiplier * 100f;
                if (ConfigManager.Settings.EnableDebugLogging)
                    DebugLogManager.WriteLog($"[AutoShiftPatch] RPM%: {rpmPercent:F2}, Torque: {actualTorqueOutput:F2}", "Debug");

                // Writes every whole-percent key within half a percent either side; at 62.3
                // percent, keys 61 to 63 are updated, capped at the RPM limit.
                int startTorqueKey = Mathf.Max(0, Mathf.FloorToInt(rpmPercent - 0.5f));
                int endTorqueKey = Mathf.Min((int)rpmLimitPercent, Mathf.CeilToInt(rpmPercent + 0.5f));

                for (int key = startTorqueKey; key <= endTorqueKey; key++)
                {
                    // Up to 100 percent the engine's own curve acts as a floor; above it the
                    // measured torque is taken as is. A stored key is only ever raised, never
                    // lowered.
                    float initialTorque = DefaultTorqueCurve.ContainsKey(key) ? DefaultTorqueCurve[key] : (key <= 100 ? 0f : 1f);
                    float torqueToRecord = key <= 100 ? Mathf.Max(actualTorqueOutput, initialTorque) : actualTorqueOutput;

                    if (!TorqueCurve.ContainsKey(key) || torqueToRecord > TorqueCurve[key])
                    {
                        TorqueCurve[key] = torqueToRecord;
                        if (ConfigManager.Settings.EnableDebugLogging)
                            DebugLogManager.WriteLog($"[AutoShiftPatch] Recorded Torque at {key}%: {torqueToRecord:F2}", "Debug");
                    }
                }

                // Re-smoothing happens at most once per torqueEstimateInterval.
                if (currentTime >= lastTorqueSmoothTime)
                {
                    UpdateNormalizedTorqueCurve(maxRpm, rpmLimit);
                    lastTorqueSmoothTime = currentTime + torqueEstimateInterval;
                }
            }

            UpdateGearData(__instance);
            float diffRatio = cachedDifferentialRatio;
            float[] gearRatios = cachedGearRatios ?? new float[2] { 0f, 0f };
            int maxFwd = cachedMaxForwardGear;
            int maxRev = cachedMaxReverseGear;
            var drivenWheels = cachedDrivenWheels ?? new List<WheelCollider>();

            // Index is the logical gear plus the reverse count; with one reverse gear, first gear
            // is slot 2.
            float currentGearRatio = (currentLogicalGear + maxRev < gearRatios.Length) ? gearRatios[currentLogicalGear + maxRev] : 0f;
            // Wheel speed is backed out from engine speed: 1800 rpm through ratio 3 and
            // differential 4 gives 150. With a differential of 0 it is 0, and every estimate below
            // is then 0.
            float currentWheelRpm = diffRatio != 0 ? (rpm / (currentGearRatio * diffRatio)) : 0f;
            // The current wheel torque is the baseline any candidate must beat.
            float currentWheelTorque = ActualOutputRef.Invoke(engine) * diffRatio * Mathf.Abs(currentGearRatio);

            int bestGear = currentLogicalGear;
            float bestWheelTorque = currentWheelTorque;

            // Rapid shifting carries on while the counter is between 1 and maxRapidShifts.
            bool applyRapidShift = rapidShiftCount > 0 && rapidShiftCount <= maxRapidShifts;
            // On the first throttle frame after a neutral coast, above 50 km/h forward or below
            // -50 km/h with reverse allows up to ten shifts without delay, with estimates every
            // frame, so the gear can catch up with road speed.
            if (wasInNeutralRecently && ithrottle > 0f)
            {
                if (directionalSpeed > 50f)
                {
                    rapidShiftCount = maxRapidShifts;
                    applyRapidShift = true;
                    shiftDelay = 0f;
                    canShift = true;
                    if (ConfigManager.Settings.EnableDebugLogging)
                    {
                        DebugLogManager.WriteLog("[AutoShiftPatch] Rapid Shifting Initiated: Speed > 50 km/h", "Debug");
                    }
                }
                else if (directionalSpeed < -50f && hasReverseGear)
                {
                    rapidShiftCount = maxRapidShifts;
                    applyRapidShift = true;
                    shiftDelay = 0f;
                    canShift = true;
                    if (ConfigManager.Settings.EnableDebugLogging)
                    {
                        DebugLogManager.WriteLog("[AutoShiftPatch] Rapid Shifting Initiated: Reverse Speed < -50 km/h", "Debug");
                    }
                }
                else
                {
                    rapidShiftCount = 0;
                }
                wasInNeutralRecently = false;
            }

            // Estimates run every frame during rapid shifting, otherwise only when the boost test
            // is not holding first gear and the interval has passed.
            if (applyRapidShift || (!turboTestActive && currentTime >= lastTorqueEstimateTime))
            {
                float actualWheelTorque = drivenWheels.Sum(w => w != null ? w.motorTorque : 0f);
                Utility.AutoShiftDiagnosticsData.RPM = rpm;
                Utility.AutoShiftDiagnosticsData.CurrentWheelTorque = currentWheelTorque;
                Utility.AutoShiftDiagnosticsData.ActualWheelTorque = actualWheelTorque;
                Utility.AutoShiftDiagnosticsData.RawTorqueOutput = rawTorqueOutput;
                Utility.AutoShiftDiagnosticsData.ActualTorqueOutput = actualTorqueOutput;
                Utility.AutoShiftDiagnosticsData.CurrentGear = currentLogicalGear;
                Utility.AutoShiftDiagnosticsData.GearEstimates.Clear();

                // Candidate range follows travel: reverse gears only when rolling back faster than
                // 2 km/h with reverse available, forward gears otherwise.
                int minGear = hasReverseGear ? -maxRev : 1;
                int maxGear = maxFwd;

                if (directionalSpeed < -2f && hasReverseGear)
                {
                    minGear = -maxRev;
                    maxGear = -1;
                }
                else if (directionalSpeed >= -2f)
                {
                    minGear = 1;
                    maxGear = maxFwd;
                }

                for (int gear = minGear; gear <= maxGear; gear++)
                {
                    // Skips unmapped gears, out-of-range slots and zero ratios such as the neutral
                    // slot.
                    if (gearMap.ContainsKey(gear) && gear + maxRev < gearRatios.Length && gearRatios[gear + maxRev] != 0f)
                    {
                        float gearRatio = gearRatios[gear + maxRev];
                        // Engine speed each gear would run at the same wheel speed: 150 wheel rpm
                        // in a gear of ratio 2 with differential 4 gives 1200 rpm, which is 50
                        // percent of a 2400 maxRpm.
                        float estimatedEngineRpm = currentWheelRpm * (Mathf.Abs(gearRatio) * diffRatio);
                        float gearRpmPercent = (estimatedEngineRpm / maxRpm) * 100f;
                        // The learned curve is used when the option is on and the curve is built,
                        // otherwise the engine's own CalcTorque.
                        float gearTorque = ConfigManager.Settings.EnableDynamicTorqueCurve && NormalizedTorqueCurve.Count > 0
                            ? InterpolateTorque(gearRpmPercent)
                            : engine.CalcTorque(Mathf.Abs(estimatedEngineRpm));

                        // Estimates below 2 are left out of both the choice and the diagnostics.
                        if (!(gearTorque < 2f))
                        {
                            float gearWheelTorque = gearTorque * diffRatio * Mathf.Abs(gearRatio);
                            Utility.AutoShiftDiagnosticsData.GearEstimates[gear] = (estimatedEngineRpm, gearWheelTorque);
                            if (gearWheelTorque > bestWheelTorque)
                            {
                                bestWheelTorque = gearWheelTorque;
                                bestGear = gear;
                            }
                        }
                    }
                }

                if (!applyRapidShift)
                {
                    // Rapid shifting does not push back the next estimate time.
                    lastTorqueEstimateTime = currentTime + torqueEstimateInterval;
                }
            }

            if (bestGear != currentLogicalGear)
            {
                // A different gear is kept only if its wheel torque reaches the current torque
                // times TorqueThresholdMultiplier; with 1.1 and 10000 now, it needs at least
                // 11000.
                float bestGearWheelTorque = Utility.AutoShiftDiagnosticsData.GearEstimates.TryGetValue(bestGear, out var best) ? best.Item2 : bestWheelTorque;
                if (bestGearWheelTorque < currentWheelTorque * ConfigManager.Settings.TorqueThresholdMultiplier)
                {
                    bestGear = currentLogicalGear;
                }
            }

            if (turboTestActive)
            {
                // During the boost test first gear is held whatever the estimates say.
                bestGear = 1;
            }

            // Clamp to gears that exist, then to the direction of travel: forward or stopped uses
            // at least first, backward with reverse uses at most -1.
            if (bestGear < -maxRev)
                bestGear = -maxRev;
            if (bestGear > maxFwd)
                bestGear = maxFwd;
            if (bestGear < 1 && directionalSpeed >= -2f)
                bestGear = 1;
            if (bestGear > -1 && directionalSpeed < -2f && hasReverseGear)
                bestGear = -1;

            bool shouldShift = canShift || applyRapidShift;
            if (bestGear != currentLogicalGear && shouldShift)
            {
                if (applyRapidShift)
                {
                    // Each rapid shift uses one count; reaching top gear or the lowest reverse
                    // ends rapid shifting early.
                    rapidShiftCount--;
                    if (rapidShiftCount <= 0 || bestGear == maxFwd || bestGear == -maxRev)
                    {
                        rapidShiftCount = 0;
                        if (ConfigManager.Settings.EnableDebugLogging)
                        {
                            DebugLogManager.WriteLog("[AutoShiftPatch] Rapid Shifting Ended", "Debug");
                        }
                    }
                }
                if (ConfigManager.Settings.EnableDebugLogging)
                {
                    DebugLogManager.WriteLog($"[AutoShiftPatch] Attempting to shift to gear: {bestGear} (MaxWheelTorque)", "Verbose");
                }
                ShiftViaGearMap(__instance, bestGear, false, false);
                // Both handlers share this timestamp for their shift delay.
                lastShiftTime = currentTime;
            }

            if (currentTime >= noDelayEndTime && !wasInNeutralRecently)
            {
                wasInNeutralRecently = false;
            }
        }

        /// <summary>
        /// Keeps engine speed inside a band around a target percentage of maxRpm by shifting one
        /// gear at a time, after the hill-start clutch step. With maxRpm 2500, a target of 70 and a
        /// tolerance of 10, the target is 1750, the tolerance 250 and the band 1500 to 2000.
        /// </summary>
        private static void HandleRPMTarget(carscript __instance, enginescript engine, int currentLogicalGear, float directionalSpeed)
        {
            int physicalGear = GearRef.Invoke(__instance);
            int logicalGearNow = GetLogicalGear(__instance);
            if (ConfigManager.Settings.EnableDebugLogging)
            {
                DebugLogManager.WriteLog($"[AutoShiftPatch] Current gear: physical={physicalGear}, logical={logicalGearNow}", "Verbose");
            }

            float currentTime = Time.time;
            // Until the delay has passed nothing else runs here, including hill-start clutch
            // control.
            if (currentTime - lastShiftTime < ConfigManager.Settings.RpmShiftDelay)
            {
                return;
            }

            float rpm = engine.rpm;
            float ithrottle = IThrottleRef.Invoke(__instance);

            if (cachedWheels == null)
            {
                cachedWheels = __instance.GetComponentsInChildren<WheelCollider>();
            }
            var validWheels = cachedWheels?.Where(w => w != null)?.ToArray() ?? new WheelCollider[0];
            float avgWheelRpm = validWheels.Length > 0 ? validWheels.Average(w => w.rpm) : 0f;

            if (ConfigManager.Settings.EnableDebugLogging && cachedWheels != null && validWheels.Length < cachedWheels.Length)
            {
                DebugLogManager.WriteLog($"[AutoShiftPatch] Found {cachedWheels.Length - validWheels.Length} invalid WheelColliders in cachedWheels (RPMTarget).", "Debug");
            }

            ApplyHillStartLogic(__instance, engine, currentLogicalGear, directionalSpeed, ithrottle, rpm, avgWheelRpm);
            UpdateGearData(__instance);
            int maxForwardGear = cachedMaxForwardGear;
            float maxRpm = engine.maxRpm;
            float targetRpmActual = maxRpm * (ConfigManager.Settings.RpmTargetPercentage / 100f);
            float tolerance = maxRpm * (ConfigManager.Settings.RpmTargetTolerance / 100f);
            float lowerBound = targetRpmActual - tolerance;
            // The upper bound never exceeds maxRpm.
            float upperBound = Mathf.Min(targetRpmActual + tolerance, maxRpm);

            Utility.AutoShiftDiagnosticsData.TargetRpm = targetRpmActual;
            Utility.AutoShiftDiagnosticsData.Tolerance = tolerance;
            Utility.AutoShiftDiagnosticsData.LowerBound = lowerBound;
            Utility.AutoShiftDiagnosticsData.UpperBound = upperBound;
            Utility.AutoShiftDiagnosticsData.RPM = rpm;
            Utility.AutoShiftDiagnosticsData.CurrentGear = currentLogicalGear;

            // Above the band it upshifts unless already in top gear; below it, it downshifts but
            // never below first.
            if (rpm > upperBound && currentLogicalGear < maxForwardGear)
            {
                if (ConfigManager.Settings.EnableDebugLogging)
                {
                    DebugLogManager.WriteLog($"[AutoShiftPatch] Attempting to shift to gear: {currentLogicalGear + 1} (RPMTarget, upshift)", "Verbose");
                }
                ShiftViaGearMap(__instance, currentLogicalGear + 1, false, false);
                lastShiftTime = currentTime;
            }
            else if (rpm < lowerBound && currentLogicalGear > 1)
            {
                if (ConfigManager.Settings.EnableDebugLogging)
                {
                    DebugLogManager.WriteLog($"[AutoShiftPatch] Attempting to shift to gear: {currentLogicalGear - 1} (RPMTarget, downshift)", "Verbose");
                }
                ShiftViaGearMap(__instance, currentLogicalGear - 1, false, false);
                lastShiftTime = currentTime;
            }
        }
    }
}
