using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

// Core of the HUD: link to the game, layers, elements, server state, chat and system log.
public partial class GameHud : MonoBehaviour
{
    /// <summary>
    /// Assigned outside these files. Code here reaches the HUD through it only after it has been
    /// set.
    /// </summary>
    public static GameHud Instance;
    public SytatoGame Game;
    bool active, chatOpen;
    public bool typing;
    VisualElement root, modalLayer, winLayer, tagLayer;
    string zone;
    string[] hbar;

    // ── server state ──
    public JObject inv, stones;
    public string boxId;
    JObject partyState, trade, guild, box, upRes, mapFind, wikiData;
    JArray friends, mails, lbRows, lbGuilds;
    List<JObject> wikiPages;
    List<QMark> qmCache;
    static JObject webGeo, webBake;
    string wikiPage, questSelection, ClassChangeSelection, upLastText, charKey, castId, tgtId, pmSelId, npcName, lostTitle, lostMsg, rebind, mmZone;
    int invPage, mapDynUsed, fpsN;

    // ── elements ──
    VisualElement qtPnl, qtBody, qtFold, TargetWindow, tgtAct, tgtBox, fpsEl, mailB, dock, mmMap, mmDots, deathM, askDialog, menuEl, selPop, selOwner, itip;
    VisualElement mapEl, mapMarks, mapSelf, partyFrame, buffBox, castW, castF, invLock, pageTabs, hsImg, whBar, lowHp, toastBox, sysBox, noticeEl, lostEl, hbBox;
    Label tgtT, tgtL, tgtN, fpsT, fpsG, mailBadge, friendsB, charB, dockTip, durWarn, mapInfo, castT, moneyT, hudZoneT, zoneT, posT, clockT, serverLabel, levelLabel, nameT, hpLabel, mpLabel, expT, portraitLabel;
    Bar tgtBar, hpBar, mpBar, expBar;
    Image mmImg, mapImg, ghost, faceI, figureImage;
    MmArrow mmArrow;
    LvRingEl lvRing;
    MapLayer mapDyn;
    TextField mapQ, chatIn;
    ScrollView mapList, chatLog, sysLog;
    IVisualElementScheduledItem mailShakeIt;

    // ── portrait, textures, timers ──
    const int PORTRAIT_LAYER = 26;
    Camera porCam; Light porLight; RenderTexture faceRT, bodyRT; Entity porSelf;
    static Texture2D lowTex;
    Texture2D bfGrad, mmTex, feedbackTexture;
    byte[] fbImg; string fbImgInfo; bool fbBusy;
    float porLayerAt, lastPortraitTime, castFW, castLeft, BuffBoxWidth, HsBaseHeight, zoneTop, fpsAt, fpsWorst, mapAt, MinimapUpdatedAt, upStartTime;
    bool hbVert, hbMoved, qtFolded, seekOn;

    /// <summary>Quest mark on the maps.</summary>
    class QMark { public float x, z; public string kind, label; }
    /// <summary>Per-frame state of the minimap dots.</summary>
    struct MinimapState { public GameHud Hud; public Entity Entity; public float Height, Scale, zoom; public int Index; }

    // ───────────────────────────────────────────── chat and system log
    public void Sys(string m) => Log(sysLines, m, "sys");
    public void Loot(string m) => Log(sysLines, m, "loot");
    /// <summary>
    /// Only the two names pass through EscapeText. The color and bold tags around them are built
    /// here from the kingdom numbers.
    /// </summary>
    public void Kill(string a, int ak, string b, int bk) =>
        Log(sysLines, "<color=" + KCol(ak) + "><b>" + EscapeText(a) + "</b></color> ⚔ <color=" + KCol(bk) + "><b>" + EscapeText(b) + "</b></color>", "kill");
    public void Notice(string m) { NoticeBar(m); Sys("<color=#ffd84a>" + EscapeText(m) + "</color>"); }
    public void Announce(string m) { Toast(m, "#ffd84a"); Sys("<color=#ffd84a><b>" + EscapeText(m) + "</b></color>"); }
    public void Chat(string name, int kingdom, string msg, string ch)
    {
        // A channel with no CHAT_TAG entry gets no prefix tag, but the line is still logged under
        // that channel.
        string tag = CHAT_TAG.TryGetValue(ch, out var tg) ? "<color=" + tg.col + ">[" + tg.tag + "]</color> " : "";
        Log(lines, tag + "<color=" + KCol(kingdom) + "><b>" + EscapeText(name) + "</b></color>: " + EscapeText(msg), ch);
    }
    /// <summary>
    /// ToHtmlStringRGB drops alpha, so this is always "#" plus six hex digits.
    /// </summary>
    static string KCol(int k) => "#" + ColorUtility.ToHtmlStringRGB(KData.KingdomColor(k));

    // Keeps the last 100 lines of a log and redraws it.
    void Log(List<Line> to, string text, string ch)
    {
        to.Add(new Line { text = text, Channel = ch });
        if (to.Count > 100) to.RemoveAt(0);
        // Any list other than lines is drawn as the system log.
        if (to == lines) RenderChat(); else RenderSys();
    }

    void BuildChat()
    {
        Rect r = GetWebRect(".chat");
        var box = WBox(".chat", root); box.pickingMode = PickingMode.Position;
        var tabs = Row(box); tabEls.Clear();
        foreach (var (t, label) in TABS)
        {
            // In C# each foreach pass has its own t, so every tab's click sets its own channel.
            var tab = WT(tabs, label, 12.744f, 700, MUTED, "nunito"); tab.pickingMode = PickingMode.Position; Pad(tab, 3, 8, 3, 8);
            // RenderChat recolors the label through Item2.
            tabEls[t] = (tab, tab);
            UiKit.Click(tab, () => { chatTab = t; RenderChat(); });
        }
        // The log leaves 26 px for the tabs and 32 px for the field. For a 200 px box the log is
        // 142 px high and the field sits at y 170. Max(0) keeps a short box from getting a
        // negative size.
        chatLog = LogView(box, 0, 26, r.width, Mathf.Max(0, r.height - 58), 8, 4);
        chatIn = UiKit.Field(null, CHAT_HINT[chatTab], false, 200, "chat-in");
        Abs(chatIn, 0, Mathf.Max(0, r.height - 30), r.width, 28); box.Add(chatIn);
        // Trickle-down runs this before the field handles the key. StopPropagation keeps Enter and
        // Escape from going on to other handlers.
        chatIn.RegisterCallback<KeyDownEvent>(ev =>
        {
            if (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter)
            {
                // The Enter that opened the chat in this same frame is not a send.
                if (Time.unscaledTime - chatOpenedAt > 0.01f) { SendChat(chatIn.value); chatIn.value = ""; CloseChat(); }
                ev.StopPropagation();
            }
            else if (ev.keyCode == KeyCode.Escape) { CloseChat(); ev.StopPropagation(); }
        }, TrickleDown.TrickleDown);
    }

    // "/w nick text" whispers, "/w nick" opens that whisper window, "/cmd" of an emote plays it;
    // other lines go to the open tab's channel.
    void SendChat(string text)
    {
        string t = (text ?? "").Trim();
        if (t.Length == 0) return;      // an empty line only closes the chat
        if (t[0] == '/')
        {
            // The limit of 3 keeps the spaces in the message. "/w ali see you there" gives "w",
            // "ali", "see you there". A bare "/w" gives one part and falls through to the emote
            // lookup.
            var p = t.Substring(1).Split(new[] { ' ' }, 3);
            if (p[0] == "w" && p.Length == 3) { Game.Send("wh", "to", p[1], "m", p[2]); return; }
            if (p[0] == "w" && p.Length == 2) { OpenWhisper(p[1], true); return; }
            // An emote matches when any of its cmd strings equals the word. With no EMOTES data
            // nothing matches.
            var em = (StaticData["EMOTES"] as JObject)?.Properties().FirstOrDefault(e => KData.Strs(e.Value["cmd"]).Contains(p[0]));
            if (em != null) { Game.Emote(em.Name); return; }
        }
        // A slash line that is neither a whisper nor an emote is said as typed. If the line
        // already starts with any channel's prefix, the tab's prefix is not added. t has at least
        // one character here, so Substring(0, 1) is in range.
        if (CHAT_PREFIX.TryGetValue(chatTab, out var pre) && !CHAT_PREFIX.ContainsValue(t.Substring(0, 1))) t = pre + t;
        Game.Say(t);
    }

    public void OpenChat()
    {
        // Enter that just closed the chat must not open it again in the same frame.
        if (chatIn == null || Time.frameCount == chatClosedFrame) return;
        chatOpen = typing = true; chatOpenedAt = Time.unscaledTime;
        chatIn.Focus();
    }

    public void CloseChat()
    {
        // OpenChat compares against this frame number.
        chatOpen = typing = false; chatClosedAt = Time.unscaledTime; chatClosedFrame = Time.frameCount;
        chatIn?.Blur();
    }

    bool IsChatField(TextField f) => f == chatIn;

    void BuildSyslog()
    {
        Rect r = GetWebRect(".syslog");
        sysBox = WBox(".syslog", root);
        sysLog = LogView(sysBox, 0, 0, r.width, r.height, 6, 4);
    }

    void RenderChat()
    {
        if (chatLog == null) return;
        var c = chatLog.contentContainer; c.Clear();
        // The "all" tab shows every line; any other tab shows only lines of its own channel.
        foreach (var l in lines) if (chatTab == "all" || l.Channel == chatTab) WT(c, l.text, 13.806f, 600, InkColor, "nunito").style.whiteSpace = WhiteSpace.Normal;
        foreach (var kv in tabEls) kv.Value.Item2.style.color = kv.Key == chatTab ? GoldBright : MUTED;
        // CHAT_HINT needs an entry for every tab key, or the indexer throws.
        chatIn.textEdition.placeholder = CHAT_HINT[chatTab];
        ToBottom(chatLog);
    }

    void RenderSys()
    {
        if (sysLog == null) return;
        var c = sysLog.contentContainer; c.Clear();
        // SYS_COL needs an entry for every channel passed to Log here ("sys", "loot", "kill"); a
        // missing one throws.
        foreach (var l in sysLines) WT(c, l.text, 12.744f, 600, KData.Hex(SYS_COL[l.Channel]), "nunito").style.whiteSpace = WhiteSpace.Normal;
        ToBottom(sysLog);
    }

    ScrollView LogView(VisualElement p, float x, float y, float w, float h, int padX, int padY)
    {
        var sv = new ScrollView(ScrollViewMode.Vertical); sv.AddToClassList("kscroll");
        sv.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        Abs(sv, x, y, w, h); Pad(sv.contentContainer, padY, padX, padY, padX);
        p.Add(sv); return sv;
    }

    // Scrolls to the newest line once the new rows have a layout.
    static void ToBottom(ScrollView sv) => sv.schedule.Execute(() => sv.scrollOffset = new Vector2(0, sv.contentContainer.layout.height));

    // ───────────────────────────────────────────── closure classes of the item card, stats and player menu
    sealed class TipBuilder
    {
        public GameHud Hud;
        public Rect Bounds;
        public void CreateLabel(string text, Color col, float size, int weight, float mt, float mb)
        {
            var l = WT(Hud.itip, text, size, weight, col, "nunito");
            l.style.whiteSpace = WhiteSpace.Normal; l.style.marginTop = mt; l.style.marginBottom = mb;
        }
        // Keeps the card on screen once layout has given it a height.
        public void ClampTop()
        {
            float h = Hud.itip.layout.height;
            // Height is NaN before the first layout pass. The card stays at least 4 px from the
            // top and bottom edges and never goes below Bounds.yMin. With a screen 720 high, h 300
            // and yMin 500, top becomes 416.
            if (!float.IsNaN(h)) Hud.itip.style.top = Mathf.Max(4f, Mathf.Min(Bounds.yMin, UiKit.ScreenHeight - h - 4f));
        }
    }

    sealed class StatPanelState
    {
        public GameHud Hud;
        public int free;
        /// <summary>
        /// The pending points are sent first, then cleared and redrawn.
        /// </summary>
        public void SubmitStats() { Hud.Game.Send("stats", "alloc", JObject.FromObject(Hud.statPend)); CancelStats(); }
        public void CancelStats() { Hud.statPend.Clear(); Hud.RenderChar(false); }
    }

    sealed class StatButtonFactory
    {
        public StatPanelState Submit;
        public string StatKey;
        public VisualElement Row9;
        // A step adds at most the free points left and removes at most what is pending.
        public void AddStatButton(string label, int delta, bool ghost, bool enabled)
        {
            var h = Submit.Hud;
            h.WBtn(Row9, label, () =>
            {
                h.statPend.TryGetValue(StatKey, out int cur);
                // With free 5, 3 already pending and delta +10, n is 2. With delta -5 and cur 2, n
                // is -2. When n is 0 nothing changes and nothing is redrawn.
                int n = delta < 0 ? Mathf.Max(delta, -cur) : Mathf.Min(delta, Submit.free - h.statPend.Values.Sum());
                if (n == 0) return;
                // Keys that reach zero are removed, so statPend holds only nonzero entries when it
                // is sent.
                if (cur + n == 0) h.statPend.Remove(StatKey); else h.statPend[StatKey] = cur + n;
                h.RenderChar(false);
            }, ghost, true, enabled).style.marginLeft = 4;
        }
    }

    sealed class PlayerMenuBuilder
    {
        public GameHud Hud;
        public Entity Player;
        public string PlayerId, PlayerName;
        public VisualElement Menu;
        /// <summary>
        /// The menu closes before the action runs.
        /// </summary>
        public void AddItem(string t, Action fn) => UiKit.Click(UiKit.Txt(t, "h-menu-i", Menu, "nunito", 700), () => { Hud.CloseMenu(); fn(); });
        public void Whisper() => Hud.OpenWhisper(PlayerName, true);
        public void RequestTrade() => Hud.Game.Send("treq", "id", PlayerId);
        public void InviteToParty() => Hud.Game.Send("pinv", "id", PlayerId);
        public void RequestFriend() => Hud.Game.Send("freq", "id", PlayerId);
        public void ShowInfo() => Hud.Game.Send("pinfo", "id", PlayerId);
        public void Duel() => Hud.PlayerMenuDuel(Player);
        /// <summary>
        /// Trickle-down on the root lets OutsideMenu see a press before the element under the
        /// pointer does.
        /// </summary>
        public void RegisterOutsideClick() => UiKit.Root.RegisterCallback<PointerDownEvent>(Hud.OutsideMenu, TrickleDown.TrickleDown);
    }

    sealed partial class BankScope
    {
        // Digits only, so "1.500" reads as 1500; an empty or unreadable field is 0.
        long ReadAmount() { long.TryParse(new string((AmountField.value ?? "").Where(char.IsDigit).ToArray()), out long n); return n; }
    }

    // Inventory slot: right click or double click acts, a left drag moves, a plain click goes to the trade or NPC window;
    // Ctrl + click on a stack asks how many to split off.
    sealed partial class SlotDragHandler
    {
        internal void OnSlotPointerDown(PointerDownEvent ev)
        {
            // The split can take at most n - 1 and offers half by default. For a stack of 7 the
            // limit is 6 and the default 3.
            if (ev.button == 0 && ev.ctrlKey && Hud.ItemAt(Slot) is JObject st && KData.Num(st["n"], 1) > 1)
            {
                int i = ((SlotRef)Slot.userData).Index, n = (int)KData.Num(st["n"], 1);
                Hud.QtyDialog(st, ItemName(st), null, n - 1, n / 2, "Böl", $"Elinde {n} tane. Ayrılacak adet:", long.MaxValue, "En çok", k => Hud.Game.Send("split", "i", i, "n", k));
                ev.StopPropagation(); return;
            }
            if (ev.button == 1 || ev.clickCount == 2) { Hud.HideTip(); Hud.Act(Slot); ev.StopPropagation(); return; }
            if (ev.button != 0 || Hud.ItemAt(Slot) == null) return;
            // The press only records a pending drag. Capture keeps move and up events on this slot
            // after the pointer leaves it.
            Hud.drag = (Slot, ev.position, false);
            Slot.CapturePointer(ev.pointerId);
        }

        internal void OnSlotPointerMove(PointerMoveEvent ev)
        {
            // Only the slot that owns the current drag reacts.
            if (!(Hud.drag is { } d) || d.el != Slot) return;
            if (!d.dragging)
            {
                // Moves under 6 px keep it a click.
                if (Vector2.Distance(ev.position, d.st) < 6f) return;
                Hud.drag = (Slot, d.st, true); Hud.HideTip();
                Hud.ghost.image = UiKit.Icon("icons/items/" + KData.Str(Hud.ItemAt(Slot)?["id"], ""));
                Hud.ghost.BringToFront(); UiKit.Show(Hud.ghost, true);
            }
            var lp = Hud.root.WorldToLocal(ev.position);
            Hud.ghost.style.left = lp.x - 20f; Hud.ghost.style.top = lp.y - 20f;
        }

        internal void OnSlotPointerUp(PointerUpEvent ev)
        {
            if (!(Hud.drag is { } d) || d.el != Slot) return;
            // Drag state and capture are cleared before any branch, so every return below leaves
            // no drag behind.
            Hud.drag = null; Slot.ReleasePointer(ev.pointerId); UiKit.Show(Hud.ghost, false);
            var r = (SlotRef)Slot.userData; Vector2 at = ev.position;
            if (!d.dragging) { if (Hud.trade != null) Hud.TradeOffer(r.Index); else Hud.NpcAct(r.Index); return; }
            // Drop targets are tried in order: inventory slot, equipment slot, hotbar, trade
            // window, and finally whatever is under the pointer for the NPC.
            var to = Hud.invSlots.FirstOrDefault(s => s.worldBound.Contains(at));
            // An equipped item only comes off when dropped on an inventory slot; any other drop
            // does nothing.
            if (r.EquipKey != null) { if (to != null) Hud.Game.Send("unequip", "slot", r.EquipKey); return; }
            int hb = Array.FindIndex(Hud.hbPos, x => x != null && x.worldBound.Contains(at));
            string pot = KData.Str(ItemDefinition(Hud.ItemAt(Slot))?["pot"]);
            // Dropping on the same slot sends no swap.
            if (to != null) { int ti = ((SlotRef)to.userData).Index; if (ti != r.Index) Hud.Game.Send("swap", "a", r.Index, "b", ti); }
            else if (Hud.eqSlots.Values.Any(s => s.worldBound.Contains(at))) Hud.Game.Send("use", "i", r.Index);
            else if (hb >= 0 && pot.Length > 0) Hud.BarSetAt("p:" + pot, hb);
            else if (Hud.trade != null && Hud.wins.TryGetValue("trade", out var tw) && tw.parent.worldBound.Contains(at)) Hud.TradeOffer(r.Index);
            else Hud.NpcDrop(r.Index, Hud.root.panel?.Pick(at));
        }
    }
}
