using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

/// <summary>SytatoApi and SytatoSocket against the stand-in server, started on a free port per test.</summary>
public class BackendTests : ServerTest
{
    /// <summary>
    /// The build is set before the base builds the URL, so BuildId expects "b7" and the socket URLs
    /// send the same v=b7.
    /// </summary>
    protected override string ServerUrl() { server.Build = "b7"; return base.ServerUrl(); }

    static string BuildId()
    {
        var t = SytatoApi.BuildId();
        // SytatoApi.BuildId returns a task; Until polls until it has completed, so reading Result
        // afterwards does not wait.
        Until(() => t.IsCompleted);
        return t.Result;
    }

    [Fact]
    public void LoginThenTokenCallsCreateAndListCharacters()
    {
        Login("ayla");
        var (code, servers) = Fetch("GET", "/api/servers");
        Assert.Equal(200, code);
        // A new account has no characters on the first listed server, so chars reads 0 here and 1
        // after CreateChar.
        Assert.Equal(0, (int)servers[0]["chars"]);

        int id = CreateChar("Kurtbey");
        var (list, err) = Call("GET", "/api/characters?server=1");
        Assert.Null(err);
        Assert.Equal(id, (int)list.Single()["id"]);
        Assert.Equal("Kurtbey", (string)list[0]["name"]);
        Assert.Equal(1, (int)Fetch("GET", "/api/servers").Item2[0]["chars"]);
        Assert.Equal("b7", BuildId());
    }

    [Fact]
    public void ErrorsCarryTheServersTextAndStatus()
    {
        Login("ayla");
        string token = SytatoApi.Token, err = null;
        bool ok = false;
        // A failed login reports the server's message through the error callback and never the
        // success one, and it leaves the token from the earlier login in place.
        Run(SytatoApi.Login("ayla", "wrong", () => ok = true, e => err = e));
        Assert.False(ok);
        Assert.Equal("Kullanıcı adı ya da şifre hatalı.", err);
        Assert.Equal(token, SytatoApi.Token);

        // Without a token: Fetch passes 401 and its body through, Call gives the error text.
        SytatoApi.Token = null;
        var (code, body) = Fetch("GET", "/api/servers");
        Assert.Equal(401, code);
        Assert.Equal("Oturum geçersiz, tekrar giriş yap.", (string)body["error"]);
        Assert.Equal((null, "Oturum geçersiz, tekrar giriş yap."), Call("GET", "/api/servers"));
    }

    [Fact]
    public void RefusedConnectionGivesStatusZeroErrorTextAndDevBuild()
    {
        SytatoApi.Base = "http://127.0.0.1:" + FreePort();

        // With nothing listening on the port, Fetch reports status 0 and a null body instead of
        // throwing.
        Assert.Equal((0L, null), Fetch("GET", "/api/servers"));
        long code = -1;
        Run(SytatoApi.PostBytes("/api/fb-img", new byte[] { 1 }, "image/png", (c, _) => code = c));
        Assert.Equal(0, code);
        var (ok, err) = Call("GET", "/api/servers");
        Assert.Null(ok);
        Assert.False(string.IsNullOrEmpty(err));
        // When the server cannot be reached, BuildId falls back to "dev".
        Assert.Equal("dev", BuildId());
    }

    [Fact]
    public void PostBytesSendsTheBodyWithTheToken()
    {
        (long, JToken) got = default;
        var png = new byte[] { 0x89, 0x50, 0x4e, 0x47 };
        Run(SytatoApi.PostBytes("/api/fb-img", png, "image/png", (c, j) => got = (c, j)));
        // Before Login the server refuses the upload with 401; after Login the same bytes are
        // accepted with 200.
        Assert.Equal(401, got.Item1);
        Login("ayla");
        Run(SytatoApi.PostBytes("/api/fb-img", png, "image/png", (c, j) => got = (c, j)));
        Assert.Equal(200, got.Item1);
        Assert.Equal("img1", (string)got.Item2["id"]);
    }

    SytatoSocket Connect(string name)
    {
        Login(name);
        int id = CreateChar(name);
        var sock = new SytatoSocket();
        // The URL carries the login token, the new character's id and the build; Connect's task
        // must succeed and leave the socket open before the test uses it.
        var t = sock.Connect($"ws://127.0.0.1:{server.Port}/ws?token={SytatoApi.Token}&char={id}&v=b7");
        Until(() => t.IsCompleted);
        Assert.True(t.IsCompletedSuccessfully);
        Assert.True(sock.Open);
        return sock;
    }

    // Moves what has arrived into seen, until want holds.
    static void Read(SytatoSocket sock, List<JObject> seen, Func<bool> want) =>
        Until(() => { while (sock.Inbox.TryDequeue(out var m)) seen.Add(JObject.Parse(m)); return want(); });

    [Fact]
    public void SocketReceivesInitThenSnapshotsSendsChatAndGetsBroadcasts()
    {
        var sock = Connect("Ayla");
        var seen = new List<JObject>();
        // The server sends init first, carrying the player's id p1, and then snapshots of type s;
        // waiting for two snapshots shows that they keep coming.
        Read(sock, seen, () => seen.Count(m => (string)m["t"] == "s") >= 2);
        Assert.Equal("init", (string)seen[0]["t"]);
        Assert.Equal("p1", (string)seen[0]["id"]);

        // Three chats sent back to back must come back as broadcasts in send order, each with the
        // sender's character name in n.
        for (int i = 0; i < 3; i++) sock.Send(new JObject { ["t"] = "chat", ["m"] = "selam " + i }.ToString());
        Read(sock, seen, () => seen.Count(m => (string)m["t"] == "chat") == 3);
        Assert.Equal(new[] { "selam 0", "selam 1", "selam 2" }, seen.Where(m => (string)m["t"] == "chat").Select(m => (string)m["m"]));
        Assert.All(seen.Where(m => (string)m["t"] == "chat"), m => Assert.Equal("Ayla", (string)m["n"]));

        // A line longer than one receive, with two-byte characters split across receives, arrives whole.
        string big = new string('ş', 70000);
        // Each 'ş' is two bytes in UTF-8, so the text alone is 140000 bytes.
        Assert.True(server.Broadcast(new JObject { ["t"] = "notice", ["m"] = big }.ToString()));
        Read(sock, seen, () => seen.Any(m => (string)m["t"] == "notice"));
        Assert.Equal(big, (string)seen.Single(m => (string)m["t"] == "notice")["m"]);
        // CloseReason stays null while the server has not closed the socket.
        Assert.Null(sock.CloseReason);
        sock.Close();
    }

    [Fact]
    public void SocketRefusedConnectThrowsAndServerCloseSetsCloseReason()
    {
        var bad = new SytatoSocket();
        var t = bad.Connect($"ws://127.0.0.1:{server.Port}/ws?token=nope&char=1&v=b7");
        Until(() => t.IsCompleted);
        // A bad token makes Connect's task fault, and because the socket never opened, CloseReason
        // stays null.
        Assert.True(t.IsFaulted);
        Assert.Null(bad.CloseReason);

        var sock = Connect("Ayla");
        server.Stop();
        Until(() => sock.CloseReason != null);
        // Stopping the server closes the socket with status 1000 and a reason text, which
        // CloseReason joins with a space, and Open turns false.
        Assert.Equal("1000 server stopped", sock.CloseReason);
        Assert.False(sock.Open);
        sock.Send("{\"t\":\"chat\",\"m\":\"x\"}");   // dropped, no throw
    }
}
