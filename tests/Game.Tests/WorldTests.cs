using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Key = UnityEngine.InputSystem.Key;
using Xunit;

/// <summary>The jobs of the game world, each from the start against the stand-in server.</summary>
public class WorldTests : WorldTest
{
    [Fact]
    public void ConnectLoadsTheZoneUntilTheLoadingScreenHides()
    {
        // The WorldTest constructor has already waited for self, playing and no loading screen, so
        // these read the state just after entry, with self at the origin.
        Assert.Equal("orta", G.zone);
        Assert.True(G.self.isSelf);
        Assert.Equal(Vector2.zero, G.self.Position);
        Assert.Equal("npc", Ent("n_w_elder").type);         // own kingdom's elder, not the other's
        Assert.Null(Ent("n_e_elder"));
        Assert.Equal("gate", Ent("gate0").type);
        Assert.Contains(G.ents.Values, e => e.type == "mob" && e.kind == "wolf");
        Assert.False(G.nav.Walkable(12, 0));                 // the zone's collider box
        Assert.False(KMenu.LoadingOpen);
        Until(() => !Host.Screen().Contains("yükleniyor"));   // the faded screen's text is gone
        Assert.Contains("Orta Diyar", Host.Screen());
        Assert.False(F<GameObject>(KMenu.Instance, "show").activeSelf);   // the menu's showcase is off in the world
    }

    /// <summary>
    /// Stopping the server drops the client's socket mid-play; the dialog's button is the only way
    /// back, and leaving play clears G.self.
    /// </summary>
    [Fact]
    public void ALostConnectionShowsTheDialogAndGoesBackToTheMenu()
    {
        server.Stop();
        Until(() => Host.Screen().Contains("SUNUCU BAĞLANTISI KOPTU"));
        Assert.True(UiKit.ClickText("Karakter Seçimine Dön"));
        Until(() => !G.playing);
        Assert.Null(G.self);
    }

    [Fact]
    public void SnapshotsAddMoveAndRemovePlayersMobsBoxesAndNodes()
    {
        // Without the hold, the server's next tick would re-add the live mobs and drop the test's
        // player, box and node between the snapshot and the asserts.
        HoldTicks();
        var mob = G.ents.Values.First(e => e.type == "mob");
        // The player row is the long first-sight form with its look data; the box row is marked as
        // ours, and the node row's last value 1 makes it available.
        Snap(Rows(Player("p99", "Yabanci", 1, 5, 5)), boxes: Rows(new JArray("b1", 0, 3, 3, 1, 0)), nodes: Rows(new JArray("n1", "oak", -90, 0, 1)));
        Assert.Equal(("player", "Yabanci", 1), (Ent("p99").type, Ent("p99").name, Ent("p99").race));
        Assert.True(Ent("b1").type == "ground" && Ent("b1").mine);
        Assert.True(Ent("n1").type == "node" && Ent("n1").avail);

        // Second snapshot: p99 comes as a short row (it is known now), the mob gets new target
        // coordinates and 30 hp, b1 is left out so it goes, and n1's last value turns to 0.
        Snap(Rows(new JArray("p99", 8, 9, 0, 50, 100, 0, 0)), Rows(new JArray(mob.id, 40, 41, 0, 30, 1, 0)), nodes: Rows(new JArray("n1", "oak", -90, 0, 0)));
        // Players and mobs glide toward their snapshot targets rather than jumping, so a second of
        // frames lets p99 arrive; the mob's tx/tz are the targets, hence moving stays true.
        EngineHost.Frames(60);
        Assert.Equal(new Vector2(8, 9), Ent("p99").Position, new Vec2Near());
        Assert.Equal((40f, 41f, 30f, true), (mob.tx, mob.tz, mob.hp, mob.moving));
        Assert.Null(Ent("b1"));
        Assert.False(Ent("n1").avail);

        Snap(mobs: new JArray());
        Assert.Null(Ent("p99"));
        // The mob was destroyed; Unity's object bool test reads false for a destroyed component
        // even though the C# reference remains.
        Assert.False(mob);
        Assert.NotNull(Ent("n1"));                           // nodes stay while in view range
        // n1 at (-90,0) stayed at 90 m; moving self to x 60 puts it 150 m off, past view range, so
        // the next snapshot drops it.
        Inbound(new JObject { ["t"] = "pos", ["x"] = 60, ["z"] = 0 }, () => G.self.x == 60);
        Snap(mobs: new JArray());
        Assert.Null(Ent("n1"));
        Assert.True(G.self);
    }

    [Fact]
    public void ClickToMoveAndAFarClickRoutesAroundTheWall()
    {
        // ToWorld maps server (x,z) to a scene point; ClickAt projects it to screen and clicks,
        // and the click is turned back into a ground goal within 0.2 m.
        ClickAt(G.ToWorld(2, 7));
        Assert.Equal(new Vector2(2, 7), G.moveGoal.Value, new Vec2Near(0.2f));
        Until(() => G.moveGoal == null);
        // Arrival clears moveGoal once the self is within a stopping distance, so the end point is
        // only checked to 0.7 m.
        Assert.Equal(new Vector2(2, 7), G.self.Position, new Vec2Near(0.7f));

        // An oak beyond the collider box (x 10..14, z -5..25): the straight way runs into it.
        Snap(nodes: Rows(new JArray("n1", "oak", 18, 30, 1)));
        // Two metres above the node's origin lands the click on its model rather than the ground,
        // which makes it a gather goal instead of a walk goal.
        ClickAt(Ent("n1").transform.position + Vector3.up * 2);
        Assert.Equal(Ent("n1"), G.nodeGoal);
        // A* runs on a worker while the player walks: frames at the game's 60 a second give it the time it has in play.
        Until(() => { System.Threading.Thread.Sleep(16); return G.route != null; });
        Assert.Contains(G.route, c => c.y > 25);            // round the wall's end
        bool inWall = false;
        // inWall records any frame where the self stood in an unwalkable cell, so a route that cut
        // the wall's corner fails even if the walk ends well.
        Until(() => { inWall |= !G.nav.Walkable(G.self.x, G.self.z); return G.nodeGoal == null; }, 20);
        Assert.False(inWall);
        // WaitSent waits for the gather to arrive; Sent then flushes with a marker so Single also
        // proves no second gather was on its way.
        WaitSent("gather");
        Assert.Equal("n1", (string)Sent("gather").Single()["id"]);
    }

    [Fact]
    public void KeyboardWalksWithAReboundKey()
    {
        // The binding is read while playing, so setting the pref rebinds "up" to the arrow without
        // a restart.
        PlayerPrefs.SetString("key_up", "arrowup");
        var start = G.self.Position;
        Hold(Key.W, 20);
        Assert.Equal(start, G.self.Position);               // w is no longer "up"

        Hold(Key.UpArrow, 30);
        // Forward in server axes is (-sin yaw, -cos yaw), the same convention CamOffset uses; the
        // dot product measures only the forward part of the walk.
        var fwd = new Vector2(-Mathf.Sin(G.yaw), -Mathf.Cos(G.yaw));
        // 30 frames at 60 a second is 0.5 s; at 8 m/s that is 4 m, with half a metre allowed
        // either way for the two frames Hold adds and acceleration.
        Assert.InRange(Vector2.Dot(G.self.Position - start, fwd), 3.5f, 4.5f);   // 8 m/s for half a second
        Assert.False(G.selfMoving);
    }

    // The camera's offset from the head in server axes: its heading's difference from yaw (degrees), and its length.
    (float yawOff, float dist) CamOffset()
    {
        // The offset is taken from a point 1.7 m above the self's ground point; Atan2(-x, z) gives
        // the heading in the same convention as yaw, and DeltaAngle folds the difference into
        // -180..180 degrees.
        var o = G.cam.transform.position - (G.ToWorld(G.self.x, G.self.z) + Vector3.up * 1.7f);
        return (Mathf.DeltaAngle(Mathf.Atan2(-o.x, o.z) * Mathf.Rad2Deg, G.yaw * Mathf.Rad2Deg), o.magnitude);
    }

    [Fact]
    public void CameraOrbitsWithKeysAndDragAndZoomsWithTheWheel()
    {
        // The camera eases toward its place, so frames pass first; 14 m is the starting distance.
        EngineHost.Frames(30);
        Assert.Equal(14f, CamOffset().dist, 1);
        float yaw0 = G.yaw;
        // E held for 30 frames turns yaw by 0.9 rad, 0.03 rad a frame; the extra 30 frames let the
        // camera catch up so its heading matches yaw to the nearest degree.
        Hold(Key.E, 30);
        EngineHost.Frames(30);
        Assert.Equal(yaw0 - 0.9f, G.yaw, 2);
        Assert.Equal(0f, CamOffset().yawOff, 0);

        var mid = new Vector2(800, 450);
        Mouse.current.Move(mid); Mouse.current.Press(1); EngineHost.Frames(1);
        // A 100 px drag with the right button held turns yaw by another 0.6 rad, 0.006 rad per
        // pixel, in the same direction as E.
        Mouse.current.Move(mid + new Vector2(100, 0)); EngineHost.Frames(1);
        Mouse.current.Release(1); EngineHost.Frames(30);
        Assert.Equal(yaw0 - 0.9f - 0.6f, G.yaw, 2);
        Assert.Equal(0f, CamOffset().yawOff, 0);

        // One wheel notch up brings the camera from 14 to 12.8 m; thirty notches down would go far
        // past 30, which shows the clamp.
        Mouse.current.Scroll(new Vector2(0, 1)); EngineHost.Frames(60);
        Assert.Equal(12.8f, CamOffset().dist, 1);
        for (int i = 0; i < 30; i++) { Mouse.current.Scroll(new Vector2(0, -1)); EngineHost.Frames(1); }
        EngineHost.Frames(300);
        Assert.Equal(30f, CamOffset().dist, 1);             // zoom stops at 30
    }

    [Fact]
    public void SpaceTargetsTheNearestEnemyAndAttacksInRangeWithCooldown()
    {
        var wolf = G.ents.Values.First(e => e.type == "mob");
        // (38,30) is near the wolves' spawn, so the nearest enemy for Space is a wolf.
        G.WalkTo(new Vector2(38, 30));
        Until(() => G.moveGoal == null && G.route == null, 20);
        Tap(Key.Space);
        Assert.Equal(wolf, G.target);
        Assert.True(G.attacking);
        Until(() => F<float>(G, "lastAtkReq") > 0, 20);     // the frame the first swing goes out
        // The first swing only goes out once the self has closed in, so the distance at that frame
        // is within reach: at most 3.1 m.
        Assert.InRange(wolf.Dist(G.self), 0f, 2.5f + 0.6f);
        // First atk at frame 0, 55 frames later is about 0.92 s, under the 1000 ms cooldown, so
        // Single holds; ten more frames, about 1.08 s, allow the second.
        EngineHost.Frames(55);
        WaitSent("atk");
        Assert.Equal(wolf.id, (string)Sent("atk").Single()["id"]);   // atkCd 1000 ms
        EngineHost.Frames(10);
        WaitSent("atk", 2);
        Assert.Equal(2, Sent("atk").Count);
    }

    [Fact]
    public void SkillKeysCheckWeaponLevelManaAndCooldown()
    {
        // The checks run in order: level, mana, cooldown, weapon; each failure shows a message or
        // does nothing, and none sends a skill, which the empty Sent later confirms.
        HoldTicks();
        Snap(me: new JObject { ["level"] = 1, ["mp"] = 50, ["maxMp"] = 50 });
        Tap(Key.Digit2);                                    // charge opens at level 2
        Assert.Contains("2. seviyede açılır", Host.Screen());
        Snap(me: new JObject { ["mp"] = 2 });
        Tap(Key.Digit1);                                    // tripleSlash costs 3 of 50
        Assert.Contains("Yeterli mana yok.", Host.Screen());
        // The cooldown map names tripleSlash with 4000 ms left, so the press just after it is
        // refused silently.
        Snap(me: new JObject { ["mp"] = 50, ["cds"] = new JObject { ["tripleSlash"] = 4000 } });
        Tap(Key.Digit1);
        // An inv message with an empty eq unequips the weapon; the predicate waits until the HUD
        // holds the new inventory.
        Inbound(new JObject { ["t"] = "inv", ["eq"] = new JObject(), ["inv"] = new JArray() }, () => H.inv["eq"]["weapon"] == null);
        Snap(me: new JObject { ["cds"] = new JObject() });
        Tap(Key.Digit1);
        Assert.Contains("yalnızca kılıç ile saldırabilir", Host.Screen());
        Assert.Empty(Sent("skill"));

        Inbound(new JObject { ["t"] = "inv", ["eq"] = new JObject { ["weapon"] = new JObject { ["id"] = "warrior_weapon_1" } }, ["inv"] = new JArray() }, () => H.inv["eq"]["weapon"] != null);
        Tap(Key.Digit1);
        WaitSent("skill");
        // Key 1 sends skill index 0.
        Assert.Equal(0, (int)Sent("skill").Single()["s"]);
    }

    [Fact]
    public void FxShowHitDeathAndHeldEmote()
    {
        var wolf = G.ents.Values.First(e => e.type == "mob");
        // A dmg fx shows its value as a floating number on screen; die sets dying and the actor's
        // dead flag at once.
        Inbound(new JObject { ["t"] = "fx", ["k"] = "dmg", ["id"] = wolf.id, ["v"] = 37, ["from"] = G.selfId }, () => Host.Screen().Contains("37"));
        Inbound(new JObject { ["t"] = "fx", ["k"] = "die", ["id"] = wolf.id }, () => wolf.dying);
        Assert.True(wolf.actor.dead);
        // The entity stays for about 100 frames so the fall animation plays, and is gone by 160.
        EngineHost.Frames(100);
        Assert.True(wolf);                                   // the fall plays out
        EngineHost.Frames(60);
        Assert.False(wolf);
        Assert.DoesNotContain(G.ents.Values, e => e.type == "mob");

        G.Emote("sit");
        Until(() => G.self.emoteHold != null);
        // Sent runs after the hold appears, so the one emote message is already at the server.
        Assert.Equal("sit", (string)Sent("emote").Single()["k"]);
        Assert.Equal("Sit_Floor_Idle", (string)G.self.emoteHold["hold"]);
        Hold(Key.W, 5);
        Assert.Null(G.self.emoteHold);                       // walking stands up
    }

    [Fact]
    public void NpcWindowOpensInTalkRangeAndClosesWhenWalkingAway()
    {
        var elder = Ent("n_w_elder");
        // GoToNpc walks to the named NPC and opens its window once in talk range; the self stops
        // at least 1.4 m inside NPC_RANGE.
        Assert.True(G.GoToNpc("elder"));
        Until(() => G.npcOpen == elder);
        EngineHost.Frames(5);
        Assert.InRange(elder.Dist(G.self), 0f, KData.NPC_RANGE - 1.4f);
        Assert.Contains("YAŞLI OĞUZHAN", Host.Screen());   // the window's title
        G.WalkTo(new Vector2(-10, -10));
        Until(() => G.npcOpen == null);
        // The window closes only after the self is more than 3 m beyond NPC_RANGE, so it does not
        // flicker at the edge.
        Assert.InRange(elder.Dist(G.self), KData.NPC_RANGE + 3f, 99f);
    }

    [Fact]
    public void GateClickOpensTheTeleportAndTheZoneMessageLoadsTheNextZone()
    {
        var gate = Ent("gate0");
        // The gate lies toward (20,30) from the origin; this yaw plus 0.4 rad keeps it on screen
        // and clear of the HUD's top centre, where a click would hit the UI.
        G.yaw = Mathf.Atan2(20, 30) + 0.4f;                  // the camera behind us, the gate right of the HUD's top centre
        EngineHost.Frames(30);
        ClickAt(gate.transform.position + Vector3.up * 3);
        Assert.Equal(gate, G.gateGoal);
        Until(() => G.gateGoal == null, 20);
        EngineHost.Frames(5);
        // Arrival stops at least 1.9 m inside GATE_RANGE and opens the teleport window naming the
        // destination.
        Assert.InRange(gate.Dist(G.self), 0f, KData.GATE_RANGE - 1.9f);
        Assert.Contains("Bereket Vadisi", Host.Screen());

        Sent("move");                                        // the walk's last move is in before the server moves us
        // A zone message moves the self and loads the next zone's entities; orta's elder must not
        // survive the switch.
        Inbound(new JObject { ["t"] = "zone", ["zone"] = "vadi", ["x"] = 0, ["z"] = -35 });
        Until(() => G.zone == "vadi" && G.self && !KMenu.LoadingOpen, 20);
        Assert.Equal(new Vector2(0, -35), G.self.Position);
        Assert.Null(Ent("n_w_elder"));
    }

    [Fact]
    public void AZoneChangeClosesTheNpcWindow()
    {
        Assert.True(G.GoToNpc("elder"));
        // Both the game's npcOpen and the HUD's window are checked, since the zone change has to
        // clear both.
        Until(() => G.npcOpen != null && Win("npc") != null);
        Inbound(new JObject { ["t"] = "zone", ["zone"] = "vadi", ["x"] = 0, ["z"] = 0 });
        Until(() => G.zone == "vadi" && G.self);
        Assert.Null(G.npcOpen);
        Assert.Null(Win("npc"));
    }

    [Fact]
    public void ADoorClickInVadiOpensThePenAndASecondClickClosesItForEveryoneThere()
    {
        // Join returns once this client sees the peer; disposing aborts its socket at the end of
        // the test.
        using var peer = Join("Komsu");
        // Inbound broadcasts to every client, so the peer is moved to vadi too and receives the
        // door updates.
        Inbound(new JObject { ["t"] = "zone", ["zone"] = "vadi", ["x"] = 0, ["z"] = 0 });   // both players
        Until(() => G.zone == "vadi" && G.self && !KMenu.LoadingOpen, 20);
        EngineHost.Frames(30);                               // the camera settles behind us
        var door = Ent("door_p1");
        var open = F<Dictionary<string, bool>>(G, "doorState");
        ClickAt(door.transform.position + Vector3.up);
        // doorState is read live from the game's private dictionary; the key appears only after
        // the first change, hence GetValueOrDefault.
        Until(() => open.GetValueOrDefault("p1"));
        Assert.True((bool)peer.Got("door")["open"]);
        ClickAt(door.transform.position + Vector3.up);
        Until(() => !open["p1"]);
        // The peer asks for the whole door table to prove the close reached the server's state,
        // not only this client.
        peer.Send(new JObject { ["t"] = "doors" });
        Assert.False((bool)peer.Got("doors")["s"]["p1"]);
    }

    [Fact]
    public void AClosedDoorClickedFromAfarIsOpenedOnceAndStaysOpen()
    {
        Inbound(new JObject { ["t"] = "zone", ["zone"] = "vadi", ["x"] = 0, ["z"] = -6 });
        Until(() => G.zone == "vadi" && G.self && !KMenu.LoadingOpen, 20);
        EngineHost.Frames(30);
        var door = Ent("door_p1");
        var open = F<Dictionary<string, bool>>(G, "doorState");
        // Starting at (0,-6) puts the door over 10 m away, so the click first walks and opens it
        // on arrival.
        Assert.True(door.Dist(G.self) > 10f);
        ClickAt(door.transform.position + Vector3.up);
        Until(() => G.doorGoal == null && open.GetValueOrDefault("p1"), 20);
        // Walking a route can also open doors on its way; the wait runs past that opener's delay
        // to show it does not toggle the open door back shut.
        EngineHost.Frames(90);                               // past the route opener's 1.2 s
        Assert.True(open["p1"]);
        Assert.Single(Sent("door"));
    }

    [Fact]
    public void NearestKeyWalksToOurBoxWhichOpensAndGoesWithTheSnapshot()
    {
        HoldTicks();
        // b0 is nearer but not ours, so the nearest-box key must skip it for b1.
        Snap(boxes: Rows(new JArray("b0", 1, 1, 1, 0, 0), new JArray("b1", 0, 3, 4, 1, 0)));   // b0 is nearer, not ours
        Tap(Key.Z);
        Assert.Equal(Ent("b1"), G.pickGoal);
        WaitSent("open");
        Assert.Equal("b1", (string)Sent("open").Single()["id"]);
        Inbound(new JObject { ["t"] = "box", ["id"] = "b1", ["entries"] = new JArray(new JObject { ["akce"] = 40 }) }, () => H.boxId == "b1");
        EngineHost.Frames(5);
        Assert.True(UiKit.ClickText("Hepsini Al"));
        WaitSent("take");
        // Take-all sends index -1 rather than one message per entry.
        Assert.Equal(-1, (int)Sent("take").Single()["i"]);
        // The snapshot without b1 removes the box, which closes its window and clears boxId.
        Snap(boxes: Rows(new JArray("b0", 1, 1, 1, 0, 0)));
        Assert.Null(H.boxId);
        Assert.DoesNotContain("Hepsini Al", Host.Screen());
    }

    [Fact]
    public void AKilledWolfLeavesOurBoxWhoseEntriesGoToTheBagUntilItIsGone()
    {
        G.WalkTo(new Vector2(38, 30));
        Until(() => G.moveGoal == null && G.route == null, 20);
        // Runs without HoldTicks: the real server handles the attack, kills the wolf and drops a
        // box of ours.
        Tap(Key.Space);                                     // attack the wolf until it falls
        Until(() => G.ents.Values.Any(e => e.type == "ground" && e.mine), 30);
        Tap(Key.Z);                                         // walk to our box and open it
        Until(() => Win("box") != null);
        // Clicking one entry takes just that item; the window redraws with the rest.
        MouseAt(Win("box").Query<Label>().Where(l => l.text.Contains("Kurt Postu")).First());
        Until(() => !OnScreen("Kurt Postu"));               // the box again, with the entry left
        Assert.True(OnScreen("Küçük Can İksiri"));
        Assert.Equal("wolf_pelt", (string)H.InvList.OfType<JObject>().Single()["id"]);
        Click("Hepsini Al");
        // Taking the last entries empties the box, and the server removes it.
        Until(() => Win("box") == null && !G.ents.Values.Any(e => e.type == "ground"));
        Assert.Equal(new[] { "wolf_pelt", "hp_pot_1" }, H.InvList.OfType<JObject>().Select(i => (string)i["id"]));
    }

    [Fact]
    public void GatheringShowsOnTheFxAndAUsedUpNodeIsNotAskedFor()
    {
        // n1 is available and n2 used up (last value 0).
        Snap(nodes: Rows(new JArray("n1", "oak", 3, 5, 1), new JArray("n2", "oak", -3, 5, 0)));
        // A gather fx for self with a node starts the gathering state and its profession; the same
        // fx without a node stops it.
        Inbound(new JObject { ["t"] = "fx", ["k"] = "gather", ["id"] = G.selfId, ["node"] = "n1" }, () => G.self.gathering != null);
        Assert.Equal("wood", (string)G.self.gathering["prof"]);
        Assert.Equal(Ent("n1"), G.gatherNode);
        Inbound(new JObject { ["t"] = "fx", ["k"] = "gather", ["id"] = G.selfId }, () => G.self.gathering == null);   // none: stop

        // Clicking a used-up node still walks there, then shows why instead of sending gather.
        ClickAt(Ent("n2").transform.position + Vector3.up);
        Until(() => G.nodeGoal == null);
        Assert.Contains("Meşe kesildi", Host.Screen());
        Assert.Empty(Sent("gather"));
    }

    [Fact]
    public void QuestNavigationHuntsAtTheCampOrGoesToTheElder()
    {
        var wolf = G.ents.Values.First(e => e.type == "mob");
        // n is the kill count toward the quest; at 0 the quest is still open.
        Inbound(new JObject { ["t"] = "quests", ["active"] = new JObject { ["id"] = "q2", ["n"] = 0 } }, () => G.quests != null);
        G.GotoQuest("q2");
        // For this quest, navigation walks to the wolves' camp and then hunts the first wolf in
        // sight.
        Assert.Equal(new Vector2(45, 40), G.moveGoal);       // the wolves' camp
        Until(() => G.target == wolf && G.attacking, 20);    // the hunt takes the first wolf in sight

        // With n at 3 the quest counts as done, so the same call heads to the elder and drops the
        // hunt target.
        Inbound(new JObject { ["t"] = "quests", ["active"] = new JObject { ["id"] = "q2", ["n"] = 3 } }, () => (int)G.quests["active"]["n"] == 3);
        G.GotoQuest("q2");                                   // done: back to the elder
        Assert.Equal(Ent("n_w_elder"), G.npcGoal);
        Assert.Null(G.target);
    }

    [Fact]
    public void DuelMakesTheOpponentAnEnemyFromItsStartUntilItEnds()
    {
        HoldTicks();
        Snap(Rows(Player("p77", "Rakip", 0, 4, 4)));
        var foe = Ent("p77");
        Assert.False(G.IsEnemy(foe));
        // The duel starts with a 1000 ms countdown; until it runs out the opponent is not yet an
        // enemy.
        Inbound(new JObject { ["t"] = "duel", ["with"] = "p77", ["ms"] = 1000, ["x"] = 2, ["z"] = 2, ["r"] = 12 }, () => G.duel != null);
        Assert.Contains("Düello başlıyor!", Host.Screen());
        Assert.Contains(" duello", Host.Screen());
        Assert.False(G.IsEnemy(foe));
        // 65 frames is about 1.08 s, just past the countdown.
        EngineHost.Frames(65);
        Assert.True(G.IsEnemy(foe));
        Tap(Key.Space);
        Assert.True(G.target == foe && G.attacking);

        // Ending the duel stops the attack on the former foe and removes the duel marker from the
        // screen.
        Inbound(new JObject { ["t"] = "duelend", ["m"] = "Düelloyu kazandın" }, () => G.duel == null);
        Assert.False(G.attacking);
        Assert.False(G.IsEnemy(foe));
        Assert.Contains("Düelloyu kazandın", Host.Screen());
        Assert.DoesNotContain(" duello", Host.Screen());
    }

    [Fact]
    public void KickShowsTheDialogAndItsButtonGoesBackToTheMenu()
    {
        Inbound(new JObject { ["t"] = "kick", ["m"] = "Kural ihlali" });
        Until(() => Host.Screen().Contains("OYUNDAN ÇIKARILDIN"));
        Assert.Contains("Kural ihlali", Host.Screen());
        Assert.True(UiKit.ClickText("Karakter Seçimine Dön"));
        // Back in character selection the character list shows "Kahraman".
        Until(() => !G.playing && Host.Screen().Contains("Kahraman"));
        Assert.Null(G.self);
    }

    [Fact]
    public void RelogGoesBackToTheMenusLookEditor()
    {
        // With look set, relog goes to the look editor, not the character list, and the socket is
        // closed.
        Inbound(new JObject { ["t"] = "relog", ["m"] = "Görünümünü değiştir", ["look"] = true });
        Until(() => !G.playing && Host.Screen().Contains("Saç rengi"));
        Assert.Null(G.sock);
    }
}

/// <summary>A mage's ground skill, aimed with the mouse.</summary>
public class WorldMageTests : WorldTest
{
    /// <summary>
    /// The same world entry, with a mage so the ground skill exists.
    /// </summary>
    public WorldMageTests() : base("mage") { }

    [Fact]
    public void GroundSkillIsAimedAndCastOnTheClickedPointOrAfterWalkingInRange()
    {
        HoldTicks();
        // Level 6 unlocks the ground skill on key 4 with enough mana.
        Snap(me: new JObject { ["level"] = 6, ["mp"] = 50, ["maxMp"] = 50 });
        EngineHost.Frames(60);                               // the camera settles
        Tap(Key.Digit4);
        Assert.Contains("Göktaşı: alanı seç", Host.Screen());
        // Moving the pointer over (4,8) without a click shows the aim marker; the left click
        // casts.
        MouseAt(ScreenOf(G.ToWorld(4, 8)), -1);
        Assert.Contains(" nisan", Host.Screen());
        Mouse.current.Click(0); EngineHost.Frames(3);
        Assert.DoesNotContain(" nisan", Host.Screen());
        WaitSent("skill");
        var cast = Sent("skill").Single();
        // Key 4 is skill index 3; the point is compared to one decimal because the click is
        // projected back from screen.
        Assert.Equal((3, 4f, 8f), ((int)cast["s"], (float)Math.Round((float)cast["x"], 1), (float)Math.Round((float)cast["z"], 1)));

        Tap(Key.Digit4);
        Tap(Key.Digit4);                                    // the same key again puts the aim away
        Assert.DoesNotContain(" nisan", Host.Screen());
        Tap(Key.Digit4);
        MouseAt(ScreenOf(G.ToWorld(24, 14)), -1);
        // From the origin (24,14) is sqrt(576+196) ≈ 27.8 m, beyond the 18 m range, so the cast is
        // parked until the walk brings it in range.
        Mouse.current.Click(0);                              // 27.8 m away, range 18: walk first
        WaitSent("skill", 2, 20);
        Assert.Equal(2, Sent("skill").Count);
        Assert.InRange(G.self.Dist(24, 14), 0f, 18f);
    }

    [Fact]
    public void WalkingDropsAGroundCastParkedOutOfRange()
    {
        HoldTicks();
        Snap(me: new JObject { ["level"] = 6, ["mp"] = 50, ["maxMp"] = 50 });
        EngineHost.Frames(60);
        Tap(Key.Digit4);
        MouseAt(ScreenOf(G.ToWorld(24, 14)), -1);
        Mouse.current.Click(0); EngineHost.Frames(3);        // out of range: it walks there first
        // Walking by key while the cast is parked drops it, so the self does not resume walking
        // toward the aim point.
        Hold(Key.S, 10);
        var at = G.self.Position;
        EngineHost.Frames(60);
        Assert.Equal(at, G.self.Position);                   // no walking back to the aim point
        Assert.Empty(Sent("skill"));
    }
}

/// <summary>The rules the jobs rest on.</summary>
public class WorldRuleTests : WorldTest
{
    [Fact]
    public void IsEnemyByKindKingdomZoneAndSafety()
    {
        HoldTicks();
        var wolf = G.ents.Values.First(e => e.type == "mob");
        Snap(Rows(Player("p70", "Kardes", 0, 3, 3), Player("p71", "Yagi", 1, 4, 4)));
        Assert.True(G.IsEnemy(wolf));
        Assert.False(G.IsEnemy(G.self));
        Assert.False(G.IsEnemy(null));
        Assert.False(G.IsEnemy(Ent("n_w_elder")) || G.IsEnemy(Ent("gate0")));
        Assert.False(G.IsEnemy(Ent("p70")));                 // same kingdom
        Assert.False(G.IsEnemy(Ent("p71")));                 // other kingdom, no pvp here
        // A mob row with 0 hp counts as no enemy even though it is still shown.
        Snap(mobs: Rows(new JArray(wolf.id, wolf.tx, wolf.tz, 0, 0, 0, 0)));
        Assert.False(G.IsEnemy(wolf));                       // no hp left

        // The server's ticks resume for the zone change so vadi loads normally, then are held
        // again.
        HoldTicks(false);
        Inbound(new JObject { ["t"] = "zone", ["zone"] = "vadi", ["x"] = 0, ["z"] = 0 });
        Until(() => G.zone == "vadi" && G.self);
        HoldTicks();
        // The empty mobs array keeps any vadi mob out of the snapshot.
        Snap(Rows(Player("p70", "Kardes", 0, 3, 3), Player("p71", "Yagi", 1, 4, 4), Player("p72", "Olu", 1, 5, 5, dead: 1)), new JArray());
        Assert.True(G.IsEnemy(Ent("p71")));                  // pvp zone
        Assert.False(G.IsEnemy(Ent("p70")));
        Assert.False(G.IsEnemy(Ent("p72")));                 // dead
        // The safe circle is centred on p71 at (4,4) with radius 2.
        KData.PerZone("vadi")["safe"] = new JArray(new JObject { ["x"] = 4, ["z"] = 4, ["r"] = 2 });
        Assert.False(G.IsEnemy(Ent("p71")));                 // it stands in a safe area
        // Now the circle covers the self at the origin; either side standing in safety turns the
        // enemy check off.
        KData.PerZone("vadi")["safe"] = new JArray(new JObject { ["x"] = 0, ["z"] = 0, ["r"] = 2 });
        Assert.False(G.IsEnemy(Ent("p71")));                 // we do
    }

    [Fact]
    public void KeyNamesAndBindings()
    {
        // ToKey maps the page's key names (digits, "arrowleft", "control", "space", letters) to
        // input keys; unknown or empty names give Key.None.
        Assert.Equal(Key.Digit3, SytatoGame.ToKey("3"));
        Assert.Equal(Key.LeftArrow, SytatoGame.ToKey("arrowleft"));
        Assert.Equal(Key.LeftCtrl, SytatoGame.ToKey("control"));
        Assert.Equal(Key.Space, SytatoGame.ToKey("space"));
        Assert.Equal(Key.Q, SytatoGame.ToKey("q"));
        Assert.Equal(Key.None, SytatoGame.ToKey("nokey"));
        Assert.Equal(Key.None, SytatoGame.ToKey(""));
        // Binding returns the default for an action unless key_<action> is set in PlayerPrefs; an
        // unknown action gives "".
        Assert.Equal("w", SytatoGame.Binding("up"));
        PlayerPrefs.SetString("key_up", "u");
        Assert.Equal("u", SytatoGame.Binding("up"));
        Assert.Equal("", SytatoGame.Binding("fly"));
    }

    [Fact]
    public void HeightIsBilinearOverTheZoneMapAndHeldAtItsEdges()
    {
        // With no height map the ground is flat at 0.
        Assert.Equal(0f, G.Height(5, 5));                    // orta has no height map
        var vadi = G.zones.First(z => z.name == "vadi");
        (vadi.h, vadi.n, vadi.x0, vadi.x1, vadi.z0, vadi.z1) = (new float[] { 0, 2, 4, 1, 3, 5, 2, 4, 6 }, 3, -10, 10, -20, 20);
        // The zone's fields are changed before the zone message so the load builds the ground from
        // this grid.
        Inbound(new JObject { ["t"] = "zone", ["zone"] = "vadi", ["x"] = 5, ["z"] = 10 });
        Until(() => G.zone == "vadi" && G.self);
        Assert.Equal(0f, G.Height(-10, -20));
        Assert.Equal(3f, G.Height(0, 0));
        // (5,10) is grid position (1.5,1.5), midway between indices 4, 5, 7 and 8; the bilinear
        // mean is (3+5+4+6)/4 = 4.5.
        Assert.Equal(4.5f, G.Height(5, 10), 4);              // between 3, 5, 4 and 6
        Assert.Equal(6f, G.Height(50, 90));                  // beyond the corner: the corner
        // x -99 clamps to column 0, z 0 is row 1, index 3, value 1.
        Assert.Equal(1f, G.Height(-99, 0));                  // beyond the side: the side
        // The self stands at (5,10), so its transform sits on the 4.5 ground.
        Assert.Equal(4.5f, G.self.transform.position.y, 4);
    }
}

/// <summary>Route planning on a walk grid: around a wall, into a blocked goal, and no way at all.</summary>
public class KNavTests
{
    [Fact]
    public void RoutesGoRoundWallsToTheNearestFreeCellOrNowhere()
    {
        // 20 m square, 1 m cells; a wall x -1..1 from the bottom edge up to z 6 and a post at (6,-6).
        var nav = new KNav("t", 20, null, "[[-1,-10,1,6],[6,-6,1]]");
        // BuildGrid turns the collider list into blocked cells; no baked grid is passed.
        nav.BuildGrid(null);
        Assert.False(nav.Walkable(0, 0) || nav.Walkable(-0.9f, 5.9f));
        Assert.True(nav.Walkable(1.1f, 0) && nav.Walkable(0, 6.1f));   // the box's far edges end on cell borders
        Assert.False(nav.Walkable(6, -6.9f));                // the post, widened by half a cell
        Assert.False(nav.Walkable(11, 0));                   // off the grid

        // With a clear straight line the path is just the goal.
        Assert.Equal(new[] { new Vector2(-5, 9) }, nav.FindPath(new Vector2(5, 9), new Vector2(-5, 9)));   // clear line
        // From (-5,0) to (5,0) the wall is in the way; the route must pass over its top at z 6.
        var p = nav.FindPath(new Vector2(-5, 0), new Vector2(5, 0));
        Assert.Equal(new Vector2(5, 0), p.Last());
        Assert.Contains(p, c => c.y > 6);
        var at = new Vector2(-5, 0);
        // Each leg is sampled every 2% to prove the straight lines between corners never cross a
        // blocked cell.
        foreach (var c in p) { for (float s = 0; s <= 1; s += 0.02f) Assert.True(nav.Walkable(Vector2.Lerp(at, c, s).x, Vector2.Lerp(at, c, s).y)); at = c; }

        // A goal inside the wall is replaced by the nearest free cell, here about two cells out
        // from (0,-2).
        var q = nav.FindPath(new Vector2(-5, 0), new Vector2(0, -2));   // goal inside the wall
        Assert.True(nav.Walkable(q.Last().x, q.Last().y));
        Assert.InRange(Vector2.Distance(q.Last(), new Vector2(0, -2)), 1.4f, 2.2f);   // two cells out

        // Resolve pushes a point inside a box out past its nearest edge, x -1, by a small margin.
        Assert.Equal(new Vector2(-1.01f, 0), nav.Resolve(-0.6f, 0), new Vec2Near(0.02f));   // just out of the wall
        // FirstHit gives -1 for a clear segment and otherwise the distance along it to the first
        // block: from x -5 the wall begins about 4 m on.
        Assert.Equal(-1f, nav.FirstHit(new Vector2(-5, 8), new Vector2(5, 8), (x, z) => 0, 1, 1));
        Assert.InRange(nav.FirstHit(new Vector2(-5, 0), new Vector2(5, 0), (x, z) => 0, 1, 1), 3.5f, 4.5f);

        // A baked walk grid with a closed column: no way across.
        var walk = Enumerable.Repeat((byte)1, 100).ToArray();
        for (int z = 0; z < 10; z++) walk[z * 10 + 5] = 0;
        var cut = new KNav("t", 10, walk, "");
        // No path crosses the closed column, while one on the same side is still found.
        Assert.Null(cut.FindPath(new Vector2(-3, 0), new Vector2(3, 0)));
        Assert.NotNull(cut.FindPath(new Vector2(-3, 0), new Vector2(-3, 4)));
    }
}

/// <summary>
/// Compares vectors by distance within a tolerance, for Assert.Equal on positions that glide or are
/// projected back from screen.
/// </summary>
class Vec2Near : IEqualityComparer<Vector2>
{
    readonly float tol;
    public Vec2Near(float tol = 0.05f) => this.tol = tol;
    public bool Equals(Vector2 a, Vector2 b) => Vector2.Distance(a, b) <= tol;
    /// <summary>
    /// A constant hash keeps vectors that count as equal in the same bucket, which a distance-based
    /// equality needs.
    /// </summary>
    public int GetHashCode(Vector2 v) => 0;
}
