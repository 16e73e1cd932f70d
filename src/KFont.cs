using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.TextCore.Text;

/// <summary>
/// Verilen ağırlık (+aile) için en uygun .ttf'yi yükler; FontAsset + Unicode sembol fallback.
/// Öncelik: 1) Assets/Resources/fonts altındaki Nunito/Baloo2/Cinzel dosyaları.
/// 2) Sistem aileleri için işletim sisteminden Segoe UI/Arial/Consolas.
/// </summary>
public static class KFont
{
    static readonly Dictionary<string, FontAsset> cache = new Dictionary<string, FontAsset>();

    // hangi aile hangi kilo (font-family id'leri)
    static readonly Dictionary<string, int[]> WEIGHTS = new Dictionary<string, int[]>
    {
        { "nunito", new[]{ 400, 500, 600, 700, 800, 900 } },
        { "baloo",  new[]{ 400, 500, 600, 700, 800 } },
        { "cinzel", new[]{ 400, 600, 700, 800 } },
    };

    // semboller için fallback fontları
    // (bir kez yüklenir; yoksa sessizce geçer)
    static List<FontAsset> fallbacks;

    public static FontAsset Get(string fam, int w)
    {
        // A null or empty family falls back to Nunito.
        if (string.IsNullOrEmpty(fam)) fam = "nunito";
        string key;
        if (WEIGHTS.TryGetValue(fam, out var avail))
        {
            int best = avail[0];
            foreach (int v in avail)
                if (Mathf.Abs(v - w) < Mathf.Abs(best - w) || (Mathf.Abs(v - w) == Mathf.Abs(best - w) && v > best))
                    best = v;
            key = (fam == "nunito" ? "Nunito" : fam == "baloo" ? "Baloo2" : "Cinzel") + "-" + best;
        }
        else
        {
            // sistem aileleri (os:Aile|Stil)
            key = fam switch
            {
                "segoe" => w >= 600 ? "os:Segoe UI|Semibold" : "os:Segoe UI|Regular",
                "sans" => w >= 600 ? "os:Arial|Bold" : "os:Arial|Regular",
                "mono" => "os:Consolas|Regular",
                _ => "Nunito-600",
            };
        }

        if (cache.TryGetValue(key, out var fa)) return fa;
        try
        {
            if (key.StartsWith("os:"))
            {
                // OS fontu (Segoe UI/Arial/Consolas) - koddan FontAsset üret
                var parts = key.Substring(3).Split('|');
                fa = FontAsset.CreateFontAsset(parts[0], parts[1], 90);
                // If the OS font cannot be created, this falls back to Nunito at the same weight.
                // That key never starts with "os:", so the recursion stops after one step.
                if (fa == null) fa = Get("nunito", w);
            }
            else
            {
                var font = Resources.Load<Font>("fonts/" + key);
                if (font == null)
                {
                    Debug.LogWarning("[KFont] yok: " + key);
                    // A missing weight file falls back to Nunito-600. If that file is also
                    // missing, the next call throws and the key is cached as null.
                    font = Resources.Load<Font>("fonts/Nunito-600");
                }
                // SDFAA, 2048 atlas, dinamik doldurma
                fa = FontAsset.CreateFontAsset(font, 90, 9,
                    GlyphRenderMode.SDFAA, 2048, 2048,
                    AtlasPopulationMode.Dynamic, true);
            }
            // fontta olmayan semboller için fallback ekle
            if (fa != null) AddFallbacks(fa);
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("[KFont] " + key + ": " + e.Message);
        }
        // A failed load is cached as null too, so the same key is never tried again and later
        // calls get null straight away.
        cache[key] = fa; // null'lar da key'de saklanır (Resources'tan boşu boşuna yorgun etme)
        return fa;
    }

    // Windows'ta son çare OS fontları (Segoe UI Symbol/Emoji, Segoe UI, Arial)
    static void AddFallbacks(FontAsset fa)
    {
        // The fallback list is built only once. Fonts that fail to load are skipped, so the list
        // may end up empty.
        if (fallbacks == null)
        {
            fallbacks = new List<FontAsset>();
            var candidates = new[] {
                ("Segoe UI Symbol", "Regular"), ("Segoe UI Emoji", "Regular"),
                ("Segoe UI", "Regular"), ("Arial", "Regular") };
            foreach (var (sf, ss) in candidates)
            {
                try { var c = FontAsset.CreateFontAsset(sf, ss, 90); if (c != null) fallbacks.Add(c); }
                catch { }
            }
        }
        // fallback tablosu null olabilir; gerekirse oluştur
        if (fa.fallbackFontAssetTable == null)
            fa.fallbackFontAssetTable = new List<FontAsset>();
        // Every asset shares the same fallback instances. An asset is never added as its own
        // fallback, and repeated calls add no duplicates.
        foreach (var c in fallbacks)
            if (c != fa && !fa.fallbackFontAssetTable.Contains(c)) fa.fallbackFontAssetTable.Add(c);
    }

    // satır boşluğu oranı = lineHeight / pointSize
    public static float LineRatio(FontAsset fa)
    {
        if (fa == null) return 1.364f;
        var fi = fa.faceInfo;
        // A zero point size would divide by zero, so 1.364 is returned instead.
        return fi.pointSize > 0 ? fi.lineHeight / fi.pointSize : 1.364f;
    }
}
