/*
 * Applies a trailer's brakes and brake lamps from the shouldBrake flag that TrailerBrakeManager
 * sets. Start caches the utanfutoscript, the child WheelColliders and the rearlights materials,
 * looks up this trailer's share of brake force in TrailerListDataStore.BrakeForceDistribution, and
 * registers with the manager. Each Update then recomputes the torque from the live BrakeForce
 * setting and writes the lamps and wheel torque. The ID used for registration and lookups is the
 * instance ID of the utanfutoscript's GameObject.
 */
using System;
using LongHaulOverhaul.Config;
using LongHaulOverhaul.GeneralManagers;
using LongHaulOverhaul.Utility;
using UnityEngine;

namespace LongHaulOverhaul.VehicleScripts
{
    public class TrailerBrakes : MonoBehaviour
    {
        // Core components
        private utanfutoscript trailer;
        private WheelCollider[] trailerWheels;
        private float baseBrakeForce;
        private float cachedBrakeTorque;
        /// <summary>
        /// Multiplier taken from BrakeForceDistribution; it is 1 when no entry exists.
        /// </summary>
        private float cachedBrakeFactor = 1.0f;

        // Decisions about braking/handbrake
        public bool shouldBrake = false;
        /// <summary>
        /// Both flags are written by TrailerBrakeManager; this class only reads them.
        /// </summary>
        public bool isPlayerControlled = false;

        // Light materials
        private Material cachedLightMaterialOn;
        private Material cachedLightMaterialOff;
        private Renderer[] cachedBrakeLights;

        /// <summary>
        /// Stays -1 until Start, and whenever no utanfutoscript is found.
        /// </summary>
        private int trailerId = -1;

        private void Start()
        {
            try
            {
                if (ConfigManager.Settings.EnableInfoLogging)
                {
                    DebugLogManager.WriteLog("Initializing TrailerBrakes...", "Info");
                }

                // Must run first: the trailer reference it sets feeds the null check, the lights
                // lookup, UpdateBrakeForce and GetTrailerID.
                RecacheComponents();

                if (trailer == null)
                {
                    DebugLogManager.WriteLog($"[TrailerBrakes] Missing trailer reference for {gameObject.name}.", "Error");
                    return;
                }

                var lights = trailer.GetComponent<rearlights>();
                if (lights != null)
                {
                    cachedLightMaterialOn = lights.FLampOn;
                    cachedLightMaterialOff = lights.FLampOff;
                    cachedBrakeLights = lights.FLamp;
                }

                UpdateBrakeForce();

                // Register with manager
                trailerId = GetTrailerID();
                // Skipped if no manager instance exists yet; nothing in this class retries, so
                // shouldBrake would then stay false.
                TrailerBrakeManager.Instance?.RegisterTrailer(this);

                if (ConfigManager.Settings.EnableVerboseLogging && trailerWheels != null)
                {
                    string wheelDetails = string.Join(", ", Array.ConvertAll(
                        trailerWheels,
                        w => $"Name: {w.gameObject.name}, Pos: {w.transform.position}, LocalPos: {transform.InverseTransformPoint(w.transform.position)}"
                    ));
                    DebugLogManager.WriteLog($"[TrailerBrakes] Cached Wheels for Trailer ID: {trailerId}: {trailerWheels.Length}, Details: [{wheelDetails}]", "Verbose");
                }


                if (ConfigManager.Settings.EnableDebugLogging)
                {
                    DebugLogManager.WriteLog($"[Trailer ID: {trailerId}] Cached Brake Factor: {cachedBrakeFactor:F2}", "Debug");
                }
            }
            catch (Exception ex)
            {
                DebugLogManager.WriteLog($"[TrailerBrakes] Start failed: {ex.Message}\nStack: {ex.StackTrace}", "Error");
                throw;
            }
        }

        private void OnDestroy()
        {
            TrailerBrakeManager.Instance?.UnregisterTrailer(this);
        }

        private void Update()
        {
            try
            {
                // When the feature is off, the last written torque and lamp materials stay in
                // place.
                if (!ConfigManager.Settings.EnableTrailerBrakes) return;

                // Recomputed every frame so setting changes apply at once: BrakeForce 50 gives
                // 500, and a factor of 0.8 gives 400 torque on each wheel.
                baseBrakeForce = ConfigManager.Settings.BrakeForce * 10f;
                cachedBrakeTorque = baseBrakeForce * cachedBrakeFactor;

                ManageLights(shouldBrake);
                ManageBrakes(shouldBrake);
            }
            catch (Exception ex)
            {
                DebugLogManager.WriteLog($"[TrailerBrakes] Update failed: {ex.Message}\nStack: {ex.StackTrace}", "Error");
                throw;
            }
        }

        private void ManageBrakes(bool apply)
        {
            // Every cached wheel gets the same torque, which overwrites any brakeTorque set on
            // these wheels elsewhere each frame.
            foreach (var wheel in trailerWheels)
            {
                wheel.brakeTorque = apply ? cachedBrakeTorque : 0f;
            }

            if (ConfigManager.Settings.EnableVerboseLogging)
            {
                DebugLogManager.WriteLog($"[Trailer ID: {trailerId}] Brakes {(apply ? "applied" : "released")}", "Verbose");
            }
        }

        private void ManageLights(bool activate)
        {
            // Stays null when the trailer has no rearlights, so such a trailer brakes without
            // lamps.
            if (cachedBrakeLights != null)
            {
                foreach (var renderer in cachedBrakeLights)
                {
                    renderer.material = activate ? cachedLightMaterialOn : cachedLightMaterialOff;
                }
            }

            if (ConfigManager.Settings.EnableVerboseLogging)
            {
                DebugLogManager.WriteLog($"[Trailer ID: {trailerId}] Brakelights {(activate ? "ON" : "OFF")}", "Verbose");
            }
        }

        public int GetTrailerID()
        {
            // Instance IDs are unique among live objects, so this separates trailers; -1 means no
            // utanfutoscript was found.
            return trailer?.gameObject.GetInstanceID() ?? -1;
        }

        /// <summary>
        /// Writes the current flag using cachedBrakeTorque as last computed in Update, without
        /// recalculating it.
        /// </summary>
        public void ReapplyBrakes()
        {
            if (!ConfigManager.Settings.EnableTrailerBrakes) return;

            if (ConfigManager.Settings.EnableInfoLogging)
            {
                DebugLogManager.WriteLog($"[TrailerBrakes] Reapplying brakes for Trailer ID: {trailerId}. Current shouldBrake: {shouldBrake}", "Info");
            }

            ManageBrakes(shouldBrake);
        }

        public void RecacheComponents()
        {
            trailer = GetComponent<utanfutoscript>();
            // GetComponentsInChildren also searches this object itself and, by default, returns
            // only wheels on active GameObjects.
            trailerWheels = gameObject.GetComponentsInChildren<WheelCollider>();
            trailerId = GetTrailerID();

            if (ConfigManager.Settings.EnableInfoLogging)
            {
                DebugLogManager.WriteLog($"[TrailerBrakes] Recached components for Trailer ID: {trailerId}. Wheels: {trailerWheels?.Length ?? 0}", "Info");
            }
        }

        /// <summary>
        /// Returns without touching cachedBrakeFactor when there is no trailer; a missing table
        /// entry sets the factor to 1 and logs a warning.
        /// </summary>
        public void UpdateBrakeForce()
        {
            if (trailer == null) return;

            int ID = GetTrailerID();

            // Safer retrieval from the dictionary
            if (TrailerListDataStore.BrakeForceDistribution.TryGetValue(ID, out float brakeFactor))
            {
                cachedBrakeFactor = brakeFactor;
                if (ConfigManager.Settings.EnableInfoLogging)
                {
                    DebugLogManager.WriteLog($"[TrailerBrakes] Updated Brake Factor: {cachedBrakeFactor:F2} for Trailer ID: {ID}", "Info");
                }
            }
            else
            {
                DebugLogManager.WriteLog($"[TrailerBrakes] Failed to find Brake Factor for Trailer ID: {ID}", "Warning");
                cachedBrakeFactor = 1.0f;
            }
        }
    }
}
