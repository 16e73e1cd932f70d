// The host's part: what the Unity scene and player would do for this program, and no more.
// It builds the scene objects that the code expects to find, runs the player loop at 60 frames a
// second, and is the program's device and screen: commands on standard input between frames.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

public static class Host
{
    public static readonly List<GameObject> Scene = new List<GameObject>();
    static float waitUntil;

    /// <summary>Builds the scene as Unity would load it. dataPath: the player's data folder, which holds Resources.</summary>
    public static void Boot(string dataPath = null, string persistentPath = null)
    {
        EngineHost.DataPath = dataPath ?? System.IO.Path.Combine(AppContext.BaseDirectory, "Sytato_Data");
        if (persistentPath != null) EngineHost.PersistentDataPath = persistentPath;
        Scene.Clear();
        var cam = Add<Camera>("Main Camera");
        Add<UiKit>("UiKit");
        Add<UiRoot>("UiRoot");
        Add<KAudio>("KAudio");
        Add<Effects>("Effects");
        Add<KLauncher>("KLauncher");
        Add<KMenu>("KMenu");
        Add<GameHud>("GameHud");
        Add<SytatoGame>("SytatoGame", g =>
        {
            // The inspector fields of the scene's SytatoGame.
            g.sharedJson = Resources.Load<TextAsset>("kdata/shared");
            g.gameJson = Resources.Load<TextAsset>("kdata/game");
            g.cam = cam;
            g.models = ScriptableObject.CreateInstance<SytatoModels>();
            g.models.names = new string[0];
            g.models.prefabs = new GameObject[0];
            var zones = new List<ZoneInfo>();
            foreach (var z in (Newtonsoft.Json.Linq.JObject)Newtonsoft.Json.Linq.JObject.Parse(g.sharedJson.text)["ZONES"])
                zones.Add(new ZoneInfo { name = z.Key, scene = z.Key, size = (float)z.Value["size"], colliders = Resources.Load<TextAsset>("kzone/" + z.Key) });
            g.zones = zones.ToArray();
        });
        // The scene's render and debug components: the camera's tonemap, grass drawing, the FPS overlay (editor only).
        cam.gameObject.AddComponent<SytatoTonemap>();
        Add<SytatoGrass>("SytatoGrass");
        Add<SytatoFps>("SytatoFps");
        Add<SytatoBoot>("SytatoBoot");
    }

    /// <summary>A scene object: its inspector fields are set before it wakes, as when a scene loads.</summary>
    static T Add<T>(string name, Action<T> fields = null) where T : Component
    {
        var go = new GameObject(name);
        go.SetActive(false);
        Scene.Add(go);
        var c = go.AddComponent<T>();
        fields?.Invoke(c);
        go.SetActive(true);
        return c;
    }

    /// <summary>Runs one console command; returns what it prints.</summary>
    public static string Command(string line)
    {
        line = line.Trim();
        int sp = line.IndexOf(' ');
        string cmd = sp < 0 ? line : line.Substring(0, sp), arg = sp < 0 ? "" : line.Substring(sp + 1).Trim();
        switch (cmd)
        {
            case "": return "";
            case "click": return UiKit.ClickText(arg) ? "" : "no visible text: " + arg + "\n";
            case "type": Keyboard.current.Type(arg); return "";
            case "key": return Key(arg, k => Keyboard.current.Tap(k));
            case "hold":
            {
                var p = arg.Split(' ');
                float secs = p.Length > 1 ? float.Parse(p[1], CultureInfo.InvariantCulture) : 1f;
                return Key(p[0], k => { Keyboard.current.Press(k); Later(secs, () => Keyboard.current.Release(k)); });
            }
            case "point": case "rpoint":
            {
                var p = arg.Split(' ');
                if (p.Length < 2) return "usage: " + cmd + " x y\n";
                float x = float.Parse(p[0], CultureInfo.InvariantCulture), y = float.Parse(p[1], CultureInfo.InvariantCulture);
                // Console coordinates are top-left like the screen; the Input System's are bottom-left.
                Mouse.current.Move(new Vector2(x, UnityEngine.Screen.height - y));
                Mouse.current.Click(cmd == "point" ? 0 : 1);
                return "";
            }
            case "drag":
            {
                var p = arg.Split(' ');
                if (p.Length < 4) return "usage: drag x1 y1 x2 y2\n";
                Vector2 At(int i) => new Vector2(float.Parse(p[i], CultureInfo.InvariantCulture), UnityEngine.Screen.height - float.Parse(p[i + 1], CultureInfo.InvariantCulture));
                // Down at the first point, five moves two frames apart towards the second, then up there.
                Mouse.current.Move(At(0));
                Mouse.current.Press(0);
                for (int i = 1; i <= 5; i++) { var to = Vector2.Lerp(At(0), At(2), i / 5f); Later(i / 30f, () => Mouse.current.Move(to)); }
                Later(6 / 30f, () => Mouse.current.Release(0));
                return "";
            }
            case "wait": waitUntil = Time.unscaledTime + float.Parse(arg, CultureInfo.InvariantCulture); return "";
            case "screen": return Screen();
            case "quit": Application.Quit(); return "";
            // The page side of the web HUD: a line on the browser view's console ("@@u{...}" is a message to the game).
            case "page": if (!KChrome.I) return "no page view\n"; KChrome.I.view.Client.Console(arg); return "";
            default: return "commands: click <text> | type <text> | key <Key> | hold <Key> [s] | point x y | rpoint x y | drag x1 y1 x2 y2 | wait <s> | page <console line> | screen | quit\n";
        }
    }

    static string Key(string name, Action<Key> act)
    {
        if (!Enum.TryParse(name, true, out Key k)) return "no such key: " + name + "\n";
        act(k);
        return "";
    }

    static readonly List<(float at, Action a)> timers = new List<(float, Action)>();
    static void Later(float secs, Action a) => timers.Add((Time.unscaledTime + secs, a));

    /// <summary>One frame of the player loop, with the host's own timers.</summary>
    public static void Frame()
    {
        EngineHost.Frame();
        for (int i = timers.Count - 1; i >= 0; i--)
            if (Time.unscaledTime >= timers[i].at) { var a = timers[i].a; timers.RemoveAt(i); a(); }
    }

    /// <summary>The visible UI text, indented by depth, then the named objects of the scene.</summary>
    public static string Screen()
    {
        var sb = new StringBuilder();
        foreach (var panel in UIStandIn.Panels)
        {
            // Each panel starts with the names of the document's top elements (UiKit's is kroot).
            var top = panel.visualTree.Children().SelectMany(d => d.Children()).Where(UIStandIn.IsShown);
            sb.Append("panel:").AppendJoin("", top.Select(c => " " + c.name)).Append('\n');
            Print(panel.visualTree, 1, sb);
        }
        sb.Append("objects:");
        foreach (var go in UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None))
            if (go.transform.parent == null && go.activeSelf) sb.Append(' ').Append(go.name);
        return sb.Append('\n').ToString();
    }

    static void Print(VisualElement e, int depth, StringBuilder sb)
    {
        if (!UIStandIn.IsShown(e)) return;
        string text = e is TextField f ? "[" + (f.isPasswordField ? new string('*', (f.value ?? "").Length) : f.value) + "]"
            : e is TextElement t ? t.text : null;
        if (!string.IsNullOrWhiteSpace(text)) { sb.Append(' ', depth * 2).Append(text.Replace("\n", " ")); depth++; }
        if (e is TextField)
        {
            // A field shows the screen point that `point` clicks to focus it.
            float k = 1f / RuntimePanelUtils.ScreenToPanel(e.panel, Vector2.right).x;
            sb.Append(" @").Append((int)(e.worldBound.center.x * k)).Append(',').Append((int)(e.worldBound.center.y * k)).Append('\n');
            return;
        }
        if (!string.IsNullOrWhiteSpace(text)) sb.Append('\n');
        foreach (var c in e.hierarchy.Children()) Print(c, depth, sb);
    }

    public static int Main(string[] args)
    {
        // A development build of the player shows what a packaged one hides (local play, admin panel).
        EngineHost.DevelopmentBuild = Array.IndexOf(args, "--development") >= 0;
        Boot();
        var input = new ConcurrentQueue<string>();
        new Thread(() => { string l; while ((l = Console.ReadLine()) != null) input.Enqueue(l); }) { IsBackground = true }.Start();
        var clock = Stopwatch.StartNew();
        long frame = 0;
        while (!EngineHost.QuitRequested)
        {
            // One command a frame, so that keys and typed text reach the UI in the order given.
            if (Time.unscaledTime >= waitUntil && input.TryDequeue(out var line))
                // A command's exception is logged and the program goes on, as a script's in the engine.
                try { Console.Write(Command(line)); } catch (Exception e) { UnityEngine.Debug.LogException(e); }
            Frame();
            frame++;
            long due = frame * 1000 / EngineHost.Fps - clock.ElapsedMilliseconds;
            if (due > 0) Thread.Sleep((int)due);
        }
        return 0;
    }
}
