// Stand-in for the Unity engine (UnityEngine.UIElements): UIDocument, PanelSettings, panels (focus, picking, input turned into events, a plain layout, repaint), RuntimePanelUtils and the UIStandIn helper for the host. Not Unity; plain holder/logic for this program.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine.InputSystem;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Imitates UI Toolkit runtime panels in software. Each UIDocument that has both a root and
    /// panel settings gets a UIPanel. After every engine update, Tick reads the mouse and keyboard
    /// and turns them into pointer, wheel, key and navigation events for the picked or focused
    /// element. It then runs scheduled items, lays out the tree and calls generateVisualContent on
    /// displayed elements marked for repaint. Layout is a small flexbox approximation, not Unity's
    /// Yoga engine, and nothing reaches the screen. Hover, press, capture and key-panel state is
    /// static and shared by all panels, and EngineHost.ResetHooks clears most of it.
    /// </summary>
    public enum PanelScaleMode { ConstantPixelSize, ConstantPhysicalSize, ScaleWithScreenSize }
    public enum PanelScreenMatchMode { MatchWidthOrHeight, Shrink, Expand }

    public partial class PanelSettings : ScriptableObject
    {
        public PanelScaleMode scaleMode { get; set; } = PanelScaleMode.ConstantPhysicalSize;
        public Vector2Int referenceResolution { get; set; } = new Vector2Int(1200, 800);
        public PanelScreenMatchMode screenMatchMode { get; set; }
        public float match { get; set; }
        public float scale { get; set; } = 1f;
        public float sortingOrder { get; set; }
        public bool clearColor { get; set; }
        public ThemeStyleSheet themeStyleSheet { get; set; }
    }

    // A MonoBehaviour holding one panel; the root and the panel are made on first use.
    public partial class UIDocument : MonoBehaviour
    {
        PanelSettings settings;
        VisualElement root;
        internal UIPanel m_panel;

        public PanelSettings panelSettings { get => settings; set { settings = value; Attach(); } }

        public VisualElement rootVisualElement
        {
            get
            {
                if (root == null) { root = new VisualElement { name = "UIDocument-container" }; Attach(); }
                return root;
            }
        }

        void Attach()
        {
            if (root == null || settings == null) return;
            m_panel ??= new UIPanel(this);
            if (root.panel == null) m_panel.root.hierarchy.Add(root);
        }

        void OnDestroy() { m_panel?.Close(); m_panel = null; }
    }

    public partial interface IPanel
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
        VisualElement Pick(Vector2 point);
    }

    public partial class FocusController
    {
        readonly UIPanel owner;
        Focusable focused;
        internal FocusController(UIPanel owner) { this.owner = owner; }
        public Focusable focusedElement => focused;

        // The event is left without the focus default action (here: Tab moving the focus).
        public void IgnoreEvent(EventBase evt) { evt.ignored = true; }

        internal void Drop() { focused = null; }

        internal void SwitchFocus(Focusable f)
        {
            if (f == focused) return;
            var old = focused;
            if (old != null) Send(FocusOutEvent.Make(f), old);
            if (f != null) Send(FocusInEvent.Make(old), f);
            focused = f;
            if (f != null) UIPanel.keyPanel = owner;  // keys go to the panel that took the focus last
            if (old != null) Send(BlurEvent.Make(f), old);
            if (f != null) Send(FocusEvent.Make(old), f);
        }

        static void Send(EventBase e, Focusable t) { using (e) { e.target = t; EventDispatch.Dispatch(e); } }
    }

    public static partial class RuntimePanelUtils
    {
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition) => screenPosition / ((UIPanel)panel).Scale;

        public static Vector2 CameraTransformWorldToPanel(IPanel panel, Vector3 worldPosition, Camera camera)
        {
            Vector3 v = camera.WorldToViewportPoint(worldPosition);
            return new Vector2(v.x * Screen.width, (1f - v.y) * Screen.height) / ((UIPanel)panel).Scale;
        }
    }

    /// <summary>Stand-in only (not Unity): what the host and tests read from the UI.</summary>
    public static partial class UIStandIn
    {
        /// <summary>The live panels, top first.</summary>
        public static IEnumerable<IPanel> Panels => UIPanel.Sorted();

        /// <summary>In a panel, displayed, visible and not fully transparent up the tree.</summary>
        public static bool IsShown(VisualElement e)
        {
            if (e?.panel == null || e.resolvedStyle.visibility == Visibility.Hidden) return false;
            for (var p = e; p != null; p = p.hierarchy.parent)
                if (UIPanel.IsNone(p) || p.resolvedStyle.opacity <= 0f) return false;
            return true;
        }

        /// <summary>The focused element of the panel that takes the keys (null if none).</summary>
        public static VisualElement FocusedElement => UIPanel.KeyPanel()?.focus.focusedElement as VisualElement;
    }

    internal sealed partial class UIPanel : IPanel
    {
        internal static readonly List<UIPanel> All = new List<UIPanel>();
        static int version;
        internal static void Dirty() => version++;

        internal readonly UIDocument doc;
        internal readonly VisualElement root;
        internal readonly FocusController focus;
        int laidVersion = -1;
        Vector2 laidSize;

        public VisualElement visualTree => root;
        public FocusController focusController => focus;

        static UIPanel()
        {
            EngineHost.AfterUpdate += Tick;
            EngineHost.ResetHooks += Reset;
            Keyboard.current.onTextInput += c => typed.Add(c);
        }

        internal UIPanel(UIDocument d)
        {
            doc = d;
            focus = new FocusController(this);
            root = new VisualElement { name = "PanelRoot", pickingMode = PickingMode.Ignore };
            root.m_panel = this;
            All.Add(this);
        }

        internal void Close()
        {
            All.Remove(this);
            foreach (var k in root.kids.ToArray()) root.hierarchy.Remove(k);
            if (keyPanel == this) keyPanel = null;
        }

        static void Reset()
        {
            All.Clear(); ScheduledItem.All.Clear(); PointerCaptureHelper.captures.Clear(); typed.Clear();
            hover = null; keyPanel = null; lastMouse = new Vector2(float.NaN, float.NaN);
            Array.Clear(pressEl, 0, 3); lastPress = null;
        }

        internal float Scale
        {
            get
            {
                var ps = doc ? doc.panelSettings : null;
                if (ps == null) return 1f;
                float s = ps.scale > 0f ? ps.scale : 1f;
                var rr = ps.referenceResolution;
                if (ps.scaleMode == PanelScaleMode.ScaleWithScreenSize && rr.x > 0 && rr.y > 0)
                {
                    float sw = Screen.width / (float)rr.x, sh = Screen.height / (float)rr.y;
                    s *= ps.screenMatchMode == PanelScreenMatchMode.Shrink ? Mathf.Min(sw, sh)
                        : ps.screenMatchMode == PanelScreenMatchMode.Expand ? Mathf.Max(sw, sh)
                        : Mathf.Pow(2f, Mathf.Lerp(Mathf.Log(sw, 2f), Mathf.Log(sh, 2f), ps.match));
                }
                return s;
            }
        }

        float Order => doc && doc.panelSettings != null ? doc.panelSettings.sortingOrder : 0f;

        internal static List<UIPanel> Sorted()
        {
            All.RemoveAll(p => !p.doc);
            return All.OrderByDescending(p => p.Order).ToList();
        }

        internal static UIPanel KeyPanel()
        {
            if (keyPanel != null && All.Contains(keyPanel)) return keyPanel;
            var s = Sorted();
            return s.FirstOrDefault(p => p.focus.focusedElement != null) ?? s.FirstOrDefault();
        }

        // an element leaves this panel: it loses focus, capture and hover
        internal void Detaching(VisualElement e)
        {
            if (focus.focusedElement == e) focus.Drop();
            foreach (var k in PointerCaptureHelper.captures.Where(c => c.Value == e).Select(c => c.Key).ToList()) PointerCaptureHelper.captures.Remove(k);
            if (hover == e) hover = null;
            for (int i = 0; i < 3; i++) if (pressEl[i] == e) pressEl[i] = null;
        }

        static void Tick()
        {
            var panels = Sorted();
            if (panels.Count == 0) return;
            Input(panels);
            ScheduledItem.TickAll();
            foreach (var p in panels) p.Layout();
            foreach (var p in panels) Repaint(p.root);
        }

        // ================= picking =================

        public VisualElement Pick(Vector2 point) => Pick(root, point, false);

        static VisualElement Pick(VisualElement e, Vector2 p, bool hidden)
        {
            if (IsNone(e)) return null;
            var vis = e.computed.visibility;
            if (vis.keyword == StyleKeyword.Undefined) hidden = vis.value == Visibility.Hidden;
            bool inside = e.worldBound.Contains(p);
            if (!inside && e.computed.overflow == Overflow.Hidden) return null;
            for (int i = e.kids.Count - 1; i >= 0; i--)
            {
                var r = Pick(e.kids[i], p, hidden);
                if (r != null) return r;
            }
            return inside && !hidden && e.pickingMode == PickingMode.Position ? e : null;
        }

        // ================= input -> events =================

        static readonly List<char> typed = new List<char>();
        static VisualElement hover, lastPress;
        static readonly VisualElement[] pressEl = new VisualElement[3];
        static float lastPressTime;
        static int clicks, lastButton;
        internal static UIPanel keyPanel;
        static Vector2 lastMouse = new Vector2(float.NaN, float.NaN);

        static void Input(List<UIPanel> panels)
        {
            var m = Mouse.current; var kb = Keyboard.current;
            Vector2 sp = m.position.ReadValue();
            Vector2 flipped = new Vector2(sp.x, Screen.height - sp.y);
            VisualElement h = null;
            foreach (var p in panels) if ((h = p.Pick(flipped / p.Scale)) != null) break;
            bool shift = kb.shiftKey.isPressed, ctrl = kb.ctrlKey.isPressed, alt = kb.altKey.isPressed;
            int held = (m.leftButton.isPressed ? 1 : 0) | (m.rightButton.isPressed ? 2 : 0) | (m.middleButton.isPressed ? 4 : 0);
            VisualElement Target() => PointerCaptureHelper.captures.TryGetValue(0, out var c) && c is VisualElement ce && ce.panel != null ? ce : h;
            Vector2 Pos(VisualElement t) => t?.panel is UIPanel tp ? flipped / tp.Scale : flipped;
            void Send<T>(VisualElement t, int btn, int cc) where T : PointerEventBase<T>, new()
            {
                if (t?.panel == null) return;
                using (var e = PointerEventBase<T>.GetPooled().Set(Pos(t), btn, held, cc, shift, ctrl, alt)) { e.target = t; EventDispatch.Dispatch(e); }
            }

            if (h != hover)
            {
                var old = hover; hover = h;
                var oldChain = Chain(old); var newChain = Chain(h);
                Send<PointerOutEvent>(old, -1, 0);
                foreach (var e in oldChain) if (!newChain.Contains(e)) Send<PointerLeaveEvent>(e, -1, 0);
                for (int i = newChain.Count - 1; i >= 0; i--) if (!oldChain.Contains(newChain[i])) Send<PointerEnterEvent>(newChain[i], -1, 0);
                Send<PointerOverEvent>(h, -1, 0);
            }
            if (!float.IsNaN(lastMouse.x) && sp != lastMouse) Send<PointerMoveEvent>(Target(), -1, 0);
            lastMouse = sp;

            var buttons = new[] { m.leftButton, m.rightButton, m.middleButton };
            for (int b = 0; b < 3; b++)
            {
                if (buttons[b].wasPressedThisFrame)
                {
                    var t = Target();
                    float now = Time.unscaledTime;
                    clicks = t != null && t == lastPress && b == lastButton && now - lastPressTime <= 0.3f ? clicks + 1 : 1;
                    lastPress = t; lastButton = b; lastPressTime = now; pressEl[b] = t;
                    Send<PointerDownEvent>(t, b, clicks);
                    if (t?.panel is UIPanel tp)
                    {
                        keyPanel = tp;
                        Focusable f = t;
                        while (f is VisualElement fe && !(fe.focusable && fe.enabledInHierarchy)) f = fe.hierarchy.parent;
                        tp.focus.SwitchFocus(f);
                    }
                }
                if (buttons[b].wasReleasedThisFrame)
                {
                    var t = Target();
                    Send<PointerUpEvent>(t, b, clicks);
                    if (t != null && t == pressEl[b]) Send<ClickEvent>(t, b, clicks);
                    pressEl[b] = null;
                }
            }

            // wheel delta: about 1 per notch, positive down (raw values of 120 per notch are scaled)
            Vector2 wheel = m.scroll.ReadValue();
            var wt = Target();
            if (Mathf.Abs(wheel.x) >= 10f || Mathf.Abs(wheel.y) >= 10f) wheel /= 120f;
            if (wheel != Vector2.zero && wt != null)
                using (var e = WheelEvent.Make(Pos(wt), new Vector3(wheel.x, -wheel.y, 0f))) { e.target = wt; EventDispatch.Dispatch(e); }

            Keys(kb, shift, ctrl, alt);
        }

        static List<VisualElement> Chain(VisualElement e)
        {
            var l = new List<VisualElement>();
            for (var p = e; p != null && p.panel != null; p = p.hierarchy.parent) l.Add(p);
            return l;
        }

        static void Keys(Keyboard kb, bool shift, bool ctrl, bool alt)
        {
            var kp = KeyPanel();
            if (kp == null) { typed.Clear(); return; }
            VisualElement KeyTarget() => kp.focus.focusedElement as VisualElement ?? kp.root;
            TextInputBaseField<string> field;
            bool KeyEv<T>(KeyCode code, char ch) where T : KeyboardEventBase<T>, new()
            {
                using (var e = KeyboardEventBase<T>.Make(code, ch, shift, ctrl, alt)) { e.target = KeyTarget(); EventDispatch.Dispatch(e); return !e.isPropagationStopped; }
            }
            bool Nav(EventBase e) { using (e) { e.target = KeyTarget(); EventDispatch.Dispatch(e); return !e.ignored; } }

            foreach (var k in kb.allKeys)
            {
                if (k.wasPressedThisFrame)
                {
                    Key key = k.keyCode;
                    bool go = KeyEv<KeyDownEvent>(Code(key), Char(key, shift));
                    field = kp.focus.focusedElement as TextInputBaseField<string>;
                    switch (key)
                    {
                        case Key.Backspace: if (go) field?.Edit("", 1, 0); break;
                        case Key.Delete: if (go) field?.Edit("", 0, 1); break;
                        case Key.Enter: case Key.NumpadEnter:
                            if (field is TextField tf && tf.multiline) { if (go) tf.Edit("\n", 0, 0); }
                            else { field?.Commit(); Nav(NavigationSubmitEvent.GetPooled()); }
                            break;
                        case Key.Escape: Nav(NavigationCancelEvent.GetPooled()); break;
                        case Key.Tab:
                            if (Nav(NavigationMoveEvent.Make(shift ? NavigationMoveDirection.Previous : NavigationMoveDirection.Next))) kp.FocusNext(shift);
                            break;
                        case Key.LeftArrow: Nav(NavigationMoveEvent.Make(NavigationMoveDirection.Left)); break;
                        case Key.RightArrow: Nav(NavigationMoveEvent.Make(NavigationMoveDirection.Right)); break;
                        case Key.UpArrow: Nav(NavigationMoveEvent.Make(NavigationMoveDirection.Up)); break;
                        case Key.DownArrow: Nav(NavigationMoveEvent.Make(NavigationMoveDirection.Down)); break;
                    }
                }
                if (k.wasReleasedThisFrame) KeyEv<KeyUpEvent>(Code(k.keyCode), Char(k.keyCode, shift));
            }

            // typed text: a character KeyDown each, then into the focused field
            foreach (var c0 in typed.ToArray())
            {
                char c = c0 == '\r' ? '\n' : c0;
                if (char.IsControl(c) && c != '\n') continue;
                bool go = KeyEv<KeyDownEvent>(KeyCode.None, c);
                field = kp.focus.focusedElement as TextInputBaseField<string>;
                if (go && field != null && (c != '\n' || field is TextField { multiline: true })) field.Edit(c.ToString(), 0, 0);
            }
            typed.Clear();
        }

        void FocusNext(bool back)
        {
            var list = new List<VisualElement>();
            void Walk(VisualElement e) { if (IsNone(e)) return; if (e.focusable && e.enabledInHierarchy && e.tabIndex >= 0) list.Add(e); foreach (var k in e.kids) Walk(k); }
            Walk(root);
            if (list.Count == 0) return;
            int i = list.IndexOf(focus.focusedElement as VisualElement);
            i = i < 0 ? (back ? list.Count - 1 : 0) : (i + (back ? list.Count - 1 : 1)) % list.Count;
            focus.SwitchFocus(list[i]);
        }

        static KeyCode[] codes;
        static KeyCode Code(Key k)
        {
            if (codes == null)
            {
                var keys = (Key[])Enum.GetValues(typeof(Key));
                codes = new KeyCode[keys.Max(x => (int)x) + 1];
                foreach (var key in keys)
                {
                    string n = key.ToString();
                    n = n.StartsWith("Digit") ? "Alpha" + n.Substring(5) : n.StartsWith("Numpad") ? "Keypad" + n.Substring(6) : n switch
                    {
                        "Enter" => "Return", "Backquote" => "BackQuote", "LeftCtrl" => "LeftControl", "RightCtrl" => "RightControl",
                        "LeftMeta" => "LeftCommand", "RightMeta" => "RightCommand", "NumLock" => "Numlock", "PrintScreen" => "Print",
                        "ContextMenu" => "Menu", _ => n,
                    };
                    codes[(int)key] = Enum.TryParse(n, out KeyCode c) ? c : KeyCode.None;
                }
            }
            return (int)k < codes.Length ? codes[(int)k] : KeyCode.None;
        }

        static char Char(Key k, bool shift)
        {
            string n = k.ToString();
            if (n.Length == 1) return shift ? n[0] : char.ToLowerInvariant(n[0]);
            if (n.StartsWith("Digit") || (n.StartsWith("Numpad") && n.Length == 7)) return n[n.Length - 1];
            return k switch
            {
                Key.Space => ' ', Key.Minus => '-', Key.Equals => '=',
                Key.Comma => ',', Key.Period => '.', Key.Slash => '/',
                Key.Semicolon => ';', Key.Quote => '\'', Key.Backquote => '`',
                Key.LeftBracket => '[', Key.RightBracket => ']', Key.Backslash => '\\',
                _ => '\0',
            };
        }

        // ================= repaint (inert drawing, painter code runs) =================

        static void Repaint(VisualElement e)
        {
            if (IsNone(e)) return;
            if (e.repaint)
            {
                e.repaint = false;
                if (e.generateVisualContent != null)
                    try { e.generateVisualContent(new MeshGenerationContext(e)); } catch (Exception ex) { Debug.LogException(ex); }
            }
            for (int i = 0; i < e.kids.Count; i++) Repaint(e.kids[i]);
        }

        // ================= plain layout =================
        // The root fills the screen / scale. Absolute children sit at left/top (or right/bottom);
        // relative ones flow in the parent's flexDirection with grow/shrink, justify, align and row wrap.
        // A text element measures 0.55 * fontSize per character by 1.3 * fontSize per line.
        // Each element's style here is its computed one: the inline value, else its sheets'.

        readonly List<(VisualElement e, Rect old)> changed = new List<(VisualElement, Rect)>();

        internal void Layout()
        {
            float s = Scale;
            var size = new Vector2(Screen.width / s, Screen.height / s);
            for (int pass = 0; pass < 5 && (laidVersion != version || size != laidSize); pass++)
            {
                laidVersion = version; laidSize = size;
                changed.Clear();
                SetRect(root, new Rect(0f, 0f, size.x, size.y), Vector2.zero, Vector2.one);
                foreach (var k in root.kids) Arrange(k, new Rect(0f, 0f, size.x, size.y), root);
                foreach (var (e, old) in changed.ToArray())
                    if (e.panel == this)
                        using (var g = GeometryChangedEvent.GetPooled(old, e.m_layout)) { g.target = e; EventDispatch.Dispatch(g); }
            }
        }

        internal static bool IsNone(VisualElement e) => e.computed.display == DisplayStyle.None;
        static bool IsAbs(VisualElement e) => e.computed.position == Position.Absolute;
        static bool Has(StyleLength l) => l.keyword == StyleKeyword.Undefined;
        static float Len(StyleLength l, float basis) => Has(l) ? l.value.Px(basis) : float.NaN;
        static float Flt(StyleFloat f, float d) => f.keyword == StyleKeyword.Undefined ? f.value : d;
        /// <summary>
        /// Both reverse directions are laid out in source order from the start edge, unlike Unity,
        /// which places RowReverse and ColumnReverse children from the end.
        /// </summary>
        static bool IsRow(VisualElement e) { var d = e.computed.flexDirection; return d.keyword == StyleKeyword.Undefined && (d.value == FlexDirection.Row || d.value == FlexDirection.RowReverse); }
        static float Z(float v) => float.IsNaN(v) ? 0f : v;

        // left, top, right, bottom of padding + border (pad) or margins
        static Vector4 Pad(VisualElement e, float basis)
        {
            var s = e.computed;
            return new Vector4(Z(Len(s.paddingLeft, basis)) + Flt(s.borderLeftWidth, 0f), Z(Len(s.paddingTop, basis)) + Flt(s.borderTopWidth, 0f),
                Z(Len(s.paddingRight, basis)) + Flt(s.borderRightWidth, 0f), Z(Len(s.paddingBottom, basis)) + Flt(s.borderBottomWidth, 0f));
        }
        static Vector4 Margin(VisualElement e, float basis)
        {
            var s = e.computed;
            return new Vector4(Z(Len(s.marginLeft, basis)), Z(Len(s.marginTop, basis)), Z(Len(s.marginRight, basis)), Z(Len(s.marginBottom, basis)));
        }

        static float Clamp(float v, StyleLength min, StyleLength max, float basis)
        {
            float hi = Len(max, basis), lo = Len(min, basis);
            if (!float.IsNaN(hi) && v > hi) v = hi;
            if (!float.IsNaN(lo) && v < lo) v = lo;
            return Mathf.Max(0f, v);
        }

        static readonly Regex Tags = new Regex("<[^>]*>");

        // border-box size from explicit sizes or content; aw/ah: the containing content size (NaN = unknown)
        static Vector2 Measure(VisualElement e, float aw, float ah)
        {
            var s = e.computed;
            float w = Len(s.width, aw), h = Len(s.height, ah);
            if (float.IsNaN(w) || float.IsNaN(h))
            {
                var pad = Pad(e, aw);
                var c = Content(e, float.IsNaN(w) ? float.NaN : w - pad.x - pad.z, float.IsNaN(h) ? float.NaN : h - pad.y - pad.w);
                if (float.IsNaN(w)) w = c.x + pad.x + pad.z;
                if (float.IsNaN(h)) h = c.y + pad.y + pad.w;
            }
            return new Vector2(Clamp(w, s.minWidth, s.maxWidth, aw), Clamp(h, s.minHeight, s.maxHeight, ah));
        }

        static Vector2 Content(VisualElement e, float iw, float ih)
        {
            float cw = 0f, ch = 0f;
            if (e is TextElement te)
            {
                string t = te.enableRichText ? Tags.Replace(te.text, "") : te.text;
                var lines = t.Split('\n');
                float fs = e.resolvedStyle.fontSize;
                cw = t.Length == 0 ? 0f : lines.Max(l => l.Length) * 0.55f * fs;
                ch = lines.Length * 1.3f * fs;
            }
            if (e is Image im && im.image != null) { cw = Mathf.Max(cw, im.image.width); ch = Mathf.Max(ch, im.image.height); }
            bool row = IsRow(e), wrap = row && e.computed.flexWrap == Wrap.Wrap && !float.IsNaN(iw);
            float main = 0f, cross = 0f, lineMain = 0f, lineCross = 0f;
            foreach (var k in e.kids)
            {
                if (IsNone(k) || IsAbs(k)) continue;
                var m = Margin(k, iw);
                var ks = Measure(k, iw, ih) + new Vector2(m.x + m.z, m.y + m.w);
                float km = row ? ks.x : ks.y, kc = row ? ks.y : ks.x;
                if (wrap && lineMain > 0f && lineMain + km > iw) { main = Mathf.Max(main, lineMain); cross += lineCross; lineMain = lineCross = 0f; }
                if (wrap) { lineMain += km; lineCross = Mathf.Max(lineCross, kc); }
                else { main += km; cross = Mathf.Max(cross, kc); }
            }
            if (wrap) { main = Mathf.Max(main, lineMain); cross += lineCross; }
            return row ? new Vector2(Mathf.Max(cw, main), Mathf.Max(ch, cross)) : new Vector2(Mathf.Max(cw, cross), Mathf.Max(ch, main));
        }

        void SetRect(VisualElement e, Rect r, Vector2 pPos, Vector2 pScale)
        {
            var old = e.m_layout;
            if (!(old.x == r.x && old.y == r.y && old.width == r.width && old.height == r.height)) { e.m_layout = r; e.repaint = true; changed.Add((e, old)); }
            var s = e.computed;
            Vector2 sc = s.scale.keyword == StyleKeyword.Undefined ? (Vector2)s.scale.value.value : Vector2.one;
            var tr = s.translate.keyword == StyleKeyword.Undefined ? new Vector2(s.translate.value.x.Px(r.width), s.translate.value.y.Px(r.height)) : Vector2.zero;
            var half = r.size / 2f;
            // Only scale and translate shape the world position and scale, and scale pivots on the
            // rect's centre; rotation has no effect here, unlike Unity.
            var local = r.position + tr + half - Vector2.Scale(sc, half);
            e.wPos = pPos + Vector2.Scale(pScale, local);
            e.wScale = Vector2.Scale(pScale, sc);
        }

        void Hide(VisualElement e, VisualElement parent)
        {
            SetRect(e, new Rect(0f, 0f, 0f, 0f), parent.wPos, parent.wScale);
            foreach (var k in e.kids) Hide(k, e);
        }

        // e gets rect r (in its parent's space); then its children are placed
        void Arrange(VisualElement e, Rect r, VisualElement parent)
        {
            if (IsNone(e)) { Hide(e, parent); return; }
            SetRect(e, r, parent.wPos, parent.wScale);
            var s = e.computed;
            var pad = Pad(e, r.width);
            float iw = Mathf.Max(0f, r.width - pad.x - pad.z), ih = Mathf.Max(0f, r.height - pad.y - pad.w);
            bool row = IsRow(e);
            Vector2 shift = e.hierarchy.parent is ScrollView sv && sv.contentViewport == e ? -sv.scrollOffset : Vector2.zero;
            var flow = new List<(VisualElement k, Vector2 size, Vector4 m)>();
            foreach (var k in e.kids)
            {
                if (IsNone(k)) { Hide(k, e); continue; }
                if (IsAbs(k)) { ArrangeAbs(k, e, r.width, r.height); continue; }
                var m = Margin(k, iw);
                var size = Measure(k, iw, ih);
                var ks = k.computed;
                var al = ks.alignSelf.keyword == StyleKeyword.Undefined && ks.alignSelf.value != Align.Auto ? ks.alignSelf.value
                    : s.alignItems.keyword == StyleKeyword.Undefined ? s.alignItems.value : Align.Stretch;
                if (al == Align.Stretch && !row && !Has(ks.width)) size.x = Clamp(iw - m.x - m.z, ks.minWidth, ks.maxWidth, iw);
                if (al == Align.Stretch && row && !Has(ks.height)) size.y = Clamp(ih - m.y - m.w, ks.minHeight, ks.maxHeight, ih);
                if (Has(ks.flexBasis)) { float b = ks.flexBasis.value.Px(row ? iw : ih); if (row) size.x = b; else size.y = b; }
                flow.Add((k, size, m));
            }
            if (flow.Count == 0) return;

            float innerMain = row ? iw : ih, innerCross = row ? ih : iw;
            float Main(Vector2 v) => row ? v.x : v.y;
            float MainM(Vector4 m) => row ? m.x + m.z : m.y + m.w;
            var lines = new List<List<int>> { new List<int>() };
            // Wrapping applies only to rows here, while Unity also wraps columns.
            bool wrap = row && s.flexWrap == Wrap.Wrap;
            float run = 0f;
            for (int i = 0; i < flow.Count; i++)
            {
                float km = Main(flow[i].size) + MainM(flow[i].m);
                if (wrap && run > 0f && run + km > innerMain) { lines.Add(new List<int>()); run = 0f; }
                lines[lines.Count - 1].Add(i); run += km;
            }

            var just = s.justifyContent.keyword == StyleKeyword.Undefined ? s.justifyContent.value : Justify.FlexStart;
            float crossAt = 0f;
            foreach (var line in lines)
            {
                float used = 0f;
                foreach (int i in line) used += Main(flow[i].size) + MainM(flow[i].m);
                float free = innerMain - used;
                // Grow and shrink run only when the line does not wrap, whereas Unity resolves
                // flex-grow and flex-shrink on each wrapped line as well.
                if (!wrap && free > 0f)
                {
                    float grow = line.Sum(i => Mathf.Max(0f, Flt(flow[i].k.computed.flexGrow, 0f)));
                    if (grow > 0f)
                    {
                        foreach (int i in line) { var f = flow[i]; float g = Mathf.Max(0f, Flt(f.k.computed.flexGrow, 0f)); if (row) f.size.x += free * g / grow; else f.size.y += free * g / grow; flow[i] = f; }
                        free = 0f;
                    }
                }
                else if (!wrap && free < 0f)
                {
                    float weight = line.Sum(i => Mathf.Max(0f, Flt(flow[i].k.computed.flexShrink, 1f)) * Main(flow[i].size));
                    if (weight > 0f)
                    {
                        foreach (int i in line)
                        {
                            var f = flow[i]; float w = Mathf.Max(0f, Flt(f.k.computed.flexShrink, 1f)) * Main(f.size);
                            float cut = -free * w / weight;
                            if (row) f.size.x = Mathf.Max(0f, f.size.x - cut); else f.size.y = Mathf.Max(0f, f.size.y - cut);
                            flow[i] = f;
                        }
                        free = 0f;
                    }
                }
                float at = 0f, gap = 0f;
                if (free > 0f)
                {
                    if (just == Justify.Center) at = free / 2f;
                    else if (just == Justify.FlexEnd) at = free;
                    else if (just == Justify.SpaceBetween && line.Count > 1) gap = free / (line.Count - 1);
                    else if (just == Justify.SpaceAround) { gap = free / line.Count; at = gap / 2f; }
                    else if (just == Justify.SpaceEvenly) { gap = free / (line.Count + 1); at = gap; }
                }
                float lineCross = wrap ? line.Max(i => (row ? flow[i].size.y + flow[i].m.y + flow[i].m.w : flow[i].size.x + flow[i].m.x + flow[i].m.z)) : innerCross;
                foreach (int i in line)
                {
                    var (k, size, m) = flow[i];
                    var ks = k.computed;
                    var al = ks.alignSelf.keyword == StyleKeyword.Undefined && ks.alignSelf.value != Align.Auto ? ks.alignSelf.value
                        : s.alignItems.keyword == StyleKeyword.Undefined ? s.alignItems.value : Align.Stretch;
                    float kc = row ? size.y : size.x, mS = row ? m.y : m.x, mE = row ? m.w : m.z;
                    float c = al == Align.Center ? (lineCross - kc - mS - mE) / 2f + mS : al == Align.FlexEnd ? lineCross - kc - mE : mS;
                    at += row ? m.x : m.y;
                    var pos = row ? new Vector2(pad.x + at, pad.y + crossAt + c) : new Vector2(pad.x + crossAt + c, pad.y + at);
                    Arrange(k, new Rect(pos + shift, size), e);
                    at += Main(size) + (row ? m.z : m.w) + gap;
                }
                crossAt += lineCross;
            }
            if (e is ScrollView sc) sc.Reclamp();
        }

        // absolute child k of p (p's size w x h): inside p's border, at left/top or right/bottom
        void ArrangeAbs(VisualElement k, VisualElement p, float w, float h)
        {
            var ps = p.computed; var s = k.computed;
            float bl = Flt(ps.borderLeftWidth, 0f), bt = Flt(ps.borderTopWidth, 0f);
            float pw = w - bl - Flt(ps.borderRightWidth, 0f), ph = h - bt - Flt(ps.borderBottomWidth, 0f);
            var m = Margin(k, pw);
            var size = Measure(k, pw, ph);
            float l = Len(s.left, pw), r = Len(s.right, pw), t = Len(s.top, ph), b = Len(s.bottom, ph);
            if (!Has(s.width) && !float.IsNaN(l) && !float.IsNaN(r)) size.x = Clamp(pw - l - r - m.x - m.z, s.minWidth, s.maxWidth, pw);
            if (!Has(s.height) && !float.IsNaN(t) && !float.IsNaN(b)) size.y = Clamp(ph - t - b - m.y - m.w, s.minHeight, s.maxHeight, ph);
            var pad = Pad(p, w);
            float x = !float.IsNaN(l) ? bl + l + m.x : !float.IsNaN(r) ? bl + pw - r - size.x - m.z : pad.x + m.x;
            float y = !float.IsNaN(t) ? bt + t + m.y : !float.IsNaN(b) ? bt + ph - b - size.y - m.w : pad.y + m.y;
            Arrange(k, new Rect(x, y, size.x, size.y), p);
        }
    }
}
