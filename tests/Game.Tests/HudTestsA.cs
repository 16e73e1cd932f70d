/*
 * Drives the in-world HUD end to end. Each test starts in a world session set up by WorldTest and
 * feeds snapshot fields through Me or server messages through Inbound. It then gives keyboard and
 * mouse input and checks labels, private HUD fields read by name with F, messages this client sent
 * (Sent, WaitSent) or messages a second joined client received (Got). Tests are grouped by HUD
 * area: status, buffs, cast bar and death; chat, logs and whispers; maps; quests; target card and
 * player menu; hotbar and dock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;

/// <summary>The HUD's first half in the world: status, buffs, cast bar, death, chat and logs, whispers, maps, quests, target card, player menu, hotbar, EXP bar and dock.</summary>
public class HudTestsA : WorldTest
{
    // ---- status, buffs, cast bar, death ----

    [Fact]
    public void StatusPanelAndExpBarFollowTheSnapshot()
    {
        // The stand-in's own snapshots: 100/100 health, 50/50 mana, level 1, in the safe area.
        Until(() => OnScreen("100 / 100") && OnScreen("50 / 50"));
        // F reads private HUD fields by name, so renaming any of these fields breaks the test.
        Assert.Equal("1", F<Label>("levelLabel").text);
        Assert.Equal("Kahraman", F<Label>("nameT").text);
        Assert.Equal("Güvenli bölge", F<Label>("hudZoneT").text);
        Assert.Equal("Yerel Sunucusu", F<Label>("serverLabel").text);

        Me(new JObject { ["exp"] = 250, ["need"] = 1000 });
        // The bar is fetched as an object and its Ratio field is read by reflection on each call,
        // so Ratio() always sees the latest value.
        float Ratio() => (float)F<object>("expBar").GetType().GetField("Ratio").GetValue(F<object>("expBar"));
        // 250 of 1000 is a quarter: the label writes the need with a dot as thousands separator
        // and puts the percent sign before the value with two decimals, and the bar's ratio is
        // 0.25.
        Assert.Equal("EXP 250 / 1.000 · %25.00", F<Label>("expT").text);
        Assert.Equal(0.25f, Ratio());
        Me(new JObject { ["exp"] = 1500, ["need"] = 1000 });     // past the need the bar stays full
        // 1500 of 1000 would be 1.5, which the bar clamps to 1.
        Assert.Equal(1f, Ratio());
    }

    [Fact]
    public void BuffIconsCountDownAndLeave()
    {
        // Buff times are in milliseconds: 12000 shows as 12, and 61000 ms is 61 s, which becomes
        // 2dk.
        Me(new JObject { ["buffs"] = new JArray(new JObject { ["key"] = "slow", ["left"] = 12000 }, new JObject { ["key"] = "swordAura", ["left"] = 61000 }) });
        // buffEls is keyed by buff key, with one entry per active buff; its entries expose Label
        // and Root fields, read here by reflection.
        var buffs = F<System.Collections.IDictionary>("buffEls");
        Assert.Equal(2, buffs.Count);
        string Left(string k) => ((Label)buffs[k].GetType().GetField("Label").GetValue(buffs[k])).text;
        Assert.Equal(("12", "2dk"), (Left("slow"), Left("swordAura")));          // seconds, then whole minutes rounded up
        // The tooltip joins the buff's display name with the remaining seconds.
        Assert.Equal("Yavaşlama · 12s", ((VisualElement)buffs["slow"].GetType().GetField("Root").GetValue(buffs["slow"])).tooltip);

        // Each snapshot's buff list replaces the set: a key missing from it is removed, and an
        // empty array clears them all.
        Me(new JObject { ["buffs"] = new JArray(new JObject { ["key"] = "swordAura", ["left"] = 1500 }) });
        Assert.Single(buffs);
        Me(new JObject { ["buffs"] = new JArray() });
        Assert.Empty(buffs);
    }

    [Fact]
    public void CastBarFillsWhileGathering()
    {
        // The cast bar starts hidden and shows only while the snapshot carries a gather object.
        var castW = F<VisualElement>("castW");
        Assert.Equal(DisplayStyle.None, castW.style.display.value);
        Me(new JObject { ["gather"] = new JObject { ["id"] = "n1", ["left"] = 4000 } });
        Assert.Equal(DisplayStyle.Flex, castW.style.display.value);
        Assert.Equal("Toplanıyor...", F<Label>("castT").text);
        Assert.Equal(0f, F<VisualElement>("castF").style.width.value.value);
        Me(new JObject { ["gather"] = new JObject { ["id"] = "n1", ["left"] = 1000 } });   // the same cast: 3 of 4 seconds done
        // Progress is the time done over the cast's full time, taken from the first left seen for
        // that id: 3000 of 4000 ms is 0.75, so the fill is 0.75 of its full width, 222.
        Assert.Equal(222f, F<VisualElement>("castF").style.width.value.value);
        Me(new JObject { ["gather"] = new JObject { ["id"] = "n2", ["left"] = 2000 } });   // a new cast starts empty
        Assert.Equal(0f, F<VisualElement>("castF").style.width.value.value);
        // A null gather hides the bar again.
        Me(new JObject { ["gather"] = null });
        Assert.Equal(DisplayStyle.None, castW.style.display.value);
    }

    [Fact]
    public void DeathDialogWaitsThenRevives()
    {
        // Without HoldTicks, the regular snapshots, which report the character alive, would close
        // the dialog right after Me marks it dead.
        HoldTicks();                                                             // the stand-in's own snapshots say alive
        Me(new JObject { ["dead"] = true, ["respawn"] = 0 });
        // With respawn 0 the wait is still ahead: the way home can be taken at once, while the
        // revive-here button is disabled and shows a countdown in its label.
        Assert.NotNull(F<VisualElement>("deathM"));
        var here = F<VisualElement>("deathM").Q("r1");
        Assert.StartsWith("Burada Yeniden Başla (", here.Q<Label>().text);     // "here" waits longer than the way home
        Assert.False(here.enabledSelf);
        UiKit.ClickText("Burada*");                                             // a disabled button does nothing
        Click("Köye Dön");
        // Going home sends revive with here 0, and Single confirms that the click on the disabled
        // button sent nothing.
        Assert.Equal(0, (int)WaitSent("revive")["here"]);
        Assert.Single(Sent("revive"));
        HoldTicks(false);
        Until(() => F<VisualElement>("deathM") == null);                         // alive again: the dialog goes

        HoldTicks();
        Me(new JObject { ["dead"] = true, ["respawn"] = -5000 });               // the wait is over: both ways are open
        Click("Burada Yeniden Başla");
        // WaitSent with 2 waits for the second revive message, which carries here 1 for reviving
        // in place.
        Assert.Equal(1, (int)WaitSent("revive", 2)["here"]);
    }

    // ---- chat, system log, notices, whispers ----

    [Fact]
    public void ANearbyPlayersChatShowsAsASpeechBubble()
    {
        // Join brings a second client into the world; it is disposed when the test ends.
        using var veli = Join("Veli");
        veli.Send(new JObject { ["t"] = "chat", ["m"] = "selam millet" });
        // The query is kept and re-run by ToList on each check, so it sees bubbles added later;
        // IsShown requires the label to be visible, not only present.
        var bubbles = F<VisualElement>("tagLayer").Query<Label>(className: "h-bub-t");
        Until(() => bubbles.ToList().Any(l => l.text == "selam millet" && UIStandIn.IsShown(l)));
        // Six seconds of frames at 60 per second outlast the bubble.
        EngineHost.Frames(6 * 60);                                                   // the bubble lasts 5 s
        Assert.DoesNotContain(bubbles.ToList(), l => l.text == "selam millet" && UIStandIn.IsShown(l));
    }

    [Fact]
    public void ChatSendsTypedLinesAndTabsFilterChannels()
    {
        Tap(Key.Enter);                                  // Enter opens the chat
        // H.typing tells whether the chat input is open.
        Assert.True(H.typing);
        Type("merhaba");
        Tap(Key.Enter);                                  // and sends the line
        Assert.False(H.typing);
        Assert.Equal("merhaba", (string)WaitSent("chat")["m"]);
        // The line reaches the log only through the server's echo, with colour markup around the
        // sender's name.
        Until(() => OnScreen("</color>: merhaba"));     // the server's echo in the log

        Tap(Key.Enter); Type("   "); Tap(Key.Enter);     // an empty line only closes the chat
        Assert.False(H.typing);
        EngineHost.Frames(10);
        // Sent("chat") still holding one message shows that the blank line was dropped rather than
        // sent.
        Assert.Single(Sent("chat"));

        // Inbound waits until the given condition holds. The name's colour follows the sender's k
        // value: k 1 here and bk 1 in a kill line both give #D84A4A, while 0 gives #4A8AD8.
        Inbound(new JObject { ["t"] = "chat", ["n"] = "Ayşe", ["k"] = 1, ["m"] = "toplanın", ["ch"] = "party" },
            () => OnScreen("[Parti]</color> <color=#D84A4A><b>Ayşe</b></color>: toplanın"));
        Click("Parti");                                  // the party tab shows party lines only
        Assert.True(OnScreen("Ayşe</b></color>: toplanın"));
        Assert.False(OnScreen(": merhaba"));
        Tap(Key.Enter); Type("geliyorum"); Tap(Key.Enter);     // the tab's prefix goes in front
        // With the party tab active, a line without a prefix goes out with !, the party prefix.
        Assert.Equal("!geliyorum", (string)WaitSent("chat", 2)["m"]);
        Tap(Key.Enter); Type("#bölgeye"); Tap(Key.Enter);      // a typed prefix wins
        Assert.Equal("#bölgeye", (string)WaitSent("chat", 3)["m"]);
        Click("Bölge");                                  // it comes back on the zone channel, without its prefix
        // Log lines are filtered by channel: the zone tab shows the echoed zone line, Genel hides
        // it, and Tümü shows every channel again.
        Until(() => OnScreen("[Bölge]</color> <color=#4A8AD8><b>Kahraman</b></color>: bölgeye"));
        Click("Genel");
        Assert.False(OnScreen(": bölgeye"));
        Click("Tümü");
        Assert.True(OnScreen(": merhaba"));
    }

    [Fact]
    public void SystemLogShowsServerLinesLootKillsAndNotices()
    {
        // Each of these six inbound types adds one line to the system log, and Inbound waits for
        // the sixth on the last message.
        Inbound(new JObject { ["t"] = "sys", ["m"] = "Sunucu ayakta" });
        Inbound(new JObject { ["t"] = "warn", ["m"] = "Çok uzaktasın" });
        Inbound(new JObject { ["t"] = "loot", ["m"] = "Kurt Postu aldın (1/3)" });
        // A kill line builds its text from the a and b names, each coloured by ak and bk.
        Inbound(new JObject { ["t"] = "kill", ["a"] = "Veli", ["ak"] = 0, ["b"] = "Ali", ["bk"] = 1 });
        Inbound(new JObject { ["t"] = "notice", ["m"] = "Bakım 5 dakika sonra" });
        Inbound(new JObject { ["t"] = "ann", ["m"] = "Etkinlik başladı" }, () => F<ScrollView>("sysLog").contentContainer.childCount == 6);
        var sys = F<ScrollView>("sysLog").contentContainer.Children().Cast<Label>().ToList();
        Assert.Equal(new[] { "Sunucu ayakta", "Çok uzaktasın", "Kurt Postu aldın (1/3)" }, sys.Take(3).Select(l => l.text));
        Assert.Equal(UiKit.Hex("#9be37a"), sys[2].style.color.value);             // loot lines are green
        Assert.Equal("<color=#4A8AD8><b>Veli</b></color> ⚔ <color=#D84A4A><b>Ali</b></color>", sys[3].text);
        Assert.Equal(UiKit.Hex("#ff9c7a"), sys[3].style.color.value);
        Assert.Contains("Bakım 5 dakika sonra", sys[4].text);
        Assert.Contains("Etkinlik başladı", sys[5].text);
        Assert.True(OnScreen("DUYURU"));                                             // the notice bar
        // toastEls holds label and time pairs; only the warning, loot and announcement texts are
        // checked among them.
        var toasts = F<List<(Label l, float t)>>("toastEls").Select(x => x.l.text).ToList();
        Assert.Contains("Çok uzaktasın", toasts);                                    // warnings, loot progress and announcements toast too
        Assert.Contains("Kurt Postu aldın (1/3)", toasts);
        Assert.Contains("Etkinlik başladı", toasts);

        // A hundred more lines go out through server.Broadcast. With 106 lines received and only
        // the last 100 kept, the six earlier ones drop and "satır 0" becomes the first.
        for (int i = 0; i < 100; i++) server.Broadcast("{\"t\":\"sys\",\"m\":\"satır " + i + "\"}");
        Until(() => F<ScrollView>("sysLog").contentContainer.Children().Cast<Label>().LastOrDefault()?.text == "satır 99");
        var kept = F<ScrollView>("sysLog").contentContainer.Children().Cast<Label>().ToList();
        Assert.Equal(100, kept.Count);                                               // the log keeps the last 100 lines
        Assert.Equal("satır 0", kept[0].text);
    }

    [Fact]
    public void WhisperWindowTalksBothWaysAndReportsUnknownNames()
    {
        using var veli = Join("Veli");
        // /w followed by a name and text sends a whisper; veli.Got waits for the wh message at the
        // other client, with from set to the sender's name.
        Tap(Key.Enter); Type("/w Veli gel"); Tap(Key.Enter);
        var got = veli.Got("wh");
        Assert.Equal(("Kahraman", "gel"), ((string)got["from"], (string)got["m"]));
        Until(() => OnScreen("✉ Veli"));                                             // the echo opens the window
        Until(() => OnScreen("<b>Kahraman:</b> gel"));

        // The reply addresses "kahraman" in lower case and still arrives; both directions share
        // one window, keyed by the lower-case name.
        veli.Send(new JObject { ["t"] = "wh", ["to"] = "kahraman", ["m"] = "geliyorum" });
        Until(() => OnScreen("<b>Veli:</b> geliyorum"));
        var w = F<System.Collections.IDictionary>("whispers");
        Assert.Single(w);                                                            // one window per name

        // An unknown name still gets its own window, which shows the not-found notice, so the
        // count rises to 2.
        Tap(Key.Enter); Type("/w Yok selam"); Tap(Key.Enter);
        Until(() => OnScreen("Oyuncu bulunamadı: \"Yok\" adında bir karakter yok."));
        Assert.Equal(2, w.Count);

        // Each window's input field is private and read by reflection; Enter in it sends wh with
        // to set to the window's name, the third wh overall.
        var input = (TextField)w["veli"].GetType().GetField("input").GetValue(w["veli"]);
        input.Focus(); EngineHost.Frames(2);
        Type("tamam"); Tap(Key.Enter);
        var sent = WaitSent("wh", 3);
        Assert.Equal(("Veli", "tamam"), ((string)sent["to"], (string)sent["m"]));
        input.Focus(); Type("  "); Tap(Key.Enter);                                    // blank: nothing goes out
        EngineHost.Frames(10);
        // The count staying at 3 proves the blank line sent nothing.
        Assert.Equal(3, Sent("wh").Count);

        input.Focus(); Tap(Key.Escape);                                              // Esc shrinks the window to a tab
        var win = (VisualElement)w["veli"].GetType().GetField("Element").GetValue(w["veli"]);
        Assert.Equal(DisplayStyle.None, win.style.display.value);
        var tab = (VisualElement)w["veli"].GetType().GetField("tab").GetValue(w["veli"]);
        // MouseAt gives a real click at the tab's centre.
        MouseAt(tab);                                                                // the tab brings it back
        Assert.Equal(DisplayStyle.Flex, win.style.display.value);
    }

    [Fact]
    public void WhisperCommandWithoutTextOpensTheWindowToWriteIn()
    {
        // /w with only a name sends nothing. It opens the window and moves the focus into it, so
        // the next typed line goes out as a whisper and no chat message is sent.
        Tap(Key.Enter); Type("/w Veli"); Tap(Key.Enter);
        Until(() => OnScreen("✉ Veli"));
        Type("gel"); Tap(Key.Enter);                                                 // the window's field has the focus
        var sent = WaitSent("wh");
        Assert.Equal(("Veli", "gel"), ((string)sent["to"], (string)sent["m"]));
        Assert.Empty(Sent("chat"));
    }

    // ---- minimap, world map ----

    [Fact]
    public void MinimapShowsPlaceAndOpensTheMap()
    {
        // The character starts at 0, 0 in Orta Diyar; dots holds the minimap markers, and hidden
        // ones are not counted.
        Until(() => F<Label>("posT").text == "0, 0");
        Assert.Equal("Orta Diyar", F<Label>("zoneT").text);
        var dots = F<List<VisualElement>>("dots");
        Until(() => dots.Count(d => d.style.display != DisplayStyle.None) >= 1);       // the wolf

        var mm = F<VisualElement>("mmMap");
        // A click on the minimap opens the same map window that M toggles.
        MouseAt(mm);
        Assert.NotNull(Win("map"));
        Tap(Key.M);                                                                  // M closes it again
        Assert.Null(Win("map"));
    }

    [Fact]
    public void WorldMapSearchesAndWalks()
    {
        Tap(Key.M);
        Assert.NotNull(Win("map"));
        var q = F<TextField>("mapQ");
        var list = F<ScrollView>("mapList");
        // The search starts at two characters: "t" alone keeps the result list hidden, while "tü"
        // shows the matches and leaves out names without it.
        q.Focus(); Type("t");                                                        // one letter does not search
        Assert.Equal(DisplayStyle.None, list.style.display.value);
        Type("ü");
        Assert.Equal(DisplayStyle.Flex, list.style.display.value);
        var found = list.Query<Label>().ToList().Select(l => l.text).ToList();
        Assert.Contains("Tüccar Ayla", found);
        Assert.DoesNotContain("Bankacı Selim", found);
        // Picking a result fills the query box with its name; Oraya git then sets npcGoal to that
        // NPC's id.
        Click("Tüccar Ayla");
        Assert.Equal("Tüccar Ayla", q.value);
        Click("Oraya git");                                                          // walks to the NPC and closes the map
        Assert.Null(Win("map"));
        Assert.Equal("n_merchant", G.npcGoal?.id);

        Tap(Key.M);
        var map = F<VisualElement>("mapEl");
        // A click three quarters across the map at its vertical middle sets moveGoal to about 50,
        // 0, asserted within one unit.
        MouseAt(map, at: new Vector2(map.worldBound.x + map.worldBound.width * 0.75f, map.worldBound.center.y));  // a click on the map walks there
        Assert.Null(Win("map"));
        Assert.NotNull(G.moveGoal);
        Assert.Equal(50f, G.moveGoal.Value.x, 1f);
        Assert.Equal(0f, G.moveGoal.Value.y, 1f);
    }

    // ---- quests ----

    [Fact]
    public void QuestTrackerAndJournalLeadToTheGoal()
    {
        Assert.Equal(DisplayStyle.None, F<VisualElement>("qtPnl").style.display.value);
        // The tracker panel stays hidden until a quests message names an active quest; n is the
        // progress count, 1 of 3 here.
        Inbound(new JObject { ["t"] = "quests", ["active"] = new JObject { ["id"] = "q2", ["n"] = 1 }, ["done"] = new JArray("q1") },
            () => F<VisualElement>("qtPnl").style.display == DisplayStyle.Flex);
        Assert.True(OnScreen("Kurt Avı"));
        // The goal line is matched by its full rich text; clicking it sets moveGoal to the camp at
        // 45, 40 and posts a notice.
        Click("<color=#ffe08a><u>Kurt öldür</u></color>: <b>1/3</b>");             // the goal line leads to the wolves' camp
        Assert.Equal(new Vector2(45, 40), G.moveGoal);
        Assert.True(OnScreen("Kurt Yatağı bölgesine gidiliyor."));

        Tap(Key.L);                                                                   // the journal
        Assert.NotNull(Win("quest"));
        Assert.True(OnScreen("1. Yaşlıyla Tanış") && OnScreen("2. Kurt Avı"));
        Assert.True(OnScreen("1 / 3") && OnScreen("5 × Küçük Can İksiri"));
        // Clearing moveGoal first makes the next assertion show that Hedefe git set it again.
        G.moveGoal = null;
        Click("Hedefe git");
        Assert.Equal(new Vector2(45, 40), G.moveGoal);
        Tap(Key.L);                                                                   // going there closed the journal
        Click("1. Yaşlıyla Tanış");                                                  // a finished quest
        Assert.True(OnScreen("<color=#7cf07a>Tamamlandı</color>"));
        Assert.False(OnScreen("Hedefe git"));

        // n 3 meets the goal of 3, so the tracker switches to the hand-in line.
        Inbound(new JObject { ["t"] = "quests", ["active"] = new JObject { ["id"] = "q2", ["n"] = 3 }, ["done"] = new JArray("q1") },
            () => OnScreen("Tamamlandı — Yaşlı Oğuzhan'a dön"));                     // goal reached: back to the elder
    }

    // ---- target card, player menu ----

    [Fact]
    public void TargetCardShowsMobsAndPlayerActions()
    {
        using var veli = Join("Veli");
        // The first mob entity is the wolf; setting G.target directly and waiting three frames
        // lets the card refresh.
        var wolf = G.ents.Values.First(e => e.type == "mob");
        G.target = wolf; EngineHost.Frames(3);
        Assert.Equal(DisplayStyle.Flex, F<VisualElement>("TargetWindow").style.display.value);
        Assert.Equal("Seviye 2", F<Label>("tgtL").text);
        Assert.Equal("60 / 60", F<Label>("tgtT").text);
        Assert.Equal(DisplayStyle.None, F<VisualElement>("tgtAct").style.display.value);   // no actions on a mob

        G.target = G.ents[veli.Id]; EngineHost.Frames(3);
        Assert.Equal("Seviye 1", F<Label>("tgtL").text);
        // A player target shows these six actions in this order.
        Assert.Equal(new[] { "Partiye Davet", "Ticaret", "Fısılda", "Arkadaş", "Bilgi", "Düello" }, F<VisualElement>("tgtAct").Query<Label>().ToList().Select(l => l.text));
        Click("Partiye Davet");
        // The invite reaches Veli's client as pinvite, carrying the inviter's name.
        Assert.Equal("Kahraman", (string)veli.Got("pinvite")["name"]);
        Click("Bilgi");
        // Bilgi sends pinfo with the target's id, and the reply fills an info window.
        Assert.Equal(veli.Id, (string)WaitSent("pinfo")["id"]);
        Until(() => OnScreen("Seviye 1 Savaşçı · Oğuz Beyliği"));   // the info window, from Veli's session
        G.target = null; EngineHost.Frames(2);
        Assert.Equal(DisplayStyle.None, F<VisualElement>("TargetWindow").style.display.value);
    }

    [Fact]
    public void RightClickOnAPlayerOpensItsMenu()
    {
        using var veli = Join("Veli");
        var e = G.ents[veli.Id];
        // ClickAt with button 1 clicks one unit above the entity's position.
        void RightClick() => ClickAt(e.transform.position + Vector3.up, 1);
        RightClick();
        Assert.True(OnScreen("Düelloya Davet"));
        Click("Ticaret");
        Assert.Equal("Kahraman", (string)veli.Got("treq")["name"]);
        Assert.False(OnScreen("Düelloya Davet"));                                     // an item closes the menu

        RightClick();
        Click("Arkadaş Ekle");
        // Got is called only to wait for freqin at Veli's client.
        veli.Got("freqin");
        RightClick();
        Click("Düelloya Davet");
        // The duel item asks for confirmation first; accepting sends dreq with a bet of 0.
        Assert.True(OnScreen("Veli düelloya davet edilsin mi?"));
        Click("Kabul");
        Assert.Equal(0, (int)veli.Got("dreq")["bet"]);

        RightClick();
        EngineHost.Frames(6);
        MouseAt(F<ScrollView>("chatLog"));                                           // a click on other HUD closes it
        Assert.False(OnScreen("Düelloya Davet"));
    }

    // ---- hotbar, dock ----

    [Fact]
    public void HotbarCastsASkillAndDrinksAPotion()
    {
        // An inventory with no equipped weapon and an empty bag: key 1 shows the refusal and sends
        // no skill message.
        Inbound(new JObject { ["t"] = "inv", ["eq"] = new JObject(), ["inv"] = new JArray(), ["akce"] = 0 });
        Tap(Key.Digit1);                                                             // no weapon: the skill is refused
        Assert.True(OnScreen("ile saldırabilir; silahını kuşan."));
        Assert.Empty(Sent("skill"));

        Inbound(new JObject { ["t"] = "inv", ["eq"] = new JObject { ["weapon"] = new JObject { ["id"] = "warrior_weapon_1" } },
            ["inv"] = new JArray(new JObject { ["id"] = "hp_pot_1", ["n"] = 3 }), ["akce"] = 0 });
        // The potion count label follows the hp_pot_1 count once the second inventory arrives.
        Until(() => F<Label[]>("potionCountLabels")[0].text == "3");
        Tap(Key.Digit1);
        // Key 1 casts skill index 0, and key 6 drinks the hp potion.
        Assert.Equal(0, (int)WaitSent("skill")["s"]);
        Tap(Key.Digit2);                                                             // level 2 skill at level 1
        Assert.True(OnScreen("Hücum 2. seviyede açılır."));
        Assert.Single(Sent("skill"));
        Tap(Key.Digit6);
        Assert.Equal("hp", (string)WaitSent("pot")["k"]);

        // Cooldowns arrive in milliseconds and show in seconds with one decimal: 3000 gives 3.0
        // and 2500 gives 2.5; the first skill slot reads the tripleSlash entry.
        Me(new JObject { ["cds"] = new JObject { ["tripleSlash"] = 3000 }, ["potCd"] = 2500 });
        Assert.Equal("3.0", F<Label[]>("skillCooldownLabels")[0].text);
        Assert.Equal("2.5", F<Label[]>("potionCooldownLabels")[0].text);
    }

    [Fact]
    public void DockOpensWindowsAndShowsFreePoints()
    {
        var dock = F<Dictionary<string, VisualElement>>("dockBtns");
        // The dock holds 16 buttons keyed by window name, and a click toggles the matching window.
        Assert.Equal(16, dock.Count);
        MouseAt(dock["inv"]);
        Assert.NotNull(Win("inv"));
        Assert.False(OnScreen("Kilitli yuvalar"));                                   // a new character's bag page is open
        MouseAt(dock["inv"]);                                                        // a second click closes it
        Assert.Null(Win("inv"));
        MouseAt(dock["quest"]);
        Assert.NotNull(Win("quest"));

        // free is the unspent point count shown on the character badge; the badge's container sits
        // in the label's userData and is hidden at 0.
        Me(new JObject { ["free"] = 3 });
        Assert.Equal("3", F<Label>("charB").text);
        Assert.Equal(DisplayStyle.Flex, ((VisualElement)F<Label>("charB").userData).style.display.value);
        Me(new JObject { ["free"] = 0 });
        Assert.Equal(DisplayStyle.None, ((VisualElement)F<Label>("charB").userData).style.display.value);
    }
}
