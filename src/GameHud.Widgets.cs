using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;

public partial class GameHud : MonoBehaviour
{
    // ── in-DOM pieces: every rectangle is a CSS element; only glyphs get rasterised ──────
    // One skin child behind everything; with a fade the previous skin stays painted and
    // fades out while the new one fades in, so a fade never has a blank frame.
    static void WSkin(VisualElement e, string name, float edge = 0, float fade = 0)
    {
        VisualElement old = null;
        // Only the first "_wsk" child counts, and WSkin keeps at most one of them per element.
        foreach (var c in e.hierarchy.Children()) if (c.name == "_wsk") { old = c; break; }
        VisualElement sk = null;
        Texture2D tex = string.IsNullOrEmpty(name) ? null : LoadWebTexture(name);
        if (tex)
        {
            Vector4 pad = GetWebPadding(name);
            sk = new VisualElement { name = "_wsk", pickingMode = PickingMode.Ignore };
            sk.style.position = Position.Absolute;
            // Negative insets let the skin spill past the element by its authored padding, so a
            // glow or shadow in the texture sits outside the box.
            sk.style.left = -pad.x; sk.style.top = -pad.y; sk.style.right = -pad.z; sk.style.bottom = -pad.w;
            sk.style.backgroundImage = new StyleBackground(tex);
            // The slice is measured in texture pixels at twice the display size, so it is doubled
            // and unitySliceScale is set to 0.5. For example, pad.x 3 with edge 4 gives a left
            // slice of 14 texture pixels, drawn 7 units wide.
            if (edge > 0) { sk.style.unitySliceLeft = Mathf.RoundToInt((pad.x + edge) * 2); sk.style.unitySliceTop = Mathf.RoundToInt((pad.y + edge) * 2); sk.style.unitySliceRight = Mathf.RoundToInt((pad.z + edge) * 2); sk.style.unitySliceBottom = Mathf.RoundToInt((pad.w + edge) * 2); sk.style.unitySliceScale = 0.5f; }
            sk.userData = name;
        }
        // Without a fade, or before the element is attached to a panel, the swap is instant.
        // Tweening a detached element would also read an unresolved opacity.
        if (fade <= 0 || e.panel == null) { old?.RemoveFromHierarchy(); if (sk != null) e.hierarchy.Insert(0, sk); return; }
        // Removing a leftover "_wsk_old" first means a third swap that comes in mid-fade never
        // leaves two stale skins stacked up.
        foreach (var o in e.hierarchy.Children().ToList()) if (o.name == "_wsk_old") o.RemoveFromHierarchy();
        int idx = 0;
        if (old != null)
        {
            // The old skin is renamed so SkinName and the next WSkin call see only the incoming
            // skin. The new skin goes just after the old one, which puts it on top while both are
            // painted.
            old.name = "_wsk_old"; idx = e.hierarchy.IndexOf(old) + 1;
            var o0 = old.resolvedStyle.opacity;
            // The fade starts from the opacity the old skin already has, so a skin caught
            // mid-fade-in does not jump to full before fading out.
            UiKit.Tween(old, fade, k => old.style.opacity = o0 * (1 - k), old.RemoveFromHierarchy);
        }
        // The new skin starts at opacity 0 and is already in place, so some skin is painted on
        // every frame of the crossfade.
        if (sk != null) { sk.style.opacity = 0; e.hierarchy.Insert(idx, sk); UiKit.Tween(sk, fade, k => sk.style.opacity = k); }
    }
    static void WHover(VisualElement e, string normal, string hover, float edge = 0, System.Func<bool> on = null, string onSkin = null)
    {
        var a = new HoverState { Condition = on, onSkin = onSkin, hover = hover, normal = normal, Element = e, edge = edge, first = true };
        a.ApplySkin(false);
        a.Element.RegisterCallback<PointerEnterEvent>(a.OnPointerEnter);
        a.Element.RegisterCallback<PointerLeaveEvent>(a.OnPointerLeave);
        // userData is replaced with the skin-apply delegate, so anything this element stored in
        // userData before is lost.
        a.Element.userData = new Action<bool>(a.ApplySkin);   // hosts re-run after action rebuilds
    }
    static string SkinName(VisualElement e) { foreach (var c in e.hierarchy.Children()) if (c.name == "_wsk") return c.userData as string; return null; }

    // The game's colour tokens: `rgba(r,g,b,a)` with 0-255 channels, or a hex literal.
    static Color CssCol(string s)
    {
        if (string.IsNullOrEmpty(s)) return Color.white;
        // Channels are 0-255 and alpha is already 0-1, so "rgba(255,128,0,.5)" gives (1, 0.502, 0,
        // 0.5). If there are three components, alpha defaults to 1.
        var m = Regex.Match(s, @"rgba?\(([^)]*)\)");
        if (m.Success)
        {
            var p = m.Groups[1].Value.Split(',');
            // A malformed number here throws a FormatException instead of falling back to white.
            float F(int i) => float.Parse(p[i].Trim(), CultureInfo.InvariantCulture);
            return new Color(F(0) / 255, F(1) / 255, F(2) / 255, p.Length > 3 ? F(3) : 1);
        }
        // An empty, null or unparseable token gives white, never a throw.
        if (!ColorUtility.TryParseHtmlString(s, out var c)) return Color.white;
        return c;
    }
    // The game's `text-shadow` comes in several layers, but the runtime's `textShadow` is ONE
    // layer: three or more opaque 1px unblurred layers (an outline) become one soft shadow,
    // otherwise the last blurred layer (or the first one) is used.
    static void CssShadow(VisualElement l, string ts)
    {
        // An empty shadow clears both the outline and the shadow, so a style reused on the label
        // doesn't carry over its old shadow.
        if (string.IsNullOrEmpty(ts)) { l.style.unityTextOutlineWidth = 0; l.style.textShadow = StyleKeyword.None; return; }
        int opaqueDrops = 0; TextShadow? chosen = null;
        foreach (Match m in RX_SHADOW.Matches(ts))
        {
            var c = CssCol(m.Groups[1].Value);
            float x = float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            float y = float.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
            float blur = m.Groups[4].Success ? float.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture) : 0;
            // An unblurred layer whose |x|+|y| is exactly 1 counts as an outline piece, so 1,0 and
            // 0,-1 count but 1,1 (sum 2) does not. Any other layer replaces the choice only while
            // nothing is chosen yet or when it is blurred, so the last blurred layer wins and
            // otherwise the first one stays.
            if (blur == 0 && (Mathf.Abs(x) + Mathf.Abs(y)) == 1 && c.a > .9f) opaqueDrops++;      // the opaque outline shape
            else if (chosen == null || blur > 0) chosen = new TextShadow { offset = new Vector2(x, y), blurRadius = blur, color = c };
        }
        // Three or more one-pixel opaque layers form an outline, and one textShadow layer can't
        // draw it. They are replaced by a single soft black drop of 0,1 with blur 2, and any
        // blurred layer picked up in the loop is dropped.
        if (opaqueDrops >= 3) l.style.textShadow = new TextShadow { offset = new Vector2(0, 1), blurRadius = 2, color = Color.black };
        else if (chosen != null) l.style.textShadow = chosen.Value;
    }
    /// <summary>
    /// Any family that isn't Baloo or Cinzel, including an empty one, falls back to nunito.
    /// </summary>
    static string FontFam(string ff) => ff.StartsWith("Baloo") ? "baloo" : ff.StartsWith("Cinzel") ? "cinzel" : "nunito";
    // The family/weight/size/colour/spacing/shadow a styles.css rule sets on one of this
    // panel's texts.
    static void WStyle(VisualElement l, string sel)
    {
        // An unknown selector leaves the label as it is and applies no default styles.
        var s = GetGeoEntry(sel); if (s == null) return;
        UiKit.Fonts(l, FontFam(KData.Str(s["ff"], "")), (int)KData.Num(s["fw"], 600f));
        l.style.fontSize = KData.Num(s["fs"], 14f);
        l.style.color = CssCol(KData.Str(s["col"], ""));
        // Letter spacing is set only when nonzero, so an inherited spacing is kept when the rule
        // has none.
        float ls = KData.Num(s["ls"], 0); if (ls != 0) l.style.letterSpacing = ls;
        if (KData.Str(s["st"], "") == "italic") l.style.unityFontStyleAndWeight = FontStyle.Italic;
        CssShadow(l, KData.Str(s["ts"], ""));
    }

    // A styles.css-coloured text, pickingMode Ignore so a clickable HUD
    // button keeps receiving events; padding and margins zeroed too so the line box is the
    // text's own height.
    static Label WTxt(string sel, VisualElement parent, string text = "", TextAnchor align = TextAnchor.MiddleLeft)
    {
        var l = new Label(text ?? "") { enableRichText = true, pickingMode = PickingMode.Ignore };
        l.AddToClassList("kt"); l.AddToClassList("wt");
        WStyle(l, sel);
        l.style.unityTextAlign = align;
        l.style.paddingLeft = l.style.paddingRight = l.style.paddingTop = l.style.paddingBottom = 0;
        l.style.marginLeft = l.style.marginRight = l.style.marginTop = l.style.marginBottom = 0;
        parent?.Add(l); return l;
    }
    // Absolutely placed at its rect inside `box`, nowrap; `i` indexes a
    // selector that matches several rules (e.g. `.sig-lvl` + `.sig-lvl.bot`).
    static Label WTxtAt(string sel, VisualElement parent, Rect box, string text = "", TextAnchor align = TextAnchor.MiddleLeft, int i = 0)
    {
        var l = WTxt(sel, parent, text, align);
        var r = GetWebRect(sel, i);
        // The label is placed relative to `box`'s origin, so `box` must be in the same coordinate
        // space that GetWebRect returns.
        Abs(l, r.x - box.x, r.y - box.y, r.width, r.height);
        l.style.whiteSpace = WhiteSpace.NoWrap;
        return l;
    }

    // tools.WT: a free-floating coloured text, the way most hud rows are built
    static Label WT(VisualElement p, string text, float size = 14.868f, int weight = 600, Color? col = null, string fam = "nunito")
    {
        var l = new Label(text ?? "") { enableRichText = true, pickingMode = PickingMode.Ignore };
        l.AddToClassList("kt"); l.AddToClassList("wt");
        UiKit.Fonts(l, fam, weight);
        l.style.fontSize = size; l.style.color = col ?? InkColor;
        l.style.whiteSpace = WhiteSpace.Normal;
        l.style.marginLeft = l.style.marginRight = l.style.marginTop = l.style.marginBottom = 0;
        l.style.paddingLeft = l.style.paddingRight = l.style.paddingTop = l.style.paddingBottom = 0;
        p?.Add(l); return l;
    }

    // box-model shorthands (css padding/margin/border shorthands)
    static void Pad(VisualElement e, float t, float r, float b, float l) { e.style.paddingTop = t; e.style.paddingRight = r; e.style.paddingBottom = b; e.style.paddingLeft = l; }
    static void Mar(VisualElement e, float t, float r, float b, float l) { e.style.marginTop = t; e.style.marginRight = r; e.style.marginBottom = b; e.style.marginLeft = l; }
    static void Border(VisualElement e, float w, Color c, float rad = 0)
    {
        e.style.borderTopWidth = e.style.borderRightWidth = e.style.borderBottomWidth = e.style.borderLeftWidth = w;
        e.style.borderTopColor = e.style.borderRightColor = e.style.borderBottomColor = e.style.borderLeftColor = c;
        if (rad > 0) { e.style.borderTopLeftRadius = e.style.borderTopRightRadius = e.style.borderBottomRightRadius = e.style.borderBottomLeftRadius = rad; }
    }

    // tools.Row: flex row, items centered, justified by `j`
    static VisualElement Row(VisualElement p, Justify j = Justify.FlexStart)
    {
        var e = UiKit.Div(null, p);
        e.style.flexDirection = FlexDirection.Row;
        e.style.alignItems = Align.Center; e.style.justifyContent = j;
        e.pickingMode = PickingMode.Ignore; return e;
    }

    // One .stat row from the info panel: the label then a gold right-aligned value,
    // separated by a 1px rule in the partly transparent line colour.
    VisualElement WStatRow(VisualElement p, string a, string b)
    {
        var r = Row(p, Justify.SpaceBetween);
        Pad(r, 5, 2, 5, 2);
        r.style.borderBottomWidth = 1; r.style.borderBottomColor = LINE15;
        WT(r, a, 14.868f, 600, null, "nunito");
        var v = WT(r, b, 14.868f, 900, GoldHighlight, "nunito");
        v.style.unityTextAlign = TextAnchor.MiddleRight;
        return r;
    }
    Label WInfo(VisualElement p, string t) => WT(p, t, 14.868f, 600, null, "nunito");
    Label WNote(VisualElement p, string t) { var l = WT(p, t, 12.744f, 600, MUTED, "nunito"); l.style.unityTextAlign = TextAnchor.UpperCenter; l.style.marginTop = 8; return l; }

    // styles.css `.psel h4`: a Baloo spaced gold label + a fading gold rule
    Label WSubH(VisualElement p, string t)
    {
        var r = Row(p); Mar(r, 12, 0, 4, 0);
        var l = WT(r, t, 14.868f, 500, GOLD, "baloo");
        l.style.letterSpacing = 1; l.style.textShadow = OutlineShadow; l.style.flexShrink = 0;
        var line = UiKit.Div(null, r); line.pickingMode = PickingMode.Ignore;
        line.style.flexGrow = 1; line.style.height = 1; line.style.marginLeft = 10;
        line.style.backgroundImage = new StyleBackground(HGrad(Rgba(217, 181, 106, .45f), Rgba(217, 181, 106, 0)));
        return l;
    }

    // A quoted line in its own skinned box (styles.css `.say` sheet)
    Label WSay(VisualElement p, string t)
    {
        var b = UiKit.Div(null, p); b.pickingMode = PickingMode.Ignore;   // styles.css `.say p`
        Pad(b, 8, 10, 8, 10); Mar(b, 6, 0, 10, 0);
        WSkin(b, "say", 4);
        var l = WT(b, t, 13.806f, 600, null, "nunito");
        l.style.whiteSpace = WhiteSpace.Normal; return l;
    }

    VisualElement WBtn(VisualElement p, string text, Action fn, bool ghost = false, bool sm = false, bool enabled = true)
    {
        string sel = ghost ? "btn_gh" : "btn";
        var b = UiKit.Btn(text, sel, fn, p, sm ? "sm" : null);
        // The whole button stays at full opacity so its disabled skin draws solid, and only the
        // children are dimmed to half.
        if (!enabled) { b.SetEnabled(false); UiKit.Skin(b, sel + ":dis"); b.style.opacity = 1; foreach (var x in b.Children()) x.style.opacity = 0.5f; }
        return b;
    }

    // ── draggability (web utils.js webDrag): a saved position per `key` is restored after
    // the host's layout pass; the handle's pointer events drive the drag, and a click
    // without travel falls through to `reset`.
    static void WebDrag(VisualElement box, VisualElement handle, string key, Action reset,
        Func<VisualElement, bool> skip = null)
    {
        var a = new DragState { box = box, skip = skip, key = key, reset = reset, handle = handle };
        if (PlayerPrefs.HasKey(a.key))
        {
            var b = new DragRestore { Panel = a };
            var v = PlayerPrefs.GetString(b.Panel.key).Split(',');
            // The position is restored only when the saved value is exactly two invariant-culture
            // floats. Anything else is ignored and the box keeps its default spot.
            if (v.Length == 2 && float.TryParse(v[0], NumberStyles.Float, CultureInfo.InvariantCulture, out b.StartX)
                && float.TryParse(v[1], NumberStyles.Float, CultureInfo.InvariantCulture, out b.StartY))
                b.Panel.box.schedule.Execute(b.ApplyPosition);                // after the host's layout pass
        }
        a.handle.pickingMode = PickingMode.Position;
        // Drag state starts empty, so the first move before any press does nothing.
        a.from = null; a.start = default; a.moved = false;
        a.handle.RegisterCallback<PointerDownEvent>(a.OnPointerDown);
        a.handle.RegisterCallback<PointerMoveEvent>(a.OnPointerMove);
        a.handle.RegisterCallback<PointerUpEvent>(a.OnPointerUp);
    }

    // tools.vGrad: cached 1×64 vertical gradient
    static Texture2D VGrad(Color a, Color b, Color? mid = null, float at = 0.5f)
    {
        // The cache key is built from the colours' string forms, so colours that differ only below
        // their printed precision share one texture.
        var key = $"{a}{b}{mid}{at}";
        // An entry whose texture has been destroyed fails the Unity bool check and is rebuilt.
        if (gradCache.TryGetValue(key, out var t) && t) return t;
        t = new Texture2D(1, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        for (int y = 0; y < 64; y++)
        {
            // v runs from 1 at the bottom row (y=0) to 0 at the top row (y=63), so `a` ends up
            // drawn at the top.
            float v = 1f - y / 63f;   // y is from the bottom; flip
            // With `mid`, a fills the range up to `at` and then blends to b. At at=0.5, the row
            // with v=0.25 is halfway between a and mid.
            Color c = mid == null ? Color.Lerp(a, b, v) : (v < at ? Color.Lerp(a, mid.Value, v / at) : Color.Lerp(mid.Value, b, (v - at) / (1f - at)));
            t.SetPixel(0, y, c);
        }
        t.Apply(); gradCache[key] = t; return t;
    }

    // A generic box: background, border, radius. Sized by the host.
    static VisualElement WBoxEl(VisualElement p, Color? bg, Color? border, float radius = 4, float bw = 1)
    {
        var e = UiKit.Div(null, p);
        e.pickingMode = PickingMode.Ignore;
        if (bg != null) e.style.backgroundColor = bg.Value;
        if (border != null) Border(e, bw, border.Value, radius);
        else if (radius > 0) e.style.borderTopLeftRadius = e.style.borderTopRightRadius = e.style.borderBottomRightRadius = e.style.borderBottomLeftRadius = radius;
        return e;
    }

    // Vertical (top→bottom) gradient background — tools.vGrad.
    static void BgGrad(VisualElement e, Color a, Color b)
    {
        e.style.backgroundImage = new StyleBackground(VGrad(a, b));
        // The background colour is cleared so the gradient's alpha shows what lies beneath it,
        // with no solid fill under it.
        e.style.backgroundColor = StyleKeyword.Null;
    }

    // tools.rgba: 0-255 channels + a float alpha
    static Color Rgba(float r, float g, float b, float a = 1) => new Color(r / 255f, g / 255f, b / 255f, a);

    // The character-class crest: the class badge texture scaled into a `size` square
    // (the padding is authored against a 22px box).
    static VisualElement ClassBadge(VisualElement p, string cls, float size)
    {
        var box = UiKit.Div(null, p);
        box.pickingMode = PickingMode.Ignore;
        box.style.width = size; box.style.height = size; box.style.flexShrink = 0;
        var tex = LoadWebTexture("badge_" + cls);
        // With no texture the box still holds its square, so the rows around it keep their layout.
        if (!tex) return box;
        // The badge padding is authored against a 22px box, so it is scaled by size/22. At size
        // 44, a 2px pad becomes 4.
        Vector4 pad = GetWebPadding("badge_" + cls); float s = size / 22f;
        var g = new VisualElement { pickingMode = PickingMode.Ignore };
        g.style.position = Position.Absolute;
        g.style.left = -pad.x * s; g.style.top = -pad.y * s; g.style.right = -pad.z * s; g.style.bottom = -pad.w * s;
        g.style.backgroundImage = new StyleBackground(tex);
        box.Add(g);
        return box;
    }

    // options.jsx <Opt>: a full-width option row with hover skin; a click runs `fn`.
    VisualElement WOpt(VisualElement p, bool sel, Action fn)
    {
        var a = new OptionState { IsSelected = sel, OnClick = fn };
        a.Root = UiKit.Div(null, p);                     // styles.css `.opt` — full width, flex
        a.Root.pickingMode = PickingMode.Position;
        a.Root.style.flexDirection = FlexDirection.Row; a.Root.style.alignItems = Align.Center; a.Root.style.justifyContent = Justify.Center;
        Pad(a.Root, 9, 6, 9, 6);
        a.UpdateVisual(false);
        a.Root.RegisterCallback<PointerEnterEvent>(a.OnPointerEnter);
        a.Root.RegisterCallback<PointerLeaveEvent>(a.OnPointerLeave);
        UiKit.Click(a.Root, a.Click);
        return a.Root;
    }

    // ── .choice-grid: the CLASS / RACE chooser's 2-column card grid ───────────────────
    static VisualElement ChoiceGrid(VisualElement p)
    {
        var g = UiKit.Div(null, p);
        g.style.flexDirection = FlexDirection.Row; g.style.flexWrap = Wrap.Wrap;
        g.pickingMode = PickingMode.Ignore; return g;
    }
    // `cols` cards per row with a `gap` between them; in the end each card grows from a
    // basis that lets `cols` cards fit a row but not one more, so the cards of a row share its
    // width equally.
    static void GridCell(VisualElement c, int i, int cols = 2, float gap = 8)
    {
        c.style.width = Length.Percent(100f / cols); c.style.flexGrow = 0; c.style.flexShrink = 0;
        c.style.width = new Length(100f / cols, LengthUnit.Percent);
        c.style.marginBottom = gap;
        // The last card of each row gets no right margin, so the gaps don't push the row past 100%
        // and force a wrap.
        if (i % cols != cols - 1) c.style.marginRight = gap;
        // This final step overrides the percent widths set just above: every card grows from a
        // basis wide enough that one card more than `cols` wraps, so the cards in a row share its
        // width equally after the gaps.
        c.style.width = StyleKeyword.Auto; c.style.flexBasis = Length.Percent(100f / (cols + 0.5f)); c.style.flexGrow = 1;
    }
}
