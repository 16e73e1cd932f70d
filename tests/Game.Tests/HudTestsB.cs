/*
 * These xUnit tests drive the game's HUD the way a player would, with simulated key taps, mouse
 * moves, clicks and drags, and with server messages injected through Inbound. After each step they
 * check either the messages the client sends, read back through Sent and WaitSent by type, or the
 * text on screen. Each test sets up its state first, for example silver, level, bag contents or a
 * window's data, and then acts. Server snapshots are held for the whole class, so a test's typed
 * state is not overwritten. The small helpers near the top find cells, rows and labels inside one
 * window, so that text shown elsewhere on the HUD is not clicked by mistake.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;

/// <summary>The HUD's second half in the world: inventory, stats, skills, social windows, NPC windows, settings, feedback, wiki and world labels.</summary>
public class HudTestsB : WorldTest
{
    // The server's snapshots stop: the ones typed here hold the player's state (level, silver ...).
    public HudTestsB() => HoldTicks();

    // ---- helpers: server state typed on its console, windows, presses ----

    void Inv(params JObject[] items) =>
        Inbound(new JObject { ["t"] = "inv", ["inv"] = new JArray(items.Concat(Enumerable.Repeat<JObject>(null, 35 - items.Length)).Select(i => (JToken)i ?? JValue.CreateNull())), ["eq"] = new JObject(), ["akce"] = 500 });

    /// <summary>
    /// Builds one item record with an id and a stack count, which defaults to one. For example,
    /// It("wolf_pelt", 4) gives {"id":"wolf_pelt","n":4}. Inv places these records first in a
    /// 35-slot bag and pads the rest with nulls, so one item leaves 34 empty slots.
    /// </summary>
    static JObject It(string id, int n = 1) => new JObject { ["id"] = id, ["n"] = n };

    /// <summary>
    /// Opens the window of an NPC of the given type and returns once that window exists.
    /// </summary>
    void Npc(string type)
    {
        // The test fails here at once if GoToNpc returns false, rather than waiting out the
        // timeout below.
        Assert.True(G.GoToNpc(type));
        // Polls, with 20f passed to Until, until a window keyed "npc" exists.
        Until(() => Win("npc") != null, 20f);
        // Two extra frames before returning, so callers start querying an already built window.
        EngineHost.Frames(2);
    }

    /// <summary>UiKit.ClickText within one element (the same text may show elsewhere).</summary>
    static void Click(VisualElement root, string text)
    {
        // Accepts either the exact text or its Turkish upper-case form from UiKit.ToUpperTurkish,
        // because some buttons are drawn in capitals. Where several labels match, the last one in
        // query order is taken.
        var l = root.Query<Label>().Where(x => x.text == text || x.text == UiKit.ToUpperTurkish(text)).Last();
        Assert.True(l != null, "no label " + text);
        // The click event goes straight to the label, with no pointer position involved.
        Send<ClickEvent>(l);
    }

    /// <summary>The row (parent element) of the label starting with text.</summary>
    static VisualElement RowOf(VisualElement root, string text) => root.Query<Label>().Where(x => x.text.StartsWith(text)).First().parent;

    /// <summary>
    /// Clicks the dock button stored under key in the "dockBtns" dictionary. A key that is not in
    /// the dictionary throws KeyNotFoundException.
    /// </summary>
    void Dock(string key) => Send<ClickEvent>(F<Dictionary<string, VisualElement>>("dockBtns")[key]);

    /// <summary>
    /// Drags with the left mouse button from the centre of a to the centre of b.
    /// </summary>
    static void Drag(VisualElement a, VisualElement b)
    {
        // A second argument of -1 only moves the pointer, as in the hover checks further down. The
        // press and release are therefore done by hand.
        MouseAt(a, -1);
        // Frames run between the press and the move, so the UI sees the button held before the
        // pointer crosses to b.
        Mouse.current.Press(0); EngineHost.Frames(2);
        MouseAt(b, -1);
        Mouse.current.Release(0); EngineHost.Frames(2);
    }

    /// <summary>A pointer press and release sent to the element itself, not aimed at a screen point.</summary>
    static void Press(VisualElement e, int button = 0) { Send<PointerDownEvent>(e, button); Send<PointerUpEvent>(e, button); }

    /// <summary>The item cell (under root) showing item id.</summary>
    static VisualElement Cell(VisualElement root, string id) =>
        root.Query<VisualElement>().Where(e => e.userData is JObject o && (string)o["id"] == id).First();

    /// <summary>
    /// Waits until the text appears anywhere on screen.
    /// </summary>
    static void Shows(string text) => Until(() => OnScreen(text));
    /// <summary>
    /// Returns the label texts under root in query order, which is what the tab and search checks
    /// compare against.
    /// </summary>
    static List<string> Texts(VisualElement root) => root.Query<Label>().ToList().Select(l => l.text).ToList();

    // ---- NPC windows ----

    [Fact]
    public void MerchantBuysByQuantityAndSells()
    {
        // Starts with 1000 silver and level 1 and opens the merchant, with four wolf pelts in bag
        // slot 0 for the sell step.
        Me(new JObject { ["akce"] = 1000, ["level"] = 1 });
        Inv(It("wolf_pelt", 4));
        Npc("merchant");
        var npc = Win("npc");

        // a click at an item's cell asks how many; a zero quantity reads as one; + steps up; Enter confirms
        MouseAt(Cell(npc, "hp_pot_1"));
        // Typing into the quantity dialog that the cell click opened.
        Type("0");
        Tap(Key.Enter);
        // The zero typed above still buys exactly one.
        Assert.Equal(1, (int)WaitSent("buy")["n"]);
        MouseAt(Cell(npc, "mp_pot_1"));
        // The second dialog starts at 1, and two clicks on "+" raise it to 3, which is the n
        // checked below.
        var q = F<VisualElement>("qtyEl");
        Click(q, "+"); Click(q, "+");
        Click(q, "Satın Al");
        // Waits for the second "buy" message, since the first one is the single potion bought
        // above.
        var b = WaitSent("buy", 2);
        Assert.Equal(("mp_pot_1", 3), ((string)b["id"], (int)b["n"]));

        // the sell tab offers the stack whole
        Click(npc, "Sat");
        MouseAt(Cell(npc, "wolf_pelt"));
        Click(F<VisualElement>("qtyEl"), "Sat");
        var s = WaitSent("sell");
        // Sells from bag index 0 with n equal to the whole stack of 4, without any "+" clicks.
        Assert.Equal((0, 4), ((int)s["i"], (int)s["n"]));
    }

    /// <summary>
    /// The bank asks the server for its contents on opening. The reply holds 300 silver and two
    /// slots, one of them filled, which is why "1 / 2" is shown.
    /// </summary>
    [Fact]
    public void BankMovesSilverAndItems()
    {
        Me(new JObject { ["akce"] = 5000 });
        Inv(It("wolf_pelt", 4));
        Npc("bank");
        // Waiting for the request before injecting the reply means the reply arrives after the
        // window has asked for it.
        WaitSent("bank");
        Inbound(new JObject { ["t"] = "bank", ["akce"] = 300, ["items"] = new JArray(It("hp_pot_1", 5), JValue.CreateNull()) });
        var npc = Win("npc");
        Shows("Depo <b>1 / 2</b>");

        // an empty or zero amount sends nothing; digits are read through the dots
        Click(npc, "Yatır");
        // The amount field is the one with the "n-af" class, and deposit and withdraw both read
        // it.
        var f = npc.Query<TextField>().Where(t => t.ClassListContains("n-af")).First();
        // A zero amount makes a deposit click send nothing.
        f.Focus(); Type("0"); Click(npc, "Yatır");
        // The field is cleared before typing, so "1.500" is not appended to the "0". Its dots are
        // read as digit grouping, which gives 1500.
        f.value = ""; Type("1.500"); Click(npc, "Yatır");
        Click(npc, "Çek");
        // The first "bakce" message already carries 1500, which proves the empty and zero clicks
        // sent nothing. A deposit sends a positive n.
        Assert.Equal(1500, (int)WaitSent("bakce")["n"]);
        // The withdraw click reuses the same field value and sends it negated, so -1500.
        Assert.Equal(-1500, (int)WaitSent("bakce", 2)["n"]);

        // a bank stack asks how many to take; a bag stack how many to put
        Press(Cell(npc, "hp_pot_1"), 1);
        // A right press (button 1) on the bank's stack opens the quantity dialog, and "Al" takes
        // the whole stack by default.
        Click(F<VisualElement>("qtyEl"), "Al");
        // j is the bank slot index and n the count. Here it is slot 0 with all 5 potions.
        Assert.Equal((0, 5), ((int)WaitSent("bget")["j"], (int)WaitSent("bget")["n"]));
        // A plain press on a bag slot while the bank is open opens the dialog for putting the
        // stack into the bank.
        Press(F<List<VisualElement>>("invSlots")[0]);
        Click(F<VisualElement>("qtyEl"), "Bankaya Koy");
        // i is the bag index. Bag slot 0 with its stack of 4 goes into the bank whole.
        Assert.Equal((0, 4), ((int)WaitSent("bput")["i"], (int)WaitSent("bput")["n"]));
    }

    /// <summary>
    /// Sets up the smith with a bag weapon carrying dur 1500 and a low scroll. The test upgrades
    /// the weapon, shows the result, then repairs it at the listed price.
    /// </summary>
    [Fact]
    public void SmithUpgradesAndRepairs()
    {
        Me(new JObject { ["akce"] = 1000 });
        Inv(new JObject { ["id"] = "warrior_weapon_1", ["dur"] = 1500 }, It("scroll_low"));
        Npc("smith");
        var npc = Win("npc");
        // Pressing the item selects it for the smith, and that brings up the success chance text.
        Press(Cell(npc, "warrior_weapon_1"));
        Assert.Contains("Başarı şansı", Host.Screen());
        // Clicking this label skips the animation before the upgrade click.
        Click(npc, "Animasyonu atla");
        Click(npc, "Yükselt");
        // Items are addressed as "inv:" plus the bag index. The weapon sits in slot 0.
        Assert.Equal("inv:0", (string)WaitSent("up")["loc"]);
        // Until the server's "upres" reply arrives, the window shows that the smith is working.
        Assert.Contains("Demirci çalışıyor...", Host.Screen());
        // An "upres" reply with ok true and plus 1 turns into the "+1" success banner.
        Inbound(new JObject { ["t"] = "upres", ["ok"] = true, ["plus"] = 1 });
        Shows("+1 BAŞARILI!");

        // worn gear is listed for repair with its price
        Assert.Contains("Tamir 6 Gümüş", Host.Screen());
        // The repair request uses the same "inv:0" address as the upgrade did.
        Click(Win("npc"), "Tamir");
        Assert.Equal("inv:0", (string)WaitSent("repair")["loc"]);
    }

    /// <summary>
    /// A weapon already at plus 4 is being raised to +5. This step shows a confirmation dialog
    /// first, and no "up" message leaves until "Kabul" is clicked.
    /// </summary>
    [Fact]
    public void SmithAsksBeforeAnUpgradeThatCanBurnTheItem()
    {
        Me(new JObject { ["akce"] = 2000 });
        Inv(new JObject { ["id"] = "warrior_weapon_1", ["plus"] = 4 }, It("scroll_mid"));
        Npc("smith");
        Press(Cell(Win("npc"), "warrior_weapon_1"));
        Click(Win("npc"), "Yükselt");
        Shows("+5 için ateşe verilsin mi?");
        // No "up" message has been sent while the question is still open.
        Assert.Empty(Sent("up"));
        Click("Kabul");
        Assert.Equal("inv:0", (string)WaitSent("up")["loc"]);
    }

    /// <summary>
    /// Appends three recipes to the shared RECIPES data. One has no flag, one is flagged acc and
    /// one is flagged tool, and each output shows only under its own tab.
    /// </summary>
    [Fact]
    public void CrafterMakesWhatTheMaterialsAllow()
    {
        Me(new JObject { ["akce"] = 1000 });
        Inv(It("wood_oak", 3));
        // This edits KData.Shared["RECIPES"] in place, so the added recipes stay in that array
        // after this test.
        var recipes = (JArray)KData.Shared["RECIPES"];
        recipes.Add(new JObject { ["id"] = "r_pelt", ["out"] = "wolf_pelt" });
        recipes.Add(new JObject { ["id"] = "r_ring", ["out"] = "scroll_low", ["acc"] = true });
        recipes.Add(new JObject { ["id"] = "r_tool", ["out"] = "mp_pot_1", ["tool"] = true });
        Npc("crafter");
        var npc = Win("npc");
        var outs = new[] { "Kurt Postu", "Düşük Yükseltme Parşömeni", "Küçük Mana İksiri" };
        // Each pair is a tab label and the one output name expected under that tab.
        foreach (var (tab, made) in new[] { ("Arıtma", outs[0]), ("Takı", outs[1]), ("Alet", outs[2]) })
        {
            Click(Win("npc"), tab);                           // refining, jewellery and tools each under their own tab
            var texts = string.Join("\n", Texts(Win("npc")));
            // Filtering the three names down to those shown, and comparing with a single-element
            // array, proves that the other two outputs are absent from that tab.
            Assert.Equal(new[] { made }, outs.Where(texts.Contains));
        }
        // The weapon tab lists a sword recipe that needs 5 oak logs. The bag holds 3, so the row
        // reads "3/5".
        Click(npc, "Silah");
        Assert.Contains("Kısa Kılıç", Host.Screen());
        Assert.Contains("3/5", Host.Screen());
        Click(npc, "Üret");                                   // 3 of 5 logs: the button is off
        // Replacing the bag with a stack of 5 logs updates the count to "5/5" and enables the
        // button.
        Inv(It("wood_oak", 5));
        Shows("5/5");
        Click(Win("npc"), "Üret");
        // The craft request carries the recipe id and the player's class, "warrior".
        Assert.Equal(("r_sword_1", "warrior"), ((string)WaitSent("craft")["id"], (string)WaitSent("craft")["cls"]));
        // Only one craft message exists, so the click made while short of materials sent nothing.
        Assert.Single(Sent("craft"));
        // A "craftres" reply with ok true produces the "Üretildi" line naming the item.
        Inbound(new JObject { ["t"] = "craftres", ["ok"] = true, ["name"] = "Kısa Kılıç" });
        Shows("Üretildi: Kısa Kılıç");
    }

    /// <summary>
    /// The first elder quest needs only talk. Accepting it sends "qaccept" and then "qdone" for q1
    /// straight away.
    /// </summary>
    [Fact]
    public void ElderGivesAndTakesQuests()
    {
        Npc("elder");
        Assert.Contains("YAŞLIYLA TANIŞ", Host.Screen());
        Click(Win("npc"), "Söz veriyorum");                   // a talk quest is taken and handed in at once
        Assert.Equal("q1", (string)WaitSent("qaccept")["id"]);
        Assert.Equal("q1", (string)WaitSent("qdone")["id"]);

        // Marks q1 as done and q2 as active with a progress of 1. The window shows this as "1 /
        // 3".
        Inbound(new JObject { ["t"] = "quests", ["done"] = new JArray("q1"), ["active"] = new JObject { ["id"] = "q2", ["n"] = 1 } });
        // The window only redraws on a later player-state message, so an empty one is sent after
        // each quest update.
        Me(new JObject());                                    // the next snapshot redraws the window
        Shows("Görev devam ediyor");
        Assert.Contains("1 / 3", Host.Screen());
        // Progress reaches 3 of 3, so the window offers the reward button instead of the
        // in-progress line.
        Inbound(new JObject { ["t"] = "quests", ["done"] = new JArray("q1"), ["active"] = new JObject { ["id"] = "q2", ["n"] = 3 } });
        Me(new JObject());
        Shows("Ödülü Al");
        Click(Win("npc"), "Ödülü Al");
        // This is the second "qdone", after the one for q1, and it is for q2.
        Assert.Equal("q2", (string)WaitSent("qdone", 2)["id"]);
    }

    /// <summary>
    /// Runs the marketplace flow: buying someone else's listing, collecting earnings, cancelling
    /// the player's own listing and listing a bag item.
    /// </summary>
    [Fact]
    public void MarketListsBuysCollectsAndCancels()
    {
        Me(new JObject { ["akce"] = 1000 });
        Inv(It("wolf_pelt", 2));
        Npc("market");
        WaitSent("mlist");
        // Builds one market listing. Its item name is read from KData for the given item id.
        JObject Offer(int id, int seller, string item, int price) =>
            new JObject { ["id"] = id, ["seller"] = seller, ["seller_name"] = "Ali", ["price"] = price, ["item"] = new JObject { ["id"] = item, ["n"] = 1, ["name"] = KData.Str(KData.Item(item)["name"]) } };
        // The message sets "me" to 1, and listing 9 has seller 1, so it is the player's own
        // listing. That is the one the "Geri Al" click cancels later.
        var list = new JObject { ["t"] = "market", ["me"] = 1, ["earnings"] = 120,
            ["list"] = new JArray(Offer(7, 9, "hp_pot_1", 50), Offer(8, 9, "warrior_weapon_1", 5000), Offer(9, 1, "mp_pot_1", 30)) };
        Inbound(list);
        // The header reads 2 / 2 even though three listings were sent.
        Shows("İlan ara (2 / 2)");

        // the sword is dearer than the purse: only the potion can be bought
        Click(Cell(Win("npc"), "warrior_weapon_1").parent, "Satın Al");
        Click(Cell(Win("npc"), "hp_pot_1").parent, "Satın Al");
        Assert.Equal(7, (int)WaitSent("mbuy")["id"]);
        // The same message is sent again, now with ok and paid 55, and the window shows the
        // deduction from paid.
        list["ok"] = true; list["paid"] = 55;
        Inbound(list);
        Shows("55 Gümüş düştü");
        // A single "mbuy" message confirms that the sword click sent nothing.
        Assert.Single(Sent("mbuy"));

        // "Topla" sends a "mcollect" request. The message above listed earnings of 120.
        Click(Win("npc"), "Topla");
        WaitSent("mcollect");
        Click(Win("npc"), "Geri Al");
        // The cancel button exists only on the player's own listing, id 9.
        Assert.Equal(9, (int)WaitSent("mcancel")["id"]);

        // a bag item picked, priced and listed
        Press(F<List<VisualElement>>("invSlots")[0]);
        // The price field is found by its "mk-pf" class after a bag slot has been picked.
        var f = Win("npc").Query<TextField>().Where(t => t.ClassListContains("mk-pf")).First();
        f.Focus(); Type("75");
        Click(Win("npc"), "Koy");
        var m = WaitSent("msell");
        // pos is the bag index as a number, but the price is sent as the typed string "75".
        Assert.Equal((0, "75"), ((int)m["pos"], (string)m["price"]));
    }

    /// <summary>
    /// At level 1 the teleport is locked behind "Seviye 3+". Reopening at level 3 shows the priced
    /// button, sends one "tp" message and closes the window.
    /// </summary>
    [Fact]
    public void TeleportWaitsForTheLevel()
    {
        Me(new JObject { ["akce"] = 1000, ["level"] = 1 });
        H.OpenTeleport(G.ents["gate0"].gateId);
        EngineHost.Frames(20);
        Assert.Contains("Seviye 3+", Host.Screen());
        // While locked, the button's label carries an asterisk, and clicking it sends nothing, as
        // the single "tp" check below confirms.
        Click("Işınlan*");                                    // locked below level 3
        Me(new JObject { ["level"] = 3 });
        // The window is opened again so it is rebuilt with level 3.
        H.OpenTeleport(G.ents["gate0"].gateId);
        EngineHost.Frames(20);
        Click("Işınlan · 80");
        // Gate "gate0" leads to "vadi".
        Assert.Equal("vadi", (string)WaitSent("tp")["to"]);
        Assert.Single(Sent("tp"));
        // The teleport window closes once the request is sent.
        Assert.Null(Win("tp"));
    }

    [Fact]
    public void ChestTakesOneEntryAndAnEmptyOneCloses()
    {
        // Places box b1 two units along x from the player.
        Snap(boxes: Rows(new JArray("b1", 1, G.self.x + 2, G.self.z, 1, 0)));
        Inbound(new JObject { ["t"] = "box", ["id"] = "b1", ["gold"] = true,
            ["entries"] = new JArray(new JObject { ["akce"] = 40 }, new JObject { ["item"] = It("hp_pot_1", 2) }) });
        // The gold flag in the box message gives the golden-chest title.
        Assert.Contains("ALTIN SANDIK", Host.Screen());
        // Presses the row that holds the potion entry, not the cell itself.
        Press(Cell(Win("box"), "hp_pot_1").parent);
        var t = WaitSent("take");
        // i is the entry index. The silver entry is at 0 and the potion at 1.
        Assert.Equal(("b1", 1), ((string)t["id"], (int)t["i"]));
        // A box message with no entries closes the window and clears H.boxId.
        Inbound(new JObject { ["t"] = "box", ["id"] = "b1", ["entries"] = new JArray() });
        Assert.Null(Win("box"));
        Assert.Null(H.boxId);
    }

    // ---- inventory, stats, skills ----

    [Fact]
    public void InventoryUsesSortsDragsAndShowsTheItemCard()
    {
        // Seven bag slots, with a potion stack at 0, a weapon at 1 and pelts at 2. The armor is
        // already worn.
        Inbound(new JObject { ["t"] = "inv", ["akce"] = 500, ["eq"] = new JObject { ["armor"] = It("warrior_armor_1") },
            ["inv"] = new JArray(It("hp_pot_1", 3), It("warrior_weapon_1"), It("wolf_pelt", 2), JValue.CreateNull(), JValue.CreateNull(), JValue.CreateNull(), JValue.CreateNull()) });
        Tap(Key.I);
        Assert.NotNull(Win("inv"));
        Assert.Contains("500 Gümüş", Host.Screen());
        var slots = F<List<VisualElement>>("invSlots");
        var eq = F<Dictionary<string, VisualElement>>("eqSlots");

        // A right click on a consumable sends "use" with its bag index.
        MouseAt(slots[0], 1);                                 // right click: drink
        Assert.Equal(0, (int)WaitSent("use")["i"]);
        // A right click on a doll slot sends "unequip" with the slot name.
        MouseAt(eq["armor"], 1);                              // right click on worn gear: take off
        Assert.Equal("armor", (string)WaitSent("unequip")["slot"]);
        // The sort button only sends the request and does not reorder the bag locally.
        Click("⇅ Sırala");
        WaitSent("invsort");
        // Dragging onto another bag slot sends "swap" with both indexes, a=2 and b=5.
        Drag(slots[2], slots[5]);                             // onto another bag slot: swap
        Assert.Equal((2, 5), ((int)WaitSent("swap")["a"], (int)WaitSent("swap")["b"]));
        // Dropping the weapon on the doll's weapon slot sends a second "use" with i 1 instead of a
        // swap, as the single swap check shows.
        Drag(slots[1], eq["weapon"]);                         // onto the doll: wear
        Assert.Equal(1, (int)WaitSent("use", 2)["i"]);
        Assert.Single(Sent("swap"));

        // Hovering the weapon shows the item card, with its name, type and tier, attack bonus and
        // the right-click hint.
        MouseAt(slots[1], -1);                                // hover: the item card
        var tip = F<VisualElement>("itip");
        Assert.True(UIStandIn.IsShown(tip));
        var card = string.Join("|", tip.Query<Label>().ToList().Select(l => l.text));
        Assert.Contains("Kısa Kılıç|Silah · Kademe 1", card);
        Assert.Contains("Saldırı +12", card);
        Assert.Contains("Sağ tık: kuşan", card);
        // The card's left edge sits 8 px to the right of the hovered cell's right edge, within 2
        // px.
        Assert.Equal(slots[1].worldBound.xMax + 8f, tip.worldBound.xMin, 2f);   // beside the hovered cell
        MouseAt(slots[0], -1);                                // a potion names no class: every class uses it
        Assert.DoesNotContain("kullanamaz", string.Join("|", tip.Query<Label>().ToList().Select(l => l.text)));
        // Slot 6 is empty, so hovering it hides the card.
        MouseAt(slots[6], -1);
        Assert.False(UIStandIn.IsShown(tip));
    }

    // A stack of four wolf pelts in the first bag slot, Ctrl + clicked: the amount dialog to split it.
    void SplitDialog()
    {
        // Ctrl must be held down before the click and let go only after it, otherwise the click
        // does not open the split dialog.
        Inv(It("wolf_pelt", 4));
        Tap(Key.I);
        Keyboard.current.Press(Key.LeftCtrl);
        MouseAt(F<List<VisualElement>>("invSlots")[0]);
        Keyboard.current.Release(Key.LeftCtrl);
    }

    [Fact]
    public void CtrlClickSplitsAStack()
    {
        SplitDialog();
        // Asks for 3 of the 4 pelts, so the split request is for bag index 0 with n 3.
        Type("3"); Tap(Key.Enter);                            // the amount dialog
        var s = WaitSent("split");
        Assert.Equal((0, 3), ((int)s["i"], (int)s["n"]));
    }

    [Fact]
    public void APressBesideTheQuantityDialogClosesItAndSendsNothing()
    {
        SplitDialog();
        Assert.NotNull(F<VisualElement>("qtyEl"));
        // This point falls on the dim overlay outside the bag window.
        MouseAt(new Vector2(Screen.width * 0.8f, Screen.height / 3f));   // the dimmed overlay, beside the bag: not the world under it
        Assert.Null(F<VisualElement>("qtyEl"));
        // Closing the dialog with this press does not start a walk to that point either.
        Assert.Null(G.moveGoal);
        Assert.Empty(Sent("split"));
        Assert.Empty(Sent("move"));
    }

    [Fact]
    public void StatPointsAreSpentThenSaved()
    {
        // Level 3, with 6 free points and 2 already in strength on the server.
        Me(new JObject { ["level"] = 3, ["free"] = 6, ["alloc"] = new JObject { ["str"] = 2 } });
        Tap(Key.C);
        var w = Win("char");
        Shows("6 / 6 boş");
        // Spending goes by row. The +1 on strength and the +5 on intelligence use all 6 points, so
        // the display reads "0 / 6 boş".
        Click(RowOf(w, "Güç"), "+1");
        Click(RowOf(w, "Zekâ"), "+5");
        Shows("0 / 6 boş");
        // With nothing left to spend, the +1 here is ignored.
        Click(RowOf(w, "Dayanıklılık"), "+1");                // no points left: nothing happens
        // The minus takes back the pending strength point, not one of the 2 saved ones. That
        // leaves 5 pending, shown on the save button.
        Click(RowOf(w, "Güç"), "−");
        Click(w, "Kaydet (5)");
        var alloc = (JObject)WaitSent("stats")["alloc"];
        // The request carries only the pending points, {"int":5}, and not the saved strength.
        Assert.Equal(new JObject { ["int"] = 5 }, alloc);
        Shows("6 / 6 boş");                                   // pending points are cleared until the server says otherwise
    }

    [Fact]
    public void SkillsWindowAndClassChange()
    {
        // A "classpick" message opens the skills window. Level 2 is below the level 4 that one
        // skill needs.
        Me(new JObject { ["level"] = 2, ["akce"] = 1000 });
        Inbound(new JObject { ["t"] = "classpick" });
        var w = Win("skills");
        Assert.NotNull(w);
        Assert.Contains("Seviye 4'de açılır", Host.Screen());   // Kılıç Alevi opens at level 4
        // Removes the skill from the hotbar and adds it back, with the hotbar array checked for
        // "s0" after each click.
        Click(RowOf(w, "Üçlü Kesik").parent, "Çıkar");
        Assert.DoesNotContain("s0", F<string[]>("hbar"));
        Click(RowOf(Win("skills"), "Üçlü Kesik").parent, "Çubuğa ekle");
        Assert.Contains("s0", F<string[]>("hbar"));

        // the other path of the class, for silver by level: too dear at first
        Assert.Contains("Büyücü", Host.Screen());
        // 16,000 silver is more than the 1000 held, so the click opens no confirmation dialog.
        Click("16.000 Gümüş ile Değiştir");
        Assert.Null(F<VisualElement>("askDialog"));
        Me(new JObject { ["akce"] = 20000 });
        Click("16.000 Gümüş ile Değiştir");
        // With 20,000 silver the click asks for confirmation, and accepting sends the class "mage"
        // with payment "silver".
        Click("Kabul");
        var m = WaitSent("jobchange");
        Assert.Equal(("mage", "silver"), ((string)m["cls"], (string)m["pay"]));
    }

    // ---- social windows ----

    static JObject Member(string id, string name, string cls, int level) =>
        new JObject { ["id"] = id, ["name"] = name, ["cls"] = cls, ["level"] = level, ["hp"] = 50, ["maxHp"] = 100, ["mp"] = 10, ["maxMp"] = 50, ["zone"] = "orta" };

    [Fact]
    public void PartyWindowAndSearch()
    {
        // Opening the party window while not in a party requests the seek list.
        Tap(Key.P);
        WaitSent("seeklist");
        Assert.Contains("Bir partide değilsin", Host.Screen());
        var w = Win("party");
        w.Query<TextField>().First().Focus(); Type("Kurt avı");
        // The typed title is sent with on true and mode "recruit".
        Click(w, "Üye Ara");
        var sk = WaitSent("seek");
        Assert.Equal((true, "recruit", "Kurt avı"), ((bool)sk["on"], (string)sk["mode"], (string)sk["title"]));
        // The list holds one recruiting party and one player looking to join. The join button
        // belongs to the recruiting row.
        Inbound(new JObject { ["t"] = "seeklist", ["on"] = false, ["rows"] = new JArray(
            new JObject { ["id"] = "p7", ["mode"] = "recruit", ["title"] = "Ejder", ["name"] = "Veli", ["level"] = 5, ["cls"] = "warrior", ["party"] = 2 },
            new JObject { ["id"] = "p8", ["mode"] = "join", ["name"] = "Can", ["level"] = 2, ["cls"] = "mage" }) });
        Shows("Lider: Veli");
        Click(Win("party"), "Katıl");
        Assert.Equal("p7", (string)WaitSent("pjoinreq")["id"]);

        // as a leader: invite a seeker, kick a member, take a join request
        Inbound(new JObject { ["t"] = "party", ["leader"] = G.selfId, ["members"] = new JArray(Member(G.selfId, "Kahraman", "warrior", 1), Member("p9", "Ali", "mage", 3)) });
        // The kick button only appears once the party message makes the player its leader.
        Until(() => Texts(Win("party")).Contains("Çıkar"));
        // The invite goes to the player looking to join, p8.
        Click(Win("party"), "Davet Et");
        Assert.Equal("p8", (string)WaitSent("pinv")["id"]);
        // Kicking asks for confirmation first.
        Click(Win("party"), "Çıkar");
        Click("Kabul");
        Assert.Equal("p9", (string)WaitSent("pkick")["id"]);
        // An incoming join request shows a prompt, and accepting it sends "pjoinok" with the
        // requester's id.
        Inbound(new JObject { ["t"] = "pjoinreq", ["from"] = "p8", ["name"] = "Can", ["level"] = 2, ["cls"] = "mage" });
        Shows("partine katılmak istiyor");
        Click("Kabul");
        Assert.Equal("p8", (string)WaitSent("pjoinok")["id"]);
        // Once search is on, the button reads as a close button, and clicking it sends a second
        // "seek" with on false.
        Inbound(new JObject { ["t"] = "seek", ["on"] = true, ["mode"] = "recruit", ["title"] = "Ejder" });
        Click("Üye Aranıyor · Kapat");
        Assert.False((bool)WaitSent("seek", 2)["on"]);
    }

    [Fact]
    public void PartyFrameMenuOrderAndLeave()
    {
        // Two members with the player as leader, which brings up the party frame and its two rows.
        var party = new JObject { ["t"] = "party", ["leader"] = G.selfId, ["members"] = new JArray(Member(G.selfId, "Kahraman", "warrior", 1), Member("p9", "Ali", "mage", 3)) };
        Inbound(party);
        var frame = F<VisualElement>("partyFrame");
        Assert.NotNull(frame);
        Shows("Parti <color=#b9a582>2</color>");
        Assert.Equal(2, F<System.Collections.IList>("pmRows").Count);

        // Right-clicking a member opens the leader's menu. Handing over leadership asks for
        // confirmation before "plead" is sent.
        MouseAt(RowOf(frame, "Ali"), 1);                      // right click on a member: the leader's menu
        Click("Liderliği Devret");
        Click("Kabul");
        Assert.Equal("p9", (string)WaitSent("plead")["id"]);

        // the down arrow on the first row puts Ali first, and the order is kept
        MouseAt(frame.Query<VisualElement>().Where(e => e.tooltip == "Aşağı taşı").First());
        // The order is saved in PlayerPrefs under a key ending in the character's name, as a JSON
        // array of member ids with p9 now first.
        Assert.Equal("[\"p9\",\"" + G.selfId + "\"]", PlayerPrefs.GetString("kz_porder_Kahraman"));
        // The frame is read again before the query, so the check runs on the current frame.
        frame = F<VisualElement>("partyFrame");
        // Of the two member names, the first one in query order is the moved member.
        Assert.Equal("Ali", frame.Query<Label>().Where(l => l.text == "Ali" || l.text == "Kahraman").First().text);

        // The leave button is found by its tooltip and asks for confirmation before "pleave" is
        // sent.
        MouseAt(frame.Query<VisualElement>().Where(e => e.tooltip == "Partiden ayrıl").First());
        Click("Kabul");
        WaitSent("pleave");
        // Once the party shrinks to the player alone, the party frame is gone.
        party["members"] = new JArray(Member(G.selfId, "Kahraman", "warrior", 1));
        Inbound(party);
        Assert.Null(F<VisualElement>("partyFrame"));
    }

    [Fact]
    public void FriendsAddRemoveAndAnswer()
    {
        // O opens the friends window, which starts out empty.
        Tap(Key.O);
        Assert.Contains("Arkadaş listen boş.", Host.Screen());
        Inbound(new JObject { ["t"] = "friends", ["list"] = new JArray(
            new JObject { ["cid"] = 5, ["name"] = "Ayse", ["cls"] = "mage", ["level"] = 4, ["online"] = true, ["on"] = true, ["zone"] = "orta" },
            new JObject { ["cid"] = 6, ["name"] = "Veli", ["cls"] = "warrior", ["level"] = 2, ["online"] = false }) });
        // Only the entry with online true counts, so one of two friends is online.
        Shows("1 / 2 çevrimiçi");
        Assert.Contains("Çevrimdışı", Host.Screen());
        // This click has an empty name field. The single "freq" check below shows it sent nothing.
        Click(Win("friends"), "Ekle");                        // an empty name sends nothing
        Win("friends").Query<TextField>().First().Focus(); Type("Zeynep");
        Click(Win("friends"), "Ekle");
        Assert.Equal("Zeynep", (string)WaitSent("freq")["name"]);
        Assert.Single(Sent("freq"));
        // Removing a friend asks for confirmation and sends that friend's cid as char_id.
        Click(RowOf(Win("friends"), "Ayse").parent, "Sil");
        Click("Kabul");
        Assert.Equal(5, (int)WaitSent("friend_remove")["char_id"]);
        // An incoming friend request gets a prompt, and accepting echoes the sender's id as from.
        Inbound(new JObject { ["t"] = "freqin", ["from"] = "p4", ["name"] = "Deniz" });
        Shows("Deniz seni arkadaş olarak eklemek istiyor.");
        Click("Kabul");
        Assert.Equal("p4", (string)WaitSent("faccept")["from"]);
    }

    [Fact]
    public void GuildFoundManageAndInvite()
    {
        // Level 10, 20,000 silver and 100 pvp are set before the founding click.
        Me(new JObject { ["level"] = 10, ["akce"] = 20000, ["pvp"] = 100 });
        Tap(Key.G);
        Win("guild").Query<TextField>().First().Focus(); Type("Kurtlar");
        Click(Win("guild"), "Kur");
        Assert.Equal("Kurtlar", (string)WaitSent("gcreate")["name"]);

        // The player is rank 2 in a guild of two, and the other member is rank 0.
        Inbound(new JObject { ["t"] = "guild", ["g"] = new JObject { ["name"] = "Kurtlar", ["rank"] = 2, ["level"] = 1, ["points"] = 100, ["race"] = 0, ["me"] = 1,
            ["members"] = new JArray(new JObject { ["cid"] = 1, ["name"] = "Kahraman", ["rank"] = 2, ["online"] = true, ["zone"] = "orta" },
                                     new JObject { ["cid"] = 2, ["name"] = "Ali", ["rank"] = 0, ["online"] = false }) } });
        // The guild name is shown in upper case between guillemets.
        Shows("«KURTLAR»");
        var w = Win("guild");
        var df = w.Query<TextField>().First();
        // "otuz" is not a number, so the donation click empties the field and sends nothing.
        df.Focus(); Type("otuz");
        Click(w, "Bağışla");                                  // not a number: nothing given, the field empties
        Assert.Equal("", df.value);
        // The field keeps focus after emptying, so the digits go straight into it.
        Type("30");
        Click(w, "Bağışla");
        Assert.Equal(30, (int)WaitSent("gdonate")["n"]);
        Assert.Single(Sent("gdonate"));
        // The edit button opens the notice editor, and its save sends the typed text as "gnotice".
        Click(w, "Düzenle");
        Type("Pazar akşamı ejder");
        Click("Kaydet");
        Assert.Equal("Pazar akşamı ejder", (string)WaitSent("gnotice")["text"]);
        // "Subay" raises the rank-0 member to rank 1 and sends that member's cid as char_id.
        Click(RowOf(w, "Ali").parent, "Subay");
        var r = WaitSent("guild_rank");
        Assert.Equal((2, 1), ((int)r["char_id"], (int)r["rank"]));
        // Kicking a guild member asks first, then sends "guild_kick" with the cid.
        Click(RowOf(w, "Ali").parent, "At");
        Click("Kabul");
        Assert.Equal(2, (int)WaitSent("guild_kick")["char_id"]);

        // A guild level-up message shows the new level in a banner.
        Inbound(new JObject { ["t"] = "glvl", ["level"] = 2 });
        Shows("KLAN 2. SEVİYE!");
        // An invite prompt names the inviting guild, and accepting sends the sender's id.
        Inbound(new JObject { ["t"] = "ginvite", ["from"] = "p5", ["name"] = "Tuna", ["guild"] = "Ejderler" });
        Shows("«Ejderler» klanına davet ediyor");
        Click("Kabul");
        Assert.Equal("p5", (string)WaitSent("gaccept")["from"]);
    }

    [Fact]
    public void DisbandingTheGuildAsksFirst()
    {
        // Disbanding is confirmed by a dialog that names the guild, and "guild_disband" is sent
        // only after accepting.
        Tap(Key.G);
        Inbound(new JObject { ["t"] = "guild", ["g"] = new JObject { ["name"] = "Kurtlar", ["rank"] = 2, ["level"] = 1, ["me"] = 1,
            ["members"] = new JArray(new JObject { ["cid"] = 1, ["name"] = "Kahraman", ["rank"] = 2, ["online"] = true }) } });
        Click(Win("guild"), "Klanı Dağıt");
        Shows("«Kurtlar» klanı kalıcı olarak dağıtılsın mı?");
        Assert.Empty(Sent("guild_disband"));
        Click("Kabul");
        WaitSent("guild_disband");
    }

    [Fact]
    public void LeaderboardPlayersAndClans()
    {
        // Opening the leaderboard from the dock sends "lb". The server in these tests answers with
        // a list containing the player.
        Dock("lb");
        WaitSent("lb");
        Until(() => Texts(Win("lb")).Contains("Kahraman"));   // the server's own list: us
        Assert.Contains("NİCK", Host.Screen());
        Inbound(new JObject { ["t"] = "lb", ["rows"] = new JArray(new JObject { ["name"] = "Tuna", ["race"] = 1, ["cls"] = "mage", ["level"] = 9, ["wk"] = 1200, ["pvp"] = 5000, ["kills"] = 40 }),
            ["guilds"] = new JArray(new JObject { ["name"] = "Ejderler", ["race"] = 1, ["points"] = 900, ["n"] = 7, ["pvp"] = 9000, ["wk"] = 300 }) });
        // Numbers are grouped with dots, so 1200 is shown as "1.200".
        Shows("<b>1.200</b>");
        Click(Win("lb"), "Klanlar");
        Shows("Ejderler");
        // On the guild tab, the pvp total of 9000 shows as "9.000".
        Assert.Contains("<b>9.000</b>", Host.Screen());
        var row = RowOf(Win("lb"), "Ejderler").parent;
        // The third label of the guild's row holds its level, derived from its 900 points.
        Assert.Equal("2", row.Query<Label>().ToList()[2].text);   // 900 points: level 2
    }

    [Fact]
    public void MailReadClaimAndDelete()
    {
        // The mail count goes to the badge, and the fresh flag shows a new-mail toast.
        Inbound(new JObject { ["t"] = "mailn", ["n"] = 2, ["fresh"] = true });
        Shows("Yeni bir mektubun var");
        Assert.Equal("2", F<Label>("mailBadge").text);
        // The mail button requests the list, and the first reply is empty.
        Send<ClickEvent>(F<VisualElement>("mailB"));
        WaitSent("mails");
        Shows("Mektubun yok.");
        var list = new JArray(
            new JObject { ["id"] = 1, ["title"] = "Hoş geldin", ["sender"] = "Sistem", ["at"] = 1735678800000, ["body"] = "Yolun açık olsun.", ["items"] = new JArray(It("hp_pot_1", 3)), ["akce"] = 50 },
            new JObject { ["id"] = 2, ["title"] = "Duyuru", ["sender"] = "Sistem", ["at"] = 1700000000000, ["body"] = "Bakım var.", ["read"] = true });
        Inbound(new JObject { ["t"] = "mails", ["list"] = list });
        // Opening an unread mail sends "mailread" with its id.
        Click("Hoş geldin");
        Assert.Equal(1, (int)WaitSent("mailread")["id"]);
        Assert.Contains("Yolun açık olsun.", Host.Screen());
        // 1 Ocak 2025 00:00 in Türkiye: a float would round it to the minute before
        Assert.Contains("Sistem · " + DateTimeOffset.FromUnixTimeMilliseconds(1735678800000).LocalDateTime.ToString("d MMMM HH:mm", new System.Globalization.CultureInfo("tr-TR")), Host.Screen());
        // A mail whose gift is unclaimed cannot be deleted yet. The single "maildel" check below
        // confirms this click sent nothing.
        Click("Mektubu Sil");                                 // not before the gift is taken
        Click("Hediyeyi Al");
        Assert.Equal(1, (int)WaitSent("mailclaim")["id"]);
        // Setting claimed in the same list and sending it again switches the gift line to the
        // claimed mark.
        list[0]["claimed"] = true;
        Inbound(new JObject { ["t"] = "mails", ["list"] = list });
        Shows("✓ Hediye alındı");
        Click("Mektubu Sil");
        Assert.Equal(1, (int)WaitSent("maildel")["id"]);
        Assert.Single(Sent("maildel"));
        // The second mail is marked read, so opening it sends no "mailread".
        Click("Duyuru");                                      // already read: no second read
        Assert.Single(Sent("mailread"));
    }

    [Fact]
    public void TradeOffersLocksConfirmsAndEnds()
    {
        Inv(It("wolf_pelt", 2), It("hp_pot_1", 1));
        // An incoming trade request prompt sends "taccept" with the sender's id once accepted.
        Inbound(new JObject { ["t"] = "treq", ["from"] = "p9", ["name"] = "Ali" });
        Shows("Ali seninle ticaret yapmak istiyor.");
        Click("Kabul");
        Assert.Equal("p9", (string)WaitSent("taccept")["from"]);
        // Builds one side of a trade: items, slots, silver and the locked and ok flags.
        JObject Side(bool locked, bool ok = false) => new JObject { ["items"] = new JArray(), ["slots"] = new JArray(), ["akce"] = 0, ["locked"] = locked, ["ok"] = ok };
        var t = new JObject { ["t"] = "trade", ["with"] = "Ali", ["mine"] = Side(false), ["theirs"] = Side(false) };
        t["theirs"]["items"] = new JArray(It("mp_pot_1", 2)); t["theirs"]["akce"] = 30;
        Inbound(t);
        // The trade window opens the bag beside it.
        Assert.NotNull(Win("trade"));
        Assert.NotNull(Win("inv"));

        var slots = F<List<VisualElement>>("invSlots");
        MouseAt(slots[0]);                                    // a click offers the item
        // The second click on an item already offered adds nothing. The offer lists bag index 0
        // once.
        MouseAt(slots[0]);                                    // already offered: not again
        var o = WaitSent("toffer");
        Assert.Equal(new JArray(0), o["items"]);
        var f = Win("trade").Query<TextField>().Where(x => x.ClassListContains("tr-akce")).First();
        // The dots in "1.500" are read as grouping, and the value is only sent when focus leaves
        // the field.
        f.Focus(); Type("1.500");
        Tap(Key.Tab);                                         // leaving the field sends the silver
        Assert.Equal(1500, (int)WaitSent("toffer", 2)["akce"]);
        // Exactly two offers: one from the item click and one from the silver.
        Assert.Equal(2, Sent("toffer").Count);
        // Confirming does nothing until both sides are locked, which the single "tconfirm" check
        // confirms.
        Click("Onayla");                                      // not before both sides lock
        Click("Kilitle");
        WaitSent("tlock");
        // Both sides are now marked locked, which enables the confirm button.
        t["mine"] = Side(true); t["theirs"]["locked"] = true;
        Inbound(t);
        Click("Onayla");
        WaitSent("tconfirm");
        Assert.Single(Sent("tconfirm"));
        // A trade message with done closes the trade window.
        Inbound(new JObject { ["t"] = "trade", ["done"] = true });
        Assert.Null(Win("trade"));
    }

    [Fact]
    public void GoldShopCartBuysAndClears()
    {
        // 25 gold, less than the cart built below will cost.
        Me(new JObject { ["gold"] = 25 });
        Dock("mall");
        var w = Win("mall");
        Click(RowOf(w, "Küçük Can İksiri"), "Sepete Ekle");
        // After the first add, the row's button reads "Sepette (1) +", and clicking it raises the
        // potion to 2.
        Click(RowOf(Win("mall"), "Küçük Can İksiri"), "Sepette (1) +");
        Click(RowOf(Win("mall"), "Düşük Yükseltme Parşömeni"), "Sepete Ekle");
        Shows("Altının yetmiyor");                            // 2 x 5 + 20 = 30 gold, 25 held
        // With too little gold, the buy button opens no confirmation dialog.
        Click("Satın Al");
        Assert.Null(F<VisualElement>("askDialog"));
        // The last remove mark in the window belongs to the scroll, so clicking it leaves only the
        // potions.
        Send<ClickEvent>(Win("mall").Query<Label>().Where(l => l.text == "✕").Last());  // the scroll leaves the cart
        Click("Satın Al");
        Click("Kabul");
        // The cart goes out as list entries with index i and quantity q. Here that is potion index
        // 0 with quantity 2.
        Assert.Equal(new JArray(new JObject { ["i"] = 0, ["q"] = 2 }), WaitSent("mallcart")["items"]);
        // "mallok" empties the cart.
        Inbound(new JObject { ["t"] = "mallok" });
        Shows("Sepetin boş.");
    }

    // ---- settings, feedback, wiki, world labels ----

    [Fact]
    public void SettingsFpsMeterAndKeyRebinding()
    {
        // Escape opens settings only when no window is open and nothing is targeted.
        Tap(Key.Escape);                                      // nothing open, nothing targeted: the settings
        var w = Win("set");
        Assert.NotNull(w);
        // Changes the FPS option by clicking its current value in the row and then picking from
        // the "selPop" popup.
        void Fps(string from, string to) { Click(RowOf(w, "FPS göstergesi").parent, from); Click(F<VisualElement>("selPop"), to); }
        Fps("Kapalı", "Açık");
        // The meter is considered on once its label contains " FPS ".
        Until(() => F<Label>("fpsT")?.text.Contains(" FPS ") == true);
        Assert.True(UIStandIn.IsShown(F<VisualElement>("fpsEl")));
        Fps("Açık", "Kapalı");
        EngineHost.Frames(2);
        Assert.False(UIStandIn.IsShown(F<VisualElement>("fpsEl")));

        // Key rebinding is reached through the interface tab.
        Click(w, "Arayüz");
        Click(Win("set"), "Kısayol Tuşlarını Düzenle");
        var keys = Win("keys");
        // The bag row shows its key as "İ", the Turkish capital of i.
        Click(RowOf(keys, "Çanta").parent, "İ");              // shown upper-case the Turkish way
        Shows("Bir tuşa bas...");
        // Enter is refused with a message, and the binding stays "i".
        Tap(Key.Enter);                                       // Enter stays the chat's
        Shows("Bu tuş atanamaz.");
        Assert.Equal("i", SytatoGame.Binding("inv"));
        Click(RowOf(Win("keys"), "Çanta").parent, "İ");
        // The row waits for a key again, and B is accepted and shown on the row in capitals.
        Tap(Key.B);
        Assert.Equal("b", SytatoGame.Binding("inv"));
        Assert.Contains("B", RowOf(Win("keys"), "Çanta").parent.Query<Label>().ToList().Select(l => l.text));

        H.CloseWindows();
        Tap(Key.I);
        Assert.Null(Win("inv"));
        Tap(Key.B);
        Assert.NotNull(Win("inv"));
    }

    [Fact]
    public void FeedbackWithAScreenshotOrAFile()
    {
        Dock("fb");
        Click(Win("fb"), "Oyun Görüntüsü Ekle");
        // The screenshot is scaled to 1600 wide. 1080 × 1600 / 1920 gives the 900 height expected
        // below.
        Assert.Equal((1920, 1080), (Screen.width, Screen.height));
        Shows("Oyun görüntüsü · 1600×900");                  // the screen without the HUD, scaled to 1600 wide
        // The subject is picked from a popup, and "Öneri" is sent as the category "oneri".
        Click(Win("fb"), "Hata");                             // the subject, from the data's list
        Click(F<VisualElement>("selPop"), "Öneri");
        var text = Win("fb").Q<TextField>("fb-text");
        text.Focus(); Type("kısa");
        Click(Win("fb"), "Gönder");
        // "kısa" has four letters, under the five needed, so the form shows a hint and sends
        // nothing.
        Shows("Biraz daha ayrıntı yaz");                      // under 5 letters: not sent
        // The text field keeps focus, so this continues the same text.
        Type(" değil, haritada kayboldum");
        Click(Win("fb"), "Gönder");
        var fb = WaitSent("fb");
        Assert.Equal(("oneri", "kısa değil, haritada kayboldum"), ((string)fb["cat"], (string)fb["text"]));
        // The screenshot goes up before the message, and the message carries only a non-empty img
        // value.
        Assert.False(string.IsNullOrEmpty((string)fb["img"]));   // uploaded first, sent by its id
        Shows("Gönderildi, teşekkürler!");                     // the server's fbok
        Assert.Null(Win("fb"));

        // a picture from the desktop's file dialog
        string dir = Path.Combine(UserDir, "bin"), png = Path.Combine(UserDir, "kedi.png"), path = Environment.GetEnvironmentVariable("PATH");
        // Sets up a fake file picker in a bin folder under UserDir.
        Directory.CreateDirectory(dir);
        // A 40×30 PNG, which the file line checks by size and name.
        File.WriteAllBytes(png, new Texture2D(40, 30).EncodeToPNG());
        // A shell script named zenity that only prints the PNG's path, standing in for the desktop
        // dialog's answer.
        File.WriteAllText(Path.Combine(dir, "zenity"), "#!/bin/sh\necho " + png + "\n");
        // The script must be executable to run. Read and execute for the owner are enough.
        File.SetUnixFileMode(Path.Combine(dir, "zenity"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        // Prepending puts this zenity ahead of any other on PATH.
        Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
        // finally restores PATH even if the clicks throw, so later tests get the real PATH.
        try
        {
            Dock("fb");
            Click(Win("fb"), "Dosyadan Seç");
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        // The chosen file shows with its name, pixel size and size rounded up to 1 KB.
        Shows("kedi.png · 40×30 · 1 KB");
    }

    [Fact]
    public void WikiPagesLinksAndSearch()
    {
        // The wiki opens with its category list and the first page.
        Dock("wiki");
        var w = Win("wiki");
        Assert.Contains("Canavarlar", Texts(w));             // the list by category; the first page open
        Assert.Contains("Hoş", Texts(w));
        // Links are labels whose rich text contains the ">ejder<" markup, and pressing one opens
        // that page.
        Press(w.Query<Label>().Where(l => l.text.Contains(">ejder<")).First());   // a link inside the page
        Until(() => Texts(w).Contains("Vadinin"));

        var q = w.Query<TextField>().First();
        // The search filters both the list and the shown page. A word found on one page leaves
        // only that page.
        q.Focus(); Type("fiyat");                             // only one page has the word: listed and shown
        Until(() => Texts(w).Contains("Tüccar") && !Texts(w).Contains("Başlangıç"));
        // The field is cleared before typing, so the search is for "yokyok" alone, which finds
        // nothing.
        q.value = ""; Type("yokyok");
        Until(() => Texts(w).Contains("Sonuç yok."));
    }

    [Fact]
    public void NameTagsDamageNumbersToastsAndSigns()
    {
        // another player with a clan and a party search, and ourselves
        var other = new JArray("p99", G.self.x + 3, G.self.z + 3, 0, 60, 100, 0, 0,
            new JArray("Yabanci", "mage", 1, 5, "", "", "", 0, 0, 0, "m", 1, 1, "Kurtlar", 0, "", 4, 0, ""));
        // The snapshot adds player p99 three units from the player along both x and z. Five frames
        // let its tag appear.
        Snap(Rows(other));
        EngineHost.Frames(5);
        var tags = F<VisualElement>("tagLayer");
        // Returns the first tag label that is shown and contains the text, or null.
        string Tag(string has) => tags.Query<Label>().Where(l => l.text.Contains(has) && UIStandIn.IsShown(l)).ToList().Select(l => l.text).FirstOrDefault();
        Assert.Contains("«Kurtlar»", Tag("Yabanci"));
        Assert.Contains("Parti Arıyor", Tag("Yabanci"));
        Assert.Contains("Lv5", Tag("Yabanci"));
        Assert.NotNull(Tag("Kahraman"));
        Assert.NotNull(Tag("Yaşlı Oğuzhan"));

        // damage: white on others, gold and big when critical, red on us; gone after a second
        Inbound(new JObject { ["t"] = "fx", ["k"] = "dmg", ["id"] = "p99", ["v"] = 37 });
        // The crit flag makes this number gold and larger.
        Inbound(new JObject { ["t"] = "fx", ["k"] = "dmg", ["id"] = "p99", ["v"] = 90, ["crit"] = true });
        Inbound(new JObject { ["t"] = "fx", ["k"] = "dmg", ["id"] = G.selfId, ["v"] = 12 });
        // Damage numbers live in the tag layer as labels with the "h-num" class, in arrival order.
        var nums = tags.Query<Label>().Where(l => l.ClassListContains("h-num")).ToList();
        Assert.Equal(new[] { "37", "90", "12" }, nums.Select(l => l.text));
        // The normal size is 22 and the critical size is 30.
        Assert.Equal((22f, 30f), (nums[0].style.fontSize.value.value, nums[1].style.fontSize.value.value));
        // Damage on the player is drawn in this red.
        Assert.Equal(KData.Hex("#ff5a4a"), nums[2].style.color.value);
        // 72 frames, which the comment calls 1.2 s, is enough for every damage number to be
        // removed.
        EngineHost.Frames(72);                               // 1.2 s
        Assert.Empty(tags.Query<Label>().Where(l => l.ClassListContains("h-num")).ToList());

        // announcements toast; no more than four stay
        for (int i = 1; i <= 5; i++) Inbound(new JObject { ["t"] = "ann", ["m"] = "Duyuru " + i });
        // Five announcements leave four toasts. The oldest one is dropped.
        Assert.Equal(new[] { "Duyuru 2", "Duyuru 3", "Duyuru 4", "Duyuru 5" }, Texts(F<VisualElement>("toastBox")));

        // a sign in the world, clicked, reads its lines
        var sign = G.ents["sign0"];
        // Sets yaw from the offset between sign and player. Thirty frames pass before the click
        // two units above the sign.
        G.yaw = Mathf.Atan2(G.self.x - sign.x, G.self.z - sign.z);
        EngineHost.Frames(30);
        ClickAt(sign.transform.position + Vector3.up * 2);
        Assert.NotNull(Win("sign"));
        Assert.Contains("Kuzeydoğu: Kurt Yatağı", Host.Screen());
        // The sign window closes from its own button.
        Click("Kapat");
        Assert.Null(Win("sign"));
    }
}
