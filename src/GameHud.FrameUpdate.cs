/*
 * Refreshes a UI Toolkit HUD from the player JSON object and the StaticData tables: buff tiles
 * with countdown pies, skill and potion slots, a death dialog, the target window and a minimap.
 * Each section compares against cached state (buffEls, potIds, deathM, tgtId, mmZone) so elements
 * are built once and later only their text, style or progress changes. Update returns early unless
 * active and root are set, computes the typing flag, and in web-HUD mode ticks only the portrait.
 * Otherwise it runs its fixed sequence of section steps, then the bar ticks and the low-HP
 * vignette. LateUpdate then runs Labels and Numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using static UiKit;
using static KData;

public partial class GameHud : MonoBehaviour {
  // ---------------- buffs ----------------
  void Buffs() {
    // Each entry is (key, remaining ms, display name, icon path or "sk:"-prefixed skill key, row
    // tag); the row tag picks the rim colour.
    var list = new List<(string key, float left, string name, string icon, string row)>();
    var arr = player["buffs"] as JArray;
    if (arr != null) foreach (var b in arr) {
      var k = Str(b["key"]);
      // A buff counts as a debuff when its key is in CURSES or is the special "slow" key.
      bool debuff = StaticData["CURSES"]?[k] != null || k == "slow";
      var sd = StaticData["SKILLS"]?[k]; var it = StaticData["ITEMS"]?[k]; var cu = StaticData["CURSES"]?[k];
      // The name comes from SKILLS, then ITEMS, then CURSES; "slow" gets a fixed fallback name and
      // other keys fall back to an empty string.
      var def = sd ?? (it ?? cu); string nm = Str(def?["name"], k == "slow" ? "Yavaşlama" : "");
      // Skills and curses use skill art, "slow" borrows the iceBolt skill icon, items use their
      // item icon, and anything else leaves ic null so no icon is added.
      string ic = sd != null || cu != null ? "sk:" + k : k == "slow" ? "sk:iceBolt" : it != null ? "icons/items/" + k : null;
      list.Add((k, Num(b["left"]), nm, ic, debuff ? "debuff" : ""));
    }
    // Scroll timers live outside the buffs array; their underscore keys give them their own tiles
    // in buffEls.
    if (Num(player["expLeft"]) > 0) list.Add(("_exp", Num(player["expLeft"]), "EXP x2", "icons/items/exp_scroll", "exp2"));
    if (Num(player["pvpLeft"]) > 0) list.Add(("_pvp", Num(player["pvpLeft"]), "Zafer Sancağı", "icons/items/pvp_scroll", "pvp2"));
    // The gradient is built once as a 1x16 texture whose alpha falls from .75 at row 0 to 0 at row
    // 15; row 5, for example, gets .75*(1-5/15)=.5.
    if (!bfGrad) { bfGrad = new Texture2D(1, 16, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp }; for (int yy = 0; yy < 16; yy++) bfGrad.SetPixel(0, yy, new Color(0, 0, 0, .75f * (1 - yy / 15f))); bfGrad.Apply(); }
    // seen records this frame's keys so the removal pass below can animate out every tile whose
    // key is not in it.
    var seen = new HashSet<string>();
    foreach (var (key, left, name, ic, row) in list) {
      seen.Add(key);
      if (!buffEls.TryGetValue(key, out var be)) {
        // Fresh application: the border pulses to announce it.
        var rim = Div(null, buffBox); rim.pickingMode = PickingMode.Position; rim.style.width = rim.style.height = 38; rim.style.marginRight = 5; rim.style.marginBottom = 5; SetBorderRadius(rim, 9); SetBorderStyle(rim, 1, Hex(row == "debuff" ? "#d8402c" : row == "exp2" ? "#a45cf0" : row == "pvp2" ? "#e8743a" : "#c9a55a"));
        var wrap = IgnorePicking(Div(null, rim)); wrap.style.flexGrow = 1; SetBorderRadius(wrap, 8); SetBorderStyle(wrap, 1, Color.black);
        var el = IgnorePicking(Div(null, wrap)); el.style.flexGrow = 1; SetBorderRadius(el, 7); el.style.overflow = Overflow.Hidden; el.style.backgroundColor = Hex("#140c06");
        // Skill art fills the 34x34 content box, which is what remains inside the 38px rim after
        // two 1px borders on each side; item art is inset 4px at 26x26.
        if (ic != null && ic.StartsWith("sk:")) { var sp = new Image { image = SkIcon(ic.Substring(3)), scaleMode = ScaleMode.StretchToFill, pickingMode = PickingMode.Ignore }; Abs(sp, 0, 0, 34, 34); el.Add(sp); }
        else if (ic != null) { VisualElement isp = Img(ic, null, el); isp.pickingMode = PickingMode.Ignore; Abs(isp, 4, 4, 26, 26); }
        var pie = new BuffPie(); Abs(pie, 0, 0, 34, 34); el.Add(pie);
        // Darken the bottom strip so the countdown holds contrast over bright art.
        var shade = IgnorePicking(Div(null, el)); shade.style.position = Position.Absolute; shade.style.left = shade.style.right = shade.style.bottom = 0; shade.style.height = 20; shade.style.backgroundImage = new StyleBackground(bfGrad);
        var txt = IgnorePickingLabel(Txt("", null, shade, "nunito", 700)); txt.style.position = Position.Absolute; txt.style.left = txt.style.right = 0; txt.style.bottom = 0; txt.style.height = 14; txt.style.fontSize = 11.66f; txt.style.color = Color.white; txt.style.unityTextAlign = TextAnchor.MiddleCenter; txt.style.textShadow = new TextShadow { offset = new Vector2(0, 1), blurRadius = 2, color = Color.black };
        // max starts at the first remaining time seen, so the pie begins full.
        be = new BuffEl { Root = rim, Inner = el, Pie = pie, Label = txt, max = left, left = left }; buffEls[key] = be;
        Pop(rim, .5f); Glint(el, .6f, .55f, .85f, .12f);
      } else if (left > be.left + 1000) { be.max = left; Pop(be.Root, .5f); Glint(be.Inner, .6f, .55f, .85f, .12f); }
      be.left = left; be.max = Mathf.Max(be.max, left);
      // At 60000 ms or more the label shows minutes rounded up with a "dk" suffix, so 90000 gives
      // 2dk; below that it shows seconds rounded up, so 4200 gives 5.
      string s = left >= 60000 ? Mathf.CeilToInt(left / 60000f) + "dk" : Mathf.CeilToInt(left / 1000) + "";
      // The tooltip is rebuilt only when the label text changes, and the seconds form gains an "s"
      // suffix.
      if (be.Label.text != s) { be.Label.text = s; be.Root.tooltip = name + " · " + (left >= 60000 ? Mathf.CeilToInt(left / 60000f) + "dk" : Mathf.CeilToInt(left / 1000) + "s"); }
      float pf = left / Mathf.Max(1, be.max);
      // A repaint is requested only when progress moves by more than 0.2%.
      if (Mathf.Abs(pf - be.Pie.Progress) > 0.002f) { be.Pie.Progress = pf; be.Pie.MarkDirtyRepaint(); }
      // Only buffs whose total exceeded 6 s blink during their last 3.5 s, with opacity swinging
      // between 0.4 and 1.0 on a 0.7 s period.
      bool fading = left < 3500 && be.max > 6000;
      be.Root.style.opacity = fading ? (0.7f + 0.3f * Mathf.Cos(Time.unscaledTime * Mathf.PI * 2 / 0.7f)) : 1;
    }
    // The tile is removed from buffEls first and pinned at its last layout position, so PopOut can
    // animate it while the remaining tiles reflow.
    foreach (var gone in buffEls.Keys.Where(k => !seen.Contains(k)).ToList()) { var go = buffEls[gone].Root; buffEls.Remove(gone); go.style.position = Position.Absolute; go.style.left = go.layout.x; go.style.top = go.layout.y; PopOut(go, .46f); }
    // Each tile takes 43px (38 plus a 5px margin), and the +5 lets the last column fit without its
    // margin. A width of 210 gives floor(215/43)=5 columns, so 7 buffs need 2 rows.
    int n = buffEls.Count, cols = Mathf.Max(1, Mathf.FloorToInt((BuffBoxWidth + 5) / 43)), rows = (n + cols - 1) / cols;
    // Height is 8px padding plus 38px rows with 5px gaps: 2 rows give 8+76+5=89, and no buffs give
    // 0.
    float extra = rows > 0 ? 8 + rows * 38 + (rows - 1) * 5 : 0;
    // The panel image and the zone area below it are resized only when that height changes.
    if (!Mathf.Approximately(extra, bfxExtra)) { bfxExtra = extra; var bp = GetWebPadding("hs"); hsImg.style.height = HsBaseHeight + extra + bp.y + bp.w; hudZoneT.style.top = zoneTop + extra; }
  }
  static void SetBorderRadius(VisualElement e, float r) { e.style.borderTopLeftRadius = e.style.borderTopRightRadius = e.style.borderBottomLeftRadius = e.style.borderBottomRightRadius = r; }
  static void SetBorderStyle(VisualElement e, float w, Color c) { e.style.borderTopWidth = e.style.borderBottomWidth = e.style.borderLeftWidth = e.style.borderRightWidth = w; e.style.borderTopColor = e.style.borderBottomColor = e.style.borderLeftColor = e.style.borderRightColor = c; }
  // ---------------- skills ----------------
  void Skills() {
    var lv = SkillLevels; int pl = (int)Num(player["level"]);
    for (int i = 0; i < 5; i++) {
      if (skillSlotEls[i] == null) continue;
      string id = SkillKey(Game.ClassId, i); var sd = StaticData["SKILLS"][id];
      float left = Num(player["cds"]?[id]); float max = Mathf.Max(1, Num(sd?["cd"], 1));
      // The overlay height is the remaining fraction: 2500 ms left of a 5000 ms cooldown gives
      // 50%.
      skillCooldownEls[i].style.height = Length.Percent(left > 0 ? 100 * Mathf.Clamp01(left / max) : 0);
      skillCooldownLabels[i].text = left > 0 ? CdText(left) : "";
      SkillFx(i, left);
      bool locked = pl < lv[i]; Show(lockEls[i], locked);
      var qi = skillSlotEls[i].Q<Image>(); if (qi != null) qi.tintColor = locked ? new Color(.5f, .5f, .5f) : Color.white;
      // Unlocked skills the player cannot pay for at current MP dim to .55; locked skills rely on
      // the grey tint and the lock icon instead.
      skillSlotEls[i].style.opacity = !locked && Num(player["mp"]) < SkillCost(sd, Num(player["maxMp"])) ? .55f : 1;
    }
  }
  // ---------------- pots ----------------
  int Count(string id) { int s = 0; var arr = inv?["inv"] as JArray; if (arr != null) foreach (var it in arr) if (it is JObject obj && Str(obj["id"]) == id) s += (int)Num(obj["n"], 1); return s; }
  /// <summary>
  /// Takes the first potion of this kind that the player's level allows and that is in stock, else
  /// the first one the level allows, else the list's last entry.
  /// </summary>
  string PotId(string k) { int level = (int)Num(player["level"]); var list = Strs(StaticData["POTS"][k]); return list.FirstOrDefault(id => Num(Item(id)?["lvl"]) <= level && Count(id) > 0) ?? list.FirstOrDefault(id => Num(Item(id)?["lvl"]) <= level) ?? list.Last(); }
  void Pots() {
    float cd = Num(player["potCd"]);
    for (int i = 0; i < 2; i++) {
      if (potionSlotEls[i] == null) continue;
      string id = PotId(i == 0 ? "hp" : "mp");
      // Swap only when the tier changes.
      if (potIds[i] != id) { potIds[i] = id; potionImages[i].image = Icon("icons/items/" + id); potionSlotEls[i].tooltip = Str(Item(id)?["name"]) + (i == 0 ? " (F1)" : " (F2)"); }
      int c = Count(id); potionCountLabels[i].text = c + ""; potionImages[i].style.opacity = c < 1 ? .4f : 1;
      potionCooldownLabels[i].text = cd > 0 ? CdText(cd) : "";
    }
  }
  public void PotSlosh(string c) {}
  // ---------------- death ----------------
  void Death() {
    // When the player is not dead, any open dialog is torn down.
    if (!Bool(player["dead"])) { if (deathM != null) { deathM.RemoveFromHierarchy(); deathM = null; } return; }
    // dz is "war" in PvP zones, "dungeon" in the dungeon zone and null elsewhere; it decides which
    // buttons the dialog gets.
    string dz = KData.IsPvp(zone ?? "") ? "war" : zone == "dungeon" ? "dungeon" : null;
    float rs = Num(player["respawn"]);
    float rh = KData.GetFloat("REVIVE_HERE_MS", 10000), rd = KData.GetFloat("RESPAWN_MS", 5000), rm = KData.GetFloat("REVIVE_AUTO_MS", 30000);
    // The dialog is rebuilt only when the zone kind changes. userData stores "-" for null, so the
    // check can be a plain string comparison.
    if (deathM == null || (string)deathM.userData != (dz ?? "-")) {
      deathM?.RemoveFromHierarchy();
      deathM = Div("h-modal", modalLayer); deathM.pickingMode = PickingMode.Ignore; deathM.userData = dz ?? "-";
      var pn = Panel(deathM, "h-dlg", null, null, "panel"); pn.parent.style.position = Position.Relative;
      Title("Öldün", "h-death-t", pn);
      ((VisualElement)Txt("", "h-dlg-t muted", pn)).name = "dn";
      var br = Div("h-btns", pn);
      // War and dungeon zones get a single button sending flag 0; elsewhere r1 sends flag 1 and r0
      // sends flag 0.
      if (dz != null) Btn(dz == "war" ? "Karargâhta Yeniden Başla" : "Girişte Yeniden Başla", "btn", () => Game.Send("revive", "here", 0), br).name = "r0";
      else { Btn("Burada Yeniden Başla", "btn", () => Game.Send("revive", "here", 1), br).name = "r1"; Btn("Köye Dön", "btn_gh", () => Game.Send("revive", "here", 0), br).name = "r0"; }
    }
    foreach (var nm in new[] { "r0", "r1" }) {
      var b = deathM.Q(nm); if (b == null) continue;
      // r0 counts down from respawn alone, while r1 adds REVIVE_HERE_MS minus RESPAWN_MS. With the
      // default values and respawn at -2000, r0 shows no count and is enabled, and r1 shows
      // ceil(3000/1000)=3.
      int rem = Mathf.CeilToInt((rs + (nm == "r1" ? rh - rd : 0)) / 1000f);
      b.SetEnabled(rem <= 0);
      // The first label text is kept in userData, so the count is appended to that base text
      // instead of stacking up.
      var l = b.Q<Label>(); string bs = (string)l.userData ?? (string)(l.userData = l.text);
      l.text = rem > 0 ? bs + " (" + rem + ")" : bs;
    }
    int ra = Mathf.Max(0, Mathf.CeilToInt((rs + rm) / 1000f));
    deathM.Q<Label>("dn").text = dz != null
      ? "Seçmezsen " + ra + " saniye sonra kendiliğinden başlarsın."
      : "Burada başlarsan canının %" + (KData.GetFloat("REVIVE_HERE_HP", .3f) * 100).ToString("0") + "'uyla kalkarsın. Seçmezsen " + ra + " saniye sonra köyüne dönersin.";
  }
  // ---------------- zone detection ----------------
  public void SetZone(string z) { zone = z; if (zoneT != null) zoneT.text = ZoneName(z); mmTex = null; }
  // ---------------- update ----------------
  void Update() {
    if (!active || root == null) return;
    var f = root.panel?.focusController?.focusedElement;
    // typing is set by the web HUD, open chat or rebinding, or when focus is on or inside a
    // TextField.
    typing = KWebHud.Typing || chatOpen || Rebinding || f is TextField || (f as VisualElement)?.GetFirstAncestorOfType<TextField>() != null;
    if (KWebHud.On) { PortraitTick(); return; }
    RebindTick();
    FpsTick();
    UpdateMapSelf();
    PortraitTick();
    Target();
    PartySel();
    Minimap();
    Toasts();
    DockState();
    float rt = Time.unscaledDeltaTime; hpBar?.Tick(rt); mpBar?.Tick(rt); tgtBar?.Tick(rt);
    // A non-negative debugHp replaces the player's HP in the vignette logic.
    float hp = debugHp >= 0 ? debugHp : Num(player["hp"]), mx = Mathf.Max(1, Num(player["maxHp"]));
    // low hp vignette
    bool low = GraphicsSettings.LowHp && !Bool(player["dead"]) && hp / mx < .3f;
    // LowAt marks when low HP began and resets to -1 when it ends, so the fade-in restarts on each
    // new episode.
    if (low && LowAt < 0) LowAt = Time.unscaledTime; else if (!low) LowAt = -1;
    float per = hp / mx < .15f ? .8f : 1.6f;
    // The vignette fades in over .4 s, then pulses between .55 and 1.0, on a .8 s period below 15%
    // HP and 1.6 s otherwise.
    float pw = low ? Mathf.Clamp01((Time.unscaledTime - LowAt) / .4f) * (.775f - .225f * Mathf.Cos((Time.unscaledTime - LowAt) * Mathf.PI * 2 / per)) : 0;
    lowHp.style.opacity = pw;
    if (lostTitle != null && lostEl == null) ShowLost();
  }
  void LateUpdate() { if (!active || root == null) return; Labels(); Numbers(); }
  void Target() {
    var ent = Game.target;
    // The window shows only for targets with HP, NPCs and nodes.
    bool show = ent && (ent.HasHp || ent.type == "npc" || ent.type == "node");
    Show(TargetWindow, show);
    if (!show) { tgtId = null; return; }
    string nm = ent.nameRich ?? EscapeText(ent.name); if (tgtN.text != nm) tgtN.text = nm;
    string lvl = ent.type is "npc" or "gate" or "node" || ent.lvl <= 0 ? "" : "Seviye " + ent.lvl;
    if (tgtL.text != lvl) { tgtL.text = lvl; Show(tgtL, lvl.Length > 0); }
    Show(tgtBar.fill.parent.parent, ent.HasHp);
    float tw = tgtBar.fill.parent.layout.width;
    // The bar adopts the measured layout width once that width is valid, positive and different
    // from the current one.
    if (!float.IsNaN(tw) && tw > 0 && !Mathf.Approximately(tw, tgtBar.Width)) { tgtBar.Width = tw; tgtBox.style.width = tw; tgtBar.Apply(); }
    tgtBar.Set(ent.hp / Mathf.Max(1, ent.maxHp), tgtId != ent.id);
    tgtT.text = FormatNumber(ent.hp) + " / " + FormatNumber(ent.maxHp);
    // Everything after this line runs once per new target id and rebuilds the action buttons.
    if (tgtId == ent.id) return; tgtId = ent.id;
    tgtAct.Clear();
    if (ent.type == "player" && !ent.isSelf) {
      var id = ent.id; var nm2 = ent.name; var pe = ent;
      var acts = new List<(string, Action)>();
      // A party invite is offered only to same-race players or in the "orta" zone, and a duel only
      // outside PvP zones.
      if (ent.race == Game.race || zone == "orta") acts.Add(("Partiye Davet", () => Game.Send("pinv", "id", id)));
      acts.Add(("Ticaret", () => Game.Send("treq", "id", id)));
      acts.Add(("Fısılda", () => OpenWhisper(nm2, true)));
      acts.Add(("Arkadaş", () => Game.Send("freq", "id", id)));
      acts.Add(("Bilgi", () => Game.Send("pinfo", "id", id)));
      if (!KData.IsPvp(zone ?? "")) acts.Add(("Düello", () => PlayerMenuDuel(pe)));
      for (int i = 0; i < acts.Count; i++) { var w = WebBtn(acts[i].Item1, tgtAct, acts[i].Item2, ".t-act .btn"); if (i < acts.Count - 1) w.style.marginRight = 5; }
    }
    Show(tgtAct, tgtAct.childCount > 0);
  }
  // ---------------- minimap ----------------
  void Minimap() {
    MinimapState st = default; st.Hud = this; st.Entity = Game.self;
    if (!st.Entity) return;
    posT.text = Mathf.RoundToInt(st.Entity.x) + ", " + Mathf.RoundToInt(st.Entity.z);
    clockT.text = DateTime.UtcNow.AddHours(3).ToString("HH:mm");
    // Position and clock update every frame, but the map is redrawn at most once every 0.05 s.
    if (Time.time - MinimapUpdatedAt < .05f) return;
    MinimapUpdatedAt = Time.time;
    var zd = StaticData["ZONES"]?[zone ?? ""]; if (zd == null) return;
    float size = Num(zd["size"], 400), half = size / 2;
    // The 170px view maps the whole zone onto its height; zones larger than 500 are zoomed 2.6x
    // and the rest 1.8x.
    st.Height = 170; st.Scale = st.Height / size; st.zoom = size > 500 ? 2.6f : 1.8f;
    if (mmZone != zone || mmTex == null) { mmZone = zone; mmTex = Resources.Load<Texture2D>("kweb/mmbase_" + zone); mmImg.image = mmTex; }
    mmImg.style.width = st.Height * st.zoom; mmImg.style.height = st.Height * st.zoom;
    // The offset centres the player. For size 400 (half 200, scale .425, zoom 1.8), a player at
    // x=0 gives 85-200*.425*1.8 = -68.
    mmImg.style.left = st.Height / 2 - (st.Entity.x + half) * st.Scale * st.zoom;
    mmImg.style.top = st.Height / 2 - (st.Entity.z + half) * st.Scale * st.zoom;
    // st.Index counts the dots used this frame. DrawDot advances it across the passes for NPCs and
    // gates, nodes, mobs and stones, other players, and party mates.
    st.Index = 0;
    foreach (var e in Game.ents.Values) if (e && !e.dying && (e.type == "npc" || e.type == "gate")) DrawDot(e.x, e.z, Hex(e.type == "gate" ? "#c9a8ff" : "#ffe08a"), 3.2f, false, ref st);
    foreach (var e in Game.ents.Values) if (e && !e.dying && e.type == "node") DrawDot(e.x, e.z, Hex(NodeCol(e.kind)), 1.6f, false, ref st);
    foreach (var e in Game.ents.Values) if (e && !e.dying && (e.type == "mob" || e.type == "stone"))
      DrawDot(e.x, e.z, Hex(e.kind == "monument" ? "#ff9a5a" : e.type == "stone" || e.kind == "stone" ? "#c050ff" : e.boss ? "#ff3a1a" : "#e04030"), e.kind == "monument" ? 6 : e.type == "stone" ? 4 : e.boss ? 6 : 2, false, ref st);
    foreach (var e in Game.ents.Values) if (e && !e.dying && e.type == "player" && !e.isSelf && !PartyMate(e.id)) DrawDot(e.x, e.z, KData.KingdomColor(e.race), 3f, false, ref st);
    foreach (var e in Game.ents.Values) if (e && !e.dying && e.type == "player" && !e.isSelf && PartyMate(e.id)) DrawDot(e.x, e.z, Hex("#7cf07a"), 4f, true, ref st);
    // Dots past this frame's count are hidden rather than removed, so the pool is reused.
    for (int i = st.Index; i < dots.Count; i++) Show(dots[i], false);
    mmArrow.style.rotate = new Rotate(Mathf.Rad2Deg * (-st.Entity.r + Mathf.PI));
  }
  /// <summary>
  /// Prefers the kweb skill art and falls back to the general skill icon when that load returns
  /// null.
  /// </summary>
  static Texture2D SkIcon(string key) => Resources.Load<Texture2D>("kweb/sk/" + key) ?? Icon("icons/skills/" + key);
  /// <summary>
  /// Unknown or missing professions fall back to the wood colour.
  /// </summary>
  static string NodeCol(string kind) => Str(StaticData["NODES"]?[kind ?? ""]?["prof"]) switch { "wood" => "#8acb6a", "mine" => "#c8d4e0", "herb" => "#ff9ad0", _ => "#8acb6a" };
}
