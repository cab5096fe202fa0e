/*
 * Moves each recorded truck grip object back to a stored point in its trailer's local space, and
 * sets the trailer's ConfigurableJoint anchor to that same point, once per call. It reads two
 * stores from TrailerListDataStore: stored grip offsets by trailer ID, and the trailer and grip
 * objects by that same ID. A config switch turns the whole pass off.
 */
using UnityEngine;
using LongHaulOverhaul.GeneralManagers;
using LongHaulOverhaul.Config;

namespace LongHaulOverhaul.Utility
{
    public static class TrailerGripFixer
    {
        public static void ResetAllGripsOnce()
        {
            // Checked on every call, so changing the setting takes effect at the next call.
            if (!ConfigManager.Settings.ResetTrailerGripsOnUnpause)
            {
                if (ConfigManager.Settings.EnableInfoLogging)
                {
                    DebugLogManager.WriteLog("[TrailerGripFixer] Grip reset skipped (disabled in config).", "Info");
                }
                return;
            }

            try
            {
                if (ConfigManager.Settings.EnableInfoLogging)
                {
                    DebugLogManager.WriteLog("[TrailerGripFixer] Resetting all grips once...", "Info");
                }

                // Iterates the stored offsets, not the trailer list, so a trailer with no stored
                // offset is left untouched; only Item2 of each value is used.
                foreach (var kvp in TrailerListDataStore.GripRelativePositions)
                {
                    int trailerId = kvp.Key;
                    Vector3 idealLocalPosition = kvp.Value.Item2;

                    if (!TrailerListDataStore.GlobalTrailerList.TryGetValue(trailerId, out var trailerData))
                    {
                        DebugLogManager.WriteLog($"[TrailerGripFixer] Missing trailer data for Trailer ID: {trailerId}.", "Warning");
                        continue;
                    }

                    GameObject trailerObject = trailerData.Item1;
                    GameObject truckGripObject = trailerData.Item3;

                    // Unity objects destroyed since they were stored compare equal to null, so
                    // such stale entries are skipped with a warning and don't throw.
                    if (trailerObject == null || truckGripObject == null)
                    {
                        DebugLogManager.WriteLog($"[TrailerGripFixer] Missing references for Trailer ID: {trailerId}.", "Warning");
                        continue;
                    }

                    Transform trailerTransform = trailerObject.transform;
                    Transform truckGripTransform = truckGripObject.transform;

                    // Converts the stored local point to world space using the trailer's current
                    // position, rotation and scale: local (0,0,2) on an unrotated, unscaled
                    // trailer at (10,0,0) gives (10,0,2). The grip also takes on the trailer's
                    // rotation.
                    Vector3 idealTruckWorldGripPosition = trailerTransform.TransformPoint(idealLocalPosition);
                    Quaternion idealTruckWorldGripRotation = trailerTransform.rotation;

                    truckGripTransform.position = idealTruckWorldGripPosition;
                    truckGripTransform.rotation = idealTruckWorldGripRotation;

                    var tJoint = trailerObject.GetComponent<ConfigurableJoint>();
                    if (tJoint != null)
                    {
                        // A joint's anchor is in the local space of the object that owns the
                        // joint, which is the trailer here, so the same local point is used
                        // without conversion.
                        tJoint.anchor = idealLocalPosition;
                    }

                    if (ConfigManager.Settings.EnableInfoLogging)
                    {
                        DebugLogManager.WriteLog($"[TrailerGripFixer] Reset grip for Trailer ID: {trailerId}.", "Info");
                    }

                    if (ConfigManager.Settings.EnableDebugLogging)
                    {
                        DebugLogManager.WriteLog($"[TrailerGripFixer] Grip reset for Trailer ID {trailerId}: Ideal Pos {idealTruckWorldGripPosition}, Anchor {tJoint?.anchor ?? Vector3.zero}", "Debug");
                    }
                }

                if (ConfigManager.Settings.EnableInfoLogging)
                {
                    DebugLogManager.WriteLog("[TrailerGripFixer] Grip reset complete.", "Info");
                }
            }
            catch (System.Exception ex)
            {
                DebugLogManager.WriteLog($"[TrailerGripFixer] ResetAllGripsOnce failed: {ex.Message}\nStack: {ex.StackTrace}", "Error");
                // Rethrown after logging, so one failure stops the remaining trailers and reaches
                // the caller, while grips already moved stay where they were put.
                throw;
            }
        }
    }
}
