/*
 * Polls what the player is holding every 0.2 seconds and turns changes into pickup and drop events
 * for trailer grips, which it recognises by the name fragment UtanFutoGrip. wasHoldingGrip and
 * lastHeldObject carry the state from one poll to the next. Picking up a grip already in
 * TrailerListDataStore.GlobalTrailerList rebuilds connection data and the ordered tow lists, then
 * updates brakes on trailers left outside every list. Picking up an unknown grip registers new
 * trailers and raises OnNewTrailerAdded. A drop rebuilds the lists, processes trailer scripts and
 * calculates brake distribution, then updates brakes along every tow chain.
 */
using System.Collections;
using UnityEngine;
using System;
using System.Collections.Generic; // Needed for HashSet
using System.Linq; // Needed for Any() and other LINQ
using LongHaulOverhaul.Services; // Needed for GlobalListService, TargetedListServices
using LongHaulOverhaul.Config; // Needed for ConfigManager
using LongHaulOverhaul.GeneralManagers; // Needed for ScriptManager
using LongHaulOverhaul.Utility; // Needed for TrailerListDataStore
using LongHaulOverhaul.VehicleScripts; // Needed for TrailerBrakes

namespace LongHaulOverhaul.GripPickup
{
    public class GripPickupListStructure
    {
        public int GripId;
        // Properties to track grip state
        public bool Dropped;
        public bool Processed;
    }

    /// <summary>
    /// Represents a single trailer and its corresponding grip
    /// </summary>
    public class TrailerGrips
    {
        public GameObject trailer;
        public GameObject grip;
        public int gripId;
        
        public GameObject GetTrailer()
        {
            return trailer;
        }
    }

    /// <summary>
    /// Service to monitor grip pickup/carry state and generate list data accordingly.
    /// </summary>
    public static class GripPickupMonitorManager
    {
        /// <summary>
        /// At 0.2 seconds the state is sampled at most five times a second. A grab and release that
        /// both fall between two polls produce no event.
        /// </summary>
        private static readonly float PollingInterval = 0.2f;

        /// <summary>
        /// Set by Initialize before the polling loop starts, and used by all three handlers.
        /// </summary>
        private static GlobalListService globalListService;
        private static TargetedListServices targetedListServices;

        /// <summary>
        /// Edge-detection state: wasHoldingGrip is the held state at the previous poll.
        /// lastHeldObject keeps the grip so its id is still known on the poll where the player has
        /// already let go.
        /// </summary>
        private static bool wasHoldingGrip = false;
        private static GameObject lastHeldObject = null;

        /// <summary>
        /// Event triggered when a new trailer is added to the GlobalTrailerList.
        /// </summary>
        public static event Action<GameObject> OnNewTrailerAdded;

        /// <summary>
        /// Initializes the manager and starts monitoring
        /// </summary>
        /// <param name="globalService">Instance of GlobalListService to process pickups.</param>
        /// <param name="targetedServices">Instance of TargetedListServices.</param>
        public static void Initialize(GlobalListService globalService, TargetedListServices targetedServices)
        {
            globalListService = globalService;
            targetedListServices = targetedServices;

            // The loop runs as a coroutine on mainscript.M and lives as long as that object.
            // Calling Initialize again starts a second loop that shares the same static state.
            mainscript.M.StartCoroutine(MonitorPickupChanges());
            if (ConfigManager.Settings.EnableInfoLogging == true)
            {
                DebugLogManager.WriteLog("[GripPickupMonitorManager] Initialized.", "Info");
            }
        }

        /// <summary>
        /// Monitors pickup state via polling and updates processed pickup list.
        /// </summary>
        private static IEnumerator MonitorPickupChanges()
        {
            while (true)
            {
                // With no player the whole check is skipped, but the wait at the end still runs,
                // so the loop keeps polling.
                var player = mainscript.M?.player;
                if (player != null)
                {
                    var currentlyHeld = player.pickedUp?.gameObject;
                    // This is a substring match, so any held object whose name contains
                    // UtanFutoGrip counts, including one with Unity's (Clone) suffix.
                    bool isHolding = currentlyHeld != null && currentlyHeld.name.Contains("UtanFutoGrip");
                    
                    if (ConfigManager.Settings.EnableVerboseLogging == true)
                    {
                        DebugLogManager.WriteLog($"[GripPickupMonitorManager] Polling for grip pickup at time {Time.time:F2}.", "Verbose");
                    }
                    
                    // Only transitions act, so a grip held across many polls produces one pickup.
                    // Swapping straight from one grip to another between polls keeps isHolding
                    // true and produces neither a drop nor a new pickup.
                    if (isHolding && !wasHoldingGrip)
                    {
                        // Pickup event
                        wasHoldingGrip = true;
                        lastHeldObject = currentlyHeld;  // Store the reference to the held object

                        // The instance id identifies the grip throughout the trailer data. It is
                        // compared against Item2 of each GlobalTrailerList entry.
                        int gripId = currentlyHeld.GetInstanceID();
                        
                        if (ConfigManager.Settings.EnableInfoLogging == true)
                        {
                            DebugLogManager.WriteLog($"[GripPickupMonitorManager] Picked up grip ID: {gripId}", "Info");
                        }
                        
                        if (ConfigManager.Settings.EnableDebugLogging == true)
                        {
                            DebugLogManager.WriteLog($"[GripPickupMonitorManager] Grip state - Held: {isHolding}, ID: {gripId}", "Debug");
                        }

                        // A grip counts as known if any trailer entry already carries its id as
                        // Item2. Every entry is scanned on each pickup.
                        bool gripExistsInGlobalData = TrailerListDataStore.GlobalTrailerList.Values
                            .Any(data => data.Item2 == gripId);

                        if (gripExistsInGlobalData)
                        {
                            HandleExistingGrip(gripId);
                        }
                        else
                        {
                            HandleNewGrip(gripId);
                        }
                    }
                    else if (!isHolding && wasHoldingGrip)
                    {
                        // Drop event
                        wasHoldingGrip = false;

                        // Unity's null check is also true for a destroyed object. So if the grip
                        // was destroyed while held, the drop resets the state but runs no handler.
                        if (lastHeldObject != null)  // Check if we have a valid reference
                        {
                            int droppedGripId = lastHeldObject.GetInstanceID();
                            
                            if (ConfigManager.Settings.EnableInfoLogging == true)
                            {
                                DebugLogManager.WriteLog($"[GripPickupMonitorManager] Dropped grip ID: {droppedGripId}.", "Info");
                            }
                            
                            if (ConfigManager.Settings.EnableDebugLogging == true)
                            {
                                DebugLogManager.WriteLog($"[GripPickupMonitorManager] Grip state - Dropped: {droppedGripId}", "Debug");
                            }
                            
                            // Cleared before handling, so the next pickup starts from an empty
                            // reference whatever the handler does.
                            lastHeldObject = null;  // Clear the stored reference
                            HandleGripDrop(droppedGripId);
                        }
                    }
                }

                yield return new WaitForSeconds(PollingInterval);
            }
        }

        private static void HandleExistingGrip(int gripId)
        {
            try
            {
                // Connection data is rebuilt first and the ordered list second, the same order
                // HandleGripDrop uses. Unlike a drop, a pickup runs no ProcessTrailers and no
                // brake distribution.
                globalListService.GenerateConnectionData();
                if (ConfigManager.Settings.EnableInfoLogging == true)
                DebugLogManager.WriteLog($"[GripPickupMonitorManager] Connection data generated for existing Grip ID {gripId}.", "Info");

                globalListService.GenerateOrderedTrailerList();
                if (ConfigManager.Settings.EnableInfoLogging == true)
                DebugLogManager.WriteLog($"[GripPickupMonitorManager] Ordered trailer list generated for existing Grip ID {gripId}.", "Info");

                // Update brake forces for trailers that are no longer in any OrderedTrailerList
                var allTrailerIds = new List<int>(TrailerListDataStore.GlobalTrailerList.Keys);
                // A trailer counts as disconnected if its key appears in no tow car's list.
                // Example: keys 101, 102 and 103 with OrderedTrailerList {7: [101, 102]} give
                // connected [101, 102] and disconnected [103]; Except also removes duplicates.
                var connectedTrailerIds = TrailerListDataStore.OrderedTrailerList.SelectMany(kvp => kvp.Value.Item2).ToList();
                var disconnectedTrailerIds = allTrailerIds.Except(connectedTrailerIds).ToList();

                foreach (int trailerId in disconnectedTrailerIds)
                {
                    // Warnings for a missing object or component are written regardless of the
                    // logging settings, while success messages need EnableInfoLogging.
                    if (TrailerListDataStore.GlobalTrailerList.TryGetValue(trailerId, out var data))
                    {
                        GameObject trailerObj = data.Item1;
                        if (trailerObj != null)
                        {
                            TrailerBrakes brakes = trailerObj.GetComponent<TrailerBrakes>();
                            if (brakes != null)
                            {
                                brakes.UpdateBrakeForce();
                                if (ConfigManager.Settings.EnableInfoLogging == true)
                                    DebugLogManager.WriteLog($"[GripPickupMonitorManager] Updated Brake Force for disconnected Trailer ID {trailerId}.", "Info");
                            }
                            else
                            {
                                DebugLogManager.WriteLog($"[GripPickupMonitorManager] TrailerBrakes component not found on disconnected Trailer ID {trailerId}.", "Warning");
                            }
                        }
                        else
                        {
                            DebugLogManager.WriteLog($"[GripPickupMonitorManager] Trailer GameObject not found for disconnected Trailer ID {trailerId}.", "Warning");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends the handler where it occurs. List rebuilds and brake updates
                // already made stay in place, the remaining steps are skipped, and only the log
                // records it.
                DebugLogManager.WriteLog($"[GripPickupMonitorManager] HandleExistingGrip failed for Grip ID {gripId}: {ex.Message}\nStack: {ex.StackTrace}", "Error");
            }
        }

        private static void HandleNewGrip(int gripId)
        {
            // New trailers go into GlobalTrailerList before the grip's relative data is added and
            // before the lookup below searches that list.
            try
            {
                // Add new trailers and relative grip data
                targetedListServices.AddNewTrailersToGlobalList();
                targetedListServices.AddNewRelativeGripData(gripId);
                if (ConfigManager.Settings.EnableInfoLogging == true)
                    DebugLogManager.WriteLog($"[GripPickupMonitorManager] Grip ID {gripId} is new. Added to GlobalTrailerList, relative data updated.", "Info");

                // Get the trailer GameObject for the new grip
                var trailerEntry = TrailerListDataStore.GlobalTrailerList.FirstOrDefault(t => t.Value.Item2 == gripId);
                // FirstOrDefault returns a default pair with a null Value when no entry carries
                // the grip id, so checking Value tells a miss from a hit. With several matches,
                // the first in dictionary order wins.
                if (trailerEntry.Value != null && trailerEntry.Value.Item1 != null)
                {
                    OnNewTrailerAdded?.Invoke(trailerEntry.Value.Item1);
                    if (ConfigManager.Settings.EnableInfoLogging == true)
                        DebugLogManager.WriteLog($"[GripPickupMonitorManager] Notified WheelManager for new trailer GameObject {trailerEntry.Value.Item1.name}.", "Info");
                }
                else
                {
                    DebugLogManager.WriteLog($"[GripPickupMonitorManager] No valid trailer GameObject found for Grip ID {gripId}.", "Warning");
                }
            }
            catch (Exception ex)
            {
                DebugLogManager.WriteLog($"[GripPickupMonitorManager] HandleNewGrip failed for Grip ID {gripId}: {ex.Message}\nStack: {ex.StackTrace}", "Error");
            }
        }
        private static void HandleGripDrop(int gripId)
        {
            try
            {
                // The rebuild runs in a fixed order: connection data, ordered tow lists, trailer
                // scripts, then brake distribution. Only after all four does the handler read
                // OrderedTrailerList to find the chains to update.
                globalListService.GenerateConnectionData();
                if (ConfigManager.Settings.EnableInfoLogging == true)
                    DebugLogManager.WriteLog($"[GripPickupMonitorManager] Connection data generated after grip drop for Grip ID {gripId}.", "Info");
                
                globalListService.GenerateOrderedTrailerList();
                if (ConfigManager.Settings.EnableInfoLogging == true)
                    DebugLogManager.WriteLog($"[GripPickupMonitorManager] Ordered trailer list generated after grip drop for Grip ID {gripId}.", "Info");
                
                ScriptManager.ProcessTrailers();
                if (ConfigManager.Settings.EnableInfoLogging == true)
                    DebugLogManager.WriteLog($"[GripPickupMonitorManager] Trailer scripts processed after grip drop.", "Info");
                
                globalListService.CalculateBrakeForceDistribution();
                if (ConfigManager.Settings.EnableInfoLogging == true)
                    DebugLogManager.WriteLog($"[GripPickupMonitorManager] Brake force distribution calculated after grip drop for Grip ID {gripId}.", "Info");

                // Find the affected trailer(s) and their tow car(s)
                HashSet<int> affectedTrailerIds = new HashSet<int>();
                
                // Find the trailer belonging to the dropped grip
                var trailerEntry = TrailerListDataStore.GlobalTrailerList.FirstOrDefault(t => t.Value.Item2 == gripId);
                // The set holds at most one id, because only the first GlobalTrailerList entry for
                // the grip is taken. A grip with no entry leaves the set empty.
                if (trailerEntry.Value != null)
                {
                    affectedTrailerIds.Add(trailerEntry.Key);
                    if (ConfigManager.Settings.EnableInfoLogging == true)
                    {
                        DebugLogManager.WriteLog($"[GripPickupMonitorManager] Trailer ID {trailerEntry.Key} associated with dropped Grip ID {gripId}.", "Info");
                    }
                }
                else
                {
                    DebugLogManager.WriteLog($"[GripPickupMonitorManager] No trailer found in GlobalTrailerList for dropped Grip ID {gripId}.", "Warning");
                }
                
                if (ConfigManager.Settings.EnableInfoLogging == true)
                {
                    DebugLogManager.WriteLog($"[GripPickupMonitorManager] Number of unique trailers affected: {affectedTrailerIds.Count}", "Info");
                }
                
                // Find entries in OrderedTrailerList that need updating
                HashSet<int> affectedTowCarIds = new HashSet<int>();
                foreach (int trailerId in affectedTrailerIds)
                {
                    bool found = false;
                    // The first tow car whose rebuilt list contains the trailer is taken. A
                    // trailer in no list only logs a warning and gets no brake update.
                    foreach (var pair in TrailerListDataStore.OrderedTrailerList)
                    {
                        if (pair.Value.Item2.Contains(trailerId))
                        {
                            affectedTowCarIds.Add(pair.Key);
                            found = true;
                            if (ConfigManager.Settings.EnableInfoLogging == true)
                            {
                                DebugLogManager.WriteLog($"[GripPickupMonitorManager] Trailer ID {trailerId} found in OrderedTrailerList for TowCar ID {pair.Key}.", "Info");
                            }
                            break;
                        }
                    }
                    
                    if (!found)
                    {
                        DebugLogManager.WriteLog($"[GripPickupMonitorManager] Trailer ID {trailerId} not found in any OrderedTrailerList.", "Warning");
                    }
                }
                
                // The recomputed distribution can change the factor of a trailer in any chain, such
                // as the one left at the front when the rear trailer is unhooked, so every chain is
                // updated.
                affectedTowCarIds.UnionWith(TrailerListDataStore.OrderedTrailerList.Keys);

                if (ConfigManager.Settings.EnableInfoLogging == true)
                {
                    DebugLogManager.WriteLog($"[GripPickupMonitorManager] Number of OrderedTrailerList entries to update: {affectedTowCarIds.Count}", "Info");
                }
                
                // Every trailer in each chain is updated, not only the dropped one. Example:
                // dropping grip 555 of trailer 102 with OrderedTrailerList {7: [101, 102, 103]}
                // updates brakes on 101, 102 and 103.
                foreach (int towCarId in affectedTowCarIds)
                {
                    if (TrailerListDataStore.OrderedTrailerList.TryGetValue(towCarId, out var trailerData))
                    {
                        List<int> trailerIds = trailerData.Item2;
                        if (ConfigManager.Settings.EnableInfoLogging == true)
                        {
                            DebugLogManager.WriteLog($"[GripPickupMonitorManager] Updating trailers for TowCar ID {towCarId}: {string.Join(", ", trailerIds)}", "Info");
                        }
                        
                        // Update brake forces for the trailers of this tow car
                        foreach (int trailerId in trailerIds)
                        {
                            // An id in the tow list that has no GlobalTrailerList entry is logged
                            // and skipped, and the remaining trailers are still updated.
                            if (TrailerListDataStore.GlobalTrailerList.TryGetValue(trailerId, out var data))
                            {
                                GameObject trailerObj = data.Item1;
                                if (trailerObj != null)
                                {
                                    TrailerBrakes brakes = trailerObj.GetComponent<TrailerBrakes>();
                                    if (brakes != null)
                                    {
                                        brakes.UpdateBrakeForce();
                                        if (ConfigManager.Settings.EnableInfoLogging == true)
                                            DebugLogManager.WriteLog($"[GripPickupMonitorManager] Updated Brake Force for Trailer ID {trailerId}.", "Info");
                                    }
                                    else
                                    {
                                        DebugLogManager.WriteLog($"[GripPickupMonitorManager] TrailerBrakes component not found on Trailer ID {trailerId}.", "Warning");
                                    }
                                }
                                else
                                {
                                    DebugLogManager.WriteLog($"[GripPickupMonitorManager] Trailer GameObject not found for Trailer ID {trailerId}.", "Warning");
                                }
                            }
                            else
                            {
                                DebugLogManager.WriteLog($"[GripPickupMonitorManager] Trailer ID {trailerId} not found in GlobalTrailerList. This might be a tow car ID.", "Warning");
                            }
                        }
                    }
                    else
                    {
                        DebugLogManager.WriteLog($"[GripPickupMonitorManager] TowCar ID {towCarId} not found in OrderedTrailerList.", "Warning");
                    }
                }
            }
            catch (Exception ex)
            {
                // As in the other handlers, work done before an exception stays in place, and
                // trailers later in the chain are left without a brake update.
                DebugLogManager.WriteLog($"[GripPickupMonitorManager] HandleGripDrop failed for Grip ID {gripId}: {ex.Message}\nStack: {ex.StackTrace}", "Error");
            }
        }
    }
}
