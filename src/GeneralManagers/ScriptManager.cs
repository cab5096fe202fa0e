/*
 * Keeps the helper components on the player's tow car and its trailers in step with what the
 * player is driving and with the config flags. Initialize wires the enter and exit handlers to
 * PlayerCarMonitor. Entering adds the tow-car components, then the trailer components for each
 * trailer listed under that car in TrailerListDataStore.OrderedTrailerList. Exiting destroys the
 * tow-car components and strips only SwayReduction from trailers. ProcessTrailers is a separate
 * public pass over every chain: it attaches trailer components, then strips them from trailers in
 * GlobalTrailerList that belong to no chain. Trailer IDs are the keys shared by both data-store
 * dictionaries, and each step catches and logs its own exceptions instead of passing them up.
 */
using LongHaulOverhaul.Config;
using LongHaulOverhaul.GeneralMonitors;
using LongHaulOverhaul.VehicleScripts;
using LongHaulOverhaul.Utility;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LongHaulOverhaul.GeneralManagers
{
    /// <summary>
    /// Manages attaching and detaching scripts based on player interactions and settings.
    /// </summary>
    public static class ScriptManager
    {
        /// <summary>
        /// Initializes the ScriptManager by subscribing to PlayerCarMonitor events.
        /// </summary>
        public static void Initialize()
        {
            // Subscribe to player enter and exit events from PlayerCarMonitor; removing first keeps
            // one subscription each when a later load calls Initialize again.
            PlayerCarMonitor.OnPlayerEnteredCar -= HandlePlayerEnteredCar;
            PlayerCarMonitor.OnPlayerEnteredCar += HandlePlayerEnteredCar;
            PlayerCarMonitor.OnPlayerExitedCar -= HandlePlayerExitedCar;
            PlayerCarMonitor.OnPlayerExitedCar += HandlePlayerExitedCar;

            if (ConfigManager.Settings.EnableInfoLogging)
            {
                DebugLogManager.WriteLog("[ScriptManager] Subscribed to PlayerCarMonitor events.", "Info");
            }
        }

        /// <summary>
        /// Handles the event when the player enters a car.
        /// Attaches necessary scripts to the tow car and its trailers.
        /// </summary>
        /// <param name="playerCar">The car entered by the player.</param>
        private static void HandlePlayerEnteredCar(carscript playerCar)
        {
            // A null car is logged as an error and nothing is attached. The guard sits outside the
            // try because the catch block below reads car.name.
            if (playerCar == null)
            {
                DebugLogManager.WriteLog("[ScriptManager] Player entered but car is null!", "Error");
                return;
            }

            // car is captured before the try so the catch can name the car in its log.
            GameObject car = playerCar.gameObject;

            // All tow-car attachments share one try, so an exception from one AddComponent skips
            // the remaining components and the trailer pass. Each step checks GetComponent first,
            // so entering the same car again adds nothing twice.
            try
            {
                // Attach TractionControl to the tow car
                if (car.GetComponent<TractionControl>() == null)
                {
                    car.AddComponent<TractionControl>();
                    if (ConfigManager.Settings.EnableInfoLogging)
                    {
                        DebugLogManager.WriteLog($"[ScriptManager] TractionControl script attached to car: {car.name}.", "Info");
                    }
                }

                // Attach CarRenderOptimizer to the tow car
                if (car.GetComponent<CarRenderOptimizer>() == null)
                {
                    car.AddComponent<CarRenderOptimizer>();
                    if (ConfigManager.Settings.EnableInfoLogging)
                    {
                        DebugLogManager.WriteLog($"[ScriptManager] CarRenderOptimizer script attached to car: {car.name}.", "Info");
                    }
                }

                // Attach RollCorrection to the tow car
                if (car.GetComponent<RollCorrection>() == null && ConfigManager.Settings.EnableRollControlOnTowCar)
                {
                    // The tow car is gated by EnableRollControlOnTowCar, while trailers use
                    // EnableRollControl in AttachRequiredScripts, so the two can be switched
                    // separately.
                    car.AddComponent<RollCorrection>();
                    if (ConfigManager.Settings.EnableInfoLogging)
                    {
                        DebugLogManager.WriteLog($"[ScriptManager] RollCorrection script attached to car: {car.name}.", "Info");
                    }
                }

                // Attach PalletPhysicsOptimizer to the tow car
                if (car.GetComponent<PalletPhysicsOptimizer>() == null)
                {
                    // PalletPhysicsOptimizer is added with no config flag and only to the tow car,
                    // since AttachRequiredScripts never adds it to trailers.
                    car.AddComponent<PalletPhysicsOptimizer>();
                    if (ConfigManager.Settings.EnableInfoLogging)
                    {
                        DebugLogManager.WriteLog($"[ScriptManager] PalletPhysicsOptimizer script attached to tow car: {car.name}.", "Info");
                    }
                }

                // Attach VelocityFix to the tow car
                if (car.GetComponent<VelocityFix>() == null && ConfigManager.Settings.EnableVelocityFix)
                {
                    // The same EnableVelocityFix flag gates VelocityFix on both the tow car and
                    // its trailers.
                    car.AddComponent<VelocityFix>();
                    if (ConfigManager.Settings.EnableInfoLogging)
                    {
                        DebugLogManager.WriteLog($"[ScriptManager] VelocityFix script attached to car: {car.name}.", "Info");
                    }
                }

                // Handle trailers associated with the entered car
                ProcessTrailersOnEnter(car);
            }
            catch (Exception ex)
            {
                DebugLogManager.WriteLog($"[ScriptManager.HandlePlayerEnteredCar] Exception for car {car.name}: {ex.Message}\nStack: {ex.StackTrace}", "Error");
            }
        }

        /// <summary>
        /// Handles the event when the player exits a car.
        /// Detaches scripts from the tow car and its trailers.
        /// </summary>
        private static void HandlePlayerExitedCar()
        {
            // The exit event carries no car, so the car to clean up is read from
            // PlayerCarMonitor.CurrentPlayerCar. When that is null, nothing is removed.
            carscript playerCar = PlayerCarMonitor.CurrentPlayerCar;

            if (playerCar == null)
            {
                DebugLogManager.WriteLog("[ScriptManager] Player exited but no current car!", "Error");
                return;
            }

            GameObject car = playerCar.gameObject;

            // Removal ignores the config flags, so a component added while a flag was on is still
            // removed after that flag is turned off. Unity's Destroy takes effect at the end of
            // the frame, so the components stay reachable through GetComponent until then.
            try
            {
                // Remove TractionControl from the tow car
                TractionControl tractionControl = car.GetComponent<TractionControl>();
                if (tractionControl != null)
                {
                    UnityEngine.Object.Destroy(tractionControl);
                    if (ConfigManager.Settings.EnableInfoLogging)
                    {
                        DebugLogManager.WriteLog($"[ScriptManager] TractionControl script removed from car: {car.name}.", "Info");
                    }
                }

                // Remove CarRenderOptimizer from the tow car
                CarRenderOptimizer carRenderOpt = car.GetComponent<CarRenderOptimizer>();
                if (carRenderOpt != null)
                {
                    UnityEngine.Object.Destroy(carRenderOpt);
                    if (ConfigManager.Settings.EnableInfoLogging)
                    {
                        DebugLogManager.WriteLog($"[ScriptManager] CarRenderOptimizer script removed from car: {car.name}.", "Info");
                    }
                }

                // Remove RollCorrection from the tow car
                RollCorrection rollCorrection = car.GetComponent<RollCorrection>();
                if (rollCorrection != null)
                {
                    UnityEngine.Object.Destroy(rollCorrection);
                    if (ConfigManager.Settings.EnableInfoLogging)
                    {
                        DebugLogManager.WriteLog($"[ScriptManager] RollCorrection script removed from car: {car.name}.", "Info");
                    }
                }

                // Remove PalletPhysicsOptimizer from the tow car
                PalletPhysicsOptimizer palletOptimizer = car.GetComponent<PalletPhysicsOptimizer>();
                if (palletOptimizer != null)
                {
                    UnityEngine.Object.Destroy(palletOptimizer);
                    if (ConfigManager.Settings.EnableInfoLogging)
                    {
                        DebugLogManager.WriteLog($"[ScriptManager] PalletPhysicsOptimizer script removed from tow car: {car.name}.", "Info");
                    }
                }

                // Remove VelocityFix from the tow car
                VelocityFix velocityFix = car.GetComponent<VelocityFix>();
                if (velocityFix != null)
                {
                    UnityEngine.Object.Destroy(velocityFix);
                    if (ConfigManager.Settings.EnableInfoLogging)
                    {
                        DebugLogManager.WriteLog($"[ScriptManager] VelocityFix script removed from car: {car.name}.", "Info");
                    }
                }

                // Handle trailers explicitly to remove only SwayReduction
                RemoveSwayReductionFromTrailers();
            }
            catch (Exception ex)
            {
                DebugLogManager.WriteLog($"[ScriptManager.HandlePlayerExitedCar] Exception for car {car.name}: {ex.Message}\nStack: {ex.StackTrace}", "Error");
            }
        }

        /// <summary>
        /// Processes trailers when the player enters a car, ensuring all associated trailers have the necessary scripts attached.
        /// </summary>
        /// <param name="car">The tow car entered by the player.</param>
        private static void ProcessTrailersOnEnter(GameObject car)
        {
            try
            {
                // OrderedTrailerList is keyed by the tow car GameObject's instance ID. A car with
                // no entry under that ID gets no trailer components, and the method simply ends.
                int carId = car.GetInstanceID();

                // Retrieve ordered tuple's data store for the tow car
                if (TrailerListDataStore.OrderedTrailerList.TryGetValue(carId, out Tuple<carscript, List<int>>? orderedTuple))
                {
                    // Item2 holds the chain as trailer IDs in order. Each ID is then looked up in
                    // GlobalTrailerList, whose Item1 is the trailer GameObject.
                    List<int>? trailerChain = orderedTuple.Item2;

                    // An empty chain returns early, and the tow-car components added by the caller
                    // stay in place.
                    if (!trailerChain.Any())
                    {
                        // No trailers attached to this car
                        return;
                    }

                    if (ConfigManager.Settings.EnableDebugLogging)
                    {
                        DebugLogManager.WriteLog($"[ScriptManager] Processing trailer chain for car ID {carId}: {string.Join(", ", trailerChain)}", "Debug");
                    }

                    foreach (int trailerId in trailerChain)
                    {
                        // An ID that is in the chain but absent from GlobalTrailerList is logged
                        // as a warning and skipped, so the rest of the chain is still processed.
                        if (!TrailerListDataStore.GlobalTrailerList.TryGetValue(trailerId, out Tuple<GameObject, int?, GameObject?>? trailerTuple))
                        {
                            DebugLogManager.WriteLog($"[ScriptManager] Trailer with ID {trailerId} not found in GlobalTrailerList.", "Warning");
                            continue;
                        }

                        GameObject trailer = trailerTuple.Item1;
                        // AttachRequiredScripts catches its own errors, so one failing trailer
                        // does not stop the loop over the chain.
                        AttachRequiredScripts(trailer, trailerId);
                    }
                }
            }
            catch (Exception ex)
            {
                DebugLogManager.WriteLog($"[ScriptManager.ProcessTrailersOnEnter] Exception: {ex.Message}\nStack: {ex.StackTrace}", "Error");
            }
        }

        /// <summary>
        /// Removes only the SwayReduction script from all trailers associated with the current tow car.
        /// </summary>
        private static void RemoveSwayReductionFromTrailers()
        {
            // Unlike the enter path, this walks every entry in GlobalTrailerList rather than the
            // exited car's chain. SwayReduction is therefore removed from all known trailers,
            // including ones listed under other tow cars, while their other trailer components
            // stay attached.
            try
            {
                foreach (var kvp in TrailerListDataStore.GlobalTrailerList)
                {
                    int trailerId = kvp.Key;
                    var trailerTuple = kvp.Value;
                    GameObject trailer = trailerTuple.Item1;

                    SwayReduction sway = trailer.GetComponent<SwayReduction>();
                    if (sway != null)
                    {
                        UnityEngine.Object.Destroy(sway);
                        if (ConfigManager.Settings.EnableInfoLogging)
                        {
                            DebugLogManager.WriteLog($"[ScriptManager] SwayReduction script removed from trailer ID: {trailerId}.", "Info");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DebugLogManager.WriteLog($"[ScriptManager.RemoveSwayReductionFromTrailers] Exception: {ex.Message}\nStack: {ex.StackTrace}", "Error");
            }
        }

        /// <summary>
        /// Orchestrates the attachment and detachment of scripts based on trailer connections.
        /// </summary>
        public static void ProcessTrailers()
        {
            // Attaching runs before detaching, and the detach step spares any trailer listed in
            // any chain, so a trailer that moved between chains keeps its components. Example:
            // chains {car 1: [11, 12]} with GlobalTrailerList holding 11, 12 and 13 gives 11 and
            // 12 their components, then strips 13.
            try
            {
                if (ConfigManager.Settings.EnableInfoLogging)
                {
                    DebugLogManager.WriteLog("[ScriptManager] Starting script attachment/detachment process.", "Info");
                }

                // Iterate through all tow cars and their ordered trailer chains
                foreach (var kvp in TrailerListDataStore.OrderedTrailerList)
                {
                    int carId = kvp.Key;
                    var orderedTuple = kvp.Value;
                    // Item2 is this tow car's ordered list of trailer IDs. The carscript in Item1
                    // is not used in this pass.
                    List<int> trailerChain = orderedTuple.Item2;

                    // Unlike ProcessTrailersOnEnter, which returns on an empty chain, this only
                    // skips to the next tow car.
                    if (!trailerChain.Any())
                    {
                        // No trailers attached to this car
                        continue;
                    }

                    if (ConfigManager.Settings.EnableDebugLogging)
                    {
                        DebugLogManager.WriteLog($"[ScriptManager] Processing trailer chain for car ID {carId}: {string.Join(", ", trailerChain)}", "Debug");
                    }

                    // Iterate through the trailer chain and attach scripts as needed
                    for (int i = 0; i < trailerChain.Count; i++)
                    {
                        int trailerId = trailerChain[i];

                        // Missing IDs are skipped with a warning. The index i is used only to read
                        // the chain in order.
                        if (!TrailerListDataStore.GlobalTrailerList.TryGetValue(trailerId, out Tuple<GameObject, int?, GameObject?>? trailerTuple))
                        {
                            DebugLogManager.WriteLog($"[ScriptManager] Trailer with ID {trailerId} not found in GlobalTrailerList.", "Warning");
                            continue;
                        }

                        // Only the GameObject from the global entry is needed. Because of the
                        // GetComponent checks, repeated ProcessTrailers calls add nothing to
                        // trailers that already have their components.
                        GameObject trailer = trailerTuple.Item1;

                        // Attach required scripts
                        AttachRequiredScripts(trailer, trailerId);
                    }
                }

                // Detach scripts from any trailer GameObjects not present in any ordered trailer chains
                DetachScriptsFromUnusedTrailers();

                if (ConfigManager.Settings.EnableInfoLogging)
                {
                    DebugLogManager.WriteLog("[ScriptManager] Trailer script processing complete.", "Info");
                }
            }
            catch (Exception ex)
            {
                DebugLogManager.WriteLog($"[ScriptManager.ProcessTrailers] Exception: {ex.Message}\nStack: {ex.StackTrace}", "Error");
            }
        }

        /// <summary>
        /// Attaches required scripts to a trailer GameObject if they are not already attached.
        /// </summary>
        /// <param name="trailer">The trailer GameObject.</param>
        /// <param name="trailerId">The unique ID of the trailer.</param>
        private static void AttachRequiredScripts(GameObject trailer, int trailerId)
        {
            // A single try covers every attachment, so an exception part-way leaves the later
            // components off this trailer, while the caller's loop moves on to the next trailer.
            // TrailerRenderOptimizer and ItemOnTrailerOptimizer are added whatever the config
            // says; the other five depend on their Enable flags.
            try
            {
                // Attach TrailerBrakes
                if (trailer.GetComponent<TrailerBrakes>() == null && ConfigManager.Settings.EnableTrailerBrakes)
                {
                    trailer.AddComponent<TrailerBrakes>();
                    if (ConfigManager.Settings.EnableInfoLogging)
                    {
                        DebugLogManager.WriteLog($"[ScriptManager] TrailerBrakes script attached to trailer ID: {trailerId}.", "Info");
                    }
                }

                // Attach RollCorrection
                if (trailer.GetComponent<RollCorrection>() == null && ConfigManager.Settings.EnableRollControl)
                {
                    trailer.AddComponent<RollCorrection>();
                    if (ConfigManager.Settings.EnableInfoLogging)
                    {
                        DebugLogManager.WriteLog($"[ScriptManager] RollCorrection script attached to trailer ID: {trailerId}.", "Info");
                    }
                }

                // Attach TrailerRenderOptimizer
                if (trailer.GetComponent<TrailerRenderOptimizer>() == null)
                {
                    trailer.AddComponent<TrailerRenderOptimizer>();
                    if (ConfigManager.Settings.EnableInfoLogging)
                    {
                        DebugLogManager.WriteLog($"[ScriptManager] TrailerRenderOptimizer script attached to trailer ID: {trailerId}.", "Info");
                    }
                }

                // Attach SwayReduction
                if (trailer.GetComponent<SwayReduction>() == null && ConfigManager.Settings.EnableSwayReduction)
                {
                    trailer.AddComponent<SwayReduction>();
                    if (ConfigManager.Settings.EnableInfoLogging)
                    {
                        DebugLogManager.WriteLog($"[ScriptManager] SwayReduction script attached to trailer ID: {trailerId}.", "Info");
                    }
                }

                // Attach ItemOnTrailerOptimizer
                if (trailer.GetComponent<ItemOnTrailerOptimizer>() == null)
                {
                    trailer.AddComponent<ItemOnTrailerOptimizer>();
                    if (ConfigManager.Settings.EnableInfoLogging)
                    {
                        DebugLogManager.WriteLog($"[ScriptManager] ItemOnTrailerOptimizer script attached to trailer ID: {trailerId}.", "Info");
                    }
                }

                // Attach VelocityFix
                if (trailer.GetComponent<VelocityFix>() == null && ConfigManager.Settings.EnableVelocityFix)
                {
                    trailer.AddComponent<VelocityFix>();
                    if (ConfigManager.Settings.EnableInfoLogging)
                    {
                        DebugLogManager.WriteLog($"[ScriptManager] VelocityFix script attached to trailer ID: {trailerId}.", "Info");
                    }
                }

                // Attach TrailerFrictionFix
                if (trailer.GetComponent<TrailerFrictionFix>() == null && ConfigManager.Settings.EnableTrailerFrictionFix)
                {
                    trailer.AddComponent<TrailerFrictionFix>();
                    if (ConfigManager.Settings.EnableInfoLogging)
                    {
                        DebugLogManager.WriteLog($"[ScriptManager] TrailerFrictionFix script attached to trailer ID: {trailerId}.", "Info");
                    }
                }
            }
            catch (Exception ex)
            {
                DebugLogManager.WriteLog($"[ScriptManager.AttachRequiredScripts] Exception for trailer ID {trailerId}: {ex.Message}\nStack: {ex.StackTrace}", "Error");
            }
        }

        /// <summary>
        /// Detaches scripts from all trailer GameObjects that are not part of any ordered trailer chains.
        /// </summary>
        private static void DetachScriptsFromUnusedTrailers()
        {
            // The active set is the union of every chain's IDs, so a trailer counts as in use if
            // any tow car lists it. An ID appearing in several chains collapses into one entry.
            try
            {
                // Collect all trailer IDs that are currently part of an ordered trailer chain
                HashSet<int> allActiveTrailerIds = TrailerListDataStore.OrderedTrailerList.Values
                    .SelectMany(x => x.Item2)
                    .ToHashSet();

                // Iterate through all GameObjects in the GlobalTrailerList
                foreach (var kvp in TrailerListDataStore.GlobalTrailerList)
                {
                    int trailerId = kvp.Key;
                    // Only Item1 of the global entry is used. With no chains at all, the active
                    // set is empty and every trailer in GlobalTrailerList is stripped.
                    GameObject trailer = kvp.Value.Item1;

                    // Check if this trailer is part of any ordered trailer chain
                    if (!allActiveTrailerIds.Contains(trailerId))
                    {
                        // Detach scripts from this trailer GameObject
                        RemoveScriptsFromTrailer(trailer, trailerId);
                    }
                }
            }
            catch (Exception ex)
            {
                DebugLogManager.WriteLog($"[ScriptManager.DetachScriptsFromUnusedTrailers] Exception: {ex.Message}\nStack: {ex.StackTrace}", "Error");
            }
        }

        /// <summary>
        /// Removes all custom scripts from a trailer GameObject.
        /// </summary>
        /// <param name="trailer">The trailer GameObject.</param>
        /// <param name="trailerId">The unique ID of the trailer.</param>
        private static void RemoveScriptsFromTrailer(GameObject trailer, int trailerId)
        {
            // Each component is fetched once to test for it and again to destroy it, and an absent
            // component is skipped without logging. Stripping is not tied to the config flags, so
            // a component is removed whether or not its flag is currently enabled.
            try
            {
                // Remove TrailerBrakes
                if (trailer.GetComponent<TrailerBrakes>() != null)
                {
                    UnityEngine.Object.Destroy(trailer.GetComponent<TrailerBrakes>());
                    if (ConfigManager.Settings.EnableInfoLogging)
                    {
                        DebugLogManager.WriteLog($"[ScriptManager] TrailerBrakes script removed from trailer ID: {trailerId}.", "Info");
                    }
                }

                // Remove RollCorrection
                if (trailer.GetComponent<RollCorrection>() != null)
                {
                    UnityEngine.Object.Destroy(trailer.GetComponent<RollCorrection>());
                    if (ConfigManager.Settings.EnableInfoLogging)
                    {
                        DebugLogManager.WriteLog($"[ScriptManager] RollCorrection script removed from trailer ID: {trailerId}.", "Info");
                    }
                }

                // Remove TrailerRenderOptimizer
                if (trailer.GetComponent<TrailerRenderOptimizer>() != null)
                {
                    UnityEngine.Object.Destroy(trailer.GetComponent<TrailerRenderOptimizer>());
                    if (ConfigManager.Settings.EnableInfoLogging)
                    {
                        DebugLogManager.WriteLog($"[ScriptManager] TrailerRenderOptimizer script removed from trailer ID: {trailerId}.", "Info");
                    }
                }

                // Remove SwayReduction
                if (trailer.GetComponent<SwayReduction>() != null)
                {
                    UnityEngine.Object.Destroy(trailer.GetComponent<SwayReduction>());
                    if (ConfigManager.Settings.EnableInfoLogging)
                    {
                        DebugLogManager.WriteLog($"[ScriptManager] SwayReduction script removed from trailer ID: {trailerId}.", "Info");
                    }
                }

                // Remove ItemOnTrailerOptimizer
                if (trailer.GetComponent<ItemOnTrailerOptimizer>() != null)
                {
                    UnityEngine.Object.Destroy(trailer.GetComponent<ItemOnTrailerOptimizer>());
                    if (ConfigManager.Settings.EnableInfoLogging)
                    {
                        DebugLogManager.WriteLog($"[ScriptManager] ItemOnTrailerOptimizer script removed from trailer ID: {trailerId}.", "Info");
                    }
                }

                // Remove PalletPhysicsOptimizer if mistakenly attached to trailers
                if (trailer.GetComponent<PalletPhysicsOptimizer>() != null)
                {
                    UnityEngine.Object.Destroy(trailer.GetComponent<PalletPhysicsOptimizer>());
                    if (ConfigManager.Settings.EnableInfoLogging)
                    {
                        DebugLogManager.WriteLog($"[ScriptManager] PalletPhysicsOptimizer script removed from trailer ID: {trailerId} (should only be on tow car).", "Info");
                    }
                }

                // Remove VelocityFix
                if (trailer.GetComponent<VelocityFix>() != null)
                {
                    UnityEngine.Object.Destroy(trailer.GetComponent<VelocityFix>());
                    if (ConfigManager.Settings.EnableInfoLogging)
                    {
                        DebugLogManager.WriteLog($"[ScriptManager] VelocityFix script removed from trailer ID: {trailerId}.", "Info");
                    }
                }

                // Remove TrailerFrictionFix
                if (trailer.GetComponent<TrailerFrictionFix>() != null)
                {
                    UnityEngine.Object.Destroy(trailer.GetComponent<TrailerFrictionFix>());
                    if (ConfigManager.Settings.EnableInfoLogging)
                    {
                        DebugLogManager.WriteLog($"[ScriptManager] TrailerFrictionFix script removed from trailer ID: {trailerId}.", "Info");
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged for this trailer and not rethrown, so
                // DetachScriptsFromUnusedTrailers carries on with the next trailer.
                DebugLogManager.WriteLog($"[ScriptManager.RemoveScriptsFromTrailer] Exception for trailer ID {trailerId}: {ex.Message}\nStack: {ex.StackTrace}", "Error");
            }
        }
    }
}
