/*
 * Draws a centred box with Unity's immediate-mode GUI while ConfigManager.ShowVersionMismatchPopup
 * is set, showing the loaded ConfigVersion beside CurrentConfigVersion. Awake places the box once
 * and keeps the object alive across scene loads, and OnGUI redraws it on every GUI event. One
 * button hands off to ConfigManager.ResetToDefaults. The other stamps the current version onto the
 * loaded settings, saves them and hides the popup.
 */
using LongHaulOverhaul.GeneralManagers;
using UnityEngine;

namespace LongHaulOverhaul.Config
{
    public class ConfigVersionPopup : MonoBehaviour
    {
        private Rect popupRect;
        /// <summary>
        /// The box style and its texture are made on the first GUI event and kept, not made anew
        /// on every event.
        /// </summary>
        private GUIStyle solidStyle;

        private void Awake()
        {
            DontDestroyOnLoad(gameObject);
            float popupWidth = 300f;
            float popupHeight = 200f;
            // Centred once at startup: on a 1920 by 1080 screen the box starts at (810, 440). A
            // later change of resolution does not move it.
            popupRect = new Rect((Screen.width - popupWidth) / 2, (Screen.height - popupHeight) / 2, popupWidth, popupHeight);
            if (ConfigManager.Settings.EnableInfoLogging)
            {
                DebugLogManager.WriteLog("ConfigVersionPopup instantiated.", "Info");
            }
        }

        private void OnGUI()
        {
            if (ConfigManager.ShowVersionMismatchPopup)
            {
                // BeginGroup makes the child rects relative to popupRect. The buttons at y 120 and
                // 160, each 30 high, end at 190, inside the 200-high box.
                GUI.BeginGroup(popupRect);
                GUI.Box(new Rect(0, 0, popupRect.width, popupRect.height), "", solidStyle ??= CreateSolidStyle(new Color(0.2f, 0.2f, 0.2f, 0.9f)));
                GUI.Label(new Rect(10, 10, popupRect.width - 20, 20), "LongHaulOverhaul Config Mismatch", CreateTextStyle());
                GUI.Label(new Rect(10, 40, popupRect.width - 20, 20), $"Loaded version: {ConfigManager.Settings.ConfigVersion}", CreateTextStyle());
                GUI.Label(new Rect(10, 60, popupRect.width - 20, 20), $"Expected version: {ConfigSettings.CurrentConfigVersion}", CreateTextStyle());
                GUI.Label(new Rect(10, 80, popupRect.width - 20, 20), "The mod's config is outdated. Choose an option:", CreateTextStyle());

                if (GUI.Button(new Rect(10, 120, popupRect.width - 20, 30), "Use Recommended"))
                {
                    ConfigManager.ResetToDefaults();
                }
                if (GUI.Button(new Rect(10, 160, popupRect.width - 20, 30), "Keep Current (May Cause Issues)"))
                {
                    // The version is set before saving, so the written file already carries the
                    // current version. Hiding comes last.
                    ConfigManager.Settings.ConfigVersion = ConfigSettings.CurrentConfigVersion; // Update to current version
                    ConfigManager.SaveToConfigFile();
                    ConfigManager.HideVersionMismatchPopup();
                    if (ConfigManager.Settings.EnableInfoLogging)
                    {
                        DebugLogManager.WriteLog("User chose to keep current config; version updated to match current.", "Info");
                    }
                }
                GUI.EndGroup();
            }
        }

        private GUIStyle CreateSolidStyle(Color color)
        {
            GUIStyle style = new GUIStyle();
            Texture2D tex = new Texture2D(1, 1);
            tex.SetPixel(0, 0, color);
            tex.Apply();
            style.normal.background = tex;
            return style;
        }

        private GUIStyle CreateTextStyle()
        {
            return new GUIStyle(GUI.skin.label) { normal = { textColor = Color.white } };
        }
    }
}
