// Stand-in for the Unity engine: rendering, audio, animation and physics components; they hold state only and draw nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Materials keep their properties in a per-instance dictionary, renderers copy a shared
    /// material on first read, and bounds, screen rays, box raycasts and audio timing are worked
    /// out from transforms, the fixed screen size and Time.
    /// </summary>
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { Default }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Texture : Object
    {
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture { }

    public class RenderTexture : Texture
    {
        /// <summary>
        /// All five arguments are dropped, so this stub stores no width, height, depth or format,
        /// unlike Unity, which keeps them as the texture's size and format; Release frees nothing.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) { }
        public void Release() { }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> m_Values;

        /// <summary>
        /// The string becomes the material's name in this stub; in Unity this constructor takes
        /// shader source text.
        /// </summary>
        public Material(string name) { this.name = name; m_Values = new Dictionary<string, object>(); }
        public Material(Material source) { name = source.name; m_Values = new Dictionary<string, object>(source.m_Values); }

        T Get<T>(string key) { return m_Values.TryGetValue(key, out object v) ? (T)v : default(T); }
        /// <summary>
        /// Always returns true and prepares nothing for drawing, whereas Unity activates the given
        /// shader pass and returns false when that pass should not render.
        /// </summary>
        public bool SetPass(int pass) { return true; }
        public float GetFloat(string key) { return Get<float>(key); }
        public void SetFloat(string key, float value) { m_Values[key] = value; }
        public Color GetColor(string key) { return Get<Color>(key); }
        public void SetColor(string key, Color value) { m_Values[key] = value; }
        public void SetVector(string key, Vector4 value) { m_Values[key] = value; }
        public Texture GetTexture(string key) { return Get<Texture>(key); }
        public void SetTexture(string key, Texture value) { m_Values[key] = value; }
        public void SetTextureOffset(string key, Vector2 offset) { m_Values[key + "_ST"] = offset; }
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
    }

    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class TextMesh : Component
    {
        public string text { get; set; } = string.Empty;
    }

    public class Renderer : Component
    {
        Material m_Material;
        [NonSerialized] bool m_Owned;

        public bool enabled { get; set; } = true;

        // As in Unity, the first read gives this renderer its own copy of a shared material.
        public Material material
        {
            get
            {
                if (!m_Owned && m_Material != null) { m_Material = new Material(m_Material) { name = m_Material.name + " (Instance)" }; m_Owned = true; }
                return m_Material;
            }
            set { m_Material = value; m_Owned = false; }
        }
        public Material sharedMaterial { get { return m_Material; } }

        // World-space box of the mesh (or, for a TextMesh, a size estimated from its text: 0.5 x 1 units per character).
        public Bounds bounds
        {
            get
            {
                MeshFilter mf = GetComponent<MeshFilter>();
                TextMesh tm = GetComponent<TextMesh>();
                Bounds local = mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds
                             : new Bounds(Vector3.zero, tm != null ? new Vector3(0.5f * tm.text.Length, 1f, 0f) : Vector3.zero);
                Vector3 s = transform.lossyScale;
                // Only the size is scaled and rotation is not applied to it, so a rotated object
                // keeps its unrotated extents, unlike Unity, which returns the world box enclosing
                // the rotated mesh.
                return new Bounds(transform.TransformPoint(local.center), Abs(Vector3.Scale(local.size, s)));
            }
        }

        internal static Vector3 Abs(Vector3 v) { return new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z)); }
    }

    public class Camera : Behaviour
    {
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public RenderTexture targetTexture { get; set; }
        public static Camera current { get; internal set; }

        public static Camera[] allCameras
        {
            get
            {
                var list = new List<Camera>();
                foreach (GameObject go in Engine.SceneObjects)
                    foreach (Camera c in go.GetComponents<Camera>()) if (c.enabled && go.activeInHierarchy) list.Add(c);
                return list.ToArray();
            }
        }

        // Perspective ray through a screen point (bottom-left origin), 60 degrees vertical field of view.
        public Ray ScreenPointToRay(Vector3 p)
        {
            float h = (float)Math.Tan(30f * Mathf.Deg2Rad), aspect = (float)Screen.width / Screen.height;
            var dir = new Vector3((p.x / Screen.width * 2f - 1f) * h * aspect, (p.y / Screen.height * 2f - 1f) * h, 1f);
            return new Ray(transform.position, transform.rotation * dir);
        }
    }

    public class Light : Behaviour { }

    public class Skybox : Behaviour
    {
        public Material material { get; set; }
    }

    public static class RenderSettings
    {
        public static Color fogColor { get; set; }
    }

    public static class GL
    {
        public const int LINES = 1, TRIANGLES = 4, TRIANGLE_STRIP = 5, QUADS = 7;
        public static void Begin(int mode) { }
        public static void End() { }
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void Color(Color c) { }
        public static void TexCoord2(float x, float y) { }
        public static void Vertex(Vector3 v) { }
        public static void Vertex3(float x, float y, float z) { }
    }

    public class Collider : Component { }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public struct RaycastHit
    {
        public Transform transform { get; internal set; }
        public float distance { get; internal set; }
    }

    public static class Physics
    {
        // Nearest hit among the world-space axis-aligned boxes of the active BoxColliders.
        public static bool Raycast(Ray ray, out RaycastHit hit)
        {
            hit = new RaycastHit { distance = float.MaxValue };
            foreach (GameObject go in Engine.SceneObjects)
            {
                if (!go.activeInHierarchy) continue;
                foreach (BoxCollider col in go.GetComponents<BoxCollider>())
                {
                    Vector3 c = go.transform.TransformPoint(col.center), e = Renderer.Abs(Vector3.Scale(col.size, go.transform.lossyScale)) * 0.5f;
                    Vector3 lo = c - e, hi = c + e;
                    // Because tMin starts at 0, a ray whose origin lies inside a box hits it at
                    // distance 0; Unity's Physics.Raycast reports no hit for a collider the ray
                    // starts inside.
                    float tMin = 0f, tMax = float.MaxValue;
                    for (int i = 0; i < 3; i++)
                    {
                        float o = ray.origin[i], d = ray.direction[i];
                        if (Math.Abs(d) < 1e-9f) { if (o < lo[i] || o > hi[i]) tMin = float.MaxValue; continue; }
                        float t1 = (lo[i] - o) / d, t2 = (hi[i] - o) / d;
                        tMin = Math.Max(tMin, Math.Min(t1, t2)); tMax = Math.Min(tMax, Math.Max(t1, t2));
                    }
                    if (tMin <= tMax && tMin < hit.distance) hit = new RaycastHit { transform = go.transform, distance = tMin };
                }
            }
            return hit.transform != null;
        }
    }

    // A sound's length in seconds (the player's scene gives its one-shot sources a blank placeholder clip).
    public class AudioClip : Object
    {
        public float length { get; set; }
    }

    public class AudioSource : Behaviour
    {
        bool m_bPlaying;
        float m_fEnd;
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        // A source without loop stops once its clip's length has passed in the frame loop's time.
        public bool isPlaying { get { return m_bPlaying && (loop || Time.time < m_fEnd); } }
        public bool mute { get; set; }
        public float volume { get; set; } = 1f;
        public void Play() { m_bPlaying = true; m_fEnd = Time.time + (clip != null ? clip.length : 0f); }
        public void Stop() { m_bPlaying = false; }
    }

    public class AnimationState { }

    public class Animation : Behaviour
    {
        // The clip last played, cross-faded or queued (clips have no length here, so a queued clip counts as current).
        public string currentClip { get; private set; }
        public bool Play(string animation) { currentClip = animation; return true; }
        public void CrossFade(string animation, float fadeLength) { currentClip = animation; }
        public AnimationState PlayQueued(string animation) { currentClip = animation; return new AnimationState(); }
    }
}
