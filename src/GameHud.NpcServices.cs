/*
 * Builds the panels for several NPC services: the smith's upgrade anvil and repair list, the
 * elder's quest dialog, the crafting, alchemy and cooking recipe lists, and the bank. Each render
 * method reads the player, inventory and quest JSON plus StaticData tables, and draws UiKit
 * elements into the body element it is given. Clicks go to small helper objects or become
 * Game.Send messages. Server replies come in through UpgradeResult, SetBank and SetMarket, which
 * store the reply and call RenderNpc(true) to redraw. An upgrade follows a fixed order:
 * StartUpgrade sets upBusy and sends "up", an early reply is parked in upRes, and a scheduled
 * Finish polls until upBusy clears.
 */
using System; using System.Collections.Generic; using System.Linq; using Newtonsoft.Json.Linq; using UnityEngine; using UnityEngine.UIElements;
public partial class GameHud : MonoBehaviour {
/// <summary>
/// Selection and upgrade clicks share one AnvilController, whose barF and anvil fields are filled
/// in only after the anvil column has been built.
/// </summary>
void RenderSmith(VisualElement b) {
  VisualElement anvil = null, barF = null;
  var all = new List<(JObject o, string src)>();
  // Each item carries a source key: "eq:<slot>" for equipped items and "inv:<index>" for bag
  // positions. This key is what upSel holds and what the selector and repair actions receive.
  foreach (var q in KData.Strs(StaticData["EQUIP_SLOTS"])) { var o = inv["eq"]?[q] as JObject; if (o != null) all.Add((o, "eq:" + q)); }
  var inArr = InvArr;
  for (int i = 0; i < inArr.Count; i++) if (inArr[i] is JObject iv) all.Add((iv, "inv:" + i));
  // Only items whose definition has a non-empty slot are kept. An item with no definition reads as
  // "" and is dropped.
  all = all.Where(x => KData.Str(ItemDefinition(x.o)?["slot"], "").Length > 0).ToList();
  // Tools and quest items can appear in the repair list, but they are never offered for upgrade.
  var budget = all.Where(x => !KData.Bool(ItemDefinition(x.o)?["tool"]) && !KData.Bool(ItemDefinition(x.o)?["quest"])).ToList();
  // Items with a qtool flag are never repairable. Tools are listed whenever their id has
  // durability, while other gear is listed only once it is worn below its maximum.
  var repairable = all.Where(x => KData.HasDur(KData.Str(x.o["id"], "")) && !KData.Bool(ItemDefinition(x.o)?["qtool"])
    && (KData.Bool(ItemDefinition(x.o)?["tool"]) || KData.ToolDur(x.o) < KData.ToolMaxDur(KData.Str(x.o["id"], "")))).ToList();
  var gold = UpItem(upSel);
  // If the selected key no longer resolves to a slotted item, the anvil is drawn empty. The
  // selection is cleared only when no upgrade is running, because StartUpgrade sends upSel.
  if (gold == null || KData.Str(ItemDefinition(gold)?["slot"], "").Length == 0) { gold = null; if (!upBusy) { upSel = null; } }
  Money(b);
  var wrap = UiKit.Div("u-wrap n-smith", b);
  var left = UiKit.Div("u-left", wrap);
  var lh = UiKit.Txt("EŞYALARIN", "lbl", left, "nunito", 800); lh.style.marginTop = 0;
  var gridL = UiKit.Div("u-grid", left);
  var ctl = new AnvilController { Host = this };
  foreach (var it in budget) {
    var o = it.o; var src = it.src;
    var cell = ItemSlot(gridL, o, "u-cell" + (upSel == src ? " on" : ""));
    // The "K" marker flags equipped items. Ignoring picking keeps the label from catching the
    // cell's pointer events.
    if (src.StartsWith("eq:")) IgnorePickingLabel(UiKit.Txt("K", "u-eq", cell, "nunito", 900));
    cell.RegisterCallback<PointerDownEvent>(new NpcSelector { ItemKey = src, Owner = ctl }.OnPointerDown);
  }
  if (budget.Count == 0) UiKit.Txt("Yükseltilecek eşyan yok.", "note", left, null);
  var anvilCol = UiKit.Div("u-right", wrap);
  anvil = UiKit.Div("u-anvil", anvilCol);
  // The last result's class (ok, burn or fail) styles the anvil only while idle. StartUpgrade
  // clears it.
  if (upLastKind != null && !upBusy) anvil.AddToClassList(upLastKind);
  var aslot = gold != null ? ItemSlot(anvil, gold, "u-aslot") : UiKit.Slot(anvil, 0, "u-aslot");
  if (gold == null) IgnorePickingLabel(UiKit.Txt("Örs", "u-empty", aslot, "cinzel", 700));
  UiKit.Bar(anvilCol, "bar_gold", "u-bar", out barF, out var bn); bn.text = ""; UiKit.SetBar(barF, upBusy ? 0 : 0);
  if (upLastKind != null && !upBusy) UiKit.Txt(upLastText, "u-res " + upLastKind, anvilCol, "cinzel", 800);
  // bilgi + oranlar
  var info = UiKit.Div("u-info", anvilCol);
  bool canUp = false;
  if (gold == null) UiKit.Txt("Soldan bir eşya seç ya da envanterinden örse sürükle.", "u-hint", info, "nunito", 700);
  else {
    var def = ItemDefinition(gold);
    int pl = (int)KData.Num(gold["plus"], 0); int max = KData.GetInt("MAX_PLUS", 8);
    if (pl >= max) { UiKit.Txt($"{EscapeText(KData.Str(def["name"], ""))} <b>+{pl}</b>", "u-name", info, "nunito", 900); UiKit.Txt("En üst seviyede.", "u-hint", info, "nunito", 700); }
    else {
      // The cost is the UPGRADE_COST entry at the current plus level, multiplied by the item tier.
      // For example, an entry of 500 at +2 on a tier 3 item gives 1500. A missing entry gives 0.
      long cost = (long)(KData.Num(StaticData["UPGRADE_COST"]?[pl], 0) * KData.Num(def["tier"], 1));
      // The scroll grade depends on the current level: +0 to +3 use low, +4 and +5 use mid, and +6
      // and above use high.
      string scr = pl < 4 ? "scroll_low" : pl < 6 ? "scroll_mid" : "scroll_high"; int sn = Count(scr);
      // From +4 on, a failure can burn the item. The chance is shown as a whole percent, so 0.35
      // becomes 35, which is drawn in the lowest colour because it is under 40.
      bool risk = pl >= 4; int pct = Mathf.RoundToInt(KData.Num(StaticData["UPGRADE_CHANCE"]?[pl], 0) * 100);
      // An upgrade needs at least one scroll of the required grade and enough money. The button
      // also stays disabled while upBusy is set.
      canUp = sn > 0 && Akce >= cost;
      UiKit.Txt($"{EscapeText(KData.Str(def["name"], ""))} <b>+{pl}</b>  ›  <color=#9be37a><b>+{pl + 1}</b></color>", "u-name", info, "nunito", 900);
      Stat(info, "Başarı şansı", $"<color={(pct >= 70 ? "#9be37a" : pct >= 40 ? "#ffd84a" : "#ff8a6a")}><b>%{pct}</b></color>");
      Stat(info, "Ücret", $"<color={(Akce >= cost ? "#ffd84a" : "#ff6a5a")}>{FormatNumber(cost)} {Cur}</color>");
      Stat(info, "Parşömen", $"<color={(sn > 0 ? "#f3e6cc" : "#ff6a5a")}>{KData.Str(KData.Item(scr)?["name"], "").Replace(" Yükseltme Parşömeni", "")} ({sn})</color>");
      if (risk) UiKit.Txt("⚠ Başarısız olursa eşya <b>YANAR</b>.".Replace("⚠ ", ""), "u-warn", info, "nunito", 800);
      // The charm option appears only at risky levels and only when the player owns a charm. Its
      // value is stored in useBless, which StartUpgrade sends with the request.
      if (risk && Count("bless_charm") > 0) UiKit.Check(info, $"Koruma Tılsımı kullan ({Count("bless_charm")}): yanmayı önler", useBless, v => useBless = v);
      if (sn == 0) UiKit.Txt(KData.Str(KData.Item(scr)?["name"], "") + " yok — pazar tüccarı ya da Altın Çarşısı.", "u-warn", info, "nunito", 700);
      else if (Akce < cost) UiKit.Txt($"Yeterli {Cur} yok.", "u-warn", info, "nunito", 700);
    }
  }
  ctl.barF = barF; ctl.anvil = anvil;
  UiKit.Btn(upBusy ? "Demirci çalışıyor..." : "Yükselt", "btn", ctl.TryUpgrade, anvilCol, "u-go").SetEnabled(canUp && !upBusy);
  UiKit.Check(anvilCol, "Animasyonu atla", upSkip, v => upSkip = v).AddToClassList("u-skip");
  // tamir
  if (repairable.Count > 0) {
    Sub(b, "Tamir");
    bool prem = KData.Num(player["premium"], 0) > 0;
    UiKit.Txt("Silah vurdukça, zırh / kask / kalkan darbe aldıkça yavaşça aşınır; aletler toplamada aşınır. Dayanıklılığı biten eşya güç vermez. Tamir ücreti aşınmayla orantılıdır." + (prem ? " <color=#ffd84a><b>Premium: tamir yarı fiyatına.</b></color>" : " Premium üyelerde tamir yarı fiyatına."), "n-info", b, "nunito", 700);
    foreach (var it in repairable) {
      var o = it.o; var src = it.src;
      var id = KData.Str(o["id"], ""); var def = ItemDefinition(o);
      float d = KData.ToolDur(o), mx = KData.ToolMaxDur(id);
      // The repair cost is price × (0.2 for tools, otherwise 0.12 × (1 + 0.5 × plus)) × worn
      // fraction × premium factor, rounded up. For example, a non-premium +2 armour priced 1000 at
      // 25/100 durability gives 1000 × 0.24 × 0.75 = 180. At full durability the cost is 0, shown
      // as sound with the button disabled.
      long cost = (long)Mathf.Ceil(KData.Num(def["price"], 0) * (KData.Bool(def["tool"]) ? 0.2f : 0.12f * (1 + KData.Num(o["plus"], 0) * 0.5f)) * (1 - d / mx) * (prem ? KData.GetFloat("PREMIUM_REPAIR", 0.5f) : 1));
      // The durability colour is red at zero, yellow below a quarter of the maximum, and green
      // otherwise.
      string dc = d == 0 ? "#ff6a5a" : (d < mx / 4 ? "#ffd84a" : "#9be37a");
      Row(b, o, $"Dayanıklılık <color={dc}><b>{FormatNumber(d)} / {FormatNumber(mx)}</b></color>{(cost > 0 ? $" · Tamir {FormatNumber(cost)} {Cur}" : " · sağlam")}", "Tamir", new RepairAction { ItemKey = src, Owner = ctl }.Repair, cost > 0 && Akce >= cost, "btn");
    }
  }
}

/// <summary>
/// Old state is reset before RenderNpc, so the redraw shows the busy button and no previous result.
/// </summary>
void StartUpgrade(VisualElement bar, VisualElement anvil) {
  // The skip choice is captured here so that toggling it mid-animation does not change this run's
  // timings.
  bool skip = upSkip;
  upLastKind = null; upRes = null; upBusy = true; upStartTime = Time.unscaledTime;
  RenderNpc(true);
  // The redraw replaces the earlier elements, so the new bar and anvil are looked up again by
  // class inside npcBody.
  var barF = npcBody?.Q(null, "u-bar")?.Q(null, "kbar-f"); var an = npcBody?.Q(null, "u-anvil");
  an?.AddToClassList("working");
  if (!skip) {
    // The bar steps to 70%, 80% and 100% at 150, 950 and 1750 ms.
    foreach (var (dn, v) in new[] { (150, 0.7f), (950, 0.8f), (1750, 1f) }) { var vv = v; npcBody?.schedule.Execute(() => { if (barF != null) UiKit.SetBar(barF, vv); }).StartingIn(dn); }
    // The smith strikes the anvil every 800 ms until the 2.45 s reveal.
    npcBody?.schedule.Execute(new AnvilHit { Volume = 1f, Owner = new UpgradeProgress { AnvilElement = an } }.PlayHit).Every(800).Until(() => Time.unscaledTime - upStartTime >= 2.45f);
  }
  // The request carries the selected source key and the charm choice.
  Game.Send("up", new object[] { "loc", upSel, "bless", useBless });
  // With skipping enabled, the reveal waits 0.06 s instead of 2.45 s.
  float revealAt = skip ? 0.06f : 2.45f;
  // Finish shows the result once the reveal time has passed and the server result is in, so a
  // fast reply still waits out the animation; with no reply after 6 s it frees the anvil.
  npcBody?.schedule.Execute(new UpgradeProgress { Host = this, revealAt = revealAt }.Finish).Every(100).Until(() => !upBusy);
}
public void UpgradeResult(JObject m) {
  // While an upgrade is busy, the reply is only stored for Finish to show later. When idle, the
  // reply becomes a result class and text, and burning is considered only when ok is false.
  if (upBusy) { upRes = m; return; }
  bool ok = KData.Bool(m["ok"]), burned = KData.Bool(m["burned"]);
  upLastKind = ok ? "ok" : burned ? "burn" : "fail";
  upLastText = ok ? $"+{KData.Num(m["plus"], 0)} BAŞARILI!" : burned ? "YANDI!" : "BAŞARISIZ";
  RenderNpc(true);
}

/// <summary>
/// Returns the first quest, in QUESTS order, whose id is not in the done list. It returns null when
/// every quest is done or the table is missing.
/// </summary>
JToken NextQuest() {
  var done = KData.Strs(Game.quests?["done"]);
  return (StaticData["QUESTS"] as JArray)?.FirstOrDefault(q => !done.Contains(KData.Str(q["id"], "")));
}
/// <summary>
/// The text is picked by the race index, and {nick} is replaced with the escaped player name.
/// </summary>
string QuestText(JToken q) => KData.Str(q["text"]?[Game.race], "").Replace("{nick}", EscapeText(Game.myName));
string RewardText(JToken q) {
  var rw = q["reward"]; var parts = new List<string>();
  // The reward item id is built from slot and tier: shield_<tier>, acc_<slot>_<tier> for accessory
  // slots, and otherwise q_<line>_<slot>_<tier>. The line is priest for curser, and rogue for
  // assassin or archer except on weapons. For example, an archer helm of tier 2 gives
  // q_rogue_helm_2. An unknown id is shown as the raw id.
  if (rw?["item"] is JArray it && it.Count >= 2) { string sl = KData.Str(it[0]); int tx = (int)KData.Num(it[1]); var acc = KData.Strs(StaticData["ACC_SLOTS"]); string id = sl == "shield" ? $"shield_{tx}" : acc.Contains(sl) ? $"acc_{sl}_{tx}" : $"q_{(Game.ClassId == "curser" ? "priest" : (Game.ClassId == "assassin" || Game.ClassId == "archer") && sl != "weapon" ? "rogue" : Game.ClassId)}_{sl}_{tx}"; parts.Add("<color=#9fd0ff>" + KData.Str(KData.Item(id)?["name"], id) + "</color>"); }
  // EXP is the quest level's EXP requirement × the reward's exp fraction × QUEST_EXP_MUL. For
  // example, 2000 × 0.25 × 1 gives 500.
  parts.Add(FormatNumber(Mathf.Round(KData.ExpForLevel((int)KData.Num(q["lvl"], 1)) * KData.Num(rw?["exp"], 0) * KData.GetFloat("QUEST_EXP_MUL", 1))) + " EXP");
  if (KData.Num(rw?["akce"], 0) > 0) parts.Add(FormatNumber(KData.Num(rw["akce"], 0)) + " " + Cur);
  foreach (JToken x in (rw?["items"] as JArray) ?? new JArray()) parts.Add($"{KData.Num(x[1], 0)} {KData.Str(KData.Item(KData.Str(x[0], ""))?["name"], "")}");
  return string.Join(" · ", parts);
}
/// <summary>
/// With an active quest, the panel shows progress and a turn-in button. Otherwise it shows the next
/// quest offer, a level gate, or the ending line once the quest list is used up.
/// </summary>
void RenderElder(VisualElement b) {
  var quests = Game.quests; string nm = EscapeText(Game.myName);
  var act = quests?["active"] as JObject;
  if (act != null) {
    var q = StaticData["QUEST_BY_ID"]?[KData.Str(act["id"])];
    // An active id missing from QUEST_BY_ID renders nothing, and the story counter is skipped too.
    if (q == null) return;
    bool talk = KData.Str(q["goal"]?["type"]) == "talk";
    int n = (int)KData.Num(act["n"]), need = (int)KData.Num(q["goal"]?["count"], 1);
    // Talk goals count as complete as soon as they are accepted.
    bool done = talk || n >= need;
    UiKit.Title(KData.Str(q["name"]), "n-qname", b);
    Say(b, QuestText(q));
    if (!talk) Stat(b, GoalText(q), $"{n} / {need}");
    UiKit.Txt("Ödül: " + RewardText(q), "n-info", b, "nunito", 700);
    if (done) UiKit.Btn("Ödülü Al", "btn", () => Game.Send("qdone", new object[] { "id", KData.Str(q["id"]) }), b, "n-wide");
    else UiKit.Txt("Görev devam ediyor, " + nm + ". Bitince yanıma dön.", "note", b, null);
  } else {
    var q = NextQuest();
    if (q == null) Say(b, Game.race == 0 ? "Oğuzhan evine döndü, " + nm + ". Bu diyar sana bir ömür borçlu." : "Savaş başlamadan bitti, " + nm + ". Kabile seni hiç unutmayacak.");
    else if (KData.Num(q["lvl"], 0) > KData.Num(player["level"], 0)) Say(b, $"Henüz hazır değilsin, {nm}. Seviye {KData.Num(q["lvl"], 0)} olduğunda gel; \"{KData.Str(q["name"])}\" seni bekliyor.");
    else {
      bool talk = KData.Str(q["goal"]?["type"]) == "talk";
      UiKit.Title(KData.Str(q["name"]), "n-qname", b);
      UiKit.Txt($"Seviye {KData.Num(q["lvl"], 0)}", "n-row-s", b, "nunito", 700);
      Say(b, QuestText(q));
      if (!talk) Stat(b, GoalText(q), KData.Num(q["goal"]?["count"], 0).ToString());
      UiKit.Txt("Ödül: " + RewardText(q), "n-info", b, "nunito", 700);
      // A talk quest sends qaccept and then qdone in the same click.
      UiKit.Btn(talk ? "Söz veriyorum" : "Kabul Et", "btn", () => {
        Game.Send("qaccept", new object[] { "id", KData.Str(q["id"]) });
        if (talk) Game.Send("qdone", new object[] { "id", KData.Str(q["id"]) });
      }, b, "n-wide");
    }
  }
  // The story counter shows finished quests against the total in QUESTS.
  UiKit.Txt($"Hikâye: {(Game.quests?["done"] is JArray dn ? dn.Count : 0)} / {(StaticData["QUESTS"] as JArray)?.Count ?? 0}", "note", b, null);
}

/// <summary>
/// Applies the same class-to-line mapping that RewardText builds inline.
/// </summary>
static string LineOf(string cls, string slot) => cls == "curser" ? "priest" : (cls == "assassin" || cls == "archer") && slot != "weapon" ? "rogue" : cls;
/// <summary>
/// An explicit "out" value wins. Otherwise the id is built like a quest reward without the q_
/// prefix, so a curser armour recipe of tier 3 gives priest_armor_3.
/// </summary>
static string RecipeOut(JToken r, string cls) {
  string o = KData.Str(r["out"]); if (o.Length > 0) return o;
  string sl = KData.Str(r["slot"]); int tx = (int)KData.Num(r["tier"], 1); var acc = KData.Strs(StaticData["ACC_SLOTS"]);
  return sl == "shield" ? $"shield_{tx}" : acc.Contains(sl) ? $"acc_{sl}_{tx}" : $"{LineOf(cls, sl)}_{sl}_{tx}";
}
/// <summary>
/// Returns 0 below the recipe level. Tools start at 0.7, add 0.03 per extra level and cap at 0.95.
/// Slotless non-accessory recipes get 0.95. Gear starts by tier (1 → 0.75, 2 → 0.6, 3 → 0.45, other
/// → 0.3), adds 0.05 per extra level and caps at 0.9. For example, tier 2 at three levels over
/// gives 0.75.
/// </summary>
static float CraftChance(JToken r, float lvl) {
  float rl = KData.Num(r["lvl"], 1);
  if (lvl < rl) return 0;
  if (KData.Bool(r["tool"])) return Mathf.Min(0.95f, 0.7f + (lvl - rl) * 0.03f);
  if (KData.Str(r["slot"]).Length == 0 && !KData.Bool(r["acc"])) return 0.95f;
  float baz = (int)KData.Num(r["tier"]) switch { 3 => 0.45f, 2 => 0.6f, 1 => 0.75f, _ => 0.3f };
  return Mathf.Min(0.9f, baz + (lvl - rl) * 0.05f);
}
/// <summary>
/// Cooking lists all of its recipes with no header or tabs. Alchemy and crafting show a mastery
/// header, a speech line and tabs.
/// </summary>
void Craft(VisualElement b, string prof) {
  // The target class defaults once to the player's own class and is then kept across redraws.
  if (craftCls == null) craftCls = Game.ClassId;
  bool alch = prof == "alch", cook = prof == "cook";
  // Alchemy and cooking levels are stored under prof, while every other profession uses
  // player.craft.
  var ps = alch ? player["prof"]?["alch"] : cook ? player["prof"]?["cook"] : player["craft"];
  float lvl = KData.Num(ps?["lvl"], 1);
  int cmax = KData.GetInt("CRAFT_MAX", 30);
  var cr = new CraftRow { prof = prof, Level = lvl, Hud = this, Container = b, cook = cook, alch = alch };
  var rcs = (StaticData["RECIPES"] as JArray)?.Where(r => KData.Str(r["prof"], "craft") == prof).ToList() ?? new List<JToken>();
  if (cook) {
    foreach (var r in rcs) cr.AddCraftRow(r, RecipeOut(r, Game.ClassId));
    return;
  }
  string[] tabs = alch ? new[] { "Can", "Mana", "Güçlendirme" } : new[] { "Arıtma", "Silah", "Zırh", "Kask", "Kalkan", "Takı", "Alet" };
  // The stored tab for this profession is used only if it exists in this profession's tab list.
  // Otherwise the first tab is chosen.
  string tab = craftTab.TryGetValue(prof, out var s) && tabs.Contains(s) ? s : tabs[0];
  var head = UiKit.Div("c-prof", b);
  UiKit.Img(alch ? "icons/items/potion_hp_s" : "icons/dock/w-craft_0", "c-prof-i", head);
  var ph = UiKit.Div("n-row-t", head);
  UiKit.Txt($"{(alch ? "Simya" : "Zanaat")} ustalığı <b>{lvl}</b> / {cmax}", "n-row-n", ph, "nunito", 800);
  UiKit.Bar(ph, "bar_gold", "c-bar", out var pb, out var pnm);
  // At the level cap the bar is full. Clamping need to at least 1 prevents division by zero.
  UiKit.SetBar(pb, lvl >= cmax ? 1 : KData.Num(ps?["exp"]) / Mathf.Max(1, KData.Num(ps?["need"], 1)));
  pnm.text = lvl >= cmax ? "Usta" : FormatNumber(KData.Num(ps?["exp"])) + " / " + FormatNumber(KData.Num(ps?["need"], 1));
  UiKit.Txt(Cur + "\n<color=#ffd84a><b>" + FormatNumber(Akce) + "</b></color>", "c-money", head, "nunito", 700);
  Say(b, alch ? "Kuşburnu ve lavanta topla, " + EscapeText(Game.myName) + "; ben de sana iksir kaynatmayı öğreteyim. Kantaron, adaçayı ve ejder otu daha güçlü iksirler verir."
              : "Cevheri madenden, odunu ormandan getir, " + EscapeText(Game.myName) + ". Önce külçeye çevir, sonra alet ve eşya üret. Yüksek kademe eşyalar zor çıkar: başarısız olursa malzemelerin yarısı yanar.");
  var tr = UiKit.Div("n-tabs wrapr", b);
  foreach (var t in tabs) { var kk = t; UiKit.Opt(tr, t, t == tab, () => { craftTab[prof] = kk; RenderNpc(); }, "c-tab"); }
  // The class picker is shown only on the class-bound gear tabs.
  if (tab == "Silah" || tab == "Zırh" || tab == "Kask") {
    var tr2 = UiKit.Div("n-tabs wrapr", b);
    UiKit.Txt("Hangi sınıf için:", "n-row-s c-cl", tr2, "nunito", 700);
    foreach (var k in ((JObject)StaticData["CLASSES"]).Properties()) { var kk = k.Name; UiKit.Opt(tr2, KData.Str(k.Value["name"]), kk == craftCls, () => { craftCls = kk; RenderNpc(); }, "c-cls"); }
  }
  // Takı selects accessories, the gear tabs match by slot, and Alet selects tool or qtool recipes.
  // Any other tab name, including the first tab and every alchemy tab, uses the last condition: no
  // slot and no acc, tool or qtool flag. Results are sorted by recipe level.
  foreach (var r in rcs.Where(r => KData.Str(r["prof"], "craft") == prof && (tab == "Takı" ? KData.Bool(r["acc"]) : tab == "Silah" ? KData.Str(r["slot"]) == "weapon" : tab == "Zırh" ? KData.Str(r["slot"]) == "armor" : tab == "Kask" ? KData.Str(r["slot"]) == "helm" : tab == "Kalkan" ? KData.Str(r["slot"]) == "shield" : tab == "Alet" ? KData.Bool(r["tool"]) || KData.Bool(r["qtool"]) : KData.Str(r["slot"]).Length == 0 && !KData.Bool(r["acc"]) && !KData.Bool(r["tool"]) && !KData.Bool(r["qtool"]))).OrderBy(r => KData.Num(r["lvl"]))) {
    // Slot-bound recipes are built for the chosen class. Everything else uses the player's own
    // class.
    cr.AddCraftRow(r, RecipeOut(r, KData.Str(r["slot"]).Length > 0 ? craftCls : Game.ClassId));
  }
}

/// <summary>
/// The reply is always stored, but the panel is redrawn only while the bank NPC is open.
/// </summary>
public void SetBank(JObject m) { bankData = m; if (npcType == "bank") RenderNpc(true); }
void RenderBank(VisualElement b) {
  // Until the first SetBank arrives, only a loading note is shown.
  if (bankData == null) { UiKit.Txt("Banka açılıyor...", "note", b, null); return; }
  var items = bankData["items"] as JArray ?? new JArray();
  Say(b, "Eşyaların ve Gümüşün burada güvende, " + EscapeText(Game.myName) + ". Bankan hesabına bağlı: bu sunucudaki bütün karakterlerin aynı bankayı kullanır.");
  var stat = UiKit.Div("n-stat", b);
  // Non-object entries are empty slots, so the count shows filled slots against capacity.
  UiKit.Txt($"Depo <b>{items.Count(x => x is JObject)} / {items.Count}</b>", "n-stat-k", stat, "nunito", 700);
  UiKit.Txt("Bankada: <color=#ffd84a><b>" + FormatNumber(KData.Num(bankData["akce"], 0)) + " " + Cur + "</b></color>", "n-stat-v", stat, "nunito", 700);
  var grid = UiKit.Div("n-grid n-bank", b);
  var bs = new BankScope { Hud = this };
  for (int i = 0; i < items.Count; i++) {
    int ix = i;
    var it = items[i] as JObject;
    var cell = it != null ? ItemSlot(grid, it, "n-cell") : UiKit.Slot(grid, 0, "n-cell");
    // Only filled cells get a pointer handler, and each handler carries its slot index and the
    // shared BankScope.
    if (it != null) cell.RegisterCallback<PointerDownEvent>(new BankSlot { SlotIndex = ix, Bank = bs }.OnPointerDown);
  }
  var ak = UiKit.Div("n-akce", b);
  // The amount field is stored on the BankScope so the deposit and withdraw buttons can read it.
  var tf = bs.AmountField = UiKit.Field(ak, Cur + " miktarı", false, 12, "n-af");
  // Zero or unreadable amounts send nothing.
  UiKit.Btn("Yatır", "btn", bs.Deposit, ak, "sm");
  UiKit.Btn("Çek", "btn_gh", bs.Withdraw, ak, "sm");
  UiKit.Btn("Tümünü yatır", "btn_gh", bs.DepositAll, ak, "sm");
  UiKit.Txt("Envanterdeki eşyaya <b>sağ tık</b> ya da bankaya <b>sürükle</b>: yatır. Bankadaki eşyaya sağ tık: çek. Görev eşyaları bankaya konamaz.", "n-info", b, "nunito", 700);
}

/// <summary>
/// The reply is stored and passed to KMarket.Reply, and the panel is redrawn only while the market
/// NPC is open.
/// </summary>
public void SetMarket(JObject m) { market = m; KMarket.Reply(m); if (npcType == "market") RenderNpc(true); }
}
