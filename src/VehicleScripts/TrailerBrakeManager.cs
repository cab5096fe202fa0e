/*
 * Runs one persistent coordinator that decides, for every registered trailer, whether its brakes
 * should be on. Each frame it rebuilds a map from trailer ID to tow car using
 * TrailerListDataStore.OrderedTrailerList. Every 0.1 s it turns the tow car's handbrake, its brake
 * and the configured key into each trailer's shouldBrake, and every second it marks which trailers
 * are towed by the player's car. TrailerBrakes components register themselves and read shouldBrake
 * in their own Update, so this class only sets flags and never touches wheels.
 */
using System;
using System.Collections.Generic;
using LongHaulOverhaul.Config;
using LongHaulOverhaul.GeneralManagers;
using LongHaulOverhaul.Utility;
using UnityEngine;

namespace LongHaulOverhaul.VehicleScripts
{
    public class TrailerBrakeManager : MonoBehaviour
    {
        /// <summary>
        /// Set by the first Awake; later copies destroy their own GameObject, and TrailerBrakes
        /// null-checks it before registering.
        /// </summary>
        public static TrailerBrakeManager Instance { get; private set; }

        private List<TrailerBrakes> registeredTrailers = new List<TrailerBrakes>();
        /// <summary>
        /// Keyed by GetTrailerID, the instance ID of the trailer's GameObject; a null value means
        /// no tow car matched on the last rebuild.
        /// </summary>
        private Dictionary<int, carscript> trailerToTowCarMap = new Dictionary<int, carscript>();

        private float lastBrakeCheckTime = 0f;
        private float lastPlayerCheckTime = 0f;
        /// <summary>
        /// Both intervals are measured in Time.time, so they follow the time scale and do not
        /// advance while it is zero.
        /// </summary>
        private float brakeCheckInterval = 0.1f; // Adjustable brake check frequency
        private float playerCheckInterval = 1.0f; // Adjustable player status update frequency

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            // DontDestroyOnLoad keeps this object, and with it the trailer registry, alive across
            // scene loads.
            DontDestroyOnLoad(gameObject);

            if (ConfigManager.Settings.EnableInfoLogging)
            {
                DebugLogManager.WriteLog("[TrailerBrakeManager] Initialized.", "Info");
            }
        }

        private void Update()
        {
            try
            {
                // With the feature off nothing here runs, so every trailer keeps its last
                // shouldBrake and isPlayerControlled values.
                if (!ConfigManager.Settings.EnableTrailerBrakes) return;

                // Rebuilt every frame, before the checks, so both checks read current tow-car
                // links.
                UpdateTowCarReferences();

                // Brake check based on interval
                if (Time.time - lastBrakeCheckTime >= brakeCheckInterval)
                {
                    PerformBrakeChecks();
                    lastBrakeCheckTime = Time.time;
                }

                // Player driving status check based on interval
                if (Time.time - lastPlayerCheckTime >= playerCheckInterval)
                {
                    CheckPlayerDriving();
                    lastPlayerCheckTime = Time.time;
                }
            }
            catch (Exception ex)
            {
                DebugLogManager.WriteLog($"[TrailerBrakeManager] Update failed: {ex.Message}\nStack: {ex.StackTrace}", "Error");
                throw;
            }
        }

        /// <summary>
        /// Updates which trailers the player is currently controlling,
        /// based on whether the player's car is towing them.
        /// </summary>
        private void CheckPlayerDriving()
        {
            // Null-conditional access yields null if either link is absent, which marks every
            // trailer as not player-controlled.
            var playerCar = mainscript.M?.player?.Car;

            foreach (var trailer in registeredTrailers)
            {
                int trailerID = trailer.GetTrailerID();
                if (!trailerToTowCarMap.TryGetValue(trailerID, out carscript towCar))
                {
                    towCar = null;
                }

                // If the towing car is found and it matches the player's car, set isPlayerControlled = true
                bool wasControlled = trailer.isPlayerControlled;
                // Compared by reference; a trailer with no map entry or a null tow car can never
                // be player-controlled.
                bool isNowControlled = (playerCar != null && towCar == playerCar);

                trailer.isPlayerControlled = isNowControlled;

                if (wasControlled != isNowControlled && ConfigManager.Settings.EnableInfoLogging)
                {
                    DebugLogManager.WriteLog(
                        $"[TrailerBrakeManager] isPlayerControlled updated to: {isNowControlled} for Trailer ID: {trailerID}",
                        "Info");
                }
            }
        }

        /// <summary>
        /// Decides in priority order: no tow car releases, a handbrake above 0.5 applies, no player
        /// control releases, and otherwise the tow car's brake or the trailer brake key applies.
        /// Because isPlayerControlled is refreshed only once a second, a change of driver can take
        /// up to that long to show here.
        /// </summary>
        private void PerformBrakeChecks()
        {
            foreach (var trailer in registeredTrailers)
            {
                int trailerID = trailer.GetTrailerID();
                if (!trailerToTowCarMap.TryGetValue(trailerID, out carscript towCar) || towCar == null)
                {
                    trailer.shouldBrake = false;
                    if (ConfigManager.Settings.EnableVerboseLogging)
                    {
                        DebugLogManager.WriteLog($"[TrailerBrakeManager] No towing car found. Braking disabled for Trailer ID: {trailerID}", "Verbose");
                    }
                    continue;
                }

                // Always brake if the handbrake is on (regardless of player control)
                if (towCar.handbrake > 0.5f)
                {
                    trailer.shouldBrake = true;
                    if (ConfigManager.Settings.EnableVerboseLogging)
                    {
                        DebugLogManager.WriteLog($"[TrailerBrakeManager] Handbrake active. Brakes applied for Trailer ID: {trailerID}", "Verbose");
                    }
                    continue;
                }

                // If the trailer is not player-controlled, don't brake via manual controls
                if (!trailer.isPlayerControlled)
                {
                    trailer.shouldBrake = false;
                    if (ConfigManager.Settings.EnableVerboseLogging)
                    {
                        DebugLogManager.WriteLog($"[TrailerBrakeManager] Player not in car. Brakes not applied for Trailer ID: {trailerID}", "Verbose");
                    }
                    continue;
                }

                // Only perform raw key-state check if it is actually player-controlled
                bool trailerBrakeKeyActive = Input.GetKey(ConfigManager.Settings.TrailerBrakeKey);
                // Any positive brake value is enough; the decision is on or off, and TrailerBrakes
                // then applies its full cached torque.
                bool shouldApplyBrakes = (towCar.brake > 0) || (trailerBrakeKeyActive && trailer.isPlayerControlled);

                trailer.shouldBrake = shouldApplyBrakes;

                if (ConfigManager.Settings.EnableVerboseLogging)
                {
                    DebugLogManager.WriteLog(
                        $"[TrailerBrakeManager] Brake Check for Trailer ID: {trailerID} - " +
                        $"Brake Property: {(towCar.brake > 0)}, TrailerBrakeKeyActive: {trailerBrakeKeyActive}, isPlayerControlled: {trailer.isPlayerControlled}. " +
                        $"Final shouldBrake: {trailer.shouldBrake}",
                        "Verbose"
                    );
                }
            }
        }


        /// <summary>
        /// For each trailer, the first list entry whose Item2 contains the trailer ID supplies
        /// Item1 as tow car; an entry with a null Item1 still ends the search and records null. The
        /// work grows with trailers times list entries, every frame.
        /// </summary>
        private void UpdateTowCarReferences()
        {
            foreach (var trailer in registeredTrailers)
            {
                int trailerID = trailer.GetTrailerID();
                carscript towCar = null;

                foreach (var kv in TrailerListDataStore.OrderedTrailerList)
                {
                    if (kv.Value.Item2.Contains(trailerID))
                    {
                        carscript potentialTowCar = kv.Value.Item1;

                        if (potentialTowCar != null)
                        {
                            towCar = potentialTowCar;
                            // Log only when the reference is first found
                            if (ConfigManager.Settings.EnableVerboseLogging &&
                                !trailerToTowCarMap.ContainsKey(trailerID))
                            {
                                // Null results are stored too, so the key exists after a trailer's
                                // first rebuild and this message appears only on that first pass.
                                DebugLogManager.WriteLog(
                                    $"[TrailerBrakeManager] Tow car reference updated to Car ID: {kv.Key} for Trailer ID: {trailerID}",
                                    "Verbose");
                            }
                        }
                        else
                        {
                            DebugLogManager.WriteLog(
                                $"[TrailerBrakeManager] Failed to find carscript component on tow car GameObject for ID: {kv.Key} for Trailer ID: {trailerID}",
                                "Warning");
                        }
                        break;
                    }
                }

                // Update the dictionary only; no need to repeatedly log at Info level
                trailerToTowCarMap[trailerID] = towCar;

                // Written on every frame in which a trailer has no tow car, for as long as warning
                // logging is on.
                if (towCar == null && ConfigManager.Settings.EnableWarningLogging)
                {
                    DebugLogManager.WriteLog($"[TrailerBrakeManager] No tow car found for Trailer ID: {trailerID}.", "Warning");
                }
            }
        }


        /// <summary>
        /// Duplicates are ignored; the immediate rebuild gives the new trailer a map entry before
        /// the next brake check.
        /// </summary>
        public void RegisterTrailer(TrailerBrakes trailer)
        {
            if (!registeredTrailers.Contains(trailer))
            {
                registeredTrailers.Add(trailer);
                UpdateTowCarReferences();

                if (ConfigManager.Settings.EnableInfoLogging)
                {
                    DebugLogManager.WriteLog($"[TrailerBrakeManager] Registered Trailer ID: {trailer.GetTrailerID()}", "Info");
                }
            }
        }

        public void UnregisterTrailer(TrailerBrakes trailer)
        {
            if (registeredTrailers.Remove(trailer))
            {
                // The entry is found only if GetTrailerID still returns the ID used as the key,
                // which depends on the trailer's utanfutoscript reference.
                trailerToTowCarMap.Remove(trailer.GetTrailerID());

                if (ConfigManager.Settings.EnableInfoLogging)
                {
                    DebugLogManager.WriteLog($"[TrailerBrakeManager] Unregistered Trailer ID: {trailer.GetTrailerID()}", "Info");
                }
            }
        }
    }
}
