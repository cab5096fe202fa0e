/*
 * Ghosts towed trailers while the player drives, and puts them back afterwards. After a delay it
 * claims an unnamed physics layer and sets that layer to ignore itself and the tow-car layers.
 * Entering a car or switching DisableTrailerCollisions on does two things in order.
 * StoreOriginalStates records layers, colours and mount activity, and DisableCollisions then moves
 * chosen colliders onto the claimed layer, hides mount objects and tints renderers. Exiting,
 * switching the setting off or calling Cleanup runs ProcessTrailer in restore mode from the same
 * dictionaries. isNoCollisionActive stops a second disable pass from overwriting the saved
 * originals.
 */
using LongHaulOverhaul.Config;
using LongHaulOverhaul.GeneralManagers;
using LongHaulOverhaul.GeneralMonitors;
using LongHaulOverhaul.Utility;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace LongHaulOverhaul.VehicleScripts
{
    /// <summary>
    /// Static state is shared by every trailer, so only one set of saved originals exists at a
    /// time. It is rebuilt on each disable pass and read on each restore pass.
    /// </summary>
    public static class TrailerCollisionManager
    {
        /// <summary>
        /// Holds the layer index claimed by FindFreeLayer. It stays -1 until DelayedLayerSetup
        /// finds an unnamed layer, and stays -1 for good if none is found.
        /// </summary>
        private static int SelfCollisionRemover = -1;
        /// <summary>
        /// Keys are only the collider objects that are whitelisted or belong to RearLicensePlate.
        /// Restore leaves any other object's layer untouched.
        /// </summary>
        private static Dictionary<GameObject, int> originalLayers = new Dictionary<GameObject, int>();
        /// <summary>
        /// Filled only for renderers whose material has a _Color property. A renderer missing from
        /// this dictionary keeps whatever colour it has on restore.
        /// </summary>
        private static Dictionary<Renderer, Color> originalColors = new Dictionary<Renderer, Color>();
        /// <summary>
        /// Maps each mountStuff to the activeSelf value of its GameObject, read before the disable
        /// pass deactivates it.
        /// </summary>
        private static Dictionary<mountStuff, bool> mountStuffOriginalStates = new Dictionary<mountStuff, bool>();
        /// <summary>
        /// Becomes true only at the end of DelayedLayerSetup, not when Initialize is called, so it
        /// marks completed setup.
        /// </summary>
        private static bool isInitialized = false;
        /// <summary>
        /// True between a disable pass and the matching restore. Every path that disables checks it
        /// first, so a second disable cannot store red colours and moved layers as the originals.
        /// </summary>
        private static bool isNoCollisionActive = false;

        /// <summary>
        /// Under C# rules this runs once, on first use of the class, for example the first
        /// Initialize call. The player-car handlers are therefore attached before layer setup has
        /// finished.
        /// </summary>
        static TrailerCollisionManager()
        {
            if (ConfigManager.Settings.EnableDebugLogging)
                DebugLogManager.WriteLog("[TrailerCollisionManager] Static constructor: Subscribing to PlayerCarMonitor events.", "Debug");

            // The handlers added here are removed in Cleanup, and Initialize adds them again.
            PlayerCarMonitor.OnPlayerEnteredCar += OnPlayerEnteredCar;
            PlayerCarMonitor.OnPlayerExitedCar += OnPlayerExitedCar;
        }

        /// <summary>
        /// Returns at once only after a setup has fully completed. Otherwise it starts the delayed
        /// setup through the global coroutine runner and returns without waiting.
        /// </summary>
        public static void Initialize()
        {
            if (isInitialized)
                return;

            if (ConfigManager.Settings.EnableDebugLogging)
                DebugLogManager.WriteLog("[TrailerCollisionManager] Initialize called.", "Debug");

            // Removed first, so the handlers the static constructor added are not doubled.
            PlayerCarMonitor.OnPlayerEnteredCar -= OnPlayerEnteredCar;
            PlayerCarMonitor.OnPlayerEnteredCar += OnPlayerEnteredCar;
            PlayerCarMonitor.OnPlayerExitedCar -= OnPlayerExitedCar;
            PlayerCarMonitor.OnPlayerExitedCar += OnPlayerExitedCar;

            // The coroutine needs the runner, because this static class has no MonoBehaviour of
            // its own to run it.
            CoroutineRunner.StartGlobalCoroutine(DelayedLayerSetup());
        }

        /// <summary>
        /// Claims and configures the ghost layer, subscribes to setting changes, and applies ghost
        /// mode at once if the player is already in a car.
        /// </summary>
        private static IEnumerator DelayedLayerSetup()
        {
            // Nothing below runs until the end of the current frame and then 50 further frames
            // have passed.
            yield return new WaitForEndOfFrame();
            for (int i = 0; i < 50; i++)
            {
                yield return null;
            }

            if (ConfigManager.Settings.EnableDebugLogging)
            {
                LogTrailerHierarchy(); // Log hierarchy after delay
            }

            // On failure the coroutine stops here. isInitialized stays false and no setting
            // subscription is made.
            SelfCollisionRemover = FindFreeLayer();

            if (SelfCollisionRemover == -1)
            {
                DebugLogManager.WriteLog("[TrailerCollisionManager] No free layer available.", "Error");
                yield break;
            }

            if (ConfigManager.Settings.EnableDebugLogging)
                DebugLogManager.WriteLog($"[TrailerCollisionManager] SelfCollisionRemover layer set to: {SelfCollisionRemover}", "Debug");

            // Ignore collisions between SelfCollisionRemover and itself
            Physics.IgnoreLayerCollision(SelfCollisionRemover, SelfCollisionRemover, true);

            // Ignore collisions with no-collide tow car layers
            foreach (int noCollideTowCarLayer in TrailerCollisionUtils.NoCollideTowCarLayers)
            {
                Physics.IgnoreLayerCollision(SelfCollisionRemover, noCollideTowCarLayer, true);
            }

            // Subscribe to config changes
            ConfigManager.SettingChanged += OnSettingChanged;

            // This flag is set before the in-car check below, so the setup counts as complete even
            // if no car is occupied.
            isInitialized = true;
            if (ConfigManager.Settings.EnableInfoLogging)
                DebugLogManager.WriteLog("[TrailerCollisionManager] Initialization complete.", "Info");

            // Check if player is already in a car
            if (PlayerCarMonitor.CurrentPlayerCar != null && ConfigManager.Settings.DisableTrailerCollisions && !isNoCollisionActive)
            {
                // The saved state must be captured before DisableCollisions changes layers,
                // colours and mount activity. Reversing the order would save ghosted values as the
                // originals.
                StoreOriginalStates();
                DisableCollisions();
                isNoCollisionActive = true;
            }
        }

        /// <summary>
        /// Debug aid only. It takes the first non-null trailer GameObject it can find and logs the
        /// whole tree from the topmost ancestor of that trailer.
        /// </summary>
        private static void LogTrailerHierarchy()
        {
            GameObject exampleTrailer = null;

            // Find the first non-null trailer GameObject in OrderedTrailerList
            foreach (var kvp in TrailerListDataStore.OrderedTrailerList)
            {
                // Item2 holds keys into GlobalTrailerList. Keys with no entry there are skipped.
                foreach (int globalKey in kvp.Value.Item2)
                {
                    if (TrailerListDataStore.GlobalTrailerList.TryGetValue(globalKey, out var trailerTuple))
                    {
                        exampleTrailer = trailerTuple.Item1; // Trailer GameObject
                        if (exampleTrailer != null)
                            break;
                    }
                }
                // The inner break ends only the key loop, so this second check is what stops the
                // outer loop.
                if (exampleTrailer != null)
                    break;
            }

            if (exampleTrailer == null)
            {
                DebugLogManager.WriteLog("[TrailerCollisionManager] No non-null trailer found for hierarchy logging.", "Error");
                return;
            }

            // Find root of hierarchy
            Transform root = exampleTrailer.transform;
            // The climb ends at the object with no parent, which can be above the trailer itself.
            while (root.parent != null)
                root = root.parent;

            // Log hierarchy from root
            if (ConfigManager.Settings.EnableDebugLogging)
                DebugLogManager.WriteLog($"[TrailerCollisionManager] Logging hierarchy for trailer: {exampleTrailer.name} (Path: {GetFullPath(exampleTrailer)})", "Debug");

            if (ConfigManager.Settings.EnableDebugLogging)
                LogHierarchyRecursive(root.gameObject, 0);
        }

        /// <summary>
        /// Logs depth-first, indenting each level by four spaces. For example, a grandchild at
        /// indentLevel 2 gets 8 spaces before its name.
        /// </summary>
        private static void LogHierarchyRecursive(GameObject obj, int indentLevel)
        {
            if (obj == null)
                return;

            // Create indentation
            string indent = new string(' ', indentLevel * 4);

            // Build log message with name and components
            string logMessage = obj.name;
            var collider = obj.GetComponent<Collider>();
            var renderer = obj.GetComponent<Renderer>();
            var mountStuff = obj.GetComponent<mountStuff>();
            // The whitelist mark uses the same relative path that ProcessTrailer matches against,
            // so it shows which colliders would be moved.
            string relativePath = GetRelativePath(GetFullPath(obj));
            bool isWhitelisted = ItemOnTrailerOptimizerWhitelist.WhitelistedPaths.Contains(relativePath);

            if (collider != null)
                logMessage += $" (Collider: {collider.GetType().Name})";
            if (renderer != null)
                logMessage += $" (Renderer: {renderer.GetType().Name})";
            if (mountStuff != null)
                logMessage += $" (mountStuff: {mountStuff.sType})";
            if (isWhitelisted)
                logMessage += $" (Whitelisted)";

            if (ConfigManager.Settings.EnableDebugLogging)
                DebugLogManager.WriteLog(indent + logMessage, "Debug");

            // Recursively log child GameObjects
            foreach (Transform child in obj.transform)
            {
                // Each child is logged before its own children, so the output reads top-down like
                // the scene tree.
                LogHierarchyRecursive(child.gameObject, indentLevel + 1);
            }
        }

        /// <summary>
        /// Reacts only to DisableTrailerCollisions. Switching it on ghosts trailers only while a
        /// player car is set and ghosting is not already active. Switching it off restores only if
        /// ghosting is active.
        /// </summary>
        private static void OnSettingChanged(string fieldName, object newValue)
        {
            if (fieldName == nameof(ConfigManager.Settings.DisableTrailerCollisions))
            {
                if (ConfigManager.Settings.EnableDebugLogging)
                    DebugLogManager.WriteLog($"[TrailerCollisionManager] Config changed: {fieldName} = {newValue}", "Debug");

                // newValue must be a boxed bool, otherwise this cast throws InvalidCastException.
                bool newState = (bool)newValue;
                // Turning the setting on while on foot does nothing here. Ghosting then starts on
                // the next OnPlayerEnteredCar.
                if (newState && PlayerCarMonitor.CurrentPlayerCar != null && !isNoCollisionActive)
                {
                    // Player is in a car, and config is turned on
                    StoreOriginalStates();
                    DisableCollisions();
                    isNoCollisionActive = true;
                }
                else if (!newState && isNoCollisionActive)
                {
                    // Config turned off while no-collision is active
                    RestoreCollisions();
                    isNoCollisionActive = false;
                }
            }
        }

        /// <summary>
        /// A null material or one without _Color returns false, so colour reads and writes are
        /// skipped for that renderer.
        /// </summary>
        private static bool HasColorProperty(Material material)
        {
            return material != null && material.HasProperty("_Color");
        }

        /// <summary>
        /// Rebuilds all three dictionaries from the trailers currently listed. Any trailer added
        /// later gets no saved state until the next call.
        /// </summary>
        private static void StoreOriginalStates()
        {
            // Clearing first means saved state from an earlier car session never mixes with the
            // current one.
            originalLayers.Clear();
            originalColors.Clear();
            mountStuffOriginalStates.Clear();

            if (ConfigManager.Settings.EnableDebugLogging)
                DebugLogManager.WriteLog("[TrailerCollisionManager] StoreOriginalStates started.", "Debug");

            foreach (var kvp in TrailerListDataStore.OrderedTrailerList)
            {
                foreach (var globalKey in kvp.Value.Item2)
                {
                    if (TrailerListDataStore.GlobalTrailerList.TryGetValue(globalKey, out var trailerTuple))
                    {
                        GameObject trailer = trailerTuple.Item1;
                        if (trailer != null)
                        {
                            // Store mountStuff states unconditionally
                            mountStuff[] mountStuffs = trailer.GetComponentsInChildren<mountStuff>(true);
                            // Mount states are recorded for every mountStuff under the trailer,
                            // including inactive ones, since inactive children are requested too.
                            foreach (var mountStuff in mountStuffs)
                            {
                                if (mountStuff != null)
                                {
                                    // A mountStuff reached through more than one trailer key is
                                    // simply overwritten with the same value.
                                    mountStuffOriginalStates[mountStuff] = mountStuff.gameObject.activeSelf;
                                    if (ConfigManager.Settings.EnableDebugLogging)
                                        DebugLogManager.WriteLog($"[TrailerCollisionManager] Stored mountStuff state - Object: {mountStuff.gameObject.name}, Active: {mountStuff.gameObject.activeSelf}", "Debug");
                                }
                            }

                            // Store layers if whitelisted or child of RearLicensePlate
                            Collider[] colliders = trailer.GetComponentsInChildren<Collider>(true);
                            Renderer[] renderers = trailer.GetComponentsInChildren<Renderer>(true);

                            foreach (var collider in colliders)
                            {
                                if (collider == null)
                                    continue;

                                GameObject obj = collider.gameObject;
                                string fullPath = GetFullPath(obj);
                                string relativePath = GetRelativePath(fullPath);

                                // Check if whitelisted or child of RearLicensePlate
                                bool isWhitelisted = ItemOnTrailerOptimizerWhitelist.WhitelistedPaths.Contains(relativePath);
                                // An object counts if it is named RearLicensePlate itself or sits
                                // below the trailer's first RearLicensePlate.
                                bool isRearLicensePlateChild = obj.name == "RearLicensePlate" || IsChildOfRearLicensePlate(obj, trailer);

                                if (isWhitelisted || isRearLicensePlateChild)
                                {
                                    // The first value seen wins. An object found twice keeps its
                                    // first recorded layer, which must be its untouched one.
                                    if (!originalLayers.ContainsKey(obj))
                                    {
                                        originalLayers[obj] = obj.layer;
                                        if (ConfigManager.Settings.EnableDebugLogging)
                                            DebugLogManager.WriteLog($"[TrailerCollisionManager] Stored layer - Path: {fullPath}, Name: {obj.name}, Layer: {obj.layer}", "Debug");
                                    }
                                }
                            }

                            foreach (var renderer in renderers)
                            {
                                // The material accessor is read again for each renderer, and only
                                // renderers passing the _Color check are recorded.
                                if (HasColorProperty(renderer.material))
                                {
                                    originalColors[renderer] = renderer.material.color;
                                    if (ConfigManager.Settings.EnableDebugLogging)
                                        DebugLogManager.WriteLog($"[TrailerCollisionManager] Stored color for renderer: {renderer.name}, Color: {renderer.material.color}", "Debug");
                                }
                            }
                        }
                    }
                }
            }

            if (ConfigManager.Settings.EnableDebugLogging)
                DebugLogManager.WriteLog($"[TrailerCollisionManager] Stored {originalLayers.Count} layers, {originalColors.Count} renderer colors, and {mountStuffOriginalStates.Count} mountStuff states.", "Debug");
        }

        /// <summary>
        /// Looks up the first RearLicensePlate under the trailer again on every call. It then walks
        /// obj's parents, stopping at the trailer, and returns true only if it meets that
        /// transform.
        /// </summary>
        private static bool IsChildOfRearLicensePlate(GameObject obj, GameObject trailer)
        {
            Transform rearLicensePlate = FindInHierarchy(trailer.transform, "RearLicensePlate");
            if (rearLicensePlate == null)
                return false;

            Transform current = obj.transform;
            // The walk stops at the trailer root, so a RearLicensePlate above the trailer is never
            // matched.
            while (current != null && current != trailer.transform)
            {
                if (current == rearLicensePlate)
                    return true;
                current = current.parent;
            }
            return false;
        }

        /// <summary>
        /// Depth-first search that checks the root before its children and returns the first match
        /// in that order. It returns null if no name matches.
        /// </summary>
        private static Transform FindInHierarchy(Transform root, string name)
        {
            if (root.name == name)
                return root;

            foreach (Transform child in root)
            {
                Transform found = FindInHierarchy(child, name);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// Applies ghost mode when disableCollisions is true and reverses it otherwise, in this
        /// order: mount objects, whitelisted colliders, RearLicensePlate colliders, then renderer
        /// colours. Restore reads only the dictionaries filled by StoreOriginalStates.
        /// </summary>
        private static void ProcessTrailer(GameObject trailer, bool disableCollisions)
        {
            Collider[] colliders = trailer.GetComponentsInChildren<Collider>(true);
            Renderer[] renderers = trailer.GetComponentsInChildren<Renderer>(true);
            mountStuff[] mountStuffs = trailer.GetComponentsInChildren<mountStuff>(true);

            if (ConfigManager.Settings.EnableDebugLogging)
                DebugLogManager.WriteLog($"[TrailerCollisionManager] ProcessTrailer - Trailer: {trailer.name}, DisableCollisions: {disableCollisions}, ColliderCount: {colliders.Length}, RendererCount: {renderers.Length}, MountStuffCount: {mountStuffs.Length}", "Debug");

            // Handle mountStuff components
            foreach (var mountStuff in mountStuffs)
            {
                if (mountStuff == null)
                    continue;

                if (disableCollisions)
                {
                    // The whole GameObject holding mountStuff is deactivated, not just the
                    // component, so its children are switched off as well.
                    mountStuff.gameObject.SetActive(false);
                    if (ConfigManager.Settings.EnableDebugLogging)
                        DebugLogManager.WriteLog($"[TrailerCollisionManager] Disabled mountStuff component on: {mountStuff.gameObject.name}", "Debug");
                }
                else
                {
                    // The restore puts back the activeSelf value recorded before ghosting.
                    if (mountStuffOriginalStates.TryGetValue(mountStuff, out bool originalState))
                    {
                        mountStuff.gameObject.SetActive(originalState);
                        if (ConfigManager.Settings.EnableDebugLogging)
                            DebugLogManager.WriteLog($"[TrailerCollisionManager] Restored mountStuff component on: {mountStuff.gameObject.name}, Active: {originalState}", "Debug");
                    }
                    else
                    {
                        // With no record, for example for a trailer added after the last
                        // StoreOriginalStates, the mount object is switched on.
                        mountStuff.gameObject.SetActive(true); // Default to active if state unknown
                        if (ConfigManager.Settings.EnableWarningLogging)
                            DebugLogManager.WriteLog($"[TrailerCollisionManager] No original state for mountStuff component on: {mountStuff.gameObject.name}, defaulting to active", "Warning");
                    }
                }
            }

            // Handle whitelisted objects
            foreach (var collider in colliders)
            {
                if (collider == null)
                    continue;

                GameObject obj = collider.gameObject;
                string fullPath = GetFullPath(obj);
                string relativePath = GetRelativePath(fullPath); // Strip root object

                // Only exact matches of the path below the top ancestor are moved. For example, an
                // object at Root/Bed/Crate matches only the whitelist entry Bed/Crate.
                if (ItemOnTrailerOptimizerWhitelist.WhitelistedPaths.Contains(relativePath))
                {
                    if (disableCollisions)
                    {
                        // The claimed layer ignores itself and the tow-car layers, so whitelisted
                        // items stop hitting each other and the towing vehicle.
                        obj.layer = SelfCollisionRemover;
                        if (ConfigManager.Settings.EnableDebugLogging)
                            DebugLogManager.WriteLog($"[TrailerCollisionManager] Moved - Path: {fullPath}, Name: {obj.name}, NewLayer: {SelfCollisionRemover}", "Debug");
                    }
                    else
                    {
                        if (originalLayers.TryGetValue(obj, out int originalLayer))
                        {
                            obj.layer = originalLayer;
                            if (ConfigManager.Settings.EnableDebugLogging)
                                DebugLogManager.WriteLog($"[TrailerCollisionManager] Restored - Path: {fullPath}, Name: {obj.name}, OriginalLayer: {originalLayer}", "Debug");
                        }
                        else if (ConfigManager.Settings.EnableWarningLogging)
                        {
                            DebugLogManager.WriteLog($"[TrailerCollisionManager] No original layer for whitelisted - Path: {fullPath}, Name: {obj.name}, Left at: {obj.layer}", "Warning");
                        }
                    }
                }
            }

            // Special case: RearLicensePlate and children
            Transform rearLicensePlate = FindInHierarchy(trailer.transform, "RearLicensePlate");
            // RearLicensePlate colliders are moved whether or not they are whitelisted. A missing
            // plate only logs a warning.
            if (rearLicensePlate != null)
            {
                // Handle RearLicensePlate's collider (if any)
                Collider parentCollider = rearLicensePlate.GetComponent<Collider>();
                if (parentCollider != null)
                {
                    GameObject parentObj = parentCollider.gameObject;
                    string fullPath = GetFullPath(parentObj);

                    if (disableCollisions)
                    {
                        parentObj.layer = SelfCollisionRemover;
                        if (ConfigManager.Settings.EnableDebugLogging)
                            DebugLogManager.WriteLog($"[TrailerCollisionManager] Moved RearLicensePlate - Path: {fullPath}, NewLayer: {SelfCollisionRemover}", "Debug");
                    }
                    else
                    {
                        if (originalLayers.TryGetValue(parentObj, out int originalLayer))
                        {
                            parentObj.layer = originalLayer;
                            if (ConfigManager.Settings.EnableDebugLogging)
                                DebugLogManager.WriteLog($"[TrailerCollisionManager] Restored RearLicensePlate - Path: {fullPath}, OriginalLayer: {originalLayer}", "Debug");
                        }
                    }
                }

                // Handle RearLicensePlate's children's colliders
                Collider[] plateChildren = rearLicensePlate.GetComponentsInChildren<Collider>(true);
                // GetComponentsInChildren also returns the plate's own collider, so that collider
                // is handled again here with the same result.
                foreach (var childCollider in plateChildren)
                {
                    if (childCollider == null)
                        continue;

                    GameObject childObj = childCollider.gameObject;
                    string fullPath = GetFullPath(childObj);

                    if (disableCollisions)
                    {
                        childObj.layer = SelfCollisionRemover;
                        if (ConfigManager.Settings.EnableDebugLogging)
                            DebugLogManager.WriteLog($"[TrailerCollisionManager] Moved RearLicensePlate Child - Path: {fullPath}, Name: {childObj.name}, NewLayer: {SelfCollisionRemover}", "Debug");
                    }
                    else
                    {
                        if (originalLayers.TryGetValue(childObj, out int originalLayer))
                        {
                            childObj.layer = originalLayer;
                            if (ConfigManager.Settings.EnableDebugLogging)
                                DebugLogManager.WriteLog($"[TrailerCollisionManager] Restored RearLicensePlate Child - Path: {fullPath}, Name: {childObj.name}, OriginalLayer: {originalLayer}", "Debug");
                        }
                    }
                }
            }
            else if (ConfigManager.Settings.EnableWarningLogging)
            {
                DebugLogManager.WriteLog($"[TrailerCollisionManager] RearLicensePlate not found in trailer: {trailer.name}", "Warning");
            }

            // Handle renderers
            foreach (var renderer in renderers)
            {
                // Renderers without _Color are only logged, in both modes, and keep their colour.
                if (HasColorProperty(renderer.material))
                {
                    if (disableCollisions)
                    {
                        // Every coloured renderer under the trailer is tinted, not just the moved
                        // ones, so the whole trailer shows as ghosted.
                        renderer.material.color = new Color(1f, 0.6f, 0.6f); // Soft red ghost mode
                        if (ConfigManager.Settings.EnableDebugLogging)
                            DebugLogManager.WriteLog($"[TrailerCollisionManager] Set renderer {renderer.name} to soft red (1, 0.6, 0.6) for ghost mode.", "Debug");
                    }
                    else
                    {
                        // Renderers with no saved colour stay tinted after a restore.
                        if (originalColors.TryGetValue(renderer, out Color originalColor))
                        {
                            renderer.material.color = originalColor;
                            if (ConfigManager.Settings.EnableDebugLogging)
                                DebugLogManager.WriteLog($"[TrailerCollisionManager] Restored renderer {renderer.name} to original color: {originalColor}", "Debug");
                        }
                    }
                }
                else if (ConfigManager.Settings.EnableWarningLogging)
                {
                    DebugLogManager.WriteLog($"[TrailerCollisionManager] Renderer {renderer.name} has no material or no _Color property, skipping color change.", "Warning");
                }
            }
        }

        /// <summary>
        /// Ghosts trailers on entry only when the setting is on, the layer setup has completed and
        /// ghosting is not already active. The car argument is used only for the log line.
        /// </summary>
        private static void OnPlayerEnteredCar(carscript car)
        {
            if (ConfigManager.Settings.EnableDebugLogging)
                DebugLogManager.WriteLog($"[TrailerCollisionManager] OnPlayerEnteredCar - Car: {(car != null ? car.gameObject.name : "null")}", "Debug");

            // Without the isNoCollisionActive guard, entering again would save the tinted colours
            // and moved layers as the originals. Before setup there is no layer to move them to;
            // DelayedLayerSetup ghosts for a player already in a car.
            if (ConfigManager.Settings.DisableTrailerCollisions && isInitialized && !isNoCollisionActive)
            {
                StoreOriginalStates();
                DisableCollisions();
                isNoCollisionActive = true;
            }
        }

        /// <summary>
        /// Restores only when ghosting is active, so exiting on foot or with the setting off leaves
        /// the scene as it is.
        /// </summary>
        private static void OnPlayerExitedCar()
        {
            if (ConfigManager.Settings.EnableDebugLogging)
                DebugLogManager.WriteLog("[TrailerCollisionManager] OnPlayerExitedCar", "Debug");

            // The flag is cleared after restoring, so the next entry or setting change can store
            // fresh originals.
            if (isNoCollisionActive)
            {
                RestoreCollisions();
                isNoCollisionActive = false;
            }
        }

        /// <summary>
        /// Walks every trailer key in OrderedTrailerList, resolves it through GlobalTrailerList,
        /// and ghosts each non-null trailer GameObject.
        /// </summary>
        private static void DisableCollisions()
        {
            if (ConfigManager.Settings.EnableDebugLogging)
                DebugLogManager.WriteLog("[TrailerCollisionManager] DisableCollisions started", "Debug");

            foreach (var kvp in TrailerListDataStore.OrderedTrailerList)
            {
                foreach (var globalKey in kvp.Value.Item2)
                {
                    if (TrailerListDataStore.GlobalTrailerList.TryGetValue(globalKey, out var trailerTuple))
                    {
                        GameObject trailer = trailerTuple.Item1;
                        if (trailer != null)
                        {
                            ProcessTrailer(trailer, true);
                        }
                    }
                }
            }

            if (ConfigManager.Settings.EnableDebugLogging)
                DebugLogManager.WriteLog("[TrailerCollisionManager] DisableCollisions finished", "Debug");
        }

        /// <summary>
        /// Uses the same walk as DisableCollisions but in restore mode. Trailers missing from the
        /// lists at this point are not restored.
        /// </summary>
        private static void RestoreCollisions()
        {
            if (ConfigManager.Settings.EnableDebugLogging)
                DebugLogManager.WriteLog("[TrailerCollisionManager] RestoreCollisions started", "Debug");

            foreach (var kvp in TrailerListDataStore.OrderedTrailerList)
            {
                foreach (var globalKey in kvp.Value.Item2)
                {
                    if (TrailerListDataStore.GlobalTrailerList.TryGetValue(globalKey, out var trailerTuple))
                    {
                        GameObject trailer = trailerTuple.Item1;
                        if (trailer != null)
                        {
                            ProcessTrailer(trailer, false);
                        }
                    }
                }
            }

            if (ConfigManager.Settings.EnableDebugLogging)
                DebugLogManager.WriteLog("[TrailerCollisionManager] RestoreCollisions finished", "Debug");
        }

        /// <summary>
        /// Returns the first layer from 8 to 31 that has no name, or -1 if every one is named. For
        /// example, with layers 8 to 10 named and 11 unnamed, the result is 11.
        /// </summary>
        private static int FindFreeLayer()
        {
            // Unity has 32 layers, and indices below 8 are its built-in ones, so the search starts
            // at 8.
            for (int i = 8; i <= 31; i++)
            {
                // An unnamed layer is treated as unused. Nothing here checks whether objects
                // already sit on it.
                if (string.IsNullOrEmpty(LayerMask.LayerToName(i)))
                {
                    if (ConfigManager.Settings.EnableDebugLogging)
                        DebugLogManager.WriteLog($"[TrailerCollisionManager] Found free layer: {i}", "Debug");
                    return i;
                }
            }

            DebugLogManager.WriteLog("[TrailerCollisionManager] No free layers found!", "Error");
            return -1;
        }

        // Helper method to build GameObject path
        private static string GetFullPath(GameObject obj)
        {
            // Builds the path by prepending each parent's name. For example, a Crate under Bed
            // under Root gives Root/Bed/Crate.
            string path = obj.name;
            Transform parent = obj.transform.parent;
            while (parent != null)
            {
                path = parent.name + "/" + path;
                parent = parent.parent;
            }
            return path;
        }

        // Helper method to strip root object (e.g., "ItemContainer(35767)/")
        private static string GetRelativePath(string fullPath)
        {
            // Only the first segment is removed. Root/Bed/Crate becomes Bed/Crate, and a path with
            // no slash is returned unchanged.
            int firstSlash = fullPath.IndexOf('/');
            if (firstSlash != -1)
            {
                return fullPath.Substring(firstSlash + 1);
            }
            return fullPath; // No root object, return as-is
        }

        /// <summary>
        /// Detaches all event handlers, restores trailers if ghosting is active, and then clears all
        /// saved state and both flags so Initialize can run its setup again.
        /// </summary>
        public static void Cleanup()
        {
            if (ConfigManager.Settings.EnableDebugLogging)
                DebugLogManager.WriteLog("[TrailerCollisionManager] Cleanup started", "Debug");

            // Unsubscribe from events
            ConfigManager.SettingChanged -= OnSettingChanged;
            PlayerCarMonitor.OnPlayerEnteredCar -= OnPlayerEnteredCar;
            PlayerCarMonitor.OnPlayerExitedCar -= OnPlayerExitedCar;

            // Restore original states if trailers are ghosted
            if (isNoCollisionActive)
            {
                // Restoring before the dictionaries are cleared below is required, since the
                // restore pass reads them.
                RestoreCollisions();
            }

            // Clear dictionaries
            originalLayers.Clear();
            originalColors.Clear();
            mountStuffOriginalStates.Clear();
            // Resetting isInitialized lets a later Initialize call start a new delayed setup.
            isInitialized = false;
            isNoCollisionActive = false;

            if (ConfigManager.Settings.EnableDebugLogging)
                DebugLogManager.WriteLog("[TrailerCollisionManager] Cleanup complete.", "Debug");
        }
    }
}
