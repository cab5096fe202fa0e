/*
 * Draws a toggleable diagnostics overlay with Unity's immediate-mode GUI from one persistent
 * component. Initialize creates the object once and copies each display flag from
 * ConfigManager.Settings, and later SettingChanged events update those flags in place. Update runs
 * the once-per-second trackers, which copy game state into cached fields, and also adds to the
 * frame-time history. OnGUI then calls RenderHUDContent, which draws one boxed panel per enabled
 * flag, using those caches or reading AutoShiftDiagnosticsData and AutoShiftPatch directly. Update
 * also turns AutoShiftMonitoringPatch.IsMonitoringEnabled on or off to match the overlay's
 * visibility.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LongHaulOverhaul.Config;
using LongHaulOverhaul.Patches;
using LongHaulOverhaul.Utility;
using LongHaulOverhaul.VehicleScripts;
using UnityEngine;

namespace LongHaulOverhaul.GeneralManagers
{
    /// <summary>
    /// Lives on its own GameObject, and the static instance field keeps it to one shared overlay.
    /// Every panel reads fields written either by the Update-side trackers or by the auto-shift
    /// patches.
    /// </summary>
    public class HUDManager : MonoBehaviour
    {
        /// <summary>
        /// Set only by Initialize; once it is non-null, a second object is never created, so
        /// repeated Initialize calls do nothing.
        /// </summary>
        private static HUDManager instance;
        /// <summary>
        /// Master switch. When false, Update turns monitoring off and returns, and OnGUI draws
        /// nothing, but the per-panel flags keep their values for when the HUD is shown again.
        /// </summary>
        private bool isVisible;
        private bool showFPSDiagnostics;
        private bool showTractionControlDiagnostics;
        private bool showSwayReductionDiagnostics;
        private bool showBrakingDiagnostics;
        private bool showHeldItemDiagnostics;
        private bool showAutoShiftEngineData;
        private bool showAutoShiftGearData;
        private bool showAutoShiftInputData;
        private bool showAutoShiftStateData;
        private bool showMaxWheelTorqueDiagnostics;
        private bool showRPMTargetDiagnostics;
        private bool showTorqueCurveGraph;
        /// <summary>
        /// Exponentially smoothed frame time in seconds, fed by Update and inverted by RenderFPS
        /// for the smoothed FPS figure; it starts at zero.
        /// </summary>
        private float smoothedDeltaTime;
        private Texture2D backgroundTexture;
        private TractionControl tractionControl;
        private SwayReduction swayReduction;
        /// <summary>
        /// Each of the four timestamps throttles its own sampler, so traction, sway, braking and
        /// held-item data can refresh on different frames, each at most once per UpdateInterval.
        /// </summary>
        private float lastUpdateTimestamp;
        private float lastTractionUpdateTimestamp;
        private float lastSwayUpdateTimestamp;
        private float lastBrakingUpdateTimestamp;
        /// <summary>
        /// Seconds of unscaled time between samples. The comparisons use strict greater-than, so a
        /// sample is taken on the first frame more than one second after the previous one.
        /// </summary>
        private const float UpdateInterval = 1.0f;
        private const float DiagnosticsUpdateInterval = 1.0f;
        /// <summary>
        /// Holds one instantaneous FPS reading per visible frame. Entries are appended and never
        /// removed here, so Max, Min, Average and the sorted 1% figure cover every visible frame so
        /// far.
        /// </summary>
        private List<float> fpsValues = new List<float>();
        /// <summary>
        /// Snapshots refreshed by UpdateHeldObjectInfo. The render pass only reads them, so OnGUI
        /// never has to search the scene.
        /// </summary>
        private GameObject cachedHeldObject;
        private List<GameObject> cachedNearbyTrailers = new List<GameObject>();
        private GameObject cachedMatchedGrip;
        /// <summary>
        /// Traction snapshot written by TrackTractionControl. It is zeroed whenever no car or no
        /// TractionControl component is found.
        /// </summary>
        private float cachedSlipLoudness;
        private float cachedMaxForwardTraction;
        private float cachedMinForwardTraction;
        private float cachedCurrentTraction;
        private float cachedTractionLerpSpeed;
        /// <summary>
        /// Non-null means the braking flags below come from a car found on the last sample.
        /// RenderBrakingDiagnostics uses it as its availability test.
        /// </summary>
        private carscript cachedCarScript;
        private bool cachedIsBrakingUsingProperty;
        private bool cachedIsBrakingUsingWheelTorque;
        private bool cachedIsBrakingUsingEngineOutput;
        private bool cachedIsBrakingUsingLights;
        private bool cachedIsBrakingUsingInput;
        /// <summary>
        /// Counts RenderFPS calls in a row that had no data or threw. Both paths share it, and only
        /// a successful render resets it, so from the tenth failure onward every further failure
        /// writes a log line.
        /// </summary>
        private int consecutiveErrors;
        private const int ErrorThreshold = 10;

        /// <summary>
        /// Per-gear colors indexed by gear number minus one, shared by the text list and the graph
        /// markers so a gear has the same color in both. Gears above 12 reuse the last entry; for
        /// example, gear 14 maps to min(13, 11) = 11, Lime Green.
        /// </summary>
        private static readonly Color[] GearColors = new Color[]
        {
            new Color(1f, 0f, 0f),      // 1: Red
            new Color(0f, 1f, 1f),      // 2: Cyan
            new Color(0f, 1f, 0f),      // 3: Green
            new Color(1f, 0f, 1f),      // 4: Magenta
            new Color(1f, 1f, 0f),      // 5: Yellow
            new Color(0.4f, 0.7f, 1f),  // 6: Sky Blue
            new Color(1f, 0.5f, 0f),    // 7: Orange
            new Color(1f, 0.25f, 0.25f),// 8: Salmon
            new Color(0.5f, 1f, 0f),    // 9: Chartreuse
            new Color(0.75f, 0f, 1f),   // 10: Purple
            new Color(1f, 0.75f, 0f),   // 11: Gold
            new Color(0.25f, 1f, 0.25f) // 12: Lime Green
        };

        /// <summary>
        /// Builds the overlay. DontDestroyOnLoad keeps the object alive across scene loads, so the
        /// flags, caches and event subscription last for the whole session.
        /// </summary>
        public static void Initialize()
        {
            if (instance == null)
            {
                GameObject HUDManagerObj = new GameObject("HUDManager");
                UnityEngine.Object.DontDestroyOnLoad(HUDManagerObj);
                instance = HUDManagerObj.AddComponent<HUDManager>();

                // The flags are copied here and copied again in Start. The torque graph flag
                // follows ShowMaxWheelTorqueDiagnostics, not a setting of its own.
                instance.isVisible = ConfigManager.Settings.EnableHUD;
                instance.showFPSDiagnostics = ConfigManager.Settings.ShowFPSDiagnostics;
                instance.showTractionControlDiagnostics = ConfigManager.Settings.ShowTractionControlDiagnostics;
                instance.showSwayReductionDiagnostics = ConfigManager.Settings.ShowSwayReductionDiagnostics;
                instance.showBrakingDiagnostics = ConfigManager.Settings.ShowBrakingDiagnostics;
                instance.showHeldItemDiagnostics = ConfigManager.Settings.ShowHeldItemDiagnostics;
                instance.showAutoShiftEngineData = ConfigManager.Settings.ShowAutoShiftEngineData;
                instance.showAutoShiftGearData = ConfigManager.Settings.ShowAutoShiftGearData;
                instance.showAutoShiftInputData = ConfigManager.Settings.ShowAutoShiftInputData;
                instance.showAutoShiftStateData = ConfigManager.Settings.ShowAutoShiftStateData;
                instance.showMaxWheelTorqueDiagnostics = ConfigManager.Settings.ShowMaxWheelTorqueDiagnostics;
                instance.showRPMTargetDiagnostics = ConfigManager.Settings.ShowRPMTargetDiagnostics;
                instance.showTorqueCurveGraph = ConfigManager.Settings.ShowMaxWheelTorqueDiagnostics;

                // Subscribes the instance handler once. Scene changes do not destroy the object,
                // so the handler stays registered, and this class never unsubscribes it.
                ConfigManager.SettingChanged += instance.OnSettingChanged;
                if (ConfigManager.Settings.EnableInfoLogging)
                {
                    DebugLogManager.WriteLog("[HUDManager] Initialized.", "Info");
                }
            }
        }

        /// <summary>
        /// Unity calls Start once before the component's first Update, after Initialize has
        /// returned. It re-reads every flag, which replaces any value an event set in between, and
        /// it creates the background texture used by the panels and graphs.
        /// </summary>
        private void Start()
        {
            isVisible = ConfigManager.Settings.EnableHUD;
            showFPSDiagnostics = ConfigManager.Settings.ShowFPSDiagnostics;
            showTractionControlDiagnostics = ConfigManager.Settings.ShowTractionControlDiagnostics;
            showSwayReductionDiagnostics = ConfigManager.Settings.ShowSwayReductionDiagnostics;
            showBrakingDiagnostics = ConfigManager.Settings.ShowBrakingDiagnostics;
            showHeldItemDiagnostics = ConfigManager.Settings.ShowHeldItemDiagnostics;
            showAutoShiftEngineData = ConfigManager.Settings.ShowAutoShiftEngineData;
            showAutoShiftGearData = ConfigManager.Settings.ShowAutoShiftGearData;
            showAutoShiftInputData = ConfigManager.Settings.ShowAutoShiftInputData;
            showAutoShiftStateData = ConfigManager.Settings.ShowAutoShiftStateData;
            showMaxWheelTorqueDiagnostics = ConfigManager.Settings.ShowMaxWheelTorqueDiagnostics;
            showRPMTargetDiagnostics = ConfigManager.Settings.ShowRPMTargetDiagnostics;
            showTorqueCurveGraph = ConfigManager.Settings.ShowMaxWheelTorqueDiagnostics;
            SetBackgroundTexture();
        }

        /// <summary>
        /// Runs every frame. The monitoring flag is rewritten on each call, so any visibility
        /// change, including one from OnSettingChanged, holds from the next frame on.
        /// </summary>
        private void Update()
        {
            if (!isVisible)
            {
                AutoShiftMonitoringPatch.IsMonitoringEnabled = false;
                return;
            }

            AutoShiftMonitoringPatch.IsMonitoringEnabled = true;

            // Moves the average a tenth of the way toward the latest frame time. For example, a
            // stored 0.020 s and a new 0.010 s give 0.020 + (0.010 - 0.020) * 0.1 = 0.019 s, about
            // 52.6 FPS. Unscaled time keeps the figure independent of Time.timeScale.
            smoothedDeltaTime += (Time.unscaledDeltaTime - smoothedDeltaTime) * 0.1f;
            // The raw reading goes into the history used for the max, min, average and 1% figures;
            // only the smoothed value feeds Smoothed FPS.
            float currentFps = 1.0f / Time.unscaledDeltaTime;
            fpsValues.Add(currentFps);

            if (ConfigManager.Settings.EnableVerboseLogging)
            {
                DebugLogManager.WriteLog("[HUDManager] Update frame processed.", "Verbose");
            }

            // The three trackers are called every frame while their panel is shown, but each
            // returns at once until its own interval has passed.
            if (showTractionControlDiagnostics)
            {
                TrackTractionControl();
            }

            if (showSwayReductionDiagnostics)
            {
                TrackSwayReduction();
            }

            if (showBrakingDiagnostics)
            {
                TrackBraking();
            }

            // Held-item data uses the general timestamp. The timestamp advances even while the
            // held-item panel is off, so turning the panel on can show old or empty data for up to
            // a second.
            if (Time.unscaledTime - lastUpdateTimestamp > UpdateInterval)
            {
                lastUpdateTimestamp = Time.unscaledTime;
                if (showHeldItemDiagnostics)
                {
                    UpdateHeldObjectInfo();
                }
            }
        }

        /// <summary>
        /// Unity can call OnGUI several times per frame, once per GUI event such as layout and
        /// repaint. Everything drawn here must therefore be built the same way on each pass, and
        /// the verbose log can fire more than once per frame.
        /// </summary>
        private void OnGUI()
        {
            if (!isVisible) return;

            if (ConfigManager.Settings.EnableVerboseLogging)
            {
                DebugLogManager.WriteLog("[HUDManager] Rendering HUD content.", "Verbose");
            }

            RenderHUDContent();
        }

        /// <summary>
        /// Handles ConfigManager change events by field name. Only boolean values are applied and
        /// unknown names are ignored, but every event is still logged when info logging is on.
        /// </summary>
        private void OnSettingChanged(string fieldName, object newValue)
        {
            if (newValue is bool boolValue)
            {
                switch (fieldName)
                {
                    case "EnableHUD":
                        isVisible = boolValue;
                        // Sets the flag at once so the patch follows the switch before the next
                        // Update, which writes the same value anyway.
                        AutoShiftMonitoringPatch.IsMonitoringEnabled = boolValue;
                        break;
                    case "ShowFPSDiagnostics":
                        showFPSDiagnostics = boolValue;
                        break;
                    case "ShowTractionControlDiagnostics":
                        showTractionControlDiagnostics = boolValue;
                        break;
                    case "ShowSwayReductionDiagnostics":
                        showSwayReductionDiagnostics = boolValue;
                        break;
                    case "ShowBrakingDiagnostics":
                        showBrakingDiagnostics = boolValue;
                        break;
                    case "ShowHeldItemDiagnostics":
                        showHeldItemDiagnostics = boolValue;
                        break;
                    case "ShowAutoShiftEngineData":
                        showAutoShiftEngineData = boolValue;
                        break;
                    case "ShowAutoShiftGearData":
                        showAutoShiftGearData = boolValue;
                        break;
                    case "ShowAutoShiftInputData":
                        showAutoShiftInputData = boolValue;
                        break;
                    case "ShowAutoShiftStateData":
                        showAutoShiftStateData = boolValue;
                        break;
                    case "ShowMaxWheelTorqueDiagnostics":
                        // One setting drives both the wheel-torque text panel and the torque curve
                        // graphs.
                        showMaxWheelTorqueDiagnostics = boolValue;
                        showTorqueCurveGraph = boolValue;
                        break;
                    case "ShowRPMTargetDiagnostics":
                        showRPMTargetDiagnostics = boolValue;
                        break;
                }
            }

            if (ConfigManager.Settings.EnableInfoLogging)
            {
                DebugLogManager.WriteLog($"[HUDManager] Updated {fieldName} to {newValue}", "Info");
            }
        }

        /// <summary>
        /// Builds a 1x1 texture of 75% opaque black. Apply uploads the pixel so the texture can be
        /// drawn, and IMGUI stretches it to fill any box or graph area.
        /// </summary>
        private void SetBackgroundTexture()
        {
            backgroundTexture = new Texture2D(1, 1);
            backgroundTexture.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.75f));
            backgroundTexture.Apply();
        }

        /// <summary>
        /// Lays out all panels from top to bottom in a vertical group offset 10 pixels from the top
        /// and left edges. The order of the checks here is the order on screen, and each enabled
        /// panel is followed by a 5 pixel gap.
        /// </summary>
        private void RenderHUDContent()
        {
            // Recreates the background texture if it is missing, so the box style and graph
            // backdrops always have one.
            if (backgroundTexture == null) SetBackgroundTexture();

            // New styles are built on each call as copies of the current skin's box and label
            // defaults, with background, padding, font size and text color overridden.
            GUIStyle boxStyle = new GUIStyle(GUI.skin.box);
            boxStyle.normal.background = backgroundTexture;
            boxStyle.padding = new RectOffset(5, 5, 5, 5);

            GUIStyle labelStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 14,
                normal = { textColor = Color.white }
            };

            // The horizontal group with a leading space gives the left margin. Every Begin call
            // here must be closed by its matching End at the bottom, or IMGUI reports mismatched
            // layout groups.
            GUILayout.Space(10);
            GUILayout.BeginHorizontal();
            GUILayout.Space(10);
            GUILayout.BeginVertical();

            GUILayout.BeginVertical(boxStyle);
            GUILayout.Label("HUD Display Active", labelStyle);
            // Shows the local clock time in the system's short time format, which changes as the
            // overlay keeps redrawing.
            GUILayout.Label("Current Time: " + DateTime.Now.ToShortTimeString(), labelStyle);
            GUILayout.EndVertical();
            GUILayout.Space(5);

            if (showFPSDiagnostics)
            {
                RenderFPS(labelStyle, boxStyle);
                GUILayout.Space(5);
            }

            if (showTractionControlDiagnostics)
            {
                RenderTractionControlDiagnostics(labelStyle, boxStyle);
                GUILayout.Space(5);
            }

            if (showSwayReductionDiagnostics)
            {
                RenderSwayReductionDiagnostics(labelStyle, boxStyle);
                GUILayout.Space(5);
            }

            if (showBrakingDiagnostics)
            {
                RenderBrakingDiagnostics(labelStyle, boxStyle);
                GUILayout.Space(5);
            }

            // The held-item panel has a try/catch here as well as the one inside RenderHeldItem,
            // and its gap is still added when it throws.
            if (showHeldItemDiagnostics)
            {
                try
                {
                    RenderHeldItem(labelStyle, boxStyle);
                }
                catch (Exception ex)
                {
                    DebugLogManager.WriteLog("[HUDManager] RenderHeldItem failed: " + ex.Message, "Error");
                }
                GUILayout.Space(5);
            }

            if (showAutoShiftEngineData)
            {
                RenderAutoShiftEngineData(labelStyle, boxStyle);
                GUILayout.Space(5);
            }

            if (showAutoShiftGearData)
            {
                RenderAutoShiftGearData(labelStyle, boxStyle);
                GUILayout.Space(5);
            }

            if (showAutoShiftInputData)
            {
                RenderAutoShiftInputData(labelStyle, boxStyle);
                GUILayout.Space(5);
            }

            if (showAutoShiftStateData)
            {
                RenderAutoShiftStateData(labelStyle, boxStyle);
                GUILayout.Space(5);
            }

            if (showMaxWheelTorqueDiagnostics)
            {
                RenderMaxWheelTorqueDiagnostics(labelStyle, boxStyle);
                GUILayout.Space(5);
            }

            if (showTorqueCurveGraph)
            {
                RenderTorqueCurveGraphs(labelStyle, boxStyle);
                GUILayout.Space(5);
            }

            if (showRPMTargetDiagnostics)
            {
                RenderRPMTargetDiagnostics(labelStyle, boxStyle);
                GUILayout.Space(5);
            }

            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Reports smoothed, max, min, 1% and average FPS from the history. With an empty list it
        /// draws only the heading and counts toward the error threshold.
        /// </summary>
        private void RenderFPS(GUIStyle labelStyle, GUIStyle boxStyle)
        {
            try
            {
                GUILayout.BeginVertical(boxStyle);
                GUILayout.Label("FPS Diagnostics:", labelStyle);
                if (fpsValues.Count == 0)
                {
                    // The list is empty until a visible Update has appended a reading.
                    consecutiveErrors++;
                    if (consecutiveErrors >= ErrorThreshold)
                    {
                        DebugLogManager.WriteLog("[HUDManager] FPS calculation error: No data available", "Error");
                    }
                }
                else
                {
                    consecutiveErrors = 0;
                    // Uses the smoothed frame time rather than the list.
                    float smoothedFps = 1.0f / smoothedDeltaTime;
                    float maxFps = fpsValues.Max();
                    float minFps = fpsValues.Min();
                    float avgFps = fpsValues.Average();
                    // At least one sample. With 250 samples, integer division gives 250 / 100 = 2;
                    // with 50 samples, Max(1, 0) gives 1.
                    int onePercentCount = Mathf.Max(1, fpsValues.Count / 100);
                    // Sorts in ascending order, skips onePercentCount entries and takes the next.
                    // FirstOrDefault returns 0 when the skip passes the end; for example, with a
                    // single sample, the count is 1 and nothing is left.
                    float onePercentLows = fpsValues.OrderBy(fps => fps).Skip(onePercentCount).FirstOrDefault();
                    GUILayout.Label($"Smoothed FPS: {smoothedFps:F1}", labelStyle);
                    GUILayout.Label($"Max FPS: {maxFps:F1}", labelStyle);
                    GUILayout.Label($"Min FPS: {minFps:F1}", labelStyle);
                    GUILayout.Label($"1% Lows: {onePercentLows:F1}", labelStyle);
                    GUILayout.Label($"Avg FPS: {avgFps:F1}", labelStyle);
                }
                GUILayout.EndVertical();
            }
            catch (Exception ex)
            {
                consecutiveErrors++;
                if (consecutiveErrors >= ErrorThreshold)
                {
                    DebugLogManager.WriteLog("[HUDManager] FPS calculation error: " + ex.Message, "Error");
                }
            }
        }

        /// <summary>
        /// Draws the cached held object, each cached nearby trailer with its instance ID and save
        /// ID, and the matched grip. It reads only the snapshot from UpdateHeldObjectInfo.
        /// </summary>
        private void RenderHeldItem(GUIStyle labelStyle, GUIStyle boxStyle)
        {
            try
            {
                GUILayout.BeginVertical(boxStyle);
                if (cachedHeldObject == null)
                {
                    GUILayout.Label("Held Item: Nothing", labelStyle);
                }
                else
                {
                    // Instance IDs identify objects within the running session, which tells apart
                    // objects with the same name.
                    GUILayout.Label($"Held Item: {cachedHeldObject.name} (Object ID: {cachedHeldObject.GetInstanceID()})", labelStyle);
                }
                GUILayout.Label($"Nearby Trailers: {cachedNearbyTrailers.Count}", labelStyle);
                foreach (GameObject trailer in cachedNearbyTrailers)
                {
                    // A trailer destroyed since the snapshot is skipped, so the group still closes.
                    if (trailer == null) continue;
                    tosaveitemscript trailerSaveScript = trailer.GetComponent<tosaveitemscript>();
                    // The save ID shows -1 when the trailer has no tosaveitemscript component.
                    int trailerId = trailerSaveScript != null ? trailerSaveScript.idInSave : -1;
                    GUILayout.Label($"Trailer: {trailer.name} (Object ID: {trailer.GetInstanceID()}, Save ID: {trailerId})", labelStyle);
                }
                if (cachedMatchedGrip != null)
                {
                    GUILayout.Label($"Matched Grip: {cachedMatchedGrip.name} (Object ID: {cachedMatchedGrip.GetInstanceID()})", labelStyle);
                }
                else
                {
                    GUILayout.Label($"Matched Grip: None", labelStyle);
                }
                GUILayout.EndVertical();
            }
            catch (Exception ex)
            {
                DebugLogManager.WriteLog("[HUDManager] RenderHeldItem failed: " + ex.Message, "Error");
            }
        }

        /// <summary>
        /// Refreshes the held-item snapshot once per interval. With no player it clears everything;
        /// otherwise it stores the picked-up object, every utanfutoscript within 4 units of the
        /// player, and the first trailer joint bound to the held object.
        /// </summary>
        private void UpdateHeldObjectInfo()
        {
            var mainScript = mainscript.M;
            // With null-conditional access, a missing mainscript.M and a missing player both take
            // the clearing branch.
            var player = mainScript?.player;
            if (player == null)
            {
                cachedHeldObject = null;
                cachedNearbyTrailers.Clear();
                cachedMatchedGrip = null;
                return;
            }

            GameObject heldObject = player.pickedUp?.gameObject;
            cachedHeldObject = heldObject;
            // Replaces the list with a new one rather than clearing it. FindObjectsOfType scans
            // the whole scene, which is why this runs only once per interval. Distance compares
            // the two transforms' world positions, so a trailer exactly 4.0 units away still
            // counts.
            cachedNearbyTrailers = UnityEngine.Object.FindObjectsOfType<utanfutoscript>()
                .Where(t => Vector3.Distance(player.transform.position, t.transform.position) <= 4.0f)
                .Select(t => t.gameObject)
                .ToList();

            // For each nearby trailer, takes the GameObject of the Rigidbody its ConfigurableJoint
            // is connected to, or null when either is missing, and keeps the first that equals the
            // held object. With nothing held, the result is null and no trailer is examined.
            cachedMatchedGrip = heldObject != null ? cachedNearbyTrailers
                .Select(trailer => trailer.GetComponent<ConfigurableJoint>()?.connectedBody?.gameObject)
                .FirstOrDefault(grip => grip == heldObject) : null;
        }

        /// <summary>
        /// Copies the car's TractionControl values into the cache at most once per interval. It
        /// keeps the component reference so the render pass can tell whether the component exists.
        /// </summary>
        private void TrackTractionControl()
        {
            if (Time.unscaledTime - lastTractionUpdateTimestamp > UpdateInterval)
            {
                lastTractionUpdateTimestamp = Time.unscaledTime;

                var mainScript = mainscript.M;
                // Reaches player.Car through null-conditional access, so a missing main script,
                // player or car all clear the cache.
                var car = mainScript?.player?.Car;
                if (car == null)
                {
                    tractionControl = null;
                    cachedSlipLoudness = 0f;
                    cachedMaxForwardTraction = 0f;
                    cachedMinForwardTraction = 0f;
                    cachedCurrentTraction = 0f;
                    cachedTractionLerpSpeed = 0f;
                    return;
                }

                tractionControl = car.GetComponent<TractionControl>();
                if (tractionControl != null)
                {
                    cachedSlipLoudness = tractionControl.slipLoudness;
                    cachedMaxForwardTraction = tractionControl.MaxForwardTraction;
                    cachedMinForwardTraction = tractionControl.MinForwardTraction;
                    cachedCurrentTraction = tractionControl.currentTraction;
                    cachedTractionLerpSpeed = tractionControl.TractionLerpSpeed;
                }
                else
                {
                    // A car without TractionControl gets zeroed values. GetComponent has already
                    // left tractionControl null, so the panel shows Not Available.
                    cachedSlipLoudness = 0f;
                    cachedMaxForwardTraction = 0f;
                    cachedMinForwardTraction = 0f;
                    cachedCurrentTraction = 0f;
                    cachedTractionLerpSpeed = 0f;
                }
            }
        }

        private void RenderTractionControlDiagnostics(GUIStyle labelStyle, GUIStyle boxStyle)
        {
            try
            {
                GUILayout.BeginVertical(boxStyle);
                GUILayout.Label("Traction Control Diagnostics:", labelStyle);
                if (tractionControl != null)
                {
                    GUILayout.Label($"Slip Loudness: {cachedSlipLoudness:F2}", labelStyle);
                    GUILayout.Label($"Max Forward Traction: {cachedMaxForwardTraction:F2}", labelStyle);
                    GUILayout.Label($"Min Forward Traction: {cachedMinForwardTraction:F2}", labelStyle);
                    GUILayout.Label($"Current Traction: {cachedCurrentTraction:F2}", labelStyle);
                    GUILayout.Label($"Traction Lerp Speed: {cachedTractionLerpSpeed:F2}", labelStyle);
                }
                else
                {
                    GUILayout.Label("Traction Control: Not Available", labelStyle);
                }
                GUILayout.EndVertical();
            }
            catch (Exception ex)
            {
                DebugLogManager.WriteLog("[HUDManager] RenderTractionControlDiagnostics failed: " + ex.Message, "Error");
            }
        }

        /// <summary>
        /// Finds the SwayReduction component on the trailer whose ID is last in the car's ordered
        /// trailer list, through two TrailerListDataStore lookups. Any missing step clears the
        /// reference, and the panel then shows Not Available.
        /// </summary>
        private void TrackSwayReduction()
        {
            if (Time.unscaledTime - lastSwayUpdateTimestamp > UpdateInterval)
            {
                lastSwayUpdateTimestamp = Time.unscaledTime;

                var mainScript = mainscript.M;
                var car = mainScript?.player?.Car;
                if (car == null)
                {
                    swayReduction = null;
                    return;
                }

                // The car's GameObject instance ID is the key into OrderedTrailerList; Item2 of
                // the found entry holds the ordered trailer IDs.
                int vehicleInstanceId = car.gameObject.GetInstanceID();
                if (!TrailerListDataStore.OrderedTrailerList.TryGetValue(vehicleInstanceId, out var trailerData))
                {
                    swayReduction = null;
                    return;
                }

                var orderedTrailerIds = trailerData.Item2;
                if (orderedTrailerIds == null || orderedTrailerIds.Count == 0)
                {
                    swayReduction = null;
                    return;
                }

                // Last() always has an element here because the empty case returned above. The ID
                // is then looked up in GlobalTrailerList, whose Item1 is the trailer object.
                int lastTrailerId = orderedTrailerIds.Last();
                if (!TrailerListDataStore.GlobalTrailerList.TryGetValue(lastTrailerId, out var lastTrailerData))
                {
                    swayReduction = null;
                    return;
                }

                var lastTrailer = lastTrailerData.Item1;
                // GetComponent returns null when that trailer has no SwayReduction, and the panel
                // shows that as Not Available too.
                swayReduction = lastTrailer.GetComponent<SwayReduction>();
            }
        }

        /// <summary>
        /// Reports only whether the tracked SwayReduction reference exists; it reads no values from
        /// the component.
        /// </summary>
        private void RenderSwayReductionDiagnostics(GUIStyle labelStyle, GUIStyle boxStyle)
        {
            try
            {
                GUILayout.BeginVertical(boxStyle);
                GUILayout.Label("Sway Reduction Diagnostics:", labelStyle);
                if (swayReduction != null)
                {
                    GUILayout.Label("Sway Reduction: Active", labelStyle);
                }
                else
                {
                    GUILayout.Label("Sway Reduction: Not Available", labelStyle);
                }
                GUILayout.EndVertical();
            }
            catch (Exception ex)
            {
                DebugLogManager.WriteLog("[HUDManager] RenderSwayReductionDiagnostics failed: " + ex.Message, "Error");
            }
        }

        /// <summary>
        /// Samples five separate braking signals from the car's carscript once per interval, so the
        /// panel can show which of them agree at a given moment.
        /// </summary>
        private void TrackBraking()
        {
            if (Time.unscaledTime - lastBrakingUpdateTimestamp > UpdateInterval)
            {
                lastBrakingUpdateTimestamp = Time.unscaledTime;

                var mainScript = mainscript.M;
                var car = mainScript?.player?.Car;
                if (car == null)
                {
                    cachedCarScript = null;
                    return;
                }

                cachedCarScript = car.GetComponent<carscript>();
                if (cachedCarScript != null)
                {
                    // Each of the numeric flags is a plain greater-than-zero test on its own
                    // field.
                    cachedIsBrakingUsingProperty = cachedCarScript.brake > 0f;
                    // A null WHBrakeOnly collection makes the lifted result null, and the == true
                    // comparison turns that into false. True means at least one wheel has positive
                    // brake torque.
                    cachedIsBrakingUsingWheelTorque = cachedCarScript.WHBrakeOnly?.Any(wheel => wheel.brakeTorque > 0) == true;
                    // A missing Engine gives a null lifted value, and comparing null with > yields
                    // false.
                    cachedIsBrakingUsingEngineOutput = cachedCarScript.Engine?.brakeOutput > 0f;
                    rearlights rearLights = cachedCarScript.GetComponentInChildren<rearlights>();
                    // The lights count as braking only when a rearlights component exists under
                    // the car and its FLampOn material reference equals the material of the first
                    // FLamp entry.
                    cachedIsBrakingUsingLights = rearLights != null && rearLights.FLampOn == rearLights.FLamp[0].material;
                    cachedIsBrakingUsingInput = cachedCarScript.ibrake > 0f;
                }
                else
                {
                    cachedIsBrakingUsingProperty = false;
                    cachedIsBrakingUsingWheelTorque = false;
                    cachedIsBrakingUsingEngineOutput = false;
                    cachedIsBrakingUsingLights = false;
                    cachedIsBrakingUsingInput = false;
                }
            }
        }

        /// <summary>
        /// Draws the braking snapshot. cachedCarScript is also the availability test, so the flags
        /// appear only after a sample has found a carscript.
        /// </summary>
        private void RenderBrakingDiagnostics(GUIStyle labelStyle, GUIStyle boxStyle)
        {
            try
            {
                GUILayout.BeginVertical(boxStyle);
                GUILayout.Label("Braking Diagnostics:", labelStyle);
                if (cachedCarScript != null)
                {
                    GUILayout.Label($"Using Brake Property: {cachedIsBrakingUsingProperty}", labelStyle);
                    GUILayout.Label($"Using Wheel Brake Torque: {cachedIsBrakingUsingWheelTorque}", labelStyle);
                    GUILayout.Label($"Using Engine Brake Output: {cachedIsBrakingUsingEngineOutput}", labelStyle);
                    GUILayout.Label($"Using Brake Lights: {cachedIsBrakingUsingLights}", labelStyle);
                    GUILayout.Label($"Using Input: {cachedIsBrakingUsingInput}", labelStyle);
                }
                else
                {
                    GUILayout.Label("Car Script: Not Available", labelStyle);
                }
                GUILayout.EndVertical();
            }
            catch (Exception ex)
            {
                DebugLogManager.WriteLog("[HUDManager] RenderBrakingDiagnostics failed: " + ex.Message, "Error");
            }
        }

        /// <summary>
        /// The auto-shift panels read AutoShiftDiagnosticsData directly on every draw instead of
        /// caching, so they show whatever values were last stored there.
        /// </summary>
        private void RenderAutoShiftEngineData(GUIStyle labelStyle, GUIStyle boxStyle)
        {
            try
            {
                GUILayout.BeginVertical(boxStyle);
                GUILayout.Label("Auto-Shift Engine Data:", labelStyle);
                GUILayout.Label($"RPM: {AutoShiftDiagnosticsData.RPM:F2}", labelStyle);
                GUILayout.Label($"Max RPM: {AutoShiftDiagnosticsData.EngineMaxRpm:F2}", labelStyle);
                GUILayout.Label($"Next RPM: {AutoShiftDiagnosticsData.EngineNextRpm:F2}", labelStyle);
                GUILayout.Label($"Desired RPM (drpm): {AutoShiftDiagnosticsData.EngineDrpm:F2}", labelStyle);
                GUILayout.Label($"Wheel RPM (wrpm): {AutoShiftDiagnosticsData.EngineWrpm:F2}", labelStyle);
                GUILayout.Label($"Raw Torque Output: {AutoShiftDiagnosticsData.RawTorqueOutput:F2}", labelStyle);
                GUILayout.Label($"Actual Torque Output: {AutoShiftDiagnosticsData.ActualTorqueOutput:F2}", labelStyle);
                GUILayout.Label($"Supplied Fuel: {AutoShiftDiagnosticsData.EngineSuppliedFuel:F2}", labelStyle);
                GUILayout.Label($"Consumed Fuel: {AutoShiftDiagnosticsData.EngineConsumedFuel:F2}", labelStyle);
                GUILayout.Label($"Actual Fuel: {AutoShiftDiagnosticsData.EngineActualFuel:F2}", labelStyle);
                GUILayout.Label($"Temperature: {AutoShiftDiagnosticsData.EngineTemperature:F2}", labelStyle);
                GUILayout.Label($"Oil Weakness: {AutoShiftDiagnosticsData.EngineOilWeak:F2}", labelStyle);
                GUILayout.Label($"Temp Weakness: {AutoShiftDiagnosticsData.EngineTempWeak:F2}", labelStyle);
                GUILayout.Label($"Running: {AutoShiftDiagnosticsData.EngineRunning}", labelStyle);
                GUILayout.Label($"Starting: {AutoShiftDiagnosticsData.EngineStarting}", labelStyle);
                GUILayout.Label($"Can Run: {AutoShiftDiagnosticsData.EngineCanRun}", labelStyle);
                GUILayout.EndVertical();
            }
            catch (Exception ex)
            {
                DebugLogManager.WriteLog("[HUDManager] RenderAutoShiftEngineData failed: " + ex.Message, "Error");
            }
        }

        private void RenderAutoShiftGearData(GUIStyle labelStyle, GUIStyle boxStyle)
        {
            try
            {
                GUILayout.BeginVertical(boxStyle);
                GUILayout.Label("Auto-Shift Gear Data:", labelStyle);
                GUILayout.Label($"Current Gear: {AutoShiftDiagnosticsData.CurrentGear}", labelStyle);
                GUILayout.Label($"Last Gear: {AutoShiftDiagnosticsData.LastGear}", labelStyle);
                GUILayout.Label($"Selected Gear Ratio: {AutoShiftDiagnosticsData.SelectedGearRatio:F2}", labelStyle);
                GUILayout.Label($"Auto Shift Max RPM: {AutoShiftDiagnosticsData.AutoShiftMaxRpm:F2}", labelStyle);
                GUILayout.Label($"Auto Shift Min RPM: {AutoShiftDiagnosticsData.AutoShiftMinRpm:F2}", labelStyle);
                GUILayout.Label($"Differential Ratio: {AutoShiftDiagnosticsData.DifferentialRatio:F2}", labelStyle);
                GUILayout.Label($"Average RPM: {AutoShiftDiagnosticsData.AverageRpm:F2}", labelStyle);
                GUILayout.Label($"Transmission Lerp: {AutoShiftDiagnosticsData.TransmissionLerp:F2}", labelStyle);
                GUILayout.Label($"Current Torque: {AutoShiftDiagnosticsData.CurrentTorque:F2}", labelStyle);
                GUILayout.Label($"Max Torque: {AutoShiftDiagnosticsData.MaxTorque:F2}", labelStyle);
                GUILayout.EndVertical();
            }
            catch (Exception ex)
            {
                DebugLogManager.WriteLog("[HUDManager] RenderAutoShiftGearData failed: " + ex.Message, "Error");
            }
        }

        private void RenderAutoShiftInputData(GUIStyle labelStyle, GUIStyle boxStyle)
        {
            try
            {
                GUILayout.BeginVertical(boxStyle);
                GUILayout.Label("Auto-Shift Input Data:", labelStyle);
                GUILayout.Label($"Speed: {AutoShiftDiagnosticsData.Speed:F2} km/h", labelStyle);
                GUILayout.Label($"Steer: {AutoShiftDiagnosticsData.Steer:F2}", labelStyle);
                GUILayout.Label($"Throttle: {AutoShiftDiagnosticsData.Throttle:F2}", labelStyle);
                GUILayout.Label($"Clutch: {AutoShiftDiagnosticsData.Clutch:F2}", labelStyle);
                GUILayout.Label($"Engine Clutch: {AutoShiftDiagnosticsData.EngineClutch:F2}", labelStyle);
                GUILayout.Label($"Brake: {AutoShiftDiagnosticsData.Brake:F2}", labelStyle);
                GUILayout.Label($"Handbrake: {AutoShiftDiagnosticsData.Handbrake:F2}", labelStyle);
                GUILayout.Label($"Bike Gas: {AutoShiftDiagnosticsData.BikeGas:F2}", labelStyle);
                GUILayout.Label($"Engine Gas: {AutoShiftDiagnosticsData.EngineGas:F2}", labelStyle);
                GUILayout.Label($"Auto Moving Direction: {AutoShiftDiagnosticsData.AutoMovingDirection:F2}", labelStyle);
                GUILayout.Label($"Pressed Forward: {AutoShiftDiagnosticsData.PressedForward}", labelStyle);
                GUILayout.Label($"Go Forward: {AutoShiftDiagnosticsData.GoForward}", labelStyle);
                GUILayout.Label($"Go Backward: {AutoShiftDiagnosticsData.GoBackward}", labelStyle);
                GUILayout.EndVertical();
            }
            catch (Exception ex)
            {
                DebugLogManager.WriteLog("[HUDManager] RenderAutoShiftInputData failed: " + ex.Message, "Error");
            }
        }

        private void RenderAutoShiftStateData(GUIStyle labelStyle, GUIStyle boxStyle)
        {
            try
            {
                GUILayout.BeginVertical(boxStyle);
                GUILayout.Label("Auto-Shift State Data:", labelStyle);
                GUILayout.Label($"Throttle Pressed: {AutoShiftDiagnosticsData.IsThrottlePressed}", labelStyle);
                GUILayout.Label($"Clutch Pressed: {AutoShiftDiagnosticsData.IsClutchPressed}", labelStyle);
                GUILayout.Label($"Brake Pressed: {AutoShiftDiagnosticsData.IsBrakePressed}", labelStyle);
                GUILayout.Label($"Handbrake Pressed: {AutoShiftDiagnosticsData.IsHandbrakePressed}", labelStyle);
                GUILayout.Label($"Auto Shift Active: {AutoShiftDiagnosticsData.IsAutoShiftActive}", labelStyle);
                GUILayout.Label($"Driving: {AutoShiftDiagnosticsData.IsDriving}", labelStyle);
                GUILayout.Label($"Player Driving: {AutoShiftDiagnosticsData.IsPlayerDriving}", labelStyle);
                GUILayout.Label($"Ignition: {AutoShiftDiagnosticsData.Ignition}", labelStyle);
                GUILayout.Label($"Starting: {AutoShiftDiagnosticsData.Starting}", labelStyle);
                GUILayout.Label($"Local Ignition: {AutoShiftDiagnosticsData.LocalIgnition}", labelStyle);
                GUILayout.Label($"Electronics Fine: {AutoShiftDiagnosticsData.ElectronicsFine}", labelStyle);
                GUILayout.EndVertical();
            }
            catch (Exception ex)
            {
                DebugLogManager.WriteLog("[HUDManager] RenderAutoShiftStateData failed: " + ex.Message, "Error");
            }
        }

        /// <summary>
        /// Shows the patch speed, raw and logical gear, RPM, wheel and engine torque, then one
        /// colored line per forward gear estimate in ascending gear order.
        /// </summary>
        private void RenderMaxWheelTorqueDiagnostics(GUIStyle labelStyle, GUIStyle boxStyle)
        {
            try
            {
                GUILayout.BeginVertical(boxStyle);
                GUILayout.Label("Max Wheel Torque Diagnostics:", labelStyle);
                GUILayout.Label($"Patch Directional Speed: {AutoShiftDiagnosticsData.PatchDirectionalSpeed:F2} km/h", labelStyle);
                string gearText = AutoShiftDiagnosticsData.CurrentGear.ToString();
                GUILayout.Label($"Current Gear: {gearText}", labelStyle);
                var mainScript = mainscript.M;
                // Takes the logical gear from AutoShiftPatch.GetLogicalGear for the player's car,
                // or 0 when there is no car.
                int logicalGear = mainScript?.player?.Car != null ? AutoShiftPatch.GetLogicalGear(mainScript.player.Car) : 0;
                // Negative gears become R plus the magnitude, and zero becomes N; for example, -2
                // gives R2 and 3 gives 3.
                string logicalGearText = logicalGear < 0 ? $"R{Mathf.Abs(logicalGear)}" : logicalGear == 0 ? "N" : logicalGear.ToString();
                GUILayout.Label($"Logical Gear: {logicalGearText}", labelStyle);
                if (ConfigManager.Settings.EnableVerboseLogging)
                {
                    DebugLogManager.WriteLog($"[HUDManager] Raw CurrentGear: {AutoShiftDiagnosticsData.CurrentGear}, Logical Gear: {logicalGear}", "Verbose");
                }
                GUILayout.Label($"Current RPM: {AutoShiftDiagnosticsData.RPM:F2}", labelStyle);
                GUILayout.Label($"Estimated Wheel Torque: {AutoShiftDiagnosticsData.CurrentWheelTorque:F2} Nm", labelStyle);
                GUILayout.Label($"Actual Wheel Torque: {AutoShiftDiagnosticsData.ActualWheelTorque:F2} Nm", labelStyle);
                GUILayout.Label($"Raw Engine Torque: {AutoShiftDiagnosticsData.RawTorqueOutput:F2} Nm", labelStyle);
                GUILayout.Label($"Actual Engine Torque: {AutoShiftDiagnosticsData.ActualTorqueOutput:F2} Nm", labelStyle);
                GUILayout.Label("Gear Estimates:", labelStyle);
                // Ordering by key keeps the gear lines in ascending order whatever the dictionary
                // order. Keys below 1 are skipped.
                foreach (var gear in AutoShiftDiagnosticsData.GearEstimates.OrderBy(g => g.Key))
                {
                    int gearIndex = gear.Key;
                    if (gearIndex >= 1)
                    {
                        float rpm = gear.Value.Rpm;
                        float torque = gear.Value.Torque;
                        // Gear 1 uses index 0, red. The Min clamp keeps high gears inside the
                        // 12-entry table.
                        Color gearColor = GearColors[Mathf.Min(gearIndex - 1, GearColors.Length - 1)];
                        // With word wrap off and ExpandWidth(false), each gear line stays on one
                        // line at its natural width.
                        GUIStyle gearLabelStyle = new GUIStyle(labelStyle) { normal = { textColor = gearColor }, wordWrap = false };
                        GUILayout.BeginHorizontal();
                        GUILayout.Label($"Gear {gearIndex}: RPM {rpm:F2}, Torque {torque:F2} Nm", gearLabelStyle, GUILayout.ExpandWidth(false));
                        GUILayout.EndHorizontal();
                    }
                }
                GUILayout.EndVertical();
            }
            catch (Exception ex)
            {
                DebugLogManager.WriteLog("[HUDManager] RenderMaxWheelTorqueDiagnostics failed: " + ex.Message, "Error");
            }
        }

        /// <summary>
        /// Shows the target RPM window values exactly as stored in AutoShiftDiagnosticsData, beside
        /// the current RPM and gear.
        /// </summary>
        private void RenderRPMTargetDiagnostics(GUIStyle labelStyle, GUIStyle boxStyle)
        {
            try
            {
                GUILayout.BeginVertical(boxStyle);
                GUILayout.Label("RPM Target Diagnostics:", labelStyle);
                GUILayout.Label($"Current RPM: {AutoShiftDiagnosticsData.RPM:F2}", labelStyle);
                GUILayout.Label($"Target RPM: {AutoShiftDiagnosticsData.TargetRpm:F2}", labelStyle);
                GUILayout.Label($"Tolerance: {AutoShiftDiagnosticsData.Tolerance:F2}", labelStyle);
                GUILayout.Label($"Lower Bound: {AutoShiftDiagnosticsData.LowerBound:F2}", labelStyle);
                GUILayout.Label($"Upper Bound: {AutoShiftDiagnosticsData.UpperBound:F2}", labelStyle);
                GUILayout.Label($"Current Gear: {AutoShiftDiagnosticsData.CurrentGear}", labelStyle);
                GUILayout.EndVertical();
            }
            catch (Exception ex)
            {
                DebugLogManager.WriteLog("[HUDManager] RenderRPMTargetDiagnostics failed: " + ex.Message, "Error");
            }
        }

        /// <summary>
        /// Draws two graphs in turn, one for AutoShiftPatch.TorqueCurve and one for
        /// NormalizedTorqueCurve, with the same steps. Each reserves a layout rect, draws grid
        /// lines and labels, and plots the sorted points as line segments. It then adds vertical
        /// markers: red for the current RPM and the gear's color for each forward gear estimate.
        /// </summary>
        private void RenderTorqueCurveGraphs(GUIStyle labelStyle, GUIStyle boxStyle)
        {
            try
            {
                GUILayout.BeginVertical(boxStyle);
                GUILayout.Label("Torque Curve Graphs:", labelStyle);

                // Raw Torque Curve
                GUILayout.Label("Raw Torque Curve:", labelStyle);
                // An empty curve skips the whole graph; Max and Last below need at least one
                // element.
                if (AutoShiftPatch.TorqueCurve.Count == 0)
                {
                    GUILayout.Label("No raw torque data available.", labelStyle);
                }
                else
                {
                    float graphWidth = 240f;
                    float graphHeight = 180f;
                    // Reserves a 280 by 200 pixel slot in the layout so later panels flow below
                    // it. The plot area starts 25 pixels in, leaving room for the Y labels on the
                    // left and the X labels underneath.
                    Rect graphRect = GUILayoutUtility.GetRect(graphWidth + 40f, graphHeight + 20f);
                    Rect innerRect = new Rect(graphRect.x + 25f, graphRect.y, graphWidth, graphHeight);
                    GUI.DrawTexture(innerRect, backgroundTexture);
                    // GUI.color tints every draw call that follows, so each colored step sets it
                    // and then resets it to white.
                    GUI.color = Color.white;

                    // Adjust Y-axis for raw torque (Nm-based)
                    float maxTorque = AutoShiftPatch.TorqueCurve.Values.Max();
                    // Draws ten horizontal grid lines from the top edge down, 18 pixels apart.
                    // Line i is labelled maxTorque * (1 - i/10) / 100, so a peak of 500 gives 5.0
                    // at the top, then 4.5, down to 0.5 on the tenth line.
                    for (int i = 0; i < 10; i++)
                    {
                        float yPos = innerRect.y + (graphHeight / 10f) * i;
                        float torqueLabel = maxTorque * (1f - i / 10f) / 100f; // Scale to Nm-based values
                        GUI.Label(new Rect(graphRect.x, yPos - 10, 35, 20), $"{torqueLabel:F1}", labelStyle);
                        GUI.color = Color.gray;
                        GUI.DrawTexture(new Rect(innerRect.x, yPos, graphWidth, 1), Texture2D.whiteTexture);
                        GUI.color = Color.white;
                    }

                    float maxRpm = AutoShiftPatch.TorqueCurve.Keys.Max();
                    int maxTicks = 10;
                    // Tick spacing is a tenth of the largest key but never below 20. For a largest
                    // key of 100, the spacing is 20 and the count min(10, 100/20 + 1) = 6 gives
                    // ticks from 0 to 100; for 3000, the spacing is 300 and ten ticks cover 0 to
                    // 2700.
                    float dynamicInterval = Mathf.Max(20f, maxRpm / maxTicks);
                    for (int i = 0; i < Mathf.Min(maxTicks, Mathf.FloorToInt(maxRpm / dynamicInterval) + 1); i++)
                    {
                        float xValue = i * dynamicInterval;
                        if (xValue > maxRpm) break;
                        // X positions scale by the largest key, so a tick at 60 of 100 lands 144
                        // pixels into the 240 pixel plot.
                        float xPos = innerRect.x + (xValue / maxRpm) * graphWidth;
                        GUI.Label(new Rect(xPos - 10, innerRect.y + graphHeight, 30, 20), $"{xValue:F0}", labelStyle);
                        GUI.color = Color.gray;
                        GUI.DrawTexture(new Rect(xPos, innerRect.y, 1, graphHeight), Texture2D.whiteTexture);
                        GUI.color = Color.white;
                    }

                    GUI.color = new Color(0f, 1f, 0f); // Green for raw torque curve
                    // Sorting by key makes each segment join neighbouring points from left to
                    // right. After sorting, Last().Key is the largest key and sets the X scale;
                    // the largest value sets full height.
                    var sortedCurveRaw = AutoShiftPatch.TorqueCurve.OrderBy(kvp => kvp.Key).ToList();
                    for (int i = 0; i < sortedCurveRaw.Count - 1; i++)
                    {
                        float x1Raw = innerRect.x + (sortedCurveRaw[i].Key / sortedCurveRaw.Last().Key) * graphWidth;
                        // Y is flipped because GUI coordinates grow downward. For example, a value
                        // of 400 against a peak of 500 sits 180 - 144 = 36 pixels below the top.
                        float y1Raw = innerRect.y + graphHeight - (sortedCurveRaw[i].Value / sortedCurveRaw.Max(kvp => kvp.Value)) * graphHeight;
                        float x2Raw = innerRect.x + (sortedCurveRaw[i + 1].Key / sortedCurveRaw.Last().Key) * graphWidth;
                        float y2Raw = innerRect.y + graphHeight - (sortedCurveRaw[i + 1].Value / sortedCurveRaw.Max(kvp => kvp.Value)) * graphHeight;
                        DrawLine(x1Raw, y1Raw, x2Raw, y2Raw);
                    }

                    // Red marker for raw RPM
                    GUI.color = Color.red;
                    // Turns the current RPM into a percentage of EngineMaxRpm, for example 60 for
                    // 1800 of 3000, and places it on the curve's key scale. The marker is drawn
                    // only when that value lies between 0 and the largest key.
                    float rpmPositionRaw = (AutoShiftDiagnosticsData.RPM / AutoShiftDiagnosticsData.EngineMaxRpm) * 100f;
                    if (rpmPositionRaw >= 0 && rpmPositionRaw <= sortedCurveRaw.Last().Key)
                    {
                        // The 2 pixel wide marker is shifted left by one pixel so it is centred on
                        // the position.
                        GUI.DrawTexture(new Rect(innerRect.x + (rpmPositionRaw / sortedCurveRaw.Last().Key) * graphWidth - 1, innerRect.y, 2, graphHeight), Texture2D.whiteTexture);
                    }

                    if (ConfigManager.Settings.EnableVerboseLogging)
                    {
                        DebugLogManager.WriteLog("[HUDManager] GearEstimates Keys: " + string.Join(", ", AutoShiftDiagnosticsData.GearEstimates.Keys), "Verbose");
                    }
                    // Converts each forward gear's estimated RPM to the same percentage and draws
                    // it as a marker in that gear's color when it falls inside the curve's key
                    // range. Keys below 1 are skipped.
                    foreach (var gear in AutoShiftDiagnosticsData.GearEstimates.OrderBy(g => g.Key))
                    {
                        int gearIndex = gear.Key;
                        if (gearIndex >= 1)
                        {
                            float normalizedGearRpm = (gear.Value.Rpm / AutoShiftDiagnosticsData.EngineMaxRpm) * 100f;
                            if (normalizedGearRpm >= 0 && normalizedGearRpm <= sortedCurveRaw.Last().Key)
                            {
                                GUI.color = GearColors[Mathf.Min(gearIndex - 1, GearColors.Length - 1)];
                                GUI.DrawTexture(new Rect(innerRect.x + (normalizedGearRpm / sortedCurveRaw.Last().Key) * graphWidth - 1, innerRect.y, 2, graphHeight), Texture2D.whiteTexture);
                            }
                        }
                    }
                    // Resets the tint so the labels that follow are drawn in white.
                    GUI.color = Color.white;
                }

                // Normalized Torque Curve
                GUILayout.Label("Normalized Torque Curve:", labelStyle);
                // The second graph repeats the first one's layout and scaling on
                // NormalizedTorqueCurve. It reserves its own rect, so the two graphs stack
                // vertically.
                if (AutoShiftPatch.NormalizedTorqueCurve.Count == 0)
                {
                    GUILayout.Label("No normalized torque data available.", labelStyle);
                }
                else
                {
                    float graphWidth = 240f;
                    float graphHeight = 180f;
                    Rect graphRect = GUILayoutUtility.GetRect(graphWidth + 40f, graphHeight + 20f);
                    Rect innerRect = new Rect(graphRect.x + 25f, graphRect.y, graphWidth, graphHeight);
                    GUI.DrawTexture(innerRect, backgroundTexture);
                    GUI.color = Color.white;

                    // Adjust Y-axis for normalized torque (100-based)
                    float maxNormalizedTorque = AutoShiftPatch.NormalizedTorqueCurve.Values.Max();
                    for (int i = 0; i < 10; i++)
                    {
                        float yPos = innerRect.y + (graphHeight / 10f) * i;
                        // Uses the same label formula as the raw graph: the curve's peak divided
                        // by 100 on the top line, falling by a tenth per line.
                        float normalizedTorqueLabel = maxNormalizedTorque * (1f - i / 10f) / 100f; // Scale to 100-based values
                        GUI.Label(new Rect(graphRect.x, yPos - 10, 35, 20), $"{normalizedTorqueLabel:F1}", labelStyle);
                        GUI.color = Color.gray;
                        GUI.DrawTexture(new Rect(innerRect.x, yPos, graphWidth, 1), Texture2D.whiteTexture);
                        GUI.color = Color.white;
                    }

                    float maxNormalizedRpm = AutoShiftPatch.NormalizedTorqueCurve.Keys.Max();
                    int maxTicks = 10;
                    float dynamicIntervalNormalized = Mathf.Max(20f, maxNormalizedRpm / maxTicks);
                    for (int i = 0; i < Mathf.Min(maxTicks, Mathf.FloorToInt(maxNormalizedRpm / dynamicIntervalNormalized) + 1); i++)
                    {
                        float xValue = i * dynamicIntervalNormalized;
                        if (xValue > maxNormalizedRpm) break;
                        float xPos = innerRect.x + (xValue / maxNormalizedRpm) * graphWidth;
                        GUI.Label(new Rect(xPos - 10, innerRect.y + graphHeight, 30, 20), $"{xValue:F0}", labelStyle);
                        GUI.color = Color.gray;
                        GUI.DrawTexture(new Rect(xPos, innerRect.y, 1, graphHeight), Texture2D.whiteTexture);
                        GUI.color = Color.white;
                    }

                    GUI.color = new Color(0f, 1f, 0f); // Green for normalized torque curve
                    var sortedCurveNormalized = AutoShiftPatch.NormalizedTorqueCurve.OrderBy(kvp => kvp.Key).ToList();
                    for (int i = 0; i < sortedCurveNormalized.Count - 1; i++)
                    {
                        float x1Normalized = innerRect.x + (sortedCurveNormalized[i].Key / sortedCurveNormalized.Last().Key) * graphWidth;
                        float y1Normalized = innerRect.y + graphHeight - (sortedCurveNormalized[i].Value / sortedCurveNormalized.Max(kvp => kvp.Value)) * graphHeight;
                        float x2Normalized = innerRect.x + (sortedCurveNormalized[i + 1].Key / sortedCurveNormalized.Last().Key) * graphWidth;
                        float y2Normalized = innerRect.y + graphHeight - (sortedCurveNormalized[i + 1].Value / sortedCurveNormalized.Max(kvp => kvp.Value)) * graphHeight;
                        DrawLine(x1Normalized, y1Normalized, x2Normalized, y2Normalized);
                    }

                    // Red marker for normalized RPM
                    GUI.color = Color.red;
                    // The RPM and gear markers use the same percentage of EngineMaxRpm as in the
                    // raw graph, now scaled against this curve's largest key.
                    float rpmPositionNormalized = (AutoShiftDiagnosticsData.RPM / AutoShiftDiagnosticsData.EngineMaxRpm) * 100f;
                    if (rpmPositionNormalized >= 0 && rpmPositionNormalized <= sortedCurveNormalized.Last().Key)
                    {
                        GUI.DrawTexture(new Rect(innerRect.x + (rpmPositionNormalized / sortedCurveNormalized.Last().Key) * graphWidth - 1, innerRect.y, 2, graphHeight), Texture2D.whiteTexture);
                    }

                    if (ConfigManager.Settings.EnableVerboseLogging)
                    {
                        DebugLogManager.WriteLog("[HUDManager] GearEstimates Keys (Normalized): " + string.Join(", ", AutoShiftDiagnosticsData.GearEstimates.Keys), "Verbose");
                    }
                    foreach (var gear in AutoShiftDiagnosticsData.GearEstimates.OrderBy(g => g.Key))
                    {
                        int gearIndex = gear.Key;
                        if (gearIndex >= 1)
                        {
                            float normalizedGearRpm = (gear.Value.Rpm / AutoShiftDiagnosticsData.EngineMaxRpm) * 100f;
                            if (normalizedGearRpm >= 0 && normalizedGearRpm <= sortedCurveNormalized.Last().Key)
                            {
                                GUI.color = GearColors[Mathf.Min(gearIndex - 1, GearColors.Length - 1)];
                                GUI.DrawTexture(new Rect(innerRect.x + (normalizedGearRpm / sortedCurveNormalized.Last().Key) * graphWidth - 1, innerRect.y, 2, graphHeight), Texture2D.whiteTexture);
                            }
                        }
                    }
                    GUI.color = Color.white;
                }

                // Closes the box opened at the top; both graph sections sit inside it.
                GUILayout.EndVertical();
            }
            catch (Exception ex)
            {
                DebugLogManager.WriteLog("[HUDManager] RenderTorqueCurveGraphs failed: " + ex.Message, "Error");
            }
        }

        /// <summary>
        /// Draws a 1 pixel line by rotating the GUI matrix about the start point and drawing a
        /// horizontal strip as long as the segment. For example, from (0,0) to (3,4) the strip is 5
        /// pixels long and rotated by about 53.1 degrees.
        /// </summary>
        private void DrawLine(float x1, float y1, float x2, float y2)
        {
            float dx = x2 - x1;
            float dy = y2 - y1;
            float length = Mathf.Sqrt(dx * dx + dy * dy);
            float angle = Mathf.Atan2(dy, dx) * Mathf.Rad2Deg;
            Rect lineRect = new Rect(x1, y1, length, 1);
            GUIUtility.RotateAroundPivot(angle, new Vector2(x1, y1));
            GUI.DrawTexture(lineRect, Texture2D.whiteTexture);
            // Rotating back by the same angle about the same pivot restores the matrix, so later
            // draws are not tilted.
            GUIUtility.RotateAroundPivot(-angle, new Vector2(x1, y1));
        }
    }
}
