/*
 * Plain stand-in for the Unity engine's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUISkin,
 * GUIUtility, Event, TextEditor), written from the mod's calls. It draws no pixels: each OnGUI
 * pass collects the text that labels, boxes, buttons ([label]), text fields ({text}) and sliders
 * (<value>) show into a text screen the host reads through EngineHost. Host clicks, typing and key
 * presses arrive as events in the next frame's passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        KeyDown = 4,
        Repaint = 7,
        Used = 12
    }

    public enum FontStyle
    {
        Normal,
        Bold,
        Italic
    }

    public enum TextAnchor
    {
        UpperLeft,
        /// <summary>
        /// MiddleLeft is 1 here, but Unity's enum runs UpperLeft, UpperCenter, UpperRight,
        /// MiddleLeft, so MiddleLeft is 3 there; this matters only where the value is cast to a
        /// number.
        /// </summary>
        MiddleLeft
    }

    public class Event
    {
        public static Event current { get; internal set; }

        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }

        /// <summary>The label the host clicked, for a mouse event.</summary>
        internal string ClickedLabel;

        public void Use() => type = EventType.Used;
    }

    public class GUIStyleState
    {
        public Color textColor = Color.white;
        public Texture2D background;

        internal GUIStyleState Copy() => new GUIStyleState { textColor = textColor, background = background };
    }

    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public GUIStyleState normal = new GUIStyleState();
        public RectOffset padding = new RectOffset();

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            if (other == null)
            {
                return;
            }
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            normal = other.normal.Copy();
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
        public GUIStyle box = new GUIStyle();
        public GUIStyle button = new GUIStyle();
    }

    /// <summary>A layout size hint; the text screen has no layout, so it holds nothing.</summary>
    public sealed class GUILayoutOption
    {
    }

    public class TextEditor
    {
        public int cursorIndex;
        public int selectIndex;
    }

    public static class GUIUtility
    {
        private static readonly Dictionary<(Type, int), object> stateObjects = new Dictionary<(Type, int), object>();

        public static int keyboardControl
        {
            get => string.IsNullOrEmpty(GUI.FocusedName) ? 0 : (GUI.FocusedName.GetHashCode() & 0x7fffffff) | 1;
            // Any nonzero value is ignored in this stub, whereas Unity moves keyboard focus to
            // that control ID. The getter returns a number built from the focused name's hash,
            // made odd so it is never 0, not a real control ID.
            set
            {
                if (value == 0)
                {
                    GUI.FocusControl(null);
                }
            }
        }

        public static object GetStateObject(Type t, int controlID)
        {
            if (!stateObjects.TryGetValue((t, controlID), out object state))
            {
                state = Activator.CreateInstance(t);
                stateObjects[(t, controlID)] = state;
            }
            return state;
        }

        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            GUI.matrix = GUI.matrix * Matrix4x4.TRS(new Vector3(pivotPoint.x, pivotPoint.y, 0f), Quaternion.Euler(0f, 0f, angle), Vector3.one)
                * Matrix4x4.TRS(new Vector3(-pivotPoint.x, -pivotPoint.y, 0f), Quaternion.identity, Vector3.one);
        }
    }

    public static class GUI
    {
        internal static List<string> Screen = new List<string>();
        private static List<string> building = new List<string>();
        private static readonly List<string> lineItems = new List<string>();
        private static int horizontalDepth;
        private static readonly Stack<int> columnSaved = new Stack<int>();
        private static readonly List<Event> pendingEvents = new List<Event>();
        private static readonly Dictionary<string, string> typed = new Dictionary<string, string>();
        private static string nextControlName;
        internal static string FocusedName;
        private static readonly Regex richText = new Regex("</?(color|b|i|size)[^>]*>");

        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; set; } = new GUISkin();
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        internal static void ResetHost()
        {
            Screen = new List<string>();
            building = new List<string>();
            lineItems.Clear();
            pendingEvents.Clear();
            typed.Clear();
            nextControlName = null;
            FocusedName = null;
            horizontalDepth = 0;
            columnSaved.Clear();
            Event.current = null;
        }

        internal static void HostClick(string label) =>
            pendingEvents.Add(new Event { type = EventType.MouseUp, ClickedLabel = label });

        internal static void HostType(string controlName, string text)
        {
            typed[controlName] = text;
            FocusedName = controlName;
        }

        internal static void HostPress(KeyCode key)
        {
            pendingEvents.Add(new Event { type = EventType.KeyDown, keyCode = key });
        }

        /// <summary>Runs one pass per pending host event, then the Repaint pass whose text becomes the screen.</summary>
        internal static void RunPasses()
        {
            var events = pendingEvents.ToList();
            pendingEvents.Clear();
            foreach (Event e in events)
            {
                if (e.type == EventType.MouseUp)
                {
                    FocusedName = null;
                }
                RunPass(e);
            }
            RunPass(new Event { type = EventType.Repaint });
            Screen = building;
        }

        private static void RunPass(Event e)
        {
            Event.current = e;
            building = new List<string>();
            lineItems.Clear();
            horizontalDepth = 0;
            columnSaved.Clear();
            color = Color.white;
            matrix = Matrix4x4.identity;
            Engine.Broadcast("OnGUI");
            FlushLine();
            Event.current = null;
        }

        internal static void Show(string text)
        {
            if (text == null)
            {
                return;
            }
            text = richText.Replace(text, "");
            if (horizontalDepth > 0)
            {
                lineItems.Add(text);
            }
            else
            {
                FlushLine();
                building.Add(text);
            }
        }

        internal static void BeginLine() => horizontalDepth++;

        internal static void EndLine()
        {
            horizontalDepth = Math.Max(0, horizontalDepth - 1);
            if (horizontalDepth == 0)
            {
                FlushLine();
            }
        }

        /// <summary>A vertical group puts its items on lines of their own, also inside a horizontal one.</summary>
        internal static void BeginColumn()
        {
            FlushLine();
            columnSaved.Push(horizontalDepth);
            horizontalDepth = 0;
        }

        internal static void EndColumn()
        {
            FlushLine();
            horizontalDepth = columnSaved.Count > 0 ? columnSaved.Pop() : 0;
        }

        private static void FlushLine()
        {
            if (lineItems.Count > 0)
            {
                building.Add(string.Join("  ", lineItems.Where(i => i.Length > 0)));
                lineItems.Clear();
            }
        }

        internal static bool Clicked(string label)
        {
            Event e = Event.current;
            return e != null && e.type == EventType.MouseUp && e.ClickedLabel != null && e.ClickedLabel == label;
        }

        internal static string Field(string text)
        {
            string controlName = nextControlName;
            nextControlName = null;
            if (controlName != null && typed.TryGetValue(controlName, out string value))
            {
                typed.Remove(controlName);
                text = value;
            }
            Show("{" + text + "}");
            return text;
        }

        public static void Label(Rect position, string text, GUIStyle style) => Show(text);
        public static void Box(Rect position, string text, GUIStyle style) => Show(text);

        /// <summary>
        /// Position is ignored. The button fires on the pass of a host click whose label equals its
        /// text exactly, so every button with that text returns true, unlike Unity, which needs a
        /// press and release inside the button's rect.
        /// </summary>
        public static bool Button(Rect position, string text)
        {
            Show("[" + text + "]");
            return Clicked(text);
        }

        /// <summary>
        /// There is no keyboard editing. The text changes only when SetNextControlName named this
        /// field and the host typed into that name, and then only once.
        /// </summary>
        public static string TextField(Rect position, string text) => Field(text);

        /// <summary>
        /// Returns value unchanged and ignores both limits, so host input can't move it, unlike
        /// Unity, where dragging changes the result.
        /// </summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            Show($"<{value:0.00}>");
            return value;
        }

        /// <summary>
        /// Empty body: nothing is drawn, unlike Unity, which draws the texture.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image)
        {
        }

        public static void BeginGroup(Rect position) => BeginLine();
        public static void EndGroup() => EndLine();

        public static void SetNextControlName(string name) => nextControlName = name;
        public static string GetNameOfFocusedControl() => FocusedName ?? "";
        public static void FocusControl(string name) => FocusedName = string.IsNullOrEmpty(name) ? null : name;
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();

        public static void Label(string text, params GUILayoutOption[] options) => GUI.Show(text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Show(text);

        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Button(default, text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Button(default, text);

        public static string TextField(string text, params GUILayoutOption[] options) => GUI.Field(text);

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) =>
            GUI.HorizontalSlider(default, value, leftValue, rightValue);

        public static void Space(float pixels)
        {
        }

        public static void FlexibleSpace()
        {
        }

        public static void BeginHorizontal(params GUILayoutOption[] options) => GUI.BeginLine();
        public static void EndHorizontal() => GUI.EndLine();

        public static void BeginVertical(params GUILayoutOption[] options) => GUI.BeginColumn();
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => GUI.BeginColumn();

        public static void EndVertical() => GUI.EndColumn();

        public static void BeginArea(Rect screenRect, GUIStyle style)
        {
        }

        public static void EndArea()
        {
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;

        public static void EndScrollView()
        {
        }
    }

    public static class GUILayoutUtility
    {
        /// <summary>
        /// Always placed at (0, 0) and reserves no layout space, unlike Unity.
        /// </summary>
        public static Rect GetRect(float width, float height) => new Rect(0f, 0f, width, height);
    }
}
