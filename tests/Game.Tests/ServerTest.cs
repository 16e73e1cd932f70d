using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;

/// <summary>
/// The scene against the stand-in server, started on a free port with the game's data before the
/// scene boots and named in server.json: SytatoBoot points SytatoApi at it and the launcher checks
/// for updates there. Everything the server logs is kept (Log).
/// </summary>
public abstract class ServerTest : HostTest
{
    protected readonly StandInServer server = new StandInServer { Log = new StringWriter() };
    readonly string oldBase = SytatoApi.Base, oldToken = SytatoApi.Token;

    protected override string ServerUrl()
    {
        server.Start(0, Path.Combine(AppContext.BaseDirectory, "Sytato_Data/Resources/kdata/shared.json"), null);
        return Url;
    }

    // The language was chosen on an earlier run: no first-run modal over the launcher.
    protected override void Boot()
    {
        File.WriteAllText(Path.Combine(UserDir, "lang.json"), "{\"lang\":\"tr\"}");
        base.Boot();
    }

    protected string Url => "http://127.0.0.1:" + server.Port;
    protected string Log { get { lock (server.Log) return server.Log.ToString(); } }

    public override void Dispose()
    {
        server.Stop();
        (SytatoApi.Base, SytatoApi.Token) = (oldBase, oldToken);
        base.Dispose();
    }

    /// <summary>The value of the launcher's info row k ("Sürüm", "Durum", "Sunucu").</summary>
    protected static string Row(string k) =>
        UiKit.Root?.Query<Label>(className: "l-k").Where(l => l.text == k).First()?.parent.Q<Label>(className: "l-v").text;

    /// <summary>The launcher's Play, once its update check found the game up to date.</summary>
    protected static void Play()
    {
        Until(() => Row("Durum") == "Güncel");
        Assert.True(UiKit.ClickText("OYNA"));
    }

    protected static void Run(IEnumerator co)
    {
        bool done = false;
        UiKit.Instance.StartCoroutine(Then(co, () => done = true));
        Until(() => done);
    }
    static IEnumerator Then(IEnumerator co, Action a) { yield return co; a(); }

    protected static (long, JToken) Fetch(string method, string path, JToken body = null)
    {
        (long, JToken) got = default;
        Run(SytatoApi.Fetch(method, path, body, (c, j) => got = (c, j)));
        return got;
    }

    protected static (JToken ok, string err) Call(string method, string path, JToken body = null)
    {
        (JToken, string) got = default;
        Run(SytatoApi.Call(method, path, body, j => got = (j, null), e => got = (null, e)));
        return got;
    }

    protected static void Login(string user)
    {
        string err = null;
        Run(SytatoApi.Login(user, "pw", () => { }, e => err = e));
        Assert.Null(err);
        Assert.NotNull(SytatoApi.Token);
    }

    protected static int CreateChar(string name, string cls = "warrior", int race = 0)
    {
        var (ok, err) = Call("POST", "/api/characters", new JObject
            { ["name"] = name, ["cls"] = cls, ["race"] = race, ["gender"] = "m", ["face"] = 1, ["hair"] = 1, ["server"] = 1 });
        Assert.Null(err);
        return (int)ok["id"];
    }

    /// <summary>A new account (password "pw") with the character "Kahraman", made through the API and logged out again; its name.</summary>
    protected static string NewAccount(string cls = "warrior")
    {
        string user = "u" + Guid.NewGuid().ToString("N").Substring(0, 8);
        Login(user);
        CreateChar("Kahraman", cls);
        SytatoApi.Token = null;
        return user;
    }

    /// <summary>act with the menu's development auto-login (KZ_AUTO, "user:pw[:character]") set, cleared afterwards.</summary>
    protected static void AutoLogin(string auto, Action act)
    {
        Environment.SetEnvironmentVariable("KZ_AUTO", auto);
        try { act(); }
        finally { Environment.SetEnvironmentVariable("KZ_AUTO", null); }
    }
}

/// <summary>
/// A player in the world: an account and a character "Kahraman" made on the stand-in server, then
/// the launcher's Play as a player presses it, the menu's development auto-login (KZ_AUTO on a
/// local server) entering the world. After the ctor the player stands in the world (G.self) and
/// the loading screen is gone.
/// </summary>
public abstract class WorldTest : ServerTest
{
    protected SytatoGame G => SytatoGame.Instance;
    protected GameHud H => GameHud.Instance;

    protected WorldTest(string cls = "warrior")
    {
        string user = NewAccount(cls);
        AutoLogin(user + ":pw", () =>
        {
            Play();
            Until(() => G.self != null && G.playing && UiKit.Root.Q(className: "m-load") == null, 30f);
        });
    }

    // ---- the server's side: what the client sent, what the server says ----

    /// <summary>A line typed on the server's console, reaching every client.</summary>
    protected void Inbound(JObject m)
    {
        string line = m.ToString(Newtonsoft.Json.Formatting.None);
        Assert.True(server.Broadcast(line));
        // The line crosses the socket on other threads; the game's time stands still until it is in the inbox.
        System.Threading.SpinWait.SpinUntil(() => G.sock == null || G.sock.Inbox.Contains(line), 5000);
        Until(() => G.sock == null || G.sock.Inbox.IsEmpty);
        EngineHost.Frames(2);
    }

    /// <summary>The same, then frames until the client shows it took it.</summary>
    protected void Inbound(JObject m, Func<bool> taken) { Inbound(m); Until(taken); }

    /// <summary>The messages of type t this client sent until now: a marker sent after them has reached the server, so none is on its way.</summary>
    protected List<JObject> Sent(string t)
    {
        G.Send(new JObject { ["t"] = "mark", ["n"] = ++marks });
        Assert.True(System.Threading.SpinWait.SpinUntil(() => Logged("mark").Count >= marks, 5000), "the marker did not reach the server");
        return Logged(t);
    }
    int marks;

    /// <summary>Frames until the n-th message of type t has reached the server.</summary>
    protected JObject WaitSent(string t, int n = 1, float secs = 5f)
    {
        Until(() => Logged(t).Count >= n, secs);
        return Logged(t)[n - 1];
    }

    // What the server logged of this client's messages of type t.
    List<JObject> Logged(string t)
    {
        string pre = "WS " + G.selfId + " {";
        return Log.Split('\n').Where(l => l.StartsWith(pre)).Select(l => JObject.Parse(l.Substring(pre.Length - 1))).Where(m => (string)m["t"] == t).ToList();
    }

    /// <summary>Stops the server's own snapshots, so the ones a test sends stay in force (false: they run again).</summary>
    protected void HoldTicks(bool hold = true)
    {
        F<System.Threading.Timer>(server, "tick").Change(hold ? -1 : 0, 100);
        if (hold) Snap();                                    // after any snapshot still on its way
    }

    int seq;

    /// <summary>A snapshot with self, the given players, the live mobs (or the given ones), boxes and nodes, and these "me" fields; returns once the client took it.</summary>
    protected void Snap(JArray players = null, JArray mobs = null, JArray boxes = null, JArray nodes = null, JObject me = null)
    {
        var p = Rows(new JArray(G.selfId, G.self.x, G.self.z, G.self.r, 100, 100, 0, 0));
        foreach (var r in players ?? new JArray()) p.Add(r);
        mobs ??= Rows(G.ents.Values.Where(e => e.type == "mob" && !e.dying).Select(e => new JArray(e.id, e.tx, e.tz, e.tr, e.hp, 0, 0)).ToArray());
        var m = new JObject { ["t"] = "s", ["p"] = p, ["m"] = mobs };
        if (boxes != null) m["g"] = boxes;
        if (nodes != null) m["n"] = nodes;
        // "seq" in "me" tells when the client has taken this snapshot.
        m["me"] = me ?? new JObject();
        m["me"]["seq"] = ++seq;
        Inbound(m);
        Until(() => (int?)G.MyState["seq"] == seq);
    }

    protected void Me(JObject me) => Snap(me: me);

    // An array of rows (new JArray(JArray) would copy the row instead).
    protected static JArray Rows(params JArray[] rows) { var a = new JArray(); foreach (var r in rows) a.Add(r); return a; }

    // A player row seen for the first time: [id,x,z,r,hp,maxHp,dead,mate,[name,cls,race,level,...]].
    protected static JArray Player(string id, string name, int race, float x, float z, int dead = 0) =>
        new JArray(id, x, z, 0, 100, 100, dead, 0, new JArray(name, "warrior", race, 5, "warrior_weapon_1", "", "", 0, 0, 0, "m", 1, 1, "", 0, "", 0, 0, ""));

    /// <summary>A second player on the same server: a plain WebSocket client whose received messages the test reads.</summary>
    protected sealed class Peer : IDisposable
    {
        readonly ClientWebSocket ws = new ClientWebSocket();
        readonly List<JObject> got = new List<JObject>();
        readonly string name;
        public readonly string Id;

        public Peer(int port, string name)
        {
            this.name = name;
            var http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + port) };
            JObject Post(string path, JObject b) =>
                JObject.Parse(http.PostAsync(path, new StringContent(b.ToString(), Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result);
            string token = (string)Post("/api/login", new JObject { ["username"] = "u" + name, ["password"] = "pw" })["token"];
            http.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);
            int id = (int)Post("/api/characters", new JObject { ["name"] = name, ["cls"] = "warrior", ["race"] = 0, ["gender"] = "m", ["face"] = 1, ["hair"] = 1, ["server"] = 1 })["id"];
            Id = "p" + id;
            ws.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/ws?token={token}&char={id}"), default).Wait();
            Task.Run(async () =>
            {
                var buf = new byte[65536];
                while (ws.State == WebSocketState.Open)
                {
                    var r = await ws.ReceiveAsync(buf, default);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    var m = JObject.Parse(Encoding.UTF8.GetString(buf, 0, r.Count));
                    if ((string)m["t"] != "s") lock (got) got.Add(m);
                }
            });
        }

        public void Send(JObject m) => ws.SendAsync(Encoding.UTF8.GetBytes(m.ToString()), WebSocketMessageType.Text, true, default).Wait();

        public JObject Got(string t)
        {
            JObject m = null;
            Assert.True(EngineHost.RunUntil(() => { lock (got) m = got.FirstOrDefault(x => (string)x["t"] == t); return m != null; }, 5f), name + " got no " + t);
            return m;
        }

        public void Dispose() => ws.Abort();
    }

    /// <summary>A second player named name, once this client sees it.</summary>
    protected Peer Join(string name)
    {
        var p = new Peer(server.Port, name);
        Until(() => G.ents.ContainsKey(p.Id));
        EngineHost.Frames(2);
        return p;
    }

    // ---- the client's side ----

    /// <summary>A private field of the HUD.</summary>
    protected T F<T>(string name) => F<T>(H, name);

    /// <summary>The HUD window k while it is open.</summary>
    protected VisualElement Win(string k) => F<Dictionary<string, VisualElement>>("wins").TryGetValue(k, out var w) && w.panel != null ? w : null;

    protected Entity Ent(string id) => G.ents.TryGetValue(id, out var e) ? e : null;

    /// <summary>The screen point (origin bottom-left) of a world point in view.</summary>
    protected Vector2 ScreenOf(Vector3 w)
    {
        var v = G.cam.WorldToViewportPoint(w);
        Assert.True(v.z > 0 && v.x > 0 && v.x < 1 && v.y > 0 && v.y < 1, "off screen: " + v);
        return new Vector2(v.x * Screen.width, v.y * Screen.height);
    }

    protected void ClickAt(Vector3 w, int button = 0) => MouseAt(ScreenOf(w), button);

    protected static void Hold(Key k, int frames) { Keyboard.current.Press(k); EngineHost.Frames(frames); Keyboard.current.Release(k); EngineHost.Frames(2); }
}
