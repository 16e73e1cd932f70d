/*
 * Resolves image URLs into UI Toolkit backgrounds from four sources: textures registered under
 * tex: URLs, inline data: URIs, HTTP downloads, and Resources assets addressed through Key.
 * LoadTexture caches decoded and Resources results by the full URL, null misses included, and
 * Vector caches all of its results the same way, so repeated lookups skip loading. SetSrc records
 * an img element's source, applies a raster, render or vector background, then Fit sizes it from
 * Natural, which divides raster size by the manifest scale. HTTP loads run as coroutines on
 * UiRoot.Instance, and elements waiting on them get SetSrc again when the download ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;

/// <summary>&lt;img src&gt; yükleme ve boyutlandırma. Yerel dosyalar Resources/kimg/ altında;
/// dışarıdan URL'ler HTTP ile indirilip önbelleğe alınır.</summary>
public static class KImg
{
    /// <summary>
    /// Raster cache keyed by the full URL rather than Key; a stored null marks a Resources miss,
    /// for example an SVG, so that lookup is not repeated.
    /// </summary>
    static readonly Dictionary<string, Texture2D> tex = new Dictionary<string, Texture2D>();
    /// <summary>
    /// Vector cache keyed by the full URL; null is cached too when no SVG source was found.
    /// </summary>
    static readonly Dictionary<string, VectorImage> vec = new Dictionary<string, VectorImage>();
    /// <summary>
    /// Retina scale per Key, filled once from the manifest; keys absent here scale by 1.
    /// </summary>
    static readonly Dictionary<string, float> scales = new Dictionary<string, float>();
    /// <summary>
    /// Prefix for relative URLs in Key: with "/" a plain "a.png" becomes "/a.png" before trimming.
    /// </summary>
    public static string UrlBase = "/";
    /// <summary>
    /// Textures registered by other code under tex: URLs; this class only reads from it.
    /// </summary>
    public static readonly Dictionary<string, Texture> dynamicTextures = new Dictionary<string, Texture>();
    /// <summary>
    /// URLs with a download in flight, so repeated LoadTexture calls start one coroutine per URL.
    /// </summary>
    static readonly HashSet<string> loading = new HashSet<string>();
    /// <summary>
    /// img elements whose http source had no texture yet; Download applies SetSrc to them again.
    /// </summary>
    static readonly List<DomElement> waiting = new List<DomElement>();

    public static string Key(string u)
    {
        // Already a Resources key, returned unchanged so keys can be passed back in.
        if (u.StartsWith("kimg/")) return u;
        if (u.StartsWith("data:"))
        {
            // Data URIs are hashed to a short key: each char is xored in and the value multiplied,
            // wrapping in 32 bits in the default unchecked context, and the hex result names the
            // key.
            uint h = 2166136261;
            foreach (var ch in u)
            {
                h ^= ch;
                h *= 16777619;
            }
            return "kimg/data/" + h.ToString("x");
        }
        // With UrlBase "/": "icons/a.b.png?x=1" becomes "/icons/a.b.png?x=1", then "icons/a.b.png"
        // after trimming and cutting the query, "icons/a.b" after dropping the extension, and
        // "kimg/icons/a_b" once the dot is replaced.
        if (!u.StartsWith("/") && !u.StartsWith("http")) u = UrlBase + u;
        string k = u.TrimStart('/');
        int q = k.IndexOfAny(new[] { '?', '#' });
        if (q >= 0) k = k.Substring(0, q);
        int dot = k.LastIndexOf('.');             // resources dosya adında uzantı kabul etmez
        // Only a dot after the last slash counts as an extension, so in "v1.2/logo" the folder
        // keeps its dot until sanitizing.
        if (dot > k.LastIndexOf('/')) k = k.Substring(0, dot);
        var sb = new System.Text.StringBuilder("kimg/");
        // Any char other than letters, digits, '/', '-' and '_' becomes '_'.
        foreach (var ch in k) sb.Append(char.IsLetterOrDigit(ch) || ch == '/' || ch == '-' || ch == '_' ? ch : '_');
        return sb.ToString();
    }

    static bool manifest;
    static void LoadManifest()
    {
        // The flag is set before loading, so a missing manifest is not looked up again.
        if (manifest) return;
        manifest = true;
        var ta = Resources.Load<TextAsset>("kimg/manifest");
        if (ta == null) return;
        // The manifest is a JSON object mapping Key values to numeric scales.
        foreach (var kv in JObject.Parse(ta.text)) scales[kv.Key] = (float)kv.Value;
    }

    public static float Scale(string url)
    {
        LoadManifest();
        // Looked up by Key, so with UrlBase "/" both "/icons/a.png" and "icons/a.png" share one
        // entry.
        return scales.TryGetValue(Key(url), out float s) ? s : 1f;
    }

    public static bool IsSvg(string url) => url != null && (url.EndsWith(".svg") || url.StartsWith("data:image/svg"));

    // A tex: entry that is a RenderTexture, which LoadTexture leaves out.
    static RenderTexture RenderTex(string url) =>
        url != null && url.StartsWith("tex:") && dynamicTextures.TryGetValue(url, out Texture t) ? t as RenderTexture : null;

    public static Texture2D LoadTexture(string url)
    {
        if (string.IsNullOrEmpty(url)) return null;
        if (url.StartsWith("tex:"))
        {
            // tex: entries are only registered by callers; a RenderTexture here yields null, and
            // SetSrc and SetBackground handle that case separately.
            return dynamicTextures.TryGetValue(url, out Texture dt) ? dt as Texture2D : null;
        }
        if (tex.TryGetValue(url, out Texture2D t2)) return t2;
        // HTTP URLs return null until Download stores the texture; without UiRoot.Instance no
        // download is queued.
        if (url.StartsWith("http"))
        {
            if (!loading.Contains(url) && UiRoot.Instance != null)
            {
                loading.Add(url);
                UiRoot.Instance.StartCoroutine(Download(url));
            }
            return null;
        }
        // Raster data URIs decode the base64 after the first comma; LoadImage resizes the 2x2
        // texture to the decoded image.
        if (url.StartsWith("data:image/png") || url.StartsWith("data:image/jpeg") || url.StartsWith("data:image/webp"))
        {
            int c = url.IndexOf(',');
            var bytes = Convert.FromBase64String(url.Substring(c + 1));
            var t3 = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            t3.LoadImage(bytes);
            t3.wrapMode = TextureWrapMode.Clamp;
            tex[url] = t3;
            return t3;
        }

        // Everything else is loaded from Resources by Key, which carries no extension.
        var t = Resources.Load<Texture2D>(Key(url));
        if (t != null) t.wrapMode = TextureWrapMode.Clamp;
        tex[url] = t;            // bulunamayan ya da SVG ise null önbelleğe alınır
        return t;
    }

    public static VectorImage Vector(string url)
    {
        if (string.IsNullOrEmpty(url)) return null;
        if (vec.TryGetValue(url, out VectorImage v)) return v;
        string src = null;
        if (url.StartsWith("data:image/svg"))
        {
            int c = url.IndexOf(',');
            string data = url.Substring(c + 1);
            // The header before the comma decides decoding: a base64 marker means base64 UTF-8,
            // otherwise percent-escaped text.
            src = url.Substring(0, c).Contains("base64") ? System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(data)) : Uri.UnescapeDataString(data);
        }
        else
        {
            string key = Key(url);
            // File SVGs come from a parallel ksvg/ folder: Substring(5) drops "kimg/", so
            // "kimg/icons/a" loads "ksvg/icons/a".
            var ta = Resources.Load<TextAsset>("ksvg/" + key.Substring(5));
            if (ta != null) src = ta.text;
        }
        // The built image, or null when no source exists, is cached under the URL.
        v = src != null ? SvgLoader.Build(src) : null;
        vec[url] = v;
        return v;
    }

    /// <summary>Kaynak çözünürlüğünde genişlik/yükseklik (retina ölçeği düşülmüş).</summary>
    public static Vector2 Natural(string url)
    {
        // Rasters are tried before vectors; a 400x200 texture with manifest scale 2 gives 200x100.
        var t = LoadTexture(url);
        if (t != null)
        {
            float s = Scale(url);
            return new Vector2(t.width / s, t.height / s);
        }
        var v = Vector(url);
        // Zero size means nothing could be loaded yet, and Fit then skips sizing.
        return v != null ? new Vector2(v.width, v.height) : Vector2.zero;
    }

    /// <summary>src atamasının tam hâli: SVG arka plan resmine, PNG ise orijinal arka plan resmine,
    /// ardından retina ölçeğine göre CSS'teki gibi boyutlandırır. Henüz indirilmemiş URL için
    /// yükleme tamamlandığında otomatik olarak uygulanır.</summary>
    public static void SetSrc(DomElement e, string src)
    {
        // Recording the source first lets Fit and Download find it later; the old background is
        // cleared so an unresolved source leaves none.
        KStyle.ImageSources[e] = src;
        e.style.backgroundImage = StyleKeyword.Null;
        if (string.IsNullOrEmpty(src)) return;
        var t = LoadTexture(src);
        if (t != null) e.style.backgroundImage = Background.FromTexture2D(t);
        else if (RenderTex(src) is { } drt)
            e.style.backgroundImage = Background.FromRenderTexture(drt);
        else
        {
            // Vector is tried last; an http URL still downloading is queued once in waiting so
            // Download can call SetSrc again.
            var v = Vector(src);
            if (v != null) e.style.backgroundImage = Background.FromVectorImage(v);
            else if (src.StartsWith("http") && !waiting.Contains(e)) waiting.Add(e);
        }
        e.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;   // kapsa; en-boyu koru
        Fit(e);
    }

    /// <summary>Genel background-image yolu (node / nesne kartların arka planları): tex: köprü
    /// dokusu, SVG (SvgLoader köprüsüyle) ya da önbelleğe alınmış raster.</summary>
    public static void SetBackground(DomElement e, string url)
    {
        // Same source order as SetSrc, but without recording, sizing or queueing, so an http URL
        // shows nothing until a later call after the download.
        var t = LoadTexture(url);
        if (t != null) { e.style.backgroundImage = Background.FromTexture2D(t); return; }
        if (RenderTex(url) is { } drt) { e.style.backgroundImage = Background.FromRenderTexture(drt); return; }
        var v = Vector(url);
        if (v != null) e.style.backgroundImage = Background.FromVectorImage(v);
    }

    /// <summary>Doğal boyutu (manifestteki retina ölçeği düşülmüş) uygular; yalnız genişlik ya da
    /// yalnız yükseklik açıkça verilmişse diğeri en-boy oranıyla hesaplanır.</summary>
    public static void Fit(DomElement e)
    {
        // Only img elements with a recorded, non-empty source are sized.
        if (e.tag != "img" || !KStyle.ImageSources.TryGetValue(e, out string src) || string.IsNullOrEmpty(src)) return;
        Vector2 nat = Natural(src);
        // Zero width means nothing is loaded yet; sizing waits until SetSrc runs again.
        if (nat.x <= 0) return;
        bool hw = e.Attr("width") != null, hh = e.Attr("height") != null;
        if (hw) e.style.width = KStyle.Num(e.Attr("width"));
        if (hh) e.style.height = KStyle.Num(e.Attr("height"));
        // A side counts as explicit when set by stylesheet, attribute or inline style.
        bool ew = e.Style.wExplicit || hw || (e.inline != null && e.inline.ContainsKey("width"));
        bool eh = e.Style.hExplicit || hh || (e.inline != null && e.inline.ContainsKey("height"));
        if (!ew && !eh) { e.style.width = nat.x; e.style.height = nat.y; return; }
        // One side given: the other follows the aspect ratio from the current layout, so natural
        // 200x100 with layout width 50 gives height 25; NaN or non-positive layout leaves it
        // unchanged, and with both sides given nothing more is set.
        if (ew && !eh)
        {
            float w = e.layout.width;
            if (w > 0 && !float.IsNaN(w)) e.style.height = w * nat.y / nat.x;
        }
        else if (eh && !ew)
        {
            float h = e.layout.height;
            if (h > 0 && !float.IsNaN(h)) e.style.width = h * nat.x / nat.y;
        }
    }

    static IEnumerator Download(string url)
    {
        using (var req = UnityWebRequestTexture.GetTexture(url))
        {
            req.SetRequestHeader("User-Agent", "Sytato/3");
            yield return req.SendWebRequest();
            // Only a success is cached; either way the URL leaves loading.
            if (req.result == UnityWebRequest.Result.Success)
            {
                var t = DownloadHandlerTexture.GetContent(req);
                t.wrapMode = TextureWrapMode.Clamp;
                tex[url] = t;
            }
            loading.Remove(url);
            // A copy is iterated because entries are removed inside the loop; only elements whose
            // recorded source still equals this URL are re-applied.
            foreach (var e in waiting.ToArray())
                if (KStyle.ImageSources.TryGetValue(e, out string s) && s == url)
                {
                    waiting.Remove(e);
                    SetSrc(e, url);
                }
        }
    }
}
