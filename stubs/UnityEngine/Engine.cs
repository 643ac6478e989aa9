// Stand-in for the Unity engine: the frame loop and message dispatch (host API for the player stand-in and tests).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        public static List<GameObject> SceneObjects = new List<GameObject>();
        internal static readonly List<Object> s_ToDestroy = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> s_Methods = new Dictionary<(Type, string), MethodInfo>();
        static string s_ResourcesPath, s_PersistentDataPath;

        public static bool HasQuit { get; private set; }
        public static int FrameCount { get; private set; }

        public static string ResourcesPath
        {
            get
            {
                for (string d = AppContext.BaseDirectory; s_ResourcesPath == null && d != null; d = Path.GetDirectoryName(d))
                    if (Directory.Exists(Path.Combine(d, "src", "Resources"))) s_ResourcesPath = Path.Combine(d, "src", "Resources");
                return s_ResourcesPath;
            }
            set { s_ResourcesPath = value; }
        }

        public static string PersistentDataPath
        {
            get
            {
                if (s_PersistentDataPath == null)
                    s_PersistentDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "SailingViewer");
                Directory.CreateDirectory(s_PersistentDataPath);
                return s_PersistentDataPath;
            }
            set { s_PersistentDataPath = value; }
        }

        public static void Frame(float deltaTime)
        {
            FrameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Input.BeginFrame();
            StartNew();
            SendAll("FixedUpdate");
            SendAll("Update");
            // A coroutine on an inactive object is skipped here and resumes once the object is
            // active again. Unity stops such coroutines when the object is deactivated. A disabled
            // behaviour's coroutines keep running here, as they do in Unity.
            foreach (MonoBehaviour b in Behaviours())
                foreach (Coroutine c in b.m_Coroutines.ToArray())
                    if (!b.m_Destroyed && b.gameObject.activeInHierarchy && !c.Step()) b.m_Coroutines.Remove(c);
            StartNew(); // behaviours added during Update start before LateUpdate and rendering
            // This stub sends FixedUpdate exactly once per frame, with the same time step as
            // Update. Unity calls FixedUpdate on its own fixed timestep, so it can run zero, one
            // or several times in a frame.
            SendAll("LateUpdate");
            foreach (Camera cam in Camera.allCameras)
            {
                Camera.current = cam;
                SendAll("OnRenderObject");
                foreach (MonoBehaviour b in cam.gameObject.GetComponents<MonoBehaviour>()) if (b.m_Started && Runs(b)) Send(b, "OnPostRender");
            }
            Camera.current = null;
            GUI.BeginPass();
            // OnGUI is sent once per frame, and the GUI state is reset before each behaviour.
            // Unity sends OnGUI several times a frame: once for layout, once for repaint and once
            // per input event.
            foreach (MonoBehaviour b in Behaviours())
                if (b.m_Started && Runs(b) && Method(b.GetType(), "OnGUI") != null) { GUI.ResetState(); Send(b, "OnGUI"); }
            GUI.EndPass();
            // Objects passed to Destroy are removed here, after OnGUI at the end of the frame.
            // Unity finishes pending destroys after the Update loop, before rendering.
            DestroyPending();
        }

        internal static void Quit()
        {
            if (HasQuit) return;
            HasQuit = true;
            foreach (MonoBehaviour b in Behaviours()) Send(b, "OnApplicationQuit");
        }

        static List<MonoBehaviour> Behaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (GameObject go in SceneObjects.ToArray())
                foreach (Component c in go.m_Components) if (c is MonoBehaviour b && !b.m_Destroyed) list.Add(b);
            return list;
        }

        static void StartNew()
        {
            foreach (MonoBehaviour b in Behaviours())
                if (!b.m_Started && Runs(b)) { b.m_Started = true; Send(b, "Start"); }
        }

        static bool Runs(MonoBehaviour b) { return !b.m_Destroyed && b.enabled && b.gameObject.activeInHierarchy; }

        static void SendAll(string message)
        {
            foreach (MonoBehaviour b in Behaviours()) if (b.m_Started && Runs(b)) Send(b, message);
        }

        static MethodInfo Method(Type type, string name)
        {
            lock (s_Methods)
            {
                if (s_Methods.TryGetValue((type, name), out MethodInfo m)) return m;
                for (Type t = type; m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                return s_Methods[(type, name)] = m;
            }
        }

        static void Send(MonoBehaviour b, string message)
        {
            MethodInfo m = Method(b.GetType(), message);
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void Awake(MonoBehaviour b)
        {
            if (b.m_Awoken) return;
            b.m_Awoken = true;
            Send(b, "Awake");
        }

        internal static void AwakeTree(GameObject go)
        {
            if (go.m_IsAsset || !go.activeInHierarchy) return;
            foreach (Component c in go.m_Components.ToArray()) if (c is MonoBehaviour b) Awake(b);
            foreach (Transform t in go.transform.m_Children.ToArray()) AwakeTree(t.gameObject);
        }

        static void DestroyPending()
        {
            Object[] pending = s_ToDestroy.ToArray();
            s_ToDestroy.Clear();
            foreach (Object o in pending) DestroyNow(o);
        }

        internal static void DestroyNow(Object o)
        {
            // No OnDisable or OnDestroy message is sent when an object or component goes. Unity
            // sends both.
            o.m_Destroyed = true;
            if (o is Component c) c.gameObject.m_Components.Remove(c);
            if (!(o is GameObject go)) return;
            foreach (Transform t in go.transform.m_Children.ToArray()) DestroyNow(t.gameObject);
            foreach (Component comp in go.m_Components) comp.m_Destroyed = true;
            if (go.transform.m_Parent != null) go.transform.m_Parent.m_Children.Remove(go.transform);
            SceneObjects.Remove(go);
        }
    }
}
