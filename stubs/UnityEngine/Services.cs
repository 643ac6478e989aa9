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
        internal Touch(int finger, Vector2 pos, Vector2 delta, TouchPhase touchPhase)
        {
            fingerId = finger; position = pos; deltaPosition = delta; tapCount = 1; phase = touchPhase;
        }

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
        static readonly Queue<Touch[]> s_TouchFrames = new Queue<Touch[]>();
        static Touch[] s_Touches = new Touch[0];
        static bool s_Down, s_Up;
        internal static Vector2? s_GuiClick;

        // Host: a click at a GUI/screen point (top-left origin), delivered in the next frame (one click per frame).
        public static void Click(float x, float y) { lock (s_Clicks) s_Clicks.Enqueue(new Vector2(x, y)); }
        // Host: GetKeyDown(key) is true during the next frame only.
        public static void PressKey(KeyCode key) { lock (s_Clicks) s_PendingKeys.Add(key); }

        // Host: fingers[f][k] is finger f's screen point (bottom-left origin) in the k-th of the next frames:
        // Began in the first, Moved in between, Ended in the last, and no finger in the frame after. Finger 0 also acts
        // as the mouse: its end is a click.
        public static void Touch(params Vector2[][] fingers)
        {
            lock (s_Clicks)
            {
                for (int k = 0; k < fingers[0].Length; k++)
                {
                    TouchPhase phase = k == 0 ? TouchPhase.Began : k == fingers[0].Length - 1 ? TouchPhase.Ended : TouchPhase.Moved;
                    var frame = new Touch[fingers.Length];
                    for (int f = 0; f < fingers.Length; f++)
                        frame[f] = new Touch(f, fingers[f][k], k == 0 ? Vector2.zero : fingers[f][k] - fingers[f][k - 1], phase);
                    s_TouchFrames.Enqueue(frame);
                }
                s_TouchFrames.Enqueue(new Touch[0]);
            }
        }

        // Host: true while touches given by Touch are still to come.
        public static bool Touching { get { lock (s_Clicks) return s_TouchFrames.Count > 0; } }

        internal static void BeginFrame()
        {
            lock (s_Clicks)
            {
                s_Touches = s_TouchFrames.Count > 0 ? s_TouchFrames.Dequeue() : new Touch[0];
                bool release = s_Touches.Length > 0 && s_Touches[0].phase == TouchPhase.Ended;
                s_Up = s_Down;
                s_Down = release || s_Clicks.Count > 0;
                s_GuiClick = release ? new Vector2(s_Touches[0].position.x, Screen.height - s_Touches[0].position.y) : s_Down ? s_Clicks.Dequeue() : (Vector2?)null;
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
        public static Touch[] touches { get { return (Touch[])s_Touches.Clone(); } }
        public static int touchCount { get { return s_Touches.Length; } }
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
