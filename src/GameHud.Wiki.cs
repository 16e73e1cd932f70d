/*
 * Builds the in-game wiki window and the gradient and orb textures that HUD elements draw with.
 * WikiPages loads a JSON resource once and picks the page order for the player's race and class.
 * RenderWiki filters those pages by the search text, draws a title list grouped by category and
 * renders the selected page. Page HTML is split into blocks by WikiHtml, cut down by Inline to a
 * few rich tags (b, i, u, color, link, icon) and laid out word by word by WikiLabel, whose links
 * and icons call RenderWiki again with a page id. Textures are cached in gradCache under a key
 * built from their colors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;

public partial class GameHud {
  /// <summary>
  /// Builds a 64×1 gradient; pixel i gets Lerp(a, b, i/63), so pixel 0 is exactly a and pixel 63
  /// exactly b. The `&amp;&amp; t` check uses Unity's object truth test, so a destroyed cached
  /// texture is rebuilt instead of returned.
  /// </summary>
  private static Texture2D HGrad(Color a, Color b) {
    string k = "h" + a + b;
    if (gradCache.TryGetValue(k, out Texture2D t) && t) return t;
    t = new Texture2D(64, 1, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
    for (int i = 0; i < 64; i++) t.SetPixel(i, 0, Color.Lerp(a, b, i / 63f));
    t.Apply();
    gradCache[k] = t;
    return t;
  }
  
  /// <summary>
  /// Draws an antialiased disc with a three-stop fill and an outer ring. Edge coverage is Clamp01(c
  /// - d + 0.5): at size 64, c is 32, so a pixel centre exactly 32 from the middle gets half alpha.
  /// </summary>
  private static Texture2D OrbTexture(Color c0, Color c1, Color c2, Color ring, float ringW = 2, int size = 64) {
    string k = "o" + c0 + c1 + c2 + ring + ringW;
    if (gradCache.TryGetValue(k, out Texture2D t) && t) return t;
    t = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
    // Ring width scales with size: with the defaults, ow = 2*64/26 ≈ 4.9 px.
    float c = size / 2f, ow = ringW * size / 26f;
    for (int y = 0; y < size; y++)
      for (int x = 0; x < size; x++) {
        // Samples pixel centres, and py counts from the top because Unity's texture row 0 is the
        // bottom.
        float px = x + .5f, py = size - y - .5f;
        float d = Mathf.Sqrt((px - c) * (px - c) + (py - c) * (py - c));
        float cov = Mathf.Clamp01(c - d + 0.5f);
        // Fill distance is measured from a highlight point 35% from the left and 30% from the top,
        // divided by 0.95 of the size; under 0.55 it blends c0 to c1, beyond that c1 to c2.
        float t0 = Mathf.Sqrt((px - size * .35f) * (px - size * .35f) + (py - size * .3f) * (py - size * .3f)) / (size * .95f);
        Color col = t0 < .55f ? Color.Lerp(c0, c1, t0 / .55f) : Color.Lerp(c1, c2, (t0 - .55f) / .45f);
        // Pixels inside the outer ring band blend toward the ring colour, with a half-pixel soft
        // inner edge.
        if (d > c - ow) col = Color.Lerp(col, ring, Mathf.Clamp01(d - (c - ow) + 0.5f));
        col.a *= cov;
        t.SetPixel(x, y, col);
      }
    t.Apply();
    gradCache[k] = t;
    return t;
  }
  
  private static Texture2D CoinTex() => OrbTexture(Color.white, new Color32(184, 194, 204, 255), new Color32(90, 100, 112, 255), new Color32(138, 150, 162, 255));
  
  /// <summary>
  /// Appends an apostrophe and the Turkish ablative suffix. The last vowel picks "an" for a, ı, o,
  /// u and otherwise "en"; a word with no vowel keeps the default 'a'. A final consonant from the
  /// hard set picks "t" over "d", so "Kılıç" gives "Kılıç'tan". Lowercasing uses tr-TR so that "I"
  /// becomes "ı".
  /// </summary>
  private static string TurkishAblative(string w) {
    if (string.IsNullOrEmpty(w)) return w;
    string s = w.ToLower(new CultureInfo("tr-TR"));
    char v = 'a';
    foreach (char ch in s) if ("aıoueiöü".IndexOf(ch) >= 0) v = ch;
    bool back = "aıou".IndexOf(v) >= 0;
    bool hard = "çfhkpsşt".IndexOf(s[s.Length - 1]) >= 0;
    return w + "'" + (hard ? "t" : "d") + (back ? "an" : "en");
  }
  
  /// <summary>
  /// The list is built on the first call and returned as is afterwards. A missing "kdata/wiki"
  /// asset yields an empty JObject and so an empty list.
  /// </summary>
  private List<JObject> WikiPages() {
    if (wikiPages != null) return wikiPages;
    if (wikiData == null) {
      var ta = Resources.Load<TextAsset>("kdata/wiki");
      wikiData = ta ? JObject.Parse(ta.text) : new JObject();
    }
    // Falls back to the "0|warrior" list when the race|class key has none.
    var sec = wikiData["lists"]?[Game.race + "|" + Game.ClassId] ?? wikiData["lists"]?["0|warrior"];
    var order = KData.Strs(sec);
    // Ids listed in the order but without a page object are dropped.
    wikiPages = order.Select(k => wikiData["pages"]?[k] as JObject).Where(p => p != null).ToList();
    return wikiPages;
  }
  
  /// <summary>
  /// Tags become spaces rather than nothing, so words on either side of a tag do not merge when
  /// searching.
  /// </summary>
  private static string Plain(string html) => Regex.Replace(html ?? "", @"<[^>]+>", " ");
  
  /// <summary>
  /// With open set, the window is rebuilt. Otherwise only the list and page contents are refilled.
  /// go, when given, becomes the selected page id.
  /// </summary>
  private void RenderWiki(bool open = false, string go = null) {
    if (go != null) wikiPage = go;
    var all = WikiPages();
    string q = (wikiQ ?? "").Trim().ToLower(TurkishCulture);
    // An empty query matches every page; otherwise the body text, title or category must contain
    // it, all compared after Turkish lowercasing.
    bool Match(JObject p) => q.Length == 0 || Plain(KData.Str(p["html"])).ToLower(TurkishCulture).Contains(q)
      || KData.Str(p["title"]).ToLower(TurkishCulture).Contains(q) || KData.Str(p["cat"]).ToLower(TurkishCulture).Contains(q);
    var list = all.Where(Match).ToList();
    // Ranks by how often the query occurs in the body: "kılıç ve kılıç" split on "kılıç" gives 3
    // parts, so 2 hits. Ties keep the list order.
    if (q.Length > 0) list = list.OrderByDescending(p => Plain(KData.Str(p["html"])).ToLower(TurkishCulture).Split(q).Length - 1).ToList();
    // If the current page is filtered out, the first match becomes the selection and wikiPage is
    // updated to it.
    var sel = list.FirstOrDefault(p => KData.Str(p["id"]) == wikiPage) ?? list.FirstOrDefault();
    wikiPage = KData.Str(sel?["id"]);
    float ww = Mathf.Min(1100, UiKit.ScreenWidth * 0.94f);
    VisualElement w;
    if (open || !wins.TryGetValue("wiki", out w)) {
      w = Win("wiki", ww, UiKit.ScreenWidth / 2 - ww / 2, 60, "Sytato Wiki");
      var wrap = Row(w);
      wrap.name = "wk-wrap";
      wrap.style.alignItems = Align.Stretch;
      wrap.style.height = Mathf.Min(640, UiKit.ScreenHeight - 140);
      wrap.style.flexShrink = 0;
      var left = UiKit.Div(null, wrap);
      left.pickingMode = PickingMode.Ignore;
      left.style.width = 250;
      left.style.flexShrink = 0;
      left.style.marginRight = 14;
      var f = UiKit.Field(left, "Wiki'de ara...");
      f.style.marginBottom = 8;
      f.style.marginLeft = f.style.marginRight = f.style.marginTop = 0;
      f.value = wikiQ;
      // Each keystroke pauses the pending render and schedules a new one, so several changes
      // before the scheduler runs cause a single re-render.
      IVisualElementScheduledItem deb = null;
      f.RegisterValueChangedCallback(ev => {
        wikiQ = ev.newValue;
        deb?.Pause();
        deb = f.schedule.Execute(() => RenderWiki(false, null));
      });
      var listView = new ScrollView { name = "wk-list" };
      listView.AddToClassList("kscroll");
      listView.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
      listView.style.flexGrow = 1;
      listView.contentContainer.style.paddingRight = 4;
      left.Add(listView);
      var page = new ScrollView { name = "wk-page" };
      page.AddToClassList("kscroll");
      page.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
      page.style.flexGrow = 1;
      page.style.backgroundColor = Rgba(0, 0, 0, .25f);
      Border(page, 1, Rgba(217, 181, 106, .18f), 4);
      Pad(page.contentContainer, 4, 12, 12, 12);
      wrap.Add(page);
    }
    // Looked up by name so the same code serves a new window and a reused one.
    var list0 = UQueryExtensions.Q<ScrollView>(w, "wk-list");
    var page0 = UQueryExtensions.Q<ScrollView>(w, "wk-page");
    var lc = list0.contentContainer;
    lc.Clear();
    VisualElement selRow = null;
    // Categories appear in order of their first page in the ranked list. Pages without a category
    // are grouped under an empty heading.
    foreach (var cat in list.Select(p => KData.Str(p["cat"], "")).Distinct()) {
      var ch = WT(lc, cat, 13 * 1.062f, 500, GOLD, "baloo");
      ch.style.letterSpacing = 1;
      Mar(ch, 10, 0, 4, 0);
      foreach (var p in list.Where(p => KData.Str(p["cat"], "") == cat)) {
        string id = KData.Str(p["id"], "");
        bool selP = p == sel;
        var row = UiKit.Div(null, lc);
        row.pickingMode = PickingMode.Position;
        Pad(row, 5, 8, 5, 8);
        Border(row, 0, Color.clear, 3);
        row.style.borderTopLeftRadius = row.style.borderTopRightRadius = row.style.borderBottomLeftRadius = row.style.borderBottomRightRadius = 3;
        if (selP) row.style.backgroundColor = Rgba(217, 181, 106, .22f);
        WT(row, KData.Str(p["title"], ""), 13 * 1.062f, 600, selP ? GoldHighlight : InkColor);
        if (!selP) {
          row.RegisterCallback<PointerEnterEvent>(e => row.style.backgroundColor = Rgba(231, 206, 132, .12f));
          row.RegisterCallback<PointerLeaveEvent>(e => row.style.backgroundColor = Color.clear);
        }
        // Captures this row's id so the click re-renders with that page selected.
        UiKit.Click(row, () => RenderWiki(false, id));
        if (selP) selRow = row;
      }
    }
    if (list.Count == 0) WNote(lc, "Sonuç yok.");
    // Runs on a later tick so layout bounds exist. It aims to scroll the selected row to 150 px
    // below the top of the list, clamped at zero.
    if (selRow != null && open) list0.schedule.Execute(() => {
      float y = selRow.worldBound.yMin, pad = 150f;
      list0.scrollOffset = new Vector2(0, Mathf.Clamp(y - list0.worldBound.y + list0.scrollOffset.y - pad, 0, list0.scrollOffset.y + y - list0.worldBound.yMax + pad));
    });
    var pc = page0.contentContainer;
    pc.Clear();
    // With no match, the page pane is left empty.
    if (sel == null) return;
    Mar(WT(pc, KData.Str(sel["title"], ""), 20 * 1.062f, 600, GoldHighlight, "baloo"), 8, 0, 10, 0);
    WikiHtml(pc, KData.Str(sel["html"], ""));
  }
  
  /// <summary>
  /// Removes inline SVG, then walks the block matches. Text between blocks becomes paragraphs, and
  /// a matched tag outside the handled cases is dropped together with its content.
  /// </summary>
  private void WikiHtml(VisualElement p, string html) {
    html = Regex.Replace(html ?? "", @"<svg\b.*?</svg>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
    int last = 0;
    foreach (Match m in RX_BLOCK.Matches(html)) {
      if (m.Index > last) Para(p, html.Substring(last, m.Index - last));
      last = m.Index + m.Length;
      string tag = m.Groups[1].Value.ToLowerInvariant(), inner = m.Groups[2].Value;
      switch (tag) {
        case "p": Para(p, inner); break;
        case "h4": Mar(WikiLabel(p, Inline(inner), 14 * 1.062f, 700, GOLD), 14, 0, 6, 0); break;
        case "ul": case "ol":
          // n numbers ordered items from 1; unordered items get a bullet.
          int n = 0;
          VisualElement lastLi = null;
          foreach (Match li in Regex.Matches(inner, @"<li\b[^>]*>(.*?)</li>", RegexOptions.Singleline | RegexOptions.IgnoreCase)) {
            var row = Row(p);
            row.style.alignItems = Align.FlexStart;
            Mar(row, 0, 0, 3, 20);
            lastLi = row;
            var b = WT(row, tag == "ol" ? (++n) + "." : "•", 14 * 1.062f, 600);
            b.style.width = 16;
            b.style.flexShrink = 0;
            var txt = WikiLabel(row, Inline(li.Groups[1].Value), 14 * 1.062f, 600);
            txt.style.flexShrink = 1;
          }
          // Only the last item gets the 14 px paragraph gap.
          if (lastLi != null) lastLi.style.marginBottom = 14;
          break;
        case "table":
          var tbl = UiKit.Div(null, p);
          tbl.pickingMode = PickingMode.Ignore;
          Mar(tbl, 6, 0, 6, 0);
          foreach (Match tr in Regex.Matches(inner, @"<tr\b[^>]*>(.*?)</tr>", RegexOptions.Singleline | RegexOptions.IgnoreCase)) {
            // The \1 backreference makes a th close only on </th> and a td only on </td>. Rows
            // with no cells are skipped.
            var cells = Regex.Matches(tr.Groups[1].Value, @"<t([hd])\b[^>]*>(.*?)</t\1>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            if (cells.Count == 0) continue;
            var row = Row(tbl);
            row.style.alignItems = Align.Stretch;
            foreach (Match td in cells) {
              bool head = td.Groups[1].Value.ToLowerInvariant() == "h";
              var cell = UiKit.Div(null, row);
              cell.pickingMode = PickingMode.Ignore;
              // Cells share the width equally: three cells get 33.33% each.
              cell.style.width = Length.Percent(100f / cells.Count);
              Pad(cell, 5, 6, 5, 6);
              cell.style.borderBottomWidth = 1;
              cell.style.borderBottomColor = head ? GoldDark : Rgba(217, 181, 106, .12f);
              WikiLabel(cell, Inline(td.Groups[2].Value), 13 * 1.062f, head ? 700 : 600, head ? GOLD : InkColor);
            }
          }
          break;
      }
    }
    // Text after the last block is rendered as a trailing paragraph.
    if (last < html.Length) Para(p, html.Substring(last));
  }
  
  private void Para(VisualElement p, string html) {
    string t = Inline(html).Trim();
    // Text that is empty after Inline and trimming adds nothing.
    if (t.Length > 0) WikiLabel(p, t, 14 * 1.062f).style.marginBottom = 14;
  }

  /// <summary>
  /// Lays rich text out as a wrapping row of one label per word, so colour, underline and links
  /// apply per word and lines break between words. Each opening tag sets a flag and each closing
  /// tag clears it, so the tags do not nest.
  /// </summary>
  private VisualElement WikiLabel(VisualElement p, string rich, float size, int weight = 600, Color? col = null) {
    var flow = Row(p);
    flow.style.flexWrap = Wrap.Wrap;
    flow.style.alignItems = Align.FlexEnd;
    flow.style.flexGrow = 1;
    bool bo = false, it = false, un = false;
    Color? color = null;
    string link = null;
    VisualElement last = null;
    // Gap between words, added as the right margin of the previous element.
    float spw = size * .27f;
    float lh = size * .14f;
    Action<string> word = s => {
      var el = WT(flow, s, size, bo ? 700 : weight, color ?? col ?? InkColor);
      el.style.unityFontStyleAndWeight = it ? (bo ? FontStyle.BoldAndItalic : FontStyle.Italic) : (bo ? FontStyle.Bold : FontStyle.Normal);
      if (un) el.text = "<u>" + s + "</u>";
      if (link != null) {
        el.pickingMode = PickingMode.Position;
        var lk = link;
        // lk holds a copy of the current link, because the link variable keeps changing as later
        // tokens are read.
        el.RegisterCallback<PointerDownEvent>(e => RenderWiki(false, lk));
      }
      last = el;
    };
    foreach (Match m in TokenRegex.Matches(rich ?? "")) {
      string t = m.Value;
      // A full-width, zero-height element forces the next word onto a new line. last is cleared so
      // no gap is added to it.
      if (t == "\n") { var br = UiKit.Div(null, flow); br.pickingMode = PickingMode.Ignore; br.style.width = Length.Percent(100); br.style.height = 0; last = null; continue; }
      if (t[0] == '<') {
        string lt = t.ToLowerInvariant();
        if (lt == "<b>") bo = true; else if (lt == "</b>") bo = false;
        else if (lt == "<i>") it = true; else if (lt == "</i>") it = false;
        else if (lt == "<u>") un = true; else if (lt == "</u>") un = false;
        else if (lt.StartsWith("<color=") ) color = ColorUtility.TryParseHtmlString(t.Substring(7, t.Length - 8).Trim('"'), out var c) ? (Color?)c : null;
        else if (lt == "</color>") color = null;
        else if (lt.StartsWith("<link=")) link = t.Substring(6, t.Length - 7).Trim('"');
        else if (lt == "</link>") link = null;
        else if (lt.StartsWith("<icon=")) {
          // Item icons get a 30 px framed box, loaded from icons/items/ plus the tag value, and
          // are clickable only inside a link.
          var box = UiKit.Div(null, flow);
          box.pickingMode = link != null ? PickingMode.Position : PickingMode.Ignore;
          box.style.width = box.style.height = 30;
          box.style.flexShrink = 0;
          box.style.marginRight = 6;
          box.style.marginTop = box.style.marginBottom = 1;
          BgGrad(box, new Color32(58, 40, 20, 255), new Color32(20, 12, 5, 255));
          Border(box, 1, new Color32(74, 52, 24, 255), 3);
          Pad(box, 1, 1, 1, 1);
          string id = t.Substring(6, t.Length - 7);
          var ic = UiKit.Img("icons/items/" + id, null, box);
          ic.style.flexGrow = 1;
          if (link != null) { var to = link; UiKit.Click(box, () => RenderWiki(false, to)); }
          last = null;
        }
        continue;
      }
      // A space-split part after the first puts a gap on the last element, so "a b" gives a, then
      // a gap, then b. A leading space gives an empty first part and puts the gap on the element
      // before this token.
      var parts = t.Split(' ');
      for (int i = 0; i < parts.Length; i++) {
        if (i > 0 && last != null) last.style.marginRight = spw;
        if (parts[i].Length > 0) word(parts[i]);
      }
    }
    return flow;
  }
  
  /// <summary>
  /// Reduces HTML to the tag set WikiLabel reads. Entities are decoded, but &amp;lt; and &amp;gt;
  /// become ‹ and › so that they are not read as tags. All whitespace runs collapse to one space.
  /// </summary>
  private static string Inline(string h) {
    // Item images become icon tags holding the file name: src="/assets/items/sword.png" gives
    // <icon=sword>. Any other image is removed.
    h = Regex.Replace(h, @"<img\b[^>]*src=""/assets/items/([^"".]+)\.png""[^>]*>", "<icon=$1>", RegexOptions.IgnoreCase);
    h = Regex.Replace(h, @"<img\b[^>]*>", "", RegexOptions.IgnoreCase);
    // Anchors with data-wkgo become gold, underlined links to that page id.
    h = Regex.Replace(h, @"<a\b[^>]*data-wkgo=""([^""]+)""[^>]*>(.*?)</a>", "<link=\"$1\"><color=#f6dc9c><u>$2</u></color></link>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
    h = Regex.Replace(h, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase);
    // Strips every tag except b, i, u, link, color and icon.
    h = Regex.Replace(h, @"<(?!/?(b|i|u|link|color|icon)\b)[^>]+>", "", RegexOptions.IgnoreCase);
    h = h.Replace("&amp;", "&").Replace("&lt;", "‹").Replace("&gt;", "›").Replace("&quot;", "\"").Replace("&#39;", "'").Replace("&nbsp;", " ");
    return Regex.Replace(h, @"[ \t\r\n]+", " ");
  }
  
  /// <summary>
  /// Small muted heading, uppercased with Turkish casing rules.
  /// </summary>
  private static Label CreateLabel(VisualElement p, string t) {
    var l = WT(p, UiKit.ToUpperTurkish(t), 12 * 1.062f, 600, MUTED);
    l.style.letterSpacing = 1;
    Mar(l, 8, 0, 6, 0);
    return l;
  }
}
