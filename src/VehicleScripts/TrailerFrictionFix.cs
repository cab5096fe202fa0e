/*
 * Cancels the slow creep of a trailer's rigidbody in each physics step by pushing against its
 * current velocity. It does this only while the game is unpaused, the fix is enabled in settings
 * and the player is not in any car. Start finds the rigidbody and reads the current pause and
 * driving state. After that, the pause and player-car events keep isPaused and isPlayerDriving up
 * to date. FixedUpdate checks those flags, retries finding a missing rigidbody and then applies
 * the counterforce. OnDestroy removes the handlers so the events stop calling into a destroyed
 * component.
 */
using UnityEngine;
using LongHaulOverhaul.GeneralManagers;
using LongHaulOverhaul.GeneralMonitors;
using LongHaulOverhaul.Config;

namespace LongHaulOverhaul.VehicleScripts
{
    /// <summary>
    /// Prevents trailers from sliding by applying a counteracting force
    /// when the trailer is moving very slowly.
    /// </summary>
    public class TrailerFrictionFix : MonoBehaviour
    {
        /// <summary>
        /// Set to the GameObject's instance ID by each TryInitializeComponents call, which Start
        /// makes before logging it; -1 means no attempt has run yet.
        /// </summary>
        private int trailerId = -1;

        private Rigidbody trailerRigidbody;
        private bool isPaused;
        private bool isInitialized;

        // Set by PlayerCarMonitor events
        private bool isPlayerDriving;

        // Force calculation constants
        private const float SpeedThreshold = 0.5556f; // 2 km/h in m/s
        /// <summary>
        /// With ForceMode.Force, Unity changes velocity by force / mass × fixed step, so the
        /// opposite force of mass × velocity / step removes the whole current velocity in one step.
        /// For example, 1000 kg at 0.01 m/s with a 0.02 s step gives 500 N, which is under this
        /// limit and is cancelled. The same trailer is only treated below 0.04 m/s (1000 × 0.04 /
        /// 0.02 = 2000 N), far below the speed gate.
        /// </summary>
        private const float ForceThreshold = 2000f;   // Newtons

        /// <summary>
        /// Initializes before subscribing so the logged trailer ID is already set, and reads the
        /// initial pause and driving state so the first FixedUpdate does not have to wait for an
        /// event.
        /// </summary>
        private void Start()
        {
            // Try to initialize components
            TryInitializeComponents();

            // Subscribe to pause events
            SubscribeToPauseEvents();

            // Subscribe to player car events
            SubscribeToPlayerCarEvents();

            if (ConfigManager.Settings.EnableInfoLogging)
            {
                DebugLogManager.WriteLog($"[TrailerFrictionFix] Started on {gameObject.name}. Trailer ID: {trailerId}, IsPlayerDriving: {isPlayerDriving}", "Info");
            }
        }

        private void OnDestroy()
        {
            // Unsubscribe from pause and player events
            UnsubscribeFromPauseEvents();
            UnsubscribeFromPlayerCarEvents();
        }

        private void FixedUpdate()
        {
            // Skip if paused or if Time.timeScale is 0 (game might be paused some other way)
            if (isPaused || Mathf.Approximately(Time.timeScale, 0f) || !ConfigManager.Settings.EnableTrailerFrictionFix || isPlayerDriving)
            {
                // Only the driving case is logged; a pause or a disabled setting skips without a
                // message.
                if (ConfigManager.Settings.EnableVerboseLogging && isPlayerDriving)
                {
                    DebugLogManager.WriteLog($"[TrailerFrictionFix] Player is driving for {gameObject.name}. Skipping friction fix.", "Verbose");
                }
                return;
            }

            // Try to reinitialize if not initialized
            if (!isInitialized || trailerRigidbody == null)
            {
                // Runs when Start found no rigidbody or the reference has since become null, so a
                // rigidbody that appears later is picked up without restarting the component.
                TryInitializeComponents();
                if (!isInitialized)
                {
                    return;
                }
            }

            // Apply the friction fix logic
            CancelSmallForcesAtLowSpeed();
        }

        /// <summary>
        /// Try to initialize components needed for the trailer friction fix
        /// </summary>
        private void TryInitializeComponents()
        {
            // Get the rigidbody on this trailer first
            trailerRigidbody = GetComponent<Rigidbody>();
            trailerId = gameObject.GetInstanceID();
            if (trailerRigidbody == null)
            {
                // If no rigidbody, we can't do anything
                isInitialized = false;
                return;
            }

            // If we have a rigidbody, initialization is complete
            isInitialized = true;
        }

        /// <summary>
        /// Applies counteracting force for tiny forces at low speeds
        /// </summary>
        private void CancelSmallForcesAtLowSpeed()
        {
            // Get current speed
            float currentSpeed = trailerRigidbody.velocity.magnitude;

            // Check if speed is below threshold
            if (currentSpeed < SpeedThreshold)
            {
                // Calculate the acceleration by dividing velocity by fixed time step
                Vector3 acceleration = trailerRigidbody.velocity / Time.fixedDeltaTime;
                
                // Calculate the force that would be applied (F = m * a)
                Vector3 force = trailerRigidbody.mass * acceleration;
                
                // Calculate magnitude of the force
                float forceMagnitude = force.magnitude;
                
                // Check if force is below threshold and non-zero
                if (forceMagnitude < ForceThreshold && forceMagnitude > 0f)
                {
                    // Apply counteracting force to cancel it out
                    Vector3 counteractingForce = -force;

                    // Add force in opposite direction
                    trailerRigidbody.AddForce(counteractingForce, ForceMode.Force);
                }
            }
        }

        // --- Event Handlers ---
        private void SubscribeToPauseEvents()
        {
            // When no pause monitor instance exists yet, no pause handlers are attached and
            // isPaused stays false, so only the time-scale check in FixedUpdate stops the fix
            // during a pause.
            if (PauseMonitor.Instance != null)
            {
                PauseMonitor.Instance.OnUnpause += HandleUnpause;
                PauseMonitor.Instance.OnPause += HandlePause;
                // Reads the current time scale so a pause already in effect counts before any
                // event arrives.
                isPaused = Mathf.Approximately(Time.timeScale, 0f); // Initial check
            }
        }

        private void UnsubscribeFromPauseEvents()
        {
            // If the monitor instance is gone by destroy time, the handlers are left attached to
            // it.
            if (PauseMonitor.Instance != null)
            {
                PauseMonitor.Instance.OnUnpause -= HandleUnpause;
                PauseMonitor.Instance.OnPause -= HandlePause;
            }
        }

        // --- Player Car Event Handlers ---
        private void SubscribeToPlayerCarEvents()
        {
            PlayerCarMonitor.OnPlayerEnteredCar += PlayerEnteredCar;
            PlayerCarMonitor.OnPlayerExitedCar += PlayerExitedCar;
            // Any current player car counts as driving, not only the vehicle towing this trailer;
            // the enter and exit handlers follow the same rule.
            isPlayerDriving = PlayerCarMonitor.CurrentPlayerCar != null; // Initial check
        }

        private void UnsubscribeFromPlayerCarEvents()
        {
            PlayerCarMonitor.OnPlayerEnteredCar -= PlayerEnteredCar;
            PlayerCarMonitor.OnPlayerExitedCar -= PlayerExitedCar;
        }

        /// <summary>
        /// Ignores which car was entered, so entering any car suspends the fix for every trailer.
        /// </summary>
        private void PlayerEnteredCar(carscript playerCar)
        {
            isPlayerDriving = true;
            if (ConfigManager.Settings.EnableInfoLogging)
            {
                DebugLogManager.WriteLog($"[TrailerFrictionFix] Player entered car for {gameObject.name}. IsPlayerDriving: {isPlayerDriving}", "Info");
            }
        }

        private void PlayerExitedCar()
        {
            isPlayerDriving = false;
            if (ConfigManager.Settings.EnableInfoLogging)
            {
                DebugLogManager.WriteLog($"[TrailerFrictionFix] Player exited car for {gameObject.name}. IsPlayerDriving: {isPlayerDriving}", "Info");
            }
        }

        private void HandleUnpause()
        {
            isPaused = false;
            // While driving, FixedUpdate returns before using the rigidbody and retries
            // initialization itself once driving ends, so the re-fetch can wait.
            if (isPlayerDriving)
            {
                if (ConfigManager.Settings.EnableVerboseLogging)
                {
                    DebugLogManager.WriteLog($"[TrailerFrictionFix] Unpaused but player is driving for {gameObject.name}. Skipping initialization.", "Verbose");
                }
                return;
            }
            // Re-fetches the rigidbody after a pause so FixedUpdate resumes with a current
            // reference.
            TryInitializeComponents();
        }

        private void HandlePause()
        {
            isPaused = true;
            // Reset velocity when pausing to prevent issues
            if (trailerRigidbody != null && ConfigManager.Settings.EnableTrailerFrictionFix && !isPlayerDriving && trailerRigidbody.velocity.magnitude < SpeedThreshold)
            {
                // Only a creep the fix itself would cancel (enabled, on foot, below the speed
                // gate) is cleared, so that trailer resumes from rest; other motion carries over.
                trailerRigidbody.velocity = Vector3.zero;
            }
        }
    }
}
