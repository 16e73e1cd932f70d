/*
 * Scrolls a DomElement host vertically: the host clips with hidden overflow, content is shifted up
 * by translate, and a track with a thumb shows the position. scrollY stays within 0 to Max, the
 * content height beyond the host's inner height. Wheel, thumb drag and track clicks all go through
 * SetY, while geometry changes of host or content call Update to show or hide the bar, re-clamp
 * scrollY and place the thumb.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>Ortak yükseklik-kırpılı taşma + tema çubuğu; <see cref="SetY"/> ile konumlar.
/// Tekerlek ve programatik SetY anında uygulanır.</summary>
public class KScroll
{
    public DomElement host;
    public VisualElement content;
    public DomElement track;
    public DomElement thumb;
    public float scrollY;
    public bool barOn;
    /// <summary>
    /// dragFrom holds the pointer y where a drag began, -1 when none is active; dragY0 holds
    /// scrollY at that moment.
    /// </summary>
    float dragY0;
    float dragFrom = -1;

    public KScroll(DomElement e)
    {
        host = e;
        content = new VisualElement { name = "k-scroll-content", pickingMode = PickingMode.Ignore };
        content.AddToClassList("k-scroll-content");
        // flexShrink 0 stops the host from squeezing content, so its layout height is the full
        // height Max compares against.
        content.style.flexShrink = 0;
        content.style.flexDirection = FlexDirection.Column;

        track = KDom.Create("div", "k-sb-track");
        track.pseudo = true;
        thumb = KDom.Create("div", "k-sb-thumb");
        thumb.pseudo = true;
        track.hierarchy.Add(thumb);
        // Hidden until Update finds overflow.
        track.style.display = DisplayStyle.None;

        e.style.overflow = Overflow.Hidden;
        e.RegisterCallback<WheelEvent>(OnWheel);
        content.RegisterCallback<GeometryChangedEvent>(_ => Update());
        e.RegisterCallback<GeometryChangedEvent>(_ => Update());

        thumb.RegisterCallback<PointerDownEvent>(ev =>
        {
            if (ev.button != 0) return;
            dragFrom = ev.position.y;
            dragY0 = scrollY;
            thumb.CapturePointer(ev.pointerId);
            ev.StopPropagation();
        });
        thumb.RegisterCallback<PointerMoveEvent>(ev =>
        {
            if (dragFrom < 0) return;
            float vw = View;
            float g = content.layout.height;
            float th = thumb.layout.height;
            // Maps thumb travel to scroll travel: view 100, content 400 and thumb 25 give 300/75 =
            // 4, so a 10 px drag scrolls 40; Max(1, ...) guards a zero divisor.
            float ratio = (g - vw) / Mathf.Max(1, vw - th);
            SetY(dragY0 + (ev.position.y - dragFrom) * ratio);
        });
        thumb.RegisterCallback<PointerUpEvent>(ev => { dragFrom = -1; thumb.ReleasePointer(ev.pointerId); });
        track.RegisterCallback<PointerDownEvent>(ev =>
        {
            // Clicks on the thumb are left to its own handlers; a click above the thumb pages up
            // by 90% of the view, below it pages down.
            if (ev.target != track) return;
            float ly = ev.localPosition.y;
            SetY(scrollY + (ly < thumb.layout.y ? -View : View) * 0.9f);
            ev.StopPropagation();
        });
    }

    /// <summary>
    /// Inner height of the host, without padding and border.
    /// </summary>
    float View => host.layout.height - host.resolvedStyle.paddingTop - host.resolvedStyle.paddingBottom
        - host.resolvedStyle.borderTopWidth - host.resolvedStyle.borderBottomWidth;
    public float Max => Mathf.Max(0, content.layout.height - View);

    void OnWheel(WheelEvent ev)
    {
        // With nothing to scroll the event passes on untouched.
        if (Max <= 0) return;
        // Each wheel delta unit moves 40 px.
        float ny = Mathf.Clamp(scrollY + ev.delta.y * 40f, 0, Max);
        if (!Mathf.Approximately(ny, scrollY))
        {
            SetY(ny);
            ev.StopPropagation();
        }
        else if (scrollY > 0 && scrollY < Max)
        {
            // sınırda değilken olay dıştaki kaydırılabilirlere geçmesin.
            ev.StopPropagation();
        }
    }

    public void SetY(float v)
    {
        scrollY = Mathf.Clamp(v, 0, Max);
        content.style.translate = new StyleTranslate(new Translate(0, -scrollY));
        Update();
    }

    public void Update()
    {
        float vw = View;
        float g = content.layout.height;
        if (float.IsNaN(vw) || float.IsNaN(g)) return;
        // Half a pixel of tolerance keeps rounding from showing the bar.
        bool on = g > vw + 0.5f && vw > 0;
        if (on != barOn)
        {
            barOn = on;
            track.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
            // Content gets a right margin the width of the track; 9 is used while the track has no
            // resolved width.
            float tw = track.resolvedStyle.width > 0 ? track.resolvedStyle.width : 9;
            content.style.marginRight = on ? tw : 0;
        }
        // Content that shrank pulls scrollY back inside the new Max.
        if (scrollY > Max)
        {
            scrollY = Max;
            content.style.translate = new StyleTranslate(new Translate(0, -scrollY));
        }
        if (!on) return;
        // Thumb height is view squared over content, at least 20: view 100 and content 400 give
        // 25, and scrollY 150 of Max 300 puts its top at 150/300*75 = 37.5.
        float th = Mathf.Max(20f, vw * vw / g);
        thumb.style.height = th;
        thumb.style.top = Max > 0 ? scrollY / Max * (vw - th) : 0;
    }
}
