/*
 * Updates TrailerListDataStore piece by piece instead of through a full rebuild.
 * AddNewTrailersToGlobalList adds trailers that have appeared in the scene since GlobalTrailerList
 * was filled. AddNewRelativeGripData records one grip's local offset on its trailer by finding the
 * entry whose Item2 equals that grip's ID. Neither method touches ConnectionData,
 * OrderedTrailerList or BrakeForceDistribution, and both log and rethrow on failure.
 */
using System;
using System.Linq;
using UnityEngine;
using LongHaulOverhaul.Utility;
using LongHaulOverhaul.GeneralManagers;
using LongHaulOverhaul.Config;

namespace LongHaulOverhaul.Services
{
    public class TargetedListServices
    {
        /// <summary>
        /// Adds or updates relative grip data for a specific grip ID.
        /// </summary>
        /// <param name="gripId">The instance ID of the grip.</param>
        public void AddNewRelativeGripData(int gripId)
        {
            try
            {
                // Find the key-value pair in GlobalTrailerList where the Grip ID matches
                var trailerKvp = TrailerListDataStore.GlobalTrailerList.FirstOrDefault(t => t.Value.Item2 == gripId);

                // Matching on Item2 works because both list builders store the grip's instance ID
                // there, and the first matching trailer in enumeration order wins; with no match
                // FirstOrDefault returns a default KeyValuePair whose Value is null.
                if (trailerKvp.Value == null)
                {
                    DebugLogManager.WriteLog($"[TargetedListServices] Unable to find trailer for Grip ID {gripId}.", "Warning");
                    return;
                }

                int trailerId = trailerKvp.Key;
                GameObject trailer = trailerKvp.Value.Item1;
                GameObject grip = trailerKvp.Value.Item3;

                // Rejects the entry unless the stored grip object exists and its ID really is
                // gripId, so the offset is never measured from some other object.
                if (grip == null || grip.GetInstanceID() != gripId)
                {
                    DebugLogManager.WriteLog($"[TargetedListServices] Grip ID {gripId} mismatch or not found for Trailer ID {trailerId}.", "Warning");
                    return;
                }

                // Calculate relative position
                Vector3 relativePos = trailer.transform.InverseTransformPoint(grip.transform.position);
                // Adds or overwrites this one trailer's entry; the offsets of all other trailers
                // stay as they were.
                TrailerListDataStore.GripRelativePositions[trailerId] = (gripId, relativePos);

                if (ConfigManager.Settings.EnableInfoLogging)
                {
                    DebugLogManager.WriteLog($"[TargetedListServices] Successfully added Trailer ID {trailerId}, Grip ID {gripId}, Relative Position: {relativePos}.", "Info");
                }

                if (ConfigManager.Settings.EnableDebugLogging)
                {
                    DebugLogManager.WriteLog($"[TargetedListServices] Grip position for Trailer ID {trailerId}: Local Position {relativePos}, World Position {grip.transform.position}", "Debug");
                }
            }
            catch (Exception ex)
            {
                DebugLogManager.WriteLog($"[TargetedListServices] AddNewRelativeGripData failed for Grip ID {gripId}: {ex.Message}\nStack: {ex.StackTrace}", "Error");
                throw;
            }
        }

        /// <summary>
        /// Processes and adds new trailers to the GlobalTrailerList that are currently missing.
        /// </summary>
        public void AddNewTrailersToGlobalList()
        {
            try
            {
                // The key snapshot is taken before any adds, so the loop and the later debug log
                // can tell new IDs from existing ones; List.Contains is a linear scan for each
                // trailer.
                var currentTrailers = TrailerListDataStore.GlobalTrailerList.Keys.ToList();
                utanfutoscript[] trailers = UnityEngine.Object.FindObjectsOfType<utanfutoscript>();
                int initialCount = TrailerListDataStore.GlobalTrailerList.Count;

                foreach (var trailer in trailers)
                {
                    int trailerId = trailer.gameObject.GetInstanceID();

                    // Trailers already listed are not refreshed here, and trailers gone from the
                    // scene are not removed, so their stored grips stay as first recorded.
                    if (!currentTrailers.Contains(trailerId))
                    {
                        // New trailer found
                        ConfigurableJoint joint = trailer.gameObject.GetComponent<ConfigurableJoint>();
                        GameObject grip = null;
                        // Unlike GenerateGlobalTrailerList, a trailer without a grip keeps Item2
                        // null here rather than -1, so code that reads Item2 has to handle both
                        // values.
                        int? gripId = null;

                        if (joint != null && joint.connectedBody != null)
                        {
                            grip = joint.connectedBody.gameObject;
                            gripId = grip.GetInstanceID();
                        }

                        // Add to GlobalTrailerList
                        TrailerListDataStore.GlobalTrailerList[trailerId] = new Tuple<GameObject, int?, GameObject>(trailer.gameObject, gripId, grip);

                        if (ConfigManager.Settings.EnableInfoLogging)
                        {
                            DebugLogManager.WriteLog($"[TargetedListServices] Added new trailer to GlobalTrailerList: ID {trailerId}, Name {trailer.gameObject.name}", "Info");
                        }
                    }
                }

                // The size change equals the number of trailers added, because this method only
                // ever adds keys.
                int newTrailersAdded = TrailerListDataStore.GlobalTrailerList.Count - initialCount;
                if (ConfigManager.Settings.EnableInfoLogging)
                {
                    DebugLogManager.WriteLog($"[TargetedListServices] Added {newTrailersAdded} new trailers to GlobalTrailerList. Total now: {TrailerListDataStore.GlobalTrailerList.Count}", "Info");
                }

                if (ConfigManager.Settings.EnableDebugLogging && newTrailersAdded > 0)
                {
                    var newTrailerIds = TrailerListDataStore.GlobalTrailerList.Keys.Where(id => !currentTrailers.Contains(id)).Select(id => id.ToString());
                    DebugLogManager.WriteLog($"[TargetedListServices] New trailer IDs added: {string.Join(", ", newTrailerIds)}", "Debug");
                }
            }
            catch (Exception ex)
            {
                DebugLogManager.WriteLog($"[TargetedListServices] AddNewTrailersToGlobalList failed: {ex.Message}\nStack: {ex.StackTrace}", "Error");
                throw;
            }
        }
    }
}
