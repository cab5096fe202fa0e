/*
 * Rebuilds the trailer dictionaries in TrailerListDataStore from the live Unity scene in a fixed
 * sequence, each step reading what the one before wrote. GenerateGlobalTrailerList finds every
 * utanfutoscript and its grip, GenerateConnectionData follows each grip's joint to the body it
 * hangs from, GenerateGripRelativePositions stores each grip's local offset,
 * GenerateOrderedTrailerList walks those links into one chain per towing carscript, and
 * CalculateBrakeForceDistribution turns chain positions into factors. Each public method clears
 * its own dictionary first, so a run replaces earlier results. Failures are logged and rethrown,
 * which can leave that dictionary partly filled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using LongHaulOverhaul.Utility;
using LongHaulOverhaul.GeneralManagers;
using LongHaulOverhaul.Config;

namespace LongHaulOverhaul.Services
{
    /// <summary>
    /// Holds no state of its own; all input and output go through TrailerListDataStore, so any
    /// instance behaves the same as any other.
    /// </summary>
    public class GlobalListService
    {
        /// <summary>
        /// Generates the GlobalTrailerList by finding all trailers in the scene and associating them with their grips.
        /// </summary>
        public void GenerateGlobalTrailerList()
        {
            try
            {
                // Clear the existing GlobalTrailerList to prevent duplicates
                TrailerListDataStore.GlobalTrailerList.Clear();

                // Find all utanfutoscript instances in the scene
                utanfutoscript[] trailers = UnityEngine.Object.FindObjectsOfType<utanfutoscript>();

                // FindObjectsOfType skips inactive objects, so only active trailers are listed;
                // the ContainsKey check keeps the first entry if an ID is met twice.
                foreach (var trailer in trailers)
                {
                    int trailerId = trailer.gameObject.GetInstanceID();

                    // Ensure unique entries using the trailer's instance ID
                    if (!TrailerListDataStore.GlobalTrailerList.ContainsKey(trailerId))
                    {
                        // Initialize with trailer GameObject and null values for gripId and grip
                        TrailerListDataStore.GlobalTrailerList[trailerId] = new Tuple<GameObject, int?, GameObject>(trailer.gameObject, null, null);

                        // Find the grip (if any)
                        ConfigurableJoint joint = trailer.gameObject.GetComponent<ConfigurableJoint>();
                        // The grip is whatever Rigidbody the trailer's own ConfigurableJoint is
                        // attached to; a missing joint or a joint with no connected body leaves it
                        // null.
                        GameObject grip = null;
                        if (joint != null && joint.connectedBody != null)
                        {
                            grip = joint.connectedBody.gameObject;
                        }

                        // Update the GlobalTrailerList with grip
                        TrailerListDataStore.GlobalTrailerList[trailerId] = new Tuple<GameObject, int?, GameObject>(trailer.gameObject, null, grip);

                        // Set gripId to grip's ID or -1 if no grip
                        if (grip != null)
                        {
                            // Item2 ends up as the grip's own instance ID, not a vehicle's, or -1
                            // when there is no grip, so after this method it is never null; the
                            // two earlier writes to this key are always overwritten.
                            int gripId = grip.GetInstanceID();
                            TrailerListDataStore.GlobalTrailerList[trailerId] = new Tuple<GameObject, int?, GameObject>(trailer.gameObject, gripId, grip);
                        }
                        else
                        {
                            // Grip ID is empty (-1)
                            TrailerListDataStore.GlobalTrailerList[trailerId] = new Tuple<GameObject, int?, GameObject>(trailer.gameObject, -1, null);
                        }
                    }
                }

                if (ConfigManager.Settings.EnableInfoLogging)
                {
                    DebugLogManager.WriteLog($"[GlobalListService] Global trailer list generated with {TrailerListDataStore.GlobalTrailerList.Count} trailers.", "Info");
                }

                if (ConfigManager.Settings.EnableDebugLogging)
                {
                    DebugLogManager.WriteLog($"[GlobalListService] GlobalTrailerList IDs: {string.Join(", ", TrailerListDataStore.GlobalTrailerList.Keys)}", "Debug");
                }
            }
            catch (Exception ex)
            {
                DebugLogManager.WriteLog($"[GlobalListService] GenerateGlobalTrailerList failed: {ex.Message}\nStack: {ex.StackTrace}", "Error");
                // The bare throw passes the original exception and stack trace on to the caller
                // after it has been logged.
                throw;
            }
        }

        /// <summary>
        /// Generates the ConnectionData dictionary by querying ConfigurableJoints to identify connections between trailers and towing vehicles.
        /// </summary>
        public void GenerateConnectionData()
        {
            try
            {
                // Reads GlobalTrailerList, so GenerateGlobalTrailerList must have run first; an
                // empty global list gives empty connection data.
                TrailerListDataStore.ConnectionData.Clear();

                foreach (var kvp in TrailerListDataStore.GlobalTrailerList)
                {
                    int trailerId = kvp.Key;
                    var (trailer, gripId, grip) = kvp.Value;

                    // Stays null when there is no grip or the grip has no joint or connected body;
                    // every trailer still gets an entry, with null meaning nothing is attached.
                    int? towCarId = null;

                    // Find the connected tow truck via the grip
                    if (grip != null)
                    {
                        // Second hop: the grip's own joint points at the body it is attached to,
                        // which may be a towing vehicle or another trailer in GlobalTrailerList;
                        // GenerateOrderedTrailerList tells these apart.
                        ConfigurableJoint joint = grip.GetComponent<ConfigurableJoint>();
                        if (joint != null && joint.connectedBody != null)
                        {
                            GameObject connectedTowCar = joint.connectedBody.gameObject;
                            towCarId = connectedTowCar.GetInstanceID();
                        }
                    }

                    TrailerListDataStore.ConnectionData[trailerId] = towCarId;
                }

                if (ConfigManager.Settings.EnableInfoLogging)
                {
                    DebugLogManager.WriteLog($"[GlobalListService] Connection data generated for {TrailerListDataStore.ConnectionData.Count} trailers.", "Info");
                }

                if (ConfigManager.Settings.EnableDebugLogging)
                {
                    DebugLogManager.WriteLog($"[GlobalListService] ConnectionData: {string.Join(", ", TrailerListDataStore.ConnectionData.Select(kvp => $"Trailer {kvp.Key} -> {kvp.Value?.ToString() ?? "None"}"))}", "Debug");
                }
            }
            catch (Exception ex)
            {
                DebugLogManager.WriteLog($"[GlobalListService] GenerateConnectionData failed: {ex.Message}\nStack: {ex.StackTrace}", "Error");
                throw;
            }
        }

        /// <summary>
        /// Captures the relative positions of grips for each trailer.
        /// </summary>
        public void GenerateGripRelativePositions()
        {
            try
            {
                // Trailers without a grip get no entry, so this dictionary can hold fewer keys
                // than GlobalTrailerList.
                TrailerListDataStore.GripRelativePositions.Clear();

                foreach (var kvp in TrailerListDataStore.GlobalTrailerList)
                {
                    int trailerId = kvp.Key;
                    var (trailer, gripId, grip) = kvp.Value;

                    if (grip != null)
                    {
                        // InverseTransformPoint converts the grip's world position into the
                        // trailer's local space, scale included, so the offset does not change as
                        // the trailer moves or turns; with unit scale, a grip 3 units ahead of the
                        // pivot is stored as (0, 0, 3) at any heading.
                        Vector3 relativePos = trailer.transform.InverseTransformPoint(grip.transform.position);
                        // Item2 serves as the grip ID here, since both list builders store the
                        // grip's instance ID there whenever a grip is set.
                        TrailerListDataStore.GripRelativePositions[trailerId] = (gripId.Value, relativePos);
                    }
                }

                if (ConfigManager.Settings.EnableInfoLogging)
                {
                    DebugLogManager.WriteLog($"[GlobalListService] Grip relative positions generated for {TrailerListDataStore.GripRelativePositions.Count} trailers.", "Info");
                }

                if (ConfigManager.Settings.EnableDebugLogging)
                {
                    DebugLogManager.WriteLog($"[GlobalListService] GripRelativePositions: {string.Join(", ", TrailerListDataStore.GripRelativePositions.Select(kvp => $"Trailer {kvp.Key}: Grip {kvp.Value.gripId} at {kvp.Value.relativePosition}"))}", "Debug");
                }
            }
            catch (Exception ex)
            {
                DebugLogManager.WriteLog($"[GlobalListService] GenerateGripRelativePositions failed: {ex.Message}\nStack: {ex.StackTrace}", "Error");
                throw;
            }
        }

        /// <summary>
        /// Builds the OrderedTrailerList by tracing connections from each tow truck to its trailers using ConnectionData.
        /// </summary>
        public void GenerateOrderedTrailerList()
        {
            try
            {
                TrailerListDataStore.OrderedTrailerList.Clear();

                // Step 1: Identify all unique tow cars from ConnectionData
                HashSet<int> towCarIds = new HashSet<int>();
                foreach (var trailerId in TrailerListDataStore.GlobalTrailerList.Keys)
                {
                    // A tow car is any ConnectionData target that is not itself a key in
                    // GlobalTrailerList; targets that are trailers are middle links and are
                    // reached later by BuildChain. Null targets add nothing, and the HashSet lists
                    // each vehicle once.
                    if (TrailerListDataStore.ConnectionData.TryGetValue(trailerId, out int? towCarId) && towCarId.HasValue)
                    {
                        // Ensure the towCarId is not a trailer itself
                        if (!TrailerListDataStore.GlobalTrailerList.ContainsKey(towCarId.Value))
                        {
                            towCarIds.Add(towCarId.Value);
                        }
                    }
                }

                foreach (var towCarId in towCarIds)
                {
                    // Step 2: Fetch carscript by iterating through all carscript instances
                    carscript towCar = null;
                    // Scans every carscript in the scene once per tow car ID; an ID with no
                    // matching carscript is logged as a warning and gets no chain.
                    carscript foundTowCar = UnityEngine.Object.FindObjectsOfType<carscript>()
                        .FirstOrDefault(c => c.gameObject.GetInstanceID() == towCarId);

                    if (foundTowCar != null)
                    {
                        towCar = foundTowCar;
                    }
                    else
                    {
                        DebugLogManager.WriteLog($"[GlobalListService] Tow car with ID {towCarId} not found in scene.", "Warning");
                        continue;
                    }

                    // Step 3: Build the chain
                    List<int> chain = new List<int> { towCarId };
                    // The chain starts with the tow car's own ID, so index 0 is the vehicle and
                    // trailers follow nearest first; car 10 pulling trailer 20, which pulls
                    // trailer 30, gives [10, 20, 30].
                    BuildChain(towCarId, chain);

                    // Update OrderedTrailerList
                    TrailerListDataStore.OrderedTrailerList[towCarId] = new Tuple<carscript, List<int>>(towCar, chain);
                }

                if (ConfigManager.Settings.EnableInfoLogging)
                {
                    DebugLogManager.WriteLog($"[GlobalListService] Ordered trailer list generated with {TrailerListDataStore.OrderedTrailerList.Count} tow cars.", "Info");
                }

                if (ConfigManager.Settings.EnableDebugLogging)
                {
                    DebugLogManager.WriteLog($"[GlobalListService] OrderedTrailerList: {string.Join(", ", TrailerListDataStore.OrderedTrailerList.Select(kvp => $"TowCar {kvp.Key}: {string.Join(" -> ", kvp.Value.Item2)}"))}", "Debug");
                }
            }
            catch (Exception ex)
            {
                DebugLogManager.WriteLog($"[GlobalListService] GenerateOrderedTrailerList failed: {ex.Message}\nStack: {ex.StackTrace}", "Error");
                throw;
            }
        }

        /// <summary>
        /// Recursively builds the chain of trailers for a given tow car using ConnectionData.
        /// </summary>
        /// <param name="currentId">Current trailer or tow car instance ID.</param>
        /// <param name="chain">The chain list to append connected trailers.</param>
        private void BuildChain(int currentId, List<int> chain)
        {
            // Find the trailer connected to the current ID using ConnectionData
            int? nextTrailerId = TrailerListDataStore.ConnectionData
                .Where(kvp => kvp.Value == currentId)
                .Select(kvp => (int?)kvp.Key)
                .FirstOrDefault();

            // FirstOrDefault over the int? sequence yields null when no trailer points at
            // currentId, which ends the recursion; when several do, only the first in dictionary
            // order joins the chain.
            if (nextTrailerId.HasValue)
            {
                chain.Add(nextTrailerId.Value);
                // Each step scans all of ConnectionData again, so a chain of n trailers costs n +
                // 1 full scans.
                BuildChain(nextTrailerId.Value, chain); // Recursive call for the next trailer
            }
        }

        /// <summary>
        /// Calculates brake force distribution factors based on the number of trailers connected to each tow car.
        /// Uses ordered trailer count to assign brake factors ranging from 0 (closest to grip) to 1 (furthest from grip).
        /// </summary>
        public void CalculateBrakeForceDistribution()
        {
            try
            {
                TrailerListDataStore.BrakeForceDistribution.Clear();

                foreach (var kvp in TrailerListDataStore.OrderedTrailerList)
                {
                    var trailerList = kvp.Value.Item2;
                    // The divisor is the number of places after the head, kept at least 1 so a
                    // chain holding only the tow car divides by 1 instead of 0.
                    int totalTrailers = Mathf.Max(trailerList.Count - 1, 1);

                    for (int i = 0; i < trailerList.Count; i++)
                    {
                        // For chain [car, t1, t2], Count is 3 and the divisor 2, giving factors 0,
                        // 0.5 and 1; [car, t1] gives 0 and 1. The tow car at index 0 also gets an
                        // entry, always 0.
                        int currentTrailerId = trailerList[i];
                        // Assign brakeFactor: 0 for index 0, 1 for the last index, linear in between
                        float brakeFactor = i == 0 ? 0f : (float)i / totalTrailers;
                        // The indexer overwrites, so an ID appearing in two chains keeps the
                        // factor from the chain enumerated last.
                        TrailerListDataStore.BrakeForceDistribution[currentTrailerId] = brakeFactor;
                    }
                }

                if (ConfigManager.Settings.EnableInfoLogging)
                {
                    DebugLogManager.WriteLog($"[GlobalListService] Brake force distribution calculated for {TrailerListDataStore.BrakeForceDistribution.Count} trailers.", "Info");
                }

                if (ConfigManager.Settings.EnableDebugLogging)
                {
                    DebugLogManager.WriteLog($"[GlobalListService] BrakeForceDistribution: {string.Join(", ", TrailerListDataStore.BrakeForceDistribution.Select(kvp => $"Trailer {kvp.Key}: Factor {kvp.Value:F2}"))}", "Debug");
                }
            }
            catch (Exception ex)
            {
                DebugLogManager.WriteLog($"[GlobalListService] CalculateBrakeForceDistribution failed: {ex.Message}\nStack: {ex.StackTrace}", "Error");
                throw;
            }
        }
    }
}
