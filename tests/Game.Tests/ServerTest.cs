using System;
using System.Collections;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

/// <summary>The scene with the stand-in server started on a free port, SytatoApi pointed at it.</summary>
public abstract class ServerTest : HostTest
{
    protected readonly StandInServer server;
    readonly string oldBase = SytatoApi.Base, oldToken = SytatoApi.Token;

    protected ServerTest(string build = "dev")
    {
        server = new StandInServer { Build = build, Log = TextWriter.Null };
        server.Start(0, Path.Combine(EngineHost.DataPath, "Resources/kdata/shared.json"), null);
        SytatoApi.Base = "http://127.0.0.1:" + server.Port;
        SytatoApi.Token = null;
    }

    public override void Dispose()
    {
        server.Stop();
        (SytatoApi.Base, SytatoApi.Token) = (oldBase, oldToken);
        base.Dispose();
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
}

/// <summary>
/// A player in the world: an account and a character made on the stand-in server, then the menu
/// booted as Play does, entering through its development auto-login (KZ_AUTO on a local server).
/// </summary>
public abstract class WorldTest : ServerTest
{
    protected SytatoGame G => SytatoGame.Instance;
    protected GameHud H => GameHud.Instance;

    protected WorldTest(string cls = "warrior")
    {
        string user = "u" + Guid.NewGuid().ToString("N").Substring(0, 8);
        Login(user);
        CreateChar("Kahraman", cls);
        SytatoApi.Token = null;
        Environment.SetEnvironmentVariable("KZ_AUTO", user + ":pw");
        try
        {
            KMenu.Instance.Boot();
            Until(() => G.self != null && G.playing && KMenuLoadingGone(), 30f);
        }
        finally { Environment.SetEnvironmentVariable("KZ_AUTO", null); }
    }

    static bool KMenuLoadingGone() =>
        typeof(KMenu).GetField("loadEl", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null) == null;

    /// <summary>A line typed on the server's console, reaching every client.</summary>
    protected void Inbound(JObject m)
    {
        Assert.True(server.Broadcast(m.ToString(Newtonsoft.Json.Formatting.None)));
        // The line crosses the socket on other threads; the game's time stands still meanwhile.
        System.Threading.Thread.Sleep(100);
        Until(() => G.sock == null || G.sock.Inbox.IsEmpty);
        EngineHost.Frames(2);
    }
}
