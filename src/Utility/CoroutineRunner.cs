/*
 * Runs coroutines on one hidden GameObject that survives scene loads, so callers that are not
 * MonoBehaviours, or whose own objects may be destroyed, can still start and stop them. The runner
 * is created lazily on the first start, and stopping never creates it. Both calls log a failure
 * and then rethrow it to the caller.
 */
using UnityEngine;
using System.Collections;
using LongHaulOverhaul.Config;
using LongHaulOverhaul.GeneralManagers;
using System;

namespace LongHaulOverhaul.Utility
{
    public class CoroutineRunner : MonoBehaviour
    {
        private static CoroutineRunner instance;
        /// <summary>
        /// Unity's overloaded == also treats a destroyed runner as null, so in that case a fresh
        /// runner object is built.
        /// </summary>
        private static CoroutineRunner Instance
        {
            get
            {
                if (instance == null)
                {
                    GameObject runnerObject = new GameObject("GlobalCoroutineRunner");
                    DontDestroyOnLoad(runnerObject);
                    instance = runnerObject.AddComponent<CoroutineRunner>();
                    if (ConfigManager.Settings.EnableInfoLogging)
                    {
                        DebugLogManager.WriteLog("[CoroutineRunner] Singleton instance created.", "Info");
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Returns the started coroutine, which StopGlobalCoroutine takes to stop it.
        /// </summary>
        public static Coroutine StartGlobalCoroutine(IEnumerator coroutine)
        {
            try
            {
                if (ConfigManager.Settings.EnableDebugLogging)
                {
                    DebugLogManager.WriteLog("[CoroutineRunner] Starting global coroutine.", "Debug");
                }
                // Reading Instance here is what creates the runner on first use.
                return Instance.StartCoroutine(coroutine);
            }
            catch (Exception ex)
            {
                DebugLogManager.WriteLog($"[CoroutineRunner] Failed to start global coroutine: {ex.Message}\nStack: {ex.StackTrace}", "Error");
                throw;
            }
        }

        public static void StopGlobalCoroutine(Coroutine coroutine)
        {
            try
            {
                // Reads the field, not Instance, so stopping before any start doesn't create a
                // runner only to find nothing to stop.
                if (instance == null)
                {
                    DebugLogManager.WriteLog("[CoroutineRunner] Cannot stop coroutine: Instance is null.", "Error");
                    return;
                }
                if (ConfigManager.Settings.EnableDebugLogging)
                {
                    DebugLogManager.WriteLog("[CoroutineRunner] Stopping global coroutine.", "Debug");
                }
                instance.StopCoroutine(coroutine);
            }
            catch (Exception ex)
            {
                DebugLogManager.WriteLog($"[CoroutineRunner] Failed to stop global coroutine: {ex.Message}\nStack: {ex.StackTrace}", "Error");
                throw;
            }
        }
    }
}
