// Stand-in for the Unity engine (UnityEngine.UIElements): the VisualElement tree (hierarchy vs contentContainer), classes, enabled state, coordinates, the scheduler and the style sheets added to an element. Not Unity; plain holder/logic for this program.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public enum PickingMode { Position, Ignore }

    public partial class StyleSheet : ScriptableObject { }
    public partial class ThemeStyleSheet : StyleSheet { }

    // The sheets added to an element: their rules apply to it and the elements under it (Styles.cs).
    public partial struct VisualElementStyleSheetSet
    {
        readonly VisualElement e;
        internal VisualElementStyleSheetSet(VisualElement e) { this.e = e; }
        List<StyleSheet> L => e.sheets ??= new List<StyleSheet>();
        public void Add(StyleSheet s) { if (!L.Contains(s)) L.Add(s); VisualElement.Restyle(); }
        public bool Remove(StyleSheet s) { VisualElement.Restyle(); return L.Remove(s); }
    }

    public partial class Focusable : CallbackEventHandler
    {
        bool? m_focusable;
        public virtual bool focusable { get => m_focusable ?? DefaultFocusable; set => m_focusable = value; }
        internal virtual bool DefaultFocusable => false;
        public int tabIndex { get; set; }
        public virtual FocusController focusController => (this as VisualElement)?.panel?.focusController;

        public virtual void Focus()
        {
            if (this is VisualElement ve && focusable && ve.panel is UIPanel p && ve.enabledInHierarchy) p.focus.SwitchFocus(this);
        }

        public virtual void Blur()
        {
            if (this is VisualElement ve && ve.panel is UIPanel p && p.focus.focusedElement == this) p.focus.SwitchFocus(null);
        }
    }

    public partial class VisualElement : Focusable
    {
        internal VisualElement m_parent;
        internal readonly List<VisualElement> kids = new List<VisualElement>();
        readonly List<string> classes = new List<string>();
        internal List<StyleSheet> sheets;
        internal IPanel m_panel;
        internal readonly InlineStyle inline = new InlineStyle();
        InlineStyle m_computed;
        Dictionary<string, object> matched;
        int matchedAt = -1;
        ResolvedStyle resolved;
        bool m_enabled = true;
        VisualElementScheduler sched;
        internal Rect m_layout = new Rect(0f, 0f, float.NaN, float.NaN);
        internal Vector2 wPos, wScale = Vector2.one;  // world transform from the last layout
        internal bool repaint;

        public string name { get; set; }
        public object userData { get; set; }
        public PickingMode pickingMode { get; set; }
        public string tooltip { get; set; }
        public string viewDataKey { get; set; }
        public Action<MeshGenerationContext> generateVisualContent { get; set; }

        public IStyle style => inline;
        internal IStyle computed => m_computed ??= new InlineStyle(this);   // inline, else the sheets' values
        public IResolvedStyle resolvedStyle => resolved ??= new ResolvedStyle(this);
        public VisualElementStyleSheetSet styleSheets => new VisualElementStyleSheetSet(this);
        public IVisualElementScheduler schedule => sched ??= new VisualElementScheduler(this);
        public IPanel panel => m_panel;
        public VisualElement parent => m_parent;
        public Hierarchy hierarchy => new Hierarchy(this);
        public virtual VisualElement contentContainer => this;

        // ---- children (through contentContainer) ----
        public void Add(VisualElement child) { var c = contentContainer; if (c == this) hierarchy.Add(child); else c.Add(child); }
        public void Insert(int index, VisualElement child) { var c = contentContainer; if (c == this) hierarchy.Insert(index, child); else c.Insert(index, child); }
        public void Remove(VisualElement child) { var c = contentContainer; if (c == this) hierarchy.Remove(child); else c.Remove(child); }
        public void RemoveAt(int index) { var c = contentContainer; if (c == this) hierarchy.RemoveAt(index); else c.RemoveAt(index); }
        public void Clear() { var c = contentContainer; if (c == this) hierarchy.Clear(); else c.Clear(); }
        public int IndexOf(VisualElement child) { var c = contentContainer; return c == this ? kids.IndexOf(child) : c.IndexOf(child); }
        public int childCount { get { var c = contentContainer; return c == this ? kids.Count : c.childCount; } }
        public VisualElement this[int index] { get { var c = contentContainer; return c == this ? kids[index] : c[index]; } }
        public IEnumerable<VisualElement> Children() { var c = contentContainer; return c == this ? kids.ToArray() : c.Children(); }

        public bool Contains(VisualElement child)
        {
            // The walk starts at child itself, so an element counts as containing itself here;
            // Unity's Contains starts at the child's parent and returns false for the element
            // itself.
            for (var p = child; p != null; p = p.m_parent) if (p == this) return true;
            return false;
        }

        public void RemoveFromHierarchy() => m_parent?.hierarchy.Remove(this);

        public void BringToFront()
        {
            if (m_parent == null) return;
            m_parent.kids.Remove(this); m_parent.kids.Add(this); UIPanel.Dirty();
        }

        public void SendToBack()
        {
            if (m_parent == null) return;
            m_parent.kids.Remove(this); m_parent.kids.Insert(0, this); UIPanel.Dirty();
        }

        public T GetFirstAncestorOfType<T>() where T : class
        {
            for (var p = m_parent; p != null; p = p.m_parent) if (p is T t) return t;
            return null;
        }

        // ---- classes ----
        public void AddToClassList(string c) { if (!classes.Contains(c)) { classes.Add(c); Restyle(); } }
        public void RemoveFromClassList(string c) { if (classes.Remove(c)) Restyle(); }
        public bool ClassListContains(string c) => classes.Contains(c);
        public void EnableInClassList(string c, bool enable) { if (enable) AddToClassList(c); else RemoveFromClassList(c); }
        public IEnumerable<string> GetClasses() => classes.ToArray();

        internal static void Restyle() { StyleSheet.version++; UIPanel.Dirty(); }

        // the values of the sheets' rules that match this element: the sheets on it and its ancestors, the nearer ones later
        internal Dictionary<string, object> Matched()
        {
            if (matchedAt == StyleSheet.version) return matched;
            matchedAt = StyleSheet.version;
            matched = new Dictionary<string, object>();
            var up = new List<VisualElement>();
            // Only rules whose selectors are all class names held by this element apply, and an
            // element with no classes gets no sheet values at all; Unity also matches type, name
            // and pseudo-class selectors and weighs rules by specificity.
            for (var p = this; p != null && classes.Count > 0; p = p.m_parent) if (p.sheets != null) up.Insert(0, p);
            foreach (var p in up)
                foreach (var sh in p.sheets)
                    foreach (var (sel, props) in sh.rules)
                        if (sel.All(classes.Contains)) foreach (var kv in props) matched[kv.Key] = kv.Value;
            return matched;
        }

        // ---- enabled state ----
        public bool enabledSelf => m_enabled;
        public bool enabledInHierarchy
        {
            get { for (var p = this; p != null; p = p.m_parent) if (!p.m_enabled) return false; return true; }
        }
        /// <summary>
        /// Only the flag changes here; Unity's SetEnabled also sets the disabled pseudo-state on
        /// the element, so :disabled styles apply, which this stub does not do.
        /// </summary>
        public void SetEnabled(bool value) { m_enabled = value; }

        // ---- geometry (from the stand-in layout, see Panel.cs) ----
        public Rect layout => m_layout;
        public Rect contentRect
        {
            get
            {
                var r = resolvedStyle;
                float l = r.paddingLeft + r.borderLeftWidth, t = r.paddingTop + r.borderTopWidth;
                return new Rect(l, t, m_layout.width - l - r.paddingRight - r.borderRightWidth, m_layout.height - t - r.paddingBottom - r.borderBottomWidth);
            }
        }
        public Rect worldBound => new Rect(wPos.x, wPos.y, m_layout.width * wScale.x, m_layout.height * wScale.y);

        public void MarkDirtyRepaint() { repaint = true; }

        internal void SetPanel(IPanel p)
        {
            if (m_panel == p) return;
            var old = m_panel;
            if (old is UIPanel op) op.Detaching(this);
            m_panel = p;
            foreach (var k in kids.ToArray()) k.SetPanel(p);
            if (old != null)
                using (var e = DetachFromPanelEvent.GetPooled(old, p)) { e.target = this; EventDispatch.Dispatch(e); }
            if (p != null)
            {
                repaint = true;
                sched?.Unpark();
                using (var e = AttachToPanelEvent.GetPooled(old, p)) { e.target = this; EventDispatch.Dispatch(e); }
            }
        }

        public partial struct Hierarchy
        {
            readonly VisualElement owner;
            internal Hierarchy(VisualElement owner) { this.owner = owner; }
            public VisualElement parent => owner.m_parent;
            public int childCount => owner.kids.Count;
            public VisualElement this[int index] => owner.kids[index];
            public IEnumerable<VisualElement> Children() => owner.kids.ToArray();
            public int IndexOf(VisualElement child) => owner.kids.IndexOf(child);
            public VisualElement ElementAt(int index) => owner.kids[index];
            public void Add(VisualElement child) => Insert(owner.kids.Count, child);

            public void Insert(int index, VisualElement child)
            {
                if (child == null) throw new ArgumentNullException(nameof(child));
                if (child.m_parent == owner)
                {
                    // moving inside the same parent
                    int at = owner.kids.IndexOf(child);
                    owner.kids.RemoveAt(at);
                    if (at < index) index--;
                    owner.kids.Insert(Math.Min(index, owner.kids.Count), child);
                    UIPanel.Dirty();
                    return;
                }
                child.m_parent?.hierarchy.Remove(child);
                owner.kids.Insert(index, child);
                child.m_parent = owner;
                Restyle();
                child.SetPanel(owner.m_panel);
            }

            public void Remove(VisualElement child)
            {
                if (child == null || child.m_parent != owner) return;
                owner.kids.Remove(child);
                child.m_parent = null;
                Restyle();
                child.SetPanel(null);
            }

            public void RemoveAt(int index) => Remove(owner.kids[index]);
            public void Clear() { foreach (var k in owner.kids.ToArray()) Remove(k); }
        }
    }

    public static partial class VisualElementExtensions
    {
        public static Vector2 WorldToLocal(this VisualElement e, Vector2 p) => new Vector2((p.x - e.wPos.x) / e.wScale.x, (p.y - e.wPos.y) / e.wScale.y);
        public static Vector2 LocalToWorld(this VisualElement e, Vector2 p) => new Vector2(e.wPos.x + p.x * e.wScale.x, e.wPos.y + p.y * e.wScale.y);
        public static Rect WorldToLocal(this VisualElement e, Rect r)
        {
            var p = e.WorldToLocal(r.position);
            return new Rect(p.x, p.y, r.width / e.wScale.x, r.height / e.wScale.y);
        }
    }

    // ---- scheduler: items run from the panel tick by simulated time, while their element is in a panel ----

    public partial struct TimerState
    {
        public long start { get; set; }
        public long now { get; set; }
        public long deltaTime => now - start;
    }

    public partial interface IVisualElementScheduledItem
    {
        VisualElement element { get; }
        bool isActive { get; }
        void Resume();
        void Pause();
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
        IVisualElementScheduledItem Until(Func<bool> stopCondition);
    }

    public partial interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action timerUpdateEvent);
        IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent);
    }

    internal sealed partial class VisualElementScheduler : IVisualElementScheduler
    {
        readonly VisualElement e;
        internal readonly List<ScheduledItem> parked = new List<ScheduledItem>();  // waiting for the element to be in a panel
        internal VisualElementScheduler(VisualElement e) { this.e = e; }
        internal void Unpark() { ScheduledItem.All.AddRange(parked); parked.Clear(); }
        public IVisualElementScheduledItem Execute(Action a) => new ScheduledItem(e, _ => a());
        public IVisualElementScheduledItem Execute(Action<TimerState> a) => new ScheduledItem(e, a);
    }

    internal sealed partial class ScheduledItem : IVisualElementScheduledItem
    {
        internal static readonly List<ScheduledItem> All = new List<ScheduledItem>();
        internal static long Now => (long)(Time.unscaledTime * 1000f);

        readonly Action<TimerState> act;
        long startMs, delay, interval, last;
        Func<bool> until;
        bool ran;

        public VisualElement element { get; }
        public bool isActive { get; private set; }

        internal ScheduledItem(VisualElement e, Action<TimerState> a) { element = e; act = a; Resume(); }

        public void Resume()
        {
            startMs = last = Now; ran = false;
            if (!isActive) { isActive = true; All.Add(this); }
        }
        public void Pause() { if (isActive) { isActive = false; All.Remove(this); Sched.parked.Remove(this); } }
        VisualElementScheduler Sched => (VisualElementScheduler)element.schedule;
        public IVisualElementScheduledItem StartingIn(long delayMs) { delay = delayMs; return this; }
        public IVisualElementScheduledItem Every(long intervalMs) { interval = intervalMs; return this; }
        public IVisualElementScheduledItem Until(Func<bool> stop) { until = stop; return this; }

        // one tick: run when due; a one-shot item ends after its run
        internal void Tick(long now)
        {
            if (element.panel == null) { All.Remove(this); Sched.parked.Add(this); return; }
            if (until != null && until()) { Pause(); return; }
            long due = ran ? last + interval : startMs + delay;
            if (now < due) return;
            var st = new TimerState { start = last, now = now };
            last = now; ran = true;
            if (interval <= 0) Pause();
            try { act(st); } catch (Exception ex) { Debug.LogException(ex); }
        }

        internal static void TickAll()
        {
            long now = Now;
            foreach (var it in All.ToArray()) if (it.isActive) it.Tick(now);
        }
    }
}
