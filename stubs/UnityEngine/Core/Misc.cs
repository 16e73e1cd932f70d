// Stand-in for the Unity engine (UnityEngine, .UI, .EventSystems, .SceneManagement, .TextCore, AOT, Unity.Collections, Unity.VectorGraphics): animation, audio, IMGUI, canvas and UI holders, key codes, fonts, scenes, SVG import, NativeArray. Not Unity; plain holder/logic for this program.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum WrapMode { Default = 0, Once = 1, Loop = 2, ClampForever = 8 }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum RenderMode { ScreenSpaceOverlay }
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    }

    // ---- animation: clips kept by name; Play/CrossFade choose the playing state (nothing moves) ----
    public sealed partial class AnimationClip : Object
    {
        public float length { get; set; }   // stand-in: settable, as no clip data is read
    }
    public sealed partial class AnimationState
    {
        public AnimationClip clip { get; internal set; }
        public string name { get; set; }
        public float length => clip ? clip.length : 0f;
        public float speed { get; set; } = 1f;
        public float time { get; set; }
        public WrapMode wrapMode { get; set; }
        public bool enabled { get; set; }
    }
    public sealed partial class Animation : Behaviour, IEnumerable
    {
        List<AnimationState> states = new List<AnimationState>();
        AnimationState playing;
        public AnimationState this[string name] => states.Find(s => s.name == name);
        public void AddClip(AnimationClip clip, string newName)
        {
            states.RemoveAll(s => s.name == newName);
            states.Add(new AnimationState { clip = clip, name = newName });
        }
        public bool Play(string animation)
        {
            var s = this[animation];
            if (s == null) return false;
            if (playing != null) playing.enabled = false;
            playing = s; s.enabled = true;
            return true;
        }
        /// <summary>
        /// The fade is skipped here: fadeLength is ignored and the named state starts at once.
        /// Unity instead blends in over fadeLength seconds while fading out other states.
        /// </summary>
        public void CrossFade(string animation, float fadeLength = 0.3f) => Play(animation);
        public bool IsPlaying(string name) => playing != null && playing.name == name;
        public void Stop() { if (playing != null) playing.enabled = false; playing = null; }
        public IEnumerator GetEnumerator() => states.ToList().GetEnumerator();
        internal override void Cloned()
        {
            var name = playing?.name;
            states = states.Select(s => new AnimationState { clip = s.clip, name = s.name, speed = s.speed, time = s.time, wrapMode = s.wrapMode, enabled = s.enabled }).ToList();
            playing = name == null ? null : this[name];
        }
    }

    // ---- audio: nothing is heard; a source records what it was asked to play ----
    public sealed partial class AudioClip : Object
    {
        public float length { get; set; }
    }
    public sealed partial class AudioListener : Behaviour { }
    public sealed partial class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public bool isPlaying { get; private set; }
        public readonly List<AudioClip> PlayedClips = new List<AudioClip>();   // stand-in: what Play was given, in order
        public void Play() { isPlaying = clip; if (clip) PlayedClips.Add(clip); }
        public void Stop() => isPlaying = false;
        internal override void Cloned() => isPlaying = false;
    }

    // ---- IMGUI: never drawn (OnGUI is not called) ----
    public partial class GUIStyle
    {
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; fontStyle = other.fontStyle; }
    }
    public sealed partial class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new GUIStyle();
    }
    public static partial class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; set; } = ScriptableObject.CreateInstance<GUISkin>();
        public static void Label(Rect position, string text, GUIStyle style) { }
    }

    // ---- uGUI canvas holders ----
    public sealed partial class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }
    public sealed partial class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }

    public partial class Font : Object
    {
        internal string path;   // the file it was loaded from (Resources)
    }
}

namespace UnityEngine.UI
{
    public abstract partial class Graphic : Behaviour
    {
        RectTransform rt;
        public Material material { get; set; }
        public bool raycastTarget { get; set; } = true;
        // a holder for the layout values (this stand-in keeps the GameObject's own Transform)
        public RectTransform rectTransform => rt ??= new RectTransform { gameObject = gameObject };
    }
    public partial class RawImage : Graphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0, 0, 1, 1);
    }
}

namespace UnityEngine.EventSystems
{
    // src only imports this namespace; one type makes it exist in the stand-in assembly.
    public partial class EventSystem : MonoBehaviour { }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    // Scenes load empty: a scene is a name that is loaded or not.
    public partial struct Scene
    {
        internal string sceneName;
        public string name => sceneName;
        public bool isLoaded => sceneName != null && SceneManager.loaded.Contains(sceneName);
        public bool IsValid() => isLoaded;
        public GameObject[] GetRootGameObjects() => new GameObject[0];
    }

    public static partial class SceneManager
    {
        internal static readonly List<string> loaded = new List<string>();
        // Completes at the next frame (held at 0.9 while allowSceneActivation is false).
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            var op = new AsyncOperation();
            void Done()
            {
                if (!op.allowSceneActivation) { op.progress = 0.9f; EngineHost.Post(Done); return; }
                if (mode == LoadSceneMode.Single) loaded.Clear();
                if (!loaded.Contains(sceneName)) loaded.Add(sceneName);
                op.Finish();
            }
            EngineHost.Post(Done);
            return op;
        }
        public static AsyncOperation UnloadSceneAsync(string sceneName)
        {
            var op = new AsyncOperation();
            EngineHost.Post(() => { loaded.Remove(sceneName); op.Finish(); });
            return op;
        }
        public static AsyncOperation UnloadSceneAsync(Scene scene) => UnloadSceneAsync(scene.name);
        public static Scene GetSceneByName(string name) => new Scene { sceneName = loaded.Contains(name) ? name : null };
        /// <summary>
        /// Only reports whether the scene is loaded and changes nothing. Unity also makes that
        /// scene the active one, so later scene lookups here are unaffected by this call.
        /// </summary>
        public static bool SetActiveScene(Scene scene) => scene.IsValid();
    }
}

namespace UnityEngine.TextCore
{
    public partial struct FaceInfo
    {
        public float pointSize { get; set; }
        public float lineHeight { get; set; }
    }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SDFAA = 4165 }
}

namespace UnityEngine.TextCore.Text
{
    public enum AtlasPopulationMode { Static, Dynamic }

    // No glyphs are rendered: a font asset holds its face info (line height 1.364 x point size) and fallbacks.
    public partial class FontAsset : ScriptableObject
    {
        public FaceInfo faceInfo { get; set; }
        public List<FontAsset> fallbackFontAssetTable { get; set; }

        static FontAsset Make(string family, string style, int size) => new FontAsset { name = family + " " + style, faceInfo = new FaceInfo { pointSize = size, lineHeight = size * 1.364f } };
        public static FontAsset CreateFontAsset(string familyName, string styleName, int pointSize = 90) => Make(familyName, styleName, pointSize);
        /// <summary>
        /// Only the font's name and samplingPointSize are used; atlasPadding, renderMode, atlas
        /// size, population mode and multi-atlas support are ignored. Unity builds a glyph atlas
        /// from them. Line height is 1.364 times the sampling size, e.g. 90 gives 122.76.
        /// </summary>
        public static FontAsset CreateFontAsset(Font font, int samplingPointSize, int atlasPadding, LowLevel.GlyphRenderMode renderMode, int atlasWidth, int atlasHeight, AtlasPopulationMode atlasPopulationMode = AtlasPopulationMode.Dynamic, bool enableMultiAtlasSupport = true)
        {
            if (font == null) throw new ArgumentNullException(nameof(font));
            return Make(font.name, "Regular", samplingPointSize);
        }
    }
}

namespace AOT
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed partial class MonoPInvokeCallbackAttribute : Attribute
    {
        public MonoPInvokeCallbackAttribute(Type type) { }
    }
}

namespace Unity.Collections
{
    public partial struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        readonly T[] items;
        internal NativeArray(T[] items) { this.items = items; }
        public int Length => items.Length;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public T[] ToArray() => (T[])items.Clone();
        /// <summary>
        /// Does nothing here, so the items stay readable after Dispose. Unity frees the native
        /// memory and then throws on any further access.
        /// </summary>
        public void Dispose() { }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}

namespace Unity.VectorGraphics
{
    public enum ViewportOptions { DontPreserve, PreserveViewport }

    public partial class SceneNode
    {
        public List<SceneNode> Children { get; set; } = new List<SceneNode>();
    }
    public partial class Scene
    {
        public SceneNode Root { get; set; }
    }

    // The SVG is read as XML for its size (width/height or viewBox); no shapes are kept.
    public static partial class SVGParser
    {
        public partial struct SceneInfo
        {
            public Scene Scene { get; internal set; }
            public UnityEngine.Rect SceneViewport { get; internal set; }
        }
        /// <summary>
        /// viewportOptions, dpi, pixelsPerUnit and the window sizes are ignored, and only the
        /// root's size is kept. Unity's importer tessellates the shapes and uses these values. For
        /// a root with viewBox "0 0 24 24" and no width or height, the viewport is 24 by 24.
        /// </summary>
        public static SceneInfo ImportSVG(TextReader textReader, ViewportOptions viewportOptions = ViewportOptions.DontPreserve, float dpi = 0, float pixelsPerUnit = 1, int windowWidth = 0, int windowHeight = 0)
        {
            var doc = System.Xml.Linq.XDocument.Load(textReader);
            var root = doc.Root;
            float Num(string s) => float.TryParse(new string((s ?? "").TakeWhile(c => char.IsDigit(c) || c == '.' || c == '-').ToArray()), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0f;
            var vb = ((string)root.Attribute("viewBox") ?? "").Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(Num).ToArray();
            float w = Num((string)root.Attribute("width")), h = Num((string)root.Attribute("height"));
            if (w <= 0 && vb.Length == 4) w = vb[2];
            if (h <= 0 && vb.Length == 4) h = vb[3];
            return new SceneInfo { Scene = new Scene { Root = new SceneNode() }, SceneViewport = new UnityEngine.Rect(0, 0, w, h) };
        }
    }

    public static partial class VectorUtils
    {
        // An (undrawn) vector image of the SVG's size.
        public static UnityEngine.UIElements.VectorImage BuildVectorImage(SVGParser.SceneInfo sceneInfo)
        {
            var v = UnityEngine.ScriptableObject.CreateInstance<UnityEngine.UIElements.VectorImage>();
            v.width = sceneInfo.SceneViewport.width; v.height = sceneInfo.SceneViewport.height;
            return v;
        }
    }
}
