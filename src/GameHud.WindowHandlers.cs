/*
 * Holds the small state objects that GameHud's window builders attach to UI Toolkit callbacks.
 * Each one captures the hud, or a parent object that holds it, plus the values one row or button
 * needs. Most handlers do one of two things. Some send a named command through Hud.Game.Send,
 * whose payload alternates keys and values. Others write a hud field such as craftTab, craftCls,
 * mfType, mfSort, mfQ, questSelection or ClassChangeSelection and then call RenderNpc,
 * RenderSkills or RenderQuestWin to rebuild the window. Destructive actions first go through
 * Hud.Ask with a delegate cached on the object. The slider and the party-frame drag capture the
 * pointer on press and release it on pointer-up.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using UnityEngine.UIElements;

public partial class GameHud : MonoBehaviour
{
    // ───────────────────────────────────────────── zanaat satırları
    private sealed class CraftRow
    {
        /// <summary>
        /// Compared with each recipe's "prof" value, which falls back to "craft". It is also the
        /// key into craftTab and the suffix of the craft sound name.
        /// </summary>
        public string prof;
        /// <summary>
        /// The player's level in this profession. A recipe is locked whenever Level is below the
        /// recipe's "lvl".
        /// </summary>
        public float Level;
        public GameHud Hud;
        public VisualElement Container;
        /// <summary>
        /// cook and alch only change wording: the skill name in the locked message, plus, for cook,
        /// the button label, the info suffix and the status line.
        /// </summary>
        public bool cook;
        public bool alch;
        /// <summary>
        /// The selected category, matched against each recipe's "cat" by MatchesCategory.
        /// </summary>
        public string tab;
        public Func<JToken, bool> Filter;

        /// <summary>
        /// A recipe with no "prof" counts as "craft", so it only matches when prof is "craft".
        /// </summary>
        internal bool MatchesProfession(JToken recipe)
        {
            return KData.Str(recipe["prof"], "craft") == prof;
        }

        /// <summary>
        /// Builds one row under Container: the output slot, the name line, one have/need cell per
        /// material, the silver cost cell, a status line and the craft button. If outId has no item
        /// definition, nothing is added.
        /// </summary>
        internal void AddCraftRow(JToken recipe, string outId)
        {
            JToken def = KData.Item(outId);
            if (def == null)
                return;

            int count = (int)KData.Num(recipe["n"], 1f);
            float needLevel = KData.Num(recipe["lvl"], 1f);
            long cost = (long)KData.Num(recipe["cost"], 0f);
            // Example: with Level 12 and a recipe "lvl" of 15, the row gets the "lockd" class, the
            // status shows the required level, and the button is disabled.
            bool locked = Level < needLevel;
            // A missing or non-array "mats" becomes an empty array, so the loop and All still
            // work. With no materials, All is true and only the silver cost decides.
            JArray mats = recipe["mats"] as JArray ?? new JArray();
            // Affordable needs every material satisfied and Akce of at least cost. For example,
            // cost 500 with Akce 499 gives false.
            bool affordable = mats.All(HasMaterial) && !(Hud.Akce < cost);

            VisualElement row = UiKit.Div("n-row cr" + (locked ? " lockd" : ""), Container);
            Hud.ItemSlot(row, MakeItem(outId, count, 0), "n-ri");
            VisualElement text = UiKit.Div("n-row-t", row);

            string info = "";
            // An item with a non-empty "slot" shows its level and all bonus lines joined by " · ".
            // For cooking, only the first bonus line is shown, or nothing if there is none.
            if (KData.Str(def["slot"], "").Length > 0)
                info = string.Format(" <color=#9c917c>· Seviye {0} · {1}</color>", KData.Num(def["lvl"], 0f), string.Join(" · ", ItemBonus(MakeItem(outId, 1, 0))));
            else if (cook)
                info = " <color=#9c917c>· " + ItemBonus(MakeItem(outId, 1, 0)).FirstOrDefault() + "</color>";
            // The name is escaped before it is mixed with rich-text tags. " xN" is added only when
            // the recipe yields more than one item.
            UiKit.Txt(EscapeText(KData.Str(def["name"], "")) + (count > 1 ? " x" + count : "") + info, "n-row-n", text, "nunito", 800);

            VisualElement matBox = UiKit.Div("c-mats", text);
            foreach (JToken mat in mats)
            {
                // Each material is a two-element array of [item id, amount]. The cell class uses
                // the same have >= need test as HasMaterial.
                string matId = KData.Str(mat[0], "");
                int need = (int)KData.Num(mat[1], 0f);
                int have = Hud.Count(matId);
                VisualElement cell = UiKit.Div("c-mat " + (have >= need ? "ok" : "no"), matBox);
                // The null-conditional lets an unknown material id still get an icon cell.
                UiKit.Img("icons/items/" + matId, null, cell).tooltip = KData.Str(KData.Item(matId)?["name"], "");
                UiKit.Txt(string.Format("{0}/{1}", have, need), "c-mat-t", cell, "nunito", 800);
            }
            // The cost cell uses the same silver test as affordable, so its colour always matches
            // the button's enabled state.
            UiKit.Txt(FormatNumber(cost) + " " + Hud.Cur, "c-mat-t " + (Hud.Akce >= cost ? "ok" : "no"), matBox, "nunito", 800);

            string skill = alch ? "Simya" : cook ? "Aşçılık" : "Zanaat";
            string status;
            if (locked)
                status = string.Format("<color=#ff8a6a>{0} seviyesi {1} gerekli</color>", skill, needLevel);
            else if (cook)
                status = string.Format("+{0} Aşçılık", KData.Num(recipe["exp"], 0f));
            else
                status = string.Format("Başarı şansı %{0} · +{1} ustalık", Mathf.RoundToInt(CraftChance(recipe, Level) * 100f), KData.Num(recipe["exp"], 0f));
            UiKit.Txt(status, "n-row-s", text, "nunito", 700);

            // A new CraftAction is created per row so the button's callback carries this recipe's
            // id.
            var action = new CraftAction { Row3 = this, RecipeId = KData.Str(recipe["id"], "") };
            // The button is always shown, but it is only enabled when the recipe is unlocked and
            // affordable.
            UiKit.Btn(cook ? "Pişir" : "Üret", "btn", action.Craft2, row, "sm n-row-b").SetEnabled(!locked && affordable);
        }

        internal bool HasMaterial(JToken mat)
        {
            return Hud.Count(KData.Str(mat[0], "")) >= KData.Num(mat[1], 0f);
        }

        internal bool MatchesCategory(JToken recipe)
        {
            return KData.Str(recipe["cat"], "") == tab;
        }
    }

    private sealed class CraftAction
    {
        public string RecipeId;
        public CraftRow Row3;

        internal void Craft2()
        {
            // The sound name is built from the profession. The null-conditional skips the sound
            // when no KAudio instance exists.
            KAudio.Instance?.Play("craft_" + Row3.prof, 0.9f, 1f, 40f);
            // The currently chosen craftCls is sent with every craft request, alongside the recipe
            // id.
            Row3.Hud.Game.Send("craft", new object[] { "id", RecipeId, "cls", Row3.Hud.craftCls });
        }
    }

    private sealed class CraftTabPicker
    {
        public string Key;
        public CraftRow Row4;

        internal void SetCraftTab()
        {
            // Tabs are stored per profession, so each profession keeps its own selected tab across
            // redraws.
            Row4.Hud.craftTab[Row4.prof] = Key;
            Row4.Hud.RenderNpc(false);
        }
    }

    private sealed class CraftClassPicker
    {
        public string Key;
        public CraftRow Row5;

        internal void SetCraftClass()
        {
            // Unlike the tab, craftCls is a single hud field, shared by all professions.
            Row5.Hud.craftCls = Key;
            Row5.Hud.RenderNpc(false);
        }
    }

    // ───────────────────────────────────────────── banka
    private sealed partial class BankScope
    {
        public GameHud Hud;
        public TextField AmountField;

        internal void Deposit()
        {
            // Deposit and Withdraw share the "bakce" command, and the sign of "n" gives the
            // direction. An amount of zero or less sends nothing.
            long amount = ReadAmount();
            if (amount > 0L)
                Hud.Game.Send("bakce", new object[] { "n", amount });
        }

        internal void Withdraw()
        {
            long amount = ReadAmount();
            if (amount > 0L)
                Hud.Game.Send("bakce", new object[] { "n", -amount });
        }

        internal void DepositAll()
        {
            // Deposits all the silver carried in Akce and ignores AmountField.
            long amount = Hud.Akce;
            if (amount > 0L)
                Hud.Game.Send("bakce", new object[] { "n", amount });
        }
    }

    private sealed class BankSlot
    {
        public int SlotIndex;
        public BankScope Bank;

        internal void OnPointerDown(PointerDownEvent ev)
        {
            // A right click (button 1) or a double click opens the withdraw dialog for this slot.
            // The tooltip is hidden first so it does not stay over the dialog, and StopPropagation
            // keeps parent handlers from also reacting.
            if (ev.button == 1 || ev.clickCount == 2)
            {
                Bank.Hud.HideTip();
                Bank.Hud.BankGetDialog(SlotIndex);
                ev.StopPropagation();
            }
        }
    }

    // ───────────────────────────────────────────── pazar
    private sealed class MarketFilter
    {
        public JToken SellerId;
        public GameHud Hud;
        public TextField PriceField;
        public TextField SearchField;

        internal bool IsSeller(JToken listing)
        {
            // DeepEquals compares JSON values rather than token instances, so equal seller ids
            // match even when they come from different tokens.
            return JToken.DeepEquals(listing["seller_id"], SellerId);
        }

        internal void CollectMail()
        {
            Hud.Game.Send("mcollect", Array.Empty<object>());
        }

        internal bool IsNotSeller(JToken listing)
        {
            return !IsSeller(listing);
        }

        /// <summary>
        /// Used as a listing predicate: listings whose item has no definition are always excluded.
        /// An empty mfType or mfQ applies no filter for that criterion.
        /// </summary>
        internal bool MatchesFilter(JToken listing)
        {
            JToken def = ItemDefinition(listing["item"]);
            if (def == null)
                return false;
            if (Hud.mfType != "" && TypeOf(def) != Hud.mfType)
                return false;
            // Lowercasing with the Turkish culture maps "I" to "ı" and "İ" to "i" on both sides,
            // so the substring test agrees on dotted and dotless letters.
            var turkish = new CultureInfo("tr-TR");
            if (Hud.mfQ != "" && !KData.Str(def["name"], "").ToLower(turkish).Contains(Hud.mfQ.ToLower(turkish)))
                return false;
            return true;
        }

        internal void OnSearchKeyDown(KeyDownEvent ev)
        {
            // Enter commits the search just as ApplySearch does. Both pass true to RenderNpc,
            // whereas type and sort changes pass false.
            if (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter)
            {
                Hud.mfQ = SearchField.value ?? "";
                Hud.RenderNpc(true);
            }
        }

        internal void ApplySearch()
        {
            Hud.mfQ = SearchField.value ?? "";
            Hud.RenderNpc(true);
        }
    }

    private sealed class MarketTypeFilter
    {
        public string Type;
        public MarketFilter Market;

        internal void SetTypeFilter()
        {
            // Type and sort pickers only write their hud field. The listing filter and sort take
            // effect in the redraw that follows.
            Market.Hud.mfType = Type;
            Market.Hud.RenderNpc(false);
        }
    }

    private sealed class MarketSortFilter
    {
        public string Sort;
        public MarketFilter Market;

        internal void SetSort()
        {
            Market.Hud.mfSort = Sort;
            Market.Hud.RenderNpc(false);
        }
    }

    private sealed class ListingRowState
    {
        public JToken ListingId;
        public MarketFilter Market;

        internal void Buy()
        {
            // The listing id is forwarded as its raw JSON token, not converted to a string.
            Market.Hud.Game.Send("mbuy", new object[] { "id", ListingId });
        }
    }

    private sealed class MarketCancel
    {
        public JToken ListingId;
        public MarketFilter Market;

        internal void CancelListing()
        {
            Market.Hud.Game.Send("mcancel", new object[] { "id", ListingId });
        }
    }

    // ───────────────────────────────────────────── kaydırıcı
    private sealed class RangeState
    {
        public VisualElement Thumb;
        public float Width;
        public VisualElement Track;
        public bool down;
        public Action<float> OnValueChanged;
        public Action release;

        internal void SetThumbPosition(float v)
        {
            // The thumb's left edge travels from 0 to Width - 16. So v = 0 puts it at the left end
            // and v = 1 at Width - 16.
            Thumb.style.left = v * (Width - 16f);
        }

        internal float ValueFromPosition(Vector2 worldPos)
        {
            float local = Track.WorldToLocal(worldPos).x;
            // Subtracts 8 to centre on the thumb, divides by the travel, clamps to 0..1, and snaps
            // to steps of 0.05. Example: with Width 216 and a local x of 111, (103 / 200) * 20 =
            // 10.3, which rounds to 10, giving 0.5.
            return Mathf.Round(Mathf.Clamp01((local - 8f) / (Width - 16f)) * 20f) / 20f;
        }

        internal void OnPointerDown(PointerDownEvent ev)
        {
            // Only the left button starts a drag. Capturing the pointer keeps move and up events
            // arriving at Track even when the cursor leaves it.
            if (ev.button != 0)
                return;
            down = true;
            Track.CapturePointer(ev.pointerId);
            float v = ValueFromPosition(ev.position);
            SetThumbPosition(v);
            // OnValueChanged fires on the press and on every move, so it must not be null. release
            // is optional and fires only once, on pointer-up.
            OnValueChanged(v);
        }

        internal void OnPointerMove(PointerMoveEvent ev)
        {
            // Moves without a prior left press are ignored.
            if (!down)
                return;
            float v = ValueFromPosition(ev.position);
            SetThumbPosition(v);
            OnValueChanged(v);
        }

        internal void OnPointerUp(PointerUpEvent ev)
        {
            if (!down)
                return;
            down = false;
            Track.ReleasePointer(ev.pointerId);
            release?.Invoke();
        }
    }

    private sealed class InlineTextEditor
    {
        public VisualElement Root;
        public Action<string> OnConfirm;
        public TextField InputField;

        internal void Confirm()
        {
            // The editor removes itself before calling OnConfirm, so the callback can open another
            // editor without clashing. A null value is passed on as "".
            Root.RemoveFromHierarchy();
            OnConfirm(InputField.value ?? "");
        }

        internal void Cancel()
        {
            // Cancel closes the editor without calling OnConfirm.
            Root.RemoveFromHierarchy();
        }

        internal void OnKeyDown(KeyDownEvent ev)
        {
            // Enter confirms, and StopPropagation keeps the key from reaching other handlers.
            if (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter)
            {
                Confirm();
                ev.StopPropagation();
            }
        }

        internal void FocusInput()
        {
            InputField.Focus();
        }
    }

    // ───────────────────────────────────────────── sınıf değişimi / yetenekler
    private sealed class JobPanel
    {
        public GameHud Hud;
        public string SelectedClass;
        public VisualElement Panel;
        public long cost;

        internal void Refresh()
        {
            Hud.BarReset();
            Hud.RenderSkills(false);
        }

        internal bool IsClassAllowed(JToken group)
        {
            // A skill group is usable when its "classes" list contains the current class.
            return KData.Strs(group["classes"]).Contains(Hud.Game.cls);
        }

        internal bool IsDifferentClass(string c)
        {
            return c != Hud.Game.cls;
        }

        /// <summary>
        /// Shared by the three payment buttons. The pay string ("premium", "scroll" or "silver")
        /// travels through JobChangeAction into the "jobchange" request.
        /// </summary>
        internal void AskChange(string how, string pay)
        {
            var action = new JobChangeAction { Panel = this, pay = pay };
            Hud.Ask("Sınıfın <b>" + ClassName2(Hud.Game.cls) + "</b> → <b>" + ClassName2(SelectedClass) + "</b> olsun mu?\n<size=12>" + how
                + ". Kullanamadığın ekipman çantana iner, stat puanların sıfırlanır; karakterin yeniden girer.</size>", action.ChangeJob);
        }

        internal VisualElement AddButton(string title, string small, bool ghost, Action fn, bool enabled = true)
        {
            // A subtitle goes on a second line at 75% size. The height then switches to Auto so
            // both lines fit.
            VisualElement button = Hud.WBtn(Panel, small == null ? title : title + "\n<size=75%>" + small + "</size>", fn, ghost, false, enabled);
            button.style.marginRight = 8f;
            button.style.marginBottom = 8f;
            if (small != null)
                button.style.height = StyleKeyword.Auto;
            Pad(button, 8f, 18f, 8f, 18f);
            return button;
        }

        internal void UsePremiumFree()
        {
            AskChange("Premium üyeliğinle ücretsiz", "premium");
        }

        internal void UseScrollPayment()
        {
            AskChange("1 " + KData.Str(KData.Item("class_scroll")?["name"], "") + " harcanır", "scroll");
        }

        internal void UseSilverPayment()
        {
            // Uses the cost field on this panel together with the hud's currency label.
            AskChange(FormatNumber(cost) + " " + Hud.Cur + " ödenir", "silver");
        }
    }

    private sealed class SkillBarSlot
    {
        public string SkillKey;
        public JobPanel Panel;

        internal void RemoveFromBar()
        {
            // Bar edits go through the hud and then redraw the skills window, so the add and
            // remove buttons update.
            Panel.Hud.BarRemove(SkillKey);
            Panel.Hud.RenderSkills(false);
        }

        internal void AddToBar()
        {
            Panel.Hud.BarSet(SkillKey);
            Panel.Hud.RenderSkills(false);
        }
    }

    private sealed class ClassOptionContext
    {
        public string CategoryCode;
        public JobPanel Panel;

        internal void SelectCategory()
        {
            // Stores the chosen class in the hud, so the redraw marks it as selected.
            Panel.Hud.ClassChangeSelection = CategoryCode;
            Panel.Hud.RenderSkills(false);
        }
    }

    private sealed class JobChangeAction
    {
        public string pay;
        public JobPanel Panel;

        internal void ChangeJob()
        {
            // Reads SelectedClass at confirm time, not at the moment the question was asked.
            Panel.Hud.Game.Send("jobchange", new object[] { "cls", Panel.SelectedClass, "pay", pay });
        }
    }

    // ───────────────────────────────────────────── görevler
    private sealed class QuestWindowState
    {
        public List<string> done;
        public string actId;
        public JToken next;
        public int Level;
        public GameHud Hud;
        public ScrollView left;
        public VisualElement selRow;

        /// <summary>
        /// Checks run in the order done, active, ready, locked. "Ready" needs the quest to be next
        /// and its "lvl" to be at most Level. Example: the next quest needs level 20 and Level is
        /// 18, so it is "locked".
        /// </summary>
        internal string GetState(JToken quest)
        {
            string id = KData.Str(quest["id"], "");
            if (done.Contains(id))
                return "done";
            if (id == actId)
                return "active";
            if (next != null && id == KData.Str(next["id"], "") && KData.Num(quest["lvl"], 0f) <= Level)
                return "ready";
            return "locked";
        }

        internal void ScrollToSelected()
        {
            left.ScrollTo(selRow);
        }
    }

    private sealed class QuestRowState
    {
        public VisualElement Root;
        public bool IsSelected;
        public string QuestId;
        public QuestWindowState Tree;

        internal void UpdateStyle(bool hover)
        {
            // The border shows selection first and then hover. The background only reflects
            // selection, not hover.
            Border(Root, 1f, IsSelected ? GoldHighlight : hover ? GOLD : Rgba(217, 181, 106, 0.15f), 8f);
            Root.style.backgroundColor = IsSelected ? Rgba(217, 181, 106, 0.18f) : Rgba(0, 0, 0, 0.3f);
        }

        internal void OnPointerEnter(PointerEnterEvent ev)
        {
            UpdateStyle(true);
        }

        internal void OnPointerLeave(PointerLeaveEvent ev)
        {
            UpdateStyle(false);
        }

        internal void SelectQuest()
        {
            // Selection lives on the hud, so the quest window redraw highlights the chosen row.
            Tree.Hud.questSelection = QuestId;
            KAudio.Instance?.Play("page", 0.4f, 1f, 40f);
            Tree.Hud.RenderQuestWin(false);
        }
    }

    private sealed class GoToTargetState
    {
        public string TargetQuestId;
        public QuestWindowState Tree;

        internal void GoToQuest()
        {
            // Starts travel to the quest and then closes all windows.
            Tree.Hud.Game.GotoQuest(TargetQuestId);
            Tree.Hud.CloseWindows();
        }
    }

    private sealed class ItemSlotBuilder
    {
        public VisualElement Parent;
        public GameHud Hud;

        /// <summary>
        /// Returns the outer box, not the icon. The icon ignores picking so pointer events land on
        /// the box.
        /// </summary>
        internal VisualElement BuildSlot()
        {
            VisualElement box = WBoxEl(Parent, Rgba(0, 0, 0, 0.3f), Rgba(217, 181, 106, 0.18f), 4f, 1f);
            box.style.flexDirection = FlexDirection.Row;
            box.style.alignItems = Align.Center;
            Pad(box, 6f, 8f, 6f, 8f);
            Mar(box, 4f, 0f, 4f, 0f);
            VisualElement icon = UiKit.Div(null, box);
            icon.style.width = icon.style.height = 34f;
            icon.style.marginRight = 10f;
            icon.style.alignItems = Align.Center;
            icon.style.justifyContent = Justify.Center;
            icon.pickingMode = PickingMode.Ignore;
            return box;
        }

        /// <summary>
        /// Paired with ItemRewardState.OnPointerEnter: one shows the tooltip and the other hides
        /// it.
        /// </summary>
        internal void HideTooltip(PointerLeaveEvent ev)
        {
            Hud.HideTip();
        }
    }

    private sealed class ItemRewardState
    {
        public VisualElement Item;
        public ItemSlotBuilder Slot;

        internal void OnPointerEnter(PointerEnterEvent ev)
        {
            Slot.Hud.ShowTip(Item);
        }
    }

    // ───────────────────────────────────────────── arkadaşlar
    private sealed class FriendRequest
    {
        public TextField InputField;
        public GameHud Hud;

        internal void Submit()
        {
            // The name is trimmed and blank input is not sent. The field is cleared either way.
            string name = (InputField.value ?? "").Trim();
            if (name.Length > 0)
                Hud.Game.Send("freq", new object[] { "name", name });
            InputField.value = "";
        }

        internal void OnKeyDown(KeyDownEvent ev)
        {
            if (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter)
            {
                Submit();
                ev.StopPropagation();
            }
        }
    }

    private sealed class FriendEntry
    {
        public string Name;
        public JToken CharacterId;
        public FriendRequest Panel;
        public Action RemoveAction;

        internal void Whisper()
        {
            Panel.Hud.WhisperTo(Name);
        }

        internal void ConfirmRemove()
        {
            // The removal delegate is created once and stored in RemoveAction, so later
            // confirmations reuse it.
            Panel.Hud.Ask(EscapeText(Name) + " arkadaş listenden silinsin mi?", RemoveAction ?? (RemoveAction = RemoveFriend));
        }

        internal void RemoveFriend()
        {
            Panel.Hud.Game.Send("friend_remove", new object[] { "char_id", CharacterId });
        }
    }

    // ───────────────────────────────────────────── klan
    private sealed class ClanPanel
    {
        public GameHud Hud;
        public JObject Data;
        public Action<string> OnNoticeSubmit;
        public Action OnDisband;
        public Action OnLeave;

        internal void EditNotice()
        {
            // Pre-fills the current notice and passes a 140-character limit. The send delegate is
            // cached in OnNoticeSubmit the same way as the other confirmations.
            Hud.AskText("Klan duyurusu (en fazla 140 karakter)", KData.Str(Data["notice"], ""), 140, OnNoticeSubmit ?? (OnNoticeSubmit = SendNotice));
        }

        internal void SendNotice(string text)
        {
            Hud.Game.Send("gnotice", new object[] { "text", text });
        }

        internal void ConfirmDisband()
        {
            Hud.Ask("«" + EscapeText(KData.Str(Data["name"], "")) + "» klanı kalıcı olarak dağıtılsın mı?", OnDisband ?? (OnDisband = Disband));
        }

        internal void Disband()
        {
            Hud.Game.Send("guild_disband", Array.Empty<object>());
        }

        internal void ConfirmLeave()
        {
            Hud.Ask("Klandan ayrılmak istiyor musun?", OnLeave ?? (OnLeave = Leave));
        }

        internal void Leave()
        {
            Hud.Game.Send("guild_leave", Array.Empty<object>());
        }
    }

    private sealed class ClanCreate
    {
        public TextField NameField;
        public ClanPanel Panel;

        internal void Create()
        {
            // The name is sent untrimmed. A null value becomes "".
            Panel.Hud.Game.Send("gcreate", new object[] { "name", NameField.value ?? "" });
        }
    }

    /// <summary>
    /// Holds the donation input field. ClanDonate sends its own preset Amount and does not read it.
    /// </summary>
    private sealed class ClanDonateForm
    {
        public TextField DonateAmountField;
        public ClanPanel Panel;
    }

    private sealed class ClanDonate
    {
        public int Amount;
        public ClanDonateForm Form;

        internal void Donate()
        {
            Form.Panel.Hud.Game.Send("gdonate", new object[] { "n", Amount });
        }
    }

    private sealed class ClanMember
    {
        public string Name;
        public JToken CharacterId;
        public ClanPanel Panel;
        public Action OnLeaderConfirm;
        public Action OnKickConfirm;

        internal void Whisper()
        {
            Panel.Hud.WhisperTo(Name);
        }

        internal void SendManage(string op)
        {
            // Promote and demote share the "gmanage" command and differ only in "op". Leadership
            // transfer and kick are confirmed first and use their own commands.
            Panel.Hud.Game.Send("gmanage", new object[] { "cid", CharacterId, "op", op });
        }

        internal void Promote()
        {
            SendManage("promote");
        }

        internal void Demote()
        {
            SendManage("demote");
        }

        internal void ConfirmTransferLead()
        {
            Panel.Hud.Ask("Liderlik " + EscapeText(Name) + " kişisine devredilsin mi?", OnLeaderConfirm ?? (OnLeaderConfirm = TransferLead));
        }

        internal void TransferLead()
        {
            Panel.Hud.Game.Send("guild_leader", new object[] { "char_id", CharacterId });
        }

        internal void ConfirmKick()
        {
            Panel.Hud.Ask(EscapeText(Name) + " klandan atılsın mı?", OnKickConfirm ?? (OnKickConfirm = Kick));
        }

        internal void Kick()
        {
            Panel.Hud.Game.Send("guild_kick", new object[] { "char_id", CharacterId });
        }
    }

    // ───────────────────────────────────────────── grup çerçevesi
    private sealed class OrderIndex
    {
        public List<string> Order;

        internal int GetOrder(string id)
        {
            // Ids not in Order get 1000, so they sort after every listed id as long as Order has
            // fewer than 1000 entries. Example: with Order [a, b], "a" gives 0 and "c" gives 1000.
            int index = Order.IndexOf(id);
            return index >= 0 ? index : 1000;
        }

        internal int GetOrderOfEntry(ValueTuple<JToken, int> entry)
        {
            return GetOrder(KData.Str(entry.Item1["id"], ""));
        }
    }

    private sealed class DragWindow
    {
        public VisualElement CloseButton;
        public VisualElement Window;
        public Rect DefaultPosition;
        public VisualElement DragHandle;
        public Rect OriginRect;
        public Rect ButtonRect;
        public Rect FrameRect;
        public GameHud Hud;

        internal void OnPointerDown(PointerDownEvent ev)
        {
            // Presses with any button other than the left one, and presses on the close button, do
            // not start a drag.
            if (ev.button != 0 || ev.target == CloseButton)
                return;

            // A double click clears the saved position and moves the window back to its default
            // spot.
            if (ev.clickCount == 2)
            {
                PlayerPrefs.DeleteKey("kz_party_pos");
                Window.style.left = DefaultPosition.x;
                Window.style.top = DefaultPosition.y;
                return;
            }

            Vector2 start = ev.position;
            // The pointer start and the window's resolved position are captured once, and every
            // move applies the pointer delta to them.
            Vector2 at = new Vector2(Window.resolvedStyle.left, Window.resolvedStyle.top);
            DragHandle.CapturePointer(ev.pointerId);

            // Both handlers are declared first so that up can unregister move and itself.
            EventCallback<PointerMoveEvent> move = null;
            EventCallback<PointerUpEvent> up = null;
            move = e2 =>
            {
                Vector2 delta = (Vector2)e2.position - start;
                // The clamp keeps at least 120 by 60 pixels on screen. For example, with
                // ScreenWidth 1920, left can go no higher than 1800.
                Window.style.left = Mathf.Clamp(at.x + delta.x, 0f, UiKit.ScreenWidth - 120f);
                Window.style.top = Mathf.Clamp(at.y + delta.y, 0f, UiKit.ScreenHeight - 60f);
            };
            up = e2 =>
            {
                DragHandle.ReleasePointer(e2.pointerId);
                DragHandle.UnregisterCallback(move, TrickleDown.NoTrickleDown);
                DragHandle.UnregisterCallback(up, TrickleDown.NoTrickleDown);
                // Saved as "left,top" with the invariant culture so the decimal separator is
                // always ".". A comma separator from a locale such as tr-TR would clash with the
                // comma between the two values.
                PlayerPrefs.SetString("kz_party_pos", FormattableString.Invariant($"{Window.resolvedStyle.left},{Window.resolvedStyle.top}"));
            };
            DragHandle.RegisterCallback(move, TrickleDown.NoTrickleDown);
            DragHandle.RegisterCallback(up, TrickleDown.NoTrickleDown);
        }

        internal Rect ToLocalRect(string selector)
        {
            // Shifts the measured rect so it is relative to OriginRect, with width and height
            // kept.
            Rect r = GetWebRect(selector, 0);
            return new Rect(r.x - OriginRect.x, r.y - OriginRect.y, r.width, r.height);
        }
    }

    private sealed partial class PartyMemberContext
    {
        public VisualElement Row6;
        public float X;
        public string ItemId;
        public JToken Entry;
        public DragWindow Layout;

        /// <summary>
        /// Each call places a button at the running X and then moves X past it plus 2 pixels, so
        /// consecutive buttons sit side by side.
        /// </summary>
        internal void AddMoveButton(int dir, string img)
        {
            var handler = new PartyMoveHandler();
            handler.Member = this;
            handler.dir = dir;
            VisualElement button = UiKit.Div(null, Row6);
            Abs(button, X, Layout.ButtonRect.y, Layout.ButtonRect.width, Layout.ButtonRect.height);
            button.pickingMode = PickingMode.Position;
            X += Layout.ButtonRect.width + 2f;
            WHover(button, img, img + "_h", 0f, null, null);
            // A negative dir means move up; any other value means move down.
            button.tooltip = handler.dir < 0 ? "Yukarı taşı" : "Aşağı taşı";
            button.RegisterCallback<PointerDownEvent>(handler.OnPointerDown, TrickleDown.NoTrickleDown);
        }
    }
}
