using UnityEngine.UIElements;

/// <summary>Satır boşluğu yer tutucusu.</summary>
public class KGapSpacer : VisualElement
{
    /// <summary>
    /// Has no content of its own; it only takes up space in the layout.
    /// </summary>
    public KGapSpacer()
    {
    }
}
