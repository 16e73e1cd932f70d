using System;
using Newtonsoft.Json.Linq;

/// <summary>
/// Ortak HTML parcalarini uretir; oyun verisi <see cref="KData.Shared"/> uzerinden okunur.
/// </summary>
public static class KParts
{
    static JObject S => KData.Shared;

    /// <summary>Kullanici tarafindan girilen metni HTML'e gommeden once kacir (XSS'e karsi).</summary>
    public static string EscapeHtml(string s) => HtmlParser.Esc(s ?? "");

    /// <summary>
    /// Null or missing tokens escape as an empty string.
    /// </summary>
    public static string EscapeHtml(JToken t) => HtmlParser.Esc(KData.Str(t, ""));

    /// <summary>Sinif rozeti: svg sembol + renkli arka plan. `--s` boyut, `--c1/2` CLASS_ICON'dan.</summary>
    public static string ClassBadge(string cls, int size = 26)
    {
        // Classes missing from CLASS_GLYPH, including null, fall back to "warrior" for the icon
        // and colours, but the title below still looks up the original cls, so an unknown class
        // gets an empty title.
        var k = S["CLASS_GLYPH"]?[cls ?? ""] != null ? cls : "warrior";
        var col = S["CLASS_ICON"][k];
        return $"<span class=\"cls-badge\" style=\"--s:{size}px;--c1:{(string)col[1]};--c2:{(string)col[2]}\" title=\"{EscapeHtml(KData.Str(S["CLASSES"][cls ?? ""]?["name"], ""))}\"><svg viewBox=\"0 0 24 24\">{(string)S["CLASS_GLYPH"][k]}</svg></span>";
    }

    /// <summary>TSI saati (UTC+3).</summary>
    public static string GameClock()
    {
        DateTime t;
        // The zone id may not exist on every platform; if the lookup throws, a fixed UTC+3 offset
        // is used instead.
        try { t = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "Turkey Standard Time"); }
        catch { t = DateTime.UtcNow.AddHours(3); }
        return t.ToString("HH:mm");
    }
}
