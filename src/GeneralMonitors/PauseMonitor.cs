/*
 * Watches Time.timeScale every frame and turns its changes into pause and resume notifications.
 * Update compares the current scale with the value saved on the previous frame. A drop to zero
 * raises OnPause at once. A rise from zero starts a coroutine that waits ResetDelay seconds,
 * resets trailer grips, calls ReapplyBrakes on every TrailerBrakes in the scene, and only then
 * raises OnUnpause. The waitingForReset flag is shared by Update and the coroutine so that only
 * one reset runs at a time.
 */
using System;
using System.Collections;
using UnityEngine;
using LongHaulOverhaul.Config;
using LongHaulOverhaul.GeneralManagers;
using LongHaulOverhaul.Utility;
using LongHaulOverhaul.VehicleScripts;

namespace LongHaulOverhaul.GeneralMonitors
{
    /// <summary>
    /// Monitors Time.timeScale to detect when the game transitions from paused (0) to unpaused (>0),
    /// so we can reset trailer grips and reapply brakes, then optionally fire an event.
    /// </summary>
    public class PauseMonitor : MonoBehaviour
    {
        private static PauseMonitor instance;
        /// <summary>
        /// Starts at 1 so the first frame counts as unpaused; if the game is already paused on that
        /// frame, OnPause fires once.
        /// </summary>
        private float lastTimeScale = 1f; // Tracks the last known Time.timeScale
        /// <summary>
        /// Set when the reset coroutine starts and cleared only after OnUnpause has run, so a pause
        /// and resume during the delay won't queue a second reset.
        /// </summary>
        private bool waitingForReset = false; // Prevents multiple triggers during unpausing

        /// <summary>
        /// Gets or sets the delay (in seconds) before resetting grips and reapplying brakes after unpausing.
        /// </summary>
        public static float ResetDelay { get; set; }

        /// <summary>
        /// Called when the game unpauses (Time.timeScale moves from 0 to >0),
        /// after grip reset and brakes have been applied.
        /// </summary>
        public event Action OnUnpause;

        /// <summary>
        /// Fires every time the game pauses.
        /// </summary>
        public event Action OnPause;

        /// <summary>
        /// Singleton instance of PauseMonitor.
        /// </summary>
        public static PauseMonitor Instance => instance;

        private void Awake()
        {
            // A second instance destroys its whole GameObject and returns before taking the static
            // reference, so the first monitor keeps running.
            if (instance != null && instance != this)
            {
                Destroy(gameObject);
                return;
            }
            instance = this;
            DontDestroyOnLoad(gameObject);

            if (ConfigManager.Settings.EnableInfoLogging)
                DebugLogManager.WriteLog("[PauseMonitor] Initialized.", "Info");
        }

        /// <summary>
        /// Approximately is used instead of == so tiny float differences from zero don't count as a
        /// change; lastTimeScale is rewritten at the end of every frame, so each transition is seen
        /// on exactly one frame.
        /// </summary>
        private void Update()
        {
            // Detect transition from paused (0f) to unpaused (>0f)
            if (Mathf.Approximately(lastTimeScale, 0f)
                && !Mathf.Approximately(Time.timeScale, 0f)
                && !waitingForReset)
            {
                if (ConfigManager.Settings.EnableInfoLogging)
                    DebugLogManager.WriteLog("[PauseMonitor] Game unpaused: will reset trailer grips and reapply brakes...", "Info");

                waitingForReset = true;
                // WaitForSeconds runs on scaled time, so the delay only counts down while the game
                // is unpaused; if the game pauses again mid-wait, the reset waits for the next
                // resume.
                StartCoroutine(DoResetAfterDelay(ResetDelay));
            }
            // Detect transition from unpaused (>0f) to paused (0f)
            else if (!Mathf.Approximately(lastTimeScale, 0f)
                     && Mathf.Approximately(Time.timeScale, 0f))
            {
                if (ConfigManager.Settings.EnableInfoLogging)
                    DebugLogManager.WriteLog("[PauseMonitor] Game paused.", "Info");

                OnPause?.Invoke();
            }

            // Optional verbose logging for debugging timeScale changes
            if (ConfigManager.Settings.EnableVerboseLogging
                && !Mathf.Approximately(lastTimeScale, Time.timeScale))
            {
                DebugLogManager.WriteLog($"[PauseMonitor] Time.timeScale changed from {lastTimeScale:F2} to {Time.timeScale:F2}", "Verbose");
            }

            lastTimeScale = Time.timeScale;
        }

        /// <summary>
        /// Coroutine to wait a specified delay before resetting grips and reapplying brakes.
        /// </summary>
        /// <param name="delay">The delay in seconds before resetting.</param>
        private IEnumerator DoResetAfterDelay(float delay)
        {
            // ResetDelay is a static property with no initializer, so until something sets it the
            // wait is zero seconds.
            yield return new WaitForSeconds(delay);

            if (ConfigManager.Settings.EnableInfoLogging)
                DebugLogManager.WriteLog("[PauseMonitor] Trailer grips reset.", "Info");

            // Perform a one-time reset of all trailer grips
            TrailerGripFixer.ResetAllGripsOnce();

            // Gather and reinitialize all available TrailerBrakes
            TrailerBrakes[] allTrailerBrakes = FindObjectsOfType<TrailerBrakes>();
            foreach (var trailerBrakes in allTrailerBrakes)
            {
                // Each trailer gets its own try, so one failing ReapplyBrakes is logged and the
                // remaining trailers are still processed.
                try
                {
                    trailerBrakes.ReapplyBrakes();
                    if (ConfigManager.Settings.EnableInfoLogging)
                        DebugLogManager.WriteLog($"[PauseMonitor] Reapplied brakes for Trailer ID: {trailerBrakes.GetTrailerID()}.", "Info");
                }
                catch (Exception ex)
                {
                    DebugLogManager.WriteLog($"[PauseMonitor] Error reapplying brakes for Trailer ID: {trailerBrakes.GetTrailerID()}. Exception: {ex.Message}\nStack: {ex.StackTrace}", "Error");
                }
            }

            if (ConfigManager.Settings.EnableDebugLogging)
                DebugLogManager.WriteLog($"[PauseMonitor] Processed {allTrailerBrakes.Length} TrailerBrakes.", "Debug");

            // Fire the OnUnpause event here
            OnUnpause?.Invoke();

            // Cleared only after OnUnpause, so subscribers run with grips and brakes already
            // reset, and from here the next resume can start a new reset.
            waitingForReset = false;
            if (ConfigManager.Settings.EnableInfoLogging)
                DebugLogManager.WriteLog("[PauseMonitor] All TrailerBrakes have been reinitialized after unpausing.", "Info");
        }
    }
}
