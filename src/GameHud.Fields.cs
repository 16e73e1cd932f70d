/*
 * Holds the shared and per-instance state of the game HUD: chat lines and per-conversation whisper
 * windows, channel tables, window registries, hotbar element arrays, colour constants and
 * text-parsing regexes. Bar animates a bar fill: Set moves the value, and Tick, called each frame
 * with the elapsed time, slides a trailing ghost after it. MakeRow, MakeColumn and BuildGauges
 * build percent-width table rows and header cells. DrawDot places minimap dots from a pool that
 * grows as needed, with MinimapState carrying the running index. MapLayer repaints the world-map
 * overlay through generateVisualContent, reading live positions from the owning GameHud on each
 * repaint.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

public partial class GameHud : MonoBehaviour
{
    /// <summary>
    /// Chat lines and system lines are kept in separate lists, each entry holding its text and the
    /// channel it came from.
    /// </summary>
    readonly List<Line> lines = new List<Line>();
    readonly List<Line> sysLines = new List<Line>();
    int chatClosedFrame = -1; float chatClosedAt = -9f, chatOpenedAt = -9f;
    class Line { public string text, Channel; }
    // ── Whispers (private messages): a NEW window per conversation ──
    class ChatWindow { public string key, name; public VisualElement Element, tab; public ScrollView log; public TextField input; public Label nameL, Placeholder; }
    /// <summary>
    /// One ChatWindow per whisper conversation, looked up by its key, so a second message to the
    /// same partner reuses the existing window.
    /// </summary>
    readonly Dictionary<string, ChatWindow> whispers = new Dictionary<string, ChatWindow>();
    /// <summary>
    /// Each toast label is paired with a float time stored alongside it.
    /// </summary>
    readonly List<(Label l, float t)> toastEls = new List<(Label, float)>();
    readonly Dictionary<Entity, Tag> tags = new Dictionary<Entity, Tag>();
    readonly List<NumFx> nums = new List<NumFx>();

    /// <summary>Bar fill with a "ghost" trail: on a drop the value falls at once and the trail
    /// follows after a short hold; on a rise the trail jumps along.</summary>
    partial class Bar
    {
        public VisualElement fill, ghost;
        public float Width, GhostRatio, hold;
        public void Set(float v, bool snap = false)
        {
            // Inputs outside 0..1 are clamped, so Set(1.4) fills the bar exactly and a negative
            // value empties it.
            v = Mathf.Clamp01(v);
            // A snap, or a negative Ratio, sets the value and the ghost together and clears the
            // hold, so the bar shows no trail.
            if (snap || Ratio < 0f) { Ratio = GhostRatio = v; hold = 0f; Apply(); return; }
            // Setting the same value again leaves the hold and trail untouched.
            if (Mathf.Approximately(v, Ratio)) return;
            // On a drop the ghost keeps the old value and waits 0.35 s; on a rise the ghost jumps
            // to the new value, so no trail is drawn. Example: Ratio 0.8 then Set(0.5) gives hold
            // 0.35, GhostRatio 0.8, Ratio 0.5.
            if (v < Ratio) hold = 0.35f; else GhostRatio = v;
            Ratio = v; Apply();
        }
        public void Tick(float dt)
        {
            // Nothing happens without a ghost element or once the trail has caught up, and the
            // hold only counts down while a gap remains.
            if (ghost == null || Mathf.Approximately(GhostRatio, Ratio)) return;
            if (hold > 0f) { hold -= dt; return; }
            // The trail moves at 1/0.6 of the full width per second, so after the hold a gap from
            // 0.8 down to 0.5 closes in 0.3 × 0.6 = 0.18 s.
            GhostRatio = Mathf.MoveTowards(GhostRatio, Ratio, dt / 0.6f);
            // Width must hold the bar's pixel width, because the ratio is scaled by it into a
            // pixel width.
            ghost.style.width = GhostRatio * Width;
        }
    }
    int qtLevel = -1;
    /// <summary>
    /// Chat tab keys and their on-screen labels.
    /// </summary>
    static readonly (string tab, string label)[] TABS =
    {
        ("all", "Tümü"), ("gen", "Genel"), ("zone", "Bölge"), ("party", "Parti"),
        ("guild", "Klan"), ("shout", "Bağırma"),
    };
    /// <summary>
    /// The typed prefix that sends a message to each channel; general chat has no prefix, and the
    /// "all" hint below lists the same characters.
    /// </summary>
    static readonly Dictionary<string, string> CHAT_PREFIX = new Dictionary<string, string>
        { ["party"] = "!", ["guild"] = "%", ["zone"] = "#", ["shout"] = "$" };
    static readonly Dictionary<string, string> CHAT_HINT = new Dictionary<string, string>
    {
        ["all"] = "Genel (yakındakiler) · !parti · %klan · #bölge · $bağırma · /w nick fısıltı",
        ["gen"] = "Genel: yakınındaki oyuncular görür",
        ["zone"] = "Bölge: bu haritadaki herkes görür",
        ["party"] = "Parti: yalnızca parti üyeleri görür",
        ["guild"] = "Klan: yalnızca klan üyeleri görür",
        ["shout"] = "Bağırma: sunucudaki tüm oyuncular görür (1 Bağırma Borusu harcar)",
    };
    /// <summary>
    /// Tag text and hex colour per chat channel; "gen" has no entry.
    /// </summary>
    static readonly Dictionary<string, (string tag, string col)> CHAT_TAG = new Dictionary<string, (string, string)>
    {
        ["party"] = ("Parti", "#7cf07a"), ["guild"] = ("Klan", "#7ac8ff"),
        ["zone"] = ("Bölge", "#ffb070"), ["shout"] = ("Bağırma", "#ffd84a"),
    };
    /// <summary>
    /// Hex colours for system lines, keyed by their channel string.
    /// </summary>
    static readonly Dictionary<string, string> SYS_COL = new Dictionary<string, string>
        { ["sys"] = "#f6dc9c", ["loot"] = "#9be37a", ["kill"] = "#ff9c7a", ["dlog out"] = "#ffa070", ["dlog in"] = "#ff5a4a" };
    /// <summary>
    /// Static, so the pan and zoom of each map view and the cached map data survive for as long as
    /// the class is loaded, not just for one HUD instance.
    /// </summary>
    static readonly Dictionary<string, MapView> mapViews = new Dictionary<string, MapView>();
    static readonly Dictionary<string, JObject> mapData = new Dictionary<string, JObject>();
    /// <summary>
    /// A view starts at zoom 1 with centre 0,0 unless changed.
    /// </summary>
    class MapView { public float CenterX, CenterZ, zoom = 1f; }
    readonly Dictionary<string, (VisualElement, Label)> tabEls = new Dictionary<string, (VisualElement, Label)>();
    string chatTab = "all";

    static readonly string[] NPC_SIDE_INV = { "merchant", "smith", "market", "crafter", "alchemist", "petshop", "fisher", "cook", "bank" };
    static readonly Color GoldDark = new Color32(122, 90, 38, 255);
    static readonly Color GoldButton = new Color32(217, 191, 134, 255);
    static readonly Dictionary<string, string> Q_ST = new Dictionary<string, string>
        { ["done"] = "#7cf07a", ["active"] = "#ffd84a", ["ready"] = "#ffb070", ["locked"] = "#6a6458" };
    static readonly Dictionary<string, Texture2D> webTex = new Dictionary<string, Texture2D>();
    /// <summary>
    /// Parses one CSS-style shadow "colour x y blur". Group 1 is an rgb()/rgba() call or a hex
    /// colour, groups 2 and 3 are signed pixel offsets, and group 4 is the blur; "#000 0px 1px 2px"
    /// gives groups "#000", "0", "1", "2".
    /// </summary>
    static readonly Regex RX_SHADOW = new Regex(@"(rgba?\([^)]*\)|#[0-9a-f]+)\s+(-?[\d.]+)px\s+(-?[\d.]+)px\s+([\d.]+)px", RegexOptions.IgnoreCase);
    static readonly Color InkColor = new Color32(243, 230, 204, 255);
    static readonly Color MUTED = new Color32(185, 165, 130, 255);
    static readonly Color GoldHighlight = new Color32(246, 220, 156, 255);
    static readonly Color GOLD = new Color32(217, 181, 106, 255);
    static readonly Color GoldBright = new Color32(243, 220, 159, 255);
    static readonly Color LINE15 = new Color32(217, 181, 106, 38);
    static readonly Color GREEN = new Color32(124, 240, 122, 255);
    static readonly Color RED = new Color32(255, 138, 122, 255);
    static readonly TextShadow OutlineShadow = new TextShadow { offset = new Vector2(0f, 1f), blurRadius = 2f, color = Color.black };
    static readonly Dictionary<string, Texture2D> gradCache = new Dictionary<string, Texture2D>();
    /// <summary>
    /// Culture used for Turkish-aware text formatting and casing.
    /// </summary>
    static readonly CultureInfo TurkishCulture = new CultureInfo("tr-TR");
    /// <summary>
    /// Matches one block element of type p, h4, ul, ol or table. The backreference \1 requires the
    /// closing tag to be the same as the opening one, the lazy body stops at the first such closing
    /// tag, and Singleline lets the body span newlines.
    /// </summary>
    static readonly Regex RX_BLOCK = new Regex(@"<(p|h4|ul|ol|table)\b[^>]*>(.*?)</\1>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    /// <summary>
    /// Splits text into three kinds of token: a whole tag, a single newline, or a run of text
    /// containing neither.
    /// </summary>
    static readonly Regex TokenRegex = new Regex(@"<[^>]+>|\n|[^<\n]+");

    // ── Windows ──
    readonly Dictionary<string, VisualElement> wins = new Dictionary<string, VisualElement>();
    /// <summary>
    /// Window positions are static, so a window reopened later can come back where it was left.
    /// </summary>
    static readonly Dictionary<string, Vector2> winPos = new Dictionary<string, Vector2>();
    /// <summary>
    /// The npc and trade windows are given the "left" side; other windows have no entry here.
    /// </summary>
    readonly Dictionary<string, string> winSide = new Dictionary<string, string> { ["npc"] = "left", ["trade"] = "left" };
    /// <summary>
    /// Titles per window key; "npc" maps to an empty string.
    /// </summary>
    static readonly Dictionary<string, string> WIN_TITLE = new Dictionary<string, string>
    {
        ["inv"] = "Envanter", ["char"] = "Karakter", ["skills"] = "Yetenekler", ["quest"] = "Görevler",
        ["party"] = "Parti", ["guild"] = "Klan", ["craft"] = "Meslekler", ["map"] = "Harita",
        ["friends"] = "Arkadaşlar", ["mall"] = "Altın Çarşısı", ["wiki"] = "Wiki", ["lb"] = "Kızıl Ova — Savaş Sıralaması",
        ["seek"] = "Parti Arama", ["set"] = "Ayarlar", ["keys"] = "Kısayol Tuşları", ["tp"] = "Işınlanma Kapısı",
        ["npc"] = "", ["sign"] = "Tabela", ["market"] = "Pazar", ["mail"] = "Mektuplar", ["pinfo"] = "Oyuncu Bilgisi",
        ["trade"] = "Ticaret", ["settings"] = "Ayarlar", ["emote"] = "Hareketler", ["fb"] = "Geri Bildirim",
    };
    // ── Inventory DnD ──
    class SlotRef { public int Index = -1; public string EquipKey; }
    readonly List<VisualElement> invSlots = new List<VisualElement>();
    readonly Dictionary<string, VisualElement> eqSlots = new Dictionary<string, VisualElement>();
    string lastBroken = "";
    readonly Dictionary<string, int> statPend = new Dictionary<string, int>();

    // ── Hotbar ──
    float LowAt = -1f, bfxExtra = -1f;
    /// <summary>
    /// The five skill slots share index positions across these parallel arrays and skPrevLeft.
    /// </summary>
    readonly VisualElement[] skillSlotEls = new VisualElement[5];
    readonly VisualElement[] skillCooldownEls = new VisualElement[5];
    readonly VisualElement[] lockEls = new VisualElement[5];
    readonly Label[] skillCooldownLabels = new Label[5], lockTs = new Label[5];
    /// <summary>
    /// Two potion slots, with parallel image, count, cooldown and item-id arrays.
    /// </summary>
    readonly VisualElement[] potionSlotEls = new VisualElement[2];
    readonly Image[] potionImages = new Image[2];
    readonly Label[] potionCountLabels = new Label[2], potionCooldownLabels = new Label[2];
    readonly string[] potIds = new string[2];
    readonly Dictionary<string, VisualElement> dockBtns = new Dictionary<string, VisualElement>();
    readonly VisualElement[] hbPos = new VisualElement[7];
    /// <summary>
    /// The seven default hotbar entries match hbPos's length: five skill ids followed by the two
    /// "p:" potion entries.
    /// </summary>
    static readonly string[] DefaultHotbar = { "s0", "s1", "s2", "s3", "s4", "p:hp", "p:mp" };
    readonly float[] skPrevLeft = new float[5];
    JObject player = new JObject();
    float debugHp = -1f;
    float mapN = 720f; readonly List<Label> mapDynLbl = new List<Label>();
    float castDur = 1f;
    readonly Dictionary<string, BuffEl> buffEls = new Dictionary<string, BuffEl>();
    readonly List<VisualElement> dots = new List<VisualElement>();
    float QuestMarkAt = -1f;
    string shopTab = "buy"; readonly Dictionary<string, string> craftTab = new Dictionary<string, string>();
    string mfType = "", mfQ = "", mfSort = "new"; int mSellI = -1;
    string setTab = "gfx";
    readonly Dictionary<string, string> winKey = new Dictionary<string, string>();
    readonly List<(string, VisualElement)> pmRows = new List<(string, VisualElement)>();
    string seekMode = "join", seekTitle = "", seekDraft = ""; JArray seekRows = new JArray();
    string lbTab = "p";
    readonly Dictionary<int, int> mallCart = new Dictionary<int, int>();
    string mallCat = "Tümü"; int mailSel = -1;
    readonly HashSet<int> tradeOffer = new HashSet<int>();
    string wikiQ = "", feedbackCategory = "hata";

    /// <summary>Returns the class display name from the CLASSES table.</summary>
    internal static string ClassName2(string c) => KData.Str(StaticData["CLASSES"][c]?["name"], "");

    /// <summary>One table row. head = header row, me = the player's own row.</summary>
    internal static VisualElement MakeRow(VisualElement p, bool head, bool me = false)
    {
        // flexShrink 0 keeps each row at its minimum height, so a shrinking parent does not squash
        // rows into each other.
        var r = Row(p, Justify.FlexStart); r.style.borderBottomWidth = 1;
        // A header row gets a stronger bottom border (alpha 0.4) than body rows (0.15).
        r.style.borderBottomColor = Rgba(217, 181, 106, head ? 0.4f : 0.15f);
        r.style.minHeight = head ? 26.5f : 31f;
        r.style.flexShrink = 0;   // shrinking the parent would overlap rows
        if (me) r.style.backgroundColor = Rgba(246, 220, 156, 0.1f);
        if (!head)
        {
            // Only body rows react to hover; picking is enabled so the pointer events reach the
            // row itself.
            r.pickingMode = PickingMode.Position;
            r.RegisterCallback<PointerEnterEvent>(_ => r.style.backgroundColor = Rgba(246, 220, 156, me ? 0.16f : 0.06f));
            // On leave, the player's own row goes back to its 0.1 tint and other rows go back to
            // transparent.
            r.RegisterCallback<PointerLeaveEvent>(_ => r.style.backgroundColor = me ? Rgba(246, 220, 156, 0.1f) : Color.clear);
        }
        return r;
    }

    /// <summary>Table cell taking w percent of the row width.</summary>
    internal static VisualElement MakeColumn(VisualElement r, float w)
    {
        var a = UiKit.Div(null, r);
        a.pickingMode = PickingMode.Ignore;
        // Width is a percentage of the row and cells do not shrink, so a set of column widths
        // should add up to 100 to fill the row exactly.
        a.style.width = Length.Percent(w); a.style.flexShrink = 0;
        a.style.flexDirection = FlexDirection.Row; a.style.alignItems = Align.Center;
        Pad(a, 5f, 7f, 5f, 7f);
        // Content wider than its cell is clipped.
        a.style.overflow = Overflow.Hidden;
        return a;
    }

    /// <summary>Header cells: gold, semi-bold, upper-case column names.</summary>
    internal static void BuildGauges(VisualElement r, (string c, float w)[] cs)
    {
        foreach (var (c, w) in cs)
        {
            // Each (name, width) pair becomes one cell, upper-cased with UiKit.ToUpperTurkish,
            // drawn in gold at weight 600, and kept from wrapping.
            var x = WT(MakeColumn(r, w), UiKit.ToUpperTurkish(c), 11.682f, 600, GOLD, "nunito"); x.style.letterSpacing = 0.6f;
            x.style.whiteSpace = WhiteSpace.NoWrap;
        }
    }
    static readonly string[] TIER_COL = { "#f3e6cc", "#c6ccd6", "#5aa6ff", "#b67cff", "#f0b23a" };
    static readonly (string key, string icon, string tip)[] DOCK =
    {
        ("char", "char", "Karakter (C)"), ("inv", "inv", "Envanter (I)"), ("skills", "skills", "Yetenekler (K)"),
        ("quest", "quest", "Görevler (L)"), ("party", "party", "Parti (P)"), ("friends", "friends", "Arkadaşlar (O)"),
        ("guild", "guild", "Klan (G)"), ("craft", "craft", "Meslekler"), ("lb", "lb", "Savaş Sıralaması (Tab)"),
        ("map", "map", "Harita (M)"), ("wiki", "wiki", "Wiki (H)"), ("mall", "mall", "Altın Çarşısı"),
        ("fb", "fb", "Geri Bildirim"), ("set", "set", "Ayarlar (Esc)"), ("seek", "seek", "Parti Arama"), ("exit", "exit", "Çıkış"),
    };

    internal static Rect ElementRect(string sel, int i = 0)
    {
        var r = GetWebRect(sel, i);
        // Keeps the size from GetWebRect and shifts its origin by a fixed offset; an x of 700
        // becomes 36.
        return new Rect(r.x - 664f, r.y - 118.5f, r.width, r.height);
    }

    /// <summary>Minimap dot for a world position; skipped when it falls outside the map.</summary>
    void DrawDot(float x, float z, Color c, float r, bool ring, ref MinimapState a)
    {
        // Converts the world offset from a.Entity into pixels around the centre of a square of
        // side a.Height. With Height 160, Scale 2, zoom 1 and a target 10 units along x, px = 80 +
        // 10 × 2 = 100.
        float px = a.Height / 2f + (x - a.Entity.x) * a.Scale * a.zoom, py = a.Height / 2f + (z - a.Entity.z) * a.Scale * a.zoom;
        // Culling allows a margin of one radius, so a dot that overlaps the edge is still drawn.
        if (px < -r || py < -r || px > a.Height + r || py > a.Height + r) return;
        // The pool grows lazily; existing dots are reused from a.Index onward instead of being
        // recreated each frame.
        if (a.Index >= dots.Count)
        {
            var n = IgnorePicking(UiKit.Div(null, mmDots));
            n.style.position = Position.Absolute;
            dots.Add(n);
        }
        // a.Index is advanced through the ref parameter, so the next call in the same pass takes
        // the next pooled dot.
        var d = dots[a.Index++]; UiKit.Show(d, true);
        d.style.left = px - r; d.style.top = py - r;
        d.style.width = d.style.height = r * 2f;
        d.style.borderTopLeftRadius = d.style.borderTopRightRadius = d.style.borderBottomLeftRadius = d.style.borderBottomRightRadius = r;
        d.style.backgroundColor = c;
        float bw = ring ? 1.5f : 0f;
        // A ring is drawn as a 1.5 px dark border; without ring the border width is 0.
        d.style.borderTopWidth = d.style.borderBottomWidth = d.style.borderLeftWidth = d.style.borderRightWidth = bw;
        d.style.borderTopColor = d.style.borderBottomColor = d.style.borderLeftColor = d.style.borderRightColor = UiKit.Hex("#0a2a08");
    }

    /// <summary>World-map overlay: party members, quest marks, search pins, move goal and the player arrow.</summary>
    class MapLayer : VisualElement
    {
        public GameHud Hud;
        /// <summary>
        /// Draw runs whenever the element's visual content is generated.
        /// </summary>
        public MapLayer() { generateVisualContent += Draw; }

        void Draw(MeshGenerationContext mgc)
        {
            var s = default(PaintState);
            var h = Hud;
            // Nothing is drawn until the game and the player's own entity exist.
            if (h == null || !h.Game || !h.Game.self) return;
            s.Painter = mgc.painter2D;
            float t = Time.unscaledTime;
            foreach (var m in h.partyState?["members"] as JArray ?? new JArray())
            {
                // Only party members in the current zone are drawn, and the player is skipped.
                if (KData.Str(m["zone"], "") != h.zone || KData.Str(m["id"], "") == h.Game.selfId) continue;
                var e = h.Game.ents.TryGetValue(KData.Str(m["id"], ""), out var found) ? found : null;
                // A member's live entity position is used when known, otherwise its stored x/z;
                // members with neither are skipped.
                if (!e && m["x"] == null) continue;
                DrawCircle(h.MapPos(e ? e.x : KData.Num(m["x"], 0f), e ? e.z : KData.Num(m["z"], 0f)), 6f,
                    new Color32(124, 240, 122, 255), (Color)new Color32(10, 42, 8, 255), 2f, ref s);
            }
            // The pulse swings between 0.45 and 1.0, completing a full cycle every π/5 seconds.
            float pulse = 0.45f + 0.55f * Mathf.Abs(Mathf.Sin(t * 5f));
            foreach (var q in h.QuestTargets())
            {
                var p = h.MapPos(q.x, q.z);
                var col = q.kind == "done" ? GREEN : (Color)new Color32(255, 216, 74, 255);
                // Six rings are painted from the outside in, with radius 22·i/6 (about 3.7 to 22
                // px). Opacity falls outward, from pulse × 0.16 at i = 1 to about pulse × 0.027 at
                // i = 6.
                for (int i = 6; i >= 1; i--)
                {
                    var c = col; c.a = pulse * 0.16f * (1f - (i - 1) / 6f);
                    DrawCircle(p, 22 * i / 6f, c, null, 2f, ref s);
                }
            }
            if (h.mapFind != null)
            {
                float bob = Mathf.Abs(Mathf.Sin(t * 6f)) * 10f;
                foreach (var pt in h.MapFindPts(h.mapFind))
                {
                    var u = h.MapPos(pt.x, pt.y);
                    // Points are culled with a 20 px margin, but 60 px below the map, because the
                    // pin is drawn above its point.
                    if (u.x < -20f || u.x > h.mapN + 20f || u.y < -20f || u.y > h.mapN + 60f) continue;
                    DrawCircle(u, 7f, new Color(1f, 0.23529412f, 0.15686275f, 0.35f), null, 2f, ref s);
                    // The pin's tip sits 6 px above the point and bobs up by as much as 10 more;
                    // the shape is an arrow whose point faces down toward the tip.
                    var v = u + new Vector2(0f, -6f - bob);
                    var g = s.Painter;
                    g.BeginPath();
                    g.MoveTo(v);
                    g.LineTo(v + new Vector2(-11f, -16f));
                    g.LineTo(v + new Vector2(-4.5f, -16f));
                    g.LineTo(v + new Vector2(-4.5f, -30f));
                    g.LineTo(v + new Vector2(4.5f, -30f));
                    g.LineTo(v + new Vector2(4.5f, -16f));
                    g.LineTo(v + new Vector2(11f, -16f));
                    g.ClosePath();
                    g.fillColor = new Color32(226, 58, 38, 255);
                    g.Fill(FillRule.NonZero);
                    g.strokeColor = new Color32(42, 6, 4, 255);
                    g.lineWidth = 2f;
                    g.Stroke();
                }
            }
            var goal = h.Game.moveGoal;
            if (goal.HasValue)
                DrawCircle(h.MapPos(goal.Value.x, goal.Value.y), 7f, Color.clear, (Color)new Color32(255, 224, 138, 255), 2f, ref s);
            var self = h.Game.self;
            s.Position = h.MapPos(self.x, self.z);
            // The arrow shape points toward negative y, and this angle turns it to match the
            // entity's rotation r.
            s.Angle = -self.r + Mathf.PI;
            s.Painter.BeginPath();
            // Four points form the arrow: tip, right wing, inner notch, left wing.
            s.Painter.MoveTo(TransformPoint(0f, -11f, ref s));
            s.Painter.LineTo(TransformPoint(8f, 9f, ref s));
            s.Painter.LineTo(TransformPoint(0f, 4f, ref s));
            s.Painter.LineTo(TransformPoint(-8f, 9f, ref s));
            s.Painter.ClosePath();
            s.Painter.fillColor = Color.white;
            s.Painter.Fill(FillRule.NonZero);
            s.Painter.strokeColor = Color.black;
            s.Painter.lineWidth = 2f;
            s.Painter.lineJoin = LineJoin.Round;
            s.Painter.Stroke();
        }

        internal static void DrawCircle(Vector2 p, float r, Color fill, Color? stroke, float w, ref PaintState a)
        {
            a.Painter.BeginPath();
            a.Painter.Arc(p, r, UnityEngine.UIElements.Angle.Degrees(0f), UnityEngine.UIElements.Angle.Degrees(360f), ArcDirection.Clockwise);
            a.Painter.ClosePath();
            // A fill with zero alpha is skipped, which allows outline-only circles.
            if (fill.a > 0f)
            {
                a.Painter.fillColor = fill;
                a.Painter.Fill(FillRule.NonZero);
            }
            // A null stroke draws a filled circle with no outline.
            if (stroke.HasValue)
            {
                a.Painter.strokeColor = stroke.Value;
                a.Painter.lineWidth = w;
                a.Painter.Stroke();
            }
        }

        /// <summary>
        /// Rotates (x, y) by Angle in radians, then adds Position. With Angle π/2, the point (0,
        /// -11) becomes Position + (11, 0).
        /// </summary>
        internal static Vector2 TransformPoint(float x, float y, ref PaintState a) =>
            a.Position + new Vector2(x * Mathf.Cos(a.Angle) - y * Mathf.Sin(a.Angle), x * Mathf.Sin(a.Angle) + y * Mathf.Cos(a.Angle));

        /// <summary>
        /// Passed by ref so the drawing helpers share one painter, origin and angle.
        /// </summary>
        internal struct PaintState
        {
            public Painter2D Painter;
            public Vector2 Position;
            public float Angle;
        }
    }
}
