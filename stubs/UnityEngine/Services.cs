// Stand-in for the Unity engine: Time, Input (what the host sets), Screen, Application, Debug (to standard error).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public enum KeyCode { None = 0, Escape = 27 }
    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

    public struct Touch
    {
        public int fingerId { get; }
        public Vector2 position { get; }
        public Vector2 deltaPosition { get; }
        public int tapCount { get; }
        public TouchPhase phase { get; }
    }

    public static class Input
    {
        static readonly Queue<Vector2> s_Clicks = new Queue<Vector2>();
        static readonly List<KeyCode> s_PendingKeys = new List<KeyCode>();
        static List<KeyCode> s_Keys = new List<KeyCode>();
        static bool s_Down, s_Up;
        internal static Vector2? s_GuiClick;

        // Host: a click at a GUI/screen point (top-left origin), delivered in the next frame (one click per frame).
        public static void Click(float x, float y) { lock (s_Clicks) s_Clicks.Enqueue(new Vector2(x, y)); }
        // Host: GetKeyDown(key) is true during the next frame only.
        public static void PressKey(KeyCode key) { lock (s_Clicks) s_PendingKeys.Add(key); }

        internal static void BeginFrame()
        {
            lock (s_Clicks)
            {
                s_Up = s_Down;
                s_Down = s_Clicks.Count > 0;
                s_GuiClick = s_Down ? s_Clicks.Dequeue() : (Vector2?)null;
                if (s_Down) mousePosition = new Vector3(s_GuiClick.Value.x, Screen.height - s_GuiClick.Value.y, 0);
                s_Keys = new List<KeyCode>(s_PendingKeys);
                s_PendingKeys.Clear();
            }
        }

        public static Vector3 mousePosition { get; private set; }
        public static bool GetMouseButton(int button) { return button == 0 && s_Down; }
        public static bool GetMouseButtonDown(int button) { return button == 0 && s_Down; }
        public static bool GetMouseButtonUp(int button) { return button == 0 && s_Up; }
        public static bool GetKeyDown(KeyCode key) { return s_Keys.Contains(key); }
        public static float GetAxis(string axisName) { return 0f; }
        public static Touch[] touches { get { return new Touch[0]; } }
        public static int touchCount { get { return 0; } }
        public static Touch GetTouch(int index) { return touches[index]; }
    }

    public static class Screen
    {
        public static int width { get { return 1600; } }
        public static int height { get { return 1000; } }
        public static int sleepTimeout { get; set; }
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
    }

    public static class Application
    {
        public static string persistentDataPath { get { return Engine.PersistentDataPath; } }
        public static void Quit() { Engine.Quit(); }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.Error.WriteLine("Log: " + message); }
        public static void LogWarning(object message) { Console.Error.WriteLine("Warning: " + message); }
        public static void LogError(object message) { Console.Error.WriteLine("Error: " + message); }
        public static void LogException(Exception exception) { Console.Error.WriteLine("Exception: " + exception); }
    }
}
