/*
 * Builds the quest journal window, with a numbered list of every quest on the left and the
 * selected quest's details on the right. Each quest's state ("done", "active", "ready" or
 * "locked") comes from a QuestWindowState built from the saved quest progress and the player
 * level. The same state object goes to every row-click and go-to-target handler. RewardRows and
 * WhereText fill the reward and location sections for whichever quest is selected.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;
using Newtonsoft.Json.Linq;
using static UiKit;

public partial class GameHud : MonoBehaviour
{
  // ==================== QUEST JOURNAL ====================
  void RenderQuestWin(bool open = false)
  {
    var quests = Game.quests;
    int lvl = (int)KData.Num(player?["level"], 1);
    // The cache key joins the compact quest JSON, the level and the current selection, so Body
    // sees a new key whenever any of these three differs.
    string key = quests?.ToString(Newtonsoft.Json.Formatting.None) + "|" + lvl + "|" + questSelection;
    var content = Body("quest", 760, ScreenWidth / 2f - 380, 80, open, key, out bool changed);
    // When Body reports changed through its out flag, nothing below runs for this call.
    if (changed) return;
    var done = KData.Strs(quests?["done"]);
    string actId = KData.Str(quests?["active"]?["id"], null);
    JToken actQ = actId != null ? StaticData["QUEST_BY_ID"]?[actId] : null;
    JToken next = NextQuest();
    JArray all = StaticData["QUESTS"] as JArray ?? new JArray();
    var qs = new QuestWindowState { done = done, actId = actId, next = next, Level = lvl, Hud = this };
    // The selection falls back from the explicit pick to the active quest and then to the next
    // quest; it stays null only when all three are missing.
    JToken sel = questSelection != null ? StaticData["QUEST_BY_ID"]?[questSelection] : null; if (sel == null) sel = actQ ?? next;

    var cols = Row(content);
    cols.style.alignItems = Align.Stretch; cols.style.height = Mathf.Min(470, ScreenHeight - 140);
    var left = new ScrollView(ScrollViewMode.Vertical); left.AddToClassList("kscroll"); left.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
    left.style.width = 230; left.style.flexShrink = 0; left.style.marginRight = 12; left.contentContainer.style.paddingRight = 4; cols.Add(left);
    int qn = 0; VisualElement selRow = null;
    foreach (var q in all)
    {
      // The counter starts at 1, so the label numbers follow the order of the QUESTS array and not
      // the quest ids.
      qn++;
      string st = qs.GetState(q);
      string qid = KData.Str(q["id"], "");
      bool isSel = sel != null && qid == KData.Str(sel["id"], "");
      var r = Div(null, left.contentContainer); r.pickingMode = PickingMode.Position; r.style.flexDirection = FlexDirection.Row; r.style.alignItems = Align.Center; Pad(r, 6, 8, 6, 8); r.style.marginBottom = 3;
      // The selected row keeps its highlight whether or not the pointer is over it, so hover only
      // tints rows that are not selected.
      void paintRow(bool hover)
      {
        r.style.backgroundColor = (Color)(isSel ? new Color32(151, 85, 18, 77) : (hover ? new Color32(255, 248, 230, 15) : new Color32(0, 0, 0, 0)));
        r.style.borderLeftWidth = isSel ? 3 : 0; r.style.borderLeftColor = isSel ? GoldHighlight : Color.clear;
      }
      paintRow(false);
      r.RegisterCallback<PointerEnterEvent>(_ => paintRow(true));
      r.RegisterCallback<PointerLeaveEvent>(_ => paintRow(false));
      r.style.opacity = st == "done" ? 0.6f : st == "locked" ? 0.45f : 1;
      var ic = WT(r, st == "done" ? "✔" : st == "active" ? "▶" : st == "ready" ? "!" : "🔒", 12.744f, 700, st == "done" ? GREEN : st == "locked" ? InkColor : (Color)new Color32(255, 216, 74, 255), "nunito"); ic.style.width = 16; ic.style.unityTextAlign = TextAnchor.MiddleCenter; ic.style.marginRight = 6;
      var nm = WT(r, qn + ". " + EscapeText(KData.Str(q["name"], "")), 12.744f, 600, null, "nunito"); nm.style.flexGrow = 1; nm.style.flexShrink = 1;
      WT(r, "Lv" + KData.Num(q["lvl"], 0), 11.682f, 600, MUTED, "nunito").style.marginLeft = 6;
      // Each row's click handler carries its own quest id plus the shared state object, rather
      // than capturing the loop variable.
      Click(r, new QuestRowState { QuestId = qid, Tree = qs }.SelectQuest);
      if (isSel) selRow = r;
    }
    // The scroll is deferred to the panel scheduler so that layout has set worldBound before the
    // overlap test. ScrollTo runs only when the selected row lies outside the visible content
    // rect.
    if (selRow != null) left.schedule.Execute(() => { if (!left.contentRect.Overlaps(selRow.worldBound)) left.ScrollTo(selRow); });

    var right = new ScrollView(ScrollViewMode.Vertical); right.AddToClassList("kscroll"); right.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
    right.style.flexGrow = 1; cols.Add(right); var p = right.contentContainer; p.style.paddingRight = 4;
    // An empty quest list or a fully finished journal leaves sel null, so only the completion note
    // is drawn.
    if (sel == null) { WNote(p, "Tüm görevler tamamlandı."); return; }
    string st2 = qs.GetState(sel);
    var goal = sel["goal"]; string gt = KData.Str(goal?["type"], "");
    int need = (int)KData.Num(goal?["count"], 1);
    // Progress is read from quests.active.n only for the active quest. A done quest counts as full
    // and any other quest as zero.
    int have = st2 == "active" ? (int)KData.Num(quests["active"]["n"], 0) : st2 == "done" ? need : 0;
    // Talk goals have no counter, so an active talk quest is ready straight away. For example,
    // need 10 with n 7 is not ready; with n 10 it is.
    bool ready = st2 == "done" || (st2 == "active" && (gt == "talk" || have >= need));
    // Castle quests use the castle elder's name, except q8, which keeps the village elder. The
    // chosen name table is then indexed by the player's race.
    JToken giver = (CastleQuest(sel) && KData.Str(sel["id"], "") != "q8") ? StaticData["CASTLE_ELDER"] : StaticData["ELDER_NAME"];
    string gv = KData.Str(giver?[Game.race], "");
    WT(p, KData.Str(sel["name"], ""), 16.992f, 500, GoldHighlight, "baloo").style.textShadow = OutlineShadow;
    // For a locked quest, the reason shown is a level requirement when the quest level exceeds the
    // player level, otherwise unfinished earlier quests.
    string stTag = st2 == "done" ? "<color=#7cf07a>Tamamlandı</color>" : st2 == "active" ? (ready ? "<color=#7cf07a>Hedef tamam — ödül için " + EscapeText(ToDative(Giver(sel))) + " dön</color>" : "<color=#ffd84a>Devam ediyor</color>") : st2 == "ready" ? "<color=#ffd84a>" + EscapeText(TurkishAblative(gv)) + " alınabilir</color>" : "<color=#ff8a7a>" + (KData.Num(sel["lvl"], 0) > lvl ? $"Seviye {KData.Num(sel["lvl"], 0)} gerekli" : "Önceki görevleri bitir") + "</color>";
    WInfo(p, $"Seviye {KData.Num(sel["lvl"], 0)} · {stTag}");
    WSay(p, st2 == "locked" ? EscapeText(gv) + " sana bu görevi henüz anlatmadı." : QuestText(sel));
    WSubH(p, "Hedef");
    var gb = WBoxEl(p, Rgba(0, 0, 0, 0.3f), Rgba(217, 181, 106, 0.2f), 4, 1); gb.style.flexDirection = FlexDirection.Row; gb.style.justifyContent = Justify.SpaceBetween; gb.style.alignItems = Align.Center; Pad(gb, 8, 10, 8, 10);
    var gl = Div(null, gb); gl.style.flexShrink = 1; gl.pickingMode = PickingMode.Ignore;
    WT(gl, gt == "talk" ? EscapeText(Giver(sel)) + " ile konuş" : GoalText(sel), 14.868f, 600, null, "nunito");
    if (gt == "gather") WInfo(gl, $"Her {KData.Str(StaticData["MOBS"]?[KData.Str(goal["kind"], "")]?["name"], "")} %{Mathf.RoundToInt(KData.Num(goal["chance"], 0) * 100)} ihtimalle düşürür");
    if (gt != "talk") { WT(gb, $"{Mathf.Min(have, need)} / {need}", 16.992f, 700, GoldHighlight, "nunito").style.marginLeft = 10;
      var qbar = WBoxEl(p, new Color32(18, 10, 5, 255), Color.black, 3, 1); qbar.style.height = 8; qbar.style.marginTop = 5; qbar.style.overflow = Overflow.Hidden;
      // The fill width is clamped at 100 percent. For example, have 7 of need 10 gives a 70
      // percent bar, and have 12 of 10 still gives 100.
      var qfill = Div(null, qbar); qfill.pickingMode = PickingMode.Ignore; qfill.style.height = Length.Percent(100); qfill.style.width = Length.Percent(100 * Mathf.Min(1f, (float)have / need)); qfill.style.backgroundImage = new StyleBackground(HGrad(new Color32(184, 138, 30, 255), GoldHighlight));
    }
    WSubH(p, "Nerede");
    Pad(WT(p, WhereText(sel), 13.806001f, 600, null, "nunito"), 2, 4, 2, 4);
    // The button is offered only for active or ready quests. It points to the quest giver when the
    // goal is met, when the quest is waiting to be picked up, or when the goal is a talk;
    // otherwise it points to the goal itself.
    if (st2 == "active" || st2 == "ready") { var sid = KData.Str(sel["id"], ""); WBtn(p, ready || st2 == "ready" || gt == "talk" ? ToDative(st2 == "ready" ? gv : Giver(sel)) + " git" : "Hedefe git", new GoToTargetState { TargetQuestId = sid, Tree = qs }.GoToQuest, false, false, true).style.marginTop = 10; }
    WSubH(p, "Ödüller");
    RewardRows(p, sel);
  }

  void RewardRows(VisualElement p, JToken q)
  {
    var reward = q["reward"];
    // Every reward row starts with an empty first child, which callers reach as r[0] and use as
    // the icon slot before adding text after it.
    System.Func<VisualElement> rewRow = () => { var e = Div(null, p); e.style.flexDirection = FlexDirection.Row; e.style.alignItems = Align.Center; e.style.paddingTop = 3; e.style.paddingBottom = 3; Div(null, e); return e; };
    { var r = rewRow(); var xp = WT(r[0], "EXP", 10.620001f, 700, new Color32(26, 15, 6, 255), "nunito"); Pad(xp, 5, 4, 5, 4); xp.style.backgroundImage = new StyleBackground(VGrad(GoldHighlight, new Color32(184, 138, 30, 255), null, 0.5f)); Border(xp, 0, Color.clear, 4); xp.style.borderTopLeftRadius = xp.style.borderTopRightRadius = xp.style.borderBottomLeftRadius = xp.style.borderBottomRightRadius = 4;
      // The experience reward is ExpForLevel(quest level) × reward.exp × QUEST_EXP_MUL, rounded.
      // For example, 1000 × 0.5 × 1 gives 500.
      WT(r, "<b>" + FormatNumber(Mathf.Round(KData.ExpForLevel((int)KData.Num(q["lvl"], 1)) * KData.Num(reward?["exp"], 0) * KData.GetFloat("QUEST_EXP_MUL", 1))) + "</b> deneyim puanı", 13.806001f, 600, null, "nunito"); }
    if (KData.Num(reward?["akce"], 0) > 0) { var r = rewRow(); var ci = Div(null, r[0]); ci.style.height = ci.style.width = 26; ci.style.backgroundImage = new StyleBackground(CoinTex()); WT(r, "<b>" + FormatNumber(KData.Num(reward["akce"], 0)) + "</b> " + Cur, 13.806001f, 600, null, "nunito"); }
    if (reward?["item"] is JArray rit && rit.Count >= 2)
    {
      string kind = KData.Str(rit[0], ""); int lv = (int)KData.Num(rit[1], 0);
      var slots = KData.Strs(StaticData["ACC_SLOTS"]);
      // The item id is built from the reward's [kind, level] pair. Shields become shield_lv and
      // accessory-slot kinds become acc_kind_lv. Anything else becomes a class item, where curser
      // maps to priest and assassin or archer map to rogue for non-weapon kinds. For example, an
      // archer with ["armor", 3] gets q_rogue_armor_3, and with ["weapon", 3] gets
      // q_archer_weapon_3.
      string qItemId = kind == "shield" ? "shield_" + lv : slots.Contains(kind) ? "acc_" + kind + "_" + lv : "q_" + ((Game.ClassId == "curser" ? "priest" : Game.ClassId is "assassin" or "archer" && kind != "weapon" ? "rogue" : Game.ClassId)) + "_" + kind + "_" + lv;
      var r = rewRow(); var ic = Img("icons/items/" + qItemId, null, r[0]); ic.style.height = 32; ic.style.width = 32;
      // The item name falls back to the raw id when the lookup finds no item.
      var rm = Div(null, r); rm.pickingMode = PickingMode.Ignore; WT(rm, "<color=#9fd0ff>" + EscapeText(KData.Str(KData.Item(qItemId)?["name"], qItemId)) + "</color>", 13.806001f, 600, null, "nunito"); WInfo(rm, KData.Str(StaticData["SLOT_NAMES"]?[KData.Str(KData.Item(qItemId)?["slot"], "")], ""));
      r.pickingMode = PickingMode.Position; r.userData = new JObject { ["id"] = qItemId };
      // Hovering shows the item card, read from the row's userData.
      var ib = new ItemSlotBuilder { Parent = p, Hud = this };
      r.RegisterCallback<PointerEnterEvent>(new ItemRewardState { Item = r, Slot = ib }.OnPointerEnter);
      r.RegisterCallback<PointerLeaveEvent>(ib.HideTooltip);
    }
    // A missing items array is replaced by an empty one, so the loop simply runs zero times. Each
    // entry is read as an [id, count] pair.
    foreach (var g in reward?["items"] as JArray ?? new JArray())
    {
      string gid = KData.Str(g[0], "");
      var r = rewRow(); var ic = Img("icons/items/" + gid, null, r[0]); ic.style.height = ic.style.width = 30;
      WT(r, $"{KData.Num(g[1], 0)} × {EscapeText(KData.Str(KData.Item(gid)?["name"], ""))}", 13.806001f, 600, null, "nunito");
    }
  }

  string WhereText(JToken q)
  {
    var goal = q["goal"]; string gt = KData.Str(goal?["type"], "");
    string home = KData.ZoneName(KData.HomeZone(Game.race));
    // Kill, gather and loot goals all point to the mob's camps. A level range is appended only
    // when the mob's levels array has at least two entries.
    if (gt is "kill" or "gather" or "loot")
    {
      var mob = StaticData["MOBS"]?[KData.Str(goal["kind"], "")];
      var lv = mob?["levels"] as JArray;
      return KData.Str(mob?["name"], "") + (lv != null && lv.Count > 1 ? $" seviye {lv[0]}–{lv[1]}" : "") + " (grup halinde). Haritada (M) kamplar işaretlidir; \"Hedefe git\" seni en yakın kampa götürür.";
    }
    if (gt == "stone") return "Orta Diyar ya da " + home + ": kırmızı ışıklı " + KData.Str(StaticData["STONE"]?["name"], "") + " (yanında muhafızlar olur)";
    // A visit goal for the castle names the player's home zone. Any other zone id is turned into a
    // name through ZoneName.
    if (gt == "visit") { var z = KData.Str(goal["zone"], ""); return z == "castle" ? "Işınlanma kapısından " + home : "Işınlanma kapısından " + KData.ZoneName(z); }
    if (gt == "upgrade") return "Köydeki demirci ya da Kavşak'taki usta demirci";
    if (gt == "craft") return KData.Str(goal["prof"], "") == "cook" ? "Köyündeki aşçı (meyhanede), Kavşak, kale ya da Bereket Vadisi aşçısı" : KData.Str(goal["prof"], "") == "alch" ? "Köyündeki simyacı" : "Köyündeki zanaatkâr (Arıtma ya da Alet sekmesi)";
    if (gt == "res") return KData.Str(goal["prof"], "") == "fish" ? "Orta Diyar ve Bereket Vadisi'ndeki derelerin üstündeki köprüler: Balık Tutma Yeri (olta silah yuvasına takılır)" : "Bereket Vadisi (ışınlanma kapısından): aleti silah yuvasına tak, kaynağa tıkla";
    if (gt == "boss") return "Ejder İni'nin en dibindeki arena (seviye 25+, 8 kişilik parti önerilir)";
    if (gt == "pvp") return "Kızıl Ova (seviye 15+), kamp halkasının dışında";
    // Goal types not matched above, talk among them, point to the village elder.
    return "Köy bilgesi, köyünün meydanında";
  }
}
