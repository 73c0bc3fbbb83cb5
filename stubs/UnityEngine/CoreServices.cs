// Engine stand-in (Unity is not available here): application paths, PlayerPrefs in a file, Resources, Debug to standard output and device settings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine {
    public static class Application {
        static string s_PersistentDataPath;

        // Default: the folder "persistent" under the current directory.
        public static string persistentDataPath {
            // Unlike Unity, where this path is read-only and chosen per platform, here it can be
            // set, and it falls back to a folder under the current directory.
            get { return s_PersistentDataPath ?? Path.GetFullPath("persistent"); }
            set { s_PersistentDataPath = value; }
        }

        // Default: the StreamingAssets copy beside the program; a test may point it at a copy.
        public static string streamingAssetsPath = Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        /// <summary>
        /// These fixed answers describe no real host or build, whereas Unity reports the running
        /// platform, editor state and the project's version.
        /// </summary>
        public static bool isEditor { get { return false; } }
        public static bool isPlaying { get { return true; } }
        public static bool isMobilePlatform { get { return false; } }
        public static RuntimePlatform platform { get { return RuntimePlatform.LinuxPlayer; } }
        public static string version { get { return "1.0"; } }
        public static int targetFrameRate { get; set; } = -1;
    }

    // Kept in memory; read from <persistentDataPath>/PlayerPrefs.json on first use (again when
    // persistentDataPath has changed since) and written there by Save.
    public static class PlayerPrefs {
        const string FileName = "PlayerPrefs.json";
        static Dictionary<string, object> s_Values;
        static string s_LoadedFrom;

        static Dictionary<string, object> Values {
            get {
                string dir = Application.persistentDataPath;
                if (s_Values == null || s_LoadedFrom != dir) Load(dir);
                return s_Values;
            }
        }

        public static int GetInt(string key) { return GetInt(key, 0); }

        public static int GetInt(string key, int defaultValue) {
            object v;
            return Values.TryGetValue(key, out v) && v is int ? (int)v : defaultValue;
        }

        public static void SetInt(string key, int value) { Values[key] = value; }

        public static float GetFloat(string key, float defaultValue) {
            object v;
            return Values.TryGetValue(key, out v) && v is float ? (float)v : defaultValue;
        }

        public static void SetFloat(string key, float value) { Values[key] = value; }

        public static string GetString(string key) { return GetString(key, ""); }

        public static string GetString(string key, string defaultValue) {
            object v;
            return Values.TryGetValue(key, out v) && v is string ? (string)v : defaultValue;
        }

        public static void SetString(string key, string value) { Values[key] = value ?? ""; }

        public static bool HasKey(string key) { return Values.ContainsKey(key); }

        // File layout: { "ints": {..}, "floats": {..}, "strings": {..} }, keys sorted.
        public static void Save() {
            var values = Values;
            var keys = new List<string>(values.Keys);
            keys.Sort(StringComparer.Ordinal);
            Directory.CreateDirectory(s_LoadedFrom);
            using (var stream = new MemoryStream()) {
                using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping })) {
                    w.WriteStartObject();
                    w.WriteStartObject("ints");
                    foreach (var k in keys) if (values[k] is int) w.WriteNumber(k, (int)values[k]);
                    w.WriteEndObject();
                    w.WriteStartObject("floats");
                    foreach (var k in keys) {
                        if (!(values[k] is float)) continue;
                        float f = (float)values[k];
                        w.WriteNumber(k, float.IsFinite(f) ? f : 0f);
                    }
                    w.WriteEndObject();
                    w.WriteStartObject("strings");
                    foreach (var k in keys) if (values[k] is string) w.WriteString(k, (string)values[k]);
                    w.WriteEndObject();
                    w.WriteEndObject();
                }
                File.WriteAllBytes(Path.Combine(s_LoadedFrom, FileName), stream.ToArray());
            }
        }

        static void Load(string dir) {
            s_Values = new Dictionary<string, object>();
            s_LoadedFrom = dir;
            string file = Path.Combine(dir, FileName);
            if (!File.Exists(file)) return;
            try {
                using (var doc = JsonDocument.Parse(File.ReadAllBytes(file))) {
                    var root = doc.RootElement;
                    JsonElement section;
                    if (root.TryGetProperty("ints", out section)) {
                        foreach (var p in section.EnumerateObject()) s_Values[p.Name] = p.Value.GetInt32();
                    }
                    if (root.TryGetProperty("floats", out section)) {
                        foreach (var p in section.EnumerateObject()) s_Values[p.Name] = p.Value.GetSingle();
                    }
                    if (root.TryGetProperty("strings", out section)) {
                        foreach (var p in section.EnumerateObject()) s_Values[p.Name] = p.Value.GetString();
                    }
                }
            } catch (Exception e) {
                Debug.LogWarning("PlayerPrefs: unreadable file " + file + " (" + e.Message + "); starting empty");
                s_Values.Clear();
            }
        }

        internal static void DropCache() {
            s_Values = null;
            s_LoadedFrom = null;
        }
    }

    public static class Resources {
        static readonly Dictionary<string, Object> s_Cache = new Dictionary<string, Object>();

        // Texture2D: <base>/Resources/<path>.png (null when missing). AudioClip, Material and
        // GameObject: placeholders named after the last path segment. Cached per type and path.
        public static T Load<T>(string path) where T : Object {
            string key = typeof(T).FullName + "|" + path;
            Object cached;
            if (s_Cache.TryGetValue(key, out cached)) return (T)cached;
            Object created = Create(typeof(T), path);
            if (created == null) return null;
            s_Cache[key] = created;
            return (T)created;
        }

        static Object Create(Type type, string path) {
            string leaf = path.Replace('\\', '/');
            leaf = leaf.Substring(leaf.LastIndexOf('/') + 1);
            if (type == typeof(Texture2D) || type == typeof(Texture)) {
                string file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".png");
                if (!File.Exists(file)) return null;
                var tex = new Texture2D(2, 2);
                if (!tex.LoadImage(File.ReadAllBytes(file))) return null;
                tex.name = leaf;
                return tex;
            }
            if (type == typeof(AudioClip)) {
                var clip = new AudioClip();
                clip.name = leaf;
                return clip;
            }
            if (type == typeof(Material)) {
                var mat = new Material();
                mat.name = leaf;
                mat.color = Color.white;
                return mat;
            }
            if (type == typeof(GameObject)) {
                var prefab = new GameObject(leaf, false, false);
                prefab.AddComponent<MeshFilter>().mesh = CreateQuad();
                var mat = new Material();
                mat.name = leaf;
                mat.color = Color.white;
                prefab.AddComponent<MeshRenderer>().material = mat;
                return prefab;
            }
            return null;
        }

        // A unit quad facing -z.
        static Mesh CreateQuad() {
            var mesh = new Mesh();
            mesh.name = "Quad";
            mesh.vertices = new Vector3[] {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f),
            };
            mesh.uv = new Vector2[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
            mesh.triangles = new int[] { 0, 2, 1, 2, 3, 1 };
            mesh.RecalculateNormals();
            return mesh;
        }

        /// <summary>
        /// This does nothing here, whereas Unity unloads assets that are no longer referenced and
        /// returns an AsyncOperation to wait on.
        /// </summary>
        public static void UnloadUnusedAssets() {
        }

        internal static void DropCache() {
            s_Cache.Clear();
        }
    }

    // Writes to standard output; warnings and errors carry a prefix.
    public static class Debug {
        public static void Log(object message) {
            Console.Out.WriteLine(Text(message));
        }

        public static void LogWarning(object message) {
            Console.Out.WriteLine("Warning: " + Text(message));
        }

        public static void LogError(object message) {
            Console.Out.WriteLine("Error: " + Text(message));
        }

        static string Text(object message) {
            return message == null ? "Null" : message.ToString();
        }
    }

    public static class QualitySettings {
        public static int vSyncCount { get; set; } = 1;
    }

    public static class RenderSettings {
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
    }

    public static class SystemInfo {
        /// <summary>
        /// These fixed answers describe no real device, whereas Unity reports the hardware and
        /// graphics API in use.
        /// </summary>
        public static int graphicsShaderLevel { get { return 50; } }
        public static UnityEngine.Rendering.GraphicsDeviceType graphicsDeviceType { get { return UnityEngine.Rendering.GraphicsDeviceType.Null; } }
        public static string graphicsDeviceName { get { return "Null Device"; } }
        public static string deviceName { get { return "host"; } }
        public static string deviceModel { get { return "host"; } }
    }

    public static partial class Graphics {
        public static UnityEngine.Rendering.GraphicsTier activeTier { get; set; } = UnityEngine.Rendering.GraphicsTier.Tier1;
    }
}
