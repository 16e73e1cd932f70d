/*
 * Turns an element's CSS-like background, box-shadow, border-image, outline, mask and filter
 * values into cached paint data, then draws that data as meshes. Resolve reads each property from
 * the inline map or from the element's own custom properties and builds a signature string. It
 * reparses only when that signature changes, and stores the result in a static dictionary keyed by
 * element. The first Data for an element hooks Draw into generateVisualContent and registers
 * attach and detach callbacks, which drop the entry and later rebuild it. Draw paints the layers
 * in a fixed order, using generated gradient and shadow textures that are memoised in a shared
 * cache keyed by their inputs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// 스타일드 페인팅: 배경 그라디언트/url, box-shadow, border-image, outline, mask.
/// 전부 DomElement.generateVisualContent 하나에서 그린다.
/// var()는 값 텍스트에서 먼저 풀어서 읽는다.
/// </summary>
public static class KPaint
{
    /// <summary>
    /// Per-element paint state. Resolve fills it (ApplyFilter fills the glow part) and Draw reads
    /// it. Signature lets Resolve skip reparsing, and painted=false keeps the entry while Draw
    /// paints nothing for it.
    /// </summary>
    public class Data
    {
        public List<Grad> Backgrounds;  // 겹침, [0]이 맨 앞.
        public List<Shadow> shadows;
        public string bimgUrl;          // border-image url
        public float bslice;
        public float BorderWidth = -1f; // 0 이하 = border-width로
        public bool bfill;
        public string outline;
        public float outlineOffset;
        public string mask;             // url 또는 "gradient"
        public string maskSize, maskPos;
        public bool maskExclude;
        /// <summary>
        /// conicTurn is added in degrees to each conic gradient's start angle. bgShiftX is a
        /// percentage: it moves the front layer's tail position and shifts mask gradient sampling.
        /// </summary>
        public float conicTurn; public float bgShiftX, bgShiftY;
        public string bgPos, bgSize;
        /// <summary>
        /// Per-layer background-position, -size and -repeat entries, split at top-level commas.
        /// Fill reads entry min(layer, count-1), so a shorter list reuses its last entry for the
        /// remaining layers.
        /// </summary>
        public List<string> lpos, lsize, lrep;
        /// <summary>
        /// Colour and radius taken from a zero-offset drop-shadow filter. Mask draws an enlarged
        /// copy of a vector mask in this colour behind the mask.
        /// </summary>
        public Color? glow;
        public float glowR;
        /// <summary>
        /// False after a Resolve that found nothing to paint; Draw then returns without drawing,
        /// but the entry and its hooks stay.
        /// </summary>
        public bool painted;
        public string Signature;
    }

    /// <summary>
    /// One box-shadow layer, with lengths in pixels. Draw sends it to OuterShadow or InsetShadow
    /// depending on inset.
    /// </summary>
    public class Shadow
    {
        public float OffsetX, OffsetY, blur, spread;
        public Color col;
        public bool inset;
    }

    /// <summary>
    /// pos stays NaN when the stop text has no position, and StopPositions then spreads it evenly.
    /// InPx marks a pixel position that is later divided by the gradient length.
    /// </summary>
    public class Stop { public Color Tint; public float pos = float.NaN; public bool InPx; }

    /// <summary>
    /// One background layer. For gradients, key is the full layer text and names the cached
    /// texture. url holds the image url for 'u' layers, but for gradient layers it holds the
    /// trailing "position / size" text that Fill reads.
    /// </summary>
    public class Grad
    {
        public char kind;               // l=linear r=radial c=conic u=url s=solid
        public float angle = 180f;      // deg, CSS: 0=up, 90=right
        public string toSide;           // "to " 뒤의 "top left"
        /// <summary>
        /// Radial size keyword. RadialTex only checks whether it starts with "closest" and whether
        /// it ends with "corner".
        /// </summary>
        public string size = "farthest-corner";
        /// <summary>
        /// Gradient centre as a 0..1 fraction of the box, or in pixels when cxPx or cyPx is set.
        /// </summary>
        public float CenterX = 0.5f, CenterY = 0.5f;
        public bool circle;
        public bool cxPx, cyPx;
        /// <summary>
        /// Explicit radial radius in px. The value -1 means the radius is derived from the size
        /// keyword and the centre.
        /// </summary>
        public float radius = -1f;
        public bool repeating;
        public List<Stop> stops = new List<Stop>();
        public string key, url;
        public Color solid;
        public bool isSolid;
    }

    /// <summary>
    /// Paint data per element. An entry exists from NewData until the element detaches from its
    /// panel.
    /// </summary>
    static readonly Dictionary<DomElement, Data> data = new Dictionary<DomElement, Data>();
    static readonly Dictionary<string, Texture2D> texCache = new Dictionary<string, Texture2D>();

    /// <summary>
    /// Returns null when the element has no paint data yet or has been detached.
    /// </summary>
    public static Data GetPaint(DomElement e) => data.TryGetValue(e, out var d) ? d : null;

    /// <summary>
    /// Recomputes e's paint data from its style and inline values, and requests a repaint. When the
    /// combined signature equals the last one, it returns after only the repaint request.
    /// </summary>
    public static void Resolve(DomElement e)
    {
        var own = e.Style.own;

        // Inline inl1, then inl2, win when present; otherwise the custom property k is read from
        // own. For background keys, an inline value without a gradient returns null instead of
        // falling through. So inline "background: url(a.png)" yields no background layer here,
        // even when --k-bg is set.
        string pick(string k, string inl1, string inl2)
        {
            if (e.inline != null)
            {
                // background/background-image는 그라디언트가 들어있을 때만 인라인이 이긴다
                if (inl1 != null && e.inline.TryGetValue(inl1, out var a))
                    return inl1.StartsWith("background") && !a.Contains("gradient(") ? null : a;
                if (inl2 != null && e.inline.TryGetValue(inl2, out var b))
                    return inl2.StartsWith("background") && !b.Contains("gradient(") ? null : b;
            }
            return k != null && own.TryGetValue(k, out var v) ? v : null;
        }
        var bg = pick("--k-bg", "background", "background-image");
        var bsh = pick("--k-shadow", "box-shadow", null);
        var bbi = pick("--k-bimg", "border-image", null);
        var bol = pick("--k-outline", "outline", null);
        var boff = pick("--k-outline-offset", "outline-offset", null);
        // The mask image comes from --k-mask or the image longhands first. The shorthands are
        // tried, with no custom-property fallback, only when that lookup gives null.
        var msk = pick("--k-mask", "-webkit-mask-image", "mask-image") ?? pick(null, "-webkit-mask", "mask");
        var fil = pick("--k-filter", "filter", null);

        // Joins every input that affects parsing, so a change in any of them forces a reparse.
        // Missing values become empty segments. var() references are expanded afterwards, so a
        // changed variable also changes the signature.
        var sig = bg + "|" + bsh + "|" + bbi + "|" + bol + "|" + boff + "|" + msk + "|" + fil + "|" + e.Style.own.GetValueOrDefault("--k-mask-size") + "|" + e.Style.own.GetValueOrDefault("--k-mask-composite") + "|" + e.Style.own.GetValueOrDefault("--k-bgpos")
                  + "|" + Inline(e, "background-position") + "|" + Inline(e, "background-size") + "|" + e.Style.own.GetValueOrDefault("--k-bgsize")
                  + "|" + Inline(e, "background-repeat") + "|" + e.Style.own.GetValueOrDefault("--k-bgrep")
                  + "|" + Inline(e, "-webkit-mask-size") + "|" + Inline(e, "mask-size");
        if (sig.Contains("var(")) sig = KStyle.ResolveVars(e, sig);
        data.TryGetValue(e, out var prev);
        // The signature is unchanged, so the parsed data is reused and only a repaint is
        // requested.
        if (prev != null && prev.Signature == sig) { e.MarkDirtyRepaint(); return; }
        // Decides whether custom painting is needed. A background counts only if it has a gradient
        // or a comma-separated url list: "url(a.png)" gives false, while "url(a.png), url(b.png)"
        // gives true. Any non-none shadow, border-image or mask also counts, as does an outline
        // other than none or 0.
        bool any = (bg != null && bg != "none" && (bg.Contains("gradient(") || (bg.Contains("url(") && bg.Contains(","))))
                   || (bsh != null && bsh != "none") || (bbi != null && bbi != "none")
                   || (bol != null && bol != "none" && bol != "0") || (msk != null && msk != "none");

        // The filter is applied before the paint check, so it is set or cleared even when nothing
        // else paints. A zero-offset drop-shadow can create the Data entry here.
        ApplyFilter(e, fil);
        if (!any)
        {
            // The entry is kept but marked unpainted, and the signature is stored so the next
            // identical call short-circuits. An element with no entry gets none.
            if (prev != null) { prev.painted = false; prev.Signature = sig; e.MarkDirtyRepaint(); }
            return;
        }

        // data is read again because ApplyFilter may have just created the entry. A new entry,
        // with its hooks, is made only when none exists.
        if (prev == null && !data.TryGetValue(e, out prev)) prev = NewData(e);
        var d = prev;
        d.Signature = sig;
        d.painted = true;
        // The picked texts may still hold var() references, so each value is expanded before
        // parsing.
        d.Backgrounds = bg != null && bg != "none" ? ParseBackground(KStyle.ResolveVars(e, bg)) : null;
        d.shadows = bsh != null && bsh != "none" ? ParseShadows(KStyle.ResolveVars(e, bsh)) : null;
        d.bimgUrl = null;
        // Parses "url(x) slice [/ width]". The text after the url's closing paren is split on '/':
        // the first part is the slice and the second the border width. Example: "url(f.png) 12 /
        // 8" gives bslice 12 and BorderWidth 8. bfill is set when "fill" appears anywhere after
        // the url.
        if (bbi != null && bbi != "none")
        {
            var v = KStyle.ResolveVars(e, bbi);
            int p = v.IndexOf("url(", StringComparison.OrdinalIgnoreCase);
            if (p >= 0)
            {
                int c = v.IndexOf(')', p);
                // Skips the four characters of "url(" and strips surrounding quotes.
                d.bimgUrl = v.Substring(p + 4, c - p - 4).Trim('"', '\'');
                var tail = v.Substring(c + 1);
                var nums = tail.Split('/');
                d.bslice = KStyle.Num(nums[0].Trim());
                // -1 makes BorderImage fall back to the element's resolved border widths.
                d.BorderWidth = nums.Length > 1 ? KStyle.Num(nums[1].Trim()) : -1;
                d.bfill = tail.Contains("fill");
            }
        }
        d.outline = bol != null && bol != "none" ? KStyle.ResolveVars(e, bol) : null;
        d.outlineOffset = boff != null ? KStyle.Num(KStyle.ResolveVars(e, boff)) : 0f;
        d.mask = null;
        // A url mask stores the url, and a linear-gradient mask stores the marker "gradient". Any
        // other value leaves mask null but still sets the size and composite fields.
        if (msk != null && msk != "none")
        {
            var v = KStyle.ResolveVars(e, msk);
            int p = v.IndexOf("url(", StringComparison.OrdinalIgnoreCase);
            if (p >= 0)
            {
                int c = v.IndexOf(')', p);
                d.mask = v.Substring(p + 4, c - p - 4).Trim('"', '\'');
            }
            else if (v.Contains("linear-gradient"))
            {
                d.mask = "gradient";
            }
            // Size comes from --k-mask-size, then from the inline longhands, then from the first
            // token after '/' in the mask text, and otherwise "auto". Example: "url(m.svg) center
            // / contain" gives "contain".
            d.maskSize = e.Style.own.GetValueOrDefault("--k-mask-size")
                      ?? Inline(e, "-webkit-mask-size") ?? Inline(e, "mask-size")
                      ?? (v.Contains("/") ? v.Substring(v.IndexOf('/') + 1).Trim().Split(' ')[0] : "auto");
            // "exclude" or "xor" in --k-mask-composite makes a gradient mask paint only the ring
            // between the border box and the padding-inset box.
            d.maskExclude = (e.Style.own.GetValueOrDefault("--k-mask-composite") ?? "").Contains("exclude")
                         || (e.Style.own.GetValueOrDefault("--k-mask-composite") ?? "").Contains("xor");
        }
        d.bgPos = e.Style.own.GetValueOrDefault("--k-bgpos");
        {
            // Inline longhands win over the custom properties. Each list is split at top-level
            // commas, so entry i matches background layer i. background-repeat is not
            // var-expanded.
            var bgpos = Inline(e, "background-position") ?? e.Style.own.GetValueOrDefault("--k-bgpos");
            var bgsz = Inline(e, "background-size") ?? e.Style.own.GetValueOrDefault("--k-bgsize");
            var bgrep = Inline(e, "background-repeat") ?? e.Style.own.GetValueOrDefault("--k-bgrep");
            d.lpos = bgpos != null ? KStyle.SplitTopComma(KStyle.ResolveVars(e, bgpos)) : null;
            d.lsize = bgsz != null ? KStyle.SplitTopComma(KStyle.ResolveVars(e, bgsz)) : null;
            d.lrep = bgrep != null ? KStyle.SplitTopComma(bgrep) : null;
        }
        e.MarkDirtyRepaint();
    }

    /// <summary>
    /// Raw inline value of property p, or null when it is absent or the element has no inline map.
    /// </summary>
    static string Inline(DomElement e, string p) => e.inline != null && e.inline.TryGetValue(p, out var v) ? v : null;

    // New paint data for e: Draw paints it, and it is dropped while e is off its panel.
    static Data NewData(DomElement e)
    {
        var d = data[e] = new Data();
        // Draw is the single painter for every element with an entry, and it looks the element up
        // in data on each call.
        e.generateVisualContent += Draw;
        e.RegisterCallback<DetachFromPanelEvent>(OnDetach);
        e.RegisterCallback<AttachToPanelEvent>(OnAttach);
        return d;
    }

    static void OnDetach(DetachFromPanelEvent ev)
    {
        // The entry and the Draw handler are removed together, so the two stay in step. Resolve on
        // reattach rebuilds both.
        if (ev.currentTarget is DomElement el && data.Remove(el)) el.generateVisualContent -= Draw;
    }

    static void OnAttach(AttachToPanelEvent ev)
    {
        // Runs the full Resolve again to rebuild the state dropped on detach.
        if (ev.currentTarget is DomElement el && !data.ContainsKey(el)) Resolve(el);
    }

    // --- parse ---

    // filter: blur/grayscale/sepia/invert/contrast/hue-rotate/opacity/brightness/saturate/drop-shadow.
    static void ApplyFilter(DomElement e, string f)
    {
        // "none" clears the style filter and any stored glow without creating an entry.
        if (f == null || f == "none") { e.style.filter = StyleKeyword.Null; if (data.TryGetValue(e, out var d0)) d0.glow = null; return; }
        f = KStyle.ResolveVars(e, f);
        var list = new List<FilterFunction>();
        Color? glow = null; float gr = 0;
        // Matches each name(args) call and allows one level of nested parentheses in args. So
        // "drop-shadow(0 0 4px rgb(0,0,0))" stays a single match.
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(f, @"([\w-]+)\(((?:[^()]|\([^()]*\))*)\)"))
        {
            string fn = m.Groups[1].Value, a = m.Groups[2].Value.Trim();
            // Percent arguments become fractions and bare numbers are used as they are, so 50% and
            // 0.5 both give 0.5.
            float pct = a.EndsWith("%") ? KStyle.Num(a) / 100f : KStyle.Num(a);
            switch (fn)
            {
                case "blur":
                    // A zero or negative blur adds no function.
                    if (KStyle.Num(a) > 0) { var ff = new FilterFunction(FilterFunctionType.Blur); ff.AddParameter(new FilterParameter(KStyle.Num(a))); list.Add(ff); }
                    break;
                case "grayscale": if (pct > 0) { var ff = new FilterFunction(FilterFunctionType.Grayscale); ff.AddParameter(new FilterParameter(pct)); list.Add(ff); } break;
                case "sepia": if (pct > 0) { var ff = new FilterFunction(FilterFunctionType.Sepia); ff.AddParameter(new FilterParameter(pct)); list.Add(ff); } break;
                case "invert": if (pct > 0) { var ff = new FilterFunction(FilterFunctionType.Invert); ff.AddParameter(new FilterParameter(pct)); list.Add(ff); } break;
                case "contrast": { var ff = new FilterFunction(FilterFunctionType.Contrast); ff.AddParameter(new FilterParameter(pct)); list.Add(ff); } break;
                case "hue-rotate": { var ff = new FilterFunction(FilterFunctionType.HueRotate); ff.AddParameter(new FilterParameter(KStyle.Angle(a))); list.Add(ff); } break;
                case "opacity": { var ff = new FilterFunction(FilterFunctionType.Opacity); ff.AddParameter(new FilterParameter(pct)); list.Add(ff); } break;
                // Brightness becomes a Tint filter with a grey colour of value pct, clamped at
                // zero but not above one. So brightness(150%) tints by 1.5.
                case "brightness": { var ff = new FilterFunction(FilterFunctionType.Tint); float v = Mathf.Max(0f, pct); ff.AddParameter(new FilterParameter(new Color(v, v, v, 1))); list.Add(ff); } break;
                // Only desaturation is expressed, as grayscale of 1 - pct. saturate(0.3) gives
                // grayscale 0.7, and values of 1 or more add nothing.
                case "saturate": if (pct < 1) { var ff = new FilterFunction(FilterFunctionType.Grayscale); ff.AddParameter(new FilterParameter(1 - pct)); list.Add(ff); } break;
                case "drop-shadow":
                    {
                        // 오프셋이 0인 drop-shadow만 글로우로 쓴다
                        var parts = SplitSpace(a);
                        var nums = new List<float>(); string col = null;
                        // Tokens starting with a digit, '-' or '.' are numbers, and the last other
                        // token is the colour. Example: "0 0 6px gold" stores glow gold with
                        // radius 6; any non-zero offset stores no glow.
                        foreach (var p in parts) { if (char.IsDigit(p[0]) || p[0] == '-' || p[0] == '.') nums.Add(KStyle.Num(p)); else col = p; }
                        if (col != null && nums.Count >= 3 && nums[0] == 0 && nums[1] == 0) { glow = KStyle.Col(col); gr = nums[2]; }
                        break;
                    }
            }
        }
        // An empty list sets the Null keyword instead of assigning an empty list.
        e.style.filter = list.Count > 0 ? list : new StyleList<FilterFunction>(StyleKeyword.Null);
        if (glow != null)
        {
            // The entry is created if needed so the glow can be stored. Mask draws the glow only
            // when it paints a vector mask.
            if (!data.TryGetValue(e, out var d0)) d0 = NewData(e);
            d0.glow = glow; d0.glowR = gr; e.MarkDirtyRepaint();
        }
        else if (data.TryGetValue(e, out var d1)) d1.glow = null;
    }

    /// <summary>
    /// Splits a background value into layers in source order. A gradient gets its kind, its header
    /// (angle, side, shape or "from ... at ...") and its colour stops. url(...) becomes an image
    /// layer. Anything else is read as a solid colour from its first token.
    /// </summary>
    public static List<Grad> ParseBackground(string v)
    {
        var list = new List<Grad>();
        foreach (var part in KStyle.SplitTopComma(v))
        {
            var p = part.Trim();
            var g = new Grad();
            int par = p.IndexOf('(');
            // fn is empty when the layer has no '(' or starts with one, which sends the layer to
            // the solid branch.
            string fn = par > 0 ? p.Substring(0, par).Trim() : "";
            if (fn.EndsWith("gradient"))
            {
                g.repeating = fn.StartsWith("repeating-");
                // Any gradient function without "linear" or "radial" in its name is treated as
                // conic.
                g.kind = fn.Contains("linear") ? 'l' : fn.Contains("radial") ? 'r' : 'c';
                int close = MatchParen(p, par);
                var inner = KStyle.SplitTopComma(p.Substring(par + 1, close - par - 1));
                int start = 0;
                if (g.kind == 'l')
                {
                    var first = inner[0].Trim();
                    // A first argument ending in deg, turn or rad is an angle, and one starting
                    // "to " is a side. Otherwise the first argument is already a stop, and the
                    // default angle of 180 (downwards) applies.
                    if (first.EndsWith("deg") || first.EndsWith("turn") || first.EndsWith("rad")) { g.angle = KStyle.Angle(first); start = 1; }
                    else if (first.StartsWith("to ")) { g.toSide = first.Substring(3).Trim(); start = 1; }
                }
                else if (g.kind == 'r')
                {
                    if (!IsColorStart(inner[0].Trim())) { ParseRadialHead(g, inner[0].Trim()); start = 1; }
                }
                else
                {
                    var ftxt = inner[0].Trim();
                    if (!IsColorStart(ftxt))
                    {
                        // "from 90deg at 30% 40%" sets the start angle and the centre. A header
                        // without "from" gets angle 0.
                        var fm = System.Text.RegularExpressions.Regex.Match(ftxt, @"from\s+(\S+)");
                        g.angle = fm.Success ? KStyle.Angle(fm.Groups[1].Value) : 0f;
                        int at = ftxt.IndexOf("at ", StringComparison.OrdinalIgnoreCase);
                        if (at >= 0) ParsePos(g, ftxt.Substring(at + 3));
                        start = 1;
                    }
                    else g.angle = 0f;
                }
                // Each stop is "colour [pos [pos2]]". A second position adds a copy of the stop,
                // which makes a hard band: "red 20% 40%" adds red at 0.2 and red at 0.4.
                for (int i = start; i < inner.Count; i++)
                {
                    var toks = SplitSpace(inner[i].Trim());
                    if (toks.Count == 0) continue;
                    if (toks.Count == 1 && !IsColorStart(toks[0])) continue; // 색 없는 보간 힌트는 건너뛴다
                    var c = KStyle.Col(toks[0]);
                    if (toks.Count >= 2)
                    {
                        bool px1; g.stops.Add(new Stop { Tint = c, pos = PosVal(toks[1], out px1), InPx = px1 });
                        if (toks.Count >= 3) { bool px2; g.stops.Add(new Stop { Tint = c, pos = PosVal(toks[2], out px2), InPx = px2 }); }
                    }
                    else g.stops.Add(new Stop { Tint = c });
                }
                // The whole layer text keys the textures in texCache, so layers with identical
                // gradient text share one texture.
                g.key = p;
                // 그라디언트 뒤 꼬리("위치 / 크기")
                var tail = p.Substring(close + 1).Trim();
                // Anything after the closing paren stays in url for Fill to read, for example the
                // "0 0 / 50% 100%" in "linear-gradient(...) 0 0 / 50% 100%".
                if (tail.Length > 0) g.url = tail;
            }
            else if (fn == "url")
            {
                int c2 = p.IndexOf(')');
                g.kind = 'u';
                // The text between "url(" and the first ')' becomes the url, with quotes stripped.
                g.url = p.Substring(4, c2 - 4).Trim('"', '\'');
            }
            else
            {
                g.kind = 's';
                g.isSolid = true;
                g.solid = KStyle.Col(SplitSpace(p)[0]);
            }
            list.Add(g);
        }
        return list;
    }

    /// <summary>
    /// Known colour prefixes and names count, and so does any word starting with a letter that is
    /// not a shape, size, position, "from" or "to" keyword. Radial and conic headers use this to
    /// tell a header from a first stop. A token starting with a digit, such as "50%", is not a
    /// colour.
    /// </summary>
    static bool IsColorStart(string s) => s.StartsWith("#") || s.StartsWith("rgb") || s.StartsWith("hsl") || s.StartsWith("color-mix") || s == "transparent" || s == "white" || s == "black" || s == "gold" || s == "red" || s.StartsWith("transparent ")
        || (char.IsLetter(s[0]) && !s.StartsWith("circle") && !s.StartsWith("ellipse") && !s.StartsWith("at ") && !s.StartsWith("closest") && !s.StartsWith("farthest") && !s.StartsWith("from") && !s.StartsWith("to "));

    /// <summary>
    /// Reads the shape and size words before "at" and the centre after it. A px token sets an
    /// explicit radius and forces a circle. Example: "circle 40px at 20% 30%" gives radius 40 and
    /// centre (0.2, 0.3).
    /// </summary>
    static void ParseRadialHead(Grad g, string h)
    {
        int at = h.IndexOf("at ", StringComparison.OrdinalIgnoreCase);
        var shape = at >= 0 ? h.Substring(0, at) : h;
        if (shape.Contains("circle")) g.circle = true;
        foreach (var tok in SplitSpace(shape))
        {
            if (tok.Contains("side") || tok.Contains("corner")) g.size = tok;
            else if (tok.EndsWith("px")) { g.radius = KStyle.Num(tok); g.circle = true; }
        }
        if (at >= 0) ParsePos(g, h.Substring(at + 3));
    }

    static void ParsePos(Grad g, string pos)
    {
        var toks = SplitSpace(pos.Trim());
        if (toks.Count > 0) g.CenterX = ParseAxisPosition(toks[0], out g.cxPx);
        if (toks.Count > 1) g.CenterY = ParseAxisPosition(toks[1], out g.cyPx);
        else g.CenterY = 0.5f;
        // A lone top or bottom is a vertical position, so it is swapped into CenterY. "top" ends
        // as centre (0.5, 0).
        if (toks.Count == 1 && (toks[0] == "top" || toks[0] == "bottom")) { g.CenterY = g.CenterX; g.CenterX = 0.5f; }
    }

    // 위치 키워드/%: 0..1, px: 픽셀
    internal static float ParseAxisPosition(string s, out bool px)
    {
        px = false;
        if (s == "center") return 0.5f;
        if (s == "left" || s == "top") return 0f;
        if (s == "right" || s == "bottom") return 1f;
        // Pixel values are returned raw with px set, and callers must not scale them by the box
        // size.
        if (s.EndsWith("px")) { px = true; return KStyle.Num(s); }
        return KStyle.Num(s) / 100f;
    }

    // stop 위치: % or deg(conic) -> 0..1, px -> 픽셀(StopPositions가 길이로 나눔)
    static float PosVal(string s, out bool px)
    {
        px = s.EndsWith("px");
        if (px) return KStyle.Num(s);
        if (s.EndsWith("deg")) return KStyle.Num(s) / 360f;
        // Any other unit, and a bare number, is divided by 100 like a percent.
        return KStyle.Num(s) / 100f;
    }

    /// <summary>
    /// Returns the index of the ')' that closes the '(' at open. With no match it returns the last
    /// index, so callers take the rest of the string.
    /// </summary>
    static int MatchParen(string s, int open)
    {
        int depth = 0;
        for (int i = open; i < s.Length; i++)
        {
            if (s[i] == '(') depth++;
            else if (s[i] == ')') { if (--depth == 0) return i; }
        }
        return s.Length - 1;
    }

    /// <summary>
    /// Splits at whitespace outside parentheses and drops empty pieces. "rgb(0, 0, 0) 10px" yields
    /// two tokens.
    /// </summary>
    static List<string> SplitSpace(string s)
    {
        var list = new List<string>();
        int depth = 0, start = 0;
        for (int i = 0; i <= s.Length; i++)
        {
            if (i == s.Length || (char.IsWhiteSpace(s[i]) && depth == 0)) { if (i > start) list.Add(s.Substring(start, i - start)); start = i + 1; }
            else if (s[i] == '(') depth++;
            else if (s[i] == ')') depth--;
        }
        return list;
    }

    /// <summary>
    /// In each comma-separated layer, "inset" sets the flag, number-like tokens are collected in
    /// order as x, y, blur and spread, and any other token is the colour.
    /// </summary>
    public static List<Shadow> ParseShadows(string v)
    {
        var list = new List<Shadow>();
        foreach (var part in KStyle.SplitTopComma(v))
        {
            var toks = SplitSpace(part.Trim());
            var s = new Shadow();
            var nums = new List<float>();
            foreach (var t in toks)
            {
                if (t == "inset") s.inset = true;
                else if (char.IsDigit(t[0]) || t[0] == '-' || t[0] == '.' || t[0] == '+') nums.Add(KStyle.Num(t));
                else s.col = KStyle.Col(t);
            }
            // 색 생략 시 검정
            if (s.col.a == 0f && !part.Contains("transparent") && !part.Contains("rgba") && !part.Contains("#")) s.col = Color.black;
            // Missing numbers default to 0, and a fifth number is ignored.
            s.OffsetX = nums.Count > 0 ? nums[0] : 0f;
            s.OffsetY = nums.Count > 1 ? nums[1] : 0f;
            s.blur = nums.Count > 2 ? nums[2] : 0f;
            s.spread = nums.Count > 3 ? nums[3] : 0f;
            list.Add(s);
        }
        return list;
    }

    // --- paint ---

    static readonly List<Vector2> poly = new List<Vector2>();

    /// <summary>
    /// Paints back to front: outer shadows, then backgrounds inside the rounded padding box, border
    /// image, inset shadows, outline and mask. The lists are walked from the end, so index 0 ends
    /// up on top.
    /// </summary>
    static void Draw(MeshGenerationContext mgc)
    {
        var e = mgc.visualElement as DomElement;
        if (e == null || !data.TryGetValue(e, out var d)) return;
        var rs = e.resolvedStyle;
        float w = e.layout.width, h = e.layout.height;
        // Skips elements that have no laid-out area yet.
        if (float.IsNaN(w) || w <= 0 || h <= 0) return;
        float bt = rs.borderTopWidth, br = rs.borderRightWidth, bb = rs.borderBottomWidth, bl = rs.borderLeftWidth;
        var local = new Rect(0, 0, w, h);
        var rad = new Vector4(rs.borderTopLeftRadius, rs.borderTopRightRadius, rs.borderBottomRightRadius, rs.borderBottomLeftRadius);

        if (d.painted)
        {
            // The first-listed shadow must end on top, so this loop runs backwards.
            if (d.shadows != null)
                for (int i = d.shadows.Count - 1; i >= 0; i--)
                    if (!d.shadows[i].inset) OuterShadow(mgc, local, rad, d.shadows[i]);

            // A border counts only if some side has both width and a visible colour. Only then are
            // backgrounds shrunk to the padding box, with each inner radius reduced by the larger
            // adjoining border width. Example: radius 10 with left 2 and top 4 gives a top-left
            // inner radius of 6.
            bool hasBorder = (bt > 0 && rs.borderTopColor.a > 0) || (bl > 0 && rs.borderLeftColor.a > 0)
                             || (bb > 0 && rs.borderBottomColor.a > 0) || (br > 0 && rs.borderRightColor.a > 0);
            var inner = hasBorder ? new Rect(bl, bt, w - bl - br, h - bt - bb) : local;
            var innerRad = hasBorder
                ? new Vector4(Mathf.Max(0, rad.x - Mathf.Max(bl, bt)), Mathf.Max(0, rad.y - Mathf.Max(br, bt)),
                              Mathf.Max(0, rad.z - Mathf.Max(br, bb)), Mathf.Max(0, rad.w - Mathf.Max(bl, bb)))
                : rad;

            // With a mask set, backgrounds are not filled here. Mask uses them as its colour
            // instead, and a mask url that does not load leaves the element blank, as in CSS.
            // Mask draws a gradient only with exclude, so other gradient masks fill as usual.
            bool masked = d.mask != null && (d.mask != "gradient" || d.maskExclude);
            if (d.Backgrounds != null && !masked)
                for (int i = d.Backgrounds.Count - 1; i >= 0; i--) Fill(mgc, e, d, inner, innerRad, d.Backgrounds[i], i == 0, i);

            if (d.bimgUrl != null) BorderImage(mgc, local, d, bt, br, bb, bl);

            if (d.shadows != null)
            {
                // Inset shadows always use the padding box, whether or not the border is visible.
                var pad = new Rect(bl, bt, w - bl - br, h - bt - bb);
                for (int i = d.shadows.Count - 1; i >= 0; i--)
                    if (d.shadows[i].inset) InsetShadow(mgc, pad, d.shadows[i]);
            }

            if (d.outline != null) Outline(mgc, local, d);

            if (d.mask != null) Mask(mgc, e, d, local, rad);
        }
    }

    /// <summary>
    /// Clamp wrapping keeps each gradient end from bleeding into the other at the edges. DontSave
    /// keeps these generated textures out of saved scenes.
    /// </summary>
    static Texture2D NewTex(int w, int h)
    {
        var t = new Texture2D(w, h, TextureFormat.RGBA32, false, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.DontSave };
        return t;
    }

    // 256×1 선형 램프. px stop이 있으면 길이별로 캐시한다.
    static Texture2D LinearTex(Grad g, float len)
    {
        bool anyPx = false;
        foreach (var s in g.stops) if (s.InPx) anyPx = true;
        // Gradients with only fractional stops share one texture per gradient text. Pixel stops
        // add the rounded length to the key, since their fractions depend on it: a 20px stop sits
        // at 0.1 on len 200 but at 0.05 on len 400.
        var key = "L|" + g.key + (anyPx ? "|" + Mathf.Round(len) : "");
        if (texCache.TryGetValue(key, out var t)) return t;
        t = NewTex(256, 1);
        var pos = StopPositions(g, len);
        var px = new Color32[256];
        // Pixel i samples t = i/255, so the first and last texels hit t = 0 and t = 1 exactly.
        for (int i = 0; i < 256; i++) px[i] = Sample(g, pos, i / 255f);
        // Uploads without mipmaps and drops the CPU copy, so the pixels cannot be read back later.
        t.SetPixels32(px); t.Apply(false, true);
        texCache[key] = t;
        return t;
    }

    // stop 위치를 0..1로: 빈 위치는 이웃 사이를 고르게 나누고, 뒤로 가는 위치는 앞 값으로 당긴다.
    static float[] StopPositions(Grad g, float len)
    {
        int n = g.stops.Count;
        var p = new float[n];
        for (int i = 0; i < n; i++)
        {
            var s = g.stops[i];
            // Pixel positions are divided by len, and a non-positive len puts them at 0.
            p[i] = float.IsNaN(s.pos) ? float.NaN : s.InPx ? (len > 0 ? s.pos / len : 0f) : s.pos;
        }
        // A first stop without a position defaults to 0, and a last one to 1.
        if (n > 0 && float.IsNaN(p[0])) p[0] = 0f;
        if (n > 1 && float.IsNaN(p[n - 1])) p[n - 1] = 1f;
        // Positions are forced not to go backwards: "0.5, 0.3" becomes "0.5, 0.5", which gives a
        // hard edge.
        for (int i = 1; i < n; i++)
            if (!float.IsNaN(p[i]) && p[i] < p[i - 1]) p[i] = p[i - 1];
        // Each run of NaN positions is spread evenly between its known neighbours, so "0, NaN,
        // NaN, 0.9" becomes "0, 0.3, 0.6, 0.9". The last entry is already known here, so the while
        // loop always stops.
        for (int i = 1; i < n - 1; i++)
        {
            if (!float.IsNaN(p[i])) continue;
            int j = i;
            while (float.IsNaN(p[j])) j++;
            for (int k = i; k < j; k++) p[k] = p[i - 1] + (p[j] - p[i - 1]) * (k - i + 1) / (j - i + 1);
        }
        return p;
    }

    /// <summary>
    /// Returns the colour at t for positions from StopPositions. Outside the first and last
    /// positions it uses the end colours, and between two stops it interpolates with premultiplied
    /// alpha.
    /// </summary>
    static Color32 Sample(Grad g, float[] pos, float t)
    {
        var stops = g.stops;
        int n = stops.Count;
        if (n == 0) return new Color32(0, 0, 0, 0);
        // Repeating gradients wrap t into one period starting at the first stop. With stops at 0
        // and 0.25, t = 0.6 maps to 0.1.
        if (g.repeating && n > 1)
        {
            float span = pos[n - 1] - pos[0];
            if (span > 0) t = pos[0] + Mathf.Repeat(t - pos[0], span);
        }
        if (t <= pos[0]) return stops[0].Tint;
        if (t >= pos[n - 1]) return stops[n - 1].Tint;
        for (int i = 1; i < n; i++)
        {
            if (t > pos[i]) continue;
            // Stops at equal positions give f = 1, so the later colour is used and the edge is
            // hard.
            float f = pos[i] > pos[i - 1] ? (t - pos[i - 1]) / (pos[i] - pos[i - 1]) : 1f;
            Color a = stops[i - 1].Tint, b = stops[i].Tint;
            // premultiplied 보간(투명 쪽 색이 번지지 않게)
            var pa = new Color(a.r * a.a, a.g * a.a, a.b * a.a, a.a);
            var pb = new Color(b.r * b.a, b.g * b.a, b.b * b.a, b.a);
            var m = Color.Lerp(pa, pb, f);
            // Converts back from premultiplied alpha. Fully transparent results become transparent
            // black.
            return m.a > .0001f ? new Color(m.r / m.a, m.g / m.a, m.b / m.a, m.a) : new Color(0, 0, 0, 0);
        }
        return stops[n - 1].Tint;
    }

    /// <summary>
    /// Renders the radial gradient over the whole w×h box into a 96×96 texture, which Fill
    /// stretches over the box. The rounded size joins the key only when the result depends on the
    /// box size or on pixel values. A percent-centred ellipse scales with the box, so one texture
    /// serves every size.
    /// </summary>
    static Texture2D RadialTex(Grad g, float w, float h)
    {
        var key = "R|" + g.key + (g.circle || g.cxPx || g.cyPx || g.radius > 0 ? "|" + Mathf.Round(w) + "x" + Mathf.Round(h) : "");
        if (texCache.TryGetValue(key, out var t)) return t;
        t = NewTex(96, 96);
        float cx = g.cxPx ? g.CenterX : g.CenterX * w;
        float cy = g.cyPx ? g.CenterY : g.CenterY * h;
        float dl = cx, dr = w - cx, dt = cy, db = h - cy;
        bool closest = g.size.StartsWith("closest");
        bool corner = g.size.EndsWith("corner");
        // sx and sy are the horizontal and vertical distances from the centre to the nearest or
        // the farthest sides.
        float sx = closest ? Mathf.Min(dl, dr) : Mathf.Max(dl, dr);
        float sy = closest ? Mathf.Min(dt, db) : Mathf.Max(dt, db);
        float rx, ry;
        if (g.radius > 0) rx = ry = g.radius;
        else if (g.circle)
        {
            // Corner sizes use the corner distance, closest-side uses the smaller side distance
            // and farthest-side the larger one. Example: centre (30, 20) in a 100×60 box has
            // farthest sides 70 and 40, so farthest-corner gives about 80.6 and farthest-side 70.
            float rr = corner ? Mathf.Sqrt(sx * sx + sy * sy) : Mathf.Min(sx, sy);
            if (!closest && !corner) rr = Mathf.Max(sx, sy);
            rx = ry = rr;
        }
        else
        {
            // An ellipse uses the side distances as its radii. For corner sizes both are scaled by
            // √2, so the ellipse keeps its aspect and passes through the corner.
            rx = sx; ry = sy;
            if (corner) { rx *= Mathf.Sqrt(2f); ry *= Mathf.Sqrt(2f); }
        }
        // Pixel stops are measured against the horizontal radius, with a floor of 1.
        var pos = StopPositions(g, Mathf.Max(rx, 1f));
        var px = new Color32[96 * 96];
        for (int y = 0; y < 96; y++)
            for (int x = 0; x < 96; x++)
            {
                // Samples at pixel centres in box space. The distance, normalised by the radii, is
                // the gradient parameter and equals 1 on the ending shape.
                float dx = (x + .5f) / 96f * w - cx, dy = (y + .5f) / 96f * h - cy;
                float nx = dx / Mathf.Max(rx, .001f), ny = dy / Mathf.Max(ry, .001f);
                // Rows are written flipped because texture row 0 is the bottom, while y grows
                // downward in the box.
                px[(95 - y) * 96 + x] = Sample(g, pos, Mathf.Sqrt(nx * nx + ny * ny));
            }
        t.SetPixels32(px); t.Apply(false, true);
        texCache[key] = t;
        return t;
    }

    /// <summary>
    /// The texture ignores the start angle, which Fill and RingFill apply by rotating UVs, so the
    /// layer text alone keys it. The centre is part of that text and is baked in.
    /// </summary>
    static Texture2D ConicTex(Grad g)
    {
        var key = "C|" + g.key;
        if (texCache.TryGetValue(key, out var t)) return t;
        t = NewTex(96, 96);
        var pos = StopPositions(g, 1f);
        var px = new Color32[96 * 96];
        for (int y = 0; y < 96; y++)
            for (int x = 0; x < 96; x++)
            {
                float dx = (x + .5f) / 96f - g.CenterX, dy = (y + .5f) / 96f - g.CenterY;
                // atan2(dx, -dy) puts 0 at the top and grows clockwise on screen with y down.
                // Dividing by a full turn and wrapping negatives gives 0..1, so "right" is 0.25.
                float a = Mathf.Atan2(dx, -dy) / (Mathf.PI * 2f);
                if (a < 0) a += 1;
                px[(95 - y) * 96 + x] = Sample(g, pos, a);
            }
        t.SetPixels32(px); t.Apply(false, true);
        texCache[key] = t;
        return t;
    }

    // 둥근 사각형 외곽선을 poly에 채운다(좌상 → 우상 → 우하 → 좌하).
    static void RoundedPoly(Rect r, Vector4 rad)
    {
        // Adds a quarter arc from angle a0 over 90°, with 3 to 12 segments depending on the
        // radius. A radius of .01 or less adds just the corner point. Example: rr 10 gives n = 8,
        // which adds nine points.
        void Arc(float cx, float cy, float rr, float a0)
        {
            if (rr <= .01f) { poly.Add(new Vector2(cx, cy)); return; }
            int n = Mathf.Clamp((int)(rr / 2) + 3, 3, 12);
            for (int i = 0; i <= n; i++)
            {
                float a = (a0 + 90f * i / n) * Mathf.Deg2Rad;
                poly.Add(new Vector2(cx + Mathf.Cos(a) * rr, cy + Mathf.Sin(a) * rr));
            }
        }
        poly.Clear();
        // Radii are clamped to half the shorter side, so opposite arcs cannot cross.
        float half = Mathf.Min(r.width, r.height) / 2;
        float tl = Mathf.Min(rad.x, half), tr = Mathf.Min(rad.y, half), brd = Mathf.Min(rad.z, half), bl = Mathf.Min(rad.w, half);
        // With y pointing down, the start angles 180, 270, 0 and 90 trace the outline clockwise on
        // screen.
        Arc(r.xMin + tl, r.yMin + tl, tl, 180);
        Arc(r.xMax - tr, r.yMin + tr, tr, 270);
        Arc(r.xMax - brd, r.yMax - brd, brd, 0);
        Arc(r.xMin + bl, r.yMax - bl, bl, 90);
    }

    // poly를 무게중심 팬으로 그린다.
    static void FanFill(MeshGenerationContext mgc, Texture tex, Func<Vector2, Vector2> uv, Func<Vector2, Color32> col)
    {
        int n = poly.Count;
        if (n < 3) return;
        // Allocates n + 1 vertices (the centroid plus the outline) and n triangles. A centroid fan
        // covers convex outlines such as the rounded rects and plain rects built here.
        var m = mgc.Allocate(n + 1, n * 3, tex);
        // The uv callbacks return 0..1 within the texture. Those values are mapped into uvRegion,
        // the part of the atlas the allocator assigned.
        var reg = m.uvRegion;
        Vertex V(Vector2 p)
        {
            var u = uv != null ? uv(p) : Vector2.zero;
            return new Vertex
            {
                position = new Vector3(p.x, p.y, Vertex.nearZ),
                tint = col != null ? col(p) : (Color32)Color.white,
                uv = new Vector2(reg.xMin + u.x * reg.width, reg.yMin + u.y * reg.height)
            };
        }
        var center = Vector2.zero;
        foreach (var p in poly) center += p;
        center /= n;
        m.SetNextVertex(V(center));
        foreach (var p in poly) m.SetNextVertex(V(p));
        for (int i = 0; i < n; i++)
        {
            m.SetNextIndex(0);
            m.SetNextIndex((ushort)(1 + i));
            // The modulo closes the fan back to the first outline point.
            m.SetNextIndex((ushort)(1 + (i + 1) % n));
        }
    }

    /// <summary>
    /// Draws an axis-aligned quad with UV corners (u0,v0) to (u1,v1). Quads thinner than .001 are
    /// skipped, so callers may pass empty slices.
    /// </summary>
    static void Quad(MeshGenerationContext mgc, Texture tex, float x0, float y0, float x1, float y1, float u0, float v0, float u1, float v1, Color32 tint)
    {
        if (x1 - x0 <= .001f || y1 - y0 <= .001f) return;
        var m = mgc.Allocate(4, 6, tex);
        var r = m.uvRegion;
        float U(float u) => r.xMin + u * r.width;
        float Vv(float v) => r.yMin + v * r.height;
        m.SetNextVertex(new Vertex { position = new Vector3(x0, y0, Vertex.nearZ), tint = tint, uv = new Vector2(U(u0), Vv(v0)) });
        m.SetNextVertex(new Vertex { position = new Vector3(x1, y0, Vertex.nearZ), tint = tint, uv = new Vector2(U(u1), Vv(v0)) });
        m.SetNextVertex(new Vertex { position = new Vector3(x1, y1, Vertex.nearZ), tint = tint, uv = new Vector2(U(u1), Vv(v1)) });
        m.SetNextVertex(new Vertex { position = new Vector3(x0, y1, Vertex.nearZ), tint = tint, uv = new Vector2(U(u0), Vv(v1)) });
        m.SetNextIndex(0); m.SetNextIndex(1); m.SetNextIndex(2);
        m.SetNextIndex(0); m.SetNextIndex(2); m.SetNextIndex(3);
    }

    // 쿼드에서 hole 사각형을 뺀 나머지(최대 네 조각)를 그린다.
    static void QuadMinus(MeshGenerationContext mgc, Texture tex, float x0, float y0, float x1, float y1, float u0, float v0, float u1, float v1, Color32 tint, Rect hole)
    {
        // U and V interpolate the UVs linearly across the quad, so the cut pieces keep the
        // original texture mapping.
        float U(float xx) => u0 + (u1 - u0) * (xx - x0) / (x1 - x0);
        float V(float yy) => v0 + (v1 - v0) * (yy - y0) / (y1 - y0);
        float hx0 = Mathf.Max(x0, hole.xMin), hy0 = Mathf.Max(y0, hole.yMin), hx1 = Mathf.Min(x1, hole.xMax), hy1 = Mathf.Min(y1, hole.yMax);
        // The quad and the hole do not overlap, so the whole quad is drawn.
        if (hx0 >= hx1 || hy0 >= hy1)
        {
            Quad(mgc, tex, x0, y0, x1, y1, u0, v0, u1, v1, tint);
            return;
        }
        // The top and bottom strips span the full width, and the left and right pieces cover only
        // the hole's rows, so the pieces never overlap.
        Quad(mgc, tex, x0, y0, x1, hy0, u0, v0, u1, V(hy0), tint);
        Quad(mgc, tex, x0, hy1, x1, y1, u0, V(hy1), u1, v1, tint);
        Quad(mgc, tex, x0, hy0, hx0, hy1, u0, V(hy0), U(hx0), V(hy1), tint);
        Quad(mgc, tex, hx1, hy0, x1, hy1, U(hx1), V(hy0), u1, V(hy1), tint);
    }

    // background-size 한 축
    static float LayerLen(string v, float box)
    {
        v = v.Trim();
        // "auto" or empty fills the box, and a plain percent scales the box. Anything else,
        // including a value containing '(', goes to KStyle.Num.
        if (v == "auto" || v.Length == 0) return box;
        if (v.EndsWith("%") && v.IndexOf('(') < 0) return KStyle.Num(v) / 100f * box;
        return KStyle.Num(v);
    }

    // background-position 한 축(free = 박스 - 레이어)
    static float LayerPos(string v, float free)
    {
        v = v.Trim();
        switch (v)
        {
            case "left":
            case "top":
                return 0f;
            case "center":
                return free / 2f;
            case "right":
            case "bottom":
                return free;
        }
        // calc() is summed term by term. The binary signs are glued to the next term first, so
        // "calc(100% - 10px)" with 50 free gives 50 + (-10) = 40.
        if (v.StartsWith("calc("))
        {
            var expr = v.Substring(5, v.Length - 6).Replace(" - ", " -").Replace(" + ", " +");
            float sum = 0f;
            foreach (var t in expr.Split(' '))
            {
                if (t.Length == 0) continue;
                sum += t.EndsWith("%") ? KStyle.Num(t) / 100f * free : KStyle.Num(t);
            }
            return sum;
        }
        // A percent is a fraction of the free space, so 50% centres the layer and 100% aligns it
        // to the far edge.
        return v.EndsWith("%") ? KStyle.Num(v) / 100f * free : KStyle.Num(v);
    }

    /// <summary>
    /// Fills one background layer inside the rounded rect r. If per-layer size or position makes
    /// the layer smaller than the box, FillRect draws it once, clipped to the box. Otherwise a
    /// gradient tail may define a sub-area gr that steers the texture mapping, while the shape
    /// still covers r.
    /// </summary>
    static void Fill(MeshGenerationContext mgc, DomElement e, Data d, Rect r, Vector4 rad, Grad g, bool top, int layer = 0)
    {
        if (r.width <= 0 || r.height <= 0) return;
        if (d.lsize != null || d.lpos != null)
        {
            var sz = d.lsize != null ? d.lsize[Mathf.Min(layer, d.lsize.Count - 1)].Trim() : "auto";
            var ps = d.lpos != null ? d.lpos[Mathf.Min(layer, d.lpos.Count - 1)].Trim() : "0 0";
            // The defaults "auto" and "0 0" mean the layer covers the box, so the normal path
            // below is used.
            if (sz != "auto" || ps != "0 0")
            {
                var sp = SplitSpace(sz); var pp = SplitSpace(ps);
                // cover and contain both take the box size here.
                float lw = sz == "cover" || sz == "contain" ? r.width : LayerLen(sp.Count > 0 ? sp[0] : "auto", r.width);
                float lh = sz == "cover" || sz == "contain" ? r.height : LayerLen(sp.Count > 1 ? sp[1] : "auto", r.height);
                float lx = LayerPos(pp.Count > 0 ? pp[0] : "0", r.width - lw);
                // A missing vertical position defaults to 50%.
                float ly = LayerPos(pp.Count > 1 ? pp[1] : "50%", r.height - lh);
                var lay = new Rect(r.x + lx, r.y + ly, lw, lh);
                if (lay.width < r.width - 0.5f || lay.height < r.height - 0.5f) // 레이어가 박스보다 작으면 박스로 잘라 한 번 그린다
                {
                    var clip = Rect.MinMaxRect(Mathf.Max(lay.xMin, r.xMin), Mathf.Max(lay.yMin, r.yMin),
                        Mathf.Min(lay.xMax, r.xMax), Mathf.Min(lay.yMax, r.yMax));
                    if (clip.width <= 0 || clip.height <= 0) return;
                    FillRect(mgc, d, clip, lay, g); return;
                }
            }
        }
        var gr = r;
        if (g.url != null && g.kind != 'u' && g.url.Contains("/"))
        {
            // 꼬리 "위치 / 크기"로 그라디언트 영역을 잡는다
            var pos = g.url.Split('/');
            var pp = SplitSpace(pos[0].Trim()); var sp = SplitSpace(pos[1].Trim());
            // In the tail, a size is a percent of the box, a plain number, or the full box when
            // missing, and position percents are of the free space. Example: "0 0 / 50% 100%" on a
            // 200×80 box gives a 100×80 gr at the top-left.
            float sw = sp.Count > 0 && sp[0].EndsWith("%") ? KStyle.Num(sp[0]) / 100f * r.width : sp.Count > 0 ? KStyle.Num(sp[0]) : r.width;
            float sh = sp.Count > 1 && sp[1].EndsWith("%") ? KStyle.Num(sp[1]) / 100f * r.height : sp.Count > 1 ? KStyle.Num(sp[1]) : r.height;
            float sx = pp.Count > 0 && pp[0].EndsWith("%") ? KStyle.Num(pp[0]) / 100f * (r.width - sw) : pp.Count > 0 ? KStyle.Num(pp[0]) : 0f;
            float sy = pp.Count > 1 && pp[1].EndsWith("%") ? KStyle.Num(pp[1]) / 100f * (r.height - sh) : pp.Count > 1 ? KStyle.Num(pp[1]) : 0f;
            // A non-zero bgShiftX overrides the front layer's horizontal position, as a percentage
            // of the free space.
            if (top && !float.IsNaN(d.bgShiftX) && d.bgShiftX != 0) sx = d.bgShiftX / 100f * (r.width - sw);
            gr = new Rect(r.x + sx, r.y + sy, sw, sh);
        }
        // Every kind below fills the rounded outline of r; gr only changes how the texture is
        // mapped.
        RoundedPoly(r, rad);
        switch (g.kind)
        {
            case 's':
                FanFill(mgc, null, null, _ => g.solid);
                break;
            case 'l':
                {
                    float ang = g.angle;
                    if (g.toSide != null)
                    {
                        bool up = g.toSide.Contains("top"), bot = g.toSide.Contains("bottom");
                        bool left = g.toSide.Contains("left"), right = g.toSide.Contains("right");
                        if ((up || bot) && (left || right))
                        {
                            // Corner keywords point perpendicular to the diagonal. For a 200×100
                            // box, atan2(100,200) is about 26.6°, so "to top right" is 26.6° and
                            // "to bottom left" is 206.6°.
                            float diag = Mathf.Atan2(gr.height, gr.width) * Mathf.Rad2Deg;
                            ang = up && right ? diag : bot && right ? (180 - diag) : bot && left ? (180 + diag) : (360 - diag);
                        }
                        else ang = up ? 0 : right ? 90 : bot ? 180 : 270;
                    }
                    float rr = ang * Mathf.Deg2Rad;
                    // dir points along the gradient line: 0° gives (0, -1), which is up on screen,
                    // and 90° gives (1, 0).
                    Vector2 dir = new Vector2(Mathf.Sin(rr), -Mathf.Cos(rr));
                    // 투영 길이 = |w·sin|+|h·cos|
                    float len = Mathf.Abs(gr.width * Mathf.Sin(rr)) + Mathf.Abs(gr.height * Mathf.Cos(rr));
                    Vector2 c = gr.center;
                    var texL = LinearTex(g, len);
                    FanFill(mgc, texL, p =>
                    {
                        // Projects onto dir, divides by len and adds 0.5, so the centre maps to
                        // 0.5. At 180° on a 100-high box, the top edge gives 0 and the bottom edge
                        // 1.
                        float t = Vector2.Dot(p - c, dir) / Mathf.Max(len, .001f) + .5f;
                        return new Vector2(Mathf.Clamp01(t), .5f);
                    }, null);
                    break;
                }
            case 'r':
                {
                    var tex = RadialTex(g, gr.width, gr.height);
                    // Stretches the box-sized texture over gr. v is flipped because the texture
                    // was stored bottom row first.
                    FanFill(mgc, tex, p => new Vector2(Mathf.Clamp01((p.x - gr.x) / gr.width), 1 - Mathf.Clamp01((p.y - gr.y) / gr.height)), null);
                    break;
                }
            case 'c':
                {
                    var tex = ConicTex(g);
                    // UVs are rotated about the centre by -(angle + conicTurn), so the texture,
                    // which is built with 0 at the top, starts at the gradient's "from" angle.
                    float ao = (g.angle + d.conicTurn) * Mathf.Deg2Rad;
                    float cs = Mathf.Cos(-ao), sn = Mathf.Sin(-ao);
                    FanFill(mgc, tex, p =>
                    {
                        float dx = (p.x - gr.x) / gr.width - g.CenterX, dy = (p.y - gr.y) / gr.height - g.CenterY;
                        float x = dx * cs - dy * sn, y = dx * sn + dy * cs;
                        return new Vector2(x + g.CenterX, 1 - (y + g.CenterY));
                    }, null);
                    break;
                }
            case 'u':
                {
                    var tex = KImg.LoadTexture(g.url);
                    // Image layers are mapped over the whole box r, not gr. A null texture draws
                    // nothing.
                    if (tex != null) FanFill(mgc, tex, p => new Vector2((p.x - r.x) / r.width, 1 - (p.y - r.y) / r.height), null);
                    break;
                }
        }
    }

    /// <summary>
    /// Variant of Fill for a layer clipped to cl. The outline is the plain clip rectangle with no
    /// corner radii, while the gradient is mapped over the whole layer rect lr. Conic layers are
    /// not handled by this switch.
    /// </summary>
    static void FillRect(MeshGenerationContext mgc, Data d, Rect cl, Rect lr, Grad g)
    {
        poly.Clear();
        poly.Add(new Vector2(cl.xMin, cl.yMin)); poly.Add(new Vector2(cl.xMax, cl.yMin));
        poly.Add(new Vector2(cl.xMax, cl.yMax)); poly.Add(new Vector2(cl.xMin, cl.yMax));
        switch (g.kind)
        {
            case 's':
                FanFill(mgc, null, null, _ => g.solid);
                break;
            case 'l':
                {
                    float ang = g.angle;
                    if (g.toSide != null)
                        ang = g.toSide.Contains("top") ? 0 : g.toSide.Contains("right") ? 90 : g.toSide.Contains("bottom") ? 180 : 270;
                    float rr = ang * Mathf.Deg2Rad;
                    var dir = new Vector2(Mathf.Sin(rr), -Mathf.Cos(rr));
                    float len = Mathf.Abs(lr.width * Mathf.Sin(rr)) + Mathf.Abs(lr.height * Mathf.Cos(rr));
                    var c = lr.center;
                    FanFill(mgc, LinearTex(g, len), p => new Vector2(Mathf.Clamp01(Vector2.Dot(p - c, dir) / Mathf.Max(len, .001f) + .5f), .5f), null);
                    break;
                }
            case 'r':
                {
                    var tex = RadialTex(g, lr.width, lr.height);
                    FanFill(mgc, tex, p => new Vector2(Mathf.Clamp01((p.x - lr.x) / lr.width), 1 - Mathf.Clamp01((p.y - lr.y) / lr.height)), null);
                    break;
                }
            case 'u':
                var t2 = KImg.LoadTexture(g.url);
                if (t2 != null) FanFill(mgc, t2, p => new Vector2((p.x - lr.x) / lr.width, 1 - (p.y - lr.y) / lr.height), null);
                break;
        }
    }

    // --- 그림자: 화소 마스크 + separable 가우시안 ---

    static Texture2D ShadowTex(float blur, float radius, bool inverted, out int pad, out int core)
    {
        // Builds an S×S alpha mask of a square with corner radius "radius", inset by pad, blurs it
        // with two Gaussian passes of sigma blur/2, and flips alpha when inverted. Callers
        // nine-slice it, so one texture serves any box with the same blur and radius. Example:
        // blur 6, radius 10 gives pad 7, core 18, S 50.
        pad = Mathf.CeilToInt(blur) + 1;
        core = Mathf.CeilToInt(radius) + pad + 1;
        var key = $"S|{blur}|{radius}|{inverted}";
        int S = 2 * (pad + core);
        if (texCache.TryGetValue(key, out var t)) return t;
        var src = new float[S * S];
        float r = radius;
        for (int y = 0; y < S; y++)
            for (int x = 0; x < S; x++)
            {
                float px = x + .5f, py = y + .5f;
                float inL = pad, inT = pad, inR = S - pad, inB = S - pad;
                bool inside = px >= inL && px <= inR && py >= inT && py <= inB;
                // A point in a corner zone that lies outside the circle of radius r around the
                // clamped centre falls outside the square.
                if (inside && r > 0)
                {
                    float cx = Mathf.Clamp(px, inL + r, inR - r), cy = Mathf.Clamp(py, inT + r, inB - r);
                    if ((px - cx) * (px - cx) + (py - cy) * (py - cy) > r * r) inside = false;
                }
                src[y * S + x] = inside ? 1 : 0;
            }
        // A blur of .5 or less keeps the hard edge.
        if (blur > .5f)
        {
            src = BlurPass(src, S, blur / 2, true);
            src = BlurPass(src, S, blur / 2, false);
        }
        t = NewTex(S, S);
        var px2 = new Color32[S * S];
        for (int y = 0; y < S; y++)
            for (int x = 0; x < S; x++)
            {
                float a = src[y * S + x];
                if (inverted) a = 1 - a;
                // The texels are white, so the vertex tint supplies the shadow colour. Rows are
                // flipped as in the gradient textures.
                px2[(S - 1 - y) * S + x] = new Color32(255, 255, 255, (byte)Mathf.Clamp(Mathf.RoundToInt(a * 255), 0, 255));
            }
        t.SetPixels32(px2); t.Apply(false, true);
        texCache[key] = t;
        return t;
    }

    /// <summary>
    /// One separable Gaussian pass along x or y, with kernel radius ceil(3·sigma) and weights
    /// normalised to sum to 1. Samples outside the image count as zero, so the edges fade toward
    /// transparent.
    /// </summary>
    static float[] BlurPass(float[] src, int S, float sigma, bool horiz)
    {
        int rad = Mathf.CeilToInt(sigma * 3);
        var kernel = new float[rad * 2 + 1];
        float sum = 0;
        for (int i = -rad; i <= rad; i++)
        {
            kernel[i + rad] = Mathf.Exp(-(i * i) / (2f * sigma * sigma));
            sum += kernel[i + rad];
        }
        for (int i = 0; i < kernel.Length; i++) kernel[i] /= sum;
        var dst = new float[S * S];
        for (int y = 0; y < S; y++)
            for (int x = 0; x < S; x++)
            {
                float acc = 0;
                for (int k = -rad; k <= rad; k++)
                {
                    int sx = horiz ? x + k : x;
                    int sy = horiz ? y : y + k;
                    if (sx >= 0 && sy >= 0 && sx < S && sy < S) acc += src[sy * S + sx] * kernel[k + rad];
                }
                dst[y * S + x] = acc;
            }
        return dst;
    }

    /// <summary>
    /// Draws the shadow rect, offset and grown by spread, minus the element's own rect, so nothing
    /// is painted under the element. A sharp shadow is a single QuadMinus. A blurred one stretches
    /// the ShadowTex nine-slice over the rect grown by pad.
    /// </summary>
    static void OuterShadow(MeshGenerationContext mgc, Rect el, Vector4 rad, Shadow s)
    {
        if (s.col.a <= 0) return;
        var r = new Rect(el.x + s.OffsetX - s.spread, el.y + s.OffsetY - s.spread,
                         el.width + 2 * s.spread, el.height + 2 * s.spread);
        if (r.width <= 0 || r.height <= 0) return;
        var tint = (Color32)s.col;
        // The corner radius for the texture is the largest of the four radii plus any positive
        // spread, and the call below caps it at 40.
        float maxR = Mathf.Max(rad.x, Mathf.Max(rad.y, Mathf.Max(rad.z, rad.w))) + (s.spread > 0 ? s.spread : 0);
        if (s.blur <= .5f)
        {
            QuadMinus(mgc, null, r.xMin, r.yMin, r.xMax, r.yMax, 0, 0, 1, 1, tint, el);
            return;
        }
        Texture2D tex = ShadowTex(s.blur, Mathf.Min(maxR, 40f), false, out int pad, out int core);
        int S = 2 * (pad + core);
        float m = pad + core;
        float bx0 = r.xMin - pad, by0 = r.yMin - pad, bx1 = r.xMax + pad, by1 = r.yMax + pad;
        float bw = bx1 - bx0, bh = by1 - by0;
        // Corner slices are m = pad + core wide, or half the box when the box is smaller. Example:
        // S 50 and m 25 on a 30px-wide box give mx0 15 and ux0 0.3.
        float mx0 = Mathf.Min(m, bw / 2), my0 = Mathf.Min(m, bh / 2);
        float ux0 = mx0 / S, uy1 = my0 / S;
        float[] xs = { bx0, bx0 + mx0, bx1 - mx0, bx1 }, ys = { by0, by0 + my0, by1 - my0, by1 };
        // v runs from 1 at the top to 0 at the bottom, because the texture rows were stored
        // flipped.
        float[] us = { 0, ux0, 1 - ux0, 1 }, vs = { 1, 1 - uy1, uy1, 0 };
        for (int row = 0; row < 3; row++)
            for (int col = 0; col < 3; col++)
                QuadMinus(mgc, tex, xs[col], ys[row], xs[col + 1], ys[row + 1], us[col], vs[row], us[col + 1], vs[row + 1], tint, el);
    }

    /// <summary>
    /// Paints inside pad everywhere except an offset hole shrunk by spread. With blur, an inverted
    /// ShadowTex nine-slice softens the hole's edge and is clipped to pad. Flat quads then cover
    /// any part of pad outside the sliced area.
    /// </summary>
    static void InsetShadow(MeshGenerationContext mgc, Rect pad, Shadow s)
    {
        if (s.col.a <= 0 || pad.width <= 0 || pad.height <= 0) return;
        var tint = (Color32)s.col;
        var hole = new Rect(pad.x + s.OffsetX + s.spread, pad.y + s.OffsetY + s.spread,
                            pad.width - 2 * s.spread, pad.height - 2 * s.spread);
        if (s.blur <= .5f)
        {
            float hx0 = Mathf.Clamp(hole.xMin, pad.xMin, pad.xMax), hy0 = Mathf.Clamp(hole.yMin, pad.yMin, pad.yMax);
            float hx1 = Mathf.Clamp(hole.xMax, pad.xMin, pad.xMax), hy1 = Mathf.Clamp(hole.yMax, pad.yMin, pad.yMax);
            // When spread collapses the hole, the whole padding box is shadowed.
            if (hole.width <= 0 || hole.height <= 0)
            {
                Quad(mgc, null, pad.xMin, pad.yMin, pad.xMax, pad.yMax, 0, 0, 1, 1, tint);
                return;
            }
            // These four quads are pad minus the hole, with the hole clamped into pad.
            Quad(mgc, null, pad.xMin, pad.yMin, pad.xMax, hy0, 0, 0, 1, 1, tint);
            Quad(mgc, null, pad.xMin, hy1, pad.xMax, pad.yMax, 0, 0, 1, 1, tint);
            Quad(mgc, null, pad.xMin, hy0, hx0, hy1, 0, 0, 1, 1, tint);
            Quad(mgc, null, hx1, hy0, pad.xMax, hy1, 0, 0, 1, 1, tint);
            return;
        }
        Texture2D tex = ShadowTex(s.blur, 0f, true, out int padC, out int core);
        int S = 2 * (padC + core);
        float m = padC + core;
        float bx0 = hole.xMin - padC, by0 = hole.yMin - padC, bx1 = hole.xMax + padC, by1 = hole.yMax + padC;
        float bw = bx1 - bx0, bh = by1 - by0;
        float mx0 = Mathf.Min(m, bw / 2), my0 = Mathf.Min(m, bh / 2);
        float ux0 = mx0 / S, uy1 = my0 / S;
        float[] xs = { bx0, bx0 + mx0, bx1 - mx0, bx1 }, ys = { by0, by0 + my0, by1 - my0, by1 };
        float[] us = { 0, ux0, 1 - ux0, 1 }, vs = { 1, 1 - uy1, uy1, 0 };
        for (int row = 0; row < 3; row++)
            for (int col = 0; col < 3; col++)
            {
                // The centre slice is skipped because it lies over the hole's interior.
                if (col == 1 && row == 1) continue;
                ClipQuad(mgc, tex, xs[col], ys[row], xs[col + 1], ys[row + 1], us[col], vs[row], us[col + 1], vs[row + 1], tint, pad);
            }
        // 텍스처 밖의 pad 영역은 평면으로 채운다
        if (bx0 > pad.xMin) Quad(mgc, null, pad.xMin, pad.yMin, Mathf.Min(bx0, pad.xMax), pad.yMax, 0, 0, 1, 1, tint);
        if (bx1 < pad.xMax) Quad(mgc, null, Mathf.Max(bx1, pad.xMin), pad.yMin, pad.xMax, pad.yMax, 0, 0, 1, 1, tint);
        // The top and bottom fills span only between the texture's left and right edges, because
        // the left and right fills already cover the full height.
        if (by0 > pad.yMin) Quad(mgc, null, Mathf.Max(bx0, pad.xMin), pad.yMin, Mathf.Min(bx1, pad.xMax), Mathf.Min(by0, pad.yMax), 0, 0, 1, 1, tint);
        if (by1 < pad.yMax) Quad(mgc, null, Mathf.Max(bx0, pad.xMin), Mathf.Max(by1, pad.yMin), Mathf.Min(bx1, pad.xMax), pad.yMax, 0, 0, 1, 1, tint);
    }

    /// <summary>
    /// Works like Quad but clips to clip and interpolates the UVs to the cut edges. A quad entirely
    /// outside clip draws nothing.
    /// </summary>
    static void ClipQuad(MeshGenerationContext mgc, Texture tex, float x0, float y0, float x1, float y1, float u0, float v0, float u1, float v1, Color32 tint, Rect clip)
    {
        float U(float xx) => u0 + (u1 - u0) * (xx - x0) / (x1 - x0);
        float V(float yy) => v0 + (v1 - v0) * (yy - y0) / (y1 - y0);
        float X0 = Mathf.Max(x0, clip.xMin), Y0 = Mathf.Max(y0, clip.yMin), X1 = Mathf.Min(x1, clip.xMax), Y1 = Mathf.Min(y1, clip.yMax);
        if (X0 >= X1 || Y0 >= Y1) return;
        Quad(mgc, tex, X0, Y0, X1, Y1, U(X0), V(Y0), U(X1), V(Y1), tint);
    }

    /// <summary>
    /// Nine-slice border image. Source slices are bslice CSS px times the image's raster scale.
    /// Destination edges use BorderWidth when it is positive, and otherwise the element's border
    /// widths. The centre piece is drawn only with fill.
    /// </summary>
    static void BorderImage(MeshGenerationContext mgc, Rect r, Data d,
        float bt, float br, float bb, float bl)
    {
        var tex = KImg.LoadTexture(d.bimgUrl);
        if (tex == null) return;
        // 슬라이스는 CSS px × 래스터 스케일
        float sc = KImg.Scale(d.bimgUrl); float sl = d.bslice * sc;
        float tw = tex.width, th = tex.height;
        float wl = d.BorderWidth > 0 ? d.BorderWidth : bl, wr = d.BorderWidth > 0 ? d.BorderWidth : br;
        float wt = d.BorderWidth > 0 ? d.BorderWidth : bt, wb = d.BorderWidth > 0 ? d.BorderWidth : bb;
        float[] xs = { r.xMin, r.xMin + wl, r.xMax - wr, r.xMax };
        float[] ys = { r.yMin, r.yMin + wt, r.yMax - wb, r.yMax };
        // Example: slice 12 at scale 2 on a 96px-wide texture puts the u cuts at 24/96 = 0.25 and
        // 0.75.
        float[] us = { 0, sl / tw, 1 - sl / tw, 1 };
        // v is flipped so that the image's top rows land on the top row of quads.
        float[] vs = { 1, 1 - sl / th, sl / th, 0 };
        var tint = new Color32(255, 255, 255, 255);
        for (int row = 0; row < 3; row++)
            for (int col = 0; col < 3; col++)
            {
                if (col == 1 && row == 1 && !d.bfill) continue;
                Quad(mgc, tex, xs[col], ys[row], xs[col + 1], ys[row + 1], us[col], vs[row], us[col + 1], vs[row + 1], tint);
            }
    }

    /// <summary>
    /// A token starting with a digit sets the width, solid, dashed and dotted are skipped, and any
    /// other token is the colour. The defaults are 1px and white, and every style is drawn solid.
    /// </summary>
    static void Outline(MeshGenerationContext mgc, Rect r, Data d)
    {
        var toks = SplitSpace(d.outline);
        float ow = 1; Color col = Color.white;
        foreach (var t in toks)
        {
            if (char.IsDigit(t[0])) ow = KStyle.Num(t);
            else if (t != "solid" && t != "dashed" && t != "dotted") col = KStyle.Col(t);
        }
        float off = d.outlineOffset;
        // The ring lies outside the border box by the offset and is ow thick. Example: offset 2
        // and width 3 on a 100×40 box give a 110×50 ring at (-5, -5).
        var ring = new Rect(r.x - off - ow, r.y - off - ow, r.width + 2 * (off + ow), r.height + 2 * (off + ow));
        var c = (Color32)col;
        // The top and bottom bars take the full width, and the side bars fill between them, so the
        // corners are not drawn twice.
        Quad(mgc, null, ring.xMin, ring.yMin, ring.xMax, ring.yMin + ow, 0, 0, 1, 1, c);
        Quad(mgc, null, ring.xMin, ring.yMax - ow, ring.xMax, ring.yMax, 0, 0, 1, 1, c);
        Quad(mgc, null, ring.xMin, ring.yMin + ow, ring.xMin + ow, ring.yMax - ow, 0, 0, 1, 1, c);
        Quad(mgc, null, ring.xMax - ow, ring.yMin + ow, ring.xMax, ring.yMax - ow, 0, 0, 1, 1, c);
    }

    /// <summary>
    /// Handles three cases. An exclude gradient mask paints the background gradients as a ring. A
    /// vector mask is drawn tinted from the first background, with an optional glow behind it. A
    /// bitmap mask becomes a 9×9-vertex grid over the content box, with the colour carried by the
    /// vertex tints.
    /// </summary>
    static void Mask(MeshGenerationContext mgc, DomElement e, Data d, Rect r, Vector4 rad)
    {
        if (d.maskExclude && d.mask == "gradient")
        {
            // exclude: 바깥 박스에서 content 박스를 뺀 링만 칠한다
            float px = e.resolvedStyle.paddingTop, pl = e.resolvedStyle.paddingLeft;
            // inner is inset by padding only, measured from the border box.
            var inner = new Rect(pl, px, r.width - pl - e.resolvedStyle.paddingRight, r.height - px - e.resolvedStyle.paddingBottom);
            if (d.Backgrounds == null) return;
            foreach (var bg in d.Backgrounds) RingFill(mgc, e, d, r, inner, rad, bg);
            return;
        }
        Texture2D ut = null; VectorImage vi = null;
        if (d.mask != null && d.mask != "gradient")
        {
            ut = KImg.LoadTexture(d.mask);
            // A url that does not load as a bitmap is tried as a vector image.
            if (ut == null) vi = KImg.Vector(d.mask);
        }
        if (ut == null && vi == null) return;
        // The bitmap size is divided by the raster scale to get CSS px.
        float W = ut != null ? ut.width / KImg.Scale(d.mask) : vi.width;
        float H = ut != null ? ut.height / KImg.Scale(d.mask) : vi.height;
        // mask-size contain/auto: content 상자 안에서 비율 유지, 중앙 정렬
        var ml = new Rect(e.resolvedStyle.paddingLeft + e.resolvedStyle.borderLeftWidth,
                          e.resolvedStyle.paddingTop + e.resolvedStyle.borderTopWidth,
                          r.width - e.resolvedStyle.paddingLeft - e.resolvedStyle.paddingRight - e.resolvedStyle.borderLeftWidth - e.resolvedStyle.borderRightWidth,
                          r.height - e.resolvedStyle.paddingTop - e.resolvedStyle.paddingBottom - e.resolvedStyle.borderTopWidth - e.resolvedStyle.borderBottomWidth);
        // auto and contain both fit the mask inside the content box at its own aspect ratio,
        // centred, and other sizes stretch it. Example: a 24×24 mask in a 100×50 box scales by
        // 50/24 to 50×50 at x 25.
        if (d.maskSize == null || d.maskSize.Contains("contain") || d.maskSize == "auto")
        {
            float sc = Mathf.Min(ml.width / Mathf.Max(W, 1), ml.height / Mathf.Max(H, 1));
            float cw = W * sc, ch = H * sc;
            ml = new Rect(ml.x + (ml.width - cw) / 2, ml.y + (ml.height - ch) / 2, cw, ch);
        }
        // 마스크 색 = 첫 배경 그라디언트, 없으면 배경색(없으면 흰색)
        var g = d.Backgrounds != null && d.Backgrounds.Count > 0 ? d.Backgrounds[0] : null;
        // Without a visible background colour, the mask colour falls back to white.
        var fill = e.resolvedStyle.backgroundColor.a > 0 ? e.resolvedStyle.backgroundColor : Color.white;
        if (vi != null)
        {
            var v = SvgLoader.Tinted(d.mask, g, fill);
            if (v != null)
            {
                if (d.glow != null)
                {
                    var gv = SvgLoader.Tinted(d.mask, null, d.glow.Value);
                    if (gv != null)
                    {
                        // The glow copy is scaled by 1 + glowR/width (width at least 8) about the
                        // mask centre, and it is drawn first so it sits behind. Example: glowR 6
                        // on a 48px mask gives a ratio of 1.125.
                        float ratio = 1 + d.glowR / Mathf.Max(ml.width, 8);
                        var gc = new Rect(ml.center.x - ml.width * ratio / 2, ml.center.y - ml.height * ratio / 2, ml.width * ratio, ml.height * ratio);
                        mgc.DrawVectorImage(gv, gc.position, Angle.Degrees(0), new Vector2(gc.width / gv.width, gc.height / gv.height));
                    }
                }
                mgc.DrawVectorImage(v, ml.position, Angle.Degrees(0), new Vector2(ml.width / v.width, ml.height / v.height));
            }
            return;
        }
        // 81 vertices make a 9×9 grid, and 384 indices give 8×8 cells × 2 triangles × 3. The grid
        // lets the vertex tint follow a gradient across the mask.
        var m = mgc.Allocate(81, 384, ut);
        var ur = m.uvRegion;
        // Only a linear first layer tints by gradient; every other case uses the fill colour.
        float[] gp = g != null && g.kind == 'l' ? StopPositions(g, 1) : null;
        float gAng = g != null ? g.angle * Mathf.Deg2Rad : 0;
        Vector2 dir = new Vector2(Mathf.Sin(gAng), -Mathf.Cos(gAng));
        float glen = Mathf.Abs(ml.width * Mathf.Sin(gAng)) + Mathf.Abs(ml.height * Mathf.Cos(gAng));
        for (int j = 0; j <= 8; j++)
            for (int i = 0; i <= 8; i++)
            {
                float fx = i / 8f, fy = j / 8f;
                var p = new Vector2(ml.x + fx * ml.width, ml.y + fy * ml.height);
                Color32 tint;
                if (gp != null)
                {
                    float t = Vector2.Dot(p - ml.center, dir) / Mathf.Max(glen, .001f) + .5f;
                    // bgShiftX moves the sample point after clamping, and Sample then clamps or
                    // repeats t again.
                    t = Mathf.Clamp01(t) + d.bgShiftX / 100f;
                    tint = Sample(g, gp, t);
                }
                else tint = (Color32)fill;
                m.SetNextVertex(new Vertex
                {
                    position = new Vector3(p.x, p.y, Vertex.nearZ),
                    tint = tint,
                    uv = new Vector2(ur.xMin + fx * ur.width, ur.yMin + (1 - fy) * ur.height)
                });
            }
        for (int j = 0; j < 8; j++)
            for (int i = 0; i < 8; i++)
            {
                // a and b are a cell's top corners, and cc and dd its bottom corners, in the
                // 9-wide grid.
                ushort a = (ushort)(j * 9 + i), b = (ushort)(a + 1), cc = (ushort)(a + 9), dd = (ushort)(cc + 1);
                m.SetNextIndex(a); m.SetNextIndex(b); m.SetNextIndex(dd);
                m.SetNextIndex(a); m.SetNextIndex(dd); m.SetNextIndex(cc);
            }
    }

    // 바깥 rounded rect에서 inner rounded rect를 파낸 (outer − inner) 링으로 그라디언트를 칠한다
    static void RingFill(MeshGenerationContext mgc, DomElement e, Data d, Rect outer, Rect inner, Vector4 rad, Grad g)
    {
        // Only conic and linear layers are drawn in the ring.
        if (g.kind != 'c' && g.kind != 'l') return;
        // LinearTex gets the outer height as its length, which is what pixel stops are measured
        // against.
        var t = g.kind == 'c' ? ConicTex(g) : LinearTex(g, outer.height);
        RoundedPoly(outer, rad);
        var op = new List<Vector2>(poly);
        // The inner radii are the outer ones minus 2, floored at 0.
        RoundedPoly(inner, new Vector4(Mathf.Max(0, rad.x - 2), Mathf.Max(0, rad.y - 2), Mathf.Max(0, rad.z - 2), Mathf.Max(0, rad.w - 2)));
        var ip = new List<Vector2>(poly);
        // The outer and inner outlines are paired point by point. n takes the shorter list when
        // the corner segment counts differ.
        int n = Mathf.Min(op.Count, ip.Count);
        var m = mgc.Allocate(n * 2, n * 6, t);
        var ur = m.uvRegion;
        float ao = (g.angle + d.conicTurn) * Mathf.Deg2Rad;
        float cs = Mathf.Cos(-ao), sn = Mathf.Sin(-ao);
        Vector2 UV(Vector2 v)
        {
            float dx = (v.x - outer.x) / outer.width - g.CenterX, dy = (v.y - outer.y) / outer.height - g.CenterY;
            float x = dx * cs - dy * sn, y = dx * sn + dy * cs;
            var u = new Vector2(x + g.CenterX, 1 - (y + g.CenterY));
            return new Vector2(ur.xMin + u.x * ur.width, ur.yMin + u.y * ur.height);
        }
        for (int i = 0; i < n; i++)
        {
            m.SetNextVertex(new Vertex { position = new Vector3(op[i].x, op[i].y, Vertex.nearZ), tint = (Color32)Color.white, uv = UV(op[i]) });
            m.SetNextVertex(new Vertex { position = new Vector3(ip[i].x, ip[i].y, Vertex.nearZ), tint = (Color32)Color.white, uv = UV(ip[i]) });
        }
        for (int i = 0; i < n; i++)
        {
            // Each outer/inner pair forms a quad with the next pair, and the modulo closes the
            // ring.
            ushort a = (ushort)(i * 2), b = (ushort)(i * 2 + 1), an = (ushort)(((i + 1) % n) * 2), bn = (ushort)(((i + 1) % n) * 2 + 1);
            m.SetNextIndex(a); m.SetNextIndex(an); m.SetNextIndex(bn);
            m.SetNextIndex(a); m.SetNextIndex(bn); m.SetNextIndex(b);
        }
    }
}
