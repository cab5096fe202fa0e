/*
 * Plain stand-in for the Unity engine's Time, Input, Application, Screen, Debug and KeyCode,
 * written from the mod's calls. EngineHost advances the clocks and holds the keys.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        private static float frameDeltaTime;
        private static bool inFixedStep;

        /// <summary>
        /// Unlike Unity, where time read inside a fixed step gives fixedTime, this stub keeps
        /// giving the frame clock during fixed steps.
        /// </summary>
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        public static float deltaTime => inFixedStep ? fixedDeltaTime : frameDeltaTime;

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
        private static readonly HashSet<int> mouseHeld = new HashSet<int>();

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetMouseButton(int button) => mouseHeld.Contains(button);

        internal static void Hold(KeyCode key, bool down)
        {
            if (down)
            {
                held.Add(key);
            }
            else
            {
                held.Remove(key);
            }
        }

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

        internal static void Reset()
        {
            held.Clear();
            mouseHeld.Clear();
        }
    }

    public static class Application
    {
        public static bool isPlaying { get; private set; } = true;
        public static event Action quitting;

        /// <summary>
        /// Unlike Unity, which ends the player, this stub only raises quitting and marks isPlaying
        /// false; a second call does nothing.
        /// </summary>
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
        /// <summary>
        /// Fixed at 1920 by 1080 in this stub, whereas Unity reports the real screen or window
        /// size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Error] " + message);
    }

    /// <summary>The keys a player can press or bind; Settings.cfg stores them by name.</summary>
    public enum KeyCode
    {
        None = 0,
        Return = 13,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt
    }
}
