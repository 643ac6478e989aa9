// Stand-in for the Unity engine: the object model (Object, GameObject, Component, Behaviour, Transform), Instantiate and Destroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Models scene objects as GameObjects that own a list of Components. Each GameObject has a
    /// Transform linked into a parent/child tree, and every non-asset GameObject is registered in
    /// Engine.SceneObjects, which the static lookups scan. Destroyed objects compare equal to null
    /// and are skipped by lookups, while Destroy only queues them in Engine.s_ToDestroy.
    /// Instantiate first clones the tree and records each original-to-copy pair, then copies fields
    /// so that references inside the tree point to the copies, and only after that runs Awake on
    /// the copy.
    /// </summary>
    public class Object
    {
        string m_Name = string.Empty;
        internal bool m_Destroyed;

        public virtual string name { get { return m_Name; } set { m_Name = value; } }

        static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.m_Destroyed; }
        public static implicit operator bool(Object o) { return !IsNull(o); }
        public static bool operator ==(Object a, Object b) { return IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        public static void Destroy(Object o) { if (!IsNull(o)) Engine.s_ToDestroy.Add(o); }

        // Deep copy of a GameObject (or of the GameObject holding a component) into the scene; Awake runs at once.
        public static Object Instantiate(Object original)
        {
            GameObject go = original as GameObject ?? (original as Component)?.gameObject;
            // Anything that is neither a GameObject nor a Component throws here, whereas Unity can
            // also instantiate other objects such as ScriptableObjects.
            if (go == null) throw new ArgumentException("Instantiate: not a GameObject or Component: " + original);
            var map = new Dictionary<Object, Object>();
            GameObject copy = Clone(go, null, map);
            foreach (var pair in map) if (pair.Key is Component c && !(c is Transform)) CopyFields(c, (Component)pair.Value, map);
            copy.name = go.name + "(Clone)";
            Engine.AwakeTree(copy);
            return map[original];
        }

        static GameObject Clone(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            var dst = new GameObject(src.name) { tag = src.tag, layer = src.layer };
            dst.m_ActiveSelf = src.m_ActiveSelf;
            map[src] = dst;
            Transform st = src.transform, dt = dst.transform;
            map[st] = dt;
            dt.m_Parent = parent;
            if (parent != null) parent.m_Children.Add(dt);
            dt.m_LocalPosition = st.m_LocalPosition; dt.m_LocalRotation = st.m_LocalRotation; dt.m_LocalScale = st.m_LocalScale;
            foreach (Component c in src.m_Components)
                if (!(c is Transform)) map[c] = dst.AddComponentNoAwake(c.GetType());
            foreach (Transform child in st.m_Children) Clone(child.gameObject, dt, map);
            return dst;
        }

        // Copies what Unity would serialize: public fields of game types, all state of stand-in types; references into the copied tree are remapped.
        static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            for (Type t = src.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Non-public fields of game types are skipped even when marked with
                    // SerializeField, which Unity would copy.
                    if (f.IsNotSerialized || (!f.IsPublic && t.Assembly != typeof(Object).Assembly)) continue;
                    object v = f.GetValue(src);
                    if (v is Object o && map.TryGetValue(o, out Object mapped)) v = mapped;
                    else if (!(v == null || v is string || v is Object || f.FieldType.IsValueType)) continue;
                    f.SetValue(dst, v);
                }
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;
        public GameObject gameObject { get { return m_GameObject; } }
        public Transform transform { get { return m_GameObject.transform; } }
        public override string name { get { return m_GameObject.name; } set { m_GameObject.name = value; } }
        public T GetComponent<T>() where T : Component { return m_GameObject.GetComponent<T>(); }
        public Component GetComponent(string type) { return m_GameObject.GetComponent(type); }
        public Renderer renderer { get { return GetComponent<Renderer>(); } }
        public AudioSource audio { get { return GetComponent<AudioSource>(); } }
        public Camera camera { get { return GetComponent<Camera>(); } }
        public Animation animation { get { return GetComponent<Animation>(); } }
    }

    public class Behaviour : Component
    {
        bool m_Enabled = true;
        /// <summary>
        /// Setting enabled only stores the flag, while Unity also calls OnEnable or OnDisable on a
        /// MonoBehaviour of an active object when the value changes.
        /// </summary>
        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        internal bool m_IsAsset;
        readonly Transform m_Transform;

        public GameObject(string name) : this(name, false) { }

        internal GameObject(string name, bool asset)
        {
            this.name = name;
            m_IsAsset = asset;
            m_Transform = (Transform)AddComponentNoAwake(typeof(Transform));
            if (!asset) Engine.SceneObjects.Add(this);
        }

        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public Transform transform { get { return m_Transform; } }
        public Camera camera { get { return GetComponent<Camera>(); } }
        public Light light { get { return GetComponent<Light>(); } }
        public Renderer renderer { get { return GetComponent<Renderer>(); } }
        public AudioSource audio { get { return GetComponent<AudioSource>(); } }
        public Animation animation { get { return GetComponent<Animation>(); } }

        public bool activeSelf { get { return m_ActiveSelf; } }
        public bool activeInHierarchy { get { return m_ActiveSelf && (m_Transform.m_Parent == null || m_Transform.m_Parent.m_GameObject.activeInHierarchy); } }
        /// <summary>
        /// Deactivating only clears the flag here, while Unity also calls OnDisable on the active
        /// behaviours below the object.
        /// </summary>
        public void SetActive(bool value) { m_ActiveSelf = value; if (value) Engine.AwakeTree(this); }

        internal Component AddComponentNoAwake(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_GameObject = this;
            m_Components.Add(c);
            return c;
        }

        public Component AddComponent(Type type)
        {
            Component c = AddComponentNoAwake(type);
            if (c is MonoBehaviour mb && !m_IsAsset && activeInHierarchy) Engine.Awake(mb);
            return c;
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components) if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T GetComponent<T>() where T : Component { return (T)GetComponent(typeof(T)); }

        public Component GetComponent(string type)
        {
            foreach (Component c in m_Components) if (!c.m_Destroyed && c.GetType().Name == type) return c;
            return null;
        }

        public T[] GetComponents<T>() where T : Component
        {
            return m_Components.FindAll(c => !c.m_Destroyed && c is T).ConvertAll(c => (T)c).ToArray();
        }

        public T[] GetComponentsInChildren<T>() where T : Component
        {
            var list = new List<T>();
            CollectInChildren(typeof(T), list);
            return list.ToArray();
        }

        void CollectInChildren<T>(Type type, List<T> list)
        {
            if (!activeInHierarchy) return;
            foreach (Component c in m_Components) if (!c.m_Destroyed && type.IsInstanceOfType(c)) list.Add((T)(object)c);
            foreach (Transform t in m_Transform.m_Children) t.m_GameObject.CollectInChildren(type, list);
        }

        public Component GetComponentInChildren(Type type)
        {
            var list = new List<Component>();
            CollectInChildren(type, list);
            return list.Count > 0 ? list[0] : null;
        }

        public T GetComponentInParent<T>() where T : Component
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                T c = t.m_GameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }

        // Active scene objects only; a name with '/' is matched as the end of a hierarchy path ("/A/B" from the root).
        public static GameObject Find(string name)
        {
            string[] parts = name.TrimStart('/').Split('/');
            foreach (GameObject go in Engine.SceneObjects)
            {
                if (go.m_Destroyed || !go.activeInHierarchy) continue;
                Transform t = go.m_Transform;
                int i = parts.Length - 1;
                while (i >= 0 && t != null && t.m_GameObject.name == parts[i]) { t = t.m_Parent; i--; }
                if (i < 0 && (!name.StartsWith("/") || t == null)) return go;
            }
            return null;
        }

        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            // An undefined tag just yields an empty array here, while Unity throws a
            // UnityException for a tag not defined in the tag manager.
            return Engine.SceneObjects.FindAll(go => !go.m_Destroyed && go.activeInHierarchy && go.tag == tag).ToArray();
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();
        internal Vector3 m_LocalPosition;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;

        public Vector3 localPosition { get { return m_LocalPosition; } set { m_LocalPosition = value; } }
        public Quaternion localRotation { get { return m_LocalRotation; } set { m_LocalRotation = value; } }
        public Vector3 localScale { get { return m_LocalScale; } set { m_LocalScale = value; } }
        public Vector3 localEulerAngles { get { return m_LocalRotation.eulerAngles; } set { m_LocalRotation = Quaternion.Euler(value); } }
        public Vector3 lossyScale { get { return m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale); } }

        public Quaternion rotation
        {
            get { return m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation; }
            set { m_LocalRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value; }
        }

        public Vector3 position
        {
            get { return m_Parent == null ? m_LocalPosition : m_Parent.TransformPoint(m_LocalPosition); }
            set { m_LocalPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value); }
        }

        public Vector3 TransformPoint(Vector3 p) { return position + rotation * Vector3.Scale(lossyScale, p); }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 s = lossyScale, l = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(s.x != 0 ? l.x / s.x : 0, s.y != 0 ? l.y / s.y : 0, s.z != 0 ? l.z / s.z : 0);
        }

        public Vector3 forward { get { return rotation * Vector3.forward; } set { rotation = Quaternion.LookRotation(value, Vector3.up); } }
        public Vector3 right { get { return rotation * Vector3.right; } }

        // Re-parenting keeps the world position, rotation and scale, as in Unity.
        public Transform parent
        {
            get { return m_Parent; }
            set
            {
                Vector3 pos = position, scale = lossyScale;
                Quaternion rot = rotation;
                if (m_Parent != null) m_Parent.m_Children.Remove(this);
                m_Parent = value;
                if (value != null) value.m_Children.Add(this);
                position = pos; rotation = rot;
                Vector3 ps = value == null ? Vector3.one : value.lossyScale;
                m_LocalScale = new Vector3(ps.x != 0 ? scale.x / ps.x : 0, ps.y != 0 ? scale.y / ps.y : 0, ps.z != 0 ? scale.z / ps.z : 0);
            }
        }

        public void Translate(Vector3 v) { position += rotation * v; }
        public void Rotate(Vector3 eulerAngles) { m_LocalRotation = m_LocalRotation * Quaternion.Euler(eulerAngles); }
        public void LookAt(Vector3 worldPosition) { rotation = Quaternion.LookRotation(worldPosition - position, Vector3.up); }

        public Transform Find(string name)
        {
            Transform t = this;
            foreach (string part in name.Split('/'))
            {
                t = t.m_Children.Find(c => !c.m_Destroyed && c.m_GameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public Transform FindChild(string name) { return Find(name); }
        public IEnumerator GetEnumerator() { return m_Children.ToArray().GetEnumerator(); }
    }
}
