/*
 * Pushes a tilting vehicle or trailer back upright with a torque about its forward axis plus a
 * push along its own down axis, both scaled by mass and by how far it has tilted. FixedUpdate
 * gates the work on pause state, time scale and the roll-control setting, and retries the
 * component lookup while the Rigidbody or wheels are missing. PauseMonitor events set a flag on
 * pause and rerun the lookup on unpause. Wheels whose names contain FakeWheelName are left out of
 * the grounded count. For tow cars, rising forces are eased in along a half-life curve that
 * restarts whenever the car is fully grounded or fully airborne.
 */
using System;
using System.Linq;
using LongHaulOverhaul.Config;
using LongHaulOverhaul.GeneralManagers;
using LongHaulOverhaul.GeneralMonitors;
using UnityEngine;
using LongHaulOverhaul.Utility;

namespace LongHaulOverhaul.VehicleScripts
{
    public class RollCorrection : MonoBehaviour
    {
        private Rigidbody vehicleRigidbody;
        private WheelCollider[] vehicleWheels;
        /// <summary>
        /// Indices into vehicleWheels of the wheels counted as real, built by CacheRealWheels with
        /// length realWheelCount.
        /// </summary>
        private int[] realWheelIndices;
        private int realWheelCount;
        private bool isPaused;
        /// <summary>
        /// Counts failed lookups in FixedUpdate; it is reset on success and after each error log.
        /// </summary>
        private int retryAttempts;
        private const int MaxRetryAttempts = 5;
        private static readonly string FakeWheelName = "PlusWheelToKeepAwake";
        /// <summary>
        /// Tilt in degrees at which tiltFactor reaches 1; steeper tilts get the same full strength.
        /// </summary>
        private const float MaxAngle = 90f;
        /// <summary>
        /// Last forces applied to a car, compared with the next raw values to decide whether to
        /// ease them in.
        /// </summary>
        private Vector3 lastDownForce = Vector3.zero;
        private float lastRollTorque;
        /// <summary>
        /// Seconds of continuous correction on a car, which drive dampingFactor.
        /// </summary>
        private float forceRampTime;
        private const float RampDuration = 50f;
        /// <summary>
        /// Seconds for the ramp to cover half the remaining distance to full strength.
        /// </summary>
        private const float HalfLife = 25f;

        private void Start()
        {
            SubscribeToPauseEvents();
            TryInitializeComponents();
            if (ConfigManager.Settings.EnableDebugLogging)
            {
                DebugLogManager.WriteLog($"[RollCorrection] Started on {gameObject.name}. Total Wheels: {vehicleWheels?.Length ?? 0}, " +
                    $"Real Wheels: {realWheelCount}", "Info");
            }
        }

        private void OnDestroy()
        {
            UnsubscribeFromPauseEvents();
        }

        private void FixedUpdate()
        {
            // Nothing is applied or retried while paused, while time is stopped, or while roll
            // control is off.
            if (isPaused || Mathf.Approximately(Time.timeScale, 0f) || 
                !ConfigManager.Settings.EnableRollControl)
                return;

            if (vehicleRigidbody == null || vehicleWheels == null || vehicleWheels.Length == 0)
            {
                retryAttempts++;
                TryInitializeComponents();
                if (vehicleRigidbody == null || vehicleWheels == null || vehicleWheels.Length == 0)
                {
                    // Logs once every MaxRetryAttempts failed steps and then starts counting
                    // again, so a missing Rigidbody logs every fifth physics step.
                    if (retryAttempts >= MaxRetryAttempts)
                    {
                        DebugLogManager.WriteLog($"[RollCorrection] Critical failure after {MaxRetryAttempts} attempts on {gameObject.name}.", "Error");
                        retryAttempts = 0;
                    }
                    return;
                }
            }
            ApplyRollCorrection();
        }

        private void ApplyRollCorrection()
        {
            if (vehicleRigidbody == null)
                return;

            int groundedWheels = CountGroundedRealWheels();
            // Counts as a car when its instance ID is a key of OrderedTrailerList; anything else
            // is handled as a trailer. With no real wheels, the grounded count equals
            // realWheelCount at 0, so nothing is applied to either kind.
            bool isCar = TrailerListDataStore.OrderedTrailerList.ContainsKey(gameObject.GetInstanceID());

            // Skip correction for cars if all or no wheels are grounded
            if (isCar && (groundedWheels == realWheelCount || groundedWheels == 0))
            {
                if (ConfigManager.Settings.EnableVerboseLogging)
                {
                    DebugLogManager.WriteLog($"[RollCorrection] {(groundedWheels == realWheelCount ? "All" : "No")} {realWheelCount} wheels grounded for {gameObject.name} (Car). No forces applied.", "Verbose");
                }
                // Clearing all three makes the next tilt ramp up again from zero instead of
                // carrying over.
                forceRampTime = 0f; // Reset ramp
                lastRollTorque = 0f; // Reset torque
                lastDownForce = Vector3.zero; // Reset downforce
                return;
            }
            else if (!isCar && groundedWheels == realWheelCount)
            {
                // A trailer skips correction only when fully grounded, so a trailer with every
                // wheel in the air still gets full, unramped forces.
                if (ConfigManager.Settings.EnableVerboseLogging)
                {
                    DebugLogManager.WriteLog($"[RollCorrection] All {realWheelCount} wheels grounded for {gameObject.name} (Trailer). No forces applied.", "Verbose");
                }
                return;
            }

            Vector3 upDirection = transform.up;
            Vector3 forwardAxis = transform.forward;
            float mass = vehicleRigidbody.mass;
            // Angle between the vehicle's up axis and world up, from 0 to 180 degrees.
            float tiltAngle = Vector3.Angle(upDirection, Vector3.up);
            // For example, 30° gives 30/90 ≈ 0.33, and 120° clamps to 1.
            float tiltFactor = Mathf.Clamp01(tiltAngle / MaxAngle);

            // Calculate roll torque: negative to scale forwardAxis (based on testing)
            float rollSign = -Mathf.Sign(Vector3.Dot(transform.right, Vector3.up));
            // Mathf.Sign returns 1 for zero, so a level right axis gives a rollSign of -1. For
            // example, strength 2, mass 10000 kg and a 30° tilt give 2 × 10000 × 0.33 ≈ 6667 N·m
            // with that sign.
            float rollTorque = ConfigManager.Settings.RollCorrectionStrength * mass * tiltFactor * rollSign;

            // Calculate downforce: negative for downward direction
            float downForceAmount = ConfigManager.Settings.DownForceStrength * mass * tiltFactor;
            // Points along the vehicle's own down axis, so at large tilts it pushes sideways in
            // world space.
            Vector3 downForce = -upDirection * downForceAmount;

            // Default to unscaled values
            float appliedRollTorque = rollTorque;
            Vector3 appliedDownForce = downForce;
            // Stays 0 for trailers; it is only computed for cars and shown in the log.
            float dampingFactor = 0f;

            // Apply ramping for cars only
            if (isCar)
            {
                forceRampTime += Time.fixedDeltaTime;
                // For example, with 0.02 s steps the first step gives 1 − 0.5^0.0008 ≈ 0.0006, 25
                // s gives 0.5, and 50 s gives 0.75.
                dampingFactor = 1f - Mathf.Pow(0.5f, forceRampTime / HalfLife);

                // Scale only if increasing magnitude
                if (Mathf.Abs(rollTorque) > Mathf.Abs(lastRollTorque))
                {
                    // Because lastRollTorque holds the scaled value, the raw torque usually stays
                    // above it and keeps being eased until dampingFactor nears 1. A falling torque
                    // is applied at once.
                    appliedRollTorque = rollTorque * dampingFactor;
                }
                else
                {
                    appliedRollTorque = rollTorque;
                }

                if (downForce.magnitude > lastDownForce.magnitude)
                {
                    appliedDownForce = downForce * dampingFactor;
                }
                else
                {
                    appliedDownForce = downForce;
                }
            }

            // ForceMode.Force applies over the physics step and takes mass into account; the
            // torque turns the body about its forward axis, which is roll.
            vehicleRigidbody.AddTorque(forwardAxis * appliedRollTorque, ForceMode.Force);
            vehicleRigidbody.AddForce(appliedDownForce, ForceMode.Force);

            // Store applied values for next FixedUpdate
            if (isCar)
            {
                lastRollTorque = appliedRollTorque;
                lastDownForce = appliedDownForce;
            }

            if (ConfigManager.Settings.EnableVerboseLogging)
            {
                DebugLogManager.WriteLog($"[RollCorrection] Applied for {gameObject.name}. " +
                    $"Mass: {mass:F2} kg, Grounded: {groundedWheels}/{realWheelCount}, " +
                    $"Tilt: {tiltAngle:F2}°, Factor: {tiltFactor:F2}, Torque: {appliedRollTorque:F2} Nm, " +
                    $"Downforce: {appliedDownForce.magnitude:F2} N, IsCar: {isCar}, DampingFactor: {(isCar ? dampingFactor.ToString("F2") : "N/A")}", "Verbose");
            }
        }

        private void TryInitializeComponents()
        {
            // The lookup is skipped while paused, which is why the unpause handler repeats it.
            if (isPaused || Mathf.Approximately(Time.timeScale, 0f))
                return;

            vehicleRigidbody = GetComponent<Rigidbody>();
            // Without the include-inactive flag, wheels on inactive objects are not found.
            vehicleWheels = GetComponentsInChildren<WheelCollider>();

            if (vehicleRigidbody == null || vehicleWheels == null || vehicleWheels.Length == 0)
            {
                if (ConfigManager.Settings.EnableDebugLogging)
                {
                    DebugLogManager.WriteLog($"[RollCorrection] Attempt {retryAttempts}/{MaxRetryAttempts}: Missing components on {gameObject.name}. " +
                        $"Rigidbody: {vehicleRigidbody != null}, Wheels: {(vehicleWheels != null ? vehicleWheels.Length.ToString() : "null")}.", "Debug");
                }
                return;
            }

            // Rebuilt on every successful lookup so the indices match the freshly fetched array.
            CacheRealWheels();
            if (vehicleRigidbody != null)
            {
                // Wakes the body so that a sleeping Rigidbody responds to the forces.
                vehicleRigidbody.WakeUp();
            }
            retryAttempts = 0;

            if (ConfigManager.Settings.EnableDebugLogging)
            {
                DebugLogManager.WriteLog($"[RollCorrection] Initialized components on {gameObject.name}. " +
                    $"Wheels: {vehicleWheels.Length}, Real Wheels: {realWheelCount}", "Debug");
            }
        }

        /// <summary>
        /// Runs on PauseMonitor.OnUnpause. The pause flag is cleared before the lookup because
        /// TryInitializeComponents returns early while paused.
        /// </summary>
        private void Reinitialize()
        {
            isPaused = false;
            retryAttempts = 0;
            TryInitializeComponents();
            if (ConfigManager.Settings.EnableDebugLogging)
            {
                DebugLogManager.WriteLog($"[RollCorrection] Reinitialized on {gameObject.name} after unpause.", "Debug");
            }
        }

        private void CacheRealWheels()
        {
            if (vehicleWheels == null)
                return;

            // Count real wheels
            realWheelCount = vehicleWheels.Count(w => w != null && !w.gameObject.name.Contains(FakeWheelName));
            // Both passes use the same test, so index never goes past realWheelCount. For example,
            // a real wheel, a fake wheel, then a real wheel give realWheelCount 2 and indices [0,
            // 2].
            realWheelIndices = new int[realWheelCount];

            // Cache indices of real wheels
            int index = 0;
            for (int i = 0; i < vehicleWheels.Length; i++)
            {
                if (vehicleWheels[i] != null && !vehicleWheels[i].gameObject.name.Contains(FakeWheelName))
                {
                    realWheelIndices[index++] = i;
                }
            }
        }

        private int CountGroundedRealWheels()
        {
            if (vehicleWheels == null || realWheelIndices == null)
                return 0;

            int groundedCount = 0;
            for (int i = 0; i < realWheelCount; i++)
            {
                int wheelIndex = realWheelIndices[i];
                // The bounds and null checks cover wheels destroyed since the indices were cached.
                if (wheelIndex >= 0 && wheelIndex < vehicleWheels.Length && vehicleWheels[wheelIndex] != null &&
                    vehicleWheels[wheelIndex].isGrounded)
                {
                    groundedCount++;
                }
            }
            return groundedCount;
        }

        private void SubscribeToPauseEvents()
        {
            if (PauseMonitor.Instance != null)
            {
                // Removing before adding keeps a repeated call from registering the handlers
                // twice.
                PauseMonitor.Instance.OnUnpause -= Reinitialize;
                PauseMonitor.Instance.OnPause -= HandlePause;
                PauseMonitor.Instance.OnUnpause += Reinitialize;
                PauseMonitor.Instance.OnPause += HandlePause;
                // The initial state comes from timeScale because no pause event has arrived yet.
                isPaused = Mathf.Approximately(Time.timeScale, 0f);
                if (ConfigManager.Settings.EnableDebugLogging)
                {
                    DebugLogManager.WriteLog($"[RollCorrection] Subscribed to PauseMonitor on {gameObject.name}. Initial paused state: {isPaused}", "Debug");
                }
            }
            else if (ConfigManager.Settings.EnableWarningLogging)
            {
                // Without PauseMonitor no pause events arrive, so isPaused stays false and
                // FixedUpdate relies on its timeScale check.
                DebugLogManager.WriteLog($"[RollCorrection] PauseMonitor.Instance is null on {gameObject.name} - cannot subscribe.", "Warning");
            }
        }

        private void UnsubscribeFromPauseEvents()
        {
            if (PauseMonitor.Instance != null)
            {
                if (ConfigManager.Settings.EnableDebugLogging)
                {
                    DebugLogManager.WriteLog($"[RollCorrection] Unsubscribed from PauseMonitor on {gameObject.name}.", "Debug");
                }
                PauseMonitor.Instance.OnUnpause -= Reinitialize;
                PauseMonitor.Instance.OnPause -= HandlePause;
            }
        }

        private void HandlePause()
        {
            // FixedUpdate returns early while this is set, and only Reinitialize clears it.
            isPaused = true;
            if (ConfigManager.Settings.EnableDebugLogging)
            {
                DebugLogManager.WriteLog($"[RollCorrection] Paused on {gameObject.name}.", "Debug");
            }
        }
    }
}
