/*
 * Builds several HUD pieces from JSON item and player data: item info cards, the stat allocation
 * window, a yes/no confirm dialog, sign text, a player context menu and a lost-connection dialog.
 * ItemBonus, SellPrice and UsersText are static helpers that read item definitions through KData
 * and StaticData, and ShowTip combines their output into a card placed beside the hovered element.
 * RenderChar rebuilds the stat window only when a key built from player JSON, pending stat points
 * and equipment changes, using charKey as the cache. Ask and PlayerMenu keep their single open
 * element in askDialog and menuEl, so opening a new one removes the old. LostConnection only
 * stores a title and message, and ShowLost builds the dialog from those fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Oyun arayüzünün bir bölümü: eşya bilgi kartı, karakter (stat) penceresi, onay diyaloğu,
/// tabela okuma, oyuncu menüsü ve bağlantı kopması diyaloğu.
/// </summary>
public partial class GameHud : MonoBehaviour
{
	/// <summary>
	/// Returns the bonus lines for an item instance. The first matching category wins: potion,
	/// scroll or description, quest item, accessory, tool, then slot-based equipment. An unknown id
	/// gives an empty list.
	/// </summary>
	static List<string> ItemBonus(JToken it)
	{
		string id = KData.Str(it["id"], "");
		JToken d = KData.Item(id);
		int plus = (int)KData.Num(it["plus"], 0f);
		// The local function reads d only when it is called, so the null check below still runs
		// before any use. It scales a base stat by the upgrade level with a 10% factor.
		int pv(string f) => PlusVal(KData.Num(d[f], 0f), plus, 0.10f);

		var L = new List<string>();
		if (d == null) return L;
		// A pot value of "hp" shows "Can" and any other pot value shows "Mana".
		if (d["pot"] != null && d["pot"].Type != JTokenType.Null) { L.Add((KData.Str(d["pot"], "") == "hp" ? "Can" : "Mana") + " +" + KData.Num(d["heal"], 0f)); return L; }
		// The key only has to exist, even with a null value. A missing desc gives an empty line.
		if (d["scroll"] != null || d["desc"] != null) { L.Add(KData.Str(d["desc"], "")); return L; }
		if (d["qitem"] != null) { L.Add("Görev eşyası: " + KData.Str(StaticData["QUEST_BY_ID"]?[KData.Str(d["qitem"], "")]?["name"], "")); return L; }
		if (KData.Bool(d["acc"]))
		{
			// Crit multiplier for accessories: plus 3 gives 1.3, so a crit of 0.05 shows as
			// "Kritik +%6.5".
			float e0 = 1f + 0.1f * plus;
			if (KData.Num(d["atk"], 0f) > 0) L.Add($"Saldırı +{pv("atk")}");
			if (KData.Num(d["def"], 0f) > 0) L.Add($"Savunma +{pv("def")}");
			if (KData.Num(d["hp"], 0f) > 0) L.Add($"Maks. HP +{pv("hp")}");
			if (KData.Num(d["mp"], 0f) > 0) L.Add($"Maks. MP +{pv("mp")}");
			if (KData.Num(d["crit"], 0f) > 0) L.Add($"Kritik +%{KData.Num(d["crit"], 0f) * e0 * 100f:0.0}");
			return L;
		}
		if (KData.Bool(d["tool"])) { L.Add($"Toplama aleti · {KData.Num(d["ttier"], 0f)}. kademe"); return L; }
		string slot = KData.Str(d["slot"], "");
		// Weapons scale attack with a 12% factor. Shields and armor show defense and HP, any other
		// named slot shows only defense, and an empty slot adds nothing.
		if (slot == "weapon")
			L.Add($"Saldırı +{PlusVal(KData.Num(d["atk"], 0f), plus, 0.12f)}");
		else if (slot == "shield" || slot == "armor")
		{ L.Add($"Savunma +{pv("def")}"); L.Add($"Maks. HP +{pv("hp")}"); }
		else if (slot.Length > 0) L.Add($"Savunma +{pv("def")}");
		return L;
	}

	/// <summary>Satış fiyatı.</summary>
	static int SellPrice(JToken it)
	{
		string k = KData.Str(it["id"], "");
		JToken d = KData.Item(k);
		// Unknown items and quest items sell for 0.
		if (d == null || KData.Bool(d["quest"])) return 0;
		float b = KData.Num(d["price"], 0f); int n = (int)KData.Num(it["n"], 1f), plus = (int)KData.Num(it["plus"], 0f);
		// Stackables sell at 30% floored, at least 1, times the count n (default 1). Price 10 with
		// n 5 gives 3 × 5 = 15, and price 2 gives 1 each.
		if (KData.Bool(d["stack"])) return Mathf.Max(1, Mathf.FloorToInt(b * 0.30f)) * n;
		// Tools sell at 5% rounded, whatever their upgrade level.
		if (KData.Bool(d["tool"])) return Mathf.Max(1, Mathf.RoundToInt(b * 0.05f));
		// Other items sell at 25% times (1 + 0.5 × plus): price 100 at +2 gives 100 × 0.25 × 2 =
		// 50.
		return Mathf.Max(1, Mathf.RoundToInt(b * 0.25f * (1f + plus * 0.5f)));
	}

	/// <summary>Öğe kartındaki "Sınıf: ..." satırı; tüm sınıflar kullanabiliyorsa boş.</summary>
	static string UsersText(string id)
	{
		var U = KData.Strs(KData.Item(id)?["users"]);
		// kc is the number of entries in CLASSES. The list is shown only when some, but not all,
		// of the classes are allowed.
		int kc = ((JObject)StaticData["CLASSES"]).Count;
		return (U.Count > 0 && U.Count < kc) ? string.Join(", ", U.Select(ClassName)) : "";
	}

	public void DebugAsk(string t)
	{
		Ask(t, () => Toast("Kabul", "#9be37a"));
	}

	public void DebugTipEq(string slot)
	{
		if (eqSlots.TryGetValue(slot, out VisualElement el)) ShowTip(el);
	}

	/// <summary>
	/// Rebuilds the shared itip card for the item under el and positions it next to el.
	/// </summary>
	void ShowTip(VisualElement el)
	{
		var tip = new TipBuilder();
		tip.Hud = this;
		JToken it = ItemAt(el);
		// With no item or no card container, any open card is hidden.
		if (it == null || itip == null) { HideTip(); return; }
		string id = KData.Str(it["id"], "");
		JToken d = KData.Item(id);
		if (d == null) return;
		var slot = el.userData as SlotRef;
		// Buying means a cell of a merchant, fisher or petshop NPC, outside the sell tab, with no
		// SlotRef, and not inside the bank grid.
		bool buying = el.ClassListContains("n-cell") && npcType != null && shopTab != "sell"
			&& (npcType == "merchant" || npcType == "fisher" || npcType == "petshop")
			&& slot == null && (el.parent == null || !el.parent.ClassListContains("n-bank"));

		// itip is reused, so its content and skin are reset on every call.
		itip.Clear();
		itip.style.backgroundImage = StyleKeyword.None;
		UiKit.Skin(itip, null);
		WSkin(itip, "itip", 8f, 0f);
		itip.style.width = 220f;
		Pad(itip, 9f, 11f, 9f, 11f);
		int plus = (int)KData.Num(it["plus"], 0f);
		int tier = (int)KData.Num(d["tier"], 0f);
		int level = (int)KData.Num(player["level"], 0f);
		Color muted = MUTED;
		Color good = new Color32(155, 227, 122, 255);
		Color bad = new Color32(255, 138, 122, 255);

		// The name is gold at +7 and above. Below that it uses InkColor when the definition has an
		// icon flag, otherwise light blue.
		Color nameCol = plus >= 7 ? (Color)new Color32(255, 216, 74, 255) : KData.Bool(d["icon"]) ? InkColor : (Color)new Color32(159, 208, 255, 255);
		tip.CreateLabel(EscapeText(ItemName(it)), nameCol, 14.868f, 700, 0f, 2f);
		string slotName = KData.Str(d["slot"], "");
		if (slotName.Length > 0)
			tip.CreateLabel($"{KData.Str(StaticData["SLOT_NAMES"]?[slotName], "")} · Kademe {tier}", muted, 12.744f, 600, 0f, 6f);
		float lvReq = KData.Num(d["lvl"], 0f);
		bool lvOk = level >= lvReq;
		// An unmet level turns red and moves its spacing to above the line.
		tip.CreateLabel($"Gereken seviye: {lvReq}", lvOk ? muted : bad, 12.744f, 600, lvOk ? 0f : 4f, lvOk ? 6f : 0f);

		int maxPlus = KData.GetInt("MAX_PLUS", 8);
		if (slotName.Length > 0 && !KData.Bool(d["tool"]) && !KData.Bool(d["quest"]))
		{
			// The scroll is chosen by the next upgrade: plus 0–3 needs low, 4–5 needs mid, and 6
			// or more needs high. This matches the grade ranges shown for scroll items below.
			string scroll = plus < 4 ? "scroll_low" : plus < 6 ? "scroll_mid" : "scroll_high";
			string col = scroll == "scroll_low" ? "#e8dcc0" : scroll == "scroll_mid" ? "#8ac8ff" : "#ffd84a";
			string scrollName = KData.Str(KData.Item(scroll)?["name"], "").Replace(" Yükseltme Parşömeni", " Parşömen");
			// At MAX_PLUS (default 8) the card shows the maximum-level text instead of a scroll.
			tip.CreateLabel(plus < maxPlus ? $"Yükseltme (+{plus + 1}): <b><color={col}>{scrollName}</color></b>" : "En yüksek yükseltme seviyesinde", muted, 12.744f, 600, 0f, 6f);
		}
		if (KData.Num(d["scroll"], 0f) > 0f)
		{
			int grade = (int)KData.Num(d["scroll"], 0f);
			string gradeText = grade == 1 ? "Düşük Sınıf: +1, +2, +3, +4 yükseltmeleri"
				: grade == 2 ? "Orta Sınıf: +5 ve +6 yükseltmeleri"
				: "Yüksek Sınıf: +7 ve üstü yükseltmeler";
			tip.CreateLabel(gradeText, muted, 12.744f, 600, 0f, 6f);
		}
		foreach (string line in ItemBonus(it))
		{
			// Durability lines are skipped because durability is drawn as a bar further down.
			if (!string.IsNullOrEmpty(line) && !line.StartsWith("Dayanıklılık"))
				tip.CreateLabel(EscapeText(line), good, 12.744f, 600, 0f, 0f);
		}
		string users = UsersText(id);
		// The item is usable when it has no class restriction or when the current class is in
		// users.
		bool usable = users.Length == 0 || KData.Strs(d["users"]).Contains(Game.ClassId);
		if (users.Length > 0)
			tip.CreateLabel("Sınıf: " + users, usable ? muted : bad, 12.744f, 600, usable ? 0f : 4f, usable ? 6f : 0f);

		if (KData.HasDur(id))
		{
			float dur = KData.ToolDur(it);
			// maxDur is at least 1 so the ratio never divides by zero.
			float maxDur = Mathf.Max(1f, KData.ToolMaxDur(id));
			float ratio = dur / maxDur;
			// Colour bands by ratio: above 0.6 green, above 0.3 yellow, above 0.1 orange,
			// otherwise red. For example, 0.5 is yellow.
			string durCol = ratio > 0.6f ? "#5ad84a" : ratio > 0.3f ? "#e8d23a" : ratio > 0.1f ? "#ff9a3a" : "#ff3a2a";
			VisualElement durRow = Row(itip, Justify.SpaceBetween);
			durRow.style.marginTop = 4f;
			WT(durRow, "Dayanıklılık", 11.682f, 600, MUTED, "nunito");
			WT(durRow, FormatNumber(dur) + " / " + FormatNumber(maxDur) + (dur <= 0f ? " · kırık" : ""), 11.682f, 800, KData.Hex(durCol), "nunito");
			VisualElement bar = WBoxEl(itip, new Color(0f, 0f, 0f, 0.6f), Color.black, 3f, 1f);
			bar.style.height = 6f;
			bar.style.marginTop = 2f;
			bar.style.overflow = Overflow.Hidden;
			VisualElement fill = UiKit.Div(null, bar);
			fill.pickingMode = PickingMode.Ignore;
			fill.style.height = Length.Percent(100f);
			// The fill width is kept at 0% or more when durability is negative.
			fill.style.width = Length.Percent(Mathf.Max(0f, ratio * 100f));
			fill.style.backgroundColor = KData.Hex(durCol);
		}
		if (d["auto"] != null && d["auto"].Type != JTokenType.Null)
		{
			float cap = KData.Num(d["cap"], 1f);
			float left = KData.Num(it["left"], cap);
			// The percent is floored but shown as at least 1: 0.5 left of 100 shows %1. left
			// defaults to cap, so a fresh item shows %100.
			tip.CreateLabel($"Kalan: {FormatNumber(left)} / {FormatNumber(cap)} (%{Mathf.Max(1, Mathf.FloorToInt(100f * left / cap))})", good, 12.744f, 600, 0f, 0f);
			bool on = KData.Bool(it["on"]);
			tip.CreateLabel(on ? "Açık: kendiliğinden kullanılıyor" : "Kapalı", on ? good : muted, 12.744f, 600, 0f, on ? 0f : 6f);
		}
		// Only one restriction note is shown, checked in the order qtool, qitem, quest.
		if (KData.Bool(d["qtool"]))
			tip.CreateLabel("Görev aleti: tamir edilemez, satılamaz, ticarete konamaz. Kırılınca zanaatkârda yenisini üret (Alet sekmesi) ya da tüccardan al; ürettiğin alet tamir edilebilir.", good, 12.744f, 600, 4f, 0f);
		else if (d["qitem"] != null)
			tip.CreateLabel("Görev eşyası: satılamaz, basılamaz, ticarete konamaz, yere atılamaz. Görev bitince bilgeye teslim edilir.", good, 12.744f, 600, 4f, 0f);
		else if (KData.Bool(d["quest"]))
			tip.CreateLabel("Görev eşyası: satılamaz, basılamaz (yükseltilemez), ticarete ve pazara konamaz. Yere atılırsa yok olur.", good, 12.744f, 600, 4f, 0f);
		if (!usable)
			tip.CreateLabel("Senin sınıfın kullanamaz", bad, 12.744f, 600, 4f, 0f);
		// Shop cells show the full buy price, while other non-quest items show the SellPrice
		// result.
		if (buying)
			tip.CreateLabel("Fiyat: " + FormatNumber(KData.Num(d["price"], 0f)) + " " + KData.Currency, new Color32(255, 216, 74, 255), 12.744f, 600, 4f, 0f);
		else if (!KData.Bool(d["quest"]))
			tip.CreateLabel("Satış: " + FormatNumber(SellPrice(it)) + " " + KData.Currency, muted, 12.744f, 600, 4f, 6f);

		// The first matching hint wins: no SlotRef gives the buy hint or nothing, then bank
		// deposit, trade, unequip for equipped slots, potion use, then equip.
		string hint = slot == null ? (buying ? "Envantere sürükle ya da tıkla: satın al" : "")
			: npcType == "bank" && slot.Index >= 0 ? "Sağ tık / bankaya sürükle: yatır"
			: trade != null && slot.Index >= 0 ? "Tıkla: ticarete ekle / çıkar"
			: slot.EquipKey != null ? "Sağ tık: çıkar"
			: d["pot"] != null && d["pot"].Type != JTokenType.Null ? "Sağ tık: kullan"
			: slotName.Length > 0 ? "Sağ tık: kuşan" : "";
		if (hint.Length > 0)
			tip.CreateLabel(hint, muted, 11.682f, 600, 6f, 0f);

		UiKit.Show(itip, true);
		itip.BringToFront();
		UiKit.Appear(itip, 0.12f, 0.98f, 0f);
		tip.Bounds = root.WorldToLocal(el.worldBound);
		// The card goes right of el if its 220-wide body fits within the screen minus 4. Otherwise
		// it goes left of el, but never further left than 4.
		itip.style.left = tip.Bounds.xMax + 8f + 220f <= UiKit.ScreenWidth - 4f ? tip.Bounds.xMax + 8f : Mathf.Max(4f, tip.Bounds.xMin - 220f - 8f);
		itip.style.top = tip.Bounds.yMin;
		// ClampTop runs on the card's scheduler rather than immediately.
		itip.schedule.Execute(tip.ClampTop);
	}

	void HideTip()
	{
		if (itip != null) UiKit.Show(itip, false);
	}

	static int StatPointsTotal(int level)
	{
		// Points granted so far: level 5 with STAT_PER_LEVEL 3 (the default) gives 12, and level 1
		// gives 0.
		return (level - 1) * (int)KData.Num(StaticData["STAT_PER_LEVEL"], 3f);
	}

	/// <summary>
	/// With open, creates the window and clears charKey to force a rebuild. Otherwise it only
	/// refreshes an already open window.
	/// </summary>
	void RenderChar(bool open = false)
	{
		var state = new StatPanelState();
		state.Hud = this;
		VisualElement body;
		List<string> keys = KData.Strs(StaticData["STAT_KEYS"]);
		string mainStat = KData.Str(StaticData["MAIN_STAT"]?[Game.ClassId], "");
		state.free = (int)KData.Num(player["free"], 0f);
		int pending = statPend.Values.Sum();
		// Free points minus the ones queued in statPend but not yet saved.
		int left = state.free - pending;
		// The cache key changes whenever player JSON, pending points or equipment change. An
		// unchanged key makes the method return before clearing the body.
		string key = player.ToString(Formatting.None) + string.Join(",", statPend.Select(p => p.Key + p.Value.ToString())) + inv?["eq"]?.ToString();

		// Formats a millisecond duration. A non-positive value or NaN shows "Yok". Under a day it
		// shows hours rounded up, so 5,400,000 shows 2 sa. From a day up it shows days and hours,
		// so 90,000,000 shows 1 gün 1 sa.
		string Prem(float ms)
		{
			if (!(ms > 0f)) return "<color=#9a8a70>Yok</color>";
			if (!(ms >= 8.64e+07f)) return $"<color=#ffd84a>{Mathf.CeilToInt(ms / 3.6e+06f)} sa</color>";
			return $"<color=#ffd84a>{Mathf.FloorToInt(ms / 8.64e+07f)} gün {Mathf.FloorToInt(ms % 8.64e+07f / 3.6e+06f)} sa</color>";
		}

		if (open)
		{
			body = Win("char", 400f, 600f, 20f, null);
			charKey = null;
		}
		else if (!wins.TryGetValue("char", out body)) return;
		if (charKey == key) return;
		charKey = key;
		body.Clear();
		// The body is swapped for a scrolling child sized to the screen height minus 146.
		body = ScrollBody(body, UiKit.ScreenHeight - 40f - 56f - 50f);
		int level = (int)KData.Num(player["level"], 0f);

		VisualElement head = Row(body, Justify.SpaceBetween);
		head.style.marginBottom = 4f;
		WT(head, "Stat Puanları", 14.868f, 500, GoldHighlight, "baloo").style.textShadow = OutlineShadow;
		// The free count is green with a glow while unspent points remain.
		WT(head, $"{left} / {StatPointsTotal(level)} boş", 14.868f, 700, left > 0 ? GREEN : GoldHighlight, "baloo").style.textShadow =
			left > 0 ? new TextShadow { blurRadius = 8f, color = new Color(0.4862745f, 0.9411765f, 0.47843137f, 0.6f) } : OutlineShadow;

		foreach (string k in keys)
		{
			var btns = new StatButtonFactory();
			btns.Submit = state;
			btns.StatKey = k;
			btns.Row9 = Row(body, Justify.FlexStart);
			btns.Row9.pickingMode = PickingMode.Position;
			btns.Row9.tooltip = KData.Str(StaticData["STAT_INFO"]?[k]?["desc"], "");
			Pad(btns.Row9, 5f, 6f, 5f, 6f);
			// Only the last stat row gets a bottom margin.
			Mar(btns.Row9, 3f, 0f, k == keys[keys.Count - 1] ? 3f : 0f, 0f);
			WT(btns.Row9, KData.Str(StaticData["STAT_INFO"]?[k]?["name"], "") + (k == mainStat ? " ★" : ""), 14.868f, 600, k == mainStat ? (Color)new Color32(255, 216, 74, 255) : InkColor, "nunito").style.flexGrow = 1f;
			// added stays 0 for stats with nothing pending.
			statPend.TryGetValue(k, out int added);
			VisualElement val = WT(btns.Row9, KData.Num(player["alloc"]?[k], 0f).ToString("0") + (added > 0 ? $" <color=#7cf07a><size=85%>+{added}</size></color>" : ""), 14.868f, 900, GoldHighlight, "nunito");
			val.style.width = 34f;
			val.style.unityTextAlign = TextAnchor.MiddleRight;
			val.style.marginRight = 12f;
			val.style.whiteSpace = WhiteSpace.NoWrap;
			val.style.overflow = Overflow.Visible;
			// The minus button is enabled only while that stat has pending points, and the plus
			// buttons only while free points remain.
			btns.AddStatButton("−", -1, true, added > 0);
			btns.AddStatButton("+1", 1, false, left > 0);
			btns.AddStatButton("+5", 5, true, left >= 1);
		}
		// Save and cancel appear only when points are pending. Both call into the shared state
		// object.
		if (pending > 0)
		{
			VisualElement actions = Row(body, Justify.FlexStart);
			Mar(actions, 8f, 0f, 2f, 0f);
			VisualElement save = WBtn(actions, $"Kaydet ({pending})", state.SubmitStats, false, false, true);
			save.style.flexGrow = 1f;
			save.style.flexBasis = 0f;
			save.style.marginRight = 8f;
			VisualElement cancel = WBtn(actions, "Vazgeç", state.CancelStats, true, false, true);
			cancel.style.flexGrow = 1f;
			cancel.style.flexBasis = 0f;
		}
		Mar(WInfo(body, $"★ ana stat: saldırını artırır. Her seviyede 3 puan. Puanlar Kaydet'e basınca kalıcı olur. Kritik şansı: %{KData.Num(player["crit"], 0f) * 100f:0.0}"), 4f, 0f, 10f, 0f);
		WStatRow(body, "Irk / Sınıf", KData.Str(StaticData["KINGDOMS"]?[Game.race]?["name"], "") + " · " + ClassName(Game.ClassId));
		WStatRow(body, "Seviye", level.ToString());
		WStatRow(body, "HP", FormatNumber(KData.Num(player["hp"], 0f)) + " / " + FormatNumber(KData.Num(player["maxHp"], 0f)));
		WStatRow(body, "MP", FormatNumber(KData.Num(player["mp"], 0f)) + " / " + FormatNumber(KData.Num(player["maxMp"], 0f)));
		WStatRow(body, "Saldırı", FormatNumber(KData.Num(player["atk"], 0f)));
		WStatRow(body, "Savunma", FormatNumber(KData.Num(player["def"], 0f)));
		// One row per equip slot, showing a red "Yok" when the slot is empty or null.
		foreach (string s in KData.Strs(StaticData["EQUIP_SLOTS"]))
		{
			JToken eq = inv?["eq"]?[s];
			WStatRow(body, KData.Str(StaticData["SLOT_NAMES"]?[s], ""), eq != null && eq.Type != JTokenType.Null ? EscapeText(ItemName(eq)) : "<color=#ff8a7a>Yok</color>");
		}
		WStatRow(body, KData.Currency, FormatNumber(KData.Num(player["akce"], 0f)));
		WStatRow(body, "Altın", FormatNumber(KData.Num(player["gold"], 0f)));
		WStatRow(body, "Premium", Prem(KData.Num(player["premium"], 0f)));
		WStatRow(body, "Oto Tamir", Prem(KData.Num(player["autorep"], 0f)));
		WStatRow(body, "Savaş Puanı", FormatNumber(KData.Num(player["pvp"], 0f)));
		WStatRow(body, "Yenilen / Ölüm", $"{KData.Num(player["kills"], 0f)} / {KData.Num(player["deaths"], 0f)}");
	}

	public void Ask(string text, Action yes)
	{
		// Does nothing without a modal layer. Any earlier dialog is removed, so only one stays
		// open.
		if (modalLayer == null) return;
		askDialog?.RemoveFromHierarchy();
		VisualElement modal = UiKit.Div("h-modal", modalLayer);
		modal.pickingMode = PickingMode.Ignore;
		VisualElement body = WebPanel(modal, "h-ask", null, null);
		VisualElement box = body.parent;
		box.style.position = Position.Absolute;
		box.style.width = 340f;
		box.style.left = Length.Percent(50f);
		// A negative half-width margin centres the 340-wide box on the 50% left edge.
		box.style.marginLeft = -170f;
		box.style.top = Length.Percent(22f);
		WT(body, text, 14.868f, 600, null, "nunito").style.unityTextAlign = TextAnchor.UpperCenter;
		VisualElement btns = Row(body, Justify.Center);
		btns.style.marginTop = 10f;
		WBtn(btns, "Kabul", () =>
		{
			modal.RemoveFromHierarchy();
			// askDialog is cleared only if it still points to this modal, so a newer dialog stays
			// tracked. yes runs after the modal is gone.
			if (askDialog == modal) askDialog = null;
			yes?.Invoke();
		}, false, false, true).style.marginRight = 8f;
		WBtn(btns, "Reddet", () =>
		{
			modal.RemoveFromHierarchy();
			if (askDialog == modal) askDialog = null;
		}, true, false, true);
		askDialog = modal;
		UiKit.Appear(box, 0.2f, 0.92f, 0f);
		KAudio.Instance?.Play("page", 0.4f, 1f, 40f);
	}

	public void ShowSign(Entity e)
	{
		VisualElement win = Win("sign", 380f, UiKit.ScreenWidth / 2f - 190f, UiKit.ScreenHeight * 0.25f, null);
		// A null entity or missing lines leaves only the close button.
		string[] lines = e?.signLines ?? new string[0];
		foreach (string line in lines)
			UiKit.Txt(EscapeText(line), "h-dlg-t", win, "nunito", 700).style.marginBottom = 2f;
		VisualElement row = UiKit.Div("h-row2", win);
		UiKit.Btn("Kapat", "btn_gh", () => Close("sign"), row, null);
	}

	void CloseMenu()
	{
		menuEl?.RemoveFromHierarchy();
		menuEl = null;
	}

	public void PlayerMenu(Entity p, Vector2 at)
	{
		var menu = new PlayerMenuBuilder();
		menu.Hud = this;
		menu.Player = p;
		// Returns when there is no root or when Player converts to false.
		if (root == null || !menu.Player) return;
		CloseMenu();
		menu.Menu = MakePanel("h-menu", modalLayer, "panel_plain");
		UiKit.Txt($"{menu.Player.nameRich ?? EscapeText(menu.Player.name)} <size=11><color=#9c917c>Lv{menu.Player.lvl}</color></size>", "h-menu-i", menu.Menu, "nunito", 800).pickingMode = PickingMode.Ignore;
		menu.PlayerId = menu.Player.id;
		menu.PlayerName = menu.Player.name;
		menu.AddItem("Fısılda", menu.Whisper);
		menu.AddItem("Ticaret", menu.RequestTrade);
		// Party invites are offered only to the same race, or anywhere in zone "orta".
		if (menu.Player.race == Game.race || Game.zone == "orta")
			menu.AddItem("Partiye Davet", menu.InviteToParty);
		menu.AddItem("Arkadaş Ekle", menu.RequestFriend);
		menu.AddItem("Oyuncu Bilgisi", menu.ShowInfo);
		// Duels are offered only outside PVP zones.
		if (!KData.IsPvp(Game.zone ?? ""))
			menu.AddItem("Düelloya Davet", menu.Duel);
		// The y value is flipped because screen input counts from the bottom while panel
		// coordinates count from the top.
		Vector2 pos = RuntimePanelUtils.ScreenToPanel(root.panel, new Vector2(at.x, Screen.height - at.y));
		// Clamped so a 190×240 area stays inside the screen.
		menu.Menu.style.left = Mathf.Min(UiKit.ScreenWidth - 190f, pos.x);
		menu.Menu.style.top = Mathf.Min(UiKit.ScreenHeight - 240f, pos.y);
		menuEl = menu.Menu;
		// The outside-click handler is registered only after 50 ms.
		menu.Menu.schedule.Execute(menu.RegisterOutsideClick).StartingIn(50);
	}

	/// <summary>
	/// Walks up from the pressed element. A press inside menuEl keeps the menu open, and any other
	/// press closes it and unregisters this handler.
	/// </summary>
	void OutsideMenu(PointerDownEvent ev)
	{
		if (menuEl == null)
		{
			// If the menu is already gone, the handler just removes itself.
			UiKit.Root.UnregisterCallback<PointerDownEvent>(OutsideMenu, TrickleDown.TrickleDown);
			return;
		}
		for (var el = ev.target as VisualElement; el != null; el = el.parent)
		{
			if (el == menuEl) return;
		}
		CloseMenu();
		UiKit.Root.UnregisterCallback<PointerDownEvent>(OutsideMenu, TrickleDown.TrickleDown);
	}

	public void LostConnection(string title, string msg)
	{
		// Only stores the text here. ShowLost builds the dialog from these fields.
		lostTitle = title;
		lostMsg = msg;
	}

	void ShowLost()
	{
		// Builds a dimmed modal from the stored title and message. Its button clears the stored
		// state and exits to character select.
		lostEl = UiKit.Div("h-modal dim", modalLayer);
		VisualElement body = UiKit.Panel(lostEl, "h-dlg", lostTitle, null, "panel");
		body.parent.style.position = Position.Relative;
		UiKit.Txt(EscapeText(lostMsg), "h-dlg-t", body, "nunito", 700);
		VisualElement btns = UiKit.Div("h-btns", body);
		UiKit.Btn("Karakter Seçimine Dön", "btn", () =>
		{
			lostTitle = null;
			lostEl = null;
			Game.Exit("char", null, null);
		}, btns, null);
	}
}
