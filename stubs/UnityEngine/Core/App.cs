// Stand-in for the Unity engine (UnityEngine): Application, Screen, PlayerPrefs (a JSON file), Resources (files under <dataPath>/Resources), Debug (console), SystemInfo, Cursor, TextAsset. Not Unity; plain holder/logic for this program.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public enum SystemLanguage { English = 10, Turkish = 37 }
    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13 }
    public enum FullScreenMode { ExclusiveFullScreen, Windowed = 3 }
    public enum CursorMode { Auto }

    public static partial class Application
    {
        public static string dataPath => EngineHost.DataPath;
        public static string persistentDataPath { get { Directory.CreateDirectory(EngineHost.PersistentDataPath); return EngineHost.PersistentDataPath; } }
        public static string temporaryCachePath { get { var d = Path.Combine(Path.GetTempPath(), "Sytato"); Directory.CreateDirectory(d); return d; } }
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static RuntimePlatform platform => OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : RuntimePlatform.LinuxPlayer;
        /// <summary>
        /// Gives only Turkish or English, judged by the LANG variable; Unity reports the operating
        /// system's language from its full list.
        /// </summary>
        public static SystemLanguage systemLanguage => (Environment.GetEnvironmentVariable("LANG") ?? "").StartsWith("tr") ? SystemLanguage.Turkish : SystemLanguage.English;
        /// <summary>
        /// Fixed here; Unity returns the version set in the project's player settings.
        /// </summary>
        public static string version => "1.0";
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// Only prints and records the address; Unity opens it in the system browser.
        /// </summary>
        public static void OpenURL(string url) { Console.WriteLine("[OpenURL] " + url); EngineHost.OpenedUrls.Add(url); }
        /// <summary>
        /// Saves prefs and sets a flag rather than ending the process as Unity's player does.
        /// </summary>
        public static void Quit() { PlayerPrefs.Save(); EngineHost.QuitRequested = true; }
    }

    public partial struct RefreshRate { public uint numerator, denominator; public double value => denominator == 0 ? 0 : (double)numerator / denominator; }
    public partial struct Resolution
    {
        public int width, height;
        public RefreshRate refreshRateRatio;
    }

    public static partial class Screen
    {
        public static int width { get; private set; } = 1600;
        public static int height { get; private set; } = 900;
        public static float dpi => 96f;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        /// <summary>
        /// Fixed values, as dpi above; Unity reports the display's real resolution and refresh
        /// rate.
        /// </summary>
        public static Resolution currentResolution => new Resolution { width = 1920, height = 1080, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };
        /// <summary>
        /// Takes effect at once here; in Unity the new size applies only after the current frame
        /// ends.
        /// </summary>
        public static void SetResolution(int w, int h, FullScreenMode mode) { width = w; height = h; fullScreenMode = mode; }
    }

    // Kept in memory; written as JSON under persistentDataPath on Save, on quit and on EngineHost.Reset.
    public static partial class PlayerPrefs
    {
        static Dictionary<string, object> vals;
        static string file;
        static Dictionary<string, object> V { get { if (vals == null) Load(); return vals; } }
        /// <summary>
        /// One JSON file; Unity keeps prefs in the registry on Windows.
        /// </summary>
        static void Load()
        {
            file = Path.Combine(EngineHost.PersistentDataPath, "playerprefs.json");
            vals = new Dictionary<string, object>();
            if (!File.Exists(file)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(file));
            foreach (var sec in doc.RootElement.EnumerateObject())
                foreach (var p in sec.Value.EnumerateObject())
                    vals[p.Name] = sec.Name == "int" ? p.Value.GetInt32() : sec.Name == "float" ? p.Value.GetSingle() : (object)p.Value.GetString();
        }
        internal static void Reload() { if (vals != null) Save(); vals = null; }

        public static void SetString(string key, string value) => V[key] = value;
        public static void SetInt(string key, int value) => V[key] = value;
        public static void SetFloat(string key, float value) => V[key] = value;
        public static string GetString(string key, string defaultValue = "") => V.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static int GetInt(string key, int defaultValue = 0) => V.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => V.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
        public static bool HasKey(string key) => V.ContainsKey(key);
        public static void DeleteKey(string key) => V.Remove(key);
        public static void Save()
        {
            if (vals == null) return;
            var doc = new Dictionary<string, Dictionary<string, object>>
            {
                ["string"] = vals.Where(kv => kv.Value is string).ToDictionary(kv => kv.Key, kv => kv.Value),
                ["int"] = vals.Where(kv => kv.Value is int).ToDictionary(kv => kv.Key, kv => kv.Value),
                ["float"] = vals.Where(kv => kv.Value is float).ToDictionary(kv => kv.Key, kv => kv.Value),
            };
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, JsonSerializer.Serialize(doc));
        }
    }

    public partial class TextAsset : Object
    {
        readonly byte[] data;
        public TextAsset(string text) { data = Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes) { data = bytes; }
        public string text => Encoding.UTF8.GetString(data);
        public byte[] bytes => data;
    }

    // Assets by path without extension under <dataPath>/Resources; null when there is no file of a matching kind.
    public static partial class Resources
    {
        static readonly string[] TextExt = { ".txt", ".json", ".bytes", ".svg", ".csv", ".xml", ".html", ".htm" };
        static readonly string[] ImageExt = { ".png", ".jpg", ".jpeg" };
        static readonly string[] AudioExt = { ".wav", ".ogg", ".mp3" };
        static readonly string[] FontExt = { ".ttf", ".otf" };

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object Load(string path) => Load(path, typeof(Object));
        public static Object Load(string path, Type type)
        {
            var dir = Path.GetDirectoryName(Path.Combine(EngineHost.DataPath, "Resources", path));
            if (!Directory.Exists(dir)) return null;
            var stem = Path.GetFileName(path);
            foreach (var f in Directory.GetFiles(dir).OrderBy(f => f, StringComparer.Ordinal))
            {
                if (Path.GetFileNameWithoutExtension(f) != stem) continue;
                var ext = Path.GetExtension(f).ToLowerInvariant();
                Object o = null;
                if (TextExt.Contains(ext) && type.IsAssignableFrom(typeof(TextAsset))) o = new TextAsset(File.ReadAllBytes(f));
                else if (ImageExt.Contains(ext) && type.IsAssignableFrom(typeof(Texture2D))) { var t = new Texture2D(2, 2); t.LoadImage(File.ReadAllBytes(f)); o = t; }
                else if (AudioExt.Contains(ext) && type.IsAssignableFrom(typeof(AudioClip))) o = new AudioClip();
                else if (FontExt.Contains(ext) && type.IsAssignableFrom(typeof(Font))) o = new Font { path = f };
                else if (ext == ".uss" && type.IsAssignableFrom(typeof(UIElements.StyleSheet))) o = UIElements.StyleSheet.Parse(File.ReadAllText(f));
                else if (ext != ".meta" && type != typeof(Object) && !type.IsAbstract && type != typeof(TextAsset) && type != typeof(Texture2D) && type != typeof(AudioClip) && type != typeof(Font))
                    o = (Object)Activator.CreateInstance(type, true);   // any other asset type (shader, style sheet ...): an empty holder
                if (o == null) continue;
                o.name = stem;
                return o;
            }
            return null;
        }
    }

    public static partial class Debug
    {
        public static bool isDebugBuild => EngineHost.DevelopmentBuild;
        /// <summary>
        /// Goes to standard error; Unity writes to the player log.
        /// </summary>
        public static void Log(object message) => Console.Error.WriteLine("[Log] " + message);
        public static void LogWarning(object message) => Console.Error.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.Error.WriteLine("[Error] " + message);
        public static void LogException(Exception e) => Console.Error.WriteLine("[Exception] " + e);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
    }

    public static partial class SystemInfo
    {
        public static int processorCount => Environment.ProcessorCount;
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        /// <summary>
        /// A fixed name, and a fixed true below; Unity reports the actual graphics device.
        /// </summary>
        public static string graphicsDeviceName => "Stand-in";
        public static bool supportsAsyncGPUReadback => true;
    }

    public static partial class Cursor
    {
        public static Texture2D texture { get; private set; }
        public static Vector2 hotspot { get; private set; }
        /// <summary>
        /// Only stores texture and hotspot and ignores cursorMode; Unity changes the cursor on
        /// screen.
        /// </summary>
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { Cursor.texture = texture; Cursor.hotspot = hotspot; }
    }
}
