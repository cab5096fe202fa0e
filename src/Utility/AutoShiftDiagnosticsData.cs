/*
 * Holds one shared set of engine, gearbox, driver-input and shift-target readings as static
 * properties, plus per-gear estimates, and clears them all in Reset. Any code can write or read
 * any value at any time, so a reader sees whatever was written last, from whichever vehicle wrote
 * it. Reset returns every number to zero and every flag to false, and it empties the gear
 * estimates without replacing the dictionary.
 */
using System.Collections.Generic;

namespace LongHaulOverhaul.Utility
{
    /// <summary>
    /// Static class with no instance state, so nothing here belongs to a particular vehicle object;
    /// values stay in memory until they are overwritten or Reset runs.
    /// </summary>
    public static class AutoShiftDiagnosticsData
    {
        public static float RPM { get; set; }
        public static float EngineMaxRpm { get; set; }
        public static float EngineNextRpm { get; set; }
        public static float EngineDrpm { get; set; }
        public static float EngineWrpm { get; set; }
        public static float RawTorqueOutput { get; set; }
        public static float ActualTorqueOutput { get; set; }
        public static float EngineSuppliedFuel { get; set; }
        public static float EngineConsumedFuel { get; set; }
        public static float EngineActualFuel { get; set; }
        public static float EngineTemperature { get; set; }
        public static float EngineOilWeak { get; set; }
        public static float EngineTempWeak { get; set; }
        public static bool EngineRunning { get; set; }
        public static bool EngineStarting { get; set; }
        public static bool EngineCanRun { get; set; }
        /// <summary>
        /// Gears are plain ints, and Reset sets both to 0, the same value a reader would see for a
        /// real gear 0, so a reset and that gear can't be told apart.
        /// </summary>
        public static int CurrentGear { get; set; }
        public static int LastGear { get; set; }
        public static float SelectedGearRatio { get; set; }
        public static float AutoShiftMaxRpm { get; set; }
        public static float AutoShiftMinRpm { get; set; }
        public static float DifferentialRatio { get; set; }
        public static float AverageRpm { get; set; }
        public static float TransmissionLerp { get; set; }
        public static float CurrentTorque { get; set; }
        public static float MaxTorque { get; set; }
        public static float Speed { get; set; }
        public static float Steer { get; set; }
        public static float Throttle { get; set; }
        public static float Clutch { get; set; }
        public static float EngineClutch { get; set; }
        public static float Brake { get; set; }
        public static float Handbrake { get; set; }
        public static float BikeGas { get; set; }
        public static float EngineGas { get; set; }
        public static float AutoMovingDirection { get; set; }
        public static bool PressedForward { get; set; }
        public static bool GoForward { get; set; }
        public static bool GoBackward { get; set; }
        public static bool IsThrottlePressed { get; set; }
        public static bool IsClutchPressed { get; set; }
        public static bool IsBrakePressed { get; set; }
        public static bool IsHandbrakePressed { get; set; }
        public static bool IsAutoShiftActive { get; set; }
        public static bool IsDriving { get; set; }
        public static bool IsPlayerDriving { get; set; }
        public static bool Ignition { get; set; }
        public static bool Starting { get; set; }
        public static bool LocalIgnition { get; set; }
        public static bool ElectronicsFine { get; set; }
        public static float CurrentWheelTorque { get; set; }
        public static float ActualWheelTorque { get; set; }
        /// <summary>
        /// Keyed by gear number, and each entry is the estimated engine rpm and wheel torque in that
        /// gear. The dictionary is created once when the class loads; Reset clears this same object,
        /// so any code holding the reference sees it empty. The public setter allows replacing it,
        /// and if it is set to null, Reset throws when it calls Clear.
        /// </summary>
        public static Dictionary<int, (float Rpm, float Torque)> GearEstimates { get; set; } = new Dictionary<int, (float, float)>();
        public static float TargetRpm { get; set; }
        public static float Tolerance { get; set; }
        /// <summary>
        /// Stored exactly as given; nothing here checks that LowerBound is below UpperBound or ties
        /// them to TargetRpm and Tolerance.
        /// </summary>
        public static float LowerBound { get; set; }
        public static float UpperBound { get; set; }
        public static float PatchDirectionalSpeed { get; set; }

        /// <summary>
        /// Every assignment is independent, so their order doesn't matter. A property added above
        /// must also be added here, or its value survives a reset.
        /// </summary>
        public static void Reset()
        {
            RPM = 0f;
            EngineMaxRpm = 0f;
            EngineNextRpm = 0f;
            EngineDrpm = 0f;
            EngineWrpm = 0f;
            RawTorqueOutput = 0f;
            ActualTorqueOutput = 0f;
            EngineSuppliedFuel = 0f;
            EngineConsumedFuel = 0f;
            EngineActualFuel = 0f;
            EngineTemperature = 0f;
            EngineOilWeak = 0f;
            EngineTempWeak = 0f;
            EngineRunning = false;
            EngineStarting = false;
            EngineCanRun = false;
            CurrentGear = 0;
            LastGear = 0;
            SelectedGearRatio = 0f;
            AutoShiftMaxRpm = 0f;
            AutoShiftMinRpm = 0f;
            DifferentialRatio = 0f;
            AverageRpm = 0f;
            TransmissionLerp = 0f;
            CurrentTorque = 0f;
            MaxTorque = 0f;
            Speed = 0f;
            Steer = 0f;
            Throttle = 0f;
            Clutch = 0f;
            EngineClutch = 0f;
            Brake = 0f;
            Handbrake = 0f;
            BikeGas = 0f;
            EngineGas = 0f;
            AutoMovingDirection = 0f;
            PressedForward = false;
            GoForward = false;
            GoBackward = false;
            IsThrottlePressed = false;
            IsClutchPressed = false;
            IsBrakePressed = false;
            IsHandbrakePressed = false;
            IsAutoShiftActive = false;
            IsDriving = false;
            IsPlayerDriving = false;
            Ignition = false;
            Starting = false;
            LocalIgnition = false;
            ElectronicsFine = false;
            CurrentWheelTorque = 0f;
            ActualWheelTorque = 0f;
            // Clear removes the entries but keeps the dictionary object itself.
            GearEstimates.Clear();
            TargetRpm = 0f;
            Tolerance = 0f;
            LowerBound = 0f;
            UpperBound = 0f;
            PatchDirectionalSpeed = 0f;
        }
    }
}
