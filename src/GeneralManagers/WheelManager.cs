/*
 * Drives trailer wheel visuals in one of two modes chosen by the WheelGraphicsLevel setting. In
 * "Overhauled" mode each wheel transform gets a small rigidbody tied to its trailer's rigidbody by
 * a ConfigurableJoint that can only spin, and every physics step the joint's connected anchor is
 * eased toward the WheelCollider's ground contact while the wheel is spun at its trailer's average
 * RPM. In any other mode wheel heights are set directly from ground hits instead, once after
 * startup and again whenever a wheel's radius changes. In both modes, trailers beyond 50 m are
 * marked for graphics culling every 5 s, and size updates on all trailers are culled while the
 * player sits in a car. Awake caches wheels and subscribes to events, the settings handler builds
 * or removes the joints, and FixedUpdate does the per-step work.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LongHaulOverhaul.Config;
using LongHaulOverhaul.GeneralMonitors;
using LongHaulOverhaul.GripPickup;
using LongHaulOverhaul.Patches;
using LongHaulOverhaul.Utility;
using UnityEngine;

namespace LongHaulOverhaul.GeneralManagers
{
    /// <summary>
    /// Every timer here advances by Time.fixedDeltaTime inside FixedUpdate, so intervals count
    /// physics time rather than rendered frames.
    /// </summary>
    public class WheelManager : MonoBehaviour
    {
        /// <summary>
        /// Mirrors whether WheelGraphicsLevel equals "Overhauled"; it is refreshed only through
        /// UpdateGraphicsLevelState, and every joint-related path checks it first.
        /// </summary>
        private bool isOverhauledGraphicsEnabled = false;
        /// <summary>
        /// Wraps from 0 to 99, and verbose anchor logs in FixedUpdate fire only when it is 0, which
        /// at a 0.02 s fixed step is once every 2 s.
        /// </summary>
        private int fixedUpdateCounter = 0; // Counter for FixedUpdate debug logging
        private const int LOG_INTERVAL = 100; // Log every 100 FixedUpdate calls

        // Per-trailer wheel and batch data
        private Dictionary<int, List<WheelData>> trailerWheelData = new Dictionary<int, List<WheelData>>();
        /// <summary>
        /// Keyed by wheel transform and measured in the wheel's direct parent space; filled in
        /// Awake, overwritten by AddTrailerWheels, and read as the base position whenever heights
        /// are recomputed, so x and z always return to their captured values.
        /// </summary>
        private Dictionary<Transform, Vector3> initialLocalPositions = new Dictionary<Transform, Vector3>(); // Stores initial local positions relative to parent transform
        /// <summary>
        /// Shares its keys with trailerWheelData: both are created and cleared together, and
        /// FixedUpdate indexes this dictionary with every key of the other, so adding a key to one
        /// without the other would throw KeyNotFoundException.
        /// </summary>
        private Dictionary<int, TrailerBatchData> trailerBatchData = new Dictionary<int, TrailerBatchData>(); // Per-trailer batch data
        /// <summary>
        /// Filled once in Awake, so InitializeWheelData and the vanilla-mode height adjustments see
        /// only wheels present at that moment; trailers that appear later reach the manager through
        /// OnNewTrailerAdded instead.
        /// </summary>
        private wheelgraphicsscript[] allWheelGraphics; // Cached wheelgraphicsscript components for adjusting wheels
        /// <summary>
        /// Advances and resets every 10 s in both modes, but triggers a height check only in
        /// non-overhauled mode.
        /// </summary>
        private float wheelSizeCheckTimer = 0f; // Timer for periodic wheel size checks
        private const float WHEEL_SIZE_CHECK_INTERVAL = 10f; // Check wheel size every 10 seconds
        /// <summary>
        /// Compared against the current radius with a 0.001 tolerance; a wheel missing from this
        /// map counts as unchanged until something records its radius.
        /// </summary>
        private Dictionary<Transform, float> lastKnownWheelRadii = new Dictionary<Transform, float>(); // Last known wheel radii for change detection

        // Initial physics settle frames
        private int initialPhysicsSettleFrames = 200;

        /// <summary>
        /// Counts fixed steps up to initialPhysicsSettleFrames (200, about 4 s at a 0.02 s step),
        /// and stops counting once hasAdjustedInitialHeight is set.
        /// </summary>
        private int framesSinceStart = 0; // Track frames since start for delayed height adjustments
        private bool hasAdjustedInitialHeight = false; // Track if initial height adjustment has been done

        // Culling variables
        private float cullingCheckTimer = 0f;
        /// <summary>
        /// Every 5 s of fixed time, UpdateWheelCulling compares each trailer's root position with
        /// the player's position against the 50 m limit below.
        /// </summary>
        private const float CULLING_CHECK_INTERVAL = 5f;
        private const float CULLING_DISTANCE = 50f;

        // Initialize settings and subscribe to changes
        private void Awake()
        {
            gameObject.SetActive(true);
            // The mode flag must be set before the early return below decides whether joints are
            // built.
            UpdateGraphicsLevelState();
            // FindObjectsOfType returns components on active objects only, so wheels on inactive
            // objects are never cached here.
            allWheelGraphics = FindObjectsOfType<wheelgraphicsscript>();

            // Cache initial positions and radii (local space for settle hack)
            foreach (wheelgraphicsscript wheel in allWheelGraphics)
            {
                // Wheels without a transform or a parent are skipped, because every later position
                // is expressed in the parent's space.
                if (wheel.T != null && wheel.T.parent != null)
                {
                    // Converted to parent-local coordinates so the value stays valid after the
                    // trailer moves or rotates.
                    Vector3 localPos = wheel.T.parent.InverseTransformPoint(wheel.T.position);
                    initialLocalPositions[wheel.T] = localPos;
                    float radius = wheel.GetRadius();
                    lastKnownWheelRadii[wheel.T] = radius;
                }
            }

            // Subscribe to setting changes and trailer events
            ConfigManager.SettingChanged -= OnSettingChanged;
            // Removing before adding keeps exactly one subscription even though OnEnable repeats
            // the same pairs; removing a handler that is not attached does nothing.
            ConfigManager.SettingChanged += OnSettingChanged;
            // This event is removed only in OnDestroy and not in OnDisable.
            GripPickupMonitorManager.OnNewTrailerAdded -= OnNewTrailerAdded;
            GripPickupMonitorManager.OnNewTrailerAdded += OnNewTrailerAdded;
            PlayerCarMonitor.OnPlayerEnteredCar -= OnPlayerEnteredCar;
            PlayerCarMonitor.OnPlayerEnteredCar += OnPlayerEnteredCar;
            PlayerCarMonitor.OnPlayerExitedCar -= OnPlayerExitedCar;
            PlayerCarMonitor.OnPlayerExitedCar += OnPlayerExitedCar;

            // After a 1 s wait the current car is looked up once, so a player already seated at
            // load gets the same culling that the entered-car event applies.
            StartCoroutine(CheckInitialPlayerDrivingState());

            // Outside overhauled mode nothing below runs, including the solver settings; a later
            // switch to overhauled goes through OnSettingChanged, which does not set them.
            if (!isOverhauledGraphicsEnabled)
                return;

            // Set physics solver iterations
            Physics.defaultSolverIterations = 50;
            // More solver iterations resolve joint constraints more fully each step at a higher
            // CPU cost; these are scene-wide defaults that apply to rigidbodies created
            // afterwards, including the wheel bodies added later, and nothing here restores them.
            Physics.defaultSolverVelocityIterations = 50;

            // Initialize wheel data
            InitializeWheelData();
        }

        /// <summary>
        /// Reuses OnPlayerEnteredCar, so the culling applied at load and the culling applied on the
        /// event follow the same path.
        /// </summary>
        private System.Collections.IEnumerator CheckInitialPlayerDrivingState()
        {
            yield return new WaitForSeconds(1f); // Wait for game to initialize
            // Settings may still be null this early, so the null-conditional falls back to no
            // logging.
            if (ConfigManager.Settings?.EnableDebugLogging ?? false)
            {
                DebugLogManager.WriteLog("[WheelManager] Checking initial player driving state.", "Debug");
            }
            var currentCar = PlayerCarMonitor.GetCurrentPlayerCar();
            if (currentCar != null)
            {
                if (ConfigManager.Settings?.EnableDebugLogging ?? false)
                {
                    DebugLogManager.WriteLog($"[WheelManager] Player is in car (ID: {currentCar.gameObject.GetInstanceID()}) on initial load, culling size updates.", "Debug");
                }
                OnPlayerEnteredCar(currentCar);
            }
            else
            {
                if (ConfigManager.Settings?.EnableDebugLogging ?? false)
                {
                    DebugLogManager.WriteLog("[WheelManager] Player is not in car on initial load, no culling applied.", "Debug");
                }
            }
        }

        // Re-subscribe to settings when enabled
        private void OnEnable()
        {
            // Repeats Awake's subscription pairs, so a disable and re-enable cycle restores the
            // handlers that OnDisable removed.
            ConfigManager.SettingChanged -= OnSettingChanged;
            ConfigManager.SettingChanged += OnSettingChanged;
            PlayerCarMonitor.OnPlayerEnteredCar -= OnPlayerEnteredCar;
            PlayerCarMonitor.OnPlayerEnteredCar += OnPlayerEnteredCar;
            PlayerCarMonitor.OnPlayerExitedCar -= OnPlayerExitedCar;
            PlayerCarMonitor.OnPlayerExitedCar += OnPlayerExitedCar;
            UpdateGraphicsLevelState();
            if (isOverhauledGraphicsEnabled)
            {
                // ReconnectWheels fetches each trailer's Rigidbody again and points the joint at
                // it; on the first enable right after Awake this rebinds the same bodies.
                ReconnectWheels();
            }
        }

        // Unsubscribe when disabled
        private void OnDisable()
        {
            ConfigManager.SettingChanged -= OnSettingChanged;
            PlayerCarMonitor.OnPlayerEnteredCar -= OnPlayerEnteredCar;
            PlayerCarMonitor.OnPlayerExitedCar -= OnPlayerExitedCar;
        }

        // Unsubscribe when destroyed
        private void OnDestroy()
        {
            // Drops every handler, including the trailer event, so the static events no longer
            // call into a destroyed manager.
            ConfigManager.SettingChanged -= OnSettingChanged;
            GripPickupMonitorManager.OnNewTrailerAdded -= OnNewTrailerAdded;
            PlayerCarMonitor.OnPlayerEnteredCar -= OnPlayerEnteredCar;
            PlayerCarMonitor.OnPlayerExitedCar -= OnPlayerExitedCar;
        }

        // Handle setting changes
        private void OnSettingChanged(string fieldName, object newValue)
        {
            // Only the wheel graphics level triggers work; all other setting names are ignored.
            if (fieldName == "WheelGraphicsLevel")
            {
                UpdateGraphicsLevelState();
                if (isOverhauledGraphicsEnabled)
                {
                    // Clears both dictionaries and rebuilds them only from the wheels cached in
                    // Awake, then ReconnectWheels rebinds each new joint to its trailer body.
                    InitializeWheelData();
                    ReconnectWheels();
                    if (ConfigManager.Settings.EnableInfoLogging)
                    {
                        DebugLogManager.WriteLog("[WheelManager] Reinitialized wheel data due to graphics level change.", "Info");
                    }
                }
                else
                {
                    // Removes the joints and bodies, restores colliders and places each wheel at
                    // ground height before both dictionaries are emptied.
                    CleanupWheels();
                    if (ConfigManager.Settings.EnableInfoLogging)
                    {
                        DebugLogManager.WriteLog("[WheelManager] Cleaned up wheel data due to graphics level change.", "Info");
                    }
                }
            }
        }

        // Update graphics level state
        private void UpdateGraphicsLevelState()
        {
            // A missing settings object counts as "Vanilla", and the comparison is exact and
            // case-sensitive, so any value other than "Overhauled" turns the joint mode off.
            string wheelGraphicsLevel = ConfigManager.Settings?.WheelGraphicsLevel ?? "Vanilla";
            isOverhauledGraphicsEnabled = wheelGraphicsLevel == "Overhauled";
        }

        // Handle new trailer addition
        private void OnNewTrailerAdded(GameObject trailerGameObject)
        {
            // Ignored outside overhauled mode; such trailers are not stored, so a later switch to
            // overhauled covers only the wheels cached in Awake.
            if (!isOverhauledGraphicsEnabled)
                return;
            if (trailerGameObject == null)
            {
                if (ConfigManager.Settings?.EnableDebugLogging ?? false)
                {
                    DebugLogManager.WriteLog("[WheelManager] Received null trailer GameObject.", "Error");
                }
                return;
            }
            // The instance ID is taken now, before the delay, and becomes this trailer's key in
            // both dictionaries.
            StartCoroutine(AddTrailerWheelsWithDelay(trailerGameObject, trailerGameObject.GetInstanceID()));
        }

        // Delay adding trailer wheels
        private System.Collections.IEnumerator AddTrailerWheelsWithDelay(GameObject trailerGameObject, int trailerId)
        {
            // Children are searched only after 0.1 s, so wheel components that appear within that
            // time are included.
            yield return new WaitForSeconds(0.1f);
            AddTrailerWheels(trailerGameObject, trailerId);
            if (ConfigManager.Settings.EnableInfoLogging)
            {
                DebugLogManager.WriteLog($"[WheelManager] Processed new trailer ID {trailerId} with GameObject {trailerGameObject.name}.", "Info");
            }
        }

        // Add wheels for a new trailer
        private void AddTrailerWheels(GameObject trailerGameObject, int trailerId)
        {
            // Both dictionaries get the key together; a repeat call for the same trailer keeps its
            // existing list, and the duplicate check further down prevents double entries.
            if (!trailerWheelData.ContainsKey(trailerId))
            {
                trailerWheelData[trailerId] = new List<WheelData>();
                trailerBatchData[trailerId] = new TrailerBatchData();
            }

            // The default overload skips inactive children, so wheels on inactive objects get no
            // joint.
            var wheels = trailerGameObject.GetComponentsInChildren<wheelgraphicsscript>();
            if (wheels.Length == 0)
            {
                if (ConfigManager.Settings?.EnableDebugLogging ?? false)
                {
                    DebugLogManager.WriteLog($"[WheelManager] No wheelgraphicsscript components found on trailer {trailerGameObject.name}.", "Warning");
                }
                return;
            }

            var trailerTransform = trailerGameObject.transform;
            // The trailer's Rigidbody must sit on the root object itself; no search is made
            // further down the hierarchy.
            var trailerRb = trailerTransform.GetComponent<Rigidbody>();
            if (trailerRb == null)
            {
                if (ConfigManager.Settings?.EnableDebugLogging ?? false)
                {
                    DebugLogManager.WriteLog($"[WheelManager] No Rigidbody found on trailer {trailerGameObject.name}.", "Error");
                }
                return;
            }

            foreach (var wheel in wheels)
            {
                // A wheel missing its WheelCollider, transform or parent is skipped on its own,
                // and the trailer's other wheels are still processed.
                if (wheel.W == null || wheel.T == null || wheel.T.parent == null)
                {
                    if (ConfigManager.Settings?.EnableDebugLogging ?? false)
                    {
                        DebugLogManager.WriteLog($"[WheelManager] Invalid wheel setup on {wheel.name}: W={wheel.W}, T={wheel.T}, Parent={wheel.T?.parent}.", "Warning");
                    }
                    continue;
                }

                Transform wheelTransform = wheel.T;
                WheelCollider wheelCollider = wheel.W;

                // Set initial position
                Vector3 initialLocalPosition = wheelTransform.parent.InverseTransformPoint(wheelTransform.position);
                // Overwrites the value cached in Awake, so the wheel's position at this moment
                // becomes its base from now on.
                initialLocalPositions[wheelTransform] = initialLocalPosition;
                wheelTransform.position = wheelTransform.parent.TransformPoint(initialLocalPosition); // Snap to initial to avoid random drops
                // The joint and WheelData read the position in the trailer body's space, which is
                // not the parent's when the wheel sits under an inner child.
                initialLocalPosition = trailerTransform.InverseTransformPoint(wheelTransform.position);

                // Set up kinematic rigidbody on wheel for joint connection
                Rigidbody rb = wheelTransform.GetComponent<Rigidbody>();
                // An existing rigidbody is reused as it is; a new one starts kinematic so the
                // joint moves nothing until FixedUpdate switches it to dynamic, and its 0.05 mass
                // keeps joint reactions on the heavy trailer small.
                if (!rb)
                {
                    rb = wheelTransform.gameObject.AddComponent<Rigidbody>();
                    rb.isKinematic = true;
                    rb.useGravity = false;
                    rb.interpolation = RigidbodyInterpolation.None;
                    rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
                    rb.mass = 0.05f;
                    rb.drag = 0f;
                    rb.angularDrag = 0f;
                }

                // Disable colliders to prevent interference
                var colliders = wheelTransform.GetComponents<Collider>();
                // Every Collider on the wheel object is switched off; CleanupWheels later switches
                // all of them back on.
                foreach (var col in colliders)
                {
                    col.enabled = false;
                }

                // Calculate local rotation relative to body
                Quaternion localRotation = Quaternion.Inverse(trailerTransform.rotation) * wheelTransform.rotation;

                // Set up ConfigurableJoint
                var joint = wheelTransform.GetComponent<ConfigurableJoint>();
                // A new joint ties the wheel body to the trailer body, with its anchor at the
                // wheel's origin and a hand-set connected anchor that FixedUpdate moves later; the
                // wheel's rotation in the trailer frame, computed above, is kept for
                // CleanupWheels.
                if (!joint)
                {
                    joint = wheelTransform.gameObject.AddComponent<ConfigurableJoint>();
                    joint.connectedBody = trailerRb;
                    joint.anchor = Vector3.zero;
                    // Auto-configuration is off so Unity does not recompute connectedAnchor, which
                    // FixedUpdate sets itself every step.
                    joint.autoConfigureConnectedAnchor = false;
                    // connectedAnchor is read in the connected body's local space, so this is the
                    // point where the wheel is held relative to the trailer.
                    joint.connectedAnchor = initialLocalPosition;

                    // Configure motions: lock position and non-spin axes
                    joint.xMotion = ConfigurableJointMotion.Locked;
                    joint.yMotion = ConfigurableJointMotion.Locked;
                    joint.zMotion = ConfigurableJointMotion.Locked;
                    // Rotation is left free only about the joint's X axis; with the default joint
                    // axis (1,0,0) this is the wheel object's local right axis, the same axis
                    // FixedUpdate spins it about.
                    joint.angularXMotion = ConfigurableJointMotion.Free; // Allow spin
                    joint.angularYMotion = ConfigurableJointMotion.Locked;
                    joint.angularZMotion = ConfigurableJointMotion.Locked;

                    // Position drive
                    JointDrive xDrive = new JointDrive
                    {
                        positionSpring = 50f,
                        positionDamper = 5f,
                        maximumForce = 50f
                    };
                    // Zero spring, damper and force on the slerp drive mean no drive torque
                    // resists the free spin.
                    JointDrive angularDrive = new JointDrive
                    {
                        positionSpring = 0f,
                        positionDamper = 0f,
                        maximumForce = 0f
                    };
                    joint.xDrive = xDrive;
                    joint.yDrive = xDrive;
                    joint.zDrive = xDrive;

                    joint.rotationDriveMode = RotationDriveMode.Slerp;
                    joint.slerpDrive = angularDrive;

                    // Settings to reduce physics weirdness
                    joint.projectionMode = JointProjectionMode.PositionAndRotation;
                    // Projection moves the wheel back if the solver leaves it more than 0.1 m from
                    // its constraint; 180 degrees is the largest angle tolerance Unity accepts.
                    joint.projectionDistance = 0.1f;
                    joint.projectionAngle = 180f;
                    // Stops the wheel body and the trailer body it is joined to from colliding
                    // with each other.
                    joint.enableCollision = false;
                    joint.enablePreprocessing = false;
                }
                else
                {
                    // A reused joint keeps all its earlier motion and drive settings; only its
                    // body and anchor are refreshed.
                    joint.connectedBody = trailerRb;
                    joint.connectedAnchor = initialLocalPosition;
                }

                // Store wheel data with joint
                var wheelData = new WheelData
                {
                    wheelTransform = wheelTransform,
                    rb = rb,
                    wheelCollider = wheelCollider,
                    wheelGraphics = wheel,
                    lastSpinAngle = 0f,
                    trailerTransform = trailerTransform,
                    trailerRb = trailerRb,
                    trailerId = trailerId,
                    initialLocalPosition = initialLocalPosition,
                    localRotation = localRotation,
                    joint = joint,
                    lastGoodAnchor = initialLocalPosition
                };

                // Duplicates are detected by wheel transform, so a second call for the same
                // trailer neither doubles the wheel nor its count, although the joint above has
                // already been refreshed.
                if (!trailerWheelData[trailerId].Any(w => w.wheelTransform == wheelTransform))
                {
                    trailerWheelData[trailerId].Add(wheelData);
                    trailerBatchData[trailerId].wheelCount++;
                    // Recording the radius here gives the vanilla-mode size check a baseline for
                    // this wheel.
                    lastKnownWheelRadii[wheelTransform] = wheel.GetRadius();
                    if (ConfigManager.Settings.EnableVerboseLogging)
                    {
                        DebugLogManager.WriteLog($"[WheelManager] Added wheel {wheelTransform.name} to trailer ID {trailerId}.", "Verbose");
                    }
                }
            }
            if (ConfigManager.Settings.EnableDebugLogging)
            {
                DebugLogManager.WriteLog($"[WheelManager] Added {trailerWheelData[trailerId].Count} wheels for trailer ID {trailerId}.", "Debug");
            }
        }

        // Handle player entering car: Cull size updates on ALL trailers
        private void OnPlayerEnteredCar(carscript car)
        {
            if (ConfigManager.Settings?.EnableDebugLogging ?? false)
            {
                DebugLogManager.WriteLog("[WheelManager] Player entered car, culling size updates for all trailer wheels.", "Debug");
            }
            // Iterates the global trailer list rather than this manager's own dictionaries, so it
            // reaches trailers in any graphics mode, including those that never got joints.
            foreach (var kvp in TrailerListDataStore.GlobalTrailerList)
            {
                var trailerId = kvp.Key;
                // Item1 of the stored tuple is the trailer GameObject; a destroyed object compares
                // equal to null through Unity's overloaded equality and is skipped.
                var trailerGo = kvp.Value.Item1;
                if (trailerGo == null)
                {
                    if (ConfigManager.Settings?.EnableDebugLogging ?? false)
                    {
                        DebugLogManager.WriteLog($"[WheelManager] Trailer ID {trailerId} is null, skipping.", "Debug");
                    }
                    continue;
                }
                var wheelGraphicsComponents = trailerGo.GetComponentsInChildren<wheelgraphicsscript>();
                var wheelScriptComponents = trailerGo.GetComponentsInChildren<wheelscript>();
                if (ConfigManager.Settings?.EnableDebugLogging ?? false)
                {
                    DebugLogManager.WriteLog($"[WheelManager] Found {wheelGraphicsComponents.Length} wheelgraphicsscript and {wheelScriptComponents.Length} wheelscript components on trailer ID {trailerId}", "Debug");
                }
                foreach (var wheelGraphics in wheelGraphicsComponents)
                {
                    // Both wheelgraphicsscript and wheelscript components get a culling flag, and
                    // OnPlayerExitedCar applies the same calls with false.
                    WheelGraphicsPatch.SetSizeCulling(wheelGraphics, true);
                    if (ConfigManager.Settings?.EnableDebugLogging ?? false)
                    {
                        DebugLogManager.WriteLog($"[WheelManager] Culled size updates for wheel graphics {wheelGraphics.name} on trailer ID {trailerId}", "Debug");
                    }
                }
                foreach (var wheelScript in wheelScriptComponents)
                {
                    WheelScriptPatch.SetCullingStatus(wheelScript, true);
                    if (ConfigManager.Settings?.EnableDebugLogging ?? false)
                    {
                        DebugLogManager.WriteLog($"[WheelManager] Culled wheelscript {wheelScript.name} on trailer ID {trailerId}", "Debug");
                    }
                }
            }
        }

        // Handle player exiting car: Uncull size updates on ALL trailers
        private void OnPlayerExitedCar()
        {
            // Mirrors OnPlayerEnteredCar with every flag set back to false, again across every
            // trailer in the global list.
            if (ConfigManager.Settings?.EnableDebugLogging ?? false)
            {
                DebugLogManager.WriteLog("[WheelManager] Player exited car, unculling size updates for all trailer wheels.", "Debug");
            }
            foreach (var kvp in TrailerListDataStore.GlobalTrailerList)
            {
                var trailerId = kvp.Key;
                var trailerGo = kvp.Value.Item1;
                if (trailerGo == null)
                {
                    if (ConfigManager.Settings?.EnableDebugLogging ?? false)
                    {
                        DebugLogManager.WriteLog($"[WheelManager] Trailer ID {trailerId} is null, skipping.", "Debug");
                    }
                    continue;
                }
                var wheelGraphicsComponents = trailerGo.GetComponentsInChildren<wheelgraphicsscript>();
                var wheelScriptComponents = trailerGo.GetComponentsInChildren<wheelscript>();
                if (ConfigManager.Settings?.EnableDebugLogging ?? false)
                {
                    DebugLogManager.WriteLog($"[WheelManager] Found {wheelGraphicsComponents.Length} wheelgraphicsscript and {wheelScriptComponents.Length} wheelscript components on trailer ID {trailerId}", "Debug");
                }
                foreach (var wheelGraphics in wheelGraphicsComponents)
                {
                    WheelGraphicsPatch.SetSizeCulling(wheelGraphics, false);
                    if (ConfigManager.Settings?.EnableDebugLogging ?? false)
                    {
                        DebugLogManager.WriteLog($"[WheelManager] Unculled size updates for wheel graphics {wheelGraphics.name} on trailer ID {trailerId}", "Debug");
                    }
                }
                foreach (var wheelScript in wheelScriptComponents)
                {
                    WheelScriptPatch.SetCullingStatus(wheelScript, false);
                    if (ConfigManager.Settings?.EnableDebugLogging ?? false)
                    {
                        DebugLogManager.WriteLog($"[WheelManager] Unculled wheelscript {wheelScript.name} on trailer ID {trailerId}", "Debug");
                    }
                }
            }
        }

        // Update wheel positions and rotations for each trailer's wheels
        private void FixedUpdate()
        {
            // The counter is advanced and wrapped before any use, so during this step a value of 0
            // marks every 100th call.
            fixedUpdateCounter++;
            if (fixedUpdateCounter >= LOG_INTERVAL)
            {
                fixedUpdateCounter = 0;
            }

            // Settle hack: Adjust initial heights after brief delay (allow physics to settle)
            if (!hasAdjustedInitialHeight)
            {
                // Counts only until the one-time height adjustment, which runs on step 200
                // whatever the graphics mode.
                framesSinceStart++;
                if (framesSinceStart >= initialPhysicsSettleFrames)
                {
                    AdjustWheelHeightForDisabledMode();
                    hasAdjustedInitialHeight = true; // One-time only
                }
            }

            // Periodic size check
            wheelSizeCheckTimer += Time.fixedDeltaTime;
            // In overhauled mode the timer still resets every 10 s without a check; there the
            // anchor update reads the radius every step instead.
            if (wheelSizeCheckTimer >= WHEEL_SIZE_CHECK_INTERVAL)
            {
                if (!isOverhauledGraphicsEnabled)
                {
                    CheckAndAdjustWheelHeightForDisabledMode();
                }
                wheelSizeCheckTimer = 0f;
            }

            cullingCheckTimer += Time.fixedDeltaTime;
            // Culling runs in both modes and before the early return below, so distant trailers
            // are marked even when joints are off.
            if (cullingCheckTimer >= CULLING_CHECK_INTERVAL)
            {
                UpdateWheelCulling();
                cullingCheckTimer = 0f;
            }

            if (!isOverhauledGraphicsEnabled)
                return;

            // Compute per-trailer batch data for each trailer
            foreach (var kvp in trailerWheelData)
            {
                int trailerId = kvp.Key;
                List<WheelData> wheels = kvp.Value;
                // Empty lists are skipped in both passes, and their batch values keep whatever
                // they held before.
                if (wheels.Count == 0)
                    continue;

                var batchData = trailerBatchData[trailerId];
                float cumulativeRPM = 0f;
                int includedCount = 0;

                foreach (var wheel in wheels)
                {
                    // A missing trailer body triggers one reconnect attempt; if the trailer still
                    // has none, the wheel is left out of the average.
                    if (wheel.trailerRb == null)
                    {
                        ReconnectWheel(wheel);
                        if (wheel.trailerRb == null)
                            continue;
                    }

                    // Only wheels whose graphics are not culled count. Example: wheels at 120 rpm
                    // and 100 rpm plus a culled wheel give (120 + 100) / 2 = 110 rpm. A wheel with no
                    // WheelData yet (added on demand by the patch or culling) counts as not culled.
                    if (wheel.wheelGraphics.GetComponent<WheelGraphicsPatch.WheelData>()?.isGraphicsCulled != true)
                    {
                        cumulativeRPM += wheel.wheelCollider.rpm;
                        includedCount++;
                    }
                }

                if (includedCount > 0)
                {
                    // WheelCollider.rpm is revolutions per minute, and multiplying by 6 (360 / 60)
                    // gives degrees per second. Example: 110 rpm gives 660 °/s, which is about
                    // 11.52 rad/s.
                    batchData.averageRPM = cumulativeRPM / includedCount;
                    batchData.degreesPerSecond = batchData.averageRPM * 6f;
                    batchData.radiansPerSecond = batchData.degreesPerSecond * Mathf.Deg2Rad;
                }
                else
                {
                    // All rates are reset to zero when no wheel qualifies, so an old rate never
                    // carries over to a later step.
                    batchData.averageRPM = 0f;
                    batchData.degreesPerSecond = 0f;
                    batchData.radiansPerSecond = 0f;
                }
            }

            // Process wheels per trailer (rb ops + per-wheel loop for individual data)
            foreach (var kvp in trailerWheelData)
            {
                int trailerId = kvp.Key;
                List<WheelData> wheels = kvp.Value;
                if (wheels.Count == 0)
                    continue;
                // Reads the rates from the first pass, so both passes must run in this order
                // within the same step.
                var batchData = trailerBatchData[trailerId];

                // Per-wheel loop with per-wheel state (hit, anchor)
                foreach (var wheel in wheels)
                {
                    // Wheels that could not be reconnected in the first pass are skipped entirely.
                    if (wheel.trailerRb == null)
                        continue;

                    // On the first step that processes a wheel, its body switches from kinematic
                    // to dynamic so the joint and the velocity set below can move it; it stays
                    // dynamic until CleanupWheels removes it.
                    if (wheel.rb.isKinematic)
                    {
                        wheel.rb.isKinematic = false;
                    }

                    // Read once per wheel, this flag gates both the anchor update and the spin; a
                    // culled wheel keeps its last anchor and whatever velocity its body already
                    // has.
                    bool isCulled = wheel.wheelGraphics.GetComponent<WheelGraphicsPatch.WheelData>()?.isGraphicsCulled == true;

                    if (!isCulled)
                    {
                        // Get per-wheel ground hit for dynamic anchor (fresh from collider)
                        bool hasHitThisFrame = wheel.wheelCollider.GetGroundHit(out WheelHit hit);

                        // Compute target anchor (per-wheel dynamic, local Y for custom geo)
                        Vector3 targetAnchor = wheel.initialLocalPosition;
                        // The radius is read every step, so a size change moves the anchor with no
                        // separate check.
                        float radius = wheel.wheelGraphics.GetRadius();
                        if (hasHitThisFrame)
                        {
                            // The contact point is converted to trailer-local space to match
                            // connectedAnchor's space, and adding the radius places the wheel
                            // centre one radius above the contact.
                            Vector3 localHit = wheel.trailerTransform.InverseTransformPoint(hit.point);
                            targetAnchor.y = localHit.y + radius;

                            // Outlier detection for big jumps: Clamp if delta > 2 * radius (prevents snaps on chaotic terrain)
                            float deltaY = Mathf.Abs(targetAnchor.y - wheel.lastGoodAnchor.y);
                            // Example with radius 0.5, so the limit is 1.0: a last good y of 0.20
                            // and a new y of 1.50 give deltaY 1.30, so the target stays at 0.20
                            // and lastGoodAnchor is not updated; a new y of 0.90 (delta 0.70) is
                            // accepted and stored.
                            if (deltaY > radius * 2f)
                            {
                                if (ConfigManager.Settings.EnableDebugLogging)
                                {
                                    DebugLogManager.WriteLog($"[WheelManager] Outlier detected for {wheel.wheelTransform.name}: DeltaY {deltaY:F2} > {radius * 2f:F2}, clamping to last good anchor {wheel.lastGoodAnchor.y:F2}", "Debug");
                                }
                                targetAnchor.y = wheel.lastGoodAnchor.y; // Clamp to prevent collision punch-through
                            }
                            else
                            {
                                wheel.lastGoodAnchor = targetAnchor; // Update good value
                            }
                        }
                        else
                        {
                            // With no ground contact the target drops one radius below the
                            // captured position, and that value also becomes the reference for
                            // later outlier checks. Example: captured y 0.30 and radius 0.5 give a
                            // target of -0.20.
                            targetAnchor.y = wheel.initialLocalPosition.y - radius; // Fallback
                            wheel.lastGoodAnchor = targetAnchor; // Good fallback
                        }

                        // The anchor is eased toward the target rather than set: t =
                        // fixedDeltaTime × 20 is 0.4 at a 0.02 s step, so going from 0 toward 1 it
                        // reaches 0.40, 0.64, 0.78 and so on. At a step of 0.05 s or more, t
                        // reaches 1, Lerp clamps it, and the anchor jumps straight to the target.
                        wheel.joint.connectedAnchor = Vector3.Lerp(wheel.joint.connectedAnchor, targetAnchor, Time.fixedDeltaTime * 20f);

                        // Logged only on the step where the counter wrapped; -999 stands for a
                        // missing ground hit in the output.
                        if (ConfigManager.Settings.EnableVerboseLogging && fixedUpdateCounter == 0)
                        {
                            DebugLogManager.WriteLog($"[WheelManager] Wheel {wheel.wheelTransform.name}: Anchor {wheel.joint.connectedAnchor.y:F2}, HitY {(hasHitThisFrame ? hit.point.y : -999f):F2}, BatchRPM {batchData.averageRPM:F2}", "Verbose");
                        }
                    }

                    if (!isCulled)
                    {
                        // Angular velocity is in radians per second, applied about the wheel's
                        // current right axis, which is the axis the joint leaves free.
                        Vector3 spin = wheel.wheelTransform.right * batchData.radiansPerSecond;
                        // Unity clamps angular velocity to maxAngularVelocity, 7 rad/s by default;
                        // removing the cap lets the 11.52 rad/s from the example above through
                        // unchanged.
                        wheel.rb.maxAngularVelocity = float.PositiveInfinity;
                        // Setting the velocity directly each step replaces whatever the solver
                        // produced, so every unculled wheel on one trailer spins at the same rate.
                        wheel.rb.angularVelocity = spin;
                    }
                }
            }
        }

        // Update wheel culling based on player distance
        private void UpdateWheelCulling()
        {
            if (ConfigManager.Settings?.EnableDebugLogging ?? false)
            {
                DebugLogManager.WriteLog("[WheelManager] Starting wheel culling check.", "Debug");
            }

            // Until mainscript.M.player exists, no trailer changes state, and the next attempt
            // comes 5 s later.
            if (mainscript.M.player == null)
            {
                if (ConfigManager.Settings?.EnableDebugLogging ?? false)
                {
                    DebugLogManager.WriteLog("[WheelManager] Player reference is null, skipping culling.", "Debug");
                }
                return;
            }
            Vector3 playerPos = mainscript.M.player.transform.position;
            if (ConfigManager.Settings?.EnableDebugLogging ?? false)
            {
                DebugLogManager.WriteLog($"[WheelManager] Player position: {playerPos}", "Debug");
            }
            foreach (var kvp in TrailerListDataStore.GlobalTrailerList)
            {
                var trailerId = kvp.Key;
                var trailerGo = kvp.Value.Item1;
                if (trailerGo == null)
                {
                    if (ConfigManager.Settings?.EnableDebugLogging ?? false)
                    {
                        DebugLogManager.WriteLog($"[WheelManager] Trailer ID {trailerId} is null, skipping.", "Debug");
                    }
                    continue;
                }
                if (ConfigManager.Settings?.EnableDebugLogging ?? false)
                {
                    DebugLogManager.WriteLog($"[WheelManager] Processing trailer ID {trailerId}, Name: {trailerGo.name}", "Debug");
                }
                // Distance is measured to the trailer root's position, not to each wheel, so all
                // wheels of one trailer share one decision.
                float distance = Vector3.Distance(playerPos, trailerGo.transform.position);
                if (ConfigManager.Settings?.EnableDebugLogging ?? false)
                {
                    DebugLogManager.WriteLog($"[WheelManager] Trailer ID {trailerId} distance from player: {distance:F2}m", "Debug");
                }
                // The comparison is strict. Example: at exactly 50.00 m the wheels stay unculled,
                // and at 50.01 m they are culled.
                bool shouldCull = distance > CULLING_DISTANCE;
                if (ConfigManager.Settings?.EnableDebugLogging ?? false)
                {
                    DebugLogManager.WriteLog($"[WheelManager] Trailer ID {trailerId} will be {(shouldCull ? "culled" : "unculled")} (distance {(shouldCull ? ">" : "<=")} {CULLING_DISTANCE}m)", "Debug");
                }
                var wheelComponents = trailerGo.GetComponentsInChildren<wheelgraphicsscript>();
                if (ConfigManager.Settings?.EnableDebugLogging ?? false)
                {
                    DebugLogManager.WriteLog($"[WheelManager] Found {wheelComponents.Length} wheelgraphicsscript components on trailer ID {trailerId}", "Debug");
                }
                // Each pass sets the flag either way, so a trailer that comes back within range is
                // unculled at the next check, at most 5 s later.
                foreach (var wheel in wheelComponents)
                {
                    if (shouldCull)
                    {
                        WheelGraphicsPatch.SetGraphicsCulling(wheel, true);
                        if (ConfigManager.Settings?.EnableDebugLogging ?? false)
                        {
                            DebugLogManager.WriteLog($"[WheelManager] Culled wheel graphics {wheel.name} on trailer ID {trailerId}", "Debug");
                        }
                    }
                    else
                    {
                        WheelGraphicsPatch.SetGraphicsCulling(wheel, false);
                        if (ConfigManager.Settings?.EnableDebugLogging ?? false)
                        {
                            DebugLogManager.WriteLog($"[WheelManager] Unculled wheel graphics {wheel.name} on trailer ID {trailerId}", "Debug");
                        }
                    }
                }
            }
        }

        // Initialize wheel data
        private void InitializeWheelData()
        {
            if (!isOverhauledGraphicsEnabled)
                return;

            // Clearing first drops the entries that AddTrailerWheels stored under instance IDs,
            // and only wheels from the array cached in Awake are rebuilt.
            trailerWheelData.Clear();
            trailerBatchData.Clear();

            foreach (wheelgraphicsscript graphics in allWheelGraphics)
            {
                if (graphics.W == null || graphics.T == null || graphics.T.parent == null)
                    continue;

                Transform wheelTransform = graphics.T;
                WheelCollider wheelCollider = graphics.W;

                // Find trailer transform by walking up the parent chain
                Transform trailerTransform = null;
                // Walks up from the wheel's parent to the first ancestor that has utanfutoscript;
                // wheels with no such ancestor, or whose ancestor has no Rigidbody, are skipped.
                Transform current = wheelTransform.parent;
                while (current != null)
                {
                    if (current.GetComponent<utanfutoscript>() != null)
                    {
                        trailerTransform = current;
                        break;
                    }
                    current = current.parent;
                }

                if (trailerTransform == null)
                    continue;

                Rigidbody trailerRb = trailerTransform.GetComponent<Rigidbody>();
                if (trailerRb == null)
                    continue;

                // Wheels are grouped by their trailer's instance ID, as AddTrailerWheels keys them.
                int currentTrailerId = trailerTransform.gameObject.GetInstanceID();
                if (!trailerWheelData.ContainsKey(currentTrailerId))
                {
                    trailerWheelData[currentTrailerId] = new List<WheelData>();
                    trailerBatchData[currentTrailerId] = new TrailerBatchData();
                }

                // Set initial position
                Vector3 initialLocalPosition;
                // Uses the position captured in Awake when there is one, and otherwise the wheel's
                // current parent-local position.
                if (!initialLocalPositions.TryGetValue(wheelTransform, out initialLocalPosition))
                {
                    initialLocalPosition = wheelTransform.parent.InverseTransformPoint(wheelTransform.position);
                }
                wheelTransform.position = wheelTransform.parent.TransformPoint(initialLocalPosition); // Snap to initial
                // As in AddTrailerWheels, the joint reads the position in the trailer body's space.
                initialLocalPosition = trailerTransform.InverseTransformPoint(wheelTransform.position);

                // Set up kinematic rigidbody
                Rigidbody rb = wheelTransform.GetComponent<Rigidbody>();
                // The rigidbody, collider and joint setup from here down matches AddTrailerWheels
                // step for step.
                if (!rb)
                {
                    rb = wheelTransform.gameObject.AddComponent<Rigidbody>();
                    rb.isKinematic = true;
                    rb.useGravity = false;
                    rb.interpolation = RigidbodyInterpolation.None;
                    rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
                    rb.mass = 0.05f;
                    rb.drag = 0f;
                    rb.angularDrag = 0f;
                }

                // Disable colliders
                var colliders = wheelTransform.GetComponents<Collider>();
                foreach (var col in colliders)
                {
                    col.enabled = false;
                }

                // Calculate local rotation
                Quaternion localRotation = Quaternion.Inverse(trailerTransform.rotation) * wheelTransform.rotation;

                // Set up joint
                var joint = wheelTransform.GetComponent<ConfigurableJoint>();
                if (!joint)
                {
                    joint = wheelTransform.gameObject.AddComponent<ConfigurableJoint>();
                    joint.connectedBody = trailerRb;
                    joint.anchor = Vector3.zero;
                    joint.autoConfigureConnectedAnchor = false;
                    joint.connectedAnchor = initialLocalPosition;

                    joint.xMotion = ConfigurableJointMotion.Locked;
                    joint.yMotion = ConfigurableJointMotion.Locked;
                    joint.zMotion = ConfigurableJointMotion.Locked;
                    joint.angularXMotion = ConfigurableJointMotion.Free;
                    joint.angularYMotion = ConfigurableJointMotion.Locked;
                    joint.angularZMotion = ConfigurableJointMotion.Locked;

                    JointDrive xDrive = new JointDrive
                    {
                        positionSpring = 50f,
                        positionDamper = 5f,
                        maximumForce = 50f
                    };
                    JointDrive angularDrive = new JointDrive
                    {
                        positionSpring = 0f,
                        positionDamper = 0f,
                        maximumForce = 0f
                    };
                    joint.xDrive = xDrive;
                    joint.yDrive = xDrive;
                    joint.zDrive = xDrive;

                    joint.rotationDriveMode = RotationDriveMode.Slerp;
                    joint.slerpDrive = angularDrive;

                    // Reduce physics weirdness
                    joint.projectionMode = JointProjectionMode.PositionAndRotation;
                    joint.projectionDistance = 0.1f;
                    joint.projectionAngle = 180f;
                    joint.enableCollision = false;
                    joint.enablePreprocessing = false;
                }
                else
                {
                    // A joint that already exists keeps its settings and is only rebound to the
                    // trailer body at the captured anchor.
                    joint.connectedBody = trailerRb;
                    joint.connectedAnchor = initialLocalPosition;
                }

                var wheelData = new WheelData
                {
                    wheelTransform = wheelTransform,
                    rb = rb,
                    wheelCollider = wheelCollider,
                    wheelGraphics = graphics,
                    lastSpinAngle = 0f,
                    trailerTransform = trailerTransform,
                    trailerRb = trailerRb,
                    trailerId = currentTrailerId,
                    initialLocalPosition = initialLocalPosition,
                    localRotation = localRotation,
                    joint = joint,
                    lastGoodAnchor = initialLocalPosition
                };

                trailerWheelData[currentTrailerId].Add(wheelData);
                trailerBatchData[currentTrailerId].wheelCount++;
            }
        }

        // Settle hack: Adjust height once after startup
        private void AdjustWheelHeightForDisabledMode()
        {
            // Runs once, on fixed step 200, over every cached wheel in either mode: x and z come
            // from the captured position, and only y is replaced by ground contact plus radius.
            // Example: contact at parent-local y -0.90 with radius 0.45 puts the wheel centre at
            // -0.45.
            foreach (var graphics in allWheelGraphics)
            {
                if (graphics.T == null || graphics.W == null || graphics.T.parent == null)
                    continue;

                Transform wheelTransform = graphics.T;
                WheelCollider wheelCollider = graphics.W;
                Transform parent = wheelTransform.parent;

                // Original local pos
                Vector3 localPosition;
                // Falls back to the current position for wheels missing from the cache.
                if (!initialLocalPositions.TryGetValue(wheelTransform, out localPosition))
                {
                    localPosition = parent.InverseTransformPoint(wheelTransform.position);
                }

                // Current radius
                float radius = graphics.GetRadius();

                // Adjust Y to anchor with exact height
                if (wheelCollider.GetGroundHit(out WheelHit hit))
                {
                    // With no contact, y keeps its captured value, so a wheel off the ground goes
                    // back to where it started.
                    localPosition.y = parent.InverseTransformPoint(hit.point).y + radius;
                }

                // Apply once
                wheelTransform.position = parent.TransformPoint(localPosition);

                // Update tracking
                lastKnownWheelRadii[wheelTransform] = radius;
            }
        }

        // Handle size changes while vanilla (runtime tweaks)
        private void CheckAndAdjustWheelHeightForDisabledMode()
        {
            // Only wheels whose radius moved by more than 0.001 are touched; every other wheel
            // keeps its current position.
            foreach (var graphics in allWheelGraphics)
            {
                if (graphics.T == null || graphics.W == null || graphics.T.parent == null)
                    continue;

                Transform wheelTransform = graphics.T;
                WheelCollider wheelCollider = graphics.W;
                Transform parent = wheelTransform.parent;

                // Current radius
                float currentRadius = graphics.GetRadius();

                // Last known radius
                float lastRadius = lastKnownWheelRadii.ContainsKey(wheelTransform) ? lastKnownWheelRadii[wheelTransform] : currentRadius;

                // If changed, adjust
                if (Mathf.Abs(currentRadius - lastRadius) > 0.001f)
                {
                    // Original local pos
                    Vector3 localPosition;
                    if (!initialLocalPositions.TryGetValue(wheelTransform, out localPosition))
                    {
                        localPosition = parent.InverseTransformPoint(wheelTransform.position);
                    }

                    // Adjust Y
                    if (wheelCollider.GetGroundHit(out WheelHit hit))
                    {
                        // Example: the radius grows from 0.40 to 0.45 with contact at parent-local
                        // y -0.85, so the centre moves to -0.40, and 0.45 becomes the new baseline
                        // so the next 10 s check sees no change.
                        localPosition.y = parent.InverseTransformPoint(hit.point).y + currentRadius;
                    }

                    // Apply new
                    wheelTransform.position = parent.TransformPoint(localPosition);

                    // Update last known
                    lastKnownWheelRadii[wheelTransform] = currentRadius;
                }
            }
        }

        /// <summary>
        /// Undoes the overhauled setup for every tracked wheel, then empties both dictionaries so
        /// FixedUpdate has nothing left to drive.
        /// </summary>
        private void CleanupWheels()
        {
            foreach (var trailerWheels in trailerWheelData)
            {
                foreach (var wheel in trailerWheels.Value)
                {
                    if (wheel.joint != null)
                    {
                        // The joint is destroyed before the rigidbody because a Joint requires a
                        // Rigidbody on the same object and Unity will not remove the body while
                        // the joint exists; DestroyImmediate removes both during this call rather
                        // than at the end of the frame.
                        DestroyImmediate(wheel.joint);
                    }

                    if (wheel.rb != null)
                    {
                        wheel.rb.isKinematic = true;
                        wheel.rb.velocity = Vector3.zero;
                        wheel.rb.angularVelocity = Vector3.zero;
                        DestroyImmediate(wheel.rb);
                    }

                    var colliders = wheel.wheelTransform.GetComponents<Collider>();
                    foreach (var col in colliders)
                    {
                        col.enabled = true;
                    }

                    // When the trailer is gone, repositioning is skipped, but the joint and body
                    // above are still removed.
                    if (wheel.trailerTransform != null)
                    {
                        // Original local pos
                        Vector3 localPosition = wheel.initialLocalPosition;

                        // Current radius
                        float radius = wheel.wheelGraphics.GetRadius();

                        // Adjust Y to anchor with exact height
                        if (wheel.wheelCollider.GetGroundHit(out WheelHit hit))
                        {
                            // Positioned in trailer-local space here, whereas the vanilla-mode
                            // adjustments use the wheel's direct parent.
                            localPosition.y = wheel.trailerTransform.InverseTransformPoint(hit.point).y + radius;
                        }

                        // Apply once
                        wheel.wheelTransform.position = wheel.trailerTransform.TransformPoint(localPosition);
                        // Restores the orientation captured at setup relative to the trailer,
                        // which removes the spin the rigidbody built up.
                        wheel.wheelTransform.rotation = wheel.trailerTransform.rotation * wheel.localRotation;

                        // Update tracking
                        lastKnownWheelRadii[wheel.wheelTransform] = radius;
                    }
                }
            }
            trailerWheelData.Clear();
            trailerBatchData.Clear();
        }

        /// <summary>
        /// Visits every tracked wheel, and does nothing outside overhauled mode.
        /// </summary>
        private void ReconnectWheels()
        {
            if (!isOverhauledGraphicsEnabled)
                return;

            foreach (var trailerWheels in trailerWheelData)
            {
                foreach (var wheel in trailerWheels.Value)
                {
                    ReconnectWheel(wheel);
                }
            }
        }

        /// <summary>
        /// Fetches the trailer's Rigidbody again from its transform and points both the stored
        /// reference and the joint at it; with no body or no joint, the stored reference stays as
        /// it was, so FixedUpdate keeps skipping that wheel.
        /// </summary>
        private void ReconnectWheel(WheelData wheel)
        {
            if (!isOverhauledGraphicsEnabled || wheel.trailerTransform == null)
                return;

            Rigidbody trailerRb = wheel.trailerTransform.GetComponent<Rigidbody>();
            if (trailerRb != null && wheel.joint != null)
            {
                wheel.trailerRb = trailerRb;
                wheel.joint.connectedBody = trailerRb;
            }
        }

        // Batch data structure
        private class TrailerBatchData
        {
            /// <summary>
            /// Written by FixedUpdate's first pass; the degree and radian rates derived from it are
            /// read by the second pass.
            /// </summary>
            public float averageRPM = 0f;
            /// <summary>
            /// Incremented once for each newly stored wheel and never decremented.
            /// </summary>
            public int wheelCount = 0;
            public float degreesPerSecond = 0f;
            public float radiansPerSecond = 0f;
        }

        /// <summary>
        /// One mutable record per jointed wheel, so FixedUpdate and ReconnectWheel can update
        /// trailerRb and lastGoodAnchor in place inside the lists.
        /// </summary>
        private class WheelData
        {
            public Transform wheelTransform;
            public Rigidbody rb;
            public WheelCollider wheelCollider;
            public wheelgraphicsscript wheelGraphics;
            public float lastSpinAngle;
            public Transform trailerTransform;
            /// <summary>
            /// Checked for null every step; Unity's equality makes a destroyed body count as null,
            /// which triggers ReconnectWheel.
            /// </summary>
            public Rigidbody trailerRb;
            public int trailerId;
            /// <summary>
            /// Base position in the trailer body's space; every target anchor keeps its x and z
            /// and replaces only y.
            /// </summary>
            public Vector3 initialLocalPosition;
            /// <summary>
            /// The wheel's rotation relative to the trailer at setup, which CleanupWheels applies
            /// again.
            /// </summary>
            public Quaternion localRotation;
            public ConfigurableJoint joint;
            /// <summary>
            /// The last anchor accepted by the outlier check; it starts at the initial position.
            /// </summary>
            public Vector3 lastGoodAnchor;
        }
    }
}
