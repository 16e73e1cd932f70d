/*
 * Connects the game to an HTML interface page running in an embedded Chromium view. KWebHud loads
 * the page hidden, either ahead of time with Prewarm/Preload or per character with Begin. It then
 * waits for the page's @ready message before calling ul.start. After that, each Flush sends the
 * queued game messages and a position tick in one Eval. Page messages come back through OnPage and
 * are routed to the game, audio and settings. The static flags started, pageReady and loadedUrl
 * decide whether a reload is needed. KWebPortrait reads portrait render textures from the GPU,
 * encodes them to PNG on a worker thread and hands the resulting scripts back during Flush.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.InputSystem;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using VoltstroStudios.UnityWebBrowser;
using VoltstroStudios.UnityWebBrowser.Core;

// Arayuz (ul.html) Chromium'da; durum ve girdiler C#'ta.

public static class KWebHud
{
    public static bool Enabled = true;

    static bool started, pageReady;
    static string loadedUrl;
    static JObject startArgs;
    static SytatoGame G;

    public static bool On => Enabled && started && KWeb.Current != null;

    /// <summary>
    /// The token is URL-escaped; a null token yields an empty k parameter.
    /// </summary>
    public static string Url =>
        SytatoApi.Base.TrimEnd('/') + "/ul.html?k=" + UnityWebRequest.EscapeURL(SytatoApi.Token ?? "");

    static readonly List<string> queue = new();   // oyun->sayfa: tick yerine akar, BIR kez olur
    static readonly StringBuilder sb = new();
    static readonly CultureInfo CI = CultureInfo.InvariantCulture;
    public static bool Typing;

    /// <summary>
    /// Without a token it loads about:blank and leaves loadedUrl null, so a later Preload or Begin
    /// sees a mismatch and loads the real URL. The handler is removed before being added so
    /// repeated calls never subscribe twice.
    /// </summary>
    public static void Prewarm()
    {
        if (!Enabled) return;
        KWeb.OnMessage -= OnPage; KWeb.OnMessage += OnPage;
        var view = KWeb.Open(SytatoApi.Token != null ? Url : "about:blank");
        if (view != null) { view.Visible = false; loadedUrl = SytatoApi.Token != null ? Url : null; pageReady = false; }
    }

    public static void Preload()
    {
        if (!Enabled || KWeb.Current == null || started) return;
        string url = SytatoApi.Token != null ? Url : null;
        if (url == loadedUrl) return;
        loadedUrl = url;
        pageReady = false;
        KWeb.Current.Visible = false;
        KWeb.Current.LoadURL(url ?? "about:blank");
    }

    /// <summary>
    /// Resets started and the message queue. startArgs is held until StartPage, which may run later
    /// from OnPage. KeysToPage reads Typing live through the lambda.
    /// </summary>
    public static void Begin(SytatoGame g, JObject ch)
    {
        if (!Enabled) return;
        G = g; started = false; Typing = false;
        queue.Clear();
        startArgs = new JObject { ["id"] = ch["id"], ["cls"] = ch["cls"], ["race"] = ch["race"], ["name"] = ch["name"], ["token"] = SytatoApi.Token };
        KWeb.OnMessage -= OnPage; KWeb.OnMessage += OnPage;
        KWeb.KeysToPage = () => Typing;

        // The already-loaded page is reused only when it was opened with the current URL,
        // including the current token.
        if (KWeb.Current != null && loadedUrl == Url)
        {
            // Prewarm zaten ayni sayfayi acti: sayfa hazirsa hemen baslat, degilse @ready beklenir.
            KWeb.Current.Visible = false;
            if (pageReady) StartPage();
            return;
        }

        loadedUrl = Url;
        pageReady = false;
        var view = KWeb.Open(Url);
        if (view != null) view.Visible = false;
        // If the view cannot be opened, the static Enabled flag is cleared, so the rest of the
        // session falls back to the Unity interface.
        if (view == null) { Enabled = false; Debug.LogWarning("[Sytato] Chromium açılamadı: Unity arayüzü kullanılıyor"); }
    }

    static void StartPage()
    {
        // Settings and volumes are read at start time rather than in Begin, so the page gets the
        // latest values.
        startArgs["settings"] = GraphicsSettings.ForPage();
        if (KAudio.Instance) startArgs["vol"] = new JObject { ["sfx"] = KAudio.Instance.SfxVolume, ["music"] = KAudio.Instance.musicVol };
        KWeb.Current.Eval("ul.start(" + startArgs.ToString(Formatting.None) + ")");
        started = true;
        GameHud.Instance?.WebMode(true);
    }

    /// <summary>
    /// started is cleared before Preload because Preload returns while started is true. With
    /// loadedUrl null and a token present, Preload reloads the page hidden.
    /// </summary>
    public static void End()
    {
        started = false; Typing = false; queue.Clear(); G = null;
        if (KWeb.Current == null) return;
        // Browser instance bir sonraki logine ayni temiz ilk-yuk sayfasiyla hazirlanir.
        KWeb.Current.Visible = false;
        loadedUrl = null;
        Preload();
    }

    public static void LayerLost()
    {
        // Clears every flag so the next Begin opens a fresh view; WebMode(false) is sent only if
        // the page had actually been started.
        bool was = started; started = false; Typing = false; loadedUrl = null; pageReady = false;
        if (was) GameHud.Instance?.WebMode(false);
    }

    /// <summary>
    /// Each raw string is later spliced verbatim into a JS array, so it must already be a valid
    /// JSON value. Messages arriving with no game are dropped.
    /// </summary>
    public static void Msg(string raw) { if (Enabled && G != null) queue.Add(raw); }
    public static void Eval(string js) { if (On) KWeb.Current.Eval(js); }
    // JS'e ciplak deger enjekte etmek YASAK: oyuncu ADI ('); window.close()// -> kod calistirma. Kodlayici tek dogru kaynaktir.
    static string Q(string s) => JToken.FromObject(s ?? "").ToString(Formatting.None);
    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator; at most three decimals with trailing
    /// zeros dropped, e.g. 1.23456 gives 1.235 and 2.5 gives 2.5.
    /// </summary>
    static string F(float v) => v.ToString("0.###", CI);

    public static void Flush()
    {
        if (!On || G == null) return;
        KWeb.Current.Visible = !KMenu.LoadingVisible;   // oyun kendi basliklarini ekrana basar, Chromium ustuyle cakisirdi
        sb.Clear();
        // Portrait scripts run as their own Eval calls before the batched script below; they are
        // not appended to sb.
        KWebPortrait.Flush();
        if (queue.Count > 0)
        {
            sb.Append("ul.msgs([");
            for (int i = 0; i < queue.Count; i++) { if (i > 0) sb.Append(','); sb.Append(queue[i]); }
            sb.Append("]);");
            queue.Clear();
        }
        // When self tests false the page gets an empty tick. route:false is sent only while the
        // game has no route.
        var s = G.self; var target = G.target;
        sb.Append(s
            ? "ul.tick({x:" + F(s.x) + ",z:" + F(s.z) + ",r:" + F(s.r)
              + ",target:" + (target ? Q(target.id) : "null")
              + ",attacking:" + (G.attacking ? "true" : "false")
              + (G.route == null ? ",route:false" : "")
              + "})"
            : "ul.tick({})");
        sb.Append(';');
        FpsTick();
        KWeb.Current.Eval(sb.ToString());
    }

    // Sayfa kare hizi
    static float fpsT, worst;
    static int fpsN;
    /// <summary>
    /// Counts Flush calls over windows of at least 0.5 s and tracks the worst frame in ms; e.g. 30
    /// calls in 0.5 s reports 60. Counters reset each window even when ShowFps is off.
    /// </summary>
    static void FpsTick()
    {
        fpsN++;
        worst = Mathf.Max(worst, Time.unscaledDeltaTime * 1000f);
        float dt = Time.unscaledTime - fpsT;
        if (dt >= .5f)
        {
            if (GraphicsSettings.ShowFps) sb.Append($"ul.fps({Mathf.RoundToInt(fpsN / dt)},{Mathf.RoundToInt(worst)},{Q(SystemInfo.graphicsDeviceName)});");
            fpsT = Time.unscaledTime; fpsN = 0; worst = 0;
        }
    }

    // ---- sayfa -> C#: sunucuya iletilenleri existing __game metotlari adapte eder ----
    static void OnPage(string json)
    {
        // Malformed JSON and unknown t values are ignored.
        JObject j; try { j = JObject.Parse(json); } catch { return; }
        switch ((string)j["t"])
        {
            case "@ready":
                pageReady = true;
                if (G != null && startArgs != null && !started) StartPage();
                break;
            case "@net":
                if (j["m"] is JObject msg) G?.Send(msg);
                break;
            case "@audio":
                KAudio.Instance?.Play((string)j["n"], j["vol"] != null ? (float)j["vol"] : 1f, 1f, 40f); break;
            case "@skill":  G?.UseSkill((int)j["i"]); break;
            case "@quest":  G?.GotoQuest((string)j["id"]); break;
            // A known, live NPC id takes priority; otherwise the x/z coordinates are used when x
            // is present and not null.
            case "@go":     if (G != null) { string npc = (string)j["npc"]; if (npc != null && G.ents.TryGetValue(npc, out Entity e) && e) G.GoNpc(e); else if (j["x"] != null && j["x"].Type != JTokenType.Null) G.WalkTo(new Vector2((float)j["x"], (float)j["z"])); } break;
            case "@exit":   G?.Exit((string)j["mode"] ?? "char", null, null); break;
            case "@typing": Typing = KData.Bool(j["on"]); KWeb.Current?.Focus(Typing); break;
            case "@esc":    G?.WebEscape(); break;
            case "@log":    Debug.Log("[Sytato] sayfa: " + j["v"]); break;  // JS'ten sinama kancasi
            case "@doll":   KWebPortrait.DollAt = Time.unscaledTime; break;
            case "@dollrot":KWebPortrait.DollYaw += (float)j["d"]; break;    // modaldeki karaktere surukleme
            case "@set":    GraphicsSettings.FromPage(j["p"] as JObject); break;
            // A missing width or height defaults to 1600x900, and vsync defaults to on when
            // absent.
            case "@display": KApp.SetDisplay((string)j["mode"], (int?)j["width"] ?? 1600, (int?)j["height"] ?? 900, j["vsync"] == null || KData.Bool(j["vsync"])); break;
            case "@vol":    KAudio.Instance?.SetVolume((string)j["kind"], (float)j["v"]); break;
        }
    }

    static readonly (Key k, string s)[] KEYS = BuildKeys();

    static (Key, string)[] BuildKeys()
    {
        var l = new List<(Key, string)>();
        // Relies on Key.A..Key.Z being contiguous, e.g. Key.C maps to "c".
        for (var k = Key.A; k <= Key.Z; k++) l.Add((k, ((char)('a' + (k - Key.A))).ToString()));
        // In the Input System enum Digit0 comes after Digit9, so it is mapped to "0" while Digit3
        // gives '1'+2 = "3".
        for (var k = Key.Digit1; k <= Key.Digit0; k++) l.Add((k, k == Key.Digit0 ? "0" : ((char)('1' + (k - Key.Digit1))).ToString()));
        for (var k = Key.F1; k <= Key.F12; k++) l.Add((k, "f" + (1 + (k - Key.F1))));
        l.Add((Key.Tab, "tab")); l.Add((Key.Space, "space"));
        l.Add((Key.Enter, "enter")); l.Add((Key.NumpadEnter, "enter"));
        l.Add((Key.Escape, "escape"));
        return l.ToArray();
    }

    /// <summary>
    /// Skipped while Typing so chat input is not read as hotkeys. Key names are fixed strings, so
    /// they are inserted without Q.
    /// </summary>
    public static void Keys()
    {
        var kb = Keyboard.current;
        if (!On || kb == null || Typing) return;
        foreach (var (k, name) in KEYS)
            if (kb[k].wasPressedThisFrame) KWeb.Current.Eval("ul.key('" + name + "')");
    }

    // ---- C# -> sayfa: komutlar ----
    public static void OpenNpc(Entity n) => Eval("ul.openNpc(" + Q(n.id) + ")");
    public static void OpenTeleport(string gateId) => Eval("ul.openTeleport(" + Q(gateId) + ")");
    public static void Toast(string m, string col) => Eval("__game.hud.toast(" + Q(m) + (col != null ? "," + Q(col) : "") + ")");
    public static void SystemMessage(string m) => Eval("__game.hud.sys(" + Q(m) + ")");
    public static void Settings() => Eval("ul.key('settings')");

    public static void PlayerMenu(Entity p, Vector2 screen)
    {
        // Converts Unity screen coordinates (pixels, origin bottom-left) to page coordinates
        // (origin top-left, divided by device scale). Example: screen height 1080, scale 2 and
        // point (400, 1000) give (200, 40).
        var scale = KWeb.Current != null ? KWeb.Current.DeviceScale : 1.0;
        Eval("(()=>{const e=__game.entities.get(" + Q(p.id) + "); if(e) __game.hud.playerMenu(e,"
             + F((float)(screen.x / scale)) + "," + F((float)((Screen.height - screen.y) / scale)) + ")})()");
    }

    // Karaktere baska yere tiklaninca chat penceresi kapansin.
    public static void WorldClick()
    {
        // A focused chat input closes the chat; any other focused form control is blurred. The
        // menu is closed in every case if the page defines closeMenu.
        Eval("(()=>{const a=document.activeElement; if(a&&a.id==='chat-in') __game.hud.closeChat(); else if(a&&a!==document.body&&['INPUT','SELECT','TEXTAREA','BUTTON'].includes(a.tagName)) a.blur(); __game.hud.closeMenu?.()})()");
    }
}

// Portre RenderTexture'lari AsyncGPUReadback ile okunur, PNG olarak sayfaya gider.
public static class KWebPortrait
{
    /// <summary>
    /// One flag per kind (0 face, 1 body). A Push is dropped while the previous readback or encode
    /// for that kind is still pending.
    /// </summary>
    static readonly bool[] busy = new bool[2];
    /// <summary>
    /// Concurrent because the worker thread enqueues and the main thread dequeues in Flush.
    /// </summary>
    static readonly ConcurrentQueue<string> ready = new();
    public static float DollYaw;
    public static float DollAt = -9f;
    public static bool DollWanted => Time.unscaledTime - DollAt < 1f;

    public static void Push(int kind, RenderTexture rt)
    {
        if (!KWebHud.On || !rt || busy[kind] || !SystemInfo.supportsAsyncGPUReadback) return;
        busy[kind] = true;
        int w = rt.width, h = rt.height;
        string name = kind == 0 ? "face" : "body";
        AsyncGPUReadback.Request(rt, 0, TextureFormat.RGBA32, rq =>
        {
            if (rq.hasError) { busy[kind] = false; return; }
            var px = rq.GetData<byte>().ToArray();   // worker BURAYA DOKUNMAZ (NativeArray GC alanina kacamaz)
            System.Threading.Tasks.Task.Run(() =>
            {
                // Encoding runs off the main thread. busy is cleared in finally even when encoding
                // throws, and that frame is silently lost.
                try { ready.Enqueue("ul.pic('" + name + "','data:image/png;base64," + Convert.ToBase64String(UnityEngine.ImageConversion.EncodeArrayToPNG(px, GraphicsFormat.R8G8B8A8_UNorm, (uint)w, (uint)h)) + "')"); }
                catch { } finally { busy[kind] = false; }
            });
        });
    }

    /// <summary>
    /// Everything queued is dequeued, but KWebHud.Eval only runs while On, so pictures drained
    /// while the page is not started are discarded.
    /// </summary>
    public static void Flush()
    {
        while (ready.TryDequeue(out var js)) KWebHud.Eval(js);
    }
}
