/*
 * Copies transmission, input and engine readings from the game's car and engine objects into the
 * static AutoShiftDiagnosticsData after each of their Update calls, while IsMonitoringEnabled is
 * true. MonitorCarUpdate first clears every field through ResetNonWheelTorqueDiagnostics, then
 * fills in the car fields and the engine fields reached through the car's Engine.
 * MonitorEngineUpdate then adds fuel, clutch and load readings from each engine. Private game
 * fields are read through FieldInfo handles that are looked up once, when the class loads. Every
 * car and engine instance writes into the same static data, so the data holds whichever object
 * updated last.
 */
using System;
using System.Reflection;
using HarmonyLib;
using LongHaulOverhaul.GeneralManagers;
using LongHaulOverhaul.Utility;
using UnityEngine;

namespace LongHaulOverhaul.Patches
{
    /// <summary>
    /// No target is given here, so each postfix below names its own type and method, and one class
    /// patches both carscript.Update and enginescript.Update.
    /// </summary>
    [HarmonyPatch]
    public static class AutoShiftMonitoringPatch
    {
        /// <summary>
        /// Both postfixes check this flag first; while it is false the car postfix still zeroes the
        /// diagnostics every frame, so readers see zeros rather than stale values.
        /// </summary>
        public static bool IsMonitoringEnabled = false;

        /// <summary>
        /// Handles for non-public game fields, looked up by name once; the reads that test a handle
        /// for null fall back to 0 or false, so a field the game lacks leaves that reading at its
        /// default.
        /// </summary>
        private static readonly FieldInfo currentTorqueField = AccessTools.Field(typeof(carscript), "currentTorque");
        private static readonly FieldInfo maxTorqueField = AccessTools.Field(typeof(carscript), "maxTorque");
        private static readonly FieldInfo autoMovingDirectionField = AccessTools.Field(typeof(carscript), "autoMovingDirection");
        private static readonly FieldInfo pressedForwardField = AccessTools.Field(typeof(carscript), "pressedForward");
        private static readonly FieldInfo goForwardField = AccessTools.Field(typeof(carscript), "goForward");
        private static readonly FieldInfo goBackwardField = AccessTools.Field(typeof(carscript), "goBackward");
        private static readonly FieldInfo avgRpmField = AccessTools.Field(typeof(carscript), "avgRpm");
        private static readonly FieldInfo transMissionLerpField = AccessTools.Field(typeof(carscript), "transMissionLerp");
        private static readonly FieldInfo bikeGasField = AccessTools.Field(typeof(carscript), "bikeGas");
        private static readonly FieldInfo nextRpmField = AccessTools.Field(typeof(enginescript), "nextRpm");
        private static readonly FieldInfo engineField = AccessTools.Field(typeof(carscript), "Engine");

        /// <summary>
        /// Monitors carscript.Update and stores AutoShift-relevant variables in the diagnostics data.
        /// </summary>
        /// <param name="__instance">The carscript instance being monitored.</param>
        [HarmonyPatch(typeof(carscript), "Update")]
        [HarmonyPostfix]
        public static void MonitorCarUpdate(carscript __instance)
        {
            try
            {
                // When monitoring is off the postfix still clears the shared data on every car
                // update, then returns before reading anything.
                if (!IsMonitoringEnabled)
                {
                    ResetNonWheelTorqueDiagnostics();
                    return;
                }

                // Clearing first means a car whose Engine is null leaves all engine readings at
                // zero instead of keeping another vehicle's values. It also zeroes fields that
                // only MonitorEngineUpdate fills, such as fuel, drpm and wrpm, so those hold
                // values only if an engine update runs after this car update.
                ResetNonWheelTorqueDiagnostics();

                enginescript engine = (enginescript)engineField.GetValue(__instance);
                // A null Engine skips this block and keeps the engine readings at the zeros set
                // just above.
                if (engine != null)
                {
                    AutoShiftDiagnosticsData.RPM = engine.rpm;
                    AutoShiftDiagnosticsData.EngineMaxRpm = engine.maxRpm;
                    AutoShiftDiagnosticsData.RawTorqueOutput = engine.output;
                    AutoShiftDiagnosticsData.ActualTorqueOutput = engine.actualOutput;
                    AutoShiftDiagnosticsData.EngineTemperature = engine.temp;
                    AutoShiftDiagnosticsData.EngineRunning = engine.running;
                    AutoShiftDiagnosticsData.EngineStarting = engine.start;
                    // MonitorEngineUpdate also writes this field, so the value kept comes from
                    // whichever postfix ran last.
                    AutoShiftDiagnosticsData.EngineNextRpm = nextRpmField != null ? (float)nextRpmField.GetValue(engine) : 0f;
                }
                AutoShiftDiagnosticsData.CurrentGear = __instance.gear;
                AutoShiftDiagnosticsData.LastGear = __instance.lastgear;
                AutoShiftDiagnosticsData.SelectedGearRatio = __instance.selectedgr;
                AutoShiftDiagnosticsData.AutoShiftMaxRpm = __instance.autoShiftMaxRpm;
                AutoShiftDiagnosticsData.AutoShiftMinRpm = __instance.autoShiftMinRpm;
                AutoShiftDiagnosticsData.DifferentialRatio = __instance.differentialRatio;
                // The unboxing casts need the game fields to be exactly float or bool; any other
                // type throws InvalidCastException, and the catch ends this capture with every
                // later field left at its reset value.
                AutoShiftDiagnosticsData.AverageRpm = avgRpmField != null ? (float)avgRpmField.GetValue(__instance) : 0f;
                AutoShiftDiagnosticsData.TransmissionLerp = transMissionLerpField != null ? (float)transMissionLerpField.GetValue(__instance) : 0f;
                AutoShiftDiagnosticsData.CurrentTorque = currentTorqueField != null ? (float)currentTorqueField.GetValue(__instance) : 0f;
                AutoShiftDiagnosticsData.MaxTorque = maxTorqueField != null ? (float)maxTorqueField.GetValue(__instance) : 0f;
                AutoShiftDiagnosticsData.Speed = __instance.speed;
                AutoShiftDiagnosticsData.Steer = __instance.steer;

                AutoShiftDiagnosticsData.Throttle = __instance.throttle;
                AutoShiftDiagnosticsData.Clutch = __instance.clutch;
                AutoShiftDiagnosticsData.Brake = __instance.brake;
                AutoShiftDiagnosticsData.Handbrake = __instance.handbrake;
                AutoShiftDiagnosticsData.AutoMovingDirection = autoMovingDirectionField != null ? (float)autoMovingDirectionField.GetValue(__instance) : 0f;
                AutoShiftDiagnosticsData.PressedForward = pressedForwardField != null ? (bool)pressedForwardField.GetValue(__instance) : false;
                AutoShiftDiagnosticsData.GoForward = goForwardField != null ? (bool)goForwardField.GetValue(__instance) : false;
                AutoShiftDiagnosticsData.GoBackward = goBackwardField != null ? (bool)goBackwardField.GetValue(__instance) : false;
                AutoShiftDiagnosticsData.BikeGas = bikeGasField != null ? (float)bikeGasField.GetValue(__instance) : 0f;
                // Any positive raw input counts as pressed: an ithrottle of 0.01 makes
                // IsThrottlePressed true, while Throttle above keeps the car's own throttle value.
                AutoShiftDiagnosticsData.IsThrottlePressed = __instance.ithrottle > 0f;
                AutoShiftDiagnosticsData.IsClutchPressed = __instance.iclutch > 0f;
                AutoShiftDiagnosticsData.IsBrakePressed = __instance.ibrake > 0f;
                AutoShiftDiagnosticsData.IsHandbrakePressed = __instance.ihandbrake > 0f;
                AutoShiftDiagnosticsData.IsAutoShiftActive = __instance.IsAutoShift();
                // Either of the car's two driving flags counts as driving.
                AutoShiftDiagnosticsData.IsDriving = __instance.driving || __instance.driving2;
                AutoShiftDiagnosticsData.IsPlayerDriving = __instance.isPlayerDriving;
                AutoShiftDiagnosticsData.Ignition = __instance.ignition;
                AutoShiftDiagnosticsData.Starting = __instance.starting;
                AutoShiftDiagnosticsData.LocalIgnition = __instance.localIgnition;
                AutoShiftDiagnosticsData.ElectronicsFine = __instance.Electronics();
            }
            catch (Exception ex)
            {
                // The error is logged with its stack trace and swallowed, so the game's own Update
                // is unaffected and the next frame tries again.
                DebugLogManager.WriteLog($"[AutoShiftMonitoringPatch] MonitorCarUpdate failed: {ex.Message}\nStack: {ex.StackTrace}", "Error");
            }
        }

        /// <summary>
        /// Monitors enginescript.Update and stores engine-relevant variables in the diagnostics data.
        /// </summary>
        /// <param name="__instance">The enginescript instance being monitored.</param>
        [HarmonyPatch(typeof(enginescript), "Update")]
        [HarmonyPostfix]
        public static void MonitorEngineUpdate(enginescript __instance)
        {
            try
            {
                // No reset happens here; MonitorCarUpdate does all the clearing.
                if (!IsMonitoringEnabled)
                {
                    return;
                }

                // These readings come from the engine instance that just updated, not from a car's
                // Engine field, so with several engines the last one to update wins.
                AutoShiftDiagnosticsData.EngineSuppliedFuel = __instance.suppliedFuel;
                AutoShiftDiagnosticsData.EngineConsumedFuel = __instance.consumedFuel;
                AutoShiftDiagnosticsData.EngineNextRpm = nextRpmField != null ? (float)nextRpmField.GetValue(__instance) : 0f;
                AutoShiftDiagnosticsData.EngineDrpm = __instance.drpm;
                AutoShiftDiagnosticsData.EngineWrpm = __instance.wrpm;
                AutoShiftDiagnosticsData.EngineClutch = __instance.clutch;
                AutoShiftDiagnosticsData.EngineGas = __instance.gas;
                AutoShiftDiagnosticsData.EngineOilWeak = __instance.OilWeak;
                AutoShiftDiagnosticsData.EngineTempWeak = __instance.TempWeak;
                AutoShiftDiagnosticsData.EngineActualFuel = __instance.actualFuel;
                AutoShiftDiagnosticsData.EngineCanRun = __instance.canRun;
            }
            catch (Exception ex)
            {
                DebugLogManager.WriteLog($"[AutoShiftMonitoringPatch] MonitorEngineUpdate failed: {ex.Message}\nStack: {ex.StackTrace}", "Error");
            }
        }

        /// <summary>
        /// Sets every diagnostics field back to 0, false or gear 0, including the engine-only
        /// fields that MonitorEngineUpdate fills; any field added to AutoShiftDiagnosticsData needs
        /// a line here to be cleared with the rest.
        /// </summary>
        private static void ResetNonWheelTorqueDiagnostics()
        {
            AutoShiftDiagnosticsData.RPM = 0f;
            AutoShiftDiagnosticsData.EngineMaxRpm = 0f;
            AutoShiftDiagnosticsData.EngineNextRpm = 0f;
            AutoShiftDiagnosticsData.EngineDrpm = 0f;
            AutoShiftDiagnosticsData.EngineWrpm = 0f;
            AutoShiftDiagnosticsData.RawTorqueOutput = 0f;
            AutoShiftDiagnosticsData.ActualTorqueOutput = 0f;
            AutoShiftDiagnosticsData.EngineSuppliedFuel = 0f;
            AutoShiftDiagnosticsData.EngineConsumedFuel = 0f;
            AutoShiftDiagnosticsData.EngineActualFuel = 0f;
            AutoShiftDiagnosticsData.EngineTemperature = 0f;
            AutoShiftDiagnosticsData.EngineOilWeak = 0f;
            AutoShiftDiagnosticsData.EngineTempWeak = 0f;
            AutoShiftDiagnosticsData.EngineRunning = false;
            AutoShiftDiagnosticsData.EngineStarting = false;
            AutoShiftDiagnosticsData.EngineCanRun = false;
            AutoShiftDiagnosticsData.CurrentGear = 0;
            AutoShiftDiagnosticsData.LastGear = 0;
            AutoShiftDiagnosticsData.SelectedGearRatio = 0f;
            AutoShiftDiagnosticsData.AutoShiftMaxRpm = 0f;
            AutoShiftDiagnosticsData.AutoShiftMinRpm = 0f;
            AutoShiftDiagnosticsData.DifferentialRatio = 0f;
            AutoShiftDiagnosticsData.AverageRpm = 0f;
            AutoShiftDiagnosticsData.TransmissionLerp = 0f;
            AutoShiftDiagnosticsData.CurrentTorque = 0f;
            AutoShiftDiagnosticsData.MaxTorque = 0f;
            AutoShiftDiagnosticsData.Speed = 0f;
            AutoShiftDiagnosticsData.Steer = 0f;
            AutoShiftDiagnosticsData.Throttle = 0f;
            AutoShiftDiagnosticsData.Clutch = 0f;
            AutoShiftDiagnosticsData.EngineClutch = 0f;
            AutoShiftDiagnosticsData.Brake = 0f;
            AutoShiftDiagnosticsData.Handbrake = 0f;
            AutoShiftDiagnosticsData.BikeGas = 0f;
            AutoShiftDiagnosticsData.EngineGas = 0f;
            AutoShiftDiagnosticsData.AutoMovingDirection = 0f;
            AutoShiftDiagnosticsData.PressedForward = false;
            AutoShiftDiagnosticsData.GoForward = false;
            AutoShiftDiagnosticsData.GoBackward = false;
            AutoShiftDiagnosticsData.IsThrottlePressed = false;
            AutoShiftDiagnosticsData.IsClutchPressed = false;
            AutoShiftDiagnosticsData.IsBrakePressed = false;
            AutoShiftDiagnosticsData.IsHandbrakePressed = false;
            AutoShiftDiagnosticsData.IsAutoShiftActive = false;
            AutoShiftDiagnosticsData.IsDriving = false;
            AutoShiftDiagnosticsData.IsPlayerDriving = false;
            AutoShiftDiagnosticsData.Ignition = false;
            AutoShiftDiagnosticsData.Starting = false;
            AutoShiftDiagnosticsData.LocalIgnition = false;
            AutoShiftDiagnosticsData.ElectronicsFine = false;
        }
    }
}
