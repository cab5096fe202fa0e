/*
 * Holds a freshly loaded trailer motionless for a fixed number of physics steps, then hands it
 * back to normal physics and announces when it is done. Start ends at once when there is no
 * rigidbody or the pause setting is off, signalling and disabling itself. Otherwise FixedUpdate
 * runs three stages: a short delay, a frozen period with gravity off and all motion locked, and a
 * transition that scales velocities. Every finished trailer, whether or not it went through the
 * stages, is added to a shared set and reported through OnTrailerLoadStabilized, so other
 * components can either poll or listen.
 */
using System.Collections.Generic;
using UnityEngine;
using LongHaulOverhaul.GeneralManagers;
using LongHaulOverhaul.Config;

namespace LongHaulOverhaul.VehicleScripts
{
    [DisallowMultipleComponent]
    public class TrailerLoadFixer : MonoBehaviour
    {
        /// <summary>
        /// Static, so each subscriber hears about every trailer and has to filter by the GameObject
        /// passed in.
        /// </summary>
        public static event System.Action<GameObject> OnTrailerLoadStabilized;

        private Rigidbody rb;
        private int frameCounter = 0;
        private bool isPhysicsPaused = true;
        private bool isTransitioning = false;
        private int transitionFrameCounter = 0;
        private Vector3 initialVelocity;
        /// <summary>
        /// Shared by all instances; an entry lives until that trailer's component is destroyed.
        /// </summary>
        private static HashSet<GameObject> stabilizedTrailers = new HashSet<GameObject>();
        private bool isDelaying = true;

        /// <summary>
        /// Counted after the delay ends. The whole sequence takes 126 FixedUpdate steps: two of
        /// delay, 75 counted pause steps (the last of which unlocks and runs the first transition
        /// step), then 49 more transition steps. At a 0.02 s fixed step that is about 2.5 s.
        /// </summary>
        private const int physicsPauseFrames = 75;
        private const int transitionFrames = 50;
        /// <summary>
        /// Speed in m/s above which the final check reports a failure; exceeding it changes only
        /// the log message, not the outcome.
        /// </summary>
        private const float maxAllowedVelocity = 10.0f;
        /// <summary>
        /// The rigidbody is left as loaded for this many FixedUpdate steps before it is frozen.
        /// </summary>
        private const int initialDelayFrames = 2;

        private int initialDelayCounter = 0;

        void Start()
        {
            rb = GetComponent<Rigidbody>();
            // A trailer without a rigidbody is still signalled, so anything checking
            // AreAllTrailersStabilized for it is not held up.
            if (rb == null)
            {
                if (ConfigManager.Settings.EnableWarningLogging)
                {
                    DebugLogManager.WriteLog($"[TrailerLoadFixer] No Rigidbody found on trailer {gameObject.name}. Signaling stabilization and disabling script.", "Warning");
                }
                SignalStabilization();
                // Disabling stops FixedUpdate, which would otherwise dereference the missing
                // rigidbody once the delay ended.
                enabled = false;
                return;
            }
            // Only apply physics pause/unpause logic if enabled in settings
            if (!ConfigManager.Settings.PauseTrailerPhysicsOnLoad)
            {
                isPhysicsPaused = false;
                isDelaying = false;
                if (ConfigManager.Settings.EnableDebugLogging)
                {
                    DebugLogManager.WriteLog($"[TrailerLoadFixer] Trailer {gameObject.name} physics pause skipped (PauseTrailerPhysicsOnLoad is false).", "Debug");
                }
                // With the pause setting off, the trailer counts as stabilized immediately, inside
                // its first Start.
                SignalStabilization();
                enabled = false;
                return;
            }
            if (ConfigManager.Settings.EnableDebugLogging)
            {
                DebugLogManager.WriteLog($"[TrailerLoadFixer] Trailer {gameObject.name} starting with delay of {initialDelayFrames} FixedUpdate frames.", "Debug");
            }
        }

        void FixedUpdate()
        {
            if (isDelaying)
            {
                // The delay stage returns on every step, so the pause counter does not begin until
                // the freeze has been applied.
                initialDelayCounter++;
                if (initialDelayCounter >= initialDelayFrames)
                {
                    isDelaying = false;
                    rb.useGravity = false;
                    // Locks all positions and rotations and zeroes both velocities, so the trailer
                    // cannot drift or fall while gravity is off.
                    rb.constraints = RigidbodyConstraints.FreezeRotation | RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionY | RigidbodyConstraints.FreezePositionZ;
                    rb.velocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                    isPhysicsPaused = true;
                    if (ConfigManager.Settings.EnableDebugLogging)
                    {
                        DebugLogManager.WriteLog($"[TrailerLoadFixer] Trailer {gameObject.name} physics paused after {initialDelayFrames} FixedUpdate frames.", "Debug");
                    }
                }
                return;
            }
            if (isPhysicsPaused)
            {
                frameCounter++;
                if (frameCounter >= physicsPauseFrames)
                {
                    rb.useGravity = true;
                    rb.constraints = RigidbodyConstraints.None;
                    // The velocity at the moment of release becomes the target that the transition
                    // ramps towards.
                    initialVelocity = rb.velocity;
                    isPhysicsPaused = false;
                    isTransitioning = true;
                    if (ConfigManager.Settings.EnableDebugLogging)
                    {
                        DebugLogManager.WriteLog($"[TrailerLoadFixer] Trailer {gameObject.name} physics resumed after {frameCounter} frames. Starting velocity transition.", "Debug");
                    }
                }
            }
            // Not an else branch: the step that releases the constraints also runs the first
            // transition step.
            if (isTransitioning)
            {
                transitionFrameCounter++;
                float transitionProgress = (float)transitionFrameCounter / transitionFrames;
                // scale falls from 1 to 0, so the velocity set is initialVelocity × progress: 0.02
                // of it on step 1, half on step 25 and all of it on step 50. Angular velocity is
                // instead multiplied by progress on every step, so those reductions compound over
                // the steps.
                float scale = Mathf.Lerp(1f, 0f, transitionProgress);
                rb.velocity = initialVelocity * (1f - scale);
                rb.angularVelocity = rb.angularVelocity * (1f - scale);
                if (transitionFrameCounter >= transitionFrames)
                {
                    // The result only chooses which message is logged; the trailer is signalled
                    // and the component disabled either way.
                    bool stateValid = VerifyPhysicsState();
                    if (stateValid)
                    {
                        if (ConfigManager.Settings.EnableDebugLogging)
                        {
                            DebugLogManager.WriteLog($"[TrailerLoadFixer] Trailer {gameObject.name} physics transition complete and verified.", "Debug");
                        }
                    }
                    else
                    {
                        if (ConfigManager.Settings.EnableWarningLogging)
                        {
                            DebugLogManager.WriteLog($"[TrailerLoadFixer] Trailer {gameObject.name} physics state verification failed. Forcing stabilization.", "Warning");
                        }
                    }
                    SignalStabilization();
                    enabled = false;
                }
            }
        }

        bool VerifyPhysicsState()
        {
            // Runs every check rather than stopping at the first failure, so each problem gets its
            // own warning.
            bool stateValid = true;
            if (!rb.useGravity)
            {
                if (ConfigManager.Settings.EnableWarningLogging)
                {
                    DebugLogManager.WriteLog($"[TrailerLoadFixer] Trailer {gameObject.name} has gravity disabled after transition.", "Warning");
                }
                stateValid = false;
            }
            if (rb.constraints != RigidbodyConstraints.None)
            {
                if (ConfigManager.Settings.EnableWarningLogging)
                {
                    DebugLogManager.WriteLog($"[TrailerLoadFixer] Trailer {gameObject.name} has physics constraints after transition.", "Warning");
                }
                stateValid = false;
            }
            if (rb.velocity.magnitude > maxAllowedVelocity)
            {
                if (ConfigManager.Settings.EnableWarningLogging)
                {
                    DebugLogManager.WriteLog($"[TrailerLoadFixer] Trailer {gameObject.name} has excessive velocity ({rb.velocity.magnitude:F2} m/s) after transition.", "Warning");
                }
                stateValid = false;
            }
            return stateValid;
        }

        void SignalStabilization()
        {
            // A repeat Add leaves a single entry, but the event is raised again on every call.
            stabilizedTrailers.Add(gameObject);
            OnTrailerLoadStabilized?.Invoke(gameObject);
            if (ConfigManager.Settings.EnableDebugLogging)
            {
                DebugLogManager.WriteLog($"[TrailerLoadFixer] Trailer {gameObject.name} load stabilization complete.", "Debug");
            }
        }

        void OnDestroy()
        {
            // Keeps the shared set from holding destroyed objects; a later query for this trailer
            // then returns false.
            stabilizedTrailers.Remove(gameObject);
        }

        /// <summary>
        /// Returns true for an empty list. A trailer that has no TrailerLoadFixer, or whose fixer
        /// has not finished, counts as not stabilized.
        /// </summary>
        public static bool AreAllTrailersStabilized(List<GameObject> trailers)
        {
            foreach (var trailer in trailers)
            {
                if (!stabilizedTrailers.Contains(trailer))
                    return false;
            }
            return true;
        }
    }
}
