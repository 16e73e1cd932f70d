/*
 * Shows an Ultralight web page as a full-screen overlay on top of the game and passes Unity input
 * to it. A static entry point loads the native DLLs from explicit paths. A single component then
 * creates one shared renderer and a CPU-rendered, transparent view sized to the screen. Each
 * Update forwards mouse and scroll state, runs the renderer and, when the surface has a dirty
 * area, copies the whole BGRA surface into a texture shown by a RawImage sorted above other
 * canvases. Keys reach the page only while KWeb.KeysToPage returns true, and marked console lines
 * from the page go to KWeb.OnMessage.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// Ultralight (HTML/CSS/JS) sayfası, ekranın üstünde durur.
public class KOverlay : MonoBehaviour, IKWeb
{
    /// <summary>
    /// Bare module names for the DllImport declarations below; they resolve to the modules that
    /// Load has already loaded from full paths.
    /// </summary>
    const string UL = "Ultralight", AC = "AppCore";
    public static KOverlay Instance;
    /// <summary>
    /// Short alias for Instance, which KWeb uses to pick a surface.
    /// </summary>
    public static KOverlay I => Instance;
    // KWebHud sets the filter on KWeb; the overlay reads it from there.
    public static System.Func<bool> KeysToPage => KWeb.KeysToPage;
    /// <summary>
    /// Milliseconds spent in the renderer update, render and texture upload during the last Update;
    /// mouse handling is not included.
    /// </summary>
    public float lastMs;
    public double DeviceScale => Scale();
    /// <summary>
    /// Toggles only the RawImage, so the page keeps rendering while hidden; reads false before Init
    /// has built the image.
    /// </summary>
    public bool Visible { get => img && img.enabled; set { if (img) img.enabled = value; } }
    /// <summary>
    /// Set each frame in Mouse: true when the overlay is visible and the texture pixel under the
    /// cursor has alpha above 8.
    /// </summary>
    public bool MouseOver { get; private set; }
    /// <summary>
    /// The view handle is zero before Init and after OnDestroy, and that zero is what the guards in
    /// this class test.
    /// </summary>
    public bool Ready => view != IntPtr.Zero;

    // ---- yerli fonksiyonlar (isim isim) ----
    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr LoadLibrary(string path);
    [DllImport(UL)] static extern IntPtr ulCreateStringUTF8(byte[] s, UIntPtr len);
    [DllImport(UL)] static extern void ulDestroyString(IntPtr s);
    [DllImport(UL)] static extern IntPtr ulStringGetData(IntPtr s);
    [DllImport(UL)] static extern UIntPtr ulStringGetLength(IntPtr s);
    [DllImport(UL)] static extern IntPtr ulCreateConfig();
    [DllImport(UL)] static extern void ulDestroyConfig(IntPtr c);
    [DllImport(UL)] static extern void ulConfigSetResourcePathPrefix(IntPtr c, IntPtr s);
    [DllImport(UL)] static extern void ulConfigSetCachePath(IntPtr c, IntPtr s);
    [DllImport(UL)] static extern IntPtr ulCreateRenderer(IntPtr c);
    [DllImport(UL)] static extern void ulDestroyRenderer(IntPtr r);
    [DllImport(UL)] static extern void ulUpdate(IntPtr r);
    [DllImport(UL)] static extern void ulRender(IntPtr r);
    [DllImport(UL)] static extern void ulRefreshDisplay(IntPtr r, uint displayId);
    [DllImport(UL)] static extern void ulViewSetNeedsPaint(IntPtr v, [MarshalAs(UnmanagedType.I1)] bool v2);
    [DllImport(UL)] static extern IntPtr ulCreateViewConfig();
    [DllImport(UL)] static extern void ulDestroyViewConfig(IntPtr c);
    [DllImport(UL)] static extern void ulViewConfigSetIsAccelerated(IntPtr c, [MarshalAs(UnmanagedType.I1)] bool v);
    [DllImport(UL)] static extern void ulViewConfigSetIsTransparent(IntPtr c, [MarshalAs(UnmanagedType.I1)] bool v);
    [DllImport(UL)] static extern void ulViewConfigSetInitialDeviceScale(IntPtr c, double v);
    [DllImport(UL)] static extern void ulViewConfigSetInitialFocus(IntPtr c, [MarshalAs(UnmanagedType.I1)] bool v);
    [DllImport(UL)] static extern IntPtr ulCreateView(IntPtr r, uint w, uint h, IntPtr cfg, IntPtr session);
    [DllImport(UL)] static extern void ulDestroyView(IntPtr v);
    [DllImport(UL)] static extern void ulViewResize(IntPtr v, uint w, uint h);
    [DllImport(UL)] static extern void ulViewSetDeviceScale(IntPtr v, double s);
    [DllImport(UL)] static extern void ulViewLoadURL(IntPtr v, IntPtr url);
    [DllImport(UL)] static extern IntPtr ulViewEvaluateScript(IntPtr v, IntPtr js, out IntPtr exception);
    [DllImport(UL)] static extern void ulViewFocus(IntPtr v);
    [DllImport(UL)] static extern void ulViewUnfocus(IntPtr v);
    [DllImport(UL)] static extern IntPtr ulViewGetSurface(IntPtr v);
    [DllImport(UL)] static extern void ulViewSetAddConsoleMessageCallback(IntPtr v, ConsoleCb cb, IntPtr ud);
    [DllImport(UL)] static extern uint ulSurfaceGetWidth(IntPtr s);
    [DllImport(UL)] static extern uint ulSurfaceGetHeight(IntPtr s);
    [DllImport(UL)] static extern uint ulSurfaceGetRowBytes(IntPtr s);
    [DllImport(UL)] static extern IntPtr ulSurfaceLockPixels(IntPtr s);
    [DllImport(UL)] static extern void ulSurfaceUnlockPixels(IntPtr s);
    [DllImport(UL)] static extern IntRect ulSurfaceGetDirtyBounds(IntPtr s);
    [DllImport(UL)] static extern void ulSurfaceClearDirtyBounds(IntPtr s);
    [DllImport(UL)] static extern IntPtr ulCreateMouseEvent(int type, int x, int y, int button);
    [DllImport(UL)] static extern void ulDestroyMouseEvent(IntPtr e);
    [DllImport(UL)] static extern void ulViewFireMouseEvent(IntPtr v, IntPtr e);
    [DllImport(UL)] static extern IntPtr ulCreateScrollEvent(int type, int dx, int dy);
    [DllImport(UL)] static extern void ulDestroyScrollEvent(IntPtr e);
    [DllImport(UL)] static extern void ulViewFireScrollEvent(IntPtr v, IntPtr e);
    [DllImport(UL)] static extern IntPtr ulCreateKeyEvent(int type, uint mods, int vk, int native,
        IntPtr text, IntPtr unmod, [MarshalAs(UnmanagedType.I1)] bool keypad, [MarshalAs(UnmanagedType.I1)] bool repeat, [MarshalAs(UnmanagedType.I1)] bool system);
    [DllImport(UL)] static extern void ulDestroyKeyEvent(IntPtr e);
    [DllImport(UL)] static extern void ulViewFireKeyEvent(IntPtr v, IntPtr e);
    [DllImport(AC)] static extern void ulEnablePlatformFontLoader();
    [DllImport(AC)] static extern void ulEnablePlatformFileSystem(IntPtr baseDir);
    [DllImport(AC)] static extern void ulEnableDefaultLogger(IntPtr path);

    /// <summary>
    /// Sequential layout of four ints, so it can be returned by value from the native dirty-bounds
    /// call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct IntRect { public int left, top, right, bottom; public bool Empty => right <= left || bottom <= top; }

    /// <summary>
    /// Returns a native Ultralight string that the caller owns; each call site destroys it right
    /// after use. A null input becomes an empty string.
    /// </summary>
    static IntPtr S(string s) { var b = System.Text.Encoding.UTF8.GetBytes(s ?? ""); return ulCreateStringUTF8(b, (UIntPtr)b.Length); }
    /// <summary>
    /// The native length is in bytes, which is what PtrToStringUTF8 expects; a zero handle gives
    /// null, so callers can use ?? or IsNullOrEmpty.
    /// </summary>
    static string Str(IntPtr s) => s == IntPtr.Zero ? null
        : Marshal.PtrToStringUTF8(ulStringGetData(s), (int)(uint)ulStringGetLength(s));

    /// <summary>
    /// Cdecl signature for the native console-message callback.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void ConsoleCb(IntPtr ud, IntPtr view, int source, int level, IntPtr msg, uint line, uint col, IntPtr sourceId);

    // yerel dosyalar StreamingAssets/ul altında olmalı
    public static string BaseDir => Path.Combine(Application.streamingAssetsPath, "ul");

    /// <summary>
    /// Set only after all four DLLs load. A failed attempt leaves it false, so the next Open tries
    /// again.
    /// </summary>
    static bool loaded;
    /// adlarıyla çağırmadan ÖNCE dllleri zorla yükle (Plugins/Ultralight altında)
    static bool Load()
    {
        // The three folders are tried in order, and the first one containing Ultralight.dll
        // supplies all four modules; there is no fallback to a later folder if a load fails there.
        if (loaded) return true;
        foreach (var dir in new[] { Path.Combine(Application.dataPath, "Plugins", UL),
                                    Path.Combine(Application.dataPath, "Plugins", "x86_64"),
                                    Path.Combine(Application.dataPath, "Plugins") })
            if (File.Exists(Path.Combine(dir, UL + ".dll")))
            {
                // UltralightCore ÖNCE — Ultralight onu import ediyor, sırasız yüklenmiyor
                foreach (var n in new[] { "UltralightCore", "WebCore", UL, AC })
                    if (LoadLibrary(Path.Combine(dir, n + ".dll")) == IntPtr.Zero)
                    { Debug.LogError($"[Sytato] Ultralight yüklenemedi: {n} ({Marshal.GetLastWin32Error()})"); return false; }
                return loaded = true;
            }
        // Reached when none of the three folders has Ultralight.dll; Open then returns null and
        // KWeb falls back to KChrome.
        Debug.LogError("[Sytato] Ultralight dll'leri bulunamadı"); return false;
    }

    public static KOverlay Open(string url)
    {
        // With an overlay already open, only the page changes; no second view or canvas is
        // created.
        if (Instance) { Instance.LoadURL(url); return Instance; }
        if (!Load()) return null;
        var go = new GameObject("Ultralight");
        // Keeps the overlay, its canvas and its view alive across scene loads.
        DontDestroyOnLoad(go);
        Instance = go.AddComponent<KOverlay>();
        Instance.Init(url);
        return Instance;
    }

    // Ultralight'ın TEK renderer'ı — native singleton.
    static IntPtr renderer;
    /// <summary>
    /// Native view handle owned by this component; it is destroyed in OnDestroy, while the renderer
    /// is kept.
    /// </summary>
    IntPtr view;
    Texture2D tex;
    byte[] buf;
    RawImage img;
    int w, h;
    public string lastDirty = "";
    /// <summary>
    /// Starts off-screen so the first Mouse call always sends a move event.
    /// </summary>
    Vector2 lastMouse = new Vector2(-1, -1);
    /// <summary>
    /// Last known pressed state of the left, middle and right buttons, used to send only changes.
    /// </summary>
    bool[] btn = new bool[3];

    void Init(string url)
    {
        // The process environment outlives a reset of static fields, so the handle saved below as
        // an Int64 string is reused instead of creating a second renderer.
        if (renderer == IntPtr.Zero && long.TryParse(Environment.GetEnvironmentVariable("KZ_UL_RENDERER"), out var kept))
            renderer = (IntPtr)kept; // editörde her Play'de yeniden kurma, hata üretiyor

        IntPtr s;
        if (renderer == IntPtr.Zero)
        {
            var dir = BaseDir;
            Directory.CreateDirectory(dir);
            // Platform font loading, file system and logger are set up before ulCreateRenderer,
            // because the renderer is built with them; local files resolve under BaseDir.
            ulEnablePlatformFontLoader();
            s = S(dir); ulEnablePlatformFileSystem(s); ulDestroyString(s);
            s = S(Path.Combine(Application.temporaryCachePath, "ultralight.log"));
            ulEnableDefaultLogger(s); ulDestroyString(s);

            var cfg = ulCreateConfig();
            s = S("resources/"); ulConfigSetResourcePathPrefix(cfg, s); ulDestroyString(s);
            s = S(Path.Combine(Application.temporaryCachePath, "ulcache")); ulConfigSetCachePath(cfg, s); ulDestroyString(s);
            renderer = ulCreateRenderer(cfg);
            ulDestroyConfig(cfg);
            // Saves the new renderer handle so later Init calls in the same process can find it.
            Environment.SetEnvironmentVariable("KZ_UL_RENDERER", ((IntPtr)renderer).ToInt64().ToString());
        }

        w = Screen.width; h = Screen.height;
        var vc = ulCreateViewConfig();
        // CPU rendering gives a pixel surface that Update can copy into a Texture2D.
        ulViewConfigSetIsAccelerated(vc, false); // CPU yüzeyi — Unity'ye texture olarak gider
        ulViewConfigSetIsTransparent(vc, true);
        ulViewConfigSetInitialDeviceScale(vc, Scale());
        ulViewConfigSetInitialFocus(vc, true);
        // The view starts at the current screen size in pixels; Update resizes it when the screen
        // changes.
        view = ulCreateView(renderer, (uint)w, (uint)h, vc, IntPtr.Zero);
        ulDestroyViewConfig(vc);

        // The delegate is kept in a static field so the garbage collector cannot reclaim it while
        // native code still holds its function pointer.
        if (consoleCb == null) consoleCb = Console;
        ulViewSetAddConsoleMessageCallback(view, consoleCb, IntPtr.Zero);

        LoadURL(url);

        // üstte, ekranı doldurur
        var c = new GameObject("UlCanvas").AddComponent<Canvas>();
        c.transform.SetParent(transform, false);
        c.renderMode = RenderMode.ScreenSpaceOverlay;
        // A high sorting order draws this canvas above screen-space canvases that use lower
        // orders.
        c.sortingOrder = 30000;
        img = new GameObject("UlImage").AddComponent<RawImage>();
        img.transform.SetParent(c.transform, false);
        // The image does not block raycasts, so UI underneath still receives clicks; the page gets
        // its clicks from Mouse instead.
        img.raycastTarget = false;
        var rt = img.rectTransform;
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        // A negative height flips the image vertically, because surface row 0 is the top while
        // Unity draws texture row 0 at the bottom.
        img.uvRect = new Rect(0, 1, 1, -1);

        var sh = Resources.Load<Shader>("ul/UlOverlay");
        if (sh) img.material = new Material(sh);
        else Debug.LogError("[Sytato] ul/UlOverlay gölgelendiricisi yok");

        // Printable characters arrive through OnText; special keys are polled in LateUpdate.
        Keyboard.current.onTextInput += OnText;
    }

    /// <summary>
    /// The device scale follows screen height: 1080 gives 1.2, 900 gives 1.0, and 360 would give
    /// 0.4, which is clamped to 0.5.
    /// </summary>
    static double Scale() => Math.Max(0.5, Screen.height / 900.0);
    static ConsoleCb consoleCb;

    /// <summary>
    /// BGRA32 matches the surface byte order, so pixels can be uploaded without conversion; point
    /// filtering and no mipmaps keep a 1:1 mapping to screen pixels.
    /// </summary>
    void MakeTex(int tw, int th)
    {
        if (tex) Destroy(tex);
        tex = new Texture2D(tw, th, TextureFormat.BGRA32, false, false);
        tex.filterMode = FilterMode.Point;
        img.texture = tex;
    }

    /// <summary>
    /// Writes the last uploaded frame as a PNG; does nothing when no frame has been uploaded yet.
    /// </summary>
    public void Dump(string path)
    {
        if (tex) File.WriteAllBytes(path, tex.EncodeToPNG());
    }

    public string Info => $"tex {(tex ? tex.width + "x" + tex.height : "-")} ekran {Screen.width}x{Screen.height} yüzey {(view != IntPtr.Zero ? ulSurfaceGetWidth(ulViewGetSurface(view)) + "x" + ulSurfaceGetHeight(ulViewGetSurface(view)) + " satır " + ulSurfaceGetRowBytes(ulViewGetSurface(view)) : "-")}";

    public void Focus(bool on) { if (view == IntPtr.Zero) return; if (on) ulViewFocus(view); else ulViewUnfocus(view); }
    public void LoadURL(string url) { var u = S(url); ulViewLoadURL(view, u); ulDestroyString(u); }
    /// <summary>
    /// Returns the script result as text; a non-empty exception string is logged as a warning
    /// instead of being thrown.
    /// </summary>
    public string Eval(string js) { var s = S(js); var r = ulViewEvaluateScript(view, s, out var ex); ulDestroyString(s);
        if (ex != IntPtr.Zero) { var e = Str(ex); if (!string.IsNullOrEmpty(e)) Debug.LogWarning("[Sytato] JS hata: " + e); } return Str(r); }

    /// <summary>
    /// The attribute lets AOT builds hand this static method to native code.
    /// </summary>
    [AOT.MonoPInvokeCallback(typeof(ConsoleCb))]
    static void Console(IntPtr ud, IntPtr v, int source, int level, IntPtr msg, uint line, uint col, IntPtr sid)
    {
        // For example, a page logging "@@uready" raises OnMessage with "ready".
        var m = Str(msg) ?? "";
        // Console messages that start with "@@u" are a signal to the game. Everything after the
        // three-character prefix goes to KWeb.OnMessage and is not logged.
        if (m.StartsWith("@@u")) { KWeb.Raise(m.Substring(3)); return; }
        var line2 = $"[Sytato] sayfa: {m} ({Str(sid)}:{line})";
        // Level 3 is logged as a warning; every other level goes to Debug.Log together with the
        // source id and line.
        if (level == 3) Debug.LogWarning(line2); else Debug.Log(line2);
    }

    void Update()
    {
        if (view == IntPtr.Zero) return;
        // kare çözünürlüğü otomatik — kullanıcı pencereyi/çözünürlüğü değiştirince
        // sayfa eski boyutta render ediliyordu
        if (Screen.width != w || Screen.height != h)
        {
            w = Screen.width; h = Screen.height;
            // The view is resized to the new pixel size and its scale is recomputed, so layout
            // follows window or resolution changes.
            ulViewResize(view, (uint)w, (uint)h);
            ulViewSetDeviceScale(view, Scale());
        }
        // Input is sent before ulUpdate so it is handled in the same frame's update and render.
        Mouse();
        var t0 = Time.realtimeSinceStartupAsDouble;
        ulUpdate(renderer);
        ulRefreshDisplay(renderer, 0);
        // When forcePaint is set, the view is marked for repaint on every frame before ulRender.
        if (forcePaint) ulViewSetNeedsPaint(view, true);
        ulRender(renderer);

        var surf = ulViewGetSurface(view);
        var dirty = ulSurfaceGetDirtyBounds(surf);
        // Kept as text so callers can read the last dirty rectangle, for example "0,0,1920,1080".
        lastDirty = $"{dirty.left},{dirty.top},{dirty.right},{dirty.bottom}";
        if (!dirty.Empty)
        {
            var px = ulSurfaceLockPixels(surf);
            int rb = (int)ulSurfaceGetRowBytes(surf), tw = (int)ulSurfaceGetWidth(surf), th = (int)ulSurfaceGetHeight(surf);
            // The texture follows the surface size, not the screen size, and is rebuilt only when
            // that size changes.
            if (!tex || tex.width != tw || tex.height != th) MakeTex(tw, th);
            // The whole surface is uploaded even if only part of it is dirty.
            if (rb == tw * 4) tex.LoadRawTextureData(px, tw * th * 4);
            else
            {
                // satır boşluğu: ekran GENİŞLİĞİ değil, yüzeyin genişliği
                if (buf == null || buf.Length != tw * th * 4) buf = new byte[tw * th * 4];
                // With padded rows, for example tw=1000 and rb=4032, each row copies 4000 bytes
                // from px+y*4032 into buf at y*4000, which drops the padding.
                for (int y = 0; y < th; y++) Marshal.Copy(px + y * rb, buf, y * tw * 4, tw * 4);
                tex.LoadRawTextureData(buf);
            }
            tex.Apply(false);
            // The pixels stay locked until after the upload, and clearing the dirty bounds
            // afterwards means the next upload happens only after new drawing.
            ulSurfaceUnlockPixels(surf);
            ulSurfaceClearDirtyBounds(surf);
        }
        lastMs = (float)((Time.realtimeSinceStartupAsDouble - t0) * 1000.0);
    }

    void Mouse()
    {
        var m = UnityEngine.InputSystem.Mouse.current; if (m == null) return;
        var p = m.position.ReadValue();
        // Flips to top-down coordinates: with h=1080, a cursor at Unity y=0 becomes row 1079.
        int x = (int)p.x, y = h - 1 - (int)p.y; // Ultralight üstten, Unity alttan
        MouseOver = Visible && Alpha(x, y) > 8;
        // A move event is sent only when the position changes.
        if (p != lastMouse) { lastMouse = p; Fire(ulCreateMouseEvent(0, x, y, 0)); }
        // The array order matches Ultralight button numbers i+1: 1 left, 2 middle, 3 right.
        var up = new[] { m.leftButton, m.middleButton, m.rightButton };
        for (int i = 0; i < 3; i++)
        {
            bool down = up[i].isPressed;
            // Sends mouse-down (type 1) or mouse-up (type 2) only on a state change, at the
            // current cursor position.
            if (down != btn[i]) { btn[i] = down; Fire(ulCreateMouseEvent(down ? 1 : 2, x, y, i + 1)); }
        }
        var sc = m.scroll.ReadValue();
        // Small scroll deltas are multiplied by 100, so a wheel value of 1 scrolls 100 pixels; a
        // delta of 10 or more on either axis passes through unscaled.
        if (sc.y != 0 || sc.x != 0) { if (Mathf.Abs(sc.y) < 10 && Mathf.Abs(sc.x) < 10) sc *= 100;
            var e = ulCreateScrollEvent(0, (int)sc.x, (int)sc.y); ulViewFireScrollEvent(view, e); ulDestroyScrollEvent(e); }
    }
    /// <summary>
    /// Takes ownership of the event and destroys it after firing.
    /// </summary>
    void Fire(IntPtr e) { ulViewFireMouseEvent(view, e); ulDestroyMouseEvent(e); }

    byte Alpha(int x, int y)
    {
        // Coordinates outside the texture, or no texture yet, count as fully transparent.
        if (!tex || x < 0 || y < 0 || x >= tex.width || y >= tex.height) return 0;
        var d = tex.GetPixelData<byte>(0);
        // Index of the alpha byte in BGRA data. Rows are stored top-first as copied from the
        // surface, so y is used unflipped; for example, (10,20) at width 1920 gives byte 153643.
        int i = (y * tex.width + x) * 4 + 3;
        return i < d.Length ? d[i] : (byte)0;
    }

    void OnText(char c)
    {
        // The page gets no text while the KeysToPage filter says the game owns the keyboard.
        if (!KeysToPage()) return;
        if (view == IntPtr.Zero || c < ' ' && c != '\r' && c != '\t' && c != '\b') return;
        if (c < ' ') return;
        // Only characters at or above space get here, so Enter, Tab and Backspace reach the page
        // as key events in LateUpdate instead.
        var s = S(c.ToString());
        // Type 3 is a Char event; the same string is passed as both text and unmodified text.
        var ev = ulCreateKeyEvent(3, 0, 0, 0, s, s, false, false, false);
        ulViewFireKeyEvent(view, ev); ulDestroyKeyEvent(ev); ulDestroyString(s);
    }

    void LateUpdate()
    {
        var kb = Keyboard.current; if (kb == null || view == IntPtr.Zero || !KeysToPage()) return;
        // Ultralight modifier bits: Alt=1, Ctrl=2, Shift=8. For example, Ctrl+Shift gives 10.
        uint mods = (uint)((kb.altKey.isPressed ? 1 : 0) | (kb.ctrlKey.isPressed ? 0b010 : 0) | (kb.shiftKey.isPressed ? 0b1000 : 0));
        foreach (var (key, vk) in SPECIAL)
        {
            var ctl = kb[key];
            bool ctrlWord = vk >= 'A' && vk <= 'Z';
            // Letter keys are forwarded only while Ctrl is held, so Ctrl+C sends code 67 while
            // plain typing goes through OnText alone.
            if (ctrlWord && (mods & 2) == 0) continue;
            // A press sends a raw key-down (type 2) and a release sends key-up (type 1).
            if (ctl.wasPressedThisFrame) KeyEv(2, mods, vk);
            if (ctl.wasReleasedThisFrame) KeyEv(1, mods, vk);
            // Enter için Char yok — elle
            if (vk == 13 && ctl.wasPressedThisFrame)
            { var s = S("\r"); var e = ulCreateKeyEvent(3, mods, vk, 0, s, s, false, false, false);
                ulViewFireKeyEvent(view, e); ulDestroyKeyEvent(e); ulDestroyString(s); }
        }
    }
    /// <summary>
    /// Key event with no text, used for presses and releases of the SPECIAL keys.
    /// </summary>
    void KeyEv(int type, uint mods, int vk)
    {
        var e = ulCreateKeyEvent(type, mods, vk, 0, IntPtr.Zero, IntPtr.Zero, false, false, false);
        ulViewFireKeyEvent(view, e); ulDestroyKeyEvent(e);
    }
    /// <summary>
    /// Windows virtual-key codes for navigation and editing keys, plus the letters used in Ctrl
    /// shortcuts.
    /// </summary>
    static readonly (Key, int)[] SPECIAL = { (Key.Enter, 13), (Key.NumpadEnter, 13), (Key.Backspace, 8), (Key.Tab, 9), (Key.Escape, 27), (Key.Delete, 46),
        (Key.LeftArrow, 37), (Key.UpArrow, 38), (Key.RightArrow, 39), (Key.DownArrow, 40), (Key.Home, 36), (Key.End, 35), (Key.PageUp, 33), (Key.PageDown, 34),
        (Key.A, 65), (Key.C, 67), (Key.V, 86), (Key.X, 88), (Key.Z, 90) };

    void OnDestroy()
    {
        if (Keyboard.current != null) Keyboard.current.onTextInput -= OnText;
        // Only the view is destroyed; one ulUpdate runs so the renderer processes the removal. The
        // renderer stays alive for reuse.
        if (view != IntPtr.Zero) { ulDestroyView(view); ulUpdate(renderer); }
        view = IntPtr.Zero;
        // Clearing Instance lets the next Open create a fresh overlay.
        if (Instance == this) Instance = null;
    }

    /// true iken her kare SetNeedsPaint.
    public static bool forcePaint;
}

/// <summary>
/// Routes page messages to the game and chooses which web surface to use, preferring the Ultralight
/// overlay.
/// </summary>
public static class KWeb
{
    public static event Action<string> OnMessage;
    /// <summary>
    /// Raised from the overlay's console callback; with no subscribers the message is dropped.
    /// </summary>
    internal static void Raise(string m) => OnMessage?.Invoke(m);

    /// <summary>
    /// The default lets every key reach the page until something replaces this filter.
    /// </summary>
    public static System.Func<bool> KeysToPage = () => true;

    /// Mevcut yüzey varsa o; yoksa null.
    public static IKWeb Current => KOverlay.I ? (IKWeb)KOverlay.I : KChrome.I ? KChrome.I : null;

    /// <summary>
    /// Reuses whichever surface already exists. If none exists, it tries the overlay first and
    /// calls KChrome.Open only when KOverlay.Open returns null, such as when the DLLs cannot be
    /// loaded.
    /// </summary>
    public static IKWeb Open(string url)
    {
        if (KOverlay.I) { KOverlay.I.LoadURL(url); return KOverlay.I; }
        if (KChrome.I) { KChrome.I.LoadURL(url); return KChrome.I; }
        var o = KOverlay.Open(url);
        if (o) return o;
        return KChrome.Open(url);
    }
}
