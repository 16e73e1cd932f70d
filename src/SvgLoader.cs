/*
 * Turns authored SVG markup into Unity VectorImage backgrounds for UI elements. SetMarkup parses
 * the markup once into a Node tree and attaches it to the element through a weakly keyed Host.
 * Render then writes that tree back out as plain SVG text with var(), calc(), matched rules,
 * inline style, sampled keyframes and colour overrides folded into attributes. The resulting
 * string is both the cache key and the input to Build, so output that has not changed skips the
 * rebuild. Tick keeps re-rendering hosts that have a running --o tween or keyframe animation.
 * Tinted is a separate path that loads an SVG, repaints its shapes with a colour or linear
 * gradient, and caches the image per url, gradient and colour.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Unity.VectorGraphics;

/// <summary>
/// Inline SVG icons: parse the authored markup, resolve var()/calc() and the
/// matched style rules into plain attributes, and hand the result to
/// Unity.VectorGraphics. Keyframe animations are sampled and quantized so the
/// vector image isn't rebuilt 60 times a second.
/// </summary>
public static class SvgLoader
{
    /// <summary>
    /// Element or text node that implements INode, so CssSelector can match it. A top-level svg
    /// node has a null parent and reports its host DomElement as its parent, which lets selectors
    /// climb from the icon into the UI tree.
    /// </summary>
    class Node : INode
    {
        public string tag;       // "#text" for text nodes
        public string text;
        public List<KeyValuePair<string, string>> attrs = new List<KeyValuePair<string, string>>();
        public List<Node> kids = new List<Node>();
        public Node parent;
        /// <summary>
        /// Set only on the tree root, by SetMarkup.
        /// </summary>
        public DomElement host;
        /// <summary>
        /// Position in the parent's kids list at parse time. Text nodes share that list, so sibling
        /// lookups can land on a text node.
        /// </summary>
        public int index;
        public string Tag => tag;
        public string Id => GetAttribute("id");
        /// <summary>
        /// Splits on single spaces. Empty pieces from repeated spaces match only an empty class
        /// name.
        /// </summary>
        public bool HasClass(string c) { var v = GetAttribute("class"); if (v == null) return false; foreach (var p in v.Split(' ')) if (p == c) return true; return false; }
        public string Attr(string n) => GetAttribute(n);
        public INode ParentNode => (INode)parent ?? host;
        public INode PrevNode => parent != null && index > 0 ? parent.kids[index - 1] : null;
        public INode NextNode => parent != null && index < parent.kids.Count - 1 ? parent.kids[index + 1] : null;
        /// <summary>
        /// Reports false for every state, so state queries on SVG nodes do not match.
        /// </summary>
        public bool State(string s) => false;
        public string GetAttribute(string n)
        {
            // Linear scan where the first match wins. Parse keeps duplicate attributes, so any
            // later duplicate is invisible here.
            for (int i = 0; i < attrs.Count; i++) if (attrs[i].Key == n) return attrs[i].Value;
            return null;
        }
        public void Set(string n, string v)
        {
            // Replaces the first matching entry in place, so attribute order is kept, or appends a
            // new entry.
            for (int i = 0; i < attrs.Count; i++) if (attrs[i].Key == n) { attrs[i] = new KeyValuePair<string, string>(n, v); return; }
            attrs.Add(new KeyValuePair<string, string>(n, v));
        }
    }

    // tiny XML walker — enough for the authored icon files
    static Node Parse(string s)
    {
        // Synthetic root that collects top-level nodes. The last entry on the stack is the element
        // currently open.
        var root = new Node { tag = "#root" };
        var stack = new List<Node> { root };
        for (int i = 0, n = s.Length; i < n;)
        {
            int lt = s.IndexOf('<', i);
            if (lt < 0) break;
            if (lt > i)
            {
                string t = s.Substring(i, lt - i);
                // Whitespace-only text is dropped. Other text is stored raw, with no entity
                // decoding.
                if (t.Trim().Length > 0)
                    stack[stack.Count - 1].kids.Add(new Node { tag = "#text", text = t });
            }
            // Anything starting with "<!" is skipped up to the next "-->", or to the end of the
            // input when none follows.
            if (lt + 1 < n && s[lt + 1] == '!') { int e = s.IndexOf("-->", lt, StringComparison.Ordinal); i = e < 0 ? n : e + 3; continue; }
            if (lt + 1 < n && s[lt + 1] == '?') { int e = s.IndexOf("?>", lt, StringComparison.Ordinal); i = e < 0 ? n : e + 2; continue; }
            if (lt + 1 < n && s[lt + 1] == '/')
            {
                // Pops back to the nearest open element with this name, implicitly closing
                // unclosed inner ones. A close tag with no match pops nothing, and k stops above 0
                // so the synthetic root stays.
                int gt = s.IndexOf('>', lt); string nm = s.Substring(lt + 2, gt - lt - 2).Trim();
                for (int k = stack.Count - 1; k > 0; k--) if (stack[k].tag == nm) { stack.RemoveRange(k, stack.Count - k); break; }
                i = gt + 1; continue;
            }
            // The tag name runs until whitespace, '>' or '/'.
            int p = lt + 1;
            while (p < n && !char.IsWhiteSpace(s[p]) && s[p] != '>' && s[p] != '/') p++;
            var node = new Node { tag = s.Substring(lt + 1, p - lt - 1) };
            bool selfClose = false;
            while (p < n)
            {
                while (p < n && char.IsWhiteSpace(s[p])) p++;
                if (s[p] == '>') { p++; break; }
                if (s[p] == '/' && p + 1 < n && s[p + 1] == '>') { selfClose = true; p += 2; break; }
                int ks = p;
                while (p < n && s[p] != '=' && !char.IsWhiteSpace(s[p]) && s[p] != '>' && s[p] != '/') p++;
                string key = s.Substring(ks, p - ks);
                string val = "";
                while (p < n && char.IsWhiteSpace(s[p])) p++;
                if (p < n && s[p] == '=')
                {
                    p++; while (p < n && char.IsWhiteSpace(s[p])) p++;
                    char q = s[p];
                    // Quoted values are entity-decoded through HtmlParser.Decode. Unquoted values
                    // run to whitespace or '>' and are stored as written.
                    if (q == '"' || q == '\'') { int vs = ++p; while (p < n && s[p] != q) p++; val = HtmlParser.Decode(s.Substring(vs, p - vs)); p++; }
                    else { int vs = p; while (p < n && !char.IsWhiteSpace(s[p]) && s[p] != '>') p++; val = s.Substring(vs, p - vs); }
                }
                if (key.Length > 0) node.attrs.Add(new KeyValuePair<string, string>(key, val));
            }
            var par = stack[stack.Count - 1];
            // Children of the synthetic root get a null parent, so ParentNode falls back to the
            // host element.
            node.parent = par == root ? null : par;
            node.index = par.kids.Count;
            par.kids.Add(node);
            // Self-closing elements are never pushed, so later nodes become their siblings.
            if (!selfClose) stack.Add(node);
            i = p;
        }
        // Prefers the first top-level svg element, for example after an "<?xml ...?>" prolog.
        // Otherwise it returns the first top-level node, or the empty root when the markup has no
        // nodes.
        foreach (var k in root.kids) if (k.tag == "svg") { k.parent = null; return k; }
        return root.kids.Count > 0 ? root.kids[0] : root;
    }

    /// <summary>
    /// Per-element render state, created fresh by each SetMarkup call.
    /// </summary>
    class Host
    {
        public string markup;
        public Node tree;
        public Dictionary<string, float> shown = new Dictionary<string, float>();       // current: --o (0..1)
        /// <summary>
        /// Running transition per variable: start value, end value, start time and duration in
        /// unscaled seconds.
        /// </summary>
        public Dictionary<string, (float from, float to, float t0, float dt)> tween = new Dictionary<string, (float, float, float, float)>();
        /// <summary>
        /// Cleared at the start of each Render and set again by Write when a matched rule carries
        /// an animation. Tick re-renders while it is set.
        /// </summary>
        public bool animated;
        /// <summary>
        /// Phase origin for keyframe sampling. It restarts whenever the markup is set again.
        /// </summary>
        public float animStart;
        /// <summary>
        /// Last SVG text produced. Equal output leaves the current background untouched.
        /// </summary>
        public string lastKey;
        public Dictionary<string, Color> animProps; // live animation override
    }
    // weak keys: a host goes with its element once nothing else holds it
    static readonly ConditionalWeakTable<DomElement, Host> hosts = new ConditionalWeakTable<DomElement, Host>();
    /// <summary>
    /// Keyed by the full SVG text, so identical output from different elements shares one image.
    /// Failed builds are stored as null.
    /// </summary>
    static readonly Dictionary<string, VectorImage> cache = new Dictionary<string, VectorImage>();
    // --o transitions run on unscaled wall time
    const float TWEEN_DUR = 0.42f;
    /// <summary>
    /// The second control point's y of 1.5 makes the eased value overshoot the target before
    /// settling.
    /// </summary>
    const string TWEEN_EASE = "cubic-bezier(0.34, 1.5, 0.55, 1)";
    /// <summary>
    /// Shared by Write and WritePlain and cleared before each use, so one render must finish before
    /// the next starts.
    /// </summary>
    static readonly StringBuilder sb = new StringBuilder(4096);

    public static void SetMarkup(DomElement e, string markup)
    {
        // Replacing the Host drops any running tween and restarts keyframe phase.
        var h = new Host { markup = markup, tree = Parse(markup), animStart = Time.unscaledTime };
        h.tree.host = e;
        hosts.AddOrUpdate(e, h);
        // Root width and height size the element itself. Write leaves them off the root and emits
        // a viewBox instead.
        var wv = h.tree.GetAttribute("width"); var hv = h.tree.GetAttribute("height");
        if (wv != null) e.style.width = KStyle.Num(wv);
        if (hv != null) e.style.height = KStyle.Num(hv);
        // author classes land on the host so rules match
        var cls = h.tree.GetAttribute("class");
        // Copying the classes lets SvgRules match the root through the host element.
        if (cls != null) foreach (var c in cls.Split(' ')) if (c.Length > 0) e.AddToClassList(c);
        var sty = h.tree.GetAttribute("style");
        if (sty != null) KStyle.SetInline(e, sty);
        // ScaleToFit keeps the icon's aspect ratio inside the element box.
        e.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
        e.pickingMode = PickingMode.Ignore;
        // Renders immediately only when the element is already in a panel.
        if (e.panel != null) Render(e);
    }

    /// <summary>
    /// Elements without a host are ignored.
    /// </summary>
    public static void Resolve(DomElement e) { if (hosts.TryGetValue(e, out _)) Render(e); }

    /// <summary>
    /// Re-renders so that a changed --o or other variable reaches the output. Without a host it
    /// does nothing.
    /// </summary>
    public static void VarsChanged(DomElement e) { if (hosts.TryGetValue(e, out _)) Render(e); }

    /// <summary>
    /// Stores a colour per property. Write applies these on the root after inline style, so they
    /// override it.
    /// </summary>
    public static void AnimProp(DomElement e, string prop, Color c)
    {
        if (!hosts.TryGetValue(e, out var h)) return;
        (h.animProps ?? (h.animProps = new Dictionary<string, Color>()))[prop] = c;
        Render(e);
    }

    /// <summary>
    /// Renders each attached host that has a pending tween or an animation. The lastKey check
    /// inside Render avoids rebuilding when the sampled output repeats.
    /// </summary>
    public static void Tick()
    {
        foreach (var kv in hosts)
        {
            var e = kv.Key; var h = kv.Value;
            if (e.panel == null) continue;
            if (h.tween.Count > 0 || h.animated) Render(e);
        }
    }

    static void Render(DomElement e)
    {
        // The lookup result is not checked. Every caller confirms a host exists before calling.
        hosts.TryGetValue(e, out var h);
        float now = Time.unscaledTime;

        // resolve the transition for --o: if its source value changed, retarget
        foreach (var name in new[] { "--o" })
        {
            // When the variable is missing from the element's style chain, its shown value stays
            // as it was.
            var spec = KStyle.LookupVar(e, name);
            if (spec == null) continue;
            float target = KStyle.Num(spec);
            // The first sighting seeds the shown value directly, so an icon does not animate in
            // from nothing.
            if (!h.shown.TryGetValue(name, out float cur)) { h.shown[name] = target; continue; }
            // only dk-art hosts tween
            bool animateHere = e.ClassListContains("dk-art");
            // During a tween, only a changed target retargets it. The new tween starts from the
            // current shown value, so the motion does not jump.
            if (h.tween.TryGetValue(name, out var tw))
            {
                if (!Mathf.Approximately(tw.to, target)) h.tween[name] = (h.shown[name], target, now, TWEEN_DUR);
            }
            else if (!Mathf.Approximately(cur, target))
            {
                // Hosts without the dk-art class snap straight to the new value.
                if (animateHere) h.tween[name] = (cur, target, now, TWEEN_DUR);
                else h.shown[name] = target;
            }
            if (h.tween.TryGetValue(name, out var t))
            {
                // For example, 0.21 s into the 0.42 s tween gives p = 0.5 before easing.
                // LerpUnclamped keeps the ease's overshoot beyond the end value.
                float p = Mathf.Clamp01((now - t.t0) / t.dt);
                h.shown[name] = Mathf.LerpUnclamped(t.from, t.to, KAnim.Ease(TWEEN_EASE, p));
                // Snaps to the exact end value and removes the tween so Tick stops driving this
                // variable.
                if (p >= 1) { h.shown[name] = t.to; h.tween.Remove(name); }
            }
        }

        // Write sets the flag again if any animation rule still matches.
        h.animated = false;
        sb.Clear();
        Write(e, h, h.tree, true, now);
        string key = sb.ToString();
        // Output identical to the last render means the background is already right.
        if (key == h.lastKey) return;
        h.lastKey = key;
        if (!cache.TryGetValue(key, out var vi))
        {
            vi = Build(key);
            // The cache is emptied all at once once it passes 3000 entries, before the new entry
            // is added.
            if (cache.Count > 3000) cache.Clear();
            cache[key] = vi;
        }
        // A failed build clears the background rather than keeping the previous image.
        e.style.backgroundImage = vi != null
            ? (StyleBackground)Background.FromVectorImage(vi) : StyleKeyword.Null;
    }

    static void Write(DomElement e, Host h, Node n, bool root, float now)
    {
        if (n.tag == "#text") { sb.Append(HtmlParser.Esc(n.text)); return; }
        // presentation attrs first, then matched rules, then inline style
        var css = new Dictionary<string, string>();
        // Only PAINT attributes enter the cascade. Every other attribute is copied separately
        // below.
        foreach (var a in n.attrs)
            if (PAINT.Contains(a.Key)) css[a.Key] = a.Value;
        foreach (JObject rule in KStyle.SvgRules)
        {
            var sel = CssSelector.Get((string)rule["sel"]);
            // The root is matched as the host element, so rules written against the host's classes
            // apply to it. Inner nodes match as themselves, and their ancestry reaches the host
            // through ParentNode.
            if (!sel.Match(root ? (INode)e : n, false)) continue;
            foreach (var d in (JObject)rule["decls"])
                if (d.Key != "transition")
                {
                    if (d.Key == "animation")
                    {
                        // The animation shorthand is replaced by the sampled keyframe properties.
                        // The animated flag is set even when sampling returns null.
                        var fr = Anim((string)d.Value, now, h);
                        if (fr != null) foreach (var f in fr) css[f.Key] = f.Value;
                        h.animated = true;
                    }
                    else css[d.Key] = (string)d.Value;
                }
        }
        // Inline style is split on ';' and on the first ':'. It is applied after the rules, so it
        // wins, and later declarations win over earlier ones.
        var inline = n.GetAttribute("style");
        if (inline != null)
            foreach (var p in inline.Split(';'))
            {
                int c = p.IndexOf(':');
                if (c >= 0) css[p.Substring(0, c).Trim()] = p.Substring(c + 1).Trim();
            }
        if (root && h.animProps != null)
            foreach (var kv in h.animProps) css[kv.Key] = "#" + ColorUtility.ToHtmlStringRGBA(kv.Value);

        sb.Append('<').Append(n.tag);
        foreach (var a in n.attrs)
        {
            // Style, class and paint attributes are left out here, because paint values are
            // emitted from the merged cascade below.
            if (a.Key == "style" || a.Key == "class" || PAINT.Contains(a.Key)) continue;
            if (a.Key.StartsWith("aria-")) continue;
            if (root && (a.Key == "width" || a.Key == "height")) continue;
            // Val resolves any var() in ordinary attributes such as d or cx.
            sb.Append(' ').Append(a.Key).Append("=\"").Append(HtmlParser.Esc(Val(e, h, a.Value))).Append('"');
        }
        if (root)
        {
            // A viewBox is synthesised from width and height with 24 as the default. For example,
            // width="16" with no height gives "0 0 16 24".
            if (n.GetAttribute("viewBox") == null)
            {
                string w = n.GetAttribute("width") ?? "24", hh = n.GetAttribute("height") ?? "24";
                sb.Append(" viewBox=\"0 0 " + F(KStyle.Num(w)) + " " + F(KStyle.Num(hh)) + "\"");
            }
            if (n.GetAttribute("xmlns") == null) sb.Append(" xmlns=\"http://www.w3.org/2000/svg\"");
        }
        css.TryGetValue("transform", out var xf);
        // A transform of "none" produces no transform attribute.
        string xform = xf != null && xf != "none"
            ? Transform(e, h, xf, css.TryGetValue("transform-origin", out var xo) ? xo : null) : null;
        foreach (var p in css)
        {
            if (p.Key == "transform" || p.Key == "transform-origin") continue;
            string v = Val(e, h, p.Value);
            // Opacity values go through Calc so var() and calc() reduce to a number. For example,
            // "calc(var(--o) * 0.5)" with --o shown at 0.6 becomes "calc(0.6 * 0.5)", evaluates to
            // 0.3 and is written as "0.3".
            if (p.Key == "opacity" || p.Key == "fill-opacity" || p.Key == "stroke-opacity" || p.Key == "stop-opacity")
                v = F(Calc(e, h, v));
            else if (p.Key == "stroke-width" || p.Key == "stroke-dashoffset")
                v = F(Calc(e, h, v));
            else if (p.Key == "fill" || p.Key == "stroke" || p.Key == "stop-color")
                v = ColorVal(e, v);
            sb.Append(' ').Append(p.Key).Append("=\"").Append(HtmlParser.Esc(v)).Append('"');
        }
        if (xform != null) sb.Append(" transform=\"").Append(xform).Append('"');

        // Elements without children are written self-closing.
        if (n.kids.Count == 0 && n.text == null) { sb.Append("/>"); return; }
        sb.Append('>');
        foreach (Node r in n.kids) Write(e, h, r, false, now);
        sb.Append("</").Append(n.tag).Append('>');
    }

    /// <summary>
    /// The shown value is formatted through F, so a tweened --o reads as a plain number.
    /// </summary>
    static string LookVar(DomElement e, Host h, string name)
    {
        // a tweened value wins over the authored one
        return h.shown.TryGetValue(name, out float v) ? F(v) : KStyle.LookupVar(e, name);
    }

    // resolve var(--x, fallback) against the host chain
    static string Val(DomElement e, Host h, string v)
    {
        // Strings without var() are returned unchanged.
        if (v.IndexOf("var(", StringComparison.Ordinal) < 0) return v;
        // Replaces the leftmost var() on each pass, for at most 8 passes. A fallback that itself
        // contains var() is resolved on the next pass, and the limit stops self-referencing
        // chains.
        for (int guard = 0; guard < 8 && v.IndexOf("var(", StringComparison.Ordinal) >= 0; guard++)
        {
            int s = v.IndexOf("var(", StringComparison.Ordinal);
            int depth = 1, i = s + 4;
            // Walks to the matching close paren, so a fallback may contain nested parentheses.
            while (i < v.Length && depth > 0) { if (v[i] == '(') depth++; else if (v[i] == ')') depth--; i++; }
            string body = v.Substring(s + 4, i - s - 5);
            int comma = body.IndexOf(',');
            string nm = (comma < 0 ? body : body.Substring(0, comma)).Trim();
            // For example, "var(--a, 2px)" with --a unset becomes "2px". An unset variable with no
            // fallback becomes "0".
            string fall = LookVar(e, h, nm) ?? (comma >= 0 ? body.Substring(comma + 1).Trim() : "0");
            v = v.Substring(0, s) + fall + v.Substring(i);
        }
        return v;
    }

    static float Calc(DomElement e, Host h, string v)
    {
        v = Val(e, h, v).Trim();
        // Drops the outer "calc(" and the last character, which is expected to be its closing
        // paren.
        if (v.StartsWith("calc(")) v = v.Substring(5, v.Length - 6);
        // Units are stripped before evaluation. If evaluation throws, the value is parsed with
        // KStyle.Num instead.
        try { return Expr(v.Replace("px", "").Replace("deg", "")); } catch { return KStyle.Num(v); }
    }
    static float Expr(string s)          // tiny recursive-descent over + - * /
    {
        int i = 0;
        // Characters left after the first complete expression are ignored.
        float v = Sum(s, ref i);
        return v;
    }
    static float Sum(string s, ref int i)
    {
        // Left-associative, so "8 - 2 - 1" evaluates to 5.
        float v = Prod(s, ref i);
        while (true)
        {
            Ws(s, ref i);
            if (i >= s.Length || (s[i] != '+' && s[i] != '-')) break;
            char op = s[i++]; float r = Prod(s, ref i);
            v = op == '+' ? v + r : v - r;
        }
        return v;
    }
    static float Prod(string s, ref int i)
    {
        float v = Atom(s, ref i);
        while (true)
        {
            Ws(s, ref i);
            if (i >= s.Length || (s[i] != '*' && s[i] != '/')) break;
            char op = s[i++]; float r = Atom(s, ref i);
            // Division by zero yields 0 instead of infinity.
            v = op == '*' ? v * r : (r != 0 ? v / r : 0f);
        }
        return v;
    }
    static float Atom(string s, ref int i)
    {
        Ws(s, ref i);
        // A missing close paren is tolerated.
        if (i < s.Length && s[i] == '(') { i++; float v = Sum(s, ref i); Ws(s, ref i); if (i < s.Length && s[i] == ')') i++; return v; }
        if (i < s.Length && s[i] == '-') { i++; return -Atom(s, ref i); }
        // Skips only "calc" and leaves the '(' so the recursive call reads a parenthesised group.
        if (s.Length - i >= 5 && string.CompareOrdinal(s, i, "calc(", 0, 5) == 0) { i += 4; return Atom(s, ref i); }
        int st = i;
        while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
        // Reads digits and dots only, with no exponent. An empty or bad number becomes 0.
        float.TryParse(s.Substring(st, i - st), NumberStyles.Float, CultureInfo.InvariantCulture, out float num);
        while (i < s.Length && char.IsLetter(s[i])) i++;      // skip px/deg/em
        return num;
    }
    /// <summary>
    /// Skips only space characters.
    /// </summary>
    static void Ws(string s, ref int i) { while (i < s.Length && s[i] == ' ') i++; }
    /// <summary>
    /// Uses invariant culture and at most three decimals, for example 0.33333 becomes "0.333" and 2
    /// becomes "2", so the output never depends on locale.
    /// </summary>
    static string F(float f) => f.ToString("0.###", CultureInfo.InvariantCulture);

    static string ColorVal(DomElement e, string v)
    {
        v = v.Trim();
        // currentColor takes the element's resolved text colour.
        if (v.Equals("currentColor", StringComparison.OrdinalIgnoreCase))
            return "#" + ColorUtility.ToHtmlStringRGBA(e.resolvedStyle.color);
        // Prefix checks are case-sensitive. Hex, named colours and url(...) references pass
        // through unchanged.
        if (v.StartsWith("rgb") || v.StartsWith("hsl") || v.StartsWith("color-mix"))
            return "#" + ColorUtility.ToHtmlStringRGBA(KStyle.Col(v));
        return v;
    }

    static string Transform(DomElement e, Host h, string css, string origin)
    {
        var b = new StringBuilder();
        // The pattern captures a function name and its argument text, allowing parentheses nested
        // two levels deep, such as calc(var(--x)).
        foreach (Match m in Regex.Matches(Val(e, h, css), @"(\w+)\(((?:[^()]|\((?:[^()]|\([^()]*\))*\))*)\)"))
        {
            var fn = m.Groups[1].Value;
            var args = SplitArgs(m.Groups[2].Value);
            // A missing argument reads as 0.
            float A(int i) => i < args.Count ? Calc(e, h, args[i]) : 0;
            switch (fn)
            {
                case "translate":  b.Append("translate(" + F(A(0)) + " " + F(args.Count > 1 ? A(1) : 0) + ") "); break;
                case "translateX": b.Append("translate(" + F(A(0)) + " 0) "); break;
                case "translateY": b.Append("translate(0 " + F(A(0)) + ") "); break;
                case "rotate":     b.Append("rotate(" + F(A(0)) + ") "); break;
                // A single scale argument scales both axes.
                case "scale":      { float g = A(0); float h2 = args.Count > 1 ? A(1) : g; b.Append("scale(" + F(g) + " " + F(h2) + ") "); } break;
                case "scaleX":     b.Append("scale(" + F(A(0)) + " 1) "); break;
                case "scaleY":     b.Append("scale(1 " + F(A(0)) + ") "); break;
                case "skewX":      b.Append("skewX(" + F(A(0)) + ") "); break;
                case "skewY":      b.Append("skewY(" + F(A(0)) + ") "); break;
            }
        }
        // With no function from the switch recognised, no transform attribute is written.
        if (b.Length == 0) return null;
        // The list is wrapped in a translate to the origin and back. For example, origin "12 12"
        // with rotate(45) gives "translate(12 12) rotate(45) translate(-12 -12)". A single origin
        // value is used for both axes.
        if (origin != null)
        {
            var o = origin.Trim().Split(' ');
            float ox = KStyle.Num(o[0]);
            float oy = o.Length > 1 ? KStyle.Num(o[1]) : ox;
            return string.Format("translate({0} {1}) {2}translate({3} {4})", F(ox), F(oy), b, F(-ox), F(-oy));
        }
        return b.ToString().Trim();
    }

    /// <summary>
    /// Splits on commas at nesting depth zero and drops empty pieces. For example, "calc(1px, 2px),
    /// 3" gives "calc(1px, 2px)" and "3".
    /// </summary>
    static List<string> SplitArgs(string s)
    {
        var r = new List<string>();
        int depth = 0, start = 0;
        for (int i = 0; i <= s.Length; i++)
        {
            if (i == s.Length || (s[i] == ',' && depth == 0))
            {
                string t = s.Substring(start, i - start).Trim();
                if (t.Length > 0) r.Add(t);
                start = i + 1;
            }
            else if (s[i] == '(') depth++;
            else if (s[i] == ')') depth--;
        }
        return r;
    }

    /// <summary>`animation: spin 2s linear infinite` — sample the keyframes now.
    /// Quantized to 30fps so the vector image isn't rebuilt every frame.</summary>
    static Dictionary<string, string> Anim(string spec, float now, Host h)
    {
        // The shorthand is split on single spaces.
        var parts = spec.Split(' ');
        string name = null; float dur = 1f, delay = 0f; int nums = 0; string ease = "ease";
        foreach (var part in parts)
        {
            // The first time token is the duration and the second the delay. Only the duration is
            // converted from ms.
            if (part.EndsWith("s") && (char.IsDigit(part[0]) || part[0] == '.'))
            {
                if (nums++ == 0) dur = part.EndsWith("ms") ? KStyle.Num(part) / 1000f : KStyle.Num(part);
                else delay = KStyle.Num(part);
            }
            else if (part.StartsWith("ease") || part == "linear") ease = part;
            else if (part != "infinite" && part != "both" && part != "forwards" && part != "alternate")
                name = part;
        }
        // A missing keyframe set means nothing is sampled.
        if (!(KStyle.Keyframes[name] is JArray kfs)) return null;
        // Phase is measured from animStart and wraps every duration. It is then rounded to 30
        // steps per cycle. For example, with dur 2 s and 3.05 s elapsed, Repeat gives 1.05 and t
        // is 0.525, which becomes 16/30, about 0.533.
        float t = Mathf.Repeat(now - h.animStart - delay, dur) / dur;
        t = Mathf.Round(t * 30f) / 30f;
        JObject a = null, b = null;
        // With keyframes in ascending order, a ends as the last one at or before t and b as the
        // first one at or after t.
        foreach (JObject kf in kfs)
        {
            float at = (float)kf["at"];
            if (at <= t) a = kf;
            if (at >= t && b == null) b = kf;
        }
        // When only one side exists, both sides use it.
        if (a == null) a = b; if (b == null) b = a; if (a == null) return null;
        float a0 = (float)a["at"], a1 = (float)b["at"];
        // Equal positions give p 0, so a's values are used as they are.
        float p = a1 > a0 ? KAnim.Ease(ease, (t - a0) / (a1 - a0)) : 0f;
        var res = new Dictionary<string, string>();
        // Only properties listed in a are produced. Fill and stroke blend as colours, opacity
        // blends as a number, and other properties are dropped.
        foreach (var d in (JObject)a["props"])
        {
            string va = (string)d.Value;
            // A property missing from b holds a's value.
            string vb = (string)((JObject)b["props"])[d.Key] ?? va;
            if (d.Key == "fill" || d.Key == "stroke")
                res[d.Key] = "#" + ColorUtility.ToHtmlStringRGBA(Color.Lerp(KStyle.Col(va), KStyle.Col(vb), p));
            else if (d.Key == "opacity")
                res[d.Key] = F(Mathf.Lerp(KStyle.Num(va), KStyle.Num(vb), p));
        }
        return res;
    }

    public static VectorImage Build(string svg)
    {
        try
        {
            // PreserveViewport keeps the authored viewBox as the image bounds.
            var scene = SVGParser.ImportSVG(new StringReader(svg), ViewportOptions.PreserveViewport);
            if (scene.Scene?.Root == null) return null;
            return VectorUtils.BuildVectorImage(scene);
        }
        catch (Exception e)
        {
            // Parse or tessellation failures are logged with the first 300 characters of the SVG,
            // and the caller gets null.
            Debug.LogWarning("[KSvg] " + e.Message + "\n" + (svg.Length > 300 ? svg.Substring(0, 300) : svg));
            return null;
        }
    }

    /// <summary>
    /// Paint attributes are sent through Write's cascade instead of being copied verbatim, so rules
    /// and inline style can override them.
    /// </summary>
    static readonly HashSet<string> PAINT = new HashSet<string>
    {
        "fill", "stroke", "stroke-width", "stroke-linecap", "stroke-linejoin",
        "stroke-dasharray", "stroke-dashoffset", "stroke-opacity", "fill-opacity",
        "fill-rule", "opacity", "stop-color", "stop-opacity",
        "transform", "transform-origin", "display", "visibility",
    };

    /// <summary>
    /// Keyed by url, gradient key and solid colour. Failures are stored as null.
    /// </summary>
    static readonly Dictionary<string, VectorImage> tinted = new Dictionary<string, VectorImage>();
    public static VectorImage Tinted(string url, KPaint.Grad g, Color solid)
    {
        string key = url + "|" + (g != null ? g.key : null) + "|" + ColorUtility.ToHtmlStringRGBA(solid);
        if (tinted.TryGetValue(key, out var vi)) return vi;
        string svg = null;
        if (url.StartsWith("data:image/svg"))
        {
            int c = url.IndexOf(',');
            // Everything after the first comma is percent-decoded as the SVG text.
            svg = Uri.UnescapeDataString(url.Substring(c + 1));
        }
        else
        {
            var ta = Resources.Load<TextAsset>("ksvg/" + KImg.Key(url).Substring(5));
            svg = ta != null ? ta.text : null;
        }
        // Caching the null result means a missing asset is not loaded again.
        if (svg == null) { tinted[key] = null; return null; }
        var tree = Parse(svg);
        var defs = new StringBuilder();
        string paint;
        // Only a linear gradient with at least one stop is used. Anything else paints with the
        // solid colour.
        if (g != null && g.kind == 'l' && g.stops.Count > 0)
        {
            // CSS angle: 0=to top, 90=to right → gradientUnits objectBoundingBox vector
            float rad = g.angle * Mathf.Deg2Rad;
            // A CSS angle of 0 points up, which is negative y in SVG space, and 90 points right.
            // For example, 90 gives d = (1, 0), so the gradient runs from (0, 0.5) to (1, 0.5).
            var d = new Vector2(Mathf.Sin(rad), -Mathf.Cos(rad));
            var p0 = new Vector2(.5f, .5f) - d / 2;
            var p1 = new Vector2(.5f, .5f) + d / 2;
            defs.Append("<defs><linearGradient id=\"kz-t\" gradientUnits=\"objectBoundingBox\" x1=\""
                + F(p0.x) + "\" y1=\"" + F(p0.y) + "\" x2=\"" + F(p1.x) + "\" y2=\"" + F(p1.y) + "\">");
            for (int s = 0; s < g.stops.Count; s++)
            {
                var st = g.stops[s];
                // Stops without a position are spread evenly, so three stops land at 0, 0.5 and 1.
                float pos = float.IsNaN(st.pos) ? (g.stops.Count > 1 ? (float)s / (g.stops.Count - 1) : 0f) : st.pos;
                // The colour is written as RGB hex, and alpha goes separately into stop-opacity.
                defs.Append("<stop offset=\"" + F(pos) + "\" stop-color=\"#"
                    + ColorUtility.ToHtmlStringRGB(st.Tint) + "\" stop-opacity=\"" + F(st.Tint.a) + "\"/>");
            }
            defs.Append("</linearGradient></defs>");
            // The paint refers to the gradient id that WritePlain injects into the root.
            paint = "url(#kz-t)";
        }
        else paint = "#" + ColorUtility.ToHtmlStringRGBA(solid);
        // every shape takes the tint unless its paint is "none"
        void Repaint(Node n)
        {
            switch (n.tag)
            {
                case "path": case "circle": case "rect": case "ellipse":
                case "polygon": case "polyline": case "line":
                    // A missing fill also takes the tint. Stroke is replaced only when one is
                    // present.
                    if (n.GetAttribute("fill") != "none") n.Set("fill", paint);
                    var st = n.GetAttribute("stroke"); if (st != null && st != "none") n.Set("stroke", paint);
                    break;
            }
            foreach (Node k in n.kids) Repaint(k);
        }
        // Only the listed shape tags are repainted. Groups and other elements keep their
        // attributes.
        Repaint(tree);
        sb.Clear();
        // The defs are injected right after the root's opening tag.
        WritePlain(tree, defs.ToString());
        vi = Build(sb.ToString());
        tinted[key] = vi;
        return vi;
    }
    /// <summary>
    /// Writes attributes exactly as stored, with no cascade or var() resolution. Empty elements get
    /// an explicit close tag.
    /// </summary>
    static void WritePlain(Node n, string inject)
    {
        if (n.tag == "#text") { sb.Append(HtmlParser.Esc(n.text)); return; }
        sb.Append('<').Append(n.tag);
        foreach (var a in n.attrs)
            sb.Append(' ').Append(a.Key).Append("=\"").Append(HtmlParser.Esc(a.Value)).Append('"');
        // Any svg element without a namespace gets one so the importer accepts it.
        if (n.tag == "svg" && n.GetAttribute("xmlns") == null) sb.Append(" xmlns=\"http://www.w3.org/2000/svg\"");
        sb.Append('>');
        if (inject != null) sb.Append(inject);
        foreach (Node k in n.kids) WritePlain(k, null);
        sb.Append("</").Append(n.tag).Append('>');
    }
}
