/*
 * Plain stand-in for the Unity engine's Time, Input, Application, Screen, Debug, KeyCode and
 * Random, written from the mod's calls. EngineHost advances the clocks and holds the keys.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        private static float frameDeltaTime;
        private static bool inFixedStep;

        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => unscaledTime;
        public static float timeSinceLevelLoad => time;
        public static float deltaTime => inFixedStep ? fixedDeltaTime : frameDeltaTime;
        public static float smoothDeltaTime => frameDeltaTime;
        public static float fixedUnscaledDeltaTime => fixedDeltaTime;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;

        internal static void Reset()
        {
            time = 0f;
            unscaledTime = 0f;
            unscaledDeltaTime = 0f;
            fixedTime = 0f;
            fixedDeltaTime = 0.02f;
            timeScale = 1f;
            frameCount = 0;
            frameDeltaTime = 0f;
            inFixedStep = false;
        }

        internal static void BeginFrame(float realDelta)
        {
            frameCount++;
            unscaledDeltaTime = realDelta;
            unscaledTime += realDelta;
            frameDeltaTime = realDelta * timeScale;
            time += frameDeltaTime;
        }

        internal static void BeginFixedStep()
        {
            fixedTime += fixedDeltaTime;
            inFixedStep = true;
        }

        internal static void EndFixedStep() => inFixedStep = false;
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> pressedThisFrame = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> releasedThisFrame = new HashSet<KeyCode>();
        private static readonly HashSet<int> mouseHeld = new HashSet<int>();

        public static Vector3 mousePosition { get; set; }
        public static bool anyKey => held.Count > 0 || mouseHeld.Count > 0;
        public static bool anyKeyDown => pressedThisFrame.Count > 0;

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => pressedThisFrame.Contains(key);
        public static bool GetKeyUp(KeyCode key) => releasedThisFrame.Contains(key);
        public static bool GetMouseButton(int button) => mouseHeld.Contains(button);
        public static bool GetMouseButtonDown(int button) => false;
        public static bool GetMouseButtonUp(int button) => false;
        public static float GetAxis(string axisName) => 0f;

        internal static void Hold(KeyCode key, bool down)
        {
            if (down && held.Add(key))
            {
                pressedThisFrame.Add(key);
            }
            else if (!down && held.Remove(key))
            {
                releasedThisFrame.Add(key);
            }
        }

        internal static void Press(KeyCode key) => pressedThisFrame.Add(key);

        internal static void HoldMouse(int button, bool down)
        {
            if (down)
            {
                mouseHeld.Add(button);
            }
            else
            {
                mouseHeld.Remove(button);
            }
        }

        internal static void EndFrame()
        {
            pressedThisFrame.Clear();
            releasedThisFrame.Clear();
        }

        internal static void Reset()
        {
            held.Clear();
            pressedThisFrame.Clear();
            releasedThisFrame.Clear();
            mouseHeld.Clear();
        }
    }

    public static class Application
    {
        public static bool isPlaying { get; private set; } = true;
        public static string productName => "Game";
        public static string version => "1.0";
        public static string dataPath => Environment.CurrentDirectory;
        public static string persistentDataPath => Environment.CurrentDirectory;
        public static int targetFrameRate { get; set; } = -1;
        public static event Action quitting;

        public static void Quit()
        {
            if (!isPlaying)
            {
                return;
            }
            quitting?.Invoke();
            isPlaying = false;
        }

        internal static void Reset()
        {
            isPlaying = true;
            quitting = null;
        }
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Error] " + message);
        public static void LogException(Exception exception) => Console.WriteLine("[Exception] " + exception);
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f)
        {
        }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f)
        {
        }
    }

    public static class Random
    {
        private static readonly System.Random random = new System.Random(1);

        public static float value => (float)random.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * value;
        public static int Range(int min, int max) => max <= min ? min : random.Next(min, max);
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadEnter = 271,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        Insert = 277, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }
}
