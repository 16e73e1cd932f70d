/*
 * Runs CSS-style keyframe animations on DomElement instances by writing interpolated values into
 * their inline UI Toolkit style each frame. Resolve reads the animation shorthand and the delay
 * and duration overrides, from inline style first and then the cascade's custom properties, and
 * turns each comma-separated entry into a Run whose frames come from KStyle.Keyframes. Tick
 * computes each run's local time and progress and passes it to Apply, which finds the surrounding
 * keyframes for each property and hands the eased pair to Set. Each Run records base values and
 * the properties it touched, so Clear can null that style and restore inline values when the
 * animation ends without fill or is removed. All state sits in static collections keyed by
 * element, including scratch collections that are reused on every call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

// `animation` shorthand + per-element @keyframes interpolation.
// Tick() evaluates every running animation each frame.

public static class KAnim {
    /// <summary>
    /// Parsed runs for each element, replaced whole by Resolve and dropped by Stop, or by Tick once
    /// the element has no panel.
    /// </summary>
    static readonly Dictionary<DomElement, List<Run>> runs = new();
    /// <summary>
    /// Last resolved key for each element, in the form "spec|delay|duration", or null when the
    /// element resolved to no animation; Resolve compares against it to skip re-parsing.
    /// </summary>
    static readonly Dictionary<DomElement, string> specs = new();
    /// <summary>
    /// Frames for each keyframes name; a name that is not found is cached as null, so
    /// KStyle.Keyframes is consulted only once per name.
    /// </summary>
    static readonly Dictionary<string, List<Frame>> frameCache = new();

    /// <summary>
    /// Offset is the frame's 0..1 position, read from "at"; ease is the frame's own timing function
    /// and governs the segment that starts at this frame.
    /// </summary>
    class Frame { public float Offset; public Dictionary<string, string> props; public string ease; }
    /// <summary>
    /// One animation entry on one element; dur and delay default to 0 seconds and iter to a single
    /// pass.
    /// </summary>
    class Run {
        public DomElement Element;
        public string name;
        public List<Frame> frames;
        public float dur, delay, iter = 1;
        public string dir = "normal", fill = "none", ease = "ease";
        public float start;           // real time
        /// <summary>
        /// Base values filled lazily by Base and kept for the run's life, including across a
        /// re-Resolve that keeps the same name.
        /// </summary>
        public Dictionary<string, string> baseVals = new();
        /// <summary>
        /// Properties Set has written; Clear resets only these.
        /// </summary>
        public HashSet<string> touched = new();
        public bool done;
    }

    /// <summary>
    /// Unscaled time keeps animations moving when Time.timeScale is changed or zero.
    /// </summary>
    public static float Now => Time.unscaledTime;

    /// <summary>
    /// For an element with no animation and no earlier entry in specs, both key and old are null,
    /// so the method returns at once.
    /// </summary>
    public static void Resolve(DomElement e) {
        // inline style="animation:..." wins over the cascade.
        var spec = e.inline != null && e.inline.TryGetValue("animation", out var a) ? a : e.Style.own.GetValueOrDefault("--k-anim");
        var delayS = e.inline != null && e.inline.TryGetValue("animation-delay", out var d) ? d : e.Style.own.GetValueOrDefault("--k-animation-delay");
        var durS = e.inline != null && e.inline.TryGetValue("animation-duration", out var dur) ? dur : e.Style.own.GetValueOrDefault("--k-animation-duration");
        // Example: "fade 1s" with no overrides gives the key "fade 1s||"; a missing value or
        // "none" gives null, which clears everything below.
        var key = spec == null || spec == "none" ? null : $"{spec}|{delayS}|{durS}";
        specs.TryGetValue(e, out var old);
        // An unchanged key leaves the existing runs and their progress untouched.
        if (key == old) return;
        specs[e] = key;
        var parsed = new List<Run>();
        if (key != null) {
            var names = KStyle.SplitTopComma(spec);
            var delays = delayS != null ? KStyle.SplitTopComma(delayS) : null;
            var durs = durS != null ? KStyle.SplitTopComma(durS) : null;
            for (var i = 0; i < names.Count; i++) {
                var r = Parse(e, names[i].Trim());
                if (r == null) continue;
                // Shorter override lists reuse their last entry: with names a, b, c and delays
                // "1s, 2s", c gets 2s.
                if (delays != null) r.delay = Sec(delays[Math.Min(i, delays.Count - 1)].Trim());
                if (durs != null) r.dur = Sec(durs[Math.Min(i, durs.Count - 1)].Trim());
                parsed.Add(r);
            }
        }
        // animations that stay keep their progress; vanished ones are cleared
        if (runs.TryGetValue(e, out var prev)) foreach (var r in prev) {
            // Runs are matched by name, so a change such as a new duration keeps the start time
            // and done flag instead of restarting; with duplicate names, the first parsed entry
            // inherits the state.
            var live = parsed.Find(x => x.name == r.name);
            if (live != null) { live.start = r.start; live.baseVals = r.baseVals; live.touched = r.touched; live.done = r.done; }
            else Clear(r);
        }
        if (parsed.Count == 0) runs.Remove(e);
        else runs[e] = parsed;
    }

    // reassigning an already-running animation restarts it
    public static void Restart(DomElement e) {
        // Removing the spec makes the following Resolve re-parse even though the key is unchanged.
        if (!runs.TryGetValue(e, out var list)) {
            specs.Remove(e); Resolve(e); // not running yet → start via cascade
            return;
        }
        // The delay still applies after a restart, because Tick subtracts it from the new start.
        foreach (var r in list) { r.start = Now; r.done = false; }
    }

    /// <summary>
    /// Forgetting the spec as well means the next Resolve starts the animation fresh.
    /// </summary>
    public static void Stop(VisualElement ve) {
        if (ve is DomElement e && runs.TryGetValue(e, out var list)) {
            foreach (var r in list) Clear(r);
            runs.Remove(e);
            specs.Remove(e);
        }
    }

    static Run Parse(DomElement e, string s) {
        var toks = new List<string>();
        int depth = 0, start = 0;
        // Splits on spaces outside parentheses, so "cubic-bezier(.1, .7, 1, .1)" stays one token.
        for (var i = 0; i <= s.Length; i++) {
            if (i == s.Length || (s[i] == ' ' && depth == 0)) {
                if (i > start) toks.Add(s.Substring(start, i - start));
                start = i + 1;
            } else if (s[i] == '(') depth++;
            else if (s[i] == ')') depth--;
        }
        var r = new Run { Element = e, start = Now };
        // dur comes first; a second time token is delay (CSS rule)
        int t = 0;
        foreach (var o in toks) {
            // The order of the tests matters: a time is a token ending in "ms", or ending in "s"
            // and starting with a digit or '.'. Example: "fade .5s 100ms 3 linear" gives dur 0.5,
            // delay 0.1, iter 3 and ease linear, and any leftover token becomes the name, the last
            // one winning.
            if (o.EndsWith("ms") || (o.EndsWith("s") && char.IsDigit(o[0]) || o.EndsWith("s") && o[0] == '.')) { if (t++ == 0) r.dur = Sec(o); else r.delay = Sec(o); }
            else if (o == "infinite") r.iter = float.PositiveInfinity;
            else if (char.IsDigit(o[0]) || o[0] == '.') r.iter = KStyle.Num(o);
            else if (o == "normal" || o == "reverse" || o == "alternate" || o == "alternate-reverse") r.dir = o;
            else if (o == "forwards" || o == "backwards" || o == "both" || o == "none") r.fill = o;
            else if (o == "linear" || o.StartsWith("ease") || o.StartsWith("cubic-bezier") || o.StartsWith("steps")) r.ease = o;
            else if (o == "running" || o == "paused") { }
            else r.name = o;
        }
        // Entries without a name, or whose keyframes are unknown, are dropped by Resolve.
        if (r.name == null) return null;
        r.frames = Frames(r.name);
        if (r.frames == null) return null;
        return r;
    }

    /// <summary>
    /// Expects an array of objects with a numeric "at" and a "props" object; no sorting happens,
    /// and Apply's lo/hi search relies on the frames coming in ascending offset order.
    /// </summary>
    static List<Frame> Frames(string name) {
        if (frameCache.TryGetValue(name, out var cached)) return cached;
        if (!(KStyle.Keyframes[name] is JArray arr)) { frameCache[name] = null; return null; }
        var list = new List<Frame>();
        foreach (JObject o in arr) {
            var props = new Dictionary<string, string>();
            string ease = null;
            foreach (var prop in (JObject)o["props"]) {
                // The timing function is taken out of props so Apply never interpolates it as a
                // property.
                if (prop.Key == "animation-timing-function") { ease = (string)prop.Value; continue; }
                props[prop.Key] = (string)prop.Value;
            }
            list.Add(new Frame { Offset = (float)o["at"], props = props, ease = ease });
        }
        frameCache[name] = list;
        return list;
    }

    /// <summary>
    /// "250ms" becomes 0.25; any other value is the number KStyle.Num reads, taken as seconds.
    /// </summary>
    static float Sec(string v) => v.EndsWith("ms") ? KStyle.Num(v) / 1000f : KStyle.Num(v);

    public static void Tick() {
        var t = Now;
        dead.Clear();
        foreach (var (e, list) in runs) {
            // Detached elements are collected and removed after the loop, because the dictionary
            // cannot change while it is being enumerated; their styles are not cleared.
            if (e.panel == null) { dead.Add(e); continue; }
            foreach (var r in list) {
            if (r.done) continue;
            float local = t - r.start - r.delay;
            // During the delay, only a backwards or both fill shows the start state; Dir turns
            // this into p = 1 for reverse.
            if (local < 0) {
                if (r.fill == "backwards" || r.fill == "both")
                    Apply(r, Dir(r, 0, 0f));
                continue;
            }
            // The tiny floor avoids division by zero, so a 0s animation finishes on the first tick
            // after its delay.
            float dur = Mathf.Max(r.dur, .0001f);
            // An infinite iteration count makes total infinite, so such a run never becomes done.
            float total = r.iter * dur;
            if (local >= total) {
                r.done = true;
                // The final state uses the last iteration: iter 3 gives iteration 2 at p 1, and
                // iter 2.5 gives iteration 2 at p 0.5; alternate with iter 2 lands on iteration 1,
                // which Dir flips to 0, the first frame.
                if (r.fill == "forwards" || r.fill == "both")
                    Apply(r, Dir(r, (int)Mathf.Floor(r.iter % 1 == 0 ? r.iter - 1 : r.iter), r.iter % 1 == 0 ? 1 : r.iter % 1));
                else Clear(r);
                continue;
            }
            // Example: dur 2 and local 5 give iteration 2 at p 0.5.
            int iter = (int)(local / dur);
            float p = (local - iter * dur) / dur;
            Apply(r, Dir(r, iter, p));
            }
        }
        foreach (var e in dead) { runs.Remove(e); specs.Remove(e); }
    }

    /// <summary>
    /// Maps progress within an iteration to keyframe progress: alternate flips odd iterations, and
    /// alternate-reverse flips even ones.
    /// </summary>
    static float Dir(Run r, int iter, float p) {
        return r.dir switch {
            "reverse" => 1f - p,
            "alternate" when iter % 2 != 0 => 1f - p,
            "alternate-reverse" when iter % 2 == 0 => 1f - p,
            _ => p,
        };
    }

    // keyframe properties are independent channels (opacity at 0%, transform
    // at n%) — interpolate per-property. Outside a property's frames the
    // element's base value (baseVals) stands in.
    static readonly HashSet<string> propNames = new();
    /// <summary>
    /// For each property, lo is the last frame at or before p and hi is the first frame at or after
    /// p, both among the frames that define that property. Example: a transform set only at 0.5,
    /// with p 0.75, runs from that value toward Base "none" at offset 1, with k 0.5.
    /// </summary>
    static void Apply(Run r, float p) {
        propNames.Clear();
        foreach (var fr in r.frames) foreach (var k in fr.props.Keys) propNames.Add(k);
        foreach (var prop in propNames) {
            Frame lo = null, hi = null;
            foreach (var fr in r.frames) if (fr.props.ContainsKey(prop)) {
                if (fr.Offset <= p) lo = fr;
                if (fr.Offset >= p && hi == null) hi = fr;
            }
            var a = lo != null ? lo.props[prop] : Base(r, prop);
            var b = hi != null ? hi.props[prop] : Base(r, prop);
            var from = lo?.Offset ?? 0f;
            var to = hi?.Offset ?? 1f;
            // When p lands exactly on a frame, lo and hi are the same frame, to equals from, and k
            // is 1, which selects that frame's value.
            var k = to > from ? (p - from) / (to - from) : 1f;
            // The easing comes from the segment's starting frame; before the first frame, or when
            // that frame has none, the run's easing applies.
            var ease = lo?.ease ?? r.ease;
            k = Ease(ease, Mathf.Clamp01(k));
            Set(r, prop, a, b, k);
        }
    }

    /// <summary>
    /// Computed from resolvedStyle the first time a property needs it, then cached; properties not
    /// listed fall back to "0", and an unset left or top becomes "0px".
    /// </summary>
    static string Base(Run r, string prop) {
        if (r.baseVals.TryGetValue(prop, out var v)) return v;
        var rs = r.Element.resolvedStyle;
        var s = prop switch {
            "opacity" => rs.opacity.ToString(CultureInfo.InvariantCulture),
            "transform" => "none",
            "letter-spacing" => rs.letterSpacing.ToString(CultureInfo.InvariantCulture) + "px",
            "left" => float.IsNaN(rs.left) ? "0px" : rs.left + "px",
            "top" => float.IsNaN(rs.top) ? "0px" : rs.top + "px",
            "width" => rs.width + "px",
            "height" => rs.height + "px",
            "color" => Hex(rs.color),
            "background-color" or "background" => Hex(rs.backgroundColor),
            "border-color" => Hex(rs.borderTopColor),
            "box-shadow" => r.Element.Style.own.GetValueOrDefault("--k-shadow") ?? "none",
            "filter" => r.Element.Style.own.GetValueOrDefault("--k-filter") ?? "none",
            "background-position" => "0% 0",
            "visibility" => "visible",
            _ => "0",
        };
        return r.baseVals[prop] = s;
    }

    /// <summary>
    /// Includes alpha (#RRGGBBAA), so transparency is interpolated too.
    /// </summary>
    static string Hex(Color c) => "#" + ColorUtility.ToHtmlStringRGBA(c);

    /// <summary>
    /// Both endpoints have var() resolved on every call, and the property goes into touched before
    /// the switch, even if no case handles it.
    /// </summary>
    static void Set(Run r, string prop, string a, string b, float k) {
        var e = r.Element;
        var s = e.style;
        r.touched.Add(prop);
        a = KStyle.ResolveVars(e, a);
        b = KStyle.ResolveVars(e, b);
        switch (prop) {
            case "opacity":
                s.opacity = Mathf.Lerp(KStyle.Num(a), KStyle.Num(b), k);
                break;
            case "transform":
                {
                    // Each side is reduced to one translate, one scale and one rotate, and each
                    // part is interpolated separately, whatever the order of the functions in the
                    // string.
                    var ta = TransformSpec.Parse(a); var tb = TransformSpec.Parse(b);
                    s.translate = new Translate(LerpLen(ta.TranslateX, tb.TranslateX, k), LerpLen(ta.TranslateY, tb.TranslateY, k));
                    s.scale = new Scale(new Vector3(Mathf.Lerp(ta.ScaleX, tb.ScaleX, k), Mathf.Lerp(ta.ScaleY, tb.ScaleY, k), 1));
                    s.rotate = new Rotate(Mathf.Lerp(ta.rot, tb.rot, k));
                }
                break;
            case "scale":
                {
                    var f = Mathf.Lerp(KStyle.Num(a), KStyle.Num(b), k);
                    s.scale = new Scale(new Vector3(f, f, 1));
                }
                break;
            case "color":
                s.color = Color.Lerp(KStyle.Col(a), KStyle.Col(b), k);
                break;
            case "background" or "background-color":
                // When either endpoint is a gradient, the frame writes nothing and the previous
                // background color stays.
                if (a.Contains("gradient(") || b.Contains("gradient(")) break; // gradients aren't lerped
                s.backgroundColor = Color.Lerp(KStyle.Col(a), KStyle.Col(b), k);
                break;
            case "border-color":
                var bc = Color.Lerp(KStyle.Col(a), KStyle.Col(b), k);
                s.borderTopColor = s.borderBottomColor = s.borderLeftColor = s.borderRightColor = bc;
                break;
            case "left":
                // The axis flag lets KStyle.Eval resolve relative units against the matching
                // dimension.
                s.left = Mathf.Lerp(Px(e, a, true), Px(e, b, true), k);
                break;
            case "top":
                s.top = Mathf.Lerp(Px(e, a, false), Px(e, b, false), k);
                break;
            case "width":
                s.width = Mathf.Lerp(Px(e, a, true), Px(e, b, true), k);
                break;
            case "height":
                s.height = Mathf.Lerp(Px(e, a, false), Px(e, b, false), k);
                break;
            case "letter-spacing":
                s.letterSpacing = Mathf.Lerp(KStyle.Num(a), KStyle.Num(b), k);
                break;
            case "visibility":
                // Discrete: the start value holds until k reaches 1, so hidden to visible switches
                // only at the end of the segment.
                s.visibility = (k < 1 ? a : b) == "hidden" ? Visibility.Hidden : Visibility.Visible;
                break;
            case "background-position":
                if (KPaint.GetPaint(e) is { } bd) {
                    // Only the first, horizontal component of the position is used, and it is
                    // written into the paint data, not into the style.
                    bd.bgShiftX = Mathf.Lerp(KStyle.Num(a.Split(' ')[0]), KStyle.Num(b.Split(' ')[0]), k);
                    e.MarkDirtyRepaint();
                }
                break;
            // Interpolated as an angle into the paint data's conicTurn.
            case "--apa":
                if (KPaint.GetPaint(e) is { } ad) {
                    ad.conicTurn = Mathf.Lerp(KStyle.Angle(a), KStyle.Angle(b), k);
                    e.MarkDirtyRepaint();
                }
                break;
            case "box-shadow":
                // lerp the parsed shadow layers
                if (KPaint.GetPaint(e) is { } bp) {
                    var la = a == "none" ? new List<KPaint.Shadow>() : KPaint.ParseShadows(a);
                    var lb = b == "none" ? new List<KPaint.Shadow>() : KPaint.ParseShadows(b);
                    var outL = new List<KPaint.Shadow>();
                    // Lists of different lengths are padded with transparent layers with zero
                    // offset and blur, which borrow inset from the other side. For example, "none"
                    // to one layer fades that layer in; blur is rounded, and inset follows the
                    // start layer.
                    for (var i = 0; i < Math.Max(la.Count, lb.Count); i++) {
                        var sa = i < la.Count ? la[i] : new KPaint.Shadow { col = new Color(0, 0, 0, 0), inset = lb[i].inset };
                        var sb = i < lb.Count ? lb[i] : new KPaint.Shadow { col = new Color(0, 0, 0, 0), inset = sa.inset };
                        outL.Add(new KPaint.Shadow {
                            OffsetX = Mathf.Lerp(sa.OffsetX, sb.OffsetX, k), OffsetY = Mathf.Lerp(sa.OffsetY, sb.OffsetY, k),
                            blur = Mathf.Round(Mathf.Lerp(sa.blur, sb.blur, k)), spread = Mathf.Lerp(sa.spread, sb.spread, k),
                            col = Color.Lerp(sa.col, sb.col, k), inset = sa.inset,
                        });
                    }
                    bp.shadows = outL; bp.painted = true; e.MarkDirtyRepaint();
                }
                break;
            case "filter":
                // blur() + drop-shadow() only
                var bl = Fn(a, "blur"); var bt = Fn(b, "blur");
                var filt = new List<FilterFunction>();
                // Only blur values above 0.05 emit a filter; otherwise the inline filter is reset
                // to Null.
                var bv = Mathf.Lerp(bl, bt, k);
                if (bv > .05f) { var ff = new FilterFunction(FilterFunctionType.Blur); ff.AddParameter(new FilterParameter(bv)); filt.Add(ff); }
                s.filter = filt.Count > 0 ? filt : StyleKeyword.Null;
                {
                    // The glow is written only when at least one side has a drop-shadow with a
                    // positive radius.
                    var (gc, gr) = Glow(a); var (hc, hr) = Glow(b);
                    if (KPaint.GetPaint(e) is { } gd && (gr > 0 || hr > 0)) {
                        gd.glow = Color.Lerp(gc, hc, k); gd.glowR = Mathf.Lerp(gr, hr, k); e.MarkDirtyRepaint();
                    }
                }
                break;
            case "fill" or "stroke" or "stop-color":
                // SVG paint props → SvgElement.SetStyleValue is virtual
                SvgLoader.AnimProp(e, prop, Color.Lerp(KStyle.Col(a), KStyle.Col(b), k));
                break;
        }
    }

    /// <summary>
    /// Passes the text after the parenthesis, for example "4px) brightness(2)", to KStyle.Num; it
    /// returns 0 when the function is absent.
    /// </summary>
    static float Fn(string v, string fn) {
        var i = v.IndexOf(fn + "(", StringComparison.Ordinal);
        return i < 0 ? 0 : KStyle.Num(v.Substring(i + fn.Length + 1));
    }
    static (Color, float) Glow(string v) {
        var i = v.IndexOf("drop-shadow(", StringComparison.Ordinal);
        if (i < 0) return (new Color(0, 0, 0, 0), 0);
        // Starts just after "drop-shadow(" and counts nesting, so a color like rgba(...) inside
        // does not end the scan.
        int dp = 0, e = i + 12;
        for (; e < v.Length; e++) { if (v[e] == '(') dp++; else if (v[e] == ')') { if (dp == 0) break; dp--; } }
        // Example: "drop-shadow(0 0 6px #0ff)" gives the tokens 0, 0, 6px and #0ff, so the result
        // is KStyle.Col("#0ff") with radius 6; without a color the glow is black, and with fewer
        // than three tokens the radius is 0.
        var args = v.Substring(i + 12, e - i - 12).Trim();
        var toks = new List<string>();
        int depth = 0, start = 0;
        for (var k = 0; k <= args.Length; k++) {
            if (k == args.Length || (args[k] == ' ' && depth == 0)) { if (k > start) toks.Add(args.Substring(start, k - start)); start = k + 1; }
            else if (args[k] == '(') depth++; else if (args[k] == ')') depth--;
        }
        // drop-shadow(x y blur color) — blur is toks[2]
        return (toks.Count > 3 ? KStyle.Col(toks[3]) : Color.black, toks.Count > 2 ? KStyle.Num(toks[2]) : 0);
    }

    static float Px(DomElement e, string v, bool horiz) {
        return KStyle.Eval(e, v, horiz ? KStyle.Axis.X : KStyle.Axis.Y);
    }

    // Length isn't lerpable across units
    static Length LerpLen(Length a, Length b, float k) {
        // A zero side takes the other side's unit, so 0 to 50% is interpolated in percent; mixed
        // non-zero units switch at k 0.5.
        if (a.unit == b.unit || a.value == 0 || b.value == 0) {
            var u = a.value == 0 ? b.unit : a.unit;
            return new Length(Mathf.Lerp(a.value, b.value, k), u);
        }
        return k < .5f ? a : b;
    }

    struct TransformSpec {
        public Length TranslateX, TranslateY; public float ScaleX, ScaleY, rot;
        public static TransformSpec Parse(string v) {
            // Percent stays relative, vh and vw become pixels from the current KDom screen size,
            // and anything else is read as pixels.
            Length L(string s) => s.EndsWith("%") ? new Length(KStyle.Num(s), LengthUnit.Percent)
                : s.EndsWith("vh") ? new Length(KStyle.Num(s) / 100 * KDom.ScreenH)
                : s.EndsWith("vw") ? new Length(KStyle.Num(s) / 100 * KDom.ScreenW)
                : new Length(KStyle.Num(s));
            // Scale defaults to 1 so that "none", or a transform without scale, stays at identity.
            var tf = new TransformSpec { ScaleX = 1, ScaleY = 1 };
            if (string.IsNullOrEmpty(v) || v == "none") return tf;
            // Matches name(args) with one level of nested parentheses allowed; args are split on
            // commas and spaces. A repeated function overwrites the earlier one instead of adding
            // to it, and unlisted functions are ignored.
            foreach (Match m in Regex.Matches(v, @"(\w+)\(([^()]*(?:\([^()]*\))*[^()]*)\)")) {
                var fn = m.Groups[1].Value;
                var p = m.Groups[2].Value.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                switch (fn) {
                    // translate with one argument sets Y to 0, as a single-argument scale below
                    // sets both axes.
                    case "translate": tf.TranslateX = L(p[0]); tf.TranslateY = p.Length > 1 ? L(p[1]) : new Length(0); break;
                    case "translateX": tf.TranslateX = L(p[0]); break;
                    case "translateY": tf.TranslateY = L(p[0]); break;
                    case "scale":
                        tf.ScaleX = KStyle.Num(p[0]);
                        tf.ScaleY = p.Length > 1 ? KStyle.Num(p[1]) : tf.ScaleX;
                        break;
                    case "scaleX": tf.ScaleX = KStyle.Num(p[0]); break;
                    case "scaleY": tf.ScaleY = KStyle.Num(p[0]); break;
                    case "rotate": tf.rot = KStyle.Angle(p[0]); break;
                }
            }
            return tf;
        }
    }

    /// <summary>
    /// The keywords map to the CSS control points; null is treated as "ease", and anything
    /// unrecognised falls through to linear.
    /// </summary>
    public static float Ease(string f, float t) {
        switch (f) {
            case null or "ease": return Bezier(.25f, .1f, .25f, 1, t);
            case "linear": return t;
            case "ease-in": return Bezier(.42f, 0, 1, 1, t);
            case "ease-out": return Bezier(0, 0, .58f, 1, t);
            case "ease-in-out": return Bezier(.42f, 0, .58f, 1, t);
        }
        if (f.StartsWith("cubic-bezier(")) {
            // Takes the four numbers after "cubic-bezier("; there is no check that four are
            // present.
            var p = f.Substring(13).TrimEnd(')').Split(',');
            return Bezier(KStyle.Num(p[0]), KStyle.Num(p[1]), KStyle.Num(p[2]), KStyle.Num(p[3]), t);
        }
        if (f.StartsWith("steps(")) {
            var p = f.Substring(6).TrimEnd(')').Split(',');
            // At least one step is used. Example: steps(4) at t 0.6 gives floor(2.4)/4 = 0.5, and
            // with start it gives 0.75; the result is capped at 1.
            int n = Math.Max(1, (int)KStyle.Num(p[0]));
            bool start = p.Length > 1 && p[1].Trim().StartsWith("start") || p.Length > 1 && p[1].Trim() == "jump-start";
            return Mathf.Min(1, (Mathf.Floor(t * n) + (start ? 1 : 0)) / n);
        }
        return t;
    }

    // CSS cubic-bezier: solve x(t)=x by Newton-Raphson, bisection as fallback
    static float Bezier(float x1, float y1, float x2, float y2, float x) {
        // Polynomial coefficients for a curve fixed at (0,0) and (1,1), so SX and SY are evaluated
        // in Horner form.
        float cx = 3 * x1, bx = 3 * (x2 - x1) - cx, ax = 1 - cx - bx;
        float cy = 3 * y1, by = 3 * (y2 - y1) - cy, ay = 1 - cy - by;
        float SX(float t) => ((ax * t + bx) * t + cx) * t;
        float SY(float t) => ((ay * t + by) * t + cy) * t;
        float DX(float t) => (3 * ax * t + 2 * bx) * t + cx;
        float t = x;
        // Up to 8 Newton steps starting from t = x, stopping early when the slope is near zero.
        for (int i = 0; i < 8; i++) {
            float e = SX(t) - x;
            if (Mathf.Abs(e) < 1e-4f) return SY(t);
            float d = DX(t);
            if (Mathf.Abs(d) < 1e-6f) break;
            t -= e / d;
        }
        // Bisection starts again from x inside [0,1], with 20 halvings, and returns the last
        // estimate even if the tolerance was not met.
        float lo = 0, hi = 1; t = x;
        for (int i = 0; i < 20; i++) {
            float v = SX(t); if (Mathf.Abs(v - x) < 1e-4f) break;
            if (v < x) lo = t; else hi = t;
            t = (lo + hi) / 2;
        }
        return SY(t);
    }

    /// <summary>
    /// Scratch list reused by Tick to collect detached elements.
    /// </summary>
    static readonly List<DomElement> dead = new();
    /// <summary>
    /// Nulling an inline value lets the stylesheet value show again; only properties in touched are
    /// reset.
    /// </summary>
    static void Clear(Run r) {
        var s = r.Element.style;
        foreach (var prop in r.touched) {
            switch (prop) {
                case "opacity": s.opacity = StyleKeyword.Null; break;
                // transform and scale share translate, scale and rotate, so either one resets all
                // three.
                case "transform" or "scale": s.translate = StyleKeyword.Null; s.scale = StyleKeyword.Null; s.rotate = StyleKeyword.Null; break;
                case "color": s.color = StyleKeyword.Null; break;
                case "background" or "background-color": s.backgroundColor = StyleKeyword.Null; break;
                case "border-color": s.borderTopColor = s.borderBottomColor = s.borderLeftColor = s.borderRightColor = StyleKeyword.Null; break;
                case "left": s.left = StyleKeyword.Null; break;
                case "top": s.top = StyleKeyword.Null; break;
                case "width": s.width = StyleKeyword.Null; break;
                case "height": s.height = StyleKeyword.Null; break;
                case "letter-spacing": s.letterSpacing = StyleKeyword.Null; break;
                case "visibility": s.visibility = StyleKeyword.Null; break;
                case "filter":
                    s.filter = StyleKeyword.Null;
                    if (KPaint.GetPaint(r.Element) is { } fd) fd.glow = null;
                    continue;
                case "box-shadow":
                case "background-position":
                case "--apa":
                    // KPaint caches the last resolved values (Signature) while
                    // animated values were written straight into it, so
                    // invalidate + re-Resolve.
                    if (KPaint.GetPaint(r.Element) is { } pd) {
                        pd.Signature = null; pd.bgShiftX = 0; pd.conicTurn = 0;
                        KPaint.Resolve(r.Element);
                    }
                    continue;
            }
        }
        // restore inline values
        if (r.Element.inline != null) foreach (var prop in r.touched)
            if (r.Element.inline.TryGetValue(prop, out var v)) KStyle.SetInlineProp(r.Element, prop, v);
        // Emptying touched means a second Clear, such as from Stop after fill, resets nothing
        // again.
        r.touched.Clear();
    }
}
