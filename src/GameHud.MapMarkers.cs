/*
 * Draws the mini-map's per-frame overlay labels (party members, quest markers and a searched
 * target), works out where quest targets are, builds the searchable target list, walks the player
 * to a chosen target, and renders the ground-chest and NPC windows. MapFindList turns MapFindItems
 * into result buttons; picking one sets mapFind, which UpdateMapSelf draws through MapFindPts and
 * MapGo uses as its destination. QuestTargets caches its result for half a second and depends on
 * QuestMarkKind, CampsOf and CampRegions. OpenBox records boxId and box so that BoxGone closes the
 * window only for the matching chest.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

public partial class GameHud : MonoBehaviour
{
    // ===== MİNİ HARİTA =====
    void UpdateMapSelf()
    {
        // Nothing is drawn without a map element, a shown map and a live self entity.
        if (mapEl == null || !Shown("map") || !Game.self) return;
        mapDyn?.MarkDirtyRepaint();
        // The counter restarts at zero each frame; the loop near the end hides every pooled label
        // from this index onward, so labels not reused this frame disappear.
        mapDynUsed = 0;
        // A missing party or member list yields an empty array, so no labels are drawn. Members in
        // other zones and the player themself are skipped.
        foreach (JToken m in (partyState?["members"] as JArray) ?? new JArray())
        {
            if (KData.Str(m["zone"], "") != zone || KData.Str(m["id"], "") == Game.selfId) continue;
            Game.ents.TryGetValue(KData.Str(m["id"], ""), out var e);
            // A live entity's position is preferred, and the member's reported x/z is the
            // fallback; with neither, the member gets no label.
            if (e || m["x"] != null)
            {
                var mp = MapPos(e ? e.x : KData.Num(m["x"]), e ? e.z : KData.Num(m["z"]));
                // The leader's name gets a crown prefix, and the label sits 10 units above the
                // point.
                DynText((KData.Str(m["id"], "") == KData.Str(partyState["leader"], "") ? "♛ " : "") + KData.Str(m["name"], ""), mp.x, mp.y - 10, 12, new Color32(184, 255, 176, 255), 1.5f);
            }
        }
        // |sin| lies in 0..1, so pulse runs from 0.45 to 1.0 and quest glyphs bob upward by 1.8 to
        // 4 units.
        float t = Time.unscaledTime, pulse = 0.45f + 0.55f * Mathf.Abs(Mathf.Sin(t * 5));
        foreach (var q in QuestTargets())
        {
            var mp = MapPos(q.x, q.z);
            // Finished targets are green and all others yellow. The glyph is ✓ for "done", ? for
            // "avail", and ! for everything else, such as "target".
            Color c = q.kind == "done" ? GREEN : (Color)new Color32(255, 216, 74, 255);
            DynText(q.kind == "done" ? "✓" : q.kind == "avail" ? "?" : "!", mp.x, mp.y + 10 - pulse * 4, 24, c, 2.5f).style.unityFontStyleAndWeight = FontStyle.Bold;
            if (q.label != null) DynText(q.label, mp.x, mp.y + 24, 12, c, 1.5f);
        }
        if (mapFind != null)
        {
            // The offset swings between 0 and 10 units.
            float blink = Mathf.Abs(Mathf.Sin(t * 6)) * 10;      // yukarı aşağı zıplayan etiket
            // An explicit name wins. Otherwise the leading bracket tag is stripped from the label,
            // so "[Işınlanma] Kapı" shows as "Kapı".
            string fl = KData.Str(mapFind["name"], Regex.Replace(KData.Str(mapFind["label"]), @"^\[[^\]]*\]\s*", ""));
            // Points outside the map by more than 20 are skipped. The bottom margin is 60 because
            // the label is drawn 40 to 50 units above its point and can still be visible.
            foreach (Vector2 gp in MapFindPts(mapFind)) { var mp = MapPos(gp.x, gp.y); if (mp.x < -20 || mp.x > mapN + 20 || mp.y < -20 || mp.y > mapN + 60) continue;
                DynText(fl, mp.x, mp.y - 40 - blink, 13, new Color32(255, 208, 192, 255), 1.75f); }
        }
        // bu karede kullanılmayanları gizle
        for (int k = mapDynUsed; k < mapDynLbl.Count; k++) UiKit.Show(mapDynLbl[k], false);
        if (Time.unscaledTime - mapAt > 2) mapAt = Time.unscaledTime;
    }
    /// <summary>Görev işaretçisi türü: "done" = hedef tamam (teslim), "avail" = sıradaki görev alınabilir,
    /// "" = işaret yok.</summary>
    string QuestMarkKind()
    {
        var q = Game.quests;
        // Without player data there is no marker.
        if (player == null || player.Count == 0) return "";
        var a = q?["active"];
        if (a != null && a.Type != JTokenType.Null)
        {
            var goal = StaticData["QUEST_BY_ID"]?[(string)a["id"]]?["goal"];
            // A "talk" goal counts as done at once. Otherwise the quest is done when progress n
            // reaches count, which defaults to 1: n=3 with count 5 gives "", and n=5 gives "done".
            return (string)goal?["type"] == "talk" || KData.Num(a["n"]) >= KData.Num(goal?["count"], 1) ? "done" : "";
        }
        var nq = NextQuest();
        // The next quest is offered only when its level is at most the player's level, which
        // defaults to 1.
        return nq != null && KData.Num(nq["lvl"]) <= KData.Num(player["level"], 1) ? "avail" : "";
    }
    List<QMark> QuestTargets()
    {
        // The same list instance is returned for 0.5 s, so callers share it and must not modify
        // it.
        if (qmCache != null && Time.unscaledTime - QuestMarkAt < 0.5f) return qmCache;
        QuestMarkAt = Time.unscaledTime;
        var outT = qmCache = new List<QMark>();
        JArray npcs = (JArray)StaticData["NPCS"] ?? new JArray();
        int race = Game.race;
        // An NPC with no race, or a null race, matches either race.
        bool raceOk(JToken n) => n["race"] == null || n["race"].Type == JTokenType.Null || (int)KData.Num(n["race"]) == race;
        string mk = QuestMarkKind();
        // While a hand-in or a new quest is pending, only elders are marked and goal targets are
        // not computed. In zone "orta", only the elder id matching the player's race is kept.
        if (mk != "")     // teslim noktası
        {
            foreach (JToken el in npcs) if ((string)el["zone"] == zone && (string)el["type"] == "elder")
                if (!(zone == "orta" && (string)el["id"] != (race == 0 ? "n_w_elder" : "n_e_elder")))
                    outT.Add(new QMark { x = KData.Num(el["x"]), z = KData.Num(el["z"]), kind = mk, label = (string)el["name"] });
            return outT;
        }
        var qActive = Game.quests?["active"];
        // With no active quest, the list stays empty.
        if (qActive == null || qActive.Type == JTokenType.Null) return outT;
        var q = StaticData["QUEST_BY_ID"]?[(string)qActive["id"]];
        var goal = q?["goal"];
        string gt = (string)goal?["type"];
        // Matching camps are merged into region centres, so twin camps give one marker.
        if (gt == "kill" || gt == "gather" || gt == "loot")                           // kamp alanları
        {
            foreach (var r in CampRegions(CampsOf(zone, KData.Str(goal["kind"], ""))))
                outT.Add(new QMark { x = r.x, z = r.y, kind = "target" });
        }
        if (gt == "craft")                                                            // göreve uygun zanaatkar(lar)
        {
            string prof = (string)goal["prof"];
            // Any profession other than "alch" or "cook" maps to "crafter".
            string want = prof == "alch" ? "alchemist" : prof == "cook" ? "cook" : "crafter";
            foreach (JToken el in npcs) if ((string)el["zone"] == zone && (string)el["type"] == want && raceOk(el))
                    outT.Add(new QMark { x = KData.Num(el["x"]), z = KData.Num(el["z"]), kind = "target", label = (string)el["name"] });
        }
        if (gt == "upgrade")                                                          // demirci
        {
            foreach (JToken el in npcs) if ((string)el["zone"] == zone && (string)el["type"] == "smith")
                    outT.Add(new QMark { x = KData.Num(el["x"]), z = KData.Num(el["z"]), kind = "target" });
        }
        if (gt == "res")                                                              // toplama yeri — en yakın 4 kaynak
        {
            string item = (string)goal["item"];
            // Node kinds match either on the item they give or, for "fish", on the node's fish
            // flag.
            var kinds = new HashSet<string>(((JObject)StaticData["NODES"]).Properties().Where(p => item == "fish" ? KData.Bool(p.Value["fish"]) : (string)p.Value["item"] == item).Select(p => p.Name));
            // Distance is measured from the player, or from the origin when there is no self
            // entity.
            var me0 = Game.self ? Game.self.Position : Vector2.zero;
            // Only the four nodes nearest the player are marked.
            foreach (JToken n in ((JArray)MapData(zone)["nodes"] ?? new JArray()).Where(n => kinds.Contains((string)n["kind"]))
                .OrderBy(n => Vector2.Distance(new Vector2(KData.Num(n["x"]), KData.Num(n["z"])), me0)).Take(4))
                outT.Add(new QMark { x = KData.Num(n["x"]), z = KData.Num(n["z"]), kind = "target" });
        }
        if (gt == "stone")                                                            // mühür taşı — her taş işaretli
        {
            // Stones are shown only when the stored stone list belongs to this zone. Each entry is
            // [x, z, level].
            if ((string)stones?["zone"] == zone) foreach (JToken st in (JArray)stones["list"] ?? new JArray())
                outT.Add(new QMark { x = KData.Num(st[0]), z = KData.Num(st[1]), kind = "target", label = "Mühür Taşı Sv" + KData.Num(st[2]) });
        }
        // The boss marker appears only inside the dungeon, at its arena position.
        if (gt == "boss" && zone == "dungeon")
        { var DARENA = KData.Zone("dungeon")?["arena"]; outT.Add(new QMark { x = KData.Num(DARENA?["x"]), z = KData.Num(DARENA?["z"]), kind = "target", label = "Zorgath" }); }
        return outT;
    }
    /// <summary>Kampları gruplar (ikiz çifti = aynı ad tek grup) ve her grubun merkezini döndürür.</summary>
    static List<Vector2> CampRegions(IEnumerable<JToken> cs)
    {
        // The grouping key is twinOf, or else the name with a trailing " A" removed. Camps at
        // (10,0) and (20,4) with the same key give one centre at (15,2).
        var g = new Dictionary<string, List<JToken>>();
        foreach (var c in cs)   // ikiz çifti (aynı ad) tek bölge
        { string key = (string)c["twinOf"] ?? Regex.Replace(KData.Str(c["name"], ""), " A$", ""); if (!g.TryGetValue(key, out var cs0)) g[key] = cs0 = new List<JToken>(); cs0.Add(c); }
        return g.Values.Select(l => new Vector2(l.Average(c => KData.Num(c["x"])), l.Average(c => KData.Num(c["z"])))).ToList();
    }
    /// <summary>
    /// Keeps the zone's camps whose minion or chief is the given kind.
    /// </summary>
    static List<JToken> CampsOf(string z, string kind)
        => ((JArray)StaticData["MOB_CAMPS"]?[z] ?? new JArray()).Where(c => (string)c["minion"] == kind || (string)c["chief"] == kind).ToList();

    /// <summary>Haritada aranabilir hedefler.</summary>
    List<JObject> MapFindItems()
    {
        var outC = new List<JObject>();
        int r = Game.race;
        JArray npcs = (JArray)StaticData["NPCS"] ?? new JArray();
        foreach (JToken n in npcs) if ((string)n["zone"] == zone)
                if (n["race"] == null || n["race"].Type == JTokenType.Null || (int)KData.Num(n["race"]) == r)
                    outC.Add(new JObject { ["label"] = (string)n["name"], ["x"] = n["x"], ["z"] = n["z"],
                        ["npc"] = (string)n["id"] });
        // mob arama: bir mob bu bölgede kaç kampta varsa hepsi tek kayıtta toplanır
        var mobCamps = new Dictionary<string, List<JToken>>();
        // Distinct() keeps a camp whose minion and chief are the same mob from being counted
        // twice. Only keys found in MOBS become entries.
        foreach (JToken c in (JArray)StaticData["MOB_CAMPS"]?[zone] ?? new JArray())
            foreach (string k in new[] { KData.Str(c["minion"], ""), KData.Str(c["chief"], "") }.Distinct())
                if (!ReferenceEquals(StaticData["MOBS"]?[k], null))
                { if (!mobCamps.TryGetValue(k, out var l)) mobCamps[k] = l = new List<JToken>(); if (!l.Contains(c)) l.Add(c); }
        foreach (var kv in mobCamps)
        {
            var key = kv.Key; var cs = kv.Value;
            // A camp where the mob is only the chief counts one level higher. Camps at level 3 as
            // minion and level 5 as chief give 3 and 6, labelled "Sv3–6".
            var lvls = cs.Select(c => KData.Num(c["lvl"]) + ((string)c["chief"] == key && (string)c["minion"] != key ? 1 : 0)).ToList();
            float lo = lvls.Min(), hi = lvls.Max();
            string name = (string)StaticData["MOBS"][key]["name"];
            // pts holds the region centres used for drawing, and camps holds the raw camp
            // positions that MapGo picks the nearest of. x/z come from the first camp.
            var pts = new JArray(CampRegions(cs).Select(p => new JArray(p.x, p.y)));
            outC.Add(new JObject { ["label"] = "[Canavar] " + name + " · Sv" + (lo == hi ? lo.ToString() : lo + "–" + hi),
                ["name"] = name, ["pts"] = pts, ["camps"] = new JArray(cs.Select(c => new JArray(c["x"], c["z"]))), ["x"] = cs[0]["x"], ["z"] = cs[0]["z"] });
        }
        // Extras are cloned so list entries don't alias the zone's stored map data.
        foreach (JToken p in (JArray)MapData(zone)["extra"] ?? new JArray()) outC.Add((JObject)p.DeepClone());
        // Gates are listed per race, indexed by the race number.
        foreach (JToken g in (JArray)KData.PerZone(zone)?["gates"]?[r] ?? new JArray()) outC.Add(new JObject
        { ["label"] = "[Işınlanma] " + KData.Str(g["name"], "Kapı"), ["x"] = g["x"], ["z"] = g["z"] });
        // Bridge numbers cycle 1 to 3: ci 0..5 gives 1,2,3,1,2,3.
        int ci = 0; foreach (JToken cp in (JArray)MapData(zone)["cross"] ?? new JArray())                  // geçit noktaları
        { outC.Add(new JObject { ["label"] = $"[Balık] {KData.Str(cp["stream"])} köprüsü {ci % 3 + 1}", ["x"] = cp["x"], ["z"] = cp["z"] }); ci++; }
        return outC;
    }
    /// <summary>Bir kaydın haritadaki odakları: kamp grubunda bölge merkezleri, diğerlerinde tek nokta.</summary>
    IEnumerable<Vector2> MapFindPts(JObject f)
    {
        // A grouped entry yields every region centre; any other entry yields its single x/z point.
        if (f["pts"] is JArray pts) foreach (JToken p in pts) yield return new Vector2(KData.Num(p[0]), KData.Num(p[1]));
        else yield return new Vector2(KData.Num(f["x"]), KData.Num(f["z"]));
    }
    void MapFindList(bool open)
    {
        if (mapList == null) return;
        string q = (mapQ.value ?? "").Trim().ToLower(new CultureInfo("tr-TR"));
        // Seçili hedefin tam adı kutudayken süzme yapılmaz — liste yine hepsini gösterir.
        if (mapFind != null && mapQ.value == KData.Str(mapFind["label"], "")) q = "";
        var items = MapFindItems().Where(x => q == "" || KData.Str(x["label"], "").ToLower(new CultureInfo("tr-TR")).Contains(q)).ToList();
        mapList.Clear();
        // The first button clears the selection and is highlighted when nothing is selected. Every
        // choice rebuilds the list closed.
        AddResult("(Gösterme)", mapFind == null, () => { mapFind = null; mapQ.value = ""; MapFindList(false); });
        foreach (JObject it in items)
        {
            var t = KData.Str(it["label"], "");
            // Choosing an item puts its full label in the box, which the check above then ignores
            // as a filter.
            AddResult(t, mapFind != null && KData.Str(mapFind["label"], "") == t, () => { mapFind = it; mapQ.value = t; MapFindList(false); });
        }
        UiKit.Show(mapList, open);

        void AddResult(string t, bool sel, Action act)
        {
            // Font size and wrapping let long labels fit the list.
            var b = UiKit.Btn(t, "btn", act, mapList, "n-b");
            b.style.fontSize = 10; b.style.whiteSpace = WhiteSpace.Normal;
            if (sel) b.style.color = new Color(1f, 0.82f, 0.29f);
        }
    }
    /// <summary>Seçili hedefe yürüt: NPC ise otomatik konuşma, değilse (öğe kaynağı/kamp/giriş) o noktaya.</summary>
    void MapGo()
    {
        var f = mapFind; if (f == null || !Game.self) return;
        var k = new UnityEngine.Vector2(KData.Num(f["x"]), KData.Num(f["z"]));
        // gruplanmış hedef (kamp): en yakın kamp noktasına gidilir
        var camps = f["camps"] as JArray;
        // For camp groups, the destination is the camp point nearest the player.
        if (camps != null && camps.Count > 0) k = camps.Select(c => new UnityEngine.Vector2(KData.Num(c[0]), KData.Num(c[1]))).OrderBy(p => UnityEngine.Vector2.Distance(p, Game.self.Position)).First();
        // An NPC target walks and talks only if its entity currently exists; otherwise the player
        // walks to the point. CloseWindows is a separate statement, so it runs in both cases.
        if (f["npc"] != null && Game.ents.TryGetValue(KData.Str(f["npc"], ""), out var e) && e) Game.GoNpc(e);   // NPC seçiliyse otomatik konuş
        else Game.WalkTo(k); CloseWindows();
    }

    public static void ForgetMaps() { }

    /// <summary>Yerdeki sandık: her satıra tıklayınca o girdi alınır, "Hepsini Al" her şeyi toplar.</summary>
    public void OpenBox(JObject m)
    {
        var items = (JArray)m["entries"] ?? new JArray();          // akçe payı da bir girdi olarak gelir
        string id = (string)m["id"];
        // An empty chest is handled as already gone.
        if (items.Count == 0) { BoxGone(id); return; }
        boxId = id; box = m;
        // An existing box window is reused and retitled; otherwise a new one is created.
        var bw = wins.TryGetValue("box", out var bwEl) ? bwEl : Win("box", 360, UiKit.ScreenWidth / 2f + 120, UiKit.ScreenHeight * 0.3f, KData.Bool(m["gold"]) ? "Altın Sandık" : "Sandık");
        UiKit.SetTitle(bw, KData.Bool(m["gold"]) ? "Altın Sandık" : "Sandık"); bw.Clear();
        for (int i = 0; i < items.Count; i++)
        {
            // ii is copied per iteration so each row's callback sends its own index.
            var e = items[i]; int ii = i;
            VisualElement row;
            // A positive akce value marks the currency share, shown as a coin row instead of an
            // item.
            if (KData.Num(e["akce"]) > 0)
            {
                row = UiKit.Div("n-row box-r", bw);
                var slot = UiKit.Slot(row, 0, "n-ri"); UiKit.Img("icons/ui/coin", "box-coin", slot);
                UiKit.Txt("<color=#ffd84a><b>" + FormatNumber(KData.Num(e["akce"])) + " " + Cur + "</b></color>", "n-row-n", row, "nunito", 800);
            }
            else
            {
                var item = e["item"] as JObject; var d = ItemDefinition(item); string slot2 = KData.Str(d?["slot"]);
                string sub = slot2.Length > 0 ? KData.Str(StaticData["SLOT_NAMES"]?[slot2], "") + " · Seviye " + KData.Num(d["lvl"]) : "";
                string us = UsersText(KData.Str(item?["id"], ""));      // sınıf notu — yeşil = senin kullanabileceğin, kırmızı = başkası
                // The class note is green when the player's class is among the item's users, red
                // otherwise.
                if (us.Length > 0) sub += " · <color=" + (KData.Strs(d?["users"]).Contains(Game.ClassId) ? "#9be37a" : "#ff8a6a") + ">" + us + "</color>";
                row = Row(bw, item, sub, null, null, true);
                row.AddToClassList("box-r");
            }
            row.pickingMode = PickingMode.Position;
            // Only the primary button takes the entry, by its index in this list.
            row.RegisterCallback<PointerDownEvent>(ev => { if (ev.button == 0) { Game.Send("take", new object[] { "id", id, "i", ii }); KAudio.Instance?.Play("click", 0.5f, 1, 40); } });
        }
        // Index -1 asks for every entry.
        UiKit.Btn("Hepsini Al", "btn", () => Game.Send("take", new object[] { "id", id, "i", -1 }), bw, "n-wide");
    }
    /// <summary>Açık sandık artık yok: eldeki pencereyi kapat.</summary>
    public void BoxGone(string id) { if (boxId != id) return; boxId = null; box = null; Close("box"); }
    string Cur => KData.Currency;
    long Akce => (long)KData.Num(player?["akce"]);
    /// <summary>
    /// A missing inventory gives a new empty array on each access.
    /// </summary>
    JArray InvArr => (JArray)inv?["inv"] ?? new JArray();

    public JArray InvList => InvArr;

    // ===== NPC PENCERELERİ =====
    public void OpenNpc(string type, string name, Entity n)
    {
        // When the web HUD is on, it handles the NPC, and nothing here opens.
        if (KWebHud.On) { if (n) KWebHud.OpenNpc(n); return; }   // web arayüzü açıkken menüyü o açar
        CloseWindows(); npcType = type; npcName = name; npcKey = null; upLastKind = null;
        // For listed NPC types, the inventory opens on the right and the NPC window is placed to
        // its left, no closer to the edge than 20; otherwise the NPC window is centred.
        bool side = KArgs.Contains(NPC_SIDE_INV, type);
        if (side) { winSide["inv"] = "right"; OpenInv(); }
        float NW = 490;
        var win = Win("npc", NW, side ? Mathf.Max(20, UiKit.ScreenWidth - 286 - 446 - NW - 16) : UiKit.ScreenWidth / 2f - NW / 2, 96, name ?? "NPC");
        var scroll = new ScrollView(); scroll.AddToClassList("kscroll"); scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden; scroll.AddToClassList("n-scroll"); scroll.style.maxHeight = UiKit.ScreenHeight - 160;
        win.Add(scroll); npcBody = scroll.contentContainer;
        // Cached market and bank data are cleared before requesting, so the first render does not
        // show stale contents.
        if (type == "market") { market = null; Game.Send("mlist"); }
        if (type == "bank") { bankData = null; Game.Send("bank"); }
        RenderNpc(true);
    }
    /// <summary>
    /// Clears NPC state, any pending upgrade and the selected market sale index.
    /// </summary>
    void NpcClosed() { npcType = null; npcBody = null; upBusy = false; mSellI = -1; }
}
