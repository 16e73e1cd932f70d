/*
 * Draws the HUD layers that follow the world: name tags with health bars and speech bubbles,
 * floating combat numbers, the quest tracker, and small animations for skill slots, potion slots,
 * the exp bar, the mail button and quest banners. Labels and Numbers both turn world positions
 * into panel coordinates through Game.cam and stop early when there is no camera or attached
 * panel. Tags are kept per entity in the tags dictionary and reused, and a used flag marks which
 * ones were drawn in the current pass. Number queues NumFx entries, and Numbers moves them and
 * removes them after 1.1 seconds. SetQuests compares the new quest state with the previous one to
 * fire banners and a sound, then RenderQuests rebuilds the tracker body that BuildQuestPanel
 * created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

// Canlı oyun HUD'u

public partial class GameHud : MonoBehaviour
{
    /// <summary>
    /// Cached elements for one entity's nameplate. key and bkey hold the last name and bubble text
    /// written, so labels are only reassigned when the text changes.
    /// </summary>
    class Tag { public VisualElement Element, Bubble; public Label Name, BubbleText; public VisualElement hp, HpFill; public Label GuildMark; public bool used; public string key, bkey; }
    // Uçan sayılar
    class NumFx { public Entity Entity; public Label Label; public float Time; public float DeltaX, OriginX, OriginY; public Vector3 Anchor2; }

    /// <summary>
    /// Each call clears every used flag, then updates tags for entities in range and on screen. A
    /// final sweep hides tags that were not touched and removes the tags of destroyed entities.
    /// </summary>
    void Labels()
    {
        var cam = Game.cam;
        var panel = root.panel;
        if (!cam || panel == null) return;
        foreach (var tg in tags.Values) tg.used = false;
        foreach (var e in Game.ents.Values)
        {
            // Relies on Unity's bool conversion, so destroyed entities are skipped as well as null
            // ones.
            if (!e || e.dying || e.type == "door") continue;
            // Kapıların etiketi yok
            var wp = e.transform.position + Vector3.up * e.tagH;
            // Entities more than 70 units from the camera get no tag this frame, and the sweep at
            // the end hides theirs.
            if (Vector3.Distance(wp, cam.transform.position) > 70f) continue;
            var v = cam.WorldToViewportPoint(wp);
            // v.z < 0 means the point is behind the camera. The 10% margin past each viewport edge
            // keeps tags alive just off screen.
            if (v.z < 0 || v.x < -0.1f || v.x > 1.1f || v.y < -0.1f || v.y > 1.1f) continue;
            Vector2 sp = RuntimePanelUtils.CameraTransformWorldToPanel(panel, wp, cam);
            // On first sight the tag, name label, health bar and fill are built in tagLayer. The
            // bar exists for every type and is only shown or hidden later.
            if (!tags.TryGetValue(e, out var tg))
            {
                tg = new Tag { Element = IgnorePicking(UiKit.Div("h-tag", tagLayer)) };
                tg.Name = IgnorePickingLabel(UiKit.Txt("", "h-tag-n", tg.Element, "nunito", 600));
                tg.hp = IgnorePicking(UiKit.Div("h-tag-hp", tg.Element));
                tg.HpFill = IgnorePicking(UiKit.Div("h-tag-f", tg.hp));
                tags[e] = tg;
            }
            tg.used = true; UiKit.Show(tg.Element, true);
            // nameRich is used as rich text as it stands, while the plain name is escaped first.
            var nm = e.nameRich ?? EscapeText(e.name);
            string inner;
            if (e.type == "player")
            {
                if (e.mate && !e.isSelf) nm = "<color=#7cf07a>★</color> " + nm;
                var sb = new System.Text.StringBuilder();
                // Player text is several lines: an optional party-seeking line, an optional guild
                // line, then level, a crown for party leaders and an underlined name for guild
                // leaders.
                if (e.seek) sb.Append(string.IsNullOrEmpty(e.seekTitle) ? "<size=11.7><b><color=#7cf07a>Parti Arıyor</color></b></size>\n" : "<size=11.7><b><color=#7cf07a>Üye Aranıyor: " + EscapeText(e.seekTitle) + "</color></b></size>\n");
                if (!string.IsNullOrEmpty(e.guild)) sb.Append("<size=12.7><b><color=#ff4a3a>«" + EscapeText(e.guild) + "»</color></b></size>\n");
                sb.Append($"Lv{e.lvl} ");
                if (e.plead) sb.Append("<color=#ffd84a>♛</color>");
                sb.Append(e.gLead ? "<u>" + nm + "</u>" : nm);
                if (e.ghost) sb.Append(" <color=#99aabb>(gizli)</color>");
                inner = sb.ToString();
            }
            else if (e.type == "node") inner = nm;
            else if (e.type == "npc" || e.type == "ground" || e.type == "gate" || e.type == "sign") inner = nm;
            else inner = $"{nm} <alpha=#C0>Lv{e.lvl}";
            // The current target gets the marker prefix whatever its type.
            if (e == Game.target) inner = "<color=#ffe08a>▼ </color>" + inner;
            // Text, colour and font size are only written when the composed string changes, which
            // avoids restyling every frame.
            if (tg.key != inner)
            {
                tg.key = inner;
                tg.Name.text = inner;
                tg.Name.style.color = KData.Hex(e.type == "mob" ? "#f0d9b0" : (e.type == "metin" || e.type == "stone") ? "#d79cff" : e.type == "node" ? "#e8dcc0" : "#ffffff");
                tg.Name.style.fontSize = e.type == "node" ? 11.66f : 13.78f;
            }
            // GM üstü yazısı
            if (e.type == "player" && e.IsGameMaster && tg.GuildMark == null)
            {
                // The GM label is built once per tag and inserted as the first child so it sits
                // above the name. Later frames only show or hide it.
                tg.GuildMark = IgnorePickingLabel(UiKit.Txt("GM", null, null, "cinzel", 700));
                tg.Element.Insert(0, tg.GuildMark);
                tg.GuildMark.style.fontSize = 23.32f;
                tg.GuildMark.style.color = UiKit.Hex("#ffd84a");
                tg.GuildMark.style.letterSpacing = 2f;
                tg.GuildMark.style.marginBottom = 2f;
                tg.GuildMark.style.unityTextAlign = TextAnchor.MiddleCenter;
                tg.GuildMark.style.unityTextOutlineColor = UiKit.Hex("#6a3a08");
                tg.GuildMark.style.unityTextOutlineWidth = 0.08f;
                tg.GuildMark.style.textShadow = new TextShadow { offset = Vector2.zero, blurRadius = 8, color = new Color(1f, 0.67f, 0.12f, 0.95f) };
            }
            if (tg.GuildMark != null)
            {
                UiKit.Show(tg.GuildMark, e.IsGameMaster);
                // The offset moves between 0 px (cos = 1) and -6 px (cos = -1), so the label bobs
                // upward from its rest position.
                tg.GuildMark.style.translate = new StyleTranslate(new Translate(0f, -3f + 3f * Mathf.Cos(Time.unscaledTime * Mathf.PI * 2f / 2.2f)));   // 2.2 sn periyot
            }
            tg.Element.style.left = sp.x; tg.Element.style.top = sp.y;
            // No health bar for npc, ground, gate, node or sign. Other non-players show it when
            // damaged or targeted, and players show it for everyone except the local player. A
            // full-health mob that is not targeted has no bar.
            bool nh = e.type != "npc" && e.type != "ground" && e.type != "gate" && e.type != "node" && e.type != "sign" && (e.type != "player" ? (e.hp < e.maxHp || e == Game.target) : !e.isSelf);
            UiKit.Show(tg.hp, nh);
            // Max(1, maxHp) avoids dividing by zero. hp 30 of maxHp 120 gives a 25% fill.
            if (nh) tg.HpFill.style.width = Length.Percent(100f * Mathf.Clamp01(e.hp / Mathf.Max(1f, e.maxHp)));
            // Söz balonu
            if (e.bubble != null && Time.time < e.bubbleUntil)
            {
                // The bubble is created on demand directly in tagLayer, outside the tag element,
                // so it is positioned on its own.
                if (tg.Bubble == null) { tg.Bubble = IgnorePicking(UiKit.Div("h-bub", tagLayer)); tg.BubbleText = IgnorePickingLabel(UiKit.Txt("", "h-bub-t", tg.Bubble, "nunito", 700)); }
                if (tg.bkey != e.bubble) { tg.bkey = e.bubble; tg.BubbleText.text = EscapeText(e.bubble); }
                UiKit.Show(tg.Bubble, true);
                // layout.height is NaN before the first layout pass, so 30 is used until it is
                // measured. The bubble's bottom edge sits 30 px above the tag anchor.
                float bh = float.IsNaN(tg.Bubble.layout.height) ? 30 : tg.Bubble.layout.height;
                tg.Bubble.style.left = sp.x; tg.Bubble.style.top = sp.y - 30f - bh;
            }
            else if (tg.Bubble != null) UiKit.Show(tg.Bubble, false);
        }
        // ToList takes a snapshot because tags is changed inside the loop. Destroyed keys are
        // removed, while live entities out of view keep their hidden tag for reuse.
        foreach (var e in tags.Where(x => !x.Value.used || !x.Key).Select(x => x.Key).ToList())
        {
            var tg = tags[e];
            if (!e) { tg.Element.RemoveFromHierarchy(); tg.Bubble?.RemoveFromHierarchy(); tags.Remove(e); continue; }
            UiKit.Show(tg.Element, false); if (tg.Bubble != null) UiKit.Show(tg.Bubble, false);
        }
    }

    /// <summary>
    /// Spawns one floating number above an entity. If more than 0.45 s has passed since its last
    /// number, the slot counter resets. Slots cycle 0–3 with offsets (0,0), (26,20), (-26,40) and
    /// (26,60), so bursts of numbers fan out instead of stacking.
    /// </summary>
    public void Number(Entity e, string d, string cls)
    {
        if (!e || tagLayer == null) return;
        if (Time.time - e.numAt > 0.45f) e.numSlot = 0;
        e.numAt = Time.time;
        int slot = e.numSlot++ % 4;
        var l = IgnorePickingLabel(UiKit.Txt(d, "h-num", tagLayer, "baloo", 800));
        // cls picks the colour, and only crit also gets the larger font.
        l.style.color = KData.Hex(cls == "crit" ? "#ffb020" : cls == "taken" ? "#ff5a4a" : cls == "heal" ? "#6aff7a" : "#ffffff");
        l.style.fontSize = cls == "crit" ? 30 : 22;
        // DeltaX is a random sideways drift within ±20 px. Anchor2 stores the head position so the
        // number can finish even if the entity is gone.
        nums.Add(new NumFx { Entity = e, Label = l, Time = Time.time, DeltaX = (UnityEngine.Random.value - 0.5f) * 40f,
                            OriginX = slot == 0 ? 0 : slot % 2 == 1 ? 26 : -26, OriginY = slot * 20, Anchor2 = e.transform.position + Vector3.up * e.tagH });
    }

    /// <summary>
    /// Walks the list backwards so RemoveAt does not skip entries. p is the age divided by the 1.1
    /// s lifetime.
    /// </summary>
    void Numbers()
    {
        var cam = Game.cam;
        var panel = root.panel;
        if (!cam || panel == null) return;
        for (int i = nums.Count - 1; i >= 0; i--)
        {
            NumFx n = nums[i];
            float p = (Time.time - n.Time) / 1.1f;
            if (p >= 1f) { n.Label.RemoveFromHierarchy(); nums.RemoveAt(i); continue; }
            // Follows the entity while it exists; otherwise the last stored anchor is kept.
            if (n.Entity) n.Anchor2 = n.Entity.transform.position + Vector3.up * n.Entity.tagH;
            Vector3 v = cam.WorldToViewportPoint(n.Anchor2);
            // Behind the camera the label is only hidden, and its lifetime keeps running.
            if (v.z < 0f) { UiKit.Show(n.Label, false); continue; }
            UiKit.Show(n.Label, true);
            Vector2 sp = RuntimePanelUtils.CameraTransformWorldToPanel(panel, n.Anchor2, cam);
            // Over its life the number rises 50 px and drifts DeltaX. Opacity is 1 - p², so at p =
            // 0.5 it is 0.75.
            n.Label.style.left = sp.x + n.OriginX + n.DeltaX * p;
            n.Label.style.top = sp.y - 40 - n.OriginY - p * 50f;
            n.Label.style.opacity = 1 - p * p;
        }
    }

    // ---------------------------------------------------------------- görev takibi
    // Gerçek CSS yerleşimini ölçüp aynısını kuruyoruz (sabit piksel yok).
    void BuildQuestPanel()
    {
        // The panel's position and size come from rects measured by GetWebRect. The right offset
        // is 1600 minus the rect's right edge.
        Rect tr = GetWebRect(".qtrack");
        qtPnl = UiKit.Div(null, root); qtPnl.pickingMode = PickingMode.Position;
        qtPnl.style.position = Position.Absolute;
        qtPnl.style.right = 1600f - tr.xMax; qtPnl.style.top = tr.y; qtPnl.style.width = tr.width;
        Rect bar = GetWebRect(".qtrack .qt-bar");
        float inset = bar.x - tr.x;   // .qtrack padding'i
        qtPnl.style.paddingLeft = qtPnl.style.paddingRight = qtPnl.style.paddingTop = qtPnl.style.paddingBottom = inset;
        WSkin(qtPnl, "qt", 20f, 0f);
        var qtBar = UiKit.Div(null, qtPnl);
        qtBar.style.height = bar.height; qtBar.pickingMode = PickingMode.Ignore;
        WSkin(qtBar, "qt_bar", 4f, 0f);
        Rect ttl = GetWebRect(".qtrack .qt-bar span");
        // The title label's width is fixed at 120, while its position and height come from the
        // measured span.
        Abs(WTxt(".qtrack .qt-bar span", qtBar, "Görevler", TextAnchor.MiddleLeft), ttl.x - bar.x, ttl.y - bar.y, 120f, ttl.height);
        Rect fd = GetWebRect(".qtrack .qt-fold");
        qtFold = UiKit.Div(null, qtBar);
        Abs(qtFold, fd.x - bar.x, fd.y - bar.y, fd.width, fd.height);
        WHover(qtFold, "qt_fold", "qt_fold_h");
        qtFold.tooltip = "Görev panelini aç / kapat";
        // İçerik alanı — dolgu .qt-body ile .qt-h arasındaki farktan, alttan 8 px
        Rect body = GetWebRect(".qtrack .qt-body"), head = GetWebRect(".qtrack .qt-h");
        qtBody = UiKit.Div(null, qtPnl); qtBody.pickingMode = PickingMode.Position;
        // Body padding is the head's offset inside the body, so the lines line up with the
        // measured layout.
        qtBody.style.paddingLeft = qtBody.style.paddingRight = head.x - body.x;
        qtBody.style.paddingTop = head.y - body.y;
        qtBody.style.paddingBottom = 8f;
        // The fold button flips qtFolded, hides or shows the body, and turns the button -90
        // degrees while folded.
        UiKit.Click(qtFold, () => { qtFolded = !qtFolded; UiKit.Show(qtBody, !qtFolded); qtFold.style.rotate = new Rotate(qtFolded ? -90 : 0); });
        // Sürükle: başlık çubuğundan; katlama düğmesi hariç. Sıfırlayınca ilk konuma döner.
        Rect qr = tr;
        qtBar.tooltip = "Sürükleyerek taşı · çift tık: yerine koy";
        // The panel is dragged by its title bar, and its position is stored under the given key.
        // The reset callback restores the measured position, and drags that start on the fold
        // button or its direct children are ignored.
        WebDrag(qtPnl, qtBar, "kz_qtpos", () => { qtPnl.style.right = 1600f - qr.xMax; qtPnl.style.top = qr.y; },
            t => t == qtFold || t.parent == qtFold);
        // The panel stays hidden until RenderQuests has content to show.
        UiKit.Show(qtPnl, false);
    }

    /// <summary>
    /// On the first call there is no previous state, so it only renders. Later calls compare the
    /// old state with the new one before rendering.
    /// </summary>
    public void SetQuests(JObject m)
    {
        var old = quests; quests = m;
        if (old != null)
        {
            var na = m["active"] as JObject;
            var qd = na != null ? StaticData["QUEST_BY_ID"]?[KData.Str(na["id"])] : null;
            var oa = old["active"] as JObject;
            if (qd != null && KData.Str(qd["goal"]?["type"]) != "talk" && oa != null &&
                KData.Str(oa["id"]) == KData.Str(na["id"]))
            {
                float need = KData.Num(qd["goal"]["count"]);
                // A completion banner fires only when the same non-talk quest crosses its goal.
                // With count 10, going from n 9 to n 10 fires it, and going from 10 to 11 does
                // not.
                if (KData.Num(oa["n"]) < need && KData.Num(na["n"]) >= need)
                    QuestBanner("Görev Tamamlandı!", KData.Str(qd["name"]) + " — ödülün için " + ToDative(TurnIn(qd)) + " dön");
            }
            var oldDone = KData.Strs(old["done"]);
            // Each quest id that is new in the done list produces a reward banner.
            foreach (var id in KData.Strs(m["done"])) if (!oldDone.Contains(id)) QuestBanner("Görev Ödülü Alındı", KData.Str(StaticData["QUEST_BY_ID"]?[id]?["name"]));
            // The accept sound plays when the active id differs from the previous one, including
            // when there was no active quest before.
            if (na != null && KData.Str(oa?["id"]) != KData.Str(na["id"])) KAudio.Instance?.Play("quest_accept");   // kabul sesi
        }
        RenderQuests();
    }

    /// <summary>
    /// Compares positions in the QUESTS array. Returns false when q8 is absent, and a quest that is
    /// not found gets index -1, which is below q8.
    /// </summary>
    bool CastleQuest(JToken q)      // q8 ve sonrasındaki görevler kale görevleridir
    {
        var arr = StaticData["QUESTS"] as JArray;
        if (arr == null || q == null) return false;
        int qi = arr.IndexOf(arr.FirstOrDefault(x => KData.Str(x["id"]) == KData.Str(q["id"])));
        int q8 = arr.IndexOf(arr.FirstOrDefault(x => KData.Str(x["id"]) == "q8"));
        return q8 >= 0 && qi >= q8;
    }
    /// <summary>
    /// Castle quests are handed in to the castle elder, other quests to the regular elder. Both
    /// tables are keyed by Game.race.
    /// </summary>
    string TurnIn(JToken q) { var tbl = CastleQuest(q) ? StaticData["CASTLE_ELDER"] : StaticData["ELDER_NAME"]; return KData.Str(tbl?[Game.race]); }
    /// <summary>
    /// Unlike TurnIn, q8 itself is given by the regular elder even though it counts as a castle
    /// quest.
    /// </summary>
    string Giver(JToken q) { var tbl = CastleQuest(q) && KData.Str(q["id"]) != "q8" ? StaticData["CASTLE_ELDER"] : StaticData["ELDER_NAME"]; return KData.Str(tbl?[Game.race]); }
    /// <summary>
    /// Adds the Turkish dative suffix by vowel harmony. A back last vowel (a ı o u) gives 'a',
    /// otherwise 'e', and a final vowel adds 'y'. "Usta" becomes "Usta'ya" and "Köy" becomes
    /// "Köy'e". Lowercasing uses tr-TR so 'I' maps to 'ı'.
    /// </summary>
    static string ToDative(string w) { if (string.IsNullOrEmpty(w)) return w; string l = w.ToLower(new System.Globalization.CultureInfo("tr-TR")); char v = 'a'; foreach (char ch in l) if ("aıoueiöü".IndexOf(ch) >= 0) v = ch; bool b = "aıou".IndexOf(v) >= 0; bool voel = "aıoueiöü".IndexOf(l[l.Length-1]) >= 0; return w + "'" + (voel ? "y" : "") + (b ? "a" : "e"); }

    /// <summary>
    /// Builds the goal line from goal.type. Mob and item names fall back to the raw key when they
    /// are not found, and any unknown type uses the default text.
    /// </summary>
    static string GoalText(JToken q)
    {
        string Mob(string k) => KData.Str(StaticData["MOBS"]?[k]?["name"], k);
        string ItemName(string k) => KData.Str(KData.Item(k)?["name"], k);
        var g = q["goal"]; string t = KData.Str(g?["type"]);
        switch (t)
        {
            case "talk": return "Görevi veren ile konuş";
            case "kill": return Mob(KData.Str(g["kind"])) + " öldür";
            case "gather": return KData.Str(g["item"]) + " topla (" + Mob(KData.Str(g["kind"])) + ")";
            case "stone": return KData.Str(StaticData["STONE"]?["name"], "Mühür Taşı") + " kır";
            case "visit": return KData.Str(g["zone"]) == "castle" ? "Irkının kalesine git" : KData.ZoneName(KData.Str(g["zone"])) + " bölgesine git";
            case "upgrade": return "Demircide bir eşya yükselt";
            case "res": return KData.Str(g["prof"]) == "fish" ? "Balık tut" : ItemName(KData.Str(g["item"])) + " topla";
            case "loot": return ItemName(KData.Str(g["item"])) + " topla (" + Mob(KData.Str(g["kind"])) + ")";
            case "craft":
                string cp = KData.Str(g["prof"]);
                string where = cp == "alch" ? "Simyacıda" : cp == "cook" ? "Aşçıda" : "Zanaatkârda";
                // A craft goal with no item gives a generic phrase for that profession.
                return g["item"] == null ? (cp == "alch" ? "Simyacıda iksir yap" : cp == "cook" ? "Aşçıda yemek pişir" : "Zanaatkârda bir şey üret") : where + " " + ItemName(KData.Str(g["item"])) + " üret";
            case "boss": return Mob(KData.Str(g["kind"])) + " yen (parti)";
            default: return "Kızıl Ova'da düşman yen (oyuncu ya da karşı ırkın öncüsü)";
        }
    }

    /// <summary>
    /// Styles the line from the heading or body selector and lets text wrap. Headings get a 2 px
    /// bottom margin.
    /// </summary>
    Label QtLine(string text, bool head = false)
    {
        var l = WTxt(head ? ".qtrack .qt-h" : ".qtrack .qt-body > div:not(.qt-h)", qtBody, text);
        l.style.whiteSpace = WhiteSpace.Normal;
        l.style.marginBottom = head ? 2 : 0;
        return l;
    }

    /// <summary>
    /// Makes a line clickable to Game.GotoQuest. On pointer leave, StyleKeyword.Null restores the
    /// stylesheet colour.
    /// </summary>
    void QtGo(Label l, string id, string tip)
    {
        l.pickingMode = PickingMode.Position;
        l.tooltip = tip;
        UiKit.Click(l, () => Game.GotoQuest(id));
        l.RegisterCallback<PointerEnterEvent>(_ => l.style.color = Color.white);
        l.RegisterCallback<PointerLeaveEvent>(_ => l.style.color = StyleKeyword.Null);
    }

    /// <summary>
    /// Clears and rebuilds the whole body on every call. The panel is hidden when there is no next
    /// quest or the active quest id is unknown.
    /// </summary>
    void RenderQuests()
    {
        if (qtBody == null || quests == null) return;
        qtLevel = (int)KData.Num(player["level"]);
        qtBody.Clear();
        var a = quests["active"] as JObject;
        int lvl = (int)KData.Num(player["level"]);
        if (a == null)
        {
            var nq = NextQuest();
            if (nq == null) { UiKit.Show(qtPnl, false); return; }
            // If the player's level is high enough, the next quest is shown as a clickable line to
            // its giver. Otherwise only the required level is shown.
            if (KData.Num(nq["lvl"]) <= lvl)
            {
                QtLine("Yeni görev", true);
                var gl = QtLine($"<color=#ffe08a><u>{EscapeText(Giver(nq))}</u></color>: <b>{EscapeText(KData.Str(nq["name"]))}</b>");
                QtGo(gl, KData.Str(nq["id"]), "Tıkla: " + ToDative(Giver(nq)) + " git");
            }
            else { QtLine("Sonraki görev", true); QtLine($"Seviye {KData.Num(nq["lvl"])}: {EscapeText(KData.Str(nq["name"]))}"); }
        }
        else
        {
            var d = StaticData["QUEST_BY_ID"]?[KData.Str(a["id"])];
            if (d == null) { UiKit.Show(qtPnl, false); return; }
            string qid = KData.Str(a["id"]);
            bool talk = KData.Str(d["goal"]?["type"]) == "talk";
            // The goal count defaults to 1. Talk quests always count as done, so they go straight
            // to the hand-in line.
            float need = KData.Num(d["goal"]?["count"], 1f), have = KData.Num(a["n"]);
            bool done = talk || have >= need;
            QtLine(EscapeText(KData.Str(d["name"])), true);
            if (!done)
            {
                var gl = QtLine($"<color=#ffe08a><u>{EscapeText(GoalText(d))}</u></color>: <b>{have}/{need}</b>");
                QtGo(gl, qid, "Tıkla: hedefe git");
            }
            else
            {
                var gl = QtLine("<color=#7cf07a><u>Tamamlandı — " + EscapeText(ToDative(TurnIn(d))) + " dön</u></color>");
                QtGo(gl, qid, "Tıkla: " + ToDative(TurnIn(d)) + " git");
            }
        }
        UiKit.Show(qtPnl, true);
    }

    /// <summary>
    /// Flashes a slot only on the change from remaining cooldown &gt; 0 to ≤ 0. skPrevLeft must be
    /// updated on every call for this to work.
    /// </summary>
    void SkillFx(int i, float left)
    {
        if (skPrevLeft[i] > 0 && left <= 0 && skillSlotEls[i] != null)
        {
            UiKit.Flash(skillSlotEls[i], new Color(1f, 0.85f, 0.3f, 0.9f), 0.6f, 1.6f);
            UiKit.Glint(skillSlotEls[i].Q(null, "h-sk-in"), 0.6f, 0.45f, 0.75f, 0f);   // ready shine
        }
        skPrevLeft[i] = left;
    }

    // barPress: press effect on the used skill or potion slot
    void BarPressFx(int i)
    {
        // Indices 0–4 are skill slots. From 5 up, the index minus 5 picks the potion slot.
        if (i < 5) UiKit.Press(skillSlotEls[i]?.Q(null, "h-sk-in"), 0.28f);
        else if (potionSlotEls[i - 5] != null) UiKit.Press(potionSlotEls[i - 5], 0.28f);
    }

    // exp bar glint while its fill is wider than 30px, every 4500 ms, first after 1500 ms
    void ExpShineLoop()
    {
        var el = expBar?.fill;
        if (el == null) return;
        // The width check runs on every tick, so the glint starts or stops as the fill grows or
        // shrinks.
        el.schedule.Execute(() => { if (el.layout.width > 30f) UiKit.Glint(el, 1.8f, 0.12f, 0.8f); }).Every(4500).StartingIn(1500);
    }

    // mailRing: 1.6s loop — still until 70%, then swings -14 → 12 → -6 → 0 degrees
    void MailShake(bool on)
    {
        // Any running shake is paused and the rotation reset before a new one starts, so repeated
        // calls never stack.
        mailShakeIt?.Pause(); mailShakeIt = null;
        if (mailB == null) return;
        mailB.style.rotate = new Rotate(0);
        if (!on) return;
        float t0 = Time.unscaledTime;
        mailShakeIt = mailB.schedule.Execute(() =>
        {
            // q is the phase from 0 to 1 over 1.6 s. At q = 0.8 the angle is halfway from -14 to
            // 12, which is -1.
            float q = ((Time.unscaledTime - t0) % 1.6f) / 1.6f;
            float a = q < 0.7f ? 0f : q < 0.75f ? Mathf.Lerp(0f, -14f, (q - 0.7f) / 0.05f)
                : q < 0.85f ? Mathf.Lerp(-14f, 12f, (q - 0.75f) / 0.1f) : q < 0.92f ? Mathf.Lerp(12f, -6f, (q - 0.85f) / 0.07f)
                : Mathf.Lerp(-6f, 0f, (q - 0.92f) / 0.08f);
            mailB.style.rotate = new Rotate(a);
        }).Every(16);
    }

    public void QuestBanner(string title, string sub)
    {
        if (root == null) return;
        KAudio.Instance?.Play("quest");
        // The banner lives in modalLayer and ignores picking, so it never blocks clicks.
        var el = UiKit.Div("q-banner", modalLayer); el.pickingMode = PickingMode.Ignore;   // üst modal katmanı
        UiKit.Glow(el, new Color(1f, 0.8f, 0.35f, 0.35f), "q-banner-g");
        IgnorePickingLabel(UiKit.Txt(UiKit.ToUpperTurkish(title), "q-banner-t", el, "cinzel", 800));
        if (!string.IsNullOrEmpty(sub)) IgnorePickingLabel(UiKit.Txt(sub, "q-banner-s", el, "nunito", 800));
        // 4.2s: giriş ölçeği .7→1.05→1 ve belirme; son %20'de sönme, sonra kaldırılır
        UiKit.Tween(el, 4.2f, k =>
        {
            // At k = 0.05 the scale is 0.875 and opacity is 0.5. At k = 0.9 opacity is back down
            // to 0.5.
            float sc = k < 0.1f ? Mathf.Lerp(0.7f, 1.05f, k / 0.1f) : k < 0.18f ? Mathf.Lerp(1.05f, 1f, (k - 0.1f) / 0.08f) : 1f;
            el.style.scale = new Scale(new Vector3(sc, sc, 1));
            el.style.opacity = k < 0.1f ? k / 0.1f : k > 0.8f ? 1 - (k - 0.8f) / 0.2f : 1f;
        }, () => el.RemoveFromHierarchy());
    }
}
