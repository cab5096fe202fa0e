/*
 * Holds every option the mod lets the player tune, as one serializable object whose public fields
 * carry their defaults. Each option field has a ConfigSettingAttribute that gives a display label,
 * a control kind (toggle, key bind, slider or dropdown) and a group name. Sliders also pass a
 * minimum and maximum, and some entries add a dependsOn list that pairs another field's name with
 * one of its values. Dropdown options are stored as text, and each one's allowed choices sit in a
 * static array just above it. ConfigVersion records the layout the loaded data was written with,
 * and the version popup shows it beside CurrentConfigVersion.
 */
using System;
using UnityEngine;

namespace LongHaulOverhaul.Config
{
    /// <summary>
    /// [Serializable] lets Unity's serializer read and write instances. It handles public fields
    /// and [SerializeField] private ones, so an option turned into a property would stop being
    /// saved.
    /// </summary>
    [Serializable]
    public class ConfigSettings
    {
        /// <summary>
        /// ConfigVersion has no initializer, so a new instance holds null here. It is the only
        /// instance field without a ConfigSettingAttribute. The version popup shows this value as
        /// the loaded version and overwrites it with CurrentConfigVersion when the player keeps the
        /// current settings.
        /// </summary>
        [SerializeField]
        public string ConfigVersion;

        [ConfigSettingAttribute("Show Sway Reduction Debug Lines", ConfigSettingType.Toggle, "SwayReduction")]
        public bool ShowSwayReductionDebugLines = false;

        [ConfigSettingAttribute("Fix Trailer Grips on Unpause (Redundant)", ConfigSettingType.Toggle, "Bug Fixes")]
        public bool ResetTrailerGripsOnUnpause = false;

        [ConfigSettingAttribute("Hide Objects Pallet/Trailer Item (Driving)", ConfigSettingType.Toggle, "Performance Optimizations")]
        public bool HideObjectsWhileDriving = false;

        [ConfigSettingAttribute("Disable Trailer Collisions (Driving)", ConfigSettingType.Toggle, "Performance Optimizations")]
        public bool DisableTrailerCollisions = false;

        [ConfigSettingAttribute("Disable Post-Processing Update", ConfigSettingType.Toggle, "Performance Optimizations")]
        public bool DisablePostProcessUpdate = false;

        [ConfigSettingAttribute("Disable Sandstorm Effect", ConfigSettingType.Toggle, "Performance Optimizations")]
        public bool DisableSandstorm = false;

        /// <summary>
        /// The diagnostic toggles below all default to false and share this group string.
        /// ShowFPSDiagnostics, at the end of the class, is the one entry in this group that starts
        /// as true.
        /// </summary>
        [ConfigSettingAttribute("Enable HUD", ConfigSettingType.Toggle, "HUD (May lower FPS)")]
        public bool EnableHUD = false;

        [ConfigSettingAttribute("Show Traction Control Diagnostics", ConfigSettingType.Toggle, "HUD (May lower FPS)")]
        public bool ShowTractionControlDiagnostics = false;

        [ConfigSettingAttribute("Show Sway Reduction Diagnostics", ConfigSettingType.Toggle, "HUD (May lower FPS)")]
        public bool ShowSwayReductionDiagnostics = false;

        [ConfigSettingAttribute("Show Braking Diagnostics", ConfigSettingType.Toggle, "HUD (May lower FPS)")]
        public bool ShowBrakingDiagnostics = false;

        [ConfigSettingAttribute("Show Held Item Diagnostics", ConfigSettingType.Toggle, "HUD (May lower FPS)")]
        public bool ShowHeldItemDiagnostics = false;

        [ConfigSettingAttribute("Show Auto-Shift Engine Data", ConfigSettingType.Toggle, "HUD (May lower FPS)")]
        public bool ShowAutoShiftEngineData = false;

        [ConfigSettingAttribute("Show Auto-Shift Gear Data", ConfigSettingType.Toggle, "HUD (May lower FPS)")]
        public bool ShowAutoShiftGearData = false;

        [ConfigSettingAttribute("Show Auto-Shift Input Data", ConfigSettingType.Toggle, "HUD (May lower FPS)")]
        public bool ShowAutoShiftInputData = false;

        [ConfigSettingAttribute("Show Auto-Shift State Data", ConfigSettingType.Toggle, "HUD (May lower FPS)")]
        public bool ShowAutoShiftStateData = false;

        [ConfigSettingAttribute("Show Max Wheel Torque Diagnostics", ConfigSettingType.Toggle, "HUD (May lower FPS)")]
        public bool ShowMaxWheelTorqueDiagnostics = false;

        [ConfigSettingAttribute("Show RPM Target Diagnostics", ConfigSettingType.Toggle, "HUD (May lower FPS)")]
        public bool ShowRPMTargetDiagnostics = false;

        [ConfigSettingAttribute("Enable Debug Physics Freeze", ConfigSettingType.Toggle, "Debug Tools")]
        public bool EnableDebugPhysicsFreeze = false;

        /// <summary>
        /// The four log levels are separate toggles, not a threshold. The popups test
        /// EnableInfoLogging before writing "Info" entries and EnableVerboseLogging before
        /// "Verbose" ones, so turning on Verbose alone does not turn on those Info messages.
        /// </summary>
        [ConfigSettingAttribute("Enable Info Logs", ConfigSettingType.Toggle, "Debug (May lower FPS)")]
        public bool EnableInfoLogging = false;

        [ConfigSettingAttribute("Enable Warning Logs", ConfigSettingType.Toggle, "Debug (May lower FPS)")]
        public bool EnableWarningLogging = false;

        [ConfigSettingAttribute("Enable Debug Logs", ConfigSettingType.Toggle, "Debug (May lower FPS)")]
        public bool EnableDebugLogging = false;

        [ConfigSettingAttribute("Enable Verbose Logs", ConfigSettingType.Toggle, "Debug (May lower FPS)")]
        public bool EnableVerboseLogging = false;

        [ConfigSettingAttribute("Enable Trailer Brakes", ConfigSettingType.Toggle, "TrailerBrakes")]
        public bool EnableTrailerBrakes = true;

        /// <summary>
        /// Stored as Unity's KeyCode enum, so the key bind holds a physical key such as LeftShift
        /// rather than a named input axis.
        /// </summary>
        [ConfigSettingAttribute("Trailer Brake Key", ConfigSettingType.KeyBind, "TrailerBrakes")]
        public KeyCode TrailerBrakeKey = KeyCode.LeftShift;

        /// <summary>
        /// Slider entries pass their minimum and maximum after the group name. The default of 300
        /// sits at 30% of the 0 to 1000 range.
        /// </summary>
        [ConfigSettingAttribute("Trailer Brake Force", ConfigSettingType.Slider, "TrailerBrakes", 0f, 1000f)]
        public float BrakeForce = 300f;

        [ConfigSettingAttribute("Enable Traction Control", ConfigSettingType.Toggle, "TractionControl")]
        public bool EnableTractionControl = true;

        [ConfigSettingAttribute("Max Forward Traction", ConfigSettingType.Slider, "TractionControl", 0f, 5f)]
        public float MaxForwardTraction = 5f;

        /// <summary>
        /// Min and Max Forward Traction each have their own 0 to 5 range, and nothing in this class
        /// keeps Min at or below Max. The defaults are 1 and 5.
        /// </summary>
        [ConfigSettingAttribute("Min Forward Traction", ConfigSettingType.Slider, "TractionControl", 0f, 5f)]
        public float MinForwardTraction = 1f;

        [ConfigSettingAttribute("Sideways Traction Multiplier", ConfigSettingType.Slider, "TractionControl", 0f, 10f)]
        public float SidewaysTractionMultiplier = 1f;

        [ConfigSettingAttribute("Traction Lerp Speed", ConfigSettingType.Slider, "TractionControl", 0f, 10f)]
        public float TractionLerpSpeed = 1f;

        [ConfigSettingAttribute("Slip Threshold", ConfigSettingType.Slider, "TractionControl", 0f, 1f)]
        public float SlipThreshold = 0.15f;

        [ConfigSettingAttribute("Enable Sway Reduction", ConfigSettingType.Toggle, "SwayReduction")]
        public bool EnableSwayReduction = true;

        [ConfigSettingAttribute("Axial Base Force Multiplier", ConfigSettingType.Slider, "SwayReduction", 0f, 30f)]
        public float AxialBaseForceMultiplier = 5f;

        /// <summary>
        /// Defaults to 15, three times the base multiplier of 5 above, within the same 0 to 30
        /// range. The label ties this value to a speed of 100 km/h.
        /// </summary>
        [ConfigSettingAttribute("Axial Speed Multiplier at 100 km/h", ConfigSettingType.Slider, "SwayReduction", 0f, 30f)]
        public float AxialSpeedMultiplierHigh = 15f;

        [ConfigSettingAttribute("Steering Compensation", ConfigSettingType.Slider, "SwayReduction", 0f, 30f)]
        public float TorqueCompensationMultiplier = 5f;

        [ConfigSettingAttribute("Enable Roll Control", ConfigSettingType.Toggle, "Roll Correction")]
        public bool EnableRollControl = true;

        [ConfigSettingAttribute("Enable Roll Control on Tow Car", ConfigSettingType.Toggle, "Roll Correction")]
        public bool EnableRollControlOnTowCar = true;

        [ConfigSettingAttribute("Roll Correction Strength", ConfigSettingType.Slider, "Roll Correction", 0f, 100f)]
        public float RollCorrectionStrength = 20f;

        [ConfigSettingAttribute("Down Force Strength", ConfigSettingType.Slider, "Roll Correction", 0f, 500f)]
        public float DownForceStrength = 20f;

        [ConfigSettingAttribute("Overhauled Tow Hook (WIP)", ConfigSettingType.Toggle, "Tow Hook")]
        public bool EnableOverhauledTowHook = true;

        [ConfigSettingAttribute("Enable RB Pause Fix", ConfigSettingType.Toggle, "Bug Fixes")]
        public bool EnableRBPauseFix = true;

        [ConfigSettingAttribute("Restore Vehicle Velocity On Unpause", ConfigSettingType.Toggle, "Bug Fixes")]
        public bool EnableVelocityFix = true;

        [ConfigSettingAttribute("Pause Trailer Physics on Load", ConfigSettingType.Toggle, "Bug Fixes")]
        public bool PauseTrailerPhysicsOnLoad = true;

        [ConfigSettingAttribute("Enable Engine Brake Fix (Reload Save/Restart)", ConfigSettingType.Toggle, "Bug Fixes")]
        public bool EnableEngineFix = true;

        /// <summary>
        /// This slider runs from 0.5 to 2 rather than from 0, so the multiplier can't be set to
        /// zero from it. The default is 1.5.
        /// </summary>
        [ConfigSettingAttribute("RPM Limiter", ConfigSettingType.Slider, "Bug Fixes", 0.5f, 2f)]
        public float RpmCapOffsetMultiplier = 1.5f;

        [ConfigSettingAttribute("Enable Trailer Friction Fix", ConfigSettingType.Toggle, "Bug Fixes")]
        public bool EnableTrailerFrictionFix = true;

        [ConfigSettingAttribute("Enable Harmony Patching (Must Restart)", ConfigSettingType.Toggle, "Patches")]
        public bool EnablePatches = true;

        [ConfigSettingAttribute("Enable Faster Pour Speed (Reload Save/Restart)", ConfigSettingType.Toggle, "Patches")]
        public bool EnablePourSpeedPatch = true;

        /// <summary>
        /// The 1 to 1.2 range keeps the multiplier at or above 1. The default of 1.02 is 2% over 1.
        /// </summary>
        [ConfigSettingAttribute("Pour Speed Multiplier", ConfigSettingType.Slider, "Patches", 1f, 1.2f)]
        public float PourSpeedMultiplier = 1.02f;

        /// <summary>
        /// Dropdown fields store the chosen option as plain text, and each default is copied
        /// exactly from the array declared just above it. The arrays are static, so they are not
        /// saved with the instance.
        /// </summary>
        public static readonly string[] WheelGraphicsOptions = { "Disabled", "Overhauled", "Vanilla" };
        [ConfigSettingAttribute("Wheel Graphics", ConfigSettingType.Dropdown, "Performance Optimizations")]
        public string WheelGraphicsLevel = "Overhauled";

        public static readonly string[] WheelPhysicsOptions = { "Overhauled", "Vanilla" };
        [ConfigSettingAttribute("Wheel Size Updates", ConfigSettingType.Dropdown, "Performance Optimizations")]
        public string WheelPhysicsLevel = "Overhauled";

        /// <summary>
        /// The middle option here is "Overhauled (WIP)" with its suffix. A stored value of plain
        /// "Overhauled" would match no entry of this array, unlike in the two wheel dropdowns.
        /// </summary>
        public static readonly string[] GroundNoisesOptions = { "Disabled", "Overhauled (WIP)", "Vanilla" };
        [ConfigSettingAttribute("Ground Noises/Particle (Reload Save/Restart)", ConfigSettingType.Dropdown, "Performance Optimizations")]
        public string GroundNoisesLevel = "Vanilla";

        [ConfigSettingAttribute("Disable Car Pallet Rigidbodies (Driving)", ConfigSettingType.Toggle, "Performance Optimizations")]
        public bool OptimizePalletOnTowCarRigidbodies = true;

        [ConfigSettingAttribute("Disable Car Pallet Colliders (Driving)", ConfigSettingType.Toggle, "Performance Optimizations")]
        public bool OptimizePalletOnTowCarColliders = true;

        [ConfigSettingAttribute("Disable Car Pallet Scripts (Driving)", ConfigSettingType.Toggle, "Performance Optimizations")]
        public bool OptimizePalletOnTowCarScripts = true;

        [ConfigSettingAttribute("Disable Trailer Item Rigidbodies (Driving)", ConfigSettingType.Toggle, "Performance Optimizations")]
        public bool OptimizeTrailerRigidbodies = true;

        [ConfigSettingAttribute("Disable Trailer Item Colliders (Driving)", ConfigSettingType.Toggle, "Performance Optimizations")]
        public bool OptimizeTrailerColliders = true;

        [ConfigSettingAttribute("Disable Trailer Item Scripts (Driving)", ConfigSettingType.Toggle, "Performance Optimizations")]
        public bool OptimizeTrailerScripts = true;
        [ConfigSettingAttribute("Enable Auto-Shift Fix (Reload Save/Restart)", ConfigSettingType.Toggle, "Auto-Shift")]
        public bool EnableAutoShiftFix = true;

        /// <summary>
        /// These two strings are also the values named in the dependsOn lists below. Changing one
        /// here without changing those lists leaves them naming an option that no longer exists.
        /// </summary>
        public static readonly string[] AutoShiftModeOptions = { "Max Wheel Torque", "RPM Target" };
        [ConfigSettingAttribute("Auto-Shift Mode", ConfigSettingType.Dropdown, "Auto-Shift")]
        public string AutoShiftMode = "Max Wheel Torque";

        /// <summary>
        /// dependsOn pairs a field name with one of its values, here AutoShiftMode and "RPM
        /// Target". The field is named by a string, so renaming AutoShiftMode would not update
        /// these references.
        /// </summary>
        [ConfigSettingAttribute("RPM Target (%)", ConfigSettingType.Slider, "Auto-Shift", 0f, 150f, dependsOn: new[] { "AutoShiftMode", "RPM Target" })]
        public float RpmTargetPercentage = 100f;

        [ConfigSettingAttribute("RPM Target Tolerance (%)", ConfigSettingType.Slider, "Auto-Shift", 0f, 50f, dependsOn: new[] { "AutoShiftMode", "RPM Target" })]
        public float RpmTargetTolerance = 20f;

        [ConfigSettingAttribute("RPM Shift Delay (s)", ConfigSettingType.Slider, "Auto-Shift", 0f, 5f, dependsOn: new[] { "AutoShiftMode", "RPM Target", "AutoShiftMode", "Max Wheel Torque"})]
        public float RpmShiftDelay = 0.5f;

        [ConfigSettingAttribute("Enable Dynamic Torque Curve", ConfigSettingType.Toggle, "Auto-Shift", dependsOn: new[] { "AutoShiftMode", "Max Wheel Torque" })]
        public bool EnableDynamicTorqueCurve = true;

        /// <summary>
        /// Unlike the auto-shift entries around it, this slider has no dependsOn list.
        /// </summary>
        [ConfigSettingAttribute("Hill Start Speed Cap (km/h)", ConfigSettingType.Slider, "Auto-Shift", 0f, 10f)]
        public float HillStartSpeedCap = 5f;

        /// <summary>
        /// The range is 1 to 1.5 with a default of 1, so the multiplier starts at the bottom of its
        /// range.
        /// </summary>
        [ConfigSettingAttribute("Torque Threshold Multiplier", ConfigSettingType.Slider, "Auto-Shift", 1f, 1.5f, dependsOn: new[] { "AutoShiftMode", "Max Wheel Torque" })]
        public float TorqueThresholdMultiplier = 1f;

        [ConfigSettingAttribute("Show FPS Diagnostics", ConfigSettingType.Toggle, "HUD (May lower FPS)")]
        public bool ShowFPSDiagnostics = true;

        /// <summary>
        /// Static readonly, so it is not written with the instance fields. It always holds the
        /// version this build expects, while ConfigVersion holds what the loaded data carried.
        /// </summary>
        public static readonly string CurrentConfigVersion = "V5";
    }
}
