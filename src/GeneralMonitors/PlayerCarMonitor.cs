/*
 * Polls mainscript.M.player?.Car every PollingInterval seconds and turns changes in that value
 * into OnPlayerEnteredCar and OnPlayerExitedCar events. Initialize starts the polling loop as a
 * coroutine on mainscript.M. The last car seen is cached in currentPlayerCar, and CurrentPlayerCar
 * and CurrentPlayerCarID report that cached value between polls.
 */
using UnityEngine;
using LongHaulOverhaul.Config;
using LongHaulOverhaul.GeneralManagers;
using System.Collections;
using System;

namespace LongHaulOverhaul.GeneralMonitors
{
    public static class PlayerCarMonitor
    {
        public static event Action<carscript> OnPlayerEnteredCar;
        public static event Action OnPlayerExitedCar;

        private static carscript currentPlayerCar = null;

        public static float PollingInterval = 2f;

        public static carscript CurrentPlayerCar => currentPlayerCar;
        /// <summary>
        /// Returns -1 when no car is cached, so callers can compare IDs without a null check.
        /// </summary>
        public static int CurrentPlayerCarID => currentPlayerCar != null ? currentPlayerCar.gameObject.GetInstanceID() : -1;

        public static void Initialize()
        {
            if (ConfigManager.Settings.EnableDebugLogging)
                DebugLogManager.WriteLog("[PlayerCarMonitor] Initialized.", "Debug");

            mainscript.M.StartCoroutine(MonitorPlayerCar());
        }

        /// <summary>
        /// Reads the live value rather than the cache, so it can differ from CurrentPlayerCar for
        /// up to one polling interval.
        /// </summary>
        public static carscript GetCurrentPlayerCar()
        {
            return mainscript.M.player?.Car;
        }

        private static IEnumerator MonitorPlayerCar()
        {
            while (true)
            {
                try
                {
                    var newPlayerCar = mainscript.M.player?.Car;

                    if (ConfigManager.Settings.EnableDebugLogging)
                    {
                        DebugLogManager.WriteLog(
                            $"[PlayerCarMonitor] Polling at time {Time.time:F2}. Current: {(currentPlayerCar != null ? currentPlayerCar.gameObject.name : "null")}, New: {(newPlayerCar != null ? newPlayerCar.gameObject.name : "null")}",
                            "Debug");
                    }

                    if (newPlayerCar != currentPlayerCar)
                    {
                        // Only a change from a car to no car counts as an exit. Moving straight
                        // from one car to another between polls raises only OnPlayerEnteredCar,
                        // and an enter followed by an exit within one interval raises nothing.
                        if (currentPlayerCar != null && newPlayerCar == null)
                        {
                            if (ConfigManager.Settings.EnableDebugLogging)
                                DebugLogManager.WriteLog($"[PlayerCarMonitor] Player exited car. ID: {currentPlayerCar.gameObject.GetInstanceID()}.", "Debug");

                            if (ConfigManager.Settings.EnableDebugLogging)
                                DebugLogManager.WriteLog("[PlayerCarMonitor] Firing OnPlayerExitedCar.", "Debug");

                            OnPlayerExitedCar?.Invoke();
                        }
                        else if (newPlayerCar != null && newPlayerCar != currentPlayerCar)
                        {
                            if (ConfigManager.Settings.EnableDebugLogging)
                                DebugLogManager.WriteLog($"[PlayerCarMonitor] Player entered car. ID: {newPlayerCar.gameObject.GetInstanceID()}.", "Debug");

                            if (ConfigManager.Settings.EnableDebugLogging)
                                DebugLogManager.WriteLog("[PlayerCarMonitor] Firing OnPlayerEnteredCar.", "Debug");

                            OnPlayerEnteredCar?.Invoke(newPlayerCar);
                        }

                        // If an event handler throws, this assignment is skipped and the same
                        // event fires again on the next poll.
                        currentPlayerCar = newPlayerCar;
                    }
                }
                catch (Exception ex)
                {
                    DebugLogManager.WriteLog($"[PlayerCarMonitor] Exception: {ex.Message}\nStack: {ex.StackTrace}", "Error");
                }

                // The wait sits outside the try because C# doesn't allow yield return inside a try
                // block that has a catch clause; WaitForSeconds uses scaled time, so polling stops
                // while Time.timeScale is 0.
                yield return new WaitForSeconds(PollingInterval);
            }
        }
    }
}
