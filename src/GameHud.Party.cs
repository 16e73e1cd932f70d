/*
 * Builds the party HUD from server state. SetParty stores the party object, removes the previous
 * frame and, when there are two or more members, rebuilds a draggable panel of member rows. Each
 * row is positioned from rects measured by GetWebRect selectors, and rows appear in SortedParty
 * order, which the up/down buttons change by writing an id list to PlayerPrefs and re-running
 * SetParty. PartySel re-skins the row of the current target, PartyMenu opens a right-click menu,
 * and RenderParty draws the party window with its member and seek sections, fed by SetSeek.
 * partyState, pmRows and pmSelId are shared by these methods, and ShowPlayerInfo and Leaderboard
 * render other windows from server data.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

public partial class GameHud : MonoBehaviour
{
    // =============== SUNUCUDAN GELEN DURUM ===============
    public void SetParty(JObject m)
    {
        // partyState is stored before the root check, so a later build and the move buttons read
        // the latest state even if the HUD has no root yet.
        partyState = m;
        if (root == null) return;
        var mem = m?["members"] as JArray ?? new JArray();
        // The frame's current on-screen position is captured before the old frame is removed, so a
        // rebuild after a state update leaves the panel where the player dragged it.
        Vector2? keep = partyFrame == null ? (Vector2?)null : new Vector2(partyFrame.resolvedStyle.left, partyFrame.resolvedStyle.top);
        partyFrame?.RemoveFromHierarchy();
        partyFrame = null;
        pmRows.Clear();
        // Resetting pmSelId makes the next PartySel re-skin the new rows; otherwise an unchanged
        // target would hit its early return and leave the fresh rows unselected.
        pmSelId = null;
        // With zero or one member no frame is built; PartySel then returns at once because pmRows
        // is empty, and only the party window is refreshed.
        if (mem.Count <= 1) { PartySel(); if (Shown("party")) RenderParty(false); return; }
        var DefaultPosition = GetWebRect(".party-panel");
        var Window = UiKit.Div(null, null);
        root.Insert(root.IndexOf(winLayer), Window); // pencerelerin altında
        partyFrame = Window;
        // The container ignores picking, so only the drag handle and the member rows take pointer
        // events and clicks between them fall through.
        Window.pickingMode = PickingMode.Ignore;
        Window.style.position = Position.Absolute;
        Window.style.width = DefaultPosition.width;
        // taşınmış yerde kal; ilk kez oyun içi kayıtlı konuma, o da yoksa config'teki varsayılana
        if (keep != null) { Window.style.left = keep.Value.x; Window.style.top = keep.Value.y; }
        else if (PlayerPrefs.HasKey("kz_party_pos"))
        {
            // The saved value is two integers joined by a comma, as written on pointer up;
            // invariant culture keeps parsing independent of the locale's decimal separator.
            var pp = PlayerPrefs.GetString("kz_party_pos").Split(',');
            Window.style.left = float.Parse(pp[0], System.Globalization.CultureInfo.InvariantCulture);
            Window.style.top = float.Parse(pp[1], System.Globalization.CultureInfo.InvariantCulture);
        }
        else { Window.style.left = DefaultPosition.x; Window.style.top = DefaultPosition.y; }
        var h = GetWebRect(".pp-h");
        var DragHandle = UiKit.Div(null, Window);
        DragHandle.pickingMode = PickingMode.Position;
        DragHandle.style.height = h.height;
        DragHandle.style.marginBottom = 4;
        WSkin(DragHandle, "pp_h", 4);
        var hs = GetWebRect(".pp-h span");
        // Child rects are made relative to the handle by subtracting the handle's measured origin;
        // the title width is fixed at 120.
        Abs(WTxt(".pp-h span", DragHandle, "Parti <color=#b9a582>" + mem.Count + "</color>", TextAnchor.MiddleLeft), hs.x - h.x, hs.y - h.y, 120, hs.height);
        var hx = GetWebRect(".pp-x");
        var CloseButton = UiKit.Div(null, DragHandle);
        Abs(CloseButton, hx.x - h.x, hx.y - h.y, hx.width, hx.height);
        CloseButton.pickingMode = PickingMode.Position;
        WHover(CloseButton, "pp_x", "pp_x_h");
        CloseButton.tooltip = "Partiden ayrıl";
        // Leaving goes through a confirmation before "pleave" is sent.
        UiKit.Click(CloseButton, () => Ask("Partiden ayrılmak istediğine emin misin?", () => Game.Send("pleave")));
        // taşıma: başlık sürüklenir; çift tık pozisyonu spesinin yerine koyar
        DragHandle.tooltip = "Sürükleyerek taşı · çift tık: yerine koy";
        DragHandle.RegisterCallback<PointerDownEvent>(e =>
        {
            // A press on the close button must not start a drag: the capture would swallow its click.
            if (e.button != 0 || e.target == CloseButton) return;
            // A double click clears the saved position and puts the panel back at the configured
            // default.
            if (e.clickCount == 2) { PlayerPrefs.DeleteKey("kz_party_pos"); Window.style.left = DefaultPosition.x; Window.style.top = DefaultPosition.y; return; }
            Vector2 panelStart = Window.layout.position;
            // Both start points are in root-local space, so the pointer delta can be added
            // directly to the panel's left/top.
            Vector2 pointerStart = root.WorldToLocal(e.position);
            e.StopImmediatePropagation();
            EventCallback<PointerMoveEvent> move = mv =>
            {
                var d = root.WorldToLocal(mv.position) - pointerStart;
                // Example: with a 1920 screen width and a 200-wide panel, x stays in 0..1720. y is
                // clamped only against the handle's height, so the handle stays on screen even if
                // the rows run past the bottom.
                float x = Mathf.Clamp(panelStart.x + d.x, 0, UiKit.ScreenWidth - Window.resolvedStyle.width);
                float y = Mathf.Clamp(panelStart.y + d.y, 0, UiKit.ScreenHeight - DragHandle.resolvedStyle.height);
                Window.style.left = x;
                Window.style.top = y;
                mv.StopImmediatePropagation();
            };
            // up is declared first so its own lambda can unregister it.
            EventCallback<PointerUpEvent> up = null;
            up = ue =>
            {
                DragHandle.UnregisterCallback(move);
                DragHandle.UnregisterCallback(up);
                if (DragHandle.HasPointerCapture(ue.pointerId)) DragHandle.ReleasePointer(ue.pointerId);
                // The position is stored truncated to whole pixels, in the format read back on the
                // next build.
                PlayerPrefs.SetString("kz_party_pos", ((int)Window.resolvedStyle.left) + "," + ((int)Window.resolvedStyle.top));
                ue.StopImmediatePropagation();
            };
            // Capturing the pointer keeps move and up events coming to the handle when the pointer
            // leaves it during a fast drag.
            DragHandle.CapturePointer(e.pointerId);
            DragHandle.RegisterCallback(move);
            DragHandle.RegisterCallback(up);
        });
        var OriginRect = GetWebRect(".pm");
        var mems = SortedParty(mem);
        // Rects are made relative to the .pm row rect because every row child is placed absolutely
        // inside its row.
        Rect ToLocalRect(string sel)
        {
            var r = GetWebRect(sel);
            r.x -= OriginRect.x;
            r.y -= OriginRect.y;
            return r;
        }
        var icR = ToLocalRect(".pm-ic");
        var lvR = ToLocalRect(".pm-lv");
        var nR  = ToLocalRect(".pm-n");
        var hpR = ToLocalRect(".pm .gbar.hp");
        var mpR = ToLocalRect(".pm .gbar.mp");
        var FrameRect = ToLocalRect(".pm .gbar.hp i");
        var ButtonRect = ToLocalRect(".pm-mv button");
        // The crown rect comes from an element lookup instead of a selector, so it is offset by
        // hand in the same way.
        var crown = GetWebElementRect("crown");
        crown.x -= OriginRect.x; crown.y -= OriginRect.y;
        for (int i = 0; i < mems.Count; i++)
        {
            var Entry = mems[i];
            string ItemId = KData.Str(Entry["id"], "");
            bool me = ItemId == Game.selfId;
            var ldr = JToken.DeepEquals(Entry["id"], m["leader"]);
            var Row6 = UiKit.Div(null, Window);
            Row6.pickingMode = PickingMode.Position;
            Row6.style.height = OriginRect.height;
            Row6.style.marginBottom = 4;
            // userData holds the row's base skin name, so PartySel can restore it when the row
            // stops being the target.
            Row6.userData = me ? "pm_me" : "pm";
            WSkin(Row6, (string)Row6.userData, 5);
            // Dead members are drawn at half opacity.
            if (KData.Bool(Entry["dead"])) Row6.style.opacity = 0.5f;
            WImg("badge_" + KData.Str(Entry["cls"], ""), Row6, icR.x, icR.y, icR.width, icR.height);
            WImg("pm_lv", Row6, lvR.x, lvR.y, lvR.width, lvR.height);
            var lv = WTxt(".pm-lv", Row6, KData.Num(Entry["level"], 0).ToString(), TextAnchor.MiddleCenter);
            Abs(lv, lvR.x, lvR.y, lvR.width, lvR.height);
            lv.tooltip = "Seviye " + KData.Num(Entry["level"], 0);
            float nx = nR.x;
            // A leader row gets the crown and starts its name at the .pm-nm position instead of
            // the plain .pm-n one.
            if (ldr) { WImg("crown", Row6, crown.x, crown.y, crown.width, crown.height); nx = ToLocalRect(".pm-nm").x; }
            // ord is the number of move buttons in this row; since there are at least two members
            // here, the first and last rows get 1 and middle rows get 2. Example: xMax 300, width
            // 16, ord 2 gives X = 300 − 32 − 2 = 266, so the buttons sit at 266 and 284 and end at
            // 300; ord 1 gives 284.
            int ord = (i > 0 ? 1 : 0) + (i < mems.Count - 1 ? 1 : 0);
            float X = ButtonRect.xMax - ord * ButtonRect.width - (ord - 1) * 2;
            var nm = WTxt(".pm-nm", Row6, EscapeText(KData.Str(Entry["name"], "")), TextAnchor.MiddleLeft);
            // The name's width stops 3 px before the first move button, and longer names are cut
            // with an ellipsis.
            Abs(nm, nx, nR.y, X - nx - 3, nR.height);
            nm.style.overflow = Overflow.Hidden;
            nm.style.textOverflow = TextOverflow.Ellipsis;

            // sıralama düğmesi: üyeyi listede bir yukarı / aşağı taşır
            void AddMoveButton(int dir, string label)
            {
                var mv = UiKit.Div(null, Row6);
                Abs(mv, X, ButtonRect.y, ButtonRect.width, ButtonRect.height);
                // X advances past this button plus a 2 px gap, so the second button follows the
                // first.
                X += ButtonRect.width + 2;
                WHover(mv, dir < 0 ? "pm_up" : "pm_dn", dir < 0 ? "pm_up_h" : "pm_dn_h");
                mv.tooltip = label.Length > 0 ? label : (dir < 0 ? "Yukarı taşı" : "Aşağı taşı");
                UiKit.Click(mv, () =>
                {
                    var order = new System.Collections.Generic.List<string>();
                    // The order is rebuilt from partyState at click time, not from the rows
                    // captured at build time, because the state may have changed since then.
                    foreach (var q in SortedParty(partyState?["members"] as JArray ?? new JArray())) order.Add(KData.Str(q["id"], ""));
                    int at = order.IndexOf(ItemId), to = at + dir;
                    // Nothing happens if the member is no longer listed or the move would pass
                    // either end of the list.
                    if (at < 0 || to < 0 || to >= order.Count) return;
                    order[at] = order[to];
                    order[to] = ItemId;
                    // The adjacent ids are swapped, saved as a JSON string list under
                    // PartyOrderKey, and SetParty re-runs on the stored state to rebuild the rows.
                    PlayerPrefs.SetString(PartyOrderKey, Newtonsoft.Json.JsonConvert.SerializeObject(order));
                    SetParty(partyState);
                });
            }

            // çubuk: zemin + orana göre kırpılmış dolgu
            void DrawBar(Rect r, string back, string fill, float ratio)
            {
                // The fill is centred in the background by half the size difference and its width
                // is scaled by the clamped ratio. Example: bar width 100 and frame width 90 give
                // ix = 5, and a ratio of 0.5 gives a fill 45 wide.
                float ix = (r.width - FrameRect.width) / 2, iy = (r.height - FrameRect.height) / 2;
                WImg(back, Row6, r.x, r.y, r.width, r.height);
                WImg(fill, Row6, r.x + ix, r.y + iy, FrameRect.width * Mathf.Clamp01(ratio), FrameRect.height);
            }

            if (i > 0) AddMoveButton(-1, "");
            if (i < mems.Count - 1) AddMoveButton(1, "");
            // Mathf.Max(1, …) keeps the division away from zero. Example: hp 30 with maxHp 0 gives
            // 30, clamped to a full bar.
            DrawBar(hpR, "pm_hp", "pm_hp_f", KData.Num(Entry["hp"], 0) / Mathf.Max(1, KData.Num(Entry["maxHp"], 1)));
            DrawBar(mpR, "pm_mp", "pm_mp_f", KData.Num(Entry["mp"], 0) / Mathf.Max(1, KData.Num(Entry["maxMp"], 1)));
            Row6.RegisterCallback<PointerDownEvent>(new PartyMemberContext { Row6 = Row6, ItemId = ItemId, Entry = Entry, Layout = new DragWindow { Hud = this } }.HandlePointerDown);
            // pmRows pairs each id with its row, so PartySel can find the row of the target.
            pmRows.Add((ItemId, Row6));
        }
        PartySel();
        if (Shown("party")) RenderParty(false);
    }

    // seçili hedef çerçevesi — sunucu cevabını beklemeden
    void PartySel()
    {
        // t is null when nothing is targeted; when the target has not changed, the re-skin is
        // skipped.
        string t = Game.target ? Game.target.id : null;
        if (t == pmSelId || pmRows.Count == 0) return;
        pmSelId = t;
        // The targeted row gets the "pm_sel" skin and every other row returns to the base skin
        // kept in its userData.
        foreach ((var id, var el) in pmRows) WSkin(el, id == t ? "pm_sel" : (string)el.userData, 5);
    }

    // x: sunucudan gelen üye — panelPos: sağ tık anındaki panel fare konumu
    void PartyMenu(JToken x, Vector2 panelPos)
    {
        // Any open menu is closed first, so only one menu exists at a time.
        CloseMenu();
        var MenuRoot = MakePanel("h-menu", modalLayer, "panel_plain");
        string MemberId = KData.Str(x["id"], ""), MemberName = KData.Str(x["name"], "");
        bool me = MemberId == Game.selfId;
        // Leadership is checked here by comparing the leader as a string with the own id.
        bool iAmLead = KData.Str(partyState?["leader"], "") == Game.selfId;
        UiKit.Txt(EscapeText(MemberName) + " <size=11><color=#9c917c>Lv" + KData.Num(x["level"], 0) + "</color></size>", "h-menu-i", MenuRoot, "nunito", 800).pickingMode = PickingMode.Ignore; // fareyi engellemez
        var pm = new PartyMenuContext { MenuRoot = MenuRoot, Hud = this, MemberName = MemberName, MemberId = MemberId };
        // Your own entry offers only leaving; others get whisper and info, and the leader also
        // gets transfer and kick.
        if (me) pm.AddItem("Partiden Ayrıl", pm.SendLeave);
        else
        {
            pm.AddItem("Fısılda", pm.Whisper);
            pm.AddItem("Oyuncu Bilgisi", pm.ShowInfo);
            if (iAmLead)
            {
                pm.AddItem("Liderliği Devret", pm.ConfirmTransfer);
                pm.AddItem("Partiden At", pm.ConfirmKick);
            }
        }
        Vector2 p = root.WorldToLocal(panelPos);
        // The clamps keep the menu's top-left corner at least 190 px from the right edge and 200
        // px from the bottom.
        MenuRoot.style.left = Mathf.Min(UiKit.ScreenWidth - 190, p.x);
        MenuRoot.style.top = Mathf.Min(UiKit.ScreenHeight - 200, p.y);
        menuEl = MenuRoot;
        // menü dışına tıklanınca kapan
        MenuRoot.schedule.Execute(() =>
        {
            // The outside-click handler is added 50 ms later, so the press that opened the menu is
            // not caught by it.
            EventCallback<PointerDownEvent> outside = null;
            outside = pd =>
            {
                // Presses inside the menu are ignored. The first press outside unregisters the
                // handler and closes the menu only if it is still the current one, so a newer menu
                // is not closed by an old handler.
                if (pd.target is VisualElement t && MenuRoot.Contains(t)) return;
                root.UnregisterCallback(outside, TrickleDown.TrickleDown);
                if (menuEl == MenuRoot) CloseMenu();
            };
            root.RegisterCallback(outside, TrickleDown.TrickleDown);
        }).StartingIn(50);
    }

    /// <summary>
    /// on is always applied, while a null mode, title or rows leaves the previous value in place;
    /// the window redraws only if it is shown.
    /// </summary>
    public void SetSeek(bool on, JArray rows, string mode, string title)
    {
        seekOn = on;
        if (mode != null) seekMode = mode;
        if (title != null) seekTitle = title;
        if (rows != null) seekRows = rows;
        if (Shown("party")) RenderParty(false);
    }

    /// <summary>Parti penceresi — üyeler ve parti arama. open=true pencere yeni açıldı (taze liste istenir).</summary>
    void RenderParty(bool open = false)
    {
        // A fresh seek list is requested only when the window has just opened; later redraws use
        // the cached seekRows.
        if (open) Game.Send("seeklist");
        var mm = partyState;
        // The key joins the serialized party state and every seek field. When Body reports the key
        // as unchanged, nothing is rebuilt.
        string key = mm?.ToString(Newtonsoft.Json.Formatting.None) + "|" + seekOn + "|" + seekMode + "|" + seekTitle + "|" + (seekRows?.ToString(Newtonsoft.Json.Formatting.None) ?? "");
        var f = Body("party", 400, 110, 90, open, key, out var same);
        if (same) return;
        var ct = ScrollBody(f);
        var mem = mm?["members"] as JArray ?? new JArray();
        bool iAmLead = KData.Str(mm?["leader"], "") == Game.selfId;
        bool inP = mem.Count > 0;
        // Players without a party, and leaders, may invite seekers; ordinary members may not.
        bool canSeek = !inP || iAmLead;

        if (!inP) Say(ct, "Bir partide değilsin. Aşağıdan <b>Parti Arıyorum</b> düğmesini aç, üye arayan bir partiye <b>Katıl</b> ya da başlık yazıp <b>Üye Ara</b> ile kendi partini kur. En fazla 8 kişi; yakındaki üyeler deneyimi paylaşır (her ek üye +%15 parti bonusu). Parti sohbeti için mesajın başına ! koy.");
        else
        {
            foreach (var p in mem)
            {
                string id = KData.Str(p["id"], ""), nm = KData.Str(p["name"], "");
                var row = UiKit.Div("n-row", ct);
                ClassIcon(row, KData.Str(p["cls"], ""), "s-ci");
                var body = UiKit.Div("n-row-t", row);
                UiKit.Txt((JToken.DeepEquals(p["id"], mm["leader"]) ? "<color=#ffd84a>♛</color> " : "") + EscapeText(nm) + (id == Game.selfId ? " <color=#9c917c>(sen)</color>" : ""), "n-row-n", body, "nunito", 800);
                UiKit.Txt("Seviye " + KData.Num(p["level"], 0) + " " + ClassName(KData.Str(p["cls"], "")) + " · " + KData.ZoneName(KData.Str(p["zone"], "")), "n-row-s", body, "nunito", 700);
                if (iAmLead && id != Game.selfId) UiKit.Btn("Çıkar", "btn_gh", () => Ask(EscapeText(nm) + " partiden atılsın mı?", () => Game.Send("pkick", "id", id)), row, "sm n-row-b");
            }
            UiKit.Btn("Partiden Ayrıl", "btn_gh", () => Game.Send("pleave"), ct, "n-wide");
        }

        // ---- Parti Arama (her zaman) ----
        Sub(ct, "Parti Arama");
        // Members who are not the leader see only this note instead of the seek controls.
        if (inP && !iAmLead) UiKit.Txt("Zaten bir partidesin. Üye aramayı yalnızca parti lideri açabilir.", "n-info", ct, "nunito", 700);
        else if (seekOn)
        {
            UiKit.Btn((seekMode == "recruit" ? "Üye Aranıyor" : "Parti Arıyorum") + " · Kapat", "btn", () => Game.Send("seek", "on", false), ct, "n-wide");
            UiKit.Txt(seekMode == "recruit"
                ? "Başının üstünde sarı <color=#ffd84a><b>Üye Aranıyor: " + EscapeText(seekTitle) + "</b></color> yazıyor; bu haritadaki oyuncular listede görüp katılma isteği gönderebilir."
                : "Başının üstünde yeşil <color=#7cf07a><b>Parti Arıyor</b></color> yazıyor; bu haritadaki oyuncular seni davet edebilir.", "n-info", ct, "nunito", 700);
        }
        else
        {
            var acr = UiKit.Div("n-akce", ct);
            var tf = UiKit.Field(acr, "Başlık: ör. Dut ağacı kesecek oyuncular aranıyor", false, 50, "n-af");
            tf.value = seekDraft;
            // The typed title is kept in seekDraft, so it survives the rebuilds that happen
            // whenever the state changes.
            tf.RegisterValueChangedCallback(e => seekDraft = e.newValue);
            UiKit.Btn("Üye Ara", "btn", () => Game.Send("seek", "on", true, "mode", "recruit", "title", tf.value ?? ""), acr, "sm");
            if (!inP)
            {
                UiKit.Btn("Parti Arıyorum", "btn_gh", () => Game.Send("seek", "on", true, "mode", "join"), ct, "n-wide");
                UiKit.Txt("Bir partiye katılmak istiyorsan: başının üstünde yeşil \"Parti Arıyor\" yazar, üye arayan liderler seni davet edebilir.", "n-info", ct, "nunito", 700);
            }
        }
        var rowsL = seekRows ?? new JArray();

        // ---- Üye arayan partiler ----
        Sub(ct, "Üye arayan partiler");
        int cnt = 0;
        // Rows with mode "recruit" are parties looking for members; every other mode is listed
        // below as a player looking for a party.
        foreach (var t in rowsL.Where(r => KData.Str(r["mode"], "") == "recruit"))
        {
            cnt++;
            string id = KData.Str(t["id"], "");
            var row = UiKit.Div("n-row", ct);
            ClassIcon(row, KData.Str(t["cls"], ""), "s-ci");
            var body = UiKit.Div("n-row-t", row);
            UiKit.Txt("<color=#ffd84a>" + EscapeText(KData.Str(t["title"], "")) + "</color>", "n-row-n", body, "nunito", 800);
            UiKit.Txt("Lider: " + EscapeText(KData.Str(t["name"], "")) + " · Lv" + KData.Num(t["level"], 0) + " " + ClassName(KData.Str(t["cls"], "")) + " · " + (KData.Num(t["party"], 0) > 0 ? KData.Num(t["party"], 0) + " kişi" : "yeni parti"), "n-row-s", body, "nunito", 700);
            if (!inP)
            {
                VisualElement b = null;
                // b is assigned before the click can run, so the button disables itself after
                // sending the join request and cannot send it twice before the next rebuild.
                b = UiKit.Btn("Katıl", "btn", () => { Game.Send("pjoinreq", "id", id); b.SetEnabled(false); }, row, "sm n-row-b");
            }
        }
        if (cnt == 0) UiKit.Txt("Şu an bu haritada üye arayan parti yok.", "note", ct, null);

        // ---- Parti arayan oyuncular ----
        Sub(ct, "Parti arayan oyuncular");
        int cnt2 = 0;
        foreach (var x in rowsL.Where(r => KData.Str(r["mode"], "") != "recruit"))
        {
            cnt2++;
            string id = KData.Str(x["id"], "");
            var row = UiKit.Div("n-row", ct);
            ClassIcon(row, KData.Str(x["cls"], ""), "s-ci");
            var body = UiKit.Div("n-row-t", row);
            UiKit.Txt(EscapeText(KData.Str(x["name"], "")), "n-row-n", body, "nunito", 800);
            UiKit.Txt("Lv" + KData.Num(x["level"], 0) + " " + ClassName(KData.Str(x["cls"], "")), "n-row-s", body, "nunito", 700);
            // An invite button is shown only when you may recruit and the listed player's party
            // flag is false.
            if (canSeek && !KData.Bool(x["party"]))
            {
                VisualElement b = null;
                b = UiKit.Btn("Davet Et", "btn", () => { Game.Send("pinv", "id", id); b.SetEnabled(false); }, row, "sm n-row-b");
            }
        }
        if (cnt2 == 0) UiKit.Txt("Şu an bu haritada parti arayan oyuncu yok.", "note", ct, null);
    }

    public void ShowPlayerInfo(JObject m)
    {
        // Other windows are closed first, so the info window opens alone.
        CloseWindows();
        var f = Win("pinfo", 460, UiKit.ScreenWidth / 2f - 230, 90, "Oyuncu Bilgisi");
        var who = UiKit.Div("h-who", f);
        ClassIcon(who, KData.Str(m["cls"], ""));
        var t = UiKit.Div(null, who);
        // race indexes the KINGDOMS table for the name and picks the name colour.
        int race = (int)KData.Num(m["race"], 0);
        UiKit.Txt(EscapeText(KData.Str(m["name"], "")), "h-who-n", t, "nunito", 900).style.color = KData.KingdomColor(race);
        UiKit.Txt("Seviye " + KData.Num(m["level"], 0) + " " + ClassName(KData.Str(m["cls"], "")) + " · " + KData.Str(StaticData["KINGDOMS"]?[race]?["name"], "")
            + (KData.Str(m["guild"], "").Length > 0 ? " · «" + EscapeText(KData.Str(m["guild"], "")) + "»" : ""), "h-who-s", t, "nunito", 700);
        // Example: exp 250 with need 1000 gives 25, shown as "EXP %25.00"; the value is capped at
        // 100 and need is floored at 1.
        float pct = Mathf.Min(100, 100 * KData.Num(m["exp"], 0) / Mathf.Max(1, KData.Num(m["need"], 1)));
        UiKit.Bar(f, "bar_exp", "c-bar", out var fExp, out var sExp); UiKit.SetBar(fExp, pct / 100); sExp.text = "EXP %" + pct.ToString("0.00");

        var wrap = UiKit.Div("pi-wrap", f);
        var eq = UiKit.Div("pi-eq", wrap);
        // Each equipment slot key shows the worn item, or a placeholder icon named after the slot
        // when it is empty.
        foreach (string k in KData.Strs(StaticData["EQUIP_SLOTS"]))
        {
            var it = m["eq"]?[k] as JObject;
            if (it != null) ItemSlot(eq, it, "pi-s");
            else { var sl = UiKit.Slot(eq, 0, "pi-s"); UiKit.Img("icons/ui/eq_" + k, "h-ph", sl); }
        }
        var stats = UiKit.Div("pi-st", wrap);
        Stat(stats, "HP", FormatNumber(KData.Num(m["hp"], 0)) + " / " + FormatNumber(KData.Num(m["maxHp"], 0)));
        Stat(stats, "MP", FormatNumber(KData.Num(m["mp"], 0)) + " / " + FormatNumber(KData.Num(m["maxMp"], 0)));
        Stat(stats, "Saldırı", FormatNumber(KData.Num(m["atk"], 0)));
        Stat(stats, "Savunma", FormatNumber(KData.Num(m["def"], 0)));
        Stat(stats, "Kritik", "%" + (KData.Num(m["crit"], 0) * 100).ToString("0.0"));
        // Allocated points are listed for each stat key, labelled with the name from STAT_INFO.
        foreach (string s in KData.Strs(StaticData["STAT_KEYS"])) Stat(stats, KData.Str(StaticData["STAT_INFO"]?[s]?["name"], ""), KData.Num(m["alloc"]?[s], 0).ToString("0"));
        Stat(stats, "Savaş Puanı", FormatNumber(KData.Num(m["pvp"], 0)));
        Stat(stats, "Yenilen / Ölüm", KData.Num(m["kills"], 0) + " / " + KData.Num(m["deaths"], 0));
    }

    // =============== LİDERLİK TABLOSU ===============
    // rows null → yalnız çiz
    public void Leaderboard(JArray rows, JArray guilds)
    {
        // guilds is replaced with an empty array only when new rows arrive; otherwise the cached
        // lists stay.
        if (rows != null) { lbRows = rows; lbGuilds = guilds ?? new JArray(); }
        // Data is still cached while the leaderboard is hidden, so it draws right away the next
        // time it is shown.
        if (!Shown("lb")) return;
        RenderLb(false);
    }
}
