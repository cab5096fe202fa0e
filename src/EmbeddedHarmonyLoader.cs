/*
 * Loads the Harmony patching library and applies patches through it using reflection only, so the
 * same code works whichever Harmony assembly ends up in use. GetHarmonyInstance first looks for a
 * "0Harmony" assembly already in the app domain that is not its own copy. If none is found, or
 * using it fails, it reads the bundled copy from the manifest resources into memory and builds the
 * instance from that. The three static fields are shared by all methods: the loaded assembly, the
 * cached instance and a flag naming its source. PatchAll expects an instance from
 * GetHarmonyInstance and reads the flag only for its log line.
 */
using System;
using System.IO;
using System.Reflection;
using System.Linq;
using UnityEngine;
using HarmonyLib;
using LongHaulOverhaul.Config;
using LongHaulOverhaul.GeneralManagers;

namespace LongHaulOverhaul
{
    public static class EmbeddedHarmonyLoader
    {
        /// <summary>
        /// In-memory copy of Harmony from the bundled resource, null until LoadEmbeddedHarmony
        /// succeeds; GetHarmonyInstance loads it on demand while it is still null.
        /// </summary>
        private static Assembly _harmonyAssembly;
        /// <summary>
        /// Typed as object because the Harmony type comes from whichever assembly is picked at run
        /// time, so it cannot be named at compile time.
        /// </summary>
        private static object _harmonyInstance;
        /// <summary>
        /// True after the embedded load and false once another assembly's Harmony has been used;
        /// PatchAll reads it only to name the source in its log.
        /// </summary>
        private static bool _usingEmbeddedHarmony;

        public static void LoadEmbeddedHarmony()
        {
            try
            {
                string resourceName = "LongHaulOverhaul.libs.0Harmony.dll";
                // The resource name follows the .NET pattern of default namespace plus folder path
                // joined by dots, so moving or renaming the bundled DLL makes this lookup return
                // null.
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        DebugLogManager.WriteLog($"Embedded resource '{resourceName}' not found.", "Error");
                        throw new Exception($"Embedded resource '{resourceName}' not found.");
                    }

                    // The whole resource goes into one buffer sized from stream.Length and is
                    // loaded from bytes, so nothing is written to disk.
                    byte[] assemblyData = new byte[stream.Length];
                    stream.Read(assemblyData, 0, assemblyData.Length);
                    _harmonyAssembly = Assembly.Load(assemblyData);
                    _usingEmbeddedHarmony = true; // Mark as using embedded Harmony
                    if (ConfigManager.Settings.EnableDebugLogging)
                    {
                        DebugLogManager.WriteLog($"Embedded Harmony DLL [{resourceName}] loaded privately. Version: {_harmonyAssembly.GetName().Version}", "Debug");
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure is logged and rethrown, so GetHarmonyInstance and OnMenuLoad both
                // receive the exception.
                DebugLogManager.WriteLog($"Failed to load embedded Harmony: {ex.Message}\nStack: {ex.StackTrace}", "Error");
                throw;
            }
        }

        /// <summary>
        /// Returns a Harmony object built through its string constructor with the given id,
        /// preferring a Harmony assembly already loaded in the app domain over the embedded copy.
        /// </summary>
        public static object GetHarmonyInstance(string id)
        {
            // Prefer existing Harmony assembly if available
            Assembly existingHarmony = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == "0Harmony" && a != _harmonyAssembly);
            // Each call that finds such an assembly builds a fresh instance and overwrites the
            // cache, so the cached-instance return further down is never reached on this path.
            if (existingHarmony != null)
            {
                if (ConfigManager.Settings.EnableDebugLogging)
                {
                    DebugLogManager.WriteLog($"Using existing Harmony assembly from another mod. Version: {existingHarmony.GetName().Version}", "Debug");
                }
                try
                {
                    Type harmonyType = existingHarmony.GetType("HarmonyLib.Harmony");
                    if (harmonyType == null)
                    {
                        DebugLogManager.WriteLog("HarmonyLib.Harmony type not found in existing assembly.", "Error");
                        throw new Exception("Harmony type not found in existing assembly.");
                    }
                    ConstructorInfo harmonyConstructor = harmonyType.GetConstructor(new Type[] { typeof(string) });
                    if (harmonyConstructor == null)
                    {
                        DebugLogManager.WriteLog("Harmony constructor not found in existing assembly.", "Error");
                        throw new Exception("Harmony constructor not found.");
                    }
                    _harmonyInstance = harmonyConstructor.Invoke(new object[] { id });
                    _usingEmbeddedHarmony = false; // Mark as using existing Harmony
                    if (ConfigManager.Settings.EnableDebugLogging)
                    {
                        DebugLogManager.WriteLog($"Harmony instance created with ID: {id} using existing Harmony.", "Debug");
                    }
                    return _harmonyInstance;
                }
                catch (Exception ex)
                {
                    DebugLogManager.WriteLog($"Failed to use existing Harmony: {ex.Message}\nStack: {ex.StackTrace}", "Error");
                    // Fall through to embedded Harmony if existing fails
                }
            }

            // Load embedded Harmony if not already loaded
            if (_harmonyAssembly == null)
            {
                if (ConfigManager.Settings.EnableDebugLogging)
                {
                    DebugLogManager.WriteLog("Loading embedded Harmony assembly for LongHaulOverhaul.", "Debug");
                }
                // A missing resource throws inside LoadEmbeddedHarmony, and that exception leaves
                // this method uncaught.
                LoadEmbeddedHarmony();
            }

            // Reached only when no other Harmony was found or using it failed; an instance made
            // earlier on either path is returned, so repeated calls share one id.
            if (_harmonyInstance != null)
            {
                if (ConfigManager.Settings.EnableDebugLogging)
                {
                    DebugLogManager.WriteLog("Returning cached Harmony instance.", "Debug");
                }
                return _harmonyInstance;
            }

            try
            {
                Type harmonyType = _harmonyAssembly.GetType("HarmonyLib.Harmony");
                if (harmonyType == null)
                {
                    DebugLogManager.WriteLog("HarmonyLib.Harmony type not found in embedded assembly.", "Error");
                    throw new Exception("HarmonyLib.Harmony type not found.");
                }

                ConstructorInfo harmonyConstructor = harmonyType.GetConstructor(new Type[] { typeof(string) });
                if (harmonyConstructor == null)
                {
                    DebugLogManager.WriteLog("Harmony constructor not found in embedded assembly.", "Error");
                    throw new Exception("Harmony constructor not found.");
                }

                _harmonyInstance = harmonyConstructor.Invoke(new object[] { id });
                if (ConfigManager.Settings.EnableDebugLogging)
                {
                    DebugLogManager.WriteLog($"Harmony instance created with ID: {id} using embedded Harmony.", "Debug");
                }

                if (_harmonyInstance == null)
                {
                    DebugLogManager.WriteLog("Failed to instantiate Harmony instance.", "Error");
                    throw new Exception("Harmony instance creation returned null.");
                }

                return _harmonyInstance;
            }
            catch (Exception ex)
            {
                DebugLogManager.WriteLog($"Error creating Harmony instance: {ex.Message}\nStack: {ex.StackTrace}", "Error");
                throw;
            }
        }

        /// <summary>
        /// Invokes the instance's PatchAll(Assembly) through reflection, so it works with a Harmony
        /// object from either assembly.
        /// </summary>
        public static void PatchAll(object harmonyInstance, Assembly assemblyToPatch)
        {
            try
            {
                MethodInfo patchAllMethod = harmonyInstance.GetType().GetMethod("PatchAll", new Type[] { typeof(Assembly) });
                if (patchAllMethod == null)
                {
                    DebugLogManager.WriteLog("PatchAll method not found on Harmony instance.", "Error");
                    throw new Exception("PatchAll method not found.");
                }

                // This scan only writes log lines. It lists types with HarmonyPatch and their
                // public methods with HarmonyPrefix, and it has no effect on what PatchAll
                // applies.
                var patchClasses = assemblyToPatch.GetTypes()
                    .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0);
                foreach (var patchClass in patchClasses)
                {
                    if (ConfigManager.Settings.EnableDebugLogging)
                    {
                        DebugLogManager.WriteLog($"Found patch class: {patchClass.FullName}", "Debug");
                    }
                    foreach (var method in patchClass.GetMethods())
                    {
                        if (method.GetCustomAttributes(typeof(HarmonyPrefix), false).Length > 0 &&
                            ConfigManager.Settings.EnableDebugLogging)
                        {
                            DebugLogManager.WriteLog($" - Prefix method: {method.Name}", "Debug");
                        }
                    }
                }

                patchAllMethod.Invoke(harmonyInstance, new object[] { assemblyToPatch });
                if (ConfigManager.Settings.EnableDebugLogging)
                {
                    string source = _usingEmbeddedHarmony ? "embedded" : "existing";
                    DebugLogManager.WriteLog($"Patches applied successfully via {source} Harmony.", "Debug");
                }
            }
            catch (TargetInvocationException ex)
            {
                // Reflection wraps Harmony's own error in TargetInvocationException, so the inner
                // exception and one level below it are logged before the wrapper is rethrown.
                Exception innerEx = ex.InnerException ?? ex;
                DebugLogManager.WriteLog($"PatchAll failed: {innerEx.Message}\nStack: {innerEx.StackTrace}", "Error");
                if (innerEx.InnerException != null)
                {
                    DebugLogManager.WriteLog($"Inner exception: {innerEx.InnerException.Message}\nStack: {innerEx.InnerException.StackTrace}", "Error");
                }
                throw;
            }
            catch (Exception ex)
            {
                DebugLogManager.WriteLog($"Error applying patches: {ex.Message}\nStack: {ex.StackTrace}", "Error");
                throw;
            }
        }
    }
}
