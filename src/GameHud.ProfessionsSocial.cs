/*
 * Builds the HUD panels for professions, friends and the guild, and keeps a locally saved display
 * order for party members. Each Render method joins the data it shows into a signature string and
 * passes it to Body; when Body reports `same`, the method returns without rebuilding. Values come
 * from the player, inv, friends, guild and partyState JSON and the StaticData tables, read through
 * KData with fallback defaults. Buttons pass actions to Game or to small helper objects that
 * confirm first. The party order is stored in PlayerPrefs under a key per player name, and
 * MovePartyMember rewrites it and then redraws through SetParty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public partial class GameHud : MonoBehaviour {
    // ----- Meslekler -----
    void RenderCraftInfo(bool open = false) {
        // Maps a profession level to a title, checking the highest threshold first: 25 or more
        // gives Büyük Usta, 15–24.x gives Usta, 5–14.x gives Kalfa and anything lower gives Çırak.
        // For example, y = 14.9 gives Kalfa.
        string Rank(float y) => y >= 25f ? "Büyük Usta" : y >= 15f ? "Usta" : y >= 5f ? "Kalfa" : "Çırak";
        // İmza: tarafların (meslek/zanaat/seviye/envanter/silah) toplamı.
        string sig = player?["prof"] + "|" + player?["craft"] + "|" + player?["level"] + "|" + inv?["inv"]?.ToString(Formatting.None) + "|" + inv?["eq"]?["weapon"];
        // The signature holds everything the panel shows: profession data, craft data, level, the
        // full inventory and the equipped weapon. Any change to these forces a rebuild.
        var panel = Body("craft", 470, 140, 90, open, sig, out bool same);
        if (same) return;
        var sc = ScrollBody(panel, UiKit.ScreenHeight - 150);
        sc.style.paddingRight = 4;
        // The cap shown next to each profession is min(profMax, lvl). At character level 12 with
        // CRAFT_MAX 30, the row reads "y / 12".
        int lvl = (int)KData.Num(player?["level"], 1);
        int profMax = KData.GetInt("CRAFT_MAX", 30);
        // Looks up the item definition of the equipped weapon. With nothing equipped, the lookup
        // id is the empty string.
        var tool = KData.Item(KData.Str(inv?["eq"]?["weapon"]?["id"], ""));
        var where = new Dictionary<string,string> {
            ["wood"] = "Balta tak, ağaca tıkla. Dut (1) → Meşe (10) → Ladin (20) → Kadim Çınar (30)",
            ["mine"] = "Kazma tak, damara tıkla. Bakır (1) → Demir (10) → Gümüş (20) → Ejder Taşı (30)",
            ["herb"] = "Çapa tak, bitkiye tıkla. Kuşburnu, Lavanta (1) → Kantaron, Adaçayı (10) → Ejder Otu, Ay Çiçeği (20)",
            ["fish"] = "Olta tak, köprüdeki Balık Tutma Yerine tıkla (yem gerekir). Sazan → Alabalık (5) → Turna (10) → Yayın (20) · [Balıkçı] Yılmaz",
            ["craft"]= "Zanaatkâr: külçe arıtma, alet, silah, zırh ve kask üretimi",
            ["alch"] = "Simyacı: bitkilerden can ve mana iksirleri",
            ["cook"] = "Aşçı: et, yumurta ve balıktan yemek (köylerde, Kavşak’ta, kalelerde, Bereket Vadisi'nde)"

        };
        WInfo(sc, string.Format("Meslek seviyeleri karakter seviyeni ({0}) geçemez.", lvl)).style.marginBottom = 6;
        // Craft progress is read from player.craft, while every other profession key is read from
        // player.prof[key].
        foreach (string key in KData.Strs(StaticData["PROF_KEYS"])) {
            var data = key == "craft" ? player?["craft"] : player?["prof"]?[key];
            float y = KData.Num(data?["lvl"], 1);
            var tdef = StaticData["PROFS"]?[key];
            // The tool only counts if the profession defines a non-empty tool and the equipped
            // item's tool matches it. Two empty tool names therefore never count as a match.
            bool hasTool = KData.Str(tdef?["tool"], "").Length > 0 && KData.Str(tool?["tool"], "") == KData.Str(tdef?["tool"], "");
            var row = WBoxEl(sc, Rgba(0,0,0,.3f), hasTool ? GREEN : Rgba(217,181,106,.18f), 8, 1);
            row.style.flexDirection = FlexDirection.Row; row.style.alignItems = Align.Center;
            Pad(row, 7, 9, 7, 9); Mar(row, 4, 0, 4, 0);
            if (hasTool) row.style.backgroundColor = Rgba(124,240,122,.06f);
            var ic = UiKit.Img("icons/profs/" + key, null, row);
            ic.style.width = ic.style.height = 40; ic.style.flexShrink = 0; ic.style.marginRight = 10;
            var mid = UiKit.Div(null, row);
            mid.pickingMode = PickingMode.Ignore; mid.style.flexGrow = 1; mid.style.flexShrink = 1;
            WT(mid, "<b>" + KData.Str(tdef?["name"], key) + "</b> " + Rank(y) + " · " + y + " / " + Mathf.Min(profMax, lvl)
                + (hasTool ? $" <color=#7cf07a><size={11.682f}>alet elinde</size></color>" : ""), 13.806001f, 600, null, "nunito");
            // Seviye bandı (altın rengi, sayaçlı)
            var bar = WBoxEl(mid, new Color32(8,9,11,255), new Color32(58,51,40,255), 2, 1);
            bar.style.height = 12; bar.style.marginTop = 4; bar.style.marginBottom = 2;
            bar.style.overflow = Overflow.Hidden;
            var fill = UiKit.Div(null, bar);
            fill.pickingMode = PickingMode.Ignore;
            fill.style.position = Position.Absolute; fill.style.left = 0; fill.style.top = 0; fill.style.bottom = 0;
            // At or above profMax the bar is full. Otherwise it shows exp/need clamped to 0..1,
            // with need floored at 1 so a zero value can't divide by zero. For example, exp 150
            // and need 400 give a 37.5% fill.
            fill.style.width = Length.Percent(100f * (y >= profMax ? 1f : Mathf.Clamp01(KData.Num(data?["exp"], 0) / Mathf.Max(1, KData.Num(data?["need"], 1)))));
            fill.style.backgroundImage = new StyleBackground(HGrad(new Color32(138,90,28,255), GoldHighlight));
            // The counter label is absolutely positioned across the whole bar, so it sits centred
            // on top of the fill instead of below it.
            var cnt = (Label)WT(bar, y >= profMax ? "En üst seviye" : FormatNumber(KData.Num(data?["exp"],0)) + " / " + FormatNumber(KData.Num(data?["need"],1)), 9.558001f, 500, InkColor, "baloo");
            cnt.style.position = Position.Absolute; cnt.style.left = 0; cnt.style.right = 0; cnt.style.top = -2; cnt.style.bottom = 0;
            cnt.style.unityTextAlign = TextAnchor.MiddleCenter; cnt.style.textShadow = OutlineShadow;
            // Keys without an entry in `where` get an empty line.
            WT(mid, where.GetValueOrDefault(key, ""), 13.806001f, 600, null, "nunito");
        }
        // Malzemeler
        WSubH(sc, "Malzemelerin");
        var grid = UiKit.Div(null, sc);
        grid.pickingMode = PickingMode.Ignore; grid.style.flexDirection = FlexDirection.Row; grid.style.flexWrap = Wrap.Wrap;
        int shown = 0;
        // Walks every item in ITEMS. Only items flagged as materials that the player holds at
        // least one of get a cell.
        foreach (var kv in (JObject)StaticData["ITEMS"]) {
            if (!KData.Bool(kv.Value["mat"])) continue;
            int n = Count(kv.Key); if (n == 0) continue;
            var cell = WBoxEl(grid, Rgba(0,0,0,.3f), Rgba(217,181,106,.18f), 4, 1);
            cell.pickingMode = PickingMode.Position;
            // Four cells fit per row: 4 × 23.6% + 3 × 1.86% ≈ 100%. The fourth cell of each row
            // (shown % 4 == 3) drops its right margin. Because `shown` counts only visible cells,
            // the pattern follows what is actually displayed.
            cell.style.width = Length.Percent(23.6f);
            cell.style.marginRight = Length.Percent(shown % 4 == 3 ? 0 : 1.86f); cell.style.marginBottom = 5;
            cell.style.alignItems = Align.Center;
            Pad(cell, 6, 2, 6, 2);
            var icon = UiKit.Img("icons/items/" + kv.Key, null, cell);
            icon.style.width = icon.style.height = 30;
            var c = (Label)WT(cell, n.ToString(), 12.744f, 700, GoldHighlight, "nunito");
            c.style.position = Position.Absolute; c.style.right = 5; c.style.top = 3;
            var nm = (Label)WT(cell, KData.Str(kv.Value["name"],""), 10.620001f, 600, MUTED, "nunito");
            nm.style.unityTextAlign = TextAnchor.UpperCenter; nm.style.marginTop = 2;
            // The item id and count are attached to the cell, which ShowTip receives on pointer
            // enter.
            var data = new JObject{ ["id"] = kv.Key, ["n"] = n };
            cell.userData = data;
            cell.RegisterCallback<PointerEnterEvent>(_ => ShowTip(cell));
            cell.RegisterCallback<PointerLeaveEvent>(_ => HideTip());
            shown++;
        }
        // This message only appears when no material cell was added at all.
        if (shown == 0) WNote(sc, "Henüz malzemen yok.");
    }

    // ======================== ARKADAŞLAR =============================
    // ----- Arkadaşlar (çevrimiçi sırada üstte) -----
    void RenderFriends(bool open = false) {
        // The signature is the friends list JSON, or an empty string when the list is null. The
        // panel's x position works out to ScreenWidth − 700.
        var panel = Body("friends", 400f, UiKit.ScreenWidth - 300f - 400, 90, open, friends?.ToString(Formatting.None) ?? "", out bool same);
        if (same) return;
        var add = UiKit.Div("n-akce", panel); add.style.marginTop = 0;
        var f = UiKit.Field(add, "Nick yaz", false, 14, "n-af");
        // The button sends the trimmed text without a length check and clears the field whether or
        // not it sent anything.
        UiKit.Btn("Ekle", "btn", () => { if (!IsChatField(f)) Game?.FriendInvite(f.value.Trim()); f.value = ""; }, add, "sm");
        // The Enter handler is registered for the trickle-down phase. It sends only when the
        // trimmed text has at least 2 characters, and clears the field only after sending.
        f.RegisterCallback<KeyDownEvent>(e => { if (!IsChatField(f) && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) && f.value.Trim().Length >= 2) { Game?.FriendInvite(f.value.Trim()); f.value = ""; } }, TrickleDown.TrickleDown);
        // OrderByDescending on a bool puts online friends (true) before offline ones, and names
        // sort alphabetically within each group.
        var order = (friends ?? new JArray()).OrderByDescending(x => KData.Bool(x["online"])).ThenBy(x => KData.Str(x["name"], "")).ToList();
        UiKit.Txt(string.Format("{0} / {1} çevrimiçi · Oyuncuya sağ tıklayarak da ekleyebilirsin", order.Count(x => KData.Bool(x["online"])), order.Count), "n-info", panel, "nunito", 700);
        var sc = ScrollBody(panel, UiKit.ScreenHeight - 340);
        foreach (var f2 in order) {
            bool on = KData.Bool(f2["online"]); string nm = KData.Str(f2["name"], ""); var cid = f2["cid"];
            var row = UiKit.Div("n-row" + (on ? "" : " off"), sc);
            IgnorePicking(UiKit.Div("s-dot", row)).style.backgroundColor = KData.Hex(on ? "#7cf07a" : "#5a5448");
            ClassIcon(row, KData.Str(f2["cls"], ""), "s-ci");
            var t = UiKit.Div("n-row-t", row);
            UiKit.Txt(EscapeText(nm) + " <color=#9c917c>Lv" + KData.Num(f2["level"],0) + " " + ClassName(KData.Str(f2["cls"], "")) + "</color>", "n-row-n", t, "nunito", 800);
            UiKit.Txt(on ? KData.ZoneName(KData.Str(f2["zone"], "")) : "Çevrimdışı", "n-row-s", t, "nunito", 700);
            UiKit.Btn("Fısılda", "btn_gh", () => OpenWhisper(nm, true), row, "sm n-row-b");
            // Each row builds its own FriendEntry carrying the name, the character id and this
            // HUD. Removal goes through its ConfirmRemove.
            UiKit.Btn("Sil", "btn_red", new FriendEntry { Name = nm, CharacterId = cid, Panel = new FriendRequest { Hud = this } }.ConfirmRemove, row, "sm n-row-b");
        }
        if (order.Count == 0) UiKit.Txt("Arkadaş listen boş.", "note", sc, null, 0);
    }

    // ==================== KLAN (Guild) ====================
    public void SetGuild(JObject g) { guild = g; if (Shown("guild")) RenderGuild(); }
    /// <summary>
    /// Level, akçe and PvP points are in the signature alongside the guild JSON because they decide
    /// whether the create and donate controls are enabled.
    /// </summary>
    void RenderGuild(bool open = false) {
        string gsig = guild?.ToString(Formatting.None) + "|" + player?["level"] + "|" + player?["akce"] + "|" + player?["pvp"];
        var panel = Body("guild", 520, UiKit.ScreenWidth/2 - 260, 80, open, gsig, out bool same);
        if (same) return;
        var sc = ScrollBody(panel, 0);
        var g = guild;
        int minLv = KData.GetInt("GUILD_MIN_LEVEL", 10); long cost = (long)KData.Num(StaticData["GUILD_COST"], 0);
        // Without a guild, the panel shows the requirements and a create form, then stops. Kur is
        // enabled only when the player's level is at least minLv and Akce is at least cost.
        if (g == null) {
            Say(sc, "Bir klanın yok. Kendi klanını kur ya da bir klan liderinden davet bekle.");
            Stat(sc, "Gereken seviye", minLv.ToString());
            Stat(sc, "Kuruluş ücreti", FormatNumber(cost) + " " + Cur);
            Stat(sc, "Üye sınırı", string.Format("{0} kişi (yalnızca kendi ırkın)", KData.Num(StaticData["GUILD_MAX"], 0)));
            var add = UiKit.Div("n-akce", sc);
            var f = UiKit.Field(add, "Klan adı", false, 16, "n-af");
            UiKit.Btn("Kur", "btn", () => Game?.GuildCreate(f.value.Trim()), add, "sm").SetEnabled(KData.Num(player?["level"], 0) >= minLv && Akce >= cost);
            return;
        }
        // === ÜYE ===
        int rank = (int)KData.Num(g["rank"], 0); bool isLeader = rank == 2, canInvite = rank >= 1;
        var members = g["members"] as JArray ?? new JArray(); var ranks = KData.Strs(StaticData["GUILD_RANKS"]);
        var levels = StaticData["GUILD_LEVELS"] as JArray ?? new JArray();
        int glv = (int)KData.Num(g["level"], 1);
        // levels[glv] is the threshold for the next level. It only exists while glv <
        // levels.Count, which is why glMax skips every read of levels[glv].
        bool glMax = glv >= ((JContainer)levels).Count;
        float gpt = KData.Num(g["points"], 0);
        var r0 = UiKit.Div("n-row", sc);
        var nm0 = UiKit.Title("«" + KData.Str(g["name"],"") + "»", "n-qname", r0); nm0.style.flexGrow = 1;
        UiKit.Txt(KData.Str(StaticData["KINGDOMS"]?[(int)KData.Num(g["race"],0)]?["name"],"") + " · " + ranks.ElementAtOrDefault(rank), "n-row-s", r0, "nunito", 700);

        // Ana seviye çubuğu
        var pr = UiKit.Div("c-prof", sc); pr.style.flexDirection = FlexDirection.Column; pr.style.alignItems = Align.Stretch;
        var st = UiKit.Div("n-stat", pr);
        UiKit.Txt(string.Format("<b>Klan Seviyesi {0}</b>", glv), "n-stat-k", st, "nunito", 800);
        UiKit.Txt(glMax ? "En yüksek seviye" : FormatNumber(gpt) + " / " + FormatNumber(KData.Num(levels[glv],0)) + " Savaş Puanı", "n-stat-v", st, "nunito", 700);
        UiKit.Bar(pr, "bar_gold", "c-bar", out var gb, out var gn); gn.text = "";
        // Progress is measured within the current level's band. With levels [0,100,300,600], glv 2
        // and 180 points, the result is (180−100)/(300−100) = 0.4.
        UiKit.SetBar(gb, glMax ? 1f : (gpt - KData.Num(levels[glv-1],0)) / Mathf.Max(1, KData.Num(levels[glv],0) - KData.Num(levels[glv-1],0)));
        // Savaş Puanı bağışı (klana)
        if (!glMax) {
            var ad = UiKit.Div("n-akce", pr);
            var df = UiKit.Field(ad, "Savaş Puanın: " + FormatNumber(KData.Num(player?["pvp"],0)), false, 9, "n-af");
            // Unparseable input becomes 0 and negative input is clamped to 0. GuildDonate is
            // called either way, and the field is cleared afterwards.
            UiKit.Btn("Bağışla", "btn", () => { int.TryParse(df.value, out int dn); Game?.GuildDonate(Mathf.Max(0, dn)); df.value = ""; }, ad, "sm").SetEnabled(KData.Num(player?["pvp"],0) >= 1);
            UiKit.Txt("Üyeler Savaş Puanı bağışlayarak klanı yükseltir. Bağış haftalık sıralama puanını düşürmez.", "n-row-s", pr, "nunito", 700);
        }

        // Duyuru
        var rn = UiKit.Div("n-row", sc);
        // Non-empty notices are escaped before display. An empty notice shows a muted placeholder.
        UiKit.Txt(KData.Str(g["notice"],"").Length > 0 ? EscapeText(KData.Str(g["notice"],"")) : "<color=#9c917c>Duyuru yok.</color>", "n-say", rn, "nunito", 700).style.flexGrow = 1;
        var cp = new ClanPanel { Hud = this, Data = g };
        if (canInvite) UiKit.Btn("Düzenle", "btn_gh", cp.EditNotice, rn, "sm n-row-b");
        UiKit.Txt(string.Format("{0} / {1} üye çevrimiçi · Klan sohbeti için mesajın başına % koy", members.Count(m=>KData.Bool(m["online"])), members.Count), "n-info", sc, "nunito", 700);
        foreach (var m in members) {
            bool on = KData.Bool(m["online"]); int r = (int)KData.Num(m["rank"], 0);
            // A member is "self" when their cid deep-equals the guild's "me" token. Self rows get
            // no whisper, rank or kick buttons.
            string mname = KData.Str(m["name"], ""); var mcid = m["cid"]; bool self = JToken.DeepEquals(mcid, g["me"]);
            var cm = new ClanMember { Name = mname, CharacterId = mcid, Panel = cp };
            var row = UiKit.Div("n-row" + (on ? "" : " off"), sc);
            IgnorePicking(UiKit.Div("s-dot", row)).style.backgroundColor = KData.Hex(on ? "#7cf07a" : "#5a5448");
            ClassIcon(row, KData.Str(m["cls"], ""), "s-ci");
            var t = UiKit.Div("n-row-t", row);
            // Leaders get a crown prefix and rank-1 members a star. The rank name comes from
            // GUILD_RANKS by index, and an out-of-range index yields null.
            UiKit.Txt((r==2?"<color=#ffd84a>♛</color> ":r==1?"<color=#9fd0ff>★</color> ":"") + EscapeText(mname) + " <color=#9c917c>Lv" + KData.Num(m["level"],0) + " " + ClassName(KData.Str(m["cls"], "")) + " · " + ranks.ElementAtOrDefault(r) + "</color>", "n-row-n", t, "nunito", 800);
            string gsub = on ? KData.ZoneName(KData.Str(m["zone"], "")) : "Çevrimdışı";
            if (KData.Num(m["donated"],0) > 0) gsub += " · Bağış: " + FormatNumber(KData.Num(m["donated"],0));
            UiKit.Txt(gsub, "n-row-s", t, "nunito", 700);
            if (!self) UiKit.Btn("Fısılda", "btn_gh", () => OpenWhisper(mname, true), row, "sm n-row-b");
            // The leader can toggle another member between rank 0 and 1. Any member not at rank 0
            // is offered "Üye yap", which sends rank 0.
            if (isLeader && !self) {
                if (r == 0) UiKit.Btn("Subay", "btn_gh", () => Game?.NetSend(KData.O("type", "guild_rank", "char_id", mcid, "rank", 1)), row, "sm n-row-b");
                else        UiKit.Btn("Üye yap", "btn_gh", () => Game?.NetSend(KData.O("type", "guild_rank", "char_id", mcid, "rank", 0)), row, "sm n-row-b");
                UiKit.Btn("Lider", "btn_gh", cm.ConfirmTransferLead, row, "sm n-row-b");
            }
            // Kicking is offered only for members of strictly lower rank, so officers can kick
            // plain members but not each other.
            if (rank > r && !self) UiKit.Btn("At", "btn_red", cm.ConfirmKick, row, "sm n-row-b");
        }
        var bar = UiKit.Div("h-btns", sc); bar.style.marginTop = 10;
        // The leader gets disband; everyone else gets leave.
        if (isLeader) UiKit.Btn("Klanı Dağıt", "btn_red", cp.ConfirmDisband, bar);
        else          UiKit.Btn("Klandan Ayrıl", "btn_gh", cp.ConfirmLeave, bar);
    }

    /// <summary>
    /// The key includes the player's name, so each character keeps its own saved party order.
    /// </summary>
    string PartyOrderKey => "kz_porder_" + Game.myName;
    List<string> PartyOrder() {
        // A missing, null or unparseable preference yields an empty list, and every member then
        // keeps its server order.
        try { return JsonConvert.DeserializeObject<List<string>>(PlayerPrefs.GetString(PartyOrderKey, "[]")) ?? new List<string>(); } catch { return new List<string>(); }
    }
    // Kayıtlı sıraya göre; o listede olmayanlar sonda, özgün sıralarıyla.
    List<JToken> SortedParty(JArray members) {
        var order = PartyOrder();
        // The sort key is the member's position in the saved order, or 1000 plus its original
        // index when it isn't listed. Saved ["b","a"] with members [a,b,c] gives keys 1, 0 and
        // 1002, so the order becomes b, a, c.
        return members.Select((x, i) => (x, i)).OrderBy(t => { int k = order.IndexOf(KData.Str(t.x["id"], "")); return k < 0 ? 1000 + t.i : k; }).ThenBy(t => t.i).Select(t => t.x).ToList();
    }
    void MovePartyMember(string id, int dir) {
        // Rebuilds the id list in the current display order, so the saved list ends up containing
        // every current member.
        var all = SortedParty(partyState?["members"] as JArray ?? new JArray()).Select(x => KData.Str(x["id"], "")).ToList();
        int i = all.IndexOf(id); if (i < 0) return;
        // The insert index is clamped after removal. With [x,y,z], moving z by −1 gives i = 2,
        // leaving [x,y], then inserting at 1 gives [x,z,y]. Moving the first member up keeps it at
        // 0.
        all.RemoveAt(i); all.Insert(Mathf.Clamp(i + dir, 0, all.Count), id);
        PlayerPrefs.SetString(PartyOrderKey, JsonConvert.SerializeObject(all));
        // Redraws the party with the unchanged partyState so the new order takes effect.
        SetParty(partyState);
    }
}
