/*
 * Tests of the HTML layer. Most build markup under KDom.Root, run a frame so UiRoot restyles, then
 * check the elements, their resolved styles and the text Host.Screen reports. Input reaches
 * elements through the HostTest helpers, which queue mouse and keyboard state for the next frame
 * starts. The last tests call KStyle and HtmlParser directly on strings. Each test is a fresh run
 * booted by HostTest's constructor, so this class's constructor acts on the already booted
 * document.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;

public class HtmlLayerTests : HostTest
{
    // The launcher hides the HTML layer's document; these tests show it.
    public HtmlLayerTests() => UiRoot.Instance.doc.rootVisualElement.style.display = DisplayStyle.Flex;

    // HTML in a container under KDom.Root (SetHtml on the root itself would drop UiRoot's tooltip), then one frame.
    static DomElement Box(string html)
    {
        // A fresh div per call, so several boxes in one test don't overwrite each other's markup.
        var box = KDom.Create("div");
        KDom.Append(KDom.Root, box);
        KDom.SetHtml(box, html);
        // Elements exist as soon as SetHtml returns, but styles and screen text only follow after
        // UiRoot.Update runs in a frame.
        EngineHost.Frame();
        return box;
    }

    /// <summary>
    /// Exact Color equality, with both colours in the message because Assert.True alone would not
    /// show them.
    /// </summary>
    static void Same(Color want, Color got) => Assert.True(want == got, want + " != " + got);

    [Fact]
    public void ReadmeExampleShowsStyledHtmlOnScreen()
    {
        UiRoot.Instance.doc.rootVisualElement.style.display = DisplayStyle.Flex; // the launcher hides the HTML layer
        var box = KDom.Create("div");
        KDom.Append(KDom.Root, box);
        KDom.SetHtml(box, "<h1 style='color: gold'>Merhaba</h1><p class='k-hidden'>Gizli</p>");
        // Queried before the frame: the element is usable at once, only its resolved style waits
        // for the frame.
        var h1 = KDom.QuerySelector(box, "h1");
        EngineHost.Frame(); // UiRoot.Update restyles: k-hidden is display none

        string screen = Host.Screen();
        Assert.Contains("Merhaba", screen);
        Assert.DoesNotContain("Gizli", screen);
        // The inline colour resolves to the same value KStyle.Col gives for the name, so both go
        // through one colour parser.
        Same(KStyle.Col("gold"), h1.resolvedStyle.color);
    }

    [Fact]
    public void HtmlBecomesElementsWithTextsClassesAndAttributes()
    {
        var box = Box("<ul id='list' class='menu big' data-load-kind='main'><li>Bir</li><li title='ipucu'>İki &amp; Üç</li></ul>"
            + "<p>Merhaba <b>dünya</b></p>");
        var ul = KDom.ById("list");
        Assert.Equal("ul", ul.tag);
        Assert.True(ul.ClassListContains("menu") && ul.ClassListContains("big"));
        // The data-load-kind attribute is read by the camel-case key loadKind, as a browser
        // dataset would.
        Assert.Equal("main", KDom.Data(ul, "loadKind"));
        var items = KDom.Kids(ul);
        Assert.Equal(new[] { "Bir", "İki & Üç" }, items.Select(KDom.GetText));
        // A title attribute becomes the element's tooltip; the entity &amp; in the other item
        // decodes to a plain ampersand.
        Assert.Equal("ipucu", items[1].tooltip);
        // GetText joins the paragraph's own text and the nested b's text with one space.
        Assert.Equal("Merhaba dünya", KDom.GetText(KDom.QuerySelector(box, "p")));
        Assert.Contains("İki & Üç", Host.Screen());
        // A class change restyles: k-hidden is display none in the meta.
        KDom.SetClassName(items[0], "k-hidden");
        EngineHost.Frame();
        Assert.DoesNotContain("Bir", Host.Screen());
        // A class attribute set later replaces the classes, as className does.
        KDom.SetAttr(ul, "class", "small");
        Assert.True(ul.ClassListContains("small") && !ul.ClassListContains("menu"));
        // Markup in a plain VisualElement: its loose text becomes a text element too.
        var plain = new VisualElement();
        KDom.SetHtml(plain, "Merhaba <b>dünya</b>");
        // Both the loose text and the b's text become KText children, each keeping its raw string.
        Assert.Equal(new[] { "Merhaba", "dünya" }, plain.Query<KText>().ToList().Select(t => t.raw));
    }

    [Fact]
    public void SelectorsMatchCombinatorsAttributesAndStates()
    {
        Box("<div id='a' class='x'><p id='p1' lang='en-US' data-k='alpha beta'>1</p><p id='p2' class='y' disabled>2</p>"
            + "<span><em id='e'>3</em><input type='checkbox' id='cb'><input id='t'></span></div>");
        bool M(string id, string sel) => KDom.Matches(KDom.ById(id), sel);
        Assert.True(M("e", "div.x em"));
        // em's parent is the span, so the child combinator from div fails where the descendant
        // form passes.
        Assert.False(M("e", "div > em"));
        Assert.True(M("e", "span > em"));
        // The + combinator needs the element to follow directly: p2 comes right after p1, never
        // the reverse.
        Assert.True(M("p2", "#p1 + p"));
        Assert.False(M("p1", "#p2 + p"));
        // |= takes the whole value or a prefix followed by a hyphen; ^=, $= and *= match
        // substrings; ~= needs a whole word of a space-separated list.
        Assert.True(M("p1", "[lang|=en][lang|=en-US][lang^=en-][lang$=US][lang*=n-U][data-k~=beta][data-k=\"alpha beta\"]"));
        Assert.False(M("p1", "[data-k~=alp]"));
        // en-US is neither e nor starts with e-, so |= fails even though ^= e would match.
        Assert.False(M("p1", "[lang|=e]"));
        Assert.True(M("p1", "p:not(.y):first-child"));
        // :not with a list fails when any entry matches, and p2 has class y.
        Assert.False(M("p2", "p:not(#q, .y)"));
        Assert.True(M("p2", "p:disabled"));
        Assert.Same(KDom.ById("a"), KDom.Closest(KDom.ById("e"), "div:not(span)"));

        Assert.False(M("cb", ":checked"));
        KDom.Click(KDom.ById("cb"));
        Assert.True(M("cb", "input:checked"));
        // A checked attribute makes even a non-input element match :checked, and removing it
        // undoes that.
        KDom.SetAttr(KDom.ById("e"), "checked", "");
        Assert.True(M("e", ":checked"));
        KDom.RemoveAttr(KDom.ById("e"), "checked");
        Assert.False(M("e", ":checked"));

        KDom.Focus(KDom.ById("t"));
        // Focusing the inner input makes its ancestor div match :focus-within.
        Assert.True(M("t", "input:focus") && M("a", "div:focus-within"));
        Assert.False(M("cb", ":focus"));

        // Button -1 only moves the mouse; :hover then holds for p1 and its ancestor div but not
        // for the sibling p2.
        MouseAt(KDom.ById("p1"), -1);
        Assert.True(M("p1", "p:hover"));
        Assert.True(M("a", "div:hover"));
        Assert.False(M("p2", ":hover"));
    }

    [Fact]
    public void InlineStyleAndVarsResolveThroughAncestors()
    {
        // The semicolon inside url(a;b) must not end the declaration, and var(--w, 30px) uses its
        // fallback because --w is not yet set.
        Box("<div id='o' style='--c: #00ff00; --u: url(a;b)'><div><span id='s' style='color: var(--c) !important; width: var(--w, 30px); opacity: .5'>t</span></div></div>");
        var s = KDom.ById("s");
        Same(new Color(0, 1, 0), s.resolvedStyle.color);
        Assert.Equal(30f, s.style.width.value.value);
        Assert.Equal(.5f, s.resolvedStyle.opacity);
        // The element's own map keeps the declared text without !important, not the resolved
        // colour.
        Assert.Equal("var(--c)", s.Style.own["color"]);
        Assert.Equal("url(a;b)", KStyle.LookupVar(s, "--u"));

        var o = KDom.ById("o");
        KDom.Var(o, "--c", "rgb(255, 0, 0)");
        KDom.Var(o, "--w", "40px");
        // Changing a variable on an ancestor needs a frame before the descendant re-resolves.
        EngineHost.Frame();
        Same(new Color(1, 0, 0), s.resolvedStyle.color);
        Assert.Equal(40f, s.style.width.value.value);

        // KDom.Css applies at once; a new style attribute replaces every inline declaration.
        KDom.Css(s, "background-color", "var(--c)");
        // Read without a frame, since Css applies at once.
        Same(new Color(1, 0, 0), s.resolvedStyle.backgroundColor);
        KDom.SetAttr(s, "style", "opacity: .5");
        EngineHost.Frame();
        Assert.Equal(new[] { "opacity" }, s.Style.own.Keys);
        // With the inline background gone, the resolved background returns to transparent black.
        Same(new Color(0, 0, 0, 0), s.resolvedStyle.backgroundColor);
    }

    [Fact]
    public void FormValuesAndSubmit()
    {
        Box("<form id='f'><select id='sel'><option value='a'>Alfa</option><option value='b' selected>Beta</option></select>"
            + "<input type='checkbox' id='cb'><input type='radio' name='r' value='1' id='r1' checked><input type='radio' name='r' value='2' id='r2'>"
            + "<input type='text' id='t' value='ilk'><button id='go'>Gönder</button></form>");
        int submits = 0;
        KDom.AddEventHandler(KDom.ById("f"), "submit", _ => submits++);
        DomElement E(string id) => KDom.ById(id);

        var sel = E("sel");
        Assert.Equal("b", KForm.GetValue(sel));
        // A select shows only its selected option's text, so Alfa is off screen until index 0 is
        // chosen.
        Assert.DoesNotContain("Alfa", Host.Screen());
        KForm.SetSelectedIndex(sel, 0);
        Assert.Equal("a", KForm.GetValue(sel));
        Assert.Contains("Alfa", Host.Screen());
        KForm.SetValue(sel, "b");
        // Setting the value b finds the option at index 1.
        Assert.Equal(1, KForm.SelectedIndex(sel));

        KDom.Click(E("cb"));
        Assert.True(KForm.Checked(E("cb")));
        KDom.Click(E("r2"));
        // Both radios share name r, so checking r2 unchecks r1.
        Assert.Equal((false, true), (KForm.Checked(E("r1")), KForm.Checked(E("r2"))));
        Assert.Equal("2", KForm.GetValue(E("r2")));

        var t = E("t");
        Assert.Equal("ilk", KForm.GetValue(t));
        KDom.Focus(t);
        // Typed text is queued for the next frame start and reaches the focused input through
        // onTextInput, appended after the existing value.
        Keyboard.current.Type("+son");
        EngineHost.Frame();
        Assert.Equal("ilk+son", KForm.GetValue(t));

        KDom.Click(E("go"));
        Assert.Equal(1, submits);
        // Enter in the focused text field submits the form a second time; Tap runs three frames so
        // press and release both apply.
        Tap(Key.Enter);
        Assert.Equal(2, submits);
    }

    [Fact]
    public void KeyframeAnimationRunsOverTime()
    {
        Box("<div id='d' style='animation: fade-in 1s linear'>x</div>");
        var d = KDom.ById("d");
        // Each sample waits until unscaled time reaches secs, so samples are taken in order; the
        // linear ramp expects about .25 and .75, given a .1 margin for frame steps.
        float At(float secs) { Until(() => Time.unscaledTime >= secs); return d.resolvedStyle.opacity; }
        float a = At(.25f), b = At(.5f), c = At(.75f);
        Assert.InRange(a, .15f, .35f);
        Assert.True(a < b && b < c);
        Assert.InRange(c, .65f, .85f);
        At(1.2f);
        // After the 1s animation ends the opacity settles at exactly 1.
        Assert.Equal(1f, d.resolvedStyle.opacity);
    }

    [Fact]
    public void SvgAndDataImagesBecomeSources()
    {
        // A 6 by 4 texture encoded as a PNG data url.
        var png = "data:image/png;base64," + Convert.ToBase64String(new Texture2D(6, 4).EncodeToPNG());
        var svgUrl = "data:image/svg+xml," + Uri.EscapeDataString("<svg xmlns='http://www.w3.org/2000/svg' width='10' height='8'/>");
        Box($"<svg id='s' width='20' height='16' viewBox='0 0 20 16'><rect width='10' height='10' fill='red'/></svg><img id='i' src='{png}'><img id='v' src=\"{svgUrl}\">");
        var s = KDom.ById("s");
        // An inline svg element becomes a vector background sized by its width attribute.
        Assert.Equal(20f, s.style.backgroundImage.value.vectorImage.width);
        var i = KDom.ById("i");
        Assert.Equal(png, KStyle.ImageSources[i]);
        Assert.Equal(6, i.style.backgroundImage.value.texture.width);
        // An img without a given size takes its image's natural size.
        Assert.Equal((6f, 4f), (i.style.width.value.value, i.style.height.value.value));
        var v = KDom.ById("v");
        Assert.NotNull(v.style.backgroundImage.value.vectorImage);
        Assert.Equal((10f, 8f), (v.style.width.value.value, v.style.height.value.value));

        // A style rule reaches an inner shape through a class of the svg's ancestor.
        KStyle.SvgRules = new JArray(new JObject { ["sel"] = ".on rect", ["decls"] = new JObject { ["fill"] = "blue" } });
        var plain = s.style.backgroundImage.value.vectorImage;
        KDom.AddClass(s.parent, "on");
        EngineHost.Frames(2);
        // Adding the class restyles the svg, which rebuilds its vector image as a new object.
        Assert.NotSame(plain, s.style.backgroundImage.value.vectorImage);

        // A removed svg is let go once nothing else holds it.
        WeakReference Removed() { var b = Box("<svg width='4' height='4'><rect width='2' height='2'/></svg>"); KDom.Remove(b); return new WeakReference(KDom.QuerySelector(b, "svg")); }
        var gone = Removed();
        EngineHost.Frames(2);
        GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();
        Assert.False(gone.IsAlive);
    }

    [Fact]
    public void TooltipShowsDataTt()
    {
        // Appended straight to Root rather than through Box, with the tooltip text in data-tt.
        KDom.AppendHtml(KDom.Root, "<span id='h' data-tt='Kılıç +3'>Silah</span>");
        EngineHost.Frame();
        MouseAt(KDom.ById("h"), -1);
        var tip = KDom.QuerySelector(KDom.Root, ".ttip");
        Assert.Equal("Kılıç +3", KDom.GetText(tip));
        Assert.Contains("Kılıç +3", Host.Screen());
        // The screen origin is bottom-left, away from the span, so hover ends and the tooltip
        // leaves the screen.
        Mouse.current.Move(Vector2.zero);
        EngineHost.Frames(2);
        Assert.DoesNotContain("Kılıç +3", Host.Screen());
    }

    [Fact]
    public void CssValueRules()
    {
        // Num reads a leading number and ignores the unit; a value with no number gives 0.
        Assert.Equal((12.5f, -3f, 0f), (KStyle.Num("12.5px"), KStyle.Num(" -3em"), KStyle.Num("auto")));
        Same(new Color(1, 0, 0, 1), KStyle.Col("#f00"));
        // The fourth hex pair is alpha: 0x80 is 128, so alpha is 128/255.
        Same(new Color(0, 0, 1, 128 / 255f), KStyle.Col("#0000FF80"));
        Same(new Color(1, 0, 0, .5f), KStyle.Col("rgba(255, 0, 0, .5)"));
        Same(new Color(0, 0, 1, .5f), KStyle.Col("rgb(0 0 255 / 50%)"));
        // Hue 120 at full saturation and half lightness is pure green.
        Same(new Color(0, 1, 0, 1), KStyle.Col("hsl(120, 100%, 50%)"));
        Same(new Color(1, 215 / 255f, 0, 1), KStyle.Col("Gold"));
        Same(new Color(0, 0, 0, 0), KStyle.Col("transparent"));
        // A turn is 360 degrees, so .5turn is 180; a bare number counts as degrees.
        Assert.Equal((180f, 90f, 45f), (KStyle.Angle(".5turn"), KStyle.Angle("90deg"), KStyle.Angle("45")));
        // Formatted with the invariant culture so the decimal point parses; compared to three
        // decimals because PI is rounded.
        Assert.Equal(180f, KStyle.Angle(Mathf.PI.ToString(System.Globalization.CultureInfo.InvariantCulture) + "rad"), 3);
        // Only top-level commas split; the leading space stays and a trailing comma gives an empty
        // last piece.
        Assert.Equal(new[] { "linear-gradient(red, rgb(0,0,0))", " url(a,b)", "" }, KStyle.SplitTopComma("linear-gradient(red, rgb(0,0,0)), url(a,b),"));

        Box("<div id='p' style='width: 200px; height: 100px; --g: 6px'><div id='c'>x</div></div>");
        var c = KDom.ById("c");
        // Percentages resolve against the parent's size on the given axis: 50% of 200 is 100,
        // minus 10 gives 90; 25% of height 100 gives 25.
        Assert.Equal(90f, KStyle.Eval(c, "calc(50% - 10px)", KStyle.Axis.X));
        Assert.Equal(25f, KStyle.Eval(c, "25%", KStyle.Axis.Y));
        // --g is inherited from the parent, so 10 plus 6 gives 16.
        Assert.Equal(16f, KStyle.Eval(c, "calc(10px + var(--g))", KStyle.Axis.X));
        Assert.Equal(7f, KStyle.Eval(c, "var(--none, 7px)", KStyle.Axis.X));
    }

    [Fact]
    public void ParserHandlesMalformedVoidNestedTagsAndEntities()
    {
        var top = HtmlParser.Parse("<DIV Class=a><p>x<b>y</div>z<ul><li>1<li>2</ul><br>t<img src='q'/><!-- c --><span/>w</b>");
        // Text nodes have a null tag; the </div> closes the open p and b with it.
        Assert.Equal(new[] { "div", null, "ul", "br", null, "img", "span", null }, top.Select(n => n.tag));
        var div = top[0];
        Assert.Equal("a", div.Attr("class"));
        Assert.Equal("p", div.kids.Single().tag);
        // An open li is closed by the next li.
        Assert.Equal(new[] { "li", "li" }, top[2].kids.Select(n => n.tag));
        // A void element like br has no kids list at all.
        Assert.Null(top[3].kids);
        Assert.Equal("q", top[5].Attr("src"));
        var open = HtmlParser.Parse("1 < 2<p title=\"x");
        // A < followed by a space stays text, and an unclosed attribute value runs to the end of
        // the input.
        Assert.Equal(("1 < 2", "x"), (open[0].text, open[1].Attr("title")));
        Assert.Equal("x", HtmlParser.Parse("<style title=\"x").Single().Attr("title"));   // cut off in a raw text tag's attribute

        var raw = HtmlParser.Parse("<textarea><b>&lt;i&gt;</b></textarea><svg viewBox='0 0 4 4'><svg></svg><g/></svg>");
        // Inside textarea, tags stay as text while entities still decode.
        Assert.Equal("<b><i></b>", raw[0].text);
        Assert.Equal("0 0 4 4", raw[1].Attr("viewBox"));
        // An svg keeps its inner markup as raw text, matching the nested svg so the text runs to
        // the outer close tag.
        Assert.EndsWith("<g/></svg>", raw[1].text);

        // Hex, decimal and named entities decode; unknown names, a bare ampersand and invalid hex
        // are left as written.
        Assert.Equal("A&B <> \"' é → &bogus; a & b; &#xZZ;", HtmlParser.Decode("&#x41;&amp;&#66; &lt;&gt; &quot;&#39; &#233; &rarr; &bogus; a & b; &#xZZ;"));
        Assert.Equal("&lt;a href=&quot;x&quot;&gt;&amp;&#39;", HtmlParser.Esc("<a href=\"x\">&'"));
    }
}
