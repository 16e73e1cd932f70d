using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

// CSS engine of the KDom layer: CSS values, var(), inline declarations and the style meta
// (keyframes, SVG rules, class display). There is no cascade here: an element's own
// declarations are its class display, its custom properties and its inline style.
public static class KStyle
{
    public class Info
    {
        public Dictionary<string, string> own = new Dictionary<string, string>(); // declarations in force on the element
        public bool wExplicit, hExplicit;
    }
    public enum Axis { X, Y }

    public static JObject Keyframes = new JObject();                  // name -> [{at, props}]
    public static JArray SvgRules = new JArray();                     // [{sel, decls}]
    public static Dictionary<string, string> ClassDisp = new Dictionary<string, string>(); // class -> display
    public static readonly Dictionary<DomElement, string> ImageSources = new Dictionary<DomElement, string>(); // img src
    public static bool inheritsCustom; // set by UiRoot's probe: do custom properties reach own by inheritance
    static readonly HashSet<DomElement> dirty = new HashSet<DomElement>();

    // The meta of the launcher or game style, from Resources kui/launcher_meta or kui/game_meta.
    public static void LoadMeta(bool launcher)
    {
        var ta = Resources.Load<TextAsset>(launcher ? "kui/launcher_meta" : "kui/game_meta");
        var m = ta != null ? JObject.Parse(ta.text) : new JObject();
        Keyframes = m["Keyframes"] as JObject ?? new JObject();
        SvgRules = m["SvgRules"] as JArray ?? new JArray();
        ClassDisp = m["ClassDisp"]?.ToObject<Dictionary<string, string>>() ?? new Dictionary<string, string>();
    }

    // ---------- values ----------
    // The leading number; units are ignored, "12px" gives 12 and "auto" 0.
    public static float Num(string s)
    {
        s = s.TrimStart();
        int i = s.Length > 0 && (s[0] == '-' || s[0] == '+') ? 1 : 0;
        while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
        float.TryParse(s.Substring(0, i), NumberStyles.Float, CultureInfo.InvariantCulture, out var v);
        return v;
    }

    // Degrees from deg, turn, rad or a bare number.
    public static float Angle(string s)
    {
        s = s.Trim();
        if (s.EndsWith("turn")) return Num(s) * 360f;
        if (s.EndsWith("rad")) return Num(s) * Mathf.Rad2Deg;
        return Num(s);
    }

    static readonly Dictionary<string, string> NAMED = new Dictionary<string, string>
    {
        {"black","000000"},{"white","ffffff"},{"red","ff0000"},{"green","008000"},{"lime","00ff00"},{"blue","0000ff"},
        {"yellow","ffff00"},{"orange","ffa500"},{"gold","ffd700"},{"gray","808080"},{"grey","808080"},{"silver","c0c0c0"},
        {"purple","800080"},{"cyan","00ffff"},{"aqua","00ffff"},{"magenta","ff00ff"},{"fuchsia","ff00ff"},{"navy","000080"},
        {"teal","008080"},{"maroon","800000"},{"olive","808000"},{"pink","ffc0cb"},{"brown","a52a2a"},
    };

    // #hex, rgb(a), hsl(a), named colours and transparent; anything else is transparent black.
    public static Color Col(string s)
    {
        s = s.Trim().ToLowerInvariant();
        if (NAMED.TryGetValue(s, out var n)) s = "#" + n;
        if (s.StartsWith("#")) { ColorUtility.TryParseHtmlString(s, out var hc); return hc; }
        if (!s.StartsWith("rgb") && !s.StartsWith("hsl")) return new Color(0, 0, 0, 0);
        int o = s.IndexOf('('), e = s.IndexOf(')');
        var p = s.Substring(o + 1, (e < 0 ? s.Length : e) - o - 1).Split(new[] { ',', ' ', '/' }, StringSplitOptions.RemoveEmptyEntries);
        float a = p.Length > 3 ? (p[3].EndsWith("%") ? Num(p[3]) / 100f : Num(p[3])) : 1f;
        if (s[0] == 'r')
        {
            float Ch(string t) => t.EndsWith("%") ? Num(t) / 100f : Num(t) / 255f;
            return new Color(Ch(p[0]), Ch(p[1]), Ch(p[2]), a);
        }
        float hue = Angle(p[0]) / 360f, sat = Num(p[1]) / 100f, l = Num(p[2]) / 100f;
        float q = l < .5f ? l * (1 + sat) : l + sat - l * sat, m = 2 * l - q;
        float H(float t)
        {
            t -= Mathf.Floor(t);
            return t < 1f / 6 ? m + (q - m) * 6 * t : t < .5f ? q : t < 2f / 3 ? m + (q - m) * (2f / 3 - t) * 6 : m;
        }
        return new Color(H(hue + 1f / 3), H(hue), H(hue - 1f / 3), a);
    }

    // Splits on commas outside parentheses: "a(1,2), b" gives "a(1,2)" and " b".
    public static List<string> SplitTopComma(string s)
    {
        var r = new List<string>();
        int depth = 0, start = 0;
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] == '(') depth++;
            else if (s[i] == ')') depth--;
            else if (s[i] == ',' && depth == 0) { r.Add(s.Substring(start, i - start)); start = i + 1; }
        }
        r.Add(s.Substring(start));
        return r;
    }

    // A length in px: percentages of the parent's size on the axis, calc() as a sum of + and - terms.
    public static float Eval(DomElement e, string v, Axis axis)
    {
        v = ResolveVars(e, v).Trim();
        if (v.StartsWith("calc("))
        {
            float sum = 0f;
            foreach (var t in v.Substring(5, v.Length - 6).Replace(" - ", " -").Replace(" + ", " +").Split(' '))
                if (t.Length > 0) sum += Eval(e, t, axis);
            return sum;
        }
        if (!v.EndsWith("%")) return Num(v);
        var p = e.hierarchy.parent;
        float box = p == null ? 0f : axis == Axis.X ? p.layout.width : p.layout.height;
        return float.IsNaN(box) ? 0f : Num(v) / 100f * box;
    }

    // ---------- custom properties ----------
    // Replaces each var(--x, fallback) by the nearest value of --x, else the fallback, else "".
    public static string ResolveVars(DomElement e, string s)
    {
        // The guard stops a variable that refers to itself.
        for (int guard = 0; guard < 16; guard++)
        {
            int i = s.IndexOf("var(", StringComparison.Ordinal);
            if (i < 0) break;
            int depth = 1, j = i + 4;
            while (j < s.Length && depth > 0) { if (s[j] == '(') depth++; else if (s[j] == ')') depth--; j++; }
            var body = s.Substring(i + 4, j - i - 4 - (depth == 0 ? 1 : 0));
            int c = body.IndexOf(',');
            var val = LookupVar(e, (c < 0 ? body : body.Substring(0, c)).Trim()) ?? (c < 0 ? "" : body.Substring(c + 1).Trim());
            s = s.Substring(0, i) + val + s.Substring(j);
        }
        return s;
    }

    // The value of a custom property on the element or its nearest ancestor that declares it.
    public static string LookupVar(DomElement e, string name)
    {
        for (VisualElement p = e; p != null; p = p.hierarchy.parent)
            if (p is DomElement d && d.vars != null && d.vars.TryGetValue(name, out var v)) return v;
        return null;
    }

    public static void VarsChanged(DomElement e) => DirtyTree(e);

    // ---------- inline style ----------
    // The style attribute replaces every inline declaration and custom property of the element.
    public static void SetInline(DomElement e, string s)
    {
        e.inline = null; e.vars = null;
        int depth = 0, start = 0;
        for (int i = 0; i <= s.Length; i++)
        {
            if (i < s.Length && s[i] == '(') depth++;
            else if (i < s.Length && s[i] == ')') depth--;
            else if (i == s.Length || (s[i] == ';' && depth == 0))
            {
                var d = s.Substring(start, i - start); start = i + 1;
                int c = d.IndexOf(':');
                if (c < 0) continue;
                string prop = d.Substring(0, c).Trim(), val = d.Substring(c + 1).Replace("!important", "").Trim();
                if (prop.StartsWith("--")) (e.vars ??= new Dictionary<string, string>())[prop] = val;
                else (e.inline ??= new Dictionary<string, string>())[prop.ToLowerInvariant()] = val;
            }
        }
        DirtyTree(e);
    }

    // style.setProperty; an empty or null value removes the property. The value is applied at once.
    public static void SetInlineProp(DomElement e, string prop, string val)
    {
        bool custom = prop.StartsWith("--");
        var m = custom ? (e.vars ??= new Dictionary<string, string>()) : (e.inline ??= new Dictionary<string, string>());
        // Recorded in own too, so a restyle before the next tick still resets it.
        if (string.IsNullOrEmpty(val)) { m.Remove(prop); e.Style.own.Remove(prop); } else m[prop] = e.Style.own[prop] = val;
        if (custom) { DirtyTree(e); return; }
        Apply(e, prop, string.IsNullOrEmpty(val) ? null : ResolveVars(e, val));
        dirty.Add(e);
    }

    // ---------- restyle ----------
    public static void TextChanged(KText t) { t.text = KDom.Translate(t.raw); }
    public static void Attach(DomElement e) { dirty.Add(e); }
    public static void ClassChanged(DomElement e, string cls) { if (e != null) DirtyTree(e); }
    public static void StructureChanged(DomElement e) => DirtyTree(e);

    static void DirtyTree(VisualElement v)
    {
        if (v is DomElement e) dirty.Add(e);
        foreach (var c in v.hierarchy.Children()) DirtyTree(c);
    }

    // Once a frame: elements marked since the last tick are restyled.
    public static void Tick()
    {
        if (dirty.Count == 0) return;
        var list = new List<DomElement>(dirty);
        dirty.Clear();
        foreach (var e in list) Restyle(e);
    }

    static void Restyle(DomElement e)
    {
        var old = e.Style.own;
        var own = new Dictionary<string, string>();
        // The last listed class with a display wins, as in KDom.IsInline; inline style wins over it.
        foreach (var c in e.GetClasses()) if (ClassDisp.TryGetValue(c, out var d)) own["display"] = d;
        if (e.vars != null) foreach (var kv in e.vars) own[kv.Key] = kv.Value;
        if (e.inline != null) foreach (var kv in e.inline) own[kv.Key] = kv.Value;
        e.Style.own = own;
        e.Style.wExplicit = own.ContainsKey("width");
        e.Style.hExplicit = own.ContainsKey("height");
        foreach (var k in old.Keys) if (!own.ContainsKey(k)) Apply(e, k, null);
        foreach (var kv in own) Apply(e, kv.Key, ResolveVars(e, kv.Value));
        var ov = own.GetValueOrDefault("overflow") ?? own.GetValueOrDefault("overflow-y");
        if (ov == "scroll" || ov == "auto") KDom.MakeScroll(e);
        KPaint.Resolve(e); KAnim.Resolve(e); SvgLoader.Resolve(e); KImg.Fit(e);
    }

    // Writes one declaration to the element's style; null resets it.
    static void Apply(DomElement e, string p, string v)
    {
        var s = e.style;
        switch (p)
        {
            case "display": s.display = v == null ? StyleKeyword.Null : v == "none" ? DisplayStyle.None : DisplayStyle.Flex; break;
            case "visibility": s.visibility = v == null ? StyleKeyword.Null : v == "hidden" ? Visibility.Hidden : Visibility.Visible; break;
            case "position": s.position = v == null ? StyleKeyword.Null : v == "absolute" || v == "fixed" ? Position.Absolute : Position.Relative; break;
            case "overflow": s.overflow = v == null ? StyleKeyword.Null : v == "visible" ? Overflow.Visible : Overflow.Hidden; break;
            case "left": s.left = Len(e, v, Axis.X); break;
            case "right": s.right = Len(e, v, Axis.X); break;
            case "width": s.width = Len(e, v, Axis.X); break;
            case "top": s.top = Len(e, v, Axis.Y); break;
            case "bottom": s.bottom = Len(e, v, Axis.Y); break;
            case "height": s.height = Len(e, v, Axis.Y); break;
            case "font-size": s.fontSize = Len(e, v, Axis.Y); break;
            case "letter-spacing": s.letterSpacing = Len(e, v, Axis.X); break;
            case "opacity": s.opacity = v == null ? StyleKeyword.Null : Num(v); break;
            case "color": s.color = v == null ? StyleKeyword.Null : Col(v); break;
            case "background-color": s.backgroundColor = v == null ? StyleKeyword.Null : Col(v); break;
            // Gradients and images are KPaint's; a plain colour is the background colour.
            case "background": s.backgroundColor = v == null || v.Contains("gradient(") || v.Contains("url(") ? StyleKeyword.Null : Col(v); break;
            case "border-color":
                var bc = v == null ? StyleKeyword.Null : (StyleColor)Col(v);
                s.borderTopColor = s.borderBottomColor = s.borderLeftColor = s.borderRightColor = bc; break;
        }
    }

    static StyleLength Len(DomElement e, string v, Axis axis) =>
        v == null ? StyleKeyword.Null : v == "auto" ? StyleKeyword.Auto
        : v.EndsWith("%") && v.IndexOf('(') < 0 ? new Length(Num(v), LengthUnit.Percent) : new Length(Eval(e, v, axis));

    // The CSS cursor that applies at the picked element, from it or its nearest ancestor; null if none.
    public static string CursorAt(VisualElement picked)
    {
        for (var p = KDom.DomEl(picked); p != null; p = KDom.ParentEl(p))
            if (p.Style.own.TryGetValue("cursor", out var c)) return ResolveVars(p, c);
        return null;
    }
}
