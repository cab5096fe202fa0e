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
        MouseMove = 2,
        MouseDrag = 3,
        KeyDown = 4,
        KeyUp = 5,
        ScrollWheel = 6,
        Repaint = 7,
        Layout = 8,
        Ignore = 11,
        Used = 12
    }

    public enum FontStyle
    {
        Normal,
        Bold,
        Italic,
        BoldAndItalic
    }

    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight
    }

    public enum TextClipping
    {
        Overflow,
        Clip
    }

    public enum ScaleMode
    {
        StretchToFill,
        ScaleAndCrop,
        ScaleToFit
    }

    public class Event
    {
        public static Event current { get; internal set; }

        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public Vector2 mousePosition { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }
        public bool shift { get; set; }
        public bool control { get; set; }
        public bool alt { get; set; }
        public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;
        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseDrag;

        /// <summary>The label the host clicked, for a mouse event.</summary>
        internal string ClickedLabel;

        public void Use() => type = EventType.Used;
    }

    public class GUIContent
    {
        public string text;
        public string tooltip;
        public Texture image;

        public GUIContent()
        {
        }

        public GUIContent(string text)
        {
            this.text = text;
        }

        public GUIContent(string text, string tooltip)
        {
            this.text = text;
            this.tooltip = tooltip;
        }

        public static GUIContent none => new GUIContent("");
    }

    public class GUIStyleState
    {
        public Color textColor = Color.white;
        public Texture2D background;

        internal GUIStyleState Copy() => new GUIStyleState { textColor = textColor, background = background };
    }

    public class GUIStyle
    {
        public string name = "";
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public TextClipping clipping;
        public bool richText = true;
        public bool wordWrap;
        public float fixedWidth;
        public float fixedHeight;
        public bool stretchWidth = true;
        public bool stretchHeight;
        public Vector2 contentOffset;
        public Font font;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyleState hover = new GUIStyleState();
        public GUIStyleState active = new GUIStyleState();
        public GUIStyleState focused = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState();
        public GUIStyleState onHover = new GUIStyleState();
        public GUIStyleState onActive = new GUIStyleState();
        public GUIStyleState onFocused = new GUIStyleState();
        public RectOffset padding = new RectOffset();
        public RectOffset margin = new RectOffset();
        public RectOffset border = new RectOffset();
        public RectOffset overflow = new RectOffset();

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            if (other == null)
            {
                return;
            }
            name = other.name;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            clipping = other.clipping;
            richText = other.richText;
            wordWrap = other.wordWrap;
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth;
            stretchHeight = other.stretchHeight;
            contentOffset = other.contentOffset;
            font = other.font;
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
            focused = other.focused.Copy();
            onNormal = other.onNormal.Copy();
            onHover = other.onHover.Copy();
            onActive = other.onActive.Copy();
            onFocused = other.onFocused.Copy();
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
        }

        public float lineHeight => (fontSize > 0 ? fontSize : 13) * 1.2f;

        public Vector2 CalcSize(GUIContent content) =>
            new Vector2((content?.text ?? "").Length * (fontSize > 0 ? fontSize : 13) * 0.55f + padding.horizontal, lineHeight + padding.vertical);

        public float CalcHeight(GUIContent content, float width) => lineHeight + padding.vertical;

        public static GUIStyle none => new GUIStyle();

        public static implicit operator GUIStyle(string styleName) => new GUIStyle { name = styleName };
    }

    public class Font : Object
    {
    }

    public class GUISkin
    {
        public Font font;
        public GUIStyle label = new GUIStyle { name = "label" };
        public GUIStyle box = new GUIStyle { name = "box" };
        public GUIStyle button = new GUIStyle { name = "button" };
        public GUIStyle textField = new GUIStyle { name = "textfield" };
        public GUIStyle textArea = new GUIStyle { name = "textarea" };
        public GUIStyle toggle = new GUIStyle { name = "toggle" };
        public GUIStyle window = new GUIStyle { name = "window" };
        public GUIStyle horizontalSlider = new GUIStyle { name = "horizontalslider" };
        public GUIStyle horizontalSliderThumb = new GUIStyle { name = "horizontalsliderthumb" };
        public GUIStyle verticalScrollbar = new GUIStyle { name = "verticalscrollbar" };
        public GUIStyle scrollView = new GUIStyle { name = "scrollview" };
    }

    public sealed class GUILayoutOption
    {
        internal readonly string Kind;
        internal readonly float Value;

        internal GUILayoutOption(string kind, float value)
        {
            Kind = kind;
            Value = value;
        }
    }

    public class TextEditor
    {
        public string text = "";
        public int cursorIndex;
        public int selectIndex;
    }

    public static class GUIUtility
    {
        private static readonly Dictionary<(Type, int), object> stateObjects = new Dictionary<(Type, int), object>();

        public static int keyboardControl
        {
            get => string.IsNullOrEmpty(GUI.FocusedName) ? 0 : (GUI.FocusedName.GetHashCode() & 0x7fffffff) | 1;
            set
            {
                if (value == 0)
                {
                    GUI.FocusControl(null);
                }
            }
        }

        public static int hotControl { get; set; }

        public static object GetStateObject(Type t, int controlID)
        {
            if (!stateObjects.TryGetValue((t, controlID), out object state))
            {
                state = Activator.CreateInstance(t);
                stateObjects[(t, controlID)] = state;
            }
            return state;
        }

        public static int GetControlID(FocusType focus) => 0;

        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            GUI.matrix = GUI.matrix * Matrix4x4.TRS(new Vector3(pivotPoint.x, pivotPoint.y, 0f), Quaternion.Euler(0f, 0f, angle), Vector3.one)
                * Matrix4x4.TRS(new Vector3(-pivotPoint.x, -pivotPoint.y, 0f), Quaternion.identity, Vector3.one);
        }

        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint)
        {
        }
    }

    public enum FocusType
    {
        Passive,
        Keyboard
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
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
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
            pendingEvents.Add(new Event { type = EventType.KeyDown, keyCode = key, character = key == KeyCode.Return ? '\n' : '\0' });
            Input.Press(key);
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
                changed = true;
            }
            Show("{" + text + "}");
            return text;
        }

        public static void Label(Rect position, string text) => Show(text);
        public static void Label(Rect position, string text, GUIStyle style) => Show(text);
        public static void Label(Rect position, GUIContent content) => Show(content?.text);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Show(content?.text);
        public static void Box(Rect position, string text) => Show(text);
        public static void Box(Rect position, string text, GUIStyle style) => Show(text);
        public static void Box(Rect position, GUIContent content) => Show(content?.text);

        public static bool Button(Rect position, string text)
        {
            Show("[" + text + "]");
            return Clicked(text);
        }

        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, text);

        public static bool Toggle(Rect position, bool value, string text)
        {
            Show((value ? "[x] " : "[ ] ") + text);
            return Clicked(text) ? !value : value;
        }

        public static string TextField(Rect position, string text) => Field(text);
        public static string TextField(Rect position, string text, GUIStyle style) => Field(text);
        public static string TextField(Rect position, string text, int maxLength) => Field(text);
        public static string TextArea(Rect position, string text) => Field(text);

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            Show($"<{value:0.00}>");
            return value;
        }

        public static void DrawTexture(Rect position, Texture image)
        {
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode)
        {
        }

        public static void BeginGroup(Rect position) => BeginLine();
        public static void BeginGroup(Rect position, GUIStyle style) => BeginLine();
        public static void EndGroup() => EndLine();

        public static void SetNextControlName(string name) => nextControlName = name;
        public static string GetNameOfFocusedControl() => FocusedName ?? "";
        public static void FocusControl(string name) => FocusedName = string.IsNullOrEmpty(name) ? null : name;
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption("Width", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("Height", height);
        public static GUILayoutOption MinWidth(float width) => new GUILayoutOption("MinWidth", width);
        public static GUILayoutOption MaxWidth(float width) => new GUILayoutOption("MaxWidth", width);
        public static GUILayoutOption MinHeight(float height) => new GUILayoutOption("MinHeight", height);
        public static GUILayoutOption MaxHeight(float height) => new GUILayoutOption("MaxHeight", height);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("ExpandWidth", expand ? 1f : 0f);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption("ExpandHeight", expand ? 1f : 0f);

        public static void Label(string text, params GUILayoutOption[] options) => GUI.Show(text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Show(text);
        public static void Label(GUIContent content, params GUILayoutOption[] options) => GUI.Show(content?.text);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Show(content?.text);
        public static void Box(string text, params GUILayoutOption[] options) => GUI.Show(text);
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Show(text);

        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Button(default, text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Button(default, text);
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Button(default, content?.text);

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => GUI.Toggle(default, value, text);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Toggle(default, value, text);

        public static string TextField(string text, params GUILayoutOption[] options) => GUI.Field(text);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Field(text);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => GUI.Field(text);
        public static string TextArea(string text, params GUILayoutOption[] options) => GUI.Field(text);

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) =>
            GUI.HorizontalSlider(default, value, leftValue, rightValue);

        public static float HorizontalSlider(float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb, params GUILayoutOption[] options) =>
            GUI.HorizontalSlider(default, value, leftValue, rightValue);

        public static void Space(float pixels)
        {
        }

        public static void FlexibleSpace()
        {
        }

        public static void BeginHorizontal(params GUILayoutOption[] options) => GUI.BeginLine();
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => GUI.BeginLine();
        public static void EndHorizontal() => GUI.EndLine();

        public static void BeginVertical(params GUILayoutOption[] options) => GUI.BeginColumn();
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => GUI.BeginColumn();

        public static void BeginVertical(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.BeginColumn();
            GUI.Show(text);
        }

        public static void EndVertical() => GUI.EndColumn();

        public static void BeginArea(Rect screenRect)
        {
        }

        public static void BeginArea(Rect screenRect, GUIStyle style)
        {
        }

        public static void BeginArea(Rect screenRect, string text) => GUI.Show(text);

        public static void BeginArea(Rect screenRect, string text, GUIStyle style) => GUI.Show(text);

        public static void EndArea()
        {
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;

        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options) => scrollPosition;

        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options) => scrollPosition;

        public static void EndScrollView()
        {
        }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height) => new Rect(0f, 0f, width, height);
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => new Rect(0f, 0f, width, height);
        public static Rect GetLastRect() => new Rect(0f, 0f, 0f, 0f);
    }
}
