using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;

/// <summary>The HUD's first half in the world: status, buffs, cast bar, death, chat and logs, whispers, maps, quests, target card, player menu, hotbar, EXP bar and dock.</summary>
public class HudTestsA : WorldTest
{
    readonly StringWriter log = new StringWriter();

    public HudTestsA()
    {
        lock (server.Log) server.Log = log;
        // What the launcher's Play does before the menu boots (WorldTest boots the menu only): the launcher
        // window goes and the game window opens at the 1600x900 reference, so the world can be clicked.
        ((VisualElement)typeof(KLauncher).GetField("root", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(KLauncher.Instance))?.RemoveFromHierarchy();
        UiKit.SetRef(1600, 900);
        KApp.OpenGameWindow();
        Until(() => UiKit.Root.Q(className: "m-load") == null);          // the loading screen has faded out
    }

    // ---- what the server got, server state typed on its console, presses and private fields ----

    List<JObject> Sent(string t)
    {
        string s; lock (log) s = log.ToString();
        string pre = "WS " + G.selfId + " {";
        return s.Split('\n').Where(l => l.StartsWith(pre)).Select(l => JObject.Parse(l.Substring(pre.Length - 1))).Where(m => (string)m["t"] == t).ToList();
    }

    JObject WaitSent(string t, int n = 1)
    {
        Until(() => Sent(t).Count >= n, 5f);
        return Sent(t)[n - 1];
    }

    int seq;

    /// <summary>A snapshot with these "me" fields, handled once the client has it; it keeps every player and mob the client sees.</summary>
    void Me(JObject me)
    {
        me["seq"] = ++seq;
        Inbound(Snap(me));
        Until(() => (int?)G.MyState["seq"] == seq);
    }

    JObject Snap(JObject me)
    {
        var ps = G.ents.Values.Where(e => e.type == "player").Select(e => new JArray(e.id, e.x, e.z, e.r, e.hp, e.maxHp, 0, 0));
        var ms = G.ents.Values.Where(e => e.type == "mob").Select(e => new JArray(e.id, e.x, e.z, e.r, e.hp, 0, 0));
        return new JObject { ["t"] = "s", ["p"] = new JArray(ps), ["m"] = new JArray(ms), ["me"] = me };
    }

    /// <summary>A line typed on the server's console, then frames until the client shows it.</summary>
    void In(JObject m, Func<bool> shown) { Inbound(m); Until(shown); }

    T F<T>(string name) => (T)typeof(GameHud).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(H);

    static void Tap(Key k) { Keyboard.current.Tap(k); EngineHost.Frames(3); }
    static void Type(string s) { Keyboard.current.Type(s); EngineHost.Frames(2); }
    static void Click(string text) { Assert.True(UiKit.ClickText(text), "no label " + text); EngineHost.Frames(2); }

    /// <summary>A mouse click at a panel point (origin top-left), the way the player clicks.</summary>
    static void MouseAt(Vector2 panelPos, int button = 0)
    {
        float s = Screen.width / UiKit.ScreenWidth;
        Mouse.current.Move(new Vector2(panelPos.x * s, Screen.height - panelPos.y * s));
        EngineHost.Frames(2);
        Mouse.current.Press(button); EngineHost.Frames(2);
        Mouse.current.Release(button); EngineHost.Frames(3);
    }

    bool Open(string k) => F<Dictionary<string, VisualElement>>("wins").TryGetValue(k, out var w) && w.panel != null;
    static bool OnScreen(string text) => Host.Screen().Contains(text);

    /// <summary>A second player, "Veli", on the same server: a plain WebSocket client whose received messages the test reads.</summary>
    sealed class Peer : IDisposable
    {
        readonly ClientWebSocket ws = new ClientWebSocket();
        readonly List<JObject> got = new List<JObject>();
        public readonly string Id;

        public Peer(int port, string name)
        {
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
            Assert.True(EngineHost.RunUntil(() => { lock (got) m = got.FirstOrDefault(x => (string)x["t"] == t); return m != null; }, 5f), "Veli got no " + t);
            return m;
        }

        public void Dispose() => ws.Abort();
    }

    Peer Veli()
    {
        var p = new Peer(server.Port, "Veli");
        Until(() => G.ents.ContainsKey(p.Id));
        EngineHost.Frames(2);
        return p;
    }

    // ---- status, buffs, cast bar, death ----

    [Fact]
    public void StatusPanelAndExpBarFollowTheSnapshot()
    {
        // The stand-in's own snapshots: 100/100 health, 50/50 mana, level 1, in the safe area.
        Until(() => OnScreen("100 / 100") && OnScreen("50 / 50"));
        Assert.Equal("1", F<Label>("levelLabel").text);
        Assert.Equal("Kahraman", F<Label>("nameT").text);
        Assert.Equal("Güvenli bölge", F<Label>("hudZoneT").text);
        Assert.Equal("Yerel Sunucusu", F<Label>("serverLabel").text);

        Me(new JObject { ["exp"] = 250, ["need"] = 1000 });
        float Ratio() => (float)F<object>("expBar").GetType().GetField("Ratio").GetValue(F<object>("expBar"));
        Assert.Equal("EXP 250 / 1.000 · %25.00", F<Label>("expT").text);
        Assert.Equal(0.25f, Ratio());
        Me(new JObject { ["exp"] = 1500, ["need"] = 1000 });     // past the need the bar stays full
        Assert.Equal(1f, Ratio());
    }

    [Fact]
    public void BuffIconsCountDownAndLeave()
    {
        Me(new JObject { ["buffs"] = new JArray(new JObject { ["key"] = "slow", ["left"] = 12000 }, new JObject { ["key"] = "swordAura", ["left"] = 61000 }) });
        var buffs = F<System.Collections.IDictionary>("buffEls");
        Assert.Equal(2, buffs.Count);
        string Left(string k) => ((Label)buffs[k].GetType().GetField("Label").GetValue(buffs[k])).text;
        Assert.Equal(("12", "2dk"), (Left("slow"), Left("swordAura")));          // seconds, then whole minutes rounded up
        Assert.Equal("Yavaşlama · 12s", ((VisualElement)buffs["slow"].GetType().GetField("Root").GetValue(buffs["slow"])).tooltip);

        Me(new JObject { ["buffs"] = new JArray(new JObject { ["key"] = "swordAura", ["left"] = 1500 }) });
        Assert.Single(buffs);
        Me(new JObject { ["buffs"] = new JArray() });
        Assert.Empty(buffs);
    }

    [Fact]
    public void CastBarFillsWhileGathering()
    {
        var castW = F<VisualElement>("castW");
        Assert.Equal(DisplayStyle.None, castW.style.display.value);
        Me(new JObject { ["gather"] = new JObject { ["id"] = "n1", ["left"] = 4000 } });
        Assert.Equal(DisplayStyle.Flex, castW.style.display.value);
        Assert.Equal("Toplanıyor...", F<Label>("castT").text);
        Assert.Equal(0f, F<VisualElement>("castF").style.width.value.value);
        Me(new JObject { ["gather"] = new JObject { ["id"] = "n1", ["left"] = 1000 } });   // the same cast: 3 of 4 seconds done
        Assert.Equal(222f, F<VisualElement>("castF").style.width.value.value);
        Me(new JObject { ["gather"] = new JObject { ["id"] = "n2", ["left"] = 2000 } });   // a new cast starts empty
        Assert.Equal(0f, F<VisualElement>("castF").style.width.value.value);
        Me(new JObject { ["gather"] = null });
        Assert.Equal(DisplayStyle.None, castW.style.display.value);
    }

    [Fact]
    public void DeathDialogWaitsThenRevives()
    {
        // The stand-in's own snapshot says alive again within 100 ms: the dead one is sent until the dialog is caught open.
        void Die(int respawn)
        {
            for (int i = 0; i < 10 && F<VisualElement>("deathM") == null; i++)
            {
                server.Broadcast(Snap(new JObject { ["dead"] = true, ["respawn"] = respawn }).ToString());
                EngineHost.RunUntil(() => F<VisualElement>("deathM") != null, 0.5f);
            }
        }
        Die(0);
        Assert.NotNull(F<VisualElement>("deathM"));
        var here = F<VisualElement>("deathM").Q("r1");
        Assert.StartsWith("Burada Yeniden Başla (", here.Q<Label>().text);     // "here" waits longer than the way home
        Assert.False(here.enabledSelf);
        UiKit.ClickText("Burada*");                                             // a disabled button does nothing
        Click("Köye Dön");
        Assert.Equal(0, (int)WaitSent("revive")["here"]);
        Assert.Single(Sent("revive"));
        Until(() => F<VisualElement>("deathM") == null);                         // alive again: the dialog goes

        Die(-5000);                                                              // the wait is over: both ways are open
        Click("Burada Yeniden Başla");
        Assert.Equal(1, (int)WaitSent("revive", 2)["here"]);
    }

    // ---- chat, system log, notices, whispers ----

    [Fact]
    public void ChatSendsTypedLinesAndTabsFilterChannels()
    {
        Tap(Key.Enter);                                  // Enter opens the chat
        Assert.True(H.typing);
        Type("merhaba");
        Tap(Key.Enter);                                  // and sends the line
        Assert.False(H.typing);
        Assert.Equal("merhaba", (string)WaitSent("chat")["m"]);
        Until(() => OnScreen("</color>: merhaba"));     // the server's echo in the log

        Tap(Key.Enter); Type("   "); Tap(Key.Enter);     // an empty line only closes the chat
        Assert.False(H.typing);
        EngineHost.Frames(10);
        Assert.Single(Sent("chat"));

        In(new JObject { ["t"] = "chat", ["n"] = "Ayşe", ["k"] = 1, ["m"] = "toplanın", ["ch"] = "party" },
            () => OnScreen("[Parti]</color> <color=#D84A4A><b>Ayşe</b></color>: toplanın"));
        Click("Parti");                                  // the party tab shows party lines only
        Assert.True(OnScreen("Ayşe</b></color>: toplanın"));
        Assert.False(OnScreen(": merhaba"));
        Tap(Key.Enter); Type("geliyorum"); Tap(Key.Enter);     // the tab's prefix goes in front
        Assert.Equal("!geliyorum", (string)WaitSent("chat", 2)["m"]);
        Tap(Key.Enter); Type("#bölgeye"); Tap(Key.Enter);      // a typed prefix wins
        Assert.Equal("#bölgeye", (string)WaitSent("chat", 3)["m"]);
        Click("Tümü");
        Assert.True(OnScreen(": merhaba"));
    }

    [Fact]
    public void SystemLogShowsServerLinesLootKillsAndNotices()
    {
        Inbound(new JObject { ["t"] = "sys", ["m"] = "Sunucu ayakta" });
        Inbound(new JObject { ["t"] = "warn", ["m"] = "Çok uzaktasın" });
        Inbound(new JObject { ["t"] = "loot", ["m"] = "Kurt Postu aldın (1/3)" });
        Inbound(new JObject { ["t"] = "kill", ["a"] = "Veli", ["ak"] = 0, ["b"] = "Ali", ["bk"] = 1 });
        Inbound(new JObject { ["t"] = "notice", ["m"] = "Bakım 5 dakika sonra" });
        In(new JObject { ["t"] = "ann", ["m"] = "Etkinlik başladı" }, () => F<ScrollView>("sysLog").contentContainer.childCount == 6);
        var sys = F<ScrollView>("sysLog").contentContainer.Children().Cast<Label>().ToList();
        Assert.Equal(new[] { "Sunucu ayakta", "Çok uzaktasın", "Kurt Postu aldın (1/3)" }, sys.Take(3).Select(l => l.text));
        Assert.Equal(UiKit.Hex("#9be37a"), sys[2].style.color.value);             // loot lines are green
        Assert.Equal("<color=#4A8AD8><b>Veli</b></color> ⚔ <color=#D84A4A><b>Ali</b></color>", sys[3].text);
        Assert.Equal(UiKit.Hex("#ff9c7a"), sys[3].style.color.value);
        Assert.Contains("Bakım 5 dakika sonra", sys[4].text);
        Assert.Contains("Etkinlik başladı", sys[5].text);
        Assert.True(OnScreen("DUYURU"));                                             // the notice bar
        var toasts = F<List<(Label l, float t)>>("toastEls").Select(x => x.l.text).ToList();
        Assert.Contains("Çok uzaktasın", toasts);                                    // warnings, loot progress and announcements toast too
        Assert.Contains("Kurt Postu aldın (1/3)", toasts);
        Assert.Contains("Etkinlik başladı", toasts);

        for (int i = 0; i < 100; i++) server.Broadcast("{\"t\":\"sys\",\"m\":\"satır " + i + "\"}");
        Until(() => F<ScrollView>("sysLog").contentContainer.Children().Cast<Label>().LastOrDefault()?.text == "satır 99");
        var kept = F<ScrollView>("sysLog").contentContainer.Children().Cast<Label>().ToList();
        Assert.Equal(100, kept.Count);                                               // the log keeps the last 100 lines
        Assert.Equal("satır 0", kept[0].text);
    }

    [Fact]
    public void WhisperWindowTalksBothWaysAndReportsUnknownNames()
    {
        using var veli = Veli();
        Tap(Key.Enter); Type("/w Veli gel"); Tap(Key.Enter);
        var got = veli.Got("wh");
        Assert.Equal(("Kahraman", "gel"), ((string)got["from"], (string)got["m"]));
        Until(() => OnScreen("✉ Veli"));                                             // the echo opens the window
        Until(() => OnScreen("<b>Kahraman:</b> gel"));

        veli.Send(new JObject { ["t"] = "wh", ["to"] = "kahraman", ["m"] = "geliyorum" });
        Until(() => OnScreen("<b>Veli:</b> geliyorum"));
        var w = F<System.Collections.IDictionary>("whispers");
        Assert.Single(w);                                                            // one window per name

        Tap(Key.Enter); Type("/w Yok selam"); Tap(Key.Enter);
        Until(() => OnScreen("Oyuncu bulunamadı: \"Yok\" adında bir karakter yok."));
        Assert.Equal(2, w.Count);

        var input = (TextField)w["veli"].GetType().GetField("input").GetValue(w["veli"]);
        input.Focus(); EngineHost.Frames(2);
        Type("tamam"); Tap(Key.Enter);
        var sent = WaitSent("wh", 3);
        Assert.Equal(("Veli", "tamam"), ((string)sent["to"], (string)sent["m"]));
        input.Focus(); Type("  "); Tap(Key.Enter);                                    // blank: nothing goes out
        EngineHost.Frames(10);
        Assert.Equal(3, Sent("wh").Count);

        input.Focus(); Tap(Key.Escape);                                              // Esc shrinks the window to a tab
        var win = (VisualElement)w["veli"].GetType().GetField("Element").GetValue(w["veli"]);
        Assert.Equal(DisplayStyle.None, win.style.display.value);
        var tab = (VisualElement)w["veli"].GetType().GetField("tab").GetValue(w["veli"]);
        MouseAt(tab.worldBound.center);                                               // the tab brings it back
        Assert.Equal(DisplayStyle.Flex, win.style.display.value);
    }

    // ---- minimap, world map ----

    [Fact]
    public void MinimapShowsPlaceAndOpensTheMap()
    {
        Until(() => F<Label>("posT").text == "0, 0");
        Assert.Equal("Orta Diyar", F<Label>("zoneT").text);
        var dots = F<List<VisualElement>>("dots");
        Until(() => dots.Count(d => d.style.display != DisplayStyle.None) >= 1);       // the wolf

        var mm = F<VisualElement>("mmMap");
        MouseAt(mm.worldBound.center);
        Assert.True(Open("map"));
        Tap(Key.M);                                                                  // M closes it again
        Assert.False(Open("map"));
    }

    [Fact]
    public void WorldMapSearchesAndWalks()
    {
        Tap(Key.M);
        Assert.True(Open("map"));
        var q = F<TextField>("mapQ");
        var list = F<ScrollView>("mapList");
        q.Focus(); Type("t");                                                        // one letter does not search
        Assert.Equal(DisplayStyle.None, list.style.display.value);
        Type("ü");
        Assert.Equal(DisplayStyle.Flex, list.style.display.value);
        var found = list.Query<Label>().ToList().Select(l => l.text).ToList();
        Assert.Contains("Tüccar Ayla", found);
        Assert.DoesNotContain("Bankacı Selim", found);
        Click("Tüccar Ayla");
        Assert.Equal("Tüccar Ayla", q.value);
        Click("Oraya git");                                                          // walks to the NPC and closes the map
        Assert.False(Open("map"));
        Assert.Equal("n_merchant", G.npcGoal?.id);

        Tap(Key.M);
        var map = F<VisualElement>("mapEl").worldBound;
        MouseAt(new Vector2(map.x + map.width * 0.75f, map.y + map.height * 0.5f));      // a click on the map walks there
        Assert.False(Open("map"));
        Assert.NotNull(G.moveGoal);
        Assert.Equal(50f, G.moveGoal.Value.x, 1f);
        Assert.Equal(0f, G.moveGoal.Value.y, 1f);
    }

    // ---- quests ----

    [Fact]
    public void QuestTrackerAndJournalLeadToTheGoal()
    {
        Assert.Equal(DisplayStyle.None, F<VisualElement>("qtPnl").style.display.value);
        In(new JObject { ["t"] = "quests", ["active"] = new JObject { ["id"] = "q2", ["n"] = 1 }, ["done"] = new JArray("q1") },
            () => F<VisualElement>("qtPnl").style.display == DisplayStyle.Flex);
        Assert.True(OnScreen("Kurt Avı"));
        Click("<color=#ffe08a><u>Kurt öldür</u></color>: <b>1/3</b>");             // the goal line leads to the wolves' camp
        Assert.Equal(new Vector2(45, 40), G.moveGoal);
        Assert.True(OnScreen("Kurt Yatağı bölgesine gidiliyor."));

        Tap(Key.L);                                                                   // the journal
        Assert.True(Open("quest"));
        Assert.True(OnScreen("1. Yaşlıyla Tanış") && OnScreen("2. Kurt Avı"));
        Assert.True(OnScreen("1 / 3") && OnScreen("5 × Küçük Can İksiri"));
        G.moveGoal = null;
        Click("Hedefe git");
        Assert.Equal(new Vector2(45, 40), G.moveGoal);
        Tap(Key.L);                                                                   // going there closed the journal
        Click("1. Yaşlıyla Tanış");                                                  // a finished quest
        Assert.True(OnScreen("<color=#7cf07a>Tamamlandı</color>"));
        Assert.False(OnScreen("Hedefe git"));

        In(new JObject { ["t"] = "quests", ["active"] = new JObject { ["id"] = "q2", ["n"] = 3 }, ["done"] = new JArray("q1") },
            () => OnScreen("Tamamlandı — Yaşlı Oğuzhan'a dön"));                     // goal reached: back to the elder
    }

    // ---- target card, player menu ----

    [Fact]
    public void TargetCardShowsMobsAndPlayerActions()
    {
        using var veli = Veli();
        var wolf = G.ents.Values.First(e => e.type == "mob");
        G.target = wolf; EngineHost.Frames(3);
        Assert.Equal(DisplayStyle.Flex, F<VisualElement>("TargetWindow").style.display.value);
        Assert.Equal("Seviye 2", F<Label>("tgtL").text);
        Assert.Equal("60 / 60", F<Label>("tgtT").text);
        Assert.Equal(DisplayStyle.None, F<VisualElement>("tgtAct").style.display.value);   // no actions on a mob

        G.target = G.ents[veli.Id]; EngineHost.Frames(3);
        Assert.Equal("Seviye 1", F<Label>("tgtL").text);
        Assert.Equal(new[] { "Partiye Davet", "Ticaret", "Fısılda", "Arkadaş", "Bilgi", "Düello" }, F<VisualElement>("tgtAct").Query<Label>().ToList().Select(l => l.text));
        Click("Partiye Davet");
        Assert.Equal("Kahraman", (string)veli.Got("pinvite")["name"]);
        Click("Bilgi");
        Assert.Equal(veli.Id, (string)WaitSent("pinfo")["id"]);
        G.target = null; EngineHost.Frames(2);
        Assert.Equal(DisplayStyle.None, F<VisualElement>("TargetWindow").style.display.value);
    }

    [Fact]
    public void RightClickOnAPlayerOpensItsMenu()
    {
        using var veli = Veli();
        var e = G.ents[veli.Id];
        Vector2 At() { var v = G.cam.WorldToViewportPoint(e.transform.position + Vector3.up); return new Vector2(v.x * UiKit.ScreenWidth, (1 - v.y) * UiKit.ScreenHeight); }
        MouseAt(At(), 1);
        Assert.True(OnScreen("Düelloya Davet"));
        Click("Ticaret");
        Assert.Equal("Kahraman", (string)veli.Got("treq")["name"]);
        Assert.False(OnScreen("Düelloya Davet"));                                     // an item closes the menu

        MouseAt(At(), 1);
        Click("Arkadaş Ekle");
        veli.Got("freqin");
        MouseAt(At(), 1);
        Click("Düelloya Davet");
        Assert.True(OnScreen("Veli düelloya davet edilsin mi?"));
        Click("Kabul");
        Assert.Equal(0, (int)veli.Got("dreq")["bet"]);

        MouseAt(At(), 1);
        EngineHost.Frames(6);
        MouseAt(F<ScrollView>("chatLog").worldBound.center);                         // a click on other HUD closes it
        Assert.False(OnScreen("Düelloya Davet"));
    }

    // ---- hotbar, dock ----

    [Fact]
    public void HotbarCastsASkillAndDrinksAPotion()
    {
        Inbound(new JObject { ["t"] = "inv", ["eq"] = new JObject(), ["inv"] = new JArray(), ["akce"] = 0 });
        Tap(Key.Digit1);                                                             // no weapon: the skill is refused
        Assert.True(OnScreen("ile saldırabilir; silahını kuşan."));
        Assert.Empty(Sent("skill"));

        Inbound(new JObject { ["t"] = "inv", ["eq"] = new JObject { ["weapon"] = new JObject { ["id"] = "warrior_weapon_1" } },
            ["inv"] = new JArray(new JObject { ["id"] = "hp_pot_1", ["n"] = 3 }), ["akce"] = 0 });
        Until(() => F<Label[]>("potionCountLabels")[0].text == "3");
        Tap(Key.Digit1);
        Assert.Equal(0, (int)WaitSent("skill")["s"]);
        Tap(Key.Digit2);                                                             // level 2 skill at level 1
        Assert.True(OnScreen("Hücum 2. seviyede açılır."));
        Assert.Single(Sent("skill"));
        Tap(Key.Digit6);
        Assert.Equal("hp", (string)WaitSent("pot")["k"]);

        Me(new JObject { ["cds"] = new JObject { ["tripleSlash"] = 3000 }, ["potCd"] = 2500 });
        Assert.Equal("3.0", F<Label[]>("skillCooldownLabels")[0].text);
        Assert.Equal("2.5", F<Label[]>("potionCooldownLabels")[0].text);
    }

    [Fact]
    public void DockOpensWindowsAndShowsFreePoints()
    {
        var dock = F<Dictionary<string, VisualElement>>("dockBtns");
        Assert.Equal(16, dock.Count);
        MouseAt(dock["inv"].worldBound.center);
        Assert.True(Open("inv"));
        MouseAt(dock["inv"].worldBound.center);                                         // a second click closes it
        Assert.False(Open("inv"));
        MouseAt(dock["quest"].worldBound.center);
        Assert.True(Open("quest"));

        Me(new JObject { ["free"] = 3 });
        Assert.Equal("3", F<Label>("charB").text);
        Assert.Equal(DisplayStyle.Flex, ((VisualElement)F<Label>("charB").userData).style.display.value);
        Me(new JObject { ["free"] = 0 });
        Assert.Equal(DisplayStyle.None, ((VisualElement)F<Label>("charB").userData).style.display.value);
    }
}
