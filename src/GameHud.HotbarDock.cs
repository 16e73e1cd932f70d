/*
 * Builds and maintains the HUD's seven-slot hotbar (five skill slots, then two potion slots), the
 * experience bar and the dock of window buttons, placing every element from rectangles looked up
 * by selector through GetWebRect and offset from the parent's rectangle. The layout lives in the
 * string array hbar: "s" plus a digit for a skill, "p:hp" or another "p:" key for a potion, or
 * null for an empty slot. The editing methods write hbar, then call SaveHotbar and FillHotbar,
 * which clears each slot's contents and recreates them. RotateHotbar rebuilds the bar in its other
 * orientation. UpdateMe takes the player JObject and refreshes bars, labels, zone text, the
 * character badge, the gathering cast bar and the open windows that depend on it.
 */
using System;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using static UiKit;
public partial class GameHud : MonoBehaviour {
    void BuildHotbar() {
        // The layout is loaded only on the first build, so a rebuild after rotation keeps the
        // current slot assignment.
        if (hbar == null) LoadHotbar();
        // The "V " prefix switches every selector to its vertical variant, and "_v" picks the
        // vertical images.
        string rot = hbVert ? "V " : "", sfx = hbVert ? "_v" : "";
        // db is the whole bar's rectangle; each child subtracts db.x and db.y so it is positioned
        // relative to the box.
        var db = GetWebRect(rot + ".hotbar", 0);
        var box = WBox(rot + ".hotbar", root);
        hbBox = box;
        WImg("hb" + sfx, box, 0, 0, db.width, db.height);
        for (int i = 0; i < 7; i++) {
            // Positions 0–4 take the i-th skill rectangle and positions 5–6 take potion rectangles
            // 0 and 1.
            var r = i < 5 ? GetWebRect(rot + ".hotbar .slot.skill", i) : GetWebRect(rot + ".hotbar .slot.pot", i - 5);
            var s = Div(null, box);
            Abs(s, r.x - db.x, r.y - db.y, r.width, r.height);
            s.pickingMode = PickingMode.Position;
            WHover(s, null, i < 5 ? "hb_slot_h" : "hb_pot_h");
            // These slot containers outlive FillHotbar, which only replaces their children named
            // "c", so drag bindings made here stay attached.
            hbPos[i] = s;
            BindBarSlot(s, i);
        }
        // Must run after hbPos is filled, because FillHotbar reads each slot's size and skips null
        // entries.
        FillHotbar();
        var rm = GetWebRect(rot + ".hb-tools button", 0);
        var ti = Div(null, box);
        Abs(ti, rm.x - db.x, rm.y - db.y, rm.width, rm.height);
        WHover(ti, null, "hb_tool_h" + sfx);
        ti.tooltip = "Hareketler (emote)";
        Click(ti, () => Toggle("emote"));
        var rt = GetWebRect(rot + ".hb-tools button", 1);
        var tt = Div(null, box);
        Abs(tt, rt.x - db.x, rt.y - db.y, rt.width, rt.height);
        WHover(tt, null, "hb_tool2_h" + sfx);
        tt.tooltip = "Çubuğu döndür (yatay / dikey)";
        Click(tt, RotateHotbar);
        var dr = GetWebRect(rot + ".hb-drag", 0);
        var hd = Div(null, box);
        Abs(hd, dr.x - db.x, dr.y - db.y, dr.width, dr.height);
        WHover(hd, null, "hb_drag_h" + sfx);
        hd.tooltip = "Sürükleyerek taşı · çift tık: yerine koy";
        // The drag handle moves the whole box, and the callback re-anchors it to its default
        // rectangle db.
        WebDrag(box, hd, "kz_hbpos", () => Anchor(box, db));
    }
    void RotateHotbar() {
        // The orientation is persisted as 1 or 0, and the old box is removed before rebuilding so
        // only one bar stays on root.
        hbVert = !hbVert;
        PlayerPrefs.SetInt("kz_hbv", hbVert ? 1 : 0);
        hbBox?.RemoveFromHierarchy();
        BuildHotbar();
        KAudio.Instance?.Play("click", vol: 0.5f);
    }
    void FillHotbar() {
        string rot = hbVert ? "V " : "";
        int[] lv = KData.SkillLevels;
        // Clearing every reference first means a skill or potion no longer on the bar leaves nulls
        // rather than pointing at removed elements.
        for (int l = 0; l < 5; l++) { skillSlotEls[l] = null; skillCooldownEls[l] = null; skillCooldownLabels[l] = null; lockEls[l] = null; lockTs[l] = null; }
        for (int p = 0; p < 2; p++) { potionSlotEls[p] = null; potionImages[p] = null; potionCountLabels[p] = null; potionCooldownLabels[p] = null; potIds[p] = null; }
        for (int i = 0; i < 7; i++) {
            var s = hbPos[i];
            if (s == null) continue;
            // ToList copies the matches so removing them does not change the collection being
            // enumerated.
            foreach (var c in s.Children().Where(c => c.name == "c").ToList()) c.RemoveFromHierarchy();
            s.tooltip = null;
            string k = hbar[i]; if (k == null) continue;
            // The size is read back from the inline style that BuildHotbar set on the slot.
            float w = s.style.width.value.value, h = s.style.height.value.value;
            var inner = IgnorePicking(Div(null, s)); inner.name = "c"; Abs(inner, 0, 0, w, h);
            if (k[0] == 's') {
                // The digit picks the skill number, e.g. "s3" gives 3, and the skill arrays are
                // indexed by that number rather than by bar position, so a moved skill keeps its
                // entries.
                int slot = k[1] - '0';
                var key = KData.SkillKey(Game.ClassId, slot);
                var sk = StaticData["SKILLS"][key];
                var ig = IgnorePicking(Div("h-sk-in", inner));
                Abs(ig, 1f, 1f, w - 2, h - 2);
                var icon = new Image { scaleMode = ScaleMode.StretchToFill, pickingMode = PickingMode.Ignore, image = SkIcon(key) };
                icon.style.flexGrow = 1;
                ig.Add(icon);
                // The dark cooldown overlay is pinned to the bottom of the icon and starts at zero
                // height.
                skillCooldownEls[slot] = IgnorePicking(Div(null, ig));
                skillCooldownEls[slot].style.position = Position.Absolute;
                skillCooldownEls[slot].style.left = 0; skillCooldownEls[slot].style.right = 0; skillCooldownEls[slot].style.bottom = 0;
                skillCooldownEls[slot].style.height = 0;
                skillCooldownEls[slot].style.backgroundColor = new Color(0, 0, 0, .7f);
                skillCooldownLabels[slot] = WTxt(".hotbar .slot.skill .cdt", ig, "", TextAnchor.MiddleCenter);
                Abs(skillCooldownLabels[slot], 0, 0, w - 2, h - 2);
                // The lock overlay covers the whole slot and shows the level from
                // KData.SkillLevels for this skill.
                lockEls[slot] = IgnorePicking(Div(null, inner));
                Abs(lockEls[slot], 0, 0, w, h);
                lockEls[slot].style.backgroundColor = new Color(0, 0, 0, .72f);
                lockTs[slot] = WTxt(".hotbar .slot.skill .cdt", lockEls[slot], "Lv" + lv[slot], TextAnchor.MiddleCenter);
                Abs(lockTs[slot], 0, 0, w, h);
                lockTs[slot].style.fontSize = 13.8f;
                lockTs[slot].style.color = CssCol("rgb(185, 165, 130)");
                var so = sk as JObject;
                // mp is divided by 10 and cd by 1000, so mp 150 and cd 2500 show as "%15" and "2.5
                // sn".
                s.tooltip = $"{KData.Str(so?["name"], "")} · {lv[slot]}. seviye\n{KData.Str(so?["desc"], "")}\nMana: %{KData.Num(so?["mp"], 0f) / 10f:0.#} · Bekleme: {KData.Num(so?["cd"], 0f) / 1000f:0.#} sn";
                skillSlotEls[slot] = s;
            } else {
                // Any potion key other than "p:hp" uses index 1.
                int t = k == "p:hp" ? 0 : 1;
                var fr = GetWebRect(rot + (t == 0 ? "#pi-hp" : "#pi-mp"), 0);
                var sl = GetWebRect(rot + ".hotbar .slot.pot", t);
                potionImages[t] = new Image { scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore };
                // The image is centred horizontally, and its top is the potion frame's offset from
                // the potion slot's top.
                Abs(potionImages[t], (w - fr.width) / 2f, fr.y - sl.y, fr.width, fr.height);
                inner.Add(potionImages[t]);
                var pn = GetWebRect(rot + (t == 0 ? "#pc-hp" : "#pc-mp"), 0);
                potionCountLabels[t] = WTxt("#pc-hp", inner, "0", TextAnchor.MiddleRight);
                Abs(potionCountLabels[t], 0f, pn.y - sl.y, w - 2, pn.height);
                potionCooldownLabels[t] = WTxt(".hotbar .slot.skill .cdt", inner, "", TextAnchor.MiddleCenter);
                Abs(potionCooldownLabels[t], 0, 0, w, h);
                potionSlotEls[t] = s;
            }
        }
        // Skills and Pots run only once player data has arrived through UpdateMe.
        if (player != null && player.Count > 0) { Skills(); Pots(); }
    }
    // drag a hotbar slot onto another to swap; drop outside the bar to clear (mouse)
    void BindBarSlot(VisualElement s, int p) {
        // Each slot's closures hold their own drag state: the press point, the floating ghost
        // image and whether the primary button is down.
        Vector2 from = default; Image ghost = null; bool down = false;
        s.RegisterCallback<PointerDownEvent>(ev => {
            if (ev.button != 0) return;
            down = true; from = ev.position; hbMoved = false;
            // Capturing the pointer routes move and up events to this slot even after the pointer
            // leaves it.
            s.CapturePointer(ev.pointerId);
        });
        s.RegisterCallback<PointerMoveEvent>(ev => {
            if (!down || hbar[p] == null) return;
            // The drag starts only after 6 pixels of movement; a release before that counts as a
            // click and calls UseBar.
            if (ghost == null && Vector2.Distance(ev.position, from) < 6) return;
            if (ghost == null) {
                // The ghost copies the first Image found in the slot: the skill icon, or the
                // potion image.
                var src = s.Q<Image>();
                ghost = new Image { image = src?.image, scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore };
                ghost.style.position = Position.Absolute;
                ghost.style.width = 40; ghost.style.height = 40;
                ghost.style.opacity = .85f;
                root.Add(ghost);
                s.style.opacity = .35f;
                hbMoved = true;
            }
            var lp = root.WorldToLocal(ev.position);
            // Subtracting 20 centres the 40×40 ghost on the pointer.
            ghost.style.left = lp.x - 20; ghost.style.top = lp.y - 20;
        });
        s.RegisterCallback<PointerUpEvent>(ev => {
            if (!down) return; down = false;
            s.ReleasePointer(ev.pointerId);
            if (ghost == null) { UseBar(p); return; }
            ghost.RemoveFromHierarchy(); ghost = null;
            s.style.opacity = 1f;
            // The drop target is the slot whose world bounds contain the release point; dropping
            // back on the same slot changes nothing.
            int target = Array.FindIndex(hbPos, x => x != null && x.worldBound.Contains(ev.position));
            string item = hbar[p];
            if (target >= 0 && target != p) {
                (hbar[p], hbar[target]) = (hbar[target], hbar[p]);
                SaveHotbar(); FillHotbar();
                KAudio.Instance?.Play("select", vol: 0.5f);
            } else if (target < 0) {
                var cb = hbBox.worldBound;
                var pt = ev.position;
                // Only a drop more than 30 pixels beyond the bar's edges clears the slot; a drop
                // inside that margin but off every slot is ignored.
                bool outside = pt.x < cb.xMin - 30f || pt.x > cb.xMax + 30f || pt.y < cb.yMin - 30f || pt.y > cb.yMax + 30f;
                if (outside) {
                    hbar[p] = null; SaveHotbar(); FillHotbar();
                    // item was captured before the slot was cleared, so the message can still name
                    // it.
                    Sys(BarName(item) + " çubuktan çıkarıldı. " + (item[0] == 's'
                        ? "Geri eklemek için sağ alttaki Yetenekler düğmesini aç."
                        : "Geri eklemek için Yetenekler penceresinden çubuğa ekle."));
                }
            }
        });
    }
    /// <summary>
    /// Returns the skill's name from the static SKILLS data for "s" keys, a fixed label for
    /// potions, and an empty string for null.
    /// </summary>
    string BarName(string k) =>
        k == null ? ""
        : k[0] == 's' ? KData.Str(StaticData["SKILLS"]?[KData.SkillKey(Game.ClassId, k[1] - '0')]?["name"], "")
        : k == "p:hp" ? "Can iksiri (otomatik)" : "Mana iksiri (otomatik)";
    public bool BarSet(string k) {
        // A key already on the bar reports success without moving it; otherwise it takes the first
        // empty position, whether a skill or potion slot.
        if (KArgs.Contains(hbar, k)) return true;
        int empty = Array.IndexOf(hbar, null);
        if (empty < 0) { Sys("Çubukta boş yuva yok: önce bir yuvayı çubuktan dışarı sürükleyip boşalt."); return false; }
        hbar[empty] = k; SaveHotbar(); FillHotbar();
        return true;
    }
    public void BarSetAt(string k, int pos) {
        // If k is already at another position, that position receives what pos held, so the two
        // swap. With k at 0 and pos 3, hbar[0] takes the old hbar[3].
        int old = Array.IndexOf(hbar, k);
        if (old >= 0) hbar[old] = hbar[pos];
        hbar[pos] = k; SaveHotbar(); FillHotbar();
    }
    public void BarRemove(string k) {
        int i = Array.IndexOf(hbar, k);
        if (i < 0) return;
        hbar[i] = null; SaveHotbar(); FillHotbar();
    }
    /// <summary>
    /// Debug commands "rot", "swap a b", "rm i", "reset" and "hover i"; the result lists the layout
    /// with "-" for empty slots, followed by the orientation word.
    /// </summary>
    public string DebugBar(string cmd) {
        var p = cmd.Split(' ');
        if (p[0] == "rot") RotateHotbar();
        else if (p[0] == "swap") { int a = int.Parse(p[1]), b = int.Parse(p[2]); (hbar[a], hbar[b]) = (hbar[b], hbar[a]); SaveHotbar(); FillHotbar(); }
        else if (p[0] == "rm") { hbar[int.Parse(p[1])] = null; SaveHotbar(); FillHotbar(); }
        else if (p[0] == "reset") BarReset();
        else if (p[0] == "hover" && dockBtns.Count > 0) {
            var w = dockBtns.Values.ElementAt(int.Parse(p[1]));
            // Sends a synthetic pointer-enter to the i-th dock button so its hover handlers run.
            using var e = PointerEnterEvent.GetPooled(); e.target = w; w.SendEvent(e);
        }
        return string.Join(",", hbar.Select(k => k ?? "-")) + (hbVert ? " dikey" : " yatay");
    }
    public void BarReset() {
        // Cloning keeps later edits to hbar from changing DefaultHotbar.
        hbar = (string[])DefaultHotbar.Clone(); SaveHotbar(); FillHotbar();
    }
    void BuildExp() {
        var db = GetWebRect(".exp-bar", 0);
        var box = WBox(".exp-bar", root);
        box.pickingMode = PickingMode.Position;
        // Layers are added in draw order: background, fill bar, grid overlay, then the text on
        // top.
        WImg("exp", box, 0, 0, db.width, db.height);
        expBar = MakeBar(box, GetWebRect("#h-expt", 0), db, "exp_f", null, 6f);
        WImg("exp_grid", box, 0, 0, db.width, db.height);
        expT = WTxtAt("#h-expt", box, db, "", TextAnchor.MiddleCenter, 0);
        ExpShineLoop();
    }
    void BuildDock() {
        var r = GetWebRect(".dock", 0);
        dock = WBox(".dock", root);
        dock.pickingMode = PickingMode.Position;
        var hide = DockHidden();
        var db0 = GetWebRect(".dock .dk", 0);
        // vg is the horizontal step between button 0 and button 1, and haat is the row step
        // between button 0 and button 8, the first on the next row.
        float vg = GetWebRect(".dock .dk", 1).x - db0.x, haat = GetWebRect(".dock .dk", 8).y - db0.y;
        // vis lists the DOCK indices that are not hidden, capped at the number of laid-out button
        // rectangles.
        var vis = Enumerable.Range(0, Mathf.Min(DOCK.Length, WCount(".dock .dk"))).Where(i => !hide.Contains(DOCK[i].Item1)).ToList();
        // Rows are ceil(count / 8) with at least one, e.g. 10 visible buttons give 2 rows and 5
        // give 1.
        int ddn = Mathf.Max(1, (vis.Count + 7) / 8);
        // The laid-out height is for two rows, so a single row shrinks it by one row step.
        float dh = r.height - (2 - ddn) * haat;
        dock.style.height = dh;
        var dsh = Div(null, dock);
        dsh.pickingMode = PickingMode.Ignore;
        Abs(dsh, 0, 0, r.width, dh);
        WSkin(dsh, "dockf", 16f);
        dockBtns.Clear(); charB = null;
        for (int i = 0; i < vis.Count; i++) {
            int sx = vis[i];
            var (win, act, tip) = DOCK[sx];
            // Buttons are placed by visible order, eight per row, so hidden entries leave no gaps.
            float x = db0.x - r.x + i % 8 * vg, y = db0.y - r.y + i / 8 * haat;
            var b = Div("h-dk", dock);
            Abs(b, x, y, db0.width, db0.height);
            b.pickingMode = PickingMode.Position;
            WHover(b, "dk_n" + sx, "dk_h" + sx, 0f, () => DockOn(win), "dk_on" + sx);
            // Local copies give each button's closures their own button and tip text.
            var bb = b; string dtip = tip;
            b.RegisterCallback<PointerEnterEvent>(_ => { // raise the button a bit on hover
                UiKit.Tween(bb, .15f, v => bb.style.translate = new Translate(0, -v), null);
                DockTip(bb, dtip);
            });
            b.RegisterCallback<PointerLeaveEvent>(_ => {
                // Leaving plays the hover lift in reverse, from fully raised back to rest.
                UiKit.Tween(bb, .15f, v => bb.style.translate = new Translate(0, -(1f - v)), null);
                DockTip(null, null);
            });
            // The "exit" action quits the game instead of toggling a window.
            Click(b, () => { KAudio.Instance?.Play("click", vol: 0.5f); if (act == "exit") Game.Exit("quit"); else Toggle(act); });
            dockBtns[win] = b;
            if (win == "char") {
                var bd = GetWebRect(".dock .dk-badge", 0);
                var bw = Div(null, dock);
                Abs(bw, x + bd.x - db0.x, y + bd.y - db0.y, bd.width, bd.height);
                bw.pickingMode = PickingMode.Ignore;
                WSkin(bw, "dock_badge", 8f);
                charB = WTxt(".dock .dk-badge", bw, "", TextAnchor.MiddleCenter);
                Abs(charB, 0, 0, bd.width, bd.height);
                // The badge wrapper is kept in userData so code holding only the label can show or
                // hide the whole badge.
                charB.userData = bw;
                Show(bw, false);
            }
        }
        // dockTip lived inside the old dock, so it is dropped here and DockTip creates a new one
        // in the rebuilt dock.
        friendsB = null;
        dockTip = null;
    }
    void RebuildDock() {
        if (dock == null) return;
        // The badge text is saved before the rebuild and restored afterwards, so a pending count
        // survives.
        string pending = ((TextElement)charB)?.text;
        dock.RemoveFromHierarchy();
        BuildDock();
        if (charB != null && !string.IsNullOrEmpty(pending)) {
            ((TextElement)charB).text = pending;
            Show(charB.userData as VisualElement, true);
        }
    }
    // Dock tooltip: a floating panel over the HUD, right-edge anchored to its button.
    void DockTip(VisualElement b, string text) {
        if (b == null) { Show(dockTip, false); return; }
        if (dockTip == null) {
            dockTip = WT(dock, "", 12.744f, 600, GoldHighlight, "nunito");
            dockTip.style.position = Position.Absolute;
            dockTip.style.whiteSpace = WhiteSpace.NoWrap;
            Pad(dockTip, 4f, 9f, 4f, 9f);
            dockTip.style.backgroundColor = new Color(16 / 255f, 10 / 255f, 5 / 255f, .96f);
            Border(dockTip, 1f, new Color32(122, 90, 38, 255), 4f);
        }
        ((TextElement)dockTip).text = text;
        Show(dockTip, true);
        dockTip.BringToFront(); // dock children render in tree order, so lift it above the row
        var r = b.layout;
        // The right offset lines up the tooltip's right edge with the button's, and the bottom
        // offset places it 8 pixels above the button's top.
        dockTip.style.right = dock.layout.width - r.xMax;
        dockTip.style.bottom = dock.layout.height - r.y + 8;
    }
    /// <summary>
    /// The "seek" button never shows as active; the others follow whether their window is shown.
    /// </summary>
    bool DockOn(string win) => win == "set" ? Shown("set") : win != "seek" && Shown(win);
    void DockState() {
        foreach (var kv in dockBtns) {
            bool on = DockOn(kv.Key);
            // viewDataKey stores each button's last on/off state, so only buttons whose state
            // changed run the callback kept in their userData.
            if ((kv.Value.viewDataKey ?? "") == (on ? "on" : "off")) continue;
            kv.Value.viewDataKey = on ? "on" : "off";
            (kv.Value.userData as Action<bool>)?.Invoke(false);
        }
    }
    public void DebugHp(float v) => debugHp = v;
    public void UpdateMe(JObject m) {
        player = m;
        // The player data is kept even before the HUD exists.
        if (root == null) return;
        RenderNpc(false);
        RefreshSocial();
        // Maximums are at least 1, so a missing or zero max cannot divide by zero.
        float hp = KData.Num(m["hp"]), maxHp = Mathf.Max(1, KData.Num(m["maxHp"], 1f));
        float mp = KData.Num(m["mp"]), maxMp = Mathf.Max(1, KData.Num(m["maxMp"], 1f));
        levelLabel.text = KData.Str(m["level"], "1");
        hpBar.Set(hp / maxHp); hpLabel.text = FormatNumber(hp) + " / " + FormatNumber(maxHp);
        mpBar.Set(mp / maxMp); mpLabel.text = FormatNumber(mp) + " / " + FormatNumber(maxMp);
        float xp = KData.Num(m["exp"]) / Mathf.Max(1f, KData.Num(m["need"], 1f));
        expBar.Set(xp, true);
        if (lvRing is LvRingEl lre && !Mathf.Approximately(lre.XpRatio, xp)) { lre.XpRatio = xp; lre.MarkDirtyRepaint(); }
        // With exp 250 and need 1000 the ratio is 0.25, shown as "%25.00" with a
        // culture-independent decimal point.
        expT.text = "EXP " + FormatNumber(KData.Num(m["exp"])) + " / " + FormatNumber(KData.Num(m["need"])) + " · %" + (xp * 100f).ToString("0.00", CultureInfo.InvariantCulture);
        int free = (int)KData.Num(m["free"]);
        if (charB != null) {
            // The badge shows the free point count and is hidden when it is zero.
            charB.text = free > 0 ? free.ToString() : "";
            Show(charB.userData as VisualElement, free > 0);
        }
        bool pvp = KData.IsPvp(KData.Str(m["zone"], zone ?? ""));
        bool safe = KData.Bool(m["safe"]);
        hudZoneT.text = safe ? "Güvenli bölge" : pvp ? "Savaş bölgesi: PvP açık" : "Av bölgesi";
        hudZoneT.style.color = Hex(safe ? "#8fe08a" : pvp ? "#ff8a7a" : "#b9a582");
        // The server label is rewritten only when it is empty or the stored server name has
        // changed.
        if (serverLabel.text.Length == 0 || serverLabel.userData as string != KMenu.ServerName) {
            serverLabel.userData = KMenu.ServerName;
            serverLabel.text = KMenu.ServerName.Length > 0 ? KMenu.ServerName + " Sunucusu" : "";
        }
        Buffs();
        Skills();
        Pots();
        if (m["gather"] is JObject ga) {
            float left = KData.Num(ga["left"]);
            // A different id or a larger remaining time starts a new cast and sets castDur from
            // it; otherwise the update continues the current cast.
            if (castId != KData.Str(ga["id"], "") || left > castLeft) { // new cast, not a server echo
                castId = KData.Str(ga["id"], ""); castDur = Mathf.Max(1f, left);
            }
            castLeft = left;
            Show(castW, true);
            // The fill is the elapsed share, e.g. castDur 5 and left 2 fill 60 percent of castFW.
            castF.style.width = castFW * Mathf.Clamp01(1f - left / castDur);
            var n = Game.gatherNode;
            var nk = n ? StaticData["NODES"]?[n.kind ?? ""] : null;
            castT.text = nk != null ? KData.Str(StaticData["PROFS"]?[KData.Str(((JObject)nk)["prof"])]?["verb"], "Toplanıyor") + ": " + KData.Str(((JObject)nk)["name"]) : "Toplanıyor...";
        } else { Show(castW, false); castId = null; }
        Death();
        if (Shown("char")) RenderChar(false);
        // The quest list is re-rendered when the player's level differs from qtLevel.
        if ((object)quests != null && qtLevel != (int)KData.Num(m["level"])) RenderQuests();
    }
}
