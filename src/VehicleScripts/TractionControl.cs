/*
 * Scales the forward grip of a car's driven wheels by how far their rolling speed departs from the
 * car's speed. Start wires up the carscript, the talajnezo and the driven WheelCollider list once.
 * Each FixedUpdate then measures slip into slipLoudness, turns it into a target traction, eases
 * currentTraction toward it, and writes stiffness onto every driven wheel. Settings are read live
 * through ConfigManager properties, so edits apply on the next physics step. A SettingChanged
 * subscription switches the feature off and restores stiffness 1 on both friction curves.
 */
using LongHaulOverhaul.Config;
using LongHaulOverhaul.GeneralManagers;
using System;
using System.Collections.Generic;
using UnityEngine;
namespace LongHaulOverhaul.VehicleScripts
{
    public class TractionControl : MonoBehaviour
    {
        private carscript carScript;
        private talajnezo groundObserver;
        // Configurable settings from ConfigManager
        public float MaxForwardTraction => ConfigManager.Settings.MaxForwardTraction;
        public float MinForwardTraction => ConfigManager.Settings.MinForwardTraction;
        public float SidewaysTractionMultiplier => ConfigManager.Settings.SidewaysTractionMultiplier;
        /// <summary>
        /// Divided by 10 in AdjustTraction and then scaled by how far slip sits from SlipThreshold,
        /// so this is an upper bound on the easing rate, not the rate itself.
        /// </summary>
        public float TractionLerpSpeed => ConfigManager.Settings.TractionLerpSpeed;
        /// <summary>
        /// At or below this slip the target traction is MinForwardTraction; AdjustTraction maps the
        /// span from here up to 1 onto the Min–Max range.
        /// </summary>
        public float SlipThreshold => ConfigManager.Settings.SlipThreshold;
        // State variables
        public float slipLoudness { get; private set; } = 0f;
        /// <summary>
        /// Multiplier on forward stiffness while the throttle is open; it starts, and resets below
        /// 20 km/h, at the midpoint of Min and Max, e.g. 0.5 and 1.5 give 1.0.
        /// </summary>
        public float currentTraction;
        private List<WheelCollider> drivenWheels;
        /// <summary>
        /// Ring buffer of the last bufferSize average wheel RPMs; bufferIndex points at the slot to
        /// overwrite next, so the newest five samples are always the ones averaged.
        /// </summary>
        private float[] rpmBuffer;
        private int bufferIndex = 0;
        private int bufferSize = 5;
        /// <summary>
        /// Mirrors EnableTractionControl and is kept in sync by OnSettingChanged, so FixedUpdate
        /// can check it without touching the settings.
        /// </summary>
        private bool isEnabled = true;
        /// <summary>
        /// Each early return leaves the component inert: the FixedUpdate guard checks every missing
        /// piece, and currentTraction, rpmBuffer and the settings subscription are not set up.
        /// </summary>
        private void Start()
        {
            try
            {
                carScript = GetComponent<carscript>();
                if (carScript == null)
                {
                    DebugLogManager.WriteLog("[TractionControl] No carscript found.", "Error");
                    return;
                }
                groundObserver = GetComponentInChildren<talajnezo>();
                if (groundObserver == null || groundObserver.SlideSource == null)
                {
                    DebugLogManager.WriteLog("[TractionControl] No talajnezo or SlideSource found.", "Error");
                    return;
                }
                // A null WHDriven becomes an empty list, so the Count check below and the
                // FixedUpdate guard treat both cases alike.
                drivenWheels = carScript.WHDriven ?? new List<WheelCollider>();
                if (drivenWheels.Count == 0)
                {
                    DebugLogManager.WriteLog("[TractionControl] No driven wheels (WHDriven) found.", "Error");
                    return;
                }
                if (ConfigManager.Settings.EnableInfoLogging)
                {
                    DebugLogManager.WriteLog($"[TractionControl] Initialized with {drivenWheels.Count} driven wheels.", "Info");
                }
                // Initialize state variables
                currentTraction = (MinForwardTraction + MaxForwardTraction) / 2f;
                rpmBuffer = new float[bufferSize];
                // Explicit zeros mean the first four smoothed values are diluted: after a single
                // 500 RPM sample the five-slot average is 100.
                for (int i = 0; i < bufferSize; i++)
                {
                    rpmBuffer[i] = 0f;
                }
                // Subscribe to setting changes
                isEnabled = ConfigManager.Settings.EnableTractionControl;
                // Subscribed only after all checks pass; OnDestroy unsubscribes unconditionally,
                // which does nothing if the handler was never added.
                ConfigManager.SettingChanged += OnSettingChanged;
                if (ConfigManager.Settings.EnableInfoLogging)
                {
                    DebugLogManager.WriteLog($"[TractionControl] Subscribed to setting changes. Initial enabled state: {isEnabled}", "Info");
                }
            }
            catch (Exception ex)
            {
                DebugLogManager.WriteLog($"[TractionControl] Start failed: {ex.Message}\nStack: {ex.StackTrace}", "Error");
                throw;
            }
        }
        private void OnDestroy()
        {
            ConfigManager.SettingChanged -= OnSettingChanged;
            if (ConfigManager.Settings.EnableInfoLogging)
            {
                DebugLogManager.WriteLog("[TractionControl] Unsubscribed from setting changes on destroy.", "Info");
            }
        }
        /// <summary>
        /// Reacts only to EnableTractionControl and casts newValue to bool, so that setting must
        /// arrive as a boxed bool. Disabling resets stiffness at once because FixedUpdate stops
        /// writing friction and would otherwise leave the last traction on the wheels.
        /// </summary>
        private void OnSettingChanged(string fieldName, object newValue)
        {
            if (fieldName == nameof(ConfigManager.Settings.EnableTractionControl))
            {
                isEnabled = (bool)newValue;
                if (ConfigManager.Settings.EnableInfoLogging)
                {
                    DebugLogManager.WriteLog($"[TractionControl] EnableTractionControl changed to {isEnabled}", "Info");
                }
                if (!isEnabled)
                {
                    ResetWheelFriction();
                }
            }
        }
        /// <summary>
        /// WheelFrictionCurve is a struct, so each curve is copied, edited and assigned back;
        /// editing the copy alone would not reach the wheel.
        /// </summary>
        private void ResetWheelFriction()
        {
            foreach (WheelCollider wh in drivenWheels)
            {
                if (wh == null) continue;
                var fwd = wh.forwardFriction;
                var side = wh.sidewaysFriction;
                fwd.stiffness = 1f;
                side.stiffness = 1f;
                wh.forwardFriction = fwd;
                wh.sidewaysFriction = side;
                if (ConfigManager.Settings.EnableVerboseLogging)
                {
                    DebugLogManager.WriteLog($"[TractionControl] Reset wheel friction to default for {wh.gameObject.name}", "Verbose");
                }
            }
        }
        /// <summary>
        /// Runs on the physics step so slip sampling and friction writes keep pace with
        /// WheelCollider updates. The guard skips everything while disabled, while anything found
        /// in Start is missing, or while Time.timeScale is zero, so a paused game neither fills the
        /// RPM buffer nor eases traction.
        /// </summary>
        private void FixedUpdate()
        {
            try
            {
                // Guard clauses
                if (!isEnabled || carScript == null || groundObserver == null || groundObserver.SlideSource == null || drivenWheels.Count == 0 || Mathf.Approximately(Time.timeScale, 0f))
                {
                    return;
                }
                // Order matters: AdjustTraction reads the slipLoudness written here in the same
                // step.
                UpdateSlipLoudness();
                AdjustTraction();
            }
            catch (Exception ex)
            {
                DebugLogManager.WriteLog($"[TractionControl] FixedUpdate failed: {ex.Message}\nStack: {ex.StackTrace}", "Error");
                throw;
            }
        }
        // Updates the slipLoudness value
        private void UpdateSlipLoudness()
        {
            slipLoudness = CalculateSmoothedForwardSlip();
            if (slipLoudness > 0 && ConfigManager.Settings.EnableVerboseLogging)
            {
                DebugLogManager.WriteLog($"[TractionControl] Slip loudness detected: {slipLoudness:F2}", "Verbose");
            }
        }
        // Calculates smoothed slip based on wheel RPM vs. car speed
        private float CalculateSmoothedForwardSlip()
        {
            // Only wheels that are present, active and grounded count; if none do, averageRPM is 0
            // and that zero still enters the buffer.
            float totalForwardRPM = 0f;
            int groundedWheels = 0;
            foreach (WheelCollider wh in drivenWheels)
            {
                if (wh == null || !wh.gameObject.activeSelf || !wh.isGrounded) continue;
                totalForwardRPM += wh.rpm;
                groundedWheels++;
            }
            float averageRPM = groundedWheels > 0 ? totalForwardRPM / groundedWheels : 0f;
            // Update RPM buffer
            rpmBuffer[bufferIndex] = averageRPM;
            // Wraps at bufferSize, so the index runs 0 to 4 and back to 0.
            bufferIndex = (bufferIndex + 1) % bufferSize;
            // Calculate smoothed RPM
            float smoothedRPM = 0f;
            for (int i = 0; i < bufferSize; i++)
            {
                smoothedRPM += rpmBuffer[i];
            }
            smoothedRPM /= bufferSize;
            // Compute raw slip loudness
            float rawLoudness = 0f;
            var carRb = carScript.RB;
            // With no grounded wheels slip stays 0, even though the buffer may still hold RPM from
            // earlier steps.
            if (carRb != null && groundedWheels > 0)
            {
                // Only the first driven wheel's radius is used. Example: smoothed RPM 300 and
                // radius 0.5 give 300 × 3.1416 / 60 × 3.6 ≈ 56.5 for wheelSpeedKmH; Abs drops the
                // sign, so wheels spinning backward count by magnitude.
                float radius = drivenWheels[0].radius;
                // wheelSpeedKmH = |RPM| * (circumference) / 60 * 3.6
                float wheelSpeedKmH = Mathf.Abs(smoothedRPM) * (radius * 2f * Mathf.PI) / 60f * 3.6f;
                // Using 'speed' property from carscript to compare against wheelSpeedKmH
                float speedDifference = Mathf.Abs(carScript.speed - wheelSpeedKmH);
                // Differences up to CarMinSpeedDif count as no slip; above it InverseLerp scales
                // linearly and clamps at 1, e.g. limits 5 and 25 with a difference of 15 give 0.5.
                float minSpeedDif = mainscript.M.CarMinSpeedDif;
                float maxSpeedDif = mainscript.M.CarMaxSpeedDif;

                if (speedDifference > minSpeedDif)
                {
                    rawLoudness = Mathf.InverseLerp(minSpeedDif, maxSpeedDif, speedDifference);
                }
            }
            return rawLoudness;
        }
        // Adjust traction (wheel friction stiffness) smoothly
        private void AdjustTraction()
        {
            // If it's 1, the lateral friction won't ever matter or change
            if (SidewaysTractionMultiplier == 1 && ConfigManager.Settings.EnableVerboseLogging)
            {
                DebugLogManager.WriteLog("[TractionControl] SidewaysTractionMultiplier is 1, skipping sideways friction adjustment.", "Verbose");
            }
            // Determine if the car is accelerating
            bool accelerating = (carScript.ithrottle > 0);
            // This speed is the velocity magnitude of carScript.RB times 3.6, not the
            // carScript.speed used for slip; it is 0 when RB is null, which forces the low-speed
            // reset below.
            float speedKmh = (carScript.RB != null) ? Mathf.Abs(carScript.RB.velocity.magnitude * 3.6f) : 0f;
            // (1) If the car is under 20 km/h, reset traction to midway between min and max
            if (speedKmh < 20f)
            {
                // Below 20 km/h traction jumps straight to the midpoint each step instead of
                // easing, so slip at low speed never moves it; friction is still written in step 4
                // below.
                currentTraction = (MinForwardTraction + MaxForwardTraction) / 2f;
                if (ConfigManager.Settings.EnableVerboseLogging)
                {
                    DebugLogManager.WriteLog($"[TractionControl] Reset traction to midway ({currentTraction:F2}) at speed {speedKmh:F2} km/h", "Verbose");
                }
            }
            else
            {
                // 1) Compute target traction based on slipLoudness
                float computedSlipLoudness = 0f;
                // Slip at or below SlipThreshold gives factor 0 and a target of
                // MinForwardTraction, and more slip raises the target toward MaxForwardTraction.
                // Example: threshold 0.2 and slip 0.6 give 0.5, so Min 0.5 and Max 1.5 give a
                // target of 1.0.
                if (slipLoudness > SlipThreshold)
                {
                    computedSlipLoudness = Mathf.InverseLerp(SlipThreshold, 1f, slipLoudness);
                }
                float targetTraction = Mathf.Lerp(MinForwardTraction, MaxForwardTraction, computedSlipLoudness);
                // 2) Compute the effective LerpSpeed
                float baseLerpSpeed = TractionLerpSpeed / 10f;
                // Scale the LerpSpeed by how far the slip is from the threshold
                float lerpSpeedMultiplier;
                // Easing is fastest far from the threshold on either side and zero exactly at it:
                // with threshold 0.2, slip 0.6 gives 0.5, slip 0.1 gives 0.5 and slip 0 gives 1.
                // With TractionLerpSpeed 10 the base is 1, so a multiplier of 0.5 and a 0.02 s
                // fixed step move currentTraction 1% of the way to the target per step.
                if (slipLoudness >= SlipThreshold)
                {
                    lerpSpeedMultiplier = Mathf.InverseLerp(SlipThreshold, 1f, slipLoudness);
                }
                else
                {
                    lerpSpeedMultiplier = Mathf.InverseLerp(SlipThreshold, 0f, slipLoudness);
                }
                // The final LerpSpeed can vary from 0 up to baseLerpSpeed
                float adjustedLerpSpeed = baseLerpSpeed * lerpSpeedMultiplier;
                // 3) Smoothly adjust currentTraction
                currentTraction = Mathf.Lerp(currentTraction, targetTraction, adjustedLerpSpeed * Time.fixedDeltaTime);
                if (ConfigManager.Settings.EnableVerboseLogging)
                {
                    DebugLogManager.WriteLog(
                        $"[TractionControl] Traction Adjusted - Slip: {slipLoudness:F2}, Threshold: {SlipThreshold:F2}, " +
                        $"Factor: {computedSlipLoudness:F2}, Target: {targetTraction:F2}, Current: {currentTraction:F2}, " +
                        $"BaseLerpSpeed: {baseLerpSpeed:F2}, Multiplier: {lerpSpeedMultiplier:F2}, AdjustedLerpSpeed: {adjustedLerpSpeed:F2}, " +
                        $"Accelerating: {accelerating}, Speed: {speedKmh:F2} km/h",
                        "Verbose");
                }
            }
            // 4) Apply friction to the driven wheels
            foreach (WheelCollider wh in drivenWheels)
            {
                // Unity's overloaded equality makes destroyed wheels compare equal to null, so
                // they are skipped here too.
                if (wh == null) continue;
                var fwd = wh.forwardFriction;
                var side = wh.sidewaysFriction;
                float defaultForwardStiffness = 1.0f;
                // Forward grip is scaled only while ithrottle is positive; coasting or braking
                // restores stiffness 1, while currentTraction keeps updating in the background.
                fwd.stiffness = accelerating ? (defaultForwardStiffness * currentTraction) : defaultForwardStiffness;
                // Adjust sideways traction only if multiplier is not 1
                if (SidewaysTractionMultiplier != 1f)
                {
                    // Sideways stiffness is a fixed value from the setting and does not depend on
                    // slip; with multiplier 1 the curve read above is written back unchanged.
                    float defaultSidewaysFriction = 1f;
                    side.stiffness = defaultSidewaysFriction * SidewaysTractionMultiplier;
                    if (ConfigManager.Settings.EnableVerboseLogging)
                    {
                        DebugLogManager.WriteLog($"[TractionControl] Adjusted Wheel Friction - Forward: {fwd.stiffness:F2}, Sideways: {side.stiffness:F2}", "Verbose");
                    }
                }
                else if (ConfigManager.Settings.EnableVerboseLogging)
                {
                    DebugLogManager.WriteLog($"[TractionControl] Adjusted Wheel Friction - Forward: {fwd.stiffness:F2}, Sideways: Unchanged (Multiplier = 1)", "Verbose");
                }
                // Both curves are assigned back every step because they are copies.
                wh.forwardFriction = fwd;
                wh.sidewaysFriction = side;
            }
        }
    }
}
