/*
 * Builds the gold mall window and the mail refresh hook on the partial HUD class, drawing each
 * view from the shared fields `StaticData["MALL"]`, `player["gold"]`, `mallCat` and `mallCart`.
 * Every click (tab, add, plus, minus, remove, clear) changes those fields and then calls
 * `RenderMall()` again, so the window is always rebuilt from that state. The cart maps an index
 * into the MALL array to a quantity. Buying sends those index/quantity pairs to the server only
 * after the player confirms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

using static GameHud;
using static UiKit;

/// <summary> Altın Çarşısı + posta: altın kabın üzerinde oturur; altın toplamı ortak, eşya kategorileri alt sekmelerde. </summary>
public partial class GameHud
{
	static Texture2D GoldTex() => OrbTexture(new Color32(0xff, 0xf3, 0xb0, 255), new Color32(0xe0, 0xa5, 0x26, 255),
		new Color32(0x8a, 0x5a, 0x10, 255), new Color32(0xb0, 0x7a, 0x18, 255), 2f, 64);
	/// <summary>
	/// Builds once and caches under "mallcard" a 64×96 radial gradient. It is brightest 20% below
	/// the top centre and darkens toward the bottom corners. The `&amp;&amp; tex` check rebuilds it
	/// if the cached Unity object was destroyed.
	/// </summary>
	static Texture2D MallCardTex()
	{
		// Yumuşak ve çok hafif: çarşı kartı altın ambalaj yerine sakin bir vitrin zemini; eşyanın kendisi ve vurgular öne çıksın.
		if (gradCache.TryGetValue("mallcard", out var tex) && tex) return tex;
		const int W = 64, H = 96; tex = new Texture2D(W, H, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
		var c0 = new Color(90f / 255, 60f / 255, 20f / 255, 0.50f); var c1 = new Color(10f / 255, 6f / 255, 3f / 255, 0.7f);
		// Worked check: the far corner pixel (0,0) gives dx = −31.5 and dy = 76.3, so t = √6813.9
		// / √6953 ≈ 0.99.
		const float m = 6953f; // en uzak köşe ≈ 1

		for (int y = 0; y < H; y++)
		{
			for (int x = 0; x < W; x++)
			{
				// dy uses 1 − v because texture rows count from the bottom, so this measures from
				// the top edge.
				float dx = ((x + .5f) / W - .5f) * W, dy = ((1 - (y + .5f) / H) - .2f) * H, t = Mathf.Sqrt(dx * dx + dy * dy) / Mathf.Sqrt(m);
				tex.SetPixel(x, y, Color.Lerp(c0, c1, Mathf.Clamp01(t)));
			}
		}
		tex.Apply(); gradCache["mallcard"] = tex; return tex;
	}

	/// <summary>
	/// A null list is stored as an empty array. The mail window is redrawn only if it is currently
	/// shown.
	/// </summary>
	public void RenderMails(JArray l)
	{
		mails = l ?? new JArray();
		if (Shown("mail")) RenderMailWin(false);
	}

	/// <summary>
	/// `open` is passed through to `Body`. Callbacks call this with no argument after changing the
	/// tab or the cart.
	/// </summary>
	void RenderMall(bool open = false)
	{
		var mall = StaticData["MALL"] as JArray ?? new JArray();
		long gold = (long)KData.Num(player?["gold"]);
		// The fingerprint joins gold, selected tab and every cart entry, so any change to one of
		// these produces a different string for `Body`.
		string fp = $"{gold}|{mallCat}|{string.Join(",", mallCart.Select(p => p.Key + ":" + p.Value))}";
		// altın simgesi her yerde aynı parlak topuz dokusu
		VisualElement Coin(VisualElement p, float sz)
		{
			// Ignoring picking keeps the coin from stealing hover or click events from the element
			// under it.
			var c = Div(null, p); c.pickingMode = PickingMode.Ignore; c.style.width = c.style.height = sz;
			c.style.flexShrink = 0; c.style.backgroundImage = new StyleBackground(GoldTex()); return c;
		}
		// The window is 640 wide, with its left edge at half the screen minus 320 so it sits
		// horizontally centred. When `Body` reports `done`, nothing below is built.
		var box = Body("mall", 640, UiKit.ScreenWidth / 2f - 320f, 70f, open, fp, out var done);
		if (done) return;
		Color gLight = new Color32(0xff, 0xd8, 0x4a, 0xff);
		Color border = new Color32(0xa0, 0x7a, 0x20, 0xff);
		var bar = WBoxEl(box, Rgba(0, 0, 0, .35f), border, 4); bar.style.flexDirection = FlexDirection.Row; bar.style.alignItems = Align.Center;
		bar.style.justifyContent = Justify.Center;
		Pad(bar, 6f, 6f, 6f, 6f); bar.style.flexShrink = 0;
		// altın topuzu + ortak bakiye
		Coin(bar, 26).style.marginRight = 6;
		WT(bar,
			$"<color=#ffd84a><size={19.116f}><b>{FormatNumber(gold)}</b></size></color> Altın · hesabındaki tüm karakterlerde ortak",
			15.93f, 600, null, "nunito").style.marginRight = 6;
		WBtn(bar, "Altın Yükle", () => KApp.OpenShop(), false, true, true);
		// With an empty MALL list only the gold bar and this notice appear. The return skips tabs,
		// grid and cart.
		if (mall.Count == 0)
		{
			var none = WSay(box, "Altın Çarşısı şu an kapalı. Her şey oyun içinde kazanılır: Gümüş canavarlardan ve ticaretten, eşyalar sandıklardan, zanaattan ve pazardan.");
			none.parent.style.marginTop = 10; return;
		}
		// ----- alt sekmeler -----
		var cats = new List<string> { "Tümü" }; cats.AddRange(mall.Select(e => KData.Str(e["cat"])).Distinct());
		var tabs = Div(null, box); tabs.pickingMode = PickingMode.Ignore; tabs.style.flexDirection = FlexDirection.Row; tabs.style.flexWrap = Wrap.Wrap;
		Mar(tabs, 10f, -4f, 4f, 0f); tabs.style.flexShrink = 0;
		foreach (var cat in cats)
		{
			// `on` marks the tab matching `mallCat`. Only tabs that are not selected get hover and
			// click handlers, so clicking the current tab does nothing.
			string c2 = cat; bool on = cat == mallCat;
			var tb = Div(null, tabs); tb.pickingMode = PickingMode.Position; tb.style.flexGrow = 1; tb.style.minWidth = 80f;
			Pad(tb, 6f, 8f, 6f, 8f); Mar(tb, 0f, 4f, 4f, 0f);
			Border(tb, 1f, on ? (Color)new Color32(0xc8, 0x9a, 0x2a, 255) : GoldDark, 4);
			// Seçili sekme: amber gradyan.
			if (on) BgGrad(tb, new Color32(0x6a, 0x4a, 0x18, 255), new Color32(0x3a, 0x24, 0x08, 255));
			else tb.style.backgroundColor = Rgba(0, 0, 0, .35f);
			var lb = WT(tb, cat, 12.744f, 600, on ? gLight : MUTED, "nunito");
			lb.style.unityTextAlign = TextAnchor.MiddleCenter; lb.style.whiteSpace = WhiteSpace.NoWrap;
			if (!on)
			{
				tb.RegisterCallback<PointerEnterEvent>(_ => { lb.style.color = InkColor; Border(tb, 1f, GOLD, 4); });
				tb.RegisterCallback<PointerLeaveEvent>(_ => { lb.style.color = MUTED; Border(tb, 1f, GoldDark, 4); });
				Click(tb, () => { KAudio.Instance?.Play("click", 0.5f); mallCat = c2; RenderMall(); });
			}
		}
		// ----- eşyalar: kartlı ızgara (%32,2×3, kart arası %1,7) - parıltılı çerçeve = sepette, rozet = adet. -----
		var scroll = ScrollBody(box, UiKit.ScreenHeight * .44f);
		scroll.style.flexDirection = FlexDirection.Row; scroll.style.flexWrap = Wrap.Wrap; scroll.style.paddingRight = 2;
		// Three cards per row: 3 × 32.2% + 2 × 1.7% = 100%. The third card in each row drops its
		// right margin.
		float cw = 32.2f, gap = 1.7f; int shown = 0;
		for (int i = 0; i < mall.Count; i++)
		{
			// `shown` counts only the cards that pass the filter, so the three-per-row spacing
			// stays correct inside a category.
			var e = mall[i]; if (mallCat != "Tümü" && KData.Str(e["cat"]) != mallCat) continue;
			// The `for` variable `i` is shared across iterations. `i2` gives each card's lambda
			// its own MALL index.
			int i2 = i;
			// `n` is the bundle count, defaulting to 1. `inC`/`qty` tell whether and how many of
			// this entry are already in the cart.
			string id = KData.Str(e["id"]); int n = (int)KData.Num(e["n"], 1); bool inC = mallCart.TryGetValue(i, out int qty);
			var card = WBoxEl(scroll, null, inC ? new Color32(0xc8, 0x9a, 0x2a, 255) : new Color32(0x4a, 0x34, 0x18, 255), 5);
			card.style.width = Length.Percent(cw); card.style.marginRight = Length.Percent(shown % 3 == 2 ? 0f : gap);
			card.style.marginBottom = 8; card.style.alignItems = Align.Center; Pad(card, 8f, 8f, 8f, 8f);
			card.style.backgroundImage = new StyleBackground(MallCardTex()); if (inC) card.style.backgroundColor = Rgba(255, 200, 60, .06f);
			
			var icCell = Div(null, card); icCell.pickingMode = PickingMode.Position; icCell.style.width = icCell.style.height = 46;
			icCell.style.marginBottom = 3;
			var imgEl = UiKit.Img($"icons/items/{id}", null, icCell);
			imgEl.style.flexGrow = 1;
			// The badge appears only for bundles larger than one, e.g. "x5".
			if (n > 1) { var badge = WT(icCell, $"x{n}", 11.682f, 700, Color.white, "nunito"); badge.style.position = Position.Absolute; badge.style.right = -6; badge.style.bottom = -2; badge.style.textShadow = OutlineShadow; }
			// The cell handed to `ShowTip` carries the item id and bundle count in its `userData`.
			icCell.userData = new JObject { ["id"] = id, ["n"] = n }; // üzerinde durunca stat ipucu
			icCell.RegisterCallback<PointerEnterEvent>(_ => ShowTip(icCell));
			icCell.RegisterCallback<PointerLeaveEvent>(_ => HideTip());
			// When the item lookup has no name, the raw id is shown.
			var nm = WT(card, EscapeText(KData.Str(KData.Item(id)?["name"], id)), 13.806f, 600, InkColor, "nunito");
			nm.style.unityTextAlign = TextAnchor.UpperCenter; nm.style.marginBottom = 3;
			// Shows only the first bonus line of a single unit, or an empty line if there is none.
			var bon = WT(card, EscapeText(ItemBonus(MakeItem(id, 1)).FirstOrDefault() ?? ""), 11.682f, 600, MUTED, "nunito");
			bon.style.unityTextAlign = TextAnchor.UpperCenter; bon.style.flexGrow = 1; bon.style.marginBottom = 3;
			var pr = Row(card, Justify.Center); pr.style.marginBottom = 4;
			Coin(pr, 14).style.marginRight = 4;
			WT(pr, KData.Num(e["gold"]).ToString(), 14.868f, 700, gLight, "nunito");
			// Each press adds one, capped at 20 per entry.
			WBtn(card, inC ? $"Sepette ({qty}) +" : "Sepete Ekle", () => { mallCart[i2] = Mathf.Min(20, mallCart.GetValueOrDefault(i2) + 1); KAudio.Instance?.Play("select", .5f); RenderMall(); }, false, true, true).style.alignSelf = Align.Stretch;
			shown++;
		}
		// ----- Sepet -----
		var cartBox = WBoxEl(box, Rgba(0, 0, 0, .40f), border, 5);
		Pad(cartBox, 8f, 8f, 8f, 8f); cartBox.style.marginTop = 10; cartBox.style.flexShrink = 0;
		int cartCount = mallCart.Values.Sum();
		var hd = WT(cartBox,
			"Sepet" + (cartCount > 0 ? $" <color=#f3e6cc><size={13.806f}>({cartCount} ürün)</size></color>" : ""),
			14.868f, 700, GOLD, "nunito");
		hd.style.marginBottom = 4;
		// Summed as `long` from price × quantity over every cart entry, independent of the
		// category filter.
		long total = mallCart.Sum(p => (long)KData.Num(mall[p.Key]["gold"]) * p.Value);
		VisualElement Sq(VisualElement p, string t, Action fn)
		{
			var b = Div(null, p); b.pickingMode = PickingMode.Position; b.style.width = b.style.height = 22; b.style.flexShrink = 0;
			b.style.justifyContent = Justify.Center; Border(b, 1f, GoldDark, 3);
			b.style.backgroundColor = Rgba(0, 0, 0, .5f);
			var l = WT(b, t, 13.806f, 700, GOLD, "nunito"); l.style.unityTextAlign = TextAnchor.MiddleCenter;
			b.RegisterCallback<PointerEnterEvent>(_ => { Border(b, 1f, GOLD, 3); l.style.color = GoldHighlight; });
			b.RegisterCallback<PointerLeaveEvent>(_ => { Border(b, 1f, GoldDark, 3); l.style.color = GOLD; });
			Click(b, () => { KAudio.Instance?.Play("click", .4f); fn(); }); return b;
		}
		if (mallCart.Count == 0)
		{
			WNote(cartBox, "Sepetin boş. Ürünlerin altındaki \"Sepete Ekle\" ile ekle, sonra hepsini tek seferde al.").style.marginTop = 2;
		}
		// Lists every cart entry, including items hidden by the current tab.
		foreach (var p in mallCart.ToList())
		{
			var it = mall[p.Key]; int i2 = p.Key; int n = (int)KData.Num(it["n"], 1);
			var r = Row(cartBox, Justify.FlexStart); Pad(r, 3f, 0f, 3f, 0f); r.style.borderBottomWidth = 1; r.style.borderBottomColor = LINE15;
			WT(r, EscapeText(KData.Str(KData.Item(KData.Str(it["id"]))?["name"])) + (n > 1 ? $" x{n}" : ""), 14.868f, 600, null, "nunito").style.flexGrow = 1;
			// Decrementing from 1 removes the entry, so the cart never holds a zero quantity.
			Sq(r, "−", () => { int q = mallCart[i2] - 1; if (q > 0) mallCart[i2] = q; else mallCart.Remove(i2); RenderMall(); });
			int q2 = p.Value;
			Mar(WT(r, q2.ToString(), 14.868f, 700, null, "nunito"), 0f, 6f, 0f, 6f);
			Sq(r, "+", () => { mallCart[i2] = Mathf.Min(20, mallCart[i2] + 1); RenderMall(); }).style.marginRight = 8;
			var pc = WT(r, FormatNumber(KData.Num(it["gold"]) * p.Value), 14.868f, 600, gLight, "nunito"); pc.style.minWidth = 50f; pc.style.unityTextAlign = TextAnchor.MiddleRight; pc.style.marginRight = 8;
			Sq(r, "✕", () => { mallCart.Remove(i2); RenderMall(); }).tooltip = "Sepetten çıkar";
		}
		var last = Row(cartBox, Justify.FlexStart); last.style.marginTop = 8;
		var sum = Row(last, Justify.FlexStart); sum.style.flexGrow = 1;
		// `shortg` turns the total red, adds the warning, and feeds the last argument of the buy
		// button.
		bool shortg = total > gold;
		WT(sum, "Toplam:", 14.868f, 600, null, "nunito").style.marginRight = 4;
		Coin(sum, 14).style.marginRight = 4;
		WT(sum, $"<b>{FormatNumber(total)}</b>" + (shortg ? " · Altının yetmiyor" : ""), 14.868f, 600, shortg ? (Color)new Color32(0xff, 0x8a, 0x6a, 255) : gLight, "nunito");
		// The clear button is drawn only when the cart has entries.
		if (mallCart.Count > 0) WBtn(last, "Boşalt", () => { mallCart.Clear(); RenderMall(); }, true, true, true).style.marginRight = 8;
		WBtn(last, "Satın Al", () =>
		{
			// Example line: quantity 2 of a 5-pack priced 100 reads "• 2 × Name x5 — 200 Altın".
			string itemsList = string.Join("\n", mallCart.Select(p =>
				"• " + (p.Value > 1 ? p.Value + " × " : "") + KData.Str(KData.Item(KData.Str(mall[p.Key]["id"]))?["name"]) + (KData.Num(mall[p.Key]["n"], 1) > 1 ? " x" + KData.Num(mall[p.Key]["n"]) : "") + " — " + FormatNumber(KData.Num(mall[p.Key]["gold"]) * p.Value) + " Altın"));
			// The server receives MALL indices ("i") and quantities ("q"), not item ids. The cart
			// is not cleared here.
			JArray items = new JArray(mallCart.Select(p => new JObject { ["i"] = p.Key, ["q"] = p.Value }));
			Ask("Satın almayı onaylıyor musunuz?\n<size=12>" + itemsList + "</size>\nToplam: <b>" + FormatNumber(total) + " Altın</b>", () => Game.Send("mallcart", "items", items));
		}, false, false, mallCart.Count > 0 && !shortg);
	}
}
