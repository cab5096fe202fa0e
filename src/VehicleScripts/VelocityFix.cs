/*
 * Keeps a rolling record of a vehicle's Rigidbody velocities during physics steps. When
 * the pause monitor signals an unpause, it rebuilds one velocity from that record and forces it
 * onto the body for several steps. Start must find a Rigidbody, and it subscribes to the unpause
 * and setting-changed events that OnDestroy removes again. StartRestoreVelocity computes the
 * restore value at once, or hands off to FixedUpdate to retry the lookup each step if the
 * Rigidbody is missing. Each FixedUpdate then retries the lookup, replays the forced velocity or
 * records a new sample, checked in that order.
 */
using UnityEngine;
using LongHaulOverhaul.Config;
using LongHaulOverhaul.GeneralManagers;
using LongHaulOverhaul.GeneralMonitors;
using System.Collections.Generic;
using System.Linq;

namespace LongHaulOverhaul.VehicleScripts
{
    public class VelocityFix : MonoBehaviour
    {
        /// <summary>
        /// Up to 50 recent velocities, oldest first; RestoreVelocity takes its speed from the
        /// median magnitude of these.
        /// </summary>
        private List<Vector3> velocityHistory = new List<Vector3>(VelocityHistoryCount);
        /// <summary>
        /// Normalized copies of the same samples, added and trimmed together with velocityHistory
        /// so both lists always hold the same count; their average gives the restore direction.
        /// </summary>
        private List<Vector3> velocityDirectionHistory = new List<Vector3>(VelocityHistoryCount);
        /// <summary>
        /// Velocity chosen by the last RestoreVelocity call and written again on each physics step
        /// while restore steps remain.
        /// </summary>
        private Vector3 restoreVelocity = Vector3.zero;
        private Rigidbody rb;
        /// <summary>
        /// Counts down the physics steps still forced to restoreVelocity; while it is above zero no
        /// samples are recorded.
        /// </summary>
        private int velocityRestoreFramesRemaining = 0;
        private bool isEnabled = true;
        private const int VelocityRestoreFrameCount = 5;
        private const int VelocityHistoryCount = 50;
        /// <summary>
        /// Set when an unpause finds no Rigidbody, so FixedUpdate keeps looking for one and
        /// restores once it appears.
        /// </summary>
        private bool isWaitingForRigidbody = false;
        private const int MaxRigidbodyRetries = 100;
        private int rigidbodyRetryCount = 0;

        private void Start()
        {
            rb = GetComponent<Rigidbody>();
            // Without a body the component disables itself before subscribing to anything, so the
            // removals in OnDestroy have nothing to remove and do nothing.
            if (rb == null)
            {
                DebugLogManager.WriteLog($"[VelocityFix] No Rigidbody found on {gameObject.name}. Disabling.", "Error");
                enabled = false;
                return;
            }

            var pauseMonitor = PauseMonitor.Instance;
            if (pauseMonitor != null)
            {
                pauseMonitor.OnUnpause += StartRestoreVelocity;
                if (ConfigManager.Settings.EnableInfoLogging)
                {
                    DebugLogManager.WriteLog($"[VelocityFix] Subscribed to OnUnpause on {gameObject.name}.", "Info");
                }
            }
            else
            {
                DebugLogManager.WriteLog($"[VelocityFix] PauseMonitor instance not found for {gameObject.name}.", "Error");
            }

            isEnabled = ConfigManager.Settings.EnableVelocityFix;
            ConfigManager.SettingChanged += OnSettingChanged;

            if (ConfigManager.Settings.EnableInfoLogging)
            {
                DebugLogManager.WriteLog($"[VelocityFix] Initialized on {gameObject.name}. Enabled: {isEnabled}", "Info");
            }
        }

        /// <summary>
        /// Removes both handlers so the pause monitor and ConfigManager no longer call into a
        /// destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            var pauseMonitor = PauseMonitor.Instance;
            if (pauseMonitor != null)
            {
                pauseMonitor.OnUnpause -= StartRestoreVelocity;
            }

            ConfigManager.SettingChanged -= OnSettingChanged;
        }

        private void OnSettingChanged(string fieldName, object newValue)
        {
            if (fieldName == "EnableVelocityFix")
            {
                // newValue must be a boxed bool for this setting, or the cast throws; the change
                // takes effect from the next physics step or unpause.
                isEnabled = (bool)newValue;
                if (ConfigManager.Settings.EnableInfoLogging)
                {
                    DebugLogManager.WriteLog($"[VelocityFix] EnableVelocityFix changed to {isEnabled} for {gameObject.name}", "Info");
                }
            }
        }

        private void FixedUpdate()
        {
            // Nothing is recorded while time is stopped, so the history holds only motion from
            // before the pause; retry attempts also don't count during a pause.
            if (!isEnabled || Mathf.Approximately(Time.timeScale, 0f))
            {
                return;
            }

            if (isWaitingForRigidbody)
            {
                rb = GetComponent<Rigidbody>();
                if (rb != null)
                {
                    isWaitingForRigidbody = false;
                    rigidbodyRetryCount = 0;
                    RestoreVelocity();
                    if (ConfigManager.Settings.EnableInfoLogging)
                    {
                        DebugLogManager.WriteLog($"[VelocityFix] Rigidbody reacquired for {gameObject.name}.", "Info");
                    }
                }
                else
                {
                    // Each physics step is one attempt; after 100 failed lookups the component
                    // turns itself off and stops retrying.
                    rigidbodyRetryCount++;
                    if (rigidbodyRetryCount >= MaxRigidbodyRetries)
                    {
                        DebugLogManager.WriteLog($"[VelocityFix] Failed to reacquire Rigidbody for {gameObject.name} after {MaxRigidbodyRetries} attempts. Disabling.", "Error");
                        isWaitingForRigidbody = false;
                        enabled = false;
                    }
                    return;
                }
            }

            if (rb == null)
            {
                return;
            }

            // The chosen velocity is written again on every step to override what the physics
            // engine computes right after unpausing; returning here also keeps these forced steps
            // out of the history.
            if (velocityRestoreFramesRemaining > 0)
            {
                rb.velocity = restoreVelocity;
                velocityRestoreFramesRemaining--;
                if (ConfigManager.Settings.EnableVerboseLogging)
                {
                    DebugLogManager.WriteLog($"[VelocityFix] Forcing velocity for {gameObject.name}: Vel: {restoreVelocity.magnitude:F2}, Frames left: {velocityRestoreFramesRemaining}", "Verbose");
                }
                return;
            }

            // Record velocity, zero velocities included
            Vector3 currentVelocity = rb.velocity;
            // Zero samples, such as a standstill, are kept too, so once they are half the history
            // the median speed is zero and a vehicle at rest is restored at rest.
            velocityHistory.Add(currentVelocity);
            velocityDirectionHistory.Add(currentVelocity.normalized);
            // Once the count passes 50, one sample is removed from the front of both lists,
            // which keeps them aligned index for index.
            if (velocityHistory.Count > VelocityHistoryCount)
            {
                velocityHistory.RemoveAt(0);
                velocityDirectionHistory.RemoveAt(0);
            }
            if (ConfigManager.Settings.EnableVerboseLogging)
            {
                DebugLogManager.WriteLog($"[VelocityFix] Recorded velocity for {gameObject.name}: {currentVelocity.magnitude:F2}", "Verbose");
            }
        }

        private void StartRestoreVelocity()
        {
            if (!isEnabled)
            {
                if (ConfigManager.Settings.EnableInfoLogging)
                {
                    DebugLogManager.WriteLog($"[VelocityFix] RestoreVelocity skipped for {gameObject.name}: Enabled={isEnabled}", "Info");
                }
                return;
            }

            // The body is looked up again instead of reusing the one from Start, because it may
            // have been removed since then.
            rb = GetComponent<Rigidbody>();
            if (rb == null)
            {
                isWaitingForRigidbody = true;
                rigidbodyRetryCount = 0;
                if (ConfigManager.Settings.EnableInfoLogging)
                {
                    DebugLogManager.WriteLog($"[VelocityFix] Rigidbody not found on unpause for {gameObject.name}. Waiting to reacquire.", "Info");
                }
                return;
            }
            RestoreVelocity();
        }

        private void RestoreVelocity()
        {
            if (!isEnabled || rb == null)
            {
                if (ConfigManager.Settings.EnableInfoLogging)
                {
                    DebugLogManager.WriteLog($"[VelocityFix] RestoreVelocity skipped for {gameObject.name}: Enabled={isEnabled}, Rigidbody={(rb == null ? "null" : "exists")}", "Info");
                }
                return;
            }

            if (velocityHistory.Count > 0)
            {
                // Median by index Count/2 of the ascending sort: for magnitudes 3, 5, 9 and 20 it
                // picks index 2, speed 9, so a single outlier sample doesn't set the speed.
                var sortedMagnitudes = velocityHistory.OrderBy(v => v.magnitude).ToList();
                float medianMagnitude = sortedMagnitudes[sortedMagnitudes.Count / 2].magnitude;

                // Mean of unit directions: (1,0,0) and (0,0,1) give (0.5,0,0.5), which normalizes
                // to about (0.707,0,0.707), and times speed 9 gives about (6.36,0,6.36). Opposite
                // directions can cancel to zero, which falls back to zero velocity.
                Vector3 averageDirection = velocityDirectionHistory.Aggregate(Vector3.zero, (sum, v) => sum + v) / velocityDirectionHistory.Count;
                if (averageDirection.magnitude > 0f)
                {
                    restoreVelocity = averageDirection.normalized * medianMagnitude;
                }
                else
                {
                    restoreVelocity = Vector3.zero;
                }
            }
            else
            {
                // With no history the body is held at zero velocity for the restore steps.
                restoreVelocity = Vector3.zero;
            }

            // The velocity is set now and again in each of the next five physics steps, six writes
            // in all. The history is not cleared, so a later unpause still draws on these samples.
            velocityRestoreFramesRemaining = VelocityRestoreFrameCount;
            rb.velocity = restoreVelocity;
            if (ConfigManager.Settings.EnableInfoLogging)
            {
                DebugLogManager.WriteLog($"[VelocityFix] Velocity restored for {gameObject.name} - Vel: {restoreVelocity.magnitude:F2}", "Info");
            }
        }
    }
}
