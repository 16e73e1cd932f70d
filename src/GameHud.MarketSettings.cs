/*
 * Builds the Silver Market view, routes inventory drops and clicks into the open NPC window, lists
 * gate-travel destinations with computed prices, and builds the settings window, all with UI
 * Toolkit in code. The market reads a server object with "list", "me" and "earnings", sends
 * actions through KMarket.Request, and redraws with RenderNpc(false) in each reply callback. The
 * market selection and filters (mSellI, mfType, mfQ, mfSort) and the settings tab (setTab) live in
 * fields, so each control changes a field and then rebuilds the whole view. NpcDrop and NpcAct
 * write mSellI, which RenderMarket checks again against the inventory on its next rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary> HUD and windows, all built in code with UI Toolkit. </summary>
public partial class GameHud : MonoBehaviour {
	// the market tab an item belongs to, by its own definition (tool comes first)
	static string TypeOf(JToken d) {
		// Checks run in a fixed order, so the flags beat the slot: a definition with acc set and
		// slot "helmet" returns "acc". Any "pot" value that is present and not JSON null counts as
		// a consumable, even 0 or false.
		if (KData.Bool(d["tool"])) return "tool";
		if (KData.Bool(d["acc"])) return "acc";
		string sl = KData.Str(d["slot"]);
		if (sl.Length > 0) return sl;
		if (d["pot"] != null && d["pot"].Type != JTokenType.Null) return "cons";
		if (KData.Bool(d["scroll"])) return "cons";
		if (KData.Bool(d["fish"])) return "fish";
		if (KData.Bool(d["mat"])) return "mat";
		// No filter tab uses "other", so such items only show under the "" (all) tab.
		return "other";
	}

	// Silver Market: players list items at their own price, others buy them, the seller can take an offer back.
	void RenderMarket(VisualElement b) {
		// The market object is null until the server's first reply arrives, so only a loading note
		// is drawn.
		if (market == null) { UiKit.Txt("Yükleniyor...", "note", b, null, 0); return; }
		JArray list = market["list"] as JArray ?? new JArray();
		JToken meId = market["me"];
		// my offers stay visible whatever the filter is, so cancelling needs no filter hunt
		Func<JToken, bool> mine = r => Equals(r["seller"], meId) && !KData.Bool(r["pay"]);
		string NBuy(JToken t) {
			// A missing name falls back to "eşya". Names over 20 characters are cut, so a
			// 25-character name becomes its first 20 characters plus "...".
			string n = KData.Str(t["item"]?["name"], "eşya");
			return n.Length > 20 ? n.Substring(0, 20) + "..." : n;
		}
		Money(b);
		Say(b, "Gümüş Pazarı'na hoş geldin, " + EscapeText(Game.myName) + ". İki ırkın tüccarları burada buluşur. Eşyanı fiyatıyla bana bırak, satılınca kazancını buradan alırsın.");
		// earnings: your goods sold away
		long earn = (long)KData.Num(market["earnings"]);
		var er = UiKit.Div("n-row", b);
		UiKit.Txt("Satılan eşyalardan kazanç: <color=#ffd84a><b>" + FormatNumber(earn) + " " + Cur + "</b></color>", "n-row-n", er, "nunito", 700).style.flexGrow = 1;
		UiKit.Btn("Topla", "btn", () => KMarket.Request(Game, "collect", new JObject(), _ => { }), er, "sm").SetEnabled(earn > 0);
		// sell: quest items can not be listed
		Sub(b, "Satışa Koy");
		// Holds the indices of inventory entries that are JObjects and are not quest items. It is
		// used only to check the stored selection.
		var legal = new List<int>();
		var invAr = InvArr;
		for (int ii = 0; ii < invAr.Count; ii++) {
			if (!(invAr[ii] is JObject it)) continue;
			var idef = ItemDefinition(it);
			if (KData.Bool(idef?["quest"])) continue;
			legal.Add(ii);
		}
		// Clears a selection that is no longer valid (the slot was emptied, or the item is now a
		// quest item). This guarantees that invAr[mSellI] below is a JObject.
		if (!legal.Contains(mSellI)) mSellI = -1;
		var selBox = UiKit.Div("mk-sell", b);
		if (mSellI < 0) UiKit.Slot(selBox, 0, "n-ri");
		else ItemSlot(selBox, invAr[mSellI] as JObject, "n-ri");
		UiKit.Txt(mSellI >= 0 ? EscapeText(ItemName(invAr[mSellI])) : "Envanterden bir eşyaya tıkla ya da buraya sürükle", "n-row-s mk-sel-t", selBox, "nunito", 700);
		var priceFld = UiKit.Field(selBox, "Fiyat (" + Cur + ")", false, 12, "n-af mk-pf");
		UiKit.Btn("Koy", "btn", () => {
			// A blank price does nothing. The price is sent as the trimmed text, so the server
			// parses and checks the number.
			if (mSellI < 0 || priceFld.value.Trim() == "") return;
			KMarket.Request(Game, "sell", new JObject { ["pos"] = mSellI, ["price"] = priceFld.value.Trim() }, r => {
				// Only success clears the selection. The redraw runs on every reply, so a failed
				// listing still shows the current server state.
				if (r.Value<bool>("ok")) { mSellI = -1; GameHud.Instance.Toast("Eşyan satışa çıktı.", "#ffd84a"); }
				GameHud.Instance.RenderNpc(false);
			});
		}, selBox, "sm").SetEnabled(mSellI >= 0);
		// NpcDrop looks for this class to accept a dragged item as the one to sell.
		selBox.AddToClassList("n-msell");
		// filters: other sellers' offers, by item type and name
		var others = list.Where(r => !Equals(r["seller"], meId)).ToList();
		int total = others.Count;
		// When a type is set, rows whose definition lookup fails are dropped. mfQ is stored
		// trimmed and lowercased, and an empty mfQ matches every name because Contains("") is
		// true.
		var hit = others.Where(r => (mfType == "" || (ItemDefinition(r["item"]) is JToken idf && TypeOf(idf) == mfType))
			&& KData.Str(r["item"]?["name"], "").ToLower().Contains(mfQ)).ToList();
		// "new" applies no sort and keeps the server's order.
		if (mfSort == "cheap") hit = hit.OrderBy(r => KData.Num(r["price"])).ToList();
		else if (mfSort == "dear") hit = hit.OrderByDescending(r => KData.Num(r["price"])).ToList();
		Sub(b, $"İlan ara ({hit.Count} / {total})");
		var tabs = UiKit.Div("n-tabs wrapr", b);
		foreach ((string vv, string t) in new[] { ("", "Tümü"), ("weapon", "Silah"), ("armor", "Zırh"), ("helmet", "Kask"), ("shield", "Kalkan"), ("acc", "Takı"), ("tool", "Alet"), ("cons", "İksir"), ("mat", "Malzeme"), ("fish", "Balık") })
			UiKit.Opt(tabs, t, mfType == vv, () => { mfType = vv; RenderNpc(false); }, "c-tab");
		var f2 = UiKit.Div("mk-f", b);
		var gq = UiKit.Field(f2, "Eşya adı ara", false, 30, "n-af");
		gq.value = mfQ;
		// The key is handled in the trickle-down phase and stopped there, so Enter does not reach
		// other handlers. It runs the same search as the Ara button.
		gq.RegisterCallback<KeyDownEvent>(e => { if (e.keyCode != KeyCode.Return && e.keyCode != KeyCode.KeypadEnter) return; e.StopPropagation(); mfQ = (gq.value ?? "").Trim().ToLower(); RenderNpc(false); }, TrickleDown.TrickleDown);
		UiKit.Btn("Ara", "btn_gh", () => { mfQ = (gq.value ?? "").Trim().ToLower(); RenderNpc(false); }, f2, "sm");
		foreach ((string v, string t) in new[] { ("new", "En yeni"), ("cheap", "En ucuz"), ("dear", "En pahalı") })
			UiKit.Opt(f2, t, mfSort == v, () => { mfSort = v; RenderNpc(false); }, "c-tab");
		// At most 60 rows are drawn, while the heading still counts every hit.
		foreach (var o in hit.Take(60)) {
			long price = (long)KData.Num(o["price"]);
			this.Row(b, o["item"] as JObject, EscapeText(KData.Str(o["seller_name"])) + " · <color=#ffd84a>" + FormatNumber(price) + " " + Cur + "</color>", "Satın Al", () => {
				KMarket.Request(Game, "buy", new JObject { ["id"] = o["id"] }, r => {
					// The toast shows the "paid" amount from the reply, which can differ from the
					// listed price shown in the row.
					if (r.Value<bool>("ok")) GameHud.Instance.Toast("Ticaret tamam. '" + NBuy(o) + "' saatinde uğruyor; esnaf vergisi ile sevkiyat payı karşılığında " + FormatNumber((long)KData.Num(r["paid"])) + " " + Cur + " düştü.", "#ffd84a");
					GameHud.Instance.RenderNpc(false);
				});
			}, Akce >= price, "btn");
		}
		// This note also shows when offers exist but none pass the filters.
		if (hit.Count == 0) UiKit.Txt("Henüz ilan yok.", "note", b, null, 0);
		// Built from the full list, so my offers appear regardless of the type, name or sort
		// settings.
		var mineAll = list.Where(mine).ToList();
		if (mineAll.Count > 0) {
			Sub(b, "İlanlarım");
			foreach (var o in mineAll)
				this.Row(b, o["item"] as JObject, "<color=#ffd84a>" + FormatNumber(KData.Num(o["price"])) + " " + Cur + "</color>", "Geri Al", () => {
					KMarket.Request(Game, "cancel", new JObject { ["id"] = o["id"] }, r => {
						if (r.Value<bool>("ok")) GameHud.Instance.Toast("İlan geri alındı; '" + NBuy(o) + "' elimbasında.", "#ffd84a");
						GameHud.Instance.RenderNpc(false);
					});
				}, true, "btn_gh");
		}
	}

	// an inventory slot dropped on the open NPC window; true = consumed.
	bool NpcDrop(int i, VisualElement under) {
		// Walks from the drop target up through its parents until one carries the class, so a drop
		// on any child of the panel counts.
		bool In(string cls) { for (var e = under; e != null; e = e.parent) if (e.ClassListContains(cls)) return true; return false; }
		// Returning false leaves the drop for the caller to handle.
		if (npcType == null || !Shown("npc") || i < 0) return false;
		// While upBusy is set, this branch is skipped and a smith drop falls through to false.
		// Otherwise the drop is consumed even when the item has no slot and nothing gets selected.
		if (npcType == "smith" && In("n-smith") && !upBusy) {
			if (InvArr.ElementAtOrDefault(i) is JObject d && KData.Str(ItemDefinition(d)?["slot"]).Length > 0) {
				// The selection is kept as the string "inv:" plus the index. upLastKind is cleared
				// before the rebuild.
				upSel = "inv:" + i; upLastKind = null; RenderNpc(false);
			}
			return true;
		}
		if (npcType == "bank" && In("n-bank")) { BankPutDialog(i); return true; }
		if ((npcType == "merchant" || npcType == "fisher") && In("n-shop")) { SellDialog(i); return true; }
		// The index is stored as is, and RenderMarket resets it if that slot is not sellable.
		if (npcType == "market" && In("n-msell")) { mSellI = i; RenderNpc(false); return true; }
		return false;
	}

	// inventory item click while the bank or the market is open.
	public bool NpcAct(int i) {
		// A click has no target element, so only the NPC type decides. Only the bank and the
		// market react to a click.
		if (npcType == null || !Shown("npc") || i < 0) return false;
		if (npcType == "bank") { BankPutDialog(i); return true; }
		if (npcType == "market") { mSellI = i; RenderNpc(false); return true; }
		return false;
	}

	// gate travel: the race's other destinations, priced by the player's level.
	public void OpenTeleport(string gateId) {
		// When the web HUD is on, it handles the whole window.
		if (KWebHud.On) { KWebHud.OpenTeleport(gateId); return; }
		// MobAkce gives 2.2 × o^1.2 rounded, and R10 rounds to the nearest 10. At level 10,
		// MobAkce is 35, so a same-zone trip is R10(87.5) = 90. A trip to another zone needing
		// level 20 costs R10(6×35 + 200) = 410.
		static long MobAkce(int o) { return (long)System.Math.Round(2.2 * System.Math.Pow(o, 1.2)); }
		static long R10(double p) { return (long)System.Math.Round(p / 10.0) * 10; }
		CloseWindows();
		var w = Win("tp", 520, UiKit.ScreenWidth / 2 - 260, UiKit.ScreenHeight * 0.16f);
		Say(w, "Kapının ötesinde başka diyarlar uğulduyor. Nereye gideceksin? (Orta Diyar'daki köylere yürüyerek de gidebilirsin.)");
		// If the race has no destination list, the window stays open showing only the greeting.
		var dests = StaticData["tpDests"]?[Game.race] as JArray;
		if (dests == null) return;
		// A missing player or level counts as level 1.
		int my = (int)KData.Num(player?["level"], 1);
		foreach (var d in dests) {
			string dz = KData.Str(d["zone"]);
			// not the gate you stand at, nor the town of this zone
			if (dz == zone && KData.Str(d["gate"]) == gateId) continue;
			if (KData.Str(d["key"]) == "castle" && dz == zone) continue;
			int req = (int)KData.Num(d["minLevel"]);
			// Travel within the zone has a floor of 10, and travel to another zone has a floor of
			// 50.
			long cost = dz == zone ? Math.Max(10L, R10(2.5 * MobAkce(my))) : Math.Max(50L, R10(6L * MobAkce(my) + 10 * req));
			bool poor = Akce < cost;
			// A row is locked by a level requirement or by lack of funds. Only lack of funds adds
			// a tooltip.
			bool locked = (req > 0 && my < req) | poor;
			var row = UiKit.Div("h-tp-row", w);
			UiKit.Img("icons/dock/w-map_0", "tp-i", row);
			var inf = UiKit.Div("h-tp-i", row);
			UiKit.Txt(EscapeText(KData.Str(d["name"])), "h-tp-n", inf, "nunito", 800);
			UiKit.Txt(EscapeText(KData.Str(d["desc"])) + (req > 0 ? $" · Seviye {req}+" : ""), "h-tp-d", inf, "nunito", 600);
			string key = KData.Str(d["key"]);
			var btn = UiKit.Btn("Işınlan · " + FormatNumber(cost), "btn", () => {
				// Only the destination key is sent, and the window closes without waiting for a
				// reply.
				Game.Send("tp", "to", key);
				CloseWindows();
			}, row, "sm");
			btn.SetEnabled(!locked);
			if (poor) btn.tooltip = "Gümüşün yetmiyor";
		}
	}

	// Settings window: graphics / screen / sound / interface tabs; redraw rebuilds the open window in place.
	void OpenSettings(bool redraw = false) {
		VisualElement w;
		// A redraw reuses the open "set" window and clears its children. If that window is closed,
		// nothing happens.
		if (redraw) { if (!wins.TryGetValue("set", out w)) return; w.Clear(); }
		else w = Win("set", 504, UiKit.ScreenWidth / 2 - 252, 70, "Ayarlar");
		var tt = Row(w, Justify.FlexStart);
		tt.style.flexShrink = 0;
		tt.style.alignItems = Align.FlexEnd;
		Mar(tt, 2, 0, 8, 0);
		tt.style.borderBottomWidth = 1;
		tt.style.borderBottomColor = Rgba(201, 160, 88, 0.2f);
		// The selected tab gets no click handler. Clicking another tab sets setTab and rebuilds in
		// place.
		foreach (var (k, t) in new[] { ("gfx", "Grafik"), ("scr", "Ekran"), ("snd", "Ses"), ("ui", "Arayüz") }) {
			string kk = k;
			var tab = UiKit.Div(null, tt);
			tab.pickingMode = PickingMode.Position;
			tab.style.flexGrow = 1;
			tab.style.flexBasis = 0;
			tab.style.height = 36.86f;
			tab.style.flexShrink = 0;
			if (k != "ui") tab.style.marginRight = 4;
			// The hover predicate reads setTab through kk each time it runs.
			WHover(tab, "stab", "stab_h", 4, () => setTab == kk, "stab_on");
			var txl = WT(tab, t, 13.806f, 600, setTab == k ? GoldBright : MUTED, "baloo");
			txl.style.flexGrow = 1;
			txl.style.unityTextAlign = TextAnchor.MiddleCenter;
			if (setTab != k) {
				tab.RegisterCallback<PointerEnterEvent>(_ => txl.style.color = GoldBright);
				tab.RegisterCallback<PointerLeaveEvent>(_ => txl.style.color = MUTED);
				UiKit.Click(tab, () => { KAudio.Instance?.Play("click", 0.5f); setTab = kk; OpenSettings(true); });
			}
		}
		var body = ScrollBody(w, Mathf.Min(UiKit.ScreenHeight * 0.62f, 560));
		body.style.paddingRight = 4;
		if (setTab == "gfx") {
			var gp = UiKit.Div(null, body);
			gp.pickingMode = PickingMode.Ignore;
			Pad(gp, 4, 10, 8, 10);
			gp.style.marginBottom = 6;
			WSkin(gp, "spre", 6, 0);
			{
				var r = SetRow(gp, "Hazır ayar", null, true);
				// Offers the four named presets, with the recommended one marked, plus "custom".
				var o = new[] { "low", "mid", "high", "ultra" }.Select(p =>
					(p, GraphicsSettings.PRESET_NAMES[p] + (p == GraphicsSettings.Recommended ? " (Önerilen)" : ""))).ToList();
				o.Add(("custom", "Özel"));
				// Picking a preset rebuilds the window so every option select below shows its
				// current value.
				WSelect(r, o.ToArray(), GraphicsSettings.Preset, v => { GraphicsSettings.Set("preset", v); OpenSettings(true); }, "custom");
				string gpu = GraphicsSettings.GpuName;
				WT(gp, "Önerilen: <color=#7cf07a><b>" + GraphicsSettings.PRESET_NAMES[GraphicsSettings.Recommended] + "</b></color>" + (gpu != "" ? " · ekran kartın: " + EscapeText(gpu) : ""), 13.275f, 600, (Color)new Color32(232, 220, 196, 255), "nunito").style.marginTop = 0;
				WT(gp, "Öneri tahminidir; oyun takılırsa bir alt ayarı, akıcıysa bir üst ayarı dene.", 11.682f, 600, MUTED, "nunito");
			}
			foreach (var op in GraphicsSettings.OPTIONS) {
				var op2 = op;
				var r = SetRow(body, op.name, op.hint);
				// op2 is the copy the callback captures. Each change rebuilds the window.
				WSelect(r, op.opts, GraphicsSettings.Get(op.key), v => { GraphicsSettings.Set(op2.key, v); OpenSettings(true); });
			}
			{
				var r = SetRow(body, "FPS göstergesi", "Sol üstte kare hızı ve ekran kartı adı.");
				// The FPS toggle saves its value without a rebuild.
				WSelect(r, new[] { ("0", "Kapalı"), ("1", "Açık") }, GraphicsSettings.ShowFps ? "1" : "0", v => GraphicsSettings.Set("showFps", v));
			}
		} else if (setTab == "scr") {
			var d = KApp.ReadDisplay();
			var r1 = SetRow(body, "Görüntü modu");
			WSelect(r1, new (string, string)[] { ("fullscreen", "Tam ekran"), ("window", "Pencere") }, d.mode, v => {
				// The display is read again when the click happens, so the current width, height
				// and vsync are kept.
				var c = KApp.ReadDisplay();
				KApp.SetDisplay(v, c.width, c.height, c.vsync);
			});
			var r2 = SetRow(body, "Pencere çözünürlüğü");
			var sizes = new[] { (1280, 720), (1366, 768), (1600, 900), (1920, 1080), (2560, 1440) };
			// Options are keyed "WxH" and the current size is matched as the same string. Choosing
			// a size always switches to window mode.
			WSelect(r2, sizes.Select(q => ($"{q.Item1}x{q.Item2}", q.Item1 + " × " + q.Item2)).ToArray(),
				$"{d.width}x{d.height}", v => {
					var p = v.Split('x');
					var c = KApp.ReadDisplay();
					KApp.SetDisplay("window", int.Parse(p[0]), int.Parse(p[1]), c.vsync);
					OpenSettings(true);
				});
		} else if (setTab == "snd") {
			var r1 = SetRow(body, "Efekt sesi");
			// Without an audio instance, the sliders show 0.7 and 0.35 and their callbacks do
			// nothing.
			WRange(r1, KAudio.Instance ? KAudio.Instance.SfxVolume : 0.7f, v => KAudio.Instance?.SetVolume("sfx", v), () => KAudio.Instance?.Play("click"));
			var r2 = SetRow(body, "Müzik");
			WRange(r2, KAudio.Instance ? KAudio.Instance.musicVol : 0.35f, v => KAudio.Instance?.SetVolume("music", v));
		} else {
			var r1 = SetRow(body, "Yazı boyutu");
			// Falls back to "1.18" when no font size is saved.
			WSelect(r1, GraphicsSettings.FONT_SIZES, GraphicsSettings.Get("fs", "1.18"), v => GraphicsSettings.Set("fs", v));
			var r3 = SetRow(body, "Kamera", "Otomatik: karakter yürürken kamera arkasına döner, sağ tıkla çevirme kapanır.");
			WSelect(r3, new[] { ("0", "Sağ tıkla çevir"), ("1", "Otomatik") }, GraphicsSettings.CamAuto ? "1" : "0", v => GraphicsSettings.Set("cam", v));
			var r4 = SetRow(body, "Can azalınca kırmızı uyarı");
			WSelect(r4, new[] { ("1", "Açık"), ("0", "Kapalı") }, GraphicsSettings.LowHp ? "1" : "0", v => GraphicsSettings.Set("lowHp", v));
			var tusB = SetBtn(body, "Kısayol Tuşlarını Düzenle", "gh2", "gh2_h", GoldButton, () => Toggle("keys"), 14.868f);
			tusB.style.marginTop = 10;
			tusB.style.height = 42;
			WSubH(body, "Sağ alttaki menü");
			WT(body, "İşareti kaldırdığın düğme menüden gizlenir; kısayol tuşu yine çalışır.", 12.744f, 600, MUTED, "nunito").style.marginBottom = 6;
			DockPick(body);
		}
		var disc = SetBtn(w, "Discord Sunucumuza Katıl", "disc", "disc_h", Color.white, () => KApp.OpenDiscord(), 14.9742f);
		disc.style.marginTop = 12;
		disc.style.height = 40.74f;
		disc.style.flexShrink = 0;
		var bot = Row(w, Justify.FlexStart);
		bot.style.marginTop = 8;
		bot.style.flexShrink = 0;
		// Each button closes the windows and passes its action key to Game.Exit. The red quit
		// button comes last, so it alone has no right margin.
		foreach (var (text, act, red) in new[] { ("Karakter Seçimi", "char", false), ("Sunucu Seçimi", "server", false), ("Oyunu Kapat", "quit", true) }) {
			string a = act;
			var db = SetBtn(bot, text, red ? "exq" : "gh2", red ? "exq_h" : "gh2_h",
				red ? (Color)new Color32(240, 192, 168, 255) : GoldButton, () => { CloseWindows(); Game.Exit(a, null, null); }, 12.744f);
			db.style.flexGrow = 1;
			db.style.flexBasis = 0;
			db.style.height = 35.89f;
			if (act != "quit") db.style.marginRight = 6;
		}
	}

	// a row of equal-width tabs; the selected one is lit and not clickable.
	VisualElement WTabs(VisualElement p, (string, string)[] items, string cur, Action<string> on,
		float h = 36.86f, float size = 13.806f, string fam = "baloo") {
		// Same layout as the settings tabs, but for any list and callback; the caller gets the row
		// back.
		var row = Row(p, Justify.FlexStart);
		row.style.alignItems = Align.FlexEnd;
		row.style.flexShrink = 0;
		row.style.borderBottomWidth = 1;
		row.style.borderBottomColor = Rgba(201, 160, 88, 0.2f);
		for (int k = 0; k < items.Length; k++) {
			var (key, text) = items[k];
			string kk = key;
			// sel is fixed when the row is built, so the caller must rebuild after on(kk) for the
			// highlight to move.
			bool sel = key == cur;
			var tab = UiKit.Div(null, row);
			tab.pickingMode = PickingMode.Position;
			tab.style.flexGrow = 1;
			tab.style.flexBasis = 0;
			tab.style.height = h;
			tab.style.flexShrink = 0;
			// Every tab but the last gets a 4-point gap on its right.
			if (k < items.Length - 1) tab.style.marginRight = 4;
			WHover(tab, "stab", "stab_h", 4, () => sel, "stab_on");
			var txl = WT(tab, text, size, 600, sel ? GoldBright : MUTED, fam);
			txl.style.flexGrow = 1;
			txl.style.unityTextAlign = TextAnchor.MiddleCenter;
			if (!sel) {
				tab.RegisterCallback<PointerEnterEvent>(_ => txl.style.color = GoldBright);
				tab.RegisterCallback<PointerLeaveEvent>(_ => txl.style.color = MUTED);
				UiKit.Click(tab, () => { KAudio.Instance?.Play("click", 0.5f); on(kk); });
			}
		}
		return row;
	}
}
