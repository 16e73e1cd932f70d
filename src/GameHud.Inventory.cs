/*
 * Handles the HUD's windows, the inventory panel, the hotbar and inventory updates from the
 * server. Close and Toggle open and shut windows by string key, and Close runs extra cleanup for
 * some keys. SetInv stores the latest inventory JObject and redraws whatever is showing. OpenInv
 * builds absolutely positioned equipment slots, page tabs and a grid of INV_PAGE slots (35 by
 * default) from measured rects. FillInv maps each grid slot to an index into inv["inv"] through
 * the SlotRef in its userData. Slot actions resolve the item again through ItemAt and send
 * commands with Game.Send.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

/// Kuşanma, envanter, HUD kısayolları ve pencereler.
public partial class GameHud : MonoBehaviour
{
    // ---- pencere yaşam döngüsü ----
    void Close(string k)
    {
        // A key with no open window returns at once, so calling Close twice, or for a window that
        // was never opened, does nothing.
        if (!wins.TryGetValue(k, out var w))
        {
            return;
        }

        // Removes the parent of the stored element rather than the element itself, so the whole
        // window frame leaves the visual tree.
        w.parent?.RemoveFromHierarchy();
        wins.Remove(k);
        // Closing the inventory also hides any item tooltip and drops its side-placement entry, so
        // neither outlives the panel.
        if (k == "inv")
        {
            HideTip();
            winSide.Remove("inv");
        }

        if (k == "char")
        {
            statPend.Clear();
        }

        if (k == "npc")
        {
            NpcClosed();
        }

        winKey.Remove(k);
        if (k == "map")
        {
            mapEl = null;
            mapMarks = null;
            mapSelf = null;
        }

        if (k == "keys")
        {
            rebind = null;
        }

        if (k == "set")
        {
            CloseSel();
        }

        // A cancel is sent only while a trade is active, so closing the trade window also ends the
        // trade on the server side.
        if (k == "trade" && trade != null)
        {
            Game.Send("tcancel");
        }

        // Runs after "inv" has left wins. Close("npc") never reaches this branch, so the recursion
        // stops after one level.
        if (k == "inv" && Shown("npc"))
        {
            Close("npc");
        }
    }

    /// <summary>
    /// True while any keyed window, the confirmation dialog or the menu is open.
    /// </summary>
    public bool AnyWindow()
    {
        return wins.Count > 0 || askDialog != null || menuEl != null;
    }

    public void CloseWindows()
    {
        // The keys are copied with ToList because Close removes entries from wins during the loop.
        foreach (var k in wins.Keys.ToList())
        {
            Close(k);
        }

        CloseMenu();
        if (askDialog != null)
        {
            askDialog.RemoveFromHierarchy();
            askDialog = null;
        }

        HideTip();
    }

    /// <summary>
    /// Closes the window if it is shown and otherwise opens it. Before root exists, the call is
    /// ignored.
    /// </summary>
    public void Toggle(string w)
    {
        if (root == null)
        {
            return;
        }

        if (Shown(w))
        {
            Close(w);
            return;
        }

        switch (w)
        {
            case "inv":
                OpenInv();
                break;
            case "char":
                RenderChar(true);
                break;
            // Toggle("settings") with "set" open misses the Shown(w) check above, because the key
            // differs. It reaches this branch, finds "set" shown and closes it.
            case "set": case "settings":
                if (Shown("set"))
                {
                    Close("set");
                }
                else
                {
                    OpenSettings(false);
                }

                break;
            case "keys":
                OpenKeys(false);
                break;
            case "skills":
                RenderSkills(true);
                break;
            case "quest":
                RenderQuestWin(true);
                break;
            case "craft":
                RenderCraftInfo(true);
                break;
            case "friends":
                RenderFriends(true);
                break;
            case "guild":
                RenderGuild(true);
                break;
            case "party": case "seek":
                RenderParty(true);
                break;
            case "lb":
                RenderLb(true);
                break;
            case "mall":
                RenderMall(true);
                break;
            case "mail":
                RenderMailWin(true);
                break;
            case "map":
                OpenMap();
                break;
            case "wiki":
                RenderWiki(true, null);
                break;
            case "fb":
                OpenFeedback(false);
                break;
            case "emote":
                OpenEmotes();
                break;
            // Any unknown key gets a placeholder window registered under that same key, so a
            // second Toggle closes it.
            default:
                Soon(w);
                break;
        }
    }

    private void Soon(string k)
    {
        // A window 340 wide, centred horizontally (half the screen width minus 170) and placed at
        // 28% of the screen height.
        var w = Win(k, 340, UiKit.ScreenWidth / 2f - 170f, UiKit.ScreenHeight * 0.28f);
        UiKit.Txt("Bu pencere yeni arayüze taşınıyor; bir sonraki sürümde burada olacak.", "note wrap", w).style.marginTop = 0;
        var r = UiKit.Div("h-row2", w);
        UiKit.Btn("Kapat", "btn_gh", () => Close(k), r);
    }

    // ---- fare/kısayol kancaları (KInput/overlay'den) ----
    public bool MouseOverUi(Vector2 screenPos)
    {
        // While the HUD is inactive, every position counts as over the UI, so clicks are not
        // passed through to the world.
        if (!active)
        {
            return true;
        }

        return UiKit.OverUI() || drag != null; // sürükleme anında her yer "UI" sayılsın (tıklama aşağı sızmasın)
    }

    // Hızlı çubuk: basarken kısa parlasın
    public void UseBar(int pos)
    {
        // An out-of-range position or an empty bar entry is ignored.
        if (hbar == null || pos < 0 || pos >= hbar.Length || hbar[pos] == null)
        {
            return;
        }

        var k = hbar[pos];
        // Entries starting with 's' are skills, and the next character is read as a single digit.
        // For example, "s3" gives skill index 3.
        if (k[0] == 's')
        {
            var i = k[1] - '0';
            BarPressFx(i);
            Game.UseSkill(i);
            return;
        }

        // Any other entry is treated as a potion. "p:hp" flashes bar effect 5 and every other
        // potion flashes 6. Substring(2) drops the two-character prefix, so "p:hp" sends "hp".
        BarPressFx(k == "p:hp" ? 5 : 6);
        Game.Send("pot", "k", k.Substring(2));
    }

    // ---- veriden gelen güncellemeler ----
    public void SetInv(JObject m)
    {
        // The whole message replaces the stored inventory. boxId changes only when the message
        // carries one, and otherwise the previous value stays.
        inv = m;
        if (m["boxId"] != null)
        {
            boxId = KData.Str(m["boxId"], null);
        }

        if (Shown("inv"))
        {
            FillInv();
        }

        Pots();
        if (Shown("char"))
        {
            RenderChar(false);
        }

        RenderNpc(false);
        RefreshSocial();

        // Dayanıklılığı biten malzeme — tek seferlik sistem satırı
        var bs = new List<string>();
        // Names of broken items are gathered from both the equipped slots and the bag.
        var eq = m["eq"] as JObject;
        if (eq != null)
        {
            foreach (var kv in eq)
            {
                if (KData.IsBroken(kv.Value))
                {
                    bs.Add(KData.Str(KData.Item(KData.Str(kv.Value["id"], ""))?["name"], ""));
                }
            }
        }

        var items = m["inv"] as JArray;
        if (items != null)
        {
            foreach (var x in items)
            {
                if (x is JObject && KData.IsBroken(x))
                {
                    bs.Add(KData.Str(KData.Item(KData.Str(x["id"], ""))?["name"], ""));
                }
            }
        }

        // Distinct removes repeats, so two broken copies of one item are listed once. The joined
        // string serves as a key, and the message is printed only when it differs from the last
        // one.
        var key = string.Join(", ", bs.Distinct());
        if (key.Length > 0 && key != lastBroken)
        {
            Sys("<color=#ff6a5a>Dayanıklılığı bitti: " + key + " — demircide tamir ettir.</color>");
        }

        // Called on every update, including when the key is empty.
        DurWarn(key);
        // When nothing is broken, lastBroken becomes "". The same item breaking again later will
        // then print its message anew.
        lastBroken = key;
    }

    // Slot elemanından env öğesini bul (tek kaynak: userData yığın referansı)
    JToken ItemAt(VisualElement el)
    {
        // A slot's userData is either the item object itself or a SlotRef. A SlotRef is resolved
        // against the current inv on every call, so it always reflects the latest data.
        if (el?.userData is JObject it)
        {
            return it;
        }

        if (!(el?.userData is SlotRef r) || inv == null)
        {
            return null;
        }

        JToken got;
        if (r.EquipKey == null)
        {
            JArray arr;
            // Bag slots need an Index in [0, Count) and an existing inv array. Anything else
            // resolves to null, including the -1 or out-of-range index of a locked slot.
            got = r.Index >= 0 && (arr = inv["inv"] as JArray) != null && r.Index < arr.Count ? arr[r.Index] : null;
        }
        else
        {
            got = inv["eq"]?[r.EquipKey];
        }
        // Non-object tokens, such as a JSON null in an empty equipment key, are returned as null.
        return got is JObject jo ? jo : null;
    }

    // ---- ENV penceresi ----
    private void OpenInv()
    {
        // Panel sabit 272 genişlikte
        var w = Win("inv", 336, UiKit.ScreenWidth / 2f - 168f, 44);
                 w.style.position = Position.Relative;
                 w.style.width = 272;
                 w.style.height = 705;

                 // Ekipman kuklası ve portre
        var dr = ElementRect(".eq-doll", 0);
        var dollEl = UiKit.Div(null, w); Abs(dollEl, dr.x, dr.y, dr.width, dr.height);
        WSkin(dollEl, "eqdoll", 4);
        dollEl.pickingMode = PickingMode.Ignore;
        var pr = ElementRect(".eq-pic", 0);
        var picEl = UiKit.Div(null, w); Abs(picEl, pr.x, pr.y, pr.width, pr.height);
        WSkin(picEl, "eqpic", 4);
        picEl.pickingMode = PickingMode.Ignore;
        picEl.style.overflow = Overflow.Hidden;
        figureImage = new Image { scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore };
        Abs(figureImage, 0, 0, pr.width, pr.height);
        picEl.Add(figureImage);
        lastPortraitTime = 0;
        portraitLabel = null;

        eqSlots.Clear();

        invSlots.Clear();
        // This local Rect shadows the inv field inside OpenInv. It holds the first equipment
        // slot's rect, and every later use of inv in this method means this rect.
        var inv = ElementRect("#w-inv .islot.eq", 0); // ilk (sol/üst) yuva örneği
        var nr = GetWebRect("#w-inv .islot.eq .slbl", 0);
        // Each tuple is (slot key, column, row). Column 0 sits at inv.x, and column 1 is mirrored
        // from the doll's right edge. With a doll width of 250, inv.x of 10 and a slot width of
        // 40, the right column lands at x = 200. Rows step by height plus 5.
        foreach (var pair in new[]
                 {
                     ("helmet", 0, 0), ("weapon", 0, 1), ("armor", 0, 2), ("boots", 0, 3),
                     ("earring", 1, 0), ("necklace", 1, 1), ("ring", 1, 2), ("shield", 1, 3)
                 })
        {
            var slot = WSlot(w);
            Abs(slot, pair.Item2 == 0 ? inv.x : dr.width - inv.x - inv.width, inv.y + pair.Item3 * (inv.height + 5), inv.width, inv.height);
            slot.userData = new SlotRef { EquipKey = pair.Item1 };
            var nm = WTxt("#w-inv .islot.eq .slbl", slot, UiKit.ToUpperTurkish(KData.Str(StaticData["SLOT_NAMES"]?[pair.Item1], "")), TextAnchor.MiddleCenter);
            // Fill finds this label by the name "ph" and shows it only while the slot is empty.
            nm.name = "ph"; // boşken yer tutucu; takılınca Fill gizler
            // The label sits along the bottom of the slot, inset by 1 pixel on each side.
            Abs(nm, 1, inv.height - 2 - nr.height, inv.width - 2, nr.height);
            BindSlot(slot);
            eqSlots[pair.Item1] = slot;
        }

        // Sayfa sekmeleri
        var tabR = ElementRect(".inv-tab", 0);
        pageTabs = UiKit.Div(null, w);
        Abs(pageTabs, 0, tabR.y, 200, tabR.height);
        pageTabs.pickingMode = PickingMode.Ignore;
        foreach (var pg in new[] { (0, "I"), (1, "II") })
        {
            var tb = UiKit.Div(null, pageTabs);
            // Each tab is offset by its page number times (tab width + 3).
            Abs(tb, pg.Item1 * (tabR.width + 3), 0, tabR.width, tabR.height);
            tb.pickingMode = PickingMode.Position;
            var tl = WTxt(".inv-tab", tb, pg.Item2, TextAnchor.MiddleCenter);
            Abs(tl, 0, 0, tabR.width, tabR.height);
            tl.name = "t";
            // Copied per iteration so that each tab's closures compare against and set their own
            // page.
            var k = pg.Item1;
            WHover(tb, "itab", "itab_h", 3, () => invPage == k, "itab_on");
            UiKit.Click(tb, () => { invPage = k; FillInv(); });
        }

        // Sırala / para
        var so = ElementRect("#inv-sort", 0);
        var sortEl = UiKit.Div(null, w); Abs(sortEl, so.x, so.y, so.width, so.height);
        sortEl.pickingMode = PickingMode.Position;
        WHover(sortEl, "isort", "isort_h", 3);
        sortEl.tooltip = "Otomatik sırala: en değerliden en değersize, boşluksuz; yığınlar birleşir";
        Abs(WTxt("#inv-sort", sortEl, "⇅ Sırala", TextAnchor.MiddleCenter), 0, 0, so.width, so.height);
        // Sorting happens on the server. Nothing is reordered locally, so the grid changes only
        // when a new inventory reaches SetInv.
        UiKit.Click(sortEl, () => Game.Send("invsort"));

        var ac = ElementRect("#inv-akce", 0);
        var akceEl = UiKit.Div(null, w);
                 // Anchored to the right edge instead of the measured x, so the container grows
                 // leftward as the money text gets longer.
                 akceEl.style.position = Position.Absolute;
                 akceEl.style.right = 0;
                 akceEl.style.top = ac.y;
                 akceEl.style.height = ac.height;
                 akceEl.style.flexDirection = FlexDirection.Row;
                 akceEl.style.alignItems = Align.Center;
                 akceEl.style.paddingLeft = 25;
                 akceEl.style.paddingRight = 8;
                 akceEl.pickingMode = PickingMode.Ignore;
                 WSkin(akceEl, "iakce", 4); // altın kesesi kabı — düz bar yerine atlas kalıbı
        // The amount is written later by FillInv.
        moneyT = WTxt("#inv-akce", akceEl, "", TextAnchor.MiddleLeft);
                 moneyT.style.position = Position.Relative;
                 moneyT.style.width = StyleKeyword.Auto;
                 moneyT.style.height = StyleKeyword.Auto;
                 moneyT.style.left = 0;
                 moneyT.style.top = 0;

        // Izgara: 35
        var gr = ElementRect(".inv-grid", 0);
        var gridEl = UiKit.Div(null, w);
        Abs(gridEl, gr.x, gr.y, gr.width, gr.height);
        WSkin(gridEl, "igrid", 4);
        gridEl.pickingMode = PickingMode.Ignore;
                 var islr = ElementRect(".inv-grid .islot", 0);
                 var gridp = KData.GetInt("INV_PAGE", 35); // sayfa başına yuva (2×35 = 70)
                 for (var i = 0; i < gridp; i++)
                 {
                     var slot = WSlot(w);
                     // Five columns. Slot i goes to column i % 5 and row i / 5, stepping by size +
                     // 3. For example, i = 7 lands in column 2, row 1.
                     Abs(slot, islr.x + i % 5 * (islr.width + 3), islr.y + i / 5 * (islr.height + 3), islr.width, islr.height);
                     // A SlotRef without an EquipKey marks a bag slot. FillInv rewrites its Index
                     // for the current page.
                     slot.userData = new SlotRef();
                     BindSlot(slot);
                     invSlots.Add(slot);
                 }

                 // Kilitli yuva ipucu: alttaki notun üstünde ayrı bir şerit
        var nr2 = ElementRect(".eq-note", 0);
        // A strip placed 34 above the note row. FillInv shows it only when the current page has at
        // least one locked slot.
        invLock = Row(w, Justify.SpaceBetween);
                    invLock.style.position = Position.Absolute;
                    invLock.style.left = 0;
                    invLock.style.right = 0;
                    invLock.style.top = nr2.y - 34; // not satırının üstündeki ayrı şerit
                    invLock.pickingMode = PickingMode.Ignore;
        var lk = WT(invLock, "🔒 Kilitli yuvalar <b>Envanter Genişletme</b> ile açılır; her biri 2 sıra (10 yuva) açar.", 12.744f, 600, MUTED, "nunito");
                 lk.style.flexShrink = 1;
                 lk.style.marginRight = 6;
        var shopBtn = WBtn(invLock, "Altın Çarşısı", () => Toggle("mall"), false, true, true);
                    shopBtn.style.flexShrink = 0;
        Abs(WTxt(".eq-note", w, "Sağ tık: kuşan / kullan · Sürükle: taşı · Ctrl + tık: böl", TextAnchor.MiddleCenter), 0, nr2.y, nr2.width, nr2.height);

        FillInv();
    }

    // Env slotu: adlandırılmış atlas yuvası (islot).
    VisualElement WSlot(VisualElement p)
    {
        var s = UiKit.Div("kslot wslot", p);
        s.pickingMode = PickingMode.Position;
        s.style.position = Position.Absolute;
        WSkin(s, "islot", 4);
        s.RegisterCallback<PointerEnterEvent>(_ =>
        {
            if (!s.ClassListContains("lk")) WSkin(s, s.ClassListContains("has") ? "islot_h" : "islot", 4);
        });
        s.RegisterCallback<PointerLeaveEvent>(_ =>
        {
            WSkin(s, s.ClassListContains("lk") ? "islot_lock" : s.ClassListContains("has") ? "islot_has" : "islot", 4);
        });
        return s;
    }

    // Eşyaları yuvalara dök (ikon + artı + sayı + dayanıklılık)
    private void FillInv()
    {
        // Nothing happens while the window is closed or before any inventory data has arrived.
        if (!Shown("inv") || inv == null)
        {
            return;
        }

        var pg = KData.GetInt("INV_PAGE", 35);
        // The array length is the number of unlocked slots. If the array is missing, one full page
        // counts as unlocked. With 45 entries and 35 per page, page II covers indices 35 to 69,
        // and indices 45 to 69 (25 slots) are locked.
        var have = (inv["inv"] as JArray)?.Count ?? pg;
        foreach (var kv in eqSlots)
        {
            Fill(kv.Value, inv["eq"]?[kv.Key] as JObject);
        }

        var any = false;
        for (var i = 0; i < invSlots.Count; i++)
        {
            var slot = invSlots[i];
            // The global index is page times page size plus the grid position.
            var itx = invPage * pg + i;
            ((SlotRef)slot.userData).Index = itx;
            var lk = itx >= have;
            any |= lk;
            if (slot.ClassListContains("lk") != lk)
            {
                slot.EnableInClassList("lk", lk);
                // "?" never matches Fill's cache key, which is "" or JSON, so the next Fill always
                // redraws the slot and switches its skin.
                slot.viewDataKey = "?"; // Fill cache'ini düşür
            }
            slot.tooltip = lk ? "Kilitli: Envanter Genişletme 2 sıra açar" : null;
            // A locked slot is filled with null, so it shows no item even if the array held one.
            Fill(slot, lk ? null : inv["inv"]?[itx] as JObject);
        }

        UiKit.Show(invLock, any);

        // Sekme etiketlerinin rengi (aktif sekme = sarı)
        foreach (var ch in pageTabs.Children())
        {
            // Each tab's stored Action<bool> is called with false before the labels are
            // recoloured.
            if (ch.userData is Action<bool> s)
            {
                s(false);
            }
        }

        var ti = 0;
        foreach (var ch in pageTabs.Children())
        {
            var nm = ch.Q<Label>("t");
            if (nm != null)
            {
                // The label of the active page turns GoldBright, and the other tabs get a fixed
                // tan colour.
                nm.style.color = ti == invPage ? GoldBright : (Color)new Color32(157, 138, 100, 255);
            }

            ti++;
        }

        // The amount comes from inv["akce"], falls back to player["akce"], and is 0 when both are
        // missing.
        moneyT.text = FormatNumber(KData.Num(inv["akce"] ?? player?["akce"], 0)) + " " + KData.Currency;
    }

    // Bir slot karosu: yuva KABI = idle; kilit/sahip TONU atlas renk geçişiyle (lock/has) gelir
    private void Fill(VisualElement div, JObject it)
    {
        // The cache key is the item's compact JSON, or "" for an empty slot. A fresh empty slot
        // has a null viewDataKey, which counts as "", so it returns here and keeps the skin WSlot
        // gave it.
        var h = it == null ? "" : it.ToString(Formatting.None); // içerik hash'i — değişmeyen yuvayı atla
        if ((div.viewDataKey ?? "") == h)
        {
            return;
        }

        div.viewDataKey = h;
        // Only the "ii" overlay is rebuilt, so the "ph" placeholder label survives.
        foreach (var ch in div.Children().Where(c => c.name == "ii").ToList())
        {
            ch.RemoveFromHierarchy();
        }

        UiKit.Show(div.Q("ph"), it == null); // boşken yer tutucu

        div.RemoveFromClassList("broken");
        div.EnableInClassList("has", it != null); // sahiplik = atlastaki has geçişi
        // Skin priority is locked, then occupied, then idle.
        WSkin(div, div.ClassListContains("lk") ? "islot_lock" : it != null ? "islot_has" : "islot", 4);
        if (it == null)
        {
            return;
        }

        var id = KData.Str(it["id"], "");
        var def = KData.Item(id);
        // The overlay ignores picking, so pointer events reach the slot and its drag handler.
        var ign = IgnorePicking(UiKit.Div(null, div));
        ign.name = "ii";
                 ign.style.position = Position.Absolute;
                 ign.style.left = 0; ign.style.top = 0; ign.style.right = 0; ign.style.bottom = 0;
        var img = UiKit.Img("icons/items/" + id, null, ign);
                 img.style.position = Position.Absolute;
                 img.style.left = 2; img.style.top = 2; img.style.right = 2; img.style.bottom = 2;
        var plus = (int)KData.Num(it["plus"], 0);
        // A missing stack count defaults to 1, and only stacks of 2 or more show a number.
        var n = (int)KData.Num(it["n"], 1);
        if (plus > 0)
        {
            // ItemName hides the +N on tools in the same way.
            if (!KData.Bool(def?["tool"])) // araçta +N gösterilmez
            {
                var pl = WT(ign, "+" + plus, 11.682f, 700, (Color)new Color32(255, 216, 74, 255), "nunito");
                pl.style.position = Position.Absolute;
                pl.style.right = 2;
                pl.style.top = 0;
                pl.style.textShadow = new TextShadow { offset = new Vector2(0, 1), blurRadius = 2, color = Color.black };
            }
        }

        if (n > 1)
        {
            var cnt = WT(ign, n.ToString(), 11.682f, 700, Color.white, "nunito");
            cnt.style.position = Position.Absolute;
            cnt.style.right = 2;
            cnt.style.bottom = 0;
            cnt.style.textShadow = new TextShadow { offset = new Vector2(0, 1), blurRadius = 2, color = Color.black };
        }

        // Dayanıklılık çubuğu
        if (KData.HasDur(id))
        {
            var d = KData.ToolDur(it);
            var md = KData.ToolMaxDur(id);
            // Tools always show the bar. Other items show it only when damaged.
            if (KData.Bool(def?["tool"]) || d < md)
            {
                var bar = IgnorePicking(UiKit.Div("h-dur", ign));
                var f = IgnorePicking(UiKit.Div("h-dur-f", bar));
                f.style.width = Length.Percent(100f * Mathf.Clamp01(d / md));
                // The fill turns red at or below 10% of maximum. With a maximum of 200, a
                // durability of 20 gives 200 ≤ 200, so the bar is red.
                if (d * 10 <= md)
                {
                    f.style.backgroundColor = KData.Hex("#ff5a4a");
                }
            }
        }

        if (KData.IsBroken(it))
        {
            div.AddToClassList("broken");
        }
    }

    private void BindSlot(VisualElement s)
    {
        // A single handler object per slot receives all five pointer events, so drag state stays
        // per slot.
        var h = new SlotDragHandler { Hud = this, Slot = s };
        h.Slot.RegisterCallback<PointerEnterEvent>(h.OnPointerEnter);
        h.Slot.RegisterCallback<PointerLeaveEvent>(h.OnPointerLeave);
        h.Slot.RegisterCallback<PointerDownEvent>(h.OnSlotPointerDown);
        h.Slot.RegisterCallback<PointerMoveEvent>(h.OnSlotPointerMove);
        h.Slot.RegisterCallback<PointerUpEvent>(h.OnSlotPointerUp);
    }

    // Yuva eylemi: çıkar / takasa koy / NPC / kullan
    private void Act(VisualElement s)
    {
        // Checks run in priority order: an equipped item is unequipped, an open trade takes the
        // item as an offer, then the NPC window may consume the click, and only after that is the
        // item used.
        var r = (SlotRef)s.userData;
        var it = ItemAt(s);
        if (it == null)
        {
            return;
        }

        if (r.EquipKey != null)
        {
            Game.Send("unequip", "slot", r.EquipKey);
            return;
        }

        if (trade != null && r.Index >= 0)
        {
            TradeOffer(r.Index);
            return;
        }

        if (NpcAct(r.Index))
        {
            return;
        }

        var def = KData.Item(KData.Str(it["id"], ""));
        // The index is copied now, because FillInv rewrites r.Index on a page switch before a
        // pending confirmation is answered.
        var idx = r.Index;
        // Items with a non-null "auto" field are toggles, and the prompt wording follows their
        // current "on" flag.
        if (def?["auto"] != null && def["auto"].Type != JTokenType.Null)
        {
            var on = KData.Bool(it["on"]);
            Ask("<b>" + EscapeText(KData.Str(def["name"], "")) + "</b> " + (on ? "kapatılsın" : "açılsın") + " mı?", () => Game.Send("use", "i", idx));
            return;
        }

        if (KData.Str(def?["use"], "") == "rename")
        {
            Toast("Nick değiştirme penceresi yakında; şimdilik web sürümünden kullan.", "#ffb070");
            return;
        }

        if (KData.Bool(def?["confirm"]))
        {
            // Irreversible uses send an extra ok = 1 only after the player confirms.
            Ask("<b>" + EscapeText(KData.Str(def["name"], "")) + "</b> kullanılsın mı?<br><size=12>" + EscapeText(KData.Str(def["desc"], "")) + "</size><br><color=#ff8a7a>Bu işlem geri alınamaz.</color>", () => Game.Send("use", "i", idx, "ok", 1));
            return;
        }

        Game.Send("use", "i", idx);
    }

    static string ItemName(JToken it)
    {
        var def = KData.Item(KData.Str(it["id"], ""));
        var plus = (int)KData.Num(it["plus"], 0);
        var n = (int)KData.Num(it["n"], 1);
        // "Kılıç" at +3 with a count of 1 gives "Kılıç +3". A count of 5 with no plus gives "Kılıç
        // x5".
        return KData.Str(def?["name"], "") + (plus > 0 && !KData.Bool(def?["tool"]) ? " +" + plus : "") + (n > 1 ? " x" + n : "");
    }

    // +N artışıyla değer: her artı en az 1 puan ekler
    static int PlusVal(float b, int plus, float rate)
    {
        // A base of 0 stays 0. Otherwise each plus adds at least 1. With base 10, rate 0.02 and
        // plus 3, round(0.6) = 1 is below 3, so the result is 10 + 3 = 13.
        return b == 0 ? 0 : Mathf.RoundToInt(b) + Mathf.Max(plus, Mathf.RoundToInt(b * rate * plus));
    }
}
