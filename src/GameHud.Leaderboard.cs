/*
 * Builds the leaderboard modal with a players tab and a guilds tab, filled from the JSON arrays
 * lbRows and lbGuilds. RenderLb can send an "lb" request, then builds a content key and lets Body
 * decide whether the existing modal is kept; if it is not, it rebuilds the tabs, header and rows.
 * Tab buttons set lbTab and call RenderLb again. MallClear empties the cart and redraws the mall
 * only while it is shown.
 */
using Newtonsoft.Json.Linq;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

public partial class GameHud : MonoBehaviour
{
    // ---- Börd liderlik tablosu ------------------------------------------------------------------------------------
    private void RenderLb(bool open = false)
    {
        if (open) Game.Send("lb");
        // The key changes whenever the tab, the row count or the compact JSON of either array
        // changes. Null arrays give empty segments, so a null lbRows and lbGuilds on tab "p" gives
        // "p|||".
        string key = lbTab + "|" + lbRows?.Count + "|"
            + lbRows?.ToString(Newtonsoft.Json.Formatting.None).GetHashCode() + "|"
            + lbGuilds?.ToString(Newtonsoft.Json.Formatting.None).GetHashCode();
        // The left edge is half the screen width minus 291, which is half of the 582 width, so the
        // modal is centred horizontally.
        VisualElement modal = Body("lb", 582f, UiKit.ScreenWidth / 2f - 291f, 80f, open, key, out bool kept);
        // A kept modal already shows this key's content, so nothing is rebuilt.
        if (kept) return;
        VisualElement tabs = Row(modal, Justify.FlexStart);
        tabs.style.marginBottom = 8f;
        tabs.style.flexShrink = 0;
        // Tab clicks call RenderLb with open false, so switching tabs sends no new "lb" request.
        WBtn(tabs, "Oyuncular", () => { lbTab = "p"; RenderLb(); }, lbTab != "p", true, true).style.marginRight = 6f;
        WBtn(tabs, "Klanlar", () => { lbTab = "g"; RenderLb(); }, lbTab != "g", true, true);

        // Each cell is a no-wrap label in a column whose size is one entry of the width arrays
        // below.
        Label Td(VisualElement row, float size, string text)
        {
            Label at = WT(MakeColumn(row, size), text, 13.806f, 600, null, "nunito");
            at.style.whiteSpace = WhiteSpace.NoWrap;
            return at;
        }
        // 10 px'lik ırk dairesi, ismin önünde.
        VisualElement NameCell(VisualElement row, float size, int race, int rank, string name, string guild)
        {
            VisualElement and = MakeColumn(row, size);
            VisualElement crestBackdrop = UiKit.Div(null, and);
            crestBackdrop.pickingMode = PickingMode.Ignore;
            crestBackdrop.style.width = crestBackdrop.style.height = 10f;
            crestBackdrop.style.flexShrink = 0;
            crestBackdrop.style.marginRight = 5f;
            crestBackdrop.style.backgroundColor = KData.KingdomColor(race);
            Border(crestBackdrop, 1f, new Color(0f, 0f, 0f, 0.6f), 5f);
            // Savaş sıralaması simgesi: ilk 5.
            if (rank > 0 && rank <= 5)
            {
                VisualElement medal = UiKit.Div(null, and);
                medal.pickingMode = PickingMode.Position;
                medal.style.width = medal.style.height = 20f;
                medal.style.flexShrink = 0;
                medal.style.marginRight = 5f;
                WSkin(medal, "rank" + rank, 0f, 0f);
                medal.tooltip = "Savaş sıralaması " + rank + ".";
            }
            Label name2 = (Label)WT(and, EscapeText(name), 13.806f, 600, null, "nunito");
            name2.style.whiteSpace = WhiteSpace.NoWrap;
            name2.style.flexShrink = 1;
            name2.style.overflow = Overflow.Hidden;
            // Long names are cut at 190 px with an ellipsis, while the guild tag never shrinks.
            name2.style.maxWidth = 190f;
            name2.style.textOverflow = TextOverflow.Ellipsis;
            if (!string.IsNullOrEmpty(guild))
            {
                Label clan = (Label)WT(and, "[" + EscapeText(guild) + "]", 11f, 600, new Color32(154, 163, 173, 255), "nunito");
                clan.style.marginLeft = 5f;
                clan.style.whiteSpace = WhiteSpace.NoWrap;
                clan.style.flexShrink = 0;
            }
            return and;
        }

        VisualElement list = ScrollBody(modal, UiKit.ScreenHeight - 260f);
        if (lbTab == "p")
        {
            // The column widths add up to 100, as do the guild widths below.
            float[] wp = { 5.8f, 35.9f, 13.2f, 5.8f, 14.2f, 12.5f, 12.6f };
            BuildGauges(MakeRow(list, true, false), new (string, float)[] {
                ("#", wp[0]), ("Nick", wp[1]), ("Sınıf", wp[2]), ("Lv", wp[3]),
                ("Haftalık", wp[4]), ("Toplam", wp[5]), ("Yenilen", wp[6]) });
            int pr = 0;
            // A null lbRows draws only the header. The shown rank is the row's position in the
            // order received, not a value from the data.
            foreach (JToken r in lbRows ?? new JArray())
            {
                pr++;
                VisualElement row = MakeRow(list, false, false);
                Td(row, wp[0], pr.ToString());
                NameCell(row, wp[1], (int)KData.Num(r["race"]), pr, KData.Str(r["name"]), KData.Str(r["guild"]));
                Td(row, wp[2], ClassName(KData.Str(r["cls"])));
                Td(row, wp[3], KData.Num(r["level"]).ToString());
                Td(row, wp[4], "<b>" + FormatNumber(KData.Num(r["wk"])) + "</b>");
                Td(row, wp[5], FormatNumber(KData.Num(r["pvp"])));
                Td(row, wp[6], KData.Num(r["kills"]).ToString());
            }
            WNote(modal, "Sıralama <b>haftalık</b> Savaş Puanına göredir; haftalık puan her <b>pazartesi 00:00</b>'da sıfırlanır, toplam puan kalır. "
                + "Rakibi <b>son vuruşu</b> yapan yener: 50 puan Kızıl Ova'daki bütün parti üyelerine bölünür, yenilen 50 puan kaybeder. "
                + "Bu hafta puanı olan ilk 5'in isminin yanında sıralama sembolü görünür.");
            return;
        }
        // ---- Klanlar ------------------------------------------------------------------------------------
        float[] wg = { 5.8f, 44f, 12.5f, 9.5f, 14.2f, 14f };
        BuildGauges(MakeRow(list, true, false), new (string, float)[] {
            ("#", wg[0]), ("Klan", wg[1]), ("Seviye", wg[2]), ("Üye", wg[3]),
            ("Toplam", wg[4]), ("Haftalık", wg[5]) });
        JArray levels = StaticData["GUILD_LEVELS"] as JArray ?? new JArray();
        int gr = 0;
        string myGuild = Game.self ? Game.self.guild : null;
        foreach (JToken g in lbGuilds ?? new JArray())
        {
            gr++;
            float pts = KData.Num(g["points"]);
            // The level is the number of thresholds at or below the points. For example, with
            // thresholds 0, 1000 and 5000, 1200 points gives level 2.
            int lv = levels.Count(t => KData.Num(t) <= pts);
            // The player's own guild row is highlighted. myGuild is null when there is no self, so
            // no row matches then.
            VisualElement row = MakeRow(list, false, KData.Str(g["name"]) == myGuild);
            Td(row, wg[0], gr.ToString());
            NameCell(row, wg[1], (int)KData.Num(g["race"]), 0, KData.Str(g["name"]), null);
            // Mathf.Max shows at least level 1 when no threshold is met or GUILD_LEVELS is
            // missing.
            Td(row, wg[2], Mathf.Max(1, lv).ToString());
            Td(row, wg[3], KData.Num(g["n"]).ToString());
            Td(row, wg[4], "<b>" + FormatNumber(KData.Num(g["pvp"])) + "</b>");
            Td(row, wg[5], FormatNumber(KData.Num(g["wk"])));
        }
        // The empty-list note goes inside the scroll list; the players tab has no such note.
        if (gr == 0) WNote(list, "Henüz klan yok.");
        WNote(modal, "Klan sıralaması, klandaki <b>tüm üyelerin Savaş Puanı toplamına</b> göredir. Haftalık sütunu üyelerin bu haftaki puanlarının toplamıdır.");
    }
    // ---------------- Market ---------------------------------------------------------------------
    public void MallClear() { mallCart.Clear(); if (Shown("mall")) RenderMall(false); }
}
