/*
 * Builds a runtime UI Toolkit layer and a kit of static helpers for making, skinning and animating
 * its elements. Awake creates the panel settings, a separate UIDocument object and the absolute
 * "kroot" element held in Root, then loads the JSON skin table; the static factories (Div, Txt,
 * Btn, Panel, Field, Check, Opt, Bar, Slot) build elements and pass them to Skin, which puts a
 * nine-sliced "_sk" background child behind their content. Skin takes art from the WEB table with
 * baked paddings first and from the JSON table otherwise. Each frame Update picks the hovered
 * element, moves the tooltip, swaps the mouse cursor and raises Tick. Tween drives all animations
 * from the element's own scheduler.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.TextCore.Text;
using UnityEngine.UIElements;

public class UiKit : MonoBehaviour
{
    /// <summary>
    /// Static handles are overwritten by every Awake, so the most recent instance wins.
    /// </summary>
    public static UiKit Instance;
    public static VisualElement Root;
    public UIDocument doc;
    private PanelSettings panel;
    private static JObject skin;
    private GameObject docGo;
    /// <summary>
    /// Element under the mouse, refreshed each frame by Update; null when the pointer is over
    /// nothing pickable.
    /// </summary>
    public static VisualElement Hover;
    private VisualElement tipEl;
    private Label tipTxt;
    private VisualElement tipOwner;
    /// <summary>
    /// Cursor texture name other code sets for use outside the UI; null means the default cursor is
    /// shown everywhere.
    /// </summary>
    public static string worldCursor;
    /// <summary>
    /// Name of the cursor last applied, so SetCursor runs only when the choice changes.
    /// </summary>
    private string curCursor;
    /// <summary>
    /// Shared horizontal gradient for Glint, built on first use and kept for all later glints.
    /// </summary>
    private static Texture2D glintTex;
    /// <summary>
    /// Bake data loaded once by WebPad; an empty object stands in when the asset is absent, so a
    /// missing file is not looked up again.
    /// </summary>
    private static JObject webBake;

    private static readonly Dictionary<string, Texture2D> tex = new Dictionary<string, Texture2D>();
    private static readonly Dictionary<string, Texture2D> icons = new Dictionary<string, Texture2D>();
    /// <summary>
    /// tr-TR casing maps "i" to "İ", and the culture also supplies the group separator used by
    /// FormatNumber.
    /// </summary>
    private static readonly CultureInfo TR = new CultureInfo("tr-TR");
    /// <summary>
    /// Cursor textures cached by name, null results included, so a missing texture is not reloaded
    /// every change.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> curTex = new Dictionary<string, Texture2D>();

    /// <summary>
    /// Maps a skin piece, optionally with ":h" (hover) or ":dis" (disabled) state suffix, to a
    /// texture under "kweb/" and the border width added to the baked padding when Skin computes
    /// slices.
    /// </summary>
    private static readonly Dictionary<string, (string, float)> WEB = new Dictionary<string, (string, float)>
    {
        ["panel"] = ("win", 16f),
        ["panel_gold"] = ("win", 16f),
        ["panel_plain"] = ("win", 16f),
        ["btn"] = ("btn2", 4f),
        ["btn_gh"] = ("gh2", 4f),
        ["btn_red"] = ("btn2", 4f),
        ["btn:h"] = ("btn2_h", 4f),
        ["btn_gh:h"] = ("gh2_h", 4f),
        ["btn_red:h"] = ("btn2_h", 4f),
        ["btn:dis"] = ("btn2_dis", 4f),
        ["btn_red:dis"] = ("btn2_dis", 4f),
        ["btn_gh:dis"] = ("btn2_dis", 4f),
        ["op"] = ("opt", 4f),
        ["op:h"] = ("opt_h", 4f),
        ["op_sel"] = ("opt_sel", 4f),
        ["op_sel:h"] = ("opt_sel", 4f),
        ["fld"] = ("fld2", 4f),
        ["fld_focus"] = ("fld2_f", 4f),
        ["slot"] = ("islot", 4f),
    };

    /// <summary>
    /// Raised at the end of each Update, after hover, tooltip and cursor are current; not raised in
    /// frames where the panel or mouse is missing.
    /// </summary>
    public static event Action Tick;

    /// <summary>
    /// Clamps to 0.7–1.4, so a request of 2 becomes 1.4; the panel is only touched when the value
    /// actually changes.
    /// </summary>
    public static void SetUiScale(float k)
    {
        k = Mathf.Clamp(k, 0.7f, 1.4f);
        if (Instance != null && Instance.panel && !Mathf.Approximately(Instance.panel.scale, k))
        {
            Instance.panel.scale = k;
        }
    }

    private void OnDestroy()
    {
        // The UIDocument lives on its own GameObject created in Awake, so it must be destroyed
        // explicitly with this component.
        if (docGo)
        {
            Destroy(docGo);
        }
    }

    private void Awake()
    {
        Instance = this;
        // Panel settings are created in code: scaling follows a 1600×900 reference with width and
        // height weighted equally (match 0.5), the panel sorts at 20 and does not clear the
        // screen.
        panel = ScriptableObject.CreateInstance<PanelSettings>();
        panel.scaleMode = PanelScaleMode.ScaleWithScreenSize;
        panel.referenceResolution = new Vector2Int(1600, 900);
        panel.screenMatchMode = PanelScreenMatchMode.MatchWidthOrHeight;
        panel.match = 0.5f;
        panel.sortingOrder = 20f;
        panel.clearColor = false;
        panel.themeStyleSheet = Resources.Load<ThemeStyleSheet>("kui2/theme");
        if (!panel.themeStyleSheet)
        {
            Debug.LogError("[KU] kui2/theme.tss yok");
        }

        docGo = new GameObject("YeniArayuz");
        doc = docGo.AddComponent<UIDocument>();
        doc.panelSettings = panel;
        VisualElement docRoot = doc.rootVisualElement;
        // The document root ignores picking, so empty screen space never counts as UI in Hover.
        docRoot.pickingMode = PickingMode.Ignore;
        StyleSheet sheet = Resources.Load<StyleSheet>("kui2/sytato");
        if (sheet)
        {
            docRoot.styleSheets.Add(sheet);
        }
        else
        {
            Debug.LogError("[KU] kui2/sytato.uss yok");
        }

        // Root fills the whole panel and ignores picking itself; all kit elements and the tooltip
        // are placed under it.
        Root = new VisualElement { name = "kroot", pickingMode = PickingMode.Ignore };
        Root.AddToClassList("kroot");
        Root.style.position = Position.Absolute;
        Root.style.left = 0f;
        Root.style.top = 0f;
        Root.style.right = 0f;
        Root.style.bottom = 0f;
        docRoot.Add(Root);

        // Navigation handlers need the panel; if the root is not attached yet, registration waits
        // for AttachToPanelEvent.
        if (docRoot.panel != null)
        {
            RegisterNavigationHandlers(docRoot.panel);
        }
        else
        {
            docRoot.RegisterCallback<AttachToPanelEvent>(e => RegisterNavigationHandlers(e.destinationPanel));
        }

        // Sets the inherited font on Root, so labels created without a font argument use it.
        Fonts(Root, "nunito", 700);
        TextAsset skinAsset = Resources.Load<TextAsset>("kui2/skin");
        // With no skin asset an empty table is used, and Skin then warns for every non-web piece.
        skin = skinAsset ? JObject.Parse(skinAsset.text) : new JObject();

        // The tooltip is built last and ignores picking, so it never becomes the hovered element
        // or blocks the tooltip owner.
        tipEl = Div("ktip", Root);
        tipEl.pickingMode = PickingMode.Ignore;
        tipEl.style.display = DisplayStyle.None;
        tipTxt = Txt("", "ktip-t", tipEl);
    }

    public static bool OverUI()
    {
        // Hover equal to Root still counts as not over UI.
        return Hover != null && Hover != Root;
    }

    private void Update()
    {
        IPanel docPanel = doc ? doc.rootVisualElement.panel : null;
        if (docPanel == null)
        {
            return;
        }
        Mouse mouse = Mouse.current;
        if (mouse == null)
        {
            return;
        }

        Vector2 screenPos = mouse.position.ReadValue();
        // Input System screen coordinates start at the bottom-left while panels start at the
        // top-left, so y is flipped before converting to panel space.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(docPanel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        Hover = docPanel.Pick(panelPos);

        VisualElement owner = null;
        // Walks up from the hovered element to the nearest ancestor with a tooltip, stopping at
        // Root.
        for (VisualElement el = Hover; el != null && el != Root; el = el.parent)
        {
            if (!string.IsNullOrEmpty(el.tooltip))
            {
                owner = el;
                break;
            }
        }

        if (owner == null)
        {
            tipEl.style.display = DisplayStyle.None;
            tipOwner = null;
        }
        else
        {
            // Text and visibility are set only when the owner changes; the position below is
            // updated every frame.
            if (owner != tipOwner)
            {
                tipOwner = owner;
                tipTxt.text = owner.tooltip;
                tipEl.style.display = DisplayStyle.Flex;
                tipEl.BringToFront();
            }
            float tipW = tipEl.layout.width;
            float tipH = tipEl.layout.height;
            // Layout is NaN before the tooltip's first layout pass, so size counts as zero for
            // that frame.
            if (float.IsNaN(tipW))
            {
                tipW = 0f;
            }
            if (float.IsNaN(tipH))
            {
                tipH = 0f;
            }
            float rootW = Root.layout.width;
            float rootH = Root.layout.height;
            // Keeps the right edge 6 units inside Root, otherwise 14 units right of the pointer.
            tipEl.style.left = Mathf.Min(rootW - tipW - 6f, panelPos.x + 14f);
            // Flips above the pointer when it would overflow the bottom: with Root height 900,
            // pointer y 880 and tip height 40, 880+18+40 = 938 > 900, so top becomes 880−40−10 =
            // 830.
            tipEl.style.top = panelPos.y + 18f + tipH > rootH ? panelPos.y - tipH - 10f : panelPos.y + 18f;
        }

        UpdateCursor(mouse);
        Tick?.Invoke();
    }

    private void UpdateCursor(Mouse ms)
    {
        // Over UI, or with no world cursor, the UI cursors apply, and the press cursor only while
        // the left button is held over UI; otherwise worldCursor is used.
        string name = OverUI() || worldCursor == null
            ? (ms.leftButton.isPressed && OverUI() ? "cursor_press" : "cursor_default")
            : worldCursor;
        if (name == curCursor)
        {
            return;
        }
        curCursor = name;
        if (!curTex.TryGetValue(name, out Texture2D cursorTex))
        {
            curTex[name] = cursorTex = Resources.Load<Texture2D>("kimg/assets/icons/" + name);
        }
        if (cursorTex)
        {
            // The hotspot (3,2) is defined for a 32-pixel image and scales with width, so a
            // 64-pixel texture gets (6,4).
            UnityEngine.Cursor.SetCursor(cursorTex, new Vector2(3f, 2f) * (cursorTex.width / 32f), CursorMode.Auto);
            return;
        }
        // A missing texture falls back to the system cursor.
        UnityEngine.Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
    }

    /// <summary>
    /// Cubic ease-out: k = 0.5 gives 1 − 0.125 = 0.875.
    /// </summary>
    public static float EaseOut(float k)
    {
        return 1f - (1f - k) * (1f - k) * (1f - k);
    }

    /// <summary>
    /// Cubic ease-in-out: k = 0.25 gives 4·0.015625 = 0.0625 and k = 0.75 gives 1 − 0.5³/2 =
    /// 0.9375.
    /// </summary>
    public static float EaseInOut(float k)
    {
        if (!(k < 0.5f))
        {
            return 1f - Mathf.Pow(-2f * k + 2f, 3f) / 2f;
        }
        return 4f * k * k * k;
    }

    /// <summary>
    /// Back ease-out running from 0 at k = 0 to 1 at k = 1 with overshoot in between: k = 0.8 gives
    /// 1 − 0.0216 + 0.0681 ≈ 1.0465.
    /// </summary>
    public static float Back(float k)
    {
        return 1f + 2.70158f * Mathf.Pow(k - 1f, 3f) + 1.70158f * Mathf.Pow(k - 1f, 2f);
    }

    /// <summary>
    /// Runs step(k) with k from 0 to 1 over dur seconds of unscaled time, so it ignores
    /// Time.timeScale, polling every 16 ms on the element's scheduler; done runs once after
    /// step(1). The returned item can be paused to cancel.
    /// </summary>
    public static IVisualElementScheduledItem Tween(VisualElement e, float dur, Action<float> step, Action done = null, float delay = 0f)
    {
        float t0 = Time.unscaledTime + delay;
        if (delay <= 0f)
        {
            // Without a delay the first frame is applied right away, so the element never shows
            // its pre-animation state; with a delay nothing changes until t0.
            step(0f);
        }
        IVisualElementScheduledItem it = null;
        it = e.schedule.Execute(() =>
        {
            // A detached element has no scheduler ticks worth keeping, so the animation stops and
            // done is not called.
            if (e.panel == null)
            {
                it.Pause();
                return;
            }
            float now = Time.unscaledTime;
            if (now < t0)
            {
                return;
            }
            float k = Mathf.Clamp01((now - t0) / dur);
            step(k);
            if (k >= 1f)
            {
                it.Pause();
                done?.Invoke();
            }
        }).Every(16L);
        return it;
    }

    private static void Scl(VisualElement e, float s)
    {
        e.style.scale = new Scale(new Vector3(s, s, 1f));
    }

    /// <summary>
    /// Fades in while scaling from `from` to 1 and sliding up by dy, all on the same ease-out
    /// curve.
    /// </summary>
    public static void Appear(VisualElement e, float dur = 0.18f, float from = 0.97f, float dy = 0f)
    {
        if (e == null)
        {
            return;
        }
        Tween(e, dur, k =>
        {
            float eased = EaseOut(k);
            e.style.opacity = eased;
            Scl(e, Mathf.LerpUnclamped(from, 1f, eased));
            e.style.translate = new Translate(0f, dy * (1f - eased));
        });
    }

    public static void Pop(VisualElement e, float dur = 0.45f)
    {
        if (e == null)
        {
            return;
        }
        // Opacity reaches 1 halfway through; the scale follows Back, so it overshoots past 1
        // (Back(0.8) ≈ 1.0465 gives 0.3 + 0.7·1.0465 ≈ 1.033) before settling.
        Tween(e, dur, k =>
        {
            e.style.opacity = Mathf.Clamp01(k * 2f);
            Scl(e, Mathf.LerpUnclamped(0.3f, 1f, Back(k)));
        });
    }

    public static void PopOut(VisualElement e, float dur = 0.4f)
    {
        if (e == null)
        {
            return;
        }
        // Stops picking at once so the fading element cannot be clicked, then removes it from the
        // hierarchy when the tween ends.
        e.pickingMode = PickingMode.Ignore;
        Tween(e, dur, k =>
        {
            e.style.opacity = 1f - k;
            // Grows from 1 to 1.35 during the first 35%, then shrinks to 0.2: at k = 0.675 the
            // fraction is 0.5 and the scale 0.775.
            Scl(e, k < 0.35f ? 1f + k : Mathf.Lerp(1.35f, 0.2f, (k - 0.35f) / 0.65f));
        }, e.RemoveFromHierarchy);
    }

    public static void Press(VisualElement e, float dur = 0.28f)
    {
        if (e == null)
        {
            return;
        }
        Tween(e, dur, k => Scl(e, Mathf.Lerp(0.88f, 1f, EaseOut(k))));
    }

    public static void Glint(VisualElement host, float dur = 0.6f, float width = 0.45f, float alpha = 0.75f, float delay = 0f)
    {
        if (host == null)
        {
            return;
        }
        if (!glintTex)
        {
            // A 64×1 strip whose alpha is smoothstepped from 0 at both ends to 1 at the centre;
            // clamp wrapping stops the edges from bleeding.
            Texture2D texture = new Texture2D(64, 1, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            glintTex = texture;
            for (int x = 0; x < 64; x++)
            {
                float dist = Mathf.Abs(x / 63f * 2f - 1f);
                glintTex.SetPixel(x, 0, new Color(1f, 1f, 1f, Mathf.SmoothStep(0f, 1f, 1f - dist)));
            }
            glintTex.Apply();
        }

        VisualElement g = new VisualElement { name = "_glint", pickingMode = PickingMode.Ignore };
        g.style.position = Position.Absolute;
        // The band overshoots the host by 20% top and bottom so its 18° rotation still covers the
        // full height.
        g.style.top = Length.Percent(-20f);
        g.style.bottom = Length.Percent(-20f);
        g.style.width = Length.Percent(width * 100f);
        g.style.backgroundImage = new StyleBackground(glintTex);
        g.style.unityBackgroundImageTintColor = new Color(1f, 1f, 1f, alpha);
        g.style.rotate = new Rotate(18f);
        // Starts invisible and turns visible on the first step, so it stays hidden through any
        // delay.
        g.style.opacity = 0f;
        host.Add(g);
        Tween(g, dur, k =>
        {
            g.style.opacity = 1f;
            // Sweeps left from −(width·100+20)% to 120%: with width 0.45 it runs from −65% to
            // 120%, leaving the host on both sides.
            g.style.left = Length.Percent(Mathf.Lerp(-width * 100f - 20f, 120f, EaseInOut(k)));
        }, g.RemoveFromHierarchy, delay);
    }

    public static void Flash(VisualElement host, Color c, float dur = 0.6f, float grow = 1.6f)
    {
        if (host == null)
        {
            return;
        }
        // The glow is created without a parent and inserted at hierarchy index 0 so it renders
        // behind the host's children.
        VisualElement g = Glow(null, c);
        g.style.position = Position.Absolute;
        // 160% size offset by −30% on each side keeps the glow centred on the host.
        g.style.left = Length.Percent(-30f);
        g.style.top = Length.Percent(-30f);
        g.style.width = Length.Percent(160f);
        g.style.height = Length.Percent(160f);
        host.hierarchy.Insert(0, g);
        Tween(g, dur, k =>
        {
            g.style.opacity = 1f - k;
            Scl(g, Mathf.Lerp(0.7f, grow, EaseOut(k)));
        }, g.RemoveFromHierarchy);
    }

    /// <summary>
    /// Creates an element with a clear background whose content is drawn by GlowPainter in the
    /// given colour; parent may be null.
    /// </summary>
    public static VisualElement Glow(VisualElement parent, Color c, string cls = null)
    {
        GlowPainter painter = new GlowPainter();
        painter.Color = c;
        painter.Target = Div(cls, parent);
        painter.Target.pickingMode = PickingMode.Ignore;
        painter.Target.style.backgroundColor = Color.clear;
        painter.Target.generateVisualContent += painter.PaintGlow;
        return painter.Target;
    }

    /// <summary>
    /// Finds a visible label by text and sends it a click; a trailing "*" makes the rest a
    /// case-insensitive prefix. Returns false before Awake or when nothing matches.
    /// </summary>
    public static bool ClickText(string text)
    {
        if (Root == null)
        {
            return false;
        }
        bool pre = text.EndsWith("*");
        string tx = pre ? text.TrimEnd('*') : text;
        // Besides case-insensitive equality, the tr-TR uppercase form is accepted because titles
        // are stored uppercased that way, which ordinal case folding does not match for "i".
        // Hidden and zero-width labels are skipped, and the last match in query order wins.
        Label label = Root.Query<Label>().Where(x =>
            (pre
                ? (x.text ?? "").StartsWith(tx, StringComparison.OrdinalIgnoreCase)
                : string.Equals(x.text, text, StringComparison.OrdinalIgnoreCase) || x.text == ToUpperTurkish(text))
            && x.resolvedStyle.display != DisplayStyle.None
            && x.worldBound.width > 0f).Last();
        if (label == null)
        {
            return false;
        }
        using (ClickEvent click = ClickEvent.GetPooled())
        {
            // The button property has no public setter, so it is set through reflection to 0,
            // which Click and ButtonState require before reacting.
            typeof(ClickEvent).GetProperty("button")?.GetSetMethod(true)?.Invoke(click, new object[] { 0 });
            click.target = label;
            // The event bubbles from the label to the ancestor that registered the click handler.
            label.SendEvent(click);
        }
        return true;
    }

    public static void SetRef(int w, int h)
    {
        if (Instance && Instance.panel)
        {
            Instance.panel.referenceResolution = new Vector2Int(w, h);
        }
    }

    public static float ScreenWidth
    {
        get
        {
            VisualElement root = Root;
            if (root == null)
            {
                // Before Awake the reference resolution is returned; afterwards the size is Root's
                // layout in panel units, not screen pixels.
                return 1600f;
            }
            return root.layout.width;
        }
    }

    public static float ScreenHeight
    {
        get
        {
            VisualElement root = Root;
            if (root == null)
            {
                return 900f;
            }
            return root.layout.height;
        }
    }

    public static void Fonts(VisualElement e, string fam, int weight)
    {
        // Leaves the element's font unchanged when no asset is returned.
        FontAsset font = KFont.Get(fam, weight);
        if (font != null)
        {
            e.style.unityFontDefinition = FontDefinition.FromSDFFont(font);
        }
    }

    public static string ToUpperTurkish(string s)
    {
        return (s ?? "").ToUpper(TR);
    }

    public static string FormatNumber(double n)
    {
        // Floors first, so −1.5 becomes −2, then groups digits with tr-TR separators: 1234567.9
        // gives "1.234.567".
        return Math.Floor(n).ToString("#,0", TR);
    }

    /// <summary>
    /// Caches JSON skin textures from "kui2/skin/" by piece name, null results included.
    /// </summary>
    private static Texture2D Tex(string n)
    {
        if (!tex.TryGetValue(n, out Texture2D texture))
        {
            tex[n] = texture = Resources.Load<Texture2D>("kui2/skin/" + n);
        }
        return texture;
    }

    /// <summary>
    /// Returns how far the element rectangle "el" lies inside the capture rectangle "cap" on each
    /// side (left, top, right, bottom); both are [x, y, w, h]. With cap (0,0,100,50) and el
    /// (8,6,84,38) the result is (8, 6, 8, 6). Unknown images give zero.
    /// </summary>
    public static Vector4 WebPad(string img)
    {
        if (webBake == null)
        {
            TextAsset bake = Resources.Load<TextAsset>("kweb/bake");
            webBake = bake ? JObject.Parse(bake.text) : new JObject();
        }
        JObject entry = webBake[img] as JObject;
        if (entry == null)
        {
            return Vector4.zero;
        }
        JArray cap = (JArray)entry["cap"];
        JArray el = (JArray)entry["el"];
        float capX = (float)cap[0];
        float capY = (float)cap[1];
        float capW = (float)cap[2];
        float capH = (float)cap[3];
        float elX = (float)el[0];
        float elY = (float)el[1];
        float elW = (float)el[2];
        float elH = (float)el[3];
        return new Vector4(elX - capX, elY - capY, capX + capW - elX - elW, capY + capH - elY - elH);
    }

    public static Texture2D WebTex(string img)
    {
        // Keys carry the "kweb/" prefix so they share the cache with Tex.
        if (!tex.TryGetValue("kweb/" + img, out Texture2D texture))
        {
            tex["kweb/" + img] = texture = Resources.Load<Texture2D>("kweb/" + img);
        }
        return texture;
    }

    public static bool IsWeb(string piece)
    {
        return piece != null && WEB.ContainsKey(piece);
    }

    /// <summary>
    /// Installs or updates the "_sk" background child for a piece, or removes it for a null or
    /// empty piece. WEB pieces are tried first and fall through to the JSON table if their texture
    /// is missing; a piece found in neither logs a warning and leaves any existing background as it
    /// was.
    /// </summary>
    public static void Skin(VisualElement e, string piece)
    {
        VisualElement sk = null;
        foreach (VisualElement child in e.hierarchy.Children())
        {
            if (child.name == "_sk")
            {
                sk = child;
                break;
            }
        }
        if (string.IsNullOrEmpty(piece))
        {
            sk?.RemoveFromHierarchy();
            return;
        }

        if (WEB.TryGetValue(piece, out (string, float) web))
        {
            Texture2D webTex = WebTex(web.Item1);
            if (webTex != null)
            {
                if (sk == null)
                {
                    sk = new VisualElement { name = "_sk", pickingMode = PickingMode.Ignore };
                    sk.style.position = Position.Absolute;
                    // Index 0 in the hierarchy places the background behind all content; it is
                    // absolutely positioned and ignores picking.
                    e.hierarchy.Insert(0, sk);
                }
                Vector4 pad = WebPad(web.Item1);
                // Negative offsets extend the background past the element by the baked padding, so
                // the art outside the element's box stays outside it.
                sk.style.left = -pad.x;
                sk.style.top = -pad.y;
                sk.style.right = -pad.z;
                sk.style.bottom = -pad.w;
                sk.style.backgroundImage = new StyleBackground(webTex);
                // Slices are padding plus border, doubled because the art is drawn at slice scale
                // 0.5: padding (8,6,8,6) with border 4 gives slices 24, 20, 24, 20.
                sk.style.unitySliceLeft = Mathf.RoundToInt((pad.x + web.Item2) * 2f);
                sk.style.unitySliceTop = Mathf.RoundToInt((pad.y + web.Item2) * 2f);
                sk.style.unitySliceRight = Mathf.RoundToInt((pad.z + web.Item2) * 2f);
                sk.style.unitySliceBottom = Mathf.RoundToInt((pad.w + web.Item2) * 2f);
                sk.style.unitySliceScale = 0.5f;
                // The piece name is stored on the background so SkinOf can tell which skin is
                // shown.
                sk.userData = piece;
                return;
            }
        }

        JObject def = skin[piece] as JObject;
        Texture2D texture = Tex(piece);
        if (def == null || texture == null)
        {
            Debug.LogWarning("[KU] kaplama yok: " + piece);
            return;
        }
        if (sk == null)
        {
            sk = new VisualElement { name = "_sk", pickingMode = PickingMode.Ignore };
            sk.style.position = Position.Absolute;
            e.hierarchy.Insert(0, sk);
        }
        // JSON entries give a uniform "pad" and "slice"; a slice of 0 stretches the whole image
        // without nine-slicing.
        float padding = (float)def["pad"];
        int slice = (int)def["slice"];
        sk.style.left = -padding;
        sk.style.top = -padding;
        sk.style.right = -padding;
        sk.style.bottom = -padding;
        sk.style.backgroundImage = new StyleBackground(texture);
        sk.userData = piece;
        if (slice > 0)
        {
            // Same doubling as the web branch: slice 10 with pad 2 gives 24.
            int px = Mathf.RoundToInt((slice + padding) * 2f);
            sk.style.unitySliceLeft = px;
            sk.style.unitySliceRight = px;
            sk.style.unitySliceTop = px;
            sk.style.unitySliceBottom = px;
            sk.style.unitySliceScale = 0.5f;
            return;
        }
        sk.style.unitySliceLeft = 0;
        sk.style.unitySliceRight = 0;
        sk.style.unitySliceTop = 0;
        sk.style.unitySliceBottom = 0;
    }

    /// <summary>
    /// Swaps a skin with a crossfade: a copy of the current background stays on top fading out
    /// while the updated "_sk" fades in. Without an existing background or panel, it simply calls
    /// Skin.
    /// </summary>
    public static void SkinFade(VisualElement e, string piece, float dur = 0.18f)
    {
        VisualElement old = null;
        foreach (VisualElement child in e.hierarchy.Children())
        {
            if (child.name == "_sk")
            {
                old = child;
                break;
            }
        }
        if (old == null || e.panel == null)
        {
            Skin(e, piece);
            return;
        }

        // Leftover copies from an unfinished earlier fade are removed first, so fades never stack;
        // the list copy allows removal while iterating.
        foreach (VisualElement child in new List<VisualElement>(e.hierarchy.Children()))
        {
            if (child.name == "_sk_old")
            {
                child.RemoveFromHierarchy();
            }
        }

        VisualElement cp = new VisualElement { name = "_sk_old", pickingMode = PickingMode.Ignore };
        IStyle src = old.style;
        cp.style.position = Position.Absolute;
        cp.style.left = src.left;
        cp.style.top = src.top;
        cp.style.right = src.right;
        cp.style.bottom = src.bottom;
        cp.style.backgroundImage = src.backgroundImage;
        cp.style.unitySliceLeft = src.unitySliceLeft;
        cp.style.unitySliceTop = src.unitySliceTop;
        cp.style.unitySliceRight = src.unitySliceRight;
        cp.style.unitySliceBottom = src.unitySliceBottom;
        cp.style.unitySliceScale = src.unitySliceScale;
        // The copy is inserted just before the live background, keeping both behind content.
        e.hierarchy.Insert(e.hierarchy.IndexOf(old), cp);

        Skin(e, piece);
        // Skin reuses the same "_sk" element, so it is hidden here and faded back in; the tween's
        // first step runs at once with k = 0.
        old.style.opacity = 0f;
        // The tween is scheduled on the host, not on the copy.
        Tween(e, dur, k =>
        {
            old.style.opacity = k;
            cp.style.opacity = 1f - k;
        }, cp.RemoveFromHierarchy);
    }

    /// <summary>
    /// Returns the piece name Skin stored, or null when the element has no background.
    /// </summary>
    public static string SkinOf(VisualElement e)
    {
        foreach (VisualElement child in e.hierarchy.Children())
        {
            if (child.name == "_sk")
            {
                return child.userData as string;
            }
        }
        return null;
    }

    /// <summary>
    /// Empty class tokens are skipped, so calls like "kbtn " + cls with a null cls add only "kbtn".
    /// </summary>
    public static VisualElement Div(string cls, VisualElement parent = null)
    {
        VisualElement el = new VisualElement();
        if (!string.IsNullOrEmpty(cls))
        {
            foreach (string c in cls.Split(' '))
            {
                if (c.Length > 0)
                {
                    el.AddToClassList(c);
                }
            }
        }
        parent?.Add(el);
        return el;
    }

    public static Label Txt(string text, string cls = null, VisualElement parent = null, string font = null, int weight = 0)
    {
        // Rich text is on, so text from outside should go through EscapeAngleBrackets first. Every
        // label gets the "kt" class.
        Label label = new Label(text ?? "") { enableRichText = true };
        label.AddToClassList("kt");
        if (!string.IsNullOrEmpty(cls))
        {
            foreach (string c in cls.Split(' '))
            {
                if (c.Length > 0)
                {
                    label.AddToClassList(c);
                }
            }
        }
        if (font == "nunito")
        {
            // For "nunito" each weight from 700 up drops one step (900→800, 800→700, 700→600);
            // lower weights pass unchanged.
            weight = weight >= 900 ? 800 : weight >= 800 ? 700 : weight >= 700 ? 600 : weight;
        }
        if (font != null)
        {
            // Weight 0 means 700; with no font, the label keeps the inherited font.
            Fonts(label, font, weight > 0 ? weight : 700);
        }
        parent?.Add(label);
        return label;
    }

    public static Label Title(string text, string cls, VisualElement parent)
    {
        return Txt(ToUpperTurkish(text), "ttl " + cls, parent, "cinzel", 700);
    }

    public static Image Img(string iconPath, string cls = null, VisualElement parent = null)
    {
        Image img = new Image { scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore };
        if (!string.IsNullOrEmpty(cls))
        {
            foreach (string c in cls.Split(' '))
            {
                if (c.Length > 0)
                {
                    img.AddToClassList(c);
                }
            }
        }
        // A null or empty path leaves the image empty.
        img.image = Icon(iconPath);
        parent?.Add(img);
        return img;
    }

    /// <summary>
    /// Loads from Resources by path and caches the result, null included; empty paths return null
    /// without caching.
    /// </summary>
    public static Texture2D Icon(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }
        if (!icons.TryGetValue(path, out Texture2D icon))
        {
            icons[path] = icon = Resources.Load<Texture2D>(path);
        }
        return icon;
    }

    /// <summary>
    /// Creates a clickable "kbtn" element whose handlers live on a ButtonState; a WEB piece also
    /// gets hover and disabled skins through WebButtonState. Other pieces keep one static skin.
    /// </summary>
    public static VisualElement Btn(string text, string piece, Action onClick, VisualElement parent = null, string cls = null)
    {
        ButtonState state = new ButtonState();
        state.piece = piece;
        state.onClick = onClick;
        // Concatenation with a null cls still yields "kbtn " and only that class.
        state.Element = Div("kbtn " + cls, parent);
        state.Element.pickingMode = PickingMode.Position;
        if (state.piece != null)
        {
            Skin(state.Element, state.piece);
        }
        if (IsWeb(state.piece))
        {
            WebButtonState web = new WebButtonState();
            web.Button = state;
            web.Button.Element.AddToClassList("wbtn");
            if (web.Button.piece == "btn_gh")
            {
                web.Button.Element.AddToClassList("wgh");
            }
            if (text != null)
            {
                Txt(text, "kbtn-t wbtn-t", web.Button.Element, "baloo", 500);
            }
            web.over = false;
            web.Button.Element.RegisterCallback<PointerEnterEvent>(web.OnPointerEnter);
            web.Button.Element.RegisterCallback<PointerLeaveEvent>(web.OnPointerLeave);
            // Geometry changes are the hook that notices a button was enabled or disabled,
            // including the first layout.
            web.Button.Element.RegisterCallback<GeometryChangedEvent>(web.OnGeometryChanged);
        }
        else if (text != null)
        {
            Txt(text, "kbtn-t", state.Element, "nunito", 800);
        }
        state.Element.RegisterCallback<ClickEvent>(state.OnClicked);
        return state.Element;
    }

    /// <summary>
    /// Makes the element pickable and reacts only to the left button while it is enabled in the
    /// hierarchy; stopping propagation keeps ancestor click handlers from also firing.
    /// </summary>
    public static void Click(VisualElement e, Action fn)
    {
        e.pickingMode = PickingMode.Position;
        e.RegisterCallback<ClickEvent>(ev =>
        {
            if (ev.button != 0 || !e.enabledInHierarchy)
            {
                return;
            }
            fn?.Invoke();
            ev.StopPropagation();
        });
    }

    public static void RightClick(VisualElement e, Action fn)
    {
        // Reacts on pointer down with the right button, regardless of the enabled state.
        e.RegisterCallback<PointerDownEvent>(ev =>
        {
            if (ev.button == 1)
            {
                fn?.Invoke();
                ev.StopPropagation();
            }
        });
    }

    /// <summary>
    /// Returns the inner "kbd" body, not the outer box; callers add content there. With a title,
    /// the box keeps the title label in userData for SetTitle.
    /// </summary>
    public static VisualElement Panel(VisualElement parent, string cls, string title = null, Action onClose = null, string piece = "panel")
    {
        VisualElement box = Div("kpnl " + cls, parent);
        box.pickingMode = PickingMode.Position;
        Skin(box, piece);
        if (title != null)
        {
            VisualElement header = Div("khd", box);
            Skin(header, "header");
            Label titleLabel = Title(title, "khd-t", header);
            box.userData = titleLabel;
            if (onClose != null)
            {
                VisualElement close = Div("kx", header);
                Txt("×", "kx-t", close, "nunito", 900);
                Click(close, () =>
                {
                    KAudio.Instance?.Play("click", 0.5f, 1f, 40f);
                    onClose();
                });
            }
        }
        return Div("kbd", box);
    }

    public static void SetTitle(VisualElement body, string title)
    {
        // Expects the body returned by Panel; a panel made without a title has no label, and this
        // does nothing.
        if (body?.parent?.userData is Label label)
        {
            label.text = ToUpperTurkish(title);
        }
    }

    public static TextField Field(VisualElement parent, string placeholder = null, bool password = false, int max = 0, string cls = null)
    {
        TextField f = new TextField
        {
            isPasswordField = password,
            maskChar = '•'
        };
        // A max of 0 or less leaves the length unlimited.
        if (max > 0)
        {
            f.maxLength = max;
        }
        f.AddToClassList("kfld");
        if (!string.IsNullOrEmpty(cls))
        {
            foreach (string c in cls.Split(' '))
            {
                if (c.Length > 0)
                {
                    f.AddToClassList(c);
                }
            }
        }
        // The placeholder stays visible while focused, and the skin switches between "fld" and
        // "fld_focus" on focus changes.
        f.textEdition.placeholder = placeholder ?? "";
        f.textEdition.hidePlaceholderOnFocus = false;
        Fonts(f, "nunito", 700);
        Skin(f, "fld");
        f.RegisterCallback<FocusInEvent>(_ => Skin(f, "fld_focus"));
        f.RegisterCallback<FocusOutEvent>(_ => Skin(f, "fld"));
        parent?.Add(f);
        return f;
    }

    /// <summary>
    /// Keeps the checked state as a bool in the row's userData; clicking the row toggles it,
    /// updates the box skin and tick, then reports the new state.
    /// </summary>
    public static VisualElement Check(VisualElement parent, string text, bool on, Action<bool> changed)
    {
        VisualElement r = Div("kchk", parent);
        VisualElement box = Div("kchk-b", r);
        Skin(box, on ? "chk_on" : "chk");
        VisualElement tick = Div("kchk-v", box);
        tick.pickingMode = PickingMode.Ignore;
        tick.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        Txt(text, "kchk-t", r);
        r.userData = on;
        Click(r, () =>
        {
            bool now = !(bool)r.userData;
            r.userData = now;
            Skin(box, now ? "chk_on" : "chk");
            tick.style.display = now ? DisplayStyle.Flex : DisplayStyle.None;
            changed?.Invoke(now);
        });
        return r;
    }

    public static bool Checked(VisualElement chk)
    {
        // False for null or for an element whose userData is not a bool.
        return chk?.userData is bool on && on;
    }

    /// <summary>
    /// Updates state and visuals without invoking the changed callback.
    /// </summary>
    public static void SetChecked(VisualElement chk, bool v)
    {
        if (chk == null)
        {
            return;
        }
        chk.userData = v;
        VisualElement box = chk.Q(null, "kchk-b");
        if (box != null)
        {
            Skin(box, v ? "chk_on" : "chk");
        }
        Show(chk.Q(null, "kchk-v"), v);
    }

    public static VisualElement Opt(VisualElement parent, string text, bool sel, Action onClick, string cls = null)
    {
        // The "sel" class and the base piece are fixed at creation; hover fades to the piece's
        // ":h" variant and back.
        VisualElement o = Div("kop " + cls + (sel ? " sel" : ""), parent);
        string piece = sel ? "op_sel" : "op";
        Skin(o, piece);
        if (text != null)
        {
            Txt(text, "kop-t", o, "nunito", 600);
        }
        o.RegisterCallback<PointerEnterEvent>(_ => SkinFade(o, piece + ":h"));
        o.RegisterCallback<PointerLeaveEvent>(_ => SkinFade(o, piece));
        if (onClick != null)
        {
            Click(o, () =>
            {
                KAudio.Instance?.Play("click", 0.5f, 1f, 40f);
                onClick();
            });
        }
        return o;
    }

    /// <summary>
    /// Returns the outer bar; the fill element and empty label come back through out parameters for
    /// SetBar and text updates.
    /// </summary>
    public static VisualElement Bar(VisualElement parent, string fill, string cls, out VisualElement fillEl, out Label text)
    {
        VisualElement bar = Div("kbar " + cls, parent);
        Skin(bar, "bar_bg");
        fillEl = Div("kbar-f", bar);
        Skin(fillEl, fill);
        text = Txt("", "kbar-t", bar, "nunito", 800);
        return bar;
    }

    public static void SetBar(VisualElement fill, float k)
    {
        // Width is a percentage of the bar: 0.42 gives 42%, out-of-range values clamp to 0% or
        // 100%.
        fill.style.width = Length.Percent(Mathf.Clamp01(k) * 100f);
    }

    public static VisualElement CreateSeparator(VisualElement parent)
    {
        VisualElement sep = Div("ksep", parent);
        Skin(sep, "sep");
        return sep;
    }

    public static void Show(VisualElement e, bool on)
    {
        if (e != null)
        {
            e.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }

    public static bool Shown(VisualElement e)
    {
        // Checks only the element's own display and attachment, not its ancestors.
        return e != null && e.resolvedStyle.display != DisplayStyle.None && e.panel != null;
    }

    public static Color Hex(string h)
    {
        // On a parse failure the out colour stays default, which is fully transparent black.
        ColorUtility.TryParseHtmlString(h, out Color color);
        return color;
    }

    public static string EscapeAngleBrackets(string s)
    {
        // Swaps angle brackets for single guillemets so rich-text labels show the text instead of
        // parsing tags.
        return (s ?? "").Replace("<", "‹").Replace(">", "›");
    }

    public static VisualElement Slot(VisualElement parent, int tier = 0, string cls = null)
    {
        VisualElement slot = Div("kslot " + cls, parent);
        slot.pickingMode = PickingMode.Position;
        // Tiers 1–4 pick "slot_r1" to "slot_r4"; any other tier uses "slot", which comes from the
        // WEB art.
        Skin(slot, tier >= 1 && tier <= 4 ? "slot_r" + tier.ToString() : "slot");
        return slot;
    }

    public static void SlotTier(VisualElement s, int tier)
    {
        Skin(s, tier >= 1 && tier <= 4 ? "slot_r" + tier.ToString() : "slot");
    }

    /// <summary>
    /// Registered in the trickle-down phase on the visual tree so the guard sees navigation events
    /// before any target.
    /// </summary>
    internal static void RegisterNavigationHandlers(IPanel p)
    {
        NavigationGuard guard = new NavigationGuard();
        guard.Panel2 = p;
        if (guard.Panel2 == null)
        {
            return;
        }
        guard.Panel2.visualTree.RegisterCallback<NavigationMoveEvent>(guard.OnNavigationMove, TrickleDown.TrickleDown);
        guard.Panel2.visualTree.RegisterCallback<NavigationSubmitEvent>(guard.OnNavigationSubmit, TrickleDown.TrickleDown);
        guard.Panel2.visualTree.RegisterCallback<NavigationCancelEvent>(guard.OnNavigationCancel, TrickleDown.TrickleDown);
    }

    /// <summary>
    /// Asks the focus controller to ignore navigation move, submit and cancel events unless a text
    /// field or an element inside one has focus, so those inputs do not drive focus navigation
    /// outside typing.
    /// </summary>
    private sealed class NavigationGuard
    {
        public IPanel Panel2;

        internal bool IsTextFieldFocused()
        {
            // Inner editing elements count too, through the TextField ancestor check.
            VisualElement focused = Panel2.focusController.focusedElement as VisualElement;
            if (!(focused is TextField))
            {
                return focused?.GetFirstAncestorOfType<TextField>() != null;
            }
            return true;
        }

        internal void OnNavigationMove(NavigationMoveEvent e)
        {
            if (!IsTextFieldFocused())
            {
                Panel2.focusController.IgnoreEvent(e);
            }
        }

        internal void OnNavigationSubmit(NavigationSubmitEvent e)
        {
            if (!IsTextFieldFocused())
            {
                Panel2.focusController.IgnoreEvent(e);
            }
        }

        internal void OnNavigationCancel(NavigationCancelEvent e)
        {
            if (!IsTextFieldFocused())
            {
                Panel2.focusController.IgnoreEvent(e);
            }
        }
    }

    private sealed class GlowPainter
    {
        public VisualElement Target;
        public Color Color;

        /// <summary>
        /// Draws a filled ellipse matching the content rectangle whose alpha falls from the centre
        /// to the rim. 40 rings of 64 points plus the centre give 1 + 40·64 = 2561 vertices; the 64
        /// centre triangles and 39·64 quads give 192 + 14976 = 15168 indices, the sizes allocated.
        /// </summary>
        internal void PaintGlow(MeshGenerationContext mg)
        {
            Rect rect = Target.contentRect;
            // Nothing is drawn before the element has a non-zero size.
            if (rect.width <= 0f || rect.height <= 0f)
            {
                return;
            }
            MeshWriteData mesh = mg.Allocate(2561, 15168, null);
            Vector2 center = rect.center;
            float rx = rect.width / 2f;
            float ry = rect.height / 2f;

            Vertex v = default(Vertex);
            v.position = new Vector3(center.x, center.y, Vertex.nearZ);
            v.tint = GetEdgeColor(0f);
            mesh.SetNextVertex(v);
            for (int ring = 1; ring <= 40; ring++)
            {
                float k = ring / 40f;
                Color32 tint = GetEdgeColor(k);
                for (int seg = 0; seg < 64; seg++)
                {
                    float angle = seg * 3.1415927f * 2f / 64f;
                    v = default(Vertex);
                    v.position = new Vector3(center.x + Mathf.Cos(angle) * rx * k, center.y + Mathf.Sin(angle) * ry * k, Vertex.nearZ);
                    v.tint = tint;
                    mesh.SetNextVertex(v);
                }
            }

            for (int seg = 0; seg < 64; seg++)
            {
                // Fan of triangles from the centre to the innermost ring; (seg + 1) % 64 closes
                // the loop.
                mesh.SetNextIndex(0);
                mesh.SetNextIndex((ushort)(1 + seg));
                mesh.SetNextIndex((ushort)(1 + (seg + 1) % 64));
            }
            for (int ring = 1; ring < 40; ring++)
            {
                for (int seg = 0; seg < 64; seg++)
                {
                    // Each quad joins ring−1 and ring; vertex index is 1 + ringIndex·64 + seg.
                    ushort innerA = (ushort)(1 + (ring - 1) * 64 + seg);
                    ushort innerB = (ushort)(1 + (ring - 1) * 64 + (seg + 1) % 64);
                    ushort outerA = (ushort)(1 + ring * 64 + seg);
                    ushort outerB = (ushort)(1 + ring * 64 + (seg + 1) % 64);
                    mesh.SetNextIndex(innerA);
                    mesh.SetNextIndex(outerA);
                    mesh.SetNextIndex(innerB);
                    mesh.SetNextIndex(innerB);
                    mesh.SetNextIndex(outerA);
                    mesh.SetNextIndex(outerB);
                }
            }
        }

        /// <summary>
        /// Alpha is a squared smoothstep of 1 − k: 1 at the centre, 0.25 halfway (0.5²) and 0 at
        /// the rim, multiplied by the colour's own alpha.
        /// </summary>
        internal Color32 GetEdgeColor(float k)
        {
            float a = Mathf.SmoothStep(0f, 1f, 1f - k);
            a *= a;
            return new Color(Color.r, Color.g, Color.b, Color.a * a);
        }
    }

    private sealed class ButtonState
    {
        public VisualElement Element;
        public string piece;
        public Action onClick;

        /// <summary>
        /// Same left-button and enabled checks as Click, plus the click sound when KAudio has an
        /// instance.
        /// </summary>
        internal void OnClicked(ClickEvent ev)
        {
            if (ev.button != 0 || !Element.enabledInHierarchy)
            {
                return;
            }
            KAudio.Instance?.Play("click", 0.5f, 1f, 40f);
            onClick?.Invoke();
            ev.StopPropagation();
        }
    }

    private sealed class WebButtonState
    {
        public bool over;
        public ButtonState Button;

        /// <summary>
        /// Disabled wins over hover; a state key missing from WEB falls back to the base piece. The
        /// change is crossfaded through SkinFade.
        /// </summary>
        internal void Refresh()
        {
            string state = !Button.Element.enabledSelf ? Button.piece + ":dis" : over ? Button.piece + ":h" : Button.piece;
            SkinFade(Button.Element, WEB.ContainsKey(state) ? state : Button.piece);
        }

        internal void OnPointerEnter(PointerEnterEvent e)
        {
            over = true;
            Refresh();
        }

        internal void OnPointerLeave(PointerLeaveEvent e)
        {
            over = false;
            Refresh();
        }

        internal void OnGeometryChanged(GeometryChangedEvent e)
        {
            // Refreshes only when the shown skin disagrees with enabledSelf: a disabled button
            // still showing "btn" gives false == false and switches to "btn:dis".
            if ((SkinOf(Button.Element) ?? "").EndsWith(":dis") == Button.Element.enabledSelf)
            {
                Refresh();
            }
        }
    }
}

/// <summary>
/// Extension helpers for styling elements through UiKit's colour parsing.
/// </summary>
public static class UiKitExt
{
    /// <summary>Selection look of a row: background and border colour (an unknown colour such as "" is clear) and corner radius.</summary>
    public static void SetSel(this VisualElement e, string bg, string border, float radius)
    {
        e.style.backgroundColor = UiKit.Hex(bg);
        // One colour for all four border sides.
        e.style.borderTopColor = e.style.borderBottomColor = e.style.borderLeftColor = e.style.borderRightColor = UiKit.Hex(border);
        // Same radius in pixels on every corner.
        e.style.borderTopLeftRadius = e.style.borderTopRightRadius = e.style.borderBottomLeftRadius = e.style.borderBottomRightRadius = radius;
    }
}
