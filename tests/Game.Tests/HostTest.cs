using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test is a new run of the program: the start's scene booted on a fresh player loop with its
/// own user folder, the program's per-run statics back at their declared values, and server.json
/// (KApp's cached config) naming the url that ServerUrl chooses.
/// </summary>
public abstract class HostTest : IDisposable
{
    protected readonly string UserDir = Path.Combine(Path.GetTempPath(), "gt-" + Guid.NewGuid().ToString("N"));
    readonly string url;

    // What one run of the program keeps in statics, with the values they are declared with.
    // A disposable value (the single-instance mutex) is closed, as when the process ends.
    static readonly (FieldInfo f, object v)[] RunState = new (Type, string, object)[]
    {
        (typeof(KApp), "cfg", null), (typeof(KApp), "lang", null), (typeof(KApp), "langChosen", true), (typeof(KApp), "siteOnQuit", true),
        (typeof(KApp), "playBlocked", false), (typeof(KApp), "inGame", false), (typeof(KApp), "single", null), (typeof(GraphicsSettings), "s", null),
        (typeof(KMenu), "sessUser", null), (typeof(KMenu), "token", null), (typeof(KMenu), "server", 0), (typeof(KMenu), "ServerName", ""),
        (typeof(KMenu), "loadEl", null), (typeof(KMenu), "loadFading", 0), (typeof(UiKit), "Hover", null), (typeof(SytatoApi), "Token", null),
        (typeof(KWebHud), "Enabled", true), (typeof(KWebHud), "started", false), (typeof(KWebHud), "pageReady", false),
        (typeof(KWebHud), "loadedUrl", null), (typeof(KWebHud), "Typing", false),
    }.Select(x => (x.Item1.GetField(x.Item2, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static), x.Item3)).ToArray();

    protected HostTest()
    {
        Directory.CreateDirectory(UserDir);
        url = ServerUrl();
        Restart();
    }

    /// <summary>The server that server.json names, chosen before the scene boots: by default a local port where nothing listens.</summary>
    protected virtual string ServerUrl() => "http://127.0.0.1:" + FreePort();

    /// <summary>A new run of the program in this process, with the same user folder and server.</summary>
    protected void Restart()
    {
        EngineHost.Reset();
        foreach (var (f, v) in RunState) { (f.GetValue(null) as IDisposable)?.Dispose(); f.SetValue(null, v); }
        Point(url);
        EngineHost.PersistentDataPath = UserDir;
        Boot();
        EngineHost.Frames(2);
    }

    protected virtual void Boot() => Host.Boot(null, UserDir);

    /// <summary>server.json as KApp read it: url and updateUrl.</summary>
    protected static void Point(string url) => RunState[0].f.SetValue(null, new JObject { ["url"] = url, ["updateUrl"] = url });

    /// <summary>A local port that was free a moment ago.</summary>
    protected static string FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p.ToString();
    }

    protected static void Until(Func<bool> done, float secs = 10f) => Assert.True(EngineHost.RunUntil(done, secs));

    protected static bool OnScreen(string text) => Host.Screen().Contains(text);

    /// <summary>A private instance field of o.</summary>
    protected static T F<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

    // ---- input as the player gives it ----

    protected static void Tap(Key k) { Keyboard.current.Tap(k); EngineHost.Frames(3); }
    protected static void Type(string s) { Keyboard.current.Type(s); EngineHost.Frames(2); }
    protected static void Click(string text) { Assert.True(UiKit.ClickText(text), "no label " + text); EngineHost.Frames(2); }

    /// <summary>The mouse to a screen point (origin bottom-left, as the Input System's), then a click with button (-1: none).</summary>
    protected static void MouseAt(Vector2 screen, int button = 0)
    {
        Mouse.current.Move(screen);
        EngineHost.Frames(2);
        if (button < 0) return;
        Mouse.current.Press(button); EngineHost.Frames(2);
        Mouse.current.Release(button); EngineHost.Frames(3);
    }

    /// <summary>The same on a point of e's panel (origin top-left, panel units), e's centre by default.</summary>
    protected static void MouseAt(VisualElement e, int button = 0, Vector2? at = null)
    {
        var p = (at ?? e.worldBound.center) / RuntimePanelUtils.ScreenToPanel(e.panel, Vector2.one).x;
        MouseAt(new Vector2(p.x, Screen.height - p.y), button);
    }

    /// <summary>A pointer event of type T sent to e itself (pieces without text or size to aim at), then two frames.</summary>
    protected static void Send<T>(VisualElement e, int button = 0) where T : PointerEventBase<T>, new()
    {
        using var ev = PointerEventBase<T>.GetPooled();
        foreach (var (p, v) in new[] { ("button", button), ("clickCount", 1) }) typeof(T).GetProperty(p).GetSetMethod(true).Invoke(ev, new object[] { v });
        ev.target = e;
        e.SendEvent(ev);
        EngineHost.Frames(2);
    }

    public virtual void Dispose()
    {
        EngineHost.Reset();
        try { Directory.Delete(UserDir, true); } catch (IOException) { }
    }
}
