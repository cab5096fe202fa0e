/*
 * Holds the shared trailer state as five static dictionaries, all keyed by Unity instance IDs,
 * which the list services clear and refill in turn and other code reads. The property setters are
 * private, so each dictionary object stays the same for the life of the program and only its
 * contents change; a reference taken from a getter keeps showing current data. ClearAllData
 * empties all five at once and logs the result.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using LongHaulOverhaul.GeneralManagers;
using LongHaulOverhaul.Config;

namespace LongHaulOverhaul.Utility
{
    /// <summary>
    /// A static class, so there is exactly one copy of each dictionary, shared by every service and
    /// caller with no instance to create or pass around.
    /// </summary>
    public static class TrailerListDataStore
    {
        /// <summary>
        /// Gets the global dictionary of trailers.
        /// Key: Trailer GameObject's instance ID.
        /// Value: Tuple containing Trailer GameObject, Grip GameObject's instance ID (nullable), and Grip GameObject (nullable).
        /// </summary>
        public static Dictionary<int, Tuple<GameObject, int?, GameObject>> GlobalTrailerList { get; private set; } = new Dictionary<int, Tuple<GameObject, int?, GameObject>>();

        /// <summary>
        /// Gets the connection data between trailers and towing vehicles.
        /// Key: Trailer GameObject's instance ID.
        /// Value: Towing Vehicle GameObject's instance ID (nullable).
        /// </summary>
        public static Dictionary<int, int?> ConnectionData { get; private set; } = new Dictionary<int, int?>();

        /// <summary>
        /// Gets the relative position of grips for each trailer.
        /// Key: Trailer GameObject's instance ID.
        /// Value: Tuple containing Grip GameObject's instance ID and its relative position.
        /// </summary>
        public static Dictionary<int, (int gripId, Vector3 relativePosition)> GripRelativePositions { get; private set; } = new Dictionary<int, (int gripId, Vector3 relativePosition)>();

        /// <summary>
        /// Gets the ordered list of trailers connected to each towing vehicle.
        /// Key: Towing Vehicle GameObject's instance ID.
        /// Value: Tuple containing the carscript component and an ordered list of trailer GameObject's instance IDs.
        /// </summary>
        public static Dictionary<int, Tuple<carscript, List<int>>> OrderedTrailerList { get; private set; } = new Dictionary<int, Tuple<carscript, List<int>>>();

        /// <summary>
        /// Gets the distribution factors for brake forces applied to each trailer.
        /// Key: Trailer GameObject's instance ID.
        /// Value: Brake factor ranging from 0 (closest to grip) to 1 (furthest from grip).
        /// </summary>
        public static Dictionary<int, float> BrakeForceDistribution { get; private set; } = new Dictionary<int, float>();

        /// <summary>
        /// Clears all data in the TrailerListDataStore dictionaries.
        /// </summary>
        public static void ClearAllData()
        {
            // Each dictionary is emptied in place rather than replaced, so references obtained
            // earlier from the getters stay valid and simply see empty collections.
            GlobalTrailerList.Clear();
            ConnectionData.Clear();
            GripRelativePositions.Clear();
            OrderedTrailerList.Clear();
            BrakeForceDistribution.Clear();

            if (ConfigManager.Settings.EnableInfoLogging)
            {
                DebugLogManager.WriteLog("[TrailerListDataStore] All data cleared.", "Info");
            }

            if (ConfigManager.Settings.EnableDebugLogging)
            {
                // Runs after the Clear calls, so every count it prints is 0; it confirms the clear
                // rather than reporting how many entries were removed.
                DebugLogManager.WriteLog($"[TrailerListDataStore] Cleared: GlobalTrailerList ({GlobalTrailerList.Count}), ConnectionData ({ConnectionData.Count}), " +
                    $"GripRelativePositions ({GripRelativePositions.Count}), OrderedTrailerList ({OrderedTrailerList.Count}), " +
                    $"BrakeForceDistribution ({BrakeForceDistribution.Count})", "Debug");
            }
        }
    }
}
