/*
 * Freezes the physics of pallet objects under a tow car or trailer once the load has settled and
 * the player is driving, and later puts back the saved state. Start subscribes to player enter and
 * exit, setting changes and load-stabilized events. Each handler updates the isPlayerInCar and
 * isStabilized flags, then calls Optimize once both hold and at least one of the three
 * optimization switches is on. Optimize records each pallet object's original Rigidbody, collider
 * and script states in objectStates before disabling them. Restore replays those records and
 * empties the dictionary, and isOptimized keeps either from running twice in a row.
 */
using System.Collections.Generic;
using UnityEngine;
using LongHaulOverhaul.Config;
using LongHaulOverhaul.GeneralManagers;
using LongHaulOverhaul.GeneralMonitors;
using LongHaulOverhaul.Utility;

namespace LongHaulOverhaul.VehicleScripts
{
    public class PalletPhysicsOptimizer : MonoBehaviour
    {
        /// <summary>
        /// Saved state of one object from before optimization. RigidbodyChanged marks a body made
        /// kinematic here. The lists hold enabled flags in the order GetComponents returned the
        /// components, and stay null when that category was not touched.
        /// </summary>
        private class OptimizationState
        {
            public bool RigidbodyChanged;
            public bool WasRigidbodyKinematic;
            public List<bool> ColliderStates;
            public List<bool> ScriptStates;
        }

        /// <summary>
        /// True only after an Optimize call that matched at least one pallet object; Restore clears
        /// it.
        /// </summary>
        private bool isOptimized = false;
        private bool isStabilized = false;
        /// <summary>
        /// Set by CheckInitialState either way, set true by OnPlayerEnteredCar, and cleared by
        /// OnPlayerExitedCar.
        /// </summary>
        private bool isPlayerInCar = false;
        /// <summary>
        /// Keys are the objects changed by OptimizeObject. A destroyed key compares equal to null
        /// in Unity and is skipped on restore.
        /// </summary>
        private Dictionary<GameObject, OptimizationState> objectStates = new Dictionary<GameObject, OptimizationState>();
        /// <summary>
        /// For a tow car, the trailers listed for it in TrailerListDataStore; for a trailer, only
        /// itself. TrailerLoadFixer is asked whether every load in this list is stabilized.
        /// </summary>
        private List<GameObject> attachedTrailers;
        /// <summary>
        /// A tow car also gets its pallet colliders disabled, and it stays optimized when the
        /// player exits.
        /// </summary>
        private bool isTowCar = false;

        /// <summary>
        /// Names are matched exactly and case-sensitively. Unity appends "(Clone)" to instantiated
        /// objects, so only spawned copies match.
        /// </summary>
        private static readonly HashSet<string> palletNames = new HashSet<string> { "Raklap(Clone)" };

        private void Start()
        {
            PlayerCarMonitor.OnPlayerEnteredCar += OnPlayerEnteredCar;
            PlayerCarMonitor.OnPlayerExitedCar += OnPlayerExitedCar;
            ConfigManager.SettingChanged += OnSettingChanged;
            TrailerLoadFixer.OnTrailerLoadStabilized += HandleLoadStabilized;
            // Must be set before TryInitializeTrailers, which branches on it.
            isTowCar = GetComponent<carscript>() != null;

            // Unity runs OnEnable before Start on first activation, so this is the first pass that
            // sees isTowCar set.
            TryInitializeTrailers();
            CheckInitialState();
        }

        /// <summary>
        /// Rebuilds the trailer list and re-evaluates the optimize conditions on every activation.
        /// </summary>
        private void OnEnable()
        {
            TryInitializeTrailers();
            CheckInitialState();
        }

        private void OnDestroy()
        {
            PlayerCarMonitor.OnPlayerEnteredCar -= OnPlayerEnteredCar;
            PlayerCarMonitor.OnPlayerExitedCar -= OnPlayerExitedCar;
            ConfigManager.SettingChanged -= OnSettingChanged;
            TrailerLoadFixer.OnTrailerLoadStabilized -= HandleLoadStabilized;
            // Puts pallet components back before the component goes away, since no handler can
            // restore them once the subscriptions above are removed.
            if (isOptimized)
            {
                Restore();
            }
        }

        /// <summary>
        /// Initializes the list of attached trailers based on whether this component is on a tow car or a trailer.
        /// </summary>
        private void TryInitializeTrailers()
        {
            // Replaced rather than cleared, so HandleLoadStabilized always checks against the
            // current list.
            attachedTrailers = new List<GameObject>();

            if (isTowCar)
            {
                int carInstanceID = gameObject.GetInstanceID();
                // OrderedTrailerList is keyed by tow-car instance ID, and Item2 of its value lists
                // trailer instance IDs. GlobalTrailerList maps those IDs to tuples whose Item1 is
                // the trailer object. For example, car 1200 listing [3400, 3500], where 3500 has
                // no entry, adds only the object for 3400.
                if (TrailerListDataStore.OrderedTrailerList != null && TrailerListDataStore.OrderedTrailerList.TryGetValue(carInstanceID, out var tuple))
                {
                    foreach (int trailerId in tuple.Item2)
                    {
                        if (TrailerListDataStore.GlobalTrailerList != null && TrailerListDataStore.GlobalTrailerList.TryGetValue(trailerId, out var trailerInfo) && trailerInfo.Item1 != null)
                        {
                            attachedTrailers.Add(trailerInfo.Item1);
                        }
                    }
                }
            }
            else
            {
                // A trailer handles only its own hierarchy.
                attachedTrailers.Add(gameObject);
            }

            if (attachedTrailers.Count == 0 && ConfigManager.Settings.EnableVerboseLogging)
            {
                DebugLogManager.WriteLog($"[PalletPhysicsOptimizer] {gameObject.name}: No trailers found.", "Verbose");
            }
        }

        /// <summary>
        /// Checks the initial state of the player and stabilization.
        /// </summary>
        private void CheckInitialState()
        {
            // Without a current player car nothing is decided here, and a later enter event
            // supplies the player state instead.
            if (PlayerCarMonitor.CurrentPlayerCar == null)
            {
                if (ConfigManager.Settings.EnableVerboseLogging)
                {
                    DebugLogManager.WriteLog($"[PalletPhysicsOptimizer] {gameObject.name}: Waiting for PlayerCarMonitor.", "Verbose");
                }
                return;
            }

            // Check if player is in the car
            if (isTowCar)
            {
                // For a tow car, the player counts as inside only when the current player car is
                // this very object.
                isPlayerInCar = gameObject == PlayerCarMonitor.CurrentPlayerCar.gameObject;
            }
            else
            {
                isPlayerInCar = IsTrailerAttachedToCar(PlayerCarMonitor.CurrentPlayerCar);
            }

            // Check stabilization
            isStabilized = TrailerLoadFixer.AreAllTrailersStabilized(attachedTrailers);

            // If both conditions are already met, optimize immediately
            if (isStabilized && isPlayerInCar && 
                (ConfigManager.Settings.OptimizePalletOnTowCarRigidbodies || 
                 ConfigManager.Settings.OptimizePalletOnTowCarColliders || 
                 ConfigManager.Settings.OptimizePalletOnTowCarScripts))
            {
                // If this ran again after the states were already frozen, OptimizeObject would
                // record the kinematic and disabled values as the originals.
                if (!isOptimized)
                {
                    Optimize();
                }
            }

            if (ConfigManager.Settings.EnableVerboseLogging)
            {
                DebugLogManager.WriteLog($"[PalletPhysicsOptimizer] {gameObject.name}: Initial state - PlayerInCar: {isPlayerInCar}, Stabilized: {isStabilized}, Trailers: {attachedTrailers.Count}", "Verbose");
            }
        }

        /// <summary>
        /// Only ever sets isPlayerInCar to true, so entering an unrelated vehicle leaves it
        /// unchanged; OnPlayerExitedCar is what clears it.
        /// </summary>
        private void OnPlayerEnteredCar(carscript car)
        {
            if (car == null) return;

            // A tow car matches its own object; a trailer matches when its instance ID is listed
            // under the entered car.
            if (isTowCar && car.gameObject == gameObject)
            {
                isPlayerInCar = true;
            }
            else if (!isTowCar && IsTrailerAttachedToCar(car))
            {
                isPlayerInCar = true;
            }

            if (!isOptimized && isStabilized && isPlayerInCar && 
                (ConfigManager.Settings.OptimizePalletOnTowCarRigidbodies || 
                 ConfigManager.Settings.OptimizePalletOnTowCarColliders || 
                 ConfigManager.Settings.OptimizePalletOnTowCarScripts))
            {
                Optimize();
            }
        }

        private void OnPlayerExitedCar()
        {
            isPlayerInCar = false;
            // A tow car keeps its pallets frozen after the player leaves, until a switch is turned
            // off or the component is destroyed.
            if (isOptimized && !isTowCar) // Only restore for trailers
            {
                Restore();
            }
        }

        private void OnSettingChanged(string fieldName, object newValue)
        {
            // Every setting other than the three optimization switches is ignored.
            if (fieldName != nameof(ConfigManager.Settings.OptimizePalletOnTowCarRigidbodies) &&
                fieldName != nameof(ConfigManager.Settings.OptimizePalletOnTowCarColliders) &&
                fieldName != nameof(ConfigManager.Settings.OptimizePalletOnTowCarScripts))
                return;

            // newValue is cast directly, so these three settings must arrive as booleans.
            bool newBoolValue = (bool)newValue;
            // Turning a switch on while already optimized does nothing, so that category only
            // takes effect on a later Optimize after a Restore.
            if (newBoolValue && !isOptimized && isStabilized && isPlayerInCar)
            {
                Optimize();
            }
            else if (!newBoolValue && isOptimized)
            {
                // Turning any one switch off restores everything, including categories whose
                // switches are still on, and optimization is not rerun here.
                Restore();
            }
        }

        /// <summary>
        /// Scans every tow-car entry for the given car's instance ID and checks whether this
        /// object's ID is in its trailer list. For example, with car 1200 listing [3400], an object
        /// with ID 3400 gets true and any other gets false.
        /// </summary>
        private bool IsTrailerAttachedToCar(carscript car)
        {
            if (car == null || TrailerListDataStore.OrderedTrailerList == null) return false;

            int trailerInstanceID = gameObject.GetInstanceID();
            foreach (var pair in TrailerListDataStore.OrderedTrailerList)
            {
                if (pair.Key == car.gameObject.GetInstanceID() && pair.Value.Item2.Contains(trailerInstanceID))
                {
                    return true;
                }
            }
            return false;
        }

        private void HandleLoadStabilized(GameObject trailer)
        {
            // Events for unrelated trailers are ignored. A matching one triggers a fresh check of
            // all attached trailers, because one settled trailer does not mean the whole set has
            // settled.
            if (attachedTrailers == null || !attachedTrailers.Contains(trailer)) return;

            isStabilized = TrailerLoadFixer.AreAllTrailersStabilized(attachedTrailers);
            if (!isOptimized && isStabilized && isPlayerInCar && 
                (ConfigManager.Settings.OptimizePalletOnTowCarRigidbodies || 
                 ConfigManager.Settings.OptimizePalletOnTowCarColliders || 
                 ConfigManager.Settings.OptimizePalletOnTowCarScripts))
            {
                Optimize();
            }
        }

        private void Optimize()
        {
            if (ConfigManager.Settings.EnableVerboseLogging)
            {
                DebugLogManager.WriteLog($"[PalletPhysicsOptimizer] {gameObject.name}: Starting optimization.", "Verbose");
            }

            // Includes the root itself and inactive children, so pallets that are currently hidden
            // are frozen too.
            Transform[] allTransforms = gameObject.GetComponentsInChildren<Transform>(true);
            int optimizedCount = 0;

            foreach (Transform t in allTransforms)
            {
                GameObject obj = t.gameObject;
                if (obj != null && ShouldOptimizeObject(obj))
                {
                    OptimizeObject(obj);
                    optimizedCount++;
                }
            }

            // When no pallet was found isOptimized stays false, so a later event scans the
            // hierarchy again.
            isOptimized = optimizedCount > 0;
            if (ConfigManager.Settings.EnableVerboseLogging)
            {
                DebugLogManager.WriteLog($"[PalletPhysicsOptimizer] {gameObject.name}: Optimized {optimizedCount} objects.", "Verbose");
            }
        }

        private void Restore()
        {
            if (ConfigManager.Settings.EnableVerboseLogging)
            {
                DebugLogManager.WriteLog($"[PalletPhysicsOptimizer] {gameObject.name}: Starting restore.", "Verbose");
            }

            int restoredCount = 0;
            // Only objects recorded by OptimizeObject are touched, and destroyed ones are neither
            // restored nor counted.
            foreach (var pair in objectStates)
            {
                GameObject obj = pair.Key;
                if (obj != null)
                {
                    RestoreObject(obj, pair.Value);
                    restoredCount++;
                }
            }

            // Clearing here lets the next Optimize record fresh originals instead of mixing them
            // with stale entries.
            objectStates.Clear();
            isOptimized = false;

            if (ConfigManager.Settings.EnableVerboseLogging)
            {
                DebugLogManager.WriteLog($"[PalletPhysicsOptimizer] {gameObject.name}: Restored {restoredCount} objects.", "Verbose");
            }
        }

        /// <summary>
        /// Checks if an object should be optimized based on its name or parent pallet.
        /// </summary>
        private bool ShouldOptimizeObject(GameObject obj)
        {
            if (obj == null) return false;

            string objName = obj.name;
            // Check if the object itself is a pallet
            if (palletNames.Contains(objName))
            {
                if (ConfigManager.Settings.EnableVerboseLogging)
                {
                    DebugLogManager.WriteLog($"[PalletPhysicsOptimizer] Optimizing pallet: {objName}", "Verbose");
                }
                return true;
            }

            // Check if any parent is a pallet
            Transform current = obj.transform.parent;
            // Walks upward from the parent and stops before this component's transform, so
            // anything nested at any depth under a pallet matches. For example, in root → pallet →
            // box, the box matches through its parent, while the root is judged only by the name
            // check above.
            while (current != null && current != transform)
            {
                if (palletNames.Contains(current.gameObject.name))
                {
                    if (ConfigManager.Settings.EnableVerboseLogging)
                    {
                        DebugLogManager.WriteLog($"[PalletPhysicsOptimizer] Optimizing child of pallet: {objName}, parent: {current.gameObject.name}", "Verbose");
                    }
                    return true;
                }
                current = current.parent;
            }

            return false;
        }

        /// <summary>
        /// Optimizes an individual object by disabling physics components.
        /// </summary>
        private void OptimizeObject(GameObject obj)
        {
            // Filled per category; categories that are skipped leave their fields at false and
            // null.
            OptimizationState state = new OptimizationState();

            // Rigidbody optimization: Disable physics
            if (ConfigManager.Settings.OptimizePalletOnTowCarRigidbodies)
            {
                Rigidbody rb = obj.GetComponent<Rigidbody>();
                // Objects with a ConfigurableJoint or the Player tag keep their physics, here and
                // in the collider step.
                if (rb != null && obj.GetComponent<ConfigurableJoint>() == null && !obj.CompareTag("Player"))
                {
                    // The original flag is saved before being overwritten so RestoreObject can put
                    // it back.
                    state.WasRigidbodyKinematic = rb.isKinematic;
                    rb.isKinematic = true;
                    state.RigidbodyChanged = true;
                    if (ConfigManager.Settings.EnableVerboseLogging)
                    {
                        DebugLogManager.WriteLog($"[PalletPhysicsOptimizer] Set {obj.name} Rigidbody to kinematic", "Verbose");
                    }
                }
            }

            // Collider optimization: Disable physics colliders on tow cars
            if (ConfigManager.Settings.OptimizePalletOnTowCarColliders && isTowCar)
            {
                // Colliders are turned off only on a tow car's pallets; on a trailer this step is
                // skipped whatever the switch says.
                Collider[] colliders = obj.GetComponents<Collider>();
                if (colliders.Length > 0 && obj.GetComponent<ConfigurableJoint>() == null && !obj.CompareTag("Player"))
                {
                    state.ColliderStates = new List<bool>();
                    foreach (Collider c in colliders)
                    {
                        // Flags are stored in GetComponents order, and RestoreObject pairs them
                        // back by position.
                        state.ColliderStates.Add(c.enabled);
                        c.enabled = false;
                    }
                    if (ConfigManager.Settings.EnableVerboseLogging)
                    {
                        DebugLogManager.WriteLog($"[PalletPhysicsOptimizer] Disabled {colliders.Length} colliders on {obj.name}", "Verbose");
                    }
                }
            }

            // Script optimization: Disable scripts causing performance issues
            if (ConfigManager.Settings.OptimizePalletOnTowCarScripts)
            {
                MonoBehaviour[] scripts = obj.GetComponents<MonoBehaviour>();
                if (scripts.Length > 0)
                {
                    state.ScriptStates = new List<bool>();
                    foreach (MonoBehaviour script in scripts)
                    {
                        // This component is never disabled. An object tagged Player keeps all its
                        // scripts and is left with an empty but non-null list.
                        if (script != this && !obj.CompareTag("Player")) // Avoid disabling self and player
                        {
                            state.ScriptStates.Add(script.enabled);
                            script.enabled = false;
                        }
                    }
                    if (state.ScriptStates.Count > 0 && ConfigManager.Settings.EnableVerboseLogging)
                    {
                        DebugLogManager.WriteLog($"[PalletPhysicsOptimizer] Disabled {state.ScriptStates.Count} scripts on {obj.name}", "Verbose");
                    }
                }
            }

            if (state.RigidbodyChanged || state.ColliderStates != null || state.ScriptStates != null)
            {
                objectStates[obj] = state;
            }
        }

        /// <summary>
        /// Restores an individual object to its original state.
        /// </summary>
        private void RestoreObject(GameObject obj, OptimizationState state)
        {
            if (obj == null) return;

            // Restore Rigidbody
            if (state.RigidbodyChanged)
            {
                // Each category is restored by what Optimize saved for it, whatever its switch
                // says now.
                Rigidbody rb = obj.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    rb.isKinematic = state.WasRigidbodyKinematic;
                    if (ConfigManager.Settings.EnableVerboseLogging)
                    {
                        DebugLogManager.WriteLog($"[PalletPhysicsOptimizer] Restored {obj.name} Rigidbody kinematic to {state.WasRigidbodyKinematic}", "Verbose");
                    }
                }
            }

            // Restore Colliders
            if (state.ColliderStates != null)
            {
                Collider[] colliders = obj.GetComponents<Collider>();
                // Flags are applied by position and the loop stops at the shorter length. For
                // example, with 3 recorded flags and 4 colliders present, the first three are
                // restored and the fourth is left as it is.
                for (int i = 0; i < colliders.Length && i < state.ColliderStates.Count; i++)
                {
                    colliders[i].enabled = state.ColliderStates[i];
                }
                if (ConfigManager.Settings.EnableVerboseLogging)
                {
                    DebugLogManager.WriteLog($"[PalletPhysicsOptimizer] Restored {colliders.Length} colliders on {obj.name}", "Verbose");
                }
            }

            // Restore Scripts
            if (state.ScriptStates != null)
            {
                MonoBehaviour[] scripts = obj.GetComponents<MonoBehaviour>();
                // Scripts are paired by position in the same way, and this component is skipped.
                for (int i = 0; i < scripts.Length && i < state.ScriptStates.Count; i++)
                {
                    if (scripts[i] != this)
                    {
                        scripts[i].enabled = state.ScriptStates[i];
                    }
                }
                if (state.ScriptStates.Count > 0 && ConfigManager.Settings.EnableVerboseLogging)
                {
                    DebugLogManager.WriteLog($"[PalletPhysicsOptimizer] Restored {state.ScriptStates.Count} scripts on {obj.name}", "Verbose");
                }
            }
        }
    }
}
