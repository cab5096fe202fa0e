/*
 * Shows a warning box while ConfigManager.ShowOldModWarningPopup is set, telling the player that
 * an older conflicting mod was found and should be removed. It works like the version popup: Awake
 * centres a 300 by 200 rect once and survives scene loads. OnGUI then draws the box on each GUI
 * event until the OK button calls ConfigManager.HideOldModWarningPopup.
 */
using LongHaulOverhaul.GeneralManagers;
using UnityEngine;

namespace LongHaulOverhaul.Config
{
    public class OldModWarningPopup : MonoBehaviour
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
            popupRect = new Rect((Screen.width - popupWidth) / 2, (Screen.height - popupHeight) / 2, popupWidth, popupHeight);
            if (ConfigManager.Settings.EnableInfoLogging)
            {
                DebugLogManager.WriteLog("OldModWarningPopup instantiated.", "Info");
            }
        }

        private void OnGUI()
        {
            // This log sits before the flag check, and Unity calls OnGUI several times per frame.
            // With verbose logging on, the line is written continuously, even while no popup is
            // showing.
            if (ConfigManager.Settings.EnableVerboseLogging)
            {
                DebugLogManager.WriteLog("OldModWarningPopup OnGUI called.", "Verbose");
            }
            if (ConfigManager.ShowOldModWarningPopup)
            {
                if (ConfigManager.Settings.EnableVerboseLogging)
                {
                    DebugLogManager.WriteLog("Showing old mod warning popup.", "Verbose");
                }
                GUI.BeginGroup(popupRect);
                GUI.Box(new Rect(0, 0, popupRect.width, popupRect.height), "", solidStyle ??= CreateSolidStyle(new Color(0.2f, 0.2f, 0.2f, 0.9f)));
                GUI.Label(new Rect(10, 10, popupRect.width - 20, 20), "Old Mod Version Detected", CreateTextStyle());
                // The 80-high label, together with the wordWrap set in CreateTextStyle, lets this
                // long message wrap over several lines. The version popup's text style lacks
                // wordWrap.
                GUI.Label(new Rect(10, 40, popupRect.width - 20, 80), "An old mod version 'BraleBexsTrailerBrakes' was detected. Please remove it to avoid conflicts.", CreateTextStyle());
                // At y 160 and 30 high, the button ends at 190, inside the 200-high box.
                if (GUI.Button(new Rect(10, 160, popupRect.width - 20, 30), "OK"))
                {
                    ConfigManager.HideOldModWarningPopup();
                    if (ConfigManager.Settings.EnableInfoLogging)
                    {
                        DebugLogManager.WriteLog("User dismissed old mod warning popup.", "Info");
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
            return new GUIStyle(GUI.skin.label) { normal = { textColor = Color.white }, wordWrap = true };
        }
    }
}
