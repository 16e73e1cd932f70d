using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using VoltstroStudios.UnityWebBrowser.Core;
using Xunit;

/// <summary>The web HUD over the browser stand-in: the page gets scripts and answers with "@@u" console lines.</summary>
public class WebHudTests : WorldTest
{
    internal static WebBrowserClient Page => KChrome.I.view.Client;
    internal static void Say(string json) { Page.Console("@@u" + json); EngineHost.Frames(2); }
    internal static string[] Ran(string prefix) => Page.Scripts.Where(s => s.StartsWith(prefix)).ToArray();

    // The page started, with the scripts so far cleared.
    void Ready() { Say("{\"t\":\"@ready\"}"); Assert.True(KWebHud.On); Page.Scripts.Clear(); }

    [Fact]
    public void StartSentOnceOnReadyWithCharacterSettingsAndVolumes()
    {
        // Until the page says it is ready the Unity HUD runs and nothing goes to the page.
        Assert.False(KWebHud.On);
        Assert.Empty(Page.Scripts);
        Assert.Contains("Güvenli bölge", Host.Screen());
        KAudio.Instance.SetVolume("sfx", 0.25f);   // read when the page starts, not at Begin

        Assert.Equal("", Host.Command("page @@u{\"t\":\"@ready\"}"));
        EngineHost.Frames(2);
        Say("{\"t\":\"@ready\"}");
        var start = Assert.Single(Ran("ul.start("));
        var a = JObject.Parse(start.Substring(9, start.Length - 10));
        Assert.Equal(("Kahraman", "warrior", SytatoApi.Token, 0.25f), ((string)a["name"], (string)a["cls"], (string)a["token"], (float)a["vol"]["sfx"]));
        Assert.Equal(GraphicsSettings.ForPage().ToString(), a["settings"].ToString());
        // What the server sent before then reaches the page in the first batch; the Unity HUD hides.
        Assert.Contains("{\"t\":\"init\"", Ran("ul.msgs(")[0]);
        Assert.DoesNotContain("Güvenli bölge", Host.Screen());
    }

    [Fact]
    public void ServerMessagesAndTheTickStreamToThePageEachFrame()
    {
        Ready();
        EngineHost.Frames(3);
        Assert.Equal(3, Page.Scripts.Count(s => s.Contains("ul.tick({x:0,z:0,r:0,target:null,attacking:false,route:false})")));
        Assert.True(server.Broadcast("{\"t\":\"notice\",\"m\":\"Duyuru\"}"));
        Until(() => Ran("ul.msgs([").Any(s => s.Contains("{\"t\":\"notice\",\"m\":\"Duyuru\"}")));
        EngineHost.Frames(3);
        Assert.Single(Page.Scripts, s => s.Contains("Duyuru"));
        Assert.Equal(!KMenu.LoadingVisible, KChrome.I.Visible);   // hidden while the loading screen shows
    }

    [Fact]
    public void KeysGoToThePageOnlyWhileItTypes()
    {
        Ready();
        Tap(Key.I);
        Assert.Equal(new[] { "ul.key('i')" }, Ran("ul.key("));
        Assert.False(KWeb.KeysToPage());

        Say("{\"t\":\"@typing\",\"on\":true}");
        Assert.True(KWeb.KeysToPage() && KChrome.I.view.Focused && H.typing);
        Page.Scripts.Clear();
        Keyboard.current.Tap(Key.I); Keyboard.current.Press(Key.W); EngineHost.Frames(20); Keyboard.current.Release(Key.W);
        Assert.Empty(Ran("ul.key("));
        Assert.Equal((0f, 0f), (G.self.x, G.self.z));   // the game does not walk on the page's typing

        Say("{\"t\":\"@typing\",\"on\":false}");
        Assert.False(KWeb.KeysToPage() || KChrome.I.view.Focused);
    }

    [Fact]
    public void PageMessagesActInTheWorld()
    {
        Ready();
        Say("{\"t\":\"@net\",\"m\":{\"t\":\"chat\",\"m\":\"merhaba\"}}");   // the server echoes chat to all
        Until(() => Ran("ul.msgs(").Any(s => s.Contains("\"m\":\"merhaba\"")));
        Say("{\"t\":\"@go\",\"x\":10,\"z\":5}");
        Assert.Equal(new Vector2(10, 5), G.moveGoal);
        Say("{\"t\":\"@go\",\"npc\":\"n_merchant\",\"x\":10,\"z\":5}");   // a live NPC wins over the point
        Assert.Equal(("n_merchant", null), (G.npcGoal?.id, G.moveGoal));
        Say("{\"t\":\"@quest\",\"id\":\"q1\"}");
        Assert.Equal("n_w_elder", G.npcGoal?.id);
        Assert.True(server.Broadcast("{\"t\":\"inv\",\"eq\":{\"weapon\":{\"id\":\"warrior_weapon_1\"}},\"inv\":[]}"));
        Until(() => H.inv?["eq"]?["weapon"] != null);
        G.MyState["mp"] = 100;
        Say("{\"t\":\"@skill\",\"i\":0}");
        Until(() => Ran("ul.msgs(").Any(s => s.Contains("\"k\":\"skill\"")));
        // Esc takes one layer: the target first, then the page's settings.
        G.target = G.ents["m1"];
        Say("{\"t\":\"@esc\"}");
        Assert.Null(G.target);
        Assert.Empty(Ran("ul.key('settings')"));
        Say("{\"t\":\"@esc\"}");
        Assert.Single(Ran("ul.key('settings')"));

        Say("{\"t\":\"@exit\",\"mode\":\"char\"}");
        Assert.False(G.playing || KWebHud.On || KChrome.I.Visible);
        Assert.Empty(Page.Scripts);   // the page is loaded afresh for the next entry
        Assert.EndsWith("/ul.html?k=" + SytatoApi.Token, Page.Url);
    }

    [Fact]
    public void PageMessagesChangeSettings()
    {
        Say("{\"t\":\"@set\",\"p\":{\"showFps\":true}}");
        Assert.True(GraphicsSettings.ShowFps);
        Say("{\"t\":\"@set\",\"p\":{\"showFps\":false}}");
        Assert.False(GraphicsSettings.ShowFps);
        // A missing size is 1600x900 and a missing vsync is on.
        Say("{\"t\":\"@display\",\"mode\":\"window\",\"vsync\":false}");
        Assert.Equal(("window", 1600, 900, false), (KApp.ReadDisplay().mode, KApp.ReadDisplay().width, KApp.ReadDisplay().height, KApp.ReadDisplay().vsync));
        Say("{\"t\":\"@display\",\"mode\":\"window\"}");
        Assert.True(KApp.ReadDisplay().vsync);
        Say("{\"t\":\"@vol\",\"kind\":\"music\",\"v\":0.1}");
        Assert.Equal(0.1f, KAudio.Instance.musicVol);
        var err = Console.Error; var log = new StringWriter(); Console.SetError(log);
        try { Say("{\"t\":\"@log\",\"v\":\"sinama\"}"); } finally { Console.SetError(err); }
        Assert.Contains("sayfa: sinama", log.ToString());
    }

    [Fact]
    public void PortraitsGoToThePageAsPics()
    {
        Ready();
        Until(() => Ran("ul.pic('face',").Length > 0);
        Assert.Empty(Ran("ul.pic('body',"));   // the body only while the page shows the doll
        Say("{\"t\":\"@doll\"}");
        Until(() => Ran("ul.pic('body',").Length > 0);
        string pic = Ran("ul.pic('body',")[0];
        var png = Convert.FromBase64String(pic.Substring(37, pic.Length - 39));
        Assert.Equal((320, 400), (png[16] << 24 | png[17] << 16 | png[18] << 8 | png[19], png[20] << 24 | png[21] << 16 | png[22] << 8 | png[23]));
    }

    [Fact]
    public void PageLinesAreFiltered()
    {
        Page.Console("{\"t\":\"@ready\"}");   // a plain console line is logged, not a message
        Say("not json"); Say("[1]"); Say("{\"t\":\"@nope\"}");
        Assert.False(KWebHud.On);
        Say("{\"t\":\"@net\",\"m\":\"{\\\"t\\\":\\\"chat\\\",\\\"m\\\":\\\"bir\\\"}\"}");   // m must be an object
        Say("{\"t\":\"@net\",\"m\":{\"t\":\"chat\",\"m\":\"iki\"}}");
        Say("{\"t\":\"@ready\"}");
        Until(() => Ran("ul.msgs(").Any(s => s.Contains("\"m\":\"iki\"")));
        Assert.DoesNotContain(Page.Scripts, s => s.Contains("\"m\":\"bir\""));
    }

    [Fact]
    public void KeyTableNamesThePageKeys()
    {
        Ready();
        foreach (var k in new[] { Key.Digit1, Key.Digit0, Key.F12, Key.NumpadEnter, Key.Tab, Key.LeftArrow, Key.Backspace }) Tap(k);
        Assert.Equal(new[] { "ul.key('1')", "ul.key('0')", "ul.key('f12')", "ul.key('enter')", "ul.key('tab')" }, Ran("ul.key("));
    }
}

/// <summary>Before the world: the view opened early, then pointed at the page with the session's token.</summary>
public class WebHudBootTests : ServerTest
{
    [Fact]
    public void ViewPrewarmedBlankThenPointedAtThePageAfterLogin()
    {
        AutoLogin(NewAccount() + ":pw", () =>
        {
            Play();
            Assert.Equal("about:blank", WebHudTests.Page.Url);
            Assert.False(KChrome.I.Visible);
            Until(() => SytatoApi.Token != null);
            Assert.Equal(SytatoApi.Base + "/ul.html?k=" + SytatoApi.Token, WebHudTests.Page.Url);
            // Ready before the world starts: entering it starts the page at once, and once.
            Assert.False(SytatoGame.Instance.playing);
            WebHudTests.Say("{\"t\":\"@ready\"}");
            Until(() => KWebHud.On, 30f);
            WebHudTests.Say("{\"t\":\"@ready\"}");
            Assert.Single(WebHudTests.Ran("ul.start("));
        });
    }
}

/// <summary>No browser view at all: the Unity HUD runs the game.</summary>
public class WebHudOffTests : WorldTest
{
    protected override void Boot() { KWebHud.Enabled = false; base.Boot(); }

    [Fact]
    public void WithNoViewTheUnityHudRuns()
    {
        Assert.Null(KWeb.Current);
        Assert.False(KWebHud.On);
        Assert.Contains("Güvenli bölge", Host.Screen());
        Tap(Key.Enter);
        Assert.True(H.typing);   // Enter opened the Unity HUD's chat
    }
}
