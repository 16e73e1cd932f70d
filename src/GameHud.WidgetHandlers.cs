/*
 * Nested helper classes that hold per-widget state and event handlers for the HUD: party frames
 * and their context menu, mail rows, the trade window, hover skins, draggable panels, option
 * buttons, the wiki browser and windows. Each instance keeps the GameHud plus the element or id it
 * needs. Its methods are registered as UI Toolkit callbacks or passed on as System.Action, so a
 * later click, hover, drag or text change can reach the HUD. Handlers restyle an element in place,
 * send a short command through Hud.Game.Send, or call a HUD render method to rebuild a panel.
 * Selection and query state (mailSel, tradeOffer, wikiPage, wikiQ, drag) lives on the GameHud, and
 * these handlers read and write it there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

public partial class GameHud {

    private sealed partial class PartyMemberContext {
        /// <summary>
        /// Draws the background image over all of br, then adds a clipping child 1 px inside br
        /// whose width is FrameRect.width times k clamped to 0..1. The fill image inside it is
        /// always full FrameRect size, so only the clipped fraction shows. For example, FrameRect
        /// width 100 and k 0.35 give a 35 px clip over a 100 px fill, and k 1.7 is treated as 1.
        /// The clip is sized from FrameRect, not from br.
        /// </summary>
        internal void DrawBar(UnityEngine.Rect br, string bg, string fill, float k) {
            GameHud.WImg(bg, Row6, br.x, br.y, br.width, br.height);
            // Ignoring picking keeps the clip element from taking pointer events that the row
            // should receive.
            UnityEngine.UIElements.VisualElement a = new UnityEngine.UIElements.VisualElement() { pickingMode = UnityEngine.UIElements.PickingMode.Ignore };
            a.style.overflow = UnityEngine.UIElements.Overflow.Hidden;
            GameHud.Abs(a, br.x + 1f, br.y + 1f, this.Layout.FrameRect.width * UnityEngine.Mathf.Clamp01(k), this.Layout.FrameRect.height);
            this.Row6.Add(a);
            GameHud.WImg(fill, a, 0f, 0f, this.Layout.FrameRect.width, this.Layout.FrameRect.height);
        }

        /// <summary>
        /// Right button opens the party menu at the pointer. Left double-click targets the member's
        /// entity. Both stop propagation so outer handlers do not also react. A single left click
        /// falls through without stopping.
        /// </summary>
        internal void HandlePointerDown(UnityEngine.UIElements.PointerDownEvent ev) {
            if (ev.button == 1) {
                this.Layout.Hud.PartyMenu(this.Entry, ev.position);
                ev.StopPropagation();
                return;
            }
            if (ev.button == 0 && ev.clickCount == 2) {
                Entity item;
                // The member can only be targeted when its id is in the entity table and the
                // entity's own bool conversion is true; otherwise a toast is shown instead.
                if (this.Layout.Hud.Game.ents.TryGetValue(this.ItemId, out item) && (bool)item) {
                    this.Layout.Hud.Game.target = item;
                    // Clearing attacking means selecting a member by double-click never leaves an
                    // attack running on it.
                    this.Layout.Hud.Game.attacking = false;
                }
                else {
                    this.Layout.Hud.Toast("Bu üye görüş alanında değil.", "#ff8a7a");
                }
                ev.StopPropagation();
            }
        }
    }

    /// <summary>
    /// Reorders a party member when clicked with the left button; dir is passed unchanged to
    /// MovePartyMember, which decides what it means.
    /// </summary>
    private sealed class PartyMoveHandler {
        public int dir;
        public GameHud.PartyMemberContext Member;
        public PartyMoveHandler() {
        }

        internal void OnPointerDown(UnityEngine.UIElements.PointerDownEvent ev) {
            if (ev.button == 0) {
                this.Member.Layout.Hud.MovePartyMember(this.Member.ItemId, this.dir);
                ev.StopPropagation();
            }
        }
    }

    /// <summary>
    /// State for one open party context menu, bound to the member it was opened for. The Send
    /// methods each send one command carrying MemberId. The Confirm methods create their callback
    /// delegate on first use and cache it in TransferCallback or KickCallback, so later confirms
    /// reuse the same delegate.
    /// </summary>
    private sealed class PartyMenuContext {
        public UnityEngine.UIElements.VisualElement MenuRoot;
        public GameHud Hud;
        public string MemberName;
        public string MemberId;
        public System.Action TransferCallback;
        public System.Action KickCallback;
        public PartyMenuContext() {
        }

        /// <summary>
        /// Wraps fn in a PartyMenuItemAction, so clicking the text item plays a sound and closes
        /// the menu before fn runs.
        /// </summary>
        internal void AddItem(string t, System.Action fn) {
            GameHud.PartyMenuItemAction action = new GameHud.PartyMenuItemAction();
            action.Menu = this;
            action.Callback = fn;
            UiKit.Click(UiKit.Txt(t, "h-menu-i", this.MenuRoot, "nunito", 700), new System.Action(action.RunItem));
        }

        internal void SendLeave() {
            this.Hud.Game.Send("pleave");
        }

        internal void Whisper() {
            this.Hud.WhisperTo(this.MemberName);
        }

        internal void ShowInfo() {
            this.Hud.Game.Send("pinfo", "id", this.MemberId);
        }

        internal void ConfirmTransfer() {
            // The member name is escaped before it is embedded in the question text, so characters
            // in a player name cannot change the dialog's markup.
            this.Hud.Ask("Parti liderliği " + GameHud.EscapeText(this.MemberName) + " oyuncusuna devredilsin mi?", this.TransferCallback ?? (this.TransferCallback = new System.Action(this.SendTransfer)));
        }

        internal void SendTransfer() {
            this.Hud.Game.Send("plead", "id", this.MemberId);
        }

        internal void ConfirmKick() {
            this.Hud.Ask(GameHud.EscapeText(this.MemberName) + " partiden atılsın mı?", this.KickCallback ?? (this.KickCallback = new System.Action(this.SendKick)));
        }

        internal void SendKick() {
            this.Hud.Game.Send("pkick", "id", this.MemberId);
        }

        /// <summary>
        /// Registered on the trickle-down phase of the root, so OutsideMenu sees every pointer down
        /// before the clicked element's own handlers do.
        /// </summary>
        internal void RegisterOutsideClick() {
            UiKit.Root.RegisterCallback<UnityEngine.UIElements.PointerDownEvent>(this.Hud.OutsideMenu, UnityEngine.UIElements.TrickleDown.TrickleDown);
        }
    }

    private sealed class PartyMenuItemAction {
        public System.Action Callback;
        public GameHud.PartyMenuContext Menu;
        public PartyMenuItemAction() {
        }

        /// <summary>
        /// The menu is closed before the callback runs, so anything the callback opens appears with
        /// the menu already gone.
        /// </summary>
        internal void RunItem() {
            KAudio.Instance?.Play("click", 0.5f, 1f, 40f);
            this.Menu.Hud.CloseMenu();
            this.Callback();
        }
    }

    /// <summary>
    /// Per-mail handlers. MailId is the id sent to the server; MatchesSelected compares a mail's id
    /// field, read as 0 when missing, against the HUD's current selection.
    /// </summary>
    private sealed class MailRowActions {
        public GameHud Hud;
        public int MailId;
        public EventCallback<UnityEngine.UIElements.PointerLeaveEvent> LeaveHandler;
        public MailRowActions() {
        }

        internal bool MatchesSelected(JToken x) {
            return (int)KData.Num(x["id"], 0) == this.Hud.mailSel;
        }

        internal void OnLeave(UnityEngine.UIElements.PointerLeaveEvent _) {
            this.Hud.HideTip();
        }

        internal void ClaimMail() {
            KAudio.Instance?.Play("confirm", 1f, 1f, 40f);
            this.Hud.Game.Send("mailclaim", "id", this.MailId);
        }

        internal void DeleteMail() {
            // The local selection is cleared to -1 before the delete request goes out.
            this.Hud.mailSel = -1;
            this.Hud.Game.Send("maildel", "id", this.MailId);
        }
    }

    private sealed class MailRow {
        public JToken Mail;
        public UnityEngine.UIElements.VisualElement Row7;
        public bool IsSelected;
        public int MailId;
        public GameHud.MailRowActions Actions;
        public MailRow() {
        }

        internal void UpdateStyle(bool h) {
            // When the row is selected it gets a gold border whatever the hover state. Otherwise
            // hover gives a faint gold border and no hover gives a clear one. The background
            // depends only on selection.
            GameHud.Border(this.Row7, 1f, this.IsSelected ? GameHud.GOLD : (h ? GameHud.Rgba(217f, 181f, 106f, 0.4f) : UnityEngine.Color.clear), 5f);
            this.Row7.style.backgroundColor = (this.IsSelected ? GameHud.Rgba(217f, 181f, 106f, 0.12f) : GameHud.Rgba(0f, 0f, 0f, 0.25f));
        }

        internal void OnPointerEnter(UnityEngine.UIElements.PointerEnterEvent _) {
            this.UpdateStyle(true);
        }

        internal void OnPointerLeave(UnityEngine.UIElements.PointerLeaveEvent _) {
            this.UpdateStyle(false);
        }

        /// <summary>
        /// Selects this mail and rebuilds the mail window so the new selection is drawn.
        /// </summary>
        internal void OpenMail() {
            KAudio.Instance?.Play("page", 0.4f, 1f, 40f);
            this.Actions.Hud.mailSel = this.MailId;
            // The read flag is set on the cached JToken itself, so mailread is sent only the first
            // time a mail is opened, and the rebuild that follows already draws it as read.
            if (!KData.Bool(this.Mail["read"])) {
                this.Mail["read"] = true;
                this.Actions.Hud.Game.Send("mailread", "id", this.MailId);
            }
            this.Actions.Hud.RenderMailWin(false);
        }
    }

    private sealed class GiftItemState {
        public UnityEngine.UIElements.VisualElement Anchor3;
        public GameHud.MailRowActions Actions;
        public GiftItemState() {
        }

        internal void OnPointerEnter(UnityEngine.UIElements.PointerEnterEvent _) {
            this.Actions.Hud.ShowTip(this.Anchor3);
        }
    }

    /// <summary>
    /// Trade window state. akceF exists only while the player's own side is unlocked, wrap is the
    /// container both sides are built into, and Partner supplies the other player's name.
    /// </summary>
    private sealed class TradeState {
        public UnityEngine.UIElements.TextField akceF;
        public GameHud Hud;
        public UnityEngine.UIElements.VisualElement wrap;
        public JObject Partner;
        public TradeState() {
        }

        /// <summary>
        /// Sends the full current offer: every slot in Hud.tradeOffer plus an amount.
        /// </summary>
        internal void SubmitOffer() {
            // The text comes from the amount field. When there is no field, it falls back to the
            // last known own amount in trade.mine.akce, or "0".
            string text = this.akceF?.value;
            if (text == null) {
                text = KData.Str(this.Hud.trade["mine"]?["akce"], "0");
            }
            long amount;
            // Every non-digit character is dropped before parsing, so "1.250 ak" becomes 1250 and
            // a minus sign is removed. Empty or too-long input fails TryParse and leaves amount at
            // 0.
            long.TryParse(new string(text.Where(char.IsDigit).ToArray<char>()), out amount);
            this.Hud.Game.Send("toffer", "items", new JArray(this.Hud.tradeOffer), "akce", amount);
        }

        /// <summary>
        /// Builds one column of the trade window: a header with the owner and its locked or
        /// confirmed markers, a 12-cell item grid, and the amount row.
        /// </summary>
        internal void BuildSide(JToken o, bool mine) {
            UnityEngine.UIElements.VisualElement visualElement = UiKit.Div("tr-side" + (mine ? " tr-mine" : "") + (KData.Bool(o["locked"]) ? " locked" : ""), this.wrap);
            UiKit.Txt(((mine ? "Senin teklifin" : GameHud.EscapeText(KData.Str(this.Partner["with"], ""))) + (KData.Bool(o["locked"]) ? " · <color=#ffd84a>kilitli</color>" : "")) + (KData.Bool(o["ok"]) ? " · <color=#7cf07a>onayladı</color>" : ""), "n-row-n", visualElement, "nunito", 800);
            UnityEngine.UIElements.VisualElement visualElement2 = UiKit.Div("n-grid tr-grid", visualElement);
            JArray items = o["items"] as JArray ?? new JArray();
            JArray slots = o["slots"] as JArray;
            // The grid always has exactly 12 cells. Items past index 11 are not shown, and missing
            // items become empty slots.
            for (int j = 0; j < 12; j++) {
                JObject item = System.Linq.Enumerable.ElementAtOrDefault(items, j) as JObject;
                UnityEngine.UIElements.VisualElement visualElement3 = (item != null) ? this.Hud.ItemSlot(visualElement2, item, "tr-cell") : UiKit.Slot(visualElement2, 0, "tr-cell");
                // Removal is wired only on the player's own filled cells, only while that side is
                // unlocked, and only when slots has an entry at the same index as items.
                if (mine && item != null && slots != null && j < slots.Count && !KData.Bool(o["locked"])) {
                    // Copied to a local per iteration so each closure removes its own cell's slot
                    // rather than the last one.
                    int slot = (int)slots[j];
                    visualElement3.RegisterCallback<UnityEngine.UIElements.PointerDownEvent>(delegate(UnityEngine.UIElements.PointerDownEvent ev) {
                        // Right-click or double-click removes the slot from the offer, hides the
                        // tooltip and resubmits, so the server receives the shortened list.
                        if (ev.button == 1 || ev.clickCount == 2) {
                            this.Hud.tradeOffer.Remove(slot);
                            this.Hud.HideTip();
                            this.SubmitOffer();
                            ev.StopPropagation();
                        }
                    }, UnityEngine.UIElements.TrickleDown.NoTrickleDown);
                }
            }
            UnityEngine.UIElements.VisualElement visualElement4 = UiKit.Div("n-stat", visualElement);
            UiKit.Txt(this.Hud.Cur, "n-stat-k", visualElement4, "nunito", 700);
            // Only the own unlocked side gets an editable field, and leaving the field submits the
            // offer. The early return skips the read-only label that other cases show.
            if (mine && !KData.Bool(o["locked"])) {
                this.akceF = UiKit.Field(visualElement4, "0", false, 12, "n-af tr-akce");
                this.akceF.value = KData.Str(o["akce"], "0");
                this.akceF.RegisterCallback<UnityEngine.UIElements.FocusOutEvent>(delegate(UnityEngine.UIElements.FocusOutEvent _) {
                    this.SubmitOffer();
                }, UnityEngine.UIElements.TrickleDown.NoTrickleDown);
                return;
            }
            UiKit.Txt(GameHud.FormatNumber(KData.Num(o["akce"], 0f)), "n-stat-v", visualElement4, "nunito", 800);
        }

        internal void OnFocusOut(UnityEngine.UIElements.FocusOutEvent _) {
            this.SubmitOffer();
        }

        internal void SendLock() {
            this.Hud.Game.Send("tlock");
        }

        internal void SendConfirm() {
            this.Hud.Game.Send("tconfirm");
        }

        internal void SendCancel() {
            this.Hud.Game.Send("tcancel");
        }
    }

    /// <summary>
    /// Stores one cell's slot number and applies the same right-click or double-click removal as
    /// the closure in BuildSide.
    /// </summary>
    private sealed class TradeSlotRemover {
        public int slot;
        public GameHud.TradeState Trade;
        public TradeSlotRemover() {
        }

        internal void OnPointerDown(UnityEngine.UIElements.PointerDownEvent ev) {
            if (ev.button == 1 || ev.clickCount == 2) {
                this.Trade.Hud.tradeOffer.Remove(this.slot);
                this.Trade.Hud.HideTip();
                this.Trade.SubmitOffer();
                ev.StopPropagation();
            }
        }
    }

    /// <summary>
    /// Switches an element between named skins on hover. onSkin wins whenever Condition returns
    /// true, whatever the hover state.
    /// </summary>
    private sealed class HoverState {
        public System.Func<bool> Condition;
        public string onSkin;
        public string hover;
        public string normal;
        public UnityEngine.UIElements.VisualElement Element;
        public float edge;
        public bool first;
        public HoverState() {
        }

        internal void ApplySkin(bool h) {
            string text = (this.Condition != null && this.Condition()) ? this.onSkin : (h ? this.hover : this.normal);
            // WSkin is called only when the skin actually changes. The first application passes 0
            // instead of 0.18 as its last argument, and first is cleared after any call, even one
            // that changed nothing.
            if (GameHud.SkinName(this.Element) != text) {
                GameHud.WSkin(this.Element, text, this.edge, this.first ? 0f : 0.18f);
            }
            this.first = false;
        }

        internal void OnPointerEnter(UnityEngine.UIElements.PointerEnterEvent _) {
            this.ApplySkin(true);
        }

        internal void OnPointerLeave(UnityEngine.UIElements.PointerLeaveEvent _) {
            this.ApplySkin(false);
        }
    }

    /// <summary>
    /// Makes box draggable by handle. key names the PlayerPrefs entry holding the saved position,
    /// skip lets chosen targets ignore drags, and reset runs after a double-click restores the
    /// default position.
    /// </summary>
    private sealed class DragState {
        public UnityEngine.UIElements.VisualElement box;
        public System.Func<UnityEngine.UIElements.VisualElement, bool> skip;
        public string key;
        public System.Action reset;
        public System.Nullable<UnityEngine.Vector2> from;
        public bool moved;
        public UnityEngine.Vector2 start;
        public UnityEngine.UIElements.VisualElement handle;
        public DragState() {
        }

        /// <summary>
        /// Clamps the position so the whole box stays on screen: x lies in 0..ScreenWidth−width.
        /// With screen width 1920 and box width 400, x 1700 becomes 1520. A box wider than the
        /// screen is pinned at 0. A NaN layout size before the first layout pass counts as 0.
        /// </summary>
        internal void MoveTo(float x, float y) {
            float num = this.box.layout.width;
            float num2 = this.box.layout.height;
            if (float.IsNaN(num)) {
                num = (num2 = 0f);
            }
            this.box.style.left = UnityEngine.Mathf.Clamp(x, 0f, UnityEngine.Mathf.Max(0f, UiKit.ScreenWidth - num));
            this.box.style.top = UnityEngine.Mathf.Clamp(y, 0f, UnityEngine.Mathf.Max(0f, UiKit.ScreenHeight - num2));
            // Right, bottom, margins and translate are cleared so left and top alone decide where
            // the box sits.
            this.box.style.right = StyleKeyword.Auto;
            this.box.style.bottom = StyleKeyword.Auto;
            this.box.style.marginLeft = 0f;
            this.box.style.marginTop = 0f;
            this.box.style.translate = new Translate(0f, 0f);
        }

        internal void OnPointerDown(UnityEngine.UIElements.PointerDownEvent ev) {
            // Only the left button counts. A target for which skip returns true does not start a
            // drag, but a target that is not a VisualElement still does.
            if (ev.button == 0 && (this.skip == null || !(ev.target is UnityEngine.UIElements.VisualElement visualElement) || !this.skip(visualElement))) {
                if (ev.clickCount == 2) {
                    // Double-click deletes the saved position and sets the inline position styles
                    // back to null, so stylesheet placement applies again before reset runs.
                    UnityEngine.PlayerPrefs.DeleteKey(this.key);
                    this.box.style.right = (this.box.style.bottom = (this.box.style.top = (this.box.style.left = StyleKeyword.Null)));
                    this.box.style.marginLeft = (this.box.style.marginTop = StyleKeyword.Null);
                    this.reset?.Invoke();
                    return;
                }
                // Records where the pointer and the box started, the box in its parent's local
                // space. The handle captures the pointer so moves and the release still arrive
                // after the pointer leaves it.
                this.from = new UnityEngine.Vector2?(ev.position);
                this.moved = false;
                UnityEngine.Rect rect = this.box.worldBound;
                UnityEngine.Vector2 vector = this.box.parent.WorldToLocal(rect.position);
                this.start = vector;
                this.handle.CapturePointer(ev.pointerId);
            }
        }

        internal void OnPointerMove(UnityEngine.UIElements.PointerMoveEvent ev) {
            if (!this.from.HasValue) {
                return;
            }
            UnityEngine.Vector2 vector = (UnityEngine.Vector2)ev.position - this.from.Value;
            // A 4 px threshold keeps plain clicks from moving the box; once passed, moved stays
            // true and the threshold no longer applies. From (100,100), (102,103) is about 3.6 px
            // and is ignored, while (103,104) is 5 px and starts the drag.
            if (!this.moved && vector.magnitude < 4f) {
                return;
            }
            this.moved = true;
            this.MoveTo(this.start.x + vector.x, this.start.y + vector.y);
        }

        internal void OnPointerUp(UnityEngine.UIElements.PointerUpEvent ev) {
            if (!this.from.HasValue) {
                return;
            }
            // Clearing from ends the drag, so later moves return early.
            this.from = default(UnityEngine.Vector2?);
            this.handle.ReleasePointer(ev.pointerId);
            if (this.moved) {
                // Saved only after a real move, as invariant "left,top" from the resolved style,
                // so the clamped value is stored with a culture-independent decimal point.
                UnityEngine.PlayerPrefs.SetString(this.key, FormattableString.Invariant(
                    $"{this.box.resolvedStyle.left},{this.box.resolvedStyle.top}"));
            }
        }
    }

    /// <summary>
    /// Holds a start position and applies it to Panel through MoveTo, so it is clamped to the
    /// screen like a drag.
    /// </summary>
    private sealed class DragRestore {
        public float StartX;
        public float StartY;
        public GameHud.DragState Panel;
        public DragRestore() {
        }

        internal void ApplyPosition() {
            this.Panel.MoveTo(this.StartX, this.StartY);
        }
    }

    private sealed class OptionState {
        public bool IsSelected;
        public UnityEngine.UIElements.VisualElement Root;
        public System.Action OnClick;
        public OptionState() {
        }

        /// <summary>
        /// A selected option keeps its gold border and gradient whatever the hover state; otherwise
        /// hover only strengthens the border and the gradient is cleared.
        /// </summary>
        internal void UpdateVisual(bool h) {
            if (this.IsSelected) {
                GameHud.Border(this.Root, 1f, GameHud.GoldHighlight, 4f);
                GameHud.BgGrad(this.Root, GameHud.Rgba(217f, 181f, 106f, 0.32f), GameHud.Rgba(217f, 181f, 106f, 0.12f));
                return;
            }
            GameHud.Border(this.Root, 1f, h ? GameHud.Rgba(217f, 181f, 106f, 0.6f) : GameHud.Rgba(217f, 181f, 106f, 0.3f), 4f);
            this.Root.style.backgroundImage = new StyleBackground(StyleKeyword.Null);
            this.Root.style.backgroundColor = GameHud.Rgba(0f, 0f, 0f, 0.35f);
        }

        internal void OnPointerEnter(UnityEngine.UIElements.PointerEnterEvent _) {
            this.UpdateVisual(true);
        }

        internal void OnPointerLeave(UnityEngine.UIElements.PointerLeaveEvent _) {
            this.UpdateVisual(false);
        }

        /// <summary>
        /// The click sound plays even when no OnClick is set.
        /// </summary>
        internal void Click() {
            KAudio.Instance?.Play("click", 0.5f, 1f, 40f);
            System.Action action = this.OnClick;
            if (action != null) {
                action();
            }
        }
    }

    /// <summary>
    /// Filters and ranks wiki pages for the current search. Titles and stripped page text are
    /// lowered with TurkishCulture before the Contains check, while Query is compared as stored.
    /// </summary>
    private sealed class WikiRenderState {
        public string Query;
        public GameHud Hud;
        public UnityEngine.UIElements.ScrollView page0;
        public UnityEngine.UIElements.ScrollView list0;
        public UnityEngine.UIElements.VisualElement selRow;
        public WikiRenderState() {
        }

        internal bool MatchesTitle(JObject p) {
            return KData.Str(p["title"], "").ToLower(GameHud.TurkishCulture).Contains(this.Query);
        }

        /// <summary>
        /// An empty query matches every page; otherwise the title is checked first, then the plain
        /// text of the page's html.
        /// </summary>
        internal bool Matches(JObject p) {
            return this.Query.Length == 0 || this.MatchesTitle(p) || GameHud.Plain(KData.Str(p["html"], "")).ToLower(GameHud.TurkishCulture).Contains(this.Query);
        }

        /// <summary>
        /// Hidden pages show only when a non-empty query hits their title, not their body, or when
        /// they are the open page. Other pages show on any match or when open, so with an empty
        /// query every non-hidden page is listed.
        /// </summary>
        internal bool IsVisible(JObject p) {
            if (KData.Bool(p["hidden"])) {
                return (this.Query.Length > 0 && this.MatchesTitle(p)) || KData.Str(p["id"], "") == this.Hud.wikiPage;
            }
            return this.Matches(p) || KData.Str(p["id"], "") == this.Hud.wikiPage;
        }

        /// <summary>
        /// Title hits rank 1 and everything else 0, so pages whose title matches can be placed
        /// ahead of body-only matches.
        /// </summary>
        internal int Rank(JObject p) {
            if (!this.MatchesTitle(p)) {
                return 0;
            }
            return 1;
        }

        internal bool IsCurrentPage(JObject p) {
            return KData.Str(p["id"], "") == this.Hud.wikiPage;
        }

        internal void ScrollToSelected() {
            this.list0.ScrollTo(this.selRow);
        }
    }

    /// <summary>
    /// Each change pauses the pending search and schedules a new one 150 ms later, so a burst of
    /// typing triggers a single RunSearch 150 ms after the last keystroke. The action delegate is
    /// created once and reused.
    /// </summary>
    private sealed class WikiSearchDebounce {
        public IVisualElementScheduledItem Debounce;
        public TextField SearchField;
        public GameHud.WikiRenderState Filter;
        public Action RenderAction;
        public WikiSearchDebounce() {
        }

        internal void OnSearchChanged(ChangeEvent<string> e) {
            this.Debounce?.Pause();
            this.Debounce = this.SearchField.schedule.Execute(this.RenderAction ?? (this.RenderAction = new System.Action(this.RunSearch))).StartingIn(150L);
        }

        internal void RunSearch() {
            // A null field value is stored as an empty query, which matches every page.
            this.Filter.Hud.wikiQ = (this.SearchField.value ?? "");
            this.Filter.Hud.RenderWiki(false, null);
        }
    }

    private sealed class WikiCategoryFilter {
        public string Category;
        public GameHud.WikiRenderState Search;
        public Func<JObject, bool> Predicate;
        public WikiCategoryFilter() {
        }

        /// <summary>
        /// Exact, case-sensitive comparison; a page without a cat field counts as category "".
        /// </summary>
        internal bool MatchesCategory(JObject p) {
            return KData.Str(p["cat"], "") == this.Category;
        }
    }

    private sealed class WikiPageRow {
        public UnityEngine.UIElements.VisualElement Row8;
        public string PageId;
        public GameHud.WikiCategoryFilter Category;
        public WikiPageRow() {
        }

        internal void OnPointerEnter(UnityEngine.UIElements.PointerEnterEvent _) {
            this.Row8.style.backgroundColor = GameHud.Rgba(217f, 181f, 106f, 0.12f);
        }

        internal void OnPointerLeave(UnityEngine.UIElements.PointerLeaveEvent _) {
            this.Row8.style.backgroundColor = UnityEngine.Color.clear;
        }

        /// <summary>
        /// Renders the chosen page first, then resets the page view's scroll to the top so the new
        /// page opens at its start.
        /// </summary>
        internal void OpenPage() {
            KAudio.Instance?.Play("page2", 0.5f, 1f, 40f);
            this.Category.Search.Hud.RenderWiki(false, this.PageId);
            this.Category.Search.page0.scrollOffset = UnityEngine.Vector2.zero;
        }
    }

    private sealed class WikiLabelState {
        public bool Underline;
        public bool Italic;
        public bool Bold;
        public string color;
        public UnityEngine.UIElements.VisualElement flow;
        public float size;
        public int weight;
        public System.Nullable<UnityEngine.Color> col;
        public float LineHeight;
        public string link;
        public GameHud Hud;
        public UnityEngine.UIElements.Label last;
        public WikiLabelState() {
        }

        /// <summary>
        /// Wraps the word from the inside out: underline, italic, bold, then color. "x" with Bold
        /// and color "#fff" becomes "&lt;color=#fff&gt;&lt;b&gt;x&lt;/b&gt;&lt;/color&gt;".
        /// </summary>
        internal string Decorate(string w) {
            if (Underline) {
                w = "<u>" + w + "</u>";
            }
            if (Italic) {
                w = "<i>" + w + "</i>";
            }
            if (Bold) {
                w = "<b>" + w + "</b>";
            }
            if (color != null) {
                w = "<color=" + color + ">" + w + "</color>";
            }
            return w;
        }

        /// <summary>
        /// Adds one non-wrapping label per call to flow, padded above and below by LineHeight, and
        /// records it in last. It becomes a link only when link names an existing wiki page id.
        /// </summary>
        internal void AppendText(string w) {
            UnityEngine.UIElements.Label l = GameHud.WT(this.flow, this.Decorate(w), this.size, this.weight, this.col ?? GameHud.InkColor, "nunito");
            l.style.whiteSpace = WhiteSpace.NoWrap;
            l.style.paddingTop = (l.style.paddingBottom = new StyleLength(this.LineHeight));
            if (this.link != null && System.Linq.Enumerable.Any<JObject>(this.Hud.WikiPages(), (JObject x) => KData.Str(x["id"], "") == this.link)) {
                // Copied to a local because the closure captures this: reading this.link at click
                // time would pick up whatever link a later word set.
                string id = this.link;
                l.pickingMode = PickingMode.Position;
                string t0 = l.text;
                // The hover text is the normal text with the exact color "#f6dc9c" swapped for
                // "#fff3c8", so only text carrying that color visibly changes on hover.
                string t1 = t0.Replace("#f6dc9c", "#fff3c8");
                l.RegisterCallback<UnityEngine.UIElements.PointerEnterEvent>(delegate(UnityEngine.UIElements.PointerEnterEvent _) {
                    l.text = t1;
                }, TrickleDown.NoTrickleDown);
                l.RegisterCallback<UnityEngine.UIElements.PointerLeaveEvent>(delegate(UnityEngine.UIElements.PointerLeaveEvent _) {
                    l.text = t0;
                }, TrickleDown.NoTrickleDown);
                UiKit.Click(l, delegate {
                    KAudio.Instance?.Play("page2", 0.5f, 1f, 40f);
                    this.Hud.RenderWiki(false, id);
                    UnityEngine.UIElements.ScrollView scrollView;
                    UnityEngine.UIElements.VisualElement visualElement;
                    // The page view is looked up through the open "wiki" window by the name
                    // "wk-page"; if the window or view is missing, the scroll reset is skipped.
                    scrollView = (this.Hud.wins.TryGetValue("wiki", out visualElement) ? visualElement.Q<UnityEngine.UIElements.ScrollView>("wk-page") : null);
                    if (scrollView != null) {
                        scrollView.scrollOffset = UnityEngine.Vector2.zero;
                    }
                });
            }
            this.last = l;
        }

        internal bool MatchesLink(JObject x) {
            return KData.Str(x["id"], "") == this.link;
        }
    }

    /// <summary>
    /// Keeps a link label's two texts and target page. Hover swaps the text, and OpenPage renders
    /// the page and scrolls the wiki view to the top, as the closures in AppendText do.
    /// </summary>
    private sealed class WikiLinkLabel {
        public UnityEngine.UIElements.Label LabelControl;
        public string HoverText;
        public string NormalText;
        public string PageId;
        public GameHud.WikiLabelState Builder;
        public WikiLinkLabel() {
        }

        internal void OnPointerEnter(UnityEngine.UIElements.PointerEnterEvent _) {
            this.LabelControl.text = this.HoverText;
        }

        internal void OnPointerLeave(UnityEngine.UIElements.PointerLeaveEvent _) {
            this.LabelControl.text = this.NormalText;
        }

        internal void OpenPage() {
            KAudio.Instance?.Play("page2", 0.5f, 1f, 40f);
            this.Builder.Hud.RenderWiki(false, this.PageId);
            UnityEngine.UIElements.ScrollView scrollView;
            UnityEngine.UIElements.VisualElement visualElement;
            scrollView = (this.Builder.Hud.wins.TryGetValue("wiki", out visualElement) ? visualElement.Q<UnityEngine.UIElements.ScrollView>("wk-page") : null);
            if (scrollView != null) {
                scrollView.scrollOffset = UnityEngine.Vector2.zero;
            }
        }
    }

    /// <summary>
    /// Holds only a target page id and opens it the same way: render, then reset the "wk-page"
    /// scroll if that view exists.
    /// </summary>
    private sealed class WikiLinkState {
        public string PageId;
        public GameHud.WikiLabelState Builder;
        public WikiLinkState() {
        }

        internal void OpenPage() {
            KAudio.Instance?.Play("page2", 0.5f, 1f, 40f);
            this.Builder.Hud.RenderWiki(false, this.PageId);
            UnityEngine.UIElements.ScrollView scrollView;
            UnityEngine.UIElements.VisualElement visualElement;
            scrollView = (this.Builder.Hud.wins.TryGetValue("wiki", out visualElement) ? visualElement.Q<UnityEngine.UIElements.ScrollView>("wk-page") : null);
            if (scrollView != null) {
                scrollView.scrollOffset = UnityEngine.Vector2.zero;
            }
        }
    }

    private sealed class WindowContext {
        public GameHud Hud;
        public string WindowKey;
        public UnityEngine.UIElements.VisualElement Window;
        public WindowContext() {
        }

        internal void CloseWindow() {
            this.Hud.Close(this.WindowKey);
        }

        /// <summary>
        /// Skips windows whose position is stored in winPos and windows not attached to a parent.
        /// Side "left" places the window 24 px from the left, any other stored side puts it 14 px
        /// from the right edge, and no side centers it. In a 1280×720 parent, a 400 px wide window
        /// sits at 440 centered or 866 on the right. A window 800 px tall gets top 0, never −40.
        /// </summary>
        internal void PositionWindow() {
            if (GameHud.winPos.ContainsKey(this.WindowKey) || this.Window.parent == null) {
                return;
            }
            float width = this.Window.parent.layout.width;
            float height = this.Window.parent.layout.height;
            string side;
            StyleLength value = this.Hud.winSide.TryGetValue(this.WindowKey, out side) ? ((side == "left") ? 24f : (width - this.Window.layout.width - 14f)) : ((width - this.Window.layout.width) / 2f);
            this.Window.style.left = value;
            this.Window.style.top = UnityEngine.Mathf.Max(0f, (height - this.Window.layout.height) / 2f);
        }

        /// <summary>
        /// Recomputed on every geometry change, so default placement follows size changes until a
        /// position is saved in winPos.
        /// </summary>
        internal void OnGeometryChanged(GeometryChangedEvent _) {
            this.PositionWindow();
        }

        internal void BringToFront(UnityEngine.UIElements.PointerDownEvent _) {
            this.Window.BringToFront();
        }
    }

    private sealed partial class SlotDragHandler {
        public GameHud Hud;
        public UnityEngine.UIElements.VisualElement Slot;
        public SlotDragHandler() {
        }

        /// <summary>
        /// Tooltips are suppressed while an item drag is active, as tracked by Hud.drag.
        /// </summary>
        internal void OnPointerEnter(UnityEngine.UIElements.PointerEnterEvent _) {
            if (!this.Hud.drag.HasValue) {
                this.Hud.ShowTip(this.Slot);
            }
        }

        internal void OnPointerLeave(UnityEngine.UIElements.PointerLeaveEvent _) {
            this.Hud.HideTip();
        }
    }
}
