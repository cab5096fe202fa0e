/*
 * Hides most of a trailer's renderers while the player sits in the vehicle towing it, and restores
 * them when the player leaves or the setting is turned off. Awake finds the towing vehicle's
 * instance ID in the shared trailer list. Hiding then also requires a stabilized load report, the
 * HideObjectsWhileDriving setting and a matching current player car ID. Car, setting and
 * stabilization events call RefreshAndCullRenderers, which snapshots each renderer's enabled flag
 * and turns off all but the kept ones; RestoreRenderers writes that snapshot back. Update restores
 * the renderers whenever the hiding condition stops holding, including changes no event reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using LongHaulOverhaul.Config;
using LongHaulOverhaul.GeneralMonitors;
using LongHaulOverhaul.GeneralManagers;
using LongHaulOverhaul.Utility;

namespace LongHaulOverhaul.VehicleScripts
{
    public class TrailerRenderOptimizer : MonoBehaviour
    {
        /// <summary>
        /// A renderer stays visible when its own GameObject name is in this set; the match is exact
        /// and case-sensitive.
        /// </summary>
        private static readonly HashSet<string> whitelistedItems = new HashSet<string>
        {
            "kerekagy", "Cylinder.004", "screw", "kerekagy.001", "Cylinder.000", "screw.001",
            "dust (1)", "GrassTrailSkoda", "dust", "Cube", "Cylinder", "Sphere", "BrakeLight",
            "DarkMetal", "Fenyvisszavero", "Index", "LW", "Metal", "Metal2", "RW",
            "gumi.012", "hand brake", "Cylinder (1)", "Cube (1)", "tank tarto", "tank tarto 2",
            "tanker tank", "plato1.004", "tank cap (1)", "Particle System", "hole", "Cso",
            "Tekero", "Telep", "sajtreszelo", "front axel rose.002", "kampo", "laprugo.002",
            "potkocsi rear", "rear axel rose.002", "vas.001", "laprugo tarto.002",
            "Plane.002", "tengely", "tail light potkocsi", "tail light frame.001",
            "tail reverse light potkocsi", "RLlaprugo (1)", "RRlaprugo (1)", "dust (2)",
            "dust (3)", "lak", "rear door.015", "plato1.001", "plato1.003", "plato", "tarto.002",
            "plato1.002"
        };

        /// <summary>
        /// A renderer also stays visible when any ancestor between it and the trailer root has one
        /// of these names, so everything beneath those objects is kept.
        /// </summary>
        private static readonly HashSet<string> wheelParentAnchors = new HashSet<string>
        {
            "TFLROT (1)", "TRRROT (1)", "TRLROT (1)", "TFRROT (1)", "LeftWheelRot", "RightWheelRot"
        };

        private Renderer[] renderers;
        /// <summary>
        /// Parallel to renderers by index: originalStates[i] is the enabled flag renderers[i] had
        /// when hiding began.
        /// </summary>
        private List<bool> originalStates;
        private bool isCulled = false;
        private bool isStabilized = false;
        /// <summary>
        /// Instance ID of the towing vehicle's GameObject, compared against
        /// PlayerCarMonitor.CurrentPlayerCarID; it stays -1 when the trailer is not in the list,
        /// and then the trailer is never hidden.
        /// </summary>
        private int towCarID = -1;
        private bool isPlayerInCar = false;

        void Awake()
        {
            int myTrailerId = gameObject.GetInstanceID();
            // Each entry maps a vehicle ID to a collection of trailer instance IDs, and the first
            // vehicle listing this trailer wins. The lookup runs only here, so the list must
            // already be filled when Awake runs.
            foreach (var mapping in TrailerListDataStore.OrderedTrailerList)
            {
                if (mapping.Value.Item2.Contains(myTrailerId))
                {
                    this.towCarID = mapping.Key;
                    break;
                }
            }
        }

        void Start()
        {
            PlayerCarMonitor.OnPlayerEnteredCar += HandlePlayerEnteredCar;
            PlayerCarMonitor.OnPlayerExitedCar += HandlePlayerExitedCar;
            ConfigManager.SettingChanged += OnSettingChanged;
            TrailerLoadFixer.OnTrailerLoadStabilized += HandleLoadStabilized;

            isPlayerInCar = PlayerCarMonitor.CurrentPlayerCar != null && this.towCarID == PlayerCarMonitor.CurrentPlayerCarID;

            // Checks the shared set in case this trailer stabilized before Start subscribed, since
            // an event raised earlier is not delivered again.
            if (TrailerLoadFixer.AreAllTrailersStabilized(new List<GameObject> { this.gameObject })) 
            { 
                isStabilized = true; 
                // If stabilization happened before hiding was enabled or player was already in a correct car
                if (ConfigManager.Settings.HideObjectsWhileDriving && isPlayerInCar && !isCulled)
                {
                    RefreshAndCullRenderers();
                }
            }
        }

        void OnEnable()
        {
            // On the first enable Unity calls OnEnable before Start, while isStabilized is still
            // false, so this branch only hides on later re-enables.
            isPlayerInCar = PlayerCarMonitor.CurrentPlayerCar != null && this.towCarID == PlayerCarMonitor.CurrentPlayerCarID;
            // If the trailer object is enabled after being stabilized and player is in a correct car
            if (isStabilized && ConfigManager.Settings.HideObjectsWhileDriving && isPlayerInCar && !isCulled)
            {
                RefreshAndCullRenderers();
            }
        }

        void Update()
        {
            // Hiding is expected only when the setting is on, the tow vehicle is known and it is
            // the player's current car; any other state leads to a restore.
            bool shouldBeVisible = !(ConfigManager.Settings.HideObjectsWhileDriving && this.towCarID != -1 && this.towCarID == PlayerCarMonitor.CurrentPlayerCarID);
            if (shouldBeVisible && isCulled) // If visibility should be true, but we are culled, restore.
            {
                RestoreRenderers();
                // RestoreRenderers leaves the flag alone, so each caller clears it.
                this.isCulled = false; // Ensure isCulled is false after restore
            }
        }

        void OnDestroy()
        {
            PlayerCarMonitor.OnPlayerEnteredCar -= HandlePlayerEnteredCar;
            PlayerCarMonitor.OnPlayerExitedCar -= HandlePlayerExitedCar;
            ConfigManager.SettingChanged -= OnSettingChanged;
            TrailerLoadFixer.OnTrailerLoadStabilized -= HandleLoadStabilized;
            // Puts the snapshot back so removing this component leaves the renderers as they were
            // before hiding.
            if (isCulled) { RestoreRenderers(); }
        }

        void OnSettingChanged(string fieldName, object newValue)
        {
            // Matches the changed field by property name; newValue is cast to bool, so this
            // setting has to be reported with a bool value.
            if (fieldName == nameof(ConfigManager.Settings.HideObjectsWhileDriving))
            {
                // Re-evaluate based on current state
                bool shouldHide = (bool)newValue && this.towCarID != -1 && this.towCarID == PlayerCarMonitor.CurrentPlayerCarID;
                // Hides only after stabilization, like every other hiding path.
                if (shouldHide && !isCulled && isStabilized) { RefreshAndCullRenderers(); }
                else if (!shouldHide && isCulled) { RestoreRenderers(); this.isCulled = false; }
            }
        }

        void HandlePlayerEnteredCar(carscript playerCar)
        {
            // Matches on the entered car's GameObject instance ID, the same kind of ID stored in
            // towCarID.
            if (playerCar != null && this.towCarID == playerCar.gameObject.GetInstanceID())
            {
                this.isPlayerInCar = true;
                if (ConfigManager.Settings.HideObjectsWhileDriving && !isCulled && isStabilized) { RefreshAndCullRenderers(); }
            }
        }

        void HandlePlayerExitedCar()
        {
            this.isPlayerInCar = false;
            // Any exit restores the renderers, whichever car was left.
            if (isCulled) { RestoreRenderers(); this.isCulled = false; }
        }

        private void HandleLoadStabilized(GameObject trailer)
        {
            // The event is static, so reports for other trailers are ignored here.
            if (trailer == this.gameObject)
            {
                this.isStabilized = true;
                if (ConfigManager.Settings.HideObjectsWhileDriving && towCarID != -1 && towCarID == PlayerCarMonitor.CurrentPlayerCarID && !isCulled) { RefreshAndCullRenderers(); }
            }
        }

        // Refreshes renderers and then culls
        private void RefreshAndCullRenderers()
        {
            // Collects the renderers again on every call, so parts added since the last hide are
            // included. GetComponentsInChildren skips inactive children by default, so those are
            // neither hidden nor restored.
            this.renderers = GetComponentsInChildren<Renderer>();
            this.originalStates = new List<bool>(this.renderers.Length);
            int culledCount = 0;

            // Store original states fresh each time
            for (int i = 0; i < this.renderers.Length; i++)
            {
                // The snapshot is taken before any renderer changes. Every caller checks that the
                // trailer is not already hidden, because a second snapshot would record hidden
                // renderers as originally off.
                this.originalStates.Add(this.renderers[i].enabled);
            }

            for (int i = 0; i < this.renderers.Length; i++)
            {
                var r = this.renderers[i];
                if (r == null) continue;

                string rendererName = r.gameObject.name;
                bool shouldStay = whitelistedItems.Contains(rendererName);

                if (!shouldStay)
                {
                    Transform current = r.transform.parent;
                    // Walks up from the parent and stops at the trailer root, whose own name is
                    // never tested; for example, a renderer two levels below an object named
                    // LeftWheelRot stays visible.
                    while (current != null && current != this.transform) 
                    {
                        string parentName = current.gameObject.name;
                        if (wheelParentAnchors.Contains(parentName))
                        {
                            shouldStay = true;
                            break;
                        }
                        current = current.parent;
                    }
                }
                
                // Kept renderers are forced on, so one that was off before hiding shows while the
                // trailer is hidden and goes back to off on restore.
                r.enabled = shouldStay;
                if (!shouldStay) { culledCount++; }
            }
            this.isCulled = true;
        }

        private void RestoreRenderers()
        {
            // Check arrays are still valid if restore is called after destruction or state change issues
            if (this.renderers == null || this.originalStates == null) 
            {
                return;
            }

            // Iterate up to the minimum length of the 'renderers' (actual current) or 'originalStates' (stored)
            // to prevent out-of-bounds if the lists somehow got out of sync.
            int minLength = Mathf.Min(this.renderers.Length, this.originalStates.Count);
            for (int i = 0; i < minLength; i++)
            {
                // A renderer destroyed since the snapshot compares equal to null in Unity and is
                // skipped.
                var r = this.renderers[i];
                // Defensive null check: if a renderer somehow became null
                if (r == null) 
                {
                    continue; 
                }
                // Writes back the flag captured at hiding time, not simply true.
                r.enabled = this.originalStates[i];
            }
        }
    }
}
