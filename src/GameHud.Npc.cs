/*
 * Builds the contents of the HUD's NPC window. RenderNpc chooses a layout by npcType and fills
 * npcBody with stat lines, dialogue, shops or crafting panels. It skips the rebuild when a
 * fingerprint of the state the layouts read has not changed. Shop shows merchant stock or sellable
 * inventory as slots that open BuyDialog or SellDialog. Those dialogs and the bank put and get
 * dialogs all use QtyDialog, a modal quantity picker whose callback sends the chosen count through
 * Game.Send. Any state a layout reads, such as shopTab, must change before RenderNpc is called
 * again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Newtonsoft.Json.Linq;

public partial class GameHud {
  JObject quests;
  /// <summary>
  /// npcType selects the layout, npcKey holds the fingerprint of the last render, and npcBody is
  /// the container that each render clears and refills.
  /// </summary>
  string npcType, npcKey; VisualElement npcBody;
  JObject bankData, market;
  /// <summary>
  /// While upBusy is set, only forced renders rebuild the window.
  /// </summary>
  string upSel; bool upBusy, useBless, upSkip;
  string upLastKind, craftCls;
  /// <summary>
  /// Holds the open quantity overlay so that opening a new dialog removes the previous one.
  /// </summary>
  VisualElement qtyEl;
  (VisualElement el, Vector2 st, bool dragging)? drag;

  /// <summary>
  /// Returns early when the window is hidden or player or inventory data is missing, so those
  /// fields can be used below without null checks.
  /// </summary>
  void RenderNpc(bool force = false) {
    if (npcBody == null || !Shown("npc") || player == null || inv == null) return;
    if (upBusy && !force) return;
    // The fingerprint joins every value the layouts read. A new input read by a layout must be
    // added here, or changes to it will not trigger a redraw.
    string key = string.Join("|", npcType, inv.ToString(Newtonsoft.Json.Formatting.None),
        player["akce"], player["level"], player["premium"], player["prof"]?.ToString(), player["craft"]?.ToString(),
        Game.quests?.ToString(Newtonsoft.Json.Formatting.None), bankData?.ToString(Newtonsoft.Json.Formatting.None),
        market?.ToString(Newtonsoft.Json.Formatting.None), shopTab, upSel, upLastKind, useBless, upSkip,
        craftCls, string.Join(",", craftTab.Select(p => p.Key + p.Value)), mfType, mfSort, mSellI);
    // A forced call skips the comparison but still records the key, so the next unforced call with
    // the same state does nothing.
    if (!force && key == npcKey) return;
    npcKey = key;
    // Hides any tooltip before the slots it may belong to are cleared.
    HideTip();
    var p = npcBody; p.Clear();
    switch (npcType) {
      case "smith": RenderSmith(p); break;
      case "merchant":
        // The merchant buys back any item whose definition lacks the quest flag.
        Shop(p, KData.Strs(MerchantStock()), it => !KData.Bool(ItemDefinition(it)?["quest"]));
        break;
      case "guard":
        Say(p, "Kavşak surlarına hoş geldin, " + EscapeText(Game.myName) +
            ". Burası iki ırkın da güvenle buluştuğu yer; içeride kılıç çekmek yasak.");
        Sub(p, "Yol tarifi");
        UiKit.Txt("· <b>Pazar Kâhyası</b> kuzeyde, kalenin önünde: eşyanı sat, ilan ara.\n" +
               "· <b>Usta Demirci</b> kuzeybatıda, <b>Tüccar</b> kuzeydoğuda.\n" +
               "· <b>Zanaatkâr</b> batıda, <b>Simyacı</b> doğuda, <b>[Petçi] Sevinç</b> güney kapısının yanında.\n" +
               "· Batı yolu Değirmen Köyü'ne, doğu yolu Kemik Obası'na, güney yolu tepelere çıkar.\n" +
               "· Derelerin köprülerinde balık tutulur; <b>[Balıkçı] Yılmaz</b> Gümüşdere köprüsünde.",
            "n-info", p, "nunito", 700);
        UiKit.Btn("Haritayı Aç (M)", "btn", () => { CloseWindows(); Toggle("map"); }, p, "n-wide");
        break;
      case "fisher": {
        var fr = player["prof"]?["fish"];
        Money(p);
        Stat(p, "Balıkçılık", $"{KData.Num(fr?["lvl"], 1f)} · {FormatNumber(KData.Num(fr?["exp"], 0f))} / {FormatNumber(KData.Num(fr?["need"], 1f))}");
        Say(p, "Hoş geldin " + EscapeText(Game.myName) + "! Oltanı tak, yemini al, köprülerden birine çık ve <b>Balık Tutma Yeri</b>'ne tıkla. Tuttuklarını bana getir, satın alırım. Pişirmek istersen bir <b>aşçıya</b> götür.");
        // The fisher buys only items whose definition carries the fish flag.
        Shop(p, KData.Strs(StaticData["FISHER_STOCK"]), it => KData.Bool(ItemDefinition(it)?["fish"]));
        // Lists non-junk fish with their minimum level. If FISH is not an array, fishes is null
        // and an empty list is printed instead.
        var fishes = (StaticData["FISH"] as JArray)?.Where(f => !KData.Bool(f["junk"])).Select(f => $"{KData.Str(f["name"])} ({KData.Num(f["lvl"])}+)");
        UiKit.Txt("Balıklar: " + string.Join(", ", fishes ?? Array.Empty<string>()), "n-info", p, "nunito", 700);
        break;
      }
      case "cook": {
        var ck = player["prof"]?["cook"];
        Stat(p, "Aşçılık", $"{KData.Num(ck?["lvl"], 1f)} · {FormatNumber(KData.Num(ck?["exp"], 0f))} / {FormatNumber(KData.Num(ck?["need"], 1f))}");
        Say(p, "Hoş geldin " + EscapeText(Game.myName) + "! Bana et, yumurta ya da balık getir, ocakta pişirelim. Yemekler canını doldurur; pişirdikçe aşçılığın ilerler.");
        Craft(p, "cook");
        break;
      }
      case "petshop":
        // A premium value above zero counts as active. PremiumText reads the same value as
        // milliseconds.
        bool hasPrem = KData.Num(player["premium"], 0f) > 0;
        Money(p);
        Stat(p, "Premium", PremiumText(KData.Num(player["premium"], 0f)));
        Say(p, "Hoş geldin " + EscapeText(Game.myName) + "! Benim yavrularım çok sadıktır: seni her yerde izler, düşürdüğün sandıkları senin yerine toplar. " +
            (hasPrem ? "Premium üyeliğin var, istediğini çağırabilirsin." : "<color=#ffd84a><b>Pet çağırmak için Premium üyelik gerekir</b></color> (Altın Çarşısı). Peti şimdiden alıp saklayabilirsin."));
        // A null sellable predicate makes this a buy-only shop with no tab bar.
        Shop(p, KData.Strs(StaticData["PET_STOCK"]), null);
        break;
      case "elder": RenderElder(p); break;
      case "market": RenderMarket(p); break;
      case "crafter": Craft(p, "craft"); break;
      case "alchemist": Craft(p, "alch"); break;
      case "bank": RenderBank(p); break;
      default: Say(p, "Merhaba, yolcu."); break;
    }
  }

  static JToken ItemDefinition(JToken it) => KData.Item(KData.Str(it?["id"]));
  void Say(VisualElement p, string t) => WSay(p, t);
  void Sub(VisualElement p, string t) => WSubH(p, t);
  void Stat(VisualElement p, string k, string v) {
    var b = UiKit.Div("n-stat", p);
    UiKit.Txt(k, "n-stat-k", b, "nunito", 700);
    UiKit.Txt(v, "n-stat-v", b, "nunito", 800);
  }
  void Money(VisualElement p) => Stat(p, Cur, "<color=#ffd84a>" + FormatNumber(Akce) + "</color>");
  /// <summary>
  /// Under one day, shows hours rounded up: 5,400,000 ms (1.5 h) shows as 2 sa. Otherwise shows
  /// floored days plus floored leftover hours: 90,000,000 ms shows as 1 gün 1 sa.
  /// </summary>
  static string PremiumText(float ms) {
    if (ms <= 0) return "<color=#9a8a70>Yok</color>";
    if (ms < 8.64e7f) return $"<color=#ffd84a>{Mathf.CeilToInt(ms / 3.6e6f)} sa</color>";
    return $"<color=#ffd84a>{Mathf.FloorToInt(ms / 8.64e7f)} gün {Mathf.FloorToInt((ms % 8.64e7f) / 3.6e6f)} sa</color>";
  }
  /// <summary>
  /// Stores the item JObject in userData and fills the slot from it. The tooltip is suppressed
  /// while a drag is in progress.
  /// </summary>
  VisualElement ItemSlot(VisualElement p, JObject it, string cls = null) {
    var d = UiKit.Slot(p, 0, cls);
    d.userData = it;
    Fill(d, it);
    d.RegisterCallback<PointerEnterEvent>(_ => { if (drag == null) ShowTip(d); });
    d.RegisterCallback<PointerLeaveEvent>(_ => HideTip());
    return d;
  }
  static JObject MakeItem(string id, int n = 1, int plus = 0) =>
      new JObject { ["id"] = id, ["n"] = n, ["plus"] = plus };

  /// <summary>
  /// Builds a list row with an optional item slot, the item name, an info line, and an optional
  /// button whose enabled state is set from enabled.
  /// </summary>
  VisualElement Row(VisualElement p, JObject it, string info, string btn = null,
      Action fn = null, bool enabled = true, string piece = "btn") {
    var r = UiKit.Div("n-row", p);
    if (it != null) ItemSlot(r, it, "n-ri");
    var b = UiKit.Div("n-row-t", r);
    if (it != null) UiKit.Txt(EscapeText(ItemName(it)), "n-row-n", b, "nunito", 800);
    if (!string.IsNullOrEmpty(info)) UiKit.Txt(info, "n-row-s", b, "nunito", 700);
    if (btn != null) UiKit.Btn(btn, piece, fn, r, "sm n-row-b").SetEnabled(enabled);
    return r;
  }

  /// <summary>
  /// Picks the merchant NPC in the current zone closest to the player's x/z position, using the
  /// origin when Game.self is unavailable. Returns that merchant's stock list, or the "home" list
  /// when no merchant matches.
  /// </summary>
  JToken MerchantStock() {
    float mx = Game.self ? Game.self.x : 0f, mz = Game.self ? Game.self.z : 0f;
    JToken best = null; float bd = float.MaxValue;
    foreach (var n in StaticData["NPCS"] as JArray ?? new JArray()) {
      if (KData.Str(n["zone"]) != zone || KData.Str(n["type"]) != "merchant") continue;
      float d = Mathf.Sqrt(Mathf.Pow(KData.Num(n["x"]) - mx, 2) + Mathf.Pow(KData.Num(n["z"]) - mz, 2));
      if (d < bd) { bd = d; best = n; }
    }
    return StaticData["MERCHANT_STOCK"]?[KData.Str(best?["stock"], "home")];
  }

  void Shop(VisualElement p, List<string> stock, Func<JToken, bool> sellable) {
    // The sell tab is shown only when a sell predicate exists and shopTab is "sell"; every other
    // case falls back to buy.
    string tab = sellable == null || shopTab != "sell" ? "buy" : "sell";
    var root = UiKit.Div("n-shop", p);
    if (sellable != null) {
      var bar = WTabs(root, new[] { ("buy", "Satın Al"), ("sell", "Sat") }, tab,
          k => { shopTab = k; RenderNpc(); });
      bar.style.marginBottom = 6;
    }
    var grid = UiKit.Div("n-grid", root);
    int slots = 0;
    if (tab == "buy") {
      foreach (var id in stock) {
        var def = KData.Item(id);
        // Stock ids with no item definition are skipped and take no cell.
        if (def == null) continue;
        string idc = id;
        var s = ItemSlot(grid, MakeItem(id), "n-cell");
        // Items the player cannot afford or is below the level for are only styled as poor or
        // lockd. They remain clickable, and the dialog handles the count.
        bool poor = Akce < KData.Num(def["price"]), low = KData.Num(def["lvl"]) > KData.Num(player["level"]);
        s.EnableInClassList("poor", poor);
        s.EnableInClassList("lockd", low);
        s.RegisterCallback<PointerDownEvent>(ev => { if (ev.button == 0) { BuyDialog(idc); ev.StopPropagation(); } });
        slots++;
      }
    } else {
      var invI = InvArr;
      for (int i = 0; i < invI.Count; i++) {
        if (!(invI[i] is JObject it) || !sellable(it)) continue;
        // Captures the inventory index, because the sell message identifies the item by its
        // position rather than by id.
        int ic = i; var s = ItemSlot(grid, it, "n-cell");
        s.RegisterCallback<PointerDownEvent>(ev => { if (ev.button == 0) { SellDialog(ic); ev.StopPropagation(); } });
        slots++;
      }
    }
    // Pads with empty cells to at least 24 and up to a multiple of 6. For example, 0 items give 24
    // cells and 25 items give 30.
    while (slots < 24 || slots % 6 != 0) { UiKit.Slot(grid, 0, "n-cell"); slots++; }
    var foot = UiKit.Div("n-foot", root);
    UiKit.Txt(tab == "buy" ? "Tıkla: adet yaz, onayla" : "Tıkla ya da envanterden sürükle: sat", "n-foot-t", foot, "nunito", 700);
    UiKit.Txt(FormatNumber(Akce) + " " + Cur, "n-foot-m", foot, "nunito", 900);
  }

  /// <summary>
  /// Per-dialog values and handlers live in a QtyDialogState object. Only one quantity overlay
  /// exists at a time because the previous qtyEl is removed first.
  /// </summary>
  void QtyDialog(JObject item, string title, long? each, int max, int start, string verb, string note, long limit, string maxLabel, Action<int> ok) {
    var st = new QtyDialogState { max = max, each = each, limit = limit, Owner = this, OnOk = ok };
    qtyEl?.RemoveFromHierarchy();
    st.Overlay = UiKit.Div("h-modal dim", modalLayer);
    qtyEl = st.Overlay;
    var dlg = UiKit.Panel(st.Overlay, "h-dlg n-qty", null, null, "panel"); dlg.parent.style.position = Position.Relative;
    var head = UiKit.Div("n-qh", dlg);
    ItemSlot(head, item, "n-qi");
    var tx = UiKit.Div("n-row-t", head);
    UiKit.Txt(EscapeText(title), "n-qn", tx, "nunito", 900);
    if (st.each.HasValue) UiKit.Txt(note + ": tanesi " + FormatNumber(st.each.Value) + " " + Cur, "n-row-s", tx, "nunito", 700);
    else if (note != null) UiKit.Txt(note, "n-row-s", tx, "nunito", 700);
    var row = UiKit.Div("n-qrow", dlg);
    UiKit.Txt("Adet", "n-ql", row, "nunito", 800);
    st.Field = UiKit.Field(null, null, false, 6, "n-qf");
    st.Total = null; st.err = null; st.OkButton = null;
    UiKit.Btn("−", "btn_gh", st.Decrement, row, "sm n-qb");
    row.Add(st.Field);
    // The field starts at start and is disabled when max is 1, so the count cannot be edited.
    st.Field.value = start.ToString(); st.Field.SetEnabled(st.max > 1);
    UiKit.Btn("+", "btn_gh", st.Increment, row, "sm n-qb");
    if (st.max > 1) UiKit.Btn($"{maxLabel} ({st.max})", "btn_gh", st.SetMax, row, "sm");
    // The total line is shown only when there is a per-unit price.
    st.Total = UiKit.Txt("", "n-qt", dlg, "nunito", 800); UiKit.Show(st.Total, st.each.HasValue);
    st.err = UiKit.Txt("", "err", dlg, "nunito", 700);
    var bt = UiKit.Div("h-btns", dlg);
    st.OkButton = UiKit.Btn(verb, "btn", st.Confirm, bt);
    UiKit.Btn("İptal", "btn_gh", st.Close2, bt);
    st.Field.RegisterValueChangedCallback(st.OnFieldChanged);
    st.Field.RegisterCallback<FocusOutEvent>(st.OnFieldFocusOut);
    // Keys are handled in the trickle-down phase, so the dialog sees them before the text field
    // does.
    st.Field.RegisterCallback<KeyDownEvent>(st.OnKeyDown, TrickleDown.TrickleDown);
    st.Overlay.RegisterCallback<PointerDownEvent>(st.OnOverlayPointerDown);
    st.Refresh();
    // Focus is deferred with schedule.Execute rather than applied while the overlay is still being
    // built.
    if (st.max > 1) st.Field.schedule.Execute(st.FocusField);
    UiKit.Appear(dlg.parent, 0.2f, 0.92f, 0f);
    KAudio.Instance?.Play("page", 0.4f);
  }

  void BuyDialog(string id) {
    var def = KData.Item(id);
    if (def == null || player == null) return;
    long price = (long)KData.Num(def["price"]);
    // Buyable count is coins divided by price, capped at int range. A zero price allows 500. For
    // example, price 30 with 1000 coins gives 33.
    int affordable = price > 0 ? (int)Math.Min(2147483647L, Akce / price) : 500;
    // Stackable items are clamped to 1..500, so an unaffordable item still offers 1. Non-stackable
    // items are always bought one at a time.
    int max = KData.Bool(def["stack"]) ? Mathf.Max(1, Mathf.Min(500, affordable)) : 1;
    // Passes the player's coins as the limit along with the unit price.
    QtyDialog(MakeItem(id), KData.Str(def["name"]), price, max, 1, "Satın Al", "Fiyat", Akce, "En çok", n => {
      KAudio.Instance?.Play("coins");
      Game.Send("buy", new object[] { "id", id, "n", n });
    });
  }

  /// <summary>
  /// Quest items and items without a definition open no dialog.
  /// </summary>
  void SellDialog(int i) {
    var it = InvArr.ElementAtOrDefault(i) as JObject;
    if (it == null) return;
    var def = ItemDefinition(it);
    if (def == null || KData.Bool(def["quest"])) return;
    bool stack = KData.Bool(def["stack"]);
    int n = (int)KData.Num(it["n"], 1);
    // The price and name are taken from a one-item clone, so the note shows the unit price and the
    // live inventory item is left unchanged.
    var one = (JObject)it.DeepClone(); one["n"] = 1;
    // Stackable items start at the whole stack. The coin limit is long.MaxValue, so only the item
    // count bounds the choice.
    QtyDialog(it, ItemName(one), SellPrice(one), stack ? n : 1, stack ? n : 1, "Sat", "Satış fiyatı", long.MaxValue, "Hepsi", k => {
      KAudio.Instance?.Play("coins");
      Game.Send("sell", new object[] { "i", i, "n", k });
    });
  }

  void BankPutDialog(int i) {
    var it = InvArr.ElementAtOrDefault(i) as JObject;
    if (it == null) return;
    int n = (int)KData.Num(it["n"], 1);
    // Non-stackable items and single items are deposited at once without a dialog, and the message
    // then omits n.
    if (!KData.Bool(ItemDefinition(it)?["stack"]) || n < 2) { Game.Send("bput", new object[] { "i", i }); return; }
    var one = (JObject)it.DeepClone(); one["n"] = 1;
    QtyDialog(it, ItemName(one), null, n, n, "Bankaya Koy", $"Elinde {n} tane. Bankaya konacak adet:", long.MaxValue, "Hepsi", k => Game.Send("bput", new object[] { "i", i, "n", k }));
  }

  void BankGetDialog(int j) {
    // j indexes the bank's items array. A missing bank, array or entry opens nothing.
    var b = (bankData?["items"] as JArray)?.ElementAtOrDefault(j) as JObject;
    if (b == null) return;
    int n = (int)KData.Num(b["n"], 1);
    // Like BankPutDialog, withdraws directly when there is nothing to choose.
    if (!KData.Bool(ItemDefinition(b)?["stack"]) || n < 2) { Game.Send("bget", new object[] { "j", j }); return; }
    var one = (JObject)b.DeepClone(); one["n"] = 1;
    QtyDialog(b, ItemName(one), null, n, n, "Al", $"Bankada {n} tane. Alınacak adet:", long.MaxValue, "Hepsi", k => Game.Send("bget", new object[] { "j", j, "n", k }));
  }

  /// <summary>
  /// loc has the form "eq:slot" for an equipped item, or a prefix and an inventory index such as
  /// "inv:3". The part after the colon is a slot key in the first case and a parsed index in the
  /// second.
  /// </summary>
  JObject UpItem(string loc) {
    if (string.IsNullOrEmpty(loc) || inv == null) return null;
    var p = loc.Split(':');
    return (p[0] == "eq" ? inv["eq"]?[p[1]] : InvArr.ElementAtOrDefault(int.Parse(p[1]))) as JObject;
  }
}
