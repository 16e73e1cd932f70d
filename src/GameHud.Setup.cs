/*
 * Builds and maintains the in-game HUD with Unity UI Toolkit, and applies server-driven updates
 * for the friends badge, mail count and duel prompts. Begin clears the per-session state and
 * creates a root layer at index 0 of UiKit.Root. BuildHud then fills it with the status, minimap,
 * target, hotbar and cast panels, and window, modal, tooltip and drag-ghost layers are added after
 * them. Each panel is placed from the rectangle that GetWebRect returns for a selector, and its
 * children are positioned as offsets from that rectangle. End removes the layers again, and the
 * hotbar layout is kept in PlayerPrefs under a key built from the player's name.
 */
using System;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Oyun ekranı HUD'u (Unity UI Toolkit). Paneller tasarım-piksel ölçüleriyle
/// konumlanır.
/// </summary>
public partial class GameHud : MonoBehaviour
{
    public void SetFriends(JArray l)
    {
        // Stores the list first, so a later render of the friends window sees it; the window is
        // redrawn only when it is currently shown.
        friends = l;
        if (Shown("friends")) RenderFriends(false);
        // Counts entries whose "on" field is true; a null list counts as 0. For example, 5 entries
        // with 2 online give the badge "2", and 0 online hides the badge.
        int on = l != null ? l.Count(f => KData.Bool(f["on"])) : 0;
        if (friendsB != null)
        {
            ((TextElement)friendsB).text = on > 0 ? on.ToString() : "";
            UiKit.Show(friendsB, on > 0);
        }
    }

    public void MailCount(int n, bool fresh)
    {
        if (mailBadge != null)
        {
            ((TextElement)mailBadge).text = n > 9 ? "9+" : n > 0 ? n.ToString() : "";
            UiKit.Show(mailBadge, n > 0);
            // The mail button is shown or hidden only while the badge exists, and it follows the
            // same n > 0 rule as the badge.
            UiKit.Show(mailB, n > 0);
        }
        // A zero count always stops the shake; a positive count that is not fresh leaves the
        // current shake state as it is.
        if (n == 0) MailShake(false);
        // Only a fresh, non-zero count plays the sound, starts the shake and posts the hint line.
        if (fresh && n > 0)
        {
            MailShake(true);
            KAudio.Instance?.Play("quest", 0.8f, 1f, 40f);
            Sys("Yeni bir mektubun var: sol üstteki mektup simgesine tıkla.");
        }
    }

    private void PlayerMenuDuel(Entity p)
    {
        // Returns early when p is falsy, so no prompt is built for a missing entity.
        if (!p) return;
        // The id is copied before the prompt is shown, so the confirm callback sends it even if p
        // changes meanwhile; the bet is always 0 from this menu.
        string id = p.id;
        Ask(EscapeText(p.name) + " düelloya davet edilsin mi?",
            () => Game.Send("dreq", new object[] { "id", id, "bet", 0 }));
    }

    private bool PartyMate(string id)
    {
        // A null party state, or a "members" value that is not an array, yields false without
        // scanning.
        var members = partyState?["members"] as JArray;
        if (members != null)
        {
            // Linear scan; a member without an id compares as "", so it matches only an empty id.
            foreach (var f in members)
                if (KData.Str(f["id"], "") == id) return true;
        }
        return false;
    }

    public void DuelInvite(JObject m)
    {
        // The "from" token is forwarded unchanged in the accept message, whatever type the server
        // sent.
        JToken from = m["from"];
        Ask(EscapeText(KData.Str(m["name"], "")) + " seni düelloya çağırıyor.",
            () => Game.Send("daccept", new object[] { "from", from }));
    }

    public void DuelStart(JObject m)
    {
        Toast("Düello başlıyor!", "#ff8a5a");
    }

    public void DuelEnd(JObject m)
    {
        Toast(KData.Str(m["m"], "Düello bitti"), "#f6dc9c");
    }

    private static JObject StaticData => KData.Shared;

    private void Awake()
    {
        // Each Awake overwrites Instance, so the most recently awakened HUD is the one reached
        // through it.
        Instance = this;
    }

    /// <summary>
    /// Null becomes "" before escaping, so callers can pass missing names directly.
    /// </summary>
    private static string EscapeText(string s) => UiKit.EscapeAngleBrackets(s ?? "");
    private static string FormatNumber(double n) => UiKit.FormatNumber(n);
    private static Color Hex(string h) => UiKit.Hex(h);
    // Oyun ekranı elemanları için skin'li kutu
    private static VisualElement MakePanel(string cls, VisualElement parent, string piece = "panel")
    {
        // Uses Position picking so the panel receives clicks, unlike the layers here, which ignore
        // picking and let clicks fall through.
        var p = UiKit.Div("kpnl " + cls, parent);
        p.pickingMode = PickingMode.Position;
        UiKit.Skin(p, piece);
        return p;
    }
    private static VisualElement IgnorePicking(VisualElement e)
    {   // tıklama altına iner
        // Returns the same element so it can be wrapped around a creation call.
        e.pickingMode = PickingMode.Ignore;
        return e;
    }
    private static Label IgnorePickingLabel(Label e) { e.pickingMode = PickingMode.Ignore; return e; }

    /// <summary>Geri sayım metni: 10 sn altı ondalıklı, üstü yukarı yuvarlanır.</summary>
    private static string CdText(float ms) =>
        ms < 10000f ? (ms / 1000f).ToString("0.0", CultureInfo.InvariantCulture)
                    : Mathf.CeilToInt(ms / 1000f).ToString();

    /// <summary>
    /// A null class id is looked up as "", and a class or name that is missing yields "".
    /// </summary>
    private static string ClassName(string cls) => KData.Str(StaticData["CLASSES"]?[cls ?? ""]?["name"], "");

    public void Begin(SytatoGame game)
    {
        Game = game;
        active = true;
        typing = chatOpen = false;
        lines.Clear(); sysLines.Clear();
        nums.Clear(); tags.Clear(); toastEls.Clear(); buffEls.Clear();
        wins.Clear(); whispers.Clear(); inv = null; boxId = null;
        player = new JObject(); quests = null;
        statPend.Clear(); invPage = 0;

        // Calling Begin a second time detaches the previous root first, so only one HUD tree stays
        // in the hierarchy.
        root?.RemoveFromHierarchy();
        root = UiKit.Div("h-layer", null);
        root.pickingMode = PickingMode.Ignore;
        // Inserting at index 0 makes the HUD the first child, so siblings already in UiKit.Root
        // draw on top of it.
        UiKit.Root.Insert(0, root);
        tagLayer = UiKit.Div("h-layer", root);
        tagLayer.pickingMode = PickingMode.Ignore;

        // Kritik hal uyarısı: kızıl vinyet
        lowHp = UiKit.Div("h-low", root);
        lowHp.pickingMode = PickingMode.Ignore;
        // The vignette starts fully transparent, and its texture is built once and cached by
        // LowHpTex.
        lowHp.style.backgroundImage = new StyleBackground(LowHpTex());
        lowHp.style.opacity = 0f;

        // BuildHud must run before the window, modal, tooltip and ghost layers are added; children
        // added later draw above it, so the order sets the stacking.
        BuildHud();
        winLayer = UiKit.Div("h-layer", root); winLayer.pickingMode = PickingMode.Ignore;
        modalLayer = UiKit.Div("h-layer", root); modalLayer.pickingMode = PickingMode.Ignore;
        // The item tooltip ignores picking and starts hidden, so it never blocks the pointer it
        // follows.
        itip = MakePanel("h-itip", root, "panel_plain");
        itip.pickingMode = PickingMode.Ignore;
        UiKit.Show(itip, false);
        ghost = UiKit.Img(null, "h-ghost", root);
        UiKit.Show(ghost, false);
        // Chat and the system log are rendered right after their line lists were cleared, so they
        // start empty.
        RenderChat(); RenderSys();
    }

    // Web arayüzü açıkken HUD gizlenir; etiket katmanı köke taşınır.
    public void WebMode(bool on)
    {
        // Does nothing before Begin or after End, because root is null then.
        if (root == null) return;
        // In web mode the tag layer moves to UiKit.Root, so name tags stay visible while the HUD
        // root is hidden.
        if (on) { UiKit.Root.Insert(0, tagLayer); root.style.display = DisplayStyle.None; }
        else { root.Insert(0, tagLayer); root.style.display = DisplayStyle.Flex; }
    }

    public void End()
    {
        active = false; typing = chatOpen = false;
        askDialog = null;
        lostTitle = null;
        PortraitEnd();
        durWarn = null;
        mailShakeIt = null;
        partyFrame = null;
        root?.RemoveFromHierarchy();
        root = null;
        // The tag layer is removed on its own, because after WebMode(true) it lives under
        // UiKit.Root, not under root.
        tagLayer?.RemoveFromHierarchy(); UiKit.worldCursor = null;
    }

    /// <summary>Dünya yüklenirken ortak yükleme ekranı (KMenu ile paylaşılan).</summary>
    public void ShowLoading(float p, string text)
    {
        // Opens the shared loading screen only if it is not already open, then always updates its
        // progress and text.
        if (!KMenu.LoadingOpen) KMenu.ShowLoading();
        KMenu.SetLoading(p, text);
    }
    public void HideLoading() => KMenu.HideLoading();

    // ─── Statik dokular ─────────────────────────────────────────────
    // Kritik hal vinyeti: kenarlarda kızıl, merkezde saydam
    private static Texture2D LowHpTex()
    {
        // The texture is static and built once; later calls return the cached one.
        if (lowTex) return lowTex;
        const int W = 320, H = 180;
        var t = new Texture2D(W, H, TextureFormat.RGBA32, false);
        t.wrapMode = TextureWrapMode.Clamp;
        // The cache is assigned before the pixels are filled; the texture is returned after Apply.
        lowTex = t;
        var px = new Color32[W * H];
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                // Pixel centres are mapped to the range -1..1 on each axis; dividing by √2 makes
                // the corners about 1 and the centre 0.
                float nx = (x + 0.5f) / W * 2f - 1f, ny = (y + 0.5f) / H * 2f - 1f;
                float dist = Mathf.Sqrt(nx * nx + ny * ny) / Mathf.Sqrt(2f);  // 0 merkez, 1 köşe
                float a, red;
                // Below 0.55 the pixel is clear; 0.55–0.78 fades alpha up to 0.28; beyond that
                // alpha reaches 0.6 and red rises from 170 to 200. For example, at dist 0.665,
                // (0.665 − 0.55) / 0.23 = 0.5, so a = 0.14 and the alpha byte is 35.
                if (dist < 0.55f) { a = 0f; red = 170f; }
                else if (dist < 0.78f) { a = Mathf.Lerp(0f, 0.28f, (dist - 0.55f) / 0.23f); red = 170f; }
                else { float f = (dist - 0.78f) / 0.22f; a = Mathf.Lerp(0.28f, 0.6f, f); red = Mathf.Lerp(170f, 200f, f); }
                // Row-major index; the byte casts truncate, so an alpha of 0.6 gives 153.
                px[y * W + x] = new Color32((byte)red, 0, 0, (byte)(a * 255f));
            }
        t.SetPixels32(px); t.Apply();
        return lowTex;
    }

    // Kırpma kutulu HP/MP çubuğu: dolgu ve gölge ayrı kırpılan kutularda çizilir.
    private static Bar MakeBar(VisualElement parent, Rect r, Rect box, string fillImg, string ghostImg, float edge)
    {
        // Each image sits in its own overflow-hidden container placed at r relative to box. The
        // image is sized to the full r.width, so narrowing the container crops the image instead
        // of squashing it.
        VisualElement Clip(string img)
        {
            var c = new VisualElement() { pickingMode = PickingMode.Ignore };
            c.style.overflow = Overflow.Hidden;
            Abs(c, r.x - box.x, r.y - box.y, r.width, r.height);
            parent.Add(c);
            WImg9(img, c, 0f, 0f, r.width, r.height, edge);
            return c;
        }
        var b = new Bar() { Width = r.width };
        // The ghost container is created before the fill, so the fill is a later child and draws
        // over it.
        if (ghostImg != null) b.ghost = Clip(ghostImg);
        b.fill = Clip(fillImg);
        return b;
    }

    private void BuildHud()
    {
        BuildStatus();
        BuildMinimap();
        BuildQuestPanel();
        BuildTarget();
        BuildChat();
        BuildSyslog();
        BuildHotbar();
        BuildExp();
        BuildDock();

        // cast çubuğu
        Rect bfR = GetWebRect(".castbar");
        castW = WBox(".castbar", root);
        WImg("cast", castW, 0f, 0f, bfR.width, bfR.height);
        Rect ffR = GetWebRect("#cast-fill");
        // The cast fill container starts 0 px wide, so the cast bar appears empty until its width
        // is set.
        castF = new VisualElement() { pickingMode = PickingMode.Ignore };
        castF.style.overflow = Overflow.Hidden;
        Abs(castF, ffR.x - bfR.x, ffR.y - bfR.y, 0f, ffR.height);
        castW.Add(castF);
        // The fill image has a fixed width of 296, so it is cropped by castF rather than
        // stretched.
        castFW = 296f;
        WImg("cast_f", castF, 0f, 0f, castFW, ffR.height);
        castT = WTxtAt("#cast-t", castW, bfR, "");
        UiKit.Show(castW, false);

        // The toast box is added last among the HUD children, so toasts draw above the other
        // panels.
        toastBox = UiKit.Div("h-toasts", root); toastBox.pickingMode = PickingMode.Ignore;
    }

    /// <summary>Sol üst sürüklenebilir panel: portre + isim + HP/MP çubukları + alt tepsi.</summary>
    private void BuildStatus()
    {
        Rect sr = GetWebRect(".hud-status");
        VisualElement box = WBox(".hud-status", root);
        box.pickingMode = PickingMode.Position;
        // The predicate is true for the mail button and its direct children only, not for deeper
        // descendants.
        WebDrag(box, box, "ed_status_pos", () => Anchor(box, sr),
            t => t == mailB || (mailB != null && t.parent == mailB));
        hsImg = WImg("hs", box, 0f, 0f, sr.width, sr.height);
        HsBaseHeight = sr.height;
        // Zemin görselinin 9-slice kesimleri, durum şeridinin konumuna göre ayarlanır.
        Vector4 hsP = GetWebPadding("hs");
        float hsExt = GetWebRect("#h-bfx").y - sr.y;
        // Slice sizes are doubled while the slice scale is 0.5, so in design pixels they cover the
        // padding plus the strip offset, minus one. For example, a top padding of 10 with the
        // strip at 60 gives a slice of 138, drawn as 69 px.
        hsImg.style.unitySliceTop = Mathf.RoundToInt((hsP.y + hsExt - 1f) * 2f);
        hsImg.style.unitySliceBottom = Mathf.RoundToInt((hsP.w + HsBaseHeight - hsExt - 1f) * 2f);
        hsImg.style.unitySliceScale = 0.5f;

        // portre
        Rect pr = GetWebRect("#h-pic");
        // ScaleAndCrop fills the portrait box and crops whichever side does not fit the aspect
        // ratio.
        faceI = new Image() { scaleMode = ScaleMode.ScaleAndCrop };
        Abs(faceI, pr.x - sr.x, pr.y - sr.y, pr.width, pr.height);
        box.Add(faceI);
        UiKit.Click(faceI, () => Toggle("char"));
        faceI.tooltip = "Karakter (C)";

        // seviye zarfı
        Rect lr = GetWebRect(".hs-lv");
        VisualElement env = UiKit.Div(null, box);
        Abs(env, lr.x - sr.x, lr.y - sr.y, lr.width, lr.height);
        env.pickingMode = PickingMode.Ignore;
        WImg("hs_lv", env, 0f, 0f, lr.width, lr.height);

        // The ring is added after the envelope image, so it draws over it; the level label goes on
        // box and is placed over the same rectangle.
        lvRing = new LvRingEl();
        Abs(lvRing, 0f, 0f, lr.width, lr.height);
        env.Add(lvRing);
        levelLabel = WTxtAt("#h-lv", box, sr, "1");
        Abs(levelLabel, lr.x - sr.x, lr.y - sr.y, lr.width, lr.height);

        // isim
        nameT = WTxtAt(".hs-nm .nm", box, sr, EscapeText(Game.myName), TextAnchor.MiddleLeft);
        // An automatic width lets the name label size to its text instead of a fixed selector
        // width.
        nameT.style.width = StyleKeyword.Auto;

        // sınıf rozeti
        Rect rr = GetWebRect(".hs-nm .cls-badge");
        // The badge image name is built from the class id, and its tooltip is the class name from
        // the shared data.
        VisualElement rBadge = WImg("badge_" + Game.ClassId, box, rr.x - sr.x, rr.y - sr.y, rr.width, rr.height);
        rBadge.pickingMode = PickingMode.Position;
        rBadge.tooltip = ClassName(Game.ClassId);

        hpBar = MakeBar(box, GetWebRect("#h-hp"), sr, "hs_hp", "hs_hpg", 3f);
        mpBar = MakeBar(box, GetWebRect("#h-mp"), sr, "hs_mp", "hs_mpg", 3f);
        hpLabel = WTxtAt("#h-hpt", box, sr, "");
        mpLabel = WTxtAt("#h-mpt", box, sr, "");

        // Bulunduğun bölge
        Rect zr = GetWebRect("#h-zone");
        hudZoneT = WTxt("#h-zone", box, "", TextAnchor.MiddleLeft);
        // The zone text moves down 4 px and loses 4 px of height, so its bottom edge stays where
        // the design rectangle puts it; zoneTop keeps that offset.
        Abs(hudZoneT, zr.x - sr.x, zr.y - sr.y + 4f, zr.width, zr.height - 4f);
        zoneTop = zr.y - sr.y + 4f;

        // durum efektleri satırı — sola hizalı, satır kaydırmalı akış
        Rect bfR = GetWebRect("#h-bfx");
        BuffBoxWidth = bfR.width;
        buffBox = UiKit.Div(null, box);
        // The height starts at 0 and is then set to auto, so the box grows row by row as buff
        // icons wrap within BuffBoxWidth.
        Abs(buffBox, bfR.x - sr.x, bfR.y - sr.y + 8f, bfR.width, 0f);
        buffBox.style.height = StyleKeyword.Auto;
        buffBox.style.flexDirection = FlexDirection.Row;
        buffBox.style.flexWrap = Wrap.Wrap;
        buffBox.pickingMode = PickingMode.Ignore;

        // mektup butonu (yeni mektup gelince uyarı sallanır)
        Rect mr = GetWebElementRect("mail_btn");
        mailB = UiKit.Div("h-mail", box);
        Abs(mailB, mr.x - sr.x, mr.y - sr.y, mr.width, mr.height);
        WHover(mailB, "mail_btn", "mail_btn_h");
        mailBadge = IgnorePickingLabel(UiKit.Txt("", "h-badge", mailB, "nunito", 900));
        UiKit.Show(mailBadge, false);
        // Opening mail clears the badge, stops the shake and hides the button; MailCount is what
        // shows it again.
        UiKit.Click(mailB, () =>
        {
            Toggle("mail");
            ((TextElement)mailBadge).text = ""; UiKit.Show(mailBadge, false);
            MailShake(false); UiKit.Show(mailB, false);  // mektupları açınca çık
        });
        mailB.tooltip = "Mektuplar";
        // The mail button starts hidden until MailCount reports a non-zero count.
        UiKit.Show(mailB, false);
    }

    /// <summary>Sağ üstte küçük harita: sunucu + bölge, harita görseli, konum ve saat.</summary>
    private void BuildMinimap()
    {
        Rect rr = GetWebRect(".minimap");
        VisualElement box = WBox(".minimap", root);
        WImg("mm", box, 0f, 0f, rr.width, rr.height);
        Rect mr = GetWebRect("#mm-min");
        VisualElement minBtn = UiKit.Div(null, box);
        Abs(minBtn, mr.x - rr.x, mr.y - rr.y, mr.width, mr.height);
        WHover(minBtn, "mm_min", "mm_min_h");
        minBtn.tooltip = "Küçük haritayı gizle / göster";

        serverLabel = WTxtAt("#mm-info", box, rr, "");
        zoneT = WTxtAt("#mm-zone", box, rr, "");

        Rect mmir = GetWebRect("#mm");
        mmMap = UiKit.Div(null, box);
        Abs(mmMap, mmir.x - rr.x, mmir.y - rr.y, mmir.width, mmir.height);
        mmMap.style.overflow = Overflow.Hidden;
        // A radius of half the width makes the map round when the rectangle is square.
        mmMap.style.borderTopLeftRadius = mmMap.style.borderTopRightRadius =
            mmMap.style.borderBottomLeftRadius = mmMap.style.borderBottomRightRadius = mmir.width / 2f;
        mmMap.style.backgroundColor = UiKit.Hex("#1a1208");
        mmImg = new Image() { scaleMode = ScaleMode.StretchToFill, pickingMode = PickingMode.Ignore };
        mmImg.style.position = Position.Absolute;
        mmMap.Add(mmImg);
        mmDots = UiKit.Div(null, mmMap);
        Abs(mmDots, 0f, 0f, mmir.width, mmir.height);
        mmDots.pickingMode = PickingMode.Ignore;
        mmArrow = new MmArrow();
        // The 16×16 arrow is centred by offsetting it 8 px from the middle.
        Abs(mmArrow, mmir.width / 2f - 8f, mmir.height / 2f - 8f, 16f, 16f);
        mmMap.Add(mmArrow);
        // The ring image is added to box after mmMap, so it draws over the circular map.
        WImg("mm_ring", box, mmir.x - rr.x, mmir.y - rr.y, mmir.width, mmir.height);
        UiKit.Click(mmMap, () => Toggle("map"));
        mmMap.tooltip = "Harita (M)";

        // alt satır: konum ve saat
        posT = WTxtAt("#mm-c", box, rr, "");
        Rect cok = GetWebRect("#mm-clock");
        VisualElement clock = UiKit.Div(null, box);
        Abs(clock, cok.x - rr.x, cok.y - rr.y, cok.width, cok.height);
        clock.style.flexDirection = FlexDirection.Row;
        clock.style.justifyContent = Justify.Center;
        clock.style.alignItems = Align.Center;
        clock.tooltip = "Oyun saati (Türkiye saati)";
        Texture2D clockIcon = LoadWebTexture("mm_clock");  // saat ikonu; yoksa yalnız metin
        // Without the icon texture the clock row shows only its text; the icon is drawn at half
        // the texture's pixel size.
        if (clockIcon)
        {
            var ico = new VisualElement() { pickingMode = PickingMode.Ignore };
            ico.style.width = clockIcon.width / 2f;
            ico.style.height = clockIcon.height / 2f;
            ico.style.backgroundImage = new StyleBackground(clockIcon);
            ico.style.marginRight = -2f;
            clock.Add(ico);
        }
        clockT = WTxt("#mm-clock", clock, "", TextAnchor.MiddleLeft);
        // Relative position lets the label flow after the icon inside the centred row.
        clockT.style.position = Position.Relative;   // flex kabının içinde akar
        clockT.tooltip = "Oyun saati (Türkiye saati)";

        // katlanabilir: butonla harita ve bilgi satırları gizlenir, zemin kısalır
        VisualElement[] foldEls = { serverLabel, zoneT, mmMap, posT, clock };
        bool folded = false;
        // The background and ring are looked up by name inside box, and the fold click uses them
        // directly.
        VisualElement bg = box.Q("bk_mm");
        VisualElement ring = box.Q("bk_mm_ring");
        UiKit.Click(minBtn, () =>
        {
            // The folded flag is captured by the lambda, so each minimap keeps its own state
            // between clicks.
            folded = !folded;
            foreach (VisualElement e in foldEls) UiKit.Show(e, !folded);
            UiKit.Show(ring, !folded);
            // Folding forces a height of 60 and a zero top slice; unfolding clears the inline
            // height with the Null keyword.
            bg.style.height = folded ? new StyleLength(60f) : new StyleLength(StyleKeyword.Null);
            if (folded) bg.style.unitySliceTop = 0;
        });
    }

    /// <summary>Seçili oyuncu/NPC kartı: isim, seviye, can çubuğu ve aksiyon butonları.</summary>
    private void BuildTarget()
    {
        Rect tr = GetWebRect(".target");
        TargetWindow = UiKit.Div(null, root);
        TargetWindow.pickingMode = PickingMode.Position;
        TargetWindow.style.position = Position.Absolute;
        // Left at 50% plus a translate of -50% centres the card horizontally whatever its width;
        // only top comes from the design rectangle.
        TargetWindow.style.top = tr.y; TargetWindow.style.left = Length.Percent(50f);
        TargetWindow.style.translate = new Translate(Length.Percent(-50f), 0f);
        TargetWindow.style.minWidth = 300f;
        TargetWindow.style.alignItems = Align.Stretch;

        Rect nr = GetWebRect("#t-nm");
        // The name's offset inside the card is used as symmetric padding on both sides.
        float dx = nr.x - tr.x, dy = nr.y - tr.y;
        TargetWindow.style.paddingLeft = TargetWindow.style.paddingRight = dx;
        TargetWindow.style.paddingTop = TargetWindow.style.paddingBottom = dy;
        WSkin(TargetWindow, "tgt", 20f);

        tgtN = WTxt("#t-nm", TargetWindow);
        tgtN.style.height = nr.height;
        Rect lr = GetWebRect("#t-lvl");
        tgtL = WTxt("#t-lvl", TargetWindow);
        tgtL.style.height = lr.height;

        // can çubuğu
        Rect br = GetWebRect(".target .gbar");
        VisualElement bar = UiKit.Div(null, TargetWindow);
        bar.style.height = br.height;
        // The margin places the bar at its design y below the name and level rows. For example,
        // with nr.y = 20, heights 18 and 14, and br.y = 58, the margin is 6.
        bar.style.marginTop = br.y - (nr.y + nr.height + lr.height);
        bar.pickingMode = PickingMode.Ignore;
        WSkin(bar, "tgt_bar", 4f);
        VisualElement bi = UiKit.Div(null, bar);   // çerçevenin 1 px içi
        bi.style.position = Position.Absolute;
        bi.style.left = 1f; bi.style.top = 1f;
        bi.style.bottom = 1f;
        bi.style.right = 1f;
        bi.pickingMode = PickingMode.Ignore;
        // Unlike MakeBar, this bar starts at width 0, and its clip container gets no width here.
        tgtBar = new Bar() { Width = 0f };
        VisualElement clip = UiKit.Div(null, bi);
        clip.style.position = Position.Absolute;
        clip.style.left = 0f; clip.style.top = 0f; clip.style.bottom = 0f;
        clip.style.overflow = Overflow.Hidden;   // dolgu sağdan kırpılır
        VisualElement fill = UiKit.Div(null, clip);
        fill.style.position = Position.Absolute;
        fill.style.left = 0f; fill.style.top = 0f; fill.style.bottom = 0f;
        fill.pickingMode = PickingMode.Ignore;
        WSkin(fill, "tgt_hp", 3f);
        // The Bar's fill is the cropping container; tgtBox keeps the skinned element inside it.
        tgtBar.fill = clip;
        tgtBox = fill;
        tgtT = WTxt("#t-hpt", bar);
        tgtT.style.position = Position.Absolute;
        tgtT.style.left = 0f; tgtT.style.right = 0f; tgtT.style.top = 0f; tgtT.style.bottom = 0f;

        // aksiyon butonları
        tgtAct = UiKit.Div(null, TargetWindow);
        tgtAct.style.flexDirection = FlexDirection.Row;
        tgtAct.style.justifyContent = Justify.Center;
        tgtAct.style.flexWrap = Wrap.Wrap;
        // The margin is derived the same way, from the gap between the bar's bottom and the button
        // row's design y.
        tgtAct.style.marginTop = GetWebRect(".t-act .btn").y - (br.y + br.height);
        UiKit.Show(TargetWindow, false);
    }

    /// <summary>Hover'lı, metne göre boyutlanan buton.</summary>
    private VisualElement WebBtn(string text, VisualElement parent, Action fn, string sel = ".t-act .btn")
    {
        VisualElement btn = UiKit.Div(null, parent);
        btn.pickingMode = PickingMode.Position;
        // Fixed padding plus no-wrap text makes the button as wide as its label.
        btn.style.paddingLeft = btn.style.paddingRight = 10f;
        btn.style.paddingTop = btn.style.paddingBottom = 5f;
        WHover(btn, "btn", "btn_h", 5f);
        VisualElement lbl = WTxt(sel, btn, text);
        lbl.style.position = Position.Relative;
        lbl.style.whiteSpace = WhiteSpace.NoWrap;
        // The click sound plays before the callback runs.
        UiKit.Click(btn, () => { KAudio.Instance?.Play("click", 0.5f, 1f, 40f); fn(); });
        return btn;
    }

    // ─── Kısayol çubuğu ────────────────────────────────────────────
    private string HbKey => "kz_hotbar_" + Game.myName;

    private void LoadHotbar()
    {
        // The vertical layout flag is a global preference, while the slot keys use the per-player
        // key.
        hbVert = PlayerPrefs.GetInt("kz_hbv", 0) == 1;
        string[] raw = PlayerPrefs.GetString(HbKey, "").Split(',');
        // A layout is valid only with exactly 7 slots, each empty or a DefaultHotbar key, and no
        // repeated non-empty key. So "a,,b,,,," is kept, while "a,a,,,,," or a missing entry falls
        // back to the defaults.
        bool valid = raw.Length == 7 && raw.All(k => k == "" || KArgs.Contains(DefaultHotbar, k)) &&
            raw.Where(k => k != "").Distinct().Count() == raw.Count(k => k != "");
        // Empty slots become null; the default array is cloned so later edits to hbar never change
        // DefaultHotbar.
        hbar = valid ? raw.Select(k => k != "" ? k : null).ToArray() : (string[])DefaultHotbar.Clone();
    }

    private void SaveHotbar()
    {
        // Null slots are written as empty strings, which LoadHotbar reads back as null.
        PlayerPrefs.SetString(HbKey, string.Join(",", hbar.Select(k => k ?? "")));
    }
}
