/// <summary>Geçici çeviri katmanı; iskelet identity çevirir.</summary>
public static class KI18n
{
    /// <summary>
    /// Returns the input unchanged, so callers already route text through one place.
    /// </summary>
    public static string Translate(string s) => s;
}
