/*
 * Steadies one towed trailer from Unity's physics step while the player drives the vehicle pulling
 * it. On start, and again whenever the Rigidbody is missing, the component finds its own Rigidbody
 * and real wheels. It then finds its chain and tow car in TrailerListDataStore.OrderedTrailerList
 * by instance ID and notes whether it is the chain's last entry. Each step either damps the
 * trailer's sideways velocity or skips it, then, on the last trailer only, pulls trailer and tow
 * car apart and adds a steering torque. Pause and player-car events flip shared flags and reset
 * the force smoothing and ramp.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using LongHaulOverhaul.Config;
using LongHaulOverhaul.GeneralManagers;
using LongHaulOverhaul.Utility;
using LongHaulOverhaul.GeneralMonitors;

namespace LongHaulOverhaul.VehicleScripts
{
    public class SwayReduction : MonoBehaviour
    {
        private Rigidbody trailerRigidbody;
        private Transform trailerTransform;
        /// <summary>
        /// Chosen from the OrderedTrailerList entry whose ID list holds this trailer, and compared
        /// by reference with the player's current car to decide isPlayerDriving.
        /// </summary>
        private carscript towCarScript;
        private Transform towCarTransform;
        private Rigidbody towCarRigidbody;
        private WheelCollider[] vehicleWheels;
        /// <summary>
        /// Indices into vehicleWheels of wheels that count for grounding: not a keep-awake wheel
        /// and having an attached Rigidbody.
        /// </summary>
        private int[] realWheelIndices;
        /// <summary>
        /// Loop bound for realWheelIndices; CacheRealWheels sets it to the number of indices it
        /// stores.
        /// </summary>
        private int realWheelCount;
        private bool isInitialized = false;
        private bool isLastTrailer = false;
        private bool isPlayerDriving = false;
        private bool isPaused = false; // Pause state
        /// <summary>
        /// Exponential moving average of the axial force in newtons; pause and unpause reset it to
        /// zero so forces build up again from nothing.
        /// </summary>
        private float smoothedAxialForce = 0f;
        /// <summary>
        /// Recomputed every step from Time.fixedDeltaTime and smoothingTime.
        /// </summary>
        private float emaAlpha;
        /// <summary>
        /// Seconds of axial-force application since the last pause or unpause, giving a 0 to 1
        /// scale over ForceRampDuration.
        /// </summary>
        private float forceRampTime = 0f;

        // Constants for physics behavior
        private const float ForceRampDuration = 1f;
        /// <summary>
        /// Upper bound in newtons on the speed-based axial force, applied before ramping and
        /// smoothing.
        /// </summary>
        private const float MaxAxialForce = 400000f;
        /// <summary>
        /// 50 m/s is 180 km/h; any step above this only clamps the trailer's speed and skips all
        /// other correction.
        /// </summary>
        private const float MaxSafeVelocity = 50f;
        /// <summary>
        /// Wheel colliders whose object name contains this text are left out of the grounded-wheel
        /// count.
        /// </summary>
        private readonly static string FakeWheelName = "PlusWheelToKeepAwake";
        /// <summary>
        /// Rebuilt by CacheTrailerTransforms with the chain's transforms in chain order; its count
        /// appears in the unpause log.
        /// </summary>
        private List<Transform> trailerTransforms = new List<Transform>();

        // Configurable settings
        private float AxialBaseForceMultiplier => ConfigManager.Settings.AxialBaseForceMultiplier * 1000f;
        private float AxialSpeedMultiplierHigh => ConfigManager.Settings.AxialSpeedMultiplierHigh;

        // Debug lines
        private LineRenderer velocityCorrectionLine;
        /// <summary>
        /// Created at Start when the trailer is the last one there, otherwise by ApplyAxialForces
        /// the first time it draws into these two lines.
        /// </summary>
        private LineRenderer axialForceLine;
        private LineRenderer forwardForceLine;

        /// <summary>
        /// Smoothing time constant in seconds: with a 0.02 s fixed step, emaAlpha = 1 − e^(−0.04) ≈
        /// 0.039 per step.
        /// </summary>
        private float smoothingTime = 0.5f;

        private void Start()
        {
            // The tow car must be found before SubscribeToPlayerCarEvents compares it with the
            // player's current car, and the last-trailer check decides which debug lines exist.
            TryInitializeComponents();
            CacheTrailerTransforms();
            CheckIfLastTrailer();

            velocityCorrectionLine = CreateLineRenderer(gameObject, Color.green, "VelocityCorrectionLine");
            if (isLastTrailer)
            {
                axialForceLine = CreateLineRenderer(gameObject, Color.red, "AxialForceLine");
                forwardForceLine = CreateLineRenderer(gameObject, Color.blue, "ForwardForceLine");
            }

            SubscribeToPauseMonitor();
            SubscribeToPlayerCarEvents();

            // When the Rigidbody is missing here, FixedUpdate keeps retrying setup until it
            // appears.
            isInitialized = trailerRigidbody != null && trailerTransform != null;
        }

        /// <summary>
        /// PlayerCarMonitor events are static, so handlers left subscribed would keep running for
        /// this destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            UnsubscribeFromPauseMonitor();
            UnsubscribeFromPlayerCarEvents();
        }

        /// <summary>
        /// Checks run in order: pause, setup, feature switch and driver, speed cap, grounding.
        /// Axial forces on the last trailer run even when no real wheel is grounded.
        /// </summary>
        private void FixedUpdate()
        {
            if (isPaused)
            {
                if (ConfigManager.Settings.EnableVerboseLogging)
                {
                    DebugLogManager.WriteLog($"[SwayReduction] Game is paused for {gameObject.name}. Skipping sway reduction.", "Verbose");
                }
                return;
            }

            // On this retry path the step always returns, even if setup now succeeds, so
            // correction starts on the next step.
            if (!isInitialized || trailerRigidbody == null || trailerTransform == null)
            {
                TryInitializeComponents();
                CacheTrailerTransforms();
                CheckIfLastTrailer();
                isInitialized = trailerRigidbody != null && trailerTransform != null;
                // The tow car may only now be known, so a player already sitting in it counts as
                // driving.
                if (isInitialized)
                {
                    PlayerEnteredCar(PlayerCarMonitor.CurrentPlayerCar);
                }
                if (!isInitialized && ConfigManager.Settings.EnableVerboseLogging)
                {
                    DebugLogManager.WriteLog($"[SwayReduction] {gameObject.name}: Still waiting for Rigidbody or transform. Retrying initialization.", "Verbose");
                }
                return;
            }

            if (!ConfigManager.Settings.EnableSwayReduction || !isPlayerDriving)
            {
                if (ConfigManager.Settings.EnableVerboseLogging && !isPlayerDriving)
                {
                    DebugLogManager.WriteLog($"[SwayReduction] Player not driving tow car for {gameObject.name}. Skipping sway reduction.", "Verbose");
                }
                return;
            }

            // Clamping keeps the direction and cuts the length to 50 m/s; e.g. 60 m/s becomes 50
            // m/s with no other change that step.
            if (trailerRigidbody.velocity.magnitude > MaxSafeVelocity)
            {
                if (ConfigManager.Settings.EnableVerboseLogging)
                {
                    DebugLogManager.WriteLog($"[SwayReduction] {gameObject.name}: Excessive velocity ({trailerRigidbody.velocity.magnitude:F2} m/s). Clamping velocity.", "Verbose");
                }
                trailerRigidbody.velocity = Vector3.ClampMagnitude(trailerRigidbody.velocity, MaxSafeVelocity);
                return;
            }

            // Sideways damping needs at least one real wheel on the ground; a trailer in the air
            // keeps its velocity.
            int groundedWheelCount = CountGroundedRealWheels();
            if (groundedWheelCount == 0)
            {
                if (ConfigManager.Settings.EnableVerboseLogging)
                {
                    DebugLogManager.WriteLog($"[SwayReduction] No real wheels grounded for {gameObject.name}. Skipping sideways velocity reduction.", "Verbose");
                }
            }
            else
            {
                ReduceSidewaysVelocity();
            }

            if (isLastTrailer)
            {
                ApplyAxialForces();
            }
        }

        /// <summary>
        /// Reads the Rigidbody, the wheels and the tow car. OrderedTrailerList values pair a
        /// carscript with the instance IDs of its trailers. When no entry holds this trailer, the
        /// tow car fields keep whatever they held before.
        /// </summary>
        private void TryInitializeComponents()
        {
            trailerRigidbody = GetComponent<Rigidbody>();
            trailerTransform = trailerRigidbody != null ? trailerRigidbody.transform : null;

            if (trailerRigidbody == null || trailerTransform == null)
            {
                if (ConfigManager.Settings.EnableVerboseLogging)
                {
                    DebugLogManager.WriteLog($"[SwayReduction] Rigidbody or transform not found on {gameObject.name}. Will retry.", "Verbose");
                }
                return;
            }

            // Unity's parameterless GetComponentsInChildren skips inactive child objects, so
            // disabled wheels are not cached.
            vehicleWheels = GetComponentsInChildren<WheelCollider>();
            CacheRealWheels();

            utanfutoscript trailerScript = GetComponent<utanfutoscript>();
            if (trailerScript != null)
            {
                int trailerId = trailerScript.gameObject.GetInstanceID();
                foreach (var item in TrailerListDataStore.OrderedTrailerList)
                {
                    if (item.Value.Item2.Contains(trailerId))
                    {
                        towCarScript = item.Value.Item1;
                        towCarTransform = towCarScript?.transform;
                        towCarRigidbody = towCarScript?.GetComponent<Rigidbody>();
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Builds realWheelIndices by walking all wheel colliders and keeping those that are
        /// non-null, not named as keep-awake wheels and attached to a Rigidbody.
        /// </summary>
        private void CacheRealWheels()
        {
            if (vehicleWheels == null || vehicleWheels.Length == 0)
            {
                if (ConfigManager.Settings.EnableDebugLogging)
                {
                    DebugLogManager.WriteLog($"[SwayReduction] No wheels found on {gameObject.name}.", "Debug");
                }
                realWheelCount = 0;
                return;
            }

            realWheelCount = 0;
            List<int> realWheelIndicesList = new List<int>();
            for (int i = 0; i < vehicleWheels.Length; i++)
            {
                if (vehicleWheels[i] != null && !vehicleWheels[i].gameObject.name.Contains(FakeWheelName))
                {
                    // A wheel with no attached Rigidbody is logged and left out, so it never
                    // counts as grounded.
                    if (vehicleWheels[i].attachedRigidbody == null)
                    {
                        if (ConfigManager.Settings.EnableWarningLogging)
                        {
                            DebugLogManager.WriteLog($"[SwayReduction] WheelCollider {vehicleWheels[i].gameObject.name} on {gameObject.name} has no attached Rigidbody.", "Warning");
                        }
                        continue;
                    }
                    realWheelIndicesList.Add(i);
                    realWheelCount++;
                }
            }
            realWheelIndices = realWheelIndicesList.ToArray();
        }

        /// <summary>
        /// Counts cached real wheels whose collider reports isGrounded; returns 0 when nothing is
        /// cached, which makes FixedUpdate skip sideways damping.
        /// </summary>
        private int CountGroundedRealWheels()
        {
            if (vehicleWheels == null || realWheelIndices == null || realWheelIndices.Length == 0)
            {
                if (ConfigManager.Settings.EnableVerboseLogging)
                {
                    DebugLogManager.WriteLog($"[SwayReduction] Wheels or indices null in CountGroundedRealWheels for {gameObject.name}. Returning 0.", "Verbose");
                }
                return 0;
            }

            int groundedCount = 0;
            for (int i = 0; i < realWheelCount; i++)
            {
                int idx = realWheelIndices[i];
                // Bounds and null checks guard against wheel colliders removed after caching.
                if (idx >= 0 && idx < vehicleWheels.Length && vehicleWheels[idx] != null && vehicleWheels[idx].isGrounded)
                {
                    groundedCount++;
                }
            }
            return groundedCount;
        }

        /// <summary>
        /// Collects the transforms of every trailer in this trailer's chain, looked up by ID in
        /// GlobalTrailerList. IDs missing there or with null data are logged and skipped, so the
        /// list can be shorter than the chain.
        /// </summary>
        private void CacheTrailerTransforms()
        {
            utanfutoscript trailerScript = GetComponent<utanfutoscript>();
            if (trailerScript == null)
            {
                if (ConfigManager.Settings.EnableVerboseLogging)
                {
                    DebugLogManager.WriteLog($"[SwayReduction] No utanfutoscript found on {gameObject.name}. Skipping trailer transform caching.", "Verbose");
                }
                return;
            }

            int trailerId = trailerScript.gameObject.GetInstanceID();
            trailerTransforms.Clear();

            foreach (var item in TrailerListDataStore.OrderedTrailerList)
            {
                List<int> trailerChain = item.Value.Item2;
                if (trailerChain.Contains(trailerId))
                {
                    foreach (int t in trailerChain)
                    {
                        if (TrailerListDataStore.GlobalTrailerList.TryGetValue(t, out var trailerData) && trailerData.Item1 != null && trailerData.Item1.transform != null)
                        {
                            trailerTransforms.Add(trailerData.Item1.transform);
                        }
                        else if (ConfigManager.Settings.EnableWarningLogging)
                        {
                            DebugLogManager.WriteLog($"[SwayReduction] Invalid or null trailer (ID: {t}) in chain for {gameObject.name}. Skipping.", "Warning");
                        }
                    }
                    // A trailer is taken to belong to the first chain that holds its ID.
                    break;
                }
            }
        }

        /// <summary>
        /// Sets isLastTrailer when this trailer's ID is the final element of its chain's ID list; a
        /// trailer in no chain, or with no utanfutoscript, counts as not last.
        /// </summary>
        private void CheckIfLastTrailer()
        {
            utanfutoscript trailerScript = GetComponent<utanfutoscript>();
            if (trailerScript == null)
            {
                if (ConfigManager.Settings.EnableVerboseLogging)
                {
                    DebugLogManager.WriteLog($"[SwayReduction] No utanfutoscript found on {gameObject.name}. Cannot determine if last trailer.", "Verbose");
                }
                isLastTrailer = false;
                return;
            }

            int trailerId = trailerScript.gameObject.GetInstanceID();
            isLastTrailer = false;

            foreach (var item in TrailerListDataStore.OrderedTrailerList)
            {
                List<int> trailerChain = item.Value.Item2;
                if (trailerChain.Contains(trailerId))
                {
                    isLastTrailer = trailerId == trailerChain[trailerChain.Count - 1];
                    break;
                }
            }

            if (ConfigManager.Settings.EnableVerboseLogging)
            {
                DebugLogManager.WriteLog($"[SwayReduction] Trailer ID: {trailerId}, IsLastTrailer: {isLastTrailer}", "Verbose");
            }
        }

        /// <summary>
        /// Scales the sideways part of the horizontal velocity by 1 − (angle/90)². E.g. forward 10
        /// m/s and sideways 1 m/s give about 5.7°, a factor near 0.004, and sideways 0.996 m/s. A
        /// 45° slide keeps 75% of its sideways speed. Vertical velocity and the forward part stay
        /// as they were.
        /// </summary>
        private void ReduceSidewaysVelocity()
        {
            Vector3 velocity = trailerRigidbody.velocity;
            if (velocity.magnitude <= 0f) return;

            // Vertical speed is left out, so climbing, falling or bouncing does not count as sway.
            Vector3 horizontalVelocity = new Vector3(velocity.x, 0f, velocity.z);
            Vector3 forwardHorizontal = new Vector3(trailerTransform.forward.x, 0f, trailerTransform.forward.z).normalized;
            float forwardComponent = Vector3.Dot(horizontalVelocity, forwardHorizontal);

            // Only forward motion is corrected; reversing or standing trailers keep their
            // velocity.
            if (forwardComponent <= 0f)
            {
                if (ConfigManager.Settings.EnableVerboseLogging)
                {
                    DebugLogManager.WriteLog($"[SwayReduction] {gameObject.name}: Reversing or stopped (dot: {forwardComponent:F2}). No correction.", "Verbose");
                }
                return;
            }

            Vector3 sidewaysComponent = horizontalVelocity - Vector3.Project(horizontalVelocity, forwardHorizontal);
            if (sidewaysComponent.magnitude < 0.01f)
            {
                if (ConfigManager.Settings.EnableVerboseLogging)
                {
                    DebugLogManager.WriteLog($"[SwayReduction] {gameObject.name}: Sideways velocity too small ({sidewaysComponent.magnitude:F2}). No correction.", "Verbose");
                }
                return;
            }

            // Because forward motion is positive here, the angle stays below 90°, so the
            // correction factor stays below 1 and never removes all sideways speed.
            float angle = Vector3.Angle(horizontalVelocity, forwardHorizontal);
            if (angle < 1f)
            {
                if (ConfigManager.Settings.EnableVerboseLogging)
                {
                    DebugLogManager.WriteLog($"[SwayReduction] {gameObject.name}: Angle too small ({angle:F2}°). No correction.", "Verbose");
                }
                return;
            }

            float normalizedAngle = Mathf.Clamp01(angle / 90f);
            float correctionFactor = normalizedAngle * normalizedAngle;

            // E.g. at 30° the normalized angle is 0.333, the factor 0.111, and 88.9% of the
            // sideways speed remains.
            Vector3 correctedSidewaysComponent = sidewaysComponent * (1f - correctionFactor);
            Vector3 correctedHorizontalVelocity = Vector3.Project(horizontalVelocity, forwardHorizontal) + correctedSidewaysComponent;

            Vector3 newVelocity = new Vector3(correctedHorizontalVelocity.x, velocity.y, correctedHorizontalVelocity.z);
            trailerRigidbody.velocity = newVelocity;

            // The green line shows the velocity change made this step, not the velocity itself.
            if (ConfigManager.Settings.ShowSwayReductionDebugLines)
            {
                Vector3 velocityCorrection = newVelocity - velocity;
                DrawVelocityLine(velocityCorrectionLine, trailerRigidbody.position, velocityCorrection);
            }

            if (ConfigManager.Settings.EnableVerboseLogging)
            {
                DebugLogManager.WriteLog($"[SwayReduction] {gameObject.name}: Angle: {angle:F2}°, Reduction: {correctionFactor:F2}, " +
                    $"Sideways: {sidewaysComponent.magnitude:F2}, Original: {velocity}, Corrected: {newVelocity}", "Verbose");
            }
        }

        /// <summary>
        /// Pushes the last trailer backward and the tow car forward with the same smoothed force,
        /// then twists the tow car in proportion to its steering. E.g. at 25 m/s (90 km/h), with
        /// AxialSpeedMultiplierHigh 1 and base 50000 N, the target is 45000 N. Ramp and smoothing
        /// reduce the force actually applied.
        /// </summary>
        private void ApplyAxialForces()
        {
            if (towCarRigidbody == null || towCarTransform == null || trailerRigidbody == null || trailerTransform == null)
            {
                if (ConfigManager.Settings.EnableVerboseLogging)
                {
                    DebugLogManager.WriteLog($"[SwayReduction] {gameObject.name}: Missing tow car or trailer components. Skipping axial forces.", "Verbose");
                }
                return;
            }

            Vector3 trailerPosition = trailerRigidbody.position;
            Vector3 velocity = trailerRigidbody.velocity;
            float forwardVelocity = Vector3.Dot(velocity, trailerTransform.forward);

            // Forward speed is measured along the trailer's own forward axis, so reversing or
            // standing still applies no force and does not advance the ramp.
            if (forwardVelocity <= 0f)
            {
                if (ConfigManager.Settings.EnableVerboseLogging)
                {
                    DebugLogManager.WriteLog($"[SwayReduction] {gameObject.name}: Reversing or stopped (dot: {forwardVelocity:F2}). Skipping axial forces.", "Verbose");
                }
                return;
            }

            float speedKmH = velocity.magnitude * 3.6f;
            float speedMultiplier = (speedKmH / 100f) * AxialSpeedMultiplierHigh;

            float axialForceMagnitude = AxialBaseForceMultiplier * speedMultiplier;
            float rawAxialForce = axialForceMagnitude;
            axialForceMagnitude = Mathf.Clamp(axialForceMagnitude, 0f, MaxAxialForce);

            // The scale is read before forceRampTime grows, so the first step after a reset
            // applies zero force; with a 0.02 s step it reaches full scale after 50 steps.
            float forceScale = Mathf.Clamp01(forceRampTime / ForceRampDuration);
            axialForceMagnitude *= forceScale;

            forceRampTime += Time.fixedDeltaTime;

            if (rawAxialForce > MaxAxialForce && ConfigManager.Settings.EnableVerboseLogging)
            {
                DebugLogManager.WriteLog($"[SwayReduction] {gameObject.name}: Axial force clamped from {rawAxialForce:F2} N to {MaxAxialForce:F2} N.", "Verbose");
            }

            // Calculate emaAlpha based on time delta and smoothing time
            emaAlpha = 1f - Mathf.Exp(-Time.fixedDeltaTime / smoothingTime);

            // Smooth the axial force over time
            smoothedAxialForce = Mathf.Lerp(smoothedAxialForce, axialForceMagnitude, emaAlpha);

            // The trailer force points along the trailer's backward axis, turned by 2° about its
            // right axis so it leaves the trailer's horizontal plane.
            Vector3 baseForceDirection = -trailerTransform.forward;
            Vector3 axialForceVectorLast = Quaternion.AngleAxis(-2f, trailerTransform.right) * baseForceDirection * smoothedAxialForce;
            trailerRigidbody.AddForce(axialForceVectorLast, ForceMode.Force);

            // The tow car gets the same magnitude along its forward axis, turned by 2° the other
            // way about its own right axis, so the two forces pull the coupling apart.
            Vector3 baseForceDirectionTowCar = towCarTransform.forward;
            Vector3 axialForceVectorTowCar = Quaternion.AngleAxis(2f, towCarTransform.right) * baseForceDirectionTowCar * smoothedAxialForce;
            towCarRigidbody.AddForce(axialForceVectorTowCar, ForceMode.Force);

            // Torque about the tow car's up axis grows with steer and smoothed force. E.g. 45000
            // N, steer 10 and a multiplier of 1 give 45000 × 10 × 0.001 = 450.
            float steerAngle = towCarScript.steer;
            float torqueMagnitude = smoothedAxialForce * steerAngle * (ConfigManager.Settings.TorqueCompensationMultiplier / 1000f);
            Vector3 torque = towCarTransform.up * torqueMagnitude;
            towCarRigidbody.AddTorque(torque, ForceMode.Force);

            // Force lines are scaled against the base force so their lengths stay comparable
            // between settings.
            if (ConfigManager.Settings.ShowSwayReductionDebugLines)
            {
                // A trailer that became the last one after Start has no force lines yet.
                if (axialForceLine == null)
                {
                    axialForceLine = CreateLineRenderer(gameObject, Color.red, "AxialForceLine");
                    forwardForceLine = CreateLineRenderer(gameObject, Color.blue, "ForwardForceLine");
                }
                DrawForceLine(axialForceLine, trailerPosition, axialForceVectorLast, AxialBaseForceMultiplier);
                DrawForceLine(forwardForceLine, towCarRigidbody.position, axialForceVectorTowCar, AxialBaseForceMultiplier);
            }

            if (ConfigManager.Settings.EnableVerboseLogging)
            {
                DebugLogManager.WriteLog($"[SwayReduction] {gameObject.name}: Speed: {speedKmH:F2} km/h, Axial Force: {smoothedAxialForce:F2} N, Force Scale: {forceScale:F2}, " +
                    $"Last Trailer Force: {axialForceVectorLast}, Tow Car Force: {axialForceVectorTowCar}, SteerAngle: {steerAngle:F2}°, Torque: {torque}, " +
                    $"TorqueCompensationMultiplier: {ConfigManager.Settings.TorqueCompensationMultiplier / 100f:F4}", "Verbose");
            }
        }

        /// <summary>
        /// Makes a child object with a two-point line of fixed width and one colour; each call
        /// creates a new Material.
        /// </summary>
        private LineRenderer CreateLineRenderer(GameObject parent, Color color, string name)
        {
            GameObject lineObject = new GameObject(name);
            lineObject.transform.SetParent(parent.transform);
            LineRenderer line = lineObject.AddComponent<LineRenderer>();
            line.material = new Material(Shader.Find("Sprites/Default"));
            line.startColor = color;
            line.endColor = color;
            line.startWidth = 0.05f;
            line.endWidth = 0.05f;
            line.positionCount = 2;
            return line;
        }

        /// <summary>
        /// Draws the vector at ten times its length: a 0.3 m/s correction becomes a 3 m line.
        /// </summary>
        private void DrawVelocityLine(LineRenderer line, Vector3 start, Vector3 vector)
        {
            float visualMultiplier = 10f;
            Vector3 end = start + vector.normalized * (vector.magnitude * visualMultiplier);
            line.SetPosition(0, start);
            line.SetPosition(1, end);
        }

        /// <summary>
        /// Length equals the force divided by a fifth of the base: a force equal to the base draws
        /// 5 m.
        /// </summary>
        private void DrawForceLine(LineRenderer line, Vector3 start, Vector3 forceVector, float baseMultiplier)
        {
            float visualMultiplier = forceVector.magnitude / (baseMultiplier * 0.2f);
            Vector3 end = start + forceVector.normalized * visualMultiplier;
            line.SetPosition(0, start);
            line.SetPosition(1, end);
        }

        /// <summary>
        /// When PauseMonitor.Instance is null at Start, the component never subscribes, so isPaused
        /// stays false.
        /// </summary>
        private void SubscribeToPauseMonitor()
        {
            if (PauseMonitor.Instance != null)
            {
                PauseMonitor.Instance.OnUnpause += HandleUnpause;
                PauseMonitor.Instance.OnPause += HandlePause;
            }
        }

        private void UnsubscribeFromPauseMonitor()
        {
            if (PauseMonitor.Instance != null)
            {
                PauseMonitor.Instance.OnUnpause -= HandleUnpause;
                PauseMonitor.Instance.OnPause -= HandlePause;
            }
        }

        /// <summary>
        /// Subscribes to the static car events and also checks the player's current car, because
        /// the player may already be inside the tow car when the trailer starts.
        /// </summary>
        private void SubscribeToPlayerCarEvents()
        {
            PlayerCarMonitor.OnPlayerEnteredCar += PlayerEnteredCar;
            PlayerCarMonitor.OnPlayerExitedCar += PlayerExitedCar;

            carscript currentCar = PlayerCarMonitor.CurrentPlayerCar;
            if (currentCar != null && currentCar == towCarScript)
            {
                isPlayerDriving = true;
                if (ConfigManager.Settings.EnableInfoLogging)
                {
                    DebugLogManager.WriteLog($"[SwayReduction] Initial state: Player is driving tow car for {gameObject.name}.", "Info");
                }
            }
        }

        private void UnsubscribeFromPlayerCarEvents()
        {
            PlayerCarMonitor.OnPlayerEnteredCar -= PlayerEnteredCar;
            PlayerCarMonitor.OnPlayerExitedCar -= PlayerExitedCar;
        }

        /// <summary>
        /// Only entering this trailer's own tow car sets the flag; entering any other car leaves it
        /// unchanged.
        /// </summary>
        private void PlayerEnteredCar(carscript playerCar)
        {
            if (playerCar != null && playerCar == towCarScript)
            {
                isPlayerDriving = true;
                if (ConfigManager.Settings.EnableInfoLogging)
                {
                    DebugLogManager.WriteLog($"[SwayReduction] Player entered tow car for {gameObject.name}.", "Info");
                }
            }
        }

        /// <summary>
        /// Clears the flag on any exit event, whichever car the player leaves.
        /// </summary>
        private void PlayerExitedCar()
        {
            if (isPlayerDriving)
            {
                isPlayerDriving = false;
                if (ConfigManager.Settings.EnableInfoLogging)
                {
                    DebugLogManager.WriteLog($"[SwayReduction] Player exited tow car for {gameObject.name}.", "Info");
                }
            }
        }

        /// <summary>
        /// An inactive trailer stays paused until an unpause event reaches it while it is active.
        /// </summary>
        private void HandleUnpause()
        {
            if (!gameObject.activeInHierarchy)
            {
                if (ConfigManager.Settings.EnableVerboseLogging)
                {
                    DebugLogManager.WriteLog($"[SwayReduction] {gameObject.name}: Inactive during unpause. Waiting for activation.", "Verbose");
                }
                return;
            }

            isPaused = false;
            // Resetting the smoothing and ramp makes forces after a pause build up again from
            // zero, with no jump to the old value.
            smoothedAxialForce = 0f;
            forceRampTime = 0f;
            // Setup runs again because the trailer chain or tow car may have changed while the
            // game was paused.
            TryInitializeComponents();
            CacheTrailerTransforms();
            CheckIfLastTrailer();

            if (ConfigManager.Settings.EnableVerboseLogging)
            {
                DebugLogManager.WriteLog($"[SwayReduction] {gameObject.name}: Game unpaused. Components refreshed. Initialized: {isInitialized}, Trailer count: {trailerTransforms.Count}", "Verbose");
            }
        }

        /// <summary>
        /// Sets the pause flag, stops the trailer's linear and angular motion at once and clears
        /// the axial force state so nothing carries over.
        /// </summary>
        private void HandlePause()
        {
            isPaused = true;
            if (trailerRigidbody != null)
            {
                trailerRigidbody.velocity = Vector3.zero;
                trailerRigidbody.angularVelocity = Vector3.zero;
            }
            smoothedAxialForce = 0f;
            forceRampTime = 0f;
            if (ConfigManager.Settings.EnableVerboseLogging)
            {
                DebugLogManager.WriteLog($"[SwayReduction] {gameObject.name}: Game paused. Trailer physics halted.", "Verbose");
            }
        }
    }
}
