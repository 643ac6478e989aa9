// Stand-in for the Unity engine: WWW (real HTTP GET), AssetBundle (plain text format), Resources (placeholder files), PlayerPrefs (a file).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public sealed class WWW : IDisposable
    {
        static readonly HttpClient s_Client = new HttpClient(new HttpClientHandler { UseProxy = false });
        readonly CancellationTokenSource m_Cancel = new CancellationTokenSource();
        volatile bool m_Done;
        byte[] m_Bytes;
        string m_Error;
        long m_Received, m_Length;
        AssetBundle m_Bundle;

        public WWW(string url)
        {
            this.url = url;
            Task.Run(Download);
        }

        /// <summary>
        /// The version is ignored and nothing is cached, so each call starts a fresh download,
        /// whereas Unity keeps the bundle in its cache by version.
        /// </summary>
        public static WWW LoadFromCacheOrDownload(string url, int version) { return new WWW(url); }

        async Task Download()
        {
            try
            {
                using (HttpResponseMessage response = await s_Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, m_Cancel.Token))
                {
                    if (!response.IsSuccessStatusCode) throw new HttpRequestException((int)response.StatusCode + " " + response.ReasonPhrase);
                    m_Length = response.Content.Headers.ContentLength ?? 0;
                    var data = new MemoryStream();
                    using (Stream stream = await response.Content.ReadAsStreamAsync(m_Cancel.Token))
                    {
                        var buffer = new byte[65536];
                        for (int n; (n = await stream.ReadAsync(buffer, 0, buffer.Length, m_Cancel.Token)) > 0; m_Received += n) data.Write(buffer, 0, n);
                    }
                    m_Bytes = data.ToArray();
                }
            }
            catch (Exception e)
            {
                m_Error = string.IsNullOrEmpty(e.Message) ? e.GetType().Name : e.Message;
                m_Bytes = new byte[0];
            }
            m_Done = true;
        }

        public string url { get; private set; }
        public bool isDone { get { return m_Done; } }
        public float progress { get { return m_Done ? 1f : m_Length > 0 ? (float)m_Received / m_Length : 0f; } }
        public string error { get { return m_Done ? m_Error : null; } }

        public byte[] bytes
        {
            get { if (!m_Done) throw new InvalidOperationException("WWW is not ready downloading yet"); return m_Bytes; }
        }

        public string text { get { using (var r = new StreamReader(new MemoryStream(bytes), Encoding.UTF8, true)) return r.ReadToEnd(); } }
        // A failed download (no bytes) or bytes that are neither PNG nor JPEG give Unity's question-mark texture.
        public Texture2D texture
        {
            get
            {
                byte[] b = bytes;
                bool image = b.Length > 3 && (b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G' || b[0] == 0xFF && b[1] == 0xD8);
                return new Texture2D { name = image ? Path.GetFileNameWithoutExtension(new Uri(url).AbsolutePath) : "?" };
            }
        }

        public AssetBundle assetBundle
        {
            get
            {
                if (m_Bundle == null && string.IsNullOrEmpty(error)) m_Bundle = new AssetBundle(text);
                return m_Bundle;
            }
        }

        public void Dispose() { m_Cancel.Cancel(); }
    }

    // Bundle text format, one object per line: <path> <Component> [field=value ...] <Component> ...  ('#' comments).
    public sealed class AssetBundle : Object
    {
        static readonly Dictionary<string, Type> s_Types = new Dictionary<string, Type>();
        readonly Dictionary<string, GameObject> m_Objects = new Dictionary<string, GameObject>();

        internal AssetBundle(string text)
        {
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                string[] tokens = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                string path = tokens[0];
                int slash = path.LastIndexOf('/');
                var go = new GameObject(path.Substring(slash + 1), true);
                if (slash >= 0)
                {
                    if (!m_Objects.TryGetValue(path.Substring(0, slash), out GameObject parent)) throw new FormatException("AssetBundle: parent of " + path + " not defined before it");
                    go.transform.m_Parent = parent.transform;
                    parent.transform.m_Children.Add(go.transform);
                }
                m_Objects[path] = go;
                Component c = null;
                for (int i = 1; i < tokens.Length; i++)
                {
                    int eq = tokens[i].IndexOf('=');
                    if (eq < 0) c = AddComponent(go, tokens[i]);
                    else if (c == null) throw new FormatException("AssetBundle: " + tokens[i] + " before any component in line: " + line);
                    else SetMember(c, tokens[i].Substring(0, eq), tokens[i].Substring(eq + 1));
                }
            }
        }

        static Component AddComponent(GameObject go, string typeName)
        {
            Type type;
            lock (s_Types)
                if (!s_Types.TryGetValue(typeName, out type))
                {
                    type = typeof(Object).Assembly.GetType("UnityEngine." + typeName);
                    foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                        if (type == null && !a.IsDynamic) type = Array.Find(a.GetTypes(), t => t.Name == typeName && typeof(Component).IsAssignableFrom(t));
                    s_Types[typeName] = type ?? throw new FormatException("AssetBundle: unknown component type " + typeName);
                }
            Component c = go.AddComponentNoAwake(type);
            if (c is Renderer r) r.material = new Material(string.Empty);
            if (c is MeshFilter mf) mf.sharedMesh = new Mesh();
            return c;
        }

        static void SetMember(Component c, string member, string value)
        {
            FieldInfo f = c.GetType().GetField(member);
            PropertyInfo p = f == null ? c.GetType().GetProperty(member) : null;
            Type type = f?.FieldType ?? p?.PropertyType ?? throw new FormatException("AssetBundle: " + c.GetType().Name + " has no member " + member);
            object v = type.IsEnum ? Enum.Parse(type, value) : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            if (f != null) f.SetValue(c, v); else p.SetValue(c, v);
        }

        public Object Load(string name)
        {
            return m_Objects.TryGetValue(name, out GameObject go) ? go : null;
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (GameObject go in m_Objects.Values) Engine.DestroyNow(go);
            m_Objects.Clear();
        }
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> s_Loaded = new Dictionary<string, Object>();

        // By extension of the placeholder file under Engine.ResourcesPath: .png Texture2D, .mat Material, .renderTexture RenderTexture.
        public static Object Load(string path)
        {
            lock (s_Loaded)
            {
                if (s_Loaded.TryGetValue(path, out Object o)) return o;
                string name = Path.GetFileName(path), file = Path.Combine(Engine.ResourcesPath ?? ".", path);
                if (File.Exists(file + ".png")) o = new Texture2D { name = name };
                else if (File.Exists(file + ".mat")) o = new Material(name);
                else if (File.Exists(file + ".renderTexture")) o = new RenderTexture(0, 0, 0, RenderTextureFormat.Default, RenderTextureReadWrite.Default) { name = name };
                return s_Loaded[path] = o;
            }
        }
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, int> s_Values;
        static string s_File;

        static string FilePath { get { return Path.Combine(Engine.PersistentDataPath, "PlayerPrefs.txt"); } }

        static Dictionary<string, int> Values
        {
            get
            {
                if (s_Values == null || s_File != FilePath)
                {
                    s_Values = new Dictionary<string, int>();
                    s_File = FilePath;
                    if (File.Exists(FilePath))
                        foreach (string line in File.ReadAllLines(FilePath))
                        {
                            int tab = line.LastIndexOf('\t');
                            if (tab > 0) s_Values[line.Substring(0, tab)] = int.Parse(line.Substring(tab + 1), CultureInfo.InvariantCulture);
                        }
                }
                return s_Values;
            }
        }

        public static int GetInt(string key, int defaultValue) { return Values.TryGetValue(key, out int v) ? v : defaultValue; }
        /// <summary>
        /// Each SetInt and DeleteKey rewrites the whole file at once, whereas Unity writes
        /// preferences to disk on quit or when PlayerPrefs.Save is called.
        /// </summary>
        public static void SetInt(string key, int value) { Values[key] = value; Save(); }
        public static void DeleteKey(string key) { Values.Remove(key); Save(); }

        static void Save()
        {
            var sb = new StringBuilder();
            foreach (var pair in s_Values) sb.Append(pair.Key).Append('\t').Append(pair.Value.ToString(CultureInfo.InvariantCulture)).Append('\n');
            File.WriteAllText(FilePath, sb.ToString());
        }
    }
}
