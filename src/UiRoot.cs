/*
 * Builds a UI Toolkit panel that hosts a KDom element tree styled by a stylesheet from Resources,
 * then picks the element under the mouse every frame to drive hover state, a custom tooltip and
 * the hardware cursor. Awake must run first. It sets the static Instance, creates DPI-scaled panel
 * settings, installs the "body" root into KDom.Root and adds the tooltip element, which SetMode
 * keeps when it clears the tree. The sheet choice depends on launcher and FontScale, so SetMode
 * and SetFontScale both end in LoadSheet.
 */
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.InputSystem;

/// CSS + DOM oyun ve launcher UI'si.
public class UiRoot : MonoBehaviour
{
    public static UiRoot Instance;
    public UIDocument doc;
    public PanelSettings panel;
    StyleSheet sheet;
    public bool launcher;
    public float FontScale = 1.18f;      // kullanıcı yazı ölçeği (game_fsXXX.uss)
    DomElement tip;                       // özel tooltip (.ttip)
    DomElement tipEl;
    /// İmleci dünya tarafı belirler; null ise varsayılan imleç kullanılır
    public string worldCursor;
    readonly Dictionary<string, (Texture2D tex, Vector2 hot)> cursors = new Dictionary<string, (Texture2D, Vector2)>();
    string curCursor;
    public static bool startLauncher;

    void Awake()
    {
        Instance = this;
        launcher = startLauncher;
        KStyle.LoadMeta(launcher);
        KImg.UrlBase = launcher ? "/desktop/" : "/";
        panel = ScriptableObject.CreateInstance<PanelSettings>();
        panel.themeStyleSheet = Resources.Load<ThemeStyleSheet>("kui2/theme");
        panel.scaleMode = PanelScaleMode.ConstantPixelSize;
        float dpi = Screen.dpi > 0 ? Screen.dpi : 96f;
        // Unknown dpi (0) counts as 96. For example, 144 dpi gives a scale of 1.5, and 400 dpi is
        // clamped to 3.
        panel.scale = Mathf.Clamp(dpi / 96f, 1f, 3f);
        panel.sortingOrder = 10;  // oyun kamera UI'sinin üstünde
        panel.clearColor = false;
        doc = gameObject.GetComponent<UIDocument>();
        if (doc == null) doc = gameObject.AddComponent<UIDocument>();
        doc.panelSettings = panel;
        var rv = doc.rootVisualElement;
        rv.style.flexGrow = 1f;
        // The root and body ignore picking, so empty areas let the pointer through.
        rv.pickingMode = PickingMode.Ignore;
        LoadSheet();
        var body = KDom.Create("div", "k-root");
        body.name = "body";
        body.style.position = Position.Absolute;
        body.style.left = body.style.top = body.style.right = body.style.bottom = 0;
        body.pickingMode = PickingMode.Ignore;
        rv.Add(body);
        KDom.Root = body;
        tip = KDom.Create("div", "ttip");
        tip.pickingMode = PickingMode.Ignore;
        KDom.Append(body, tip);
        // TrickleDown runs this before the target's own handlers. Clearing tipEl makes the next
        // Update show the tooltip again if the pointer still rests on a titled element.
        rv.RegisterCallback<PointerDownEvent>(ev =>
        {
            // Açık dropdown içindeki tıklama liste seçimidir
            if (!KForm.DropdownOpen(ev.target as VisualElement)) KForm.CloseDropdown();
            tip.style.display = DisplayStyle.None;
            tipEl = null;
        }, TrickleDown.TrickleDown);
        rv.RegisterCallback<WheelEvent>(ev =>
        {
            if (!KForm.DropdownOpen(ev.target as VisualElement)) KForm.CloseDropdown(); // seçenekler arasında kaydırırken dropdown silinmesin
        }, TrickleDown.TrickleDown);

        // --k-ff özel değişkeninin kalıtılıp kalıtılmadığını gizli bir deneme elemanıyla ölç
        var probe = KDom.Create("div");
        probe.style.display = DisplayStyle.None;
        KDom.Append(body, probe);
        // After 100 ms, the probe's own style map is checked for --k-ff and the result is stored
        // in KStyle.inheritsCustom. The probe is then removed.
        probe.schedule.Execute(() =>
        {
            KStyle.inheritsCustom = probe.Style.own.ContainsKey("--k-ff");
            probe.RemoveFromHierarchy();
        }).StartingIn(100);
    }

    public void LoadSheet()
    {
        var rv = doc.rootVisualElement;
        // The previous sheet is removed first, so sheets never stack.
        if (sheet != null) rv.styleSheets.Remove(sheet);
        // FontScale 1.18 selects game_fs118, 1.35 selects game_fs135 and 1.0 selects game_fs100.
        // Launcher mode ignores FontScale.
        string meta = launcher ? "launcher"
            : FontScale >= 1.30f ? "game_fs135"
            : FontScale >= 1.10f ? "game_fs118"
            : "game_fs100";
        sheet = Resources.Load<StyleSheet>("kui/" + meta);
        // By this point the old sheet has already been removed, so a missing resource leaves the
        // root with no sheet.
        if (sheet == null) { Debug.LogError("[KUI] stil yok: kui/" + meta); return; }
        rv.styleSheets.Add(sheet);
    }

    /// Launcher ↔ oyun stili (LoadSheet) değiştir; tooltip dışındaki tüm ağaç kaldırılır.
    public void SetMode(bool isLauncher)
    {
        launcher = isLauncher;
        KStyle.LoadMeta(launcher);
        KImg.UrlBase = launcher ? "/desktop/" : "/";
        // The tooltip survives because tip and tipEl keep referring to it.
        foreach (var c in KDom.Kids(KDom.Root)) if (c != tip) KDom.Remove(c);
        LoadSheet();
    }

    /// Oyun stilini seçilen yazı boyutuna çevir (%100/118/135 eşikleri; ağaç korunur).
    public void SetFontScale(float f)
    {
        // Any other value reloads the sheet, even one that stays inside the same threshold band.
        if (Mathf.Approximately(f, FontScale)) return;
        FontScale = f;
        LoadSheet();
    }

    void Update()
    {
        if (KDom.Root == null) return;
        var panel = doc.rootVisualElement.panel;
        VisualElement picked = null;
        if (panel != null)
        {
            var ms = Mouse.current;
            // With no mouse device, picking uses the screen corner (0,0).
            Vector2 p = ms != null ? ms.position.ReadValue() : Vector2.zero;
            // ekran → panel koordinatı (Y ekseni ters)
            var pos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(p.x, Screen.height - p.y));
            picked = panel.Pick(pos);
            KDom.hover = picked;
            Tooltip(picked, pos);
            UpdateCursor(picked);
        }
        KStyle.Tick(); KAnim.Tick(); SvgLoader.Tick();
    }

    /// <summary>
    /// The hovered element must map to a DomElement and must not be the body root itself.
    /// </summary>
    public static bool OverUI() { var h = KDom.hover; return h != null && KDom.DomEl(h) != null && h != KDom.Root; }

    // --- özel tooltip (.ttip; title / data-tt'li her eleman) ---
    void Tooltip(VisualElement picked, Vector2 pos)
    {
        DomElement el = null;
        // Walks up from the picked element, and the nearest ancestor with any tooltip source wins.
        // For its text, data-tt takes precedence over title, which takes precedence over tooltip.
        for (var c = KDom.DomEl(picked); c != null; c = KDom.ParentEl(c))
            if (!string.IsNullOrEmpty(c.Attr("title")) || !string.IsNullOrEmpty(c.Attr("data-tt")) || !string.IsNullOrEmpty(c.tooltip)) { el = c; break; }
        if (el == null) { if (tipEl != null) { tip.style.display = DisplayStyle.None; tipEl = null; } return; }
        // The text is reset only when the target changes, while the position below is updated
        // every frame.
        if (el != tipEl)
        {
            tipEl = el;
            string t = el.Attr("data-tt"); if (string.IsNullOrEmpty(t)) t = el.Attr("title"); if (string.IsNullOrEmpty(t)) t = el.tooltip;
            KDom.SetText(tip, t);
            tip.style.display = DisplayStyle.Flex;
            tip.BringToFront();
        }
        float w = tip.layout.width, h = tip.layout.height;
        // Before the first layout pass, the size is NaN and is treated as 0.
        if (float.IsNaN(w)) w = 0; if (float.IsNaN(h)) h = 0;
        // With ScreenW 1920, w 200 and pos.x 1800, left becomes min(1714, 1814) = 1714. The tip
        // flips above the pointer when it would pass the bottom edge.
        tip.style.left = Mathf.Min(KDom.ScreenW - w - 6, pos.x + 14);
        tip.style.top = pos.y + 18 + h > KDom.ScreenH ? pos.y - h - 10 : pos.y + 18;
    }

    // --- imleç: CSS cursor değerinden (url + hotspot) ---
    void UpdateCursor(VisualElement picked)
    {
        string cur = null;
        // A CSS cursor applies only while over UI. Otherwise worldCursor is used, then the mode
        // default.
        if (OverUI()) cur = KStyle.CursorAt(picked); // üzerinde KDOM cursor varsa mutlak
        if (cur == null) cur = worldCursor ?? (launcher ? "url(cursor.png) 60 5, url(cursor_default.png) 3 2" : "url(/ui2/cursor.png)");
        var m = Mouse.current;
        // Only the default launcher cursor gets a pressed variant.
        if (m != null && m.leftButton.isPressed && OverUI() && cur.Contains("cursor_default")) cur = "url(cursor_press.png) 3 2";
        // Results are cached per cursor string, so SetCursor runs only when the string changes.
        if (cur == curCursor) return;
        curCursor = cur;
        if (!cursors.TryGetValue(cur, out var ce))
        {
            // Only the first url(...) and the numbers after its ')' are read. For "url(cursor.png)
            // 60 5, url(...)", the path is cursor.png, hx is 60 and "5," is trimmed to 5. The
            // hotspot is then multiplied by KImg.Scale(path). A string without url( is cached with
            // a null texture, which resets the cursor to the system default.
            int u = cur.IndexOf("url(", System.StringComparison.OrdinalIgnoreCase);
            if (u >= 0)
            {
                int e = cur.IndexOf(')', u);
                string path = cur.Substring(u + 4, e - u - 4).Trim(' ', '"', '\'');
                var nums = cur.Substring(e + 1).Trim().Split(' ');
                float hx = nums.Length > 0 ? KStyle.Num(nums[0]) : 0;
                float vy = nums.Length > 1 ? KStyle.Num(nums[1].TrimEnd(',')) : 0;
                var tex = KImg.LoadTexture(path.StartsWith("kimg/") ? path : path);
                float s = KImg.Scale(path);
                ce = (tex, new Vector2(hx * s, vy * s));
            }
            cursors[cur] = ce;
        }
        if (ce.tex != null) UnityEngine.Cursor.SetCursor(ce.tex, ce.hot, CursorMode.Auto);
        else UnityEngine.Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
    }
}
