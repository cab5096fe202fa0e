/*
 * Puts the cargo under a trailer to sleep while the player drives a car that tows it, and wakes it
 * again on exit, on setting changes or on destruction. Events from PlayerCarMonitor,
 * TrailerLoadFixer and ConfigManager set the isPlayerInCar and isStabilized flags. Each handler
 * calls Optimize only when both flags hold and at least one of the three OptimizeTrailer settings
 * is on. Optimize walks every descendant transform and skips whitelisted paths, and OptimizeObject
 * saves each object's prior rigidbody, collider and script states into objectStates before
 * changing them; Restore writes those states back and empties the dictionary. Optimization asked
 * for while Time.timeScale is zero is deferred to Update, and isPlayerInCarGlobal and the
 * lastConfig snapshot are static, so every instance shares them.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using LongHaulOverhaul.Config;
using LongHaulOverhaul.GeneralManagers;
using LongHaulOverhaul.Utility;
using LongHaulOverhaul.GeneralMonitors;

namespace LongHaulOverhaul.VehicleScripts
{
    public class ItemOnTrailerOptimizer : MonoBehaviour
    {
        /// <summary>
        /// Saved state of one object from before optimization. RigidbodyChanged marks a body this
        /// optimizer made kinematic, the only kind RestoreObject writes back. ColliderStates and
        /// ScriptStates are positional: entry i belongs to the i-th component GetComponents
        /// returned at save time, so RestoreObject relies on the same component order.
        /// </summary>
        private class OptimizationState
        {
            public bool RigidbodyChanged;
            public bool WasRigidbodyKinematic;
            public List<bool> ColliderStates;
            public List<bool> ScriptStates;
        }

        /// <summary>
        /// Set by Optimize and OptimizeColliders and cleared by Restore and RestoreColliders. The
        /// handlers check it so they optimize only from the awake state and restore only from the
        /// optimized one.
        /// </summary>
        private bool isOptimized;
        /// <summary>
        /// True once TrailerLoadFixer reports this trailer's load as settled; no optimization
        /// starts while it is false.
        /// </summary>
        private bool isStabilized;
        private bool isPlayerInCar;
        /// <summary>
        /// Null until LateStart runs, which HandleLoadStabilized checks; after that it holds only
        /// this component's own object.
        /// </summary>
        private List<GameObject> attachedTrailers;
        /// <summary>
        /// Keys are the objects that were actually changed, and Restore walks only these, so
        /// untouched objects are never written back.
        /// </summary>
        private Dictionary<GameObject, OptimizationState> objectStates = new Dictionary<GameObject, OptimizationState>();
        /// <summary>
        /// Raised when optimization is asked for during a pause; Update runs it on the first frame
        /// in which time flows.
        /// </summary>
        private bool deferredOptimize = false;
        private bool deferredRestore = false;
        /// <summary>
        /// Static, so shared by all trailers: the first instance to see the player's car state
        /// change flips it, and CheckInitialState in the other instances then finds no change to
        /// act on.
        /// </summary>
        private static bool isPlayerInCarGlobal = false;

        // Config change tracking
        private static bool lastConfigRigidbodies;
        /// <summary>
        /// Together with the field above, a static snapshot of the three settings as
        /// OnSettingChanged last applied them. CheckInitialState compares it with the live settings
        /// to catch changes no instance acted on.
        /// </summary>
        private static bool lastConfigColliders;
        private static bool lastConfigScripts;

        /// <summary>
        /// Subscribed in Awake, so car and setting events arrive even while the component is
        /// disabled; OnDestroy removes every handler, because the static events would otherwise
        /// keep calling a destroyed component.
        /// </summary>
        private void Awake()
        {
            PlayerCarMonitor.OnPlayerEnteredCar += OnPlayerEnteredCar;
            PlayerCarMonitor.OnPlayerExitedCar += OnPlayerExitedCar;
            ConfigManager.SettingChanged += OnSettingChanged;
        }

        private void Start()
        {
            // Stabilization events are only heard from Start on; LateStart catches a load that
            // settled earlier through AreAllTrailersStabilized.
            TrailerLoadFixer.OnTrailerLoadStabilized += HandleLoadStabilized;
            StartCoroutine(LateStart());
        }

        /// <summary>
        /// Each enable reruns the delayed initial check, so a re-enabled trailer resyncs its flags
        /// with the current car.
        /// </summary>
        private void OnEnable()
        {
            StartCoroutine(LateStart());
        }

        /// <summary>
        /// Disabling changes nothing: frozen items stay frozen until an exit, a setting change or a
        /// destroy restores them.
        /// </summary>
        private void OnDisable() { }

        private void OnDestroy()
        {
            PlayerCarMonitor.OnPlayerEnteredCar -= OnPlayerEnteredCar;
            PlayerCarMonitor.OnPlayerExitedCar -= OnPlayerExitedCar;
            ConfigManager.SettingChanged -= OnSettingChanged;
            TrailerLoadFixer.OnTrailerLoadStabilized -= HandleLoadStabilized;
            // Puts frozen items back so they are not left kinematic, without colliders or with
            // scripts off after the trailer goes away.
            Restore();
        }

        /// <summary>
        /// Deferred work runs only once time flows again. The else chain runs at most one deferred
        /// action per frame and checks optimization first.
        /// </summary>
        private void Update()
        {
            if (Time.timeScale > 0f)
            {
                if (deferredOptimize)
                {
                    deferredOptimize = false;
                    Optimize();
                }
                else if (deferredRestore)
                {
                    deferredRestore = false;
                    Restore();
                }
            }
        }

        private IEnumerator LateStart()
        {
            // Gives the car monitor up to 50 frames to report a car, one frame per yield. If none
            // appears, CheckInitialState still runs and returns early.
            int maxWaitFrames = 50;
            for (int i = 0; i < maxWaitFrames && PlayerCarMonitor.CurrentPlayerCar == null; i++)
            {
                yield return null;
            }

            TryInitializeTrailers();
            CheckInitialState();
        }

        private void TryInitializeTrailers()
        {
            // The trailer is the object this component sits on, so the list has a single entry and
            // stabilization is checked for this trailer alone.
            attachedTrailers = new List<GameObject> { gameObject };

            if (attachedTrailers.Count == 0 && ConfigManager.Settings.EnableVerboseLogging)
            {
                DebugLogManager.WriteLog($"[ItemOnTrailerOptimizer] {gameObject.name}: No trailer found.", "Verbose");
            }
        }

        /// <summary>
        /// Brings this instance in line with the world after startup. It works out whether its
        /// trailer hangs behind the player's car, reapplies settings changed unseen, and undoes an
        /// optimization whose conditions no longer hold.
        /// </summary>
        private void CheckInitialState()
        {
            if (PlayerCarMonitor.CurrentPlayerCar == null)
            {
                if (ConfigManager.Settings.EnableVerboseLogging)
                {
                    DebugLogManager.WriteLog($"[ItemOnTrailerOptimizer] {gameObject.name}: Waiting for PlayerCarMonitor.", "Verbose");
                }
                return;
            }

            isPlayerInCar = IsTrailerAttachedToCar(PlayerCarMonitor.CurrentPlayerCar);
            // Only a change against the shared static flag calls a handler. Example: two trailers
            // hang behind the same car; the first sets the flag to true and calls
            // OnPlayerEnteredCar, and the second reads true against true and skips the call.
            if (isPlayerInCar != isPlayerInCarGlobal)
            {
                isPlayerInCarGlobal = isPlayerInCar;
                if (isPlayerInCar)
                {
                    // isStabilized is refreshed only further down, so this call sees the value
                    // left by earlier events, and on a first start it does not optimize yet; the
                    // check after the config block does.
                    OnPlayerEnteredCar(PlayerCarMonitor.CurrentPlayerCar);
                }
                else
                {
                    OnPlayerExitedCar();
                }
            }

            isStabilized = TrailerLoadFixer.AreAllTrailersStabilized(attachedTrailers);

            // Force re-optimization if config changed
            if (lastConfigRigidbodies != ConfigManager.Settings.OptimizeTrailerRigidbodies ||
                lastConfigColliders != ConfigManager.Settings.OptimizeTrailerColliders ||
                lastConfigScripts != ConfigManager.Settings.OptimizeTrailerScripts)
            {
                // An empty field name makes OnSettingChanged treat all three settings as changed:
                // it records a new snapshot, decides about colliders again, and then optimizes or
                // restores as a whole.
                OnSettingChanged("", null);
            }

            // A load that settled before this instance heard the stabilized event is optimized
            // here, as that event would have done.
            if (isPlayerInCar && !isOptimized)
            {
                OnPlayerEnteredCar(PlayerCarMonitor.CurrentPlayerCar);
            }

            // Restore if not optimal and conditions are met
            if (objectStates.Count > 0 &&
                (!isPlayerInCar || !isStabilized ||
                 (!ConfigManager.Settings.OptimizeTrailerRigidbodies &&
                  !ConfigManager.Settings.OptimizeTrailerColliders &&
                  !ConfigManager.Settings.OptimizeTrailerScripts)))
            {
                // Saved states exist, but the player left, the load is not settled or every
                // optimization is off, so the items go back to physics.
                Restore();
            }

            if (ConfigManager.Settings.EnableVerboseLogging)
            {
                DebugLogManager.WriteLog($"[ItemOnTrailerOptimizer] {gameObject.name}: Initial state - PlayerInCar: {isPlayerInCar}, Stabilized: {isStabilized}, Trailers: {attachedTrailers.Count}", "Verbose");
            }
        }

        /// <summary>
        /// The static event reaches every trailer, and only one whose ID is listed under this car
        /// sets the flags. A trailer that is not listed keeps its previous isPlayerInCar.
        /// </summary>
        private void OnPlayerEnteredCar(carscript car)
        {
            if (car == null) return;
            if (IsTrailerAttachedToCar(car))
            {
                isPlayerInCar = true;
                isPlayerInCarGlobal = true;
            }
            if (!isOptimized && isStabilized && isPlayerInCar &&
                (ConfigManager.Settings.OptimizeTrailerRigidbodies ||
                 ConfigManager.Settings.OptimizeTrailerColliders ||
                 ConfigManager.Settings.OptimizeTrailerScripts))
            {
                Optimize();
            }
        }

        /// <summary>
        /// Restores on any exit, whichever car was left, and clears the shared flag for every
        /// instance.
        /// </summary>
        private void OnPlayerExitedCar()
        {
            isPlayerInCar = false;
            isPlayerInCarGlobal = false;
            Restore();
        }

        private void OnSettingChanged(string fieldName, object newValue)
        {
            // Ignores unrelated settings; the empty name is the catch-all call from
            // CheckInitialState.
            if (fieldName != nameof(ConfigManager.Settings.OptimizeTrailerRigidbodies) &&
                fieldName != nameof(ConfigManager.Settings.OptimizeTrailerColliders) &&
                fieldName != nameof(ConfigManager.Settings.OptimizeTrailerScripts) &&
                fieldName != "")
            {
                return;
            }

            // The snapshot is taken before acting, so CheckInitialState does not replay the same
            // change.
            lastConfigRigidbodies = ConfigManager.Settings.OptimizeTrailerRigidbodies;
            lastConfigColliders = ConfigManager.Settings.OptimizeTrailerColliders;
            lastConfigScripts = ConfigManager.Settings.OptimizeTrailerScripts;

            // Colliders get their own pass because toggling them needs a full restore and
            // refreeze. Example: colliders are switched off while optimized; RestoreColliders
            // restores every saved state and clears isOptimized, and if rigidbodies are still on,
            // shouldOptimize below is true and Optimize refreezes without touching colliders.
            if (fieldName == nameof(ConfigManager.Settings.OptimizeTrailerColliders) || fieldName == "")
            {
                if (ConfigManager.Settings.OptimizeTrailerColliders && isPlayerInCar && isStabilized)
                {
                    // OptimizeColliders also sets isOptimized, so after it has run the Optimize
                    // call below is skipped.
                    OptimizeColliders();
                }
                else
                {
                    RestoreColliders();
                }
            }

            bool shouldOptimize = isPlayerInCar && isStabilized &&
                                 (ConfigManager.Settings.OptimizeTrailerRigidbodies ||
                                  ConfigManager.Settings.OptimizeTrailerColliders ||
                                  ConfigManager.Settings.OptimizeTrailerScripts);
            if (shouldOptimize && !isOptimized)
            {
                Optimize();
            }
            else if (!shouldOptimize && isOptimized)
            {
                Restore();
            }

            if (ConfigManager.Settings.EnableVerboseLogging)
            {
                DebugLogManager.WriteLog($"[ItemOnTrailerOptimizer] {gameObject.name}: Config changed - Rigidbodies: {lastConfigRigidbodies}, Colliders: {lastConfigColliders}, Scripts: {lastConfigScripts}", "Verbose");
            }
        }

        /// <summary>
        /// OrderedTrailerList maps a car's instance ID to a tuple whose Item2 lists the instance
        /// IDs of its trailers. A match needs this car's key with this object's ID in that list; a
        /// null car or list counts as not attached.
        /// </summary>
        private bool IsTrailerAttachedToCar(carscript car)
        {
            if (car == null || TrailerListDataStore.OrderedTrailerList == null)
                return false;

            int trailerInstanceId = gameObject.GetInstanceID();
            foreach (KeyValuePair<int, Tuple<carscript, List<int>>> entry in TrailerListDataStore.OrderedTrailerList)
            {
                if (entry.Key == car.gameObject.GetInstanceID() && entry.Value.Item2.Contains(trailerInstanceId))
                {
                    return true;
                }
            }
            return false;
        }

        private void HandleLoadStabilized(GameObject trailer)
        {
            // Events for other trailers, and events that arrive before LateStart builds the list,
            // are ignored.
            if (attachedTrailers == null || !attachedTrailers.Contains(trailer))
            {
                return;
            }

            isStabilized = TrailerLoadFixer.AreAllTrailersStabilized(attachedTrailers);
            if (!isOptimized && isStabilized && isPlayerInCar &&
                (ConfigManager.Settings.OptimizeTrailerRigidbodies ||
                 ConfigManager.Settings.OptimizeTrailerColliders ||
                 ConfigManager.Settings.OptimizeTrailerScripts))
            {
                Optimize();
            }
        }

        private void Optimize()
        {
            // Physics state is not changed while paused: the flag is raised, any pending restore
            // is dropped, and Update calls back here once timeScale is above zero.
            if (Time.timeScale == 0f)
            {
                deferredOptimize = true;
                deferredRestore = false;
                if (ConfigManager.Settings.EnableVerboseLogging)
                {
                    DebugLogManager.WriteLog($"[ItemOnTrailerOptimizer] {gameObject.name}: Deferring optimization due to pause.", "Verbose");
                }
                return;
            }

            if (ConfigManager.Settings.EnableVerboseLogging)
            {
                DebugLogManager.WriteLog($"[ItemOnTrailerOptimizer] {gameObject.name}: Starting optimization.", "Verbose");
            }

            // Passing true includes inactive descendants, and the result also contains this object
            // itself, so the trailer root and disabled cargo are handled too.
            Transform[] allChildren = gameObject.GetComponentsInChildren<Transform>(true);
            int objectsOptimized = 0;

            foreach (Transform child in allChildren)
            {
                GameObject obj = child.gameObject;
                if (obj != null && ShouldOptimizeObject(obj))
                {
                    // Here colliders follow the setting; OptimizeObject reads the rigidbody and
                    // script settings itself.
                    OptimizeObject(obj, ConfigManager.Settings.OptimizeTrailerColliders);
                    objectsOptimized++;
                }
            }

            // The count covers every non-whitelisted object handed over, whether or not anything
            // on it changed.
            isOptimized = objectsOptimized > 0;
            deferredOptimize = false;

            if (ConfigManager.Settings.EnableVerboseLogging)
            {
                DebugLogManager.WriteLog($"[ItemOnTrailerOptimizer] {gameObject.name}: Optimized {objectsOptimized} objects.", "Verbose");
            }
        }

        /// <summary>
        /// The same walk as Optimize, except that colliders are always disabled; the rigidbody and
        /// script settings still apply inside OptimizeObject.
        /// </summary>
        private void OptimizeColliders()
        {
            if (Time.timeScale == 0f)
            {
                deferredOptimize = true;
                deferredRestore = false;
                if (ConfigManager.Settings.EnableVerboseLogging)
                {
                    DebugLogManager.WriteLog($"[ItemOnTrailerOptimizer] {gameObject.name}: Deferring collider optimization due to pause.", "Verbose");
                }
                return;
            }

            if (ConfigManager.Settings.EnableVerboseLogging)
            {
                DebugLogManager.WriteLog($"[ItemOnTrailerOptimizer] {gameObject.name}: Starting collider optimization.", "Verbose");
            }

            Transform[] allChildren = gameObject.GetComponentsInChildren<Transform>(true);
            int objectsOptimized = 0;

            foreach (Transform child in allChildren)
            {
                GameObject obj = child.gameObject;
                if (obj != null && ShouldOptimizeObject(obj))
                {
                    OptimizeObject(obj, true);
                    objectsOptimized++;
                }
            }

            // Saved states left from an earlier pass also count as optimized.
            isOptimized = objectsOptimized > 0 || objectStates.Count > 0;
            deferredOptimize = false;

            if (ConfigManager.Settings.EnableVerboseLogging)
            {
                DebugLogManager.WriteLog($"[ItemOnTrailerOptimizer] {gameObject.name}: Optimized colliders for {objectsOptimized} objects.", "Verbose");
            }
        }

        /// <summary>
        /// Walks only the saved objects. Destroyed ones compare equal to null in Unity, so they are
        /// skipped and then dropped by Clear.
        /// </summary>
        private void Restore()
        {
            if (ConfigManager.Settings.EnableVerboseLogging)
            {
                DebugLogManager.WriteLog($"[ItemOnTrailerOptimizer] {gameObject.name}: Starting restore.", "Verbose");
            }

            int objectsRestored = 0;
            foreach (KeyValuePair<GameObject, OptimizationState> stateEntry in objectStates)
            {
                GameObject obj = stateEntry.Key;
                if (obj != null)
                {
                    RestoreObject(obj, stateEntry.Value, true);
                    objectsRestored++;
                }
            }

            objectStates.Clear();
            isOptimized = false;
            deferredRestore = false;
            deferredOptimize = false;

            if (ConfigManager.Settings.EnableVerboseLogging)
            {
                DebugLogManager.WriteLog($"[ItemOnTrailerOptimizer] {gameObject.name}: Restored {objectsRestored} objects.", "Verbose");
            }
        }

        /// <summary>
        /// Restores everything, rigidbodies and scripts included, not just colliders;
        /// OnSettingChanged relies on the Optimize that follows to refreeze what the settings still
        /// ask for.
        /// </summary>
        private void RestoreColliders()
        {
            if (ConfigManager.Settings.EnableVerboseLogging)
            {
                DebugLogManager.WriteLog($"[ItemOnTrailerOptimizer] {gameObject.name}: Starting collider restore.", "Verbose");
            }

            int objectsRestored = 0;
            foreach (KeyValuePair<GameObject, OptimizationState> stateEntry in objectStates)
            {
                GameObject obj = stateEntry.Key;
                if (obj != null)
                {
                    RestoreObject(obj, stateEntry.Value, true);
                    objectsRestored++;
                }
            }

            objectStates.Clear();
            isOptimized = false;
            deferredRestore = false;

            if (ConfigManager.Settings.EnableVerboseLogging)
            {
                DebugLogManager.WriteLog($"[ItemOnTrailerOptimizer] {gameObject.name}: Restored colliders for {objectsRestored} objects.", "Verbose");
            }
        }

        /// <summary>
        /// Whitelist entries must match the GetFullPath string exactly.
        /// </summary>
        private bool ShouldOptimizeObject(GameObject obj)
        {
            if (obj == null) return false;
            string fullPath = GetFullPath(obj.transform);
            if (ItemOnTrailerOptimizerWhitelist.WhitelistedPaths.Contains(fullPath))
            {
                if (ConfigManager.Settings.EnableVerboseLogging)
                {
                    DebugLogManager.WriteLog($"[ItemOnTrailerOptimizer] Skipping optimization for whitelisted item: {fullPath}", "Verbose");
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds a slash-joined path up to, but not including, this object. Example: a box at
        /// Trailer/Cargo/Box gives Cargo/Box. For this object itself the loop never meets it, so it
        /// climbs to the scene root.
        /// </summary>
        private string GetFullPath(Transform transform)
        {
            string path = transform.name;
            Transform parent = transform.parent;
            while (parent != null && parent != gameObject.transform)
            {
                path = $"{parent.name}/{path}";
                parent = parent.parent;
            }
            return path;
        }

        private void OptimizeObject(GameObject obj, bool optimizeColliders)
        {
            // Reuses an existing entry, so a later pass such as OptimizeColliders after Optimize
            // adds to the same saved state.
            OptimizationState state = objectStates.ContainsKey(obj) ? objectStates[obj] : new OptimizationState();

            if (ConfigManager.Settings.OptimizeTrailerRigidbodies)
            {
                Rigidbody rb = obj.GetComponent<Rigidbody>();
                // Bodies that are already kinematic are left alone and not marked as changed.
                if (rb != null && !rb.isKinematic)
                {
                    // Inside this branch the body was dynamic, so false is recorded and restoring
                    // makes it dynamic again.
                    state.WasRigidbodyKinematic = rb.isKinematic;
                    rb.isKinematic = true;
                    state.RigidbodyChanged = true;
                    if (ConfigManager.Settings.EnableVerboseLogging)
                    {
                        DebugLogManager.WriteLog($"[ItemOnTrailerOptimizer] Set {obj.name} Rigidbody to kinematic", "Verbose");
                    }
                }
            }

            if (optimizeColliders)
            {
                Collider[] colliders = obj.GetComponents<Collider>();
                if (colliders.Length > 0)
                {
                    // Cleared and refilled in GetComponents order on every pass, one flag per
                    // collider.
                    state.ColliderStates = state.ColliderStates ?? new List<bool>();
                    state.ColliderStates.Clear();
                    foreach (Collider col in colliders)
                    {
                        state.ColliderStates.Add(col.enabled);
                        col.enabled = false;
                    }
                    if (ConfigManager.Settings.EnableVerboseLogging)
                    {
                        DebugLogManager.WriteLog($"[ItemOnTrailerOptimizer] Disabled {colliders.Length} colliders on {obj.name}", "Verbose");
                    }
                }
            }

            // Scripts already saved by an earlier pass keep their first flags, since they are
            // disabled by now.
            if (ConfigManager.Settings.OptimizeTrailerScripts && state.ScriptStates == null)
            {
                MonoBehaviour[] scripts = obj.GetComponents<MonoBehaviour>();
                if (scripts.Length > 0)
                {
                    state.ScriptStates = state.ScriptStates ?? new List<bool>();
                    state.ScriptStates.Clear();
                    foreach (MonoBehaviour script in scripts)
                    {
                        // This optimizer is skipped so it keeps running, and its slot is left out
                        // of ScriptStates; RestoreObject skips it the same way. Example:
                        // components A, this, B save two flags, and restore maps index 0 to A and
                        // index 1 to B.
                        if (script != this)
                        {
                            state.ScriptStates.Add(script.enabled);
                            script.enabled = false;
                        }
                    }
                    if (state.ScriptStates.Count > 0 && ConfigManager.Settings.EnableVerboseLogging)
                    {
                        DebugLogManager.WriteLog($"[ItemOnTrailerOptimizer] Disabled {state.ScriptStates.Count} scripts on {obj.name}", "Verbose");
                    }
                }
            }

            // An entry is stored when the body was switched or any state list was created, even an
            // empty one, so Restore will visit the object.
            if (state.RigidbodyChanged || state.ColliderStates != null || state.ScriptStates != null)
            {
                objectStates[obj] = state;
            }
        }

        private void RestoreObject(GameObject obj, OptimizationState state, bool restoreColliders)
        {
            if (obj == null) return;

            // Applied only to a body that OptimizeObject made kinematic, whatever the setting says
            // now, and to whatever body the object has then.
            if (state.RigidbodyChanged)
            {
                Rigidbody rb = obj.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    rb.isKinematic = state.WasRigidbodyKinematic;
                    if (ConfigManager.Settings.EnableVerboseLogging)
                    {
                        DebugLogManager.WriteLog($"[ItemOnTrailerOptimizer] Restored {obj.name} Rigidbody kinematic to {state.WasRigidbodyKinematic}", "Verbose");
                    }
                }
            }

            if (restoreColliders && state.ColliderStates != null)
            {
                Collider[] colliders = obj.GetComponents<Collider>();
                // Flags are matched by index and bounded by both lengths, so adding or removing a
                // collider in between cannot run past either collection.
                for (int i = 0; i < colliders.Length && i < state.ColliderStates.Count; i++)
                {
                    colliders[i].enabled = state.ColliderStates[i];
                }
                if (ConfigManager.Settings.EnableVerboseLogging)
                {
                    DebugLogManager.WriteLog($"[ItemOnTrailerOptimizer] Restored {colliders.Length} colliders on {obj.name}", "Verbose");
                }
            }

            // Saved script states are written back whatever the setting says now.
            if (state.ScriptStates != null)
            {
                MonoBehaviour[] scripts = obj.GetComponents<MonoBehaviour>();
                int stateIndex = 0;
                // stateIndex advances only on scripts other than this one, matching the slot that
                // OptimizeObject left out when saving.
                for (int i = 0; i < scripts.Length && stateIndex < state.ScriptStates.Count; i++)
                {
                    if (scripts[i] != this)
                    {
                        scripts[i].enabled = state.ScriptStates[stateIndex];
                        stateIndex++;
                    }
                }
                if (state.ScriptStates.Count > 0 && ConfigManager.Settings.EnableVerboseLogging)
                {
                    DebugLogManager.WriteLog($"[ItemOnTrailerOptimizer] Restored {state.ScriptStates.Count} scripts on {obj.name}", "Verbose");
                }
            }
        }
    }
}
