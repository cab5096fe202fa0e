/*
 * Hides the cargo pallet renderers of one car while the player is in it and the setting allows it.
 * Otherwise it puts every renderer back to the enabled state it had at start. Start takes a
 * snapshot of the renderers, their states and their blacklisted ancestry, looks up the car's
 * trailers, then subscribes to setting, load and player events. No renderer is touched until the
 * load counts as stabilized, either at start or when the last attached trailer reports in. After
 * that every event recomputes visibility through UpdateRenderers, and OnDestroy unsubscribes and
 * restores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LongHaulOverhaul.Config;
using LongHaulOverhaul.GeneralManagers;
using LongHaulOverhaul.GeneralMonitors;
using LongHaulOverhaul.Utility;
using UnityEngine;

namespace LongHaulOverhaul.VehicleScripts
{
    /// <summary>
    /// MonoBehaviour that hides pallet renderers on a car while the player drives it
    /// and restores their original visibility otherwise.
    /// </summary>
    public class CarRenderOptimizer : MonoBehaviour
    {
        /// <summary>
        /// Exact, case-sensitive names; a renderer is hidden when its own name or the name of any
        /// ancestor below the car root is in this set.
        /// </summary>
        private static readonly HashSet<string> blacklistedItems = new HashSet<string> { "Raklap(Clone)" };
        /// <summary>
        /// renderers and originalStates are parallel by index: originalStates[i] is the enabled
        /// flag renderers[i] had when Start ran.
        /// </summary>
        private Renderer[] renderers;
        private List<bool> originalStates;
        /// <summary>
        /// Filled in Start, so culling never walks the hierarchy again on later events.
        /// </summary>
        private Dictionary<Renderer, bool> isUnderRaklapClone;
        /// <summary>
        /// Only ever set to true; until then events update isPlayerInCar but leave renderers alone.
        /// </summary>
        private bool isStabilized;
        private bool isPlayerInCar;
        /// <summary>
        /// Filled once in Start; trailers attached later are not picked up.
        /// </summary>
        private List<GameObject> attachedTrailers;

        private void Start()
        {
            if (ConfigManager.Settings.EnableDebugLogging)
            {
                DebugLogManager.WriteLog($"[CarRenderOptimizer] Initialized for car: {gameObject.name}", "Debug");
            }

            // The array is fixed here: renderers on inactive children, or added later, are never
            // hidden or restored.
            renderers = GetComponentsInChildren<Renderer>();
            originalStates = new List<bool>(renderers.Length);
            isUnderRaklapClone = new Dictionary<Renderer, bool>(renderers.Length);

            foreach (var renderer in renderers)
            {
                originalStates.Add(renderer.enabled);
                bool underRaklap = false;
                // The walk starts at the parent and stops before the car's own transform, so
                // neither the renderer's own name nor the root's name is checked here. Example:
                // Body/Raklap(Clone)/Plank marks Plank as underRaklap.
                for (Transform parent = renderer.transform.parent; parent != null && parent != transform; parent = parent.parent)
                {
                    if (blacklistedItems.Contains(parent.gameObject.name))
                    {
                        underRaklap = true;
                        break;
                    }
                }
                isUnderRaklapClone[renderer] = underRaklap;
            }

            attachedTrailers = new List<GameObject>();
            int carId = gameObject.GetInstanceID();
            // Item2 holds trailer IDs; IDs missing from GlobalTrailerList are skipped, so this
            // list can be shorter than the car's trailer count.
            if (TrailerListDataStore.OrderedTrailerList.TryGetValue(carId, out var tupleValue))
            {
                foreach (var trailerId in tupleValue.Item2)
                {
                    if (TrailerListDataStore.GlobalTrailerList.TryGetValue(trailerId, out var trailerTuple))
                    {
                        attachedTrailers.Add(trailerTuple.Item1);
                    }
                }
            }

            LogAllRenderers();

            // These are static events, so OnDestroy must remove each handler, or a destroyed
            // component would stay referenced and keep being called.
            ConfigManager.SettingChanged += OnSettingChanged;
            TrailerLoadFixer.OnTrailerLoadStabilized += HandleLoadStabilized;
            PlayerCarMonitor.OnPlayerEnteredCar += OnPlayerEnteredCar;
            PlayerCarMonitor.OnPlayerExitedCar += OnPlayerExitedCar;
            // Reads the current car directly because the enter event may have fired before this
            // component started.
            isPlayerInCar = PlayerCarMonitor.CurrentPlayerCar != null && gameObject.GetInstanceID() == PlayerCarMonitor.CurrentPlayerCarID;

            // Covers loads that stabilized before Start, for which HandleLoadStabilized would
            // never be called.
            if (TrailerLoadFixer.AreAllTrailersStabilized(attachedTrailers))
            {
                isStabilized = true;
                UpdateRenderers();
            }
        }

        private void OnEnable()
        {
            // Unity calls OnEnable before Start on first activation; isStabilized is still false
            // then, so the unfilled renderers array is not touched.
            isPlayerInCar = PlayerCarMonitor.CurrentPlayerCar != null && gameObject.GetInstanceID() == PlayerCarMonitor.CurrentPlayerCarID;
            if (isStabilized)
            {
                UpdateRenderers();
            }
        }

        private void OnDestroy()
        {
            ConfigManager.SettingChanged -= OnSettingChanged;
            TrailerLoadFixer.OnTrailerLoadStabilized -= HandleLoadStabilized;
            PlayerCarMonitor.OnPlayerEnteredCar -= OnPlayerEnteredCar;
            PlayerCarMonitor.OnPlayerExitedCar -= OnPlayerExitedCar;
            // Restores even if nothing was culled, so a removed optimizer never leaves renderers
            // hidden.
            RestoreRenderers();
            if (ConfigManager.Settings.EnableDebugLogging)
            {
                DebugLogManager.WriteLog($"[CarRenderOptimizer] Destroyed and visibility restored for car: {gameObject.name}", "Debug");
            }
        }

        private void OnSettingChanged(string fieldName, object newValue)
        {
            // Other settings are ignored; UpdateRenderers reads the new value from
            // ConfigManager.Settings, not from newValue.
            if (fieldName == nameof(ConfigManager.Settings.HideObjectsWhileDriving))
            {
                if (ConfigManager.Settings.EnableDebugLogging)
                {
                    DebugLogManager.WriteLog($"[CarRenderOptimizer] HideObjectsWhileDriving changed to {newValue} for {gameObject.name}", "Debug");
                }
                if (isStabilized)
                {
                    UpdateRenderers();
                }
            }
        }

        private void OnPlayerEnteredCar(carscript car)
        {
            // Compared by instance ID because the event carries the car script; entering another
            // car leaves this flag unchanged.
            if (car != null && car.gameObject.GetInstanceID() == gameObject.GetInstanceID())
            {
                isPlayerInCar = true;
                if (isStabilized)
                {
                    UpdateRenderers();
                }
            }
        }

        private void OnPlayerExitedCar()
        {
            // The exit event carries no car, so every instance clears its flag, including cars the
            // player was never in.
            isPlayerInCar = false;
            if (isStabilized)
            {
                UpdateRenderers();
            }
        }

        private void HandleLoadStabilized(GameObject trailer)
        {
            // Reacts only to this car's trailers, and only once all of them report stabilized; a
            // car with no resolved trailers never passes the Contains check.
            if (attachedTrailers.Contains(trailer) && TrailerLoadFixer.AreAllTrailersStabilized(attachedTrailers))
            {
                isStabilized = true;
                UpdateRenderers();
            }
        }

        private void UpdateRenderers()
        {
            // Hiding needs both the setting and the player in this car; every other combination
            // restores.
            if (ConfigManager.Settings.HideObjectsWhileDriving && isPlayerInCar)
            {
                CullRenderers();
            }
            else
            {
                RestoreRenderers();
            }
        }

        private void LogAllRenderers()
        {
            if (!ConfigManager.Settings.EnableDebugLogging)
            {
                return;
            }

            DebugLogManager.WriteLog($"[CarRenderOptimizer] Logging all renderers for car: {gameObject.name}", "Debug");
            foreach (var renderer in renderers)
            {
                string objectName = renderer.gameObject.name;
                string parentName = renderer.transform.parent?.name ?? "None";
                DebugLogManager.WriteLog($"[CarRenderOptimizer] Renderer: {objectName}, Parent: {parentName}, Enabled: {renderer.enabled}", "Debug");
            }
        }

        private void CullRenderers()
        {
            int culledCount = 0;
            for (int i = 0; i < renderers.Length; i++)
            {
                var renderer = renderers[i];
                // Destroyed Unity objects compare equal to null, so removed renderers are skipped
                // before the dictionary lookup.
                if (renderer == null) continue;

                string objectName = renderer.gameObject.name;
                bool isBlacklisted = blacklistedItems.Contains(objectName);
                bool underRaklap = isUnderRaklapClone[renderer];

                // Non-matching renderers are left as they are, not reset to their snapshot.
                // Example: 12 renderers with 4 matching gives a summary of kept 8, disabled 4.
                if (isBlacklisted || underRaklap)
                {
                    renderer.enabled = false; // Disable blacklisted items or those under Raklap(Clone)
                    culledCount++;
                    if (ConfigManager.Settings.EnableDebugLogging)
                    {
                        DebugLogManager.WriteLog($"[CarRenderOptimizer] Disabled renderer: {objectName}, Parent: {renderer.transform.parent?.name ?? "None"}, Enabled: {renderer.enabled}", "Debug");
                    }
                }
                else
                {
                    if (ConfigManager.Settings.EnableDebugLogging)
                    {
                        DebugLogManager.WriteLog($"[CarRenderOptimizer] Kept renderer: {objectName}, Parent: {renderer.transform.parent?.name ?? "None"}, Enabled: {renderer.enabled}", "Debug");
                    }
                }
            }
            if (ConfigManager.Settings.EnableDebugLogging)
            {
                DebugLogManager.WriteLog($"[CarRenderOptimizer] Culling finished for {gameObject.name}. Processed {renderers.Length} renderers, kept {renderers.Length - culledCount}, disabled {culledCount}", "Debug");
            }
        }

        private void RestoreRenderers()
        {
            // Writes the snapshot back, overwriting any enabled change that other code made after
            // Start.
            for (int i = 0; i < renderers.Length; i++)
            {
                if (i >= originalStates.Count) break; // Bounds check
                var renderer = renderers[i];
                if (renderer != null)
                {
                    renderer.enabled = originalStates[i];
                    if (ConfigManager.Settings.EnableDebugLogging)
                    {
                        DebugLogManager.WriteLog($"[CarRenderOptimizer] Restored renderer: {renderer.gameObject.name}, Parent: {renderer.transform.parent?.name ?? "None"}, Enabled: {renderer.enabled}", "Debug");
                    }
                }
            }
        }
    }
}
