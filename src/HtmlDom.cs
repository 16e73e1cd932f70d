/*
 * Parses HTML text into a tree of HNode records, matches CSS selectors against any INode, and
 * defines the UI Toolkit element, text and event types that selectors and handlers run on.
 * HtmlParser reads the string once while keeping a stack of open nodes. It flushes buffered text
 * into the node on top of that stack, keeps void tags as leaves, and copies raw-text and svg
 * bodies whole. CssSelector turns a selector string into comma-separated alternatives of compound
 * parts, caches the result, and matches right to left from the candidate node through parents and
 * previous siblings. DomElement supplies INode by passing tree walking, hover, focus and
 * visibility checks to KDom, and DomEvent wraps a UI Toolkit event with DOM-style fields.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;

// HTML-Parser und CSS-Selector-Matcher ueber DomElement.
//   HtmlParser  - HTML -> Knotenbaum (tags, voids, raw text, entities)
//   CssSelector - CSS-Selektoren (tag/#id/.class/[a op v]/:state/:not()/descendant/>/+/~/,)
//   INode       - gemeinsame Sicht auf DomElement und elements/-Nachbildungen
//   DomElement  - erweiterter VisualElement: Attribute, dataset, parent/children, Events
//   DomEvent    - Event-Objekt im DOM-Stil (target/currentTarget/clientX/closest/...)
#region HTML parser
public class HNode {
    /// <summary>
    /// Element nodes always get an attrs list, and their kids list is created only when the first
    /// child arrives. Text nodes get neither. svg and raw-text elements keep their body in text as
    /// well as having a tag.
    /// </summary>
    public string tag; public string text; // text-node wenn tag==null
    public List<KeyValuePair<string, string>> attrs; public List<HNode> kids;
    /// <summary>
    /// Linear, case-sensitive scan that returns the first matching value, or null when attrs is
    /// null or no name matches.
    /// </summary>
    public string Attr(string n) { if (attrs != null) foreach (var a in attrs) if (a.Key == n) return a.Value; return null; }
}
public static class HtmlParser {
    /// <summary>
    /// Void tags are never pushed onto the open stack, so they cannot get children and need no
    /// closing tag.
    /// </summary>
    static readonly HashSet<string> VOID = new HashSet<string>(new[] { "area","base","br","col","embed","hr","img","input","link","meta","source","track","wbr" });
    /// <summary>
    /// The content of these tags up to their closing tag becomes one decoded text string and is not
    /// parsed as markup.
    /// </summary>
    static readonly HashSet<string> RAW = new HashSet<string>(new[] { "script", "style", "textarea" });
    /// <summary>
    /// Returns the children of a synthetic "#root" node, never the root itself, so null or empty
    /// input gives an empty list.
    /// </summary>
    public static List<HNode> Parse(string html) {
        var root = new HNode { tag = "#root", kids = new List<HNode>() };
        if (string.IsNullOrEmpty(html)) return root.kids;
        // Index 0 is the root, and it is never popped because the close-tag loop stops at s > 0.
        var stack = new List<HNode> { root };
        int i = 0, n = html.Length; var sb = new StringBuilder();
        // Called before every tag, comment and end of input, so each text run becomes a decoded
        // text node under the current open element, in source order.
        void FlushText() { if (sb.Length > 0) { var top = stack[stack.Count - 1]; (top.kids ?? (top.kids = new List<HNode>())).Add(new HNode { text = Decode(sb.ToString()) }); sb.Clear(); } }
        while (i < n) {
            char c = html[i];
            if (c == '<' && i + 1 < n) {
                // Comments skip past "-->", and other "<!" forms such as a doctype skip to the
                // next '>'. An unterminated form consumes the rest of the input.
                if (html[i + 1] == '!') { FlushText(); if (string.CompareOrdinal(html, i, "<!--", 0, 4) == 0) { int e = html.IndexOf("-->", i + 4, System.StringComparison.Ordinal); i = e < 0 ? n : e + 3; } else { int e = html.IndexOf('>', i); i = e < 0 ? n : e + 1; } continue; }
                // Pops the nearest open element with this name and everything above it, so
                // "<div><b>x</div>" closes both b and div. A close tag with no open match is
                // dropped.
                if (html[i + 1] == '/') { FlushText(); int gt = html.IndexOf('>', i); var name = html.Substring(i + 2, (gt < 0 ? n : gt) - i - 2).Trim().ToLowerInvariant(); i = gt < 0 ? n : gt + 1; for (int s = stack.Count - 1; s > 0; s--) if (stack[s].tag == name) { stack.RemoveRange(s, stack.Count - s); break; } continue; }
                // Only '<' followed by a letter starts a tag. Any other '<', as in "a < b", falls
                // through and is kept as text.
                if (char.IsLetter(html[i + 1])) {
                    FlushText(); int p = i + 1; while (p < n && (char.IsLetterOrDigit(html[p]) || html[p] == '-' || html[p] == ':')) p++;
                    var tag = html.Substring(i + 1, p - i - 1).ToLowerInvariant();
                    var node = new HNode { tag = tag, attrs = new List<KeyValuePair<string, string>>() };
                    bool self = false;
                    while (p < n) {
                        while (p < n && char.IsWhiteSpace(html[p])) p++;
                        if (p >= n) break;
                        if (html[p] == '>') { p++; break; }
                        if (html[p] == '/' && p + 1 < n && html[p + 1] == '>') { self = true; p += 2; break; }
                        int s1 = p; while (p < n && !char.IsWhiteSpace(html[p]) && html[p] != '=' && html[p] != '>' && !(html[p] == '/' && p + 1 < n && html[p + 1] == '>')) p++;
                        var an = html.Substring(s1, p - s1); while (p < n && char.IsWhiteSpace(html[p])) p++;
                        // An attribute with no '=' gets an empty string rather than null, so
                        // presence selectors like [disabled] still find it.
                        string av = "";
                        if (p < n && html[p] == '=') {
                            p++; while (p < n && char.IsWhiteSpace(html[p])) p++;
                            // A quoted value runs to the matching quote; if the quote is never
                            // closed, p stops at the input length, which ends every loop because
                            // each checks p < n.
                            if (p < n && (html[p] == '"' || html[p] == '\'')) { char q = html[p++]; int s2 = p; while (p < n && html[p] != q) p++; av = Decode(html.Substring(s2, p - s2)); if (p < n) p++; }
                            else { int s2 = p; while (p < n && !char.IsWhiteSpace(html[p]) && html[p] != '>') p++; av = Decode(html.Substring(s2, p - s2)); }
                        }
                        // Attribute names are lowercased except on svg, which keeps case-sensitive
                        // names like viewBox. Empty names are dropped.
                        if (an.Length > 0) node.attrs.Add(new KeyValuePair<string, string>(tag == "svg" ? an : an.ToLowerInvariant(), av));
                    }
                    i = p;
                    var topN = stack[stack.Count - 1]; if (topN.kids == null) topN.kids = new List<HNode>();
                    // A new li directly inside an open li, or option inside option, first closes
                    // the open one, so "<li>a<li>b" gives two siblings. Only the top of the stack
                    // is checked.
                    if ((tag == "li" && topN.tag == "li") || (tag == "option" && topN.tag == "option")) { stack.RemoveAt(stack.Count - 1); topN = stack[stack.Count - 1]; }
                    topN.kids.Add(node);
                    // The svg node keeps its parsed attributes and also stores its full markup
                    // from "<svg" through the matching "</svg>" (6 characters) in text. Nested
                    // svgs are skipped by FindClose, and an unclosed svg takes the rest of the
                    // input.
                    if (tag == "svg") { var e = FindClose(html, i, "svg"); int start = LastOpen(html, i); node.text = html.Substring(start, (e < 0 ? n : e + 6) - start); i = e < 0 ? n : e + 6; continue; }
                    // Raw content ends at the first "</tag", compared case-insensitively, with no
                    // nesting. Parsing resumes after the next '>'.
                    if (RAW.Contains(tag)) { var e = html.IndexOf("</" + tag, i, System.StringComparison.OrdinalIgnoreCase); node.text = Decode(html.Substring(i, (e < 0 ? n : e) - i)); int gt = e < 0 ? n : html.IndexOf('>', e); i = gt < 0 ? n : gt + 1; continue; }
                    if (self || VOID.Contains(tag)) continue;
                    stack.Add(node); continue;
                }
            }
            sb.Append(c); i++;
        }
        // Elements still open at the end stay in the tree where they were attached.
        FlushText(); return root.kids;
    }
    /// <summary>
    /// Searches backwards from just after the start tag's '&gt;' to find where that svg tag begins.
    /// </summary>
    static int LastOpen(string html, int afterGt) { return html.LastIndexOf("<svg", afterGt, System.StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// Depth starts at 1, rises on each "&lt;tag" found before the next "&lt;/tag", and falls on
    /// each close. For example, after the first '&gt;' of
    /// "&lt;svg&gt;&lt;svg&gt;&lt;/svg&gt;&lt;/svg&gt;" the open at 5 gives depth 2, the close at
    /// 10 gives 1, and the close at 16 gives 0, so 16 is returned.
    /// </summary>
    static int FindClose(string html, int from, string tag) {
        int d = 1, i = from;
        while (i < html.Length) {
            int a = html.IndexOf("<" + tag, i, System.StringComparison.OrdinalIgnoreCase), b = html.IndexOf("</" + tag, i, System.StringComparison.OrdinalIgnoreCase);
            // With no closing tag left, the match cannot be found and -1 is returned.
            if (b < 0) return -1;
            if (a >= 0 && a < b) { d++; i = a + tag.Length + 1; } else { if (--d == 0) return b; i = b + tag.Length + 2; }
        }
        return -1;
    }
    /// <summary>
    /// Replaces named entities from the fixed table and decimal or hex numeric ones. Anything
    /// unknown keeps its '&amp;' as literal text, and scanning continues at the next character.
    /// </summary>
    public static string Decode(string s) {
        if (s.IndexOf('&') < 0) return s;
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++) {
            if (s[i] != '&') { sb.Append(s[i]); continue; }
            int semi = s.IndexOf(';', i);
            // An entity needs a ';' within 10 characters of the '&'. Otherwise the '&' is literal.
            if (semi < 0 || semi - i > 10) { sb.Append('&'); continue; }
            var ent = s.Substring(i + 1, semi - i - 1);
            string rep = ent switch {
                "amp" => "&", "lt" => "<", "gt" => ">", "quot" => "\"", "apos" => "'", "#39" => "'",
                "nbsp" => "\u00a0", "middot" => "·", "times" => "×", "hellip" => "…", "rarr" => "→",
                "larr" => "←", "copy" => "©", "mdash" => "—", "ndash" => "–", "bull" => "•", _ => null
            };
            // Numeric entities that fail to parse or fall outside the Unicode range are left as
            // literal text; for example "&#x41;" becomes "A" and "&#xZZ;" stays unchanged.
            if (rep == null && ent.StartsWith("#x")) { try { rep = char.ConvertFromUtf32(int.Parse(ent.Substring(2), System.Globalization.NumberStyles.HexNumber)); } catch { } }
            else if (rep == null && ent.StartsWith("#")) { try { rep = char.ConvertFromUtf32(int.Parse(ent.Substring(1))); } catch { } }
            // On success, i jumps to the ';' so the loop resumes just after the entity.
            if (rep == null) sb.Append('&'); else { sb.Append(rep); i = semi; }
        }
        return sb.ToString();
    }
    /// <summary>
    /// '&amp;' is replaced first so the ampersands added by the later replacements are not escaped
    /// twice. Null gives an empty string.
    /// </summary>
    public static string Esc(string s) { return s == null ? "" : s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&#39;"); }
}
#endregion
#region selector matching
// Zusammengesetzte Selektoren mit Kombinatoren, :not() und Pseudoklassen.
public class CssSelector {
    /// <summary>
    /// One compound selector, where a null field means no constraint. Each attrs tuple is name,
    /// operator and value, and a null operator means only that the attribute exists.
    /// </summary>
    class Simple { public string tag, id; public List<string> Classes; public List<(string, string, string)> attrs; public List<string> states; public List<Simple> not; }
    class Part { public Simple simple; public char comb; } // comb = Kombinator zum linken Nachbarn
    /// <summary>
    /// Shared by every caller and keyed by the exact selector text. Once more than 4000 entries are
    /// stored, the whole cache is cleared before the next insert.
    /// </summary>
    static readonly Dictionary<string, CssSelector> cache = new Dictionary<string, CssSelector>();
    /// <summary>
    /// One part list per comma alternative, ordered left to right.
    /// </summary>
    readonly List<List<Part>> alts = new List<List<Part>>();
    public static CssSelector Get(string sel) { if (!cache.TryGetValue(sel, out var k)) { k = new CssSelector(sel); if (cache.Count > 4000) cache.Clear(); cache[sel] = k; } return k; }
    /// <summary>
    /// For example, "ul &gt; li.a b" becomes the parts ul (0), li.a ('&gt;') and b (' ').
    /// </summary>
    CssSelector(string sel) {
        foreach (var part in SplitTop(sel, ',')) {
            var parts = new List<Part>(); char comb = (char)0; int i = 0;
            var s = part.Trim();
            while (i < s.Length) {
                // Whitespace only sets a descendant combinator when none is pending, so "a > b"
                // keeps '>'.
                if (char.IsWhiteSpace(s[i])) { if (parts.Count > 0 && comb == 0) comb = ' '; i++; continue; }
                // '~' is stored the same as a space, so it is matched as a descendant relation.
                if (s[i] == '>' || s[i] == '+' || s[i] == '~') { comb = s[i] == '~' ? ' ' : s[i]; i++; continue; }
                var sm = ParseSimple(s, ref i);
                parts.Add(new Part { simple = sm, comb = parts.Count == 0 ? (char)0 : (comb == 0 ? ' ' : comb) });
                comb = (char)0;
            }
            // Empty alternatives, such as those from a trailing comma, are dropped.
            if (parts.Count > 0) alts.Add(parts);
        }
    }
    /// <summary>
    /// Splits only outside parentheses and brackets, so "a, :not(b,c)" gives "a" and " :not(b,c)".
    /// </summary>
    static List<string> SplitTop(string s, char sep) {
        var r = new List<string>(); int depth = 0, start = 0;
        for (int i = 0; i < s.Length; i++) { if (s[i] == '(' || s[i] == '[') depth++; else if (s[i] == ')' || s[i] == ']') depth--; else if (s[i] == sep && depth == 0) { r.Add(s.Substring(start, i - start)); start = i + 1; } }
        r.Add(s.Substring(start)); return r;
    }
    /// <summary>
    /// Reads one compound starting at i and leaves i on the whitespace, combinator, comma or ')'
    /// that ends it. '*' adds no constraint.
    /// </summary>
    static Simple ParseSimple(string s, ref int i) {
        var sm = new Simple();
        while (i < s.Length && !char.IsWhiteSpace(s[i]) && s[i] != '>' && s[i] != '+' && s[i] != '~' && s[i] != ',' && s[i] != ')') {
            char c = s[i];
            if (c == '*') { i++; continue; }
            if (c == '#' || c == '.') { int st = ++i; while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '-' || s[i] == '_')) i++; var name = s.Substring(st, i - st); if (c == '#') sm.id = name; else (sm.Classes ?? (sm.Classes = new List<string>())).Add(name); continue; }
            // For example, [href^="http"] gives ("href", "^=", "http"). Quotes around the value
            // are trimmed.
            if (c == '[') { int e = s.IndexOf(']', i); var body = s.Substring(i + 1, e - i - 1); i = e + 1;
                int op = body.IndexOf('='); if (op < 0) (sm.attrs ?? (sm.attrs = new List<(string, string, string)>())).Add((body.Trim(), null, null));
                else { string name = body.Substring(0, op); string o = "="; if (op > 0 && "^$*~|".IndexOf(body[op - 1]) >= 0) { o = body[op - 1] + "="; name = body.Substring(0, op - 1); }
                    (sm.attrs ?? (sm.attrs = new List<(string, string, string)>())).Add((name.Trim(), o, body.Substring(op + 1).Trim().Trim('"', '\''))); }
                continue; }
            // "::" is read like ":", so ::before is stored as the state name "before".
            if (c == ':') { i++; if (i < s.Length && s[i] == ':') i++; int st = i; while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '-')) i++; var name = s.Substring(st, i - st);
                // Each comma item inside :not() is parsed as a single compound.
                if (name == "not" && i < s.Length && s[i] == '(') { int d = 1, e = i + 1; while (e < s.Length && d > 0) { if (s[e] == '(') d++; else if (s[e] == ')') d--; e++; } var body = s.Substring(i + 1, e - i - 2); i = e;
                    foreach (var p in SplitTop(body, ',')) { int k = 0; var t = p.Trim(); (sm.not ?? (sm.not = new List<Simple>())).Add(ParseSimple(t, ref k)); }
                } else { if (i < s.Length && s[i] == '(') { int d = 1, e = i + 1; while (e < s.Length && d > 0) { if (s[e] == '(') d++; else if (s[e] == ')') d--; e++; } i = e; }
                    (sm.states ?? (sm.states = new List<string>())).Add(name); }
                continue; }
            // Element-Typ: nur Buchstaben, Ziffern, '-' und '_', damit Ungueltiges terminiert statt haengt.
            int stt = i; while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '-' || s[i] == '_')) i++;
            if (i == stt) { i++; continue; } // unbekannter Rest – ueberspringen statt hängen
            sm.tag = s.Substring(stt, i - stt).ToLowerInvariant();
        }
        return sm;
    }
    /// <summary>
    /// Every present constraint must hold. Attribute tests are ordinal and case-sensitive, and ~=
    /// splits the value on single spaces. ignoreStates lets dynamic states pass, but first-child,
    /// last-child and :not are still checked.
    /// </summary>
    static bool MatchSimple(Simple sm, INode e, bool ignoreStates) {
        if (sm.tag != null && sm.tag != e.Tag) return false;
        if (sm.id != null && sm.id != e.Id) return false;
        if (sm.Classes != null) foreach (var c in sm.Classes) if (!e.HasClass(c)) return false;
        if (sm.attrs != null) foreach (var (an, op, av) in sm.attrs) {
            var v = e.Attr(an);
            if (v == null) return false;
            if (op != null) switch (op) { case "=": if (v != av) return false; break; case "^=": if (!v.StartsWith(av, System.StringComparison.Ordinal)) return false; break;
                    case "$=": if (!v.EndsWith(av, System.StringComparison.Ordinal)) return false; break; case "*=": if (v.IndexOf(av, System.StringComparison.Ordinal) < 0) return false; break;
                    case "~=": if (System.Array.IndexOf(v.Split(' '), av) < 0) return false; break;
                    case "|=": if (v != av && !v.StartsWith(av + "-", System.StringComparison.Ordinal)) return false; break; }
        }
        if (sm.states != null) foreach (var st in sm.states) {
            if (st == "first-child") { if (e.PrevNode != null) return false; continue; }
            if (st == "last-child") { if (e.NextNode != null) return false; continue; }
            // scope and root always pass.
            if (st == "scope" || st == "root") continue;
            if (!ignoreStates && !e.State(st)) return false;
        }
        // :not fails when any of its listed compounds matches.
        if (sm.not != null) foreach (var n in sm.not) if (MatchSimple(n, e, ignoreStates)) return false;
        return true;
    }
    /// <summary>
    /// Checks part k against e, then moves left. '&gt;' needs the parent, '+' needs the previous
    /// sibling, and a descendant tries each ancestor in turn. For "ul &gt; li b" on a b inside li
    /// inside ul, b matches, the ancestor li matches, and its parent ul matches.
    /// </summary>
    static bool MatchFrom(List<Part> parts, int k, INode e, bool ignoreStates) {
        if (!MatchSimple(parts[k].simple, e, ignoreStates)) return false;
        if (k == 0) return true;
        var comb = parts[k].comb;
        if (comb == '>') { var p = e.ParentNode; return p != null && MatchFrom(parts, k - 1, p, ignoreStates); }
        if (comb == '+') { var p = e.PrevNode; return p != null && MatchFrom(parts, k - 1, p, ignoreStates); }
        for (var a = e.ParentNode; a != null; a = a.ParentNode) if (MatchFrom(parts, k - 1, a, ignoreStates)) return true;
        return false;
    }
    /// <summary>
    /// True if any alternative matches when its last part is tested against e.
    /// </summary>
    public bool Match(INode e, bool ignoreStates = false) { foreach (var p in alts) if (MatchFrom(p, p.Count - 1, e, ignoreStates)) return true; return false; }
}
#endregion
#region DOM nodes
public class DomElement : VisualElement, INode {
    public string tag;
    public Dictionary<string, string> vars; // CSS --custom-properties
    public Dictionary<string, string> inline; // Inline-Styles des Elements
    public bool anon, pseudo;
    public KScroll scroll; // wenn gesetzt, landen Kinder im Inhalt des KScroll
    /// <summary>
    /// Because UI Toolkit's Add goes to contentContainer, children land in scroll.content whenever
    /// scroll is set.
    /// </summary>
    public override VisualElement contentContainer => scroll != null ? scroll.content : this;
    /// <summary>
    /// Kept in insertion order. Attr returns the first entry with a given name.
    /// </summary>
    public List<KeyValuePair<string, string>> attrs = new List<KeyValuePair<string, string>>(); // Attribute (dataset, getAttribute)
    public KStyle.Info Style = new KStyle.Info();
    public object data;
    public DomElement before, after; // ::before/::after
    internal List<(string, System.Delegate, bool)> handlers;
    public string Tag => tag;
    /// <summary>
    /// #id selectors compare against the VisualElement name.
    /// </summary>
    public string Id => name;
    public bool HasClass(string c) { return ClassListContains(c); }
    public string Attr(string n) { foreach (var a in attrs) if (a.Key == n) return a.Value; return null; }
    /// <summary>
    /// Tree walking goes through KDom, so selectors see parents and siblings as KDom defines them.
    /// </summary>
    public INode ParentNode => KDom.ParentEl(this);
    public INode PrevNode => KDom.Sibling(this, -1);
    public INode NextNode => KDom.Sibling(this, 1);
    /// <summary>
    /// Maps pseudo-class names to element state. :checked is the k-checked class and :disabled uses
    /// the element's own enabledSelf flag. Unknown names return false, so such selectors fail
    /// unless ignoreStates is set.
    /// </summary>
    public bool State(string s) {
        switch (s) {
            case "checked": return ClassListContains("k-checked");
            case "disabled": return !enabledSelf;
            case "enabled": return enabledSelf;
            case "hover": return KDom.Hovered(this);
            case "focus": case "focus-visible": case "focus-within": return KDom.FocusedIn(this);
            case "empty": return childCount == 0;
            case "visible": return KDom.Visible(this);
            default: return false;
        }
    }
    /// <summary>
    /// For example, "&lt;div#main.a.b&gt;".
    /// </summary>
    public override string ToString() { return "<" + tag + (string.IsNullOrEmpty(name) ? "" : "#" + name) + string.Concat(GetClasses().Select(x => "." + x)) + ">"; }
}
/// <summary>
/// Pointer picking is ignored, so pointer events reach the elements underneath.
/// </summary>
public class k_before : DomElement { public KText text; public k_before() { tag = "::before"; pseudo = true; pickingMode = PickingMode.Ignore; } }
public class k_after : DomElement { public KText text; public k_after() { tag = "::after"; pseudo = true; pickingMode = PickingMode.Ignore; } }

// Textknoten: Rich-Text-Label ohne Escape-Sequenzen.
public class KText : Label {
    public string raw; // Rohtext vor der Umformung
    /// <summary>
    /// Rich text is on and escape sequences are off, so backslashes show literally. Position
    /// picking lets the text receive pointer events.
    /// </summary>
    public KText() { AddToClassList("k-text"); pickingMode = PickingMode.Position; enableRichText = true; parseEscapeSequences = false; }
}
#endregion
#region Event object
public class DomEvent {
    public string type; public VisualElement target; public DomElement currentTarget; public EventBase SourceEvent;
    public Vector2 pos; public float clientX => pos.x; public float clientY => pos.y;
    public int button; public bool shift, ctrl, alt; public string key; public KeyCode keyCode; public float deltaY;
    public int detail; public bool defaultPrevented, stopped;
    public void PreventDefault() { defaultPrevented = true; }
    /// <summary>
    /// Also stops the wrapped UI Toolkit event when one is present, while PreventDefault only sets
    /// the flag.
    /// </summary>
    public void StopPropagation() { stopped = true; if (SourceEvent != null) SourceEvent.StopPropagation(); }
    public DomElement Closest(string sel) { return KDom.Closest(target, sel); }
    /// <summary>
    /// Returns target itself when it is a DomElement, and otherwise the element KDom.DomEl finds
    /// for it.
    /// </summary>
    public DomElement Target => target as DomElement ?? KDom.DomEl(target);
}
#endregion
