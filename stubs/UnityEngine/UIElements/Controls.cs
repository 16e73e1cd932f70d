// Stand-in for the Unity engine (UnityEngine.UIElements): the controls the program builds (TextElement, Label, Button, TextField and its bases, ScrollView, Image) with text editing fed by the panel's input. Not Unity; plain holder/logic for this program.
using System;

namespace UnityEngine.UIElements
{
    public enum ScrollerVisibility { Auto, AlwaysVisible, Hidden }
    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }

    public partial class BindableElement : VisualElement { }

    public partial class TextElement : BindableElement
    {
        string m_text = "";
        public virtual string text { get => m_text; set { m_text = value ?? ""; UIPanel.Dirty(); } }
        public bool enableRichText { get; set; } = true;
        public bool parseEscapeSequences { get; set; }
        public TextElement() { AddToClassList("unity-text-element"); }
    }

    public partial class Label : TextElement
    {
        public Label() : this("") { }
        public Label(string text) { AddToClassList("unity-label"); this.text = text; }
    }

    public partial class Button : TextElement
    {
        public event Action clicked;
        internal override bool DefaultFocusable => true;
        public Button() : this(null) { }
        public Button(Action clickEvent)
        {
            AddToClassList("unity-button");
            clicked += clickEvent;
            RegisterCallback<ClickEvent>(e => { if (e.button == 0) clicked?.Invoke(); });
        }
    }

    public abstract partial class BaseField<TValueType> : BindableElement, INotifyValueChanged<TValueType>
    {
        protected TValueType rawValue;
        public string label { get; set; }

        public virtual TValueType value
        {
            get => rawValue;
            set
            {
                if (Equals(rawValue, value)) return;
                var prev = rawValue;
                SetValueWithoutNotify(value);
                using (var e = ChangeEvent<TValueType>.GetPooled(prev, rawValue)) { e.target = this; SendEvent(e); }
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue) { rawValue = newValue; }
    }

    public partial interface ITextEdition
    {
        string placeholder { get; set; }
        bool hidePlaceholderOnFocus { get; set; }
        bool isReadOnly { get; set; }
        int maxLength { get; set; }
    }

    // The shown text of a field: its value (masked), or the placeholder while empty.
    internal sealed partial class TextEditionHolder : ITextEdition
    {
        readonly Action changed;
        string ph = "";
        internal TextEditionHolder(Action changed) { this.changed = changed; }
        public string placeholder { get => ph; set { ph = value ?? ""; changed(); } }
        public bool hidePlaceholderOnFocus { get; set; }
        public bool isReadOnly { get; set; }
        public int maxLength { get; set; } = -1;
    }

    public abstract partial class TextInputBaseField<TValueType> : BaseField<TValueType>
    {
        internal readonly VisualElement input;
        internal readonly TextElement shown;
        readonly TextEditionHolder edition;
        string m_text = "";

        public ITextEdition textEdition => edition;
        public int maxLength { get => edition.maxLength; set => edition.maxLength = value; }
        public bool isReadOnly { get => edition.isReadOnly; set => edition.isReadOnly = value; }
        public bool isPasswordField { get; set; }
        public char maskChar { get; set; } = '*';
        public bool isDelayed { get; set; }
        public bool selectAllOnFocus { get; set; } = true;
        public bool selectAllOnMouseUp { get; set; } = true;
        public ScrollerVisibility verticalScrollerVisibility { get; set; }
        public int cursorIndex { get; private set; }
        public int selectIndex { get; private set; }
        internal override bool DefaultFocusable => true;

        // the text being edited; value follows it (at once, or on Enter / blur when delayed)
        public string text => m_text;

        protected TextInputBaseField()
        {
            AddToClassList("unity-base-field"); AddToClassList("unity-base-text-field");
            edition = new TextEditionHolder(Show);
            input = new VisualElement();
            input.AddToClassList("unity-base-text-field__input"); input.AddToClassList("unity-text-field__input");
            shown = new TextElement { enableRichText = false };
            input.hierarchy.Add(shown);
            hierarchy.Add(input);
            RegisterCallback<FocusInEvent>(_ => { if (selectAllOnFocus) SelectAll(); });
            RegisterCallback<FocusEvent>(_ => Show());
            RegisterCallback<BlurEvent>(_ => { Commit(); Show(); });
        }

        internal bool Focused => panel is UIPanel p && p.focus.focusedElement == this;

        internal void SetText(string t)
        {
            m_text = t ?? "";
            cursorIndex = selectIndex = m_text.Length;
            Show();
        }

        internal void Show()
        {
            bool ph = m_text.Length == 0 && !(edition.hidePlaceholderOnFocus && Focused);
            shown.text = m_text.Length == 0 ? (ph ? edition.placeholder : "") : isPasswordField ? new string(maskChar, m_text.Length) : m_text;
        }

        public void SelectAll() { selectIndex = 0; cursorIndex = m_text.Length; }
        public void SelectRange(int cursorIndex, int selectionIndex)
        {
            this.cursorIndex = Mathf.Clamp(cursorIndex, 0, m_text.Length);
            selectIndex = Mathf.Clamp(selectionIndex, 0, m_text.Length);
        }

        internal abstract void Commit();

        // typed text replaces the selection at the cursor
        internal void Edit(string insert, int back, int fwd)
        {
            if (isReadOnly || !enabledInHierarchy) return;
            int a = Math.Min(cursorIndex, selectIndex), b = Math.Max(cursorIndex, selectIndex);
            if (a == b) { a = Math.Max(0, a - back); b = Math.Min(m_text.Length, b + fwd); }
            if (maxLength >= 0) insert = insert.Substring(0, Math.Max(0, Math.Min(insert.Length, maxLength - (m_text.Length - (b - a)))));
            m_text = m_text.Substring(0, a) + insert + m_text.Substring(b);
            cursorIndex = selectIndex = a + insert.Length;
            Show();
            if (!isDelayed) Commit();
        }
    }

    public partial class TextField : TextInputBaseField<string>
    {
        public bool multiline { get; set; }

        public TextField() : this(null) { }
        public TextField(string label)
        {
            AddToClassList("unity-text-field");
            this.label = label;
            rawValue = "";
        }

        public override string value
        {
            get => rawValue;
            set => base.value = value ?? "";
        }

        public override void SetValueWithoutNotify(string newValue)
        {
            rawValue = newValue ?? "";
            if (rawValue != text) SetText(rawValue);
        }

        internal override void Commit() { if (text != rawValue) value = text; }
    }

    public partial class ScrollView : VisualElement
    {
        readonly VisualElement content;
        Vector2 offset;
        public VisualElement contentViewport { get; }
        public override VisualElement contentContainer => content;
        public ScrollViewMode mode { get; set; }
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }

        public ScrollView() : this(ScrollViewMode.Vertical) { }
        public ScrollView(ScrollViewMode mode)
        {
            this.mode = mode;
            AddToClassList("unity-scroll-view");
            contentViewport = new VisualElement { name = "unity-content-viewport" };
            contentViewport.AddToClassList("unity-scroll-view__content-viewport");
            contentViewport.style.flexGrow = 1f;
            contentViewport.style.overflow = Overflow.Hidden;
            content = new VisualElement { name = "unity-content-container" };
            content.AddToClassList("unity-scroll-view__content-container");
            content.style.flexShrink = 0f;
            if (mode == ScrollViewMode.Horizontal) content.style.flexDirection = FlexDirection.Row;
            contentViewport.hierarchy.Add(content);
            hierarchy.Add(contentViewport);
            RegisterCallback<WheelEvent>(e =>
            {
                var o = scrollOffset;
                scrollOffset = o + new Vector2(0f, e.delta.y * 18f);
                if (scrollOffset != o) e.StopPropagation();
            });
        }

        // the largest offset the laid-out content allows (unknown before the first layout)
        internal Vector2 MaxOffset
        {
            get
            {
                var c = content.layout; var v = contentViewport.layout;
                if (float.IsNaN(c.height) || float.IsNaN(v.height)) return new Vector2(float.MaxValue, float.MaxValue);
                return new Vector2(Mathf.Max(0f, c.width - v.width), Mathf.Max(0f, c.height - v.height));
            }
        }

        public Vector2 scrollOffset
        {
            get => offset;
            set
            {
                var m = MaxOffset;
                var o = new Vector2(Mathf.Clamp(value.x, 0f, m.x), Mathf.Clamp(value.y, 0f, m.y));
                if (o != offset) { offset = o; UIPanel.Dirty(); }
            }
        }

        internal void Reclamp()
        {
            var m = MaxOffset; var o = new Vector2(Mathf.Min(offset.x, m.x), Mathf.Min(offset.y, m.y));
            if (o != offset) { offset = o; UIPanel.Dirty(); }
        }

        public void ScrollTo(VisualElement child)
        {
            // A null child, or one outside the content, is ignored here. Unity's ScrollTo throws
            // ArgumentNullException for a null child and ArgumentException for an element that is
            // not in the content container.
            if (child == null || !content.Contains(child)) return;
            var r = content.WorldToLocal(child.worldBound);
            float vh = contentViewport.layout.height;
            if (float.IsNaN(r.y) || float.IsNaN(vh)) return;
            // Only the vertical offset moves here; the horizontal offset is kept as it was.
            // Unity's ScrollTo can also scroll horizontally to bring the child into view.
            if (r.y < offset.y) scrollOffset = new Vector2(offset.x, r.y);
            else if (r.yMax > offset.y + vh) scrollOffset = new Vector2(offset.x, r.yMax - vh);
        }
    }

    public partial class Image : VisualElement
    {
        Texture m_image;
        public Texture image { get => m_image; set { m_image = value; UIPanel.Dirty(); } }
        public VectorImage vectorImage { get; set; }
        public ScaleMode scaleMode { get; set; } = ScaleMode.ScaleAndCrop;
        public Color tintColor { get; set; } = Color.white;
        public Rect uv { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public Image() { AddToClassList("unity-image"); }
    }
}
