/*
 * Draws the settings menu with Unity's immediate-mode GUI by reflecting over the public instance
 * fields of ConfigSettings that carry a ConfigSettingAttribute. It groups those fields into
 * collapsible sections and hands each one to a slider, key-bind, toggle or dropdown renderer
 * according to its attribute type. Initialize must run before Render: it builds the background
 * styles, fills the static caches of slider text, toggle states, rebinding flags and dropdown and
 * group states, and subscribes OnSettingChanged so that outside changes update those caches. Each
 * Render call lays the sections out from the top with precomputed heights, writes edits straight
 * into ConfigManager.Settings, and then saves the config file. Below the sections, a reset button
 * restores defaults and rebuilds the caches through RefreshGUIState, and a debug viewer lists live
 * logs and saves them under a typed name.
 */
using LongHaulOverhaul.Config;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace LongHaulOverhaul.GeneralManagers
{
    /// <summary>
    /// All state is static and shared by every caller. Render uses GUILayout and GUI calls, so it
    /// only works when called from Unity's OnGUI event handling.
    /// </summary>
    public static class GUIManager
    {
        /// <summary>
        /// Slider text is keyed by the setting's Label, not its field name. RenderSlider also keeps
        /// per-control focus flags here, under "InputBox_&lt;field&gt;_wasFocused", as bool
        /// strings.
        /// </summary>
        private static Dictionary<string, string> textBoxInputs = new Dictionary<string, string>();
        /// <summary>
        /// Toggle states are keyed by field name and hold only the toggles that were visible when
        /// the cache was last rebuilt.
        /// </summary>
        private static Dictionary<string, bool> toggleStates = new Dictionary<string, bool>();
        /// <summary>
        /// Holds true while a key-bind field is waiting for the next key press. Keyed by field
        /// name.
        /// </summary>
        private static Dictionary<string, bool> isRebindingMap = new Dictionary<string, bool>();
        /// <summary>
        /// Holds the key last bound per field name. RenderKeyBind falls back to the field's value
        /// when an entry is missing.
        /// </summary>
        private static Dictionary<string, KeyCode> newKeyBinds = new Dictionary<string, KeyCode>();
        private static GUIStyle layoutStyle;
        private static GUIStyle settingStyle;

        /// <summary>
        /// The log name typed into the debug viewer. It is cleared after a successful save.
        /// </summary>
        private static string debugInput = "";
        private static string placeholderText = "Insert log name here";
        private static string currentPlaceholder = placeholderText;
        /// <summary>
        /// Index into the placeholder stages in UpdatePlaceholderText. It is capped at the last
        /// stage.
        /// </summary>
        private static int placeholderState = 0;
        /// <summary>
        /// Kept across calls so the log list keeps its scroll position from one frame to the next.
        /// </summary>
        private static Vector2 scrollPosition = Vector2.zero;

        /// <summary>
        /// Open flag per dropdown field name. When the flag is true, both the height estimate in
        /// Render and RenderDropdown add one 25-pixel row per option.
        /// </summary>
        private static Dictionary<string, bool> dropdownStates = new Dictionary<string, bool>();
        /// <summary>
        /// Collapsed flag per group name; true means collapsed. Render indexes this dictionary
        /// directly, so every group must have an entry before Render runs.
        /// </summary>
        private static Dictionary<string, bool> groupCollapseStates = new Dictionary<string, bool>();

        public static void Initialize()
        {
            // Settings may still be null here, so logging is guarded. In that case the cache
            // fillers below also leave their dictionaries empty.
            if (ConfigManager.Settings != null && ConfigManager.Settings.EnableInfoLogging)
            {
                DebugLogManager.WriteLog("[GUIManager] Initialization started.", "Info");
            }

            layoutStyle = new GUIStyle();
            SetBackgroundTexture();

            settingStyle = new GUIStyle();
            SetSettingBackgroundTexture();

            // The three cache fillers only add entries for settings that are visible under the
            // current Settings. Hidden ones get no entry, and the renderers fall back to the field
            // values for them.
            InitializeTextBoxInputs();
            InitializeToggleStates();
            InitializeRebindingStates();

            // Every dropdown starts closed, whether or not it is visible.
            var fields = typeof(ConfigSettings).GetFields(BindingFlags.Public | BindingFlags.Instance);
            foreach (var field in fields)
            {
                var attribute = field.GetCustomAttribute<ConfigSettingAttribute>();
                if (attribute != null && attribute.Type == ConfigSettingType.Dropdown)
                {
                    dropdownStates[field.Name] = false;
                }
            }

            // Every distinct group name starts collapsed, so the menu first shows only the section
            // headers.
            var groups = fields
                .Where(f => f.GetCustomAttribute<ConfigSettingAttribute>() != null)
                .Select(f => f.GetCustomAttribute<ConfigSettingAttribute>().Group)
                .Distinct();
            foreach (var group in groups)
            {
                groupCollapseStates[group] = true;
            }

            // The handler is subscribed only here. RefreshGUIState rebuilds the caches but does
            // not subscribe again.
            ConfigManager.SettingChanged += OnSettingChanged;

            if (ConfigManager.Settings != null && ConfigManager.Settings.EnableInfoLogging)
            {
                DebugLogManager.WriteLog("[GUIManager] Initialization completed.", "Info");
            }
        }

        /// <summary>
        /// Clear also removes the sliders' "_wasFocused" flags, so every slider's focus tracking
        /// starts over after a refresh.
        /// </summary>
        private static void InitializeTextBoxInputs()
        {
            textBoxInputs.Clear();
            FieldInfo[] fields = typeof(ConfigSettings).GetFields(BindingFlags.Public | BindingFlags.Instance);
            foreach (var field in fields)
            {
                var attribute = field.GetCustomAttribute<ConfigSettingAttribute>();
                if (attribute != null && ConfigManager.Settings != null &&
                    attribute.Type == ConfigSettingType.Slider && attribute.IsVisible(ConfigManager.Settings))
                {
                    string label = attribute.Label;
                    // The unboxing cast requires slider fields to be declared float. Any other
                    // type throws InvalidCastException.
                    float currentValue = (float)field.GetValue(ConfigManager.Settings);
                    // Two decimals, so a value of 1.5 is shown as "1.50".
                    textBoxInputs[label] = currentValue.ToString("F2");
                }
            }
        }

        private static void InitializeToggleStates()
        {
            toggleStates.Clear();
            FieldInfo[] fields = typeof(ConfigSettings).GetFields(BindingFlags.Public | BindingFlags.Instance);
            foreach (var field in fields)
            {
                var attribute = field.GetCustomAttribute<ConfigSettingAttribute>();
                if (attribute != null && attribute.Type == ConfigSettingType.Toggle &&
                    ConfigManager.Settings != null && attribute.IsVisible(ConfigManager.Settings))
                {
                    // The cast requires toggle fields to be bool.
                    bool currentValue = (bool)field.GetValue(ConfigManager.Settings);
                    toggleStates[field.Name] = currentValue;
                }
            }
        }

        private static void InitializeRebindingStates()
        {
            isRebindingMap.Clear();
            newKeyBinds.Clear();

            FieldInfo[] fields = typeof(ConfigSettings).GetFields(BindingFlags.Public | BindingFlags.Instance);
            foreach (var field in fields)
            {
                var attribute = field.GetCustomAttribute<ConfigSettingAttribute>();
                if (attribute != null && attribute.Type == ConfigSettingType.KeyBind &&
                    ConfigManager.Settings != null && attribute.IsVisible(ConfigManager.Settings))
                {
                    // Rebinding always starts disarmed, and the cached key starts as the field's
                    // current KeyCode.
                    isRebindingMap[field.Name] = false;
                    KeyCode currentValue = (KeyCode)field.GetValue(ConfigManager.Settings);
                    newKeyBinds[field.Name] = currentValue;
                }
            }
        }

        private static void SetBackgroundTexture()
        {
            // A single tinted pixel, which the style stretches to fill each section area behind
            // the controls.
            Texture2D bgTexture = new Texture2D(1, 1);
            bgTexture.SetPixel(0, 0, new Color(0.3f, 0.3f, 0.3f, 0.5f));
            // Apply uploads the SetPixel change to the texture. Without it, the pixel would not
            // show the tint.
            bgTexture.Apply();
            layoutStyle.normal.background = bgTexture;
        }

        private static void SetSettingBackgroundTexture()
        {
            Texture2D settingBgTexture = new Texture2D(1, 1);
            settingBgTexture.SetPixel(0, 0, new Color(0.15f, 0.15f, 0.15f, 0.8f));
            settingBgTexture.Apply();
            settingStyle.normal.background = settingBgTexture;
            // The 5-pixel padding keeps each setting's controls off the edges of its dark box.
            settingStyle.padding = new RectOffset(5, 5, 5, 5);
        }

        /// <summary>
        /// Looks up the cached slider text by label. It returns false and sets the output to null
        /// when no entry exists, for example for a slider that was hidden at the last refresh.
        /// </summary>
        public static bool GetFormattedValue(string label, out string formattedValue)
        {
            if (textBoxInputs != null && textBoxInputs.TryGetValue(label, out formattedValue))
            {
                return true;
            }
            formattedValue = null;
            return false;
        }

        /// <summary>
        /// Called after a reset, so the caches pick up the default values. Unlike Initialize, it
        /// clears the group map first, which drops stale group names and collapses every section
        /// again.
        /// </summary>
        public static void RefreshGUIState()
        {
            if (ConfigManager.Settings != null && ConfigManager.Settings.EnableInfoLogging)
            {
                DebugLogManager.WriteLog("[GUIManager] Refreshing GUI state...", "Info");
            }

            InitializeTextBoxInputs();
            InitializeToggleStates();
            InitializeRebindingStates();

            FieldInfo[] fields = typeof(ConfigSettings).GetFields(BindingFlags.Public | BindingFlags.Instance);
            foreach (var field in fields)
            {
                var attribute = field.GetCustomAttribute<ConfigSettingAttribute>();
                if (attribute != null && attribute.Type == ConfigSettingType.Dropdown)
                {
                    // Open dropdowns are closed, so their option rows vanish along with any stale
                    // height.
                    dropdownStates[field.Name] = false;
                }
            }

            var groups = fields
                .Where(f => f.GetCustomAttribute<ConfigSettingAttribute>() != null)
                .Select(f => f.GetCustomAttribute<ConfigSettingAttribute>().Group)
                .Distinct();
            groupCollapseStates.Clear();
            foreach (var group in groups)
            {
                groupCollapseStates[group] = true;
            }

            if (ConfigManager.Settings != null && ConfigManager.Settings.EnableInfoLogging)
            {
                DebugLogManager.WriteLog("[GUIManager] GUI state refreshed.", "Info");
            }
        }

        /// <summary>
        /// Mirrors a change made elsewhere into the GUI caches. Unknown field names and fields
        /// without the attribute are ignored, and newValue must be boxed as the field's own type,
        /// or the cast throws.
        /// </summary>
        private static void OnSettingChanged(string fieldName, object newValue)
        {
            if (ConfigManager.Settings == null) return;

            FieldInfo field = typeof(ConfigSettings).GetField(fieldName);
            if (field == null) return;

            var attribute = field.GetCustomAttribute<ConfigSettingAttribute>();
            if (attribute == null) return;

            switch (attribute.Type)
            {
                case ConfigSettingType.Toggle:
                    toggleStates[fieldName] = (bool)newValue;
                    break;

                case ConfigSettingType.Slider:
                    string label = attribute.Label;
                    // Sliders are cached under their label, the same key RenderSlider and
                    // GetFormattedValue use.
                    textBoxInputs[label] = ((float)newValue).ToString("F2");
                    break;

                case ConfigSettingType.Dropdown:
                    // Dropdown values go into textBoxInputs under the field name, and the list is
                    // closed.
                    textBoxInputs[fieldName] = (string)newValue;
                    dropdownStates[fieldName] = false;
                    break;

                case ConfigSettingType.KeyBind:
                    newKeyBinds[fieldName] = (KeyCode)newValue;
                    // Receiving a key-bind change also ends any pending rebind for that field.
                    isRebindingMap[fieldName] = false;
                    break;
            }

            if (ConfigManager.Settings.EnableInfoLogging)
            {
                DebugLogManager.WriteLog($"[GUIManager] Updated GUI state for {fieldName}: {newValue}", "Info");
            }
        }

        /// <summary>
        /// Draws the whole menu for one GUI event. Sections are stacked from y = 10, then the reset
        /// button and debug viewer follow, and the config is saved at the end of every call.
        /// </summary>
        public static void Render()
        {
            // With no settings loaded, only a notice is drawn, and nothing is saved.
            if (ConfigManager.Settings == null)
            {
                GUILayout.Label("ConfigManager.Settings is null!");
                return;
            }

            if (ConfigManager.Settings.EnableVerboseLogging)
            {
                DebugLogManager.WriteLog("[GUIManager] Render started.", "Verbose");
            }

            // When a style has no background texture, it is rebuilt before drawing, so the section
            // boxes never render without their tint.
            if (layoutStyle == null || layoutStyle.normal.background == null)
            {
                SetBackgroundTexture();
            }
            if (settingStyle == null || settingStyle.normal.background == null)
            {
                SetSettingBackgroundTexture();
            }

            float posY = 10;
            // Fields are read by reflection on every call, and their declaration order from
            // GetFields is the display order.
            var fields = typeof(ConfigSettings).GetFields(BindingFlags.Public | BindingFlags.Instance)
                .Where(f => f.GetCustomAttribute<ConfigSettingAttribute>() != null)
                .ToList();

            // Only consecutive fields with the same group are merged. If two fields of one group
            // are separated by another group, they form two sections, and both sections share one
            // collapse flag.
            var groupedFields = new List<(string Group, List<FieldInfo> Fields)>();
            string currentGroup = null;
            List<FieldInfo> currentGroupFields = null;
            foreach (var field in fields)
            {
                var attribute = field.GetCustomAttribute<ConfigSettingAttribute>();
                if (currentGroup != attribute.Group)
                {
                    if (currentGroup != null)
                    {
                        groupedFields.Add((currentGroup, currentGroupFields));
                    }
                    currentGroup = attribute.Group;
                    currentGroupFields = new List<FieldInfo>();
                }
                currentGroupFields.Add(field);
            }
            if (currentGroup != null)
            {
                groupedFields.Add((currentGroup, currentGroupFields));
            }

            foreach (var (group, groupFields) in groupedFields)
            {
                // Indexing throws KeyNotFoundException for a group missing from
                // groupCollapseStates, so Initialize or RefreshGUIState must have run first.
                bool isCollapsed = groupCollapseStates[group];

                // The height must be known before BeginArea, so it is summed from the fixed
                // heights the renderers return: 40 for the header, 80 per slider, 60 per key bind,
                // 40 per toggle, and 70 per dropdown plus 25 per option when open. For example, an
                // expanded group with two sliders and one toggle is 40 + 160 + 40 = 240 tall.
                float estimatedAreaHeight = 40;
                if (!isCollapsed)
                {
                    foreach (var field in groupFields)
                    {
                        var attribute = field.GetCustomAttribute<ConfigSettingAttribute>();
                        if (attribute.IsVisible(ConfigManager.Settings))
                        {
                            if (attribute.Type == ConfigSettingType.Slider)
                            {
                                estimatedAreaHeight += 80;
                            }
                            else if (attribute.Type == ConfigSettingType.KeyBind)
                            {
                                estimatedAreaHeight += 60;
                            }
                            else if (attribute.Type == ConfigSettingType.Toggle)
                            {
                                estimatedAreaHeight += 40;
                            }
                            else if (attribute.Type == ConfigSettingType.Dropdown)
                            {
                                estimatedAreaHeight += 70;
                                if (dropdownStates.ContainsKey(field.Name) && dropdownStates[field.Name])
                                {
                                    string[] options = GetDropdownOptions(field.Name);
                                    estimatedAreaHeight += options.Length * 25;
                                }
                            }
                        }
                    }
                }

                // Every section is 410 wide at x = 10. The setting areas drawn inside it are
                // positioned relative to this area.
                GUILayout.BeginArea(new Rect(10, posY, 410, estimatedAreaHeight), layoutStyle);
                GUIStyle groupHeaderStyle = new GUIStyle(GUI.skin.button)
                {
                    fontStyle = FontStyle.Bold,
                    normal = { textColor = Color.white },
                    alignment = TextAnchor.MiddleLeft,
                    padding = new RectOffset(10, 0, 0, 0)
                };

                // The arrow shows the state at the start of this call.
                if (GUILayout.Button((isCollapsed ? "▶ " : "▼ ") + group, groupHeaderStyle, GUILayout.Width(400), GUILayout.Height(30)))
                {
                    // isCollapsed was read before the click, so the section keeps its old layout
                    // for the rest of this call and changes on the next one.
                    groupCollapseStates[group] = !isCollapsed;
                    if (ConfigManager.Settings.EnableInfoLogging)
                    {
                        DebugLogManager.WriteLog($"[GUIManager] Group {group} toggled to: {(isCollapsed ? "expanded" : "collapsed")}", "Info");
                    }
                }

                // The first setting starts just below the 30-pixel header button. Each renderer
                // returns the y where the next setting starts.
                float settingPosY = 40;

                if (!isCollapsed)
                {
                    foreach (var field in groupFields)
                    {
                        var attribute = field.GetCustomAttribute<ConfigSettingAttribute>();
                        if (attribute == null) continue;

                        // Hidden settings are skipped here, just as in the height estimate, so the
                        // drawn content matches the area's size.
                        if (!attribute.IsVisible(ConfigManager.Settings)) continue;

                        if (ConfigManager.Settings.EnableVerboseLogging)
                        {
                            DebugLogManager.WriteLog($"[GUIManager] Rendering field: {field.Name} ({attribute.Type}) in group: {group}", "Verbose");
                        }

                        switch (attribute.Type)
                        {
                            case ConfigSettingType.Slider:
                                settingPosY = RenderSlider(field, attribute, settingPosY);
                                break;
                            case ConfigSettingType.KeyBind:
                                settingPosY = RenderKeyBind(field, attribute, settingPosY);
                                break;
                            case ConfigSettingType.Toggle:
                                settingPosY = RenderToggle(field, attribute, settingPosY);
                                break;
                            case ConfigSettingType.Dropdown:
                                settingPosY = RenderDropdown(field, attribute, settingPosY);
                                break;
                        }
                    }
                }

                GUILayout.EndArea();
                // A 10-pixel gap between sections. For the 240-tall example, the next section
                // starts 250 below this one.
                posY += estimatedAreaHeight + 10;
            }

            RenderResetButton(posY);
            // The reset area is 30 tall, and 10 more pixels are left before the debug viewer.
            posY += 40;
            RenderDebugViewer(posY);

            // Every Render call saves the file, which persists direct field writes such as key
            // binds and typed slider values. A failed save is logged and does not stop drawing.
            try
            {
                ConfigManager.SaveToConfigFile();
            }
            catch (Exception ex)
            {
                DebugLogManager.WriteLog($"[GUIManager] Failed to save config during Render: {ex.Message}", "Error");
            }

            if (ConfigManager.Settings.EnableVerboseLogging)
            {
                DebugLogManager.WriteLog("[GUIManager] Render completed and configurations saved.", "Verbose");
            }
        }

        /// <summary>
        /// Draws one slider with a text box under it and keeps the two in sync. Text is committed
        /// with clamping when the box loses focus or Return is pressed, and is applied live while
        /// it is focused. Returns posY + 80.
        /// </summary>
        private static float RenderSlider(FieldInfo field, ConfigSettingAttribute attribute, float posY)
        {
            string label = attribute.Label;
            float minValue = attribute.Min;
            float maxValue = attribute.Max;

            float currentValue = (float)field.GetValue(ConfigManager.Settings);
            string controlName = "InputBox_" + field.Name;

            float sliderValue = currentValue;
            // The cached text is preferred over the field value, so partly typed text survives
            // between calls.
            string inputValue = textBoxInputs.ContainsKey(label) ? textBoxInputs[label] : currentValue.ToString("F2");

            bool isFocused = GUI.GetNameOfFocusedControl() == controlName;
            // True on both mouse-up and mouse-down events.
            bool isMouseUpOrDown = Event.current.type == EventType.MouseUp || Event.current.type == EventType.MouseDown;

            // The focus state from the previous call is stored as a string in textBoxInputs.
            // Comparing it with the current focus detects the call where the box has just lost
            // focus.
            if (!textBoxInputs.ContainsKey(controlName + "_wasFocused"))
            {
                textBoxInputs[controlName + "_wasFocused"] = "false";
            }
            bool wasFocused = bool.Parse(textBoxInputs[controlName + "_wasFocused"]);
            textBoxInputs[controlName + "_wasFocused"] = isFocused.ToString();

            GUILayout.BeginArea(new Rect(0, posY, 410, 80), settingStyle);
            GUILayout.BeginVertical();
            GUILayout.Label(label, GUILayout.Height(20));

            GUILayout.BeginHorizontal();
            GUILayout.Label(minValue.ToString("0.00"), GUILayout.Width(50));
            // The slider always starts from the field's value. Its returned position is only
            // applied on mouse events below.
            float newSliderValue = GUILayout.HorizontalSlider(sliderValue, minValue, maxValue, GUILayout.Width(270));
            GUILayout.Label(maxValue.ToString("0.00"), GUILayout.Width(50));
            GUILayout.EndHorizontal();

            // On the first call after the box loses focus, the cached text is committed.
            if (wasFocused && !isFocused)
            {
                if (float.TryParse(inputValue, out float typedValue))
                {
                    // Leading zeros are stripped, and a bare fraction gets one zero back: "007.5"
                    // becomes "7.5" and "00.5" becomes "0.5". For "0", the result is empty and
                    // fails to parse, so the first parse result of 0 is kept.
                    string sanitized = inputValue.TrimStart('0');
                    if (sanitized.StartsWith(".")) sanitized = "0" + sanitized;
                    if (float.TryParse(sanitized, out float leadingZeroValue))
                    {
                        typedValue = leadingZeroValue;
                    }
                    // The value is clamped to the attribute's range. With Min 0 and Max 2, typing
                    // "5" commits 2 and shows "2.00".
                    sliderValue = Mathf.Clamp(typedValue, minValue, maxValue);
                    textBoxInputs[label] = sliderValue.ToString("F2");
                    field.SetValue(ConfigManager.Settings, sliderValue);
                }
                else
                {
                    // Text that does not parse is replaced by the field's current value, formatted
                    // with two decimals.
                    textBoxInputs[label] = sliderValue.ToString("F2");
                }
                inputValue = textBoxInputs[label];
            }

            // On any mouse down or up event during this call, the slider position becomes the new
            // value and overwrites the text box, whether or not the click was on this slider.
            if (isMouseUpOrDown)
            {
                sliderValue = newSliderValue;
                inputValue = sliderValue.ToString("F2");
                textBoxInputs[label] = inputValue;
                field.SetValue(ConfigManager.Settings, sliderValue);
            }

            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            // The name must be set immediately before the TextField, so that
            // GetNameOfFocusedControl can match this box by controlName.
            GUI.SetNextControlName(controlName);
            string newInputValue = GUILayout.TextField(inputValue, GUILayout.Width(100), GUILayout.Height(20));
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            // Return commits the text in the same way as losing focus. Clearing focus then makes
            // the next call run the blur commit again, this time on text that is already clamped.
            if (isFocused && Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Return)
            {
                if (float.TryParse(newInputValue, out float typedValue))
                {
                    string sanitized = newInputValue.TrimStart('0');
                    if (sanitized.StartsWith(".")) sanitized = "0" + sanitized;
                    if (float.TryParse(sanitized, out float leadingZeroValue))
                    {
                        typedValue = leadingZeroValue;
                    }
                    sliderValue = Mathf.Clamp(typedValue, minValue, maxValue);
                    textBoxInputs[label] = sliderValue.ToString("F2");
                    field.SetValue(ConfigManager.Settings, sliderValue);
                }
                else
                {
                    textBoxInputs[label] = sliderValue.ToString("F2");
                }
                inputValue = textBoxInputs[label];
                GUI.FocusControl(null);
                // Using the event stops other controls from also reacting to this Return press.
                Event.current.Use();
            }

            if (isFocused)
            {
                // The text box's editor state is fetched, so the cursor can be moved when
                // characters are removed.
                TextEditor editor = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl);
                int cursorPos = editor.cursorIndex;

                string filtered = "";
                int removedBeforeCursor = 0;
                // The text is written and parsed with the current culture's separator, which may
                // be a comma.
                char separator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator[0];

                // Only digits and the first decimal separator are kept. For example, "1a2.3.4"
                // becomes "12.34", and a minus sign is removed, so negative values cannot be typed.
                for (int i = 0; i < newInputValue.Length; i++)
                {
                    char c = newInputValue[i];
                    if (char.IsDigit(c) || c == separator)
                    {
                        if (c == separator && filtered.IndexOf(separator) >= 0) continue;
                        filtered += c;
                    }
                }

                if (filtered != newInputValue)
                {
                    // Positions are compared one by one between the old and the filtered text, and
                    // each mismatch before the cursor moves it left once. For "1a2" with the
                    // cursor at 2, filtering gives "12": position 1 mismatches, so the cursor
                    // moves to 1.
                    for (int i = 0; i < newInputValue.Length; i++)
                    {
                        bool isValidChar = i < filtered.Length && newInputValue[i] == filtered[i];
                        if (!isValidChar)
                        {
                            if (i < cursorPos) removedBeforeCursor++;
                        }
                    }

                    newInputValue = filtered;
                    editor.cursorIndex = Mathf.Max(0, cursorPos - removedBeforeCursor);
                    editor.selectIndex = editor.cursorIndex;
                }

                textBoxInputs[label] = newInputValue;

                // While the box is focused, a parsed value above Max is capped immediately. A
                // value below Min is written as typed until the next commit clamps it: with Min 1,
                // typing "0.5" sets 0.5 until Return or loss of focus raises it to 1. Empty or
                // unparsable text leaves the field unchanged.
                if (float.TryParse(newInputValue, out float parsedValue))
                {
                    if (parsedValue > maxValue)
                    {
                        sliderValue = maxValue;
                        textBoxInputs[label] = sliderValue.ToString("F2");
                        field.SetValue(ConfigManager.Settings, sliderValue);
                    }
                    else
                    {
                        sliderValue = parsedValue;
                        textBoxInputs[label] = newInputValue;
                        field.SetValue(ConfigManager.Settings, sliderValue);
                    }
                }
            }

            GUILayout.EndVertical();
            GUILayout.EndArea();
            // This must match the 80 added per slider in Render's height estimate.
            return posY + 80;
        }

        /// <summary>
        /// Shows the bound key and a Rebind button. Once armed, the next key press becomes the new
        /// binding. Returns posY + 60.
        /// </summary>
        private static float RenderKeyBind(FieldInfo field, ConfigSettingAttribute attribute, float posY)
        {
            string label = attribute.Label;

            bool isRebinding = isRebindingMap.ContainsKey(field.Name) ? isRebindingMap[field.Name] : false;
            KeyCode currentKey = (KeyCode)field.GetValue(ConfigManager.Settings);
            KeyCode newKey = newKeyBinds.ContainsKey(field.Name) ? newKeyBinds[field.Name] : currentKey;

            GUILayout.BeginArea(new Rect(0, posY, 410, 60), settingStyle);
            GUILayout.BeginVertical();
            // The label shows the field's value, not the cached newKeyBinds entry.
            GUILayout.Label($"{label}: {currentKey}", GUILayout.Height(20));

            if (!isRebinding)
            {
                if (GUILayout.Button("Rebind " + label, GUILayout.Width(400), GUILayout.Height(25)))
                {
                    // Arming only sets the flag. From the next call on, this control shows the
                    // prompt and watches key events.
                    isRebindingMap[field.Name] = true;
                }
            }
            else
            {
                GUILayout.Label("Press a key...", GUILayout.Height(20));
                Event e = Event.current;
                // The first KeyDown with a real key code is accepted, whatever key it is. The new
                // value is written to the field here and saved by the save at the end of Render.
                if (e.type == EventType.KeyDown && e.keyCode != KeyCode.None)
                {
                    newKey = e.keyCode;
                    field.SetValue(ConfigManager.Settings, newKey);
                    newKeyBinds[field.Name] = newKey;
                    isRebindingMap[field.Name] = false;
                }
            }

            GUILayout.EndVertical();
            GUILayout.EndArea();
            return posY + 60;
        }

        /// <summary>
        /// Draws a single button that shows the state in green (ON) or red (OFF) and flips the
        /// state when clicked. Returns posY + 40.
        /// </summary>
        private static float RenderToggle(FieldInfo field, ConfigSettingAttribute attribute, float posY)
        {
            string label = attribute.Label;
            // The cached state is preferred. The field value is read only when no cache entry
            // exists, such as for a toggle that was hidden at the last refresh.
            bool currentState = toggleStates.ContainsKey(field.Name) ? toggleStates[field.Name] : (bool)field.GetValue(ConfigManager.Settings);

            GUILayout.BeginArea(new Rect(0, posY, 410, 40), settingStyle);
            GUILayout.BeginVertical();

            string stateText = currentState ? label + ": ON" : label + ": OFF";
            Color textColor = currentState ? Color.green : Color.red;

            GUIStyle toggleStyle = new GUIStyle(GUI.skin.button)
            {
                normal = { textColor = textColor },
                fontStyle = FontStyle.Bold
            };

            if (GUILayout.Button(stateText, toggleStyle, GUILayout.Width(400), GUILayout.Height(25)))
            {
                currentState = !currentState;
                toggleStates[field.Name] = currentState;
                field.SetValue(ConfigManager.Settings, currentState);
                // A toggle change is saved and announced immediately, without waiting for the
                // end-of-Render save.
                ConfigManager.SaveToConfigFile();
                ConfigManager.NotifySettingChanged(field.Name, currentState);
            }

            GUILayout.Space(10);
            GUILayout.EndVertical();
            GUILayout.EndArea();
            return posY + 40;
        }

        /// <summary>
        /// Maps a dropdown field name to its option array in ConfigSettings. Any other name logs a
        /// warning each time it is called and gets the single option "None".
        /// </summary>
        private static string[] GetDropdownOptions(string fieldName)
        {
            switch (fieldName)
            {
                case "AutoShiftMode":
                    return ConfigSettings.AutoShiftModeOptions;
                case "WheelGraphicsLevel":
                    return ConfigSettings.WheelGraphicsOptions;
                case "WheelPhysicsLevel":
                    return ConfigSettings.WheelPhysicsOptions;
                case "GroundNoisesLevel":
                    return ConfigSettings.GroundNoisesOptions;
                default:
                    if (ConfigManager.Settings.EnableWarningLogging)
                    {
                        DebugLogManager.WriteLog($"[GUIManager] No options defined for dropdown '{fieldName}'", "Warning");
                    }
                    return new[] { "None" };
            }
        }

        /// <summary>
        /// Draws a label, a button with the current value that opens and closes the list, and one
        /// button per option while open. Returns posY plus the height it used.
        /// </summary>
        private static float RenderDropdown(FieldInfo field, ConfigSettingAttribute attribute, float posY)
        {
            string label = attribute.Label;
            string currentValue = (string)field.GetValue(ConfigManager.Settings);
            bool isOpen = dropdownStates.ContainsKey(field.Name) && dropdownStates[field.Name];

            string[] options = GetDropdownOptions(field.Name);
            // A value that is not among the options is replaced with the first option, or "None"
            // if there are no options, and written back to the field. The end-of-Render save then
            // persists it.
            if (options.Length == 0 || !options.Contains(currentValue))
            {
                currentValue = options.Length > 0 ? options[0] : "None";
                field.SetValue(ConfigManager.Settings, currentValue);
                if (ConfigManager.Settings.EnableWarningLogging)
                {
                    DebugLogManager.WriteLog($"[GUIManager] Invalid or missing value for dropdown '{field.Name}'. Set to '{currentValue}'.", "Warning");
                }
            }

            // This must match Render's estimate. For example, three options make an open dropdown
            // 70 + 3 × 25 = 145 tall.
            float estimatedHeight = isOpen ? 70 + options.Length * 25 : 70;

            GUILayout.BeginArea(new Rect(0, posY, 410, estimatedHeight), settingStyle);
            GUILayout.BeginVertical();
            GUILayout.Label(label, GUILayout.Height(20));

            if (GUILayout.Button(currentValue, GUILayout.Width(390), GUILayout.Height(20)))
            {
                // Opening takes effect on the next call, because isOpen was read before the click.
                dropdownStates[field.Name] = !isOpen;
            }

            if (isOpen)
            {
                foreach (var option in options)
                {
                    if (GUILayout.Button(option, GUILayout.Width(390), GUILayout.Height(20)))
                    {
                        // Choosing an option writes it, closes the list, and saves immediately.
                        field.SetValue(ConfigManager.Settings, option);
                        dropdownStates[field.Name] = false;
                        ConfigManager.SaveToConfigFile();
                        ConfigManager.NotifySettingChanged(field.Name, option);
                    }
                    GUILayout.Space(5);
                }
            }
            else
            {
                // When closed, spacing keeps the layout the same height as the fixed 70-pixel
                // area.
                GUILayout.Space(10);
            }

            GUILayout.EndVertical();
            GUILayout.EndArea();
            return posY + estimatedHeight;
        }

        /// <summary>
        /// Draws the reset button in its own 30-pixel area at the given y.
        /// </summary>
        private static void RenderResetButton(float posY)
        {
            GUILayout.BeginArea(new Rect(10, posY, 410, 30), layoutStyle);
            if (GUILayout.Button("Reset to Defaults", GUILayout.Width(400), GUILayout.Height(25)))
            {
                ConfigManager.ResetToDefaults();
                // After a reset, the caches still hold the old slider text and toggle states, so
                // they must be rebuilt. This also collapses every section.
                RefreshGUIState();
            }
            GUILayout.EndArea();
        }

        /// <summary>
        /// Draws the log-name box with its placeholder, a Save Log button, and a 200-pixel scroll
        /// view of the live logs, all in one 270-tall area.
        /// </summary>
        private static void RenderDebugViewer(float posY)
        {
            GUILayout.BeginArea(new Rect(10, posY, 410, 270), layoutStyle);
            GUILayout.BeginVertical();
            GUILayout.Label("Debug Log Viewer", GUILayout.Width(400), GUILayout.Height(20));

            GUILayout.BeginHorizontal();
            // GetRect reserves 250×25 in the horizontal layout. The text field and the placeholder
            // are then drawn at absolute positions inside that space, shifted 4 pixels.
            Rect textFieldRect = GUILayoutUtility.GetRect(250, 25);
            textFieldRect.x += 4;
            textFieldRect.y += 4;

            // The placeholder is shown only while the box is empty and not focused.
            if (string.IsNullOrEmpty(debugInput) && GUI.GetNameOfFocusedControl() != "LogNameInput")
            {
                GUI.Label(
                    new Rect(textFieldRect.x + 5, textFieldRect.y + 4, textFieldRect.width, textFieldRect.height),
                    currentPlaceholder,
                    new GUIStyle(GUI.skin.label)
                    {
                        normal = { textColor = Color.white },
                        fontStyle = FontStyle.Italic
                    }
                );
            }

            GUI.SetNextControlName("LogNameInput");
            debugInput = GUI.TextField(
                new Rect(textFieldRect.x, textFieldRect.y, textFieldRect.width, textFieldRect.height),
                debugInput
            );

            GUILayout.Space(5);

            if (GUILayout.Button("Save Log", GUILayout.Width(100), GUILayout.Height(25)))
            {
                // A blank or whitespace-only name does not save. Instead, the placeholder moves to
                // its next stage.
                if (string.IsNullOrWhiteSpace(debugInput))
                {
                    UpdatePlaceholderText();
                }
                else
                {
                    // After a save, the box is cleared and the placeholder goes back to its first
                    // stage.
                    DebugLogManager.SaveManualLog(debugInput);
                    debugInput = "";
                    ResetPlaceholderText();
                }
            }
            GUILayout.EndHorizontal();

            GUILayout.Space(6);

            scrollPosition = GUILayout.BeginScrollView(scrollPosition, GUILayout.Width(400), GUILayout.Height(200));
            // The live log list is fetched on every call, and each entry is drawn as its own label
            // 370 wide.
            List<string> liveLogs = DebugLogManager.GetLiveLogs();
            foreach (string log in liveLogs)
            {
                GUILayout.Label(log, GUILayout.Width(370));
            }
            GUILayout.EndScrollView();

            GUILayout.EndVertical();
            GUILayout.EndArea();
        }

        /// <summary>
        /// Each blank save shows the stage at placeholderState and then advances it. The first
        /// press shows the default text again, the second shows "Please enter a name!", and the
        /// last stage repeats from then on.
        /// </summary>
        private static void UpdatePlaceholderText()
        {
            string[] placeholderStages = {
                "Insert log name here",
                "Please enter a name!",
                "COME ON!!!",
                "Seriously?",
                "I'M WAITING!!!",
                "WHY IS THIS SO HARD?!",
                "JUST TYPE SOMETHING!!!",
                "IS THIS A JOKE?!",
                "STOP PRESSING THE BUTTON!!!",
                "ARRRRRGHHHH!!!",
                "NOW I'M GETTING ANGRY!!!",
                "FOR THE LOVE OF CODE!!!",
                "WHY DO YOU HATE ME?!",
                "JUST TYPE ALREADY!!!",
                "I CAN'T BELIEVE THIS!!!",
                "THIS IS NOT A DRILL!!!",
                "STOP IGNORING ME!!!",
                "IS IT SO HARD?!",
                "WHY DO YOU ENJOY THIS?!",
                "I'M GOING CRAZY HERE!!!",
                "LOG OR PERISH!!!",
                "MY PATIENCE IS ENDING!!!",
                "ARE YOU TESTING ME?!",
                "WHY WON'T YOU LOG?!",
                "OH COME ON, SERIOUSLY?!",
                "I'M DONE WITH YOU!!!",
                "I GIVE UP...",
                "YOU WIN!!!"
            };
            currentPlaceholder = placeholderStages[Math.Min(placeholderState, placeholderStages.Length - 1)];
            placeholderState++;
            // The index is capped so it never goes past the last stage.
            placeholderState = Math.Min(placeholderState, placeholderStages.Length - 1);
        }

        /// <summary>
        /// Restores the default placeholder text and starts the stages again from the first.
        /// </summary>
        private static void ResetPlaceholderText()
        {
            currentPlaceholder = placeholderText;
            placeholderState = 0;
        }
    }
}
