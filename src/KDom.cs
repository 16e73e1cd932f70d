/*
 * Turns HTML-like markup and DOM-style calls into a UI Toolkit VisualElement tree made of
 * DomElement and KText nodes. Markup goes through HtmlParser into HNode lists, and Build/BuildKids
 * turn those into elements. Runs of inline content are wrapped in anonymous "k-row" rows.
 * Attributes are mirrored into "a-" classes, and every structural, class or attribute change is
 * reported to KStyle so styles can be recomputed. Queries, parent and sibling lookups skip pseudo
 * and anonymous wrapper elements, so callers see only real DOM nodes. Events registered through
 * AddEventHandler go to UI Toolkit and are also recorded per element, so Fire and Click can replay
 * them synthetically by walking up the parents.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;

// DOM yardımcıları. Tüm ekranlar buradaki el yazımı fonksiyonlarla çizilir.
// jQuery: $sel().each, .on, .html, .css ... yok — direkt API
public static class KDom
{
    /// <summary>
    /// Must be set before ById, ScreenW or ScreenH are used; ById searches from here, and the
    /// screen sizes fall back to Screen when it or its panel is null.
    /// </summary>
    public static DomElement Root;       // UIDocument.rootVisualElement
    public static Func<string, string> Translate = s => s; // çeviri kancası; varsayılan metni aynen döndürür

    // ---------- OLUŞTURMA ----------
    // ---------- HTML'den ağaç kur (öğeler doğrudan üyeler hâlinde yaratılır) ----------
    private static readonly Dictionary<string, Func<DomElement>> FACTORY = new Dictionary<string, Func<DomElement>>
    {
        {"div",()=>new KTags.div()},{"span",()=>new KTags.span()},{"b",()=>new KTags.Bold()},{"i",()=>new KTags.Italic()},
        {"u",()=>new KTags.Underline()},{"em",()=>new KTags.em()},{"small",()=>new KTags.small()},{"strong",()=>new KTags.strong()},
        {"a",()=>new KTags.Anchor()},{"p",()=>new KTags.Paragraph()},
        {"h1",()=>new KTags.h1()},{"h2",()=>new KTags.h2()},{"h3",()=>new KTags.h3()},{"h4",()=>new KTags.h4()},{"h5",()=>new KTags.h5()},
        {"ul",()=>new KTags.ul()},{"ol",()=>new KTags.ol()},{"li",()=>new KTags.li()},
        {"label",()=>new KTags.label()},{"button",()=>new KTags.button()},
        {"img",()=>new KTags.img()},{"canvas",()=>new KTags.canvas()},{"svg",()=>new KTags.svg()},
        {"table",()=>new KTags.table()},{"thead",()=>new KTags.thead()},{"tbody",()=>new KTags.tbody()},
        {"tr",()=>new KTags.tr()},{"td",()=>new KTags.td()},{"th",()=>new KTags.th()},
        {"kbd",()=>new KTags.kbd()},{"br",()=>new KTags.br()},{"form",()=>new KTags.form()},
        {"section",()=>new KTags.section()},{"sup",()=>new KTags.sup()},{"sub",()=>new KTags.sub()},
        {"summary",()=>new KTags.summary()},{"details",()=>new KTags.details()},
        {"hr",()=>new KTags.hr()},
        {"code",()=>new KTags.code()},{"pre",()=>new KTags.pre()},{"option",()=>new KTags.option()},
        {"mark",()=>new KTags.mark()},{"nav",()=>new KTags.nav()},{"header",()=>new KTags.header()},{"footer",()=>new KTags.footer()},
        {"input",()=>new KTags.input()},{"select",()=>new KTags.select()},
        {"textarea",()=>new KTags.textarea()},{"time",()=>new KTags.time()},{"s",()=>new KTags.Strikethrough()},
    };

    /// <summary>
    /// Tags treated as inline when neither a class display entry nor an inline style display value
    /// decides otherwise; see IsInline.
    /// </summary>
    private static readonly HashSet<string> INLINE = new HashSet<string>
    { "span","b","i","u","em","small","strong","a","img","button","input","select","textarea","label",
      "svg","canvas","kbd","br","sup","sub","code","mark","time","s" };

    /// <summary>
    /// Programmatic element creation; tags missing from FACTORY become KTags.other but still get
    /// the "t-&lt;tag&gt;" class.
    /// </summary>
    public static DomElement Create(string tag, string cls = null, string html = null)
    {
        // The html argument is applied last, after KStyle.Attach and KForm.Init, so the children
        // are built under an already initialised parent.
        DomElement e = FACTORY.TryGetValue(tag, out var f) ? f() : new KTags.other();
        e.tag = tag; e.AddToClassList("t-" + tag);
        if (!string.IsNullOrEmpty(cls))
            foreach (var c in cls.Split(' ')) if (c.Length > 0) e.AddToClassList(c);
        KStyle.Attach(e); KForm.Init(e);
        if (html != null) SetHtml(e, html);
        return e;
    }

    /// <summary>
    /// Builds one parsed node and its subtree; attributes are applied before KStyle.Attach and
    /// KForm.Init run, so both see the element's classes and attrs.
    /// </summary>
    private static DomElement Build(HNode h, DomElement parent)
    {
        DomElement e = FACTORY.TryGetValue(h.tag, out var f) ? f() : new KTags.other();
        e.tag = h.tag;
        e.AddToClassList("t-" + h.tag);
        foreach (var kv in h.attrs) SetAttrRaw(e, kv.Key, kv.Value, true);
        KStyle.Attach(e); KForm.Init(e);
        // These four tags take their content from a dedicated loader instead of child elements and
        // return early, so their kids are never built as ordinary children.
        if (h.tag == "svg") { SvgLoader.SetMarkup(e, h.text); return e; }
        if (h.tag == "textarea") { KForm.SetValue(e, h.text ?? ""); return e; }
        if (h.tag == "select")   { KForm.SetOptions(e, h.kids); return e; }
        if (h.tag == "img")      { KImg.SetSrc(e, e.Attr("src")); return e; }
        if (h.kids != null && h.kids.Count > 0) BuildKids(e, h.kids);
        return e;
    }

    /// <summary>
    /// Normalises text children, then lays out the rest. Whitespace outside "pre" is collapsed and
    /// emptied text is dropped. A lone text child becomes one trimmed KText. If everything is
    /// inline, the element itself becomes a k-row. Mixed content gets anonymous rows around each
    /// inline run, for example "Hi &lt;b&gt;x&lt;/b&gt;&lt;p&gt;y&lt;/p&gt;" gives an anon row
    /// holding "Hi " and b, then p added directly.
    /// </summary>
    private static void BuildKids(DomElement e, List<HNode> kids)
    {
        bool pre = e.tag == "pre";
        var items = new List<HNode>();
        foreach (var k in kids)
        {
            if (k.tag == null)
            {
                string s = pre ? k.text : Collapse(k.text);
                if (s.Length > 0) items.Add(new HNode { text = s });
            }
            else items.Add(k);
        }
        // Returns with nothing added when every child was whitespace that collapsed away.
        if (items.Count == 0) return;
        if (items.Count == 1 && items[0].tag == null)
        {
            // Inside "pre" the untrimmed text is kept, but a text made only of whitespace is still
            // skipped because the check uses the trimmed copy.
            string s = items[0].text.Trim();
            if (s.Length > 0) AddText(e, pre ? items[0].text : s);
            return;
        }
        // blok öğe var mı? div/p/ul... inline karışmışsa anonim satır gereksin
        bool anyBlock = false;
        foreach (var it in items)
            if (!IsInline(it)) anyBlock = true;
        // All-inline content needs no wrapper, so the element takes the k-row class itself.
        // SetHtml and SetText remove that class again before rebuilding.
        if (!anyBlock) { e.AddToClassList("k-row"); BuildInlineRun(e, items, 0, items.Count); return; }
        int i = 0;
        while (i < items.Count)
        {
            // Block children are added straight to e and advance by one. Otherwise j scans forward
            // to the end of the current inline run.
            if (!IsInline(items[i])) { e.Add(Build(items[i], e)); i++; continue; }
            int j = i;
            while (j < items.Count && IsInline(items[j])) j++;
            // sadece arada kalan boşluksa anonime gerek yok
            bool junk = true;
            // A run counts as junk only when it has no elements and every text in it is empty
            // after trimming.
            for (int m = i; m < j; m++) if (items[m].tag != null || items[m].text.Trim().Length > 0) junk = false;
            if (!junk)
            {
                // The row is marked anon so ParentEl, Kids, Desc and the other lookups see through
                // it to the real parent.
                var row = Create("div", "k-row k-anon");
                row.anon = true;
                BuildInlineRun(row, items, i, j);
                e.Add(row);
            }
            i = j;
        }
    }

    /// <summary>
    /// Adds items[from..to) to a row. Leading whitespace of the first item and trailing whitespace
    /// of the last are trimmed, and text between elements is kept.
    /// </summary>
    private static void BuildInlineRun(DomElement row, List<HNode> items, int from, int to)
    {
        // satır başı/sonundaki saf boşluk atılır ama arasındaki korunur
        bool hasElem = false;
        for (int i = from; i < to; i++) if (items[i].tag != null) hasElem = true;
        for (int i = from; i < to; i++)
        {
            var k = items[i];
            if (k.tag != null) { row.Add(Build(k, row)); continue; }
            string s = k.text;
            if (i == from) s = s.TrimStart();
            if (i == to - 1) s = s.TrimEnd();
            if (s.Length == 0) continue;
            // Text with no sibling elements in the run stays a single KText node.
            if (!hasElem) { AddText(row, s); continue; }
            // metin+inline karışınca kelime başına ayır — öbek bölünüp çoklu satıra kayamasın
            int p = 0;
            // Splits at each space, keeping the space on the word before it: "foo bar baz" becomes
            // "foo ", "bar ", "baz", each a KText with class k-word.
            while (p < s.Length)
            {
                int sp = s.IndexOf(' ', p);
                string w = sp < 0 ? s.Substring(p) : s.Substring(p, sp - p + 1);
                if (w.Length > 0) AddText(row, w).AddToClassList("k-word");
                p = sp < 0 ? s.Length : sp + 1;
            }
        }
    }

    /// <summary>
    /// Decides inline or block for one node, with the later checks overriding the earlier ones.
    /// Text is always inline. Otherwise the tag's INLINE membership is the default, a matching
    /// class from KStyle.ClassDisp overrides it (the last matching class wins), and a display value
    /// in the inline style overrides both.
    /// </summary>
    private static bool IsInline(HNode k)
    {
        if (k.tag == null) return true;
        // CSS yükleyen UI Toolkit dışta bıraktı — ne yazdığımı burada biliyorum
        // class ve style listedeki her şeyin önüne geçer; son sözü ben söylerim
        string cl = k.Attr("class"), disp = null;
        if (cl != null) foreach (var c in cl.Split(' '))
            if (c.Length > 0 && KStyle.ClassDisp.TryGetValue(c, out var d)) disp = d;
        string st = k.Attr("style");
        if (st != null)
        {
            int q = st.IndexOf("display", StringComparison.OrdinalIgnoreCase);
            if (q >= 0)
            {
                // Skips "display" plus the character after it, then trims colons and spaces, so
                // "display: flex" yields "flex", which counts as block. A value such as
                // "inline-block" counts as inline because only the prefix is tested.
                string v = st.Substring(q + 8).TrimStart(':', ' ');
                if (v.StartsWith("block") || v.StartsWith("flex") || v.StartsWith("grid")) disp = "block";
                else if (v.StartsWith("inline")) disp = "inline";
            }
        }
        // Any recorded display that starts with "inline" means inline; "block", "flex" or "grid"
        // mean block.
        if (disp != null) return disp.StartsWith("inline");
        return INLINE.Contains(k.tag);
    }

    /// <summary>
    /// Each run of spaces, tabs, CR or LF becomes one space, so "a \n\t b" becomes "a b". Leading
    /// and trailing runs are kept as single spaces for the callers to trim.
    /// </summary>
    private static string Collapse(string s)
    {   // boşluk/satır sonu tek boşluk — HTML boşluk kuralı
        var sb = new StringBuilder(s.Length);
        bool sp = false;
        foreach (char c in s)
            if (c == ' ' || c == '\n' || c == '\r' || c == '\t') { if (!sp) sb.Append(' '); sp = true; }
            else { sb.Append(c); sp = false; }
        return sb.ToString();
    }

    // ---------- doğrudan eleman/metin — her çağrı tek yoldan ----------
    public static KText AddText(VisualElement e, string t)
    {
        // Every text node is created here so KStyle.TextChanged is always told about new text.
        var el = new KText { raw = t };
        e.Add(el);
        KStyle.TextChanged(el);
        return el;
    }

    /// <summary>
    /// Replaces all content except pseudo children.
    /// </summary>
    public static void SetHtml(VisualElement ve, string html)
    {
        // A plain VisualElement has no BuildKids handling, so each top-level node is added
        // directly and text is collapsed and trimmed.
        var e = ve as DomElement;
        Clear(ve);
        if (e == null) { foreach (var k in HtmlParser.Parse(html)) { if (k.tag == null) { string s = Collapse(k.text).Trim(); if (s.Length > 0) AddText(ve, s); continue; } ve.Add(Build(k, null)); } return; }
        // The k-row class is dropped first so BuildKids decides again whether the new content is
        // all inline.
        e.RemoveFromClassList("k-row");
        BuildKids(e, HtmlParser.Parse(html));
        Changed(e);
    }

    // innerHTML += / insertAdjacentHTML — mevcut içeriğe ekler, uyumayan dokunulmaz
    public static void AppendHtml(DomElement e, string html)
    {
        // Text nodes are added as trimmed KText. Elements go through Insert at index -1, which
        // places them before an ::after pseudo if one is attached.
        foreach (var k in HtmlParser.Parse(html))
        {
            if (k.tag == null) { string s = Collapse(k.text).Trim(); if (s.Length > 0) AddText(e, s); continue; }
            Insert(e, Build(k, e), -1);
        }
        Changed(e);
    }

    /// <summary>
    /// Iterates in reverse and inserts each element at index 0, so "&lt;a/&gt;&lt;b/&gt;" ends up
    /// as a, b in front of the old content. Only element nodes are inserted; text nodes are not.
    /// </summary>
    public static void PrependHtml(DomElement e, string html)
    {
        var ks = HtmlParser.Parse(html);
        for (int i = ks.Count - 1; i >= 0; i--)
        {
            var k = ks[i];
            if (k.tag != null) Insert(e, Build(k, e), 0);
        }
        Changed(e);
    }

    /// <summary>
    /// null is treated as "".
    /// </summary>
    public static void SetText(VisualElement ve, string t)
    {
        if (t == null) t = "";
        // The fast path below reuses the existing text node when it is the container's only child
        // and no ::before pseudo is attached there, and it notifies KStyle only when the text
        // really changed.
        var c = ve.contentContainer;
        // yalnız metin: her sayaç güncellemesinde tüm alt ağaç düşmesin
        if (c.childCount == 1 && c[0] is KText tx)
        {
            var el = ve as DomElement;
            if (el == null || el.before == null || el.before.parent != c)
            { if (tx.raw != t) { tx.raw = t; KStyle.TextChanged(tx); } return; }
        }
        // Slow path: pseudo children survive Clear, the row class is removed, and a new KText is
        // added only for non-empty text.
        Clear(ve);
        (ve as DomElement)?.RemoveFromClassList("k-row");
        if (t.Length > 0) AddText(ve, t);
        if (ve is DomElement el2) Changed(el2);
    }

    // <input>/<textarea> değerini okur; yoksa alt metinleri birleştirir
    public static string GetText(VisualElement ve)
    {
        // Reads the raw string of a text node, form values for input and textarea, and otherwise
        // concatenates the children depth-first with no separators, skipping pseudo elements.
        if (ve is KText kt) return kt.raw ?? "";
        if (ve is DomElement ke && (ke.tag == "input" || ke.tag == "textarea")) return KForm.GetValue(ke);
        var sb = new StringBuilder();
        foreach (var k in ve.Children())
        {
            if (k is DomElement ke2 && ke2.pseudo) continue;
            sb.Append(GetText(k));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Removes children from the end backwards so the indexes stay valid. Pseudo elements are kept,
    /// and each removed subtree is passed through Detach first.
    /// </summary>
    public static void Clear(VisualElement ve)
    {
        var c = ve.contentContainer;
        for (int i = c.childCount - 1; i >= 0; i--)
        {
            var ch = c[i];
            if (ch is DomElement ke && ke.pseudo) continue;
            Detach(ch);
            ch.RemoveFromHierarchy();
        }
    }

    // koptan önce: animasyon zamanlayıcıları durur — yoksa çöp çalışmaya sızar
    private static void Detach(VisualElement c)
    {
        // Stops animations on c and then on every descendant, found recursively through
        // Children().
        KAnim.Stop(c);
        foreach (var g in c.Children()) Detach(g);
    }
    /// <summary>
    /// Converts a DOM index into a container index that keeps the pseudo elements in place.
    /// Example: [before, x, y, z, after] gives floor 4 and min 1. Index 0 goes to 1, index 2 goes
    /// to 3, and -1 or anything past the end goes to 4, just before after.
    /// </summary>
    public static void Insert(DomElement parent, VisualElement child, int index)
    {
        var c = parent.contentContainer;
        int floor = c.childCount;
        if (parent.after != null && parent.after.parent == c) floor--;
        int min = (parent.before != null && parent.before.parent == c) ? 1 : 0;
        if (index < 0 || min + index > floor) index = floor;  // pseudo kurallarına dokunmadan araya al
        else index += min;
        c.Insert(index, child);
        Changed(parent);
    }

    public static void Append(DomElement parent, VisualElement child) => Insert(parent, child, -1);

    public static void Remove(VisualElement e)
    {
        // The parent is looked up before removal, because once the element leaves the hierarchy
        // its parent is no longer reachable.
        var p = ParentEl(e);
        Detach(e);
        e.RemoveFromHierarchy();
        if (p != null) Changed(p);
    }

    public static void Changed(DomElement e) => KStyle.StructureChanged(e);

    // ---------- classList ----------
    public static void AddClass(VisualElement e, string c)
    {
        if (e == null || string.IsNullOrEmpty(c)) return;
        // Adds each space-separated token that is not already present and reports each one to
        // KStyle.ClassChanged individually. Duplicates produce no change and no notification.
        foreach (var t in c.Split(' '))
            if (t.Length > 0 && !e.ClassListContains(t)) { e.AddToClassList(t); KStyle.ClassChanged(e as DomElement, t); }
    }

    public static void RemoveClass(VisualElement e, string c)
    {
        if (e == null || string.IsNullOrEmpty(c)) return;
        foreach (var t in c.Split(' '))
            if (t.Length > 0 && e.ClassListContains(t)) { e.RemoveFromClassList(t); KStyle.ClassChanged(e as DomElement, t); }
    }

    public static bool Toggle(VisualElement e, string c, bool? on = null)
    {
        if (e == null) return false;
        // With on left null the class is flipped. The return value is the state that was applied.
        bool v = on ?? !e.ClassListContains(c);
        if (v) AddClass(e, c); else RemoveClass(e, c);
        return v;
    }

    public static bool Has(VisualElement e, string c) => e != null && e.ClassListContains(c);

    // DOM tarafından bağlanan sınıflara dokunmaz, gerisini yenileriyle değiştirir
    public static void SetClassName(DomElement e, string cls)
    {
        // Copies the class list before iterating, because RemoveFromClassList changes it. Classes
        // with the system prefixes t-, a-, k-, n--, mq- and has-- survive, and all others are
        // replaced by cls.
        foreach (var c in new List<string>(e.GetClasses()))
            if (!c.StartsWith("t-") && !c.StartsWith("a-") && !c.StartsWith("k-") && !c.StartsWith("n--") && !c.StartsWith("mq-") && !c.StartsWith("has--"))
                e.RemoveFromClassList(c);
        AddClass(e, cls);
        KStyle.ClassChanged(e, null);
    }

    /// <summary>
    /// Values this long or longer get only the "a-&lt;name&gt;" class and no
    /// "a-&lt;name&gt;--&lt;value&gt;" class.
    /// </summary>
    const int MAX_VAL = 40;

    /// <summary>
    /// Lowercases, maps every character outside a-z, 0-9, '_' and '-' to '_', then collapses runs
    /// of '_' into one. "Big Box!" becomes "big_box_".
    /// </summary>
    static string San(string s)
    {
        var sb = new StringBuilder(s.Length);
        var l = s.ToLowerInvariant();
        for (int i = 0; i < l.Length; i++)
        {
            char c = l[i];
            sb.Append((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_' || c == '-' ? c : '_');
        }
        for (int i = sb.Length - 1; i > 0; i--) if (sb[i] == '_' && sb[i - 1] == '_') sb.Remove(i, 1);
        return sb.ToString();
    }

    /// <summary>
    /// Records an attribute and mirrors it into classes. "id" only sets the element name and is not
    /// stored in attrs. "class" either adds directly (while building) or goes through SetClassName.
    /// "style", "disabled" and "title" apply their side effect and are still stored. Example:
    /// data-kind="Big Box" adds "a-data-kind" and "a-data-kind--big_box".
    /// </summary>
    static void SetAttrRaw(DomElement e, string n, string v, bool building)
    {
        switch (n)
        {
            case "class": if (!building) { SetClassName(e, v); return; } foreach (var c in v.Split(' ')) { if (c.Length > 0) e.AddToClassList(c); } return;
            case "id": e.name = v; return;
            case "style": KStyle.SetInline(e, v); break;
            case "disabled": e.SetEnabled(false); break;
            case "title": e.tooltip = v; break;
        }
        int at = -1;
        for (int i = 0; i < e.attrs.Count; i++) if (e.attrs[i].Key == n) at = i;
        // On overwrite, the value class of the old value is removed first so only the current
        // value's class remains. The entry keeps its position in attrs.
        if (at >= 0) { string prev = e.attrs[at].Value; if (prev.Length < MAX_VAL) e.RemoveFromClassList("a-" + San(n) + "--" + San(prev)); e.attrs[at] = new KeyValuePair<string, string>(n, v); }
        else e.attrs.Add(new KeyValuePair<string, string>(n, v));
        e.AddToClassList("a-" + San(n));
        // An empty value, as written by Hidden and Disabled, gets only the "a-<name>" presence
        // class.
        if (v.Length < MAX_VAL && v.Length > 0) e.AddToClassList("a-" + San(n) + "--" + San(v));
        if (n == "checked") AddClass(e, "k-checked");
        if (n == "hidden") e.AddToClassList("k-hidden");
        // During Build no change is reported, because KStyle.Attach runs afterwards on the
        // finished element.
        if (!building) KStyle.ClassChanged(e, null);
    }

    public static void SetAttr(DomElement e, string n, string v)
    {
        if (e == null) return;
        // Passing null removes the attribute instead of storing it.
        if (v == null) { RemoveAttr(e, n); return; }
        SetAttrRaw(e, n, v, false);
        // Only "src" on an img reloads the image; other attributes change state and classes only.
        if (n == "src" && e.tag == "img") KImg.SetSrc(e, v);
    }

    /// <summary>
    /// Undoes the classes and side effects that SetAttrRaw applied for the first entry with this
    /// name; a missing name does nothing.
    /// </summary>
    public static void RemoveAttr(DomElement e, string n)
    {
        if (e == null) return;
        for (int i = 0; i < e.attrs.Count; i++)
        {
            if (e.attrs[i].Key == n)
            {
                string prev = e.attrs[i].Value;
                e.attrs.RemoveAt(i);
                e.RemoveFromClassList("a-" + San(n));
                if (prev.Length < MAX_VAL) e.RemoveFromClassList("a-" + San(n) + "--" + San(prev));
                if (n == "disabled") e.SetEnabled(true);
                if (n == "hidden") e.RemoveFromClassList("k-hidden");
                if (n == "checked") RemoveClass(e, "k-checked");
                if (n == "title") e.tooltip = null;
                // Removing "style" also drops the stored inline properties and custom variables.
                if (n == "style") { e.inline = null; e.vars = null; KStyle.ClassChanged(e, null); }
                KStyle.ClassChanged(e, null);
                return;
            }
        }
    }

    public static string GetAttr(VisualElement e, string n) => (e as DomElement)?.Attr(n);
    // data-load-kind → e.dataset["loadKind"] karşılığı
    public static string Data(VisualElement e, string key) => GetAttr(e, "data-" + Dash(key));
    public static void SetData(DomElement e, string key, string v) => SetAttr(e, "data-" + Dash(key), v);
    /// <summary>
    /// Each uppercase letter becomes '-' plus its lowercase form. A leading capital therefore
    /// produces a leading dash: "Kind" becomes "-kind".
    /// </summary>
    private static string Dash(string k)
    {
        var sb = new StringBuilder();
        foreach (char c in k)
            if (char.IsUpper(c)) { sb.Append('-'); sb.Append(char.ToLowerInvariant(c)); }
            else sb.Append(c);
        return sb.ToString();
    }

    /// <summary>
    /// Goes through SetAttr and RemoveAttr so the k-hidden class and the a- classes stay consistent
    /// with attrs.
    /// </summary>
    public static void Hidden(VisualElement e, bool on)
    {
        var k = e as DomElement; if (k == null) return;
        if (on) SetAttr(k, "hidden", ""); else RemoveAttr(k, "hidden");
    }
    /// <summary>
    /// Presence alone counts, so an empty value is hidden too.
    /// </summary>
    public static bool IsHidden(VisualElement e) => (e as DomElement)?.Attr("hidden") != null;

    public static void Disabled(VisualElement e, bool on)
    {
        var k = e as DomElement; if (k == null) return;
        if (on) SetAttr(k, "disabled", ""); else RemoveAttr(k, "disabled");
    }

    // style.setProperty / removeProperty
    public static void Css(VisualElement e, string prop, string val)
    { if (e is DomElement k) KStyle.SetInlineProp(k, prop, val); }
    /// <summary>
    /// The vars dictionary is created on first use, and KStyle is told after every write.
    /// </summary>
    public static void Var(VisualElement e, string name, string val)
    { if (e is DomElement k) { (k.vars ??= new Dictionary<string, string>())[name] = val; KStyle.VarsChanged(k); } }

    // ---------- HİYERARŞİ (yalnız DOM öğeleri; pseudo/metin atlanır) ----------
    public static DomElement ParentEl(VisualElement e)
    {
        // Starts at the hierarchy parent and skips anonymous rows and non-DomElement wrappers, so
        // a child of an anon row reports the real element above it.
        var p = e.hierarchy.parent;
        while (p != null) { if (p is DomElement k && !k.anon) return k; p = p.hierarchy.parent; }
        return null;
    }
    // atlanmaz: metin düğümünden çağrılınca kendisi dönsün (e.parentNode)
    public static DomElement OwnerEl(VisualElement e)
    { var p = e; while (p != null) { if (p is DomElement k && !k.anon) return k; p = p.hierarchy.parent; } return null; }
    /// <summary>
    /// Like OwnerEl, but also skips pseudo elements, so events and Closest resolve to the element
    /// that owns a ::before or ::after.
    /// </summary>
    public static DomElement DomEl(VisualElement e)
    { var p = e; while (p != null) { if (p is DomElement k && !k.anon && !k.pseudo) return k; p = p.hierarchy.parent; } return null; }

    public static List<DomElement> Kids(VisualElement e)
    { var r = new List<DomElement>(); Walk(e.contentContainer, r); return r; }

    /// <summary>
    /// Flattens anonymous rows into their parent's child list and leaves pseudo elements out.
    /// </summary>
    static void Walk(VisualElement c, List<DomElement> r)
    {
        foreach (var ch in c.Children())
        { if (ch is DomElement k && !k.pseudo) { if (k.anon) Walk(k.contentContainer, r); else r.Add(k); } }
    }

    /// <summary>
    /// d is a signed offset among Kids of the parent: +1 is the next sibling, -1 the previous one.
    /// It returns null when there is no parent, when e is not found, or when the offset is out of
    /// range.
    /// </summary>
    public static INode Sibling(DomElement e, int d)
    { var p = ParentEl(e); if (p == null) return null; var ks = Kids(p); int i = ks.IndexOf(e); int j = i + d; return i < 0 || j < 0 || j >= ks.Count ? null : (INode)ks[j]; }

    // ---------- SEÇİCİ (QUERY) ----------
    private static IEnumerable<DomElement> Desc(VisualElement e)
    {
        // Depth-first, parent before children. Pseudo subtrees are skipped entirely. Anon rows are
        // not yielded, but their contents are.
        foreach (var c in e.Children())
        {
            if (c is DomElement k)
            {
                if (k.pseudo) continue;
                if (!k.anon) yield return k;
                foreach (var d in Desc(k.contentContainer)) yield return d;
            }
            else if (!(c is TextElement)) // metin düğümleri dalı kesmesin; içindekiler aranır
                foreach (var d in Desc(c)) yield return d;
        }
    }

    // Tam #id ise önce ID'ye dayanan yerleşik Q'ya devret — QuerySelectorAll'a gitmez
    public static DomElement QuerySelector(VisualElement root, string sel)
    {
        if (root == null) return null;
        // yalnız TEK ID aranınca hızlı dal; "#a span" gibi birleşik seçiciler aşağıda
        if (sel.Length > 1 && sel[0] == '#' && sel.IndexOfAny(new[] { ' ', '.', '[', ':', '>', ',' }) < 0)
        {
            if (root.Q(sel.Substring(1)) is DomElement d) return d;
            // Used when Q does not return a DomElement; it does a linear scan comparing names and
            // returns the first match in document order.
            foreach (var k in Desc(root)) if (k.name == sel.Substring(1)) return k;
            return null;
        }
        // Returns the first match in Desc order, so the root itself is never tested.
        var s = CssSelector.Get(sel);
        foreach (var k in Desc(root)) if (s.Match(k)) return k;
        return null;
    }

    // UI Toolkit ^= karakter sorgusu kurmadan Desc ile arar
    public static List<DomElement> QuerySelectorAll(VisualElement root, string sel)
    {
        var r = new List<DomElement>();
        if (root == null) return r;
        var s = CssSelector.Get(sel);
        foreach (var k in Desc(root)) if (s.Match(k)) r.Add(k);
        return r;
    }

    public static DomElement ById(string id) => QuerySelector(Root, "#" + id);
    public static bool Matches(VisualElement e, string sel) => e is DomElement k && CssSelector.Get(sel).Match(k);

    public static DomElement Closest(VisualElement e, string sel)
    {
        var s = CssSelector.Get(sel);
        // Starts at the owning real element, so calling it from a text node or pseudo element
        // still works, and then climbs through ParentEl.
        for (var p = DomEl(e); p != null; p = ParentEl(p)) if (s.Match(p)) return p;
        return null;
    }

    /// <summary>
    /// True when b is a itself or any hierarchy descendant of it; anonymous and pseudo levels count
    /// like any other level.
    /// </summary>
    public static bool Contains(VisualElement a, VisualElement b)
    { for (var p = b; p != null; p = p.hierarchy.parent) if (p == a) return true; return false; }

    public static bool InDocument(VisualElement e) => e != null && e.panel != null;
    // sorgu başına bir kez alınan hover/focus — her seçenekten panel üstü yürümek pahalı
    internal static VisualElement hover, focus;
    public static bool Hovered(VisualElement e) => hover != null && Contains(e, hover);
    public static bool FocusedIn(VisualElement e) => focus != null && Contains(e, focus);
    public static bool Visible(VisualElement e)
    {
        // Any ancestor with display none or visibility hidden makes the element invisible. A
        // detached element is invisible even with visible styles.
        for (var p = e; p != null; p = p.hierarchy.parent)
            if (p.resolvedStyle.display == DisplayStyle.None || p.resolvedStyle.visibility == Visibility.Hidden) return false;
        return e.panel != null;
    }
    public static Rect Box(VisualElement e) => e.worldBound;
    public static float Width(VisualElement e) => e.resolvedStyle.width;
    public static float Height(VisualElement e) => e.resolvedStyle.height;
    /// <summary>
    /// Uses the layout size of the panel's visual tree, and falls back to the screen pixel size
    /// before Root is attached.
    /// </summary>
    public static float ScreenW => Root?.panel?.visualTree.layout.width ?? Screen.width;
    public static float ScreenH => Root?.panel?.visualTree.layout.height ?? Screen.height;

    public static float ScrollTop(DomElement e) => e.scroll == null ? 0f : e.scroll.scrollY;
    public static void SetScrollTop(DomElement e, float y) => e.scroll?.SetY(y);
    /// <summary>
    /// Without a scroll wrapper this is the element's own height. With one, it is the height of the
    /// scrolled content.
    /// </summary>
    public static float ScrollHeight(DomElement e) => e.scroll == null ? e.layout.height : e.scroll.content.layout.height;
    public static void ScrollToEnd(DomElement e)
    {
        if (e.scroll == null) return;
        var sc = e.scroll;
        // Max is read inside the scheduled callback, not now, so the target is the maximum at the
        // time the callback runs.
        e.schedule.Execute(() => sc.SetY(sc.Max)).StartingIn(0);
    }
    /// <summary>
    /// With the default slack of 30, a scrollY of 470 against a Max of 500 counts as bottom. An
    /// element without scrolling is always at the bottom.
    /// </summary>
    public static bool AtBottom(DomElement e, float slack = 30f) => e.scroll == null || e.scroll.scrollY >= e.scroll.Max - slack;

    // overflow:scroll — içerik sarmalayıcıya taşınır, çubuk KScroll çizer
    internal static void MakeScroll(DomElement e)
    {
        // Runs only once per element. Later calls return because e.scroll is already set.
        if (e.scroll != null) return;
        var kids = new List<VisualElement>();
        // Takes every hierarchy child except pseudo elements, so ::before and ::after stay direct
        // children of e while the content moves into the wrapper.
        foreach (var c in e.hierarchy.Children()) if (!(c is DomElement k && k.pseudo)) kids.Add(c);
        var sc = new KScroll(e);
        foreach (var c in kids) { c.RemoveFromHierarchy(); sc.content.Add(c); }
        int at = e.before == null ? 0 : 1;
        // The content goes right after ::before when there is one, and the index is clamped to the
        // child count. The track is appended after it.
        e.hierarchy.Insert(Math.Min(at, e.hierarchy.childCount), sc.content);
        e.hierarchy.Add(sc.track);
        e.scroll = sc;
        // Moving ::after to the front keeps it last in the hierarchy, after the newly added
        // content and track.
        if (e.after != null) e.after.BringToFront();
        // An all-inline element's row layout class is copied to the wrapper that now holds its
        // children.
        if (e.ClassListContains("k-row")) sc.content.AddToClassList("k-row");
    }

    // ---------- OLAYLAR (addEventListener) ----------
    public static void AddEventHandler(VisualElement ve, string type, Action<DomEvent> fn, bool capture = false)
    {
        var e = ve as DomElement;
        // Plain VisualElements get only the native callback, so Fire and Click cannot reach them.
        // DomElements also record (type, fn, capture) for synthetic dispatch.
        if (e == null) { if (ve != null) OnRaw(ve, type, fn, capture); return; }
        (e.handlers ??= new List<(string, Delegate, bool)>()).Add((type, fn, capture));
        OnRaw(e, type, fn, capture);
    }

    /// <summary>
    /// Builds a DomEvent from a UI Toolkit event. The target is the nearest real DomElement or the
    /// raw element. A negative pointer button is reported as 0. ctrl also covers the command key.
    /// </summary>
    static DomEvent Make(string type, EventBase evt, VisualElement cur)
    {
        var o = new DomEvent { type = type, SourceEvent = evt, currentTarget = cur as DomElement };
        var t = evt.target as VisualElement;
        o.target = DomEl(t) ?? t;
        if (evt is IPointerEvent p) { o.pos = p.position; o.button = p.button < 0 ? 0 : p.button; o.shift = p.shiftKey; o.ctrl = p.ctrlKey || p.commandKey; o.alt = p.altKey; o.detail = p.clickCount; }
        else if (evt is IMouseEvent m) { o.pos = m.mousePosition; o.button = m.button; o.shift = m.shiftKey; o.ctrl = m.ctrlKey || m.commandKey; o.alt = m.altKey; o.detail = m.clickCount; }
        // Scales Unity wheel steps by 40: a delta.y of 3 becomes 120.
        if (evt is WheelEvent w) o.deltaY = w.delta.y * 40f; // web wheel ~100/tık→4px; Unity 1/tık
        if (evt is IKeyboardEvent ke) { o.keyCode = ke.keyCode; o.key = KeyName(ke.keyCode, ke.character); o.shift = ke.shiftKey; o.ctrl = ke.ctrlKey || ke.commandKey; o.alt = ke.altKey; }
        return o;
    }

    /// <summary>
    /// Maps DOM event names to UI Toolkit callbacks. capture selects TrickleDown, except that
    /// enter, leave, focus and blur always register without trickle-down and keydown always with
    /// it.
    /// </summary>
    static void OnRaw(VisualElement e, string type, Action<DomEvent> fn, bool capture)
    {
        var cap = capture ? TrickleDown.TrickleDown : TrickleDown.NoTrickleDown;
        switch (type)
        {
            case "click":
                // Only primary-button clicks pass, and detail is overwritten with the click count
                // of the ClickEvent.
                e.RegisterCallback<ClickEvent>(evt => { if (evt.button != 0) return; var o = Make("click", evt, e); o.detail = evt.clickCount; fn(o); }, cap); break;
            case "dblclick":
                // Only a ClickEvent with clickCount 2 fires, so a triple click does not count as a
                // double click.
                e.RegisterCallback<ClickEvent>(evt => { if (evt.button != 0 || evt.clickCount != 2) return; fn(Make("dblclick", evt, e)); }, cap); break;
            case "pointerdown": case "mousedown":
                e.RegisterCallback<PointerDownEvent>(evt => fn(Make(type, evt, e)), cap); break;
            case "pointerup": case "mouseup":
                e.RegisterCallback<PointerUpEvent>(evt => fn(Make(type, evt, e)), cap); break;
            case "pointermove": case "mousemove":
                e.RegisterCallback<PointerMoveEvent>(evt => fn(Make(type, evt, e)), cap); break;
            case "contextmenu":
                // Built from a secondary-button pointer down, not from a separate menu event.
                e.RegisterCallback<PointerDownEvent>(evt => { if (evt.button != 1) return; fn(Make("contextmenu", evt, e)); }, cap); break;
            case "wheel":
                // preventDefault on the DomEvent stops propagation of the UI Toolkit wheel event.
                e.RegisterCallback<WheelEvent>(evt => { var o = Make("wheel", evt, e); fn(o); if (o.defaultPrevented) evt.StopPropagation(); }, cap); break;
            case "mouseenter": case "pointerenter":
                e.RegisterCallback<PointerEnterEvent>(evt => fn(Make(type, evt, e)), TrickleDown.NoTrickleDown); break;
            case "mouseleave": case "pointerleave":
                e.RegisterCallback<PointerLeaveEvent>(evt => fn(Make(type, evt, e)), TrickleDown.NoTrickleDown); break;
            case "mouseover": case "pointerover":
                e.RegisterCallback<PointerOverEvent>(evt => fn(Make(type, evt, e)), cap); break;
            case "mouseout": case "pointerout":
                e.RegisterCallback<PointerOutEvent>(evt => fn(Make(type, evt, e)), cap); break;
            case "keydown":
                // engellenenler odak alanına girmesin
                e.RegisterCallback<KeyDownEvent>(evt => { if (evt.keyCode == KeyCode.None && evt.character == default) return; var o = Make("keydown", evt, e); fn(o); if (o.defaultPrevented || o.stopped) evt.StopPropagation(); }, TrickleDown.TrickleDown); break;
            case "keyup":
                e.RegisterCallback<KeyUpEvent>(evt => fn(Make("keyup", evt, e)), cap); break;
            case "focus": case "focusin":
                e.RegisterCallback<FocusInEvent>(evt => fn(Make(type, evt, e)), TrickleDown.NoTrickleDown); break;
            case "blur": case "focusout":
                e.RegisterCallback<FocusOutEvent>(evt => fn(Make(type, evt, e)), TrickleDown.NoTrickleDown); break;
            // These register nothing natively; their handlers run only through the handler list,
            // for example via Fire.
            case "input": case "change": case "submit": break;
            // An unknown name only logs a warning. For DomElements the handler has already been
            // added to the list.
            default: Debug.LogWarning("[KDom] bilinmeyen olay: " + type); break;
        }
    }

    // sentetik olay
    internal static void Fire(DomElement e, string type)
    {
        // Synthetic bubbling: walks e and each ParentEl and calls handlers of the matching type in
        // registration order. The capture flag is ignored. A handler that sets stopped ends the
        // walk, and ToArray lets handlers change the list while it runs.
        for (var p = e; p != null; p = ParentEl(p))
        {
            if (p.handlers == null) continue;
            foreach (var (t, f, _) in p.handlers.ToArray())
            {
                if (t != type) continue;
                var o = new DomEvent { type = type, target = e, currentTarget = p };
                ((Action<DomEvent>)f)(o);
                if (o.stopped) return;
            }
        }
    }

    // el.click() — DOM'da "click" olayı addEventListener ile eklenmiştir
    public static void Click(VisualElement e)
    {
        // Same walk as Fire with the type fixed to "click", but it starts from the owning element
        // so text nodes can be clicked. The target stays the original element.
        for (var p = (e as DomElement) ?? OwnerEl(e); p != null; p = ParentEl(p))
        {
            if (p.handlers == null) continue;
            foreach (var (t, f, _) in p.handlers.ToArray())
            {
                if (t != "click") continue;
                var o = new DomEvent { type = "click", target = e, currentTarget = p };
                ((Action<DomEvent>)f)(o);
                if (o.stopped) return;
            }
        }
    }

    /// <summary>
    /// Returns DOM-style key names. Named keys are handled first, then F1 to F15 ("F" plus index,
    /// so F3 gives "F3"), then the typed character, then lowercase letters and digits derived from
    /// the key code, and finally the enum name.
    /// </summary>
    public static string KeyName(KeyCode k, char ch)
    {
        switch (k)
        {
            case KeyCode.Return: case KeyCode.KeypadEnter: return "Enter";
            case KeyCode.Escape: return "Escape";
            case KeyCode.Tab: return "Tab";
            case KeyCode.Backspace: return "Backspace";
            case KeyCode.Delete: return "Delete";
            case KeyCode.Space: return " ";
            case KeyCode.UpArrow: return "ArrowUp"; case KeyCode.DownArrow: return "ArrowDown";
            case KeyCode.LeftArrow: return "ArrowLeft"; case KeyCode.RightArrow: return "ArrowRight";
            case KeyCode.LeftShift: case KeyCode.RightShift: return "Shift";
            case KeyCode.LeftControl: case KeyCode.RightControl: return "Control";
            case KeyCode.LeftAlt: case KeyCode.RightAlt: return "Alt";
            case KeyCode.Home: return "Home"; case KeyCode.End: return "End";
            case KeyCode.PageUp: return "PageUp"; case KeyCode.PageDown: return "PageDown";
        }
        if (k >= KeyCode.F1 && k <= KeyCode.F15) return "F" + ((int)(k - KeyCode.F1) + 1);
        // The typed character comes before the key-code letter, so Shift+A gives "A" rather than
        // "a".
        if (ch != default) return ch.ToString();
        if (k >= KeyCode.A && k <= KeyCode.Z) return ((char)('a' + (k - KeyCode.A))).ToString();
        if (k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9) return ((char)('0' + (k - KeyCode.Alpha0))).ToString();
        return k.ToString();
    }

    public static void Focus(VisualElement e) { if (e is DomElement k) KForm.Focus(k); else e?.Focus(); }
    public static void Blur(VisualElement e) { if (e is DomElement k) KForm.Blur(k); else e?.Blur(); }
    /// <summary>
    /// True only when focus is on a visible text-like input ("text", "password", "number",
    /// "search", or no type) or a textarea. Focus outside any DomElement counts only inside a
    /// TextField.
    /// </summary>
    public static bool Typing()
    {
        var f = focus;
        if (f == null || f.panel == null) return false;
        var o = OwnerEl(f);
        if (o == null) return f is TextField || f.GetFirstAncestorOfType<TextField>() != null;
        if (o.tag == "input") { string ty = o.Attr("type") ?? "text"; if (ty == "text" || ty == "password" || ty == "number" || ty == "search") return Visible(o); }
        if (o.tag == "textarea") return Visible(o);
        return false;
    }

    // ---------- YARDIMCILAR ----------
    // .toLocaleString("tr-TR") — kültür bir kez oluşturulur
    public static readonly CultureInfo TurkishCulture = new CultureInfo("tr-TR");

    /// <summary>
    /// Floors first and then groups with the tr-TR separator: 1234567.9 becomes "1.234.567", and
    /// -1.5 becomes "-2".
    /// </summary>
    public static string FormatNumber(double n) => Math.Floor(n).ToString("#,0", TurkishCulture);
}
